using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
	public partial class ArincDB
	{
		/// <summary>
		/// Standard instrument departure (SID): runway transitions, then the common route, then the
		/// enroute transitions; loaded into the route right after the departure airport.
		/// </summary>
		public class Departure : Procedure<Departure.DepartureElement>
		{
			public Departure(AirportProcedures procs)
				: base(procs, DeparturePath.Create)
			{
			}

			public override Charts.Type PlateType { get { return Charts.Type.Departure; } }

			public override string PathType { get { return "SID"; } }

			protected override ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<DepartureElement>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt)
			{
				if (unloadIt)
				{
					aptInfo.LoadedDeparture = null;
					return null;
				}

				// An airport keeps at most one loaded departure.
				if (aptInfo.LoadedDeparture != null)
					aptInfo.LoadedDeparture.UnloadFromFlightPlan("New departure selected", true);

				var departure = new LoadedDeparture(airportWP, path, fp);
				aptInfo.LoadedDeparture = departure;
				departure.LoadToFlightPlan();
				return departure;
			}

			/// <summary>
			/// The departure goes just after the airport waypoint (Index counts from 1), e.g. airport at
			/// index 1 gives an insert index of 1.
			/// </summary>
			public override int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP)
			{
				if (aptWP == null)
					return -1;
				return aptWP.Index;
			}

			public override IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition)
			{
				// The search starts from the waypoint before the insert point: the airport itself.
				return _FindShortestPath(fp, GetFirstInsertIndex(fp, aptWP) - 1, preferredTransition);
			}

			public class DeparturePath : ProcedurePath<DepartureElement>
			{
				public Departure Departure;

				public override Charts.Type PlateType { get { return Charts.Type.Departure; } }

				public static ProcedurePath<DepartureElement> Create(String5 id, Procedure<DepartureElement> departure, List<DepartureElement> elements)
				{
					return new DeparturePath(id, departure as Departure, elements);
				}

				public DeparturePath(String5 id, Departure departure)
					: this(id, departure, new List<DepartureElement>())
				{
				}

				public DeparturePath(String5 id, Departure departure, List<DepartureElement> path)
					: base(id, departure, path)
				{
					Departure = departure;
				}
			}

			public class DepartureElement : ProcedureElement
			{
				public override Charts.Type PlateType { get { return Charts.Type.Departure; } }

				/// <summary>
				/// Common route types (2, 5, M), or no transition named.
				/// </summary>
				public override bool IsPartOfCommonPath
				{
					get
					{
						switch (RouteType)
						{
							case '2':
							case '5':
							case 'M':
								return true;
						}
						return TransitionIdentifier.EncodedValue == 0;
					}
				}

				/// <summary>
				/// Runway transitions come before the common route; enroute transitions (3, 6, S, V)
				/// come after it.
				/// </summary>
				public override bool PrecedesCommonPath
				{
					get
					{
						switch (RouteType)
						{
							case '3':
							case '6':
							case 'S':
							case 'V':
								return false;
						}
						return true;
					}
				}

				public static DepartureElement Create()
				{
					return new DepartureElement();
				}
			}
		}

		/// <summary>
		/// Runway of an airport's procedures: the runway waypoint of departures and approaches.
		/// </summary>
		public class ArincRunway
		{
			/// <summary>Runway identifier as the procedures name it, e.g. "RW16L".</summary>
			public String5 ID;
			/// <summary>Landing threshold.</summary>
			public Coordinate Location;
			/// <summary>Threshold elevation, feet MSL.</summary>
			public int ThresholdElevation;
			/// <summary>Magnetic bearing, tenths of a degree.</summary>
			public int MagneticBearing;
			/// <summary>Runway length, feet.</summary>
			public int Length;

			public override string ToString() { return "Runway " + ID.Value + " " + Location; }

			/// <summary>
			/// Field order must match Deserialize.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(ID.EncodedValue);
				Location.SerializeBaseUnits(writer);
				writer.Write((short)ThresholdElevation);
				writer.Write((short)MagneticBearing);
				writer.Write(Length);
			}

			public static ArincRunway Deserialize(BinaryReader reader)
			{
				var rwy = new ArincRunway();
				rwy.ID = new String5(reader.ReadUInt32());
				rwy.Location = Coordinate.FromDeserialization(reader);
				rwy.ThresholdElevation = reader.ReadInt16();
				rwy.MagneticBearing = reader.ReadInt16();
				rwy.Length = reader.ReadInt32();
				return rwy;
			}
		}
	}
}
