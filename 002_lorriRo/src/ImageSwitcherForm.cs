/*
 * Shows five full-size, stretched images one at a time, with previous, next and close buttons. The
 * close button stays disabled until the last image has been reached. currentIndex starts at 0, and
 * ShowCurrentPanel makes that page visible when the form is shown.
 */
using lorriRo;

internal class ImageSwitcherForm : FormBase
{
	private ImageLayer2[] pages;

	private PushButton previousButton;

	private PushButton nextButton;

	private PushButton closeButton;

	private int currentIndex;

	public ImageSwitcherForm(lorriRo.IForm form)
		: base(form, false)
	{
		BuildLayout();
	}

	private void BuildLayout()
	{
		// The form and every page move down 20 pixels when the event router reports a top bar.
		int top = AppState.MapEventRouter.HasTopBar ? 20 : 0;
		SetFormBounds(0, top, Constants.Width, Constants.Height);
		pages = new ImageLayer2[5];
		for (int page = 0; page < 5; page++)
		{
			pages[page] = AddControl<ImageLayer2>(new ImageLayer2(new System.Drawing.Rectangle(0, top, Constants.Width, Constants.Height), ColorPalette.Blue));
			// The file name is built from a looked-up prefix, the page number from 0 to 4, and a
			// looked-up suffix.
			pages[page].ImageBitmap = lorriRo.Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(182982) + page.ToString() + StringTable.Lookup(45478));
			pages[page].Stretch = true;
			pages[page].Visible = false;
		}
		previousButton = AddControl<PushButton>(new PushButton(StringTable.Lookup(183001), 50, 800, 200));
		previousButton.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnPrevious);
		nextButton = AddControl<PushButton>(new PushButton(StringTable.Lookup(186071), 280, 800, 200));
		nextButton.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnNext);
		closeButton = AddControl<PushButton>(new PushButton(StringTable.Lookup(48331), 510, 800, 200));
		closeButton.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnClose);
		closeButton.IsEnable = false;
		FinishLayout();
	}

	private void OnPrevious(ControlBase sender, System.Drawing.Point location)
	{
		pages[currentIndex].Visible = false;
		currentIndex--;
		// Stepping back from the first page keeps the index at 0 and shows that page again.
		if (currentIndex == -1)
		{
			currentIndex = 0;
		}
		pages[currentIndex].Visible = true;
	}

	private void OnNext(ControlBase sender, System.Drawing.Point location)
	{
		pages[currentIndex].Visible = false;
		currentIndex++;
		// Going past the last page clamps the index to 4. Arriving at index 4 enables close, and
		// nothing disables it again.
		if (currentIndex == 5)
		{
			currentIndex = 4;
		}
		else if (currentIndex == 4)
		{
			closeButton.IsEnable = true;
		}
		pages[currentIndex].Visible = true;
	}

	private void OnClose(ControlBase sender, System.Drawing.Point location)
	{
		// Closing always reports Cancel.
		DialogResult = iDialogResult.Cancel;
		Close();
	}

	protected override bool ShowCurrentPanel()
	{
		pages[currentIndex].Visible = true;
		base.ShowCurrentPanel();
		return true;
	}
}
