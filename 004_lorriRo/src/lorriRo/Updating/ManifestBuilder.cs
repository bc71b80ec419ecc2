/*
 * Builds update manifests by walking data folders and recording each file under a component inside
 * a named component group. The entry points pick a folder layout by manifest version: version 3
 * and above scans the newer chart folders (vfrsec, enrlow and so on), and lower versions scan
 * sectionals, tac, wac and lowenroute. The server path scans an updates root, can substitute
 * _HighRes copies, and saves to a file or a MemoryStream. The install path scans Constants.SDCard
 * and only returns the manifest. Every build then runs SetManifestComponentDates, and
 * GetComponentDisplayName separately turns component names into user-facing labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using System.IO.Compression;

namespace lorriRo.Updating
{
    public class ManifestBuilder
    {
        public string ZipFilePath;
        /// <summary>
        /// Target of Save. Only the server builds set it, and only they call Save.
        /// </summary>
        public string ManifestFilePath;
        public Manifest Manifest;

        /// <summary>
        /// Characters that end the chart number in ENR_ names, for example the '_' in ENR_L05_X or
        /// the '.' in ENR_L05.PDF.
        /// </summary>
        private static readonly char[] EnrouteNumberDelimiters = new[] { '_', '.' };

        /// <summary>
        /// Starts an empty Manifest stamped with the given version; folders and files are added
        /// afterwards through AddFilesFromDirectory or AddFile.
        /// </summary>
        public ManifestBuilder(int manVer)
        {
            this.Manifest = new Manifest();
            this.Manifest.ManifestVersion = manVer;
        }

        public static Manifest BuildManifestForServer(string filePathToSaveManifest, string updatesRootDirectoryPath, bool saveToStream, out MemoryStream resultStream, bool useHiResFilesIfAvailable, int manifestVersion, bool excludeRadar, bool excludeNav)
        {
            // Versions 3 and above use the V9 folder layout, and only that path honours
            // excludeNav.
            if (manifestVersion >= 3)
            {
                return BuildManifestForServerV9(filePathToSaveManifest, updatesRootDirectoryPath, saveToStream, out resultStream, useHiResFilesIfAvailable, manifestVersion, excludeRadar, excludeNav);
            }
            else
            {
                // The legacy layout takes no excludeNav, so navi is always scanned there.
                return BuildManifestForServer_legacy(filePathToSaveManifest, updatesRootDirectoryPath, saveToStream, out resultStream, useHiResFilesIfAvailable, manifestVersion, excludeRadar);
            }
        }

        private static Manifest BuildManifestForServer_legacy(string filePathToSaveManifest, string updatesRootDirectoryPath, bool saveToStream, out MemoryStream resultStream, bool useHiResFilesIfAvailable, int manifestVersion, bool excludeRadar)
        {
            // Entries are compared with the lowercased file name, so they must be lowercase. The
            // list applies to every folder scanned below.
            List<string> excludedFiles = new List<string>();
            excludedFiles.Add("help.exe");
            excludedFiles.Add("help2.exe");
            excludedFiles.Add("apnavupdator.exe");
            excludedFiles.Add("apnavupdator.pdb");
            excludedFiles.Add("apnavupdator.xml");
            excludedFiles.Add("updater.exe");
            excludedFiles.Add("updater.pdb");
            excludedFiles.Add("updater.xml");
            excludedFiles.Add("icsharpcode.sharpziplib.dll");

            var manifestBuilder = new ManifestBuilder(manifestVersion);
            manifestBuilder.ManifestFilePath = filePathToSaveManifest;
            try
            {
                DirectoryInfo updatesRootDirInfo = new DirectoryInfo(updatesRootDirectoryPath);

                // wxdata is scanned only from manifest version 2 onward. excludeRadar still
                // creates the group but scans wxdata non-recursively, so only its top-level files
                // are listed.
                if (manifestVersion >= 2)
                {
                    //Radar (new in v2)
                    if (excludeRadar)
                        manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "wxdata", "wxdata", "wxdata", false, excludedFiles, false);
                    else
                        manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                }
                //Navigation
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "navi", "navi", "software", true, excludedFiles, false);
                // An optional folder is skipped here when it is missing. AddFilesFromDirectory
                // also adds nothing for a folder that does not exist, so the unguarded calls
                // tolerate missing folders too.
                if (Directory.Exists(updatesRootDirInfo.FullName + "images"))
                    manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "images", "images", "software", true, excludedFiles, false);
                // Bundled Weather
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "data", "data", "data", true, excludedFiles, false);
                if (Directory.Exists(updatesRootDirInfo.FullName + "staticdata"))
                    manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                //Sectionals
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "sectionals", "sectionals", "sectionals", true, excludedFiles, useHiResFilesIfAvailable);
                //TACs
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "tac", "tac", "tac", true, excludedFiles, useHiResFilesIfAvailable);
                //WACs
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "wac", "wac", "wac", true, excludedFiles, useHiResFilesIfAvailable);
                //Airport Diagrams
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                //Approach Plates
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);

                //Enroute charts
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "charts", "charts", "charts", true, excludedFiles, false);

                // Add enroute node specific nav data
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "lowenroute", "lowenroute", "lowenroute", true,
                    excludedFiles, useHiResFilesIfAvailable);
            }
            catch (Exception ex) { Log.Warn("Exception building manaifest from directory " + ex); }

            // Runs after all folders are added, even if the try block stopped early, so a partial
            // manifest is still dated and saved.
            SetManifestComponentDates(manifestBuilder.Manifest);

            // The out parameter must be assigned on every path; it stays null when the manifest is
            // written to ManifestFilePath instead.
            resultStream = null;

            if (saveToStream)
                resultStream = manifestBuilder.SaveToMemoryStream();
            else
                manifestBuilder.Save();

            return manifestBuilder.Manifest;
        }

        private static Manifest BuildManifestForServerV9(string filePathToSaveManifest, string updatesRootDirectoryPath, bool saveToStream, out MemoryStream resultStream, bool useHiResFilesIfAvailable, int manifestVersion, bool excludeRadar, bool excludeNav)
        {
            List<string> excludedFiles = new List<string>();
            excludedFiles.Add("help.exe");
            excludedFiles.Add("help2.exe");
            excludedFiles.Add("apnavupdator.exe");
            excludedFiles.Add("apnavupdator.pdb");
            excludedFiles.Add("apnavupdator.xml");
            excludedFiles.Add("updater.exe");
            excludedFiles.Add("updater.pdb");
            excludedFiles.Add("updater.xml");
            excludedFiles.Add("icsharpcode.sharpziplib.dll");

            // The version is fixed at 3 whatever value of 3 or more was passed; for example, a
            // request for 5 still produces a version 3 manifest.
            var manifestBuilder = new ManifestBuilder(3);
            manifestBuilder.ManifestFilePath = filePathToSaveManifest;
            try
            {
                DirectoryInfo updatesRootDirInfo = new DirectoryInfo(updatesRootDirectoryPath);

                //Radar (new in v2)
                if (excludeRadar)
                    manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "wxdata", "wxdata", "wxdata", false, excludedFiles, false);
                else
                    manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                
                //Navigation
                if (!excludeNav)
                    manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "navi", "navi", "software", true, excludedFiles, false);

                // Bundled Weather
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "data", "data", "data", true, excludedFiles, false);
                // In this layout staticdata is scanned without an existence check; a missing
                // folder simply adds nothing.
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                //Section VFR Low 
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "vfrsec", "vfrsec", "vfrsec", true, excludedFiles, useHiResFilesIfAvailable);
                //Section VFR High
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "vfrtac", "vfrtac", "vfrtac", true, excludedFiles, useHiResFilesIfAvailable);
                //WAC Low
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "vfrwac", "vfrwac", "vfrwac", true, excludedFiles, useHiResFilesIfAvailable);
                //V9 IFR Enroute chart components
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "enrlow", "enrlow", "enrlow", true, excludedFiles, useHiResFilesIfAvailable);
                // Each enroute chart kind has its own folder and group. With
                // useHiResFilesIfAvailable set, each file may be swapped for its copy in the
                // sibling _HighRes folder.
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "enrlowinset", "enrlowinset", "enrlowinset", true, excludedFiles, useHiResFilesIfAvailable);
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "enrhigh", "enrhigh", "enrhigh", true, excludedFiles, useHiResFilesIfAvailable);
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "enrhighinset", "enrhighinset", "enrhighinset", true, excludedFiles, useHiResFilesIfAvailable);

                //Airport Diagrams
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                //Airport Static - Charting Airport Diagram and Vectors
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "charts", "charts", "charts", true, excludedFiles, false);
                //Approach Plates
                manifestBuilder.AddFilesFromDirectory(updatesRootDirInfo.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);
            }
            catch (Exception ex) { Log.Warn("Exception building manaifest from directory " + ex); }

            SetManifestComponentDates(manifestBuilder.Manifest);

            resultStream = null;

            if (saveToStream)
                resultStream = manifestBuilder.SaveToMemoryStream();
            else
                manifestBuilder.Save();

            return manifestBuilder.Manifest;
        }

        public static Manifest BuildManifestForInstall(int version)
        {
            // Same version split as the server build, but the install scan reads the SD card,
            // never substitutes high-res files and never saves.
            if (version >= 3)
            {
                return BuildManifestForInstall_v9(version);
            }
            else
            {
                return BuildManifestForInstall_legacy(version);
            }
        }

        private static Manifest BuildManifestForInstall_v9(int version)
        {
            ManifestBuilder manifestBuilder = new ManifestBuilder(3);
            try
            {
                // Constants.SDCard is joined to folder names with no separator inserted, so it
                // must end in one.
                DirectoryInfo sdcardRootDir = new DirectoryInfo(Constants.SDCard);

                // Empty, so nothing is excluded except in the data folder, where the names in
                // UpdaterConstants.WeatherUpdateFiles are skipped.
                List<string> excludedFiles = new List<string>();
                //Radar
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                
                //Navigation
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "navi", "navi", "software", true, excludedFiles, false);
                
                // Bundled Weather
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "data", "data", "data", true, new List<string>(UpdaterConstants.WeatherUpdateFiles), false);
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                //Section VFR Low 
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "vfrsec", "vfrsec", "vfrsec", true, excludedFiles, false);
                //Section VFR High
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "vfrtac", "vfrtac", "vfrtac", true, excludedFiles, false);
                //WAC Low
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "vfrwac", "vfrwac", "vfrwac", true, excludedFiles, false);
                //V9 IFR Enroute chart components
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "enrlow", "enrlow", "enrlow", true, excludedFiles, false);
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "enrlowinset", "enrlowinset", "enrlowinset", true, excludedFiles, false);
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "enrhigh", "enrhigh", "enrhigh", true, excludedFiles, false);
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "enrhighinset", "enrhighinset", "enrhighinset", true, excludedFiles, false);
                //Airport Diagrams
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                //Airport Static - Charting Airport Diagram and Vectors
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "charts", "charts", "charts", true, excludedFiles, false);
                //Approach Plates
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);

            }
            catch (Exception ex) { Log.Warn("Exception building manaifest from directory " + ex); }

            SetManifestComponentDates(manifestBuilder.Manifest);

            return manifestBuilder.Manifest;
        }

        private static Manifest BuildManifestForInstall_legacy(int manVer)
        {
            ManifestBuilder manifestBuilder = new ManifestBuilder(manVer);
            try
            {
                DirectoryInfo sdcardRootDir = new DirectoryInfo(Constants.SDCard);

                List<string> excludedFiles = new List<string>();
                
                // Radar files (new in Ver 2.1.0)
                if (manVer >= 2)
                {
                    // From version 2 on, weather comes from the wxdata folder as its own group.
                    manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                }
                else
                {
                    // Before version 2, weather files are added one by one to group "weather" with
                    // component dir "data", and only if they exist. The data scan below excludes
                    // the same names, so no file is listed twice.
                    foreach (string weatherFileName in UpdaterConstants.WeatherUpdateFiles)
                    {
                        // Path.Combine supplies the separator after "data", but Constants.SDCard
                        // itself must still end with one.
                        string fullfilename = System.IO.Path.Combine(Constants.SDCard + "data", weatherFileName);
                        if (System.IO.File.Exists(fullfilename) && System.IO.File.Exists(fullfilename))
                            manifestBuilder.AddFile("data", "weather", fullfilename);
                    }
                }
                
                //Navigation
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "navi", "navi", "software", true, excludedFiles, false);
                
                // Bundled Weather
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "data", "data", "data", true, new List<string>(UpdaterConstants.WeatherUpdateFiles), false);
                if (Directory.Exists(sdcardRootDir.FullName + "staticdata"))
                    manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                
                //Sectionals
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "sectionals", "sectionals", "sectionals", true, excludedFiles, false);
                //TACs
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "tac", "tac", "tac", true, excludedFiles, false);
                //WACs
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "wac", "wac", "wac", true, excludedFiles, false);
                
                //Airport Diagrams
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                //Approach Plates
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);
                
                //Enroute charts
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "charts", "charts", "charts", true, excludedFiles, false);

                // new enroute node specific nav data
                manifestBuilder.AddFilesFromDirectory(sdcardRootDir.FullName + "lowenroute", "lowenroute", "lowenroute",
                    true, excludedFiles, false);
            }
            catch (Exception ex) { Log.Warn("Exception building manaifest from directory " + ex); }

            SetManifestComponentDates(manifestBuilder.Manifest);

            return manifestBuilder.Manifest;
        }

        private static void SetManifestComponentDates(Manifest manifest)
        {
            // For every group, re-calculate the PublishedDate as
            // the latest time of any file in that group
            foreach (var group in manifest.ComponentGroups)
            {
                foreach (var component in group.Components)
                {
                    // The marker file name decides which file times count toward DatePublished; an
                    // empty name means every file in the component counts.
                    string pickFilesNamed = "";

                    // The group name is tested before the component dir, so every component in the
                    // weather or wxdata group is dated by weatherversion.txt.
                    if (group.GroupName == "weather")
                        pickFilesNamed = "weatherversion.txt";
                    else if (group.GroupName == "wxdata")
                        pickFilesNamed = "weatherversion.txt";
                    else if (component.ComponentDir == "navi")
                        pickFilesNamed = "softwareversion.txt";
                    else if (component.ComponentDir == "images")
                        pickFilesNamed = "lblspeed.png";
                    else if (component.ComponentDir == "data")
                        pickFilesNamed = "dataversion.txt";
                    else if (component.ComponentDir == "staticdata")
                        pickFilesNamed = "staticdataversion.txt";
                    else
                    {
                        // For charts, just look at all the files and find the most recent

                    }

                    foreach (var file in component.Files)
                    {
                        // Names are compared case-insensitively. DatePublished only moves forward,
                        // so it ends at the latest matching time, or keeps its starting value if
                        // nothing matches or every match is older. For example, a navi component
                        // takes the time of softwareversion.txt even when other navi files are
                        // newer.
                        if (string.IsNullOrEmpty(pickFilesNamed) || string.Compare(file.FileName, pickFilesNamed, true) == 0)
                        {
                            if (file.FileDateTime > component.DatePublished)
                                component.DatePublished = file.FileDateTime;
                        }
                    }
                }
            }

        }

        public void AddFilesFromDirectory(string sourceDirectory,
            string componentDir, string groupName, bool recursive, List<string> excludedFiles, bool useHiResFilesIfAvailable)
        {
            // The scan root is passed as both the start and the current directory, so relative
            // sub-paths are measured from it.
            AddFilesFromDirectoryInternal(sourceDirectory, sourceDirectory, componentDir, groupName, recursive, excludedFiles, useHiResFilesIfAvailable);
        }

        private void AddFilesFromDirectoryInternal(string startDirectory, string currentDirectory,
            string componentDir, string groupName, bool recursive, List<string> excludedFiles, bool useHiResFilesIfAvailable)
        {
            // An exception stops only the current directory level. It is logged, and a calling
            // level carries on with its next subfolder.
            try
            {
                // Both paths are made to end in a backslash so that cutting startDirectory.Length
                // characters from a full file name leaves a relative path with no leading
                // separator.
                if (!startDirectory.EndsWith("\\"))
                    startDirectory = startDirectory + "\\";

                if (!currentDirectory.EndsWith("\\"))
                    currentDirectory = currentDirectory + "\\";

                DirectoryInfo currentDirInfo = new DirectoryInfo(currentDirectory);
                // A missing directory adds nothing, not even an empty group.
                if (currentDirInfo.Exists)
                {
                    ComponentGroup group = this.Manifest.GetOrCreateComponentGroup(groupName);

                    FileInfo[] files = currentDirInfo.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        if (!excludedFiles.Contains(file.Name.ToLower()))
                        {
                            // In filename-based groups each file gets its own component; in other
                            // groups every file shares one component named after componentDir.
                            string componentName = GetComponentNameFromFileName(groupName, file.FullName, componentDir);

                            // Get existing component in manifest or create if it doesn't exist.
                            Component componentInfo = group.GetOrCreateComponent(componentName, componentDir);

                            // For example, start "\SD\vfrsec\" and file "\SD\vfrsec\sub\a.png"
                            // give "sub\a.png". The sub-path comes from the original file, so a
                            // high-res substitute keeps the low-res relative path.
                            string fileSubPath = file.FullName.Substring(startDirectory.Length);
                            FileInfo fileToAdd = file;

                            if (useHiResFilesIfAvailable)
                                fileToAdd = TryFindHighResFile(file);

                            // Passes the possibly substituted full path together with the relative
                            // sub-path and the owning component.
                            componentInfo.Files.Add(new ComponentFile(fileToAdd.FullName, fileSubPath, componentInfo));
                        }
                    }

                    // recurse to subdirs
                    if (recursive)
                    {
                        DirectoryInfo[] subDirectories = currentDirInfo.GetDirectories();
                        foreach (DirectoryInfo subDir in subDirectories)
                        {
                            // startDirectory is passed unchanged so that sub-paths stay relative
                            // to the top scan folder.
                            AddFilesFromDirectoryInternal(startDirectory, subDir.FullName, componentDir, groupName, true, excludedFiles, useHiResFilesIfAvailable);
                        }
                    }
                }
            }
            catch(Exception ex) { Log.Warn("Exception building manaifest from directory " + ex); }
        }

        public FileInfo TryFindHighResFile(FileInfo lowResFile)
        {
            // Looks for a file with the same name in a sibling folder with "_HighRes" appended, so
            // "\SD\vfrsec\x.png" maps to "\SD\vfrsec_HighRes\x.png". The original FileInfo is
            // returned when no such file exists.
            string dir = lowResFile.DirectoryName;
            if (dir.EndsWith("\\"))
                dir = dir.Substring(0, dir.Length - 1);
            dir = dir + "_HighRes\\" + lowResFile.Name;

            if (File.Exists(dir))
                return new FileInfo(dir);
            else
                return lowResFile;
        }

        public void AddFile(string componentDir, string groupName, string fullFilename)
        {
            ComponentGroup group = this.Manifest.GetOrCreateComponentGroup(groupName);
            string componentName = GetComponentNameFromFileName(groupName, fullFilename, componentDir);

            // Get existing component in manifest or create if it doesn't exist.
            Component componentInfo = group.GetOrCreateComponent(componentName, componentDir);

            // The sub-path is only the file name, so the file is placed at the top of the
            // component dir wherever it was found.
            componentInfo.Files.Add(new ComponentFile(fullFilename, Path.GetFileName(fullFilename), componentInfo));
        }

        public string GetComponentNameFromFileName(string groupName, string filename, string componentDir)
        {
            if (UpdaterConstants.FilenameBasedGroups.Contains(groupName))
            {
                // The name is lowercased and loses its extension, so "Seattle_North.tif" becomes
                // "seattle_north"; for sectionals or wac the step below turns it into "seattle",
                // shared with "Seattle_South.tif".
                string componentName = System.IO.Path.GetFileNameWithoutExtension(filename).ToLower();
                if (groupName == "sectionals" || groupName == "wac")
                {
                    // serialize North/South Sectionals and WACs under the same component/chart name
                    componentName = componentName.Replace("_north", "").Replace("_south", "");
                }
                return componentName;
            }
            else
            {
                // dir-based component name. e.g. component navi has multiple files
                return componentDir;
            }
        }

        /// <summary>
        /// Overridable hook that does nothing in this class.
        /// </summary>
        protected virtual void OnAddedFile(string fileName, string sourceFilePath)
        {
        }

        public void Save()
        {
            this.Manifest.Save(this.ManifestFilePath);
            // OnCompleted runs only after the manifest has been written; an exception from
            // Manifest.Save skips it.
            OnCompleted();
        }

        public MemoryStream SaveToMemoryStream()
        {
            // The parameterless Manifest.Save returns the serialized manifest as a stream instead
            // of writing a file.
            var stream = this.Manifest.Save();
            OnCompleted();
            return stream;
        }

        protected virtual void OnCompleted()
        {
        }

        public static string GetComponentDisplayName(ComponentGroup group, string componentName)
        {
            // All matching is done on the uppercased name, and the result keeps that case; for
            // example "sec_seattle" ends as the group display name followed by " - SEATTLE".
            string displayName = componentName.ToUpper();

            if (displayName.StartsWith("ENRHIGH_") | displayName.StartsWith("ENRHIGHINSET_") | displayName.StartsWith("ENRLOW_") | displayName.StartsWith("ENRLOWINSET_") |
                displayName.StartsWith("SEC_") | displayName.StartsWith("WAC_") | displayName.StartsWith("TAC_"))
            {
                // QAISS-F22 get rid of enr-vfr or ifr and the region designation
                int underBarIndex = displayName.IndexOf("_");
                // Everything up to and including the first '_' is dropped, so "ENRLOW_AKL04"
                // becomes "AKL04", and a leading AK then gives "(AK) L04".
                displayName = displayName.Substring(underBarIndex + 1);

                if (displayName.StartsWith("AK"))
                    displayName = "(AK) " + displayName.Substring(2);
            }

            // QAISS-F38 ENR_L/AKL charts lose the "2" or "10" with the new V9 web charts while the ABTs and AKBTs retain it
            if (displayName.StartsWith("ENR_"))
            {
                // ENR_L05, ENR_L10 or ENR_AKL04                
                bool isAlaska = displayName.StartsWith("ENR_AKL"); // 7
                // Index where the chart number starts: 5 after "ENR_L", or 7 after "ENR_AKL".
                int fromIndex = (isAlaska ? "ENR_AKL" : "ENR_L").Length;

                // is the xxx to the left of "_" or "." after L/AKL
                int indexOfNum = displayName.IndexOfAny(EnrouteNumberDelimiters, fromIndex) - 1;
                int numberLen = indexOfNum - fromIndex + 1;
                if (numberLen <= 0)
                    numberLen = displayName.Length - fromIndex;

                var numString = displayName.Substring(fromIndex, numberLen);

                // For example, "ENR_L10" becomes "L-10" and "ENR_AKL04_X" becomes "Alaska L-04".
                displayName = (isAlaska ? "Alaska L-" : "L-") + numString;
            }
            else if (displayName.StartsWith("A_")) // APNav AFDs/AAPs = Approach Plates
            {
                displayName = displayName.Substring("A_".Length);
            }
            else if (displayName.StartsWith("I_")) // APNav IAAPs
            {
                displayName = displayName.Substring("I_".Length);
            }
            else // QAISS-F73
            {
                // Two-letter names are looked up as state codes and the first matching pair wins;
                // an unknown code is left unchanged.
                if (displayName.Length == 2)
                {
                    foreach (var pair in UpdaterConstants.StateCodeToNameMapping)
                    {
                        if (displayName == pair.Code)
                        {
                            displayName = pair.CombinedDisplayName;
                            break;
                        }
                    }
                }
                else
                {
                    // Only the first matching suffix is removed, and then underscores become
                    // spaces; this branch never runs for two-letter names.
                    foreach (var suffix in UpdaterConstants.SuffixesToRemoveFromComponentDisplayName)
                    {
                        if (displayName.EndsWith(suffix))
                        {
                            displayName = displayName.Substring(0, displayName.Length - suffix.Length);
                            break;
                        }
                    }

                    displayName = displayName.Replace("_", " ");
                }
            }

            // An empty result, for example from a name of exactly "a_", returns "" without the
            // group prefix.
            if (string.IsNullOrEmpty(displayName))
                return "";
            else
            {
                // The group's display name prefixes every non-empty result.
                displayName = group.DisplayName + " - " + displayName;
                return displayName;
            }
        }
    }
}
