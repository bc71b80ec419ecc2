/*
 * Handles pointer input for the map. A press first records where it started and resets the pan,
 * hold and tracking state. It is then offered in turn to a general handler, the EFIS instrument
 * view, sketch drawing, the registered mouse-down callback, the measure tool and route dragging,
 * and several of these can end it early. A move either goes to whichever of those owns the press
 * or is compared with the press start point to decide between waypoint dragging, panning and a
 * throttled redraw. CancelMouseDown replays LastMouseEvent as a cancelled mouse-up, so it relies
 * on an earlier press having stored that event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Forms;
using Point = System.Drawing.Point;

namespace lorriRo
{
	public partial class AviationMap
	{
		public void OnMouseDown(string reason, iMouseEventArgs e)
		{
			// These flags are set before any early return, so even a press that is dropped below
			// leaves the map marked as held and pending a change.
			IsMouseDown = true;
			IsLastMouseDownRight = !e.IsLeftButton;
			IsMapPanning = false;
			IsMapChangePending = true;

			ZPAnimator.Stop();

			if (AppServices.AppSettings.IsTouchDevice)
				AppServices.AppSettings.SetTouchHold(false);
			else
				AppServices.AppSettings.SetMouseHold(false);

			HasPanned = false;

			MouseDownPoint = new Point(e.X, e.Y);
			_tapHoldAnimator.IsCompleted = false;
			IsBeingTouched = true;
			LastRenderCount = -1;
			IsAirplaneTrackingLocked = IsTrackUpPending;

			if (mapProjection.CurrentScaleFactor == 0) return;

			// When rendering is stopped or touch is disabled, the press is dropped only once the
			// current time has passed EarliestTimeForNextRender; before that time it carries on.
			if (!IsRendering || IsTouchDisabledUntilNextRender)
			{
				if (Time.ApplicationTime.Milliseconds > EarliestTimeForNextRender.Milliseconds)
				{
					Log.Info(StringTable.Lookup(48420), new object[] { IsRendering, IsTouchDisabledUntilNextRender, GetStopRenderingReasons() });
					return;
				}
			}
			Log.Info(StringTable.Lookup(48412), new object[] { reason, e.X + StringTable.Lookup(36245) + e.Y });

			MapControl.MouseDownControl = null;
			LastMouseEvent = e;
			// The press point below is converted through this press-time snapshot rather than
			// through mapProjection.
			GetUpdatedProjection(ref MouseDownProjection);
			if (HandleMouseDown(e))
			{
				OnTouched();
				return;
			}

			if (EFIS.Instance.IsActive)
			{
				// While EFIS content is loading, the press is swallowed and IsMouseDown is cleared
				// again.
				if (EFIS.IsLoadingContent)
				{
					OnTouched();
					IsMouseDown = false;
					return;
				}

				var rect = EFIS.Instance.ViewportBounds;
				// Setting IsMouseDownOnEFIS makes OnMouseMove forward every later move to the EFIS
				// view instead of the map.
				if (rect.Contains(MouseDownPoint) && !AppState.IsInstrumentConfigMode)
				{
					IsMouseDownOnEFIS = true;
					EFIS.Instance.OnMouseDown(MouseDownPoint, e.IsLeftButton);
					OnTouched();
					return;
				}
			}

			// The base image offset is subtracted first so that the coordinate matches where the
			// shifted base image is actually drawn.
			MouseDownCoordinate = MouseDownProjection.ScreenXYToCoord(e.X - ImageManager.BaseImageOffsetX, e.Y - ImageManager.BaseImageOffsetY);

			_moveStartPoint.X = e.X;
			_moveStartPoint.Y = e.Y;
			InvokeMapChanged();
			IsMapDragging = true;

			if (IsSketchModeDrawing)
			{
				if (AppState.MapEventRouter.Sketch.HandleMouseDown(reason, e)) // give control to sketch mode as well
					return;
			}

			var handler = mapMouseDownHandler;
			if (handler != null) handler(MouseDownCoordinate, e.X, e.Y);

			if (IsTrackUpPending)
			{
				IsTrackUpPending = false;
				// A pending track-up is fixed on this press at the negation of the current
				// rotation.
				FixedTrackUpAngle = Angle.FromBaseUnits(-Rotation.BaseUnits);
			}

			// A press within 20 pixels of the route counts as a route hit. A hit suppresses the
			// tap-hold animation, and the route drag starts below unless the map is in Preview
			// mode or the measure tool has claimed the press.
			const int acceptableMovementInPixelsToTreatMouseAsClick = 20;
			var baseScale = PixelCount.Standard.Value;
			var isOverRouteForDragMove = CheckRouteHit(CurrentRoute, _moveStartPoint, MouseDownCoordinate, acceptableMovementInPixelsToTreatMouseAsClick, baseScale);
			if (ContextMenuEnabled && !IsSketchMode && !isOverRouteForDragMove)
			{
				_tapHoldAnimator.StartAnimation(e.X, e.Y);
			}

			var shouldDisableContinueFurtherProcessing = false;
			if (MeasureTool.Instance.IsActive && MeasureTool.Instance.IsVisible)
			{
				var selectedPointIndex = MeasureTool.Instance.CheckForPointSelection(Platform.Instance.MousePosition);
				// An index of 0 means no measure point is under the cursor. The one-shot snap flag
				// turns that into point 2, and any positive index cancels the map press and drags
				// that point instead.
				if (selectedPointIndex == 0)
				{
					if (SnapMeasureToolToNextMouseDown && MeasureTool.Instance.IsVisible)
					{
						selectedPointIndex = 2;
					}
				}
				SnapMeasureToolToNextMouseDown = false;
				if (selectedPointIndex > 0)
				{
					CancelMouseDown(StringTable.Lookup(48506));
					shouldDisableContinueFurtherProcessing = true;
					MeasureTool.Instance.SelectDragPoint(selectedPointIndex, Platform.Instance.MousePosition);
				}
			}

			if (!shouldDisableContinueFurtherProcessing)
			{
				if (isOverRouteForDragMove && MapModeType != ModeType.Preview)
				{
					BeginRouteDrag(CurrentRoute, _moveStartPoint, MouseDownCoordinate, baseScale);
				}
			}

			OnTouched();
		}

		/// <summary>
		/// The measure tool is active only around the two UpdatePoints calls.
		/// OriginMeasurePointForNextMouseTap must hold a value before this is called.
		/// </summary>
		private void ApplyMeasurePoint(Point point)
		{
			MeasureTool.Instance.IsActive = true;

			var origin = OriginMeasurePointForNextMouseTap.Value;

			MeasureTool.Instance.UpdatePoints(true, origin, point);
			MeasureTool.Instance.UpdatePoints(false, origin, point);

			MeasureTool.Instance.IsActive = false;
		}

		/// <summary>
		/// Moves the combine time and the next-render time to now, so the next frame is not held
		/// back.
		/// </summary>
		public void AllowFastRenderInSketchMode()
		{
			ImageManager.EarliestTimeToCombine = Time.ApplicationTime;
			ClearEarliestTimeForNextRender(StringTable.Lookup(48457));
		}

		public void OnMouseMove(Forms.iMouseEventArgs e)
		{
			IsBeingTouched = true;

			if (IsMapDragging)
			{
				ZPAnimator.Stop();
			}

			if (QuickDrawMode && ActiveMapControl == null)
			{
				ClearEarliestTimeForNextRender(StringTable.Lookup(48479));
			}

			if (IsSketchModeDrawing && IsLastMouseDownRight)
			{
				AllowFastRenderInSketchMode();
			}

			if (IsMouseDownOnEFIS)
			{
				EFIS.Instance.OnMouseMove(new Point(e.X, e.Y));
				return;
			}

			if (EFIS.IsLoadingContent) return;

			try
			{
				if (IsMapDragging)
				{
					LastMouseEvent = e;
				}
				// A measure point drag takes priority over every other kind of move handling.
				if (MeasureTool.Instance.IsActive && MeasureTool.Instance.DraggedPointIndex > 0)
				{
					MeasureTool.Instance.UpdateSinglePointDrag(false, Platform.Instance.MousePosition);

					return;
				}

				if (HandleMouseMove(e) || !IsMapDragging) return;

				// On touch devices, a move before NextAllowedDragTime cancels the touch hold and
				// marks a change pending, but processing continues.
				if (AppServices.AppSettings.IsTouchDevice && Time.ApplicationTime < NextAllowedDragTime)
				{
					IsMapChangePending = true;
					AppServices.AppSettings.CancelTouchHold();
				}

				// While a tap-hold is animating over the route, MouseDownPoint stays fixed and pan
				// detection is skipped.
				var isHoldingOverRoute = _tapHoldAnimator.IsAnimating && IsMouseDownOverRoute && (HasPanned || !IsProcedureSelectionMode);
				if (!isHoldingOverRoute)
				{
					MouseDownPoint = new Point(e.X, e.Y);
					int mouseMoveDist = (int)PixelDistance(_moveStartPoint, MouseDownPoint);

					int movementTolerance = PanThreshold;
					if (EFIS.Instance.IsContextShowing)
					{
						// The shift halves the tolerance while the EFIS context is showing, so 20
						// pixels becomes 10.
						movementTolerance >>= 1;
					}

					// Passing the tolerance turns the press into a pan. It stops the tap-hold,
					// unlocks airplane tracking and releases the route press when no waypoint is
					// being edited.
					if (mouseMoveDist > movementTolerance)
					{
						IsMapPanning = true;

						IsAirplaneTrackingLocked = false;
						HasPanned = true;

						if (_tapHoldAnimator.StopAnimation())
						{
							SetMapChanged(StringTable.Lookup(48561));
						}

						LastDragTime = Time.Zero;

						if (IsMouseDownOverRoute && CurrentRoute.Edited.Waypoint == null)
						{
							IsMouseDownOverRoute = false;
						}
					}
				}

				if (IsSketchModeDrawing)
				{
					if (AppState.MapEventRouter.Sketch.HandleMouseMove(e)) return;
				}

				if (!e.IsLeftButton) return;

				if (SelectedWaypoint != null)
				{
					// The waypoint is moved to the cursor's coordinate. The legs into it and out
					// of it are then flagged Selected, and the index check skips the outgoing leg
					// when this is the last waypoint.
					if (routeWaypoints.Edited.WasDragged(Platform.Instance.MousePosition))
					{
						var coordinate = mapProjection.ScreenXYToCoord(e.X, e.Y);
						SelectedWaypoint.Location = coordinate;
						SelectedWaypoint.LineTypeToThisLocation |= Waypoint.RouteLineFlags.Selected;

						var index = CurrentRoute.IndexOf(SelectedWaypoint);
						if (index < CurrentRoute.Count - 1)
						{
							CurrentRoute[index + 1].LineTypeToThisLocation |= Waypoint.RouteLineFlags.Selected;
						}
					}
					else if (routeWaypoints.Edited.WasDraggedTooSoon())
					{
						routeWaypoints.Edited.OnEnded(false, false, null);
					}
				}
				else if (!InstConfigMode)
				{
					TrackingAirplane = false;

					// Pan redraws happen only at base image zoom 1.
					if (ImageManager.BaseImageZoom == 1d)
					{
						DrawOverlay(StringTable.Lookup(48514), MouseDownCoordinate, e.X, e.Y);

						if (EFIS.Instance.IsActive && (!EFIS.Instance.AutoUpdatePitchYaw || EFIS.IsMaintainingAltitude))
						{
							EFIS.Instance.StopMaintainingAltitude();
							EFIS.Instance.AutoUpdatePitchYaw = true;
						}

						if (MapModeType != ModeType.InstrumentsPanel)
						{
							var mousePosition = Platform.Instance.MousePosition;
							int deltaX = mousePosition.X - TapOrigin.X;
							int deltaY = mousePosition.Y - TapOrigin.Y;
							int distance = (int)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
							int minimumDistance = Constants.IsCompactLayout ? 7 : 10;
							int maximumDistance = Constants.IsCompactLayout ? 400 : 640;
							int zoomWindowMilliseconds = 700;

							var timeSinceLastPan = Time.ApplicationTime - LastPanTime;
							var timeSinceLastZoom = Time.ApplicationTime - LastZoomTime;

							// A redraw is considered when the pointer has moved at least the
							// minimum distance from TapOrigin or a render has finished since the
							// press, because the press resets LastRenderCount to -1. Moves of
							// maximumDistance or more never pan.
							if (distance >= minimumDistance || CurrentMap.RenderCount > LastRenderCount)
							{
								bool shouldPan = distance < maximumDistance;

								// A pan within 700 ms of the previous pan opens a zoom window that
								// records InputSequence. Once the window is older than 700 ms,
								// panning resets if new input has arrived and is skipped
								// otherwise. For example, a 12 px desktop move 300 ms after a pan
								// with no window open opens the window and still pans.
								if (timeSinceLastPan.Milliseconds < zoomWindowMilliseconds)
								{
									if (LastZoomTime.Milliseconds == 0L)
									{
										LastZoomTime = Time.ApplicationTime;
										ZoomStartSequence = InputSequence;
									}
									else if (timeSinceLastZoom.Milliseconds > zoomWindowMilliseconds)
									{
										if (InputSequence > ZoomStartSequence)
										{
											LastPanTime = Time.Zero;
											LastZoomTime = Time.Zero;
										}
										else
										{
											shouldPan = false;
										}
									}
								}
								else
								{
									LastZoomTime = Time.Zero;
								}

								// The next render is delayed 40 ms, and the combined image is
								// rebuilt and presented immediately.
								if (shouldPan)
								{
									LastPanTime = Time.ApplicationTime;

									SetEarliestTimeForNextRender(StringTable.Lookup(48613), 40);
									lorriRo.MapLayers.AirplaneLayer.EarliestTimeToDrawDynamicDistRing = Time.ApplicationTime + Time.FromMilliseconds(40L);

									ImageManager.SetDirty(StringTable.Lookup(48539));
									ImageManager.Combine(true, null);

									RefreshPresentation(StringTable.Lookup(48528));

									SetMapChanged(StringTable.Lookup(48539));
								}
							}
						}
					}
				}

				if (IsRouteDragging)
				{
					SetMapChanged(StringTable.Lookup(48629));
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Only an active drag is replayed, and only then is the tap-hold stopped. It is replayed
		/// as a mouse-up flagged cancelled, built from the last stored event.
		/// </summary>
		public void CancelMouseDown(string reason)
		{
			IsMouseDown = false;
			IsMapPanning = false;

			if (IsMapDragging)
			{
				LastMouseEvent.WasCancelled = true;
				OnMouseUp(StringTable.Lookup(48639), LastMouseEvent);
				_tapHoldAnimator.StopAnimation();
			}
		}

		public WaypointList CurrentRoute
		{
			get
			{
				return AppState.ActiveFlightPlan.Route;
			}
		}

		public List<Waypoint> CurrentRouteWaypoints
		{
			get
			{
				// In procedure selection, which needs both the modeless dialog and a previewed
				// procedure, the previewed waypoints replace the flight plan route.
				return IsProcedureSelectionMode ? PreviewedProcedure.Waypoints : CurrentRoute;
			}
		}

		public bool IsProcedureSelectionMode
		{
			get
			{
				return AppServices.AppSettings.IsMapFormModelessDialogShowing && PreviewedProcedure != null;
			}
		}
	}
}
