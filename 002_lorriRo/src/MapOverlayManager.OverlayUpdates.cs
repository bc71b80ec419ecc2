/*
 * Recomputes the map overlay state each time UpdateMapOverlays runs, then schedules and starts the
 * periodic weather and data refresh. UpdateMapOverlays defers control visibility changes and ends
 * the deferral in its finally block. Inside, it sets quick-draw mode, the layer and track-up
 * controls, instrument alpha and the blinking GPS/config status banner, then fades idle overlays
 * after no touch. The update half shares NextUpdateTime, activeUpdateInterval and
 * IsPhaseOverridden: phase changes and resume pick an interval and schedule a time.
 * TryUpdateWeather starts a low-priority loop only once that time has passed and no other update
 * is running.
 */
using System;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Application;
using static lorriRo.Charts;
using lorriRo.MapControls;
using lorriRo.MapLayers;

internal partial class MapOverlayManager
{
    public void UpdateMapOverlays()
    {
        // The finally block ends the visibility deferral even when an exception is logged or the
        // early return below fires, so the deferral is never left switched on.
        try
        {
            lorriRo.MapControl.DeferVisibilityChanges(true);
            // A change of map mode or of zoomed-airport view triggers a relayout, except in
            // instrument panel mode; only the zoomed flag is recorded here.
            if ((AviationMap.Instance.Mode != this.LastMapMode) || (this.WasZoomedAirportView != AviationMap.Instance.IsZoomedAirportView))
            {
                this.WasZoomedAirportView = AviationMap.Instance.IsZoomedAirportView;
                if (!AviationMap.Instance.IsInstrumentPanelMode)
                {
                    this.LayoutControls();
                }
            }
            // The radar notice is hidden once radar is off the map, quick-draw is active, or the
            // map type is below Vector.
            if (((this.RadarNoticeText != null) && this.RadarNoticeText.Visible) && ((Radar.IsShownOnMap == false) || AppState.Map.QuickDrawMode || (AppState.Map.MapModeType < AviationMap.ModeType.Vector)))
            {
                this.RadarNoticeText.Visible = false;
            }
            lorriRo.Obstruction.Layer.IsVectorMode = AppState.Map.MapModeType == AviationMap.ModeType.Vector;
            lorriRo.Obstruction.Layer.UpdateShown();
            if (this.AirportLayerBox == null)
            {
                // Without the airport layer box the rest is skipped, including the touch-fade
                // logic after the finally block.
                return;
            }
            // Quick-draw covers any drag, pan/zoom animation, pending scroll or redraw,
            // suppression, or services not yet initialized; it is then turned off in instrument
            // panel and sketch modes.
            bool quickDraw = (this.IsMouseDragging || AppState.Map.MouseIsDown || AppState.Map.IsRouteDragging || this.MapSuppressed || AppState.Map.IsPanZoomAnimating) || ((this.PendingScrollX != 0) || (this.PendingRedrawCount != 0) || !AppServices.IsInitialized);
            quickDraw = quickDraw && !AppState.Map.IsInstrumentPanelMode && !AppState.Map.IsSketchMode;
            // The map is only flagged as changed when the quick-draw state actually flips, which
            // avoids a redraw request on every pass.
            if (AppState.Map.QuickDrawMode != quickDraw)
            {
                AppState.Map.QuickDrawMode = quickDraw;
                AppState.Map.SetMapChanged(StringTable.Lookup(315698));
            }
            bool zoomedAirportView = AviationMap.Instance.IsZoomedAirportView;
            bool hideLayerBox = this.IsNonGeorefPlatesActive | zoomedAirportView;
            // Plates mode counts as non-georeferenced only if the active plate layer's chart lacks
            // georef info; this flag later disables the track-up controls.
            bool nonGeorefPlates = AviationMap.Instance.IsNonGeorefPlatesMode;
            if (nonGeorefPlates)
            {
                GeorefPlateLayer activeLayer = Controller.ActiveLayer;
                if (((activeLayer != null) && (activeLayer.CurrentChart != null)) && activeLayer.CurrentChart.HasGeorefInfo)
                {
                    nonGeorefPlates = false;
                }
            }
            // Every map box is made visible first; UpdateMapBoxVisibility at the end can then
            // adjust them.
            foreach (MapPictureBox box in this.mapBoxes)
            {
                box.Visible = true;
            }
            bool showLayerBox = !hideLayerBox && !this.InstrumentPanelActive && (AviationMap.Instance.IsVFRorIFR || ((AppState.Map.CurrentTileLayer != null) && (AviationMap.Instance.MapModeType != AviationMap.ModeType.Custom)));
            this.AirportLayerBox.Visible = showLayerBox;
            this.SetPlatePictureVisibility(this.CompassBox.Enabled);
            // Auto-taxi blocking applies only while tracking the airplane with pitch/yaw
            // auto-update. It is then blocked if ground airport display is off, auto-taxi is on,
            // or the airplane is not on the ground.
            bool autoTaxiBlocked = AppState.Map.TrackingAirplane && EFIS.Instance.AutoUpdatePitchYaw && (!AppState.AppSettings.AutoDisplayAirportsWhenOnGround || AutoTaxiController.Instance.IsEnabled || !FlightPhaseManager.Instance.IsOnGround);
            bool showThrobber = !autoTaxiBlocked && !this.InstrumentPanelActive && !AppServices.AppSettings.IsSplitView && (AppState.Map.MapModeType != AviationMap.ModeType.NonGeorefPlates) && !AviationMap.Instance.IsSketchMode;
            this.SetPlateThrobberState(showThrobber);
            GeorefPlateLayer plateLayer = Controller.ActiveLayer;
            this.RefreshPlateButtonState(plateLayer);
            // Track-up controls are only touched while the instrument track button is on screen;
            // one of the pair shows depending on whether orientation is TrackUp.
            if (this.InstrumentTrackButton.IsOffScreen == false)
            {
                bool notTrackUp = AppState.AppSettings.MapOrientation != lorriRo.Map.OrientationMode.TrackUp;
                this.InstrumentTrackButton.Visible = notTrackUp;
                this.TrackUpBox.Visible = !notTrackUp;
                this.TrackUpBox.Enabled = !this.InstrumentPanelActive && !nonGeorefPlates;
                this.InstrumentTrackButton.Enabled = this.TrackUpBox.Enabled;
            }
            if (this.IsNonGeorefPlatesActive)
            {
                this.HeadingBox.Enabled = AppState.AppSettings.MapOrientation != lorriRo.Map.OrientationMode.TrackUp;
                // The previous-route and center buttons stay visible on plates but are enabled
                // only when the active chart has more than one file.
                bool hasMultipleFiles = (AppState.ActiveChart != null) && (AppState.ActiveChart.Filenames.Count > 1);
                this.PrevRouteButton.SetVisibleAndEnabled(true, hasMultipleFiles);
                this.CenterOwnButton.SetVisibleAndEnabled(true, hasMultipleFiles);
            }
            foreach (InstrumentControl instrument in AppState.Instruments)
            {
                instrument.Visible = instrument.IsRelevant;
            }
            // In quick-draw, map boxes and instruments drop to alpha 64 (0x40). Instruments drawn
            // straight to the screen cannot take an alpha, so they are hidden instead.
            if (quickDraw)
            {
                foreach (MapPictureBox box in this.mapBoxes)
                {
                    box.AlphaFactor = 0x40;
                }
                foreach (InstrumentControl instrument in AppState.Instruments)
                {
                    if (instrument.IsRenderedDirectToScreen)
                    {
                        instrument.Visible = false;
                    }
                    else
                    {
                        instrument.AlphaFactor = 0x40;
                    }
                }
                this.IsFadedOut = true;
                this.currentAlpha = 0x40;
                this.FadeOverlays(0x40);
            }
            else
            {
                // Outside quick-draw the remembered alpha becomes RenderAlpha, which
                // RefreshTouchState later applies, while instruments return to 256.
                this.currentAlpha = RenderAlpha;
                foreach (InstrumentControl instrument in AppState.Instruments)
                {
                    instrument.AlphaFactor = 0x100;
                }
            }
            // The status banner is shown in instrument config mode, or for a GPS signal problem
            // outside quick-draw. The branches below rebuild its image only when its text differs
            // or it was dismissed.
            if (AppState.IsInstrumentConfigMode || (AppState.Gps.SignalProblem && !AppState.Map.QuickDrawMode))
            {
                bool changed = false;
                bool hidden = this.IsStatusSuppressed || AppServices.AppSettings.IsSplitView || (SketchModeManager.Instance.Mode != lorriRo.SketchMode.None);
                if (AppState.Gps.HasFix && ((this.StatusText.Text != StringTable.Lookup(315667)) || this.IsDismissed))
                {
                    changed = true;
                    this.StatusText.Text = StringTable.Lookup(315667);
                    this.StatusText.BackColor = new iColor(iColors.Gray, iColors.Gray_Dark);
                    this.StatusText.ForeColor = this.PrimaryTextColor;
                    this.StatusText.outline = this.alertTextStyle;
                    this.StatusText.GenerateMessageImage();
                    hidden = false;
                }
                else if (!AppState.Gps.HasFix && ((this.StatusText.Text != StringTable.Lookup(315747)) || this.IsDismissed))
                {
                    changed = true;
                    // When the fix is lost at or before Landing and the flight plan does not
                    // default the course to the target waypoint, the airplane course is reset to
                    // zero.
                    if (((AviationMap.Instance != null) && (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Landing)) && !AppState.ActiveFlightPlan.ShouldDefaultCourseToTargetWaypoint())
                    {
                        AviationMap.Instance.AirplaneCourse = Angle.Zero;
                    }
                    // The warning is logged only on the transition into the no-fix text, not on
                    // every pass that rebuilds a dismissed banner.
                    if (this.StatusText.Text != StringTable.Lookup(315747))
                    {
                        Log.Warn(StringTable.Lookup(315768), new object[0]);
                    }
                    this.StatusText.Text = StringTable.Lookup(315747);
                    this.StatusText.BackColor = new iColor(iColors.Red, iColors.Red_Dark);
                    this.StatusText.ForeColor = this.PrimaryTextColor;
                    this.StatusText.outline = this.darkGrayPalette;
                    this.StatusText.GenerateMessageImage();
                    hidden = false;
                }
                else if (AppState.IsInstrumentConfigMode && ((this.StatusText.Text != StringTable.Lookup(315812)) || this.IsDismissed))
                {
                    changed = true;
                    this.StatusText.Text = StringTable.Lookup(315812);
                    this.StatusText.BackColor = new iColor(iColors.Gray_Dark, iColors.Gray_Darker);
                    this.StatusText.ForeColor = this.PrimaryTextColor;
                    this.StatusText.outline = this.alertTextStyle;
                    this.StatusText.GenerateMessageImage();
                    hidden = false;
                }
                // While in flight the banner cannot be suppressed, whatever split view, sketch
                // mode or earlier dismissal say.
                if (hidden && FlightPhaseManager.Instance.IsInFlight)
                {
                    hidden = false;
                }
                this.IsDismissed = false;
                this.StatusText.Visible = !hidden && !AviationMap.Instance.IsMouseDown;
                this.StatusText.Clickable = AppState.IsInstrumentConfigMode == false;
                this.StatusText.MouseDownBackColor = this.StatusText.BackColor;
                this.StatusText.MouseDownForeColor = this.StatusText.ForeColor;
                // After a text change the control is removed and re-added so the map takes its
                // newly generated image.
                if (changed)
                {
                    AppState.Map.RemoveMapControl(this.StatusText);
                    AppState.Map.AddMapControl(this.StatusText.Name, this.StatusText, true);
                }
                // The blink toggles every 700 ms of application time: outline width 4 or 1, a
                // black or no text outline, primary or blink text colour. For example, a blinkTime
                // of 1000 ms and a current time of 1701 ms toggles and sets the next toggle at
                // 2401 ms.
                if (!hidden && (this.StatusText.outline != null) && (Time.ApplicationTime.Milliseconds > this.blinkTime.Milliseconds))
                {
                    this.blinkTime = Time.ApplicationTime + Time.FromMilliseconds(700L);
                    this.blinkOn = !this.blinkOn;
                    this.StatusText.outline.Width = this.blinkOn ? 4 : 1;
                    this.StatusText.TextOutlineColor = this.blinkOn ? new iColor(iColors.Black) : null;
                    this.StatusText.ForeColor = this.blinkOn ? this.PrimaryTextColor : this.BlinkTextColor;
                    this.StatusText.GenerateMessageImage();
                    this.StatusText.IsDirty = true;
                    this.StatusText.Container.ImageManager.SetDirty(StringTable.Lookup(315836));
                }
            }
            else
            {
                // Suppression is cleared only outside quick-draw, so a drag in progress does not
                // bring back a dismissed banner.
                if (AppState.Map.QuickDrawMode == false)
                {
                    this.IsStatusSuppressed = false;
                }
                this.StatusText.Visible = false;
            }
            bool showZoom = !this.InstrumentPanelActive;
            this.MiddleRightButton.SetVisibleAndEnabled(showZoom, AppState.Map.CanZoomIn);
            this.LowerRightButton.SetVisibleAndEnabled(showZoom, AppState.Map.CanZoomOut);
            if (!AppServices.AppSettings.IsSplitView)
            {
                AppState.Map.Orientation = AppState.AppSettings.MapOrientation;
            }
            this.UpdateMapBoxVisibility();
        }
        catch (Exception ex)
        {
            Log.ErrorLimited(StringTable.Lookup(315785), new object[] { ex });
        }
        finally
        {
            // DeferVisibilityChanges(false) returns whether deferred changes need applying;
            // instrument failures are logged separately so they do not mask the main error.
            if (lorriRo.MapControl.DeferVisibilityChanges(false))
            {
                try
                {
                    foreach (InstrumentControl instrument in AppState.Instruments)
                    {
                        instrument.ApplyVisibility();
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited(StringTable.Lookup(315899), new object[] { ex });
                }
            }
        }
        // Overlays fade after 1400 ms without a touch in non-georeferenced plates mode and after
        // 3000 ms otherwise. They do not fade in instrument panel or sketch mode, or when already
        // faded by quick-draw.
        int fadeDelay = (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates) ? 1400 : 3000;
        if (!this.InstrumentPanelActive && (AppState.Map.TimeSinceLastTouch().Milliseconds > fadeDelay) && !AviationMap.Instance.IsSketchMode)
        {
            if (!this.IsFadedOut)
            {
                this.IsTouchFaded = true;
                this.FadeOverlays(AppState.AppSettings.FadedAlpha);
            }
        }
        else
        {
            this.RefreshTouchState();
        }
    }

    /// <summary>
    /// Returns 192 (0xc0) in night mode and 256 (0x100) otherwise; UpdateMapOverlays stores it as
    /// the alpha to restore after quick-draw.
    /// </summary>
    public static int RenderAlpha
    {
        get
        {
            return (AppState.IsNightMode ? 0xc0 : 0x100);
        }
    }

    /// <summary>
    /// Clears the touch fade and restores the remembered alpha; the map is told it was touched only
    /// when FadeOverlays reports true.
    /// </summary>
    public void RefreshTouchState()
    {
        this.IsTouchFaded = false;
        if (this.FadeOverlays(this.currentAlpha))
        {
            AppState.Map.OnTouched();
        }
    }

    public void RefreshDisplayMode()
    {
        this.ApplyDisplayMode(AppState.IsNightMode);
    }

    public void ApplyDisplayMode(bool enabled)
    {
    }

    /// <summary>
    /// Exposes the static lastDataCheck value, which can only be changed inside this class.
    /// </summary>
    public static DateTime LastUpdateTime2
    {
        get
        {
            return lastDataCheck;
        }
        private set
        {
            lastDataCheck = value;
        }
    }

    public Time NextUpdateTime
    {
        get
        {
            return this.nextUpdateTime;
        }
        // Once an update has run (LastUpdateTime above zero), no time earlier than LastUpdateTime
        // + shortDelay is accepted. For example, a last update at 10000 ms with a 5000 ms
        // shortDelay turns a requested 12000 ms into 15000 ms.
        set
        {
            if (DataUpdateManager.LastUpdateTime.Milliseconds > 0L)
            {
                Time earliest = DataUpdateManager.LastUpdateTime + this.shortDelay;
                if (value < earliest)
                {
                    value = earliest;
                }
            }
            this.nextUpdateTime = value;
        }
    }

    /// <summary>
    /// Stores the new phase and sets the override flag, which makes TryUpdateWeather and the render
    /// watchdog stand down. It then schedules with the default interval, since -1 means now plus
    /// activeUpdateInterval.
    /// </summary>
    public void HandleFlightPhaseChange()
    {
        this.flightPhase = FlightPhaseManager.Instance.CurrentPhase;
        this.IsPhaseOverridden = true;
        this.SelectUpdateInterval(true);
        this.ScheduleNextUpdate(-1);
    }

    /// <summary>
    /// Clears the override and picks the weather or medium interval. A phase at or before Landing
    /// gets an update attempt 3 s out, subject to the setter clamp, and the mode resets to default
    /// after 3 s.
    /// </summary>
    public void HandleResumeApplication()
    {
        this.IsStatusSuppressed = false;
        FlightPhaseManager.OnResumeApplication();
        AdsbDevice.OnResumeApplication();
        this.IsPhaseOverridden = false;
        this.SelectUpdateInterval(false);
        if (this.flightPhase <= FlightPhase.Landing)
        {
            this.ScheduleNextUpdate(3);
        }
        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(3), new Action(this.ResetModeToDefault));
    }

