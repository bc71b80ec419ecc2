using System;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;
using lorriRo.Data;

namespace lorriRo.Updating
{
    /// <summary>
    /// Describes one downloadable or local file of a Component. Server fields come from the
    /// manifest XML; the local fields are filled by ConfigureLocalProperties and are XmlIgnore so
    /// they never round-trip through the manifest.
    /// </summary>
    public class ComponentFile
    {
        #region Variables
        [XmlIgnore]
        public bool ExistsLocal = false;
        [XmlIgnore]
        public bool ExistsOnServer = true;
        /// <summary>
        /// Shared across all instances and only ever incremented here, so it keeps growing over
        /// repeated scans unless something else resets it.
        /// </summary>
        public static int LocalMatchedFileCount = 0; // count the number of files that match a local file 
        /// <summary>
        /// this is the component that the file belongs to
        /// </summary>
        [XmlIgnore]
        public Component ParentComponent;
        private string version;
        private string localVersion;
        #endregion
        #region Properties
        [XmlIgnore]
        public string FullFilePath;  // this should be the physical file path on local system drive
        [XmlIgnore]
        public string RelativeFilePath;  // this path/name is relative to the root of the manifest
        [XmlElement()]
        public string FileName;
        /// <summary>
        /// Case-sensitive check, so a name ending in ".ZIP" is not treated as a zip file.
        /// </summary>
        public bool IsZipFile
        {
            get { return FileName.EndsWith(".zip"); }
        }
        /// <summary>
        /// True only if the file exists on the server and does not exist on the local system (i.e. exists_on_server && !exists_locally)
        /// </summary>
        public bool ExistsOnlyOnServer 
        { 
            get { return ExistsOnServer && !ExistsLocal;} 
        }
        /// <summary>
        /// True only if the file exists locally and does not exist on the server (i.e. exists_locally && !exists_on_server)
        /// </summary>
        public bool ExistsOnlyLocal
        {
            get { return !ExistsOnServer && ExistsLocal; }
        }
        /// <summary>
        /// True only if the file exists locally and exists on the server (i.e. exists_locally && exists_on_server)
        /// </summary>
        public bool ExistsBothLocalAndOnServer
        {
            get { return ExistsOnServer && ExistsLocal; }
        }
        #endregion
        /// <summary>
        /// Builds a readable display string for this component file
        /// </summary>
        /// <returns>a readable display string</returns>
        public override string ToString()
        {
            if (ExistsLocal && ExistsOnServer)
            {
                // Rounds the byte count up to whole KB: 1 byte shows as 1 KB, 1024 as 1 KB, 1025
                // as 2 KB. The format pads the size to 7 characters and the name to 46.
                return string.Format("{0,7} KB : {1,-46}", (Filesize + 1023) >> 10, FileName);
            }
            else if (ExistsOnServer)
            {
                return string.Format("{0,7} KB : {1,-46} (download)", (Filesize + 1023) >> 10, FileName);
            }
            else
            {
                // Shift has lower precedence than addition, so this is (LocalFileSize + 1023) >>
                // 10, the same rounding applied to the local size.
                return string.Format("{0,7} KB : {1,-46}  (local file)", LocalFileSize + 1023 >> 10, FileName);
            }
        }
        /// <summary>
        /// Creates an object that represents a local file that is not necessarily from or related to a server.
        /// This is used by callers/class that intend to do manipulations with local files.
        /// </summary>
        /// <param name="fullFilePath">the full file path of the local file</param>
        /// <param name="relativeFilePath">the relative file path of the local file</param>
        /// <param name="parent">the parent component that local files are grouped under</param>
        /// <returns> a ComponentFile object that represents the supplied local file</returns>
        public static ComponentFile CreateLocal(string fullFilePath, string relativeFilePath, Component parent)
        {
            return new ComponentFile(fullFilePath, relativeFilePath, parent);
        }
        /// <summary>
        /// Parameterless constructor is what XmlSerializer uses to build server-side entries.
        /// </summary>
        public ComponentFile()
        {
        }
        /// <summary>
        /// Private constructor for building local component file objects
        /// </summary>
        private ComponentFile(string fullFilePath, string relativeFilePath, Component parent)
        {
            ParentComponent = parent;
            // Must be set before ConfigureLocalProperties so an object built here reports
            // ExistsOnlyLocal when the file is found.
            ExistsOnServer = false;
            ConfigureLocalProperties(this, fullFilePath, relativeFilePath, null);
        }
        /// <summary>
        /// This just sets a bunch of properties for a file that is assumed to already exist on the local system.
        /// The caller should have the file object setup with a FileName and a ParentComponent.
        /// If the RelativeFilePath is not already set, it will be set to the FileName.
        /// It is assumed that you want to convert any backslashes in the path to slashes.
        /// </summary>
        public static void ConfigureLocalProperties(ComponentFile file, string fullFilePath, string relativePath, FileInfo fi)
        {
            // change OS specific slash characters to standard '/'
            while (relativePath != null)
            {
                if (relativePath.Contains(@"\"))
                {
                    relativePath = relativePath.Replace(@"\", "/");
                }
                else
                {
                    file.FileName = Path.GetFileName(relativePath);
                    if (relativePath != file.RelativeFilePath)
                    {
                        file.RelativeFilePath = relativePath;
                    }
                    break;
                }
            }
            // Only derives a relative path when none was supplied or already set. The +1 skips the
            // separator after ComponentDir, e.g. "C:\data\maps\a\b.dat" with ComponentDir "maps"
            // gives "a/b.dat". ParentComponent must be non-null here.
            if (file.RelativeFilePath == null)
            {
                int i = fullFilePath.IndexOf(file.ParentComponent.ComponentDir);
                if (i >= 0)
                {
                    file.RelativeFilePath = fullFilePath.Substring(i + file.ParentComponent.ComponentDir.Length + 1).Replace(@"\", "/");
                }
                else
                {
                    file.RelativeFilePath = file.FileName;
                }
            }
            // this OBJECT is used to store all file properties for the LOCAL system 
            if (fi == null)
            {
                fi = new FileInfo(fullFilePath);
            }
            if (fi != null && fi.Exists)
            {
                ComponentFile.LocalMatchedFileCount++;
                file.ExistsLocal = true;
                file.LocalFileSize = fi.Length;
                file.LocalFileDateTime = fi.LastWriteTime;
                file.FullFilePath = fullFilePath;
            }
            else
            {
                // An empty FullFilePath makes GetFileVersion return null, so a missing file never
                // gets a version read.
                file.FullFilePath = "";
            }
        }

        #region Properties
        #region Element Properties
        /// <summary>
        /// This is the path of the file to be downloaded RELATIVE to the root of the component dir
        /// </summary>
        [XmlElement("RelativeFilePath")]
        public string SerializedRelativeFilePath
        {
            get { return RelativeFilePath; }
            set
            {
            	// Manifest paths may use backslashes; they are normalised so comparisons with
            	// local relative paths match. A null value throws here.
            	if (value.Contains(@"\"))
            	{
                    RelativeFilePath = value.Replace(@"\", "/");
            		return ;
            	}
                RelativeFilePath = value;
            }
        }
        /// <summary>
        /// this is the date/time from the server which is normally used for comparison with the local file to determine if the file needs downloading
        /// </summary>
        [XmlElement()]
        public DateTime FileDateTime { get; set; }
        /// <summary>
        /// This is the date/time of the local file, it is allowed to be set
        /// </summary>
        [XmlIgnore]
        public DateTime LocalFileDateTime { get; set; }
        /// <summary>
        /// This is the filesize of the file to be downloaded that is expected to be on the server
        /// </summary>
        [XmlElement()]
        public long Filesize { get; set; }
        /// <summary>
        /// This is the filesize of the local file, it is allowed to be set
        /// </summary>
        [XmlIgnore]
        public long LocalFileSize { get; set; }
        /// <summary>
        /// This is the version of the local file if one exists (should be null if version data was not collectible)
        /// </summary>
        [XmlElement()]
        public string Version
        {
            // Lazily filled from the local file when the manifest gives no version. A null result
            // is not cached, so the read is retried on the next access.
            get
            {
                if (version == null)
                {
                    version = GetFileVersion();
                }
                return version;
            }
            set { version = value; }
        }
        /// <summary>
        /// This is the version of the local file
        /// </summary>
        [XmlIgnore()]
        public string LocalVersion
        {
            get
            {
                if (localVersion == null)
                {
                    localVersion = GetFileVersion();
                }
                return localVersion;
            }
            set { localVersion = value; }
        }
        #endregion
        #endregion
        /// <summary>
        /// This useful to get file version information when the client doesn't detect any except for the local file exists by file name.
        /// </summary>
        /// <returns>a descriptive string</returns>
        private string GetFileVersion()
        {
            var info = "";
            var filePath = FullFilePath;
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }
            if (filePath.EndsWith(".txt"))
            {
                info = ReadFirstLineOfTextFile(filePath);
            }
            else if (filePath.EndsWith(".lic"))
            {
                info = GetLicVersion(filePath);
            }
            else if (filePath.EndsWith(".gtj"))
            {
                info = GetGtjVersion(filePath);
            }
            else if (filePath.EndsWith(".gtm"))
            {
                // .gtm files share the .gtj layout, so the same reader is used.
                info = GetGtjVersion(filePath);
            }
            return info;
        }
        #region  Private Methods
        #region File Reader Methods
        /// <summary>
        /// Returns the first non-blank line. At end of file ReadLine returns null, Trim throws, and
        /// the catch logs and returns the last value read. On that path the reader is not closed.
        /// </summary>
        public static string ReadFirstLineOfTextFile(string fullFilePath)
        {
            string line = "";
            try
            {
                TextReader reader = File.OpenText(fullFilePath);
                do
                {
                    line = reader.ReadLine();
                    if (!string.IsNullOrEmpty(line.Trim()))
                    {
                        break;
                    }
                } while (true);
                reader.Close();
            }
            catch (Exception ex)
            {
                Log.Warn("Error reading txt|ini file. " + ex);
            }
            return line;
        }
        public static string GetLicVersion(string fullFilePath)
        {
            string line = "";
            string version = "";
            string expiry = "";
            try
            {
                var lines = DateFileReader.SplitFileValues(fullFilePath);
                for (var i = 0; i < lines.Length; i++)
                {
                    var s = lines[i];
                    if (s.StartsWith("LINE1="))
                    {
                        // The offsets are fixed character counts applied after the prefix match.
                        // They keep the code's slicing as is, so the returned text may include
                        // part of the key.
                        line = s.Substring(4);
                    }
                    else if (s.StartsWith("TAG1="))
                    {
                        expiry = s.Substring(4);
                    }
                    else if (s.StartsWith("TAG2="))
                    {
                        version = s.Substring(8);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error reading lic file. " + ex);
            }
            return FormatVersion(line, version, expiry);
        }
        /// <summary>
        /// Line 12 holds the date text and line 13 the version; both are lower-cased. A file
        /// shorter than 13 lines throws at end of file and is only logged.
        /// </summary>
        public static string GetGtjVersion(string gtjFilePath)
        {
            string line = "";
            string date = "";
            string ver = "";
            try
            {
                TextReader reader = File.OpenText(gtjFilePath);
                var rows = 0;
                do
                {
                    var tmp = reader.ReadLine().ToLower();
                    rows++;
                    if (rows == 12)
                    {
                        line = tmp;
                    }
                    else if (rows == 13)
                    {
                        ver = tmp;
                        break;
                    }
                } while (string.IsNullOrEmpty(ver.Trim()));
                reader.Close();
            }
            catch (Exception ex)
            {
                Log.Warn("Error reading lic file. " + ex);
            }
            return FormatVersion(line, ver, date);
        }
        /// <summary>
        /// a is a date or free text, b the version, c an expiry. A parsed date wins over raw text
        /// in a, which wins over c; the do/while(false) lets break skip the rest. Example:
        /// a="2020-01-05" parses, b="v3" gives "v3  (2020.01.05". No closing parenthesis is added.
        /// </summary>
        private static string FormatVersion(string a, string b, string c)
        {
            DateTime ndate = DateTime.MinValue;
            string info = "";
            do
            {
                if (a.Trim() != "")
                {
                    try
                    {
                        // Any parse failure is swallowed and leaves ndate at MinValue, so the raw
                        // text is used instead.
                        ndate = Utilities.ParseDate(a);
                    }
                    catch
                    {
                    }
                }
                if (!string.IsNullOrEmpty(b))
                {
                    info = b + " ";
                }
                if (ndate > DateTime.MinValue)
                {
                    info = info + " (" + ndate.ToString("yyyy.MM.dd", AppState.DateFormat);
                    break;
                }
                if (!string.IsNullOrEmpty(a))
                {
                    info = info + " (" + a;
                    break;
                }
                if (!string.IsNullOrEmpty(c))
                {
                    info = info + " (Expire " + c;
                }
            } while (false);
            return info;
        }
        #endregion
        public bool RemoveLocalFile()
        {
            var ret = false;
            try
            {
                // Usage is disabled before deletion so the file is not held open while it is
                // removed.
                var resource = FileResource.GetFileResource(FullFilePath);
                if (resource != null)
                {
                    resource.DisableUsage();
                }
                Utilities.Paths.TryDeleteFile(FullFilePath, true, true);
                ExistsLocal = false;
                LocalFileSize = 0;
                // Local state is reset only after the delete call returns without throwing. The
                // version is set to "" rather than null so it is not read again from a deleted
                // path.
                LocalFileDateTime = Time.Now;
                LocalVersion = "";
                ret = true;
            }
            catch (Exception ex)
            {
                Log.Error("Error trying to remove {0}.", new object[] { FullFilePath, ex });
            }
            return ret;
        }
        #endregion
    }
}
