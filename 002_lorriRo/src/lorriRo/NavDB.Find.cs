/*
 * Gathers airports, custom waypoints, navaids, fixes and airways into result lists and opens the
 * nearby search form. _FilteredSearchByText fills a caller-supplied list from sources chosen by
 * Filter.ResultsType and the length of the text. It then reorders the list by distance,
 * custom-waypoint priority and code match, and trims it to forty entries. FilteredSearchByLocation
 * gathers around a coordinate with range and count caps. ShowNearestResults defers opening the
 * form, and HandleNearbyResultChosen acts on the form's outcome by recentering the map or opening
 * airport info.
 */
using System;
using System.Collections.Generic;
using lorriRo.Data;

namespace lorriRo
{
	public partial class NavDB
	{
		public static partial class Find
		{
			/// <summary>
			/// Adds to results in place without clearing it, so entries already there take part in
			/// every count check and reorder. The length of the text picks the airport searches.
			/// Two characters use a 100 nm box around loc and drop the box only if nothing matched.
			/// Three characters search within 200 nm, but only when nothing else matched. Four or
			/// more search all airports with the long flag set.
			/// </summary>
			internal static void _FilteredSearchByText(string searchText, bool searchForAllNavaids, bool limitToSearchArea, bool includeAirways, Coordinate loc, Coordinate nextLoc, GeoSearchable.ResultsList results, bool alphaSort)
			{
				const int maxItems = 40;

				var searchType = Filter.ResultsType;
				var longSearch = false;
				var searchAll = searchType == ResultsType.AllTypes;

				if (searchText.Length > 3) longSearch = true;

				GeoRectangle? searchArea = null;
				// Two-character text gets this box even when limitToSearchArea is false; the final
				// area filter for two-character text depends on it being set here.
				if (limitToSearchArea || searchText.Length == 2) searchArea = new GeoRectangle(loc, Distance.FromNauticalMiles(100));
				// Navaid-only mode replaces the filter type with NavaidsVORs and clears searchAll,
				// so only sources whose checks accept NavaidsVORs run.
				if (searchForAllNavaids) { searchType = ResultsType.NavaidsVORs; searchAll = false; }

				if (searchAll || searchType <= ResultsType.AirportsOnlyUSLike)
				{
					if (!longSearch)
						AddResults(results, AirportsByText(searchText, false, searchArea));
					if (!longSearch && searchText.Length == 2)
						if (results.Count == 0)
							AddResults(results, AirportsByText(searchText, false));
				}

				bool foundCustomWaypoint = false;
				if (searchAll || searchType == ResultsType.CustomWaypoints)
				{
					int searchResultsCountBefore = results.Count;
					AddResults(results, Data.CustomLocation.Controller.Instance.GetByText(searchText, searchArea));
					// Set only when custom waypoints are the first results in the list; it later
					// pulls them to the front.
					if (searchResultsCountBefore == 0 && results.Count > 0) foundCustomWaypoint = true;
				}

				if (searchAll || searchType <= ResultsType.AirportsOnlyUSLike)
				{
					if (longSearch || searchText.Length > 2 && (results.Count == 0))
					{
						if (searchText.Length > 3)
							AddResults(results, AirportsByText(searchText, true));
						else
							AddResults(results, AirportsByText(searchText, true, new GeoRectangle(loc, Distance.FromNauticalMiles(200))));
					}
				}

				if (searchAll || searchType == ResultsType.NavaidsVORs)
				{
					if (searchForAllNavaids)
						AddResults(results, NavaidsByText(searchText, longSearch));
					else
						AddResults(results, NavaidsByText(searchText, longSearch, searchArea));
				}

				if (searchAll || searchType == ResultsType.Intersections)
					AddResults(results, FixesByText(searchText, true, searchArea));

				if ((includeAirways && searchAll) || searchType == ResultsType.Airways)
				{
					// Texts of three or more characters search airways with null coordinates;
					// shorter texts pass loc and nextLoc.
					if (searchText.Length >= 3)
						AddResults(results, AirwaysByText(searchText, Coordinate.Null, Coordinate.Null));
					else
						AddResults(results, AirwaysByText(searchText, loc, nextLoc));
				}

				// A bounded search that found nothing reruns unbounded with alphaSort forced on,
				// and returns. The rerun passes limitToSearchArea as false, so it recurses at most
				// once.
				if (limitToSearchArea && results.Count < 1)
				{
					_FilteredSearchByText(searchText, searchForAllNavaids, false, includeAirways, loc, nextLoc, results, true);
					return;
				}

				var curLoc = AppState.StateStore.CurrentLocation;
				Distance dist = loc.FindDistance(curLoc);
				// nearby means loc lies within 30,000 feet of the current position.
				bool nearby = dist.Feet < 30000;
				if (!alphaSort && !nearby)
				{
					foreach (var g in results)
					{
						// When loc is far away and order is not alphabetical, each result gets its
						// distance from loc with a zero bearing, which is used only for sorting.
						Distance distanceTo = Utilities.Geo.Convert_DistanceSquaredUnits_ToDistance(Utilities.Geo.FindDistance_SquaredUnits(loc, g.ObjectLocation));
						g.DistanceDirectionTo = new DistanceBearing(distanceTo, Angle.Zero);
					}
					results.Sort(GeoSearchable.DefaultComparer<GeoSearchable>.Instance);
				}
				// Any result still without a distance gets one measured from the current position,
				// not from loc.
				foreach (GeoSearchable g in results)
					if (g.DistanceDirectionTo.IsNull)
						g.DistanceDirectionTo = new DistanceBearing(curLoc, g.ObjectLocation);

				if (!alphaSort && nearby)
					results.Sort(GeoSearchable.DefaultComparer<GeoSearchable>.Instance);

				if (alphaSort)
					results.Sort(GeoSearchable.AlphaComparer<GeoSearchable>.Instance);

				// Moves every custom-waypoint result to the front and keeps their relative order.
				// idx is the next front slot and idx2 scans the list. For example, [A, C1, B, C2]
				// becomes [C1, A, B, C2] and then [C1, C2, A, B].
				if (foundCustomWaypoint)
				{
					int idx = 0, idx2 = 0;
					while (idx2 < results.Count)
					{
						var sr = results[idx2] as CustomLocation.SearchResult;
						if (sr != null)
						{
							if (idx2 != idx)
							{
								results.RemoveAt(idx2);
								results.Insert(idx, sr);
							}
							idx++;
						}
						idx2++;
					}
				}

				// collect the ten closest results and move them, with the two closest, to the front of the list
				int closestIdx = -1, secondClosestIdx = -1;
				long closestDist = long.MaxValue, secondclosestDist = long.MinValue;
				var closestTen = new GeoSearchable.ResultsList(11);
				var closestTenDist = new List<long>(11);
				var resultCount = results.Count;
				for (var resultIdx = 0; resultIdx < resultCount; resultIdx++)
				{
					var sr = results[resultIdx];
					var distSU = Utilities.Geo.FindDistance_SquaredUnits(loc, sr.ObjectLocation);

					// Anything other than an airport whose code contains the text has its measure
					// multiplied by four, so it outranks a matching airport only when its raw
					// value is under a quarter of the airport's.
					if (!sr.ObjectCode.Contains(searchText) || sr.ObjectType != GeoSearchable.Type.AirportOnly)
						distSU *= 4;

					// A new minimum shifts the previous closest into second place.
					if (distSU < closestDist)
					{
						secondClosestIdx = closestIdx;
						secondclosestDist = closestDist;
						closestDist = distSU;
						closestIdx = resultIdx;
					}
					else if (distSU < secondclosestDist)
					{
						secondclosestDist = distSU;
						secondClosestIdx = resultIdx;
					}

					// Only values under this cutoff enter closestTen. closestTen stays in
					// ascending order by insertion, and a tie goes after the equal entry. Dropping
					// the eleventh entry keeps it at ten.
					if (distSU < 15461882265600L)
					{
						int insertIndex = -1;
						for (int ctdIdx = 0; ctdIdx < closestTen.Count; ctdIdx++)
						{
							long ctd = closestTenDist[ctdIdx];
							if (distSU < ctd)
							{
								insertIndex = ctdIdx;
								break;
							}
						}
						if (insertIndex >= 0)
						{
							closestTen.Insert(insertIndex, sr);
							closestTenDist.Insert(insertIndex, distSU);
							if (closestTen.Count > 10)
							{
								closestTen.RemoveAt(10);
								closestTenDist.RemoveAt(10);
							}
						}
						else if (closestTen.Count < 10)
						{
							closestTen.Add(sr);
							closestTenDist.Add(distSU);
						}
					}
				}
				// The list is rebuilt only when the closest result is not already first. It
				// becomes the closest result, then the second closest if there is one, then the
				// rest of closestTen by distance, then everything else in its previous order.
				if (closestIdx > 0)
				{
					var closest = results[closestIdx];
					var secondClosest = secondClosestIdx >= 0 ? results[secondClosestIdx] : null;
					results.RemoveAt(closestIdx);
					results.Insert(0, closest);
					closestTen.Remove(closest);
					if (secondClosest != null)
					{
						results.Remove(secondClosest);
						results.Insert(1, secondClosest);
						closestTen.Remove(secondClosest);
					}
					var resultIdx2 = secondClosest != null ? 2 : 1;
					foreach (var rs in closestTen)
						results.Remove(rs);

					results.InsertRange(resultIdx2, closestTen);
				}

				// Pruning runs for texts under seven characters, except when a search area is set
				// and the text has three or more characters.
				if (!(searchText.Length >= 7 || (searchArea != null && searchText.Length >= 3)))
				{
					var resultsBeforeCodeSort = results.ToArray();
					PruneByObjectCode(results, searchText);
					// Outside the navaids-only search, results dropped by pruning are appended
					// again after the code matches, so pruning reorders rather than removes. The
					// loop stops after the list passes maxItems.
					if (!searchForAllNavaids)
					{
						// searchArea is always set here, because two-character text forces the 100
						// nm box. Items outside the box are removed, but the loop below appends
						// them again from the snapshot, so they end up behind the in-area matches.
						if (searchText.Length == 2)
						{
							for (var sortIdx = (results.Count - 1); sortIdx >= 0; sortIdx--)
							{
								var resItem = results[sortIdx];
								GeoRectangle inArea = searchArea.Value;
								if (!inArea.ContainsCoord(resItem.ObjectLocation))
									results.RemoveAt(sortIdx);
							}
						}

						foreach (var inSortedResult in resultsBeforeCodeSort)
						{
							if (!results.Contains(inSortedResult)) results.Add(inSortedResult);
							if (results.Count > maxItems) break;
						}
					}
				}

				// Cuts from the end down to 40 entries, which also trims the one extra entry the
				// re-append loop can add.
				var numToRemove = results.Count - maxItems;
				if (numToRemove > 0)
					results.RemoveRange(maxItems, numToRemove);
			}

