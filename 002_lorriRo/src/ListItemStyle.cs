using lorriRo;

/// <summary>
/// Look of one iList item: text colour, background and border; a null member keeps the list's
/// default for it.
/// </summary>
internal class ListItemStyle
{
	/// <summary>Text colour.</summary>
	public iColor TextColor;

	/// <summary>Background fill.</summary>
	public ThemeBrush Background;

	/// <summary>Border pen.</summary>
	public ThemedPen Border;
}
