using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SingleInstance
{
    public class PathUtility
    {
        public const char Wildcard = '*';
        public const string WildcardString = "*";
        public const string ParentDirectoryIndicator = "..\\";

        public static bool RelativeToSDCardByDefault = false;
        /// <summary>
        /// The valid directory separator characters for windows, linux and Mac OS X.
        /// </summary>
        public static char[] DirectorySeparatorChars = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>
        /// If true, Uri.EscapeUriString is used to encode URL strings instead of Uri.EscapeDataString.
        /// </summary>
        public static bool EscapeSpaceInUrlAsPlusSign = false;

        /// <summary>
        /// If true, than on non-Windows platforms, paths that do not have a drive on windows (such as "/mnt/sdcard/map.nav") will not be converted
        /// into paths relative to the current drive (such as "/mnt/sdcard/map.nav" -> "E:/mnt/sdcard/map.nav"). This was converting paths unnecessarily on linux (which are already absolute), and on Windows
        /// when the vehicle icon is a file on a drive other than the current drive. The vehicle icon paths had to be encoded into navv files, and ignoring the drive letter is better.
        /// This may or may not be a better default solution for all platforms.
        /// A better fix may involve tagging the drive letter/spec onto the partition, and then later joining it onto the path if it lacks a drive letter,
        /// but for now I simply wanted to reduce the existing conversion logic.
        /// </summary>
        public static bool PreserveNonDrivePathsOnPC = false;

        /// <summary>
        /// Always empty; IsPathOnRemovableDrive likewise always returns false.
        /// </summary>
        public static IEnumerable<string> GetRemovableDrives()
        {
            var deviceDriveLetters = new string[0];
            return deviceDriveLetters;
        }

        public static string GetDriveLetter(string path)
        {
            // DirectoryInfo resolves relative paths against the current directory, and Root.Name
            // is e.g. "C:\" on Windows.
            var dir = new DirectoryInfo(path); 
            string name = dir.Root.Name;
            return name;
        }
        public static bool IsPathOnRemovableDrive(string path)
        {
            return false;
        }

        /// <summary>
        /// Converts a path into a url, converting spaces into their url encoded equivalent.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string EncodeUrlFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            // Separators are made forward slashes before escaping so that the "%2F" replacement
            // below restores every separator.
            path = path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string url = EscapeSpaceInUrlAsPlusSign ? Uri.EscapeUriString(path) : Uri.EscapeDataString(path);
            // EscapeDataString encodes "/" as "%2F"; this turns them back into plain path
            // separators.
            url = url.Replace("%2F", "/");
            return url;
        }


        /// <summary>
        /// Gets the directory portion of a file path (removes everything before the last directory separator). Can return
        /// a path that does not exist.
        /// </summary>
        public static string GetDirectoryForFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return string.Empty;

            int lastDir = filePath.LastIndexOfAny(DirectorySeparatorChars);
            // Uses > 0, so a separator at index 0 (e.g. "/map.nav") returns the whole input
            // instead of an empty string.
            if (lastDir > 0)
            {
                // Cannot use Path.GetDirectoryName() because it allows an invalid file path such as
                // "/mnt/rom/system". Need the path equivalent of a NavigationInformation.Url.AbsolutePath.
                return filePath.Substring(0, lastDir);
            }
            // With no separator there is no directory portion, so a bare file name gives an
            // empty string.
            return string.Empty;
        }

        public static string GetFileNameFromStream(Stream stream)
        {
            if (stream == null)
                return "{null}";

            var fileStream = stream as FileStream;

            if (fileStream != null)
                return fileStream.Name ?? "{unnamed file stream}";

            return "{" + stream.GetType().Name + "}";
        }

        /// <summary>
        /// Tests for file equality using only length comparison.
        /// </summary>
        /// <param name="tempSourceFilePath"></param>
        /// <param name="targetFile"></param>
        /// <returns></returns>
        public static bool FileHasSameContentByLength(string tempSourceFilePath, string targetFile)
        {
            try
            {
                var tempFileInfo = new FileInfo(tempSourceFilePath);
                var targetFileInfo = new FileInfo(targetFile);
                // Any error, such as either file missing, yields false rather than throwing.
                if (tempFileInfo.Length == targetFileInfo.Length)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        public static string GetStringFromAscii(byte[] bytes)
        {
            return System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// This is the local directory of the executing code. Handles case where cwd is different than the location of the executable (such as in ARM builds).
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static string GetDirectoryForAssembly(Assembly assembly)
        {
            string localDirectory = GetPathForAssembly(assembly);
            // DirectoryOfFilePath keeps the trailing separator, so this returns e.g. "C:\app\" for
            // "C:\app\x.exe".
            return GetAbsoluteFolderPathForFile(localDirectory);
        }

        /// <summary>
        /// This is the local file path to the executing code. The file may not exist (not sure how UrlFolder handles that).
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static string GetPathForAssembly(Assembly assembly)
        {
            string localDirectory = assembly.GetName().CodeBase;
            // Stripping only the scheme leaves forward slashes and any escaped characters in the
            // CodeBase; GetAbsolutePath later normalises the separators.
            if (localDirectory.StartsWith("file:///")) // Code base starts with "file:///" on Windows when installed
                localDirectory = localDirectory.Remove(0, Path.DirectorySeparatorChar == '\\' ? "file:///".Length : "file://".Length);
            return localDirectory;
        }

        /// <summary>
        /// Creates the directory (recursively) if it does not exist. This means the path should be a directory (not a file).
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool EnsureDirectoryExistsForFilePath(string filePath)
        {
            var directory = GetDirectoryForFilePath(filePath);
            // With an empty or null filePath, the directory is empty and CreateDirectory throws,
            // so this returns false.
            return EnsureDirectoryExists(directory);
        }

        /// <summary>
        /// Creates the directory (recursively) if it does not exist. This means the path should be a directory (not a file).
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public static bool EnsureDirectoryExists(string directoryPath)
        {
            directoryPath.EndsWith("nav", StringComparison.OrdinalIgnoreCase);
            // Existing directories return true without checking they are writable.
            if (!Directory.Exists(directoryPath))
            {
                try
                {
                    Directory.CreateDirectory(directoryPath);
                    return true;
                }
                catch (Exception)
                {
                    // Don't create it!? Probably a path with a bug in it (used to check path.EndsWith("map.nav")).
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Deletes all files (not subfolders) in a given directory without throwing any exceptions.
        /// </summary>
        /// <param name="directoryPath">Directory to delete all files from.</param>
        /// <returns>True if directory exists and all files in directory successfully deleted.
        /// False if any error occurred.</returns>
        public static bool TryDeleteDirectoryContents(string directoryPath)
        {
            return TryDeleteDirectoryContents(directoryPath, true);
        }

        /// <summary>
        /// Deletes all files (and optionally subfolders) in a given directory without throwing any exceptions.
        /// </summary>
        /// <param name="directoryPath">Directory to delete all files (and optionally subfolders) from.</param>
        /// <param name="deleteSubfolders">If true, subdirectories will be recursively deleted.</param>
        /// <returns>True if directory exists and all files in directory (and optionally subfolders) successfully deleted.
        /// False if any error occurred.</returns>
        public static bool TryDeleteDirectoryContents(string directoryPath, bool deleteSubfolders)
        {
            bool allSuccess = true;
            if (Directory.Exists(directoryPath))
            {
                // First, delete all files in the directory.
                foreach (string file in Directory.GetFiles(directoryPath))
                {
                    // &= keeps going after a failure so every file is still attempted, while
                    // remembering that one failed.
                    allSuccess &= TryDeleteFile(file, false);
                }

                // Then delete subfolders in directory.
                if (deleteSubfolders)
                {
                    foreach (string subDir in Directory.GetDirectories(directoryPath))
                    {
                        // Passes false so the recursive call deletes only files;
                        // TryDeleteDirectory below then removes the subfolder tree itself.
                        allSuccess &= TryDeleteDirectoryContents(subDir, false); // Recursively delete all contents.
                        allSuccess &= TryDeleteDirectory(subDir, false); // Delete directory.
                    }
                }
            }
            
            // Returns true when the directory does not exist, since nothing needed deleting.
            return allSuccess;
        }

        public static string RemoveDirectoryEnding(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
                return directoryPath;
            char ending = directoryPath[directoryPath.Length - 1];
            if (ending == Path.DirectorySeparatorChar || ending == Path.AltDirectorySeparatorChar)
                directoryPath = directoryPath.Substring(0, directoryPath.Length - 1);
            return directoryPath;
        }

        public static bool TryDeleteFile(string filePath)
        {
            return TryDeleteFile(filePath, true);
        }
        public static bool TryDeleteFile(string filePath, bool verifyExists)
        {
            return TryDeleteFile(filePath, verifyExists, false);
        }
        public static bool TryDeleteFile(string filePath, bool verifyExists, bool throwException)
        {
            if (string.IsNullOrEmpty(filePath))
                return true;

            try
            {
                if (verifyExists)
                {
                    // Directory.Exists() can return true for system directories, such as "/mnt/sdcard", which then cause an exception 
                    // on File.Delete(). File.Exists() better mimics the behavior of File.Delete() and Directory.Delete(). The verifyExists
                    // parameter is designed for when the caller knows and has done Directory.Exists(Path.GetDirectoryName(filePath)) 
                    // && File.Exists(filePath).
                    if ((Path.GetDirectoryName(filePath) != string.Empty && !Directory.Exists(Path.GetDirectoryName(filePath))) || !File.Exists(filePath))
                        return true;
                }
                // File.Delete does not throw when the file is missing, so verifyExists=false still
                // succeeds for absent files.
                File.Delete(filePath);
            }
            catch (Exception)
            {
                try
                {
                    // if the filepath cannot be deleted due to readonly-ness to do a stronger delete, set the attributes of the file to normal, and then try again.
                    var fileInfo = new FileInfo(filePath);
                    // Clears read-only and other attributes, the usual reason a plain delete
                    // fails, before retrying.
                    fileInfo.Attributes = FileAttributes.Normal;
                    fileInfo.Delete();
                }
                catch (Exception)
                {
                    if (throwException)
                        throw;
                    return false;
                }
            }
            return true;
        }
        public static bool TryDeleteDirectory(string directoryPath)
        {
            // Verifies the directory exists before deleting it.
            return TryDeleteDirectory(directoryPath, true);
        }
        public static bool TryDeleteDirectory(string directoryPath, bool verifyExists)
        {
            if (string.IsNullOrEmpty(directoryPath))
                return true;

            try
            {
                if (verifyExists && !Directory.Exists(directoryPath))
                    return true;
                // Recursive: removes the directory and everything in it.
                Directory.Delete(directoryPath, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null if none of the paths point to existing directories.
        /// </summary>
        /// <param name="possibleDirectoryPaths"></param>
        /// <returns></returns>
        public static string GetFirstExistingDirectory(params string[] possibleDirectoryPaths)
        {
            foreach (string possibleDir in possibleDirectoryPaths)
            {
                // Null entries are skipped rather than failing the search.
                if (possibleDir != null && Directory.Exists(possibleDir))
                    return possibleDir;
            }
            return null;
        }

        /// <summary>
        /// Returns null if none of the paths point to existing directories.
        /// </summary>
        /// <param name="possibleDirectoryPaths"></param>
        /// <returns></returns>
        public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, params string[] possibleDirectoryPaths)
        {
            return GetFirstExistingDirectoryContaining(subDirectoryOrFile, (IEnumerable<string>)possibleDirectoryPaths);
        }

        /// <summary>
        /// Returns null if none of the paths point to existing directories.
        /// </summary>
        /// <param name="possibleDirectoryPaths"></param>
        /// <returns></returns>
        public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, IEnumerable<string> possibleDirectoryPaths)
        {
            if (subDirectoryOrFile == null)
                subDirectoryOrFile = string.Empty;
            return possibleDirectoryPaths
                .Where(path => path != null)
                .Select(path => new { path = path, subPath = Path.Combine(path, subDirectoryOrFile) })
                .Where(e => Directory.Exists(e.subPath) || File.Exists(e.subPath))
                .Select(e => e.path)
                .FirstOrDefault();
        }

        /// <summary>
        /// Path relative to drive (e.g. "\map.tgv" on Windows).
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetAbsolutePathWithDriveLetter(string path)
        {
            if (path == null)
                path = string.Empty;
            // Path.GetFullPath of an empty string throws ArgumentException, so null leads to that
            // exception too.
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
            return GetAbsolutePath(path, PathType.DirectoryIfNoExtension);
        }
        public static string GetAbsolutePath(string path, PathType type)
        {
            // Empty or null input returns an empty string for every PathType.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            try
            {
                if (PreserveNonDrivePathsOnPC && IsNonDrivePath(path))
                {
                    // E.g. /mnt/sdcard/map.nav -> "/mnt/sdcard/map.nav".
                    path = NormalizeDirectorySeparator(path);
                }
                else
                {
                    // On Windows, if not PathUtility.PreserveNonDrivePathsOnPC then "/mnt/sdcard/map.nav" -> "E:/mnt/sdcard/map.nav".
                    path = Path.GetFullPath(path);
                }
                // Only the primary separator is checked; it is safe here because both branches
                // above convert alternate separators.
                var isDirectory = path[path.Length - 1] == Path.DirectorySeparatorChar;

                switch (type)
                {
                    case PathType.File:
                        // Do nothing and let C# default handling control what a final forward slash means.
                        break;
                    case PathType.DirectoryIfNoExtension:
                        // This has the risk of adding a forward slash to "filePath.directoryPath" or "filePath." but
                        // Path.GetAbsolutePath() can handle that scenario and converts it back to a file path.
                        if (!isDirectory && !HasExtension(path))
                            path = path + Path.DirectorySeparatorChar;
                        break;
                    case PathType.DontAssumeFileOrDirectory:
                        // Do nothing.
                        break;
                    case PathType.Directory:
                        // Ensures the path has the final forward slash so it is considered a directory.
                        if (!isDirectory)
                            path = path + Path.DirectorySeparatorChar;
                        break;
                    case PathType.DirectoryOrParentIfHasExtension:
                        // Treats a path as a directory if it doesn't have a '.' in it, else treats it as a path
                        // with the path to its parent directory.
                        if (isDirectory)
                            return path;
                        if (HasExtension(path))
                        {
                            int lastDir = path.LastIndexOf(Path.DirectorySeparatorChar);
                            // Keeps the trailing separator, e.g. "C:\x\y.txt" becomes "C:\x\".
                            var p = (lastDir > 0) ? path.Substring(0, lastDir + 1) : string.Empty;
                            return p;
                        }
                        // Had no extension so will treat it as a directory.
                        return path = path + Path.DirectorySeparatorChar;
                    case PathType.DirectoryOfFilePath:
                        // Remove everything after the final '/' (including the '/').
                        if (isDirectory)
                            return path;
                        int lastDir2 = path.LastIndexOf(Path.DirectorySeparatorChar);
                        var p2 = (lastDir2 > 0) ? path.Substring(0, lastDir2 + 1) : string.Empty;
                        bool hasExtension = HasExtension(path);

                        return p2;
                    default:
                        // Caught by the handler below, so an unknown type returns the path as it
                        // stood when the throw happened.
                        throw new NotImplementedException("GetAbsolutePath() for PathType." + type);
                }
            }
            catch (Exception)
            {
            }
            return path;
        }

        public static bool IsNonDrivePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            // A leading separator without a drive letter, e.g. "/mnt/sdcard", counts as non-drive;
            // "C:\x" does not.
            if (path[0] == Path.DirectorySeparatorChar || path[0] == Path.AltDirectorySeparatorChar)
                return true;
            return false;
        }

        /// <summary>
        /// This is really just a replacement for Path.GetFullPath() for .GeoNav paths. Can remove it once it is the case
        /// that Path.GetFullPath(path) will only change the path if the path has alt directory separators such as '\'.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string NormalizeDirectorySeparator(string path)
        {
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        // Assumes no spaces and tabs and {} around the parameter.
        public static bool HasExtension(string path)
        {
            // True only if a dot appears after the last separator; a path with no separator but a
            // dot is true.
            return path != null && path.LastIndexOf('.') > path.LastIndexOf(Path.DirectorySeparatorChar);
        }
        public static string EnsureTrailingSlash(string path)
        {
            return EnsureTrailingSlash(path, true);
        }

        /// <summary>
        /// Adds or removes a forward or backwards slash at the end (if it is a directory path) depending on the ensureHasTrailingSlash param. This is not
        /// necessarily the final Protolib solution because it does not handle paths ending with '.' or unknown paths. It works for paths which
        /// are absolute, and do or do not end with the final '/'. It may throw an ArgumentExcpetion which clients should be handling.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="ensureHasTrailingSlash"></param>
        /// <returns></returns>
        public static string EnsureTrailingSlash(string path, bool ensureHasTrailingSlash)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            // Only the primary separator is recognised, so a path ending in the alternate
            // separator gets a second one added.
            bool isDirectory = path[path.Length - 1] == Path.DirectorySeparatorChar;

            if (isDirectory != ensureHasTrailingSlash)
            {
                if (isDirectory)
                    path = path.Substring(0, path.Length - 1);
                else
                    path = path + Path.DirectorySeparatorChar;
            }
            return path;
        }
    }
}
