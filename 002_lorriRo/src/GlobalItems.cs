using System.Drawing;
using lorriRo;
using lorriRo.Application;
using lorriRo.Sketching;

/// <summary>
/// Menus shared by the map's tool buttons. ShowSketchToolBar is the options of the sketch pen
/// that is pressed again while active: its widths and colours (SketchLayer's tables), for the
/// pen or for the highlighter. A choice is kept for that pen and used at once when it is the
/// active one.
/// </summary>
internal static class GlobalItems
{
	public static void ShowSketchToolBar(bool highlighter)
	{
		SketchModeManager manager = SketchModeManager.Instance;
		SketchLayer layer = manager.ActiveLayer;
		if (layer == null)
			return;

		PopupMenu menu = new PopupMenu(highlighter ? "Highlighter" : "Pen", Coordinate.Null, Platform.Instance.MousePosition, AppState.MainForm);
		byte currentWidth = highlighter ? manager.HighlighterWidth : manager.PenWidth;
		foreach (SketchLayer.WidthEntry entry in highlighter ? SketchLayer.HighlighterWidths : SketchLayer.PenWidths)
		{
			menu.AddItem<byte>(entry.Name, menu.RadioImage(entry.Width == currentWidth), entry.Width, (coord, point, width) => SetWidth(highlighter, width));
		}
		SketchLayer.ColorEntry[] colors = highlighter ? layer.HighlighterColors : layer.PenColors;
		byte currentColor = highlighter ? manager.HighlighterColorIndex : manager.PenColorIndex;
		for (int i = 0; i < colors.Length; i++)
		{
			menu.AddItem<byte>(colors[i].Name, menu.RadioImage(i == currentColor), (byte)i, (coord, point, index) => SetColor(highlighter, index));
		}
		menu.Show();
	}

	static bool IsActive(bool highlighter)
	{
		return (SketchModeManager.Instance.PenMode == PenMode.Highlighter) == highlighter;
	}

	static void SetWidth(bool highlighter, byte width)
	{
		SketchModeManager manager = SketchModeManager.Instance;
		if (highlighter)
			manager.HighlighterWidth = width;
		else
			manager.PenWidth = width;
		if (IsActive(highlighter))
			manager.CurrentWidth = width;
	}

	static void SetColor(bool highlighter, byte index)
	{
		SketchModeManager manager = SketchModeManager.Instance;
		if (highlighter)
			manager.HighlighterColorIndex = index;
		else
			manager.PenColorIndex = index;
		if (IsActive(highlighter))
			manager.CurrentColorIndex = index;
	}
}
