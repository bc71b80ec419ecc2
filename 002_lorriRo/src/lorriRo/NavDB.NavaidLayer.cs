/*
 * Draws navaids and fixes onto the map's base image for one of two navaid layers, near or far, and
 * answers area and line queries with the navaids found there. Render keeps its navaid and fix
 * search results in layer state and reuses them until the zoom changes or the view leaves the
 * grown search area; fixes are also refreshed on a timer. Fix labels share a per-render list of
 * drawn bounds, so a later name that would overlap an earlier one is dropped. A highlighted fix is
 * drawn after the map through a small task object hooked onto the map's deferred draw action.
 * Metadata queries run their searches under MetaDataLock through context objects.
 */
using lorriRo.Data;
using static lorriRo.Map;
using static lorriRo.AviationMap;
using System.Collections.Generic;
using static lorriRo.MathUtil;
using System.IO;

namespace lorriRo
{
    public partial class NavDB
    {
        public partial class NavaidLayer : VectorLayer, IClickableLayer
        {
            /// <summary>
            /// Reads and writes navaids for the data layer by handing each call to NavaidStub's own
            /// Deserialize and Serialize, so the byte layout is defined in one place.
            /// </summary>
            public class NavaidSerializer : ISerializer<NavaidStub>
            {
                /// <summary>
                /// Format number reported to the data layer; the reading and writing shown here do
                /// not branch on it.
                /// </summary>
                public ushort SerializationFormat { get; set; } = 1;
                public NavaidStub Deserialize(BinaryReader reader)
                {
                    return NavaidStub.Deserialize(reader);
                }
                public void Serialize(NavaidStub navaid, BinaryWriter writer)
                {
                    navaid.Serialize(writer);
                }

                public BinaryReader Reader { get; set; }

            }

            /// <summary>
            /// Sets up shared state before any layer exists, so Render can loop over FixesInRoute
            /// before a route has been set and labels have their colors.
            /// </summary>
            static NavaidLayer()
            {
                FixesInRoute = new List<FixInfo.SearchResult>();
                s_TextColor = iColors.Map.AirportText;
                s_TextColorOutline = iColors.Map.AirportTextOutline;
            }

