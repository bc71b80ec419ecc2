/*
 * Downloads a winds-aloft forecast, stores it, and draws it as wind barbs on the map. Database is
 * a singleton created on first use. It fetches an index, downloads and unzips the data files the
 * index selects, swaps them into the data folder under DataLock, and opens one Region per file.
 * Each Region keeps its file open and caches one hour/altitude plane of two-byte samples, which
 * Wind decodes. MetaData, read from each file's header, turns an altitude and an hours-ahead value
 * into plane indices, using the skew between the forecast time and UTC now. Layer samples the
 * database on a grid spaced for the screen, keeps those samples while the view and query stay the
 * same, and renders them; Database resets it after each install.
 */
namespace lorriRo
{
	using System;
	using System.Globalization;
	using System.Drawing;
	using System.Collections.Generic;
	using System.IO;
	using System.Text.RegularExpressions;
    using System.Threading;

    using lorriRo.Unzip;

	using static lorriRo.Utilities;

	/// <summary>
	/// Holds no state of its own; it only groups the nested types.
	/// </summary>
	public class Winds
	{
		/// <summary>
		/// A single shared instance is reached through Instance. Region data is swapped only while
		/// DataLock is held.
		/// </summary>
		public class Database
		{
			/// <summary>
			/// The %Ext% placeholder is replaced in DownloadFileTry for each requested file.
			/// </summary>
			public static string DownloadURL;

			/// <summary>
			/// Makes GetIndexFileContent report an update even when the downloaded index is
			/// unchanged. It is cleared once a download round starts.
			/// </summary>
			public bool ForceNextUpdate;
			public static string DataFolder;

			/// <summary>
			/// Set by the constructor itself, before the regions are loaded, so that Instance
			/// lookups made during loading find this object.
			/// </summary>
			private static Database instance;

			public static Coordinate1 Resolution;
			public static DateTime LastUpdateTime;
			public DateTime TimeStamp;

			private string folderPath;
			private string indexFilePath;

			/// <summary>
			/// One Region per installed data file. Null means no data is open, and IsReadyForUse is
			/// false.
			/// </summary>
			private Region[] regions;
			/// <summary>
			/// Serialises DisposeAllRegions and the install that replaces the data files and
			/// regions.
			/// </summary>
			public static readonly object DataLock;

			private int hoursAhead;
			private int minutesAhead;

			/// <summary>
			/// Cache of the last region that contained a queried location. IsRgnofInterest tries it
			/// first.
			/// </summary>
			private int currentRegionIndex;
			private Region currentRegion;

			/// <summary>
			/// Result of a lookup: a region index plus the latitude and longitude cell inside that
			/// region, so that later reads skip the search.
			/// </summary>
			public struct IndexResult
			{
				/// <summary>
				/// Both sentinels have a negative RegionIndex (-2 and -1), so IsValid is false and
				/// Database.GetData returns Wind.Null for either one.
				/// </summary>
				public static IndexResult Null;
				public static IndexResult NotFound;

				public uint _Value;

				public int RegionIndex;
				public int LtIndex;
				public int LgIndex;

				public bool IsValid
				{
					get
					{
						return (RegionIndex >= 0);
					}
				}

				public override string ToString()
				{
					return "IndexResult: Rgn=" + RegionIndex + ", Lt=" + LtIndex + ", Lg=" + LgIndex + ".";
				}

				static IndexResult()
				{
					IndexResult result = new IndexResult();
					result.RegionIndex = -2;
					Null = result;

					result = new IndexResult();
					result.RegionIndex = -1;
					NotFound = result;
				}
			}

			private static Action<int> queryMinutesChanged;
			private static Action<Database> databaseUpdated;

			/// <summary>
			/// 15 minutes
			/// </summary>
			private static TimeSpan queryInterval;

			/// <summary>
			/// A sentinel minutes-ahead value that means winds are turned off. IsEnabled tests for
			/// it, and the time-text method shows it as "Forever?".
			/// </summary>
			public static readonly int MaxMinutesAhead;

			public void ForceRefresh()
			{
				ForceNextUpdate = true;
			}

			/// <summary>
			/// Full refresh. It compares the downloaded index with the installed one, downloads and
			/// unzips each selected zip into the temp folder, then installs them. On any exception
			/// it shows an error message and keeps the current data. The temp folder is always
			/// emptied at the end.
			/// </summary>
			public void UpdateDataFiles()
			{
				bool wasTimeStampChanged = false;
				// Ends with a separator: the file paths below are built by concatenation.
				string unzipPath = folderPath + "UnzipTemp" + Path.DirectorySeparatorChar;

				try
				{
					// Stays empty when no index is installed, so any downloaded index counts as
					// different.
					string oldContent = "";
					if (Paths.FileExists(indexFilePath))
					{
						Log.Info("Reading winds index file '{0}'.", indexFilePath);
						using (StreamReader reader = new StreamReader(indexFilePath))
							oldContent = reader.ReadToEnd();
					}
					else
					{
						Log.Warn("Database index file '{0}' does not exist.", indexFilePath);
					}

					// Clears leftovers from an earlier round so that only this round's files are
					// installed.
					Paths.EnsureDirectoryExists(unzipPath);
					Paths.TryDeleteDirectoryContents(unzipPath, false);

					// Get the index file.
					DateTime newTimeStamp;
					string newContent;
					// A false result covers an unchanged index, a failed download and an
					// unreadable index. The method returns early in each case.
					if (!GetIndexFileContent(unzipPath, ref oldContent, out newTimeStamp, out newContent))
					{
						Log.Info("Winds database is already up to date - timestamp remains {0}.", newTimeStamp);
						TimeStamp = newTimeStamp;
						return;
					}

					Log.Info("Downloading new winds database - timestamp = {0}.", newTimeStamp);

					// Cleared before the downloads, so a forced refresh is used up even if no data
					// file arrives.
					ForceNextUpdate = false;

					// Download all wind data files listed in the index file, overwriting any existing.
					wasTimeStampChanged = false;
					// activeFileNames was just refilled from the new index by
					// GetIndexFileTimestamp. Each entry's name part, before the colon, names a zip
					// file on the server.
					foreach (string match in activeFileNames)
					{
						string fname = match.Split(':')[0] + ".zip";
						if (DownloadFileTry(DownloadURL, unzipPath, "", fname, 0))
						{
							wasTimeStampChanged = true;
							string zipFilename = unzipPath + fname;
							UnzipDownloadedFile(zipFilename, unzipPath);
						}
					}
					// With no data file downloaded, the installed files and index are kept, so the
					// next update tries this index again.
					if (!wasTimeStampChanged)
					{
						AppState.MapEventRouter.MessageView.AddMessage(5, "%DBd_dwnlwdsNoFile%");
						return;
					}

					// Copy the index file and the data files into the datafolder.
					InstallDatafiles(unzipPath, folderPath, newTimeStamp, newContent);

					// Reached only after at least one zip has been downloaded and the install has
					// run.
					Log.Info("Downloaded winds db files in '{0}'.", unzipPath);
					AppState.MapEventRouter.MessageView.AddMessage(5, "%DBd_dwnldDone%");
				}
				catch (Exception ex)
				{
					AppState.MapEventRouter.MessageView.AddMessage(5, "%DBd_dwnldWinErr%");
					Log.Warn("Unable to download new winds db files - {0}.", ex);
				}
				finally
				{
					// Runs on every exit path, including the early returns. The passed-in argument
					// list differs from the earlier call that only cleared the contents.
					Paths.TryDeleteDirectoryContents(unzipPath);
				}
			}

			public void DisposeAllRegions()
			{
				// Takes DataLock so that disposal cannot overlap an install.
				Lock.Execute(DataLock, "DisposeAllRegions", new Action(DisposeRegions));
			}

			/// <summary>
			/// Replaces the installed data with the unzipped files. Under DataLock it closes every
			/// region first, so their files are no longer held open. It then empties the data
			/// folder, writes the new index and stamps TimeStamp. Next it moves the data files in
			/// and reopens the regions. Finally it resets the layer grid and raises
			/// DatabaseUpdated. Any exception is logged and swallowed.
			/// </summary>
			public void InstallDatafiles(string unzipPath, string dataFolder, DateTime timeStamp, string indexContent)
			{
                try
                {
                    // The file list is taken before the lock; only *.wx.dat files are installed.
                    string[] filenames = Directory.GetFiles(unzipPath, "*.wx.dat");
                    Lock.Execute(DataLock, "DisposeAllRegions",
                        delegate ()
                        {
                            // Must run before the folder is emptied, because open Region readers
                            // hold the data files.
                            DisposeAllRegions();
                            Paths.TryDeleteDirectoryContents(dataFolder, false);

                            // The index is written after the folder is cleared. If it were written
                            // first, the clear would delete it.
                            StreamWriter index = new StreamWriter(indexFilePath, false);
                            index.Write(indexContent);
                            index.Close();

                            TimeStamp = timeStamp;
                            // If the forecast is more than two days old, the method stops here.
                            // The folder is left holding only the new index, and no regions are
                            // open.
                            TimeSpan age = GetForecastAge();
                            if (age.TotalDays > 2)
                            {
                                Log.Warn("DBG: winds age > 2 days, delete files,  age={0} ts={1}",
                                    Time.UtcNow, TimeStamp);
                                return;
                            }

                            // A failed move is logged and skipped. The remaining files are still
                            // installed.
                            foreach (string path in filenames)
                            {
                                string fname = Paths.GetFileNameFromPath(path);
                                try
                                {
                                    File.Move(path, dataFolder + fname);
                                }
                                catch (Exception)
                                {
                                    Log.Warn("Unable to install winds data file '{0}' into '{1}'.",
                                        path, dataFolder + fname);
                                }
                            }

                            // Rebuilds the regions from the new files. With no usable files the
                            // database stays not ready.
                            InitializeFromDataFiles();

                            // Forces the next Render to rebuild its sample grid from the new data.
                            if (Layer.Instance != null)
								Layer.Instance.ResetQuery();

							if (databaseUpdated != null)
								databaseUpdated(this);
						}
					);
				}
				catch (Exception ex)
				{
					Log.Error("Error installing csv files: drt='{0}' df='{1}' ex={2}.", unzipPath, dataFolder, ex);
				}
			}

