/*
 * Uses the same instanced clip-space quad shader as InstancedQuadShader, registered under the name
 * NavUiRadial. One draw call places up to 64 textured quads with no MVP transform. Each vertex
 * picks a corner from VertexData and an instance from the position and scale/image arrays.
 */
using System;

namespace lorriRo.Vision3D
{
	class InstancedSpriteShader: ShaderSource
	{
		public const int InstanceCount = 64;
		public const string InstanceCountText = "64";

		/// <summary>
		/// UVs index UVMap at img + vertexIndex, so each image uses four consecutive entries
		/// starting at its img value. With 80 entries, img must be at most 76. Instance indices
		/// must stay below InstanceCount, because the arrays are sized by InstanceCountText.
		/// </summary>
		public const string InstancedSpriteVertexSource = "#version 110\n" + @"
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

		public const string InstancedSpriteFragmentSource = "#version 110\n" + @"


varying vec2 UV;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UV).rgba;
}
";
    
    public InstancedSpriteShader() :
        base("NavUiRadial", InstancedSpriteAttributes, InstancedSpriteVertexSource, InstancedSpriteFragmentSource)
    {
        // Only a mismatch between the text constant and the integer constant triggers the log. The
        // shader is still built.
        if (int.Parse(InstanceCountText) != InstanceCount)
        {
            Log.Critical("Check Setting: NavUiPoints.vert !!!  Max Images = {0}, but the Shader uses: {1}", InstanceCountText, InstanceCount);
        }
    }
    
    static public string[] InstancedSpriteAttributes = new string[]
        {
			"vertex"
        };

	}
}
