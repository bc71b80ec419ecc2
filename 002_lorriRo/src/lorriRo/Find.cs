/*
 * Looks up map objects (airports, navaids, fixes, custom waypoints, airways) either near a
 * coordinate or by typed code, and merges what it finds into sorted result lists.
 * ObjectsByLocation runs the per-type location searches, sorts the combined list and trims it to
 * the requested count. FindObjectListByCode resolves each space-separated part of a query through
 * ObjectByCode, carrying the previous match's location forward as the reference point. Pixel radii
 * become distances through ConvertPixelsToDist. Airport headers by code and navaids by id are kept
 * in static caches that are cleared wholesale when full.
 */
using System.Collections.Generic;
using static lorriRo.ArincDB;
using lorriRo.Data;
using System;

namespace lorriRo
{
    public partial class NavDB
    {
        public static partial class Find
        {
            #region Objects By Location

            /// <summary>
            ///     Returns a list of all map objects within the specified radius
            /// </summary>
            ///
            /// <param name="geoPoint">Geo-coordinate center of search radius</param>
            /// <param name="pixelRadius">Search radius, in pixels</param>
            /// <param name="maxResults">Max # of results to include</param>
            public static GeoSearchable.ResultsList ObjectsByLocation(
                Coordinate geoPoint, PixelCount pixelRadius, int maxResults, bool includeAirports, bool includeNavaids,
                bool includeCWP, bool includeOneFix)
            {
                // When ShouldIncludeFixes is set, fixes are searched even if includeOneFix is
                // false, and the fix search passes maxResults instead of 1.
                var forceFixSearch = ShouldIncludeFixes;
                var oneFix = forceFixSearch || includeOneFix;

                var resultList = new GeoSearchable.ResultsList();

                if (includeAirports)
                    foreach (var result in AirportsByLocation(geoPoint, pixelRadius, maxResults))
                        resultList.Add(result);

                if (includeNavaids)
                    foreach (var result in NavaidsByLocation(geoPoint, pixelRadius, maxResults, false))
                        resultList.Add(result);

                if (oneFix)
                {
                    // Fixes are shown if nothing has been found yet, the zoom level is 13 or less,
                    // the map is not in VFR mode, or the active chart layer is showing a plate.
                    var showFixes = resultList.Count == 0
                                    || AviationMap.Instance.ZoomLevel <= 13
                                    || AviationMap.Instance.MapModeType != AviationMap.ModeType.VFR
                                    || (Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsShowingPlate);

                    // Fixes are skipped only when they would not be shown and there is no aircraft
                    // status. With an aircraft status, the fix search still runs so a fix at the
                    // aircraft's own location can be added even when showFixes is false.
                    var skipFixes = !showFixes && AppState.AircraftStatus == null;
                    if (!skipFixes)
                    {
                        // This value goes in FixesByLocation's third argument, the same position
                        // where the other location searches take maxResults.
                        var searchRadius = forceFixSearch ? maxResults : 1;
                        // If no airport or navaid was found, a fixed 42-pixel radius replaces the
                        // caller's radius for the fix search.
                        var pixelBuffer = resultList.Count == 0 ? new PixelCount(42) : pixelRadius;

                        var fixList = FixesByLocation(geoPoint, pixelBuffer, searchRadius);
                        // Cleared when the fix at the aircraft's location is added, so the full
                        // fix list is not added afterwards and that fix does not appear twice.
                        var includeFocus = true;
                        if (AppState.AircraftStatus != null)
                        {
                            foreach (var searchItem in fixList)
                            {
                                // Only the first fix whose location equals the aircraft's location
                                // is taken, because of the break below.
                                if (searchItem.ObjectLocation == AppState.AircraftStatus.Location)
                                {
                                    includeFocus = false;
                                    resultList.Add(searchItem);
                                    break;
                                }
                            }
                        }

                        // The whole fix list is added only when fixes are shown and no
                        // aircraft-location fix was already added.
                        if (showFixes && includeFocus)
                        {
                            foreach (var searchItem in fixList)
                                resultList.Add(searchItem);
                        }
                    }
                }

                if (includeCWP)
                {
                    // Custom waypoints use a wider radius: the pixel radius plus 30 pixels,
                    // converted to a distance, plus 12000 feet. For example, 20 pixels at 100 feet
                    // per pixel gives 50 × 100 = 5000 feet, so the search radius is 17000 feet.
                    var customFixRadius = ConvertPixelsToDist(geoPoint, new PixelCount(pixelRadius.Value + 30));
                    customFixRadius.Feet += 12000;

                    foreach (var result in CustomLocation.Controller.Instance.GetByLocation(geoPoint, customFixRadius, maxResults, false))
                        resultList.Add(result);
                }

                // The list is sorted first, so trimming keeps the first maxResults entries of the
                // combined, sorted list.
                resultList.Sort();

                // RemoveRange drops everything past index maxResults, so the loop body runs at
                // most once. For example, 9 results with maxResults 5 removes 4 entries starting
                // at index 5.
                while (resultList.Count > maxResults)
                    resultList.RemoveRange(maxResults, resultList.Count - maxResults);

                return resultList;
            }

