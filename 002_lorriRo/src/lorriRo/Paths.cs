/*
 * Wraps file and directory operations so that failure comes back as a bool or a fallback value and
 * is logged instead of thrown, and reshapes paths into absolute or directory forms. The
 * directory-contents cleaner calls the file and directory deleters, whose short overloads forward
 * to the full ones with default flags. GetAbsolutePath either keeps a path relative or expands it
 * with GetFullPath, then shapes the result by PathType using HasExtension and a trailing-separator
 * check.
 */
using Microsoft.Win32;
using SystemPath = System.IO.Path;
using SystemDirectory = System.IO.Directory;
using System.IO;
using System.Collections.Generic;
using System;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;
namespace lorriRo
{
	public static partial class Utilities
	{
		public partial class Paths
		{
			#region File/Directory Helpers
			/// <summary>
			/// Failures are combined with &amp;=, so one failed delete makes the result false but
			/// the remaining deletes still run; a missing folder yields true.
			/// </summary>
			public static bool TryDeleteDirectoryContents(string directoryPath, bool deleteSubfolders)
			{
				bool success = true;

				if(Directory.Exists(directoryPath))
				{
					string path;
					string[] files = SystemDirectory.GetFiles(directoryPath);
					for (int i = 0; i < files.Length; i++)
					{
						path = files[i];
						success &= TryDeleteFile(path, false);
					}

					if(!deleteSubfolders)
						return success;

					string[] subdirectories = SystemDirectory.GetDirectories(directoryPath);
					for (int i = 0; i < subdirectories.Length; i++)
					{
						string subdirectoryPath = subdirectories[i];
						success &= TryDeleteDirectoryContents(subdirectoryPath, false); //call TryDeleteDirectoryContents recursively to make sure even the subfolders are empty before we try to delete them.
						// TryDeleteDirectory deletes recursively, so any nested folders left after
						// the one-level emptying above are removed here.
						success &= TryDeleteDirectory(subdirectoryPath, false);
					}
				}

				return success;
			}
			
			/// <summary>
			/// Strips at most one trailing separator of either kind, so "a/b//" becomes "a/b/";
			/// null or empty input comes back unchanged.
			/// </summary>
			public static string RemoveDirectoryEnding(string directoryPath)
			{ 
				if(string.IsNullOrEmpty(directoryPath))
					return directoryPath;

				char lastChar = directoryPath[directoryPath.Length-1];
				if(lastChar == SystemPath.DirectorySeparatorChar || lastChar == SystemPath.AltDirectorySeparatorChar)
					directoryPath = directoryPath.Substring(0, directoryPath.Length-1);

				return directoryPath;
			}

			/// <summary>
			/// Returns false when the source is missing, when an existing target cannot be deleted,
			/// or when the move throws; the target is deleted first because File.Move will not
			/// overwrite.
			/// </summary>
			public static bool TryMoveFile(string filePath, string newFilePath)
			{
				bool success;
				try
				{
					if (File.Exists(filePath))
					{
						bool targetExists = File.Exists(newFilePath);
						if (targetExists)
						{
							bool deleted = TryDeleteFile(newFilePath);
							if (!deleted)
							{
								Log.Warn("Could not move file \"{0}\" to \"{1}\" because the new File already exists and could not be deleted.", filePath, newFilePath);
								return false;
							}
						}
						File.Move(filePath, newFilePath);
						success = true;
					}
					else
						success = false;
				}
				catch (System.Exception ex)
				{
					Log.Error("Error moving file \"{0}\" to \"{1}\": {2}", filePath, newFilePath, ex);
					success = false;
				}
				return success;
			}

			public static bool TryDeleteFile(string filePath)
			{
				return TryDeleteFile(filePath, true);
			}
			public static bool TryDeleteFile(string filePath, bool verifyExists)
			{
				return TryDeleteFile(filePath, verifyExists, false);
			}
			/// <summary>
			/// Null or empty paths and, with verifyExists, a missing file or parent folder count as
			/// success. A failed delete is retried once after resetting attributes to Normal, which
			/// clears read-only; only a failed retry returns false, or is rethrown when
			/// throwException is set.
			/// </summary>
			public static bool TryDeleteFile(string filePath, bool verifyExists, bool throwException)
			{
				if (string.IsNullOrEmpty(filePath))
					return true;

				try
				{
					if (verifyExists && (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(filePath)) || !File.Exists(filePath)))
						return true;
					File.Delete(filePath);
				}
				catch (System.Exception ex)
				{
					try
					{
						var info = new FileInfo(filePath);
						info.Attributes = FileAttributes.Normal; //some devices need this
						info.Delete();
					}
					catch (System.Exception innerEx)
					{
						if (throwException)
							throw innerEx;
						Log.Info("Tried deleting \"{0}\"; failed with first try: {1}; failed with second try: {2}.", filePath, ex, innerEx);
						return false;
					}
				}
				return true;
			}

