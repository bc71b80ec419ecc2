using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using static lorriRo.NavDB;

namespace lorriRo.Data
{
	/// <summary>
	/// Class for de/serializing DataFiles.
	/// </summary>
	/// <remarks>
	///	File format=
	///		int fileFormatVersion
	///		int headerCount
	///		int headerStart (file offset of the header list)
	///		Item list
	///		Header list
	///		(optional) Custom data
	/// </remarks>
	public class DataFile<H, D> : IFileResourceUser where H : IDataFileHeader<H, D>, IHasByteSize, IHasBoundingRegion where D : IDataFileItem<H, D>
	{
		#region Properties

		public List<H> Headers { get; private set; }

		public FileResource File { get; private set; }

		public string FilePath { get; private set; }

		private ISerializer<H> mSerializer;

		public BinaryReader Reader { get; private set; }

		public IDataSerializer CustomData { get; private set; }

		public int FormatVersion { get; private set; }

		public bool AreHeaderSearchResultsAlwaysAccurate { get; private set; }

		public bool WasResourceFileUpdated = false;

		#endregion

		#region Events

		private Action mResourceUpdated;
		public void OnResourceUpdated()
		{
			WasResourceFileUpdated = true;
			if (mResourceUpdated != null)
				mResourceUpdated();
		}
		public event Action ResourceUpdated
		{
			add
			{
				Action newVal, compare;
				do
				{
					compare = mResourceUpdated;
					newVal = (Action)Delegate.Combine(compare, value);
				} while (Interlocked.CompareExchange(ref mResourceUpdated, newVal, compare) != compare);
			}
			remove
			{
				Action newVal, compare;
				do
				{
					compare = mResourceUpdated;
					newVal = (Action)Delegate.Remove(compare, value);
				} while (Interlocked.CompareExchange(ref mResourceUpdated, newVal, compare) != compare);
			}
		}

		#region Enabled State Management

		private Action mOnEnable;

		public bool AlwaysAcceptFirstIdMatch = false;
		public bool Uses4CharacterID = false;

		private bool mIsEnabled = false;
		public bool IsEnabled { get { return Reader != null; } }
		public event Action OnEnable
		{
			add
			{
				Action newVal, compare;
				do
				{
					compare = mOnEnable;
					newVal = (Action)Delegate.Combine(compare, value);
				} while (Interlocked.CompareExchange(ref mOnEnable, newVal, compare) != compare);
			}
			remove
			{
				Action newVal, compare;
				do
				{
					compare = mOnEnable;
					newVal = (Action)Delegate.Remove(compare, value);
				} while (Interlocked.CompareExchange(ref mOnEnable, newVal, compare) != compare);
			}
		}
		public Action<DataFile<H, D>> OnEnabled;
		public void Enable()
		{
			if (Reader != null)
				return;
			FileStream stream = new FileStream(File.Filepath, FileMode.Open, FileAccess.Read);
			Reader = new BinaryReader(stream);
			mIsEnabled = true;
			if (mOnEnable != null)
				mOnEnable();
			BinaryReader reader = Reader;
			int checkVersion = reader.ReadInt32();
			// On a version mismatch the reader stays open but Headers is empty, so every search
			// returns nothing.
			if (checkVersion != FormatVersion)
			{
				long fileLength = -1;//Unknown
				if (Utilities.Paths.FileExists(File.Filepath))
				{
					FileInfo info = new FileInfo(File.Filepath);
					fileLength = info.Length;
				}
				Log.Error("FileExists bad format {0}", File.Filepath, checkVersion, FormatVersion, fileLength);
				Headers = new List<H>();
				return;
			}
			int count = reader.ReadInt32();
			int headerStart = reader.ReadInt32();
			Log.Info("Load ValidationKey: {0} for {1}", count, File.Filepath);
			Headers = new List<H>(count);
			List<H> mList = Headers;
			// Headers are read from headerStart to the end of the file, which also takes in the
			// custom data section.
			stream.Seek(headerStart, SeekOrigin.Begin);
			int headerLength = (int)(stream.Length - headerStart);
			byte[] sharedBuffer;
			Stream dataStream = Utilities.MemoryStreams.GetShared(File.Filename, stream, headerLength, false, out sharedBuffer);
			try
			{
				// GetShared can hand back a memory copy of the header region; only that copy is
				// disposed, because the file stream stays open as Reader for later item reads.
				if (dataStream != stream)//This means a memory stream was returned, so we wrap that memory stream in a new BinaryReader
					reader = new BinaryReader(dataStream);
				// A batch serializer reads the whole list itself and is not given count.
				ISerializerAll<H> batchSerializer = mSerializer as ISerializerAll<H>;
				if (batchSerializer != null)
				{//For serializers that support batch serialization (ones that can easily deserialize a whole data file), call DeserializeAll
					batchSerializer.DeserializeAll(reader, mList);
				}
				else
				{//Otherwise, just deserialize one at a time
					for (int i = 0; i < count; i++)
					{
						H header = mSerializer.Deserialize(reader);
						mList.Add(header);
					}
				}
				//Read the custom section at the end, if there is one.
				if (CustomData != null)
					CustomData.Deserialize(reader);
			}
			finally
			{
				if (dataStream != stream)
					dataStream.Dispose();
			}
			// OnEnabled runs only after a successful load; mOnEnable handlers run before the
			// headers are read.
			if (OnEnabled != null)
				OnEnabled(this);
		}
		public void Disable()
		{
			mIsEnabled = false;
			if (Reader != null)
			{
				Reader.Close();
				Reader = null;
			}
		}