            #endregion

            #region Objects By text

            /// <summary>
            ///     Find objects in data files (of all base types) whose codes match specified parameters
            /// </summary>
            ///
            /// <param name="textSearch">Text of the search</param>
            /// <param name="startIndex">
            ///     Index of the first part of the search text to look up; earlier parts reuse
            ///     the existing results
            /// </param>
            /// <param name="results">Existing results list</param>
            /// <remarks>Some code strings can represent multiple matches (e.g. navaids)</remarks>
            public static void FindObjectListByCode(string textSearch, int startIndex, GeoSearchable.ResultsList results)
            {
                // Splitting on single spaces turns repeated spaces into empty parts. These are
                // skipped below but still take an index, so i stays equal to the part's position
                // in queryParts.
                var queryParts = textSearch.Trim().Split(' ');

                // Each part is resolved relative to this location. It starts at the aircraft's
                // position and moves to each match as the loop proceeds.
                var priorLoc = AircraftState.Current.Location;

                var i = -1;

                // A prefix can only be reused when the existing results can cover it. Otherwise
                // the list is rebuilt from the start. For example, 1 existing result with 3 parts
                // and startIndex 2 gives 3 > 2, so results are cleared and every part is looked up
                // again.
                if (startIndex > 0 && queryParts.Length > results.Count + 1)
                {
                    results.Clear();
                    startIndex = 0;
                }

                GeoSearchable matchItem;
                foreach (var currQuery in queryParts)
                {
                    ++i;
                    var isFirst = i == 0;
                    var isLast = i + 1 == queryParts.Length;

                    // Parts before startIndex are not looked up again. They only restore the
                    // reference location from the existing result at the same index, if there is
                    // one.
                    if (i < startIndex)
                    {
                        if (i < results.Count)
                            priorLoc = results[i].ObjectLocation;
                        continue;
                    }

                    if (string.IsNullOrEmpty(currQuery))
                        continue;

                    // The first and last parts pass favorAirport as true, which is forwarded to
                    // SelectBestCodeMatch when several objects share a code.
                    matchItem = ObjectByCode(currQuery, Filter.ResultsType, isFirst || isLast, true, priorLoc);

                    if (matchItem != null)
                    {
                        results.Add(matchItem);
                        priorLoc = matchItem.ObjectLocation;
                    }
                    else
                    {
                        // An unmatched part still gets an entry holding its text, so later parts
                        // keep their positions in the results.
                        results.AddNullResult(currQuery);
                    }
                }

                // Set for any non-empty result list, including one that holds a single entry.
                results.IsMultiEntry = results.Count > 0;
            }

