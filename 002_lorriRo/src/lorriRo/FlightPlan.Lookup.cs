/*
 * Answers questions about the flight plan's route: whether a chart's procedure is loaded, where
 * airports and legs sit, and which pinned plate on screen to use. Leg lookups pair GetTakeOffPoint
 * with GetLandingAirport, and procedure placement walks successive airport matches through
 * FindAirportWaypoint's ref start index. State shared across methods is the loadedProcedures
 * dictionary keyed by plate, the route list and PinnedPlates. FindOnscreenPinnedPlate also reads
 * the map singleton and calls IsProcedureLoaded on the active flight plan rather than on this
 * instance.
 */
using static lorriRo.Charts;
using static lorriRo.NavDB;
using System.Collections.Generic;


namespace lorriRo
{
    public partial class FlightPlan
    {
        /// <summary>
        /// Check If a particular plate file has been loaded into the current flight plan route.
        /// 
        /// Procedures for a flight plan are stored as 2 parts;
        /// 1. Data information about the procedure itself (like Runway Transitions) which is associated with a Waypoint object in the route directly.
        /// 2. Actual Runway Paths for the procedure which are stored indirectly through the FlightPlan object.
        /// This function will take into account whether a procedure has been deleted before querying the previously store procedure data.
        /// </summary>
        public bool IsProcedureLoaded(FileSet plate, bool checkForWaypoints)
        {
            bool loadedProcInfoExists = loadedProcedures.TryGetValue(plate, out LoadedProcInfo loadedProcInfo);
            // When checkForWaypoints is false, the presence of a dictionary entry alone decides
            // the answer.
            if (loadedProcInfoExists && checkForWaypoints)
            {
                // An empty stored procedure returns true straight away, without scanning the route
                // for owning waypoints.
                if (loadedProcInfo.Procedure is not null && loadedProcInfo.Procedure.IsEmpty)
                {
                    return true;
                }

                // Otherwise the entry only counts if some waypoint is still owned by a procedure
                // with the same chart type and plate, so info left behind by a deleted procedure
                // yields false.
                foreach (Waypoint rw in Route)
                {
                    ArincDB.ILoadedProcedure procedure = rw.ProcedureOwner;
                    if (procedure is not null && procedure.PlateType == plate.ChartType && procedure.Plate == plate)
                    {
                        return true;
                    }
                }

                return false;
            }

            return loadedProcInfoExists;
        }

        /// <summary>
        /// Only the dictionary is cleared; waypoints keep their ProcedureOwner, but
        /// IsProcedureLoaded returns false for every plate afterwards because the lookup fails
        /// first.
        /// </summary>
        public void ClearLoadedProcedures()
        {
            loadedProcedures.Clear();
        }

