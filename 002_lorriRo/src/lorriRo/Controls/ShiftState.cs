namespace lorriRo.Controls
{
	/// <summary>
	/// Shift key state of the on-screen keypad: off, on for the next key, or locked on.
	/// </summary>
	public enum ShiftState
	{
		Off,
		On,
		Locked
	}
}
