using System;
using lorriRo;
using lorriRo.Controls;

/// <summary>
/// The app's service facade: AppServices.AppSettings (and Globals.AppSettings, the same object)
/// creates the map control and timers and opens the shared dialogs. Each member joins the
/// class that does the work (lorriRo.Application.Timer, AviationMapControl,
/// MessageBoxForm, InputPromptDialog, AircraftProfileForm, AviationMap).
/// </summary>
internal static class AppServices
{
	private static readonly AppSettingsFacade appSettings = new AppSettingsFacade();

	public static AppSettingsFacade AppSettings
	{
		get { return appSettings; }
	}

	/// <summary>
	/// Runs an action on the UI thread at the next tick (the reason goes to the tick queue's
	/// log). InvokeOnUiThread and Schedule are the callers' two names for it.
	/// </summary>
	public static void InvokeOnUiThread(string reason, Action action)
	{
		Platform.Instance.ExecuteOnNextTick(reason, action);
	}

	public static void Schedule(string reason, Action action)
	{
		InvokeOnUiThread(reason, action);
	}

	/// <summary>
	/// The user accepted the start-up disclaimer (LicenseDialog.DisclaimerAccepted); the start-up tasks
	/// wait for it.
	/// </summary>
	public static bool DisclaimerAccepted;

	/// <summary>
	/// Web access allowed: not disabled in this build and a network is up. Downloads and the
	/// server version check skip when it is false.
	/// </summary>
	public static bool IsWebAccessAllowed
	{
		get { return !Constants.IsWebDisabled && Globals.IsOnline; }
	}

	/// <summary>
	/// The services are up: the start-up has completed (AppState.IsReady).
	/// </summary>
	public static bool IsInitialized
	{
		get { return AppState.IsReady; }
	}

	/// <summary>
	/// The map's WPF control exists and is loaded, so the render thread may draw.
	/// </summary>
	public static bool IsGraphicsReady
	{
		get { return AppState.Map != null && AppState.Map.Presentation != null && AppState.Map.Presentation.IsLoaded; }
	}

	/// <summary>
	/// Whether the orientation last applied by the main-screen controller differs from the
	/// screen's, and the main window's form orientation.
	/// </summary>
	public static bool OrientationDiffers;
	public static bool IsFormInPortraitMode;

	/// <summary>
	/// How often the orientation hint was shown (the menu adds 99 to stop it).
	/// </summary>
	public static int orientationPromptCount;

	public static int OrientationPromptCount
	{
		get { return orientationPromptCount; }
		set { orientationPromptCount = value; }
	}

	/// <summary>
	/// Set when an instrument asks for the approach plates to be shown.
	/// </summary>
	public static bool PlatesRequested;
}

internal partial class AppSettingsFacade
{
	/// <summary>
	/// The main window, handed over once it is placed (MapOverlayManager.Initialize); the owner
	/// of the dialogs opened without one.
	/// </summary>
	public IForm Owner { get; private set; }

	public void SetOwner(IForm mainForm)
	{
		Owner = mainForm;
	}

	/// <summary>
	/// A named timer of the shared master timer (lorriRo.Application.Timer), created disabled:
	/// callers set Enabled.
	/// </summary>
	public ITimer CreateTimer(string name, int intervalMs, EventHandler tick)
	{
		ITimer timer = new lorriRo.Application.Timer(name, intervalMs, tick);
		lock (createdTimers)
			createdTimers.Add(timer);
		return timer;
	}

	private readonly System.Collections.Generic.List<ITimer> createdTimers = new System.Collections.Generic.List<ITimer>();

	/// <summary>
	/// Stops every timer made through this facade (at shutdown, before rendering stops).
	/// </summary>
	public void DisableAllTimers()
	{
		lock (createdTimers)
		{
			foreach (ITimer timer in createdTimers)
				timer.Enabled = false;
		}
	}

	/// <summary>
	/// The WPF control that presents the aviation map.
	/// </summary>
	public AviationMapControl CreateMapControl(AviationMap map)
	{
		return new AviationMapControl(map);
	}

