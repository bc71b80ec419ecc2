/*
 * Supplies the GLSL 1.10 vertex and fragment sources for textured billboards and hands them to
 * ShaderSource under the class name, with "vertex" as the only attribute. Each vertex carries only
 * two indices. The vertex shader uses them to read a corner entry and a per-instance entry from
 * uniform arrays, then places the corner in clip space beside the projected instance position, so
 * the quad faces the camera. The fragment shader only samples the bound texture at the
 * interpolated UV.
 */
using System;
using lorriRo.Vision3D;

class BillboardShader : ShaderSource
{
	/// <summary>
	/// vertex.x picks one of 8 VertexData corners (xy offset, zw UV weight) and vertex.y one of up
	/// to 100 instances. Each InstanceUV component packs u + 64 * v on a 64-cell grid, and UV is
	/// scaled by 0.015625 (1/64). For example, uvData.x = 130 gives vStart 2 and uStart 2, so the
	/// corner UV starts at 2/64. scaleBoost is camDist * 0.0005 clamped to [1, 100], so 4000 units
	/// away doubles the size. Slots above 3 are not widened by the UV width. Slots above 5 keep
	/// their own height and get no clip-space y shift.
	/// </summary>
	public const String VertexShaderSource = "#version 110\n" + @"
attribute vec2 vertex;

varying vec2 UV;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform mat4 MVP;
uniform vec2 Interval;

uniform vec4 VertexData[8]; // contains XY + UV offsets
uniform vec4 InstanceSpatial[100]; // contains the XYZ position + W = Scale
uniform vec2 InstanceUV[100]; // contains 16-pixel based UV coords for top-left and bottom-right corners

void main()
{
	//int vertexI = int(vertex);
	int vertexIndex = int(vertex.x); // vertexI & 0x7;
	int instanceIndex = int(vertex.y); // vertexI >> 3;

	vec4 vertData = VertexData[vertexIndex];
	vec4 instData = InstanceSpatial[instanceIndex];
	vec2 uvData = InstanceUV[instanceIndex];

	int uvStart = int(uvData.x);
	float vStart = float(uvStart / 64);
	float uStart = float(uvStart) - (64.0 * vStart); // Gets modulus 64

	int uvDim = int(uvData.y);
	int vDim = uvDim / 64;
	float uDimF = float(uvDim - (64 * vDim)); // Gets modulus 64
	float vDimF = float(vDim);

	float uOfs = uDimF * vertData.z; // float((instScaleAndImage >> 15) & 0x1F);
	float vOfs = float(vDim) * vertData.w; // float((instScaleAndImage >> 5) & 0x1F);

	//float vStart = float(instanceIndex / int(Interval.y));
	//float uIndex = vertex.y - (Interval.y * vStart); // finds modulus {Interval.y} more cheaply
	//float uStart = Interval.x * uIndex; // mod(float(instanceIndex), Interval.y);

	vec2 vertexPos = vertData.xy;

	float xScale = (vertexIndex > 3) ? 1.0 : uDimF;
	vertexPos.x *= xScale;
	vertexPos.y *= vDimF;

	vec3 instPos = instData.xyz;
	float instScale = instData.w; // float(instScaleAndImage >> 20);

	vec3 camOffset = instPos - CamPosWorld;
	float camDist = length(camOffset);
	float scaleBoost = max(1.0, min((camDist * 0.0005), 100.0));
	float scale = instScale * scaleBoost; 

	vec3 pos = instPos;

	// Merge this result into a single vec2, to avoid having to have two conditionals for (UVIndex == 4)
	float yOffset = (vertexIndex > 5) ? vertexPos.y : (70.0 * scaleBoost);
	pos.y += yOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1.0);

	// Now make it a billboard!  Size it in Camera Space, it's always facing the camera
	gl_Position.x += (vertexPos.x * scale);

	float yOffset2 = (vertexIndex > 5) ? 0.0 : (vertexPos.y * scale);
	gl_Position.y -= yOffset2;

	UV = 0.015625 * vec2(uStart + uOfs, vStart + vOfs); // + uvOffset);
}
";
	/// <summary>
	/// Outputs the texel with its alpha, so any transparency depends on the blend state set
	/// elsewhere.
	/// </summary>
	public const String FragmentShaderSource = "#version 110\n" + @"

uniform sampler2D mainTexture;

varying vec2 UV;

void main()
{
	gl_FragColor = texture2D(mainTexture, UV).rgba;
}
";
	public BillboardShader()
		: base(nameof(BillboardShader), AttributeNames, VertexShaderSource, FragmentShaderSource)
	{
	}

	/// <summary>
	/// This one name must match the vec2 attribute declared in VertexShaderSource.
	/// </summary>
	public static String[] AttributeNames = new String[] { "vertex" };
}