			/// <summary>
			/// Keeps the index entries that apply to the current download selection and records
			/// their names in activeFileNames. Each entry has the form name:hours, where hours is
			/// either "H" or a comma list of tokens. An entry without a colon throws here, and the
			/// caller turns that into a malformed-index failure.
			/// </summary>
			private void RemoveFileNamesByLastUnzipFile(List<string> matches)
			{
				activeFileNames.Clear();

				// The selection is the part of DownloadSelections before its first colon. It is
				// empty when there is no colon or the colon comes first, and then only "H" entries
				// are kept.
				string selection = "";
				string selections = AppState.AppSettings.DownloadSelections;
				if (selections != null)
				{
					int colon = selections.IndexOf(':');
					if (colon > 0)
						selection = selections.Substring(0, colon);
				}

				// Walks backwards so RemoveAt does not shift entries still to be visited. As a
				// result, activeFileNames is filled in reverse index order.
				for (int ix = matches.Count - 1; ix >= 0; --ix)
				{
					string[] infoParts = matches[ix].Split(':');
					// An "H" entry is kept whatever the selection is.
					bool fileMatches = (infoParts[1] == "H");
					if (!fileMatches)
					{
						string[] hours = infoParts[1].Split(',');
						for (int hx = 0; hx < hours.Length; ++hx)
						{
							string hr = hours[hx];
							// This is a substring test. With selection "6,12", an entry "A:12,18"
							// is kept because "12" occurs in the selection. A token "2" would also
							// match.
							if (selection.Contains(hr))
							{
								fileMatches = true;
								break;
							}
						}
					}

					if (fileMatches == false)
						matches.RemoveAt(ix);
					else
						activeFileNames.Add(infoParts[0]);
				}
			}

			/// <summary>
			/// Extracts every entry of one downloaded zip into unzipPath. Failures are logged and
			/// not thrown, so one bad zip does not stop the other files.
			/// </summary>
			private void UnzipDownloadedFile(string zipFilename, string unzipPath)
			{
				InflateZipFile xzipfile = new InflateZipFile();

				try
				{
					// OpenZipFile and DecompressZipFile return true on success (as Radar, Manifest and
					// DataUpdateManager read them), so a false result is a failure.
					if (!xzipfile.OpenZipFile(zipFilename))
					{
						Log.ErrorLimited("Cannot decompress zipfile '{0}'.", zipFilename);
						return;
					}

					// Each entry name is checked before extraction, so that a name such as
					// "..\x.wx.dat" cannot write outside the temp folder.
					foreach (FileHeader fheader in xzipfile.ZipDir)
					{
						string fname = unzipPath + fheader.FileName;
						if (!IsEntryInsideFolder(unzipPath, fheader.FileName))
						{
							Log.Error("Skipping zip entry '{0}' outside of '{1}'.", fheader.FileName, unzipPath);
							continue;
						}
						// A failed entry is logged and the loop goes on to the next one.
						if (!xzipfile.DecompressZipFile(fheader, unzipPath, null, true, true))
							Log.Error("Failed to unzip file '{0}'.", fheader.FileName);
					}
				}
				catch (Exception ex)
				{
					Log.Error("Unable to unzip file '{0}' - {1}.", zipFilename, ex);
				}
				finally
				{
					// The zip file is closed on every path, including after an exception.
					if (xzipfile != null)
						xzipfile.CloseZipFile();
				}
			}

			/// <summary>
			/// Resolves both the folder and the entry to full paths, then checks for a prefix
			/// match. A trailing separator is added first, so a folder "Temp" does not prefix-match
			/// "Temp2". The comparison ignores case. Any path error gives false.
			/// </summary>
			private static bool IsEntryInsideFolder(string folder, string entryName)
			{
				try
				{
					string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
					if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
						baseFull += Path.DirectorySeparatorChar;
					string entryFull = Path.GetFullPath(Path.Combine(baseFull, entryName));
					return entryFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
				}
				catch (Exception)
				{
					return false;
				}
			}

			/// <summary>
			/// Downloads winds.index into downloadDest and parses it. It returns true only when the
			/// new index is readable and either differs from oldContent or a refresh was forced.
			/// timeStamp receives the index time, or a fallback value on failure.
			/// </summary>
			private bool GetIndexFileContent(string downloadDest, ref string oldContent, out DateTime timeStamp, out string content)
			{
				content = "";
				// This value is returned as-is when the download fails.
				timeStamp = Time.UtcNow;

				if (DownloadFileTry(DownloadURL, downloadDest, "", "winds.index", 0) == false)
					return false;

				// When no data is open, the installed index is discarded and deleted. An identical
				// download then still triggers a full reinstall.
				if (IsReadyForUse == false)
				{
					if (!string.IsNullOrEmpty(oldContent))
					{
						Log.Warn("Winds index file '{0}' does not exist.", indexFilePath);
						oldContent = "";
						Paths.TryDeleteFile(indexFilePath);
					}
				}
				using (StreamReader reader = new StreamReader(downloadDest + "winds.index"))
					content = reader.ReadToEnd();

				if (GetIndexFileTimestamp(content, out timeStamp) == false)
					return false;

				// Comparison is by whole text, so any change to the index (even one that only adds
				// an entry) starts a new download.
				return ForceNextUpdate || (oldContent != content);
			}

