using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Xml.Serialization;
using lorriRo.Data;

namespace lorriRo
{
    /// <summary>
    /// This class implements all kind of helper methods and calculation
    /// that are aviation unrelated.
    /// </summary>
    public static partial class Utilities
    {
        public partial class Geo
        {
            internal sealed partial class MagneticVariationLookup
            {
                internal void ResolveVariation()
                {
                    // Cache hit returns the stored quarter-degree value without touching the file.
                    // Entries are never refreshed, so a newer forecast file is not picked up for
                    // keys already cached.
                    if (m_variationCache.ContainsKey(LookupKey))
                    {
                        Variation = Angle.FromDegrees(m_variationCache[LookupKey]);
                        return;
                    }
                    // The path is filled in once on first use and kept, so a path set before the
                    // first call takes precedence over the default forecast file.
                    if (String.IsNullOrEmpty(cachedDataPath))
                    {
                        cachedDataPath = Constants.AssetsDir + @"TurnPlanes\Wind_Files\current_wind_forecast.tbswnd";
                    }
                    GeomagneticModel model = GeomagneticModel.LoadWndFile(cachedDataPath);
                    if (model == null)
                    {
                        Variation = Angle.Zero;
                        return;
                    }
                    // Rounds the direction to the nearest quarter degree before caching, e.g.
                    // 123.37 * 4 = 493.48, rounded to 493, divided by 4 gives 123.25. The forecast
                    // is always sampled at the current time and the fixed level argument 30.
                    double d = (Math.Round(model.GetVariation(Time.Now, Latitude, Longitude, 30) * 4)) / 4;
                    // Only successful loads are cached under LookupKey, so a missing or unreadable
                    // file is retried on every call and yields Angle.Zero each time.
                    m_variationCache.Add(LookupKey, d);
                    Variation = Angle.FromDegrees(d);
                }
            }
        }

        /// <summary>
        /// Provides useful methods for drawing.
        /// </summary>
        public static class Draw
        {
            private const int CreateUnicodeEnvironment = 1024;
            private const int CreateNewConsole = 16;
            private const int ExtendedCreationFlags = 8192;

            [DllImport("coredll", EntryPoint = "CreateProcess", SetLastError = true)]
            private static extern int CreateProcess2(
                string ExeName,
                string CmdLine,
                IntPtr procAttrib,
                IntPtr threadAttrib,
                int inheritHandles,
                int creationFlags,
                IntPtr env,
                IntPtr currentDir,
                byte[] startupInfo,
                ProcessInfo pi);

            [DllImport("coredll", EntryPoint = "GetLastError")]
            private static extern int GetLastError();

            [DllImport("coredll", EntryPoint = "WaitForSingleObject")]
            private static extern int WaitForSingleObject(IntPtr hProcess, int dwMilliseconds);

            /// <summary>
            /// Reads the last native error from the same library, so it should be called right
            /// after the failing P/Invoke, before any other native call can overwrite it.
            /// </summary>
            public static int GetPInvokeError()
            {
                return GetLastError();
            }

            public sealed class ProcessInfo
            {
                public IntPtr hProcess = IntPtr.Zero,
                    hThread = IntPtr.Zero;

                public int dwProcessID = 0,
                    dwThreadID = 0;
            }

            /// <summary>
            /// Returns true when the native call reports success, and only returns once the process
            /// has finished, as explained at the wait below.
            /// </summary>
            public static bool CreateProcess(string ExeName, string CmdLine, ProcessInfo pi)
            {
                int timeout = -1;
                // A null pi is replaced with a local instance so the wait still has a handle field
                // to read, but the caller then gets no process or thread ids back.
                if (pi == null)
                    pi = new ProcessInfo();

                // The startup info is passed as a zero-filled 128-byte block, and the creation
                // flags argument is 0, so none of the constants above are applied here.
                byte[] startupInfo = new byte[128];
                bool retValue =
                    (CreateProcess2(ExeName, CmdLine, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, startupInfo, pi) != 0);

                // A timeout of -1 waits with no limit, so this call blocks the caller until the
                // started program exits. It runs even when CreateProcess2 returned 0, in which
                // case hProcess is still IntPtr.Zero.
                WaitForSingleObject(pi.hProcess, timeout);

                return retValue;
            }