	/// <summary>
	/// While starting, savers and layout work wait (AppState.IsLoading); cleared after the first
	/// paint.
	/// </summary>
	public void SetStartupMode(bool starting)
	{
		AppState.IsLoading = starting;
	}

	public bool IsPhone
	{
		get { return Constants.IsiPhone; }
	}

	/// <summary>
	/// Whether the screen takes touch input (a tablet device is present).
	/// </summary>
	public bool IsTouchDevice
	{
		get { return System.Windows.Input.Tablet.TabletDevices.Count > 0; }
	}

	public iDialogResult ShowModalMessageBox(IForm parent, string msg, string caption, iMessageBox.Buttons buttons, iMessageBox.Location loc)
	{
		return MessageBoxForm.ShowAt(parent ?? Owner, msg, caption, buttons, loc);
	}

	public iDialogResult ShowModalMessageBox(IForm parent, string msg, string caption, iMessageBox.Buttons buttons, iMessageBox.Location loc, string okText, string cancelText)
	{
		return MessageBoxForm.ShowDialogCore(parent ?? Owner, msg, caption, buttons, loc, okText, cancelText);
	}

	public void ShowMessageBox(IForm parent, string msg, string caption, iMessageBox.Buttons buttons)
	{
		MessageBoxForm.ShowModeless(parent ?? Owner, msg, caption, buttons);
	}

	public void ShowMessageBox(IForm parent, string msg, string caption, iMessageBox.Buttons buttons, iMessageBox.Location loc)
	{
		MessageBoxForm.ShowModelessAt(parent ?? Owner, msg, caption, buttons, loc);
	}

	/// <summary>
	/// Asks for a line of text (InputPromptDialog); null when cancelled.
	/// </summary>
	public string PromptForText(IForm parent, string title, string buttonText, string text)
	{
		return InputPromptDialog.ShowPromptDialogCore(parent ?? Owner, title, buttonText, text, false, false, 0, int.MaxValue, false);
	}

	public string PromptForText(IForm parent, string title, string buttonText, string text, bool allowEmpty, bool isMasked, int minChars, int maxChars, bool isMultiline)
	{
		return InputPromptDialog.ShowPromptDialogCore(parent ?? Owner, title, buttonText, text, allowEmpty, isMasked, minChars, maxChars, isMultiline);
	}

	/// <summary>
	/// The aircraft profile screen; createNew starts a new profile.
	/// </summary>
	public void ShowForm(IForm parent, bool createNew)
	{
		AircraftProfileForm.ShowProfileDialog(parent ?? Owner, createNew);
	}

	/// <summary>
	/// Brings a place into view on the map (centering it when asked even if it is visible).
	/// </summary>
	public void ShowOnMap(Coordinate location, object item, bool centerEvenIfInView)
	{
		if (AppState.Map != null)
			AppState.Map.ShowOnMap(location, centerEvenIfInView);
	}

	/// <summary>
	/// Centres the map on a traffic target (as ShowOnMap).
	/// </summary>
	public void CenterOnTraffic(Coordinate location, object report, bool centerEvenIfInView)
	{
		ShowOnMap(location, report, centerEvenIfInView);
	}

	/// <summary>
	/// Asks for a text (the licence hex input); null when cancelled.
	/// </summary>
	public string ShowInputDialog(IForm parent, string title, string buttonText, string text)
	{
		return PromptForText(parent, title, buttonText, text);
	}

	/// <summary>
	/// Screen brightness in percent (Platform.Backlight, which keeps it within 20..100).
	/// </summary>
	public int Backlight
	{
		get { return Platform.Backlight.CurrentBrightness; }
		set { Platform.Backlight.CurrentBrightness = value; }
	}

	// ---- Screens opened through the facade (each is the form named) ----

