/*
 * Builds and drives a full-screen form for choosing and updating local data. BuildLayout2 places a
 * map image panel, a legend with swatches and value labels, stacked bars, a hidden progress area
 * and a row of three buttons, shifting positions by screen height. Initialize hides three other
 * forms, fills the centred dialog panel and starts a repeating timer that OnHide stops. OnLoad
 * records the corrupted-file count so that OnActivate can queue a warning on the next tick.
 * SaveSettings turns the plate and enroute flags into edits of the shared static GroupCodes
 * collection and then saves the app settings.
 */
using lorriRo;
using System;
using System.Collections.Generic;

internal partial class ComponentCatalog : FormBase
{
	private void BuildLayout2()
	{
		// Every one of the 55 cache slots starts as DefaultColor, so no slot is left holding an
		// empty Color.
		StateColorCache = new System.Drawing.Color[55];
		for (int index = 0; index < StateColorCache.Length; index++)
		{
			StateColorCache[index] = DefaultColor;
		}
		int top = 0;
		// Three screen-height bands drive the spacing below. Above 1064 adds vertical slack, below
		// 1000 drops the title, and below 850 uses tighter gaps and smaller blocks.
		bool isTall = lorriRo.Constants.Height > 1064;
		bool isShort = lorriRo.Constants.Height < 1000;
		bool isVeryShort = lorriRo.Constants.Height < 850;
		SetFormBounds(0, top, lorriRo.Constants.Width, lorriRo.Constants.Height);
		FillsScreen = true;
		if (!isShort)
		{
			Title = StringTable.Lookup(185015);
		}
		int margin = 10;
		int left = margin;
		// The main panel is 768 wide minus a margin on each side, so 748.
		int panelWidth = 768 - 2 * margin;
		// Half of ExtraWidth centres the layout horizontally. If ExtraWidth is negative enough to
		// push left below zero, left is clamped to 0; for example 10 + (-40)/2 = -10 becomes 0.
		left += lorriRo.Constants.ExtraWidth / 2;
		if (left < 0)
		{
			left = 0;
		}
		int offset = (!lorriRo.Constants.IsLandscapeMode) ? 10 : 5;
		if (isTall)
		{
			// On tall screens half of the height above 1064 is added. For a height of 1200 in
			// portrait mode, offset becomes 10 + 136/2 = 78.
			offset += (lorriRo.Constants.Height - 1064) / 2;
		}
		// For heights between 749 and 849 half of the excess over 748 is added. At 800 the offset
		// becomes 10 + 52/2 = 36, while at 700 nothing is added.
		if (isVeryShort && lorriRo.Constants.Height > 748)
		{
			offset += (lorriRo.Constants.Height - 748) / 2;
		}
		int panelTop = offset;
		if (HeaderLabel != null)
		{
			// The panel starts below the header label when one exists, otherwise directly at
			// offset.
			panelTop += HeaderLabel.BoundsBottom;
		}
		BitmapFont captionFont = FontScaling.Font16Bold;
		System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(left, panelTop, panelWidth, 530);
		mainPanel = this.AddChild<OutlinedLayer>(new OutlinedLayer(bounds, null));
		mapView = mainPanel.AddChild<ImageLayer2>(new ImageLayer2(new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height), ColorPalette.Blue));
		mapView.Identifier = StringTable.Lookup(185088);
		OverlayBitmap = lorriRo.Bitmaps.LoadFromFile(lorriRo.Constants.ImagesDir + StringTable.Lookup(184973));
		// The map view gets a clone of OverlayBitmap, so changes drawn on it leave the loaded
		// overlay untouched.
		mapView.ImageBitmap = (System.Drawing.Bitmap)OverlayBitmap.Clone();
		mapView.FillBrush = null;
		mapView.IsActive = true;
		mapView.BorderPen = MapStyleCatalog.BlackPen1;
		BaseBitmap = lorriRo.Bitmaps.LoadFromFile(lorriRo.Constants.ImagesDir + StringTable.Lookup(185058));
		Overlay = mainPanel.AddChild<OutlinedLayer>(new OutlinedLayer(new System.Drawing.Rectangle(120, 45, 540, 36), DefaultBrush));
		// If the first base image load yields null, a second image name is tried.
		if (BaseBitmap == null)
		{
			BaseBitmap = lorriRo.Bitmaps.LoadFromFile(lorriRo.Constants.ImagesDir + StringTable.Lookup(185084));
		}
		// The version label is anchored 130 pixels in from the form's right edge, independent of
		// the centred panel.
		this.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(185174) + lorriRo.Constants.InitializeSoftwareVersion() + StringTable.Lookup(36853), new System.Drawing.Rectangle(Width - 130, 5, 125, 30), 0, FontScaling.Font13Regular, null, lorriRo.iColors.Gray_Darker2));
		aviationToggle = mainPanel.AddChild<PushButton>(new PushButton(StringTable.Lookup(173351), new System.Drawing.Rectangle(mainPanel.BoundsWidth - 125, mapView.Height - 165, 115, 50)));
		aviationToggle.Clicked += this.ApplyToggleState;
		// This chart panel covers exactly the main panel's bounds and starts hidden.
		confirmButton = this.AddChild<ComponentCatalog.ChartPanel>(new ComponentCatalog.ChartPanel(bounds, ColorPalette.GrayDark, null));
		confirmButton.OutlinePen = MapStyleCatalog.BlackPen1;
		confirmButton.Visible = false;
		// The dialog is 300×130, centred horizontally on the form and vertically on the main
		// panel. (top + bottom - 130) / 2 is the top edge that puts the box's middle at the
		// panel's middle.
		dialogPanel = this.AddChild<OutlinedLayer>(new OutlinedLayer(new System.Drawing.Rectangle((Width - 300) / 2, (mainPanel.BoundsTop + mainPanel.BoundsBottom - 130) / 2, 300, 130), ColorPalette.PanelBackground));
		dialogPanel.Identifier = StringTable.Lookup(185277);
		int detailHeight = (!isVeryShort) ? 170 : 125;
		int gap = (!isVeryShort) ? 10 : 2;
		int innerWidth = mainPanel.BoundsWidth - 2 * margin;
		// The detail panel and dialogContent start at the same spot under the main panel. The
		// detail panel starts visible and dialogContent starts hidden.
		detailPanel = this.AddChild<OutlinedLayer>(new OutlinedLayer(new System.Drawing.Rectangle(left, mainPanel.BoundsBottom + gap, innerWidth, detailHeight), null));
		detailPanel.Identifier = StringTable.Lookup(185180);
		detailPanel.Visible = true;
		detailPanel.OutlinePen = null;
		int dialogHeight = 270;
		dialogContent = this.AddChild<OutlinedLayer>(new OutlinedLayer(new System.Drawing.Rectangle(left, mainPanel.BoundsBottom + gap, innerWidth, dialogHeight), null));
		dialogContent.Identifier = StringTable.Lookup(185260);
		dialogContent.Visible = false;
		nameLabel = dialogContent.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(185233), new System.Drawing.Rectangle(10, 0, 400, 30), 0, FontScaling.Font14Bold, null, null));
		// Both progress bars span the content width minus 10 pixels on each side. The labels at x
		// = 420 sit on the same rows as the bar captions.
		secondaryProgress = dialogContent.AddChild<ProgressLayer>(new ProgressLayer(new System.Drawing.Rectangle(10, 30, dialogContent.BoundsWidth - 20, 30), FontScaling.Font14Bold, ColorPalette.Gray, lorriRo.iColors.White, ColorPalette.BlueDarker));
		downloadedLabel = dialogContent.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(185245), new System.Drawing.Rectangle(420, 0, 320, 30), 0, FontScaling.Font14Regular, null, null));
		dialogContent.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(185337), new System.Drawing.Rectangle(10, 65, 400, 30), 0, FontScaling.Font14Bold, null, null));
		middleProgressBar = dialogContent.AddChild<ProgressLayer>(new ProgressLayer(new System.Drawing.Rectangle(10, 94, dialogContent.BoundsWidth - 20, 30), FontScaling.Font13Bold, ColorPalette.Gray, lorriRo.iColors.White, ColorPalette.BlueDarker));
		sizeLabel = dialogContent.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(185245), new System.Drawing.Rectangle(420, 65, 320, 30), 0, FontScaling.Font14Regular, null, null));
		etaLabel = dialogContent.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(185290), new System.Drawing.Rectangle(10, 125, 600, 30), 0, FontScaling.Font14Regular, null, null));
		actionButton = dialogContent.AddChild<PushButton>(new PushButton(StringTable.Lookup(167206), new System.Drawing.Rectangle(dialogContent.BoundsWidth - 165, 131, 155, 45)));
		actionButton.Clicked += this.OnDataUpdateClick;
		// The legend block is taller on tall screens; blockHeight is reused further down to place
		// the caption label.
		int blockHeight = (!isTall) ? 100 : 120;
		OutlinedLayer legend = detailPanel.AddChild<OutlinedLayer>(new OutlinedLayer(new System.Drawing.Rectangle(margin, detailPanel.BoundsTop + 25 + 7, innerWidth, blockHeight), null));
		legend.Identifier = StringTable.Lookup(184860);
		legend.OutlinePen = null;
		int y = 5;
		if (isTall)
		{
			y += 7;
		}
		int x = 10;
		int rowHeight = 20;
		int labelWidth = 100;
		int valueOffset = 20;
		// The swatch rectangle is reused and moved for each coloured square and bar that follows.
		// Each ProgressLayer gets the rectangle's current position and size.
		System.Drawing.Rectangle swatch = new System.Drawing.Rectangle(x, y, rowHeight, rowHeight);
		BitmapFont font = FontScaling.Font11Bold;
		swatch.Width = 20;
		// Two 20-pixel swatches, OK and alert, sit side by side ahead of the first legend entry.
		detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, null, null, null, OkBrush, 100));
		swatch.X += 20;
		detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, null, null, null, AlertBrush, 100));
		x += 42;
		detailPanel.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(184889), new System.Drawing.Rectangle(x, y, 115, rowHeight), 0, font, null, null));
		// Each value label sits valueOffset (20) pixels under its heading. All three value labels
		// start with the same placeholder text.
		NearLabel = detailPanel.AddItem(new LabelLayer(StringTable.Lookup(184839), new System.Drawing.Rectangle(x, y + valueOffset, labelWidth, rowHeight), 0, font, null, null));
		x += 135;
		swatch.Width = 20;
		swatch.X = x;
		detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, null, null, null, ColorPalette.GrayLight, 100));
		x += 22;
		detailPanel.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(184878), new System.Drawing.Rectangle(x, y, 115, rowHeight), 0, font, null, null));
		FarLabel = detailPanel.AddItem(new LabelLayer(StringTable.Lookup(184839), new System.Drawing.Rectangle(x, y + valueOffset, labelWidth + 15, rowHeight + 7), 0, font, null, null));
		x = x + labelWidth + 20;
		swatch.X = x;
		// The third swatch, its heading, MidLabel and the remove button are collected in
		// editorControls as one group.
		this.editorControls.Add(detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, null, null, null, ColorPalette.GrayDarker, 100)));
		x += 22;
		this.editorControls.Add(detailPanel.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(184844), new System.Drawing.Rectangle(x, y, 140, rowHeight), 0, font, null, null)));
		this.MidLabel = detailPanel.AddItem(new LabelLayer(StringTable.Lookup(184839), new System.Drawing.Rectangle(x, y + valueOffset, labelWidth, rowHeight), 0, font, null, null));
		this.editorControls.Add(this.MidLabel);
		x += 150;
		// The remove button stretches from x to the detail panel's right margin.
		PushButton removeButton = detailPanel.AddChild<PushButton>(new PushButton(StringTable.Lookup(184936), new System.Drawing.Rectangle(x, y, detailPanel.BoundsWidth - x - margin, 40)));
		removeButton.Clicked += this.ConfirmAction;
		this.editorControls.Add(removeButton);
		// Moves down past the legend row and its value labels to the bar row. Tall screens get 7
		// more pixels and very short ones 5 fewer.
		y += rowHeight + 35;
		if (isTall)
		{
			y += 7;
		}
		if (isVeryShort)
		{
			y -= 5;
		}
		// The bar widths come from counts out of 1000. With nearCount and midCount both 0,
		// farCount is 1000.
		int total = 1000;
		int nearCount = 0;
		int midCount = 0;
		int farCount = total - nearCount - midCount;
		if (farCount < 0)
		{
			farCount = 0;
		}
		int barWidth = detailPanel.BoundsWidth - 2 * margin;
		// Each width is barWidth × count / 1000 with integer division. If barWidth is 708,
		// nearWidth and midWidth are 0 and farWidth is 708.
		int nearWidth = barWidth * nearCount / total;
		int midWidth = barWidth * midCount / total;
		int farWidth = barWidth * farCount / total;
		BitmapFont barFont = FontScaling.Font11Bold;
		x = 10;
		swatch = new System.Drawing.Rectangle(x, y, nearWidth, rowHeight + 5);
		this.NearBar = detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, barFont, null, null, ColorPalette.GreenLighter, 100));
		this.NearBar.CaptionText = StringTable.Lookup(47022);
		x += this.NearBar.BoundsWidth;
		this.MidBar = detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, barFont, null, null, AlertBrush, 100));
		this.MidBar.CaptionText = StringTable.Lookup(47022);
		x += this.MidBar.BoundsWidth;
		swatch.X = x;
		swatch.Width = midWidth;
		this.FarBar = detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, barFont, null, null, ColorPalette.GrayDark, 100));
		this.FarBar.CaptionText = StringTable.Lookup(47022);
		x += this.FarBar.BoundsWidth;
		swatch.X = x;
		swatch.Width = farWidth;
		this.TotalBar = detailPanel.AddChild<ProgressLayer>(new ProgressLayer(swatch, barFont, null, null, ColorPalette.GrayLight, 100));
		this.TotalBar.CaptionText = StringTable.Lookup(47022);
		y = blockHeight;
		if (isVeryShort)
		{
			y -= 15;
		}
		// The caption is placed at the legend block height rather than after the bars, raised 15
		// pixels on very short screens.
		CaptionLabel = detailPanel.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(184959), new System.Drawing.Rectangle(margin, y, legend.BoundsWidth, 30), 0, captionFont, null, null));
		// The bottom button row starts just below the detail panel, with a smaller gap on very
		// short screens.
		y = detailPanel.BoundsBottom + ((!isVeryShort) ? 10 : 2);
		// Three equal buttons share the detail width minus two 20-pixel gaps and the margins. A
		// width of 728 gives (728 - 40 - 20) / 3 = 222.
		int buttonWidth = (detailPanel.BoundsWidth - 40 - 2 * margin) / 3;
		x = left + margin;
		this.FirstButton = this.AddChild<PushButton>(new PushButton(StringTable.Lookup(56644), x, y, buttonWidth));
		this.ConfigureFirstButton();
		x = this.FirstButton.BoundsRight + 20;
		this.cancelButton = this.AddChild<PushButton>(new PushButton(StringTable.Lookup(184909), x, y, buttonWidth));
		this.cancelButton.Clicked += this.OnSettingsClick;
		x = this.cancelButton.BoundsRight + 20;
		this.InfoHeader = this.AddChild<PushButton>(new PushButton(StringTable.Lookup(184926), x, y, buttonWidth));
		this.InfoHeader.Highlighted = true;
		this.InfoHeader.Clicked += this.ShowDownloadPrompt;
		// The border height runs from the main panel's top to 19 pixels below the button row, 10
		// less on very short screens.
		blockHeight = 19 + this.InfoHeader.BoundsBottom - mainPanel.BoundsTop;
		if (isVeryShort)
		{
			blockHeight -= 10;
		}
		int borderWidth = mainPanel.BoundsWidth + 4;
		// The outline sits 2 pixels outside the main panel on every side, so it frames the panel,
		// the detail area and the buttons.
		this.AddChild<OutlinedLayer>(new OutlinedLayer(new System.Drawing.Rectangle(mainPanel.BoundsLeft - 2, mainPanel.BoundsTop - 2, borderWidth, blockHeight), null)).OutlinePen = MapStyleCatalog.BlackPen4;
	}

	private SubscriptionManager SettingsStore
	{
		get
		{
			return SubscriptionManager.Instance;
		}
	}

	/// <summary>
	/// True when the subscription has expired but data access remains, when there is no
	/// subscription, or when one is active. SaveSettings uses it to choose between adding and
	/// removing group codes.
	/// </summary>
	private bool HasPendingChanges
	{
		get
		{
			return (this.SettingsStore.IsExpired && this.SettingsStore.HasDataAccess) || this.SettingsStore.Subscription == null || this.SettingsStore.HasActiveSubscription;
		}
	}

	/// <summary>
	/// Reads and writes the shared flag on AppState.MapEventRouter; null means no pending choice.
	/// </summary>
	public static bool? PlatesEnabled
	{
		get
		{
			return AppState.MapEventRouter.PlatesEnabled;
		}
		set
		{
			AppState.MapEventRouter.PlatesEnabled = value;
		}
	}

	/// <summary>
	/// Asks for confirmation with MidLabel's text placed inside the message. Any answer other than
	/// Yes leaves everything unchanged.
	/// </summary>
	private void ConfirmAction(ControlBase sender, System.Drawing.Point location)
	{
		string text = MidLabel.Text;
		lorriRo.iDialogResult dialogResult = lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(185046) + text + StringTable.Lookup(187698), StringTable.Lookup(187823), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(184936), StringTable.Lookup(56644));
		if (dialogResult != lorriRo.iDialogResult.Yes)
		{
			return;
		}
		// Selections are saved before unselected local files are removed, so the removal sees the
		// current choices. Reset then refreshes the form.
		SaveDownloadSelections();
		Route.RemoveUnselectedLocalFiles();
		Reset();
	}

	protected override void OnLoad()
	{
		// The corrupted-file count is taken before the update worker starts and before the base
		// load runs. OnActivate uses it later.
		corruptedFileCount = lorriRo.Data.FileResource.CorruptedResourceFiles.Count;
		StartUpdateWorker();
		base.OnLoad();
		SubscriptionManager.StopEvaluationTimer();
		DataUpdateManager.Enabled = true;
	}

	protected override bool Initialize()
	{
		this.CapturesInput = true;
		this.ShowsCloseButton = false;
		// The route, plate and airspace forms are hidden before base initialisation so they do not
		// sit over this form.
		FormBase.HideForms(new FormBase[]
		{
			RouteForm.Instance,
			PlateGroup.Current,
			AirspaceCheckForm.Current
		});
		base.Initialize();
		AccountApi.UpdateDevice(this.SettingsStore.CurrentAccount);
		this.footerLabel = this.dialogPanel.AddChild<LabelLayer>(new LabelLayer(StringTable.Lookup(187797), new System.Drawing.Rectangle(20, 10, 260, 30), 0, FontScaling.Font13Bold, null, null));
		this.helpButton = this.dialogPanel.InsertItem(new PushButton(StringTable.Lookup(167206), new System.Drawing.Rectangle(50, 60, 200, 50)));
		this.helpButton.Clicked += this.OnCancelClick;
		// The refresh timer calls OnRefreshTimerTick with the value 300 as its interval until
		// OnHide disables it.
		this.refreshTimer = AppServices.AppSettings.CreateTimer(StringTable.Lookup(187783), 300, this.OnRefreshTimerTick);
		this.refreshTimer.Enabled = true;
		return true;
	}

	protected override void OnHide()
	{
		this.refreshTimer.Enabled = false;
		base.OnHide();
	}

	protected override void OnActivate()
	{
		// Clears the static Current reference when it still points at this form.
		if (ComponentCatalog.Current == this)
		{
			ComponentCatalog.Current = null;
		}
		// If elevation data is flagged as missing but the data file is found, the user is told and
		// the application exits.
		if (!lorriRo.Constants.DoesElevationsDataExist)
		{
			if (lorriRo.Elevations.ElevationMap.DoesDataFileExist(0, true))
			{
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(187890), StringTable.Lookup(187480), lorriRo.iMessageBox.Buttons.OK);
				lorriRo.Platform.Instance.ExitApplication(null, null);
			}
		}
		SubscriptionManager.ApplyEvaluationTimer(false, 0);
		this.SaveDownloadSelections();
		base.OnActivate();
		// The next update check is scheduled 3 seconds of application time from now, and automatic
		// updating is switched off while this form is active.
		AppState.MapEventRouter.NextUpdateCheck = lorriRo.Time.ApplicationTime + lorriRo.Time.FromSeconds(3);
		DataUpdateManager.Enabled = false;
		// Releases the session's context instance when both the session and its context exist.
		if (this.Session != null)
		{
			if (this.Session.Context != null)
			{
				this.Session.Context.ReleaseInstance();
			}
		}
		if (this.corruptedFileCount > 0)
		{
			lorriRo.Platform instance = lorriRo.Platform.Instance;
			// The warning delegate is created once and cached in a static field. Later activations
			// reuse it and run it on the next tick.
			Action callback = ComponentCatalog.CorruptedResourceWarner.Callback;
			if (callback == null)
			{
				callback = new Action(ComponentCatalog.CorruptedResourceWarner.Instance.WarnCorruptedResources);
				ComponentCatalog.CorruptedResourceWarner.Callback = callback;
			}
			instance.ExecuteOnNextTick(callback);
		}
	}

	/// <summary>
	/// Mirrors the EnrHigh flag on AppState.MapEventRouter. SaveSettings reads it only when plates
	/// are being enabled.
	/// </summary>
	public static bool? EnrHighEnabled
	{
		get
		{
			return AppState.MapEventRouter.EnrHighEnabled;
		}
		set
		{
			AppState.MapEventRouter.EnrHighEnabled = value;
		}
	}

	private void SaveSettings()
	{
		bool? platesEnabled = PlatesEnabled;
		// With no pending changes, or plates explicitly turned off, the flag is cleared and
		// Plates, EnrLow and EnrHigh are each added once. The Contains checks keep duplicates out.
		if (!this.HasPendingChanges || (platesEnabled.HasValue && !platesEnabled.Value))
		{
			PlatesEnabled = null;
			if (!ComponentCatalog.GroupCodes.Contains(lorriRo.Updating.GroupCode.Plates))
			{
				ComponentCatalog.GroupCodes.Add(lorriRo.Updating.GroupCode.Plates);
			}
			if (!ComponentCatalog.GroupCodes.Contains(lorriRo.Updating.GroupCode.EnrLow))
			{
				ComponentCatalog.GroupCodes.Add(lorriRo.Updating.GroupCode.EnrLow);
			}
			if (!ComponentCatalog.GroupCodes.Contains(lorriRo.Updating.GroupCode.EnrHigh))
			{
				ComponentCatalog.GroupCodes.Add(lorriRo.Updating.GroupCode.EnrHigh);
			}
			AppState.AppSettings.Save();
			return;
		}
		platesEnabled = PlatesEnabled;
		// When there are pending changes and the plates flag is null, nothing is changed or saved.
		if (!platesEnabled.HasValue || !platesEnabled.Value)
		{
			return;
		}
		// When plates are turned on, Plates and EnrLow are removed from GroupCodes. EnrHigh is
		// then removed if its flag is true, and added if the flag is false or null.
		PlatesEnabled = null;
		if (ComponentCatalog.GroupCodes.Contains(lorriRo.Updating.GroupCode.Plates))
		{
			ComponentCatalog.GroupCodes.Remove(lorriRo.Updating.GroupCode.Plates);
		}
		if (ComponentCatalog.GroupCodes.Contains(lorriRo.Updating.GroupCode.EnrLow))
		{
			ComponentCatalog.GroupCodes.Remove(lorriRo.Updating.GroupCode.EnrLow);
		}
		bool? enrHigh = EnrHighEnabled;
		if (enrHigh.HasValue && enrHigh.Value)
		{
			if (ComponentCatalog.GroupCodes.Contains(lorriRo.Updating.GroupCode.EnrHigh))
			{
				ComponentCatalog.GroupCodes.Remove(lorriRo.Updating.GroupCode.EnrHigh);
			}
		}
		else if (!ComponentCatalog.GroupCodes.Contains(lorriRo.Updating.GroupCode.EnrHigh))
		{
			ComponentCatalog.GroupCodes.Add(lorriRo.Updating.GroupCode.EnrHigh);
		}
		AppState.AppSettings.Save();
	}
}
