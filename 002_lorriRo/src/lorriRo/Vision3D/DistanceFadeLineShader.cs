/*
 * Draws world-space lines whose opacity and colour depend on how far ahead of the camera each
 * vertex lies. The vertex shader computes a scaled forward distance and pulls each vertex slightly
 * toward the camera as a depth bias. The fragment shader fades opacity over Fadeout and blends
 * NearColor into LineColor over ColorFadeDist.
 */
using System.Linq;

namespace lorriRo.Vision3D
{
	class DistanceFadeLineShader: ShaderSource
	{
		/// <summary>
		/// fadeDist is a tenth of the eye distance times the cosine between the horizontal view
		/// direction and CamForward. A vertex 1000 units straight ahead gives 100, and one behind
		/// the camera goes negative. With Bias (0,0) and camDist 100, the vertex moves 2/180, about
		/// 1.1%, of the way toward the camera; beyond 2000 units only Bias applies.
		/// </summary>
		public const string DistanceFadeLineVertexSource = "#version 110\n" + @"
attribute vec3 vertexPos;

varying float fadeDist;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform vec3 CamForward;
uniform mat4 MVP;
uniform vec2 Bias;

void main()
{
	vec3 camOffset = vertexPos - CamPosWorld;
	float camDist = length(camOffset);
	//opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, camDist);

	// Find Direction from camera to this vertex.
	vec3 ed = vertexPos - CamPosWorld;
	float eyeDist = length(ed);

	ed.y = 0.0;
	vec3 edNorm = normalize(ed);
	float dotNorm = dot(edNorm, CamForward);
	fadeDist = 0.1 * eyeDist * dotNorm; // scaling it down to 1/10th, due to Nexus7 limitation of 64K max size for floats!

	float depthBias = Bias.y + ((camDist > 2000.0) ? 0.0 : (2.0 / (80.0 + camDist)));
	depthBias = depthBias + (Bias.x / camDist); // fixed amount offset

   vec3 depthOffset = depthBias * camOffset;

   vec3 pos = vertexPos - depthOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1.0);

}
";

		/// <summary>
		/// Fadeout and ColorFadeDist must be given in the same tenth-scaled units as fadeDist. lerp
		/// is 0 below ColorFadeDist.x, which gives NearColor, and 1 above ColorFadeDist.y, which
		/// gives LineColor.
		/// </summary>
		public const string DistanceFadeLineFragmentSource = "#version 110\n" + @"


varying float fadeDist;

uniform vec3 LineColor;
uniform vec2 Fadeout;
uniform vec3 NearColor;
uniform vec2 ColorFadeDist;

void main()
{
	float opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, fadeDist);
	//gl_FragColor = vec4(LineColor, opacity); // vec4(0.7, 0.7, 0.7, 1.0);

	//vec3 darkColor = vec3(0.75, 0.5, 0.3);
	float lerp = smoothstep(ColorFadeDist.x, ColorFadeDist.y, fadeDist); // 1000.0, 140000.0, fadeDist);
	float invLerp = 1.0 - lerp;
	vec3 color = (lerp * LineColor) + (invLerp * NearColor);

	gl_FragColor = vec4 (color, opacity);
}
";

    public DistanceFadeLineShader() :
        base("NavDistanceFadeLine", DistanceFadeLineAttributes, DistanceFadeLineVertexSource, DistanceFadeLineFragmentSource)
    {
    }

    static public string[] DistanceFadeLineAttributes = new string[] { "vertexPos" };

	}
}
