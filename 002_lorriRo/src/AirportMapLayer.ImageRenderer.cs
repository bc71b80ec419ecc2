using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal partial class AirportMapLayer : FormBase
{
    /// <summary>
    /// Paints the picture of the airport card: the runways on a small map of their own, fitted to
    /// the picture, and a strip with the airport code and the reported wind. ClickBounds is the
    /// runway area (a click there zooms to the airport), HoverBounds the strip (a click there
    /// opens the airport page). The drawn runways are kept on the item, so a hover repaints them
    /// without projecting again.
    /// </summary>
    private static class ImageRenderer
    {
        private const int Margin = 8;

        private const int StripHeight = 24;

        private static readonly ThemedPen RunwayPen = new ThemedPen(new iColor(iColors.White, iColors.Gray_Light));

        private static readonly ThemedPen OutlinePen = new ThemedPen(new iColor(iColors.Black, iColors.Black));

        private static readonly ThemedPen HoverPen = new ThemedPen(new iColor(iColors.Blue_Dark, iColors.Blue_Dark));

        private sealed class Picture
        {
            public readonly List<Point[]> Runways = new List<Point[]>();

            public readonly List<float> Widths = new List<float>();

            public readonly List<string[]> EndIds = new List<string[]>();

            public Rectangle RunwayArea;

            public Rectangle Strip;

            public string Caption;
        }

        public static void RenderAirport(ImageLayer2 item, Map map, lorriRo.Airport.Header airport, lorriRo.Weather.Metar weather, bool showRunwayIds, ref Rectangle hoverBounds, ref Rectangle clickBounds)
        {
            int width = item.ImageWidth;
            int height = item.Height;
            if (item.ImageBitmap == null || item.ImageBitmap.Width != width || item.ImageBitmap.Height != height)
            {
                item.ImageBitmap = new Bitmap(width, height);
            }
            Picture picture = new Picture();
            picture.Strip = new Rectangle(0, height - StripHeight, width, StripHeight);
            picture.Caption = airport.AirportCode.StringValue;
            if (weather != null && weather.Winds != null)
            {
                picture.Caption += "  " + weather.Winds.DisplayString(true);
            }
            // The runway area is the picture above the strip, less a margin on each side.
            int areaWidth = width - 2 * Margin;
            int areaHeight = height - StripHeight - 2 * Margin;
            Point areaCenter = new Point(width / 2, Margin + areaHeight / 2);
            List<lorriRo.AirportRunway> runways = new List<lorriRo.AirportRunway>();
            foreach (lorriRo.AirportRunway runway in airport.Runways)
            {
                if (runway.BaseEnd != null && runway.ReciprocalEnd != null && runway.BaseEnd.Location.IsValid && runway.ReciprocalEnd.Location.IsValid)
                {
                    runways.Add(runway);
                }
            }
            // First projected at 1 m per pixel around the airport; the scale is then set so the
            // farthest runway end just fits the runway area.
            double scale = 10000.0;
            map.Projection.PreCompute(17, airport.Location, width, height, map.MapInfo.PixelsPerMeter, scale, Angle.Zero);
            double fit = 0;
            foreach (lorriRo.AirportRunway runway in runways)
            {
                fit = Math.Max(fit, FitRatio(map.Projection, runway.BaseEnd.Location, width, height, areaWidth, areaHeight));
                fit = Math.Max(fit, FitRatio(map.Projection, runway.ReciprocalEnd.Location, width, height, areaWidth, areaHeight));
            }
            if (fit > 0)
            {
                scale *= fit;
                map.Projection.PreCompute(17, airport.Location, width, height, map.MapInfo.PixelsPerMeter, scale, Angle.Zero);
            }
            Distance perPixel = map.ApproxDistancePerPixelX(airport.Location);
            Rectangle area = Rectangle.Empty;
            foreach (lorriRo.AirportRunway runway in runways)
            {
                Point start = Project(map.Projection, runway.BaseEnd.Location, height, areaCenter);
                Point end = Project(map.Projection, runway.ReciprocalEnd.Location, height, areaCenter);
                picture.Runways.Add(new Point[] { start, end });
                // Runways are never drawn thinner than 2 pixels.
                picture.Widths.Add((float)Math.Max(2.0, runway.Width.Feet / Math.Max(1.0, (double)perPixel.Feet)));
                picture.EndIds.Add(new string[] { runway.BaseEnd.ID, runway.ReciprocalEnd.ID });
                Rectangle line = Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
                area = area.IsEmpty ? line : Rectangle.Union(area, line);
            }
            // Without drawable runways the whole area above the strip counts as the airport.
            picture.RunwayArea = runways.Count > 0 ? Rectangle.Inflate(area, Margin / 2, Margin / 2) : new Rectangle(0, 0, width, height - StripHeight);
            item.Tag = picture;
            hoverBounds = picture.Strip;
            Render(item.ImageBitmap, item, airport, false, showRunwayIds, ref clickBounds);
        }

        public static void Render(Bitmap bitmap, ImageLayer2 item, lorriRo.Airport.Header airport, bool hovered, bool showRunwayIds, ref Rectangle clickBounds)
        {
            Picture picture = item.Tag as Picture;
            if (picture == null)
            {
                return;
            }
            clickBounds = picture.RunwayArea;
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear((Color)new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker2));
                // A hovered airport gets its runways in the highlight colour and a frame.
                ThemedPen runwayPen = hovered ? HoverPen : RunwayPen;
                for (int i = 0; i < picture.Runways.Count; i++)
                {
                    Point[] line = picture.Runways[i];
                    OutlinePen.Width = picture.Widths[i] + 2;
                    g.DrawLine((Pen)OutlinePen, line[0], line[1]);
                    runwayPen.Width = picture.Widths[i];
                    g.DrawLine((Pen)runwayPen, line[0], line[1]);
                }
                if (hovered)
                {
                    HoverPen.Width = 2;
                    g.DrawRectangle((Pen)HoverPen, picture.RunwayArea);
                }
                using (SolidBrush stripBrush = new SolidBrush((Color)iColors.UI.InfoForms.HeaderBackground))
                {
                    g.FillRectangle(stripBrush, picture.Strip);
                }
            }
            if (showRunwayIds)
            {
                for (int i = 0; i < picture.Runways.Count; i++)
                {
                    for (int end = 0; end < 2; end++)
                    {
                        Point p = picture.Runways[i][end];
                        BitmapFont.FontRenderer.DrawTextFlagged(picture.EndIds[i][end], FontScaling.Font11Regular, bitmap, iColors.Black, p.X, p.Y, true, 1f);
                    }
                }
            }
            BitmapFont.FontRenderer.DrawTextInRectangleFlagged(picture.Caption, FontScaling.Font14Bold, bitmap, (Color)iColors.UI.InfoForms.HeaderText, picture.Strip, true, 1f);
        }

        /// <summary>
        /// How many times farther the point lies from the picture's centre than half the runway
        /// area allows, on the tighter axis.
        /// </summary>
        private static double FitRatio(MapProjection projection, Coordinate location, int width, int height, int areaWidth, int areaHeight)
        {
            int x;
            int y;
            projection.CoordToScreenXY_Precise(location, out x, out y);
            double dx = Math.Abs(x - width / 2) / Math.Max(1.0, areaWidth / 2.0);
            double dy = Math.Abs(y - height / 2) / Math.Max(1.0, areaHeight / 2.0);
            return Math.Max(dx, dy);
        }

        /// <summary>The point in the picture, moved from the picture's centre to the runway area's.</summary>
        private static Point Project(MapProjection projection, Coordinate location, int height, Point areaCenter)
        {
            int x;
            int y;
            projection.CoordToScreenXY_Precise(location, out x, out y);
            return new Point(x, y + areaCenter.Y - height / 2);
        }
    }
}
