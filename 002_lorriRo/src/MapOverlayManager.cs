/*
 * Holds the map screen's overlay state: toolbar picture boxes, blink, fade and alert timing,
 * prompt answers and update intervals, with the static Current pointing at the most recently
 * constructed instance. Initialize runs the boot sequence, writing each step to the boot log while
 * it loads settings and display state, starts services, checks data files and sizes the main form.
 * UpdateAircraftState copies position, course, altitude and speed from AppState.Map into an
 * AircraftState and derives turn rate, look-ahead point, altitude error, AGL and glide slope from
 * them. AreDataFilesReady, ValidateDataFiles and StaticDataReady gate startup on the data package.
 * Tick refreshes application time on every call and runs one-time startup work on its first call.
 */
using System;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.ComponentModel.Design.Serialization;
using System.Threading;
using System.Xml.Serialization;
using System.Linq;
using System.Web;
using System.Runtime.InteropServices.ComTypes;
using lorriRo;

internal partial class MapOverlayManager
{
    /// <summary>
    /// Backing field for Current; the constructor assigns it, so it holds whichever instance was
    /// constructed last and stays null until then.
    /// </summary>
    private static MapOverlayManager currentInstance = null;
    public static string StatusText1;
    public static string StatusText2;
    public static string StatusText3;
    public static string LogFolderOverride;
    public static string StatusText5;
    public static string StatusText6;
    public static string StatusText7;
    public int PendingRedrawCount = 0;
    public int PendingScrollX = 0;
    public bool IsInitialized = false;
    private const string WeakGpsSignalText = "Weak GPS Signal";
    private const string NoGpsPositionLockText = "No GPS Position Lock";
    private const string GpsAlertsPlaceholderText = "GPS Alerts Show Here...";
    private SystemInitializer startupLoader = null;
    public bool isActive = false;
    public lorriRo.MapControls.MapPictureBox ScaleButton = null;
    private lorriRo.MapControls.MapPictureBox CompassBox = null;
    private lorriRo.MapControls.MapPictureBox LowerRightButton = null;
    private lorriRo.MapControls.MapPictureBox MiddleRightButton = null;
    private lorriRo.MapControls.MapPictureBox MainMapPicture = null;
    private lorriRo.MapControls.MapPictureBox mapIcon6 = null;
    private lorriRo.MapControls.MapPictureBox AirportLayerBox = null;
    public lorriRo.MapControls.MapPictureBox ChartButton = null;
    public lorriRo.MapControls.MapPictureBox SketchToggleButton = null;
    private lorriRo.MapControls.MapPictureBox AirportViewButton = null;
    private lorriRo.MapControls.MapPictureBox RangeRingButton = null;
    private lorriRo.MapControls.MapPictureBox NorthUpButton = null;
    private lorriRo.MapControls.MapPictureBox TrackUpBox = null;
    public lorriRo.MapControls.MapPictureBox MapModeButton = null;
    private lorriRo.MapControls.MapPictureBox ZoomInButton = null;
    private lorriRo.MapControls.MapPictureBox HeadingBox = null;
    private lorriRo.MapControls.MapPictureBox CenterOwnButton = null;
    private lorriRo.MapControls.MapPictureBox PrevRouteButton = null;
    private lorriRo.MapControls.MapPictureBox AltitudeButton = null;
    private lorriRo.MapControls.MapPictureBox SketchPanelButton = null;
    private lorriRo.MapControls.MapPictureBox PenButton = null;
    private lorriRo.MapControls.MapPictureBox SecondPenButton = null;
    private lorriRo.MapControls.MapPictureBox HighlighterButton = null;
    private lorriRo.MapControls.MapPictureBox ShapeButton = null;
    private lorriRo.MapControls.MapPictureBox EraseButton = null;
    private lorriRo.MapControls.MapPictureBox EraseModeButton = null;
    private lorriRo.MapControls.MapPictureBox UndoButton = null;
    private lorriRo.MapControls.MapPictureBox ClearSketchButton = null;
    private lorriRo.MapControls.MapPictureBox RedoButton = null;
    private lorriRo.MapControls.MapPictureBox SketchExtraButton = null;
    private lorriRo.MapControls.MapPictureBox SketchSaveButton = null;
    private lorriRo.MapControls.MapPictureBox PanOnButton = null;
    private lorriRo.MapControls.MapPictureBox PanOffButton = null;
    private lorriRo.MapControls.MapPictureBox InstrumentTrackButton = null;
    private lorriRo.MapControls.TextControl RadarNoticeText = null;
    private lorriRo.MapControls.MessageControl messageControl = null;
    internal lorriRo.MapControls.SimulationControl MapControl = null;
    private lorriRo.MapControls.MapImageControl mapImageControl = null;
    public lorriRo.MapControls.TextControl StatusText;
    public bool IsStatusSuppressed = false;
    private bool blinkOn = false;
    private lorriRo.Time blinkTime;
    private bool demoModeActive = false;
    public bool? FirstPromptAnswer;
    public bool? SecondPromptAnswer;
    private bool staticDataChecked = false;
    private lorriRo.Time lastUpdateTime;
    private int blinkTicks = 0;
    private int blinkPhase = 0;
    private bool isBlinking = false;
    private int fadeTicks = 0;
    public bool IsDataUpdatePending = false;
    private lorriRo.ITimer refreshTimer = null;
    public lorriRo.Application.Timer ScrollTimer;
    public bool IsRefreshRequested;
    public bool IsRadarEnabled;
    private bool bootStarted = false;
    public bool IsRenderStalled = false;
    private lorriRo.Alerting.AlertSeverity alertSeverity;
    private lorriRo.Time alertStartTime;
    public bool anyDirectoryDeleted = false;
    private static Point[] defaultButtonPoints;
    private static Point[] instrumentButtonPoints;
    private lorriRo.Time blinkStartTime;
    private int blinkCounter = 0;
    private static Action<int> countChangedAction = null;
    private lorriRo.Waypoint activeWaypoint = null;
    private lorriRo.Application.PopupMenu activeMenu = null;
    public lorriRo.NavDB.IReferencePoint MissedApproachReferencePoint;
    public lorriRo.Altitude? MissedApproachAltitude;
    private lorriRo.MapProjection mapProjection = null;
    public lorriRo.Time TouchResumeTime;
    private const int WaypointAlertId = 10001;
    private string lastAlertMessage = null;
    private bool IsFadedOut = false;
    private int fadeStepCount = 0;
    private lorriRo.Time elapsedTime;
    private lorriRo.AviationMap.MapMode LastMapMode;
    private bool WasZoomedAirportView = false;
    public bool IsMouseDragging = false;
    public bool IsTouchFaded = false;
    private static DateTime lastDataCheck = DateTime.MinValue;
    public bool IsPhaseOverridden = false;
    private lorriRo.FlightPhase flightPhase;
    private lorriRo.Application.ThreadLoop threadLoop;
    private bool IsDatabaseUpdatePending = false;
    public bool IsAutoRefreshPending = false;
    private lorriRo.Time sketchStartTime;
    private bool busyFlag = false;
    private bool isPortrait = false;
    private int displayState = 0;
    private lorriRo.Time lastPaintTime;
    public bool IsBackgroundUpdateRunning = false;
    private bool fetchingFlag = false;
    private string lastStatusMessage = null;
    private int lastTickCount = 0;


