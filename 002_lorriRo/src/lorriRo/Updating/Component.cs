using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace lorriRo.Updating
{
    // Component object used for components of data updates defined in the manifest.
    // These update components are grouped by groups defined by the ComponentGroup object.
    // Written after the updater's class (006_lorriRo/src/lorriRo/Updating/Component.cs, compiled
    // into updater.exe): the same serialized members and Version/Size rules, plus the local state,
    // selection and state membership that esectional's data update and catalog use.
    public class Component
    {
        /// <summary>
        /// The parent reference is not serialized; Manifest.SetParents restores it after loading.
        /// </summary>
        [XmlIgnore]
        public ComponentGroup ParentComponentGroup;

        [XmlElement]
        public string ComponentDir;

        [XmlElement]
        public List<ComponentFile> Files = new List<ComponentFile>();

        private string _name;

        [XmlElement]
        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlElement]
        public DateTime DatePublished { get; set; }

        /// <summary>
        /// Install state, set by DataUpdateManager.CheckForUpdates from the versions and files.
        /// </summary>
        [XmlIgnore]
        public ComponentStatus Status = ComponentStatus.NotInstalled;

        /// <summary>
        /// Chosen for download. Components start selected, like their groups; the catalog's state
        /// choice then sets it.
        /// </summary>
        [XmlIgnore]
        public bool IsSelected = true;

        /// <summary>
        /// States this component belongs to when it belongs to more than one (else null).
        /// </summary>
        [XmlIgnore]
        public StateCode[] StateMemberships;

        /// <summary>
        /// The state of a component that belongs to one state (_None when it belongs to none).
        /// </summary>
        [XmlIgnore]
        public StateCode SingleStateMembership = StateCode._None;

        private string _version = "";

        /// <summary>
        /// Version from the manifest: the group's version file, else the first file with a
        /// version, else the publish date.
        /// </summary>
        [XmlIgnore]
        public string Version
        {
            get
            {
                if (string.IsNullOrEmpty(_version))
                {
                    _version = FindVersion(false);
                    if (string.IsNullOrEmpty(_version) && DatePublished > DateTime.MinValue)
                        _version = DatePublished.ToString("MM-dd-yyyy");
                }
                return _version;
            }
            set { _version = value; }
        }

        /// <summary>
        /// Version of the installed files, found the same way from the files' local versions.
        /// Empty when nothing is installed. Not cached: it changes as files are installed.
        /// </summary>
        [XmlIgnore]
        public string LocalVersion
        {
            get
            {
                string version = FindVersion(true);
                if (string.IsNullOrEmpty(version) && LocalDatePublished > DateTime.MinValue && DatePublished > DateTime.MinValue && !Files.Exists(f => !f.ExistsLocal))
                {
                    // A component whose files carry no version: all files present and not older
                    // than the publish date count as that version.
                    if (LocalDatePublished >= DatePublished)
                        version = DatePublished.ToString("MM-dd-yyyy");
                }
                return version;
            }
        }

        private string FindVersion(bool local)
        {
            string file = "";
            if (this.ParentComponentGroup != null)
            {
                if (this.ParentComponentGroup.GroupName == "weather")
                    file = "weatherversion.txt";
                else if (this.ParentComponentGroup.GroupName == "software")
                    file = "softwareversion.txt";
                else if (this.ParentComponentGroup.GroupName == "data")
                    file = "dataversion.txt";
                else if (this.ParentComponentGroup.GroupName == "staticdata")
                    file = "staticdataversion.txt";
            }
            if (file != "")
            {
                foreach (ComponentFile cf in Files)
                {
                    if (cf.FileName != null && cf.FileName.ToLower() == file)
                    {
                        if (local && !cf.ExistsLocal)
                            return "";
                        return local ? cf.LocalVersion : cf.Version;
                    }
                }
            }
            foreach (ComponentFile cf in Files)
            {
                if (local && !cf.ExistsLocal)
                    continue;
                string v = local ? cf.LocalVersion : cf.Version;
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            return "";
        }

        /// <summary>
        /// Total size of all files of this component on the server.
        /// </summary>
        [XmlIgnore]
        public long Size
        {
            get
            {
                long _size = 0;
                foreach (ComponentFile cf in this.Files)
                    _size += cf.Filesize;

                return _size;
            }
        }

        /// <summary>
        /// Total size of the files of this component that exist locally.
        /// </summary>
        [XmlIgnore]
        public long LocalSize
        {
            get
            {
                long size = 0;
                foreach (ComponentFile cf in this.Files)
                {
                    if (cf.ExistsLocal)
                        size += cf.LocalFileSize;
                }
                return size;
            }
        }

        /// <summary>
        /// Date of the newest local file (MinValue when none is installed).
        /// </summary>
        [XmlIgnore]
        public DateTime LocalDatePublished
        {
            get
            {
                DateTime date = DateTime.MinValue;
                foreach (ComponentFile cf in this.Files)
                {
                    if (cf.ExistsLocal && cf.LocalFileDateTime > date)
                        date = cf.LocalFileDateTime;
                }
                return date;
            }
        }

        /// <summary>
        /// Something of this component is on the server and needs fetching: it is not current, or
        /// its group is always downloaded.
        /// </summary>
        [XmlIgnore]
        public bool IsDownloadPossible
        {
            get
            {
                bool alwaysDownloaded = ParentComponentGroup != null && ParentComponentGroup.IsAlwaysDownloaded;
                if (Status == ComponentStatus.NotOnServer)
                    return false;
                if (Status == ComponentStatus.Current && !alwaysDownloaded)
                    return false;
                return Files.Exists(f => f.ExistsOnServer);
            }
        }

        public Component()
        { }

        public Component(string name, string componentDir, ComponentGroup parent)
        {
            this.ParentComponentGroup = parent;
            this.Name = name;
            this.ComponentDir = componentDir;
        }

        /// <summary>
        /// Records a local file of this component: the matching manifest entry gets its local
        /// properties, or a local-only entry is added.
        /// </summary>
        public ComponentFile ConfigureLocalFile(string fullFilePath, string relativePath, FileInfo fi)
        {
            string relative = relativePath != null ? relativePath.Replace(@"\", "/") : null;
            string name = Path.GetFileName(relative ?? fullFilePath.Replace(@"\", "/"));
            foreach (ComponentFile cf in Files)
            {
                bool match = relative != null && cf.RelativeFilePath != null
                    ? string.Equals(cf.RelativeFilePath, relative, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(cf.FileName, name, StringComparison.OrdinalIgnoreCase);
                if (match)
                {
                    ComponentFile.ConfigureLocalProperties(cf, fullFilePath, relativePath ?? cf.RelativeFilePath, fi);
                    return cf;
                }
            }
            ComponentFile file = ComponentFile.CreateLocal(fullFilePath, relativePath, this);
            Files.Add(file);
            return file;
        }

        /// <summary>
        /// Called after a download and install of the component's group: the fetched files are now
        /// the local ones and the component is current.
        /// </summary>
        public void OnDownLoadCompleted()
        {
            if (!IsSelected || !IsDownloadPossible)
                return;
            if (ParentComponentGroup != null && !ParentComponentGroup.IsSelected)
                return;
            foreach (ComponentFile cf in Files)
            {
                if (!cf.ExistsOnServer)
                    continue;
                cf.ExistsLocal = true;
                cf.LocalFileSize = cf.Filesize;
                cf.LocalFileDateTime = cf.FileDateTime;
                cf.LocalVersion = cf.Version;
            }
            Status = ComponentStatus.Current;
        }

        /// <summary>
        /// Deletes the local files of this component.
        /// </summary>
        public bool RemoveLocalFile()
        {
            bool removed = true;
            foreach (ComponentFile cf in Files)
            {
                if (cf.ExistsLocal && !cf.RemoveLocalFile())
                    removed = false;
            }
            if (Files.Exists(f => f.ExistsOnServer))
                Status = ComponentStatus.NotInstalled;
            return removed;
        }
    }
}