            public static bool PolysIntersect(System.Drawing.Point[] poly1, System.Drawing.Point[] poly2)
            {
                // Catches the case where one polygon lies wholly inside the other, where no edges
                // cross. Checking one vertex of each is enough for that. Both arrays must be
                // non-empty or indexing [0] throws.
                if (PointInPoly(poly1[0], poly2)) return true;
                if (PointInPoly(poly2[0], poly1)) return true;
                System.Drawing.Point p1;
                System.Drawing.Point p2;
                // Every edge of poly1, including the closing edge from the last vertex back to the
                // first, is tested against every edge of poly2. This costs n * m segment tests.
                for (int i = 0; i < poly1.Length; i++)
                {
                    p1 = poly1[i];
                    if (i == poly1.Length - 1)
                    {
                        p2 = poly1[0];
                    }
                    else
                    {
                        p2 = poly1[i + 1];
                    }
                    System.Drawing.Point q1;
                    System.Drawing.Point q2;
                    for (int j = 0; j < poly2.Length; j++)
                    {
                        q1 = poly2[j];
                        if (j == poly2.Length - 1)
                        {
                            q2 = poly2[0];
                        }
                        else
                        {
                            q2 = poly2[j + 1];
                        }
                        if (LineSegmentsIntersect(p1, p2, q1, q2))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }


            // Return True if line segment AB intersects segment CD.
            public static bool LineSegmentsIntersect(Point line1Start, Point line1End, Point line2Start, Point line2End)
            {
                //http://geomalgorithms.com/a05-_intersect-1.html
                float dx = line2End.X - line2Start.X;
                float dy = line2End.Y - line2Start.Y;
                float da = line1End.X - line1Start.X;
                float db = line1End.Y - line1Start.Y;
                // If db * dx = da * dy, the segments are parallel.
                if (db * dx == da * dy) return false;
                // s is the position along the second segment and t the position along the first,
                // both as fractions from 0 to 1. Because the bounds are inclusive, segments that
                // only touch at an endpoint count as intersecting.
                float s = (-dy * (line2Start.X - line1Start.X) + dx * (line2Start.Y - line1Start.Y)) / (-da * dy + dx * db);
                if (s < 0.0 || s > 1.0) return false;
                float t = (da * (line2Start.Y - line1Start.Y) - db * (line2Start.X - line1Start.X)) / (-da * dy + dx * db);
                if (t < 0.0 || t > 1.0) return false;
                return true;
            }

            internal struct RectBounds
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
                public RectBounds(System.Drawing.Rectangle r)
                {
                    Left = r.Left;
                    Right = r.Right;
                    Top = r.Top;
                    Bottom = r.Bottom;
                }
            }

            public static bool PointInPoly(System.Drawing.Point point, System.Drawing.Point[] poly)
            {
                System.Drawing.Point pt1, pt2;
                bool result = false;
                // With fewer than three vertices there is no area, so the result is always false.
                if (poly.Length < 3) return result;
                // Starting from the last vertex closes the polygon, so the first edge tested runs
                // from the last vertex to the first.
                System.Drawing.Point oldPoint =
                    new System.Drawing.Point(poly[poly.Length - 1].X, poly[poly.Length - 1].Y);
                for (int i = 0; i < poly.Length; i++)
                {
                    System.Drawing.Point newPoint = new System.Drawing.Point(poly[i].X, poly[i].Y);
                    if (newPoint.X > oldPoint.X)
                    {
                        pt1 = oldPoint;
                        pt2 = newPoint;
                    }
                    else
                    {
                        pt1 = newPoint;
                        pt2 = oldPoint;
                    }
                    // This is an even-odd ray cast. The edge is counted only when point.X lies in
                    // the half-open range between the two endpoint X values, so a vertex shared by
                    // two edges is not counted twice. The products are computed as long so large
                    // coordinates do not overflow int.
                    if ((newPoint.X < point.X) == (point.X <= oldPoint.X)
                        && ((long)point.Y - pt1.Y) * (pt2.X - pt1.X)
                           < ((long)pt2.Y - pt1.Y) * (point.X - pt1.X))
                    {
                        result = !result;
                    }
                    oldPoint = newPoint;
                }
                return result;
            }
        }

        /// <summary>
        /// Provides methods for serialization into byte arrays.
        /// </summary>
        public static class BinSerializer
        {
            public static ASCIIEncoding asciiEncoder = new ASCIIEncoding();

            public static void AddObject(IBinSerializable o, BinaryWriter writer)
            {
                if (o == null)
                {
                    // A leading bool is written as a presence flag. The reader must consume this
                    // flag before any object data.
                    writer.Write(false);
                    return;
                }

                writer.Write(true);
                o.BinSerialize(writer);
            }