	/// <summary>
	/// The weather briefing of the ADS-B receiver's data around a place (WeatherBriefingForm).
	/// </summary>
	public void ShowWeatherBriefing(IForm owner, lorriRo.Adsb.AdsbDevice device, Coordinate location)
	{
		WeatherBriefingForm.ShowWeatherDialog(owner ?? Owner, device, location);
	}

	/// <summary>
	/// The user waypoint list of a group (CustomLocationsForm), with a location selected and
	/// scrolled to when given.
	/// </summary>
	public void ShowCustomLocationsDialog(IForm owner, lorriRo.Data.CustomLocation selected, string groupName)
	{
		CustomLocationsForm form = new CustomLocationsForm(owner ?? Owner, groupName);
		form.PendingLocation = selected;
		form.Show();
	}

	/// <summary>
	/// Text prompts under the callers' other names (plan name, group name, a numeric value).
	/// </summary>
	public string GetNameOrInput(IForm owner, string title, string buttonText, string text)
	{
		return PromptForText(owner, title, buttonText, text);
	}

	public string PromptForValue(IForm owner, string title, string buttonText, string text)
	{
		return PromptForText(owner, title, buttonText, text);
	}

	/// <summary>
	/// Settings of one NMEA output port (NmeaOutputDialog).
	/// </summary>
	public FormBase CreateNmeaPortSettingsForm(IForm owner, lorriRo.SerialDevices.NmeaOutputPortSettings settings)
	{
		return new NmeaOutputDialog(owner ?? Owner, settings);
	}

	/// <summary>
	/// The emergency artificial horizon window the gauge opens (EmergencyHorizonForm).
	/// </summary>
	public lorriRo.Forms.IEmergencyArtificialHorizonForm CreateArtificialHorizonForm()
	{
		return new EmergencyHorizonForm();
	}

	/// <summary>
	/// The obstructions around a place (ObstructionDialog).
	/// </summary>
	public void ShowObstructionDetails(IForm owner, Coordinate location)
	{
		ObstructionDialog.ShowForCoordinate(owner ?? Owner, location);
	}

	/// <summary>
	/// Status of the connected ADS-B receiver (AdsbStatusForm).
	/// </summary>
	public void ShowConnectedDevicesDialog(IForm owner)
	{
		new AdsbStatusForm(owner ?? Owner).Show();
	}

	/// <summary>
	/// The transponder (squawk, ident, mode) panel of an ADS-B transceiver (AdsbTransponderForm).
	/// </summary>
	public void ShowTransceiverControlPanel(IForm owner)
	{
		new AdsbTransponderForm(owner ?? Owner).Show();
	}

	/// <summary>
	/// The ADS-B receiver setup (AdsbSetupForm).
	/// </summary>
	public void ShowSetupDialog(IForm owner)
	{
		new AdsbSetupForm(owner ?? Owner).ShowDialog();
	}

	/// <summary>
	/// The instrument settings, opened on one instrument when given (InstrumentEditorForm).
	/// OpenInstrumentSettings is the callers' other name for it.
	/// </summary>
	public void ShowInstrumentSettingsDialog(lorriRo.MapControls.InstrumentType? instrument)
	{
		new InstrumentEditorForm(instrument).ShowDialog();
	}

	public void OpenInstrumentSettings(lorriRo.MapControls.InstrumentType? instrument)
	{
		ShowInstrumentSettingsDialog(instrument);
	}

	/// <summary>
	/// The GPS position and status window (GpsStatusForm's single instance).
	/// </summary>
	public GpsStatusForm GetPositionForm(IForm owner)
	{
		return GpsStatusForm.GetInstance(owner ?? Owner);
	}

	// ---- State and window housekeeping ----

	/// <summary>
	/// The app is shutting down (the main-screen controller's flag, set by the platform).
	/// </summary>
	public bool IsExiting
	{
		get { return AppState.MapEventRouter != null && AppState.MapEventRouter.IsShuttingDown; }
	}

	/// <summary>
	/// A modal dialog is showing (FormBase's current modal form).
	/// </summary>
	public bool IsDialogOpen
	{
		get { return FormBase.ModalForm != null; }
	}