		#endregion

		#endregion

		#region Construction

		public DataFile(string filepath, ISerializer<H> itemSerializer, IDataSerializer customData, int formatVersion, bool areHeaderSearchResultsAlwaysAccurate = false) : this(filepath, itemSerializer, customData, formatVersion, areHeaderSearchResultsAlwaysAccurate, null)
		{

		}
		public bool AllowFullTextMatch = true;
		public DataFile(string filepath, ISerializer<H> itemSerializer, IDataSerializer customData, int formatVersion, bool areHeaderSearchResultsAlwaysAccurate, Action<DataFile<H, D>> onEnabledMethod)
		{
			OnEnabled = onEnabledMethod;
			// A missing file is rebuilt as an empty data file, and the update-complete marker is
			// deleted so the data is refreshed later.
			if (!Utilities.Paths.FileExists(filepath))
			{
				//HACK: This is a pretty weak way to try to make sure the data gets regenerated.
				Utilities.DeleteFile(Constants.DataUpdateCompleteFile);
				string failedLoadPath = Constants.DataDir + "FailedLoad";
				try
				{
					Utilities.DeleteFile(failedLoadPath);
					FileStream failedLoadStream = new FileStream(failedLoadPath, FileMode.Create);
					StreamWriter failedLoadWriter = new StreamWriter(failedLoadStream);

					failedLoadWriter.Write("The file this referenced has failed to load in NavDB, possibly meaning the file didn't save properly. Deleting {0} should prompt NavDB to update next time it tries to load.");
					failedLoadWriter.Flush();
					failedLoadWriter.Close();
					failedLoadStream.Close();
				}
				catch (Exception e)
				{
					Log.Error("Failed to write FailedLoad file {0} {1}", failedLoadPath, e);
				}
				Log.Error("File not found, was empty, or still labeled as in use. Deleting {0} will prompt NavDB to update.", filepath);
				DataFile<H, D> dummy = DataFile<H, D>.CreateFromData(filepath, itemSerializer, formatVersion, customData, new List<D>(), areHeaderSearchResultsAlwaysAccurate);
				// The temporary instance only creates the file, so its resource use is released at
				// once.
				dummy.File.RemoveUser(dummy);
			}
			Log.Info("DataFile.Ctor " + filepath + " ON THE MAIN THREAD");
			FilePath = filepath;
			File = FileResource.GetOrCreateFileResource(filepath, this);
			mSerializer = itemSerializer;
			CustomData = customData;
			FormatVersion = formatVersion;
			AreHeaderSearchResultsAlwaysAccurate = areHeaderSearchResultsAlwaysAccurate;
			Enable();
			Type t = typeof(H);

			string fullName = t.FullName;
			// The first id match is accepted for every header type except NavDB.NavaidCore, which
			// goes through the 'P' rule in GetHeader.
			AlwaysAcceptFirstIdMatch = fullName != "NavDB.NavaidCore";
		}

