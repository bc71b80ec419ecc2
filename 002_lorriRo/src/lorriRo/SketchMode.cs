namespace lorriRo
{
	/// <summary>
	/// Which surface SketchModeManager draws on. Off is zero (AviationMap tests Mode != 0), and
	/// SketchModeManager keeps pen widths and pen modes in four-slot arrays indexed by this value.
	/// None, SketchMode_None and Normal are the names some callers use for Off; Sketch is the
	/// sketch pad and StillImage a plate or diagram.
	/// </summary>
	public enum SketchMode
	{
		Off = 0,
		Map = 1,
		SketchPad = 2,
		PlateDiagram = 3,

		None = Off,
		SketchMode_None = Off,
		Normal = Off,
		Sketch = SketchPad,
		StillImage = PlateDiagram,
	}
}
