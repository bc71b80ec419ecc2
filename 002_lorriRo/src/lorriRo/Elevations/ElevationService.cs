/*
 * Holds one ElevationMap for each of the seven detail levels, loading each from disk the first
 * time it is requested, and answers elevation queries through those maps. GetOrCreateMap and
 * GetElevation both reach the shared mapsByDetailLevel array through GetOrCreateMapInternal.
 * CleanCaches compares TotalBytesLoaded with a threshold to choose how hard to clean.
 * CleanCachesInternal then sets TotalBytesLoaded to the sum that the maps report, and the next
 * CleanCache call reads that value.
 */
using System;
using System.IO;
using static lorriRo.Utilities;

namespace lorriRo.Elevations
{
	public class ElevationService
	{
		private ByteCount totalBytesLoaded;
		/// <summary>
		/// Minimum gap, in milliseconds, between any two cleanings, aggressive ones included.
		/// </summary>
		const int CacheCleaningCooldown = 7000;

		public static readonly ElevationService Instance;
		/// <summary>
		/// The number of discrete detail levels available with ElevationService.
		/// </summary>
		public const int DetailLevelCount = 7;

		public const int MaxDetailLevel = DetailLevelCount - 1;

		public static Time AggressiveAgeThreshold;
		public static Time NormalAgeThreshold;

		public static Time CacheCleaningInterval;

		public ByteCount TotalBytesLoaded
		{
			get { return totalBytesLoaded; }
			private set { totalBytesLoaded = value; }
		}

		private ElevationMap[] mapsByDetailLevel = new ElevationMap[DetailLevelCount];
		/// <summary>
		/// A level is marked when its first load starts and is never unmarked, so a load that
		/// returned null is not attempted again.
		/// </summary>
		private bool[] isLoadingMap = new bool[DetailLevelCount];

		public ByteCount AggressiveThresholdKB = ByteCount.FromMB(1);

		/// <summary>
		/// When set, this replaces AggressiveThresholdKB in CleanCaches; null means the base value
		/// is used.
		/// </summary>
		public ByteCount? AdjustedAggressiveThresholdBytes;

		private Time lastCleaningTime = Time.Zero;
		private Time nextCleaningTime = Time.Zero;

		/// <summary>
		/// The result is cached only once the directory exists; a missing directory returns false
		/// uncached, so the check repeats on the next call.
		/// </summary>
		private static bool? elevationDataAvailable;

		static ElevationService()
		{
			Instance = new ElevationService();
			AggressiveAgeThreshold = Time.FromMilliseconds(60000);
			NormalAgeThreshold = Time.FromMilliseconds(300000);
			CacheCleaningInterval = Time.FromMilliseconds(60000);
		}

		/// <summary>
		/// Out-of-range levels are clamped rather than rejected: -3 becomes 0 and 9 becomes 6.
		/// </summary>
		public ElevationMap GetOrCreateMap(int detailLevel, bool isFiltered)
		{
			if (detailLevel < 0)
			{
				detailLevel = 0;
			}
			if (detailLevel >= DetailLevelCount)
			{
				detailLevel = MaxDetailLevel;
			}
			ElevationMap retMap = GetOrCreateMapInternal(detailLevel, isFiltered);
			if (retMap == null)
			{
				Log.WarnLimited("Unable to load any ElevationMaps hardware or software filtered. Data may not exist.", new Object[0]);
			}
			return retMap;
		}

		/// <summary>
		/// There is no clamping here, so detailLevel must already be between 0 and 6.
		/// </summary>
		private ElevationMap GetOrCreateMapInternal(int detailLevel, bool isFiltered)
		{
			ElevationMap map = mapsByDetailLevel[detailLevel];
			if (map != null)
			{
				return map;
			}
			if (isLoadingMap[detailLevel])
			{
				return map;
			}
			isLoadingMap[detailLevel] = true;
			map = ElevationMap.LoadFromDisk(detailLevel, isFiltered: isFiltered);
			mapsByDetailLevel[detailLevel] = map;
			return map;
		}

		public bool IsElevationDataAvailable()
		{
			if (!elevationDataAvailable.HasValue)
			{
				string value = Constants.StaticDataDir + "RawData/DTED/";
				if (!Directory.Exists(value))
				{
					return false;
				}
				string text = value + "0/n30/w098.tgz";
				if (!Paths.FileExists(text))
				{
					Log.Warn("No ElevationService files found. To troubleshoot, ensure {0} exists.", text);
					elevationDataAvailable = false;
				}
				else
				{
					elevationDataAvailable = true;
				}
			}
			return elevationDataAvailable.Value;
		}

