/*
 * Searches navaids, fixes, airways, flight-plan waypoints and station or airport locations, either
 * near a coordinate or by text. Overloads that take a PixelCount turn the screen radius into a
 * Distance at the search point and hand off to the Distance overloads. Location searches go
 * through the data file's FindByLocation. Text searches use FindTextMatches, may prune the results
 * to a rectangle, then hydrate them into SearchResult objects. Airway text search first narrows
 * the candidate headers by closeness to the previous coordinate, then scores and sorts them.
 * FixByName shares a small static cache across calls, and most searches are bracketed by a pair of
 * "LocationSearch" debug timer events.
 */
using System;
using System.Collections.Generic;
using static lorriRo.ArincDB;
using lorriRo.Data;
using static lorriRo.Weather;

namespace lorriRo
{
   public partial class NavDB
   {
      public static partial class Find
      {
		public static List<NavaidInfo.SearchResult> NavaidsByLocation(Coordinate coord, PixelCount pixelRadius, int maxResults, bool vorsOnly)
        {
            // The pixel radius is converted to a Distance at coord itself, and that Distance is
            // passed to the overload below.
            return NavaidsByLocation(coord, ConvertPixelsToDist(coord, pixelRadius), maxResults, vorsOnly);
        }

        public static List<NavaidInfo.SearchResult> NavaidsByLocation(Coordinate searchPoint, Distance dist, int maxResults, bool vorsOnly)
        {
            StartDebugTimer();
            // With no navaid data loaded, the result is an empty list.
            if (NavaidInfo.DataFile == null)
                return new List<NavaidInfo.SearchResult>();

            // The filter handed to FindByLocation passes every header when vorsOnly is false; when
            // it is true, only headers whose IsVor is set pass.
            bool chkTypeFunc(NavaidInfo.Header h)
            {
                if (vorsOnly && !h.IsVor)
                    return false;
                return true;
            }

            var results = NavaidInfo.DataFile.FindByLocation<NavaidInfo.SearchResult>(searchPoint,
                dist, chkTypeFunc, maxResults, NavaidInfo.SearchResult.Create);

            EndDebugTimer();
            return results;
        }

        public static List<NavaidInfo.SearchResult> NavaidsByText(string searchText, bool fullText, 
            GeoRectangle? searchArea = null)
        {
            StartDebugTimer();
            if (NavaidInfo.DataFile == null)
                return new List<NavaidInfo.SearchResult>(0);
            // The second argument is the negation of fullText, so a search with fullText false is
            // run in the non-full mode.
            var matches = NavaidInfo.DataFile.FindTextMatches(searchText, !fullText);
            if (searchArea.HasValue)
            {
                GeoRectangle searchBounds = searchArea.Value;
                // The loop walks backwards so that RemoveAt never shifts an index that has not yet
                // been visited.
                for (int iMatch = matches.Count - 1; iMatch >= 0; iMatch--)
                {
                    NavaidInfo.Header match = matches[iMatch];
                    // A match outside the rectangle is still kept if its FacilityId equals
                    // searchText exactly (ordinal, case-sensitive string equality), so an exact
                    // identifier survives the area filter.
                    if (!searchBounds.ContainsCoord(match.Location) && match.FacilityId != searchText)
                        matches.RemoveAt(iMatch);
                }
            }

            // The remaining headers are turned into SearchResult objects through
            // SearchResult.Create, with 70 passed as the second argument.
            var results = NavaidInfo.DataFile.HydrateList<NavaidInfo.SearchResult>(matches, 70, NavaidInfo.SearchResult.Create);
            EndDebugTimer();
            return results;
        }

        /// <summary>
        /// Returns Coordinate.Null when the code is not a key in Airport.ICAO_Codes.
        /// </summary>
        private static Coordinate GetCoordinateByIcao(string icaoCode)
        {
            Airport.Header airportHeader;
            if (Airport.ICAO_Codes.TryGetValue(icaoCode, out airportHeader))
                return airportHeader.Location;

            return Coordinate.Null;
        }

