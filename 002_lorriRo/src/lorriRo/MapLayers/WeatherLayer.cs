/*
 * Draws weather stations as flight-condition dots or rings and wind barbs onto the map's base
 * image. Render wraps RenderWeather, which uses zoom, panning, ambient brightness and forecast
 * mode to decide whether and how to draw. When needed it re-queries the controller for METAR and
 * TAF stubs inside a padded area around the viewport. It then draws TAF marks, METAR marks and
 * wind barbs in that order. The METAR DrawCircles overload stores each drawn stub's screen point
 * in tempPoint, and DrawWindBarbs and DrawWindLines read that point later, so the barbs follow the
 * positions from the last circle pass.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using Drawing=System.Drawing;
using System;
using static lorriRo.Utilities;
using static lorriRo.Charts;
using lorriRo.Adsb;

namespace lorriRo.MapLayers
{
    public class WeatherLayer : Map.VectorLayer
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed layer;
        /// InvalidateTafs reaches the TAF list through it.
        /// </summary>
        public static WeatherLayer Instance;
        /// <summary>
        /// True when any of the three conditions holds: the weather view is focused, the setting is
        /// on, or a manual forecast time is chosen.
        /// </summary>
        public static bool IsShownOnMap => IsWeatherFocused || AppState.AppSettings.ShowWeatherOnMap || Weather.IsManualForecastTime;
        public static bool IsWeatherFocused;
        public bool DrawFlightConditions = true;
        public bool DrawWindFlag = true;
        readonly AdsbDevice adsb;
        Weather.Controller controller;
        ImageUtility.PixelImage circle4;
        ImageUtility.PixelImage circle6;
        ImageUtility.PixelImage circle8;
        ImageUtility.PixelImage circle14;
        /// <summary>
        /// Stays null until the first query; a null list forces a query even while the map is
        /// panning.
        /// </summary>
        List<Weather.Metar.Stub> metarStubs;
        List<Weather.Taf.Stub> tafStubs;
        /// <summary>
        /// Recomputed every frame: it starts from the panning flag and is forced true when the zoom
        /// is 25 or more. Both DrawCircles overloads read it.
        /// </summary>
        bool drawSimpleCircles;
        /// <summary>
        /// Used only by the fast path of the METAR DrawCircles, which stamps this image at every
        /// collected point.
        /// </summary>
        ImageUtility.PixelImage blitDotImage;
        /// <summary>
        /// The viewport grown by one sixteenth of its span on each side, so small pans stay inside
        /// it and trigger no new query.
        /// </summary>
        GeoRectangle queryArea;
        int queryScale;
        /// <summary>
        /// Reused buffer for the fast path; it is cleared at the start of each METAR DrawCircles
        /// call.
        /// </summary>
        List<Drawing.Point> blitPoints = new List<Drawing.Point>();
        public Time TimeForNextQuery;
        /// <summary>
        /// Does nothing when no layer exists or before the first TAF query has filled the list.
        /// </summary>
        public static void InvalidateTafs()
        {
            if (Instance == null || Instance.tafStubs == null)
                return;
            foreach (var taf in Instance.tafStubs)
                taf.InvalidateActiveChange();
        }
        public WeatherLayer(Weather.Controller metarController, AdsbDevice adsbDevice) : base(Map.VectorLayer.Type.Weather)
        {
            Instance = this;
            circle14 = ImageUtility.PixelImage.Circle_Radius14;
            controller = metarController;
            circle8 = ImageUtility.PixelImage.Circle_Radius8;
            circle6 = ImageUtility.PixelImage.Circle_Radius6;
            MeasureRenderTime = true;
            adsb = adsbDevice;
            circle4 = ImageUtility.PixelImage.Circle_Radius4;
        }
        /// <summary>
        /// Returns 0 below zoom 19, otherwise zoom minus 18 capped at 7. For example, zoom 20 gives
        /// 2 and zoom 27 gives 7. The value goes to the METAR search and decides whether text is
        /// visible.
        /// </summary>
        uint GetBaseDotsToSkip(int zoom)
        {
            if (zoom < 19)
                return 0u;
            return (uint)Math.Min(zoom - 18, 7);
        }
        /// <summary>
        /// Catches every exception from RenderWeather, so a weather failure is logged and the rest
        /// of the map still renders.
        /// </summary>
        public override void Render(Map map)
        {
            try
            {
                RenderWeather(map);
            }
            catch (Exception e)
            {
                Log.WarnLimited("WeatherLayer.Render broke: {0}", e);
            }
        }
        void RenderWeather(Map map)
        {
            if (!IsShownOnMap)
                return;
            if (controller == null)
                return;
            int zoom = map.MapInfo.ZoomLevel;
            // Zoom 25 and above draws nothing unless a manual forecast time is set.
            if (zoom >= 25 && !Weather.IsManualForecastTime)
                return;
            // In very bright ambient light (above 0.9) the layer is hidden unless the weather view
            // is focused.
            if (!IsWeatherFocused && AppState.MapEventRouter.GetAmbientBrightness() > 0.9f)
                return;
            uint numBaseDotsToSkip = GetBaseDotsToSkip(map.MapInfo.ZoomLevel);
            // The category filter sent to the METAR search is VFR above zoom 22 and UNKNOWN
            // otherwise.
            var FRType = (map.MapInfo.ZoomLevel > 22) ? Weather.FRType.VFR : Weather.FRType.UNKNOWN;
            var showAllActiveTafs = Weather.IsManualForecastTime;
            drawSimpleCircles = map.isPanningMap;
            var maxDotSize = 9;
            var maxDotSize2 = maxDotSize * 2;
            var minZoomForZoomedDots = 25;
            const int minZoomToRequestTafsForAll = 19;
            // For example, at zoom 21 without forecast mode, 21 < 20 fails and three dots are
            // skipped, so text is hidden. At zoom 20, two dots are skipped, so text is visible.
            var isTextVisible = map.MapInfo.ZoomLevel < (Weather.IsManualForecastTime ? 25 : 20) || numBaseDotsToSkip <= 2;
            var geoArea = map.MapInfo.GeoPoly.GeoMbr;
            // && binds tighter than ||, so a null list always queries. Otherwise a query happens
            // only when not panning and the 24-second timer has expired, the scale changed, or the
            // viewport left the padded area.
            var requestData = metarStubs == null || !drawSimpleCircles && (Time.ApplicationTime > TimeForNextQuery || queryScale != map.MapInfo.Scale || !queryArea.Contains(geoArea));
            if (requestData)
            {
                queryScale = map.MapInfo.Scale;
                var size = geoArea.GetSize();
                // Shifting right by 4 takes one sixteenth of the span. A span of 1600 base units
                // pads 100 on each side, making the query area 1.125 times the viewport.
                var latDelta = Coordinate1.FromBaseUnits(size.Latitude.BaseUnits >> 4);
                var lonDelta = Coordinate1.FromBaseUnits(size.Longitude.BaseUnits >> 4);
                queryArea = new GeoRectangle(
                    new Coordinate(geoArea.MinCoordinate.Latitude - latDelta, geoArea.MinCoordinate.Longitude - lonDelta),
                    new Coordinate(geoArea.MaxCoordinate.Latitude + latDelta, geoArea.MaxCoordinate.Longitude + lonDelta));
                // Padding can push the corners past the valid coordinate range, so both corners
                // are normalized.
                queryArea.MaxCoordinate.Normalize();
                queryArea.MinCoordinate.Normalize();
                DebugTimer.StartEvent("WeatherLayer.RequestMetars");
                // In manual forecast mode the METAR list is not refreshed and keeps its previous
                // contents, which may be null.
                if (!showAllActiveTafs)
                    metarStubs = controller.MetarsGeoSearch(queryArea, FRType, numBaseDotsToSkip);
                DebugTimer.EndEvent("WeatherLayer.RequestMetars");
                DebugTimer.StartEvent("WeatherLayer.RequestTafs");
                // When text is hidden, the previous TAF list is kept and drawn as it is.
                if (isTextVisible || tafStubs == null)//retrieve Tafs only when they're going 
                    //to be rendered or when they were not initialized
                    tafStubs = controller.TafsGeoSearch(queryArea);
                DebugTimer.EndEvent("WeatherLayer.RequestTafs");
                // Sets when the next periodic refresh is due, 24 seconds after this query.
                TimeForNextQuery = Time.ApplicationTime + Time.FromSeconds(24);
            }
            // isNearDots selects the fast blit path. It is on when the zoom is 25 or more without
            // panning, which also switches to simple circles, and when panning at zoom 19 or more.
            bool isNearDots = false;
            if (!drawSimpleCircles && map.MapInfo.ZoomLevel >= minZoomForZoomedDots)
            {
                drawSimpleCircles = true;
                isNearDots = true;
            }
            else if (drawSimpleCircles && map.MapInfo.ZoomLevel >= minZoomToRequestTafsForAll)
                isNearDots = true;
            // circle6 is the default. circle4 is chosen only at zoom 25 or more inside the branch
            // below.
            blitDotImage = circle6;
            if (!isNearDots && map.MapInfo.ZoomLevel >= minZoomForZoomedDots - 4)
            {
                if (map.MapInfo.ZoomLevel == minZoomForZoomedDots - 5)
                    blitDotImage = circle6;
                else
                    blitDotImage = map.MapInfo.ZoomLevel >= minZoomForZoomedDots ? circle4 : circle6;
            }
            var screen = map.ImageManager.BaseImage;
            if (DrawFlightConditions)
            {
                BitmapData bd = null, transparentBD = null;
                Drawing.Bitmap transparentBitmap = map.transOverlayBitmap.Bitmap;
                try
                {
                    // MVFR marks are drawn only up to zoom 25.
                    bool isZoomedIn = map.MapInfo.ZoomLevel <= minZoomForZoomedDots;
                    // The pixel buffers are locked only for the blended-image path, because rings
                    // and fast blits draw through Graphics or the image directly. The transparent
                    // overlay is locked only up to zoom 23.
                    if (!drawSimpleCircles)
                    {
                        bd = screen.LockBits(new Drawing.Rectangle(0, 0, screen.Width, screen.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                        if (map.MapInfo.ZoomLevel <= minZoomForZoomedDots - 2)
                            transparentBD = transparentBitmap.LockBits(new Drawing.Rectangle(0, 0, transparentBitmap.Width, transparentBitmap.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                    }
                    // TAF categories are drawn in the order UNKNOWN, VFR, MVFR, IFR, SVFR, so the
                    // more restrictive marks are painted over the less restrictive ones.
                    if (isTextVisible && tafStubs.Count > 0)
                    {
                        // UNKNOWN and VFR TAF marks are drawn only below zoom 24.
                        if (map.MapInfo.ZoomLevel <= minZoomForZoomedDots && map.MapInfo.ZoomLevel < 24)
                        {
                            bool isNearDots1 = isNearDots;
                            if (!isNearDots1 && map.MapInfo.ZoomLevel >= minZoomForZoomedDots)
                            {
                                blitDotImage = circle6;
                                isNearDots1 = true;
                            }
                            DrawCircles(tafStubs, map, maxDotSize2, Weather.FRType.UNKNOWN, isNearDots1, bd, transparentBD);
                            DrawCircles(tafStubs, map, maxDotSize2, Weather.FRType.VFR, isNearDots1, bd, transparentBD);
                        }
                        if (isZoomedIn)
                            DrawCircles(tafStubs, map, maxDotSize2, Weather.FRType.MVFR, isNearDots, bd, transparentBD);
                        DrawCircles(tafStubs, map, maxDotSize2, Weather.FRType.IFR, isNearDots, bd, transparentBD);
                        DrawCircles(tafStubs, map, maxDotSize2, Weather.FRType.SVFR, isNearDots, bd, transparentBD);
                    }
                    if (metarStubs != null && metarStubs.Count > 0)
                    {
                        // In manual forecast mode only TAF marks are drawn; METAR dots are left
                        // out.
                        if (!showAllActiveTafs)//Drawing of the detailed metars
                        {
                            if (map.MapInfo.ZoomLevel <= minZoomForZoomedDots)
                            {
                                bool isNearDots1 = isNearDots;
                                if (!isNearDots1 && map.MapInfo.ZoomLevel >= minZoomForZoomedDots)
                                {
                                    blitDotImage = circle6;
                                    isNearDots1 = true;
                                }
                                DrawCircles(metarStubs, map, maxDotSize, Weather.FRType.UNKNOWN, isNearDots1, bd, transparentBD);
                                DrawCircles(metarStubs, map, maxDotSize, Weather.FRType.VFR, isNearDots1, bd, transparentBD);
                            }
                            if (isZoomedIn)
                                DrawCircles(metarStubs, map, maxDotSize, Weather.FRType.MVFR, isNearDots, bd, transparentBD);
                            DrawCircles(metarStubs, map, maxDotSize, Weather.FRType.IFR, isNearDots, bd, transparentBD);
                            DrawCircles(metarStubs, map, maxDotSize, Weather.FRType.SVFR, isNearDots, bd, transparentBD);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorLimited("WeatherLayer.Render broke: {0}", e);
                }
                finally
                {
                    // transparentBD is locked only after bd has been locked, so unlocking it
                    // inside the bd check releases every lock taken.
                    if (bd != null)
                    {
                        screen.UnlockBits(bd);
                        if (transparentBD != null)
                            transparentBitmap.UnlockBits(transparentBD);
                    }
                }
            }
            // Wind barbs are drawn only up to zoom 19, outside forecast mode, and only when the
            // separate winds layer is off.
            if (!showAllActiveTafs && DrawWindFlag && map.MapInfo.ZoomLevel <= 19)
                if (!Winds.Layer.Enabled)
                    DrawWindBarbs(map, metarStubs);
        }
        /// <summary>
        /// Draws one flight-rule category of METAR stubs, walking the list from its end. Stubs
        /// older than the expiry threshold are skipped unless a manual forecast time is set. There
        /// are three drawing modes: collect points and blit them once with blitDotImage in the pen
        /// colour, draw rings of radius circleSize, or blend a 14-pixel dot image into the locked
        /// buffers.
        /// </summary>
        public void DrawCircles(List<Weather.Metar.Stub> metars, Map map, int circleSize, Weather.FRType type, bool isFast, BitmapData bd, BitmapData transparentBD)
        {
            var blendBitmap = Weather.WindBarbRenderer.DotImages[(byte)type];
            var blendBitmapCircle = Weather.WindBarbRenderer.OldDotImages[(byte)type];
            var pen = Weather.frLayerStyles[1 + (byte)type];
            var drawingMetar = Weather.IsManualForecastTime;
            var maxDate = Weather.MaxDateThreshold;
            var maxAgedDate = Weather.MetarAgedThreshold;
            bool isDataExpired;
            var centralDotOffset = 7;
            var expirationDate = Weather.MetarExpiredThreshold;

            blitPoints.Clear();
            for (int i = metars.Count - 1; i >= 0; i--)
            {
                if (map.AbortRendering)
                    break;
                var metar = metars[i];
                // The expiry check runs before the category check, so expired stubs of any
                // category keep their old tempPoint.
                if (!drawingMetar && metar.ReportedDate_UTC.CodedValue < expirationDate.CodedValue)
                    continue;
                var pixel = new SmallPoint(Map.Drawing.CoordToScreenPoint(metar.Location, map.Projection));
                if (metar.FR != type)
                    continue;
                // The updated stub is written back to the list; DrawWindBarbs and DrawWindLines
                // later read tempPoint from there.
                metar.tempPoint = pixel;
                metars[i] = metar;
                if (isFast)
                    blitPoints.Add((Drawing.Point)pixel);
                else if (drawSimpleCircles)
                    map.ImageManager.BaseImageG.DrawEllipse((Drawing.Pen)pen, pixel.X - circleSize, pixel.Y - circleSize, circleSize * 2, circleSize * 2);
                else
                {
                    // Reports older than the aged threshold or dated after the max threshold are
                    // drawn with the old-style dot image instead.
                    isDataExpired = metar.ReportedDate_UTC.CodedValue < maxAgedDate.CodedValue || metar.ReportedDate_UTC.CodedValue > maxDate.CodedValue;
                    if (isDataExpired)
                        blendBitmapCircle.BitmapData.BlendToBitmap(bd, 0, 0, pixel.X - centralDotOffset, pixel.Y - centralDotOffset, 255, blendBitmapCircle.AlphaFactors);
                    else
                        blendBitmap.BitmapData.BlendToBitmap(bd, 0, 0, pixel.X - centralDotOffset, pixel.Y - centralDotOffset, 255, blendBitmap.AlphaFactors);
                    if (transparentBD != null)
                        if (isDataExpired)
                            blendBitmapCircle.BitmapData.BlendToBitmap(transparentBD, 0, 0, pixel.X - centralDotOffset, pixel.Y - centralDotOffset, 255, blendBitmapCircle.AlphaFactors);
                        else
                            blendBitmap.BitmapData.BlendToBitmap(transparentBD, 0, 0, pixel.X - centralDotOffset, pixel.Y - centralDotOffset, 255, blendBitmap.AlphaFactors);
                }
            }
            // All collected points are drawn in one call, with the pen colour converted to 565
            // format.
            if (isFast)
                ImageUtility.BlitPixels(map.ImageManager.BaseImage, blitPoints, blitDotImage, ImageUtility.Color565.FromColor(pen.CurrentColor));
        }
        /// <summary>
        /// Draws the TAF stubs whose active category equals type. Expired stubs of UNKNOWN category
        /// are skipped. Rings are used when panning or in the fast path; otherwise a TAF image is
        /// blended, offset 11 pixels so that it is centred.
        /// </summary>
        public void DrawCircles(IEnumerable<Weather.Taf.Stub> tafs, Map map, int circleSize, Weather.FRType type, bool isFast, BitmapData bd, BitmapData transparentBD)
        {
            var useCircles = drawSimpleCircles || isFast;
            var dotImage = Weather.WindBarbRenderer.TafImages[(byte)type];
            var pen = Weather.frLayerStyles[1 + (byte)type];
            foreach (var taf in tafs)
            {
                if (map.AbortRendering)
                    break;
                var activeFR = taf.ActiveFR;
                if (activeFR != type)
                    continue;
                if (activeFR == Weather.FRType.UNKNOWN && taf.IsExpired)
                    continue;
                var pixel = (Drawing.Point)new SmallPoint(Map.Drawing.CoordToScreenPoint(taf.Location, map.Projection));
                // The passed circleSize is replaced by 13 for every TAF, so rings are 26 pixels
                // across whatever the caller passes.
                circleSize = 13;
                if (useCircles)
                    map.ImageManager.BaseImageG.DrawEllipse((Drawing.Pen)pen, pixel.X - circleSize, pixel.Y - circleSize, circleSize * 2, circleSize * 2);
                else
                {
                    dotImage.BitmapData.BlendToBitmap(bd, 0, 0, pixel.X - 11, pixel.Y - 11, 255, dotImage.AlphaFactors);
                    if (transparentBD != null)
                        dotImage.BitmapData.BlendToBitmap(transparentBD, 0, 0, pixel.X - 11, pixel.Y - 11, 255, dotImage.AlphaFactors);
                }
            }
        }
        /// <summary>
        /// Draws a straight line from each station's stored screen point in the wind direction. Its
        /// length in feet is the scale factor times the wind speed. For example, scale 20000 gives
        /// a factor of 30, and 10 knots gives a 300-foot line.
        /// </summary>
        public void DrawWindLines(Map map, List<Weather.Metar.Stub> metars)
        {
            Drawing.Point to;
            ThemedPen windLineColor;
            if (map.MapInfo.ZoomLevel < 22)
                windLineColor = map.IsNightMode ? MapStyleCatalog.LighterGrayPen2 : MapStyleCatalog.BlackPen2;
            else
                windLineColor = map.IsNightMode ? MapStyleCatalog.LighterGrayPen : MapStyleCatalog.BlackPen1;
            var scale = (int)(map.MapInfo.Scale * 0.0015);
            for (int i = 0; i < metars.Count; i++)
            {
                var metar = metars[i];
                if (map.AbortRendering)
                    return;
                var loc = metar.Location;
                // Calm or light winds (3 or less) and stations without a stored screen point are
                // skipped, and speed 255 is skipped as well.
                if (metar.WindSpeed > 3 && (System.Drawing.Point)metar.tempPoint != System.Drawing.Point.Empty)
                {
                    if (metar.WindSpeed != 255)
                    {
                        to = Map.Drawing.CoordToScreenPoint(Utilities.Geo.FindCoordinateAtDistanceAndBearing(loc, Distance.FromFeet(scale * metar.WindSpeed), metar.WindDir), map.Projection);
                        map.ImageManager.BaseImageG.DrawLine((Drawing.Pen)windLineColor, metar.tempPoint.X, metar.tempPoint.Y, to.X, to.Y);
                    }
                }
            }
        }
        /// <summary>
        /// Draws a wind barb for each METAR stub that has a stored screen point and a wind speed
        /// above 3, other than 255. Pens and font colour follow night mode, focus and the
        /// georeferenced plate's colour inversion. While panning, a thin gray pen is used with no
        /// border.
        /// </summary>
        public void DrawWindBarbs(Map map, List<Weather.Metar.Stub> metars)
        {
            var nightMode = map.IsNightMode;
            ThemedPen penWind = nightMode ? MapStyleCatalog.LightGrayPen2 : MapStyleCatalog.BlackPen2;
            ThemedPen penBorder = MapStyleCatalog.GrayPen4;
            if (IsWeatherFocused && AppState.MapEventRouter.GetAmbientBrightness() > 0.01f)
            {
                if (Charts.GeorefPlateLayer.ActiveLayer.AreColorsInverted)
                    penBorder = AppState.IsNightMode ? MapStyleCatalog.GrayPen4 : MapStyleCatalog.WhitePen4;
            }
            ThemeBrush fontBrush = AppState.IsNightMode
                ? (AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector ? ColorPalette.GrayLight : ColorPalette.GrayLighter2)
                : ColorPalette.Black;
            if (map.isPanningMap)
            {
                penWind = MapStyleCatalog.GrayPen1;
                penBorder = null;
            }
            var metersPerPixelX = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
            // The arrow spans about 20000 feet on screen, clamped to between 35 and 42 pixels. For
            // example, 500 feet per pixel gives 40.
            var arrowLength = 20000 / metersPerPixelX.Feet;
            arrowLength = MathUtil.Clamp(arrowLength, 35, 42);
            int rotation = (int)AviationMap.Instance.Rotation.Degrees;
            int northUp = (int)map.MapInfo.TrueNorthOffset.Degrees;
            int gustSpeed = 0;
            var isTextVisible = map.MapInfo.ZoomLevel <= 17;
            var showOnlyForecast = Weather.IsManualForecastTime;
            var expirationDate = Weather.MetarExpiredThreshold;
            // In forecast mode, stubs older than the expiry threshold are skipped.
            for (int i = metars.Count - 1; i >= 0; i--)
            {
                var metar = metars[i];
                if (showOnlyForecast)
                    if (metar.ReportedDate_UTC.CodedValue < expirationDate.CodedValue)
                        continue;
                if (map.AbortRendering)
                    break;
                if (metar.WindSpeed <= 3)
                    continue;
                if ((System.Drawing.Point)metar.tempPoint != System.Drawing.Point.Empty && metar.WindSpeed != 255)
                {
                    var wd = metar.WindDir;
                    var wspeed = metar.WindSpeed;
                    // A null wind direction is treated as calm and drawn with direction 0.
                    var isCalm = wd.IsNull;
                    gustSpeed = metar.GustSpeed;
                    var dir = isCalm ? 0 : wd.Degrees360;
                    // The shaft direction is turned by the map rotation and wrapped into 0–359.
                    // For example, 350 + 30 = 380 becomes 20.
                    if (!isCalm && rotation != 0)
                    {
                        dir += rotation;
                        if (dir >= 360)
                            dir -= 360;
                        else if (dir < 0)
                            dir += 360;
                    }
                    // The north offset changes only wd, which positions the shaft; the shaft
                    // direction itself uses dir.
                    if (wd.IsValid && northUp != 0)
                    {
                        wd.Degrees += northUp;
                        wd.Normalize();
                    }
                    // Moves the shaft start 8.5 pixels from the station along the wind direction,
                    // truncated to whole pixels. For example, a wind from 90 degrees moves it 8
                    // pixels right and 0 down.
                    var yOffset = (int)(wd.CosOf() * -8.5);
                    var xOffset = (int)(wd.SinOf() * 8.5);
                    var point = (Drawing.Point)metar.tempPoint;
                    point.X += xOffset;
                    point.Y += yOffset;
                    Weather.WindBarbRenderer.DrawWindShaft(wspeed, gustSpeed, dir, isCalm, arrowLength,
                                                  point, 18, -5.6, 10, -3, 8,
                                                  penWind, fontBrush, penBorder,
                                                  map.ImageManager.BaseImageG);
                    // Up to zoom 17 the same barb is also drawn on mapGraphics as well as on the
                    // base image.
                    if (isTextVisible)
                        Weather.WindBarbRenderer.DrawWindShaft(wspeed, gustSpeed, dir, isCalm, arrowLength,
                                                      point, 18, -5.6, 10, -3, 8,
                                                      penWind, fontBrush, penBorder,
                                                      map.mapGraphics);
                }
            }
        }
    }
}
