/*
 * Reacts to map interaction and flight data for the map overlay: it finishes waypoint edits and
 * insertions, may attach an inserted waypoint to an approach, writes course, altitude, location
 * and speed into shared AppState, and computes the focus point and new map center used when
 * zooming. Most methods end by calling UpdateFlightPlanStats, marking instruments dirty, or
 * calling SetMapChanged and UpdateMapOverlays. Zoom focus state lives in the shared Tracker, which
 * ComputeFocusScreenPoint reads and changes and GetCachedFocusPoint then updates.
 */
using System;
using System.Drawing;
using lorriRo;

internal partial class MapOverlayManager
{
	private void HandleWaypointEditEnded()
	{
		var flightPlan = AppState.ActiveFlightPlan.Route;

		// The drag state is read once here and that same value is passed to OnEnded and used in
		// the click test below.
		bool wasDragged = flightPlan.Edited.WasDragged(Platform.Instance.MousePosition);

		var currWaypoint = flightPlan.Edited;

		currWaypoint.OnEnded(false, wasDragged, null);

		// A short edit of an existing waypoint that was not dragged counts as a click; for
		// example, EditDuration.Milliseconds of 300 raises WaypointClicked, while a new waypoint
		// never does.
		if (wasDragged == false)
			if (!flightPlan.Edited.IsWaypointNew && flightPlan.Edited.EditDuration.Milliseconds < 500)
				flightPlan.RaiseWaypointClicked(flightPlan.Edited.Waypoint);

		// The edit may have moved or removed the target, so the target is detected again from the
		// current location and course.
		AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
		AppState.Map.SetMapChanged(StringTable.Lookup(316775));

		UpdateMapOverlays();
	}

	private void CommitWaypointInsertion(Coordinate coord, Point clickLoc, Waypoint currWaypoint, Action endAction)
	{

		// endAction runs before the waypoint's flags are cleared and before any flight plan events
		// are raised.
		endAction();

		if (currWaypoint.IsDirectToInsertion)
			currWaypoint.IsDirectToInsertion = false;

		if (currWaypoint.ProcedureElement != null)
			currWaypoint.ProcedureElement = null;
		var change = new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, currWaypoint);

		// The same change object is passed to OnEnded and later to RaiseChangedEvent, and the
		// target is detected again between them.
		AppState.ActiveFlightPlan.Route.Edited.OnEnded(true, false, change);
		AppState.ActiveFlightPlan.Route.OnWaypointInserted(currWaypoint, currWaypoint.Index - 1);

		AppState.ActiveFlightPlan.AutoDetectTarget(AppState.StateStore.CurrentLocation, AppState.StateStore.CurrentCourse, true);
		AppState.ActiveFlightPlan.RaiseChangedEvent(change);

		// This can open a modal Yes/No dialog, so the map is marked changed only after the user
		// answers.
		AssignApproachProcedure(currWaypoint);
		AppState.Map.SetMapChanged(StringTable.Lookup(316793));

