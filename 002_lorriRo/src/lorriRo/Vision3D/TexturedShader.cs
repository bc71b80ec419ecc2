/*
 * Draws textured world-space geometry with a plain MVP transform and a direct texture lookup,
 * registered as NavUiSky.
 */
namespace lorriRo.Vision3D
{
	class TexturedShader: ShaderSource
	{
		public const string TexturedVertexSource = "#version 110\n" + @"
attribute vec3 vertexPos;
attribute vec2 UV;

varying vec2 UVout;

// Values that stay constant for the whole mesh.
uniform mat4 MVP;

void main()
{
	UVout = UV;
	vec3 pos = vertexPos;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1);
}
";

		/// <summary>
		/// The texture's full RGBA is passed through unchanged, including its alpha.
		/// </summary>
		public const string TexturedFragmentSource = "#version 110\n" + @"



varying vec2 UVout;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D (mainTexture, UVout).rgba;
}
";
    

    public TexturedShader() :
        base("NavUiSky", TexturedAttributes, TexturedVertexSource, TexturedFragmentSource)
    {
    }
    
    static public string[] TexturedAttributes = new string[]
        {
			"vertexPos",
			"UV"
        };

	}
}
