namespace lorriRo
{
	/// <summary>
	/// The button a dialog or message box was closed with.
	/// </summary>
	public enum iDialogResult
	{
		None,
		OK,
		Cancel,
		Yes,
		No,
		Retry
	}
}