		UpdateMapOverlays();
	}

	/// <summary>
	/// The inserted waypoint can join the approach owned by the next real waypoint, or else the
	/// next waypoint's airport's loaded approach. It joins without asking when the previous
	/// waypoint already belongs to that approach. Otherwise the user is asked only when an approach
	/// chart is showing and the distance to the next waypoint is under 40 NM: at 25 NM the dialog
	/// appears, while at 45 NM the mode stays No.
	/// </summary>
	public void AssignApproachProcedure(Waypoint toInsert)
	{
		if (toInsert.NextWaypoint == null)
			return; // not connected to anything
		if (toInsert.PreviousWaypoint == null)
			return; // not connected to anything

		// The connection checks above use NextWaypoint, but the procedure is looked up from
		// NextRealWaypoint.
		var next = toInsert.NextRealWaypoint;

		lorriRo.ArincDB.ILoadedProcedure toConnect = next.ProcedureOwner;
		if (toConnect == null)
			if (next.AirportTypeInfo != null)
				toConnect = next.AirportTypeInfo.LoadedApproach;

		if (toConnect == null)
			return;

		if (toConnect.PlateType != lorriRo.Charts.Type.Approach)
			return;

		var mode = iDialogResult.No;
		if (toInsert.PreviousWaypoint.ProcedureOwner == toConnect)
		{
			mode = iDialogResult.Yes;
		} else
		{
			var layer = lorriRo.Charts.Controller.ActiveLayer;
			if (layer != null)
				if (layer.IsShowingPlate)
					if (layer.CurrentChart.ChartType == lorriRo.Charts.Type.Approach)
					{
						var distance = lorriRo.Utilities.Geo.FindDistance(toInsert.Location, next.Location, false);
						if (distance.InNauticalMiles < 40d)
							mode = iMessageBox.ShowModal(null, StringTable.Lookup(316741) + toConnect.Plate.NiceName + StringTable.Lookup(3846),
							                             StringTable.Lookup(316852),
							                             iMessageBox.Buttons.YesNo);
					}
		}

		if (mode == iDialogResult.Yes)
		{
			// The owner is set before Procedure_InsertWaypoint is called.
			toInsert.ProcedureOwner = toConnect;

			AviationMap.Procedure_InsertWaypoint(toConnect, toInsert, AppState.ActiveFlightPlan, false);
			return;
		}

		// On No, only ownership by this candidate procedure is cleared, and an owner from any
		// other procedure is kept.
		if (toInsert.ProcedureOwner == toConnect) // if same procedure, remove previously assigned procedure
			toInsert.ProcedureOwner = null;
	}

	/// <summary>
	/// Course, location and speed setters mark every instrument dirty after the stats update, while
	/// SetCurrentAltitude does not.
	/// </summary>
	private void SetCurrentCourse(Angle course)
	{
		AppState.StateStore.CurrentCourse = course;

		AppState.FlightInfo.UpdateFlightPlanStats(false);
		foreach (var control in AppState.Instruments)
			control.IsDirty = true;
	}

	private void SetCurrentAltitude(Altitude altitude)
	{
		AppState.StateStore.CurrentAltitude = altitude;
		AppState.FlightInfo.UpdateFlightPlanStats(false);
	}

	private void SetCurrentLocation(Coordinate coord)
	{
		AppState.StateStore.CurrentLocation = coord;
		AppState.FlightInfo.UpdateFlightPlanStats(false);

		// The flight phase is updated at once after a location change instead of waiting for the
		// timer.
		UpdateFlightPhase();

		foreach (var control in AppState.Instruments)
			control.IsDirty = true;
	}

	private void OnUpdateTimerTick(object sender, EventArgs ea)
	{
		// No flight phase update runs while a refresh is pending, and otherwise it runs only once
		// application time reaches the manager's own next-update deadline.
		if (IsRefreshRequested)
			return;

		if (Time.ApplicationTime >= FlightPhaseManager.Instance.MaxTimeForNextUpdate)
			UpdateFlightPhase();
	}

	private void UpdateFlightPhase()
	{
		var flightPlan = AppState.ActiveFlightPlan;
		// With no flight plan or FlightInfo, nulls and Distance.Null are passed, so the manager is
		// still updated.
		Waypoint target = (flightPlan != null) ? AppState.ActiveFlightPlan.CurrentTargetWaypoint : null;

		Waypoint nextLandingPoint = null;
		Distance distanceToNextLanding = Distance.Null;
		Waypoint previousTakeoffPoint = null;
		Distance distanceFromPreviousTakeoff = Distance.Null;

		if (AppState.FlightInfo != null)
		{
			nextLandingPoint = AppState.FlightInfo.NextLandingPoint;
			distanceToNextLanding = AppState.FlightInfo.DistanceToNextLandingPoint;
			previousTakeoffPoint = AppState.FlightInfo.PreviousTakeoffPoint;
			distanceFromPreviousTakeoff = AppState.FlightInfo.DistanceFromPreviousTakeoffPoint;
		}

		FlightPhaseManager.Instance.Update(target, nextLandingPoint, distanceToNextLanding, previousTakeoffPoint, distanceFromPreviousTakeoff);
	}

	private void SetAirplaneSpeed(Speed speed)
	{
		AppState.Map.AirplaneSpeed = speed;
		AppState.FlightInfo.UpdateFlightPlanStats(false);
		foreach (var control in AppState.Instruments)
			control.IsDirty = true;
	}

	private void UpdateFlightHistory()
	{
		AppState.Map.SetActiveFlightHistory(AppState.Gps.ActiveTrack.OptimizedPoints);
	}

	/// <summary>
	/// Closes the visible alert form. Otherwise it calls ShowAlertForm(false), reads the instance
	/// again, and closes it 70 ms later if no alert forms remain open. The alert indicator is
	/// refreshed on both paths.
	/// </summary>
	private void CloseActiveChartForm(MapControl map)
	{
		var dialog = AlertForm.Instance;
		if ((dialog != null) && (dialog.Visible))
		{
			Log.Info(StringTable.Lookup(316927));
			dialog.Close();
		} else
		{
			AppServices.AppSettings.ShowAlertForm(false);

			dialog = AlertForm.Instance;
			if (AppServices.AppSettings.OpenAlertForms.Count == 0)
			{
				Log.WarnLimited(StringTable.Lookup(316814));
				Platform.Instance.ExecuteDelayedAction(
					Time.FromMilliseconds(70),
					dialog.Close);
			}
		}

		UpdateAlertIndicator();
	}

	private Point? GetCachedFocusPoint(int targetScale)
	{
		var tracker = Tracker;
		// A computed point becomes the hover point for 2000 ms, and a null result clears any
		// earlier hover point.
		Point? focusPoint = ComputeFocusScreenPoint(targetScale);

		if (focusPoint.HasValue)
		{
			tracker.HoverPoint = focusPoint;
			tracker.ExpiryTime = Time.ApplicationTime + Time.FromMilliseconds(2000);
		} else if (tracker.HoverPoint.HasValue)
		{
			tracker.HoverPoint = null;
		}

		return focusPoint;
	}

	/// <summary>
	/// Returns the screen point that should stay fixed while zooming to targetScale, and moves the
	/// map center as a side effect. It returns null when the tracked position is invalid or outside
	/// the map, or while a zoom-out is held back.
	/// </summary>
	private Point? ComputeFocusScreenPoint(int targetScale)
	{
		var tracker = Tracker;

		if (EFIS.Instance.IsFullScreen)
			if (EFIS.Instance.IsActive)
				tracker.SetPosition(AviationMap.Instance.GetScreenFocalLocation(), StringTable.Lookup(316892));

		if (AviationMap.Instance.CenterModifier != null)
		{
			if (false == AppServices.AppSettings.IsEditingMap)
			{
				Coordinate focalLocation;
				tracker.HoverPoint = AviationMap.Instance.GetScreenFocalPoint(out focalLocation);
				tracker.SetPosition(focalLocation, StringTable.Lookup(316466));
			}
		}

		// When there is no tracked position but the airplane is being tracked, the airplane's
		// current location becomes the target.
		bool overAirplane = tracker.CurrentPosition.IsNull && AviationMap.Instance.TrackingAirplane;
		if (!overAirplane)
		{
			if (!tracker.CurrentPosition.IsValid)
				return null;

			if (AviationMap.Instance.CenterModifier == null)
			{
				AviationMap.Instance.TrackingAirplane = false;

				// If the tracked position is outside the map, a zoom-out or same-scale step saves
				// it as SourcePosition (only the first time) and clears it. A zoom-in refreshes
				// the map instead.
				if (AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord(tracker.CurrentPosition) == false)
				{
					if (targetScale >= AppState.Map.Scale)
					{
						if (tracker.SourcePosition.IsNull)
							tracker.SourcePosition = tracker.CurrentPosition;
						tracker.SetPosition(Coordinate.Null, StringTable.Lookup(316420));
					} else
					{
						AppServices.AppSettings.RefreshMap();
					}
					return null;
				}

				// While a saved source position exists, further zoom-out steps return null.
				if (tracker.SourcePosition.IsValid && tracker.CurrentPosition.IsValid && (targetScale > AppState.Map.Scale))
					return null;
			}
		}

		tracker.SourcePosition = Coordinate.Null;

		Coordinate location = AviationMap.Instance.CenterLocation;
		int scale = AviationMap.Instance.Scale;

		// During an image zoom (BaseImageZoom not 1) and within the 700 ms window set below, the
		// saved center, scale and screen point are reused. This keeps repeated steps anchored to
		// the same base.
		bool useCache = (AviationMap.Instance.ImageManager.BaseImageZoom != 1d) && (Time.ApplicationTime < tracker.Timestamp);
		if (useCache)
		{
			location = tracker.TargetPosition;
			scale = tracker.SequenceNumber;
		}
		else
		{
			tracker.TargetPosition = location;
			tracker.SequenceNumber = scale;
		}

		// With scale 1000 and targetScale 500, factor is 0.5, so the new center is halfway between
		// the current center and the target. With scale 500 and targetScale 1000, factor is -1,
		// giving 2×center − target, which moves the center away from the target.
		var factor = ((double)(scale - targetScale)) / scale;
		var cfactor = 1 - factor;
		var targetLocation = overAirplane ? AppState.StateStore.CurrentLocation : tracker.CurrentPosition;
		int x = (int)(((cfactor) * location.Longitude.BaseUnits) + (factor * targetLocation.Longitude.BaseUnits));
		int y = (int)(((cfactor) * location.Latitude.BaseUnits) + (factor * targetLocation.Latitude.BaseUnits));

		Coordinate focalPosition = Coordinate.FromBaseUnits(y, x);

		var projection = AviationMap.Instance;
		if (projection.CenterModifier != null)
			if (projection.ZoomLevel >= 7)
			{
				int suggestedZoomLevel = projection.DetermineZoomLevelForScale(targetScale);
				var elevationOffset = (projection.CenterModifier.GetScreenFocalLocation(suggestedZoomLevel, focalPosition, targetScale)) - tracker.CurrentPosition;
				focalPosition -= elevationOffset;
			}

		projection.CenterLocation = focalPosition;

		Point screenCenter = new Point(Constants.Width >> 1, Constants.Height >> 1);
		Point center;

		if (useCache)
		{
			center = tracker.ScreenPosition;
		} else
		{
			int airplaneX, airplaneY;
			AviationMap.Instance.Projection.CoordToScreenXY_Precise(targetLocation, out airplaneX, out airplaneY);
			center = new Point(airplaneX, airplaneY);
			tracker.ScreenPosition = center;
		}

		tracker.Timestamp = Time.ApplicationTime + Time.FromMilliseconds(700);

		// For a zoom-out, factor is taken relative to targetScale: scale 500 and targetScale 1000
		// give 0.5 instead of -1. The returned point is then halfway between the screen center and
		// the target's screen point.
		if (factor < 0)
		{
			factor = ((double)(targetScale - scale)) / targetScale;
			cfactor = 1 - factor;
		}

		int xd = (int)(((cfactor) * screenCenter.X) + (factor * center.X));
		int yd = (int)(((cfactor) * screenCenter.Y) + (factor * center.Y));

		return (new Point(xd, yd));
	}

	private void LoadMissedApproachFromChart()
	{
		// Does nothing once a missed approach reference point has been set.
		if (MissedApproachReferencePoint != null)
			return;

		var layer = lorriRo.Charts.Controller.ActiveLayer;
		if ((layer != null) &&
		    (layer.IsShowingPlate))
		{
			var chart = layer.CurrentChart;
			if (chart != null)
				if (chart.ChartType == lorriRo.Charts.Type.Approach)
				{
					var proc = AppState.ActiveFlightPlan.GetLoadedPlateProcedure(chart) as lorriRo.ArincDB.LoadedApproach;

					LoadMissedApproachPoint(proc);
				}
		}

		// The current waypoint's approach is loaded after the chart's, so it replaces a point set
		// from the chart.
		if (AppState.FlightInfo.ShouldShowMissedOption)
		{
			var newOverridePlate = AppState.FlightInfo.CurrentWaypoint.ProcedureOwner as lorriRo.ArincDB.LoadedApproach;
			LoadMissedApproachPoint(newOverridePlate);
		}
	}

	/// <summary>
	/// Takes the reference point from the last waypoint of the missed segment, and sets the
	/// altitude from it or clears the altitude. A null plate, a non-approach procedure or an empty
	/// missed segment changes nothing.
	/// </summary>
	private void LoadMissedApproachPoint(lorriRo.ArincDB.LoadedApproach newOverridePlate)
	{
		if (newOverridePlate != null)
		{
			if (newOverridePlate.Procedure is lorriRo.ArincDB.Approach)
			{
				var appr = newOverridePlate.Procedure as lorriRo.ArincDB.Approach;
				if (appr.Missed.WaypointCount > 0)
				{
					var toCheck = appr.Missed.Waypoints[appr.Missed.WaypointCount - 1];
					MissedApproachReferencePoint = toCheck.RefPoint;

					if (toCheck.SpecifiesAltitude)
					{
						MissedApproachAltitude = new Altitude?(toCheck.DefaultAltitude);
					}
					else
					{
						MissedApproachAltitude = null;
					}
				}
			}
		}
	}

	public void ShowChartOptions(MapControl map)
	{
		lorriRo.Charts.GeorefPlateLayer.ShowActiveChartOptions(Platform.Instance.MousePosition, true);
	}

	public void ActivateSketchMode(MapControl map)
	{
		SetSketchModeState(true);
	}

	public void DeactivateSketchMode(MapControl map)
	{
		SetSketchModeState(false);
	}

	/// <summary>
	/// In sketch pad mode the tracker is moved to the sketch area's top-left corner (max latitude,
	/// min longitude) so the zoom step is anchored there. The previous position is restored
	/// afterwards.
	/// </summary>
	private void SetSketchModeState(bool zoomIn)
	{
		bool sketchPad = AviationMap.Instance.IsSketchMode
			&& (SketchModeManager.Instance.Mode == lorriRo.SketchMode.SketchPad);

		Coordinate previousPosition = Tracker.CurrentPosition;

		if (sketchPad)
		{
			AviationMap.Instance.GetUpdatedProjection(ref mapProjection);
			GeoRectangle area = SketchModeManager.Instance.CurrentSketch.GeoArea;
			var corner = new Coordinate(area.MaxCoordinate.Latitude, area.MinCoordinate.Longitude);
			Tracker.SetPosition(corner, StringTable.Lookup(316447));
		}

		ZoomByStep(zoomIn);

		if (sketchPad)
			Tracker.SetPosition(previousPosition, StringTable.Lookup(316530));
	}

	/// <summary>
	/// Returns the active layer's screen coverage scaled by the base image zoom, or 0 when the
	/// layer is missing, off screen, not showing or temporarily hidden.
	/// </summary>
	public float GetChartCoverageRatio()
	{
		var layer = lorriRo.Charts.Controller.ActiveLayer;

		if ((layer != null)
		    && (layer.IsOnScreen)
		    && (layer.IsShowing)
		    && (!layer.IsTempHidden))
			return layer.ScreenCoverageRatio * (float)AviationMap.Instance.ImageManager.BaseImageZoom;

		return 0;
	}
}
