/*
 * Handles the map's route hit-testing, vector layer setup, scrolling and frame composition.
 * DetectMouseOverRoute turns geographic distances into screen pixels using the feet-per-pixel
 * scale at the map centre. It checks each segment's end waypoints first, then optionally the
 * segment's route lines through FindClosestRouteLine. In instruments mode, IsInstrumentsMode
 * clears the merged image and creates a 76x76 instrument bitmap. RenderInstrumentsMode then locks
 * the merged image into ScreenPixels, blits and blends each control into it, and unlocks it.
 * BlendOverlays writes through the shared ScreenPixels, so it depends on the caller having set
 * that field to a locked buffer of the target bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using lorriRo.Application;

namespace lorriRo
{
    public partial class AviationMap
    {
        public int AutoRefreshMsec
        {
            get { return autoRefreshMsec; }
            set { autoRefreshMsec = value; }
        }

        public bool IsInstrumentsMode
        {
            get
            {
                return instrumentsMode;
            }
            set
            {
                // Returning on an unchanged value stops a repeated set from wiping the merged
                // image again.
                if (value == instrumentsMode) { return; }

                instrumentsMode = value;

                // Only the switch into instruments mode does work; leaving the mode keeps both the
                // merged image and the instrument bitmap as they are.
                if (instrumentsMode)
                {
                    // Clear combine
                    using (Graphics g = Graphics.FromImage(ImageManager.MergedImage))
                    {
                        g.Clear(iColors.Black);
                    }

                    // Clear instruments render
                    if (instrumentBitmap == null)
                    {
                        // RenderInstrumentsMode blits this bitmap only onto controls whose Size
                        // equals 76x76.
                        instrumentBitmap = new Bitmap(76, 76, Bitmaps.PixelFormat);

                        using (Graphics g = Graphics.FromImage(instrumentBitmap))
                        {
                            g.Clear(iColors.Black);
                        }
                    }
                }
            }
        }

        public BitmapData ScreenPixels
        {
            get
            {
                // When nothing has been assigned, falls back to the image manager's merged data.
                // The render methods assign it before drawing, and BlendOverlays writes through
                // it.
                if (renderBitmapData == null)
                {
                    renderBitmapData = ImageManager._MergedData;
                }
                return renderBitmapData;
            }
            set { renderBitmapData = value; }
        }

        /// <summary>
        /// Returns true on the first segment that matches and fills both ref outputs; on false they
        /// are left untouched. An earlier segment wins even if a later one is closer.
        /// </summary>
        public static bool DetectMouseOverRoute(Map _map, List<Waypoint> route, Coordinate coord, ref Waypoint MouseDownClosestWaypoint, ref Coordinate MouseDownClosestPointOnRoute, bool includeRouteLine, int maxPixels)
        {
            Distance dist1, dist2;
            int pixels1 = 0, pixels2 = 0;
            bool result = false;

            // Pixels per foot, measured at the centre location. Example: at 50 feet per pixel this
            // is 0.02, so a point 400 feet away is 8 pixels off.
            double unitFeet = 1.0 / _map.ApproxDistancePerPixelX(Instance.CenterLocation).Feet;

            foreach (Waypoint waypoint in route)
            {
                #region Determine distance from endpoints

                // The last waypoint has no segment after it and is not tested as a start point.
                if (waypoint.NextWaypoint == null)
                {
                    continue;
                }
                Waypoint waypoint1, waypoint2;

                waypoint1 = waypoint;
                waypoint2 = waypoint.NextWaypoint;
                // A take-off end point is bypassed in favour of the waypoint after it. If it has
                // no successor, it stays as waypoint2 and the IsTakeOffEndPoint test below
                // excludes it.
                if (waypoint2.IsTakeOffEndPoint)
                    if (waypoint2.NextWaypoint != null)
                        waypoint2 = waypoint2.NextWaypoint;

                dist1 = Distance.BetweenCoords(waypoint1.Location, coord);
                dist2 = Distance.BetweenCoords(waypoint2.Location, coord);

                #endregion

                // The cast truncates, so 8.9 pixels counts as 8.
                pixels1 = (int)(dist1.Feet * unitFeet);
                pixels2 = (int)(dist2.Feet * unitFeet);

                Waypoint closestPoint = null;

                // The segment's start waypoint is preferred over its end. Pseudo waypoints are
                // eligible only when they are direct-to insertions.
                if (pixels1 <= maxPixels && !waypoint1.IsTakeOffEndPoint &&
                    (waypoint1.IsPseudoWaypoint == false || waypoint1.IsDirectToInsertion))
                {
                    closestPoint = waypoint1;
                }
                else if (pixels2 <= maxPixels && !waypoint2.IsTakeOffEndPoint &&
                    (waypoint2.IsPseudoWaypoint == false || waypoint2.IsDirectToInsertion))
                {
                    closestPoint = waypoint2;
                }

                if (closestPoint != null)
                {
                    MouseDownClosestWaypoint = closestPoint;
                    MouseDownClosestPointOnRoute = closestPoint.Location;
                    result = true;
                    break;
                }

                #region Also check distance from route line segment

                // The line test runs only when neither end waypoint was within maxPixels.
                if (includeRouteLine && FindClosestRouteLine(waypoint, coord, unitFeet, ref MouseDownClosestWaypoint, ref MouseDownClosestPointOnRoute))
                {
                    {
                        result = true;
                        break;
                    }
                }

                #endregion
            }

            return result;
        }

        /// <summary>
        /// On success, reports the segment's start waypoint as the closest waypoint, plus the
        /// projected point on the nearest route line. It also stores that line in
        /// Instance.MouseDownClosestLineOnRoute.
        /// </summary>
        private static bool FindClosestRouteLine(
            Waypoint waypoint,
            Coordinate coord,
            double unitFeet,
            ref Waypoint closestWaypoint,
            ref Coordinate MouseDownClosestPointOnRoute)
        {
            long line_dist, closestLine_distLine;
            Coordinate line_coord, closestLine_coord;
            IntegerFloats.Scalar10 line_sf;
            Distance visSep;
            int maxPixSeparation;
            WaypointList.RouteLine closestRouteLine;

            if (waypoint == null || waypoint.NextWaypoint == null || waypoint.RouteLines == null)
            {
                Log.WarnLimited(StringLookup.Lookup(47238), new object[] { waypoint });
                return false;
            }
            Waypoint nextWaypoint = waypoint.NextWaypoint;

            Distance fullLen = Utilities.Geo.DistanceFromRoute(waypoint.Location, nextWaypoint.Location, coord);

            int pixFullLen = (int)(fullLen.Feet * unitFeet);
            // Cheap rejection before scanning individual lines: farther than twice the standard
            // pixel count from the whole segment.
            if (pixFullLen > 2 * PixelCount.Standard.Value) return false;

            closestRouteLine = null;
            closestLine_distLine = long.MaxValue;
            closestLine_coord = Coordinate.Null;
            maxPixSeparation = PixelCount.Near.Value;

            foreach (var routeLine in waypoint.RouteLines)
            {
                #region Filter for lines near the location, and determine sf, etc

                line_dist = routeLine.DistanceCalculator.FindDistanceToLine(coord);
                // The strict comparison keeps the earlier line when two are equally distant.
                if (line_dist >= closestLine_distLine) continue;

                line_sf = routeLine.DistanceCalculator.FindNormalizedDistanceFromStartLocation(coord, out line_coord);

                // Lines whose normalized position for the point falls below 0 or above 1024 units
                // are skipped.
                if (line_sf._Units < 0) continue;
                if (line_sf._Units > 1024) continue;
                #endregion

                closestLine_distLine = line_dist;
                closestLine_coord = line_coord;
                closestRouteLine = routeLine;
            }

            // Still at the sentinel means no line passed the filters.
            if (closestLine_distLine >= long.MaxValue)
                return false;

            // Convert to screen pixels
            visSep = Utilities.Geo.FindDistance(coord, closestLine_coord, false);

            // The final test uses the distance to the projected point, not the line distance. It
            // must be within the "near" pixel count.
            int pixSeparation = (int)(unitFeet * visSep.Feet);
            if (pixSeparation > maxPixSeparation)
                return false;

            MouseDownClosestPointOnRoute = closestLine_coord;
            closestWaypoint = waypoint;
            Instance.MouseDownClosestLineOnRoute = closestRouteLine;
            return true;
        }

        public void ManualScroll(int xPixels, int yPixels)
        {
            System.Drawing.Point o = new System.Drawing.Point(xPixels, yPixels);
            // The pixel offset is applied through the current projection, so the same offset
            // covers more ground when zoomed out.
            CenterLocation = Map.Drawing.FindOffsetLatLon(CenterLocation, o, mapProjection);
            SetMapChanged(StringLookup.Lookup(47300));
        }

        private void AddWeatherLayer(Weather.Controller controller)
        {
            bootLog.Add(StringLookup.Lookup(47313));
            lorriRo.MapLayers.WeatherLayer weatherRadarLayer;

            // Flight-condition and wind-flag drawing are switched on before the layer is
            // registered under the weather type.
            weatherRadarLayer = new lorriRo.MapLayers.WeatherLayer(controller, SystemInitializer.Instance.AdsbHardware);
            weatherRadarLayer.DrawFlightConditions = true;
            weatherRadarLayer.DrawWindFlag = true;

            AddVectorLayer(VectorLayerType.Weather, weatherRadarLayer);
        }

        private void AddWindsAloftLayer()
        {
            bootLog.Add(StringLookup.Lookup(47907));

            Winds.Layer windLayer;
            // The data path is the weather data directory plus a looked-up file name.
            windLayer = new Winds.Layer(Constants.WxDataDir + StringLookup.Lookup(47925));

            AddVectorLayer(VectorLayerType.WindsAloft, windLayer);
        }

        private void AddTrafficLayer()
        {
            lorriRo.MapLayers.TrafficLayer trafficLayer, utilizeThisTrafficLayerForOscCommands;

            #region Add traffic layer

            {
                // The same instance is stored on the system initializer and registered below, so
                // both references reach one layer.
                utilizeThisTrafficLayerForOscCommands = SystemInitializer.Instance.TrafficOverlay = new lorriRo.MapLayers.TrafficLayer(SystemInitializer.Instance.AdsbHardware);
                trafficLayer = utilizeThisTrafficLayerForOscCommands;
            }
            AddVectorLayer(VectorLayerType.Traffic, trafficLayer);
            #endregion
        }

        private void AddExtendedRunwayLayer()
        {
            lorriRo.MapLayers.ExtendedRunwayLayer extended_runway_layer = new lorriRo.MapLayers.ExtendedRunwayLayer();
            AddVectorLayer(VectorLayerType.ExtendedRunway, extended_runway_layer);

        }

        public void RemoveMapControl(MapControl control)
        {
            // The control leaves the list before OnRemoved is called.
            MapControls.Remove(control);
            control.OnRemoved();
        }

        private void DrawOverlay(string bufferName, Coordinate coord, int x, int y)
        {
            DrawOverlayWithAlign(bufferName, coord, x, y, true);
        }

        private void DrawOverlayWithAlign(string bufferName, Coordinate coord, int x, int y, bool center)
        {
            DrawOverlayCore(bufferName, coord, x, y, center, mapProjection);

        }

        /// <summary>
        /// Moves the map so the coordinate lands at screen point (x, y). When centring, also
        /// records the negative of that shift as the base offset of the named buffer.
        /// </summary>
        private void DrawOverlayCore(string bufferName, Coordinate coord, int x, int y, bool center, MapProjection projection)
        {
            // A zero scale factor means the projection cannot convert coordinates yet, so nothing
            // is done.
            if (projection.CurrentScaleFactor == 0.0)
                return;

            projection.CoordToScreenXY_Precise(coord, out int screenX, out int screenY);
            int offsetX = screenX - x;
            int offsetY = screenY - y;

            System.Drawing.Point location = new System.Drawing.Point(offsetX, offsetY);
            if (location.X != 0 || location.Y != 0)
            {
                // Offsets of at most one pixel on both axes are treated as zero. Example: the
                // point projects to (211,150) with x=200 and y=150; the offset is (11,0), so the
                // centre becomes the coordinate 11 pixels right of screen centre.
                if (location.X > 1 || location.X < -1 || location.Y > 1 || location.Y < -1)
                {
                    CenterLocation = projection.ScreenXYToCoord(ImageManager.Size.Width / 2 + location.X, ImageManager.Size.Height / 2 + location.Y);
                }
                else
                {
                    location = new System.Drawing.Point();
                }
            }

            if (center)
            {
                // The buffer key is a looked-up prefix joined with bufferName.
                ImageManager.SetBaseOffset(StringLookup.Lookup(47932) + bufferName, -location.X, -location.Y);
            }
        }

        /// <summary>
        /// Renders current map to in-memory bitmap
        /// </summary>
        private void RenderMapControls(Graphics g)
        {
            // The graphics argument is never drawn on; a non-null value makes the method return at
            // once.
            if (g != null) return;

            if (ShowRouteOverlay)
            {
                lastBitmapTime = Time.ApplicationTime;

                Bitmap mergedImage = ImageManager.MergedImage;

                try
                {
                    // The finally block unlocks MergedImage with this data, so it must come from a
                    // lock on that bitmap.
                    ScreenPixels = ImageManager._MergedData;

                    foreach (MapControl viz in MapControls)
                    {
                        if (viz.IsRenderedDirectToScreen == false)
                        {
                            continue;
                        }

                        if (viz.Visible == false)
                        {
                            continue;
                        }

                        // Each visible direct-to-screen control is marked dirty so RenderIfNeeded
                        // always redraws it.
                        viz.IsDirty = true;
                        viz.RenderIfNeeded();
                    }
                }
                finally
                {
                    mergedImage.UnlockBits(ScreenPixels);
                }

                // The first completed image is logged only once per instance.
                if (!finalImageLogged)
                {
                    finalImageLogged = true;
                    Log.Info(StringLookup.Lookup(47874), new object[0]);
                }
            }
        }

        /// <summary>
        /// Only sets a flag; the next RenderInstrumentsMode pass does the clear through
        /// ClearMergedImage, which resets the flag.
        /// </summary>
        public void ClearFinalImage() { finalImageCleared = true; }

        private void ClearMergedImage()
        {
            finalImageCleared = false;

            using (Graphics g = Graphics.FromImage(ImageManager.MergedImage))
            {
                g.Clear(iColors.Black);
            }
        }

        public void RenderInstrumentsMode()
        {
            Time curTime = Time.ApplicationTime;

            // Throttles rendering to at most once per master timer tick and once per minimum
            // interval.
            if (curTime < nextRenderTime ||
                lastRenderedFrame == Timer.MasterTimerTickCount)
            {
                return;
            }

            lastRenderedFrame = Timer.MasterTimerTickCount;
            nextRenderTime = curTime + _instrumentMinRenderInterval;

            // A full black clear is forced every 3 seconds, as well as in configuration mode or
            // after ClearFinalImage.
            bool refreshDue = curTime >= instrumentsRefreshTime;
            if (refreshDue)
                instrumentsRefreshTime = curTime + Time.FromSeconds(3);

            DebugTimer.StartEvent(StringLookup.Lookup(47984));

            Bitmap imge = ImageManager.MergedImage;
            if (InstConfigMode || finalImageCleared || refreshDue)
            {
                ClearMergedImage();
            }


            BitmapData localData = null;
            try
            {
                // The merged image stays locked while every control is blitted and blended, and is
                // released in finally.
                ScreenPixels = imge.LockBits(new Rectangle(0, 0, imge.Width, imge.Height), ImageLockMode.WriteOnly, Bitmaps.PixelFormat);

                localData = instrumentBitmap.LockBits(new Rectangle(0, 0, instrumentBitmap.Width, instrumentBitmap.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);

                // The flicker state is advanced once per frame, before any control draws.
                MapControl.UpdateFlicker();

                for (int iOutput = 0; iOutput < MapControls.Count; ++iOutput)
                {
                    MapControl vizBeingOutput = MapControls[iOutput];

                    // Only controls exactly the instrument bitmap's size receive its pixels,
                    // placed at the control's location. Each such control is then marked dirty.
                    if (vizBeingOutput.Size == instrumentBitmap.Size && vizBeingOutput.Visible)
                    {
                        ImageUtility.Blit16Bit(imge, ScreenPixels, instrumentBitmap, localData,
                            vizBeingOutput.Location.X,
                            vizBeingOutput.Location.Y);

                        vizBeingOutput.IsDirty = true;
                    }

                    if (vizBeingOutput.Visible)
                        BlendOverlays(vizBeingOutput, imge);
                }
            }
            finally
            {
                imge.UnlockBits(ScreenPixels);
                // localData stays null if locking the instrument bitmap fails, so only a lock that
                // succeeded is released.
                if (localData != null)
                    instrumentBitmap.UnlockBits(localData);
            }

            if (TopMostMapControl != null && QuickDrawMode == false)
            {
                BlendOverlays(TopMostMapControl, imge);
            }

            Presentation.RefreshScreen(StringLookup.Lookup(47938));

            {
                // The callback, if set, runs after the screen refresh request.
                FinishRenderCallback?.Invoke();
            }

            DebugTimer.EndEvent(StringLookup.Lookup(47984));
        }

        /// <summary>
        /// Draws a visible control's overlays into currentBmp through ScreenPixels, rendering the
        /// control first if it needs it.
        /// </summary>
        private void BlendOverlays(MapControl map, Bitmap currentBmp)
        {
            if (map.Visible == false)
            {
                return;
            }

            map.RenderIfNeeded();

            // Draw the overlays
            foreach (var m in map.Overlays)
            {
                // An overlay without an alpha bitmap is logged, with repeats limited, and skipped
                // rather than stopping the frame.
                if (m.AlphaBitmap == null)
                {   // This is not possible
                    Log.ErrorLimited(StringLookup.Lookup(47963), new object[] { m });
                    continue;
                }

                var alphaFactors = m.AlphaBitmap.AlphaFactors;
                // Prepared bitmap data is blended at the control's location. The other paths below
                // use the overlay's own X and Y.
                if (m.AlphaBitmap.BitmapData != null)
                    m.AlphaBitmap.BitmapData.BlendToBitmap(ScreenPixels, 0, 0, map.Location.X, map.Location.Y, 256, alphaFactors);
                else
                {
                    Bitmap src0 = m.AlphaBitmap.Bitmap;
                    BitmapData sBitmapData = src0.LockBits(new Rectangle(0, 0, src0.Width, src0.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                    try
                    {
                        // Per-pixel alpha factors take precedence over a transparent colour key.
                        // With neither, the pixels are copied without blending.
                        if (alphaFactors != null)
                            ImageUtility.AlphaBlend(currentBmp, ScreenPixels, src0, sBitmapData, m.X, m.Y, m.AlphaFactor, alphaFactors);
                        else if (m.AlphaBitmap.UsesTransparentColor)
                            ImageUtility.AlphaBlend(currentBmp, ScreenPixels, src0, sBitmapData, m.X, m.Y, m.AlphaFactor, m.AlphaBitmap.TransparentColor);
                        else
                            ImageUtility.Blit16Bit(currentBmp, ScreenPixels, src0, sBitmapData, m.X, m.Y);
                    }
                    finally
                    {
                        src0.UnlockBits(sBitmapData);
                    }
                }
            }
        }

        public void CombineAndRenderImage()
        {
            // A map-layer change is forced while the mouse is down and the active flight plan's
            // edited waypoint is null.
            bool forceFakeMapLayerChanged = Instance.IsMouseDown && AppContext.ActiveFlightPlan.Route.Edited.Waypoint == null;
            ImageManager.Combine(forceFakeMapLayerChanged, RouteOverlayRenderer);
        }
    }
}
