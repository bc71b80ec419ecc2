/*
 * Draws airports on the map from one of three sector databases picked by map scale, and queues
 * their code labels. Render searches the chosen database over the extended view and classifies
 * each airport as a circle symbol, runway lines or both. It batches the small symbol stamps into
 * per-colour point lists, then places and draws the labels once the airport loop ends. Runway end
 * identifiers that need an outline go into a static deferred list, which DrawDeferredLabels draws
 * later through the active instance. That list is cleared at the start of each Render, so
 * DrawDeferredLabels only has effect between one Render and the next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using Microsoft.VisualBasic;

namespace lorriRo.MapLayers
{
    #region "AirportLayer"

    public class AirportLayer : Map.VectorLayer
    {
        /// <summary>
        /// Set by the constructor, so the most recently constructed layer is the one that
        /// IsAirportVisible and DrawDeferredLabels work through.
        /// </summary>
        private static AirportLayer activeInstance;
        /// <summary>
        /// For ShowName, ShowIdentifier and ShowRunwayID only TriState.False suppresses output; any
        /// other value leaves the decision to the scale thresholds in Render.
        /// </summary>
        public TriState ShowName;
        public TriState ShowIdentifier;
        public TriState ShowRunwayID;
        public bool HideWithoutRunwaylatlon;
        /// <summary>
        /// Null until EnsureDatabasesLoaded runs, then exactly three trees: index 0 is
        /// Airport_HiRez, 1 is Airport_MedRez, 2 is Airport_LowRez; Render picks one by scale.
        /// </summary>
        private Data.SectorTree<Airport.Info>[] airportDatabases;
        /// <summary>
        /// Receives the results of the last database Search in Render and is reused from frame to
        /// frame; IsAirportVisible scans it.
        /// </summary>
        public static List<Airport.Info> AirportsFound;
        public static Data.SectorTree<Airport.Info> CurrentAirportDB;
        /// <summary>
        /// Render changes these pens' Width per airport and per runway, so a pen's width is
        /// whatever the last draw set.
        /// </summary>
        private ThemedPen runwayPen;
        private ThemedPen simpleRunwayPen;
        private ThemedPen nonAtcPen;
        private ThemedPen nonAtcOutlinePen;
        private ThemedPen atcPen;
        private ThemedPen atcOutlinePen;
        /// <summary>
        /// Static brushes created once in the static constructor and shared by all instances; their
        /// ActiveColor also colours the batched filled symbols.
        /// </summary>
        internal static ThemeBrush NonAtcBrush;
        internal static ThemeBrush AtcBrush;
        private BitmapFont runwayIdFont;
        private BitmapFont primaryLabelFont;
        private BitmapFont secondaryLabelFont;
        /// <summary>
        /// Indexed by half the symbol width in pixels; entry 0 is null. Widths at or beyond the
        /// table's end yield no image, and Render falls back to drawing ellipses.
        /// </summary>
        private ImageUtility.PixelImage[] outlineSymbolImages;
        private ImageUtility.PixelImage[] filledSymbolImages;
        /// <summary>
        /// Render compares the map zoom level with this value to decide on deferring runway IDs,
        /// ignoring panning and adding a 25-pixel runway ID offset.
        /// </summary>
        public static int DeferredLabelsZoomLevel;
        /// <summary>
        /// Static queue filled by DrawRunwayId when the scale is below 69000 and emptied by
        /// DrawDeferredLabels or the next Render.
        /// </summary>
        private static List<AirportLayer.DeferredLabel> deferredLabels;

        public static AirportLayer ActiveInstance {
            get => AirportLayer.activeInstance;
            private set => AirportLayer.activeInstance = value;
        }

        /// <summary>
        /// Loads all three databases on first access, so reading this property can open files.
        /// </summary>
        public Data.SectorTree<Airport.Info> HighRezAirportsDB {
            get {
                this.EnsureDatabasesLoaded();
                return this.airportDatabases[0];
            }
        }

        /// <summary>
        /// Indicates if a airport with the specified code is visible on the active map.
        /// </summary>
        /// <param name="airportCode">The airport code.</param>
        public static bool IsAirportVisible(string airportCode)
        {
            // A match means the code appears in the results of the last Render search, which
            // covers the extended search area. Codes are compared exactly. An absent or disabled
            // layer reports false.
            AirportLayer inst = ActiveInstance;
            if (inst == null || inst.Enabled == false || ActiveInstance == null) return false;
            int iCount = AirportsFound.Count - 1;
            for ( ; iCount >= 0; iCount -= 1) {
                if (AirportsFound[iCount].AirportCode == airportCode) return true;
            }
            return false;
        }

        /// <summary>
        /// Centre points collected during one Render and stamped in a single BlitPixels call per
        /// list after the airport loop.
        /// </summary>
        private List<Point> atcSymbolPoints = new List<Point>();
        private List<Point> nonAtcSymbolPoints = new List<Point>();
        private List<Point> atcFilledPoints = new List<Point>();
        private List<Point> nonAtcFilledPoints = new List<Point>();
        /// <summary>
        /// placedLabels receives secondary labels directly, while pendingLabels holds primary
        /// labels until the end of Render merges them in.
        /// </summary>
        private List<AirportLayer.PlacedLabel> placedLabels = new List<AirportLayer.PlacedLabel>();
        private List<AirportLayer.PlacedLabel> pendingLabels = new List<AirportLayer.PlacedLabel>();

        /// <summary>
        /// Bounds.X and Bounds.Y are the top-left where the text is drawn. UsesLargeFont true
        /// selects secondaryLabelFont and false selects primaryLabelFont.
        /// </summary>
        private struct PlacedLabel
        {
            public bool UsesLargeFont;
            public string AirportCode;
            public Rectangle Bounds;
        }

        /// <summary>
        /// X and Y are the centre point of the runway identifier text, the same values
        /// DrawRunwayIdText centres on.
        /// </summary>
        private struct DeferredLabel
        {
            public string Text;
            public int X;
            public int Y;
        }

        /// <summary>
        /// The default deferral zoom level is 11; the purple brush uses one colour in both theme
        /// slots, the blue brush two different ones.
        /// </summary>
        static AirportLayer()
        {
            AirportLayer.AirportsFound = new List<Airport.Info>();
            AirportLayer.NonAtcBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Purple, iColors.Purple));
            AirportLayer.AtcBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Blue_Dim, iColors.Blue_Dark));
            AirportLayer.DeferredLabelsZoomLevel = 11;
            AirportLayer.deferredLabels = new List<AirportLayer.DeferredLabel>();
        }

        /// <summary>
        /// Registers this instance as ActiveInstance before anything else. Databases are not opened
        /// here but lazily, on first Render or HighRezAirportsDB access.
        /// </summary>
        public AirportLayer() : base(Map.VectorLayer.Type.Airports)
        {
            AirportLayer.ActiveInstance = this;
            this.runwayPen = new ThemedPen(new iColor(iColors.White, iColors.Gray_Light));
            this.simpleRunwayPen = new ThemedPen(new iColor(iColors.Gray_Darker2, iColors.Gray_Lighter));
            this.nonAtcPen = new ThemedPen(new iColor(iColors.Purple, iColors.Purple));
            this.nonAtcOutlinePen = new ThemedPen(new iColor(iColors.Purple_Darkest, iColors.Purple_Light));
            this.atcPen = new ThemedPen(new iColor(iColors.Blue, iColors.Blue_Dark));
            this.atcOutlinePen = new ThemedPen(new iColor(iColors.Blue_Darkest, iColors.Blue_Dim));
            this.MeasureRenderTime = true;
            // Seventeen entries: index 1 to 5 give radius 4, 6 to 7 radius 6, 8 to 9 radius 8, 10
            // to 12 radius 10 and 13 to 16 radius 14.
            this.outlineSymbolImages = new ImageUtility.PixelImage[] {
                null, ImageUtility.PixelImage.Circle_Radius4, ImageUtility.PixelImage.Circle_Radius4, ImageUtility.PixelImage.Circle_Radius4, ImageUtility.PixelImage.Circle_Radius4,
                ImageUtility.PixelImage.Circle_Radius4, ImageUtility.PixelImage.Circle_Radius6, ImageUtility.PixelImage.Circle_Radius6, ImageUtility.PixelImage.Circle_Radius8, ImageUtility.PixelImage.Circle_Radius8,
                ImageUtility.PixelImage.Circle_Radius10, ImageUtility.PixelImage.Circle_Radius10, ImageUtility.PixelImage.Circle_Radius10, ImageUtility.PixelImage.Circle_Radius14, ImageUtility.PixelImage.Circle_Radius14,
                ImageUtility.PixelImage.Circle_Radius14, ImageUtility.PixelImage.Circle_Radius14
            };
            // Ten entries, so filled stamps exist only for symbol widths up to 19 pixels; index 3
            // and 4 give radius 4, 7 to 9 radius 8.
            this.filledSymbolImages = new ImageUtility.PixelImage[] {
                null, ImageUtility.PixelImage.FilledCircle_Radius2, ImageUtility.PixelImage.FilledCircle_Radius2, ImageUtility.PixelImage.FilledCircle_Radius4, ImageUtility.PixelImage.FilledCircle_Radius4,
                ImageUtility.PixelImage.FilledCircle_Radius6, ImageUtility.PixelImage.FilledCircle_Radius6, ImageUtility.PixelImage.FilledCircle_Radius8, ImageUtility.PixelImage.FilledCircle_Radius8, ImageUtility.PixelImage.FilledCircle_Radius8
            };
        }

        /// <summary>
        /// Builds the file path as Constants.DataDir plus "Airports\\" plus the name plus ".dat",
        /// and passes the relative path without the extension as the tree's first argument.
        /// </summary>
        private Data.SectorTree<Airport.Info> OpenAirportDatabase(string name)
        {
            string relativePath = "Airports\\" + name;
            string filePath = Constants.DataDir + relativePath + ".dat";
            return Data.SectorTree<Airport.Info>.Create(relativePath, filePath, new Airport.Info.SectorSerializer(), false, null);
        }

        /// <summary>
        /// Sizes come from integer division of a constant by the map scale, bounded through
        /// MathUtil.MinMax. For example, at scale 300000 on a normal-density screen the primary
        /// size is 6000000 / 300000 = 20, and the secondary size is 2000000 / 300000 = 6, which
        /// meets the lower bound of 9.
        /// </summary>
        private void UpdateFonts(Map map)
        {
            int size;
            if (FontScaling.isHighDensity)
            {
                size = MathUtil.MinMax(11, 50, Convert.ToInt32(7500000 / map.MapInfo.Scale));
            }
            else
            {
                size = MathUtil.MinMax(9, 40, Convert.ToInt32(6000000 / map.MapInfo.Scale));
            }
            // Layout scaling applies after the bounds, so the final size can exceed the MinMax
            // upper bound on scaled layouts.
            size = (int)Math.Round(size * FontScaling.layoutScale);
            if (AppServices.AppSettings.UseSmallLabels)
            {
                // Halving applies only to the primary font; the secondary size is recomputed from
                // scratch below.
                size /= 2;
            }
            // The font is reloaded from the cache only when the wanted size changes, so unchanged
            // zoom costs no font load.
            if (this.primaryLabelFont == null || this.primaryLabelFont.Size != size)
            {
                this.primaryLabelFont = BitmapFont.FontCache.Load("serif", size, FontStyle.Bold);
            }
            if (FontScaling.isHighDensity)
            {
                size = MathUtil.MinMax(11, 40, Convert.ToInt32(2500000 / map.MapInfo.Scale));
            }
            else
            {
                size = MathUtil.MinMax(9, 40, Convert.ToInt32(2000000 / map.MapInfo.Scale));
            }
            size = (int)Math.Round(size * FontScaling.layoutScale);
            if (this.secondaryLabelFont == null || this.secondaryLabelFont.Size != size)
            {
                this.secondaryLabelFont = BitmapFont.FontCache.Load("serif", size, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Idempotent: the array is created and filled only while the field is null.
        /// </summary>
        private void EnsureDatabasesLoaded()
        {
            if (this.airportDatabases == null)
            {
                this.airportDatabases = new Data.SectorTree<Airport.Info>[3];
                this.airportDatabases[0] = this.OpenAirportDatabase("Airport_HiRez");
                this.airportDatabases[1] = this.OpenAirportDatabase("Airport_MedRez");
                this.airportDatabases[2] = this.OpenAirportDatabase("Airport_LowRez");
            }
        }

        /// <summary>
        /// Rendering order matters: airports are searched and drawn one by one, directly with
        /// ellipses and lines or by adding to point lists, then the point lists are stamped, and
        /// labels are resolved and drawn last so they sit above all symbols and runways.
        /// </summary>
        public override void Render(Map map)
        {
            bool isInstanceRendering = ImageLayer.IsInstanceRendering;
            bool deferLabels;
            // Deferral applies only during instance rendering at zoom levels at or below
            // DeferredLabelsZoomLevel; then DrawRunwayId only queues outlined IDs instead of
            // drawing them.
            if (isInstanceRendering) {
                deferLabels = map.MapInfo.ZoomLevel <= AirportLayer.DeferredLabelsZoomLevel;
            } else {
                deferLabels = false;
            }
            // Clearing the static deferred list here discards anything queued by the previous
            // Render that DrawDeferredLabels did not consume.
            AirportLayer.deferredLabels.Clear();
            this.placedLabels.Clear();
            this.pendingLabels.Clear();
            if (this.airportDatabases == null)
            {
                this.EnsureDatabasesLoaded();
            }
            Distance distancePerPixel = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
            double metersPerPixel = distancePerPixel.InMeters / 1.0;
            ThemedPen symbolPen = null;
            ThemedPen outlinePen = null;
            ThemeBrush symbolBrush = null;
            float penWidth = 0.0f;
            int deltaX = 0;
            int deltaY = 0;
            double runLength = 0.0;
            double runwayWidth = 0.0;
            Point endPoint = default(Point);
            bool isPanning = map.isPanningMap;
            // At zoom levels at or below DeferredLabelsZoomLevel, panning is ignored, so these
            // frames get full-detail symbols, runway IDs and labels even while the map moves.
            if (isPanning && map.MapInfo.ZoomLevel <= AirportLayer.DeferredLabelsZoomLevel) {
                isPanning = false;
            }
            int scale = map.MapInfo.Scale;
            // Preview mode doubles the scale used for label thresholds and database choice only;
            // symbol and runway rules below still read map.MapInfo.Scale directly.
            if (AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview) {
                scale *= 2;
            }
            // Label visibility thresholds tighten from ATC to public to private airports. For
            // example, at scale 700000 an ATC airport shows its identifier and a public one does
            // too, but neither shows its name, and a private one shows nothing. Panning hides
            // every label.
            bool showAtcId = scale < 1200000 && ShowIdentifier != TriState.False && isPanning == false;
            bool showAtcName = scale < 900000 && ShowName != TriState.False && isPanning == false;
            bool showPublicId = scale < 800000 && ShowIdentifier != TriState.False && isPanning == false;
            bool showPublicName = scale < 600000 && ShowName != TriState.False && isPanning == false;
            bool showPrivateId = scale < 300000 && ShowIdentifier != TriState.False && isPanning == false;
            bool showPrivateName = scale < 250000 && ShowName != TriState.False && isPanning == false;
            int labelX = 0;
            int labelY = 0;
            if (isPanning == false)
            {
                // Fonts are resized only when not panning, since panning frames draw no labels.
                this.UpdateFonts(map);
            }
            Size symbolSize = default(Size);
            // The symbol diameter corresponds to a fixed 1.3 nautical miles. At 0.1 NM per pixel
            // the width is 13 pixels, giving imageIndex 6: outline Circle_Radius6 and filled
            // FilledCircle_Radius6.
            double symbolSizeNm = 1.3;
            distancePerPixel = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
            symbolSize.Width = Convert.ToInt32(symbolSizeNm / distancePerPixel.InNauticalMiles);
            symbolSize.Height = symbolSize.Width;
            GeoRectangle searchArea = map.MapInfo.ExtendedGeoMbr;
            // Scale up to 500000 uses index 0, up to 1010000 index 1, and anything larger index 2.
            // For example, scale 600000 in preview becomes 1200000 and selects the low-resolution
            // tree.
            int dbIndex = 0;
            if (scale > 500000) {
                dbIndex = scale <= 1010000 ? 1 : 2;
            }
            AirportLayer.CurrentAirportDB = this.airportDatabases[dbIndex];
            AirportLayer.CurrentAirportDB.Search(searchArea, ref AirportLayer.AirportsFound);
            this.atcSymbolPoints.Clear();
            this.nonAtcSymbolPoints.Clear();
            this.atcFilledPoints.Clear();
            this.nonAtcFilledPoints.Clear();
            ImageUtility.PixelImage outlineImage = null;
            ImageUtility.PixelImage filledImage = null;
            // A width of 1 gives index 0, whose null entries disable batched stamping; widths of
            // 20 and more leave filledImage null and 34 and more leave outlineImage null.
            int imageIndex = symbolSize.Width / 2;
            if (imageIndex < this.outlineSymbolImages.Length) {
                outlineImage = this.outlineSymbolImages[imageIndex];
            }
            if (imageIndex < this.filledSymbolImages.Length) {
                filledImage = this.filledSymbolImages[imageIndex];
            }
            List<Airport.Info>.Enumerator airportEnumerator = AirportLayer.AirportsFound.GetEnumerator();
            while (airportEnumerator.MoveNext()) {
                Airport.Info airport = airportEnumerator.Current;
                // An airport whose point lies outside the area is still drawn when its bounding
                // box intersects the area, unless that box spans more than 112648086 base units in
                // longitude or latitude.
                bool isInView = searchArea.ContainsCoord(airport.Location);
                if (isInView == false) {
                    isInView = searchArea.Intersects(airport.GeoMBR);
                    if (isInView) {
                        Coordinate1 lonSpan = Coordinate1.FromBaseUnits(airport.GeoMBR.MaxCoordinate.Longitude.BaseUnits - airport.GeoMBR.MinCoordinate.Longitude.BaseUnits);
                        Coordinate1 latSpan = Coordinate1.FromBaseUnits(airport.GeoMBR.MaxCoordinate.Latitude.BaseUnits - airport.GeoMBR.MinCoordinate.Latitude.BaseUnits);
                        if (lonSpan.BaseUnits > 112648086 || latSpan.BaseUnits > 112648086) {
                            isInView = false;
                        }
                    }
                }
                if (isInView) {
                    // The label anchor starts at the airport point and is moved down below the
                    // symbol or the lowest runway end by the drawing code that follows.
                    Point screenPoint = Map.Drawing.CoordToScreenPoint_Precise(airport.Location, map.Projection);
                    labelX = screenPoint.X;
                    labelY = screenPoint.Y;
                    if (airport.HasAtc == Bool3.Yes) {
                        symbolBrush = AirportLayer.AtcBrush;
                        symbolPen = this.atcPen;
                        outlinePen = this.atcOutlinePen;
                    } else {
                        symbolBrush = AirportLayer.NonAtcBrush;
                        symbolPen = this.nonAtcPen;
                        outlinePen = this.nonAtcOutlinePen;
                    }
                    bool drawSymbol = false;
                    bool drawRunways = false;
                    bool isLongRunway = false;
                    // Airports with a maximum runway width over 300 feet or with no hard surface
                    // always get a symbol and no runways. Other airports get runways only when the
                    // scale divided by the longest runway length is below 1000 for ATC or 600
                    // otherwise, and if neither ratio passes, nothing is drawn but the label is
                    // still queued.
                    if (airport.MaxRunwayWidth.Feet > 300 || !airport.HasHardSurface) {
                        drawSymbol = true;
                        drawRunways = false;
                    } else if (airport.HasAtc == Bool3.Yes) {
                        // For example, scale 500000 with a 6000-foot runway gives a ratio of about
                        // 83, so runways are drawn. A runway of 8070 feet or more is long and gets
                        // a coloured band instead of a symbol.
                        if (map.MapInfo.Scale / airport.MaxRunwayLength.Feet < 1000) {
                            drawRunways = true;
                            isLongRunway = airport.MaxRunwayLength.Feet >= 8070;
                            drawSymbol = !isLongRunway && symbolSize.Width > 2;
                        }
                    } else {
                        if (map.MapInfo.Scale / airport.MaxRunwayLength.Feet < 600) {
                            drawRunways = true;
                            isLongRunway = airport.MaxRunwayLength.Feet >= 8070;
                            drawSymbol = !isLongRunway && symbolSize.Width > 2;
                        }
                    }
                    // When drawSymbol is false, the else branch below may draw the long-runway
                    // band; drawRunways can then still draw the white runways over it.
                    if (drawSymbol) {
                        if (airport.HasHardSurface) {
                            if (symbolSize.Width > 2) {
                                // The label moves below the circle: half the symbol height plus 4
                                // pixels under the centre.
                                labelY = screenPoint.Y + (symbolSize.Height >> 1) + 4;
                                // While panning, hard-surface airports get outline stamps;
                                // otherwise they get filled stamps. When the needed stamp image is
                                // null, the ellipse branch draws directly, offsetting the centre
                                // to the top-left corner first.
                                if (isPanning && outlineImage != null) {
                                    if (symbolPen == this.atcPen) {
                                        this.atcSymbolPoints.Add(screenPoint);
                                    } else {
                                        this.nonAtcSymbolPoints.Add(screenPoint);
                                    }
                                } else if (isPanning == false && filledImage != null) {
                                    if (symbolBrush == AirportLayer.AtcBrush) {
                                        this.atcFilledPoints.Add(screenPoint);
                                    } else {
                                        this.nonAtcFilledPoints.Add(screenPoint);
                                    }
                                } else {
                                    screenPoint.X -= symbolSize.Width / 2;
                                    screenPoint.Y -= symbolSize.Height / 2;
                                    if (isPanning) {
                                        symbolPen.Width = 1f;
                                        map.ImageManager.BaseImageG.DrawEllipse(symbolPen, screenPoint.X, screenPoint.Y, symbolSize.Width, symbolSize.Height);
                                    } else {
                                        map.ImageManager.BaseImageG.FillEllipse(symbolBrush, screenPoint.X, screenPoint.Y, symbolSize.Width, symbolSize.Height);
                                        // Only symbols at least 69 pixels wide get an outline ring
                                        // around the fill.
                                        if (symbolSize.Width >= 69) {
                                            map.ImageManager.BaseImageG.DrawEllipse(outlinePen, screenPoint.X, screenPoint.Y, symbolSize.Width, symbolSize.Height);
                                        }
                                    }
                                }
                            }
                        } else {
                            // Non-hard-surface airports always get an outline symbol, with or
                            // without panning.
                            labelY = screenPoint.Y + (symbolSize.Height >> 1) + 4;
                            if (isPanning) {
                                penWidth = 1.0f;
                            } else {
                                // Pen width shrinks as the scale grows: scale 350000 gives 2.0,
                                // scale 1400000 gives 0.5 raised to 1, and scale 100000 gives 7
                                // capped at 3.
                                penWidth = Convert.ToSingle((700000.0 / map.MapInfo.Scale));
                                if (penWidth < 1.0f) {
                                    penWidth = 1.0f;
                                }
                                if (penWidth > 3.0f) {
                                    penWidth = 3.0f;
                                }
                            }
                            symbolPen.Width = penWidth;
                            // Pen colour and pen references decide which batch list a point joins;
                            // stamped points take only the pen colour, not its width.
                            if (outlineImage != null) {
                                if (symbolPen == this.atcPen) {
                                    this.atcSymbolPoints.Add(screenPoint);
                                } else {
                                    this.nonAtcSymbolPoints.Add(screenPoint);
                                }
                            } else {
                                screenPoint.X -= symbolSize.Width / 2;
                                screenPoint.Y -= symbolSize.Height / 2;
                                map.ImageManager.BaseImageG.DrawEllipse(symbolPen, screenPoint.X, screenPoint.Y, symbolSize.Width, symbolSize.Height);
                            }
                        }
                    } else {
                        // The coloured band is drawn before the runways so the white runway lines
                        // later land on top of it.
                        if (isLongRunway) {
                            List<AirportRunway.Info>.Enumerator runwayEnumerator = airport.Runways.GetEnumerator();
                            while (runwayEnumerator.MoveNext()) {
                                AirportRunway.Info runway = runwayEnumerator.Current;
                                if (runway.ReciprocalEndRunwayStart.IsValid && runway.BaseEndRunwayStart.IsValid) {
                                    runwayWidth = runway.Width.Feet * 0.3048 / metersPerPixel;
                                    screenPoint = Map.Drawing.CoordToScreenPoint_Precise(runway.ReciprocalEndRunwayStart, map.Projection);
                                    endPoint = Map.Drawing.CoordToScreenPoint_Precise(runway.BaseEndRunwayStart, map.Projection);
                                    // Nudging equal coordinates keeps the two points distinct, so
                                    // runLength below is never zero.
                                    if (screenPoint.X == endPoint.X) {
                                        screenPoint.X += 1;
                                    }
                                    if (screenPoint.Y == endPoint.Y) {
                                        screenPoint.Y += 1;
                                    }
                                    deltaX = screenPoint.X - endPoint.X;
                                    deltaY = screenPoint.Y - endPoint.Y;
                                    // Each end is pushed outward by 1.5 times the extension, which
                                    // is the runway width in pixels capped at 10. For example, a
                                    // 4-pixel-wide runway spanning 100 pixels horizontally gets an
                                    // extension of 4, deltaX 100 × 6 / 100 = 6, and a band 106 + 6
                                    // pixels long and 4 + 12 = 16 pixels wide.
                                    double extension = runwayWidth < 10 ? runwayWidth : 10;
                                    runLength = Math.Sqrt(Math.Pow(deltaX, 2) + Math.Pow(deltaY, 2));
                                    deltaX = Convert.ToInt32(deltaX * ((extension * 1.5) / runLength));
                                    deltaY = Convert.ToInt32(deltaY * ((extension * 1.5) / runLength));
                                    endPoint.X -= deltaX;
                                    screenPoint.Y += deltaY;
                                    endPoint.Y -= deltaY;
                                    screenPoint.X += deltaX;
                                    if (isPanning == false) {
                                        symbolPen.Width = Convert.ToSingle(Math.Max(runwayWidth + extension * 3, 3d));
                                    } else {
                                        symbolPen.Width = 1f;
                                    }
                                    map.ImageManager.BaseImageG.DrawLine(symbolPen, screenPoint.X, screenPoint.Y, endPoint.X, endPoint.Y);
                                    // The label anchor moves down to the lowest extended runway
                                    // end so the code sits below the band.
                                    labelY = Math.Max(labelY, screenPoint.Y);
                                    labelY = Math.Max(labelY, endPoint.Y);
                                }
                            }
                        }
                    }
                    // Every runway with both ends valid is drawn and lowers the label anchor, even
                    // when it is too narrow to draw.
                    if (drawRunways) {
                        string airportCode = airport.AirportCode;
                        List<AirportRunway.Info>.Enumerator runwayEnumerator = airport.Runways.GetEnumerator();
                        while (runwayEnumerator.MoveNext()) {
                            AirportRunway.Info runway = runwayEnumerator.Current;
                            if (runway.ReciprocalEndRunwayStart.IsValid && runway.BaseEndRunwayStart.IsValid) {
                                screenPoint = Map.Drawing.CoordToScreenPoint_Precise(runway.ReciprocalEndRunwayStart, map.Projection);
                                endPoint = Map.Drawing.CoordToScreenPoint_Precise(runway.BaseEndRunwayStart, map.Projection);
                                runwayWidth = runway.Width.Feet * 0.3048 / metersPerPixel;
                                labelY = Math.Max(screenPoint.Y, labelY);
                                labelY = Math.Max(endPoint.Y, labelY);
                                // Runways narrower than half a pixel are skipped. While panning, a
                                // thin fixed pen is used and long runways are left to their band
                                // alone.
                                if (runwayWidth > 0.5) {
                                    if (isPanning) {
                                        if (isLongRunway == false) {
                                            map.ImageManager.BaseImageG.DrawLine(this.simpleRunwayPen, screenPoint.X, screenPoint.Y, endPoint.X, endPoint.Y);
                                        }
                                    } else {
                                        // The white runway pen is at least 1 pixel wide and
                                        // otherwise matches the runway's real width in pixels.
                                        this.runwayPen.Width = Convert.ToSingle(Math.Max(runwayWidth, 1d));
                                        map.ImageManager.BaseImageG.DrawLine(this.runwayPen, screenPoint.X, screenPoint.Y, endPoint.X, endPoint.Y);
                                        // The runway ID font loads at the unscaled size, but the
                                        // 16-point test uses the layout-scaled size. On a
                                        // normal-density screen at layout scale 1, scale 50000
                                        // gives 20 and draws IDs, while scale 80000 gives 12 and
                                        // draws none.
                                        if (ShowRunwayID != TriState.False && map.MapInfo.Scale < 400000) {
                                            int fontSize;
                                            if (FontScaling.isHighDensity) {
                                                fontSize = MathUtil.MinMax(7, 32, Convert.ToInt32(1200000 / map.MapInfo.Scale));
                                            } else {
                                                fontSize = MathUtil.MinMax(6, 32, Convert.ToInt32(1000000 / map.MapInfo.Scale));
                                            }
                                            if (runwayIdFont == null || runwayIdFont.Size != fontSize) {
                                                runwayIdFont = BitmapFont.FontCache.Load("serif", fontSize, FontStyle.Regular);
                                            }
                                            fontSize = (int)Math.Round(FontScaling.layoutScale * fontSize);
                                            if (fontSize >= 16) {
                                                // The angle runs from the reciprocal-end start
                                                // toward the base-end start. The reciprocal ID is
                                                // pushed past its end at angle + 180 and the base ID
                                                // past the other end, by twice the font size
                                                // horizontally and the font size vertically, plus 25
                                                // pixels at low zoom levels.
                                                int angle = Convert.ToInt32(Utilities.Geo.RadiansToDegrees(Math.Atan2(endPoint.Y - screenPoint.Y, (double)(endPoint.X - screenPoint.X))));
                                                int labelOffset = 0;
                                                if (map.MapInfo.ZoomLevel <= AirportLayer.DeferredLabelsZoomLevel) {
                                                    labelOffset = 25;
                                                }
                                                screenPoint.X = Convert.ToInt32(screenPoint.X + (fontSize * 2 + labelOffset) * MathUtil.CosDegrees(angle + 180));
                                                screenPoint.Y = Convert.ToInt32(screenPoint.Y + (fontSize + labelOffset) * MathUtil.SinDegrees(angle + 180));
                                                endPoint.X = Convert.ToInt32(endPoint.X + (fontSize * 2 + labelOffset) * MathUtil.CosDegrees(angle));
                                                endPoint.Y = Convert.ToInt32(endPoint.Y + (fontSize + labelOffset) * MathUtil.SinDegrees(angle));
                                                ExtendedRunwayLayer extendedRunways = AviationMap.Instance.ExtendedRunwayLayer;
                                                bool drawBaseEndId = true;
                                                bool drawReciprocalEndId = true;
                                                // When the extended-runway layer covers this
                                                // airport, an end the layer already lists is not
                                                // labelled again here; ends it does not list still
                                                // get their ID.
                                                if (extendedRunways.Contains(airportCode)) {
                                                    drawBaseEndId = !extendedRunways.Contains(airportCode, runway.BaseEndID);
                                                    drawReciprocalEndId = !extendedRunways.Contains(airportCode, runway.ReciprocalEndID);
                                                }
                                                if (drawReciprocalEndId) {
                                                    DrawRunwayId(map, runway.ReciprocalEndID, screenPoint.X, screenPoint.Y, deferLabels);
                                                }
                                                if (drawBaseEndId) {
                                                    DrawRunwayId(map, runway.BaseEndID, endPoint.X, endPoint.Y, deferLabels);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Public ATC, public non-ATC and private airports each get their own pair of
                    // scale thresholds; the rest of the decision is in DrawAirportSymbol.
                    if (airport.IsPublic) {
                        if (airport.HasAtc == Bool3.Yes) {
                            DrawAirportSymbol(map, airport, symbolBrush, showAtcId, showAtcName, labelX, labelY);
                        } else {
                            DrawAirportSymbol(map, airport, symbolBrush, showPublicId, showPublicName, labelX, labelY);
                        }
                    } else {
                        DrawAirportSymbol(map, airport, symbolBrush, showPrivateId, showPrivateName, labelX, labelY);
                    }
                }
                // An abort stops the loop but not the steps after it, so airports handled so far
                // still get stamped and labelled.
                if (map.AbortRendering) {
                    break;
                }
            }
            // Each colour group is stamped with one BlitPixels call, converting the pen or brush
            // colour to a 565 pixel value. Outline and filled stamps use the images chosen from
            // this frame's symbol width.
            if (this.nonAtcSymbolPoints.Count > 0) {
                ImageUtility.BlitPixels(map.ImageManager.BaseImage, this.nonAtcSymbolPoints, outlineImage, ImageUtility.Color565.FromColor(this.nonAtcPen.CurrentColor));
            }
            if (this.atcSymbolPoints.Count > 0) {
                ImageUtility.BlitPixels(map.ImageManager.BaseImage, this.atcSymbolPoints, outlineImage, ImageUtility.Color565.FromColor(this.atcPen.CurrentColor));
            }
            if (this.nonAtcFilledPoints.Count > 0) {
                ImageUtility.BlitPixels(map.ImageManager.BaseImage, this.nonAtcFilledPoints, filledImage, ImageUtility.Color565.FromColor(AirportLayer.NonAtcBrush.ActiveColor));
            }
            if (this.atcFilledPoints.Count > 0) {
                ImageUtility.BlitPixels(map.ImageManager.BaseImage, this.atcFilledPoints, filledImage, ImageUtility.Color565.FromColor(AirportLayer.AtcBrush.ActiveColor));
            }
            if (isPanning == false) {
                // Over 69 labels in total discards the secondary labels and keeps only the primary
                // ones. The pending labels are appended after the placed ones, so they come later
                // in both overlap resolution and drawing.
                int labelCount = this.placedLabels.Count + this.pendingLabels.Count;
                if (labelCount > 0) {
                    if (labelCount > 69) {
                        this.placedLabels.Clear();
                    }
                    this.placedLabels.AddRange(this.pendingLabels);
                    this.pendingLabels.Clear();
                    this.DrawPlacedLabels(map);
                }
            }
        }

        /// <summary>
        /// First nudges overlapping labels apart, then draws each code at its bounds in the
        /// palette's airport text colour, skipping the airport tied to a previewed procedure.
        /// </summary>
        private void DrawPlacedLabels(Map map)
        {
            Bitmap bitmap = map.ImageManager.BaseImage;
            Color color = (Color)map.MapInfo.Palette.AirportTextColor;
            int lastIndex = this.placedLabels.Count - 1;
            for (int i = 0; i <= lastIndex; i++) {
                // When more than 69 labels remain, overlap resolution is skipped entirely and
                // labels are drawn where they were placed.
                if (this.placedLabels.Count > 69) { break; }
                if (this.placedLabels.Count > 1) {
                    List<AirportLayer.PlacedLabel>.Enumerator enumerator = this.placedLabels.GetEnumerator();
                    AirportLayer.PlacedLabel label = this.placedLabels[i];
                    Rectangle rectangle = label.Bounds;
                    bool overlapped = false;
                    while (enumerator.MoveNext()) {
                        AirportLayer.PlacedLabel other = enumerator.Current;
                        // Each label is tested against every label in the list. It is skipped
                        // against itself, and also against any other label with the same airport
                        // code. Later comparisons use the already-moved rectangle, so one label
                        // can be pushed several times.
                        if (rectangle.IntersectsWith(other.Bounds) && label.AirportCode != other.AirportCode) {
                            overlapped = true;
                            MathUtil.ResolveRectangleOverlap(ref rectangle, other.Bounds);
                        }
                    }
                    if (overlapped) {
                        label.Bounds = rectangle;
                        this.placedLabels[i] = label;
                    }
                }
            }
            Airport.Header assticiatedAirport;
            bool isPreview;
            // Preview skipping applies only in preview mode with a procedure whose associated
            // airport is not null; otherwise every label is drawn.
            if (AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview && AviationMap.Instance.PreviewedProcedure != null) {
                 isPreview = true;
            } else {
                isPreview = false;
            }
            assticiatedAirport = isPreview ? AviationMap.Instance.PreviewedProcedure.Airport.GetAssociatedAirport(false) : Airport.Header.Null;
            if (assticiatedAirport.IsNull) {
                isPreview = false;
            }
            List<AirportLayer.PlacedLabel>.Enumerator enumerator2 = this.placedLabels.GetEnumerator();
            while (enumerator2.MoveNext()) {
                AirportLayer.PlacedLabel current = enumerator2.Current;
                // In preview, the previewed procedure's airport code is not drawn here.
                if ( !isPreview || ( current.AirportCode != assticiatedAirport.AirportCode)) {
                    BitmapFont font;
                    if (current.UsesLargeFont) {
                        font = this.secondaryLabelFont;
                    } else {
                        font = this.primaryLabelFont;
                    }
                    BitmapFont.FontRenderer.DrawText(current.AirportCode, font, bitmap, color, current.Bounds.X, current.Bounds.Y, 1.0f);
                }
            }
        }


        /// <summary>
        /// Needs ActiveInstance and its runway ID font to be set, which the Render that queued the
        /// labels guarantees. Every queued label is drawn with an outline and the queue is then
        /// emptied.
        /// </summary>
        public static void DrawDeferredLabels(Map map)
        {
            if (AirportLayer.deferredLabels.Count == 0) {
                return;
            }
            List<AirportLayer.DeferredLabel>.Enumerator enumerator = AirportLayer.deferredLabels.GetEnumerator();
            while (enumerator.MoveNext()) {
                AirportLayer.DeferredLabel label = enumerator.Current;
                AirportLayer.ActiveInstance.DrawRunwayIdText(map, label.Text, label.X, label.Y, true);
            }
            AirportLayer.deferredLabels.Clear();
        }

        /// <summary>
        /// Only IDs at scales below 69000 are queued, and the same IDs are drawn with an outline
        /// now as well unless deferOnly is set. At other scales with deferOnly set, the ID is
        /// neither queued nor drawn.
        /// </summary>
        private void DrawRunwayId(Map map, string runwayId, int x, int y, bool deferOnly)
        {
            bool outlined = map.MapInfo.Scale < 69000;
            if (outlined) {
                AirportLayer.DeferredLabel label = default(AirportLayer.DeferredLabel);
                label.Text = runwayId;
                label.X = x;
                label.Y = y;
                AirportLayer.deferredLabels.Add(label);
            }
            if (!deferOnly) {
                this.DrawRunwayIdText(map, runwayId, x, y, outlined);
            }
        }

        /// <summary>
        /// Centres the text on x and y using the measured line size with integer halving. The
        /// outline, 2 pixels wide in the palette outline colour, is used only when requested and
        /// the map is not panning.
        /// </summary>
        private void DrawRunwayIdText(Map map, string text, int x, int y, bool outlined)
        {
            Size size = this.runwayIdFont.MeasureLine(text);
            PointF pointF = new PointF(x - size.Width / 2, y - size.Height / 2);
            if (!map.isPanningMap && outlined) {
                BitmapFont.FontRenderer.DrawWithOutline(text, this.runwayIdFont, map.ImageManager.BaseImage, (Color)map.MapInfo.Palette.AirportTextColor, (Color)map.MapInfo.Palette.AirportTextOutlineColor, (int)Math.Truncate((double)pointF.X), (int)Math.Truncate((double)pointF.Y), 2, 1f);
                return;
            }
            BitmapFont.FontRenderer.DrawText(text, this.runwayIdFont, map.ImageManager.BaseImage, (Color)map.MapInfo.Palette.AirportTextColor, (int)Math.Truncate((double)pointF.X), (int)Math.Truncate((double)pointF.Y), 1f);
        }

        /// <summary>
        /// Public or ATC airports, and private military-owned ones, get a primary label; all others
        /// get a secondary label. Only the identifier flag affects the result.
        /// </summary>
        internal void DrawAirportSymbol(Map map, Airport.Info airport, ThemeBrush brush, bool showIdentifier, bool showName, int x, int y)
        {
            if (airport.IsPublic || airport.HasAtc == Bool3.Yes) {
                this.AddPrimaryLabel(map, airport, brush, showIdentifier, showName, x, y);
                return;
            }
            if (airport.OwnershipType == Airport.OwnershipType.MilitaryOwned) {
                this.AddPrimaryLabel(map, airport, brush, showIdentifier, showName, x, y);
            } else {
                this.AddSecondaryLabel(map, airport, brush, showIdentifier, showName, x, y);
            }
        }

        /// <summary>
        /// Secondary labels go straight into placedLabels, which are dropped when the frame exceeds
        /// 69 labels. The text is centred horizontally on x with its top edge at y.
        /// </summary>
        private void AddSecondaryLabel(Map map, Airport.Info airport, ThemeBrush brush, bool showIdentifier, bool showName, int x, int y)
        {
            if (showIdentifier) {
                Size size = this.secondaryLabelFont.MeasureLine(airport.AirportCode);
                AirportLayer.PlacedLabel label = default(AirportLayer.PlacedLabel);
                Rectangle rectangle = new Rectangle(x - size.Width / 2, y, size.Width, size.Height);
                label.Bounds = rectangle;
                label.AirportCode = airport.AirportCode;
                label.UsesLargeFont = true;
                this.placedLabels.Add(label);
            }
        }

        /// <summary>
        /// Primary labels wait in pendingLabels and are always kept when the merge at the end of
        /// Render clears the secondary ones.
        /// </summary>
        private void AddPrimaryLabel(Map map, Airport.Info airport, ThemeBrush brush, bool showIdentifier, bool showName, int x, int y)
        {
            if (showIdentifier) {
                Size size = this.primaryLabelFont.MeasureLine(airport.AirportCode);
                AirportLayer.PlacedLabel label = default(AirportLayer.PlacedLabel);
                Rectangle rectangle = new Rectangle(x - (size.Width >> 1), y, size.Width, size.Height);
                label.Bounds = rectangle;
                label.AirportCode = airport.AirportCode;
                label.UsesLargeFont = false;
                this.pendingLabels.Add(label);
            }
        }

        /// <summary>
        /// Places the airport code at a small fixed distance from the airport, larger for
        /// hard-surface or public airports, along the negated map rotation, as a mandatory map
        /// label. An empty code adds nothing.
        /// </summary>
        internal void DrawAirportLabel(Map map, Airport.Info airport, ThemeBrush brush, bool showIdentifier, bool showName, int x, int y)
        {
            Distance offsetDistance = Distance.Zero;
            string text = "";
            if (showIdentifier || showName) {
                text = airport.AirportCode;
                if (text != string.Empty) {
                    if (airport.HasHardSurface || airport.IsPublic) {
                        offsetDistance = Distance.FromNauticalMiles(0.0008726646259971648);
                    } else {
                        offsetDistance = Distance.FromNauticalMiles(0.0005817764173314432);
                    }
                    Coordinate location = Utilities.Geo.FindCoordinateAtDistanceAndBearing(airport.Location, offsetDistance, map.Projection.Rotation.NegativeAngle());
                    map.AddLabel(text, location, Map.LabelImportance.Mandatory, Map.LabelSize.Normal, brush, null, null);
                }
            }
        }

        /// <summary>
        /// Uses the same scale thresholds as Render, but reads the raw map scale, with no preview
        /// doubling and no panning check. When only the name qualifies, the label text stays empty.
        /// </summary>
        internal void DrawAirportNameLabel(Map map, Airport.Info airport, ThemeBrush brush)
        {
            int smallOffset;
            int largeOffset;
            string text = "";
            bool showName;
            bool showIdentifier;
            if (airport.IsPublic) {
                if (airport.HasAtc == Bool3.Yes) {
                    showName = (map.MapInfo.Scale < 900000);
                    showIdentifier = (map.MapInfo.Scale < 1200000);
                } else {
                    showIdentifier = (map.MapInfo.Scale < 800000);
                    showName = (map.MapInfo.Scale < 600000);
                }
            } else {
                showIdentifier = (map.MapInfo.Scale < 300000);
                showName = (map.MapInfo.Scale < 250000);
            }
            showIdentifier = (showIdentifier && this.ShowIdentifier != TriState.False);
            showName = (showName && this.ShowName != TriState.False);
            if (showIdentifier || showName) {
                if (showIdentifier) {
                    text = airport.AirportCode;
                }
                // The fixed offsets round to 24576 and 16384 latitude base units.
                largeOffset = (int)Math.Round(24575.999959621615);
                smallOffset = (int)Math.Round(16383.999973081074);
                // Hard-surface or public airports use offset largeOffset, the others smallOffset, both in latitude
                // base units.
                int offset = (airport.HasHardSurface || airport.IsPublic) ? largeOffset : smallOffset;
                Coordinate1 latitude = Coordinate1.FromBaseUnits(airport.Location.Latitude.BaseUnits - offset);
                List<AirportRunway.Info>.Enumerator enumerator = airport.Runways.GetEnumerator();
                while (enumerator.MoveNext()) {
                    AirportRunway.Info current = enumerator.Current;
                    // The label latitude drops to the smallest valid nonzero runway-end latitude
                    // that is below the offset start, so the label lands at the lowest runway end
                    // when one reaches further than the default offset.
                    if (current.ReciprocalEndRunwayStart.IsValid && current.ReciprocalEndRunwayStart.Latitude.BaseUnits != 0 && current.ReciprocalEndRunwayStart.Latitude.BaseUnits < latitude.BaseUnits) {
                        latitude = current.ReciprocalEndRunwayStart.Latitude;
                    }
                    if (current.BaseEndRunwayStart.IsValid && current.BaseEndRunwayStart.Latitude.BaseUnits != 0
                        && current.BaseEndRunwayStart.Latitude.BaseUnits < latitude.BaseUnits)
                    {
                        latitude = current.BaseEndRunwayStart.Latitude;
                    }
                }
                Coordinate location = new Coordinate(latitude, airport.Location.Longitude);
                map.AddLabel(text, location, Map.LabelImportance.Mandatory, Map.LabelSize.Normal, brush, null, null);
            }
        }
    }
    #endregion
}