			/// <summary>
			/// Parses the index. The first line must equal indexHeader, the second is a
			/// yyyyMMddHHmmss time, and the third is a count. Entries follow until a blank line or
			/// the end of the text. On success, activeFileNames is refreshed as a side effect.
			/// </summary>
			private bool GetIndexFileTimestamp(string content, out DateTime timestamp)
			{
				bool success = false;
				TextReader reader = null;

				try
				{
					reader = new StringReader(content);

					string magic = reader.ReadLine();
					string timeStampStr = reader.ReadLine();
					// The time is parsed before the header check, so a header mismatch still
					// returns this parsed time.
					DateTime parsedTimestamp = DateTime.ParseExact(timeStampStr, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
					timestamp = parsedTimestamp;
					if (magic != indexHeader)
					{
						Log.WarnLimited("Wind datafile header = '{0}' != '{1}' - forcing update.", magic, indexHeader);
						return false;
					}

					// The count is used only as the list's starting capacity. The loop below, not
					// the count, decides how many entries are read.
					int count = int.Parse(reader.ReadLine());
					List<string> filenames = new List<string>(count);
					for (; ; )
					{
						string line = reader.ReadLine();
						// ReadLine returns null at the end of the text, so both a blank line and
						// the end stop the list.
						if (string.IsNullOrEmpty(line))
							break;

						filenames.Add(line);
					}
					RemoveFileNamesByLastUnzipFile(filenames);
					success = true;
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("Wind Overwrite database index file is mal-formed - {0} - {1}.", ex.Message, content);
					// After any exception, timestamp falls back to the system UTC now and the
					// result is false.
					timestamp = DateTime.UtcNow;
					success = false;
				}

				return success;
			}

			/// <summary>
			/// Fetches one file into destFolder through the shared web cache. Both a false result
			/// and an exception give false after logging, so callers only test the result. fileSize
			/// is not used.
			/// </summary>
			private bool DownloadFileTry(string serverURL, string destFolder, string extFolder, string fileName, long fileSize)
			{
				try
				{
					// The server URL is formed by replacing %Ext% with the lower-cased extFolder
					// followed by fileName.
					if (WebDownloader.RefreshCachedFile(serverURL.Replace("%Ext%", extFolder.ToLower() + fileName), destFolder, fileName, null, null, false))
						return true;

					Log.Warn("Unable to download '{0}'.", fileName);
					return false;
				}
				catch(Exception ex)
				{
					Log.Error("Unable to download from '{0}' to '{1}' ext='{2}' file='{3}' - {4}.", serverURL, destFolder, extFolder, fileName, ex);
					return false;
				}
			}

			/// <summary>
			/// Does nothing until DataFolder has been set (Layer's constructor sets it). The
			/// constructor stores itself in instance, and the time-sync handler is attached only
			/// when that creation happens.
			/// </summary>
			public static void EnsureInitialized()
			{
				if (DataFolder != null && instance == null)
				{
					new Database(DataFolder);
					Time.TimeSyncAdjusted += OnTimeSyncAdjusted;
				}
			}
			/// <summary>
			/// A clock adjustment changes the skew between forecast time and UTC, so the relative
			/// hours are recomputed at once.
			/// </summary>
			static void OnTimeSyncAdjusted()
			{
				UpdateHoursSkew(true);
			}

			/// <summary>
			/// Creates the database on first access. It returns null while DataFolder is unset.
			/// </summary>
			public static Database Instance
			{
				get
				{
					if (instance == null)
						EnsureInitialized();

					return instance;
				}
			}

			/// <summary>
			/// Based on the index timestamp. It is negative if that time lies ahead of the current
			/// UTC.
			/// </summary>
			public TimeSpan GetForecastAge()
			{
				return (Time.UtcNow - TimeStamp);
			}

			/// <summary>
			/// Must match the first line of every index file. GetIndexFileTimestamp rejects any
			/// other value.
			/// </summary>
			private string indexHeader = "*var/winsI";
			/// <summary>
			/// Names of the data files selected from the latest index.
			/// InitializeFromDataFilesInternal opens only files whose names match these.
			/// </summary>
			private List<string> activeFileNames = new List<string>(12);
			/// <summary>
			/// Altitude used by the map layer for its samples.
			/// </summary>
			public Altitude QueryAltitude = Altitude.FromFeet(12000);

			/// <summary>
			/// folderPath must end with a separator, because the index path and the data file paths
			/// are built by concatenation.
			/// </summary>
			private Database(string filepath)
			{
				// Assigned first. InitializeFromDataFiles reaches UpdateHoursSkew, which reads
				// Instance. With instance still null, that read would call EnsureInitialized and
				// construct a second Database.
				instance = this;

				folderPath = filepath;
				Time.TimeSynched += OnTimeSynched;
				indexFilePath = folderPath + "wind.index";
				Paths.EnsureDirectoryExists(filepath);
				InitializeFromDataFiles();
			}

			/// <summary>
			/// On a time sync, the current MetaData's grid and altitude thresholds are recomputed.
			/// </summary>
			void OnTimeSynched()
			{
				MetaData.Initialize();
			}

			/// <summary>
			/// True only when the singleton exists and its regions are open.
			/// </summary>
			public static bool IsReadyForUse
			{
				get
				{
					return (Instance != null) && (Instance.regions != null);
				}
			}

			/// <summary>
			/// Recomputes the current MetaData's relative hours, but only when data is open. forced
			/// bypasses the three-minute throttle in UpdateRelativeHours.
			/// </summary>
			public static void UpdateHoursSkew(bool forced)
			{
				if (IsReadyForUse == true)
					Instance.MetaData.UpdateRelativeHours(forced);
			}

			/// <summary>
			/// Winds count as enabled while data is open and the query is not parked at
			/// MaxMinutesAhead. Disabling parks it there. Enabling calls
			/// SetQueryMinutesAheadToDefault(false).
			/// </summary>
			public static bool IsEnabled
			{
				get
				{
					return IsReadyForUse && (Instance.QueryMinutesAhead < MaxMinutesAhead);
				}
				set
				{
					if (IsEnabled == value)
						return;

					if (value)
						Instance.SetQueryMinutesAheadToDefault(false);
					else
						Instance.QueryMinutesAhead = MaxMinutesAhead;
				}
			}

			/// <summary>
			/// Works from the same minutes-ahead value that the layer queries with.
			/// </summary>
			public DateTime GetUtcQueryTime()
			{
				// Return the utc query time rounded to the nearest 15-min interval.
				DateTime time = Time.UtcNow + TimeSpan.FromMinutes(QueryMinutesAhead);

				// Rounds to the nearest 15-minute mark by adding half an interval plus one tick,
				// then dividing with truncation, so an exact midpoint rounds up. For example,
				// 10:07 becomes 10:14:30 and then 10:00; 10:08 becomes 10:15:30 and then 10:15;
				// 10:07:30 becomes 10:15.
				long numIntervals = (time.Ticks + (queryInterval.Ticks>>1) + 1) / queryInterval.Ticks;
				time = new DateTime(numIntervals * queryInterval.Ticks);
				return time;
			}

			/// <summary>
			/// Chooses a default look-ahead. It is the minutes until departure of the active filed
			/// flight plan, or 30 minutes when no plan is filed. Unless forced, it only replaces a
			/// value of 0.
			/// </summary>
			public void SetQueryMinutesAheadToDefault(bool forced)
			{
				if (IsReadyForUse == false)
					return;

				if (!forced && QueryMinutesAhead != 0)
					return;

				FlightPlan.FiledPlan planP = FlightPlan.FiledPlan.ActivePlan;

				if (planP != null && planP.State == FlightPlan.FiledPlanState.Filed)
				{
					DateTime depTime = planP.DepartureTimeUTC;
					DateTime now = Time.UtcNow;

					// A departure already in the past is clamped to now, so the look-ahead is
					// never negative.
					if (depTime < now)
						depTime = now;

					TimeSpan timeSpan = depTime - now;
					// Math.Round rounds to the nearest whole minute; a departure 95.67 minutes
					// away gives 96.
					QueryMinutesAhead = (int)Math.Round(timeSpan.TotalMinutes);
					return;
				}

				QueryMinutesAhead = 30;
			}

			/// <summary>
			/// Hours and minutes are stored together and kept in step. Setting either one raises
			/// QueryMinutesChanged with the minute value.
			/// </summary>
			public int QueryHoursAhead
			{
				get
				{
					return hoursAhead;
				}
				set
				{
					hoursAhead = value;
					// Setting 2 hours stores 120 minutes.
					minutesAhead = hoursAhead * 60;
					if (queryMinutesChanged != null)
					{
						queryMinutesChanged(minutesAhead);
					}
				}
			}

			public int QueryMinutesAhead
			{
				get
				{
					return minutesAhead;
				}
				set
				{
					minutesAhead = value;
					// Math.Round rounds midpoints to the even number, so 90 minutes gives 2 hours
					// and 150 minutes also gives 2.
					hoursAhead = (int)Math.Round(minutesAhead / 60.0);
					if (queryMinutesChanged != null)
					{
						queryMinutesChanged(minutesAhead);
					}
				}
			}

			/// <summary>
			/// Adds and removes handlers without a lock. CompareExchange installs the combined
			/// delegate only if the field still holds the delegate that was read. Otherwise the
			/// loop retries with the newer one.
			/// </summary>
			public static event Action<int> QueryMinutesChanged
			{
				add
				{
					Action<int> oldEvent;
					Action<int> assumedOldEvent = queryMinutesChanged;
					do
					{
						oldEvent = assumedOldEvent;
						assumedOldEvent = Interlocked.CompareExchange<Action<int>>(ref queryMinutesChanged, (Action<int>)Delegate.Combine(oldEvent, value), assumedOldEvent);

					} while (assumedOldEvent != oldEvent);
				}
				remove
				{
					Action<int> oldEvent;
					Action<int> assumedOldEvent = queryMinutesChanged;
					do
					{
						oldEvent = assumedOldEvent;
						assumedOldEvent = Interlocked.CompareExchange<Action<int>>(ref queryMinutesChanged, (Action<int>)Delegate.Remove(oldEvent, value), assumedOldEvent);

					} while (assumedOldEvent != oldEvent);
				}
			}

			/// <summary>
			/// Initialize the array of regions and their metadata from the data files.
			/// Opens up all file stream to avoid directory queries later.
			/// </summary>
			public void InitializeFromDataFiles()
			{
				// If loading fails, the regions are closed, so a partial load never leaves the
				// database looking ready.
				if (InitializeFromDataFilesInternal() == false)
				{
					bool indexExists = Paths.FileExists(indexFilePath);
					Log.Warn("InitializeFromDataFiles({0}) DataFolderExists={1}.", indexExists, indexFilePath);
					DisposeAllRegions();
				}
			}

            /// <summary>
            /// Opens the installed data files. On a first start, activeFileNames is empty, so it is
            /// filled from the installed index, which also sets TimeStamp. Only files named in that
            /// list are opened. The method fails if none remain, or if the first region's forecast
            /// time is more than 36 hours before now.
            /// </summary>
            private bool InitializeFromDataFilesInternal()
            {
                try
                {
                    // After an install, activeFileNames already holds the new index's names, so
                    // the index file is not reread.
                    if (activeFileNames.Count == 0)
                    {
                        if (Paths.FileExists(indexFilePath) == false)
                            return false;

                        // Initialize overall wind.index timestamp.
                        StreamReader reader = new StreamReader(indexFilePath);
                        string timestampStr = reader.ReadToEnd();
                        reader.Close();
                        // Writes straight into the TimeStamp field and refills activeFileNames.
                        // The return value is ignored.
                        GetIndexFileTimestamp(timestampStr, out TimeStamp);
                    }

                    // The folder listing order decides the region order. regions[0] supplies the
                    // database's MetaData.
                    List<string> datafilenames = new List<string>(Directory.GetFiles(folderPath, "*.wx.dat"));
                    for (int namex = datafilenames.Count - 1; namex >= 0; --namex)
                    {
                        string fname = datafilenames[namex];
                        bool isMatch = false;
                        foreach (string match in activeFileNames)
                        {
                            int del = fname.IndexOf(match);
                            int fnameLength = del + match.Length;
                            // A match must start right after a '/' and end before '.' or '_'. A
                            // file ".../30N100W20X15.wx.dat" matches the name "30N100W20X15", but
                            // "...x30N100W20X15.wx.dat" does not.
                            if (del <= 0 || fname[del - 1] != '/')
                                continue;

                            if (fname[fnameLength] == '.' || fname[fnameLength] == '_')
                            {
                                isMatch = true;
                                break;
                            }
                        }
                        if (!isMatch)
                        {
                            datafilenames.RemoveAt(namex);
                        }
                    }

                    if (datafilenames.Count == 0)
                        return false;

                    // Each Region opens its file and keeps it open until it is disposed.
                    regions = new Region[datafilenames.Count];

                    int regionIndex = 0;
                    foreach (string filepath in datafilenames)
                    {
                        regions[regionIndex++] = new Region(filepath);
                    }

                    // Resets the region cache to the first region and takes that region's MetaData
                    // as the database's own.
                    currentRegion = regions[0];
                    MetaData = regions[0].MetaData;
                    currentRegionIndex = 0;
                    UpdateHoursSkew(true);

                    // HoursSkew is the forecast time minus UTC now, in whole hours. A value below
                    // -36 means the data is more than 36 hours old.
                    if (this.MetaData.HoursSkew < -36)
                    {
                        DisposeAllRegions();
                        return false;
                    }

                    Log.Info("Initialized Wind Db with {0} regions", regions.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.WarnLimited("Initializing DB from data files - {0}.", ex);
                    return false;
                }
            }

			/// <summary>
			/// Raised at the end of InstallDatafiles with the updated database. Its handlers are
			/// added and removed with the same retry loop as QueryMinutesChanged.
			/// </summary>
			public static event Action<Database> DatabaseUpdated
			{
				add
				{
					Action<Database> oldEvent;
					Action<Database> assumedOldEvent = databaseUpdated;
					do
					{
						oldEvent = assumedOldEvent;
						assumedOldEvent = Interlocked.CompareExchange<Action<Database>>(ref databaseUpdated, (Action<Database>)Delegate.Combine(oldEvent, value), assumedOldEvent);

					} while (assumedOldEvent != oldEvent);
				}
				remove
				{
					Action<Database> oldEvent;
					Action<Database> assumedOldEvent = databaseUpdated;
					do
					{
						oldEvent = assumedOldEvent;
						assumedOldEvent = Interlocked.CompareExchange<Action<Database>>(ref databaseUpdated, (Action<Database>)Delegate.Remove(oldEvent, value), assumedOldEvent);

					} while (assumedOldEvent != oldEvent);
				}
			}

			/// <summary>
			/// The first region's header data. Relative hours and the skew are computed on it.
			/// </summary>
			public MetaData MetaData { get; private set; }

			/// <summary>
			/// Stores the region and grid cell for a location so later reads skip the search. A
			/// location outside every region gives NotFound and false.
			/// </summary>
			public bool FindIndexResult(ref Coordinate location, ref IndexResult result)
			{
				if (IsRgnofInterest(location) == false)
				{
					result = IndexResult.NotFound;
					return false;
				}
				// Read after IsRgnofInterest, which may have moved the cache to the region that
				// contains the location.
				result.RegionIndex = currentRegionIndex;

				// Find Lat and Lon Index
				currentRegion.FindLatLonIndex(ref location, out result.LtIndex, out result.LgIndex);

				return true;
			}

			public Wind GetData(IndexResult indices, int hoursAhead, Altitude altitude)
			{
				// Catches both IndexResult.Null and NotFound.
				if (indices.RegionIndex < 0)
					return Wind.Null;

				return regions[indices.RegionIndex].GetData(hoursAhead, altitude, indices.LtIndex, indices.LgIndex);
			}

			/// <summary>
			/// A one-shot lookup. Returns Wind.Null when no data is open or no region contains the
			/// location.
			/// </summary>
			public Wind GetData(int hoursAhead, Altitude altitude, Coordinate location)
			{
				if (regions == null)
					return Wind.Null;

				// First see if Region we found before is matches-else find it.
				if (IsRgnofInterest(location) == false)
					return Wind.Null;

				return currentRegion.GetData(hoursAhead, altitude, location);
			}

			/// <summary>
			/// Looks in the cached region first, then in each other region in turn, wrapping round
			/// to the start. On success the cache moves to the region found. On failure
			/// currentRegion is cleared, so the next call starts again from region 0.
			/// </summary>
			private bool IsRgnofInterest(Coordinate location)
			{
				if (currentRegion == null)
				{
					currentRegionIndex = 0;
					currentRegion = regions[0];
				}

				if (currentRegion.Area.ContainsCoord(location))
					return true;

				// The starting region is not tested again, since it has already failed the check.
				int startIndex = currentRegionIndex;
				int regionIndex = startIndex;
				currentRegion = null;
				Region region;
				do
				{
					++regionIndex;
					if (regionIndex >= regions.Length)
						regionIndex = 0; // wrap around

					if (regionIndex == startIndex)
						return false;

					region = regions[regionIndex];
				}
				while (region.Area.ContainsCoord(location) == false);

				currentRegionIndex = regionIndex;
				currentRegion = region;
				return true;
			}

			/// <summary>
			/// Finds the index in values nearest to minsAhead. The last slot of values stands for
			/// MaxMinutesAhead, and ties go to the lower index. With values {0, 30, 60, Max}: 40
			/// gives index 1, 50 gives index 2, and 45 gives index 1.
			/// </summary>
			public int FindClosestTimeIndex(int minsAhead, int[] values)
			{
				if (minsAhead >= MaxMinutesAhead)
					return values.Length - 1;

				// The slot above the one being tested starts at the sentinel, so the final element
				// of values is never compared by its own value.
				int lastVal = MaxMinutesAhead;
				for (int ix = values.Length - 2; ix >= 0; --ix)
				{
					int currVal = values[ix];
					if (minsAhead >= currVal)
					{
						if ((lastVal - minsAhead) < (minsAhead - currVal))
							return ix + 1;

						return ix;
					}
					lastVal = currVal;
				}

				return 0;
			}

			/// <summary>
			/// Label for a look-ahead. It uses local time rounded to 15 minutes like
			/// GetUtcQueryTime, on a 12-hour clock with an "a" or "p" suffix, and optionally adds
			/// the day and abbreviated month. 13:07 gives "1:00p", and 00:52 gives "1:00a".
			/// </summary>
			public string GetDateTimeTextFromMinutesAhead(int minutesAhead, bool includeDate)
			{
				if (minutesAhead >= MaxMinutesAhead)
					return "Forever?";

				DateTime mtime = Time.Now + TimeSpan.FromMinutes(minutesAhead);
				long mod15 = (mtime.Ticks + (queryInterval.Ticks >> 1) + 1) / queryInterval.Ticks;
				mtime = new DateTime(mod15 * queryInterval.Ticks);

				int hour = mtime.Hour;
				string ampm = "a";
				string datestr = (includeDate ? mtime.ToString(" d-MMM") : "");
				// Midnight shows as 12a and noon as 12p.
				if (hour < 12)
				{
					if (hour == 0)
						hour = 12;
				}
				else
				{
					if (hour > 12)
						hour -= 12;
					ampm = "p";
				}

				return hour + ":" + mtime.Minute.ToString("00") + ampm + datestr;
			}

			/// <summary>
			/// Sets the shared constants before any instance exists. Database.Resolution is the
			/// grid step the layer samples at. Each file uses its own header resolution for
			/// indexing.
			/// </summary>
			static Database()
			{
				DownloadURL = "https://winds.example/" + AppSettings.VersionFolder + "winds%Ext%/";
				queryInterval = TimeSpan.FromMinutes(15);
				MaxMinutesAhead = 999999999;
				Resolution = Coordinate1.FromDegrees(0.5);
				DataLock = new object();
			}

			/// <summary>
			/// Close all of the memory mapped files and other connections to wind data.
			/// When regions == null, the query is not functional.
			/// </summary>
			private void DisposeRegions()
			{
				// Each Region's reader is closed before the array is dropped, so the data files
				// can be deleted or replaced.
				if (regions != null)
				{
					for (int ix = 0; ix < regions.Length; ++ix)
					{
						Region rgn = regions[ix];
						if (rgn != null)
							rgn.Dispose();
					}
					regions = null;
				}
			}
		}

		/// <summary>
		/// Draws the wind barbs. It keeps a grid of samples in row-major order from gridOrigin and
		/// rebuilds it only when the view leaves gridArea, the scale leaves its band, or the query
		/// changes.
		/// </summary>
		public class Layer : Map.VectorLayer, AviationMap.IClickableLayer
		{
			public static bool Enabled;
			private static Layer instance;
			public Data.SectorTree<Obstruction> ActiveDataSet;
			public readonly Data.SectorTree<Obstruction> HighestDetailData;
			/// <summary>
			/// The minimum on-screen distance between barbs, in pixels. It is raised by half at
			/// larger map scales.
			/// </summary>
			private int minSpacingPixels;
			private List<Wind> samples;
			private GeoRectangle gridArea;
			private Altitude gridAltitude;
			private int gridHoursAhead;
			/// <summary>
			/// The scale band the grid was built for. The grid is rebuilt when the map scale leaves
			/// it.
			/// </summary>
			private int minScaleEquiv;
			private int maxScaleEquiv;
			/// <summary>
			/// Grid steps in coordinate base units. They stay whole multiples of
			/// Database.Resolution until a sparse grid is densified.
			/// </summary>
			private int latStep;
			private int lonStep;
			private int lonSkip;
			private int rowCount;
			private int columnCount;
			/// <summary>
			/// The first sample's location. Render walks the grid from here in the same order that
			/// samples were filled.
			/// </summary>
			private Coordinate gridOrigin;
			private List<Wind> previousSamples;

			/// <summary>
			/// The winds-aloft barb layer; the forecast database is opened from dataFolder on first
			/// use. Barbs are kept at least 40 pixels apart.
			/// </summary>
			public Layer(string dataFolder) : base(Map.VectorLayer.Type.Winds)
			{
				// Setting the data folder is what lets Database.Instance be created on first use.
				Winds.Database.DataFolder = dataFolder;
				samples = new List<Wind>();
				previousSamples = new List<Wind>();
				minSpacingPixels = 40;
				Instance = this;
			}

			/// <summary>
			/// The most recently constructed layer. Database.InstallDatafiles calls ResetQuery on
			/// it.
			/// </summary>
			public static Layer Instance
			{
				get
				{
					return instance;
				}
				private set
				{
					instance = value;
				}
			}
			/// <summary>
			/// Returns the shared Database singleton.
			/// </summary>
			public Winds.Database Database
			{
				get
				{
					return Database.Instance;
				}
			}

			/// <summary>
			/// Rebuilds the sample grid for the current view and query. It pads the view, picks
			/// steps that keep barbs apart, snaps the origin, samples the database once per point,
			/// and densifies a sparse grid.
			/// </summary>
			private void UpdateGridData(Map map)
			{
				GeoRectangle extendedArea = map.MapInfo.ExtendedGeoMbr;

				int scaleEquiv = map.MapInfo.ScaleEquiv;
				// The grid is kept while the scale stays within 1/32 of the build scale. At scale
				// 64000 the band is 62000 to 66000.
				int scaleMargin = scaleEquiv >> 5;
				minScaleEquiv = scaleEquiv - scaleMargin;
				maxScaleEquiv = scaleEquiv + scaleMargin;

				Coordinate size = extendedArea.GetSize();
				// The grid area is the extended view padded on each side by 1/16 of its size, with
				// the padding clamped.
				Coordinate1 latDistTotal = Coordinate1.FromBaseUnits(size.Latitude.BaseUnits >> 4);
				Coordinate1 lonDistTotal = Coordinate1.FromBaseUnits(size.Longitude.BaseUnits >> 4);
				latDistTotal.BaseUnits = MathUtil.Clamp(latDistTotal.BaseUnits, 983040, 353894400);
				lonDistTotal.BaseUnits = MathUtil.Clamp(lonDistTotal.BaseUnits, 983040, 353894400);
				gridArea = new GeoRectangle(
					new Coordinate(extendedArea.MinCoordinate.Latitude - latDistTotal, extendedArea.MinCoordinate.Longitude - lonDistTotal),
					new Coordinate(extendedArea.MaxCoordinate.Latitude + latDistTotal, extendedArea.MaxCoordinate.Longitude + lonDistTotal));
				// Normalize brings corners that the padding moved out of range back into range.
				gridArea.MaxCoordinate.Normalize();
				gridArea.MinCoordinate.Normalize();

				int step = Database.Resolution.BaseUnits;
				latStep = step;
				lonStep = step;
				lonSkip = 1;
				Coordinate1 width = gridArea.GetWidth();
				Coordinate1 height = gridArea.GetHeight();

				// Find the latitude step that keeps the barbs apart on screen.
				Coordinate latLon = map.MapInfo.CenterLocation;
				latLon.Latitude += Database.Resolution;
				int centX, centY;
				// Projects a point one resolution step north of the map centre. Its pixel distance
				// from the screen centre is the on-screen size of one step.
				map.Projection.CoordToScreenXY(latLon, out centX, out centY);
				double distFromCenter = MathUtil.DistanceBetweenPoints(Constants.Width >> 1, Constants.Height >> 1, centX, centY);
				double winLatLonWidth = distFromCenter;

				int minSpacing = minSpacingPixels;
				// A larger spacing of 60 pixels is used at scales up to 3500000.
				if (map.MapInfo.Scale <= 3500000)
					minSpacing = (minSpacing * 3) >> 1;

				// Adds grid steps until the barbs would be at least minSpacing apart. If one 0.5
				// degree step is 15 pixels and minSpacing is 40, the sum runs 15, 30, 45, so
				// latStep becomes three steps.
				while (winLatLonWidth < minSpacing)
				{
					winLatLonWidth += distFromCenter;
					latStep += step;
				}

				// Same for the longitude step.
				latLon = map.MapInfo.CenterLocation;
				latLon.Longitude += Database.Resolution;
				map.Projection.CoordToScreenXY(latLon, out centX, out centY);
				distFromCenter = MathUtil.DistanceBetweenPoints(Constants.Width >> 1, Constants.Height >> 1, centX, centY);
				winLatLonWidth = distFromCenter;
				while (winLatLonWidth < minSpacing)
				{
					winLatLonWidth += distFromCenter;
					lonStep += step;
					++lonSkip;
				}

				// The extra 3 rows and columns cover the snapped origin and the partly covered
				// edges.
				rowCount = 3 + height.BaseUnits / latStep;
				columnCount = 3 + width.BaseUnits / lonStep;

				// Integer division snaps the origin to a multiple of the step, truncating toward
				// zero, so the grid lines stay fixed as the view pans.
				Coordinate1 latStart = Coordinate1.FromBaseUnits(gridArea.MinCoordinate.Latitude.BaseUnits / latStep * latStep);
				Coordinate1 lonStart = Coordinate1.FromBaseUnits(gridArea.MinCoordinate.Longitude.BaseUnits / lonStep * lonStep);
				gridOrigin = new Coordinate(latStart, lonStart);
				latLon = gridOrigin;
				Coordinate1 rowStart = gridOrigin.Longitude;

				samples.Clear();

				// Sparse grids get their samples replicated onto a finer grid.
				int factor = 1;
				// A grid of fewer than 90 samples gets finer spacing: a factor of 2 above 45
				// samples, otherwise 4.
				int sampleCount = rowCount * columnCount;
				if (sampleCount < 90)
				{
					if (sampleCount > 45)
						factor = 2;
					else
						factor = 4;
				}

				for (int row = 0; row < rowCount; ++row)
				{
					latLon.Longitude = rowStart;

					for (int col = 0; col < columnCount; ++col)
					{
						Wind wind = this.Database.GetData(QueryHoursAhead, QueryAltitude, latLon);
						samples.Add(wind);
						latLon.Longitude.BaseUnits += lonStep;
						// Longitudes past the upper bound wrap round by one full circle.
						if (latLon.Longitude.BaseUnits > 353894400)
							latLon.Longitude.BaseUnits -= 707788800;
					}
					latLon.Latitude.BaseUnits += latStep;
				}

				if (factor != 1)
				{
					Wind[] windsFromSamples = samples.ToArray();
					// Holds one widened row. Each wind is repeated factor times across.
					Wind[] newSamples = new Wind[columnCount * factor];
					samples.Clear();
					int inWind = 0;
					for (int row = 0; row < rowCount; ++row)
					{ // vertical
						for (int col = 0; col < columnCount; ++col)
						{ // horizontal
							Wind wind = windsFromSamples[inWind++];
							for (int rep = 0; rep < factor; ++rep)
								newSamples[col * factor + rep] = wind;
						}

						// AddRange copies the row's values, so newSamples can be overwritten for
						// the next row. Each row is added factor times. A 6 by 8 grid of 48
						// samples becomes 12 by 16 with 192 samples.
						for (int rep = 0; rep < factor; ++rep)
							samples.AddRange(newSamples);
					}

					// The counts grow and the steps shrink by the same factor, so Render places
					// the repeated samples between the original points.
					rowCount *= factor;
					columnCount *= factor;
					latStep /= factor;
					lonStep /= factor;
				}

				// Recorded so that Render can tell when the altitude or hours ahead have changed.
				gridHoursAhead = QueryHoursAhead;
				gridAltitude = QueryAltitude;
			}

			/// <summary>
			/// These properties read the query settings from the database singleton, so the layer
			/// keeps no copy of its own.
			/// </summary>
			public Altitude QueryAltitude
			{
				get
				{
					return Winds.Database.Instance.QueryAltitude;
				}
			}

			public int QueryHoursAhead
			{
				get
				{
					return Winds.Database.Instance.QueryHoursAhead;
				}
			}

			public int QueryMinutesAhead
			{
				get
				{
					return Winds.Database.Instance.QueryMinutesAhead;
				}
			}

			/// <summary>
			/// Clears the area and sets the scale band to 0..0, so the next Render finds the view
			/// outside it and rebuilds.
			/// </summary>
			public void ResetQuery()
			{
				gridArea = default(GeoRectangle);
				minScaleEquiv = maxScaleEquiv = 0;
			}

			/// <summary>
			/// Draws nothing when the layer is off or winds are disabled. Otherwise it may rebuild
			/// the grid, then draws a barb and a dot at each sample point that holds data.
			/// </summary>
			public override void Render(Map map)
			{
				if (Enabled == false)
				{
					return;
				}

				if (Winds.Database.IsEnabled == false)
				{
					return;
				}

				// Any of these three conditions makes the cached samples stale.
				bool outsideScale = (map.MapInfo.ScaleEquiv < minScaleEquiv) || (map.MapInfo.ScaleEquiv > maxScaleEquiv);
				bool queryChanged = gridAltitude != QueryAltitude || gridHoursAhead != QueryHoursAhead;
				if ((gridArea.Encloses(map.MapInfo.ExtendedGeoMbr) == false) || outsideScale || queryChanged)
					UpdateGridData(map);

				Coordinate latLon = gridOrigin;
				Coordinate1 rowStart = gridOrigin.Longitude;
				// Above scale 3500000, smaller barbs are drawn.
				bool isSmall = map.MapInfo.Scale > 3500000;

				ThemedPen pen;
				if (AviationMap.Instance.MapModeType == AviationMap.ModeType.VFR)
					pen = (map.IsNightMode ? MapStyleCatalog.LighterGrayPen2 : MapStyleCatalog.BlackPen4);
				else if (map.IsNightMode)
					pen = MapStyleCatalog.LighterGrayPen2;
				else
					pen = MapStyleCatalog.BlackPen2;

				ThemeBrush brush = (AppState.IsNightMode ? ColorPalette.GrayLighter2 : ColorPalette.Black);

				double longHashP = isSmall ? 10 : 18;
				double longHashM = isSmall ? -5 : -7;
				double longHash = isSmall ? 5 : 10;
				double shortHashM = isSmall ? -2.5 : -4.0;
				double shortHashP = isSmall ? 4 : 8;
				int maxLength = isSmall ? 22 : 42;
				int staffLength = isSmall ? 8 : 16;

				int dotRadius = 3;
				int dotSize = dotRadius * 2;
				ThemeBrush dotBrush = (map.IsNightMode ? ColorPalette.GrayLighter2 : ColorPalette.Black);
				Graphics g = map.ImageManager.BaseImageG;

				int sampleIndex = 0;
				// The full layout draws everything 1.5 times larger. The integer lengths use
				// *3>>1.
				if (Constants.IsCompactLayout == false)
				{
					staffLength = (staffLength * 3) >> 1;
					maxLength = (maxLength * 3) >> 1;
					longHashP *= 1.5;
					longHashM *= 1.5;
					longHash *= 1.5;
					shortHashM *= 1.5;
					shortHashP *= 1.5;
				}

				for (int ix = 0; ix < rowCount; ++ix)
				{
					latLon.Longitude = rowStart;

					for (int jx = 0; jx < columnCount; ++jx)
					{
						// samples is consumed in the same row-major order UpdateGridData used to
						// fill it, so the index matches the location.
						Wind wind = samples[sampleIndex++];
						if (wind.IsNull == false)
						{
							int x, y;
							map.Projection.CoordToScreenXY(latLon, out x, out y);
							int encodedSpeed = wind.EncodedSpeed;
							// The shaft grows with speed but is capped. In the full layout at the
							// larger map scale, the staff is 24 and the cap is 63, so 20 knots
							// would give 24 + 40 = 64, capped to 63.
							int length = (isSmall ? staffLength + encodedSpeed : staffLength + 2 * encodedSpeed);
							if (length > maxLength)
								length = maxLength;

							Angle direction = wind.Direction;
							int barbDirection = 0;
							// The barb is turned by the map rotation and kept within 0 to 359
							// degrees. An invalid direction draws with speed 0.
							if (direction.IsValid)
							{
								barbDirection = direction.Degrees360;
								if (map.MapInfo.Rotation.Degrees != 0)
								{
									barbDirection += map.MapInfo.Rotation.Degrees360;
									if (barbDirection >= 360)
										barbDirection -= 360;
								}
							}
							else
								encodedSpeed = 0;

							Weather.WindBarbRenderer.DrawWindShaft(encodedSpeed, 0, barbDirection, false, length,
								new Point(x, y), longHashP, longHashM, longHash, shortHashM, shortHashP,
								pen, brush, null, g);
							map.ImageManager.BaseImageG.FillEllipse((SolidBrush)dotBrush, x - dotRadius, y - dotRadius, dotSize, dotSize);
						}
						// Advanced for every cell, including empty ones, so the locations stay
						// aligned with the samples.
						latLon.Longitude.BaseUnits += lonStep;
						if (latLon.Longitude.BaseUnits > 353894400)
							latLon.Longitude.BaseUnits -= 707788800;
					}
					latLon.Latitude.BaseUnits += latStep;
				}
			}

			/// <summary>
			/// The layer always offers metadata. Both GetMetaData overloads return a list that
			/// wraps this layer, whatever the area or line.
			/// </summary>
			public bool HasMetaData
			{
				get
				{
					return true;
				}
			}

			public Data.MetaDataResult.List GetMetaData(GeoRectangle area)
			{
				return new Data.MetaDataResult.List(this);
			}

			public Data.MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
			{
				return new Data.MetaDataResult.List(this);
			}

		}

		/// <summary>
		/// Header data of one region file. It holds the coverage, grid spacing, forecast hours and
		/// altitude levels, plus tables built from them for fast index lookups.
		/// </summary>
		public class MetaData
		{
			public DateTime DbDateTime = DateTime.MinValue;
			public Coordinate1 MinLatitude;
			public Coordinate1 MinLongitude;
			public Coordinate1 MaxLatitude;
			public Coordinate1 MaxLongitude;
			public List<int> HoursAhead = new List<int>();

			/// <summary>
			/// Same as HoursAhead, but relative to current Utc (i.e. 3, NOT current Utc hour + 3)
			/// </summary>
			public List<int> RelativeHoursAhead = new List<int>();
			/// <summary>
			/// Sums of neighbouring relative hours, which are twice their midpoints. Comparing them
			/// with twice the requested hours avoids fractions.
			/// </summary>
			public List<int> RelativeHoursAheadThresholds_2 = new List<int>();
			/// <summary>
			/// -9999 differs from any real skew, so the first UpdateRelativeHours always writes the
			/// lists.
			/// </summary>
			public int HoursSkew = -9999;
			public Size GridSize;

			private Coordinate1 resolution;

			/// <summary>
			/// Cached by the Resolution setter, so FindLatLonIndex can multiply instead of divide.
			/// </summary>
			public double InverseResolutionBU;
			public Coordinate1 HalfResolution;

			public List<int> AltitudesFeet = new List<int>();
			public List<int> AltitudeThresholds = new List<int>();

			/// <summary>
			/// The next time UpdateRelativeHours may run without being forced.
			/// </summary>
			public Time TimeForNextUpdate;

			/// <summary>
			/// The threshold of the last altitude index returned. With int.MinValue, the first
			/// lookup always scans.
			/// </summary>
			private int lastThreshold = int.MinValue;
			/// <summary>
			/// File offset of the first wind sample, stored at the end of the header.
			/// </summary>
			public int DataStartPosition;

			private int lastAltIndex;

			public GeoRectangle Coverage
			{
				get
				{
					return new GeoRectangle(new Coordinate(MinLatitude, MinLongitude), new Coordinate(MaxLatitude, MaxLongitude));
				}
				set
				{
					MinLatitude = value.MinCoordinate.Latitude;
					MinLongitude = value.MinCoordinate.Longitude;
					MaxLatitude = value.MaxCoordinate.Latitude;
					MaxLongitude = value.MaxCoordinate.Longitude;
				}
			}

			/// <summary>
			/// Returned as an absolute value, unlike Height.
			/// </summary>
			public Coordinate1 Width
			{
				get
				{
					Coordinate1 width = Coordinate1.FromBaseUnits(MaxLongitude.BaseUnits - MinLongitude.BaseUnits);
					if (width.BaseUnits < 0)
						width.BaseUnits *= -1;

					return width;
				}
			}

			public Coordinate1 Height
			{
				get
				{
					return Coordinate1.FromBaseUnits(MaxLatitude.BaseUnits - MinLatitude.BaseUnits);
				}
			}

			/// <summary>
			/// Determines how many sample points we have in a region.
			/// </summary>
			public Coordinate1 Resolution
			{
				get
				{
					return resolution;
				}
				set
				{
					resolution = value;
					HalfResolution = Coordinate1.FromBaseUnits(resolution.BaseUnits >> 1);
					InverseResolutionBU = 1.0 / value.BaseUnits;
				}
			}

			/// <summary>
			/// Returns the first altitude index whose threshold is at or above altFeet, or the last
			/// index when none is. With altitudes {3000, 6000, 9000, 12000}, 8000 feet gives index
			/// 2. A repeated altitude between the previous and last thresholds reuses the cached
			/// index without scanning.
			/// </summary>
			public int FindAltIndex(int altFeet)
			{
				if (altFeet < lastThreshold)
				{
					// Check whether the last index still applies.
					if (lastAltIndex < 1)
						return lastAltIndex;

					if (altFeet > AltitudeThresholds[lastAltIndex - 1])
						return lastAltIndex;
				}

				int count = AltitudeThresholds.Count;
				// lastAltIndex is the loop variable, so the cache is updated as a side effect of
				// the scan.
				for (lastAltIndex = 0; lastAltIndex < count; ++lastAltIndex)
				{
					lastThreshold = AltitudeThresholds[lastAltIndex];
					if (altFeet <= lastThreshold)
					{
						return lastAltIndex;
					}
				}
				return lastAltIndex;
			}

			/// <summary>
			/// Must run after the header fields are set, because both the grid size and the
			/// thresholds are derived from them.
			/// </summary>
			public void Initialize()
			{
				// Span divided by spacing, truncated. A 20 degree width at 0.5 degree spacing
				// gives 40 columns.
				GridSize = new Size((int)(Width / Resolution), (int)(Height / Resolution));

				AltitudeThresholds.Clear();

				int int_cnt;
				// Thresholds are the midpoints between neighbouring altitudes: {3000, 6000, 9000,
				// 12000} gives {4500, 7500, 10500}.
				for (int_cnt = 0; int_cnt < AltitudesFeet.Count - 1; ++int_cnt)
				{
					int val = (AltitudesFeet[int_cnt] + AltitudesFeet[int_cnt + 1]) / 2;
					AltitudeThresholds.Add(val);
				}
			}

			/// <summary>
			/// Converts the forecast hours into hours from UTC now. This runs at most every three
			/// minutes unless forced or not yet computed.
			/// </summary>
			public void UpdateRelativeHours(bool forced)
			{
				if (RelativeHoursAheadThresholds_2.Count > 0 && forced == false && Time.ApplicationTime < TimeForNextUpdate)
					return;

				TimeForNextUpdate = Time.ApplicationTime + Time.FromMinutes(3);
				
				int skew; // this is the hours skew applied to wind data

				{
					// The skew is the forecast time minus UTC now, rounded to whole hours. A
					// forecast made 2 hours ago gives -2, which turns hours {0, 3, 6, 9} into {-2,
					// 1, 4, 7} and thresholds {-1, 5, 11}.
					TimeSpan skewTs = DbDateTime - Time.UtcNow;
					skew = (int)Math.Round(skewTs.TotalHours);
					// A forecast more than 4 hours ahead of the clock makes the app's UTC take the
					// forecast time, and the skew is recomputed.
					if (skew > 4)
					{
						Log.WarnLimited("Something is wrong - LocalUtc hour offset is {0} > 4 - now={1} db={2}", skew, Time.UtcNow, DbDateTime);

						// If in this state, query is off because LocalUtc time is off.
						// Perhaps actual Utc time is more reliable.
						DateTime actualUtc = DbDateTime;
						Time.SetActualUTC("UpdateRelativeHours", actualUtc);
						skewTs = DbDateTime - Time.UtcNow;
						skew = (int)Math.Round(skewTs.TotalHours);
						Log.WarnLimited("Trying ActualUTC instead - LocalUtc skew is now {0} - now={1}", skew, Time.UtcNow);
					}
				}

				List<int> relativeHours = new List<int>(HoursAhead.Count);
				List<int> thresholds_2 = new List<int>(HoursAhead.Count - 1);
				foreach (int hour in HoursAhead)
					relativeHours.Add(hour + skew);
				for (int ix = 0; ix < relativeHours.Count - 1; ++ix)
				{
					int threshold = relativeHours[ix] + relativeHours[ix + 1];
					thresholds_2.Add(threshold);
				}

				// Test if skew has changed.
				if (HoursSkew != skew)
				{
					// The lists are replaced only when the skew changes, and then as new objects,
					// so readers never see a half-filled list.
					HoursSkew = skew;

					// Ok, write them.
					RelativeHoursAhead = relativeHours;
					RelativeHoursAheadThresholds_2 = thresholds_2;
				}
			}

			/// <summary>
			/// Find index closest to preferred relative hrs ahead.
			/// Relative hrs ahead relies on the DB Dt being correct.
			/// </summary>
			public int FindClosestTimeIndexRelativeToLocalUTC(int relHrsAhead)
			{
				// Returns the first slot whose doubled midpoint is at or above twice the request.
				// With thresholds {-1, 5, 11}, 2 hours gives 4, so slot 1; 3 hours gives 6, so
				// slot 2.
				int relHrsx2 = 2 * relHrsAhead;
				int count = RelativeHoursAheadThresholds_2.Count;
				for (int ix = 0; ix < count; ++ix)
				{
					int threshold = RelativeHoursAheadThresholds_2[ix];
					if (relHrsx2 <= threshold)
						return ix;
				}
				// Beyond the last threshold, the last forecast hour is used.
				return count;
			}

			/// <summary>
			/// Both lookups need an exact match and return -1 when the value is absent.
			/// </summary>
			public int GetHrsIndex(int hrs)
			{
				for (int ix = 0; ix < HoursAhead.Count; ++ix)
				{
					if (HoursAhead[ix] == hrs)
						return ix;
				}

				return -1;
			}

			public int GetElevIndex(int elev)
			{
				for (int ix = 0; ix < AltitudesFeet.Count; ++ix)
				{
					if (AltitudesFeet[ix] == elev)
						return ix;
				}

				return -1;
			}

			public string GeoDescription
			{
				get
				{
					return GetGeoDescription(MinLatitude, MinLongitude, Width, Height);
				}
			}

			/// <summary>
			/// Builds a text such as "30N100W20x15" from the south-west corner, width and height.
			/// The region filename parser upper-cases names, so the lowercase x still matches.
			/// </summary>
			public static string GetGeoDescription(Coordinate1 minLt, Coordinate1 minLg, Coordinate1 width, Coordinate1 height)
			{
				double deg = Math.Abs(minLt.Degrees);
				string ltDesc = deg.ToString("00");
				if (minLt.BaseUnits < 0)
					ltDesc += "S";
				else
					ltDesc += "N";
				deg = Math.Abs(minLg.Degrees);
				ltDesc += deg.ToString("000");
				if (minLg.BaseUnits < 0)
					ltDesc += "W";
				else
					ltDesc += "E";
				ltDesc += width.Degrees.ToString() + "x" + (height.Degrees).ToString();
				return ltDesc;
			}

			/// <summary>
			/// Field order must match Deserialize exactly.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(DbDateTime.Ticks);
				GeoRectangle coverage = Coverage;
				coverage.Serialize(writer);
				writer.Write(Resolution.BaseUnits);
				writer.Write(HoursAhead.Count);

				foreach (int hrs in HoursAhead)
					writer.Write(hrs);

				writer.Write(AltitudesFeet.Count);
				foreach (int feet in AltitudesFeet)
					writer.Write(feet);

				// The data begins right after the int that records this offset.
				DataStartPosition = (int)writer.BaseStream.Position + sizeof(int);
				writer.Write(DataStartPosition);
			}

			/// <summary>
			/// Copies the fields that are serialized. The derived tables are left empty until
			/// Initialize and UpdateRelativeHours run on the copy.
			/// </summary>
			public MetaData Copy()
			{
				MetaData copy = new MetaData();
				copy.DbDateTime = DbDateTime;
				copy.Coverage = Coverage;
				copy.Resolution = Resolution;
				copy.HoursAhead = new List<int>(HoursAhead);
				copy.AltitudesFeet = new List<int>(AltitudesFeet);

				return copy;
			}

			public static MetaData Deserialize(BinaryReader reader)
			{
				MetaData data = new MetaData();
				data.DbDateTime = new DateTime(reader.ReadInt64());
				data.Coverage = GeoRectangle.Deserialize(reader);
				data.Resolution = Coordinate1.FromBaseUnits(reader.ReadInt32());

				// Get HrsAhead List.
				int count = reader.ReadInt32();
				data.HoursAhead = new List<int>();
				for (int ix = 0; ix < count; ++ix)
					data.HoursAhead.Add(reader.ReadInt32());

				// Get Elevs List.
				int altitudeCount = reader.ReadInt32();
				data.AltitudesFeet = new List<int>();
				for (int ix = 0; ix < altitudeCount; ++ix)
					data.AltitudesFeet.Add(reader.ReadInt32());

				// Region seeks from this stored offset and does not use the reader's current
				// position.
				data.DataStartPosition = reader.ReadInt32();

				return data;
			}
		}