            /// <summary>
            ///     Find an object in data files (of all base types) whose code matches specified
            ///     parameters
            /// </summary>
            ///
            /// <param name="code">Text of the code</param>
            /// <param name="type">Type of data to consider potential matches</param>
            /// <returns>A specific match returned, if any</returns>
            /// <remarks>Some code strings can represent multiple matches (e.g. navaids)</remarks>
            public static GeoSearchable ObjectByCode(string code, ResultsType type, bool favorAirport, bool allowCustomWP,
                Coordinate priorLoc)
            {
                if (string.IsNullOrEmpty(code))
                    return null;

                // A null reference location falls back to the aircraft's current location. This
                // location is used for airway lookups and for the distance and bearing of every
                // candidate.
                if (priorLoc.IsNull)
                    priorLoc = AppState.AircraftStatus.Location;

                var resultsList = new GeoSearchable.ResultsList();
                var useAll = type == ResultsType.AllTypes;

                // With AllTypes, every type block below contributes candidates. Otherwise only the
                // block matching the requested type runs.
                if (useAll || type == ResultsType.NavaidsVORs)
                {
                    foreach (var result in NavaidsByText(code, false, null))
                        resultsList.Add(result);
                }

                if (useAll || type == ResultsType.Intersections)
                {
                    foreach (var result in FixesByText(code, false, null))
                        resultsList.Add(result);
                }

                // This uses the enum's ordering: every ResultsType value at or before
                // PreferredAirports selects the airport search.
                if (useAll || type <= ResultsType.PreferredAirports)
                {
                    foreach (var result in AirportsByText(code, false, null))
                        resultsList.Add(result);
                }

                // Custom waypoints are considered only when the caller allows them, even for
                // AllTypes.
                if (allowCustomWP)
                {
                    if (useAll || type == ResultsType.CustomWaypoints)
                    {
                        foreach (var result in CustomLocation.Controller.Instance.GetByText(code, null))
                            resultsList.Add(result);
                    }
                }

                if (useAll || type == ResultsType.Airways)
                {
                    // Airways are searched relative to the reference location.
                    foreach (var result in AirwaysByText(code, priorLoc, Coordinate.Null))
                        resultsList.Add(result);

                    // The fallback runs only when no object of any type has matched so far and the
                    // code starts with 'V' followed by a digit, such as "V23". It repeats the
                    // airway search with no reference coordinates and extra arguments.
                    if (resultsList.Count == 0 && code.Length >= 2 && code[0] == 'V' && char.IsDigit(code[1]))
                    {
                        foreach (var result in AirwaysByText(code, Coordinate.Null, Coordinate.Null, 6000, true))
                            resultsList.Add(result);
                    }
                }

                // Each candidate gets its distance and bearing from the reference location before
                // the list is sorted.
                foreach (var result in resultsList)
                    result.DistanceDirectionTo = new DistanceBearing(priorLoc, result.ObjectLocation);

                resultsList.Sort();

                // No candidates returns null, and a single candidate is returned as is. With
                // several, SelectBestCodeMatch works on the sorted list, and whatever sits at
                // index 0 afterwards is returned.
                switch (resultsList.Count)
                {
                    case 0:
                        return null;
                    case 1:
                        // don't bother
                        break;
                    default:
                        SelectBestCodeMatch(resultsList, code, favorAirport);
                        break;
                }

                return resultsList[0];
            }

            /// <summary>
            ///     Load a SUA entry by its ID
            /// </summary>
            ///
            /// <param name="id">Unique id number of the SUA entry to find</param>
            public static SuaInfo SuaById(int id)
            {
                StartDebugTimer();
                SuaInfo result = null;
                // Headers are scanned in order, and only the first one with a matching ID is
                // deserialized. If no header matches, the result is null.
                foreach (var header in SuaInfo.DataFile.Headers)
                {
                    if (header.ID != id)
                        continue;

                    result = SuaInfo.DataFile.DeserializeItem(header);
                    break;
                }

                EndDebugTimer();

                return result;
            }

            #endregion

            #region Specific results

            /// <summary>
            ///     Find an Airport header that matches a specified airport code
            /// </summary>
            ///
            /// <param name="airportCode">ICAO code of the requested airport</param>
            public static Airport.Header AirportByCode(string airportCode)
            {
                // Without a loaded airport data file, every lookup yields the Null header.
                if (Airport.DataFile == null)
                    return Airport.Header.Null;

                // A repeat of the previous code returns its header without touching the
                // dictionary. This check runs before the empty test, so a null or empty code equal
                // to the previous code also returns the previous header.
                if (airportCode == lastAirportCode)
                    return lastAirportHeader;

                // An empty code resolves to the header for "K2G6", looked up once and kept in
                // currentAirportHeader. The recursive call also makes "K2G6" the last code.
                if (string.IsNullOrEmpty(airportCode))
                {
                    if (currentAirportHeader.IsNull)
                        currentAirportHeader = AirportByCode("K2G6");
                    return currentAirportHeader;
                }

                Airport.Header matchHeader;
                // On a dictionary miss, the data file header is tried first, then the ICAO_Codes
                // table. Whatever results is cached, misses included, so an unknown code is not
                // looked up in the data file again until the cache is cleared.
                if (_airportHeaders.TryGetValue(airportCode, out matchHeader) == false)
                {
                    matchHeader = Airport.DataFile.GetHeader(airportCode);
                    if (matchHeader.IsNull)
                        Airport.ICAO_Codes.TryGetValue(airportCode, out matchHeader);

                    // The cache is bounded by clearing all entries once it holds 120, rather than
                    // evicting single entries.
                    if (_airportHeaders.Count >= 120)
                        _airportHeaders.Clear();
                    _airportHeaders.Add(airportCode, matchHeader);
                }

                lastAirportCode = airportCode;
                lastAirportHeader = matchHeader;

                return matchHeader;
            }