	/// <summary>
	/// A popup menu is showing or being shown.
	/// </summary>
	public bool IsMenuOpen
	{
		get { return lorriRo.Application.PopupMenu.IsShowing; }
	}

	public void ClosePopups()
	{
		lorriRo.Application.PopupMenu.CloseActiveInstance();
	}

	/// <summary>
	/// Closes every open panel and dialog except the main window.
	/// </summary>
	public void CloseAllPanels()
	{
		FormBase.CloseAllForms();
	}

	/// <summary>
	/// Closes the map's info panel (AirportMapLayer) once it has opened another view.
	/// </summary>
	public void Close()
	{
		AirportMapLayer.RequestClose();
	}

	/// <summary>
	/// Redraws the map; Refresh, Redraw and RefreshMap are the callers' names.
	/// </summary>
	public void Refresh()
	{
		if (AppState.Map != null)
			AppState.Map.RefreshPresentation("AppSettings.Refresh");
	}

	public void Redraw()
	{
		Refresh();
	}

	public void RefreshMap()
	{
		Refresh();
	}

	/// <summary>
	/// Opens the map's info panel on a place and what lies there (AirportMapLayer.ShowPanel);
	/// highlightOnRoute marks the route line it was picked from. GoTo and ShowLocation are
	/// the callers' names for it.
	/// </summary>
	public void ShowLocation(Coordinate location, object item, bool highlightOnRoute)
	{
		AirportMapLayer.ShowPanel(location, item, highlightOnRoute, true);
	}

	public void GoTo(Coordinate location, object item, bool highlightOnRoute)
	{
		ShowLocation(location, item, highlightOnRoute);
	}

	/// <summary>
	/// The map's info panel (AirportMapLayer) is open: taps then go to the panel's session
	/// instead of opening the context menu.
	/// </summary>
	public bool IsRunning
	{
		get { return AirportMapLayer.ActiveInstance != null && AirportMapLayer.ActiveInstance.Visible; }
	}

	/// <summary>
	/// Ends the info panel's session (closes the panel).
	/// </summary>
	public void EndSession()
	{
		AirportMapLayer.RequestClose();
	}

	/// <summary>
	/// Starts the GPS emulator (demo flight) at the last known position, unless it runs already.
	/// StartSimulation is the simulation control's name for it.
	/// </summary>
	public void EnterDemoMode()
	{
		if (!GPS.Instance.IsDemoModeEnabled)
			GPS.Instance.BeginDemoMode(AppState.StateStore.CurrentLocation);
	}

	public void StartSimulation()
	{
		EnterDemoMode();
	}

	/// <summary>
	/// The alert list window (AlertForm) is showing.
	/// </summary>
	public bool IsAlertListOpen
	{
		get { return AlertForm.Instance != null && AlertForm.Instance.Visible; }
	}

	/// <summary>
	/// The alert list window, when one exists (alerts repaint it when they change).
	/// </summary>
	public AlertForm AlertView
	{
		get { return AlertForm.Instance; }
	}

	/// <summary>
	/// The airport view's wait for a fresh map render: set to the next render count when it
	/// moves the map; its layer draws again once the map has rendered that far, then resets it
	/// to 0.
	/// </summary>
	public int RedrawRenderCount { get; set; }

	/// <summary>
	/// Opens the data and chart download catalog (ComponentCatalog): when data is missing or
	/// an update is due, and again after a download setting changed.
	/// </summary>
	public void ShowDownloadCatalog()
	{
		ComponentCatalog.Create(Owner).Show();
	}

	/// <summary>
	/// The form now in front (FormBase.ActiveForm); the background data and radar updates skip
	/// while a form of the kind named by their lookup is in front. BaseImage is the radar's name
	/// for it.
	/// </summary>
	public FormBase ActiveForm
	{
		get { return FormBase.ActiveForm as FormBase; }
	}

	public FormBase BaseImage
	{
		get { return ActiveForm; }
	}
}