        public static FixInfo FixByName(string nameID)
        {
            FixInfo retVal;
            // On a cache miss the fix is read from the data file and stored under nameID, so
            // repeated lookups of the same name skip the data file.
            if (!fixCache.TryGetValue(nameID, out retVal))
            {
                retVal = FixInfo.DataFile.GetItem(nameID);
                // The whole cache is emptied at once, not one entry at a time: at 120 entries a
                // miss adds a 121st, and the next miss clears it and restarts at 1.
                if (fixCache.Count > 120)
                    fixCache.Clear();
                fixCache.Add(nameID, retVal);
            }
            return retVal;
        }

        public static List<FixInfo.SearchResult> FixesByLocation(Coordinate coord, PixelCount pixelRadius, int maxResults)
        {
            return FixesByLocation(coord, ConvertPixelsToDist(coord, pixelRadius), maxResults);
        }

        public static List<FixInfo.SearchResult> FixesByLocation(Coordinate searchPoint, Distance distance, int maxResults)
        {
            StartDebugTimer();
            if (FixInfo.DataFile == null)
                return new List<FixInfo.SearchResult>();
            // The filter argument is null here, so unlike the navaid search no type filter is
            // supplied.
            var results = FixInfo.DataFile.FindByLocation<FixInfo.SearchResult>(searchPoint, distance,
                null, maxResults, FixInfo.SearchResult.Create);
            EndDebugTimer();

            return results;
        }

        /// <summary>
        /// Appends the matches from the list-returning overload into the caller's ResultsList, and
        /// adds nothing when that overload returns null.
        /// </summary>
        public static void AirwaysByText(string searchText, Coordinate prevLoc,
            Coordinate nextLoc, GeoSearchable.ResultsList results)
        {
            var matches = AirwaysByText(searchText, prevLoc,
            nextLoc);
            if (matches != null)
                foreach (var pair in matches)
                    results.Add(pair);
        }

