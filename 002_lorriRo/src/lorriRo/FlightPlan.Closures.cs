using System;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// Terrain thresholds for UpdateLineStyles: each leg's line gets the altitude flag of its
		/// clearance, the lower of its two expected altitudes over the highest ground on the leg.
		/// At or below MinimumAltitude (the inform threshold) is a warning, at or below
		/// WarningAltitude critical, below the ground deadly.
		/// </summary>
		private sealed class AltitudeWarnings
		{
			public FlightPlan Plan;
			public Altitude MinimumAltitude;
			public Altitude WarningAltitude;

			internal void MarkAltitudeWarnings()
			{
				foreach (Waypoint waypoint in Plan.Route)
				{
					Waypoint.RouteLineFlags flags = waypoint.LineTypeToThisLocation & ~Waypoint.RouteLineFlags.AnyAltitudeIssue;
					Waypoint previous = waypoint.PreviousWaypoint;
					if (previous != null && previous.MaxElevationToNextWaypoint.IsValid)
					{
						Altitude clearance = Altitude.Min(previous.ExpectedAltitude, waypoint.ExpectedAltitude) - previous.MaxElevationToNextWaypoint;
						if (clearance.Feet < 0)
						{
							flags |= Waypoint.RouteLineFlags.AltitudeDeadly;
						}
						else if (clearance <= WarningAltitude)
						{
							flags |= Waypoint.RouteLineFlags.AltitudeCritical;
						}
						else if (clearance <= MinimumAltitude)
						{
							flags |= Waypoint.RouteLineFlags.AltitudeWarning;
						}
					}
					waypoint.LineTypeToThisLocation = flags;
				}
			}
		}

		/// <summary>
		/// A direct-to whose target is at or beyond the current target: earlier direct-to points
		/// are removed first unless the target is the current target itself, then the present
		/// position goes in just before the target.
		/// </summary>
		private sealed class DirectToWaypointState
		{
			public DirectToContext Insertion;
			public bool SkipRemoval;
			public bool IsDirectTo;

			internal void ApplyRemoval()
			{
				if (!SkipRemoval)
				{
					Insertion.Plan.RemoveDirectToInsertions(0);
				}
				Insertion.ApplyInsertion();
			}
		}

		private sealed partial class DirectToContext
		{
			/// <summary>Puts End (the present position) just before Start in the route.</summary>
			internal void ApplyInsertion()
			{
				WaypointList route = Plan.Route;
				route.Insert(route.IndexOf(Start), End);
			}
		}
	}
}
