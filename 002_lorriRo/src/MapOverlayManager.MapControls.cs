/*
 * Creates the map's on-screen overlay controls, registers them with the map, and rebuilds the
 * instrument controls from the saved instrument group. BuildMapControls runs the sequence: it
 * loads the instrument group, creates the buttons, then adds the radar timestamp label and the
 * message, simulation, flight and user location controls. Those non-button controls are
 * constructed only when a boot log is passed; a call with a null log re-adds the instances already
 * held in the fields. RebuildInstrumentControls reuses controls cached by instrument type in
 * instrumentControls, and calls itself once more when setup reports a change. Clicking the radar
 * label toggles animation on whichever radar layer is active and restyles the label to show
 * whether an animation was started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using lorriRo;
using lorriRo.Application;
using static lorriRo.Airport;
using static lorriRo.Charts;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using static lorriRo.Radar;
using RadarLayer = lorriRo.Radar.MapLayer;

internal partial class MapOverlayManager
{ 
    /// <summary>
    /// Enables CompassBox only when a is true, but in instrument configuration mode keeps it
    /// visible even while it is disabled.
    /// </summary>
    private void SetPlatePictureVisibility(bool a)
    {
        CompassBox.Enabled = a == true;
        if (a == true || AppState.IsInstrumentConfigMode == true)
        {
            CompassBox.Visible = true;
        }
        else
        {
            CompassBox.Visible = false;
        }
    }

    /// <summary>
    /// Hiding also stops the throbbing, but showing does not start it, so IsThrobbing has to be set
    /// separately.
    /// </summary>
    private void SetPlateThrobberState(bool a)
    {
        mapIcon6.Enabled = a == true;

        if (a == true)
        {
            mapIcon6.Visible = true;
        }
        else
        {
            mapIcon6.Visible = false;
            mapIcon6.IsThrobbing = false;
        }
    }

    /// <summary>
    /// Decides whether ScaleButton is shown through a chain of fallbacks, tried in order. The first
    /// is an already active state. Next, the plate layer must be showing on screen with a
    /// non-legend chart, while not exiting and not in instrument panel mode. After that comes an
    /// image layer rendering an airport that has a diagram, and last a closeup airport in view that
    /// has a diagram. Sketch mode then overrides any of these and hides the button.
    /// </summary>
    private void RefreshPlateButtonState(GeorefPlateLayer a)
    {
        bool b;
        if (isActive == true)
        {
            b = true;
        }
        else if (a != null)
        {
            if (a.IsShowing == true && a.IsOnScreen == true
                && AppServices.AppSettings.IsExiting == false
                && AviationMap.Instance.IsInstrumentPanelMode == false
                && a.CurrentChart.IsLegend == false)
            {
                b = true;
            }
            else
            {
                b = false;
            }
        }
        else
        {
            b = false;
        }

        if (b == false)
        {
            // Consulted only when neither isActive nor the plate layer gave a reason to show the
            // button.
            if (ImageLayer.IsInstanceRendering == true)
            {
                var aerodrome = ImageLayer.Instance.CurrentAirport;
                if (aerodrome.MoreInfo.HasDiagram == true)
                {
                    b = true;
                }
            }
        }

        if (b == false)
        {
            // Checked last, so a valid closeup airport with a diagram enables the button even with
            // a null plate layer and no image layer rendering.
            var aerodrome = AviationMap.Instance.GetCloseupAirportInView();
            if (aerodrome.IsValid == true)
            {
                if (aerodrome.MoreInfo.HasDiagram == true)
                {
                    b = true;
                }
            }
        }

        if (b == true)
        {
            // Sketch mode wins over every earlier reason.
            if (AviationMap.Instance.IsSketchMode == true)
            {
                b = false;
            }
        }

        ScaleButton.Enabled = b;
        if (b == true)
        {
            // Runs before the exiting and instruments-panel checks, so it still happens when those
            // checks end up hiding the button.
            LoadMissedApproachFromChart();
            ScaleButton.Visible = true;

            // Enabled was already set to true, so in this case the button stays enabled but
            // invisible.
            if (AppServices.AppSettings.IsExiting == true
                || AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel)
            {
                ScaleButton.Visible = false;
                return;
            }

            // Nothing here clears isActive. Once it is set, the first branch makes b true on every
            // later call unless sketch mode overrides it.
            if (isActive == false && a != null && a.CurrentChart != null && a.CurrentChart.IsDiagram == false)
            {
                isActive = true;
            }

            return;
        }
        ScaleButton.Visible = false;
    }

    /// <summary>
    /// A non-null boot log a marks a full build. Only then are the text, message, simulation,
    /// flight and user location controls constructed and configured. A call with a null log re-adds
    /// the existing instances, so they must already have been created by an earlier call. b and c
    /// are only passed on to LoadInstrumentGroup.
    /// </summary>
    public void BuildMapControls(BootLog a, bool b, string c)
    {
        var d = (a != null) == true;

        ClearOverlays();

        if (d == true)
        {
            a.Add("Creating panel controls");
        }

        LoadInstrumentGroup(a, b, c);

        if (d == true)
        {
            a.Add("Panel controls done");
        }

        // Shared y for the bottom-row buttons: height minus twice DefaultTimeoutSeconds minus 4.
        // For example, a height of 480 with 30 gives 480 - 60 - 4 = 416.
        int f = Constants.Height - DefaultTimeoutSeconds * 2 - 4;
        // CompassBox, mapIcon6 and AirportLayerBox get this bottom y; the other buttons are
        // created at (1, 1).
        CreateButton(ref CompassBox, "btnControlPanelOff", new Point(0, f), new Size(76, 76), CloseActiveChartForm);
        // Starts the button disabled and, outside instrument configuration mode, hidden.
        SetPlatePictureVisibility(false);
        CompassBox.IsOffScreen = true;

        CreateButton(ref ScaleButton, "btnDiagramOn", new Point(1, 1), new Size(76, 76), ShowChartOptions);
        CreateButton(ref MiddleRightButton, "btnMapZoomIn", new Point(1, 1), new Size(76, 76), ActivateSketchMode);
        CreateButton(ref LowerRightButton, "btnMapZoomOut", new Point(1, 1), new Size(76, 76), DeactivateSketchMode);
        CreateButton(ref mapIcon6, "btnControlPanelOn", new Point(0, f), new Size(76, 76), OnMapControlUpdate);
        CreateButton(ref ChartButton, "btnNav", new Point(1, 1), new Size(76, 76), ProcessMapAction);
        CreateButton(ref RangeRingButton, "btnDiagramPreview", new Point(1, 1), new Size(76, 76), ShowNearbyFind);
        CreateButton(ref NorthUpButton, "btnDiagramFullscreen", new Point(1, 1), new Size(76, 76), RunDeferredAction);
        CreateButton(ref SketchToggleButton, "btnDiagramZoomOut", new Point(1, 1), new Size(76, 76), ShowInstrumentsSettingsMenu);
        CreateButton(ref AltitudeButton, "btnDiagramZoomIn", new Point(1, 1), new Size(76, 76), HandleSketchMouseDown);
        AltitudeButton.HandlesHoldDown = true;
        CreateButton(ref InstrumentTrackButton, "btnDiagramPrevious", new Point(1, 1), new Size(76, 76), HandleLookupEnabled);
        CreateButton(ref TrackUpBox, "btnDiagramNext", new Point(1, 1), new Size(76, 76), HandleLookupDisabled);
        CreateButton(ref AirportViewButton, "btnPanControlOn", new Point(1, 1), new Size(76, 76), HandleMapMenuRequest);
        CreateButton(ref MainMapPicture, "btnPanControlOff", new Point(1, 1), new Size(76, 76), ShowMainMenuPopup);
        CreateButton(ref AirportLayerBox, "btnRPZSelectedOn", new Point(0, f), new Size(76, 76), HandleMapSelect);
        CreateButton(ref MapModeButton, "btnNextWeather", new Point(1, 1), new Size(76, 76), ShowActiveChartLayer);
        CreateButton(ref ZoomInButton, "btnPlayWeather", new Point(1, 1), new Size(76, 76), ShowLegendOrChartMenu);
        CreateButton(ref CenterOwnButton, "btnTFR", new Point(1, 1), new Size(76, 76), NextPage);
        CreateButton(ref PrevRouteButton, "btnWaypoint", new Point(1, 1), new Size(76, 76), PreviousPage);
        CreateButton(ref HeadingBox, "btnAircraft" + (Constants.IsLandscapeMode ? "Landscape" : ""), new Point(1, 1), new Size(76, 76), RotateMapBy90);

        // SketchPanelButton and ClearSketchButton share ExitSketchModeSafely. Likewise, each pen,
        // highlighter, eraser and pan pair below shares one handler.
        CreateButton(ref SketchPanelButton, "btnGearDownLit", new Point(1,1), new Size(76, 76), ExitSketchModeSafely);
        SketchPanelButton.HandlesHoldDown = true;

        CreateButton(ref PenButton, "btnPERFOn", new Point(1, 1), new Size(76, 76), TogglePenMode);
        CreateButton(ref SecondPenButton, "btnPERFOff", new Point(1, 1), new Size(76, 76), TogglePenMode);
        CreateButton(ref HighlighterButton, "btnRouteOn", new Point(1,1 ), new Size(76, 76), ToggleHighlighterMode);
        CreateButton(ref ShapeButton, "btnRouteOff", new Point(1, 1), new Size(76, 76), ToggleHighlighterMode);
        CreateButton(ref EraseButton, "btnMultiOn", new Point(1, 1), new Size(76, 76), SetEraserModeFromMenu);
        CreateButton(ref EraseModeButton, "btnMultiOff", new Point(1, 1), new Size(76, 76), SetEraserModeFromMenu);
        CreateButton(ref UndoButton, "btnLandingOn", new Point(1, 1), new Size(76, 76), UndoSketchCommand);
        CreateButton(ref ClearSketchButton, "btnGearDownDim", new Point(1, 1), new Size(76, 76), ExitSketchModeSafely);
        CreateButton(ref RedoButton, "btnFlapExtendLit", new Point(1,1), new Size(76, 76), RedoSketchCommand);
        CreateButton(ref SketchExtraButton, "btnFlapRetractLit", new Point(1, 1), new Size(76, 76), ClearSketchCommand);
        CreateButton(ref SketchSaveButton, "btnFlapRetractDim", new Point(1, 1), new Size(76, 76), ShowSketchContextMenu);
        CreateButton(ref PanOnButton, "btnGPSOn", new Point(1, 1), new Size(76, 76), TogglePanning);
        CreateButton(ref PanOffButton, "btnGPSOff", new Point(1, 1), new Size(76, 76), TogglePanning);

        // MiddleRightButton and LowerRightButton, the sketch mode on and off buttons, get both
        // ClickOnMouseDown and HandlesHoldDown.
        MiddleRightButton.HandlesHoldDown = true;
        MiddleRightButton.ClickOnMouseDown = true;

        LowerRightButton.HandlesHoldDown = true;
        LowerRightButton.ClickOnMouseDown = true;

        if (d == true)
        {
            RadarNoticeText = new TextControl();

            // High-density screens get a larger label, 178 by 80 instead of 152 by 70.
            if (FontScaling.isHighDensity == true)
            {
                RadarNoticeText.Size = new Size(178, 80);
            }
            else
            {
                RadarNoticeText.Size = new Size(152, 70);
            }

            RadarNoticeText.outline = MapStyleCatalog.LighterGrayPen;

            // Both radar layers report timestamp visibility through UpdateMessage, so this one
            // label serves whichever layer is active.
            NexradLayer.SetTimeStampVisibility = UpdateMessage;
            RadarLayer.SetTimeStampVisibility = UpdateMessage;

            RadarNoticeText.Visible = false;
            RadarNoticeText.CurrentFont = FontScaling.Font11Bold;
            RadarNoticeText.Clickable = true;
            RadarNoticeText.Click += HandleRadarLabelClick;
            // Starts in the idle white-on-black style.
            ApplyRadarLabelStyle(false);
        }

        // Added on every build, so a rebuild without a boot log reuses the label created earlier.
        AppState.Map.AddMapControl("loopRadarTimeStamp", RadarNoticeText, true);
        RadarNoticeText.Overlays[0].AlphaFactor = 180;
        RadarNoticeText.Overlays[0].Visible = false;

        if (d == true)
        {
            a.Add("Creating ConnectionMessageControl");

            MessageView = new MessageControl();

            // Only a compact portrait layout gets the narrower 400 width; every other combination
            // gets 440.
            if (Constants.IsCompactLayout == false || Constants.IsPortraitMode == false)
            {
                MessageView.Size = new Size(440, 40);
            }
            else
            {
                MessageView.Size = new Size(400, 40);
            }
        }

        AppState.Map.AddMapControl("ConnectionMessageControl", MessageView, true);
        // The control stays visible while its first overlay is hidden and fully transparent.
        MessageView.Visible = true;
        MessageView.Overlays[0].Visible = false;
        MessageView.Overlays[0].AlphaFactor = 0;

        if (d == true)
        {
            a.Add("Creating SimulationControl");

            MapControl = new SimulationControl();
            MapControl.Visible = false;
        }

        AppState.Map.AddMapControl("SimuControl", MapControl, true);

        if (d == true)
        {
            a.Add("Creating FlightControl");

            StatusText = new TextControl();
            StatusText.CurrentFont = FontScaling.Font12Bold;
            StatusText.Clickable = true;
            StatusText.Click += ShowContextMenu;


            if (FontScaling.isHighDensity == true)
            {
                StatusText.Size = new Size(220, 35);
            }
            else
            {
                StatusText.Size = new Size(200, 30);
            }

            StatusText.Visible = false;
        }

        AppState.Map.AddMapControl("FlightControl", StatusText, true);

        if (d == true)
        {
            a.Add("Creating UserLocationControl");
            MapImage = new MapImageControl("btnUserLocation", "btnUserLocationDisabled");
            MapImage.Clickable = false;
            MapImage.Visible = false;
        }

        AppState.Map.AddMapControl("UserLocationControl", MapImage, true);

        if (d == true)
        {
            a.Add("Loading control panels");
        }

        // Layout, fade state and touch refresh run last, after every control has been registered
        // with the map.
        LayoutControls();
        IsFadedOut = true;
        RefreshTouchState();
        AppState.Map.OnTouched();
    }

    /// <summary>
    /// Adds the self-test entry only while not in flight; during flight a click on the flight text
    /// does nothing.
    /// </summary>
    private void ShowContextMenu(MapControl a)
    {
        if (FlightPhaseManager.Instance.IsInFlight == false)
        {
            var popupMenu = new PopupMenu(
                "Panel Control Menu",
                Coordinate.Null,
                Platform.Instance.AbsMousePosition,
                null);

            popupMenu.AddItem("Flight Self Test...", "IconEDITORS", OnMenuItemSelected);
            popupMenu.HighlightLastItem();
            popupMenu.Show();
        }
    }

    private void OnMenuItemSelected(Coordinate a, Point b, object c)
    {
        // The flag is set before UpdateMapOverlays so the refresh sees it.
        IsStatusSuppressed = true;
        UpdateMapOverlays();
    }

    private void HandleRadarLabelClick(MapControl a)
    {
        ToggleRadarAnimation();
    }

    /// <summary>
    /// True for three seconds after being set to true, because the setter stores the expiry time.
    /// Setting false stores Time.Zero instead.
    /// </summary>
    public bool IsTemporarilyShown { get { return Time.ApplicationTime < blinkStartTime; } set
        {
            blinkStartTime = value == true
                ? Time.ApplicationTime + Time.FromSeconds(3)
                : Time.Zero;
        }
    }

    /// <summary>
    /// Returns false outside the temporary window. Inside it, the radar layer answers when it is
    /// active, otherwise the Nexrad layer.
    /// </summary>
    public bool CanAnimateRadar()
    {
        if (IsTemporarilyShown == true)
        {
            if (RadarLayer.IsActiveLayer == false)
            {
                return NexradLayer.Instance.CanAnimate;
            }
            return RadarLayer.Instance.CanAnimate();
        }
        return false;
    }

    /// <summary>
    /// Uses the same layer choice as CanAnimateRadar.
    /// </summary>
    public bool IsRadarAnimating()
    {
        if (IsTemporarilyShown == true)
        {
            if (RadarLayer.IsActiveLayer == false)
            {
                return NexradLayer.IsAnimatingNow;
            }
            return RadarLayer.IsAnimatingNow;
        }
        return false;
    }

    /// <summary>
    /// Each while loop below leaves through break on its first pass, so they act as conditionals.
    /// The radar layer takes priority, and Nexrad is handled only when the radar layer is inactive
    /// and Nexrad is active. The label turns to the animating style only when an animation was
    /// actually started. Stopping an animation, or finding nothing able to animate, restores the
    /// idle style.
    /// </summary>
    public void ToggleRadarAnimation()
    {
        var animationStarted = false;

        while (true)
        {
            if (RadarLayer.IsActiveLayer != true)
            {
                while (NexradLayer.IsActiveLayer)
                {
                    if (NexradLayer.IsAnimatingNow == false)
                    {
                        while (NexradLayer.Instance.CanAnimate)
                        {
                            NexradLayer.Instance.Animate(9999);
                            animationStarted = true;
                            break;
                        }
                    }
                    else
                    {
                        NexradLayer.Instance.StopAnimation();
                    }

                    break;
                }
                break;
            }

            if (RadarLayer.IsAnimatingNow == false)
            {
                while (RadarLayer.Instance.CanAnimate() == true)
                {
                    RadarLayer.Instance.Animate(9999);
                    animationStarted = true;
                    break;
                }
            }
            else
            {
                RadarLayer.Instance.StopAnimation();
            }

            break;
        }

        ApplyRadarLabelStyle(animationStarted);
    }

    /// <summary>
    /// a true gives the animating style of dark red on white with a red outline; false restores
    /// white on black with a light gray outline.
    /// </summary>
    private void ApplyRadarLabelStyle(bool a)
    {
        while (a != false)
        {
            RadarNoticeText.ForeColor = iColors.Red_Darker;
            RadarNoticeText.MouseDownForeColor = iColors.Black;
            RadarNoticeText.BackColor = iColors.White;
            RadarNoticeText.MouseDownBackColor = iColors.White;
            RadarNoticeText.outline = MapStyleCatalog.RedPen1;

            return;
        }

        RadarNoticeText.ForeColor = iColors.White;
        RadarNoticeText.MouseDownForeColor = iColors.Black;
        RadarNoticeText.BackColor = iColors.Black;
        RadarNoticeText.MouseDownBackColor = iColors.White;
        RadarNoticeText.outline = MapStyleCatalog.LighterGrayPen;
    }

    /// <summary>
    /// Backed by blinkCounter. Only this class can set it, and LoadInstrumentGroup does so from the
    /// saved group index.
    /// </summary>
    public int ActiveGroupIndex
    {
        get
        {
            return blinkCounter;
        }
        private set
        {
            blinkCounter = value;
        }
    }

    /// <summary>
    /// Any exception is logged and swallowed, so a failure leaves whatever instruments were built
    /// before it was thrown.
    /// </summary>
    public void LoadInstrumentGroup(BootLog a, bool b, string c)
    {
        string d = default;
        List<InstrumentInfo> e = null;

        try
        {
            if (AppState.Map.IsInstrumentPanelMode != b)
            {
                Log.Warn("Province {pro}", new object[] { b });
            }

            // An index past the end falls back to group 0; for example, index 3 with two groups
            // becomes 0. With an empty group list it also becomes 0, and the lookup below then
            // throws into the catch.
            if (AppState.StateStore.ActiveInstrumentGroup > AppState.InstrumentOptions.InstrumentGroups.Count - 1)
            {
                AppState.StateStore.ActiveInstrumentGroup = 0;
            }

            ActiveGroupIndex = AppState.StateStore.ActiveInstrumentGroup;

            d = AppState.InstrumentOptions.InstrumentGroups[ActiveGroupIndex].Name;
            e = AppState.InstrumentOptions.InstrumentGroups[ActiveGroupIndex].InstrumentInfos;

            RebuildInstrumentControls(d, e, a, c, true);

            CountdownTimer.Tick();
        }
        catch (Exception ee)
        {
            Log.ErrorLimited("Error loading instrument panel {panel:l} {e:l}", 
                new object[] { e, ee });
        }
    }

    /// <summary>
    /// Removes every current instrument from the map. Then, unless exiting or in sketch mode, it
    /// adds one control per instrument info, skipping clocks and any type CreateByType cannot
    /// build. Controls are cached per type, so two infos of the same type share one control, and
    /// the later info's Info value replaces the earlier one.
    /// </summary>
    public void RebuildInstrumentControls(string a, List<InstrumentInfo> b, BootLog c, string d, bool e)
    {
        CountdownTimer.TimerInstrument.ClearInstrumentSlots();
        Log.Info("Ugg 1 {a} {c} {d}", new object[] { a, b.Count, d });

        foreach (var i in AppState.Instruments)
        {
            AppState.Map.RemoveMapControl(i);
            i.OnInstrumentRemoved();
        }

        // Cleared only after the loop, because removing items from the list while enumerating it
        // would throw.
        AppState.Instruments.Clear();

        if (c != null)
        {
            c.Add("Loaded instrument panel with controls: " + b.Count);
        }

        // These early returns leave the panel empty, since the old instruments are already
        // removed.
        if (AppServices.AppSettings.IsExiting == true)
        {
            return;
        }

        if (AviationMap.Instance.IsSketchMode == true)
        {
            return;
        }

        foreach (var i in b)
        {
            if (i.Type == InstrumentType.Clock)
            {
                continue;
            }

            InstrumentControl ee;
            if (instrumentControls.TryGetValue(i.Type, out ee) == false)
            {
                ee = InstrumentControl.CreateByType(i.Type);

                if (ee == null)
                {
                    continue;
                }

                instrumentControls.Add(i.Type, ee);
            }

            ee.Info = i;
            ee.Location = new Point(i.X, i.Y);
            ee.IsDirty = true;
            AppState.Instruments.Add(ee);
            AppState.Map.AddMapControl("Instrument" + i.Type.ToString(), ee);
            ee.OnInstrumentAdded();
            // Writing the clamped position back into the info keeps the corrected coordinates in
            // the stored layout.
            ee.ClampToValidPosition();
            i.X = ee.Location.X;
            i.Y = ee.Location.Y;
        }

        var hasCtrl = false;

        // With e true, any instrument whose OnSetupComplete reports a change triggers one full
        // rebuild with e false. That second pass skips this step, so it cannot recurse again.
        if (e == true)
        {
            foreach (var i in AppState.Instruments)
            {
                hasCtrl |= i.OnSetupComplete(b);
                i.Reset();
            }
        }

        if (hasCtrl)
        {
            RebuildInstrumentControls(a, b, c, d, false);
            return;
        }

        if (c != null)
        {
            c.Add(StringTable.Lookup(306168));
        }

        // Reached only on the final pass, so the overlays refresh once per rebuild.
        UpdateMapOverlays();
        AppState.Map.ClearFinalImage();
    }
}
