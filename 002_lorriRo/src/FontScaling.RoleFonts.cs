/// <summary>
/// Fonts of the font set under the names of what they are used for: value read-outs and labels.
/// </summary>
partial class FontScaling
{
	/// <summary>
	/// Large bold font for coordinate and value read-outs (one step above the 18-point bold
	/// used where the layout is not compact).
	/// </summary>
	public static BitmapFont LargeCoordinateFont
	{
		get { return Font20Bold; }
	}

	public static BitmapFont LargeLabelFont
	{
		get { return Font16Bold; }
	}

	public static BitmapFont SmallLabelFont
	{
		get { return Font10Regular; }
	}
}