        /// <summary>
        /// Returns airway headers with a path point, or a path segment, within maxMinutesDist
        /// minutes of loc. All comparisons use coarse coordinates and squared minute distances. A
        /// non-null prefixes string gives one or two accepted first letters for the airway ID, and
        /// a null one accepts every ID.
        /// </summary>
        public static List<ArincDB.AirwayDef.Header> AirwayHeadersByLocation(Coordinate loc, int maxMinutesDist, string prefixes)
        {
            Coordinate.CoarseCoordinate testC = new Coordinate.CoarseCoordinate(loc);
            // Squared distances are compared against the squared radius, so no square root is
            // needed; for example, a 40-minute radius gives a limit of 1600.
            int maxMinutesSquare = maxMinutesDist * maxMinutesDist;

            bool allGoodPrefix = false;
            char pfx = '\0';
            char pfx2 = '\0';
            bool twoPrefix = false;
            if (prefixes != null)
            {
                allGoodPrefix = true;
                pfx = prefixes[0];
                twoPrefix = prefixes.Length > 1;
                if(twoPrefix)
                    pfx2 = prefixes[1];
            }
            var retVal = new List<ArincDB.AirwayDef.Header>();
            Coordinate.CoarseCoordinate locCrse = new Coordinate.CoarseCoordinate(loc);
            foreach (ArincDB.AirwayDef.Header h in ArincDB.Airway.DataFile.Headers)
            {
                // A header is skipped when its first ID character matches neither pfx nor, if a
                // second prefix exists, pfx2.
                if (allGoodPrefix)
                {
                    char first = h.ID[0];
                    if (first != pfx)
                    {
                        if (!twoPrefix || first != pfx2)
                            continue;
                    }
                }
                // The coarse bounds test rejects airways whose box does not contain the location
                // before any of their path points are walked.
                if (h.CoarseBounds.ContainsCoord(locCrse))
                {
                    Coordinate.CoarseCoordinate prev = new Coordinate.CoarseCoordinate();
                    foreach (Coordinate.CoarseCoordinate next in h.PathLocations())
                    {
                        // The first path point within the radius is enough to include the header,
                        // and the walk then stops.
                        if (next.FindMinutesSquaredTo(testC) < maxMinutesSquare)
                        {
                            retVal.Add(h);
                            break;
                        }

                        // A product below zero means the two values have opposite signs and
                        // neither is zero; these flags decide whether the segment from prev to
                        // next gets the closer checks below.
                        bool crossesLat = prev.LtMinutes * next.LtMinutes < 0;
                        bool crossesLng = prev.LgMinutes * next.LgMinutes < 0;
                        if (crossesLat || crossesLng)
                        {
                            // When both flags are set, the code goes straight to the exact
                            // point-to-line test.
                            bool checkLine = crossesLat && crossesLng;
                            bool isNear = false;
                            // With only the latitude flag set, both longitude offsets inside the
                            // radius mark the segment as near; exactly one inside falls through to
                            // the line test; neither inside leaves it not near.
                            if (!checkLine && crossesLat)
                            {
                                int prevLngDist = Math.Abs(testC.LgMinutes - prev.LgMinutes);
                                int nextLngDist = Math.Abs(testC.LgMinutes - next.LgMinutes);
                                if (prevLngDist < maxMinutesDist && nextLngDist < maxMinutesDist)
                                    isNear = true;
                                else if (prevLngDist < maxMinutesDist || nextLngDist < maxMinutesDist)
                                    checkLine = true;
                            }
                            // The same three-way choice is made on latitude offsets when only the
                            // longitude flag is set, and it is skipped if a line test was already
                            // chosen.
                            if (!checkLine && crossesLng)
                            {
                                int prevLatDist = Math.Abs(testC.LtMinutes - prev.LtMinutes);
                                int nextLatDist = Math.Abs(testC.LtMinutes - next.LtMinutes);
                                if (prevLatDist < maxMinutesDist && nextLatDist < maxMinutesDist)
                                    isNear = true;
                                else if (prevLatDist < maxMinutesDist || nextLatDist < maxMinutesDist)
                                    checkLine = true;
                            }
                            // The line test finds the point on the segment closest to loc and
                            // measures that point against the squared radius in coarse minutes.
                            if (checkLine && !isNear)
                            {
                                MathUtil.DistanceFromLineCalculator lineCalc = new MathUtil.DistanceFromLineCalculator(
                                    prev.GetCoord(), next.GetCoord(), Coordinate1.FromMinutes(maxMinutesDist), true);
                                Coordinate closest = lineCalc.FindClosestPoint(loc);
                                if (testC.FindMinutesSquaredTo(new Coordinate.CoarseCoordinate(closest)) < maxMinutesSquare)
                                    isNear = true;
                            }
                            if (isNear)
                            {
                                retVal.Add(h);
                                break;
                            }
                        }

                        // prev moves forward so that each iteration tests the segment that ends at
                        // the current point.
                        prev = next;
                    }
                }
            }

            return retVal;
        }

        public static List<ArincDB.AirwayDef.SearchResult> AirwaysByText(string searchText, Coordinate prevLoc, 
            Coordinate nextLoc)
        {
            // Uses a 40-minute radius and favours airways that cross the direct path.
            return AirwaysByText(searchText, prevLoc, nextLoc, 40, true);
        }

