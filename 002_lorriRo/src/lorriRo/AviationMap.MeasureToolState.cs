/*
 * Runs one render pass of the aviation map per frame and holds the state of a two-point measuring
 * tool. RenderFrame first decides whether to resume tracking the airplane. It then queues a render
 * when the map changed or a refresh deadline passed, renders the visible controls other than the
 * topmost one, and combines and draws the image when something is dirty or the route overlay is
 * due. MeasureTool keeps screen points and their geographic coordinates: UpdatePoints stages new
 * values in the Next fields, and CommitNextValues copies them into the live ones. The tool turns
 * on only after a press held fairly still for 700 ms, and the IsActive getter carries out that
 * delayed activation.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class AviationMap
	{
		private void RenderFrame()
		{
			// Cleared at entry, so only an abort raised during this pass triggers the early
			// returns below.
			_abortInProgressRender = false;
			if (!IsTrackUpPending)
			{
				int autoTrackMsec = AutoTrackIntervalMsec;
				// The test is strictly above 12 knots, so at exactly 12 knots the aircraft counts
				// as stationary.
				bool isMoving = airplaneSpeed.Knots > 12;
				bool shouldTrack;
				// Enabled tracks at any speed, EnabledWhenInMotion needs motion, and any other
				// mode yields false.
				if (AutoTracking == AviationMap.AutoTrackMode.Enabled)
				{
					shouldTrack = true;
				}
				else if (!isMoving)
				{
					shouldTrack = false;
				}
				else
				{
					shouldTrack = AutoTracking == AviationMap.AutoTrackMode.EnabledWhenInMotion;
				}
				// While moving in track-up orientation, tracking is forced on even when the mode
				// disables it, but only if the aircraft lies inside the current map's extended
				// bounds.
				if (isMoving && AppState.AppSettings.MapOrientation == Map.OrientationMode.TrackUp && CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord(AppState.AircraftStatus.Location))
				{
					shouldTrack = true;
				}
				// These views are checked last, so they override both rules above.
				if (IsZoomedAirportView || IsNonGeorefPlatesMode || IsSketchMode || IsInstrumentPanelMode || AppServices.AppSettings.IsRunning)
				{
					shouldTrack = false;
				}
				// TimeSpan-style Milliseconds here is read as a component, so the idle check
				// compares against the interval only when shouldTrack already allows tracking; touch
				// activity within AutoTrackIntervalMsec keeps the map from snapping back.
				if (shouldTrack && (Time.ApplicationTime - LastTouchTime).Milliseconds > autoTrackMsec)
				{
					// Only georeferenced mode resumes tracking: it clears any fixed track-up
					// angle, turns tracking on and marks the map changed, which the check below
					// turns into a queued render.
					if (IsGeorefMode)
					{
						FixedTrackUpAngle = Angle.Null;
						TrackingAirplane = true;
						SetMapChanged(StringTable.Lookup(45795));
					}
				}
			}
			// A render is queued on a map change, once the moveStartTime deadline has passed, or
			// while the base image zoom differs from 1.0.
			if (MapChanged || Time.ApplicationTime > moveStartTime || ImageManager.BaseImageZoom != 1.0)
			{
				DebugTimer.StartEvent(StringTable.Lookup(41951));
				// Pushing the deadline AutoRefreshMsec ahead means an unchanged map is re-queued
				// at most once per interval; with 1000 ms, a pass at time T schedules the next
				// timed render after T+1000 ms.
				moveStartTime = Time.ApplicationTime + Time.FromMilliseconds(AutoRefreshMsec);
				bool mapChanged = MapChanged;
				// The event name tells a change-driven render apart from a timed refresh.
				string evt = mapChanged ? StringTable.Lookup(41478) : StringTable.Lookup(41530);
				this.QueueRender(evt);
				DebugTimer.EndEvent(StringTable.Lookup(41951));
			}
			if (_abortInProgressRender)
			{
				return;
			}
			bool isTransmitting = lorriRo.Adsb.AdsbDevice.IsTransmissionActive;
			if (isTransmitting != isAdsbTransmitting)
			{
				isAdsbTransmitting = isTransmitting;
			}
			// Pushed to the layer manager on every frame, whether or not the state changed.
			ImageLayerManager.IsAdsbTransmissionActive = isTransmitting;
			DebugTimer.StartEvent(StringTable.Lookup(41489));
			// Reset each frame and set again below if any visible non-topmost control draws
			// straight to the screen.
			ShowRouteOverlay = false;
			MapControl.UpdateFlicker();
			for (int index = 0; index < this.MapControls.Count; index++)
			{
				MapControl mapControl = this.MapControls[index];
				if (mapControl != null && mapControl.Visible)
				{
					// forceDirtyOnRender marks every visible control dirty so that RenderIfNeeded
					// redraws it.
					if (forceDirtyOnRender)
					{
						mapControl.IsDirty = true;
					}
					// The topmost control is skipped here. Direct-to-screen controls are not
					// rendered into the image; they only request the route overlay.
					if (mapControl != TopMostMapControl)
					{
						if (mapControl.IsRenderedDirectToScreen)
						{
							ShowRouteOverlay = true;
						}
						else
						{
							mapControl.RenderIfNeeded();
						}
					}
				}
			}
			if (AppState.MapEventRouter.IsInitialized)
			{
				return;
			}
			DebugTimer.EndEvent(StringTable.Lookup(41489));
			if (_abortInProgressRender)
			{
				return;
			}
			// The overlay is throttled: it is due only after nextRenderTime, which is set 200 ms
			// ahead below, giving at most about five overlay-driven composites a second.
			bool routeOverlayDue = ShowRouteOverlay && Time.ApplicationTime > nextRenderTime;
			// Compositing is skipped when the image is clean, no overlay is due and no route is
			// being dragged.
			if (!ImageManager.IsDirty && !routeOverlayDue && !IsRouteDragging)
			{
				return;
			}
			// While isFrameCaptured is set, this composite is skipped. The flag is cleared
			// afterwards in either case, so the skip lasts a single pass.
			if (!isFrameCaptured)
			{
				if (ShowRouteOverlay)
				{
					nextRenderTime = Time.ApplicationTime + Time.FromMilliseconds(200L);
				}
				RenderScreenCount++;
				// The dirty state is cleared before drawing.
				ImageManager.ClearDirty();
				CombineAndDraw();
			}
			isFrameCaptured = false;
		}

		private void NotifyMapChanged()
		{
			SetMapChanged(StringTable.Lookup(41571));
		}

		private void ApplySketchModeChange()
		{
			this.AllowFastRenderInSketchMode();
			SetMapChanged(StringTable.Lookup(41594));
		}

        public partial class MeasureTool
        {
            /// <summary>
            /// Tracking state captured at the first update and restored when delayed activation
            /// fires.
            /// </summary>
            private bool wasTrackingAirplane;

            /// <summary>
            /// Deadline for delayed activation; a Milliseconds value of 0 means nothing is pending.
            /// </summary>
            public Time TimeToActivate;

            public System.Drawing.Point Point1;

            public System.Drawing.Point Point2;

            /// <summary>
            /// Positions at the start of the press, used to cancel activation if the fingers wander
            /// too far.
            /// </summary>
            public System.Drawing.Point Point1_Start;

            public System.Drawing.Point Point2_Start;

            /// <summary>
            /// Screen gap between the points at the first update.
            /// </summary>
            private double startDistance;

            public Coordinate Coord1;

            public Coordinate Coord2;

            public Distance GeoDistance;

            public Angle Bearing;

            /// <summary>
            /// Staged results of UpdatePoints, copied into the live fields by CommitNextValues.
            /// </summary>
            public Coordinate NextCoord1;

            public Coordinate NextCoord2;

            public Distance NextGeoDistance;

            public Angle NextBearing;

            public Time EarliestDrawTime;

            private bool isActiveState;

            /// <summary>
            /// Set while point 1 is dragged; on deactivation it triggers snapping point 1 to a
            /// route waypoint or an airport.
            /// </summary>
            private bool isPointOneDragged;

            /// <summary>
            /// Airport most recently snapped to. Snapping near the same airport again clears this
            /// value instead of moving the point.
            /// </summary>
            private NavDB.StaticString airportCode;

            private Waypoint lastWaypoint;

            /// <summary>
            /// IsVisible stays true until this time.
            /// </summary>
            private Time visibleUntil;

            /// <summary>
            /// 0 means no point is dragged, 1 means Point1 and 2 means Point2.
            /// </summary>
            public int DraggedPointIndex;

            private iColor measureColor;

            private ThemeBrush endpointBrush;

            private ThemedPen quickLinePen;

            private ThemedPen detailLinePen;

            internal static ThemedPen outlinePen;

            private ThemeBrush labelBackgroundBrush;

            public bool IsActive
            {
                get
                {
                    if (isActiveState)
                    {
                        return isActiveState;
                    }
                    if (TimeToActivate.Milliseconds <= 0L)
                    {
                        return isActiveState;
                    }
                    bool isActivationDue = Time.ApplicationTime > TimeToActivate;
                    // When the tool is due but the view is the instrument panel or
                    // non-georeferenced plates, the deadline is kept, so the check repeats on
                    // every read.
                    if (!isActivationDue || AppState.Map.IsInstrumentPanelMode)
                    {
                        return isActiveState;
                    }
                    if (AppState.Map.MapModeType == AviationMap.ModeType.NonGeorefPlates)
                    {
                        return isActiveState;
                    }
                    // The setter clears the deadline and shows the tool. Tracking is then restored
                    // if it was on at the first update and has since gone off, and the staged
                    // values are committed.
                    IsActive = true;
                    if (wasTrackingAirplane && !AviationMap.Instance.TrackingAirplane)
                    {
                        AviationMap.Instance.TrackingAirplane = true;
                    }
                    this.CommitNextValues();
                    AviationMap.Instance.Presentation.RefreshPresentation(StringTable.Lookup(41553));
                    return isActiveState;
                }

                set
                {
                    // Sketch mode forces the tool inactive.
                    if (AviationMap.Instance.IsSketchMode)
                    {
                        value = false;
                    }
                    isActiveState = value;
                    // Any assignment cancels a pending activation.
                    TimeToActivate.Milliseconds = 0L;
                    if (isActiveState)
                    {
                        // The drag flag is reset only when the tool becomes visible anew.
                        if (!IsVisible)
                        {
                            isPointOneDragged = false;
                            IsVisible = true;
                        }
                        return;
                    }
                    if (isPointOneDragged)
                    {
                        this.UpdateNearestAirport();
                    }
                    DraggedPointIndex = 0;
                }
            }

            private void UpdateNearestAirport()
            {
                isPointOneDragged = false;
                // Snapping happens only at zoom levels above 12.
                if (AviationMap.Instance.ZoomLevel <= 12)
                {
                    return;
                }
                Waypoint wpt = null;
                Coordinate coordinate = Coordinate.Null;
                // A route waypoint within the standard pixel radius takes priority over airports.
                // Hitting the same waypoint twice leaves Coord1 in place and sets lastWaypoint to
                // null, so the next hit snaps again.
                if (AviationMap.DetectMouseOverRoute(Map.Instance, AppState.ActiveFlightPlan.Route, Coord1, ref wpt, ref coordinate, false, PixelCount.Standard.Value) && wpt != null)
                {
                    if (wpt != lastWaypoint)
                    {
                        Coord1 = wpt.Location;
                    }
                    else
                    {
                        wpt = null;
                    }
                }
                else
                {
                    // Only the nearest airport is considered. Repeating a snap near the same
                    // airport toggles airportCode off without moving the point.
                    List<Airport.SearchResult> list = NavDB.Find.AirportsByLocation(Coord1, PixelCount.Standard, 1);
                    if (list.Count > 0)
                    {
                        Airport.Header header = list[0].Airport;
                        if ((string)this.airportCode == (string)header.AirportCode)
                        {
                            this.airportCode = NavDB.StaticString.Empty;
                        }
                        else
                        {
                            this.airportCode = header.AirportCode;
                            Coord1 = list[0].Airport.Location;
                        }
                    }
                }
                lastWaypoint = wpt;
                // Keeps the staged coordinate in step, so the next commit does not undo the snap.
                NextCoord1 = Coord1;
            }

            public bool IsVisible
            {
                get
                {
                    return Time.ApplicationTime < visibleUntil;
                }
                set
                {
                    if (value)
                    {
                        // Showing the tool keeps it visible for one hour unless it is hidden
                        // sooner.
                        visibleUntil = Time.ApplicationTime + Time.FromSeconds(3600L);
                        return;
                    }
                    visibleUntil = Time.Zero;
                }
            }

            private void CommitNextValues()
            {
                Coord1 = NextCoord1;
                Coord2 = NextCoord2;
                Bearing = NextBearing;
                GeoDistance = NextGeoDistance;
            }

            public void UpdateSinglePointDrag(bool isFirstUpdate, System.Drawing.Point mp)
            {
                // An index other than 1 or 2 is ignored.
                if (DraggedPointIndex == 0)
                {
                    return;
                }
                if (DraggedPointIndex == 1)
                {
                    // Dragging point 1 keeps point 2 at its current screen position, and the
                    // reverse for point 2.
                    this.UpdatePoints(isFirstUpdate, mp, Point2);
                    return;
                }
                if (DraggedPointIndex != 2)
                {
                    return;
                }
                this.UpdatePoints(isFirstUpdate, Point1, mp);
            }

            public void SelectDragPoint(int index, System.Drawing.Point mp)
            {
                DraggedPointIndex = index;
                IsActive = true;
                this.UpdateSinglePointDrag(true, mp);
            }

            public int CheckForPointSelection(System.Drawing.Point mp)
            {
                // Point1 wins when both points are within the radius.
                if (this.IsWithinHitRadius(mp, Point1))
                {
                    DraggedPointIndex = 1;
                }
                else
                {
                    if (!this.IsWithinHitRadius(mp, Point2))
                    {
                        DraggedPointIndex = 0;
                    }
                    else
                    {
                        DraggedPointIndex = 2;
                    }
                }
                return DraggedPointIndex;
            }

            private bool IsWithinHitRadius(System.Drawing.Point a, System.Drawing.Point b)
            {
                int dx = a.X - b.X;
                int dy = a.Y - b.Y;
                int distanceSquared = dx * dx + dy * dy;
                // Squared radii avoid a square root: 1500 is about 38.7 px and 2500 is 50 px. An
                // offset of (30, 30) gives 1800, a miss on normal screens and a hit on small ones.
                int radiusSquared = (!Constants.IsSmallScreen) ? 1500 : 2500;
                return distanceSquared <= radiusSquared;
            }

            public void UpdatePoints(bool isFirstUpdate, System.Drawing.Point p1, System.Drawing.Point p2)
            {
                // In split view or sketch mode, input is ignored and TimeToActivate is reset to
                // Time.Zero.
                if (AppServices.AppSettings.IsSplitView || AviationMap.Instance.IsSketchMode)
                {
                    TimeToActivate = Time.Zero;
                    return;
                }
                int dx = p1.X - p2.X;
                int dy = p1.Y - p2.Y;
                double distance = Math.Sqrt((double)(dx * dx + dy * dy));
                // Reading IsActive here can itself fire a due delayed activation.
                if (IsActive)
                {
                    // Only endpoints that moved are re-projected, so an unmoved end keeps its
                    // exact, possibly snapped, coordinate.
                    if (p1.X != Point1.X || p1.Y != Point1.Y)
                    {
                        NextCoord1 = AviationMap.Instance.Projection.ScreenXYToCoord(p1.X, p1.Y);
                    }
                    if (p2.X != Point2.X || p2.Y != Point2.Y)
                    {
                        NextCoord2 = AviationMap.Instance.Projection.ScreenXYToCoord(p2.X, p2.Y);
                    }
                    Utilities.Geo.FindDistanceCourse(NextCoord1, NextCoord2, out NextGeoDistance, out NextBearing);
                    if (AppState.AppSettings.MagneticBearings)
                    {
                        // Magnetic conversion uses the variation at the first point.
                        NextBearing = Utilities.Geo.ConvertTrueToMagnetic(NextBearing, NextCoord1);
                    }
                }
                if (DraggedPointIndex == 1)
                {
                    isPointOneDragged = true;
                }
                // The first update records the baseline and schedules activation 700 ms ahead,
                // returning before the cancellation checks.
                if (isFirstUpdate)
                {
                    wasTrackingAirplane = AviationMap.Instance.TrackingAirplane;
                    TimeToActivate = Time.ApplicationTime + Time.FromMilliseconds(700L);
                    Point1_Start = p1;
                    Point2_Start = p2;
                    startDistance = distance;
                    return;
                }
                // Once active, points move and values commit on every update.
                if (IsActive)
                {
                    IsVisible = true;
                    Point1 = p1;
                    Point2 = p2;
                    this.CommitNextValues();
                    return;
                }
                // Before activation, the press is cancelled if the gap changes by more than the
                // threshold or either point moves farther than about 1.41 times the threshold.
                // With a threshold of 30 the limit is 1800: a move of (40, 10) gives 1700 and
                // keeps the press, while (40, 20) gives 2000 and cancels it.
                double distanceChange = Math.Abs(distance - startDistance);
                int threshold = (!Constants.IsSmallScreen) ? 30 : 42;
                int limit = 2 * threshold * threshold;
                int dx1 = p1.X - Point1_Start.X;
                int dy1 = p1.Y - Point1_Start.Y;
                int moved1 = dx1 * dx1 + dy1 * dy1;
                int dx2 = p2.X - Point2_Start.X;
                int dy2 = p2.Y - Point2_Start.Y;
                int moved2 = dx2 * dx2 + dy2 * dy2;
                if (distanceChange > threshold || moved1 > limit || moved2 > limit)
                {
                    IsActive = false;
                }
            }

            /// <summary>
            /// True while the tool is active or an activation is pending.
            /// </summary>
            public bool IsAcceptingUpdates => this.isActiveState || TimeToActivate.Milliseconds > 0L;

			/// <summary>
			/// Re-projects the stored coordinates into screen points, the inverse of the projection
			/// in UpdatePoints, so the tool follows pans and zooms.
			/// </summary>
			public void RefreshPoints()
            {
                int x1;
                int y1;
                AviationMap.Instance.CurrentMap.Projection.CoordToScreenXY_Precise(this.Coord1, out x1, out y1);
                int x2;
                int y2;
                AviationMap.Instance.CurrentMap.Projection.CoordToScreenXY_Precise(this.Coord2, out x2, out y2);
                this.Point1 = new System.Drawing.Point(x1, y1);
                this.Point2 = new System.Drawing.Point(x2, y2);
            }
        }
    }
}
