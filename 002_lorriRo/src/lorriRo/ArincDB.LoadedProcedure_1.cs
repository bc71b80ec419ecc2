/*
 * Inserts an airport procedure's path into a flight plan's route and removes it again, keeping the
 * inserted route waypoints in Waypoints. LoadToFlightPlan adds the first transition, the common
 * segment and the second transition in that order, then replays any custom path stored on the plan
 * for this plate over the result. While a load, unload or unassign runs,
 * ArincDB.s_LoadingProcedureInProgress holds this procedure, and a finally block resets it to
 * null. Save strings of the current waypoints are compared with the defaults captured at load to
 * decide whether the plan keeps a custom path.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class ArincDB
	{
		public abstract partial class LoadedProcedure<T> : ILoadedRoutePath, ILoadedProcedure where T : ProcedureElement
		{
			/// <summary>
			/// Null when the waypoint list is missing or empty.
			/// </summary>
			public Waypoint FirstWaypoint
			{
				get
				{
					if (waypointList == null || waypointList.Count == 0)
					{
						return null;
					}
					return waypointList[0];
				}
			}

			/// <summary>
			/// The plan is taken from the airport's route, and the waypoint list starts empty.
			/// </summary>
			public LoadedProcedure(Waypoint airport, ProcedurePath<T>.Set path, FlightPlan fp)
			{
				this.Airport = airport;
				this.FlightPlan = airport.Route.Plan;
				Path = path;
				waypointList = new List<Waypoint>();
			}

			public override string ToString()
			{
				return StringTable.Lookup(24061) + PlateType + StringTable.Lookup(36769) + Path + StringTable.Lookup(36248);
			}

			/// <summary>
			/// Removes this procedure's waypoints from the route, last to first.
			/// OnFlightPlanModified runs in the finally block, so it runs even on the early return
			/// when nothing is loaded.
			/// </summary>
			public void UnloadFromFlightPlan(string reason, bool updateRoute)
			{
				try
				{
					ArincDB.s_LoadingProcedureInProgress = this;
					FlightPlan plan = Airport.Route.Plan;
					if (Waypoints.Count == 0)
					{
						return;
					}
					plan.Route.SetCorrectIndices();
					for (int i = Waypoints.Count - 1; i >= 0; i--)
					{
						// Guards against the list having shrunk during an earlier removal.
						if (i < Waypoints.Count)
						{
							Waypoint waypoint = Waypoints[i];
							plan.Route.BaseRemove(waypoint);
						}
					}
					Waypoints.Clear();
					// With updateRoute the full route refresh replaces the plain reindex; the
					// finally block still runs after the return.
					if (updateRoute)
					{
						plan.Route.UpdateRouteData();
						return;
					}
					plan.Route.SetCorrectIndices();
				}
				finally
				{
					ArincDB.s_LoadingProcedureInProgress = null;
					OnFlightPlanModified();
				}
			}

			public void UnAssign(string reason, bool updateRoute)
			{
				// Re-entry guard: a call made while this procedure is already loading or unloading
				// does nothing.
				if (this == ArincDB.s_LoadingProcedureInProgress)
				{
					return;
				}
				try
				{
					ArincDB.s_LoadingProcedureInProgress = this;
					UnloadFromFlightPlan(StringTable.Lookup(24004), updateRoute);
					// UnloadFromFlightPlan's finally block has just reset the flag to null, so it
					// is set again for OnUnassign and the plate removal.
					ArincDB.s_LoadingProcedureInProgress = this;
					OnUnassign();
					FlightPlan plan = Airport.Route.Plan;
					plan.RemoveProcedure(Plate);
					plan.Route.SetCorrectIndices();
				}
				finally
				{
					ArincDB.s_LoadingProcedureInProgress = null;
					OnFlightPlanModified();
				}
			}

			/// <summary>
			/// Tries each path's elements in order and returns the first match by sequence number,
			/// fix name, navaid short name or runway unique ID. A navaid waypoint is never matched
			/// as a runway. Returns null when nothing matches.
			/// </summary>
			private ProcedureElement FindMatchingElement(Waypoint wpt, params IProcedurePath[] procs)
			{
				Waypoint.WaypointTypeInfo.FixWaypointInfo fixWaypointInfo = wpt.TypeInfo as Waypoint.WaypointTypeInfo.FixWaypointInfo;
				Waypoint.WaypointTypeInfo.NavaidWaypointInfo navaidWaypointInfo = wpt.TypeInfo as Waypoint.WaypointTypeInfo.NavaidWaypointInfo;
				for (int i = 0; i < procs.Length; i++)
				{
					foreach (ProcedureElement procedureElement in procs[i].Waypoints)
					{
						if (wpt.ProcedureElement != null && wpt.ProcedureElement.SequenceNumber == procedureElement.SequenceNumber)
						{
							return procedureElement;
						}
						if (fixWaypointInfo != null && (string)fixWaypointInfo.Fix.FixName == (string)procedureElement.FixID)
						{
							return procedureElement;
						}
						if (navaidWaypointInfo != null)
						{
							if (wpt.ObjectShortName == (string)procedureElement.FixID)
							{
								return procedureElement;
							}
							continue;
						}
						if (procedureElement.IsRunway && wpt.UniqueID == procedureElement.GetName())
						{
							return procedureElement;
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Returns false when there is no airport, the airport rejects the plate type,
			/// waypoints are already loaded, or no insert index is found. Take-off end points are
			/// removed before these later checks.
			/// </summary>
			public bool LoadToFlightPlan()
			{
				if (Airport == null)
				{
					return false;
				}
				if (!Airport.CanProcedureBeLoaded(PlateType))
				{
					return false;
				}
				AppState.MapEventRouter.isActive = true;
				FlightPlan plan = Airport.Route.Plan;
				plan.Route._RemoveTakeOffEndPoints();
				bool result = false;
				try
				{
					if (Waypoints.Count > 0)
					{
						return false;
					}
					ArincDB.s_LoadingProcedureInProgress = this;
					Airport.Route.IsLoadingInProgress = true;
					int firstIndex = GetFirstInsertIndex(plan, Airport);
					int index = firstIndex;
					if (index < 0)
					{
						return false;
					}
					string customPath = plan.GetCustomProcPath(Plate);
					// Shared across segments so a fix that ends one segment and starts the next is
					// inserted once. For example, a transition ending at fix X followed by a
					// common segment starting at X keeps only the first X.
					String5 lastFixId = default(String5);
					bool hasTransition = Path.Transition1 != null;
					if (hasTransition)
					{
						// Offsets 10000, 20000 and 30000 keep sequence numbers unique per segment.
						result |= InsertMatchingElements(Path.Transition1, plan, 10000, ref index, ref lastFixId, false, hasTransition);
					}
					if (Path.Common != null)
					{
						result |= InsertMatchingElements(Path.Common, plan, 20000, ref index, ref lastFixId, true, hasTransition);
					}
					if (Path.Transition2 != null)
					{
						result |= InsertMatchingElements(Path.Transition2, plan, 30000, ref index, ref lastFixId, false, hasTransition);
					}
					// The default save string is captured before any custom path is applied, so
					// later comparisons measure edits against the unmodified procedure.
					DefaultWaypointSaveString = lorriRo.FlightPlan.ToSaveString((IList<Waypoint>)Waypoints, 0, true);
					plan.Route.SetCorrectIndices();
					plan.Route.RemoveUnnecessaryTargetAltitudes(false);
					WasCustomizedOnLoad = !string.IsNullOrEmpty(customPath);
					if (WasCustomizedOnLoad)
					{
						FlightPlan customPlan = new FlightPlan { Route = { IsRealPlan = false } };
						customPlan.ProcessInstructions(customPath);
						customPlan.Route._RemoveTakeOffEndPoints();
						index = firstIndex;
						Waypoint existing;
						int insertPosition = -1;
						// For each custom waypoint the route is walked from index. A
						// sequence-number match adopts the existing element, moves a geo point
						// more than 600 feet off, and copies a valid target altitude. A custom
						// waypoint with sequence 0 is inserted. The walk stops at a waypoint with
						// no owner or another plate or type. Otherwise the existing waypoint is
						// removed and the walk retries at the same index.
						foreach (Waypoint custom in customPlan.Route)
						{
							insertPosition++;
							custom.SetProcedureOwner(this);
							while (true)
							{
								existing = plan.Route[index];
								if (existing == null)
								{
									break;
								}
								if (existing.ProcedureElement != null && existing.ProcedureElement.SequenceNumber == custom.ProcedureElementSeqNumber)
								{
									custom.ProcedureElement = existing.ProcedureElement;
									if (custom.Type == Waypoint.WaypointType.Geo)
									{
										Coordinate location = custom.Location;
										if (location.IsValid)
										{
											Distance distance = custom.Location.FindDistance(existing.Location);
											if (distance.Feet > 600)
											{
												existing.AssociateToCoordinate(custom.Location);
											}
										}
									}
									Altitude targetAltitude = custom._TargetAltitudeSet;
									if (targetAltitude.IsValid)
									{
										existing.TargetAltitude = custom._TargetAltitudeSet;
									}
									break;
								}
								if (custom.ProcedureElementSeqNumber == 0)
								{
									custom.SetRoute(plan.Route);
									plan.Route.Insert(index, custom);
									Waypoints.Insert(insertPosition, custom);
									break;
								}
								if (existing.ProcedureOwner == null)
								{
									break;
								}
								if (existing.ProcedureOwner.Plate.UniqueID != Procedure.Plate.UniqueID || existing.ProcedureOwner.PlateType != Procedure.PlateType || index >= plan.Route.Count)
								{
									break;
								}
								plan.Route.BaseRemoveAt(index);
							}
							// Advances even when no match was found.
							index++;
						}
						existing = plan.Route[index];
						// Drops this procedure's remaining waypoints past the last custom one.
						while (existing != null && existing.ProcedureElement != null && existing.ProcedureOwner == this)
						{
							plan.Route.BaseRemoveAt(index);
							existing = plan.Route[index];
						}
					}
					// Reaching here reports success even if no segment inserted anything.
					result = true;
				}
				finally
				{
					Airport.Route.IsLoadingInProgress = false;
					ArincDB.s_LoadingProcedureInProgress = null;
				}
				return result;
			}

			/// <summary>
			/// Returns true if any element was inserted.
			/// </summary>
			private bool InsertMatchingElements(IProcedurePath path, FlightPlan fp, ushort sequenceOffset, ref int index, ref String5 lastFixId, bool isCommon, bool hasTransition)
			{
				bool inserted = false;
				ProcedureElement previous = null;
				// For an approach with a transition, leading IF elements of the common segment are
				// skipped.
				bool skipInitialFix = (isCommon & hasTransition) && PlateType == Charts.Type.Approach;
				foreach (ProcedureElement element in path.Waypoints)
				{
					if (skipInitialFix)
					{
						if (element.PathAndTermination == PathAndTermination.IF)
						{
							continue;
						}
						skipInitialFix = false;
					}
					if (element.FixID.EncodedValue != 0u && lastFixId.EncodedValue == element.FixID.EncodedValue && !element.HasDynamicLocation)
					{
						continue;
					}
					// Elements are changed in place, so a reload first strips any earlier offset:
					// 20005 becomes 5, then 10005 with offset 10000.
					if (element.SequenceNumber >= 10000)
					{
						element.SequenceNumber = (ushort)(element.SequenceNumber % 10000);
					}
					element.SequenceNumber += sequenceOffset;
					inserted = true;
					// An empty ID after a dynamic-location element means the next element is never
					// dropped as a repeat.
					lastFixId = element.HasDynamicLocation ? String5.Empty : element.FixID;
					_InsertWaypoint(element, fp, ref index, previous);
					previous = element;
				}
				return inserted;
			}

			protected int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP)
			{
				return Path.Procedure.GetFirstInsertIndex(fp, aptWP);
			}

			protected void _InsertWaypoint(ProcedureElement p, FlightPlan fp, ref int index, ProcedureElement prevEl)
			{
				// index is passed by reference, so the caller's insert position follows the
				// insert.
				ArincDB.InsertWaypointToFlightPlan(Path, p, fp, ref index, Waypoints, this, prevEl);
			}

			public string DefaultWaypointSaveString
			{
				get
				{
					return pathTypeText;
				}
				private set
				{
					pathTypeText = value;
				}
			}

			public bool WasCustomizedOnLoad
			{
				get
				{
					return isPlateLoaded;
				}
				private set
				{
					isPlateLoaded = value;
				}
			}

			/// <summary>
			/// A save string equal to the default clears any stored custom path. One equal to the
			/// stored custom path changes nothing. While the plan is ensuring reasonable altitudes
			/// and has no custom path, the new string becomes the default instead of a
			/// customization. Otherwise it is stored as the custom path.
			/// </summary>
			private void SyncSaveString()
			{
				string saveString = lorriRo.FlightPlan.ToSaveString((IList<Waypoint>)Waypoints, 0, true);
				string customPath = this.FlightPlan.GetCustomProcPath(Plate);
				if (saveString == DefaultWaypointSaveString)
				{
					if (string.IsNullOrEmpty(customPath))
					{
						return;
					}
					this.FlightPlan.SetCustomProcPath(Plate, "");
					return;
				}
				if (saveString == customPath)
				{
					return;
				}
				if (this.FlightPlan.IsEnsuringReasonableAltitudeNow && this.FlightPlan.GetCustomProcPath(Plate) == "")
				{
					DefaultWaypointSaveString = saveString;
					return;
				}
				this.FlightPlan.SetCustomProcPath(Plate, saveString);
			}

			public bool IsCustomized()
			{
				return !string.IsNullOrEmpty(this.FlightPlan.GetCustomProcPath(Plate));
			}

			/// <summary>
			/// Returns true when the loaded named fixes differ from the path's. Both lists skip
			/// consecutive repeats and unnamed, dynamic and runway entries, and the loaded list
			/// also skips pseudo waypoints. For example, path A,B,B,C gives A,B,C; loaded A,C fails
			/// at C against B, so the result is true. Having no loaded waypoints counts as custom.
			/// </summary>
			public bool IsCustomPath()
			{
				Charts.Type plateType = PlateType;
				if ((byte)plateType == 2)
				{
					return false;
				}
				if (Waypoints.Count == 0)
				{
					return true;
				}
				List<ProcedureElement> list = new List<ProcedureElement>(Path.WaypointCount);
				String5 val = default(String5);
				foreach (ProcedureElement current in Path.Waypoints)
				{
					if (current.HasDynamicLocation || current.FixID.EncodedValue == 0 || current.IsRunway)
					{
						continue;
					}
					if (current.FixID.EncodedValue == val.EncodedValue)
					{
						continue;
					}
					val = current.FixID;
					list.Add(current);
				}
				int elementIndex = 0;
				string text = null;
				foreach (Waypoint waypoint in Waypoints)
				{
					if (waypoint.ObjectShortName == text)
					{
						continue;
					}
					if (waypoint.IsPseudoWaypoint || waypoint.HasDynamicLocation || waypoint.IsProceduralRunway)
					{
						continue;
					}
					if (elementIndex >= list.Count)
					{
						return true;
					}
					ProcedureElement procedureElement = list[elementIndex];
					if (waypoint.ObjectShortName != procedureElement.FixID.Value)
					{
						return true;
					}
					text = waypoint.ObjectShortName;
					elementIndex++;
				}
				// Fewer loaded fixes than path fixes also counts as custom.
				return elementIndex != list.Count;
			}

			/// <summary>
			/// A load that applied a custom path is left as is. Otherwise the default is refreshed
			/// from the current waypoints and the stored custom path is cleared.
			/// </summary>
			public void OnLoadingComplete(FlightPlan fp)
			{
				if (WasCustomizedOnLoad)
				{
					return;
				}
				string saveString = lorriRo.FlightPlan.ToSaveString((IList<Waypoint>)Waypoints, 0, true);
				if (saveString != DefaultWaypointSaveString)
				{
					DefaultWaypointSaveString = saveString;
				}
				fp.SetCustomProcPath(Plate, "");
			}
		}
	}
}
