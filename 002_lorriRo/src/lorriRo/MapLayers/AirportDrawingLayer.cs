/*
 * Draws airports onto the map's base image as a vector layer. For each airport whose location lies
 * inside the map bounds, Render makes four passes over its runways: an outline in a pen chosen by
 * ATC status, the runway line on top, traffic-pattern indicators, and end labels. Each pass skips
 * runways that lack either end or a valid end location. Widths scale with feet per pixel measured
 * once at the map center, and the shared pens' Width is reset before each line, so the pass order
 * decides what sits on top. DrawAirportLabel separately picks label text by map scale and queues
 * it through map.AddLabel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Data;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// Rendering of the airports held in Airports; the layer type passed to the base constructor
    /// marks it as the airport-drawing layer.
    /// </summary>
    public class AirportDrawingLayer : Map.VectorLayer
    {
        /// <summary>
        /// Starts empty; Render walks it in list order and draws only entries whose location falls
        /// inside the map's bounding rectangle.
        /// </summary>
        public List<Airport.Header> Airports;
        /// <summary>
        /// In DrawAirportLabel only False suppresses the name; True and UseDefault leave the choice
        /// to the scale thresholds.
        /// </summary>
        public Microsoft.VisualBasic.TriState ShowName;
        /// <summary>
        /// In DrawAirportLabel only False suppresses the identifier; other values defer to the
        /// scale thresholds.
        /// </summary>
        public Microsoft.VisualBasic.TriState ShowIdentifier;
        public Microsoft.VisualBasic.TriState ShowRunwayID;
        public bool HidePrivate;
        public bool HideWithoutRunwaylatlon;
        /// <summary>
        /// Pixels of outline on each side of a runway line; Render also extends the outline past
        /// each runway end by up to this amount.
        /// </summary>
        public int OutlineWidth;
        /// <summary>
        /// Pen for the runway line itself, drawn after and over the ATC or non-ATC outline.
        /// </summary>
        internal ThemedPen RunwayPen;
        internal ThemedPen AtcPen;
        internal ThemedPen NonAtcPen;
        internal BitmapFont LabelStyler;

        /// <summary>
        /// Sets up the default pens, label font and a two-pixel outline; Airports starts empty and
        /// must be filled before Render draws anything.
        /// </summary>
        public AirportDrawingLayer() : base(Map.VectorLayer.Type.AirportDrawing)
        {
            Airports = new List<Airport.Header>();
            RunwayPen = new ThemedPen(new iColor(iColors.White, iColors.Gray_Light));
            AtcPen = new ThemedPen(new iColor(iColors.Blue, iColors.Blue_Dark));
            NonAtcPen = new ThemedPen(new iColor(iColors.Purple, iColors.Purple));
            LabelStyler = FontScaling.Font12Bold;
            OutlineWidth = 2;
        }
        public override void Render(Map map)
        {
            int startX;
            int startY;
            int startPadding = 0;
            int padding = 0;
            {
                // Measured once at the map center and reused for every runway, so pixel widths are
                // approximate away from the center.
                Distance distance = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
                double startLongFeetPerPixel = distance.Feet;
                double runwayX = 0;
                double runwayY = 0;
                int extendX = 0;
                int extendY = 0;
                var g = map.ImageManager.BaseImageG;
                var mapBounds = map.MapInfo.GeoPoly.GeoMbr;
                foreach (var airport in Airports)
                {
                    ThemedPen airportDrawingPen = null;
                    // Bool3.Yes selects the ATC pen; both No and Unknown fall through to the
                    // non-ATC pen.
                    if (airport.MoreInfo.HasATC == Bool3.Yes)
                    {
                        airportDrawingPen = AtcPen;
                    }
                    else
                    {
                        airportDrawingPen = NonAtcPen;
                    }
                    // Airports outside the bounds skip all drawing but still reach the abort check
                    // below.
                    if (mapBounds.ContainsCoord(airport.Location))
                    {
                        int rotation;
                        // Draw runway outlines:
                        foreach (var runway in airport.MoreInfo.Runways)
                        {
                            if (runway.ReciprocalEnd != null)
                            {
                                if (runway.BaseEnd != null)
                                {
                                    if (runway.ReciprocalEnd.Location.IsValid)
                                    {
                                        if (runway.BaseEnd.Location.IsValid)
                                        {
                                            // Runway width in pixels, never under 2: a 150 ft
                                            // runway at 50 ft per pixel gives 3, and at 100 ft per
                                            // pixel 1.5 is raised to 2.
                                            float startWidth = Convert.ToSingle(Math.Max(runway.Width.Feet / startLongFeetPerPixel, 2));
                                            Map.Drawing.CoordToScreenPoint(runway.ReciprocalEnd.Location, map.Projection, out startX, out startY);
                                            Map.Drawing.CoordToScreenPoint(runway.BaseEnd.Location, map.Projection, out startPadding, out padding);
                                            // The vector from the base end to the reciprocal end;
                                            // a zero component is set to 1 so hyp can never be
                                            // zero in the divisions below.
                                            runwayX = startX - startPadding;
                                            if (runwayX == 0d)
                                                runwayX = 1;
                                            runwayY = startY - padding;
                                            if (runwayY == 0d)
                                                runwayY = 1;
                                            double hyp = Math.Sqrt(Math.Pow(runwayX, 2) + Math.Pow(runwayY, 2));
                                            // Unit vector times OutlineWidth, truncated toward
                                            // zero. Example: reciprocal end at (100,100), base end
                                            // at (100,200): runwayX 0 becomes 1, runwayY is -100,
                                            // hyp is about 100.005, extendX is 0 and extendY is
                                            // (int)1.9999 = 1.
                                            extendX = (int)((startPadding - startX) / hyp * OutlineWidth);
                                            extendY = (int)((padding - startY) / hyp * OutlineWidth);
                                            // Pushes both ends apart along the runway; in the
                                            // example startY becomes 99 and padding 201, so the
                                            // outline reaches one pixel beyond each end.
                                            startX -= extendX;
                                            padding += extendY;
                                            startY -= extendY;
                                            startPadding += extendX;
                                            // Runway width plus an OutlineWidth margin on both
                                            // sides, e.g. 3 + 2*2 = 7, leaving two pixels of
                                            // border around the runway line drawn next.
                                            airportDrawingPen.Width = Convert.ToSingle(startWidth + OutlineWidth * 2);
                                            g.DrawLine((Pen)airportDrawingPen, Convert.ToInt32(startX), Convert.ToInt32(startY), Convert.ToInt32(startPadding), Convert.ToInt32(padding));
                                        }
                                    }
                                }
                            }
                        }
                        // Draw runway lines:
                        foreach (AirportRunway runway in airport.MoreInfo.Runways)
                        {
                            if (runway.ReciprocalEnd != null)
                            {
                                if (runway.BaseEnd != null)
                                {
                                    if (runway.ReciprocalEnd.Location.IsValid)
                                    {
                                        if (runway.BaseEnd.Location.IsValid)
                                        {
                                            // Same pixel width as the outline pass, so the runway
                                            // line sits centered inside its wider outline.
                                            float startRunWidth = Convert.ToSingle(Math.Max(runway.Width.Feet / startLongFeetPerPixel, 2));
                                            if (startRunWidth < 1)
                                            {
                                                startRunWidth = 1;
                                            }
                                            Map.Drawing.CoordToScreenPoint(runway.ReciprocalEnd.Location, map.Projection, out startX, out startY);
                                            Map.Drawing.CoordToScreenPoint(runway.BaseEnd.Location, map.Projection, out startPadding, out padding);
                                            // The runway pen width is set per runway because one
                                            // pen object serves every runway.
                                            RunwayPen.Width = Convert.ToSingle(Math.Max(startRunWidth, 1));
                                            g.DrawLine((Pen)RunwayPen, Convert.ToInt32(startX), Convert.ToInt32(startY), Convert.ToInt32(startPadding), Convert.ToInt32(padding));
                                        }
                                    }
                                }
                            }
                        }
                        foreach (AirportRunway runway in airport.MoreInfo.Runways)
                        {
                            if (runway.ReciprocalEnd != null)
                            {
                                if (runway.BaseEnd != null)
                                {
                                    if (runway.ReciprocalEnd.Location.IsValid)
                                    {
                                        if (runway.BaseEnd.Location.IsValid)
                                        {
                                            // The pen color shows whether AppState.IsNightMode
                                            // is set. No outline pen is passed, so each indicator
                                            // is drawn once with the inner pen.
                                            ThemedPen pen = AppState.IsNightMode ? MapStyleCatalog.DarkRedPen3 : MapStyleCatalog.DimRedPen3;
                                            // Each indicator leg is 15 pixels long.
                                            DrawPatternIndicators(map, runway, pen.CurrentPen, null, 15);
                                        }
                                    }
                                }
                            }
                        }
                        foreach (AirportRunway runway in airport.MoreInfo.Runways)
                        {
                            if (runway.ReciprocalEnd != null)
                            {
                                if (runway.BaseEnd != null)
                                {
                                    if (runway.ReciprocalEnd.Location.IsValid)
                                    {
                                        if (runway.BaseEnd.Location.IsValid)
                                        {
                                            Map.Drawing.CoordToScreenPoint(runway.ReciprocalEnd.Location, map.Projection, out startX, out startY);
                                            Map.Drawing.CoordToScreenPoint(runway.BaseEnd.Location, map.Projection, out startPadding, out padding);
                                            // Screen angle in degrees pointing from the reciprocal
                                            // end toward the base end.
                                            rotation = Convert.ToInt32(Utilities.Geo.RadiansToDegrees(Math.Atan2(padding - startY, startPadding - startX)));
                                            // Moves each label point LabelStyler.Size + 15 pixels
                                            // past its own end along the runway axis: the
                                            // reciprocal end backwards (rotation + 180), the base
                                            // end forwards. With a Size of 12 that is 27 pixels.
                                            startX = Convert.ToInt32(startX + (LabelStyler.Size + 15) * MathUtil.CosDegrees(rotation + 180));
                                            startY = Convert.ToInt32(startY + (LabelStyler.Size + 15) * MathUtil.SinDegrees(rotation + 180));
                                            startPadding = Convert.ToInt32(startPadding + (LabelStyler.Size + 15) * MathUtil.CosDegrees(rotation));
                                            padding = Convert.ToInt32(padding + (LabelStyler.Size + 15) * MathUtil.SinDegrees(rotation));
                                            // Each end's ID is drawn beyond that same end,
                                            // centered by DrawRunwayLabel.
                                            DrawRunwayLabel(map, runway.ReciprocalEnd.ID, LabelStyler, (Color)map.MapInfo.Palette.AirportTextColor, (Color)map.MapInfo.Palette.AirportTextOutlineColor, map.ImageManager.BaseImage, startX, startY);
                                            DrawRunwayLabel(map, runway.BaseEnd.ID, LabelStyler, (Color)map.MapInfo.Palette.AirportTextColor, (Color)map.MapInfo.Palette.AirportTextOutlineColor, map.ImageManager.BaseImage, startPadding, padding);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Checked after every airport, so an abort leaves earlier airports drawn and
                    // the rest skipped.
                    if (map.AbortRendering)
                    {
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Looks up METAR stubs within 10 nautical miles of the airport's location and takes the
        /// first one returned, if there is any.
        /// </summary>
        public static void AddWindSock(Map map, Airport.Header airport, Coordinate location, int fullLength)
        {
            Weather.Metar.Stub stub = default(Weather.Metar.Stub);
            var stubs = AppState.WeatherController.MetarsGeoSearch(airport.Location, Distance.FromNauticalMiles(10));
            if (stubs.Count > 0)
            {
                stub = stubs[0];
            }
        }
        /// <summary>
        /// Draws a three-point polyline: from a point startPadding pixels along angle from (startX,
        /// startY), out to length + startPadding, then turning 90 degrees for the same distance.
        /// With origin (0,0), angle 0, startPadding 4 and length 15 the points are (4,0), (19,0)
        /// and, for a +90 turn, (19,19).
        /// </summary>
        public static void DrawPatternIndicator(Map map, int startX, int startY, int startPadding, Angle angle, Pen innerPen, int length, Bool3 hasRightTraffic)
        {
            Angle boxAngle;

            // Unknown traffic direction draws nothing.
            if (hasRightTraffic == Bool3.Unknown)
            {
                return;
            }
            Point[] lineStrip = new Point[3];
            // A startPadding of zero or less starts the line at the given point itself.
            if (startPadding > 0)
            {
                lineStrip[0].X = Convert.ToInt32(startX + startPadding * angle.CosOf());
                lineStrip[0].Y = Convert.ToInt32(startY + startPadding * angle.SinOf());
            }
            else
            {
                lineStrip[0].X = startX;
                lineStrip[0].Y = startY;
            }
            lineStrip[1].X = Convert.ToInt32(startX + (length + startPadding) * angle.CosOf());
            // Any value other than Yes, which after the check above means No, turns +90 degrees;
            // Yes turns -90.
            switch (hasRightTraffic != Bool3.Yes)
            {
                case true:
                    boxAngle = angle.AddDegrees(90);
                    break;
                default:
                    boxAngle = angle.AddDegrees(-90);
                    break;
            }
            lineStrip[2].X = Convert.ToInt32(lineStrip[1].X + (length + startPadding) * boxAngle.CosOf());
            // The Y of the middle point is filled here, before it is read for the third point.
            lineStrip[1].Y = Convert.ToInt32(startY + (length + startPadding) * angle.SinOf());
            lineStrip[2].Y = Convert.ToInt32(lineStrip[1].Y + (length + startPadding) * boxAngle.SinOf());
            map.ImageManager.BaseImageG.DrawLines(innerPen, lineStrip);
        }
        /// <summary>
        /// Converts both runway ends to precise screen points and draws one indicator at each
        /// visible end, using that end's HasRightTraffic. Both BaseEnd and ReciprocalEnd must be
        /// non-null, as Render checks before calling.
        /// </summary>
        public static void DrawPatternIndicators(Map map, AirportRunway runway, Pen innerPen, Pen outlinePen, int length)
        {
            int BaseEndX = 0;
            int BaseEndY = 0;
            int runway1X = 0;
            int runway1Y = 0;
            int padding;
            Angle directionAngle;
            ExtendedRunwayLayer extendedRunwayLayer;
            Coordinate start = runway.BaseEnd.Location;
            Coordinate reciprocalEnd = runway.ReciprocalEnd.Location;
            extendedRunwayLayer = AppState.Map.ExtendedRunwayLayer;
            BaseEndX = 0;
            BaseEndY = 0;
            map.Projection.CoordToScreenXY_Precise(start, out BaseEndX, out BaseEndY);
            runway1X = 0;
            runway1Y = 0;
            map.Projection.CoordToScreenXY_Precise(reciprocalEnd, out runway1X, out runway1Y);
            // Angle from the base end toward the reciprocal end in screen coordinates.
            directionAngle = Angle.FromDegrees(MathUtil.AngleBetweenPoints(BaseEndX, BaseEndY, runway1X, runway1Y));
            directionAngle.AddDegrees(90);
            // An end counts as visible unless the extended runway layer is rendering and contains
            // that end's direction.
            bool beginVisible = !extendedRunwayLayer.IsRendering || !extendedRunwayLayer.Contains(runway.BaseDirection);
            bool reciprocalVisible = !extendedRunwayLayer.IsRendering || !extendedRunwayLayer.Contains(runway.ReciprocalDirection);
            // Without an outline pen each visible end gets a single stroke with the inner pen.
            if (outlinePen == null)
            {
                if (beginVisible)
                {
                    DrawPatternIndicator(map, BaseEndX, BaseEndY, 4, directionAngle, innerPen, length, runway.BaseEnd.HasRightTraffic);
                }
                directionAngle.AddDegrees(180);
                if (!reciprocalVisible)
                {
                    return;
                }
                DrawPatternIndicator(map, runway1X, runway1Y, 4, directionAngle, innerPen, length, runway.ReciprocalEnd.HasRightTraffic);
            }
            else
            {
                // Half the difference in pen widths: an outline of 5 and inner of 3 give 1, so the
                // inner stroke starts one pixel further out and is one pixel shorter, letting the
                // outline show around it.
                padding = (int)((outlinePen.Width - innerPen.Width) / 2);
                if (beginVisible)
                {
                    // The outline is drawn first so the narrower inner stroke lands on top.
                    DrawPatternIndicator(map, BaseEndX, BaseEndY, 4, directionAngle, outlinePen, length, runway.BaseEnd.HasRightTraffic);
                    DrawPatternIndicator(map, BaseEndX, BaseEndY, 4 + padding, directionAngle, innerPen, length - padding, runway.BaseEnd.HasRightTraffic);
                }
                if (reciprocalVisible)
                {
                    directionAngle.AddDegrees(180);
                    DrawPatternIndicator(map, runway1X, runway1Y, 4, directionAngle, outlinePen, length, runway.ReciprocalEnd.HasRightTraffic);
                    DrawPatternIndicator(map, runway1X, runway1Y, 4 + padding, directionAngle, innerPen, length - padding, runway.ReciprocalEnd.HasRightTraffic);
                }
            }
        }
        /// <summary>
        /// Centers the text on (x, y) by subtracting half its measured width and height.
        /// </summary>
        internal void DrawRunwayLabel(Map map, string drawString, BitmapFont font, Color textColor, Color outlineColor, Bitmap grayscaleImage, int x, int y)
        {
            Size textOffSet = font.MeasureLine(drawString);
            x = x - textOffSet.Width / 2;
            y = y - textOffSet.Height / 2;
            // Outside panning the label is drawn with an outline on the base image; while panning,
            // plain text goes to grayscaleImage, which Render passes as the base image too.
            if (!map.isPanningMap)
            {
                BitmapFont.FontRenderer.DrawWithOutline(drawString, font, map.ImageManager.BaseImage, textColor, outlineColor, x, y, 2, 1);
                return;
            }
            BitmapFont.FontRenderer.DrawText(drawString, font, grayscaleImage, textColor, x, y, 1);
        }
        /// <summary>
        /// Decides from publicity, ATC status, map scale and the Show flags whether to label an
        /// airport, then queues the label as mandatory just south of the airport.
        /// </summary>
        internal void DrawAirportLabel(Map map, Airport.Info info, ThemeBrush brush)
        {
            int smallOffset;
            int largeOffset;
            bool showIdentifier, showName;
            // These round to 16384 and 24576 latitude base units, the two default offsets south of
            // the airport reference point.
            smallOffset = (int)Math.Round(16384 - 1E-05d);
            largeOffset = (int)Math.Round(24576 - 1E-05d);

            if (info.IsPublic)
            {
                if (info.HasAtc == Bool3.Yes)
                {
                    // Busier airports stay labelled at larger scales: public ATC up to 1,200,000,
                    // public non-ATC up to 800,000, private up to 300,000 for the identifier. A
                    // public non-ATC airport at 700,000 shows the identifier but passes the name
                    // check only below 600,000.
                    showIdentifier = map.MapInfo.Scale < 1200000;
                    showName = map.MapInfo.Scale < 900000;
                }
                else
                {
                    showIdentifier = map.MapInfo.Scale < 800000;
                    showName = map.MapInfo.Scale < 600000;
                }
            }
            else
            {
                showIdentifier = map.MapInfo.Scale < 300000;
                showName = map.MapInfo.Scale < 250000;
            }
            showIdentifier &= ShowIdentifier != Microsoft.VisualBasic.TriState.False;
            showName &= ShowName != Microsoft.VisualBasic.TriState.False;
            // Returns when both flags are false, so no label is queued.
            if (!(showIdentifier | showName))
            {
                return;
            }
            string labelString = "";
            if (showIdentifier)
            {
                labelString = info.AirportCode;
            }
            // Public airports take the larger offset whether or not they have a hard surface.
            bool hasHardSurface = info.HasHardSurface | info.IsPublic;
            int latitudeOffset = hasHardSurface ? largeOffset : smallOffset;
            // Starting point for the search: the airport latitude minus the offset, e.g. 16384
            // base units for a private soft-surface field.
            var southmostLatitude = Coordinate1.FromBaseUnits(info.Location.Latitude.BaseUnits - latitudeOffset);
            foreach (AirportRunway.Info runway in info.Runways)
            {
                // Runway starts with a latitude of exactly zero base units are ignored; any other
                // valid start further south moves the label down to it.
                if (runway.ReciprocalEndRunwayStart.IsValid && runway.ReciprocalEndRunwayStart.Latitude.BaseUnits != 0 && runway.ReciprocalEndRunwayStart.Latitude.BaseUnits < southmostLatitude.BaseUnits)
                {
                    southmostLatitude = runway.ReciprocalEndRunwayStart.Latitude;
                }
                if (runway.BaseEndRunwayStart.IsValid && runway.BaseEndRunwayStart.Latitude.BaseUnits != 0 && runway.BaseEndRunwayStart.Latitude.BaseUnits < southmostLatitude.BaseUnits)
                {
                    southmostLatitude = runway.BaseEndRunwayStart.Latitude;
                }
            }
            // The label keeps the airport's longitude and only shifts in latitude.
            var location = new Coordinate(southmostLatitude, info.Location.Longitude);
            map.AddLabel(labelString, location, Map.LabelImportance.Mandatory, Map.LabelSize.Normal, brush, null, null);
        }
    }
}
