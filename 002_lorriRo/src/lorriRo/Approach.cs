/*
 * Models an approach procedure that keeps a separate missed-approach path alongside the base
 * procedure's paths. As elements are added, the first one flagged as a missed-approach waypoint,
 * and every element after it, goes into Missed rather than the common path. Serialization writes
 * the base data first and then Missed, and deserialization reads them back in the same order.
 * Loading into a flight plan may add the aircraft's position ahead of a lone airport waypoint. It
 * then unloads any approach already on the airport and builds a LoadedApproach that it records on
 * the airport info.
 */
using System;
using System.IO;
using System.Linq;
using lorriRo.Data;
using static lorriRo.NavDB;

namespace lorriRo {
  public partial class ArincDB {
    public partial class Approach : Procedure<Approach.ApproachElement> {
      /// <summary>
      /// Created empty in the constructor, filled by AddCommonElement, and replaced on deserialize.
      /// </summary>
      public ApproachPath Missed;

      public override Charts.Type PlateType { get { return Charts.Type.Approach; } }
      public override string PathType { get { return "APPR"; } }
      /// <summary>
      /// Builds a new wrapper on every access, so callers do not share a cached list.
      /// </summary>
      public TransitionList<ApproachElement> MissedList { get { return new TransitionList<ApproachElement> { Path = Missed }; } }

      public Approach(AirportProcedures procs)
        : base(procs, ApproachPath.Create) {
        Missed = new ApproachPath(MissedID, this);
      }

      protected override void OnSerialize(BinaryWriter writer) {
        base.OnSerialize(writer);

        _SerializeProcedurePath(writer, Missed);
      }

      protected override void OnDeserialize(BinaryReader reader) {
        base.OnDeserialize(reader);

        // Must read in the same order OnSerialize writes; the 'as' cast yields null if the
        // returned path is not an ApproachPath.
        Missed = _DeserializeProcedurePath(MissedID, this, reader, ApproachElement.Create, null) as ApproachPath;
      }

      protected override ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<ApproachElement>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt) {
        if (!unloadIt) {
          var prevCount = fp.Route.Count;
          // When the route holds only the airport, the aircraft's current location is inserted at
          // index 0, so the approach has a waypoint to start from.
          if (prevCount == 1) {
            var apptStartWP = new Waypoint(fp.Route, AppState.AircraftStatus.Location);
            fp.Route.Insert(0, apptStartWP);
          }

          //? Unload the selected approach if there is one
          if (aptInfo.LoadedApproach != null)
            aptInfo.LoadedApproach.UnloadFromFlightPlan("New arrival selected", false);

          var proc = new LoadedApproach(airportWP, path, fp);
          aptInfo.LoadedApproach = proc;
          proc.LoadToFlightPlan();

          return proc;
        } else {

          // Unloading only clears the airport's reference; no route waypoints are removed here.
          aptInfo.LoadedApproach = null;

          return null;
        }
      }

      /// <summary>
      /// Airport waypoints are not included in the approach procedures, so we need to calculate the first insert index from the waypoint list.
      /// </summary>
      public override int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP) {
        if (aptWP == null)
          return -1;

        // Warns and returns -1 when the airport sits at Index 1 while the route holds more than
        // one waypoint.
        if (aptWP.Index == 1 && fp.Route.Count > 1) {
          Log.Warn("LoadedApproach: Airport is only waypoint in route and it was not first!?!?", aptWP);
          return -1;
        }

        // Inserts just before the airport, e.g. an airport at Index 5 gives 4.
        return aptWP.Index - 1;
      }

      private static Procedure<ApproachElement> CreateEmptyApproach() { return new Approach(null); }

      protected override void AddCommonElement(ApproachElement e) {
        // Once Missed has any waypoint, the count check sends every later element there as well,
        // even if it is not flagged.
        if (Missed.Waypoints.Count > 0 || e.IsFirstMissedWaypoint) {
          Missed.Waypoints.Add(e);
          return;
        }

        base.AddCommonElement(e);
      }

      public override IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition) {
        // Tracing the example above: an airport at Index 5 gives 4 and then a start of 3; a -1
        // from the guard becomes -2.
        int startIndex = GetFirstInsertIndex(fp, aptWP) - 1; // -1 Since we are forcining arpt for the shortest
        return _FindShortestPath(fp, startIndex, preferredTransition);
      }

      public class ApproachPath : ProcedurePath<ApproachElement> {
        public Approach Approach;

        public override bool StartsWithIAF {
          get {
            var first = FirstWaypoint;
            if (first != null && first.IsIAF)
              return true;
            return false;
          }
        }

        public override Charts.Type PlateType { get { return Charts.Type.Approach; } }

        public static ProcedurePath<ApproachElement> Create(String5 id, Procedure<ApproachElement> approach, System.Collections.Generic.List<ApproachElement> elements) {
          return new ApproachPath(id, approach as Approach, elements);
        }

        public ApproachPath(String5 id, Approach approach)
          : this(id, approach, null) {
        }

        public ApproachPath(String5 id, Approach approach, System.Collections.Generic.List<ApproachElement> path)
          : base(id, approach, path) {
          Approach = approach;
        }
      }

      public partial class ApproachElement : ProcedureElement {
        public override Charts.Type PlateType { get { return Charts.Type.Approach; } }

        public static ApproachElement Create() {
          return new ApproachElement();
        }

        public override bool IsPartOfCommonPath {
          get {
            // Route types I, L and P, an empty transition ID (encoded value 0) and the "ALL"
            // transition all count as common path.
            if (RouteType == 'I' || RouteType == 'L')
              return true;

            if (TransitionIdentifier.EncodedValue == 0)
              return true;

            if (TransitionIdentifier.Value == "ALL")
              return true;

            if (RouteType == 'P')
              return true;

            return false;
          }
        }

        public override bool PrecedesCommonPath { get { return true; } }

        /// <summary>
        /// Only the third character of the description code is checked.
        /// </summary>
        public override bool IsFirstMissedWaypoint { get { return WaypointDescriptionCode[2] == 'M'; } }

        public override string WaypointDescription { get { return WaypointDescription0 + " " + WaypointDescription1 + " " + WaypointDescription2 + " " + WaypointDescription3; } }

        public override bool IsFAF {
          get {
            // Needs both 'E' in the first character and 'F' in the fourth.
            if (WaypointDescriptionCode[3] == 'F' && WaypointDescriptionCode[0] == 'E')
              return true;
            else
              return false;
          }
        }

        public override bool IsIAF {
          get {
            // True only for A, C or D in the fourth character combined with E, N or V in the
            // first, e.g. "E  A".
            switch (WaypointDescriptionCode[3]) {
              case 'A':
              case 'C':
              case 'D':
                switch (WaypointDescriptionCode[0]) {
                  case 'E':
                  case 'N':
                  case 'V':
                    return true;
                }
                break;
            }

            return false;
          }
        }
      }
    }
  }
}
