/*
 * Manages where the application stores its data by choosing a drive ("mount") and moving data
 * between drives. The static constructor builds the writeable mount list with the C-drive default
 * first. Initialize, called once, then runs any pending switch request and picks the current
 * mount. A switch works in two phases: MoveMount records the old and new drive in a request file
 * under the default mount. On the next Initialize, ProcessMountSwitchRequest copies the data
 * folders, saves the new choice and deletes the old data. Both bookkeeping files live under
 * DefaultMount.DataPath, so they are found whichever mount is current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace lorriRo.Application
{
    public static class DiskMountManager
    {
        public const string BaseFolderPath = @"_lorriRoGPS_Data";
        /// <summary>
        /// Null only until LoadDefaultMounts finishes. After that it falls back to DefaultMount and
        /// is replaced by Initialize or by a processed switch request.
        /// </summary>
        public static DiskMount CurrentDataMount { get; private set; } // this is the selected mount for user

        /// <summary>
        /// Holds each writeable mount, including DefaultMount when it is writeable. GetMount
        /// searches this list by drive letter, so a drive missing here resolves to DefaultMount.
        /// </summary>
        public static readonly List<DiskMount> AvailableMounts = new List<DiskMount>();
        public static DiskMount DefaultMount { get; private set; }

        public static string Custom2Path;

        /// <summary>
        /// Built from DefaultMount, so it needs the static constructor to have set DefaultMount.
        /// Holds a single line whose first character is the chosen drive letter.
        /// </summary>
        private static string CurrentMountSaveFilename { get { return DefaultMount.DataPath + @"DataMounts.info"; } }
        /// <summary>
        /// When present, holds two lines of the form "letter;type", the old mount first and the new
        /// mount second, e.g. "C;Default" then "D;Internal".
        /// </summary>
        private static string MountSwitchRequestsFilename { get { return DefaultMount.DataPath + @"MountSwitch.info"; } }

        /// <summary>
        /// True between a successful MoveMount and the next ProcessMountSwitchRequest, which
        /// deletes the file.
        /// </summary>
        public static bool IsMountChanging { get { return File.Exists(MountSwitchRequestsFilename); } }


        private static bool _initialized = false;
        /// <summary>
        /// Runs before any member is first used, so DefaultMount and AvailableMounts are filled
        /// before Initialize or any filename property reads them.
        /// </summary>
        static DiskMountManager()
        {
            LoadDefaultMounts();
        }

        public enum DiskMountType
        {
            /// <summary>
            /// The is used for an original location of the app. The user has no access to this mount. This could be the apps execution path
            /// which is where the app is ran from.
            /// </summary>
            Default = 0,
            /// <summary>
            /// An internal mount which the user can select
            /// </summary>
            Internal = 1,
            /// <summary>
            /// A removable mount like a USB
            /// </summary>
            Removable = 2,
        }

        #region Create Mounts
        private static void LoadDefaultMounts()
        {
            try
            {
                // The default mount is always drive C. PopulateAvailableMounts skips C so the list
                // does not get a second entry for the same drive.
                DefaultMount = new DiskMount(DiskMountType.Default, 'C');
                AddDataMountIfWriteable(DefaultMount);
                PopulateAvailableMounts();
            }
            catch (Exception ex)
            {
                Log.Error(StringTable.Lookup(216501), ex);
            }

            // Covers a failure in the try block. The static constructor never reads a saved
            // choice, so this sets the default in every case until Initialize runs.
            if (CurrentDataMount == null)
                CurrentDataMount = DefaultMount;
        }
        private static bool AddDataMountIfWriteable(DiskMount mount)
        {
            if (mount == null || mount.IsWriteable == false)
                return false;

            // Refreshes FreeSpaceMB and TotalSpaceMB just before listing the mount.
            // ReadCurrentMount later compares these figures when no mount has been saved yet.
            mount.GetFreeSpaceMB();

            Log.Info("Mount Addded: ", mount);
            AvailableMounts.Add(mount);

            return true;
        }
        private static string GetInfoFileLine(DiskMount mount)
        {
            // Produces the "letter;type" line that ProcessMountSwitchRequest reads back. Only the
            // first character, the drive letter, is used on reading.
            return mount.DriveLetter + ";" + mount.Type;
        }
        /// <summary>
        /// This function is safe and doesn't throw
        /// </summary>
        public static bool MoveMount(DiskMount newMount)
        {
            try
            {
                // Rejects the default mount as a target, a drive that failed the writeability
                // check, and a mount whose DisplayName equals the current one. DisplayName is
                // built from type and data path, so the same drive compares equal.
                if (newMount.Type == DiskMountType.Default
                    || newMount.IsWriteable == false
                    || newMount.DisplayName == CurrentDataMount.DisplayName)
                {
                    Log.Error("Mount move Not Allowed! ", newMount.IsWriteable, newMount.DisplayName, CurrentDataMount.DisplayName);
                    return false;
                }

                var f = MountSwitchRequestsFilename;
                // FileMode.CreateNew throws if the file already exists, so an earlier unprocessed
                // request is removed and replaced by this one.
                if (File.Exists(f))
                    File.Delete(f);

                //Write old and new file to be processed when app restarts
                StreamWriter sw = new StreamWriter(new FileStream(f, FileMode.CreateNew));
                // Nothing is moved here. The request only takes effect when Initialize calls
                // ProcessMountSwitchRequest on a later start.
                sw.WriteLine(GetInfoFileLine(CurrentDataMount));
                sw.WriteLine(GetInfoFileLine(newMount));
                sw.Close();

                Log.Info("Mount switch request file exists=", File.Exists(f), f);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Mount move unsuccessfull! ", newMount, ex);
            }

            return false;
        }
        /// <summary>
        /// Every path after the request file is found returns true, whether the move succeeded, was
        /// declined or threw. Initialize ignores the result.
        /// </summary>
        private static bool ProcessMountSwitchRequest()
        {
            DiskMount oldMount = null;
            try
            {
                string f = MountSwitchRequestsFilename;
                if (File.Exists(f) == false)
                    return false;

                var fs = new FileStream(f, FileMode.Open);
                var sr = new StreamReader(fs);

                var oldMountLine = sr.ReadLine();
                var newMountLine = sr.ReadLine();
                DiskMount newMount;
                sr.Close();

                // GetMount returns DefaultMount for a letter that is not in AvailableMounts, so an
                // unplugged drive is turned into the default mount, not null. An empty request
                // file makes ReadLine return null and the indexing throws, which is caught below.
                oldMount = GetMount(oldMountLine[0]);
                newMount = GetMount(newMountLine[0]);
                // The request is deleted before the move is tried. A declined or failed copy is
                // therefore not retried on the next start unless MoveMount is called again.
                File.Delete(f);
                Log.Warn("Unknown Mount Found! From=", oldMount, newMount);

                // GetMount hands back the same instance from AvailableMounts for the same letter.
                // Two equal letters therefore compare equal by reference and nothing is moved.
                if (oldMount == null || newMount == null || oldMount == newMount)
                    return true;

                if (MoveDataContentAndSaveNewMount(oldMount, newMount) == false)
                    return true;

                // The new mount is saved before the old data is removed. If deletion fails, the
                // saved choice already points at the copied data.
                CurrentDataMount = newMount;
                SaveCurrentMount();
                if (oldMount != null)
                    oldMount.DeleteData();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("MountManager.ProcessMountRequest", ex);
            }
            return true;
        }
        /// <summary>
        /// Always returns false, so callers can return its result directly as the failure value.
        /// </summary>
        private static bool ShowWarning(string m)
        {
            string log = "Failed to move mount folder and files. Must retry! {0}";
            Log.Warn(log, m);
            MessageBox.Show("Failed to move mount folder and files! Pleasae try again!" + m + StringTable.Lookup(53589),
                "Failed to move mount folder and files! Pleasae try again!" + m, MessageBoxButton.OK);
            return false;
        }
        /// <summary>
        /// Copies the data folders but leaves the old mount untouched; the caller deletes the old
        /// data only when this returns true. The user must answer Yes to the first dialog and OK to
        /// the second, and any other answer aborts with a warning.
        /// </summary>
        private static bool MoveDataContentAndSaveNewMount(DiskMount oldMount, DiskMount newMount)
        {
            try
            {
                if (MessageBox.Show(StringTable.Lookup(216920) + oldMount.DriveLetter + StringTable.Lookup(216977) + oldMount.Type
                    + StringTable.Lookup(216982) + newMount.DriveLetter + StringTable.Lookup(216977) + newMount.Type + StringTable.Lookup(217059),
                   "Please Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                    return ShowWarning("MoveMount Canclled by user!");

                //This might take some time so let user know
                if (MessageBox.Show("If you see this message, It means the app thinks it's done moving your data and is about to start using it, but It's NOT!",
                          "RESTART if you see this!", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.OK) != MessageBoxResult.OK)
                    return ShowWarning("MoveMount Canclled by user!");

                // Creates the new mount's base data folder first. The copy loop below builds paths
                // under it and would fail without it.
                if (newMount.EnsureBaseFolderExists() == false)
                {
                    Log.Info("Cannot Move Mount Because New Base Folder Path Cannot be created.");
                    Log.Warn("MoveMoutn Failed From=", oldMount, newMount);
                    return ShowWarning("Failed to move the data files");
                }

                //Do the copy
                foreach (var oldDataPath in oldMount.GetDataFolders())
                {
                    //Make new path
                    string newDataPath = newMount.DriveLetter + oldDataPath.Substring(1);
                    if (Directory.Exists(newDataPath) == false)
                        Directory.CreateDirectory(newDataPath);

                    //Sub Folders
                    var subfolders = Directory.GetDirectories(oldDataPath, @"*", SearchOption.AllDirectories);
                    foreach (var oldSubFolder in subfolders)
                    {
                        string newSubFolder = newMount.DriveLetter + oldSubFolder.Substring(1);
                        newMount.EnsureDataFolder(newSubFolder);
                    }

                    //Files
                    subfolders = Directory.GetFiles(oldDataPath, @"*.*", SearchOption.AllDirectories);
                    Log.Info("New Data Path copied=", newDataPath, subfolders.Length);

                    string newFile;
                    for (int i = 0; i < subfolders.Length; i++)
                    {
                        newFile = newMount.DriveLetter + subfolders[i].Substring(1);
                        // Passes overwrite true, so files left on the target by an earlier attempt
                        // are replaced, not reported as errors.
                        File.Copy(subfolders[i], newFile, true);
                    }
                }

                Log.Info("MoveMount SUCCESSFUL=", oldMount, newMount);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("MoveMount.FAILED!", ex);
            }

            Log.Warn("MoveMoutn Failed From=", oldMount, newMount);
            return ShowWarning("Failed to move the data files");
        }

        /// <summary>
        /// Processes a pending mount switch request
        /// Reads the current mount from file
        /// </summary>
        public static void Initialize()
        {
            // Makes repeated calls harmless; only the first call processes requests and reads the
            // saved mount.
            if (_initialized == true)
                return;

            _initialized = true;

            try
            {
                //Move the data if a mount switch was requested
                ProcessMountSwitchRequest();
                //Read from file, fallback to the most free size of available mounts
                ReadCurrentMount();
            }
            catch (Exception ex)
            {
                Log.Error("MountManager.Populate", ex);
            }

            // Set the current if still null
            try
            {
                // Reached even when the block above threw, e.g. on an empty saved-mount file, so
                // CurrentDataMount ends up non-null whenever DefaultMount was created.
                if (CurrentDataMount == null)
                    CurrentDataMount = DefaultMount;

                if (CurrentDataMount != null)
                    CurrentDataMount.EnsureBaseFolderExists();

                Log.Info("Mount Loaded=", CurrentDataMount);
            }
            catch (Exception ex)
            {
                Log.Error("Mount: Open File.", ex);
            }
        }


        /// <summary>
        /// Loads all internal and removable mounts that are writeable
        /// </summary>
        private static void PopulateAvailableMounts()
        {
            Log.Info("Scanning for mounts...");

            // Only fixed and removable drives are considered; network, optical and other drive
            // types are skipped. Each candidate still has to pass the writeability check in
            // AddDataMountIfWriteable.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                switch (drive.DriveType)
                {
                    case DriveType.Fixed:
                        {
                            //Important: Mount Letter is the letter on the MountRoot
                            char l = drive.RootDirectory.Name[0];							//This should be the drive letter like C,D,E,...
                            if (l != DefaultMount.DriveLetter)      //this is added manually
                                AddDataMountIfWriteable(new DiskMount(DiskMountType.Internal, l));
                            break;
                        }
                    case DriveType.Removable:
                        //Important: Mount Letter is the letter on the MountRoot
                        char driveLetter = drive.RootDirectory.Name[0];
                        if (driveLetter != DefaultMount.DriveLetter)
                            AddDataMountIfWriteable(new DiskMount(DiskMountType.Removable, driveLetter));
                        break;
                }
            }
        }
        /// <summary>
        /// Describes one drive. The constructor derives DrivePath and DataPath from the letter,
        /// decides writeability once, and reads space figures only for writeable drives.
        /// IsWriteable is not rechecked later.
        /// </summary>
        public class DiskMount
        {
            public char DriveLetter;
            /// <summary>
            /// Root, ex C:\
            /// </summary>
            public string DrivePath;
            /// <summary>
            /// Full path to the data folder on the drive
            /// </summary>
            public string DataPath;
            public DiskMountType Type;
            public bool DoesDataPathExist { get { return Directory.Exists(DataPath); } }

            public bool IsWriteable;
            public int FreeSpaceMB;
            public int TotalSpaceMB;
            /// <summary>
            /// Composed from looked-up strings. Removable mounts get one label and both Internal
            /// and Default get the other.
            /// </summary>
            public string BriefDescription
            {
                get
                {
                    return StringTable.Lookup(215811)
                        + (Type == DiskMountType.Removable ? StringTable.Lookup(215824) : StringTable.Lookup(215815))
                        + StringTable.Lookup(215834) + DriveLetter + StringTable.Lookup(43839);
                }
            }
            /// <summary>
            /// Returns long, but the value comes from the int field after a fresh read from the
            /// drive.
            /// </summary>
            public long GetFreeSpaceMB()
            {
                RefreshMemoryStats();
                return FreeSpaceMB;
            }
            public DiskMount(DiskMountType type, char driveLetter)
            {
                // Set before IsPathWriteable runs, because that check treats the Default type
                // differently.
                Type = type;//Type is important for the next few steps. Read TYPE docs
                DriveLetter = driveLetter;
                // For letter 'D' this gives "D:\", and DataPath appends a looked-up folder name to
                // it.
                DrivePath = driveLetter + @":\";
                this.DataPath = DrivePath + StringTable.Lookup(215910);
                IsWriteable = IsPathWriteable();
                if (this.IsWriteable)
                    RefreshMemoryStats();

                Log.Info("Mount Is Writeable=", this.IsWriteable, FreeSpaceMB, Type, this);
            }
            public override string ToString()
            {
                string m = (this.IsWriteable == false ? "NOT Writeable!" : "");
                return StringTable.Lookup(43839) + DriveLetter + StringTable.Lookup(215981) + this.Type + StringTable.Lookup(36245) + FreeSpaceMB + " MB" + m + ")";
            }
            /// <summary>
            /// MoveMount compares this string to detect a switch to the current mount.
            /// </summary>
            public string DisplayName { get { return this.Type + "), Folder on Drive=" + this.DataPath + ")"; } }
            public string DisplaySize { get { return "Free=" + BytesToString(this.FreeSpaceMB) + " Total=" + BytesToString(this.TotalSpaceMB) + StringTable.Lookup(36853); } }
            /// <summary>
            /// Receives megabytes, not bytes. Below 2048 the number is shown as MB; otherwise it is
            /// divided by 1024 and rounded to one decimal, e.g. 5120 gives "5 GB" and 3000 gives
            /// "2.9 GB".
            /// </summary>
            private string BytesToString(long byteCount)
            {
                if (byteCount < 2 * 1024)
                    return byteCount.ToString() + " MB";

                double KB = Math.Round(byteCount * (1.0 / 1024), 1);
                return KB.ToString() + " GB";
            }
            /// <summary>
            /// Returns false when the base data folder cannot be made or any exception occurs.
            /// Otherwise it reports whether the folder exists after the create attempt.
            /// </summary>
            public bool EnsureDataFolder(string fullFolderName)
            {
                try
                {
                    if (this.EnsureBaseFolderExists() == true)
                    {
                        if (Directory.Exists(fullFolderName) == false)
                            Directory.CreateDirectory(fullFolderName);

                        return Directory.Exists(fullFolderName);
                    }
                }
                catch
                {

                }
                return false;
            }
            public bool EnsureBaseFolderExists()
            {
                try
                {
                    // Non-writeable mounts never get a folder created, and the check returns false
                    // for them.
                    if (this.IsWriteable == false)
                        return false;

                    if (DoesDataPathExist == false)
                        Directory.CreateDirectory(DataPath);

                    return DoesDataPathExist;
                }
                catch
                {

                }
                return false;
            }
            /// <summary>
            /// Lazy iterator: the directory listing runs on first enumeration, and a missing
            /// DataPath throws then. Only direct children of DataPath are returned, and only those
            /// that do not end in "_" and contain the looked-up marker string.
            /// </summary>
            public IEnumerable<string> GetDataFolders()
            {
                var dir = Directory.GetDirectories(this.DataPath);
                for (int i = 0; i < dir.Length; i++)
                {
                    var sub = dir[i];
                    if (sub.EndsWith("_") == false
                        && sub.StartsWith(this.DataPath)
                        && sub.Contains(StringTable.Lookup(215602)))
                    {
                        yield return sub;
                    }
                }
            }
            /// <summary>
            /// Removes only the folders GetDataFolders yields, recursively, leaving DataPath itself
            /// and other content in place. Exceptions are swallowed, so a partial delete is silent.
            /// </summary>
            public void DeleteData()
            {
                try
                {
                    if (this.DoesDataPathExist)
                    {
                        if (IsWriteable)
                        {
                            foreach (var d in this.GetDataFolders())
                            {
                                Directory.Delete(d, true);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            private void RefreshMemoryStats()
            {
                DriveInfo drive = new DriveInfo(DriveLetter.ToString());
                long totalSize = drive.TotalSize;
                long freeSpace = drive.AvailableFreeSpace;

                // Shifting right by 20 divides by 1,048,576, turning bytes into whole megabytes,
                // e.g. 5,368,709,120 bytes gives 5120.
                FreeSpaceMB = (int)(freeSpace >> 20);
                TotalSpaceMB = (int)(totalSize >> 20);
            }
            private bool IsPathWriteable()
            {
                try
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(DrivePath);
                    if (directoryInfo == null)
                        return false;

                    // Uses only the ReadOnly attribute of the drive root; no test write is made.
                    // Drives whose root cannot be read count as not writeable through the catch
                    // below.
                    if ((directoryInfo.Attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                        return true;
                    else if (Type == DiskMountType.Default)
                    {
                        Log.Warn(StringTable.Lookup(215996), DrivePath);
                        return true;
                    }
                    else
                    {
                        Log.Warn("Not Writeable=", DrivePath);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Path Not Writeable Exception=", DrivePath, ex);
                    return false;
                }
            }
        }
        #endregion

        #region Current Mount
        public static void SaveCurrentMount(DiskMount mount)
        {
            try
            {
                var f = CurrentMountSaveFilename;
                // Deleted first because CreateNew throws on an existing file.
                if (File.Exists(f))
                    File.Delete(f);

                var fs = new FileStream(f, FileMode.CreateNew);
                var sw = new StreamWriter(fs);

                //First get the current mount's type and name and save it as current
                sw.WriteLine(mount.DriveLetter);
                sw.Close();
            }
            catch (Exception ex)
            {
                Log.Error("CurrentMount Save Failed!", ex);
            }
        }
        /// <summary>
        /// Gets the mount from the available mounts
        /// Returns the default mount if nothing is found on the letter specified
        /// </summary>
        private static DiskMount GetMount(char driveLetter)
        {
            DiskMount result = null;

            try
            {
                foreach (var m in AvailableMounts)
                {
                    if (m.DriveLetter == driveLetter)
                    {
                        result = m;
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("MountManager: GetMount()", driveLetter, ex);
            }
            // Also reached when the list is empty or the search threw, so callers get DefaultMount
            // rather than null.
            if (result == null)
            {
                Log.Error("Mount Not found for ", driveLetter);
                return DefaultMount;
            }

            return result;
        }
        /// <summary>
        /// Reads the data mount from file (if exists), else picks the mount with the most free space
        /// </summary>
        private static void ReadCurrentMount()
        {
            var f = CurrentMountSaveFilename;
            if (File.Exists(f))
            {
                using (var fs = new FileStream(f, FileMode.Open))
                {
                    var sr = new StreamReader(fs);
                    var dataMountLine = sr.ReadLine();
                    var mount = GetMount(dataMountLine[0]);
                    // A saved drive that is now missing resolves to DefaultMount through GetMount.
                    // If its base folder cannot be created, the code falls through to DefaultMount
                    // below.
                    if (mount != null && mount.EnsureBaseFolderExists() == true)
                    {
                        CurrentDataMount = mount;
                        return;
                    }
                }

                CurrentDataMount = DefaultMount;
                return;
            }

            // Used only when nothing was saved. It starts from DefaultMount and keeps the first
            // mount with strictly more free space, e.g. default 1000 MB, D 3000 MB, E 3000 MB
            // picks D.
            DiskMount max = DefaultMount;
            foreach (var m in AvailableMounts)
                if (m.FreeSpaceMB > max.FreeSpaceMB)
                    max = m;
            CurrentDataMount = max;

            // Saves the automatic pick, so later starts reuse it rather than choosing again by
            // free space.
            if (File.Exists(CurrentMountSaveFilename) == false)
                SaveCurrentMount();
        }
        /// <summary>
        /// Called by app internal call (we didn's specify any mount). 
        /// Sets the current mount to default if none is set and calls save
        /// </summary>
        private static void SaveCurrentMount()
        {
            if (CurrentDataMount == null)
                CurrentDataMount = DefaultMount;

            SaveCurrentMount(CurrentDataMount);
        }
        #endregion

    }
}
