/*
 * Draws a chart image over the map each frame, for whichever overlay instance is running, either
 * GeoDiagramOverlay or PlateOverlay. Render decides per instance whether a chart may show and
 * keeps IsOnScreen current. For the plate overlay it re-picks the chart when a one-second timer
 * lapses or the current chart is gone, off screen or no longer among the peer plates.
 * UpdateScreenCoverage then turns the chart's last rendered geographic area into a coverage ratio
 * that switches tile snapping. Drawing goes through DrawChartLocked under a lock, and
 * UpdateChartCorners records the rotated chart's corners that later frames use for these tests.
 */
using lorriRo.Data;
using lorriRo.MapLayers;
using System;
using System.Drawing;
using Airport = lorriRo.Airport;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
        {
            /// <summary>
            /// If zooming the map around a chart that is partially visible, don't snap the map back - This works together with <see cref="TileLayer2.DisableSnap"/>
            /// </summary>
            private void UpdateScreenCoverage(Map map)
            {
                // A chart that has never been rendered has no geographic area, so its coverage
                // counts as zero, just like a chart that is off screen.
                if (!IsOnScreen || CurrentChart.LastRenderedGeoArea == null)
                    ScreenCoverageRatio = 0;
                else
                {
                    var mapGeoArea = map.MapInfo.GeoPoly.GeoMbr;
                    var chartGeoArea = CurrentChart.LastRenderedGeoArea.Value;

                    var mapArea = mapGeoArea.AreaBaseUnits();

                    var intersection = GeoRectangle.FindIntersection(mapGeoArea, chartGeoArea);

                    var area2 = intersection.AreaBaseUnits();

                    // Fraction of the visible map covered by the chart; for example an
                    // intersection of 30 base units over a map area of 100 gives 0.3.
                    ScreenCoverageRatio = area2 / mapArea;

                    // Above 0.25 the ratio becomes the smaller of the chart-to-map width and
                    // height ratios, and it can exceed 1. For example, a chart twice the map's
                    // height and 1.5 times its width gives 1.5.
                    if (ScreenCoverageRatio > 0.25f)
                    {
                        var h = (float)chartGeoArea.GetHeight().BaseUnits / (float)mapGeoArea.GetHeight().BaseUnits;
                        var w = (float)chartGeoArea.GetWidth().BaseUnits / (float)mapGeoArea.GetWidth().BaseUnits;

                        ScreenCoverageRatio = (w < h) ? w : h;
                    }
                }

                // At 0.42 or more snapping is turned off and isRedrawNeeded remembers it. Below
                // that, DisableSnap is cleared only while isRedrawNeeded is set, so it isn't reset
                // on every frame.
                if (ScreenCoverageRatio >= 0.42f)
                {
                    TileLayer2.DisableSnap = true;
                    isRedrawNeeded = true;
                }
                else if (isRedrawNeeded)
                {
                    if (TileLayer2.DisableSnap)
                        TileLayer2.DisableSnap = false;
                    isRedrawNeeded = false;
                }
            }

            public override void Render(Map map)
            {
                IsLastLoadedChart_NonGeoRef = null;

                // The removal request is consumed here, and nothing is drawn on the frame that
                // clears the chart.
                if (RemoveCurrentChart && CurrentChart != null)
                {
                    RemoveCurrentChart = false;
                    CurrentChart = null;
                    return;
                }

                // ** Change the chart night / day mode if the map has just changed between the night and day mode. **
                if (CurrentChart != null && (CurrentChart.IsNightMode != AppState.IsNightMode || AreColorsInverted != CurrentChart.AreColorsInverted) && IsShowing && (this != PlateOverlay || !CurrentChart.IsDiagram || FileSet.ShowInFullScreen))
                    Controller.ShowChart(CurrentChart, false);

                // In sketch pad mode nothing is drawn, and the ratio is held just under 0.5.
                if (AviationMap.Instance.IsSketchMode && SketchModeManager.Instance.Mode == SketchMode.SketchPad)
                {
                    if (ScreenCoverageRatio > 0.5f)
                        ScreenCoverageRatio = 0.49f;
                    return;
                }

                // ** GeoDiagramOverlay renderer **
                if (this == GeoDiagramOverlay)
                {
                    if (ActiveLayer != this)
                        ActiveLayer = this;
                    Controller.UpdateAirportDiagram(map, true);

                    // The diagram overlay counts as on screen only while a chart is loaded and
                    // IsChartVisible is set.
                    IsOnScreen = CurrentChart != null && IsChartVisible;

                    UpdateScreenCoverage(map);

                    // Before EarliestTimeForDiagramToRender, or with no visible chart, the overlay
                    // is hidden and its opacity slider closed.
                    if (CurrentChart == null || !IsChartVisible || Time.ApplicationTime < EarliestTimeForDiagramToRender)
                    {
                        IsShowSuppressed = false;

                        AppServices.AppSettings.CloseOpacitySlider(this);
                        return;
                    }
                }

                // ** PlateOverlay Renderer **
                else if (this == PlateOverlay)
                {
                    // With diagrams defaulting to fullscreen, the plate overlay drops a diagram
                    // chart unless non-georeferenced plates mode is on.
                    if (CurrentChart != null && CurrentChart.IsDiagram &&
                        !AviationMap.Instance.IsNonGeorefPlatesMode &&
                        AppState.AppSettings.DefaultDiagramsToFullscreenMode)
                        CurrentChart = null;

                    // A chart with no rendered area yet still counts as on screen, so it gets the
                    // first draw that records its area.
                    IsOnScreen = CurrentChart != null && (CurrentChart.LastRenderedGeoArea == null || map.MapInfo.ExtendedGeoMbr.Intersects(CurrentChart.LastRenderedGeoArea.Value));

                    UpdateScreenCoverage(map);

                    // The && binds first, so this reads (!ShowPlateOverlay && !IsDiagramSelected)
                    // || GeoDiagramOverlay.IsShowingGeoAptDiagram ||
                    // ImageLayer.IsInstanceRendering.
                    if (!ShowPlateOverlay && !IsDiagramSelected || GeoDiagramOverlay.IsShowingGeoAptDiagram || ImageLayer.IsInstanceRendering)
                    {
                        IsShowSuppressed = false;

                        if (AppServices.AppSettings.IsOpacitySliderOpen)
                            AppServices.AppSettings.CloseOpacitySlider(this);
                        return;
                    }

                    if (Time.ApplicationTime > TimeToCheckForNextPlate || CurrentChart == null || !Controller.PeerPlates.Contains(CurrentChart) || CurrentChart.LastRenderedGeoArea != null && !map.MapInfo.ExtendedGeoMbr.Intersects(CurrentChart.LastRenderedGeoArea.Value))
                    {
                        // This limits the search through the flight plan's pinned plates to about
                        // once a second while the current chart stays valid.
                        TimeToCheckForNextPlate = Time.ApplicationTime + Time.FromSeconds(1);

                        FileSet newPlateChart;
                        CoverageRectangle = map.MapInfo.ExtendedGeoMbr;

                        // A current chart is kept in place; only without one is the flight plan
                        // asked for an onscreen pinned plate.
                        if (CurrentChart != null)
                            newPlateChart = CurrentChart;
                        else
                            newPlateChart = AppState.ActiveFlightPlan.FindOnscreenPinnedPlate(Airport.Header.Null);

                        if (newPlateChart == null)
                        {
                            // When no plate is found, the views and slider are torn down only if a
                            // chart was showing, so repeated empty searches do nothing.
                            if (CurrentChart != null)
                            {
                                IsShowSuppressed = false;
                                CurrentChart = null;
                                AppServices.AppSettings.CloseOpacitySlider(this);
                                AppServices.AppSettings.CloseChartView(true);
                                AppState.MapEventRouter.LayoutControls();
                            }
                            return;
                        }

                        // Switching to a different plate shows it, re-lays out the controls and
                        // notifies the user once per change.
                        if (newPlateChart != CurrentChart)
                        {
                            Controller.ShowChart(newPlateChart, false);
                            AppState.MapEventRouter.LayoutControls();
                            Controller.NotifyUserOfPlate();
                        }
                    }
                }

                // Charts without georeference info, or shown fullscreen, pull the map back to
                // their airport's location only when the whole last rendered area has left the
                // extended view.
                if (CurrentChart != null && !CurrentChart.HasGeorefInfoAndNotFullscreen)
                    if (CurrentChart.LastRenderedGeoArea != null)
                        if (!map.MapInfo.ExtendedGeoMbr.Intersects(CurrentChart.LastRenderedGeoArea.Value)) // The map reverts to the plate coords only when these coords are completely off the screen
                        {
                            AviationMap.Instance.SetModifiedCenterLocation(CurrentChart.Airport.Location);
                            return;
                        }

                // Those charts always draw at 100, while georeferenced ones use the layer's
                // Opacity.
                var a = CurrentChart == null || CurrentChart.HasGeorefInfoAndNotFullscreen == false ? 100 : (uint)Opacity;

                // It is set once all early exits above have passed, including for sketch charts,
                // which are then skipped.
                IsShowSuppressed = true;

                // ** Skipping SketchMode **
                if (CurrentChart != null && CurrentChart.ChartType == Charts.Type.Sketch)
                    return;

                DrawChartLocked(map, a);
            }

            /// <summary>
            /// The corners come from the half-size vector chartCenterPoint, rotated by angle and
            /// scaled by resolution around centerPoint. Example: angle 0, chartCenterPoint
            /// (200,100), resolution 0.5 and center (400,300) give the upper left at (300,250),
            /// upper right at (500,250), lower right at (500,350) and lower left at (300,350).
            /// </summary>
            private void UpdateChartCorners(Map map, System.Drawing.Point centerPoint, System.Drawing.Point chartCenterPoint, double resolution, Angle angle)
            {
                var cos = angle.CosOf();
                var sin = angle.SinOf();

                var x1 = cos * chartCenterPoint.X - sin * chartCenterPoint.Y;
                var y1 = cos * chartCenterPoint.Y + sin * chartCenterPoint.X;

                // This is the rotation of (-X, Y), which is the vector toward the upper-right
                // corner when subtracted from the center.
                var x2 = -cos * chartCenterPoint.X - sin * chartCenterPoint.Y;
                var y2 = cos * chartCenterPoint.Y - sin * chartCenterPoint.X;


                int ulx = centerPoint.X - (int)(resolution * x1), uly = centerPoint.Y - (int)(resolution * y1);
                Coordinate c1 = map.Projection.ScreenXYToCoord(ulx, uly);

                int urx = centerPoint.X - (int)(resolution * x2), ury = centerPoint.Y - (int)(resolution * y2);
                Coordinate c2 = map.Projection.ScreenXYToCoord(urx, ury);

                int lrx = centerPoint.X + (int)(resolution * x1), lry = centerPoint.Y + (int)(resolution * y1);
                Coordinate c3 = map.Projection.ScreenXYToCoord(lrx, lry);

                int llx = centerPoint.X + (int)(resolution * x2), lly = centerPoint.Y + (int)(resolution * y2);
                Coordinate c4 = map.Projection.ScreenXYToCoord(llx, lly);

                // The bounding rectangle of all four corners becomes the area that the visibility
                // and coverage tests read on later frames.
                var gb = new GeoRectangle(new Coordinate[] { c1, c2, c3, c4 });

                CurrentChart.LastRenderedGeoArea = gb;
                CurrentChart.LastRenderedTopLeftCorner = c1;
                CurrentChart.LastRenderedTopRightCorner = c2;
                CurrentChart.LastRenderedBottomLeftCorner = c4;

                // The flight plan is saved only when the chart just placed is the pending one.
                if (CurrentChart == pendingChart)
                    if (AppState.ActiveFlightPlan != null)
                        AppState.ActiveFlightPlan.Save();
            }

            private System.Drawing.Point ToScreenPoint(Map map, Coordinate1 lat, Coordinate1 lon)
            {
                var coord = new Coordinate(lat, lon);

                return CoordToScreenPoint(map, coord);
            }

            private System.Drawing.Point CoordToScreenPoint(Map map, Coordinate coord)
            {
                // The precise projection call gives integer screen coordinates for the point.
                map.Projection.CoordToScreenXY_Precise(coord, out int x1, out int y1);

                return new System.Drawing.Point(x1, y1);
            }
            private void DrawChartLocked(Map map, uint opacity)
            {
                // A fresh renderer is built for every draw, carrying this layer, the map and the
                // opacity.
                var renderer = new GeorefPlateRenderer();
                renderer.Layer = this;
                renderer.MapView = map;
                renderer.Opacity = opacity;

                // With zero opacity and IsOpacitySliderOpen set, no renderer runs at all.
                if (renderer.Opacity == 0 && AppServices.AppSettings.IsOpacitySliderOpen)
                    return;

                // The diagram overlay is skipped while HideAptDiagram is set, and every other
                // layer draws. Rendering runs under Controller.LockTarget.
                if (!HideAptDiagram || this != GeoDiagramOverlay)
                    Lock.Execute(Controller.LockTarget, StringTable.Lookup(54501), renderer.Render);
            }

            /// <summary>
            /// The overload passes a null airport header and false for the last flag.
            /// </summary>
            public static void ShowActiveChartOptions(System.Drawing.Point mouseLoc, bool wasPlatesButtonClicked) => ShowActiveChartOptions(mouseLoc, Airport.Header.Null, wasPlatesButtonClicked, false);
        }
    }
}
