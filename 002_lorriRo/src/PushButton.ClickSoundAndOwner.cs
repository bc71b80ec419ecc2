// A push button's click sound and the form it belongs to.
internal partial class PushButton
{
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
