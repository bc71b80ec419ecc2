/*
 * Builds an airport detail panel inside a nested tool layer and picks, per selected tab, what to
 * draw as the active highlight on the map image. BuildPanel lays out label rows for code, name,
 * pattern altitude and wind. It fills the parent layer's content panel with headwind-sorted runway
 * renderers, then renders the airport into CurrentItem through a static map shared by all
 * instances. DrawActiveMode stores a screen center and margin in ViewStateHolder, then dispatches
 * on the button bar's selected entry to helpers that draw rings or outlines into the
 * ImageLayerManager's merged image. Several of those helpers fall back to DrawAirport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using static lorriRo.Airport;
using static lorriRo.FBO;
using lorriRo.MapLayers;
using static lorriRo.Weather;
using Header = lorriRo.Airport.Header;

internal partial class AirportMapLayer : FormBase
{
    public partial class ActiveTool : OutlinedLayer
    {
        protected static readonly iColor MarkerColor;
        protected static readonly iColor DataBackgroundColor;
        /// <summary>
        /// These styles are shared by every instance; BuildPanel replaces the code label's style
        /// afterwards according to the airport's ATC flag.
        /// </summary>
        protected static UIStyle CodeStyle;
        protected static UIStyle DataStyle;
        protected static UIStyle LabelStyle;
        protected static UIStyle ValueStyle;
        public AirportMapLayer Layer;
        public Header Airport;
        public Metar Weather;
        private ImageLayer2 CurrentItem;
        /// <summary>
        /// Created lazily by SharedMap from the first CurrentItem's size and then reused by all
        /// instances, so later items of another size still get the first map.
        /// </summary>
        private static Map mapCache;
        private static bool IsHovered = false;
        private static bool WasHovered = false;
        /// <summary>
        /// HoverBounds and ClickBounds are filled by ImageRenderer.RenderAirport through ref during
        /// BuildPanel.
        /// </summary>
        private Rectangle HoverBounds;
        private Rectangle ClickBounds;

        /// <summary>
        /// The base layer gets no fill color; the parent layer, airport header and METAR are kept
        /// for BuildPanel and the click handlers.
        /// </summary>
        public ActiveTool(Rectangle rect, AirportMapLayer parent, Header header, Metar metar) : base(rect, null)
        {
            this.Layer = parent;
            this.Airport = header;
            this.Weather = metar;
        }

        /// <summary>
        /// size positions the black background and the label column, btn_size places the content
        /// panel, and extra_buttons_size places the airport image. Each call replaces
        /// Layer.ContentPanel with a new panel.
        /// </summary>
        public void BuildPanel(Rectangle size, Rectangle btn_size, Rectangle extra_buttons_size)
        {
            this.IsActive = true;
            this.Layer.ContentPanel = new ContentPanel2(this.Layer, btn_size.X, btn_size.Y, btn_size.Width, btn_size.Height, true);
            this.Layer.ContentPanel.BackgroundColor = (iColor)(AppState.IsNightMode ? iColors.Gray_MedLight : iColors.Gray_Lighter3);
            this.Layer.ContentPanel.Visible = true;
            ContentPanel2 fbo_group = this.Layer.ContentPanel;
            Rectangle extra_buttons_rect = this.ClientBounds;
            OutlinedLayer extra_buttons = this.Add<OutlinedLayer>(new OutlinedLayer(extra_buttons_rect, null));
            extra_buttons.OutlinePen = MapStyleCatalog.RoadOutlinePen;
            extra_buttons.IsActive = true;
            // The inner outline is inset 3 pixels on every side, hence 6 subtracted from width and
            // height.
            Rectangle extra_inside_rect = new Rectangle(3, 3, extra_buttons_rect.Width - 6, extra_buttons_rect.Height - 6);
            extra_buttons.Add<OutlinedLayer>(new OutlinedLayer(extra_inside_rect, null)).OutlinePen = MapStyleCatalog.BlackPen2;
            Details info = this.Airport.MoreInfo;
            _ = FontScaling.Font18Bold;
            int item_width = 80;
            int w = 278;
            // Label column starts one pixel inside size.X and values start 80 pixels later; rows
            // are 28 high with a 2 pixel gap, so the three rows sit at y = 5, 35 and 65.
            int labelX = 1 + size.X;
            int valueX = labelX + item_width;
            int rowY = 5;
            int item_height = 28;
            int rowStep = item_height + 2;
            OutlinedLayer background = this.Add<OutlinedLayer>(new OutlinedLayer(size, ColorPalette.Black));
            background.OutlinePen = MapStyleCatalog.BlackPen2;
            this.Layer.AddControl(background);
            LabelLayer code_label = this.Add<LabelLayer>(new LabelLayer(this.Airport.AirportCode.StringValue, new Rectangle(labelX, rowY, item_width, item_height), 0, CodeStyle));
            // Only Bool3.Yes selects the ATC style; every other value gets the non-ATC style. The
            // text color is then forced to black over either style.
            code_label.Style = info.HasATC == Bool3.Yes ? AirportMenuBuilder.AtcStyle : AirportMenuBuilder.NoAtcStyle;
            code_label.TextColor = (iColor)iColors.Black;
            Rectangle inside_rect = new Rectangle(valueX, rowY, w - 30, item_height);
            this.Add<LabelLayer>(new LabelLayer(this.Airport.AirportName, inside_rect, 0, DataStyle));
            // The info button starts one pixel left of the name label's right edge and extends one
            // pixel above and below the row, so it overlaps the name box.
            this.Add<PushButton>(new PushButton(StringTable.Lookup(36803), new Rectangle((inside_rect.Right - 1), (rowY - 1), (32), (item_height + 2)))).Clicked += OnInfoClicked;
            rowY += rowStep;
            // Pattern altitude is shown as field elevation plus pattern height: elevation 500 and
            // pattern 1000 give 1500 feet. A pattern altitude of zero or less shows a fixed lookup
            // string instead.
            Altitude a = Altitude.FromFeet(info.Elevation + info.PatternAltitude);
            string patt_alt;
            if (info.PatternAltitude > 0)
                patt_alt = a.Feet + StringTable.Lookup(93921);
            else
                patt_alt = StringTable.Lookup(93932);
            this.Add<LabelLayer>(new LabelLayer(StringTable.Lookup(122564), new Rectangle(labelX, rowY, item_width, item_height), 0, LabelStyle));
            this.Add<LabelLayer>(new LabelLayer(patt_alt, new Rectangle(valueX, rowY, w, item_height), 0, ValueStyle));
            rowY += rowStep;
            var latest_winds = this.Weather.Winds;
            // The gust part appears only when the gust exceeds the steady speed: 12 and 20 give
            // the speed, a separator, the gust and the unit, while a gust of 12 or less shows just
            // 12 with the unit.
            string wind_speed_str = latest_winds.GustSpeed > latest_winds.WindSpeed ?
                latest_winds.WindSpeed + StringTable.Lookup(44962) + latest_winds.GustSpeed + StringTable.Lookup(93946) :
                latest_winds.WindSpeed + StringTable.Lookup(93946);
            this.Add<LabelLayer>(new LabelLayer(StringTable.Lookup(93951), new Rectangle(labelX, rowY, item_width, item_height), 0, LabelStyle));
            // With no wind direction, a fixed prefix replaces the degree value.
            if (latest_winds.Winddir.IsNull)
                this.Add<LabelLayer>(new LabelLayer(StringTable.Lookup(93892) + wind_speed_str, new Rectangle(valueX, rowY, w, item_height), 0, ValueStyle));
            else
                this.Add<LabelLayer>(new LabelLayer(latest_winds.Winddir.Degrees360 + StringTable.Lookup(93899) + wind_speed_str, new Rectangle(valueX, rowY, w, item_height), 0, ValueStyle));
            // rowY restarts at 0 for the runway rows added to the details panel. Each
            // CreateForRunway call advances it through ref.
            rowY = 0;
            int type1 = 0;
            // Runways come back ordered by best headwind for the reported direction. A runway is
            // skipped only when its reciprocal has no ID and it is shorter than 150 feet.
            foreach (AirportRunway ar in info.SortRunwaysForBestHeadwind(latest_winds.Winddir))
            {
                if (!string.IsNullOrEmpty(ar.ReciprocalDirection.ID) || ar.Length.Feet >= 150)
                {
                    var rd = OverlayRenderer.CreateForRunway(ar, this.Weather, type1, ref rowY);
                    fbo_group.Add<OverlayRenderer>(rd);
                }
            }

            // The outline is moved 3 left and 2 up, grown by 2 in height, and widened by 1 plus
            // the scrollbar width, so it also encloses the panel's scrollbar.
            Rectangle outline_rect = fbo_group.Bounds;
            outline_rect.X -= 3;
            outline_rect.Y -= 2;
            outline_rect.Height += 2;
            outline_rect.Width += 1;
            outline_rect.Width += fbo_group.ScrollbarWidth;
            this.Add<OutlinedLayer>(new OutlinedLayer(outline_rect, null)).OutlinePen = MapStyleCatalog.BlackPen2;

            // CurrentItem must be assigned before RenderAirport runs, because SharedMap reads its
            // ImageWidth and Height when the cached map is first created.
            CurrentItem = this.Add<ImageLayer2>(new ImageLayer2(extra_buttons_size, ColorPalette.Blue));
            CurrentItem.BorderPen = MapStyleCatalog.BlackPen2;
            this.Layer.AddControl(CurrentItem);
            ImageRenderer.RenderAirport(CurrentItem, SharedMap, this.Airport, this.Weather, false, ref HoverBounds, ref ClickBounds);
            CurrentItem.IsActive = true;
            this.Layer.AddControl(CurrentItem);
            CurrentItem.MouseMoved += UpdateHoverState;
            CurrentItem.MouseLeft += RedrawAirportImage;
            CurrentItem.Clicked += OpenAirportDiagram;
        }

        private void OnInfoClicked(ControlBase sender, Point location)
        {
            // The info button does nothing but request a redraw through the app settings.
            AppServices.AppSettings.Redraw();
        }

        private Map SharedMap
        {
            get
            {
                if (ActiveTool.mapCache == null)
                {
                    ActiveTool.mapCache = new Map(CurrentItem.ImageWidth, CurrentItem.Height, null, false);
                }
                return ActiveTool.mapCache;
            }
        }
    }

    /// <summary>
    /// Returns false without drawing while the EFIS is active and full screen, or when there is no
    /// button bar. Otherwise the selected tab's helper decides the result.
    /// </summary>
    private bool DrawActiveMode(ImageLayerManager a)
    {
        if (EFIS.Instance.IsActive && EFIS.Instance.IsFullScreen)
            return false;
        if (ButtonBar == null)
            return false;

        ImageGallery.GalleryEntry selected = ButtonBar.Selected;
        ViewStateHolder.UseHighlight = AppState.Map.QuickDrawMode;
        // Center of the layer in screen space; the margin is a quarter of the width. A width of
        // 800 gives halfWidth = 400 and a margin of 200.
        int halfWidth = Width >> 1;
        int halfHeight = Height >> 1;
        Point xy_00 = this.Origin;
        int centerX = xy_00.X + halfWidth;
        xy_00 = this.Origin;
        int centerY = xy_00.Y + halfHeight;
        ViewStateHolder.Center = new Point(centerX, centerY);
        // The margin is half of halfWidth, which is a quarter of the layer width.
        ViewStateHolder.Margin = halfWidth >> 1;

        if (selected == FirstTab)
        {
            // An invalid header falls back to the plain airport highlight.
            Header rwd = this.CurrentHeader;
            if (!rwd.IsValid)
                return this.DrawAirport(a);

            // Once the airport range is drawn, the result is true at every zoom. Below zoom 12 a
            // ring is added, and below zoom 8 the airport is drawn first unless ViewStateHolder
            // has already drawn.
            if (ViewStateHolder.DrawAirportRange(a, CurrentHeader, IsAirportsVisible))
            {
                if (AppState.Map.ZoomLevel < 12)
                {
                    if (!ViewStateHolder.HasDrawn && AppState.Map.ZoomLevel < 8)
                        this.DrawAirport(a);
                    ViewStateHolder.DrawWithOptions(a, CurrentHeader.Location, 20, 2, true, false);
                }
                return true;
            }
            return false;
        }
        else if (selected == SecondTab)
        {
            return this.DrawWeatherStations(a);
        }
        else if (selected == ThirdTab)
        {
            return this.DrawHighlightedShapes(a);
        }
        else if (selected == FourthTab)
        {
            bool retVal = this.DrawAirport(a);
            // The geohash cell is outlined only at base image zoom 1 and while the mouse is up.
            // The five points repeat the top-left corner so DrawLines closes the rectangle.
            if (AppState.AppSettings.GeoHashPhrasesOn && a.BaseImageZoom == 1d && !AviationMap.Instance.IsMouseDown)
            {
                Utilities.GeohashPhraseEncoder.GeohashPhraseInfo ghpi = DefaultView.LastGeohash;
                Coordinate[] cc = new Coordinate[] { ghpi.TopLeft, ghpi.TopRight, ghpi.BottomRight, ghpi.BottomLeft, ghpi.TopLeft };
                Point[] points = new Point[5];
                Map.Drawing.FastGeopointArraytoPointArray(cc, ref points, AviationMap.Instance.CurrentMap.Projection);

                using (var gf = Graphics.FromImage(a.MergedImage))
                {
                    gf.DrawLines((Pen)MapStyleCatalog.RedPen2, points);
                }
            }
            return retVal;
        }
        else if (selected == FifthTab)
        {
            // Traffic
            return this.DrawTraffic(a);
        }
        // A selection matching none of the five tabs draws nothing.
        return false;
    }

    /// <summary>
    /// A valid METAR stub wins over a TAF stub, each with its own radius and type. With neither,
    /// the airport highlight is drawn.
    /// </summary>
    private bool DrawWeatherStations(ImageLayerManager a)
    {
        if (MetarStub.IsValid)
        {
            ViewStateHolder.Draw(a, MetarStub.Location, 5000, 11);
            return true;
        }
        else if (TafStub.IsValid)
        {
            ViewStateHolder.Draw(a, TafStub.Location, 10000, 15);
            return true;
        }
        return this.DrawAirport(a);
    }

    private bool DrawHighlightedShapes(ImageLayerManager a)
    {
        // With no metadata groups, only the center marker is drawn.
        if (ActiveInstance.MetaDataGroups.Count == 0)
        {
            ViewStateHolder.Draw(a, ActiveInstance.Position, 40, 4); // center
            return true;
        }

        List<lorriRo.Data.MetaDataResult> ksw_ksw = ActiveInstance.MetaDataGroups[ActiveInstance.RefreshCount];
        // Shapes are drawn only when the stored highlight scale and coordinate equal the map's
        // current scale and center.
        if (LineShapeSectorLayer.HighlightedScale == AppState.Map.Scale && LineShapeSectorLayer.HighlightedCoord == AppState.Map.CenterLocation)
        {
            using (Graphics g = Graphics.FromImage(a.MergedImage))
            {
                // While the EFIS is active, drawing is clipped to its map area.
                if (EFIS.Instance.IsActive)
                {
                    var rr = EFIS.Instance.GetMapArea();
                    g.SetClip(rr);
                }
                foreach (GeoShape s in LineShapeSectorLayer.HighlightedShapes)
                {
                    foreach (var part in s.Parts)
                    {
                        Map.Drawing.FastGeopointArraytoPointArray(part.Points, ref this.Corners, AppState.Map.CurrentMap.Projection);
                        // Non-normal shapes are closed by appending the first point when the ends
                        // differ: A,B,C,D becomes A,B,C,D,A.
                        if (s.ShapeType != GeoShape.Type.Normal && this.Corners.Length > 1 && this.Corners[0] != this.Corners[this.Corners.Length - 1])
                        {
                            var tmp = new Point[this.Corners.Length + 1];
                            Array.Copy(this.Corners, tmp, this.Corners.Length);
                            tmp[tmp.Length - 1] = tmp[0];
                            this.Corners = tmp;
                        }
                        // The night pen is drawn first and the day pen on top of it along the same
                        // points.
                        if (NightPage != null)
                            g.DrawLines((Pen)NightPage, this.Corners);
                        g.DrawLines((Pen)DayPage, this.Corners);
                    }

                }
                // The clip is reset to the full constant screen size before the graphics object is
                // disposed.
                g.SetClip(new Rectangle(0, 0, Constants.Width, Constants.Height));
            }
        }
        ViewStateHolder.Draw(a, ActiveInstance.Position, 40, 4); // center
        return true;
    }

    /// <summary>
    /// Checks the fuel price label, then a non-pseudo route point, then a marker target. It always
    /// ends by drawing the position marker and returns true, with type 9 unless the route branch
    /// changed it to 3.
    /// </summary>
    private bool DrawAirport(ImageLayerManager a)
    {
        int type = 9;

        Header header = CurrentHeader;
        if (header.IsValid && IsAirportsVisible && FuelPriceLayer.Instance.Enabled)
        {
            Size r = FuelPriceLayer.LastRectangleSize;
            int half_width = r.Width >> 1;
            int half_height = r.Height >> 1;
            // The ring radius is the half diagonal of the last fuel price label plus 4: a 60 by 40
            // label gives halves 30 and 20, sqrt(1300) truncates to 36, and the radius is 40. That
            // value is then multiplied by ScaleDistance.Feet.
            var dist = 4 + (int)Math.Sqrt((half_width) * (half_width) + (half_height) * (half_height));
            int zoom = dist * ScaleDistance.Feet;
            ViewStateHolder.DrawWithOptions(a, CurrentHeader.Location, zoom, 10, true, false);
        }
        else if (ActiveInstance.RoutePoint != null && !ActiveInstance.RoutePoint.IsPseudoWaypoint)
        {
            // The route point ring is skipped when it lies at the current position. Type 3 is used
            // when there is no fix or the fix is elsewhere.
            if (Position != ActiveInstance.RoutePoint.Location)
            {
                ViewStateHolder.DrawWithOptions(a, ActiveInstance.RoutePoint.Location, 400, FontScaling.isHighDensity ? 10 : 8, true, false);
                if (Fix == null || Fix.Location != Position)
                    type = 3;
            }
        }
        else if (ActiveInstance.MarkerTarget != null)
        {
            int inner = FontScaling.isHighDensity ? 12 : 10;
            ViewStateHolder.DrawWithOptions(a, ActiveInstance.MarkerTarget.Location, 40, inner, true, false);
        }

        ViewStateHolder.Draw(a, ActiveInstance.Position, 7, type);
        return true;
    }

    private bool DrawTraffic(ImageLayerManager a)
    {
        var pts = lorriRo.Adsb.Messages.TrafficReport.SelectedReportOutline;
        var report = lorriRo.Adsb.Messages.TrafficReport.SelectedReport;
        // Returns false when traffic is hidden, and draws the airport when no report is selected.
        if (!AppState.AppSettings.ShowTrafficOnMap)
            return false;
        if (report == null)
            return this.DrawAirport(a);
        // A stale report clears the selection and requests a redraw instead of drawing.
        if (report.IsStale)
        {
            lorriRo.Adsb.Messages.TrafficReport.SelectedReport = null;
            AppServices.AppSettings.Redraw();
            return false;
        }

        int screen_x, screen_y;
        // The outline is painted only while the selected report is on screen and was last rendered
        // at the current scale and center.
        if (lorriRo.Adsb.Messages.TrafficReport.IsSelectedReportOnScreen && lorriRo.Adsb.Messages.TrafficReport.LastRenderedMapScale == AppState.Map.Scale && lorriRo.Adsb.Messages.TrafficReport.LastRenderedMapCoordinate == AppState.Map.CenterLocation)
        {
            if (NightPage != null)
            {
                var outer_outline_color = ImageUtility.Color565.FromColor(NightPage.CurrentColor);
                ImageUtility.DrawLines(a.MergedImage, outer_outline_color, pts, (int)NightPage.Width, true);
            }
            var outline_color = ImageUtility.Color565.FromColor(DayPage.CurrentColor);
            ImageUtility.DrawLines(a.MergedImage, outline_color, pts, (int)DayPage.Width, true);
        }
        int zoom = 10;
        // The ring centers on the outline's bounding box, with radius equal to its half diagonal
        // plus 7: a 40 by 30 box at (100, 200) gives center (120, 215) and radius 25 + 7 = 32.
        // Without an outline, the report location is projected and the radius stays 10.
        if (pts != null)
        {
            var rect = MathUtil.FindBoundingRectangle(pts);
            int halfWidth = rect.Width >> 1;
            int halfHeight = rect.Height >> 1;
            int centerX = rect.X + halfWidth;
            int centerY = rect.Y + halfHeight;
            zoom = (int)Math.Sqrt((halfWidth) * (halfWidth) + (halfHeight) * (halfHeight));
            zoom += 7;
            screen_x = centerX;
            screen_y = centerY;
        }
        else
            AppState.Map.CurrentMap.Projection.CoordToScreenXY(report.Location, out screen_x, out screen_y);

        // The pointer is moved to the report location with a fixed label before the ring is drawn.
        AppState.MapEventRouter.Pointer.Set(report.Location, StringTable.Lookup(93840));

        ViewStateHolder.DrawRing(a, screen_x, screen_y, zoom, 10, false, true);
        return true;
    }
}
