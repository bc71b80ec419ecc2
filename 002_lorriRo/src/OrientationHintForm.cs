/*
 * Shows a full-size hint image at the left edge for landscape help or at the right edge otherwise,
 * vertically centred. Clicks on a narrow strip of the image either close the hint or close it and
 * restart the application. The static CurrentHint points at the shown instance from OnShown until
 * it closes.
 */
using System.Drawing;
using lorriRo;

internal class OrientationHintForm : FormBase
{
	private static OrientationHintForm currentHint;

	private bool isLandscapeHelp;

	private ImageLayer2 hintImage;

	public static OrientationHintForm CurrentHint
	{
		get
		{
			return currentHint;
		}
		private set
		{
			currentHint = value;
		}
	}

	public OrientationHintForm(IForm mainForm, bool isLandscapeHelp)
		: base(mainForm, doNotShowLeftTopLogoPane: false)
	{
		this.isLandscapeHelp = isLandscapeHelp;
		BuildLayout();
	}

	private void BuildLayout()
	{
		int width = 474;
		int height = 470;
		// In landscape the form sits 1 pixel from the left edge; otherwise its right side ends 1
		// pixel before the right edge.
		int x = (isLandscapeHelp ? 1 : (Constants.Width - width - 1));
		int y = (Constants.Height - height) / 2;
		AddFormBase(x, y, width, height);
		hintImage = AddChild2(new ImageLayer2(new Rectangle(0, 0, width, height), null));
		hintImage.IsActive = true;
		hintImage.Click += OnImageClicked;
		string path = Constants.ImagesDir + StringTable.Lookup(234816) + (isLandscapeHelp ? StringTable.Lookup(234837) : StringTable.Lookup(234833)) + StringTable.Lookup(45478);
		hintImage.ImageBitmap = Bitmaps.LoadFromFile(path);
		FinishLayout();
	}

	private void OnImageClicked(ControlBase bg, Point xy)
	{
		int x = xy.X;
		int y = xy.Y;
		// Landscape mirrors both coordinates, so the zone checks below are measured from the
		// opposite corner.
		if (isLandscapeHelp)
		{
			y = base.Height - y;
			x = base.Width - x;
		}
		// Only x ≤ 50 counts: y in 45–223 just closes, y in 245–423 closes and restarts, and any
		// other click is ignored.
		if (x <= 50)
		{
			if (y > 44 && y < 224)
			{
				Close();
				return;
			}
			if (y > 244 && y < 424)
			{
				Close();
				Platform.Instance.RestartApplication();
			}
		}
	}

	protected override void OnShown()
	{
		CurrentHint = this;
		base.OnShown();
	}

	protected override void OnFormClosing()
	{
		// Cleared only if still this instance, so a newer hint that is already current is not
		// lost.
		if (CurrentHint == this)
		{
			CurrentHint = null;
		}
		base.OnFormClosing();
	}
}
