/*
 * Provides navigation-database helpers: a check that the navaid database file exists, a
 * process-wide key/value cache with sliding expiration, and text search entry points. Cache
 * entries live in one static dictionary, and Add, Remove and FlushCache change it under
 * Lock.Execute. A timer calls FlushCache periodically to drop entries whose expiry has passed.
 * Reading an entry through Get pushes its expiry forward, whereas QuietGet leaves it untouched.
 * ObjectsByText runs a modal search form, re-opening it on empty input or no hits, and either
 * returns the results or hands them to a callback, possibly after a popup menu choice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using static lorriRo.Utilities;
using System.Linq;
using lorriRo.Forms;
using lorriRo.Application;
using System.IO.Compression;
using System.Xml.Schema;

namespace lorriRo
{
	public partial class NavDB
	{
		public static bool IsDatabaseInstalled
		{
			get
			{
				// Logs an error on every read while the file is absent, so code that polls this
				// property logs repeatedly.
				if (!Paths.FileExists(Constants.DataDir + NAVAID_DB))
				{
					Log.Error("NavDB database not found at {path}", Constants.DataDir + NAVAID_DB);
					return false;
				}
				return true;
			}
		}

		public class Cache
		{
			/// <summary>
			/// Holds one cached value with a sliding window: each read or write through Value
			/// resets ExpiresAt to now plus SlidingExpirationSeconds. For example, with 300 seconds
			/// a Get at 10:00:00 keeps the entry until 10:05:00, and another Get at 10:04:00 pushes
			/// that to 10:09:00.
			/// </summary>
			internal class CacheEntry
			{
				public string Key;
				public int SlidingExpirationSeconds;
				public DateTime ExpiresAt;
				public DateTime LastAccess;
				private object _value;

				public CacheEntry(string key, object value, int slidingExpirationSeconds)
				{
					Key = key;
					SlidingExpirationSeconds = slidingExpirationSeconds;
					// Assigned through the property so that construction also sets ExpiresAt and
					// LastAccess.
					this.Value = value;
				}

				public object Value
				{
					get
					{
						RefreshTimestamps();

						return _value;
					}
					set
					{
						RefreshTimestamps();

						_value = value;
					}
				}

				/// <summary>
				/// Returns the value without refreshing the timestamps, so inspecting an entry does
				/// not extend its lifetime.
				/// </summary>
				public object PeekValue
				{
					get
					{
						return _value;
					}
				}

				void RefreshTimestamps()
				{
					ExpiresAt = Time.Now.AddSeconds(SlidingExpirationSeconds);
					LastAccess = Time.Now;
				}
			}

			static Dictionary<string, CacheEntry> entries = new Dictionary<string, CacheEntry>();

			/// <summary>
			/// Drives periodic FlushCache calls so that expired entries are removed even if nothing
			/// reads them.
			/// </summary>
			static Timer flushTimer = new Timer("UpdateForms/WaitForAllToClose", 10000, OnFlushTimer);

			private static void OnFlushTimer(object sender, EventArgs e)
			{
				FlushCache();
			}

			public static void Clear()
			{
				entries.Clear();
			}
			public static string GenerateKey(string name, params object[] arguments)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(name);
				foreach (object obj in arguments)
				{
					sb.Append("null");
					if (obj != null)
					{
						sb.Append(obj.ToString());
					}
				}

				return sb.ToString();
			}

			public static uint AvailableBytes()
			{
				return 64000000; // 64 MB
			}

			public static void Add(string key, object value)
			{
				// int.MaxValue seconds is about 68 years, so entries added this way effectively
				// never expire.
				Add(key, value, int.MaxValue);
			}

			public static void Remove(string key)
			{
				Lock.Execute(entries, "Cache.Remove", () =>
				{
					if (entries.ContainsKey(key))
						entries.Remove(key);
				});
			}

			public static void Add(string key, object value, int slidingExpirationSeconds)
			{
				Lock.Execute(entries, "Cache.Add", () =>
				{
					// Removing any existing entry first makes Add replace the entry rather than
					// throw on a duplicate key, as Dictionary.Add would.
					while (entries.ContainsKey(key))
						entries.Remove(key);

					entries.Add(key, new CacheEntry(key, value, slidingExpirationSeconds));
				});
			}

			public static object Get(string key)
			{
				CacheEntry obj;

				entries.TryGetValue(key, out obj);

				// Reading Value refreshes the sliding expiration. A missing key yields null, which
				// callers cannot tell apart from a cached null.
				return obj == null ? null : obj.Value;
			}

			public static bool ContainsKey(string key)
			{
				return entries.ContainsKey(key);
			}

			public static void ClearNullEntries()
			{
				// Keys are collected first and removed afterwards, because a Dictionary cannot be
				// modified while it is being enumerated.
				List<string> nullKeys = new List<string>();
				foreach (var p in entries)
				{
					CacheEntry cachedValue = p.Value;
					if (cachedValue == null)
						nullKeys.Add(p.Key);
				}

				foreach (string key in nullKeys)
					entries.Remove(key);
			}

			public static object QuietGet(string key)
			{
				CacheEntry obj;

				entries.TryGetValue(key, out obj);

				return obj == null ? null : obj.PeekValue;
			}

			public static void FlushCache()
			{
				Lock.Execute(entries, "Cache.FlushCache", () =>
				{
					// Expired keys are gathered in a separate list because removing from the
					// dictionary inside the foreach would throw InvalidOperationException.
					List<string> expiredKeys = new List<string>();
					foreach (CacheEntry cachedValue in entries.Values)
					{
						if (cachedValue.ExpiresAt < Time.Now)
							expiredKeys.Add(cachedValue.Key);
					}

					if (expiredKeys.Count > 0)
					{
						foreach (string key in expiredKeys)
							entries.Remove(key);
					}
				});
			}
		}

		public static partial class Find
		{
			private static Action<GeoSearchable.ResultsList> selectionCallback;

			public static Dictionary<string, Airport.Header> _airportHeaders = new Dictionary<string, Airport.Header>();
			private static Airport.Header currentAirportHeader;
			private static Airport.Header lastAirportHeader;
			private static string lastAirportCode;

			public static Distance AirportSearchMaxExtendedDistance = Distance.FromMiles(20);

			private static Dictionary<string, NavaidInfo> navaidCache = new Dictionary<string, NavaidInfo>();
			private static Dictionary<string, FixInfo> fixCache = new Dictionary<string, FixInfo>();

			public static bool IsServerMode;

			public static GeoSearchable.ResultsList ObjectsByText(IForm parentForm, string initialSearch, bool airportsOnly, bool returnToNearest, Action<GeoSearchable.ResultsList> onSelection,
				bool isMuliEntryAllowed, bool includeAirways, Coordinate centerLoc, Coordinate nextLoc)
			{
				GeoSearchable.ResultsList results;
				// The shared filter type is overridden for the dialog and restored afterwards, so
				// the caller's filter setting survives the search.
				ResultsType oldResultsType = Find.Filter.ResultsType;

				if (airportsOnly)
					Find.Filter.ResultsType = ResultsType.AllAirports;
				else
					Find.Filter.ResultsType = ResultsType.All;

				ISearchHost dlg = AppServices.AppSettings.CreateSearchForm(parentForm, returnToNearest, airportsOnly, initialSearch ?? "", isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);

				results = dlg.results;
				iDialogResult res = dlg.ShowDialog();

				Find.Filter.ResultsType = oldResultsType;
				NavaidLayer.IsCurrentlySearchingForFixes = false;

				if (res == iDialogResult.OK)
				{
					SearchRequest request = dlg.request;

					// Empty text or zero hits re-open the dialog recursively with the last text,
					// and returnToNearest is passed as false on these retries.
					if (request.SearchText.Length < 1)
					{
						iMessageBox.ShowModal(null, "Please enter something to search for.", "Nothing to search for", iMessageBox.Buttons.OK);
						return ObjectsByText(parentForm, request.SearchText, airportsOnly, false, onSelection, isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
					}

					if (results.Count == 0)
					{
						iMessageBox.ShowModal(AppState.MainForm, "No results could be found for your query. Please search again with different terms.", "No results found", iMessageBox.Buttons.OK);
						return ObjectsByText(parentForm, request.SearchText, airportsOnly, false, onSelection, isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
					}

					// With a callback set, a query without spaces that has several hits shows a
					// popup instead. This method then returns an empty list, and the callback runs
					// later from OnItemSelected with the chosen item.
					if (onSelection != null && !request.SearchText.Contains(' ') && results.Count > 1)
					{
						PopupMenu menu = new PopupMenu("Multiple Results", Coordinate.Null, new System.Drawing.Point(), null);

						foreach (GeoSearchable searchResult in results)
						{
							string image;

							switch (searchResult.ObjectType)
							{
								case "Waypoint":
									image = "Fix.png";
									break;
								case "NAVAID":
									image = "Navaid.png";
									break;
								case "NAVAID/Waypoint":
									image = "NavWaypoint.png";
									break;
								default:
									image = "Place.png";
									break;
							}

							if (searchResult.ObjectType == "Waypoint")
								menu.AddItem($"{searchResult.ObjectCode}  {searchResult.ObjectName}", Constants.ImagesDir + image, searchResult, OnItemSelected);
							else
								menu.AddItem($"{searchResult.ObjectName} ({searchResult.ObjectType})", Constants.ImagesDir + image, searchResult, OnItemSelected);
						}

						// Kept in a static field because the menu handler has no other route to
						// the caller's callback; a later search overwrites it.
						selectionCallback = onSelection;
						menu.Show();
						return new GeoSearchable.ResultsList(0);
					}
				}
				else if (res == iDialogResult.Retry)
				{
					// Retry lets the user enter a coordinate by hand, and an invalid one re-opens
					// the search dialog.
					var location = AppServices.AppSettings.EditLocation(null, Coordinate.Null);

					if (!location.IsValid)
						return ObjectsByText(parentForm, dlg.searchText, airportsOnly, returnToNearest, onSelection, isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);

					results.Add(new Find.LatLonSearchResult(location));
					if (onSelection == null)
						Platform.Instance.ExecuteOnNextTick(() => { frmMapEditor.StartFlight(MapForm.MainLat, MapForm.MainLon); });
				}

				dlg.Owner = null;

				if (onSelection != null)
					onSelection(results);

				return results;
			}
			private static void OnItemSelected(Coordinate coordinate, System.Drawing.Point point, GeoSearchable searchResult)
			{
				GeoSearchable.ResultsList newResults = new GeoSearchable.ResultsList();
				newResults.Add(searchResult);
				try
				{
					// Exceptions from the callback are logged instead of propagating into the menu
					// code.
					selectionCallback(newResults);
				}
				catch (Exception error)
				{
					Log.Error("Can't invoke searchResultCallback for {result} becuase {error}", searchResult, error);
				}
			}

			public static void FilteredSearchByText(string searchText, bool includeAirways, Coordinate loc, Coordinate nextLoc, GeoSearchable.ResultsList results, bool alphaSort)
			{
				if (string.IsNullOrEmpty(searchText))
					return;

				// True only when the untrimmed text has at most three characters and ends with a
				// space: "AB " gives true and "ABCD " gives false. This is computed before
				// trimming, since trimming removes that space.
				bool endsWithNumber = searchText.Length > 3 ? false : searchText.EndsWith(" ");

				//Remove any space at the beginning or end
				if (char.IsWhiteSpace(searchText[0]) || char.IsWhiteSpace(searchText[searchText.Length - 1]))
					searchText = searchText.Trim();

				// Measured after trimming, so " AB" counts as two characters and sets alphaOnly.
				bool alphaOnly = searchText.Length < 3;

				_FilteredSearchByText(searchText, endsWithNumber, alphaOnly, includeAirways, loc, nextLoc, results, alphaSort);

			}
		}
	}
}
