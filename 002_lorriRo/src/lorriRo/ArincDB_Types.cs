using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
	public partial class ArincDB
	{
		/// <summary>
		/// Defines an airway (UA, URA, UH).
		/// </summary>
		public partial class AirwayDef : Data.IDataFileItem<AirwayDef.Header, AirwayDef>
		{
            /// <summary>
            /// Defines the result of a search for this object
            /// </summary>
            public class SearchResult : NavDB.GeoSearchable
            {
                /// <summary>
                /// Determines the order in which searches are displayed by the GUI
                /// </summary>
                public class Comparer : IComparer<AirwayDef.SearchResult>
                {
                    /// <summary>
                    /// Stateless comparer, so one shared instance serves every sort; it holds no
                    /// per-call data.
                    /// </summary>
                    public static Comparer Instance = new Comparer();      // singleton instance

                    /// <summary>
                    /// Higher relevance sorts first: r2 is compared to r1, so the order is
                    /// descending. A result with relevance 5000 comes before one with 2000.
                    /// </summary>
                    public int Compare(AirwayDef.SearchResult r1, AirwayDef.SearchResult r2)
                    {
                        // Sort by relevance
                        return r2.Relevance.CompareTo(r1.Relevance);
                    }
                }

                /// <summary>
                /// The offset of the source airport in a route path where a branch is found. -1 means unused.
                /// </summary>
                public int EntryIndex = -1;

                /// <summary>
                /// The offset of the destination airport in a route path where a branch is found. -1 means unused.
                /// </summary>
                public int RequiredIndex = -1;

                /// <summary>
                /// Initializes the object
                /// </summary>
                public SearchResult(AirwayDef.Header airway, DistanceBearing db)
                {
                    // The header supplies the name, code and location reported by this result, so
                    // it must be set before any of those members are read.
                    this.airway = airway;
                    DistanceDirectionTo = db;
                }

				/// <summary>
				/// Zero means "not yet set". The Relevance getter replaces it with a distance-based
				/// value on first read.
				/// </summary>
				private int relevance;

				/// <summary>
				/// Gets or sets the relevance of this result. When not set, it is derived from the distance.
				/// </summary>
				public int Relevance
				{
					get
					{
						// Zero is taken as "unset", so an explicit assignment of 0 is overwritten
						// on the next read. Distance is shifted right by 10, giving units of 1024
						// ft; the +1 keeps the divisor above zero. Example: 0 ft gives 1000000;
						// 10240 ft gives 1000000 / 11 = 90909; beyond about 1 billion ft the
						// result is 0 and is computed again on every read.
						if (relevance == 0)
							Relevance = 1000000 / (1 + (DistanceDirectionTo.Distance.Feet >> 10));
						return relevance;
					}
					set { relevance = value; }
				}

				private AirwayDef.Header airway;

				public override string ToString()
				{
					return base.ToString() + StringLookup.Lookup((int)0xae00) + EntryIndex + StringLookup.Lookup((int)0x8877) + Relevance + StringLookup.Lookup((int)0x8ff5);
				}

				/// <summary>
				/// Gets the name of the object
				/// </summary>
				public override string ObjectName
                {
                    // Name and code both come from the airway ID, so name and code searches match
                    // the same way.
                    get { return airway.ID.Value; }
                }

                /// <summary>
                /// Determines whether the specified string matches the name of this object
                /// </summary>
                /// <param name="name">Name to check for</param>
                /// <returns>True if match</returns>
                public override bool ObjectNameMatches(string name)
                {
                    return airway.ID.Matches(name);
                }

                /// <summary>
                /// City associated with this object, if any.
                /// </summary>
                public override string ObjectCity
                {
                    // Airways have no city or state, so these return empty strings rather than
                    // null.
                    get { return ""; }
                }

                /// <summary>
                /// Country associated with this object, if any.
                /// </summary>
                public override string ObjectState
                {
                    get { return ""; }
                }

                /// <summary>
                /// Returns the object type. Used to determine relevance.
                /// </summary>
                public override string ObjectType
                {
                    get { return StringLookup.Lookup((int)0xc680); }
                }

                /// <summary>
                /// Gets a unique identifier (i.e. airport code) associated with this object if any
                /// </summary>
                public override string ObjectCode
                {
                    get { return airway.ID.Value; }
                }

                /// <summary>
                /// Determins whether the specified string matches the unique identitifer of this object
                /// </summary>
                /// <param name="code">Code to check for</param>
                /// <returns>True if match</returns>
                public override bool ObjectCodeMatches(string code)
                {
                    return airway.ID.Matches(code);
                }

                /// <summary>
                /// Returns the location of the object.
                /// </summary>
                public override Coordinate ObjectLocation
                {
                    // The result is placed at the centre of the airway's bounds, not at any
                    // waypoint, so its distance ranking is relative to that centre.
                    get { return airway.Bounds.GetCenter(); }
                }

				/// <summary>
				/// Gets or sets the airway this search was matched to
				/// </summary>
				public AirwayDef.Header Airway
                {
                    get { return airway; }
                    // Replacing the airway changes the name, code and location that are reported.
                    // Relevance already cached from the old distance is not recomputed.
                    set { airway = value; }
                }
            }
        }

		/// <summary>
		/// Defines a waypoint inside an airway.
		/// </summary>
		public struct AirwayElement : IPathElement
		{
			/// <summary>
			/// Forward traversal uses the forward minimum. Reverse traversal uses MinAltitude2,
			/// which itself falls back to the forward minimum when no reverse value is stored.
			/// </summary>
			public Altitude GetMinimumAltitude()
			{
				int direction;
				if (this.IsForwardPath)
				{
					direction = 0;
				}
				else
				{
					direction = 1;
				}
				return (direction == 0) ? this.Waypoint.MinAltitude : this.Waypoint.MinAltitude2;
			}
			/// <summary>
			/// The maximum applies in both directions; only the minimum depends on direction.
			/// </summary>
			public Altitude GetMaximumAltitude()
			{
				return this.Waypoint.MaxAltitude;
			}
			public Charts.Type PlateType
			{
				get
				{
					return Charts.Type.Unknown;
				}
			}
			public bool IsRunway
			{
				get
				{
					return false;
				}
			}
			/// <summary>
			/// Gets the "default" altitude for this object when this object is added to a route
			/// </summary>
			public Altitude _DefaultAltitude
			{
				get
				{
					// The default altitude for a route entry is the direction-dependent minimum,
					// so it is Altitude.Null when no minimum is stored.
					return this.GetMinimumAltitude();
				}
			}
			public bool SpecifiesMinAltitude
			{
				get
				{
					return this.GetMinimumAltitude().IsValid;
				}
			}
			public bool SpecifiesMaxAltitude
			{
				get
				{
					return this.GetMaximumAltitude().IsValid;
				}
			}
			/// <summary>
			/// This checks the raw stored fields, so it can be true even when the minimum for the
			/// current direction is absent, for example when only a maximum is stored.
			/// </summary>
			public bool SpecifiesAltitude
			{
				get
				{
					return this.Waypoint.SpecifiesAltitude;
				}
			}
			/// <summary>
			/// Gets information about the Waypoint.
			/// </summary>
			public AirwayWaypointDef Waypoint;

			/// <summary>
			/// Gets whether this element is in firect order of the airway
			/// </summary>
			public bool IsForwardPath;
		}

		/// <summary>
		/// The values behave as bits: bit 0 low, bit 1 high, bit 2 RNAV. Both, RnavLo, RnavHi and
		/// RnavBoth are combinations of these, and TerminalUse is the empty set.
		/// </summary>
		[Flags]
		public enum ArincWaypointUsage : byte
		{
			TerminalUse = 0x00,
			LoAltAirway = 0x01,
			HiAltAirway = 0x02,
			BothHiLoAirway = 0x03,
			Rnav = 0x04,
			RnavLo = 0x05,
			RnavHi = 0x06,
			RnavBoth = 0x07
		}

		/// <summary>
		/// Defines airway data given to apps at runtime.
		/// </summary>
		public struct AirwayWaypointDef
		{
			/// <summary>
			/// Gets the name of the waypoint.
			/// </summary>
			public String5 ID;
			/// <summary>
			/// Gets the location of the waypoint.
			/// </summary>
			public Coordinate Location;

			/// <summary>
			/// Minimum altitude for forward airway
			/// </summary>
			private ushort minAltitudeFeet;

			/// <summary>
			/// Flag marking the packed value as a maximum altitude: 32768
			/// </summary>
			private const ushort AltitudeFlag = 32768;
			/// <summary>
			/// Minimum altitude for reverse airway, or maximum altitude when flagged
			/// </summary>
			private ushort packedAltitudes;

			/// <summary>
			/// Minimum altitude for reverse airway
			/// </summary>
			private int MinAltitude2Feet
			{
				get
				{
					// Values below 32768 hold the reverse-direction minimum. A value with the flag
					// set holds a maximum, so it yields 0 here.
					return (this.packedAltitudes < AltitudeFlag) ? this.packedAltitudes : 0;
				}
			}

			/// <summary>
			/// Maximum altitude
			/// </summary>
			private int MaxAltitudeFeet
			{
				get
				{
					// The flag bit is cleared to get feet. Example: 33768 has the flag set and
					// yields 1000 ft maximum. Maxima therefore range from 0 to 32767 ft.
					return (this.packedAltitudes >= AltitudeFlag) ? (this.packedAltitudes & ~AltitudeFlag) : 0;
				}
			}

			/// <summary>
			/// Gets whether any altitude restriction is specified
			/// </summary>
			public bool SpecifiesAltitude
			{
				get
				{
					// True when either stored field is non-zero; a flagged maximum alone also
					// counts as a restriction.
					return ((this.minAltitudeFeet == 0) ? 0 : 1) != 0 || this.packedAltitudes != 0;
				}
			}

			/// <summary>
			/// Gets the minimum altitude in the forward direction. If not defined, an Altitude.Null is returned;
			/// </summary>
			public Altitude MinAltitude
			{
				get
				{
					int num;
					// A stored 0 means no restriction, so a real 0 ft minimum cannot be expressed.
					if (this.minAltitudeFeet != 0)
					{
						num = 0;
					}
					else
					{
						num = 1;
					}
					if (num == 0)
					{
						return Altitude.FromFeet((int)this.minAltitudeFeet);
					}
					return Altitude.Null;
				}
			}

			/// <summary>
			/// Gets the minimum altitude in the reverse direction. If not specified, MinAltitude is returned.
			/// </summary>
			public Altitude MinAltitude2
			{
				get
				{
					int num;
					if (this.MinAltitude2Feet != 0)
					{
						num = 0;
					}
					else
					{
						num = 1;
					}
					if (num == 0)
					{
						return Altitude.FromFeet(this.MinAltitude2Feet);
					}
					// With no reverse value stored, the reverse minimum is the same as the forward
					// one.
					return this.MinAltitude;
				}
			}

			/// <summary>
			/// Gets the maximum altitude. If not defined, an Altitude.Null is returned;
			/// </summary>
			public Altitude MaxAltitude
			{
				get
				{
					int num;
					if (this.MaxAltitudeFeet != 0)
					{
						num = 0;
					}
					else
					{
						num = 1;
					}
					if (num == 0)
					{
						return Altitude.FromFeet(this.MaxAltitudeFeet);
					}
					return Altitude.Null;
				}
			}

			public AirwayWaypointDef(String5 id, Coordinate loc, ushort minAlt, ushort minAlt2, ushort maxAlt)
			{
				this.ID = id;
				this.Location = loc;
				this.minAltitudeFeet = minAlt;
				// One field holds either the reverse minimum or the maximum. A positive minAlt2
				// wins and maxAlt is dropped. maxAlt must already carry the 32768 flag to be read
				// back as a maximum; otherwise it is read as a reverse minimum. A minAlt2 of 32768
				// or more would be read as a maximum.
				if (minAlt2 > 0)
					this.packedAltitudes = minAlt2;
				else
					this.packedAltitudes = maxAlt;
			}

			public override string ToString()
			{
				// The output format depends on which field the packed value holds. A reverse
				// minimum and a maximum are never shown together, because only one can be stored.
				if (this.minAltitudeFeet == 0 && this.MaxAltitudeFeet == 0)
					return StringLookup.Lookup((int)0x5c9a) + (string)this.ID + StringLookup.Lookup((int)0x8d95) + this.Location + StringLookup.Lookup((int)0x5c9e);
				if (this.MinAltitude2Feet != 0)
					return StringLookup.Lookup((int)0x5c9a) + (string)this.ID + StringLookup.Lookup((int)0x8d95) + this.Location + StringLookup.Lookup((int)0x8d95) + this.MinAltitude + StringLookup.Lookup((int)0x8fca) + this.MinAltitude2 + StringLookup.Lookup((int)0x8d98);
				if (this.MaxAltitudeFeet != 0)
					return StringLookup.Lookup((int)0x5c9a) + (string)this.ID + StringLookup.Lookup((int)0x8d95) + this.Location + StringLookup.Lookup((int)0x8d95) + this.MinAltitude + StringLookup.Lookup((int)0x8e67) + this.MaxAltitude + StringLookup.Lookup((int)0x8d98);
				return StringLookup.Lookup((int)0x5c9a) + (string)this.ID + StringLookup.Lookup((int)0x8d95) + this.Location + StringLookup.Lookup((int)0x8d95) + this.MinAltitude + StringLookup.Lookup((int)0x8d98);
			}

			/// <summary>
			/// Serializes the object
			/// </summary>
			/// <param name="writer">Writer to serialize to</param>
			public void Serialize(BinaryWriter writer)
			{
				// Field order and widths form the binary layout: a 32-bit encoded ID, the
				// coordinate, then two 16-bit altitudes. Deserialize reads in this same order, so
				// any change must be made to both methods.
				writer.Write(this.ID.EncodedValue);
				this.Location.SerializeBaseUnits(writer);
				writer.Write(this.minAltitudeFeet);
				writer.Write(this.packedAltitudes);
			}

			/// <summary>
			/// Deserializes the object
			/// </summary>
			/// <param name="reader">Reader to deserialize from</param>
			/// <returns>Deserialized AirwayWaypointDef</returns>
			public static ArincDB.AirwayWaypointDef Deserialize(BinaryReader reader)
			{
				ArincDB.AirwayWaypointDef result;
				// The packed altitude fields are copied raw, so the flag bit and its meaning
				// survive a round trip unchanged.
				result = default(ArincDB.AirwayWaypointDef);
				result.ID.EncodedValue = reader.ReadUInt32();
				result.Location = Coordinate.FromDeserialization(reader);
				result.minAltitudeFeet = reader.ReadUInt16();
				result.packedAltitudes = reader.ReadUInt16();
				return result;
			}
		}

		/// <summary>
		/// Describes a terminal procedure (SID, STAR, app).
		/// </summary>
		public interface IProcedure
		{
			/// <summary>
			/// Gets or sets the airport this procedure is tied to.
			/// </summary>
			String5 AirportId { get; set; }
			/// <summary>
			/// Gets or sets the name on the chart for this procedure.
			/// </summary>
			string PlateName { get; set; }
			/// <summary>
			/// Gets or sets the ID for this procedure.
			/// </summary>
			string ID { get; set; }

			/// <summary>
			/// Gets a type of plate for this procedure
			/// </summary>
			Charts.Type PlateType
			{
				get;
			}

			/// <summary>
			/// Gets or sets a Chart.PlateID for this chart
			/// </summary>
			Charts.FileSet Plate { get; set; }

			/// <summary>
			/// Gets a path specified by ID. Any transition or SFC for the path under this procedure can be used as ID.
			/// </summary>
			/// <returns>path with a matching ID.</returns>
			IProcedurePathSet GetPath(string pathID);
			/// <summary>
			/// Gets a path specified by its two transitions. A null pointer must be specified for non-applicable transitions.
			/// </summary>
			/// <returns>path with a matching transitions.</returns>
			IProcedurePathSet GetPath(String5 tran1, String5 tran2);

			/// <summary>
			/// Gets a pair of transitions that makes up a path with a specified ID.
			/// </summary>
			bool GetPathTransitions(string pathID, out String5 id1, out String5 id2);

			/// <summary>
			/// Gets a list of all paths.
			/// </summary>
			/// <returns>Paths</returns>
			IEnumerable<IProcedurePathSet> GetAllPaths();

			/// <summary>
			/// Gets a list of all paths (including the common one) in a short ID (same as ProcedurePath.ID).
			/// </summary>
			/// <returns>ID</returns>
			IEnumerable<string> GetAllPathIDs(bool withSuffix);

			/// <summary>
			/// Gets a list of all transition IDs for the first transition.
			/// </summary>
			IEnumerable<String5> GetTransition1IDS();

			/// <summary>
			/// Gets a list of all transition IDs for the second transition.
			/// </summary>
			IEnumerable<String5> GetTransition2IDS();

			/// <summary>
			/// Gets some path set for this procedure
			/// </summary>
			IProcedurePathSet FirstPath { get; }
			/// <summary>
			/// Gets all possible ProcedurePathSet enumerated as (transition1, transition2) pairs.
			/// </summary>
			int PathCount { get; }
			/// <summary>
			/// Gets true if there are multiple transitions and thus multiple paths.
			/// </summary>
			bool HasMultiTransitions { get; }
			/// <summary>
			/// Gets the common portion of the path.
			/// </summary>
			IProcedurePath CommonPath { get; }

			/// <summary>
			/// This picks one path set for the procedure, using the flight plan, the airport
			/// waypoint and the preferred transition.
			/// </summary>
			IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition);

			/// <summary>
			/// Gets the crucial element of this procedure.
			/// </summary>
			ProcedureElement CrucialElement{ get; }

			/// <summary>
			/// This is settable, unlike ILoadedRoutePath.IsEmpty, which can only be read.
			/// </summary>
			bool IsEmpty { get; set; }

			/// <summary>
			/// Called from the procedure selection page in LoadedProcedure.AssignFP to set reasable altitude for each waypoint.
			/// </summary>
			void OnReasonableAltitudeSet(FlightPlan fp, ArincDB.ILoadedProcedure lp);
		}

		/// <summary>
		/// Describes a path in a procedure.
		/// </summary>
		public interface IProcedurePath : IEnumerable<ProcedureElement>
		{
			IProcedure Procedure { get; }
			Charts.FileSet Plate { get; }
			Charts.Type PlateType { get; }
			String5 ID { get; }

			/// <summary>
			/// Gets short path id
			/// </summary>
			string FullID { get; }

			/// <summary>
			/// Returns all the waypoints of the sid/star.
			/// </summary>
			IEnumerable<ProcedureElement> Waypoints { get; }

			/// <summary>
			/// Gets the first waypoint.
			/// </summary>
			ProcedureElement FirstWaypoint { get; }

			/// <summary>
			/// Gets the last waypoint.
			/// </summary>
			ProcedureElement LastWaypoint { get; }

			/// <summary>
			/// Calculates length of the sid/star from the first element to the last
			/// </summary>
			/// <param name="prevWP">Waypoint just before this sid/star including ICAO RWY.</param>
			Distance CalculateLength(FlightPlan fp, ref Waypoint prevWP);

			int WaypointCount { get; }

			/// <summary>
			/// Get runways specified as waypoints in this procedure path.
			/// </summary>
			Dictionary<string, ArincRunway> GetRunways();

			/// <summary>
			/// Gets the first waypoint ID
			/// </summary>
			String5 FirstWaypointID { get; }

			/// <summary>
			/// Returns true if this path does not vary over transition
			/// </summary>
			bool IsCommon { get; }
		}

		/// <summary>
		/// Defines a path from a pair of transitions, a common path and an SFC element.
		/// </summary>
		public interface IProcedurePathSet : IProcedurePath
		{
			/// <summary>
			/// Creates a ILoadedProcedure object using this ProcedurePath.
			/// </summary>
			ILoadedProcedure LoadToFlightPlan(FlightPlan fp);
		}

		/// <summary>
		/// Facilitates convenient access to route/approach info.
		/// </summary>
		public interface ILoadedRoutePath
		{
			/// <summary>
			/// Gets the short name of this object*
			/// </summary>
			string ShortName { get; }

			/// <summary>
			/// Gets the airport object this instance is associated with or null if none.
			/// </summary>
			Waypoint Airport { get; }

			/// <summary>
			/// Gets a path type valid for effective route node in display.
			/// </summary>
			string PathType { get; }

			/// <summary>
			/// Gets true if this instance is empty
			/// </summary>
			bool IsEmpty { get; }

			/// <summary>
			/// Gets true if this item is loaded to a flight plan.
			/// </summary>
			bool IsLoadedToFlightPlan { get; }

			/// <summary>
			/// Gets the associated flight plan that this instance was loaded to. May be null.
			/// </summary>
			FlightPlan FlightPlan { get; }

			/// <summary>
			/// Gets a set of waypoints that creates this route path.
			/// </summary>
			List<Waypoint> Waypoints { get; }

			/// <summary>
			/// Gets the first waypoint of this path.
			/// </summary>
			Waypoint FirstWaypoint { get; }

			/// <summary>
			/// Called to load this instance to the associated flight plan
			/// </summary>
			bool LoadToFlightPlan();

			/// <summary>
			/// Called to remove this object from the flight plan
			/// </summary>
			void UnloadFromFlightPlan(string reason, bool updateRoute);

			/// <summary>
			/// Called to reset the object when associated plan has been deleted.
			/// </summary>
			void UnAssign(string reason, bool updateRoute);

			/// <summary>
			/// Called by FlightPlan.UpdateRouteFromRouteDefs() when decoding is complete. Loading page becomes close enough.
			/// This method yields no effect when it is called outside the loading process.
			/// </summary>
			void OnLoadingComplete(FlightPlan fp);

			/// <summary>
			/// Called from the flightplan when the related loadedobject is also removed from the route
			/// </summary>
			void OnFlightPlanModified();

			/// <summary>
			/// Returns true if this proc path is a user created one
			/// </summary>
			bool IsCustomPath();
		}

		/// <summary>
		/// Describes a route path that includes a procedure path, an airway path and a custom path specified as a list of waypoints.
		/// </summary>
		public interface ILoadedProcedure : ILoadedRoutePath
		{
			Charts.FileSet Plate { get; }
			Charts.Type PlateType { get; }
			IProcedure Procedure { get; }
			IProcedurePathSet Path { get; }

			/// <summary>
			/// Vertical rate in feet per minute for this loaded procedure.
			/// </summary>
			int VerticalRateFPM { get; set; }

			/// <summary>
			/// Returns true if this path has been customized at least once
			/// </summary>
			bool IsCustomized();
		}

		/// <summary>
		/// Decribes a element in a procedure path.
		/// </summary>
		public interface IPathElement
		{
			Altitude GetMinimumAltitude();
			Altitude GetMaximumAltitude();
			Charts.Type PlateType { get;}
			bool IsRunway { get; }

			/// <summary>
			/// Gets true if this object has an enforcable altitude
			/// </summary>
			bool SpecifiesAltitude { get; }

			/// <summary>
			/// Gets the "default" altitude for this object when this object is added to a route
			/// </summary>
			Altitude _DefaultAltitude { get; }

			/// <summary>
			/// Gets a value specifying whether this object has a minimum altitude value.
			/// </summary>
			bool SpecifiesMinAltitude { get; }

			/// <summary>
			/// Gets a value specifying whether this object has a maximum altitude value.
			/// </summary>
			bool SpecifiesMaxAltitude { get; }
		}

		/// <summary>
		/// Defines a path and transition modifier in a flight procedure (SID, STAR, app).
		/// </summary>
		public enum PathAndTermination : byte
		{
			/// <summary>
			/// The numeric values are fixed byte codes. Reordering or renumbering would change how
			/// stored data is decoded.
			/// </summary>
			_None = 0,
			// Fix-to termination
			IF = 1,		// Initial fix termination
			TF = 2,		// Track to a fix termination
			CF = 3,		// Course to a fix termination
			DF = 4,		// Direct to fix termination
			FA = 5,		// Course from a fix to an altitude termination
			FC = 6,		// Track from a fix to a distance termination
			FD = 7,		// Course from a fix to a DME distance termination
			FM = 8,		// Track from a fix to a manual termination
			CA = 9,		// Course to an altitude termination
			CD = 10,	// Course to a DME distance termination
			CI = 11,	// Course to an intercept termination
			CR = 12,	// Course to a radial termination
			RF = 13,	// Constant radius arc termination
			AF = 14,	// Arc to a fix termination
			VA = 15,	// Heading to an altitude termination
			VD = 16,	// Heading to a DME distance termination
			VI = 17,	// Heading to an intercept termination
			VM = 18,	// Heading to a manual termination
			VR = 19,	// Heading to a radial termination
			// Procedure reversal
			PI = 20,	// Procedure turn to an intercept termination
			HA = 21,	// Racetrack procedure turn to an altitude termination
			HF = 22,	// Racetrack procedure turn to a single circuit fix termination
			HM = 23		// Racetrack procedure turn to a manual termination
		}

		/// <summary>
		/// Defines a turn direction as given to FMS.
		/// </summary>
		public enum TurnDirection : byte
		{
			/// <summary>
			/// Undefined (no direction specified)
			/// </summary>
			_None = 0,
			/// <summary>
			/// Left only
			/// </summary>
			Left = 1,
			/// <summary>
			/// Right only
			/// </summary>
			Right = 2,
			/// <summary>
			/// Either direction
			/// </summary>
			Either = 3
		}

	}

}
