using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Data;

// More of the service facade: the display options the map layers read, the map's
// touch and panel state, and the screens the callers open by name. Each member names the
// code it joins; the option flags are the facade's own state (nothing else in the program
// stores them).
internal partial class AppSettingsFacade
{
	// ---- Display options read by the map layers (default: off) ----

	public bool HideRangeRings { get; set; }
	public bool OpaqueRoutes { get; set; }
	public bool SuaOutlinesOnly { get; set; }
	public bool UseSmallLabels { get; set; }
	public bool HideAlternateRoutes { get; set; }
	public bool ShowAirplaneOnly { get; set; }
	public bool ZoomAboutScreenCenter { get; set; }
	public bool CompassAlwaysVisible { get; set; }
	public bool FindFromMapCenter { get; set; }
	public bool TrafficFocusEnabled { get; set; }
	public bool SyncTempPlan { get; set; }
	public bool PreservePlateView { get; set; }
	public bool LockMapInteraction { get; set; }
	public bool DisableApproachLoading { get; set; }
	public bool KeepChartTypeForNewAirport { get; set; }
	public bool AlwaysShowChartMenu { get; set; }
	public bool SuppressApproachSuggestion { get; set; }
	public bool UseSelectedAirport { get; set; }
	public bool PanToInternational { get; set; }
	public bool CenterMapOnChartAirport { get; set; }
	public bool OnlyAnalyzeWindsForActivePlan { get; set; }
	public bool SuppressAutoCenter { get; set; }
	public bool ShowBottomToolbar { get; set; }
	public bool IsButtonBarHidden { get; set; }
	public bool IsDestinationLocked { get; set; }
	public bool IsProcedureEditMode { get; set; }
	public bool IsTowerViewLoaded { get; set; }

	/// <summary>
	/// The weather layer on the map (the user setting ShowWeatherOnMap).
	/// </summary>
	public bool ShowWeatherOverlay
	{
		get { return AppState.AppSettings.ShowWeatherOnMap; }
		set { AppState.AppSettings.ShowWeatherOnMap = value; }
	}

	/// <summary>
	/// Turns a named on/off option of the route panel over (the key's flag in toggledSettings).
	/// </summary>
	public void ToggleSetting(string key)
	{
		bool on;
		toggledSettings.TryGetValue(key, out on);
		toggledSettings[key] = !on;
		Refresh();
	}

	public bool IsSettingOn(string key)
	{
		bool on;
		return toggledSettings.TryGetValue(key, out on) && on;
	}

	private readonly Dictionary<string, bool> toggledSettings = new Dictionary<string, bool>();

	// ---- Touch, click and panel state of the map ----

	public bool IsTouchHeld { get; private set; }
	public bool IsMouseHeld { get; private set; }
	public bool IsTouchEnded { get; private set; }
	public bool IsClickEnded { get; private set; }

	public void SetTouchHold(bool held)
	{
		IsTouchHeld = held;
	}

	public void SetMouseHold(bool held)
	{
		IsMouseHeld = held;
	}

	public void CancelTouchHold()
	{
		IsTouchHeld = false;
		IsMouseHeld = false;
	}

	public void SetTouchEnded(bool ended)
	{
		IsTouchEnded = ended;
	}

	public void SetClickEnded(bool ended)
	{
		IsClickEnded = ended;
	}

	/// <summary>
	/// A tool waits for the next map click (the EFIS drag checks it and cancels it).
	/// </summary>
	public bool IsAwaitingClick { get; set; }

	public void CancelAwaitingClick()
	{
		IsAwaitingClick = false;
	}

	/// <summary>
	/// Opens the info panel on a place (AirportMapLayer.ShowPanel); the last flag is unused by
	/// the panel. OnButtonSelected is the instruments' name for it.
	/// </summary>
	public void ShowInfoPanel(Coordinate location, object item, bool highlightOnRoute, bool canAddToFlightPlan, bool unused)
	{
		AirportMapLayer.ShowPanel(location, item, highlightOnRoute, canAddToFlightPlan);
	}

