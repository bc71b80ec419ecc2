/*
 * Holds an update manifest as a tree of component groups, components and files, and fetches,
 * serializes, searches and sizes it. DownloadManifestFromServer opens the manifest over HTTP,
 * unzips it into the temp folder and passes the extracted file to Load. Load deserializes through
 * one cached XmlSerializer and then runs SetParents. SetParents links each component and file back
 * to its owner and sets selection defaults from the group code, and SelectedDownloadSize reads
 * those parent links. The lookups and enumerators walk ComponentGroups in list order and return
 * the first match.
 */
using lorriRo.Unzip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace lorriRo.Updating
{
	public class Manifest
	{
		/// <summary>
		/// Builds a summary from the Languages.USES text, the group count and Size, in MB from
		/// 1,000,000 bytes up and in KB below that. The KB branch rounds up, so 1,500 bytes gives
		/// (1500+1023)/1024 = 2 KB. The MB branch adds 1,000,000 and then divides by 1024 twice, so
		/// 1,500,000 bytes gives 2,500,000/1024/1024 = 2 MB.
		/// </summary>
		public override string ToString()
		{
			if (Size >= 1000000L)
			{
				return string.Concat(new object[]
				{
					Languages.USES,
					ComponentGroups.Count,
					" ",
					checked((Size + 1000000L) / 1024L / 1024L),
					"MB"
				});
			}
			return string.Concat(new object[]
			{
				Languages.USES,
				ComponentGroups.Count,
				" ",
				checked((Size + 1023L) / 1024L),
				"KB"
			});
		}

		public int ManifestVersion
		{
			get
			{
				return _iManifestVersion;
			}
			set
			{
				_iManifestVersion = value;
			}
		}

		/// <summary>
		/// Returns null when no stream opens, and also when the zip cannot be attached or an entry
		/// fails to extract. Only the first case sets hasInternetConnection to false.
		/// </summary>
		public static Manifest DownloadManifestFromServer(string url, out bool hasInternetConnection)
		{
			Thread.Sleep(100);
			Stream stream = WebDownloader.OpenHttpStream(url, out _, false, true);
			hasInternetConnection = stream != null;
			if (stream == null)
			{
				return null;
			}
			InflateZipFile inflateZipFile = new InflateZipFile();
			bool attached = inflateZipFile.AttachToStream(stream);
			checked
			{
				if (!attached)
				{
					Log.Error("Could not attach to manifest stream: {0}", new object[]
					{
						url
					});
					return null;
				}
				// Each entry is extracted into Constants.TempDir and stream is reassigned to a
				// file stream on it, so with several entries the last one extracted is the one
				// parsed. Any failed extraction ends the download with null.
				using (List<FileHeader>.Enumerator enumerator = inflateZipFile.ZipDir.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						FileHeader current = enumerator.Current;
						bool decompressFailed = !inflateZipFile.DecompressZipFile(current, Constants.TempDir, null, true, true);
						if (decompressFailed)
						{
							return null;
						}
						stream = new FileStream(Constants.TempDir + current.FileName, FileMode.Open);
					}
				}
				// Load(Stream) logs a parse error and returns null rather than throwing.
				Manifest manifest = Manifest.Load(stream);
				stream.Close();
				return manifest;
			}
		}

		public void ClearSelections()
		{
			IEnumerator<Component> enumerator = AllComponents().GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					Component current = enumerator.Current;
					bool selected = false;
					current.IsSelected = selected;
				}
			}
			finally
			{
				if (enumerator != null)
				{
					enumerator.Dispose();
				}
			}
		}

		/// <summary>
		/// Yields lazily in group order, so the lists are read only as the caller iterates.
		/// </summary>
		public IEnumerable<Component> AllComponents()
		{
			foreach (ComponentGroup componentGroup in ComponentGroups)
			{
				foreach (Component component in componentGroup.Components)
				{
					yield return component;
				}
			}
		}

		/// <summary>
		/// Flattens groups, then components, then files, in list order.
		/// </summary>
		public IEnumerable<ComponentFile> AllFiles()
		{
			foreach (ComponentGroup componentGroup in ComponentGroups)
			{
				foreach (Component component in componentGroup.Components)
				{
					foreach (ComponentFile componentFile in component.Files)
					{
						yield return componentFile;
					}
				}
			}
		}

		/// <summary>
		/// Counts a component only when its group is selected, its download is possible and it is
		/// itself selected. For example, a selected group with selected components of 300 and 700
		/// bytes, one of them not downloadable, gives 300. ParentComponentGroup must already be set
		/// by SetParents.
		/// </summary>
		public long SelectedDownloadSize
		{
			get
			{
				long total = 0L;
				IEnumerator<Component> enumerator = AllComponents().GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						Component current = enumerator.Current;
						bool groupNotSelected = !current.ParentComponentGroup.IsSelected;
						if (!groupNotSelected)
						{
							bool notDownloadable = !current.IsDownloadPossible;
							if (!notDownloadable)
							{
								bool notSelected = !current.IsSelected;
								if (!notSelected)
								{
									total = checked(total + current.Size);
								}
							}
						}
					}
				}
				finally
				{
					if (enumerator != null)
					{
						enumerator.Dispose();
					}
				}
				return total;
			}
		}

		/// <summary>
		/// Sums group sizes in checked arithmetic, so overflow throws OverflowException and does
		/// not wrap.
		/// </summary>
		public long Size
		{
			get
			{
				long total = 0L;
				checked
				{
					using (List<ComponentGroup>.Enumerator enumerator = ComponentGroups.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							ComponentGroup current = enumerator.Current;
							total += current.Size;
						}
					}
					return total;
				}
			}
		}

		/// <summary>
		/// Returns the first group with this code, or else appends a new one. Calls through here
		/// therefore never add two groups with the same code.
		/// </summary>
		public ComponentGroup GetOrCreateComponentGroup(GroupCode code)
		{
			using (List<ComponentGroup>.Enumerator enumerator = ComponentGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ComponentGroup current = enumerator.Current;
					bool isMatch = current.Code == code;
					if (isMatch)
					{
						return current;
					}
				}
			}
			ComponentGroup componentGroup = new ComponentGroup(code);
			ComponentGroups.Add(componentGroup);
			return componentGroup;
		}

		/// <summary>
		/// Only the argument is lowercased and the compare is exact, so "Maps" finds a group named
		/// "maps" but not one named "Maps". Returns null when nothing matches.
		/// </summary>
		public ComponentGroup GetGroupByName(string groupName)
		{
			groupName = groupName.ToLower();
			using (List<ComponentGroup>.Enumerator enumerator = ComponentGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ComponentGroup current = enumerator.Current;
					bool nameDiffers = current.GroupName != groupName;
					if (!nameDiffers)
					{
						return current;
					}
				}
			}
			return null;
		}

		public ComponentGroup GetGroupByCode(GroupCode code)
		{
			using (List<ComponentGroup>.Enumerator enumerator = ComponentGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ComponentGroup current = enumerator.Current;
					bool codeDiffers = current.Code != code;
					if (!codeDiffers)
					{
						return current;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Matches case-insensitively and returns the first hit across all groups, or null.
		/// </summary>
		public ComponentFile GetComponentFileByFileName(string fileName)
		{
			using (List<ComponentGroup>.Enumerator enumerator = ComponentGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					using (List<Component>.Enumerator componentEnumerator = enumerator.Current.Components.GetEnumerator())
					{
						while (componentEnumerator.MoveNext())
						{
							using (List<ComponentFile>.Enumerator fileEnumerator = componentEnumerator.Current.Files.GetEnumerator())
							{
								while (fileEnumerator.MoveNext())
								{
									ComponentFile current = fileEnumerator.Current;
									bool isMatch = fileName.Equals(current.FileName, StringComparison.OrdinalIgnoreCase);
									if (isMatch)
									{
										return current;
									}
								}
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Builds the serializer on first use and reuses it for every Load and Save.
		/// </summary>
		public static XmlSerializer GetSerializer()
		{
			bool notCreated = Manifest.Serializer == null;
			if (notCreated)
			{
				Manifest.Serializer = new XmlSerializer(typeof(Manifest));
			}
			return Manifest.Serializer;
		}

		/// <summary>
		/// Unlike Load(Stream), this overload lets open and parse exceptions propagate, though the
		/// file is still closed.
		/// </summary>
		public static Manifest Load(string filePath)
		{
			FileStream fileStream = File.OpenRead(filePath);
			Manifest result;
			try
			{
				Manifest manifest = (Manifest)Manifest.GetSerializer().Deserialize(fileStream);
				Manifest.SetParents(manifest);
				result = manifest;
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Dispose();
				}
			}
			return result;
		}

		public static Manifest Load(Stream stream)
		{
			Manifest result;
			try
			{
				Manifest manifest = (Manifest)Manifest.GetSerializer().Deserialize(stream);
				Manifest.SetParents(manifest);
				result = manifest;
			}
			catch (Exception ex)
			{
				Log.Error("Manifest.Load(stream) failed: {0}", new object[]
				{
					ex
				});
				result = null;
			}
			return result;
		}

		public void Save(string filePath)
		{
			FileStream fileStream = File.Create(filePath);
			try
			{
				Manifest.GetSerializer().Serialize(fileStream, this);
				// Runs after writing, so it reapplies the code-based selection defaults to this
				// instance.
				Manifest.SetParents(this);
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Dispose();
				}
			}
		}

		/// <summary>
		/// Must run after each deserialization, since the parent references and the always-selected
		/// flag are set here.
		/// </summary>
		private static void SetParents(Manifest m)
		{
			using (List<ComponentGroup>.Enumerator enumerator = m.ComponentGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ComponentGroup componentGroup = enumerator.Current;
					// Codes up to 4 are forced always selected, codes 13 and up start deselected,
					// and codes 5 to 12 keep their deserialized state.
					if ((int)componentGroup.Code <= 4)
					{
						componentGroup.IsAlwaysSelected = true;
					}
					else
					{
						bool startsDeselected = (int)componentGroup.Code >= 13;
						if (startsDeselected)
						{
							componentGroup.IsSelected = false;
						}
					}
					using (List<Component>.Enumerator componentEnumerator = componentGroup.Components.GetEnumerator())
					{
						while (componentEnumerator.MoveNext())
						{
							Component component = componentEnumerator.Current;
							component.ParentComponentGroup = componentGroup;
							using (List<ComponentFile>.Enumerator fileEnumerator = component.Files.GetEnumerator())
							{
								while (fileEnumerator.MoveNext())
								{
									ComponentFile componentFile = fileEnumerator.Current;
									componentFile.ParentComponent = component;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The returned stream is positioned at its end, so callers must set Position to 0 before
		/// reading, and they own its disposal.
		/// </summary>
		public MemoryStream Save()
		{
			MemoryStream memoryStream = new MemoryStream();
			Manifest.GetSerializer().Serialize(memoryStream, this);
			return memoryStream;
		}

		/// <summary>
		/// Public so that XmlSerializer reads and writes it.
		/// </summary>
		public List<ComponentGroup> ComponentGroups = new List<ComponentGroup>();

		public bool AreUpdatesAvailable;

		private int _iManifestVersion;

		/// <summary>
		/// Static, so one instance is shared by every manifest.
		/// </summary>
		private static XmlSerializer Serializer;
	}
}