		public static DataFile<H, D> CreateFromData(string filepath, ISerializer<H> serializer, int formatVersion, IDataSerializer customData, List<D> items, bool areHeaderSearchResultsAlwaysAccurate)
		{
			return CreateFromData(filepath, serializer, formatVersion, customData, items, areHeaderSearchResultsAlwaysAccurate, null);
		}

		public static DataFile<H, D> CreateFromData(string filepath, ISerializer<H> serializer, int formatVersion, IDataSerializer customData, List<D> items, bool areHeaderSearchResultsAlwaysAccurate, Action resetMethod)
		{
			MemoryStream dataMs = new MemoryStream();
			BinaryWriter dataWriter = new BinaryWriter(dataMs);
			List<H> headers = new List<H>(items.Count);
			foreach (D item in items)
			{
				// Item offsets count the three leading ints (format version, header count, header
				// start), so the first item sits at 12.
				int offset = sizeof(int) * 3 + (int)dataMs.Length;
				H header = item.CreateHeader();
				header.FilePosition = offset;
				headers.Add(header);
				// A header whose position is not positive stays in the index, but no item body is
				// written for it.
				if (header.FilePosition <= 0)
					continue;
				item.Serialize(dataWriter);
			}
			int dataLength = (int)dataMs.Length;
			dataMs.Seek(0, SeekOrigin.Begin);
			byte[] data = new byte[dataMs.Length];
			dataMs.Read(data, 0, dataLength);
			

			FileStream fileStream = new FileStream(filepath, FileMode.Create);
			BinaryWriter writer = new BinaryWriter(fileStream);
			writer.Write(formatVersion);
			writer.Write(items.Count);
			// The header list starts right after the three ints and the item data.
			int headerLength = sizeof(int) * 3 + dataLength;
			writer.Write(headerLength);
			writer.Write(data);

			foreach (H header in headers)
				serializer.Serialize(header, writer);

			if (customData != null)
				customData.Serialize(writer);

			writer.Close();
			fileStream.Close();
			if (resetMethod != null)
				resetMethod.Invoke();
			// The returned instance is built without customData, so the custom section is written
			// here but not read back by it.
			return new DataFile<H, D>(filepath, serializer, null, formatVersion, areHeaderSearchResultsAlwaysAccurate);
		}
		#endregion
		#region Deserialization
		public D DeserializeItem(H hdr)
		{
			// A negative FilePosition means the header has no stored item.
			if (hdr == null || !mIsEnabled || hdr.FilePosition < 0)
				return default(D);
			D item;
			try
			{
				BinaryReader reader = Reader;
				// All item reads share one stream, so the seek and the read must stay together
				// under the lock.
				lock (reader)
				{
					Reader.BaseStream.Seek(hdr.FilePosition, SeekOrigin.Begin);
					item = hdr.DeserializeItem(Reader);
				}
			}
			catch (Exception e)
			{
				Log.Warn("Failed to get data from DataFile {0},\t{1},\n{2}", this, hdr, e.Message);
				return default(D);
			}
			return item;
		}
		#endregion

