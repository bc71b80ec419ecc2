using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using lorriRo;

internal partial class MapOverlayManager {
    private void WarnIfElevationDataMissing() {
        if (!lorriRo.Elevations.ElevationService.Instance.IsElevationDataAvailable()) {
            AppState.Map.ExecuteAfterNextPaint(new Action(ShowElevationMissingMessage));
        }
    }

    private void ShowElevationMissingMessage() {
        lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(309473), StringTable.Lookup(309765), lorriRo.iMessageBox.Buttons.OK);
    }

    private void PromptAdsbLogging() {
        AppState.AppSettings.EnableAdsbLogging = false;
        AppState.AppSettings.Save();
        lorriRo.iMessageBox.HighlightButtonIndex = 2;
        lorriRo.iDialogResult result = lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(309857), StringTable.Lookup(309953), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(163923), StringTable.Lookup(2132));
        if (result == lorriRo.iDialogResult.Yes) {
            lorriRo.Adsb.AdsbDevice.ToggleAdsbLogging(true);
        }
        ScheduleStartupTasks();
    }

    private void ScheduleStartupTasks() {
        if (!AppServices.DisclaimerAccepted) {
            lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(2), new Action(ScheduleStartupTasks));
            return;
        }
        lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(2), new Action(RunStartupTasks));
    }

    private void RunStartupTasks() {
        lorriRo.Application.WhatsNewHandler.ShowWhatsNewIfNotYetAccepted();
        try {
            lorriRo.Constants.InitializeSoftwareVersion();
            lorriRo.Application.ThreadHandler.CreateThread(StringTable.Lookup(309981), new Action(FetchServerVersionInfo)).Start();
        } catch (Exception ex) {
            lorriRo.Log.Warn(StringTable.Lookup(304432), new object[]{ex});
        }
        bool synchronized = false;
        lorriRo.Radar.Client.SynchronizeWithServer(true, ref synchronized);
    }

    private void CheckDataUpdateAge() {
        if (AppServices.AppSettings.OpenDialog != null) {
            lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(2), new Action(CheckDataUpdateAge));
            return;
        }
        if (AppState.DisplayState.TicksOfLastDataUpdate == 0L) {
            return;
        }
        DateTime now = lorriRo.Time.UtcNow;
        TimeSpan sinceWarning = TimeSpan.FromTicks(now.Ticks - AppState.DisplayState.TicksOfLastUpdateWarning);
        if (sinceWarning.TotalDays < 1d) {
            return;
        }
        AppState.DisplayState.TicksOfLastUpdateWarning = now.Ticks;
        AppState.DisplayState.Save();
        DateTime lastUpdate = new DateTime(AppState.DisplayState.TicksOfLastDataUpdate);
        TimeSpan age = TimeSpan.FromTicks(now.Ticks - AppState.DisplayState.TicksOfLastDataUpdate);
        int days = (int)Math.Round(age.TotalDays);
        if (LatestSoftwareVersion > lorriRo.Constants.SoftwareVersionNumber) {
            if (lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(304492), StringTable.Lookup(304616), lorriRo.iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.Yes) {
                lorriRo.Platform.Instance.GetSoftwareUpdate();
                lorriRo.Platform.Instance.ExitApplication(null, null);
                return;
            }
        }
        if (days < 30) {
            if (days < 1) {
                return;
            }
            if (AppState.DisplayState.VersionOfLastDataUpdate >= AppState.MapEventRouter.LatestDataVersion) {
                return;
            }
        }
        lorriRo.Log.Warn(StringTable.Lookup(304583), new object[]{AppState.DisplayState.TicksOfLastDataUpdate, lastUpdate, age.TotalDays, AppState.DisplayState.VersionOfLastDataUpdate, AppState.MapEventRouter.LatestDataVersion});
        string reason = days >= 30 ? StringTable.Lookup(304255) : StringTable.Lookup(304187);
        lorriRo.iDialogResult result = lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(54121) + reason + StringTable.Lookup(304319), StringTable.Lookup(305061), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(305085), StringTable.Lookup(305032));
        IsDataUpdatePending = true;
        if (result == lorriRo.iDialogResult.Yes) {
            AppServices.AppSettings.ShowDownloadCatalog();
        }
    }

    public int LatestDataVersion {
        get {
            return blinkTicks;
        }
        private set {
            blinkTicks = value;
        }
    }

    public int LatestSoftwareVersion {
        get {
            return blinkPhase;
        }
        private set {
            blinkPhase = value;
        }
    }

    public bool IsSoftwareUpdateAvailable {
        get {
            return isBlinking;
        }
        private set {
            isBlinking = value;
        }
    }

    private int ReadIntegerLine(StringReader reader) {
        string line = reader.ReadLine();
        int colon = line.IndexOf(':');
        string text = line.Substring(colon + 1);
        int value = 0;
        lorriRo.Utilities.TryParse(text, ref value);
        return value;
    }

    public int NextRequestNumber() {
        fadeTicks++;
        return fadeTicks;
    }

    private void FetchServerVersionInfo() {
        try {
            if (lorriRo.Constants.IsNetworkCapable && AppServices.IsWebAccessAllowed) {
                lorriRo.Log.Info(StringTable.Lookup(305040), new object[0]);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.Lookup(305142) + NextRequestNumber());
                request.Timeout = 7000;
                using (WebResponse response = request.GetResponse()) {
                    StreamReader streamReader = new StreamReader(response.GetResponseStream());
                    string content = streamReader.ReadToEnd();
                    streamReader.Close();
                    StringReader reader = new StringReader(content);
                    LatestDataVersion = ReadIntegerLine(reader);
                    ReadIntegerLine(reader);
                    ReadIntegerLine(reader);
                    ReadIntegerLine(reader);
                    int softwareVersion = ReadIntegerLine(reader);
                    reader.Close();
                    LatestSoftwareVersion = softwareVersion;
                    IsSoftwareUpdateAvailable = lorriRo.Constants.SoftwareVersionNumber > LatestSoftwareVersion;
                }
            }
        } catch (Exception ex) {
            lorriRo.Log.Warn(StringTable.Lookup(304687), new object[]{ex.Message});
        }
        lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(CheckDataUpdateAge));
    }

    public bool InitializeApplication() {
        lorriRo.Application.BootLog bootLog = lorriRo.Application.BootLog.Instance;
        try {
            lorriRo.NavDB.StaticString.Initialize();
            lorriRo.RouteData.RouteData_CurrentProjection.AirplaneStateUpdater = new Action<lorriRo.Data.AircraftState>(UpdateAircraftState);
            InitializeMap(bootLog);
            AppState.Map.Initialize();
            bootLog.Add(StringTable.Lookup(304738));
            AppState.StateStore = lorriRo.Data.PersistentState.Load(lorriRo.Constants.UserDir + StringTable.Lookup(17656));
            if (lorriRo.AviationMap.Instance.IsNonGeorefPlatesMode || lorriRo.AviationMap.Instance.IsInstrumentPanelMode) {
                AppState.StateStore.CurrentMapModeType = lorriRo.AviationMap.ModeType.Vector;
            }
            bootLog.Add(StringTable.Lookup(304760));
            MigrateLegacyFiles();
            bootLog.Add(StringTable.Lookup(304711));
            if (AppState.AppSettings.AutoTrackInterval == default(TimeSpan)) {
                AppState.AppSettings.AutoTrackInterval = TimeSpan.FromSeconds(30d);
            }
            AppState.Map.AutoTrackIntervalMsec = (int)AppState.AppSettings.AutoTrackInterval.TotalMilliseconds;
            AppState.Map.AutoTracking = AppState.AppSettings.AutoTrackMode;
            if (AppState.AppSettings.AirspaceAlertDistanceTime == default(TimeSpan)) {
                AppState.AppSettings.AirspaceAlertDistanceTime = TimeSpan.FromMinutes(5d);
            }
            if (AppState.AppSettings.AirspaceAlertDistanceNauticalMiles == 0) {
                AppState.AppSettings.AirspaceAlertDistanceNauticalMiles = 20;
            }
            AppState.Map.CurrentMap.IsThrobbing = AppState.AppSettings.ElevationHighlights.IsFlashing;

            List<lorriRo.SerialDevices.ISerialDeviceController> controllers = new List<lorriRo.SerialDevices.ISerialDeviceController>();
            controllers.Add(SystemInitializer.Instance.AdsbSerialController);
            controllers.Add(SystemInitializer.Instance.Gyro);
            controllers.Add(SystemInitializer.Instance.NmeaOutput);
            controllers.Add(SystemInitializer.Instance.NmeaInput);
            new lorriRo.SerialDevices.SerialDeviceControllerMediator(SystemInitializer.Instance.AdsbSerialController, controllers);
            bootLog.Add(StringTable.Lookup(304800));
            ApplySettingsToLayers();

            bootLog.Add(StringTable.Lookup(304771));
            AppState.Gps = SystemInitializer.Instance.GpsSource;
            if (LogFolderOverride != null) {
                AppState.Gps.LogFolder = LogFolderOverride;
            } else {
                AppState.Gps.LogFolder = lorriRo.Utilities.Paths.RenameFolder(lorriRo.Constants.UserDir + StringTable.Lookup(304786), lorriRo.Constants.UserDir + StringTable.Lookup(304792), false);
            }
            lorriRo.Utilities.Paths.EnsureDirectoryExists(AppState.Gps.LogFolder, false);

            ConfigureGps();
            lorriRo.EFIS.Instance.Initialize();
            AppState.InstrumentOptions = lorriRo.MapControls.InstrumentSettings.Load();
            AppState.ActiveFlightPlan = new lorriRo.FlightPlan();
            AppServices.AppSettings.AreControlsLaidOut = false;
            bootLog.Add(StringTable.Lookup(304871));
            BuildMapControls(bootLog, false, StringTable.Lookup(304840));
            bootLog.Add(StringTable.Lookup(303373));
            lorriRo.Alerting.AlertManager.Instance.Configure(AppState.Map, AppState.Gps, SystemInitializer.Instance.AdsbHardware);
            lorriRo.Alerting.AlertManager.Instance.AlertsUpdated += new Action(UpdateAlertIndicator);
            lorriRo.Application.AutoTaxiController.Instance.Initialize();
            bootLog.Add(StringTable.Lookup(304886));
            ReloadRoute();
            lorriRo.WaypointList.RouteUpdated += new Action<lorriRo.WaypointList>(ShowAirspaceCheck);
            lorriRo.Time.UpdateApplicationTime();
            lorriRo.Log.Info(StringTable.Lookup(304848), new object[0]);
            lorriRo.Platform.DisplayOrientation.SetOrientation(AppState.DisplayState.DeviceOrientation);

            DateCheckState dateCheck = new DateCheckState();
            dateCheck.ExpiryDate = new DateTime(2020, 10, 31);
            DateTime warningStart = dateCheck.ExpiryDate - TimeSpan.FromDays(11d);
            if (lorriRo.Time.Now > warningStart) {
                lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(dateCheck.ShowExpiryMessage));
            }

            DataSynchronizer.ShowReportOnNextTick();
            lorriRo.Elevations.ElevationService.Instance.IsElevationDataAvailable();
            bootLog.Add(StringTable.Lookup(303460));
            lorriRo.Coordinate center = AppState.Map.CenterLocation;
            if (center.IsNull) {
                AppState.Map.CenterLocation = AppState.Map.AirplaneLocation.Location;
            }
            UpdateAircraftState(AppState.AircraftStatus);
            LoadHistory();
            if (AppState.Map.ZoomLevel < 11) {
                AppState.Map.ZoomLevel = 11;
            }
            LastUpdateTime2 = AppState.StateStore.LastFullWeatherUpdateTime;
            lorriRo.Winds.Database.LastUpdateTime = LastUpdateTime2;
            lorriRo.Radar.Client.TimeOfLastSynch = AppState.StateStore.LastRadarUpdateTime;
            lorriRo.Radar.MapLayer.MostRecentTimeStamp = AppState.StateStore.LastRadarUpdateTime;
        } catch (Exception ex) {
            lorriRo.Log.Error(StringTable.Lookup(303480), new object[]{ex});
            return false;
        }
        lorriRo.Platform.Instance.Tick += new Action(lorriRo.MapControls.AnalogValue.UpdateAllInstances);
        AppServices.AppSettings.CreateTimer(StringTable.Lookup(303445), 1000, new EventHandler(OnUpdateTimerTick)).Enabled = true;
        bottomMargin = lorriRo.Constants.IsPortraitMode ? (lorriRo.Constants.IsCompactLayout ? 50 : 66) : (lorriRo.Constants.IsCompactLayout ? 160 : 180);
        lorriRo.Application.WatchDog.Start();
        TryRefreshMap();
        if (refreshTimer == null) {
            refreshTimer = AppServices.AppSettings.CreateTimer(StringTable.Lookup(303528), 7000, new EventHandler(OnUpdateTimerElapsed));
            refreshTimer.Enabled = true;
            lorriRo.FlightPhaseManager.Instance.Updated += new Action(OnFlightPhaseUpdated);
            lorriRo.MapControl.AnyClick += new Action<lorriRo.MapControl, System.Drawing.Point>(HandleMapTouch);
        }
        lorriRo.Radar.StartUpdating_Delayed();
        lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(5), new Action(lorriRo.Data.DataSharing.Instance.ListenForFlightPlan));
        if (lorriRo.Log.IsClockWrong()) {
            ScheduleClockCheck();
        }
        lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(ActionCache.Instance.MarkStartupComplete));
        return true;
    }

    private void ScheduleClockCheck() {
        lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMinutes(1), new Action(ActionCache.Instance.WarnIfClockWrong));
    }

    private void TryRefreshMap() {
        try {
            AppServices.AppSettings.Refresh();
        } catch (Exception ex) {
            lorriRo.Log.Error(StringTable.Lookup(303544), new object[]{ex});
        }
    }

    public bool IsScrolling {
        get {
            return ScrollTimer != null && ScrollTimer.Enabled;
        }
        set {
            if (value && ScrollTimer == null) {
                ScrollTimer = new lorriRo.Application.Timer(StringTable.Lookup(303512), 250, new EventHandler(OnScrollTimerTick));
            }
            if (ScrollTimer != null) {
                ScrollTimer.Enabled = value;
            }
        }
    }

    public void OnScrollTimerTick(object sender, EventArgs e) {
        if (PendingRedrawCount != 0 || PendingScrollX != 0) {
            AppState.Map.ManualScroll(PendingScrollX * 15, PendingRedrawCount * 15);
            return;
        }
        ScrollTimer.Enabled = false;
    }

    public bool TryStartApplication(Action beforeInitialize) {
        lorriRo.Log.Info(StringTable.Lookup(303593), new object[0]);
        if (bootStarted) {
            return true;
        }
        bootStarted = true;
        try {
            lorriRo.Time.UpdateApplicationTime();
            lorriRo.Log.Initialize();
            string osVersion;
            DeviceProfile.GetOsVersionLabel(out osVersion);
            lorriRo.Log.Info(StringTable.Lookup(303565), new object[]{lorriRo.Constants.IsPortraitMode ? StringTable.Lookup(303104) : StringTable.Lookup(303158), osVersion});
            if (!lorriRo.NavDB.IsDatabaseInstalled) {
                lorriRo.Log.Warn(StringTable.Lookup(303113), new object[0]);
                lorriRo.Utilities.Paths.TryDeleteFile(lorriRo.Constants.DataUpdateCompleteFile);
            }
            if (!Initialize()) {
                return false;
            }
            lorriRo.Application.BootLog.Instance.Add(StringTable.Lookup(303227));
            ScrollTimer = new lorriRo.Application.Timer(StringTable.Lookup(303512), 250, new EventHandler(OnScrollTimerTick));
            lorriRo.Application.BootLog.Instance.Add(StringTable.Lookup(176793));
            if (AppState.Map == null) {
                AppState.Map = new lorriRo.AviationMap();
            }
            if (beforeInitialize != null) {
                beforeInitialize();
            }
            if (!InitializeApplication()) {
                return false;
            }
            AppServices.AppSettings.EndStartupMode();
            AppState.Map.StartRendering(this, StringTable.Lookup(176891));
            AppState.Map.ImagePainted += new Action(lorriRo.SerialDevices.GyroController.RenderInstrument);
            ApplyDisplayMode(false);
            AppState.NightModeChanged += new Action(RefreshDisplayMode);
            lorriRo.Application.BootLog.Instance.Add(StringTable.Lookup(1722));
            lorriRo.Time.IsStartupComplete = true;
            AppState.Map.ExecuteAfterNextPaint(new Action(DisableMapRedraw));
            AppServices.AppSettings.CreateTimer(StringTable.Lookup(176881), 200, new EventHandler(OnLogTick)).Enabled = true;
            lorriRo.Log.Info(StringTable.Lookup(176838), new object[0]);
            ScheduleLayoutRefresh();
            return true;
        } catch (Exception ex) {
            lorriRo.Log.Error(StringTable.Lookup(303188), new object[]{ex});
            return false;
        } finally {
            lorriRo.Application.BootLog.Instance.Close();
        }
    }

    private void OnLogTick(object sender, EventArgs e) {
        lorriRo.Log.WriteTickToLogFile();
    }

    private void ScheduleLayoutRefresh() {
        AppServices.AppSettings.CreateTimer(StringTable.Lookup(303281), 10, new EventHandler(OnLayoutRefreshTick)).Enabled = true;
    }

    private void OnLayoutRefreshTick(object sender, EventArgs e) {
        AppServices.AppSettings.RefreshMapLayout();
    }

    private void DisableMapRedraw() {
        AppServices.AppSettings.SetUpdatesEnabled(false);
    }

    public void OnShutdown() {
    }

    private void OnFlightPhaseUpdated() {
        UpdateAircraftState(AppState.AircraftStatus);
    }

    private bool IsLogCurrent(string path, int minimumDate) {
        if (!lorriRo.Utilities.Paths.FileExists(path)) {
            lorriRo.Log.Warn(StringTable.Lookup(303236), new object[]{path});
            return false;
        }
        TextReader reader = null;
        string firstLine = null;
        int date = 0;
        try {
            reader = File.OpenText(path);
            firstLine = reader.ReadLine();
            reader.Close();
            reader = null;
            date = -1;
            string datePart = firstLine.Substring(5, 10);
            char separator = datePart.Contains('-') ? '-' : '/';
            string[] parts = datePart.Split(new char[]{separator});
            if (parts.Length == 3) {
                int month = int.Parse(parts[0]);
                int day = int.Parse(parts[1]);
                date = int.Parse(parts[2]) * 10000 + month * 100 + day;
                if (date >= minimumDate) {
                    return true;
                }
            }
            lorriRo.Log.Error(StringTable.Lookup(303340), new object[]{path, date, firstLine});
            return false;
        } catch (Exception ex) {
            lorriRo.Log.Error(StringTable.Lookup(303874), new object[]{path, ex});
            return false;
        } finally {
            if (reader != null) {
                reader.Close();
            }
        }
    }
}
