/*
 * Chooses cruise and per-waypoint target altitudes for a flight plan's route by trying altitudes
 * on the live route and comparing the resulting arrival time at the last waypoint.
 * ComputeCruiseAltitude searches a single uniform altitude between a terrain floor and a
 * performance ceiling. ApplyAltitudeSchedule then turns each optimizer node's candidate altitude
 * list into waypoint targets through ApplyRangeAltitudes, PropagateTargetAltitudes and
 * FillMissingAltitudes, and repairs legs too short to climb or descend. Every trial writes
 * altitudes into Plan.Route and recalculates it, so the route itself is the shared state. Each
 * step keeps or restores a change depending on TryAdvanceAltitude.
 */
using System;
using System.Collections.Generic;
using static lorriRo.Utilities;
using lorriRo.Data;
using System.Linq;

namespace lorriRo
{
	// flight plan
	//======================================================
	partial class FlightPlan
	{
		// route optimization/adjustment utility class
		//========================================
		public partial class AltitudeOptimizer
		{
			private Altitude ComputeCruiseAltitude(ref Time bestTime, bool isIfr, Altitude minimumAltitude, Altitude maximumAltitude)
			{
				Waypoint
					lastWaypoint = Plan.Route.LastWaypoint;

				Altitude
					ceiling = Altitude.FromFeet(lorriRo.Data.AircraftProfile.Current.ServiceCeiling);

				// Starts at the whole route length so any real takeoff-to-waypoint distance found
				// below can only make it shorter.
				Distance
					shortestLeg = Plan.Route.TotalDistance;

				foreach (var waypoint in Plan.Route)
				{
					if (waypoint.IsTakeOffLocation)
						continue;

					if (waypoint.PreviousTakeOffLocation == null)
						continue;

					// Distance from the previous takeoff to this waypoint. The shortest one limits
					// the ceiling through ComputeDescentAltitude, so the aircraft can still get
					// down on the shortest hop.
					var legDistance = waypoint.DistanceFromPreviousWaypoint + waypoint.PreviousWaypoint.DistanceToPreviousTakeoff();
					if (legDistance < shortestLeg)
						shortestLeg = legDistance;
				}

				if (ceiling > maximumAltitude)
					ceiling = maximumAltitude;

				Altitude
					descentLimit = ComputeDescentAltitude(shortestLeg, Data.Elevations.MaxElevation);

				if (ceiling > descentLimit)
					ceiling = descentLimit;

				Altitude
					maxElevation = Data.Elevations.MaxElevation;

				Altitude
					floor = maxElevation + MinAGL;

				if (floor < minimumAltitude)
					floor = minimumAltitude;

				// Applied after the caps above, so the ceiling is never below 3500 ft over the
				// highest elevation, even when the service ceiling, maximum altitude or descent
				// limit is lower.
				Altitude
					terrainCeiling = maxElevation + Altitude.FromFeet(3500);

				if (ceiling.Feet < terrainCeiling.Feet)
					ceiling = terrainCeiling;

				Altitude
					candidate = maxElevation + Altitude.FromFeet(2000);

				candidate = Altitude.FromFeet(MathUtil.SnapToIncrement(candidate.Feet, 1000));

				Altitude
					result = Altitude.Null;

				bool
					northEast = Utilities.Geo.IsNorthEast(Plan.Route.LastWaypoint.Location, Plan.Route.FirstWaypoint.Location);

				bool
					addHalfThousand = !isIfr;

				// The start value is set here by direction and flight rules, replacing the value
				// set above. Steps of 2000 ft follow. Example: northeast VFR gives 1500, 3500,
				// 5500 ft; otherwise IFR gives 2000, 4000, 6000 ft.
				if (northEast)
					candidate.Feet = 1000;
				else
					candidate.Feet = 2000;

				if (addHalfThousand)
					candidate.Feet += 500;

				while (candidate <= ceiling)
				{
					// Candidates below the floor are stepped past without being tried, but they
					// still advance by 2000 ft.
					if (candidate >= floor)
					{
						Plan.Route.SetAllUniformAltitude(candidate, true);
						Plan.Route.AllowOptimization = true;
						// The arrival time at the last waypoint is only meaningful after the
						// refresh, so the uniform altitude must be set and the route refreshed
						// before that time is read.
						Plan.Route.RefreshRoute(true);

						Time
							routeTime = lastWaypoint.TimeOffsetFromStart;

						TryAdvanceAltitude(candidate, routeTime, ref result, ref bestTime, false);
					}

					candidate.Feet += 2000;
				}

				return result;
			}

