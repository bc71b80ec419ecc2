/*
 * Keeps a loaded approach, arrival or departure in step with its flight plan after the route is
 * edited. OnFlightPlanModified finds the span of route indices that still hold the procedure's
 * waypoints. It clamps that span against the airport waypoint, and for an arrival against a loaded
 * approach. It then rebuilds the waypoint list from the route and marks itself as owner of each
 * waypoint it keeps. The three subclasses fix the plate type and path-type text, and on unassign
 * they clear the airport's reference to themselves.
 */
using lorriRo.Data;
using System;
using System.Linq;

namespace lorriRo
{

    public partial class ArincDB
    {
        public abstract partial class LoadedProcedure<T> : ILoadedRoutePath, ILoadedProcedure
            where T : ProcedureElement
        {
            /// <summary>
            /// Rebuilds Waypoints from the current route after an edit, so waypoints inserted
            /// inside the procedure's span are picked up and removed ones leave the list. Nothing
            /// happens while a procedure load or a route load is underway.
            /// </summary>
            public void OnFlightPlanModified()
            {
                if (s_LoadingProcedureInProgress != null)
                    return;

                if (this.FlightPlan.Route.IsLoadingInProgress)
                    return;

                try
                {
                    if (Waypoints.Count == 0)
                        return;

                    // firstIndex starts past the end and lastIndex below zero, so the first
                    // waypoint found sets both; list waypoints no longer in the route are skipped.
                    // Example: list waypoints at route indices 5, 7 and 6 give the span 5..7.
                    int firstIndex = this.FlightPlan.Route.Count, lastIndex = -1;
                    foreach (var wp in Waypoints)   // 强健性检查
                    {
                        int index = this.FlightPlan.Route.IndexOf(wp);
                        if (index < 0)
                            continue;
                        if (index < firstIndex)
                            firstIndex = index;
                        if (index > lastIndex)
                            lastIndex = index;
                    }

                    // None of the old waypoints remain in the route, so the list is left
                    // unchanged.
                    if (lastIndex < 0)
                        return;

                    var plateType = Path.Procedure.PlateType;

                    // An approach must end at least two slots before the airport waypoint; with
                    // Airport.Index 8, a last index of 7 becomes 6.
                    if (plateType == Charts.Type.Approach)
                    {
                        if (lastIndex > Airport.Index - 2)
                            lastIndex = Airport.Index - 2;
                    }
                    else if (plateType == Charts.Type.STAR)
                    {
                        var airportInfo = this.Airport.AirportTypeInfo;
                        if (airportInfo.LoadedApproach != null &&
                            airportInfo.LoadedApproach.IsLoadedToFlightPlan &&
                            airportInfo.LoadedApproach.Waypoints.Count > 0)
                        {
                            // The index step is inside the body so approach waypoints missing from
                            // the route are skipped; the first one found in the route ends the
                            // loop, and the arrival is cut to end just before it. Example:
                            // approach starts at route index 9 and lastIndex is 10, giving 8.
                            for (int i = 0; i < airportInfo.LoadedApproach.Waypoints.Count;)
                            {
                                var wp = airportInfo.LoadedApproach.Waypoints[i++];
                                int index = this.FlightPlan.Route.IndexOf(wp);
                                if (index < 0)
                                    continue;
                                if (lastIndex >= index)
                                    lastIndex = index - 1;
                                break;
                            }
                        }
                        else if (lastIndex > Airport.Index - 2)
                            lastIndex = Airport.Index - 2;
                    }
                    else if (plateType == Charts.Type.Departure)
                    {
                        // A departure may not start before the airport waypoint.
                        if (firstIndex < Airport.Index)
                            firstIndex = Airport.Index;
                    }
                    else
                        return;

                    if (firstIndex < 0)
                    {
                        Log.Error("", new object[] { firstIndex, this });
                        return;
                    }

                    // The list is cleared and refilled from the route span; takeoff end points,
                    // waypoints tied to an airport, and waypoints owned by a procedure with a
                    // different ID are left out.
                    Waypoints.Clear();

                    for (int j = firstIndex; j <= lastIndex; ++j)
                    {
                        var w = this.FlightPlan.Route[j];
                        if (!w.IsTakeOffEndPoint)
                        {
                            if (!w.HasAssociatedAirport)
                            {
                                if (w.ProcedureOwner == null || w.ProcedureOwner.Procedure.ID == this.Procedure.ID)
                                {
                                    // Marking ownership makes the owner check above exclude this
                                    // waypoint when a procedure with another ID rebuilds its list.
                                    w.SetProcedureOwner(this);
                                    this.Waypoints.Add(w);
                                }
                            }
                        }
                    }
                    SyncSaveString();
                }
                catch (Exception ex)
                {
                    // A failure is logged and swallowed, leaving the list as far as the rebuild
                    // got, which may be cleared.
                    Log.Error("", new object[] { ex });
                }
            }
        }

        public class LoadedApproach : LoadedProcedure<Approach.ApproachElement>
        {
            public override Charts.Type PlateType => Charts.Type.Approach;
            public override string PathType => "APPROACH";

            public LoadedApproach(Waypoint airport, ProcedurePath<Approach.ApproachElement>.Set path, FlightPlan fp) : base(airport, path, fp) { }

            /// <summary>
            /// The for loop with an unconditional break acts as a single null check; the airport's
            /// loaded approach is cleared only if it still refers to this instance, so a newer
            /// approach stays assigned.
            /// </summary>
            protected override void OnUnassign()
            {
                for (var apt = (this.Airport.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo);
                    apt != null;)
                {
                    if (apt.LoadedApproach == this)
                        apt.LoadedApproach = null;

                    break;
                }
            }
        }

        public class LoadedDeparture : LoadedProcedure<Departure.DepartureElement>
        {
            public override Charts.Type PlateType => Charts.Type.Departure;
            public override string PathType => "PROCEDURAL";

            public LoadedDeparture(Waypoint airport, ProcedurePath<Departure.DepartureElement>.Set path, FlightPlan fp) : base(airport, path, fp) { }

            /// <summary>
            /// Same pattern as the approach: the airport's departure reference is cleared only if
            /// it is still this instance.
            /// </summary>
            protected override void OnUnassign()
            {
                for (var apt = (this.Airport.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo);
                    apt != null;)
                {
                    if (apt.LoadedDeparture == this)
                        apt.LoadedDeparture = null;

                    break;
                }
            }
        }

        public class LoadedArrival : LoadedProcedure<Arrival.ArrivalElement>
        {
            public override Charts.Type PlateType => Charts.Type.STAR;
            public override string PathType => "ARRIVAL";

            public LoadedArrival(Waypoint airport, ProcedurePath<Arrival.ArrivalElement>.Set path, FlightPlan fp) : base(airport, path, fp) { }
            /// <summary>
            /// Same pattern: the airport's arrival reference is cleared only if it is still this
            /// instance.
            /// </summary>
            protected override void OnUnassign()
            {
                for (var apt = (this.Airport.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo);
                    apt != null;)
                {
                    if (apt.LoadedArrival == this)
                        apt.LoadedArrival = null;

                    break;
                }
            }
        }
    }
}