		/// <summary>
		/// One open data file. The stream stays open so that planes can be read on demand into
		/// readBuffer. Dispose releases it.
		/// </summary>
		public class Region
		{
			public string Filename;
			public string Filepath;

			/// <summary>
			/// Hours and altitude of the plane now held in readBuffer. A change in either one
			/// triggers a re-read.
			/// </summary>
			private int lastHoursAhead = int.MinValue;
			private Altitude lastAltitude = Altitude.Null;

			public MetaData MetaData;
			public GeoRectangle Area;

			// The next set of parameters are pre-calculated to save time.
			private int numDataPerHrsGroup;
			/// <summary>
			/// The number of samples in one altitude plane and in one forecast hour. Both are used
			/// to compute file offsets.
			/// </summary>
			private int numDataPerAltGroup;
			private int widthInData;

			// read only file buff info.
			private const int BytesPerSample = 2;
			/// <summary>
			/// Holds one hour/altitude plane: a speed byte and a direction byte per grid cell, row
			/// by row.
			/// </summary>
			private byte[] readBuffer;
			private BinaryReader reader;

			/// <summary>
			/// These fields are written by the coordinate GetData on every call.
			/// </summary>
			private int lonIndex;
			private int latIndex;

			/// <summary>
			/// Running total of buffer bytes across all regions. It is never decreased here.
			/// </summary>
			static int totalBufferBytes;