			private void ApplyAltitudeSchedule(Altitude altitude, Time originalTime, OptimizerNode[] nodes, int[][] candidateAltitudes)
			{
				int
					nodeIndex = 0;

				Altitude
					currentAltitude = altitude;

				Waypoint
					lastWaypoint = Plan.Route.LastWaypoint;

				List<AltitudeAssignment>
					changes = null;

				Time
					changedTime = Time.MaximumValue;

				Logit(StringTable.Lookup(7554));
				// With several landings, a one-altitude-per-segment schedule is computed first and
				// its arrival time is saved. It is compared at the end with the schedule built
				// from the nodes.
				if (Plan.Route.GetLandingCount() > 1)
				{
					changes = CollectAltitudeChanges(altitude, originalTime, nodes, candidateAltitudes);
					changedTime = lastWaypoint.TimeOffsetFromStart;
				}

				Logit(StringTable.Lookup(7569));
				foreach (var node in nodes)
				{
					var altitudes = candidateAltitudes[nodeIndex];
					// The range runs from this node to node.PreviousNode, and currentAltitude
					// carries the chosen altitude on to the next node. ApplyRangeAltitudes writes
					// up to the route's end, so each later node overwrites the tail left by the
					// earlier one.
					ApplyRangeAltitudes(node, node.PreviousNode, ref currentAltitude, altitudes);
					Logit(StringTable.Lookup(7648) + node.RouteWaypoint.Index + StringTable.Lookup(36245) + node.RouteWaypoint.DistanceFromPreviousWaypoint + StringTable.Lookup(36245) + node.RouteWaypoint.DisplayName);
					nodeIndex++;
				}

				Logit(StringTable.Lookup(7668));
				if (nodes.Length != 0)
				{
					// Gives every route index the candidate list of the last node reached at or
					// before it. Example: nodes at indices 0 and 3 give indices 0 to 2 the list of
					// node 0 and indices 3 onward the list of node 3.
					var perWaypoint = new int[Plan.Route.Count][];
					var current = candidateAltitudes[0];
					var next = 1;
					perWaypoint[0] = current;

					for (var i = 1; i < Plan.Route.Count; i++)
					{
						if (ReferenceEquals(nodes[next].RouteWaypoint, Plan.Route[i]))
						{
							current = candidateAltitudes[next];
							next++;
						}

						perWaypoint[i] = current;
					}

					try
					{
						// Keeps the route from dropping targets while they are being copied and
						// pruned. The finally block turns this off again even if an exception is
						// thrown.
						Plan.Route.DisableRemovalOfUnnecessaryTargetAltitudes = true;
						PropagateTargetAltitudes(perWaypoint);
						Logit(StringTable.Lookup(7619));
						FillMissingAltitudes();
					}
					finally
					{
						Plan.Route.DisableRemovalOfUnnecessaryTargetAltitudes = false;
					}
				}

				float
					climbFactor = 1f / lorriRo.Data.AircraftProfile.Current.GetClimbSlope(null);

				float
					descentFactor = -1f / lorriRo.Data.AircraftProfile.Current.GetDescentSlope(null);

				// Walks legs backward and checks whether the altitude change fits in the leg
				// length. Example: a factor of 10 and a 1000 ft climb needs 10000 ft of distance.
				// A 6000 ft leg reaches only 600 ft, so the earlier waypoint is raised to target
				// minus 600.
				for (var i = Plan.Route.Count - 1; i >= 1; i--)
				{
					var waypoint = Plan.Route[i];
					var previous = Plan.Route[i - 1];
					// Pseudo waypoints, procedural runways and takeoff locations are never moved
					// by this repair.
					if (previous.IsPseudoWaypoint)
						continue;

					if (previous.IsProceduralRunway)
						continue;

					if (previous.IsTakeOffLocation)
						continue;

					var target = waypoint._TargetAltitudeSet;
					var previousTarget = previous._TargetAltitudeSet;
					if (!target.IsValid)
						continue;

					if (!previousTarget.IsValid)
						continue;

					var difference = target - previousTarget;
					var factor = difference.Feet >= 0 ? climbFactor : descentFactor;
					var required = Distance.FromFeet((double)(difference.Feet * factor));
					if (waypoint.DistanceFromPreviousWaypoint < required)
					{
						var available = waypoint.DistanceFromPreviousWaypoint;
						var reachable = Altitude.FromFeet((int)(available.Feet / factor));
						previous.SetOptimizedTargetAltitude(target - reachable);
					}
				}

				Logit(StringTable.Lookup(7634));

				Time
					newTime = lastWaypoint.TimeOffsetFromStart;

				// In simple altitude mode, the first waypoint's target is lowered so it never
				// exceeds the chosen cruise altitude.
				if (Plan.Route.IsSimpleAltitudeMode())
				{
					var firstTarget = Plan.Route.FirstWaypoint.TargetAltitude;
					if (firstTarget.IsValid)
						if (firstTarget > altitude)
							Plan.Route.FirstWaypoint.TargetAltitude = altitude;
				}

				Logit(StringTable.Lookup(7201));
				// The per-segment schedule replaces the node-based one only when it arrives
				// strictly earlier. Its assignments are written onto the segment start waypoints
				// after all targets are cleared.
				if (changes != null)
					if (changedTime < newTime)
					{
						newTime = changedTime;
						Plan.Route.SetAllUniformAltitude(Altitude.Null, true);

						foreach (var assignment in changes)
							nodes[assignment.Index].RouteWaypoint.TargetAltitude = assignment.Altitude;

						Plan.Route.UpdateRouteData();
						Logit(StringTable.Lookup(7216));
					}

				// If the schedule does not beat the original time, the route goes back to one
				// uniform altitude. This is skipped when any waypoint's target was set by a path
				// element.
				if (originalTime <= newTime)
				{
					var specified = false;
					foreach (var waypoint in Plan.Route)
						if (waypoint.IsTargetAltitudeSpecifiedByPathElement)
							specified = true;

					if (!specified)
					{
						Plan.Route.SetAllUniformAltitude(altitude, true);
						Logit(StringTable.Lookup(7231));
					}
				}
			}

