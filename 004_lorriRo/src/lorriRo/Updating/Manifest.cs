/*
 * Describes an update as an XML-serialized tree: a manifest holds component groups, each group
 * holds components, and each component holds files with a size, a timestamp and a version string.
 * Manifests come from a file, a stream or a URL through Load, which deserializes the XML and then
 * links each component and file back to its parent. Group and file lookups walk the tree in list
 * order, and sizes are summed from the bottom up. A file's version text is read lazily from the
 * file on disk, chosen by extension, the first time Version is read, unless the XML already
 * supplied it.
 */
namespace lorriRo.Updating
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.IO;
    using lorriRo.Utils;

    public class Manifest
    {
        public int ManifestVersion { get; set; }

        // This will return null if it fails.
        public static Manifest DownloadManifestFromServer(string url, out bool hasInternetConnection)
        {
            // The downloader's boolean result becomes hasInternetConnection. On false the stream
            // is not read and null is returned; on true the stream goes straight to Load, so
            // malformed XML surfaces as the deserializer's exception rather than as null.
            Stream stream;
            hasInternetConnection = Downloader.DownloadFileStreamIntoMemory(url, out stream);
            if (hasInternetConnection)
            {
                return Load(stream);
            }

            return null;
        }

        /// <summary>
        /// Sums every group's Size, which in turn sums its components; an empty manifest gives 0.
        /// Because it is get-only, XmlSerializer skips it and it is never stored in the XML.
        /// </summary>
        public long Size
        {
            get
            {
                long size = 0;
                foreach (ComponentGroup componentGroup in this.ComponentGroups)
                {
                    size += componentGroup.Size;
                }

                return size;
            }
        }

        public ComponentGroup GetOrCreateComponentGroup(string groupName)
        {
            // Lowercasing matches the folding done by the ComponentGroup(string) constructor, so
            // asking for "Charts" and then "CHARTS" returns the same group instead of adding a
            // second one.
            groupName = groupName.ToLower();
            foreach (ComponentGroup componentGroup in this.ComponentGroups)
            {
                if (componentGroup.GroupName == groupName)
                {
                    return componentGroup;
                }
            }

            // When nothing matches, the new group is appended, so the list keeps the order in
            // which groups were first created.
            var newGroup = new ComponentGroup(groupName);
            this.ComponentGroups.Add(newGroup);
            return newGroup;
        }

        /// <summary>
        /// Uses the same case-folding search as GetOrCreateComponentGroup but returns null instead
        /// of adding a group, so it never changes the manifest.
        /// </summary>
        public ComponentGroup GetGroupByName(string groupName)
        {
            groupName = groupName.ToLower();
            foreach (ComponentGroup componentGroup in this.ComponentGroups)
            {
                if (componentGroup.GroupName == groupName)
                {
                    return componentGroup;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches groups, then components, then files, in list order. The first file whose
        /// FileName equals fileName ignoring case wins, and its component and group come back
        /// through the out parameters; when nothing matches, all three results are null.
        /// </summary>
        public ComponentFile GetComponentFileByFileName(string fileName, out Component component, out ComponentGroup componentGroup)
        {
            foreach (ComponentGroup currentGroup in this.ComponentGroups)
            {
                foreach (Component currentComponent in currentGroup.Components)
                {
                    foreach (ComponentFile currentFile in currentComponent.Files)
                    {
                        if (fileName.Equals(currentFile.FileName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            component = currentComponent;
                            componentGroup = currentGroup;
                            return currentFile;
                        }
                    }
                }
            }

            component = null;
            componentGroup = null;
            return null;
        }

        /// <summary>
        /// Builds a new serializer on each call. Every Load and Save goes through it, so the XML
        /// layout is whatever XmlSerializer derives from the public fields and read-write
        /// properties of these classes.
        /// </summary>
        public static XmlSerializer GetSerializer()
        {
            return new XmlSerializer(typeof(Manifest));
        }

        public static Manifest Load(string filePath)
        {
            // The using block closes the file after deserialization. Parents are linked before
            // returning so callers can walk up from a file to its component.
            using (var fs = File.OpenRead(filePath))
            {
                var m = (Manifest)GetSerializer().Deserialize(fs);
                LinkParents(m);
                return m;
            }
        }

        /// <summary>
        /// Reads from the stream's current position and leaves the stream open, so the caller still
        /// owns it and disposes it.
        /// </summary>
        public static Manifest Load(Stream stream)
        {
            var m = (Manifest)GetSerializer().Deserialize(stream);
            LinkParents(m);
            return m;
        }

        public void Save(string filePath)
        {
            // File.Create replaces any existing file at filePath.
            using (var stream = File.Create(filePath))
            {
                // Serializing reads every ComponentFile.Version, so a file built from disk whose
                // version is not yet cached has it computed from FullFilePath at this point.
                GetSerializer().Serialize(stream, this);
                LinkParents(this);
            }
        }

        /// <summary>
        /// Sets each component's ParentComponentGroup and each file's ParentComponent from its
        /// position in the tree. ParentComponent is XmlIgnore, so after loading only this pass
        /// fills it in; existing links are simply overwritten.
        /// </summary>
        private static void LinkParents(Manifest manifest)
        {
            foreach (var componentGroup in manifest.ComponentGroups)
            {
                foreach (var component in componentGroup.Components)
                {
                    component.ParentComponentGroup = componentGroup;
                    foreach (var file in component.Files)
                    {
                        file.ParentComponent = component;
                    }
                }
            }
        }

        /// <summary>
        /// The returned stream is left positioned just after the written XML, so a reader must seek
        /// back to 0 first; the caller owns disposing it.
        /// </summary>
        public MemoryStream Save()
        {
            var stream = new MemoryStream();
            GetSerializer().Serialize(stream, this);
            return stream;
        }

        /// <summary>
        /// A public field, serialized as the ComponentGroups element. It starts empty so that
        /// lookups and Size work on a freshly constructed manifest.
        /// </summary>
        public List<ComponentGroup> ComponentGroups = new List<ComponentGroup>();
    }

    public class ComponentGroup
    {
        [XmlElement]
        public string GroupName;
        [XmlArrayItem("Component")]
        [XmlArray]
        public List<Component> Components = new List<Component>();

        // Used to serialize.
        public ComponentGroup()
        {
        }

        public ComponentGroup(string groupName)
        {
            // Lowercasing here matches the folding in Manifest's group lookups and the literal
            // lowercase comparisons in IfrSubscriptionOnly.
            this.GroupName = groupName.ToLower();
        }

        public string DisplayName
        {
            get
            {
                return this.GetDisplayName();
            }
        }

        public long Size
        {
            get
            {
                long size = 0;
                foreach (var component in this.Components)
                {
                    size += component.Size;
                }

                return size;
            }
        }

        /// <summary>
        /// Component names match case-sensitively, unlike group names. componentDir is used only
        /// when a new component is created, so an existing match keeps its own directory.
        /// </summary>
        public Component GetOrCreateComponent(string componentName, string componentDir)
        {
            foreach (Component component in this.Components)
            {
                if (component.Name == componentName)
                {
                    return component;
                }
            }

            var newComponent = new Component(componentName, componentDir, this);
            this.Components.Add(newComponent);
            return newComponent;
        }

        public bool IfrSubscriptionOnly
        {
            get
            {
                // Compares GroupName literally, so it relies on the name already being lowercase,
                // as the string constructor ensures; these six names give true and any other name
                // gives false.
                return this.GroupName == "charts" ||
                    this.GroupName == "lowenroute" ||
                    this.GroupName == "enrlow" ||
                    this.GroupName == "enrhigh" ||
                    this.GroupName == "enrlowinset" ||
                    this.GroupName == "enrhighinset";
            }
        }

        public string GetDisplayName()
        {
            // The name is lowercased again here, so the mapping also works for a GroupName loaded
            // from XML in another case. Several keys share a label, for example "lowenroute" and
            // "enrlow" both give "Low Enroute", and unknown names fall through to "Other Data".
            switch (this.GroupName.ToLower())
            {
                case "software":
                    return "Software";
                case "tac":
                    return "TAC";
                case "wac":
                    return "WAC";
                case "data":
                    return "Aviation Databases";
                case "staticdata":
                    return "Geographic Databases";
                case "sectionals":
                    return "Sectional";
                case "weather":
                    return "Weather & TFRs";
                case "wxdata":
                    return "Weather & TFRs";
                case "charts":
                    return "Plate";
                case "aptdiagrams":
                    return "Airport Diagram";
                case "aptimages":
                    return "Airport Photos";
                case "lowenroute":
                    return "Low Enroute";
                case "enrlow":
                    return "Low Enroute";
                case "enrlowinset":
                    return "Low Enroute/Inset";
                case "enrhigh":
                    return "High Enroute";
                case "enrhighinset":
                    return "High Enroute/Inset";
                case "vfrsec":
                    return "Sectional";
                case "vfrtac":
                    return "TAC";
                case "vfrwac":
                    return "WAC";
                default:
                    return "Other Data";
            }
        }
    }

    public class ComponentFile
    {
        [XmlIgnore]
        public Component ParentComponent;

        /// <summary>
        /// Not serialized, so only the three-argument constructor sets it; a ComponentFile loaded
        /// from XML has it null.
        /// </summary>
        [XmlIgnore]
        public string FullFilePath;

        [XmlElement]
        public string RelativeFilePath;

        // Used to serialize.
        public ComponentFile()
        {
        }

        public ComponentFile(string fullFilePath, string relativeFilePath, Component parent)
        {
            this.ParentComponent = parent;
            this.FullFilePath = fullFilePath;
            this.RelativeFilePath = relativeFilePath;

            // FileInfo reads the last-write time and length from disk, so fullFilePath must name
            // an existing file when this constructor runs.
            var fi = new FileInfo(fullFilePath);
            this.FileDateTime = fi.LastWriteTime;
            this.Filesize = fi.Length;

            // FileName is the last segment of the relative path, so "data\nav.gti" gives
            // "nav.gti"; GetComponentFileByFileName searches on this value.
            this.FileName = Path.GetFileName(this.RelativeFilePath);
        }

        [XmlElement]
        public System.DateTime FileDateTime { get; set; }

        /// <summary>
        /// Cache behind Version; null means the version has not been computed yet.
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
            get
            {
                // On the first read the text is computed from FullFilePath and cached, including
                // the empty string for unrecognized extensions, so the file is examined at most
                // once. A value deserialized from XML arrives through the setter and is returned
                // as-is without touching the disk.
                if (this._version == null)
                {
                    this._version = this.GetVersionInfo();
                }

                return this._version;
            }

            set
            {
                this._version = value;
            }
        }

        private string GetVersionInfo()
        {
            string versionInfo = "";
            var lowerFileName = this.FullFilePath.ToLower();
            // The extension tests use the lowercased path, so "VERSION.TXT" and "x.GTI" both
            // match; the lowercased path is also the one that gets opened.
            if (lowerFileName.EndsWith("version.txt"))
            {
                versionInfo = ComponentFile.ReadFirstLineOfTextFile(lowerFileName);
            }
            else if (lowerFileName.EndsWith(".lic"))
            {
                versionInfo = GetLicVersion(lowerFileName);
            }
            else if (lowerFileName.EndsWith(".gti"))
            {
                versionInfo = GetGtiVersion(lowerFileName);
            }
            else if (lowerFileName.EndsWith(".gtj"))
            {
                versionInfo = GetGtjVersion(lowerFileName);
            }

            return versionInfo;
        }

        public static string ReadFirstLineOfTextFile(string fullFilePath)
        {
            string versionInfo = "";
            try
            {
                var tr = File.OpenText(fullFilePath);
                // It seems some .GTI files have a blank first line, so give those a chance to be read properly.
                do
                {
                    // The test trims each line, so whitespace-only lines are skipped as well; the
                    // first line with content is returned.
                    versionInfo = tr.ReadLine();
                } while (string.IsNullOrEmpty(versionInfo.Trim()));

                tr.Close();
            }
            catch (System.Exception ex)
            {
                // A failure to open or read the file is logged here and not thrown to the caller.
                Log.Warn("Unable to get software version " + ex);
            }

            return versionInfo;
        }

        public static string GetLicVersion(string fullFilePath)
        {
            string expDateStr = "";
            string verNum = "";
            string pubDateStr = "";

            try
            {
                string[] lines = TextUtility.ReadTextFileLines(fullFilePath);
                foreach (var line in lines)
                {
                    // Keys are matched case-sensitively on the raw lines, and each Substring
                    // length equals the length of its prefix, so "version:3.1" yields "3.1". A key
                    // that appears twice keeps its last value.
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
                        verNum = line.Substring(8);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Values found before a failure are still passed on to GetExpDateText.
                Log.Warn("Exception reading file " + ex);
            }

            return ComponentFile.GetExpDateText(expDateStr, verNum, pubDateStr);
        }

        public static string GetGtiVersion(string fullFilePath)
        {
            string expDateText = "";
            string pubDateText = "";
            string verNum = "";
            try
            {
                System.IO.TextReader tr = System.IO.File.OpenText(fullFilePath);
                do
                {
                    // Lines are lowercased before matching, so keys match in any case. The loop
                    // stops as soon as a version line is seen, so an expiredate line after it is
                    // ignored. pubDateText stays empty, so a GTI result never shows a Pub date.
                    var currentLine = tr.ReadLine().ToLower();
                    if (currentLine.StartsWith("expiredate:"))
                    {
                        expDateText = currentLine.Substring(11);
                    }
                    else if (currentLine.StartsWith("version:"))
                    {
                        verNum = currentLine.Substring(8);
                        break;
                    }
                } while (string.IsNullOrEmpty(verNum.Trim()));
                tr.Close();
            }
            catch (System.Exception ex)
            {
                Log.Warn("Exception reading file " + ex);
            }
            var verAndDate = ComponentFile.GetExpDateText(expDateText, verNum, pubDateText);
            return verAndDate;
        }

        public static string GetGtjVersion(string fullFilePath)
        {
            string expDateText = "";
            string pubDateText = "";
            string verNum = "";
            try
            {
                System.IO.TextReader tr = System.IO.File.OpenText(fullFilePath);
                // Lines are counted from 1. The 12th line is taken whole as the expiry text and
                // the 13th as the version, and reading stops after that; earlier lines are read
                // only to move forward through the file.
                int i = 0;
                do
                {
                    var currentLine = tr.ReadLine().ToLower();
                    i++;
                    if (i == 12)
                    {
                        expDateText = currentLine;
                    }
                    else if (i == 13)
                    {
                        verNum = currentLine;
                        break;
                    }
                } while (string.IsNullOrEmpty(verNum.Trim()));
                tr.Close();
            }
            catch (System.Exception ex)
            {
                Log.Warn("Exception reading file " + ex);
            }
            var verAndDate = ComponentFile.GetExpDateText(expDateText, verNum, pubDateText);
            return verAndDate;
        }

        private static string GetExpDateText(string expDateStr, string verNum, string pubDateStr)
        {
            System.DateTime expDate = System.DateTime.MinValue;
            string verAndDate = "";
            // Blank expiry text is not parsed. Text that DateTime.Parse rejects is swallowed, and
            // expDate stays MinValue, which the later test treats as no parsed date.
            if (expDateStr.Trim() != "")
            {
                try
                {
                    expDate = System.DateTime.Parse(expDateStr);
                }
                catch
                {
                }
            }

            // For example, verNum "3.1" with an unparsable expiry "n/a" skips the parsed branch
            // and gives "3.1 / Exp n/a", while a parsable expiry is reformatted as MM-dd-yyyy.
            // Expiry takes precedence over Pub, and with no dates at all the result is "3.1 / ".
            if (!string.IsNullOrEmpty(verNum))
            {
                verAndDate = verNum + " / ";
            }

            if (expDate > System.DateTime.MinValue)
            {
                verAndDate += "Exp " + expDate.ToString("MM-dd-yyyy");
            }
            else if (!string.IsNullOrEmpty(expDateStr))
            {
                verAndDate += "Exp " + expDateStr;
            }
            else if (!string.IsNullOrEmpty(pubDateStr))
            {
                verAndDate += "Pub " + pubDateStr;
            }

            return verAndDate;
        }
    }
}
