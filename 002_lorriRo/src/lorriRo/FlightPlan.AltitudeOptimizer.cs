/*
 * Chooses cruise altitudes for a flight plan's route, either one altitude for the whole route or a
 * separate band of allowed levels per route node. Optimize saves the plan as a string, runs the
 * optimization as a long action, trims helper waypoints and target altitudes, and then either
 * rebuilds the route or restores the saved plan. TryOptimizeAltitudes builds each node's band from
 * a terrain floor and a ceiling set by descent and climb limits. It then feeds the bands to the
 * schedule step. ComputeSegmentAltitude and ComputeDescentAltitude supply that ceiling from the
 * current aircraft profile.
 */
#region Imports

using System;
using System.Collections.Generic;
using lorriRo.Data;
using static lorriRo.NavDB;

#endregion

namespace lorriRo
	{
	/// <summary>
	/// Provides the ability to attempt to automatically assign a flight plan to an appropriate
	/// altitude (flight level) that is compliant with FAA US or World Flight Level Orientation
	/// rules. 
	/// </summary>
	public partial class FlightPlan
		{
		#region Public Classes

		/// <summary>
		/// Provides the ability to optimize the altitude of a route, if needed.
		/// </summary>
		public partial class AltitudeOptimizer
			{
			#region Public Methods

			/// <summary>
			/// Returns true if the north-east orientation of the route legs changes
			/// somewhere along the route.
			/// </summary>
			public bool _DoesPlanMeanderEastWest ()
				{
				// Holds the direction of the last recorded leg. The flag below is true only while
				// the first route waypoint is being examined, so that first leg seeds the
				// direction without being compared.
				Boolean f = false;
				Boolean w = true;

				foreach (Waypoint waypoint in Plan.Route)
					{
					Waypoint s = waypoint.NextWaypoint;

					// Pseudo waypoints and the final waypoint add no leg, but they still clear the
					// first-waypoint flag. For legs NE, NE, SW the method returns true at the
					// third leg.
					if (s != null && !waypoint.IsPseudoWaypoint)
						{
						Boolean t = Utilities.Geo.IsNorthEast (s.Location, waypoint.Location);

						if (t != f && !w)
							return true;

						f = t;
						}

					w = false;
					}

				return false;
				}

			/// <summary>
			/// Logs an optimization action.
			/// </summary>
			public static void Logit (String caption)
				{
				}

			/// <summary>
			/// Optimizes the altitude associated with the route. Returns true if
			/// successful, otherwise restores the plan and returns false.
			/// </summary>
			public bool Optimize (bool useSingleAltitude, bool isIFR)
				{
				OptimizationRun run = new OptimizationRun ();
				run.Optimizer = this;
				run.Dirty = useSingleAltitude;
				run.Forced = isIFR;

				Logit (StringTable.Lookup (4658));

				// Captured before the run so a failed run can restore the plan exactly as it was.
				SavedPlan = Plan.ToSaveString ();
				run.Succeeded = false;

				Platform.Instance.ExecuteLongAction (StringTable.Lookup (4646), run.RunOptimization);

				Logit (StringTable.Lookup (4667));

				// This cleanup runs whether or not the run succeeded, before the success check
				// decides between rebuilding and restoring.
				Plan.Route.RemoveUnusedOptimizationWaypoints (false);
				Plan.Route.RemoveUnnecessaryTargetAltitudes (false);

				if (run.Succeeded)
					{
					Plan.Route.RemoveUnusedOptimizationWaypoints (run.Dirty);

					Boolean b = Plan.ToSaveString () != SavedPlan;

					Plan.Route.Rebuild ();
					}
				else
					{
					// On failure the saved string is written back and reapplied, which discards
					// every altitude the run changed.
					Plan.DataString = SavedPlan;
					Plan.ApplyDataString (true, true);
					}

				// Forces a full analysis on the refresh so route data matches whichever plan
				// survived.
				Plan.Route.DoFullAnalysisNextTime = true;
				Plan.Route.RefreshRoute (true);
				Logit (StringTable.Lookup (4611));
				return run.Succeeded;
				}

			#endregion

			#region Private Methods

			/// <summary>
			/// Clears the route altitudes, builds the altitude corridors for the route
			/// and assigns target altitudes within them. Returns true if successful.
			/// </summary>
			private Boolean TryOptimizeAltitudes (ref Boolean useSingleAltitude, Boolean isIFR)
				{
				List<OptimizerNode> nodes;
				Int32 nodeCount;
				Boolean hasFixedAltitudes;
				OptimizerNode[] orderedNodes;
				Int32[][] corridors;
				Int32 index;
				List<Int32> previousLevels, levels;
				Altitude previousCeiling;
				Int32 highestFloor, highestCeiling;
				WaypointList route = Plan.Route;

				WaypointList.CurrentFlightPlanRoute = route;

				// Clears every earlier target and expected altitude so old values cannot limit the
				// new corridors.
				foreach (Waypoint waypoint in Plan.Route)
					{
					waypoint.TargetAltitude = Altitude.Null;
					waypoint.ExpectedAltitude = Altitude.Null;
					DetermineIfWaypointIsNE (waypoint, out _, out _);
					}

				Plan.EnsureReasonableAltitude (true);

				nodes = BuildOptimizationNodes ();
				nodeCount = nodes.Count;
				// Fewer than two nodes leave no corridors to chain, so the single-altitude path is
				// used. Because the parameter is passed by ref, the caller sees the change.
				useSingleAltitude = useSingleAltitude || nodeCount < 2;
				Plan.Route.RemoveUnnecessaryTargetAltitudes (true);
				Plan.Route.DoFullAnalysisNextTime = true;
				Plan.Route.UpdateRouteData ();
				Logit (StringTable.Lookup (4618) + Plan.Route.Count);
				hasFixedAltitudes = false;

				// Any waypoint whose target cannot be optimized marks the plan as having fixed
				// altitudes. This later skips the cruise search and lifts the time limit.
				foreach (Waypoint waypoint in Plan.Route)
					{
					if (!waypoint.CanOptimizeTargetAltitude)
						hasFixedAltitudes = true;
					}

				if (useSingleAltitude)
					{
					if (_CanOptimizeSimple ())
						return ApplyUniformAltitude (isIFR);

					iMessageBox.ShowModal (null, StringTable.Lookup (4631), StringTable.Lookup (4826), iMessageBox.Buttons.OK);
					return false;
					}

				Logit (StringTable.Lookup (7486));

				orderedNodes = new OptimizerNode[nodeCount];
				corridors = new Int32[nodeCount][];
				index = -1;
				previousLevels = new List<Int32> (20);
				levels = new List<Int32> (20);
				previousCeiling = Altitude.Null;

				// Nodes with no following real waypoint get no corridor, and their entry in the
				// array stays null.
				foreach (OptimizerNode node in nodes)
					{
					Waypoint waypoint = node.RouteWaypoint;
					index++;
					orderedNodes[index] = node;
					Waypoint nextReal = waypoint.NextRealWaypoint;

					if (nextReal != null)
						{
						Boolean isVFR = !isIFR;
						// The floor is the highest terrain under the node plus MinAGL, rounded in
						// 500-foot steps. For example, 3,300 ft becomes 3,500 ft.
						Altitude floor = Altitude.FromFeet (node.HighestElevation.Feet + MinAGL.Feet);
						floor = floor.RoundUp (Altitude.FromFeet (500));

						Int32 floorFeet = floor.Feet;

						// Scans ahead up to the next landing for a fixed altitude more than 1,000
						// ft above the floor. With a floor of 3,500 ft, a fixed 6,000 ft ahead
						// raises the floor to 5,000 ft and ends the scan. A fixed 4,000 ft is
						// ignored and the scan goes on.
						for (Waypoint ahead = nextReal; ahead != null; ahead = ahead.NextWaypoint)
							{
							if (ahead.IsAirportLanding)
								break;

							if (!ahead.CanOptimizeTargetAltitude)
								{
								floor = ahead._TargetAltitudeSet;

								if (floor.Feet > floorFeet + 1000)
									{
									floor = ahead._TargetAltitudeSet;
									floorFeet = floor.Feet - 1000;
									break;
									}
								}
							}

						Altitude ceiling = ComputeSegmentAltitude (waypoint);

						// The ceiling is never lower than the floor. GetLowestFRAltitudeFt then
						// replaces it and reports the leg direction used for the cruise levels.
						if (ceiling.Feet < floorFeet)
							ceiling.Feet = floorFeet;

						ceiling.Feet = GetLowestFRAltitudeFt (ceiling.Feet, waypoint, out Boolean isNorthEast);

						// Within one takeoff-to-landing stretch the ceiling never drops below the
						// previous node's ceiling. A takeoff resets the carry.
						if (!waypoint.IsTakeOffLocation && previousCeiling.IsValid && ceiling < previousCeiling)
							ceiling = previousCeiling;

						if (waypoint.IsTakeOffLocation)
							previousCeiling = Altitude.Null;
						else
							previousCeiling = ceiling;

						levels.Clear ();

						var pathElement = waypoint.PathElement;

						if (pathElement != null)
							{
							var minimum = pathElement.GetMinimumAltitude ();

							if (minimum.IsValid && minimum.Feet < floorFeet)
								minimum.Feet = floorFeet;

							var previous = waypoint.PreviousWaypoint;

							if (previous != null)
								{
								// When the previous waypoint has the same short name and location,
								// the higher of the two path-element minima applies. The previous
								// minimum is used if this one is null.
								if (previous.ObjectShortName == waypoint.ObjectShortName)
									{
									if (waypoint.Location == previous.Location)
										{
										var previousElement = previous.PathElement;

										if (previousElement != null)
											{
											var previousMinimum = previousElement.GetMinimumAltitude ();

											if (previousMinimum.IsValid)
												{
												if (minimum.IsNull || minimum < previousMinimum)
													minimum = previousMinimum;
												}
											}
										}
									}
								}

							var maximum = pathElement.GetMaximumAltitude ();

							// A path-element maximum is capped at the computed ceiling.
							if (maximum.IsValid && maximum > ceiling)
								maximum = ceiling;

							if (minimum.IsValid)
								{
								if (maximum.IsValid)
									AddCruiseLevels (levels, isNorthEast, isVFR, minimum.Feet, maximum, node.LowestElevation);
								else
									AddCruiseLevels (levels, isNorthEast, isVFR, minimum.Feet, ceiling, node.LowestElevation);
								}
							else
								{
								if (maximum.IsValid)
									AddCruiseLevels (levels, isNorthEast, isVFR, floorFeet, maximum, node.LowestElevation);
								else
									AddCruiseLevels (levels, isNorthEast, isVFR, floorFeet, ceiling, node.LowestElevation);
								}
							}
						else
							AddCruiseLevels (levels, isNorthEast, isVFR, floorFeet, ceiling, node.LowestElevation);

						// Merges this node's levels into the gaps of the previous corridor,
						// walking both from the top down. For example, with previous levels
						// [3000,5000,7000] and new levels [4000,6000,8000], 8000 is skipped and
						// 6000 and 4000 are inserted. That gives [3000,4000,5000,6000,7000], so
						// the two corridors share levels. Levels equal to existing ones are not
						// inserted.
						if (previousLevels.Count > 1 && levels.Count > 0)
							{
							var previousIndex = previousLevels.Count - 2;
							var upper = previousLevels[previousIndex + 1];
							var levelIndex = levels.Count - 1;
							var level = levels[levelIndex];
							var inserted = false;

							while (levelIndex >= 0 && previousIndex >= 0)
								{
								var lower = previousLevels[previousIndex];
								level = levels[levelIndex];

								if (level >= upper)
									levelIndex--;
								else if (level <= lower)
									{
									previousIndex--;
									upper = lower;
									}
								else
									{
									inserted = true;
									previousLevels.Insert (previousIndex + 1, level);
									levelIndex--;
									}
								}

							if (inserted)
								{
								if (previousLevels.Count == 0)
									Log.Warn (StringTable.Lookup (7432), index, node);

								// The enlarged list replaces the previous node's corridor.
								corridors[index - 1] = previousLevels.ToArray ();
								}
							}

						if (levels.Count == 0)
							Log.Warn (StringTable.Lookup (7548), index, node);

						corridors[index] = levels.ToArray ();

						// Bounds come from the first and last levels, so each level list is taken
						// as ascending.
						if (levels.Count > 0)
							{
							nodes[index].LowerBound = Altitude.FromFeet (levels[0]);
							nodes[index].UpperBound = Altitude.FromFeet (levels[levels.Count - 1]);
							}

						previousLevels.Clear ();
						previousLevels.AddRange (levels);
						}
					}

				Logit (StringTable.Lookup (7591) + orderedNodes.Length + StringTable.Lookup (36701) + Plan.Route.Count);

				highestFloor = 0;
				highestCeiling = 0;

				// Finds the highest corridor bottom and the highest corridor top over all
				// non-empty corridors. These limit the cruise-altitude search.
				foreach (Int32[] corridor in corridors)
					{
					if (corridor != null && corridor.Length != 0)
						{
						var first = corridor[0];

						if (first > highestFloor)
							highestFloor = first;

						var last = corridor[corridor.Length - 1];

						if (last > highestCeiling)
							highestCeiling = last;
						}
					}

				Time maxTime = Time.FromHours (200);
				Altitude cruiseAltitude = Altitude.Null;

				// A shared cruise altitude is only computed for a route with exactly one landing
				// and no fixed altitudes. In every other case it stays null.
				if (Plan.Route.GetLandingCount () == 1)
					{
					if (!hasFixedAltitudes)
						{
						cruiseAltitude = ComputeCruiseAltitude (ref maxTime, isIFR, Altitude.FromFeet (highestFloor), Altitude.FromFeet (highestCeiling));
						}
					}

				Logit (StringTable.Lookup (7605) + orderedNodes.Length + StringTable.Lookup (36701) + Plan.Route.Count);

				if (hasFixedAltitudes)
					maxTime = Time.MaximumValue;

				ApplyAltitudeSchedule (cruiseAltitude, maxTime, orderedNodes, corridors);
				Plan.RemoveVerticalZigZags ();

				// After scheduling and zig-zag removal, a target below the node's lower bound is
				// raised to that bound. A waypoint whose target comes from an approach element is
				// set to that element's minimum.
				foreach (OptimizerNode node in nodes)
					{
					Altitude target = node.RouteWaypoint._TargetAltitudeSet;

					if (target.IsValid && node.RouteWaypoint._TargetAltitudeSet < node.LowerBound)
						node.RouteWaypoint.UserSetTargetAltitude (node.LowerBound);

					if (node.RouteWaypoint.IsTargetAltitudeSpecifiedByApproachElement)
						{
						var minimum = node.RouteWaypoint.PathElement.GetMinimumAltitude ();

						if (minimum.IsValid && node.RouteWaypoint.TargetAltitude != minimum)
							node.RouteWaypoint.UserSetTargetAltitude (minimum);
						}
					}

				return true;
				}

			/// <summary>
			/// Returns the highest altitude usable from the waypoint, limited by the
			/// descent over the rest of the segment and, after a takeoff, by the climb
			/// slope from that takeoff.
			/// </summary>
			private Altitude ComputeSegmentAltitude (Waypoint waypoint)
				{
				Distance distanceFromTakeoff;
				Distance remaining;
				Altitude highest;
				Waypoint takeoff = waypoint.PreviousTakeOffLocation;
				Waypoint current = waypoint.NextWaypoint;

				distanceFromTakeoff = waypoint.DistanceToPreviousTakeoff ();
				// Starts from the distance back to the previous takeoff plus the next leg. The
				// loop then adds each further leg up to the next takeoff or the route's last
				// waypoint, and tracks the highest terrain on those legs.
				remaining = distanceFromTakeoff + current.DistanceFromPreviousWaypoint;
				highest = waypoint.MaxElevationToNextWaypoint;

				if (highest.IsNull)
					highest = waypoint.GroundElevation;

				while (current != null && !current.IsTakeOffLocation && current.NextWaypoint != null)
					{
					if (current.MaxElevationToNextWaypoint > highest)
						highest = current.MaxElevationToNextWaypoint;

					current = current.NextWaypoint;
					remaining += current.DistanceFromPreviousWaypoint;
					}

				// The descent altitude comes from the whole segment length, measured from the
				// previous takeoff, over its highest terrain.
				Altitude result = ComputeDescentAltitude (remaining, highest);

				if (waypoint.IsTakeOffLocation || waypoint.IsProceduralRunway)
					return result;

				var climbSlope = AircraftProfile.Current.GetClimbSlope (waypoint);
				int clearance = 500;

				// The climb limit is takeoff elevation plus 500 ft plus slope times distance
				// flown. For example, with 1,000 ft, a slope of 0.05 and 60,000 ft flown, the
				// limit is 4,500 ft and caps the descent altitude.
				Altitude climbLimit = takeoff.GroundElevation;
				climbLimit = Altitude.FromFeet (clearance + climbLimit.Feet + (Int32)(climbSlope * distanceFromTakeoff.Feet));

				Altitude roundedLimit = climbLimit.RoundUp (Altitude.FromFeet (500));

				if (result > roundedLimit)
					result = roundedLimit;

				return result;
				}

			/// <summary>
			/// Returns the altitude above the given elevation from which a descent
			/// over the given distance is possible, but at least the minimum AGL plus
			/// 1000 feet above it.
			/// </summary>
			private Altitude ComputeDescentAltitude (Distance distance, Altitude elevation)
				{
				AircraftProfile profile = AircraftProfile.Current;
				Int32 descentFeetPerHour = profile.DescentRateFPM * 60;
				Int32 speedFeetPerHour = profile.DescendSpeedKnots * 6076;
				// 6076 converts knots to feet per hour. The ratio is horizontal feet per vertical
				// foot of descent, scaled by 7/3 in integer math. For example, 120 knots and 500
				// fpm give 729,120 and 30,000, so the ratio is 56.
				Int32 ratio = 7 * speedFeetPerHour / (3 * descentFeetPerHour);

				// For example, 30 nm is 182,280 ft, and 182,280 / 56 gives about 3,255 ft of
				// height. That height is then raised to at least MinAGL plus 1,000 ft.
				Altitude height = Altitude.FromFeet (distance.Feet / ratio);
				Int32 minimumHeight = MinAGL.Feet + 1000;

				if (height.Feet < minimumHeight)
					height.Feet = minimumHeight;

				return elevation + height;
				}

			/// <summary>
			/// Attempts to make the entire route a single altitude. Returns true if
			/// successful.
			/// </summary>
			private bool ApplyUniformAltitude (bool isIFR)
				{
				Time maxTime = Time.FromHours (200);

				// Searches the full altitude range with a 200-hour time limit. The route is
				// changed only if a valid altitude comes back.
				Altitude altitude = ComputeCruiseAltitude (ref maxTime, isIFR, Altitude.Zero, Altitude.MaximumAltitude);

				if (altitude.IsValid)
					Plan.Route.SetAllUniformAltitude (altitude, true);

				return altitude.IsValid;
				}

			#endregion
			}

		#endregion
		}
	}
