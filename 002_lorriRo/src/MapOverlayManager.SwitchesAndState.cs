using System;
using lorriRo;
using lorriRo.MapControls;

/// <summary>
/// More members of the main-screen controller that its callers use:
/// the switches the callers read through AppState.MapEventRouter, the sketch input handler, the
/// on-map pointer, and the data-update state of the download catalog.
/// </summary>
internal partial class MapOverlayManager
{
	// ---- Switches (AppState.MapEventRouter is this controller) ----

	/// <summary>
	/// The app is in the background (paused) or its window minimised: the map skips rendering.
	/// </summary>
	public bool IsPaused { get; set; }
	public bool IsMinimized { get; set; }
	public bool IsSuspended
	{
		get { return IsPaused || IsMinimized; }
	}

	public void Resume()
	{
		IsPaused = false;
		Refresh();
	}

	/// <summary>
	/// Debug switches: no vertical-profile rendering, slower serial reads, no device search.
	/// </summary>
	public bool DebugNoRender { get; set; }
	public bool DelaySerialRead { get; set; }
	public bool DisableDeviceDetection { get; set; }

	/// <summary>
	/// Chart layers switched on by the user: enroute high charts and plates.
	/// </summary>
	public bool? EnrHighEnabled { get; set; }
	public bool? PlatesEnabled { get; set; }

	/// <summary>
	/// The warning shown before a plate is first loaded; switched off once the user has seen it
	/// (Save keeps the settings).
	/// </summary>
	public bool ShowWarnBeforeLoadPlate { get; set; } = true;

	public void Save()
	{
		AppState.AppSettings.Save();
	}

	/// <summary>
	/// A top bar (status bar) takes the top of the screen on phones.
	/// </summary>
	public bool HasTopBar
	{
		get { return Constants.IsiPhone; }
	}

	/// <summary>
	/// The 3D view's first content update is running; the OpenGL icons must be rebuilt.
	/// </summary>
	public bool IsFirstContentUpdate { get; set; }
	public bool IsOpenGLIconsDirty { get; set; }

	/// <summary>
	/// When the next software-update check may run.
	/// </summary>
	public Time NextUpdateCheck { get; set; }

	/// <summary>
	/// The device's version string sent with web requests (AccountApi's path, the time server's
	/// query).
	/// </summary>
	public string GetVersionString()
	{
		return LatestSoftwareVersion.ToString();
	}

	public string ServerQueryString()
	{
		return "v=" + GetVersionString();
	}

	/// <summary>
	/// Web and device traffic are held back (the app is leaving or in the background).
	/// </summary>
	public bool IsTrafficHeld
	{
		get { return IsShuttingDown || IsPaused; }
	}

	/// <summary>
	/// The catalog's first-opening hint is still due (cleared once shown).
	/// </summary>
	public bool IsCatalogHintDue { get; set; } = true;

	/// <summary>
	/// The map's zoom-to-fit is pending (cleared once applied).
	/// </summary>
	public bool IsZoomToFitPending { get; set; }

	// ---- Sketching (SketchModeManager) ----

	public lorriRo.SketchModeManager Sketch
	{
		get { return lorriRo.SketchModeManager.Instance; }
	}

	// ---- The pointer at a place on the map ----

	/// <summary>
	/// A place the map points at (the highlighted goal of a range marker, the location a list
	/// selected); setting it redraws the map.
	/// </summary>
	internal class MapPointer
	{
		private readonly MapOverlayManager owner;

		public MapPointer(MapOverlayManager owner)
		{
			this.owner = owner;
			Target = Coordinate.Null;
		}

		public Coordinate Target { get; private set; }
		public string Label { get; private set; }

		public void Set(Coordinate target, string label)
		{
			Target = target;
			Label = label;
			owner.Refresh();
		}
	}

	private MapPointer pointer;

	public MapPointer Pointer
	{
		get { return pointer ?? (pointer = new MapPointer(this)); }
	}

	/// <summary>
	/// No chart covers the map here: the reason goes to the message bar once until the charts
	/// change (SuppressChartWarnings).
	/// </summary>
	public bool SuppressChartWarnings { get; set; }

	public void ReportNoChartsLoaded(string reason)
	{
		if (SuppressChartWarnings)
			return;
		SuppressChartWarnings = true;
		MessageView.AddMessage(5.0, reason);
	}

	// ---- Data updates (ComponentCatalog) ----

	/// <summary>
	/// The data version of the installed files (as the update server counts them).
	/// </summary>
	public int DataVersion
	{
		get { return LatestSoftwareVersion; }
	}

	/// <summary>
	/// A data reload waits for the catalog to close.
	/// </summary>
	public bool IsPending { get; set; }

	/// <summary>
	/// The data files are missing or not valid, so the catalog must offer an update.
	/// </summary>
	public bool IsUpdateRequired()
	{
		return !ValidateDataFiles();
	}

	public bool CanUpdate()
	{
		return !IsBackgroundUpdateRunning && AppServices.IsWebAccessAllowed;
	}

	/// <summary>
	/// Reloads the data files after a download; false when they are not ready.
	/// </summary>
	public bool TryReload()
	{
		if (!AreDataFilesReady())
			return false;
		ReloadRoute();
		RefreshSnapshot();
		return true;
	}

	// ---- Map state ----

	public int GetScale()
	{
		return AppState.Map.Scale;
	}

