/*
 * Draws world-space lines in one RGBA colour whose alpha fades with horizontal distance ahead of
 * the camera. They use the same camera-ward depth bias as the other line shaders.
 */
namespace lorriRo.Vision3D
{
	class FadingLineShader: ShaderSource
	{
		/// <summary>
		/// camDist is the dot of the XZ offset with CamForward, so it is signed and is a true
		/// distance only when CamForward has unit length. biasDist clamps it to at least 1. A point
		/// behind the camera (camDist -5 becomes 1) therefore gets the largest bias, 20/81 + Bias.x
		/// + Bias.y, and the divide never sees zero or a negative.
		/// </summary>
		public const string FadingLineVertexSource = "#version 110\n" + @"
attribute vec3 vertexPos;

varying float opacity;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform vec2 CamForward;
uniform mat4 MVP;
uniform vec2 Bias;
uniform vec2 Fadeout;

void main()
{
	vec3 camOffset = vertexPos - CamPosWorld;
   vec2 camHorizOffset = camOffset.xz;
	float camDist = dot(camHorizOffset, CamForward);
	//float camDist = length(camHorizOffset);
	opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, camDist);

	float biasDist = max(camDist, 1.0);
	float depthBias = Bias.y + ((biasDist > 2000.0) ? 0.0 : (20.0 / (80.0 + biasDist)));
	depthBias = depthBias + (Bias.x / biasDist); // fixed amount offset

   vec3 depthOffset = depthBias * camOffset;

   vec3 pos = vertexPos - depthOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1.0);
}
";

		public const string FadingLineFragmentSource = "#version 110\n" + @"



varying float opacity;

uniform vec4 LineColor;

void main()
{
	gl_FragColor = LineColor;
	gl_FragColor.w *= opacity;
}
";
    
    public FadingLineShader() :
        base("NavUiLine", FadingLineAttributes, FadingLineVertexSource, FadingLineFragmentSource)
    {
    }

    static public string[] FadingLineAttributes = new string[] { "vertexPos" };

	}
}
