using lorriRo;

/// <summary>
/// A form that hosts a background job (the data update) and shows the job's status line in its
/// title bar; it also owns the job's message boxes.
/// </summary>
internal class FormHost : FormBase
{
	public FormHost(IForm owner)
		: base(owner)
	{
	}

	/// <summary>Shows a status line.</summary>
	public void ShowStatus(string text)
	{
		TitleBar.Text = text;
		Invalidate();
	}
}
