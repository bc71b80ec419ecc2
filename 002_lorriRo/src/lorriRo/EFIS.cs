/*
 * Exposes one EFIS object through the static Instance, set by the constructor, and forwards its
 * queries and commands to delegates that other code registers through SetDelegates,
 * SetContextDelegates and SetCameraDelegates. Until those setters run, or for any delegate passed
 * as null, each wrapper falls back to a default: bool queries give false, except
 * AllowMouseCursorFocusOnZoom which gives true, area and point queries give empty values, and
 * commands do nothing. The class also holds static fields with shared render, camera and
 * terrain-fade state that any code can read or write without an instance.
 */
using lorriRo;
using lorriRo.Data;
using lorriRo.Vision3D;
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo
{
    public class EFIS
    {
        /// <summary>
        /// Holds whichever EFIS was constructed last, since each constructor call overwrites it.
        /// </summary>
        public static EFIS Instance;
        public bool IsEnabled;

        public bool IsMouseDown, IsLeftMouse;
        public bool IsFullScreen;

        public EFIS()
        {
            Instance = this;

            IsEnabled = true;
            Log.Info("EFIS:EFIS, isEfisEnabled:{0}", IsEnabled);
        }

        public void Initialize()
        {
            var efisMode = EfisMode.Instance;
        }

        /// <summary>
        /// Public, so it can be replaced directly as well as through SetDelegates.
        /// </summary>
        public Func<bool> _IsActive;
        public bool IsActive
        {
            get
            {
                // Reports inactive until a delegate is supplied.
                if (_IsActive == null) return false;
                return _IsActive();
            }
        }

        private bool _AutoUpdatePitchYaw = true;
        public bool AutoUpdatePitchYaw
        {
            get { return _AutoUpdatePitchYaw; }

            set
            {
                if (_AutoUpdatePitchYaw != value)
                {
                    _AutoUpdatePitchYaw = value;
                }
            }
        }

        private Func<bool> _IsTrackingOwnship;
        public bool IsTrackingOwnship
        {
            get
            {
                if (_IsTrackingOwnship == null) return false;
                return _IsTrackingOwnship();
            }
        }

        /// <summary>
        /// Static, so the flag is shared by all code rather than tied to Instance.
        /// </summary>
        public static bool IsShowingArc = false;

        public Func<Rectangle> _GetViewportBounds;
        public Rectangle ViewportBounds
        {
            get
            {
                // An empty Rectangle stands in for bounds when no delegate is set.
                if (_GetViewportBounds == null) return new Rectangle();
                return _GetViewportBounds();
            }
        }

        private Func<Rectangle> _GetMapArea;

        public Rectangle GetMapArea()
        {
            if (_GetMapArea == null) return new Rectangle();
            return _GetMapArea();
        }

        private Action<Point, bool> _OnMouseDown;
        private Action<Point> _OnMouseMove;
        private Action<Point, bool> _OnMouseUp;

        public void OnMouseDown(Point mousePos, bool isLeftMouse)
        {
            if (_OnMouseDown != null) _OnMouseDown(mousePos, isLeftMouse);
        }

        public void OnMouseMove(Point mousePos)
        {
            if (_OnMouseMove != null) _OnMouseMove(mousePos);
        }

        public void OnMouseUp(Point mousePos, bool isLeftMouse)
        {
            if (_OnMouseUp != null) _OnMouseUp(mousePos, isLeftMouse);
        }

        public static float RotationSinceLastMapRender = 0;

        public Action _EnsureNotActive;
        public void EnsureNotActive()
        {
            if (_EnsureNotActive != null) _EnsureNotActive();
        }

        public int _LastActiveRenderCount = 0;
        /// <summary>
        /// True while active, or while the map's RenderScreenCount has not moved past
        /// _LastActiveRenderCount. With _LastActiveRenderCount at 10, a count of 10 gives true and
        /// 11 gives false once IsActive is false.
        /// </summary>
        public bool WasActive
        {
            get
            {
                return IsActive || AviationMap.Instance.RenderScreenCount <= _LastActiveRenderCount;
            }
        }

        private Action<bool> _Activate;

        public void Activate(bool adjustCenter)
        {
            if (_Activate != null) _Activate(adjustCenter);
        }

        private Action _Deactivate;
        public void Deactivate()
        {
            if (_Deactivate != null) _Deactivate();
        }

        private Func<Point> _GetModifiedScreenCenter;

        public Point GetModifiedScreenCenter()
        {
            if (_GetModifiedScreenCenter == null) return new Point();
            return _GetModifiedScreenCenter();
        }

        private Func<bool> _AllowMouseCursorFocusOnZoom;

        public bool AllowMouseCursorFocusOnZoom()
        {
            // Defaults to true, unlike the other bool queries, so cursor-focused zoom stays
            // allowed when no delegate is registered.
            if (_AllowMouseCursorFocusOnZoom == null) return true;

            return _AllowMouseCursorFocusOnZoom();
        }

        public Action ReInitializeTerrain;

        /// <summary>
        /// Replaces all thirteen delegates in one call, and a null argument brings back that
        /// member's default. ReInitializeTerrain is stored in a public field, so callers invoke it
        /// directly rather than through a guarded wrapper.
        /// </summary>
        public void SetDelegates(Func<bool> isActive, Func<Rectangle> getMapArea, Func<bool> isTrackingOwnship, Func<Rectangle> getViewportBounds,
                                 Func<Point> getModCtr, Action<Point, bool> onMouseDown, Action<Point> onMouseMove, Action<Point, bool> onMouseUp,
            Action ensureNotActive, Action<bool> activate, Action deactivate, Func<bool> allowMouseCursorFocusOnZoom, Action reInitializeTerrain)
        {

            _IsActive = isActive;
            _GetMapArea = getMapArea;
            _IsTrackingOwnship = isTrackingOwnship;

            _GetViewportBounds = getViewportBounds;
            _GetModifiedScreenCenter = getModCtr;

            _OnMouseDown = onMouseDown;
            _OnMouseMove = onMouseMove;
            _OnMouseUp = onMouseUp;

            _EnsureNotActive = ensureNotActive;

            _Activate = activate;
            _Deactivate = deactivate;

            _AllowMouseCursorFocusOnZoom = allowMouseCursorFocusOnZoom;

            ReInitializeTerrain = reInitializeTerrain;
        }

        private Func<bool> _IsContextShowing;

        public bool IsContextShowing
        {
            get
            {
                if (_IsContextShowing == null) return false;
                return _IsContextShowing();
            }
        }

        private Func<bool> _IsContextActive;
        public bool IsContextActive
        {
            get
            {
                if (_IsContextActive == null) return false;
                return _IsContextActive();
            }
        }

        /// <summary>
        /// Receives the destination bitmap together with its BitmapData, which System.Drawing
        /// produces through LockBits, so the bitmap must stay locked while the delegate runs.
        /// </summary>
        Action<Bitmap, BitmapData> _BlitFrameBuffer;

        public void BlitFrameBuffer(Bitmap destImg, BitmapData destData)
        {
            if (_BlitFrameBuffer != null) _BlitFrameBuffer(destImg, destData);
        }

        /// <summary>
        /// Registers the context delegates separately from SetDelegates, so the two groups can be
        /// set at different times and each call leaves the other group unchanged.
        /// </summary>
        public void SetContextDelegates(Func<bool> isShowing, Action<Bitmap, BitmapData> blitFrameBuffer, Func<bool> isActive)
        {
            _IsContextShowing = isShowing;
            _BlitFrameBuffer = blitFrameBuffer;
            _IsContextActive = isActive;
        }

        public bool IsShowingAtHighAltitude
        {
            get
            {
                // Needs both conditions: zoom level 13 with no context showing gives true, while
                // zoom 12, or any zoom with the context showing, gives false.
                return !IsContextShowing && AviationMap.Instance.ZoomLevel > 12;
            }
        }

        public static bool IsLoadingContent = false; // to prevent rerender things

        /// <summary>
        /// A plain public delegate with no null guard, so it stays null until assigned.
        /// </summary>
        public Action RebuildContent;

        public static float CameraFacing = 4.712389f;

        private Action _MaintainAltitude;
        private Action _StopMaintainingAltitude;

        public static bool IsMaintainingAltitude = false;

        /// <summary>
        /// Sets the altitude pair only; IsMaintainingAltitude is a separate static flag that
        /// neither wrapper below changes.
        /// </summary>
        public void SetCameraDelegates(Action maintainAltitude, Action stopMaintainingAltitude)
        {
            _MaintainAltitude = maintainAltitude;
            _StopMaintainingAltitude = stopMaintainingAltitude;
        }

        public void MaintainAltitude()
        {
            if (_MaintainAltitude != null) _MaintainAltitude();
        }

        public void StopMaintainingAltitude()
        {
            if (_StopMaintainingAltitude != null) _StopMaintainingAltitude();
        }

        public static bool WasRenderedLastFrame = false;
        /// <summary>
        /// Starts at two seconds, built through Time.FromSeconds.
        /// </summary>
        public static Time EarliestTimeForNextLayerCombine = Time.FromSeconds(2);

        private static Time _SnapNextUpdateTimeout;
        /// <summary>
        /// A pass-through property over the static field, which keeps the default value of Time
        /// until it is assigned.
        /// </summary>
        public static Time SnapNextUpdateTimeout
        {
            get { return _SnapNextUpdateTimeout; }
            set { _SnapNextUpdateTimeout = value; }
        }

        public static float BaseTerrainFadeOutNear;
        public static float BaseTerrainFadeOutFar;

        /// <summary>
        /// Starts at 1, while the two fade distances above it keep the float default of 0 until
        /// assigned.
        /// </summary>
        public static float FadeOutFactor = 1;
    }
}