            /// <summary>
            /// Draws the navaids in view (large icons with their identifiers on the near layer,
            /// small icons on the far one), then the fixes when ShowFixes allows and the route's
            /// fixes always. The highlighted fix is drawn after the map (DeferredDrawAction).
            /// Searches run again only when the zoom level changes or the view leaves the last
            /// searched area, which is the view grown by a quarter on each side.
            /// </summary>
            public override void Render(Map map)
            {
                // Icons must be ready before the icon arrays are indexed below.
                InitIcons();
                bool near = MapLayerType == VectorLayerType.NavaidsNear;
                int zoom = map.MapInfo.ZoomLevel;
                GeoRectangle view = map.MapInfo.ExtendedGeoMbr;
                System.Drawing.Bitmap baseImage = map.ImageManager.BaseImage;
                System.Drawing.Graphics graphics = map.ImageManager.BaseImageG;
                // The font is rescaled on every render, so label measuring in DrawFix and
                // DrawHighlightedFix uses the current scale.
                NavaidLabelFont = FontScaling.ScaleFont(FontScaling.Font12Bold);

                // Example: a view spanning 400 base units of latitude is searched as 600 units,
                // 100 added on each side by Grow, so small pans stay inside the cached area and
                // skip the search.
                if (zoom != LastRenderZoomLevel || NavaidSearchArea.IsNull || !NavaidSearchArea.Encloses(view))
                {
                    NavaidSearchArea = Grow(view);
                    LastRenderZoomLevel = zoom;
                    // The search refills NearbyNavaids by reference while MetaDataLock is held.
                    lorriRo.Lock.Execute(MetaDataLock, "NavaidLayer.Render", () => NavaidsData.Search(NavaidSearchArea, ref NearbyNavaids));
                }

                AlphaBitmap[] icons = near ? LargeNavaidIcons : SmallNavaidIcons;
                foreach (NavaidStub navaid in NearbyNavaids)
                {
                    // Aborting returns at once, which also skips the fixes, the route fixes and
                    // the highlight.
                    if (map.AbortRendering)
                        return;
                    // Types mapped to an index with no icon are skipped, as are navaids from the
                    // grown search area that lie outside the view.
                    AlphaBitmap icon = icons[IconIndex(navaid.TypeCode)];
                    if (icon == null || !view.ContainsCoord(navaid.Location))
                        continue;
                    int x, y;
                    map.Projection.CoordToScreenXY(navaid.Location, out x, out y);
                    // The icon is centred on the projected point; for example, a 16-pixel icon at
                    // x 100 starts at x 92.
                    ImageUtility.DrawImage(icon, baseImage, graphics, new System.Drawing.Rectangle(x - icon.Width / 2, y - icon.Height / 2, icon.Width, icon.Height));
                    // Only the near layer labels navaids, one pixel below the icon's bottom edge.
                    if (near)
                        DrawLabel(navaid.ID, baseImage, x, y + icon.Height / 2 + 1);
                }

                // Cleared on each pass, so fix label overlap is tested only against labels drawn
                // in this render.
                RenderedFixBounds.Clear();
                AreFixesShown = ShowFixes;
                if (AreFixesShown)
                {
                    // Same cache test as for navaids, plus a forced refresh once 30 seconds of
                    // application time have passed, even if the view has not moved.
                    if (zoom != FixSearchZoomLevel || FixSearchArea.IsNull || !FixSearchArea.Encloses(view) || Time.ApplicationTime > NextFixSearchTime)
                    {
                        FixSearchArea = Grow(view);
                        FixSearchZoomLevel = zoom;
                        NextFixSearchTime = Time.ApplicationTime + Time.FromSeconds(30);
                        // With no fix data file the result is an empty list; otherwise at most
                        // 1000 results are requested for the grown area.
                        FixesFound = FixInfo.DataFile == null ? new List<FixInfo.SearchResult>()
                            : FixInfo.DataFile.FindByArea<FixInfo.SearchResult>(FixSearchArea, null, 1000, FixInfo.SearchResult.Create);
                    }
                    foreach (FixInfo.SearchResult fix in FixesFound)
                    {
                        if (map.AbortRendering)
                            return;
                        DrawFix(map, fix.Fix, near);
                    }
                }
                // Route fixes are drawn whatever ShowFixes says, and after the searched fixes.
                // Where a route fix's label collides with one already drawn, it keeps its icon but
                // loses its name. This loop does not check AbortRendering.
                foreach (FixInfo.SearchResult fix in FixesInRoute)
                    DrawFix(map, fix.Fix, near);

                // Each render that finds a highlighted fix adds a new task to DeferredDrawAction;
                // the task later calls DrawHighlightedFix with this map and layer.
                if (HighlightedFix != null)
                {
                    NavaidRefreshTask task = new NavaidRefreshTask();
                    task.MapView = map;
                    task.Layer = this;
                    map.DeferredDrawAction += task.RunRefresh;
                }
            }

            /// <summary>
            /// The highlighted fix: a red ring with its name, put above the fix when the highlight
            /// line comes from below and under it otherwise, so the line doesn't cross the name.
            /// </summary>
            internal void DrawHighlightedFix(Map map)
            {
                // Read once into a local, so the null test and the drawing use the same fix.
                FixInfo fix = HighlightedFix;
                if (fix == null || !map.MapInfo.ExtendedGeoMbr.ContainsCoord(fix.Location))
                    return;
                int x, y;
                map.Projection.CoordToScreenXY(fix.Location, out x, out y);
                // A 24-pixel ring centred on the fix, drawn both on the base image and on the map
                // graphics.
                System.Drawing.Rectangle ring = new System.Drawing.Rectangle(x - 12, y - 12, 24, 24);
                map.ImageManager.BaseImageG.DrawEllipse(MapStyleCatalog.RedPen3, ring);
                map.mapGraphics.DrawEllipse(MapStyleCatalog.RedPen3, ring);
                string name = (string)fix.FixName;
                System.Drawing.Size size = NavaidLabelFont.MeasureLine(name);
                // An offset of 14 clears the ring's 12-pixel radius by 2; when the label goes
                // above, its bottom edge sits 14 pixels over the centre.
                int labelY = IsHighlightLineFromBottom ? y - 14 - size.Height : y + 14;
                DrawLabel(name, map.ImageManager.BaseImage, x, labelY);
            }

