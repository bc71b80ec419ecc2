using System.Collections.Generic;
using System.IO;
using lorriRo.Updating;
using lorriRo.Utils;
using System;
using System.Xml.Serialization;
using System.Linq;

namespace lorriRo.Updating
{
    /// <summary>
    /// Collects files from an update or install tree into a Manifest, grouping them into components
    /// per directory or per file name, then dates components and writes the result.
    /// </summary>
    public class ManifestBuilder
    {
        public string ZipFilePath;
        public string ManifestFilePath;
        public Manifest Manifest;
        /// <summary>
        /// Characters that end the chart number in an "ENR_" component name, e.g. "ENR_L12_.4"
        /// stops at the first '_' after the number.
        /// </summary>
        private static readonly char[] EnrouteNumberDelimiters = { '_', '.' };

        /// <summary>
        /// The manifest version chosen here decides the branches taken later, e.g. which weather
        /// version file SetManifestComponentDates looks for.
        /// </summary>
        public ManifestBuilder(int manVer)
        {
            Manifest = new Manifest();
            Manifest.ManifestVersion = manVer;
        }

        /// <summary>
        /// Build a manifest of all files in the filesystem to apply to the server data
        /// Currently, only server supports CRCs, so nothing else should use this method
        /// </summary>
        public static Manifest BuildManifestForServer(string filePathToSaveManifest, string updatesRootDirectoryPath, bool saveToStream, out MemoryStream resultStream, bool useHiResFilesIfAvailable, int manifestVersion, bool excludeRadar, bool excludeNav)
        {
            // Version 3 and above use the V9 folder layout (vfrsec, enrlow, and so on); lower
            // versions use the legacy layout (sectionals, tac, wac, lowenroute).
            if (manifestVersion >= 3)
            {
                return BuildManifestForServerV9(filePathToSaveManifest, updatesRootDirectoryPath, saveToStream, out resultStream, useHiResFilesIfAvailable, manifestVersion, excludeRadar, excludeNav);
            }
            else
            {
                return BuildManifestForServer_legacy(filePathToSaveManifest, updatesRootDirectoryPath, saveToStream, out resultStream, useHiResFilesIfAvailable, manifestVersion, excludeRadar);
            }
        }

        /// <summary>
        /// Legacy server layout. excludeNav is not taken here, so the navi folder is always
        /// included.
        /// </summary>
        private static Manifest BuildManifestForServer_legacy(string filePathToSaveManifest, string updatesRootDirectoryPath, bool saveToStream, out MemoryStream resultStream, bool useHiResFilesIfAvailable, int manifestVersion, bool excludeRadar)
        {
            // Names are compared against the lower-cased file name, so entries must be lower case
            // to match.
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


            var manBuild = new ManifestBuilder(manifestVersion);
            manBuild.ManifestFilePath = filePathToSaveManifest;

            try
            {
                DirectoryInfo updatesRoot = new DirectoryInfo(updatesRootDirectoryPath);
                {
                    // build the file collections from all the files in the fs
                    if (manifestVersion >= 2)
                    {
                        // Excluding radar only stops recursion into wxdata subfolders; files
                        // directly in wxdata are still listed.
                        if (excludeRadar)
                        {
                            manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wxdata", "wxdata", "wxdata", false, excludedFiles, false);
                        }
                        else
                        {
                            manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                        }

                    }
                    // Files under navi are filed under the "software" group, so the group name and
                    // folder name differ here.
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "navi", "navi", "software", true, excludedFiles, false);
                    if (Directory.Exists(updatesRoot.FullName + "images"))
                    {
                        manBuild.AddFilesFromDirectory(updatesRoot.FullName + "images", "images", "software", true, excludedFiles, false);
                    }
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "data", "data", "data", true, excludedFiles, false);
                    if (Directory.Exists(updatesRoot.FullName + "staticdata"))
                    {
                        manBuild.AddFilesFromDirectory(updatesRoot.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                    }
                    // Only chart folders take the hi-res option; each low-res file is swapped for
                    // its twin in a "<dir>_HighRes" folder when one exists.
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "sectionals", "sectionals", "sectionals", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "tac", "tac", "tac", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wac", "wac", "wac", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "charts", "charts", "charts", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "lowenroute", "lowenroute", "lowenroute", true, excludedFiles, useHiResFilesIfAvailable);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so a partial manifest is still dated and saved.
                Log.Warn("Exception building manaifest from directory " + ex);
            }

            // Dates must be set before saving, or every component is written with its default
            // DatePublished.
            SetManifestComponentDates(manBuild.Manifest);

            resultStream = null;
            if (saveToStream)
            {
                resultStream = manBuild.SaveToMemoryStream();
            }
            else
            {
                manBuild.Save();
            }


            return manBuild.Manifest;
        }

