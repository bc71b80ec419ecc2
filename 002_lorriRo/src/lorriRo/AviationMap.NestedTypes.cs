/*
 * Nested types for the aviation map: layer and mode enums, event delegates, small interfaces,
 * per-layer zoom settings, a deferred recentering helper, and holder classes that carry captured
 * values into a later callback on the map. CustomMode fills a MapMode with a LayerConfig-style
 * zoom range for each VectorLayerType it uses. CenterController keeps one static instance and a
 * flag, so at most one delayed recenter is pending at a time. MapChangedClosure.RenderMap reads
 * the map's current position, GPS and mode fields into a new Map.RenderRequest, rebuilds vector
 * layers when mode, zoom or quickdraw changed, and publishes the request as CurrentRenderRequest.
 * RenderCancelTask clears that request, which forces the next RenderMap to rebuild its layers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using System.IO.Compression;

using lorriRo.Data;
using lorriRo.MapLayers;
using lorriRo.Forms;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Values are explicit and not contiguous. RenderMap and CustomMode use these members as
        /// keys into the map's layer configuration and its vectorLayers dictionary, so changing a
        /// value changes which entry a layer maps to.
        /// </summary>
        public enum VectorLayerType
        {
            Radar = 5,
            Nexrad = 6,
            Airplane = 10,
            ActiveFlightHistory = 11,
            SavedFlightHistory = 12,
            Route = 13,
            ClassB = 14,
            ClassC = 15,
            ClassD = 16,
            Warning = 17,
            MOA = 18,
            Alert = 19,
            Restricted = 20,
            Prohibited = 21,
            States = 22,
            Interstates = 23,
            Water = 24,
            NorthAmerica = 25,
            Marker = 26,
            TFR = 27,
            TFRStadium = 28,
            Airport = 29,   // Not used yet
            Weather = 30,
            ExtendedRunway = 31,
            Hydro = 32,
            LandOutline = 33,
            WindsAloft = 34,
            DynamicLabels = 40,
            RouteDirectTo = 42,
            METs = 43,
            AdsbMETs = 44,
            RouteAlt = 45,
            AirportDiagrams = 51,
            PlateOverlay = 52,
            AirportImages = 53,
            Procedures = 54,
            RasterMap = 60,
            Traffic = 70,
            ElevationHighlights = 80,
            Obstructions = 90,
            NavaidsFar = 91,
            NavaidsNear = 92,
            FuelPrices = 95,
            DebugProjection = 99,
            Custom = 100,

            SketchPad = 101,
            SketchPlate = 102,
            SketchMap = 103,
        }

        /// <summary>
        /// Numeric order matters: RenderMap takes the raster fast path for any mode whose value is
        /// at least VFR (60). That covers VFR, LowIFR, HighIFR and Custom, but not Vector (50) or
        /// Preview (15).
        /// </summary>
        public enum ModeType
        {
            _None = -1,
            InstrumentsPanel = 10,
            Preview = 15,
            NonGeorefPlates = 20,
            Vector = 50,
            VFR = 60,
            LowIFR = 61,
            HighIFR = 62,
            Custom = 70,
        }

        public enum AutoTrackMode
        {
            Disabled = 0,
            Enabled = 1,
            EnabledWhenInMotion = 2,
        }

        public delegate void AutoCenterChangedEventHandler(bool p0);
        /// <summary>
        /// The last parameter is passed by ref, so a handler can write a value back for the code
        /// that raised the event to read.
        /// </summary>
        public delegate void MapClickedEventHandler(Coordinate p0, int p1, int p2, ref bool p3);
        public delegate void MapMouseDownEventHandler(Coordinate p0, int p1, int p2);
        public delegate void MapRightClickedEventHandler(Coordinate p0, Marker p1, int p2, int p3, bool p4);

        /// <summary>
        /// Layers expose metadata in two ways: one lookup for a geographic area, and one driven by
        /// a distance-from-line calculator.
        /// </summary>
        public interface IClickableLayer
        {
            bool Enabled { get; }
            bool HasMetaData { get; }
            MetaDataResult.List GetMetaData(GeoRectangle area);
            MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl);
        }

        public partial class HardCodedMapModes
        {
            /// <summary>
            /// Builds a Custom-type mode on the Mercator2 projection and registers each layer it
            /// uses. Some calls pass only an on/off flag, and others pass an explicit zoom range.
            /// Layer types not named here get no entry from this method.
            /// </summary>
            public static MapMode CustomMode()
            {
                MapMode mode = new MapMode(ModeType.Custom, StringTable.Lookup(41397), Map.ProjectionType.Mercator2);

                // Background
                mode.SetVectorLayerConfig(VectorLayerType.RasterMap, true);

                // The Hydro layer is configured only when high-resolution hydro data is enabled.
                // Otherwise this mode gets no Hydro entry.
                LayerConfig hydro;
                if (Constants.UseHighResHydroData)
                    hydro = mode.SetVectorLayerConfig(VectorLayerType.Hydro, 7, 22, 99);

                mode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 10);

                mode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 20);
                mode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
                mode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
                mode.SetVectorLayerConfig(VectorLayerType.States, 22, 20, 23);
                mode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 20, 21);
                mode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 17, 21);
                mode.SetVectorLayerConfig(VectorLayerType.MOA, true, 18, 21);
                mode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 18, 21);
                mode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 14, 21);
                mode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 16, 21);
                mode.SetVectorLayerConfig(VectorLayerType.ClassB, true, 17, 21);
                mode.SetVectorLayerConfig(VectorLayerType.ClassC, true, 17, 20);
                mode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 17, 20);
                mode.SetVectorLayerConfig(VectorLayerType.TFR, 8, 11, 21);
                mode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 8, 13, 20);
                mode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
                mode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
                mode.SetVectorLayerConfig(VectorLayerType.Custom, true, 0, 21);
                mode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);

                mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);

                mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);
                mode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
                mode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);
                mode.SetVectorLayerConfig(VectorLayerType.Weather, 20, 6, 24);
                mode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);

                mode.SetVectorLayerConfig(VectorLayerType.Radar, true);
                mode.SetVectorLayerConfig(VectorLayerType.Nexrad, true);

                mode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway, 19, 4, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
                mode.SetVectorLayerConfig(VectorLayerType.Marker, false);

                // The navaid layers split the zoom range at maxNavaidZoom. The near layer ends at
                // maxNavaidZoom - 1 and the far layer starts at maxNavaidZoom. With the default of
                // 12, the near layer ends at 11 and the far layer starts at 12, so the two never
                // overlap. A compact layout moves the split to 14.
                int maxNavaidZoom = Constants.IsCompactLayout ? 14 : 12;
                mode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, maxNavaidZoom, 19);
                mode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, maxNavaidZoom - 1);

                mode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
                mode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);

                mode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, true, 0, 21);

                return mode;
            }

            /// <summary>
            /// Static and shared by every caller. It starts empty here and is filled elsewhere,
            /// keyed by mode type.
            /// </summary>
            public static Dictionary<ModeType, MapMode> Modes = new Dictionary<ModeType, MapMode>();
        }

        /// <summary>
        /// Lets another component shift the screen point the map treats as its center or focus,
        /// instead of the plain screen center.
        /// </summary>
        public interface ICenterModifier
        {
            bool IsActive { get; }
            Point GetScreenFocalPoint(out Coordinate coord);
            Coordinate GetScreenFocalLocation(int newZoom, Coordinate newCenter, int newScale);
            Point GetScreenFocalOffset();
            Point GetModifiedScreenCenter();
        }

        /// <summary>
        /// Polled by rendering code. Returning false tells it to stop.
        /// </summary>
        public interface IStopRenderingSource
        {
            bool StillActive();
        }

        /// <summary>
        /// Several layers are rendered (low-level, highest detail first).
        /// If a layer doesn't have data for the current view, it skips that layer.
        /// If a layer doesn't have data for the current view, it can render a higher-zoom or lower-zoom layer 
        ///    (e.g., justify coordinates to the available data, or choose a bigger area to work from)
        /// Layers at a particular resolution are rendered only when needed.
        /// Layers are designed to be simple - all of the data has already been manipulated into geometric features 
        ///    (lines, text, shapes)
        /// </summary>
        public class LayerConfig
        {
            private VectorLayerType layerType;
            private int maxQuickDraw;
            private int minDraw;
            private int maxDraw;
            private bool quickdrawOnly;

            public LayerConfig()
            {

            }

            /// <summary>
            /// Every property except ShowInQuickdrawOnly has a private setter, so after
            /// construction this is the only way to assign them. Values are stored unchecked, so a
            /// minimum above the maximum is accepted as is.
            /// </summary>
            public void SetValues(VectorLayerType layerType, int maxQuickDrawZoomLevel, int minDrawZoomLevel, int maxDrawZoomLevel)
            {
                LayerType = layerType;
                MaxQuickDrawZoomLevel = maxQuickDrawZoomLevel;
                MinDrawZoomLevel = minDrawZoomLevel;
                MaxDrawZoomLevel = maxDrawZoomLevel;
            }

            public VectorLayerType LayerType
            {
                get { return layerType; }
                private set { layerType = value; }
            }

            /// <summary>
            /// Max zoom level for showing layer in quickdraw mode
            /// </summary>
            public int MaxQuickDrawZoomLevel
            {
                get { return maxQuickDraw; }
                private set { maxQuickDraw = value; }
            }

            /// <summary>
            /// Minimum zoom level to draw this layer (not power-zoom level!)
            /// </summary>
            public int MinDrawZoomLevel
            {
                get { return minDraw; }
                private set { minDraw = value; }
            }

            /// <summary>
            /// Maximum zoom level for drawing layer
            /// </summary>
            public int MaxDrawZoomLevel
            {
                get { return maxDraw; }
                private set { maxDraw = value; }
            }

            /// <summary>
            /// True means that this only applies if quickdraw is turned on
            /// </summary>
            public bool ShowInQuickdrawOnly
            {
                get { return quickdrawOnly; }
                set { quickdrawOnly = value; }
            }
        }

        /// <summary>
        /// Recenters the map on the aircraft after a two-second delay. All static members share one
        /// instance, and delayScheduled keeps a second request from queuing while one is pending.
        /// </summary>
        private class CenterController
        {
            private static bool delayScheduled;
            private static CenterController instance;
            /// <summary>
            /// targetLocation and threshold live on the single instance. Each accepted
            /// RecordCenterTarget call overwrites them before the delayed callback reads them.
            /// </summary>
            private Coordinate targetLocation;
            private Distance threshold;
            private static GeoRectangle bounds;

            /// <summary>
            /// Ignored while a delay is pending or when there is no aircraft status. If the target
            /// lies within distance of the aircraft, both longitude checks must pass or nothing is
            /// scheduled. For example, a nearby target at longitude -70 returns at once. A target
            /// farther away than distance is always scheduled.
            /// </summary>
            public static void RecordCenterTarget(Coordinate target, Distance distance)
            {
                if (delayScheduled)
                    return;

                if (AppState.AircraftStatus == null)
                    return;

                Coordinate current = AppState.AircraftStatus.Location;
                if (target.FindDistance(current) < distance)
                {
                    if (!(target.Longitude.Degrees > -65d))
                        return;

                    Coordinate edge = AviationMap.Instance.Projection.ScreenXYToCoord(Constants.Width - 1, Constants.Height / 2);
                    if (edge.Longitude.Degrees < -10d)
                        return;
                }

                instance.targetLocation = target;
                instance.threshold = distance;
                ScheduleDelayedCenter();
            }

            /// <summary>
            /// The flag is set after queuing the action. ApplyCenterTarget clears it once it
            /// actually runs, so later targets can be recorded again.
            /// </summary>
            private static void ScheduleDelayedCenter()
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), new Action(instance.ApplyCenterTarget));
                delayScheduled = true;
            }

            /// <summary>
            /// Runs two seconds after scheduling.
            /// </summary>
            private void ApplyCenterTarget()
            {
                // In quickdraw mode the attempt is re-queued with the flag still set. It retries
                // every two seconds until quickdraw ends, and new targets are ignored meanwhile.
                if (AppState.Map.QuickDrawMode)
                {
                    // Don't jump around when we're fooling around with the panel!
                    ScheduleDelayedCenter();
                    return;
                }

                // Cleared before the checks, so any early return below still lets the next
                // RecordCenterTarget schedule again.
                delayScheduled = false;

                Coordinate current = AppState.AircraftStatus.Location;
                // This repeats the checks from RecordCenterTarget against the aircraft's position
                // now, not its position when the target was recorded. A longitude check failing
                // here returns without reaching the bounds test below.
                if (targetLocation.FindDistance(current) < threshold)
                {
                    if (!(targetLocation.Longitude.Degrees > -65d))
                        return;

                    Coordinate edge = AviationMap.Instance.Projection.ScreenXYToCoord(Constants.Width - 1, Constants.Height / 2);
                    if (edge.Longitude.Degrees < -10d)
                        return;

                    AppState.Map.CenterLocation = current;
                }

                // Independent of the threshold test: if the target is inside the fixed bounds
                // rectangle but the aircraft is not, the map centers on the aircraft.
                if (IsWithinBounds(targetLocation) && !IsWithinBounds(current))
                    AppState.Map.CenterLocation = current;
            }

            /// <summary>
            /// True exactly when the static bounds rectangle contains the location.
            /// </summary>
            private static bool IsWithinBounds(Coordinate location)
            {
                int b;
                if (bounds.ContainsCoord(location)) { b = 0; } else { b = 1; }
                if (b == 0)
                    return true;

                return false;
            }

            /// <summary>
            /// Creates the single shared instance and the fixed bounds rectangle before any static
            /// method runs.
            /// </summary>
            static CenterController()
            {
                delayScheduled = false;
                instance = new CenterController();
                bounds = new GeoRectangle(Coordinate.FromDegrees(0, -50), Coordinate.FromDegrees(40, 0));
            }
        }

        private sealed class ZoomLevelClosure
        {
            public Map.RenderRequest renderRequest;
            public AviationMap map;

            public ZoomLevelClosure()
            {
            }

            /// <summary>
            /// Defers a ShowZoomLevel call for the captured request.
            /// </summary>
            internal void InvokeShowZoomLevel()
            {
                map.ShowZoomLevel(renderRequest);
            }
        }

        private sealed class ScaleClosure
        {
            public double scale;
            public AviationMap map;

            public ScaleClosure()
            {
            }

            /// <summary>
            /// Passes the captured scale to the map's screen-width suffix update when the callback
            /// runs.
            /// </summary>
            internal void ApplyScale()
            {
                map.UpdateScreenWidthSuffix(scale);
            }
        }

        private sealed class MouseEventContext
        {
            public iMouseEventArgs args;
            public AviationMap map;

            public MouseEventContext()
            {
            }

            /// <summary>
            /// Raises the map's mouse-up handling with the captured event arguments and a looked-up
            /// string.
            /// </summary>
            internal void RaiseMouseUp()
            {
                map.OnMouseUp(StringTable.Lookup(44426), args);
            }
        }

        private sealed class TapContext
        {
            public Coordinate location;
            public Waypoint waypoint;
            public bool flag;
            public AviationMap map;

            public TapContext()
            {
            }

            /// <summary>
            /// Shows a temporary marker using the location, waypoint and flag captured when the tap
            /// was handled.
            /// </summary>
            internal void InvokeWaypointAction()
            {
                map.ShowTempMarker(location, waypoint, flag);
            }
        }

        private sealed class PinchEndContext
        {
            public PinchEventArgs args;
            public AviationMap map;

            public PinchEndContext()
            {
            }

            /// <summary>
            /// Forwards the captured pinch arguments to the map's pinch-ended handler.
            /// </summary>
            internal void RaisePinchEnded()
            {
                map.OnPinchEnded(args);
            }
        }

        /// <summary>
        /// Holds a shared static instance plus two static delegate fields that callers can set.
        /// </summary>
        [Serializable]
        private sealed class FilterCache
        {
            public static readonly FilterCache Instance = new FilterCache();
            public static Action modalAction;
            public static Func<GeoShape, bool> shapeFilter;

            public FilterCache()
            {
            }

            internal void ShowModalMessage()
            {
                // Shows an OK-only message box with no owner form, using two looked-up strings.
                iMessageBox.ShowModal(null, StringTable.Lookup(44447), StringTable.Lookup(44035), iMessageBox.Buttons.OK);
            }

            /// <summary>
            /// Returns true for every shape, so a filter built on this method keeps all shapes.
            /// </summary>
            internal bool AcceptShape(GeoShape shape)
            {
                return true;
            }
        }

        private sealed class RouteDragState
        {
            public Time expectedTime;
            public WaypointList waypoints;
            public Point point;
            public Coordinate coordinate;
            public int sequence;
            public AviationMap map;

            public RouteDragState()
            {
            }

            /// <summary>
            /// The drag starts only if the map's last drag time still matches the time captured
            /// when the callback was queued. If another drag event updated LastDragTime in between,
            /// this stale callback does nothing.
            /// </summary>
            internal void InvokeIfTimeMatches()
            {
                if (map.LastDragTime.Milliseconds == expectedTime.Milliseconds)
                    map.StartWaypointDrag(waypoints, point, coordinate, sequence);
            }
        }

        private sealed class ActionQueueClosure
        {
            public Action callback;
            public AviationMap map;

            public ActionQueueClosure()
            {
            }

            /// <summary>
            /// Adds the captured callback to the map's deferredActions collection so it can be run
            /// later.
            /// </summary>
            internal void RegisterCallback()
            {
                map.deferredActions.Add(callback);
            }
        }

        private sealed class ActionHolder
        {
            public Action action;

            public ActionHolder()
            {
            }
        }

        private sealed class InvokeFlagClosure
        {
            public bool completed;
            public ActionHolder holder;

            public InvokeFlagClosure()
            {
            }

            /// <summary>
            /// completed is set in a finally block, so it becomes true even when the action throws.
            /// The exception still propagates to the caller.
            /// </summary>
            internal void InvokeAndMarkCompleted()
            {
                try
                {
                    holder.action();
                }
                finally
                {
                    completed = true;
                }
            }
        }

        /// <summary>
        /// Shared context for a render pass. RenderResultClosure and BitmapClosure reach the map
        /// through it.
        /// </summary>
        private sealed class RenderRequestClosure
        {
            public Map.RenderRequest renderRequest;
            public AviationMap map;
            public Action onComplete;

            public RenderRequestClosure()
            {
            }

            /// <summary>
            /// Captures the reference current at call time. Later reassignment of
            /// map.CurrentRenderRequest does not change the captured value.
            /// </summary>
            internal void CaptureRenderRequest()
            {
                renderRequest = map.CurrentRenderRequest;
            }
        }

        private sealed class RenderResultClosure
        {
            public Map.RenderResults results;
            public RenderRequestClosure context;
            public Action onComplete;

            public RenderResultClosure()
            {
            }

            /// <summary>
            /// Applies results through the map held by the shared context.
            /// </summary>
            internal void ApplyResults()
            {
                context.map.ApplyRenderResults(results);
            }
        }

        private sealed class BitmapClosure
        {
            public Bitmap bitmap;
            public RenderRequestClosure context;

            public BitmapClosure()
            {
            }

            /// <summary>
            /// Draws the captured bitmap as the base image through the map held by the shared
            /// context.
            /// </summary>
            internal void ApplyBitmap()
            {
                context.map.BlitBaseImage(bitmap);
            }
        }

        private sealed class MapChangedClosure
        {
            public string reason;
            public AviationMap map;

            public MapChangedClosure()
            {
            }

            /// <summary>
            /// Builds a fresh RenderRequest from the map's current state and publishes it as
            /// CurrentRenderRequest.
            /// </summary>
            internal void RenderMap()
            {
                // A render already in progress is only logged. The new request is still built and
                // replaces the current one below.
                if (map._isRenderMapInProgress)
                {
                    string r;
                    r = StringTable.Lookup(44128);
                    object[] s;
                    s = new object[0];
                    Log.Info(r, s);
                }

                AviationMap.MapMode t;
                t = map.Mode;
                // Called before the request is filled, so the rotation and track-up values are
                // read after it has run.
                map.ApplyTrackUpRotation(false);

                Map.RenderRequest b;
                b = new Map.RenderRequest();
                b.Reason = reason;
                // GPS centering is requested only while track-up is pending and auto-center is not
                // suppressed in settings.
                b.CenterOnGpsLocation = map.IsTrackUpPending && !AppServices.AppSettings.SuppressAutoCenter;
                b.GpsAltitude = map.airplaneAltitude;
                b.GpsCourse = map.BaseTrackUpAngle;
                b.GpsSpeed = map.airplaneSpeed;
                b.GpsLocation = map.airplaneLocation.Location;
                b.CenterLocation = map.CenterLocation;
                b.Scale = map.Scale;
                b.ScaleEquiv = map.ScaleEquiv;
                b.ZoomLevel = map.ZoomLevel;
                b.ZoomLevelEquiv = map.ZoomLevelEquiv;
                b.MapModeTypeValue = (int)map.MapModeType;
                b.ProjectionType = t.ProjectionType;
                b.QuickDrawMode = map.QuickDrawMode;
                b.Rotation = map.rotationAngle;
                b.Orientation = map.orientationMode;

                bool @as;
                // Layers are rebuilt when the rebuild flag was already set, there is no previous
                // request, or the mode or zoom-level equivalent changed. Otherwise they are
                // rebuilt only if quickdraw was toggled. For example, if the previous request had
                // the same mode and zoom but QuickDrawMode false and the new one has true, the
                // layers are rebuilt.
                if (!map.isZoomAnimating
                    && map.CurrentRenderRequest != null
                    && map.CurrentRenderRequest.MapModeTypeValue == b.MapModeTypeValue
                    && map.CurrentRenderRequest.ZoomLevelEquiv == b.ZoomLevelEquiv)
                    @as = map.CurrentRenderRequest.QuickDrawMode != b.QuickDrawMode;
                else
                    @as = true;

                // isZoomAnimating works as a one-shot rebuild flag. It is set here and cleared at
                // once inside the rebuild branch.
                map.isZoomAnimating = @as;
                // The palette must be on the request before the rebuild branch reads its land
                // color and brush.
                b.Palette = map.mapPalette;
                if (map.isZoomAnimating)
                {
                    map.isZoomAnimating = false;
                    map.UpdateVectorLayers(t);
                    map.ImageManager.BackgroundColor = b.Palette.LandColor;

                    Map.VectorLayer c;
                    // Only when a NorthAmerica layer exists is it cast to LineShapeSectorLayer and
                    // given the palette's land brush.
                    if (map.vectorLayers.TryGetValue(AviationMap.VectorLayerType.NorthAmerica, out c))
                        ((LineShapeSectorLayer)c).baseColorBrush = b.Palette.landBrush;
                }

                // Snapshot of the layers after any rebuild. Later changes to the dictionary do not
                // alter this request's array.
                b.VectorLayers = map.vectorLayers.Values.ToArray();

                // Hardcoded, high speed rendering for rasters when in raster mode:
                if (t.ModeType >= AviationMap.ModeType.VFR)
                {
                    TileLayer2 d = map.vectorLayers[VectorLayerType.RasterMap] as TileLayer2;
                    if (TileLayer2.IsVisible)
                        b.RasterLayer = d;
                }

                // A forced chart overlay bypasses chart selection. It is also stored as
                // overlayChart, so after the overlay is cleared, ChooseBestChart gets it as the
                // previous choice.
                if (map.chartOverlay != null)
                {
                    map.overlayChart = map.chartOverlay;
                    b.RequestedRasterChart = map.chartOverlay;
                    b.IsForcedRasterChart = true;
                }
                else
                {
                    b.RequestedRasterChart = map.ChooseBestChart(b.RasterLayer, map.CurrentMap, map.overlayChart);
                    b.IsForcedRasterChart = false;
                    // Warns, with rate limiting, when a raster layer is active but no chart fits
                    // the center and zoom.
                    if (b.RequestedRasterChart == null && b.RasterLayer != null)
                        Log.WarnLimited(StringTable.Lookup(44199), map.CenterLocation, map.ZoomLevel, map.overlayChart);
                }

                if (b.RequestedRasterChart != null)
                {
                    // chartChangedAction fires only when the chart's display name differs from
                    // screenLabel. Updating screenLabel right after means it fires once per
                    // change. The delegate is copied to a local before the null check.
                    if (b.RequestedRasterChart.NiceChartName != map.screenLabel)
                    {
                        Action<ChartInfoM> e = map.chartChangedAction;
                        if (e != null)
                            e(b.RequestedRasterChart);

                        map.screenLabel = b.RequestedRasterChart.NiceChartName;
                    }
                }

                // When not following GPS, a previous render is aborted if the center moved more
                // than 300 pixels. For example, at 50 feet per pixel, a 20,000-foot move is 400
                // pixels and aborts the render, while a 10,000-foot move is 200 pixels and lets it
                // continue.
                if (!b.CenterOnGpsLocation && map.CurrentRenderRequest != null)
                {
                    Distance f;
                    f = map.CurrentMap.ApproxDistancePerPixelX(map.CurrentRenderRequest.CenterLocation);
                    Distance g;
                    g = b.CenterLocation.FindDistance(map.CurrentRenderRequest.CenterLocation);
                    if (g.Feet / f.Feet > 300)
                        map.CurrentMap.AbortRendering = true;
                }

                // The request is published last, after every field is filled, and the queued flag
                // is cleared with it.
                map.isRenderQueued = false;
                map.CurrentRenderRequest = b;
            }
        }

        private sealed class RenderCancelTask
        {
            public object key;
            public bool forceRender;
            public AviationMap map;

            public RenderCancelTask()
            {
            }

            /// <summary>
            /// Removes this key's entry. A full re-render happens only once no entries remain and
            /// the presentation is not already rendering.
            /// </summary>
            internal void RemoveLayerAndRender()
            {
                if (map.statusByKey.ContainsKey(key))
                    map.statusByKey.Remove(key);

                if (map.Presentation.IsRendering || map.statusByKey.Count != 0)
                    return;

                map.AbortInProgressRender(StringTable.Lookup(44280));
                // Clearing the request makes the next RenderMap see no previous request. It then
                // rebuilds the vector layers and skips the 300-pixel abort check.
                if (map.CurrentRenderRequest != null)
                    map.CurrentRenderRequest = null;

                map.Presentation.IsRendering = true;
                // Refresh is requested only when the task was created with forceRender. Otherwise
                // rendering is flagged but no refresh is triggered here.
                if (forceRender)
                    AppState.MapEventRouter.Refresh();
            }
        }

        private sealed class CenterLocationClosure
        {
            public Coordinate location;
            public object context;

            public CenterLocationClosure()
            {
            }

            /// <summary>
            /// While a modal form is open the location is dropped, not retried.
            /// </summary>
            internal void ApplyLocation()
            {
                if (FormBase.ModalForm == null)
                    AppServices.AppSettings.ShowOnMap(location, context, true);
            }
        }
    }
}
