/*
 * Builds and runs the application's main window. StartApplication creates and shows it and sends
 * WPF dispatcher exceptions to the log. The constructor requires initialized constants, forces
 * en-US culture, records the UI thread, and sets up full-screen or windowed mode with closing and
 * activation handlers. When the window has loaded, it creates the MapOverlayManager and runs
 * TryInitialize, which sets up the platform, map, timers, settings and GPS. If that fails, it
 * offers to move the settings file aside and then exits. In windowed mode, moving this window
 * drags every open form by the same offset.
 */
using lorriRo;
using lorriRo.Forms;
using System;
using System.Drawing.Imaging;
using System.Threading;

internal class MainWindow2 : FormBase
{
    /// <summary>
    /// Set in the constructor, so the most recently constructed window wins.
    /// </summary>
    public static MainWindow2 Instance { get; private set; }

    /// <summary>
    /// Created only by TryInitialize on the first-run branch and never started there; it stays null
    /// until then, which TimerEnabled guards against.
    /// </summary>
    public System.Windows.Forms.Timer refreshTimer;
    /// <summary>
    /// Window origin in scaled units with the content offset removed, computed once in
    /// OnWindowLoaded.
    /// </summary>
    public System.Drawing.Point lastPoint;
    /// <summary>
    /// Read right after LoadWindowLayout; true selects borderless full screen and a zero content
    /// offset.
    /// </summary>
    public static bool isCompactLayout;
    /// <summary>
    /// OnShown uses this as the window brightness when it exceeds 10.
    /// </summary>
    public static int retryCount;
    /// <summary>
    /// Baseline position used to compute how far the window moved between LocationChanged events.
    /// </summary>
    private System.Windows.Point AppLocationBeforeMoving;

    internal MapOverlayManager mapRenderer;
    internal static DateTime? lastUpdateTime;

    public static void StartApplication() 
    {
        // MainForm is assigned again in OnWindowLoaded, once the window has loaded.
        AppState.MainForm = new MainWindow2();

        AppState.MainForm.Show();

        // Catch errors in the WPF code and pipe them into lorriRo's error catching system:
        System.Windows.Application.Current.DispatcherUnhandledException += HandleErrorInWpfPanels;
    }

    /// <summary>
    /// Only logs the exception; e.Handled is left unchanged.
    /// </summary>
    private static void HandleErrorInWpfPanels(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) 
    {
        Log.Error($"{nameof(MainWindow2)}.{nameof(StartApplication)}(): Caught an error of type " + e.Exception.GetType().ToString(), e.Exception);
    }

    public bool TimerEnabled {
        // Reports false before the timer exists, and the setter does nothing in that case.
        get { return refreshTimer != null && refreshTimer.Enabled; }
        set {
            if (refreshTimer != null)  refreshTimer.Enabled = value;
        }
    }

    public override void Refresh()
    {
        // The caller name passed in tags which code asked for the map presentation refresh.
        if (AppState.Map != null) AppState.Map.Presentation.RefreshPresentation(nameof(MainWindow2) + "." + nameof(Refresh));
        base.Refresh();
    }

    public MainWindow2()
    {
        // Throws before Instance is assigned, so a failed construction leaves any previous
        // Instance in place.
        if (!Constants.WasInitialized) throw new Exception("The application constants must be initialized first, for this form to be created.");

        Instance = this;

        // The culture is built with useUserOverride false, so number and date formatting ignores
        // user customisations.
        ApplyCulture(Thread.CurrentThread);
        
        // Only the first window records threads, and both UI and worker point to the same thread.
        if (AppState.UiThread == null) AppState.UiThread = AppState.WorkerThread = Thread.CurrentThread;
        Log.Info(StringTable.Lookup(176311));

        // Heavy initialization waits for Loaded so the window exists before the map and platform
        // are built.
        Window.Loaded += OnWindowLoaded;

        DetermineFullScreenMode();

        lorriRo.Application.BootLog.Instance.Add(StringTable.Lookup(176354));
    }

    public void ApplyCulture(Thread thread)
    {
        System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US", false);
        thread.CurrentUICulture = thread.CurrentCulture = culture;
    }

    private void DetermineFullScreenMode()
    {
        // The layout must be loaded before isCompactLayout is read below.
        LoadWindowLayout();
        Window.IsMainWindow = true;

        if (isCompactLayout)
        {
            Window.SetFullScreen(true);
            Window.WindowState = System.Windows.WindowState.Maximized;
            Window.Dimming = 0;
            Window.Brightness = 0;
            Window.StayOnTop = false;
            Window.WindowStyle = System.Windows.WindowStyle.None;
        }
        else
        {
            Window.SetFullScreen(false);
            // Movement tracking is registered only in windowed mode, so full-screen windows never
            // drag other forms.
            Window.LocationChanged += MainForm_LocationChanged;
        }

        // On close, state is force-saved, the replaced plan is cleared and the active flight plan
        // is saved, all before the platform exits.
        Window.Closing += (sender, e) => {
            AppState.StateStore.SaveIfNeeded(true);

            AppState.ReplacedPlan = null;
            AppState.ActiveFlightPlan.SaveActive();
            Platform.Instance.ExitApplication(null, null);
        };

        Window.Activated += MainForm_Activated;
        SetBusy(false);
    }

