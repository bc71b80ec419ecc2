using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
	/// <summary>
	/// "Condo" archive: many small files (chart pages, plates, airport photos, map tiles, legends)
	/// in one file. Layout: int count, then count entries of (string name, int offset, int length),
	/// then the file bodies; offsets are from the start of the archive.
	/// </summary>
	public class CondoFile : IDisposable, IFileResourceUser
	{
		private class Entry
		{
			public string Name;
			public int Offset;
			public int Length;
		}

		private readonly List<Entry> entries = new List<Entry>();
		private readonly Dictionary<string, Entry> entriesByName = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
		private FileStream stream;

		public FileResource CondoFilename { get; private set; }

		/// <summary>
		/// Writes an archive holding the given files, in the given order.
		/// </summary>
		public static void Write(string filepath, IList<KeyValuePair<string, byte[]>> files)
		{
			using (var writer = new BinaryWriter(new FileStream(filepath, FileMode.Create)))
			{
				var headerStream = new MemoryStream();
				var headerWriter = new BinaryWriter(headerStream);
				foreach (KeyValuePair<string, byte[]> file in files)
				{
					headerWriter.Write(file.Key);
					headerWriter.Write(0);
					headerWriter.Write(0);
				}
				int offset = sizeof(int) + (int)headerStream.Length;
				writer.Write(files.Count);
				foreach (KeyValuePair<string, byte[]> file in files)
				{
					writer.Write(file.Key);
					writer.Write(offset);
					writer.Write(file.Value.Length);
					offset += file.Value.Length;
				}
				foreach (KeyValuePair<string, byte[]> file in files)
					writer.Write(file.Value);
			}
		}

		/// <summary>
		/// Opens the archive and reads its table of contents; false when it is missing or unreadable.
		/// </summary>
		public bool Initialize(string condofilePath, string condofilename)
		{
			string path = Path.Combine(condofilePath, condofilename);
			if (!Utilities.Paths.FileExists(path))
				return false;
			try
			{
				CondoFilename = FileResource.GetOrCreateFileResource(path, this);
				Enable();
				return stream != null;
			}
			catch (Exception ex)
			{
				Log.Error("Failed to open condo file {0}: {1}", path, ex);
				Disable();
				return false;
			}
		}

		#region IFileResourceUser
		public bool IsEnabled { get { return stream != null; } }

		public void Enable()
		{
			if (stream != null || CondoFilename == null)
				return;
			stream = new FileStream(CondoFilename.Filepath, FileMode.Open, FileAccess.Read, FileShare.Read);
			entries.Clear();
			entriesByName.Clear();
			var reader = new BinaryReader(stream);
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				var entry = new Entry { Name = reader.ReadString(), Offset = reader.ReadInt32(), Length = reader.ReadInt32() };
				entries.Add(entry);
				if (!entriesByName.ContainsKey(entry.Name))
					entriesByName.Add(entry.Name, entry);
			}
		}

		public void Disable()
		{
			if (stream != null)
			{
				stream.Close();
				stream = null;
			}
		}

		public void OnResourceUpdated() { }
		#endregion

		public void Dispose()
		{
			Disable();
			if (CondoFilename != null)
				CondoFilename.RemoveUser(this);
		}

		/// <summary>
		/// Names of the files that start with the filter (letter case ignored), in archive order.
		/// </summary>
		public List<string> GetFileList(string filter)
		{
			var list = new List<string>();
			foreach (Entry e in entries)
				if (string.IsNullOrEmpty(filter) || e.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
					list.Add(e.Name);
			return list;
		}

		public bool ContainsFile(string filename)
		{
			return entriesByName.ContainsKey(filename);
		}

		private byte[] ReadEntry(Entry entry)
		{
			var data = new byte[entry.Length];
			lock (entries)
			{
				stream.Seek(entry.Offset, SeekOrigin.Begin);
				int read = 0;
				while (read < data.Length)
				{
					int n = stream.Read(data, read, data.Length - read);
					if (n <= 0)
						throw new EndOfStreamException(entry.Name);
					read += n;
				}
			}
			return data;
		}

		/// <summary>
		/// The file's bytes, and a stream over them; null when the archive has no such file.
		/// </summary>
		public MemoryStream GetFile(string filename, out byte[] data)
		{
			Entry entry;
			data = null;
			if (stream == null || filename == null || !entriesByName.TryGetValue(filename, out entry))
				return null;
			data = ReadEntry(entry);
			return new MemoryStream(data, 0, data.Length, false);
		}

		/// <summary>
		/// Copies the first file whose name starts with filenamePart into buffer (grown when too small).
		/// </summary>
		public bool GetFirstFile(string filenamePart, out string actualFilename, ref byte[] buffer, out int size)
		{
			actualFilename = null;
			size = 0;
			if (stream == null)
				return false;
			foreach (Entry e in entries)
			{
				if (!e.Name.StartsWith(filenamePart, StringComparison.OrdinalIgnoreCase))
					continue;
				byte[] data = ReadEntry(e);
				if (buffer == null || buffer.Length < data.Length)
					buffer = new byte[data.Length];
				Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
				actualFilename = e.Name;
				size = data.Length;
				return true;
			}
			return false;
		}

		public override string ToString()
		{
			return CondoFilename != null ? CondoFilename.Filepath : "CondoFile";
		}

		/// <summary>
		/// Archive of one state's (or region's) charts, plates or airport photos, opened by name;
		/// the file is the name plus the archive extension.
		/// </summary>
		public class SearchableIndex : CondoFile
		{
			public static string Extension { get { return StringTable.Lookup(56662); } }

			/// <summary>
			/// Opens the archive; null when it is missing or unreadable.
			/// </summary>
			public static SearchableIndex Create(string condofilePath, string condofilename)
			{
				string name = condofilename.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ? condofilename : condofilename + Extension;
				var index = Utilities.Paths.FileExists(Path.Combine(condofilePath, name + DBIndex.Marker)) ? new DBIndex() : new SearchableIndex();
				return index.Initialize(condofilePath, name) ? index : null;
			}
		}

		/// <summary>
		/// Archive whose files are named by a database key: the airport code followed by a separator.
		/// It is marked by a file of the archive's name plus the marker beside it.
		/// </summary>
		public class DBIndex : SearchableIndex
		{
			public static string Marker { get { return StringTable.Lookup(38036); } }
		}

		/// <summary>
		/// Map tile archive: each tile's image, with an optional transparency mask named as the tile
		/// plus ".mask".
		/// </summary>
		public class BinFileIndex : CondoFile
		{
			/// <summary>
			/// Shared scratch buffer for decoding compressed masks.
			/// </summary>
			public static byte[] DecodeBuffer;

			public MemoryStream GetFile(string filename, out byte[] imageData, out byte[] maskData, out int maskLength)
			{
				MemoryStream result = GetFile(filename, out imageData);
				maskData = null;
				maskLength = 0;
				if (result == null)
					return null;
				byte[] mask;
				using (MemoryStream maskStream = GetFile(filename + ".mask", out mask))
				{
					if (maskStream != null)
					{
						maskData = mask;
						maskLength = mask.Length;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Legend archive of the charts: files named "MapKey/LegendName.png"; the legends of each
		/// map are indexed by its key.
		/// </summary>
		public class TextFileIndex : CondoFile
		{
			public class MapLegend
			{
				public string MapKey;
				public List<string> LegendNames = new List<string>();

				public override string ToString() { return MapKey + " (" + LegendNames.Count + ")"; }
			}

			public Dictionary<string, MapLegend> LegendIndex = new Dictionary<string, MapLegend>();
			public List<MapLegend> LegendsCurrentlyInScope = new List<MapLegend>();
			public MapLegend SharedLegend;
			public MapLegend LegendCurrentlySelected;
			public int ImageIndexCurrentlySelected;

			public new bool Initialize(string condofilePath, string condofilename)
			{
				LegendIndex.Clear();
				if (!base.Initialize(condofilePath, condofilename))
					return false;
				foreach (string name in GetFileList(null))
				{
					int slash = name.IndexOf('/');
					if (slash <= 0 || !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
						continue;
					string key = name.Substring(0, slash);
					MapLegend legend;
					if (!LegendIndex.TryGetValue(key, out legend))
					{
						legend = new MapLegend { MapKey = key };
						LegendIndex.Add(key, legend);
					}
					legend.LegendNames.Add(name.Substring(slash + 1, name.Length - slash - 1 - 4));
				}
				return true;
			}
		}
	}
}
