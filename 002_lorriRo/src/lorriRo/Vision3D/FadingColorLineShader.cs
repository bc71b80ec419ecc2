/*
 * Draws single-colour world-space lines that fade out with straight-line distance from the camera.
 * Opacity is computed per vertex and interpolated across each segment, and vertices are pulled
 * toward the camera to bias depth.
 */
namespace lorriRo.Vision3D
{
	class FadingColorLineShader: ShaderSource
	{
		/// <summary>
		/// The distance term uses 20 rather than the 2 in DistanceFadeLineShader. At camDist 100
		/// with Bias (0,0), 20/180 ≈ 0.11, so the vertex moves about 11% of the way to the camera.
		/// </summary>
		public const string FadingColorLineVertexSource = "#version 110\n" + @"
attribute vec3 vertexPos;

varying float opacity;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform mat4 MVP;
uniform vec2 Bias;
uniform vec2 Fadeout;

void main()
{
	vec3 camOffset = vertexPos - CamPosWorld;
	float camDist = length(camOffset);
	opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, camDist);

	float depthBias = Bias.y + ((camDist > 2000.0) ? 0.0 : (20.0 / (80.0 + camDist)));
	depthBias = depthBias + (Bias.x / camDist); // fixed amount offset

   vec3 depthOffset = depthBias * camOffset;

   vec3 pos = vertexPos - depthOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1.0);
}
";

		public const string FadingColorLineFragmentSource = "#version 110\n" + @"



varying float opacity;

uniform vec3 LineColor;

void main()
{
	gl_FragColor = vec4 (LineColor, opacity);
}
";

    public FadingColorLineShader() :
        base("NavFadingColorLine", FadingColorLineAttributes, FadingColorLineVertexSource, FadingColorLineFragmentSource)
    {
    }

    static public string[] FadingColorLineAttributes = new string[] { "vertexPos" };

	}
}
