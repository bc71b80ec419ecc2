/*
 * Shows the updates in a diff manifest as a checklist, lets the user choose which to install, and
 * hands a filtered manifest to the Updater. ShowDialog or PerformV9Upgrade must run first: each
 * subscribes to the updater's events, stores the manifests and fills lstUpdates, and the install
 * buttons depend on the values they store. Which rows start checked depends on an ignore file of
 * "group-" and "component-" lines, which is loaded into _updatesToIgnore and rebuilt from the
 * unchecked rows. During a download, DownloadProgress only records the latest event, and timer1
 * redraws the rate, the time left and both progress bars once a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using lorriRo.GraphicsUtilities;
using lorriRo.Updater.Launcher.DialogForms;
using lorriRo.Core;
using lorriRo.DialogForms;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;


namespace lorriRo.Updating
{
    public class UpdateSelectorForm : BaseMainForm
    {
        /// <summary>
        /// Byte-size constants; OneMegaByte is the divisor UpdateSize uses for the "MB" label.
        /// </summary>
        const long OneKiloByte = 1024;
        const long OneMegaByte = 1048576;
        const long OneGigaByte = 1073741824;
        Dictionary<string, ListViewItem> _items = new Dictionary<string, ListViewItem>();
        /// <summary>
        /// Set by ShowDialog or PerformV9Upgrade; the cancel and install handlers call it, so they
        /// must not run before one of those.
        /// </summary>
        private Updater _updater;
        private int _completedComponents;
        private int _progressUpdatesForCurrentComponent;
        /// <summary>
        /// Source of every row and of every manifest built by the install buttons.
        /// </summary>
        private Manifest _diffManifest;
        private Manifest _serverManifest;

        /// <summary>
        /// Holds entries formatted by GetComponentToIgnoreName, such as "group-weather";
        /// ShouldIgnoreUpdate matches them exactly and case-sensitively.
        /// </summary>
        List<string> _updatesToIgnore = new List<string>();

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button2 butInstall;
        private System.Windows.Forms.Button2 butCancel;
        private System.Windows.Forms.Panel pnlButtonsProgress;
        private System.Windows.Forms.Button2 butInstallWeatherOnly;
        private System.Windows.Forms.Panel pnlProgress;
        private System.Windows.Forms.ProgressBar progressBarComponent;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lblComponent;
        private System.Windows.Forms.Label lblComponentProgress;
        private System.Windows.Forms.Label lblOverallProgress;
        private System.Windows.Forms.ProgressBar progressBarOverall;
        private System.Windows.Forms.Label lblDownloadRate;
        public System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button2 butSave;
        private MyCheckList lstUpdates;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label lblSize;
        private System.Windows.Forms.Label lblNumSelected;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox chkSelectAll;
        private System.Windows.Forms.Label lblStatusMessage;

        /// <summary>
        /// Centers once here; UpdateSelectorForm_Load resizes to the Constants size and centers
        /// again.
        /// </summary>
        internal UpdateSelectorForm()
        {
            InitializeComponent();
            CenterToScreen();

            AllowResizeAndPositionOnPC = true;
        }

        public void DownloadStarted(object o, DownloadComponentEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Removes the first row whose text equals the finished item's name. The break is required,
        /// because removing an item while the foreach is still enumerating lstUpdates.Items would
        /// break the enumeration.
        /// </summary>
        public void DownloadCompleted(object o, DownloadComponentEventArgs eventArgs)
        {
            // getting rid of completed components
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (item.Text == eventArgs.ItemName)
                {
                    lstUpdates.Items.Remove(item);
                    lstUpdates.Refresh();
                    break;
                }
            }
        }

        /// <summary>
        /// Formats a span as hours, minutes and seconds, adding a day count only from one day up.
        /// For example, 1 day 2 h 3 min 4 s gives "01 days, 02:03:04", and 5 min 7 s gives
        /// "00:05:07".
        /// </summary>
        string GetTimespanString(TimeSpan span)
        {
            StringBuilder sb = new StringBuilder();
            if (span.TotalDays >= 1.0)
            {
                sb.Append(span.Days.ToString("0#"));
                sb.Append(" days, ");
            }

            sb.Append(span.Hours.ToString("0#"));
            sb.Append(":");
            sb.Append(span.Minutes.ToString("00"));
            sb.Append(":");
            sb.Append(span.Seconds.ToString("00"));


            return (sb.ToString());
        }

        /// <summary>
        /// Prompts the user with available updates.
        /// </summary>
        /// <param name="parent">Parent form.</param>
        /// <returns>True if the dialog result is OK, false otherwise.</returns>
        public bool ShowDialog(Form parent, Updater updater, Manifest localManifest, Manifest diffManifest, Manifest serverManifest)
        {
            _updater = updater;
            _updater.DownloadProgress += DownloadProgress;
            _updater.DownloadCompleted += DownloadCompleted;
            _updater.DownloadStarted += DownloadStarted;

            _diffManifest = diffManifest;
            _serverManifest = serverManifest;
            lstUpdates.Items.Clear();
            LoadIgnoredUpdatesList();
            foreach (ComponentGroup cg in diffManifest.ComponentGroups)
            {
                ComponentGroup localCG = localManifest.GetOrCreateComponentGroup(cg.GroupName);
                if (UpdaterConstants.FilenameBasedGroups.Contains(cg.GroupName))
                {
                    foreach (Component newComponent in cg.Components)
                    {
                        Component oldComponent = localCG.GetOrCreateComponent(newComponent.Name, newComponent.ComponentDir);
                        AddComponent(cg, newComponent, oldComponent);
                    }
                }
                else
                {
                    AddComponentGroup(cg, localCG, false);
                }
            }
            lstUpdates.Update();

            // This calls the parameterless Form.ShowDialog, so parent is not used as the owner.
            DialogResult result = this.ShowDialog();
            if (result == DialogResult.OK)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Works like ShowDialog, with these differences: the ignore file is converted to v9 names
        /// first; local lookups use the v8 group and component names; software, data and staticdata
        /// rows are required; and high-altitude rows can be preselected from earlier low-altitude
        /// choices.
        /// </summary>
        public bool PerformV9Upgrade(Form parent, Updater updater, Manifest localManifest, Manifest diffManifest, Manifest serverManifest)
        {
            _updater = updater;
            _updater.DownloadProgress += DownloadProgress;
            _updater.DownloadCompleted += DownloadCompleted;
            _updater.DownloadStarted += DownloadStarted;

            _diffManifest = diffManifest;
            _serverManifest = serverManifest;
            lstUpdates.Items.Clear();

            // Converts v8 component names in the ignore list to their v9 names, before the list is loaded.
            ConvertIngoredListFromV8ToV9();
            LoadIgnoredUpdatesList();

            // These flags change while the loop runs, so only components processed after the
            // matching enrlow component see them as true; the diff manifest's order decides the
            // result.
            bool enrHighAk01Selected = false;
            bool enrLowLarge = false;

            foreach (ComponentGroup cg in diffManifest.ComponentGroups)
            {
                string groupName = cg.GroupName;
                // Maps a v9 group name to the name the local manifest uses, so the installed
                // version can be found. The FilenameBasedGroups check below still uses the
                // unmapped name.
                if (groupName == "enrlow")
                    groupName = "lowenroute";
                else if (groupName == "vfrsec")
                    groupName = "sectionals";
                else if (groupName == "vfrwac")
                    groupName = "wac";
                else if (groupName == "vfrtac")
                    groupName = "tac";

                ComponentGroup localCG = localManifest.GetOrCreateComponentGroup(groupName);
                if (UpdaterConstants.FilenameBasedGroups.Contains(cg.GroupName))
                {
                    foreach (Component newComponent in cg.Components)
                    {
                        Component oldComponent = localCG.GetOrCreateComponent(newComponent.V8ComponentName, newComponent.V8ComponentDir);
                        ListViewItem item = AddV9UpgradeComponent(cg, newComponent, oldComponent, enrHighAk01Selected, enrLowLarge);

                        // item.Selected holds the selected flag that AddItem computed for this
                        // row.
                        if (newComponent.Name == "enrlow_akl01north" && item.Selected)
                            enrHighAk01Selected = true;
                        if (newComponent.Name == "enrlow_l17" || newComponent.Name == "enrlow_l30" || newComponent.Name == "enrlow_l01")
                        {
                            if (item.Selected)
                                enrLowLarge = true;
                        }

                    }
                }
                else
                {
                    // Required groups are forced to checked in AddItem and stay checked under
                    // Select/Deselect All.
                    bool required = cg.GroupName == "software" || cg.GroupName == "data" || cg.GroupName == "staticdata";

                    AddComponentGroup(cg, localCG, required);
                }
            }
            lstUpdates.Update();

            // Hides the weather-only option and widens the install button by 200 px to the left,
            // so its right edge stays put.
            butInstallWeatherOnly.Visible = false;
            butInstall.Text = "I'm Ready, Perform Version 9 Upgrade!";
            butInstall.Width += 200;
            butInstall.Left -= 200;

            DialogResult result = this.ShowDialog();
            if (result == DialogResult.OK)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Rewrites the ignore file in place. "component-" is 10 characters, so Substring(10) is
        /// the v8 name; a mapped name becomes "component-" plus the first v9 name in its map entry.
        /// All other lines are copied unchanged, and nothing happens if the file does not exist.
        /// </summary>
        private void ConvertIngoredListFromV8ToV9()
        {
            if (File.Exists(UpdaterConstants.IgnoredUpdateListFilePath))
            {
                string[] oldLines = Utils.ReadAllLines(UpdaterConstants.IgnoredUpdateListFilePath);
                List<string> newLines = new List<string>();
                foreach (string line in oldLines)
                {
                    if (line.StartsWith("component-") && Component.V8toV9ComponentMap.ContainsKey(line.Substring(10)))
                        newLines.Add("component-" + Component.V8toV9ComponentMap[line.Substring(10)][0]);
                    else
                        newLines.Add(line);
                }

                Utils.WriteAllLines(UpdaterConstants.IgnoredUpdateListFilePath, newLines.ToArray());
            }
        }

        /// <summary>
        /// A row starts checked unless it is on the ignore list, or it is not installed and its
        /// name does not contain "database" (ignoring case). For example, an uninstalled
        /// "xyz_database" starts checked, while an uninstalled "enrlow_l17" does not.
        /// </summary>
        private ListViewItem AddComponent(ComponentGroup cg, Updating.Component newComponent, Updating.Component oldComponent)
        {
            // Get rid of the separators and copyright in the group name to display a friendly name for the item
            string displayName = ManifestBuilder.GetComponentDisplayName(cg, newComponent.Name);

            string oldVersion = "not installed";
            if (!String.IsNullOrEmpty(oldComponent.Version))
                oldVersion = oldComponent.Version;

            bool selected = false;
            if (!ShouldIgnoreUpdate(newComponent) && !(oldVersion == "not installed" && !newComponent.Name.ToLower().Contains("database")))
                selected = true;

            ListViewItem item = AddItem(displayName, cg, newComponent, oldVersion, newComponent.Version, selected);
            item.Tag = newComponent;
            return item;
        }

        /// <summary>
        /// Any name without "_ak" counts as US. In the enrhigh, enrhighinset and enrlowinset
        /// groups, a true flag selects the row even if it is on the ignore list; a false flag falls
        /// through to the same rule AddComponent uses.
        /// </summary>
        private ListViewItem AddV9UpgradeComponent(ComponentGroup cg, Component newComponent, Component oldComponent, bool includeAkHigh, bool includeUsHigh)
        {
            // Get rid of the separators and copyright in the group name to display a friendly name for the item
            string displayName = ManifestBuilder.GetComponentDisplayName(cg, newComponent.Name);

            string oldVersion = "not installed";
            if (!String.IsNullOrEmpty(oldComponent.Version))
                oldVersion = oldComponent.Version;

            bool selected = false;
            bool isAk = newComponent.Name.Contains("_ak");
            bool isUs = !isAk;
            if (cg.GroupName == "enrhigh" && isAk && includeAkHigh)
                selected = true;
            else if (cg.GroupName == "enrhigh" && isUs && includeUsHigh)
                selected = true;
            else if (cg.GroupName == "enrhighinset" && isAk && includeAkHigh)
                selected = true;
            else if (cg.GroupName == "enrhighinset" && isUs && includeUsHigh)
                selected = true;
            else if (cg.GroupName == "enrlowinset" && isAk && includeAkHigh)
                selected = true;
            else if (cg.GroupName == "enrlowinset" && isUs && includeUsHigh)
                selected = true;
            else if (!ShouldIgnoreUpdate(newComponent) && !(oldVersion == "not installed" && !newComponent.Name.ToLower().Contains("database")))
                selected = true;

            ListViewItem item = AddItem(displayName, cg, newComponent, oldVersion, newComponent.Version, selected);
            item.Tag = newComponent;
            return item;
        }

        /// <summary>
        /// Reads the new version from the group's first component, so newCg must contain at least
        /// one component. Unlike single components, a group that is not installed still starts
        /// checked unless it is ignored.
        /// </summary>
        private void AddComponentGroup(ComponentGroup newCg, ComponentGroup oldCg, bool required)
        {
            string displayName = newCg.DisplayName;
            string newVersion = newCg.Components[0].Version;
            string oldVersion = "not installed";
            if (oldCg != null && oldCg.Components != null && oldCg.Components.Count > 0 && oldCg.Components[0].Version != "")
                oldVersion = oldCg.Components[0].Version;
            bool selected = !ShouldIgnoreUpdate(newCg);
            ListViewItem item = AddItem(displayName, newCg, null, oldVersion, newVersion, selected, required);
            item.Tag = newCg;
        }

        /// <summary>
        /// The visible row is the one lstUpdates.AddItem creates, carrying the component or the
        /// group. The ListViewItem built here is only returned so callers can read Selected and set
        /// a Tag; it is not added to any control in this form.
        /// </summary>
        private ListViewItem AddItem(string displayName, ComponentGroup componentGroup, Component component, string oldVersion, string newVersion, bool selected, bool required=false)
        {
            if (required == true)
                selected = true;
            ListViewItem item = new ListViewItem(displayName);

            ListViewItem.ListViewSubItem versionSubItem = new ListViewItem.ListViewSubItem();
            versionSubItem.Text = newVersion;
            item.SubItems.Add(versionSubItem);

            item.Selected = selected;

            ListViewItem.ListViewSubItem versionSubItem2 = new ListViewItem.ListViewSubItem();
            versionSubItem2.Text = oldVersion;
            item.SubItems.Add(versionSubItem2);

            if (component != null)
                lstUpdates.AddItem(displayName, oldVersion, newVersion, component, selected, required);
            else
                lstUpdates.AddItem(displayName, oldVersion, newVersion, componentGroup, selected, required);

            return item;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        /// <summary>
        /// Cancels the updater only after the user confirms with Yes; answering No leaves
        /// everything running.
        /// </summary>
        private void butCancel_Click(object sender, EventArgs e)
        {
            if (MyMessageBox.ShowDialog(this, "Cancel updating the remaining files, are you sure?", "Cancel Update", MyMessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                _updater.CancelUpdate();
                Close();
            }
        }

        /// <summary>
        /// Switches the form to install mode: the buttons are hidden, the list is locked and
        /// scrolled to the top, the progress panel is shown, and the one-second timer that drives
        /// UpdateProgressBars starts.
        /// </summary>
        private void PrepareUiForInstall()
        {
            butInstall.Visible = false;
            butInstallWeatherOnly.Visible = false;
            butSave.Visible = false;
            lstUpdates.Enabled = false;
            pnlProgress.Visible = true;

            lstUpdates.vScrollBar1.Value = 0;
            timer1.Enabled = true;

        }

        /// <summary>
        /// This gets rid of all the unselected items that are supposed to be unchecked. The updater does not look at the checked and unchecked boxes.
        /// </summary>
        private void RemoveUnselectedStuffFromList()
        {
            // Rows are collected first and removed in a second loop, because removing from Items
            // during the foreach would break the enumeration.
            List<MyListItem> itemsToRemove = new List<MyListItem>();
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (item.Value == false)
                    itemsToRemove.Add(item);
            }

            foreach (MyListItem item in itemsToRemove)
            {
                lstUpdates.Items.Remove(item);
            }

            lstUpdates.Invalidate();
            lstUpdates.Refresh();
        }

        /// <summary>
        /// UpdateIgnoredComponentList must run before the manifest is built, because
        /// ShouldIgnoreUpdate then treats exactly the unchecked rows as excluded. The new ignore
        /// list stays in memory only and is written to disk only by Save.
        /// </summary>
        private void butInstall_Click(object sender, EventArgs e)
        {
            PrepareUiForInstall();
            UpdateIgnoredComponentList();
            Manifest updateManifest = new Manifest();

            updateManifest.ManifestVersion = this._diffManifest.ManifestVersion;

            foreach (ComponentGroup cg in _diffManifest.ComponentGroups)
            {
                // Filename-based groups are rebuilt with only their included components; any other
                // group is copied whole or skipped.
                if (UpdaterConstants.FilenameBasedGroups.Contains(cg.GroupName))
                {
                    ComponentGroup newCg = updateManifest.GetOrCreateComponentGroup(cg.GroupName);
                    foreach (Component c in cg.Components)
                    {
                        if (!ShouldIgnoreUpdate(c))
                        {
                            // if ignore list doesnt contain the component then add it to the update.
                            newCg.Components.Add(c);
                        }
                    }
                }
                else if (!ShouldIgnoreUpdate(cg))
                {
                    updateManifest.ComponentGroups.Add(cg);
                }
            }

            // Leaves only the downloads in the list; DownloadCompleted then removes each row as
            // its item finishes.
            RemoveUnselectedStuffFromList();
            _updater.InstallUpdates(updateManifest);
            Close();
        }

        /// <summary>
        /// Loads the list of ignores when checking for updates.
        /// </summary>
        public void LoadIgnoredUpdatesList()
        {
            // Replaces the in-memory list with the file's lines, one entry per line. A missing
            // file leaves the list empty. An exception is logged and swallowed, which can leave
            // the list partly filled.
            try
            {
                _updatesToIgnore.Clear();

                if (File.Exists(UpdaterConstants.IgnoredUpdateListFilePath))
                {
                    using (StreamReader sr = File.OpenText(UpdaterConstants.IgnoredUpdateListFilePath))
                    {
                        while (!sr.EndOfStream)
                        {
                            string line = sr.ReadLine();
                            _updatesToIgnore.Add(line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception when loading list of updates to ignore (not select by default). Silently ignored exception " + ex);
            }
        }

        /// <summary>
        /// Saves the list of ignores to check for updates
        /// </summary>
        public void SaveIgnoredUpdatesList()
        {
            // Rebuilds the list from the current checkboxes before writing, and File.CreateText
            // overwrites the file, so the saved file matches the on-screen selection.
            try
            {
                UpdateIgnoredComponentList();

                using (StreamWriter sw = File.CreateText(UpdaterConstants.IgnoredUpdateListFilePath))
                {
                    foreach (string item in _updatesToIgnore)
                    {
                        sw.WriteLine(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception when saving list of updates to ignore (not select by default). Silently ignored exception " + ex);
            }
        }

        /// <summary>
        /// This checks to see if an update that is available has been "ignored" and won't be selected by default.
        /// </summary>
        public bool ShouldIgnoreUpdate(object c)
        {
            // Linear, exact, case-sensitive match of the formatted name against each entry.
            string itemName = GetComponentToIgnoreName(c);

            foreach (string strng in _updatesToIgnore)
            {
                if (strng == itemName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example: a group named "weather" gives "group-weather", and a component named
        /// "enrlow_l17" gives "component-enrlow_l17"; any other object gives an empty name.
        /// </summary>
        private string GetComponentToIgnoreName(object c)
        {
            string componentName = "";
            if (c is ComponentGroup)
                componentName = "group-" + (c as ComponentGroup).GroupName;
            else if (c is Component)
                componentName = "component-" + (c as Component).Name;
            return componentName;
        }

        /// <summary>
        /// Updates the list of ignored updates based on what the user selected.
        /// </summary>
        public void UpdateIgnoredComponentList()
        {
            // Replaces the list instead of adding to it, so entries read from the file for items
            // that are not shown now are dropped. For example, an entry "component-A" disappears
            // if A is not in this diff.
            _updatesToIgnore = new List<string>();
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (item.Value == false)
                {
                    _updatesToIgnore.Add(GetComponentToIgnoreName(item.Tag));
                }
            }
        }

        /// <summary>
        /// Calls UpdateSize so the count, the size and the enabled buttons match the initial
        /// checks.
        /// </summary>
        private void UpdateSelectorForm_Load(object sender, EventArgs e)
        {
            this.ClientSize = new Size(Constants.Width, Constants.Height);
            this.CenterToScreen();
            UpdateSize();
        }

        /// <summary>
        /// Adds only the first group named weather or wxdata; if there is neither, the manifest is
        /// empty. Unchecked rows and the ignore list play no part here.
        /// </summary>
        private void butInstallWeatherOnly_Click(object sender, EventArgs e)
        {
            PrepareUiForInstall();

            Manifest updateManifest = new Manifest();

            updateManifest.ManifestVersion = this._diffManifest.ManifestVersion;

            // Grab only the wheather manifest and use that so the other updates do not happen
            foreach (ComponentGroup cg in _diffManifest.ComponentGroups)
            {
                if (cg.GroupName == "weather" || cg.GroupName == "wxdata")
                {
                    updateManifest.ComponentGroups.Add(cg);
                    break;
                }
            }

            _updater.InstallUpdates(updateManifest);

            Close();
        }

        bool _mouseDown;
        int _mouseDownY;
        int _mouseDownItem;
        bool _moved;

        private void lstUpdates_MouseDown(object sender, MouseEventArgs e)
        {
            _mouseDown = true;
            _mouseDownY = e.Y;
            _moved = false;
        }

        private void lstUpdates_MouseMove(object sender, MouseEventArgs e)
        {
            const int rowHeight = 19;
            if (_mouseDown)
            {
                int yDiff = _mouseDownY - e.Y;
                int moveItems = yDiff / rowHeight;
                int newItem = _mouseDownItem + moveItems;
                newItem = Math.Min(lstUpdates.Items.Count, newItem);
                newItem = Math.Max(0, newItem);
            }
        }

        /// <summary>
        /// Snapshot state shared between the progress event and the timer: the latest event, the
        /// byte count and time of the previous tick, the averaged byte rate, and the finish time
        /// currently shown.
        /// </summary>
        DownloadComponentEventArgs lastEvent;
        long lastByteCount;
        DateTime lastByteCountTime = DateTime.Now;
        Averager downloadRate = new Averager(50);
        /// <summary>
        /// Starts at the default DateTime, so on the first rate sample the difference far exceeds
        /// 10% and the estimate is replaced.
        /// </summary>
        DateTime currentEstimatedDoneTime;


        /// <summary>
        /// Only stores the event and processes pending window messages; all UI work waits for the
        /// next timer tick.
        /// </summary>
        public void DownloadProgress(object o, DownloadComponentEventArgs eventArgs)
        {
            lastEvent = eventArgs;

            Application.DoEvents();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            UpdateProgressBars();
        }

        /// <summary>
        /// Runs only when item length, total length and received bytes are all positive, which
        /// keeps the divisions below meaningful.
        /// </summary>
        private void UpdateProgressBars()
        {
            try
            {
                if (lastEvent != null && lastEvent.ItemLength > 0.0 && lastEvent.TotalLength > 0.0 && lastEvent.TotalReceived > 0)
                {
                    DateTime now = DateTime.Now;
                    TimeSpan tsDif = now - lastByteCountTime;

                    if (tsDif.TotalSeconds > 0)
                    {
                        // Bytes received since the previous tick divided by the seconds elapsed.
                        // For example, 1,000,000 to 1,512,000 bytes in 1.0 s gives 512,000 B/s; if
                        // the average equals that, it shows as 500 KBps.
                        double byteRate = (lastEvent.TotalReceived - lastByteCount) / tsDif.TotalSeconds;
                        this.downloadRate.AddValue(byteRate);
                        double averageDownloadRate = downloadRate.GetAverage;
                        double kbRate = averageDownloadRate / 1024.0;
                        lastByteCount = lastEvent.TotalReceived;
                        lastByteCountTime = now;

                        // If the averaged rate is zero, the seconds value is infinite, AddSeconds
                        // throws, and the empty catch skips the rest of this tick.
                        DateTime nextEstimatedFinishTime = now.AddSeconds((lastEvent.TotalLength - lastEvent.TotalReceived) / averageDownloadRate);
                        TimeSpan nextEstimatedSpan = nextEstimatedFinishTime.Subtract(now);
                        TimeSpan currentEstimatedSpan = currentEstimatedDoneTime.Subtract(now);
                        TimeSpan diff = nextEstimatedSpan.Subtract(currentEstimatedSpan);

                        // Limits jitter: the shown estimate is replaced only when the new one
                        // differs by more than 10% of the new span. With 100 s shown, a new 105 s
                        // (5/105 ≈ 0.05) is ignored, while 120 s (20/120 ≈ 0.17) replaces it.
                        double percentChange = (Math.Abs(diff.TotalSeconds) / nextEstimatedSpan.TotalSeconds);

                        if (percentChange > 0.1)
                        {
                            currentEstimatedDoneTime = nextEstimatedFinishTime;
                        }

                        // Uses currentEstimatedSpan as computed before any replacement on this
                        // tick.
                        lblDownloadRate.Text = kbRate.ToString("#0") + " KBps  /  " + GetTimespanString(currentEstimatedSpan);
                    }

                    // A single "&" would be drawn as a mnemonic underline in a Label, so it is
                    // doubled to show literally.
                    lblComponent.Text = lastEvent.ItemName.Replace("&", "&&");


                    // Integer percentages, truncated; for example, 3,500 of 10,000 bytes gives 35.
                    // They are clamped because ProgressBar.Value throws outside its default range
                    // of 0 to 100.
                    int componentProgress = (int)(((double)lastEvent.ItemReceived / (double)lastEvent.ItemLength) * 100);
                    int overallProgress = (int)(((double)lastEvent.TotalReceived / (double)lastEvent.TotalLength) * 100);

                    if (componentProgress > 100) componentProgress = 100;
                    if (componentProgress < 0) componentProgress = 0;
                    if (overallProgress > 100) overallProgress = 100;
                    if (overallProgress < 0) overallProgress = 0;

                    lblComponentProgress.Text = componentProgress.ToString() + "%";
                    lblComponentProgress.Refresh();

                    lblOverallProgress.Text = overallProgress.ToString() + "%";
                    lblOverallProgress.Refresh();

                    progressBarComponent.Value = componentProgress;
                    progressBarComponent.Refresh();

                    progressBarOverall.Value = overallProgress;
                    progressBarOverall.Refresh();
                }
                else
                {
                    // Without a usable event, only the component bar is reset; the overall bar
                    // keeps its last value.
                    progressBarComponent.Value = 0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Persists the current selection as the new ignore file without installing anything.
        /// </summary>
        private void butSave_Click(object sender, EventArgs e)
        {
            SaveIgnoredUpdatesList();
            MyMessageBox.ShowDialog(this, "Current selections saved", "Saved", MyMessageBoxButtons.OK);
        }

        private void lstUpdates_CheckChanged(object sender, EventArgs e)
        {
            UpdateSize();
        }

        /// <summary>
        /// Counts the checked rows and adds up the Size of each Tag, whether it is a component or a
        /// group. For example, 5,242,880 bytes shows as "5.00 MB". Save and Install are disabled
        /// when nothing is checked.
        /// </summary>
        private void UpdateSize()
        {
            // recalculate lblSize.Text
            int count = 0;
            decimal size = 0;
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (item.Value)
                {
                    count++;
                    if (item.Tag is Updating.Component)
                    {
                        size += (decimal)((Updating.Component)item.Tag).Size;
                    }
                    else if (item.Tag is Updating.ComponentGroup)
                    {
                        size += (decimal)((Updating.ComponentGroup)item.Tag).Size;
                    }
                }
            }
            lblNumSelected.Text = count.ToString();
            lblSize.Text = (size / OneMegaByte).ToString("#0.00") + " MB";

            butSave.Enabled = (count > 0);
            butInstall.Enabled = (count > 0);
        }

        /// <summary>
        /// Red on white marks an error; otherwise the label copies the download-rate label's
        /// colors, so the styling does not persist.
        /// </summary>
        public void UpdateStatusMessage(string text, bool error)
        {
            if (error)
            {
                lblStatusMessage.BackColor = Color.Red;
                lblStatusMessage.ForeColor = Color.White;
            }
            else
            {
                lblStatusMessage.BackColor = lblDownloadRate.BackColor;
                lblStatusMessage.ForeColor = lblDownloadRate.ForeColor;
            }
            lblStatusMessage.Text = text;
            Application.DoEvents();
        }

        /// <summary>
        /// Required rows stay checked whichever way the box is toggled.
        /// </summary>
        private void chkSelectAll_CheckStateChanged(object sender, EventArgs e)
        {
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (item.Required)
                    item.Value = true;
                else
                    item.Value = chkSelectAll.Checked;
            }
            lstUpdates.Invalidate();
            lstUpdates.Refresh();
            UpdateSize();
        }

        private void UpdateSelectorForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops progress ticks once the form is closing.
            timer1.Enabled = false;
        }

        bool _firstPaint = true;

        private void UpdateSelectorForm_Paint(object sender, PaintEventArgs e)
        {
            if (_firstPaint)
            {
                _firstPaint = false;
            }
        }

        /// <summary>
        /// Disposes the designer's component container before the base form's own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Designer layout. pnlProgress starts hidden and spans y 294 to 406, so when shown it
        /// covers the bottom of the list and the selection-summary panel. Because it is added to
        /// Controls first, it is drawn in front of them. The timer ticks every 1000 ms, and a
        /// checkbox change in lstUpdates triggers UpdateSize.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateSelectorForm));
            this.butInstall = new System.Windows.Forms.Button2();
            this.butCancel = new System.Windows.Forms.Button2();
            this.pnlButtonsProgress = new System.Windows.Forms.Panel();
            this.butSave = new System.Windows.Forms.Button2();
            this.butInstallWeatherOnly = new System.Windows.Forms.Button2();
            this.pnlProgress = new System.Windows.Forms.Panel();
            this.lblStatusMessage = new System.Windows.Forms.Label();
            this.lblDownloadRate = new System.Windows.Forms.Label();
            this.lblOverallProgress = new System.Windows.Forms.Label();
            this.progressBarOverall = new System.Windows.Forms.ProgressBar();
            this.lblComponentProgress = new System.Windows.Forms.Label();
            this.progressBarComponent = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.lblComponent = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer();
            this.lstUpdates = new MyCheckList();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lblSize = new System.Windows.Forms.Label();
            this.lblNumSelected = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.chkSelectAll = new System.Windows.Forms.CheckBox();
            this.pnlButtonsProgress.SuspendLayout();
            this.pnlProgress.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // butInstall
            // 
            this.butInstall.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.butInstall.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.butInstall.Location = new System.Drawing.Point(579, 0);
            this.butInstall.Name = "butInstall";
            this.butInstall.Size = new System.Drawing.Size(216, 46);
            this.butInstall.TabIndex = 7;
            this.butInstall.Text = "Install Selected Items";
            this.butInstall.UseVisualStyleBackColor = true;
            this.butInstall.Click += new System.EventHandler(this.butInstall_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.butCancel.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.butCancel.Location = new System.Drawing.Point(1, 0);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(143, 46);
            this.butCancel.TabIndex = 8;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(this.butCancel_Click);
            // 
            // pnlButtonsProgress
            // 
            this.pnlButtonsProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlButtonsProgress.Controls.Add(this.butSave);
            this.pnlButtonsProgress.Controls.Add(this.butInstallWeatherOnly);
            this.pnlButtonsProgress.Controls.Add(this.butCancel);
            this.pnlButtonsProgress.Controls.Add(this.butInstall);
            this.pnlButtonsProgress.Location = new System.Drawing.Point(0, 406);
            this.pnlButtonsProgress.Name = "pnlButtonsProgress";
            this.pnlButtonsProgress.Size = new System.Drawing.Size(794, 46);
            this.pnlButtonsProgress.TabIndex = 10;
            // 
            // butSave
            // 
            this.butSave.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.butSave.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.butSave.Location = new System.Drawing.Point(147, 0);
            this.butSave.Name = "butSave";
            this.butSave.Size = new System.Drawing.Size(195, 46);
            this.butSave.TabIndex = 10;
            this.butSave.Text = "Save Selections";
            this.butSave.UseVisualStyleBackColor = true;
            this.butSave.Click += new System.EventHandler(this.butSave_Click);
            // 
            // butInstallWeatherOnly
            // 
            this.butInstallWeatherOnly.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.butInstallWeatherOnly.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.butInstallWeatherOnly.Location = new System.Drawing.Point(381, 0);
            this.butInstallWeatherOnly.Name = "butInstallWeatherOnly";
            this.butInstallWeatherOnly.Size = new System.Drawing.Size(195, 46);
            this.butInstallWeatherOnly.TabIndex = 9;
            this.butInstallWeatherOnly.Text = "Fast Wx/TFR Update";
            this.butInstallWeatherOnly.UseVisualStyleBackColor = true;
            this.butInstallWeatherOnly.Click += new System.EventHandler(this.butInstallWeatherOnly_Click);
            // 
            // pnlProgress
            // 
            this.pnlProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlProgress.Controls.Add(this.lblStatusMessage);
            this.pnlProgress.Controls.Add(this.lblDownloadRate);
            this.pnlProgress.Controls.Add(this.lblOverallProgress);
            this.pnlProgress.Controls.Add(this.progressBarOverall);
            this.pnlProgress.Controls.Add(this.lblComponentProgress);
            this.pnlProgress.Controls.Add(this.progressBarComponent);
            this.pnlProgress.Controls.Add(this.label2);
            this.pnlProgress.Controls.Add(this.lblComponent);
            this.pnlProgress.Location = new System.Drawing.Point(0, 294);
            this.pnlProgress.Name = "pnlProgress";
            this.pnlProgress.Size = new System.Drawing.Size(794, 112);
            this.pnlProgress.TabIndex = 0;
            this.pnlProgress.Visible = false;
            // 
            // lblStatusMessage
            // 
            this.lblStatusMessage.ForeColor = System.Drawing.Color.Black;
            this.lblStatusMessage.Location = new System.Drawing.Point(213, 83);
            this.lblStatusMessage.Name = "lblStatusMessage";
            this.lblStatusMessage.Size = new System.Drawing.Size(380, 21);
            this.lblStatusMessage.TabIndex = 0;
            // 
            // lblDownloadRate
            // 
            this.lblDownloadRate.Location = new System.Drawing.Point(580, 81);
            this.lblDownloadRate.Name = "lblDownloadRate";
            this.lblDownloadRate.Size = new System.Drawing.Size(211, 23);
            this.lblDownloadRate.TabIndex = 1;
            this.lblDownloadRate.Text = "Download Rate";
            this.lblDownloadRate.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblOverallProgress
            // 
            this.lblOverallProgress.Location = new System.Drawing.Point(484, 52);
            this.lblOverallProgress.Name = "lblOverallProgress";
            this.lblOverallProgress.Size = new System.Drawing.Size(45, 18);
            this.lblOverallProgress.TabIndex = 2;
            this.lblOverallProgress.Text = "100%";
            this.lblOverallProgress.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // progressBarOverall
            // 
            this.progressBarOverall.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarOverall.Location = new System.Drawing.Point(217, 44);
            this.progressBarOverall.Name = "progressBarOverall";
            this.progressBarOverall.Size = new System.Drawing.Size(574, 34);
            this.progressBarOverall.TabIndex = 3;
            // 
            // lblComponentProgress
            // 
            this.lblComponentProgress.Location = new System.Drawing.Point(484, 12);
            this.lblComponentProgress.Name = "lblComponentProgress";
            this.lblComponentProgress.Size = new System.Drawing.Size(45, 18);
            this.lblComponentProgress.TabIndex = 4;
            this.lblComponentProgress.Text = "100%";
            this.lblComponentProgress.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // progressBarComponent
            // 
            this.progressBarComponent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarComponent.Location = new System.Drawing.Point(217, 4);
            this.progressBarComponent.Name = "progressBarComponent";
            this.progressBarComponent.Size = new System.Drawing.Size(574, 34);
            this.progressBarComponent.TabIndex = 5;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(3, 52);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(211, 23);
            this.label2.TabIndex = 6;
            this.label2.Text = "Overall Progress:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblComponent
            // 
            this.lblComponent.Location = new System.Drawing.Point(3, 12);
            this.lblComponent.Name = "lblComponent";
            this.lblComponent.Size = new System.Drawing.Size(211, 21);
            this.lblComponent.TabIndex = 7;
            this.lblComponent.Text = "Component:";
            this.lblComponent.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // lstUpdates
            // 
            this.lstUpdates.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lstUpdates.BackColor = System.Drawing.Color.White;
            this.lstUpdates.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstUpdates.ColPadding = 2;
            this.lstUpdates.DataLabel = "Update";
            this.lstUpdates.EnableClickSound = true;
            this.lstUpdates.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular);
            this.lstUpdates.LabelBackground = System.Drawing.Color.Gainsboro;
            this.lstUpdates.LabelFont = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.lstUpdates.LabelForeground = System.Drawing.Color.Black;
            this.lstUpdates.Location = new System.Drawing.Point(0, 0);
            this.lstUpdates.Meta1Label = "Currently Installed";
            this.lstUpdates.Meta1Start = 400;
            this.lstUpdates.Meta2Label = "New Version";
            this.lstUpdates.Meta2Start = 600;
            this.lstUpdates.MetaFont = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular);
            this.lstUpdates.Name = "lstUpdates";
            this.lstUpdates.RowHeight = 30;
            this.lstUpdates.SelectedColor = System.Drawing.Color.FromArgb(255, 112, 12);
            this.lstUpdates.SelectedFontColor = System.Drawing.Color.White;
            this.lstUpdates.SignificantMove = 15;
            this.lstUpdates.Size = new System.Drawing.Size(794, 374);
            this.lstUpdates.TabIndex = 9;
            this.lstUpdates.CheckChanged += new System.EventHandler(this.lstUpdates_CheckChanged);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.lblSize);
            this.panel1.Controls.Add(this.lblNumSelected);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.chkSelectAll);
            this.panel1.Location = new System.Drawing.Point(0, 374);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(794, 33);
            this.panel1.TabIndex = 1;
            // 
            // lblSize
            // 
            this.lblSize.Location = new System.Drawing.Point(647, 7);
            this.lblSize.Name = "lblSize";
            this.lblSize.Size = new System.Drawing.Size(118, 19);
            this.lblSize.TabIndex = 0;
            this.lblSize.Text = "label1";
            // 
            // lblNumSelected
            // 
            this.lblNumSelected.Location = new System.Drawing.Point(374, 7);
            this.lblNumSelected.Name = "lblNumSelected";
            this.lblNumSelected.Size = new System.Drawing.Size(51, 19);
            this.lblNumSelected.TabIndex = 1;
            this.lblNumSelected.Text = "label1";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(520, 7);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(121, 19);
            this.label4.TabIndex = 2;
            this.label4.Text = "Download Size:";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(250, 7);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(118, 19);
            this.label3.TabIndex = 3;
            this.label3.Text = "Items Selected:";
            // 
            // chkSelectAll
            // 
            this.chkSelectAll.Location = new System.Drawing.Point(12, 5);
            this.chkSelectAll.Name = "chkSelectAll";
            this.chkSelectAll.Size = new System.Drawing.Size(238, 23);
            this.chkSelectAll.TabIndex = 0;
            this.chkSelectAll.Text = "Select/Deselect All";
            this.chkSelectAll.CheckStateChanged += new System.EventHandler(this.chkSelectAll_CheckStateChanged);
            // 
            // UpdateSelectorForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(794, 452);
            this.Controls.Add(this.pnlProgress);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.lstUpdates);
            this.Controls.Add(this.pnlButtonsProgress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateSelectorForm";
            this.Text = "lorriRo Connect";
            this.Load += new System.EventHandler(this.UpdateSelectorForm_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.UpdateSelectorForm_Paint);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.UpdateSelectorForm_Closing);
            this.pnlButtonsProgress.ResumeLayout(false);
            this.pnlProgress.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }


    }
}
