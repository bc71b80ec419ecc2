/*
 * Renders up to 64 camera-facing textured sprites in one draw call. Each vertex carries a corner
 * index in x and an instance index in y. The vertex shader uses them to fetch the corner offset,
 * the instance's world position, its scale and its image base from uniform arrays. The GLSL 1.10
 * sources, with the instance count spliced into the array sizes, are passed with the attribute
 * list to the ShaderSource base.
 */
using System;

namespace lorriRo.Vision3D
{
	class BillboardSpriteShader: ShaderSource
	{
		/// <summary>
		/// Instance indices sent in vertex.y must stay below this value, because InstancesPos and
		/// InstancesScaleImg are declared with InstanceCountText elements.
		/// </summary>
		public const int InstanceCount = 64;
		public const string InstanceCountText = "64";

		/// <summary>
		/// Corner offsets are added to gl_Position after MVP but before the perspective divide, so
		/// the on-screen offset is vertexPos*instScale divided by w and sprites shrink with
		/// distance. UVMap[img + vertexIndex] treats img as a base: img 8 with corner 2 reads
		/// UVMap[10], so img+3 must stay below 80.
		/// </summary>
		public const string BillboardSpriteVertexSource = "#version 110\n" + @"
attribute vec2 vertex;

varying vec2 UV;

// Values that stay constant for the whole mesh.
uniform mat4 MVP;

uniform vec2 UVMap[80];
uniform vec2 VertexData[4]; // contains XY offsets
uniform vec3 InstancesPos[" + InstanceCountText + "]; // contains the XYZ position + W = Scale\r\n" +
@"uniform vec2 InstancesScaleImg[" + InstanceCountText + "]; // contains Scale (top 24 bits) and Img Index (lowest 8 bits)\r\n" +
@"// RRRRRRR3D - TODO - optimize InstancesScaleImg to 2-bytes, instead of 8.

void main()
{
	//int vertexI = int(vertex);
	int vertexIndex = int(vertex.x); // vertexI & 0x3;
	int instanceIndex = int(vertex.y); // vertexI >> 2;

	vec2 vertexPos = VertexData[vertexIndex];
	vec3 instPos = InstancesPos[instanceIndex];
	vec2 instScaleAndImage = InstancesScaleImg[instanceIndex];

	float instScale = instScaleAndImage.x; // >> 8);
	int img = int(instScaleAndImage.y); // & 0xFF;

	//vec3 basePos = vec3(vertexPos.xy, 0); // vec3(vertexPos.x * cosYaw, vertexPos.y, vertexPos.x * sinYaw);
	//vec3 pos = (instScale * basePos) + instPos; // first scale it, then offset it

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(instPos, 1.0);

	// Now make it a billboard!  Size it in Camera Space, it's always facing the camera
	gl_Position.x += (vertexPos.x * instScale);
	float yOffset2 = (vertexPos.y * instScale);

	gl_Position.y -= yOffset2;
	UV = UVMap[img + vertexIndex].xy;
}
";

		public const string BillboardSpriteFragmentSource = "#version 110\n" + @"



varying vec2 UV;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UV).rgba;
}
";
    
    public BillboardSpriteShader() :
        base("NavUiImages", BillboardSpriteAttributes, BillboardSpriteVertexSource, BillboardSpriteFragmentSource)
    {
        if (int.Parse(InstanceCountText) != InstanceCount)
        {
            Log.Critical("Check Setting: NavUiPoints.vert !!!  Max Images = {0}, but the Shader uses: {1}", InstanceCountText, InstanceCount);
        }
    }

    static public string[] BillboardSpriteAttributes = new string[]
        {
			"vertex"
        };
	}
}
