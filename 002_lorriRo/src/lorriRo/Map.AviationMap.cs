/*
 * Keeps the aviation map's status message, click handling and chart-expiry notices in step with
 * what is on screen. ShowZoomLevel requests are throttled through nextZoomRefreshTime and handed
 * to UpdateScreenWidthSuffix after a short delay. That method measures the screen width in
 * nautical miles, picks the most specific description of what is showing and posts it as a brief
 * message. Right-clicks and tap-holds either open a context menu or hit-test the nav database and
 * open flight-planning options. AviationMap_ChartChanged fills chartUniqueKeys and chartQueue, and
 * ProcessChartQueue drains that queue one modal notice at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.MapLayers;
using static lorriRo.NavDB;
using static lorriRo.NavDB;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Subscriptions are changed without a lock. Each accessor builds a new delegate from the
        /// value it read and swaps it in only if the field still holds that value. Otherwise it
        /// retries, so handlers added or removed at the same time from other threads are not lost.
        /// </summary>
        public event AutoCenterChangedEventHandler AutoCenterChanged
        {
            add
            {
                AutoCenterChangedEventHandler current = autoCenterChangedHandler;
                AutoCenterChangedEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (AutoCenterChangedEventHandler)Delegate.Combine(previous, value);
                    // CompareExchange returns the field's value from before the swap. If that
                    // differs from previous, another thread changed the list first, and the loop
                    // starts again from that newer list.
                    current = System.Threading.Interlocked.CompareExchange(ref autoCenterChangedHandler, combined, previous);
                } while (current != previous);
            }
            remove
            {
                AutoCenterChangedEventHandler current = autoCenterChangedHandler;
                AutoCenterChangedEventHandler previous;
                do
                {
                    previous = current;
                    // Delegate.Remove returns the list without the last occurrence of value. If
                    // value was never added, the list is unchanged. Removing the only handler
                    // leaves null.
                    var reduced = (AutoCenterChangedEventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref autoCenterChangedHandler, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// The in-progress render is aborted before the map is flagged as changed, both under the
        /// same reason tag. Only then is the zoom animation flag raised, the router dismissed and
        /// the whole UI refreshed.
        /// </summary>
        private void RefreshMapState()
        {
            AbortInProgressRender("HandleRenderFail");
            SetMapChanged("HandleRenderFail");
            isZoomAnimating = true;
            AppState.MapEventRouter.IsDismissed = true;
            RefreshEntireUI();
        }

        /// <summary>
        /// Shows the current screen's zoom level in the top corner.
        /// </summary>
        public void ShowZoomLevel(Map.RenderRequest request)
        {
            // Off the UI thread the call is re-posted for the next tick rather than run here. On
            // the UI thread the request's contents are not consulted, and the multiplier 1.0 is
            // used.
            if (Presentation.InvokeRequired)
            {
                Platform.Instance.ExecuteOnNextTick("ShowZoomDeferred", () => ShowZoomLevel(request));
            }
            else
            {
                ShowZoomLevel(1.0);
            }
        }

        public void ShowZoomLevel()
        {
            ShowZoomLevel(1.0);
        }

        /// <summary>
        /// Nothing is scheduled until at least one input has been counted. After that,
        /// ResetZoomLevel runs 120 ms later.
        /// </summary>
        public void ShowZoomLevel(MapProjection projection)
        {
            if (InputSequence > 0)
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), ResetZoomLevel);
        }

        /// <summary>
        /// Show the zoom level with a multiplier.
        /// </summary>
        public void ShowZoomLevel(double scaleRatio)
        {
            // Both counters must be at least 1, meaning something has rendered and some input has
            // arrived. Earlier calls are logged and dropped.
            if (RenderScreenCount < 1 || InputSequence < 1)
            {
                Log.Warn("Ignoring ShowZoomLevel request because the page isn't ready yet.", RenderScreenCount, InputSequence);
                return;
            }
            // Drops bursts of calls. A call at 1000 ms sets the limit to 1250 ms, so a call at
            // 1050 ms returns here. The delayed update at about 1120 ms resets the limit to zero,
            // so later calls pass again.
            if (Time.ApplicationTime <= nextZoomRefreshTime)
                return;
            nextZoomRefreshTime = Time.ApplicationTime + Time.FromMilliseconds(250);
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), () => UpdateScreenWidthSuffix(scaleRatio));
        }

        /// <summary>
        /// Builds one description, choosing in priority order: a showing chart file set, then a
        /// rendering image layer with a valid airport, then a visible tile layer, then vector mode,
        /// then the bare mode name. It then posts that description as a 1.7 message. The limit is
        /// cleared first so a failure below cannot block later requests.
        /// </summary>
        private void UpdateScreenWidthSuffix(double scaleRatio)
        {
            nextZoomRefreshTime = Time.Zero;
            try
            {
                Distance distPerPixel = CurrentApproxDistancePerPixelX();

                // The rough distance across the screen width, in nautical miles.
                double screenWidthNauticalMiles = distPerPixel.InNauticalMiles * Presentation.Size.Width * scaleRatio;
                Charts.GeorefPlateLayer chartLayer;
                ImageLayer imageLayer;
                string zoomFormat;
                Charts.FileSet fileSet;
                string text;

                ApproximateScreenWidthDistance = Distance.FromNauticalMiles(screenWidthNauticalMiles);
                // Fewer decimals as the width grows: 40 uses "N0" and gives " (40 NM)", 4.56 uses
                // "N1" and gives "4.6", and 0.734 uses "N2" and gives "0.73".
                if (screenWidthNauticalMiles >= 10.0)
                    zoomFormat = "N0";
                else if (screenWidthNauticalMiles >= 2.0)
                    zoomFormat = "N1";
                else
                    zoomFormat = "N2";
                LastScreenWidthSuffix = " (" + screenWidthNauticalMiles.ToString(zoomFormat) + " NM)";

                chartLayer = Charts.Controller.ActiveLayer;

                // Also check the Chartview, since it can hide the current page indicator.
                Charts.FileSet currentlyShowingChart;
                // A chart counts only when the layer is showing and has a current chart. A legend
                // is kept whatever its area. Any other chart must have a last rendered area that
                // intersects the map's extended bounds, with a zoom equivalent below 19. Otherwise
                // it is treated as not showing.
                if (chartLayer != null && chartLayer.IsShowing)
                {
                    currentlyShowingChart = chartLayer.CurrentChart;
                    if (currentlyShowingChart != null)
                    {
                        if (!currentlyShowingChart.IsLegend)
                        {
                            if (currentlyShowingChart.LastRenderedGeoArea == null ||
                                !(CurrentMap.MapInfo.ExtendedGeoMbr.Intersects(currentlyShowingChart.LastRenderedGeoArea.Value) &&
                                CurrentMap.MapInfo.ZoomLevelEquiv < 19))
                                currentlyShowingChart = null;
                        }
                    }
                }
                else
                    currentlyShowingChart = null;
                fileSet = currentlyShowingChart;

                imageLayer = ImageLayer.Instance;
                // The tile layer's top chart is used only when a tile layer exists and TileLayer2
                // is visible.
                ChartInfoM tileLayer = CurrentTileLayer == null || !TileLayer2.IsVisible ? null : CurrentTileLayer.TopMostChart;
                text = null;

                if (fileSet != null)
                {
                    int numParens;
                    if (fileSet.IsLegend)
                    {
                        // For legends, the text after "(" is used, skipping the parenthesis and
                        // the character after it, with ")" removed. A name "Set (1 North)" on page
                        // 0 gives "Chart: North (pg 1)". A "(" at index 0 or none at all falls
                        // back to the full name.
                        numParens = fileSet.NiceName.IndexOf("(");

                        if (numParens > 0)
                            text = "Chart: " + fileSet.NiceName.Substring(numParens + 2).Replace(")", "") +
                                   " (pg " + (fileSet.Page + 1) + ")";
                        else
                            text = "Chart: " + fileSet.NiceName;
                    }
                    else
                    {
                        // The file set here is the layer's current chart. A selected diagram is
                        // named by airport code. A name ending in " APD" has that ending turned
                        // into " diagram". Anything else is labelled as a basemap.
                        if (chartLayer.IsDiagramSelected)
                        {
                            text = "Airport diagram " + chartLayer.CurrentChart.AirportCode;
                        }
                        else
                        {
                            var name = chartLayer.CurrentChart.NiceName;
                            if (name.EndsWith(" APD"))
                            {
                                text = name.Replace(" APD", " diagram");
                            }
                            else
                                text = "Basemap " + chartLayer.CurrentChart.NiceName;
                        }
                    }
                    // Multi-file sets add a 1-based plate index, so page 1 of three files reads "
                    // plate 2/3".
                    if (fileSet.Filenames.Count > 1)
                    {
                        text += " plate " + (fileSet.Page + 1) + "/" + fileSet.Filenames.Count;
                    }

                    // The width suffix is added only when the set carries georeference info.
                    if (fileSet.HasGeorefInfo)
                        text += LastScreenWidthSuffix;
                }
                else if (imageLayer != null && imageLayer.IsRendering && imageLayer.CurrentAirport.IsValid)
                {
                    text = "Moving map " + (string)imageLayer.CurrentAirport.AirportCode + LastScreenWidthSuffix;
                }
                else if (tileLayer != null)
                {
                    text = tileLayer.TypeName + " — " + tileLayer.DisplayName + LastScreenWidthSuffix;
                }
                else if (MapModeType == ModeType.Vector)
                    text = "Vector chart" + LastScreenWidthSuffix;
                else
                    text = MapModeType + LastScreenWidthSuffix;

                // Nothing is posted in preview mode, or while sketch mode is anything other than
                // Normal.
                if (text != null && MapModeType != AviationMap.ModeType.Preview)
                {
                    if(SketchModeManager.Instance.Mode == SketchMode.Normal)
                        AppState.MapEventRouter.MessageView.AddMessage(1.7, text);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the text is logged as a warning, and no message
                // appears for this request.
                Log.Warn("Unable to show zoom level", ex.Message);
            }
        }

        // ---------------------------------------------------------------------------------------
        // When a map is right-clicked (or tap-held).
        public void AviationMap_MapRightClicked(Coordinate coord, lorriRo.MapLayers.Marker marker, int x, int y, bool isTapHold)
        {
            // Any earlier temporary marker is cleared before this click is handled.
            MarkerLayer.RemoveTempMarker();

            Coordinate markerCoord = Coordinate.Null;

            if (!isTapHold)
            {
                if (AppState.AppSettings.SimpleMarkerTap && !AppServices.AppSettings.IsRunning)
                {
                    ShowContextMenu(coord);
                    return;
                }
            }

            if (isTapHold)
            {
                if (AppServices.AppSettings.IsRunning)
                {
                    // The airport layer's position is read before the session ends and is later
                    // passed on as markerCoord.
                    markerCoord = AirportMapLayer.ActiveInstance.Position;
                    AppServices.AppSettings.EndSession();
                }

                // Over the route, the press completes a waypoint drag from _moveStartPoint, and no
                // options menu opens.
                if (IsMouseDownOverRoute)
                {
                    Log.Info("Right click on route", coord);
                    AppState.MapEventRouter.OnWaypointDragEnded(AppState.ActiveFlightPlan.Route, _moveStartPoint, true);
                    return;
                }

                Log.Info("Right click on map", coord, marker);

                Charts.GeorefPlateLayer chartLayer;
                chartLayer = Charts.Controller.ActiveLayer;
                bool isClickable = false;

                // A click lands on a plate when the plate covers more than 15% of the screen, is
                // not a diagram, and its last rendered area contains the point. In that case every
                // nav-database lookup is skipped.
                if (chartLayer != null && chartLayer.IsShowingPlate && chartLayer.ScreenCoverageRatio > 0.15f)
                {
                    Charts.FileSet fileSet = chartLayer.CurrentChart;
                    if (!fileSet.IsDiagram)
                    {
                        if (fileSet.LastRenderedGeoArea != null)
                        {
                            var chartArea = fileSet.LastRenderedGeoArea.Value;
                            if (chartArea.ContainsCoord(coord))
                                isClickable = true;
                        }
                    }
                }

                bool canEnterBeginningOfLeg = false;
                object clickedObject = null;
                Airport.Header startAirport = Airport.Header.Null;

                // Determine other fixes/points/airports/etc. under this location.
                if (!isClickable)
                {
                    List<Airport.SearchResult> hits = new List<Airport.SearchResult>(0);
                    // Above zoom 12, airports are searched first. At zoom 16 or more, a visible
                    // custom location within the standard pixel radius takes precedence by
                    // clearing the airport. If the standard count were 20 at 50 feet per pixel,
                    // that radius would be 1000 feet.
                    if (ZoomLevel > 12)
                    {
                        hits = NavDB.Find.AirportsByLocation(coord, PixelCount.Standard, 1);
                        startAirport = hits.Count > 0 ? hits[0].Airport : Airport.Header.Null;
                        if (ZoomLevel >= 16)
                        {
                            if (startAirport.IsValid)
                            {
                                if (AppState.AppSettings.AreCustomLocationsShown)
                                {
                                    var locationRange = PixelCount.Standard.Value * CurrentApproxDistancePerPixelX().Feet;
                                    if (CustomLocation.Controller.Instance.FindClosestInRangeVisible(coord, Distance.FromFeet(locationRange)) != null)
                                        startAirport = Airport.Header.Null;
                                }
                            }
                        }
                    }

                    if (startAirport.IsNull)
                    {
                        // Up to 6 objects near the point are searched, and the first hit becomes
                        // the clicked object.
                        var searchResultsWhichMightBeAbit = NavDB.Find.ObjectsByLocation(
                            coord, PixelCount.Standard, 6, false, true, true, false);
                        if (searchResultsWhichMightBeAbit.Count > 0)
                            clickedObject = searchResultsWhichMightBeAbit[0];
                        else
                        {
                            // At zoom 12 or below, airports are searched only as a fallback when
                            // no other object was hit.
                            if (ZoomLevel <= 12)
                            {
                                hits = NavDB.Find.AirportsByLocation(coord, PixelCount.Standard, 1);
                                startAirport = hits.Count > 0 ? hits[0].Airport : Airport.Header.Null;
                            }
                        }

                        // Entering the start of a leg is offered only when neither an object nor
                        // an airport was found.
                        canEnterBeginningOfLeg = (searchResultsWhichMightBeAbit == null || searchResultsWhichMightBeAbit.Count == 0) && startAirport.IsNull;
                    }
                }

                FlightPlan.ShowFlightPlanningOptions(
                    Platform.Instance.MousePosition,
                    clickedObject,
                    false,
                    coord,
                    startAirport,
                    marker,
                    canEnterBeginningOfLeg,
                    true,
                    markerCoord);

                return;
            }

            // Reached for non-tap-hold right-clicks that did not take the context-menu shortcut.
            Log.Info("Long click", coord, marker);
            AppState.ActiveFlightPlan.Route.Edited.OnEnded(false, false, null);
            AppServices.AppSettings.ShowLocationPulse(coord, marker, false, true, true);
            ImageManager.SetDirty("Sketching");
        }

        /// <summary>
        /// A new controller is made for each call. The menu is placed at the current mouse
        /// position, converted to ints.
        /// </summary>
        private void ShowContextMenu(Coordinate coord)
        {
            var contextController = new ContextMenuController();
            Point screenPoint = Platform.Instance.MousePosition;
            double screenX = screenPoint.X, screenY = screenPoint.Y;
            contextController.PopupContextOptions(coord, null, (int) screenX, (int) screenY);
        }

        /// <summary>
        /// Runs the overlay update at most once per second. A call at 5 s sets the limit to 6 s,
        /// and calls before then do nothing.
        /// </summary>
        private void ThrottledRefresh()
        {
            bool firstTime = Time.ApplicationTime > lastRenderTime;
            if (firstTime)
            {
                lastRenderTime = Time.ApplicationTime + Time.FromSeconds(1);
                AppState.MapEventRouter.UpdateMapOverlays();
            }
        }

        /// <summary>
        /// Checks for a newly expired chart and puts it in a queue.
        /// </summary>
        public void AviationMap_ChartChanged(ChartInfoM newChart)
        {
            System.DateTime nowUTC = lorriRo.Time.Now;

            if (newChart.ExpireDate < nowUTC)
            {
                if (chartUniqueKeys.Contains(newChart.UniqueKey))
                    return;

                chartUniqueKeys.Add(newChart.UniqueKey);
                chartQueue.Enqueue(newChart);
            }
        }

        /// <summary>
        /// If there are any charts in the queue then show the next one to the user in a message box.
        /// </summary>
        private void ProcessChartQueue()
        {
            if (InputSequence < 7)
                return;

            if (!AppServices.IsInitialized)
                return;

            if (AppServices.AppSettings.IsDialogOpen || AppServices.AppSettings.IsRunning)
                return;

            if (chartQueue.Count == 0) return;

            // Stops a second call from dequeuing while the modal box from an earlier call is still
            // open.
            if (isProcessingChartQueue == true)
                return;

            ChartInfoM chartInfo = null;
            string message;
            try
            {
                isProcessingChartQueue = true;
                // The chart is dequeued before the message is built. A chart whose message fails
                // is logged and not retried.
                chartInfo = chartQueue.Dequeue();
                message = "The chart \"" + chartInfo.NiceChartName + "\" expires on " + chartInfo.ExpireDate.ToString("MMMM yyyy", AppState.DateFormat);
                iMessageBox.ShowModal(AppState.MainForm, message, "Chart expiration", iMessageBox.Buttons.OK);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to parse expiration dates", chartQueue.Count, chartInfo, ex);
            }
            finally
            {
                // Cleared in finally, so a failed display does not stop later charts from being
                // shown.
                isProcessingChartQueue = false;
            }
        }

        /// <summary>
        /// Called when there is a change in the MapModeType.
        /// </summary>
        public void AviationMap_MapModeChanged()
        {
            AppState.MapEventRouter.UpdateMapOverlays();
            Map.IsTrackingOffsetEnabled = IsNonPlatesModeType(AppState.Map.MapModeType);

            if (!AppState.Map.IsGeorefMode)
            {
                if (AppServices.AppSettings.IsRunning)
                {
                    AppServices.AppSettings.EndSession();
                }
            }
        }

        private void HandleRightClickCoord(Coordinate coord, int x, int y, ref bool result)
        {
        }

        /// <summary>
        /// Marshals the overlay update onto the main form's thread through its labelled Invoke when
        /// called from another thread. Otherwise it runs the update directly.
        /// </summary>
        private void RefreshUiSafely(bool a)
        {
            if (AppState.MainForm.InvokeRequired)
                AppState.MainForm.Invoke("Refreshing the UI", new System.Action(AppState.MapEventRouter.UpdateMapOverlays));
            else
                AppState.MapEventRouter.UpdateMapOverlays();
        }

        /// <summary>
        /// Clears pending scroll and redraw counts, hides the map image and moves the throbbing
        /// cycle start to the minimum time. It then checks for mouse release 120 ms later.
        /// </summary>
        private void ResetThrobbing(Coordinate coord, int width, int height)
        {
            AppState.MapEventRouter.PendingScrollX = 0;
            AppState.MapEventRouter.PendingRedrawCount = 0;
            AppState.MapEventRouter.MapImage.Visible = false;
            AppState.Map.CurrentMap.ThrobbingCycleStartTime = Time.MinimumValue;

            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), new System.Action(this.UpdateWhenMouseReleased));
        }

        private void RefreshUi()
        {
            AppState.MapEventRouter.UpdateMapOverlays();
        }

        /// <summary>
        /// Same marshalling as RefreshUiSafely: the overlay update runs on the main form's thread.
        /// </summary>
        private void RefreshUiOnUiThread()
        {
            if (AppState.MainForm.InvokeRequired)
                AppState.MainForm.Invoke("Refreshing the UI", new System.Action(AppState.MapEventRouter.UpdateMapOverlays));
            else
                AppState.MapEventRouter.UpdateMapOverlays();
        }

        private void RefreshUiFromWorker()
        {
            if (AppState.MainForm.InvokeRequired)
                AppState.MainForm.Invoke("Refreshing the UI", new System.Action(AppState.MapEventRouter.UpdateMapOverlays));
            else
                AppState.MapEventRouter.UpdateMapOverlays();
        }

        /// <summary>
        /// The active request trails the current one by one assignment. Setting A makes both A.
        /// Setting B leaves A active with B current. Setting C makes B active with C current.
        /// </summary>
        private Map.RenderRequest CurrentRenderRequest
        {
            get { return currentRenderRequest; }
            set
            {
                if (currentRenderRequest != null)
                    activeRenderRequest = currentRenderRequest;
                currentRenderRequest = value;
                if (activeRenderRequest == null)
                    activeRenderRequest = currentRenderRequest;
            }
        }

        private Waypoint SelectedWaypoint
        {
            get {
                // No route waypoints means no selection.
                if (routeWaypoints == null)
                    return null;
                return routeWaypoints.Edited.Waypoint; }
        }

        public MapProjection Projection
        {
            get { return mapProjection; }
        }

        public Graphics _renderingSurface
        {
            // Each read wraps the merged image in a new Graphics object owned by the caller. It
            // returns null when there is no image manager.
            get { return ImageManager == null ? null : Graphics.FromImage(ImageManager.MergedImage); }
        }

        public int AutoTrackIntervalMsec
        {
            get { return autoTrackInterval; }
            set { autoTrackInterval = value; }
        }

        public AutoTrackMode AutoTracking
        {
            get { return autoTrackMode; }
            set { autoTrackMode = value; }
        }

        public ImageLayerManager ImageManager
        {
            get { return imageLayerManager; }
            private set { imageLayerManager = value; }
        }

        # region Idle timer

        /// <summary>
        /// Measured against the time stored by the latest OnTouched call.
        /// </summary>
        public Time TimeSinceLastTouch()
        {
            return Time.ApplicationTime - LastTouchTime;
        }

        public void OnTouched()
        {
            LastTouchTime = Time.ApplicationTime;
        }

        public List<MapControl> MapControls
        {
            get { return mapControlList; }
            private set { mapControlList = value; }
        }

        /// <summary>
        /// The setter replaces the whole mode table rather than editing entries.
        /// </summary>
        public Dictionary<ModeType, MapMode> MapModes 
        {
            get { return mapModeTable; }
            set { mapModeTable = value; }
        }

        public bool AllowDragRouteLine
        {
            get { return allowDragRouteLineFlag; }
            set { allowDragRouteLineFlag = value; }
        }

        public bool ContextMenuEnabled
        {
            get { return contextMenuFlag; }
            set { contextMenuFlag = value; }
        }
    }
    # endregion
}
