/*
 * Holds process-wide static state for the app: thread identity, culture, night mode, the active
 * flight plan and labelled view snapshots. ChangeView records a MapSnapshot under a label when the
 * current map mode suits that label, and TryRestoreSnapshot later replays it, dropping any
 * snapshot whose Restore refuses. The ActiveFlightPlan setter moves MapEventRouter's handlers from
 * the old plan to the new one, caches both plans by name, keeps ReplacedPlan and RecentPlans up to
 * date, and raises PlanChanged. IsPlanLoading is consumed by the next plan assignment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;

using lorriRo;
using static lorriRo.Charts;
using lorriRo.Data;
using lorriRo.MapControls;

internal partial class AppState {
	public static bool IsReady = false;
	public static bool IsLoading = false;

	/// <summary>
	/// useUserOverride is false, so formatting ignores the user's regional overrides.
	/// </summary>
	public static readonly CultureInfo AppCulture = new CultureInfo("en-US", false);
	public static readonly IFormatProvider DateFormat = AppCulture.DateTimeFormat;

	public static Thread UiThread;
	public static Thread WorkerThread;
	/// <summary>
	/// Throttles the warning in IsBackgroundThread to at most one per second.
	/// </summary>
	private static Time ioTime;
	public static bool IsRunning;

	private static FlightPlan currentFlightPlan = new FlightPlan();

	public static AviationMap Map;
	public static EFIS Efis = new EFIS();
	public static GPS Gps;
	public static IForm MainForm;
	internal static MapOverlayManager MapEventRouter;
	public static lorriRo.Application.Settings AppSettings;
	public static InstrumentSettings InstrumentOptions;
	public static PersistentState StateStore;
	public static PersistentState2 DisplayState;
	public static FlightData FlightInfo;
	public static AircraftState AircraftStatus;
	public static lorriRo.Weather.Controller WeatherController;
	public static List<InstrumentControl> Instruments = new List<InstrumentControl>();

	private static bool isNightMode = false;
	public static event Action NightModeChanged;

	/// <summary>
	/// Each ChangeView call for a label overwrites that label's entry.
	/// </summary>
	private static Dictionary<string, MapSnapshot> persistentStateDictionary = new Dictionary<string, MapSnapshot>(); // label, state

	public static string CurrentView = "Default";
	public static bool IsModeLocked = false;
	public static AviationMap.ModeType MapMode = AviationMap.ModeType.Vector;

	/// <summary>
	/// Non-null only while TryRestoreSnapshot runs, which guards against re-entrant calls.
	/// </summary>
	private static string settingPersistentStateLabel = null;

	public static event Action<FlightPlan> PlanChanged;
	public static FlightPlan ReplacedPlan;
	public static List<string> RecentPlans = new List<string>();

	public static event Action ViewChanged;
	public static bool IsPlanLoading = false;

	public static bool IsUiThread { get { return Thread.CurrentThread == UiThread; } }

	/// <summary>
	/// With no worker thread set, this falls back to the UI-thread check. Once ApplicationTime's
	/// Milliseconds exceeds 20000, it also logs a warning, at most once per second.
	/// </summary>
	public static bool IsBackgroundThread {
		get {
			if (WorkerThread != null) return Thread.CurrentThread == WorkerThread;

			if (Time.ApplicationTime.Milliseconds > 20000 && Time.ApplicationTime > ioTime) {
				ioTime = Time.ApplicationTime + Time.FromSeconds(1);
				Log.Warn("Cannot call method unless in IO thread({0}) (@: {1})", IsUiThread, Thread.CurrentThread.Name);
			}
			return IsUiThread;
		}
	}

	/// <summary>
	/// Assigning the current value does nothing. A real change also notifies StateStore.
	/// </summary>
	public static bool IsInstrumentConfigMode { get => AviationMap.InstConfigMode; set { if (IsInstrumentConfigMode == value) return; AviationMap.InstConfigMode = value; StateStore.OnMapModeTypeChanged(); } }

	/// <summary>
	/// Linear scan that returns the first instrument of type T, or null if there is none.
	/// </summary>
	public static InstrumentControl FindInstrument(InstrumentType T) {
		foreach (var A in Instruments) {
			if (A.Info.Type == T) return A;
		}
		return null;
	}

	/// <summary>
	/// Any orientation other than Landscape counts as portrait.
	/// </summary>
	public static bool IsPortrait { get { return (DisplayState.DeviceOrientation != DisplayOrientationMode.Landscape); } }

	/// <summary>
	/// NightModeChanged fires on each real change in either direction, so subscribers see both set
	/// and clear.
	/// </summary>
	public static bool IsNightMode { get { return isNightMode; } set { if (isNightMode == value) return; isNightMode = value; NightModeChanged?.Invoke(); } }

	public static FileSet ActiveChart { get { return Controller.ActiveLayer == null ? null : Controller.ActiveLayer.CurrentChart; } }

	/// <summary>
	/// A pending IsModeLocked swallows exactly one call and clears itself, recording nothing. Each
	/// label kind has its own mode precondition. A label that matches no named kind and does not
	/// start with the looked-up prefix requires non-georef plates mode.
	/// </summary>
	public static void ChangeView(string label) {
		AviationMap.ModeType mode = StateStore.CurrentMapModeType;

		if (IsModeLocked) { IsModeLocked = false; return; }

		if (label == StringTable.Lookup(24946)) {
			if (mode != AviationMap.ModeType.InstrumentsPanel) return;
		} else if (label == "Default") {
			// The Default view is recorded only for the map modes (Vector and above). It also
			// remembers that mode in MapMode.
			if (mode < AviationMap.ModeType.Vector) return;
			MapMode = mode;
		} else if (label.StartsWith("LastKnownServer")) {
			if (!AviationMap.Instance.IsDiagramOrRealviewShowing) return;
		} else if (!label.StartsWith(StringTable.Lookup(46755))) {
			if (!Map.IsNonGeorefPlatesMode) return;
		}

		CurrentView = label;
		// Replaces any earlier snapshot for this label, taken after CurrentView is updated.
		persistentStateDictionary[label] = new MapSnapshot(label);
	}

	public static bool TryRestoreSnapshot(string label) {
		// A nested call during a restore returns true only for the label already being restored,
		// so it never recurses.
		if (settingPersistentStateLabel != null) return (label == settingPersistentStateLabel);

		try {
			settingPersistentStateLabel = label;

			if (persistentStateDictionary.ContainsKey(label)) {
				// A snapshot that refuses to restore is discarded so it is not retried.
				if (!persistentStateDictionary[label].Restore()) {
					persistentStateDictionary.Remove(label);
					return false;
				}
				// Restoring the LastKnownServer snapshot sets CurrentView back to Default.
				if (label == "LastKnownServer") CurrentView = "Default";
				return true;
			}
			return false;

		} catch (Exception ex) {
			// Exceptions are logged and reported as false; the finally block clears the guard on
			// every path.
			Log.Error("NavigateToPersistentState given {0}, ExceptionL {1}", label, ex);
			return false;
		} finally { settingPersistentStateLabel = null; }
	}

	public static bool HasRoute {
		get { return currentFlightPlan != null && currentFlightPlan.Route != null && currentFlightPlan.Route.Count > 0; }
	}

	public static void NotifyViewChanged() { ViewChanged?.Invoke(); }

	public static FlightPlan ActiveFlightPlan {
		get { return currentFlightPlan; }
		set {
			// IsPlanLoading is read and then cleared on every assignment, even an unchanged one,
			// so it affects only one assignment.
			bool allowBackup = !IsPlanLoading;
			IsPlanLoading = false;
			if (currentFlightPlan == value) return;

			if (currentFlightPlan != null) {
				currentFlightPlan.FlightPlanChanged -= MapEventRouter.OnFlightPlanChanged;
				currentFlightPlan.TargetIndexChanged -= MapEventRouter.OnWaypointChanged;
				currentFlightPlan.HideCurrentPlate();

				// The outgoing plan is cached by name before the swap.
				FlightPlan.Cache[currentFlightPlan.Name] = currentFlightPlan;
			}

			// Only a non-empty outgoing plan is considered. Alternates move to the front of
			// RecentPlans. Other plans become ReplacedPlan when backup is allowed and the new plan
			// differs by name, save string or PlatesData. An empty outgoing plan clears
			// ReplacedPlan.
			if (currentFlightPlan != null && currentFlightPlan.Route.Count > 0) {
				if (currentFlightPlan.IsAlternate) {
					RecentPlans.Remove(currentFlightPlan.Name); RecentPlans.Insert(0, currentFlightPlan.Name);
				} else if (allowBackup) {
					if (value == null || currentFlightPlan.Name != value.Name || currentFlightPlan.ToSaveString() != value.ToSaveString() ||
						currentFlightPlan.PlatesData != value.PlatesData)
							ReplacedPlan = currentFlightPlan;
				}
			} else ReplacedPlan = null;

			currentFlightPlan = value;
			// Reassigning the backed-up plan clears the backup.
			if (currentFlightPlan == ReplacedPlan) ReplacedPlan = null;

			// The new plan is cached and wired to MapEventRouter before PlanChanged fires, so
			// subscribers see it fully hooked up.
			FlightPlan.Cache[currentFlightPlan.Name] = currentFlightPlan;
			currentFlightPlan.FlightPlanChanged += MapEventRouter.OnFlightPlanChanged;
			currentFlightPlan.TargetIndexChanged += MapEventRouter.OnWaypointChanged;
			WaypointList.CurrentFlightPlanRoute = ActiveFlightPlan.Route;

			PlanChanged?.Invoke(currentFlightPlan);

			// Plate selections are applied only for non-empty routes, and pinned plates mark
			// MapEventRouter active.
			if (currentFlightPlan != null && currentFlightPlan.Route.Count > 0) {
				currentFlightPlan.ApplyPlateSelections();
				if (currentFlightPlan.PinnedPlates.Count > 0) MapEventRouter.isActive = true;
			}

			if (currentFlightPlan != null) currentFlightPlan.CenterOnTakeoff();
		}
	}

	/// <summary>
	/// Captures mode, center, scale, tracking, orientation, rotation, chart, airport and EFIS state
	/// at construction; Restore reapplies them in a fixed order.
	/// </summary>
	public class MapSnapshot {
		private static int lastMapScale;
		public static Time NextRestoreTime;

		/// <summary>
		/// Records the current scale and opens a 420 ms window. A snapshot built inside that window
		/// uses the recorded scale instead of StateStore's and closes the window.
		/// </summary>
		public static void ResetScaleCache() { lastMapScale = AviationMap.Instance.Scale; NextRestoreTime = Time.ApplicationTime + Time.FromMilliseconds(420); }

		public string PageName;
		public AviationMap.ModeType Mode;
		public Coordinate Center;
		public int Scale;
		public bool WasTracking;
		public lorriRo.Map.OrientationMode Orientation;
		public int Rotation;
		public FileSet Chart;
		public lorriRo.Airport.Header Airport;
		public bool EfisWasActive;

		public MapSnapshot(string label) {
			PageName = label;
			Mode = AppState.StateStore.CurrentMapModeType;
			Center = AppState.Map.CenterLocation;
			Scale = AppState.StateStore.MapScale;

			// For example, after a reset at time t, a snapshot at t+300 ms takes lastMapScale, and
			// the next snapshot reads StateStore again.
			if (Time.ApplicationTime < NextRestoreTime) {
				NextRestoreTime = Time.Zero;
				Scale = lastMapScale;
			}

			WasTracking = AppState.Map.TrackingAirplane;
			Orientation = AppState.Map.Orientation;
			// Rotation is stored rounded to whole degrees.
			Rotation = (int)Math.Round(AppState.Map.Rotation.Degrees);

			GeorefPlateLayer activeLayer = Controller.ActiveLayer;
			Chart = null;

			// A chart is kept only in NonGeorefPlates mode and above, and only when the active
			// layer is showing a non-sketch chart.
			if (Mode >= AviationMap.ModeType.NonGeorefPlates) {
				if (activeLayer != null && activeLayer.IsShowing)
					if (activeLayer.CurrentChart != null && activeLayer.CurrentChart.ChartType != lorriRo.Charts.Type.Sketch)
						Chart = activeLayer.CurrentChart;
			}

			if (label == "LastKnownServer") {
				Airport = lorriRo.MapLayers.ImageLayer.Instance.CurrentAirport;
			} else if (label == "Default") {
				// Default snapshots keep the scale at 25000 or more unless a diagram or realview
				// is showing; for example, 12000 becomes 25000.
				if (Scale < 25000 && !AviationMap.Instance.IsDiagramOrRealviewShowing) Scale = 25000;
			}

			EfisWasActive = EFIS.Instance.WasActive;
		}

		public bool Restore() {
			// A plate-mode snapshot without a chart has nothing to show, so it is refused.
			if (Chart == null && Mode == AviationMap.ModeType.NonGeorefPlates) return false;

			// The mode is set first so that the chart and view changes that follow apply to it.
			lorriRo.Application.MapModeController.SetMode(Mode, Center, new Point(0, 0), false);

			if (Chart == null) {
				// Without a saved chart, map modes hide any chart being shown. A saved chart is
				// reshown only if it is not a diagram, not a sketch and not already current.
				if (AppState.ActiveChart != null && Mode >= AviationMap.ModeType.Vector) Controller.PlateOverlay.ShowChart(null, false);
			} else if (!Chart.IsDiagram && (Controller.PlateOverlay.CurrentChart != Chart) &&
					(Chart.ChartType != lorriRo.Charts.Type.Sketch))
				Controller.PlateOverlay.ShowChart(Chart, false);

			AppState.AppSettings.MapOrientation = Orientation;

			// With PreservePlateView on and the map in non-georef plates mode, center and scale
			// stay as they are.
			if (!AppServices.AppSettings.PreservePlateView || AppState.Map.MapModeType != AviationMap.ModeType.NonGeorefPlates) {
				AppState.Map.CenterLocation = Center;
				AppState.StateStore.MapScale = Scale;
			}
			AppState.Map.TrackingAirplane = WasTracking;
			AppState.Map.Rotation = Angle.FromDegrees(Rotation);

			if (Airport.IsValid) {
				AviationMap.Instance.ZoomedAirportInView = Airport;
				if (Chart == null || !Chart.IsDiagram)
					GeorefPlateLayer.ActiveLayer._HideDiagram(Coordinate.Null, Platform.Instance.MousePosition, null);
			}

			// EFIS is reactivated only if it was active and is not now; it is never deactivated
			// here.
			if (EfisWasActive && !EFIS.Instance.IsActive) EFIS.Instance.Activate(false);

			// Map controls are rebuilt last, after all other state is applied.
			AppState.MapEventRouter.BuildMapControls(null, false, nameof(MapSnapshot));
			return true;
		}

		/// <summary>
		/// Gives, for example, "[Default,Vector]".
		/// </summary>
		public override string ToString() { return "[" + PageName + "," + Mode + "]"; }
	}
}
