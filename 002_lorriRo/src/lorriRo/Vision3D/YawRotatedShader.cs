/*
 * Draws a flat, single-colour shape given by 2D vertex offsets. Each offset is scaled per axis,
 * rotated about the vertical axis by a yaw and moved to a world position before the MVP transform.
 */
namespace lorriRo.Vision3D
{
	class YawRotatedShader: ShaderSource
	{
		public const int MaxModelCount = 64;
		public const string MaxModelCountText = "64";
		public const int VertexCount = 16;
		public const string VertexCountText = "16";

		/// <summary>
		/// The shape lies in the XY plane (z = 0), so yaw swings it about the vertical axis. At yaw
		/// π/2, offset (1, 0) becomes (0, 0, -1) before Position is added.
		/// </summary>
		public const string YawRotatedVertexSource = "#version 110\n" + @"
attribute vec2 vertexOffset; // xy-local position offset

// Values that stay constant for the whole mesh.
uniform mat4 MVP;
uniform vec2 Scaling;
uniform vec3 Position;
uniform vec2 PitchYaw;

void main()
{
	vec3 vertexPos = vec3(vertexOffset.x * Scaling.x, vertexOffset.y * Scaling.y, 0);

	// Rotate the Vertex in local space
	float yaw = PitchYaw.y;
	float sinYaw = sin(yaw);
	float cosYaw = cos(yaw);
	float posX = (cosYaw * vertexPos.x) + (sinYaw * vertexPos.z);
	float posZ = (-sinYaw * vertexPos.x) + (cosYaw * vertexPos.z);
	vec3 pos = vec3(posX, vertexPos.y, posZ);

	// Now shift 'pos' to World Location
	pos = pos + Position;

	// Output position of the vertex, in clip space : instanceMatrix * position
	gl_Position = MVP * vec4(pos, 1.0);
}
";

		public const string YawRotatedFragmentSource = "#version 110\n" + @"


uniform vec4 Color;

void main()
{
	gl_FragColor = Color;
}
";

    public YawRotatedShader() :
        base("NavUiShapes", YawRotatedAttributes, YawRotatedVertexSource, YawRotatedFragmentSource)
    {
    }

    static public string[] YawRotatedAttributes = new string[] { "vertex" };
	}
}
