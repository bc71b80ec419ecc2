/*
 * Keeps a cached timestamp both in the static field and as a text file under CacheDirectory.
 * SaveStamp writes the file, then parses the text into the field, and ClearStamp removes both. In
 * test mode the file is left alone but the field still changes.
 */
using System;
using System.Globalization;

internal class CacheStore
{
	public static bool IsEnabled => false;

	public static DateTime GetUtcNow()
	{
		return lorriRo.Time.UtcNow;
	}

	private static string StampPath => CacheDirectory + StringTable.Lookup(197914);

	public static void ClearStamp()
	{
		if (!AccountApi.IsTestMode && System.IO.File.Exists(StampPath))
		{
			System.IO.File.Delete(StampPath);
		}
		stamp = null;
	}

	public static void SaveStamp(string dt)
	{
		try
		{
			if (!AccountApi.IsTestMode && System.IO.Directory.Exists(CacheDirectory))
			{
				lorriRo.Utilities.Streams.WriteAllText(StampPath, dt);
			}
			// If parsing throws, the empty catch swallows it, so the file may already hold text
			// that the field never took.
			stamp = new DateTime?(DateTime.ParseExact(dt, DataCycle.DateFormat, AppState.DateFormat, DateTimeStyles.None));
		}
		catch (Exception)
		{
		}
	}

	private static DateTime? stamp;

	public static string CacheDirectory = StringTable.Lookup(101228);
}
