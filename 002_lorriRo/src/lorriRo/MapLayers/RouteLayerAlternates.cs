/*
 * Draws the routes of every flight plan named in AppState.RecentPlans onto the map's base bitmap.
 * The first plan uses RouteLayer.currentType as its style and later plans use
 * RouteLayer.inactiveType. AppState.ViewChanged only marks the cached plan list dirty. The next
 * Render rebuilds the list, reusing loaded FlightPlan objects by name and loading only new names.
 * Render sets the shared zoom flag and renderTypeSelection before each plan's legs are drawn, and
 * _DrawRouteLegs reads both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo.MapLayers
{
    public class RouteLayerAlternates : Map.VectorLayer
    {
        /// <summary>
        /// Integer divisor turning leg length in feet into a half length. A 607600 ft leg gives
        /// 607600 / 303800 + 2 = 4, and any leg under 303800 ft gives 2.
        /// </summary>
        const int HalfLengthDivisor = 303800;

        internal static ThemedPen linePen = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Light), 4f);

        #region Fields

        private static RouteLayerAlternates instance;

        /// <summary>
        /// Static, so it is shared by every instance. Render sets it before drawing, and
        /// simpleConvert reads it to choose precise or plain screen conversion.
        /// </summary>
        private static bool doLineThinnerThan1;

        /// <summary>
        /// Overwritten for each plan in Render and read by _DrawRouteLegs, so it must be set before
        /// the legs are drawn.
        /// </summary>
        private RouteLayer.RouteEntry renderTypeSelection = RouteLayer.currentType;

        #endregion Fields

        #region Properties

        public static RouteLayerAlternates Instance
        {
            get { return instance; }
            private set { instance = value; }
        }

        public AviationMap.VectorLayerType SubType
        {
            get { return AviationMap.VectorLayerType.RouteAlt; }
        }

        #endregion Properties

        #region Construction

        public RouteLayerAlternates() : base(Map.VectorLayer.Type.Route)
        {
            // The most recently constructed instance replaces any earlier one as Instance.
            Instance = this;

            AppState.ViewChanged += _RouteListChanged;
        }

        #endregion Construction

        #region Methods

        private void _RouteListChanged()
        {
            routeListDirty = true;
        }

        private bool routeListDirty = true;

        private List<FlightPlan> flightPlans = new List<FlightPlan>();

        /// <summary>
        /// This should really only be called internally within Render().
        /// This is sort of a second render phase.
        /// By loading them here we can avoid flicker when loading new flightplans
        /// that have previously been loaded.
        /// </summary>
        private void _RebuildFlightPlanList()
        {
            routeListDirty = false;

            Dictionary<string, FlightPlan> old = new Dictionary<string, FlightPlan>();

            foreach (var fpOld in flightPlans)
            {
                if (AppState.RecentPlans.Contains(fpOld.Name))
                {
                    old.Add(fpOld.Name, fpOld);
                    continue;
                }
            }

            // Kept plans are held in old, so clearing here loses nothing that is still listed.
            flightPlans.Clear();

            // Load the list of the FPs that need to be actually displayed.
            foreach (var fpName in AppState.RecentPlans)
            {
                FlightPlan fp;
                // A reused plan skips LoadByName and ApplyDataString. This is what avoids the
                // reload for plans that are already shown.
                if (old.TryGetValue(fpName, out fp) == false)
                {
                    fp = FlightPlan.LoadByName(fpName, true);
                    fp.ApplyDataString(true, false);
                }
                flightPlans.Add(fp);
            }
        }

        public override void Render(Map map)
        {
            bool firstMajorRender = true; ;

            if (AviationMap.Instance.IsNonGeorefPlatesMode)
            {
                var activeLayer = Charts.Controller.ActiveLayer;
                if (activeLayer == null || activeLayer.CurrentChart == null || activeLayer.CurrentChart.HasGeorefInfo == false)
                    return;
            }

            if (map.isPanningMap || AppServices.AppSettings.HideAlternateRoutes)
            {
                return;
            }

            if (routeListDirty)
            {
                _RebuildFlightPlanList();
            }
            if (flightPlans.Count == 0)
                return;

            // Below zoom 7, for example at zoom 6, simpleConvert uses CoordToScreenXY_Precise.
            doLineThinnerThan1 = map.MapInfo.ZoomLevel < 7;

            foreach (var fp in flightPlans)
            {
                if (map.AbortRendering)
                    return;

                // Only the first plan reaching this line gets the current style, even if that plan
                // is skipped just below.
                renderTypeSelection = firstMajorRender ? RouteLayer.currentType : RouteLayer.inactiveType;
                firstMajorRender = false;

                // Plans whose chosen style has the looked-up fill string are not drawn at all.
                if (renderTypeSelection.fill == StringTable.Lookup(237917))
                    continue;

                var wpl = fp.Route;
                
                // If there are no points, skip this one.
                if (wpl.Count == 0)
                    continue;

                var zoom = (Constants.IsCompactLayout ? 1.0f : 0.7f);
                var scale = AppState.MapEventRouter.GetScale();

                // Semitransparency hack.
                var alpha = AppServices.AppSettings.HideAlternateRoutes ? 0.6f : 0.42f;

                var nonGeorefSkipZoom = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector ? 2 : 7;

                // Any one condition turns semi-transparency on. For example, in vector mode the
                // skip zoom is 2, so zoom level 2 qualifies. In non-compact layout, a scale of 0.8
                // qualifies when OpaqueRoutes is off.
                var useSemiTransparency =
                    (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates && scale > alpha)
                    || map.MapInfo.ZoomLevel <= nonGeorefSkipZoom
                    || (scale > zoom && AppServices.AppSettings.OpaqueRoutes == false);

                // Opaque routes together with a shown route line override the transparency chosen
                // above.
                if (useSemiTransparency && AppServices.AppSettings.OpaqueRoutes && AirportMapLayer.ShowRouteLine)
                    useSemiTransparency = false;

                var bm = new Map.Drawing.BitmapGraphics { Graphics = map.ImageManager.BaseImageG, Bitmap = map.ImageManager.BaseImage };

                // useSemiTransparency is passed as the isNight parameter. It picks the approach
                // pen and suppresses the black underlay line.
                if (!_DrawRouteLegs(map, bm, wpl, useSemiTransparency))
                {
                    _DrawWaypointMarkers(map, bm, wpl, useSemiTransparency);
                }
            }
        }

        private static Point simpleConvert(Map map, Coordinate c)
        {
            int xx, yy;
            if (doLineThinnerThan1)
                map.Projection.CoordToScreenXY_Precise(c, out xx, out yy);
            else
                map.Projection.CoordToScreenXY(c, out xx, out yy);
            return new Point(xx, yy);
        }

        /// <summary>
        /// Walks the waypoints with a two-coordinate window, so each waypoint forms a leg with the
        /// one before it. The same szPoints and drewAtLeastOneChange variables are passed by ref to
        /// both DrawFlightPath calls of a leg, and szPoints is reset for each waypoint.
        /// </summary>
        private bool _DrawRouteLegs(Map map, Map.Drawing.BitmapGraphics graphics, WaypointList wpl, bool isNight)
        {
            int halfLen = 0;

            var coords = new List<Coordinate>();
            var szPoints = (Point[])null;
            
            var drewAtLeastOneChange = false;
            foreach (var w in wpl)
            {
                szPoints = null;
                coords.Add(w.Location);

                // Only the first waypoint leaves a single coordinate. After each removal, the next
                // add makes the count 2 again.
                if (coords.Count != 2)
                    continue;

                var turnInfo = w.TurnConfig;
                if (w.IsTakeOffEndPoint)
                {
                    // When the waypoint after a take-off end point has a turn configuration, no
                    // leg is drawn here. Dropping the older coordinate makes this end point the
                    // start of the next leg.
                    turnInfo = (w.NextWaypoint == null) ? null : w.NextWaypoint.TurnConfig;
                    if (turnInfo != null)
                    {
                        coords.RemoveAt(0);
                        continue;
                    }
                }

                var len = w.DistanceFromPreviousWaypoint;
                halfLen = len.Feet / HalfLengthDivisor + 2;

                var yell = isNight ? renderTypeSelection.pLineAprch : renderTypeSelection.pLine;

                // Outside the transparent case, the black linePen is drawn first, so the styled
                // pen lies over it as an outline.
                if (isNight == false)
                {
                    graphics.DrawFlightPath(coords, linePen, halfLen, map.Projection, ref szPoints, ref drewAtLeastOneChange, turnInfo);
                }
                graphics.DrawFlightPath(coords, yell, halfLen, map.Projection, ref szPoints, ref drewAtLeastOneChange, turnInfo);

                // Dropping the oldest coordinate slides the window one waypoint forward.
                coords.RemoveAt(0);
            }
            return true;
        }

        private bool _DrawWaypointMarkers(Map map, Map.Drawing.BitmapGraphics graphics, WaypointList wpl, bool isNight)
        {
            var pixelRadius = 4;
            if (isNight)
                pixelRadius = pixelRadius * 11 >> 4;
            var diameter = pixelRadius * 2;
            foreach (var wp in wpl)
            {
                // Pseudo waypoints are drawn only at index 0 or 1.
                if (wp.IsNonProceduralPseudoWaypoint && wp.Index > 1)
                    continue;

                Point pt = simpleConvert(map, wp.Location);

                ThemeBrush prim;
                if (map.IsNightMode)
                    prim = ColorPalette.GrayLight;
                else
                    prim = ColorPalette.White;

                // The transparent case always uses the thin black pen. Otherwise the app-wide
                // night mode picks dark gray over black.
                var col = isNight ? MapStyleCatalog.BlackPen1 : AppState.IsNightMode ? MapStyleCatalog.DarkGrayPen2 : MapStyleCatalog.BlackPen2;
                graphics.FillEllipse(prim, pt.X - pixelRadius, pt.Y - pixelRadius, diameter, diameter);
                graphics.DrawEllipse(col, pt.X - pixelRadius, pt.Y - pixelRadius, diameter, diameter);
            }
            return true;
        }

        #endregion Methods
    }
}
