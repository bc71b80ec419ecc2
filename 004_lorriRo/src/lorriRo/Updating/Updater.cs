/*
 * Updates the device's SD card content either from update package archives found on USB flash
 * drives or the SD card, or from a server using downloaded manifests. PerformUpdate shows the
 * shared static StatusForm, checks the card and license, and empties the temp folder. It then
 * installs each package through InstallUpdateFromZipPackage, or runs UpdateFromInternet, which
 * diffs the server manifest against the local one and hands the changes to UpdateSelectorForm.
 * InstallUpdates downloads files into the temp folder, and DeployFile moves each one into its
 * component folder on the card. Instance fields carry the license, cancel flag, progress counters
 * and error text between these steps, and StatusForm must be set before most methods run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using lorriRo.Core.Licensing;
using lorriRo.Core.Logging;
using lorriRo.Updating;
using lorriRo.Utils;
using System.Threading;

namespace lorriRo.Updating
{
    /// <summary>
    /// Instances keep per-run state, while StatusForm and SelectorForm are static, so every
    /// instance shares the same two forms.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Maps the lowercased name of a downloaded wxdata zip to the file names it expanded into.
        /// DeployFile uses it to find the manifest entry for an extracted file whose own name is
        /// not listed in the manifest.
        /// </summary>
        private Dictionary<string, List<string>> ZipFileManifests = new Dictionary<string, List<string>>();
        /// <summary>
        /// Path of the package being installed; it is only used in log and error messages.
        /// </summary>
        private string _currentZipFilePath;
        /// <summary>
        /// License read from the package through UserLicense.Load by ref, then compared with the
        /// device license in _license.
        /// </summary>
        private UserLicense _zipLicense;
        /// <summary>
        /// Reset to zero at the start of each package; a non-zero value after the extraction loop
        /// makes the package install report failure.
        /// </summary>
        private int _failedFileFromZipUpdateCount;
        /// <summary>
        /// Denominator for the zip progress bar, taken from the package manifest's Size; while it
        /// is zero or negative the bar stays at 0%.
        /// </summary>
        private long _estimatedZipArchiveExtractedSize;
        /// <summary>
        /// Bytes processed so far for the entry currently being extracted, as reported by the copy
        /// progress callback.
        /// </summary>
        private long _progressForZipEntry;
        /// <summary>
        /// Running byte total of entries already extracted; added to the current entry's bytes to
        /// compute overall progress.
        /// </summary>
        private long _progressForZipArchive;
        /// <summary>
        /// Set by UpdateFromInternet before the selector runs; InstallUpdates reads it to delete
        /// the old-layout chart folders first.
        /// </summary>
        public bool UpgradingToV9;
        /// <summary>
        /// Accumulates failure text across all groups of one InstallUpdates call, which resets it
        /// and shows it to the user at the end.
        /// </summary>
        private string _errors = "";

        /// <summary>
        /// USB directories are searched first and the SD card is searched only when they yield
        /// nothing, so a package on the SD card is ignored whenever any USB package exists. Returns
        /// null if a cancel was requested before searching.
        /// </summary>
        private List<string> GetZipUpdateOptions()
        {
            var zipFiles = new List<string>();

            StatusForm.SetStatusText("Detecting USB Flash Drives...");
            if (StatusForm.CancelRequested)
                return null;

            if (Constants.UsbDirs.Length > 0)
            {
                //first look for a specific zip file
                StatusForm.SetStatusText("Searching for Update Package...");
                foreach (var usbDir in Constants.UsbDirs)
                {
                    if (Directory.Exists(usbDir))
                    {
                        foreach (var packageExt in UpdaterConstants.UpdatePackageFileExtensions)
                        {
                            // For a base name B and an extension E the pattern is B*E, which
                            // matches both B.E and any suffixed variant such as B2.E.
                            var searchFilter = UpdaterConstants.UpdatePackageFileBaseName + '*' + packageExt;
                            zipFiles.AddRange(Directory.GetFiles(usbDir, searchFilter));
                            // The whole list is re-sorted after every add, so the final order is
                            // sorted across all drives and extensions; PerformUpdate installs
                            // packages in this order.
                            zipFiles.Sort();
                        }
                    }
                }
            }

            // The SD card fallback runs when no USB directories exist, none of them exist on disk,
            // or they hold no package.
            if (zipFiles.Count == 0 && Directory.Exists(Constants.SDCard))
            {
                foreach (var packageExt in UpdaterConstants.UpdatePackageFileExtensions)
                {
                    var searchFilter = UpdaterConstants.UpdatePackageFileBaseName + '*' + packageExt;
                    zipFiles.AddRange(Directory.GetFiles(Constants.SDCard, searchFilter));
                    zipFiles.Sort();
                }
            }

            // The status line reports the count found: none, "Found" for exactly one, or "Found N"
            // for several.
            if (zipFiles.Count == 0)
                StatusForm.SetStatusText("Searching for Update Package...None found");
            else if (zipFiles.Count == 1)
                StatusForm.SetStatusText("Searching for Update Package...Found");
            else
                StatusForm.SetStatusText("Searching for Update Package...Found " + zipFiles.Count);

            return zipFiles;
        }

        /// <summary>
        /// Installs one package. It opens the archive, validates the embedded license against the
        /// device, and reads the embedded manifest. It then extracts every entry to the temp
        /// folder, deploying chart-folder files immediately, deploys the rest, and deletes the
        /// package. Returns false after showing a message on most failures.
        /// </summary>
        private bool InstallUpdateFromZipPackage(string zipFilePath)
        {
            // Guards the one-time removal of old-layout chart folders; it is cleared only when the
            // first new-layout chart file is seen.
            var isFirstPackageFile = true;
            ZipFile zipArchive = null;
            FileStream fileStream = null;
            try
            {
                // The status text panel is hidden so the progress bar is the visible feedback
                // during extraction; it is shown again before the final deploy.
                StatusForm.HideStatusPanel();
                _currentZipFilePath = zipFilePath;
                // Progress is reset to zero and the failure counter cleared before any entry of
                // this package is read.
                UpdateProgressBar(0);
                _failedFileFromZipUpdateCount = 0;

                fileStream = File.OpenRead(zipFilePath);
                zipArchive = new ZipFile(fileStream)
                {
                    UseZip64 = UpdaterConstants.Enable2GBPlusZipSupport ? UseZip64.Dynamic : UseZip64.Off
                };

                //Read the license file from the zip file (if there is one); keep in mind that it may not be a file from the zip if there was a local license issue(see ManifestBuilder.GetFileStreamFromLicenseOrZip)
                Stream licenseDataStream = DeserializeFromZip(zipArchive, Constants.LicenseSourceFilename);
                // When the license entry is missing, encrypted or not a file, the stream is null
                // and the load is skipped, so the null check below rejects the package if no
                // license has been loaded.
                if (licenseDataStream != null)
                    UserLicense.Load(licenseDataStream, ref _zipLicense);
                if (_zipLicense == null)
                {
                    OnUsbUpdateError("Invalid license file in update package");
                    return false;
                }

                // Free space is checked before anything is extracted; false means the user
                // declined the free space prompt.
                if (!CheckForFreeSpace())
                    return false;

                // Three license cases are handled. A matching full serial refreshes the stored
                // license. A device holding only a partial serial that the package serial ends
                // with gets upgraded, e.g. device "1234" and package "AB-1234". Anything else is
                // rejected unless either side is a super license. SaveLicense never stores a super
                // license, so a super-license package passes without replacing the device license.
                if (_license.HasFullSerialNumber && _license.SerialNumber == _zipLicense.SerialNumber)
                    SaveLicense(_zipLicense);
                else if (_license.HasPartialSerialNumber && _zipLicense.SerialNumber.EndsWith(_license.SerialNumber))
                {
                    Log.Warn("Upgrading old license file with last four of serial number {0} to have full serial {1} from zip update package {2}.", _license.SerialNumber, _zipLicense.SerialNumber, _currentZipFilePath);
                    SaveLicense(_zipLicense);
                }
                else if (!_zipLicense.IsSuperLicense && !_license.IsSuperLicense)
                {
                    OnUsbUpdateError("The update file is not intended for this device.  Remove the USB Flash Drive and press OK to continue.");
                    return false;
                }

                // An expired subscription in the package license stops the install before any
                // entry is extracted.
                if (!_zipLicense.HasActiveLicense)
                {
                    OnUsbUpdateError("Either your update subscription has expired or zip update package was created before your subscription had renewed.  Please download update package again after ensuring your update subscription is active.");
                    return false;
                }

                //Next, turn the Manifest in the zip file into a Manifest instance to use subsequently
                Stream manifestDataStream = DeserializeFromZip(zipArchive, UpdaterConstants.ManifestFileName);
                // A missing or unreadable manifest ends the install with false and no message
                // shown.
                Manifest manifest = null;
                if (manifestDataStream != null)
                    manifest = Manifest.Load(manifestDataStream);
                if (manifest == null)
                    return false;

                // The manifest's Size is the expected extracted total used for the progress
                // percentage.
                _estimatedZipArchiveExtractedSize = manifest.Size;
                foreach (ZipEntry entry in zipArchive)
                {
                    // Each entry gets up to three attempts; the && chain stops at the first
                    // attempt that returns true. A failed attempt zeroes the entry's progress, so
                    // retries do not double count. An entry whose name resolves outside the temp
                    // folder fails all three attempts and aborts the whole package.
                    if (ExtractZipFileEntry(entry, zipArchive, Constants.TempDir) == false && ExtractZipFileEntry(entry, zipArchive, Constants.TempDir) == false && ExtractZipFileEntry(entry, zipArchive, Constants.TempDir) == false)
                    {
                        OnUsbUpdateError("Unable to complete the update process.  Please try downloading the update package again, or try using a different USB thumb drive.");
                        return false;
                    }

                    // The destination comes from the manifest and is empty when the entry is not
                    // listed there; lowercasing makes the folder tests below case-insensitive.
                    string loweredTargetPath = GetTargetPathFromManifest(manifest, entry.Name).ToLower();
                    // Only files bound for one of these chart folders are deployed right away. The
                    // continue skips the deploy, but the extracted file stays in the temp folder
                    // and is deployed by DeployRemainingFiles after the loop.
                    if (string.IsNullOrEmpty(loweredTargetPath)
                        || (!loweredTargetPath.Contains(@"\sectionals\")
                            && !loweredTargetPath.Contains(@"\charts\")
                            && !loweredTargetPath.Contains(@"\lowenroute\")
                            && !loweredTargetPath.Contains(@"\tac\")
                            && !loweredTargetPath.Contains(@"\wac\")
                            && !loweredTargetPath.Contains(@"\aptdiagrams\")
                            && !loweredTargetPath.Contains(@"\aptimages\")
                            && !loweredTargetPath.Contains(@"\enrhigh\")
                            && !loweredTargetPath.Contains(@"\enrlow\")
                            && !loweredTargetPath.Contains(@"\vfrsec\")
                            && !loweredTargetPath.Contains(@"\vfrtac\")
                            && !loweredTargetPath.Contains(@"\vfrwac\")))
                    {
                        //not a certain folder for wholesale recycling, skip this file extraction
                        continue;
                    }

                    // Only the new-layout folder names trigger the wipe, which deletes the
                    // old-layout Sectionals, LowEnroute, TAC and WAC folders from the card root
                    // before that first file is deployed. A leading old-layout chart file neither
                    // triggers the wipe nor clears the flag.
                    if (isFirstPackageFile)
                    {
                        if (loweredTargetPath.Contains(@"\enrlow\")
                            || loweredTargetPath.Contains(@"\enrhigh\")
                            || loweredTargetPath.Contains(@"\vfrsec\")
                            || loweredTargetPath.Contains(@"\vfrtac\")
                            || loweredTargetPath.Contains(@"\vfrwac\"))
                        {
                            //assume zip file has been read successfully to get to this point, just clear these folders since their files will probably all be recreated
                            isFirstPackageFile = false;
                            PathUtility.TryDeleteDirectory(Constants.SDCard + "Sectionals\\");
                            PathUtility.TryDeleteDirectory(Constants.SDCard + "LowEnroute\\");
                            PathUtility.TryDeleteDirectory(Constants.SDCard + "TAC\\");
                            PathUtility.TryDeleteDirectory(Constants.SDCard + "WAC\\");
                        }
                    }

                    // Deploying moves the file out of the temp folder, so temp space is released
                    // entry by entry. The free space check after each file stops the package if
                    // the user declines the prompt.
                    DeployFile(manifest, Path.Combine(Constants.TempDir, entry.Name), false);
                    if (!CheckForFreeSpace())
                        return false;
                }

                //Now deploy files as usual (files only, manifest, meta, date checked, etc), the new way from the expanded zip file content
                StatusForm.ShowStatusPanel();
                StatusForm.SetStatusText("Deploying final files");
                DeployRemainingFiles(manifest, true);

                // Closing the underlying stream releases the handle on the package file so it can
                // be deleted below.
                fileStream.Close();

                StatusForm.SetStatusText("Deleting ZIP package");
                // A failed delete is ignored; the update still counts as complete.
                try
                {
                    File.Delete(zipFilePath);
                }
                catch
                {
                }

                NotifyUser("Update Complete.", "Update Complete");
            }
            catch (Exception ex)
            {
                // On any exception, both the archive and the stream are closed so the package is
                // not left open. The message reports bytes extracted so far and the failure count.
                if (zipArchive != null)
                    zipArchive.Close();
                if (fileStream != null)
                    fileStream.Close();
                OnUsbUpdateError("Failed to update from zip update archive {0} (after extracting {1} bytes and failing to extract {2} files) due to exception: {3}.", _currentZipFilePath, _progressForZipArchive, _failedFileFromZipUpdateCount, ex);
                return false;
            }

            // Even after the loop finishes without an exception, a non-zero failure count makes
            // the package fail.
            if (_failedFileFromZipUpdateCount > 0)
            {
                OnUsbUpdateError("Failed to extract {0} files from zip update archive {1}.", _failedFileFromZipUpdateCount, _currentZipFilePath);
                return false;
            }

            return true;
        }

        private bool LoadZipLicense(Stream stream)
        {
            return UserLicense.Load(stream, ref _zipLicense);
        }

        /// <summary>
        /// Reads a named entry fully into a new memory stream rewound to position 0. The result is
        /// null when the entry is missing, is not a file, is encrypted, or uses an unsupported
        /// compression method. Passing a null stream makes ExtractZipFileEntryToStream allocate one
        /// sized to the entry.
        /// </summary>
        private Stream DeserializeFromZip(ZipFile zipArchive, string fileName)
        {
            Stream result = null;
            ExtractZipFileEntryToStream(zipArchive, zipArchive.GetEntry(fileName), ref result);
            return result;
        }

        /// <summary>
        /// The message is always passed through string.Format, even when no arguments are given, so
        /// any literal brace in a message must be doubled. The text is logged as an error and shown
        /// to the user.
        /// </summary>
        private void OnUsbUpdateError(string message, params object[] messageFormatArgs)
        {
            var errorMessage = string.Format(message, messageFormatArgs);
            Log.Error(errorMessage);
            NotifyUser(errorMessage, "Failed / Incomplete Update from USB Drive");
        }

        /// <summary>
        /// Writes one entry to targetFolder plus the entry name and returns false on any exception
        /// or when the name would escape the folder. On success the entry's final byte count is
        /// added to the archive total; on failure the entry count is zeroed so the failed bytes are
        /// not counted.
        /// </summary>
        private bool ExtractZipFileEntry(ZipEntry entry, ZipFile zipArchive, string targetFolder)
        {
            Stream outputStream;
            try
            {
                PathUtility.EnsureDirectoryExistsForFilePath(targetFolder); //ensures temp folder is created if not already

                // Example: targetFolder "\Temp" and entry "..\a.bin" combine to a path that
                // resolves to "\a.bin", which IsPathInsideFolder rejects.
                var outputPath = Path.Combine(targetFolder, entry.Name);
                if (!IsPathInsideFolder(outputPath, targetFolder))
                {
                    _progressForZipEntry = 0;
                    return false;
                }

                //Unzip file to the temp folder
                using (outputStream = File.Create(outputPath))
                    ExtractZipFileEntryToStream(zipArchive, entry, ref outputStream);

                // At this point _progressForZipEntry holds the last processed count reported for
                // this entry by the copy callback.
                _progressForZipArchive += _progressForZipEntry;
                return true;
            }
            catch (Exception)
            {
            }

            _progressForZipEntry = 0;
            return false;
        }

        /// <summary>
        /// Resolves both paths with GetFullPath and appends exactly one separator to the folder
        /// before the prefix test, so "C:\Temp2\x" is not accepted as inside "C:\Temp". The
        /// comparison ignores case, and an empty folder means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string filePath, string folder)
        {
            var baseFolder = string.IsNullOrEmpty(folder) ? "." : folder;
            var fullFolder = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false and leaves outputStream untouched for a null entry, a directory entry, an
        /// unsupported compression method or an encrypted entry. When the caller passes null, a
        /// memory stream sized to the entry's length is created and returned through the ref.
        /// </summary>
        private bool ExtractZipFileEntryToStream(ZipFile zipArchive, ZipEntry entry, ref Stream outputStream)
        {
            if (entry == null || !entry.IsFile || !entry.IsCompressionMethodSupported() || entry.IsCrypted)
                return false; //could not get file

            Stream input = zipArchive.GetInputStream(entry);
            if (outputStream == null)
                outputStream = StreamUtility.GetMemoryStreamWithBufferAccess(entry.Size);
            // The copy reports progress to OnUnzipProgressUpdate, which drives the progress bar
            // for this entry.
            StreamUtility.CopyStream(input, outputStream, OnUnzipProgressUpdate, entry, entry.Name);
            // Only memory streams are rewound so callers can read them from the start; file
            // streams are left at their end and closed by the caller.
            if (outputStream is MemoryStream)
                outputStream.Position = 0;

            return true;
        }

        /// <summary>
        /// progress.Processed is the byte count for the current entry only; UpdateProgressBar adds
        /// the archive total.
        /// </summary>
        private void OnUnzipProgressUpdate(object senderZipEntry, ProgressEventArgs progress)
        {
            UpdateProgressBar(progress.Processed);
        }

        /// <summary>
        /// Percent is (current entry bytes + completed entry bytes) / estimated size × 100,
        /// truncated and clamped to 0–100. Example: an estimate of 1,000,000, a completed total of
        /// 400,000 and an entry at 150,000 give 55%. When no estimate is set, the entry count is
        /// not recorded either, so the archive total does not grow.
        /// </summary>
        private void UpdateProgressBar(long bytesProcessedForEntry)
        {
            int percentComplete = 0;
            if (_estimatedZipArchiveExtractedSize > 0)
            {
                //think in terms of how many MB of compressed data is processed out of the total compressed archive file floated arond as update package
                _progressForZipEntry = bytesProcessedForEntry;
                double progressRatio = ((double)_progressForZipEntry + (double)_progressForZipArchive) / (double)_estimatedZipArchiveExtractedSize;
                percentComplete = (int)(progressRatio * 100);
                if (percentComplete > 100)
                    percentComplete = 100;
                else if (percentComplete < 0)
                    percentComplete = 0;
            }

            // StatusForm is null outside a Perform call, because their finally blocks clear it.
            if (StatusForm != null)
                StatusForm.SetPercentDone(percentComplete);
        }

        public void TestDownloading()
        {
            Downloader.DownloadFileTest("http://192.168.1.7/tafs2.bin", "\\sdmmcdisk\\temp\\temp.bin");

            var dt = new FileInfo("\\sdmmcdisk\\temp\\temp.bin").LastWriteTime;
            MessageBox.Show(dt.ToString());

            var testTime = new DateTime(1943, 01, 01, 8, 0, 0);

            dt = new FileInfo("\\sdmmcdisk\\temp\\temp.bin").LastWriteTime;
            MessageBox.Show(dt.ToString());
        }

        /// <summary>
        /// Holds the selector dialog only while it is open and is cleared to null after it closes;
        /// DeployFile and CheckForFreeSpace check it for null before use.
        /// </summary>
        public static UpdateSelectorForm SelectorForm;
        /// <summary>
        /// Created at the start of PerformUpdate and PerformLocalUpdate and closed, disposed and
        /// nulled in their finally blocks; most methods here use it without a null check.
        /// </summary>
        public static StatusForm StatusForm;
        /// <summary>
        /// Device license used for serial checks, group filtering and URLs; SaveLicense replaces it
        /// when a new license is stored.
        /// </summary>
        UserLicense _license;
        UserLicense _updateLicense;
        /// <summary>
        /// Set by CancelUpdate and checked after each download and after the selector dialog closes
        /// to end the run as cancelled.
        /// </summary>
        bool _cancelRequested;
        /// <summary>
        /// Chosen by the user when the downloaded license allows beta access; it adds beta=1 to
        /// manifest and file URLs.
        /// </summary>
        bool _betaMode;
        /// <summary>
        /// Set only for serials starting with "fm" on drives above the size threshold; it adds a
        /// high-resolution flag to file download URLs.
        /// </summary>
        bool _highRes = false;

        /// <summary>
        /// Runs an update from fixed local folders through UpdateFromLocal, using the license
        /// passed in instead of loading one, with no choice between USB and internet sources.
        /// </summary>
        public bool PerformLocalUpdate(UserLicense license)
        {
            StatusForm = new StatusForm();
            StatusForm.Show();
            _license = license;

            try
            {
                StatusForm.SetStatusText("Checking SD card");
                if (StatusForm.CancelRequested)
                    return false;

                // Without SD card content there is nothing to update, so the user is told and the
                // method returns false.
                if (Constants.HasSDCardContent == false)
                {
                    NotifyUser("SD Card not found. Please ensure SD Card is firmly inserted and try again.", "SD Card Not Found");
                    return false;
                }

                // On a PC the user must confirm the detected drive; answering No aborts before
                // anything is touched.
                if (Constants.IsPC && MyMessageBox.ShowDialog(StatusForm, "SD Card found at " + Constants.SDCard + "\r\nDo you wish to update this drive?", "Confirm update location", MyMessageBoxButtons.YesNo) == DialogResult.No)
                    return false;

                StatusForm.SetStatusText("Preparing Temp folder");
                if (StatusForm.CancelRequested)
                    return false;

                //Pre-create working temp folder to improve security
                CleanTempFolder();
                return UpdateFromLocal();
            }
            finally
            {
                StatusForm.Close();
                StatusForm.Dispose();
                StatusForm = null;
            }
        }

        /// <summary>
        /// Main entry point. ejectNeeded tells the caller whether the card sits on a removable
        /// drive on a PC. Returns false on any failure or cancel. A None selection falls through to
        /// the final return and yields true, as does a completed zip or local pass.
        /// </summary>
        public bool PerformUpdate(out bool ejectNeeded)
        {
            StatusForm = new StatusForm();
            StatusForm.Show();

            // As an out parameter, ejectNeeded must be assigned before the first return below.
            ejectNeeded = false;
            try
            {
                StatusForm.SetStatusText("Checking SD card");
                if (StatusForm.CancelRequested)
                    return false;

                if (Constants.HasSDCardContent == false)
                {
                    NotifyUser("SD Card not found. Please ensure SD Card is firmly inserted and try again.", "SD Card Not Found");
                    return false;
                }

                if (Constants.IsPC && MyMessageBox.ShowDialog(StatusForm, "SD Card found at " + Constants.SDCard + "\r\nDo you wish to update this drive?", "Confirm update location", MyMessageBoxButtons.YesNo) == DialogResult.No)
                    return false;

                // On the device itself, the SD card license is validated against the app and flash
                // directories before loading it.
                if (Constants.IsPC == false)
                    LicenseManager.ValidateSD(Constants.AppDir, Constants.FlashDir);

                StatusForm.SetStatusText("Loading & testing license");
                if (StatusForm.CancelRequested)
                    return false;

                // LoadLicense fills _license, which every later step relies on for serial checks.
                if (LoadLicense() == false)
                {
                    NotifyUser("Unable to load device license, please contact Northwind Avionics support for assistance", "Error");
                    return false;
                }

                StatusForm.SetStatusText("Preparing Temp folder");
                if (StatusForm.CancelRequested)
                    return false;

                if (Constants.IsPC)
                    ejectNeeded = PathUtility.IsPathOnRemovableDrive(Constants.SDCard);
                else
                    ejectNeeded = false;

                //Pre-create working temp folder to improve security
                CleanTempFolder();

                var zipFiles = new List<string>();
                UPDATE_METHOD method;
                // On a PC only the internet method exists, so no selection is shown and zipFiles
                // stays empty.
                if (Constants.IsPC)
                    method = UPDATE_METHOD.Internet; //skip choice because no other method supported
                else
                    method = SelectUpdateMethod(out zipFiles);

                if (method == UPDATE_METHOD.Internet)
                    return UpdateFromInternet();

                if (method == UPDATE_METHOD.Zip)
                {
                    // Packages are installed in the sorted list order, and the first failure stops
                    // the loop; packages installed earlier stay in place.
                    foreach (var zipFile in zipFiles)
                    {
                        var zipSucess = InstallUpdateFromZipPackage(zipFile);
                        if (!zipSucess)
                            return false; //errors have been shown to user
                    }
                }
            }
            finally
            {
                StatusForm.Close();
                StatusForm.Dispose();
                StatusForm = null;
            }

            return true;
        }

        /// <summary>
        /// Decides the source. With no packages and online, the form offers internet only. With
        /// packages and not online, zip is used without asking. With both, the user chooses. Every
        /// other case shows a message and returns None. zipFiles is filled only when zip is a
        /// possible outcome.
        /// </summary>
        private UPDATE_METHOD SelectUpdateMethod(out List<string> zipFiles)
        {
            zipFiles = new List<string>();

            var zipFileList = new List<string>();
            zipFileList = GetZipUpdateOptions();
            // The connection status is read once and drives every branch below.
            var internetStatus = Downloader.GetInternetConnectionStatus();

            if (internetStatus != Downloader.INTERNET_STATUS.Unavailable)
            {
                StatusForm.SetStatusText("Checking Internet access...");
                if (StatusForm.CancelRequested)
                    return UPDATE_METHOD.None;

                if (internetStatus == Downloader.INTERNET_STATUS.Online)
                    StatusForm.SetStatusText("Checking Internet access...Online");
                else
                    StatusForm.SetStatusText("Checking Internet access...Offline");
            }

            if (StatusForm.CancelRequested)
                return UPDATE_METHOD.None;

            // sel is never changed, so every fall-through case below returns None after its
            // message.
            var sel = UPDATE_METHOD.None;
            if (zipFileList.Count == 0 && internetStatus == Downloader.INTERNET_STATUS.Online)
            {
                StatusForm.SetStatusText("Preparing for Internet Update");
                if (StatusForm.CancelRequested)
                    return UPDATE_METHOD.None;

                return StatusForm.GetSelectedMethod(false, true);
            }

            if (zipFileList.Count > 0 && internetStatus != Downloader.INTERNET_STATUS.Online)
            {
                zipFiles = zipFileList;
                return UPDATE_METHOD.Zip;
            }

            if (zipFileList.Count > 0 && internetStatus == Downloader.INTERNET_STATUS.Online)
            {
                StatusForm.SetStatusText("Select preferred update mode:");
                if (StatusForm.CancelRequested)
                    return UPDATE_METHOD.None;

                zipFiles = zipFileList;
                return StatusForm.GetSelectedMethod(true, true);
            }

            // Without internet: a PC with no USB directories gets a connection message, and a
            // device is offered the WiFi wizard when it is installed or told no package was found.
            // When USB directories exist, the user is told no package was on the drive or card.
            if (internetStatus == Downloader.INTERNET_STATUS.Unavailable)
            {
                if (Constants.UsbDirs.Length == 0)
                {
                    if (Constants.IsPC == true)
                    {
                        MyMessageBox.ShowDialog(StatusForm, "Unable to access the lorriRo Servers. Please ensure your computer is connected to the Internet and try again.", "Internet Not Setup", MyMessageBoxButtons.OK);
                    }
                    else
                    {
                        if (File.Exists(@"\ResidentFlash\Apps\WifiConfig.exe"))
                        {
                            if (MyMessageBox.ShowDialog(StatusForm, "Device is not currently connected to the internet. Would you like to run the WiFi Connection Wizard?\r\nNote, it may be necessary to reboot your device after setting up a new wifi connection.", "Internet Not Setup", MyMessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                Process.LaunchApp(@"\ResidentFlash\Apps\WifiConfig.exe", "", false);
                            }
                        }
                        else
                        {
                            NotifyUser("Unable to perform update; an update package has not been found.\r\n\r\nVisit http://www.northwindavionics.example/updates.aspx for instructions on\r\nupdating this GPS.", "Update File Not Found");
                        }
                    }
                }
                else
                {
                    NotifyUser("An update package was not found on the Flash Drive or SD Card.\r\n\r\nVisit http://www.northwindavionics.example/updates.aspx for instructions on\r\nupdating this GPS.", "Update File Not Found");
                }
            }
            else if (internetStatus == Downloader.INTERNET_STATUS.Proxy)
            {
                NotifyUser("Internet connection via proxy server is not supported", "No Internet Access");
            }
            else if (internetStatus == Downloader.INTERNET_STATUS.Offline)
            {
                NotifyUser("Unable to access the Internet, cannot perform update at this time.\r\nPlease ensure you are properly connected to the Internet and try again.", "No Internet Access");
            }
            return sel;
        }
        
        /// <summary>
        /// Internet update flow: ensure a full serial, confirm the server is reachable, and
        /// download and check the account license. It then picks the manifest version from the
        /// installed software, downloads the server manifest, handles a v9 upgrade when needed, and
        /// shows the selector with the changes.
        /// </summary>
        private bool UpdateFromInternet()
        {
            bool savedLicense = false;

            StatusForm.SetStatusText("Connecting to server...");
            if (StatusForm.CancelRequested)
                return false;

            //Before we look for a manifest we need a full serial number in our license
            if (_license.HasFullSerialNumber == false)
            {
                StatusForm.SetStatusText("Connecting to server...error");
                if (StatusForm.CancelRequested)
                    return false;

                // On a PC the user can type the full serial. It is written to a new license file
                // and reloaded, and savedLicense records that so the file can be removed if the
                // server rejects it.
                if (Constants.IsPC)
                {
                    var fullSerial = lorriRo.DialogForms.GetSerialWindows.GetFullSerialNumber(_license.SerialNumber);
                    if (String.IsNullOrEmpty(fullSerial))
                        return false;

                    savedLicense = true;
                    LicenseManager.CreateLicFile(UserLicense.SDLicense, fullSerial);
                    LoadLicense();
                }
                else
                {
                    NotifyUser("The License File on this device of a legacy format, and not linked to an online account." + "\r\n" + "You must first perform a USB update to install the latest license file, then this update procedure should work."
                        + "\r\n\r\nCurrent Serial Number: " + _license.SerialNumber, "Legacy License Error");
                    return false;
                }
            }

            //We have a guid serial number - however we shouldn't expect the device to have working internet yet.  Start by running a web call to the server - if successful we can continue
            //if unsucessful we need to prompt the user to get the device connected again.  Anything else needs to be handled manually
            Exception thrownEx;
            var gotInternetConnection = TestInternetConnection(out thrownEx); //will do a few retries with reasonable delays to ensure it's really not connected
            if (gotInternetConnection == false)
            {
                if (thrownEx != null)
                {
                    //the device may not detect internet access for a while when just setup, even with multiple timeout length tries - therefore only say the 
                    //device isn't connected if no exception was thrown, if we couldn't run the website test due to exception wait until later to check with the account server
                    NotifyUser("Unable to access lorriRo servers.  Please confirm you are properly attached to the Internet, or try again later.", "Internet not yet connected");
                    return false;
                }

                // When a desktop browser exists at this fixed path, the access test page is opened
                // so a hotspot login can be completed; the method still returns false, and the
                // user must start the update again.
                var iExplore = @"C:\Program Files (x86)\Internet Explorer\iExplore.exe";
                if (File.Exists(iExplore))
                {
                    NotifyUser("Unable to access lorriRo servers.  Additional login information may be required.  A browser will be opened to confirm your Internet access.  When done close the browser and select the Update option again.", "Internet not yet connected");
                    Process.LaunchApp(iExplore, "http://www.northwindavionics.example/accesstest.htm", false);                
                }
                else
                {
                    string msg;
                    // The device message adds that its OS cannot handle hotspot logins; the PC
                    // message omits that part.
                    if (!Constants.IsPC)
                    {
                        msg = "Unable to access lorriRo servers.  Please confirm you are properly attached to the Internet.\r\nNote: It is possible this WiFi connection requires additional login information (which is common at some public hot-spots, hotels, etc).  This device does not have the latest OS required to support this capability.  If you suspect this is why your device is unable to connect please contact Northwind Avionics support for help upgrading your unit.";
                    }
                    else
                    {
                        msg = "Unable to access lorriRo servers.  Please confirm you are properly attached to the Internet.\r\nNote: It is possible this WiFi connection requires additional login information (which is common at some public hot-spots, hotels, etc).";
                    }
                    NotifyUser(msg, "Internet not yet connected");
                }

                return false;
            }

            //Great–we have an internet connection; we don't need to use information from our SD card – we can just go and get it from the serial number, via the website
            UserLicense license;
            // The template's [serial] placeholder is replaced with the device serial to form the
            // license request URL.
            var licenseDownloadUrl = UpdaterConstants.LicenseFileRequestUrl.Replace("[serial]", _license.SerialNumber);
            // A false return means the license could not be fetched at all; server-side outcomes
            // arrive in the license's ErrorCode instead.
            if (Downloader.DownloadLicenseFromServer(licenseDownloadUrl, _license.SerialNumber, out license) == false)
            {
                StatusForm.SetStatusText("Connecting to server...error");
                if (StatusForm.CancelRequested)
                    return false;

                NotifyUser("Unable to download account information.\r\nPlease ensure you are properly connected to the Internet, or try again later.", "Download Error");
                return false;
            }

            // Each error code has its own message. Setting the status text and checking cancel
            // first lets the user abort before the dialog appears.
            if (license.ErrorCode != UserLicense.UserLicenseError.None)
            {
                if (license.ErrorCode == UserLicense.UserLicenseError.NoLicenseFound)
                {
                    StatusForm.SetStatusText("Connecting to server...error");
                    if (StatusForm.CancelRequested)
                        return false;

                    NotifyUser("An online account linked to this device was not found.\r\nIf you have an activiation code please register your device at www.northwindavionics.example.\r\nOtherwise contact Northwind Avionics support to register your device.", "Account not found");
                }
                else if (license.ErrorCode == UserLicense.UserLicenseError.MultipleLicensesFound)
                {
                    StatusForm.SetStatusText("Connecting to server...error");
                    if (StatusForm.CancelRequested)
                        return false;

                    NotifyUser("There are multiple accounts associated with this serial number.\r\nPlease contact Northwind Avionics support to resolve this issue.", "Download Error");
                }
                else if (license.ErrorCode == UserLicense.UserLicenseError.DisplayUsersServerErrorMessage)
                {
                    StatusForm.SetStatusText("Connecting to server...error");
                    if (StatusForm.CancelRequested)
                        return false;

                    NotifyUser(license.ErrorDescription, "Unable to Update");
                }
                else
                {
                    StatusForm.SetStatusText("Connecting to server...error");
                    if (StatusForm.CancelRequested)
                        return false;

                    NotifyUser("Error downloading account information.\r\nPlease try again later.\r\nException Thrown", "Download Error");
                }

                //remove guid prepped license created
                if (savedLicense)
                    File.Delete(UserLicense.SDLicense);

                return false;
            }

            // An expiry date present means an expired subscription, and the PC may open the
            // renewal page; no date means the account never had one.
            if (license.HasActiveLicense == false)
            {
                if (license.ExpDate != null)
                {
                    if (Constants.IsPC)
                    {
                        if (MyMessageBox.ShowDialog(StatusForm, "Your data subscription expired on " + license.ExpDate.Value.ToShortDateString() + ".  Would you like to renew now?", "Renew Subscription?", MyMessageBoxButtons.YesNo) == DialogResult.Yes)
                            System.Diagnostics.Process.Start("https://shop.northwindavionics.example/shop-t136/subscriptions.aspx");
                    }
                    else
                    {
                        NotifyUser("Your data subscription expired on " + license.ExpDate.Value.ToShortDateString() + "\r\n\r\n" + "Please go to www.northwindavionics.example to update your subscription, then try again.", "License Expired");
                    }
                }
                else
                {
                    NotifyUser("Your online account does not have a data subscription.\r\n\r\nPlease go to www.northwindavionics.example to purchase a subscription, then try again.", "License Not Found");
                }

                return false;
            }

            StatusForm.SetStatusText("Connecting to server...Done");
            if (StatusForm.CancelRequested)
                return false;

            // The downloaded license is stored and becomes _license unless it is a super license,
            // so later IFR filtering in GetChangesManifest uses the server's view.
            SaveLicense(license);

            //Check for access to beta data before showing any update options (although neither option is offered beta data is available to be downloaded
            if (license.AllowBetaAccess)
            {
                // Yes corresponds to the "Beta" button label, which turns on beta URLs for the
                // manifest and every file.
                if (MyMessageBox.ShowDialog(null, "Your login has been granted beta access; please select which dataset to use for this update.", "Beta?", MyMessageBoxButtons.YesNo, PopupLocation.Center, "Beta", "Production") == DialogResult.Yes)
                    _betaMode = true;
            }

            StatusForm.SetStatusText("Syncing kinipity pins");

            StatusForm.SetStatusText("Downloading file manifest");
            if (StatusForm.CancelRequested)
                return false;

            // The default manifest version is 3. Otherwise it comes from the major version at the
            // start of SoftwareVersion.txt: 7 or lower gives 1, 8 gives 2, and higher gives 3.
            // Example: "8.2.1" has its dot at index 1, so "8" parses to 8 and manVer becomes 2. A
            // parse failure or a missing dot keeps 3.
            var manVer = 3;
            var fw = Path.Combine(Constants.SDCard, @"navi\SoftwareVersion.txt");
            if (File.Exists(fw))
            {
                //determine server manifest package to request based upon currently installed version (if upgrading from soure, if no manifest file assume correct version number)
                try
                {
                    var firstLine = TextUtility.ReadFirstLine(fw);
                    if (firstLine.IndexOf(".") > 0)
                    {
                        var majorSoftwareVersion = firstLine.Substring(0, firstLine.IndexOf("."));
                        var verNum = Int32.Parse(majorSoftwareVersion);
                        if (verNum <= 7)
                            manVer = 1;
                        else if (verNum <= 8)
                            manVer = 2;
                        else
                            manVer = 3;
                    }
                }
                catch
                {
                }
            }
            // Query flags are appended to the manifest URL. Example: manVer 2, beta mode and an
            // "mb" serial give "?manver=2&beta=1&noradar=1".
            var manifestRequestUrl = UpdaterConstants.ServerManifestRequestUrl;
            manifestRequestUrl += "?manver=" + manVer;
            if (_betaMode)
                manifestRequestUrl += "&beta=1";
            if (license.SerialNumber.ToLower().StartsWith("mb"))
                manifestRequestUrl += "&noradar=1";
            if (license.SerialNumber.ToLower().StartsWith("fm"))
            {
                // Free space info is refreshed so DriveSize reflects the card currently in use
                // before the high-resolution decision.
                lorriRo.DialogForms.FreeSpace.Instance.UpdateDiskFreeSpace(Constants.SDCard);
                if (lorriRo.DialogForms.FreeSpace.Instance.DriveSize > 13000000000)
                {
                    _highRes = true;
                    manifestRequestUrl += "&highres=1";
                }
            }
            bool isDefaultManifest;
            Manifest serverManifest;
            serverManifest = Manifest.DownloadManifestFromServer(manifestRequestUrl, out isDefaultManifest);

            if (serverManifest == null)
            {
                NotifyUser("Failed to get available updates list from the server.", "Internet Update Check Failed");
                return false;
            }

            StatusForm.SetStatusText("Comparing server and device, finding updates");
            if (StatusForm.CancelRequested)
                return false;

            // The local manifest is built in the same format version as the one requested from the
            // server, so the component comparison lines up.
            var localManifest = ManifestBuilder.BuildManifestForInstall(manVer);

            //Check for upgrade issue?
            if (manVer < 3 && V9UpgradeRequired(localManifest, _betaMode))
            {
                UpgradingToV9 = true;
                return PerformV9Upgrade(localManifest);
            }
            if (manVer < 3 && UserWantsV9Upgrade(localManifest, _betaMode))
            {
                UpgradingToV9 = true;
                return PerformV9Upgrade(localManifest);
            }

            UpgradingToV9 = false;
            // Builds a manifest holding only the groups and components that differ from the local
            // install.
            var updateManifest = GetChangesManifest(localManifest, serverManifest);
            if (updateManifest.ComponentGroups.Count == 0)
            {
                NotifyUser("Nothing to download, your device is completely up to date", "Nothing to update");
                return true;
            }

            StatusForm.SetStatusText("Preparing to perform update");
            if (StatusForm.CancelRequested)
                return false;

            // The status form is hidden while the modal selector runs with this updater.
            // Afterwards _cancelRequested tells whether the run ended in cancellation.
            StatusForm.Hide();
            SelectorForm = new UpdateSelectorForm();
            SelectorForm.ShowDialog(null, this, localManifest, updateManifest, serverManifest);
            SelectorForm.Close();
            SelectorForm.Dispose();
            SelectorForm = null;
            StatusForm.SetStatusText("");
            StatusForm.Show();

            if (_cancelRequested)
            {
                NotifyUser("Update Cancelled.", "Update Cancelled");

                return false;
            }

            NotifyUser("Update Complete.", "Update Complete");

            return true;
        }

        /// <summary>
        /// Tries timeouts of 1, 2 and 5 seconds. If the last of these got a non-matching page
        /// without an exception, it reports offline at once; otherwise it makes a final 10-second
        /// attempt. thrownEx reflects only the last attempt, which UpdateFromInternet uses to
        /// choose its message.
        /// </summary>
        static bool TestInternetConnection(out Exception thrownEx)
        {
            bool gotUnexpectedResult; 

            //will retry a few times a've found that internet access takes time after being setup if internet was not up before
            if (TestInternetConnection(1000, out thrownEx, out gotUnexpectedResult))
                return true;
            if (TestInternetConnection(2000, out thrownEx, out gotUnexpectedResult))
                return true;
            if (TestInternetConnection(5000, out thrownEx, out gotUnexpectedResult))
                return true;
            if (thrownEx == null && gotUnexpectedResult == true)
                return false; //went all the way through the retry list without a valid response, go ahead and be done and return saying the internet is down because we don't get errors with these good retry wait times
            return TestInternetConnection(10000, out thrownEx, out gotUnexpectedResult); 
        }

        /// <summary>
        /// A page containing the marker text counts as connected. Any other non-empty text, such as
        /// a hotspot login page, sets gotUnexpectedResult, and an exception is returned through
        /// thrownEx rather than thrown.
        /// </summary>
        static bool TestInternetConnection(int timeoutMills, out Exception thrownEx, out bool gotUnexpectedResult)
        {
            thrownEx = null;
            gotUnexpectedResult = false;
            string accessTestResultText;
            try
            {
                accessTestResultText = Downloader.DownloadFileText("http://www.northwindavionics.example/accesstest.htm", timeoutMills);
                if (accessTestResultText != null && accessTestResultText.Contains("SITEACCESSOKAY"))
                {
                    return true;
                }
                if (accessTestResultText.Length > 0)
                {
                    gotUnexpectedResult = true;
                }
            }
            catch (Exception e)
            {
                thrownEx = e;
            }
            return false;
        }

        /// <summary>
        /// Requests the manifest version 3 server manifest regardless of the installed version,
        /// diffs it against the local manifest with v8-to-v9 name mapping, and runs the selector's
        /// v9 upgrade mode. The high-resolution flag is not added to this manifest request.
        /// </summary>
        private bool PerformV9Upgrade(Manifest localManifest)
        {
            var manifestRequestUrl = UpdaterConstants.ServerManifestRequestUrl;
            manifestRequestUrl += "?manver=3";
            if (_betaMode)
                manifestRequestUrl += "&beta=1";
            // _license is checked for null before its serial prefix decides the noradar flag.
            if (_license != null && _license.SerialNumber.ToLower().StartsWith("mb"))
                manifestRequestUrl += "&noradar=1";
            bool isDefaultManifest;
            Manifest serverManifest = Manifest.DownloadManifestFromServer(manifestRequestUrl, out isDefaultManifest);
            if (serverManifest == null)
            {
                NotifyUser("Failed to get available updates list from the server.", "Internet Update Check Failed");
                return false;
            }
            Manifest updateManifest = GetChangesManifestForV9Upgrade(localManifest, serverManifest);

            StatusForm.SetStatusText("Preparing to perform update");
            if (StatusForm.CancelRequested)
                return false;

            StatusForm.Hide();
            SelectorForm = new UpdateSelectorForm();
            SelectorForm.PerformV9Upgrade(null, this, localManifest, updateManifest, serverManifest);
            SelectorForm.Close();
            SelectorForm.Dispose();
            SelectorForm = null;
            StatusForm.SetStatusText("");
            StatusForm.Show();

            if (_cancelRequested)
            {
                NotifyUser("Update Cancelled.", "Update Cancelled");

                return false;
            }
            NotifyUser("Update Complete.", "Update Complete");
            return true;
        }

        /// <summary>
        /// Downloads an optional release message; a response containing "file not found" means no
        /// upgrade is offered. Otherwise the message is shown and Yes accepts the upgrade.
        /// </summary>
        private bool UserWantsV9Upgrade(Manifest localManifest, bool useBeta)
        {
            var urlfile = UpdaterConstants.DownloadUrl;
            // The download URL template's three placeholders are filled to point at the release
            // message file in the navi component.
            urlfile = urlfile.Replace("[groupname]", "navi");
            urlfile = urlfile.Replace("[filename]", "v9ReleaseMessage.txt");
            urlfile = urlfile.Replace("[componentdir]", "navi");
            urlfile += "&manver=3";
            if (useBeta)
                urlfile += "&beta=1";
            var message = Downloader.DownloadFileText(urlfile);
            if (!message.ToLower().Contains("file not found"))
                if (MyMessageBox.ShowDialog(StatusForm, message, "Upgrade to Version 9?", MyMessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                    return true;
            return false;

        }

        /// <summary>
        /// Same lookup as UserWantsV9Upgrade but for a different message file. Its presence makes
        /// the upgrade mandatory, so it is shown with only an OK button and the method returns
        /// true.
        /// </summary>
        private bool V9UpgradeRequired(Manifest localManifest, bool useBeta)
        {
            var urlfile = UpdaterConstants.DownloadUrl;
            urlfile = urlfile.Replace("[groupname]", "navi");
            urlfile = urlfile.Replace("[filename]", "v9ReleaseMessageReq.txt");
            urlfile = urlfile.Replace("[componentdir]", "navi");
            urlfile += "&manver=3";
            if (useBeta)
                urlfile += "&beta=1";
            var message = Downloader.DownloadFileText(urlfile);
            if (!message.ToLower().Contains("file not found"))
            {
                MyMessageBox.ShowDialog(StatusForm, message, "Upgrade to Version 9", MyMessageBoxButtons.OK);
                return true;
            }
            return false;

        }

        /// <summary>
        /// Builds the update manifest from fixed local folders instead of downloading it, diffs it
        /// against a version 2 local install manifest, and runs the same selector flow as the
        /// internet update.
        /// </summary>
        private bool UpdateFromLocal()
        {
            MemoryStream serverManifestStream;
            var manVer = 3;
            var updateManifest = ManifestBuilder.BuildManifestForServer("c:\\lorriro\\manifest.xml", "c:\\lorriro\\sdmmcdisk_prod\\", false, out serverManifestStream, false, manVer, false, false);
            if (updateManifest == null)
            {
                NotifyUser("Failed to get available updates list from the server.", "Internet Update Check Failed");
                return false;
            }

            StatusForm.SetStatusText("Comparing server and device, finding updates");
            if (StatusForm.CancelRequested)
                return false;

            var localManifest = ManifestBuilder.BuildManifestForInstall(2);
            var changes = GetChangesManifest(localManifest, updateManifest);
            if (changes.ComponentGroups.Count == 0)
            {
                NotifyUser("Nothing to download, your device is completely up to date", "Nothing to update");
                return true;
            }

            StatusForm.SetStatusText("Preparing to perform update");
            if (StatusForm.CancelRequested)
                return false;

            StatusForm.Hide();
            SelectorForm = new UpdateSelectorForm();
            SelectorForm.ShowDialog(null, this, localManifest, changes, updateManifest);
            SelectorForm.Close();
            SelectorForm.Dispose();
            SelectorForm = null;
            StatusForm.SetStatusText("");
            StatusForm.Show();

            if (_cancelRequested)
            {
                NotifyUser("Update Cancelled.", "Update Cancelled");
                return false;
            }

            NotifyUser("Update Complete.", "Update Complete");

            return true;
        }

        #region Download update file progress events

        /// <summary>
        /// Raised on every DownloadBytesReceived call, including the zero-byte calls used to reset
        /// the display.
        /// </summary>
        public event EventHandler<DownloadComponentEventArgs> DownloadProgress;

        /// <summary>
        /// Totals cover the whole InstallUpdates run; item values cover the current group or
        /// component.
        /// </summary>
        string downloadItemName = "";
        long totalLength;
        long totalBytesReceived;
        long itemLength;
        long itemBytesReceived;

        /// <summary>
        /// Called as bytes of a file are downloaded
        /// </summary>
        /// <returns>false when the update has been cancelled</returns>
        public bool DownloadBytesReceived(long additionalBytesReceived)
        {
            // This method is the byte callback passed to Downloader; returning false tells the
            // download to stop once the update is cancelled. A call with zero bytes only refreshes
            // listeners.
            totalBytesReceived += additionalBytesReceived;
            itemBytesReceived += additionalBytesReceived;

            if (DownloadProgress != null)
                DownloadProgress(this, new DownloadComponentEventArgs(totalLength, totalBytesReceived, downloadItemName, itemLength, itemBytesReceived));

            return _cancelRequested == false;
        }

        public event EventHandler<DownloadComponentEventArgs> DownloadStarted;

        /// <summary>
        /// The component name argument is not used; the event args come from the current counter
        /// fields.
        /// </summary>
        public void OnDownloadStarted(string componentName)
        {
            if (DownloadStarted != null)
                DownloadStarted(this, new DownloadComponentEventArgs(totalLength, totalBytesReceived, downloadItemName, itemLength, itemBytesReceived));
        }

        public event EventHandler<DownloadComponentEventArgs> DownloadCompleted;

        public void OnDownloadCompleted(string componentName)
        {
            if (DownloadCompleted != null)
                DownloadCompleted(this, new DownloadComponentEventArgs(totalLength, totalBytesReceived, downloadItemName, itemLength, itemBytesReceived));
        }

        #endregion

        /// <summary>
        /// Empties the temp folder but keeps it. When it does not exist, nothing is created.
        /// </summary>
        private void CleanTempFolder()
        {
            if (Directory.Exists(Constants.TempDir))
            {
                PathUtility.EnsureDirectoryExists(Constants.TempDir);
                PathUtility.TryDeleteDirectoryContents(Constants.TempDir);
            }
        }


        /// <summary>
        /// Installs a change manifest group by group. Groups listed as filename-based are handled
        /// per component, the rest as a whole. Returns false only on cancel; download errors are
        /// collected in _errors and shown at the end while still returning true.
        /// </summary>
        public bool InstallUpdates(Manifest manifest)
        {
            _errors = "";

            // During a v9 upgrade the old-layout chart folders are deleted before downloading, so
            // their v9 replacements start clean.
            if (UpgradingToV9)
            {
                //need to delete any V8 charts on the device
                SelectorForm.UpdateStatusMessage("Removing Old Sectionals...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "Sectionals\\");

                SelectorForm.UpdateStatusMessage("Removing Old Low Enroute Charts...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "LowEnroute\\");

                SelectorForm.UpdateStatusMessage("Removing Old Terminal Area Charts (TAC)...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "TAC\\");

                SelectorForm.UpdateStatusMessage("Removing Old Wide Area Charts (WAC)...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "WAC\\");
            }

            totalLength = manifest.Size;
            totalBytesReceived = 0;
            itemLength = 0;
            itemBytesReceived = 0;
            downloadItemName = "";
            // A zero-byte report makes listeners reset their display to the new totals.
            DownloadBytesReceived(0);

            //Pre-create working temp folder to improve security and ensure it's empty
            CleanTempFolder();

            // Each group's name picks the per-component handler when it is in this list and the
            // whole-group handler otherwise.
            var filenameBasedGroups = UpdaterConstants.FilenameBasedGroups; 
            foreach (var g in manifest.ComponentGroups)
            {
                if (filenameBasedGroups.Contains(g.GroupName))
                    DownloadAndDeployComponents(manifest, g);
                else
                    DownloadAndDeployGroup(manifest, g);

                if (_cancelRequested)
                    return false;
            }

            if (_errors.Length > 0)
            {
                string errorDisplay = "Some errors occurred while performing this update. This may indicate a problem with your SD card or your Internet connection. Please retry updating the components that failed. You may also use, if possible, Windows Explorer / Drive Properties utility to scan and repair your SD card. If the problem persists please contact Northwind Avionics support at support@northwindavionics.example. \r\n\r\n";
                // Long error text is cut to 1000 characters. Example: 1500 characters become the
                // first 1000 plus "...".
                if (_errors.Length > 1000)
                    _errors = _errors.Substring(0, 1000) + "...";
                errorDisplay += _errors;
                NotifyUser(errorDisplay, "Errors During Update");
            }

            return true;
        }

        #region individual and unattended handlers

        /// <summary>
        /// Downloads every file of a group into the temp folder, then deploys all temp files.
        /// Declining the free space prompt cancels the whole update. A file that fails every retry
        /// ends the group: temp is emptied, nothing is deployed, and false is returned. An
        /// exception skips the rest of that component's files.
        /// </summary>
        public bool DownloadAndDeployGroup(Manifest manifest, ComponentGroup componentGroup)
        {
            itemLength = (long)componentGroup.Size;
            itemBytesReceived = 0;
            downloadItemName = componentGroup.DisplayName;
            DownloadBytesReceived(0);
            OnDownloadStarted(downloadItemName);

            if (CheckForFreeSpace() == false)
            {
                CancelUpdate();
                return false;
            }

            foreach (var c in componentGroup.Components)
            {
                try
                {
                    foreach (ComponentFile file in c.Files)
                    {
                        // Each file gets up to 11 attempts: retries reaches 11 after the eleventh
                        // failure, and the condition retries <= 10 then ends the loop.
                        DownloadResult result = DownloadResult.Failed;
                        int retries = 0;
                        do
                        {
                            var priorBytesReceived = totalBytesReceived;
                            var currentFullFilePath = GetTargetPathFromManifest(manifest, file.FileName);
                            result = DownloadFile(componentGroup.GroupName, c.ComponentDir, file, Constants.TempDir, currentFullFilePath, manifest.ManifestVersion, _highRes);
                            if (_cancelRequested)
                                return false;
                            // In wxdata components a failed download counts as success, so a
                            // missing weather file does not stop the group.
                            if (result == DownloadResult.Failed && c.ComponentDir.ToLower().Contains("wxdata"))
                                result = DownloadResult.Success; //file not found probably, just needs to not be there
                            // Inside a do-while, continue jumps to the loop condition, which is
                            // false for Success or Dupe, so the loop ends.
                            if (result == DownloadResult.Success || result == DownloadResult.Dupe)
                                continue;
                            //subtract out any bytes from a failed transfer
                            var bytesJustDownloaded = totalBytesReceived - priorBytesReceived;
                            totalBytesReceived -= bytesJustDownloaded;
                            itemBytesReceived -= bytesJustDownloaded;

                            retries++;

                            if (result == DownloadResult.FailedCRC)
                                SelectorForm.UpdateStatusMessage("File " + file.FileName + " Failed CRC Test, retrying in 2 seconds...", true);
                            else
                                SelectorForm.UpdateStatusMessage("File " + file.FileName + " Failed to download, retrying in 2 seconds...", true);

                            // DoEvents lets the status message paint and the UI respond before the
                            // two-second pause.
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(2000);
                        }
                        while (result != DownloadResult.Success && result != DownloadResult.Dupe && retries <= 10);

                        if (result == DownloadResult.Success || result == DownloadResult.Dupe)
                            continue;

                        _errors += "Download failed, " + file.FileName + ", result=" + result.ToString() + "\r\n";
                        _errors += "Unable to complete install of " + componentGroup.DisplayName + "\r\n\r\n";

                        //clean-up temp folder before exiting update process
                        CleanTempFolder();

                        return false;
                    }
                }
                catch (Exception)
                {
                }
            }

            DeployRemainingFiles(manifest, false);

            OnDownloadCompleted(downloadItemName);

            return true;
        }

        /// <summary>
        /// Below 200 × 1024 × 1024 = 209,715,200 free bytes on the card, the free space form is
        /// shown and its answer is returned. The selector's timer is paused while the form is open.
        /// </summary>
        public bool CheckForFreeSpace()
        {
            bool result = true;
            lorriRo.DialogForms.FreeSpace.Instance.UpdateDiskFreeSpace(Constants.SDCard);
            if (lorriRo.DialogForms.FreeSpace.Instance.SpaceAvailable < 200 * 1024 * 1024) {
                if (SelectorForm != null)
                    SelectorForm.timer1.Enabled = false; //Stop the clock
                result = lorriRo.DialogForms.FreeSpace.ShowForm();
                if (SelectorForm != null)
                    SelectorForm.timer1.Enabled = true; //Start clock again
            }
            return result;
        }

        /// <summary>
        /// Like DownloadAndDeployGroup, but progress, deployment and completion events run per
        /// component. Free space is checked before each file. Returns false only when a cancel is
        /// seen right after a download, so failures reach the user only through _errors.
        /// </summary>
        public bool DownloadAndDeployComponents(Manifest manifest, ComponentGroup componentGroup)
        {
            foreach (var c in componentGroup.Components)
            {
                itemLength = (long)c.Size;
                itemBytesReceived = 0;
                downloadItemName = ManifestBuilder.GetComponentDisplayName(componentGroup, c.Name);
                DownloadBytesReceived(0);
                OnDownloadStarted(downloadItemName);

                try
                {
                    foreach (ComponentFile file in c.Files)
                    {
                        // Declining sets the cancel flag and stops this component's files. What is
                        // already in temp is still deployed, and the next download attempt then
                        // returns false.
                        if (CheckForFreeSpace() == false)
                        {
                            CancelUpdate();
                            break;
                        }

                        DownloadResult result = DownloadResult.Failed;
                        int retries = 0;
                        do
                        {
                            var priorBytesReceived = totalBytesReceived;
                            var currentFullFilePath = GetTargetPathFromManifest(manifest, file.FileName);
                            result = DownloadFile(componentGroup.GroupName, c.ComponentDir, file, Constants.TempDir, currentFullFilePath, manifest.ManifestVersion, _highRes);
                            if (_cancelRequested)
                                return false;
                            if (result == DownloadResult.Success || result == DownloadResult.Dupe)
                                continue;
                            retries++;

                            //subtract out any bytes from a failed transfer
                            var bytesJustDownloaded = totalBytesReceived - priorBytesReceived;
                            totalBytesReceived -= bytesJustDownloaded;
                            SelectorForm.UpdateStatusMessage("File download failed, retrying...", true);
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(2000);
                        }
                        while (result != DownloadResult.Success && result != DownloadResult.Dupe && retries <= 10);

                        if (result == DownloadResult.Success || result == DownloadResult.Dupe)
                            continue;

                        _errors += "Download failed, " + file.FileName + ", result=" + result.ToString() + "\r\n";
                        _errors += "Unable to complete install of " + ManifestBuilder.GetComponentDisplayName(c.ParentComponentGroup, c.Name) + "\r\n\r\n";

                        //clean-up temp folder before exiting update process
                        CleanTempFolder();
                        break;
                    }

                    DeployRemainingFiles(manifest, false);

                    OnDownloadCompleted(downloadItemName);
                }
                catch (Exception)
                {
                }
            }

            return true;
        }

        #endregion

        public void CancelUpdate()
        {
            _cancelRequested = true;
        }

        /// <summary>
        /// Fills the URL template with group, relative file path and component dir, then appends
        /// beta, manver and high-resolution flags. Example: manVer 3 in beta mode appends
        /// "&amp;beta=1&amp;manver=3". Zip files in the wxdata group are downloaded and expanded
        /// into the temp folder; every other file is downloaded as is.
        /// </summary>
        public DownloadResult DownloadFile(string groupName, string componentDir, ComponentFile file, string targetPath, string currentVersionFilename, int manVer, bool highRes)
        {
            string urlfile = UpdaterConstants.DownloadUrl.Replace("[groupname]", groupName).Replace("[filename]", file.RelativeFilePath).Replace("[componentdir]", componentDir);
            if (_betaMode)
                urlfile += "&beta=1";
            urlfile += "&manver=" + manVer;
            if (highRes)
                urlfile += "&highres=true";

            if (groupName.ToLower() == "wxdata" && file.FileName.ToLower().EndsWith(".zip")) {
                List<string> expandedContentFilenames;
                var result = Downloader.DownloadAndUnzipFile(urlfile, targetPath, file.FileName, currentVersionFilename, out expandedContentFilenames, DownloadBytesReceived);
                if (result == DownloadResult.Success && expandedContentFilenames != null)
                {
                    //Remove any existing manifest entry
                    if (ZipFileManifests.ContainsKey(file.FileName.ToLower()))
                        ZipFileManifests.Remove(file.FileName.ToLower());
                    ZipFileManifests.Add(file.FileName.ToLower(), expandedContentFilenames);
                }
                return result;
            }

            return Downloader.DownloadFile(urlfile, targetPath, file.FileName, currentVersionFilename, DownloadBytesReceived);
        }

        /// <summary>
        /// Keeps server groups the device may receive and whose IFR requirement the license meets.
        /// A group missing locally is taken whole; otherwise only components whose version differs
        /// from the local one are kept. Example: local version 5 and server version 6 is included,
        /// while equal versions are skipped.
        /// </summary>
        private Manifest GetChangesManifest(Manifest localManifest, Manifest serverManifest)
        {
            var updateManifest = new Manifest();
            updateManifest.ManifestVersion = serverManifest.ManifestVersion;
            foreach (ComponentGroup serverGroup in serverManifest.ComponentGroups)
            {
                if (IsGroupAllowedOnDevice(_license.SerialNumber, serverGroup.GroupName) == false)
                    continue;
                if (_license.HasActiveIfrLicense == false && serverGroup.IfrSubscriptionOnly)
                    continue;

                var localGroup = localManifest.GetGroupByName(serverGroup.GroupName);
                if (localGroup == null)
                {
                    //bring down all content in this group
                    updateManifest.ComponentGroups.Add(serverGroup);
                }
                else
                {
                    var changedComponents = new List<Component>();
                    foreach (Component serverComponent in serverGroup.Components)
                    {
                        var localComponent = localGroup.GetOrCreateComponent(serverComponent.Name, serverComponent.ComponentDir);
                        var includeFile = false;
                        if (localComponent == null || localComponent.Version != serverComponent.Version)
                            includeFile = true;

                        if (includeFile)
                        {
                            changedComponents.Add(serverComponent);
                        }
                    }
                    if (changedComponents.Count > 0)
                    {
                        var updateComponentGroup = updateManifest.GetOrCreateComponentGroup(serverGroup.GroupName);
                        // The group's component list is replaced with only the changed server
                        // components.
                        updateComponentGroup.Components = changedComponents;
                    }
                }
            }
            return updateManifest;
        }

        private Manifest GetChangesManifestForV9Upgrade(Manifest localV8Manifest, Manifest serverV9Manifest)
        {
            var updateManifest = new Manifest();
            // The result is always tagged as version 3, the format of the v9 server manifest.
            updateManifest.ManifestVersion = 3;
            foreach (ComponentGroup serverV9Group in serverV9Manifest.ComponentGroups)
            {
                if (IsGroupAllowedOnDevice(_license.SerialNumber, serverV9Group.GroupName) == false)
                    continue;
                if (_license.HasActiveIfrLicense == false && serverV9Group.IfrSubscriptionOnly)
                    continue;

                // The four v9 group names with a different v8 name are mapped so the lookup finds
                // the old local group; all other names are used unchanged.
                var v8GroupName = serverV9Group.GroupName;
                if (v8GroupName == "enrlow")
                    v8GroupName = "lowenroute";
                else if (v8GroupName == "vfrsec")
                    v8GroupName = "sectionals";
                else if (v8GroupName == "vfrwac")
                    v8GroupName = "wac";
                else if (v8GroupName == "vfrtac")
                    v8GroupName = "tac";

                var localGroup = localV8Manifest.GetGroupByName(v8GroupName);
                if (localGroup == null)
                {
                    //bring down all content in this group
                    updateManifest.ComponentGroups.Add(serverV9Group);
                }
                else
                {
                    var changedComponents = new List<Component>();
                    foreach (Component serverComponent in serverV9Group.Components)
                    {
                        // Local components are matched by their v8 name and directory, which the
                        // server component carries.
                        var localComponent = localGroup.GetOrCreateComponent(serverComponent.V8ComponentName, serverComponent.V8ComponentDir);
                        var includeFile = false;
                        if (localComponent == null || localComponent.Version != serverComponent.Version)
                            includeFile = true;
                        // Chart groups are always included in full, which matches InstallUpdates
                        // deleting the old chart folders during a v9 upgrade.
                        if (serverV9Group.GroupName == "enrlow"| serverV9Group.GroupName == "enrlowinset" | serverV9Group.GroupName == "enrhigh"|serverV9Group.GroupName == "enrhighinset"| serverV9Group.GroupName == "vfrsec"
                            |serverV9Group.GroupName == "vfrtac" | serverV9Group.GroupName == "vfrwac")
                            includeFile = true;

                        if (includeFile)
                        {
                            changedComponents.Add(serverComponent);
                        }
                    }
                    if (changedComponents.Count > 0)
                    {
                        var updateComponentGroup = updateManifest.GetOrCreateComponentGroup(serverV9Group.GroupName);
                        updateComponentGroup.Components = changedComponents;
                    }
                }
            }
            return updateManifest;
        }

        /// <summary>
        /// The license parameter is a serial number. A serial starting with "mb", in any case,
        /// excludes the aptimages group; every other group is allowed.
        /// </summary>
        bool IsGroupAllowedOnDevice(string license, string groupName)
        {
            if (license.ToLower().StartsWith("mb") && groupName.ToLower() == "aptimages")
                return false; //* Limits/MB for SkyPad right now is limiting these files from the home DIR and not allowing to download, due to FAT32 issue.  Need to fix in dll, then remove this
            return true;
        }


        private void SortUpdatesToShow()
        {
        }

        private bool LoadLicense()
        {
            // Returns false when no current license could be loaded, which callers treat as fatal.
            _license = UserLicense.LoadCurrentLicense();
            return _license != null;
        }

        private void SaveLicense(UserLicense newLicense)
        {
            // Super licenses are never stored or adopted, and a failed save leaves _license
            // unchanged.
            if (!newLicense.IsSuperLicense && newLicense.SaveToSystem())
                _license = newLicense;
        }

        public static void NotifyUserGlobal(string message, string title)
        {
            // Shows an ownerless OK dialog, usable when no status form exists.
            MyMessageBox.ShowDialog(null, message, title, MyMessageBoxButtons.OK);
        }
        
        public void NotifyUser(string message, string title)
        {
            // The dialog is owned by StatusForm, which may be null outside a Perform call.
            MyMessageBox.ShowDialog(StatusForm, message, title, MyMessageBoxButtons.OK); 
        }

        private void DeployRemainingFiles(Manifest manifest, bool unzip)
        {
            // Only files directly in the temp folder are deployed; subfolders are not visited.
            // Files the manifest cannot place stay in temp until it is next cleaned.
            foreach (var tempFile in Directory.GetFiles(Constants.TempDir))
                DeployFile(manifest, tempFile, unzip);
        }

        /// <summary>
        /// Assumes the manifest file is already deployed in the root SD card directory, can be a bit tricky before sync but should be taken care of
        /// </summary>
        private string GetTargetPathFromManifest(Manifest manifest, string filename)
        {
            // Example: SDCard "E:\", ComponentDir "charts" and RelativeFilePath "vfrsec\a.tif"
            // give "E:\charts\vfrsec\a.tif". The result is an empty string when the file name is
            // not in the manifest.
            ComponentGroup componentGroup;
            Component component;
            var cf = manifest.GetComponentFileByFileName(filename, out component, out componentGroup);
            if (componentGroup != null && component != null)
            {
                var localInstallComponentDir = Path.Combine(Constants.SDCard, component.ComponentDir);
                var fullFilePath = Path.Combine(localInstallComponentDir, cf.RelativeFilePath);
                return fullFilePath;
            }

            return "";
        }

        private void DeployFile(Manifest manifest, string sourceFilePath, bool unzip)
        {
            //Deploys a single file from the temporary source location to its permanent destination on the updated device
            if (File.Exists(sourceFilePath))
            {
                // The manifest is searched by bare file name; the status line shows a "(d)" prefix
                // for each deployed file.
                FileInfo sourceFile = new FileInfo(sourceFilePath);
                if (SelectorForm != null)
                    SelectorForm.UpdateStatusMessage("(d) " + sourceFile.Name, false);

                bool cannotDeleteTempFileOnException = false;

                ComponentGroup cg;
                Component c;
                ComponentFile cf = manifest.GetComponentFileByFileName(sourceFile.Name, out c, out cg);
                if (cf == null) //may also not find file path if zip file dissasembled usually due to inconsistent timestamps on the device (once saved to viewpoint fix should be fine) - or because it was old naming standard
                {
                    // Searches the expanded lists case-insensitively and stops at the first zip
                    // listing the name. The manifest entry of that zip then decides where the
                    // extracted file goes.
                    var foundZipPackage = "";
                    foreach (var zp in ZipFileManifests)
                    {
                        foreach (var zpfile in zp.Value)
                        {
                            if (zpfile.ToLower() == sourceFile.Name.ToLower())
                            {
                                foundZipPackage = zp.Key;
                                break;
                            }
                        }
                        if (foundZipPackage != "")
                            break;
                    }

                    if (foundZipPackage != "")
                        cf = manifest.GetComponentFileByFileName(foundZipPackage, out c, out cg);
                }

                // Files still unmatched are left in the temp folder untouched.
                if (cf != null && c != null && cg != null)
                {
                    var localInstallComponentDir = Path.Combine(Constants.SDCard, c.ComponentDir);
                    // The directory part of RelativeFilePath is kept and the source's own name
                    // appended. Example: "wx\pack.zip" with FileName "pack.zip" gives "wx\", so an
                    // extracted "img1.png" lands in ComponentDir\wx\img1.png.
                    var cfPath = cf.RelativeFilePath.Substring(0, cf.RelativeFilePath.Length - cf.FileName.Length); //adjust for our splitting up bundled files in zip packages - like lighting imagery etc
                    var localInstallFolder = Path.Combine(localInstallComponentDir, cfPath);
                    var currentFilePath = Path.Combine(localInstallFolder, sourceFile.Name);
                    PathUtility.EnsureDirectoryExistsForFilePath(currentFilePath);
                    // File.Move does not overwrite an existing file, so the installed copy is
                    // deleted first. A second attempt with normal attributes handles read-only or
                    // hidden files; if both fail, the flag is set for the warning below.
                    if (File.Exists(currentFilePath))
                    {
                        try
                        {
                            File.Delete(currentFilePath);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                //sometimes hidden or read-only files come into play, we try adjusting the attributes again after the initial exception is thrown trying just to delete it
                                var fileInfo = new FileInfo(currentFilePath);
                                fileInfo.Attributes = FileAttributes.Normal;
                                File.Delete(currentFilePath);
                            }
                            catch (Exception)
                            {
                                //THis can happen in 2 situations that I know about: 
                                //  1) You try to update with the license serial number written on the SD card instead of as an environment variable (leaving license and drive letter out of synch)
                                //  2) WinMerge tool is still looking at the map files in question
                                // It's not necessarily an error we should panic over, it's possible the previous copy is up-to-date
                                cannotDeleteTempFileOnException = true;
                            }
                        }
                    }

                    try
                    {
                        File.Move(sourceFilePath, currentFilePath);
                        // Unzipping happens only when requested and the path contains ".zip" under
                        // a wxdata component dir; the contents are extracted next to the zip,
                        // overwriting existing files.
                        if (unzip && currentFilePath.ToLower().Contains(".zip") && localInstallComponentDir.ToLower().Contains("wxdata"))
                        {
                            FileInfo zipFileInfo = new FileInfo(currentFilePath);

                            if (SelectorForm != null)
                                SelectorForm.UpdateStatusMessage("(e) " + sourceFile.Name, false);

                            UnzipFile(currentFilePath, zipFileInfo.DirectoryName);
                        }
                    }
                    catch (Exception e) {
                        NotifyUser(e.Message, "Error");
                        var deployedSuccessfully = false;
                        try {
                            var fileInfoSourceFilePath = new FileInfo(sourceFilePath);
                            var fileInfocurrentFilePath = new FileInfo(currentFilePath);
                            if (fileInfoSourceFilePath.Length == fileInfocurrentFilePath.Length) {
                                var currentFileCRC = Downloader.GetFileCRC(sourceFilePath, 0);
                                var newFileCRC = Downloader.GetFileCRC(currentFilePath, 0);
                                deployedSuccessfully = currentFileCRC != null && newFileCRC != null && currentFileCRC.Value == newFileCRC.Value;
                            }
                        } catch (Exception exx) {
                            NotifyUser(exx.Message, "Error 2");
                        }
                        if (!deployedSuccessfully)
                        {
                            NotifyUser(sourceFilePath + " to " + currentFilePath, "Error");
                            var failedToDeployErrorMessage = "Unable to deploy " + sourceFile.Name;
                            if (cannotDeleteTempFileOnException)
                                failedToDeployErrorMessage += "\r\n(Unable to delete existing file)";
                            NotifyUser(failedToDeployErrorMessage, "Warning");
                        }
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Does nothing when the zip is missing. FastZip extracts every entry, since both filters
        /// are empty, overwriting existing files without asking and restoring entry timestamps.
        /// </summary>
        public static void UnzipFile(string zipFile, string unzipFolder) {
            if (File.Exists(zipFile)) {
                if (!Directory.Exists(unzipFolder))
                    Directory.CreateDirectory(unzipFolder);
                var c = new FastZip();
                c.ExtractZip(zipFile, unzipFolder, FastZip.Overwrite.Always, null, String.Empty, String.Empty, true);
            }
        }
    }
}