			/// <summary>
			/// Walking backward, copies the next real waypoint's target onto the current one, so a
			/// later altitude is reached earlier. Each copy is tested by recalculating the route.
			/// Returns true if any copy was kept.
			/// </summary>
			private bool PropagateTargetAltitudes(int[][] candidateAltitudes)
			{
				Waypoint
					lastWaypoint = Plan.Route.LastWaypoint;

				Waypoint
					next = lastWaypoint;

				bool
					changed = false;

				for (var i = Plan.Route.Count - 2; i >= 0; i--)
				{
					var waypoint = Plan.Route[i];
					if (waypoint.IsPseudoWaypoint)
						continue;

					if (next.IsTakeOffLocation)
					{
						next = waypoint;
						continue;
					}

					var target = next.TargetAltitude;
					if (target.IsNull)
					{
						next = waypoint;
						continue;
					}

					// Skips the copy when it would leave less than MinAGL above the highest
					// elevation on the leg.
					var minimum = waypoint.MaxElevationToNextWaypoint + MinAGL;
					if (target < minimum)
					{
						next = waypoint;
						continue;
					}

					// When the altitude is more than 3000 ft above the lowest ground on the leg,
					// it is copied only if it is one of this index's candidate altitudes.
					if (target.Feet - waypoint.MinElevationToNextWaypoint.Feet > 3000)
					{
						var candidates = candidateAltitudes[i];
						var found = false;
						for (var j = 0; j < candidates.Length; j++)
							if (candidates[j] == target.Feet)
								found = true;

						if (!found)
						{
							next = waypoint;
							continue;
						}
					}

					var previousTarget = waypoint._TargetAltitudeSet;
					var startTime = lastWaypoint.TimeOffsetFromStart;
					waypoint.SetOptimizedTargetAltitude(target);
					Plan.Route.AllowOptimization = true;
					Plan.Route.UpdateRouteData();

					var newTime = lastWaypoint.TimeOffsetFromStart;
					// Takes 15 seconds off the new time before the comparison. If
					// TryAdvanceAltitude still prefers the old altitude, it is restored.
					newTime -= Time.FromSeconds(15);
					if (TryAdvanceAltitude(previousTarget, startTime, ref target, ref newTime, true))
					{
						waypoint.TargetAltitude = previousTarget;
						Plan.Route.AllowOptimization = true;
						Plan.Route.UpdateRouteData();
					}
					else
						changed = true;

					// Runs in every branch, so next always tracks the waypoint just visited,
					// skipping pseudo waypoints.
					next = waypoint;
				}

				return changed;
			}