			/// <summary>
			/// Walks backwards so removals don't shift unvisited indexes. It drops each item whose
			/// code matches neither the text nor, for a four-character text starting with K, the
			/// text without the K. For example, "KABC" also keeps matches for "ABC".
			/// </summary>
			static void PruneByObjectCode(GeoSearchable.ResultsList list, string searchText)
			{
				var withoutK = searchText;
				if (searchText.Length == 4 && searchText[0] == 'K')
					withoutK = searchText.Substring(1);

				for (var idx = list.Count - 1; idx >= 0; idx--)
				{
					var item = list[idx];

					if (item.ObjectCodeMatches(searchText))
						continue;
					if (item.ObjectCodeMatches(withoutK))
						continue;

					list.RemoveAt(idx);
				}
			}

			/// <summary>
			/// Reduces the list to at most one item that matches by code, by code without a leading
			/// K, or by name. The first match wins. For three-character text with containsAt set, a
			/// later airport can replace a non-airport match, and the scan stops at the first
			/// airport chosen. No match leaves the list empty.
			/// </summary>
			static void SelectBestCodeMatch(GeoSearchable.ResultsList list, string searchText, bool containsAt)
			{
				GeoSearchable bestMatch = null;

				var withoutK = searchText;
				if (searchText.Length == 4 && searchText[0] == 'K')
					withoutK = searchText.Substring(1);

				var bestMatchIsAirport = false;

				foreach (var item in list)
				{
					if (!item.ObjectCodeMatches(searchText)
						&& !item.ObjectCodeMatches(withoutK)
						&& !item.ObjectNameMatches(searchText))
						continue;

					if (bestMatch != null)
					{
						if (searchText.Length != 3)
							continue;

						if (bestMatchIsAirport)
							continue;

						if (!bestMatchIsAirport)
						{
							if (!containsAt) continue;
							if (item.ObjectType != GeoSearchable.Type.AirportOnly) continue;
						}
					}
					bestMatch = item;

					if (containsAt && bestMatch.ObjectType == GeoSearchable.Type.AirportOnly) break;

					bestMatchIsAirport = bestMatch.ObjectType == GeoSearchable.Type.AirportOnly;
				}
				list.Clear();
				if (bestMatch == null)
					return;

				list.Add(bestMatch);
			}

