/*
 * Hosts the aviation map in the main window, turns WPF mouse, wheel and touch-manipulation events
 * into calls on the AviationMap controller, and drives redraws from a Windows Forms timer. Every
 * screen position passes through CvConv, which scales it into map pixels and records it as
 * iMouseEventArgs.LastMousePosition before it reaches the controller. A touch manipulation starts
 * as a mouse-down, its deltas feed the EFIS, the measure tool or pinch start/update events, and
 * its completion ends any pinch and sends a mouse-up. Flags such as _isPinching, _isMultiTouch and
 * _haveStartedPinch carry gesture state from one manipulation event to the next. OnRender blits
 * the controller's merged image and schedules a later SetDirty when an animator or the measure
 * tool reports more to draw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using lorriRo.Forms;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows;
using Color = System.Drawing.Color;
using SystemColors = System.Drawing.SystemColors;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Math = System.Math;

namespace lorriRo.Controls
{
    public class AviationMapControl : UserControl_Win
	{
		#region Singleton

		/// <summary>
		/// Assigned in InitializeComponent, so it holds the most recently constructed control and
		/// is null before any is built.
		/// </summary>
		private static AviationMapControl _this;
	    public static AviationMapControl Instance
		{
			get { return _this; }
			private set
			{
				_this = value;
			}
		}

		#endregion

		/// <summary>
		/// Re-entry guard for the render step of _drawMapTimerOnTick, which sets it and clears it
		/// in its finally block.
		/// </summary>
		private bool _onTick;
		public Timer _DrawMapTimer;
		public AviationMap Controller;
		/// <summary>
		/// True from the first wheel step until OnNextMapRender runs; while it is set, _mouseCoord
		/// holds the tracker position that will be restored.
		/// </summary>
		private bool _isCenteredZoom;
		private Coordinate _mouseCoord;
		private bool _isPinching;
		private bool _isMultiTouch;
		private PinchEventArgs _currentPinch;
		private bool _mouseActiveOnEFIS;
		private bool _haveStartedPinch;
		/// <summary>
		/// Time of the last dispatched mouse move, used with _nextDeferredMouseMoveTime to throttle
		/// moves in OnMouseMove.
		/// </summary>
		private Time _timeSinceLastMouseMoveEvent;
		private Time _nextDeferredMouseMoveTime;
		private System.Drawing.Point _lastMousePosition;
		/// <summary>
		/// Set at the end of every tick that reaches rendering; earlier ticks are skipped unless
		/// the map is in quick draw mode.
		/// </summary>
		private Time _earliestNextDraw;
		
		/// <summary>
		/// Makes this control the window content and lets the window size itself to it, so the
		/// window takes the Constants.Width by Constants.Height size set in InitializeComponent.
		/// </summary>
		public void Configure()
		{
			Location = new System.Drawing.Point(0, 0);
			Name = "AviationMapControl";
			MainWindow2.Instance.Window.Content = this;
			MainWindow2.Instance.Window.SizeToContent = SizeToContent.WidthAndHeight;
		}

		/// <summary>
		/// Touch points in WPF units, refilled on every manipulation delta; _isMouseDraggingPath
		/// reads entries 0 and 1.
		/// </summary>
		private List<Point> _currentMouseSketchTouches = new List<Point>();

		public AviationMapControl(AviationMap controller)
		{
			Controller = controller;
			InitializeComponent();
			_onTick = false;

			this.MouseDown += OnMouseDown;
			this.MouseUp += OnMouseUp;
			this.MouseMove += OnMouseMove;
			this.MouseWheel += OnMouseWheel;
			this.IsManipulationEnabled = true;
		}

		void OnMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// The wheel is ignored while AppState.IsLoading is true. In that state the method
			// returns at once.
			if (AppState.IsLoading)
				return;

			var tracker = AppState.MapEventRouter.Tracker;
			Coordinate initialZoomPoint = tracker.CurrentPosition;
			// On the first wheel step since the last render, the tracker position is saved and
			// OnNextMapRender is subscribed so it can put the tracker back; further steps before
			// that render neither save nor subscribe again.
			if (!_isCenteredZoom)
			{
				_isCenteredZoom = true;
				_mouseCoord = tracker.CurrentPosition;
				AviationMap.Instance.OnNextMapRender += OnNextMapRender;
			}

			try
			{
				// Set a zoom point only when the tracker has none
				if (initialZoomPoint.IsNull)
				{
					System.Drawing.Point mousePosition;
					Coordinate projectPoint;

					// Compute projection to zoom around
					if (!AviationMap.Instance.TrackingAirplane
						&& EFIS.Instance.AllowMouseCursorFocusOnZoom())
					{
						mousePosition = CvConv(e.GetPosition(null));
						projectPoint = AviationMap.Instance.Projection.ScreenXYToCoord(mousePosition.X, mousePosition.Y);

						// Commit zoom
						tracker.SetPosition(projectPoint, "fiXMouseEvents.cs::OnMouseWheel");
					}
				}

				// A positive Delta calls ZoomByStep(true) and a negative one ZoomByStep(false); a
				// zero Delta changes nothing.
				if (e.Delta > 0)
				{
					AppState.MapEventRouter.ZoomByStep(true);
				}
				else if (e.Delta < 0)
				{
					AppState.MapEventRouter.ZoomByStep(false);
				}
			}
			catch (System.Exception exc)
			{
				Log.Warn("Error in {0}", exc.Message);
			}
		}

		/// <summary>
		/// Clears the centered-zoom flag and restores the tracker position saved by the first wheel
		/// step.
		/// </summary>
		void OnNextMapRender()
		{
			_isCenteredZoom = false;
			AppState.MapEventRouter.Tracker.SetPosition(_mouseCoord, "fiXMouseEvents.cs::OnNextMapRender");
		}

		/// <summary>
		/// A touch start is treated as a mouse-down at the manipulation origin; Handled is set
		/// before the base call.
		/// </summary>
		protected override void OnManipulationStarted(ManipulationStartedEventArgs e)
		{
		    System.Drawing.Point mousePosition;
			try
			{
				e.Handled = true;
				mousePosition = CvConv(e.ManipulationOrigin);
				HandleMouseDown(mousePosition);
				base.OnManipulationStarted(e);
			}
			catch (System.Exception exc)
			{
				Log.Error("xxx", exc);
			}
		}


		/// <summary>
		/// Resets the pinch and multi-touch flags so each new gesture starts as a single touch.
		/// </summary>
		void HandleMouseDown(System.Drawing.Point position)
		{
			_isPinching = false;
			_isMultiTouch = false;
			Controller.OnMouseDown(StringTable.Lookup(114688), new iMouseEventArgs(position.X, position.Y));
		}

		private AviationMap.MeasureTool _measureTool
		{
			get { return AviationMap.MeasureTool.Instance; }
		}



		void GetCurrentMouseSketchTouches(IEnumerable<IManipulator> manipulators)
		{
			_currentMouseSketchTouches.Clear();
			foreach (var manip in manipulators)
			{
				var touch = manip.GetPosition(null);
				_currentMouseSketchTouches.Add(touch);
			}
		}

		/// <summary>
		/// Returns true only on the delta where the touch count crosses between one and several, or
		/// false after an exception. It also routes multi-touch input to the EFIS when the mouse
		/// went down there, and otherwise to the measure tool.
		/// </summary>
		private bool _isMouseDraggingPath()
		{
			System.Drawing.Point mousePosition;
			EFIS efis;
			System.Drawing.Point currentLoc, previousLoc;
			bool result;
			try
			{
				bool isPinchDrag = false;
				// Example: a second finger lands after one, so isNowMultiTouch is true,
				// _isMultiTouch was false, multiTouchChanged is true and isPinchDrag becomes true.
				bool isNowMultiTouch = _currentMouseSketchTouches.Count > 1;
				bool multiTouchChanged = isNowMultiTouch != _isMultiTouch;
				if (multiTouchChanged)
				{
					_isMultiTouch = isNowMultiTouch;
					AviationMap.Instance.IsMultiTouch = _isMultiTouch;
					if (_isMultiTouch)
					{
						_haveStartedPinch = false;
						isPinchDrag = true;
						Log.Info(StringTable.Lookup(114694), isPinchDrag, _measureTool.DraggedPointIndex, _measureTool.IsAcceptingUpdates);
						// When a second finger lands while a measure-tool point above index 0 is
						// being dragged, the tool is deactivated.
						if (isPinchDrag
							&& _measureTool.DraggedPointIndex > 0)
						{
							_measureTool.IsActive = false;
						}
					}
					else
					{
						// Going back to a single touch deactivates the measure tool and lifts the
						// mouse state through SetMouseStateUp.
						Log.Info(StringTable.Lookup(114719), isPinchDrag);
						_measureTool.IsActive = false;
						SetMouseStateUp();
					}
				}

				if (!_isMultiTouch)
				{
					// Forget the EFIS mouse state after the last touch is released
					_mouseActiveOnEFIS = false;
				}
				else if (AviationMap.Instance.IsMouseDownOnEFIS)
				{
					_measureTool.IsActive = false;
					try
					{
						mousePosition = CvConv(_currentMouseSketchTouches[0]);
						iMouseEventArgs.LastMousePosition = mousePosition;
						efis = EFIS.Instance;

						if (isPinchDrag
							|| _mouseActiveOnEFIS
							|| efis.IsLeftMouse)
						{
							// Each qualifying delta toggles _mouseActiveOnEFIS and sends a
							// mouse-down to the EFIS; when none of the three conditions holds, the
							// first touch is forwarded as a move.
							_mouseActiveOnEFIS = !_mouseActiveOnEFIS;
							efis.OnMouseDown(mousePosition, false);
						}
						else
						{
							efis.OnMouseMove(mousePosition);
						}
					}
					catch (System.Exception exc)
					{
						Log.ErrorLimited(StringTable.Lookup(114796), isPinchDrag, exc);
					}
				}
				else if (multiTouchChanged || _measureTool.IsAcceptingUpdates)
				{
					try
					{
						// _isMultiTouch is true on this branch, so there are at least two touches
						// and both indices exist.
						currentLoc = CvConv(_currentMouseSketchTouches[0]);
						previousLoc = CvConv(_currentMouseSketchTouches[1]);
						iMouseEventArgs.LastMousePosition = currentLoc;
						_measureTool.DraggedPointIndex = 0;
						_measureTool.UpdatePoints(isPinchDrag, currentLoc, previousLoc);
					}
					catch (System.Exception exc)
					{
						Log.ErrorLimited(StringTable.Lookup(114877), isPinchDrag, exc);
					}

					if (_isPinching && _measureTool.IsActive)
					{
						SetMouseStateUp();
					}
				}

				result = multiTouchChanged;
			}
			catch (System.Exception exc)
			{
				Log.Warn("Error in {0}", exc.Message);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Ends a pinch locally and in the map: clears _isPinching, lifts MapSuppressed, releases
		/// the map's mouse state and leaves quick draw mode.
		/// </summary>
		void SetMouseStateUp()
		{
		    _isPinching = false;
			AppState.MapEventRouter.MapSuppressed = false;
            AppState.Map.SetMouseStateUp();
			AppState.Map.QuickDrawMode = false;
		}

		protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
		{
			e.Handled = true;
			var position = CvConv(e.ManipulationOrigin);
			GetCurrentMouseSketchTouches(e.Manipulators);
			// CumulativeManipulation.Scale is a Vector, and its Length is passed on; for an even
			// scale s on both axes that length is s·√2.
			var zoom = e.CumulativeManipulation.Scale;
			HandleMouseMovementDuringScaleOrTranslate(position, zoom.Length, e.Complete);
			base.OnManipulationDelta(e);
		}

		/// <summary>
		/// Checks run in a fixed order: a change in touch count, then an EFIS touch, then a single
		/// touch, which becomes a plain mouse move. Only a multi-touch pinch that the measure tool
		/// does not take over reaches the pinch logic.
		/// </summary>
		void HandleMouseMovementDuringScaleOrTranslate(System.Drawing.Point position, double scale, System.Action complete)
		{
			double diagonalScale;
			try
			{
				if (_isMouseDraggingPath())
				{
					_isPinching = false;
					if (!AviationMap.Instance.IsSketchMode)
					{
						Controller.CancelMouseDown("fiXAviationMapControl.cs::HandleMouseMovementDuringScaleOrTranslate drag handle");
					}
					if (!_isMultiTouch)
					{
						if (complete != null)
							complete();
						Controller.OnPinchEnded(_currentPinch);
						return;
					}
				}

				if (_isMultiTouch
					&& AviationMap.Instance.IsMouseDownOnEFIS)
				{
					return;
				}

				if (!_isMultiTouch)
				{
					Controller.OnMouseMove(new iMouseEventArgs(position.X, position.Y));
					return;
				}

				SketchModeManager.CancelCurrentCommand();
				if (_measureTool.IsAcceptingUpdates)
				{
					return;
				}
				if (_measureTool.IsActive)
				{
					SetMouseStateUp();
					if (complete != null)
						complete();
					Controller.OnPinchEnded(_currentPinch);
					_measureTool.IsActive = false;
					return;
				}

				// Postpones measure-tool drawing by 200 ms and suppresses map events while a pinch
				// is running.
				_measureTool.EarliestDrawTime = Time.ApplicationTime + Time.FromMilliseconds(200);
				AppState.MapEventRouter.MapSuppressed = true;

				// The scale vector length spans both axes, so normalize it to one axis
				diagonalScale = 0.7071067811865476 * scale;

				// Example: a Vector of (1.2, 1.2) has length about 1.697, giving diagonalScale
				// 1.2, so this counts as a real zoom and the measure tool is switched off.
				if (diagonalScale < 0.9)
				{
					_measureTool.IsActive = false;
				}
				else if (diagonalScale > 1.1)
				{
					_measureTool.IsActive = false;
				}

				// Dead zone around 1.0 zoom while a fresh pinch is starting
				if (!_haveStartedPinch
					&& AviationMap.Instance.IsSketchMode
					&& diagonalScale > 0.88
					&& diagonalScale < 1.12)
				{
					diagonalScale = 1;
				}
				else
				{
					// Example: 0.95 in sketch mode before a pinch has started is forced to 1 and
					// the flag stays false; once a value leaves 0.88–1.12, later values pass
					// through unchanged.
					_haveStartedPinch = true;
				}

				// Scale is squared, so a diagonalScale of 1.2 is sent as 1.44.
				var pinchParams = new PinchEventArgs
				{
					CenterPosition = position,
					Scale = (float)Math.Pow(diagonalScale, 2.0),
				};
				_currentPinch = pinchParams;

				// The first pinch delta cancels the pending mouse-down and raises OnPinchStarted;
				// later deltas raise OnPinchUpdated. _currentPinch keeps the latest arguments for
				// OnPinchEnded.
				if (!_isPinching)
				{
					_isPinching = true;
					AppState.MapEventRouter.MapSuppressed = true;
					Controller.CancelMouseDown(StringTable.Lookup(49030));
					Controller.OnPinchStarted(pinchParams);
				}
				else
				{
					Controller.OnPinchUpdated(pinchParams);
				}
			}
			catch (System.Exception exc)
			{
				Log.Error("fiXAviationMapControl.cs::HandleMouseMovementDuringScaleOrTranslate error", exc);
			}
		}

		protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
		{
			e.Handled = true;
            System.Drawing.Point mousePosition = CvConv(e.ManipulationOrigin);

			OnManipulationComplete(mousePosition);

			base.OnManipulationCompleted(e);
		}

		/// <summary>
		/// Ends any running pinch with the last pinch arguments, then always sends a mouse-up at
		/// the final position.
		/// </summary>
		void OnManipulationComplete(System.Drawing.Point position)
		{
			try
			{
				if (_isPinching)
				{
					_isPinching = false;
					Controller.OnPinchEnded(_currentPinch);
				}

				Controller.OnMouseUp(StringTable.Lookup(115558), new iMouseEventArgs(position.X, position.Y));
			}
			catch (System.Exception exc)
			{
				Log.Error("fiXAviationMapControl.cs::OnManipulationComplete error", exc);
			}
		}

		/// <summary>
		/// Multiplies WPF coordinates by the inverse screen scale and truncates toward zero; for
		/// example, a factor of 0.5 maps X 301.0 to 150. It also records the result as
		/// iMouseEventArgs.LastMousePosition.
		/// </summary>
		private System.Drawing.Point CvConv(Point p)
		{
			var res = new System.Drawing.Point((int) (p.X * Constants.ScreenScaleX_Inv),
				(int) (p.Y*Constants.ScreenScaleY_Inv));
			iMouseEventArgs.LastMousePosition = res;
			return res;
		}

		public bool IsDesignMode
		{
			get
			{
				return false;
			}
		}

		private bool _isRendering = false;
		/// <summary>
		/// Reads true only when rendering is on and application time has reached
		/// AviationMap.EarliestTimeForNextRender.
		/// </summary>
		public bool IsRendering
		{
			get
			{
				return _isRendering && Time.ApplicationTime.Milliseconds >= AviationMap.EarliestTimeForNextRender.Milliseconds;
			}
			set
			{
				// Calls from other threads are re-invoked on the UI thread so the timer is created
				// and changed there.
				if (InvokeRequired)
				{
					// Reroute through UI thread
					Invoke(StringTable.Lookup(115545), new Action(() => IsRendering = value));
					return;
				}

				// Establish timer if not already in place
				if (value)
				{
					// The timer is created once, with a 40 ms interval; setting false does not
					// disable it.
					if (null == _DrawMapTimer)
					{
						_DrawMapTimer = new Timer();
						_DrawMapTimer.Interval = 40;
						_DrawMapTimer.Tick += _drawMapTimerOnTick;
					}
					_DrawMapTimer.Enabled = true;
				}

				if (_isRendering == value)
				{
					return;
				}
				// Only a change from false to true sets the earliest next render time, passing 70.
				if (value)
				{
					AviationMap.SetEarliestTimeForNextRender("fiXAviationMapControl.cs::IsRendering", 70);
				}
				_isRendering = value;
			}
		}

		#region User Input

		/// <summary>
		/// Ignored while the controller already has a mouse-down. Capturing the mouse keeps move
		/// and up events coming when the pointer leaves the control.
		/// </summary>
		void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (Controller.IsMouseDown)
					return;
				this.CaptureMouse();
				var p = CvConv(e.GetPosition(null));
				Controller.OnMouseDown(StringTable.Lookup(115590), new iMouseEventArgs(p.X, p.Y, (e.ChangedButton == MouseButton.Left)));
			}
			catch (System.Exception exc)
			{
				Log.Error(StringTable.Lookup(115596), exc);
			}
		}
		void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				this.ReleaseMouseCapture();
				var p = CvConv(e.GetPosition(null));
				Controller.OnMouseUp(StringTable.Lookup(115699), new iMouseEventArgs(p.X, p.Y, (e.ChangedButton == MouseButton.Left)));
			}
			catch (System.Exception exc)
			{
				Log.Error(StringTable.Lookup(115649), exc);
			}
		}
		/// <summary>
		/// Moves more than 15 ms apart, or any move in sketch mode, are dispatched at once. A
		/// faster move schedules _onMouseMove for the next tick and blocks further dispatch for up
		/// to 200 ms, until that call resets the deadline. Skipped moves still update
		/// _lastMousePosition, so the deferred call uses the newest point.
		/// </summary>
		void OnMouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				_lastMousePosition = CvConv(e.GetPosition(null));

				if (Time.ApplicationTime > _nextDeferredMouseMoveTime)
				{
					if ((Time.ApplicationTime - _timeSinceLastMouseMoveEvent).Milliseconds > 15
						|| AviationMap.Instance.IsSketchMode)
					{
						_onMouseMove();
					}
					else
					{
						_nextDeferredMouseMoveTime = Time.ApplicationTime + Time.FromMilliseconds(200);
						Platform.Instance.ExecuteOnNextTick(_onMouseMove);
					}
				}
			}
			catch (System.Exception exc)
			{
				Log.Error(StringTable.Lookup(115238), exc);
			}
		}

		void _onMouseMove()
		{
			_timeSinceLastMouseMoveEvent = Time.ApplicationTime;
			_nextDeferredMouseMoveTime = Time.Zero;
			Controller.OnMouseMove(new iMouseEventArgs(_lastMousePosition.X, _lastMousePosition.Y));
			_timeSinceLastMouseMoveEvent = Time.ApplicationTime;
		}

		#endregion

		/// <summary>
		/// The tick returns early, without rescheduling, while the router reports a stalled render
		/// or before _earliestNextDraw unless quick draw mode is on. Otherwise it renders when the
		/// controller is not already doing so. It then schedules the next draw 70 ms ahead when an
		/// ADS-B position is active, 40 ms otherwise, and 20 ms during pan/zoom animation.
		/// </summary>
		private void _drawMapTimerOnTick(object sender, EventArgs e)
		{
			try
			{
				var router = AppState.MapEventRouter;
				if (router != null && AppState.MapEventRouter.IsRenderStalled)
				{
					return;
				}

				// Only refresh if the timer has passed it's trigger time
				Time now = Time.ApplicationTime;
				if (AppState.Map != null
					&& !AppState.Map.QuickDrawMode
					&& now < _earliestNextDraw)
				{
					return;
				}
			}
			catch (System.Exception exc)
			{
				Log.Error("Error in fiXAviationsMapControl::DrawTimerOnTick", exc);
				return;
			}

			try
			{
				if (_onTick == false)
				{
					_onTick = true;
					if (!Controller._isRenderMapInProgress)
					{
						try
						{
							Controller._isRenderAviationMapInProgress = true;
							Controller.RenderAviationMap();
						}
						catch (System.Exception exc)
						{
							Log.Exceptions.Log("Error in Control.DrawTimerOnTick::RenderAviationMap()", exc);
						}
						finally
						{
							Controller._isRenderAviationMapInProgress = false;
						}
					}
				}
			}
			catch (System.Exception exc)
			{
				Log.Error("fiXAviationMapControl.cs::DrawTimerOnTick() failed: {0}", exc);
			}
			finally
			{
				int drawPeriodMsec = ((GPS.Instance != null) && (GPS.Instance.AdsbPositionActive)) ? 70 : 40;
				if (AviationMap.Instance.IsPanZoomAnimating)
				{
					drawPeriodMsec = 20;
				}
				_earliestNextDraw = Time.ApplicationTime + Time.FromMilliseconds(drawPeriodMsec);
				_onTick = false;
			}
		}

		/// <summary>
		/// Sets the control's color, name and size, and publishes it as Instance.
		/// </summary>
		protected override void InitializeComponent()
		{
			base.InitializeComponent();
			BackColor = (iColor)SystemColors.Info;
			Name = "AviationMapControl";
			Size = new Size(Constants.Width, Constants.Height);

			Instance = this;
		}

		protected override void OnRender(DrawingContext dc)
		{
			try
			{
				base.OnRender(dc);
				DrawScreenUpdate(dc);
			}
			catch(System.Exception exc)
			{
				Log.Error("fiXAviationMapControl.cs::OnRender failed: {0}", exc);
			}
		}

		/// <summary>
		/// Both refresh methods ignore the reason and call Refresh, which marshals to the UI
		/// thread.
		/// </summary>
		public void RefreshPresentation(string reason)
		{
			Refresh();
		}

		public void RefreshScreen(string reason)
		{
			Refresh();
		}

		/// <summary>
		/// Draws Log.DebugLines top-down in 22-pixel rows at x 200 into the bitmap. It returns
		/// early when there is no map, when the current map has rendered fewer than twice, or when
		/// there are no lines; any error is swallowed.
		/// </summary>
		public static void RenderDebugWindow(Bitmap b, Graphics g)
		{
			int y = 0;
			int yDelta = 22;
			try
			{
				var map = AppState.Map;
				if (map == null)
				{
					return;
				}

				if (AppState.Map.CurrentMap.RenderCount < 2)
				{
					return;
				}

				if (Log.DebugLines.Count < 1)
				{
					return;
				}

				const int initialX = 200;

				foreach (string line in Log.DebugLines)
				{
					BitmapFont.FontRenderer.DrawTextInRectangle(line, FontScaling.Font13Regular, b,
						iColors.Black, new Rectangle(initialX, y, 400, yDelta), 1f);
					y += yDelta;
				}
			}
			catch
			{
				// ignored
			}
		}

		#region Dirty Handling (Drawing GPS, debug info)
		/// <summary>
		/// Runs the tap-hold animator and measure tool over the merged image, blits it scaled to
		/// the control size, and reports the elapsed TickCount to DebugTimer.
		/// </summary>
		private void DrawScreenUpdate(DrawingContext dc)
		{
			if (dc == null)
			{
				return;
			}
			int procTime = 0;
			try
			{
				int startTime = Environment.TickCount;


				var imgMgr = Controller.ImageManager; if (imgMgr == null)
				{
					return;
				}
				{
					// When the animator reports that it drew, the image is marked dirty again
					// after 100 ms so the animation keeps producing frames.
					if (Controller._tapHoldAnimator.Draw())
					{
						Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(100), delegate { Controller.ImageManager.SetDirty("Tap hold"); });
					}
				}

				// Must capture prior to call to draw since that call can change it
				bool quickDrawMode = AppState.Map.QuickDrawMode;

				var imgMerged = Controller.ImageManager.MergedImage;

				// The measure tool is drawn only when the base image has no offset; a true result
				// re-dirties the image after 40 ms.
				if ((Controller.ImageManager.BaseImageOffsetX == 0)
					&& (Controller.ImageManager.BaseImageOffsetY == 0))
				{
					if (AviationMap.MeasureTool.Instance.Draw(imgMerged, quickDrawMode))
					{
						Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(40), delegate { Controller.ImageManager.SetDirty("Debug draw"); });
					}
				}
				imgMerged.BlitScaledImage(dc, Width, Height);

				procTime = Environment.TickCount - startTime;
				DebugTimer.SetEventResult("fiXAviationMapControl.DrawScreenUpdate", procTime);
			}
			catch (System.Exception exc)
			{
				Log.ErrorLimited("Error in {0}", exc);
			}
		}

		/// <summary>
		/// Calls from other threads re-enter through Invoke so base.Refresh always runs on the UI
		/// thread.
		/// </summary>
		public override void Refresh()
		{
			try
			{
				if (InvokeRequired)
				{
					Invoke("fiXAviationMapControl.Refresh", new Action(Refresh));
				}
				else
				{
					base.Refresh();
				}
			}
			catch (System.Exception exc)
			{
				Log.Error(StringTable.Lookup(118079), exc);
			}
		}
		#endregion
	}
}