		#region Find Methods
		/// <summary>
		/// Gets the first header whose id matches exactly.
		/// </summary>
		public H GetHeader(uint id)
		{
			if (mIsEnabled)
			{
				foreach (H h in Headers)
					if (h.IsExactIdMatch(id))
						return h;
			}
			return default(H);
		}
		/// <summary>
		/// Gets the first header whose id matches the given text.
		/// </summary>
		public H GetHeader(string id)
		{
			// An empty id never matches, and a 4-character id goes through the uint lookup.
			if (id.Length == 0)
				return default(H);

			if (Uses4CharacterID)
			{
				uint intId = NavDB.StaticString.ConvertString4ToUint32(id);
				return GetHeader(intId);
			}
			if (!mIsEnabled)
				return default(H);
			byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(id);
			
			bool isDoublePartial = false;
			H partialMatch = default(H);
			foreach(H hdr in this.Headers)
			{
				if (hdr.IsTextMatch(idBytes, true) >= MatchType.Exact_IgnoreCase)
				{
					if (AlwaysAcceptFirstIdMatch)
					{
						return hdr;
					}
					else if (hdr.IdLength >= id.Length || id[0] != 'P')
					{
						return hdr;
					}
					else
					{
						if (isDoublePartial)
							return partialMatch;
						else
						{
							partialMatch = hdr;
							isDoublePartial = true;
						}
					}
				}
			}
			return partialMatch;
		}
		/// <summary>
		/// Returns null if there aren't enough close matches.
		/// </summary>
		/// <param name="matchIndex">=0 returns closest, =1 second closest, =2 third, etc.</param>
		public H GetHeaderMatchIndex(string id, int matchIndex)
		{
			if (mIsEnabled)
			{
				byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(id);
				foreach (H hdr in Headers)
				{
					if (hdr.IsTextMatch(idBytes, true) >= MatchType.Partial)
					{
						if (matchIndex <= 0)
							return hdr;
						matchIndex--;
					}
				}
			}
			return default(H);
		}
		public List<D> GetAllMatches(string id)
		{
			List<D> list = new List<D>(4);
			if (!mIsEnabled)
				return list;
			byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(id);
			foreach(H hdr in Headers)
			{
				if (hdr.IsTextMatch(idBytes, true) >= MatchType.Partial)
				{
					D item = DeserializeItem(hdr);
					// A header match is only a candidate; the item itself must match at least
					// Exact_IgnoreCase.
					if (item != null && item.IsTextMatch(idBytes, true, MatchType.Exact) >= MatchType.Exact_IgnoreCase)
						list.Add(item);
				}
			}
			return list;
		}
		/// <summary>
		/// Gets the matching item closest to the given location.
		/// </summary>
		public D GetClosestItem(string id, Coordinate loc)
		{
			D result = default(D);
			long lowestDistance = long.MaxValue;
			if (mIsEnabled)
			{
				byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(id);
				foreach(H hdr in Headers)
				{
					if (hdr.IsTextMatch(idBytes, true) >= MatchType.Partial)
					{
						D item = DeserializeItem(hdr);
						// Items that pass the header test but fail the stricter item test are
						// skipped before the distance is measured.
						if (item == null || item.IsTextMatch(idBytes, true, MatchType.Exact) < MatchType.Exact_IgnoreCase)
							continue;
						// Squared distances are compared, which keeps the same order as true
						// distances.
						long dist = Utilities.Geo.FindDistance_SquaredUnits(item.Location, loc);
						if (dist < lowestDistance)
						{
							lowestDistance = dist;
							result = item;
						}
					}
				}
			}
			return result;
		}