	public void OnButtonSelected(Coordinate location, object item, bool highlightOnRoute, bool canAddToFlightPlan)
	{
		AirportMapLayer.ShowPanel(location, item, highlightOnRoute, canAddToFlightPlan);
	}

	/// <summary>
	/// Map updates pause while the info panel is open or a pinch runs, and go on after.
	/// </summary>
	public bool UpdatesEnabled { get; private set; } = true;

	public void SetUpdatesEnabled(bool enabled)
	{
		UpdatesEnabled = enabled;
		if (AppState.Map != null)
			AppState.Map.FreezeMap = !enabled;
	}

	/// <summary>
	/// The on-map buttons show (off while a pinch runs with no info panel open).
	/// </summary>
	public bool MapButtonsEnabled { get; private set; } = true;

	public void SetMapButtonsEnabled(bool enabled)
	{
		MapButtonsEnabled = enabled;
		if (AppState.MapEventRouter != null)
			AppState.MapEventRouter.LayoutControls();
	}

	/// <summary>
	/// The controller's layout tick: lays the on-map controls out again.
	/// </summary>
	public void RefreshMapLayout()
	{
		if (AppState.MapEventRouter != null)
			AppState.MapEventRouter.LayoutControls();
	}

	/// <summary>
	/// Before the first render: the start-up is over, so savers and layout work may go on.
	/// </summary>
	public void EndStartupMode()
	{
		SetStartupMode(false);
	}

	/// <summary>
	/// Set false when the controller builds the map controls (the controls are not laid out yet).
	/// </summary>
	public bool AreControlsLaidOut { get; set; }

	/// <summary>
	/// Stores the display orientation the user chose (DisplayState.DeviceOrientation).
	/// </summary>
	public void SaveDisplayOrientation(DisplayOrientationMode mode)
	{
		AppState.DisplayState.DeviceOrientation = mode;
		AppState.DisplayState.Save();
	}

	// ---- The map hidden behind a full-screen view ----

	public bool IsMapHidden { get; private set; }

	public void HideMap()
	{
		IsMapHidden = true;
	}

	public void ShowMap()
	{
		IsMapHidden = false;
		Refresh();
	}

	// ---- Opacity of a layer (OpacityForm) ----

	/// <summary>
	/// Opens the opacity slider for a layer.
	/// </summary>
	public void ConfigureOverlayLayer(IHasOpacity layer)
	{
		OpacityForm.ShowFor(layer);
	}

	/// <summary>
	/// The slider for a bitmap overlay of the map (the transparent airspace overlay).
	/// </summary>
	public void ConfigureOverlayLayer(ImageLayerManager.ImageLayer layer)
	{
		OpacityForm.ShowFor(new ImageLayerOpacity(layer));
	}

	/// <summary>
	/// A bitmap overlay's alpha (0..256) as the slider's opacity; kept as the overlay opacity
	/// setting (MapAirspaceOpacity256) when the slider closes.
	/// </summary>
	private class ImageLayerOpacity : IHasOpacity
	{
		private readonly ImageLayerManager.ImageLayer layer;

		public ImageLayerOpacity(ImageLayerManager.ImageLayer layer)
		{
			this.layer = layer;
		}

		public int Opacity { get { return layer.AlphaFactor; } }
		public int MinOpacity { get { return 0; } }
		public int MaxOpacity { get { return 256; } }
		public bool IsActive { get { return layer != null && layer.Visible; } }
		public bool CanInvertColors { get { return false; } }
		public bool AreColorsInverted { get { return false; } }

		public void SetOpacity(int opacity)
		{
			layer.AlphaFactor = opacity;
			AppServices.AppSettings.Refresh();
		}

		public void InvertColors()
		{
			throw new NotSupportedException("A bitmap overlay has no inverted colours (CanInvertColors is false).");
		}

		public string GetCaption()
		{
			return layer.Name;
		}

