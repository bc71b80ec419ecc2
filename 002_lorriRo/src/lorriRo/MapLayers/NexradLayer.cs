/*
 * Draws NEXRAD weather frames as a map layer. Two ImageManager instances, one regional and one
 * CONUS, receive block updates from the device through events into a locked queue. Each manager
 * runs its own background thread that takes one update per second, rasterizes the blocks into a
 * pooled bitmap while run-length encoding the bins, swaps the result into a bounded queue of Image
 * frames and writes a .nexrad file, which WarmupQueue reads back when a manager is constructed. On
 * each Render, NexradLayer picks a manager, takes the newest frame or steps through all frames
 * during an animation run, sets night-mode colours, and rotates, scales and alpha-blends the
 * bitmap onto the map's base image before blinking the ground station icons. The static
 * MostRecentTimeStamp, the static bitmap pool and the regional coverage rectangle are shared by
 * both managers and the layer, and Initialize must run before Animate because it creates the
 * animation timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using lorriRo.Adsb;
using lorriRo.Application;
using Timer = lorriRo.Application.Timer;

namespace lorriRo.MapLayers
{
	/// <summary>
	/// Map layer whose static Instance is the last object passed through Initialize; it owns one
	/// regional and one CONUS ImageManager and the frame-stepping state driven by Animate, the
	/// timer and ComputeCurrentImage.
	/// </summary>
	public class NexradLayer : Map.VectorLayer
	{
        /// <summary>
        /// Written only by Initialize; the static properties below treat null as not active and not
        /// animating.
        /// </summary>
        private static NexradLayer _Instance;

        /// <summary>
        /// Source of the ground station locations drawn as icons; both image managers subscribe to
        /// its update events in their constructors.
        /// </summary>
        private readonly AdsbDevice _RegionalNexrad;
        /// <summary>
        /// Reassigned on every Render to the regional or CONUS manager; ComputeCurrentImage,
        /// CanAnimate and the drawing under its Lock all read whichever was chosen last.
        /// </summary>
        private ImageManager _CurrentImageManager;
        private readonly ImageManager _CurrentImageManager_Regional;
        private readonly ImageManager _CurrentImageManager_Conus;
        /// <summary>
        /// Wall-clock time after which the next ComputeCurrentImage call moves to the next frame:
        /// 0.25 s between frames and 2 s on the newest frame.
        /// </summary>
        private DateTime NextAdvanceTime;
        /// <summary>
        /// Created in Initialize, so Animate and IsAnimatingNow need Initialize to have run on this
        /// instance first.
        /// </summary>
        private Timer TimerAnimate;
        /// <summary>
        /// True while an animation run is stepping through frames; false makes ComputeCurrentImage
        /// show only the newest frame.
        /// </summary>
        private bool IsAdvancingInhibited;
        /// <summary>
        /// Index into the frame list sorted oldest first; Animate resets it to 0.
        /// </summary>
        private int CurImageIndex;
        /// <summary>
        /// Number of times the current run has reached the newest frame and held on it; compared
        /// with _IterationCount to end the run.
        /// </summary>
        private int _IterationsCompleted;
        private int _IterationCount;
        /// <summary>
        /// Application time at which the ground station icon blink flips next; together with
        /// _MapAnimatingIconVisibility it toggles the icon between alpha 255 and 230.
        /// </summary>
        private Time _MapAnimatingIconAdvanceTime;
        private bool _MapAnimatingIconVisibility;
        /// <summary>
        /// Icon bitmap and per-pixel alpha factors for the ground station markers, loaded in
        /// Initialize; stays null if that load throws.
        /// </summary>
        private AlphaBitmap _PixelFilter;
        /// <summary>
        /// Guards HandleTimerAnimateTick against re-entry while OnLayerChanged is still running.
        /// </summary>
        private bool _IsPending;
        /// <summary>
        /// Callback for the frame caption: the text, a mode number (2 with a drawn frame, 0 with
        /// none) and whether an animation run is active; each call site checks it for null.
        /// </summary>
        public static Action<string, int, bool> SetTimeStampVisibility;
        /// <summary>
        /// Set on each visible Render when this layer's newest frame is older than the radar
        /// layer's; IsOccludedByRadar combines it with the forced-show flags.
        /// </summary>
        private bool _IsOccludedByRadar;
        /// <summary>
        /// Null until the first drawn frame, so the first draw always posts a source message; after
        /// that a message goes out only when the source changes.
        /// </summary>
        private bool? _LastUseConus;

        /// <summary>
        /// The layer over the device's regional and CONUS NEXRAD frames; the regional set is drawn
        /// until Render picks otherwise.
        /// </summary>
        public NexradLayer(AdsbDevice regionalNexrad) : base(Map.VectorLayer.Type.Nexrad)
        {
            // Each ImageManager constructor loads cached frames from disk, subscribes to the
            // device and starts its own download thread, so both threads run from here on even if
            // the layer is never shown.
            _RegionalNexrad = regionalNexrad;
            _CurrentImageManager_Regional = new ImageManager(regionalNexrad, false);
            _CurrentImageManager_Conus = new ImageManager(regionalNexrad, true);
            _CurrentImageManager = _CurrentImageManager_Regional;
        }

        /// <summary>
        /// true iff <see cref="Settings.ShowNexradOnMap"/>.
        /// </summary>
        public static bool ShowOnMap
        {
            get { return AppState.AppSettings.ShowNexradOnMap; }
        }

	    /// <summary>
	    /// The most recent NexradLayer instance in which <see cref="Initialize"/> was called.
	    /// </summary>
	    public static NexradLayer Instance
        {
            get => _Instance;
	        private set => _Instance = value;
        }

	    private Image _CurrentImage;

	    /// <summary>
	    /// Set only inside Render by UpdateCurrentImage; null when the chosen manager has no
	    /// frames, which makes Render stop before drawing.
	    /// </summary>
	    public Image CurrentImage
	    {
	        get => _CurrentImage;
	        private set => _CurrentImage = value;
	    }

	    private int _NumberOfImages;

	    /// <summary>
	    /// Frame count of the chosen manager as seen by the last ComputeCurrentImage call.
	    /// </summary>
	    public int NumberOfImages
	    {
	        get => _NumberOfImages;
	        private set => _NumberOfImages = value;
	    }

	    /// <summary>
	    /// Starts an animation run. Each timer tick raises a layer change, and ComputeCurrentImage
	    /// advances one frame per 0.25 s, holding 2 s on the newest. With three frames and
	    /// iterations = 2 the index goes 1, 2 (hold), 0, 1, 2 (hold), 0, 1, 2; on that third
	    /// arrival the timer stops and the newest frame stays on screen.
	    /// </summary>
	    public void Animate(int iterations)
        {
            if (!ShowOnMap) return;
            Log.Info("{#}", iterations);
            _IterationCount = iterations;
            IsAdvancingInhibited = true;
            CurImageIndex = 0;
            _IterationsCompleted = 0;
	        // Uses the same 300 ms period the timer was built with in Initialize.
	        TimerAnimate.Change(0, 300);
	        TimerAnimate.Enabled = true;
	        // The first step comes a quarter second after the run starts, so the oldest frame
	        // (index 0) shows briefly first.
	        NextAdvanceTime = Time.Now.AddSeconds(0.25);
        }

        /// <summary>
        /// Runs once per instance: a second call on the same object returns at once. It makes this
        /// the static Instance, then builds the animation timer and the tower icon; any failure is
        /// logged and leaves those fields null.
        /// </summary>
        public void Initialize()
        {
            if (Instance == this) return;
            Instance = this;

            try
            {
                TimerAnimate = new Timer(StringTable.Lookup(240511), 300, new EventHandler(HandleTimerAnimateTick));

                // Compact layouts read the icon from the Weather folder itself; other layouts read
                // it from the Large subfolder.
                string size = Constants.IsCompactLayout ? "" : "Large/";
                string path = Constants.ImagesDir + @"Sphere2.5\";
                // The first path is the icon image; the second, taken from the string table, is
                // passed alongside it to AlphaBitmap.
                _PixelFilter = new AlphaBitmap(path + @"Weather\" + size + @"pixel.png", path + @"Weather\" + size + StringTable.Lookup(1402));
            }
            catch (Exception ex)
            {
                Log.Error(@"{@}", ex);
            }
        }

        /// <summary>
        /// The tick does not change frames itself; it only raises a layer change, and the frame
        /// step happens when ComputeCurrentImage next checks NextAdvanceTime.
        /// </summary>
        private void HandleTimerAnimateTick(object sender, EventArgs e)
        {
            if (_IsPending) return;

            _IsPending = true;
            OnLayerChanged(this);
            _IsPending = false;
        }

        /// <summary>
        /// Picks the frame to draw and the area to report as covered, with frames sorted oldest
        /// first. Outside an animation run, or with fewer than two frames, it returns the newest
        /// frame and that frame's rectangle, or null and an empty rectangle when there are none.
        /// During a run the rectangle is the union of all frames, so the drawn bounds stay fixed
        /// while frames change, and the index advances at most once per call.
        /// </summary>
        private Image ComputeCurrentImage(out GeoRectangle cov)
        {
            Image curImage;
            cov = new GeoRectangle();

            // Render calls this under the manager's Lock, which the download thread also takes
            // while replacing frames, so the ToList snapshot sees a consistent queue.
            List<Image> images = _CurrentImageManager.GetImages().OrderBy(a => a.TimeStampUTC).ToList();
            NumberOfImages = images.Count;

            if (!IsAdvancingInhibited || images.Count < 2)
            {
                // ElementAtOrDefault with index -1 on an empty list returns null, which the next
                // line handles.
                curImage = images.ElementAtOrDefault(images.Count() - 1);
                if (curImage == null) return null;

                cov = new GeoRectangle(curImage.MinCoord, curImage.MaxCoord);
                return curImage;
            }

            cov = new GeoRectangle(images[0].MinCoord, images[0].MaxCoord);
            for (int c = 1; c < images.Count; c++)
            {
                curImage = images[c];
                cov.ExtendIfNeeded(new GeoRectangle(curImage.MinCoord, curImage.MaxCoord));
            }

            // Calls that come before NextAdvanceTime return the same index as the last call.
            if (Time.Now > NextAdvanceTime)
            {
                CurImageIndex++;
                // After the newest frame the index wraps to the oldest, starting the next pass.
                if (CurImageIndex >= images.Count) CurImageIndex = 0;

                if (CurImageIndex == (images.Count() - 1))
                {
                    // Each arrival at the newest frame either holds it for 2 s and counts a
                    // completed iteration, or ends the run once _IterationCount holds have been
                    // done.
                    if (_IterationsCompleted < _IterationCount)
                    {
                        NextAdvanceTime = Time.Now.AddSeconds(2);
                        _IterationsCompleted++;
                    }
                    else
                    {
                        // Ending the run leaves the index on the newest frame, and later calls
                        // take the non-animated branch.
                        TimerAnimate.Enabled = false;
                        IsAdvancingInhibited = false;
                    }
                }
                else
                {
                    NextAdvanceTime = Time.Now.AddSeconds(0.25);
                }
            }

            // Before the first step of a run this is index 0, the oldest frame.
            return images.ElementAtOrDefault(CurImageIndex);
        }

	    /// <summary>
	    /// True when this layer's newest frame is older than the radar layer's and
	    /// NexradLayer.IsShowForced is off; otherwise it follows whether the radar layer is forced
	    /// on. With IsShowForced on, it is true only if the radar layer is also forced.
	    /// </summary>
	    public bool IsOccludedByRadar
	    {
	        get
	        {
	            if (_IsOccludedByRadar && !IsShowForced) return true;
	            return Radar.MapLayer.IsShowForced;
	        }
	    }

	    /// <summary>
	    /// True when any frame loaded or built by either source is less than four hours old;
	    /// MostRecentTimeStamp starts at MinValue, so this is false until the first frame.
	    /// </summary>
	    public static bool IsAvailable => MostRecentTimeStamp.Ticks > (Time.UtcNow - TimeSpan.FromHours(4)).Ticks;
	    
        /// <summary>
        /// Active means an instance exists and IsOccludedByRadar is false.
        /// </summary>
        public static bool IsActiveLayer => Instance != null && !Instance.IsOccludedByRadar;

	    /// <summary>
	    /// Both the timer and the stepping flag must be on; StopAnimation clears only the flag,
	    /// which is enough to make this false.
	    /// </summary>
	    public static bool IsAnimatingNow => Instance?.TimerAnimate.Enabled == true && Instance.IsAdvancingInhibited;

	    /// <summary>
	    /// Counts frames of the manager chosen by the most recent Render.
	    /// </summary>
	    public bool CanAnimate => _CurrentImageManager.ImageCount > 1;

	    /// <summary>
	    /// Ends stepping at once; the timer stays enabled and keeps raising layer changes, and the
	    /// next render shows the newest frame.
	    /// </summary>
	    public void StopAnimation()
	    {
	        Log.Info("");
	        IsAdvancingInhibited = false;
        }

        /// <summary>
        /// Shows the ground station icons on the map display, blinking them
        /// based on the passage of time since the last change.
        /// </summary>
        /// <param name="map"></param>
        private void Render_ShowMapAnimatingIcon(Map map)
        {
            // While tower display is off, the blink phase is held at visible and nothing is drawn.
            if (AppState.AppSettings.ShowAdsbTowersOnMap == false)
            {
                _MapAnimatingIconVisibility = true;
                return;
            }

            // The count is read before the lock below is taken; an empty set skips locking the
            // bitmaps altogether.
            int   towerCount = _RegionalNexrad.GroundStationLocations.Count;
            if (towerCount <= 0) return;

            // No icons are drawn while the map is being panned.
            if (map.isPanningMap) return;

            #region  Lock the base image data.

            // The whole base image is locked for writing and released in the finally block
            // together with the icon data.
            Bitmap   bitmap = map.ImageManager.BaseImage;
            BitmapData   bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly,
                Bitmaps.PixelFormat);

            #endregion

            //  Check to see if the animation sequence needs to advance.

            if (Time.ApplicationTime > _MapAnimatingIconAdvanceTime)
            {
                // Flips at most once per call, and only after 400 ms of application time have
                // passed since the last flip, so the icon pulses at that rate while rendering
                // continues.
                _MapAnimatingIconVisibility = !_MapAnimatingIconVisibility;
                _MapAnimatingIconAdvanceTime = Time.ApplicationTime + Time.FromMilliseconds (400L);
            }

            Bitmap   iconBitmap = _PixelFilter.Bitmap;
            BitmapData   iconData;

            #region  Lock the icon image data.

            iconData = iconBitmap.LockBits (new Rectangle(0, 0, iconBitmap.Width, iconBitmap.Height),
                ImageLockMode.ReadOnly, Bitmaps.PixelFormat);

            #endregion

            try
            {
                // Holds the collection's monitor while enumerating, so other code that locks the
                // same object cannot change it mid-loop.
                lock(_RegionalNexrad.GroundStationLocations)
                {
                    int   nTowers = 0;

                    foreach (KeyValuePair<Coordinate, Time> tower in _RegionalNexrad.GroundStationLocations)
                    {
                        // At most 12 towers are drawn; reaching a 13th logs a rate-limited warning
                        // and stops the loop.
                        if (++nTowers > 12)
                        {
                            Log.WarnLimited(@"There are {#} ground station towers in the NOTAM library. This seems odd. There are usually around 3 in the database.",
                                _RegionalNexrad.GroundStationLocations.Count);
                            break;
                        }

                        //  Compute the coordinates where the icon should be centered
                        //  so that it appears at the tower's location.

                        Point   towerPos = Map.Drawing.CoordToScreenPoint (tower.Key, map.Projection);

                        //  Skip any towers that are outside of the drawing area.
                        if (towerPos.X <= -15 || towerPos.Y <= -15 ||
                            towerPos.X >= Constants.Width + 15 || towerPos.Y >= Constants.Height + 15)
                            continue;

                        // The screen point is the icon's centre; shifting by half the icon size
                        // gives its top-left corner, for example 10 pixels left for a
                        // 20-pixel-wide icon. Towers up to 15 pixels outside the screen are still
                        // drawn so partly visible icons appear.
                        towerPos.X -= _PixelFilter.Width / 2;
                        towerPos.Y -= _PixelFilter.Height / 2;

                        // The two blink phases differ only in blend alpha: fully opaque versus 230
                        // of 255.
                        int   alpha = _MapAnimatingIconVisibility ? 255 : 230;
                        ImageUtility.AlphaBlend (bitmap, bitmapData, iconBitmap, iconData,
                            towerPos.X, towerPos.Y,
                            alpha, _PixelFilter.AlphaFactors);
                    }
                }
            }
            catch
            {
            }
            #region  Clean up and exit.

            finally
            {
                // The icon is unlocked before the base image, the reverse of the locking order.
                iconBitmap.UnlockBits(iconData);
                bitmap.UnlockBits (bitmapData);
            }

            #endregion
        }

        /// <summary>
        /// Draws one frame. The source is chosen first, even when the layer is hidden, so
        /// CanAnimate reflects it. Next, the hidden, occluded and diagram cases return early with
        /// at most tower icons. Then, under the manager's and the frame's locks, the frame is
        /// chosen, set to day or night colours and blended. Last come the icons and, for regional
        /// data, the deferred coverage bounds.
        /// </summary>
        public override void Render (Map map)
        {
            GeoRectangle visibleArea = default(GeoRectangle);

            #region  Decide on which image manager to use.

            // Example: at zoom level 22 with at least one CONUS frame, CONUS is used regardless of
            // the map centre.
            bool   use_conus = map.MapInfo.ZoomLevel >= 22 && _CurrentImageManager_Conus.ImageCount > 0;

            //  The regional source is preferred. When the map center is outside of the
            //  regional coverage, the CONUS data is used instead.

            if (use_conus == false)
            {
                // The regional rectangle is written below after each regional, non-animated draw,
                // so until one has been drawn it may be null and the regional source is kept.
                GeoRectangle   reg_cov = lorriRo.Adsb.AdsbDevice.RegionalNexradCoverage;

                if (reg_cov.IsNull == false)
                {
                    bool   ht_map_ins_cov = reg_cov.ContainsCoord (map.MapInfo.CenterLocation);
                    // Leaves the regional source when the map centre is outside its coverage, but
                    // only if a CONUS frame exists to replace it.
                    if (!ht_map_ins_cov && _CurrentImageManager_Conus.ImageCount > 0) use_conus = true;
                }
            }

            _CurrentImageManager = use_conus ? _CurrentImageManager_Conus : _CurrentImageManager_Regional;

            #endregion

            if (ShowOnMap == false)
            {
                lorriRo.Application.Settings settings = AppState.AppSettings;

                // Hidden layer: tower icons still show when weather, traffic or NOTAM.Suas display
                // is on.
                if (settings.ShowWeatherOnMap || settings.ShowTrafficOnMap || lorriRo.Adsb.NOTAM.Suas.ShowOnMap)
                    Render_ShowMapAnimatingIcon (map);
                return;
            }

            #region  Periodically update the status of whether this layer is blank.

            const int   _Status_Check_Interval = 5000;

            if (Time.ApplicationTime.Milliseconds < _Status_Check_Interval) return;

            // Recomputed on every visible render from the two layers' newest timestamps; the
            // property then adds the forced-show flags.
            _IsOccludedByRadar = MostRecentTimeStamp < Radar.MapLayer.MostRecentTimeStamp;

            if (IsOccludedByRadar)
            {
                Render_ShowMapAnimatingIcon (map);
                return;
            }

            // At zoom levels below 10 nothing is drawn while the aviation map shows a diagram or
            // realview.
            if (map.MapInfo.ZoomLevel < 10 && AviationMap.Instance.IsDiagramOrRealviewShowing) return;

            #endregion

            #region  Actual drawing now...

            // Holding the manager's Lock keeps the download thread's FindImage from changing the
            // frame queue while ComputeCurrentImage enumerates it.
            Lock.Execute(_CurrentImageManager.Lock, "Computing Location", new Action(UpdateCurrentImage));

            if (CurrentImage == null) return;

            // Night mode changes pixels in place, so it runs under the frame's Lock, the same lock
            // CacheBitmap holds while swapping in a new bitmap.
            Lock.Execute(CurrentImage.Lock, "Night Mode", new Action(() => CurrentImage.ConfigureForNightMode (AppState.IsNightMode)));

            // Only a still regional frame sets the shared regional coverage, so CONUS frames and
            // animation steps never move it.
            if (use_conus == false && IsAnimatingNow == false)
                lorriRo.Adsb.AdsbDevice.RegionalNexradCoverage = new GeoRectangle(CurrentImage.MinCoord, CurrentImage.MaxCoord);

            // Compares against the previous draw's source, so a switch between regional and CONUS
            // posts one five-second message.
            if (_LastUseConus.HasValue == false || _LastUseConus.Value != use_conus)
            {
                _LastUseConus = use_conus;
                AppState.MapEventRouter.MessageView.AddMessage (use_conus ?
                    "Using NEXRAD and Radar Returns for Aircraft Surroundings" :
                    "Using NEXRAD for Local Aircraft Weather", lorriRo.Forms.iMessageBoxIcon.Information, 5.0);
            }

            // The frame's Lock is held while blending, so its pixel memory cannot be handed back
            // to the bitmap pool by CacheBitmap mid-draw.
            Lock.Execute(CurrentImage.Lock, "Drawing", new Action(RenderImageOverlay));

            Render_ShowMapAnimatingIcon (map);

            // Uses the area from ComputeCurrentImage: the newest frame's bounds, or the union of
            // all frames during a run.
            if (use_conus == false) map.DeferredDrawAction += new Action(DrawDeferredBounds);

            #endregion

            // Writes through the captured visibleArea, which DrawDeferredBounds reads later.
            void UpdateCurrentImage()
            {
                CurrentImage = ComputeCurrentImage(out visibleArea);

                // With no frame, the caption is cleared with mode 0.
                if (CurrentImage == null && SetTimeStampVisibility != null)
                    SetTimeStampVisibility("", 0, IsAnimatingNow);
            }

            void RenderImageOverlay()
            {
                // Frames read from disk hold only run-length data until first drawn; if decoding
                // fails the pointer stays zero, the frame is skipped, and the next render tries
                // again.
                if (CurrentImage.Bitmap.pBits == IntPtr.Zero) CurrentImage.CreateBitmap();
                if (CurrentImage.Bitmap.pBits == IntPtr.Zero) return;

                // Screen top-left is the north-west corner: maximum latitude with minimum
                // longitude; bottom-right is the opposite.
                Coordinate   topLeft = new Coordinate(CurrentImage.MaxCoord.Latitude, CurrentImage.MinCoord.Longitude);
                map.Projection.CoordToScreenXY_Precise(topLeft, out int cornerAX, out int cornerAY);
                Coordinate   bottomRight = new Coordinate(CurrentImage.MinCoord.Latitude, CurrentImage.MaxCoord.Longitude);
                map.Projection.CoordToScreenXY_Precise(bottomRight, out int cornerBX, out int cornerBY);
                map.Projection.CoordToScreenXY_Precise(CurrentImage.CenterCoord, out int centerX, out int centerY);

                int   width = CurrentImage.Bitmap.Width;
                int   height = CurrentImage.Bitmap.Height;
                // Zoom compares the frame's screen diagonal with its bitmap diagonal; for a 300 ×
                // 400 bitmap (diagonal 500) whose corners land 1000 pixels apart, zoom is 2.
                double   zoom = MathUtil.DistanceBetweenPoints((double)cornerAX, (double)cornerAY, (double)cornerBX, (double)cornerBY) /
                    Math.Sqrt((double)(width * width + height * height));

                Bitmap   baseImage = map.ImageManager.BaseImage;
                // The lock is held while the blend below writes through the buffer address and
                // stride copied into a Bitbank.
                BitmapData   baseData = baseImage.LockBits(new Rectangle(0, 0, baseImage.Width, baseImage.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                // Describes the locked base image as a Bitbank so the blend writes straight into
                // it at the locked stride.
                Bitmaps.Bitbank   target = new Bitmaps.Bitbank();
                target.pBits = baseData.Scan0;
                target.Width = baseData.Width;
                target.Height = baseData.Height;
                target.Pitch = baseData.Stride;
                target.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                Rectangle   source = new Rectangle (0, 0, width, height);
                // The bitmap is rotated about its centre, and that centre is placed at the screen
                // point of the frame's centre coordinate.
                Point   sourceCenter = new Point (width / 2, height / 2);
                Point   destination = new Point (centerX, centerY);
                // Rotating by the map's own rotation keeps the frame aligned with the rotated base
                // map.
                double   angle = map.MapInfo.Rotation.InRadians();

                // Opacity follows the radar layer's setting. During a run it is raised by 20 and
                // capped at 80, so 50 becomes 70 and 70 becomes 80, while a setting above 80 is
                // lowered to 80.
                uint   alpha = (uint) Radar.MapLayer.Opacity;
                if (IsAnimatingNow) alpha = (uint) MathUtil.Clamp ((long)(alpha + 20u), 0L, 80L);
                try
                {
                    ImageUtility.RotateZoomTransparentBlend (CurrentImage.Bitmap, sourceCenter, source, target, destination,
                        angle, zoom, 0u, alpha);
                }
                finally
                {
                    // The base image is unlocked even when the blend throws.
                    baseImage.UnlockBits(baseData);
                }

                #region  Document the information to the mouse tooltip.

                AppState.MapEventRouter.IsNexradFramePending = true;

                int   towers = lorriRo.Adsb.AdsbDevice.TowerCount;
                // Caption built from string table parts, the tower count, an extra part only when
                // frames can animate, the frame's UTC time and its age in whole minutes.
                string   message = string.Concat(new string[]
                {
                    StringTable.Lookup(250327),
                    towers.ToString(),
                    CanAnimate ? StringTable.Lookup(38036) : "",
                    StringTable.Lookup(46321),
                    CurrentImage.TimeStampUTC.ToString("HH:mm:ss", AppState.DateFormat),
                    StringTable.Lookup(48355),
                    Time.UtcNow.Subtract (CurrentImage.TimeStampUTC).TotalMinutes.ToString ("#,##0"),
                    "-Minutes Old"
                });

                // Mode 2 marks a caption for a drawn frame.
                if (SetTimeStampVisibility != null) SetTimeStampVisibility(message, 2, IsAnimatingNow);

                #endregion
            }

            // Runs later through the map's deferred draw list, after Render has returned, with the
            // area captured above.
            void DrawDeferredBounds()
            {
                Radar.MapLayer.View.RenderRadarBounds (visibleArea, map);
            }
        }

        /// <summary>
        /// Newest timestamp of any frame loaded or built by either manager; it only ever rises, and
        /// it drives IsAvailable and the radar occlusion test.
        /// </summary>
        public static DateTime MostRecentTimeStamp = DateTime.MinValue;
        /// <summary>
        /// Read by IsOccludedByRadar; when set, an older NEXRAD frame no longer counts as occluded
        /// by radar alone.
        /// </summary>
        public static bool IsShowForced = false;

        /// <summary>
        /// One NEXRAD frame: geographic bounds, UTC timestamp, pixel bitmap, a night-mode flag and,
        /// for frames read from disk, the run-length bin data the pixels are decoded from.
        /// </summary>
        public class Image
        {
            private const int One_MB = 1048576;
            private const int Two_MB = 2097152;

            /// <summary>
            /// Written first by Save; Load returns null for any file with a different value.
            /// </summary>
            public static int FileFormatVersion = 1001;

            /// <summary>
            /// Held while the bitmap or its night-mode colours change and while Render draws it.
            /// </summary>
            public readonly object Lock = new object();

            /// <summary>
            /// MinCoord is the south-west corner and MaxCoord the north-east; Render builds the
            /// screen corners from them.
            /// </summary>
            public Coordinate MinCoord;
            public Coordinate MaxCoord;
            public Coordinate CenterCoord;

            /// <summary>
            /// Set only by Load; frames built by the download thread already have pixels, so
            /// CreateBitmap returns before reading it.
            /// </summary>
            private byte[] _BinData;

            /// <summary>
            /// Tracks whether the pixels are currently darkened, so ConfigureForNightMode changes
            /// them only on a real switch.
            /// </summary>
            public bool IsNightMode;

            public Image() { }

            /// <summary>
            /// Decodes _BinData into a new pixel buffer the first time a loaded frame is drawn. The
            /// pitch must equal width × pixel size because the decoder writes runs straight on
            /// across row ends. Example: byte 0x31 has bit 0 set, bin 2 + ((0x31 &gt;&gt; 1) &amp;
            /// 7) = 2 and count 1 + (0x31 &gt;&gt; 4) = 4, so four pixels get binColors[2]. Bad
            /// dimensions leave pBits zero.
            /// </summary>
            public unsafe Bitmaps.Bitbank CreateBitmap()
            {
                if (Bitmap.pBits != IntPtr.Zero) return Bitmap;

                Bitmaps.Bitbank   b = Bitmap;
                int[] colorValues = ImageManager.binColors;

                // A long keeps width × height from overflowing before the size check.
                long pixelTotal = (long)b.Width * b.Height;
                if (b.Width <= 0 || b.Height <= 0 ||
                    pixelTotal * Bitmaps.PixelFormatByteSize > int.MaxValue ||
                    b.Pitch != b.Width * Bitmaps.PixelFormatByteSize)
                {
                    Log.WarnLimited(@"NexradLayer image has invalid dimensions {#} x {#}, pitch {#}.", b.Width, b.Height, b.Pitch);
                    return this.Bitmap;
                }

                var bmpSize = Bitmaps.PixelFormatByteSize * b.Width * b.Height;

                // Create the bitmap in actual bitmap storage.
                try
                {
                    // Allocation exceptions are logged and the frame is returned with pBits still
                    // zero, so Render skips it.
                    b.pBits = Platform.MemoryManager.VirtualAllocAndLockWrap(bmpSize, "NexradLayer.Image Bitmap create/write");
                }
                catch (Exception ex)
                {
                    Log.WarnLimited(@"NexradLayer image bitmap creation failed on {#} x {#}, {#} bytes, buffer {b}. Exception: {m}", b.Width, b.Height, bmpSize, _BinData, ex.Message);
                    return this.Bitmap;
                }

                // Writes start at the first pixel and advance one int per pixel.
                int* scan0_ptr = BitmapOps.For(b)._scan0;
                byte[] buffer = _BinData;
                long remaining = pixelTotal;

                for (int count = 0; count < buffer.Length && remaining > 0; count++)
                {
                    BinValue bv = new BinValue();
                    bv.Value = buffer[count];
                    bv.GetResult(out int binValue, out int runLength);

                    // Runs are clipped to the pixels left, so extra bytes can never write past the
                    // buffer.
                    if (runLength > remaining) runLength = (int)remaining;
                    remaining -= runLength;

                    // Empty runs, and bins without a colour entry, only move the pointer and leave
                    // those pixels as allocated.
                    if (binValue >= 2 && binValue < colorValues.Length)
                    {
                        int color = colorValues[binValue];
                        for (int n = 0; n < runLength; n++)
                        {
                            *scan0_ptr = color;
                            scan0_ptr++;
                        }
                    }
                    else
                    {
                        scan0_ptr += runLength;
                    }
                }

                // Bitbank is a struct, so the local copy holding pBits must be stored back for
                // later calls to see it.
                this.Bitmap = b;

                // Frames built by the download thread get the same blur, so loaded and built
                // frames look alike.
                Radar.ImageSet.BlurImage(this.Bitmap);
                return b;
            }

            private DateTime _TimeStampUTC;

            /// <summary>
            /// The timestamp of when the image
            /// was generated, in UTC.
            /// </summary>
            public DateTime TimeStampUTC
            {
                get => _TimeStampUTC;
                set => _TimeStampUTC = value;
            }

            /// <summary>
            /// Holds pBits zero until CreateBitmap decodes a loaded frame or CacheBitmap installs a
            /// built one.
            /// </summary>
            private Bitmaps.Bitbank _Bitmap;

            public Bitmaps.Bitbank Bitmap
            {
                get => _Bitmap;
                set => _Bitmap = value;
            }

            public override string ToString()
            {
                return "TimeStamp: " + GetAgeDisplay() + ".";
            }

            /// <summary>
            /// Example: a frame from 95.6 minutes ago shows its UTC time followed by "96-Minutes
            /// Old", since the format rounds to a whole number with thousands separators.
            /// </summary>
            public string GetAgeDisplay()
            {
                return TimeStampUTC.ToString("HH:mm:ss", AppState.DateFormat) + " " + Time.UtcNow.Subtract(TimeStampUTC).TotalMinutes.ToString("#,##0") + "-Minutes Old";
            }

            /// <summary>
            /// Reads the layout Save writes: version, three coordinates, timestamp ticks, width,
            /// height, pitch and bits per pixel, then every remaining byte as run-length data. A
            /// different version returns null and keeps the file; any exception is logged, the file
            /// is deleted and null is returned.
            /// </summary>
            public static Image Load (string path)
            {
                try
                {
                    using (var r = System.IO.File.OpenRead(path))
                    {
                        var reader = new BinaryReader(r);

                        var version = reader.ReadInt32();
                        if (version != FileFormatVersion) return null;

                        Image i = new Image();

                        i.MinCoord = Coordinate.FromDeserialization(reader);
                        i.MaxCoord = Coordinate.FromDeserialization(reader);
                        i.CenterCoord = Coordinate.FromDeserialization(reader);

                        i.TimeStampUTC = new DateTime(reader.ReadInt64());

                        // Timestamps in the future, or of zero ticks, are replaced with the
                        // current UTC time and a warning is logged.
                        if (i.TimeStampUTC > Time.UtcNow || i.TimeStampUTC.Ticks == 0L)
                        {
                            Log.Warn(@"Image {s} contains an invalid timestamp.", path);
                            i.TimeStampUTC = Time.UtcNow;
                        }

                        // Every file read raises the shared MostRecentTimeStamp, before
                        // WarmupQueue applies its four-hour filter.
                        if (i.TimeStampUTC > MostRecentTimeStamp)
                            MostRecentTimeStamp = i.TimeStampUTC;

                        Bitmaps.Bitbank bitmap = new Bitmaps.Bitbank();

                        bitmap.Width = reader.ReadInt32();
                        bitmap.Height = reader.ReadInt32();
                        bitmap.Pitch = reader.ReadInt32();
                        // The bitmap always uses the platform's pixel size; the stored value is
                        // only compared, and a mismatch is logged.
                        bitmap.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                        int pixelformat = reader.ReadInt32();
                        if (pixelformat != bitmap.BitsPerPixel) Log.Warn("Potential inability to open bitmap format: {s}", pixelformat);

                        i.Bitmap = bitmap;

                        // A file that ends right after the header leaves _BinData null.
                        if (r.Position != r.Length)
                        {
                            i._BinData = reader.ReadBytes((int)(r.Length - r.Position));
                        }

                        return i;
                    }
                }
                catch (Exception ex)
                {
                    Log.WarnLimited(@"Can't read NEXRAD image info {s} ({m}).", path, ex.Message);
                    Utilities.DeleteFile (path);
                }
                return null;
            }

            /// <summary>
            /// Writes the layout Load reads, under the frame's Lock; null or empty data writes
            /// nothing. OpenOrCreate does not truncate an existing file, so SaveImage deletes any
            /// file at the path first.
            /// </summary>
            public void Save (string path, List<byte> binData)
            {
                if (binData == null) return;
                if (binData.Count == 0) return;

                lorriRo.Lock.Execute (Lock, "NexradLayer.SaveDownloadedImage", new Action(SaveTask));

                void SaveTask()
                {
                    using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 16384))
                    {
                        var w = new BinaryWriter(stream);
                        w.Write (FileFormatVersion);

                        MinCoord.SerializeBaseUnits(w);
                        MaxCoord.SerializeBaseUnits(w);
                        CenterCoord.SerializeBaseUnits (w);

                        // A zero timestamp is replaced by now on the frame itself, not only in the
                        // file.
                        if (TimeStampUTC.Ticks == 0)
                        {
                            Log.Warn(@"Tried to save a nexrad image with no timestamp ({s}).", path);
                            TimeStampUTC = Time.UtcNow;
                        }
                        w.Write(TimeStampUTC.Ticks);

                        w.Write(Bitmap.Width);
                        w.Write(Bitmap.Height);
                        w.Write(Bitmap.Pitch);
                        w.Write(Bitmap.BitsPerPixel);

                        // binData is the manager's reusable list; it is copied to an array here,
                        // before the next ProcessImage clears it.
                        w.Write(binData.ToArray());
                    }
                }
            }

            /// <summary>
            /// Darkens or restores every non-zero pixel by halving or doubling each colour channel,
            /// forcing alpha to 255. Masking first keeps bits from crossing channels: 0xFFFF9900
            /// becomes 0xFF7F4C00 at night and 0xFFFE9800 again by day, so each round trip loses
            /// the lowest bit of each channel. Zero pixels stay transparent.
            /// </summary>
            public unsafe void ConfigureForNightMode(bool isNightMode)
            {
                // Frames without pixels keep their flag unchanged, so a later decode still starts
                // in day colours and the next night-mode call darkens it.
                if (isNightMode == IsNightMode) return;
                if (Bitmap.pBits == IntPtr.Zero) return;

                IsNightMode = isNightMode;

                Bitmaps.Bitbank   bitmap = Bitmap;
                uint*   pixel = (uint*)bitmap.pBits.ToPointer();
                // Pitch is in bytes; shifted right by 2 it gives pixels per row, and the
                // difference from the width is the padding skipped after each row. The loop
                // counters run downward, but the pointer walks forward from the first row.
                int   rowSkip = (Bitmap.Pitch >> 2) - Bitmap.Width;

                for (int y = Bitmap.Height - 1; y >= 0; y--)
                {
                    for (int x = Bitmap.Width - 1; x >= 0; x--)
                    {
                        uint   value = *pixel;
                        if (value != 0u)
                        {
                            if (IsNightMode)
                                value = 0xFF000000u | (value & 0x00FEFEFEu) >> 1;
                            else
                                value = 0xFF000000u | (value & 0x007F7F7Fu) << 1;
                        }
                        *pixel = value;
                        pixel++;
                    }
                    pixel += rowSkip;
                }
            }

            /// <summary>
            /// One byte of the run-length stream. With bit 0 set, bits 1–3 hold bin − 2 (bins 2 to
            /// 9) and bits 4–7 hold count − 1 (1 to 16). With bit 0 clear, the byte is an empty run
            /// whose bits 1–7 hold count − 1 (1 to 128), and it always decodes as bin 0.
            /// </summary>
            public struct BinValue
            {
                public byte Value;

                /// <summary>
                /// Splits one run into as many bytes as needed: bin 3 × 40 gives runs of 16, 16 and
                /// 8, and bin 0 × 300 gives 128, 128 and 44. A count of 0 adds nothing, which is
                /// how the first call in BuildBitmap with bin −1 is ignored.
                /// </summary>
                public static void AddBinValues (List<byte> binData, int binValue, int count)
                {
                    while (count > 0)
                    {
                        BinValue   v = GetBinValue (binValue, ref count);
                        binData.Add (v.Value);
                    }
                }

                /// <summary>
                /// Takes at most one byte's worth from count and checks that the byte decodes back
                /// to the same bin and length. Otherwise it logs a critical message, for example
                /// for bin 1, which decodes as 0.
                /// </summary>
                public static BinValue GetBinValue (int binValue, ref int count)
                {
                    int   limit = binValue < 2 ? 128 : 16;
                    int   p = count <= limit ? count : limit;

                    BinValue   v = new BinValue (binValue, p);
                    v.GetResult (out int v1, out int v2);
                    if (v1 != binValue || v2 != p)
                        Log.Critical ("Potential failed compression. Inconsistent results ({#},{#}).", binValue, count);

                    count -= p;
                    return v;
                }

                /// <summary>
                /// Example: bin 4 with count 10 gives 1 | (2 &lt;&lt; 1) | (9 &lt;&lt; 4) = 149,
                /// and GetResult turns 149 back into bin 4 and count 10.
                /// </summary>
                private BinValue (int a, int b) : this()
                {
                    // Run-length encoding. Colored bins use (1, 3-bit bin, 4-bit count);
                    // empty bins use (0, 7-bit count).
                    if (a >= 2)
                    {
                        // Out-of-range values are logged; the masks then wrap them into their
                        // fields.
                        if (b > 16 || a > 9)
                            Log.Critical("Potential failed compression. Inconsistent results ({#},{#}) [Optimized Assignment].", b, a);

                        Value = (byte)(1 | (a - 2 & 7) << 1 | (b - 1 & 15) << 4);
                        return;
                    }

                    if (b > 128)
                        Log.Critical("Potential failed compression. Inconsistent results ({#},{#}) [Un-optimized assignment].", b, 0);

                    // Counts above 128 are logged, and the byte cast then wraps the value.
                    Value = (byte)((b - 1) << 1);
                }

                public int SetPixels()
                {
                    return 0;
                }

                /// <summary>
                /// Reverses the constructor's packing; the bit layout is in the type comment.
                /// </summary>
                public void GetResult(out int binValue, out int count)
                {
                    binValue = 0;

                    if ((Value & 1) == 0)
                    {
                        count = 1 + (Value >> 1);
                        return;
                    }

                    binValue     = 2 + ((Value >> 1) & 7);
                    count        = 1 + (Value >> 4);
                }

                public override string ToString()
                {
                    int val, count;
                    GetResult(out val, out count);
                    return "(codedInColor=" + val + " occurances=" + count + ")";
                }
            }
        }

		/// <summary>
		/// Builds and keeps the frames of one source, regional or CONUS. Device events add incoming
		/// data to _Images under _ImageQueueLock. The download thread takes it off, rasterizes it
		/// and replaces frames in _SavedImages under Lock, which Render also takes while reading
		/// frames. Replaced pixel buffers go into the static pool that AllocateBitmap draws from.
		/// </summary>
		public class ImageManager
		{
            private readonly AdsbDevice _Device;

            private const int Bins_Per_Degree = 1852;
            private const double Radians_Per_Minute = 0.0002908882086657216;
            private const double Radians_Per_Half_Minute = 0.0001454441043328608;
            /// <summary>
            /// Fixed base-unit offset subtracted from the latitude and added to the longitude of
            /// each row's first sample before its block is looked up.
            /// </summary>
            const int ApproxSinglePixelSweepRestriction = 16383;
            /// <summary>
            /// File names carry the timestamp to the minute, so two frames in the same minute share
            /// a path and the later save replaces the earlier file.
            /// </summary>
            private const string File_Name_Format = "yyyyddMMHHmm";

            /// <summary>
            /// Private projection used only to map bitmap pixels to coordinates while rasterizing.
            /// </summary>
            readonly MapProjection.Mercator2 _Projection;

            /// <summary>
            /// Frames in arrival order, capped at ImageLimit; FindImage reuses the front entry once
            /// the cap is reached.
            /// </summary>
            readonly Queue<Image> _SavedImages;

            public readonly bool IsConus;

            const int MAX_ALLOCATION = 1048576;
			private readonly System.Threading.Thread _DownloadThread;
			private readonly Queue<NexradImageData> _Images;

            /// <summary>
            /// Values must agree with <see cref="Image.BinValue"/>.
            /// </summary>
            internal static readonly int[] binColors = { Color(0, 0, 0), Color(0, 0, 0), Color(51, 153, 0), Color(255, 255, 0), Color(255, 153, 0), Color(255, 51, 0), Color(255, 51, 255), Color(255, 51, 255) };

            /// <summary>
            /// Freed pixel buffers shared by both managers; all access locks on the list itself.
            /// </summary>
            private static List<BitmapPoolEntry> _AllocationPile = new List<BitmapPoolEntry>();
            private static int _MissedAllocations;
            private static int _ReusedAllocations;

            /// <summary>
            /// Guards _SavedImages between the download thread's FindImage and Render's reads.
            /// </summary>
            public readonly object Lock;

            /// <summary>
            /// Raised once per loop of the download thread; the status callback compares it with
            /// _LastCheckedLoopCount.
            /// </summary>
            private int _LoopCount;
            /// <summary>
            /// Previous data set; when the next one has the same preparation hour and minute, its
            /// missing blocks are taken from this one.
            /// </summary>
            private NexradImageData _LastProcessedImage;
            /// <summary>
            /// Run-length stream of the last built frame; allocated once, cleared for each build,
            /// then handed to SaveImage.
            /// </summary>
            List<byte> _BinData;

            /// <summary>
            /// _LastDataTime is the last future preparation time seen and _LastDataTimeGenerated
            /// the UTC time it was first seen, so repeats keep a single stamp.
            /// </summary>
            private DateTime _LastDataTime;
            private DateTime _LastDataTimeGenerated;

            /// <summary>
            /// Statistics shared by both managers; only _CountPixels is reset per build, and the
            /// others accumulate.
            /// </summary>
            static int _CountPixels;
            static int _CountReusedBlocks;
            static int _CountNewBlocks;
            static int _CountReusedPixels;
            static int _CountNewPixels;

            private readonly object _ImageQueueLock = new object();
            /// <summary>
            /// Starts at −1 so the first status check always sees progress.
            /// </summary>
            private int _LastCheckedLoopCount = -1;

            /// <summary>
            /// FromArgb with three components gives alpha 255, so every colour is opaque.
            /// </summary>
            static int Color(int red, int green, int blue)
            {
                return System.Drawing.Color.FromArgb(red, green, blue).ToArgb();
            }

            /// <summary>
            /// Returns a bitmap of the given size, reusing a pooled allocation when one is large enough.
            /// </summary>
			internal static Bitmaps.Bitbank AllocateBitmap(int bmp_width, int bmp_height)
			{
                // Gets pixel memory for a width × height bitmap with no row padding. The smallest
                // pooled buffer that fits is taken out of the pool. Otherwise new memory is
                // allocated, rounded up to the next 16 384-byte multiple: if a pixel is 4 bytes,
                // 300 × 200 needs 240 000 bytes, 240 000 >> 14 = 14, so 15 × 16 384 = 245 760
                // bytes. An exact multiple still gains one extra block.
                Bitmaps.Bitbank b = default(Bitmaps.Bitbank);
                b.Width = bmp_width;
                b.Height = bmp_height;
                b.Pitch = b.Width * Bitmaps.PixelFormatByteSize;
                b.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                int       approx_byte_size = b.Height * b.Pitch;
                int       st = ((approx_byte_size >> 14) + 1) << 14;
                int       optimal_alloc = -1;
                int       smallest_ac = Int32.MaxValue;

                lock (_AllocationPile)
                {
                // Best fit picks the smallest buffer at least as large; among equal sizes, the one
                // nearest the end wins because of the strict comparison.
                for (int index = _AllocationPile.Count - 1; index >= 0; index--)
                {
                    BitmapPoolEntry    r = _AllocationPile[index];
                    if (approx_byte_size <= r.allocationSize && r.allocationSize < smallest_ac)
                    {
                        optimal_alloc = index;
                        smallest_ac = r.allocationSize;
                    }
                }

                if (optimal_alloc >= 0)
                {
                    BitmapPoolEntry    bestEntry = _AllocationPile[optimal_alloc];

                    // The buffer leaves the pool and belongs to the returned bitmap until
                    // CacheBitmap puts it back when that frame is replaced.
                    _AllocationPile.RemoveAt(optimal_alloc);
                    b.pBits = bestEntry.allocation;
                    b.ActualAllocationSize = bestEntry.allocationSize;
                    _ReusedAllocations++;

                    Log.Info("{#}, {#} bytes. Using Optimal({#}), {#} bytes.", bestEntry.allocationSize, approx_byte_size, bestEntry.allocationSize - approx_byte_size,
                        _ReusedAllocations, _AllocationPile.Count, optimal_alloc, bmp_width, bmp_height);
                    return b;
                }
                }

                _MissedAllocations++;

                b.pBits = Platform.MemoryManager.VirtualAllocAndLockWrap(st, "ImageManager for NexradLayer Allocation");
                Log.Info("{#}, {#} bytes. Using Minimal({#}), {#} bytes. Loop Misses: {#}", bmp_width, bmp_height, st, approx_byte_size, st - approx_byte_size,
                    _MissedAllocations, _AllocationPile.Count, b.pBits);
                // The rounded size is recorded so a later reuse compares against the real buffer
                // size.
                b.ActualAllocationSize = st;
                return b;
			}

            /// <summary>
            /// Creates this source's cache folder if it is missing.
            /// </summary>
            private void SetupDirectories()
            {
                Utilities.Paths.EnsureDirectoryExists(Constants.DataDir + NexradPath, false);
            }

            /// <summary>
            /// Order matters: the cache folder must exist before WarmupQueue lists it, and the
            /// thread starts last, after the projection and the subscription are set up.
            /// </summary>
            public ImageManager (AdsbDevice device, bool isConus)
            {
                IsConus = isConus;

                this.Lock = new object();
                SetupDirectories();
                _Images = new Queue<NexradImageData>();
                _SavedImages = new Queue<Image>();

                WarmupQueue();

                _Projection = new MapProjection.Mercator2();
                _Projection.IsMain = false;
                // BuildBitmap calls PreCompute again with the frame's centre before each
                // rasterization.
                _Projection.PreCompute(20, Coordinate.FromDegrees(40, -80), Constants.Width, Constants.Height, 3272d, 6.0706228979e+06, Angle.Zero);

                _Device = device;

                if (IsConus)
                {
                    // Each manager subscribes to only one event, so regional and CONUS data never
                    // mix.
                    _Device.ConusBlocksUpdated += HandleDeviceOnConusBlocksUpdated;
                }
                else
                {
                    _Device.NexradBlocksUpdated += HandleDeviceOnNexradBlocksUpdated;
                }

                string t = IsConus ? StringTable.Lookup(251088) : StringTable.Lookup(251133);
				_DownloadThread = ThreadHandler.CreateThread(t, new Action(ThreadDownloadProc), new Func<string>(HandleDownloadThreadStatus));
                _DownloadThread.IsBackground = true;
                // As a background thread it does not keep the process alive on exit.
                _DownloadThread.Priority = System.Threading.ThreadPriority.BelowNormal;
				_DownloadThread.Start();
			}

            /// <summary>
            /// Deletes cached image files that are older than the retention period.
            /// </summary>
            private void CheckForStartupOldImages()
            {
                // Deletes .nexrad files whose creation time is more than 45 minutes ago; errors
                // are logged and the rest of the pass is skipped. Runs at warmup and before every
                // save.
                try
                {
                    var cacheRetentionTimespan = TimeSpan.FromMinutes(45);

                    foreach (string nexrad_path in System.IO.Directory.GetFiles(Constants.DataDir + NexradPath, "*.nexrad"))
                    {
                        if (Time.Now.Subtract(System.IO.File.GetCreationTime(nexrad_path)) > cacheRetentionTimespan)
                        {
                            System.IO.File.Delete(nexrad_path);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("CheckForStartupOldImages({#})", ex);
                }
            }

            /// <summary>
            /// CONUS keeps one frame, so it never animates; regional keeps six.
            /// </summary>
            private int ImageLimit => IsConus ? 1 : 6;

            private string NexradPath => IsConus ? @"images\nexrad_conus\" : @"images\nexrad\";

            /// <summary>
            /// Loads all valid images from the local directory into the ring buffer.
            /// </summary>
            private void WarmupQueue()
            {
                // Files are ordered youngest first by creation time, and Range(files, −6, −1)
                // takes the last six, the oldest files still present after the 45-minute purge.
                // Frames stamped four hours ago or earlier are skipped, and loading stops at
                // ImageLimit. ComputeCurrentImage re-sorts by timestamp, so queue order does not
                // set display order.
                try
                {
                    CheckForStartupOldImages();

                    var        files = System.IO.Directory.GetFiles(Constants.DataDir + NexradPath, "*.nexrad")
                        .Select(a => new { File = a, Age = Time.Now - System.IO.File.GetCreationTime(a) })
                        .OrderBy(a => a.Age).Select(a => a.File);

                    var        queuedImages = Range(files, -6, -1)
                        .Select(a => Image.Load (a))
                        .Where(a => a != null).ToList();

                    var validTimeStart = Time.UtcNow - TimeSpan.FromHours(4);

                    foreach (Image i in queuedImages)
                    {
                        if (i.TimeStampUTC <= validTimeStart)
                        {
                            continue;
                        }

                        _SavedImages.Enqueue(i);
                        if (_SavedImages.Count >= ImageLimit) break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("WarmupQueue({#})", ex);
                }
            }

            /// <summary>
            /// Return a range from enumerable.
            /// </summary>
            /// <param name="enumerable"></param>
            /// <param name="low">If Low is negative then it starts i (low) items before the end of the list. </param>
            /// <param name="high">If High is negative then it stops i (high) items counting back from the end of the list.</param>
            /// <exception cref="ArgumentNullException">Enumerable cannot be null.</exception>
            public static IEnumerable<string> Range(IEnumerable<string> enumerable, int low, int high)
            {
                // Negative bounds count back from the end. With ten items, (−6, −1) gives indices
                // 4 to 9, (2, 4) gives 2 to 4, and (2, −1) gives 2 to 9; a positive low above high
                // gives nothing.
                if (enumerable == null) throw new ArgumentNullException(nameof(enumerable));
                if (high < 0 || low < 0) return EnumerableRange(enumerable, low, high);
                if (low > high) return Enumerable.Empty<string>();
                return enumerable.Skip(low).Take(high - low + 1);
            }

            private static IEnumerable<string> EnumerableRange(IEnumerable<string> a, int low, int high)
            {
                // Negative bounds need the count, so a non-list input is read fully into a list
                // first.
                var source = a as IList<string> ?? a.ToList();
                int count = source.Count;

                // Example with three items: (−6, −1) becomes (−3, 2), then low is raised to 0,
                // giving all three items.
                if (high < 0) high = count + high;
                if (low < 0) low = count + low;
                if (high >= count) high = count - 1;
                if (low < 0) low = 0;

                // Ranges that end up empty or outside the list yield nothing.
                if (low > high || low >= count || high < 0) yield break;

                for (int i = low; i <= high; i++)
                {
                    yield return source[i];
                }
            }

            /// <summary>
            /// Purges old files, then writes the frame under a name built from its timestamp. An
            /// existing file at that path is deleted first; if the delete fails or the file is
            /// still there, nothing is written.
            /// </summary>
            private void SaveImage (Image i, List<byte> g)
            {
                CheckForStartupOldImages();

                if (g == null) return;

                string path = Constants.DataDir + NexradPath + i.TimeStampUTC.ToString(File_Name_Format, AppState.DateFormat) + ".nexrad";

                try
                {
                    if (Utilities.Paths.FileExists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to delete nexrad file {s} ({@}).", path, ex);
                    return;
                }

                if (Utilities.Paths.FileExists(path))
                {
                    Log.Error("Failed to delete nexrad file {s}.", path);
                }
                else
                {
                    i.Save(path, g);
                }
            }

            // This returns the number of images currently in the ring buffer.
            public int ImageCount => _SavedImages.Count;

            /// <summary>
            /// Returns the live queue, not a copy, so callers must enumerate it under Lock, as
            /// Render does.
            /// </summary>
            public IEnumerable<Image> GetImages()
			{
				return _SavedImages;
			}

			/// <summary>
			/// Status callback for the thread: null when the loop has run since the last call,
			/// otherwise a text naming the loop count that has not moved.
			/// </summary>
			string HandleDownloadThreadStatus()
			{
                if (_LastCheckedLoopCount != _LoopCount)
                {
                    _LastCheckedLoopCount = _LoopCount;
                    return null;
                }

                return "DownloadThread " + _LastCheckedLoopCount;
			}

            #region  Methods

			/// <summary>
			/// Handles at most one queued data set per second, so a backlog drains one per loop. It
			/// only dequeues while holding the queue lock, and the slow processing runs outside
			/// that lock so device events are not blocked.
			/// </summary>
			private void ThreadDownloadProc ()
			{
                while (true)
                {
                    _LoopCount = _LoopCount + 1;

                    System.Threading.Thread.Sleep(1000);

                    // Returning ends this thread's procedure for good once traffic is held.
                    if (AppState.MapEventRouter.IsTrafficHeld) return;

                    NexradImageData next;
                    lock (_ImageQueueLock)
                    {
                        if (_Images.Count == 0) continue;
                        next = _Images.Dequeue();
                    }

                    DebugTimer.StartEvent (StringTable.Lookup(251494));
                    ProcessImage(next);
                    DebugTimer.EndEvent (StringTable.Lookup(251494));
                }
			}

            /// <summary>
            /// Turns one data set into a frame. It decides whether the set is incremental, fixes
            /// its timestamp and rasterizes under the blocks' lock. Then it blurs, finds or
            /// recycles a frame slot under Lock, swaps the bitmap in under the frame's Lock and
            /// saves the file. The finally block records the data as the previous set even when
            /// rasterizing fails or throws.
            /// </summary>
            private void ProcessImage(NexradImageData img)
            {
                try
                {
                    // Incremental means the same preparation hour and minute as the previous set;
                    // blocks this set lacks are then taken from the previous one.
                    bool isIncremental = _LastProcessedImage != null &&
                                         img.PreparationMinute == _LastProcessedImage.PreparationMinute &&
                                         img.PreparationHour == _LastProcessedImage.PreparationHour;

                    Log.Warn(StringTable.Lookup(251512), isIncremental, img.PreparationTime,
                        _LastProcessedImage == null ? StringTable.Lookup(251565) : _LastProcessedImage.PreparationTime.ToString(),
                        Time.UtcNow, img.PreparationHour, img.PreparationMinute);

                    if (isIncremental == false) _LastProcessedImage = null;

                    // A preparation time in the future is replaced by the UTC time when that value
                    // was first seen. Example: data stamped 12:05 arriving at 12:00:30 gets
                    // 12:00:30, and later sets with the same 12:05 stamp keep 12:00:30, so
                    // FindImage updates one frame instead of adding several.
                    if (img.PreparationTime > Time.UtcNow)
                    {
                        if (img.PreparationTime != _LastDataTime)
                        {
                            _LastDataTime = img.PreparationTime;
                            _LastDataTimeGenerated = Time.UtcNow;
                        }
                        img.PreparationTime = _LastDataTimeGenerated;
                    }

                    // A missing preparation time becomes three minutes before now.
                    if (img.PreparationTime.Ticks == 0L)
                        img.PreparationTime = Time.UtcNow - TimeSpan.FromMinutes(3);

                    DateTime timeStamp = img.PreparationTime;
                    GeoRectangle bounds = default(GeoRectangle);
                    Coordinate minCorner = default(Coordinate);
                    Coordinate maxCorner = default(Coordinate);
                    Bitmaps.Bitbank bitmap = default(Bitmaps.Bitbank);
                    Coordinate centerCoord = Coordinate.Null;
                    bool isValid = false;
                    Image image = null;

                    // The blocks dictionary is locked while it is read.
                    lorriRo.Lock.Execute(img.Blocks, StringTable.Lookup(251572), new Action(BuildBitmap));

                    // isValid stays false when there are no blocks or the size is negative or too
                    // large; the saved frames and files are then left as they were.
                    if (isValid == false) return;

                    // Blurred before publishing, while the bitmap is still private to this thread.
                    Radar.ImageSet.BlurImage(bitmap);
                    lorriRo.Lock.Execute(this.Lock, StringTable.Lookup(251630), new Action(FindImage));
                    // Taking the frame's Lock means a render still drawing the old bitmap finishes
                    // before its memory goes back to the pool.
                    lorriRo.Lock.Execute(image.Lock, StringTable.Lookup(251530), new Action(CacheBitmap));
                    DebugTimer.StartEvent(StringTable.Lookup(251550));

                    // The frame found or reused may be marked as night while the new bitmap is in
                    // day colours. Clearing the flag lets the next render darken it.
                    image.IsNightMode = false;

                    // Saves the run-length stream built with this bitmap; files are written even
                    // while the layer is hidden.
                    SaveImage(image, _BinData);
                    DebugTimer.EndEvent(StringTable.Lookup(251550));

                    // Chooses the geographic bounds, sizes the bitmap from their projection and
                    // fills it pixel by pixel while building the run-length stream in the same
                    // row-major order.
                    void BuildBitmap()
                    {
                        Dictionary<uint, NexradBlock> blocks = img.Blocks;

                        if (blocks.Count == 0) return;

                        GeoRectangle limits = default(GeoRectangle);

                        if (IsConus)
                        {
                            // CONUS data is clipped to the fixed rectangle from 24°N 125°W to 50°N
                            // 67°W while the aircraft is south of 49° latitude; otherwise it uses
                            // the full bounding area.
                            if (AppState.AircraftStatus.Location.Latitude.BaseUnits < Coordinate1.FromDegrees(49).BaseUnits)
                                limits = new GeoRectangle(Coordinate.FromDegrees(24, -125), Coordinate.FromDegrees(50, -67));
                            else
                                limits = GeoRectangle.FullBoundingArea;

                            bounds = limits;
                        }
                        else
                        {
                            // The device returns the starting regional bounds and sets the limits
                            // that block corners must fall within.
                            bounds = lorriRo.Adsb.AdsbDevice.ActiveInstance.UpateRegionalNexradCoverage(out limits);
                        }

                        // Blocks outside the limits do not widen the bounds, but they are still
                        // drawn if they fall inside them.
                        foreach (NexradBlock v in blocks.Values)
                        {
                            if (limits.ContainsCoord(v.MinCoord)) bounds.ExtendIfNeeded(v.MinCoord);
                        }

                        // Only block minimum corners were added above; the north-east corner is
                        // then pushed out by fixed base-unit amounts.
                        bounds.MaxCoordinate.Latitude.BaseUnits += 131072;
                        bounds.MaxCoordinate.Longitude.BaseUnits += 98304;

                        minCorner = bounds.MinCoordinate;
                        maxCorner = bounds.MaxCoordinate;

                        Coordinate topLeft = new Coordinate(maxCorner.Latitude, minCorner.Longitude);
                        Coordinate bottomRight = new Coordinate(minCorner.Latitude, maxCorner.Longitude);
                        Coordinate center = new GeoRectangle(minCorner, maxCorner).GetCenter();

                        // Projection centred on the bounds; the pixel grid is taken from its
                        // screen coordinates.
                        _Projection.PreCompute(21, center, Constants.Width, Constants.Height, 3272d, 5.610637613510805e+06, Angle.Zero);
                        ((MapProjection)_Projection).CoordToScreenXY_Precise(topLeft, out int left, out int top);
                        ((MapProjection)_Projection).CoordToScreenXY_Precise(bottomRight, out int right, out int bottom);

                        // CONUS samples every fifth projected pixel in each direction, so a 2
                        // 000-pixel span becomes 400 bitmap pixels and each column steps five
                        // times as far in longitude.
                        int scale = IsConus ? 5 : 1;
                        int width = (right - left) / scale;
                        int height = (bottom - top) / scale;
                        int pixelCount = width * height;
                        // Initial list capacity of one byte per 16 pixels, the longest coloured
                        // run a byte holds; for 400 × 300 that is 7 500.
                        int binCapacity = pixelCount >> 4;

                        if (width < 0 || height < 0)
                        {
                            Log.Warn(StringTable.Lookup(250122), width, height, topLeft, bottomRight, left, top, right, bottom);
                            isValid = false;
                            return;
                        }

                        // Frames over 2 097 152 pixels (2 048 × 1 024) are rejected.
                        if (pixelCount > 2097152)
                        {
                            isValid = false;
                            Log.Warn(StringTable.Lookup(250274), width, height, pixelCount);
                            return;
                        }

                        isValid = true;
                        bitmap = AllocateBitmap(width, height);

                        int rows = bitmap.Height;
                        int columns = bitmap.Width;

                        // Pooled memory still holds an older frame, and only bins 2 and up are
                        // written below, so the buffer is cleared to transparent first.
                        ImageUtility.ClearImage(bitmap.pBits, new Size(columns, rows), System.Drawing.Color.FromArgb(0));

                        if (_BinData == null) _BinData = new List<byte>(binCapacity);

                        BitmapOps pixels = BitmapOps.For(bitmap);

                        NexradBlock matchedBlock = null;
                        NexradBlock.ID currentBlockId = default(NexradBlock.ID);
                        bool isBlockEmpty = false;
                        _CountPixels = 0;
                        bool isFromPrevious = false;
                        int runValue = -1;
                        int runLength = 0;

                        _BinData.Clear();
                        DebugTimer.StartEvent(StringTable.Lookup(250270));

                        // Row start coordinates come from real projections only every 20 rows;
                        // rows in between are linearly interpolated, with the longitude step
                        // skipped when it is zero.
                        Coordinate rowStart = _Projection.ScreenXYToCoord(left, top);
                        Coordinate nextRowStart = rowStart;
                        Coordinate pixel = rowStart;
                        Coordinate rowStep = Coordinate.Null;
                        bool hasLongitudeStep = true;
                        // Starting at 20 forces a projected anchor at row 0.
                        int rowsSinceStep = 20;
                        NexradBlock.ID blockId;
                        Coordinate1 blockLongitude;

                        for (int row = 0; row < rows; row++)
                        {
                            // Interpolate the row's start coordinate between projected anchors every 20 rows.
                            if (rowsSinceStep >= 20)
                            {
                                rowsSinceStep = 0;
                                rowStart = nextRowStart;
                                // Moves nextRowStart 20 rows down and returns the per-row step
                                // between the two anchors.
                                rowStep = ComputeRowStep(ref nextRowStart, left, top, scale, row, 20);
                                pixel = rowStart;
                                hasLongitudeStep = rowStep.Longitude.BaseUnits != 0;
                            }
                            else
                            {
                                pixel.Latitude.BaseUnits = rowStart.Latitude.BaseUnits + rowsSinceStep * rowStep.Latitude.BaseUnits;
                                pixel.Longitude.BaseUnits = rowStart.Longitude.BaseUnits;
                                if (hasLongitudeStep) pixel.Longitude.BaseUnits += rowsSinceStep * rowStep.Longitude.BaseUnits;
                            }
                            rowsSinceStep++;

                            pixel.Latitude.BaseUnits -= ApproxSinglePixelSweepRestriction;
                            pixel.Longitude.BaseUnits += ApproxSinglePixelSweepRestriction;
                            // The block number and its longitude boundary are looked up again only
                            // when the pixel leaves that range, not for each column.
                            blockId = NexradBlock.GetBlockNumber(IsConus, pixel, out blockLongitude);

                            for (int column = 0; column < columns; column++)
                            {
                                int distance = blockLongitude.BaseUnits - pixel.Longitude.BaseUnits;
                                if (distance < 0 || distance > 353894400)
                                    blockId = NexradBlock.GetBlockNumber(IsConus, pixel, out blockLongitude);

                                // On entering a new block, it is looked up in the new data and,
                                // for incremental updates, in the previous data; a block found in
                                // neither counts as empty.
                                if (currentBlockId.BlockNumber != blockId.BlockNumber)
                                {
                                    isFromPrevious = false;
                                    blocks.TryGetValue(blockId.BlockNumber, out matchedBlock);

                                    if (isIncremental)
                                    {
                                        if (matchedBlock == null)
                                        {
                                            _LastProcessedImage.Blocks.TryGetValue(blockId.BlockNumber, out matchedBlock);

                                            if (matchedBlock != null)
                                            {
                                                isFromPrevious = true;
                                                _CountReusedBlocks++;
                                            }
                                        }
                                        else
                                        {
                                            _CountNewBlocks++;
                                        }
                                    }

                                    currentBlockId = blockId;
                                    isBlockEmpty = matchedBlock != null ? matchedBlock.IsEmpty : true;
                                }

                                // Pixels without a block or a bin keep bin 0, and every pixel
                                // joins a run, so the stream covers the bitmap row by row without
                                // gaps, as CreateBitmap expects.
                                byte bin = 0;

                                if (matchedBlock != null && isBlockEmpty == false)
                                {
                                    bin = matchedBlock.GetBin(pixel, IsConus);
                                    if (bin >= 2)
                                    {
                                        _CountPixels++;

                                        if (isIncremental)
                                        {
                                            if (isFromPrevious)
                                                _CountReusedPixels++;
                                            else
                                                _CountNewPixels++;
                                        }

                                        pixels.SetPixel(column, row, binColors[bin]);
                                    }
                                }

                                // Runs continue across row ends.
                                if (bin == runValue)
                                {
                                    runLength++;
                                }
                                else
                                {
                                    // The first call has bin −1 and length 0 and adds no byte.
                                    Image.BinValue.AddBinValues(_BinData, runValue, runLength);
                                    runValue = bin;
                                    runLength = 1;
                                }

                                // Each column moves 32 768 base units east per unit of scale.
                                pixel.Longitude.BaseUnits += 32768 * scale;
                            }
                        }

                        // Flushes the last run.
                        Image.BinValue.AddBinValues(_BinData, runValue, runLength);
                        DebugTimer.EndEvent(StringTable.Lookup(250270));

                        // Corners are recomputed from the pixel grid actually drawn: with right −
                        // left = 1 003 and scale 5 the width is 200, so the east edge comes from
                        // left + 1 000.
                        Coordinate corner = _Projection.ScreenXYToCoord(left + scale * width, top + scale * height);
                        maxCorner.Longitude = corner.Longitude;
                        minCorner.Latitude = corner.Latitude;
                        // Centre of the drawn grid, used by Render to place the bitmap.
                        centerCoord = _Projection.ScreenXYToCoord(left + scale * (columns / 2), top + scale * (rows / 2));
                    }

                    // A frame with the same timestamp is updated in place, as happens with
                    // incremental updates. Otherwise, at the cap, the front frame is taken off,
                    // given the new timestamp and moved to the back; below the cap a new frame is
                    // added. A recycled frame keeps its old bitmap until CacheBitmap runs.
                    void FindImage()
                    {
                        foreach (Image saved in _SavedImages)
                        {
                            if (saved.TimeStampUTC == timeStamp)
                            {
                                image = saved;
                                break;
                            }
                        }

                        if (image == null)
                        {
                            if (_SavedImages.Count >= ImageLimit)
                            {
                                image = _SavedImages.Dequeue();
                                image.TimeStampUTC = timeStamp;
                                _SavedImages.Enqueue(image);
                            }
                            else
                            {
                                image = new Image();
                                image.TimeStampUTC = timeStamp;
                                _SavedImages.Enqueue(image);
                            }
                        }
                    }

                    // Returns the frame's old pixel memory to the pool, then installs the new
                    // bitmap, corners and centre, and raises the shared newest timestamp.
                    void CacheBitmap()
                    {
                        if (image.Bitmap.pBits != IntPtr.Zero)
                        {
                            lock (_AllocationPile)
                            _AllocationPile.Add(new BitmapPoolEntry
                            {
                                allocation = image.Bitmap.pBits,
                                allocationSize = image.Bitmap.ActualAllocationSize
                            });
                        }

                        image.Bitmap = bitmap;
                        image.MinCoord = minCorner;
                        image.MaxCoord = maxCorner;
                        image.CenterCoord = centerCoord;

                        if (image.TimeStampUTC.Ticks > MostRecentTimeStamp.Ticks)
                            MostRecentTimeStamp = image.TimeStampUTC;
                    }
                }
                finally
                {
                    _LastProcessedImage = img;
                }

                // Statistics are reported only when blocks were reused; the counts accumulate
                // across calls.
                if (_CountReusedBlocks > 0)
                {
                    DebugTimer.SetEventResult(StringTable.Lookup(251586), _CountReusedBlocks);
                    DebugTimer.SetEventResult(StringTable.Lookup(251596), _CountNewBlocks);
                    DebugTimer.SetEventResult(StringTable.Lookup(251609), _CountReusedPixels);
                    DebugTimer.SetEventResult(StringTable.Lookup(250147), _CountNewPixels);
                }
            }

			/// <summary>
            /// Moves <paramref name="anchor"/> forward by <paramref name="rowCount"/> rows and returns the
            /// per-row coordinate step between the old and the new anchor.
			/// </summary>
			private Coordinate ComputeRowStep(ref Coordinate anchor, int x, int y, int scale, int row, int rowCount)
			{
				// Example: an anchor latitude of 1 000 moving to 600 over 20 rows gives −20 per
				// row. Integer division drops the remainder, so an interpolated row can be off by
				// less than one base unit for each row since the anchor.
				Coordinate   start = anchor;
                int   nextRow = row + rowCount;

				anchor = _Projection.ScreenXYToCoord(x, y + nextRow * scale);

				return Coordinate.FromBaseUnits((anchor.Latitude.BaseUnits - start.Latitude.BaseUnits) / rowCount,
                                                (anchor.Longitude.BaseUnits - start.Longitude.BaseUnits) / rowCount);
            }

            /// <summary>
            /// Returns a copy of the bitmap in newly allocated memory.
            /// </summary>
			private Bitmaps.Bitbank CloneBitmap(Bitmaps.Bitbank bmp)
			{
				// Copies Height × Pitch bytes, row padding included, into memory that does not
				// come from the pool.
				Bitmaps.Bitbank NewZ;

				NewZ = new Bitmaps.Bitbank();

                NewZ.Height = bmp.Height;
                NewZ.Width = bmp.Width;
                NewZ.BitsPerPixel = bmp.BitsPerPixel;
                NewZ.Pitch = bmp.Pitch;
                uint BMP_SIZE = (uint)(bmp.Height * bmp.Pitch);
                NewZ.pBits = Platform.MemoryManager.VirtualAllocAndLockWrap((int)BMP_SIZE, "NexradLayer: ImageManager.CloneZState");
                Platform.Instance.MemoryCopy(NewZ.pBits, bmp.pBits, BMP_SIZE);

                return NewZ;
			}

            /// <summary>
            /// Called by the device; it only enqueues under _ImageQueueLock and leaves processing
            /// to the download thread.
            /// </summary>
            private void HandleDeviceOnConusBlocksUpdated(NexradImageData data)
            {
                lock (_ImageQueueLock) _Images.Enqueue(data);
            }

            /// <summary>
            /// Same as the CONUS handler, for regional data.
            /// </summary>
            private void HandleDeviceOnNexradBlocksUpdated(NexradImageData data)
            {
                lock (_ImageQueueLock) _Images.Enqueue(data);
            }

            #endregion

            /// <summary>
            /// A freed pixel buffer and the size actually allocated for it, which AllocateBitmap
            /// matches against requests.
            /// </summary>
            internal class BitmapPoolEntry
            {
                public IntPtr    allocation;
                public int       allocationSize;

                public override string ToString()
                {
                    return "Size: " + allocationSize + ".";
                }
            }
        }

	    /// <summary>
	    /// Raw 32-bit pixel access to a locked BitmapData or a Bitbank, with the row stride held in
	    /// pixels.
	    /// </summary>
	    public class BitmapOps
	    {
	        private readonly BitmapData _bitmapData;

	        public static unsafe BitmapOps For(BitmapData bitmapData)
	        {
	            CheckFormat(bitmapData.PixelFormat);
	            
	            return new BitmapOps((int*)bitmapData.Scan0.ToPointer(), bitmapData.Stride);
	        }

	        public static unsafe BitmapOps For(Bitmaps.Bitbank bitmap)
	        {
	            CheckFormat(bitmap.BitsPerPixel);

	            // For a Bitbank the pitch serves as the stride; a bits-per-pixel value other than
	            // the platform's throws an ArgumentException.
	            return new BitmapOps((int*)bitmap.pBits.ToPointer(), bitmap.Pitch);
	        }

	        private static void CheckFormat(PixelFormat pixelFormat)
	        {
	            if (pixelFormat != Bitmaps.PixelFormat)
	            {
	                throw new ArgumentException("Bitmap must be 32bpp color with alpha.");
	            }
	        }

	        private static void CheckFormat(int bitsPerPixel)
	        {
	            if (bitsPerPixel != Bitmaps.PixelFormatBitSize)
	            {
	                throw new ArgumentException("Bitmap must be " + Bitmaps.PixelFormatBitSize + " bpp color.");
	            }
	        }

	        public readonly unsafe int* _scan0;

	        public readonly int _pixelStride;

	        private unsafe BitmapOps(int* scan0, int stride)
	        {
	            _scan0 = scan0;
	            // Converts the stride from bytes to pixels; a 1 600-byte stride at 4 bytes per
	            // pixel gives 400.
	            _pixelStride = stride / Bitmaps.PixelFormatByteSize;
	        }

	        /// <summary>
	        /// Writes one pixel at row y, column x; callers must keep both inside the bitmap
	        /// because the index is not checked.
	        /// </summary>
	        public unsafe void SetPixel(int x, int y, int color)
	        {
	            _scan0[y * _pixelStride + x] = color;
	        }
	    }
	}
}
