/*
 * Handles map zoom: it turns a requested scale into a zoom level, shows a quick stretched or
 * rotated copy of the last rendered map with a zoom-level label, and then schedules a full
 * re-render. SetScale clamps the scale and picks the level, and ApplyScaleAndRender updates the
 * projection and ImageManager's zoom state. ReBlitLastMapResultToScreen fills the merged image
 * from the base image. The static earliestTimeForNextRender is shared by every path here, so a
 * full render waits until the preview has been on screen. RenderMap and
 * UpdateApproximateScreenWidth run the render pass and the per-pass bookkeeping.
 */
using lorriRo.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System;
using System.IO;
using static lorriRo.Platform;

namespace lorriRo
{

    public partial class AviationMap
    {
        public static bool InstConfigMode = false;
        public static bool UseHiRezforEFIS = true;

        /// <summary>
        /// Bounds the scale by the first zoom level's scale and the scale of the highest level
        /// allowed for the current map mode, writing the result back through the ref parameter and
        /// also returning it.
        /// </summary>
        private int ClampToZoomRange(ref int scale)
        {
            int maxZoomlevelForModeType = AppState.StateStore.FindMaxZoomLevel(Instance.MapModeType);
            int maxLevelScale = ScalesPerZoomLevel[maxZoomlevelForModeType];
            int firstLevelScale = ScalesPerZoomLevel[0];
            scale = MathUtil.Clamp(scale, firstLevelScale, maxLevelScale);
            return scale;
        }

        /// <summary>
        /// The clamp only changes this method's copy of the scale. The loop returns the first level
        /// whose table scale is at least the given scale; for a table of 1000, 2000, 4000, a scale
        /// of 1500 gives level 1.
        /// </summary>
        public int DetermineZoomLevelForScale(int scale)
        {
            ClampToZoomRange(ref scale);
            int levelCount = AviationMap.ScalesPerZoomLevel.Length;
            for (int level = 0; level < levelCount; level++)
            {
                if (scale <= AviationMap.ScalesPerZoomLevel[level])
                {
                    return level;
                }
            }
            return AviationMap.ScalesPerZoomLevel.Length - 1;
        }

        /// <summary>
        /// Zooms about the centre of the screen.
        /// </summary>
        public void SetScale(int newScale)
        {
             SetScale(newScale, new System.Drawing.Point(Constants.Width / 2, Constants.Height / 2));

        }

        /// <summary>
        /// Sketch mode may change both the level and the scale before anything is applied. An
        /// unchanged scale is still re-applied, with a 70 ms combine delay instead of 350 ms.
        /// During a pinch the new level is parked in deferredZoom and currentZoomLevel is not
        /// touched.
        /// </summary>
        public void SetScale(int newScale, System.Drawing.Point centerPoint)
        {
            newScale = MathUtil.Clamp(newScale, MinimumScale, MaximumScale);
            int curScale = DetermineZoomLevelForScale(newScale);

            if (IsSketchMode)
            {
                SketchModeManager.Instance.OnZoomLevelChanging(ref curScale, ref newScale);
            }

            if (currentScale == newScale)
            {
                ApplyScaleAndRender(newScale, centerPoint, 70, curScale);
                return;
            }

            if (currentZoomLevel != curScale)
            {
                if (!IsPinchInProgress)
                {
                    currentZoomLevel = curScale;
                }
                else
                {
                    deferredZoom = curScale;
                }
            }

            int timeOutMs = 350;
            ApplyScaleAndRender(newScale, centerPoint, timeOutMs, curScale);
            CenterLocation = ClampToBounds(CenterLocation);
        }

        public int Scale => currentScale;

