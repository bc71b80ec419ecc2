/*
 * Draws wedge-shaped extensions off runway ends, each with an optional runway ID label and
 * traffic-pattern arrow, for runways kept in a static list plus the airport's highlighted runways.
 * Render checks that there is content and that the map scale is high enough, refreshes visibility
 * flags, and converts feet to pixels at the map center. For each runway it then sizes the label
 * font and passes the on-screen length to uiRender, which builds a five-point outline and draws
 * it. Because the list is static, every instance and the static UpdateRunwayVisibility share it,
 * and the add, remove, toggle and clear methods change it for all of them. Drawing reuses the
 * _points and _polyPoints arrays and the cached label font between runways.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace lorriRo.MapLayers
{
    public class ExtendedRunwayLayer : Map.VectorLayer
    {
        /// <summary>
        /// Set by each Render call: true when the content and scale test passes, false otherwise.
        /// </summary>
        public bool IsRendering;

        public ExtendedRunwayLayer()
            : base(Type.ExtendedRunways)
        { }

        public override void Render(Map map)
        {
            // Both conditions must hold: at least one runway in either list, and a scale above
            // 22222.
            if ((_extendedRunways.Count > 0 || Airport.Details.HighlightedRunways.Count > 0) && map.MapInfo.Scale > 22222)
            {
                IsRendering = true;

                // Only runways in the static list get fresh flags here; a highlighted runway that
                // is not in the list keeps the IsCurrentlyVisibleOnMap value it already had.
                UpdateRunwayVisibility(map);

                bool nonGeorefMode = AppState.Map.IsNonGeorefPlatesMode;
                // Inverts the feet per pixel measured at the map center, so 50 ft per pixel gives
                // 0.02 pixels per foot.
                double PtsPerFt = 1.0 / map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation).Feet;

                foreach (AirportRunway.DirectionalRunway dr in _extendedRunways)
                {
                    // In non-georeferenced plates mode the visibility flag is ignored and every
                    // runway is drawn.
                    if (!nonGeorefMode && !dr.IsCurrentlyVisibleOnMap) continue;
                    Render(dr, map, PtsPerFt);
                }

                // A runway that is both in the list and highlighted is drawn twice.
                foreach (AirportRunway.DirectionalRunway dr in Airport.Details.HighlightedRunways)
                {
                    if (!nonGeorefMode && !dr.IsCurrentlyVisibleOnMap) continue;
                    Render(dr, map, PtsPerFt);
                }
            }
            else
            {
                IsRendering = false;
            }
        }

        // Marks which extended runways lie within the area around the visible map
        public static void UpdateRunwayVisibility(Map map)
        {
            if (_extendedRunways.Count == 0)
                return;

            // Moves the minimum corner 8 NM along bearing 225 and the maximum corner 8 NM along
            // bearing 45, widening the area so runways starting just outside the view still count.
            Coordinate topLeft = Utilities.Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.ExtendedGeoMbr.MinCoordinate, Distance.FromNauticalMiles(8), Angle.FromDegrees(225));
            Coordinate bottomRight = Utilities.Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.ExtendedGeoMbr.MaxCoordinate, Distance.FromNauticalMiles(8), Angle.FromDegrees(45));

            GeoRectangle detectionRectangle = new GeoRectangle(topLeft, bottomRight);

            foreach (AirportRunway.DirectionalRunway dr in _extendedRunways)
            {
                // Only ExtendedRunwayStart is tested, so the wedge may reach into view while its
                // start point lies outside the rectangle.
                dr.IsCurrentlyVisibleOnMap = detectionRectangle.ContainsCoord(dr.ExtendedRunwayStart);
            }
        }


        // Drawing members
        private int _labelScale = 1;
        /// <summary>
        /// Static, so one list serves all instances; AddRunway keeps out entries that IsEqualTo
        /// already matches.
        /// </summary>
        private static List<AirportRunway.DirectionalRunway> _extendedRunways = new List<AirportRunway.DirectionalRunway>();
        /// <summary>
        /// Null when the computed size is too small for a label; uiRender draws the ID only when it
        /// is set.
        /// </summary>
        private BitmapFont _labelFont;
        /// <summary>
        /// Holds the font size computed on the last Render, compared to decide whether the font
        /// must be reloaded.
        /// </summary>
        private int _currentDiameter;

        private ThemeBrush _runwayExtensionDash = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Light));
        private ThemeBrush _shadowBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
        private ThemedPen _runwayExtension = new ThemedPen(new iColor(iColors.White, iColors.Gray_Light), 4f);
        private ThemedPen _runwayExtensionDash2 = new ThemedPen(new iColor(iColors.Red_Dim, iColors.Red_Dark), 2f);

        private iColor _diameterFrontColor = new iColor(iColors.Red_Dim, iColors.Red_Dark);
        private iColor _diameterBackColor = new iColor(iColors.White, iColors.Gray_Lighter);

        private ThemeBrush _backingBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Light));

        /// <summary>
        /// Closed outline: apex, first side tip, center tip, second side tip, apex again.
        /// </summary>
        private Point[] _points = new Point[5];
        /// <summary>
        /// Three-point scratch reused to fill each half of the wedge.
        /// </summary>
        private Point[] _polyPoints = new Point[3];

        // Traffic pattern arrow pens - Day: red backing and white front
        private ThemedPen[] _dayArrowBackPens = { MapStyleCatalog.DimRedPen3, MapStyleCatalog.DimRedPen5, MapStyleCatalog.DimRedPen5, MapStyleCatalog.DimRedPen6, MapStyleCatalog.DimRedPen6 };
        /// <summary>
        /// Indexed by minLengthIndex, which runs 0 to 4, so each of the four arrow pen arrays needs
        /// five entries.
        /// </summary>
        private ThemedPen[] _dayArrowPens = { MapStyleCatalog.WhitePen, MapStyleCatalog.WhitePen2, MapStyleCatalog.WhitePen2, MapStyleCatalog.WhitePen2, MapStyleCatalog.WhitePen2 };

        // Traffic pattern arrow pens - Night: dark red backing and gray front
        private ThemedPen[] _nightArrowBackPens = { MapStyleCatalog.DarkRedPen3, MapStyleCatalog.DarkRedPen5, MapStyleCatalog.DarkRedPen5, MapStyleCatalog.DarkRedPen6, MapStyleCatalog.DarkRedPen6 };
        private ThemedPen[] _nightArrowPens = { MapStyleCatalog.GrayPen1, MapStyleCatalog.GrayPen2, MapStyleCatalog.GrayPen2, MapStyleCatalog.GrayPen2, MapStyleCatalog.GrayPen2 };

        private void Render(AirportRunway.DirectionalRunway drwy, Map map, double PtsPerFt)
        {
            // Extended runway length on screen in pixels, rounded.
            int scaledRunway_Px = Convert.ToInt32(drwy.Runway.ExtendedRunwayLength.Feet * PtsPerFt);

            int lengthToUse = scaledRunway_Px;

            // A floor of 60 px keeps short or far-zoomed runways visible.
            if (lengthToUse < 60)
            {
                lengthToUse = 60;
            }

            // Example: with layoutScale 1, 100 px gives 12, which is big enough for a label. The
            // 60 px minimum gives 7, so there is no label.
            int newFontSize = (int)Math.Round(FontScaling.layoutScale * lengthToUse * 0.12);

            // A label is drawn only at size 12 or more; smaller sizes clear the font.
            if (newFontSize > 11)
            {
                // High-density screens allow up to 24, others 22.
                int maxSize = FontScaling.isHighDensity ? 24 : 22;

                if (newFontSize > maxSize)
                {
                    newFontSize = maxSize;
                }

                // Reloads only when no font is cached or the size changed since the last runway,
                // so runways of equal size share one load.
                if (_labelFont == null || _currentDiameter != newFontSize)
                {
                    _labelFont = BitmapFont.FontCache.Load(StringTable.Lookup(36192), newFontSize, FontStyle.Bold);

                    // Sizes from 19 up draw at label scale 3; 12 to 18 draw at 2.
                    _labelScale = newFontSize > 18 ? 3 : newFontSize > 11 ? 2 : 1;
                }
            }
            else
            {
                _labelFont = null;
            }

            _currentDiameter = newFontSize;

            uiRender(drwy, map, lengthToUse);
        }

        private void uiRender(AirportRunway.DirectionalRunway drwy, Map map, int offsetLength)
        {
            // Caps the wedge at 250 px, so the working range is 60 to 250.
            offsetLength = Math.Min(250, offsetLength);

            // Screen direction in which the wedge extends from its apex: true heading adjusted by
            // projection rotation and true north offset, plus 90 degrees.
            Angle reverseAngle = drwy.TrueAngle + map.Projection.Rotation + map.MapInfo.TrueNorthOffset + Angle.FromDegrees(90);

            double xCosA;
            double ySinA;

            Angle angleToUse = reverseAngle;

            xCosA = angleToUse.CosOf();
            ySinA = angleToUse.SinOf();

            int startPointX, startPointY;

            Coordinate startCoord = drwy.ExtendedAngleApex;

            map.Projection.CoordToScreenXY(startCoord, out startPointX, out startPointY);
            Point startPoint = new Point(startPointX, startPointY);

            _points[0] = startPoint;

            // Half-opening of the wedge in Angle base units, widened for short wedges: 60 px gives
            // 48 + 140*16/50 = 48 + 44 = 92, 150 px gives 64, and anything above 150 keeps 48.
            int angleT = 48;

            if (offsetLength <= 150)
            {
                angleT += (200 - offsetLength) * 16 / 50;
            }

            Angle sideAngle = angleToUse + Angle.FromBaseUnits(angleT);

            // First side tip sits at full length, rotated by angleT.
            _points[1].X = Convert.ToInt32(startPoint.X + offsetLength * sideAngle.CosOf());
            _points[1].Y = Convert.ToInt32(startPoint.Y + offsetLength * sideAngle.SinOf());

            // The center tip at 90% of the length puts a notch between the two side tips.
            _points[2].X = Convert.ToInt32(startPoint.X + offsetLength * 0.9 * xCosA);
            _points[2].Y = Convert.ToInt32(startPoint.Y + offsetLength * 0.9 * ySinA);

            // The second side uses angleT + 2, so the wedge is slightly wider on this side.
            sideAngle = angleToUse - Angle.FromBaseUnits(angleT + 2);

            _points[3].X = Convert.ToInt32(startPoint.X + offsetLength * sideAngle.CosOf());
            _points[3].Y = Convert.ToInt32(startPoint.Y + offsetLength * sideAngle.SinOf());

            _points[4] = startPoint;

            // While panning, only a purple center line is drawn; fills, label and arrow are
            // skipped.
            if (map.isPanningMap)
            {
                map.ImageManager.BaseImageG.DrawLine((Pen)MapStyleCatalog.PurplePen1, startPoint.X, startPoint.Y, _points[2].X, _points[2].Y);
                return;
            }

            ThemedPen brushToUse;
            // Highlighted runways use a black pen for the thin lines and red pen 3 for the wide
            // outline.
            if (!drwy.IsHighlighted)
            {
                brushToUse = _runwayExtensionDash2;
            }else
            {
                brushToUse = MapStyleCatalog.BlackPen1;
            }

            ThemedPen polygonBrshA;
            if (!drwy.IsHighlighted)
            {
                polygonBrshA = _runwayExtension;
            }else
            {
                polygonBrshA = MapStyleCatalog.RedPen3;
            }

            // The wide outline goes down first, the fills over it, then the thin outline on top,
            // so only a border of the wide pen shows.
            map.ImageManager.BaseImageG.DrawLines((Pen) polygonBrshA, _points);

            _polyPoints[0] = _points[0];
            _polyPoints[1] = _points[1];
            _polyPoints[2] = _points[2];
            // The half bounded by the first side tip gets the light fill.
            map.ImageManager.BaseImageG.FillPolygon((SolidBrush) _runwayExtensionDash, _polyPoints);

            // Swapping in the second side tip fills the other half with the shadow brush, keeping
            // apex and center tip.
            _polyPoints[1] = _points[3];
            map.ImageManager.BaseImageG.FillPolygon((SolidBrush) _shadowBrush, _polyPoints);

            map.ImageManager.BaseImageG.DrawLines((Pen) brushToUse, _points);
            map.ImageManager.BaseImageG.DrawLine((Pen) brushToUse, startPoint.X, startPoint.Y, _points[2].X, _points[2].Y);

            if (_labelFont != null)
            {
                // Render the runway ID for this end
                int x = Convert.ToInt32(startPoint.X + offsetLength * 0.4 * xCosA);
                int y = Convert.ToInt32(startPoint.Y + offsetLength * 0.4 * ySinA);

                DrawIdAtPosition(map.ImageManager.BaseImageG, map.ImageManager.BaseImage, drwy.StartingEnd.ID, x, y, _backingBrush, polygonBrshA);
            }

            // The arrow is drawn only when the traffic side is known.
            if (drwy.HasRightTraffic != Bool3.Unknown)
            {
                int xTo, yTo, xTo2, yTo2, xTo3, yTo3;

                // Arrow legs are 35% of the wedge length, at least 15 px.
                int arrowLength = Math.Max((int)(offsetLength * 0.35), 15);

                // Maps arrow length to a pen index: a 60 px wedge gives 21, and (21 - 12) / 4 = 2;
                // a 250 px wedge gives 87, which MathUtil.MinMax with 0 and 4 brings to 4.
                int minLengthIndex = MathUtil.MinMax(0, 4, (arrowLength - 12) / 4);

                var backPen = map.IsNightMode ? _nightArrowBackPens[minLengthIndex] : _dayArrowBackPens[minLengthIndex];
                var frontPen = map.IsNightMode ? _nightArrowPens[minLengthIndex] : _dayArrowPens[minLengthIndex];

                // The shaft continues outward from the center tip by the arrow length.
                xTo = Convert.ToInt32(_points[2].X + arrowLength * xCosA);
                yTo = Convert.ToInt32(_points[2].Y + arrowLength * ySinA);

                Angle arrowAngle;
                // Right traffic turns the head -90 degrees from the wedge direction, left traffic
                // +90.
                if (drwy.HasRightTraffic == Bool3.Yes)
                {
                    arrowAngle = angleToUse.AddDegrees(-90);
                }
                else
                {
                    arrowAngle = angleToUse.AddDegrees(90);
                }

                double usedOffsetXComp = 0.35 * arrowAngle.CosOf();
                double usedOffsetYComp = 0.35 * arrowAngle.SinOf();

                // The backing head leg is 4 * 0.35 = 1.4 px longer, so the back pen shows past the
                // front tip.
                xTo2 = Convert.ToInt32(xTo + (4 + arrowLength) * usedOffsetXComp);
                yTo2 = Convert.ToInt32(yTo + (4 + arrowLength) * usedOffsetYComp);

                xTo3 = Convert.ToInt32(xTo + arrowLength * usedOffsetXComp);
                yTo3 = Convert.ToInt32(yTo + arrowLength * usedOffsetYComp);

                // The arrow is drawn with the thick back pen, then redrawn with the front pen and
                // the shorter head.
                Point[] arrowPoints = new Point[] { new Point(_points[2].X, _points[2].Y), new Point(xTo, yTo), new Point(xTo2, yTo2) };
                map.ImageManager.BaseImageG.DrawLines((Pen) backPen, arrowPoints);

                arrowPoints[2] = new Point(xTo3, yTo3);
                map.ImageManager.BaseImageG.DrawLines((Pen) frontPen, arrowPoints);
            }
        }

        private void DrawIdAtPosition(Graphics graphics, Bitmap canvas, string idString, int x, int y, ThemeBrush backingBrush, ThemedPen borderPen)
        {
            // Centers the text on (x, y) by subtracting half its size, plus one more pixel on each
            // axis.
            Size idTextSize = _labelFont.MeasureLine(idString);
            int idX = x - (idTextSize.Width >> 1) - 1;
            int idY = y - (idTextSize.Height >> 1) - 1;

            // Colors come from the two diameter colors, and the size multiplier is _labelScale.
            BitmapFont.FontRenderer.DrawWithOutline(idString, _labelFont, canvas, (Color) _diameterFrontColor, (Color) _diameterBackColor, idX, idY, _labelScale, 1f);
        }

        #region Extended Runway Details Methods

        /// <summary>
        /// Removes only the first IsEqualTo match; AddRunway keeps that the only one.
        /// </summary>
        public void RemoveRunway(AirportRunway.DirectionalRunway directionalRunway)
        {
            for (int i = 0; i < _extendedRunways.Count; i++)
            {
                if (_extendedRunways[i].IsEqualTo(directionalRunway))
                {
                    _extendedRunways.RemoveAt(i);
                    return;
                }
            }
        }

        public void AddRunway(AirportRunway.DirectionalRunway directionalRunway)
        {
            if (!Contains(directionalRunway))
            {
                _extendedRunways.Add(directionalRunway);
            }
        }
        
        /// <summary>
        /// Adds the runway if no IsEqualTo match is present, otherwise removes it.
        /// </summary>
        public void ToggleRunway(AirportRunway.DirectionalRunway directionalRunway)
        {
            if (Contains(directionalRunway))
            {
                RemoveRunway(directionalRunway);
            }
            else
            {
                AddRunway(directionalRunway);
            }
        }

        public void ClearRunways(string airportCode)
        {
            // Walks backwards so RemoveAt does not shift an unchecked entry into the current
            // index.
            for (int i = _extendedRunways.Count - 1; i >= 0; i--)
            {
                if (_extendedRunways[i].Runway.AirportCode == airportCode)
                {
                    _extendedRunways.RemoveAt(i);
                }
            }
        }

        public bool Contains(AirportRunway runway, AirportRunway.RunwayDirection direction)
        {
            // BaseToReciprocal selects BaseDirection; any other value selects ReciprocalDirection.
            return Contains(direction == AirportRunway.RunwayDirection.BaseToReciprocal ? runway.BaseDirection : runway.ReciprocalDirection);
        }

        public bool Contains(AirportRunway.DirectionalRunway directionalRunway)
        {
            foreach (var dr in _extendedRunways)
            {
                if (dr.IsEqualTo(directionalRunway))
                {
                    return true;
                }
            }

            return false;
        }

        public bool Contains(string airportCode)
        {
            foreach (var dr in _extendedRunways)
            {
                if (dr.Runway.AirportCode == airportCode)
                {
                    return true;
                }
            }

            return false;
        }

        public bool Contains(string airportCode, string runwayID)
        {
            foreach (var dr in _extendedRunways)
            {
                // Matches on the directional runway's own ID, so only that end counts.
                if (dr.Runway.AirportCode == airportCode && dr.ID == runwayID)
                {
                    return true;
                }
            }

            return false;
        }

        public List<string> AirportsWithExtendedRunways()
        {
            // Collects distinct airport codes in the order each first appears in the list.
            List<string> airportCodes = new List<string>(4);

            foreach (var dr in _extendedRunways)
            {
                if (!airportCodes.Contains(dr.Runway.AirportCode))
                {
                    airportCodes.Add(dr.Runway.AirportCode);
                }
            }

            return airportCodes;
        }

        #endregion
    }
}
