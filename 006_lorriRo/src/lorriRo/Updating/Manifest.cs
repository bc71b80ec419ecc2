/*
 * Holds an update manifest as a list of component groups, where each group holds components and
 * each component holds files, and reads and writes it as XML through XmlSerializer. After either
 * Load overload deserializes, LinkParents sets each component's parent group and each file's
 * parent component. Lookups find a group by its lower-cased name or find a file by a
 * case-insensitive search across every group. DownloadManifestFromServer pulls the XML into memory
 * first and returns null when that download reports failure.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System;
using System.IO;

namespace lorriRo.Updating
{
    /// <summary>
    /// Contains a collection of component Groups that are available for update
    /// </summary>
    public class Manifest
    {
        /// <summary>
        /// Public field, so XmlSerializer writes and reads the groups along with ManifestVersion.
        /// </summary>
        public List<ComponentGroup> ComponentGroups = new List<ComponentGroup>();
        public int ManifestVersion { get; set; }

        public static Manifest DownloadManifestFromServer(string url, out bool hasInternetConnection)
        { 
            Stream downloadedFile;
            // The flag is only the downloader's return value, so any failed download counts as no
            // connection.
            hasInternetConnection = lorriRo.Utils.Downloader.DownloadFileStreamIntoMemory(url, out downloadedFile);
            if (hasInternetConnection)
            {
                return Manifest.Load(downloadedFile);
            }
            else
            {
                // Callers must handle a null manifest whenever the download fails.
                return null;
            }            
        }

        /// <summary>
        /// Get the total size (in bytes) of all component groups
        /// </summary>
        public long Size
        {
            get
            {
                // Sums each group's Size, so an empty manifest gives 0 and groups of 100 and 250
                // bytes give 350.
                long size = 0;

                foreach (ComponentGroup group in ComponentGroups)
	                {
                    size += group.Size;
	                }

                return size;
            }
        }

        /// <summary>
        /// For a given group name, return the group, creating it and adding it to this manifest if necessary
        /// </summary>
        /// <param name="groupName">the name of the group to search for</param>
        /// <returns>a component group (guaranteed not null)</returns>
        public ComponentGroup GetOrCreateComponentGroup(string groupName)
        {
            // Lower-casing before the == comparison means "WxData" finds a group stored as
            // "wxdata". A new group is also created under the lower-cased name, which keeps later
            // lookups consistent.
            groupName = groupName.ToLower();
            foreach (ComponentGroup grp in ComponentGroups)
            {
                if (grp.GroupName == groupName)
                {
                    return grp;
                }
            }

            // not found, create it
            ComponentGroup newGroup = new ComponentGroup(groupName);
            this.ComponentGroups.Add(newGroup);
            return newGroup;
        }

        public ComponentGroup GetGroupByName(string groupName)
        {
            // Uses the same lower-cased match as GetOrCreateComponentGroup but returns null
            // instead of adding a group.
            groupName = groupName.ToLower();
            foreach (ComponentGroup grp in ComponentGroups)
            {
                if (grp.GroupName == groupName)
                {
                    return grp;
                }
            }

            // not found
            return null;
        }

        /// <summary>
        /// Walks groups, then components, then files, and returns the first ordinal
        /// case-insensitive match. When nothing matches, both out values are null. fileName must
        /// not be null, because Equals is called on it.
        /// </summary>
        public ComponentFile GetComponentFileByFileName(string fileName, out Component component, out ComponentGroup componentGroup)
        {
            foreach (ComponentGroup group in ComponentGroups)
            {
                foreach (Component comp in group.Components)
                {
                    foreach (ComponentFile file in comp.Files)
                    {
                        if (fileName.Equals(file.FileName, StringComparison.OrdinalIgnoreCase))
                        {
                            component = comp;
                            componentGroup = group;
                            return file;
                        }
                    }
                }
            }
            component = null;
            componentGroup = null;
            return null;
        }

        public static XmlSerializer GetSerializer()
        {
            // Builds a new serializer for the Manifest type on every call.
            return new XmlSerializer(typeof(Manifest));
        }

        public static Manifest Load(string filePath)
        {
            using (FileStream fs = System.IO.File.OpenRead(filePath))
            {
                
                // The file stream is disposed when loading finishes. The stream overload below
                // leaves closing to the caller and reads from the stream's current position.
                Manifest man = (Manifest)GetSerializer().Deserialize(fs);
                LinkParents(man);
                return man;
            }
        }

        public static Manifest Load(Stream stream)
        {
            Manifest man = (Manifest)GetSerializer().Deserialize(stream);
            LinkParents(man);
            return man;
        }

        public void Save(string filePath)
        {
            using (FileStream fs = System.IO.File.Create(filePath))
            {
                GetSerializer().Serialize(fs, this);
                LinkParents(this);
            }
        }

        /// <summary>
        /// Sets the back references from each component to its group and from each file to its
        /// component, which lookups and callers can follow after loading.
        /// </summary>
        private static void LinkParents(Manifest manifest)
        {
            foreach (ComponentGroup group in manifest.ComponentGroups)
            {
                foreach (Component component in group.Components)
                {
                    component.ParentComponentGroup = group;
                    foreach (ComponentFile file in component.Files)
                    {
                        file.ParentComponent = component;
                    }
                }
            }
        }

        public MemoryStream Save()
        {
            MemoryStream ms = new MemoryStream();
            GetSerializer().Serialize(ms, this);
            // Serialize leaves the position at the end of the stream, so a reader must seek back
            // to 0 first.
            return ms;
        }
    }
}