    /// <summary>
    /// Static access to the instance registered by the constructor; the setter is private, so only
    /// construction changes it.
    /// </summary>
    static public MapOverlayManager Current
    {
        get
        {
            return currentInstance;
        }
        private set
        {
            currentInstance = value;
        }
    }
    /// <summary>
    /// Returns the shared SketchModeManager singleton, so every MapOverlayManager sees the same
    /// sketch state.
    /// </summary>
    public lorriRo.SketchModeManager SketchMode
    {
        get
        {
            return lorriRo.SketchModeManager.Instance;
        }
    }
    /// <summary>
    /// True for every sketch mode except Off.
    /// </summary>
    public bool IsSketchModeActive
    {
        get
        {
            return lorriRo.SketchModeManager.Instance.Mode != lorriRo.SketchMode.Off;
        }
    }
    private lorriRo.IForm MainForm
    {
        get
        {
            return AppState.MainForm;
        }
    }
    public void Reset()
    {
    }
    /// <summary>
    /// Publishes the current AircraftState and FlightData singletons into AppState so other code
    /// reads this snapshot through AppState.
    /// </summary>
    public void RefreshSnapshot()
    {
        AppState.AircraftStatus = lorriRo.Data.AircraftState.Current;
        AppState.FlightInfo = lorriRo.Data.FlightData.Instance;
    }
    private iColor PrimaryTextColor = new iColor(iColors.White, iColors.Gray_Light);
    private iColor BlinkTextColor = new iColor(iColors.Gray_Lighter2, iColors.Gray_MedLight);
    public bool IsDismissed = true;
    private ThemedPen darkGrayPalette = new ThemedPen(new iColor(iColors.Gray_Darker2, iColors.Gray_Light));
    private ThemedPen alertTextStyle = new ThemedPen(new iColor(iColors.Gray_Darker, iColors.Gray_Lighter2));
    private bool isFirstRun = true;
    private Dictionary<string, lorriRo.AlphaBitmap> alphaBitmapsA = new Dictionary<string, lorriRo.AlphaBitmap>();
    private Dictionary<string, lorriRo.AlphaBitmap> alphaBitmapCache = new Dictionary<string, lorriRo.AlphaBitmap>();
    private List<lorriRo.MapControls.MapPictureBox> mapBoxes = new List<lorriRo.MapControls.MapPictureBox>();
    private Dictionary<lorriRo.MapControls.InstrumentType, lorriRo.MapControls.InstrumentControl> instrumentControls = new Dictionary<lorriRo.MapControls.InstrumentType, lorriRo.MapControls.InstrumentControl>();
    private DateTime lastBlinkTime = DateTime.MinValue;
    public readonly CenterTargetTracker Tracker = new CenterTargetTracker();
    private lorriRo.Sketching.PenMode penMode = lorriRo.Sketching.PenMode.Pen;
    public List<lorriRo.Data.IHistoryItem> historyItems = new List<lorriRo.Data.IHistoryItem>();
    private object lockTarget = new object();
    private int bottomMargin = 30;
    public int currentAlpha = RenderAlpha;
    private Time shortDelay = Time.FromSeconds(45L);
    private Time mediumDelay = Time.FromMinutes(10L);
    private Time alertDelay = Time.FromMinutes(5L);
    private Time defaultUpdateInterval = Time.FromHours(2L);
    private Time activeUpdateInterval = Time.FromMinutes(10L);
    private Time nextUpdateTime = Time.Zero;
    public bool IsDataRequested = true;
    /// <summary>
    /// Separate from the public IsInitialized field declared above, which starts false; the two
    /// names differ only in case.
    /// </summary>
    private bool isInitialized = true;
    /// <summary>
    /// Registers the new instance as Current; constructing another instance replaces the reference
    /// returned by Current.
    /// </summary>
    public MapOverlayManager()
    {
        Current = this;
    }
    /// <summary>
    /// Null when AppState reports no route; otherwise the edited route's waypoint from the active
    /// flight plan. HasRouteWaypoint is built on this.
    /// </summary>
    private lorriRo.Waypoint ActiveRouteWaypoint
    {
        get
        {
            if (!AppState.HasRoute)
            {
                return null;
            }
            return AppState.ActiveFlightPlan.Route.Edited.Waypoint;
        }
    }
    private bool HasRouteWaypoint
    {
        get
        {
            return this.ActiveRouteWaypoint != null;
        }
    }
    public lorriRo.MapControls.MessageControl MessageView
    {
        get
        {
            return this.messageControl;
        }
        private set
        {
            messageControl = value;
        }
    }
    public lorriRo.MapControls.MapImageControl MapImage
    {
        get
        {
            return this.mapImageControl;
        }
        private set
        {
            mapImageControl = value;
        }
    }
    /// <summary>
    /// Sets OrientationDiffers to whether the constants report the opposite orientation from the
    /// one requested, and only when b is true and they differ does it persist the requested mode.
    /// For example, requesting Portrait while IsLandscapeMode is true sets OrientationDiffers to
    /// true and, with b set, saves Portrait. Modes other than Portrait and Landscape leave
    /// everything unchanged.
    /// </summary>
    public void ApplyOrientation(DisplayOrientationMode a, bool b)
    {
        if (a != lorriRo.DisplayOrientationMode.Portrait)
        {
            if (a == lorriRo.DisplayOrientationMode.Landscape)
            {
                AppServices.OrientationDiffers = lorriRo.Constants.IsPortraitMode;
                if (b)
                {
                    if (AppServices.OrientationDiffers)
                    {
                        AppServices.AppSettings.SaveDisplayOrientation(a);
                    }
                }
            }
        }
        else
        {
            bool isLandscapeMode = lorriRo.Constants.IsLandscapeMode;
            AppServices.OrientationDiffers = isLandscapeMode;
            if (b)
            {
                if (AppServices.OrientationDiffers)
                {
                    AppServices.AppSettings.SaveDisplayOrientation(a);
                }
            }
        }
    }
    public bool DemoMode
    {
        get
        {
            return this.demoModeActive;
        }
        // The setter acts only on a real change, so assigning the current value again does
        // nothing. Turning off hides MapControl, ends GPS demo mode and updates altitudes after 2
        // s; turning on starts GPS demo at the stored location and shows the map control after 2.1
        // s.
        set
        {
            if (!value)
            {
                if (this.demoModeActive)
                {
                    this.demoModeActive = false;
                    this.MapControl.Visible = false;
                    AppState.Gps.EndDemoMode();
                    lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(2L), new Action(ActionCache.Instance.UpdateAltitudes));
                }
            }
            else
            {
                if (!this.demoModeActive)
                {
                    this.demoModeActive = true;
                    AppState.Gps.BeginDemoMode(AppState.StateStore.CurrentLocation);
                    lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMilliseconds(2100L), new Action(this.ShowMapControl));
                }
            }
        }
    }
    /// <summary>
    /// Fills the given AircraftState from AppState.Map and the GPS, deriving turn rate, look-ahead,
    /// altitude errors, AGL, glide slope and the airspace projection distance. Any exception is
    /// logged with the state object, and fields already assigned before the failure keep their new
    /// values.
    /// </summary>
    void UpdateAircraftState(lorriRo.Data.AircraftState a)
    {
        try
        {
            a.Location = AppState.Map.AirplaneLocation.Location;
            a.Course = AppState.Map.AirplaneCourse;
            // On the first call no baseline exists yet, so the else branch only records the time
            // and course and leaves TurnRateDPM unchanged.
            if (a.LastTurnRateUpdateTime.IsValid)
            {
                Angle rhs = a.Course - a.LastTurnRateCourseReading;
                int elapsedMs = (int)(lorriRo.Time.ApplicationTime - a.LastTurnRateUpdateTime).Milliseconds;
                // The baseline is kept until at least 420 ms have passed, so each rate is measured
                // over at least that window and shorter calls leave both the rate and the baseline
                // untouched.
                if (elapsedMs >= 420)
                {
                    // Scales the course change to degrees per minute and truncates toward zero.
                    // For example, 3 degrees over 600 ms gives 3 * 60000 / 600 = 300.
                    int turnRate = (int)(rhs.Degrees * 60000 / elapsedMs);
                    if (turnRate != a.TurnRateDPM)
                    {
                        a.TurnRateDPM = turnRate;
                    }
                    a.LastTurnRateUpdateTime = lorriRo.Time.ApplicationTime;
                    a.LastTurnRateCourseReading = a.Course;
                }
            }
            else
            {
                a.LastTurnRateUpdateTime = lorriRo.Time.ApplicationTime;
                a.LastTurnRateCourseReading = a.Course;
            }
            a.Altitude = AppState.Map.AirplaneAltitude;
            a.Speed = AppState.Map.AirplaneSpeed;
            // Above 45 knots the look-ahead point lies 0.05 NM per knot ahead along the course,
            // the distance covered in 0.05 hour (3 minutes). At 120 kt that is 6 NM; at 45 kt or
            // slower it is the current location.
            if (a.Speed.Knots > 45)
            {
                Distance distance;
                distance = Distance.FromNauticalMiles(a.Speed.Knots * 0.05);
                a.LookAhead = lorriRo.Utilities.Geo.FindCoordinateAtDistanceAndBearing(a.Location, distance, a.Course);
            }
            else
            {
                a.LookAhead = a.Location;
            }
            int? verticalSpeedFPM = lorriRo.GPS.Instance.VerticalSpeedFPM;
            a.VerticalSpeed = (verticalSpeedFPM.HasValue ? lorriRo.VerticalSpeed.FromFPM(verticalSpeedFPM.Value) : lorriRo.VerticalSpeed.Zero);
            a.FlightPhase = lorriRo.FlightPhaseManager.Instance.CurrentPhase;
            double? verticalAccuracy = lorriRo.GPS.Instance.VerticalAccuracy;
            // Error is 20 ft plus 20 ft per rounded unit of GPS vertical accuracy, or 50 ft when
            // accuracy is unknown. For example, an accuracy of 2.4 rounds to 2, giving 20 + 40 =
            // 60 ft. The result is then rounded up by 10 ft steps, and the AGL error adds 30 ft to
            // it.
            int errorFeet = (verticalAccuracy.HasValue ? (20 + 20 * (int)Math.Round(verticalAccuracy.Value)) : 50);
            a.Altitude_Error = lorriRo.Altitude.FromFeet(errorFeet);
            a.Altitude_Error.RoundUp(lorriRo.Altitude.FromFeet(10L));
            a.AGL_Error = lorriRo.Altitude.FromFeet(a.Altitude_Error.Feet + 30);
            if (a.Altitude.IsValid)
            {
                // Ground elevation at the current location is subtracted from the GPS altitude to
                // get AGL.
                Altitude altitude = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, a.Location);
                a.AGL = a.Altitude - altitude;
                a.Altitude_Displayed = a.Altitude;
                a.AGL_Displayed = a.AGL;
                if (a.Speed.Knots > 0 && a.VerticalSpeed.IsValid)
                {
                    // One knot is about 101 ft per minute, so this is the horizontal feet covered
                    // per minute. The glide slope is vertical over horizontal feet, scaled by 1024
                    // into Scalar10 units and truncated. For example, at 120 kt (12120 ft/min) and
                    // -600 fpm, -600 * 1024 / 12120 is about -50.7, stored as -50.
                    Distance distancePerMinute = lorriRo.Distance.FromFeet(a.Speed.Knots * 101);
                    a.GlideSlope = new lorriRo.IntegerFloats.Scalar10
                    {
                        _Units = (short)((double)(a.VerticalSpeed.FPM * 1024) / distancePerMinute.Feet)
                    };
                }
                else
                {
                    a.GlideSlope = default(lorriRo.IntegerFloats.Scalar10);
                }
            }
            else
            {
                // Without a valid altitude every derived altitude field is set to Null and the
                // glide slope to its default, so nothing stale from an earlier update remains.
                a.AGL = lorriRo.Altitude.Null;
                a.GlideSlope = default(lorriRo.IntegerFloats.Scalar10);
                a.Altitude_Displayed = lorriRo.Altitude.Null;
                a.AGL_Displayed = lorriRo.Altitude.Null;
            }
            // In time mode the projection distance is speed times the configured time in hours;
            // for example, 120 kt with 6 minutes (0.1 h) gives 12 NM. Otherwise the fixed
            // nautical-mile setting is used regardless of speed.
            if (AppState.AppSettings.UseTimeForAirspaceDistanceAlert)
            {
                lorriRo.RouteData.RouteData_CurrentProjection.MininumProjectionDistance = Distance.FromNauticalMiles(a.Speed.Knots * AppState.AppSettings.AirspaceAlertDistanceTime.TotalHours);
            }
            else
            {
                lorriRo.RouteData.RouteData_CurrentProjection.MininumProjectionDistance = Distance.FromNauticalMiles(AppState.AppSettings.AirspaceAlertDistanceNauticalMiles);
            }
        }
        catch (Exception ex)
        {
            lorriRo.Log.Error("FlightUpdateObjectFields", new Object[] { a, ex });
        }
    }
    /// <summary>
    /// Stores the format and bit size in static fields on Bitmaps, so the values apply to all
    /// bitmap code, not just this instance.
    /// </summary>
    public void SetPixelFormat(PixelFormat a, int b)
    {
        lorriRo.Bitmaps.PixelFormat = a;
        lorriRo.Bitmaps.PixelFormatBitSize = b;
    }
    /// <summary>
    /// If the data update is incomplete, the hi-res hydro data is missing or the geographic
    /// database is flagged corrupted, ConfirmShutdown is deferred to the next tick rather than run
    /// inside this call.
    /// </summary>
    public void CheckDataReady()
    {
        if (!lorriRo.Constants.IsDataUpdateComplete() || !lorriRo.Constants.DoesHiRezHydroDataExist || AppState.DisplayState.IsGeographicDatabaseCorrupted)
        {
            lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(this.ConfirmShutdown));
        }
    }
    /// <summary>
    /// Returns false if any step throws, after logging the exception; the boot log then ends at the
    /// last step reached. The STEP labels in the log do not follow their numeric order.
    /// </summary>
    public bool Initialize()
    {
        lorriRo.Application.BootLog instance = lorriRo.Application.BootLog.Instance;
        instance.Add("STEP 1: Creating View...");
        try
        {
            this.startupLoader = new SystemInitializer();
            instance.Add("STEP 2: Loading Settings...");
            this.CleanupObsoleteFiles();
            instance.Add("STEP 4: Loading data...");
            // Settings are loaded, initialised and saved only when none exist yet; an existing
            // settings object is kept as it is.
            if (AppState.AppSettings == null)
            {
                AppState.AppSettings = lorriRo.Application.Settings.Load();
                AppState.AppSettings.OnConstructed();
                AppState.AppSettings.Save();
            }
            // An existing display state is saved, otherwise one is loaded; OnConstructed runs in
            // both cases.
            if (AppState.DisplayState != null)
            {
                AppState.DisplayState.Save();
            }
            else
            {
                AppState.DisplayState = lorriRo.Data.PersistentState2.Load();
            }
            AppState.DisplayState.OnConstructed();
            this.HandleAlertFailure();
            AppState.StateStore = new lorriRo.Data.PersistentState();
            instance.Add("STEP 3: Creating Display Manager...");
            this.startupLoader.InitializeServices();
            instance.Add(StringTable.Lookup(310854));
            // Missing or outdated data files do not stop initialization: the render-stalled flag
            // is set and the workspace reset is deferred to the next tick.
            if (!this.AreDataFilesReady())
            {
                instance.Add("STEP 10: Auto Close Data Setup Workspace...");
                this.IsRenderStalled = true;
                lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(ActionCache.Instance.ResetWorkspace));
            }
            instance.Add(string.Concat(new object[]
            {
                "STEP 15: MainForm.Size = Width:",
                lorriRo.Constants.Width,
                "  Height:",
                lorriRo.Constants.Height
            }));
            this.MainForm.Size = new Size(lorriRo.Constants.Width, lorriRo.Constants.Height);
            // The form sits at the top-left corner in compact layout and 5 px in from each edge
            // otherwise.
            int left = 0;
            int top = 0;
            if (!MainWindow2.isCompactLayout)
            {
                top = 5;
                left = 5;
            }
            this.MainForm.Left = left;
            this.MainForm.Top = top;
            instance.Add(StringTable.Lookup(310978));
            AppServices.AppSettings.SetOwner(AppState.MainForm);
            instance.Add("STEP 19:  MainWVM Loading Complete..");
        }
        catch (Exception ex)
        {
            lorriRo.Log.Error("RunDataSetup_Exception", new Object[] { ex });
            return false;
        }
        return true;
    }
    /// <summary>
    /// Ready only when the zones log passes IsLogCurrent with the number shown and StaticDataReady
    /// is true. Evaluating StaticDataReady can move a file on its first failing call.
    /// </summary>
    public bool AreDataFilesReady()
    {
        bool zonesInvalid = !this.IsLogCurrent(System.IO.Path.Combine(lorriRo.Constants.DataDir, "zones_w_bathy_current"), 20120726);
        bool staticNotReady = !this.StaticDataReady;
        return !zonesInvalid && !staticNotReady;
    }
    /// <summary>
    /// When the data is not ready it shows a modal alert naming the failing package, deletes the
    /// update-complete marker, closes the main form, exits the application and returns false. An
    /// exception is logged and control falls through to clearing IsRenderStalled and returning
    /// true.
    /// </summary>
    public bool ValidateDataFiles()
    {
        try
        {
            if (!this.AreDataFilesReady())
            {
                this.IsRenderStalled = true;
                // Re-evaluates both checks to choose the message; staticDataChecked is already set
                // by the call above, so no second move is attempted.
                bool zonesInvalid = !this.IsLogCurrent(System.IO.Path.Combine(lorriRo.Constants.DataDir, "zones_w_bathy_current"), 20120726);
                bool staticInvalid = !this.StaticDataReady;
                string message;
                // Both checks failing gives ZONES, only the zones check failing gives ZONE_V1, and
                // only the static check failing gives FACILITIES.
                if (zonesInvalid & staticInvalid)
                {
                    message = "ZONES";
                }
                else if (zonesInvalid)
                {
                    message = "ZONE_V1";
                }
                else
                {
                    message = "FACILITIES";
                }
                lorriRo.iMessageBox.ShowModal(null, "The Data Package files must be intact to load and run " + message + ".\n\n ..An invalid or corrupt Data Package has been detected. Please run the Data Setup Workspace to update the Data Package. \n\nIf an invalid Data Package message continues to appear, run the Data Setup Workspace again or manually copy the Data_" + message + "_YYYYMMDD.zip file from the DataUpdate directory to the DataInstall directory.", "Data Package Alert!", lorriRo.iMessageBox.Buttons.OK);
                lorriRo.Utilities.DeleteFile(lorriRo.Constants.DataUpdateCompleteFile);
                this.MainForm.Close();
                lorriRo.Platform.Instance.ExitApplication(null, null);
                return false;
            }
        }
        catch (Exception ex)
        {
            lorriRo.Log.Error("STEP 2:  Detected incomplete or inconsistent Data Package.?", new Object[] { ex });
        }
        this.IsRenderStalled = false;
        return true;
    }
    /// <summary>
    /// True when the F_current log passes IsLogCurrent. Otherwise only the first failing call tries
    /// a recovery; later calls return false at once.
    /// </summary>
    public bool StaticDataReady
    {
        get
        {
            string text = System.IO.Path.Combine(lorriRo.Constants.StaticDataDir, "F_current");
            if (this.IsLogCurrent(text, 20120531))
            {
                return true;
            }
            if (this.staticDataChecked)
            {
                return false;
            }
            this.staticDataChecked = true;
            string zipPath = text + ".zip";
            // Recovery needs F_current.zip to exist while F_current does not; in any other case
            // the file is logged as missing and false is returned.
            if (!lorriRo.Utilities.Paths.FileExists(zipPath) || lorriRo.Utilities.Paths.FileExists(text))
            {
                lorriRo.Log.Warn("File is missing: {0}", new Object[] { text });
                return false;
            }
            lorriRo.Log.Warn(StringTable.Lookup(309350), new Object[] { zipPath });
            // Moves the zip onto the F_current path and reports true; the result of TryMoveFile is
            // not consulted.
            lorriRo.Utilities.Paths.TryMoveFile(zipPath, text);
            return true;
        }
    }
    /// <summary>
    /// Returns zero before the first Tick, while LastUpdateTime still has zero milliseconds;
    /// otherwise the application time elapsed since the last Tick recorded it.
    /// </summary>
    public Time GetElapsedTime()
    {
        if (this.LastUpdateTime.Milliseconds == 0L)
        {
            return Time.Zero;
        }
        return lorriRo.Time.ApplicationTime - this.LastUpdateTime;
    }
    public Time LastUpdateTime
    {
        get
        {
            return this.lastUpdateTime;
        }

        private set
        {
            lastUpdateTime = value;
        }
    }
    /// <summary>
    /// On every call it queues the elevation-data warning for after the next paint, advances
    /// application time, records it as LastUpdateTime and schedules a clock sync 12 s later. The
    /// first call also runs the trial check and bumps the account counter when an account exists.
    /// It then either prompts about ADS-B logging after 2 s or calls ScheduleStartupTasks directly.
    /// </summary>
    public void Tick()
    {
        AppState.Map.ExecuteAfterNextPaint(new Action(this.WarnIfElevationDataMissing));
        lorriRo.Time.UpdateApplicationTime();
        this.LastUpdateTime = lorriRo.Time.ApplicationTime;
        lorriRo.Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(12L), new Action(ActionCache.Instance.SynchronizeClock));
        if (this.isFirstRun)
        {
            // The flag is cleared before the one-time work, so even if a later step throws, the
            // next Tick will not run that work again.
            this.isFirstRun = false;
            SubscriptionManager.CheckTrialStatus();
            if (SubscriptionManager.Instance.CurrentAccount != null)
            {
                SubscriptionManager.Instance.CurrentAccount.wdn++;
            }
            if (AppState.AppSettings.EnableAdsbLogging)
            {
                lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(2L), new Action(this.PromptAdsbLogging));
            }
            else
            {
                this.ScheduleStartupTasks();
            }
        }
    }
}
