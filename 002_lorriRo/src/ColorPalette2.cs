/*
 * Builds a palette of static colors, each made from three channel levels that are scaled to RGB
 * values by FromLevels. The static constructor sets every field in declaration order. Then, when
 * Constants.IsCompactLayout is set, it copies some colors over others, and at the end it
 * overwrites Level555Bright and Level555Alt regardless of that flag. Callers read the fields
 * directly. Any values they see are the final ones produced after the whole constructor has run.
 */
using System.Drawing;

internal class ColorPalette2
{
	public static System.Drawing.Color Level555;

	public static System.Drawing.Color Level245;

	public static System.Drawing.Color Level312;

	public static System.Drawing.Color Level212;

	public static System.Drawing.Color Level232;

	public static System.Drawing.Color Level202;

	public static System.Drawing.Color Level213;

	public static System.Drawing.Color Level303;

	public static System.Drawing.Color Level311;

	public static System.Drawing.Color Level300;

	public static System.Drawing.Color Level255;

	public static System.Drawing.Color Level313;

	public static System.Drawing.Color Level203;

	public static System.Drawing.Color Level240;

	public static System.Drawing.Color Level241;

	public static System.Drawing.Color Level230;

	public static System.Drawing.Color Level222;

	public static System.Drawing.Color Level242;

	public static System.Drawing.Color Level233;

	public static System.Drawing.Color Level301;

	public static System.Drawing.Color Level235;

	public static System.Drawing.Color Level225;

	public static System.Drawing.Color Level244;

	public static System.Drawing.Color Level231;

	public static System.Drawing.Color Level205;

	public static System.Drawing.Color Level221;

	public static System.Drawing.Color Level204;

	public static System.Drawing.Color Level302;

	public static System.Drawing.Color Level214;

	public static System.Drawing.Color Level304;

	public static System.Drawing.Color Level310;

	public static System.Drawing.Color Level253;

	public static System.Drawing.Color Level215;

	public static System.Drawing.Color Level250;

	public static System.Drawing.Color Level223;

	public static System.Drawing.Color Level201;

	public static System.Drawing.Color Level305;

	public static System.Drawing.Color Level555Bright;

	public static System.Drawing.Color Level254;

	public static System.Drawing.Color Level220;

	public static System.Drawing.Color Level243;

	public static System.Drawing.Color Level224;

	public static System.Drawing.Color Level211;

	public static System.Drawing.Color Level252;

	public static System.Drawing.Color Level555Alt;

	public static System.Drawing.Color Level200;

	public static System.Drawing.Color Level251;

	public static System.Drawing.Color Level234;

	public static System.Drawing.Color Level210;

	public static System.Drawing.Color Level555Plain;

	/// <summary>
	/// Multiplies each level by 50, so level 5 gives 250. For example, (2, 4, 5) becomes (100, 200,
	/// 250) with full alpha. Color.FromArgb throws for channels above 255, so levels must stay
	/// between 0 and 5.
	/// </summary>
	private static System.Drawing.Color FromLevels(int red, int green, int blue)
	{
		return System.Drawing.Color.FromArgb(50 * red, 50 * green, 50 * blue);
	}

	static ColorPalette2()
	{
		Level555 = FromLevels(5, 5, 5);
		Level245 = FromLevels(2, 4, 5);
		Level312 = FromLevels(3, 1, 2);
		Level212 = FromLevels(2, 1, 2);
		Level232 = FromLevels(2, 3, 2);
		Level202 = FromLevels(2, 0, 2);
		Level213 = FromLevels(2, 1, 3);
		Level303 = FromLevels(3, 0, 3);
		Level311 = FromLevels(3, 1, 1);
		Level300 = FromLevels(3, 0, 0);
		Level255 = FromLevels(2, 5, 5);
		Level313 = FromLevels(3, 1, 3);
		Level203 = FromLevels(2, 0, 3);
		Level240 = FromLevels(2, 4, 0);
		Level241 = FromLevels(2, 4, 1);
		Level230 = FromLevels(2, 3, 0);
		Level222 = FromLevels(2, 2, 2);
		Level242 = FromLevels(2, 4, 2);
		Level233 = FromLevels(2, 3, 3);
		Level301 = FromLevels(3, 0, 1);
		Level235 = FromLevels(2, 3, 5);
		Level225 = FromLevels(2, 2, 5);
		Level244 = FromLevels(2, 4, 4);
		Level231 = FromLevels(2, 3, 1);
		Level205 = FromLevels(2, 0, 5);
		Level221 = FromLevels(2, 2, 1);
		Level204 = FromLevels(2, 0, 4);
		Level302 = FromLevels(3, 0, 2);
		Level214 = FromLevels(2, 1, 4);
		Level304 = FromLevels(3, 0, 4);
		Level310 = FromLevels(3, 1, 0);
		Level253 = FromLevels(2, 5, 3);
		Level215 = FromLevels(2, 1, 5);
		Level250 = FromLevels(2, 5, 0);
		Level223 = FromLevels(2, 2, 3);
		Level201 = FromLevels(2, 0, 1);
		Level305 = FromLevels(3, 0, 5);
		Level555Bright = FromLevels(5, 5, 5);
		Level254 = FromLevels(2, 5, 4);
		Level220 = FromLevels(2, 2, 0);
		Level243 = FromLevels(2, 4, 3);
		Level224 = FromLevels(2, 2, 4);
		Level211 = FromLevels(2, 1, 1);
		Level252 = FromLevels(2, 5, 2);
		Level555Alt = FromLevels(5, 5, 5);
		Level200 = FromLevels(2, 0, 0);
		Level251 = FromLevels(2, 5, 1);
		Level234 = FromLevels(2, 3, 4);
		Level210 = FromLevels(2, 1, 0);
		Level555Plain = FromLevels(5, 5, 5);
		// This block has to come after the initial assignments, or they would undo it. Color is a
		// struct, so each field gets its own copy of the value. A later change to Level302 would
		// not reach Level303.
		if (lorriRo.Constants.IsCompactLayout)
		{
			// In compact layout, Level303 and Level301 both end up as (150, 0, 100), and Level310
			// and Level251 take the values of their neighbours.
			Level303 = Level302;
			Level301 = Level302;
			Level310 = Level311;
			Level251 = Level252;
		}
		// Runs in both layouts and replaces the (250, 250, 250) set earlier. Both fields end up as
		// (150, 0, 0).
		Level555Bright = Level300;
		Level555Alt = Level300;
	}
}
