using System;
using System.Collections.Generic;
using System.ComponentModel;
using lorriRo.Data;
using Google.Protobuf;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Resources;

namespace lorriRo
{
    /// <summary>
	/// Arinc424 is a standard used by air navigation databases used globally. FMT data files use
    /// the SQLCE database format and data structure that mimics the Arinc424 specification.
    /// </summary>
    public partial class ArincDB
    {
        // ------ Abstract Classes / Extended base functionality ------
        public abstract partial class ProcedurePath<T> : IProcedurePath where T : ProcedureElement
        {
            public partial class Set : IProcedurePath, IProcedurePathSet
            {
	            public ILoadedProcedure LoadToFlightPlan(FlightPlan fp)
	            {
		            ILoadedProcedure set;
		            fp.IsLoadingProcedureNow = true;
		            try
		            {
			            // "Compile" the path and create the waypoints
			            set = Procedure.LoadToFlightPlan(fp, this);

						Procedure.OnReasonableAltitudeSet(fp, set);

#if !DATALOADER
						// Finally, alert listeners that the plan has been changed
						fp.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.ProcedureToggled, null));
#endif
					}
					finally
		            {
			            fp.IsLoadingProcedureNow = false;
		            }

		            return set;
	            }

								// We don't necessarily want the first waypoint ID, but usually we do. Could also be the "TransitionIdentifier"
								// in arinc parlance. E.g. "HLYWD", or say "BPK236020", etc.
                public String5 FirstWaypointID
                {
                    get
                    {
                        ProcedureElement fw = FirstWaypoint;
                        if (fw == null)
                            return String5.Empty;

			            return fw.FixID.Length > 1 ? (String5)fw.FixID.Value : (String5)fw.TransitionIdentifier.Value;
                    }
                }

                /// <summary>
                /// True if there's only a common path (returns false if there are transition paths)
                /// </summary>
                public bool IsCommon
                {
                    get { return Transition1 == null && Transition2 == null && Common != null; }
                }

                IEnumerator<ProcedureElement> IEnumerable<ProcedureElement>.GetEnumerator()
                {
					if (Transition1 != null)
						foreach (T t in Transition1.Waypoints)
							yield return t;
					if (Common != null)
						foreach (T t in Common.Waypoints)
							yield return t;
					if (Transition2 != null)
						foreach (T t in Transition2.Waypoints)
							yield return t;
                }

                [ExcludeFromCodeCoverage]
                IEnumerator IEnumerable.GetEnumerator()
                {
                    return ((IEnumerable<ProcedureElement>)this).GetEnumerator();
                }
            }

            /// <summary>
            /// Enumerates all the waypoints of the path
            /// </summary>
            IEnumerator<ProcedureElement> IEnumerable<ProcedureElement>.GetEnumerator()
            {
                foreach (T t in Waypoints)
                    yield return t;
            }