        /// <summary>
        /// Find airways by text (i.e. "v19", "a5", etc).
        /// </summary>
        /// <param name="amplifyDirectPath">Whether to increase the importance of airways which cross the direct path from one point to another</param>
        public static List<ArincDB.AirwayDef.SearchResult> AirwaysByText(string searchText, Coordinate prevCoord,
            Coordinate nextCoord, int minutesRadius, bool amplifyDirectPath)
        {
            var retVal = new List<ArincDB.AirwayDef.SearchResult>();
            // If the previous coordinate is invalid, every airway header is scanned with no
            // proximity filter and no nearest-point scoring.
            Coordinate.CoarseCoordinate testCoordLast = new Coordinate.CoarseCoordinate(prevCoord);
            Coordinate.CoarseCoordinate testCoordNext = new Coordinate.CoarseCoordinate(nextCoord);
            bool lastIsValid = testCoordLast.IsValid;

            List<ArincDB.AirwayDef.Header> headers;
            if (lastIsValid)
            {
                // The default prefix is "V". In HighIFR mode it becomes string table entry 6972,
                // unless the active route already has a waypoint owned by an airway whose ID
                // starts with J or Q, in which case the first such letter is used.
                string prefix = "V";
                if (AviationMap.Instance.MapModeType == AviationMap.ModeType.HighIFR)
                {
                    prefix = StringTable.Lookup(6972);
                    foreach (var waypt in AppState.ActiveFlightPlan.Route)
                    {
                        if (waypt.AirwayOwner != null)
                        {
                            char firstC = waypt.AirwayOwner.ID[0];
                            if (firstC == 'J' || firstC == 'Q')
                            {
                                prefix = firstC.ToString();
                                break;
                            }
                        }
                    }
                }

                // Search text longer than one character drops prefix filtering, so "V19" searches
                // every nearby airway while a single "V" keeps the prefix.
                if (searchText != null && searchText.Length > 1)
                    prefix = null;
                    
                headers = AirwayHeadersByLocation(prevCoord, minutesRadius, prefix);
            }
            else
                headers = ArincDB.Airway.DataFile.Headers;

            // The text is converted to bytes once, before the loop; with null text every header
            // passes the text check.
            byte[] searchTextBytes = searchText == null ? null : StaticString.ConvertStringToByteArray(searchText);
            // This value is declared outside the loop, so a header that does not recompute it
            // carries the previous header's value into its result.
            DistanceBearing directPathDistBearing = new DistanceBearing(Distance.Zero, Angle.Zero);
            foreach (ArincDB.AirwayDef.Header h in headers)
            {
                if (searchText != null)
                {
                    bool partialMatch;
                    // Only the return value decides whether a header is kept; the partialMatch
                    // output is not used.
                    if (!h.ID.PartiallyMatches(searchTextBytes, out partialMatch))
                        continue;
                }
                bool resultIsValid = true;
                int timesToCoverDist = -1;
                int bestIndex = -1;
                if (lastIsValid)
                {
                    if (testCoordNext.IsValid)
                    {
                        int index1, index2;
                        // When both coordinates are valid, equal entry and exit indices drop the
                        // header, and the exit index is kept as RequiredIndex.
                        h.FindDefaultPath(testCoordLast, testCoordNext, out index1, out index2);
                        if (index1 == index2)
                            resultIsValid = false;
                        timesToCoverDist = index2;
                    }
                    if (resultIsValid)
                    {
                        // A linear scan finds the path point nearest the previous coordinate;
                        // because the comparison is strict, ties keep the earliest point, and that
                        // point's position becomes EntryIndex.
                        int minMinutesSquared = int.MaxValue;
                        Coordinate.CoarseCoordinate closestPt = new Coordinate.CoarseCoordinate();
                        int i = 0;
                        foreach (Coordinate.CoarseCoordinate coord in h.PathLocations())
                        {
                            int minutesSquared = coord.FindMinutesSquaredTo(testCoordLast);
                            if (minutesSquared < minMinutesSquared)
                            {
                                minMinutesSquared = minutesSquared;
                                closestPt = coord;
                                bestIndex = i;
                            }
                            i++;
                        }
                        // A distance and bearing are computed only if the path yielded at least
                        // one point.
                        if (minMinutesSquared < int.MaxValue)
                            directPathDistBearing = new DistanceBearing(prevCoord, closestPt.GetCoord());
                    }
                }
                if (resultIsValid)
                {
                    int index1, index2;
                    // FindDefaultPath is called again here because the earlier call runs only when
                    // both coordinates are valid; its indices feed the relevance estimate.
                    h.FindDefaultPath(testCoordLast, testCoordNext, out index1, out index2);
                    int relevance;
                    h.FindApproxNauticalMilesOfPath(testCoordLast, testCoordNext, index1,
                        index2, out relevance, amplifyDirectPath);
                    ArincDB.AirwayDef.SearchResult res = new ArincDB.AirwayDef.SearchResult(h, directPathDistBearing);
                    res.Relevance = relevance;
                    res.EntryIndex = bestIndex;
                    res.RequiredIndex = timesToCoverDist;
                    retVal.Add(res);
                }
            }

            // Results are ordered by the SearchResult comparer before being returned.
            retVal.Sort(ArincDB.AirwayDef.SearchResult.Comparer.Instance);

            return retVal;
        }