            #endregion

            #region Airports

            public static Distance ConvertPixelsToDist(Coordinate coord, PixelCount pixelRadius)
            {
                // Multiplies the map's horizontal distance per pixel at the coordinate by the
                // pixel count. For example, 250 feet per pixel with 10 pixels gives 2500 feet.
                return Distance.FromFeet(AppState.Map.ApproxDistancePerPixelX(coord).Feet*pixelRadius.Value);
            }

            public static List<Airport.SearchResult> AirportsByLocationWithExtension(Coordinate coord, PixelCount pixelRadius,
                int maxResults, bool onlyVisible)
            {
                // Uses AirportSearchMaxExtendedDistance as the widest extension beyond the pixel
                // radius.
                return AirportsByLocationWithExtension(coord, pixelRadius, maxResults, onlyVisible, AirportSearchMaxExtendedDistance);
            }

            public static List<Airport.SearchResult> AirportsByLocationWithExtension(Coordinate coord, PixelCount pixelRadius,
                int maxResults, bool onlyVisible, Distance extendedDistance)
            {
                var mapMode = AviationMap.Instance.MapModeType;

                // The visibility filter is only applied in VFR (sectional chart) mode.
                if (mapMode != AviationMap.ModeType.VFR)
                    onlyVisible = false;

                var searchDist = ConvertPixelsToDist(coord, pixelRadius);

                var results = AirportsByLocation(coord, searchDist, maxResults, false, false);
                var maxExtendedDistance = searchDist + extendedDistance;

                // With no results, the radius grows in 2 nm steps until something is found or it
                // reaches the start plus the extension, and it can overshoot that limit by up to 2
                // nm. For example, starting at 3 nm with a 5 nm extension (limit 8), the search
                // tries 3, 5, 7 and 9 nm, then stops.
                while (results.Count == 0 && searchDist < maxExtendedDistance)
                {
                    searchDist += Distance.FromNauticalMiles(2);
                    results = AirportsByLocation(coord, searchDist, maxResults, false, false);
                }

                if (!onlyVisible)
                    return results;

                // The visibility filter runs after the extension loop, so it can empty a list the
                // extension filled. Iterating backwards keeps RemoveAt from shifting entries that
                // have not been checked yet.
                for (var i = results.Count - 1; i >= 0; i--)
                {
                    if (MapLayers.AirportLayer.IsAirportVisible((string)results[i].Airport.AirportCode))
                        continue;
                    results.RemoveAt(i);
                }

                return results;
            }

            /// <summary>
            ///     Find all Airports by geo-coordinate
            /// </summary>
            ///
            /// <param name="coord">Geo-coordinates of centerpoint of the search area</param>
            /// <param name="pixelRadius">Search radius, in pixels</param>
            /// <param name="maxResults">Max # of results to include</param>
            public static List<Airport.SearchResult> AirportsByLocation(Coordinate coord, PixelCount pixelRadius,
                int maxResults)
            {
                return AirportsByLocation(coord, ConvertPixelsToDist(coord, pixelRadius), maxResults, false, false);
            }

            /// <summary>
            ///     Find all Airports by geo-coordinate
            /// </summary>
            ///
            /// <param name="searchPoint">Geo-coordinates of centerpoint of the search area</param>
            /// <param name="distance">Search radius</param>
            /// <param name="maxResults">Max # of results to include</param>
            /// <param name="onlyAptsWithWeatherCapability">
            ///     If specified, only airports that can provide weather data are returned
            /// </param>
            /// <param name="onlyAptsWithLightedRunways">
            ///     If specified, only airports with lighted runways are returned
            /// </param>
            public static List<Airport.SearchResult> AirportsByLocation(Coordinate searchPoint, Distance distance,
                int maxResults, bool onlyAptsWithWeatherCapability, bool onlyAptsWithLightedRunways)
            {
                List<Airport.SearchResult> results;
                var filter = new LightedWeatherAirportFilter();
                filter.RequireLighted = onlyAptsWithLightedRunways;
                filter.RequireWeather = onlyAptsWithWeatherCapability;
                try
                {
                    // Result counts are kept within 1 to 70, so zero or negative requests still
                    // return up to one airport.
                    maxResults = MathUtil.Clamp(maxResults, 1, 70);
                    StartDebugTimer();
                    // The search radius is padded by 1 nm before querying the data file.
                    distance.InNauticalMiles += 1d;

                    results = Airport.DataFile.FindByLocation<Airport.SearchResult>(
                        searchPoint,
                        distance,
                        filter.Matches,
                        maxResults,
                        Airport.SearchResult.Create);

                    EndDebugTimer();
                }
                catch (Exception err)
                {
                    Log.Error("Error processing airport search", new object[] {err});
                    results = new List<Airport.SearchResult>();
                }
                return results;
            }


