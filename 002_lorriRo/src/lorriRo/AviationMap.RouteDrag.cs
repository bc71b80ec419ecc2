/*
 * Handles the map's track-up rotation, screen-to-geographic conversion, metadata queries, mouse
 * routing, start-up and route dragging. Metadata overloads without a layer list use
 * ClickableLayers and end in ListSet.GetMetaData. On mouse down a marker is checked first, then
 * map controls; the control hit becomes ActiveMapControl, which mouse move forwards to and mouse
 * up clicks and clears. CheckRouteHit sets IsMouseDownOverRoute and, through DetectRouteHover, the
 * closest waypoint and closest point on the route. StartWaypointDrag reads those values, so the
 * hit test has to run before it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Application;
using lorriRo.Forms;
using lorriRo.MapLayers;
using static lorriRo.Weather;

using ListSet = lorriRo.Data.MetaDataResult.ListSet;

namespace lorriRo
{
    /// <summary>
    /// Control for display and manipulation of a Map with overlaid Waypoint lists.
    /// </summary>
    public partial class AviationMap
    {
        #region Methods (private)

        private void ApplyTrackUpRotation(bool forceUpdate)
        {
            Speed? GroundSpeed = GPS.Instance.Speed;

            // Because && binds tighter than ||, a valid EFIS angle is enough by itself in track-up
            // mode. A pending track-up also needs the aircraft in flight or a ground speed of at
            // least 2 knots. forceUpdate skips all of these checks.
            if (forceUpdate || (orientationMode == Map.OrientationMode.TrackUp && (EfisTrackUpAngle.IsValid || IsTrackUpPending && (FlightPhaseManager.Instance.IsInFlight || GroundSpeed.HasValue && GroundSpeed.Value.Knots >= 2))))
            {
                // A valid fixed angle takes precedence over the base angle, and a valid EFIS angle
                // then replaces either one with its own negated value.
                var NewRotation = FixedTrackUpAngle.IsValid ? FixedTrackUpAngle : BaseTrackUpAngle;

                if (EfisTrackUpAngle.IsValid)
                    NewRotation.BaseUnits = -EfisTrackUpAngle.BaseUnits;

                // The map rotation is the negation of the chosen angle. For example, an EFIS angle
                // of 100 base units gives NewRotation -100 and a target rotation of 100.
                var OppositeNewRotation = Angle.FromBaseUnits(-NewRotation.BaseUnits);

                // If either angle is invalid, a rate-limited warning is logged and the current
                // Rotation is kept.
                if (!NewRotation.IsValid || !OppositeNewRotation.IsValid)
                {
                    Log.WarnLimited("MAP_IMPOSSIBLE_OLDNEWROT", BaseTrackUpAngle, OppositeNewRotation);
                    return;
                }

                // Changes under 8 base units are ignored so small jitter does not rotate the map.
                // For example, going from 100 to 105 differs by 5 and is skipped. A target of
                // exactly zero is always applied, so the map can settle back to zero.
                if (Math.Abs((Rotation - OppositeNewRotation)._BaseUnits) < 8 && OppositeNewRotation._BaseUnits != 0)
                    return;

                Rotation = OppositeNewRotation;
                return;
            }

            // This branch runs only when no track-up update happened. North-up resets the rotation
            // to zero, and other modes keep the current rotation.
            if (orientationMode == Map.OrientationMode.NorthUp)
            {
                Rotation = Angle.Zero;
            }
        }
        private double PixelDistance(Point first, Point second)
        {
            // This is the straight-line distance in pixels; for example, (0,0) and (3,4) are 5
            // pixels apart.
            return Math.Sqrt(Math.Pow(Math.Abs(first.X - second.X), 2) + Math.Pow(Math.Abs(first.Y - second.Y), 2));
        }
        private void AddCustomLocationsLayer()
        {
            CustomLocationsLayer DynamicLabelsLayer;
            bootLog.Add("MAP_DYNAMICLABELSLAYER");
            DynamicLabelsLayer = new CustomLocationsLayer(Map.VectorLayer.Type.DynamicLabels);
            // The layer is registered under the DynamicLabels key, which GetVectorLayer uses to
            // look it up.
            AddVectorLayer(VectorLayerType.DynamicLabels, DynamicLabelsLayer);
        }
        private void AddFlightHistoryLayers()
        {
            LinesLayer ActiveTrackLayer;
            LinesLayer SavedTrackLayer;
            bootLog.Add("MAP_SAVEDTRACKLAYER");
            // The active and saved tracks are separate lines layers that differ only in their
            // first pen, and each is registered under its own VectorLayerType key.
            ActiveTrackLayer = new LinesLayer(Map.VectorLayer.Type.FlightHistory, MapStyleCatalog.PlaneIconGreenPen2, MapStyleCatalog.BlackPen4);
            AddVectorLayer(VectorLayerType.ActiveFlightHistory, ActiveTrackLayer);
            SavedTrackLayer = new LinesLayer(Map.VectorLayer.Type.SavedFlightHistory, MapStyleCatalog.SkyBluePen2, MapStyleCatalog.BlackPen4);
            AddVectorLayer(VectorLayerType.SavedFlightHistory, SavedTrackLayer);
        }
        private void AddDebugProjectionLayer()
        {
            DebugProjectionLayer DebugProjectionLayer;
            bootLog.Add("MAP_DEBUGPROJECTIONLAYER");
            DebugProjectionLayer = new DebugProjectionLayer();
            AddVectorLayer(VectorLayerType.DebugProjection, DebugProjectionLayer);
        }

        #endregion

        #region Functions (public)

        /// <summary>
        /// Gets a point on the screen from a geographic location
        /// relative to this aviation map.
        /// </summary>
        public Point GetPointFromGeoPoint(Coordinate geoPoint)
        {
            int x;
            int y;
            // The projection returns the screen position through out parameters, and they are
            // packed into a Point here.
            mapProjection.CoordToScreenXY(geoPoint, out x, out y);
            return new Point(x, y);
        }

        /// <summary>
        /// Gets a geographic location from a point on the screen
        /// relative to this aviation map.
        /// </summary>
        public Coordinate GetCoordFromScreenXY(Point point)
        {
            return GetCoordFromScreenXY(point.X, point.Y);
        }

        /// <summary>
        /// Gets a geographic location from a point on the screen
        /// relative to this aviation map.
        /// </summary>
        public Coordinate GetCoordFromScreenXY(int x, int y)
        {
            return mapProjection.ScreenXYToCoord(x, y);
        }
        
        /// <summary>
        /// Gets metadata along the specified line.
        /// </summary>
        public ListSet GetMetaData(Coordinate lineStart, Coordinate lineEnd)
        {
            return GetMetaData(lineStart, lineEnd, ClickableLayers);
        }

        /// <summary>
        /// Gets metadata along the specified line from the specified layers.
        /// </summary>
        public ListSet GetMetaData(Coordinate lineStart, Coordinate lineEnd, List<IClickableLayer> layers)
        {
            Coordinate1 MaxDistance = default(Coordinate1);
            MathUtil.DistanceFromLineCalculator DistanceFromLineCalc;
            // The fixed tolerance of 29491 base units sets how far from the line an item can be
            // and still be collected.
            MaxDistance.BaseUnits = 29491;
            DistanceFromLineCalc = new MathUtil.DistanceFromLineCalculator(lineStart, lineEnd, MaxDistance, false);
            return GetMetaData(DistanceFromLineCalc, layers);
        }

        /// <summary>
        /// Gets metadata along the specified line.
        /// </summary>
        public ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
        {
            // With no layer list given, this uses ClickableLayers.
            return ListSet.GetMetaData(dfl, ClickableLayers);
        }

        /// <summary>
        /// Gets metadata along the specified line from the specified layers.
        /// </summary>
        public ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl, List<IClickableLayer> layers)
        {
            return ListSet.GetMetaData(dfl, layers);
        }

        /// <summary>
        /// Gets metadata for the specified point.
        /// </summary>
        public ListSet GetMetaData(Coordinate point, bool enabledOnly)
        {
            return GetMetaData(point, enabledOnly, ClickableLayers);
        }

        /// <summary>
        /// Gets metadata for the specified point from specified layer.
        /// </summary>
        public ListSet GetMetaData(Coordinate point, bool enabledOnly, List<IClickableLayer> layers)
        {
            return ListSet.GetMetaData(point, enabledOnly, layers);
        }

        /// <summary>
        /// Gets metadata for the area.
        /// </summary>
        public ListSet GetMetaData(GeoRectangle area, bool enabledOnly)
        {
            return GetMetaData(area, enabledOnly, ClickableLayers);
        }

        /// <summary>
        /// Gets metadata for the specified area from the specified layers.
        /// </summary>
        public ListSet GetMetaData(GeoRectangle area, bool enabledOnly, List<IClickableLayer> layers)
        {
            return ListSet.GetMetaData(area, enabledOnly, layers);
        }

        /// <summary>
        /// Gets the vector layer of the specified type, or null if there is none.
        /// </summary>
        public Map.VectorLayer GetVectorLayer(VectorLayerType layerType)
        {
            Map.VectorLayer Layer;
            // If no layer is registered for the type, TryGetValue leaves Layer at its default, so
            // the method returns null.
            vectorLayers.TryGetValue(layerType, out Layer);
            return Layer;
        }

        /// <summary>
        /// Invokes the registered end-of-scrolling callback.
        /// </summary>
        private void InvokeMapChanged()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot make the call fail.
            var Handler = endAutoScrollingHandler;
            if (Handler != null)
            {
                Handler();
            }

        }

        /// <summary>
        /// Called when the mouse goes down on the map.
        /// </summary>
        private bool HandleMouseDown(iMouseEventArgs args)
        {
            Marker Marker;
            bool WasInARectangle = false;
            MapControl Layer;
            int i;

            try
            {
                // WasInARectangle is set by reference and tells a hit inside the marker's
                // rectangle apart from a plain marker hit.
                Marker = MarkerLayer.GetClickedMarker(args.X, args.Y, ref WasInARectangle);
                if (Marker != null)
                {
                    Log.Info("MAP_MARKERCLICK_SAMEMARKER", WasInARectangle, Marker.UniqueName);
                    SetMouseStateUp();

                    // A hit inside the rectangle goes to the right-click handler with the marker's
                    // location and the screen coordinates.
                    if (WasInARectangle)
                    {
                        if (mapRightClickedHandler != null)
                        {
                            mapRightClickedHandler(Marker.Location, Marker, args.X, args.Y, false);
                        }
                    }
                    else if (Marker.UniqueName == "RubberBandRectangleEnd")
                    {
                        MarkerLayer.RemoveMarker(Marker);
                    }
                    else if (Marker == lastClickedMarker && Time.ApplicationTime < markerClickWindowEnd)
                    {
                        MarkerLayer.RemoveMarker(Marker);
                    }
                    else
                    {
                        lastClickedMarker = Marker;
                        markerClickWindowEnd = Time.ApplicationTime + Time.FromMilliseconds(500);
                    }

                    // Marker hits return true even when no action was taken, so map controls never
                    // see this click.
                    return true;
                }

                // Clearing the remembered marker here means a click that misses every marker
                // breaks any double-click pairing.
                lastClickedMarker = null;
                // Controls are checked from the end of the list backward, and the first qualifying
                // one takes the click.
                for (i = this.MapControls.Count - 1; i >= 0; i += -1)
                {
                    Layer = this.MapControls[i];
                    if (!Layer.Clickable)
                        continue;
                    if (!Layer.Visible)
                        continue;
                    if (!Layer.IsClickArea(args.X, args.Y))
                        continue;
                    // Front-most controls do not take clicks while instrument config mode is on.
                    if (Layer.IsFrontMost && AppState.IsInstrumentConfigMode)
                        continue;
                    if (AppState.MapEventRouter.IsPopupMenuOpen)
                        AppState.MapEventRouter.ClosePopupMenu();
                    ActiveMapControl = Layer;
                    // The control's location at mouse down is saved so HandleMouseUp can tell
                    // whether the control was moved before accepting a config click.
                    lastMousePoint = Layer.Location;
                    if (Presentation.Enabled)
                    {
                        // Mouse down receives coordinates relative to the control, while
                        // HandleMouseMove and HandleMouseUp pass screen coordinates.
                        int relativeX = args.X - Layer.Location.X;
                        int relativeY = args.Y - Layer.Location.Y;
                        Layer.OnMouseDown(ActiveMapControl, relativeX, relativeY);
                        Layer.Render();
                    }

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Exceptions.Log(StringTable.Lookup(47577), ex);
                // The exception is logged, and true is returned so the event is treated as
                // handled.
                return true;
            }
        }

        /// <summary>
        /// Called when the mouse is moved on the map.
        /// </summary>
        private bool HandleMouseMove(iMouseEventArgs args)
        {
            if (ActiveMapControl != null)
            {
                // Moves are forwarded only to a control that captured the mouse on mouse down;
                // otherwise false lets other handling proceed.
                ActiveMapControl.OnMouseMove(ActiveMapControl, args.X, args.Y);
                return true;
            }
            return false;

        }

        /// <summary>
        /// Called when the mouse goes up on the map.
        /// </summary>
        private bool HandleMouseUp(iMouseEventArgs args)
        {
            Point ControlPoint;
            if (ActiveMapControl == null)
                return false;

            if (ActiveMapControl.IsMouseDown && !args.WasCancelled)
            {
                ActiveMapControl.OnMouseUp(ActiveMapControl, args.X, args.Y);
                // The hit test uses the platform's current mouse position, not the event
                // coordinates.
                ControlPoint = Platform.Instance.MousePosition;

                if (ActiveMapControl.IsClickArea(ControlPoint.X, ControlPoint.Y) && ActiveMapControl.Enabled && !ActiveMapControl.CancelNextClickOnMouseUp)
                {
                    if (InstConfigMode && ActiveMapControl is lorriRo.MapControls.InstrumentControl)
                    {
                        // In config mode an instrument gets a config click only if it has not
                        // moved since mouse down and its click expiration is valid and has not yet
                        // passed.
                        if (ActiveMapControl.Location == lastMousePoint && ActiveMapControl.ClickInConfigExpiration.IsValid && Time.ApplicationTime < ActiveMapControl.ClickInConfigExpiration)
                        {
                            ActiveMapControl.OnClickInConfig(new Point(args.X, args.Y));
                        }
                    }
                    else if (!ActiveMapControl.IsNextClickDisqualified && !ActiveMapControl.ClickOnMouseDown)
                    {
                        ActiveMapControl.OnClick("mouseclick.", ActiveMapControl, args.X, args.Y);
                    }
                }
            }

            // Any mouse up that reaches this point, including a cancelled one, releases the
            // captured control.
            ActiveMapControl = null;
            return true;
        }

        #endregion

        #region Shared

        public void Initialize(string imagesDir, string sectionalsDir, string lowEnroutesDir, string highEnroutesDir, string tacDir, string wacDir, string dataDir, string staticDataDir, BootLog bootLog, Controller metarController, string airplaneIconBaseFilename)
        {
            string m_SectionalsDir;
            this.chartPath = imagesDir;
            dataDirectory = dataDir;
            this.dataRoot = staticDataDir;
            this.bootLog = bootLog;

            // In design mode only the paths and boot log are stored, and no map is built.
            if (Presentation.IsDesignMode)
                return;
            // An existing rendering surface is disposed before the image manager and map are
            // recreated at the current size.
            if (this._renderingSurface is object)
            {
                bootLog.Add("MAP_DISPOSE_RENDERINGSURFACE");
                this._renderingSurface.Dispose();
            }

            bootLog.Add("MAP_SET_RENDERINGSURFACE");
            ImageManager = new ImageLayerManager("images", Width, Height, true);
            ImageManager.UseBackBuffer = true;
            CurrentMap = new Map(Width, Height, bootLog, true);
            // The %USERAPPDATA% token is removed from the sectionals path rather than expanded.
            m_SectionalsDir = sectionalsDir.Replace("%USERAPPDATA%", "");
            LoadRasterMap(m_SectionalsDir);
            LoadMapLayers(dataDir, metarController, airplaneIconBaseFilename);
            SetMapChanged("initialize");
            this.bootLog.Add(StringTable.Lookup(47230));
            // The render thread is restarted only after the raster map and layers are loaded and
            // the map is marked changed.
            RestartRenderThread();
            this.bootLog.Add(StringTable.Lookup(47270));
        }

        #endregion

        #region Functions (private)

        private void BeginRouteDrag(WaypointList route, Point screenPoint, Coordinate coordinate, int sequence)
        {
            int rate;
            var rg = new RouteDragState();
            rg.map = this;
            rg.waypoints = route;
            rg.point = screenPoint;
            rg.coordinate = coordinate;
            rg.sequence = sequence;
            // LastDragTime is stamped and copied into the state's expectedTime, so a later
            // BeginRouteDrag changes LastDragTime away from the value this callback holds.
            LastDragTime = Time.ApplicationTime;
            rg.expectedTime = LastDragTime;
            rate = 160;
            // The state's InvokeIfTimeMatches is scheduled to run 160 ms later through the
            // platform's delayed-action queue.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(rate), new Action(rg.InvokeIfTimeMatches));
        }

        public bool IsMouseDownOverRoute
        {
            get
            {
                // The property reads and writes the isMarkerVisible field.
                return isMarkerVisible;
            }
            private set
            {
                isMarkerVisible = value;
            }
        }

        private bool CheckRouteHit(List<Waypoint> waypoints, Point screenPoint, Coordinate coordinate, int sequence, int tolerance)
        {
            bool BeforeFirstDisplayedWaypoint;
            // When the list is not a WaypointList, the as cast stores null in routeWaypoints.
            routeWaypoints = waypoints as WaypointList;
            BeforeFirstDisplayedWaypoint = IsProcedureSelectionMode;

            // The route is tested when route-line dragging is allowed or procedure selection is
            // on; otherwise the flag is cleared.
            if (AllowDragRouteLine | BeforeFirstDisplayedWaypoint)
            {
                // The segment before the first displayed waypoint is included only outside
                // procedure selection mode.
                IsMouseDownOverRoute = DetectRouteHover(CurrentRouteWaypoints, coordinate, !BeforeFirstDisplayedWaypoint);
                if (!IsMouseDownOverRoute & BeforeFirstDisplayedWaypoint)
                {
                    // When procedure selection misses the current route, the active flight plan's
                    // route is tried. This refreshes the closest waypoint and point fields but
                    // does not change IsMouseDownOverRoute.
                    DetectRouteHover(AppState.ActiveFlightPlan.Route, coordinate, !BeforeFirstDisplayedWaypoint);
                }
            }
            else
            {
                IsMouseDownOverRoute = false;
            }

            return IsMouseDownOverRoute;
        }
        private void StartWaypointDrag(WaypointList route, Point screenPoint, Coordinate coordinate, int sequence)
        {
            Waypoint newWaypoint;
            routeWaypoints = route;

            if (AllowDragRouteLine && IsMouseDownOverRoute)
            {
                // When the closest point on the line is exactly a waypoint that is not a turn end
                // point, that waypoint is edited directly, with index -1.
                if (MouseDownClosestWaypoint.Location == MouseDownClosestPointOnRoute && !MouseDownClosestWaypoint.IsTurnEndPoint)
                {
                    route.Edited.OnStarted(MouseDownClosestWaypoint, -1, screenPoint);
                }
                else
                {
                    AppState.MapEventRouter.MessageView.AddMessage(5, coordinate.ToSmallString() + " Denying edit due to close turn proximity: displayedPointOnLine:" + MouseDownClosestPointOnRoute.ToSmallString());
                    // Otherwise a new waypoint is built at the closest point on the line and
                    // edited at the closest waypoint's index, using the current mouse position.
                    newWaypoint = new Waypoint(MouseDownClosestWaypoint.Route, MouseDownClosestPointOnRoute);
                    MouseDownClosestWaypoint.Route.Edited.OnStarted(newWaypoint, MouseDownClosestWaypoint.Index, Platform.Instance.MousePosition);
                }

                SetMapChanged("route waypoint edit occurred");
            }

            // The tap-hold animation starts whether or not a route edit began.
            _tapHoldAnimator.StartAnimation(screenPoint.X, screenPoint.Y);
        }
        private bool DetectRouteHover(List<Waypoint> route, Coordinate coordinate, bool includeLeadingSegment)
        {
            // Both outputs are reset first, so a miss does not leave values from an earlier hover.
            // Both are then filled by reference at the standard pixel tolerance.
            MouseDownClosestWaypoint = null;
            MouseDownClosestPointOnRoute = Coordinate.Null;
            return DetectMouseOverRoute(CurrentMap, route, coordinate, ref MouseDownClosestWaypoint, ref MouseDownClosestPointOnRoute, includeLeadingSegment, PixelCount.Standard.Value);
        }

        #endregion
    }
}