			public static bool TryDeleteDirectory(string directoryPath) { return TryDeleteDirectory(directoryPath, true); }
			/// <summary>
			/// Deletes the folder with everything in it; with verifyExists a missing folder returns
			/// true, otherwise Directory.Delete throws on it and the method logs and returns false.
			/// </summary>
			public static bool TryDeleteDirectory(string directoryPath, bool verifyExists)
			{
				if (string.IsNullOrEmpty(directoryPath))
					return true;

				try
				{
					if (verifyExists)
					{
						if (!Directory.Exists(directoryPath))
							return true;
					}
					Directory.Delete(directoryPath, true);
				}
				catch (System.Exception ex)
				{
					Log.Info("Tried deleting \"{0}\" failed with second try: {1}", directoryPath, ex);
					return false;
				}
				return true;
			}
			/// <summary>
			/// Null entries are skipped; the first existing folder in argument order wins, or null
			/// if none exist.
			/// </summary>
			public static string GetFirstExistingDirectory(params string[] possibleDirectoryPaths)
			{
				for(int i = 0; i < possibleDirectoryPaths.Length; i++)
				{
					string path = possibleDirectoryPaths[i];
					if(path != null && Directory.Exists(path))
						return path;
				}
				return null;
			}
			public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, params string[] possibleDirectoryPaths)
			{
				return GetFirstExistingDirectoryContaining(subDirectoryOrFile, (IEnumerable<string>)possibleDirectoryPaths);
			}
			public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, IEnumerable<string> possibleDirectoryPaths)
			{
				if (subDirectoryOrFile == null)
					subDirectoryOrFile = string.Empty;

				foreach (string directoryPath in possibleDirectoryPaths)
				{
					string testFile = Path.Combine(directoryPath, subDirectoryOrFile);
					if(System.IO.File.Exists(testFile) || System.IO.Directory.Exists(testFile))
						return directoryPath;
				}
				return null;
			}

			public static string GetAbsolutePathWithDriveLetter(string path)
			{
				if (path == null)
					path = string.Empty;
				return SystemPath.GetFullPath(path);
			}
			public static string GetAbsoluteFilePath(string path) { return GetAbsolutePath(path, PathType.File); }
			public static string GetAbsoluteFolderPath(string path) { return GetAbsolutePath(path, PathType.Directory); }
			public static string GetAbsoluteFolderPathForFile(string path) { return GetAbsolutePath(path, PathType.DirectoryOfFilePath); }
			public static string GetAbsolutePath(string path) { return GetAbsolutePath(path, PathType.DirectoryIfNoExtension); }
			/// <summary>
			/// Empty input gives an empty string. Paths starting with "./" or ".\", and paths
			/// starting with a separator when PreserveNonDrivePathsOnPC is set, stay relative with
			/// separators normalized; others go through GetFullPath. Exceptions are swallowed and
			/// the path as changed so far is returned.
			/// </summary>
			public static string GetAbsolutePath(string path, PathType type)
			{
				if (string.IsNullOrEmpty(path))
					return string.Empty;
				bool isExplicitRelativePath;
				string returnPath;
				try
				{
					isExplicitRelativePath = path.StartsWith(".\\") || path.StartsWith("./");
					if (isExplicitRelativePath)
						path = "./" + path;

					if (isExplicitRelativePath || (PreserveNonDrivePathsOnPC && IsNonDrivePath(path)))
					{
						#region Path Normalization
						path = NormalizeDirectorySeparator(path); //done at this end because some operating systems require a specific kind of directory slash (\\ for Windows, etc)
						
						#endregion
					}
					else
					{
						path = System.IO.Path.GetFullPath(path);
					}
					// From here the variable means the path already ends in the primary separator,
					// which the cases below use to avoid adding a second one.
					isExplicitRelativePath = path[path.Length-1] == SystemPath.DirectorySeparatorChar;
					switch (type)
					{
						case PathType.File:
							returnPath = path;
							break;
						case PathType.DirectoryIfNoExtension:
							if (!isExplicitRelativePath && !HasExtension(path))
								path += SystemPath.DirectorySeparatorChar;
							returnPath = path;
							break;
						case PathType.DontAssumeFileOrDirectory:
							returnPath = path;
							break;
						case PathType.Directory:
							if (!isExplicitRelativePath)
								path += SystemPath.DirectorySeparatorChar;
							returnPath = path;
							break;
						// With an extension the path is cut back to its folder, keeping the last
						// separator, so "C:\data\a.txt" gives "C:\data\"; if that separator is at
						// index 0 or absent the result is empty.
						case PathType.DirectoryOrParentIfHasExtension:
							if (isExplicitRelativePath)
							{
								returnPath = path;
							}
							else if (HasExtension(path))
							{
								int nextDelimiter = path.LastIndexOf(SystemPath.DirectorySeparatorChar);
								returnPath = nextDelimiter > 0 ? path.Substring(0, nextDelimiter + 1) : string.Empty;
							}
							else
								returnPath = path += SystemPath.DirectorySeparatorChar;
							break;
						// Unlike the case above, the cut happens even without an extension, so
						// "C:\data\sub" gives "C:\data\".
						case PathType.DirectoryOfFilePath:
						{
							if (isExplicitRelativePath)
							{
								returnPath = path;
							}
							else
							{
								int nextDelimiter = path.LastIndexOf(SystemPath.DirectorySeparatorChar);
								string directoryPath = nextDelimiter > 0 ? path.Substring(0, nextDelimiter + 1) : string.Empty;
								bool hasExtension = HasExtension(path);
								returnPath = directoryPath;
							}
							break;
						}
						default: return path;
					}
					return returnPath;
				}
				catch(Exception ex)
				{
				}
				return path;
			}

			public static bool IsNonDrivePath(string path)
			{
				if (string.IsNullOrEmpty(path))
					return false;
				if (path[0] == SystemPath.DirectorySeparatorChar)
					return true;
				if (path[0] == SystemPath.AltDirectorySeparatorChar)
					return true;
				return false;
			}

			public static string NormalizeDirectorySeparator(string path)
			{
				return path.Replace(SystemPath.AltDirectorySeparatorChar, SystemPath.DirectorySeparatorChar);
			}

			/// <summary>
			/// Compares the first dot with the first primary separator: "a.b" gives 1 &gt; -1,
			/// true; "abc" gives -1 &gt; -1, false; a dot in a folder name after the first
			/// separator also counts.
			/// </summary>
			public static bool HasExtension(string path)
			{
				return path != null && path.IndexOf('.') > path.IndexOf(SystemPath.DirectorySeparatorChar);
			}

			public static string EnsureTrailingSlash(string path) { return EnsureTrailingSlash(path, true); }
			/// <summary>
			/// Adds or removes one trailing primary separator so its presence matches
			/// ensureHasTrailingSlash; null or empty input gives an empty string either way.
			/// </summary>
			public static string EnsureTrailingSlash(string path, bool ensureHasTrailingSlash)
			{
				if (string.IsNullOrEmpty(path))
					return string.Empty;

				bool hasTrailingSlash = path[path.Length - 1] == SystemPath.DirectorySeparatorChar;
				if(hasTrailingSlash != ensureHasTrailingSlash)
				{
					if(hasTrailingSlash)
						path = path.Substring(0, path.Length - 1);
					else
						path += SystemPath.DirectorySeparatorChar;
				}
				return path;
			}
			public static string RenameFolder(string oldPath, string newPath) { return RenameFolder(oldPath, newPath, true); }
			/// <summary>
			/// Moves the folder only if it exists and the new path does not, logging exceptions
			/// rather than throwing.
			/// </summary>
			public static string RenameFolder(string oldPath, string newPath, bool logErrorIfNewPathExists)
			{
				try
				{
					if(Directory.Exists(oldPath))
					{
						if(Directory.Exists(newPath))
						{
							if(logErrorIfNewPathExists)
								Log.Error("Tried renaming \"{0}\" but the desired new path \"{1}\" already existed", oldPath, newPath);
						}
						else
							Directory.Move(oldPath, newPath);
					}
				}
				catch(Exception ex)
				{
					Log.Error("Tried renaming folder old path:\"{0}\" new path:\"{1}\" encountered Exception: {2}", oldPath, newPath, ex);
				}
				// Returns wherever the folder is afterwards: newPath if it exists, even when it
				// already existed and no move happened, otherwise oldPath, also the fallback if
				// the check throws.
				try
				{
					if(Directory.Exists(newPath))
						return newPath;
					else
						return oldPath;
				}
				catch
				{
					return oldPath;
				}
			}
			#endregion
		}
	}
}
