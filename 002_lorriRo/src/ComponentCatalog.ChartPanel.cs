/*
 * Builds the chart download options screen and the dialog for choosing which disk holds chart
 * data. ChartPanel lays out its controls in one of two arrangements. The first is a column of
 * chart group toggles, a full or low resolution choice, an always-download switch, a storage box,
 * and action buttons. Each control's handler writes to AppState.AppSettings or to
 * ComponentCatalog.Current, and several then close the form and reopen the catalog on the next
 * tick. ContentHost wraps a ChartPanel in a content panel under the form header. DiskMountDialog
 * lists AvailableMounts, preselects CurrentDataMount, and enables its confirm button only when a
 * different mount is chosen.
 */
using lorriRo;
internal partial class ComponentCatalog : FormBase {

	internal partial class ChartPanel : OutlinedLayer {

		/// <summary>
		/// Static and public, so it is shared by every ChartPanel, and assigning it affects all of
		/// them.
		/// </summary>
		public static ThemedPen DefaultPen = MapStyleCatalog.BlackPen1;

		protected void BuildLayout() {
			// Two-column mode needs more than 620 pixels of width and a font size rating of 7 or
			// less. Otherwise everything stacks in one column with 450-wide items.
			bool wide = Width > 620 && (int)FontSizes.Rating <= 7;
			int left = 2;
			int top = 2;
			BitmapFont optionFont = wide ? FontScaling.Font14Bold : FontScaling.Font16Bold;
			// Outer box for the chart group toggles. A height of 430 fits the narrow case exactly:
			// seven rows of 55 starting at y 45 end at 45 + 385 = 430.
			ParentControl = ((Container2)Options).AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, Width - 4, 430), BackgroundBrush));
			ParentControl.Name = StringTable.Lookup(180848);
			ParentControl.OutlinePen = MapStyleCatalog.BlackPen2;
			int itemWidth = wide ? 300 : 450;
			ParentControl.AddControl(new LabelLayer(StringTable.Lookup(180858), new System.Drawing.Rectangle(5, 5, 340, 35), 0, FontScaling.Font16Underline, null, null));
			int y = 45;
			// Each AddGroupItem call advances y by the row height, so this order sets the vertical
			// order on screen. Items narrower than 321 use 65-pixel rows, and wider ones use
			// 55-pixel rows.
			AddGroupItem(StringTable.Lookup(179252), lorriRo.Updating.GroupCode.VfrSec, ref y, itemWidth, left);
			AddGroupItem(StringTable.Lookup(180815), lorriRo.Updating.GroupCode.VfrTac, ref y, itemWidth, left);
			AddGroupItem(StringTable.Lookup(180905), lorriRo.Updating.GroupCode.VfrWac, ref y, itemWidth, left);
			AddGroupItem(StringTable.Lookup(180864), lorriRo.Updating.GroupCode.AirportImages, ref y, itemWidth, left);
			// In wide mode the last three groups start a second column at x 300 with y reset to
			// 50. The first column ends at 45 + 4 × 65 = 305, so the box is cut to 310.
			if (wide) {
				left = 300;
				y = 50;
				ParentControl.Height = 310;
			}
			AddGroupItem(StringTable.Lookup(180888), lorriRo.Updating.GroupCode.EnrLow, ref y, itemWidth, left);
			AddGroupItem(StringTable.Lookup(180975), lorriRo.Updating.GroupCode.EnrHigh, ref y, itemWidth, left);
			AddGroupItem(StringTable.Lookup(43413), lorriRo.Updating.GroupCode.Plates, ref y, itemWidth, left);
			y += 5;
			// Each following box is placed from the bottom (Bottom) of the one before it. Its own
			// height has to be final before the next box is added.
			top = ParentControl.Bottom + 10;
			left = 2;
			OutlinedLayer group = ((Container2)Options).AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, Width - 4, 200), BackgroundBrush));
			group.OutlinePen = MapStyleCatalog.BlackPen2;
			group.AddControl(new LabelLayer(StringTable.Lookup(180935), new System.Drawing.Rectangle(5, 5, 340, 35), 0, FontScaling.Font16Underline, null, null));
			y = 45;
			// Radio group for resolution. Index 0 is full resolution and index 1 is low, matching
			// the mapping from DownloadLowResolutionChartData below.
			Formatter = MenuItem.CreateGroup(StringTable.Lookup(183586));
			MenuItem fullItem = group.AddControl(new MenuItem(Formatter, StringTable.Lookup(183602), new System.Drawing.Rectangle(5, y, itemWidth, 45)));
			fullItem.Theme = optionFont;
			if (wide) {
				// Wide mode puts the low-resolution option beside the full one on the same row.
				// Narrow mode moves it 60 pixels down at the original left margin.
				left = fullItem.Right + 10;
			} else {
				y = y + 60;
			}
			MenuItem lowItem = group.AddControl(new MenuItem(Formatter, StringTable.Lookup(183561), new System.Drawing.Rectangle(left, y, itemWidth, 45)));
			lowItem.Theme = optionFont;
			// The stored setting is applied before SelectionChanged is subscribed, so this
			// assignment cannot reach ToggleLowResolutionDownload.
			Formatter.SelectedIndex = AppState.AppSettings.DownloadLowResolutionChartData ? 1 : 0;
			Formatter.SelectionChanged += new System.Action<MenuItem>(ToggleLowResolutionDownload);
			// Gives both options the same font size so neither looks heavier when their texts
			// differ in length.
			ControlBase.EqualizeFontSizes(new ControlBase[] { fullItem, lowItem });
			group.AddControl(new LabelLayer(StringTable.Lookup(183635), new System.Drawing.Rectangle(left + 42, y + 34, itemWidth, 28), 0, FontScaling.Font14Regular, null, null));
			// The box is sized to its lowest row: 45 + 70 = 115 in wide mode and 105 + 70 = 175 in
			// narrow mode, replacing the initial 200.
			group.Height = y + 70;
			top = group.Bottom + 15;
			left = 2;
			group = ((Container2)Options).AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, Width - 4, 60), BackgroundBrush));
			group.OutlinePen = MapStyleCatalog.BlackPen2;
			y = 5;
			ToggleImageButton alwaysToggle = group.AddControl(new ToggleImageButton(StringTable.Lookup(183583), FontScaling.Font16Regular, new System.Drawing.Rectangle(2, y, 440, 50), StringTable.Lookup(3404)));
			// The switch starts from the catalog's IsDirty flag, and changes go through
			// ApplyDownloadChoice.
			alwaysToggle.IsChecked = ComponentCatalog.Current.IsDirty;
			alwaysToggle.StateChanged += new System.Action<ToggleImageButton>(ApplyDownloadChoice);
			top = group.Bottom + 15;
			group = ((Container2)Options).AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, Width - 4, 185), BackgroundBrush));
			group.OutlinePen = MapStyleCatalog.BlackPen2;
			group.AddControl(new LabelLayer(StringTable.Lookup(183617), new System.Drawing.Rectangle(5, 5, 330, 35), 0, FontScaling.Font16Underline, null, null));
			// Read-only display of the current data mount. Clicking it opens the same mount
			// chooser as the button below.
			Layout = group.AddControl(new TextField(StringTable.Lookup(183670), new System.Drawing.Rectangle(10, 45, 455, 70), 5, FontScaling.Font14Bold));
			Layout.Text_FontSize = 1.4f;
			Layout.RequiresRedraw = true;
			Layout.Click += new System.Action<ControlBase, System.Drawing.Point>(ShowMountDialog);
			// Fills the mount text now, so Layout must already be assigned here.
			ShowDiskInfo();
			group.AddControl(new PushButton(StringTable.Lookup(183728), 10, Layout.Bottom + 15, 455, new System.Action<ControlBase, System.Drawing.Point>(ShowMountDialog)));
			top = group.Bottom + 10;
			// Header starts the launch action, and closeButton closes the hosting form. Both sit
			// on one row below the storage box.
			Header = ((Container2)Options).AddControl(new PushButton(StringTable.Lookup(114520), new System.Drawing.Rectangle(10, top, 240, 50)));
			Header.Click += new System.Action<ControlBase, System.Drawing.Point>(ScheduleFirstAction);
			PushButton closeButton = ((Container2)Options).AddControl(new PushButton(StringTable.Lookup(183721), new System.Drawing.Rectangle(270, top, 200, 50)));
			closeButton.Click += new System.Action<ControlBase, System.Drawing.Point>(OnCloseRequested);
			// The panel takes its height from its last control, so any control added below the
			// buttons must also move this line.
			Height = closeButton.Bottom + 15;
		}

		protected void BuildAlternateLayout() {
			int left = 10;
			int top = 10;
			// The alternate arrangement uses fixed sizes. A 360-wide left box spans the panel
			// height minus margins, and the three option boxes stack in a second column starting
			// at ParentControl.Right + 15 = 385.
			ParentControl = AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, 360, Height - 20), BackgroundBrush));
			ParentControl.Name = StringTable.Lookup(180848);
			ParentControl.OutlinePen = MapStyleCatalog.BlackPen2;
			ParentControl.AddControl(new LabelLayer(StringTable.Lookup(180858), new System.Drawing.Rectangle(5, 10, 340, 35), 0, FontScaling.Font18Underline, null, null));
			int y = 50;
			// All items here are 350 wide, so each row gets the 16-point bold font and a 55-pixel
			// height. Seven rows from y 50 end at 435, and the launch button then sits at 440.
			AddGroupItem(StringTable.Lookup(179252), lorriRo.Updating.GroupCode.VfrSec, ref y, 350, 5);
			AddGroupItem(StringTable.Lookup(180815), lorriRo.Updating.GroupCode.VfrTac, ref y, 350, 5);
			AddGroupItem(StringTable.Lookup(180905), lorriRo.Updating.GroupCode.VfrWac, ref y, 350, 5);
			AddGroupItem(StringTable.Lookup(180864), lorriRo.Updating.GroupCode.AirportImages, ref y, 350, 5);
			AddGroupItem(StringTable.Lookup(180888), lorriRo.Updating.GroupCode.EnrLow, ref y, 350, 5);
			AddGroupItem(StringTable.Lookup(180975), lorriRo.Updating.GroupCode.EnrHigh, ref y, 350, 5);
			AddGroupItem(StringTable.Lookup(43413), lorriRo.Updating.GroupCode.Plates, ref y, 350, 5);
			y = y + 5;
			Header = ParentControl.AddControl(new PushButton(StringTable.Lookup(114520), new System.Drawing.Rectangle(15, y, 330, 50)));
			Header.Click += new System.Action<ControlBase, System.Drawing.Point>(ScheduleFirstAction);
			left = ParentControl.Right + 15;
			OutlinedLayer group = AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, 350, 190), BackgroundBrush));
			group.OutlinePen = MapStyleCatalog.BlackPen2;
			group.AddControl(new LabelLayer(StringTable.Lookup(180935), new System.Drawing.Rectangle(5, 10, 340, 35), 0, FontScaling.Font18Underline, null, null));
			y = 50;
			Formatter = MenuItem.CreateGroup(StringTable.Lookup(183586));
			group.AddControl(new MenuItem(Formatter, StringTable.Lookup(183602), new System.Drawing.Rectangle(10, y, 330, 50))).Theme = FontScaling.Font16Bold;
			y = y + 60;
			group.AddControl(new MenuItem(Formatter, StringTable.Lookup(183561), new System.Drawing.Rectangle(10, y, 330, 50))).Theme = FontScaling.Font16Bold;
			// As in BuildLayout, the selection is restored before the handler is attached.
			Formatter.SelectedIndex = AppState.AppSettings.DownloadLowResolutionChartData ? 1 : 0;
			Formatter.SelectionChanged += new System.Action<MenuItem>(ToggleLowResolutionDownload);
			group.AddControl(new LabelLayer(StringTable.Lookup(183635), new System.Drawing.Rectangle(48, y + 34, 340, 30), 0, FontScaling.Font14Regular, null, null));
			top = group.Bottom + 15;
			group = AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, 350, 80), BackgroundBrush));
			group.OutlinePen = MapStyleCatalog.BlackPen2;
			y = 12;
			ToggleImageButton alwaysToggle = group.AddControl(new ToggleImageButton(StringTable.Lookup(183583), FontScaling.Font16Regular, new System.Drawing.Rectangle(10, y, 340, 50), StringTable.Lookup(3404)));
			alwaysToggle.IsChecked = ComponentCatalog.Current.IsDirty;
			alwaysToggle.StateChanged += new System.Action<ToggleImageButton>(ApplyDownloadChoice);
			top = group.Bottom + 15;
			group = AddControl(new OutlinedLayer(new System.Drawing.Rectangle(left, top, 350, 205), BackgroundBrush));
			group.OutlinePen = MapStyleCatalog.BlackPen2;
			group.AddControl(new LabelLayer(StringTable.Lookup(183617), new System.Drawing.Rectangle(5, 10, 330, 35), 0, FontScaling.Font18Underline, null, null));
			Layout = group.AddControl(new TextField(StringTable.Lookup(183670), new System.Drawing.Rectangle(10, 55, 330, 70), 5, FontScaling.Font16Bold));
			Layout.Text_FontSize = 1.4f;
			Layout.RequiresRedraw = true;
			Layout.Click += new System.Action<ControlBase, System.Drawing.Point>(ShowMountDialog);
			ShowDiskInfo();
			group.AddControl(new PushButton(StringTable.Lookup(183728), 10, Layout.Bottom + 15, 330, new System.Action<ControlBase, System.Drawing.Point>(ShowMountDialog)));
		}

		private void OnCloseRequested(ControlBase sender, System.Drawing.Point point) {
			CloseOwnerForm();
		}

		private void CloseOwnerForm() {
			// Does nothing unless Options is a ContentPanel2 whose OwnerView implements IForm.
			ContentPanel2 panel = Options as ContentPanel2;
			if (panel == null) {
				return;
			}
			lorriRo.IForm form = panel.OwnerView as lorriRo.IForm;
			if (form != null) {
				form.Close();
			}
		}

		private void ScheduleFirstAction(ControlBase sender, System.Drawing.Point point) {
			// The launch is queued for the next tick instead of run inside the click handler.
			lorriRo.Platform.Instance.ExecuteOnNextTick(() => AppServices.AppSettings.Launch(StringTable.Lookup(184130)));
		}

		private void ShowDiskInfo() {
			// The text is built from the mount's display name and size, joined by a looked-up
			// separator.
			lorriRo.Application.DiskMountManager.DiskMount mount = lorriRo.Application.DiskMountManager.CurrentDataMount;
			mount.GetFreeSpaceMB();
			Layout.Text = mount.DisplayName + StringTable.Lookup(186320) + mount.DisplaySize;
		}

		private void ShowMountDialog(ControlBase sender, System.Drawing.Point point) {
			// With fewer than two mounts there is nothing to switch to, so a message box replaces
			// the dialog.
			if (lorriRo.Application.DiskMountManager.AvailableMounts.Count < 2) {
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(183692), StringTable.Lookup(183749), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			ComponentCatalog.DiskMountDialog dialog = new ComponentCatalog.DiskMountDialog(ComponentCatalog.Current);
			dialog.ShowDialog();
		}

		private void ToggleLowResolutionDownload(MenuItem item) {
			// Returns when the selected index already matches the saved setting. For example, if
			// the setting is true and index 1 is selected, then true != false, so it returns. If
			// assigning SelectedIndex raises SelectionChanged, this also makes the revert at the
			// end a no-op.
			if (AppState.AppSettings.DownloadLowResolutionChartData != (Formatter.SelectedIndex == 0)) {
				return;
			}
			bool lowSelected = Formatter.SelectedIndex == 1;
			// from names the old resolution and to names the new one, in the confirmation text.
			string from = lowSelected ? StringTable.Lookup(48816) : StringTable.Lookup(48825);
			string to = lowSelected ? StringTable.Lookup(48825) : StringTable.Lookup(48816);
			if (lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(183338) + from + StringTable.Lookup(20993) + to + StringTable.Lookup(183309), StringTable.Lookup(184078), lorriRo.iMessageBox.Buttons.OKCancel) == lorriRo.iDialogResult.OK) {
				// After confirmation the setting is saved, and both the hosting form and the
				// catalog close. The catalog is then reopened on the next tick so it is rebuilt
				// with the new resolution.
				AppState.AppSettings.DownloadLowResolutionChartData = Formatter.SelectedIndex == 1;
				AppState.AppSettings.Save();
				CloseOwnerForm();
				ComponentCatalog.Current.Close();
				lorriRo.Platform.Instance.ExecuteOnNextTick(() => AppServices.AppSettings.ShowDownloadCatalog());
				return;
			}
			// On cancel the radio selection flips back to the value that matches the unchanged
			// setting.
			Formatter.SelectedIndex = Formatter.SelectedIndex == 1 ? 0 : 1;
		}

		private void ApplyDownloadChoice(ToggleImageButton toggle) {
			// Checking the switch turns IsCompactMode on, but unchecking it leaves IsCompactMode
			// as it is. Both states are passed to SetAlwaysDownload, and the catalog is reset.
			if (toggle.IsChecked) {
				ComponentCatalog.IsCompactMode = true;
			}
			ComponentCatalog.Current.SetAlwaysDownload(toggle.IsChecked);
			ComponentCatalog.Current.Reset();
		}

		protected override void DrawContent(System.Drawing.Graphics graphics, System.Drawing.Bitmap bitmap, int x, int y) {
			base.DrawContent(graphics, bitmap, x, y);
		}

		private ComponentCatalog.ComponentTraversal MountOwner {
			get {
				return ComponentCatalog.Current.Route;
			}
		}

		private SubscriptionManager Settings2 {
			get {
				return SubscriptionManager.Instance;
			}
		}

		private bool HasPendingChanges2 {
			get {
				// Returns true in three cases: an expired subscription that still has data access,
				// an existing subscription that is active, or no subscription object at all. It
				// returns false only when a subscription exists, is inactive, and the first case
				// does not apply.
				if (Settings2.IsExpired && Settings2.HasDataAccess) {
					return true;
				}
				if (Settings2.Subscription != null) {
					return Settings2.HasActiveSubscription;
				}
				return true;
			}
		}

		private void AddGroupItem(string text, lorriRo.Updating.GroupCode code, ref int y, int width, int x) {
			// Plates, EnrLow and EnrHigh are the groups gated by subscription. The other groups
			// are always available.
			bool restricted = code == lorriRo.Updating.GroupCode.Plates || code == lorriRo.Updating.GroupCode.EnrLow || code == lorriRo.Updating.GroupCode.EnrHigh;
			bool available = !restricted || HasPendingChanges2;
			bool isChecked = available;
			// Groups already in GroupCodes start unchecked, even when they are available.
			if (ComponentCatalog.GroupCodes.Contains(code)) {
				isChecked = false;
			}
			// The width threshold decides row size. For example, 300 gives 14-point bold and 65
			// pixels, while 350 or 450 gives 16-point bold and 55 pixels.
			BitmapFont font = width > 320 ? FontScaling.Font16Bold : FontScaling.Font14Bold;
			int height = width > 320 ? 55 : 65;
			ToggleImageButton item = ParentControl.AddControl(new ToggleImageButton(text, font, new System.Drawing.Rectangle(x, y, width, height), StringTable.Lookup(3404)));
			item.Background = ColorPalette.Yellow;
			item.showBorder = true;
			// The group code is kept in Tag, and every toggle is recorded in Items, for use by
			// OnGroupClicked and the rest of the catalog.
			item.Tag = code;
			Items.Add(item);
			// Unavailable groups are still added but drawn in the regular 14-point font and start
			// unchecked.
			if (!available) {
				item.Theme = FontScaling.Font14Regular;
			}
			item.IsChecked = isChecked;
			item.Click += new System.Action<ControlBase, System.Drawing.Point>(OnGroupClicked);
			// Passes the next free row back to the caller through the ref parameter.
			y = y + height;
		}

		private void ClearState() {
		}

		private long GetFreeMemory() {
			ComponentCatalog catalog = ComponentCatalog.Current;
			long used = catalog.RemovableBytes + catalog.SelectedBytes - catalog.BytesToDownload;
			return 17179869184L - used - 41943040L;
		}

		private void ResetFlags() {
		}

		private void ReloadAndRefresh() {
			this.ResetFlags();
			ComponentCatalog.Current.Reset();
		}
	}

	internal class ContentHost : FormBase {

		private FormBase owner;
		private ComponentCatalog.ChartPanel chartPanel;

		public ContentHost(FormBase owner) {
			// The owner must be stored before BuildLayout runs.
			this.owner = owner;
			BuildLayout();
		}

		private void BuildLayout() {
			ClearContent();
			Title = StringTable.Lookup(184144);
			// Places the content panel just below the header, 42 pixels wider than the form.
			// ChartPanel is then created inside it with a height of 1 and the full form width
			// minus 2.
			ContentPanel = new ContentPanel2((lorriRo.IForm)this, 0, HeaderHeight + 2, Width + 42, Height - HeaderHeight - 3);
			ContentPanel.PanelColor = ContentCanvas.BackColor;
			ContentPanel.DrawBorder = false;
			chartPanel = new ComponentCatalog.ChartPanel(new System.Drawing.Rectangle(0, 0, Width - 2, 1), ColorPalette.GrayDark, ContentPanel);
			base.FinishLayout();
		}
	}

	internal partial class DiskMountDialog : FormBase {

		public PushButton confirmButton;
		public MenuItem.MenuGroup mountGroup;
		private SelectableList<lorriRo.Application.DiskMountManager.DiskMount> mountList;

		public lorriRo.Application.DiskMountManager.DiskMount SelectedMount {
			get {
				return mountGroup.SelectedItem.Tag as lorriRo.Application.DiskMountManager.DiskMount;
			}
		}

		/// <summary>
		/// Controls are built before Owner is assigned.
		/// </summary>
		public DiskMountDialog(lorriRo.IForm owner) : base(null, StringTable.Lookup(184238)) {
			BuildControls();
			Owner = owner;
		}

		private void BuildControls() {
			AddFormBase(0, 0, 480, 460, StringTable.Lookup(184196));
			// The handler is attached before any item exists.
			mountGroup = MenuItem.CreateGroup(StringTable.Lookup(184220));
			mountGroup.SelectionChanged += new System.Action<MenuItem>(OnMountSelected);
			int margin = 20;
			int top = TitleBar.Bottom + 10;
			int itemWidth = Width - 2 * margin;
			MenuItem selected = null;
			foreach (lorriRo.Application.DiskMountManager.DiskMount mount in lorriRo.Application.DiskMountManager.AvailableMounts) {
				// Each available mount gets an 80-pixel option, with a 10-pixel gap below it.
				MenuItem item = new MenuItem(mountGroup, mount.DisplayName + StringTable.Lookup(35801) + mount.DisplaySize, new System.Drawing.Rectangle(margin, top, itemWidth, 80));
				// Casting to object forces a reference comparison, so the match is by instance and
				// not by any Equals override.
				if ((object)mount == (object)lorriRo.Application.DiskMountManager.CurrentDataMount) {
					selected = item;
				}
				item.Text_FontSize = 0.93f;
				item.Tag = mount;
				AddControl(item);
				top = item.Bottom + 10;
			}
			top = top + 15;
			// Two equal buttons share the width left after three margins. For example, a width of
			// 480 gives (480 − 60) / 2 = 210, so Cancel sits at x 20 and Confirm at x 250.
			int buttonWidth = (Width - 3 * margin) / 2;
			AddButton(StringTable.Lookup(56644), margin, top, buttonWidth, new System.Action<ControlBase, System.Drawing.Point>(OnCancelClicked));
			confirmButton = AddButton(StringTable.Lookup(184307), 2 * margin + buttonWidth, top, buttonWidth, new System.Action<ControlBase, System.Drawing.Point>(OnConfirmClicked));
			// confirmButton must exist before the preselection below, because OnMountSelected
			// reads it. Starting disabled keeps confirm off while the current mount is selected.
			confirmButton.Enabled = false;
			// Stays null when no listed mount is the current one.
			mountGroup.SelectedItem = selected;
			int height = confirmButton.Bottom + 20;
			// The dialog is centred on the screen dimensions in Constants. Its height is derived
			// from the last button plus 20.
			int x = (lorriRo.Constants.Width - Width) / 2;
			int y = (lorriRo.Constants.Height - height) / 2;
			SetBounds(x, y, Width, height);
			FinishLayout();
		}

		private void OnMountSelected(MenuItem item) {
			lorriRo.Application.DiskMountManager.DiskMount mount = SelectedMount;
			// Enabled only when the selection is a different instance from the current data mount.
			confirmButton.Enabled = (object)mount != (object)lorriRo.Application.DiskMountManager.CurrentDataMount;
		}

		private void OnConfirmClicked(ControlBase sender, System.Drawing.Point point) {
			ConfirmAndMoveMount();
		}

		private void OnCancelClicked(ControlBase sender, System.Drawing.Point point) {
			// The Cancel result is set before closing, so it is in place when the dialog ends.
			DialogResult = lorriRo.iDialogResult.Cancel;
			Close();
		}

		protected override bool Initialize() {
			// A centering failure is logged and ignored, so base initialization still runs.
			try {
				AppState.MainForm.CenterChildForm(this);
			} catch (System.Exception ex) {
				lorriRo.Log.ErrorLimited(StringTable.Lookup(184313), ex);
			}
			return base.Initialize();
		}
	}
}
