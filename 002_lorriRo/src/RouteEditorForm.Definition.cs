/*
 * Builds the layout of a modal dialog that edits two name fields, a record field and two masked
 * key fields, then adds a row of three buttons beneath them. InitializeComponents picks one of two
 * arrangements: a column grid with labels above the fields for landscape or wide screens, or
 * stacked rows with labels to the left for narrow screens. Both arrangements create the same five
 * text fields. The code after the branch relies on PendingRecord already being placed, because the
 * button row is positioned from its bottom edge. The OK button starts inactive; its state is later
 * driven by the input checks.
 */
using lorriRo;

internal partial class RouteEditorForm : DialogBase {
	/// <summary>
	/// Holds the most recent instance; it is set when that instance lays out its components, not
	/// when it is constructed.
	/// </summary>
	private static RouteEditorForm current;
	private PushButton okButton;
	private LabelLayer hintLabel;
	protected TextField departureBox;
	protected TextField arrivalBox;

	#region static functions

	public static new RouteEditorForm Current {
		get { return current; }
		private set { current = value; }
	}

	public static RouteEditorForm Create() {
		// Creates the dialog with no owner form.
		return new RouteEditorForm(null);
	}

	#endregion

	protected RouteEditorForm(IForm pOwner) : base(pOwner) {
	}

