using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Runs the 3-D renderer on its own thread with its own GL context (the RenderSurface layer)
    /// for the attached view (EFIS mode or the 3-D instrument), reads each finished frame back and
    /// hands it to the 2-D map, which blits it into the view's bounds (EFIS.BlitFrameBuffer).
    /// </summary>
    public class EfisRenderHost
    {
        private static EfisRenderHost _Instance;

        /// <summary>
        /// The host, made on first use.
        /// </summary>
        public static EfisRenderHost Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new EfisRenderHost();
                return _Instance;
            }
        }

        /// <summary>
        /// The host if one was made; null before that.
        /// </summary>
        public static EfisRenderHost Instance2
        {
            get { return _Instance; }
        }

        public static Thread renderThread;
        public static ThreadPriority renderThreadPriority = ThreadPriority.Normal;
        public static volatile bool isRendering;

        /// <summary>
        /// Work queued by the UI for the GL side (resizes, rebuilds); the render thread runs and
        /// empties it before each frame, on the thread that owns the context.
        /// </summary>
        public static Action MainThreadActions;

        private static readonly List<Action> s_RenderThreadActions = new List<Action>();

        /// <summary>
        /// Runs action on the render thread: at once when called there or when no render thread
        /// runs, otherwise queued and waited for up to timeoutMs (then left queued).
        /// </summary>
        public static void InvokeOrDefer(string reason, int timeoutMs, Action action)
        {
            var thread = renderThread;
            if (thread == null || !thread.IsAlive || Thread.CurrentThread == thread)
            {
                action();
                return;
            }

            var done = new ManualResetEvent(false);
            lock (s_RenderThreadActions)
            {
                s_RenderThreadActions.Add(() =>
                {
                    try { action(); }
                    finally { done.Set(); }
                });
            }
            if (!done.WaitOne(timeoutMs))
                Log.Warn("EfisRenderHost: {0} still waits for the render thread after {1} ms", reason, timeoutMs);
        }

        public Renderer3D Renderer { get; private set; }

        public IView3D View { get; private set; }

        internal RenderSurface layer;

        public bool frameCaptured;
        public bool forceRender;
        public Time nextRenderTime;

        private volatile bool _StopRequested;
        private bool _ContextFailed;
        private bool _IsFirstFrame = true;
        private bool _RebuildRequested;

        private readonly object _FrameLock = new object();
        private byte[] _Frame;
        private Size _FrameSize;

        private EfisRenderHost()
        {
            AppState.Efis.SetContextDelegates(() => View != null && View.IsActive && frameCaptured, BlitFrameBuffer, () => isRendering);
        }

        public Rectangle Viewport
        {
            get
            {
                var view = View;
                if (view == null)
                    return new Rectangle(0, 0, Constants.Width, Constants.Height);
                return view.ViewportBounds;
            }
        }

        public bool IsRunning
        {
            get { return renderThread != null && renderThread.IsAlive && !_StopRequested; }
        }

        /// <summary>
        /// True when no GL context could be made, or the renderer turned itself off (no terrain or
        /// hydro data).
        /// </summary>
        public bool IsRendererDisabled
        {
            get { return _ContextFailed || (Renderer != null && Renderer.IsDisabled); }
        }

        public void Attach(IView3D view)
        {
            View = view;
            frameCaptured = false;
            forceRender = true;
            if (!IsRunning)
            {
                _StopRequested = false;
                renderThread = new Thread(RenderLoop);
                renderThread.Name = "EfisRenderHost";
                renderThread.IsBackground = true;
                renderThread.Priority = renderThreadPriority;
                renderThread.Start();
            }
        }

        /// <summary>
        /// Lets go of view; the thread stops when no view is left.
        /// </summary>
        public void Detach(IView3D view)
        {
            if (View != view)
                return;
            View = null;
            frameCaptured = false;
            _StopRequested = true;
        }

        /// <summary>
        /// The renderer is thrown away and built again (with content) before the next frame.
        /// </summary>
        public void RebuildRenderer()
        {
            _RebuildRequested = true;
            forceRender = true;
        }

        /// <summary>
        /// Clears the layer's colour and depth: called before the first shader program is made
        /// and after a lost context.
        /// </summary>
        public void ClearLayer()
        {
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        }

        private void RenderLoop()
        {
            try
            {
                while (!_StopRequested)
                {
                    RunRenderThreadActions();

                    var view = View;
                    if (view == null || !view.IsActive || !PrepareContext())
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    bool forced = forceRender;
                    if (!forced && Time.ApplicationTime < nextRenderTime)
                    {
                        Thread.Sleep(5);
                        continue;
                    }

                    Renderer.UpdateCamera();
                    isRendering = true;
                    try
                    {
                        if (Renderer.Render(forced, _IsFirstFrame))
                        {
                            _IsFirstFrame = false;
                            forceRender = false;
                            CaptureFrame(Viewport.Size);
                            frameCaptured = true;
                            AviationMap.Instance.SetMapChanged("EFIS frame");
                        }
                    }
                    finally
                    {
                        isRendering = false;
                    }
                    Thread.Sleep(view.IsFastUpdated ? 1 : 10);
                }
            }
            catch (Exception ex)
            {
                Log.Error("EfisRenderHost: render thread stopped", ex);
            }
            finally
            {
                ReleaseContext();
                RunRenderThreadActions();
            }
        }

        /// <summary>
        /// Makes the layer's context current at the view's size and the renderer ready; false
        /// when that is not possible.
        /// </summary>
        private bool PrepareContext()
        {
            if (_ContextFailed)
                return false;

            var size = Viewport.Size;
            if (size.Width <= 0 || size.Height <= 0)
                return false;

            if (layer == null)
            {
                layer = RenderSurface.Create(this, size);
                if (!TryActivate())
                    return false;
            }
            layer.Activate();
            layer.Resize(size);

            if (_RebuildRequested && Renderer != null)
            {
                _RebuildRequested = false;
                Renderer.Dispose();
                Renderer = null;
            }
            if (Renderer == null)
            {
                Renderer = new Renderer3D(this);
                if (Renderer.IsDisabled)
                    return false;
                Renderer.Load();
                _IsFirstFrame = true;
            }
            return !Renderer.IsDisabled;
        }

        /// <summary>
        /// A layer whose control found no usable graphics mode leaves no current context: the
        /// renderer is then disabled for good.
        /// </summary>
        private bool TryActivate()
        {
            layer.Activate();
            if (OpenTK.Graphics.GraphicsContext.CurrentContext != null)
                return true;

            Log.Error("EfisRenderHost: no GL context for the 3-D view");
            _ContextFailed = true;
            layer.Release();
            layer = null;
            return false;
        }

        private void ReleaseContext()
        {
            if (Renderer != null)
            {
                Renderer.Dispose();
                Renderer = null;
            }
            if (layer != null)
            {
                layer.Release();
                layer = null;
            }
        }

        private static void RunRenderThreadActions()
        {
            Action[] actions;
            lock (s_RenderThreadActions)
            {
                actions = s_RenderThreadActions.ToArray();
                s_RenderThreadActions.Clear();
            }
            foreach (var action in actions)
                action();

            var queued = Interlocked.Exchange(ref MainThreadActions, null);
            if (queued != null)
                queued();
        }

        /// <summary>
        /// Reads the finished frame (RGBA). The renderer flips Y in its projection, so the rows
        /// come out top first.
        /// </summary>
        private void CaptureFrame(Size size)
        {
            lock (_FrameLock)
            {
                int length = size.Width * size.Height * 4;
                if (_Frame == null || _Frame.Length != length)
                    _Frame = new byte[length];
                _FrameSize = size;
                GL.ReadPixels(0, 0, size.Width, size.Height, OpenTK.Graphics.ES20.PixelFormat.Rgba, PixelType.UnsignedByte, _Frame);
            }
        }

        /// <summary>
        /// Copies the last frame into the view's bounds of the locked map image (16-bit 565 or
        /// 32-bit), then lets the view draw on top.
        /// </summary>
        private void BlitFrameBuffer(Bitmap destImg, BitmapData destData)
        {
            var view = View;
            if (view != null && frameCaptured)
            {
                var bounds = view.ViewportBounds;
                lock (_FrameLock)
                {
                    int width = Math.Min(_FrameSize.Width, Math.Min(bounds.Width, destData.Width - bounds.X));
                    int height = Math.Min(_FrameSize.Height, Math.Min(bounds.Height, destData.Height - bounds.Y));
                    bool is16 = destData.PixelFormat == System.Drawing.Imaging.PixelFormat.Format16bppRgb565;
                    int bytesPerPixel = is16 ? 2 : 4;
                    var row = new byte[width * bytesPerPixel];
                    for (int y = 0; y < height; y++)
                    {
                        int src = y * _FrameSize.Width * 4;
                        for (int x = 0; x < width; x++, src += 4)
                        {
                            byte r = _Frame[src], g = _Frame[src + 1], b = _Frame[src + 2];
                            if (is16)
                            {
                                int c = ((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3);
                                row[x * 2] = (byte)c;
                                row[x * 2 + 1] = (byte)(c >> 8);
                            }
                            else
                            {
                                row[x * 4] = b;
                                row[x * 4 + 1] = g;
                                row[x * 4 + 2] = r;
                                row[x * 4 + 3] = 255;
                            }
                        }
                        var dest = destData.Scan0 + (bounds.Y + y) * destData.Stride + bounds.X * bytesPerPixel;
                        Marshal.Copy(row, 0, dest, row.Length);
                    }
                }
                view.OnBlitted(destData);
            }
        }
    }
}