			/// <summary>
			/// Asks each allowed source for up to 50 results within 50 nm. Intersections change the
			/// caps: with all types they add ten slots but search only 8 nm, and with the
			/// Intersections filter alone they search 30 nm and allow 400. Results are sorted with
			/// ResultsList.Sort() and trimmed to maxTotal.
			/// </summary>
			public static GeoSearchable.ResultsList FilteredSearchByLocation(Coordinate loc)
			{
				const int maxItems = 50;

				var ret = new GeoSearchable.ResultsList();
				var maxRange = Distance.FromNauticalMiles(50);
				var maxTotal = maxItems;

				bool searchAll = Filter.ResultsType == ResultsType.AllTypes;

				if (searchAll || Filter.ResultsType <= ResultsType.AirportsOnlyUSLike)
					AddResults(ret, AirportsByLocation(loc, maxRange, maxTotal, false, false));

				if (searchAll || Filter.ResultsType == ResultsType.CustomWaypoints)
					AddResults(ret, Data.CustomLocation.Controller.Instance.GetByLocation(loc, maxRange, maxTotal, false));

				if (searchAll || Filter.ResultsType == ResultsType.NavaidsVORs)
					AddResults(ret, NavaidsByLocation(loc, maxRange, maxTotal, false));

				if (searchAll || Filter.ResultsType == ResultsType.Intersections)
				{
					maxTotal += 10;

					var range = Filter.ResultsType == ResultsType.Intersections ? Distance.FromNauticalMiles(30) : Distance.FromNauticalMiles(8);
					if (Filter.ResultsType == ResultsType.Intersections)
						maxTotal = 400;

					AddResults(ret, FixesByLocation(loc, range, maxTotal));
				}

				// Distances are filled in from loc, not from the current position, before sorting.
				foreach (var sr in ret)
					if (sr.DistanceDirectionTo.IsNull)
						sr.DistanceDirectionTo = new DistanceBearing(loc, sr.ObjectLocation);

				ret.Sort();
				var total = ret.Count - maxTotal;
				if (total > 0)
					ret.RemoveRange(maxTotal, total);

				return ret;
			}

