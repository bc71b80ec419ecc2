/*
 * Draws textured runway geometry that is widened sideways as the camera moves away from the runway
 * centre. Its texture repeats along V.
 */
namespace lorriRo.Vision3D
{
	class RunwayWidenShader: ShaderSource
	{
		/// <summary>
		/// widenBoost is 0 up to about 14,286 units, then grows linearly to a cap of 2 at about
		/// 42,857. At 20,000 it is 0.4, which pushes each vertex 0.4 × sidewaysXZ outward.
		/// </summary>
		public const string RunwayWidenVertexSource = "#version 110\n" + @"
attribute vec3 vertexPos;
attribute vec2 UV;
attribute vec2 sidewaysXZ;
attribute vec3 runwayCenter;

varying vec2 UVout;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform mat4 MVP;

void main()
{
	UVout = UV;

	vec3 camOffset = runwayCenter - CamPosWorld;
	float camDist = length(camOffset);
	float widenBoost = max(1.0, min((camDist * 0.00007), 3.0)) - 1.0;

	vec3 pos = vertexPos;
	pos.xz += widenBoost * sidewaysXZ;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1.0);
}
";

		/// <summary>
		/// V wraps every 0.2485 and is offset by 0.001, so the sampled V stays in [0.001, 0.2495).
		/// Alpha is always 1.
		/// </summary>
		public const string RunwayWidenFragmentSource = "#version 110\n" + @"


uniform sampler2D mainTexture;

varying vec2 UVout;

void main()
{
	vec2 uv = vec2(UVout.x, 0.001 + mod(UVout.y, 0.2485));
	gl_FragColor = vec4(texture2D (mainTexture, uv).rgb, 1.0);
}
";

    	public RunwayWidenShader() :
        base("NavRunway", RunwayWidenAttributes, RunwayWidenVertexSource, RunwayWidenFragmentSource)
		{
		}
		
		static public string[] RunwayWidenAttributes = new string[]
		{
			"vertexPos",
			"UV",
			"sidewaysXZ",
			"runwayCenter"
		};

	}
}