		/// <summary>
		/// With threshold T, a load below T cleans normally, a load from T up to 2T cleans
		/// aggressively, and a load of 2T or more cleans aggressively with force.
		/// </summary>
		public void CleanCaches()
		{
			ByteCount aggressiveThresholdBytes = AdjustedAggressiveThresholdBytes.HasValue
				? AdjustedAggressiveThresholdBytes.Value
				: AggressiveThresholdKB;
			bool cleaned;
			if (TotalBytesLoaded < aggressiveThresholdBytes)
			{
				cleaned = CleanCachesInternal(withAggression: false, withForce: false);
			}
			else if (TotalBytesLoaded.Bytes < 2 * aggressiveThresholdBytes.Bytes)
			{
				cleaned = CleanCachesInternal(withAggression: true, withForce: false);
			}
			else
			{
				cleaned = CleanCachesInternal(withAggression: true, withForce: true);
			}
			if (!cleaned)
			{
				return;
			}
			// With T = 1000, 700 bytes left after cleaning is at least 500, so T becomes 1400.
			// Later, 300 bytes left gives 600, which is below 1000, so the override is cleared.
			if (TotalBytesLoaded.Bytes >= aggressiveThresholdBytes.Bytes >> 1)
			{
				AdjustedAggressiveThresholdBytes = new ByteCount(TotalBytesLoaded.Bytes * 2);
				return;
			}
			if (!AdjustedAggressiveThresholdBytes.HasValue)
			{
				return;
			}
			AdjustedAggressiveThresholdBytes = new ByteCount(TotalBytesLoaded.Bytes * 2);
			if (AdjustedAggressiveThresholdBytes.Value < AggressiveThresholdKB)
			{
				AdjustedAggressiveThresholdBytes = null;
			}
		}

		/// <summary>
		/// At t=0 a cleaning sets the cooldown end to 7 s and lastCleaningTime to 60 s. At t=10 s a
		/// normal clean is refused but an aggressive one runs.
		/// </summary>
		private bool CleanCachesInternal(bool withAggression, bool withForce)
		{
			Time applicationTime = Time.ApplicationTime;
			if (!withAggression && applicationTime < lastCleaningTime)
			{
				return false;
			}
			if (applicationTime < nextCleaningTime)
			{
				return false;
			}
			nextCleaningTime = applicationTime + Time.FromMilliseconds(CacheCleaningCooldown);
			lastCleaningTime = applicationTime + CacheCleaningInterval;
			// The cutoff is now minus the age threshold, so aggressive cleaning (60 s) uses a
			// later cutoff than normal cleaning (300 s).
			Time ageThreshold = withAggression ? AggressiveAgeThreshold : NormalAgeThreshold;
			Time oldestAllowed = Time.ApplicationTime - ageThreshold;
			ByteCount byteCount = ByteCount.Zero;
			ElevationMap[] array = mapsByDetailLevel;
			for (int index = 0; index < array.Length; index++)
			{
				ElevationMap elevationMap = array[index];
				if (elevationMap != null)
				{
					byteCount += elevationMap.CleanCache(oldestAllowed);
				}
			}
			// The total is refreshed only when a cleaning actually runs.
			TotalBytesLoaded = byteCount;
			return true;
		}

		public int GetDetailLevelForSpacing(Distance sampleSpacing, int oversamplingPower)
		{
			bool isOverflowed = default(bool);
			return GetDetailLevelForSpacing(sampleSpacing, oversamplingPower, out isOverflowed);
		}

		/// <summary>
		/// The subtraction binds before the shift, so with oversamplingPower 0 the shift is 11 and
		/// rounding is 512. For 20000 ft: (20512&gt;&gt;11) = 10, remaining = 10 + 2 = 12, which
		/// halves to 6, 3 and 1, giving level 3. Spacings under 1536 ft give level 0. Level 6 is
		/// the cap and sets isOverflowed.
		/// </summary>
		public int GetDetailLevelForSpacing(Distance sampleSpacing, int oversamplingPower, out bool isOverflowed)
		{
			int shift = 11 - oversamplingPower;
			int rounding = 1 << shift - 2;
			int scaledSpacing = sampleSpacing.Feet + rounding >> shift;
			int remaining = scaledSpacing + (scaledSpacing >> 2);
			int detailLevel = 0;
			isOverflowed = false;
			while (remaining > 1)
			{
				if (detailLevel >= MaxDetailLevel)
				{
					isOverflowed = true;
					break;
				}
				remaining >>= 1;
				detailLevel++;
			}
			return detailLevel;
		}

		/// <summary>
		/// detailLevel is not clamped here. A map that cannot be loaded yields Altitude.Zero.
		/// </summary>
		public Altitude GetElevation(int detailLevel, bool useFilteredData, Coordinate coord)
		{
			ElevationMap elevationMap = mapsByDetailLevel[detailLevel];
			if (elevationMap == null)
			{
				elevationMap = GetOrCreateMapInternal(detailLevel, useFilteredData);
				mapsByDetailLevel[detailLevel] = elevationMap;
				if (elevationMap == null)
				{
					Log.WarnLimited("Unable to load ElevationMap at detail level {0}, filter {1}", detailLevel, useFilteredData);
					return Altitude.Zero;
				}
			}
			return elevationMap.GetElevation(coord);
		}
	}
}