	protected override void InitializeComponents() {
		// Publishes this instance through Current before any controls exist, so code reading
		// Current during layout already sees it.
		Current = this;
		ClearContent();
		var l_eManager = SubscriptionManager.Instance;
		Title = StringTable.Lookup(144825);
		ShowCloseButton(false);

		// Layout starts 5 pixels below the title bar and moves down row by row through l_iTop.
		int l_iTop = TitleBar.Bottom + 5;
		int l_iLeft = 10;
		BitmapFont l_eFieldFont = FontScaling.Font14Regular;
		BitmapFont l_eLabelFont = FontScaling.LargeCoordinateFont;
		int l_iLabelHeight = FontScaling.isHighDensity ? 35 : 30;
		int l_iFieldHeight = FontScaling.isHighDensity ? 60 : 50;
		// Column arithmetic for the wide layout: if ExtraWidth is 0, the wide width is 425, each
		// half is (425 - 10) / 2 = 207, the second column starts at 10 + 207 + 10 = 227, the third
		// at 10 + 425 + 10 = 445 and the fourth at 445 + 154 + 10 = 609.
		int l_iWideWidth = 425 + Constants.ExtraWidth;
		int l_iHalfWidth = (l_iWideWidth - 10) / 2;
		int l_iSecondColumn = l_iLeft + l_iHalfWidth + 10;
		int l_iThirdWidth = 154;
		int l_iThirdColumn = l_iLeft + l_iWideWidth + 10;
		int l_iFourthColumn = l_iThirdColumn + l_iThirdWidth + 10;
		int l_iFourthWidth = 154;
		LabelLayer l_eFirstLabel, l_eSecondLabel, l_eEmailLabel, l_eConfirmLabel;

		// The grid layout is used in landscape mode or when the screen width reaches the compact
		// threshold; otherwise the stacked layout below is used.
		if (Constants.IsLandscapeMode || Constants.Width >= Constants.CompactDimensionThreshold) {
			// On short screens (under 550 pixels) labels and fields are shrunk to 24 and 35 pixels
			// so that every row still fits.
			if (Constants.Height < 550) {
				l_iLabelHeight = 24;
				l_iFieldHeight = 35;
			}

			l_eFirstLabel = AddComponent(new LabelLayer(StringTable.Lookup(144787),
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iHalfWidth, l_iLabelHeight), 5, l_eLabelFont, null, null));
			l_eSecondLabel = AddComponent(new LabelLayer(StringTable.Lookup(144840),
				new System.Drawing.Rectangle(l_iSecondColumn, l_iTop, l_iHalfWidth, l_iLabelHeight), 5, l_eLabelFont, null, null));
			// Fields start one pixel above the bottom of their labels, so each label and its field
			// sit flush.
			l_iTop += l_iLabelHeight - 1;

			departureBox = AddComponent(new TextField(l_eManager.CurrentProfile.Tag,
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iHalfWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			departureBox.RequiresRedraw = true;
			departureBox.MaxLength = 30;
			departureBox.IsRightAligned = true;
			departureBox.Prompt = StringTable.Lookup(186071);
			departureBox.Decoration = InputMode.NormalMode;

			arrivalBox = AddComponent(new TextField(l_eManager.CurrentProfile.Note,
				new System.Drawing.Rectangle(l_iSecondColumn, l_iTop, l_iHalfWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			arrivalBox.RequiresRedraw = true;
			arrivalBox.MaxLength = 30;
			arrivalBox.IsRightAligned = true;
			arrivalBox.Prompt = StringTable.Lookup(186071);
			arrivalBox.Decoration = InputMode.NormalMode;

			// Advances past the field row using the label height plus a 22-pixel gap, not the
			// field height.
			l_iTop += l_iLabelHeight + 22;
			l_eEmailLabel = AddComponent(new LabelLayer(StringTable.Lookup(144889),
				new System.Drawing.Rectangle(l_iLeft, l_iTop + 3, l_iWideWidth, l_iLabelHeight), 5, l_eLabelFont, null, null));
			hintLabel = AddComponent(new LabelLayer(StringTable.Lookup(144799),
				new System.Drawing.Rectangle(l_iThirdColumn - 5, l_iTop + 3, l_iThirdWidth, l_iLabelHeight), 5, l_eLabelFont, null, null));
			l_eConfirmLabel = AddComponent(new LabelLayer(StringTable.Lookup(144873),
				new System.Drawing.Rectangle(l_iFourthColumn - 5, l_iTop + 3, l_iFourthWidth, l_iLabelHeight), 5, l_eLabelFont, null, null));
			// Gives all five labels a common font size so the columns read evenly.
			ControlBase.EqualizeFontSizes(new ControlBase[] { l_eFirstLabel, l_eSecondLabel, hintLabel, l_eEmailLabel, l_eConfirmLabel });
			l_iTop += l_iLabelHeight - 1;

			// The record field spans the full wide width; the two masked key fields sit beside it
			// in the third and fourth columns.
			CurrentRecord = AddComponent(new TextField(SubscriptionManager.pendingProfileName,
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iWideWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			CurrentRecord.RequiresRedraw = true;
			CurrentRecord.MaxLength = 100;
			CurrentRecord.Prompt = StringTable.Lookup(186071);
			CurrentRecord.Decoration = InputMode.EmailMode;

			CompareRecord = AddComponent(new TextField(ComparePath,
				new System.Drawing.Rectangle(l_iThirdColumn, l_iTop, l_iThirdWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			CompareRecord.RequiresRedraw = true;
			CompareRecord.IsMasked = true;
			CompareRecord.MaxLength = 20;
			CompareRecord.Decoration = InputMode.NormalMode;
			CompareRecord.Prompt = StringTable.Lookup(186071);

			// The second key field always starts empty, so the user has to type the key again even
			// when the first key field is prefilled.
			PendingRecord = AddComponent(new TextField("",
				new System.Drawing.Rectangle(l_iFourthColumn, l_iTop, l_iFourthWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			PendingRecord.RequiresRedraw = true;
			PendingRecord.IsMasked = true;
			PendingRecord.MaxLength = 20;
			PendingRecord.Decoration = InputMode.NormalMode;
			PendingRecord.Prompt = StringTable.Lookup(16892);
		}
		else {
			// Stacked layout: a 115-pixel label column, then fields from x = 10 + 115 + 5 = 130 to
			// 10 pixels from the right edge; on a 480-pixel screen a field is 340 pixels wide.
			l_iFieldHeight = 45;
			l_iWideWidth = 115;
			l_iThirdColumn = l_iLeft + l_iWideWidth + 5;
			l_iThirdWidth = Constants.Width - l_iThirdColumn - 10;

			l_eFirstLabel = AddComponent(new LabelLayer(StringTable.Lookup(144787),
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iWideWidth, l_iFieldHeight), 0, l_eLabelFont, null, null));
			departureBox = AddComponent(new TextField(l_eManager.CurrentProfile.Tag,
				new System.Drawing.Rectangle(l_iThirdColumn, l_iTop, l_iThirdWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			departureBox.RequiresRedraw = true;
			departureBox.MaxLength = 30;
			departureBox.IsRightAligned = true;
			departureBox.Prompt = StringTable.Lookup(186071);
			departureBox.Decoration = InputMode.NormalMode;

			// Each stacked row advances by the field height plus 4, that is 49 pixels per row.
			l_iTop += l_iFieldHeight + 4;
			l_eSecondLabel = AddComponent(new LabelLayer(StringTable.Lookup(144840),
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iWideWidth, l_iFieldHeight), 0, l_eLabelFont, null, null));
			arrivalBox = AddComponent(new TextField(l_eManager.CurrentProfile.Note,
				new System.Drawing.Rectangle(l_iThirdColumn, l_iTop, l_iThirdWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			arrivalBox.RequiresRedraw = true;
			arrivalBox.MaxLength = 30;
			arrivalBox.IsRightAligned = true;
			arrivalBox.Prompt = StringTable.Lookup(186071);
			arrivalBox.Decoration = InputMode.NormalMode;

			l_iTop += l_iFieldHeight + 4;
			l_eEmailLabel = AddComponent(new LabelLayer(StringTable.Lookup(144851),
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iWideWidth, l_iFieldHeight), 0, l_eLabelFont, null, null));
			l_eEmailLabel.WordWrap = true;
			// Unlike the grid layout, this arrangement prefills the record field from the
			// manager's ProfileLabel.
			CurrentRecord = AddComponent(new TextField(l_eManager.ProfileLabel,
				new System.Drawing.Rectangle(l_iThirdColumn, l_iTop, l_iThirdWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			CurrentRecord.RequiresRedraw = true;
			CurrentRecord.MaxLength = 100;
			CurrentRecord.Prompt = StringTable.Lookup(186071);
			CurrentRecord.Decoration = InputMode.EmailMode;

			l_iTop += l_iFieldHeight + 4;
			hintLabel = AddComponent(new LabelLayer(StringTable.Lookup(144426),
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iWideWidth, l_iFieldHeight), 0, l_eLabelFont, null, null));
			hintLabel.FontScale = 0.9f;
			CompareRecord = AddComponent(new TextField(ComparePath,
				new System.Drawing.Rectangle(l_iThirdColumn, l_iTop, l_iThirdWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			CompareRecord.RequiresRedraw = true;
			CompareRecord.IsMasked = true;
			CompareRecord.MaxLength = 20;
			CompareRecord.Decoration = InputMode.NormalMode;
			CompareRecord.Prompt = StringTable.Lookup(186071);

			l_iTop += l_iFieldHeight + 4;
			l_eConfirmLabel = AddComponent(new LabelLayer(StringTable.Lookup(144858),
				new System.Drawing.Rectangle(l_iLeft, l_iTop, l_iWideWidth, l_iFieldHeight), 0, l_eLabelFont, null, null));
			l_eConfirmLabel.FontScale = 0.9f;
			ControlBase.EqualizeFontSizes(new ControlBase[] { l_eFirstLabel, l_eSecondLabel, hintLabel, l_eEmailLabel, l_eConfirmLabel });
			PendingRecord = AddComponent(new TextField("",
				new System.Drawing.Rectangle(l_iThirdColumn, l_iTop, l_iThirdWidth, l_iFieldHeight), 5, l_eFieldFont, null, null));
			PendingRecord.RequiresRedraw = true;
			PendingRecord.IsMasked = true;
			PendingRecord.MaxLength = 20;
			PendingRecord.Decoration = InputMode.NormalMode;
			PendingRecord.Prompt = StringTable.Lookup(16892);
		}

		//Buttons row
		l_iTop = PendingRecord.Bottom + 12;
		int l_iButtonHeight = PushButton.DefaultSize;
		// Screens at least 600 pixels tall get buttons 10 pixels taller.
		if (Constants.Height >= 600)
			l_iButtonHeight += 10;
		// Three equal buttons with 10-pixel gaps: on a 640-wide dialog each is (640 - 40) / 3 =
		// 200 wide, at x = 10, 220 and 430.
		int l_iButtonWidth = (Width - 40) / 3;

		string l_sOkText = StringTable.Lookup(144391);
		okButton = AddButton(l_sOkText, l_iLeft, l_iTop, l_iButtonWidth, OnOkClick);
		okButton.Height = l_iButtonHeight;
		// OK starts inactive; UpdateControlStates turns it on once the entries pass its checks.
		okButton.Activated = false;
		okButton.Highlighted = true;

		// This button is routed to OnItemDoubleClick, where a label matching a particular string
		// starts the sign-out path.
		AddButton(StringTable.Lookup(144435), l_iLeft + (l_iButtonWidth + 10), l_iTop, l_iButtonWidth, OnItemDoubleClick).Height = l_iButtonHeight;

		currentItem = AddButton(StringTable.Lookup(56644), l_iLeft + (l_iButtonWidth + 10) * 2, l_iTop, l_iButtonWidth, OnItemClick);
		currentItem.Height = l_iButtonHeight;

		// Keypad input goes to the first name field first; LinkEntries sets the order in which
		// entry moves through the five fields.
		SetKeypadEntry(departureBox);
		ScreenInfo.LinkEntries(new TextField[] { departureBox, arrivalBox, CurrentRecord, CompareRecord, PendingRecord });
		FinishLayout();
	}

	protected override void OnAfterLoad() {
		base.OnAfterLoad();
	}

	protected override bool ValidateEntries() {
		return base.ValidateEntries();
	}
}
