/*
 * Runs the 3D synthetic-vision view that shares the screen with the 2D aviation map. A lazily
 * created singleton registers callbacks with EFIS, attaches itself to the shared EfisRenderHost on
 * Activate and detaches on Deactivate. While active it is the map's center modifier, so the map's
 * focal point sits beside the 3D viewport. Mouse input flows from OnMouseDown to ProcessMouse,
 * which marches a ray from the camera into the terrain to find a ground anchor. OnMouseMove then
 * either pans the map center by re-projecting that anchor or turns and pitches the camera, and
 * OnMouseUp decides whether the press was a click. Mouse and fullscreen flags live on
 * EFIS.Instance, per-gesture values in one reused DragState, and the nested Overlay draws the
 * pitch ladder, instrument sprites and the split-screen border.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using OpenTK;
using System.Drawing.Imaging;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Serves both as the map's center modifier and as a 3D view; the same private _IsActive flag
    /// answers both interfaces.
    /// </summary>
    public class EfisMode : AviationMap.ICenterModifier, IView3D
    {
        private static EfisMode _Instance = null;
        /// <summary>
        /// The first read creates the singleton and, only at that moment, hands EFIS the delegates
        /// it calls back for activity, map area, tracking, bounds, screen center, mouse events and
        /// activation. Later reads return the cached object without registering again.
        /// </summary>
        public static EfisMode Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new EfisMode();
                    EFIS.Instance.SetDelegates(
                        () => IsActive,
                        _Instance.GetMapArea,
                        () => IsTrackingOwnship,
                        () => _Instance.ViewportBounds,
                        _Instance.GetModifiedScreenCenter,
                        _Instance.OnMouseDown,
                        _Instance.OnMouseMove,
                        _Instance.OnMouseUp,
                        EnsureNotActive,
                        _Instance.Activate,
                        _Instance.Deactivate,
                        View3DPanel.AllowMouseCursorFocusOnZoom,
                        Terrain3D.ReInitialize);
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Assigned from EfisRenderHost.Instance on the first Activate or OnNextCenterTimeout. The
        /// mouse handlers and OnClickFullscreen2 dereference it directly, so they rely on one of
        /// those having run first.
        /// </summary>
        private EfisRenderHost _RenderHost;

        private Rectangle _ViewportBounds;
        /// <summary>
        /// Holds the split-screen viewport: half the screen width in landscape, half the height in
        /// portrait. ResizeViewport uses it whenever the view is not fullscreen, and
        /// GetScreenFocalOffset always uses its size, even in fullscreen.
        /// </summary>
        private static Rectangle FullScreenBounds;

        public Rectangle ViewportBounds
        {
            get { return _ViewportBounds; }
            // An unchanged rectangle is ignored. Otherwise the reciprocals of width and height are
            // cached, so GetMouseLookVectorOld can turn pixels into normalized coordinates with
            // multiplications; a zero width or height gives an infinite float reciprocal.
            set
            {
                if (_ViewportBounds == value)
                    return;
                _ViewportBounds = value;
                InvViewportSize = new Vector2(1f / _ViewportBounds.Width, 1f / _ViewportBounds.Height);
            }
        }
        private Vector2 _InvViewportSize;
        public Vector2 InvViewportSize
        {
            get { return _InvViewportSize; }
            private set { _InvViewportSize = value; }
        }
        /// <summary>
        /// Always true; nothing here ever reports slow updates.
        /// </summary>
        public bool IsFastUpdated
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Stored on EFIS.Instance, so EFIS and this class read and write one shared value.
        /// </summary>
        public bool IsFullScreen
        {
            get
            {
                return EFIS.Instance.IsFullScreen;
            }
            private set
            {
                EFIS.Instance.IsFullScreen = value;
            }
        }

        private Overlay _Overlay;

        /// <summary>
        /// Static and false by default; only OnClickPanning, driven by the context menu, flips it.
        /// </summary>
        private static bool _IsPanningAllowedWhileMoving = false;
        public static bool IsPanningAllowedWhileMoving
        {
            get { return _IsPanningAllowedWhileMoving; }
            private set { _IsPanningAllowedWhileMoving = value; }
        }

        /// <summary>
        /// The map's remembered tracking state wins. Otherwise, with the expert panning option on,
        /// the view never counts as tracking; with it off, it tracks whenever the aircraft is
        /// moving. Example: map not tracking, option off, 10 knots gives true and 5 knots gives
        /// false.
        /// </summary>
        public static bool IsTrackingOwnship
        {
            get
            {
                if (AviationMap.Instance.WasTrackingAirplane)
                    return true;
                if (IsPanningAllowedWhileMoving)
                    return false;
                return IsOwnshipMoving;
            }
        }

        public static bool IsOwnshipMoving
        {
            // Seven knots is the cut-off: 6.9 counts as stationary, 7 as moving.
            get { return AppState.AircraftStatus.Speed.Knots >= 7; }
        }

        /// <summary>
        /// Drag panning is allowed when the expert option is on or the aircraft is below the moving
        /// threshold; ProcessMouse and OnMouseMove both consult it before panning.
        /// </summary>
        public static bool IsPanningAllowedNow
        {
            get { return IsPanningAllowedWhileMoving || !IsOwnshipMoving; }
        }

        public static bool IsModeFullScreen
        {
            get
            {
                // Reading Instance here creates the singleton, together with its EFIS delegate
                // registration, if it does not already exist.
                if (Instance == null)
                    return Settings3D.Instance.DefaultToFullscreen;
                return Instance.IsFullScreen;
            }
        }

        /// <summary>
        /// Returns the part of the screen left to the 2D map: below the viewport in portrait, to
        /// its right in landscape. Example: landscape 800x480 with a 400-wide viewport gives (400,
        /// 0, 400, 480). When the viewport spans the whole screen, the returned width (landscape)
        /// or height (portrait) is zero.
        /// </summary>
        public Rectangle GetMapArea()
        {
            if (Constants.IsPortraitMode)
            {
                return new Rectangle(0, ViewportBounds.Height, Constants.Width, Constants.Height - ViewportBounds.Height);
            }
            return new Rectangle(ViewportBounds.Width, 0, Constants.Width - ViewportBounds.Width, Constants.Height);
        }

        /// <summary>
        /// Picks which button turns the camera: a press whose button matches this flag turns, the
        /// other button pans. With the default true, the left button turns and the right button
        /// pans.
        /// </summary>
        public bool TurnCameraOnLeftMouseDown = true;

        private DragState _DragParams = new DragState();
        /// <summary>
        /// Caps the pullback distance in GetMousePullback. ProcessMouse sets it to the ray distance
        /// when it has to lift the camera, otherwise to _MaxGlideDist.
        /// </summary>
        private float _MaxDistForMouseMove = 100000;

        private bool _IsActive;
        private Coordinate _LastAutoCenter;
        private Point _LastMouseLoc;
        private Time _MouseDownTime;
        /// <summary>
        /// Farthest distance the ground ray may travel; recomputed on every mouse down from the
        /// terrain fade-out distance scaled by the camera's height above ground.
        /// </summary>
        private float _MaxGlideDist;
        private bool _IsDragging;
        /// <summary>
        /// Cleared on each mouse down and set to the screen center used by the last turn move.
        /// </summary>
        private Coordinate _MouseTriggeredUpdateScreenCenter;
        /// <summary>
        /// Squared pixel distance of the current turn drag from the captured start point. OnMouseUp
        /// compares it with 225 or 400, the same squared thresholds RecordMouseTime uses, i.e. 15
        /// or 20 pixels.
        /// </summary>
        private float _DistMovedDuringTurnClick;
        /// <summary>
        /// Turn already applied in the current drag, so each move can subtract it and report only
        /// the increment; reset to zero on mouse up.
        /// </summary>
        private double _DeltaTurnRads;
        /// <summary>
        /// Upper pitch limit, recomputed only when Terrain3D.YScale differs from _LastYScale, which
        /// starts at zero so the first turn move computes it.
        /// </summary>
        private float _MaxPitch;
        private float _LastYScale;
        /// <summary>
        /// Set when the press closed a popup or found one visible, and after every handled click;
        /// OnMouseDown clears it, so at most one click acts per press.
        /// </summary>
        private bool _SuppressClick;
        public Point LastClickLocation;
        private lorriRo.Application.PopupMenu _ContextMenu;
        private Point _LastClickLoc;
        /// <summary>
        /// Created once from map.Projection.Clone(true), then recomputed with PreCompute before
        /// every use in the focal-point methods, so it never keeps stale parameters.
        /// </summary>
        private MapProjection _MyZoomFocalProjection;

        /// <summary>
        /// Derives the split bounds from screen orientation, then chooses fullscreen or split from
        /// the saved default. The shift pair rounds a width down to an even number, e.g. 801
        /// becomes 800. IsFullScreen must be set before the bounds are picked, and the Overlay is
        /// created last.
        /// </summary>
        private EfisMode()
        {
            if (Constants.IsPortraitMode)
                FullScreenBounds = new Rectangle(0, 0, Constants.Width, Constants.Height / 2);
            else
                FullScreenBounds = new Rectangle(0, 0, Constants.Width/2, Constants.Height);
            IsFullScreen = Settings3D.Instance.DefaultToFullscreen;
            if (IsFullScreen)
                ViewportBounds = new Rectangle(0, 0, (Constants.Width >> 1) << 1, Constants.Height);
            else
            {
                FullScreenBounds.Width = (FullScreenBounds.Width >> 1) << 1;
                ViewportBounds = FullScreenBounds;
            }
            _Overlay = new Overlay(this);
        }

        #region IView3D

        /// <summary>
        /// Both interface properties return the raw flag, while the static IsActive additionally
        /// requires the render host to be showing this instance.
        /// </summary>
        bool IView3D.IsActive
        {
            get { return _IsActive; }
        }

        bool AviationMap.ICenterModifier.IsActive
        {
            get { return _IsActive; }
        }

        #endregion

        public static bool IsActive
        {
            get
            {
                // True only when the singleton exists, has been activated and is the render host's
                // current view; casting to object makes the last test a reference comparison.
                return _Instance != null && _Instance._IsActive && ((object)EfisRenderHost.Instance.View == _Instance);
            }
        }

        /// <summary>
        /// Only acts while active. Before deactivating, it stores on EFIS the map's render count
        /// plus one.
        /// </summary>
        public static void EnsureNotActive()
        {
            if (IsActive)
            {
                EFIS.Instance._LastActiveRenderCount = AviationMap.Instance.RenderScreenCount + 1;
                Instance.Deactivate();
            }
        }

        /// <summary>
        /// True until EarliestTimeToLoadContent passes. The mouse handlers push that time ahead
        /// during turns (1000 ms on a turning press, 250 ms on each turn move) and reset it to
        /// Time.Zero on panning presses and on mouse up.
        /// </summary>
        public static bool DisableContentLoading { get { return Time.ApplicationTime < EarliestTimeToLoadContent; } }
        public static Time EarliestTimeToLoadContent;

        public View3DPanel InstrumentView { get { return View3DPanel.ActiveInstance; } }

        private static bool _IsActivating = false;
        public static bool IsActivating
        {
            get { return _IsActivating; }
            private set { _IsActivating = value; }
        }

        public void Activate()
        {
            // The parameterless form always recenters the map after activation.
            Activate(true);
        }

        /// <summary>
        /// The checks run in order: EFIS must be enabled, then elevation data must exist, and only
        /// then is an already active view left alone. Each failed check shows a modal message and
        /// returns. A disabled renderer or missing high-resolution hydro data shows its message one
        /// second later through a delayed action, again without activating.
        /// </summary>
        public void Activate(bool adjustCenter)
        {
            if (!EFIS.Instance.IsEnabled)
            {
                iMessageBox.ShowModal(null, "EFIS mode not enabled!",
                    "This mode has been disabled. To enable it, select the Views menu, then EFIS/Synthetic Vision, and choose whether EFIS is enabled. After enabling, you can Activate the EFIS by selecting the arrow shape next to the Start button on the flight planner screen.", iMessageBox.Buttons.OK);
                return;
            }
            if (!Constants.DoesElevationsDataExist)
            {
                iMessageBox.ShowModal(null, "Terrain data not found!",
                    "You may obtain the terrain data by purchasing the EFIS Mode addon, which is available at http://www.lorriro.net. The terrain data changes the appearance of the map only.", iMessageBox.Buttons.OK);
                return;
            }
            // Runs before the IsActive test, so it also happens when the view is already active.
            Log.EnableAlwaysFlush(5);
            if (IsActive)
                return;
            if (_RenderHost == null)
                _RenderHost = EfisRenderHost.Instance;
            if (_RenderHost.IsRendererDisabled || !Constants.DoesHiRezHydroDataExist)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () => iMessageBox.ShowModal(null, "Failed GPU Initialization!",
                    "This is usually caused by having a windows OpenGL driver installed for your video card. Contact ATI or Nvidia for an updated driver.", iMessageBox.Buttons.OK));
                return;
            }
            try
            {
                // The active chart layer is hidden unless the map is in georeference mode;
                // Deactivate shows it again under the same condition.
                if (!AviationMap.Instance.IsGeorefMode)
                    AppState.MapEventRouter.SetLayerVisible(Charts.Controller.ActiveLayer, false);
                // Within the try, the viewport is sized before _IsActive is set and before the
                // host attaches, and the finally block clears IsActivating even if a step throws.
                IsActivating = true;
                ResizeViewport();
                _IsActive = true;
                _RenderHost.Attach(this);
                LoadInstrumentSettings();
                AppState.StateStore.IsEfisActive = true;
                // The current center is remembered so OnNextCenterTimeout, one tick later, shifts
                // it only if nothing else has moved the map in between.
                if (adjustCenter)
                {
                    _LastAutoCenter = AviationMap.Instance.CenterLocation;
                    Platform.Instance.ExecuteOnNextTick(OnNextCenterTimeout);
                }
                // From here the map asks this object for its modified screen center; Deactivate
                // clears the link only if it still points here.
                AviationMap.Instance.CenterModifier = this;
                EnsureInstrumentGroup();
            }
            finally
            {
                IsActivating = false;
            }
            // Placed after the try, so the camera snap is requested only when every activation
            // step completed without throwing.
            CameraFollower.Instance.snapPending = true;
        }

        /// <summary>
        /// Reloads instrument options and rebuilds the map controls; called on activate, deactivate
        /// and each fullscreen toggle.
        /// </summary>
        private void LoadInstrumentSettings()
        {
            AppState.InstrumentOptions = lorriRo.MapControls.InstrumentSettings.Load();
            AppState.MapEventRouter.BuildMapControls(null, false, StringTable.Lookup(117541));
        }

        /// <summary>
        /// Rebuilds the controls only when the active instrument group differs from the elite
        /// group, so repeated calls cost nothing once they match.
        /// </summary>
        public void EnsureInstrumentGroup()
        {
            if (AppState.StateStore.ActiveInstrumentGroup != AppState.MapEventRouter.EliteActiveGroup)
                AppState.MapEventRouter.BuildMapControls(null, false, "Ensure we are on our Elite Group");
        }

        /// <summary>
        /// Fullscreen takes the whole screen without the even-width rounding the constructor
        /// applies; split view reuses FullScreenBounds.
        /// </summary>
        private void ResizeViewport()
        {
            if (IsFullScreen)
            {
                ViewportBounds = new Rectangle(0, 0, Constants.Width, Constants.Height);
            }
            else
            {
                ViewportBounds = FullScreenBounds;
            }
        }

        /// <summary>
        /// Runs one tick after activation or deactivation. If the map is tracking the airplane it
        /// only flags a redraw. Otherwise it forces a render 250 ms later, then gives up if the
        /// center moved since it was recorded. While active, it shifts the center in latitude by
        /// the gap between the modified screen center and the focal point, keeping longitude.
        /// Example: if the modified center projects to latitude 1000 base units and the focal point
        /// to 900, the center gains 100. When inactive, the center moves straight to the focal
        /// location.
        /// </summary>
        private void OnNextCenterTimeout()
        {
            if (AviationMap.Instance.TrackingAirplane)
            {
                AviationMap.Instance.SetMapChanged("EFIS mode recentering");
                return;
            }

            if (_RenderHost == null)
                _RenderHost = EfisRenderHost.Instance;
            _RenderHost.frameCaptured = false;
            _RenderHost.forceRender = true;
            _RenderHost.nextRenderTime = Time.ApplicationTime + Time.FromMilliseconds(250);

            Coordinate currentCenter = AviationMap.Instance.CenterLocation;
            if (currentCenter != _LastAutoCenter)
                return;

            Coordinate focalLcn;
            GetScreenFocalPoint(out focalLcn);
            Coordinate newCenter;
            if (IsActive)
            {
                Point screenCenter = GetModifiedScreenCenter();
                int deltaLat = AviationMap.Instance.Projection.ScreenXYToCoord(screenCenter.X, screenCenter.Y).Latitude.BaseUnits - focalLcn.Latitude.BaseUnits;
                newCenter = currentCenter;
                newCenter.Latitude.BaseUnits += deltaLat;
            }
            else
            {
                newCenter = focalLcn;
            }
            AviationMap.Instance.SetModifiedCenterLocation(newCenter);
            // Asks for a camera snap within 400 ms, but only when a camera follower exists.
            if (CameraFollower.Instance != null)
                EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(400);
        }

        /// <summary>
        /// Undoes Activate in order: chart layer, track-up angle, rotation, mouse state, active
        /// flag, center modifier. In georeference mode it clears IsEfisActive instead of showing
        /// the layer. Rotation resets to zero only on the ground. If the render host was never
        /// obtained it stops there; otherwise it detaches, reloads instruments, schedules the
        /// one-tick recenter and resets the map pointer.
        /// </summary>
        public void Deactivate()
        {
            if (!AviationMap.Instance.IsGeorefMode)
                AppState.MapEventRouter.SetLayerVisible(Charts.Controller.ActiveLayer, true);
            else
                AppState.StateStore.IsEfisActive = false;
            AviationMap.Instance.EfisTrackUpAngle = Angle.Null;
            if (!FlightPhaseManager.Instance.IsInFlight)
                AviationMap.Instance.Rotation = Angle.Zero;
            IsMouseDown = false;
            _IsActive = false;
            if (AviationMap.Instance.CenterModifier == this)
                AviationMap.Instance.CenterModifier = null;
            if (_RenderHost == null)
                return;
            _RenderHost.Detach(this);
            LoadInstrumentSettings();
            _LastAutoCenter = AviationMap.Instance.CenterLocation;
            Platform.Instance.ExecuteOnNextTick(OnNextCenterTimeout);
            EnsureInstrumentGroup();
            AppState.MapEventRouter.Pointer.Set(Coordinate.Null, "RESET Map Location");
        }

        /// <summary>
        /// The border is drawn only while active, after a frame has been captured, and only in
        /// split view, where map and 3D view meet.
        /// </summary>
        public void OnBlitted(BitmapData destData)
        {
            if (IsActive && _RenderHost.frameCaptured && !IsFullScreen)
                _Overlay.DrawBorder(destData);
        }

        /// <summary>
        /// Stored on EFIS.Instance, so EFIS reads the same pressed state this class writes.
        /// </summary>
        public bool IsMouseDown
        {
            get
            {
                return EFIS.Instance.IsMouseDown;
            }
            private set
            {
                EFIS.Instance.IsMouseDown = value;
            }
        }

        public bool IsLeftMouse
        {
            get
            {
                return EFIS.Instance.IsLeftMouse;
            }

            private set
            {
                EFIS.Instance.IsLeftMouse = value;
            }
        }

        private bool _IsTurningMouse = false;
        public bool IsTurningMouse
        {
            get { return _IsTurningMouse; }
            private set { _IsTurningMouse = value; }
        }

        /// <summary>
        /// Does nothing until a renderer exists. Raises the render thread priority for the gesture;
        /// OnMouseUp restores it on the next tick. It resets drag flags, turns off the measure
        /// tool, and picks the content-loading delay by button role. ProcessMouse must run after
        /// _MaxGlideDist is computed, because its ray march stops at that limit.
        /// </summary>
        public void OnMouseDown(Point mouseLoc, bool isLeftMouseButton)
        {
            _MouseTriggeredUpdateScreenCenter = Coordinate.Null;
            Renderer3D renderer = _RenderHost.Renderer;

            if (renderer == null)
                return;

            EfisRenderHost.renderThread.Priority = ThreadPriority.AboveNormal;

            IsMouseDown = true;
            IsLeftMouse = isLeftMouseButton;
            IsTurningMouse = (TurnCameraOnLeftMouseDown == isLeftMouseButton);
            _IsDragging = false;
            _SuppressClick = false;
            AviationMap.MeasureTool.Instance.IsActive = false;
            _DistMovedDuringTurnClick = 0;
            if (IsTurningMouse)
                EarliestTimeToLoadContent = Time.ApplicationTime + Time.FromMilliseconds(1000);
            else
                EarliestTimeToLoadContent = Time.Zero;

            // The fade factor grows with height: 0.4 at ground level, 0.8 at 1000 ft AGL, so at
            // 1000 ft the glide limit is 0.8 times the terrain fade-out Y.
            float terrainFadeDist = 0.4f + Camera.Instance.AGL * 0.0004f;
            _MaxGlideDist = Renderer3D.TerrainFadeOut.Y * terrainFadeDist;

            _LastMouseLoc = mouseLoc;
            _MouseDownTime = Time.ApplicationTime;
            ProcessMouse(mouseLoc, _DragParams);

            // A press that closed a popup, or that happened while a popup menu was visible, must
            // not also act as a click.
            if (AviationMap.Instance.ClosedPopupOnMouseDown
                || (lorriRo.Application.PopupMenu.ActiveInstance != null && lorriRo.Application.PopupMenu.ActiveInstance.menuView.Visible))
            {
                _SuppressClick = true;
            }
        }

        /// <summary>
        /// Promotes a press to a drag once: when the pointer has moved more than 15 pixels (compact
        /// layout) or 20 pixels, compared squared as 225 or 400, or when 250 ms have passed since
        /// mouse down. Example: from (0,0) to (12,12) the squared distance is 288, a drag on the
        /// compact layout but not on the other until the time runs out. On promotion it re-runs
        /// ProcessMouse so the drag starts from the current point; once dragging, it just returns
        /// true.
        /// </summary>
        private bool RecordMouseTime(Point mouseLoc)
        {
            if (!_IsDragging)
            {
                int distSq = MathUtil.DistanceSquaredBetweenPoints(_LastMouseLoc, mouseLoc);
                int maxDistSq = Constants.IsCompactLayout ? 225 : 400;
                _IsDragging = distSq > maxDistSq;
                if (!_IsDragging)
                {
                    int ms = (int)(Time.ApplicationTime.Milliseconds - _MouseDownTime.Milliseconds);
                    _IsDragging = ms >= 250;
                }

                if (_IsDragging)
                    ProcessMouse(mouseLoc, _DragParams);
            }
            return _IsDragging;
        }

        /// <summary>
        /// Without a renderer nothing happens. The map is flagged changed now and again on the next
        /// tick, when the render thread priority is restored. Turn and content-loading timers are
        /// cleared, the next layer combine waits 400 ms, and a manually aimed camera that is still
        /// tracking the aircraft is scheduled to return in 4 seconds.
        /// </summary>
        public void OnMouseUp(Point mouseLoc, bool isLeftMouseButton)
        {
            Renderer3D renderer = _RenderHost.Renderer;

            if (renderer == null)
                return;

            Platform.Instance.ExecuteOnNextTick(() =>
            {
                AviationMap.Instance.SetMapChanged(StringTable.Lookup(117534));
                EfisRenderHost.renderThread.Priority = EfisRenderHost.renderThreadPriority;
            });
            _DeltaTurnRads = 0;
            EarliestTimeToLoadContent = Time.Zero;
            EFIS.EarliestTimeForNextLayerCombine = Time.ApplicationTime + Time.FromMilliseconds(400);
            AviationMap.Instance.SetMapChanged(StringTable.Lookup(117534));
            if (!Camera.AutoUpdatePitchYaw && IsTrackingOwnship)
                CameraFollower.Instance.pendingReturnTime = Time.ApplicationTime + Time.FromSeconds(4);

            IsMouseDown = false;
            int maxDist = Constants.IsCompactLayout ? 225 : 400;
            // A drag ends here, except a turning drag that stayed within the squared threshold;
            // any remaining press counts as a click only if it was shorter than 250 ms.
            if (RecordMouseTime(mouseLoc)
                && (!IsTurningMouse
                || _DistMovedDuringTurnClick > maxDist))
                return;
            if ((int)(Time.ApplicationTime.Milliseconds - _MouseDownTime.Milliseconds) < 250)
                OnClick(mouseLoc, IsLeftMouse);
        }

        /// <summary>
        /// Ignored without a renderer, without a handled drag anchor, or when no button is down.
        /// The pan branch recomputes the ground point under the pointer from the start height and
        /// moves the map center by its offset from the anchor. The turn branch acts only once
        /// RecordMouseTime reports a drag, mapping horizontal movement to yaw and vertical movement
        /// to pitch.
        /// </summary>
        public void OnMouseMove(Point mouseLoc)
        {
            float azimuth;
            float pitch;
            Quaternion rotation;

            Renderer3D r = _RenderHost.Renderer;
            if (r == null)
                return;
            if (!_DragParams.IsHandled || !IsMouseDown)
                return;

            DragState dp = _DragParams;
            AviationMap map = AviationMap.Instance;

            GetMouseLookVectorOld(mouseLoc, out azimuth, out pitch, out rotation);

            Camera camera = Camera.Instance;

            if (!IsTurningMouse)
            {
                if (IsPanningAllowedNow)
                {
                    // Height of the start position above the ground found at the anchor, the same
                    // quantity ProcessMouse used when it computed the anchor.
                    float height = dp.StartHeight - dp.BaseHeight;
                    Coordinate moveLcn = GetMousePullback(dp.StartPosition, rotation, pitch, ref height);
                    if (!moveLcn.IsValid)
                        return;
                    // On the first pan move that breaks airplane tracking, the anchor is shifted
                    // by the offset between the screen focal location and the aircraft. Example:
                    // focal latitude 5000 and aircraft latitude 4800 lower the anchor latitude by
                    // 200 base units.
                    if (map.TrackingAirplane)
                    {
                        map.TrackingAirplane = false;
                        if (!AviationMap.Instance.IsMouseDownOnEFIS)
                            Camera.AutoUpdatePitchYaw = true;
                        Coordinate sfpLcn = map.GetScreenFocalLocation();
                        Coordinate stpLcn = AppState.AircraftStatus.Location;
                        int deltaLat = sfpLcn.Latitude.BaseUnits - stpLcn.Latitude.BaseUnits;
                        int deltaLon = sfpLcn.Longitude.BaseUnits - stpLcn.Longitude.BaseUnits;
                        dp.AnchorLocation.Latitude.BaseUnits -= deltaLat;
                        dp.AnchorLocation.Longitude.BaseUnits -= deltaLon;
                    }
                    // The center moves opposite to the offset from the anchor. Example: if the
                    // point now under the pointer is 100 base units north of the anchor, the new
                    // center is 100 units south of StartCenter.
                    Coordinate newDiff = Coordinate.FromBaseUnits(moveLcn.Latitude.BaseUnits - dp.AnchorLocation.Latitude.BaseUnits,
                        moveLcn.Longitude.BaseUnits - dp.AnchorLocation.Longitude.BaseUnits);
                    Coordinate centerLcn = dp.StartCenter;
                    centerLcn.Latitude.BaseUnits -= newDiff.Latitude.BaseUnits;
                    centerLcn.Longitude.BaseUnits -= newDiff.Longitude.BaseUnits;
                    // Both the lock and tracking are cleared before setting the center, so the map
                    // does not snap back to the aircraft.
                    map.IsAirplaneTrackingLocked = false;
                    map.TrackingAirplane = false;
                    map.CenterLocation = centerLcn;
                    map.SetMapChanged(StringTable.Lookup(117610));
                    CameraFollower.Instance.UpdateCameraState();
                }
            }
            else if (RecordMouseTime(mouseLoc))
            {
                // Content loading is deferred 250 ms after each turn move. The yaw scales
                // nonlinearly: the horizontal drag as a fraction of viewport width is raised to
                // 1.4, multiplied by aspect ratio to the 0.7 and divided by 0.07 +
                // 0.93·cos(pitch), so turns grow faster when looking steeply up or down. Example:
                // half the width at pitch 0 and aspect 1 gives 0.5^1.4 ≈ 0.379, so the turn is
                // 2.7·fov·0.379; dragging right makes it negative.
                EarliestTimeToLoadContent = Time.ApplicationTime + Time.FromMilliseconds(250);
                Renderer3D renderer = _RenderHost.Renderer;
                Camera.AutoUpdatePitchYaw = false;
                Rectangle bounds = ViewportBounds;
                float fov = Renderer3D.BaseFOV;
                float distX = mouseLoc.X - dp.MouseLocation.X;
                float distY = mouseLoc.Y - dp.MouseLocation.Y;
                _DistMovedDuringTurnClick = distX * distX + distY * distY;
                float turnFraction = -distX / bounds.Width;
                float speedMultiplier = (float)(Math.Pow(renderer.AspectRatio, 0.7) / (0.07 + 0.93 * Math.Cos(pitch)));
                speedMultiplier *= (float)Math.Pow(Math.Abs(turnFraction), 1.4);
                double flt_turnSpeed = 2.7f * fov * speedMultiplier;
                if (distX > 0)
                    flt_turnSpeed = -flt_turnSpeed;
                // Pitch change is linear in vertical drag: 1.3·fov times the drag over viewport
                // height.
                double sum = 1.3f * fov * (distY / bounds.Height);

                // Facing is set from the start facing plus the total turn, not accumulated per
                // move, so returning the pointer to its start restores the original facing.
                camera.TargetFacing = dp.StartFacing + (float)flt_turnSpeed;
                camera.Facing = camera.TargetFacing;
                // The actual angle we will rotate.
                double deltaZ = flt_turnSpeed - _DeltaTurnRads;
                _DeltaTurnRads = flt_turnSpeed;

                // Picked before the rotation changes, so the rotated map can be re-pinned to the
                // same location.
                Coordinate screenCenter = map.TrackingAirplane ? map.ModifiedCenterLocation : map.GetScreenFocalLocation();
                // Only the increment since the last move is subtracted; in north-up mode the map
                // is not rotated and the counter is reset to zero instead.
                EFIS.RotationSinceLastMapRender -= (float)deltaZ;
                // Track-up angle is the negated facing plus a quarter turn; a facing of 0 gives
                // -π/2 radians.
                map.EfisTrackUpAngle = Angle.FromRadians(-1f * (camera.Facing + 1.5707964f));

                if (map.Orientation != Map.OrientationMode.NorthUp)
                {
                    map.Rotation = map.EfisTrackUpAngle;
                }
                else
                {
                    EFIS.RotationSinceLastMapRender = 0;
                }

                // Only a rotating map re-pins its center: through the modified center while
                // tracking, otherwise through the focal location.
                if (map.Orientation != Map.OrientationMode.NorthUp)
                {
                    if (map.TrackingAirplane)
                        map.SetModifiedCenterLocation(screenCenter);
                    else
                        map.SetFocalLocation(screenCenter);
                }
                map.SetMapChanged("EFISTrackUpdate");
                _MouseTriggeredUpdateScreenCenter = screenCenter;
                // _MaxPitch is atan(0.57735·YScale); since 0.57735 is tan 30°, a YScale of 1 gives
                // 30 degrees, about 0.524 rad.
                if (Terrain3D.YScale != _LastYScale)
                {
                    _LastYScale = Terrain3D.YScale;
                    _MaxPitch = (float)Math.Atan(.57735f * Terrain3D.YScale);
                }
                // While tracking the camera may look almost straight down (-1.57 rad); otherwise
                // the lower limit is -1.2 rad, and the upper limit is _MaxPitch.
                float minPitch = IsTrackingOwnship ? -1.57f : -1.2f;
                camera.TargetPitch = (float)MathUtil.Clamp(dp.StartPitch + sum, minPitch, _MaxPitch);

                EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(200);
                CameraFollower.Instance.snapPending = true;
            }

            // Reached after any turn or pan move, but skipped by the early returns, including an
            // invalid pullback point.
            EfisRenderHost.isRendering = false;
        }

        /// <summary>
        /// Captures the start of a gesture into dp and, for a pan, finds where the pointer ray
        /// meets the terrain. The look direction combines the pointer's yaw rotation with a
        /// rotation about X by its pitch. From the camera it steps along that direction, each step
        /// 10 plus a quarter of the current height above ground, stopping once the point is within
        /// minHeight of the ground or below it, or the glide limit is reached. Leaving the full
        /// bounding area marks the drag unhandled.
        /// </summary>
        private void ProcessMouse(Point mouseLoc, DragState dp)
        {
            dp.IsHandled = false;
            float azimuth;
            float pitch;
            Quaternion yp;
            GetMouseLookVectorOld(mouseLoc, out azimuth, out pitch, out yp);
            Camera camera = _RenderHost.Renderer.Camera;
            Quaternion xRot = Quaternion.FromAxisAngle(Vector3.UnitX, pitch);
            Quaternion lookRotation = yp * xRot;
            Vector3 dir = Vector3.Transform(-Vector3.UnitZ, lookRotation);
            Vector3 pos = camera.Position;
            Coordinate coord = camera.Location;
            float travelled = 0;
            Altitude elevation = Terrain3D.GetElevation(coord);
            float groundHeight = Terrain3D.YScale * elevation.Feet;
            float heightAboveGround = pos.Y - groundHeight;
            dp.MouseLocation = mouseLoc;
            dp.StartFacing = camera.Facing;
            dp.StartPitch = camera.Pitch;
            dp.Azimuth = azimuth;
            dp.Pitch = pitch;
            // Pitches above -0.07 rad count as above the horizon, which switches GetMousePullback
            // to its linear distance rule.
            dp.IsAboveHorizon = pitch > -0.07f;
            dp.StartPosition = camera.Position;
            dp.StartCenter = AviationMap.Instance.CenterLocation;
            dp.StartLocation = camera.Location;
            dp.StartHeight = camera.Position.Y;
            // Stop height grows with downward pitch: |10·(0.01 + atan(-pitch))| is 0.1 looking
            // level and about 4.74 at a pitch of -0.5 rad.
            float minHeight = (float)Math.Abs(10d * (0.01 + Math.Atan(-pitch)));
            bool reachedMax = false;
            float pendingStep = 0;
            float step = 1000f;

            // Turns, and pans while panning is not allowed, need only the start values, so they
            // are marked handled without marching a ray or finding an anchor.
            if (IsTurningMouse || !IsPanningAllowedNow)
            {
                dp.IsHandled = true;
                return;
            }

            while (true)
            {
                if (heightAboveGround < 0)
                    pendingStep = -0.25f * step;
                if (heightAboveGround <= minHeight || reachedMax || Math.Abs(step) < 10f)
                    break;
                step = 10f + heightAboveGround * 0.25f;
                if (pendingStep != 0)
                {
                    step = pendingStep;
                    pendingStep = 0;
                }
                // The last step is trimmed so travelled ends exactly at _MaxGlideDist. Example:
                // travelled 900, step 200, limit 1000 gives a final step of 100.
                float next = travelled + step;
                if (next > _MaxGlideDist)
                {
                    reachedMax = true;
                    step -= next - _MaxGlideDist;
                }
                travelled += step;
                pos += step * dir;
                coord = _RenderHost.Renderer.Terrain.GetCoordinate(pos);
                if (!GeoRectangle.FullBoundingArea.ContainsCoord(coord))
                {
                    dp.IsHandled = false;
                    return;
                }
                elevation = Terrain3D.GetElevation(coord);
                groundHeight = elevation.Feet * Terrain3D.YScale;
                heightAboveGround = pos.Y - groundHeight;
            }

            // Stores the distance travelled along the ray; OnClick widens its airport search with
            // it.
            dp.TerrainHeight = travelled;
            // Interpolated elevation gives the base height at the stopping point more smoothly
            // than the sampled elevation used while stepping.
            elevation = Terrain3D.GetInterpolatedElevation(coord);
            groundHeight = elevation.Feet * Terrain3D.YScale;
            dp.BaseHeight = groundHeight;
            float height = dp.StartHeight - dp.BaseHeight;
            // Required clearance is 100 plus 0.004·YScale per unit of ray distance; at 10000 units
            // and YScale 1 it is 140. If the camera is lower than that and not tracking, it is
            // raised by the shortfall, the follower's target altitude becomes the new height in
            // feet, and pitch drops by atan2(raise, travelled) so the ray still aims near the same
            // spot. Pans are then capped at that ray distance.
            float minClearance = 100f + travelled * 0.004f * Terrain3D.YScale;
            if (height < minClearance && !IsTrackingOwnship)
            {
                float raise = minClearance - height;
                camera.Position.Y += raise;
                dp.StartHeight += raise;
                dp.StartPosition = camera.Position;
                CameraFollower.Instance.targetAltitude.Feet = (int)(camera.Position.Y / Terrain3D.YScale);
                CameraFollower.Instance.UpdateCameraState();
                height = minClearance;
                float pitchDrop = (float)Math.Atan2(raise, travelled);
                pitch -= pitchDrop;
                dp.StartPitch -= pitchDrop;
                _MaxDistForMouseMove = travelled;
            }
            else
            {
                _MaxDistForMouseMove = _MaxGlideDist;
            }
            // The anchor uses the same pullback that OnMouseMove applies to later pointer
            // positions, and the drag counts as handled only if that point is valid.
            dp.AnchorLocation = GetMousePullback(dp.StartPosition, yp, pitch, ref height);
            dp.IsHandled = dp.AnchorLocation.IsValid;
        }

        /// <summary>
        /// Converts a viewport pixel to normalized coordinates from -1 to 1 with y pointing up,
        /// builds a ray through the near plane from the camera's forward, right and up vectors
        /// scaled by the frustum near size, and returns its elevation angle and its yaw about the Y
        /// axis. Example: the viewport center gives (0, 0), so the ray is camera.Forward; a ray
        /// along -Z gives yaw 0, because atan2(-1, 0) is -π/2.
        /// </summary>
        private void GetMouseLookVectorOld(Point pixel, out float yaw, out float pitch, out Quaternion yawRotation)
        {
            Camera camera = Camera.Instance;
            Renderer3D renderer = _RenderHost.Renderer;
            float ndcX = 2f * pixel.X * InvViewportSize.X - 1f;
            float ndcY = 1f - 2f * pixel.Y * InvViewportSize.Y;
            Vector3 up = renderer.FrustumNearSize.Y * camera.Up;
            Vector3 right = renderer.FrustumNearSize.X * camera.Right;
            Vector3 ray = camera.Forward * renderer.FrustumNearFar.X + ndcX * right + ndcY * up;
            ray.Normalize();
            double horizontal = Math.Sqrt(ray.X * ray.X + ray.Z * ray.Z);
            pitch = (float)Math.Atan2(ray.Y, horizontal);
            yaw = -(float)(Math.PI / 2 + Math.Atan2(ray.Z, ray.X));
            yawRotation = Quaternion.FromAxisAngle(Vector3.UnitY, yaw);
        }

        /// <summary>
        /// Returns the ground coordinate a pan maps to: a point r units ahead of p using only the
        /// yaw rotation. Below the horizon, r is the height over tan(-pitch), where a ray at that
        /// pitch meets flat ground, with height at least 10 (written back through o) and tangent at
        /// least 0.2. Example: height 500 at pitch -0.5 rad gives about 916. Above the horizon, r
        /// grows linearly with 0.9 minus the start pitch and tangent, and falls back to p itself
        /// when not positive.
        /// </summary>
        private Coordinate GetMousePullback(Vector3 p, Quaternion rotq, float pitchRads, ref float o)
        {
            DragState m = _DragParams;
            float h = 0;
            float q = (float)Math.Tan(-pitchRads);
            float r;
            if (m.IsAboveHorizon)
            {
                h = 0.9f - (m.Pitch + q);
                r = h * _MaxGlideDist;
                if (r <= 0)
                {
                    rotq = Quaternion.Identity;
                    r = 0;
                }
            }
            else
            {
                if (q < 0.2f)
                {
                    h = 0.2f - q;
                    q = 0.2f;
                }

                if (o < 10)
                    o = 10;
                r = o / q;
                // The direct distance is capped by both limits first; only then does the shortfall
                // of a shallow tangent below 0.2 add a linear run beyond the cap.
                if (r > _MaxDistForMouseMove)
                    r = _MaxDistForMouseMove;
                if (r > _MaxGlideDist)
                    r = _MaxGlideDist;
                if (h > 0)
                    r += h * _MaxGlideDist;
            }

            Vector3 a = Vector3.Transform(new Vector3(0, 0, -r), rotq);

            Vector3 glideLocation = p + a;
            return Terrain3D.Instance.GetCoordinate(glideLocation);
        }

        /// <summary>
        /// Suppressed clicks are ignored, and every handled click suppresses further ones until the
        /// next press. A left click outside the viewport, trimmed by a 30 or 45 pixel strip on the
        /// map side in split view, deactivates the mode; inside it opens the context menu. Any
        /// other button first cancels a pending settings click; otherwise, if the press found a
        /// ground anchor at least 0.12 rad below level, it opens the airport panel there.
        /// </summary>
        public void OnClick(Point mouseLoc, bool isLeftMouseButton)
        {
            if (_SuppressClick)
                return;
            LastClickLocation = mouseLoc;
            if (isLeftMouseButton)
            {
                int border = Constants.IsCompactLayout ? 30 : 45;
                Rectangle bounds = ViewportBounds;
                if (!IsFullScreen)
                {
                    if (Constants.IsLandscapeMode)
                        bounds.Width -= border;
                    else
                        bounds.Height -= border;
                }
                if (!bounds.Contains(mouseLoc))
                {
                    Log.Info(StringTable.Lookup(117631), mouseLoc, bounds);
                    Deactivate();
                }
                else
                {
                    Log.Info(StringTable.Lookup(117668));
                    ShowContextMenu(mouseLoc);
                }
            }
            else
            {
                Log.Info(StringTable.Lookup(117641), AppServices.AppSettings.IsAwaitingClick, _DragParams.IsHandled);
                if (AppServices.AppSettings.IsAwaitingClick)
                {
                    AppServices.AppSettings.CancelAwaitingClick();
                }
                else if (_DragParams.IsHandled && _DragParams.Pitch <= -0.12f)
                {
                    // Search radius is 1500 ft plus 7% of the ray distance; a ray of 10000 gives
                    // 2200 ft. At most one airport is requested, and the panel opens at the anchor
                    // even when none is found.
                    Distance CLICK_THRESH_CLOSE_ENOUGH =
                        Distance.FromFeet(1500 + (int)(_DragParams.TerrainHeight * 0.07f));
                    List<Airport.SearchResult> airportsByLocation = NavDB.Find.AirportsByLocation(
                        _DragParams.AnchorLocation, CLICK_THRESH_CLOSE_ENOUGH, 1, false, false);
                    object airport = (airportsByLocation.Count > 0) ? airportsByLocation[0].Airport : null;
                    AirportMapLayer.ShowPanel(_DragParams.AnchorLocation, airport, false, false);
                }
            }
            _SuppressClick = true;
        }

        /// <summary>
        /// Builds a fresh menu at the pointer each time and remembers the location, so the toggle
        /// handlers can reopen it there after changing a setting. The view reset item appears,
        /// highlighted, only when the camera is aimed manually and the follower is not tracking the
        /// aircraft. Check images reflect the fullscreen and panning states at the moment the menu
        /// is built.
        /// </summary>
        public void ShowContextMenu(Point mouseLoc)
        {
            _LastClickLoc = mouseLoc;

            _ContextMenu = new lorriRo.Application.PopupMenu("Efis Mode", Coordinate.Null, mouseLoc, null);
            if (!Camera.AutoUpdatePitchYaw && !CameraFollower.Instance.isTrackingOwnship)
            {
                _ContextMenu.AddItem("Output Vision Through: " + StringTable.Lookup(117703), null, OnClickChangeView);
                _ContextMenu.HighlightLastItem();
            }

            _ContextMenu.AddItem("New!!! Peek into X-Plane", "info.png", OnClickWindows);

            _ContextMenu.AddItem("Want More Terrain Details?", _ContextMenu.CheckImage(IsFullScreen), OnClickFullscreen);
            _ContextMenu.AddItem("Allow panning while moving - EXPERT ONLY!", 
                _ContextMenu.CheckImage(IsPanningAllowedWhileMoving), OnClickPanning);
            Settings3D.UI.AddToggleItem(_ContextMenu, "Show traffic",
                Settings3D.Instance.ShowTraffic, OnClickTraffic,
                Settings3D.UI.ShowTrafficMenuAtCursor);
            Settings3D.UI.AddToggleItem(_ContextMenu, "Show routes",
                Settings3D.Instance.ShowRoute, OnClickShowRoute,
                Settings3D.UI.ShowRouteMenuAtCursor);
            _ContextMenu.AddItem("Configure Terrain Settings", "IF_3DViewport", Settings3D.UI.ConfigureSettings);
            _ContextMenu.Show();
        }

        /// <summary>
        /// Flips and saves the route setting, rebuilds the 3D content, requests a camera snap and
        /// reopens the menu at the stored click location rather than the clickLoc argument.
        /// </summary>
        private void OnClickShowRoute(Coordinate coord, Point clickLoc, object obj)
        {
            Settings3D.Instance.ShowRoute = !Settings3D.Instance.ShowRoute;
            Settings3D.Instance.Save();
            Renderer3D.Instance.RebuildContent();
            CameraFollower.Instance.snapPending = true;
            ShowContextMenu(_LastClickLoc);
        }

        /// <summary>
        /// Same sequence as the route toggle, applied to the traffic setting.
        /// </summary>
        private void OnClickTraffic(Coordinate coord, Point clickLoc, object obj)
        {
            Settings3D.Instance.ShowTraffic = !Settings3D.Instance.ShowTraffic;
            Settings3D.Instance.Save();
            Renderer3D.Instance.RebuildContent();
            CameraFollower.Instance.snapPending = true;
            ShowContextMenu(_LastClickLoc);
        }

        /// <summary>
        /// Resets facing to zero, releases the follower's altitude hold and returns pitch and yaw
        /// to automatic control.
        /// </summary>
        private void OnClickChangeView(Coordinate coord, Point clickLoc, object obj)
        {
            Camera.Instance.Facing = 0;

            CameraFollower.Instance.snapPending = true;
            CameraFollower.Instance.ReleaseAltitudeHold();
            Camera.AutoUpdatePitchYaw = true;
        }

        /// <summary>
        /// Flips the static option without rebuilding the menu, so its check image changes the next
        /// time the menu is opened.
        /// </summary>
        private void OnClickPanning(Coordinate coord, Point clickLoc, object obj)
        {
            IsPanningAllowedWhileMoving = !IsPanningAllowedWhileMoving;
        }

        /// <summary>
        /// Selecting this item only deactivates the 3D view.
        /// </summary>
        private void OnClickWindows(Coordinate coord, Point clickLoc, object obj)
        {
            Deactivate();
        }

        private void OnClickFullscreen(Coordinate coord, Point clickLoc, object obj)
        {
            ToggleFullscreen();
        }

        /// <summary>
        /// The switch is queued on EfisRenderHost.MainThreadActions instead of running inside the
        /// menu callback.
        /// </summary>
        public void ToggleFullscreen()
        {
            EfisRenderHost.MainThreadActions += OnClickFullscreen2;
        }

        /// <summary>
        /// Order matters: flip the flag, resize the viewport, give the renderer the new size and
        /// rebuild it. Only a return to split view flags the map changed. Instruments then reload,
        /// and LastPitch is reset to its sentinel so the next Overlay.Render recomputes the visible
        /// ladder range.
        /// </summary>
        private void OnClickFullscreen2()
        {
            IsFullScreen = !IsFullScreen;
            ResizeViewport();
            _RenderHost.Renderer.OnContextResize(ViewportBounds.Size);
            _RenderHost.RebuildRenderer();
            if (!IsFullScreen)
                AviationMap.Instance.SetMapChanged("Close full screen");
            LoadInstrumentSettings();
            EnsureInstrumentGroup();
            Overlay.LastPitch = -999;
        }

        /// <summary>
        /// Goes through the ViewportBounds setter, so an unchanged rectangle leaves the cached
        /// reciprocals as they are.
        /// </summary>
        public void SetBounds(int x, int y, int width, int height)
        {
            ViewportBounds = new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Portrait: horizontal center, 11/16 of the way down, e.g. (240, 550) on 480x800.
        /// Landscape: three quarters across at half height, e.g. (600, 240) on 800x480, the middle
        /// of the map half.
        /// </summary>
        public Point GetModifiedScreenCenter()
        {
            if (Constants.IsPortraitMode)
                return new Point(Constants.Width >> 1, (Constants.Height >> 4) * 11);
            return new Point(((Constants.Width>> 2) * 3), Constants.Height >> 1);
        }

        /// <summary>
        /// Projects the map at full-screen size with its current zoom, center, scale and rotation,
        /// then shifts the screen center by the focal offset. Example: landscape 800x480 with a
        /// 400-wide split and the aircraft kept centered gives an offset of (-200, 0) and a focal
        /// point of (600, 240).
        /// </summary>
        public Point GetScreenFocalPoint(out Coordinate coord)
        {
            AviationMap map = AviationMap.Instance;
            if (_MyZoomFocalProjection == null)
                _MyZoomFocalProjection = map.Projection.Clone(true);
            _MyZoomFocalProjection.PreCompute(map.ZoomLevel, map.CenterLocation,
                Constants.Width, Constants.Height,
                map.CurrentMap.MapInfo.PixelsPerMeter, map.Scale, map.Rotation);
            Point offset = GetScreenFocalOffset();
            Point focalPoint = new Point((Constants.Width >> 1) - offset.X, (Constants.Height >> 1) - offset.Y);
            coord = _MyZoomFocalProjection.ScreenXYToCoord(focalPoint.X, focalPoint.Y);
            return focalPoint;
        }
        /// <summary>
        /// Same focal-point computation for a supplied zoom, center and scale instead of the map's
        /// current ones; rotation still comes from the map.
        /// </summary>
        public Coordinate GetScreenFocalLocation(int newZoom, Coordinate newCenter, int newScale)
        {
            AviationMap map = AviationMap.Instance;
            if (_MyZoomFocalProjection == null)
                _MyZoomFocalProjection = map.Projection.Clone(true);
            _MyZoomFocalProjection.PreCompute(newZoom, newCenter, newScale, map.Rotation);
            Point offset = GetScreenFocalOffset();
            Point focalPoint = new Point((Constants.Width >> 1) - offset.X, (Constants.Height >> 1) - offset.Y);
            return _MyZoomFocalProjection.ScreenXYToCoord(focalPoint.X, focalPoint.Y);
        }

        /// <summary>
        /// Offsets are negative, so subtracting them moves the focal point toward the map half.
        /// Example, landscape 800x480, split width 400, aircraft not centered: (-200, (-480)
        /// &gt;&gt; 3) = (-200, -60), giving focal y 300. Portrait 480x800 not centered: -(200 +
        /// 50) = -250, giving focal y 650.
        /// </summary>
        public Point GetScreenFocalOffset()
        {
            Point focalOffset;
            if (Constants.IsPortraitMode)
            {
                int sizeY = FullScreenBounds.Height;
                int mapHeight = Constants.Height - sizeY;
                if (AppState.AppSettings.KeepAircraftCenteredInFlight)
                    focalOffset = new Point(0, -(sizeY / 2));
                else
                    focalOffset = new Point(0, -(sizeY / 2 + (mapHeight >> 3)));
            }
            else
            {
                int sizeX = FullScreenBounds.Width;
                if (AppState.AppSettings.KeepAircraftCenteredInFlight)
                    focalOffset = new Point(-sizeX / 2, 0);
                else
                    focalOffset = new Point(-sizeX / 2, -Constants.Height >> 3);
            }
            return focalOffset;
        }

        /// <summary>
        /// The static members render the 3D attitude overlay shared by all instances; each instance
        /// only draws the 2D split border for its own EfisMode.
        /// </summary>
        public class Overlay
        {
            /// <summary>
            /// Holds the Terrain3D.YScale value the ladder pitch positions were last computed for.
            /// </summary>
            private static float knownPitch;
            /// <summary>
            /// minPitch and maxPitch bound the run of ladder slots drawn each frame.
            /// </summary>
            private static int minPitch;
            private static int maxPitch;
            private static NumbersBatch numbers;
            /// <summary>
            /// Center slot of the 35-entry ladder arrays; the horizon sits here and each 10-degree
            /// rung is two slots away, with half rungs in between.
            /// </summary>
            private const int hcWidth = 17;
            private EfisMode em;

            private static EfisComponent3D squareMapInside;
            private static EfisComponent3D squareCompassInside;
            private static EfisComponent3D verticalSpeedBoard;
            private static EfisComponent3D airplaneImage;
            private static EfisComponent3D crosshairImage;
            private static EfisComponent3D[] pitchLinesWhole;
            private static EfisComponent3D[] pitchLinesHalf;
            private static EfisComponent3D[] pitchLinesBack;
            private static EfisComponent3D[] pitchNumbersLeftOrRight;
            private static EfisComponent3D[] pitchNumbersLeftAndRight;

            private Point[] _BorderPoints = new Point[2];

            /// <summary>
            /// The -999 sentinel never equals a real pitch, so setting it forces Render to
            /// recompute the ladder range.
            /// </summary>
            public static float LastPitch = -999f;

            public Overlay(EfisMode em)
            {
                this.em = em;
            }

            /// <summary>
            /// Builds the content on the first call and refreshes pitch positions when YScale
            /// changes. It draws nothing, and hides the arc, unless the view tracks the aircraft;
            /// the arc itself shows only when no mouse is down on the view and pitch and yaw are
            /// automatic. The visible ladder range is recomputed only when the camera pitch
            /// changes.
            /// </summary>
            public static void Render(Matrix4 mvp)
            {
                if (squareMapInside == null)
                {
                    InitializeContent();
                    knownPitch = Terrain3D.YScale;
                }
                else if (knownPitch != Terrain3D.YScale)
                {
                    knownPitch = Terrain3D.YScale;
                    RefreshArraysForRenderStart(
                        pitchLinesWhole, pitchLinesHalf,
                        pitchLinesBack, pitchNumbersLeftAndRight, pitchNumbersLeftOrRight
                    );
                }

                bool isMouseDown = AviationMap.Instance.IsMouseDownOnEFIS;
                if (!EfisMode.IsTrackingOwnship)
                {
                    EFIS.IsShowingArc = false;
                    return;
                }
                EFIS.IsShowingArc = !isMouseDown && Camera.AutoUpdatePitchYaw;

                Camera cam = Camera.Instance;
                EfisComponent3D.UpdateParameters(cam.Pitch, cam.Roll);
                if (cam.Pitch != LastPitch)
                {
                    LastPitch = cam.Pitch;

                    float pitchDistOfOverlay = cam.UnscaledPitch * 57.295776f;
                    // Five degrees per slot: 10 degrees up gives slot 17 + 2 = 19; the result is
                    // clamped to 0..34.
                    int pitchIndex = hcWidth + (int)Math.Round(pitchDistOfOverlay * 0.2f);
                    pitchIndex = MathUtil.Clamp(pitchIndex, 0, 34);
                    // Half-height of the visible window, as (230 - 40/aspect) over the component
                    // distance, doubled when the arc is hidden; the walks below keep the slots
                    // whose pitch positions fall within the camera pitch plus or minus this value.
                    float startDist = (230f - 40f / Renderer3D.Instance.AspectRatio) / EfisComponent3D.Distance;
                    if (!EFIS.IsShowingArc)
                        startDist *= 2;
                    float topPitch = cam.Pitch + startDist;
                    float endDist = cam.Pitch - startDist;
                    maxPitch = pitchIndex + 1;
                    while (maxPitch < 34 && pitchLinesWhole[maxPitch].PitchPosition < topPitch)
                        maxPitch++;
                    maxPitch--;
                    minPitch = pitchIndex - 1;
                    while (minPitch >= 0 && pitchLinesWhole[minPitch].PitchPosition > endDist)
                        minPitch--;
                    minPitch++;
                    // The slots beside the horizon switch between the original half rungs kept in
                    // pitchLinesBack and the pitchLinesHalf pieces, depending on whether slot 19's
                    // pitch position is below startDist.
                    EfisComponent3D[] sideRulers = pitchLinesWhole[19].PitchPosition < startDist ? pitchLinesBack : pitchLinesHalf;
                    pitchLinesWhole[hcWidth - 1] = sideRulers[0];
                    pitchLinesWhole[hcWidth + 1] = sideRulers[1];
                }

                // Every overlay draw is bracketed by OnBeforeRender and OnAfterRender.
                EfisComponent3D.OnBeforeRender(cam.Pitch);
                for (int i = minPitch; i <= maxPitch; i++)
                    pitchLinesWhole[i].Render();
                if (EFIS.IsShowingArc)
                {
                    squareMapInside.Render();
                    squareCompassInside.Render();
                    verticalSpeedBoard.Render();
                    airplaneImage.Render();
                }
                // Numbers exist only at whole-rung slots, so the null test skips half rungs and
                // the horizon; InitializeContent fills both number arrays at the same slots.
                for (int idx = minPitch; idx <= maxPitch; idx++)
                {
                    EfisComponent3D placard = pitchNumbersLeftOrRight[idx];
                    if (placard != null)
                    {
                        placard.Render();
                        pitchNumbersLeftAndRight[idx].Render();
                    }
                }
                crosshairImage.Render();
                EfisComponent3D.OnAfterRender();
            }

            /// <summary>
            /// Takes any number of arrays and updates each non-null component's pitch position;
            /// empty slots in the number arrays are skipped.
            /// </summary>
            private static void RefreshArraysForRenderStart(params EfisComponent3D[][] arrays)
            {
                foreach (EfisComponent3D[] array in arrays)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        EfisComponent3D c = array[i];
                        if (c != null)
                            c.UpdatePitchPosition();
                    }
                }
            }

            /// <summary>
            /// SizeScalar is set before each group of components is created. The loop fills the
            /// 35-slot ladder: for i from 1 to 8, whole rungs at positions ±10i in slots 17±2i with
            /// numbers at both sides; for i from 0 to 8, half rungs at ±(10i+5) in slots 17±(2i+1),
            /// so i = 8 reaches slots 34 and 0.
            /// </summary>
            private static void InitializeContent()
            {
                float width = 1.5f;
                squareMapInside = new EfisComponent3D.Arc();
                EfisComponent3D.SizeScalar = width * 0.6f;
                squareCompassInside = new EfisComponent3D.Stationary("efis_flight.png", -1f, (EfisComponent3D.ArcTopY - 28) / EfisComponent3D.SizeScalar, 32f, 32f);
                EfisComponent3D.SizeScalar = width * 0.7f;
                verticalSpeedBoard = new EfisComponent3D.Stationary("efis_flight.png", -160f, 5f, 120f, 10f, 256, 2, 236, 252, 254);
                airplaneImage = new EfisComponent3D.Stationary("efis_flight.png", 160f, 5f, 120f, 10f, 256, 252, 236, 2, 254);
                crosshairImage = new EfisComponent3D.Stationary("efis_flight.png", 0f, 10f, 20f, 20f, 256, 1, 97, 18, 114);
                pitchLinesWhole = new EfisComponent3D[35];
                pitchLinesHalf = new EfisComponent3D[2];
                pitchLinesBack = new EfisComponent3D[2];
                pitchNumbersLeftOrRight = new EfisComponent3D[35];
                pitchNumbersLeftAndRight = new EfisComponent3D[35];

                const int hLSize = 45;
                const int hRSize = 31;

                EfisComponent3D.SizeScalar = width * 0.6f;
                for (int i = 0; i <= 8; ++i)
                {
                    int pos = i * 10;
                    // Number sprites come from a grid with 45 by 31 spacing, column (i-1)%4 and
                    // row (i-1)/4; these values are used only when i is not 0.
                    int pitch1 = 1 + hLSize * ((i - 1) % 4);
                    int pitchy = 1 + hRSize * ((i - 1) / 4);
                    int pitch = hcWidth + (i * 2);
                    int pitchDown = hcWidth - (i * 2);
                    if (i != 0)
                    {
                        pitchLinesWhole[pitch] = new EfisComponent3D.Stationary("efis_flight.png", true, pos, 0f, 4f, 152f, 8f, 256, 26, 74, 178, 82);
                        pitchLinesWhole[pitchDown] = new EfisComponent3D.Stationary("efis_flight.png", true, -pos, 0f, 4f, 152f, 8f, 256, 26, 74, 178, 82);
                        pitchNumbersLeftOrRight[pitch] = new EfisComponent3D.Stationary("efis_flight.png", true, pos, -110f, 14f, 36f, 27f, 256, pitch1, pitchy, pitch1 + 37, pitchy + 28);
                        pitchNumbersLeftAndRight[pitch] = new EfisComponent3D.Stationary("efis_flight.png", true, pos, 110f, 14f, 36f, 27f, 256, pitch1, pitchy, pitch1 + 37, pitchy + 28);
                        pitchNumbersLeftOrRight[pitchDown] = new EfisComponent3D.Stationary("efis_flight.png", true, -pos, -110f, 14f, 36f, 27f, 256, pitch1, pitchy, pitch1 + 37, pitchy + 28);
                        pitchNumbersLeftAndRight[pitchDown] = new EfisComponent3D.Stationary("efis_flight.png", true, -pos, 110f, 14f, 36f, 27f, 256, pitch1, pitchy, pitch1 + 37, pitchy + 28);
                    }
                    pitchLinesWhole[pitch + 1] = new EfisComponent3D.Stationary("efis_flight.png", true,
                        pos + 5, 0f, 3f, 89f, 6f, 256, 26, 89, 115, 95);
                    pitchLinesWhole[pitchDown - 1] = new EfisComponent3D.Stationary("efis_flight.png", true, -(pos + 5), 0f, 3f, 89f, 6f, 256, 26, 89, 115, 95);
                }
                pitchLinesHalf[0] = new EfisComponent3D.Stationary("efis_flight.png", true, -5f, 0f, 15f, 155f, 30f, 256,
                    28, 106, 183, 136);
                pitchLinesHalf[1] = new EfisComponent3D.Stationary("efis_flight.png", true, 5f, 0f, 15f, 155f, 30f, 256, 28, 106, 183, 136);
                // The original half rungs in slots 16 and 18 are kept here before Render may swap
                // in the pitchLinesHalf pieces; slot 17 then gets the long horizon line.
                pitchLinesBack[0] = pitchLinesWhole[16];
                pitchLinesBack[1] = pitchLinesWhole[18];
                pitchLinesWhole[17] = new EfisComponent3D.Stationary("efis_flight.png", true, 0.0000001f, 0f, 2f, 4000f, 4f, 256, 6, 220, 249, 235);
                numbers = new NumbersBatch();
                numbers.AddDigit(0, 0f, 0f, 2f);
            }

            /// <summary>
            /// Draws the split line on the viewport's last pixel row in portrait or last column in
            /// landscape: a 4-wide line in the outer color, then a 2-wide line in the inner color
            /// over it, the colors swapping in night mode. A null bitmap only logs a warning.
            /// </summary>
            public void DrawBorder(BitmapData destData)
            {
                if (destData == null)
                {
                    Log.WarnLimited(StringTable.Lookup(117418));
                    return;
                }
                if (Constants.IsPortraitMode)
                {
                    _BorderPoints[0] = new Point(0, em.ViewportBounds.Height - 1);
                    _BorderPoints[1] = new Point(Constants.Width, em.ViewportBounds.Height - 1);
                }
                else
                {
                    _BorderPoints[0] = new Point(em.ViewportBounds.Width - 1, 0);
                    _BorderPoints[1] = new Point(em.ViewportBounds.Width - 1, Constants.Height);
                }
                ImageUtility.Color565 outerColor = AppState.IsNightMode ? ImageUtility.Color565.LightestGray : ImageUtility.Color565.Black;
                ImageUtility.Color565 innerColor = AppState.IsNightMode ? ImageUtility.Color565.Black : ImageUtility.Color565.White;
                ImageUtility.DrawLines(destData, outerColor, _BorderPoints, 4, false);
                ImageUtility.DrawLines(destData, innerColor, _BorderPoints, 2, false);
            }
        }

        /// <summary>
        /// A single instance is reused for every gesture: ProcessMouse overwrites its start values
        /// and anchor, and OnMouseMove and OnClick read them.
        /// </summary>
        private class DragState
        {
            /// <summary>
            /// False while a pan has no valid ground anchor; OnMouseMove ignores moves and OnClick
            /// skips the airport search while it is false.
            /// </summary>
            public bool IsHandled;
            public bool IsAboveHorizon;
            public Point MouseLocation;
            public float Azimuth;
            public float Pitch;
            public float StartPitch;
            public float StartFacing;
            public Coordinate StartCenter;
            public Vector3 StartPosition;
            public Coordinate StartLocation;
            public float StartHeight;
            /// <summary>
            /// Distance travelled along the pointer ray, not a terrain elevation.
            /// </summary>
            public float TerrainHeight;
            /// <summary>
            /// Ground coordinate grabbed at the start of a pan; OnClick also opens the airport
            /// panel here.
            /// </summary>
            public Coordinate AnchorLocation;
            /// <summary>
            /// Scaled ground elevation at the ray's stopping point, subtracted from StartHeight to
            /// get the pan height.
            /// </summary>
            public float BaseHeight;
        }
    }
}
