/*
 * Builds the About dialog: a content panel of software, device and subscription text plus a link,
 * with two buttons below it, sized to fit the screen. CheckGetInfoAboutSoftware supplies the text
 * sections, and Initialize stacks them top to bottom, each 10 pixels below the last. The link
 * starts a confirm, challenge and reply sequence. In it, BuildChallenge produces both the code
 * shown and the answer expected, and a correct reply opens a StatusDialog. Each handler closes the
 * form before doing its own work.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using lorriRo;

class AboutForm : FormBase
{
	public PushButton WhatsNewLink;
	public PushButton CloseLink;

	public AboutForm(IForm mainForm) : base(mainForm)
	{
		Initialize();
	}

	void Initialize()
	{
		bool isHighDensity = FontScaling.isHighDensity;
		// Compact portrait layouts replace either density width with 470.
		int width = isHighDensity ? 620 : 550;
		if (Constants.IsCompactLayout && Constants.IsPortraitMode)
		{
			width = 470;
		}

		int windowSize = 460;
		int heightForPreText = HeaderHeight;
		int borderSpacing = 5;
		float lineSpacing = 1.2f;
		int contentWidth = width - borderSpacing * 2 - 2;
		BitmapFont bodyFont = FontScaling.ScaleFont(FontScaling.Font14Regular);
		BitmapFont linkFont = FontScaling.ScaleFont(FontScaling.Font13Underline);

		// contentWidth keeps 5 pixels of border on each side plus 2, and labels are 52 narrower
		// again, so a width of 550 gives 538 and 486.
		int titleWidth = contentWidth - 42 - 10;
		int bottomHeight = FontScaling.isHighDensity ? 420 : 350;
		int defaultHeight = FontScaling.isHighDensity ? 420 : 350;
		if (Constants.IsCompactLayout && Constants.IsLandscapeMode)
		{
			defaultHeight = 340;
		}

		// defaultHeight differs only in compact landscape, where it caps the panel at 340 instead
		// of 350 or 420.
		if (bottomHeight > defaultHeight)
		{
			bottomHeight = defaultHeight;
		}
		// The window holds the panel, the header, a 20-pixel gap and one button row. If that is
		// taller than the screen, the excess comes out of the panel: a 500 total on a 460 screen
		// gives a 460 window and a panel 40 shorter.
		windowSize = bottomHeight + heightForPreText + 20 + PushButton.DefaultSize;
		int overflowHeight = windowSize - Constants.Height;
		if (overflowHeight > 0)
		{
			windowSize = Constants.Height;
			bottomHeight -= overflowHeight;
		}

		base.Initialize(0, 0, width, windowSize, StringTable.Lookup(168684), false);

		ClearContent();
		int left = borderSpacing;
		int buttonWidth = 180;
		int top = TitleBar.BottomEdge + 2;
		ContentPanel = new ContentPanel2(this, left - 1, top, contentWidth, bottomHeight);

		string[] parts = CheckGetInfoAboutSoftware();
		// Label positions are relative to the panel, so top restarts at 5 once ContentPanel
		// exists.
		top = 5;
		for (int index = 0; index < parts.Length; index++)
		{
			string part = parts[index];
			// Each section is measured at titleWidth with 1.2 line spacing, so its fixed-height,
			// word-wrapped label fits the text.
			Size textSize = bodyFont.MeasureScaled(part, titleWidth, lineSpacing);
			ControlBase label = ContentPanel.Add(new LabelLayer(part, new Rectangle(5, top, titleWidth, textSize.Height), 0, bodyFont, null, lorriRo.iColors.UI.MessageBoxText));
			label.LineSpacing = lineSpacing;
			label.AutoSize = false;
			label.Padding = 0;
			label.WordWrap = true;
			label.Alignment = 0;
			top = label.BottomEdge + 10;
		}
		top += 20;

		// The link sits 30 pixels below the last label's bottom edge: 10 from the loop plus 20.
		LabelLayer serviceLink = ContentPanel.AddControl(new LabelLayer(StringTable.Lookup(168664), new Rectangle(5, top, titleWidth, 26), 0, linkFont, null, lorriRo.iColors.UI.TextLink));
		serviceLink.IsHighlighted = true;
		serviceLink.Clicked += OnServiceLinkClick;

		top = ContentPanel.Bottom + 7;
		// The buttons go 7 pixels under the panel and are centered as a pair with 20 between them;
		// at width 550 the first starts at 85.
		left = (Width - 2 * buttonWidth - 20) / 2;
		WhatsNewLink = AddButton(StringTable.Lookup(168652), left, top, buttonWidth, null);
		WhatsNewLink.Clicked += OnWhatsNewClick;
		left = WhatsNewLink.RightEdge + 20;
		CloseLink = AddButton(StringTable.Lookup(59037), left, top, buttonWidth, null);
		CloseLink.Clicked += OnCloseClick;

		FinishLayout();
	}

	void OnCloseClick(ControlBase sender, Point location)
	{
		Close();
	}

	void OnWhatsNewClick(ControlBase sender, Point location)
	{
		Close();
		lorriRo.Application.WhatsNewHandler.ShowWhatsNew(true);
	}

	/// <summary>
	/// Treats the three digits as one number and derives four answer digits from pairwise and total
	/// digit sums mod 10. The code wraps the number between answer mod 9 and answer mod 8. For
	/// 3,5,7: number 357, digits 8,2,0,5, answer 8205, code "63575". A zero first digit leaves the
	/// answer below 1000.
	/// </summary>
	int BuildChallenge(int first, int second, int third, out string code)
	{
		int number = first * 100 + second * 10 + third;
		int hundreds = number / 100 % 10;
		int tens = number / 10 % 10;
		int ones = number % 10;
		int digit1 = (tens + hundreds) % 10;
		int digit2 = (ones + tens) % 10;
		int digit3 = (ones + hundreds) % 10;
		int digit4 = (ones + tens + hundreds) % 10;
		int answer = 1000 * digit1 + 100 * digit2 + 10 * digit3 + digit4;
		code = (answer % 9).ToString() + number + (answer % 8);
		return answer;
	}

	void OnServiceLinkClick(ControlBase sender, Point location)
	{
		// The About form closes first, and Cancel on the confirmation ends the sequence.
		Close();
		if (iMessageBox.ShowModal(null, StringTable.Lookup(171264), StringTable.Lookup(171512), iMessageBox.Buttons.OKCancel, StringTable.Lookup(2980), StringTable.Lookup(56644)) == iDialogResult.Cancel)
		{
			return;
		}

		var random = new Random();
		// Random.Next(2, 9) yields 2 to 8. The loops keep all three digits distinct, and they
		// reach BuildChallenge in reverse order.
		int first = random.Next(2, 9);
		int second = random.Next(2, 9);
		while (second == first)
		{
			second = random.Next(2, 9);
		}
		int third;
		do
		{
			third = random.Next(2, 9);
		} while (third == first || third == second);

		string code;
		int answer = BuildChallenge(third, second, first, out code);
		// The prompt shows the code followed by a looked-up text; a null or empty reply ends the
		// sequence without a message.
		string reply = InputPromptDialog.ShowPromptDialogWithOptions(null, code + StringTable.Lookup(171476), null, null, false, false, 1, 6);
		if (string.IsNullOrEmpty(reply))
		{
			return;
		}

		// The answer is formatted with a looked-up format string and must equal the reply exactly.
		string expected = answer.ToString(StringTable.Lookup(61654));
		if (reply == expected)
		{
			var window = new StatusDialog(null);
			// The StatusDialog is shown on the map's next tick instead of inside this handler.
			AppState.Map.ExecuteOnNextTick(() => window.Show());
			return;
		}

		// A wrong reply pauses the calling thread for five seconds before the message box appears.
		Thread.Sleep(5000);
		iMessageBox.ShowModal(null, StringTable.Lookup(171042), StringTable.Lookup(171176), iMessageBox.Buttons.OK);
	}

	string[] CheckGetInfoAboutSoftware()
	{
		// Returns three sections: version, release date, device id and subscription state; four
		// looked-up lines; and one looked-up text.
		string[] sections = new string[3];
		var info = new StringBuilder();
		string currentVersion = Constants.InitializeSoftwareVersion();

		string deviceId = DeviceProfile.LoadMacAddress();
		string[] pieces = deviceId.Split(new char[] { '.' });
		// An id with exactly two dot-separated parts, the second 16 characters long, is regrouped
		// into four blocks of four joined by looked-up separators. Any other id is shown as
		// loaded.
		if (pieces.Length == 2 && pieces[1].Length == 16)
		{
			string identificationNumber = pieces[1];
			deviceId = pieces[0] + StringTable.Lookup(53589) + identificationNumber.Substring(0, 4) + StringTable.Lookup(46263)
				+ identificationNumber.Substring(4, 4) + StringTable.Lookup(46263) + identificationNumber.Substring(8, 4) + StringTable.Lookup(46263)
				+ identificationNumber.Substring(12, 4);
		}

		string subscriptionText = "";
		bool notUsable = false;
		DataCycle subscription = SubscriptionManager.Instance.Subscription;
		// With no subscription a fixed text is shown. Otherwise its description and primary record
		// title appear, plus an extra line when it is not usable.
		if (subscription == null)
		{
			subscriptionText = StringTable.Lookup(171151);
		}
		else
		{
			string description = subscription.Describe();
			string title = subscription.PrimaryRecord.Title;
			subscriptionText = description + StringTable.Lookup(48355) + title + StringTable.Lookup(36853);
			notUsable = !subscription.IsUsable;
		}

		info.AppendLine(StringTable.Lookup(171232) + currentVersion + StringTable.Lookup(171247) + Constants.SoftwareReleaseDate + StringTable.Lookup(36853));
		info.AppendLine(StringTable.Lookup(171251) + deviceId);
		info.AppendLine(subscriptionText);
		if (notUsable)
		{
			info.AppendLine(StringTable.Lookup(171263));
		}
		sections[0] = info.ToString();

		// Setting Length to 0 empties the builder so the next section starts fresh.
		info.Length = 0;
		info.AppendLine(StringTable.Lookup(171898));
		info.AppendLine(StringTable.Lookup(171875));
		info.AppendLine(StringTable.Lookup(171870));
		info.AppendLine(StringTable.Lookup(171792));
		sections[1] = info.ToString();

		info.Length = 0;
		sections[2] = StringTable.Lookup(171820);
		return sections;
	}

	protected override void OnShowActivate()
	{
		base.OnShowActivate();
		// A visible AlertForm is raised above this form each time it activates.
		if (AlertForm.Instance != null && AlertForm.Instance.Visible)
		{
			AlertForm.Instance.TopMost = true;
		}
	}
}
