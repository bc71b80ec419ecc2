/// <summary>
/// FontScaling members the first commit's callers use beyond the font set and the scale fields.
/// </summary>
partial class FontScaling
{
	/// <summary>
	/// True on high-density displays (isHighDensity, set by RecalcScale): callers then pick the
	/// larger sizes and paddings.
	/// </summary>
	public static bool IsDayMode
	{
		get { return isHighDensity; }
	}

	/// <summary>
	/// Scale applied to header sizes: the layout scale RecalcScale derives.
	/// </summary>
	public static float HeaderScale
	{
		get { return layoutScale; }
	}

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