        /// <summary>
        /// The scale is capped at the projection maximum only when that maximum exceeds 10,000,000.
        /// The airport close-up is dropped above level 12, and also at level 12 when the airport
        /// lies outside the map's extended bounds. This check runs even when ImageManager is null.
        /// </summary>
        private void ApplyScaleAndRender(double scale, System.Drawing.Point zoomPoint, int timeOutMs, int zoomLevelID)
        {
            if (scale > Projection.MaxMapScale && Projection.MaxMapScale > 10000000.0)
            {
                scale = Projection.MaxMapScale;
            }

            if (scale < MinimumScale || scale > MaximumScale)
            {
                Log.Warn(StringTable.Lookup(41158), new object[] { currentScale, scale });
                scale = MathUtil.Clamp(scale, (double)MinimumScale, (double)MaximumScale);
            }

            if (IsZoomedAirportView)
            {
                if (zoomLevelID > 12 || (zoomLevelID == 12 && !CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord(ZoomedAirportInView.Value.Location)))
                {
                    ZoomedAirportInView = null;
                }
            }
            if (ImageManager == null)
            {
                return;
            }
            // A zero current scale is treated as already equal to the new one, so the first call
            // gives a zoom ratio of exactly 1.
            if (currentScale == 0)
            {
                currentScale = (int)scale;
            }

            DebugTimer.StartEvent(StringTable.Lookup(41790));
            // The ratio is old over new: going from 4000 to 2000 gives 2, which doubles
            // BaseImageZoom below unless DisableNextFastZoom consumes this one call.
            double zoomRatio = currentScale / scale;
            bool scaleChanged = zoomRatio != 1.0;
            currentScale = (int)scale;
            Projection.PreCompute(currentScale);
            if (IsSketchModeDrawing && !IsPinchInProgress)
            {
                Platform.Instance.ExecuteOnNextTick(new Action(ApplySketchModeChange));
            }
            if (DisableNextFastZoom)
            {
                DisableNextFastZoom = false;
            }
            else
            {
                ImageManager.BaseImageZoom = ImageManager.BaseImageZoom * zoomRatio;
            }

            MapOverlayManager.CenterTargetTracker tracker = AppState.MapEventRouter.Tracker;
            // The hover point replaces the zoom point only when the scale really changed, the
            // tracker has not expired and no pinch is running.
            bool useFocalPoint = scaleChanged && tracker.HoverPoint.HasValue &&
                                 Time.ApplicationTime < tracker.ExpiryTime && !IsPinchInProgress;
            if (useFocalPoint)
            {
                zoomPoint = tracker.HoverPoint.Value;
            }

            // A centre modifier overrides the hover point, writing its own focal point back into
            // the tracker, and the tracker is then read again.
            if (scaleChanged && CenterModifier != null && !IsPinchInProgress)
            {
                useFocalPoint = true;
                Coordinate focalPointCoord;
                AppState.MapEventRouter.Tracker.HoverPoint = CenterModifier.GetScreenFocalPoint(out focalPointCoord);
                tracker.SetPosition(focalPointCoord, StringTable.Lookup(41736));
                tracker = AppState.MapEventRouter.Tracker;
                zoomPoint = tracker.HoverPoint.Value;
            }
            ImageManager.BaseImageZoomCenterPoint = zoomPoint;

            // A ratio within 0.2% of 1 skips the preview, unless the 70 ms window set by the last
            // preview has passed.
            bool skipRedraw = !(zoomRatio > 1.002) && !(zoomRatio < 0.998) &&
                              !(Time.ApplicationTime > centerChangeTime);
            if (!skipRedraw)
            {
                centerChangeTime = Time.ApplicationTime + Time.FromMilliseconds(70);
                if (IsPinchInProgress && (TrackingAirplane || IsAirplaneTrackingLocked))
                {
                    IsAirplaneTrackingLocked = false;
                    TrackingAirplane = false;
                }

                double baseImageZoom = ImageManager.BaseImageZoom;
                bool zoomingIn = baseImageZoom >= 1.0;
                Rectangle sourceRectangle;
                Rectangle destRectangle;
                // When zooming in about a focal point, a part of the old image around that point
                // is stretched to fill the screen: at zoom 2 on an 800-pixel-wide screen, a
                // 400-pixel-wide source is taken. Otherwise the whole old image is scaled into a
                // rectangle centred on the zoom point, for example 400 pixels wide at zoom 0.5.
                if (useFocalPoint & zoomingIn)
                {
                    int w = (int)(Width / baseImageZoom);
                    int h = (int)(Height / baseImageZoom);
                    sourceRectangle = new System.Drawing.Rectangle(zoomPoint.X - w / 2, zoomPoint.Y - h / 2,
                        w, h);
                    destRectangle = new System.Drawing.Rectangle(0, 0, Width, Height);
                }
                else
                {
                    int w = (int)(Width * baseImageZoom);
                    int h = (int)(Height * baseImageZoom);
                    sourceRectangle = new System.Drawing.Rectangle(0, 0, Width, Height);
                    destRectangle = new System.Drawing.Rectangle(zoomPoint.X - w / 2,
                        zoomPoint.Y - h / 2, w, h);
                }

                // No preview is drawn while the EFIS view is active with no mouse press and no
                // pinch, or when ImageManager asks to skip the prerender.
                bool efisIdle = EFIS.Instance.IsActive && !EFIS.Instance.IsMouseDown && !IsPinchInProgress;
                if (!ImageManager.DoNotPrerenderNextChangeScale && !efisIdle)
                {
                    ReBlitLastMapResultToScreen(sourceRectangle, destRectangle, baseImageZoom, true,
                        !zoomingIn || IsPinchInProgress, scaleChanged);

                    // The zoom level is shown counting from 1. The 9999 wrap width keeps the label
                    // on one line.
                    int zoomLevelNumber = zoomLevelID + 1;
                    string text = StringTable.Lookup(41754) + zoomLevelNumber.ToString();
                    BitmapFont font = FontScaling.Font18Bold;
                    Size size = font.MeasureWrapped(text, 9999);
                    System.Drawing.Point location = new System.Drawing.Point((Constants.Width - size.Width) / 2, 5);
                    Rectangle boxRect = new System.Drawing.Rectangle(location.X - 5, location.Y - 2, size.Width + 10,
                        size.Height + 4);
                    Rectangle textRect = new System.Drawing.Rectangle(location.X, location.Y, size.Width + 5,
                        size.Height);

                    ThemeBrush backBrush = AppState.IsNightMode ? ColorPalette.GrayDarker : ColorPalette.GrayLight;
                    iColor foreColor = (iColor)(AppState.IsNightMode ? iColors.Gray_Light : iColors.Black);
                    ThemedPen framePen = AppState.IsNightMode ? MapStyleCatalog.LighterGrayPen : MapStyleCatalog.BlackPen1;
                    Graphics graphics = Graphics.FromImage(ImageManager.MergedImage);
                    // The Graphics object is disposed in the finally block even if drawing or the
                    // frame-buffer copy throws.
                    try
                    {
                        ImageManager.DrawCrossHairs(graphics, false);
                        graphics.FillRectangle((SolidBrush)backBrush, boxRect);
                        graphics.DrawRectangle((Pen)framePen, boxRect);
                        if (EFIS.Instance.IsContextShowing && RenderGisMapCount > 0)
                        {
                            if (ScreenPixels == null)
                            {
                                ScreenPixels = ImageManager._MergedData;
                            }
                            EFIS.Instance.BlitFrameBuffer(ImageManager.MergedImage, ScreenPixels);
                        }
                    }
                    finally
                    {
                        if (graphics != null)
                        {
                            graphics.Dispose();
                        }
                    }
                    // The full combine waits timeOutMs, 350 ms after a scale change or 70 ms after
                    // a repeat, so the preview stays visible.
                    ImageManager.EarliestTimeToCombine = Time.ApplicationTime + Time.FromMilliseconds(timeOutMs);
                    ImageManager.RaiseFinalDraw();
                    BitmapFont.FontRenderer.DrawTextInRectangle(text, font, ImageManager.MergedImage, (Color)foreColor,
                        textRect, 1f);
                    MeasureTool.Instance.EarliestDrawTime = Time.ApplicationTime + Time.FromMilliseconds(timeOutMs);
                    Presentation.RefreshPresentation(StringTable.Lookup(41825));
                }
            }

            // These steps run even when the preview was skipped: the next render is pushed 300 ms
            // out, any render in progress is aborted, and the map is marked changed.
            SetEarliestTimeForNextRender(StringTable.Lookup(41830), 300);
            AbortInProgressRender(StringTable.Lookup(41855));
            SetMapChanged(StringTable.Lookup(41790));
            DebugTimer.EndEvent(StringTable.Lookup(41790));
        }

