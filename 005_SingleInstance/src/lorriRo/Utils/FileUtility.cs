/*
 * Static helpers for the file system: turning paths into absolute file or folder forms, splitting
 * a folder from a file path, building URL paths, and creating or deleting files and folders on a
 * best-effort basis. GetAbsolutePath does the main work. The File, Folder and FolderForFile
 * wrappers each pick a PathType. The path is resolved by Path.GetFullPath, or only has its
 * separators normalized when PreserveNonDrivePathsOnPC applies. The type then decides whether a
 * separator is appended or the last segment is dropped. Create and delete helpers report failure
 * as false and log it through Log.Info. The public static switches are shared by every caller in
 * the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;

namespace lorriRo.Utils
{

    public class PathUtility
    {
        public const char Wildcard = '*';
        public const string WildcardString = "*";
        public const string ParentDirectoryIndicator = @"..\";

        public static bool RelativeToSDCardByDefault = false;

        /// <summary>
        /// Both separator kinds, searched by GetDirectoryForFilePath; where they are the same
        /// character the array simply holds it twice.
        /// </summary>
        public static char[] DirectorySeparatorChars = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>
        /// When true, EncodeUrlFromPath escapes with Uri.EscapeUriString instead of
        /// Uri.EscapeDataString; it is a process-wide switch.
        /// </summary>
        public static bool EscapeSpaceInUrlAsPlusSign = false;

        /// <summary>
        /// Useful when UnitTesting on a PC so that you can pass an absolute linux path.
        /// Note: this should only be set to True in unit tests so that they pass.
        /// </summary>
        public static bool PreserveNonDrivePathsOnPC = false;


        public static IEnumerable<string> GetRemovableDrives()
        {
            return new string[] { };
        }

        /// <summary>
        /// Given a path, like "c:\folder1\file.txt" return a directory like "c:\".
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetDriveLetter(string path)
        {
            // DirectoryInfo does not need the path to exist. For "c:\folder1\file.txt" on Windows,
            // Root.Name is "c:\". A rooted Unix path gives "/". A relative path is resolved
            // against the current directory first.
            var dir = new DirectoryInfo(path);
            string drive = dir.Root.Name;
            return drive;
        }

        public static bool IsPathOnRemovableDrive(string path)
        {
            // The desktop build answers from the drive's type, as the moving map's copy does.
            try
            {
                return new DriveInfo(new DirectoryInfo(path).Root.Name).DriveType == DriveType.Removable;
            }
            catch (Exception)
            {
                // Any exception, such as an invalid path or a root with no drive behind it, makes
                // the answer false.
                return false;
            }
        }

        /// <summary>
        /// Escape each character in the path excluding directory separator characters.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string EncodeUrlFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            // On Windows, backslashes become '/' first. EscapeDataString then turns each '/' into
            // %2F, which the next lines restore. Example: "a b\c" becomes "a b/c", then
            // "a%20b%2Fc", then "a%20b/c".
            path = path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string encodedUrl = EscapeSpaceInUrlAsPlusSign ? Uri.EscapeUriString(path) : Uri.EscapeDataString(path);
            encodedUrl = encodedUrl.Replace("%2F", "/"); // replace escaped separator characters
            return encodedUrl;
        }

        public static string GetDirectoryForFilePath(string filePath)
        {
            if (string.IsNullOrEmpty (filePath))
            {
                return string.Empty;
            }
            // Either separator kind counts, and the result has no trailing separator:
            // "c:\folder1\file.txt" gives "c:\folder1". The input comes back unchanged when it has
            // no separator, or when its only separator is at index 0, as in "/file".
            int lastDirSeparator = filePath.LastIndexOfAny(DirectorySeparatorChars);
            if (lastDirSeparator > 0)
            {
                return filePath.Substring(0, lastDirSeparator);
            }
            return filePath;
        }

        public static string GetFileNameFromStream(Stream stream)
        {
            // Any stream, even null, yields a printable name: "{null}", the FileStream's path, or
            // the type name in braces such as "{MemoryStream}".
            if (stream == null) return "{null}";
           
            var fileStream = stream as FileStream;
 	        if (fileStream != null)
            {
                return fileStream.Name ?? "{unnamed file stream}";
            }
            else
            {
                return "{" + stream.GetType().Name + "}";                
            }
        }

        public static bool FileHasSameContentByLength(string tempSourceFilePath, string targetFile)
        {
            try
            {
                FileInfo fileInfo = new FileInfo (tempSourceFilePath);
                FileInfo fi2 = new FileInfo (targetFile);
                // Only lengths are compared, so files of equal size with different bytes still
                // count as the same. A missing or unreadable file throws inside the try and gives
                // false.
                if (fileInfo.Length == fi2.Length)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // give up and assume content is different
            }
            return false;
        }

        public static string GetStringFromAscii(Byte[] bytes)
        {
            // Encoding.ASCII turns each byte above 0x7F into '?'.
            string asciiString = System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length);
            return asciiString;
        }

        public static string GetDirectoryForAssembly(Assembly assembly)
        {
            // GetAbsoluteFolderPathForFile drops the file name and keeps the trailing separator,
            // so the result is the assembly's folder ending in a separator.
            string dirPath = GetPathForAssembly(assembly);
            return GetAbsoluteFolderPathForFile(dirPath);
        }

        public static string GetPathForAssembly(Assembly assembly)
        {
            string dirPath = assembly.GetName().CodeBase;  // In Xap file, this returns an unknown unicode string like ".x.y.z"
            if (dirPath.StartsWith("file:///"))
            {
                dirPath = dirPath.Remove(0, (Path.DirectorySeparatorChar == '/' ? "file://" : "file:///").Length);
            }
            return dirPath;
        }

        public static bool EnsureDirectoryExistsForFilePath(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath) && filePath.IndexOfAny(new char[] { '\\', '/' }) < 0)
            {
                // A bare file name lives in the current folder, which already exists. '\' separates
                // names on the device, so a device path is never bare, also on a host where it is
                // not a separator.
                return true;
            }
            // A null or empty path reaches EnsureDirectoryExists as an empty string, where
            // CreateDirectory throws and the result is false.
            string directoryPath = GetDirectoryForFilePath(filePath);
            return EnsureDirectoryExists(directoryPath);
        }

        public static bool EnsureDirectoryExists(string directoryPath)
        {
            directoryPath.EndsWith("nav", StringComparison.OrdinalIgnoreCase);
            // Returns true when the folder already exists or creation succeeds; CreateDirectory
            // also builds any missing parent folders.
            if (!Directory.Exists(directoryPath))
            {
                try
                {
                    Directory.CreateDirectory(directoryPath);
                    return true;
                }
                catch (Exception)
                {
                    // Sometimes we can't create the folder because we don't have permission.
                    return false;
                }
            }
            return true;
        }

        public static bool TryDeleteDirectoryContents(string directoryPath)
        {
            return TryDeleteDirectoryContents(directoryPath, true);
        }

        // Failing to delete a file is not critical to this app so just do it when possible.
        public static bool TryDeleteDirectoryContents(string directoryPath, bool deleteSubfolders)
        {
            // Starts true and is ANDed with every delete result. One failure makes the whole call
            // return false, while the remaining items are still tried. A folder that does not
            // exist gives true.
            bool successFiles = true;

            if (Directory.Exists(directoryPath))
            {
                foreach (string file in Directory.GetFiles(directoryPath))
                {
                    // verifyExists is false because each name comes from the listing just taken.
                    successFiles &= TryDeleteFile(file, false);
                }
                if (deleteSubfolders)
                {
                    // Each subfolder first has its own files removed. TryDeleteDirectory then
                    // calls Directory.Delete in recursive mode, so deeper folders go with it.
                    foreach (string subfolder in Directory.GetDirectories(directoryPath))
                    {
                        // Note: not recursive! Enhance to delete folders with contents as necessary.
                        successFiles &= TryDeleteDirectoryContents(subfolder, false);
                        // and then delete folder itself
                        successFiles &= TryDeleteDirectory(subfolder, false);
                    }
                }
            }
            return successFiles;
        }

        public static string RemoveDirectoryEnding(string directoryPath)
        {
            // Removes at most one trailing separator of either kind: "c:\a\" gives "c:\a", and a
            // root "c:\" becomes "c:".
            if (string.IsNullOrEmpty(directoryPath)) return directoryPath;
            char lastChar = directoryPath[directoryPath.Length-1];
            if (lastChar == System.IO.Path.DirectorySeparatorChar || lastChar == Path.AltDirectorySeparatorChar)
            {
                directoryPath = directoryPath.Substring(0, directoryPath.Length - 1);
            }
            return directoryPath;
        }

        public static bool TryDeleteFile(string filePath)
        {
            return TryDeleteFile(filePath, true);
        }

        /// <summary>
        /// Set verifyExists false if checking File existence will fail e.g., where !File.Exists("/dev/sdb1");
        /// </summary>
        public static bool TryDeleteFile(string filePath, bool verifyExists)
        {
            return TryDeleteFile(filePath, verifyExists, false);
        }

        /// <summary>
        /// Set verifyExists false if checking File existence will fail e.g., where !File.Exists("/dev/sdb1");
        /// </summary>
        public static bool TryDeleteFile(string filePath, bool verifyExists, bool throwException)
        {
            // An empty path means nothing to delete and counts as success.
            if (string.IsNullOrEmpty(filePath)) return true;
            try
            {
                if (verifyExists)
                {
                    // With verifyExists, a missing parent folder or a missing file counts as
                    // already deleted.
                    string parentDir = Path.GetDirectoryName(filePath);
                    if ((!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir)) || !File.Exists(filePath))
                    {
                        return true;
                    }
                }
                File.Delete (filePath);
            }
            catch (Exception e)
            {
                try
                {
                    // The retry clears attributes such as read-only, which can make File.Delete
                    // fail, then deletes again. Only a failed retry makes the call fail. The log
                    // shows the first exception, while throwException rethrows the second.
                    FileInfo file = new FileInfo(filePath);
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                catch (Exception eRest)
                {
                    if (throwException) throw eRest;
                    Log.Info("Failed to delete file '{0}' due to exception: {1}", filePath, e);
                    return false;
                }
            }
            return true;
        }

        public static bool TryDeleteDirectory(string directoryPath)
        {
            // The contents step's result is ignored; the return value reflects only deleting the
            // folder itself.
            PathUtility.TryDeleteDirectoryContents(directoryPath);
            return TryDeleteDirectory(directoryPath, true);
        }

        public static bool TryDeleteDirectory(string directoryPath, bool verifyExists)
        {
            if (string.IsNullOrEmpty(directoryPath)) return true;
            try
            {
                if (verifyExists && !Directory.Exists(directoryPath))
                {
                    return true;
                }
                // Recursive delete, with no attribute-clearing retry as in TryDeleteFile; any
                // exception is logged and gives false.
                Directory.Delete(directoryPath, true);
            }
            catch (Exception e)
            {
                Log.Info("Failed to delete folder '{0}' due to exception: {1}", directoryPath, e);
                return false;
            }
            return true;
        }

        public static string GetFirstExistingDirectory(params string[] possibleDirectoryPaths)
        {
            // Paths are tried in argument order, so earlier ones take priority; null entries are
            // skipped and null means none exists.
            foreach (var path in possibleDirectoryPaths)
            {
                if (path != null && Directory.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, params string[] possibleDirectoryPaths)
        {
            // The cast binds the call to the IEnumerable overload. Passed as is, the array would
            // pick this params overload again through the identity conversion and recurse without
            // end.
            return GetFirstExistingDirectoryContaining(subDirectoryOrFile, (IEnumerable<string>) possibleDirectoryPaths);
        }

        public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, IEnumerable<string> possibleDirectoryPaths)
        {
            // Path.Combine with an empty second part returns the base, so a null name only checks
            // that the base itself exists.
            if (subDirectoryOrFile == null)
            {
                subDirectoryOrFile= System.String.Empty;
            }
            // Returns the base folder, not the combined path, and the lazy query stops at the
            // first match. Example: "maps" with {null, "C:\a", "C:\b"}, where only C:\b\maps
            // exists, gives "C:\b".
            return (possibleDirectoryPaths)
                .Where(path => path != null)
                .Select(baseDirectory => new {path = baseDirectory, subPath = Path.Combine(baseDirectory, subDirectoryOrFile)})
                .Where(e => Directory.Exists(e.subPath) || File.Exists(e.subPath))
                .Select(e => e.path)
                .FirstOrDefault();
        }

        public static string GetAbsolutePathWithDriveLetter(string path)
        {
            if (path == null) path = string.Empty;
            return Path.GetFullPath(path);
        }

        public static string GetAbsoluteFilePath(string path)
        {
            return GetAbsolutePath(path, PathType.File);
        }

        public static string GetAbsoluteFolderPath(string path)
        {
            return GetAbsolutePath(path, PathType.Directory);
        }

        public static string GetAbsoluteFolderPathForFile(string path)
        {
            return GetAbsolutePath(path, PathType.DirectoryOfFilePath);
        }

        public static string GetAbsolutePath(string path)
        {
            // With no type given, a path whose last segment has no dot is treated as a folder.
            return GetAbsolutePath(path, PathType.DirectoryIfNoExtension);
        }

        public static string GetAbsolutePath(string path, PathType type)
        {
            if (String.IsNullOrEmpty(path)) return string.Empty;

            try
            {
                // A path starting with a separator keeps its form here apart from separator
                // normalization, so GetFullPath does not root a Unix-style path onto the current
                // drive.
                if (PreserveNonDrivePathsOnPC && IsNonDrivePath(path))
                {
                    path = NormalizeDirectorySeparator(path);
                }
                else
                {
                    path = Path.GetFullPath(path);
                }

                // Only the primary separator is checked, because GetFullPath or
                // NormalizeDirectorySeparator has already replaced the alternate one.
                var hasTrailingSlash = path[path.Length - 1] == Path.DirectorySeparatorChar;

                switch (type)
                {
                    case PathType.File:
                        return path;
                    case PathType.DirectoryIfNoExtension:
                        // Example: "C:\a\b" becomes "C:\a\b\", while "C:\a\b.txt" and "C:\a\b\"
                        // come back unchanged.
                        if (!hasTrailingSlash && !HasExtension(path))
                        {
                            path = path + Path.DirectorySeparatorChar;
                        }
                        return path;
                    case PathType.DontAssumeFileOrDirectory:
                        return path;
                    case PathType.Directory:
                        // A separator is added even to a name with a dot: "C:\a\b.txt" becomes
                        // "C:\a\b.txt\".
                        if (!hasTrailingSlash)
                        {
                            path = path + Path.DirectorySeparatorChar;
                        }
                        return path;
                    case PathType.DirectoryOrParentIfHasExtension:
                        if (hasTrailingSlash)
                        {
                            return path;
                        }
                        // Example: "C:\a\b.txt" gives "C:\a\" and "C:\a\b" gives "C:\a\b\". A file
                        // whose only separator is at index 0, such as a preserved "\b.txt", gives
                        // an empty string.
                        if (HasExtension(path))
                        {
                            var lastDirectoryDelimiter = path.LastIndexOf(Path.DirectorySeparatorChar);

                            // Most file names will be "Folder/File.txt" where the index of "/" is > 0 so we
                            // can easily strip off extension an return index.  But other cases include the 
                            // file being in in the root directory, so we can't assume the index > 0.
                            var relativeDirPath = (lastDirectoryDelimiter <= 0) ? string.Empty :
                                                      path.Substring(0, lastDirectoryDelimiter + 1);
                            return relativeDirPath;
                        }
                        else
                        {
                            return path = path + Path.DirectorySeparatorChar;
                        }
                    case PathType.DirectoryOfFilePath:
                        // Example: "/tmp/pig.jpg" would get path="/tmp/"
                        // Example: "/tmp/" would get path="/tmp/"
                        if (hasTrailingSlash)
                        {
                            return path;
                        }
                        else
                        {
                            // Drops the final segment whether or not it has an extension: "C:\a\b"
                            // and "C:\a\b.jpg" both give "C:\a\".
                            var lastDelimiter = path.LastIndexOf(Path.DirectorySeparatorChar);
                            var relativeDirPath = (lastDelimiter <= 0) ? string.Empty : path.Substring(0, lastDelimiter + 1);
                            HasExtension(path);
                            return relativeDirPath;
                        }
                    default:
                        // The catch below swallows this exception, so an unrecognized type returns
                        // the resolved path instead of throwing.
                        throw new ArgumentOutOfRangeException("type", "GetAbsolutePath() for PathType." + type);
                }
            }
            catch (Exception)
            {
                // Caused by a number of things:
                // 1) An invalid path (e.g., "src")
                // 2) An invalid path format (e.g., "/path/to/**/*.txt")
                // Assume path is valid as relative or absolute and return path
                // The app can then do what it wants with it.
            }
            // Reached through the catch. Here path still holds the input if GetFullPath failed, or
            // the resolved form if a later step threw.
            return path;
        }

        public static bool IsNonDrivePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Either separator at the start counts, so "/usr/x" and "\x" qualify, while "C:\x" and
            // relative paths do not.
            if (path[0] == Path.DirectorySeparatorChar || path[0] == Path.AltDirectorySeparatorChar)
            {
                return true;
            }
            return false;
        }

        public static string NormalizeDirectorySeparator(string path)
        {
            // Where both separators are '/', the path comes back unchanged.
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        public static bool HasExtension(string path)
        {
            if (path == null) return false;

            // LastIndexOf finds the last separator, so only a dot in the final segment
            // counts. "C:\a.b\c" therefore reports no extension.
            var lastDirectoryDelimiter = path.LastIndexOf(Path.DirectorySeparatorChar);
            // A leading dot in the last segment counts too, so a final ".bashrc" reports an
            // extension.
            var firstExtensionDelimiter = path.LastIndexOf('.');
            return (firstExtensionDelimiter > lastDirectoryDelimiter);
        }

        public static string EnsureTrailingSlash(string path)
        {
            return EnsureTrailingSlash(path, true);
        }

        public static string EnsureTrailingSlash(string path, bool ensureHasTrailingSlash)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            // Only the primary separator is recognized. "C:\a" with true gives "C:\a\", and
            // "C:\a\" with false gives "C:\a", removing one separator only.
            var hasTrailingSlash = path[path.Length - 1] == Path.DirectorySeparatorChar;
            if (hasTrailingSlash != ensureHasTrailingSlash)
            {
                if (hasTrailingSlash)
                {
                    path = path.Substring(0, path.Length - 1);
                }
                else
                {
                    path = path + Path.DirectorySeparatorChar;
                }
            }
            return path;
        }
    }

    /// <summary>
    /// Chooses how GetAbsolutePath treats the end of a path. The numbers match
    /// SingleInstance.PathType, so a cast between the two keeps the meaning.
    /// </summary>
    public enum PathType
    {
        File = 0,
        DirectoryIfNoExtension = 1,
        DontAssumeFileOrDirectory = 2,
        Directory = 3,
        DirectoryOrParentIfHasExtension = 4,
        DirectoryOfFilePath = 5,
    }
}
