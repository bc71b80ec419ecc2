/*
 * Builds and adjusts update manifests by walking local data folders and registering each file as a
 * component inside a group of a Manifest. A ManifestWriter wraps one target manifest; AddDirectory
 * and AddLocalFile both name files through GetComponentName and then use GetOrCreateComponentGroup
 * and GetOrCreateComponent, so files that map to the same name collect in one component.
 * BuildUpdateManifest adds product files and a fixed set of subfolders under a root and then saves
 * either to a path or to a stream. FilterManifest first drops groups the subscription does not
 * cover and then rescans the base data folder into the same manifest. The load and create helpers
 * build a fresh manifest from given files and mark every file, component and group for update,
 * while NormalizeComponentName separately turns a file name into a display label prefixed by its
 * group's display name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Updating
{
    /// <summary>
    /// Wraps one manifest being filled; all files added through AddDirectory or AddLocalFile go
    /// into TargetManifest.
    /// </summary>
    internal class ManifestWriter
    {
        public string ServerName;
        /// <summary>
        /// Destination read only by SaveManifest; SaveManifestToStream ignores it.
        /// </summary>
        public string OutputPath;
        public Manifest TargetManifest;
        /// <summary>
        /// Counts files that ScanDirectory hands to ConfigureLocalFile; excluded files are not
        /// counted. FilterManifest logs this total after its scans.
        /// </summary>
        public int ProcessedFileCount;

        public ManifestWriter(Manifest m)
        {
            TargetManifest = m;
        }

        /// <summary>
        /// Returns the same manifest it was given, now filled. memstream is non-null only when
        /// retmemstream is true, and in that case nothing is written to savePath even though
        /// OutputPath is set.
        /// </summary>
        public static Manifest BuildUpdateManifest(Manifest m, string savePath, string rootDirectory, string localStorageDirectory, bool retmemstream, out MemoryStream memstream)
        {
            ManifestWriter b;
            string[] st;
            string filename;
            string fullFilename;
            // Passed as the exclusion list to every folder scan below. ScanDirectory compares it
            // against lowercased file names, so an entry only matches if its looked-up text is
            // lowercase.
            List<String> skipPNumberUpdates = new List<String>()
            {
                StringTable.Lookup(84196),
                StringTable.Lookup(84205),
                StringTable.Lookup(84764),
                StringTable.Lookup(84179),
                StringTable.Lookup(84809),
                StringTable.Lookup(84167),
                StringTable.Lookup(84752),
                StringTable.Lookup(84845),
                StringTable.Lookup(84215),
                StringTable.Lookup(84857),
                StringTable.Lookup(84772),
                StringTable.Lookup(84788)
            };

            b = new ManifestWriter(m);
            b.OutputPath = savePath;
            // Each product name that exists as a file in localStorageDirectory is added as a local
            // file of the Weather group.
            st = AppSettings.ProductNames;

            for (int i = 0; i < st.Length; i++)
            {
                filename = st[i];
                fullFilename = Path.Combine(localStorageDirectory, filename);
                if (File.Exists(fullFilename))
                {
                    if (File.Exists(fullFilename))
                    {
                        b.AddLocalFile(StringTable.Lookup(89416), lorriRo.Updating.GroupCode.Weather, fullFilename);
                    }
                }
            }

            // ScanDirectory catches its own errors, so this catch covers failures outside it, such
            // as an invalid rootDirectory; the rest of the scans are then skipped but the manifest
            // is still saved below.
            try
            {
                DirectoryInfo di;
                di = new DirectoryInfo(rootDirectory);
                // Only two folders are checked with Directory.Exists first; for the rest,
                // ScanDirectory returns before creating any group when the folder is missing, so
                // no empty group appears either way.
                b.AddDirectory(di.FullName + StringTable.Lookup(81973), StringTable.Lookup(81973), GroupCode.Software, true, skipPNumberUpdates);
                if (System.IO.Directory.Exists(di.FullName + StringTable.Lookup(81978)))
                        b.AddDirectory(di.FullName + StringTable.Lookup(81978), StringTable.Lookup(81978), GroupCode.Software, true, skipPNumberUpdates);
                b.AddDirectory(di.FullName + StringTable.Lookup(89416), StringTable.Lookup(89416), GroupCode.AviationDB, true, skipPNumberUpdates);
                if (System.IO.Directory.Exists(di.FullName + StringTable.Lookup(89506)))
                        b.AddDirectory(di.FullName + StringTable.Lookup(89506), StringTable.Lookup(89506), GroupCode.GeographicDB, true, skipPNumberUpdates);

                b.AddDirectory(di.FullName + StringTable.Lookup(89455), StringTable.Lookup(89455), GroupCode.VfrSec, true, skipPNumberUpdates);
                // Each listed group matches exactly one case, so each chart folder is scanned
                // once, in the array's order.
                foreach (GroupCode group in new[] {
                        GroupCode.VfrTac, GroupCode.VfrWac, GroupCode.AirportDiagram, GroupCode.AirportImages, GroupCode.Plates, GroupCode.EnrLow, GroupCode.EnrHigh
                    })
                    switch (group)
                    {
                        case GroupCode.VfrTac:
                            b.AddDirectory(di.FullName + StringTable.Lookup(89421), StringTable.Lookup(89421), GroupCode.VfrTac, true, skipPNumberUpdates);
                            break;
                        case GroupCode.EnrHigh:
                            b.AddDirectory(di.FullName + StringTable.Lookup(89408), StringTable.Lookup(89408), GroupCode.EnrHigh, true, skipPNumberUpdates);
                            break;
                        case GroupCode.Plates:
                            b.AddDirectory(di.FullName + StringTable.Lookup(89435), StringTable.Lookup(89435), GroupCode.Plates, true, skipPNumberUpdates);
                            break;
                        case GroupCode.VfrWac:
                            b.AddDirectory(di.FullName + StringTable.Lookup(89428), StringTable.Lookup(89428), GroupCode.VfrWac, true, skipPNumberUpdates);
                            break;
                        case GroupCode.AirportDiagram:
                            b.AddDirectory(di.FullName + StringTable.Lookup(89372), StringTable.Lookup(89372), GroupCode.AirportDiagram, true, skipPNumberUpdates);
                            break;
                        case GroupCode.EnrLow:
                            b.AddDirectory(di.FullName + StringTable.Lookup(89493), StringTable.Lookup(89493), GroupCode.EnrLow, true, skipPNumberUpdates);
                            break;
                        case GroupCode.AirportImages:
                            b.AddDirectory(di.FullName + StringTable.Lookup(89462), StringTable.Lookup(89462), GroupCode.AirportImages, true, skipPNumberUpdates);
                            break;
                    }
            }
            catch (Exception ex)
            {
                Log.Warn(StringTable.Lookup(84826) + ex);
            }

            // memstream is an out parameter and must be assigned on the file-save path too.
            memstream = null;
            if (retmemstream)
            {
                memstream = b.SaveManifestToStream();
                return m;
            }

            b.SaveManifest();
            return m;
        }

        /// <summary>
        /// Returns false only when the lowercased first argument starts with the looked-up prefix
        /// and the group is AirportImages; any other input returns true. FilterManifest removes the
        /// group when this returns false.
        /// </summary>
        private static bool skipImagesBeforeConfigure(string rootdirA, GroupCode group)
        {
            bool unk = rootdirA.ToLower().StartsWith(StringTable.Lookup(84871));
            if (unk)
                if (group == lorriRo.Updating.GroupCode.AirportImages)
                       return false; // Dont process
            return true; // Continue
        }
        
        /// <summary>
        /// Walks the groups from last to first so RemoveAt does not shift the indices of groups
        /// still to be visited, then rescans the base data folder into the same manifest and
        /// returns it.
        /// </summary>
        internal static Manifest FilterManifest(Manifest m, SubscriptionManager subscription)
        {
            DirectoryInfo _baseDataDirectory;
            List<string> fileExclusionsA;
            ManifestWriter b;
            string baseDataDir;

            // Remove any component groups the subscription does not cover.
            for (int x = m.ComponentGroups.Count - 1; x >= 0; x--)
            {
                ComponentGroup componentGroup = m.ComponentGroups[x];

                // A group is dropped when it needs enrolment and the subscription has no data
                // access, or when the helper above rejects it for the subscription's device id.
                if ((!subscription.HasDataAccess && componentGroup.RequiresEnrolment) || !skipImagesBeforeConfigure(subscription.DeviceId, componentGroup.Code))
                {
                    m.ComponentGroups.RemoveAt(x);
                }
            }

            b = new ManifestWriter(m);
            try
            {
                baseDataDir = Constants.BaseDataDir;
                _baseDataDirectory = new DirectoryInfo(baseDataDir);
                fileExclusionsA = new List<string>();

                // The aviation folder gets the product names as exclusions, so matching files are
                // removed from their components instead of configured; every other folder uses the
                // empty fileExclusionsA, so all its files are configured.
                b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89416), StringTable.Lookup(89416), GroupCode.AviationDB, true, new List<string>(AppSettings.ProductNames));
                if (Directory.Exists(_baseDataDirectory.FullName + StringTable.Lookup(89506)))
                    b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89506), StringTable.Lookup(89506), GroupCode.GeographicDB, true, fileExclusionsA);

                b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89455), StringTable.Lookup(89455), GroupCode.VfrSec, true, fileExclusionsA);

                // The switch below maps each of these seven groups to its own folder; a group
                // added here without a matching case is skipped silently.
                List<GroupCode> allowedCharts = new List<GroupCode>();
                allowedCharts.Add(GroupCode.VfrTac);
                allowedCharts.Add(GroupCode.VfrWac);
                allowedCharts.Add(GroupCode.AirportDiagram);
                allowedCharts.Add(GroupCode.AirportImages);
                allowedCharts.Add(GroupCode.Plates);
                allowedCharts.Add(GroupCode.EnrLow);
                allowedCharts.Add(GroupCode.EnrHigh);

                foreach (GroupCode _group in allowedCharts)
                {
                    switch (_group)
                    {
                        case GroupCode.EnrHigh:
                            b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89408), StringTable.Lookup(89408), GroupCode.EnrHigh, true, fileExclusionsA);
                            break;
                        case GroupCode.EnrLow:
                            b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89493), StringTable.Lookup(89493), GroupCode.EnrLow, true, fileExclusionsA);
                            break;
                        case GroupCode.AirportDiagram:
                            b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89372), StringTable.Lookup(89372), GroupCode.AirportDiagram, true, fileExclusionsA);
                            break;
                        case GroupCode.Plates:
                            b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89435), StringTable.Lookup(89435), GroupCode.Plates, true, fileExclusionsA);
                            break;
                        case GroupCode.VfrTac:
                            b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89421), StringTable.Lookup(89421), GroupCode.VfrTac, true, fileExclusionsA);
                            break;
                        case GroupCode.VfrWac:
                            b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89428), StringTable.Lookup(89428), GroupCode.VfrWac, true, fileExclusionsA);
                            break;
                        case GroupCode.AirportImages:
                            b.AddDirectory(_baseDataDirectory.FullName + StringTable.Lookup(89462), StringTable.Lookup(89462), GroupCode.AirportImages, true, fileExclusionsA);
                            break;
                    }
                }
                // Reports how many files were configured across all scans of this writer.
                Log.Info(StringTable.Lookup(84874), b.ProcessedFileCount, baseDataDir);
            }
            catch (Exception ex)
            {
                Log.Warn(StringTable.Lookup(84826) + ex);
            }
            return b.TargetManifest;
        }

        /// <summary>
        /// Registers a fixed file name in a fixed folder under the base data folder;
        /// LoadAlternateManifest differs only in the file name.
        /// </summary>
        public static Manifest LoadDefaultManifest()
        {
            return LoadManifestFromPath(Path.Combine(Constants.BaseDataDir + StringTable.Lookup(82878), StringTable.Lookup(83943)));
        }

        public static Manifest LoadAlternateManifest()
        {
            return LoadManifestFromPath(Path.Combine(Constants.BaseDataDir + StringTable.Lookup(82878), StringTable.Lookup(83867)));
        }

        /// <summary>
        /// For a group outside AppSettings.ChartGroups all paths share one component named
        /// fileName; for a chart group each path gets its own component named from its file stem.
        /// </summary>
        public static Manifest CreateManifestFromFiles(string fileName, GroupCode group, List<string> localPaths)
        {
            Manifest m = new Manifest();
            m.AreUpdatesAvailable = true;
            ManifestWriter b = new ManifestWriter(m);
            foreach (string localPath in localPaths)
            {
                b.AddLocalFile(fileName, group, localPath);
            }
            MarkAllForUpdate(m);
            return b.TargetManifest;
        }

        /// <summary>
        /// The file at path is registered as a single local file of the WeatherV8 group rather than
        /// read, and the result is marked as having updates.
        /// </summary>
        public static Manifest LoadManifestFromPath(string path)
        {
            Manifest m = new Manifest();
            m.AreUpdatesAvailable = true;
            ManifestWriter b = new ManifestWriter(m);
            b.AddLocalFile(StringTable.Lookup(82878), GroupCode.WeatherV8, path);
            MarkAllForUpdate(m);
            return b.TargetManifest;
        }

        /// <summary>
        /// Makes every file look present on the server with a current timestamp, then selects every
        /// component and group. A file found locally keeps its local size and version; a missing
        /// one gets 100000 bytes and a looked-up version text.
        /// </summary>
        private static void MarkAllForUpdate(Manifest m)
        {
            foreach (ComponentGroup cg in m.ComponentGroups)
            {
                foreach (Component c in cg.Components)
                {
                    foreach (ComponentFile file in c.Files)
                    {
                        file.ExistsOnServer = true;
                        if (file.ExistsLocal)
                        {
                            file.FileDateTime = Time.Now;
                            file.Filesize = file.LocalFileSize;
                            file.Version = file.LocalVersion;
                        }
                        else
                        {
                            file.FileDateTime = Time.Now;
                            file.Filesize = 100000L;
                            file.Version = StringTable.Lookup(102929);
                        }
                    }
                    c.IsSelected = true;
                    c.Status = ComponentStatus.UpdateAvailable;
                }
                cg.IsSelected = true;
            }
        }

        /// <summary>
        /// Passes the folder as both root and current folder, so relative paths are measured from
        /// this folder for every file beneath it.
        /// </summary>
        public void AddDirectory(string rootdirA, string dirName, GroupCode group, bool includeSubs, List<string> fileExclusions)
        {
            ScanDirectory(rootdirA, rootdirA, dirName, group, includeSubs, fileExclusions);
        }
        /// <summary>
        /// Recursive: rootdirA stays fixed across all levels while dirNameIn moves into each
        /// subfolder, and dirName and group are passed unchanged, so every nested file lands in the
        /// same group.
        /// </summary>
        void ScanDirectory(string rootdirA, string dirNameIn, string dirName, GroupCode group, bool includeSubs, List<string> fileExclusions)
        {
            try
            {
                // Both paths get the looked-up ending appended unless they already end with either
                // looked-up ending, so that rootdirA.Length covers the whole root prefix and the
                // Substring below yields only the part after it.
                if (!rootdirA.EndsWith(StringTable.Lookup(32294)) && !rootdirA.EndsWith(StringTable.Lookup(61571)))
                {
                    rootdirA = rootdirA + StringTable.Lookup(61571);
                }
                if (!dirNameIn.EndsWith(StringTable.Lookup(32294)) && !dirNameIn.EndsWith(StringTable.Lookup(61571)))
                {
                    dirNameIn = dirNameIn + StringTable.Lookup(61571);
                }

                DirectoryInfo di = new DirectoryInfo(dirNameIn);
                // Returns before GetOrCreateComponentGroup, so a missing folder adds nothing to
                // the manifest.
                if (!di.Exists)
                {
                    return;
                }

                ComponentGroup cg = TargetManifest.GetOrCreateComponentGroup(group);
                foreach (FileInfo fi in di.GetFiles())
                {
                    // The component is looked up or created before the exclusion check, so an
                    // excluded file still leaves its component in the group.
                    string componentId = GetComponentName(group, fi.FullName, dirName);
                    Component c = cg.GetOrCreateComponent(componentId, dirName);
                    // The exclusion test uses the lowercased name, but the removal below compares
                    // FileName with fi.Name exactly and removes only the last matching entry.
                    if (!fileExclusions.Contains(fi.Name.ToLower()))
                    {
                        ProcessedFileCount++;
                        string relativePath = fi.FullName.Substring(rootdirA.Length);
                        c.ConfigureLocalFile(fi.FullName, relativePath, fi);
                    }
                    else
                    {
                        // Remove this file from the manifest in memory
                        for (int i = c.Files.Count - 1; i >= 0; i--)
                        {
                            if (c.Files[i].FileName == fi.Name)
                            {
                                c.Files.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }

                // Subfolders are scanned with includeSubs true, so a true value here descends
                // through the whole tree.
                if (!includeSubs)
                {
                    return;
                }

                DirectoryInfo[] subdirs = di.GetDirectories();
                for (int i = 0; i < subdirs.Length; i++)
                {
                    DirectoryInfo dir = subdirs[i];
                    ScanDirectory(rootdirA, dir.FullName, dirName,group, true, fileExclusions);
                }
            }
            catch (Exception ex)
            {
                // Logs and abandons the rest of this folder level; an error inside a subfolder's
                // own call is caught there, so later sibling folders are still scanned.
                Log.Warn(StringTable.Lookup(84826) + ex);
            }
        }

        /// <summary>
        /// Passes null for the relative path and FileInfo, so this file is configured from its
        /// local path alone.
        /// </summary>
        public void AddLocalFile(string fileName, GroupCode group, string localPath)
        {
            ComponentGroup cg;
            cg = TargetManifest.GetOrCreateComponentGroup(group);
            string componentId = GetComponentName(group, localPath, fileName);

            Component c = cg.GetOrCreateComponent(componentId, fileName);
            // dont need fileInfo here, we arent interested in size.
            c.ConfigureLocalFile(localPath, null,null);
        }

        /// <summary>
        /// Non-chart groups use dirName as the component name. Chart groups use the lowercased file
        /// stem, so "ABC.TIF" gives "abc"; for VfrSec and VfrWac two looked-up substrings are then
        /// removed case-sensitively from that lowercase text.
        /// </summary>
        public string GetComponentName(GroupCode group, string fullName, string dirName)
        {
            bool isChartGroup = AppSettings.ChartGroups.Contains(group);
            if (!isChartGroup)
            {
                return dirName;
            }

            string componentId = Path.GetFileNameWithoutExtension(fullName).ToLower();

            if (group == GroupCode.VfrSec || group == GroupCode.VfrWac)
            {
                componentId = componentId.Replace(StringTable.Lookup(84507), "").Replace(StringTable.Lookup(84578), "");
            }
            return componentId;
        }
        /// <summary>
        /// Writes TargetManifest to OutputPath, then runs the OnSaved hook.
        /// </summary>
        public void SaveManifest()
        {
            TargetManifest.Save(OutputPath);
            OnSaved();
        }

        /// <summary>
        /// Returns the stream produced by Manifest.Save() and runs OnSaved just as the file save
        /// does.
        /// </summary>
        public MemoryStream SaveManifestToStream()
        {
            MemoryStream stream;
            stream = TargetManifest.Save();
            OnSaved();
            return stream;
        }

        /// <summary>
        /// Empty here; a subclass can override it to act after either save method.
        /// </summary>
        protected virtual void OnSaved()
        {
        }

        /// <summary>
        /// Works on the uppercased file name, strips one recognised prefix or suffix form, and
        /// returns the group's display name joined to the result by looked-up text.
        /// </summary>
        public static string NormalizeComponentName(ComponentGroup cg, string filename)
        {
            String name = filename.ToUpper();
            string displayName;

            if (name.StartsWith(StringTable.Lookup(84585)))
            {
                // isPrimary picks which of two prefixes is measured, and begin is that prefix's
                // length.
                bool isPrimary = name.StartsWith(StringTable.Lookup(84590));
                int begin = isPrimary ? StringTable.Lookup(84590).Length : StringTable.Lookup(84598).Length;
                // The code runs to the first '_' or '.' after begin. With begin 4 and '.' at index
                // 8, length is 4; with no separator IndexOfAny returns -1, length is -5, and the
                // rest of the name is used instead.
                int length = name.IndexOfAny(ExtSep, begin) - begin;
                if (length <= 0)
                {
                    length = name.Length - begin;
                }
                string pointA = name.Substring(begin, length);
                name = (isPrimary ? StringTable.Lookup(84607) : StringTable.Lookup(84604)) + pointA;
            }
            else if (name.StartsWith(StringTable.Lookup(43891)))
            {
                name = name.Substring(StringTable.Lookup(43891).Length);
            }
            else if (name.StartsWith(StringTable.Lookup(82437)))
            {
                name = name.Substring(StringTable.Lookup(82437).Length);
            }
            else if (name.Length == 2)
            {
                // A two-character name is replaced only when the entry found has exactly that key.
                PairTable.KeyValueEntry entry = PairTable.FindEntry(name);
                if (entry.Key == name)
                {
                    name = entry.Display;
                }
            }
            else
            {
                // Only the first suffix in AppSettings.Features order that matches is removed.
                string[] suffixes = AppSettings.Features;
                for (int n = 0; n < suffixes.Length; n++)
                {
                    string suffix = suffixes[n];
                    if (name.EndsWith(suffix))
                    {
                        name = name.Substring(0, name.Length - suffix.Length);
                        break;
                    }
                }
                name = name.Replace(StringTable.Lookup(54255), StringTable.Lookup(47022));
            }

            displayName = cg.DisplayName;
            // Drops the group's display name from the end together with the one character before
            // it, for example 7 characters when the display name has six.
            if (name.EndsWith(StringTable.Lookup(47022) + displayName))
            {
                name = name.Substring(0, name.Length - (displayName.Length + 1));
            }

            return cg.DisplayName + StringTable.Lookup(44962) + name;
        }

        /// <summary>
        /// Characters that end the code read after a prefix in NormalizeComponentName.
        /// </summary>
        static readonly char[] ExtSep = new char[] { '_', '.' };
    }
}