			public Region()
			{
			}
			public override string ToString()
			{
				return "Winds.Region Filename=" + Filename + "(handle closed)";
			}

			/// <summary>
			/// Opens the file and reads its header. The area comes from the filename, not from the
			/// header coverage.
			/// </summary>
			public Region(string filepath)
			{
				Filepath = filepath;
				Filename = Path.GetFileName(filepath);
				FileStream stream = new FileStream(Filepath, FileMode.Open, FileAccess.Read);
				reader = new BinaryReader(stream);
				MetaData = MetaData.Deserialize(reader);
				MetaData.Initialize();
				// Sized for one plane, which FindIndexFromAlt refills whenever the hours or
				// altitude change.
				readBuffer = new byte[2 * MetaData.GridSize.Width * MetaData.GridSize.Height]; // two bytes per hr/lat/lon/alt
				totalBufferBytes += readBuffer.Length;
				widthInData = MetaData.GridSize.Width;
				numDataPerAltGroup = widthInData * MetaData.GridSize.Height;
				numDataPerHrsGroup = numDataPerAltGroup * MetaData.AltitudesFeet.Count;
				// Returns GeoRectangle.Null if the name does not match the pattern.
				Area = GetRegionRectangleFromFilename(Filename);

				// extending region area by half of grid spacing.
				Area.MinCoordinate.Latitude.BaseUnits -= 491520;
				Area.MinCoordinate.Longitude.BaseUnits -= 491520;
				Area.MaxCoordinate.Latitude.BaseUnits += 491520;
				Area.MaxCoordinate.Longitude.BaseUnits += 491520;
			}