			/// <summary>
			/// A null list adds nothing.
			/// </summary>
			static void AddResults<T>(GeoSearchable.ResultsList results, List<T> found) where T : GeoSearchable
			{
				if (found != null)
				{
					foreach (var rec in found)
						results.Add(rec);
				}
			}

			public static void ShowNearestResults(Coordinate loc)
			{
				// The form opens on a later tick rather than inside the caller's call stack.
				Platform.Instance.ExecuteOnNextTick(() =>
				{
					ShowNearbyResultsAtLocation(loc);
				});
			}

			static void ShowNearbyResultsAtLocation(Coordinate loc)
			{
				ShowNearbySearchResults(loc, false, null);
			}

			public static void ShowNearbySearchResults(Coordinate loc, bool includeAirways, GeoSearchable.ResultsList searchResults)
			{
				// The form reports its outcome to HandleNearbyResultChosen.
				Log.Info("Find.ShowNearbySearchResults():", loc, searchResults);
				((IForm)AppServices.AppSettings.CreateNearbySearchForm(AppState.MainForm, loc, HandleNearbyResultChosen, includeAirways, searchResults)).Show();
			}

			static void HandleNearbyResultChosen(IAirportView view, iDialogResult dialogResults)
			{
				// Retry reruns the search with empty text from the view's location, or from the
				// current position when that location is invalid. It acts only when exactly one
				// result comes back: an airport opens its info, and anything else is shown on the
				// map.
				if (dialogResults == iDialogResult.Retry)
				{
					var hereLoc = view.SearchLocation;
					var startLoc = (hereLoc.IsValid ? view.SearchLocation : AppState.StateStore.CurrentLocation);
					var srs = ObjectsByText(AppState.MainForm, "", false, true, null, false, view.IncludeAirways, startLoc, Coordinate.Null);
					if (srs.Count != 1)
						return;

					var selResult = srs[0];
					var airSelResult = selResult as Airport.SearchResult;
					if (airSelResult != null)
					{
						AppServices.AppSettings.OpenAirportInfo(airSelResult.Airport);
						return;
					}

					AppServices.AppSettings.ShowOnMap(selResult.ObjectLocation, selResult, false);
					return;
				}

				if (dialogResults != iDialogResult.OK || view.SelectedResult == null)
					return;

				GeoSearchable selected = view.SelectedResult;
				var airportResult = view.SelectedResult as Airport.SearchResult;
				if (selected == null)
					return;

				// OK with a selection switches to the last full aviation map mode, stops tracking
				// the airplane, and centres on the result at zoom 14 before showing it.
				lorriRo.Application.MapModeController.SetToLastFullAviationMapMode();
				var location = selected.ObjectLocation;
				AppState.Map.TrackingAirplane = false;
				AppState.Map.SetModifiedCenterLocationAndZoom(location, 14);
				AppState.Map.SetMapChanged(StringTable.Lookup(6369));
				object dest = airportResult != null ? (object)airportResult.Airport : StringTable.Lookup(6388);
				AppServices.AppSettings.ShowOnMap(location, dest, false);
			}

			public static bool ShouldIncludeFixes
			{
				get
				{
					// True when fixes are both enabled and shown on the layer, in IFR mode, or
					// while the active chart layer is visible and not temporarily hidden.
					var searchLayer = Charts.Controller.ActiveLayer;
					var showingGeoref = searchLayer != null && searchLayer.IsOnScreen && searchLayer.IsShowing && !searchLayer.IsTempHidden;

					if ((AppState.AppSettings.ShowFixesOnMap && NavDB.NavaidLayer.AreFixesShown) || AviationMap.Instance.IsIFRMode || showingGeoref)
						return true;

					if (AppState.AppSettings.ShowFixesOnMap && AviationMap.Instance.MapModeType == AviationMap.ModeType.VFR && AviationMap.Instance.ZoomLevel <= 17)
						return true;

					// In VFR mode the zoom limit is 17 when the fixes setting is on and 14
					// otherwise; other modes return false.
					if (AviationMap.Instance.MapModeType == AviationMap.ModeType.VFR)
						return AviationMap.Instance.ZoomLevel <= 14;

					return false;
				}
			}
		}
	}
}
