namespace lorriRo.Sketching
{
	/// <summary>
	/// Tool of the sketch pen; _Off is the state MapOverlayManager sets while the pen is put away.
	/// </summary>
	public enum PenMode
	{
		_Off = 0,
		Pen,
		Highlighter,
		Eraser,
	}

	/// <summary>
	/// Kind of sketch command. SketchCommandCluster writes it as one byte before each command and
	/// reads it back to pick the reader, so the values are part of the file format.
	/// </summary>
	public enum SketchCommandType : byte
	{
		Lines = 0,
		Image = 1,
		Text = 2,
		Rectangle = 3,
		Erase = 4,
		Clear = 5,
	}
}
