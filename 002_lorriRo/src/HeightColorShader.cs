/*
 * Supplies GLSL 1.10 sources for terrain that is tinted by height, with distance-faded grid lines
 * and a fade into the sky color at long range. The vertex shader maps scaled grid vertices into
 * world space and passes height, grid coordinates, a line-fade factor, opacity and brightness to
 * the fragment shader. The fragment shader chooses a color band from height thresholds, darkens
 * pixels near grid lines and blends toward SkyColor.
 */
using System;
using System.Linq;
using lorriRo.Vision3D;

internal class HeightColorShader : ShaderSource
{
	/// <summary>
	/// World X is OriginXZ.x + x * Scaling.x, while Z is subtracted, which flips the grid's z axis.
	/// YOffset is added to WorldPosY only after the position is built, so it shifts the color bands
	/// but not the geometry. Coord is half the grid position, so lines fall every 2 vertex units.
	/// lineTransparency rises from 1 to 21 between distances of 40,000 and 1,200,000. Opacity uses
	/// distance along the horizontal forward direction. Brightness is 0.2 + 0.8 * cos², so cos 0.5
	/// gives 0.4 times BrightnessFactor.
	/// </summary>
	public const String VertexShaderSource = "#version 110\n" + @"
attribute vec3 vertexPos;
attribute vec3 vertexNormal; // Normal-XYZ of Vertex in world space

varying float WorldPosY; // World Position of this vertex, used for color coding
varying vec2 Coord;
varying float lineTransparency;
varying float opacity;
varying float brightness;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform vec3 CamForward;
uniform mat4 MVP;
uniform vec3 Scaling;
uniform vec3 OriginXZ;
uniform vec2 Fadeout;
uniform float YOffset;
uniform float BrightnessFactor;

void main()
{
	float xw = OriginXZ.x + (vertexPos.x * Scaling.x);
	float zw = OriginXZ.z - (vertexPos.z * Scaling.z);
	WorldPosY = vertexPos.y * Scaling.y;
	vec3 vertexPosition = vec3(xw, WorldPosY, zw);

	WorldPosY += YOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(vertexPosition, 1);
	vec3 Normal_world = vertexNormal; //normalize(vec3(nX, nY, nZ));

	Coord = 0.5 * vec2(vertexPos.xz); 

	// Find Direction from camera to this vertex.
	vec3 ed = vertexPosition - CamPosWorld;
	vec3 edNorm = normalize(ed);
	float eyeDist = length(ed);
	lineTransparency = 1.0 + (20.0 * smoothstep(40000.0, 1200000.0, eyeDist));

	edNorm.y = (-edNorm.y) + 0.8; // Invert Y, then bias it upwards to ground facing up is always brighter
	vec3 EyeDirection_world = normalize(edNorm);

	edNorm.y = 0.0;
	edNorm = normalize(edNorm);
	float dotNorm = dot(edNorm, CamForward);
	float fadeDist = eyeDist * dotNorm;
	opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, fadeDist);

	float cosCam = dot(Normal_world, EyeDirection_world);
	float cosFactor = 0.8 * cosCam * cosCam;
	brightness = BrightnessFactor * clamp((0.2 + cosFactor), 0.2, 1.1); // Ambient + Diffuse
}
";
	/// <summary>
	/// The derivatives extension is enabled when available because fwidth needs it in ES contexts.
	/// The value line is the distance to the nearest grid line in pixels. Within one pixel,
	/// lineFactor runs from 0.6 to 0.96. Multiplying by lineTransparency and clamping to 1.1 lets
	/// lines vanish at range. The output swizzle .zyx swaps the first and third components of every
	/// color constant and of SkyColor.
	/// </summary>
	public const String FragmentShaderSource = "#version 110\n" + @"
#ifdef GL_OES_standard_derivatives
	# extension GL_OES_standard_derivatives : enable
#endif


uniform vec3 CamDirection_world;
uniform float SuperSafeThreshold;
uniform float SafeThreshold;
uniform float DangerThreshold;
uniform float SuperDangerThreshold;
uniform vec3 SkyColor;

//varying vec3 Normal_world;
varying float WorldPosY;
//varying vec3 EyeDirection_world; // direction from Camera to each pixel
varying vec2 Coord;
varying float lineTransparency;
varying float opacity;
varying float brightness;

void main()
{
	bool isGreen = (WorldPosY < SafeThreshold);
	vec3 baseColor = //vec3(1.0, 1.0, 1.0);
		((isGreen) ? ((WorldPosY < SuperSafeThreshold) ? vec3(0.0, 0.75, 0.0) : vec3(0.45, 0.85, 0.0)) :
		((WorldPosY < DangerThreshold) ? vec3(1.15, 1.15, 0.0) :
			((WorldPosY > SuperDangerThreshold) ? vec3(0.9, 0.0, 0.1) : vec3(1.2, 0.3, 0.1))));

	//float widthFactor1 = lineWidth; // dFdx(Coord.x);
	//float widthFactor2 = 1.0 / dFdx(Coord.x);
	//float widthFactor = widthFactor2; // min(widthFactor1, widthFactor2);
	//float gridx = abs(mod(Coord.x, 1.0) * widthFactor); // / fwidth(Coord));
	//float gridx2 = abs(mod(1.0 - Coord.x, 1.0) * widthFactor); // / fwidth(Coord));
	//float line = min(gridx, gridx2); // min(grid.x, grid.x);
	//float lineFactor = (line < 3.2) ? (0.1 * (2.0 + (2.5 * line))) : 1.0;
	vec2 grid = abs(fract(Coord - 0.5) - 0.5) / fwidth(Coord);
	float line = min(grid.x, grid.y);
float lineFactor = (line < 1.0) ? (0.2 * (3.0 + (1.8 * line))) : 1.0;
	lineFactor = clamp(lineFactor * lineTransparency, 0.0, 1.1);

	//lineFactor = 1.0 - lineFactor;

	vec3 finalColor = baseColor * brightness * lineFactor; // * brightness;

	float invOpacity = 1.0 - opacity;

	finalColor = (finalColor * opacity) + (SkyColor * invOpacity); // Fade into Sky at Far distance
	gl_FragColor = vec4 (finalColor.zyx, 1.0);
}
";
	public HeightColorShader()
		: base(nameof(HeightColorShader), AttributeNames, VertexShaderSource, FragmentShaderSource)
	{
	}

	/// <summary>
	/// The order and spelling must match the two attributes declared in VertexShaderSource.
	/// </summary>
	public static String[] AttributeNames = new String[] { "vertexPos", "vertexNormal" };
} // end of class HeightColorShader