            /// <summary>
            /// This layer always answers metadata queries.
            /// </summary>
            public bool HasMetaData { get { return true; } }

            /// <summary>
            /// A context carries the area, a new result list and this layer into RunSearch, which
            /// runs while MetaDataLock is held; the filled list is then returned.
            /// </summary>
            public MetaDataResult.List GetMetaData(GeoRectangle area)
            {
                MetaDataContext context = new MetaDataContext();
                context.SearchArea = area;
                context.ResultList = new MetaDataResult.List(this);
                context.Layer = this;
                lorriRo.Lock.Execute(MetaDataLock, "NavaidLayer.GetMetaData", context.RunSearch);
                return context.ResultList;
            }

            /// <summary>
            /// Line version of the query: RunLineSearch searches by the calculator and keeps only
            /// navaids close enough to the line, under the same lock.
            /// </summary>
            public MetaDataResult.List GetMetaData(DistanceFromLineCalculator dfl)
            {
                DistanceMetaDataContext context = new DistanceMetaDataContext();
                context.LineCalculator = dfl;
                context.ResultList = new MetaDataResult.List(this);
                context.Layer = this;
                lorriRo.Lock.Execute(MetaDataLock, "NavaidLayer.GetMetaDataByLine", context.RunLineSearch);
                return context.ResultList;
            }

            /// <summary>
            /// Index into the icon sets ("", "Composite-w-DME", "NDB", "Radar", "VORor-TACAN"):
            /// VOR-DME is the composite icon, plain VOR and VORTAC the VOR/TACAN one; 0 (no icon)
            /// for anything else.
            /// </summary>
            static int IconIndex(NavaidType type)
            {
                switch (type)
                {
                    case NavaidType.VORDME: return 1;
                    case NavaidType.NDB: return 2;
                    case NavaidType.VOR:
                    case NavaidType.VORTAC: return 4;
                }
                return 0;
            }

            /// <summary>The area grown by a quarter of its span on each side.</summary>
            static GeoRectangle Grow(GeoRectangle area)
            {
                // A quarter span, taken by shifting right two bits and rounded down; for example,
                // a longitude span of 1001 units adds 250 on each side.
                int lat = (area.MaxCoordinate.Latitude.BaseUnits - area.MinCoordinate.Latitude.BaseUnits) >> 2;
                int lon = (area.MaxCoordinate.Longitude.BaseUnits - area.MinCoordinate.Longitude.BaseUnits) >> 2;
                return new GeoRectangle(
                    Coordinate.FromBaseUnits(area.MinCoordinate.Latitude.BaseUnits - lat, area.MinCoordinate.Longitude.BaseUnits - lon),
                    Coordinate.FromBaseUnits(area.MaxCoordinate.Latitude.BaseUnits + lat, area.MaxCoordinate.Longitude.BaseUnits + lon));
            }

            /// <summary>
            /// A fix in view: its icon (the small one on the far layer) and, on the near layer,
            /// its name when that doesn't overlap a name already drawn.
            /// </summary>
            void DrawFix(Map map, FixInfo fix, bool near)
            {
                // Null entries and fixes outside the extended view draw nothing.
                if (fix == null || !map.MapInfo.ExtendedGeoMbr.ContainsCoord(fix.Location))
                    return;
                // The near layer uses FixIcon and the far layer s_SmallFixIcon.
                AlphaBitmap icon = near ? FixIcon : s_SmallFixIcon;
                int x, y;
                map.Projection.CoordToScreenXY(fix.Location, out x, out y);
                ImageUtility.DrawImage(icon, map.ImageManager.BaseImage, map.ImageManager.BaseImageG, new System.Drawing.Rectangle(x - icon.Width / 2, y - icon.Height / 2, icon.Width, icon.Height));
                // Fixes on the far layer get no name.
                if (!near)
                    return;
                string name = (string)fix.FixName;
                System.Drawing.Size size = NavaidLabelFont.MeasureLine(name);
                // The label box is centred under the icon, one pixel below it, which is where
                // DrawLabel puts the text.
                System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(x - size.Width / 2, y + icon.Height / 2 + 1, size.Width, size.Height);
                // The first label drawn wins: any overlap with an earlier fix label in this render
                // drops this name, though the icon stays.
                foreach (System.Drawing.Rectangle drawn in RenderedFixBounds)
                {
                    if (drawn.IntersectsWith(bounds))
                        return;
                }
                RenderedFixBounds.Add(bounds);
                DrawLabel(name, map.ImageManager.BaseImage, x, bounds.Y);
            }

