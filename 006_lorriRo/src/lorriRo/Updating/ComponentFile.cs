/*
 * Describes one file belonging to a Component and is shaped for XmlSerializer. The path-taking
 * constructor records size, last write time and name from disk, while the deserializer uses the
 * empty constructor and the public members. Version is computed lazily: the first read with no
 * stored value picks a reader by file extension. The static readers each collect version and date
 * text, and GetExpDateText merges them into one display string.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using lorriRo.Utils;

namespace lorriRo.Updating
{
    public class ComponentFile
    {
        /// <summary>
        /// Back-reference to the owner; it is excluded from XML, so it is null on objects built by
        /// the deserializer.
        /// </summary>
        [XmlIgnore]
        public Component ParentComponent;

        /// <summary>
        /// Absolute path used when reading version text; it is excluded from XML, so deserialized
        /// objects do not get it from the file.
        /// </summary>
        [XmlIgnore]
        public string FullFilePath;

        /// <summary>
        /// Relative file path is relative to the component directory
        /// </summary>
        [XmlElement]
        public string RelativeFilePath;

        /// <summary>
        /// Date and time that the file was changed
        /// </summary>
        [XmlElement]
        public DateTime FileDateTime { get; set; }

        /// <summary>
        /// Version of the file - stored in the file or available from the last update dialog
        /// </summary>
        [XmlIgnore]
        private string _version { get; set; }
        [XmlElement]
        public string FileName { get; set; }
        [XmlElement]
        public long Filesize { get; set; }
        [XmlElement]
        public string Version
        {
            // Serializing reads this property, so the file itself is opened at that point if no
            // version was stored yet.
            get
            {
                // Only null triggers a lookup. A cached empty string counts as known, so files
                // with no recognised extension are not read again.
                if (_version == null)
                {
                    _version = this.GetVersionInfo();
                }
                return _version;
            }
            // Deserialization goes through this setter, which fills the cache from the XML instead
            // of from the file.
            set { _version = value; }
        }
        

        #region Constructors

        /// <summary>
        /// Empty constructor - used to create the component from the file
        /// (needed for de-serializer
        /// </summary>
        public ComponentFile()
        {
        }

        /// <summary>
        /// Construct the object
        /// </summary>
        /// <param name="fullFilePath">Full path and name of the file</param>
        /// <param name="relativeFilePath">File path relative to the Component folder</param>
        public ComponentFile(string fullFilePath, string relativeFilePath, Component parent)
        {
            this.ParentComponent = parent;
            this.FullFilePath = fullFilePath;
            this.RelativeFilePath = relativeFilePath;
            // FileInfo reads metadata from disk; Length throws FileNotFoundException if the file
            // does not exist.
            FileInfo fileInfo = new FileInfo(fullFilePath);
            FileDateTime = fileInfo.LastWriteTime;
            Filesize = fileInfo.Length;

            // The name comes from the relative path, so "data/maps/x.gti" gives "x.gti".
            this.FileName = Path.GetFileName(this.RelativeFilePath);
        }

        #endregion

        #region Private Methods

        private string GetVersionInfo()
        {
            // Get version info if available
            string versionInfo = "";
            // The extension match ignores case. Any file that is not version.txt, .lic, .gti or
            // .gtj yields an empty string.
            if (FullFilePath.ToLower().EndsWith("version.txt"))
            {
                versionInfo = ReadFirstLineOfTextFile(FullFilePath.ToLower());
            }
            else if (FullFilePath.ToLower().EndsWith(".lic"))
            {
                versionInfo = GetLicVersion(FullFilePath.ToLower());
            }
            else if (FullFilePath.ToLower().EndsWith(".gti"))
            {
                versionInfo = GetGtiVersion(FullFilePath.ToLower());

            }
            else if (FullFilePath.ToLower().EndsWith(".gtj"))
            {
                versionInfo = GetGtjVersion(FullFilePath.ToLower());
            }

            return versionInfo;
        }

        #endregion

        #region License File and Version Handling

        public static string ReadFirstLineOfTextFile(string fullFilePath)
        {
            string version = "";

            try
            {
                TextReader txReader = File.OpenText(fullFilePath);
                // Skips leading blank or whitespace-only lines; the first line with visible text
                // becomes the result, untrimmed.
                do
                {
                    version = txReader.ReadLine();
                }
                while (String.IsNullOrEmpty(version.Trim()));

                txReader.Close();
            }
            catch (Exception e)
            {
                // On failure the warning is logged and whatever was read so far is returned
                // instead of throwing.
                Log.Warn("Unable to get software version " + e);
            }
            return version;
        }

        /// <summary>
        /// Read the license file and get the version 
        /// </summary>
        /// <param name="fullFilePath"></param>
        /// <returns></returns>
        public static string GetLicVersion(string fullFilePath)
        {
            string expDateStr = "";
            string pubDateStr = "";
            string versionNum = "";

            try
            {
                var lines = TextUtility.ReadTextFileLines(fullFilePath);
                foreach (string line in lines)
                {
                    // Prefix matches are case-sensitive and values are not trimmed. When a key
                    // appears more than once, the last line wins; "version:2.4" gives "2.4".
                    if (line.StartsWith("end:"))
                    {
                        expDateStr = line.Substring(4);
                    }
                    else if (line.StartsWith("pub:"))
                    {
                        pubDateStr = line.Substring(4);
                    }
                    else if (line.StartsWith("version:"))
                    {
                        versionNum = line.Substring(8);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Exception reading file " + e); 
            }

            // For example, version "2.4" with end text "bad" gives "2.4 / Exp bad".
            return GetExpDateText(expDateStr, versionNum, pubDateStr);
        }

        /// <summary>
        /// Read the file and get the version and expiration date
        /// </summary>
        public static string GetGtiVersion(string fullFilePath)
        {
            string expDateStr = "";
            string pubDateStr = "";
            string versionNum = "";

            try
            {
                TextReader txReader = File.OpenText(fullFilePath);
                do
                {
                    // Lines are lowercased, so the keys match in any case, but the values come
                    // back in lowercase.
                    string line = txReader.ReadLine().ToLower();
                    if (line.StartsWith("expiredate:"))
                    {
                        expDateStr = line.Substring(11);
                    }
                    else if (line.StartsWith("version:"))
                    {
                        versionNum = line.Substring(8);
                        // Reading stops at the first version line, so an expiry line that comes
                        // after it is never seen.
                        break;
                    }
                }
                while (string.IsNullOrEmpty(versionNum.Trim()));

                txReader.Close();
            }
            catch (Exception e)
            {
                Log.Warn("Exception reading file " + e); 
            }

            return GetExpDateText(expDateStr, versionNum, pubDateStr);
        }

        /// <summary>
        /// Read the file and get the version and expiration date
        /// </summary>
        public static string GetGtjVersion(string fullFilePath)
        {
            string expDateStr = "";
            string pubDateStr = "";
            string versionNum = "";

            try
            {
                TextReader txReader = File.OpenText(fullFilePath);
                {
                    int nLineNum = 0;
                    do
                    {
                        string line = txReader.ReadLine().ToLower();
                        nLineNum++;
                        // Values are found by position with no key prefixes: the twelfth line is
                        // the expiry text and the thirteenth is the version.
                        if (nLineNum == 12)
                        {
                            expDateStr = line;
                        }
                        else if (nLineNum == 13)
                        {
                            versionNum = line;
                            break;
                        }
                    }
                    while (string.IsNullOrEmpty(versionNum.Trim()));
                }

                txReader.Close();
            }
            catch (Exception e)
            {
                Log.Warn("Exception reading file " + e); 
            }

            return GetExpDateText(expDateStr, versionNum, pubDateStr);
        }

        private static string GetExpDateText(string expDateStr, string verNum, string pubDateStr) 
        {
            // MinValue marks that no date was parsed.
            DateTime expDate = DateTime.MinValue;

            if (expDateStr.Trim() != "")
            {
                try
                {
                    // DateTime.Parse follows the current culture. An unparsable value is
                    // swallowed, and expDate stays at MinValue.
                    expDate = DateTime.Parse(expDateStr);
                }
                catch { }
            }

            string versionText = "";
            if (!String.IsNullOrEmpty(verNum))
            {
                // The separator is added whenever a version exists, so "2.4" with no dates gives
                // "2.4 / ".
                versionText = verNum + " / ";
            }

            if (expDate > DateTime.MinValue)
            {
                // A parsed date is rewritten as month-day-year with dashes, whatever its input
                // form.
                versionText += "Exp " + expDate.ToString("MM-dd-yyyy");
            }
            else if (!String.IsNullOrEmpty(expDateStr))
            {
                // Didn't get a good expiration date, but got something back anyway
                versionText += "Exp " + expDateStr;
            }
            else if (!string.IsNullOrEmpty(pubDateStr))
            {
                // Publication text is used only when there is no expiry text at all.
                versionText += "Pub " + pubDateStr;
            }
            return versionText;
        }
        #endregion
    }
}