		public void OnOpacityFormClosed()
		{
			AppState.AppSettings.MapAirspaceOpacity256 = layer.AlphaFactor;
			AppState.AppSettings.Save();
		}
	}

	/// <summary>
	/// The layer went away: its opacity slider closes.
	/// </summary>
	public void CloseOpacitySlider(IHasOpacity layer)
	{
		OpacityForm.CloseForTarget(layer);
	}

	/// <summary>
	/// The opacity slider is open.
	/// </summary>
	public bool IsOpacitySliderOpen
	{
		get { return OpacityForm.Current != null; }
	}

	// ---- Charts and plates ----

	/// <summary>
	/// A chart shown beside the map (split view) rather than over it.
	/// </summary>
	public bool IsSplitView { get; private set; }

	/// <summary>
	/// Shows a chart on the map (Charts.Controller.SetMapModeToChart); without one, the chart
	/// choices of the airport (GeorefPlateLayer.ShowActiveChartOptions). LoadAirportPlate
	/// is the callers' other name for it.
	/// </summary>
	public void ShowChart(Airport.Header airport, lorriRo.Charts.Type chartType, lorriRo.Charts.FileSet chart, bool autoLoad, bool allowFullscreen)
	{
		if (chart != null)
		{
			lorriRo.Charts.Controller.SetMapModeToChart(chart, allowFullscreen);
			IsChartBrowserVisible = false;
		}
		else
		{
			lorriRo.Charts.GeorefPlateLayer.ShowActiveChartOptions(Point.Empty, airport, true, autoLoad);
			IsChartBrowserVisible = true;
		}
	}

	public void LoadAirportPlate(Airport.Header airport, Waypoint airportWaypoint, lorriRo.Charts.Type chartType, lorriRo.Charts.FileSet chart, bool autoLoad, bool allowFullscreen)
	{
		ShowChart(airport, chartType, chart, autoLoad, allowFullscreen);
	}

	/// <summary>
	/// The chart beside the map (split view).
	/// </summary>
	public void ShowChartAsSplit(Airport.Header airport, lorriRo.Charts.Type chartType, lorriRo.Charts.FileSet chart, bool autoLoad, bool allowFullscreen)
	{
		IsSplitView = true;
		ShowChart(airport, chartType, chart, autoLoad, allowFullscreen);
		if (AppState.MapEventRouter != null)
			AppState.MapEventRouter.LayoutControls();
	}

	/// <summary>
	/// Leaves the split view.
	/// </summary>
	public void LeaveSplitView()
	{
		IsSplitView = false;
		if (AppState.MapEventRouter != null)
			AppState.MapEventRouter.LayoutControls();
	}

	/// <summary>
	/// The chart layer was hidden: the split and chart choices close (CloseChartView), and the
	/// layout follows (RefreshMapLayout).
	/// </summary>
	public void CloseChartView(bool returnToMap)
	{
		CloseChartBrowser(returnToMap);
		if (returnToMap && IsSplitView)
			LeaveSplitView();
	}

	/// <summary>
	/// The chart choices are showing.
	/// </summary>
	public bool IsChartBrowserVisible { get; private set; }

	public void CloseChartBrowser(bool restoreMap)
	{
		IsChartBrowserVisible = false;
		ClosePopups();
		if (restoreMap)
			Refresh();
	}

	public void ResetChartBrowser()
	{
		CloseChartBrowser(false);
	}

	/// <summary>
	/// The approach plates of an airport (the plate choices, procedures first).
	/// </summary>
	public void ShowAirportPlates(Airport.Header airport)
	{
		ShowChart(airport, lorriRo.Charts.Type.Approach, null, false, true);
	}

	/// <summary>
	/// The airport diagram (the diagram choices of the airport).
	/// </summary>
	public void ShowAirportImage(Airport.Header airport)
	{
		ShowChart(airport, lorriRo.Charts.Type.Diagram, null, false, true);
	}

	/// <summary>
	/// A chart was put on the map: the chart choices close.
	/// </summary>
	public void NotifyChartShown()
	{
		IsChartBrowserVisible = false;
	}

