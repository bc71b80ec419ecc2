/*
 * Draws world-space lines with a near-to-far colour gradient and a forward-distance fade,
 * registered as NavLine. The vertex shader matches DistanceFadeLineShader except that its distance
 * bias term uses 20 instead of 2. The fragment shader blends NearColor into LineColor in the same
 * way and takes opacity from Fadeout.
 */
using System.Linq;

namespace lorriRo.Vision3D
{
	class GradientLineShader: ShaderSource
	{
		/// <summary>
		/// Depth bias example: Bias (0.5, 0) with camDist 100 gives 20/180 + 0.5/100 ≈ 0.116, so
		/// the drawn point sits about 11.6% of the way from the vertex to the camera. Past 2000
		/// units only the Bias terms remain.
		/// </summary>
		public const string GradientLineVertexSource = "#version 110\n" + @"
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
	fadeDist = 0.1 * eyeDist * dotNorm; // scaled down to 1/10th for Nexus7 limitation of 64K float size

	float depthBias = Bias.y + ((camDist > 2000.0) ? 0.0 : (20.0 / (80.0 + camDist)));
	depthBias = depthBias + (Bias.x / camDist); // fixed amount offset

   vec3 depthOffset = depthBias * camOffset;

   vec3 pos = vertexPos - depthOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1.0);
}
";

		/// <summary>
		/// Both smoothsteps read the tenth-scaled fadeDist, so Fadeout and ColorFadeDist are
		/// expressed in tenths of world units.
		/// </summary>
		public const string GradientLineFragmentSource = "#version 110\n" + @"


varying float fadeDist;

uniform vec3 LineColor;
uniform vec2 Fadeout;
uniform vec3 NearColor;
uniform vec2 ColorFadeDist;

void main()
{
	//gl_FragColor = vec4(LineColor, opacity);

	float opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, fadeDist);

	float lerp = smoothstep(ColorFadeDist.x, ColorFadeDist.y, fadeDist);
	float invLerp = 1.0 - lerp;
	vec3 color = (lerp * LineColor) + (invLerp * NearColor);
	gl_FragColor = vec4 (color, opacity);
}
";
    
    public GradientLineShader() :
        base("NavLine", GradientLineAttributes, GradientLineVertexSource, GradientLineFragmentSource)
    {
    }

    static public string[] GradientLineAttributes = new string[] { "vertexPos" };

	}
}
