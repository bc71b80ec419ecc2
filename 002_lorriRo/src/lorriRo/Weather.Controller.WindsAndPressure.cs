/*
 * Stores winds-aloft reports per airport from parsed ADS-B text, and answers area and radius
 * queries over them from a sector tree, dropping reports older than WINDS_EXPIRE_HRS hours. Radius
 * queries search a bounding rectangle first, then keep only reports strictly closer than the
 * radius and sort them nearest first. The METAR pressure part searches reports in a rectangle,
 * orders them by a coarse squared distance from the current location, and parses pressure from the
 * text of reports newer than two hours. GetCurrentPressure throttles that search with
 * TimeForNextPressureUpdate and returns cached fields between searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorriRo;
using static lorriRo.Utilities;
using lorriRo.Data;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Controller
        {
            /// <summary>
            /// Searches the rectangle built from the center and radius, then measures each hit's
            /// Location from the center. This turns the box into a circle, and a report at exactly
            /// the radius is excluded. Results are ordered by distance in feet, nearest first.
            /// </summary>
            public List<WindsAloft> WindsAloftGeoSearch(Coordinate centerPoint, Distance radius)
            {
                GeoRectangle largerRect = new GeoRectangle(centerPoint, radius);

                var distances = WindsAloftGeoSearch(largerRect).Select(w => new { Winds = w, Distance = w.Location.FindDistance(centerPoint) }).Where(x => x.Distance < radius);
                return distances.OrderBy(x => x.Distance.Feet).Select(x => x.Winds).ToList();
            }

            public List<WindsAloft> WindsAloftGeoSearch(GeoRectangle rect)
            {
                List<WindsAloft> results = null;

                // With no sector tree the search yields an empty list, so the method returns an
                // empty list.
                if (sectorTree != null)
                {
                    sectorTree.Search(rect, ref results);
                }
                else
                {
                    results = new List<WindsAloft>();
                }
                
                List<WindsAloft> goodResults = new List<WindsAloft>();

                // Reports updated before this cutoff are dropped. For example, with
                // WINDS_EXPIRE_HRS of 6, a report updated 7 hours ago is not returned.
                DateTime oldestTime = Time.UtcNow.AddHours(-WINDS_EXPIRE_HRS);

                // The freshness filter runs under the same lock on windsByAirport that
                // WindsAloftUpdate takes when it stores a report.
                Lock.Execute(windsByAirport, "WindsAloftGeoSearch", delegate
                {
                    foreach (var wind in results)
                    {
                        if (wind.LastUpdateTime >= oldestTime)
                        {
                            goodResults.Add(wind);
                        }
                    }
                });

                return goodResults;
            }

            /// <summary>
            /// WindsAloftFindAll sorts nearest first, so index 0 is the closest report within
            /// maxRadius. Null means none was found.
            /// </summary>
            public WindsAloft WindsAloftFindNearest(Coordinate location, Distance maxRadius)
            {
                var results = WindsAloftFindAll(location, maxRadius);
                if (results != null && results.Length > 0)
                    return results[0];
                return null;
            }

            /// <summary>
            /// Builds the search box from the four points at maxRadius due north, east, south and
            /// west of coord, so the box encloses the circle. Each hit's distance is then checked
            /// with a strict less-than against maxRadius.
            /// </summary>
            public WindsAloft[] WindsAloftFindAll(Coordinate coord, Distance maxRadius)
            {
                List<Coordinate> corners = new List<Coordinate>();
                corners.Add(coord.FindCoordinateAtDistanceAndBearing(maxRadius, Angle.Zero));
                corners.Add(coord.FindCoordinateAtDistanceAndBearing(maxRadius, Angle.FromDegrees(90)));
                corners.Add(coord.FindCoordinateAtDistanceAndBearing(maxRadius, Angle.FromDegrees(180)));
                corners.Add(coord.FindCoordinateAtDistanceAndBearing(maxRadius, Angle.FromDegrees(270)));
                GeoRectangle area = new GeoRectangle(corners);

                var nearbyWindReports = WindsAloftGeoSearch(area);

                var distanceResults = nearbyWindReports.Select(x => new { report = x, distance = x.FindDistance(coord) }).Where(x => x.distance < maxRadius);
                return distanceResults.OrderBy(x => x.distance.Feet).Select(x => x.report).ToArray();
            }

            /// <summary>
            /// Parses the ADS-B text, places the result at the airport's or weather station's
            /// location, and stores it under the airport key, replacing any earlier report for that
            /// airport. If the location is not valid, the report is not stored. Any exception is
            /// logged with the text and not rethrown, so callers see no failure.
            /// </summary>
            public void WindsAloftUpdate(string airport, string text)
            {
                try
                {
                    WindsAloft parsedResult = null;

                    parsedResult = adsbParser.ParseFromADSB(text);
                    
                    if(parsedResult != null)
                    {
                        var loc = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(airport);
                        parsedResult.Location = loc;
                        
                        if (parsedResult.Location.IsValid)
                        {
                            Lock.Execute(windsByAirport, "WindsAloftUpdate", delegate
                            {
                                //store newly fetched winds
                                windsByAirport[airport] = parsedResult;
                            });
                        }
                        else
                        {
                            Log.WarnLimited("unable to locate windsaloft %i", airport);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("unable to parse wind from %s   due to %s", text, ex);
                }
            }
            #region Metar Pressure

            /// <summary>
            /// Drops the low 12 bits of each coordinate difference before squaring, which divides
            /// it by 4096 and rounds toward negative infinity. For example, a latitude difference
            /// of 8192 base units becomes 2 and adds 4. The result is a coarse planar measure used
            /// only to order reports, and nearby reports can tie.
            /// </summary>
            private int DistanceSquared(Coordinate a, Coordinate b)
            {
                int latDelta = (a.Latitude.BaseUnits - b.Latitude.BaseUnits) >> 12;
                int lonDelta = (a.Longitude.BaseUnits - b.Longitude.BaseUnits) >> 12;
                return latDelta * latDelta + lonDelta * lonDelta;
            }

            /// <summary>
            /// Searches a rectangle of searchNM around the current location. On success it fills
            /// both ref arguments with the nearest usable report and returns true. On failure it
            /// returns false and leaves both arguments unchanged.
            /// </summary>
            private bool TryFindCurrentPressure(int searchNM, ref Metar.ParsedPressure pressure, ref Metar.Stub sourceMetar)
            {
                var nearbyMetars = AppState.WeatherController.MetarsGeoSearch(new GeoRectangle(AppState.StateStore.CurrentLocation, Distance.FromNauticalMiles(searchNM)));
                
                if (nearbyMetars != null && nearbyMetars.Count > 0)
                {
                    if (nearbyMetars.Count > 1)
                    {
                        var currentLocation = AppState.StateStore.CurrentLocation;
                        nearbyMetars.Sort((x, y) => { return DistanceSquared(x.Location, currentLocation).CompareTo(DistanceSquared(y.Location, currentLocation)); });
                    }

                    // Reports whose coded date is at or before two hours ago are skipped.
                    CoarseDate expiration = new CoarseDate(Time.UtcNow.AddHours(-2));

                    // The list is sorted nearest first, so the first report whose pressure parses
                    // as valid is the closest usable one and ends the search.
                    foreach (var m in nearbyMetars)
                    {
                        if (m.ReportedDate_UTC.CodedValue <= expiration.CodedValue)
                            continue;

                        Metar foundMetar = Metar.Data.DeserializeItem(m);
                        if (foundMetar == null)
                            continue;

                        foundMetar.Location = m.Location;

                        var foundPressure = new Metar.ParsedPressure();
                        var metarText = foundMetar.Text;
                        if (foundPressure.Parse(ref metarText, false) && foundPressure.IsValid)
                        {
                            sourceMetar = m;
                            pressure = foundPressure;
                            return true;
                        }
                    }
                }
                return false;
            }
            
            /// <summary>
            /// Runs a new search only after the application time passes TimeForNextPressureUpdate;
            /// otherwise it returns the cached results. After a failed search, currentPressure and
            /// currentMetar keep their earlier values while hasPressure becomes false, so callers
            /// should trust the return value rather than the out values.
            /// </summary>
            public bool GetCurrentPressure(out Metar.ParsedPressure pressure, out Metar.Stub sourceMetar)
            {
                if (Time.ApplicationTime > TimeForNextPressureUpdate)
                {
                    // Searches 60 NM around the current location. The search takes only a valid
                    // pressure, so the check below clears none that it found.
                    hasPressure = TryFindCurrentPressure(60, ref currentPressure, ref currentMetar);

                    if(currentPressure != null)
                    {
                        if (currentPressure.IsValid == false)
                            currentPressure = null;
                    }

                    // The next search is due 30 seconds later when a pressure is held, or 10
                    // seconds later when none is held. After a failure that leaves an earlier
                    // pressure in place, the wait is still 30 seconds.
                    Time intervalTime = currentPressure != null ? Time.FromSeconds(30) : Time.FromSeconds(10);

                    TimeForNextPressureUpdate = Time.ApplicationTime + intervalTime;
                }

                sourceMetar = currentMetar;

                pressure = currentPressure;
                
                return hasPressure;
            }
            
            /// <summary>
            /// The search rectangle is centered on loc, but the results are ordered by coarse
            /// distance from the app's current location, not from loc. An empty search returns a
            /// new empty list rather than null.
            /// </summary>
            public List<MetarPressure> FindNearbyPressureReports(Coordinate loc, int radiusNM)
            {
                var nearbyMetars = AppState.WeatherController.MetarsGeoSearch(new GeoRectangle(loc, Distance.FromNauticalMiles(radiusNM)));

                if (nearbyMetars == null || nearbyMetars.Count == 0)
                {
                    return new List<MetarPressure>();
                }
                
                List<MetarPressure> results = new List<MetarPressure>(nearbyMetars.Count);

                if (nearbyMetars.Count > 1)
                {
                    var currentLocation = AppState.StateStore.CurrentLocation;
                    nearbyMetars.Sort((x, y) => { return DistanceSquared(x.Location, currentLocation).CompareTo(DistanceSquared(y.Location, currentLocation)); });
                }

                CoarseDate expiration = new CoarseDate(Time.UtcNow.AddHours(-2));
                
                foreach (var m in nearbyMetars)
                {
                    if (m.ReportedDate_UTC.CodedValue <= expiration.CodedValue)
                        continue;

                    Metar metar = Metar.Data.DeserializeItem(m);
                    if (metar == null)
                        continue;
                    metar.Location = m.Location;

                    Metar.ParsedPressure pressure = new Metar.ParsedPressure();
                    var metarText = metar.Text;
                    // Reports whose text holds no parsable, valid pressure are left out, so the
                    // result may be shorter than the search hit count or empty.
                    if (pressure.Parse(ref metarText, false) == false || pressure.IsValid == false)
                        continue;
                    
                    // Pairs the stub with its parsed pressure, so callers can tell which station
                    // and report time each pressure came from.
                    MetarPressure res = new MetarPressure()
                    {
                        Metar = m,
                        Pressure = pressure
                    };
                    
                    results.Add(res);
                }

                return results;
            }

            /// <summary>
            /// Result item of FindNearbyPressureReports. Each item holds a stub and a pressure that
            /// parsed as valid.
            /// </summary>
            public class MetarPressure
            {
                public Metar.Stub Metar;
                public Metar.ParsedPressure Pressure;
            }

            #endregion
        }
    }

}
