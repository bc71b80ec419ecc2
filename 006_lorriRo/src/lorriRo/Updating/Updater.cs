/*
 * Installs software and chart data updates onto the SD card from one of three sources: update zip
 * packages found on USB drives or the SD card, a server manifest downloaded over the Internet, or
 * a manifest built from a local folder. PerformUpdate and PerformLocalUpdate create the shared
 * static StatusForm, check the card, load the license, empty the temp folder and then pick a
 * source. Zip packages are extracted entry by entry into Constants.TempDir, and DeployFile moves
 * each file to the SD folder its manifest entry names. Internet and local updates compare the
 * installed manifest with the server one and pass the differences to UpdateSelectorForm, which
 * receives this instance. The public download methods stage files in the same temp folder, raise
 * progress events and stop once CancelUpdate has set the shared cancel flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

using lorriRo.Core.Licensing;
using lorriRo.DialogForms;
using lorriRo.Utils;

using System.Windows.Forms;

namespace lorriRo.Updating
{
    /// <summary>
    /// Each update run uses the instance fields below for its license, progress counters, error
    /// text and cancel flag. StatusForm and SelectorForm are static, so only one run can show its
    /// forms at a time. Once CancelUpdate sets _cancelRequested, nothing in this class clears it,
    /// so every later cancel check on the same instance sees it as set.
    /// </summary>
    public class Updater
    {
        #region global data

        #region Metadata Caches, used to perform a zip update
        /// <summary>
        /// Keyed by the lowercased name of each wxdata zip that DownloadFile downloaded and
        /// unpacked; the value lists the file names extracted from it. DeployFile uses this map to
        /// place an extracted file, which has no manifest entry of its own, in its zip's folder.
        /// Downloading the same zip again replaces its list.
        /// </summary>
        private Dictionary<string, List<string>> ZipFileManifests = new Dictionary<string, List<string>>();
        #endregion

        /// <summary>
        /// Path of the package InstallUpdateFromZipPackage is working on; it is used only in log
        /// and error messages.
        /// </summary>
        private string _currentZipFilePath = null;
        /// <summary>
        /// License read from the package's own license file; it stays null when the package has no
        /// readable license entry.
        /// </summary>
        private UserLicense _zipLicense = null;
        /// <summary>
        /// Reset to zero for each package and reported in error messages. A value above zero after
        /// extraction makes InstallUpdateFromZipPackage return false.
        /// </summary>
        private int _failedFileFromZipUpdateCount = 0;
        /// <summary>
        /// Taken from the package manifest's Size. UpdateProgressBar divides extracted bytes by
        /// this value, and a zero value leaves the bar at 0%.
        /// </summary>
        private long _estimatedZipArchiveExtractedSize = 0L; //total estimated extracted size of all files in the zip archive
        private long _progressForZipEntry = 0L; //estimated progress towards extracting estimated zip size for current entry being processed
        private long _progressForZipArchive = 0L; //total progress towards extracting files from estimated zip size for entire archive (only counts successfully extracted zip entries)
        #endregion

        /// <summary>
        /// Set by UpdateFromInternet just before it takes the V9 path and cleared otherwise.
        /// InstallUpdates reads it to delete the old chart folders before any download starts.
        /// </summary>
        public bool UpgradingToV9 = false;
        /// <summary>
        /// Checked after every file download, after every group in InstallUpdates, and after the
        /// selector dialog closes. DownloadBytesReceived returns its negation to the downloader.
        /// </summary>
        private bool _cancelRequested = false;

        #region Private fields

        private UserLicense _license;             // User's current license
        private UserLicense _updateLicense;       // User's license after update
        /// <summary>
        /// Non-null only while an Internet or local update's selector dialog is open. DeployFile
        /// and CheckForFreeSpace check it for null, but InstallUpdates and the retry messages in
        /// the download loops call it directly, so those paths need the dialog to exist.
        /// </summary>
        public static UpdateSelectorForm SelectorForm = null;
        /// <summary>
        /// Created at the start of each Perform method and closed, disposed and set to null in its
        /// finally block. Most methods here use it without a null check, so they must run inside
        /// one of those calls.
        /// </summary>
        public static StatusForm StatusForm = null;
        /// <summary>
        /// Set only when a beta-enabled user picks "Beta"; it adds beta=1 to the manifest and file
        /// download URLs.
        /// </summary>
        private bool _betaMode = false;
        /// <summary>
        /// Set when the SD card's total size exceeds 13,000,000,000 bytes. It adds highres=1 to the
        /// manifest URL and highres=true to every file download URL.
        /// </summary>
        private bool _highRes = false;
        /// <summary>
        /// Download failures are appended here as text. InstallUpdates clears it at the start and
        /// cuts it to 1000 characters before showing it.
        /// </summary>
        private string _errors = "";
        #endregion

        #region Public Methods
        /// <summary>
        /// Diagnostic routine: downloads a fixed test file into the SD temp path and shows its last
        /// write time in two message boxes, reading the FileInfo again between them.
        /// </summary>
        public void TestDownloading()
        {
            lorriRo.Utils.Downloader.DownloadFileTest("http://192.168.1.7/tafs2.bin", "\\sdmmcdisk\\temp\\temp.bin");
            System.IO.FileInfo fi = new System.IO.FileInfo("\\sdmmcdisk\\temp\\temp.bin");
            DateTime dt = fi.LastWriteTime;
            System.Windows.Forms.MessageBox.Show(dt.ToString());
            System.DateTime testDt = new DateTime(1943, 1, 1, 8, 0, 0);

            fi = new System.IO.FileInfo("\\sdmmcdisk\\temp\\temp.bin");
            dt = fi.LastWriteTime;
            System.Windows.Forms.MessageBox.Show(dt.ToString());
        }

        /// <summary>
        /// Installs from a locally built manifest. It does not load a license: it uses the one
        /// passed in, which GetChangesManifest needs for its serial and IFR checks. The steps run
        /// in a fixed order (status form, SD check, PC confirmation, temp cleanup,
        /// UpdateFromLocal), and each early return still passes through the finally block that
        /// tears down the status form.
        /// </summary>
        public bool PerformLocalUpdate(UserLicense license)
        {
            StatusForm = new StatusForm();
            StatusForm.Show();
            _license = license;

            try
            {
                StatusForm.SetStatusText("Checking SD card");

                // The status form's cancel button is only honored at checks like this one, between
                // steps, so a click takes effect at the next check.
                if (StatusForm.CancelRequested)
                    return false;

                // Nothing can be installed without the card, so the run stops before any temp
                // folder work.
                if (!Constants.HasSDCardContent)
                {
                    NotifyUser("SD Card not found. Please ensure SD Card is firmly inserted and try again.", "SD Card Not Found");
                    return false;
                }

                if (Constants.IsPC)
                {
                    // Only on a PC is the user asked to confirm the detected card, since the drive
                    // letter there can belong to any removable drive.
                    if (MyMessageBox.ShowDialog(StatusForm, "SD Card found at " + Constants.SDCard + "\r\nDo you wish to update this drive?", "Confirm update location", MyMessageBoxButtons.YesNo)
                        == System.Windows.Forms.DialogResult.No)
                    {
                        return false;
                    }
                }

                #region Prepare temp folder
                StatusForm.SetStatusText("Preparing Temp folder");
                if (StatusForm.CancelRequested)
                    return false;
                // Cleans temp before the update so stale files from an earlier run cannot be
                // deployed by DeployRemainingFiles.
                CleanTempFolder();
                #endregion

                return UpdateFromLocal();
            }
            finally
            {
                // Runs on every return path, so StatusForm is null again after the call;
                // NotifyUser and similar callers then get no owner form.
                StatusForm.Close();
                StatusForm.Dispose();
                StatusForm = null;
            }
        }

        /// <summary>
        /// Main entry point. It validates the card and license, works out whether the card must be
        /// ejected afterwards, picks a source and installs from it. Internet updates return
        /// UpdateFromInternet's result. Zip packages are installed in list order and the first
        /// failure stops the rest. When SelectUpdateMethod returns None, neither branch runs and
        /// the method returns true.
        /// </summary>
        public bool PerformUpdate(out bool ejectNeeded)
        {
            StatusForm = new StatusForm();
            StatusForm.Show();
            ejectNeeded = false;

            try
            {
                StatusForm.SetStatusText("Checking SD card");

                if (StatusForm.CancelRequested)
                    return false;

                if (!Constants.HasSDCardContent)
                {
                    NotifyUser("SD Card not found. Please ensure SD Card is firmly inserted and try again.", "SD Card Not Found");
                    return false;
                }

                if (Constants.IsPC)
                {
                    if (MyMessageBox.ShowDialog(StatusForm, "SD Card found at " + Constants.SDCard + "\r\nDo you wish to update this drive?", "Confirm update location", MyMessageBoxButtons.YesNo)
                        == System.Windows.Forms.DialogResult.No)
                    {
                        return false;
                    }
                }
                else
                {
                    // On the device the card is checked against the application and flash folders
                    // before the license is read.
                    LicenseManager.ValidateSD(Constants.AppDir, Constants.FlashDir);
                }

                #region Validate lorriRo License
                StatusForm.SetStatusText("Loading & testing license");

                if (StatusForm.CancelRequested)
                    return false;

                // LoadLicense sets _license. The serial match in zip installs, the serial prompt
                // in Internet updates and the group filters in GetChangesManifest all read it.
                if (!LoadLicense())
                {
                    NotifyUser("Unable to load device license, please contact Northwind Avionics support for assistance", "Error");
                    return false;
                }
                #endregion

                #region Prepare temp folder

                StatusForm.SetStatusText("Preparing Temp folder");

                if (StatusForm.CancelRequested)
                    return false;

                // ejectNeeded becomes true only on a PC when the card is on a removable drive.
                // Early returns above this line leave it false.
                ejectNeeded = Constants.IsPC ? PathUtility.IsPathOnRemovableDrive(Constants.SDCard) : false;
                CleanTempFolder();
                #endregion

                #region Which update method to use?

                List<string> zipFiles = new List<string>();
                // A PC always takes the Internet path. The device asks SelectUpdateMethod, which
                // also fills zipFiles when a package update is chosen.
                UPDATE_METHOD updateMethod = Constants.IsPC ? UPDATE_METHOD.Internet : SelectUpdateMethod(out zipFiles);

                #endregion

                #region Perform Update

                if (updateMethod == UPDATE_METHOD.Internet)
                {
                    return UpdateFromInternet();
                }
                else if (updateMethod == UPDATE_METHOD.Zip)
                {
                    //this returns true unless there is a problem with the installation
                    foreach (string zipFilePath in zipFiles)
                    {
                        // Packages run in the sorted order GetZipUpdateOptions produced; a failed
                        // one stops the loop and later packages are not tried.
                        if (!InstallUpdateFromZipPackage(zipFilePath))
                            return false;
                    }
                }
                #endregion
                return true;
            }
            finally
            {
                // Same teardown as in PerformLocalUpdate; it runs even when an exception escapes
                // the update.
                StatusForm.Close();
                StatusForm.Dispose();
                StatusForm = null;
            }
        }
        #endregion
        #region USB/SD zip-update stuff
        /// <summary>
        /// Builds the list of update packages. Every USB folder that exists is searched first, and
        /// the SD card root is searched only when the USB drives gave nothing, so a package on a
        /// USB drive hides any on the card. The pattern is the package base name, then a wildcard,
        /// then each allowed extension. The list is re-sorted after each extension's results are
        /// added. A cancel at the first check returns null instead of a list.
        /// </summary>
        private List<string> GetZipUpdateOptions()
        {
            List<string> zipFiles = new List<string>();

            StatusForm.SetStatusText("Detecting USB Flash Drives...");
            if (StatusForm.CancelRequested)
                return null;

            #region Search SD Card for Zip file  

            if (Constants.UsbDirs.Length > 0)
            {
                StatusForm.SetStatusText("Searching for Update Package...");
                foreach (string usbDrive in Constants.UsbDirs)
                {
                    if (System.IO.Directory.Exists(usbDrive))
                    {
                        foreach (var packageExtension in UpdaterConstants.UpdatePackageFileExtensions)
                        {
                            string filter = UpdaterConstants.UpdatePackageFileBaseName + "*" + packageExtension;
                            // GetFiles searches only the top level of each drive; packages in
                            // subfolders are not found.
                            zipFiles.AddRange(System.IO.Directory.GetFiles(usbDrive, filter));
                            zipFiles.Sort();
                        }
                    }
                }
            }

            // Fallback to the card root with the same pattern and sorting.
            if (zipFiles.Count == 0 && System.IO.Directory.Exists(Constants.SDCard))
            {
                foreach (var packageExtension in UpdaterConstants.UpdatePackageFileExtensions)
                {
                    string filter = UpdaterConstants.UpdatePackageFileBaseName + "*" + packageExtension;
                    zipFiles.AddRange(System.IO.Directory.GetFiles(Constants.SDCard, filter));
                    zipFiles.Sort();
                }
            }

            // The status text reports the count: none, "Found" for one, or the number found.
            if (zipFiles.Count == 0)
                StatusForm.SetStatusText("Searching for Update Package...None found");
            else if (zipFiles.Count == 1)
                StatusForm.SetStatusText("Searching for Update Package...Found");
            else
                StatusForm.SetStatusText("Searching for Update Package...Found " + zipFiles.Count);

            #endregion

            return zipFiles;
        }

        /// <summary>
        /// Installs one package. It opens the archive, reads the package license and checks it
        /// against the device, loads the package manifest and extracts every entry to temp. Chart
        /// files are moved to the card as they come out; everything else is deployed at the end,
        /// and then the package is deleted. Each failing check shows a message through
        /// OnUsbUpdateError and returns false. Exceptions are caught, the streams closed and a
        /// summary with the bytes extracted so far is reported.
        /// </summary>
        private bool InstallUpdateFromZipPackage(string zipFilePath)
        {
            bool compressionSupported = true;
            ZipFile zf = null;
            FileStream fs = null;
            try
            {
                // The status panel is hidden while entries are extracted and shown again before
                // the final deploy.
                StatusForm.HideStatusPanel();

                _currentZipFilePath = zipFilePath;
                // Resets the bar for the new package. _progressForZipEntry only changes when a
                // size estimate from an earlier package is still set.
                UpdateProgressBar(0L);
                _failedFileFromZipUpdateCount = 0;

                fs = File.OpenRead(zipFilePath);
                // Zip64 handling follows UpdaterConstants.Enable2GBPlusZipSupport: Dynamic when it
                // is set, otherwise off.
                zf = new ZipFile(fs) {
                    UseZip64 = UpdaterConstants.Enable2GBPlusZipSupport ? UseZip64.Dynamic : UseZip64.Off
                };

                // DeserializeFromZip yields null when the license entry is missing or cannot be
                // read; in that case Load is skipped and _zipLicense is checked next.
                using (Stream licenseFileStream = DeserializeFromZip(zf, Constants.LicenseSourceFilename))
                {
                    if (licenseFileStream != null)
                        UserLicense.Load(licenseFileStream, out _zipLicense);
                }


                if (_zipLicense == null)
                {
                    OnUsbUpdateError("Invalid license file in update package");
                    return false;
                }

                // Checked before any license is saved or any file is written. A false result here
                // means the user declined in the free space form.
                if (!CheckForFreeSpace())
                    return false;

                // Three outcomes. A full serial that equals the package's serial saves the package
                // license. A short legacy serial that ends the package's serial (device "1234",
                // package "AB001234") also saves it and upgrades the stored serial. Any other
                // mismatch is rejected unless one of the two licenses is a super license, in which
                // case nothing is saved and the install continues.
                if (_license.HasFullSerialNumber && _license.SerialNumber == _zipLicense.SerialNumber)
                {
                    SaveLicense(_zipLicense);
                }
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

                // Even a matching package is refused when its own license shows no active
                // subscription.
                if (!_zipLicense.HasActiveLicense)
                {
                    OnUsbUpdateError(
                        "Either your update subscription has expired or zip update package was created before your subscription had renewed.  Please download update package again after ensuring your update subscription is active.");
                    return false;
                }

                // A package without a readable manifest ends the install here, and no message is
                // shown for it.
                Stream manifestStream = DeserializeFromZip(zf, UpdaterConstants.ManifestFileName);
                Manifest localManifest = null;
                if (manifestStream != null)
                {
                    localManifest = Manifest.Load(manifestStream);
                }

                if (localManifest == null)
                    return false;

                // The manifest's total size is the 100% mark for the progress bar during
                // extraction.
                _estimatedZipArchiveExtractedSize = localManifest.Size;

                foreach (ZipEntry entry in zf)
                {
                    // Each entry gets up to three extraction attempts; || stops at the first one
                    // that returns true. Every failed attempt resets _progressForZipEntry, so only
                    // a successful attempt adds to the archive total.
                    if (ExtractZipFileEntry(entry, zf, Constants.TempDir) || ExtractZipFileEntry(entry, zf, Constants.TempDir) || ExtractZipFileEntry(entry, zf, Constants.TempDir))
                    {
                        // The path is lowercased with backslash separators so the folder tests
                        // below match however the manifest or Path.Combine cased or joined it. An
                        // entry with no manifest match gives an empty string and is left in temp
                        // for the final deploy.
                        string targetPath = GetTargetPathFromManifest(localManifest, entry.Name).Replace('/', '\\').ToLower(); // Mono's Path.Combine joins with '/'
                        // Files bound for chart and airport image folders are moved to the card
                        // right after extraction, with a free space check after each one, so temp
                        // never holds more than one of them at a time.
                        if (!String.IsNullOrEmpty(targetPath) && (
                            targetPath.Contains("\\sectionals\\") || targetPath.Contains("\\charts\\") || targetPath.Contains("\\lowenroute\\") || targetPath.Contains("\\tac\\") || targetPath.Contains("\\wac\\") ||
                            targetPath.Contains("\\aptdiagrams\\") || targetPath.Contains("\\aptimages\\") ||
                            targetPath.Contains("\\enrhigh\\") || targetPath.Contains("\\enrlow\\") ||
                            targetPath.Contains("\\vfrsec\\") || targetPath.Contains("\\vfrtac\\") || targetPath.Contains("\\vfrwac\\")
                            ))
                        {
                            // The first file headed for a V9 chart folder (enrlow, enrhigh or a
                            // vfr folder) clears compressionSupported and removes the four old V8
                            // chart folders. Because the flag stays false, the deletion runs at
                            // most once per package.
                            if (compressionSupported)
                            {
                                if (targetPath.Contains("\\enrlow\\") || targetPath.Contains("\\enrhigh\\") || targetPath.Contains("\\vfrsec\\") || targetPath.Contains("\\vfrtac\\") || targetPath.Contains("\\vfrwac\\"))
                                {
                                    compressionSupported = false;
                                    PathUtility.TryDeleteDirectory(Constants.SDCard + "Sectionals\\");
                                    PathUtility.TryDeleteDirectory(Constants.SDCard + "LowEnroute\\");
                                    PathUtility.TryDeleteDirectory(Constants.SDCard + "TAC\\"); 
                                    PathUtility.TryDeleteDirectory(Constants.SDCard + "WAC\\"); 
                                }
                            }
                            // The file is at temp plus the entry name; DeployFile moves it to its
                            // manifest folder and expands it when it is a wxdata zip.
                            DeployFile(localManifest, Path.Combine(Constants.TempDir, entry.Name), true);
                            if (!CheckForFreeSpace())
                                return false;
                        }
                    }
                    else
                    {
                        // All three attempts failed for this entry, so the whole package is
                        // abandoned. Files already deployed stay on the card.
                        OnUsbUpdateError(
                            "Unable to complete the update process.  Please try downloading the update package again, or try using a different USB thumb drive.");
                        return false;
                    }
                }


                #region Deploy files to hard drive

                StatusForm.ShowStatusPanel();

                StatusForm.SetStatusText("Deploying final files");
                // Moves every other top-level file still in temp, with unzip set so wxdata zips
                // are expanded in place.
                DeployRemainingFiles(localManifest, true);

                #endregion


                // The file stream is closed before the package is deleted, since an open read
                // stream would keep the delete from succeeding on Windows.
                fs.Close();

                StatusForm.SetStatusText("Deleting ZIP package");
                // A package that cannot be deleted is not treated as a failure; the install is
                // already complete.
                try
                {
                    File.Delete(zipFilePath);
                }
                catch
                { }

                NotifyUser("Update Complete.", "Update Complete");
            }
            catch (Exception ex)
            {
                // Both the archive and the stream are closed here because the exception may have
                // come from any step after they were opened.
                if (zf != null)
                    zf.Close();
                if (fs != null)
                    fs.Close();

                OnUsbUpdateError("Failed to update from zip update archive {0} (after extracting {1} bytes and failing to extract {2} files) due to exception: {3}.", _currentZipFilePath, _progressForZipArchive,
                                 _failedFileFromZipUpdateCount, ex);
                return false;

            }
            // Reached only after the success path; a non-zero count turns an otherwise complete
            // install into a reported failure.
            if (_failedFileFromZipUpdateCount > 0)
            {
                OnUsbUpdateError("Failed to extract {0} files from zip update archive {1}.", _failedFileFromZipUpdateCount, _currentZipFilePath);
                return false;
            }
            return true;
        }

        private bool LoadZipLicense(Stream stream)
        {
            return UserLicense.Load(stream, out _zipLicense);
        }
        /// <summary>
        /// Reads one named entry into a new memory stream positioned at the start. GetEntry gives
        /// null for a missing name, and ExtractZipFileEntryToStream rejects null, directory,
        /// encrypted and unsupported entries without creating a stream, so in all those cases the
        /// caller gets null.
        /// </summary>
        private Stream DeserializeFromZip(ZipFile zipArchive, string fileName)
        {
            Stream tempMemoryStream = null;
            ExtractZipFileEntryToStream(zipArchive, zipArchive.GetEntry(fileName), ref tempMemoryStream);
            return tempMemoryStream;
        }

        /// <summary>
        /// The message is formatted once with the caller's arguments and then logged with an empty
        /// argument array before the same text is shown to the user.
        /// </summary>
        private void OnUsbUpdateError(string message, params object[] messageFormatArgs)
        {
            string fullMessage = string.Format(message, messageFormatArgs);
            Log.Error(fullMessage, new object[] { });
            NotifyUser(fullMessage, "Failed / Incomplete Update from USB Drive");
        }

        /// <summary>
        /// Writes one entry to targetFolder plus the entry name. A name that resolves outside the
        /// folder, such as "..\\x.bin", is refused before anything is written. Any exception,
        /// including a failed copy, is swallowed and returns false after _progressForZipEntry is
        /// reset, which lets the caller retry the entry.
        /// </summary>
        private bool ExtractZipFileEntry(ZipEntry entry, ZipFile zipArchive, string targetFolder)
        {
            try
            {
                PathUtility.EnsureDirectoryExistsForFilePath(targetFolder);

                string outputPath = Path.Combine(targetFolder, entry.Name);
                if (!IsPathInsideFolder(outputPath, targetFolder))
                {
                    _progressForZipEntry = 0L;
                    return false;
                }

                // File.Create truncates any earlier attempt's output. Passing a non-null stream by
                // ref makes the copy write straight into the file instead of allocating a memory
                // stream.
                using (Stream outStream = File.Create(outputPath))
                {
                    Stream currentEntryContents = outStream;
                    ExtractZipFileEntryToStream(zipArchive, entry, ref currentEntryContents);
                }


                // The entry's bytes join the archive total only after the file was fully written.
                _progressForZipArchive += _progressForZipEntry;
                return true;
            }
            catch (Exception)
            {
            }
            _progressForZipEntry = 0L;
            return false;
        }

        /// <summary>
        /// Resolves both paths to full form and checks that the file path starts with the folder
        /// path plus a trailing separator, ignoring case. The added separator keeps "temp2\\a.bin"
        /// from passing for folder "temp". An empty folder is taken as the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            // '\' separates names on the device, and the host's path library resolves it too.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder.Replace('\\', Path.DirectorySeparatorChar));
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the contents of a zip entry into the output stream, creating a memory stream when none is given.
        /// </summary>
        /// <param name="zipArchive"></param>
        /// <param name="entry"></param>
        private bool ExtractZipFileEntryToStream(ZipFile zipArchive, ZipEntry entry, ref Stream outputStream)
        {
            // A rejected entry leaves outputStream unchanged, so a null passed in stays null.
            if (entry == null || !entry.IsFile || !entry.IsCompressionMethodSupported() || entry.IsCrypted)
            {
                return false;
            }

            Stream currentEntryStream = zipArchive.GetInputStream(entry);
            if (outputStream == null)
            {
                // When no stream is given, a memory stream is created with the entry's
                // uncompressed size as its capacity.
                outputStream = StreamUtility.GetMemoryStreamWithBufferAccess(entry.Size);
            }
            // The copy reports progress through OnUnzipProgressUpdate, which keeps the bar moving
            // during long entries.
            StreamUtility.CopyStream(currentEntryStream, outputStream, new ProgressHandler(OnUnzipProgressUpdate), entry, entry.Name);


            // Only memory streams are rewound so the caller can read them from the start; file
            // streams are left at their end and closed by the caller.
            if (outputStream is MemoryStream)
                outputStream.Position = 0;

            return true;
        }

        private void OnUnzipProgressUpdate(object senderZipEntry, ProgressEventArgs progress)
        {
            #region Display progress of unzip operation

            // progress.Processed counts the bytes copied so far for the current entry only;
            // UpdateProgressBar adds the archive total to it.
            UpdateProgressBar(progress.Processed);

            #endregion
        }

        /// <summary>
        /// Percent done is (current entry bytes + completed entries' bytes) / estimated archive
        /// size. With an estimate of 1,000, 400 bytes done and 100 bytes into the current entry,
        /// (100 + 400) / 1000 gives 50%. The result is clamped to 0–100 because the manifest size
        /// is an estimate. With no estimate the bar shows 0 and the entry progress is not stored.
        /// </summary>
        private void UpdateProgressBar(long bytesProcessedForEntry)
        {
            int totalPercentDone = 0;
            if (_estimatedZipArchiveExtractedSize > 0)
            {
                _progressForZipEntry = bytesProcessedForEntry;
                double percentDone = ((_progressForZipEntry + _progressForZipArchive) / (double)_estimatedZipArchiveExtractedSize);
                totalPercentDone = (int)(percentDone * 100);
                if (totalPercentDone > 100)
                    totalPercentDone = 100;
                if (totalPercentDone < 0)
                    totalPercentDone = 0;
            }
            // A null StatusForm means no update run is active, so the percentage is computed but
            // not displayed.
            if (StatusForm == null)
                return;

            StatusForm.SetPercentDone(totalPercentDone);
        }

        #endregion

        #region Update Manifest Download from Server
        /// <summary>
        /// Picks the source from what was found. Packages found and not Online (Offline, Proxy or
        /// Unavailable) choose Zip without asking. No package and Online lets the user pick
        /// Internet only. Packages found and Online lets the user choose. No package and not Online
        /// only shows guidance and returns None. zipFiles is filled only when packages exist and a
        /// choice can involve them.
        /// </summary>
        private UPDATE_METHOD SelectUpdateMethod(out List<string> zipFiles)
        {
            zipFiles = new List<string>();
            List<string> zipFilesOnSDCard = new List<string>();
            // Package search runs before the Internet check, so an offline device still finds a
            // package on the card.
            zipFilesOnSDCard = GetZipUpdateOptions();

            Downloader.INTERNET_STATUS internetStatus = Downloader.GetInternetConnectionStatus();

            // The Internet status line is shown only when some network status was reported.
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


            UPDATE_METHOD meth = UPDATE_METHOD.None;
            // Internet only: GetSelectedMethod is asked with the package option off and the
            // Internet option on.
            if (zipFilesOnSDCard.Count == 0 && internetStatus == Downloader.INTERNET_STATUS.Online)
            {
                //Internet Only
                StatusForm.SetStatusText("Preparing for Internet Update");

                if (StatusForm.CancelRequested)
                    return UPDATE_METHOD.None;

                meth = StatusForm.GetSelectedMethod(false, true);
            }
            else if (zipFilesOnSDCard.Count > 0 && internetStatus != Downloader.INTERNET_STATUS.Online)
            {
                //Package only
                zipFiles = zipFilesOnSDCard;
                meth = UPDATE_METHOD.Zip;
            }
            else if (zipFilesOnSDCard.Count > 0 && internetStatus == Downloader.INTERNET_STATUS.Online)
            {
                StatusForm.SetStatusText("Select preferred update mode:");

                if (StatusForm.CancelRequested)
                    return UPDATE_METHOD.None;

                // Internet or Package
                zipFiles = zipFilesOnSDCard;
                // Both sources are offered; zipFiles is filled in advance in case the user picks
                // the package.
                meth = StatusForm.GetSelectedMethod(true, true);

            }
            else if (internetStatus == Downloader.INTERNET_STATUS.Unavailable)
            {
                #region Alert status, ask user to connect to internet, etc
                // With no USB folders, a PC shows a connection message; a device offers the WiFi
                // setup tool when it is installed, or else says no package was found. With USB
                // folders, the user is told no package was found on either drive.
                if (Constants.UsbDirs.Length == 0)
                {
                    if (Constants.IsPC)
                    {
                        MyMessageBox.ShowDialog(StatusForm, "Unable to access the lorriRo Servers. Please ensure your computer is connected to the Internet and try again.", "Internet Not Setup", MyMessageBoxButtons.OK);
                    }
                    else
                    {
                        //if wifi config app exists, ask to run...
                        if (System.IO.File.Exists(@"\ResidentFlash\Apps\WifiConfig.exe"))
                        {
                            if (MyMessageBox.ShowDialog(StatusForm
                                , "Device is not currently connected to the internet. Would you like to run the WiFi Connection Wizard?\r\nNote, it may be necessary to reboot your device after setting up a new wifi connection."
                                , "Internet Not Setup", MyMessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                // Only launches the tool and does not wait (last argument false);
                                // the user must start the update again afterwards.
                                Process.LaunchApp(@"\ResidentFlash\Apps\WifiConfig.exe", "", false);
                            }
                        }
                        else
                        {
                            NotifyUser("Unable to perform update; an update package has not been found." +
                                "\r\n\r\nVisit http://www.northwind-avionics.example/updates.aspx for instructions on" +
                                "\r\nupdating this GPS.", "Update File Not Found");
                        }
                    }
                }
                else
                {
                    NotifyUser("An update package was not found on the Flash Drive or SD Card." +
                        "\r\n\r\nVisit http://www.northwind-avionics.example/updates.aspx for instructions on" +
                        "\r\nupdating this GPS.", "Update File Not Found");
                }

                #endregion
            }
            else if (internetStatus == Downloader.INTERNET_STATUS.Proxy)
            {
                NotifyUser("Internet connection via proxy server is not supported", "No Internet Access");
            }
            else if (internetStatus == Downloader.INTERNET_STATUS.Offline)
            {
                NotifyUser("Unable to access the Internet, cannot perform update at this time.\r\nPlease ensure you are properly connected to the Internet and try again.", "No Internet Access");
            }

            return meth;
        }

        /// <summary>
        /// Runs the Internet update. It makes sure a full serial exists, tests the connection,
        /// fetches the server license and saves it, lets beta users pick a dataset, picks a
        /// manifest version from the installed software and downloads the server manifest. It then
        /// either starts the V9 upgrade or compares manifests and runs the selector dialog. Every
        /// failure shows a message and returns false; having nothing to update returns true.
        /// </summary>
        private bool UpdateFromInternet()
        {

            bool serialAddedByUser = false;

            StatusForm.SetStatusText("Connecting to server...");
            if (StatusForm.CancelRequested)
                return false;

            #region Make sure we have the full serial number, access our license from sd card, prepare filepaths

            //if the user is missing their serial, enter it make sure it's correct
            //save a SDLicense file with the full serial

            if (!_license.HasFullSerialNumber)
            {
                StatusForm.SetStatusText("Connecting to server...error");
                if (StatusForm.CancelRequested)
                    return false;

                if (Constants.IsPC)
                {
                    string updatedSerialNumber = DialogForms.GetSerialWindows.GetFullSerialNumber(_license.SerialNumber);
                    if (String.IsNullOrEmpty(updatedSerialNumber))     //user canceled or error occurred
                        return false;

                    serialAddedByUser = true;

                    LicenseManager.CreateLicFile(UserLicense.SDLicense, updatedSerialNumber); //just saving serial info right now, login will be done later
                    LoadLicense(); //reload user license with updatedSerialNumber now...
                }
                else
                {
                    NotifyUser("The License File on this device of a legacy format, and not linked to an online account." +
                        "\r\nYou must first perform a USB update to install the latest license file, then this update procedure should work." +
                        "\r\n\r\nCurrent Serial Number: " + _license.SerialNumber, "Legacy License Error");
                    return false;

                }
            }            
            #endregion
            #region Test Internet Connection
            //test internet connection
            //if it fails, user needs access to servers (a browser needs to open)

            Exception thrownEx;

            // Tries up to four growing timeouts before giving up; see the parameterless overload
            // below.
            bool connected = TestInternetConnection(out thrownEx);

            if (connected == false)
            {
                // An exception means the server could not be reached at all. No exception means a
                // page came back without the expected marker, so a browser on the device is opened
                // to let the user sign in to the network.
                if (thrownEx != null)
                {
                    //browser won't fix this one...so just end
                    NotifyUser("Unable to access lorriRo servers.  Please confirm you are properly attached to the Internet, or try again later.", "Internet not yet connected");
                    return false;
                }
                else
                {
                    string iebrowser = @"\Windows\IESample.exe";
                    if (System.IO.File.Exists(iebrowser))
                    {
                        NotifyUser("Unable to access lorriRo servers.  Additional login information may be required.  " +
                        "A browser will be opened to confirm your Internet access.  When done close the browser and select the Update option again.",
                        "Internet not yet connected");

                        Process.LaunchApp(iebrowser, "http://www.northwind-avionics.example/accesstest.htm", false);
                    }
                    else
                    {

                        string msg = "";
                        if (Constants.IsPC)
                            msg = "Unable to access lorriRo servers.  Please confirm you are properly attached to the Internet." +
                                "\r\nNote: It is possible this WiFi connection requires additional login information (which is common at some public hot-spots, hotels, etc).";
                        else
                            msg = "Unable to access lorriRo servers.  Please confirm you are properly attached to the Internet." +
                                "\r\nNote: It is possible this WiFi connection requires additional login information (which is common at some public hot-spots, hotels, etc)." +
                                 "  This device does not have the latest OS required to support this capability.  If you suspect this is why your device is unable to connect please contact Northwind Avionics support for help upgrading your unit.";
                        NotifyUser(msg, "Internet not yet connected");
                    }
                    return false;
                }
            }
            #endregion
            #region Now we download the server license and see if there's a valid license for this device

            UserLicense serverLicense;
            // The serial replaces the [serial] placeholder in the license request URL.
            string licInfoUrl = UpdaterConstants.LicenseFileRequestUrl.Replace("[serial]", _license.SerialNumber);
            if (!Downloader.DownloadLicenseFromServer(licInfoUrl, _license.SerialNumber, out serverLicense))
            {
                StatusForm.SetStatusText("Connecting to server...error");
                if (StatusForm.CancelRequested)
                    return false;

                NotifyUser("Unable to download account information.\r\nPlease ensure you are properly connected to the Internet, or try again later.", "Download Error");
                return false;
            }
            else
            {
                // Every error code ends the update; the only difference is the message shown for
                // each code.
                if (serverLicense.ErrorCode != UserLicense.UserLicenseError.NoError)
                {
                    if (serverLicense.ErrorCode == UserLicense.UserLicenseError.OnlineAccountNotFound)
                    {
                        StatusForm.SetStatusText("Connecting to server...error");
                        if (StatusForm.CancelRequested)
                            return false;
                        NotifyUser("An online account linked to this device was not found.\r\nIf you have an activiation code please register your device at www.northwind-avionics.example.\r\nOtherwise contact Northwind Avionics support to register your device.", "Account not found");
                    }
                    else if (serverLicense.ErrorCode == UserLicense.UserLicenseError.MultipleOnlineAccountsFound)
                    {
                        StatusForm.SetStatusText("Connecting to server...error");
                        if (StatusForm.CancelRequested)
                            return false;
                        NotifyUser("There are multiple accounts associated with this serial number.\r\nPlease contact Northwind Avionics support to resolve this issue.", "Download Error");
                    }
                    else if (serverLicense.ErrorCode == UserLicense.UserLicenseError.Other)
                    {
                        StatusForm.SetStatusText("Connecting to server...error");
                        if (StatusForm.CancelRequested)
                            return false;

                        NotifyUser(serverLicense.ErrorDescription, "Unable to Update");
                    }
                    else //ErrorCode == UserLicense.UserLicenseError.XmlException (or unknown)
                    {
                        StatusForm.SetStatusText("Connecting to server...error");
                        if (StatusForm.CancelRequested)
                            return false;

                        NotifyUser("Error downloading account information.\r\nPlease try again later.\r\nException Thrown", "Download Error");
                    }

                    if (serialAddedByUser)
                    {
                        System.IO.File.Delete(UserLicense.SDLicense); //leaving this would be bad, our partial lic would trigger the below messages...
                    }
                    return false; 
                }

                // An inactive license with an expiry date is reported as expired, and a PC offers
                // to open the renewal page. Without a date the account has no subscription at all.
                if (!serverLicense.HasActiveLicense)
                {

                    if (serverLicense.ExpDate != null)
                    {
                        if (Constants.IsPC)
                        {
                            if (MyMessageBox.ShowDialog(StatusForm, "Your data subscription expired on " + serverLicense.ExpDate.Value.ToShortDateString() + ". Would you like to renew now?", "Renew Subscription?", MyMessageBoxButtons.YesNo) == DialogResult.Yes)
                                System.Diagnostics.Process.Start("https://shop.northwindavionics.example/shop-t136/subscriptions.aspx"); // as 004's desktop build
                        }
                        else
                        {
                            NotifyUser("Your data subscription expired on " + serverLicense.ExpDate.Value.ToShortDateString() +
                            "\r\n\r\nPlease go to www.northwind-avionics.example to update your subscription, then try again.", "License Expired");
                        }
                    }
                    else
                    {
                        NotifyUser("Your online account does not have a data subscription." +
                        "\r\n\r\nPlease go to www.northwind-avionics.example to purchase a subscription, then try again.", "License Not Found");
                    }
                    return false;
                }
            }
            #endregion

            StatusForm.SetStatusText("Connecting to server...Done");
            if (StatusForm.CancelRequested)
                return false;

            #region save license to disk, beta check, file path stuffs...

            // SaveLicense skips super licenses, so for them _license stays as it was loaded.
            SaveLicense(serverLicense);

            if (serverLicense.AllowBetaAccess)
            {
                // The custom button labels map "Beta" to Yes and "Production" to No.
                if (MyMessageBox.ShowDialog(null, "Your login has been granted beta access; please select which dataset to use for this update.", "Beta?", MyMessageBoxButtons.YesNo, PopupLocation.Center, "Beta", "Production") == System.Windows.Forms.DialogResult.Yes)
                {
                    _betaMode = true;
                }
            }

            StatusForm.SetStatusText("Syncing kinipity pins");

            #endregion
            #region This section downloads the update manifest from the server

            StatusForm.SetStatusText("Downloading file manifest");
            if (StatusForm.CancelRequested)
                return false;

            bool serverConnected;

            // Defaults to manifest version 3. The major number before the first dot of the
            // installed version file decides: 7 or lower gives 1, 8 gives 2, anything higher gives
            // 3. For example "8.4.1" gives "8" and version 2. A missing file, a line without a dot
            // or with a leading dot, or a parse failure keeps 3.
            int reqManVer = 3;

            // The installed software version decides which manifest version to request
            string versionFilePath = System.IO.Path.Combine(Constants.SDCard, "navi\\softwareversion.txt");
            if (System.IO.File.Exists(versionFilePath))
            {
                try
                {
                    string versionLine = TextUtility.ReadFirstLine(versionFilePath);
                    if (versionLine.IndexOf(".") > 0)
                    {
                        string majorVersionText = versionLine.Substring(0, versionLine.IndexOf("."));
                        int majorVersion = int.Parse(majorVersionText);
                        if (majorVersion <= 7)
                            reqManVer = 1;
                        else if (majorVersion <= 8)
                            reqManVer = 2;
                        else
                            reqManVer = 3;
                    }
                }
                catch
                {
                }
            }

            // Get the manifest from the server
            string manifestUrl = UpdaterConstants.ServerManifestRequestUrl;
            manifestUrl = manifestUrl + "?manver=" + reqManVer;

            if (_betaMode) manifestUrl = manifestUrl + "&beta=1";
            // Serials starting with "mb" in any case ask the server for a manifest without radar;
            // IsGroupAllowedOnDevice also keeps aptimages off those devices.
            if (serverLicense.SerialNumber.ToLower().StartsWith("mb"))
            {
                manifestUrl = manifestUrl + "&noradar=1";
            }

            FreeSpace.Instance.UpdateDiskFreeSpace(Constants.SDCard);
            // DriveSize is the card's total size, not its free space, so a large card always gets
            // the high resolution dataset.
            if (FreeSpace.Instance.DriveSize > 13000000000L)
            {
                _highRes = true;
                manifestUrl = manifestUrl + "&highres=1";
            }


            // A null manifest covers both a failed connection and an unreadable response; both end
            // the update here.
            Manifest serverManifest = Manifest.DownloadManifestFromServer(manifestUrl, out serverConnected);
            if (serverManifest == null)
            {
                NotifyUser("Failed to get available updates list from the server.", "Internet Update Check Failed");
                return false;
            }
            #endregion
            #region Compare local to server and figure out what needs to be updated

            StatusForm.SetStatusText("Comparing server and device, finding updates");
            if (StatusForm.CancelRequested)
                return false;

            //localManifest is what is currently installed on the device
            Manifest localManifest = ManifestBuilder.BuildManifestForInstall(reqManVer);

            // For V8 and older installs, the required-upgrade message is checked first; if the
            // server has one, the user only sees an OK box. Otherwise the optional message lets
            // the user choose. Either way the V9 path downloads its own manifest and skips the
            // comparison below.
            if (reqManVer < 3 && V9UpgradeRequired(localManifest, _betaMode))
            {
                this.UpgradingToV9 = true;
                return PerformV9Upgrade(localManifest);
            }

            if (reqManVer < 3 && UserWantsV9Upgrade(localManifest, _betaMode))
            {
                this.UpgradingToV9 = true;
                return PerformV9Upgrade(localManifest);
            }

            this.UpgradingToV9 = false;
            

            //changesManifest is the update manifest, meaning the server != local for something
            Manifest changesManifest = GetChangesManifest(localManifest, serverManifest);
            if (changesManifest.ComponentGroups.Count == 0)
            {
                // Nothing to do
                NotifyUser("Nothing to download, your device is completely up to date", "Nothing to update");
                return true;
            }
            #endregion
            #region So now we have changesManifest, so instantiate the Download form and do the install

            StatusForm.SetStatusText("Preparing to perform update");

            if (StatusForm.CancelRequested)
                return false;


            // The status form is hidden while the selector runs as a modal dialog; SelectorForm is
            // set so the download methods and DeployFile can post messages to it.
            StatusForm.Hide();

            SelectorForm = new UpdateSelectorForm();
            SelectorForm.ShowDialog(null, this, localManifest, changesManifest, serverManifest);

            SelectorForm.Close();
            SelectorForm.Dispose();
            SelectorForm = null;

            StatusForm.SetStatusText("");
            StatusForm.Show();

            // The cancel flag is read after the dialog closes because CancelUpdate may have been
            // called during the download.
            if (_cancelRequested)
            {
                NotifyUser("Update Cancelled.", "Update Cancelled");
                return false;
            }

            NotifyUser("Update Complete.", "Update Complete");
            #endregion 

            return true;

        }



        /// <summary>
        /// Tries a 1, 2 and 5 second timeout in turn. If the 5 second attempt got a page without
        /// the marker and no exception, it stops there, since more waiting will not change that
        /// page. Otherwise a last 10 second attempt runs, for a worst case of about 18 seconds.
        /// thrownEx and the result only reflect the last attempt made.
        /// </summary>
        private static bool TestInternetConnection(out Exception thrownEx)
        {
            bool gotUnexpectedResult;

            //Try 1 second
            if (TestInternetConnection(1000, out thrownEx, out gotUnexpectedResult))
                return true;

            //Try 2 seconds
            if (TestInternetConnection(2000, out thrownEx, out gotUnexpectedResult))
                return true;

            //Try 5 seconds
            if (TestInternetConnection(5000, out thrownEx, out gotUnexpectedResult))
                return true;

            //Unexpected page content, return instantly, sort out browser stuff before testing again
            if (thrownEx == null && gotUnexpectedResult)
                return false;

            //Try bigger window for sloooooow connections
            if (TestInternetConnection(10000, out thrownEx, out gotUnexpectedResult))
                return true;

            return false;
        }

        /// <summary>
        /// Returns true only when the downloaded text contains SITEACCESSOKAY. Any other non-empty
        /// text sets gotUnexpectedResult, and an exception is handed back through thrownEx instead
        /// of being thrown.
        /// </summary>
        private static bool TestInternetConnection(int timeoutMills, out Exception thrownEx, out bool gotUnexpectedResult)
        {
            thrownEx = null;
            gotUnexpectedResult = false;
            try
            {
                string testResult = Downloader.DownloadFileText("http://www.northwind-avionics.example/accesstest.htm", timeoutMills);
                if (testResult != null && testResult.Contains("SITEACCESSOKAY"))
                {
                    return true;
                }
                else if (testResult.Length > 0)
                {
                    gotUnexpectedResult = true;
                }
            }
            catch (Exception ex)
            {
                thrownEx = ex;
            }

            return false;

        }

        /// <summary>
        /// Downloads the version 3 manifest, with the beta and no-radar options but not the high
        /// resolution one, and builds the changes from the V8 install with
        /// GetChangesManifestForV9Upgrade. It then runs the selector's V9 upgrade flow the same way
        /// UpdateFromInternet runs a normal update.
        /// </summary>
        private bool PerformV9Upgrade(Manifest localManifest)
        {
            // Get the manifest from the server
            string manifestUrl = UpdaterConstants.ServerManifestRequestUrl;
            manifestUrl = manifestUrl + "?manver=3";

            if (_betaMode) manifestUrl = manifestUrl + "&beta=1";
            // _license is checked for null here, unlike the other serial checks in this class.
            if (_license != null && _license.SerialNumber.ToLower().StartsWith("mb"))
            {
                manifestUrl = manifestUrl + "&noradar=1";
            }


            bool serverConnected;
            Manifest serverManifest = Manifest.DownloadManifestFromServer(manifestUrl, out serverConnected);
            if (serverManifest == null)
            {
                NotifyUser("Failed to get available updates list from the server.", "Internet Update Check Failed");
                return false;
            }

            Manifest changesManifest = GetChangesManifestForV9Upgrade(localManifest, serverManifest);

            StatusForm.SetStatusText("Preparing to perform update");

            if (StatusForm.CancelRequested)
                return false;


            StatusForm.Hide();

            SelectorForm = new UpdateSelectorForm();
            SelectorForm.PerformV9Upgrade(null, this, localManifest, changesManifest, serverManifest);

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
        /// Downloads the optional upgrade message through the file download URL template. Text
        /// containing "file not found" in any case means no offer is made; otherwise the text is
        /// shown and Yes returns true.
        /// </summary>
        private bool UserWantsV9Upgrade(Manifest localManifest, bool useBeta)
        {
            //get message...
            string msgUrl = UpdaterConstants.DownloadUrl;
            msgUrl = msgUrl.Replace("[groupname]", "navi");
            msgUrl = msgUrl.Replace("[filename]", "v9ReleaseMessage.txt");
            msgUrl = msgUrl.Replace("[componentdir]", "navi");
            msgUrl = msgUrl + "&manver=3";

            if (useBeta)
            {
                msgUrl = msgUrl + "&beta=1";
            }

            string msg = Downloader.DownloadFileText(msgUrl);
            if (!msg.ToLower().Contains("file not found"))
                if (MyMessageBox.ShowDialog(StatusForm, msg, "Upgrade to Version 9?", MyMessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                    return true;

            return false;
        }


        /// <summary>
        /// Same request for the required-upgrade message file; when the server has one, the user
        /// can only acknowledge it and the upgrade always runs.
        /// </summary>
        private bool V9UpgradeRequired(Manifest localManifest, bool useBeta)
        {
            //get message...
            string msgUrl = UpdaterConstants.DownloadUrl;
            msgUrl = msgUrl.Replace("[groupname]", "navi");
            msgUrl = msgUrl.Replace("[filename]", "v9ReleaseMessageReq.txt");
            msgUrl = msgUrl.Replace("[componentdir]", "navi");
            msgUrl = msgUrl + "&manver=3";

            if (useBeta)
            {
                msgUrl = msgUrl + "&beta=1";
            }

            string msg = Downloader.DownloadFileText(msgUrl);
            if (!msg.ToLower().Contains("file not found"))
            {
                MyMessageBox.ShowDialog(StatusForm, msg, "Upgrade to Version 9", MyMessageBoxButtons.OK); //required ok box
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the "server" manifest from fixed local folders with manifest version 3, and the
        /// installed manifest with version 2. From there it runs the same compare, selector and
        /// cancel flow as UpdateFromInternet.
        /// </summary>
        private bool UpdateFromLocal()
        {
            #region get server manifest from local drive

            MemoryStream newManifest;
            int newManVer = 3; //V9 manvers

            Manifest serverManifest = ManifestBuilder.BuildManifestForServer(@"c:\lorriro\manifest.xml", "c:\\lorriro\\sdmmcdisk_prod\\", false, out newManifest, false, newManVer, false, false);

            if (serverManifest == null)
            {
                NotifyUser("Failed to get available updates list from the server.", "Internet Update Check Failed");
                return false;
            }

            #endregion

            #region Compare local to server and figure out what needs to be updated

            StatusForm.SetStatusText("Comparing server and device, finding updates");
            if (StatusForm.CancelRequested)
                return false;

            //localManifest is what is currently installed on the device
            Manifest localManifest = ManifestBuilder.BuildManifestForInstall(2);

            //changesManifest is the update manifest, meaning the server != local for something
            Manifest changesManifest = GetChangesManifest(localManifest, serverManifest);
            if (changesManifest.ComponentGroups.Count == 0)
            {
                // Nothing to do
                NotifyUser("Nothing to download, your device is completely up to date", "Nothing to update");
                return true;
            }
            #endregion
            #region So now we have changesManifest, so instantiate the Download form and do the install

            StatusForm.SetStatusText("Preparing to perform update");

            if (StatusForm.CancelRequested)
                return false;


            StatusForm.Hide();

            SelectorForm = new UpdateSelectorForm();
            SelectorForm.ShowDialog(null, this, localManifest, changesManifest, serverManifest);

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
            #endregion
            return true;
        }




        #endregion

        #region Download Component Events
        public event EventHandler<DownloadComponentEventArgs> DownloadProgress;

        /// <summary>
        /// The total counters span the whole InstallUpdates run; the item counters cover the
        /// current group or component and are reset when it starts.
        /// </summary>
        long totalLength = 0;
        long totalBytesReceived = 0;
        string downloadItemName = null;
        long itemLength = 0;
        long itemBytesReceived = 0;

        /// <summary>
        /// Passed to the downloader as a Func&lt;long, bool&gt;. Each call adds the bytes to both
        /// counters, raises DownloadProgress with the current totals and returns false once cancel
        /// was requested. A call with 0 just republishes the counters after a reset.
        /// </summary>
        public bool DownloadBytesReceived(long additionalBytesReceived)
        {
            totalBytesReceived += additionalBytesReceived;
            itemBytesReceived += additionalBytesReceived;

            if (DownloadProgress != null)
                DownloadProgress(this, new DownloadComponentEventArgs(totalLength, totalBytesReceived, downloadItemName, itemLength, itemBytesReceived));

            return !_cancelRequested;
        }

        public event EventHandler<DownloadComponentEventArgs> DownloadStarted;
        /// <summary>
        /// The event arguments are built from the counter fields; componentName is not used.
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
        /// Only an existing temp folder is emptied; a missing one is not created here. The folder
        /// itself is kept so later extractions can write into it.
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
        /// Removes old chart folders first when upgrading to V9, then resets the counters and
        /// empties temp. Each group is then downloaded per component when its name is in
        /// FilenameBasedGroups, or as a whole otherwise. A cancel stops the run with false.
        /// Collected errors are shown once at the end, and the method still returns true when
        /// errors were reported.
        /// </summary>
        public bool InstallUpdates(Manifest manifest)
        {
            _errors = "";
            //First remove any folders that contain files that typically will not change file names between versions...leading to orphaned data on the drive
            if (UpgradingToV9)
            {
                SelectorForm.UpdateStatusMessage("Removing Old Sectionals...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "Sectionals\\");
                SelectorForm.UpdateStatusMessage("Removing Old Low Enroute Charts...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "LowEnroute\\");
                SelectorForm.UpdateStatusMessage("Removing Old Terminal Area Charts (TAC)...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "TAC\\");
                SelectorForm.UpdateStatusMessage("Removing Old Wide Area Charts (WAC)...", false);
                PathUtility.TryDeleteDirectory(Constants.SDCard + "WAC\\");
            }
            // manifest.Size is the total the progress events report against.
            totalLength = manifest.Size;

            totalBytesReceived = 0;
            itemLength = 0;
            itemBytesReceived = 0;
            downloadItemName = "";


            // Publishes the zeroed counters so the selector resets its display before the first
            // download.
            DownloadBytesReceived(0);

            CleanTempFolder();

            foreach (ComponentGroup group in manifest.ComponentGroups)
            {
                if (UpdaterConstants.FilenameBasedGroups.Contains(group.GroupName))
                {
                    DownloadAndDeployComponents(manifest, group);
                }
                else
                {
                    DownloadAndDeployGroup(manifest, group);
                }

                if (_cancelRequested)
                {
                    return false;
                }
            }

            if (_errors.Length > 0)
            {
                string message = "Some errors occurred while performing this update. This may indicate a problem with your SD card or your Internet connection. Please retry updating the components that failed. You may also use, if possible, Windows Explorer / Drive Properties utility to scan and repair your SD card. If the problem persists please contact Northwind Avionics support at support@northwind-avionics.example. \r\n\r\n";
                if (_errors.Length > 1000)
                    _errors = _errors.Substring(0, 1000) + "...";

                message += _errors;

                NotifyUser(message, "Errors During Update");
            }
            return true;
        }

        /// <summary>
        /// Downloads every file of every component in the group to temp, then deploys what is in
        /// temp. The first file that still fails after its retries records an error, empties temp
        /// and returns false, skipping the rest of the group. An exception inside one component is
        /// swallowed and the next component continues.
        /// </summary>
        public bool DownloadAndDeployGroup(Manifest manifest, ComponentGroup componentGroup)
        {

            itemLength = componentGroup.Size;
            itemBytesReceived = 0;
            downloadItemName = componentGroup.DisplayName;

            DownloadBytesReceived(0);
            OnDownloadStarted(downloadItemName);

            #region Download group components, deploy group's remaining files
            // Free space is checked once per group here; a shortage the user does not resolve
            // cancels the whole update, not just this group.
            if (!CheckForFreeSpace())
            {
                CancelUpdate();
                return false;
            }
            foreach (Component component in componentGroup.Components)
            {
                try
                {
                    foreach (ComponentFile componentFile in component.Files)
                    {
                        DownloadResult result = DownloadResult.Failed;

                        int retries = 0;

                        do
                        {
                            long lastBytesTotal = totalBytesReceived;

                            // The file's current location on the card is passed to the downloader
                            // along with the temp folder.
                            string targetFilePath = GetTargetPathFromManifest(manifest, componentFile.FileName);
                            result = DownloadFile(componentGroup.GroupName, component.ComponentDir, componentFile, Constants.TempDir, targetFilePath, manifest.ManifestVersion, _highRes);
                            if (_cancelRequested)
                            {
                                return false;
                            }
                            else
                            {
                                // A failed download of wxdata content is treated as success, so it
                                // is neither retried nor recorded as an error.
                                if (result == DownloadResult.Failed && component.ComponentDir.ToLower().Contains("wxdata"))
                                {
                                    result = DownloadResult.Success;
                                }

                                #region Update was a success or failure.  If failure we want to retry.
                                switch (result)
                                {
                                    case DownloadResult.Success:
                                        break;
                                    case DownloadResult.Dupe:
                                        break;
                                    default:
                                        //Failed CRC or Failed.  remove these file bytes received from bytes received count, and retry
                                        long dlBytes = totalBytesReceived - lastBytesTotal;
                                        totalBytesReceived = totalBytesReceived - dlBytes;
                                        itemBytesReceived = itemBytesReceived - dlBytes;
                                        retries += 1;
                                        if (result == DownloadResult.FailedCRC)
                                        {
                                            SelectorForm.UpdateStatusMessage("File " + componentFile.FileName + " Failed CRC Test, retrying in 2 seconds...", true);
                                        }
                                        else
                                        {
                                            SelectorForm.UpdateStatusMessage("File " + componentFile.FileName + " Failed to download, retrying in 2 seconds...", true);
                                        }

                                        // DoEvents lets the status message paint before the two
                                        // second sleep blocks the UI thread.
                                        Application.DoEvents();
                                        System.Threading.Thread.Sleep(2000);
                                        break;
                                }
                                #endregion
                            }
                        } while (result != DownloadResult.Success && result != DownloadResult.Dupe && retries <= 10);
                        switch (result)
                        {
                            case DownloadResult.Success:
                                break;
                            case DownloadResult.Dupe:
                                break;
                            default:
                                _errors += "Download failed, " + componentFile.FileName + ", result=" + result.ToString() + "\r\n";
                                _errors += "Unable to complete install of " + componentGroup.DisplayName + "\r\n\r\n";
                                CleanTempFolder();
                                return false;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            DeployRemainingFiles(manifest, false);
            OnDownloadCompleted(downloadItemName);
            return true;
            #endregion
        }

        /// <summary>
        /// Refreshes the free space figure for the card and, when less than 200 MB (209,715,200
        /// bytes) is left, shows the free space form and returns its answer. Enough space returns
        /// true without showing anything. The selector's timer is stopped while the form is open
        /// and started again afterwards.
        /// </summary>
        public bool CheckForFreeSpace()
        {
            bool resume = true;
            lorriRo.DialogForms.FreeSpace.Instance.UpdateDiskFreeSpace(Constants.SDCard);
            if (lorriRo.DialogForms.FreeSpace.Instance.SpaceAvailable < 200 * 1024 * 1024)
            {
                if (SelectorForm != null)
                {
                    SelectorForm.timer1.Enabled = false;
                }
                resume = lorriRo.DialogForms.FreeSpace.ShowForm();
                if (SelectorForm != null)
                {
                    SelectorForm.timer1.Enabled = true;
                }
            }
            return resume;
        }

        /// <summary>
        /// Like DownloadAndDeployGroup, but each component is its own progress item and is deployed
        /// as soon as its files are downloaded. Free space is checked before every file. A file
        /// that fails all its retries is recorded and the loop moves on to the next file. Only a
        /// cancel seen after a download returns false; otherwise the result is true.
        /// </summary>
        public bool DownloadAndDeployComponents(Manifest manifest, ComponentGroup componentGroup)
        {

            foreach (Component component in componentGroup.Components)
            {
                itemLength = component.Size;
                itemBytesReceived = 0;
                downloadItemName = ManifestBuilder.GetComponentDisplayName(componentGroup, component.Name);

                DownloadBytesReceived(0);
                OnDownloadStarted(downloadItemName);
                try
                {
                    foreach (ComponentFile componentFile in component.Files)
                    {
                        if (!CheckForFreeSpace())
                        {
                            CancelUpdate();
                            // The update is cancelled and this component's file loop ends, but the
                            // files already downloaded for it are still deployed below.
                            break;
                        }
                        DownloadResult result = DownloadResult.Failed;
                        int retries = 0;
                        do
                        {
                            long lastBytesTotal = totalBytesReceived;
                            string targetFilePath = GetTargetPathFromManifest(manifest, componentFile.FileName);
                            result = DownloadFile(componentGroup.GroupName, component.ComponentDir, componentFile, Constants.TempDir, targetFilePath, manifest.ManifestVersion, _highRes);
                            if (_cancelRequested)
                            {
                                return false;
                            }
                            else
                            {
                                switch (result)
                                {
                                    case DownloadResult.Success:
                                        break;
                                    case DownloadResult.Dupe:
                                        break;
                                    default:
                                        retries += 1;
                                        // Only the total counter is rolled back here; the item
                                        // counter keeps the failed attempt's bytes.
                                        long dlBytes = totalBytesReceived - lastBytesTotal;
                                        totalBytesReceived = totalBytesReceived - dlBytes;
                                        SelectorForm.UpdateStatusMessage("File download failed, retrying...", true);
                                        Application.DoEvents();
                                        System.Threading.Thread.Sleep(2000);
                                        break;
                                }
                            }
                        } while (result != DownloadResult.Success && result != DownloadResult.Dupe && retries <= 10);
                        switch (result)
                        {
                            case DownloadResult.Success:
                                break;
                            case DownloadResult.Dupe:
                                break;
                            default:
                                _errors += "Download failed, " + componentFile.FileName + ", result=" + result.ToString() + "\r\n";
                                _errors += "Unable to complete install of " + ManifestBuilder.GetComponentDisplayName(component.ParentComponentGroup, component.Name) + "\r\n\r\n";
                                CleanTempFolder();
                                // This break only leaves the switch, so the next file of the
                                // component is still tried.
                                break;
                        }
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

        public void CancelUpdate()
        {
            _cancelRequested = true;
        }

        /// <summary>
        /// Fills the download URL template with the group, the file's relative path and the
        /// component folder, then adds the beta, manifest version and high resolution options.
        /// wxdata zip files are downloaded and unpacked in one step, and their extracted names are
        /// stored in ZipFileManifests for DeployFile. Any other file is simply downloaded. Both
        /// paths report bytes through DownloadBytesReceived.
        /// </summary>
        public DownloadResult DownloadFile(string groupName, string componentDir, ComponentFile file, string targetPath, string currentVersionFilename, int manVer, bool highRes)
        {
            string downloadUrl = UpdaterConstants.DownloadUrl.Replace("[groupname]", groupName)
                .Replace("[filename]", file.RelativeFilePath)
                .Replace("[componentdir]", componentDir);
            if (_betaMode)
            {
                downloadUrl = downloadUrl + "&beta=1";
            }
            downloadUrl = downloadUrl + "&manver=" + manVer.ToString();
            if (highRes)
            {
                downloadUrl = downloadUrl + "&highres=true";
            }

            if (groupName.ToLower() == "wxdata" && file.FileName.ToLower().EndsWith(".zip"))
            {
                List<string> extractedFiles;
                DownloadResult result = Downloader.DownloadAndUnzipFile(downloadUrl, targetPath, file.FileName, currentVersionFilename, out extractedFiles, new Func<long, bool>(DownloadBytesReceived));
                if (result == DownloadResult.Success && extractedFiles != null)
                {
                    // The key is the lowercased zip name, for example "Radar.ZIP" is stored as
                    // "radar.zip", and a later download of the same zip replaces the old list.
                    if (ZipFileManifests.ContainsKey(file.FileName.ToLower()))
                    {
                        ZipFileManifests.Remove(file.FileName.ToLower());
                    }
                    ZipFileManifests.Add(file.FileName.ToLower(), extractedFiles);
                }
                return result;
            }

            return Downloader.DownloadFile(downloadUrl, targetPath, file.FileName, currentVersionFilename, new Func<long, bool>(DownloadBytesReceived));
        }


        /// <summary>
        /// Builds a manifest with the server's version that holds what the device lacks. A server
        /// group the device is allowed to have and missing from the local manifest is copied whole.
        /// Otherwise only components whose local lookup is null or has a different Version are
        /// copied. Groups with no changes and local groups missing on the server are left out.
        /// </summary>
        private Manifest GetChangesManifest(Manifest localManifest, Manifest serverManifest)
        {
            Manifest updateManifest = new Manifest();
            updateManifest.ManifestVersion = serverManifest.ManifestVersion;
            foreach (ComponentGroup serverGroup in serverManifest.ComponentGroups)
            {
                if (IsGroupAllowedOnDevice(_license.SerialNumber, serverGroup.GroupName))
                {
                    // IFR-only groups are offered only to licenses with an active IFR
                    // subscription.
                    if (_license.HasActiveIfrLicense || !serverGroup.IfrSubscriptionOnly)
                    {
                        ComponentGroup localGroup = localManifest.GetGroupByName(serverGroup.GroupName);

                    
                            if (localGroup == null)
                            {
                                updateManifest.ComponentGroups.Add(serverGroup);
                            }
                            else
                            {
                                List<Component> missingComponents = new List<Component>();
                                foreach (Component serverComponent in serverGroup.Components)
                                {
                                    // Components are matched by name and folder, so a component
                                    // that moved to another folder is compared against whatever
                                    // the lookup returns for the new one.
                                    Component localComponent = localGroup.GetOrCreateComponent(serverComponent.Name, serverComponent.ComponentDir);
                                    bool needToAdd = false;
                                    if (localComponent == null
                                        || (localComponent != null && (localComponent.Version != serverComponent.Version)))
                                    {
                                        needToAdd = true;
                                    }

                                    if (needToAdd)
                                    {
                                        missingComponents.Add(serverComponent);
                                    }
                                }

                                if (missingComponents.Count > 0)
                                {
                                    ComponentGroup updateGroup = updateManifest.GetOrCreateComponentGroup(serverGroup.GroupName);
                                    updateGroup.Components = missingComponents;
                                }
                            }
                        }
                }                
            }
            return updateManifest;
        }

        /// <summary>
        /// Same comparison as GetChangesManifest, but the result is always version 3, V9 chart
        /// groups are looked up under their V8 names, and components are matched by their V8 name
        /// and folder.
        /// </summary>
        private Manifest GetChangesManifestForV9Upgrade(Manifest localV8Manifest, Manifest serverV9Manifest)
        {

            Manifest updateManifest = new Manifest();
            updateManifest.ManifestVersion = 3;

            foreach (ComponentGroup serverGroup in serverV9Manifest.ComponentGroups)
            {
                if (IsGroupAllowedOnDevice(_license.SerialNumber, serverGroup.GroupName))
                {
                    if (_license.HasActiveIfrLicense || !serverGroup.IfrSubscriptionOnly)
                    {
                        //V9 chart groups are compared against their V8 counterparts on the device
                        string localGroupName = serverGroup.GroupName;
                        // Renamed chart groups: "enrlow" is looked up as "lowenroute", "vfrsec" as
                        // "sectionals", "vfrwac" as "wac" and "vfrtac" as "tac"; all other names
                        // are used as they are.
                        if (localGroupName == "enrlow")
                            localGroupName = "lowenroute";
                        else if (localGroupName == "vfrsec")
                            localGroupName = "sectionals";
                        else if (localGroupName == "vfrwac")
                            localGroupName = "wac";
                        else if (localGroupName == "vfrtac")
                            localGroupName = "tac";


                        ComponentGroup v8localGroup = localV8Manifest.GetGroupByName(localGroupName);

                        if (v8localGroup == null)
                        {
                            updateManifest.ComponentGroups.Add(serverGroup); 
                        }
                        else
                        {
                            List<Component> missingComponents = new List<Component>();
                            foreach (Component serverComponent in serverGroup.Components)
                            {
                                Component localV8Component = v8localGroup.GetOrCreateComponent(serverComponent.V8ComponentName, serverComponent.V8ComponentDir);
                                bool needToAdd = false;
                                if (localV8Component == null
                                    || (localV8Component != null && (localV8Component.Version != serverComponent.Version)))
                                {
                                    needToAdd = true;
                                }
                                //All vfr sections, low enroute, and high enroute charts should always be re-downloaded...
                                if (serverGroup.GroupName == "enrlow" | serverGroup.GroupName == "enrlowinset" | serverGroup.GroupName == "enrhigh" | serverGroup.GroupName == "enrhighinset" | serverGroup.GroupName == "vfrsec" | serverGroup.GroupName == "vfrtac" | serverGroup.GroupName == "vfrwac") 
                                {
                                    needToAdd = true;
                                }
                                if (needToAdd)
                                {
                                    missingComponents.Add(serverComponent);
                                }
                            }

                            if (missingComponents.Count > 0)
                            {
                                ComponentGroup updateGroup = updateManifest.GetOrCreateComponentGroup(serverGroup.GroupName);
                                updateGroup.Components = missingComponents;
                            }


                        }

                    }
                }
            }
            return updateManifest;
        }

        /// <summary>
        /// The first argument is a serial number. Serials starting with "mb" in any case never get
        /// the "aptimages" group; every other group is allowed for every serial.
        /// </summary>
        private bool IsGroupAllowedOnDevice(string license, string groupName)
        {
            if (license.ToLower().StartsWith("mb") && groupName.ToLower() == "aptimages")
            {
                return false;
            }

            return true;
        }

        private void SortUpdatesToShow()
        {
        }

        /// <summary>
        /// A null license result makes the caller stop with an error message.
        /// </summary>
        private bool LoadLicense()
        {
            _license = UserLicense.LoadCurrentLicense();
            return (_license != null);
        }

        /// <summary>
        /// Shows a message without an owner form, for callers that have no Updater instance or
        /// status form.
        /// </summary>
        public static void NotifyUserGlobal(string message, string title)
        {
            System.Windows.Forms.Form owner = null;
            MyMessageBox.ShowDialog(owner, message, title, MyMessageBoxButtons.OK);
        }

        public void NotifyUser(string message, string title)
        {
            // StatusForm is the owner; it is null outside the Perform methods.
            MyMessageBox.ShowDialog(StatusForm, message, title, MyMessageBoxButtons.OK);
        }

        /// <summary>
        /// Super licenses are never written to the system. _license is replaced only when the save
        /// reports success, so a failed save keeps the old license in use.
        /// </summary>
        private void SaveLicense(UserLicense newLicense)
        {
            if (!newLicense.IsSuperLicense)
            {
                if (newLicense.SaveToSystem())
                {
                    _license = newLicense;
                }
            }
        }


        #region Deploy Remaining Files
        /// <summary>
        /// Only files directly in temp are deployed; anything in subfolders of temp stays there.
        /// </summary>
        private void DeployRemainingFiles(Manifest manifest, bool unzip)
        {
            string[] filePaths = Directory.GetFiles(Constants.TempDir);
            for (int i = 0; i < filePaths.Length; ++i)
            {
                string filePath = filePaths[i];
                DeployFile(manifest, filePath, unzip);
            }
        }
        /// <summary>
        /// Combines the card, the component folder and the file's relative path. For example,
        /// component folder "navi" and relative path "data\\a.bin" give the card path plus
        /// "navi\\data\\a.bin". A file not in the manifest gives "".
        /// </summary>
        private string GetTargetPathFromManifest(Manifest manifest, string filename)
        {
            ComponentGroup targetGroup;
            Component targetComponent;
            ComponentFile file = manifest.GetComponentFileByFileName(filename, out targetComponent, out targetGroup);
            if (targetGroup != null && targetComponent != null)
            {
                string componentTargetPath = System.IO.Path.Combine(Constants.SDCard, targetComponent.ComponentDir);
                string fileTargetPath = System.IO.Path.Combine(componentTargetPath, file.RelativeFilePath);

                return fileTargetPath;
            }
            return "";
        }
        /// <summary>
        /// Moves one temp file to its place on the card. The target is found through the file's
        /// manifest entry, or through the zip it was extracted from. Files with no match stay in
        /// temp. An existing target is deleted first, retrying after clearing its attributes when
        /// the first delete fails. When the move fails but an identical file is already in place,
        /// no warning is shown.
        /// </summary>
        private void DeployFile(Manifest manifest, string sourceFilePath, bool unzip)
        {
            if (File.Exists(sourceFilePath))
            {
                FileInfo tempFile = new FileInfo(sourceFilePath);
                if (SelectorForm != null)
                {
                    SelectorForm.UpdateStatusMessage("(d) " + tempFile.Name, false); // Moving from temp folder
                }

                bool deDupeDelError = false;
                ComponentGroup group;
                Component comp;
                // Looked up by bare file name, so two manifest entries with the same name resolve
                // to whichever the manifest returns first.
                ComponentFile file = manifest.GetComponentFileByFileName(tempFile.Name, out comp, out group);
                if (file == null)
                {
                    string componentDir = "";
                    //first find the zip file this file was extracted from...
                    foreach (KeyValuePair<string, List<string>> kvp in ZipFileManifests)
                    {
                        foreach (string zippedFile in kvp.Value)
                        {
                            if (zippedFile.ToLower() == tempFile.Name.ToLower())
                            {
                                // Despite its name, componentDir now holds the zip's key, the zip
                                // file name, which is then looked up in the manifest.
                                componentDir = kvp.Key;
                                break;
                            }
                        }
                        if (componentDir != "")
                        {
                            break;
                        }
                    }
                    if (componentDir != "")
                    {
                        // The extracted file takes the zip's component and subfolder, so it lands
                        // next to its zip.
                        file = manifest.GetComponentFileByFileName(componentDir, out comp, out group); //map the file to its zip file's entry in the manifest
                    }
                }

                if (file != null && comp != null && group != null)
                {
                    string relComponentDir = System.IO.Path.Combine(Constants.SDCard, comp.ComponentDir); //destination folder is constructed from manifest...

                    // The subfolder is the relative path minus the file name: "tiles\\x.zip" with
                    // file name "x.zip" gives "tiles\\". The temp file's own name is then added,
                    // which for zip contents differs from the manifest file name.
                    string subDir = file.RelativeFilePath.Substring(0, file.RelativeFilePath.Length - file.FileName.Length);
                    string subDirPath = System.IO.Path.Combine(relComponentDir, subDir);
                    string targetFilePath = System.IO.Path.Combine(subDirPath, tempFile.Name);

                    PathUtility.EnsureDirectoryExistsForFilePath(targetFilePath);

                    if (File.Exists(targetFilePath))
                    {
                        try
                        {
                            // The target is removed first because File.Move does not overwrite an
                            // existing file.
                            File.Delete(targetFilePath);
                        }
                        catch (Exception)
                        {
                            //So, we can't delete the file from the directory.
                            //Update it's attributes to reflect the fact that it can be deleted, then throw in the new...
                            try
                            {
                                FileInfo dFile = new FileInfo(targetFilePath);
                                dFile.Attributes = FileAttributes.Normal;
                                File.Delete(targetFilePath);
                            }
                            catch (Exception)
                            {
                                // Recorded only to add a note to the later warning; the move is
                                // still attempted.
                                deDupeDelError = true;
                            }
                        }
                    }
                    try
                    {
                        File.Move(sourceFilePath, targetFilePath);

                        // Only zips placed under a wxdata folder are expanded, and only when the
                        // caller asked for it. They are extracted into the folder the zip now sits
                        // in.
                        if (unzip && targetFilePath.ToLower().Contains(".zip") && relComponentDir.ToLower().Contains("wxdata"))
                        {
                            FileInfo cFile = new FileInfo(targetFilePath); //don't delete the zip file after unzipping...v9 zips are not to be deleted
                            if (SelectorForm != null)
                            {
                                SelectorForm.UpdateStatusMessage("(e) " + tempFile.Name, false); //expanding zip...
                            }
                            UnzipFile(targetFilePath, cFile.DirectoryName);

                        }
                    }
                    catch (Exception ex)
                    {
                        NotifyUser(ex.Message, "Error");
                        bool deDupes = false;
                        try
                        {
                            FileInfo sFile = new FileInfo(sourceFilePath);
                            FileInfo dFile = new FileInfo(targetFilePath);
                            // Files of equal length are compared by CRC; a match means the right
                            // content is already in place and the move failure is not reported
                            // further.
                            if (sFile.Length == dFile.Length)
                            {
                                int? sCrc = Downloader.GetFileCRC(sourceFilePath, 0);
                                int? dCrc = Downloader.GetFileCRC(targetFilePath, 0);
                                deDupes = (sCrc.HasValue && dCrc.HasValue && sCrc.Value == dCrc.Value);
                            }
                        }
                        catch (Exception exx)
                        {
                            NotifyUser(exx.Message, "Error 2");
                        }
                        if (!deDupes)
                        {
                            NotifyUser(sourceFilePath + " to " + targetFilePath, "Error");
                            string dedupeDelErrorStr = "Unable to deploy " + tempFile.Name;
                            if (deDupeDelError)
                            {
                                dedupeDelErrorStr += "\r\n(Unable to delete existing file)";
                            }
                            NotifyUser(dedupeDelErrorStr, "Warning");
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Extracts a zip into the folder, creating the folder if needed and overwriting existing
        /// files without asking. A missing zip file does nothing.
        /// </summary>
        public static void UnzipFile(string zipFile, string unzipFolder)
        {
            if (File.Exists(zipFile))
            {
                if (!Directory.Exists(unzipFolder))
                {
                    Directory.CreateDirectory(unzipFolder);
                }
                FastZip fz = new FastZip();
                fz.ExtractZip(zipFile, unzipFolder, FastZip.Overwrite.Always, null, "", "", true);
            }
        }
        #endregion
    }
}