            public static void AddObjectList(IList<IBinSerializable> list, BinaryWriter writer)
            {
                if (list == null)
                {
                    // A count of -1 marks a null list. Items are written without a per-item
                    // presence flag, so the list must not contain null entries.
                    writer.Write(-1);
                    return;
                }

                writer.Write(list.Count);
                foreach (IBinSerializable o in list)
                {
                    o.BinSerialize(writer);
                }
            }

            public static void AddString(string s, BinaryWriter writer)
            {
                if (s == null)
                {
                    // A null string is written as an empty string, so after a read-back null and
                    // "" cannot be told apart.
                    writer.Write("");
                    return;
                }

                writer.Write(s);
            }

            public static void AddNullableInt(int? i, BinaryWriter writer)
            {
                if (i == null)
                {
                    writer.Write(false);
                    return;
                }

                writer.Write(true);
                writer.Write(i.Value);
            }

            public static void AddNullableBool(bool? i, BinaryWriter writer)
            {
                if (i == null)
                {
                    writer.Write(false);
                    return;
                }

                writer.Write(true);
                writer.Write(i.Value);
            }

            public static void AddNullableDate(DateTime? i, BinaryWriter writer)
            {
                if (i == null)
                {
                    writer.Write(false);
                    return;
                }

                writer.Write(true);
                // The date is stored as an OLE Automation double, so precision finer than a
                // millisecond and the DateTimeKind are not kept.
                writer.Write(i.Value.ToOADate());
            }

            public static int ReadNullableInt(BinaryReader reader, int nullValue)
            {
                bool isNull = !reader.ReadBoolean();
                // A missing value is returned as the caller's sentinel instead of null, so the
                // sentinel must not be a value that can really occur.
                if (!isNull) return reader.ReadInt32();
                return nullValue;
            }

            public static DateTime? ReadNullableDate(BinaryReader reader)
            {
                bool isNull = !reader.ReadBoolean();
                if (!isNull) return DateTime.FromOADate(reader.ReadDouble());
                return null;
            }

            public static bool? ReadNullableBool(BinaryReader reader)
            {
                bool isNull = !reader.ReadBoolean();
                if (!isNull) return reader.ReadBoolean();
                return null;
            }
        }

        /// <summary>
        /// Provides methods for working with arrays and collections
        /// </summary>
        public class Arrays
        {
            /// <summary>
            /// Determines whether an array contains a specified value by comparing with IEquatable
            /// </summary>
            public static bool Contains<T>(T[] array, T match) where T : IEquatable<T>
            {
                return array.Contains(match);
            }
        }

        /// <summary>
        /// Provides methods for working with enumerations
        /// </summary>
        public class Enums
        {
            /// <summary>
            /// A safe alternative to Enum.Parse(). Attempts to parse the value specified as 
            /// text via the specified enum type.
            /// </summary>
            public static T Parse<T>(string text)
            {
                try
                {
                    return (T)Parse(typeof(T), text);
                }
                catch (Exception ex)
                {
                    // Any parse failure, including a null text or an unknown name, is logged and
                    // yields default(T), which for an enum is the value 0 whether or not it is
                    // defined.
                    Log.Error("Unable to parse an enum type. Falling back to the default value.",
                        typeof(T).Name, text, ex);
                    return default(T);
                }
            }

            public static object Parse(Type t, string text)
            {
                return Enum.Parse(t, text);
            }
            public static IEnumerable<TEnum> GetValues<TEnum>(Enum enumeration)
            {
                List<Enum> enumerations = new List<Enum>();
                // Collects every public static field of the enum type, so all named values are
                // returned in declaration order, whichever value was passed in.
                foreach (var field in enumeration.GetType().GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                {
                    enumerations.Add((Enum)field.GetValue(enumeration));
                }

                return enumerations.Cast<TEnum>();
            }
        }

        /// <summary>
        /// Provides methods for handling file paths.
        /// </summary>
        public partial class Paths
        {
            public const char Wildcard = '*';
            public const string WildcardString = "*";
            public const string ParentDirectoryIndicator = "..\\";

            /// <summary>
            /// Preconfigure the handling of relative paths to use SD as the root. This is enough to make it work
            /// with the current configuration.
            /// </summary>
            public static bool RelativeToSDCardByDefault;
            public static char[] DirectorySeparatorChars = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

            /// <summary>
            /// When this flag is enabled, it converts space char in URL to "+"
            /// This is added because "+" is frecuently used in our App when we create file names
            /// with version and date.
            /// </summary>
            public static bool EscapeSpaceInUrlAsPlusSign;