			public void Dispose()
			{
				// Close reader file io object.
				if (reader != null)
				{
					reader.Close();
					reader = null;
				}
				readBuffer = null;
			}

			/// <summary>
			/// Returns the lat/lon "box" for the filename, else returns GeoRectangle.Null.
			/// </summary>
			private GeoRectangle GetRegionRectangleFromFilename(string file)
			{
				// Upper-casing lets lowercase hemisphere letters and a lowercase x match.
				file = file.ToUpper();
				// Groups are whole degrees: latitude, N or S, longitude, E or W, width, height.
				// "30N100W20X15" gives the corners (30, -100) and (44.5, -80.5).
				Regex regEx = new Regex(@"(\d\d)([NS])(\d\d\d)([EW])(\d+)X(\d+)");
				Match match = regEx.Match(file);
				{
					if (match.Success)
					{
						int minLat = int.Parse(match.Groups["1"].Value);
						if (match.Groups["2"].Value == "S")
							minLat = -minLat;
						int minLon = int.Parse(match.Groups["3"].Value);
						if (match.Groups["4"].Value == "W")
							minLon = -minLon;
						int widthDeg = int.Parse(match.Groups["5"].Value);
						int heightDeg = int.Parse(match.Groups["6"].Value);
						GeoRectangle rect = new GeoRectangle
							(
								 Coordinate.FromDegrees(minLat, minLon),
								 Coordinate.FromDegrees(minLat + (heightDeg - 0.5), minLon + (widthDeg - 0.5))
							);
						return rect;
					}
				}
				return GeoRectangle.Null;
			}