	/// <summary>
	/// Ends the commands pending on the map (the measure tool and popup menus) before a chart
	/// replaces the map.
	/// </summary>
	public void CancelCommands()
	{
		CancelAwaitingClick();
		ClosePopups();
	}

	// ---- Places: info panel, custom locations, weather ----

	/// <summary>
	/// The info panel of an airport (AirportMapLayer.ShowPanel on its place). OpenAirport
	/// and OpenAirportDetails are the callers' names.
	/// </summary>
	public void OpenAirportInfo(Airport.Header airport)
	{
		AirportMapLayer.ShowPanel(airport.Location, airport, false, true);
	}

	public void OpenAirport(Airport.Header airport, bool centerMap)
	{
		if (centerMap)
			ShowOnMap(airport.Location, airport, false);
		OpenAirportInfo(airport);
	}

	public void OpenAirportDetails(Airport.Header airport, bool highlightOnRoute, bool canAddToFlightPlan)
	{
		AirportMapLayer.ShowPanel(airport.Location, airport, highlightOnRoute, canAddToFlightPlan);
	}

	/// <summary>
	/// Centres the map on a place (ShowOnMap); ShowLocationPulse also marks it.
	/// </summary>
	public void ShowLocationPulse(Coordinate location, object marker, bool highlightOnRoute, bool centerMap, bool centerEvenIfInView)
	{
		if (centerMap)
			ShowOnMap(location, marker, centerEvenIfInView);
		Refresh();
	}

	/// <summary>
	/// The editor of a user waypoint (LocationEditor): an existing one, or a new one at the
	/// place in the group named (the last edited group when none).
	/// </summary>
	public void ShowCustomLocationEditor(IForm owner, Coordinate location, object existing, string groupName, bool isNew)
	{
		CustomLocation existingLocation = existing as CustomLocation;
		CustomLocation.Group group = CustomLocation.Controller.Instance.GetOrCreateGroup(
			string.IsNullOrEmpty(groupName) ? CustomLocation.Group.LastEditedGroupName : groupName);
		LocationEditor editor = new LocationEditor(owner ?? Owner, group, existingLocation);
		if (existingLocation == null && location.IsValid)
			editor.ApplyCoordinate(location);
		editor.Show();
	}

