// The names under which the screens reach a push button.
internal partial class PushButton
{
	/// <summary>A checked button is shown highlighted.</summary>
	public bool IsChecked { get { return Highlighted; } set { Highlighted = value; } }
	public bool Checked { get { return Highlighted; } set { Highlighted = value; } }

	/// <summary>The text that shows the state the button switches.</summary>
	public string StateText { get { return Text; } set { Text = value; } }

	/// <summary>The room left of the text for the image the button draws.</summary>
	public int ImageWidth { get { return TextOffset; } set { TextOffset = value; } }

	/// <summary>Whether a click plays the click sound.</summary>
	public bool ClickSound = true;

	/// <summary>The form the button belongs to, for handlers shared by several forms.</summary>
	public FormBase OwnerForm;


	protected override void OnMouseClick(int x, int y)
	{
		if (ClickSound) {
			lorriRo.Platform.Instance.PlayClick();
		}
		base.OnMouseClick(x, y);
	}
}
