/*
 * Carries out the map overlay's button and popup-menu actions: leaving a chart view, the sketch
 * drawing tools, turning chart pages, rotating the map and setting its orientation. LeaveChartView
 * restores a saved map snapshot and then decides whether the current chart stays on the map.
 * ExitSketchModeSafely and ShowLegendOrChartMenu can both hand off to LeaveChartView. The sketch
 * handlers share the penMode field with StopPanning and TogglePanning, which store the pen while
 * panning and put it back afterwards. Most actions end with LayoutControls or SetMapChanged so the
 * controls and the map redraw.
 */
using lorriRo;
using lorriRo.Application;
using static lorriRo.Charts;
using lorriRo.Sketching;

internal partial class MapOverlayManager
{
    #region Popup Menu button actions
    public void LeaveChartView(GeorefPlateLayer layer, bool forceLoadSelectedChart)
    {
        // Sketch mode takes precedence. Only the sketch exit runs and the chart view is left
        // untouched.
        if (AppState.MapEventRouter.IsSketchModeActive)
        {
            MapModeController.ExitSketchMode(AppState.CurrentView);
            return;
        }

        if (AppState.AppSettings.AutoDisplayAirportsWhenOnGround && AutoTaxiController.Instance.IsEnabled)
        {
            AutoTaxiController.Instance.Disable();
        }

        if (AppState.Map.IsZoomedAirportView)
        {
            if (AviationMap.Instance.IsGeorefMode)
            {
                var zoomedAirport = AppState.Map.ZoomedAirportInView;
                if (zoomedAirport.HasValue)
                {
                    // The diagram scale and view change happen only when a diagram or realview is
                    // showing or the zoom level is 7 or lower. In georef mode the zoomed airport
                    // is cleared either way.
                    if (AviationMap.Instance.IsDiagramOrRealviewShowing || AviationMap.Instance.ZoomLevel <= 7)
                    {
                        Controller.SetDiagramScale(zoomedAirport.Value.AirportCode);
                        AppState.ChangeView(StringTable.Lookup(46755) + zoomedAirport.Value.AirportCode.StringValue);
                    }
                }
                AppState.Map.ZoomedAirportInView = null;
            }
        }

        // A null layer gives a null chart. That skips the non-georef block, and the method ends at
        // the check below once the snapshot is restored.
        var currentChart = layer == null ? null : layer.CurrentChart;
        if (currentChart != null && AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
        {
            layer.PersistNonGeoChartCrop();
            AppState.ChangeView(currentChart.UniqueID);
            if (GeorefPlateLayer.GeoDiagramOverlay != null && currentChart.IsDiagram)
            {
                GeorefPlateLayer.GeoDiagramOverlay.CurrentChart = null;
            }
        }

        // The full-screen flag is read before it is reset, so the branches below still know
        // whether the chart was shown full screen.
        var showInFullScreen = FileSet.ShowInFullScreen;
        FileSet.ShowInFullScreen = false;

        // Picks the snapshot key. When the current view equals the first key, that key is used;
        // otherwise the second key is used.
        var currentMapSize = AppState.CurrentView == StringTable.Lookup(24946) ? StringTable.Lookup(24946) : StringTable.Lookup(46687);

        // After full screen was entered from realview and neither a diagram nor realview is
        // showing now, a dedicated snapshot is tried first. currentMapSize is the fallback when
        // that restore fails.
        if ((GeorefPlateLayer.WasFullScreenEnteredFromRealview) &&
            (!AviationMap.Instance.IsDiagramOrRealviewShowing))
        {
            GeorefPlateLayer.WasFullScreenEnteredFromRealview = false;
            if (!AppState.TryRestoreSnapshot(StringTable.Lookup(53309)))
            {
                AppState.TryRestoreSnapshot(currentMapSize);
            }
        }
        else
        {
            AppState.TryRestoreSnapshot(currentMapSize);
        }

        // Diagrams stay on the map unless forceLoadSelectedChart is set.
        if (currentChart == null || (currentChart.IsDiagram && !forceLoadSelectedChart))
        {
            return;
        }

        // Outcomes: full screen without georef info keeps things as they are. Full screen with
        // georef info and the force flag switches the map mode to the chart. Full screen with
        // georef info and no force flag turns plates off and clears the shown chart. Outside full
        // screen, a georeferenced chart stays and any other chart is cleared.
        if (showInFullScreen)
        {
            if (!currentChart.HasGeorefInfo)
            {
                return;
            }
            if (forceLoadSelectedChart)
            {
                Controller.SetMapModeToChart(currentChart);
                return;
            }
            AppState.AppSettings.ShowPlatesOnMap = false;
            Controller.ActiveLayer.Controller.ShowChart(null, true);
            return;
        }
        if (currentChart.HasGeorefInfo)
        {
            return;
        }
        AppState.AppSettings.ShowPlatesOnMap = false;
        Controller.ActiveLayer.Controller.ShowChart(null, true);
    }

    void ExitSketchModeSafely(lorriRo.MapControl sender)
    {
        // Taps that arrive before EarliestTimeToUndo are ignored entirely.
        if (Time.ApplicationTime < SketchModeManager.Instance.EarliestTimeToUndo)
            return;

        if (SketchModeManager.Instance.Mode == lorriRo.SketchMode.Sketch)
        {
            if (SketchModeManager.Instance.ShowSketchSelectionOnExit || sender.IsMouseDown)
            {
                // Stopping the session is deferred to the next tick instead of running inside this
                // handler.
                Platform.Instance.ExecuteOnNextTick(ActionCache.Instance.StopSession);
            }
        }
        SketchModeManager.Instance.ShowSketchSelectionOnExit = false;
        // Sketching began outside non-georef plates, but the map is now showing them.
        // LeaveChartView takes over, with prerendering and the next render held back. While sketch
        // mode is still active, LeaveChartView only calls MapModeController.ExitSketchMode.
        if (SketchModeManager.Instance.MapModeBeforeSketchMode != AviationMap.ModeType.NonGeorefPlates &&
            AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
        {
            AviationMap.Instance.ImageManager.DoNotPrerenderNextChangeScale = true;
            AviationMap.SetEarliestTimeForNextRender(StringTable.Lookup(316614), 1000);
            LeaveChartView(Controller.ActiveLayer, false);
            return;
        }
        AppState.MapEventRouter.SketchMode.EndSketchMode();
        LayoutControls();
        AviationMap.Instance.SetMapChanged(StringTable.Lookup(316664));
    }
    void TogglePenMode(lorriRo.MapControl sender)
    {
        // StopPanning puts back the pen that was saved when panning began, so the check below sees
        // that restored pen.
        bool wasPanning = StopPanning();

        // The first press selects the pen. A press that only ended panning just relays out. A
        // further press on the active pen opens the toolbar.
        if (SketchModeManager.Instance.PenMode != PenMode.Pen)
        {
            SketchModeManager.Instance.PenMode = PenMode.Pen;
            LayoutControls();
            return;
        }

        if (wasPanning)
        {
            LayoutControls();
            return;
        }

        // Pressing the already active pen opens its width and colour choices.
        GlobalItems.ShowSketchToolBar(false);
    }
    void ToggleHighlighterMode(lorriRo.MapControl sender)
    {
        bool wasPanning = StopPanning();

        // Mirrors TogglePenMode for the highlighter, passing true to the toolbar instead of false.
        if (SketchModeManager.Instance.PenMode != PenMode.Highlighter)
        {
            SketchModeManager.Instance.PenMode = PenMode.Highlighter;
            LayoutControls();
            return;
        }

        if (wasPanning)
        {
            LayoutControls();
            return;
        }

        GlobalItems.ShowSketchToolBar(true);
    }
    void SetEraserModeFromMenu(lorriRo.MapControl sender)
    {
        SetEraserMode();
    }
    void OnEraserMenuSelected(Coordinate currentMapMousePosition, System.Drawing.Point currentLocalMousePosition, object tag)
    {
        SetEraserMode();
    }

    void SetEraserMode()
    {
        // When the eraser is already selected nothing happens, and panning is not stopped either.
        if (SketchModeManager.Instance.PenMode != PenMode.Eraser)
        {
            StopPanning();
            SketchModeManager.Instance.PenMode = PenMode.Eraser;
            LayoutControls();
        }
    }
    void UndoSketchCommand(lorriRo.MapControl sender)
    {
        // Panning ends before the time check, so even an ignored undo stops panning.
        StopPanning();
        if (!(Time.ApplicationTime > SketchModeManager.Instance.EarliestTimeToUndo))
        {
            return;
        }
        SketchModeManager.Instance.UndoLastCommand();
        AviationMap.Instance.SetMapChanged(StringTable.Lookup(22734));
        LayoutControls();
    }
    void RedoSketchCommand(lorriRo.MapControl sender)
    {
        StopPanning();
        SketchModeManager.Instance.RedoNextCommand();
        AviationMap.Instance.SetMapChanged(StringTable.Lookup(22745));
        LayoutControls();
    }
    void ClearSketchCommand(lorriRo.MapControl sender)
    {
        StopPanning();
        SketchModeManager.Instance.ClearSketch();
        AviationMap.Instance.SetMapChanged(StringTable.Lookup(23348));
        LayoutControls();
    }

    void ShowSketchContextMenu(lorriRo.MapControl sender)
    {
        var menu = new PopupMenu(StringTable.Lookup(316628), Coordinate.Null, Platform.Instance.MousePosition, null);
        var smm = SketchModeManager.Instance;

        // Only the commands that are currently possible are added. Clear and restore exclude each
        // other, and both route to OnClearMenuSelected. Show is called even when no item was
        // added.
        if (smm.CanUndo)
        {
            menu.AddItem(StringTable.Lookup(317223), StringTable.Lookup(317233), OnUndoMenuSelected);
        }
        if (smm.CanRedo)
        {
            menu.AddItem(StringTable.Lookup(317187), StringTable.Lookup(317192), OnRedoMenuSelected);
        }
        if (smm.CanBeCleared)
        {
            menu.AddItem(StringTable.Lookup(9195), StringTable.Lookup(317212), OnClearMenuSelected);
        }
        else if (smm.CanBeRestored)
        {
            menu.AddItem(StringTable.Lookup(188093), null, OnClearMenuSelected);
            menu.HighlightLastItem();
        }
        menu.Show();
    }

    void OnUndoMenuSelected(Coordinate currentMapMousePosition, System.Drawing.Point currentLocalMousePosition, object tag)
    {
        // These commands do not read sender, so the button passed here only fills the parameter.
        UndoSketchCommand(UndoButton);
    }
    void OnRedoMenuSelected(Coordinate currentMapMousePosition, System.Drawing.Point currentLocalMousePosition, object tag)
    {
        RedoSketchCommand(RedoButton);
    }
    void OnClearMenuSelected(Coordinate currentMapMousePosition, System.Drawing.Point currentLocalMousePosition, object tag)
    {
        ClearSketchCommand(SketchExtraButton);
    }

    //returns true if panning was on and has been turned off
    bool StopPanning()
    {
        if (SketchModeManager.Instance.IsPanningOn)
        {
            // Returns the pen to the one that TogglePanning stored in penMode.
            SketchModeManager.Instance.PenMode = penMode;
            SketchModeManager.Instance.IsPanningOn = false;
            return true;
        }
        return false;
    }

    void TogglePanning(lorriRo.MapControl sender)
    {
        var smm = SketchModeManager.Instance;
        // Turning panning on with a pen active saves that pen and switches drawing off. If the pen
        // was already off, penMode keeps its earlier value, and that value is restored when
        // panning ends.
        smm.IsPanningOn = !SketchModeManager.Instance.IsPanningOn;

        if (SketchModeManager.Instance.IsPanningOn)
        {
            if (SketchModeManager.Instance.PenMode != PenMode._Off)
            {
                penMode = SketchModeManager.Instance.PenMode;
                SketchModeManager.Instance.PenMode = PenMode._Off;
            }
        }
        else
        {
            SketchModeManager.Instance.PenMode = penMode;
        }
        LayoutControls();
    }

    void ShowLegendOrChartMenu(lorriRo.MapControl sender)
    {
        var active = Controller.ActiveLayer;
        // The legend browser appears for legends and the plate-type menu for the chart's airport.
        // With no chart open, the chart view is left instead.
        if (active != null && active.CurrentChart != null)
        {
            if (active.CurrentChart.IsLegend)
            {
                Menu.SelectBrowseLegends(Coordinate.Null, Platform.Instance.MousePosition, null);
            }
            else
            {
                var header = active.CurrentChart.Airport;
                Menu.SelectPlateTypeForAirport(Coordinate.Null, Platform.Instance.MousePosition, header);
            }
        }
        else
        {
            LeaveChartView(Controller.ActiveLayer, false);
        }
    }
    #endregion

    #region MapPageChange and Orientation
    public void GoToPage(int page)
    {
        var currentRotation = AppState.Map.Rotation;

        //wrap around page
        int wrappedPage = page >= AppState.ActiveChart.Filenames.Count ? 0 : page;
        wrappedPage = wrappedPage < 0 ? AppState.ActiveChart.Filenames.Count - 1 : wrappedPage;

        int validPage = MathUtil.MinMax(0, AppState.ActiveChart.Filenames.Count - 1, wrappedPage);
        // Asking for the page already shown returns early, with no message and no re-render.
        if (validPage == AppState.ActiveChart.Page)
        {
            return;
        }

        AppState.ActiveChart.Page = validPage;
        Controller.SetMapModeToChart(AppState.ActiveChart);
        UpdateMapOverlays();
        if (!AppState.ActiveChart.IsLegend)
        {
            // Shows the one-based page number and the page count. Legends get no message.
            MessageView.AddMessage(StringTable.Lookup(317297) + (wrappedPage + 1) + StringTable.Lookup(1870) + AppState.ActiveChart.Filenames.Count + AviationMap.Instance.LastScreenWidthSuffix, lorriRo.Forms.iMessageBoxIcon.Information, 1d);
        }
        // SetMapModeToChart may reset rotation, so a non-zero rotation captured earlier is put
        // back. Tracking stops and orientation becomes Custom so the rotation is kept.
        if (currentRotation.Degrees != 0)
        {
            AppState.Map.TrackingAirplane = false;
            AppState.AppSettings.MapOrientation = lorriRo.Map.OrientationMode.Custom;
            AppState.Map.Rotation = currentRotation; //keep orientation rotation
        }
        AppState.Map.SetMapChanged(StringTable.Lookup(317304));
        // Clears any render delay under the same key used to mark the map changed.
        AviationMap.ClearEarliestTimeForNextRender(StringTable.Lookup(317304));
    }
    #endregion

    #region Turning orientaions
    void NextPage(lorriRo.MapControl sender)
    {
        GoToPage(AppState.ActiveChart.Page + 1);
    }
    void PreviousPage(lorriRo.MapControl sender)
    {
        GoToPage(AppState.ActiveChart.Page - 1);
    }

    void RotateMapBy90(lorriRo.MapControl sender)
    {
        AppState.Map.TrackingAirplane = false;
        AppState.AppSettings.MapOrientation = lorriRo.Map.OrientationMode.Custom;
        Angle oldRotation = AppState.Map.Rotation;

        // An angle that is not a multiple of 90 snaps back to 0; 45 degrees becomes 0. Otherwise
        // the map turns -90 degrees in landscape and +90 otherwise.
        if (oldRotation.Degrees % 90 != 0)
        {
            AppState.Map.Rotation = Angle.FromDegrees(0);
        }
        else
        {
            AppState.Map.RotateBy(Constants.IsLandscapeMode ? -90 : 90);
        }

        AppState.Map.SetMapChanged(StringTable.Lookup(162514));

        // Queues a refit of the current plate to the screen after the rotation.
        if (Controller.ActiveLayer != null)
            Controller.QueueFitFullScreenPlateToScreen(Controller.ActiveLayer.CurrentChart, false);
    }
    #endregion

    #region Buttons
    void SetMapOrientation(bool trackUp)
    {
        var focalLocationSetter = new FocalLocationSetter();
        bool wasTracking = AviationMap.Instance.TrackingAirplane;
        // The focal point is captured before the orientation changes, because that change can
        // start tracking and move the view.
        focalLocationSetter.FocalPoint = AviationMap.Instance.GetScreenFocalLocation();
        if (trackUp)
        {
            AppState.AppSettings.MapOrientation = lorriRo.Map.OrientationMode.TrackUp;
        }
        else
        {
            AppState.AppSettings.MapOrientation = lorriRo.Map.OrientationMode.NorthUp;
        }

        //have it return to focal point
        if (!wasTracking &&
            (AviationMap.Instance.TrackingAirplane || EFIS.Instance.IsActive))
        {
            AviationMap.Instance.SetFocalLocation(focalLocationSetter.FocalPoint);
            Platform.Instance.ExecuteOnNextTick(focalLocationSetter.ApplyFocalLocation);
        }
        else
        {
            Platform.Instance.ExecuteOnNextTick(UpdateMapViewState);
        }
        // Holds off zoom and pan animation for 700 ms so it does not fight the orientation change.
        AviationMap.Instance.EarliestTimeToZoomPanAnimate = Time.ApplicationTime + Time.FromMilliseconds(700);

        AppState.AppSettings.Save();
        AppState.Map.SetMapChanged(StringTable.Lookup(317253));
        UpdateMapOverlays();
    }

    void RunDeferredAction(lorriRo.MapControl sender)
    {
        // The route panel opens on the next tick. sender is not read.
        Platform.Instance.ExecuteOnNextTick(AppServices.AppSettings.ShowRoutePanel);
    }
    #endregion
}
