/*
 * Imports a chart and data cache from a "SyncCache" folder under the user's Documents into the
 * app's local data folders, across a restart. ScheduleUpdateRestart asks the user twice, writes a
 * marker file and restarts the application. On the next start, VerifyUpdateState finds the marker,
 * deletes it and runs ApplyUpdate. ApplyUpdate mirrors each known subfolder through
 * ExecuteCacheSync and the recursive SyncFolder. The static counters and ElapsedTime collect
 * statistics across the recursion, and ShowReportOnNextTick later displays them once
 * UpdateRequired is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo;
using static lorriRo.Utilities;

internal static class DataSynchronizer
{
	private static String _CacheFile = null;
	/// <summary>
	/// Built once by CacheFiles. Each key is a folder name under DataRootDir, and each value is the
	/// local folder it is mirrored into.
	/// </summary>
	private static Dictionary<String, String> _LocalCacheTypes = null; // KVP<CacheSubDir, LocalDir>
	private static String _NavigraphCacheDir = null;
	private static Boolean _UpdateRequired = false;
	/// <summary>
	/// Incremented inside the SyncFolder recursion, so after a sync they hold totals over all
	/// mapped folders.
	/// </summary>
	public static Int32 DirectoryCount = 0;
	public static Int32 FilesAdded = 0;
	public static Int32 FilesChanged = 0;
	public static Int32 FilesDeleted = 0;
	public static Int32 FilesUnchanged = 0;
	public static Int64 BytesCopied = 0;
	public static Time ElapsedTime;
	private static Boolean _NeedsRepair = false;

	/// <summary>
	/// ElapsedTime holds an absolute application time until ExecuteCacheSync replaces it with a
	/// duration.
	/// </summary>
	static DataSynchronizer()
	{
		DirectoryCount = 0;
		FilesAdded = 0;
		FilesChanged = 0;
		FilesDeleted = 0;
		FilesUnchanged = 0;
		BytesCopied = 0;
		ElapsedTime = Time.ApplicationTime;
	}

	/// <summary>
	/// Only the presence of this marker file is checked by MarkerFileExists, not its contents.
	/// </summary>
	private static String CacheFile
	{
		get
		{
			if (_CacheFile == null)
				_CacheFile = Constants.UserDir + "cache.dat";
			
			return _CacheFile;
		}
	}
	
	/// <summary>
	/// Backslashes are turned into '/' and a trailing '/' is added, so keys like "Plates/" can be
	/// appended directly. If the lookup throws, the value stays null and the next call tries again.
	/// </summary>
	public static String DataRootDir
	{
		get
		{
			if (_NavigraphCacheDir == null)
			{
				try
				{
					_NavigraphCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyncCache").Replace('\\', '/') + "/";
				}
				catch (Exception ex)
				{
					Log.Error("NavigraphCacheManager.NavigraphCacheDir - Failed to get MyDocuments folder", ex);
					_NavigraphCacheDir = null;
				}
			}
			return _NavigraphCacheDir;
		}
	}

	/// <summary>
	/// Returns false if there is no cache, if the user picks Skip or Cancel, or if the marker
	/// cannot be written. Returns true only after the restart has been requested.
	/// </summary>
	public static Boolean ScheduleUpdateRestart()
	{
		if (HasExistingData() == false)
			return false;

		iMessageBox.HighlightButtonIndex = 2;
		if (iMessageBox.ShowModal(null, "Navigraph Cache to lorriRo AppData found at:\r\n" +  DataRootDir + "\r\n\r\nProceed to update / overwrite local copies?",
				"Import Cache?", iMessageBox.Buttons.YesNo, "Import", "Skip") != iDialogResult.Yes)
			return false;
		iMessageBox.HighlightButtonIndex = 2;
		
		if (iMessageBox.ShowModal(null, "It is recommended that you maintain backups of the AppData, and if you have recently pre-downloaded data, it may be worth backing up your AppData before replacing it with this cache.", "!CAUTION!", iMessageBox.Buttons.OKCancel) != iDialogResult.OK)
			return false;
		
		try
		{
			// FileMode.Create truncates an existing marker, so scheduling twice still leaves a
			// single marker.
			using (StreamWriter writer = new StreamWriter(new FileStream(CacheFile, FileMode.Create)))
			{
				writer.WriteLine("lorriRo Cache DAT");
				writer.Close();
			}

			Log.Info("DataSynchronizer.ScheduleUpdateRestart - Marker file written, restarting", File.Exists(CacheFile), CacheFile);
			Platform.Instance.RestartApplication();
			return true;
		}
		catch (Exception ex)
		{
			Log.Error("NavigraphCacheManager - Failed to write cache.dat", ex);
		}
		return false;
	} // end of ScheduleUpdateRestart

	public static Boolean UpdateRequired
	{
		get { return _UpdateRequired; }
		private set { _UpdateRequired = value; }
	}

	/// <summary>
	/// Returns false without queuing anything unless a sync has run. The shift converts bytes to
	/// KB; for example, 5,242,880 bytes shows as "5,120". With zero, the "#,#" format yields an
	/// empty string.
	/// </summary>
	public static Boolean ShowReportOnNextTick()
	{
		if (UpdateRequired == false)
			return false;

		Platform.Instance.ExecuteOnNextTick(() =>
		{
			Int64 kiloBytes = BytesCopied >> 10;
			iMessageBox.ShowModal(null, "# Directories Synced:  " + DirectoryCount +
				"\r\n# Files Added:  " + FilesAdded +
				"\r\n# Files Changed:  " + FilesChanged +
				"\r\n# Files Deleted:  " + FilesDeleted +
				"\r\n# Files Unchanged:  " + FilesUnchanged +
				"\r\n# Total Data Transfered:  " + kiloBytes.ToString("#,#") +
				" KB\r\n# Sync Time: " + ElapsedTime, "Sync Complete!", iMessageBox.Buttons.OK);
		});
		return true;
	} // end of ShowReportOnNextTick

	public static Boolean NeedsRepair
	{
		get { return _NeedsRepair; }
		private set { _NeedsRepair = value; }
	}

	public static Boolean MarkerFileExists()
	{
		return File.Exists(CacheFile);
	}

	/// <summary>
	/// The marker is deleted before the update is applied, so a sync that fails is not retried on
	/// the next start. True is returned once the marker is removed, even if ApplyUpdate only logged
	/// an error.
	/// </summary>
	public static Boolean VerifyUpdateState()
	{
		try
		{
			if (MarkerFileExists() == false)
				return false;

			Log.Warn("DataSynchronizer.VerifyUpdateState - Pending data update found");
			Log.Warn("DataSynchronizer.VerifyUpdateState - Removing marker file", CacheFile);
			Log.Warn("DataSynchronizer.VerifyUpdateState - Pending data update found");
			File.Delete(CacheFile);
			// NeedsRepair stays true only while ApplyUpdate runs; its finally block clears it.
			NeedsRepair = true;
			ApplyUpdate();
			return true;
		}
		catch (Exception ex)
		{
			Log.Error("NavigraphCacheManager.HasCache.000", CacheFile, ex);
		}
		return false;
	} // end of VerifyUpdateState

	/// <summary>
	/// ExecuteCacheSync catches its own exceptions, so UpdateRequired becomes true whenever the
	/// cache root has subdirectories, even if some folders failed.
	/// </summary>
	private static void ApplyUpdate()
	{
		try
		{
			Log.Warn("DataSynchronizer.ApplyUpdate - Applying data update", CacheFile);
			if (HasExistingData() == false)
			{
				Log.Warn("NavigraphCacheManager.ExecuteCacheSync - NavigraphCacheDir not found", DataRootDir);
				return;
			}

			ExecuteCacheSync();
			UpdateRequired = true;
		}
		catch (Exception ex)
		{
			Log.Error("NavigraphCacheManager.ExecuteCacheSync.000 - ", CacheFile, DataRootDir, ex);
		}
		finally
		{
			NeedsRepair = false;
		}
	}

	/// <summary>
	/// CacheFiles runs first, which fills _LocalCacheTypes before ExecuteCacheSync iterates it on
	/// the ApplyUpdate path. Any subdirectory counts as data, even one that is not mapped.
	/// </summary>
	public static Boolean HasExistingData()
	{
		CacheFiles();

		String dataRootDir = DataRootDir;
		if (dataRootDir == null)
			return false;

		try
		{
			if (Directory.Exists(dataRootDir) == false)
				return false;

			return Directory.GetDirectories(dataRootDir).Length > 0; // SubDirectories found
		}
		catch (Exception ex)
		{
			Log.Error("NavigraphCacheManager.CanExecute", ex);
			return false;
		}
	}

	/// <summary>
	/// Later calls return at once. Add throws on a duplicate key, so each cache folder can map to
	/// only one local folder.
	/// </summary>
	private static void CacheFiles()
	{
		if (_LocalCacheTypes != null)
			return;

		_LocalCacheTypes = new Dictionary<string, string>();

		_LocalCacheTypes.Add("AirportDiagrams/", Constants.AptDiagramsDir);
		_LocalCacheTypes.Add("AirportImages/", Constants.AptImagesDir);
		_LocalCacheTypes.Add("Plates/", Constants.PlatesDir);
		_LocalCacheTypes.Add("AirportData/", Constants.DataDir);
		_LocalCacheTypes.Add("HighEnrouteCharts/", Constants.HighEnrouteDir);
		_LocalCacheTypes.Add("LowEnrouteCharts/", Constants.LowEnrouteDir);
		_LocalCacheTypes.Add("StaticData/", Constants.StaticDataDir);
		_LocalCacheTypes.Add("Sectional/", Constants.SectionalsDir);
		_LocalCacheTypes.Add("TAC/", Constants.TacDir);
		_LocalCacheTypes.Add("WAC/", Constants.WacDir);
		_LocalCacheTypes.Add("Custom/", Constants.CustomDir);
		_LocalCacheTypes.Add("HostExports/", Constants.UserDir + "iNavigraphSyncCache/");
	}

	/// <summary>
	/// Returns the given sub-folder of the data root directory
	/// </summary>
	/// <param name="dirName"></param>
	/// <returns></returns>
	private static String LocalCacheDir(String dirName)
	{
		return DataRootDir + dirName;
	}

	/// <summary>
	/// Only mapped folders that exist under the root are synced, and other folders there are
	/// ignored. The finally block measures the duration even when the loop throws.
	/// </summary>
	private static void ExecuteCacheSync()
	{
		Time.UpdateApplicationTime();
		Time syncTime = Time.ApplicationTime;
		DirectoryCount = 0;
		FilesAdded = 0;
		FilesDeleted = 0;
		FilesUnchanged = 0;

		Log.Warn("DataSynchronizer.ExecuteCacheSync - Syncing from", DataRootDir);
		try
		{
			foreach (KeyValuePair<String, String> directoryPairs in _LocalCacheTypes)
			{
				String directoryName = DataRootDir + directoryPairs.Key;
				if (Directory.Exists(directoryName))
					SyncFolder(directoryName, directoryPairs.Value);
			}

			Log.Info("DataSynchronizer.ExecuteCacheSync - Sync finished");
		}
		catch (Exception ex)
		{
			Log.Error("NavigraphCacheManager._GetFolders.000", DataRootDir, ex);
		}
		finally
		{
			Time.UpdateApplicationTime();
			ElapsedTime = Time.ApplicationTime - syncTime;
		}
	}

	/// <summary>
	/// Makes targetDir mirror sourceDir by file name. Target files missing from the source are
	/// deleted. Source files that are new, or that differ in UTC write time or length, are copied
	/// over. Each source subfolder is then handled recursively. Target subfolders absent from the
	/// source are kept. Exceptions are caught per call, so a failure skips the rest of that folder
	/// and its subfolders while sibling folders continue.
	/// </summary>
	private static void SyncFolder(String sourceDir, String targetDir)
	{
		DirectoryCount++;
		try
		{
			Dictionary<String, String> sourceFiles = GetFilesAndSize(sourceDir);
			if (Directory.Exists(targetDir) == false)
			{
				Log.Warn("NavigraphCacheManager.ExecuteCacheSync - GetFilesAndSize, Path Doesn't Exist", targetDir);
				Directory.CreateDirectory(targetDir);
			}

			Dictionary<String, String> targetFiles = GetFilesAndSize(targetDir);

			Int32 deletedFiles = 0;
			foreach (KeyValuePair<String, String> targetKVP in targetFiles)
			{
				if (sourceFiles.ContainsKey(targetKVP.Key) == false)
				{
					deletedFiles++;
					FilesDeleted++;
					File.Delete(targetKVP.Value);
				}
			}

			Int32 copiedFiles = 0;
			foreach (KeyValuePair<String, String> cacheKVP in sourceFiles)
			{
				String sourceFile = cacheKVP.Value;
				Boolean copyFile = false;
				FileInfo sourceInfo = new FileInfo(sourceFile);
				String targetFile;

				if (targetFiles.TryGetValue(cacheKVP.Key, out targetFile) == false)
				{
					FilesAdded++;
					copyFile = true;
					// New files need an explicit path in the target, while changed files reuse the
					// path found by GetFilesAndSize.
					targetFile = targetDir + "/" + cacheKVP.Key;
				}
				else
				{
					FileInfo targetInfo = new FileInfo(targetFile);
					if ((sourceInfo.LastWriteTimeUtc != targetInfo.LastWriteTimeUtc) || (sourceInfo.Length != targetInfo.Length))
					{
						FilesChanged++;
						copyFile = true;
					}
				}

				if (copyFile)
				{
					BytesCopied += sourceInfo.Length;
					copiedFiles++;
					File.Copy(sourceFile, targetFile, true);
					continue;
				}
				FilesUnchanged++;
			}

			Log.Info("NavigraphCacheManager.ExecuteCacheSync - ", targetDir, copiedFiles, sourceFiles.Count, deletedFiles);

			String[] subDirs = Directory.GetDirectories(sourceDir);
			for (Int32 d = 0; d < subDirs.Length; d++)
			{
				String subDir = subDirs[d];
				String subDirName = Paths.GetFileNameFromPath(subDir);
				// The child path is built by appending directly to targetDir, so the target path
				// ends with '/' when the recursion starts.
				String targetSubDir = targetDir + subDirName + "/";
				SyncFolder(subDir.Replace('\\', '/') + "/", targetSubDir);
			}
		}
		catch (Exception ex)
		{
			Log.Error("DataSynchronizer.SyncFolder - Failed to sync folder", sourceDir, targetDir, ex);
		}
	}

	/// <summary>
	/// Despite its name, this maps each file name (without its folder) to its full path and holds
	/// no sizes. Matching on names alone is what lets SyncFolder pair files across the two folders.
	/// </summary>
	private static Dictionary<String, String> GetFilesAndSize(String fullDirName)
	{
		String[] dirFiles = Directory.GetFiles(fullDirName, "*.*");

		Dictionary<String, String> fileMap = new Dictionary<String, String>(dirFiles.Length);

		for (Int32 d = 0; d < dirFiles.Length; d++)
		{
			String filePath = dirFiles[d];

			String fileName = Paths.GetFileNameFromPath(filePath);
			fileMap.Add(fileName, filePath);
		}

		return fileMap;
	}
}
