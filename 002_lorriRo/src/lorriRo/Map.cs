/*
 * Holds the main map's view state and the geometry helpers its layers draw with. A Map owns an
 * image-layer manager with a translucent overlay and an elevation overlay, two Mercator2
 * projections, and a RenderInfo that describes the current view. Auto-centering turns GPS speed
 * and course into a pixel offset through GetProjectedTrackOffset, which keeps debounce state in
 * static members shared by every Map, and then either sets MapInfo.CenterLocation or starts a
 * zoom-pan animation. The elevation overlay pulses by stepping its alpha through a factor table
 * every 256 ms, and RenderThrobbingLayer recombines the layers only when that alpha changes, then
 * draws the labels queued by AddLabel. Drawing and GreatCirclePath project coordinates to screen
 * points, place labels so they do not overlap, and sample great-circle paths, linearly for short
 * spans and with unit-vector rotation otherwise.
 */
namespace lorriRo
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Text;

    public partial class Map : IDisposable
    {
        /// <summary>
        /// Backing flag for AbortRendering.
        /// </summary>
        private bool m_ShouldAbortRendering;
        public bool Rendering;
        // Set by a layer that moved MapInfo.CenterLocation during a render, so the map is drawn again there.
        public bool RequeryPending;
        /// <summary>
        /// View description for the current render: center, GPS state and scale, plus the
        /// geographic extent and distances that UpdateMapInfoDimensions derives from the projected
        /// screen corners.
        /// </summary>
        public RenderInfo MapInfo;
        internal bool TactileResponse;
        /// <summary>
        /// Projection converts between coordinates and pixels for drawing, for the
        /// bounding-rectangle helpers, for UpdateMapInfoDimensions and for the true-north
        /// measurement. ZeroProjection is a second Mercator2 instance that AutoCenterOnLocation
        /// uses to turn a pixel offset into the new center coordinate.
        /// </summary>
        public MapProjection Projection;
        public MapProjection ZeroProjection;
        public ImageLayerManager ImageManager;
        /// <summary>
        /// Covers the full image when the map is built with transparent layers, otherwise it is
        /// 1×1. mapGraphics draws onto it, and TransOverlayLayer composites it using the airspace
        /// opacity setting that is read at construction.
        /// </summary>
        internal AlphaBitmap transOverlayBitmap;
        internal Graphics mapGraphics;
        public ImageLayerManager.ImageLayer TransOverlayLayer;
        /// <summary>
        /// Terrain highlight overlay. UpdateThrobbingLayerInternal pulses the alpha of its layer,
        /// and UpdateThrobbingLayer hides that layer while the map is being panned.
        /// </summary>
        public AlphaBitmap ElevationsOverlay;
        public ImageLayerManager.ImageLayer ElevationsOverlayLayer;
        internal bool isPanningMap;
        /// <summary>
        /// AutoCenterOnLocation passes this as the maxDistanceSpeed argument of
        /// GetProjectedTrackOffset.
        /// </summary>
        public static Speed AutoCenterMaxSpeed;
        /// <summary>
        /// Share of half the screen that the look-ahead offset may cover. The constructor turns it
        /// into AutoCenterMaxXOffset and AutoCenterMaxYOffset.
        /// </summary>
        public static double AutoCenterMaxOffsetRatio;
        public int AutoCenterMaxXOffset;
        public int AutoCenterMaxYOffset;
        /// <summary>
        /// Half-width and half-height in pixels of the box that FindBoundingRectangle covers when
        /// no span is given. 30 gives a 60×60 box.
        /// </summary>
        public static Point DefaultSelectionPixelExtent;
        /// <summary>
        /// Set to the first Map constructed. Later instances leave it unchanged.
        /// </summary>
        public static Map Instance;
        /// <summary>
        /// When this is false, or when the KeepAircraftCenteredInFlight setting is on,
        /// GetProjectedTrackOffset adds no look-ahead. It then returns only the focal offset, or
        /// zero when there is no center modifier.
        /// </summary>
        public static bool IsTrackingOffsetEnabled;
        /// <summary>
        /// One-shot request. It lets the next GetProjectedTrackOffset call bypass the three-second
        /// still/moving debounce and allow animation. That call reads it and clears it.
        /// </summary>
        public static bool MakeNextTrackOffsetImmediate;
        /// <summary>
        /// Multicast callbacks added by ExecuteOnNextRender while holding the RenderActionLock.
        /// </summary>
        private Action<RenderRequest> m_RenderAction;
        public int RenderCount;
        /// <summary>
        /// Cached answer returned by GetAirportClosestToCenter between its throttled area searches.
        /// </summary>
        private Airport.Header m_PreviousAirportClosestToCenter;
        /// <summary>
        /// Earliest application time for the next area search in GetAirportClosestToCenter. Each
        /// search moves it two seconds ahead.
        /// </summary>
        public Time TimeToSearchForClosestAirportToCenter;
        private int ThrobbingAlertLevel;
        private bool ThrobbingAlertLevelChanged;
        /// <summary>
        /// Current step of the pulse cycle, one step per 256 ms elapsed. It indexes
        /// ThrobbingFactors or ThrobbingFactorsNight.
        /// </summary>
        public int ThrobbingCycleIndex;
        private bool throbbingLayerEnabled;
        /// <summary>
        /// Alert level used by the pulse. Level 0 halves each factor, as does being inside the
        /// current airport zone by day. Level 1 scales each factor by three quarters. Any other
        /// level keeps the factor whole.
        /// </summary>
        public int TerrainAlertLevel;
        /// <summary>
        /// Slowest layer result passed to AddLayerResult so far. Only a strictly slower result
        /// replaces it.
        /// </summary>
        private LayerResult slowestLayerResult;
        private string throbbingStateKeyFAS;
        /// <summary>
        /// Queue of labels added by AddLabel. DrawLabels draws them and then swaps in an empty
        /// list.
        /// </summary>
        internal List<Label> labels = new List<Label>();
        /// <summary>
        /// Alpha for each of the ten 256 ms steps of a daytime pulse cycle, before alert-level and
        /// opacity scaling. A cycle lasts about 2.56 s. In the night table the last six steps are
        /// zero, so the overlay is fully transparent for part of each cycle.
        /// </summary>
        public int[] ThrobbingFactors = new int[] { 120, 120, 120, 120, 40, 40, 40, 40, 40, 40 };
        public int[] ThrobbingFactorsNight = new int[] { 40, 40, 40, 40, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Start of the current pulse cycle. UpdateThrobbingLayerInternal moves it to the present
        /// time when the step index runs past the end of the factor table.
        /// </summary>
        public Time ThrobbingCycleStartTime = Time.MinimumValue;
        /// <summary>
        /// When false, the step index stays at 0, so the alpha holds at the first factor.
        /// </summary>
        public bool IsThrobbing = true;
        /// <summary>
        /// Starts at -1 so it differs from the default alert level of 0. The first update therefore
        /// always recomputes the alpha.
        /// </summary>
        private int lastThrobbingAlertLevel = -1;
        /// <summary>
        /// After this time the alpha is recomputed even without a step or level change. Each
        /// recompute sets it 700 ms ahead.
        /// </summary>
        private Time ThrobbingAlertLevelChangeLimit = Time.MinimumValue;

        public event Action DeferredDrawAction;

        public static event Action<Map> BeforeMapRender;

        public static event Action<Map> MapRendered;

        /// <summary>
        /// Sets the shared auto-center limits and resets the track-offset state that
        /// GetProjectedTrackOffset carries between calls. After the reset, offset mode is off, no
        /// mode switch is pending and no previous course is known.
        /// </summary>
        static Map()
        {
            AutoCenterMaxSpeed = Speed.FromKnots(40);
            // Compact layouts keep the look-ahead within 36% of the half-screen; other layouts
            // allow 45%.
            AutoCenterMaxOffsetRatio = Constants.IsCompactLayout ? 0.36 : 0.45;
            DefaultSelectionPixelExtent = new Point(30, 30);
            IsTrackingOffsetEnabled = true;
            IsTrackOffsetEnabled = false;
            NextTimeToJumpTrackOffset = Time.Null;
            PreviousProjectionCourse = Angle.Null;
            MakeNextTrackOffsetImmediate = false;
        }

        /// <summary>
        /// Builds the image manager, both overlays and their layers, both projections and the table
        /// of rotated screen sizes. bootLog may be null, in which case the progress markers are
        /// skipped. The first instance becomes Map.Instance.
        /// </summary>
        public Map(int width, int height, Application.BootLog bootLog, bool hasTransparentLayers)
        {
            if (Instance == null)
            {
                Instance = this;
            }
            this.ImageManager = new ImageLayerManager("MainMap", width, height, false);
            // Example: an 800-pixel-wide image with a ratio of 0.45 gives 400 × 0.45 = 180 pixels
            // of horizontal look-ahead. The vertical limit is computed the same way from the
            // height.
            this.AutoCenterMaxXOffset = (int) ((this.ImageManager.Size.Width / 2) * AutoCenterMaxOffsetRatio);
            this.AutoCenterMaxYOffset = (int) ((this.ImageManager.Size.Height / 2) * AutoCenterMaxOffsetRatio);
            if (bootLog != null)
            {
                bootLog.Add("initialize-image-manager");
            }
            // Without transparent layers, both overlays are backed by a 1×1 bitmap. They are still
            // added to the image manager, so the layer references are never null after
            // construction.
            Size size = hasTransparentLayers ? this.ImageManager.Size : new Size(1, 1);
            this.transOverlayBitmap = new AlphaBitmap("TransOverlayBitmap", Bitmaps.Create(StringTable.Lookup(102776), size.Width, size.Height, Bitmaps.PixelFormat));
            this.transOverlayBitmap.TransparentColor = (Color) iColors.DefaultTransparent;
            this.mapGraphics = Graphics.FromImage(this.transOverlayBitmap.Bitmap);
            int transOverlayAlpha = AppState.AppSettings.MapAirspaceOpacity256;
            this.ImageManager.AddOverlay(ref this.TransOverlayLayer, "TransOverlayBitmap", this.transOverlayBitmap, transOverlayAlpha, 0, 0);
            // Bitmap3 takes the height before the width.
            MapLayers.ElevationHighlightsLayer.Bitmap3 bitmap = new MapLayers.ElevationHighlightsLayer.Bitmap3(size.Height, size.Width);
            this.ElevationsOverlay = new AlphaBitmap("ElevationsOverlay", (AlphaBitmap.BitmapPixels) bitmap);
            this.ElevationsOverlay.TransparentColor = (Color) iColors.DefaultTransparent;
            // The elevation layer starts at half the daytime terrain opacity.
            // UpdateThrobbingLayerInternal replaces this alpha on its first recompute.
            int throbbingAlpha256 = AppState.AppSettings.MapTerrainOpacity256 >> 1;
            this.ImageManager.AddOverlay(ref this.ElevationsOverlayLayer, "ElevationsOverlay", this.ElevationsOverlay, throbbingAlpha256, 0, 0);
            if (this.MapInfo == null)
            {
                this.MapInfo = new RenderInfo();
            }
            if (bootLog != null)
            {
                bootLog.Add("initialize-maploc");
            }
            this.Projection = new MapProjection.Mercator2();
            this.ZeroProjection = new MapProjection.Mercator2();
            if (bootLog != null)
            {
                bootLog.Add("initialize-projection");
            }
            // Stores the size of the width×height screen rectangle rotated by each whole degree
            // from -180 to 180, 361 entries in all. Each entry is |w·cos|+|h·sin| by
            // |w·sin|+|h·cos|, rounded. Example: 400×300 gives 400×300 at 0°, 300×400 at ±90°, and
            // about 495×495 at 45°.
            this.TrackOffsets = new Dictionary<int, Size>();
            Angle angle = new Angle();
            for (int i = -180; i <= 180; i++)
            {
                angle.Degrees = i;
                double sin = angle.SinOf();
                double cos = angle.CosOf();
                int boxWidth = (int) (0.5 + Math.Abs((double) (width * cos)) + Math.Abs((double) (height * sin)));
                int boxHeight = (int) (0.5 + Math.Abs((double) (width * sin)) + Math.Abs((double) (height * cos)));
                this.TrackOffsets.Add(i, new Size(boxWidth, boxHeight));
            }
        }

        /// <summary>
        /// Uses DefaultSelectionPixelExtent, which gives a 60×60-pixel box around center.
        /// </summary>
        public GeoRectangle FindBoundingRectangle(Coordinate center)
        {
            return this.FindBoundingRectangle(center, DefaultSelectionPixelExtent);
        }

        /// <summary>
        /// Projects center to pixels, converts the four corners of a box reaching halfSpan pixels
        /// each way back to coordinates, and builds the GeoRectangle from all four. Screen y grows
        /// downward, so centerY + halfSpan.Y is the bottom edge.
        /// </summary>
        public GeoRectangle FindBoundingRectangle(Coordinate center, Point halfSpan)
        {
            int centerX;
            this.Projection.CoordToScreenXY(center, out centerX, out int centerY);
            Coordinate bottomLeft = this.ScreenXYToCoord(centerX - halfSpan.X, centerY + halfSpan.Y);
            Coordinate topLeft = this.ScreenXYToCoord(centerX - halfSpan.X, centerY - halfSpan.Y);
            Coordinate topRight = this.ScreenXYToCoord(centerX + halfSpan.X, centerY - halfSpan.Y);
            Coordinate bottomRight = this.ScreenXYToCoord(centerX + halfSpan.X, centerY + halfSpan.Y);
            return new GeoRectangle(new Coordinate[] { topRight, topLeft, bottomRight, bottomLeft });
        }

        private Coordinate ScreenXYToCoord(int xPixel, int yPixel)
        {
            return this.Projection.ScreenXYToCoord(xPixel, yPixel);
        }

        /// <summary>
        /// Request to stop a render in progress. The setter writes the value only when it differs
        /// from the current one.
        /// </summary>
        public bool AbortRendering
        {
            get
            {
                return this.m_ShouldAbortRendering;
            }
            set
            {
                if (value != this.m_ShouldAbortRendering)
                {
                    this.m_ShouldAbortRendering = value;
                }
            }
        }

        /// <summary>
        /// Computes the pixel offset from the aircraft to the map center for auto-centering. When
        /// the aircraft is still, it returns the focal offset or zero. When it is moving, it adds a
        /// look-ahead along the course, up to the given maxima. Changes between still and moving
        /// are debounced for three seconds unless MakeNextTrackOffsetImmediate was set.
        /// allowAnimation tells the caller whether it may animate. It is set by an immediate
        /// request, by a mode switch, or by a north-up course change of 3° or more.
        /// </summary>
        public static Point GetProjectedTrackOffset(Speed speed, Angle course, bool trackUpMode, int maxXOffsetPixels, int maxYOffsetPixels, Speed maxDistanceSpeed, out bool allowAnimation)
        {
            // The one-shot flag is read and cleared before any return, so it affects only this
            // call, whichever path it takes.
            bool makeImmediate = MakeNextTrackOffsetImmediate;
            MakeNextTrackOffsetImmediate = false;
            allowAnimation = makeImmediate;
            AviationMap instance = AviationMap.Instance;
            // With the tracking offset off, or the aircraft kept centered, there is no look-ahead.
            // With a center modifier, the focal offset is used, rotated by the course in track-up
            // mode.
            if (!IsTrackingOffsetEnabled || AppState.AppSettings.KeepAircraftCenteredInFlight)
            {
                if (instance.CenterModifier != null)
                {
                    if (trackUpMode)
                    {
                        PreviousProjectionCourse = course;
                        Point focalOffset = instance.GetScreenFocalOffset();
                        // Standard 2-D rotation of the focal offset by the course: (x·cos − y·sin,
                        // x·sin + y·cos). Example: a focal offset of (0, 100) at a course of 90°
                        // becomes (−100, 0).
                        return new Point(Convert.ToInt32((course.CosOf() * focalOffset.X) - (course.SinOf() * focalOffset.Y)), Convert.ToInt32((course.SinOf() * focalOffset.X) + (course.CosOf() * focalOffset.Y)));
                    }
                    return instance.GetScreenFocalOffset();
                }
                return new Point(0, 0);
            }
            // Hysteresis on speed. Once offset mode is on, it counts as moving down to 2 knots,
            // but it needs 5 knots to turn on. Example: at 3 knots an active offset is kept, but
            // an inactive one does not start.
            int minimumKnots = IsTrackOffsetEnabled ? 2 : 5;
            bool isMoving = speed.Knots >= minimumKnots;
            Point offset = new Point();
            // With a center modifier, track-up returns the rotated focal offset with no
            // look-ahead, and a still aircraft gets the plain focal offset. A moving aircraft gets
            // a base offset toward the modified screen center along one axis, and that axis's
            // look-ahead limit is halved.
            if (instance.CenterModifier != null)
            {
                if (trackUpMode)
                {
                    PreviousProjectionCourse = course;
                    Point focalOffset = instance.GetScreenFocalOffset();
                    return new Point(Convert.ToInt32((course.CosOf() * focalOffset.X) - (course.SinOf() * focalOffset.Y)), Convert.ToInt32((course.SinOf() * focalOffset.X) + (course.CosOf() * focalOffset.Y)));
                }
                if (!isMoving)
                {
                    return instance.GetScreenFocalOffset();
                }
                Point screenCenter = instance.GetModifiedScreenCenter();
                if (Constants.IsPortraitMode)
                {
                    // In portrait the modified center shifts vertically, so the vertical limit is
                    // halved. In landscape the horizontal one is halved instead.
                    offset.Y = (Constants.Height >> 1) - screenCenter.Y;
                    maxYOffsetPixels >>= 1;
                }
                else
                {
                    offset.X = (Constants.Width >> 1) - screenCenter.X;
                    maxXOffsetPixels >>= 1;
                }
            }
            // A change between still and moving is delayed. The first disagreeing call arms a
            // timer three seconds out, and the previous mode is kept until it expires. Then, or at
            // once on an immediate request, the mode flips, the timer clears and animation is
            // allowed. If speed agrees with the old mode again in the meantime, the timer stays
            // armed, so a later disagreement can flip as soon as its time has passed.
            if (isMoving != IsTrackOffsetEnabled)
            {
                if (NextTimeToJumpTrackOffset.IsNull)
                {
                    NextTimeToJumpTrackOffset = Time.ApplicationTime + Time.FromSeconds(3);
                }
                if ((Time.ApplicationTime < NextTimeToJumpTrackOffset) && !makeImmediate)
                {
                    isMoving = IsTrackOffsetEnabled;
                }
                else
                {
                    NextTimeToJumpTrackOffset = Time.Null;
                    IsTrackOffsetEnabled = isMoving;
                    allowAnimation = true;
                }
            }
            // Still after the debounce: only the base offset is returned, which is zero without a
            // center modifier.
            if (!isMoving)
            {
                return offset;
            }
            int xOffset;
            int yOffset;
            // Track-up uses the current course directly, and both components scale by
            // maxYOffsetPixels. Sin gives x and negative cos gives y, because screen y grows
            // downward.
            if (trackUpMode)
            {
                PreviousProjectionCourse = course;
                xOffset = Convert.ToInt32(PreviousProjectionCourse.SinOf() * maxYOffsetPixels);
                yOffset = -Convert.ToInt32(PreviousProjectionCourse.CosOf() * maxYOffsetPixels);
            }
            else
            {
                // North-up updates the course used for the offset only when the new course differs
                // by 3° or more, measured the short way round. Small course wobbles therefore
                // leave the center where it is. Example: previous 359° and new 2° gives |357|,
                // then 360 − 357 = 3, so it updates. Previous 10° and new 12° keeps 10°.
                if (PreviousProjectionCourse.IsNull)
                {
                    PreviousProjectionCourse = course;
                }
                int courseChange = (int)Math.Round(Math.Abs(PreviousProjectionCourse.Degrees - course.Degrees));
                if (courseChange > 180)
                {
                    courseChange = 360 - courseChange;
                }
                if (courseChange >= 3)
                {
                    PreviousProjectionCourse = course;
                    allowAnimation = true;
                }
                // Example: course 90° with limits of 180 by 135 gives (180, 0), which puts the
                // center east of the aircraft. Course 0° gives (0, −135), which puts it to the
                // north.
                xOffset = Convert.ToInt32(PreviousProjectionCourse.SinOf() * maxXOffsetPixels);
                yOffset = -Convert.ToInt32(PreviousProjectionCourse.CosOf() * maxYOffsetPixels);
            }
            offset.X += xOffset;
            offset.Y += yOffset;
            // Stored only on the moving path. The early returns leave it unchanged.
            PreviousTrackOffset = offset;
            return offset;
        }

        /// <summary>
        /// Moves MapInfo.CenterLocation to the aircraft position shifted by the track offset,
        /// either at once or through a zoom-pan animation. It does nothing for an invalid location,
        /// while an animation is running, when the center would not change, or when the move is
        /// under one pixel.
        /// </summary>
        private void AutoCenterOnLocation(Coordinate location, Speed speed, Angle course, bool trackUpMode)
        {
            if (!location.IsValid || AviationMap.Instance.ZPAnimator.IsAnimating)
            {
                return;
            }
            bool allowAnimation;
            Point offset = GetProjectedTrackOffset(speed, course, trackUpMode, this.AutoCenterMaxXOffset, this.AutoCenterMaxYOffset, AutoCenterMaxSpeed, out allowAnimation);
            // The pixel offset is converted with ZeroProjection, not Projection.
            Coordinate center = Drawing.FindOffsetLatLon(location, offset, this.ZeroProjection);
            if (this.MapInfo.CenterLocation == center)
            {
                return;
            }
            Distance distance = center.FindDistance(this.MapInfo.CenterLocation);
            // Rough size of the move in pixels. Example: 1000 feet with PixelSize_Inches of 59
            // gives 6000 / 60 = 100 pixels. The +1 stops a zero pixel size from causing a division
            // by zero.
            int pixelsMoved = (distance.Feet * 6) / (1 + this.MapInfo.PixelSize_Inches);
            if (pixelsMoved < 1)
            {
                return;
            }
            // Only medium moves are animated. On compact layouts that means more than 70 and fewer
            // than 500 pixels, otherwise 120 to 800. The move must also be allowed, no
            // resume-tracking scale may be pending, and the earliest animation time must have
            // passed. Smaller and larger moves jump straight to the new center.
            int maxAnimatedPixels = Constants.IsCompactLayout ? 500 : 800;
            int minAnimatedPixels = Constants.IsCompactLayout ? 70 : 120;
            if (allowAnimation && (pixelsMoved > minAnimatedPixels) && (pixelsMoved < maxAnimatedPixels) && (AviationMap.Instance.ResumeTrackingScale == 0) && (Time.ApplicationTime > AviationMap.Instance.EarliestTimeToZoomPanAnimate))
            {
                // The duration in seconds is 1% of the pixel count, clamped to 1.2–5 s. Example:
                // 300 pixels gives 3 s. 100 pixels gives 1.0, which is raised to 1.2.
                float duration = (float) MathUtil.Clamp((double) (pixelsMoved * 0.01f), (double) 1.2f, 5.0);
                AviationMap.Instance.ZPAnimator.Start(center, AviationMap.Instance.Scale, false, true, duration);
                return;
            }
            // Direct jump. In the animated case the animator moves the center, not this method.
            this.MapInfo.CenterLocation = center;
        }

        /// <summary>
        /// Recomputes MapInfo's geographic extent from the current Projection and image size. That
        /// covers the screen-corner polygon, a padded bounding rectangle, the diagonal, width and
        /// height distances, and the airport display thresholds. It has to run after Projection is
        /// set for the view, because every value comes from unprojecting the corners.
        /// </summary>
        private void UpdateMapInfoDimensions()
        {
            Size size = this.ImageManager.Size;
            List<Coordinate> corners = new List<Coordinate>(5);
            Coordinate topLeft = this.Projection.ScreenXYToCoord(0, 0);
            corners.Add(topLeft);
            Coordinate topRight = this.Projection.ScreenXYToCoord(size.Width, 0);
            corners.Add(topRight);
            Coordinate bottomRight = this.Projection.ScreenXYToCoord(size.Width, size.Height);
            corners.Add(bottomRight);
            Coordinate bottomLeft = this.Projection.ScreenXYToCoord(0, size.Height);
            corners.Add(bottomLeft);
            // The corners go clockwise on screen from top-left, so the polygon follows the screen
            // outline even when the projection is rotated.
            this.MapInfo.GeoPoly = new GeoPoly(corners);
            GeoRectangle mbr = this.MapInfo.GeoPoly.GeoMbr;
            // The bounding rectangle is widened by 32768 base units on every side to form
            // ExtendedGeoMbr. GetAirportClosestToCenter uses it for its intersection test and its
            // area search.
            Coordinate minCoordinate = Coordinate.FromBaseUnits(mbr.MinCoordinate.Latitude.BaseUnits - 32768, mbr.MinCoordinate.Longitude.BaseUnits - 32768);
            Coordinate maxCoordinate = Coordinate.FromBaseUnits(mbr.MaxCoordinate.Latitude.BaseUnits + 32768, mbr.MaxCoordinate.Longitude.BaseUnits + 32768);
            this.MapInfo.ExtendedGeoMbr = new GeoRectangle(minCoordinate, maxCoordinate);
            this.MapInfo.DiagonalSpan = topLeft.FindDistance(bottomRight);
            // Width is measured along the bottom edge when the midpoint of the left edge has
            // positive latitude, otherwise along the top edge. On an unrotated Mercator view that
            // is the edge nearer the equator, where the ground distance is larger.
            if (Coordinate.FindMidPoint(topLeft, bottomLeft).Latitude.BaseUnits > 0)
            {
                this.MapInfo.ScreenWidth = bottomLeft.FindDistance(bottomRight);
            }
            else
            {
                this.MapInfo.ScreenWidth = topLeft.FindDistance(topRight);
            }
            this.MapInfo.ScreenHeight = topLeft.FindDistance(bottomLeft);
            // A portrait screen uses the width distance and any other screen uses the height
            // distance, which is the shorter side in both cases.
            this.MapInfo.MinimumDimension = (Constants.Width < Constants.Height) ? this.MapInfo.ScreenWidth : this.MapInfo.ScreenHeight;
            // Both thresholds are the shorter side times factor/256, where the factor is 160 in
            // vector mode and 120 otherwise. Example: 25,600 ft × 160 >> 8 = 16,000 ft.
            int factor = (AppState.Map.MapModeType == AviationMap.ModeType.Vector) ? 160 : 120;
            this.MapInfo.MinimumAirportImageDiameterToShow = Distance.FromFeet((this.MapInfo.MinimumDimension.Feet * factor) >> 8);
            this.MapInfo.MinimumAirportDiagramDiameterToShow = Distance.FromFeet((this.MapInfo.MinimumDimension.Feet * factor) >> 8);
        }

        /// <summary>
        /// Stores in MapInfo the screen angle of true north, with the projection's own rotation
        /// added, and the GPS position in pixels. FindTrueNorthOffset does the measuring.
        /// </summary>
        public void FindTrueNorth()
        {
            Point gpsScreenXY;
            Angle trueNorthOffset = this.FindTrueNorthOffset(out gpsScreenXY);
            this.MapInfo.TrueNorthOffset = trueNorthOffset + this.Projection.Rotation;
            this.MapInfo.GpsLocationXY = gpsScreenXY;
        }

        /// <summary>
        /// Measures how far true north is turned from screen vertical at the GPS position. It
        /// projects a second point about 400 pixels away along the meridian and takes Atan2 of the
        /// pixel differences. The point goes south in the northern hemisphere and north otherwise,
        /// so it heads toward the equator. Example: on an unrotated north-up map the point lies
        /// straight below, so dx = 0, dy &gt; 0 and the offset is 0.
        /// </summary>
        public Angle FindTrueNorthOffset(out Point gpsScreenXY)
        {
            Coordinate gpsLocation = this.MapInfo.GpsLocation;
            int gpsX = 0;
            int gpsY = 0;
            this.Projection.CoordToScreenXY_Precise(gpsLocation, out gpsX, out gpsY);
            // About 400 pixels' worth of ground distance at this spot, so the test point is placed
            // by pixel scale whatever the zoom.
            Distance distance = this.ApproxDistancePerPixelX(gpsLocation) * 400;
            bool isNorthern = gpsLocation.Latitude.BaseUnits > 0;
            Angle bearing = isNorthern ? Angle.FromDegrees(180) : Angle.Zero;
            Coordinate target = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(gpsLocation, distance, bearing);
            int targetX = 0;
            int targetY = 0;
            this.Projection.CoordToScreenXY_Precise(target, out targetX, out targetY);
            double radians;
            if (isNorthern)
            {
                radians = Math.Atan2((double) (targetX - gpsX), (double) (targetY - gpsY));
            }
            else
            {
                radians = Math.Atan2((double) (gpsX - targetX), (double) (gpsY - targetY));
            }
            Angle offset = Angle.FromRadians(radians);
            offset.Normalize();
            gpsScreenXY = new Point(gpsX, gpsY);
            return offset;
        }

        /// <summary>
        /// Estimates the ground distance per horizontal pixel at coord by measuring 500 pixels to
        /// the right and dividing by 500. It returns 1000 feet when there is no projection, when
        /// the scale is not positive, or when the projection is not a Mercator2. The result is
        /// never below 1 foot. Example: 500 pixels spanning 50,000 ft gives 100 ft per pixel, and
        /// 300 ft gives 1.
        /// </summary>
        public Distance ApproxDistancePerPixelX(Coordinate coord)
        {
            Distance distance = Distance.FromFeet(1000);
            if ((this.Projection == null) || (this.Projection.MapScale <= 0) || !(this.Projection is MapProjection.Mercator2))
            {
                return distance;
            }
            MapProjection.Mercator2 projection = (MapProjection.Mercator2) this.Projection;
            int x;
            int y;
            projection.CoordToScreenXY(coord, out x, out y);
            Coordinate offsetCoord = projection.ScreenXYToCoord(x + 500, y);
            distance = Distance.BetweenCoords(coord, offsetCoord);
            distance.Feet /= 500;
            if (distance.Feet < 1)
            {
                distance.Feet = 1;
            }
            return distance;
        }

        /// <summary>
        /// Adds callbackMethod to the pending render callbacks while holding the RenderActionLock.
        /// Each call adds another entry, so adding the same method twice registers it twice.
        /// </summary>
        public void ExecuteOnNextRender(Action<RenderRequest> callbackMethod)
        {
            Lock.Execute(this, "RenderActionLock", () => { this.m_RenderAction += callbackMethod; });
        }

        /// <summary>
        /// Returns the airport to link to the current view. A selected airport overrides both
        /// arguments and is preferred. A preferred airport is returned while its bounding rectangle
        /// meets ExtendedGeoMbr; that rectangle is computed first if it is null. Otherwise an area
        /// search over ExtendedGeoMbr runs at most every two seconds and caches the first result,
        /// or Airport.Header.Null when there is none. Between searches the cached value is
        /// returned, so it can lag the view by up to two seconds.
        /// </summary>
        public Airport.Header GetAirportClosestToCenter(Airport.Details currentAirport, bool preferExisting)
        {
            if (Airport.SelectedAirport != null)
            {
                currentAirport = Airport.SelectedAirport;
                preferExisting = true;
            }
            if ((currentAirport != null) && preferExisting)
            {
                if (currentAirport.GeoMBR.IsNull)
                {
                    currentAirport.MBRCalc();
                }
                if (this.MapInfo.ExtendedGeoMbr.Intersects(currentAirport.GeoMBR))
                {
                    return currentAirport.AirportHeader;
                }
            }
            if (Time.ApplicationTime > this.TimeToSearchForClosestAirportToCenter)
            {
                this.TimeToSearchForClosestAirportToCenter = Time.ApplicationTime + Time.FromSeconds(2L);
                List<Airport.SearchResult> list = NavDB.Find.AirportsByArea(this.MapInfo.ExtendedGeoMbr, 70, false, false);
                if (list.Count > 0)
                {
                    Airport.Header header = list[0].Airport;
                    if (header != this.m_PreviousAirportClosestToCenter)
                    {
                        this.m_PreviousAirportClosestToCenter = header;
                    }
                }
                else
                {
                    this.m_PreviousAirportClosestToCenter = Airport.Header.Null;
                }
            }
            return this.m_PreviousAirportClosestToCenter;
        }

        /// <summary>
        /// True only while the pan flag is set and no route waypoint is being edited. While this
        /// holds, UpdateThrobbingLayer hides the elevation overlay and reports no change.
        /// </summary>
        public bool IsPanningMap
        {
            get
            {
                return (this.isPanningMap && (AppState.ActiveFlightPlan.Route.Edited.Waypoint == null));
            }
        }

        /// <summary>
        /// Terrain opacity on a 0–256 scale for the current day or night mode. The setter writes
        /// the matching settings value, which UpdateThrobbingLayerInternal multiplies into each
        /// pulse.
        /// </summary>
        public int ThrobbingOpacity256
        {
            get
            {
                // AppState.IsNightMode picks the night opacity, as IsNightMode does below.
                return (!AppState.IsNightMode ? AppState.AppSettings.MapTerrainOpacity256 : AppState.AppSettings.MapTerrainOpacity256_Night);
            }
            set
            {
                if (AppState.IsNightMode)
                {
                    AppState.AppSettings.MapTerrainOpacity256_Night = value;
                }
                else
                {
                    AppState.AppSettings.MapTerrainOpacity256 = value;
                }
            }
        }

        /// <summary>
        /// Advances the terrain pulse. Only when its alpha changed does it mark the throbbing
        /// overlay dirty, recombine the image layers while holding the image manager's lock, and
        /// draw the queued labels. It returns null when nothing changed, so callers can keep their
        /// previous image.
        /// </summary>
        public Bitmap RenderThrobbingLayer()
        {
            Bitmap bitmap = null;
            if (!this.UpdateThrobbingLayer())
            {
                return bitmap;
            }
            this.ImageManager.SetDirty("ThrobbingOverlayLayer");
            Lock.Execute(this.ImageManager.Lock, "RenderLayer", () =>
            {
                DebugTimer.StartEvent("map-image-combine");
                bitmap = this.ImageManager.Combine();
                DebugTimer.EndEvent("map-image-combine");
                // Drawing the labels empties the queue, so each queued label is drawn once.
                this.DrawLabels();
            });
            return bitmap;
        }

        /// <summary>
        /// Returns whether the elevation overlay's alpha changed, which tells RenderThrobbingLayer
        /// whether to recombine. Disabled pulsing returns false. Panning hides the overlay, clears
        /// the cycle start time and returns false. Otherwise the overlay is made visible and the
        /// current pulse step is evaluated.
        /// </summary>
        public bool UpdateThrobbingLayer()
        {
            if (!this.throbbingLayerEnabled)
            {
                return false;
            }
            if (this.IsPanningMap)
            {
                this.ElevationsOverlayLayer.Visible = false;
                this.ThrobbingCycleStartTime = Time.MinimumValue;
                return false;
            }
            this.ElevationsOverlayLayer.Visible = true;
            return this.UpdateThrobbingLayerInternal();
        }

        public bool IsNightMode
        {
            get
            {
                return AppState.IsNightMode;
            }
        }

        /// <summary>
        /// Chooses the alpha for the current 256 ms step and reports whether it differs from the
        /// alpha before the call.
        /// </summary>
        private bool UpdateThrobbingLayerInternal()
        {
            int alphaFactor = this.ElevationsOverlayLayer.AlphaFactor;
            // Step index = milliseconds since the cycle start, shifted right by 8. Example: 1300
            // ms gives step 5.
            int index = (int) (Time.ApplicationTime.Milliseconds - this.ThrobbingCycleStartTime.Milliseconds) >> 8;
            if (!this.IsThrobbing)
            {
                index = 0;
            }
            // Recomputes on a new step, on a new alert level, or at least every 700 ms. Changes to
            // opacity or night mode therefore show up even while the step stays the same.
            if ((index != this.ThrobbingCycleIndex) || (this.TerrainAlertLevel != this.lastThrobbingAlertLevel) || (Time.ApplicationTime > this.ThrobbingAlertLevelChangeLimit))
            {
                this.lastThrobbingAlertLevel = this.TerrainAlertLevel;
                this.ThrobbingAlertLevelChangeLimit = Time.ApplicationTime + Time.FromMilliseconds(700L);
                this.ThrobbingCycleIndex = index;
                int[] factors = this.IsNightMode ? this.ThrobbingFactorsNight : this.ThrobbingFactors;
                // Past the last factor the cycle restarts: the start time moves to now and the
                // step goes back to 0.
                if (this.ThrobbingCycleIndex >= factors.Length)
                {
                    this.ThrobbingCycleStartTime = Time.ApplicationTime;
                    this.ThrobbingCycleIndex = 0;
                }
                int pulse = factors[this.ThrobbingCycleIndex];
                // Example: a day factor of 120 at alert level 1 with opacity 128 gives 120 × 3 >>
                // 2 = 90, then 90 × 128 >> 8 = 45. At level 0, or inside the current airport zone
                // by day, the factor is halved instead: 120 becomes 60.
                if ((this.TerrainAlertLevel == 0) || (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone && !this.IsNightMode))
                {
                    pulse = pulse >> 1;
                }
                else if (this.TerrainAlertLevel == 1)
                {
                    pulse = (pulse * 3) >> 2;
                }
                // Full opacity is 256, and scaling by it would leave the pulse unchanged, so the
                // step is skipped.
                if (this.ThrobbingOpacity256 != 0x100)
                {
                    pulse = (pulse * this.ThrobbingOpacity256) >> 8;
                }
                this.ElevationsOverlayLayer.AlphaFactor = pulse;
            }
            return (alphaFactor != this.ElevationsOverlayLayer.AlphaFactor);
        }

        /// <summary>
        /// Appends result to the list and keeps slowestLayerResult on the slowest result seen. On a
        /// tie the earlier result stays.
        /// </summary>
        private void AddLayerResult(List<LayerResult> layerResults, LayerResult result)
        {
            if (this.slowestLayerResult == null)
            {
                this.slowestLayerResult = result;
            }
            else if (result.Milliseconds > this.slowestLayerResult.Milliseconds)
            {
                this.slowestLayerResult = result;
            }
            layerResults.Add(result);
        }

        /// <summary>
        /// Renders one layer and times it with stopWatch. An exception is logged, first as a
        /// rate-limited error and then as a warning with just the message when that call returns
        /// false. The exception does not propagate, and the result is still returned with
        /// Milliseconds at 0.
        /// </summary>
        private LayerResult RenderLayer(VectorLayer layer, Application.Stopwatch stopWatch)
        {
            LayerResult result = new LayerResult();
            result.LayerName = layer.Name;
            try
            {
                int mills = stopWatch.GetMills();
                layer.Render(this);
                result.Milliseconds = stopWatch.GetMills() - mills;
            }
            catch (Exception exception)
            {
                if (!Log.ErrorLimited("RenderLayer", new object[] { layer, exception }))
                {
                    Log.Warn("RenderLayer", new object[] { layer, exception.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// Draws every queued label with overlap avoidance, then starts a new empty queue.
        /// </summary>
        private void DrawLabels()
        {
            Drawing.DrawLabels(this.labels, this);
            this.labels = new List<Label>();
        }

        /// <summary>
        /// Queues a label at a geographic position. It is projected and placed only when DrawLabels
        /// runs, using the projection that is current at that time.
        /// </summary>
        internal void AddLabel(string text, Coordinate geo, LabelImportance importance, LabelSize size, ThemeBrush textColor, ThemeBrush backgroundBrush, ThemedPen outlinePen)
        {
            Label item = new Label {
                Text = text,
                OutlinePen = outlinePen,
                Size = size,
                TextColor = textColor,
                GeoLocation = geo,
                Importance = importance,
                BackgroundBrush = backgroundBrush
            };
            this.labels.Add(item);
        }

        /// <summary>
        /// Releases the image manager, the overlay bitmaps, their Graphics and the overlay layers,
        /// and drops the projections and MapInfo. The map cannot render after this call.
        /// </summary>
        public void Dispose()
        {
            this.MapInfo = null;
            this.Projection = null;
            this.ZeroProjection = null;
            if (this.ImageManager != null)
            {
                this.ImageManager.Dispose();
                this.ImageManager = null;
            }
            if (this.transOverlayBitmap != null)
            {
                this.transOverlayBitmap.Dispose();
            }
            if (this.mapGraphics != null)
            {
                this.mapGraphics.Dispose();
            }
            if (this.TransOverlayLayer != null)
            {
                this.TransOverlayLayer.Dispose();
                this.TransOverlayLayer = null;
            }
            if (this.ElevationsOverlay != null)
            {
                this.ElevationsOverlay.Dispose();
            }
            if (this.ElevationsOverlayLayer != null)
            {
                this.ElevationsOverlayLayer.Dispose();
                this.ElevationsOverlayLayer = null;
            }
        }

        /// <summary>
        /// Rotated screen sizes keyed by whole degree, filled once by the constructor.
        /// </summary>
        private Dictionary<int, Size> TrackOffsets { get; set; }

        /// <summary>
        /// Debounced still/moving state of the track offset. Being static, it is shared by all
        /// maps.
        /// </summary>
        private static bool IsTrackOffsetEnabled { get; set; }

        /// <summary>
        /// Time at which a pending still/moving switch may take effect. It holds Time.Null when no
        /// switch is armed.
        /// </summary>
        private static Time NextTimeToJumpTrackOffset { get; set; }

        /// <summary>
        /// Course that the north-up look-ahead is based on. It changes only on course changes of 3°
        /// or more, and in track-up it follows every call.
        /// </summary>
        private static Angle PreviousProjectionCourse { get; set; }

        private static Time PreviousTimeToJumpTrackOffset { get; set; }

        /// <summary>
        /// Last look-ahead offset returned on the moving path.
        /// </summary>
        private static Point PreviousTrackOffset { get; set; }

        /// <summary>
        /// Stored on each queued label. DrawLabel places labels in queue order, so earlier labels
        /// claim space first.
        /// </summary>
        public enum LabelImportance
        {
            Mandatory,
            High,
            Medium,
            Low
        }

        /// <summary>
        /// Selects the font in DrawLabel: Font8Regular, Font9Regular or Font10Regular. Normal is
        /// also used for any value outside the enum.
        /// </summary>
        public enum LabelSize
        {
            Small,
            Normal,
            Large
        }

        public delegate void MapChangedEventHandler();

        /// <summary>
        /// Timing of one layer's render, produced by RenderLayer and collected by AddLayerResult.
        /// </summary>
        public class LayerResult
        {
            public string LayerName;

            public int Milliseconds;

            /// <summary>
            /// One line per layer, as the name then the time in milliseconds.
            /// </summary>
            public override string ToString()
            {
                return (this.LayerName + ",\t\t" + this.Milliseconds + " ms");
            }
        }

        /// <summary>
        /// Label queued by AddLabel. GeoLocation is the anchor; the text is centered horizontally
        /// on it and may shift up to 10 pixels vertically to avoid labels already placed.
        /// </summary>
        public class Label
        {
            public string Text;

            public Coordinate GeoLocation;

            public Coordinate GeoLocation2;

            public Map.LabelImportance Importance;

            public bool RepeatLabel;

            internal ThemeBrush TextColor;

            internal ThemeBrush BackgroundBrush;

            internal ThemedPen OutlinePen;

            public Map.LabelSize Size;

            public bool RepeatIdenticalLabels = true;
        }

        public enum OrientationMode
        {
            NorthUp,
            TrackUp,
            Custom,
            // Stored by older settings files only; Settings.OnConstructed maps it to TrackUp.
            GpsBased
        }

        public enum ProjectionType
        {
            Mercator,
            Lambert,
            Mercator2
        }

        /// <summary>
        /// View state for one render: where the map is centered, at what scale, and the geographic
        /// extent and distances derived from the projection.
        /// </summary>
        public class RenderInfo
        {
            public GeoRectangle ExtendedGeoMbr;
            public Distance DiagonalSpan;
            public Distance ScreenWidth;
            public Distance ScreenHeight;
            public Distance MinimumDimension;
            public Distance MinimumAirportDiagramDiameterToShow;
            public Distance MinimumAirportImageDiameterToShow;
            /// <summary>
            /// Starts at Coordinate.Reference.DefaultLocation. AutoCenterOnLocation moves it as the
            /// aircraft moves.
            /// </summary>
            public Coordinate CenterLocation;
            public Size MbrSize;
            public Coordinate GpsLocation;
            public Altitude Altitude;
            public Point GpsLocationXY;
            public bool CenterOnGpsLocation;
            public Speed GpsSpeedKnots;
            /// <summary>
            /// Derived by the ScaleEquiv setter. AutoCenterOnLocation divides by this value plus
            /// one to turn feet into pixels.
            /// </summary>
            public int PixelSize_Inches;
            public int MinScreenDimension_Nm10;
            public int Scale;
            private int scaleEquiv;
            public int ZoomLevel;
            public int ZoomLevelEquiv;
            public Angle TrueNorthOffset;
            public Map.Palette Palette;
            internal Angle TrueNorthRotation;
            // The map's rotation for this render (the request's Rotation).
            public Angle Rotation;
            public GeoPoly GeoPoly = new GeoPoly();
            public Angle GpsCourse = Angle.Zero;
            public double PixelsPerMeter = 3272.0;
            public bool DoCopyright = true;
            public bool DoClearBeforeRender = true;

            public RenderInfo()
            {
                this.CenterLocation = Coordinate.Reference.DefaultLocation;
            }

            /// <summary>
            /// Setting this also derives PixelSize_Inches as one hundredth of the value, rounded,
            /// and MinScreenDimension_Nm10 as that number times the shorter screen side in pixels.
            /// Example: 12,000 on an 800×480 screen gives 120, then 120 × 480 = 57,600.
            /// </summary>
            public int ScaleEquiv
            {
                get
                {
                    return this.scaleEquiv;
                }
                set
                {
                    this.scaleEquiv = value;
                    this.PixelSize_Inches = (int) Math.Round(0.01 * this.scaleEquiv);
                    if (Constants.Width > Constants.Height)
                    {
                        this.MinScreenDimension_Nm10 = this.PixelSize_Inches * Constants.Height;
                    }
                    else
                    {
                        this.MinScreenDimension_Nm10 = this.PixelSize_Inches * Constants.Width;
                    }
                }
            }
        }

        /// <summary>
        /// Parameters of one requested render. RenderResults.Request refers back to the request
        /// that produced it.
        /// </summary>
        public class RenderRequest
        {
            public string Reason;

            public bool CenterOnGpsLocation;

            public Coordinate GpsLocation;

            public Speed GpsSpeed;

            public Altitude GpsAltitude;

            public Angle GpsCourse;

            public Coordinate CenterLocation;

            public Angle Rotation;

            public Map.OrientationMode Orientation;

            public int ZoomLevel;

            public int ZoomLevelEquiv;

            public bool QuickDrawMode;

            public Map.ProjectionType ProjectionType;

            public MapLayers.TileLayer2 RasterLayer;

            public MapLayers.ChartInfoM RequestedRasterChart;

            public bool IsForcedRasterChart;

            public Map.VectorLayer[] VectorLayers;

            public int MapModeTypeValue;

            public int Scale;

            public int ScaleEquiv;

            public Map.Palette Palette;

            public GeoRectangle AutoZoomToRect;

            public GeoRectangle HighlightArea;

            /// <summary>
            /// Defaults to 1.0 when the caller does not set it.
            /// </summary>
            public double AutoZoomToRectMarginFactor = 1.0;
        }

        /// <summary>
        /// Outcome of one render: the request, whether it was aborted, the resulting center,
        /// true-north offset and projection, the image, and the per-layer timings.
        /// </summary>
        public class RenderResults
        {
            public Map.RenderRequest Request;

            public bool Aborted;

            public Coordinate CenterLocation;

            public bool ForcedLocationChange;

            public Angle TrueNorthOffset;

            public MapProjection Projection;

            public Bitmap Image;

            public double TotalMilliseconds;

            public List<Map.LayerResult> LayerResults = new List<Map.LayerResult>();

            /// <summary>
            /// An aborted result prints only "Aborted". Otherwise it prints the total followed by
            /// one entry per layer, each ending with the same string-table separator.
            /// </summary>
            public override string ToString()
            {
                if (this.Aborted)
                {
                    return "Aborted";
                }
                StringBuilder builder = new StringBuilder();
                builder.Append("Total: \t\t\t");
                builder.Append(this.TotalMilliseconds.ToString("0.00"));
                builder.Append(StringTable.Lookup(36810));
                foreach (Map.LayerResult result in this.LayerResults)
                {
                    builder.Append(result.LayerName);
                    builder.Append(",\t\t");
                    // Milliseconds is an int, so the 0.00 format always ends in .00.
                    builder.Append(result.Milliseconds.ToString("0.00"));
                    builder.Append(StringTable.Lookup(36810));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Color set for drawing the map. The land and tile-background brushes are built once in
        /// the constructor, so assigning LandColor or TileBackgroundColor later leaves those
        /// brushes unchanged.
        /// </summary>
        public class Palette
        {
            public iColor LandColor;

            public iColor WaterColor;

            public iColor AirportTextColor;

            public iColor AirportTextOutlineColor;

            public iColor TileBackgroundColor;

            public iColor TileBackgroundTextColor;

            internal ThemeBrush landBrush;

            internal ThemeBrush tileBackgroundBrush;

            public Palette(iColor landColor, iColor waterColor, iColor airportTextColor, iColor airportTextOutlineColor, iColor tileBackgroundColor, iColor tileBackgroundTextColor)
            {
                this.LandColor = landColor;
                this.WaterColor = waterColor;
                this.AirportTextColor = airportTextColor;
                this.AirportTextOutlineColor = airportTextOutlineColor;
                this.TileBackgroundColor = tileBackgroundColor;
                this.TileBackgroundTextColor = tileBackgroundTextColor;
                this.landBrush = ThemeBrush.GetOrCreateFromIColor(landColor);
                this.tileBackgroundBrush = ThemeBrush.GetOrCreateFromIColor(tileBackgroundColor);
            }
        }

        public abstract partial class VectorLayer
        {
            /// <summary>
            /// Static lists of clickable layers shared by every layer and every map. readonly fixes
            /// only the list references; the contents can still change.
            /// </summary>
            public static readonly List<AviationMap.IClickableLayer> AirspaceLayers = new List<AviationMap.IClickableLayer>();

            public static readonly List<AviationMap.IClickableLayer> METLayer = new List<AviationMap.IClickableLayer>();

            public static readonly List<AviationMap.IClickableLayer> AdsbMETLayer = new List<AviationMap.IClickableLayer>();

            private bool isEnabled;

            public bool MeasureRenderTime;

            internal bool hasPendingChanges;

            internal bool isRendering;

            public abstract void Render(Map map);

            public GeoShape.Type ShapeType { get; protected set; }

            public event LayerChangedEventHandler LayerChanged;

            /// <summary>
            /// Calls OnEnabledChanged only when the value actually changes.
            /// </summary>
            public virtual bool Enabled
            {
                get
                {
                    return this.isEnabled;
                }
                set
                {
                    if (this.isEnabled != value)
                    {
                        this.isEnabled = value;
                        this.OnEnabledChanged();
                    }
                }
            }

            /// <summary>
            /// Hook for subclasses to react to Enabled changes. It is empty here.
            /// </summary>
            protected virtual void OnEnabledChanged()
            {
            }

            /// <summary>
            /// Generic name for the items of this layer's type. Types without a case fall back to
            /// the enum name, so Navaids gives "Navaids". A few types read their text from the
            /// string table.
            /// </summary>
            private string GetDefaultItemTypeName()
            {
                switch (this.LayerType)
                {
                    case Type.AirplaneLayer:
                        return "marker";

                    case Type.AirportDrawing:
                    case Type.Airports:
                        return "airport";

                    case Type.Alert:
                        return "alert";

                    case Type.Class_B:
                        return "class B";

                    case Type.Class_C:
                        return "class C";

                    case Type.Class_D:
                        return "class D";

                    case Type.Coastlines:
                        return "coastline";

                    case Type.FuelPrices:
                        return "fuel price";

                    case Type.DynamicLabels:
                        return "label";

                    case Type.Lakes:
                        return "lake";

                    case Type.Markers:
                        return "marker";

                    case Type.MOA:
                        return "MOA";

                    case Type.Obstructions:
                        return "obstruction";

                    case Type.Prohibited:
                        return "prohibited area";

                    case Type.Restricted:
                        return "restricted area";

                    case Type.Rivers:
                        return "river";

                    case Type.RiversAndLakes:
                        return "river or lake";

                    case Type.Roads:
                        return "road";

                    case Type.TFRs:
                        return "TFR";

                    case Type.TFRStadium:
                        return "TFR Stadium";

                    case Type.MET:
                    case Type.AdsbMET:
                        return StringTable.Lookup(103189);

                    case Type.Traffic:
                        return "traffic";

                    case Type.Warning:
                        return "warning";

                    case Type.Weather:
                        return StringTable.Lookup(103284);

                    case Type.AirportProcedures:
                        return StringTable.Lookup(103235);
                }
                return this.LayerType.ToString();
            }

            public override string ToString()
            {
                return ("[VectorLayer<" + base.GetType().Name + ">:Name='" + this.Name + "',Enabled=" + this.isEnabled.ToString());
            }

            /// <summary>
            /// Raises LayerChanged with this layer as the argument. Nothing happens when no handler
            /// is attached.
            /// </summary>
            protected void OnLayerChanged(VectorLayer layer)
            {
                if (this.LayerChanged != null)
                {
                    this.LayerChanged(this);
                }
            }

            /// <summary>
            /// Hook for a render that skips this layer. It is empty here; VectorLayerSet forwards
            /// it to its members.
            /// </summary>
            public virtual void DontRender(Map map)
            {
            }

            public Type LayerType { get; private set; }

            public string Name { get; private set; }

            public string ItemTypeName { get; private set; }

            public delegate void LayerChangedEventHandler(Map.VectorLayer layer);

            public enum Type : byte
            {
                AirplaneLayer = 0,
                Airports = 1,
                AirportDrawing = 2,
                ExtendedRunways = 3,
                Roads = 4,
                Rivers = 5,
                Lakes = 6,
                RiversAndLakes = 7,
                Hydro = 8,
                Islands = 9,
                IslandLakes = 10,
                LandOutline = 11,
                Warning = 12,
                MOA = 13,
                Alert = 14,
                Restricted = 15,
                Prohibited = 16,
                Class_B = 17,
                Class_C = 18,
                Class_D = 19,
                TFRs = 20,
                TFRStadium = 21,
                MET = 22,
                AdsbMET = 23,
                Weather = 24,
                Traffic = 25,
                Nexrad = 26,
                Radar = 27,
                AirportProcedures = 28,
                DynamicLabels = 29,
                Markers = 30,
                Route = 31,
                FlightHistory = 32,
                SavedFlightHistory = 33,
                Coastlines = 34,
                States = 35,
                ElevationHighlights = 36,
                Obstructions = 37,
                Navaids = 38,
                Winds = 39,
                AirportImages = 40,
                FuelPrices = 41,
                MercatorTiles = 42,
                DebugProjection = 43,
                SketchPad = 44,
                SketchPlate = 45,
                SketchMap = 46,
                Lightning = 47,
                GeorefPlates = 48
            }
        }

        /// <summary>
        /// Groups layers under one type and forwards Enabled, Render and DontRender to each member
        /// in array order. It keeps the array reference it is given.
        /// </summary>
        public class VectorLayerSet : VectorLayer
        {
            public VectorLayerSet(VectorLayer.Type layerType, params VectorLayer[] layerSet) : base(layerType)
            {
                this.VectorLayers = layerSet;
            }

            public VectorLayer[] VectorLayers { get; private set; }

            public override bool Enabled
            {
                get
                {
                    return base.Enabled;
                }
                // Every member is set, even when the set's own value did not change and so raised
                // no OnEnabledChanged.
                set
                {
                    base.Enabled = value;
                    foreach (VectorLayer layer in this.VectorLayers)
                    {
                        layer.Enabled = value;
                    }
                }
            }

            public override void DontRender(Map map)
            {
                base.DontRender(map);
                foreach (VectorLayer layer in this.VectorLayers)
                {
                    layer.DontRender(map);
                }
            }

            /// <summary>
            /// The set draws nothing itself. Its members render one after another in array order.
            /// </summary>
            public override void Render(Map map)
            {
                foreach (VectorLayer layer in this.VectorLayers)
                {
                    layer.Render(map);
                }
            }
        }

        /// <summary>
        /// Static helpers for projecting coordinates to pixels and drawing labels, paths, circles
        /// and rectangles, shared by the map and its layers.
        /// </summary>
        public class Drawing
        {
            /// <summary>
            /// Pool of preallocated point arrays, one for each length from 0 to 69.
            /// FastGeopointArraytoPointArray hands these out instead of allocating new ones.
            /// </summary>
            private static Point[][] PointArrays;
            private const int PointArrayCountLimit = 70;
            /// <summary>
            /// Count how often a pooled array was handed out and how often a new one was allocated.
            /// </summary>
            private static int PointArray_ReuseCount;
            private static int PointArray_NewCount;

            static Drawing()
            {
                PointArrays = new Point[PointArrayCountLimit][];
                for (int i = 0; i < PointArrayCountLimit; i++)
                {
                    PointArrays[i] = new Point[i];
                }
            }

            private static BitmapFont SmallFont
            {
                get
                {
                    return FontScaling.Font8Regular;
                }
            }

            private static BitmapFont NormalFont
            {
                get
                {
                    return FontScaling.Font9Regular;
                }
            }

            private static BitmapFont LargeFont
            {
                get
                {
                    return FontScaling.Font10Regular;
                }
            }

            public static Point CoordToScreenPoint_Precise(Coordinate coord, MapProjection projection)
            {
                projection.CoordToScreenXY_Precise(coord, out int x, out int y);
                return new Point(x, y);
            }

            /// <summary>
            /// Uses the fast projection; CoordToScreenPoint_Precise uses the precise one.
            /// </summary>
            public static Point CoordToScreenPoint(Coordinate point, MapProjection projection)
            {
                projection.CoordToScreenXY(point, out int x, out int y);
                return new Point(x, y);
            }

            public static void CoordToScreenPoint(Coordinate point, MapProjection projection, out int x, out int y)
            {
                Point point2 = CoordToScreenPoint(point, projection);
                x = point2.X;
                y = point2.Y;
            }

            /// <summary>
            /// Makes the same projection call as CoordToScreenPoint.
            /// </summary>
            public static Point FastCoordToScreenPoint(Coordinate coord, MapProjection projection)
            {
                projection.CoordToScreenXY(coord, out int x, out int y);
                return new Point(x, y);
            }

            /// <summary>
            /// The collision list is local, so labels avoid only other labels from the same call.
            /// </summary>
            public static void DrawLabels(List<Map.Label> labels, Map map)
            {
                ArrayList rects = new ArrayList();
                foreach (Map.Label label in labels)
                {
                    DrawLabel(label, rects, map);
                }
            }

            /// <summary>
            /// Places one label where it does not overlap rectangles already in rects, draws it
            /// onto the base image and records its rectangle. Labels anchored on or outside the
            /// image edge are skipped. Returns whether the label was drawn.
            /// </summary>
            public static bool DrawLabel(Map.Label thisLabel, ArrayList rects, Map map)
            {
                BitmapFont font;
                Point point = CoordToScreenPoint(thisLabel.GeoLocation, map.Projection);
                int x = point.X;
                int y = point.Y;
                switch (thisLabel.Size)
                {
                    case LabelSize.Small:
                        font = SmallFont;
                        break;

                    case LabelSize.Normal:
                        font = NormalFont;
                        break;

                    case LabelSize.Large:
                        font = LargeFont;
                        break;

                    default:
                        font = NormalFont;
                        break;
                }
                // The bounds are strict: an anchor at x = 0 or x = width counts as off-screen.
                if (((x <= 0) || (x >= map.ImageManager.Size.Width)) || ((y <= 0) || (y >= map.ImageManager.Size.Height)))
                {
                    return false;
                }
                Size size = font.MeasureLine(thisLabel.Text);
                // Centers the text horizontally on the anchor. Example: text 60 pixels wide at x =
                // 300 starts at 270.
                x -= size.Width / 2;
                int offset = 0;
                bool placed = false;
                // Tries offsets from 0 to 10 pixels. At each offset it tries below first (y +
                // offset), then above (y − offset), with each position clamped into the image.
                // Offset 0 tests the same spot twice. If all 11 offsets collide, nothing is drawn
                // and false is returned. The continue statement jumps to the loop test.
                do
                {
                    int left = x;
                    int top = y + offset;
                    // Right overflow is clamped to 2 pixels inside the right edge and left
                    // overflow to x = 1. top is never allowed above 1.
                    if ((left + size.Width) >= map.ImageManager.Size.Width)
                    {
                        left = (map.ImageManager.Size.Width - size.Width) - 2;
                    }
                    if (left < 0)
                    {
                        left = 1;
                    }
                    if (top < 1)
                    {
                        top = 1;
                    }
                    Rectangle rect = new Rectangle(left, top, size.Width, size.Height);
                    if (IsOverlapped(rects, rect))
                    {
                        left = x;
                        top = y - offset;
                        if ((left + size.Width) >= map.ImageManager.Size.Width)
                        {
                            left = (map.ImageManager.Size.Width - size.Width) - 2;
                        }
                        if (left < 0)
                        {
                            left = 1;
                        }
                        if (top < 1)
                        {
                            top = 1;
                        }
                        rect = new Rectangle(left, top, size.Width, size.Height);
                        if (IsOverlapped(rects, rect))
                        {
                            offset++;
                            continue;
                        }
                    }
                    placed = true;
                    rects.Add(rect);
                    // The background and outline are drawn only when a background brush is set. An
                    // outline pen without a background brush is ignored.
                    if (thisLabel.BackgroundBrush != null)
                    {
                        map.ImageManager.BaseImageG.FillRectangle((SolidBrush) thisLabel.BackgroundBrush, rect);
                        if (thisLabel.OutlinePen != null)
                        {
                            map.ImageManager.BaseImageG.DrawRectangle((Pen) thisLabel.OutlinePen, rect);
                        }
                    }
                    // The text goes onto BaseImage at the rectangle's top-left corner, in the
                    // label's active text color.
                    BitmapFont.FontRenderer.DrawText(thisLabel.Text, font, map.ImageManager.BaseImage, thisLabel.TextColor.ActiveColor, left, top, 1f);
                }
                while ((offset <= 10) && !placed);
                return placed;
            }

            /// <summary>
            /// Linear scan against every placed rectangle, so the cost of each label grows with the
            /// number already placed.
            /// </summary>
            private static bool IsOverlapped(ArrayList placedRectangles, Rectangle candidate)
            {
                foreach (Rectangle rectangle in placedRectangles)
                {
                    if (rectangle.IntersectsWith(candidate))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Fills points with the screen positions of steps points along the great circle, both
            /// ends included. The precise projection is used only when the projection asks for it
            /// and there are fewer than 20 points.
            /// </summary>
            public static void GreatCirclePointsCreate(List<Point> points, Coordinate point1, Coordinate point2, int steps, MapProjection projection)
            {
                int x;
                int y;
                points.Clear();
                // Turned into a list so that Count is known before the loop chooses between the
                // precise and fast projections.
                List<Coordinate> list = new List<Coordinate>(FindGreatCircleCoordinates(point1, point2, steps, false));
                foreach (Coordinate coordinate in list)
                {
                    if (projection.RequiresPreciseScreenXY && (list.Count < 20))
                    {
                        projection.CoordToScreenXY_Precise(coordinate, out x, out y);
                    }
                    else
                    {
                        projection.CoordToScreenXY(coordinate, out x, out y, true);
                    }
                    points.Add(new Point(x, y));
                }
            }

            /// <summary>
            /// Returns a lazy sequence; the points are computed while it is enumerated.
            /// </summary>
            public static IEnumerable<Coordinate> FindGreatCircleCoordinates(Coordinate point1, Coordinate point2, int steps, bool skipFirstPoint)
            {
                GreatCirclePath path = new GreatCirclePath(point1, point2);
                return path.FindPoints(steps, skipFirstPoint);
            }

            /// <summary>
            /// Draws a route leg or turn arc and caches its screen points in cachedScreenPoints, so
            /// later calls skip the projection. With turnInfo, the arc from the last point is
            /// drawn. Otherwise each consecutive pair of points becomes a great-circle run. The
            /// cache is rebuilt only when it is null or empty, so callers must reset it when the
            /// projection changes. cachedScreenPointsOnMap becomes true once any cached point lies
            /// inside the bitmap, and then stays true.
            /// </summary>
            internal static void DrawTurnPath(List<Coordinate> points, ThemedPen pen, int curvedPointSteps, MapProjection projection, BitmapGraphics dg, ref Point[] cachedScreenPoints, ref bool cachedScreenPointsOnMap, Waypoint.TurnInfo turnInfo)
            {
                if ((cachedScreenPoints == null) || (cachedScreenPoints.Length == 0))
                {
                    List<Point> list = new List<Point>();
                    if (turnInfo != null)
                    {
                        int numberOfIncrements = turnInfo.NumberOfIncrements;
                        int arcIndex = 0;
                        foreach (Coordinate arcPoint in turnInfo.GetArcCoordinates(points[points.Count - 1]))
                        {
                            int x;
                            int y;
                            if ((arcIndex == 0) || (arcIndex == numberOfIncrements))
                            {
                                projection.CoordToScreenXY_Precise(arcPoint, out x, out y);
                            }
                            else
                            {
                                projection.CoordToScreenXY_Precise(arcPoint, out x, out y);
                            }
                            list.Add(new Point(x, y));
                            arcIndex++;
                        }
                    }
                    else
                    {
                        for (int i = 0; i <= (points.Count - 2); i++)
                        {
                            Coordinate from = points[i];
                            Coordinate to = points[i + 1];
                            // Coincident points produce no segment.
                            if ((from.Latitude.BaseUnits == to.Latitude.BaseUnits) && (from.Longitude.BaseUnits == to.Longitude.BaseUnits))
                            {
                                continue;
                            }
                            List<Point> collection = new List<Point>();
                            GreatCirclePointsCreate(collection, from, to, curvedPointSteps, projection);
                            list.AddRange(collection);
                            // Adjacent runs share an end point, so every run except the last drops
                            // its final point to avoid a duplicate. Example: A→B and B→C with 3
                            // steps each give A, m1, B, m2, C.
                            if (i == (points.Count - 2))
                            {
                                break;
                            }
                            list.RemoveAt(list.Count - 1);
                        }
                    }
                    cachedScreenPoints = list.ToArray();
                }
                // When there are no points, for example because all inputs coincide, the cache
                // stays empty and the next call rebuilds it.
                if (cachedScreenPoints.Length == 0)
                {
                    return;
                }
                dg.DrawLines(pen, cachedScreenPoints);
                // Once the path is known to be on the map, the visibility scan is skipped.
                if (cachedScreenPointsOnMap)
                {
                    return;
                }
                int width = dg.Bitmap.Width;
                int height = dg.Bitmap.Height;
                foreach (Point point in cachedScreenPoints)
                {
                    if ((point.X >= 0) && (point.X < width) && (point.Y >= 0) && (point.Y < height))
                    {
                        cachedScreenPointsOnMap = true;
                        return;
                    }
                }
            }

            /// <summary>
            /// Draws the great circle from start to end using steps points, both ends included.
            /// Both ends become unit vectors, the angle between them comes from Acos of their dot
            /// product, and the path is sampled by rotating from start toward end. Coincident ends
            /// draw nothing, and so does a path whose ends project to the same pixel.
            /// </summary>
            internal static void DrawGreatCirclePath(Coordinate start, Coordinate end, ThemedPen pen, int steps, MapProjection projection, Graphics graphics)
            {
                Point[] screenPoints = new Point[steps];
                double startLongitude = start.Longitude.Radians;
                double startLatitude = start.Latitude.Radians;
                double endLongitude = end.Longitude.Radians;
                double endLatitude = end.Latitude.Radians;
                double startX = Math.Cos(startLongitude) * Math.Cos(startLatitude);
                double startY = Math.Sin(startLongitude) * Math.Cos(startLatitude);
                double startZ = Math.Sin(startLatitude);
                double endX = Math.Cos(endLongitude) * Math.Cos(endLatitude);
                double endY = Math.Sin(endLongitude) * Math.Cos(endLatitude);
                double endZ = Math.Sin(endLatitude);
                double angle = Math.Acos((startX * endX) + (startY * endY) + (startZ * endZ));
                // A zero angle means the ends coincide. Returning here also avoids dividing by sin
                // 0 below.
                if (angle == 0.0)
                {
                    return;
                }
                // (xHat, yHat, zHat) is the unit vector perpendicular to start within the plane of
                // the great circle. Dividing by sin(angle) normalizes it, so start·cos θ + hat·sin
                // θ is the point at angle θ along the path.
                double xHat = (endX - (startX * Math.Cos(angle))) / Math.Sin(angle);
                double yHat = (endY - (startY * Math.Cos(angle))) / Math.Sin(angle);
                double zHat = (endZ - (startZ * Math.Cos(angle))) / Math.Sin(angle);
                for (int i = 0; i <= (steps - 1); i++)
                {
                    // Example: with 5 steps, the points fall at 0, ¼, ½, ¾ and all of the angle.
                    double fraction = (((double) i) / ((double) (steps - 1))) * angle;
                    double x = (startX * Math.Cos(fraction)) + (xHat * Math.Sin(fraction));
                    double y = (startY * Math.Cos(fraction)) + (yHat * Math.Sin(fraction));
                    double latitude = Math.Asin((startZ * Math.Cos(fraction)) + (zHat * Math.Sin(fraction)));
                    double longitude = Math.Atan2(y, x);
                    Coordinate curvedPathPoint = Coordinate.FromRadians(latitude, longitude);
                    projection.CoordToScreenXY_Precise(curvedPathPoint, out int screenX, out int screenY);
                    screenPoints[i] = new Point(screenX, screenY);
                }
                if ((screenPoints[0].X != screenPoints[steps - 1].X) || (screenPoints[0].Y != screenPoints[steps - 1].Y))
                {
                    graphics.DrawLines((Pen) pen, screenPoints);
                }
            }

            /// <summary>
            /// Projects both corners and orders them with Min and Max, because the projected
            /// minimum corner need not be the top-left one.
            /// </summary>
            internal static void DrawGeoRectangleOutline(ThemedPen pen, GeoRectangle mbr, MapProjection projection, Graphics graphics)
            {
                projection.CoordToScreenXY(mbr.MinCoordinate, out int x1, out int y1);
                projection.CoordToScreenXY(mbr.MaxCoordinate, out int x2, out int y2);
                Rectangle rect = Rectangle.FromLTRB(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
                graphics.DrawRectangle((Pen) pen, rect);
            }

            /// <summary>
            /// Same corner ordering as DrawGeoRectangleOutline. Returns the filled screen
            /// rectangle.
            /// </summary>
            internal static Rectangle FillGeoRectangle(ThemeBrush brush, GeoRectangle mbr, MapProjection projection, Graphics graphics)
            {
                projection.CoordToScreenXY(mbr.MinCoordinate, out int x1, out int y1);
                projection.CoordToScreenXY(mbr.MaxCoordinate, out int x2, out int y2);
                Rectangle rect = Rectangle.FromLTRB(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
                graphics.FillRectangle((SolidBrush) brush, rect);
                return rect;
            }

            /// <summary>
            /// Fills points with 37 screen points on a circle of the given radius around centerLoc,
            /// one every 10° of bearing, with the last replaced by a copy of the first to close the
            /// outline. points is reused when it already has 37 entries. xFactor1024 and
            /// yFactor1024 stretch each point about centerPoint in units of 1/1024, so 1024 leaves
            /// points unchanged.
            /// </summary>
            public static void GeoCirclePointsCreate(Coordinate centerLoc, Point centerPoint, Distance radius, MapProjection projection, int xFactor1024, int yFactor1024, ref Point[] points)
            {
                double sinLatitude = centerLoc.Latitude.SinOf();
                double cosLatitude = centerLoc.Latitude.CosOf();
                double centerLongitude = centerLoc.Longitude.Radians;
                // The radius goes into Math.Sin and Math.Cos below, so this division turns
                // nautical miles into an angle in radians.
                double angularRadius = radius.InNauticalMiles / 3437.746770784939;
                double sinRadius = Math.Sin(angularRadius);
                double cosRadius = Math.Cos(angularRadius);
                if ((points == null) || (points.Length != 0x25))
                {
                    points = new Point[0x25];
                }
                for (int index = 0; index < 0x25; index++)
                {
                    Angle angle = Angle.FromDegrees((double) (index * 10));
                    // Spherical destination formula: the latitude of the point at this bearing and
                    // angular distance from the center.
                    double latitude = Math.Asin((sinLatitude * cosRadius) + ((cosLatitude * sinRadius) * angle.CosOf()));
                    double longitude;
                    // At a pole, cos(latitude) is 0 and the longitude formula would divide by
                    // zero, so the center longitude is used instead.
                    if (Math.Cos(latitude) != 0.0)
                    {
                        Coordinate1 coordinate = Coordinate1.FromRadians(latitude);
                        // Adds π, takes the remainder by 2π and subtracts π again. Values that
                        // pass +π wrap back to near −π.
                        longitude = ((centerLongitude + Math.Asin((angle.SinOf() * sinRadius) / coordinate.CosOf()) + Math.PI) % (2.0 * Math.PI)) - Math.PI;
                    }
                    else
                    {
                        longitude = centerLoc.Longitude.Radians;
                    }
                    projection.CoordToScreenXY_Precise(Coordinate.FromRadians(latitude, longitude), out int screenX, out int screenY);
                    Point point = new Point(screenX, screenY);
                    // Example: xFactor1024 = 512 turns a point 100 pixels right of center into one
                    // 50 pixels right.
                    if ((xFactor1024 != 1024) || (yFactor1024 != 1024))
                    {
                        int x = point.X - centerPoint.X;
                        int y = point.Y - centerPoint.Y;
                        int scaledX = (x * xFactor1024) >> 10;
                        int scaledY = (y * yFactor1024) >> 10;
                        point = new Point(centerPoint.X + scaledX, centerPoint.Y + scaledY);
                    }
                    points[index] = point;
                }
                points[0x24] = points[0];
            }

            /// <summary>
            /// Shifts startPoint by a pixel offset on the given projection and returns the
            /// coordinate at the shifted pixel. It uses the precise projection forward and the
            /// plain inverse back.
            /// </summary>
            public static Coordinate FindOffsetLatLon(Coordinate startPoint, Point XYoffset, MapProjection projection)
            {
                projection.CoordToScreenXY_Precise(startPoint, out int x, out int y);
                y += XYoffset.Y;
                x += XYoffset.X;
                return projection.ScreenXYToCoord(x, y);
            }

            public static void FastGeopointArraytoPointArray(Coordinate[] coords, ref Point[] points, MapProjection projection)
            {
                FastGeopointArraytoPointArray(coords, ref points, projection, coords.Length);
            }

            /// <summary>
            /// Projects the first count coords into points. Consecutive duplicate screen points are
            /// dropped, except that the first three points are always kept. When points is null or
            /// the wrong length, a count under 70 gets the shared pooled array of that length,
            /// which a later call with the same count overwrites. Larger counts get a new array.
            /// When duplicates are dropped, Array.Resize replaces points with a new, shorter array
            /// and the pooled array stays in the pool.
            /// </summary>
            public static void FastGeopointArraytoPointArray(Coordinate[] coords, ref Point[] points, MapProjection projection, int count)
            {
                if ((points == null) || (points.Length != count))
                {
                    if (count < PointArrayCountLimit)
                    {
                        PointArray_ReuseCount++;
                        points = PointArrays[count];
                    }
                    else
                    {
                        PointArray_NewCount++;
                        points = new Point[count];
                    }
                }
                int removedCount = 0;
                int pointCount = 0;
                Point previous = new Point(int.MinValue, int.MinValue);
                for (int i = 0; i < count; i++)
                {
                    Coordinate coordinate = coords[i];
                    projection.CoordToScreenXY(coordinate, out int x, out int y);
                    Point point = new Point(x, y);
                    points[pointCount] = point;
                    pointCount++;
                    // pointCount is compared after the increment, so the first three points are
                    // kept even when they are equal. Example: A, A, A, A, B yields A, A, A, B.
                    if ((previous.X == point.X) && (previous.Y == point.Y) && (pointCount > 3))
                    {
                        pointCount--;
                        removedCount++;
                    }
                    previous = point;
                }
                if (removedCount > 0)
                {
                    Array.Resize<Point>(ref points, pointCount);
                }
            }

            /// <summary>
            /// Pairs a Graphics with the Bitmap it draws on. DrawTurnPath uses the bitmap size for
            /// its on-map test. As a struct it is passed by value, but both fields are references.
            /// </summary>
            public struct BitmapGraphics
            {
                public Graphics Graphics;
                public Bitmap Bitmap;

                /// <summary>
                /// Passes a copy of this struct; only its Graphics and Bitmap references are used.
                /// </summary>
                internal void DrawFlightPath(List<Coordinate> points, ThemedPen pen, int curvedPointSteps, MapProjection projection, ref Point[] cachedScreenPoints, ref bool cachedScreenPointsOnMap, Waypoint.TurnInfo turnInfo)
                {
                    Map.Drawing.DrawTurnPath(points, pen, curvedPointSteps, projection, this, ref cachedScreenPoints, ref cachedScreenPointsOnMap, turnInfo);
                }

                internal void DrawEllipse(ThemedPen pen, int x, int y, int width, int height)
                {
                    this.Graphics.DrawEllipse((Pen) pen, x, y, width, height);
                }

                internal void DrawGreatCircle(Coordinate center, Coordinate curvedPathPoint, ThemedPen pen, int steps, MapProjection projection)
                {
                    Map.Drawing.DrawGreatCirclePath(center, curvedPathPoint, pen, steps, projection, this.Graphics);
                }

                public void DrawImage(Bitmap image, int x, int y)
                {
                    this.Graphics.DrawImage(image, x, y);
                }

                internal void FillEllipse(ThemeBrush brush, int x, int y, int width, int height)
                {
                    this.Graphics.FillEllipse((SolidBrush) brush, x, y, width, height);
                }

                /// <summary>
                /// Skips arrays with fewer than two points.
                /// </summary>
                internal void DrawLines(ThemedPen pen, Point[] cachedScreenPoints)
                {
                    if (cachedScreenPoints.Length >= 2)
                    {
                        this.Graphics.DrawLines((Pen) pen, cachedScreenPoints);
                    }
                }

                internal void DrawLine(ThemedPen pen, int x, int y, int endX, int endY)
                {
                    this.Graphics.DrawLine((Pen) pen, x, y, endX, endY);
                }
            }
        }

        /// <summary>
        /// Great-circle path between two coordinates that can be sampled at any angle along it.
        /// Spans under 327680 base units in both the latitude and the longitude difference are
        /// interpolated linearly in base units. Longer spans use unit-vector rotation on the
        /// sphere.
        /// </summary>
        public class GreatCirclePath
        {
            private double startX;
            private double startY;
            private double startZ;
            private double endX;
            private double endY;
            private double endZ;
            private double xHat;
            private double yHat;
            private double zHat;

            public GreatCirclePath(Coordinate startPoint, Coordinate endPoint)
            {
                this.Initialize(startPoint, endPoint);
            }

            public Coordinate StartPoint { get; private set; }

            public Coordinate EndPoint { get; private set; }

            public Coordinate1 AngularDistance { get; private set; }

            public bool UseLinearInterpolation { get; private set; }

            public Coordinate EndPointOffset { get; private set; }

            /// <summary>
            /// Recomputes the path only when an end point changed, so calling it again with the
            /// same pair does no work.
            /// </summary>
            public void Initialize(Coordinate startPoint, Coordinate endPoint)
            {
                if ((this.StartPoint.Latitude.BaseUnits == startPoint.Latitude.BaseUnits) && (this.StartPoint.Longitude.BaseUnits == startPoint.Longitude.BaseUnits) && (this.EndPoint.Latitude.BaseUnits == endPoint.Latitude.BaseUnits) && (this.EndPoint.Longitude.BaseUnits == endPoint.Longitude.BaseUnits))
                {
                    return;
                }
                this.StartPoint = startPoint;
                this.EndPoint = endPoint;
                this.EndPointOffset = Coordinate.FromBaseUnits(this.EndPoint.Latitude.BaseUnits - this.StartPoint.Latitude.BaseUnits, this.EndPoint.Longitude.BaseUnits - this.StartPoint.Longitude.BaseUnits);
                Coordinate offset = this.EndPointOffset;
                // In the linear case, AngularDistance is the straight-line length of the offset in
                // base units; offsets of 3000 and 4000 give 5000. With this limit the shifted and
                // multiplied values in FindPointSimple stay inside int range: at most about
                // 463,400 << 12 ≈ 1.9e9.
                int linearLimit = 327680;
                if ((Math.Abs(offset.Latitude.BaseUnits) < linearLimit) && (Math.Abs(offset.Longitude.BaseUnits) < linearLimit))
                {
                    this.UseLinearInterpolation = true;
                    long latitudeUnits = offset.Latitude.BaseUnits;
                    long longitudeUnits = offset.Longitude.BaseUnits;
                    long distanceSquared = (latitudeUnits * latitudeUnits) + (longitudeUnits * longitudeUnits);
                    this.AngularDistance = Coordinate1.FromBaseUnits((int) Math.Sqrt((double) distanceSquared));
                    return;
                }
                this.UseLinearInterpolation = false;
                Coordinate1 startLongitude = this.StartPoint.Longitude;
                Coordinate1 startLatitude = this.StartPoint.Latitude;
                Coordinate1 endLongitude = this.EndPoint.Longitude;
                Coordinate1 endLatitude = this.EndPoint.Latitude;
                double cosStartLongitude = MathUtil.TrigMath.CosOf(startLongitude);
                double cosStartLatitude = MathUtil.TrigMath.CosOf(startLatitude);
                double sinStartLongitude = MathUtil.TrigMath.SinOf(startLongitude);
                double sinStartLatitude = MathUtil.TrigMath.SinOf(startLatitude);
                this.startX = cosStartLongitude * cosStartLatitude;
                this.startY = sinStartLongitude * cosStartLatitude;
                this.startZ = sinStartLatitude;
                double cosEndLongitude = MathUtil.TrigMath.CosOf(endLongitude);
                double cosEndLatitude = MathUtil.TrigMath.CosOf(endLatitude);
                double sinEndLongitude = MathUtil.TrigMath.SinOf(endLongitude);
                double sinEndLatitude = MathUtil.TrigMath.SinOf(endLatitude);
                this.endX = cosEndLongitude * cosEndLatitude;
                this.endY = sinEndLongitude * cosEndLatitude;
                this.endZ = sinEndLatitude;
                // The dot product of the two unit vectors is the cosine of the angle between the
                // end points.
                double dotProduct = (this.startX * this.endX) + (this.startY * this.endY) + (this.startZ * this.endZ);
                this.AngularDistance = Coordinate1.FromRadians(Math.Acos(dotProduct));
                // Rounding can push the dot product just past ±1, where Math.Acos returns NaN. The
                // code treats int.MinValue as that case and substitutes a fixed base-unit angle on
                // each side.
                if (this.AngularDistance.BaseUnits == int.MinValue)
                {
                    if (dotProduct > 1.0)
                    {
                        this.AngularDistance = Coordinate1.FromBaseUnits(64);
                    }
                    else if (dotProduct < -1.0)
                    {
                        this.AngularDistance = Coordinate1.FromBaseUnits(353894336);
                    }
                }
                double cosDistance = MathUtil.TrigMath.CosOf(this.AngularDistance);
                double sinDistance = MathUtil.TrigMath.SinOf(this.AngularDistance);
                // Multiplying by the inverse of the sine of the span normalizes the hat vector, as
                // in DrawGreatCirclePath.
                double inverseSinDistance = 1.0 / sinDistance;
                this.xHat = (this.endX - (this.startX * cosDistance)) * inverseSinDistance;
                this.yHat = (this.endY - (this.startY * cosDistance)) * inverseSinDistance;
                this.zHat = (this.endZ - (this.startZ * cosDistance)) * inverseSinDistance;
            }

            /// <summary>
            /// lerpAmount is the fraction of the path: 0 gives StartPoint, 1 gives EndPoint
            /// exactly, and 0.5 gives the midpoint.
            /// </summary>
            public Coordinate FindPoint(double lerpAmount)
            {
                Coordinate1 phi = Coordinate1.FromBaseUnits((int) (this.AngularDistance.BaseUnits * lerpAmount));
                return this.FindPoint(phi);
            }

            /// <summary>
            /// phi is the angle from the start, in the same base units as AngularDistance. At
            /// either end the stored point is returned unchanged.
            /// </summary>
            public Coordinate FindPoint(Coordinate1 phi)
            {
                if (phi.BaseUnits == 0)
                {
                    return this.StartPoint;
                }
                if (phi.BaseUnits == this.AngularDistance.BaseUnits)
                {
                    return this.EndPoint;
                }
                if (this.UseLinearInterpolation)
                {
                    return this.FindPointSimple(phi);
                }
                double cos = MathUtil.TrigMath.CosOf(phi);
                double sin = MathUtil.TrigMath.SinOf(phi);
                double x = (this.startX * cos) + (this.xHat * sin);
                double y = (this.startY * cos) + (this.yHat * sin);
                double latitude = Math.Asin((this.startZ * cos) + (this.zHat * sin));
                double longitude = Math.Atan2(y, x);
                return Coordinate.FromRadians(latitude, longitude);
            }

            /// <summary>
            /// Linear interpolation using a fraction in 12-bit fixed point. Example: a phi of a
            /// quarter of AngularDistance gives a fraction of 1024 out of 4096, so each coordinate
            /// moves a quarter of its offset.
            /// </summary>
            private Coordinate FindPointSimple(Coordinate1 phi)
            {
                // Guards the division below when the start and end coincide.
                if (this.AngularDistance.BaseUnits == 0)
                {
                    return this.StartPoint;
                }
                IntegerFloats.Scalar12 fraction = new IntegerFloats.Scalar12();
                fraction._Units = (phi.BaseUnits << 12) / this.AngularDistance.BaseUnits;
                int latitudeUnits = this.StartPoint.Latitude.BaseUnits + ((this.EndPointOffset.Latitude.BaseUnits * fraction._Units) >> 12);
                int longitudeUnits = this.StartPoint.Longitude.BaseUnits + ((this.EndPointOffset.Longitude.BaseUnits * fraction._Units) >> 12);
                return Coordinate.FromBaseUnits(latitudeUnits, longitudeUnits);
            }

            /// <summary>
            /// Yields steps points from start to end, or steps − 1 when skipFirstPoint is set. A
            /// steps value of 0 or 1 yields only the midpoint. The increment is AngularDistance /
            /// (steps − 1) rounded down, so the last point lands exactly on EndPoint only when that
            /// division is exact. Example: 1000 with 3 steps gives 0, 500, 1000, while 1001 also
            /// stops at 1000 and computes a point just short of the end.
            /// </summary>
            public IEnumerable<Coordinate> FindPoints(int steps, bool skipFirstPoint)
            {
                if (steps <= 1)
                {
                    yield return this.FindPoint(Coordinate1.FromBaseUnits(this.AngularDistance.BaseUnits >> 1));
                    yield break;
                }
                bool useLinearInterpolation = this.UseLinearInterpolation;
                Coordinate1 increment = Coordinate1.FromBaseUnits(this.AngularDistance.BaseUnits / (steps - 1));
                int first = skipFirstPoint ? 1 : 0;
                Coordinate1 phi = Coordinate1.FromBaseUnits(first * increment.BaseUnits);
                for (int i = first; i < steps; i++)
                {
                    Coordinate point;
                    if (phi.BaseUnits == 0)
                    {
                        point = this.StartPoint;
                    }
                    else if (phi.BaseUnits == this.AngularDistance.BaseUnits)
                    {
                        point = this.EndPoint;
                    }
                    else if (useLinearInterpolation)
                    {
                        point = this.FindPointSimple(phi);
                    }
                    else
                    {
                        double cos = MathUtil.TrigMath.CosOf(phi);
                        double sin = MathUtil.TrigMath.SinOf(phi);
                        double x = (this.startX * cos) + (this.xHat * sin);
                        double y = (this.startY * cos) + (this.yHat * sin);
                        double latitude = Math.Asin((this.startZ * cos) + (this.zHat * sin));
                        double longitude = Math.Atan2(y, x);
                        point = Coordinate.FromRadians(latitude, longitude);
                    }
                    yield return point;
                    phi.BaseUnits += increment.BaseUnits;
                }
            }
        }
    }
}
