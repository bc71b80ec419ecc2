/*
 * Builds and runs a modal dialog for choosing which server-side data categories to sync for one
 * device, and a popup menu for choosing that device. ShowPopupMenu or Open stores the owner form
 * in a static field, and a menu selection or Open calls ShowEditor, which builds the form and
 * shows it modally. Pressing sync swaps the checkbox panel for a progress panel and starts a
 * worker thread running RunSync. When AppCore raises SyncFinished, the form closes on a later
 * tick. A further tick then reports the outcome from captured state: it confirms remote deletions,
 * reports counts, offers a restart or offers another sync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using lorriRo;
using DeviceListRequest = lorriRo.AppCore.DeviceListRequest;

internal partial class PageEditor : FormBase
{
	/// <summary>
	/// Current editor, if any; the constructor sets it and Dispose clears it.
	/// </summary>
	private static PageEditor instance;

	/// <summary>
	/// True when deviceId equals the MAC address stored for this machine; it decides which
	/// categories start checked and which follow-up messages appear.
	/// </summary>
	private bool isThisDevice;

	private string deviceId;

	/// <summary>
	/// Read-only mode views another device's data; the title, heading, sync button label, progress
	/// prefix and result messages all depend on it.
	/// </summary>
	private bool readOnly;

	private OutlinedLayer progressPanel;

	private LabelLayer statusLabel;

	private ToggleImageButton mainCheck;

	private ToggleImageButton instrumentsCheck;

	private ToggleImageButton sketchesCheck;

	private ToggleImageButton waypointsCheck;

	private ToggleImageButton plansCheck;

	private ToggleImageButton settingsCheck;

	private ToggleImageButton filedCheck;

	private ToggleImageButton logsCheck;

	private PushButton cancelButton;

	private PushButton syncButton;

	private PushButton helpButton;

	/// <summary>
	/// Set by StartSync and cleared by OnSyncFinished; it blocks a second start and tells
	/// OnCancelClicked whether to cancel or simply close.
	/// </summary>
	private bool syncing;

	/// <summary>
	/// Set by the first cancel click during a sync; a second click closes the form immediately.
	/// </summary>
	private bool closeRequested;

	private bool syncPending;

	/// <summary>
	/// Owner saved by ShowPopupMenu or Open so that the static menu callbacks can pass it to
	/// ShowEditor.
	/// </summary>
	private static FormBase ownerForm;

	private List<ToggleImageButton> checkBoxes = new List<ToggleImageButton>();

	/// <summary>
	/// Remote entries grouped by category, filled through AddPathEntries; a category may be added
	/// only once because Dictionary.Add throws on a duplicate key.
	/// </summary>
	private Dictionary<AppCore.ServerPath, List<AppCore.UserManifestRequest.Entry>> pathEntries = new Dictionary<AppCore.ServerPath, List<AppCore.UserManifestRequest.Entry>>();

	private List<AppCore.ServerPath> syncedPaths = new List<AppCore.ServerPath>(8);

	public static bool IsOpen => Instance != null && Instance.Visible;

	public static PageEditor Instance
	{
		get
		{
			return instance;
		}
		private set
		{
			instance = value;
		}
	}

	public static void ShowEditor(FormBase owner, string deviceId, bool readOnly)
	{
		// If a sync is already running, the method waits once for three seconds and checks again,
		// then gives up with a message rather than opening a second editor.
		if (AppCore.IsSyncRunning)
		{
			Thread.Sleep(3000);
			if (AppCore.IsSyncRunning)
			{
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(145978), StringTable.Lookup(146011), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
		}
		// The constructor already assigns Instance; this assignment stores the same object.
		Instance = new PageEditor(owner, deviceId, readOnly);
		Instance.ShowDialog();
	}

	public PageEditor(FormBase owner, string deviceId, bool readOnly)
		: base((lorriRo.IForm)owner, false)
	{
		Instance = this;
		this.deviceId = deviceId;
		isThisDevice = deviceId == DeviceProfile.LoadMacAddress();
		this.readOnly = readOnly;
		BuildLayout();
	}

	public override void Dispose()
	{
		// Clears the static reference only when it still points at this form, so disposing an
		// older editor does not drop a newer one.
		if (Instance == this)
		{
			Instance = null;
		}
		base.Dispose();
	}

	private void BuildLayout()
	{
		string displayName = DeviceProfile.FormatDisplayName(deviceId);
		int width = 480;
		int height = 480;
		// Centres the dialog on screen; for example, a screen width of 800 gives left = (800 -
		// 480) / 2 = 160.
		int left = (lorriRo.Constants.Width - width) / 2;
		int top = (lorriRo.Constants.Height - height) / 2;
		HeaderHeight -= 12;
		string title = readOnly ? StringTable.Lookup(146050) + displayName + StringTable.Lookup(43839) : StringTable.Lookup(146062);
		AddFormBase(left, top, width, height, title);
		int margin = 10;
		int x = margin;
		int y = TitleBar.TopMargin;
		int innerWidth = Width - 2 * margin;
		BitmapFont font = FontScaling.Font12Regular;
		string heading = readOnly ? StringTable.Lookup(146155) : StringTable.Lookup(140548);
		y = this.AddControl<LabelLayer>(new LabelLayer(heading, new Rectangle(x, y, innerWidth, 60), 0, font, null, null)).Bottom + 4;
		int rowHeight = 42;
		ThemeBrush background = AppState.IsNightMode ? ColorPalette.GrayDark : ColorPalette.GrayLight;
		int panelHeight = 315;
		ContentPanel = new ContentPanel2((lorriRo.IForm)this, x, y, innerWidth, panelHeight, true);
		this.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(x, y, innerWidth - 2, panelHeight), background)).OutlinePen = MapStyleCatalog.BlackPen2;
		progressPanel = this.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(x, y, innerWidth, panelHeight), background));
		progressPanel.OutlinePen = MapStyleCatalog.BlackPen2;
		progressPanel.Visible = false;
		progressPanel.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(140628), new Rectangle(10, 10, 460, 40), 0, font, null, null));
		statusLabel = progressPanel.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(43433), new Rectangle(10, 70, 460, 60), 0, font, null, null));
		bool thisDevice = isThisDevice;
		// Checkbox rows are positioned inside ContentPanel, so y restarts at 2 relative to the
		// panel.
		y = 2;
		// Plans, waypoints and sketches start checked for any device. Main and instruments start
		// checked only for this device, and settings only for this device when it is editable.
		// Filed and logs start unchecked, and the logs row exists only when the editor is
		// editable.
		plansCheck = AddPathCheck(AppCore.ServerPath.Plans, true, x, ref y, rowHeight);
		waypointsCheck = AddPathCheck(AppCore.ServerPath.CustomWaypoints, true, x, ref y, rowHeight);
		sketchesCheck = AddPathCheck(AppCore.ServerPath.Sketches, true, x, ref y, rowHeight);
		mainCheck = AddPathCheck(AppCore.ServerPath.Main, thisDevice, x, ref y, rowHeight);
		instrumentsCheck = AddPathCheck(AppCore.ServerPath.Instruments, thisDevice, x, ref y, rowHeight);
		settingsCheck = AddPathCheck(AppCore.ServerPath.Settings, thisDevice && !readOnly, x, ref y, rowHeight);
		filedCheck = AddPathCheck(AppCore.ServerPath.Filed, false, x, ref y, rowHeight);
		if (!readOnly)
		{
			logsCheck = AddPathCheck(AppCore.ServerPath.Logs, false, x, ref y, rowHeight);
		}
		ControlBase.LinkGroup(new ControlBase[] { mainCheck, instrumentsCheck, plansCheck, waypointsCheck, sketchesCheck, settingsCheck, filedCheck, logsCheck });
		// Places the button row 4 pixels above the bottom edge.
		y = Height - 4 - PushButton.DefaultSize;
		// Splits the row into three buttons; with a width of 480 each gets (480 - 50) / 3 = 143,
		// and the sync button gets 10 more.
		int buttonWidth = (Width - 5 * margin) / 3;
		helpButton = AddButton(StringTable.Lookup(175184), x, y, buttonWidth, new Action<ControlBase, Point>(OnHelpClicked));
		cancelButton = AddButton(StringTable.Lookup(56644), x + buttonWidth + 10, y, buttonWidth, new Action<ControlBase, Point>(OnCancelClicked));
		string syncLabel = readOnly ? StringTable.Lookup(140675) : StringTable.Lookup(140732);
		syncButton = AddButton(syncLabel, x + 2 * (buttonWidth + 10), y, buttonWidth + margin, new Action<ControlBase, Point>(OnSyncClicked));
		syncButton.Highlighted = true;
		ControlBase.LinkGroup(new ControlBase[] { helpButton, cancelButton, syncButton });
		CompleteLayout();
	}

	/// <summary>
	/// Adds one category checkbox to ContentPanel and tags it with its path. It advances y by
	/// reference to 3 pixels below the new row, so with a row height of 42 successive rows start at
	/// 2, 47, 92 and so on.
	/// </summary>
	private ToggleImageButton AddPathCheck(AppCore.ServerPath path, bool isChecked, int x, ref int y, int height)
	{
		string name = AppCore.GetPathName(path);
		ToggleImageButton check = ContentPanel.AddControl<ToggleImageButton>(new ToggleImageButton(name, new Rectangle(x, y, ContentPanel.Width - 2 * x, height)));
		check.IsChecked = isChecked;
		check.SyncPath = path;
		y = check.Bottom + 3;
		checkBoxes.Add(check);
		return check;
	}

	private void OnHelpClicked(ControlBase sender, Point location)
	{
		ShowHelp();
	}

	private void ShowHelp()
	{
		try
		{
			StringBuilder text = new StringBuilder(4000);
			text.Append(StringTable.Lookup(140684));
			// The editable mode appends an extra help section to the shared text.
			if (!readOnly)
			{
				text.Append(StringTable.Lookup(143223));
			}
			lorriRo.iMessageBox.ShowModal((lorriRo.IForm)this, text.ToString(), StringTable.Lookup(142861), lorriRo.iMessageBox.Buttons.OK);
		}
		catch (Exception ex)
		{
			// Failures while showing help are only logged, so the dialog stays usable.
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[] { ex });
		}
	}

	private void OnSyncClicked(ControlBase sender, Point location)
	{
		StartSync();
	}

	private void StartSync()
	{
		// Repeated clicks while a sync runs are ignored.
		if (syncing)
		{
			return;
		}
		syncing = true;
		helpButton.Visible = false;
		syncButton.Visible = false;
		// During the sync the cancel button is relabelled and becomes the only button visible.
		cancelButton.Text = StringTable.Lookup(167206);
		ContentPanel.Visible = false;
		progressPanel.Visible = true;
		ContentCanvas.RequestRender(StringTable.Lookup(142944));
		// The sync runs on a separate thread so the form can keep rendering progress and accept a
		// cancel click.
		Thread worker = new Thread(new ThreadStart(RunSync));
		worker.Start();
	}

	private void AddPathEntries(AppCore.ServerPath path, List<AppCore.UserManifestRequest.Entry> entries)
	{
		pathEntries.Add(path, entries);
	}

	private void OnSyncFinished()
	{
		// Unsubscribes first, so the handler runs at most once per subscription.
		AppCore.SyncFinished -= OnSyncFinished;
		// The syncing flag guards against finishing twice; FinishSync is deferred to the next
		// platform tick instead of running in the raising context.
		if (syncing)
		{
			syncing = false;
			lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(FinishSync));
		}
	}

	private void FinishSync()
	{
		// Copies fields and the owner into locals before Close, because the report runs after the
		// form has closed.
		bool wasReadOnly = readOnly;
		lorriRo.IForm owner = Owner;
		bool pending = syncPending;
		bool closing = closeRequested;
		// The product text differs for a cancelled sync and a completed one.
		string productName = closing ? StringTable.Lookup(142930) : StringTable.Lookup(142920);
		Dictionary<AppCore.ServerPath, List<AppCore.UserManifestRequest.Entry>> entries = pathEntries;
		Close();
		lorriRo.Platform.Instance.ExecuteOnNextTick(() => ReportSyncResult(entries, wasReadOnly, pending, owner, productName, closing));
	}

	private void ReportSyncResult(Dictionary<AppCore.ServerPath, List<AppCore.UserManifestRequest.Entry>> entries, bool wasReadOnly, bool pending, lorriRo.IForm owner, string productName, bool closing)
	{
		// In editable mode, each category with collected remote entries goes through the removal
		// confirmation before any result message, and the dictionary is then emptied.
		if (!readOnly && entries.Count > 0)
		{
			foreach (KeyValuePair<AppCore.ServerPath, List<AppCore.UserManifestRequest.Entry>> pair in entries)
			{
				ConfirmRemoval(pair.Key, pair.Value);
			}
			entries.Clear();
		}
		// The read-only results are checked in order: a pending change forces a restart, then
		// failed downloads, then skipped downloads, then plain success. Only the first matching
		// message is shown.
		if (wasReadOnly)
		{
			if (pending)
			{
				// Warns before restarting when instruments were synced from another device but no
				// instrument was received.
				if (!isThisDevice && syncedPaths.Contains(AppCore.ServerPath.Instruments) && AppCore.ReceivedInstrumentCount == 0)
				{
					lorriRo.iMessageBox.ShowModal(owner, StringTable.Lookup(153382), StringTable.Lookup(153537), lorriRo.iMessageBox.Buttons.OK);
				}
				lorriRo.iMessageBox.ShowModal(owner, StringTable.Lookup(153566), StringTable.Lookup(153227) + productName + StringTable.Lookup(153233), lorriRo.iMessageBox.Buttons.OK, StringTable.Lookup(153317), "");
				lorriRo.Platform.Instance.RestartApplication();
				return;
			}
			if (AppCore.FailedDownloadCount > 0)
			{
				lorriRo.iMessageBox.ShowModal(owner, string.Concat(StringTable.Lookup(153331), AppCore.FailedDownloadCount, StringTable.Lookup(153299)), StringTable.Lookup(151939), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			if (AppCore.SkippedDownloadCount > 0)
			{
				lorriRo.iMessageBox.ShowModal(owner, StringTable.Lookup(151960), StringTable.Lookup(151569), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			lorriRo.iMessageBox.ShowModal(owner, StringTable.Lookup(151655), StringTable.Lookup(151717), lorriRo.iMessageBox.Buttons.OK);
			return;
		}
		if (pending)
		{
			// The suffix is dropped when device syncing is disabled in the settings.
			string suffix = AppState.AppSettings.IsDeviceSyncingDisabled ? "" : StringTable.Lookup(151684);
			// If nothing changed and the user did not cancel, the message depends on whether
			// unchanged files were found.
			if (!closing && AppCore.ChangedFileCount == 0)
			{
				if (AppCore.UnchangedFileCount > 0)
				{
					lorriRo.iMessageBox.ShowModal(owner, StringTable.Lookup(152517) + suffix, StringTable.Lookup(151569), lorriRo.iMessageBox.Buttons.OK);
					return;
				}
				lorriRo.iMessageBox.ShowModal(owner, StringTable.Lookup(152129) + suffix, StringTable.Lookup(151569), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			string status = closing ? StringTable.Lookup(152202) : StringTable.Lookup(152197);
			lorriRo.iMessageBox.ShowModal(owner, status + StringTable.Lookup(152215) + suffix, StringTable.Lookup(154955) + productName, lorriRo.iMessageBox.Buttons.OK);
			return;
		}
		// With no synced categories, the user is offered the option to turn off device syncing and
		// save that setting, or is told it is already off.
		if (syncedPaths.Count == 0)
		{
			if (!AppState.AppSettings.IsDeviceSyncingDisabled)
			{
				lorriRo.iMessageBox.HighlightButtonIndex = 2;
				if (lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(154968), StringTable.Lookup(154694), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(154718), StringTable.Lookup(154802)) == lorriRo.iDialogResult.Yes)
				{
					AppState.AppSettings.IsDeviceSyncingDisabled = true;
					AppState.AppSettings.Save();
					lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(154815), StringTable.Lookup(155417), lorriRo.iMessageBox.Buttons.OK);
				}
			}
			else
			{
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(155505), StringTable.Lookup(155532), lorriRo.iMessageBox.Buttons.OK);
			}
		}
		// With at least one synced category, the user is asked whether to start the sync again;
		// the restart is scheduled on a later tick.
		if (syncedPaths.Count > 0)
		{
			string question = StringTable.Lookup(155628);
			lorriRo.iMessageBox.HighlightButtonIndex = 2;
			if (lorriRo.iMessageBox.ShowModal(owner, question, StringTable.Lookup(155218), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(114520), StringTable.Lookup(59037)) == lorriRo.iDialogResult.Yes)
			{
				lorriRo.Platform.Instance.ExecuteOnNextTick(() => AppServices.AppSettings.StartSync(StringTable.Lookup(155301)));
			}
		}
	}

	/// <summary>
	/// Builds the status text from the mode prefix, the category and the counts (for example "3" of
	/// "10"), then schedules a render on the next tick.
	/// </summary>
	private void UpdateProgress(AppCore.ServerPath path, int done, int total)
	{
		string prefix = readOnly ? StringTable.Lookup(143017) : StringTable.Lookup(142938);
		statusLabel.Text = string.Concat(new object[] { prefix, path, StringTable.Lookup(143036), done, StringTable.Lookup(1870), total });
		lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(RefreshStatus));
	}

	private void OnCancelClicked(ControlBase sender, Point location)
	{
		if (!syncing)
		{
			Close();
			return;
		}
		if (closeRequested)
		{
			Close();
			return;
		}
		// The first cancel click only sets the AppCore cancel flag and leaves the form open until
		// the sync reports finished.
		closeRequested = true;
		AppCore.CancelSync = true;
	}

	private static void ConfirmRemoval(AppCore.ServerPath path, List<AppCore.UserManifestRequest.Entry> entries)
	{
		string name = AppCore.GetPathName(path);
		// Reserves about 50 characters per entry on top of a fixed 1000 for the header text.
		StringBuilder text = new StringBuilder(1000 + entries.Count * 50);
		text.AppendLine(StringTable.Lookup(142976) + name + StringTable.Lookup(142986));
		text.AppendLine();
		text.AppendLine(StringTable.Lookup(141625));
		text.AppendLine();
		text.AppendLine(string.Concat(StringTable.Lookup(141745), entries.Count, StringTable.Lookup(141712)));
		text.AppendLine();
		text.AppendLine(StringTable.Lookup(141765) + name + StringTable.Lookup(43839));
		foreach (AppCore.UserManifestRequest.Entry entry in entries)
		{
			text.Append(StringTable.Lookup(141780));
			text.Append(entry.Name);
			text.AppendLine(string.Concat(StringTable.Lookup(48355), entry.Size, StringTable.Lookup(141785)));
		}
		lorriRo.iMessageBox.HighlightButtonIndex = 1;
		// Deletion requires Yes on the listing dialog and then OK on a second count confirmation;
		// the || short-circuits, so refusing the first dialog skips the second.
		if (lorriRo.iMessageBox.ShowModal(null, text.ToString(), StringTable.Lookup(141345), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(94623), StringTable.Lookup(94700)) != lorriRo.iDialogResult.Yes || lorriRo.iMessageBox.ShowModal(null, string.Concat(new object[] { StringTable.Lookup(184756), entries.Count, StringTable.Lookup(141375), name, StringTable.Lookup(141330) }), StringTable.Lookup(141510), lorriRo.iMessageBox.Buttons.OKCancel, StringTable.Lookup(142116), StringTable.Lookup(56644)) != lorriRo.iDialogResult.OK)
		{
			return;
		}
		// For 30 or more entries, the user is shown a time estimate of 5 + 5 × (count / 15)
		// minutes with integer division. For example, 30 entries give 15 minutes and 45 give 20.
		if (entries.Count >= 30)
		{
			int minutes = 5 + 5 * (entries.Count / 15);
			lorriRo.iMessageBox.ShowModal(null, string.Concat(StringTable.Lookup(142128), minutes, StringTable.Lookup(142105)), StringTable.Lookup(142242), lorriRo.iMessageBox.Buttons.OK, StringTable.Lookup(2980), "");
		}
		foreach (AppCore.UserManifestRequest.Entry entry in entries)
		{
			// Deletes each listed entry remotely, one call per file, in list order.
			AppCore.DeleteRemoteFile(path, entry.Name);
		}
	}

	public static void ShowPopupMenu(FormBase owner, Point location, bool showThisDevice)
	{
		try
		{
			ownerForm = owner;
			SubscriptionManager manager = SubscriptionManager.Instance;
			// Without a pending subscription cycle there is nothing to list, so the user gets a
			// message and no menu.
			DataCycle cycle = manager != null ? manager.PendingSubscription : null;
			if (cycle == null)
			{
				lorriRo.iMessageBox.ShowModal((lorriRo.IForm)owner, StringTable.Lookup(142216), StringTable.Lookup(142297), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			lorriRo.Application.PopupMenu menu = new lorriRo.Application.PopupMenu(StringTable.Lookup(141876), lorriRo.Coordinate.Null, location, (lorriRo.IForm)owner);
			lorriRo.ServiceResult result;
			DeviceListRequest deviceList = AppCore.RequestDeviceList(out result);
			// Handles a failed request, or an empty list when this device is not offered. With no
			// owner and a failed login, the user may stop syncing. Otherwise the error is logged
			// and the message depends on whether communication failed.
			if (deviceList == null || (deviceList.Devices.Count == 0 && !showThisDevice))
			{
				if (owner == null && !AccountApi.PerformLogin(SubscriptionManager.Instance.CurrentProfile).Succeeded)
				{
					lorriRo.iMessageBox.HighlightButtonIndex = 2;
					if (lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(141836), StringTable.Lookup(141898), lorriRo.iMessageBox.Buttons.OKCancel, StringTable.Lookup(16837), StringTable.Lookup(56644)) == lorriRo.iDialogResult.OK)
					{
						lorriRo.Platform.Instance.ExecuteOnNextTick(() => AppServices.AppSettings.StopSync(true));
					}
					return;
				}
				lorriRo.Log.Error(StringTable.Lookup(141992), new object[] { showThisDevice });
				if (result == lorriRo.ServiceResult.CommunicationsFailed)
				{
					lorriRo.iMessageBox.ShowModal((lorriRo.IForm)owner, StringTable.Lookup(141973), StringTable.Lookup(152840), lorriRo.iMessageBox.Buttons.OK);
				}
				else
				{
					lorriRo.iMessageBox.ShowModal((lorriRo.IForm)owner, StringTable.Lookup(152929), StringTable.Lookup(153084), lorriRo.iMessageBox.Buttons.OK);
				}
				return;
			}
			string currentDevice = DeviceProfile.LoadMacAddress();
			AppCore.DeviceListRequest.Waypoint2 latest = null;
			List<AppCore.DeviceListRequest.Waypoint2> devices = new List<AppCore.DeviceListRequest.Waypoint2>(deviceList.Devices.Count);
			// Devices in the cycle's identifier set are all listed. Of the others, only the one
			// with the latest LastUpdated is kept, and on a tie the earlier one wins. For example,
			// outside devices updated at times 1 and 3 plus one listed device give the listed
			// device followed by the time-3 one.
			foreach (AppCore.DeviceListRequest.Waypoint2 device in deviceList.Devices)
			{
				string id = device.DeviceId;
				if (!cycle.Identifiers.Contains(id))
				{
					if (latest != null && !(device.LastUpdated > latest.LastUpdated))
					{
						continue;
					}
					latest = device;
				}
				else
				{
					devices.Add(device);
				}
			}
			if (latest != null)
			{
				devices.Add(latest);
			}
			foreach (AppCore.DeviceListRequest.Waypoint2 device in devices)
			{
				bool isCurrent = device.DeviceId == currentDevice;
				string label = DeviceProfile.FormatDisplayName(device.DeviceId);
				// The display name has one text replaced by a marker that differs for this machine
				// and for other devices, and this machine's item is highlighted.
				if (isCurrent)
				{
					label = label.Replace(StringTable.Lookup(44544), StringTable.Lookup(153042));
				}
				else
				{
					label = label.Replace(StringTable.Lookup(44544), StringTable.Lookup(166427));
				}
				menu.AddItem<string>(label, menu.ForwardImgPath, device.DeviceId, new Action<lorriRo.Coordinate, Point, string>(OnDeviceSelected));
				if (isCurrent)
				{
					menu.HighlightLastItem();
				}
			}
			// The editable "this device" item is appended and highlighted when requested. Without
			// it and with no devices, the method reports an error and shows no menu.
			if (showThisDevice)
			{
				menu.AddItem(StringTable.Lookup(152611), menu.ForwardImgPath, new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(OnThisDeviceSelected));
				menu.HighlightLastItem();
			}
			else if (devices.Count == 0)
			{
				lorriRo.Log.Error(StringTable.Lookup(152637), new object[0]);
				lorriRo.iMessageBox.ShowModal((lorriRo.IForm)owner, StringTable.Lookup(152679), StringTable.Lookup(152734), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			menu.Show();
		}
		catch (Exception ex)
		{
			// Any failure while building the menu is logged and no menu is shown.
			lorriRo.Log.Error(StringTable.Lookup(152816), new object[] { ex });
		}
	}

	private static void OnThisDeviceSelected(lorriRo.Coordinate coordinate, Point location, object tag)
	{
		// This machine's own entry opens the editor in editable mode.
		ShowEditor(ownerForm, DeviceProfile.LoadMacAddress(), false);
	}

	private static void OnDeviceSelected(lorriRo.Coordinate coordinate, Point location, string deviceId)
	{
		// Another device's entry opens the editor in read-only mode for that id.
		ShowEditor(ownerForm, deviceId, true);
	}

	/// <summary>
	/// Opens a read-only editor for a known device without the menu, storing the owner first as the
	/// menu path does.
	/// </summary>
	public static void Open(FormBase owner, string deviceId)
	{
		ownerForm = owner;
		ShowEditor(ownerForm, deviceId, true);
	}

	/// <summary>
	/// Requests a canvas render and refreshes the form so the updated status label is drawn.
	/// </summary>
	private void RefreshStatus()
	{
		ContentCanvas.RequestRender(StringTable.Lookup(152794));
		Refresh();
	}
}
