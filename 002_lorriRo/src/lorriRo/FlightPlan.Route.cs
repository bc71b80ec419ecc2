/*
 * Route geometry, naming, serialization and direct-to navigation for a flight plan.
 * FindMapLocationAtDistanceFromStart turns a distance along the route into a map coordinate.
 * OnRouteChanged resets the anchor, the cached save string and any unsaved name, then notifies
 * loaded airport procedures. ExecuteDirectTo builds a waypoint at the aircraft position, may place
 * it in the route, and then calls SetCurrentTargetWaypoint. That call sets currentTarget before
 * UpdateDepartureWaypoint, which reads it to pick currentDeparture, and then runs the
 * target-changed handler.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using Microsoft.Win32;
using lorriRo.Data;
using static lorriRo.ArincDB;

namespace lorriRo
{
	public partial class FlightPlan
	{

		/// <summary>
		/// Walks forward, subtracting each leg length until the distance runs out, then steps back
		/// one leg so dist is the offset inside that leg. Example: legs of 10 and 20 with dist 15
		/// gives 5, then -15 at the third waypoint; adding 20 back gives 5 past the second
		/// waypoint. prevWP returns the waypoint that starts the leg.
		/// </summary>
		public Coordinate FindMapLocationAtDistanceFromStart(Distance dist, Waypoint startWP, out Waypoint prevWP)
		{
			prevWP = startWP;

			while (dist.Feet > 0 && prevWP != null && prevWP.NextWaypoint != null)
			{
				prevWP = prevWP.NextWaypoint;
				dist = dist - prevWP.DistanceFromPreviousWaypoint;
			}

			if (prevWP == null)
				return Coordinate.Null;

			// Reached only when the loop took no step and the start waypoint has no predecessor.
			if (prevWP.PreviousWaypoint == null)
				return prevWP.Location;

			dist += prevWP.DistanceFromPreviousWaypoint;
			prevWP = prevWP.PreviousWaypoint;

			WaypointList.RouteLine routeLine = prevWP.RouteLines[0];
			int i = 1;
			// Consumes route line lengths until the remainder fits. It stops at the last line, so
			// any excess is projected along that line's course.
			while (routeLine.Length < dist && i < prevWP.RouteLines.Count)
			{
				dist -= routeLine.Length;
				routeLine = prevWP.RouteLines[i];
				i++;
			}

			return Utilities.Geo.FindCoordinateAtDistanceAndBearing(routeLine.StartLocation, dist, routeLine.Course);
		}

		public bool IsIgnoringAllAltitudes
		{
			get
			{
				// A null setting counts as not ignoring.
				return (IgnoreAllAltitudes != null) && IgnoreAllAltitudes.Value;
			}
		}

		public void SetIgnoreAllAtitudesIfDefault(bool ignore)
		{
			// Applies only while no explicit value exists and only to the active plan, so a user's
			// choice is never overwritten.
			if ((IgnoreAllAltitudes.HasValue) || ((object)this != (object)AppState.ActiveFlightPlan))
				return;
			IgnoreAllAltitudes = ignore;
		}

		[XmlIgnore()]
		public WaypointList Route
		{
			get
			{
				return routeList;
			}
			set
			{
				routeList = value;
			}
		}

		[XmlElement(ElementName = "Data")]
		public string DataString
		{
			get
			{
				// The save string is rebuilt whenever the route has waypoints. A value assigned
				// through the setter is returned only while the route is empty.
				if (Route.Count > 0 || dataCache == null)
					dataCache = this.ToSaveString();
				return dataCache;
			}
			set
			{
				dataCache = value;
			}
		}

		void ClearDataCache()
		{
			if (!string.IsNullOrEmpty(dataCache))
				dataCache = null;
		}

		[XmlElement("Name")]
		public string Name
		{
			get
			{
				// With no stored name, a name is built from the route on every read.
				if (string.IsNullOrEmpty(arrivalIdent))
					return GenerateName();
				return arrivalIdent;
			}
			set
			{
				arrivalIdent = SanitizeName(value);
				// A non-empty sanitized name marks the plan as saved. OnRouteChanged keeps only
				// such names.
				IsSavedToList = !string.IsNullOrEmpty(arrivalIdent);
			}
		}

		public void OnRouteChanged()
		{
			anchorCoordinate = Coordinate.Null;
			ClearDataCache();
			if (!IsSavedToList)
				arrivalIdent = null;
			// Restore data is discarded on any change to a non-empty route unless
			// PreserveRestoredPlan is set.
			if (Route.Count > 0 && RestorePlanData != null && (!PreserveRestoredPlan))
				RestorePlanData = null;
			Route.RemoveUnnecessaryTargetAltitudes(false);

			// Each airport waypoint notifies its loaded arrival, approach and departure, and null
			// entries are skipped.
			foreach (Waypoint wp in Route)
			{
				Waypoint.WaypointTypeInfo.AirportWaypointInfo apInfo = wp.AirportTypeInfo;
				if (apInfo != null)
					NotifyProcedures(apInfo.LoadedArrival, apInfo.LoadedApproach, apInfo.LoadedDeparture);
			}
		}

		void NotifyProcedures(params ILoadedProcedure[] loadedProcedures)
		{
			for (int i = 0; i < loadedProcedures.Length; i++)
			{
				ILoadedProcedure fp = loadedProcedures[i];
				if (fp != null)
					fp.OnFlightPlanModified();
			}
		}

		/// <summary>
		/// Names over 52 characters become the first 35, "..." and the last 10, which is 48
		/// characters. Any character other than a letter, digit, space, period, hyphen or
		/// underscore becomes '_', so "A/B" becomes "A_B". The first scan only decides whether a
		/// rewrite is needed.
		/// </summary>
		static string SanitizeName(string name)
		{
			if (name == null)
				name = "";

			if (name.Length > 52)
				name = name.Substring(0, 35) + "..." + name.Substring(name.Length - 10);

			bool isValid = true;
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_')
					continue;

				isValid = false;
				break;
			}

			if (!isValid)
			{
				char[] chars = new char[name.Length];
				for (int j = 0; j < name.Length; j++)
				{
					char c = name[j];
					if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_')
						chars[j] = c;
					else
						chars[j] = '_';
				}
				name = new string(chars);
			}

			return name;
		}

		string GenerateName()
		{
			return AutoName(this);
		}

		/// <summary>
		/// Builds "first TO last", adding " VIA " and the intermediate description for three or
		/// more waypoints, then sanitizes it. An empty route gives "".
		/// </summary>
		public static string AutoName(FlightPlan fp)
		{
			string s;
			WaypointList route = fp.Route;

			if (route.Count > 0)
			{
				s = route[0].ObjectShortName;
				if (route.Count > 1)
					s += " TO " + route[route.Count - 1].ObjectShortName;

				if (route.Count > 2)
				{
					string intermediateText = FlightPlan.FiledPlan.GetIntermediateRouteDescription(fp);
					if (intermediateText.Length > 0)
						s += " VIA " + intermediateText;
				}

				s = SanitizeName(s);
			}
			else
				s = "";

			return s;
		}

		string GetWaypointLabel(Waypoint wp)
		{
			if (wp.IsAssociatedWithLandmark)
				return wp.ObjectShortName;
			return "LANDMARK";
		}

		[XmlIgnore()]
		public Waypoint CurrentDepartureWaypoint
		{
			get
			{
				return currentDeparture;
			}
		}

		/// <summary>
		/// Removes from the end backwards so that indices not yet visited stay valid. The bound is
		/// rechecked on each pass.
		/// </summary>
		public void RemoveDirectToInsertions(int startIndex)
		{
			Route._RemoveTakeOffEndPoints();
			for (int i = Route.Count - 1; i >= startIndex; i--)
			{
				if (i < Route.Count && Route[i].IsDirectToInsertion)
					Route.BaseRemoveAt(i);
			}
			Route.UpdateRouteData();
		}

		public Waypoint ExecuteDirectTo(Waypoint targetWaypoint)
		{
			DirectToContext context = new DirectToContext();
			context.Plan = this;
			context.Start = targetWaypoint;

			if (context.Start == null)
				return null;

			// If the target is the location selected on the map, that selection's altitude becomes
			// the target altitude.
			if (AppState.MapEventRouter.SelectedLocation != null)
			{
				if (context.Start.Location == AppState.MapEventRouter.SelectedLocation.Location)
				{
					if (AppState.MapEventRouter.SelectedLocationAltitude.HasValue)
						context.Start.TargetAltitude = AppState.MapEventRouter.SelectedLocationAltitude.Value;
				}
			}

			AppState.FlightInfo.UpdateFlightPlanStats(true);

			if (AppState.AircraftStatus.Location.IsNull)
			{
				iMessageBox.Show(AppState.MainForm, "Enable GPS for direct-to.", StringTable.Lookup(52184), iMessageBox.Buttons.OK);
				return null;
			}

			// Skips back over take-off end points. The distance is measured from the aircraft to
			// the first real previous waypoint, or to the target if there is none.
			Waypoint prevWaypoint;
			for (prevWaypoint = context.Start.PreviousWaypoint; prevWaypoint != null && prevWaypoint.IsTakeOffEndPoint; prevWaypoint = prevWaypoint.PreviousWaypoint)
			{
			}
			Distance distToTarget = Distance.Zero;
			distToTarget = ((prevWaypoint == null) ? Utilities.Geo.FindDistance(context.Start.Location, AppState.AircraftStatus.Location, false) : Utilities.Geo.FindDistance(prevWaypoint.Location, AppState.AircraftStatus.Location, false));

			// Closer than 600 feet, no direct-to leg is created.
			if (distToTarget.Feet < 600)
				return null;

			context.End = new Waypoint(Route, AppState.AircraftStatus.Location);
			// The flag lets RemoveDirectToInsertions find and remove this waypoint later.
			context.End.IsDirectToInsertion = true;
			// Saves the plan once before the first modification so it can be restored.
			if (RestorePlanData == null && Route.Count > 0)
			{
				PreserveRestoredPlan = true;
				SaveRestorePlan();
			}

			if (CurrentTargetWaypoint != null && context.Start.Index >= CurrentTargetWaypoint.Index)
			{
				DirectToWaypointState state = new DirectToWaypointState();
				state.Insertion = context;
				// When the target is already the current target, the removal runs without a
				// direct-to.
				state.SkipRemoval = (object)state.Insertion.Start == (object)CurrentTargetWaypoint;
				state.IsDirectTo = !state.SkipRemoval;
				Lock.Execute(Route, StringTable.Lookup(51722), new Action(state.ApplyRemoval));
			}
			else if (context.Start.Index == 1)
			{
				// A target at index 1 just gets the aircraft waypoint placed at the head of the
				// route.
				Route.Insert(0, context.End);
			}
			else if (context.Start.Index > 1 && !context.Start.HasDynamicLocation)
			{
				Lock.Execute(Route, "FlightPlan.RouteDirectTo", new Action(context.ApplyInsertion));
			}

			AppState.Map.SetMapChanged("explicit-redraw");
			Coordinate loc = context.Start.Location;
			if (loc.IsValid)
				AppState.Map.SetModifiedCenterLocation(context.Start.Location);

			LastDirectToWaypoint = context.Start;
			// Remembers the direct-to target for 60 seconds of application time.
			LastDirectToWaypointExpiration = Time.ApplicationTime + Time.FromSeconds(60);
			SetCurrentTargetWaypoint(context.Start, "FlightPlan.RouteDirectTo");
			AppState.FlightInfo.UpdateFlightPlanStats(true);
			Route.UpdateRouteData();
			UpdateLineStyles();
			SaveActive();

			if (context.End != null)
				RaiseChangedEvent(new ChangeEvent(ChangeEventType.Added, context.End));

			return context.End;
		}

		/// <summary>
		/// True when the aircraft is no farther from the waypoint than the leg length and either
		/// within 12000 feet or on a course within 60 degrees of the leg's bearing. Example: at
		/// 20000 feet with a 70 degree difference the result is false.
		/// </summary>
		bool IsSignificantTurn(Waypoint wp)
		{
			if (wp.BearingFromPreviousWaypoint == null)
				return false;

			Coordinate dropOff = AppState.AircraftStatus.Location;
			if (dropOff.IsNull)
				return false;

			Distance dist;
			Angle awayAngle;
			Utilities.Geo.FindDistanceCourse(dropOff, wp.Location, out dist, out awayAngle);

			if (wp.DistanceFromPreviousWaypoint.IsNull || dist > wp.DistanceFromPreviousWaypoint)
				return false;

			if (dist.Feet < 12000)
				return true;

			Angle routeCourse = wp.BearingFromPreviousWaypoint.Value;
			Angle angleDiff = Angle.AbsDifference(awayAngle, routeCourse);

			if (angleDiff.Degrees > 60)
				return false;

			return true;
		}


		[XmlIgnore()]
		public Waypoint CurrentTargetWaypoint
		{
			get
			{
				return currentTarget;
			}
		}

		public void SetCurrentTargetWaypoint(Waypoint wp, string reason)
		{
			if ((object)currentTarget == (object)wp)
				return;

			// The old target is reported only if it is still in the active plan's route, otherwise
			// null.
			bool isInActivePlan = false;
			foreach (Waypoint routeWaypoint in AppState.ActiveFlightPlan.Route)
			{
				if ((object)routeWaypoint == (object)currentTarget)
				{
					isInActivePlan = true;
					break;
				}
			}
			Waypoint oldTargetWP = isInActivePlan ? currentTarget : null;

			Log.Info("Set new target waypoint ({0}) from: {1} to: {2}", reason, oldTargetWP, wp);

			if ((object)wp != (object)LastDirectToWaypoint && LastDirectToWaypoint != null)
				LastDirectToWaypoint = null;

			// Turn info is turned off and cleared when moving from a procedural runway to an
			// airport landing.
			DisableTurnInfo = (currentTarget != null && currentTarget.IsProceduralRunway && wp != null && wp.IsAirportLanding);
			if (DisableTurnInfo)
				AppState.FlightInfo.Turn = Angle.Null;
			currentTarget = wp;

			UpdateDepartureWaypoint();
			UpdateLineStyles();
			if (targetIndexChangedHandler != null)
				targetIndexChangedHandler(oldTargetWP, currentTarget);

			ShouldDefaultCourseToTargetWaypoint();
		}

		/// <summary>
		/// Returns true and sets the stored course toward the active plan's target only on or near
		/// the ground. That means the phase is no later than LandingVacating, speed is unknown or
		/// at most 2 knots, the target is not the first waypoint and the aircraft is within 6000
		/// feet of it.
		/// </summary>
		public bool ShouldDefaultCourseToTargetWaypoint()
		{
			if (currentTarget == null)
				return false;

			if (FlightPhaseManager.Instance.CurrentPhase > FlightPhase.LandingVacating)
				return false;

			Speed? spd = GPS.Instance.Speed;
			if (spd.HasValue)
			{
				spd = GPS.Instance.Speed;
				if (spd.Value.Knots > 2)
					return false;
			}

			if ((object)currentTarget == (object)Route.FirstWaypoint)
				return false;

			Distance dist = Utilities.Geo.FindDistance(AppState.StateStore.CurrentLocation, Route.FirstWaypoint.Location, false);
			if (dist.Feet >= 6000)
				return false;

			Angle course = Utilities.Geo.FindCourse(AppState.StateStore.CurrentLocation, AppState.ActiveFlightPlan.CurrentTargetWaypoint.Location);
			AppState.StateStore.CurrentCourse = course;
			return true;
		}

		/// <summary>
		/// The departure is the waypoint before the target, stepping over one take-off end point.
		/// Example: target at 3 with a take-off end point at 2 gives index 1. It stays null if the
		/// target is missing or first.
		/// </summary>
		void UpdateDepartureWaypoint()
		{
			currentDeparture = null;
			if (currentTarget == null)
				return;

			int targetIndex = Route.IndexOf(currentTarget);
			if (targetIndex <= 0)
				return;

			currentDeparture = Route[targetIndex - 1];
			if (currentDeparture.IsTakeOffEndPoint && targetIndex > 1)
				currentDeparture = Route[targetIndex - 2];
		}
	}
}
