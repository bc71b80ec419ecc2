using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// Map layer of the active route (layer type Route) or of the direct-to leg from the airplane
    /// to the target waypoint (RouteDirectTo). Also keeps the route line styles chosen per slot
    /// (stored in Settings.RouteLineColors), the previewed route and plan, and draws the waypoint
    /// being dragged on top of the combined image.
    /// </summary>
    public class RouteLayer : Map.VectorLayer
    {
        const int HalfLengthDivisor = 303800;

        /// <summary>
        /// One route line style: the pen by day and the (thinner) pen by night or when faded.
        /// </summary>
        public class RouteEntry
        {
            public string Name;
            public string fill;
            internal ThemedPen pLine;
            internal ThemedPen pLineAprch;

            public RouteEntry(string name, iColor color)
            {
                Name = name;
                fill = name;
                pLine = color == null ? null : new ThemedPen(color, 4f);
                pLineAprch = color == null ? null : new ThemedPen(color, 2f);
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// The styles a slot can take; the hidden style (lookup 237917) draws nothing.
        /// </summary>
        public static readonly RouteEntry[] Routes =
        {
            new RouteEntry("Magenta", new iColor(iColors.Purple, iColors.Purple_Light)),
            new RouteEntry("Blue", new iColor(iColors.Blue, iColors.Blue)),
            new RouteEntry("Black", new iColor(iColors.Black, iColors.White)),
            new RouteEntry("Green", new iColor(iColors.Green, iColors.Green)),
            new RouteEntry("Gray", new iColor(iColors.Gray, iColors.Gray)),
            new RouteEntry(StringTable.Lookup(237917), null),
        };

        /// <summary>
        /// Slots: the active route (lookup 223171), the other recent routes (237934) and the
        /// direct-to leg (237947).
        /// </summary>
        private static readonly Dictionary<string, RouteEntry> s_Slots = new Dictionary<string, RouteEntry>
        {
            { StringTable.Lookup(223171), Routes[0] },
            { StringTable.Lookup(237934), Routes[4] },
            { StringTable.Lookup(237947), Routes[0] },
        };

        public static RouteEntry currentType
        {
            get { return GetRoute(StringTable.Lookup(223171)); }
        }

        public static RouteEntry inactiveType
        {
            get { return GetRoute(StringTable.Lookup(237934)); }
        }

        public static RouteEntry GetRoute(string slot)
        {
            RouteEntry entry;
            return s_Slots.TryGetValue(slot, out entry) ? entry : Routes[0];
        }

        /// <summary>
        /// Puts the style named routeName in slot; an unknown name leaves the slot as it is.
        /// </summary>
        public static void SetRouteAtSlot(string slot, string routeName)
        {
            foreach (var route in Routes)
            {
                if (route.Name == routeName)
                {
                    s_Slots[slot] = route;
                    if (AviationMap.Instance != null)
                        AviationMap.Instance.SetMapChanged("Route style");
                    return;
                }
            }
        }

        /// <summary>
        /// The slots as "slot=style;slot=style", the form kept in the settings file.
        /// </summary>
        public static string AllSettings
        {
            get
            {
                var parts = new List<string>();
                foreach (var pair in s_Slots)
                    parts.Add(pair.Key + "=" + pair.Value.Name);
                return string.Join(";", parts.ToArray());
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    return;
                foreach (var part in value.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0)
                        SetRouteAtSlot(part.Substring(0, eq), part.Substring(eq + 1));
                }
            }
        }

        /// <summary>
        /// The Route-type layer (the last one built).
        /// </summary>
        public static RouteLayer Instance { get; private set; }

        public static bool ShowRouteAltitudes;

        /// <summary>
        /// A route shown beside the active one, e.g. a suggested route to an airport; null for
        /// none.
        /// </summary>
        public static WaypointList TempRoute;

        private static FlightPlan s_TempPlan;

        /// <summary>
        /// Scratch plan for previewing procedures.
        /// </summary>
        public static FlightPlan TempPlan
        {
            get
            {
                if (s_TempPlan == null)
                    s_TempPlan = new FlightPlan();
                return s_TempPlan;
            }
        }

        public readonly AviationMap.VectorLayerType SubType;

        /// <summary>
        /// True while the route editor is open: taps select waypoints instead of markers.
        /// </summary>
        public bool IsBeingEdited { get; set; }

        public RouteLayer(AviationMap.VectorLayerType subType) : base(Map.VectorLayer.Type.Route)
        {
            SubType = subType;
            if (subType == AviationMap.VectorLayerType.Route)
                Instance = this;
        }

        public override void Render(Map map)
        {
            if (map.isPanningMap && !IsBeingEdited)
                return;

            var bm = new Map.Drawing.BitmapGraphics { Graphics = map.ImageManager.BaseImageG, Bitmap = map.ImageManager.BaseImage };

            if (SubType == AviationMap.VectorLayerType.RouteDirectTo)
            {
                RenderDirectTo(map, bm);
                return;
            }

            var style = currentType;
            if (style.pLine == null)
                return;

            if (TempRoute != null && TempRoute.Count > 1)
                DrawRoute(map, bm, TempRoute, inactiveType.pLine ?? style.pLine);

            var route = AppState.ActiveFlightPlan.Route;
            if (route.Count > 1)
                DrawRoute(map, bm, route, map.IsNightMode ? style.pLineAprch : style.pLine);
        }

        /// <summary>
        /// The leg from the airplane to the direct-to waypoint, while a direct-to is active.
        /// </summary>
        private void RenderDirectTo(Map map, Map.Drawing.BitmapGraphics bm)
        {
            var plan = AppState.ActiveFlightPlan;
            var target = plan.CurrentTargetWaypoint;
            var style = GetRoute(StringTable.Lookup(237947));
            if (target == null || target != plan.LastDirectToWaypoint || style.pLine == null)
                return;

            var from = GPS.CurrentLocation;
            if (!from.IsValid)
                return;

            var coords = new List<Coordinate> { from, target.Location };
            Point[] screenPoints = null;
            bool drewAtLeastOneChange = false;
            int halfLen = from.FindDistance(target.Location).Feet / HalfLengthDivisor + 2;
            bm.DrawFlightPath(coords, style.pLine, halfLen, map.Projection, ref screenPoints, ref drewAtLeastOneChange, null);
        }

        /// <summary>
        /// Draws the route leg by leg, each leg curved by its waypoint's turn.
        /// </summary>
        private static void DrawRoute(Map map, Map.Drawing.BitmapGraphics bm, WaypointList route, ThemedPen pen)
        {
            var coords = new List<Coordinate>();
            bool drewAtLeastOneChange = false;
            foreach (var w in route)
            {
                if (map.AbortRendering)
                    return;

                coords.Add(w.Location);
                if (coords.Count != 2)
                    continue;

                Point[] screenPoints = null;
                int halfLen = w.DistanceFromPreviousWaypoint.Feet / HalfLengthDivisor + 2;
                bm.DrawFlightPath(coords, pen, halfLen, map.Projection, ref screenPoints, ref drewAtLeastOneChange, w.TurnConfig);
                coords.RemoveAt(0);
            }
        }

        /// <summary>
        /// While a waypoint is dragged: its legs to the previous and next waypoints and a ring at
        /// its current place, over the combined map image.
        /// </summary>
        public void RenderEditedWaypoint(Graphics graphics)
        {
            var edited = AppState.ActiveFlightPlan.Route.Edited.Waypoint;
            var map = AviationMap.Instance;
            if (edited == null || map == null)
                return;

            var proj = map.CurrentMap.Projection;
            int x, y;
            proj.CoordToScreenXY(edited.Location, out x, out y);
            var pen = (Pen)(currentType.pLine ?? Routes[0].pLine);

            foreach (var neighbour in new[] { edited.PreviousWaypoint, edited.NextWaypoint })
            {
                if (neighbour == null)
                    continue;
                int nx, ny;
                proj.CoordToScreenXY(neighbour.Location, out nx, out ny);
                graphics.DrawLine(pen, nx, ny, x, y);
            }
            graphics.DrawEllipse(pen, x - 8, y - 8, 16, 16);
        }
    }
}
