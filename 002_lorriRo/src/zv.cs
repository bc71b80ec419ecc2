using lorriRo;

/// <summary>
/// Look of one iList item: text colour, background and border; a null member keeps the list's
/// default for it.
/// </summary>
internal class zv
{
	/// <summary>Text colour.</summary>
	public iColor vrs;

	/// <summary>Background fill.</summary>
	public ThemeBrush vrt;

	/// <summary>Border pen.</summary>
	public ThemedPen vru;
}
