/*
 * Builds the aviation map's layers and applies finished renders to the screen image. The setup
 * helpers construct the airplane, airport, chart, sketch, weather and airspace layers and register
 * each one through AddVectorLayer or AddLayerInternal. The weather layers also hook their
 * LayerChanged events to VectorLayerChange, which flags the map as changed. When a render
 * completes, ApplyRenderResults copies its bitmap into ImageManager.BaseImage, adopts its
 * projection, and either recenters the map or redraws the overlay. AbortInProgressRender sets a
 * flag that makes that step discard the result and mark the map changed instead. The two custom
 * events store their handlers with compare-and-swap loops, so concurrent subscriptions are not
 * lost.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Sets two flags: the one ApplyRenderResults checks and, when a map exists, that map's own
        /// AbortRendering. Setting both means a finished result is dropped whichever of them sees
        /// it. Zeroing lastRenderTime and moveStartTime resets the timing state before the map is
        /// marked changed.
        /// </summary>
        public void AbortInProgressRender(string reason)
        {
            this._abortInProgressRender = true;
            if (CurrentMap != null)
            {
                CurrentMap.AbortRendering = true;
            }
            lastRenderTime = Time.Zero;
            moveStartTime = Time.Zero;
            SetMapChanged("AbortInProgressRender"); //generally we should be doing a new render
        }


        /// <summary>
        /// Handlers are kept in renderCompletedCallback. Each accessor reads the current delegate
        /// and builds the combined or reduced delegate. It swaps the new one in with
        /// Interlocked.CompareExchange only if the field still holds what was read. If another
        /// thread changed the field in between, the loop retries with the newer value.
        /// </summary>
        public event System.Action RenderResultsApplied
        {
            add
            {
                System.Action current = renderCompletedCallback;
                System.Action previous;
                do
                {
                    previous = current;
                    System.Action combined = (System.Action)Delegate.Combine(previous, value);
                    // CompareExchange returns the field's value from before the call. That value
                    // equals previous exactly when the swap succeeded, and the swap succeeding is
                    // what ends the loop.
                    current = Interlocked.CompareExchange(ref renderCompletedCallback, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                System.Action current = renderCompletedCallback;
                System.Action previous;
                do
                {
                    previous = current;
                    // Delegate.Remove returns null when the last handler goes, so the field
                    // becomes null again.
                    System.Action reduced = (System.Action)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref renderCompletedCallback, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Uses the same lock-free add and remove pattern as RenderResultsApplied, but over
        /// mapModeChangedHandlers.
        /// </summary>
        public event System.Action MapModeChanged
        {
            add
            {
                System.Action current = mapModeChangedHandlers;
                System.Action previous;
                do
                {
                    previous = current;
                    System.Action combined = (System.Action)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref mapModeChangedHandlers, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                System.Action current = mapModeChangedHandlers;
                System.Action previous;
                do
                {
                    previous = current;
                    System.Action reduced = (System.Action)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref mapModeChangedHandlers, reduced, previous);
                }
                while (current != previous);
            }
        }


        private void PlayClickSound(int x, int y)
        {
            Platform.Instance.PlayClick();
        }

        /// <summary>
        /// Ends the mouse press, notifies map-change listeners and flags the map changed, all
        /// before calling the right-click handler. The mouse-down screen point is converted through
        /// the current projection, so the handler receives both the map coordinate and the raw
        /// pixel position.
        /// </summary>
        private void RaiseMapRightClicked()
        {
            Log.Info("Right clicked map (AviationMap) with start mouse point {0}", _moveStartPoint);
            SetMouseStateUp();
            InvokeMapChanged();
            SetMapChanged(StringTable.Lookup(45834));
            AviationMap.MapRightClickedEventHandler handler = mapRightClickedHandler;
            if (handler != null)
            {
                Coordinate coord = mapProjection.ScreenXYToCoord(MouseDownPoint.X, MouseDownPoint.Y);
                mapRightClickedHandler(coord, null, MouseDownPoint.X, MouseDownPoint.Y, true);
            }
        }

        /// <summary>
        /// Adds the control without forcing it to the front.
        /// </summary>
        public void AddMapControl(string name, MapControl control)
        {
            AddMapControl(name, control, false);
        }

        /// <summary>
        /// A null control returns at once. Initialize runs on every call, even for a control that
        /// is already registered, but the control enters MapControls only once. Only a new addition
        /// marks the control order as stale. Any exception is logged with the control name and
        /// swallowed. frontMost can set IsFrontMost but never clears it.
        /// </summary>
        public void AddMapControl(string name, MapControl control, bool frontMost)
        {
            try
            {
                if (control == null)
                    return;
                if (frontMost)
                    control.IsFrontMost = true;
                control.Initialize(name, this);
                if (!MapControls.Contains(control))
                {
                    MapControls.Add(control);
                    IsMapControlOrderDirty = true;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited(StringTable.Lookup(45940), name, ex);
            }
        }

        /// <summary>
        /// Plain accessor over activeMapControl. Nothing here checks that the value is a member of
        /// MapControls.
        /// </summary>
        public MapControl TopMostMapControl
        {
            get
            {
                return activeMapControl;
            }
            set
            {
                this.activeMapControl = value;
            }
        }
        #region TopLevelSetup
        private void CreateAirplaneLayer(string appDataDir, string layerKey)
        {
            bootLog.Add("AppDataDir set.");
            // Maps each zoom level to the step values the airplane layer receives for that level.
            // The sets grow from {1} at level 6 to {500, 1000} at level 24. Levels outside 6 to 24
            // have no entry.
            Dictionary<int, int[]> zoomSteps = new Dictionary<int, int[]>();
            zoomSteps.Add(6, new int[] { 1 });
            zoomSteps.Add(7, new int[] { 1, 2 });
            zoomSteps.Add(8, new int[] { 1, 2 });
            zoomSteps.Add(9, new int[] { 1, 2, 5 });
            zoomSteps.Add(10, new int[] { 1, 2, 5 });
            zoomSteps.Add(11, new int[] { 2, 5, 10 });
            zoomSteps.Add(12, new int[] { 2, 5, 10 });
            zoomSteps.Add(13, new int[] { 5, 10, 20 });
            zoomSteps.Add(14, new int[] { 5, 10, 20 });
            zoomSteps.Add(15, new int[] { 5, 10, 20 });
            zoomSteps.Add(16, new int[] { 10, 20 });
            zoomSteps.Add(17, new int[] { 10, 20, 50 });
            zoomSteps.Add(18, new int[] { 20, 50, 100 });
            zoomSteps.Add(19, new int[] { 20, 50, 100 });
            zoomSteps.Add(20, new int[] { 50, 100, 200 });
            zoomSteps.Add(21, new int[] { 50, 100, 200 });
            zoomSteps.Add(22, new int[] { 100, 200, 500 });
            zoomSteps.Add(23, new int[] { 200, 500 });
            zoomSteps.Add(24, new int[] { 500, 1000 });
            var airplaneLayer = new MapLayers.AirplaneLayer(appDataDir + "\\NavData\\sectional_layer.010", layerKey, zoomSteps);
            AddVectorLayer(VectorLayerType.Airplane, airplaneLayer);
        }
        private void CreateAirportLayers()
        {
            bootLog.Add("VOR Layer set.");
            var airportLayer = new MapLayers.AirportLayer();
            // Airports lacking runway coordinates are hidden. Their labels show the identifier and
            // runway ID but not the name.
            airportLayer.HideWithoutRunwaylatlon = true;
            airportLayer.ShowIdentifier = Microsoft.VisualBasic.TriState.True;
            airportLayer.ShowName = Microsoft.VisualBasic.TriState.False;
            airportLayer.ShowRunwayID = Microsoft.VisualBasic.TriState.True;
            AddVectorLayer(VectorLayerType.Airport, airportLayer);
            bootLog.Add("Airport Layer set.");
            // A separate image layer for airports is built from Airport.DataFile.
            var imageLayer = new MapLayers.ImageLayer(Airport.DataFile);
            AddVectorLayer(VectorLayerType.AirportImages, imageLayer);
        }
        private void CreateChartLayers()
        {
            bootLog.Add("Navaids set.");
            // Both georeferenced plate layers are sized to the full screen, Constants.Width by
            // Constants.Height. One serves airport diagrams and the other plate overlays.
            var diagramLayer = new Charts.GeorefPlateLayer(VectorLayerType.AirportDiagrams, Constants.Width, Constants.Height);
            AddVectorLayer(VectorLayerType.AirportDiagrams, diagramLayer);
            var plateOverlayLayer = new Charts.GeorefPlateLayer(VectorLayerType.PlateOverlay, Constants.Width, Constants.Height);
            AddVectorLayer(VectorLayerType.PlateOverlay, plateOverlayLayer);
            // Adds three sketch layers, one for each sketch vector type.
            var sketchPadLayer = new Sketching.SketchLayer(Map.VectorLayer.Type.SketchPad);
            AddVectorLayer(VectorLayerType.SketchPad, sketchPadLayer);
            var sketchPlateLayer = new Sketching.SketchLayer(Map.VectorLayer.Type.SketchPlate);
            AddVectorLayer(VectorLayerType.SketchPlate, sketchPlateLayer);
            var sketchMapLayer = new Sketching.SketchLayer(Map.VectorLayer.Type.SketchMap);
            AddVectorLayer(VectorLayerType.SketchMap, sketchMapLayer);
        }
        private void CreateWeatherLayers()
        {
            bootLog.Add("Nexrad and Radar set.");
            // The Nexrad and radar layers are stored on the shared SystemInitializer.Instance.
            // Each one's LayerChanged event is subscribed before the layer is registered, so any
            // later change marks the map for redraw.
            SystemInitializer.Instance.NexradOverlay = new MapLayers.NexradLayer(SystemInitializer.Instance.AdsbHardware);
            SystemInitializer.Instance.NexradOverlay.Initialize();
            SystemInitializer.Instance.NexradOverlay.LayerChanged += VectorLayerChange;
            AddVectorLayer(VectorLayerType.Nexrad, SystemInitializer.Instance.NexradOverlay);
            bootLog.Add(StringTable.Lookup(46036));
            SystemInitializer.Instance.RadarMapLayer = new Radar.MapLayer();
            SystemInitializer.Instance.RadarMapLayer.LayerChanged += VectorLayerChange;
            AddVectorLayer(VectorLayerType.Radar, SystemInitializer.Instance.RadarMapLayer);
        }
        /// <summary>
        /// Matches the LayerChanged signature. The layer argument is not consulted, because any
        /// change just flags the whole map.
        /// </summary>
        public void VectorLayerChange(Map.VectorLayer layer)
        {
            SetMapChanged("VectorLayerChange");
        }

        #endregion
        #region Airspace

        /// <summary>
        /// Builds a polygonal sector layer from dataFile, with Airspace.ConstructorMethod creating
        /// each shape. The brush comes from fillColor while OutlineColor takes outlineColor, which
        /// may be null, as it is for class D. The layer goes through AddLayerInternal and is
        /// returned so the caller can chain further settings onto it.
        /// </summary>
        private MapLayers.LineShapeSectorLayer CreateAirspaceLayer(VectorLayerType layerType, Map.VectorLayer.Type vectorType, iColor fillColor, string dataFile, MapStyleCatalog.StrokeStyle strokeStyle, iColor outlineColor)
        {
            var layer = MapLayers.LineShapeSectorLayer.CreateLayerWithFactory(vectorType, "", strokeStyle, false, true, false, lorriRo.Data.SectorTreeSettings.OneDetailSet, dataFile, new string[] { "" }, new int[0], Airspace.ConstructorMethod);
            layer.IsPolygonal = true;
            layer.OutlineBrush = ThemeBrush.GetOrCreateFromIColor(fillColor);
            layer.OutlineColor = outlineColor;
            AddLayerInternal(layerType, layer, true, false);
            return layer;
        }
        private void CreateAirspaceLayers(string appDataDir)
        {
            bootLog.Add("Airspaces set.");
            // Classes B and C also call SetCircleZoomLevel, with (23, 25) for B and (22, 23) for
            // C. Class D gets neither that call nor an outline edge color.
            CreateAirspaceLayer(VectorLayerType.ClassB, Map.VectorLayer.Type.Class_B, iColors.Map.AirspaceB_Fill, appDataDir + "\\NavData\\area_class_b.010", MapStyleCatalog.AirspaceBOutlineStyle, iColors.Map.AirspaceB_OutlineEdge).SetCircleZoomLevel(23, 25);
            CreateAirspaceLayer(VectorLayerType.ClassC, Map.VectorLayer.Type.Class_C, iColors.Map.AirspaceC_Fill, appDataDir + "\\NavData\\area_class_c.010", MapStyleCatalog.AirspaceCOutlineStyle, iColors.Map.AirspaceC_OutlineEdge).SetCircleZoomLevel(22, 23);
            CreateAirspaceLayer(VectorLayerType.ClassD, Map.VectorLayer.Type.Class_D, iColors.Map.AirspaceD_Fill, appDataDir + "\\NavData\\area_class_d.010", MapStyleCatalog.AirspaceDOutlineStyle, null);
        }
        #endregion
        #region RenderResultsApplied Overriden 
        /// <summary>
        /// Copies a full-screen 16-bit bitmap into BaseImage at (0, 0) while its bits are locked.
        /// It then marks the image dirty with the same tag that ApplyRenderResults uses.
        /// </summary>
        private void BlitBaseImage(Bitmap image)
        {
            System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(0, 0, Constants.Width, Constants.Height);
            BitmapData bitmapData = ImageManager.BaseImage.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
            ImageUtility.Blit16Bit(ImageManager.BaseImage, bitmapData, image, 0, 0);
            ImageManager.BaseImage.UnlockBits(bitmapData);
            ImageManager.SetDirty("RenderResults");
        }

        /// <summary>
        /// Process an rendered result by copying the resulting pixels to the main ImageManager.BaseImage.
        /// </summary>
        /// <param name="results"></param>
        private void ApplyRenderResults(Map.RenderResults results)
        {
            DebugTimer.StartEvent("RenderResultsApplied");
            try
            {
                // The render is discarded, and the map marked changed, in three cases: an abort
                // was requested, the render reports itself aborted, or it produced no image.
                if (_abortInProgressRender || results.Aborted || results.Image == null)
                {
                    SetMapChanged("MapAppliedNoRender");
                }
                else
                {
                    // The base image's zoom, rotation and the EFIS rotation counter are reset to
                    // neutral before the new pixels replace the old ones.
                    ImageManager.BaseImageZoom = 1;
                    var bounds = new System.Drawing.Rectangle(0, 0, Constants.Width, Constants.Height);
                    ImageManager.BaseImageRotate = Angle.Null;
                    EFIS.RotationSinceLastMapRender = 0;
                    BitmapData bitmapData = ImageManager.BaseImage.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                    // UnlockBits sits in finally, so a blit that throws still releases the lock on
                    // the base image.
                    try
                    {
                        ImageUtility.Blit16Bit(ImageManager.BaseImage, bitmapData, results.Image, 0, 0);
                    }
                    finally
                    {
                        if (bitmapData != null)
                            ImageManager.BaseImage.UnlockBits(bitmapData);
                    }
                    ImageManager.SetDirty("RenderResults");
                    // The render's projection becomes current, so later screen-to-coordinate
                    // conversions match the pixels just copied.
                    mapProjection = results.Projection;
                    // First case: when tracking the airplane or after a forced move, and not in
                    // split view, the map recenters on the render's center and the base offset is
                    // cleared. Second case: during a drag with no selected waypoint, no instrument
                    // configuration and no sketch drawing, the overlay is redrawn at the mouse
                    // position, anchored to the mouse-down coordinate. Otherwise, unless the mouse
                    // is down on the EFIS, the overlay is drawn around the center at the screen
                    // midpoint.
                    if (!AppServices.AppSettings.IsSplitView && (TrackingAirplane || results.ForcedLocationChange))
                    {
                        Coordinate center = results.CenterLocation;
                        GetModifiedCenterLocation(results.CenterLocation);
                        SetCenterLocation(center, false, "ManualUpdate");
                        ImageManager.SetBaseOffset("ManualMove", 0, 0);
                    }
                    else if (IsMapDragging && SelectedWaypoint == null && !InstConfigMode && !IsSketchModeDrawing)
                    {
                        System.Drawing.Point location = Platform.Instance.MousePosition;
                        DrawOverlay("ApplyResults", MouseDownCoordinate, location.X, location.Y);
                    }
                    else if (!IsMouseDownOnEFIS)
                    {
                        DrawOverlay("Map Applied", CenterLocation, Width / 2, Height / 2);
                    }
                    // Keeps these results as the latest ones and drops the cached chartOverlay.
                    lastRenderResults = results;
                    chartOverlay = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so the timer event below always ends.
                Log.Exceptions.Log("Exception occurred Applying render results", ex);
            }
            DebugTimer.EndEvent("RenderResultsApplied");
        }
        #endregion

        /// <summary>
        /// Evaluates the distance at ModifiedCenterLocation rather than at CenterLocation.
        /// </summary>
        public Distance CurrentApproxDistancePerPixelX()
        {
            return ApproxDistancePerPixelX(ModifiedCenterLocation);
        }

        /// <summary>
        /// Returns the approximate distance per pixel for the X axis at the current zoom level and scale.
        /// Uses the left and right edges of the screen with the specified center latitude.
        /// </summary>
        public Distance ApproxDistancePerPixelX(Coordinate location)
        {
            // Passes straight through to CurrentMap, so a current map must exist.
            return CurrentMap.ApproxDistancePerPixelX(location);
        }
        /// <summary>
        /// Get projection but only do so if told. Avoid projection getting called mulitple times.
        /// </summary>
        /// <param name="proj"></param>
        public void GetUpdatedProjection(ref MapProjection proj)
        {
            //if null then do the work
            if (proj == null)
                proj = Projection.Clone(true);
            // PreCompute runs on every call, whether proj was passed in or just cloned. It uses
            // the screen size, the map's pixels per meter, and the current zoom, center, scale and
            // rotation.
            proj.PreCompute(ZoomLevel, CenterLocation, Constants.Width, Constants.Height, CurrentMap.MapInfo.PixelsPerMeter, Scale, Rotation);
        }
    }
}