            /// <summary>
            /// Preconfigure the handling of preserving non-drive paths on PC to be similar to
            /// PPC. This is enough to make it work with the current configuration.
            /// </summary>
            public static bool PreserveNonDrivePathsOnPC;
            public static char Delimiter;

            /// <summary>
            /// Indicates whether file exists (assumes NOT relative paths)
            /// </summary>
            public static bool FileExists(string path)
            {
                return File.Exists(path);
            }

            /// <summary>
            /// Converts backslashes ('\') to forward slashes ('/').
            /// Replaces "\\\\"-strings to "\\" ('\\')
            /// Note: Use only in specific circumstances when interfering the system's .NET path methods has issues
            /// </summary>
            public static string FixPath(string path)
            {
                // Paths without a backslash are returned unchanged. After the first Replace no
                // backslashes remain, so the loop below never runs.
                if (path.IndexOf('\\') < 0)
                {
                    return path;
                }
                var s = path.Replace('\\', '/');
                while (s.IndexOf("\\\\") >= 0)
                {
                    s = s.Replace("\\\\", "\\\\");
                }
                return s;
            }

            /// <summary>
            /// Converts backslashes ('\') to forward slashes ('/').
            /// Replaces "\\\\"-strings to "\\" ('\\')
            /// Note: Use only in specific circumstances when interfering the system's .NET path methods has issues
            /// </summary>
            public static void FixPath(ref string path)
            {
                // Like the other overload, this converts any path containing a backslash,
                // including one whose first character is a backslash.
                if (path.IndexOf('\\') >= 0)
                {
                    path = FixPath(path);
                }
            }

            /// <summary>
            /// Gets an IEnumerable of paths to all drives that are classified as removable.
            /// This means that internal memory and many SD card readers are excluded.
            /// </summary>
            public static IEnumerable<string> GetRemovableDrives()
            {
                return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Removable).Select(drive => drive.Name);
            }

            /// <summary>
            /// Gets the letter of the drive the directory lives on. (e.g. 'C' for "C:\Program Files)
            /// On Windows, subst'ed drives are also relevant.
            ///
            /// Note that this method does NOT validate whether the drive is ready nor exists.
            /// </summary>
            public static string GetDriveLetter(string path)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                return dirInfo.Root.Name;
            }

            /// <summary>
            /// Gets whether the drive that directory path is on is a removable drive.
            /// Returns false in all error conditions.
            /// </summary>
            public static bool IsPathOnRemovableDrive(string path)
            {
                try
                {
                    var dirInfo = new DirectoryInfo(path);
                    // The drive is looked up from the path root, so a relative path resolves
                    // against the current directory. Any exception gives false.
                    var driveInfo = new DriveInfo(dirInfo.Root.Name);
                    if (driveInfo.DriveType == DriveType.Removable)
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception)
                {
                    // swallow any exceptions in determining whether the current drive is removable
                    return false;
                }
            }

            /// <summary>
            /// Escapes a local file path into an URI-format absolute path. This will also replace literal backslashes ('\')
            /// with the corresponding forward slash ('/') necessary for URIs to work properly.
            /// </summary>
            public static string EncodeUrlFromPath(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return string.Empty;
                }

                path = path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // The escaped colon and slashes are restored so drive letters such as C: and the
                // path separators survive.
                // EscapeUriString leaves spaces and plus signs readable, while EscapeDataString
                // encodes every reserved character.
                return (EscapeSpaceInUrlAsPlusSign ? System.Uri.EscapeUriString(path) : System.Uri.EscapeDataString(path)).Replace("%3A", ":").Replace("%2F", "/");
            }

            /// <summary>
            /// Returns the absolute folder path for given filePath
            /// [SD]:/TurnPlanes/TestPlanes/MyFile.flt -> [SD]:/TurnPlanes/TestPlanes/
            /// </summary>
            /// <param name="filePath">absolute path to a file in a directory</param>
            public static string GetDirectoryForFilePath(string filePath)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return string.Empty;
                }

                // DirectorySeparatorChars must be set before use, or LastIndexOfAny throws. A
                // separator at index 0 is not treated as a split point, so "/file" is returned
                // whole.
                var index = filePath.LastIndexOfAny(DirectorySeparatorChars);

