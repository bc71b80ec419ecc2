using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace lorriRo.Unzip
{
	/// <summary>
	/// One entry of a zip archive's central directory.
	/// </summary>
	public class FileHeader
	{
		public string FileName;
		public long CompressedSize;
		public long UncompressedSize;
		public DateTime LastModified;
		public FileSystem MadeBy;
		internal long EntryIndex;
	}

	/// <summary>
	/// Zip archive reader for the data installer, the update manifest and the radar cache:
	/// OpenZipFile / AttachToStream read the directory into ZipDir, DecompressZipFile writes one
	/// entry below a folder. Inflating is done by SharpZipLib. All return true on success.
	/// </summary>
	public class InflateZipFile
	{
		private ZipFile _zip;

		public List<FileHeader> ZipDir { get; private set; }

		/// <summary>
		/// Opens the archive and reads its directory. False when it cannot be opened (ZipDir is
		/// then null).
		/// </summary>
		public bool OpenZipFile(string path)
		{
			try
			{
				return AttachToStream(File.OpenRead(path));
			}
			catch (Exception ex)
			{
				Log.Warn("InflateZipFile.OpenZipFile({0}): {1}", path, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Reads the directory of an archive held in a stream (a downloaded manifest); the
		/// stream is closed with the archive.
		/// </summary>
		public bool AttachToStream(Stream stream)
		{
			CloseZipFile();
			try
			{
				_zip = new ZipFile(stream);
				List<FileHeader> dir = new List<FileHeader>();
				foreach (ZipEntry entry in _zip)
				{
					dir.Add(new FileHeader
					{
						FileName = entry.Name,
						CompressedSize = entry.CompressedSize,
						UncompressedSize = entry.Size,
						LastModified = entry.DateTime,
						MadeBy = (FileSystem)entry.HostSystem,
						EntryIndex = entry.ZipFileIndex
					});
				}
				ZipDir = dir;
				return true;
			}
			catch (Exception ex)
			{
				Log.Warn("InflateZipFile.AttachToStream: {0}", ex.Message);
				CloseZipFile();
				return false;
			}
		}

		/// <summary>
		/// Writes one entry to targetFolder + (targetName ?? the entry's name). overwrite: replace
		/// an existing file (otherwise that is a failure); createFolders: create missing folders
		/// on the way. Folder entries only create the folder. True when written.
		/// </summary>
		public bool DecompressZipFile(FileHeader header, string targetFolder, string targetName, bool overwrite, bool createFolders)
		{
			if (_zip == null || header == null)
				return false;
			string target = Path.Combine(targetFolder ?? "", (targetName ?? header.FileName).Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
			try
			{
				ZipEntry entry = _zip[(int)header.EntryIndex];
				string folder = entry.IsDirectory ? target : Path.GetDirectoryName(target);
				if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
				{
					if (!createFolders)
						return false;
					Directory.CreateDirectory(folder);
				}
				if (entry.IsDirectory)
					return true;
				if (File.Exists(target) && !overwrite)
					return false;
				using (Stream input = _zip.GetInputStream(entry))
				using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
				{
					input.CopyTo(output);
				}
				File.SetLastWriteTime(target, entry.DateTime);
				return true;
			}
			catch (Exception ex)
			{
				Log.Warn("InflateZipFile.DecompressZipFile({0}): {1}", target, ex.Message);
				return false;
			}
		}

		public void CloseZipFile()
		{
			if (_zip != null)
			{
				_zip.IsStreamOwner = true;
				_zip.Close();
				_zip = null;
			}
			ZipDir = null;
		}
	}
}
