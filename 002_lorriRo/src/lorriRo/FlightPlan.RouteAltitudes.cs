/*
 * Works out suggested altitudes for a flight plan's route and manages which chart plates are
 * pinned to the plan. ApplyFlightRouteAltitudes splits the route into legs, each starting at a
 * take-off location and ending at the next one or at the last waypoint. For each leg it uses
 * terrain elevation, elevation alerts and procedure limits to set the leg's altitudes through
 * SetWaypointAltitude, which records whether anything changed. After any change the route is
 * refreshed and RemoveVerticalZigZags compares each airway stretch after a take-off location with
 * that airport's target altitude. The plate methods keep chartList ordered, then save, raise a
 * change event and share the plan.
 */
using System.Collections.Generic;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// Returns false if the route has one waypoint or none, or if it already has altitudes and
		/// force is false. Otherwise it returns true, even when nothing changed. Values for each
		/// leg are gathered as the loop passes its waypoints and applied when the next boundary is
		/// reached.
		/// </summary>
		private bool ApplyFlightRouteAltitudes(bool force)
		{
			Waypoint segmentStart = null;
			Altitude maxElevation = Altitude.MinimumAltitude;
			bool changed = false;
			Waypoint firstPathWaypoint = null;
			Altitude requiredMinimum = Altitude.MinimumAltitude;
			bool hasAlert = false;
			// True when at least one waypoint already has an altitude.
			bool hasAltitudes = !this.Route.AreAllAltitudesNull();
			if (this.Route.Count <= 1)
			{
				return false;
			}
			if (!(!hasAltitudes || force))
			{
				return false;
			}
			bool isNorthEast = Utilities.Geo.IsNorthEast(this.Route.LastWaypoint.Location, this.Route.FirstWaypoint.Location);
			if (!hasAltitudes)
			{
				// Seed altitude for a route with no altitudes: ground elevation plus 2,500 ft,
				// rounded up to a 500 ft step. For example, 1,230 ft gives 3,730 ft, which becomes
				// 4,000 ft before GetLowestFRAltitudeFt adjusts it for direction and VFR.
				Altitude maxMinimumSafeAltitude = this.Route[0].GroundElevation + Altitude.FromFeet(2500);
				maxMinimumSafeAltitude.RoundUp(Altitude.FromFeet(500));
				maxMinimumSafeAltitude.Feet = GetLowestFRAltitudeFt(maxMinimumSafeAltitude.Feet, isNorthEast, !this.IsIFR);
				this.SetWaypointAltitude(this.Route[0], maxMinimumSafeAltitude, ref changed);
				this.Route.RefreshRoute(true);
			}
			// Null segments mean the route data has not been built yet. The alert scan below needs
			// it.
			if (this.Route.FirstWaypoint.RouteSegments == null)
			{
				this.Route.RefreshRoute(true);
			}
			// Points the shared current route at this plan only while the vertical profile
			// updates, then restores the active plan's route.
			WaypointList.CurrentFlightPlanRoute = this.Route;
			VerticalProfile2.GetInstance().Route.Update(true);
			WaypointList.CurrentFlightPlanRoute = AppState.ActiveFlightPlan.Route;
			IEnumerator<Waypoint> enumerator = this.Route.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					Waypoint current = enumerator.Current;
					// Keeps the first waypoint that has a path element. It is used after the loop
					// to lift the first waypoint.
					if (firstPathWaypoint == null)
					{
						if (current.PathElement != null)
						{
							firstPathWaypoint = current;
						}
					}
					if (current.IsTakeOffLocation || current == this.Route.LastWaypoint)
					{
						if (segmentStart != null)
						{
							// A finished leg gets new altitudes only if an alert was seen in it or
							// a path minimum was recorded.
							if (hasAlert || requiredMinimum.IsValid)
							{
								Altitude newAltitude = maxElevation + Waypoint.RouteSubSegment.WarningBuffer + Altitude.FromFeet(1000);
								if (newAltitude < requiredMinimum)
								{
									newAltitude = requiredMinimum;
								}
								newAltitude.Round(Altitude.FromFeet(500));
								// This is the rounded value before the direction and constraint
								// changes. An existing start altitude is replaced only when it is
								// missing or below this value, so a higher altitude is never
								// lowered.
								Altitude maxMinEleOnPath = Altitude.FromFeet(newAltitude.Feet);
								Altitude targetAltitudeSet = segmentStart._TargetAltitudeSet;
								if (targetAltitudeSet.IsNull || segmentStart._TargetAltitudeSet < maxMinEleOnPath)
								{
									isNorthEast = Utilities.Geo.IsNorthEast(current.Location, segmentStart.Location);
									newAltitude.Feet = GetLowestFRAltitudeFt(newAltitude.Feet, isNorthEast, !this.IsIFR);
									// Stays null until a maximum limit caps newAltitude. After
									// that it holds the uncapped altitude for the rest of the leg.
									Altitude toAirportAltitude = Altitude.Null;
									bool reachedStart = false;
									IEnumerator<Waypoint> innerEnumerator = this.Route.GetEnumerator();
									try
									{
										while (innerEnumerator.MoveNext())
										{
											Waypoint inner = innerEnumerator.Current;
											// Limits the inner pass to the waypoints from
											// segmentStart up to, but not including, current.
											if (!reachedStart)
											{
												reachedStart = (inner == segmentStart);
												if (!reachedStart)
												{
													continue;
												}
											}
											if (inner == current)
											{
												break;
											}
											ArincDB.IPathElement pathElement = inner.PathElement;
											if (!inner.IsPseudoWaypoint && (pathElement == null || pathElement.PlateType != Charts.Type.Approach))
											{
												// SetWaypointAltitude ignores invalid values, so
												// this call only takes effect once toAirportAltitude
												// has been set.
												this.SetWaypointAltitude(inner, toAirportAltitude, ref changed);
											}
											if (pathElement != null)
											{
												// Only unknown-type or departure elements that are
												// not runways supply minimum and maximum limits.
												if (pathElement.PlateType == Charts.Type.Unknown || pathElement.PlateType == Charts.Type.Departure)
												{
													if (!pathElement.IsRunway)
													{
														Altitude minimumAltitude = pathElement.GetMinimumAltitude();
														Altitude maximumAltitude = pathElement.GetMaximumAltitude();
														// A minimum raises the leg altitude unless an
														// altitude already carried past a cap is at or above
														// that minimum.
														if (minimumAltitude.IsValid && (newAltitude < minimumAltitude && (toAirportAltitude.IsNull || toAirportAltitude < minimumAltitude)))
														{
															newAltitude = minimumAltitude;
															this.SetWaypointAltitude(inner, minimumAltitude, ref changed);
														}
														if (maximumAltitude.IsValid && maximumAltitude.Feet > 0)
														{
															// Example: newAltitude is 7,000 ft and the maximum
															// is 5,000 ft. This waypoint gets 5,000 ft and the
															// leg start ends at 5,000 ft, while later waypoints
															// in the leg get 7,000 ft adjusted for direction.
															if (newAltitude > maximumAltitude)
															{
																this.SetWaypointAltitude(inner, maximumAltitude, ref changed);
																toAirportAltitude = newAltitude;
																isNorthEast = Utilities.Geo.IsNorthEast(current.Location, inner.Location);
																toAirportAltitude.Feet = GetLowestFRAltitudeFt(newAltitude.Feet, isNorthEast, !this.IsIFR);
																newAltitude = maximumAltitude;
															}
														}
													}
												}
											}
										}
									}
									finally
									{
										innerEnumerator.Dispose();
									}
									// The leg start receives the altitude left after every limit
									// in the leg has been applied.
									this.SetWaypointAltitude(segmentStart, newAltitude, ref changed);
								}
							}
						}
						// The boundary waypoint starts the next leg, so its own elevation and
						// limits count toward that leg.
						hasAlert = false;
						segmentStart = current;
						maxElevation = Altitude.MinimumAltitude;
						requiredMinimum = Altitude.MinimumAltitude;
					}
					if (current.MaxElevationToNextWaypoint > maxElevation)
					{
						maxElevation = current.MaxElevationToNextWaypoint;
					}
					// Only unknown-type path elements that specify an altitude can raise the
					// required minimum.
					if (current.PathElement != null && current.PathElement.SpecifiesAltitude && current.PathElement.PlateType == Charts.Type.Unknown)
					{
						Altitude pathMinimum = current.PathElement.GetMinimumAltitude();
						if (pathMinimum.IsValid && requiredMinimum < pathMinimum)
						{
							requiredMinimum = pathMinimum;
						}
					}
					// Scans this waypoint's sub-segment alerts. A take-off location uses its first
					// segment; other waypoints use their last. When the next waypoint is a
					// landing, only alerts within the distance count. At a take-off location only
					// alerts beyond it count, and anywhere else every alert counts.
					if (current.RouteSubSegments != null && current.RouteSegments != null && current.RouteSegments.Length != 0)
					{
						bool toLanding = current.NextWaypoint != null && current.NextWaypoint.IsAirportLanding;
						bool isTakeOffLocation = current.IsTakeOffLocation;
						int segmentIndex = isTakeOffLocation ? 0 : (current.RouteSegments.Length - 1);
						Waypoint.RouteSegment routeSegment = current.RouteSegments[segmentIndex];
						Distance distance = isTakeOffLocation || current.RouteSegments.Length == 1 ? routeSegment.Length : routeSegment.DistanceFromPrevWaypoint;
						Waypoint.RouteSubSegment[] routeSubSegments = current.RouteSubSegments;
						for (int j = 0; j < routeSubSegments.Length; j++)
						{
							Waypoint.RouteSubSegment routeSubSegment = routeSubSegments[j];
							if (routeSubSegment.AlertType == Waypoint.ElevationAlertType.None)
							{
								continue;
							}
							if (toLanding)
							{
								if (routeSubSegment.DistanceFromPreviousWaypoint <= distance)
								{
									hasAlert = true;
								}
							}
							else if (isTakeOffLocation)
							{
								if (routeSubSegment.DistanceFromPreviousWaypoint > distance)
								{
									hasAlert = true;
								}
							}
							else
							{
								hasAlert = true;
							}
						}
						continue;
					}
					// A waypoint without segment data is treated as an alert so that its leg is
					// still evaluated.
					hasAlert = true;
				}
			}
			finally
			{
				enumerator.Dispose();
			}
			// Raises the first waypoint to the first path waypoint's altitude when that altitude
			// is higher, unless the path type matches the looked-up string.
			if (force || !hasAltitudes)
			{
				if (firstPathWaypoint != null)
				{
					if (firstPathWaypoint.PathOwner.PathType != StringTable.Lookup(44253))
					{
						Waypoint firstWaypoint = this.Route.FirstWaypoint;
						Altitude pathAltitude = firstPathWaypoint._TargetAltitudeSet;
						if (pathAltitude.IsValid && pathAltitude > firstWaypoint._TargetAltitudeSet)
						{
							isNorthEast = Utilities.Geo.IsNorthEast(firstPathWaypoint.Location, firstWaypoint.Location);
							pathAltitude.Feet = GetLowestFRAltitudeFt(pathAltitude.Feet, isNorthEast, !this.IsIFR);
							this.SetWaypointAltitude(this.Route.FirstWaypoint, pathAltitude, ref changed);
						}
					}
				}
			}
			// The zig-zag pass runs only after the route has been rebuilt with the new altitudes.
			if (changed)
			{
				this.Route.RefreshRouteAndNotify(true, false);
				this.RemoveVerticalZigZags();
			}
			return true;
		}

		/// <summary>
		/// Equal or invalid altitudes are skipped. The flag is only ever set to true, so it
		/// collects changes across many calls.
		/// </summary>
		private void SetWaypointAltitude(Waypoint waypoint, Altitude altitude, ref bool changed)
		{
			if (waypoint._TargetAltitudeSet != altitude && altitude.IsValid)
			{
				waypoint.SetOptimizedTargetAltitude(altitude);
				changed = true;
			}
		}

		/// <summary>
		/// Notifies the loaded procedures at each take-off location and at the last waypoint. The
		/// first time a new airway starts after a take-off location, it collects that airway's
		/// consecutive real waypoints and passes them with the airport. Each take-off location is
		/// handled for only the first such airway.
		/// </summary>
		public void RemoveVerticalZigZags()
		{
			ArincDB.Airway airway = null;
			Waypoint lastAirportWp = null;
			// Works on a copy of the route, because later steps change target altitudes.
			Waypoint[] array = this.Route.ToArray();
			for (int i = 0; i < array.Length; i++)
			{
				Waypoint wp = array[i];
				if (wp.IsTakeOffLocation || wp == this.Route.LastWaypoint)
				{
					Waypoint.WaypointTypeInfo.AirportWaypointInfo airportTypeInfo = wp.AirportTypeInfo;
					if (airportTypeInfo != null)
					{
						foreach (ArincDB.ILoadedProcedure current in airportTypeInfo.LoadedProcedures)
						{
							current.Procedure.OnReasonableAltitudeSet(this, current);
						}
					}
					continue;
				}
				if (wp.AirwayOwner != null && wp.AirwayOwner != airway)
				{
					airway = wp.AirwayOwner;
					Waypoint preTakeoffWp = wp.PreviousTakeOffLocation;
					if (preTakeoffWp != null && preTakeoffWp != lastAirportWp)
					{
						lastAirportWp = preTakeoffWp;
						List<Waypoint> list = new List<Waypoint>(32);
						for (Waypoint airwayWp = wp; airwayWp != null; airwayWp = airwayWp.NextRealWaypoint)
						{
							if (airwayWp.AirwayOwner != airway)
							{
								break;
							}
							list.Add(airwayWp);
						}
						this.RemoveVerticalZigZags(preTakeoffWp, list);
					}
				}
			}
		}

		/// <summary>
		/// Returns early if the list is empty or the airport has no valid altitude. The backward
		/// scan leaves nextAltitude at the first set altitude after index 0. For example, with
		/// [null, 6000, null, 8000] it is 8,000 at index 2 and then 6,000 at index 0.
		/// </summary>
		public void RemoveVerticalZigZags(Waypoint airportWP, List<Waypoint> waypoints)
		{
			int count = waypoints.Count;
			if (count == 0)
			{
				return;
			}
			Altitude airportAltitude = airportWP._TargetAltitudeSet;
			if (!airportAltitude.IsValid)
			{
				return;
			}
			Altitude nextAltitude = Altitude.Null;
			Waypoint laterWaypoint = null;
			for (int i = waypoints.Count - 1; i >= 0; i--)
			{
				Waypoint candidate = waypoints[i];
				if (laterWaypoint != null)
				{
					Altitude targetAltitudeSet = laterWaypoint._TargetAltitudeSet;
					if (targetAltitudeSet.IsValid)
					{
						nextAltitude = targetAltitudeSet;
						Altitude candidateAltitude = candidate._TargetAltitudeSet;
						if (candidateAltitude.IsNull)
						{
							candidateAltitude = candidate.ExpectedAltitude;
							// An unset waypoint expected to fly higher than the next set altitude
							// lowers the airport altitude to that set altitude.
							if (candidateAltitude.IsValid && candidate.ExpectedAltitude > targetAltitudeSet)
							{
								airportWP.TargetAltitude = targetAltitudeSet;
								airportWP.Route.UpdateRouteData();
							}
						}
					}
				}
				Altitude ownAltitude = candidate._TargetAltitudeSet;
				if (ownAltitude.IsValid)
				{
					laterWaypoint = candidate;
				}
			}
			// If nothing was found, searches past the list for a set altitude and stops at a
			// descent before reading it.
			if (nextAltitude.IsNull)
			{
				Waypoint following = waypoints[waypoints.Count - 1].NextRealWaypoint;
				while (following != null && nextAltitude.IsNull)
				{
					if (following.AltitudeChange != null && following.AltitudeChange.IsDescent)
					{
						break;
					}
					nextAltitude = following._TargetAltitudeSet;
					following = following.NextRealWaypoint;
				}
			}
			if (nextAltitude.IsValid)
			{
				Altitude currentAirportAltitude = airportWP._TargetAltitudeSet;
				if (currentAirportAltitude.Feet > nextAltitude.Feet)
				{
					airportWP.TargetAltitude = nextAltitude;
				}
			}
			// Picks the last non-runway waypoint in the list that has a positive procedure default
			// and a valid target.
			Waypoint constrainedWaypoint = null;
			foreach (Waypoint current in waypoints)
			{
				if (!current.IsProceduralRunway && current.ProcedureElement != null)
				{
					Altitude defaultAltitude = current.ProcedureElement._DefaultAltitude;
					if (defaultAltitude.Feet > 0)
					{
						Altitude targetAltitude = current._TargetAltitudeSet;
						if (targetAltitude.IsValid)
						{
							constrainedWaypoint = current;
						}
					}
				}
			}
			if (constrainedWaypoint == null)
			{
				return;
			}
			Altitude constrainedAltitude = constrainedWaypoint._TargetAltitudeSet;
			// Compares against the airport altitude read at entry, not any value lowered above. If
			// the airport is under the procedure maximum, the constrained waypoint rises to it.
			// Otherwise the next waypoint may take the airport altitude while the airport takes
			// the constrained altitude.
			if (constrainedAltitude.Feet < airportAltitude.Feet)
			{
				Waypoint nextRealWaypoint = constrainedWaypoint.NextRealWaypoint;
				if (nextRealWaypoint != null)
				{
					Altitude limitAltitude = constrainedWaypoint.ProcedureElement.GetMaximumAltitude();
					if (airportAltitude < limitAltitude)
					{
						constrainedWaypoint.TargetAltitude = airportAltitude;
						return;
					}
					limitAltitude = nextRealWaypoint._TargetAltitudeSet;
					if (!limitAltitude.IsNull)
					{
						if (!(limitAltitude < airportAltitude) && !(limitAltitude > constrainedWaypoint._TargetAltitudeSet))
						{
							return;
						}
					}
					nextRealWaypoint.TargetAltitude = airportAltitude;
					airportWP.TargetAltitude = constrainedWaypoint.TargetAltitude;
				}
			}
		}

		/// <summary>
		/// Flips the current state and always asks for reordering, so a plate that gets pinned is
		/// moved to the front.
		/// </summary>
		public void TogglePlatePinning(Charts.FileSet plate, bool hideIfDeselected)
		{
			if (plate != null)
			{
				bool pinit = this.IsPlatePinned(plate);
				this.SetPlatePinning(!pinit, plate, hideIfDeselected, true);
			}
		}

		public void SetPlatePinning(bool pinit, Charts.FileSet plate, bool hideIfDeselected, bool swapOrder)
		{
			if (plate != null)
			{
				if (pinit)
				{
					// If the procedure cannot be loaded, the request becomes an unpin. A plate
					// that is pinned but can no longer load is therefore removed.
					if (!this.CanProcedureBeLoaded(plate, true))
					{
						pinit = false;
					}
				}
				if (this.IsPlatePinned(plate) == pinit)
				{
					// With no change of state, a pinned plate is moved to the front, but only if
					// it was found in the list.
					if (swapOrder & pinit)
					{
						this.DisplayPending = false;
						if (this.RemovePlateByIdentifier(plate, plate.UniqueID))
						{
							this.chartList.Insert(0, plate);
						}
					}
				}
				else
				{
					if (!pinit)
					{
						// Unpinning also unassigns the procedure loaded from this plate.
						ArincDB.ILoadedProcedure loadedPlateProcedure = this.GetLoadedPlateProcedure(plate);
						if (loadedPlateProcedure != null)
						{
							loadedPlateProcedure.UnAssign(StringTable.Lookup(51450), true);
						}
					}
					if (pinit && swapOrder)
					{
						this.DisplayPending = false;
						this.chartList.Insert(0, plate);
						AppState.MapEventRouter.BringPlateToFront(plate);
					}
					if (pinit)
					{
						// After an insert at the front this check prevents a second entry. Without
						// reordering, the plate is added at the end.
						if (!this.chartList.Contains(plate))
						{
							this.chartList.Add(plate);
						}
					}
					else
					{
						string uniqueID = plate.UniqueID;
						this.RemovePlateByIdentifier(plate, uniqueID);
						if (hideIfDeselected)
						{
							Charts.GeorefPlateLayer plateOverlay = Charts.GeorefPlateLayer.PlateOverlay;
							// Clears the overlay only when it is showing this same plate.
							if (plateOverlay.CurrentChart != null && plateOverlay.CurrentChart.UniqueID == uniqueID)
							{
								plateOverlay.RemoveCurrentChart = true;
							}
						}
					}
					// Saving, the PlateToggled event and sharing all happen only when the pinned
					// state actually changed.
					if (this == AppState.ActiveFlightPlan)
					{
						this.SaveActive();
					}
					this.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.PlateToggled, null));
					if (FlightPlan.IsSharingToOtherDevicesNow)
					{
						lorriRo.Data.DataSharing.Instance.ShareFlightPlan(this, false);
					}
				}
			}
		}

		/// <summary>
		/// Matches on UniqueID and removes only the first match. Returns whether anything was
		/// removed.
		/// </summary>
		private bool RemovePlateByIdentifier(Charts.FileSet plate, string uniqueId)
		{
			for (int i = 0; i < this.chartList.Count; i++)
			{
				if (this.chartList[i].UniqueID == uniqueId)
				{
					this.chartList.RemoveAt(i);
					return true;
				}
			}
			return false;
		}
	}
}
