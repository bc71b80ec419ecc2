/*
 * Draws ADS-B traffic onto the map once per render pass. Render copies the device's traffic
 * dictionary into a static list and swaps it in as Reports. It then derives icon size, label font
 * and a detail level from the map scale and from the aircraft count of the previous pass. Reports
 * are drawn in five passes by alert severity value, so higher values land on top. Fresh reports
 * inside the distance and altitude settings go to RenderTraffic, which dead-reckons the position
 * and draws the velocity line, symbol, callsign and altitude label. Reports with a ghost counter
 * go to RenderGhost instead. The flicker toggle, palettes, pens, Reports and
 * LastNumberOfRenderAircrafts are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static lorriRo.Utilities;

using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Data;
using lorriRo.Alerting;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// Vector layer of type Traffic. Its colors, palettes and pens are static and built once in the
    /// static constructor.
    /// </summary>
    public class TrafficLayer : Map.VectorLayer
    {
        #region Public Fields
        // Colors
        public static iColor s_SafeColor;
        /// <summary>
        /// The variants ending in 2 become the flicker brushes of the palettes built from the
        /// matching base color.
        /// </summary>
        public static iColor s_SafeColor2;
        public static iColor s_NearColor;
        public static iColor s_NearColor2;
        public static iColor s_DangerColor;
        public static iColor s_DangerColor2;
        public static iColor s_GroundedColor;
        public static iColor s_GroundedColor2;
        public static iColor s_TrackColor;
        public static iColor s_FontOutlineColor;

        /// <summary>
        /// Render picks the palette for each report: grounded first, then Danger, then Near,
        /// otherwise Safe. TrackedPalette only fills the tail triangle of tracked reports.
        /// </summary>
        public static Palette SafePalette;
        public static Palette NearPalette;
        public static Palette DangerPalette;
        public static Palette GroundedPalette;
        public static Palette TrackedPalette;
        
        /// <summary>
        /// OutlinePen and ThickOutlinePen share this color at widths 1 and 2. FaintOutlinePen
        /// outlines small symbols outside the flicker phase.
        /// </summary>
        public static iColor s_OutlinePenColor;
        public static iColor s_FaintOutlinePenColor;

        internal static ThemedPen OutlinePen;
        internal static ThemedPen FaintOutlinePen;
        internal static ThemedPen ThickOutlinePen;
        #endregion

        #region Private internal Class Declarations
        /// <summary>
        /// Brushes and pens for one alert class. Size is a per-class scale that RenderTraffic
        /// multiplies with the zoom-based icon size: with icon size 16, Safe (26) gives
        /// 16*26&gt;&gt;4 = 26 px, or 5*16*26&gt;&gt;6 = 32 px on high-density screens.
        /// </summary>
        public class Palette
        {
            /// <summary>
            /// Without a separate flicker color, the flicker brush is the normal color, so the fill
            /// does not change between flicker phases.
            /// </summary>
            public Palette(iColor normal, int size, bool emphasized, iColor fontOutlineColor, iColor arrowOutline) : this(normal, size, emphasized, fontOutlineColor, arrowOutline, normal) { }
            public Palette(iColor normal, int size, bool emphasized, iColor fontOutlineColor, iColor arrowOutline, iColor flickerColor) : this(normal, size, emphasized, fontOutlineColor, arrowOutline, flickerColor, 3) { }
            /// <summary>
            /// Brushes come from GetOrCreateFromIColor, while each palette makes its own pens. The
            /// arrow outline pen is always width 5, and the sting pen defaults to width 3.
            /// </summary>
            public Palette(iColor normal, int size, bool emphasized, iColor fontOutlineColor, iColor arrowOutline, iColor flickerColor, int stingWidth)
            {
                FillBrush = ThemeBrush.GetOrCreateFromIColor(normal);
                Size = size;
                Emphasized = emphasized;
                StingPen = new ThemedPen(normal, stingWidth);
                ArrowOutlinePen = new ThemedPen(arrowOutline, 5);
                FlickerBrush = ThemeBrush.GetOrCreateFromIColor(flickerColor);
                this.FontOutlineColor = fontOutlineColor;
            }
            internal ThemeBrush FillBrush;
            internal ThemeBrush FlickerBrush;
            internal ThemedPen StingPen;
            internal ThemedPen ArrowOutlinePen;
            /// <summary>
            /// Depending on scale and alert state, RenderTraffic uses this either as the outline or
            /// as the fill of label text.
            /// </summary>
            public iColor FontOutlineColor;
            public int Size;
            public bool Emphasized;
        }
        #endregion

        /// <summary>
        /// The device's Traffic dictionary is copied at the start of every Render.
        /// </summary>
        public TrafficLayer(AdsbDevice adsbDevice) : base(Map.VectorLayer.Type.Traffic)
        {
            _adsbDevice = adsbDevice;
        }

        #region Memebers
        private readonly AdsbDevice _adsbDevice;
        /// <summary>
        /// Widths 1 and 2, drawn over the colored velocity line and used to edge the vertical-speed
        /// arrow.
        /// </summary>
        private ThemedPen _oldOutline = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Lighter), 1);
        private ThemedPen _oldOutline2 = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Lighter), 2);
        /// <summary>
        /// Ring drawn around ghost reports.
        /// </summary>
        private ThemedPen _listerningCone = new ThemedPen((iColor)iColors.White, 2);
        /// <summary>
        /// Scratch buffers reused on every call to avoid allocation. Their contents are only valid
        /// until the next call overwrites them.
        /// </summary>
        private Point[] s_reuse_symbolOutline = new Point[4];
        private Point[] s_reuse_tailTriangle = new Point[3];
        private Point[] s_reuse_velocityTriForAltText = new Point[3];
        /// <summary>
        /// Flicker phase, flipped at most once per 700 ms and shared by all reports drawn in a
        /// pass.
        /// </summary>
        private static bool s_flickering = false;
        private static Time s_timeToNextFlicker = Time.Zero;
        /// <summary>
        /// Replaced by reference on every Render. A list obtained earlier becomes the working
        /// buffer and is cleared on the following pass.
        /// </summary>
        public static List<TrafficReport> Reports = new List<TrafficReport>();
        private static List<TrafficReport> s_workingReports = new List<TrafficReport>();
        /// <summary>
        /// Altitude.Null unless relative altitudes are enabled and own altitude is valid. While it
        /// is Null, labels show absolute feet.
        /// </summary>
        private static Altitude s_reportAltitudeReference = Altitude.Null;
        /// <summary>
        /// Count of symbols drawn in the last pass. Render uses it on the next pass to enlarge
        /// icons when few aircraft are shown.
        /// </summary>
        public static int LastNumberOfRenderAircrafts = 0;

        private BitmapFont _smallFont;
        /// <summary>
        /// Own AGL in feet shifted right by 11, with a minimum of 2. It is compared against
        /// relative altitude in hundreds of feet; for example, AGL 10,000 ft gives 4.
        /// </summary>
        private int s_sometimesShowVelocityTrigger = 0;

        #region Member Functions
        /// <summary>
        /// Before anything is drawn, Render returns early if traffic is hidden, a plate without
        /// georeference data is shown, there are no reports, or scale exceeds GLOBAL_RANGE. The
        /// flicker toggle and alert update run before those checks.
        /// </summary>
        public override void Render(Map map)
        {
            if (!AppState.AppSettings.ShowTrafficOnMap) return;
            if (Time.ApplicationTime > s_timeToNextFlicker)
            {
                s_timeToNextFlicker = Time.ApplicationTime + Time.FromMilliseconds(700);
                s_flickering = !s_flickering;
            }

            TrafficAlert.Updater.UpdateIfNeeded();

            // No traffic is drawn over a plate shown in non-georeferenced mode that lacks
            // georeference info.
            Charts.GeorefPlateLayer activeLayer = Charts.Controller.ActiveLayer;
            if (AviationMap.Instance.IsNonGeorefPlatesMode && activeLayer != null && activeLayer.CurrentChart != null && !activeLayer.CurrentChart.HasGeorefInfo)
                return;

            try
            {
                // Fill the spare list and then swap references, so Reports changes in one
                // assignment. If copying throws, no swap happens and Reports keeps the previous
                // pass's contents.
                s_workingReports.Clear();
                s_workingReports.AddRange(_adsbDevice.Traffic.Values);
                List<TrafficReport> swap = Reports;
                Reports = s_workingReports;
                s_workingReports = swap;
            }
            catch (Exception e)
            {
                Log.Warn("Error copying traffic data", _adsbDevice.Traffic.Count, e);
            }

            if (Reports.Count <= 0) return;
            if (AppState.AppSettings.TrafficRelativeAltitudesShown && AppState.AircraftStatus.Altitude.IsValid) s_reportAltitudeReference = AppState.AircraftStatus.Altitude;
            else s_reportAltitudeReference = Altitude.Null;

            const int GLOBAL_RANGE = 12000000;
            // Icon growth depends on last pass's count. With a reference altitude on a non-compact
            // layout the limit is 30: a count of 15 or fewer adds 6, 16 to 30 adds 5, and
            // otherwise 2 is added. Without a reference the limits are 20 and 10, and the fallback
            // is 0.
            int maxSizeInc = (s_reportAltitudeReference.IsValid) ? 2 : 0;
            int minLevelForMaxSize = (s_reportAltitudeReference.IsValid) ? ((Constants.IsCompactLayout) ? 20 : 30) : ((Constants.IsCompactLayout) ? 15 : 20);
            if (LastNumberOfRenderAircrafts <= minLevelForMaxSize) maxSizeInc = (LastNumberOfRenderAircrafts <= (minLevelForMaxSize>>1)) ? 6 : 5;
            if (map.MapInfo.Scale > GLOBAL_RANGE) return;
            // Scale 120,000 gives (1000)^0.4 ≈ 15.8, which truncates to 15. Adding maxSizeInc and
            // clamping keeps the result between 12 and 22.
            int iconSize = MathUtil.Clamp(maxSizeInc + (int)Math.Pow(120000000.0 / map.MapInfo.Scale, 0.4), 12, 22);
            // Scale 15,000 gives (10^7)^0.2 ≈ 25.1, which rounds to 25. Scale 1,500,000 gives 10,
            // which is clamped up to 12.
            int velocityTriLength = MathUtil.Clamp((int)Math.Round(Math.Pow(150000000000.0 / map.MapInfo.Scale, 0.2)), 12, 28);
            // Detail level from 0 to 3, and always 0 while panning. Level 1 needs icon size 13 or
            // more. Level 2 needs 21 or more, or 20 when at most 3 (compact) or 5 aircraft were
            // drawn. Level 3 also needs velocityTriLength of 25 or more.
            int toadd = 0;
            if (!map.isPanningMap)
            {
                if (iconSize >= 13)
                {
                    toadd++;
                    if (iconSize >= 21)
                    {
                        toadd++;
                        if (velocityTriLength >= 25) toadd++;
                    }
                    else if (iconSize >= 20 && LastNumberOfRenderAircrafts <= ((Constants.IsCompactLayout)?3:5)) toadd++;
                }
            }
            
            // Reports decoded more than 60 seconds ago are marked stale and skipped.
            Time maxLifetimeMark = Time.ApplicationTime - Time.FromSeconds(60);
            // Scales velocityTriLength by 20/16 (22/16 on high density); 16 becomes 20.
            // RenderTraffic sizes the vertical-speed arrow from this value.
            int arrowLength = ((FontScaling.isHighDensity)?22:20) * velocityTriLength >> 4;

            int minSafeFontSize = ((FontScaling.isHighDensity)?18:14);
            int maxSafeFontSize = ((FontScaling.isHighDensity)?22:18);
            int minSafeFontSizeShrink = ((FontScaling.isHighDensity)?14:13);
            // Example: 14*16>>4 = 14, within 13..18. At 28 the result is 24, which is clamped to
            // 18.
            int altFontSize = MathUtil.Clamp((minSafeFontSize * velocityTriLength) >> 4, minSafeFontSizeShrink, maxSafeFontSize);

            // The cached font is reloaded only when the computed size changes.
            if (_smallFont == null || _smallFont.Size != altFontSize) _smallFont = BitmapFont.FontCache.Load("Arial", altFontSize, FontStyle.Bold);

            int num_craft = 0;
            VisibilityRange distanceThresh = AppState.AppSettings.TrafficMapDistanceThreshold;
            VisibilityRange altThresh = AppState.AppSettings.TrafficMapAltitudeThreshold;
            s_sometimesShowVelocityTrigger = AppState.AircraftStatus.AGL.Feet >> 11;
            if (s_sometimesShowVelocityTrigger < 2) s_sometimesShowVelocityTrigger = 2;
            
            // Velocity lines are suppressed at zoom 10 or below over a diagram, realview or plate.
            // When a chart layer is active, this only applies if the chart covers more than 75% of
            // the screen.
            bool seriousLowZoom = map.MapInfo.ZoomLevel <= 10 && (AviationMap.Instance.IsDiagramOrRealviewShowing || AviationMap.Instance.IsNonGeorefPlatesMode);
            if (seriousLowZoom && Charts.Controller.ActiveLayer != null) seriousLowZoom = Charts.Controller.ActiveLayer.ScreenCoverageRatio > 0.75f;
            // One pass per severity value 0 to 4, so later values are painted over earlier ones. A
            // report whose severity value is outside that range matches no pass.
            for (int i = 0; i <= 4; i++)
            {
                AlertSeverity alertSeverity =  (AlertSeverity)(byte)i;
                foreach (TrafficReport trafficReport in Reports)
                {
                    if (trafficReport!=null && trafficReport.AlertSeverity == alertSeverity)
                    {
                        // IsStale is stored on the report itself.
                        trafficReport.IsStale = trafficReport.DecodedTime < maxLifetimeMark;
                        if (!trafficReport.IsStale)
                        {
                            // Ghost reports skip range classification and filtering and are not
                            // counted.
                            if (trafficReport.GhostDetectCounter > 0)
                            {
                                RenderGhost(map, trafficReport);
                                continue;
                            }
                            
                            // ClassifyRange fills RangeAltitude and RangeDistance for the
                            // threshold checks below. Tracked reports are never filtered by
                            // altitude.
                            trafficReport.ClassifyRange();
                            trafficReport.IsAltitudeOutOfRange = (!trafficReport.IsBeingTracked && trafficReport.RangeAltitude < altThresh);
                            if (trafficReport.RangeDistance >= distanceThresh)
                            {
                                if (!trafficReport.IsAltitudeOutOfRange)
                                {
                                    trafficReport.IsFlashOn = s_flickering;
                                    Palette palette = SafePalette;
                                    if (trafficReport.IsOnGround) palette = GroundedPalette;
                                    else if (trafficReport.AlertState == TrafficReport.AlertStateEnum.Danger) palette = DangerPalette;
                                    else if (trafficReport.AlertState == TrafficReport.AlertStateEnum.Near) palette = NearPalette;
                                    bool isPanning = map.isPanningMap;

                                    // Only reports that RenderTraffic actually drew are counted.
                                    if (RenderTraffic(map, trafficReport, palette, iconSize, toadd, isPanning, _smallFont, arrowLength, trafficReport.IsFlashOn, seriousLowZoom)) ++num_craft;
                                }
                            }
                        }
                    }
                }
            }
            // The count is stored for the next pass's icon sizing.
            LastNumberOfRenderAircrafts = num_craft;
            OnLayerChanged(this);
        }

        /// <summary>
        /// Flips the report's own IsFlashOn on each call, independently of the shared flicker.
        /// Nothing is drawn while panning.
        /// </summary>
        private void RenderGhost(Map map, TrafficReport t)
        {
            bool flash = !t.IsFlashOn;
            t.IsFlashOn = flash;

            if (map.isPanningMap)
                return;

            int lastRenderedOnScreenX, lastRenderedOnScreenY;
            map.Projection.CoordToScreenXY(t.Location, out lastRenderedOnScreenX, out lastRenderedOnScreenY);

            // The ring goes to the base image and the filled dot goes to mapGraphics, both 10 px
            // across and offset 4 px up and left.
            map.ImageManager.BaseImageG.DrawEllipse(_listerningCone, lastRenderedOnScreenX - 4, lastRenderedOnScreenY - 4, 10, 10);
            map.mapGraphics.FillEllipse(SafePalette.FillBrush, lastRenderedOnScreenX - 4, lastRenderedOnScreenY - 4, 10, 10);
        }

        private static Point OrientByAngle(Point point, Angle angle)
        {
            return OrientByAngle(point, new Point(0, 0), angle);
        }
        
        /// <param name="center"> center of rotation</param>
        private static Point OrientByAngle(Point point, Point center, Angle angle)
        {
            Point rotated = new Point();
            point.X -= center.X;
            point.Y -= center.Y;
            rotated.X = (int)(point.X * angle.CosOf() - point.Y * angle.SinOf());
            rotated.Y = (int)(angle.SinOf() * point.X + angle.CosOf() * point.Y);
            rotated.X += center.X;
            rotated.Y += center.Y;
            return rotated;
        }
        /// <summary>
        /// Translates a point by (x, y).
        /// </summary>
        private static Point Offset(Point point, int x, int y)
        {
            Point result = new Point();
            result.X = point.X + x;
            result.Y = point.Y + y;
            return result;
        }

        /// <summary>
        /// Builds the symbol outline and two label anchors. alt sits just below the symbol and vel
        /// just above it. A stationary report gets an unrotated diamond with half-diagonal 0.3*size
        /// (6 px at size 20), returned in the shared buffer. A moving report gets a freshly
        /// allocated, rotated arrowhead.
        /// </summary>
        private Point[] DrawableFromTraffic(bool isStationary, Point c, Angle angle, int symbolSize, out Point alt, out Point vel)
        {
            if (isStationary)
            {
                s_reuse_symbolOutline[0] = new Point(c.X, c.Y + (int)(0.3f * symbolSize));
                s_reuse_symbolOutline[1] = new Point(c.X + (int)(-0.3f * symbolSize), c.Y);
                s_reuse_symbolOutline[2] = new Point(c.X, c.Y + (int)(-0.3f * symbolSize));
                s_reuse_symbolOutline[3] = new Point(c.X + (int)(0.3f * symbolSize), c.Y);
                alt = new Point(c.X, c.Y + 1 + (int)(0.3f * symbolSize));
                vel = new Point(c.X, c.Y - 1 - (int)(0.3f * symbolSize));
                return s_reuse_symbolOutline;
            }

            // Tip at the origin, so the report position is the nose. The body runs toward +Y: at
            // size 20 the points are (0,0), (-6,20), (0,17) and (6,20). At angle 0 the nose points
            // up.
            s_reuse_symbolOutline[0] = new Point(0, 0);
            s_reuse_symbolOutline[1] = new Point((int)(-0.33f * symbolSize), (int)(1.00f * symbolSize));
            s_reuse_symbolOutline[2] = new Point(0, (int)(0.85f * symbolSize));
            s_reuse_symbolOutline[3] = new Point((int)(0.33f * symbolSize), (int)(1.00f * symbolSize));

            Point[] retVal = s_reuse_symbolOutline.Select(x => Offset(OrientByAngle(x, angle), c.X, c.Y)).ToArray();
            // After rotation, the bounding box centers both anchors horizontally and places them
            // one pixel outside the top and bottom edges.
            int xMin = int.MaxValue;
            int xMax = int.MinValue;
            int yMax = int.MinValue;
            int yMin = int.MaxValue;

            for (int i = 0; i < retVal.Length; i++)
            {
                Point p = retVal[i];
                if (p.X < xMin) xMin = p.X;
                if (p.X > xMax) xMax = p.X;
                if (p.Y > yMax) yMax = p.Y;
                if (p.Y < yMin) yMin = p.Y;
            }

            int altX = (xMin + xMax) >> 1;
            alt = new Point(altX, yMax + 1);
            vel = new Point(altX, yMin - 1);
            return retVal;
        }

        /// <summary>
        /// Small triangle inside the arrowhead body at 0.57 to 0.86 of its length, rotated and
        /// offset the same way. At size 20 the points are (0,17), (-3,11) and (3,11).
        /// </summary>
        private Point[] DrawableFromWater(Point c, Angle angle, int symbolSize)
        {
            s_reuse_tailTriangle[0] = new Point(0, (int)(0.86f * symbolSize));
            s_reuse_tailTriangle[1] = new Point((int)(-0.18f * symbolSize), (int)(0.57f * symbolSize));
            s_reuse_tailTriangle[2] = new Point((int)(0.18f * symbolSize), (int)(0.57f * symbolSize));
            
            return s_reuse_tailTriangle.Select(x => Offset(OrientByAngle(x, angle), c.X, c.Y)).ToArray();
        }

        /// <summary>
        /// Returns true when the report was drawn and counted. It returns false when the location
        /// is outside the full bounding area or the extended map area. tag is the detail level
        /// computed in Render.
        /// </summary>
        private bool RenderTraffic(Map map, TrafficReport t, Palette palette, int symbolSize, int tag, bool isPanning, BitmapFont gfont, int velTriLength, bool flickerOn, bool seriousLowZoom)
        {
            bool showRings = t == TrafficReport.SelectedReport;

            // Tracked or selected reports are enlarged by 5/4; for example, 26 becomes 32.
            int drawSize = (FontScaling.isHighDensity) ? (5 * symbolSize * palette.Size >> 6) : (symbolSize * palette.Size >> 4);
            if (t.IsBeingTracked | showRings) drawSize = drawSize * 5 >> 2;

            if (showRings)
            {
                TrafficReport.LastRenderedMapCoordinate = map.MapInfo.CenterLocation;
                TrafficReport.LastRenderedMapScale = map.MapInfo.Scale;
            }

            Time deltaTime = Time.ApplicationTime - t.DecodedTime;
            // On this return, LastRenderedScreenPosition is left unchanged.
            if (!GeoRectangle.FullBoundingArea.ContainsCoord(t.Location)) return false;

            Coordinate priorLocation = t.ReportedLocation;
            // Screen point of the last reported position, taken before dead reckoning overwrites
            // Location. The velocity line starts here.
            Point reportedPoint = Map.Drawing.CoordToScreenPoint_Precise(priorLocation, map.Projection);
            // Past 3000 ms, the position is projected along Heading by knots times hours: 120 kt
            // over 6 s gives 0.2 NM. Altitude is projected only at 200 fpm or more: 1000 fpm over
            // 0.1 min gives 100 ft.
            if (deltaTime.Milliseconds > 3000)
            {
                Distance distanceMoved = Distance.FromNauticalMiles(t.HorizontalVelocityKnots * deltaTime.ToHours());
                t.Location = Utilities.Geo.FindCoordinateAtDistanceAndBearing(priorLocation, distanceMoved, t.Heading);
                if (t.Altitude.IsValid && t.IsVerticalVelocityAvailable && Math.Abs(t.VerticalVelocityFeetPerMinute.FPM) >= 200)
                {
                    Altitude altDiff = Altitude.FromFeet((int)(t.VerticalVelocityFeetPerMinute.FPM * deltaTime.ToMinutes()));
                    t.SetProjectedAltitude(altDiff);
                }
            }
            Point c = Map.Drawing.CoordToScreenPoint(t.Location, map.Projection);
            if (!map.MapInfo.ExtendedGeoMbr.ContainsCoord(t.Location))
            {
                // Off-screen marker position, and the selected report is flagged as not visible.
                t.LastRenderedScreenPosition = new Point(-999, -999);
                if (showRings) TrafficReport.IsSelectedReportOnScreen = false;
                return false;
            }
            // The velocity line runs from the reported point to one minute ahead (knots/60 NM). It
            // is skipped while panning, at detail 0, in seriousLowZoom, or for stationary reports.
            // The colored sting shows only in the flicker-on phase, and the outline drawn over it
            // is width 2 above detail 1.
            if (!isPanning && tag > 0)
            {
                if (!seriousLowZoom)
                {
                    if (!t.IsStationary)
                    {
                        Point velocityVector =
                            Map.Drawing.CoordToScreenPoint(Utilities.Geo.FindCoordinateAtDistanceAndBearing(priorLocation,
                                Distance.FromNauticalMiles(t.HorizontalVelocityKnots / 60f),
                                t.Heading), map.Projection);
                        if (tag > 1)
                        {
                            if (flickerOn) map.ImageManager.BaseImageG.DrawLine(palette.StingPen, reportedPoint.X, reportedPoint.Y, velocityVector.X, velocityVector.Y);
                            map.ImageManager.BaseImageG.DrawLine(_oldOutline2, reportedPoint.X, reportedPoint.Y, velocityVector.X, velocityVector.Y);
                        }
                        else
                        {
                            if (flickerOn) map.ImageManager.BaseImageG.DrawLine(palette.StingPen, reportedPoint.X, reportedPoint.Y, velocityVector.X, velocityVector.Y);
                            map.ImageManager.BaseImageG.DrawLine(_oldOutline, reportedPoint.X, reportedPoint.Y, velocityVector.X, velocityVector.Y);
                        }
                    }
                }
            }

            // Adding map rotation keeps the symbol aligned with the rotated map.
            Angle angle = t.Heading + map.Projection.Rotation;
            Point altTextCoord;
            Point velTriCoord;
            Point[] renderable = DrawableFromTraffic(t.IsStationary, c, angle, drawSize, out altTextCoord, out velTriCoord);
            
            Point[] groundHash = t.IsBeingTracked ? DrawableFromWater(c, angle, drawSize) : null;
            ThemeBrush palColor = (flickerOn) ? palette.FlickerBrush : palette.FillBrush;
            
            // Copies as many outline points as SelectedReportOutline holds.
            if (showRings)
            {
                TrafficReport.IsSelectedReportOnScreen = true;
                Array.Copy(renderable, TrafficReport.SelectedReportOutline, TrafficReport.SelectedReportOutline.Length);
            }
            Rectangle r = MathUtil.FindBoundingRectangle(renderable);
            // The center of the bounding box, not the nose point c, is stored for moving symbols.
            t.LastRenderedScreenPosition = new Point(r.X + (r.Width >> 1), r.Y + (r.Height >> 1));

            // Fast path while panning: outline only, plus a small dot at the position when icon
            // size is 22 and zoom is below 12.
            if (isPanning)
            {
                map.ImageManager.BaseImageG.DrawPolygon(OutlinePen, renderable);

                if (symbolSize >= 22 && map.MapInfo.ZoomLevel < 12)
                {
                    Rectangle smallDot = new Rectangle(c.X - 3, c.Y - 3, 5, 5);
                    map.ImageManager.BaseImageG.FillEllipse(palette.FillBrush, smallDot);
                    ThemedPen stinger = (AppState.IsNightMode) ? MapStyleCatalog.DarkerGrayPen1 : MapStyleCatalog.BlackPen1;
                    map.ImageManager.BaseImageG.DrawEllipse(stinger, smallDot);
                }

                return true;
            }


            if (tag > 0)
            {
                Altitude relAltForDisplay = t.Altitude;
                string labelBuilder = t.CallSign;

                // The altitude label needs an airborne report with a valid, non-negative altitude.
                bool showRelAlt = !t.IsOnGround && t.IsAltitudeValid && relAltForDisplay.IsValid && relAltForDisplay.Feet >= 0;
                // Airborne callsigns appear from detail 2, grounded callsigns only at detail 3.
                int textPriorityLevel = (t.IsOnGround) ? 3 : 2;

                int realAlt = (FontScaling.isHighDensity) ? 112000 : 84000;
                // Below the scale limit, and for non-Danger reports, text is filled with the
                // palette color and outlined in FontOutlineColor. Otherwise the two colors swap.
                // The outline argument is 3 instead of 2 in that case or outside Vector mode.
                bool useOutline = map.MapInfo.ScaleEquiv < realAlt && t.AlertState != TrafficReport.AlertStateEnum.Danger;
                int outlineTags = (useOutline || AviationMap.Instance.MapModeType != AviationMap.ModeType.Vector) ? 3 : 2;
                Color cloutColor = (useOutline) ? palette.FontOutlineColor.CurrentColor : palColor.ActiveColor;
                Color ccolor = (useOutline) ? palColor.ActiveColor : palette.FontOutlineColor.CurrentColor;

                if (tag >= textPriorityLevel)
                {
                    if (!string.IsNullOrEmpty(labelBuilder))
                    {
                        Size callsignSize = gfont.MeasureLine(labelBuilder);
                        // Centers the callsign horizontally above the symbol, one line height up
                        // from the vel anchor.
                        velTriCoord.X -= callsignSize.Width >> 1;
                        velTriCoord.Y -= callsignSize.Height;
                        BitmapFont.FontRenderer.DrawWithOutline(labelBuilder, gfont, map.ImageManager.BaseImage, cloutColor, ccolor, velTriCoord.X, velTriCoord.Y, outlineTags, 1f);
                    }
                }
                if (showRelAlt)
                {
                    if (s_reportAltitudeReference.IsValid)
                    {
                        // Difference in hundreds of feet, biased by 25 before rounding. Target
                        // 5,480 ft against own 4,000 ft gives 15.05, so "+15". A 40 ft difference
                        // below gives -0.15, which rounds to 0 and shows as "+0".
                        int relAlt = (int) Math.Round((25 + relAltForDisplay.Feet - s_reportAltitudeReference.Feet)*.01);

                        labelBuilder = ((Math.Sign(relAlt) >= 0)?"+":"") + relAlt;
                        // For Near or worse, a difference within the AGL-based trigger is replaced
                        // by "UNK"; at AGL under 6,144 ft the trigger is 2.
                        if (t.AlertState >= TrafficReport.AlertStateEnum.Near && Math.Abs(relAlt) <= s_sometimesShowVelocityTrigger)
                        {
                            labelBuilder = "UNK";
                        }
                    }
                    else
                    {
                        // Absolute altitude with the current culture's group separator, such as
                        // "4,500 ft".
                        labelBuilder = relAltForDisplay.Feet.ToString(@"#,##0") + " ft";
                    }
                    Size labelSize = gfont.MeasureLine(labelBuilder);
                    altTextCoord.X -= labelSize.Width >> 1;
                    VerticalSpeed velocity = t.VerticalVelocityFeetPerMinute;
                    // The vertical-speed arrow sits right of the label. A climb moves the label 6
                    // px down. With arrow length 20, offset is 5 and stretch is 8: P1 and P3 flank
                    // the shaft at mid-label height, P2 is the tip above or below, and P4 is the
                    // shaft's other end.
                    if (velocity.IsValid && Math.Abs(velocity.FPM) >= 150)
                    {
                        bool upVelocity = velocity.FPM > 0;
                        if (upVelocity)
                            altTextCoord.Y += 6;
                        int offset = (4*velTriLength >> 4);
                        int stretch = (7*velTriLength >> 4);
                        int size2Thumb = altTextCoord.X + 3 + offset + labelSize.Width;
                        int y1Thumb = altTextCoord.Y + (labelSize.Height >> 1);
                        int y2Thumb = (upVelocity) ? y1Thumb - stretch : y1Thumb + stretch;
                        int y3Thumb = (upVelocity) ? y1Thumb + stretch : y1Thumb - stretch;

                        Point velP1 = new Point(size2Thumb - offset, y1Thumb);
                        Point velP2 = new Point(size2Thumb, y2Thumb);
                        Point velP3 = new Point(size2Thumb + offset, y1Thumb);
                        Point velP4 = new Point(size2Thumb, y3Thumb);

                        // In the flash-on phase the arrow is drawn as open strokes: first the wide
                        // palette pen, then the width-2 outline over it. Otherwise it gets a
                        // stroked shaft and a filled head P3-P2-P1 edged by ThickOutlinePen.
                        if (t.IsFlashOn)
                        {
                            foreach (ThemedPen shadowStyle in new[] { palette.ArrowOutlinePen, _oldOutline2 })
                            {
                                map.ImageManager.BaseImageG.DrawLine(shadowStyle, velP4.X, velP4.Y, velP2.X, velP2.Y);
                                map.ImageManager.BaseImageG.DrawLine(shadowStyle, velP1.X, velP1.Y, velP2.X, velP2.Y);
                                map.ImageManager.BaseImageG.DrawLine(shadowStyle, velP3.X, velP3.Y, velP2.X, velP2.Y);
                            }
                        }
                        else
                        {
                            s_reuse_velocityTriForAltText[0] = velP3;
                            s_reuse_velocityTriForAltText[1] = velP2;
                            s_reuse_velocityTriForAltText[2] = velP1;
                            map.ImageManager.BaseImageG.DrawLine(palette.ArrowOutlinePen, velP4.X, velP4.Y, velP2.X, velP2.Y);
                            map.ImageManager.BaseImageG.DrawLine(_oldOutline2, velP4.X, velP4.Y, velP2.X, velP2.Y);
                            ThemeBrush _triFillColor = (flickerOn) ? palette.FlickerBrush : palette.FillBrush;
                            map.ImageManager.BaseImageG.FillPolygon(_triFillColor, s_reuse_velocityTriForAltText);
                            map.ImageManager.BaseImageG.DrawPolygon(ThickOutlinePen, s_reuse_velocityTriForAltText);
                        }
                    }
                    // The label is drawn after the arrow, so the text covers any overlap.
                    BitmapFont.FontRenderer.DrawWithOutline(labelBuilder, gfont, map.ImageManager.BaseImage, cloutColor, ccolor, altTextCoord.X, altTextCoord.Y, outlineTags, 1f);
                }
            }
            if (!isPanning)
            {
                map.ImageManager.BaseImageG.FillPolygon(palColor, renderable);
            }
            // The tracked tail triangle is filled after the body and outlined only in the report's
            // flash phase.
            if (groundHash != null)
            {
                map.ImageManager.BaseImageG.FillPolygon(TrackedPalette.FillBrush, groundHash);
                if (t.IsFlashOn)
                    map.ImageManager.BaseImageG.DrawPolygon(ThickOutlinePen, groundHash);
            }
            // Larger symbols switch between thick and normal outlines with the flicker phase.
            // Smaller ones switch between normal and faint.
            ThemedPen dimmer;
            if (symbolSize >= 10)
                dimmer = (flickerOn) ? ThickOutlinePen : OutlinePen;
            else
                dimmer = (flickerOn) ? OutlinePen : FaintOutlinePen;

            // The outline is drawn last, over the body and tail fills.
            map.ImageManager.BaseImageG.DrawPolygon(dimmer, renderable);
            return true;
        }
        #endregion
        #endregion

        /// <summary>
        /// Builds the colors, palettes and pens once for all instances. Danger has the largest
        /// palette size (38), sting width 5 and a White font outline. Tracked has size 12 and
        /// reuses its normal color for flicker.
        /// </summary>
        static TrafficLayer()
        {
            #region Colors
            s_SafeColor = new iColor(System.Drawing.Color.FromArgb(1, 247, 222), System.Drawing.Color.FromArgb(1, 142, 132));
            s_SafeColor2 = new iColor(System.Drawing.Color.FromArgb(0, 222, 196), System.Drawing.Color.FromArgb(0, 127, 120));
            s_NearColor = new iColor(System.Drawing.Color.FromArgb(255, 220, 50), System.Drawing.Color.FromArgb(172, 172, 30));
            s_NearColor2 = new iColor(System.Drawing.Color.FromArgb(230, 200, 40), System.Drawing.Color.FromArgb(160, 130, 0));
            s_DangerColor = new iColor(System.Drawing.Color.FromArgb(255, 0, 0), System.Drawing.Color.FromArgb(180, 0, 0));
            s_DangerColor2 = new iColor(System.Drawing.Color.FromArgb(225, 0, 0), System.Drawing.Color.FromArgb(160, 0, 0));
            s_GroundedColor = new iColor(System.Drawing.Color.FromArgb(255, 232, 202), System.Drawing.Color.FromArgb(142, 128, 110));
            s_GroundedColor2 = new iColor(System.Drawing.Color.FromArgb(225, 212, 184), System.Drawing.Color.FromArgb(122, 110, 94));
            s_TrackColor = new iColor(System.Drawing.Color.FromArgb(0, 192, 0), System.Drawing.Color.FromArgb(0, 142, 0));
            s_FontOutlineColor = new iColor(iColors.Black, iColors.Gray_Darker);

            SafePalette         = new Palette(s_SafeColor, 26, false, s_FontOutlineColor, s_SafeColor, s_SafeColor2);
            NearPalette         = new Palette(s_NearColor, 30, true, s_FontOutlineColor, s_NearColor, s_NearColor2);
            DangerPalette       = new Palette(s_DangerColor, 38, true, new iColor(iColors.White, iColors.Gray_Lighter), new iColor(iColors.White, iColors.Gray_Lighter), s_DangerColor2, 5);
            GroundedPalette     = new Palette(s_GroundedColor, 22, false, s_FontOutlineColor, s_GroundedColor, s_GroundedColor2);
            TrackedPalette      = new Palette(s_TrackColor, 12, false, s_FontOutlineColor, s_TrackColor);

            s_OutlinePenColor     = new iColor(iColors.Black, iColors.Gray_Light);
            s_FaintOutlinePenColor = new iColor(iColors.Gray, iColors.Gray_Dark);
            #endregion

            OutlinePen = new ThemedPen(s_OutlinePenColor, 1);
            FaintOutlinePen = new ThemedPen(s_FaintOutlinePenColor, 1);
            ThickOutlinePen = new ThemedPen(s_OutlinePenColor, 2);
        }
    }
}
