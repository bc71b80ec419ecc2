/*
 * Models an airport procedure whose paths are a common path plus optional first and second
 * transition dictionaries. It resolves transition IDs such as "T1.T2" or "T1 and T2" into a path
 * set, and picks the set nearest a flight-plan waypoint. It loads a chosen set into a flight plan
 * and reads or writes the procedure as binary. Serialize and Deserialize use the same order: plate
 * name, airport code, ID, cycle date, common path, Transitions1, Transitions2, then subclass data.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class ArincDB
	{
		public abstract partial class Procedure<T> : IProcedure where T : ProcedureElement
		{
			public Procedure( AirportProcedures procs, Func<String5, Procedure<T>, List<T>, ProcedurePath<T>> pathConstructor)
			{
				Procedures       = procs;
				_pathConstructor = pathConstructor;
				// CommonPath is created here with a null element list; Deserialize later replaces
				// it with the path read from the stream.
				CommonPath       = pathConstructor(FinalID, this, null);
			}

			public override string ToString()
			{
				sharedBuilder.Length = 0;
				// The two transition counts are joined as text with no separator, so 3 and 2 print
				// as "32"; a trailing "#" marks an empty procedure.
				return PlateType + ":" + (String)airportCode + " " + ID + " " + (Transitions1 != null ? Transitions1.Count : 0) + (Transitions2 != null ? Transitions2.Count : 0) + " " + CommonPath.Waypoints.Count + " " + PlateName + (IsEmpty ? "#" : "");
			}

			/// <summary>
			/// Scores every path set by the straight distance from the route waypoint to the set's
			/// joining waypoint plus CalculateLength, and keeps the lowest. An index outside the
			/// route, or a single path, returns FirstPath at once.
			/// </summary>
			protected IProcedurePathSet _FindShortestPath(FlightPlan fp, Int32 wpIndex, String preferredTransition)
			{
				if (wpIndex < 0) return FirstPath;
				if (wpIndex >= fp.Route.Count) return FirstPath;
				if (PathCount == 1) return FirstPath;

				IProcedurePathSet shortestPath = null;
				Waypoint wp0 = fp.Route[wpIndex];

				var geoStart = wp0.Location;

				Distance shortedDist = Distance.MaxValue;
				Waypoint wp = wp0;

				if (preferredTransition != null)
				{
					// Only a dot at index 3 or later cuts the name, so "ABCDE.XYZ" becomes
					// "ABCDE", while a dot at index 0 to 2 leaves the string whole.
					var spaceIndex = preferredTransition.IndexOf('.');
					if (spaceIndex >= 3) preferredTransition = preferredTransition.Substring(0, spaceIndex);
				}

				foreach (IProcedurePathSet prodSet in GetAllPaths())
				{
					// For a departure the path's last waypoint joins the route, for arrivals and
					// approaches its first; the route waypoint is passed on as the reference.
					Waypoint commonWP = ((PlateType == Charts.Type.Departure) ? prodSet.LastWaypoint : prodSet.FirstWaypoint).CreateWaypoint(prodSet, fp, wp);

					var toWPDistance   = commonWP != null ? Utilities.Geo.FindDistance(geoStart, commonWP.Location, false) : Distance.Zero;
					var fpLengthToProc = prodSet.CalculateLength(fp, ref wp);

					var chartDist = toWPDistance + fpLengthToProc;

					// FINAL and common sets get one foot below the starting maximum, so they win
					// only when no other set scores lower.
					if (prodSet.FullID == "FINAL" ||  prodSet.IsCommon)
						chartDist.Feet = Distance.MaxValue.Feet - 1;

					// A matching preferred transition has its distance divided by four, e.g. 40000
					// ft becomes 10000 ft.
					if (preferredTransition != null && prodSet.FullID.StartsWith(preferredTransition))
						chartDist.Feet >>= 2;


					// The comparison is strict, so on a tie the set enumerated first is kept.
					if (chartDist < shortedDist)
					{
						shortedDist = chartDist;
						shortestPath = prodSet;
					}

					// Each candidate is measured from the route waypoint, so the result does not
					// depend on the order GetAllPaths returns.
					wp = wp0;
				}

				// Reached when no set was scored, for example when GetAllPaths yields nothing; the
				// fallback holds only the common path.
				if (shortestPath == null)
					shortestPath = new ProcedurePath<T>.Set("", this, null, CommonPath, null);


				return shortestPath;
			}

			#region IProcedure

				public IProcedurePathSet GetPath(String5 tran1, String5 tran2)
				{
					// An EncodedValue of 0 means the transition is absent; the IDs are joined with
					// " and ", the same separator GetPathTransitions splits on.
					if (tran1.EncodedValue != 0)
					{
						if (tran2.EncodedValue == 0)
							return GetPath(tran1.Value             );
						else
							return GetPath(tran1.Value + " and " + tran2.Value);
					}
					if (tran2.EncodedValue != 0)
						return GetPath(                tran2.Value);

					return GetPath(                             "");
				}

				public bool GetPathTransitions(string pathID, out String5 id1, out String5 id2)
				{
					var op = pathID.IndexOf('(');
					// Substring(0, op - 1) also drops the character before "(", so "ABC (RW12)"
					// becomes "ABC"; a "(" at index 0 to 2 is left in place.
					if (op > 2) pathID = pathID.Substring(0, op - 1);

					id1 = (String5)"";
					id2 = (String5)"";
					if (!String.IsNullOrEmpty(pathID))
					{
						var dotIndex = pathID.IndexOf('.');
						var sepLength = 1;
						// The dot is tried first, so "AAA.BBB" gives AAA and BBB; " and " is used
						// only when no dot exists.
						if (dotIndex < 0)
						{
							dotIndex = pathID.IndexOf(" and ");
							sepLength = 5;
						}
						if (dotIndex >= 0)
						{
							id1 = new String5(pathID.Substring(0, dotIndex));
							id2 = new String5(pathID.Substring(dotIndex + sepLength));

							// True only for a "T1.T2" or "T1 and T2" ID; a plain ID fills id1
							// alone and returns false.
							return true;
						}
						else
							id1 = new String5(pathID);
					}

					return false;
				}

				public IProcedurePathSet GetPath(string pathID)
				{
					String5 t1, t2;

					int op = pathID.IndexOf('(');
					if (op > 2) pathID = pathID.Substring(0, op - 1);

					// An empty procedure always returns one cached placeholder set, built on the
					// first call.
					if (IsEmpty)
					{
						if (emptyPathSet == null)
							emptyPathSet = CreatePlaceholderPath();

						return emptyPathSet;
					}

					ProcedurePath<T> path1 = null, path2 = null;
					if (!String.IsNullOrEmpty(pathID))
					{
						if (GetPathTransitions(pathID, out t1, out t2))
						{
							if (Transitions1 != null) Transitions1.TryGetValue(t1, out path1);
							if (Transitions2 != null) Transitions2.TryGetValue(t2, out path2);
						}
						else //---single procedure transition and common waypoints)
						{
							// A single ID is looked up in Transitions1 first and in Transitions2
							// only if Transitions1 has no match.
							if (Transitions1 != null) Transitions1.TryGetValue((String5)pathID, out path1);
							if (Transitions2 != null)
							{
								if (path1 == null)
									Transitions2.TryGetValue((String5)pathID, out path2);
								else if (Transitions2.Count > 0)
								{
									// When the ID matched in Transitions1, it is paired with the
									// first key Transitions2 enumerates, and pathID is rewritten
									// to "T1 and T2". Here t1 holds the whole ID, because
									// GetPathTransitions put it in id1.
									t2 = System.Linq.Enumerable.FirstOrDefault(Transitions2.Keys);
									if ((String)t2 != null)
									{
										Transitions2.TryGetValue(t2, out path2);
										pathID = (String)t1 + " and " + (String)t2;
									}
								}

							}
						}
					}
					
					//---if transition is null, load common waypoints
					var path = CommonPath;
					// Since && binds tighter than ||, the common path is dropped when either
					// transition is itself marked common, so its waypoints do not appear twice.
					if (path1 != null && (path1.IsCommon) || path2 != null && (path2.IsCommon))
						path = null;

					return new ProcedurePath<T>.Set(pathID, this, path1, path, path2);
				}

				private IProcedurePathSet CreatePlaceholderPath()
				{
					switch (PlateType)
					{
						case Charts.Type.Approach:  return new ProcedurePath<Approach.ApproachElement> .Set("", this as Procedure<Approach.ApproachElement>,  null, new Approach .ApproachPath((String5)"", this as Approach), null);
						case Charts.Type.STAR:      return new ProcedurePath<Arrival.ArrivalElement>  .Set("", this as Procedure<Arrival.ArrivalElement>,    null, new Arrival  .ArrivalPath ((String5)"", this as Arrival), null);
						// The default branch covers departures and any plate type other than
						// Approach and STAR.
						default:                       return new ProcedurePath<Departure.DepartureElement>.Set("", this as Procedure<Departure.DepartureElement>, null, new Departure.DeparturePath((String5)"", this as Departure), null);
					}
				}

			#endregion

			#region Load/Serialize
				public ILoadedProcedure LoadToFlightPlan(FlightPlan fp, ProcedurePath<T>.Set path)
				{
					// Competing procedures for the plate are unassigned before loading, so
					// LoadIntoFlightPlan starts from that state.
					fp.UnAssignCompetingProcedure(Plate, true);

					return LoadIntoFlightPlan(fp, path);
				}

				ILoadedProcedure LoadIntoFlightPlan(FlightPlan fp, ProcedurePath<T>.Set path)
				{
					var mapOverlay = AppState.MapEventRouter;
					NavDB.IReferencePoint runwayPoint = null;
					mapOverlay.MissedApproachReferencePoint = runwayPoint;

					// The host waypoint is found in three steps: a free waypoint for the plate,
					// then one that already holds a procedure (which sets replacingOldWP), then a
					// new procedural waypoint appended for the airport. Null is returned when none
					// is found.
					Waypoint       pWaypoint    = fp.FindWaypointToLoadProcedure(path.Plate);

					Boolean replacingOldWP = false;
					if (pWaypoint == null)
					{
						replacingOldWP = true;

						pWaypoint      = fp.FindWaypointWithAlreadyLoadedProcedure(path.Plate);
					}

					if (pWaypoint == null)
					{
						var airport = NavDB.Find.AirportByCode(this.airportCode.Value);
						if (airport.IsValid)
						{
							pWaypoint = Waypoint.CreateProcedural(fp.Route);
							pWaypoint.AssociateToAirport(airport);
							fp.AppendRoutePoint(pWaypoint, true);
						}
					}

					if (pWaypoint == null) return null;


					// The custom procedure path is read before ClearCompetingProceduresForAirport
					// and set again afterwards.
					var customProcPath = fp.GetCustomProcPath(path.Plate);
					Waypoint.WaypointTypeInfo.AirportWaypointInfo airportWP = null;
					{
						
						fp.ClearCompetingProceduresForAirport(path.Plate);

						airportWP = pWaypoint.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
					// The host must be an airport waypoint; otherwise nothing is loaded.
					if (airportWP == null) return null;
					}

					fp.SetCustomProcPath(path.Plate, customProcPath);

					var loadedPro = OnLoadToFlightPlan(fp, path, pWaypoint, airportWP, replacingOldWP);

					if (loadedPro == null) return null;

					// After the subclass has loaded its points, route indices are recomputed
					// before the plate records the loaded procedure ID, path and procedure, is
					// pinned, and the active plan is saved.
					fp.Route.SetCorrectIndices();



					var plate = path.Plate;
					plate.SetLoadedProcedureID(fp, path.Procedure.ID);
					plate.SetLoadedPathID(fp, path.FullID);
					plate.SetLoadedProcedure(fp, path.Procedure);
					fp.SetPlatePinning(true, plate, false, false);
					fp.SaveActive();

					return loadedPro;

			}

				public void Serialize(System.IO.BinaryWriter writer)
				{
					writer.Write(PlateName ?? "");
					writer.Write(airportCode.EncodedValue);
					writer.Write(ID);
					writer.Write(CycleDate.EncodedValue);

					_SerializeProcedurePath(    writer, CommonPath);
					SerializeTransitions(writer, Transitions1);
					SerializeTransitions(writer, Transitions2);

					OnSerialize(writer);
				}

				private void SerializeTransitions(System.IO.BinaryWriter writer, Dictionary<String5, ProcedurePath<T>> dic)
				{
					// A null dictionary is written as count 0, the same as an empty one; on
					// reading, a count of 0 leaves the dictionary null.
					if (dic == null)
					{
						writer.Write(0);
					}
					else
					{
						writer.Write(dic.Count);
						foreach (KeyValuePair<String5, ProcedurePath<T>> kvp in dic)
						{
							writer.Write(kvp.Key.EncodedValue);
							_SerializeProcedurePath(writer, kvp.Value);
						}
					}
				}

				protected virtual void OnSerialize(System.IO.BinaryWriter writer)
				{
				}

				private void DeserializeTransitions(System.IO.BinaryReader reader, Func<T> elementConstructor, ref Dictionary<String5, ProcedurePath<T>> dic, ProcedureElement prevElement)
				{
					if (dic != null)
					{
						// The existing dictionary is only warned about; a positive count still
						// replaces it.
						Log.WarnLimited("ERROR: ArincDB.Procedure.deserializing nul dic {0}-{1}-{2}", ID, PlateName, PlateType);
					}

					int count = reader.ReadInt32();
					if (count > 0)
					{
						dic = new Dictionary<String5, ProcedurePath<T>>(count + 1);
						int i = 0;
						String5 id;
						while (i < count)
						{
							id = new String5(reader.ReadUInt32());

							ProcedurePath<T> path;
							path           = _DeserializeProcedurePath(id, this, reader, elementConstructor, prevElement);
							// Dictionary.Add throws if the stream holds the same key twice.
							dic.Add(id, path);

							i++;
						}
					}
				}

				public void Deserialize(System.IO.BinaryReader reader, Func<T> elementConstructor, Func<String5, Procedure<T>, List<T>, ProcedurePath<T>> pathConstructor)
				{
					PlateName = reader.ReadString();

					airportCode.EncodedValue = reader.ReadUInt32();

					ID = reader.ReadString();

					CycleDate.EncodedValue = reader.ReadUInt32();

					CommonPath                                                             = _DeserializeProcedurePath(FinalID, this, reader, elementConstructor, null);
					// Transitions1 paths are read with the common path's first waypoint as their
					// previous element, while Transitions2 paths get none.
					DeserializeTransitions(reader, elementConstructor, ref Transitions1, CommonPath.FirstWaypoint);
					DeserializeTransitions(reader, elementConstructor, ref Transitions2, null);
					// For an approach whose common path starts at an IAF, the common path is also
					// added to Transitions1 under that waypoint's ID and marked IsCommon, unless
					// the ID is one character or less or is already present.
					if ((PlateType == Charts.Type.Approach) && (CommonPath.Waypoints.Count > 0))
					{
						var common = CommonPath.FirstWaypoint;
						if (common != null && common.IsIAF)
						{
							String5 id = CommonPath.FirstWaypointID;

							if ((id.Length > 1) && !_GetTransitions1().ContainsKey(id))
							{
								var path = pathConstructor(id, this, CommonPath.Waypoints);
								path.IsCommon = true;
								Transitions1.Add(id, path);
							}
						}
					}


					OnDeserialize(reader);
				}

				protected virtual void OnDeserialize(System.IO.BinaryReader reader)
				{
				}

				protected void _SerializeProcedurePath(System.IO.BinaryWriter writer, ProcedurePath<T> entry)
				{
					List<T> waypoints = entry.Waypoints;
					// Each path is written as its element count followed by each element's own
					// serialized form.
					writer.Write(waypoints.Count);
					foreach (T wp in waypoints)
					{
						wp.Serialize(writer);
					}
				}
			#endregion
		}
	}
}