	/// <summary>
	/// Asks for a place as "latitude, longitude" in degrees; Coordinate.Null when cancelled or
	/// not readable.
	/// </summary>
	public Coordinate EditLocation(IForm owner, Coordinate start)
	{
		string text = PromptForText(owner, StringTable.Lookup(194763), null, start.IsValid ? start.Latitude.Degrees + ", " + start.Longitude.Degrees : "");
		if (string.IsNullOrEmpty(text))
			return Coordinate.Null;
		string[] parts = text.Split(',');
		double latitude, longitude;
		if (parts.Length != 2
			|| !double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out latitude)
			|| !double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out longitude)
			|| Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
			return Coordinate.Null;
		return Coordinate.FromDegrees(latitude, longitude);
	}

	// ---- Demo flight ----

	public void SetDemoMode(IForm owner)
	{
		EnterDemoMode();
	}

	// ---- ADS-B ----

	/// <summary>
	/// The settings of the ADS-B receiver (AdsbSettingsForm).
	/// </summary>
	public void ShowAdsbSettingsForm(IForm owner)
	{
		new AdsbSettingsForm(owner ?? Owner).Show();
	}

	/// <summary>
	/// An answer of the status instrument's squawk menu: the transponder panel opens to carry
	/// it out.
	/// </summary>
	public void HandleSquawkMenuCommand(string command)
	{
		Log.Info("HandleSquawkMenuCommand {0}", command);
		ShowTransceiverControlPanel(Owner);
	}

	// ---- Open screens tracked by the facade ----

	/// <summary>
	/// The open modal dialog (FormBase's current one), which blocks presses on other forms;
	/// CloseOpenDialog closes it.
	/// </summary>
	public IForm OpenDialog
	{
		get { return FormBase.ModalForm; }
	}

	public void CloseOpenDialog()
	{
		IForm dialog = OpenDialog;
		if (dialog != null)
			dialog.Close();
	}

	/// <summary>
	/// The open trip report and PDF views (set by whoever opens them).
	/// </summary>
	public FormBase TripReportForm { get; set; }
	public FormBase PdfForm { get; set; }

	public void CloseTripReport()
	{
		FormBase form = TripReportForm;
		TripReportForm = null;
		if (form != null)
			form.Close();
	}

	/// <summary>
	/// Another program (the PDF viewer) takes the screen: popups close and the map pauses.
	/// </summary>
	public bool IsExternalAppActive { get; private set; }

	public void SetExternalAppActive(bool active)
	{
		IsExternalAppActive = active;
		SetUpdatesEnabled(!active);
	}

	// ---- Settings file ----

	/// <summary>
	/// Reads the user settings again from their file (after another device synced them): the
	/// loaded object is set up as at start (OnConstructed) and replaces the one in use, whose
	/// font-size save hook is dropped.
	/// </summary>
	public void Reload()
	{
		lorriRo.Application.Settings previous = AppState.AppSettings;
		lorriRo.Application.Settings loaded = lorriRo.Application.Settings.Load();
		if (previous != null)
			FontSizes.SizeChanged -= previous.Save;
		loaded.OnConstructed();
		AppState.AppSettings = loaded;
		ApplySettingsToMap();
	}

	/// <summary>
	/// At the end of the start-up (the settings were loaded by MapOverlayManager.Initialize):
	/// the map's layers take them, and once the map has painted the disclaimer is put to the
	/// user; its acceptance runs the controller's first tick (the trial check, the start-up tasks).
	/// </summary>
	public void LoadStartupSettings()
	{
		ApplySettingsToMap();
		AppState.Map.ExecuteAfterNextPaint(() => LicenseDialog.ShowDisclaimer(false));
	}

	/// <summary>
	/// Writes the user settings.
	/// </summary>
	public void Save()
	{
		AppState.AppSettings.Save();
	}

	/// <summary>
	/// Settings changed: the layers take them and the map redraws.
	/// </summary>
	void ApplySettingsToMap()
	{
		if (AppState.MapEventRouter != null)
			AppState.MapEventRouter.ApplySettingsToLayers();
		Refresh();
	}

	/// <summary>
	/// The map's navigation button (btnNav, MapOverlayManager.ProcessMapAction, which updates the
	/// overlays after it): the route panel (RoutePanel) with the active plan's route.
	/// </summary>
	public void ShowRoutePanel()
	{
		RoutePanel.Create(Owner).ShowAndGetResult();
	}

	/// <summary>
	/// The fuel unit changed: the layers and the map follow (as ApplySettingsToMap).
	/// </summary>
	public void OnFuelUnitChanged(IForm owner, bool reopenMenu)
	{
		ApplySettingsToMap();
	}

	// ---- Data and chart downloads ----

	public bool IsDownloadInProgress
	{
		get { return AppState.MapEventRouter != null && AppState.MapEventRouter.IsBackgroundUpdateRunning; }
	}

	public bool IsSyncInProgress
	{
		get { return AppCore.IsSyncRunning; }
	}

	/// <summary>
	/// A shared data transfer from another device arrived: the user files are synced.
	/// </summary>
	public bool IsDeviceSyncEnabled
	{
		get { return !AppState.AppSettings.IsDeviceSyncingDisabled && AppCore.IsSignedIn(); }
	}

	public void SyncSharedData()
	{
		StartSync("DataSharing");
	}

	// ---- Map and panels ----

	/// <summary>
	/// The index of the panel the airport view shows (0: none).
	/// </summary>
	public int ActivePanel { get; set; }

	public bool IsPanelEnabled { get; private set; }

	public void SetPanelEnabled(bool enabled)
	{
		IsPanelEnabled = enabled;
		if (AppState.MapEventRouter != null)
			AppState.MapEventRouter.LayoutControls();
	}

	/// <summary>
	/// The map shows a georeferenced view (not a plate on its own).
	/// </summary>
	public bool IsAviationMapMode
	{
		get { return AppState.Map != null && AppState.Map.MapModeType != AviationMap.ModeType.NonGeorefPlates; }
	}

	/// <summary>
	/// The instruments are being edited on the map.
	/// </summary>
	public bool IsEditingMap
	{
		get { return AppState.IsInstrumentConfigMode; }
	}

	/// <summary>
	/// The pinned-plates window shows over the map.
	/// </summary>
	public bool IsMapFormModelessDialogShowing
	{
		get { return PinnedPlatesForm.Current != null && PinnedPlatesForm.Current.Visible; }
	}

	/// <summary>
	/// The route, a selection or a place on the map is about to change: the info panel and
	/// popups close.
	/// </summary>
	public void PrepareRouteChange()
	{
		ClosePopups();
		EndSession();
	}

	public void ClearTrafficFocus()
	{
		TrafficFocusEnabled = false;
		Refresh();
	}

	/// <summary>
	/// Brings a place into view (ShowOnMap); the label goes to the log.
	/// </summary>
	public void SelectLocation(Coordinate location, string label, bool centerEvenIfInView)
	{
		Log.Info("SelectLocation {0} {1}", location, label);
		ShowOnMap(location, null, centerEvenIfInView);
	}

	/// <summary>
	/// Brings the target waypoint into view; ZoomToFlightPlan the whole plan's waypoints.
	/// </summary>
	public void ZoomToAppropriateScaleFor(bool centerEvenIfInView, Waypoint waypoint)
	{
		if (waypoint != null)
			ShowOnMap(waypoint.Location, waypoint, centerEvenIfInView);
	}

	public void ZoomToFlightPlan(bool centerEvenIfInView)
	{
		FlightPlan plan = AppState.ActiveFlightPlan;
		if (plan != null && plan.CurrentTargetWaypoint != null)
			ShowOnMap(plan.CurrentTargetWaypoint.Location, plan.CurrentTargetWaypoint, centerEvenIfInView);
	}

	/// <summary>
	/// Stops (or lets run again) the facade's timers while another program runs.
	/// </summary>
	public void DisableNL13Timers(bool disable)
	{
		lock (createdTimers)
		{
			foreach (ITimer timer in createdTimers)
				timer.Enabled = !disable;
		}
	}

	/// <summary>
	/// The instrument options are loaded before the instrument editor uses them.
	/// </summary>
	public void EnsureLoaded()
	{
		if (AppState.InstrumentOptions == null)
			AppState.InstrumentOptions = lorriRo.MapControls.InstrumentSettings.Load();
	}

	/// <summary>
	/// Starts a program or opens a document with the system (Platform.RunExternalProcess).
	/// </summary>
	public void Launch(string target)
	{
		Platform.Instance.RunExternalProcess(target, "");
	}

	/// <summary>
	/// Before the tracking checks: in flight, with "keep the aircraft centred" set, the map
	/// follows the aircraft again.
	/// </summary>
	public void CheckTrackingState()
	{
		if (AppState.Map != null && AppState.AppSettings.KeepAircraftCenteredInFlight
			&& AppState.AircraftStatus.FlightPhase > FlightPhase.OnGround)
			AppState.Map.TrackingAirplane = true;
	}

	/// <summary>
	/// The info panel on an airport after the map moved there; the tab key goes to the log
	/// (the panel keeps its own last tab).
	/// </summary>
	public void OpenAirportPlatePanelForId(Coordinate location, string tabKey, bool highlightOnRoute)
	{
		Log.Info("OpenAirportPlatePanelForId {0} {1}", location, tabKey);
		AirportMapLayer.ShowPanel(location, null, highlightOnRoute, true);
	}

	/// <summary>
	/// The procedure charts of the plan's airports (the chart choices).
	/// </summary>
	public void ShowProcedures()
	{
		lorriRo.Charts.GeorefPlateLayer.ShowActiveChartOptions(Point.Empty, true);
	}

	/// <summary>
	/// A window that covers the map opened: it goes to the log with the open-form count.
	/// </summary>
	public void TrackFormOpened()
	{
		OpenedFormCount++;
		Log.Info("Form opened ({0})", OpenedFormCount);
	}

	public int OpenedFormCount { get; private set; }

	/// <summary>
	/// The database is damaged and the user agreed: the app restarts, which rebuilds it.
	/// </summary>
	public void RepairDatabase()
	{
		Log.Warn("RepairDatabase: restarting", null);
		Platform.Instance.RestartApplication();
	}

	/// <summary>
	/// The nearby search list around a place (AirportDisplay), which calls back with the
	/// chosen result.
	/// </summary>
	public AirportDisplay CreateNearbySearchForm(IForm owner, Coordinate center, Action<IAirportView, iDialogResult> onCompleted, bool useSearch, lorriRo.NavDB.GeoSearchable.ResultsList results)
	{
		return AirportDisplay.Create(owner ?? Owner, center, onCompleted, useSearch, results);
	}

	/// <summary>
	/// The vertical profile window (VerticalProfileForm), which its instrument opens and closes.
	/// </summary>
	public void ShowVerticalProfileForm(IForm owner)
	{
		VerticalProfileForm.Create(owner ?? Owner);
	}

	/// <summary>
	/// The alert list window (AlertForm), which the map's alert bell (the button whose icon
	/// MapOverlayManager.UpdateAlertIndicator sets) opens and closes; OpenAlertForms lists it while
	/// it shows.
	/// </summary>
	public List<AlertForm> OpenAlertForms
	{
		get
		{
			List<AlertForm> open = new List<AlertForm>();
			if (AlertForm.Instance != null && AlertForm.Instance.Visible)
				open.Add(AlertForm.Instance);
			return open;
		}
	}

	public void ShowAlertForm(bool expand)
	{
		AlertForm.ShowAlertWindow(expand);
	}

	/// <summary>
	/// A download's progress window while one shows (set by whoever opens it).
	/// </summary>
	public FormBase ProgressWindow { get; set; }

	/// <summary>
	/// The transceiver's settings, offered only with a SkyGuard transceiver (the transponder
	/// panel).
	/// </summary>
	public void ShowSettings(string reason)
	{
		Log.Info("ShowSettings {0}", reason);
		ShowTransceiverControlPanel(Owner);
	}

	/// <summary>
	/// The airport's information on the map (the info panel); ShowOnMap when the panel is now
	/// showing, Closed when it did not open.
	/// </summary>
	public lorriRo.Forms.AirportInfoDisplayResult ShowAirportInfo(Airport.Header airport)
	{
		OpenAirportInfo(airport);
		return (AirportMapLayer.ActiveInstance != null && AirportMapLayer.ActiveInstance.Visible)
			? lorriRo.Forms.AirportInfoDisplayResult.ShowOnMap
			: lorriRo.Forms.AirportInfoDisplayResult.Closed;
	}

	/// <summary>
	/// The altitudes along the route: the route altitude panel (RouteForm), opened from the map
	/// over the aircraft's position unless it shows already. It edits the route's selected
	/// waypoint, and seeds a first altitude when the route has none.
	/// </summary>
	public void ShowAltitudeSettings(bool modal)
	{
		if (RouteForm.Instance == null || !RouteForm.Instance.Visible)
			RouteForm.Open(Owner, true, AppState.AircraftStatus.Location);
	}

	public void ShowAltitudeEditor(bool modal, Waypoint waypoint)
	{
		ShowAltitudeSettings(modal);
	}

	/// <summary>
	/// The main menu's data item (its label is the download catalog's button): the download
	/// catalog (ShowDownloadCatalog); the panel name goes to the log.
	/// </summary>
	public void ShowNamedPanel(string name)
	{
		Log.Info("ShowNamedPanel {0}", name);
		ShowDownloadCatalog();
	}
}