                if (index > 0)
                {
                    return filePath.Substring(0, index + 1);
                }
                // With no separator after the first character, the whole input is returned as the
                // directory. The out-parameter overload returns "" in that case instead.
                return filePath;
            }

            /// <summary>
            /// Gets only the file name from the path. (e.g.: "MyFile.flt" from "[SD]/TurnPlanes/TestPlanes/MyFile.flt")
            /// </summary>
            public static string GetFileNameFromPath(string filepath)
            {
                string filename;
                GetDirectoryForFilePath(filepath, out filename);
                return filename;
            }

            /// <summary>
            /// Gets only the file name wo. extension from the path. (e.g.: "MyFile" from "[SD]/TurnPlanes/TestPlanes/MyFile.flt")
            /// </summary>
            public static string GetBaseFileNameFromPath(string filepath)
            {
                string fileName;
                GetDirectoryForFilePath(filepath, out fileName);
                if (fileName != null)
                {
                    int pos = fileName.LastIndexOf('.');
                    // pos > 0 keeps names that start with a dot, such as ".cfg", intact.
                    if (pos > 0)
                    {
                        fileName = fileName.Substring(0, pos);
                    }
                }
                return fileName;
            }

            /// <summary>
            /// Returns the absolute folder path for given file path and the filename of the file.
            /// [SD]:/TurnPlanes/TestPlanes/MyFile.flt -> [SD]:/TurnPlanes/TestPlanes/
            /// </summary>
            /// <param name="filePath">absolute path to a file in a directory</param>
            public static string GetDirectoryForFilePath(string filePath, out string filename)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    filename = string.Empty;
                    return string.Empty;
                }

                var index = filePath.LastIndexOfAny(DirectorySeparatorChars);

                if (index > 0)
                {
                    filename = filePath.Substring(index + 1);
                    return filePath.Substring(0, index + 1);
                }
                filename = filePath;
                return "";
            }

            /// <summary>
            /// Tries to get a filename from a Stream instance.
            /// </summary>
            public static string GetFileNameFromStream(Stream stream)
            {
                if (stream == null)
                {
                    return "!! **** stream==null *** !!";
                }
                else if (stream is FileStream)
                {
                    return ((FileStream)stream).Name ?? "!! stream name is null ** !!";
                }

                // fallback
                return "[Generic " + stream.GetType().Name + " instance name unknown]";
            }

            /// <summary>
            /// Gets whether the content of the two files is probably equal
            /// (checks for same length only when files, thus it might have false positives)
            /// </summary>
            public static bool FileHasSameContentByLength(string tempSourceFilePath, string targetFile)
            {
                try
                {
                    var fiTemp = new FileInfo(tempSourceFilePath);
                    var fiTarget = new FileInfo(targetFile);
                    // Only the sizes are compared. Any error, such as a missing file, gives false.
                    if (fiTemp.Length == fiTarget.Length)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Do nothing
                }
                return false;
            }


            public static string GetStringFromAscii(byte[] bytes)
            {
                return Encoding.ASCII.GetString(bytes, 0, bytes.Length);
            }

            public static string GetDirectoryForAssembly(System.Reflection.Assembly assembly)
            {
                return GetAbsoluteFolderPathForFile(GetPathForAssembly(assembly));
            }

            public static string GetPathForAssembly(System.Reflection.Assembly assembly)
            {
                string filepath = assembly.GetName().CodeBase;
                if (filepath.StartsWith(@"file://"))
                {
                    filepath = filepath.Remove(0, @"file://".Length);
                }

                return filepath;
            }

            /// <summary>
            /// Ensures that the path exists
            /// </summary>
            public static bool EnsureDirectoryExistsForFilePath(string filePath)
            {
                return EnsureDirectoryExistsForFilePath(filePath, true);
            }

            public static bool EnsureDirectoryExistsForFilePath(string filePath, bool mayContainUserFiles)
            {
                return EnsureDirectoryExists(GetDirectoryForFilePath(filePath), mayContainUserFiles);
            }

            /// <summary>
            /// Ensures that the directory exists.
            /// </summary>
            public static bool EnsureDirectoryExists(string directoryPath)
            {
                return EnsureDirectoryExists(directoryPath, true);
            }

            /// <summary>
            /// Ensures that the directory exists.
            /// </summary>
            public static bool EnsureDirectoryExists(string directoryPath, bool mayContainUserFiles)
            {
                // Returns true when the directory already exists or was created, and false if
                // creation throws. The mayContainUserFiles argument is not used here.
                if (!Directory.Exists(directoryPath))
                {
                    try
                    {
                        Directory.CreateDirectory(directoryPath);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Deletes the contents of the given directory
            /// </summary>
            public static bool TryDeleteDirectoryContents(string directoryPath)
            {
                return TryDeleteDirectoryContents(directoryPath, true);
            }
        }
    }
}
