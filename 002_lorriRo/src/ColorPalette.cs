/*
 * Builds a fixed set of named ThemeBrush objects from iColors entries so drawing code can read
 * them as static fields. The outer class fills its fields once in a static constructor. The nested
 * UiBrushes class fills its own fields through field initializers. Two iColors sources are used:
 * the iColors.UI entries and the transparent default go through GetOrCreateFromIColor, while plain
 * named colors go through GetOrCreateFromColor.
 */
using lorriRo;

internal class ColorPalette {
	/// <summary>
	/// These fields are public, static and not readonly, so reading them before the static
	/// constructor runs is impossible. A later assignment from any code replaces the brush for
	/// every reader after it.
	/// </summary>
	public static ThemeBrush TransparentColor;
	public static ThemeBrush PanelBackground;
	public static ThemeBrush Black;
	public static ThemeBrush Blue;
	public static ThemeBrush BlueDark;
	public static ThemeBrush BlueDarker;
	public static ThemeBrush Gray;
	public static ThemeBrush GrayDim;
	public static ThemeBrush GrayDark;
	public static ThemeBrush GrayDarker;
	public static ThemeBrush GrayDarker2;
	public static ThemeBrush GrayLight;
	public static ThemeBrush GrayLighter;
	public static ThemeBrush GrayLighter2;
	public static ThemeBrush Green;
	public static ThemeBrush GreenDarker;
	public static ThemeBrush GreenDarkDim;
	public static ThemeBrush GreenLighter;
	public static ThemeBrush GreenLightestPale;
	public static ThemeBrush Magenta;
	public static ThemeBrush Orange;
	public static ThemeBrush OrangeDark;
	public static ThemeBrush OrangeDarkest;
	public static ThemeBrush Purple;
	public static ThemeBrush PurpleDark;
	public static ThemeBrush PurpleDark2;
	public static ThemeBrush Red;
	public static ThemeBrush RedDim;
	public static ThemeBrush RedDark;
	public static ThemeBrush RedPaler;
	public static ThemeBrush Tan;
	public static ThemeBrush White;
	public static ThemeBrush YellowBrown;
	public static ThemeBrush Yellow;
	public static ThemeBrush YellowDark;
	public static ThemeBrush YellowPale;
	public static ThemeBrush GreenPlaneIcon;

	/// <summary>
	/// The runtime runs this constructor once, before the first access to any ColorPalette static
	/// member. The fields are assigned in the order written. If any call throws, the type fails to
	/// initialize and later accesses throw a TypeInitializationException.
	/// </summary>
	static ColorPalette() {
		TransparentColor = ThemeBrush.GetOrCreateFromIColor(iColors.DefaultTransparent);
		PanelBackground = ThemeBrush.GetOrCreateFromIColor(iColors.UI.PanelBackground);
		// From here on, brushes come from plain iColors color members through
		// GetOrCreateFromColor. The two brushes above use GetOrCreateFromIColor instead.
		Black = ThemeBrush.GetOrCreateFromColor(iColors.Black);
		Blue = ThemeBrush.GetOrCreateFromColor(iColors.Blue);
		BlueDark = ThemeBrush.GetOrCreateFromColor(iColors.Blue_Dark);
		BlueDarker = ThemeBrush.GetOrCreateFromColor(iColors.Blue_Darker);
		Gray = ThemeBrush.GetOrCreateFromColor(iColors.Gray);
		GrayDim = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Dim);
		GrayDark = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Dark);
		GrayDarker = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Darker);
		GrayDarker2 = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Darker2);
		GrayLight = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Light);
		GrayLighter = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Lighter);
		GrayLighter2 = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Lighter2);
		Green = ThemeBrush.GetOrCreateFromColor(iColors.Green);
		GreenDarker = ThemeBrush.GetOrCreateFromColor(iColors.Green_Darker);
		GreenDarkDim = ThemeBrush.GetOrCreateFromColor(iColors.Green_DarkDim);
		GreenLighter = ThemeBrush.GetOrCreateFromColor(iColors.Green_Lighter);
		GreenLightestPale = ThemeBrush.GetOrCreateFromColor(iColors.Green_LightestPale);
		Magenta = ThemeBrush.GetOrCreateFromColor(iColors.Magenta);
		Orange = ThemeBrush.GetOrCreateFromColor(iColors.Orange);
		OrangeDark = ThemeBrush.GetOrCreateFromColor(iColors.Orange_Dark);
		OrangeDarkest = ThemeBrush.GetOrCreateFromColor(iColors.Orange_Darkest);
		Purple = ThemeBrush.GetOrCreateFromColor(iColors.Purple);
		PurpleDark = ThemeBrush.GetOrCreateFromColor(iColors.Purple_Dark);
		PurpleDark2 = ThemeBrush.GetOrCreateFromColor(iColors.Purple_Dark2);
		Red = ThemeBrush.GetOrCreateFromColor(iColors.Red);
		RedDim = ThemeBrush.GetOrCreateFromColor(iColors.Red_Dim);
		RedDark = ThemeBrush.GetOrCreateFromColor(iColors.Red_Dark);
		RedPaler = ThemeBrush.GetOrCreateFromColor(iColors.Red_Paler);
		Tan = ThemeBrush.GetOrCreateFromColor(iColors.Tan);
		White = ThemeBrush.GetOrCreateFromColor(iColors.White);
		YellowBrown = ThemeBrush.GetOrCreateFromColor(iColors.YellowBrown);
		Yellow = ThemeBrush.GetOrCreateFromColor(iColors.Yellow);
		YellowDark = ThemeBrush.GetOrCreateFromColor(iColors.Yellow_Dark);
		YellowPale = ThemeBrush.GetOrCreateFromColor(iColors.Yellow_Pale);
		GreenPlaneIcon = ThemeBrush.GetOrCreateFromColor(iColors.Green_PlaneIcon);
	}

	/// <summary>
	/// This nested class has no static constructor, so its initializers run at a runtime-chosen
	/// point before its first field access. Touching ColorPalette does not initialize this class,
	/// and touching it does not initialize ColorPalette.
	/// </summary>
	public static class UiBrushes {
		public static ThemeBrush FormTitleBarBackground = ThemeBrush.GetOrCreateFromIColor(iColors.UI.FormTitleBarBackground);
		public static ThemeBrush InsetPanelBackground = ThemeBrush.GetOrCreateFromIColor(iColors.UI.InsetPanelBackground);
	}
}