	/// <summary>
	/// The map changed: layers and overlays are brought up to date and redrawn.
	/// </summary>
	public void SetMapChanged()
	{
		ApplySettingsToLayers();
		UpdateMapOverlays();
		Refresh();
	}

	/// <summary>
	/// The route changed outside the plan's own events: the map's route line is rebuilt.
	/// </summary>
	public void RaiseRouteChanged()
	{
		ReloadRoute();
		Refresh();
	}

	public void ToggleDisplayMode()
	{
		AppState.IsNightMode = !AppState.IsNightMode;
		RefreshDisplayMode();
	}

	/// <summary>
	/// The radar image has been drawn once (its animation may start).
	/// </summary>
	public bool RadarRendered { get; set; }

	/// <summary>
	/// A Nexrad frame arrived and waits to be drawn.
	/// </summary>
	public bool IsNexradFramePending { get; set; }

	/// <summary>
	/// The instrument group the panel shows (the saved active group).
	/// </summary>
	public int EliteActiveGroup
	{
		get { return AppState.StateStore.ActiveInstrumentGroup; }
	}

	/// <summary>
	/// Settings changed: the layers take them and the map redraws.
	/// </summary>
	public void ApplySettingsAndRedraw()
	{
		ApplySettingsToLayers();
		Refresh();
	}

	/// <summary>
	/// <summary>
	/// The controller's popup menu is open; ClosePopupMenu closes it before a map control takes the click.
	/// </summary>
	public bool IsPopupMenuOpen
	{
		get { return activeMenu != null; }
	}

	public void ClosePopupMenu()
	{
		lorriRo.Application.PopupMenu.CloseActiveInstance();
		activeMenu = null;
	}

	/// <summary>
	/// The overlay layer last chosen for the map (index of the overlay menu).
	/// </summary>
	public int ActiveOverlayLayer { get; private set; }

	public void ShowMapOverlayLayers(int overlayIndex)
	{
		ActiveOverlayLayer = overlayIndex;
		UpdateMapOverlays();
		Refresh();
	}

	/// <summary>
	/// Shows or hides a chart layer: hiding leaves the chart view (LeaveChartView).
	/// </summary>
	public void SetLayerVisible(lorriRo.Charts.GeorefPlateLayer layer, bool visible)
	{
		if (layer != null && !visible)
			LeaveChartView(layer, false);
		Refresh();
	}

	/// <summary>
	/// A pinned plate comes to the front (shown on the map).
	/// </summary>
	public void BringPlateToFront(lorriRo.Charts.FileSet plate)
	{
		lorriRo.Charts.Controller.SetMapModeToChart(plate);
	}

	public void ZoomInOrCenter(object unused)
	{
		ZoomByStep(true);
	}

	// ---- State read by other parts ----

	/// <summary>
	/// Light around the device from 0 (night) to 1 (day): follows night mode.
	/// </summary>
	public float GetAmbientBrightness()
	{
		return AppState.IsNightMode ? 0f : 1f;
	}

	/// <summary>
	/// The GPS as the map reads it: LastFix is its place while it has a fix, else
	/// Coordinate.Null.
	/// </summary>
	internal class GpsView
	{
		public Coordinate LastFix
		{
			get { return GPS.Instance.HasFix ? GPS.Instance.Location : Coordinate.Null; }
		}
	}

	private readonly GpsView gpsView = new GpsView();

	public GpsView Gps
	{
		get { return gpsView; }
	}

	/// <summary>
	/// The target waypoint of the active plan and its altitude (TargetAltitudeInstrument).
	/// </summary>
	public TargetView TargetWaypoint
	{
		get
		{
			Waypoint target = AppState.ActiveFlightPlan != null ? AppState.ActiveFlightPlan.CurrentTargetWaypoint : null;
			return target != null ? new TargetView(target) : null;
		}
	}

	/// <summary>
	/// The target waypoint with its identifier (the code a direct-to instruction ends with).
	/// </summary>
	internal class TargetView
	{
		public TargetView(Waypoint waypoint)
		{
			Waypoint = waypoint;
		}

		public Waypoint Waypoint { get; private set; }

		public string ID
		{
			get { return Waypoint.ObjectCode; }
		}

		public Coordinate Location
		{
			get { return Waypoint.Location; }
		}
	}

	public Altitude? TargetWaypointAltitude
	{
		get { return lorriRo.MapControls.TargetAltitudeInstrument.GetTargetAltitude(); }
	}

	/// <summary>
	/// The place picked on the map with its altitude, used by the next direct-to.
	/// </summary>
	public Waypoint SelectedLocation { get; set; }
	public Altitude? SelectedLocationAltitude { get; set; }

	/// <summary>
	/// The landing in progress at a user waypoint (cleared after landing).
	/// </summary>
	public object CurrentCustomLanding { get; set; }

	/// <summary>
	/// The GPS heading is used as is at low speed.
	/// </summary>
	public bool UseRawHeadingAtLowSpeed { get; set; }

	/// <summary>
	/// The world radar (GFW) layer is showing; the radar layer then skips.
	/// </summary>
	public bool IsGfwLayerShowing { get; set; }

	/// <summary>
	/// A chart or sketch is put on the map: the on-map controls are laid out for it.
	/// </summary>
	public void ShowSketch(object chartOrSketch)
	{
		Log.Info("ShowSketch {0}", chartOrSketch);
		LayoutControls();
	}
}