            [ExcludeFromCodeCoverage]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<ProcedureElement>)this).GetEnumerator();
            }
        }

		/// <summary>
        /// ProcedureElement renders each line of a SID or STAR procedure. 
        /// </summary>
        /// <remarks>
        /// SIDDB/STARDB pull waypoint data from the file system and fields are in Arinc standard fixed-length
        /// strings rather than being true fixed types so data access performance is not an issue. The object
        /// properties use actual integer values for folks to read the Arinc specification.
        /// </remarks>
        public abstract partial class ProcedureElement : IPathElement
        {
            /// <summary>
            /// Navigation to/from points
            /// </summary>
            public ProcedureElement PreviousElement;
            public ProcedureElement NextElement;

            /// <summary>
            /// Location of the airport; used to find the closest matching reference point
            /// </summary>
            public Coordinate AirportLocation;
            // Airport Identifier (A4:Required) Not used in Arinc424 but used in the flight planner
            // Characters	Item & Contents
            // 1 - 5	    0.1 / Record Type  : S
            // 6 - 7	    3.5 / Departure Arrival Route Type : J, 1, . . . 0
            // 8	        7.1 / Transition Identifier : ASCII space (blank character)
            // 9 - 13   	3.5 / Sequence Number
            // 14 - 18  	3.5 / Fix Identifier
            // 19	        3.5 / Waypoint Description Code
            // 20	        4.4 / Turn Direction
            // 21	        4.19 / RNP value (FMS) ASCII Space : (YY 0.0 - 9.9)
            // 22	        3.6 / Path and Termination:
            // 23	        4.2 / Turn Direction Valid : ASCII B, E, I
            // 24 - 25	    3.7 / Recommended Navaid : ASCII  Space
            // 26  - 29	    3.7 / Theta : ASCII Space (This field will be left blank)
            // 30 - 33	    3.7 / Rho  : ASCII Space
            // 34	        3.7 / Outbound Magnetic Course : ASCII Space
            // 35  - 38	    3.7 / Route or Holding Distance or Time
            // 40	        3.7 / RNAV/FMS Indicator (FMS) : ASCII S, T, H, R, I, Q
            // 41	        3.8 / Altitude Description : ASCII +, -., @, A, B, V
            // 42    	    3.8 / ATC Indicator :	ASCII Space (Blank)
            // 43	        3.9 / Vertical Angle / THR Altitude
            // 44 - 49	    3.10 / Transition Altitude / Level
            // 50 - 53	    3.10 / Altitude 1 with altitude description ‘-‘
            // 54 - 57	    3.10 / Altitude 2 with altitude description ‘+’
            // 58 - 59	    3.11 / Speed Limit Description
            // 60 - 62	    3.11 / Speed Limit
            // 63 - 70	    3.12 / Vertical Angle
			// 70 - 75      3.16/ Center Fix or TAA Procedure Turn Indicator
            // 76	        0.1 / Continuation Record Number : 1, 2 , etc.

            public char RouteType;
            public String5 TransitionIdentifier = String5.Empty;

			/// <summary>
			/// The sequence number of this particular element in the route
			/// </summary>
            public ushort SequenceNumber;
            public String5 FixID = String5.Empty;

            /// <summary>
            /// [Section 5.44] Mostly as this date relates to the given waypoint within a pubic procedure, we may want
            /// to be able to tell if a given proc is FO (flyover waypoint)
            /// </summary>
            public String5 WaypointDescriptionCode;

            /// <summary>
            /// [Section 4.4] Turn direction.
            /// </summary>
            public TurnDirection TurnDirection;

			/// <summary>An actual reference point. Could be NavaidID, or a FixID. See <see cref="RefPoint"/></summary>
			private NavDB.IReferencePoint cachedRefPoint;

			// For AD,PI type waypoints, we don't have a fixid. Just a navid... 
			public String5 NavaidID; // if available; see Navaid. Not all waypoint classes use it.
			private NavDB.NavaidInfo cachedNavaid; // Just updated/initialized in Navaid property as needed

            /// <summary>[Section 4.9]
            /// Determines how to interpret altitude1 and altitude2 fields
            /// </summary>
            public char AltitudeDescription;

            /// <summary>[Section 4.10]
	        /// ATC indicator.
            /// </summary>
            public char ATCIndicator;
            private PathAndTermination pathAndTermination;

            public ushort _altitude1Plus1000;
            public ushort _altitude2Plus1000;
            public ushort _transitionAltitudePlus1000;
            /// <summary>[Sec 4.14] Vertical Angle is the expressed in tenths of degrees... Available in NEW format/manual only</summary>
            public short VerticalAngle;
            public String5 CenterFixorTAAProcedureTurnIndicator;

            private bool dynamicLocationFlag;
            private ushort distanceTenths;

            public abstract Charts.Type PlateType { get; }
            public abstract bool IsPartOfCommonPath { get; }
            public abstract bool PrecedesCommonPath { get; }

			/// <summary>
			/// Returns the waypoint's location if it is known
			/// </summary>
			public Coordinate FixLocation 
			{
				get
				{
					var rp = RefPoint;
					return rp == null ? Coordinate.Null : rp.Location;
				}
			}

			/// <summary>
			/// Locates the reference point either directly from the fixID field or by requerying with preference
			/// to local vicinity.
			/// </summary>
			/// <seealso cref="FixLocation"/>
			public NavDB.IReferencePoint RefPoint
			{
				get
				{
					if (cachedRefPoint != null) 
						return cachedRefPoint;
					// "EncodedValue" is 0 for null/empty/whitespace strings
					if (FixID.EncodedValue != 0)
					{
						string i = FixID.Value;

                        // if we're specified by a short code...
                        // get the closest that matches what we're after
                        if (i.Length < 4)
						    cachedRefPoint = NavDB.NavaidInfo.DataFile.GetClosestItem(i, AirportLocation, IsSelectableNavaid);

						// Not nearby and/or not a navaid, so find it globally as a fix first
						if (cachedRefPoint == null)
							cachedRefPoint = NavDB.Find.FixByName(i);

						// Not a fix, so find the closest matching navaid, then anything by that name
						if (cachedRefPoint == null)
                        {
                            if (i.Length >= 4)
                            {
                                cachedRefPoint = NavDB.NavaidInfo.DataFile.GetClosestItem(i, AirportLocation, IsSelectableNavaid);
                                if (cachedRefPoint == null)
                                    cachedRefPoint = NavDB.NavaidInfo.DataFile.GetClosestItem(i, AirportLocation);
                            }
                        }
					}
					// if we couldn't find it, cache a null reference point to avoid repeated queries...
					if (cachedRefPoint == null)
						cachedRefPoint = NavDB.NullRefPoint.Instance;

					return cachedRefPoint;
				}
			}

			private static bool IsSelectableNavaid(NavDB.NavaidInfo navaid)
			{
				return navaid.TypeCodeStr != "W";
			}

            /// <summary>
            /// Returns true if this element is a fly-over waypoint
            /// </summary>
            public virtual bool IsFlyOver { get { return false; } }

			public bool IsEquivalent(ProcedureElement other)
			{
			    if (FixID.EncodedValue != 0)
			        return FixID.EncodedValue == other.FixID.EncodedValue;
			    return RouteType == other.RouteType &&
			        WaypointDescriptionCode.EncodedValue == other.WaypointDescriptionCode.EncodedValue &&
			        _DefaultAltitude == other._DefaultAltitude &&
			        MagneticCourse == other.MagneticCourse &&
			        PathAndTermination == other.PathAndTermination;
			}

			/// <summary>
            /// Returns true if a specific turn direction is specified.
            /// </summary>
            public bool IsTurnDirectionSpecified { get { return TurnDirection == TurnDirection.Left || TurnDirection == TurnDirection.Right; } }
            public Angle TrueCourse	{ get { return SpeedLimit != ushort.MaxValue ? Angle.FromBaseUnits(SpeedLimit) : Angle.Null; } }
			public Angle MagneticCourse { get { return SpeedLimitAltitude != ushort.MaxValue ? Angle.FromBaseUnits(SpeedLimitAltitude) : Angle.Null; } }

            /// <summary>
	        /// Gets the navaid this element refers to (returns null if there is none)
            /// </summary>
            public NavDB.NavaidInfo Navaid
	        {
				get
				{
					if (NavaidID.EncodedValue != 0)
					{
						if (cachedNavaid == null) // not yet initialized
							cachedNavaid = NavDB.Find.NavaidById(NavaidID.Value);
					}
					else
						return null;
					return cachedNavaid;
				}
	        }

	        /// <summary>
	        /// Determines the display name of the element
	        /// </summary>
	        /// <param name="waypoint">Referenced waypoint or null if none</param>
	        /// <param name="displayName">The display name of the object, even if it's just a PBD "160/25" or "A" (the box)</param>
	        /// <returns>TRUE if something useful could be determined for the display name; FALSE otherwise.</returns>
	        public bool GetWaypointDisplayName(Waypoint waypoint, ref string displayName)
	        {
		        switch (PathAndTermination)
		        {
			        case PathAndTermination.FA:
			        case PathAndTermination.CA:
			        case PathAndTermination.VA:
				        displayName = PathAndTermination + @" at " + DefaultAltitude.Feet + @"ft";
				        break;
			        case PathAndTermination.FM:
			        case PathAndTermination.VM:
						displayName = PathAndTermination.ToString();
				        break;
			        case PathAndTermination.CI:
			        case PathAndTermination.VI:
			        case PathAndTermination.VR:
                        displayName = PathAndTermination.ToString() + @" at " + MagneticCourse.Degrees360 + @"°";
                        break;

			        case PathAndTermination._None:
				        return false;

			        case PathAndTermination.IF:
			        case PathAndTermination.CF:
			        case PathAndTermination.DF:
                        return false;

			        case PathAndTermination.PI:
				        string turn = (TurnDirection == TurnDirection.Right ? @"right " :
					        (TurnDirection == TurnDirection.Left ? @"left " : ""));
				        displayName = @"Procedure Turn " + turn;
				        break;
			        case PathAndTermination.FD:
			        case PathAndTermination.CD:
			        case PathAndTermination.VD:
				        if (distanceTenths > 0)
				        {
							displayName = @"DIST: " + (distanceTenths*0.1).ToString(@"#.0");
				        }
				        else
				        {
					        displayName = @"NOT FOUND";
				        }
				        break;
			        default:
				        return false;
		        }
				return true;
	        }

	        public PathAndTermination PathAndTermination
	        {
		        get { return pathAndTermination; }
		        set
		        {
			        pathAndTermination = value;
			        HasDynamicLocation = IsDynamicTermination(pathAndTermination);
		        }
	        }

	        private bool IsDynamicTermination(PathAndTermination pt)
	        {
		        switch (pt)
		        {
			        case PathAndTermination.FA:
			        case PathAndTermination.FD:
			        case PathAndTermination.FM:
			        case PathAndTermination.CA:
			        case PathAndTermination.CD:
			        case PathAndTermination.CI:
			        case PathAndTermination.VA:
			        case PathAndTermination.VD:
			        case PathAndTermination.VI:
			        case PathAndTermination.VM:
			        case PathAndTermination.VR:
			        case PathAndTermination.PI:
				        return true;
			        default:
				        return false;
		        }
	        }

	        public bool IsSupported(Waypoint wp)
	        {
		        return true;
	        }
		}
    }
}