    /// <summary>
    /// Counts consecutive checks while rendering stays idle and nothing blocks the check, and
    /// re-arms itself every 2 s through a delayed invoker. If a check finds rendering busy, a pinch
    /// in progress, a dialog open or the override set, no further check is scheduled.
    /// </summary>
    private void RunRenderWatchdog(int modeIndex)
    {
        ModeIndexInvoker invoker = new ModeIndexInvoker();
        invoker.Owner = this;
        invoker.ModeIndex = modeIndex;
        bool renderIdle = this.IsRenderStalled || !AppState.Map.IsRendering;
        if ((!this.IsPhaseOverridden && (AppServices.AppSettings.OpenDialog == null)) && renderIdle && !AppState.Map.IsPinchInProgress)
        {
            // Escalation by count: at 8 the render gate is cleared and rendering forced, at 9 the
            // stall flag is cleared, and at 10 or more a modal is shown and the app restarts. For
            // example, a call with 7 reaches 8.
            invoker.ModeIndex++;
            if (invoker.ModeIndex == 8)
            {
                AviationMap map = AviationMap.Instance;
                Log.Warn(StringTable.Lookup(315441), new object[] { this.IsRenderStalled, map.IsRendering, map.IsPinchInProgress, map.IsMultiTouch, map.IsBeingTouched, map.IsTouchDisabledUntilNextRender, map.MouseIsDown, AviationMap.EarliestTimeForNextRender });
                AviationMap.ClearEarliestTimeForNextRender(StringTable.Lookup(315503));
                if (!map.IsRendering)
                {
                    map.ForcedStartRendering(StringTable.Lookup(315515));
                    this.MessageView.AddMessage(10.0, StringTable.Lookup(315471));
                }
            }
            else if (invoker.ModeIndex == 9)
            {
                Log.Warn(StringTable.Lookup(315570), new object[] { this.IsRenderStalled, AppState.Map.IsRendering });
                if (this.IsRenderStalled)
                {
                    this.IsRenderStalled = false;
                }
            }
            if (invoker.ModeIndex >= 10)
            {
                Log.Error(StringTable.Lookup(315544), new object[0]);
                iMessageBox.ShowModal(null, StringTable.Lookup(315610), StringTable.Lookup(316238), iMessageBox.Buttons.OK);
                Platform.Instance.RestartApplication();
                return;
            }
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), new Action(invoker.InvokeModeChange));
            return;
        }
        invoker.ModeIndex = 0;
    }

    /// <summary>
    /// The default interval applies when called with true; otherwise alertDelay applies while the
    /// weather layer is on the map and mediumDelay when it is not.
    /// </summary>
    public void SelectUpdateInterval(bool useDefault)
    {
        if (useDefault)
        {
            this.activeUpdateInterval = this.defaultUpdateInterval;
            return;
        }
        if (WeatherLayer.IsShownOnMap)
        {
            this.activeUpdateInterval = this.alertDelay;
            return;
        }
        this.activeUpdateInterval = this.mediumDelay;
    }

    /// <summary>
    /// A negative value schedules one active interval from now and any other value schedules that
    /// many seconds; both go through the NextUpdateTime clamp.
    /// </summary>
    public void ScheduleNextUpdate(int seconds)
    {
        if (seconds < 0)
        {
            this.NextUpdateTime = Time.ApplicationTime + this.activeUpdateInterval;
            return;
        }
        this.NextUpdateTime = Time.ApplicationTime + Time.FromSeconds(seconds);
    }

    private void OnUpdateTimerElapsed(object sender, EventArgs e)
    {
        this.TryUpdateWeather();
    }

    /// <summary>
    /// Each guard returns without an update: in flight with in-flight updates disabled, phase
    /// override, stalled rendering, not yet due, a form whose base type matches the lookup, or an
    /// update or fetch already running.
    /// </summary>
    public void TryUpdateWeather()
    {
        if (!AppState.AppSettings.EnableInFlightWeatherUpdates && (FlightPhaseManager.Instance.CurrentPhase > FlightPhase.Landing))
        {
            return;
        }
        if (this.IsPhaseOverridden)
        {
            return;
        }
        if (this.IsRenderStalled)
        {
            return;
        }
        if (Time.ApplicationTime < this.NextUpdateTime)
        {
            return;
        }
        if ((AppServices.AppSettings.ActiveForm != null) && (AppServices.AppSettings.ActiveForm.BaseTypeName == StringTable.Lookup(32649)))
        {
            return;
        }
        if ((DataUpdateManager.Instance != null) || this.IsFetching)
        {
            Log.WarnLimited(StringTable.Lookup(316324), new object[] { DataUpdateManager.Instance });
            return;
        }
        // The next time is set before starting, so timer ticks during this update find it not yet
        // due.
        this.NextUpdateTime = Time.ApplicationTime + this.activeUpdateInterval;
        // The low-priority loop is created and started only once, with a 2000 ms (0x7d0) delay;
        // later calls reuse it and only set the pending flag.
        if (this.threadLoop == null)
        {
            this.threadLoop = ThreadLoop.CreateLowPriority(StringTable.Lookup(83803), new Action<ThreadLoop>(this.RunPeriodicUpdate));
            this.threadLoop.MillisecondDelay = 0x7d0;
            this.threadLoop.Start();
        }
        // The log shows the flag values as they were before the flag is set below.
        Log.Info(StringTable.Lookup(316400), new object[] { this.IsDatabaseUpdatePending, this.IsAdsbLinkActive });
        this.IsDatabaseUpdatePending = true;
    }

    /// <summary>
    /// Asks for an update now; if the setter clamp moved the time later, the last update was too
    /// recent, so a message is shown and nothing else happens.
    /// </summary>
    public void ShowUpdateStatus()
    {
        Time now = Time.ApplicationTime;
        this.NextUpdateTime = now;
        if (this.NextUpdateTime.Milliseconds != now.Milliseconds)
        {
            this.MessageView.AddMessage(5.0, StringTable.Lookup(316001));
            return;
        }
        // TryUpdateWeather may still refuse through its own guards; the radar quick sync and the
        // message below happen either way, with the message depending on whether the ADS-B link is
        // active.
        NexradLayer.IsShowForced = false;
        this.IsAutoRefreshPending = true;
        this.IsDataRequested = true;
        this.TryUpdateWeather();
        Radar.Client.TriggerQuickSynch();
        if (this.IsAdsbLinkActive)
        {
            this.MessageView.AddMessage(5.0, StringTable.Lookup(316377));
            return;
        }
        this.MessageView.AddMessage(5.0, StringTable.Lookup(315964));
    }
}
