/*
 * Draws a screen-space textured quad that shifts vertically with the pitch difference and rotates
 * by the roll angle. It is then scaled per axis and written straight to clip space at depth 0.5.
 */
namespace lorriRo.Vision3D
{
	class PitchRollQuadShader: ShaderSource
	{
		/// <summary>
		/// The vertical shift is Scale.z * tan(Pitch - CamPitch), forced to 0 when Pitch is exactly
		/// 0. For example, a pitch difference of 0.1 rad with Scale.z 2 shifts the quad by about
		/// 0.2 before the roll rotation.
		/// </summary>
		public const string PitchRollQuadVertexSource = "#version 110\n" + @"
attribute vec2 vertexPos;
attribute vec2 UV;

varying vec2 UVout;

// Values that stay constant for the whole mesh.
uniform float CamPitch;
uniform float Roll;
uniform float Pitch;
uniform vec3 Scale;

void main()
{
	UVout = UV;
	vec2 pos = vertexPos;

	float pitchDiff = Pitch - CamPitch;
	float tanPitch = (Pitch == 0.0) ? 0.0 : tan(pitchDiff);
	float yOffset = Scale.z * tanPitch;
	pos.y += yOffset;

	float sinRoll = sin(Roll);
	float cosRoll = cos(Roll);

	float posX = (cosRoll * pos.x) + (-sinRoll * pos.y);
	float posY = (sinRoll * pos.x) + (cosRoll * pos.y);

	posX *= Scale.x;
	posY *= Scale.y;

	gl_Position = vec4(posX, posY, 0.5, 1.0);
}
";

		public const string PitchRollQuadFragmentSource = "#version 110\n" + @"



varying vec2 UVout;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UVout).rgba;
}
";

    public PitchRollQuadShader() :
        base("NavPitchRollQuad", PitchRollQuadAttributes, PitchRollQuadVertexSource, PitchRollQuadFragmentSource)
    {
    }

    static public string[] PitchRollQuadAttributes = new string[]
        {
			"vertexPos",
			"UV"
        };

	}
}
