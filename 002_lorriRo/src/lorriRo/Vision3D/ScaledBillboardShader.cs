/*
 * Draws up to 64 copies of a small model in one call. Each copy is rotated about Y by its own yaw,
 * enlarged with camera distance and placed at its world position. Each vertex names a slot in the
 * shared VertexPositions and VertexUVs arrays and an instance in InstanceData, whose xyz is
 * position and w is yaw.
 */
using System;

namespace lorriRo.Vision3D
{
	class ScaledBillboardShader: ShaderSource
	{
		/// <summary>
		/// Instance indices in vertex.y must stay below this value, and vertex indices in vertex.x
		/// must stay below VertexSlotCount.
		/// </summary>
		public const int MaxInstanceCount = 64;
		public const string MaxInstanceCountText = "64";
		public const int VertexSlotCount = 16;
		public const string VertexSlotCountText = "16";

		/// <summary>
		/// The yaw is negated before rotating, so a given w turns the model the opposite way from
		/// the same value in YawRotatedShader. The distance scale is max(1, min(camDist ×
		/// Scaling.x, Scaling.y)). With Scaling (0.01, 5), a model 300 units away is drawn 3 times
		/// larger, one 50 away at 1, and any beyond 500 at 5.
		/// </summary>
		public const string ScaledBillboardVertexSource = "#version 110\n" + @"
attribute vec2 vertex; // x=Vertex Index,  y=Normal Index,   z=InstanceIdx

varying vec2 uvOut;

// Values that stay constant for the whole mesh.
uniform mat4 MVP;
uniform vec3 CamPosWorld;
uniform vec2 Scaling;
uniform vec4 InstanceData[" + MaxInstanceCountText + "]; // Transform for each Model\r\n" +
@"
uniform vec3 VertexPositions[" + VertexSlotCountText + "]; // Local position of each Vertex in shape .   Expecting 8 (nose duplicated twice, for UV Map)\r\n" +
@"uniform vec2 VertexUVs[" + VertexSlotCountText + "]; // UV map for each vertex.   Expecting 8" + @"

void main()
{
	int vertexIndex = int(vertex.x);
	int instanceIndex = int(vertex.y);

	vec4 instData = InstanceData[instanceIndex];
	vec3 vertexPos = VertexPositions[vertexIndex];
	uvOut = VertexUVs[vertexIndex];
	vec3 instPos = instData.xyz;

	// Rotate the Vertex in local space
	float yaw = -instData.w;
	float sinYaw = sin(yaw);
	float cosYaw = cos(yaw);
	float posX = (cosYaw * vertexPos.x) + (sinYaw * vertexPos.z);
	float posZ = (-sinYaw * vertexPos.x) + (cosYaw * vertexPos.z);
	vec3 pos = vec3(posX, vertexPos.y, posZ);

	// Now we need to scale up the size as you move further away
	vec3 camOffset = instPos - CamPosWorld;
	float camDist = length(camOffset);
	float scale = max(1.0, min((camDist * Scaling.x), Scaling.y));
	pos = scale * pos;

	// Now shift 'pos' to World Location
	pos = pos + instPos;

	//vec3 eyeOffset = pos - CamPosWorld;
	//float eyeDist = length(eyeOffset);
	//vec3 eyeDir = normalize(eyeOffset);

	// Output position of the vertex, in clip space : instanceMatrix * position
	gl_Position = MVP * vec4(pos, 1.0);
}
";

		/// <summary>
		/// ColorScaling multiplies the texture's RGB, so it brightens or darkens all instances
		/// together.
		/// </summary>
		public const string ScaledBillboardFragmentSource = "#version 110\n" + @"

varying vec2 uvOut;

uniform float ColorScaling;
uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = vec4(ColorScaling * texture2D(mainTexture, uvOut).rgb, 0.0);
}
";
    
    public ScaledBillboardShader() :
        base("NavUiModels", ScaledBillboardAttributes, ScaledBillboardVertexSource, ScaledBillboardFragmentSource)
    {
    }
    
    static public string[] ScaledBillboardAttributes = new string[]
        {
			"vertex"
        };

	}
}
