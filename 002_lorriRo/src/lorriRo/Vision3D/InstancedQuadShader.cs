/*
 * Draws up to 64 textured quads directly in clip space with a single draw call. Each vertex names
 * a corner and an instance, and the shader reads that instance's 2D position, scale and image base
 * from uniform arrays. No MVP is applied, so positions are normalized device coordinates at depth
 * 0.5.
 */
using System;

namespace lorriRo.Vision3D
{
	class InstancedQuadShader: ShaderSource
	{
		public const int InstanceCount = 64;
		public const string InstanceCountText = "64";

		/// <summary>
		/// Scale stretches every quad per axis on top of instScale. For example, corner offset
		/// (1,1) with instScale 0.1 and Scale (0.5,1) moves the vertex +0.05 in x and -0.1 in y.
		/// </summary>
		public const string InstancedQuadVertexSource = "#version 110\n" + @"
attribute vec2 vertex;

varying vec2 UV;

// Values that stay constant for the whole mesh.
uniform vec2 Scale;
uniform vec2 UVMap[80];
uniform vec2 VertexData[4]; // contains XY offsets
uniform vec2 InstancesPos[" + InstanceCountText + "]; // contains the XYZ position + W = Scale\r\n" +
@"uniform vec2 InstancesScaleImg[" + InstanceCountText + "]; // contains Scale (top 24 bits) and Img Index (lowest 8 bits)" + @"

void main()
{
	int vertexIndex = int(vertex.x);
	int instanceIndex = int(vertex.y);

	vec2 vertexPos = VertexData[vertexIndex];
	vec2 instPos = InstancesPos[instanceIndex];
	vec2 instScaleAndImage = InstancesScaleImg[instanceIndex];

	float instScale = instScaleAndImage.x;
	int img = int(instScaleAndImage.y);

	instPos.x += (vertexPos.x * instScale * Scale.x);
	float yOffset2 = (vertexPos.y * instScale * Scale.y);
	instPos.y -= yOffset2;
	gl_Position = vec4(instPos, 0.5, 1.0);
	UV = UVMap[img + vertexIndex].xy;
}
";

		public const string InstancedQuadFragmentSource = "#version 110\n" + @"


varying vec2 UV;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UV).rgba;
}
";
    
    public InstancedQuadShader() :
        base("NavUiPoints", InstancedQuadAttributes, InstancedQuadVertexSource, InstancedQuadFragmentSource)
    {
        // A mismatch between the spliced text and InstanceCount is only logged, and construction
        // carries on.
        if (int.Parse(InstanceCountText) != InstanceCount)
        {
            Log.Critical("Check Setting: NavUiPoints.vert !!!  Max Images = {0}, but the Shader uses: {1}", InstanceCountText, InstanceCount);
        }
    }

    static public string[] InstancedQuadAttributes = new string[]
        {
			"vertex"
        };

	}
}