		public D GetClosestItem(string id, Coordinate loc, Func<D, bool> filterMethod)
		{
			D result = default(D);
			long lowestDistance = long.MaxValue;
			if (mIsEnabled)
			{
				byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(id);
				foreach(H hdr in Headers)
				{
					if (hdr.IsTextMatch(idBytes, true) >= MatchType.Partial)
					{
						D item = DeserializeItem(hdr);
						if (item == null || item.IsTextMatch(idBytes, true, MatchType.Exact) < MatchType.Exact_IgnoreCase)
							continue;
						if (!filterMethod(item))
							continue;
						long dist = Utilities.Geo.FindDistance_SquaredUnits(item.Location, loc);
						if (dist < lowestDistance)
						{
							lowestDistance = dist;
							result = item;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns true when there is no match at all or exactly one item match; a second match
		/// returns false at once.
		/// </summary>
		public bool IsUnique(string id)
		{
			D currentMatch = default(D);
			bool gotMatch = false;
			if (mIsEnabled)
			{
				byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(id);
				foreach (H hdr in Headers)
				{
					if (hdr.IsTextMatch(idBytes, true) >= MatchType.Partial)
					{
						currentMatch = DeserializeItem(hdr);
						if (currentMatch == null || currentMatch.IsTextMatch(idBytes, true, MatchType.Exact) < MatchType.Exact_IgnoreCase)
							continue;
						if (gotMatch)
							return false;
						gotMatch = true;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the first item that matches the given id.
		/// </summary>
		public D GetItem(string id)
		{
			// When header results are trusted, the item-level text check is skipped.
			if (AreHeaderSearchResultsAlwaysAccurate)
			{
				H hdr = GetHeader(id);
				if (hdr == null)
					return default(D);
				return DeserializeItem(hdr);
			}

			if (mIsEnabled)
			{
				byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(id);
				D item;
				foreach (H hdr in Headers)
				{
					if (hdr.IsTextMatch(idBytes, true) >= MatchType.Partial)
					{
						item = DeserializeItem(hdr);
						if (item != null && item.IsTextMatch(idBytes, true, MatchType.Exact) >= MatchType.Exact_IgnoreCase)
						{
							return item;
						}
					}
				}
			}
			return default(D);
		}

		private void SpecialFindStringComparer(string text, List<H> results)
		{
			int i;
			H header;
			uint id = StaticString.ConvertString4ToUint32(text);
			// Only the first header with that packed id is added.
			for (i = 0; i < Headers.Count; i++)
			{
				header = Headers[i];
				if (header.IsExactIdMatch(id))
				{
					results.Add(header);
					break;
				}
			}
		}

		public List<H> FindTextMatches(string text, bool idOnly)
		{
			List<H> list = new List<H>();
			int i;
			if (mIsEnabled && !string.IsNullOrEmpty(text))	//We must be enabled and have non-null text to return or search for results
			{
				// For short text on 4-character ids the packed-id lookup runs first, and an
				// id-only search stops there when it found something.
				if (Uses4CharacterID && text.Length <= 4)
				{
					SpecialFindStringComparer(text, list);
					if (idOnly && list.Count > 0)
						return list;
				}
				byte[] idBytes = NavDB.StaticString.ConvertStringToByteArray(text);
				bool isPartial = false;
				for (i = 0; i < Headers.Count; i++)
				{
					H header = Headers[i];
					MatchType mt = header.IsTextMatch(idBytes, true);
					// With full-text search on, a header that already matched by id is lowered to
					// Partial, and only headers with no id match are tried against the full text.
					if (!idOnly && AllowFullTextMatch)
					{
						if (mt == MatchType.None)
							mt = header.IsTextMatch(idBytes, false);
						else
							mt = MatchType.Partial;
					}
					if (mt == MatchType.None)
						continue;
					if (mt == MatchType.Partial)
					{
						if (isPartial)
							continue;
						list.Add(header);
						continue;
					}
					// The header is written back into Headers when the match reported it as
					// altered.
					if (mt == MatchType.Exact_Altered)
						Headers[i] = header;
					// The first exact match for text of 4 or more characters discards the partial
					// matches gathered so far, and later partial matches are skipped.
					if (!isPartial)
					{
						if (text.Length >= 4)
						{
							list.Clear();
							isPartial = true;
						}
					}
					list.Add(header);
				}
			}
			return list;
		}

		private List<T0> GetTopResults<T0>(List<T0> list, int maxResults) where T0 : NavDB.GeoSearchable
		{
			list.Sort(NavDB.GeoSearchable.DefaultComparer<T0>.Instance);
			// Sorting comes before trimming, so the kept entries are the first maxResults by the
			// default comparer.
			int removeCount = list.Count - maxResults;
			if (removeCount > 0)
				list.RemoveRange(maxResults, removeCount);
			return list;
		}

		public List<SR> FindByLocation<SR>(Coordinate searchPoint, Distance distance, Func<H, bool> isIncluded, int maxResults, Func<H, DistanceBearing, SR> createResult) where SR : NavDB.GeoSearchable
		{
			List<SR> results = new List<SR>();
			if (!mIsEnabled)
				return results;
			// Search radius in latitude base units, taking 0x8000 units per nautical mile; for
			// example 10 NM gives 327680.
			int maxDistBase = (int)(distance.InNauticalMiles * 0x8000);
			int sClat = searchPoint.Latitude.BaseUnits;
			int sClon = searchPoint.Longitude.BaseUnits;
			double latCos = searchPoint.Latitude.CosOf();
			// Cosine of the search latitude as a fixed-point value scaled by 1024, so that 0.5
			// becomes 512.
			int cosRadBase = (int)Math.Round(latCos * (1 << 10));
			// The longitude window is widened by 1/cos, since a degree of longitude shrinks away
			// from the equator; at 60° a 10 NM radius allows 655360 units.
			int maxLatBase = (int)Math.Round((maxDistBase / latCos));
			// Both sides are shifted right by 10 before squaring so the int products stay in
			// range; 327680 >> 10 = 320 and 320² = 102400.
			int maxLatBase2 = (maxDistBase >> 10) * (maxDistBase >> 10);
			int dif, dif2;
			Coordinate loc;
			DistanceBearing db;
			SR sr;
			foreach (H hdr in Headers)
			{
				loc = hdr.Location;
				dif = sClat - loc.Latitude.BaseUnits;
				if (dif < 0)
					dif = -dif;
				// Cheap box tests on latitude and then longitude reject most headers before the
				// squared-distance check.
				if (dif < maxDistBase)
				{
					dif2 = sClon - loc.Longitude.BaseUnits;
					if (dif2 < 0)
						dif2 = -dif2;
					if (dif2 < maxLatBase)
					{
						// The longitude difference is scaled by the cosine to become comparable
						// with the latitude difference, and the extra >> 10 removes the 1024
						// scale.
						dif2 *= cosRadBase; dif2 >>= 10;
						int d3 = dif2 >> 10;
						int d4 = dif >> 10;
						if (d3 * d3 + d4 * d4 < maxLatBase2)
						{
							if (isIncluded != null && !isIncluded(hdr))
								continue;
							db = new DistanceBearing(searchPoint, hdr.Location);
							sr = createResult(hdr, db);
							results.Add(sr);
							if (results.Count >= 300)
							{
								Log.Warn("More than 300 navaids were in range while searching in Fast Navaid Lookup. maxResults = {0} Aborting search.", maxResults);
								break;
							}
						}
					}
				}
			}
			return GetTopResults(results, maxResults);
		}
		#endregion

		#region Area Search
		public List<SR> FindByArea<SR>(GeoRectangle searchArea, Func<H, bool> isIncluded, int maxResults, Func<H, DistanceBearing, SR> createResult) where SR : NavDB.GeoSearchable
		{
			List<SR> results = new List<SR>();
			if (!mIsEnabled)
				return results;
			Coordinate sp = searchArea.GetCenter();
			DistanceBearing db;
			SR sr;
			foreach (H hdr in Headers)
			{
				Coordinate loc = hdr.Location;
				if (!searchArea.ContainsCoord(loc))
					continue;
				if (isIncluded != null && !isIncluded(hdr))
					continue;
				// Distances and bearings are taken from the area's centre.
				db = new DistanceBearing(sp, loc);
				sr = createResult(hdr, db);
				results.Add(sr);
			}
			return GetTopResults(results, maxResults);
		}
		#endregion

		#region Other
		public List<SR> HydrateList<SR>(List<H> hdrList, int maxResults, Func<H, DistanceBearing, SR> createSearchResult) where SR : NavDB.GeoSearchable
		{
			int searchResultCount = hdrList.Count;
			// The caller's list is trimmed in place before the enabled check.
			if (searchResultCount > maxResults)
				hdrList.RemoveRange(maxResults, hdrList.Count - maxResults);
			List<SR> results = new List<SR>(hdrList.Count);
			if (!mIsEnabled)
				return results;
			foreach (H hdr in hdrList)
			{
				// Results carry no distance because no search point is given.
				SR result = createSearchResult(hdr, DistanceBearing.Null);
				results.Add(result);
			}
			return results;
		}

		#endregion
	}
}