        /// <summary>
        /// Check if the given airport Waypoint exists in the route.
        /// </summary>
        public bool ContainsAirport(StaticString airportCode)
        {
            foreach (Waypoint rw in routeList)
            {
                if (!rw.HasAssociatedAirport)
                {
                    continue;
                }

                if (rw.TypeInfo is Waypoint.WaypointTypeInfo.AirportWaypointInfo airportWaypointInfo)
                {
                    string aptCode = (string)airportWaypointInfo.Airport.AirportCode;
                    // Matches an exact code or a stored code exactly one character longer that
                    // ends with the given code, e.g. "ABC" matches "KABC" (length 3 == 4 - 1 and
                    // the suffix matches).
                    if (aptCode == (string)airportCode || (airportCode.Length == aptCode.Length - 1 && aptCode.EndsWith((string)airportCode)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when both ends of the leg were found; landingAirport stays null if the
        /// takeoff point is missing.
        /// </summary>
        public bool GetLegAirports(int leg, out Waypoint takeoffAirport, out Waypoint landingAirport)
        {
            landingAirport = null;
            takeoffAirport = GetTakeOffPoint(leg);
            if (takeoffAirport is not null)
            {
                landingAirport = GetLandingAirport(takeoffAirport);
            }

            return takeoffAirport is not null && landingAirport is not null;
        }

        public Waypoint GetTakeOffPoint(int leg)
        {
            // Legs are numbered from 1 by counting takeoff locations in route order, so leg 2
            // returns the second takeoff location; a leg of 0 or less never matches and gives
            // null.
            for (int i = 0, legIndex = 0; i < routeList.Count; ++i)
            {
                Waypoint rw = routeList[i];
                if (rw.IsTakeOffLocation)
                {
                    ++legIndex;
                    if (legIndex == leg)
                    {
                        return rw;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// An empty route is invalid and a single waypoint is valid; longer routes must pass
        /// HasOnlyOneLanding.
        /// </summary>
        public bool IsValidforFssFiling()
        {
            int count = routeList.Count;
            const int minCount = 1;
            if (count < minCount)
            {
                return false;
            }
            else if (routeList.Count == 1)
            {
                return true;
            }

            return HasOnlyOneLanding();
        }

        public bool HasPathsLoaded()
        {
            // True as soon as any waypoint has a path owner.
            foreach (Waypoint wpt in Route)
            {
                if (wpt.PathOwner is not null)
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasOnlyOneLanding()
        {
            int lastIndex = routeList.Count - 1;
            // Only interior waypoints are checked; for a two-waypoint route lastIndex is 1, the
            // loop never runs and the result is true.
            for (int i = 1; i < lastIndex; ++i)
            {
                Waypoint rw = routeList[i];
                // An interior waypoint that is both a landing and a takeoff location means the
                // route holds more than one landing.
                if (rw.IsAirportLanding && rw.IsTakeOffLocation)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The match can be the next leg's takeoff location as well as a landing, and null is
        /// returned when nothing qualifies after the takeoff waypoint.
        /// </summary>
        public Waypoint GetLandingAirport(Waypoint takeOffAirport)
        {
            if (takeOffAirport is null)
            {
                return null;
            }

            // Waypoint.Index is one past the waypoint's place in the list, so the scan starts
            // just after the takeoff waypoint and the next landing or takeoff location matches
            // first.
            for (int i = takeOffAirport.Index; i < routeList.Count; ++i)
            {
                Waypoint rw = routeList[i];
                if (rw.IsAirportLanding || rw.IsTakeOffLocation)
                {
                    return rw;
                }
            }

            return null;
        }

        public static Waypoint GuessDeparturePoint(WaypointList route, Speed? currentSpeed, Coordinate currentLocation)
        {
            Waypoint depPt = new(route);
            FlightPhase phase = FlightPhaseManager.Instance.CurrentPhase;

            // An airport is only looked up while the phase is Taxi or earlier and speed is unknown
            // or below 30 knots, taking at most one airport within 0.6 nautical miles.
            if (phase <= FlightPhase.Taxi && (!currentSpeed.HasValue || currentSpeed.Value.Knots < 30))
            {
                List<Airport.SearchResult> list = NavDB.Find.AirportsByLocation(currentLocation, Distance.FromNauticalMiles(0.6), 1, false, false);
                if (list is not null && list.Count > 0)
                {
                    Airport.Header apt = list[0].Airport;
                    depPt.AssociateToAirport(apt);
                }
            }

            // Without an airport association the point falls back to the current location, so the
            // returned waypoint always carries a position.
            if (depPt.Type == default || depPt.Location.IsNull)
            {
                depPt.Location = currentLocation;
            }

            return depPt;
        }

        /// <summary>
        /// For each target altitude it sums the distance of every leg starting at a waypoint with
        /// that altitude and keeps the altitude with the largest total; e.g. 5000 ft over legs of
        /// 10 and 20 nm beats 7000 ft over 25 nm.
        /// </summary>
        public Altitude GetModalAltitude()
        {
            Altitude foundAlt = Altitude.Null;
            Distance lastDist = Distance.Zero;
            foreach (Waypoint wpt in Route)
            {
                Altitude wptAlt = wpt.TargetAltitude;
                // The inner scan is skipped when the altitude equals the current best, since that
                // total is already known.
                if (wptAlt.IsValid && wptAlt._Feet != foundAlt._Feet)
                {
                    Distance currAltDist = Distance.Zero;
                    foreach (Waypoint rw in Route)
                    {
                        if (rw.NextWaypoint is not null && rw.GetTargetAltitude()._Feet == wptAlt._Feet)
                        {
                            currAltDist += rw.NextWaypoint.DistanceFromPreviousWaypoint;
                        }
                    }

                    // The strict comparison keeps the earlier altitude on ties, and a zero total
                    // never replaces Altitude.Null.
                    if (currAltDist > lastDist)
                    {
                        lastDist = currAltDist;
                        foundAlt = wptAlt;
                    }
                }
            }

            return foundAlt;
        }

        public int GetRealWaypointCount()
        {
            // Starts from the full count and subtracts each non-procedural pseudo waypoint.
            int totalCount = Route.Count;
            foreach (Waypoint wpt in Route)
            {
                if (wpt.IsNonProceduralPseudoWaypoint)
                {
                    --totalCount;
                }
            }

            return totalCount;
        }

        /// <summary>
        /// Searches for a plate that is pinned and is visible on the screen.
        /// </summary>
        public FileSet FindOnscreenPinnedPlate(Airport.Header airport)
        {
            Distance closestDist = Distance.MaxValue;
            FileSet result = null;
            bool procLoaded = false;

            foreach (FileSet plate in PinnedPlates)
            {
                // Plates without georeference data and diagrams are never candidates.
                if (!plate.HasGeorefInfo || plate.IsDiagram)
                {
                    continue;
                }

                // An invalid airport header means plates from any airport are considered.
                if (airport.IsValid)
                {
                    if (!((string)plate.Airport.AirportCode == (string)airport.AirportCode))
                    {
                        continue;
                    }
                }

                GeoRectangle visibleMbr = AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr;
                // A plate is visible if its airport lies in the extended map bounds or, failing
                // that, if its last rendered area overlaps them.
                bool intersects = visibleMbr.ContainsCoord(plate.Airport.Location);
                if (!intersects && plate.LastRenderedGeoArea.HasValue)
                {
                    intersects = visibleMbr.Intersects(plate.LastRenderedGeoArea.Value);
                }

                if (!intersects)
                {
                    continue;
                }

                bool procIsLoaded = AppState.ActiveFlightPlan.IsProcedureLoaded(plate, true);
                Coordinate apCoord;
                // Distance is measured from the georeference center when present, else from the
                // last rendered area's center, else from the airport location.
                if (plate.GeorefInfo is not null)
                {
                    apCoord = plate.GeorefInfo.CenterLocation;
                }
                else if (plate.LastRenderedGeoArea.HasValue || !plate.Airport.IsValid)
                {
                    apCoord = plate.LastRenderedGeoArea.Value.GetCenter();
                }
                else
                {
                    apCoord = plate.Airport.Location;
                }

                Coordinate mapCenter = AviationMap.Instance.CenterLocation;
                Distance dist = mapCenter.FindDistance(apCoord);
                // Plates whose procedure is not loaded are skipped, so the result is the loaded
                // plate nearest the map center, or null if none is visible.
                if (!procIsLoaded || dist >= closestDist)
                {
                    continue;
                }

                if (procIsLoaded && !procLoaded || procIsLoaded == procLoaded && dist < closestDist)
                {
                    closestDist = dist;
                    result = plate;
                    procLoaded = procIsLoaded;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the waypoint that has an already loaded procedure information attached to it.
        /// </summary>
        public Waypoint FindWaypointWithAlreadyLoadedProcedure(FileSet chart)
        {
            foreach (Waypoint rw in Route)
            {
                Waypoint.WaypointTypeInfo.AirportWaypointInfo airportWaypointInfo = rw.AirportTypeInfo;
                if (airportWaypointInfo is null)
                {
                    continue;
                }

                // Matches by chart type and plate NiceName rather than plate identity, returning
                // the first airport waypoint in route order.
                foreach (ArincDB.ILoadedProcedure loadedProcedure in airportWaypointInfo.LoadedProcedures)
                {
                    if (loadedProcedure.PlateType == chart.ChartType && loadedProcedure.Plate.NiceName == chart.NiceName)
                    {
                        return rw;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Determines if a particular procedure can be loaded into the current flight plan.
        /// </summary>
        public bool CanProcedureBeLoaded(FileSet chart, bool includeEmpty)
        {
            if (chart is null)
            {
                return false;
            }

            Waypoint waypoint = FindWaypointToLoadProcedure(chart);
            if (waypoint is null)
            {
                return false;
            }

            // An approach is refused when the only suitable waypoint is the route's first
            // waypoint.
            if (chart.IsApproach && ReferenceEquals(waypoint, waypoint.Route.FirstWaypoint))
            {
                return false;
            }

            ArincDB.IProcedure procedureForChart = ArincDB.Instance.GetProcedureForChart(chart);
            if (procedureForChart is null)
            {
                return false;
            }

            // A procedure with no content is accepted only when includeEmpty is set.
            return includeEmpty || !procedureForChart.IsEmpty;
        }

        /// <summary>
        /// Finds the best Waypoint in the route where a specified procedure may be loaded.
        /// </summary>
        public Waypoint FindWaypointToLoadProcedure(FileSet chart)
        {
            if (chart is null)
            {
                return null;
            }

            return FindWaypointToLoadProcedure(chart.ChartType, chart.AirportCode);
        }

        /// <summary>
        /// Search the route for a Waypoint where a specified procedure or plate may be loaded.
        /// </summary>
        public Waypoint FindWaypointToLoadProcedure(Charts.Type chartType, string airportCode)
        {
            int startIndex = 0;
            while (true)
            {
                // Each call advances startIndex past the returned waypoint, so the loop resumes
                // after the previous match; e.g. with matches at 0 and 5, a refusal at 0 leaves
                // startIndex 1 and the next search finds 5.
                Waypoint apt = FindAirportWaypoint(airportCode, ref startIndex);
                if (apt is null)
                {
                    return null;
                }

                if (apt.CanProcedureBeLoaded(chartType))
                {
                    return apt;
                }
            }
        }

        public Waypoint FindWaypointByName(string name)
        {
            for (int i = 0; i < Route.Count; ++i)
            {
                Waypoint rw = Route[i];
                // Returns the first waypoint whose short name equals the string exactly.
                if (rw.ObjectShortName == name)
                {
                    return rw;
                }
            }

            return null;
        }

        public Waypoint FindAirportWaypoint(string airportID)
        {
            int startIndex = 0;
            return FindAirportWaypoint(airportID, ref startIndex);
        }

        public Waypoint FindAirportWaypoint(string airportID, ref int startIndex)
        {
            for (int i = startIndex; i < Route.Count; ++i)
            {
                // startIndex moves on for every waypoint examined, including a match, so it ends
                // one past the returned waypoint or at Route.Count when nothing matches.
                ++startIndex;
                Waypoint rw = Route[i];
                if (rw.HasAssociatedAirport)
                {
                    Airport.Header associatedAirport = rw.GetAssociatedAirport(false);
                    // A waypoint matches on either the airport code or its ICAO code, and invalid
                    // airport headers are passed over.
                    if (associatedAirport.IsValid && (associatedAirport.AirportCode.StringValue == airportID || associatedAirport.MoreInfo.ICAO_Code == airportID))
                    {
                        return rw;
                    }
                }
            }

            return null;
        }
    }
}