			/// <summary>
			/// Reads one sample from the cached plane using a cell index from FindIndexResult. The
			/// plane is reloaded first if the hours or altitude differ from the cached ones.
			/// </summary>
			public Wind GetData(int hoursAhead, Altitude altitude, int ltIndex, int lgIndex)
			{
				if (hoursAhead != lastHoursAhead || altitude._Feet != lastAltitude._Feet)
				{
					FindIndexFromAlt(hoursAhead, altitude); // may change last hours and/or last altitude
				}
				// A 40-column grid at cell (3, 5) gives sample 125, read from bytes 250 and 251.
				int dataPos = ltIndex * widthInData + lgIndex; // lgIdxMin == 0, ltIdxMin == 0
				dataPos <<= 1; // two bytes per wind group

				return new Wind(readBuffer[dataPos], readBuffer[dataPos + 1]);
			}

			public Wind GetData(int hoursAhead, Altitude altitude, Coordinate loc)
			{
				if (hoursAhead != lastHoursAhead || altitude._Feet != lastAltitude._Feet)
				{
					FindIndexFromAlt(hoursAhead, altitude); // may change last hours and/or last altitude
				}
				// Stores the cell in latIndex and lonIndex.
				FindLatLonIndex(ref loc, out latIndex, out lonIndex);

				int dataPos = (latIndex * widthInData + lonIndex);
				dataPos <<= 1; // two bytes per wind group

				return new Wind(readBuffer[dataPos], readBuffer[dataPos + 1]);
			}