        /// <summary>
        /// Always builds a version 3 manifest, whatever manifestVersion is passed in.
        /// </summary>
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


            var manBuild = new ManifestBuilder(3);
            manBuild.ManifestFilePath = filePathToSaveManifest;

            try
            {
                DirectoryInfo updatesRoot = new DirectoryInfo(updatesRootDirectoryPath);
                {
                    // build the file collections from all the files in the fs

                    if (excludeRadar)
                    {
                        manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wxdata", "wxdata", "wxdata", false, excludedFiles, false);
                    }
                    else
                    {
                        manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                    }

                    // Leaving nav out drops the whole "software" group from the manifest.
                    if (excludeNav == false)
                    {
                        manBuild.AddFilesFromDirectory(updatesRoot.FullName + "navi", "navi", "software", true, excludedFiles, false);
                    }
                    
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "data", "data", "data", true, excludedFiles, false);
                    // Unlike the legacy path, missing folders are not checked first;
                    // AddFilesFromDirectoryInternal skips a folder that does not exist.
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                    
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "vfrsec", "vfrsec", "vfrsec", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "vfrtac", "vfrtac", "vfrtac", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "vfrwac", "vfrwac", "vfrwac", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrlow", "enrlow", "enrlow", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrlowinset", "enrlowinset", "enrlowinset", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrhigh", "enrhigh", "enrhigh", true, excludedFiles, useHiResFilesIfAvailable);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrhighinset", "enrhighinset", "enrhighinset", true, excludedFiles, useHiResFilesIfAvailable);

                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "charts", "charts", "charts", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);

                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception building manaifest from directory " + ex);
            }

            SetManifestComponentDates(manBuild.Manifest);

            resultStream = null;
            if (saveToStream)
            {
                resultStream = manBuild.SaveToMemoryStream();
            }
            else
            {
                manBuild.Save();
            }


            return manBuild.Manifest;
        }


        /// <summary>
        /// Build a manifest of all files that are already installed.
        /// if a component has multiple files, then an exception will be thrown if the files are different sizes
        /// </summary>
        public static Manifest BuildManifestForInstall(int version)
        {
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
            var manBuild = new ManifestBuilder(3);

            try
            {
                // Reads what is installed on the memory card; Constants.SDCard must end in a
                // backslash for the plain concatenation below.
                DirectoryInfo updatesRoot = new DirectoryInfo(Constants.SDCard);
                {
                    // build the file collections
                    List<string> excludedFiles = new List<string>();
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "navi", "navi", "software", true, excludedFiles, false);
                    // Weather update files in data are left out here so they are not counted twice
                    // inside the data component.
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "data", "data", "data", true, new List<string>(UpdaterConstants.WeatherUpdateFiles), false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "vfrsec", "vfrsec", "vfrsec", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "vfrtac", "vfrtac", "vfrtac", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "vfrwac", "vfrwac", "vfrwac", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrlow", "enrlow", "enrlow", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrlowinset", "enrlowinset", "enrlowinset", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrhigh", "enrhigh", "enrhigh", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "enrhighinset", "enrhighinset", "enrhighinset", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "charts", "charts", "charts", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception building manaifest from directory " + ex);
            }

            // set component dates
            SetManifestComponentDates(manBuild.Manifest);

            return manBuild.Manifest;
        }

        private static Manifest BuildManifestForInstall_legacy(int manVer)
        {
            var manBuild = new ManifestBuilder(manVer);


            try
            {
                DirectoryInfo updatesRoot = new DirectoryInfo(Constants.SDCard);
                {
                    // build the file collections
                    List<string> excludedFiles = new List<string>();
                    if (manVer >= 2)
                    {
                        manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wxdata", "wxdata", "wxdata", true, excludedFiles, false);
                    }
                    else
                    {
                        // ADD weather files
                        foreach (string wxfilename in UpdaterConstants.WeatherUpdateFiles)
                        {
                            string fullFilenameCF = System.IO.Path.Combine(Constants.SDCard + "data", wxfilename);

                            if (File.Exists(fullFilenameCF))
                            {
                                manBuild.AddFile("data", "weather", fullFilenameCF);
                            }
                        }
                    }
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "navi", "navi", "software", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "data", "data", "data", true, new List<string>(UpdaterConstants.WeatherUpdateFiles), false);
                    if (Directory.Exists(updatesRoot.FullName + "staticdata"))
                    {
                        manBuild.AddFilesFromDirectory(updatesRoot.FullName + "staticdata", "staticdata", "staticdata", true, excludedFiles, false);
                    }
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "sectionals", "sectionals", "sectionals", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "tac", "tac", "tac", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "wac", "wac", "wac", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptdiagrams", "aptdiagrams", "aptdiagrams", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "aptimages", "aptimages", "aptimages", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "charts", "charts", "charts", true, excludedFiles, false);
                    manBuild.AddFilesFromDirectory(updatesRoot.FullName + "lowenroute", "lowenroute", "lowenroute", true, excludedFiles, false);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception building manaifest from directory " + ex);
            }

            // set component dates
            SetManifestComponentDates(manBuild.Manifest);

            return manBuild.Manifest;
        }

        /// <summary>
        /// Set the component date published to be the latest date of any file in that component
        /// </summary>
        /// <param name="manifest">in/out manifest</param>
        private static void SetManifestComponentDates(Manifest manifest)
        {
            // Only components in the first branches get a version file name; for those, only that
            // file's date is used as DatePublished.
            foreach (ComponentGroup group in manifest.ComponentGroups)
            {
                foreach (Component component in group.Components)
                {
                    string filenameOfVersionFile = "";

                    if (group.GroupName == UpdaterConstants.WeatherGroupName)
                    {
                        if (manifest.ManifestVersion == 1)
                        {
                            filenameOfVersionFile = "weatherdate.txt";
                        }
                        else
                        {
                            filenameOfVersionFile = "weatherversion.txt";
                        }
                    }
                    else if (group.GroupName == UpdaterConstants.WeatherGroupName2)
                    {
                        filenameOfVersionFile = "weatherversion.txt";
                    }
                    else if (component.ComponentDir == UpdaterConstants.SoftwareName)
                    {
                        filenameOfVersionFile = "softwareversion.txt";
                    }
                    else if (component.ComponentDir == UpdaterConstants.ImagesName)
                    {
                        filenameOfVersionFile = "lblspeed.png";
                    }
                    else if (component.ComponentDir == UpdaterConstants.DataName)
                    {
                        filenameOfVersionFile = "dataversion.txt";
                    }
                    else if (component.ComponentDir == UpdaterConstants.StaticDataName)
                    {
                        filenameOfVersionFile = UpdaterConstants.StaticDataVersionFileName;
                    }

                    {
                        // find the max date that any component file says it was published
                        foreach (ComponentFile file in component.Files)
                        {
                            // When filenameOfVersionFile is empty, every file counts and the
                            // latest file date wins.
                            if (string.IsNullOrEmpty(filenameOfVersionFile) || string.Compare(file.FileName, filenameOfVersionFile, true) == 0)
                            {
                                if (file.FileDateTime > component.DatePublished)
                                {
                                    component.DatePublished = file.FileDateTime;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add files in one directory to a component group
        /// </summary>
        /// <param name="sourceDirectory">to search for files in and create Component file objects</param>
        /// <param name="componentDir">sub directory of updates root</param>
        /// <param name="recursive">should we recurse other directories ?</param>
        /// <param name="groupName">name of the component group to create components for all the files in this dir</param>
        /// <param name="excludedFiles">files that should not be included in the manifest, and are therefore not updated</param>
        public void AddFilesFromDirectory(string sourceDirectory, string componentDir, string groupName, bool recursive, List<string> excludedFiles, bool useHiResFilesIfAvailable)
        {
            AddFilesFromDirectoryInternal(sourceDirectory, sourceDirectory, componentDir, groupName, recursive, excludedFiles, useHiResFilesIfAvailable);
            return;
        }

        /// <summary>
        /// Add files in one directory (and optionally recursive) to a component group manifest
        /// </summary>
        /// <param name="startDirectory">fully qualified path to the start directory</param>
        /// <param name="currentDirectory">fully qualified diretory path of the current directory</param>
        /// <param name="groupName">name of the component group to create components for all the files in this dir</param>
        /// <param name="recursive">should we recurse other directories ?</param>
        private void AddFilesFromDirectoryInternal(string startDirectory, string currentDirectory, string componentDir, string groupName, bool recursive, List<string> excludedFiles, bool useHiResFilesIfAvailable)
        {
            try
            {
                // make sure it's a full path
                if (startDirectory.EndsWith("\\") == false)
                {
                    startDirectory += "\\";
                }

                if (currentDirectory.EndsWith("\\") == false)
                {
                    currentDirectory += "\\";
                }

                DirectoryInfo dir = new DirectoryInfo(currentDirectory);
                // A missing directory adds nothing, not even an empty group.
                if (dir.Exists)
                {
                    ComponentGroup grp = Manifest.GetOrCreateComponentGroup(groupName);

                    // look for files in this directory tree
                    foreach (FileInfo fi in dir.GetFiles())
                    {
                        // Matching is by lower-cased bare name in every subfolder, not by path.
                        if (excludedFiles.Contains(fi.Name.ToLower()) == false)
                        {
                            string componentName = GetComponentNameFromFileName(groupName, fi.FullName, componentDir);

                            // add the component
                            Component com = grp.GetOrCreateComponent(componentName, componentDir);

                            // The relative name always comes from the low-res path, so a hi-res
                            // swap only changes the source file, never the name on the device.
                            string fileNameToAdd = fi.FullName.Substring(startDirectory.Length).TrimStart('/'); // Mono joins "dir\" and a name with '/'
                            FileInfo fileInfoToAdd = fi;

                            if (useHiResFilesIfAvailable)
                            {
                                // check to see if the hi res version of the file exists
                                fileInfoToAdd = TryFindHighResFile(fi);
                            }


                            // add the file to the component
                            com.Files.Add(new ComponentFile(fileInfoToAdd.FullName, fileNameToAdd, com));
                        }
                    }

                    // look for files in other directories, if we were asked to be recursive
                    if (recursive)
                    {
                        // Subfolders keep the same start directory, so relative names include the
                        // subfolder path.
                        foreach (DirectoryInfo subDir in dir.GetDirectories())
                        {
                            AddFilesFromDirectoryInternal(startDirectory, subDir.FullName, componentDir, groupName, true, excludedFiles, useHiResFilesIfAvailable);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in one folder is logged and its sibling folders are skipped, but the
                // caller carries on.
                Log.Warn("Exception building manaifest from directory " + ex);
            }
        }

        /// <summary>
        /// Takes a low res file and if it exists, tries to find the hi res version
        /// </summary>
        public FileInfo TryFindHighResFile(FileInfo lowResFile)
        {
            string directory = lowResFile.DirectoryName;
            if (directory.EndsWith("\\"))
            {
                directory = directory.Substring(0, directory.Length - 1);
            }

            directory += "_HighRes\\" + lowResFile.Name;

            if (File.Exists(directory))
            {
                return new FileInfo(directory);
            }
            else
            {
                return lowResFile;
            }

        }

        /// <summary>
        /// Add a single file to the manfiest, adding components and groups as needed
        /// </summary>
        public void AddFile(string componentDir, string groupName, string fullFilename)
        {
            ComponentGroup grp = Manifest.GetOrCreateComponentGroup(groupName);

            string componentName = GetComponentNameFromFileName(groupName, fullFilename, componentDir);

            // add the component
            Component com = grp.GetOrCreateComponent(componentName, componentDir);

            // add the file to the component
            com.Files.Add(new ComponentFile(fullFilename, Path.GetFileName(fullFilename), com));
        }

        // HACK to handle filename-based updates
        public string GetComponentNameFromFileName(string groupName, string filename, string componentDir)
        {
            // Groups listed in FilenameBasedGroups get one component per file name; every other
            // group is a single component named after its folder.
            if (UpdaterConstants.FilenameBasedGroups.Contains(groupName))
            {
                string componentName = Path.GetFileNameWithoutExtension(filename).ToLower();
                if (groupName == "sectionals" || groupName == "wac")
                {
                    // Joins north and south halves into one component, e.g. "denver_north.tif" and
                    // "denver_south.tif" both become "denver".
                    componentName = componentName.Replace("_north", "").Replace("_south", "");
                }
                return componentName;
            }
            else
            {
                return componentDir;
            }
        }

        /// <summary>
        /// for subclasses to override
        /// </summary>
        protected virtual void OnAddedFile(string fileName, string sourceFilePath)
        {
        }

        /// <summary>
        /// Write the manifest to a disk file
        /// </summary>
        public void Save()
        {
            Manifest.Save(this.ManifestFilePath);
            OnCompleted();
        }

        /// <summary>
        /// Write the manifest to a memory stream
        /// </summary>
        public MemoryStream SaveToMemoryStream()
        {
            var ms = Manifest.Save();
            OnCompleted();
            return ms;
        }

        /// <summary>
        /// for subclasses to override
        /// </summary>
        protected virtual void OnCompleted()
        {
        }

        /// <summary>
        /// Some components have names that are a little cryptic, so we lookup
        /// a better name for displaying to the user
        /// </summary>
        /// <param name="componentName"></param>
        /// <returns></returns>
        public static string GetComponentDisplayName(ComponentGroup group, string componentName)
        {
            // Upper-casing first makes every prefix and suffix test below case-insensitive.
            string newComponentName = componentName.ToUpper();

            if (newComponentName.StartsWith("ENRHIGH_") ||
                newComponentName.StartsWith("ENRHIGHINSET_") ||
                newComponentName.StartsWith("ENRLOW_") ||
                newComponentName.StartsWith("ENRLOWINSET_") ||
                newComponentName.StartsWith("SEC_") ||
                newComponentName.StartsWith("WAC_") ||
                newComponentName.StartsWith("TAC_"))
            {
                // These things are all filename based, so we want to remove the beginning
                int firstUnderscoreIndex = newComponentName.IndexOf("_");
                // Removes the chart-type prefix, e.g. "SEC_AKANCHORAGE" becomes "AKANCHORAGE",
                // which the next step shows as "(AK) ANCHORAGE".
                newComponentName = newComponentName.Substring(firstUnderscoreIndex + 1);

                // Alaska special case!
                // Specifically for alaska, all cities in chart files are now specified as AK City Name,
                // while everything else is now FL City Name.  Update the display names here to match.
                if (newComponentName.StartsWith("AK"))
                {
                    newComponentName = "(AK) " + newComponentName.Substring(2);
                }

            }

            if (newComponentName.StartsWith("ENR_"))
            {
                // Enroute Number
                // need to replace the L000 or A000 AND replace the bullshit trailing (1) cruft

                bool isAlaska = newComponentName.StartsWith("ENR_AKL");
                // Number starts after the prefix; "ENR_L" assumes one letter before the digits.
                int startPos = isAlaska ? "ENR_AKL".Length : "ENR_L".Length;

                // parse out a decimal number, and exclude (1), some only have an underscore, most have underscore + .4, like "_.4", but some are ".4" alone.
                int endPos = newComponentName.IndexOfAny(EnrouteNumberDelimiters, startPos) - 1;

                // Example: "ENR_L12_.4" gives startPos 5, endPos 6, length 2, shown as "L-12".
                int length = endPos - startPos + 1;
                if (length <= 0)
                {
                    length = newComponentName.Length - startPos;
                }

                string numberStr = newComponentName.Substring(startPos, length);

                newComponentName = (isAlaska ? "Alaska L-" : "L-") + numberStr;
            }
            else if (newComponentName.StartsWith("A_"))
            {
                // Details for *.geoTrans  = 
                // A_ALASKA.GEOTRANS
                // I_IGramSummary1.GEOTRANS
                // I_IGramSummary2.GEOTRANS
                newComponentName = newComponentName.Substring("A_".Length);
            }
            else if (newComponentName.StartsWith("I_"))
            {
                newComponentName = newComponentName.Substring("I_".Length);
            }
            else
            {
                // Remove these stupid extensions from the state data files
                if (newComponentName.Length == 2)
                {
                    foreach (UpdaterConstants.StateCode stateCode in UpdaterConstants.StateCodeToNameMapping)
                    {
                        if (newComponentName == stateCode.Code)
                        {
                            newComponentName = stateCode.CombinedDisplayName;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (string str in UpdaterConstants.SuffixesToRemoveFromComponentDisplayName)
                    {
                        if (newComponentName.EndsWith(str))
                        {
                            newComponentName = newComponentName.Substring(0, newComponentName.Length - str.Length);
                            break;
                        }
                    }

                    newComponentName = newComponentName.Replace("_", " ");
               }
            }

            // An empty result returns "" with no group prefix, so callers can test for that.
            if (String.IsNullOrEmpty(newComponentName))
            {
                return "";
            }
            else
            {
                newComponentName = group.DisplayName + " - " + newComponentName;
                return newComponentName;
            }
        }
    }
}
