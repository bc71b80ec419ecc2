/*
 * Holds the GLSL vertex and pixel source and the parameter names for one named shader, and maps a
 * name to the subclass that supplies them. GetShaderSource compares the name with table-looked-up
 * strings in turn. It returns a new instance for the first match, or logs an error and returns
 * null. The constants are fragments that subclasses can splice into their source.
 */
using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
	public class ShaderSource
	{
		public const string PREFIX = "#version 110\n";
		public const string PREFIX2 = "";

		/// <summary>
		/// Writes finalColor to gl_FragColor with its first three components in reverse order (zyx)
		/// and alpha fixed at 1.0.
		/// </summary>
		public const string FINALCHANNELS = "gl_FragColor = vec4 (finalColor.zyx, 1.0);";

		public const string TEXCHANNELS_TL = "rgba";
		public const string TEXCHANNELS_A = "rgba";
		public const string TEXCHANNELS = "rgb";

		public readonly string Name;

		public readonly string[] Parameters;

		public readonly string Vertex;

		public readonly string Pixel;

		public static ShaderSource GetShaderSource(string name)
		{
			if (name == StringTable.Lookup(123008))
				return new HeightColorShader();
			if (name == StringTable.Lookup(124063))
				return new BillboardSpriteShader();
			if (name == StringTable.Lookup(22470))
				return new RunwayWidenShader();
			if (name == StringTable.Lookup(123043))
				return new TexturedShader();
			if (name == StringTable.Lookup(123016))
				return new BillboardShader();
			if (name == StringTable.Lookup(128620))
				return new FadingColorLineShader();
			if (name == StringTable.Lookup(128203))
				return new GradientLineShader();
			if (name == StringTable.Lookup(128219))
				return new DistanceFadeLineShader();
			if (name == StringTable.Lookup(130109))
				return new ScaledBillboardShader();
			if (name == StringTable.Lookup(130099))
				return new YawRotatedShader();
			if (name == StringTable.Lookup(128446))
				return new PitchRollQuadShader();
			if (name == StringTable.Lookup(116853))
				return new InstancedSpriteShader();
			if (name == StringTable.Lookup(123026))
				return new InstancedQuadShader();
			if (name == StringTable.Lookup(128634))
				return new FadingLineShader();

			Log.Error(StringTable.Lookup(123037), name);

			return null;
		}

		/// <summary>
		/// Protected, so instances come only from subclasses like those that GetShaderSource
		/// constructs.
		/// </summary>
		protected ShaderSource(string name, string[] parameters, string vertex, string pixel)
		{
			this.Name = name;

			Parameters = parameters;

			this.Vertex = vertex;

			this.Pixel = pixel;
		}

		public override string ToString()
		{
			return StringTable.Lookup(123131) + this.Name + StringTable.Lookup(36248);
		}
	}
}
