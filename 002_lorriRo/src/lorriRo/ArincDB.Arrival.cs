/*
 * Models arrival (STAR) procedures and the approach-element waypoint description decoding inside
 * the partial ArincDB class. Each of the four description properties turns one character of an
 * element's WaypointDescriptionCode into readable text. An Arrival loads one of its path sets into
 * a FlightPlan, and only one loaded arrival is kept per airport, through the airport info.
 * ProcedurePath<T> holds an ordered list of elements, and its nested Set joins up to three paths
 * (Transition1, Common, Transition2) into one sequence. Length is computed by passing the
 * previously created Waypoint by ref from path to path, so each part starts from where the one
 * before it ended.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{

    public partial class ArincDB
    {
        public partial class Approach : Procedure<Approach.ApproachElement>
        {
            public partial class ApproachElement : ProcedureElement
            {
                /// <summary>
                /// Decodes the first character of WaypointDescriptionCode; the code must have at
                /// least one character. A blank or '.' gives an empty string, the listed letters
                /// give fixed text (or the localized MSL text for 'A'), and any other character
                /// throws.
                /// </summary>
                public string WaypointDescription0
                {
                    get
                    {
                        switch (WaypointDescriptionCode[0])
                        {
                            case ' ': return "";
                            case '.': return "";
                            case 'A': return Localizer.ArincAltitudeMSL;
                            case 'E': return "HAL";
                            case 'F': return "HAT";
                            case 'G': return "HAA";
                            case 'H': return "HSL";
                            case 'N': return "Minimum altitude for procedure clearance";
                            case 'P': return "Holding (low altitude)";
                            case 'R': return "Holding (high altitude)";
                            case 'T': return "Holding (single stage conventional/non-standard";
                            case 'V': return "Holding (segment not established)";
                        }
                        throw new Exception("Unknown value for 'Waypoint Description'");
                    }
                }
                /// <summary>
                /// Decodes the second character in the same way; for example 'B' gives "Flyover"
                /// and 'Q' throws.
                /// </summary>
                public string WaypointDescription1
                {
                    get
                    {
                        switch (WaypointDescriptionCode[1])
                        {
                            case ' ': return "";
                            case '.': return "";
                            case 'B': return "Flyover";
                            case 'Y': return "Flyby";
                            case 'E': return "(Secondary) End of Holding Pattern";
                            case 'U': return "Holding in Lieu of Procedure Turn";
                        }
                        throw new Exception("Unknown value for 'Waypoint Description'");
                    }
                }
                /// <summary>
                /// Reads the same second character as WaypointDescription1, but returns true for
                /// 'B' or 'Y' and false for any other character, blank included. Unlike the
                /// description properties, it never throws on an unknown code.
                /// </summary>
                public override bool IsFlyOver
                {
                    get
                    {
                        char c = WaypointDescriptionCode[1];
                        switch (c)
                        {
                            case 'B': return true;
                            default: return c == 'Y';
                        }
                    }
                }
                /// <summary>
                /// Decodes the third character; the texts for 'B' and 'C' come from the string
                /// table rather than from literals.
                /// </summary>
                public string WaypointDescription2
                {
                    get
                    {
                        switch (WaypointDescriptionCode[2])
                        {
                            case ' ': return "";
                            case '.': return "";
                            case 'A': return "Based on atmospheric pressure (inches of Hg or hPa)";
                            case 'B': return StringTable.Lookup(22176);
                            case 'C': return StringTable.Lookup(22200);
                            case 'G': return "Glide Slope based on MSL";
                            case 'M': return "Glide Slope based on barometric height";
                            case 'P': return "Glide Slope based on ellipsoidal height";
                            case 'S': return "Turn point associated with the DF leg";
                        }
                        throw new Exception("Unknown value for 'Waypoint Description'");
                    }
                }
                /// <summary>
                /// Decodes the fourth character, which marks the fix's role in the approach, for
                /// example 'C' for the final approach fix.
                /// </summary>
                public string WaypointDescription3
                {
                    get
                    {
                        switch (WaypointDescriptionCode[3])
                        {
                            case ' ': return "";
                            case '.': return "";
                            case 'A': return "Initial approach fix";
                            case 'B': return "Initial and final approach fix";
                            case 'C': return "Final approach fix";
                            case 'D': return "Final approach course fix";
                            case 'E': return "Final approach descent fix (applies only to Canada)";
                            case 'F': return "Fly-over";
                            case 'H': return "Holding fix";
                            case 'I': return "Intermediate fix";
                            case 'M': return "Missed approach fix";
                        }
                        throw new Exception("Unknown value for 'Waypoint Description'");
                    }
                }
            }
        }

        /// <summary>
        /// An arrival procedure whose paths are built by ArrivalPath.Create, the factory passed to
        /// the base constructor.
        /// </summary>
        public class Arrival : Procedure<Arrival.ArrivalElement>
        {
            public Arrival(AirportProcedures procs)
                : base(procs, ArrivalPath.Create)
            {
            }

            /// <summary>
            /// Builds an Arrival with no AirportProcedures attached.
            /// </summary>
            private static ArincDB.Procedure<ArrivalElement> CreateEmpty()
            {
                return new Arrival(null);
            }
            public override Charts.Type PlateType
            {
                get
                {
                    return Charts.Type.STAR;
                }
            }

            /// <summary>
            /// Fixed type text, in the same way that PlateType is fixed to STAR.
            /// </summary>
            public override string PathType
            {
                get
                {
                    return "STAR";
                }
            }

            public class ArrivalElement : ProcedureElement
            {
                public override Charts.Type PlateType
                {
                    get
                    {
                        return Charts.Type.STAR;
                    }
                }

                /// <summary>
                /// An element belongs to the common route when its route type is '2', 'M', '8' or
                /// '5'. Otherwise it belongs there when its transition identifier is empty (encoded
                /// value 0) or is "APP". For example, route type '4' with a blank transition gives
                /// true.
                /// </summary>
                public override bool IsPartOfCommonPath
                {
                    get
                    {
                        switch (RouteType)
                        {
                            case '2':
                            case 'M':
                            case '8':
                            case '5':
                                return true;

                            default:
                                if (TransitionIdentifier.EncodedValue == 0 ||
                                    TransitionIdentifier.Value == "APP")
                                    return true;
                                return false;
                        }
                    }
                }
                /// <summary>
                /// Only route types '3', 'S', '6' and '9' give false; every other type gives true,
                /// the common-path types included.
                /// </summary>
                public override bool PrecedesCommonPath
                {
                    get
                    {
                        switch (RouteType)
                        {
                            case '3':
                            case 'S':
                            case '6':
                            case '9':
                                return false;
                        }
                        return true;
                    }
                }

                /// <summary>
                /// Parameterless factory for a new, empty arrival element.
                /// </summary>
                public static ArincDB.Arrival.ArrivalElement Create()
                {
                    return new ArincDB.Arrival.ArrivalElement();
                }
            }

            /// <summary>
            /// Loads or unloads this arrival's path set for the given airport and records the
            /// result on aptInfo.LoadedArrival.
            /// </summary>
            protected override ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<ArrivalElement>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt)
            {
                // Unloading only clears the recorded arrival and returns null; the route is left
                // as it is here.
                if (unloadIt)
                {
                    aptInfo.LoadedArrival = null;
                    return null;
                }

                // A route with a single entry gets a waypoint at the aircraft's current location
                // inserted at index 0, ahead of that entry.
                if (fp.Route.Count == 1)
                {
                    Waypoint arptWP = new Waypoint(fp.Route, AppState.AircraftStatus.Location);
                    fp.Route.Insert(0, arptWP);
                }

                // Any arrival already loaded for this airport is unloaded first, so that at most
                // one is recorded per airport.
                if (aptInfo.LoadedArrival != null)
                {
                    aptInfo.LoadedArrival.UnloadFromFlightPlan("Load bulk Arrival", true);
                }

                LoadedArrival arrival = new LoadedArrival(airportWP, path, fp);

                // The new arrival is recorded on the airport info before LoadToFlightPlan runs.
                aptInfo.LoadedArrival = arrival;
                arrival.LoadToFlightPlan();
                return arrival;
            }
            /// <summary>
            /// Finds where arrival waypoints go: it walks back from the airport past entries owned
            /// by an approach procedure and stops after the first entry with no owner or a
            /// non-approach owner. Example: route [A (no owner), B (approach), C (approach),
            /// airport] with aptWP.Index 3. Index starts at 2; Route[1] is B, an approach, so index
            /// drops to 1; Route[0] is A, with no owner, so the loop stops and 1 is returned, which
            /// is just before B.
            /// </summary>
            public override int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP)
            {
                // An airport at index 1 in a route of more than one entry gives -1 and a warning,
                // and no index is computed.
                if (aptWP.Index == 1)
                {
                    int fpcount = fp.Route.Count;
                    if (fpcount > 1)
                    {
                        Log.Warn("Arrival was not set loaded because it precedes THE BEGINNING OF TIME", aptWP);
                        return -1;
                    }
                }

                Waypoint prevWP = null;
                int index = aptWP.Index - 1;
                // If every earlier entry belongs to an approach, the loop runs down to index 0 and
                // returns 0.
                for (; index > 0; --index)
                {
                    prevWP = fp.Route[index - 1];
                    if (prevWP.ProcedureOwner == null)
                    {
                        break;
                    }
                    if (prevWP.ProcedureOwner.PlateType != Charts.Type.Approach)
                    {
                        break;
                    }
                }

                return index;
            }

            /// <summary>
            /// Starts the shortest-path search from the route entry just before the insert index
            /// that GetFirstInsertIndex computes.
            /// </summary>
            public override IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition)
            {
                int index = GetFirstInsertIndex(fp, aptWP);
                return _FindShortestPath(fp, index - 1, preferredTransition);
            }


            /// <summary>
            /// Arrival-specific path that keeps a typed back-reference to its Arrival.
            /// </summary>
            public class ArrivalPath : ProcedurePath<ArrivalElement>
            {
                public ArincDB.Arrival Arrival;
                public override Charts.Type PlateType
                {
                    get
                    {
                        return Charts.Type.STAR;
                    }
                }

                /// <summary>
                /// Matches the factory signature the Arrival constructor passes to its base. The
                /// 'as' cast leaves the Arrival field null if the procedure given is not an
                /// Arrival.
                /// </summary>
                public static ProcedurePath<ArrivalElement> Create(String5 id, Procedure<ArrivalElement> arrival, List<ArrivalElement> elements)
                {
                    return new ArrivalPath(id, arrival as ArincDB.Arrival, elements);
                }

                public ArrivalPath(String5 id, ArincDB.Arrival arrival)
                    : this(id, arrival, new List<ArrivalElement>())
                {
                }

                public ArrivalPath(String5 id, ArincDB.Arrival arrival, List<ArrivalElement> path)
                    : base(id, arrival, path)
                {
                    Arrival = arrival;
                }
            }
        }

        public abstract partial class ProcedurePath<T> : ArincDB.IProcedurePath where T : ProcedureElement
        {
            /// <summary>
            /// ID is set only by the constructor and by Clone.
            /// </summary>
            public String5 ID { get; private set; }
            public string FullID { get { return ID.Value; } }
            public List<T> Waypoints { get; private set; }
            public Procedure<T> Procedure;
            IProcedure IProcedurePath.Procedure { get { return Procedure; } }
            public bool IsCommon { get; set; }
            public bool IsEmpty { get { return Waypoints.Count == 0; } }
            public Charts.FileSet Plate { get { return Procedure.Plate; } }
            public abstract Charts.Type PlateType { get; }

            public ProcedurePath(String5 id, Procedure<T> proc)
                : this(id, proc, new List<T>())
            {
            }

            protected ProcedurePath(String5 id, Procedure<T> proc, List<T> path)
            {
                ID = id;
                Procedure = proc;
                // A null list is replaced with an empty one, so a newly built path never has null
                // Waypoints.
                Waypoints = path ?? new List<T>();
            }

            /// <summary>
            /// Memberwise copy with a new ID and a new list, so adding or removing elements in the
            /// clone leaves the original's list unchanged. The elements themselves are shared, and
            /// the capacity leaves room for one more element.
            /// </summary>
            public virtual ProcedurePath<T> Clone(String5 newID)
            {
                ProcedurePath<T> path = (MemberwiseClone() as ProcedurePath<T>);
                path.ID = newID;
                path.Waypoints = new List<T>(WaypointCount + 1);
                path.Waypoints.AddRange(Waypoints);
                return path;
            }

            /// <summary>
            /// Gives the first element's FixID when it is longer than one character, and otherwise
            /// that element's transition identifier. It gives String5.Empty when there are no
            /// elements.
            /// </summary>
            public String5 FirstWaypointID
            {
                get
                {
                    if (Waypoints.Count == 0)
                    {
                        return String5.Empty;
                    }
                    ProcedureElement element = Waypoints[0];
                    if (element.FixID.Length > 1)
                    {
                        return element.FixID.Value;
                    }
                    return Waypoints[0].TransitionIdentifier.Value;
                }
            }

            public virtual bool StartsWithIAF
            {
                get
                {
                    return false;
                }
            }
            public ProcedureElement FirstWaypoint { get { return Waypoints.Count > 0 ? Waypoints[0] : null; } }
            public ProcedureElement LastWaypoint { get { return Waypoints.Count > 0 ? Waypoints[Waypoints.Count - 1] : null; } }
            /// <summary>
            /// Creates waypoints from the elements and sums the distances between successive
            /// created waypoints, skipping elements whose CreateWaypoint returns null. On return,
            /// prevWP holds the last waypoint created, so a following path can continue from it.
            /// Example: elements that produce P, Q and R give d(P,Q) + d(Q,R), and prevWP becomes
            /// R.
            /// </summary>
            public Distance CalculateLength(FlightPlan fp, ref Waypoint prevWP)
            {
                if (WaypointCount == 0)
                {
                    return Distance.Zero;
                }

                Distance length = Distance.Zero;
                Waypoint wpa = null;
                int index = 0;
                // Finds the first element that produces a waypoint, using the incoming prevWP as
                // its predecessor.
                do
                {
                    int j = index;
                    index = j + 1;
                    wpa = Waypoints[j].CreateWaypoint(this, fp, prevWP);
                }
                while (wpa == null && index < Waypoints.Count);
                // When no element produces a waypoint, prevWP is set to null and zero length is
                // returned.
                if(wpa == null)
                {
                    prevWP = wpa;
                    return length;
                }
                for (int i = 1; i < Waypoints.Count; ++i)
                {
                    // Each element is created with the last waypoint that was produced as its
                    // predecessor, not with the one directly before it in the list.
                    Waypoint wpb = Waypoints[i].CreateWaypoint(this, fp, wpa);
                    if (wpb != null)
                    {
                        if(wpa!=null)
                        { 
                        Distance d = Utilities.Geo.FindDistance(wpa.Location, wpb.Location);
                        length += d;
                        }
                        wpa = wpb;
                    }
                }
                prevWP = wpa;
                return length;
            }
            public int WaypointCount { get { return Waypoints.Count; } }

            /// <summary>
            /// Debug text built from the plate type, airport ID, procedure ID, path ID and element
            /// count, with separators from the string table.
            /// </summary>
            public override string ToString()
            {
                return StringTable.Lookup(20876) + PlateType + " | " + (string)Procedure.AirportId + StringTable.Lookup(53589) + Procedure.ID + StringTable.Lookup(53589) + (string)ID + " | " + Waypoints.Count + " waypoints";
            }

            /// <summary>
            /// Exposes the typed list through the interface as ProcedureElement, one item at a
            /// time.
            /// </summary>
            IEnumerable<ProcedureElement> IProcedurePath.Waypoints
            {
                get
                {
                    foreach (var item in Waypoints)
                    {
                        yield return item;
                    }
                }
            }

            public partial class Set : ArincDB.IProcedurePath, ArincDB.IProcedurePathSet
            {
                /// <summary>
                /// Treats up to three consecutive paths as one path; any of the three may be null.
                /// </summary>
                public ArincDB.Procedure<T> Procedure;
                public ProcedurePath<T> Transition1, Common, Transition2;
                string fullID;
                public string FullID { get { return fullID; } set { fullID = value; } }
                /// <summary>
                /// A set has no String5 ID of its own; FullID identifies it.
                /// </summary>
                public String5 ID { get { return String5.Empty; } }
                IProcedure ArincDB.IProcedurePath.Procedure { get { return Procedure; } }
                public Charts.FileSet Plate { get { return Procedure.Plate; } }
                /// <summary>
                /// Taken from the procedure's plate file set rather than from any of the member
                /// paths.
                /// </summary>
                public Charts.Type PlateType { get { return Plate.ChartType; } }
                public Set(string fullID, Procedure<T> proc, ProcedurePath<T> transition1, ProcedurePath<T> common, ProcedurePath<T> transition2 = null)
                {
                    FullID = fullID;
                    Procedure = proc;
                    Transition1 = transition1;
                    Common = common;
                    Transition2 = transition2;
                }

                public override string ToString()
                {
                    return "Procedure Path Set: " + FullID + " | " + Procedure + " | " + WaypointCount + " waypoints";
                }
                /// <summary>
                /// Null parts count as zero; for example, a 3-element Transition1, a 5-element
                /// Common and a null Transition2 give 8.
                /// </summary>
                public int WaypointCount
                {
                    get
                    {
                        return (Transition1 != null ? Transition1.WaypointCount : 0) +
                        (Common != null ? Common.WaypointCount : 0) +
                        (Transition2 != null ? Transition2.WaypointCount : 0);
                    }
                }
                /// <summary>
                /// Copies the combined sequence into a new list on each call.
                /// </summary>
                public List<ProcedureElement> _WaypointList { get { return new List<ProcedureElement>(Waypoints); } }
                /// <summary>
                /// Lazily yields Transition1, then Common, then Transition2, and skips null parts.
                /// It is enumerated again on each use.
                /// </summary>
                public IEnumerable<ProcedureElement> Waypoints
                {
                    get
                    {
                        if (Transition1 != null)
                        {
                            foreach (var item in Transition1.Waypoints)
                            {
                                yield return item;
                            }
                        }
                        if (Common != null)
                        {
                            foreach (var item in Common.Waypoints)
                            {
                                yield return item;
                            }
                        }
                        if (Transition2 != null)
                        {
                            foreach (var item in Transition2.Waypoints)
                            {
                                yield return item;
                            }
                        }
                    }
                }

                /// <summary>
                /// The first item of the combined sequence, or null when every part is null or
                /// empty.
                /// </summary>
                public ProcedureElement FirstWaypoint
                {
                    get
                    {
                        foreach (ProcedureElement item in Waypoints)
                        {
                            return item;
                        }
                        return null;
                    }
                }
                /// <summary>
                /// Walks the whole combined sequence to reach its final item, or returns null when
                /// the sequence is empty.
                /// </summary>
                public ProcedureElement LastWaypoint
                {
                    get
                    {
                        ProcedureElement last = null;
                        foreach (ProcedureElement item in Waypoints)
                        {
                            last = item;
                        }
                        return last;
                    }
                }
                /// <summary>
                /// Calls each part's CalculateLength in the same order as Waypoints, passing prevWP
                /// by ref. Each part's first CreateWaypoint therefore sees the last waypoint
                /// created by the part before it.
                /// </summary>
                public Distance CalculateLength(FlightPlan fp, ref Waypoint prevWP)
                {
                    Distance length = Distance.Zero;
                    if (Transition1 != null)
                    {
                        length += Transition1.CalculateLength(fp, ref prevWP);
                    }
                    if (Common != null)
                    {
                        length += Common.CalculateLength(fp, ref prevWP);
                    }
                    if (Transition2 != null)
                    {
                        length += Transition2.CalculateLength(fp, ref prevWP);
                    }
                    return length;
                }
                /// <summary>
                /// Returns the runway dictionary of the AirportProcedures that own this set's
                /// procedure.
                /// </summary>
                public Dictionary<string, ArincRunway> GetRunways()
                {
                    return Procedure.Procedures.Runways;
                }
            }
            /// <summary>
            /// Same lookup as the Set version, through this path's own procedure.
            /// </summary>
            public Dictionary<string, ArincRunway> GetRunways()
            {
                return Procedure.Procedures.Runways;
            }
        }
    }
}