			// Read the buffer for the given hours and altitude.
			private void FindIndexFromAlt(int hrs, Altitude alt)
			{
				try
				{
					// Relative hours are built on first use, in case nothing has computed them
					// yet.
					if (MetaData.RelativeHoursAheadThresholds_2.Count == 0)
					{
						var meta = MetaData;
						meta.UpdateRelativeHours(true);
					}

					// The hours and altitude are recorded before the read, so a failed read is not
					// retried until they change.
					lastHoursAhead = hrs;
					lastAltitude = alt;
					int altIndex = MetaData.FindAltIndex(alt.Feet);
					int hrsIndex = MetaData.FindClosestTimeIndexRelativeToLocalUTC(hrs);
					// Offset of the plane. With 12 samples per plane and 5 altitudes, hours slot 2
					// and altitude 3 give (120 + 36) * 2 = 312 bytes past the data start.
					int currDataPos = MetaData.DataStartPosition + (((hrsIndex * numDataPerHrsGroup) + (altIndex * numDataPerAltGroup)) * 2);
					reader.BaseStream.Seek(currDataPos, SeekOrigin.Begin);
					reader.BaseStream.Read(readBuffer, 0, readBuffer.Length);
				}
				catch (Exception ex)
				{
					Log.Error("Error From reading data at hrs={0} elev={1} error={2}.", hrs, alt, ex);
				}
			}

			/// <summary>
			/// Reads a single sample straight from the file. It bypasses readBuffer and leaves it
			/// as it is.
			/// </summary>
			public Wind GetDataFromFile(int latIndex, int lonIndex, int hrsIndex, int altIndex)
			{
				int dataPos = MetaData.DataStartPosition + ((((hrsIndex * numDataPerHrsGroup) + (altIndex * numDataPerAltGroup)) +
																(latIndex * widthInData) + lonIndex) * 2);

				reader.BaseStream.Seek(dataPos, SeekOrigin.Begin);
				return Wind.Deserialize(reader);
			}

			/// <summary>
			/// Adding half a grid step before the truncating conversion picks the nearest grid
			/// point. 0.6 steps from the minimum gives cell 1, and 0.4 steps gives cell 0.
			/// </summary>
			public void FindLatLonIndex(ref Coordinate loc, out int ltIndex, out int lgIndex)
			{
				Coordinate1 latDiff = (loc.Latitude - MetaData.MinLatitude + MetaData.HalfResolution);
				ltIndex = (int)(latDiff.BaseUnits * MetaData.InverseResolutionBU);
				Coordinate1 lonDiff = (loc.Longitude - MetaData.MinLongitude + MetaData.HalfResolution);
				lgIndex = (int)(lonDiff.BaseUnits * MetaData.InverseResolutionBU);
			}
		}

		/// <summary>
		/// A two-byte sample. The speed in knots is stored as-is, and the direction is stored as a
		/// count of two-degree units.
		/// </summary>
		public struct Wind
		{
			/// <summary>
			/// Speed 0xff marks a cell with no data.
			/// </summary>
			public static readonly Wind Null = new Wind(0xff, 0xff);

			/// <summary>
			/// EncodedSpeed is 0..254 knots where 255 is invalid speed.
			/// </summary>
			public byte EncodedSpeed;
			/// <summary>
			/// The direction in two-degree units, so the full circle fits in a byte.
			/// </summary>
			public byte EncodedDirection;
			public sbyte SpeedDeltaUp_per4Kft;
			public sbyte SpeedDeltaDown_per4Kft;
			private const double KmsToKts = 1.94384;

			public Speed Speed
			{
				get
				{
					return Speed.FromKnots((int)EncodedSpeed);
				}
			}

			public Angle Direction
			{
				get
				{
					Angle result = new Angle();
					// Doubling restores degrees, and the multiplication by 16 converts them to
					// Angle base units.
					result.BaseUnits = ((EncodedDirection << 1) * 16);
					return result;
				}
			}

			public bool IsNull
			{
				get
				{
					return EncodedSpeed == 0xff;
				}
			}

			public Wind(byte encodedSpeed, byte encodedDirection)
			{
				EncodedSpeed = encodedSpeed;
				EncodedDirection = encodedDirection;
				SpeedDeltaUp_per4Kft = 0;
				SpeedDeltaDown_per4Kft = 0;
			}

			/// <summary>
			/// Speed is in the high byte and direction in the low byte. ToEncodedValue packs them
			/// back the same way.
			/// </summary>
			public Wind(ushort encodedSpdDir)
			{
				EncodedSpeed = (byte)(encodedSpdDir >> 8);
				EncodedDirection = (byte)(encodedSpdDir & 0xff);
				SpeedDeltaUp_per4Kft = 0;
				SpeedDeltaDown_per4Kft = 0;
			}
			public ushort ToEncodedValue()
			{
				return (ushort)((EncodedSpeed << 8) | EncodedDirection);
			}

			/// <summary>
			/// Builds a sample from u and v wind components. The direction points to where the wind
			/// comes from, and the speed is converted to whole knots.
			/// </summary>
			public Wind(float uComponent, float vComponent)
			{
				// Calculate direction.
				double radDirection = Math.Atan2(uComponent, vComponent);
				// The constant converts radians to degrees, and adding 180 gives the direction the
				// wind comes from. u = -10, v = 0 gives -90 + 180 = 90 degrees.
				Angle direction = Angle.FromDegrees((int)Math.Round(radDirection * 57.29578) + 180);

				// Calculate speed in meters per second, Round to the nearest knot.
				double mPerSec = Math.Sqrt(uComponent * uComponent + vComponent * vComponent);
				// The same u = -10, v = 0 has magnitude 10, which gives 19.44 and rounds to 19
				// knots.
				Speed speed = Speed.FromKnots((int)Math.Round(mPerSec * KmsToKts));

				// Speeds that do not fit the 0 to 254 range become the null marker.
				if (speed.Knots < 0)
				{
					EncodedSpeed = 0xff; // invalid speed
				}
				else
				{
					if (speed.Knots > 254)
						EncodedSpeed = 0xff;
					else
						EncodedSpeed = (byte)speed.Knots;
				}

				// Halves the degrees and rounds up: 90 becomes 45, and 91 becomes 46, which reads
				// back as 92.
				EncodedDirection = (byte)((direction.Degrees360 + 1) >> 1);
				SpeedDeltaUp_per4Kft = 0;
				SpeedDeltaDown_per4Kft = 0;
			}

			public override string ToString()
			{
				if (this.IsNull)
					return "-";

				// The speed deltas are printed only when at least one is non-zero.
				if (SpeedDeltaUp_per4Kft == 0 && SpeedDeltaDown_per4Kft == 0)
					return EncodedSpeed + "kts " + Direction + " dir";

				return EncodedSpeed + "kts " + Direction + "dirAt " + SpeedDeltaUp_per4Kft + "dirUp " + SpeedDeltaDown_per4Kft;
			}

			/// <summary>
			/// Writes the same speed-then-direction byte order that readBuffer holds and that
			/// Deserialize reads.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(EncodedSpeed);
				writer.Write(EncodedDirection);
			}

			public static Wind Deserialize(BinaryReader reader)
			{
				byte spd = reader.ReadByte();
				byte dir = reader.ReadByte();
				return new Wind(spd, dir);
			}
		}
	}
}
