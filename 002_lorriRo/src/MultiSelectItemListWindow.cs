using lorriRo;

/// <summary>
/// Multi-select list window: the check-list dialog (rh) without its extra button. The caller's
/// array of states is updated in place as rows are tapped and read after ShowDialog.
/// </summary>
internal class MultiSelectItemListWindow : rh
{
	public MultiSelectItemListWindow(IForm owner, string title, string text, bool showExtraButton, string[] names, bool[] checks)
		: base(owner, title, text, showExtraButton, names, checks, null, null)
	{
	}
}
