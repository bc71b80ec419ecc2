/*
 * Builds the component catalog screen and registers the newest instance in the static Current
 * property before any layout runs. Initialize2 loads download selections, then builds one of two
 * layouts depending on Constants.IsCompactLayout. It then groups the three main buttons, disables
 * them and wires events. BuildLayout creates a map image panel, a detail panel with legend
 * swatches, value labels and segment bars, and a hidden dialog area with two progress bars and an
 * action button. It then places the three main buttons in a column in landscape or in a row
 * otherwise. Colour tables and brushes are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using lorriRo;

internal partial class ComponentCatalog : FormBase
{
	/// <summary>
	/// Static, so every catalog instance reads and writes the same group list.
	/// </summary>
	public static List<lorriRo.Updating.GroupCode> GroupCodes = new List<lorriRo.Updating.GroupCode>();
	public static bool IsFirstRun = false;
	public static bool IsCompactMode = false;
	List<ControlBase> editorControls = new List<ControlBase>();
	const int DefaultGap = 7;
	OutlinedLayer mainPanel;
	ChartPanel confirmButton;
	ImageLayer2 mapView;
	Bitmap BaseBitmap;
	Bitmap OverlayBitmap;
	PushButton aviationToggle;
	/// <summary>
	/// False both before any catalog has been constructed and while the latest one is hidden.
	/// </summary>
	public static bool IsCurrentVisible
	{
		get { return Current != null && Current.Visible; }
	}
	public static ThemedPen DefaultSymbol;
	public static Color AccentColor;
	PushButton InfoHeader;
	PushButton cancelButton;
	PushButton firstButton;
	public PushButton FirstButton { get { return firstButton; } private set { firstButton = value; } }
	OutlinedLayer detailPanel;
	LabelLayer NearLabel;
	LabelLayer MidLabel;
	LabelLayer FarLabel;
	ProgressLayer NearBar;
	ProgressLayer MidBar;
	ProgressLayer usedBar;
	ProgressLayer TotalBar;
	OutlinedLayer dialogContent;
	LabelLayer nameLabel;
	LabelLayer CaptionLabel;
	LabelLayer statusLabel;
	ProgressLayer middleProgressBar;
	ProgressLayer secondaryProgress;
	LabelLayer sizeLabel;
	LabelLayer etaLabel;
	LabelLayer downloadedLabel;
	PushButton actionButton;
	PushButton cancelButton2;
	OutlinedLayer dialogPanel;
	LabelLayer footerLabel;
	PushButton helpButton;
	static Color DefaultColor = iColors.Gray_Dark;
	static Color WarningColor = Color.FromArgb(unchecked((int)4291611852));
	static Color CautionColor = iColors.Gray_Dim;
	static Color OkColor = Color.FromArgb(unchecked((int)4291611852));
	/// <summary>
	/// Twenty-one entries grouped by index: 0–4 use DefaultColor, 5–11 WarningColor, 12–16
	/// CautionColor and 17–20 OkColor. For example, index 7 gives WarningColor. WarningColor and
	/// OkColor are built from the same ARGB value.
	/// </summary>
	static Color[] StateColors = new Color[]
	{
		DefaultColor,
		DefaultColor,
		DefaultColor,
		DefaultColor,
		DefaultColor,
		WarningColor,
		WarningColor,
		WarningColor,
		WarningColor,
		WarningColor,
		WarningColor,
		WarningColor,
		CautionColor,
		CautionColor,
		CautionColor,
		CautionColor,
		CautionColor,
		OkColor,
		OkColor,
		OkColor,
		OkColor,
	};
	/// <summary>
	/// Each brush pairs two colours through an iColor; AlertBrush combines the default and warning
	/// colours.
	/// </summary>
	static ThemeBrush AlertBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(DefaultColor, WarningColor));
	static ThemeBrush CautionBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(CautionColor, OkColor));
	static ThemeBrush OkBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(Color.FromArgb(unchecked((int)4294313920)), Color.FromArgb(unchecked((int)4294311872))));
	static ThemeBrush[] StateBrushes;
	/// <summary>
	/// Holds 55 entries; BuildLayout recreates it and fills every entry with DefaultColor.
	/// </summary>
	Color[] StateColorCache = new Color[55];
	protected ComponentTraversal Route;
	SessionState Session;
	long lastSampleBytes = -1;
	int updateStartTicks;
	int lastProgressTicks;
	double averageSpeed;
	lorriRo.Forms.ToggleState toggleState = lorriRo.Forms.ToggleState.Any;
	int lastReportTicks;
	int animationFrame;
	bool isClosing;
	long cacheResult;
	bool isLoaded;
	public bool IsReady { get { return isLoaded; } private set { isLoaded = value; } }
	lorriRo.ITimer refreshTimer;
	lorriRo.Updating.StateCode currentState;
	lorriRo.Updating.StateCode previousState;
	bool isDragging;
	Point dragStartPoint;
	/// <summary>
	/// Captured by the field initializer, which runs before the constructor body.
	/// </summary>
	int startTick = System.Environment.TickCount;
	bool isMouseDown;
	lorriRo.Time LastUpdate;
	Thread workerThread;
	static ThemeBrush DefaultBrush;
	ThemeBrush backgroundBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Dark));
	OutlinedLayer Overlay;
	public long BytesToDownload;
	public long FreeBytes;
	public long RemovableBytes;
	public long SelectedBytes;
	int corruptedFileCount = 0;
	bool IsPending = true;
	public bool IsDirty;

	public static ComponentCatalog Current { get { return currentInstance; } private set { currentInstance = value; } }
	static ComponentCatalog currentInstance;
	public static ComponentCatalog Create(IForm form) { return new ComponentCatalog(form); }
	/// <summary>
	/// Current is assigned before Initialize2, so code running during layout already sees this
	/// instance as Current. Constructing another catalog replaces it.
	/// </summary>
	protected ComponentCatalog(IForm form) : base(form, true)
	{
		Current = this;
		Initialize2();
	}

	int reservedValue;

	/// <summary>
	/// LoadDownloadSelections runs outside the try, so its exceptions reach the caller. Layout
	/// failures are only logged. In that case the form stays partly built, and the button grouping,
	/// disabling and event wiring after the failing step are skipped.
	/// </summary>
	protected void Initialize2()
	{
		LoadDownloadSelections();

		try
		{
			if (lorriRo.Constants.IsCompactLayout)
				BuildLayout();
			else
				BuildLayout2();

			// Runs after either layout has assigned the three buttons. If a layout left one unset,
			// a null is passed into the group.
			ControlBase.LinkGroup(new ControlBase[] { FirstButton, cancelButton, InfoHeader });
			// The main buttons start disabled.
			SetButtonsEnabled(false);
			Initialize_Events();
		}
		catch (Exception ex)
		{
			lorriRo.Log.Error(StringTable.Lookup(184533), ex);
		}
	}

	/// <summary>
	/// Lays out the screen from hard-coded pixel positions. Some sizes and positions come from
	/// Constants.Width, Height and the portrait and landscape flags. The orientation branches
	/// decide where the route button and the three main buttons go.
	/// </summary>
	void BuildLayout()
	{
		// Every entry is reset to DefaultColor before Initialize_Colors runs.
		StateColorCache = new Color[55];
		for (int index = 0; index < StateColorCache.Length; index++)
		{
			StateColorCache[index] = DefaultColor;
		}

		Initialize_Colors();

		int margin = 5;
		int inset = 2;
		// 480 minus 2 × inset of 2 gives 476, so the main panel is 476 × 333 at (2, 2).
		int mainWidth = 480 - 2 * inset;
		int top = 2;
		BitmapFont captionFont = FontScaling.Font16Bold;
		Rectangle mainBounds = new Rectangle(inset, top, mainWidth, 333);

		mainPanel = AddChild(new OutlinedLayer(mainBounds, null));
		mapView = mainPanel.AddChild(new ImageLayer2(new Rectangle(0, 0, mainBounds.Width, mainBounds.Height), ColorPalette.Blue));
		mapView.Title = StringTable.Lookup(185088);
		OverlayBitmap = Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(185098));
		// The map shows a clone, so drawing on the displayed image leaves OverlayBitmap itself
		// unchanged.
		mapView.ImageBitmap = (Bitmap)OverlayBitmap.Clone();
		mapView.Background = null;
		mapView.IsActive = true;
		mapView.BorderPen = MapStyleCatalog.BlackPen1;
		BaseBitmap = Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(185184));

		Overlay = mainPanel.AddChild(new OutlinedLayer(new Rectangle(75, 25, 370, 23), DefaultBrush));
		// Falls back to a second image file when the first base bitmap fails to load.
		if (BaseBitmap == null)
			BaseBitmap = Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(185211));

		AddChild(new LabelLayer(StringTable.Lookup(185174) + Constants.InitializeSoftwareVersion() + StringTable.Lookup(36853), new Rectangle(325, 50, 100, 30), 0, FontScaling.Font12Regular, null, iColors.Gray_Darker2)).AutoSize = true;

		aviationToggle = mainPanel.AddChild(new PushButton(StringTable.Lookup(173351), new Rectangle(90, 284, 125, 45)));
		aviationToggle.Click += ApplyToggleState;

		dialogPanel = AddChild(new OutlinedLayer(new Rectangle(90, 100, 300, 130), ColorPalette.PanelBackground));
		dialogPanel.Title = StringTable.Lookup(185277);

		// The detail panel starts two pixels below the main panel: mainPanel.Bottom is 2 + 333 =
		// 335, so its top is 337.
		int panelHeight = 125;
		int gap = 2;
		int panelWidth = Constants.Width - 2 * inset;
		detailPanel = AddChild(new OutlinedLayer(new Rectangle(inset, mainPanel.Bottom + gap, panelWidth, panelHeight), null));
		detailPanel.Title = StringTable.Lookup(185180);
		detailPanel.Visible = true;
		detailPanel.OutlinePen = null;

		// Shares the detail panel's top-left corner but is 270 high, and starts hidden.
		int dialogHeight = 270;
		dialogContent = AddChild(new OutlinedLayer(new Rectangle(inset, mainPanel.Bottom + gap, panelWidth, dialogHeight), null));
		dialogContent.Title = StringTable.Lookup(185260);
		dialogContent.Visible = false;

		// Portrait leaves 20 px to the right of the bars. Other modes leave 140 px, which makes
		// room for the action button placed at Width − 120.
		int barWidth = dialogContent.Width - (Constants.IsPortraitMode ? 20 : 140);
		nameLabel = dialogContent.AddChild(new LabelLayer(StringTable.Lookup(185233), new Rectangle(10, 0, 360, 26), 0, FontScaling.Font14Bold, null, null));
		secondaryProgress = dialogContent.AddChild(new ProgressLayer(new Rectangle(10, 26, barWidth, 26), FontScaling.Font14Bold, ColorPalette.Gray, iColors.White, ColorPalette.BlueDarker));
		downloadedLabel = dialogContent.AddChild(new LabelLayer(StringTable.Lookup(185245), new Rectangle(380, 0, 320, 26), 0, FontScaling.Font14Regular, null, null));
		dialogContent.AddChild(new LabelLayer(StringTable.Lookup(185337), new Rectangle(10, 55, 360, 26), 0, FontScaling.Font14Bold, null, null));
		middleProgressBar = dialogContent.AddChild(new ProgressLayer(new Rectangle(10, 80, barWidth, 26), FontScaling.Font13Bold, ColorPalette.Gray, iColors.White, ColorPalette.BlueDarker));
		sizeLabel = dialogContent.AddChild(new LabelLayer(StringTable.Lookup(185245), new Rectangle(380, 55, 320, 26), 0, FontScaling.Font14Regular, null, null));
		etaLabel = dialogContent.AddChild(new LabelLayer(StringTable.Lookup(185290), new Rectangle(10, 105, 600, 26), 0, FontScaling.Font14Regular, null, null));

		// In landscape the button spans from secondaryProgress.Top (26) to
		// middleProgressBar.Bottom (106), so it is 80 high. In portrait it is 45 high at 112, then
		// moved down to 134.
		int buttonTop = Constants.IsPortraitMode ? 112 : secondaryProgress.Top;
		int buttonHeight = Constants.IsPortraitMode ? 45 : middleProgressBar.Bottom - buttonTop;
		actionButton = dialogContent.AddChild(new PushButton(StringTable.Lookup(167206), new Rectangle(dialogContent.Width - 120, buttonTop, 110, buttonHeight)));
		if (Constants.IsPortraitMode)
			actionButton.Top += 22;
		actionButton.Click += OnDataUpdateClick;

		int infoHeight = 100;
		OutlinedLayer infoPanel = detailPanel.AddChild(new OutlinedLayer(new Rectangle(margin, detailPanel.Top + 25 + 7, panelWidth, infoHeight), null));
		infoPanel.Title = StringTable.Lookup(184860);
		infoPanel.OutlinePen = null;

		top = 5;
		int left = 5;
		int rowHeight = 20;
		int valueWidth = 100;
		int valueOffset = 20;
		// A 20 × 20 swatch square. The two swatches sit side by side at x = 5 and x = 25.
		Rectangle bounds = new Rectangle(left, top, rowHeight, rowHeight);
		BitmapFont legendFont = FontScaling.Font11Bold;
		bounds.Width = 20;

		detailPanel.AddChild(new ProgressLayer(bounds, null, null, null, OkBrush, 100));
		bounds.X += 20;
		detailPanel.AddChild(new ProgressLayer(bounds, null, null, null, AlertBrush, 100));
		// The legend x positions trace as 5, then 47 (first label), 182 (second swatch), 204
		// (FarLabel), 324 (third swatch) and 346 (MidLabel).
		left += 42;
		detailPanel.AddChild(new LabelLayer(StringTable.Lookup(184889), new Rectangle(left, top, 115, rowHeight), 0, legendFont, null, null));
		NearLabel = detailPanel.Attach(new LabelLayer(StringTable.Lookup(184839), new Rectangle(left, top + valueOffset, valueWidth + 15, rowHeight + 7), 0, legendFont, null, null));
		left += 135;
		bounds.Width = 20;

		bounds.X = left;
		detailPanel.AddChild(new ProgressLayer(bounds, null, null, null, ColorPalette.GrayLight, 100));
		left += 22;
		detailPanel.AddChild(new LabelLayer(StringTable.Lookup(184878), new Rectangle(left, top, 115, rowHeight), 0, legendFont, null, null));
		FarLabel = detailPanel.Attach(new LabelLayer(StringTable.Lookup(184839), new Rectangle(left, top + valueOffset, valueWidth + 15, rowHeight + 7), 0, legendFont, null, null));
		left = left + 100 + 20;

		bounds.X = left;
		// editorControls collects the third legend group, its value label and the route button.
		editorControls.Add(detailPanel.AddChild(new ProgressLayer(bounds, null, null, null, ColorPalette.GrayDarker, 100)));
		left += 22;
		editorControls.Add(detailPanel.AddChild(new LabelLayer(StringTable.Lookup(184844), new Rectangle(left, top, 140, rowHeight), 0, legendFont, null, null)));
		MidLabel = detailPanel.Attach(new LabelLayer(StringTable.Lookup(184839), new Rectangle(left, top + valueOffset, valueWidth + 15, rowHeight + 7), 0, legendFont, null, null));
		editorControls.Add(MidLabel);

		// Only assigned inside the landscape or portrait branches. The later Click subscription
		// needs one of those two flags to be true.
		PushButton routeButton = null;
		if (Constants.IsLandscapeMode)
		{
			left = 495;
			routeButton = detailPanel.AddChild(new PushButton(StringTable.Lookup(184936), new Rectangle(left, top, detailPanel.Width - left - 15, 80)));
		}

		top += rowHeight + 30;
		// With near and mid fixed at 0, rest is 1000. Near and mid widths come out as 0 and rest
		// takes the whole scale. For example, a 476-wide panel gives scaleWidth 471 and restWidth
		// 471.
		int total = 1000;
		int near = 0;
		int mid = 0;
		int rest = total - near - mid;
		if (rest < 0)
			rest = 0;

		int scaleWidth = detailPanel.Width - margin;
		int nearWidth = scaleWidth * near / total;
		int midWidth = scaleWidth * mid / total;
		int restWidth = scaleWidth * rest / total;

		BitmapFont barFont = FontScaling.Font11Bold;
		left = 5;
		bounds = new Rectangle(left, top, nearWidth, rowHeight + 5);
		NearBar = detailPanel.AddChild(new ProgressLayer(bounds, barFont, null, null, ColorPalette.GreenLighter, 100));
		NearBar.CaptionText = StringTable.Lookup(47022);
		left += NearBar.Width;

		// MidBar gets the same bounds as NearBar, because bounds.X is not moved between the two.
		MidBar = detailPanel.AddChild(new ProgressLayer(bounds, barFont, null, null, AlertBrush, 100));
		MidBar.CaptionText = StringTable.Lookup(47022);
		left += MidBar.Width;

		bounds.X = left;
		bounds.Width = midWidth;
		usedBar = detailPanel.AddChild(new ProgressLayer(bounds, barFont, null, null, ColorPalette.GrayDark, 100));
		usedBar.CaptionText = StringTable.Lookup(47022);
		left += usedBar.Width;

		bounds.X = left;
		bounds.Width = restWidth;
		TotalBar = detailPanel.AddChild(new ProgressLayer(bounds, barFont, null, null, ColorPalette.GrayLight, 100));
		TotalBar.CaptionText = StringTable.Lookup(47022);

		// Places the caption at y = 100 − 15 = 85 inside the detail panel.
		top = infoHeight - 15;
		CaptionLabel = detailPanel.AddChild(new LabelLayer(StringTable.Lookup(184959), new Rectangle(margin, top, infoPanel.Width, 30), 0, captionFont, null, null));
		top = detailPanel.Bottom + 5;
		// Three equal buttons after 40 px of spacing and both margins. For example, a 476-wide
		// panel gives (476 − 40 − 10) / 3 = 142.
		int buttonWidth = (detailPanel.Width - 40 - 2 * margin) / 3;
		if (Constants.IsPortraitMode)
		{
			CaptionLabel.Width = 310;
			routeButton = detailPanel.AddChild(new PushButton(StringTable.Lookup(184936), new Rectangle(330, NearBar.Top - 2, buttonWidth, 72)));
			top += 5;
		}

		routeButton.Click += ConfirmAction;
		editorControls.Add(routeButton);

		// The three buttons stack in a column at x = 495, starting at y = 10, 95 and 180. Each is
		// 70 high, so the 85 px step leaves 15 px gaps.
		if (Constants.IsLandscapeMode)
		{
			buttonWidth = Constants.Width - 510;
			top = 10;
			left = 495;

			FirstButton = AddChild(new PushButton(StringTable.Lookup(56644), left, top, buttonWidth));
			FirstButton.Height = 70;
			top += 85;
			cancelButton = AddChild(new PushButton(StringTable.Lookup(184909), left, top, buttonWidth));
			cancelButton.Height = 70;
			top += 85;
			InfoHeader = AddChild(new PushButton(StringTable.Lookup(184926), left, top, buttonWidth));
			InfoHeader.Height = 70;
		}
		else
		{
			// The button row is pushed down so it sits no higher than Height −
			// PushButton.DefaultSize − 40. The buttons are spaced 20 px apart, and the route
			// button is aligned with the third one.
			int bottomLimit = Height - PushButton.DefaultSize - 40;
			if (top < bottomLimit) top = bottomLimit;
			left = inset + margin;
			FirstButton = AddChild(new PushButton(StringTable.Lookup(56644), left, top, buttonWidth));
			FirstButton.Height += 15;
			left = FirstButton.Right + 20;

			cancelButton = AddChild(new PushButton(StringTable.Lookup(184909), left, top, buttonWidth));
			cancelButton.Height = FirstButton.Height;
			left = cancelButton.Right + 20;

			InfoHeader = AddChild(new PushButton(StringTable.Lookup(184926), left, top, buttonWidth));
			InfoHeader.Height = FirstButton.Height;
			if (routeButton != null)
			{ routeButton.Left = InfoHeader.Left; }
		}

		// Must follow both branches, because it dereferences FirstButton.
		ConfigureFirstButton();
		cancelButton.Click += OnSettingsClick;
		InfoHeader.Highlighted = true;
		InfoHeader.Click += ShowDownloadPrompt;
	}

	/// <summary>
	/// Each call adds another OnInstallClick subscription, so it should run once per button. The
	/// caption depends on whether NavDB reports the database as installed.
	/// </summary>
	void ConfigureFirstButton()
	{
		FirstButton.Click += OnInstallClick;
		FirstButton.Caption = lorriRo.NavDB.IsDatabaseInstalled ? StringTable.Lookup(56644) : StringTable.Lookup(185005);
	}
}
