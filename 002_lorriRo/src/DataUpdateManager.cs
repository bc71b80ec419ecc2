/*
 * Downloads the data components listed in a manifest, stages each file in the temporary folder,
 * and then moves or unzips the files into the base data folder while reporting progress through
 * events. A manifest comes from a cached or pending file, from local files, or from the server
 * through RefreshManifest, which also marks each component's status. ApplyManifest runs
 * PrepareDownload, which calls DownloadGroups. DownloadGroups sends chart groups through
 * DownloadComponents and all other groups through DownloadGroup, and both retry each file through
 * DownloadFile. InstallTempFiles then moves the staged files, disabling registered file resources
 * while their files are replaced and re-enabling them afterwards. The static Instance slot, the
 * cancelled flag together with WebDownloader.CancelRequested, and the byte counters are state
 * shared by all these steps, so the temporary folder must be cleared and the counters reset before
 * a run, as DownloadGroups does.
 */
using lorriRo;
using static lorriRo.AviationMap;
using lorriRo.Data;
using lorriRo.Unzip;
using lorriRo.Updating;
using static lorriRo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

internal class DataUpdateManager : IStopRenderingSource
{
    #region --------- static ---------

    public static readonly object SyncRoot = new object();

    /// <summary>
    /// Set by DownloadGroups to the current application time, and only when a run ends with no
    /// failed group or component.
    /// </summary>
    public static Time LastUpdateTime = Time.Zero;

    public static bool Enabled = false;

    public const bool SkipVerification = false;

    /// <summary>
    /// Holds the most recently constructed manager; the constructor overwrites it, and
    /// ReleaseInstance or the finalizer clears it only while it still points at that same object.
    /// </summary>
    private static DataUpdateManager instance;

    public static event Action UpdateCompleted;

    /// <summary>
    /// runs once after the pending manifest has been loaded
    /// </summary>
    public static event Action DeferredAction;

    /// <summary>
    /// The setter is private, so only the constructor, the finalizer and ReleaseInstance change
    /// which manager is current.
    /// </summary>
    public static DataUpdateManager Instance
    {
        get { return instance; }
        private set { instance = value; }
    }

    /// <summary>
    /// Raises the static completion event only when at least one handler is attached, so calling it
    /// with no subscribers does nothing.
    /// </summary>
    public static void RaiseUpdateCompleted()
    {
        if (UpdateCompleted != null)
            UpdateCompleted();
    }