        public static List<FixInfo.SearchResult> FixesByText(string searchText, bool fullText, 
            GeoRectangle? searchArea)
        {
            StartDebugTimer();
            var matches = FixInfo.DataFile.FindTextMatches(searchText, !fullText);
            if (searchArea.HasValue)
            {
                GeoRectangle searchBounds = searchArea.Value;
                for (int iMatch = matches.Count - 1; iMatch >= 0; iMatch--)
                {
                    FixInfo.Header match = matches[iMatch];
                    // Unlike the navaid search, an exact identifier match outside the rectangle is
                    // still removed.
                    if (!searchBounds.ContainsCoord(match.Location))
                        matches.RemoveAt(iMatch);
                }
            }

            List<FixInfo.SearchResult> results = FixInfo.DataFile.HydrateList<FixInfo.SearchResult>(matches,
                70, FixInfo.SearchResult.Create);
            // The match kind a result must reach: a full match when fullText is set, otherwise a
            // starts-with match.
            MatchType matchType = fullText ? MatchType.FullMatch : MatchType.StartsWith;
            const int maxSomewhatMatches = 3;
            // Only text longer than 3 characters is re-scored. For example, "ABCD" with fullText
            // false keeps only fixes whose IsTextMatch ranks at least StartsWith, using the enum's
            // numeric order.
            if (searchText.Length > maxSomewhatMatches)
            {
                for (int iMatch = results.Count - 1; iMatch >= 0; iMatch--)
                {
                    if (results[iMatch].Fix.IsTextMatch(searchText, !fullText, MatchType.Partial) < matchType)
                        results.RemoveAt(iMatch);
                }
            }
            EndDebugTimer();

            return results;
        }

        /// <summary>
        /// Get waypoints at a location.
        /// </summary>
        public static List<Waypoint> WaypointsByLocation(Coordinate searchLoc, PixelCount pixelRadius)
        {
            // Searches the active flight plan's route for waypoints within the converted radius.
            return AppState.ActiveFlightPlan.Route.FindWaypoints(searchLoc, ConvertPixelsToDist(searchLoc, pixelRadius));
        }

        /// <summary>
        /// For a four-letter code the lookups run in this order: weather four-letter stations, the
        /// ICAO table, AirportByCode, then three-letter stations. For any other length the order is
        /// three-letter stations, AirportByCode, then the ICAO table. The result of the final
        /// lookup is returned as it comes back.
        /// </summary>
        public static Coordinate WeatherStationOrAirportLocationByICAO_Code(string icaoCode)
        {
            Coordinate retVal = Coordinate.Null;
            bool isFourLetter = icaoCode.Length == 4;
            if (isFourLetter)
            {
                retVal = Weather.ReportingStationsKludge.GetLocationByFourLetterCode(icaoCode);
                if (retVal.IsNull)
                    retVal = GetCoordinateByIcao(icaoCode);
            }
            if (!retVal.IsNull)
                return retVal;

            if (!isFourLetter)
                retVal = Weather.ReportingStationsKludge.GetLocationByThreeLetterCode(icaoCode);
            if (!retVal.IsNull)
                return retVal;

            Airport.Header h = AirportByCode(icaoCode);
            if (h.IsValid)
                return h.Location;

            if (isFourLetter)
                return Weather.ReportingStationsKludge.GetLocationByThreeLetterCode(icaoCode);
            else
                return GetCoordinateByIcao(icaoCode);
        }

        public static partial class Filter
        {
            /// <summary>
            /// Tests one bit of the stored filter flags; for example, index 3 with flags 0b1000
            /// returns true.
            /// </summary>
            public static bool GetFlag(int index)
            {
                return ((AppState.StateStore.AirportSearchFilterFlags >> index) & 1) != 0;
            }
        }

        #region Debug Timer

        /// <summary>
        /// Start and End use the same event name, so each search that starts the timer is meant to
        /// end it under that name.
        /// </summary>
        static void StartDebugTimer()
        {
            DebugTimer.StartEvent("LocationSearch");
        }

        static void EndDebugTimer()
        {
            DebugTimer.EndEvent("LocationSearch");
        }

        #endregion
    }
   }
}