    private void MainForm_LocationChanged(object sender, EventArgs e)
    {
        System.Windows.Point tlController = Window.PointToScreen(new System.Windows.Point());

        lorriRo.Platforms.Platform_iPad.AppLocation = new System.Drawing.Point((int)tlController.X, (int)tlController.Y);

        // When skipped, the baseline is still updated at the end, so the next delta counts only
        // from here. For example, a move from (100,50) to (130,40) shifts each open form by +30
        // and -10.
        if (AppState.IsReady && !FormBase.IsDragging)
        {
            double deltaX = Window.PositionX - AppLocationBeforeMoving.X;
            double deltaY = Window.PositionY - AppLocationBeforeMoving.Y;

            try
            {
                // The flag is cleared in finally even if moving a form throws.
                FormBase.IsMovingForms = true;

                foreach (IForm item in FormBase.OpenForms)
                {
                    FormBase currentForm = item as FormBase;
                    currentForm.Window.PositionX += deltaX;
                    currentForm.Window.PositionY += deltaY;
                }
            }
            finally
            {
                FormBase.IsMovingForms = false;
            }
        }

        AppLocationBeforeMoving = new System.Windows.Point(Window.PositionX, Window.PositionY);
    }

    private void OnDisplaySettingsChanged(object sender, EventArgs e)
    {
        // Waits 250 ms before reading the screen size.
        Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(250), () =>
        {
            // Any difference from the original physical screen size counts as portrait. For
            // example, 1920x1080 turning into 1080x1920 sets the flag, and so would any other
            // resolution change.
            bool isPortraitForm = new System.Drawing.Size((int)System.Windows.SystemParameters.PrimaryScreenWidth, (int)System.Windows.SystemParameters.PrimaryScreenHeight) != Constants.OriginalPhysicalScreenSize;
            AppServices.IsFormInPortraitMode = isPortraitForm;
            if (AppServices.IsFormInPortraitMode)
            {
                AppState.MapEventRouter.ApplyOrientation(Constants.IsPortraitMode ? DisplayOrientationMode.VerticalForm : DisplayOrientationMode.HorizontalForm, true);
            }
        });
    }

    private void OnWindowLoaded(object sender, EventArgs e)
    {
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // The router must exist before TryInitialize, which calls SetPixelFormat and Initialize on
        // it.
        mapRenderer = new MapOverlayManager();
        AppState.MapEventRouter = mapRenderer;
        mapRenderer.Reset();
        mapRenderer.RefreshSnapshot();
        AppState.MainForm = this;

        if (!TryInitialize())
        {
            string message = StringTable.Lookup(176383);
            // Choosing OK first deletes any file at the target path, then moves the settings file
            // there. Either way the application exits.
            if (iMessageBox.ShowModal(this, message, StringTable.Lookup(176669), iMessageBox.Buttons.OKCancel, StringTable.Lookup(176754), StringTable.Lookup(59037)) == iDialogResult.OK)
            {
                lorriRo.Utilities.Paths.TryDeleteFile(Constants.UserDir + StringTable.Lookup(176705));
                System.IO.File.Move(lorriRo.Application.Settings.FilePath, Constants.UserDir + StringTable.Lookup(176705));
            }
            Platform.Instance.ExitApplication(null, null);
        }

        if (MainProgram.CloseSplashMethod != null) MainProgram.CloseSplashMethod.Invoke();

        if (isCompactLayout)
            Window.ContentOffset = new System.Drawing.Point(0, 0);
        else
            Window.ContentOffset = new System.Drawing.Point(5, 5);

        System.Windows.Point topLeft = Window.PointToScreen(new System.Windows.Point());
        System.Windows.Point hundredDown = Window.PointToScreen(new System.Windows.Point(0d, 100d));
        // Converts screen pixels to logical units. At 150% scaling the 100-unit probe spans 150
        // pixels, giving scale 0.667, so topLeft.X 300 with offset 5 gives x = 196 after
        // truncation.
        double scale = 100d / (hundredDown.Y - topLeft.Y);
        double x = scale * (topLeft.X - Window.ContentOffset.X);
        double y = scale * (topLeft.Y - Window.ContentOffset.Y);
        lastPoint = new System.Drawing.Point((int)x, (int)y);
        Log.Info(StringTable.Lookup(176718), x, y, topLeft, hundredDown, Window.ContentOffset);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // OnShown is called directly from OnLoad.
        OnShown();
    }

    protected override void OnShown()
    {
        base.OnShown();

        if (!Constants.IsDataUpdateComplete()) AppState.MapEventRouter.CheckDataReady();

        // Brightness is written only when the stored count is above 10 and differs from the
        // current value.
        if (retryCount > 10 && Window.Brightness != retryCount) Window.Brightness = retryCount;

        TopMost = true;
        // The window stays on top for three seconds after it is shown, then releases.
        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(3), () => { TopMost = false; });
    }

    internal bool TryInitialize()
    {
        bool success = false;

        try
        {
            Log.Info(StringTable.Lookup(176826));

            // First run creates the platform, pixel format, subscription timer and scroll timer. A
            // later run rewrites the completion marker and clears the stalled-render flag instead.
            if (AppState.Map == null)
            {
                // Instantiate the platform:
                Platform.Instance = new lorriRo.Platforms.Platform_iPad();

                mapRenderer.SetPixelFormat(PixelFormat.Format32bppRgb, 32);
                SubscriptionManager.StartEvaluationTimer();

                refreshTimer = new System.Windows.Forms.Timer();
                refreshTimer.Interval = 250;
                refreshTimer.Tick += OnScrollTick;

                // Deletes the completion marker when the data file named in the string table is
                // missing.
                if (!lorriRo.Utilities.Paths.FileExists(Constants.DataDir + StringTable.Lookup(6501))) lorriRo.Utilities.Paths.TryDeleteFile(Constants.DataUpdateCompleteFile);
            }
            else
            {
                DataUpdateManager.WriteCompleteMarker();
                AppState.MapEventRouter.IsRenderStalled = false;
            }

            Log.Initialize();

            // Either initialization stage returning false ends the method with false, but finally
            // still runs.
            if (!mapRenderer.Initialize()) return false;

            lorriRo.Application.BootLog.Instance.Add(StringTable.Lookup(176793));

            // An existing map is reused when this runs again.
            if (AppState.Map == null) AppState.Map = new AviationMap();

            if (!mapRenderer.InitializeApplication()) return false;

            AlertForm.Initialize();

            AppState.Map.StartRendering(this, StringTable.Lookup(176891));

            // Whenever the map image is painted, repaint the instrument:
            AppState.Map.ImagePainted += lorriRo.SerialDevices.GyroController.RenderInstrument;

            mapRenderer.ApplyDisplayMode(false);
            // Night mode changes re-apply the display mode.
            AppState.NightModeChanged += mapRenderer.RefreshDisplayMode;

            // Writes a tick to the log file every 200 ms.
            AppServices.AppSettings.CreateTimer(StringTable.Lookup(176881), 200, OnLogTimerTick).Enabled = true;

            Log.Info(StringTable.Lookup(176838));
            lorriRo.Application.BootLog.Instance.Add(StringTable.Lookup(1722));

            AviationMap.Instance.OnNextMapRender += OnFirstMapRender;
            // Leaves startup mode after the next map paint.
            AppState.Map.ExecuteAfterNextPaint(OnFirstPaint);

            AppServices.AppSettings.LoadStartupSettings();

            lorriRo.Application.GpsWatcher.Startup();

            success = true;  // Success here.
        }
        catch (Exception exception) { Log.Error("At the approximate end of " + nameof(MainWindow2) + "." + nameof(TryInitialize) + " Error: ", exception); success = false; }
        finally { if (AppState.Map == null || !AppState.MapEventRouter.IsRenderStalled) lorriRo.Application.BootLog.Instance.Close(); }

        return success;
    }

    private void OnFirstMapRender() { Log.Info(StringTable.Lookup(179512)); }

    private void OnLogTimerTick(object sender, EventArgs e) { Log.WriteTickToLogFile(); }

    private void OnFirstPaint() { AppServices.AppSettings.SetStartupMode(false); }

    public void OnScrollTick(object sender, EventArgs e) 
    {
        // The non-short-circuit | evaluates both counts. For example, PendingScrollX 2 and
        // PendingRedrawCount 0 call ManualScroll(30, 0). The timer turns itself off once both are
        // zero.
        if (mapRenderer.PendingRedrawCount != 0 | mapRenderer.PendingScrollX != 0)
            AppState.Map.ManualScroll(mapRenderer.PendingScrollX * 15, mapRenderer.PendingRedrawCount * 15);
        else
            refreshTimer.Enabled = false;
    }

    private void MainForm_Activated(object sender, EventArgs e)
    {
        // Once the app is ready, activation no longer resets the content offset.
        if (AppState.IsReady) 
            return;

        if (isCompactLayout)
            Window.ContentOffset = new System.Drawing.Point(0, 0);
        else
            Window.ContentOffset = new System.Drawing.Point(5, 5);
    }
}
