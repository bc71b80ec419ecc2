/*
 * Turns zoom requests into a new map scale, applies it, and resets map and view state after map
 * control actions. ZoomByStep asks ComputeNextZoomScale for a scale, which may snap it to the top
 * chart's zoom levels, and falls back to the fixed per-level table when that returns 0. ApplyScale
 * then clamps the scale, pushes it to AviationMap, and refreshes the overlays. UpdateMapViewState
 * leaves airport and plate views when the aircraft is far from them and re-enables airplane
 * tracking. The PendingScrollX and PendingRedrawCount counters are shared with other parts of the
 * class and are zeroed by several methods here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using static lorriRo.Charts;
using lorriRo.MapLayers;

internal partial class MapOverlayManager
{
    /// <summary>
    /// The map's visual centre is offset from the screen centre: 150 pixels left in landscape, or
    /// 60 pixels up in portrait.
    /// </summary>
    public Point GetCenterOffset()
    {
        int offsetX = Constants.IsPortraitMode ? 0 : -150;
        int offsetY = Constants.IsPortraitMode ? -60 : 0;
        return new Point(offsetX, offsetY);
    }

    private void RecenterOnScreenCenter()
    {
        Point offset = GetCenterOffset();
        // Width >> 1 is half the screen width, so this converts the offset visual centre, not the
        // raw screen centre, into a map coordinate.
        Coordinate center = AviationMap.Instance.Projection.ScreenXYToCoord((Constants.Width >> 1) + offset.X, (Constants.Height >> 1) + offset.Y);
        Tracker.SetPosition(center, StringTable.Lookup(316492));
    }

    public void ZoomByStep(bool zoomIn)
    {
        // Read before any side effects, but the early return below comes only after the touch and
        // pending counters have been reset, so a blocked zoom still clears them.
        bool canZoom = zoomIn ? AviationMap.Instance.CanZoomIn : AviationMap.Instance.CanZoomOut;
        if (AppServices.AppSettings.ZoomAboutScreenCenter)
        {
            RecenterOnScreenCenter();
        }
        AviationMap map = AviationMap.Instance;
        map.OnTouched();
        PendingScrollX = 0;
        PendingRedrawCount = 0;
        if (!canZoom)
        {
            return;
        }
        // Zooming in moves to a lower index in ScalesPerZoomLevel, so the step is -1 for in and +1
        // for out.
        int step = zoomIn ? -1 : 1;
        // Above scale 100, ApplyScale clamps to a window of the current scale divided or
        // multiplied by 3 instead of the map mode's stored limits.
        bool widenLimits = map.Scale > 100;
        int zoomLevel = MathUtil.Clamp(AppState.StateStore.ZoomLevel + step, 0, AviationMap.ScalesPerZoomLevel.Length - 1);
        // 0.7071 is 1/√2, so each step scales by about 1.414, e.g. 10000 becomes 7071 when zooming
        // in or 14142 when zooming out.
        int scale = ComputeNextZoomScale(zoomIn, step, map.Scale, 0.7071067811865476);
        // ComputeNextZoomScale returns 0 when no tile layer or chart could set a scale, so the
        // fixed table value for the clamped zoom level is used.
        if (scale == 0)
        {
            scale = AviationMap.ScalesPerZoomLevel[zoomLevel];
        }
        ApplyScale(scale, widenLimits, zoomLevel);
    }

    public void SetScale(int scale)
    {
        // Passing -1 means a non-positive scale updates nothing, because only zoom levels of 0 or
        // more are stored.
        ApplyScale(scale, false, -1);
    }

    private void ApplyScale(int scale, bool widenLimits, int zoomLevel)
    {
        AviationMap map = AviationMap.Instance;
        try
        {
            // Layer combining is held off longer while the mouse is down, 700 ms against 250 ms,
            // so repeated zooms during a drag don't trigger it.
            int combineDelay = AviationMap.Instance.IsMouseDown ? 700 : 250;
            EFIS.EarliestTimeForNextLayerCombine = Time.ApplicationTime + Time.FromMilliseconds(combineDelay);
            // Compared with the scale before clamping, so the direction reflects the requested
            // change.
            bool zoomingIn = scale < AviationMap.Instance.Scale;
            if (scale > 0)
            {
                // With widened limits and a current scale of 300, the result is clamped to
                // 100–900.
                int minScale = widenLimits ? map.Scale / 3 : AppState.StateStore.FindMinMapScale(map.MapModeType);
                int maxScale = widenLimits ? map.Scale * 3 : AppState.StateStore.FindMaxMapScale(map.MapModeType);
                scale = MathUtil.Clamp(scale, minScale, maxScale);
            }
            if (AviationMap.Instance.IsSketchMode)
            {
                // Sketch mode may rewrite both the zoom level and the scale before they are used.
                SketchModeManager.Instance.OnZoomLevelChanging(ref zoomLevel, ref scale);
            }
            double ratio = (double)scale / map.Scale;
            Distance distancePerPixel = map.CurrentApproxDistancePerPixelX();
            Size screenSize = map.Presentation.Size;
            // Predicts the visible width at the new scale, e.g. 0.01 nm per pixel × 800 pixels ×
            // ratio 2 gives 16 nm.
            double screenWidthNm = distancePerPixel.InNauticalMiles * screenSize.Width * ratio;
            map.ApproximateScreenWidthDistance = Distance.FromNauticalMiles(screenWidthNm);
            Point? focusPoint = GetCachedFocusPoint(scale);
            if (scale > 0)
            {
                // At or past the threshold with no cached focus point, zooming in drops to 83% of
                // the threshold and zooming out jumps to MaximumScale.
                if (scale >= AviationMap.MaximumScaleThreshold && !focusPoint.HasValue)
                {
                    if (zoomingIn)
                    {
                        scale = (int)(AviationMap.MaximumScaleThreshold * 0.83);
                    }
                    else
                    {
                        scale = AviationMap.MaximumScale;
                    }
                }
                // The scale change is always anchored on the raw screen centre, not the offset
                // centre from GetCenterOffset.
                AviationMap.Instance.SetScale(scale, new Point(Constants.Width / 2, Constants.Height / 2));
            }
            else if (zoomLevel >= 0)
            {
                // A non-positive scale leaves the map scale untouched and only records the zoom
                // level.
                AppState.StateStore.ZoomLevel = zoomLevel;
            }
            if (focusPoint.HasValue)
            {
                AppState.Map.ImageManager.BaseImageZoomCenterPoint = focusPoint.Value;
            }
            map.AbortInProgressRender(StringTable.Lookup(316577));
            UpdateMapOverlays();
        }
        catch (Exception ex)
        {
            // Errors are logged with the old and new scales, the limit mode and the zoom level
            // rather than being rethrown.
            Log.ErrorLimited(StringTable.Lookup(316590), new object[] { map.Scale, scale, widenLimits, zoomLevel, ex });
        }
    }

    public int ComputeNextZoomScale(bool zoomIn, int step, int currentScale, double zoomFactor)
    {
        AviationMap map = AviationMap.Instance;
        // Rendering is stopped and delayed, and touch is blocked until the next render, before any
        // scale is chosen.
        map.AbortInProgressRender(StringTable.Lookup(316642));
        AviationMap.SetEarliestTimeForNextRender(StringTable.Lookup(316654), 100);
        TileLayer2.DisableSnap = true;
        map.IsTouchDisabledUntilNextRender = true;
        double factor;
        // Inside the touch-resume window the Shift fine-zoom path is skipped and the window is
        // cleared.
        if (Time.ApplicationTime < TouchResumeTime)
        {
            TouchResumeTime = Time.Zero;
        }
        else if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift)
        {
            // Shift gives fine steps of 2%: 0.98039 is 1/1.02, so 10000 becomes 9803 when zooming
            // in or 10200 when zooming out. Snapping stays disabled.
            factor = zoomIn ? 0.9803921568627451 : 1.02;
            return (int)(currentScale * factor);
        }
        TileLayer2.SnapErrorThreshold = 0.22;
        TileLayer2.DisableSnap = false;
        factor = zoomIn ? zoomFactor : 1d / zoomFactor;
        int newScale = 0;
        float coverage = GetChartCoverageRatio();
        float coverageLimit = zoomIn ? 0.3f : 0.42f;
        // When the chart coverage ratio reaches 0.3 (in) or 0.42 (out), the step is softened to
        // its cube root, about 0.891 per step in, e.g. 10000 becomes 8908. Snapping is turned off,
        // so the check below returns this value at once.
        if (coverage >= coverageLimit)
        {
            TileLayer2.DisableSnap = true;
            factor = Math.Pow(factor, 0.33333333);
            newScale = (int)(currentScale * factor);
        }
        TileLayer2 tileLayer = map.CurrentTileLayer;
        // Without a visible tile layer and with coverage below the limit, newScale is still 0 here
        // and the caller falls back to the table.
        if (tileLayer == null || !TileLayer2.IsVisible || TileLayer2.DisableSnap)
        {
            return newScale;
        }
        ChartInfoM topChart = tileLayer.TopMostChart;
        ChartInfoM chart = topChart;
        if (chart != null)
        {
            // A small scaling error lets the chart choose its own next scale. Otherwise the plain
            // factor is used, unless the error is below 0.7 and the chart's pixel scale lies in
            // 0.6–1 (in) or 1–1.7 (out), which adopts that pixel scale directly.
            if (chart.LastScalingError < 0.12)
            {
                chart.GetNextZoomMapScale(step, currentScale, ref newScale);
            }
            else
            {
                newScale = (int)(currentScale * factor);
                if (chart.LastScalingError < 0.7)
                {
                    if (zoomIn)
                    {
                        if (chart.LastPixelScale < 1d && chart.LastPixelScale > 0.6)
                        {
                            newScale = (int)(currentScale * chart.LastPixelScale);
                        }
                    }
                    else if (chart.LastPixelScale > 1d && chart.LastPixelScale < 1.7)
                    {
                        newScale = (int)(currentScale * chart.LastPixelScale);
                    }
                }
            }
        }
        if (newScale == 0)
        {
            newScale = (int)(currentScale * factor);
        }
        List<ChartInfoM> chartsInScope = new List<ChartInfoM>();
        Coordinate center = map.CenterLocation;
        // The scale is reduced by the cosine of the centre latitude before the zoom level is
        // chosen, e.g. 10000 at 60° gives 5000.
        int latitudeScale = (int)(center.Latitude.CosOf() * newScale);
        int zoomLevel = map.DetermineZoomLevelForScale(latitudeScale);
        MapProjection.Mercator2 projection = tileLayer.UtilityProjection;
        projection.PreCompute((double)newScale);
        chart = tileLayer.DetermineChartsInScope(chartsInScope, null, zoomLevel, newScale, projection);
        if (chart == null)
        {
            // With no chart in scope, the map mode is made sticky on the next chart type in the
            // step direction.
            if (topChart != null)
            {
                tileLayer.MakeMapModeSticky(zoomLevel, newScale, topChart.TypeValue + step);
            }
            return newScale;
        }
        // A different chart would have been sized for the top chart's scale, so the plain factor
        // scale is restored and the projection recomputed.
        if (!ReferenceEquals(chart, topChart))
        {
            newScale = (int)(currentScale * factor);
            projection.PreCompute((double)newScale);
        }
        int lastZoomLevel = chart.LastZoomLevel;
        int closestZoomLevel = chart.FindClosestZoomLevel(Coordinate1.FromBaseUnits((int)projection.PixelSizeLg_BU));
        if (closestZoomLevel != lastZoomLevel || !ReferenceEquals(chart, topChart))
        {
            int snappedScale = map.CurrentTileLayer.SnapScaleToBestZoomLevel(closestZoomLevel, chart, projection, newScale);
            // A snapped scale is accepted only if it still moves in the zoom direction; otherwise
            // newScale keeps its unsnapped value.
            if ((zoomIn && snappedScale < currentScale) || (!zoomIn && snappedScale > currentScale))
            {
                if (!ReferenceEquals(chart, topChart) && newScale > 100)
                {
                    // This is the relative jump caused by snapping. E.g. new 10000 and snapped
                    // 13000 gives 0.3, which is over 0.25 while zooming in, so one level is
                    // stepped back and the snap is redone.
                    double change = (double)(snappedScale - newScale) / (double)newScale;
                    if (zoomIn && change > 0.25 && closestZoomLevel >= 1)
                    {
                        closestZoomLevel--;
                        snappedScale = map.CurrentTileLayer.SnapScaleToBestZoomLevel(closestZoomLevel, chart, projection, newScale);
                    }
                    else if (!zoomIn && change < -0.2 && closestZoomLevel < 2)
                    {
                        closestZoomLevel++;
                        snappedScale = map.CurrentTileLayer.SnapScaleToBestZoomLevel(closestZoomLevel, chart, projection, newScale);
                    }
                }
                newScale = snappedScale;
            }
        }
        // Same chart type as before means no map-mode change is needed.
        if (topChart != null && chart.TypeValue == topChart.TypeValue)
        {
            return newScale;
        }
        tileLayer.MakeMapModeSticky(zoomLevel, newScale, chart.TypeValue);
        return newScale;
    }

    public int SnapScaleToChartLayer(int scale, int typeStep)
    {
        AviationMap map = AviationMap.Instance;
        GeorefPlateLayer plateLayer = lorriRo.Charts.Controller.ActiveLayer;
        // A plate layer covering at least 42% of the screen, after scaling by the base image zoom,
        // takes precedence, and the scale is returned unsnapped.
        if (plateLayer != null && plateLayer.IsOnScreen && plateLayer.IsShowing && plateLayer.ScreenCoverageRatio * (float)map.ImageManager.BaseImageZoom >= 0.42f)
        {
            return scale;
        }
        TileLayer2 tileLayer = map.CurrentTileLayer;
        if (tileLayer == null || !TileLayer2.IsVisible)
        {
            return scale;
        }
        ChartInfoM chart = tileLayer.TopMostChart;
        ChartInfoM previousChart = chart;
        List<ChartInfoM> chartsInScope = new List<ChartInfoM>();
        Coordinate center = map.CenterLocation;
        int latitudeScale = (int)(center.Latitude.CosOf() * scale);
        int zoomLevel = map.DetermineZoomLevelForScale(latitudeScale);
        MapProjection.Mercator2 projection = tileLayer.UtilityProjection;
        projection.PreCompute((double)scale);
        chart = tileLayer.DetermineChartsInScope(chartsInScope, null, zoomLevel, scale, projection);
        if (chart == null)
        {
            if (previousChart != null)
            {
                tileLayer.MakeMapModeSticky(zoomLevel, scale, previousChart.TypeValue + typeStep);
            }
            return scale;
        }
        int closestZoomLevel = chart.FindClosestZoomLevel(Coordinate1.FromBaseUnits((int)projection.PixelSizeLg_BU));
        int snappedScale = map.CurrentTileLayer.SnapScaleToBestZoomLevel(closestZoomLevel, chart, projection, scale);
        // At zoom level 0 a snap that enlarges the scale by over 42% is refused, e.g. scale 1000
        // snapped to 1500 is a 0.5 jump, so 1000 is kept.
        if (closestZoomLevel == 0 && snappedScale > scale && (double)(snappedScale - scale) / (double)scale > 0.42)
        {
            snappedScale = scale;
        }
        scale = snappedScale;
        if (previousChart != null && chart.TypeValue == previousChart.TypeValue)
        {
            return scale;
        }
        tileLayer.MakeMapModeSticky(zoomLevel, scale, chart.TypeValue);
        return scale;
    }

    public void OnMapControlUpdate(MapControl control)
    {
        UpdateMapViewState();
    }

    public void UpdateMapViewState()
    {
        lorriRo.Map.MakeNextTrackOffsetImmediate = true;
        AppServices.AppSettings.CheckTrackingState();
        AviationMap map = AviationMap.Instance;
        Coordinate aircraftLocation = GPS.Instance.Location;
        Distance distanceFromCenter = aircraftLocation.FindDistance(map.ModifiedCenterLocation);
        // Outside plates mode, a zoomed airport view is abandoned and the saved snapshot restored
        // once the aircraft is more than 12000 ft from the map centre.
        if (map.IsZoomedAirportView && map.MapModeType != AviationMap.ModeType.NonGeorefPlates && distanceFromCenter.Feet > 12000)
        {
            map.ZoomedAirportInView = null;
            AppState.TryRestoreSnapshot(StringTable.Lookup(46687));
        }
        else
        {
            bool aircraftOnChart = false;
            GeorefPlateLayer plateLayer = GeorefPlateLayer.ActiveLayer;
            FileSet chart = plateLayer != null ? plateLayer.CurrentChart : null;
            if (map.IsNonGeorefPlatesMode && chart != null && chart.HasGeorefInfo && chart.LastRenderedGeoArea.HasValue)
            {
                GeoRectangle area = chart.LastRenderedGeoArea.Value;
                // The rendered chart area is widened on every side by 200 pixels' worth of
                // latitude distance, so an aircraft just off the plate still counts as on it. The
                // same base-unit margin is applied to longitude.
                int marginPixels = 200;
                Distance distancePerPixel = map.ApproxDistancePerPixelX(map.CenterLocation);
                Coordinate1 margin = Coordinate1.FromDistanceLatitude(Distance.FromFeet(marginPixels * distancePerPixel.Feet));
                area.MinCoordinate.Latitude.BaseUnits -= margin.BaseUnits;
                area.MinCoordinate.Longitude.BaseUnits -= margin.BaseUnits;
                area.MaxCoordinate.Latitude.BaseUnits += margin.BaseUnits;
                area.MaxCoordinate.Longitude.BaseUnits += margin.BaseUnits;
                if (area.ContainsCoord(AppState.AircraftStatus.Location))
                {
                    aircraftOnChart = true;
                }
            }
            if (!aircraftOnChart)
            {
                FileSet.ShowInFullScreen = false;
                map.EnsureNormalMapMode();
                // When the aircraft is off the chart and over 12000 ft from the centre, the zoom
                // level is raised to at least 12.
                if (map.ZoomLevel < 12 && distanceFromCenter.Feet > 12000)
                {
                    map.ZoomLevel = 12;
                }
            }
        }
        MapImage.Visible = false;
        PendingScrollX = 0;
        PendingRedrawCount = 0;
        AppState.Map.OnTouched();
        AppState.Map.TrackingAirplane = true;
        // With EFIS active, the next update may snap within 400 ms and pitch, yaw and altitude are
        // held automatically.
        if (EFIS.Instance.IsActive)
        {
            EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(400L);
            EFIS.Instance.AutoUpdatePitchYaw = true;
            EFIS.Instance.MaintainAltitude();
        }
        lorriRo.Application.AutoTaxiController.Instance.Reenable();
        UpdateMapOverlays();
        AviationMap.Instance.SetMapChanged(StringTable.Lookup(306847));
    }

    public void ProcessMapAction(MapControl control)
    {
        // Pending scroll and redraw counters are cleared before the route panel is shown and the
        // overlays are refreshed.
        PendingScrollX = 0;
        PendingRedrawCount = 0;
        AppSettingsFacade settings = AppServices.AppSettings;
        settings.ShowRoutePanel();
        UpdateMapOverlays();
    }

    private void ShowNearbyFind(MapControl control)
    {
        lorriRo.NavDB.Find.Filter.ResultsType = lorriRo.NavDB.Find.ResultsType.Nearest;
        // The search origin is the airport layer's position when the find-from-map-centre setting
        // is on, otherwise the aircraft location.
        lorriRo.NavDB.Find.ShowNearestResults(AppServices.AppSettings.FindFromMapCenter ? AirportMapLayer.ActiveInstance.Position : AppState.AircraftStatus.Location);
    }

    private void HandleLookupEnabled(MapControl control)
    {
        // This handler and the next pass true and false respectively to SetMapOrientation.
        SetMapOrientation(true);
    }

    private void HandleLookupDisabled(MapControl control)
    {
        SetMapOrientation(false);
    }

    public void ShowActiveChartLayer(MapControl control)
    {
        LeaveChartView(lorriRo.Charts.Controller.ActiveLayer, false);
    }
}
