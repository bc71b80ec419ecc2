/*
 * Turns a provider's sample stream into SampleCount terrain heights. UpdateMaxElevations loads the
 * elevation map on first use, then walks GetSamples under the map's DataLock. Each group of
 * SubSampleInterval sub-samples is reduced to its highest terrain, written to MaxElevations and,
 * when given, to safeElevations. On samples flagged MoveToNextWaypoint it stores the terrain
 * extents since the previous flag on the route's waypoints. It also keeps overall extents and
 * returns the last sample location, which becomes the end of the obstruction and airspace query.
 */
using System;

namespace lorriRo
{
	public partial class RouteData
	{
		public class ElevationData
		{
			#region Constructor
			public ElevationData(RouteData data, bool useFilteredElevations) {
				this.Data = data;
				this.MaxElevations = new short[data.SampleCount];

				this.UseFilteredElevations = useFilteredElevations;
				_elevationMap = null;
			}
			#endregion

			#region Object Properties
			public readonly RouteData  Data;
			public Altitude              MaxElevation;
			public Altitude			     MinElevation;
			public readonly bool         UseFilteredElevations;
			protected lorriRo.Elevations.ElevationMap _elevationMap;

			public readonly short[]    MaxElevations;
			#endregion

			#region Object Methods
			public Coordinate UpdateMaxElevations(IRouteSamplesProvider routePoints, short[] safeElevations, WaypointList route, Waypoint endWP) {
				int		     subSampleInterval = routePoints.SubSampleInterval;
				bool		 hasSafeElevations = safeElevations != null;
				int			 sampleCount = this.Data.SampleCount;
				Altitude	 maxElevation = Altitude.MinimumAltitude;
				Altitude	 minElevation = Altitude.MaximumAltitude;

				if (_elevationMap == null) {
					_elevationMap = lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(0, UseFilteredElevations);
				}

				// Without a map it returns the start location and leaves MaxElevations and the
				// extents as they were.
				if (_elevationMap == null) {
					return routePoints.StartLocation;
				}

				Lock.Execute(_elevationMap.DataLock, "ElevationData.UpdateMaxElevations", () => {
					Altitude criticalThreshold;
					Altitude warningThreshold;
					Data.GetElevationThresholds(0, out criticalThreshold, out warningThreshold);
					Altitude warningThresholdDifference = criticalThreshold - warningThreshold;
					bool realtimeSamples = Data.AreThresholdsVariable;

					int			 preRangeCount = -1;
					int			 subSampleNum = subSampleInterval;
					Altitude	 maxElev = Altitude.MinimumAltitude;
					Altitude	 climbSafeElevation = Altitude.MaximumAltitude;
					Altitude	 maxClimb = Altitude.MinimumAltitude;
					Coordinate	 prevRouteSample = Coordinate.Null;
					Altitude	 maxElev_preRange = Altitude.MinimumAltitude;
					Altitude	 prevMaxElev_preRange = Altitude.MinimumAltitude;
					Altitude	 minElev = Altitude.MaximumAltitude;
					Waypoint	 nextWaypoint = (route != null) ? route[0] : null;

					foreach (RouteSample routeSample_uw in routePoints.GetSamples(endWP)) {
						prevRouteSample = routeSample_uw.Location;
						Altitude safeElevation = routeSample_uw.SafeElevation;
						Altitude sampleElevation;

						#region nextWaypointSetup
						if (nextWaypoint != null) {
							if (routeSample_uw.MoveToNextWaypoint) {
								// A leg that received no samples inherits the previous leg's
								// maximum.
								if (maxElev_preRange.Feet == Altitude.MinimumAltitude.Feet) {
									maxElev_preRange = prevMaxElev_preRange;
								}
								nextWaypoint.MaxElevationToNextWaypoint = maxElev_preRange;
								prevMaxElev_preRange = maxElev_preRange;
								maxElev_preRange = Altitude.MinimumAltitude;
								nextWaypoint.MinElevationToNextWaypoint = minElev;
								minElev = Altitude.MaximumAltitude;

								// When even that is unset, both extents fall back to the sample's
								// safe elevation.
								if (nextWaypoint.MaxElevationToNextWaypoint.Feet == Altitude.MinimumAltitude.Feet) {
									nextWaypoint.MaxElevationToNextWaypoint = safeElevation;
									nextWaypoint.MinElevationToNextWaypoint = safeElevation;
								}

								var nextWaypointPseudoItem = nextWaypoint.NextRealWaypoint;
								// A following waypoint with the same short name and location is
								// treated as a duplicate: it gets the same extents and is skipped.
								if (nextWaypointPseudoItem.ObjectShortName == nextWaypoint.ObjectShortName) {
									if (nextWaypointPseudoItem.Location == nextWaypoint.Location) {
										nextWaypointPseudoItem.MaxElevationToNextWaypoint = nextWaypoint.MaxElevationToNextWaypoint;
										nextWaypointPseudoItem.MinElevationToNextWaypoint = nextWaypoint.MinElevationToNextWaypoint;
										nextWaypointPseudoItem = nextWaypointPseudoItem.NextRealWaypoint;
									}
								}

								nextWaypoint = nextWaypointPseudoItem;
							}
						}
						#endregion

						// Each group keeps its highest terrain, plus the safe elevation of the
						// sub-sample that needs the largest climb (terrain minus safe elevation).
						// For example, with interval 3, terrain of 1200, 1500 and 1300 gives 1500.
						if (subSampleInterval > 1) {
							Altitude elevation = _elevationMap.GetElevation_NoLock(prevRouteSample);

							if (elevation > maxElev) {
								maxElev = elevation;
							}

							if (hasSafeElevations) {
								var climb = elevation - safeElevation;
								if (climb > maxClimb) {
									maxClimb = climb;
									climbSafeElevation = safeElevation;
								}
							}

							--subSampleNum;

							if (subSampleNum > 0) {
								continue;
							}

							sampleElevation = maxElev;
							safeElevation = climbSafeElevation;
							maxElev = Altitude.MinimumAltitude;
							climbSafeElevation = Altitude.MaximumAltitude;
							maxClimb = Altitude.MinimumAltitude;
							subSampleNum = subSampleInterval;
						} else {
							sampleElevation = _elevationMap.GetElevation_NoLock(prevRouteSample);
						}

						// preRangeCount starts at -1, so the first full sample writes index 0.
						// Enumeration stops once SampleCount samples are stored; slots the
						// provider never reaches keep their earlier values.
						if (++preRangeCount >= sampleCount) {
							break;
						}

						if (sampleElevation._Feet > maxElev_preRange._Feet) {
							maxElev_preRange._Feet = sampleElevation._Feet;
						}

						if (sampleElevation._Feet < minElev._Feet) {
							minElev._Feet = sampleElevation._Feet;
						}

						if (sampleElevation.IsNull) {
							Log.Error("MaxElev null at {0}", prevRouteSample);
							sampleElevation = Altitude.Zero;
						}
						if (realtimeSamples) {
							criticalThreshold = safeElevation + warningThresholdDifference;
							warningThreshold = safeElevation;
						}

						if (sampleElevation > maxElevation) {
							maxElevation = sampleElevation;
						}
						if (sampleElevation < minElevation) {
							minElevation = sampleElevation;
						}

						MaxElevations[preRangeCount] = sampleElevation.FeetShort;

						if (hasSafeElevations) {
							safeElevations[preRangeCount] = safeElevation.FeetShort;
						}
					}

					// The last leg's extents are written after the stream ends, because no final
					// flag closes it.
					if (nextWaypoint != null) {
						nextWaypoint.MaxElevationToNextWaypoint = maxElev_preRange;
						nextWaypoint.MinElevationToNextWaypoint = minElev;
					}
				});

				MaxElevation = maxElevation;
				MinElevation = minElevation;

				return routePoints.CurrentSample.Location;
			}
			#endregion
		}
	}
}