    /// <summary>
    /// Rewrites the marker only if the file already exists; it is opened with append set to false,
    /// so its old content is replaced by a single line. A write error is logged, not thrown.
    /// </summary>
    public static void WriteCompleteMarker()
    {
        if (File.Exists(Constants.DataUpdateCompleteFile))
        {
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(Constants.DataUpdateCompleteFile, false);

                writer.WriteLine(StringTable.Lookup(97083));
            }
            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(97045), e);
            }
            finally
            {
                // Runs whether or not the write succeeded, so the file handle is released even
                // when WriteLine throws.
                if (writer != null) { writer.Close(); writer.Dispose(); writer = null; };
            }
        }
    }

    #endregion
    #region --------- init ---------

    /// <summary>
    /// Reads the singleton on every access; RefreshManifest stops at once when this is null.
    /// </summary>
    private SubscriptionManager Subscriptions { get { return SubscriptionManager.Instance; } }

    /// <summary>
    /// Set by RequestCancel, by a silent run whose retries are used up, or by the user pressing
    /// Cancel in a retry dialog. Being private, only this class touches it, and no path here sets
    /// it back to false, so a cancelled manager stays cancelled for later runs.
    /// </summary>
    private bool cancelled;

    /// <summary>
    /// Used as the dialog owner in ShowError and as the target of ShowHostStatus; when it is null,
    /// host status text is skipped and dialogs open without an owner.
    /// </summary>
    private FormHost owner;

    /// <summary>
    /// StillActive compares the application time against this value; the maximum default keeps the
    /// manager active for as long as it is the current Instance.
    /// </summary>
    public Time ExpiryTime = Time.MaximumValue;

    /// <summary>
    /// overall download progress in percent
    /// </summary>
    public int Percent;

    /// <summary>
    /// no message boxes are shown and failed downloads are not retried on request
    /// </summary>
    public bool IsSilent;

    /// <summary>
    /// Incremented once for each finished group in DownloadGroup, and once for each finished
    /// component in DownloadComponents.
    /// </summary>
    public int ChangeCount;

    /// <summary>
    /// name of the group or component being downloaded
    /// </summary>
    public string CurrentGroupName;

    /// <summary>
    /// number of all bytes to be downloaded
    /// </summary>
    public long TotalBytes;

    /// <summary>
    /// Grows through AddProgress and is rolled back by the bytes of a failed attempt;
    /// PrepareDownload returns it, so 0 tells ApplyManifest that nothing was downloaded.
    /// </summary>
    public long BytesDownloaded;

    /// <summary>
    /// Size of the unit being fetched: the whole group in DownloadGroup, or a single component in
    /// DownloadComponents.
    /// </summary>
    public long CurrentGroupSize;

    /// <summary>
    /// Reset to 0 at the start of each group or component, so it counts only the bytes of the
    /// current unit.
    /// </summary>
    public long SessionBytes;

    public event Action<string, bool> StatusChanged;

    /// <summary>
    /// Each of the three range events carries total bytes, downloaded bytes, the current unit's
    /// name and size, and the session bytes, copied from the fields at the moment the event is
    /// raised.
    /// </summary>
    public event EventHandler<RangeEventArgs> ProgressChanged;

    public event EventHandler<RangeEventArgs> GroupStarted;

    public event EventHandler<RangeEventArgs> GroupFinished;

    /// <summary>
    /// Raised by InstallTempFiles before any staged file is moved; Finalized follows after the
    /// moved resources have been re-enabled.
    /// </summary>
    public event Action<DataUpdateManager> Preparing;

    public event Action<DataUpdateManager> Finalized;

    /// <summary>
    /// manifest of the components that can be downloaded
    /// </summary>
    public Manifest Manifest { get; set; }

    /// <summary>
    /// Registers the new object as the current Instance, replacing any earlier manager without
    /// notifying it.
    /// </summary>
    public DataUpdateManager()
    {
        Instance = this;
    }

    /// <summary>
    /// Clears the static slot only if it still refers to this object, so a newer manager that has
    /// already taken the slot stays registered.
    /// </summary>
    ~DataUpdateManager()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Builds a short log text from string-table pieces, the current percent and the hash code,
    /// which tells instances apart.
    /// </summary>
    public override string ToString()
    {
        return string.Concat(StringTable.Lookup(97097), Percent, StringTable.Lookup(97106), GetHashCode(), StringTable.Lookup(36248));
    }

    public void ReleaseInstance()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Reports activity only while this object is the registered Instance and the application time
    /// has not reached ExpiryTime.
    /// </summary>
    bool IStopRenderingSource.StillActive()
    {
        return Instance == this && Time.ApplicationTime < ExpiryTime;
    }

    private void SetStatus(string text, bool addEmptyLine)
    {
        if (StatusChanged != null)
            StatusChanged(text, addEmptyLine);
    }

    private void ShowHostStatus(string text)
    {
        if (owner != null)
            owner.ShowStatus(text);
    }

    #endregion
    #region --------- manifest ---------

    /// <summary>
    /// LoadManifestFromFile ignores the path when a manifest is already set, so an existing
    /// manifest takes precedence over the cached file.
    /// </summary>
    public bool LoadCachedManifest()
    {
        string path = Path.Combine(Constants.BaseDataDir + StringTable.Lookup(82878), StringTable.Lookup(83943));
        return LoadManifestFromFile(path);
    }

    /// <summary>
    /// The deferred handlers run after the load whether or not it succeeded, and the event is then
    /// cleared, so each subscription fires at most once.
    /// </summary>
    public bool LoadPendingManifest()
    {
        string path = Path.Combine(Constants.BaseDataDir + StringTable.Lookup(82878), StringTable.Lookup(83867));
        bool result = LoadManifestFromFile(path);

        if (DeferredAction != null)
        {
            DeferredAction();
            DeferredAction = null;
        }

        return result;
    }

    /// <summary>
    /// Builds a manifest from local files only when none is set yet, then applies whichever
    /// manifest is present.
    /// </summary>
    public bool LoadManifestForGroups(string regionCode, GroupCode group, List<string> subGroups)
    {
        if (Manifest == null)
            Manifest = ManifestWriter.CreateManifestFromFiles(regionCode, group, subGroups);

        return ApplyManifest(Manifest);
    }

    public bool LoadManifestFromFile(string path)
    {
        if (Manifest == null)
            Manifest = ManifestWriter.LoadManifestFromPath(path);

        return ApplyManifest(Manifest);
    }

    /// <summary>
    /// Resets the downloader's cancel flag, switches the manager to silent mode, which stays set
    /// afterwards, and downloads through PrepareDownload with maxRetries 0. For non-chart groups
    /// the first failed attempt raises attempts to 1, which is at least 0, so silent mode cancels
    /// the run. DownloadGroups then returns false, PrepareDownload returns 0, and this method
    /// returns false. Chart groups use their own fixed limit of five tries instead.
    /// </summary>
    public bool ApplyManifest(Manifest manifest)
    {
        WebDownloader.CancelRequested = false;
        Manifest = manifest;

        // A missing manifest, or one whose update check found nothing, ends here without touching
        // the download state.
        if (Manifest == null || !Manifest.AreUpdatesAvailable)
            return false;

        try
        {
            IsSilent = true;

            // A result of 0 covers both an aborted run and a run in which no bytes were
            // transferred.
            if (PrepareDownload(false, false, 0) <= 0L)
                return false;
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(97114), ex);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unless localOnly is set, a missing manifest is first fetched from the server. When no
    /// manifest can be had, the download step is skipped, but the cache cleanup still runs. Any
    /// exception is logged, and the bytes counted so far are returned.
    /// </summary>
    public long PrepareDownload(bool interactive, bool localOnly, int maxRetries)
    {
        try
        {
            if (Manifest == null && !localOnly)
                RefreshManifest();

            if (Manifest != null)
            {
                if (!DownloadGroups(Manifest, maxRetries))
                    return 0L;
            }

            // The completion marker is rewritten only on interactive runs; silent runs leave it
            // alone.
            if (!IsSilent)
                WriteCompleteMarker();

            lorriRo.NavDB.Cache.ClearNullEntries();

            // In local-only mode, having no manifest is reported to the user in a dialog.
            if (localOnly && Manifest == null)
                ShowError(StringTable.Lookup(97171), StringTable.Lookup(97229));
        }
        catch (Exception e)
        {
            Log.Error(StringTable.Lookup(97247), e);
        }

        return BytesDownloaded;
    }

    /// <summary>
    /// gets the manifest from the server and marks components that need an update
    /// </summary>
    public void RefreshManifest()
    {
        // Without a subscription manager nothing is fetched. Between steps, the cancelled flag is
        // checked so that a cancel request stops the work before the next network or filtering
        // step.
        if (Subscriptions == null)
            return;

        ShowHostStatus(StringTable.Lookup(96785));

        if (cancelled)
            return;

        bool available;
        // The region name read from the settings gets an extra suffix when low-resolution chart
        // data is switched off, so a different manifest is requested from the server.
        string regionCodeName = AppSettings.ProcessFile;

        if (!AppState.AppSettings.DownloadLowResolutionChartData)
            regionCodeName += StringTable.Lookup(96875);

        Manifest = Manifest.DownloadManifestFromServer(regionCodeName, out available);

        // A failed download leaves Manifest null and only logs a warning; callers then see no
        // manifest and download nothing.
        if (Manifest == null)
        {
            Log.Warn(StringTable.Lookup(96886), available, regionCodeName);
            return;
        }

        Log.Info(StringTable.Lookup(96858), Manifest.Size);

        // Matching groups are collected first and removed in a second loop, because removing from
        // the list inside its own foreach would throw.
        List<string> excludedGroups = new List<string>(new string[] { StringTable.Lookup(82859) });
        List<ComponentGroup> removedGroups = new List<ComponentGroup>();

        foreach (ComponentGroup componentGroup in Manifest.ComponentGroups)
        {
            if (excludedGroups.Contains(componentGroup.GroupName))
                removedGroups.Add(componentGroup);
        }

        foreach (ComponentGroup componentGroup in removedGroups)
        {
            Manifest.ComponentGroups.Remove(componentGroup);
        }

        ShowHostStatus(StringTable.Lookup(96908));

        if (cancelled)
            return;

        // The update check runs after the subscription filter, so component statuses are computed
        // on the manifest as the filter leaves it.
        ManifestWriter.FilterManifest(Manifest, Subscriptions);

        CheckForUpdates();

        // The state tables are reset before the associations are assigned from this manifest.
        StateMembershipMap.ResetTables();
        StateMembershipMap.AssignStateAssociations(Manifest);
    }

    /// <summary>
    /// Fetches a reply text from a fixed address. A null reply, or one containing the expected
    /// marker, counts as passing. Otherwise an error is shown, the launcher is started if its file
    /// exists, and false is returned. Any exception also shows an error and returns false.
    /// </summary>
    private bool CheckApplicationVersion()
    {
        try
        {
            string reply = WebDownloader.DownloadString(StringTable.Lookup(97017));

            if (reply == null || reply.Contains(StringTable.Lookup(96991)))
                return true;

            string launcherPath = StringTable.Lookup(91438);

            if (File.Exists(launcherPath))
            {
                ShowError(StringTable.Lookup(91492), StringTable.Lookup(91183));
                lorriRo.Platform.AppLauncher.LaunchApp(launcherPath, StringTable.Lookup(97017), false);
            }
            else
            {
                ShowError(StringTable.Lookup(91146), StringTable.Lookup(91183));
            }

            return false;
        }
        catch
        {
            ShowError(StringTable.Lookup(91951), StringTable.Lookup(91183));
            return false;
        }
    }

    /// <summary>
    /// sets the status of every component and tells if anything has to be downloaded
    /// </summary>
    private bool CheckForUpdates()
    {
        // Every component first becomes Current. A version mismatch makes it NotInstalled when
        // there is no local version, or Expired otherwise, and its files are then not checked. A
        // matching version is still downgraded to MissingFiles by the first file that exists only
        // on the server or is listed as corrupted. The result is stored on the manifest, where
        // ApplyManifest reads it.
        Log.Info(StringTable.Lookup(90452), Manifest.ComponentGroups.Count);

        bool updatesAvailable = false;

        foreach (ComponentGroup componentGroup in Manifest.ComponentGroups)
        {
            // Counted per group and used only to cap logging: a group with five expired components
            // logs three lines, yet all five are marked Expired.
            int reported = 0;

            foreach (Component component in componentGroup.Components)
            {
                component.Status = ComponentStatus.Current;

                if (component.LocalVersion != component.Version)
                {
                    reported++;

                    if (string.IsNullOrEmpty(component.LocalVersion))
                    {
                        component.Status = ComponentStatus.NotInstalled;
                    }
                    else
                    {
                        if (reported <= 3)
                            Log.Info(StringTable.Lookup(90601), component.LocalVersion, component.Version, componentGroup.GroupName, component.Name);

                        component.Status = ComponentStatus.Expired;
                    }

                    updatesAvailable = true;
                    continue;
                }

                foreach (ComponentFile file in component.Files)
                {
                    // A file listed as corrupted causes a re-download even when its version
                    // matches.
                    bool corrupted = FileResource.CorruptedResourceFiles.Contains(file.FileName);

                    if (file.ExistsOnlyOnServer || corrupted)
                    {
                        reported++;

                        if (reported <= 3)
                            Log.Info(StringTable.Lookup(90576), file.RelativeFilePath, componentGroup.GroupName, component.Name);

                        component.Status = ComponentStatus.MissingFiles;
                        updatesAvailable = true;
                        break;
                    }
                }
            }
        }

        Manifest.AreUpdatesAvailable = updatesAvailable;
        return updatesAvailable;
    }

    #endregion
    #region --------- download ---------

    /// <summary>
    /// Adds to both counters and raises ProgressChanged. It returns false once the run is
    /// cancelled; DownloadFile passes this method as the progress callback to the downloader.
    /// Calling it with 0 only publishes the current state.
    /// </summary>
    public bool AddProgress(long bytes)
    {
        BytesDownloaded += bytes;
        SessionBytes += bytes;

        if (ProgressChanged != null)
            ProgressChanged(this, new RangeEventArgs(TotalBytes, BytesDownloaded, CurrentGroupName, CurrentGroupSize, SessionBytes));

        return !cancelled;
    }

    public void RaiseGroupStarted(string name)
    {
        // The event arguments use the CurrentGroupName field, not the name parameter, so callers
        // set the field before raising.
        if (GroupStarted != null)
            GroupStarted(this, new RangeEventArgs(TotalBytes, BytesDownloaded, CurrentGroupName, CurrentGroupSize, SessionBytes));
    }

    public void RaiseGroupFinished(string name)
    {
        // Counts finished units before notifying listeners, so handlers already see the new count.
        ChangeCount++;

        if (GroupFinished != null)
            GroupFinished(this, new RangeEventArgs(TotalBytes, BytesDownloaded, CurrentGroupName, CurrentGroupSize, SessionBytes));
    }

    /// <summary>
    /// Runs at the start of each DownloadGroups call because InstallTempFiles installs every file
    /// found in the temporary folder, and leftovers from an earlier run would otherwise be
    /// installed too.
    /// </summary>
    private void CleanTempFolder()
    {
        if (Directory.Exists(Constants.TempDir))
        {
            Paths.EnsureDirectoryExists(Constants.TempDir, false);
            Paths.TryDeleteDirectoryContents(Constants.TempDir);
        }
    }

    /// <summary>
    /// downloads all selected component groups
    /// </summary>
    /// <returns>false if aborted</returns>
    public bool DownloadGroups(Manifest manifest, int maxRetries)
    {
        // Resets the cancel flag and all counters, takes the selected download size as the total,
        // and publishes a zero-progress event before any group starts. A cancellation returns
        // false at once, with no summary dialog. Failures alone still return true.
        WebDownloader.CancelRequested = false;

        TotalBytes = manifest.SelectedDownloadSize;
        BytesDownloaded = 0;
        CurrentGroupSize = 0;
        SessionBytes = 0;
        CurrentGroupName = "";
        AddProgress(0);
        CleanTempFolder();

        // Holds ComponentGroup entries from DownloadGroup and Component entries from
        // DownloadComponents, which is why the summary tries both casts.
        List<object> failed = new List<object>();

        foreach (ComponentGroup componentGroup in manifest.ComponentGroups)
        {
            if (!componentGroup.IsSelected)
                continue;

            List<object> groupFailures;

            // Groups listed in the chart settings are fetched and installed component by
            // component, so one failed chart does not block the others. Every other group is
            // all-or-nothing.
            if (AppSettings.ChartGroups.Contains(componentGroup.Code))
            {
                Log.Info(StringTable.Lookup(91997), componentGroup.DisplayName);
                groupFailures = DownloadComponents(manifest, componentGroup);
            }
            else
            {
                Log.Info(StringTable.Lookup(92058), componentGroup.DisplayName);
                groupFailures = DownloadGroup(manifest, componentGroup, maxRetries);
            }

            if (groupFailures != null)
            {
                Log.Warn(StringTable.Lookup(92095), componentGroup.DisplayName);
                failed.AddRange(groupFailures);
            }

            if (cancelled)
                return false;
        }

        Log.Info(StringTable.Lookup(92151));

        // The summary dialog appears only on interactive runs and lists one line for each failed
        // group or component.
        if (!IsSilent && failed.Count > 0)
        {
            StringBuilder list = new StringBuilder();

            foreach (object item in failed)
            {
                ComponentGroup failedGroup = item as ComponentGroup;
                Component failedComponent = item as Component;

                if (failedGroup != null)
                    list.AppendLine(StringTable.Lookup(92116) + failedGroup.DisplayName);
                else if (failedComponent != null)
                    list.AppendLine(StringTable.Lookup(92116) + failedComponent.Name);
                else
                    list.AppendLine(StringTable.Lookup(92116) + item);
            }

            iMessageBox.Show(null, StringTable.Lookup(92124) + Environment.NewLine + list.ToString() + Environment.NewLine + StringTable.Lookup(91653), StringTable.Lookup(91723), iMessageBox.Buttons.OK);
        }

        // The last update time moves only when nothing failed; a partial run leaves it unchanged.
        if (failed.Count == 0)
            LastUpdateTime = Time.ApplicationTime;

        return true;
    }

    /// <returns>list with the group if a file could not be downloaded, null otherwise</returns>
    public List<object> DownloadGroup(Manifest manifest, ComponentGroup componentGroup, int maxRetries)
    {
        // Progress is re-based on the whole group: its size becomes the unit size, and the session
        // count restarts. If CanDownload refuses, the manager is cancelled and null is returned,
        // so DownloadGroups records no failure but stops on the cancelled flag.
        CurrentGroupSize = componentGroup.Size;
        SessionBytes = 0;
        CurrentGroupName = componentGroup.DisplayName;
        AddProgress(0);
        RaiseGroupStarted(CurrentGroupName);

        if (!CanDownload())
        {
            RequestCancel();
            return null;
        }

        // Nothing is installed until every selected component of the group has been fetched; a
        // single failed file deletes all staged files and reports the whole group.
        foreach (Component component in componentGroup.Components)
        {
            if (!component.IsDownloadPossible)
                continue;
            if (!component.IsSelected)
                continue;

            try
            {
                foreach (ComponentFile file in component.Files)
                {
                    if (!file.ExistsOnServer)
                        continue;

                    DownloadResult result = DownloadResult.Failed;
                    int attempts = 0;

                    // With maxRetries 3, attempts 1 and 2 loop again after a failure. The third
                    // failure reaches the limit: silent mode cancels, while interactive mode asks
                    // the user. OK resets attempts to 0, which passes the break check and grants
                    // three more tries; Cancel sets the flag and ends the loop.
                    do
                    {
                        attempts++;

                        // The snapshot lets a failed attempt take back the bytes it reported. If
                        // the count was 1000 before the attempt and the attempt reported 400, the
                        // count falls from 1400 back to 1000, so a retry does not count the file
                        // twice.
                        long previousBytes = BytesDownloaded;
                        // Returns an empty string when the manifest does not list the file.
                        string localPath = GetLocalPath(Manifest, file.FileName);

                        result = DownloadFile(componentGroup.GroupName, component.ComponentDir, file, Constants.TempDir, file.Filesize, localPath);

                        // A cancellation returns null straight away; the staged files stay until
                        // the next run clears the folder.
                        if (cancelled)
                            return null;

                        if (result != DownloadResult.Success)
                        {
                            long lostBytes = BytesDownloaded - previousBytes;
                            BytesDownloaded -= lostBytes;
                            SessionBytes -= lostBytes;

                            // Reports the failure and pauses 100 ms before the next attempt.
                            SetStatus(StringTable.Lookup(91828), true);
                            lorriRo.Platform.Instance.DoEvents(StringTable.Lookup(91738));
                            Thread.Sleep(100);

                            if (attempts >= maxRetries)
                            {
                                if (IsSilent)
                                {
                                    cancelled = true;
                                }
                                else
                                {
                                    // The dialog callback writes attempts and cancelled, which the
                                    // break check and the loop condition read next.
                                    AppServices.InvokeOnUiThread(StringTable.Lookup(91798), () =>
                                    {
                                        // Chooses between two message texts, depending on whether
                                        // the downloader's last exception message contains a
                                        // particular text.
                                        bool knownError = WebDownloader.LastException != null && WebDownloader.LastException.Message.Contains(StringTable.Lookup(90674));

                                        iDialogResult answer;
                                        if (knownError)
                                            answer = iMessageBox.ShowModal(null, StringTable.Lookup(90625), StringTable.Lookup(93689), iMessageBox.Buttons.OKCancel, StringTable.Lookup(58094), StringTable.Lookup(93649));
                                        else
                                            answer = iMessageBox.ShowModal(null, StringTable.Lookup(93662), StringTable.Lookup(93266), iMessageBox.Buttons.OKCancel, StringTable.Lookup(58094), StringTable.Lookup(93649));

                                        if (answer == iDialogResult.OK)
                                            attempts = 0;
                                        else
                                            cancelled = true;
                                    });
                                }
                            }
                        }

                        if (result == DownloadResult.Success || attempts >= maxRetries)
                            break;
                    }
                    while (!cancelled);

                    // Only one failed file is needed to discard the whole group's staged files.
                    if (result != DownloadResult.Success)
                    {
                        DeleteTempFiles();
                        return new List<object>(1) { componentGroup };
                    }
                }
            }
            catch (Exception)
            {
                // An exception while fetching is handled like a failed file: the staged files are
                // deleted, and the group is reported.
                DeleteTempFiles();
                return new List<object>(1) { componentGroup };
            }
        }

        // Archives are unpacked before installing only for the WeatherV8 group code; other groups
        // move their files as they are.
        InstallTempFiles(manifest, componentGroup.Code == GroupCode.WeatherV8);
        RaiseGroupFinished(CurrentGroupName);

        // The completion call reaches every component in the group, including the ones skipped as
        // unselected or not downloadable.
        foreach (Component component in componentGroup.Components)
        {
            component.OnDownLoadCompleted();
        }

        UpdatePercent(manifest);
        return null;
    }

    public static bool CanDownload()
    {
        return true;
    }

    /// <summary>
    /// The percent is computed with integer math, multiplying before dividing: 250 of 1000 bytes
    /// gives 25, 999 of 1000 gives 99, and a total of 0 gives 100.
    /// </summary>
    private void UpdatePercent(Manifest manifest)
    {
        Percent = TotalBytes > 0L ? (int)(100L * BytesDownloaded / TotalBytes) : 100;
    }

    /// <summary>
    /// downloads and installs the selected components of a group one by one
    /// </summary>
    /// <returns>components that could not be downloaded, null if none</returns>
    public List<object> DownloadComponents(Manifest manifest, ComponentGroup componentGroup)
    {
        // Works like DownloadGroup, but with a fixed limit of five tries for each file, with
        // staging and installing done after each component, and with failed components collected
        // in a list created only when the first failure occurs.
        List<object> failed = null;

        foreach (Component component in componentGroup.Components)
        {
            if (!component.IsDownloadPossible)
                continue;
            if (!component.IsSelected)
                continue;

            // Progress is re-based on the single component, and its display name comes from the
            // group and the component name.
            CurrentGroupSize = component.Size;
            SessionBytes = 0;
            CurrentGroupName = ManifestWriter.NormalizeComponentName(componentGroup, component.Name);
            AddProgress(0);
            RaiseGroupStarted(CurrentGroupName);

            try
            {
                if (!CanDownload())
                {
                    RequestCancel();
                    // Returns the failures collected so far; DownloadGroups then stops on the
                    // cancelled flag.
                    return failed;
                }

                const int maxRetries = 5;

                foreach (ComponentFile file in component.Files)
                {
                    if (!file.ExistsOnServer)
                        continue;

                    DownloadResult result = DownloadResult.Failed;
                    int attempts = 0;

                    do
                    {
                        attempts++;

                        long previousBytes = BytesDownloaded;
                        string localPath = GetLocalPath(Manifest, file.FileName);

                        result = DownloadFile(componentGroup.GroupName, component.ComponentDir, file, Constants.TempDir, file.Filesize, localPath);

                        // A cancellation returns null, so failures gathered for earlier components
                        // of this group are not passed on.
                        if (cancelled)
                            return null;

                        if (result != DownloadResult.Success)
                        {
                            long lostBytes = BytesDownloaded - previousBytes;
                            BytesDownloaded -= lostBytes;

                            SetStatus(StringTable.Lookup(91828), true);
                            lorriRo.Platform.Instance.DoEvents(StringTable.Lookup(91880));
                            Thread.Sleep(100);

                            if (attempts >= maxRetries)
                            {
                                if (IsSilent)
                                {
                                    cancelled = true;
                                }
                                else
                                {
                                    AppServices.InvokeOnUiThread(StringTable.Lookup(91842), () =>
                                    {
                                        // On OK, attempts resets to 0 and five more tries follow;
                                        // otherwise the run is cancelled.
                                        if (iMessageBox.ShowModal(null, StringTable.Lookup(93662), StringTable.Lookup(93266), iMessageBox.Buttons.OKCancel, StringTable.Lookup(58094), StringTable.Lookup(93649)) == iDialogResult.OK)
                                            attempts = 0;
                                        else
                                            cancelled = true;
                                    });
                                }
                            }
                        }

                        if (result == DownloadResult.Success || attempts >= maxRetries)
                            break;
                    }
                    while (!cancelled);

                    // After a failure the staged files are deleted, the component is recorded, and
                    // its remaining files are skipped. The install step that follows then finds
                    // the top-level staged files already gone.
                    if (result != DownloadResult.Success)
                    {
                        DeleteTempFiles();

                        if (failed == null)
                            failed = new List<object>(8);

                        failed.Add(component);
                        break;
                    }
                }

                // Archives are not unpacked here; InstallFile routes zip files that the manifest
                // knows to ExtractComponentArchive.
                InstallTempFiles(manifest, false);
                RaiseGroupFinished(CurrentGroupName);
                component.OnDownLoadCompleted();
                UpdatePercent(manifest);
            }
            catch (Exception)
            {
                DeleteTempFiles();

                // A component that failed earlier and then threw during installing is recorded
                // only once.
                if (failed == null)
                    failed = new List<object>(8);

                if (!failed.Contains(component))
                    failed.Add(component);
            }
        }

        return failed;
    }

    /// <summary>
    /// Sets both the manager's own flag, checked by the loops and by AddProgress, and the
    /// downloader's flag. ApplyManifest and DownloadGroups reset the downloader's flag, but not
    /// this manager's.
    /// </summary>
    public void RequestCancel()
    {
        cancelled = true;
        WebDownloader.CancelRequested = true;
    }

    /// <summary>
    /// downloads a single file into the temporary folder
    /// </summary>
    public DownloadResult DownloadFile(string groupName, string componentDir, ComponentFile file, string tempDir, long fileSize, string localPath)
    {
        // The download address comes from a template whose placeholders are replaced with the
        // group name, the file's relative path and the component folder. When a local source
        // folder exists, a sync from it is tried first, and the web download is used only if that
        // sync fails.
        SetStatus(StringTable.Lookup(91865) + file.FileName + StringTable.Lookup(90407), false);

        string url = AppSettings.OverrideFile.Replace(StringTable.Lookup(90413), groupName).Replace(StringTable.Lookup(11197), file.RelativeFilePath).Replace(StringTable.Lookup(90425), componentDir);

        if (!AppState.AppSettings.DownloadLowResolutionChartData)
            url += StringTable.Lookup(90376);

        string localSource = StringTable.Lookup(90390);
        localSource += StringTable.Lookup(90473);

        if (Directory.Exists(localSource))
        {
            if (WebDownloader.SyncComponentFile(localSource, tempDir, file, AddProgress))
                return DownloadResult.Success;
        }

        // The cache check is enabled only for files larger than 1024 bytes: an 800-byte file skips
        // it, while a 2048-byte file uses it.
        bool checkCache = fileSize > 1024L;

        if (WebDownloader.RefreshCachedFile(url, tempDir, file.FileName, localPath, AddProgress, checkCache))
            return DownloadResult.Success;

        Log.Warn(StringTable.Lookup(90479), file.FileName);
        return DownloadResult.Failed;
    }

    /// <summary>
    /// Static, so it can be used without a manager; the dialog has no owner, unlike ShowError.
    /// </summary>
    public static void ShowMessage(string text, string caption)
    {
        iMessageBox.ShowModal(null, text, caption, iMessageBox.Buttons.OK);
    }

    public void ShowError(string text, string caption)
    {
        iMessageBox.ShowModal(owner, text, caption, iMessageBox.Buttons.OK);
    }

    /// <summary>
    /// Deletes only the top-level files of the temporary folder, leaving any subfolders.
    /// Directory.GetFiles throws if the folder does not exist.
    /// </summary>
    private void DeleteTempFiles()
    {
        string[] files = Directory.GetFiles(Constants.TempDir);
        for (int i = 0; i < files.Length; i++)
        {
            Paths.TryDeleteFile(files[i]);
        }
    }

    /// <summary>
    /// unpacks zip files of the manifest found in the temporary folder
    /// </summary>
    private void ExtractTempArchives(Manifest manifest)
    {
        // Only files that match the search pattern and that the manifest lists as zip files are
        // unpacked; other matches are logged and left in place. ExtractArchive deletes each
        // archive afterwards, whether or not it succeeded.
        string[] files = Directory.GetFiles(Constants.TempDir, StringTable.Lookup(90166));

        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            FileInfo fileInfo = new FileInfo(file);

            ComponentFile componentFile = manifest.GetComponentFileByFileName(fileInfo.Name);

            if (componentFile != null && componentFile.IsZipFile)
                ExtractArchive(file);
            else
                Log.Warn(StringTable.Lookup(90172), file);
        }
    }

    #endregion
    #region --------- update ---------

    /// <summary>
    /// moves downloaded files from the temporary folder into the data folder
    /// </summary>
    private void InstallTempFiles(Manifest manifest, bool extractArchives)
    {
        // When archives are unpacked, a fallback folder is set, so files the manifest does not
        // list, such as unpacked entries, still get a destination; without it, InstallFile leaves
        // such files in the temporary folder.
        string componentDir = null;

        if (extractArchives)
        {
            ExtractTempArchives(manifest);
            componentDir = StringTable.Lookup(11529);
        }

        // The folder is listed after extraction, so unpacked entries are installed in this same
        // pass.
        string[] files = Directory.GetFiles(Constants.TempDir);
        List<FileResource> installed = new List<FileResource>(files.Length);

        if (Preparing != null)
            Preparing(this);

        for (int i = 0; i < files.Length; i++)
        {
            InstallFile(manifest, files[i], componentDir, installed);
        }

        // Resources are re-enabled only after every file has been moved, so none becomes usable
        // while others in the batch are still being replaced.
        foreach (FileResource resource in installed)
        {
            resource.EnableUsage();
        }

        if (Finalized != null)
            Finalized(this);
    }

    /// <summary>
    /// Builds base folder + component folder + relative path; returns an empty string when the file
    /// is not in the manifest.
    /// </summary>
    private string GetLocalPath(Manifest manifest, string fileName)
    {
        ComponentFile componentFile = manifest.GetComponentFileByFileName(fileName);

        if (componentFile != null)
            return Path.Combine(Path.Combine(Constants.BaseDataDir, componentFile.ParentComponent.ComponentDir), componentFile.RelativeFilePath);

        return "";
    }

    /// <summary>
    /// Returns false for a vanished file, or for a file that is unknown with no fallback folder.
    /// Zip files from the manifest are unpacked into their component's folder. Other files go to
    /// their component folder and relative path, while unknown files go to the fallback folder
    /// under their bare file name. A resource is queued for re-enabling only when MoveFile says it
    /// should be enabled.
    /// </summary>
    private bool InstallFile(Manifest manifest, string path, string componentDir, List<FileResource> installed)
    {
        if (!File.Exists(path))
            return false;

        FileInfo fileInfo = new FileInfo(path);

        SetStatus(StringTable.Lookup(90221) + path, false);

        ComponentFile componentFile = manifest.GetComponentFileByFileName(fileInfo.Name);

        if (componentFile == null && componentDir == null)
            return false;

        if (componentFile != null && componentFile.IsZipFile)
            return ExtractComponentArchive(path, componentFile, installed);

        string directory = componentFile != null ? componentFile.ParentComponent.ComponentDir : componentDir;
        string relativePath = componentFile != null ? componentFile.RelativeFilePath : Paths.GetFileNameFromPath(path);
        string destination = Path.Combine(Path.Combine(Constants.BaseDataDir, directory), relativePath);

        FileResource resource;
        bool enable;
        bool success = MoveFile(path, destination, out resource, out enable);

        if (installed != null && resource != null && enable)
            installed.Add(resource);

        return success;
    }

    private bool ExtractComponentArchive(string path, ComponentFile componentFile, List<FileResource> installed)
    {
        return ExtractToDirectory(path, componentFile.ParentComponent.ComponentDir, installed);
    }

    /// <summary>
    /// The pending file is taken from the data folder rather than the base data folder, and it is
    /// unpacked into the fallback folder.
    /// </summary>
    public static void ApplyLocalUpdate()
    {
        string path = Constants.DataDir + StringTable.Lookup(83867);
        string directory = StringTable.Lookup(11529);

        ImportDataFile(path, directory);
    }

    /// <summary>
    /// A missing file returns false without logging. On success, the replaced resources are
    /// re-enabled at once. ExtractToDirectory deletes the archive in both cases.
    /// </summary>
    public static bool ImportDataFile(string path, string directory)
    {
        if (!Paths.FileExists(path))
            return false;

        List<FileResource> installed = new List<FileResource>();

        if (ExtractToDirectory(path, directory, installed))
        {
            foreach (FileResource resource in installed)
            {
                resource.EnableUsage();
            }
            return true;
        }

        Log.Error(StringTable.Lookup(90238), path);
        return false;
    }

    /// <summary>
    /// unpacks a zip file into the temporary folder and deletes it
    /// </summary>
    private static bool ExtractArchive(string path)
    {
        // Entries are unpacked into the temporary folder, and the first entry that resolves
        // outside that folder aborts the whole archive. Entries extracted before a failure stay in
        // the temporary folder. Whatever happens, the archive is closed and deleted, and any
        // delete error is ignored.
        InflateZipFile zip = new InflateZipFile();

        try
        {
            // OpenZipFile and DecompressZipFile return true on success (as Radar and Manifest read
            // them), so a false result is a failure.
            if (!zip.OpenZipFile(path))
            {
                Log.ErrorLimited(StringTable.Lookup(90204), path);
                return false;
            }

            if (zip.ZipDir == null)
            {
                Log.Warn(StringTable.Lookup(90256), path);
                return false;
            }

            if (!CanDownload())
                return false;

            foreach (FileHeader header in zip.ZipDir)
            {
                // An entry whose name holds parent-folder segments that lead out of the temporary
                // folder fails this check, so nothing more is extracted from that archive.
                if (!IsInsideDirectory(Constants.TempDir, Constants.TempDir + header.FileName))
                {
                    Log.Error(StringTable.Lookup(90308), path, header.FileName);
                    return false;
                }

                bool failed = !zip.DecompressZipFile(header, Constants.TempDir, null, true, true);

                // The short pause between entries happens only when not on a background thread.
                if (!AppState.IsBackgroundThread)
                    Thread.Sleep(10);

                if (failed)
                {
                    Log.Error(StringTable.Lookup(90308), path, header.FileName);
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(90937), path, ex);
            return false;
        }
        finally
        {
            if (zip != null)
                zip.CloseZipFile();

            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// unpacks a zip file and moves its content into the given data folder
    /// </summary>
    /// <returns>true if at least one file was installed</returns>
    private static bool ExtractToDirectory(string path, string componentDir, List<FileResource> installed)
    {
        // Each entry is unpacked into the temporary folder and then moved to the component folder.
        // An entry with an unsafe or invalid path is skipped and counted, not fatal, while a
        // failed decompression aborts the rest. With three entries, one of them outside the
        // folder, two are installed and the method returns true.
        string destinationDir = Path.Combine(Constants.BaseDataDir, componentDir);
        InflateZipFile zip = new InflateZipFile();
        int failedFiles = 0;
        int extractedFiles = 0;

        try
        {
            if (!zip.OpenZipFile(path))
            {
                Log.ErrorLimited(StringTable.Lookup(90204), path);
                return false;
            }

            if (zip.ZipDir == null)
            {
                Log.Warn(StringTable.Lookup(90256), path);
                return false;
            }

            if (!CanDownload())
                return false;

            foreach (FileHeader header in zip.ZipDir)
            {
                string tempPath = Constants.TempDir + header.FileName;
                string destination;

                try
                {
                    // Path.Combine can throw ArgumentException for some invalid path characters;
                    // such an entry is treated like an unsafe one.
                    destination = Path.Combine(destinationDir, header.FileName);
                }
                catch (ArgumentException)
                {
                    destination = null;
                }

                // Both the staging path and the final path must resolve inside their folders. A
                // rooted entry name makes Path.Combine return that name unchanged, which then
                // fails the second check.
                if (destination == null || !IsInsideDirectory(Constants.TempDir, tempPath) || !IsInsideDirectory(destinationDir, destination))
                {
                    Log.Error(StringTable.Lookup(90991), path, header.FileName);
                    failedFiles++;
                    continue;
                }

                if (!zip.DecompressZipFile(header, Constants.TempDir, null, true, true))
                {
                    Log.Error(StringTable.Lookup(90308), path, header.FileName);
                    return false;
                }

                FileResource resource;
                bool enable;

                if (MoveFile(tempPath, destination, out resource, out enable))
                {
                    extractedFiles++;

                    if (installed != null && resource != null && enable)
                        installed.Add(resource);
                }
                else
                {
                    Log.Error(StringTable.Lookup(90991), path, header.FileName);
                    failedFiles++;
                }
            }

            return extractedFiles > 0;
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(90937), path, ex);
            return false;
        }
        finally
        {
            if (zip != null)
                zip.CloseZipFile();

            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively. The trailing separator added to the root keeps a
    /// sibling folder from matching a prefix: with the root /data, /data2/f fails, while /data/f
    /// passes. The path must be strictly longer, so the root itself fails, and any exception also
    /// gives false. With the base /tmp/x, the path /tmp/x/../y/f resolves to /tmp/y/f and fails.
    /// </summary>
    private static bool IsInsideDirectory(string baseDir, string path)
    {
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// moves a file from the temporary folder to its destination
    /// </summary>
    /// <param name="source">file path in the temporary folder</param>
    /// <param name="destination">file path in the data folder</param>
    /// <param name="resource">registered file resource of the destination, if any</param>
    /// <param name="enable">if the resource has to be enabled afterwards</param>
    private static bool MoveFile(string source, string destination, out FileResource resource, out bool enable)
    {
        // The destination folder is created first, and the destination's resource is looked up
        // before the source is checked, so a missing source still returns that resource but leaves
        // it enabled.
        enable = false;

        Paths.EnsureDirectoryExistsForFilePath(destination);

        resource = FileResource.GetFileResource(destination);

        if (!File.Exists(source))
            return false;

        // The resource is disabled while its file is replaced. Its earlier state decides whether
        // the caller re-enables it through the installed list.
        if (resource != null)
        {
            enable = resource.IsEnabled;
            resource.DisableUsage();
        }

        if (File.Exists(destination))
        {
            try
            {
                File.Delete(destination);
            }
            catch (Exception ex)
            {
                // The second delete attempt first resets the file's attributes, so a read-only
                // file can be removed; if that also fails, only a warning is logged.
                try
                {
                    FileInfo fi = new FileInfo(destination);
                    fi.Attributes = FileAttributes.Normal;
                    File.Delete(destination);
                }
                catch (Exception)
                {
                    Log.Warn(StringTable.Lookup(91054), destination, ex.Message);
                }
            }
        }
        else
        {
            // A file that did not exist before is always marked for enabling once it is installed.
            enable = true;
        }

        try
        {
            if (!Paths.FileExists(destination))
            {
                File.Move(source, destination);
            }
            else
            {
                // When the old file could not be deleted, it is kept, the downloaded copy is
                // deleted, and the method still returns true.
                Log.Error(StringTable.Lookup(91109), destination, resource);
                Paths.TryDeleteFile(source);
            }
        }
        catch (Exception)
        {
            // When the move throws, equal file lengths count as installed: a 2048-byte source and
            // a 2048-byte destination return true, while 2048 against 1900 logs a warning and
            // returns false.
            bool sameSize = false;

            try
            {
                FileInfo sourceInfo = new FileInfo(source);
                FileInfo destinationInfo = new FileInfo(destination);

                if (sourceInfo.Length == destinationInfo.Length)
                    sameSize = true;
            }
            catch
            {
            }

            if (!sameSize)
            {
                Log.Warn(StringTable.Lookup(91098) + destination, StringTable.Lookup(103276));
                return false;
            }
        }

        return true;
    }

    #endregion
}