        /// <summary>
        /// Copies the base image at 1:1 over the whole screen. Because isZooming is true, the
        /// merged image is not cleared first.
        /// </summary>
        public Bitmap ReBlitLastMapResultToScreen()
        {
            Rectangle fullScreen =  new Rectangle(0, 0, Width, Height);
            return ReBlitLastMapResultToScreen(fullScreen, fullScreen, 1.0, true, false, true);
        }

        /// <summary>
        /// A render in progress is aborted first, and the next full render is set to 1200 ms from
        /// now, replacing any earlier deadline. If ImageManager asks to skip the prerender, the
        /// merged image is returned untouched.
        /// </summary>
        public Bitmap ReBlitLastMapResultToScreen(Rectangle srcRect, Rectangle destRect, double zoomFactor,
            bool doIt, bool clearImage, bool isZooming)
        {
            AbortInProgressRender(StringTable.Lookup(41805));
            SetEarliestTimeForNextRender(StringTable.Lookup(41897), 1200);
            Bitmap baseImage = ImageManager.BaseImage;
            Bitmap mergedImage = ImageManager.MergedImage;
            if (ImageManager.DoNotPrerenderNextChangeScale)
            {
                return mergedImage;
            }

            BitmapData mergedData = null;
            BitmapData baseData = null;
            // Both bitmaps are unlocked in the finally block, including when only one lock
            // succeeded or a blit throws.
            try
            {
                mergedData = mergedImage.LockBits(new Rectangle(0, 0, mergedImage.Width, mergedImage.Height),
                    ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
                IntPtr mergedScan0 = mergedData.Scan0;
                baseData = baseImage.LockBits(new Rectangle(0, 0, baseImage.Width, baseImage.Height),
                    ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                IntPtr baseScan0 = baseData.Scan0;

                // The background is cleared only when asked to or when not zooming, because a
                // zoom-out blit leaves the screen edges uncovered.
                if (clearImage || !isZooming)
                {
                    ImageUtility.ClearImage(mergedScan0, mergedImage.Size,
                        ImageManager.BackgroundColor);
                }
                if (doIt)
                {
                    double rotation = 0.0;
                    if (EFIS.Instance.IsActive)
                    {
                        rotation = EFIS.RotationSinceLastMapRender;
                    }

                    // A straight scaled blit is used for zooms and when there is no EFIS rotation;
                    // otherwise the base image is rotated about a pivot.
                    if (isZooming || rotation == 0.0)
                    {
                        ImageUtility.FastBlitZoom(baseScan0, baseImage.Size, baseImage.Width * Bitmaps.PixelFormatByteSize, srcRect, mergedScan0, mergedImage.Size, mergedImage.Width * Bitmaps.PixelFormatByteSize, destRect.Location, zoomFactor);
                    }
                    else
                    {
                        // The pivot is the modified screen centre while tracking the airplane and
                        // the focal point otherwise. Ownship tracking overrides both with the
                        // projected current location.
                        System.Drawing.Point point;
                        if (TrackingAirplane)
                        {
                            point = GetModifiedScreenCenter();
                        }
                        else
                        {
                            point = GetScreenFocalPoint(out var _);
                        }
                        
                        if (EFIS.Instance.IsTrackingOwnship)
                        {
                            Coordinate currentLocation = AppState.StateStore.CurrentLocation;
                            CurrentMap.Projection.CoordToScreenXY(currentLocation, out int x, out int y);
                            point = new System.Drawing.Point(x, y);
                        }

                        ImageUtility.RotateFromToIntAccHelper16BitAreaMappedZoom(baseScan0, baseData.Width,
                            baseData.Height, point.X, point.Y, 0, srcRect.Width, 0, srcRect.Height,
                            srcRect.Width * Bitmaps.PixelFormatByteSize, mergedScan0, mergedImage.Width,
                            mergedImage.Height, point.X, point.Y, mergedImage.Width * Bitmaps.PixelFormatByteSize,
                            rotation, 1.0, !EFIS.Instance.IsMouseDown);
                        // The applied rotation and pivot are stored on ImageManager.
                        ImageManager.BaseImageRotate = Angle.FromRadians(EFIS.RotationSinceLastMapRender);
                        ImageManager.BaseImageRotateCenter = point;
                    }
                }
            }
            finally
            {
                if (mergedData != null)
                {
                    mergedImage.UnlockBits(mergedData);
                }
                if (baseData != null)
                {
                    baseImage.UnlockBits(baseData);
                }
            }
            return mergedImage;
        }

        public static Time EarliestTimeForNextRender => earliestTimeForNextRender;

        public static void ClearEarliestTimeForNextRender(string reason)
        {
            earliestTimeForNextRender = Time.Zero;
        }

        public static void SetEarliestTimeForNextRender(string reason, int delayMsec)
        {
            SetEarliestTimeForNextRender(reason, delayMsec, true);
        }

        /// <summary>
        /// While the zoom/pan animator runs, the deadline is cleared so rendering is not held back.
        /// With canShorten the new time always replaces the old one: a 300 ms call after a 1200 ms
        /// one moves the render earlier. Without it, only a later time is kept.
        /// </summary>
        public static void SetEarliestTimeForNextRender(string reason, int delayMsec, bool canShorten)
        {
            Time time = Time.ApplicationTime + Time.FromMilliseconds(delayMsec);
            if (Instance != null && Instance.ZPAnimator.IsAnimating)
            {
                earliestTimeForNextRender = Time.Zero;
                return;
            }

            if (canShorten || time.Milliseconds > earliestTimeForNextRender.Milliseconds)
            {
                earliestTimeForNextRender = time;
            }
        }

        /// <summary>
        /// Results are cached per mode, including false. Non-IFR modes are always valid. IFR modes
        /// need data access and at least one file matching the looked-up pattern in the low or high
        /// enroute folder.
        /// </summary>
        public bool IsValidMode(ModeType mt)
        {
            bool isEnabled = false;
            if (modeEnabledFlags.TryGetValue(mt, out isEnabled))
            {
                return isEnabled;
            }
            if (!IsIfrModeType(mt))
            {
                isEnabled = true;
            }
            else if (SubscriptionManager.Instance.HasDataAccess)
            {
                string url = mt == ModeType.LowIFR ? Constants.LowEnrouteDir : Constants.HighEnrouteDir;
                if (Directory.Exists(url))
                {
                    string[] files = Directory.GetFiles(url, StringTable.Lookup(41861));
                    isEnabled = files != null && files.Length != 0;
                }
            }

            modeEnabledFlags.Add(mt, isEnabled);
            return isEnabled;
        }

        private void ResetZoomLevel()
        {
            ShowZoomLevel(1.0);
        }

        /// <summary>
        /// Overlays are refreshed only while MouseIsDown is true.
        /// </summary>
        private void UpdateWhenMouseReleased()
        {
            if (MouseIsDown)
            {
                AppState.MapEventRouter.UpdateMapOverlays();
            }
        }

        private void RenderMap()
        {
            // Reordering happens only when there are more than seven controls, and the dirty flag
            // is cleared only then. The loop runs backwards from the second-to-last control, so
            // removing a null entry does not shift controls that have not been visited yet.
            if (IsMapControlOrderDirty)
            {
                int count = MapControls.Count;
                if (count > 7)
                {
                    for (int index = MapControls.Count - 2; index >= 0; index--)
                    {
                        MapControl mapControl = MapControls[index];
                        if (mapControl == null)
                        {
                            Log.Warn(StringTable.Lookup(41867), new object[]
                            {
                                index,
                                MapControls.Count
                            });
                            MapControls.RemoveAt(index);
                            continue;
                        }
                        if (mapControl.IsFrontMost)
                        {
                            mapControl.BringToFront();
                        }
                    }
                    IsMapControlOrderDirty = false;
                }
            }

            Action action = this.PreRenderCallback;
            if (action != null)
            {
                action.Invoke();
            }

            // While a route is being dragged, the edited waypoint alone is drawn when the route
            // overlay is hidden, and the full overlays are drawn when it is shown.
            RouteOverlayRenderer = (ShowRouteOverlay ? new Action<Graphics>(RenderMapControls) : null);

            if (IsRouteDragging)
            {
                if (RouteOverlayRenderer == null)
                    RouteOverlayRenderer = MapLayers.RouteLayer.Instance.RenderEditedWaypoint;
                else
                    RouteOverlayRenderer = RenderOverlays;
            }

            ImageManager.SetDirty(StringTable.Lookup(41976));
            string text = StringTable.Lookup(41924);
            DebugTimer.StartEvent(text);
            // The quick drag drawing is used only during a quick-draw mouse press that is not on a
            // route or on the EFIS.
            bool drawDrag = QuickDrawMode && !IsMouseDownOverRoute && IsMouseDown && !IsMouseDownOnEFIS;
            Bitmap combinedImage = ImageManager.Combine(drawDrag, RouteOverlayRenderer);
            DebugTimer.EndEvent(text);
            Action postRenderCallback = this.PostRenderCallback;
            if (postRenderCallback != null)
            {
                postRenderCallback.Invoke();
            }

            // The post-render callback has already run by this point. An aborted render or a
            // failed combine skips both the screen refresh and the finish callback.
            if (this._abortInProgressRender || combinedImage == null)
            {
                return;
            }
            Presentation.RefreshScreen(StringTable.Lookup(41936));

            Action finishRenderCallback = this.FinishRenderCallback;
            if (finishRenderCallback != null)
            {
                finishRenderCallback.Invoke();
            }
        }

        private void UpdateApproximateScreenWidth()
        {
            // The count is read before the loop, so actions queued while these run wait for the
            // next call. RemoveRange drops only the actions that were invoked.
            int actionCount = this.deferredActions.Count;
            if (actionCount > 0)
            {
                for (int index = 0; index < actionCount; index++)
                {
                    this.deferredActions[index].Invoke();
                }
                this.deferredActions.RemoveRange(0, actionCount);
            }

            Size size = Presentation.Size;
            int screenWidth = size.Width;
            // The width is capped at 2048 pixels. At 10 ft per pixel, a 1024-pixel screen gives an
            // approximate width of 10,240 ft.
            if (screenWidth > 2048)
            {
                screenWidth = 2048;
            }

            Distance distance = CurrentApproxDistancePerPixelX();
            this.ApproximateScreenWidthDistance = Distance.FromFeet(distance.Feet * screenWidth);
            this.ProcessChartQueue();
        }
    }
}