			/// <summary>
			/// Removes a single waypoint's target when both neighbours share a different altitude
			/// that also clears the terrain, flattening a one-point bump. The removal is undone
			/// when TryAdvanceAltitudeWithLimit favours the original target.
			/// </summary>
			private void FillMissingAltitudes()
			{
				Waypoint
					lastWaypoint = Plan.Route.LastWaypoint;

				for (var i = Plan.Route.Count - 2; i >= 1; i--)
				{
					var waypoint = Plan.Route[i];
					var target = waypoint.TargetAltitude;
					if (waypoint.IsPseudoWaypoint || target.IsNull || waypoint.IsTakeOffLocation)
						continue;

					var previousTarget = waypoint.PreviousWaypoint.TargetAltitude;
					if (previousTarget.IsNull)
					{
						// With no target of its own, the previous waypoint's effective altitude is
						// taken from the inherited altitude.
						var inherited = Plan.Route.GetInheritedWaypointAltitude(waypoint.PreviousWaypoint, false);
						if (inherited.TargetAltitude.IsValid)
							previousTarget = inherited.TargetAltitude;
					}

					if (!previousTarget.IsValid)
						continue;

					var nextTarget = waypoint.NextWaypoint.TargetAltitude;
					if (!nextTarget.IsValid)
						continue;

					if (target == previousTarget)
						continue;

					if (previousTarget != waypoint.NextWaypoint.TargetAltitude)
						continue;

					var minimum = waypoint.MaxElevationToNextWaypoint + MinAGL;
					if (previousTarget < minimum)
						continue;

					var startTime = lastWaypoint.TimeOffsetFromStart;
					waypoint.TargetAltitude = Altitude.Null;
					Plan.Route.AllowOptimization = true;
					Plan.Route.UpdateRouteData();

					var newTime = lastWaypoint.TimeOffsetFromStart;
					if (!TryAdvanceAltitudeWithLimit(target, startTime, ref previousTarget, ref newTime, false, 3))
						continue;

					waypoint.TargetAltitude = target;
					Plan.Route.AllowOptimization = true;
					Plan.Route.UpdateRouteData();
				}
			}