            public static List<Airport.SearchResult> AirportsByArea(GeoRectangle searchArea,
                int maxResults, bool onlyAptsWithWeatherCapability, bool onlyAptsWithLightedRunways)
            {
                List<Airport.SearchResult> results;
                var filter = new AirportLightedWeatherFilter();
                filter.RequireLightedRunway = onlyAptsWithLightedRunways;
                filter.RequireWeatherRunway = onlyAptsWithWeatherCapability;
                try
                {
                    filter.RequireLightedRunway = false;
                    StartDebugTimer();

                    // Unlike AirportsByLocation, maxResults is passed through without clamping,
                    // and there is no radius padding.
                    results = Airport.DataFile.FindByArea<Airport.SearchResult>(
                        searchArea,
                        filter.Matches,
                        maxResults,
                        Airport.SearchResult.Create);

                    EndDebugTimer();
                }
                catch (Exception err)
                {
                    Log.Error("Error processing airport search", new object[] { err });
                    results = new List<Airport.SearchResult>();
                }
                return results;
            }

            /// <summary>
            ///     Find all Airports by text
            /// </summary>
            ///
            /// <param name="searchText">Text to search for</param>
            /// <param name="fullText">If true, search for entire search text; otherwise use a (fuzzy) subset</param>
            /// <param name="searchArea">Optional area to constrain results to</param>
            public static List<Airport.SearchResult> AirportsByText(string searchText, bool fullText, GeoRectangle? searchArea = null)
            {
                StartDebugTimer();
                // A false fullText becomes a fuzzy subset match in the data file search.
                var headerResults = Airport.DataFile.FindTextMatches(searchText, !fullText);

                if (searchArea != null)
                {
                    var sar = searchArea.Value;
                    // Headers outside the optional area are removed back to front, so removals do
                    // not skip entries.
                    for (var i = headerResults.Count - 1; i >= 0; i--)
                    {
                        var hdr = headerResults[i];
                        if (sar.ContainsCoord(hdr.Location) == false)
                            headerResults.RemoveAt(i);
                    }
                }

                // The ICAO table is consulted only when nothing matched and the text is exactly
                // four characters long. A header found this way is added after the area filter, so
                // it is not checked against the area.
                if (headerResults.Count == 0 && searchText.Length == 4)
                {
                    Airport.Header airportHeader;
                    if (Airport.ICAO_Codes.TryGetValue(searchText, out airportHeader))
                        headerResults.Add(airportHeader);
                }

                // Only the surviving headers are turned into full search results here.
                var aptResults = Airport.DataFile.HydrateList<Airport.SearchResult>(headerResults, 120,
                    Airport.SearchResult.Create);

                EndDebugTimer();
                return aptResults;
            }

            /// <summary>
            ///     Find all Airports by state
            /// </summary>
            ///
            /// <param name="stateCode">State code (e.g. "CA")</param>
            public static List<Airport.Header> AirportsByState(string stateCode)
            {
                var results = new List<Airport.Header>();
                // Null, empty or one-character state codes return an empty list without scanning
                // the data file.
                if (string.IsNullOrEmpty(stateCode) || stateCode.Length < 2)
                    return results;

                // Scans every airport header in the data file, so the cost grows with the size of
                // the whole file.
                foreach (var header in Airport.DataFile.Headers)
                {
                    if (header.MatchState(stateCode) == false)
                        continue;

                    results.Add(header);
                }

                return results;
            }

            #endregion

            #region Navaids

            public static NavDB.NavaidInfo NavaidById(string uniqueId)
            {
                NavDB.NavaidInfo item;
                // On a cache miss, the item is loaded from the navaid data file. The cache is
                // cleared entirely once it holds 12 entries, then the new item is stored, whatever
                // GetItem returned.
                if (navaidCache.TryGetValue(uniqueId, out item) == false)
                {
                    item = NavaidInfo.DataFile.GetItem(uniqueId);

                    if (navaidCache.Count >= 12)
                        navaidCache.Clear();

                    navaidCache.Add(uniqueId, item);
                }

                return item;
            }

            #endregion
        }
    }
}
