namespace lorriRo.Forms
{
	/// <summary>
	/// State filter of the component catalog's select-all button: ALL, None and Restore cycle on
	/// each click; Any is the state before the first click.
	/// </summary>
	public enum ToggleState
	{
		Any,
		ALL,
		None,
		Restore,
	}
}
