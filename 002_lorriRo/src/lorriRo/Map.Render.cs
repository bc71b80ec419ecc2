namespace lorriRo
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    public partial class Map
    {
        /// <summary>
        /// One render of the map for a request (the render thread's call, and the sketch
        /// previews'): the view is taken from the request (centre, scale, rotation, palette), the
        /// map is re-centred ahead of the aircraft when asked, the projections are worked out, and
        /// the raster layer then each enabled vector layer draw into this map's base image; the
        /// labels go on last and the layers are combined into the result image. A request to abort
        /// (AbortRendering) stops between layers and gives an Aborted result without an image.
        /// </summary>
        public RenderResults Render(RenderRequest request)
        {
            RenderResults results = new RenderResults();
            results.Request = request;
            Application.Stopwatch stopWatch = new Application.Stopwatch();
            stopWatch.Start();
            this.Rendering = true;
            this.AbortRendering = false;
            this.RequeryPending = false;
            this.slowestLayerResult = null;
            try
            {
                // Callbacks queued by ExecuteOnNextRender run once, before anything is drawn.
                Action<RenderRequest> renderAction = null;
                Lock.Execute(this, "RenderActionLock", () => { renderAction = this.m_RenderAction; this.m_RenderAction = null; });
                if (renderAction != null)
                {
                    renderAction(request);
                }

                this.ApplyRequest(request);
                Action<Map> beforeRender = BeforeMapRender;
                if (beforeRender != null)
                {
                    beforeRender(this);
                }

                this.ClearImages();
                Coordinate requestedCenter = this.MapInfo.CenterLocation;

                if (request.RasterLayer != null && request.RasterLayer.Enabled)
                {
                    this.AddLayerResult(results.LayerResults, this.RenderLayer(request.RasterLayer, stopWatch));
                }
                if (request.VectorLayers != null)
                {
                    foreach (VectorLayer layer in request.VectorLayers)
                    {
                        if (this.AbortRendering)
                        {
                            results.Aborted = true;
                            break;
                        }
                        if (layer == null || layer == request.RasterLayer)
                        {
                            continue;
                        }
                        if (layer.Enabled)
                        {
                            layer.isRendering = true;
                            this.AddLayerResult(results.LayerResults, this.RenderLayer(layer, stopWatch));
                            layer.isRendering = false;
                            layer.hasPendingChanges = false;
                        }
                        else
                        {
                            layer.DontRender(this);
                        }
                    }
                }

                // Drawing that layers put off to the end of the render (sketch strokes), once.
                Action deferred = this.DeferredDrawAction;
                this.DeferredDrawAction = null;
                if (deferred != null && !results.Aborted)
                {
                    deferred();
                }

                if (this.AbortRendering)
                {
                    results.Aborted = true;
                }
                if (results.Aborted)
                {
                    this.labels = new List<Label>();
                    return results;
                }

                Lock.Execute(this.ImageManager.Lock, "RenderLayer", () =>
                {
                    this.DrawLabels();
                    this.ImageManager.SetDirty("Render");
                    results.Image = this.ImageManager.Combine();
                });

                results.CenterLocation = this.MapInfo.CenterLocation;
                // A layer that moved the centre, or the re-centring ahead of the aircraft, makes
                // the map take over the rendered centre.
                results.ForcedLocationChange = this.RequeryPending || (this.MapInfo.CenterLocation != requestedCenter);
                results.TrueNorthOffset = this.MapInfo.TrueNorthOffset;
                results.Projection = this.Projection.Clone(false);
                this.RenderCount++;
                Action<Map> rendered = MapRendered;
                if (rendered != null)
                {
                    rendered(this);
                }
                return results;
            }
            finally
            {
                results.TotalMilliseconds = stopWatch.GetMills();
                this.Rendering = false;
            }
        }

        /// <summary>
        /// Takes the view of the request into MapInfo and works out both projections: the one
        /// without rotation (the re-centring offsets are measured on it) and the drawing one.
        /// </summary>
        private void ApplyRequest(RenderRequest request)
        {
            RenderInfo info = this.MapInfo;
            if (request.Palette != null)
            {
                info.Palette = request.Palette;
            }
            info.CenterLocation = request.CenterLocation.IsValid ? request.CenterLocation : info.CenterLocation;
            info.CenterOnGpsLocation = request.CenterOnGpsLocation;
            info.GpsLocation = request.GpsLocation;
            info.GpsSpeedKnots = request.GpsSpeed;
            info.Altitude = request.GpsAltitude;
            info.GpsCourse = request.GpsCourse.IsNull ? Angle.Zero : request.GpsCourse;
            info.Rotation = request.Rotation.IsNull ? Angle.Zero : request.Rotation;
            info.Scale = request.Scale;
            info.ScaleEquiv = request.ScaleEquiv;
            info.ZoomLevel = request.ZoomLevel;
            info.ZoomLevelEquiv = request.ZoomLevelEquiv;
            // Layers draw the cheap way while the map is dragged or animated.
            this.isPanningMap = request.QuickDrawMode;

            Size size = this.ImageManager.Size;
            int scale = request.Scale;
            if (!request.AutoZoomToRect.IsNull && this.ZeroProjection is MapProjection.Mercator2)
            {
                // The view is fitted to the rectangle: its centre, and the scale that holds it
                // with the margin factor (FindScale answers in the projection's own scale units,
                // which are 3.3 times the map scale).
                info.CenterLocation = request.AutoZoomToRect.GetCenter();
                this.ZeroProjection.PreCompute(info.ZoomLevel, info.CenterLocation, size.Width, size.Height, info.PixelsPerMeter, scale, Angle.Zero);
                scale = (int)Math.Round(((MapProjection.Mercator2)this.ZeroProjection).FindScale(request.AutoZoomToRect, request.AutoZoomToRectMarginFactor) / 3.3);
                info.Scale = scale;
            }

            this.ZeroProjection.PreCompute(info.ZoomLevel, info.CenterLocation, size.Width, size.Height, info.PixelsPerMeter, scale, Angle.Zero);
            if (request.CenterOnGpsLocation)
            {
                this.AutoCenterOnLocation(request.GpsLocation, request.GpsSpeed, info.GpsCourse, request.Orientation == OrientationMode.TrackUp);
                this.ZeroProjection.PreCompute(info.ZoomLevel, info.CenterLocation, size.Width, size.Height, info.PixelsPerMeter, scale, Angle.Zero);
            }
            this.Projection.PreCompute(info.ZoomLevel, info.CenterLocation, size.Width, size.Height, info.PixelsPerMeter, scale, info.Rotation);
            info.TrueNorthRotation = this.Projection.Rotation;
            this.UpdateMapInfoDimensions();
            this.FindTrueNorth();
        }

        /// <summary>
        /// The base image starts as plain land colour and the transparent overlay as fully
        /// transparent, unless the request's map keeps the last image (DoClearBeforeRender off).
        /// </summary>
        private void ClearImages()
        {
            if (!this.MapInfo.DoClearBeforeRender)
            {
                return;
            }
            Color background = this.MapInfo.Palette != null ? (Color)this.MapInfo.Palette.LandColor : this.ImageManager.BackgroundColor;
            this.ImageManager.BaseImageG.Clear(background);
            if (this.mapGraphics != null)
            {
                this.mapGraphics.Clear(this.transOverlayBitmap.TransparentColor);
            }
        }
    }
}