            /// <summary>The text centred on x, its top at y, outlined.</summary>
            void DrawLabel(string text, System.Drawing.Bitmap bitmap, int x, int y)
            {
                System.Drawing.Size size = NavaidLabelFont.MeasureLine(text);
                // Centring uses the measured width; for example, a 30-pixel-wide name at x 100
                // starts at x 85.
                BitmapFont.FontRenderer.DrawWithOutline(text, NavaidLabelFont, bitmap, s_TextColor, s_TextColorOutline, x - size.Width / 2, y, 2, 1f);
            }

            /// <summary>
            /// Holds the map and layer captured at render time, so the deferred draw action can
            /// call DrawHighlightedFix with no arguments.
            /// </summary>
            internal sealed class NavaidRefreshTask
            {
                public Map MapView;
                public NavaidLayer Layer;

                internal void RunRefresh()
                {
                    Layer.DrawHighlightedFix(MapView);
                }
            }

            /// <summary>
            /// Carries an area query into the lock: GetMetaData fills the fields, then RunSearch
            /// runs under MetaDataLock.
            /// </summary>
            internal sealed class MetaDataContext
            {
                public GeoRectangle SearchArea;
                public MetaDataResult.List ResultList;
                public NavaidLayer Layer;

                internal void RunSearch()
                {
                    MetaDataResult clickMetadata;

                    // Search results are written by reference into Layer.MetaDataLock, which the
                    // loop below then reads as the found navaids.
                    NavaidsData.Search(SearchArea, ref Layer.MetaDataLock);
                    ResultList.Layer = Layer;
                    foreach (NavaidStub navaid in Layer.MetaDataLock)
                    {
                        clickMetadata = new MetaDataResult();
                        // Each navaid becomes one result whose intersection point is the navaid's
                        // own location.
                        clickMetadata.Item = navaid;
                        clickMetadata.IntersectionPoint = navaid.Location;
                        ResultList.AddResult(clickMetadata);
                    }
                }
            }

            /// <summary>
            /// Line-query counterpart of MetaDataContext, filled by the line overload of
            /// GetMetaData.
            /// </summary>
            internal sealed class DistanceMetaDataContext
            {
                public DistanceFromLineCalculator LineCalculator;
                public MetaDataResult.List ResultList;
                public NavaidLayer Layer;

                internal void RunLineSearch()
                {
                    MetaDataResult clickMetadata;
                    // A coarse search by the calculator; the loop below then filters by distance
                    // from the line.
                    NavaidsData.Search(LineCalculator, ref Layer.MetaDataLock);
                    ResultList.Layer = Layer;
                    foreach (NavaidStub navaid in Layer.MetaDataLock)
                    {
                        // The latitude gap from the line lat = Slope·lon + Offset, in base units.
                        // For example, Slope 0.5, lon 1000, lat 400 and Offset 0 give 500 − 400 =
                        // 100. The product is truncated to long before the subtraction.
                        long latDiff = (long)(LineCalculator.Slope * navaid.Location.Longitude.BaseUnits) - navaid.Location.Latitude.BaseUnits + LineCalculator.Offset;
                        if (latDiff < 0)
                        { latDiff = -latDiff; }
                        // A navaid is kept only when the absolute gap is at most
                        // ScaledMaxUnitsFromLine; this measures the gap along latitude, not the
                        // perpendicular distance.
                        if (latDiff > LineCalculator.ScaledMaxUnitsFromLine) { continue; }
                        clickMetadata = new MetaDataResult();
                        clickMetadata.Item = navaid;
                        clickMetadata.IntersectionPoint = navaid.Location;
                        ResultList.AddResult(clickMetadata);
                    }
                }
            }

        }
    }

}