			/// <summary>
			/// Splits the nodes at takeoff locations and resolves one altitude for each segment,
			/// recording it at the segment's start index. Example: six nodes with a takeoff at
			/// index 3 give assignments at 0 (nodes 0 to 3) and at 3 (nodes 3 to 5).
			/// </summary>
			private List<AltitudeAssignment> CollectAltitudeChanges(Altitude altitude, Time originalTime, OptimizerNode[] nodes, int[][] candidateAltitudes)
			{
				Plan.Route.SetAllUniformAltitude(altitude, true);

				var
					changes = new List<AltitudeAssignment>();

				int
					start = 0;

				for (var i = 1; i < nodes.Length; i++)
				{
					if (!nodes[i].RouteWaypoint.IsTakeOffLocation)
						continue;

					var segmentAltitude = ResolveSegmentAltitude(start, i, nodes, candidateAltitudes);
					changes.Add(new AltitudeAssignment { Index = start, Altitude = segmentAltitude });
					start = i;
					// Skips the node right after a takeoff, so a takeoff followed at once by
					// another takeoff is not split a second time.
					i++;
				}

				if (start < nodes.Length - 1)
					changes.Add(new AltitudeAssignment { Index = start, Altitude = ResolveSegmentAltitude(start, nodes.Length - 1, nodes, candidateAltitudes) });

				return changes;
			}

			private Altitude ResolveSegmentAltitude(int start, int end, OptimizerNode[] nodes, int[][] candidateAltitudes)
			{
				int
					highest = candidateAltitudes[start][0];

				int
					highestIndex = start;

				// Only the first candidate of each node from start up to end - 1 is compared. That
				// node's whole list is then searched.
				for (var i = start; i < end; i++)
					if (candidateAltitudes[i][0] > highest)
					{
						highest = candidateAltitudes[i][0];
						highestIndex = i;
					}

				Altitude
					result = Altitude.FromFeet(highest);

				ApplyRangeAltitudes(nodes[start], nodes[end], ref result, candidateAltitudes[highestIndex]);
				return result;
			}

			private void ApplyRangeAltitudes(OptimizerNode startNode, OptimizerNode endNode, ref Altitude altitude, int[] candidates)
			{
				if (endNode == null)
					return;

				if (candidates.Length == 0)
				{
					Log.Warn(StringTable.Lookup(7182), new object[] { altitude, startNode, endNode });
					return;
				}

				// 200 hours stands in for a time that any real candidate beats. The incoming
				// altitude replaces it as the baseline only if it is valid and not below the
				// lowest candidate.
				Time
					bestTime = Time.FromHours(200);

				Altitude
					best = Altitude.FromFeet(candidates[0]);

				if (altitude.IsValid && altitude.Feet >= candidates[0])
				{
					bestTime = CalculateRouteTime(startNode, altitude, endNode.RouteWaypoint);
					best = altitude;
				}

				Logit(StringTable.Lookup(7234) + startNode.RouteWaypoint.Index + StringTable.Lookup(36245) + startNode.RouteWaypoint.DistanceFromPreviousWaypoint + StringTable.Lookup(36245) + startNode.RouteWaypoint.DisplayName);

				for (var i = 0; i < candidates.Length; i++)
				{
					var candidate = Altitude.FromFeet(candidates[i]);
					var routeTime = CalculateRouteTime(startNode, candidate, endNode.RouteWaypoint);
					TryAdvanceAltitude(candidate, routeTime, ref best, ref bestTime, false);
				}

				Waypoint
					waypoint = startNode.RouteWaypoint;

				OptimizerNode
					node = startNode;

				Altitude
					current = best;

				while (waypoint != null)
				{
					// The start waypoint gets the chosen altitude as it is. Later waypoints get it
					// clamped to the bounds of the node they fall under, and the clamped value
					// carries forward.
					waypoint.SetOptimizedTargetAltitude(current);
					waypoint = waypoint.NextRealWaypoint;
					if (waypoint == null)
						break;

					// Moves to the next node once its route waypoint is reached, so the bounds
					// follow the route.
					if (node.PreviousNode != null && ReferenceEquals(node.PreviousNode.RouteWaypoint, waypoint))
						node = node.PreviousNode;

					if (current < node.LowerBound)
						current = node.LowerBound;

					if (current > node.UpperBound)
						current = node.UpperBound;
				}

				// Returns the chosen altitude, not the last clamped value, so the caller's next
				// range starts from it.
				altitude = best;
			}
		}
	}
}
