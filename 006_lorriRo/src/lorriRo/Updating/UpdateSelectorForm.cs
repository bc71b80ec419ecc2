/*
 * Shows a checklist of pending updates, built by comparing a diff manifest with the local
 * manifest, and hands the updater a manifest cut down to what the user kept checked. ShowDialog or
 * PerformV9Upgrade subscribes to the updater's events, loads the saved ignore list, adds one row
 * per component for filename-based groups or one row per other group, and then shows the form
 * modally. Each unchecked row becomes a "group-" or "component-" key in the ignore list. That list
 * sets which rows start checked next time and filters the manifest passed to InstallUpdates.
 * During the install, DownloadProgress stores the latest event, a one-second timer turns it into
 * rate, time-left and percent displays, and DownloadCompleted removes finished rows.
 */
using System;
using System.Collections.Generic;
using lorriRo.DialogForms;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Linq;
using lorriRo.Updater.Launcher.DialogForms;
using Timer = System.Windows.Forms.Timer;

namespace lorriRo.Updating
{
    /// <summary>
    /// Update selector that uses the custom dialog forms rather than the listviews so that you
    /// can have meta columns that are consistent and fully control the size of the list
    /// </summary>
    public class UpdateSelectorForm : BaseMainForm
    {
        /// <summary>
        /// Set by ShowDialog or PerformV9Upgrade and used later by the install and cancel handlers,
        /// so one of those entry points must run before any button is clicked.
        /// </summary>
        private Updater _updater;
        private int _completedComponents;
        private int _progressUpdatesForCurrentComponent;
        /// <summary>
        /// Kept so the install handlers can rebuild a filtered manifest from it once the user has
        /// made a choice.
        /// </summary>
        private Manifest _diffManifest;
        private Manifest _serverManifest;
        private Dictionary<string, ListViewItem> _items = new Dictionary<string, ListViewItem>();

        private const long OneKiloByte = 1024L;
        private const long OneMegaByte = OneKiloByte * 1024L;
        private const long OneGigaByte = OneMegaByte * 1024L;

        private System.ComponentModel.IContainer components;
        private Button2 butInstall;
        private Button2 butCancel;
        private Panel pnlButtonsProgress;
        private Button2 butInstallWeatherOnly;
        private Panel pnlProgress;
        private ProgressBar progressBarComponent;
        private Label label2;
        private Label lblComponent;
        private Label lblComponentProgress;
        private Label lblOverallProgress;
        private ProgressBar progressBarOverall;
        private Label lblDownloadRate;
        /// <summary>
        /// Enabled only by PrepareUiForInstall and disabled on closing; each 1000 ms tick redraws
        /// progress from the last stored download event.
        /// </summary>
        public Timer timer1;
        private Button2 butSave;
        /// <summary>
        /// Each row's Value is its checked state, and its Tag holds the Component or ComponentGroup
        /// that AddItem passed in; UpdateSize and UpdateIgnoredComponentList read both.
        /// </summary>
        private MyCheckList lstUpdates;
        private Panel panel1;
        private Label lblSize;
        private Label lblNumSelected;
        private Label label4;
        private Label label3;
        private CheckBox chkSelectAll;
        private Label lblStatusMessage;

        internal UpdateSelectorForm()
        {
            InitializeComponent();

            AllowResizeAndPositionOnPC = true;
        }

        public void DownloadStarted(object o, DownloadComponentEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Finds the first row whose text equals the event's ItemName and removes it; the break is
        /// needed because removing from the collection being enumerated would invalidate the loop.
        /// Rows whose text does not match any ItemName are left in place.
        /// </summary>
        public void DownloadCompleted(object o, DownloadComponentEventArgs eventArgs)
        {
            foreach (MyListItem list in lstUpdates.Items)
            {
                if (list.Text == eventArgs.ItemName)
                {
                    lstUpdates.Items.Remove(list);
                    lstUpdates.Refresh();
                    break;
                }
            }
        }

        /// <summary>
        /// Pads hours to two digits and adds a day count only when the span is at least one day;
        /// for example 1 day 2 h 3 min 4 s gives "01 days, 02:03:04", and 5 min 9 s gives
        /// "00:05:09".
        /// </summary>
        private string GetTimespanString(TimeSpan span)
        {
            StringBuilder output = new StringBuilder();

            if (span.TotalDays >= 1)
            {
                output.Append(span.Days.ToString("0#"));
                output.Append(" days, ");
            }
            output.Append(span.Hours.ToString("0#"));
            output.Append(":");
            output.Append(span.Minutes.ToString("00"));
            output.Append(":");
            output.Append(span.Seconds.ToString("00"));

            return output.ToString();
        }


        public bool ShowDialog(Form parent, Updater updater, Manifest localManifest, Manifest diffManifest,
            Manifest serverManifest)
        {
            _updater = updater;
            // Wiring the updater's events to this form lets the progress panel and the row list
            // follow the install once it starts.
            _updater.DownloadProgress += DownloadProgress;
            _updater.DownloadCompleted += DownloadCompleted;
            _updater.DownloadStarted += DownloadStarted;

            _diffManifest = diffManifest;
            _serverManifest = serverManifest;

            lstUpdates.Items.Clear();

            // Must come before rows are added, because AddComponent and AddComponentGroup call
            // ShouldIgnoreUpdate to decide which rows start checked.
            LoadIgnoredUpdatesList();

            foreach (ComponentGroup cg in diffManifest.ComponentGroups)
            {
                // The local group with the same name supplies the installed version shown beside
                // each new version.
                ComponentGroup oldCg = localManifest.GetOrCreateComponentGroup(cg.GroupName);

                // Filename-based groups list each component on its own row; every other group is a
                // single row that is not marked required here.
                if (UpdaterConstants.FilenameBasedGroups.Contains(cg.GroupName))
                {
                    foreach (Component newComponent in cg.Components)
                    {
                        Component oldComponent = oldCg.GetOrCreateComponent(newComponent.Name, newComponent.ComponentDir);
                        AddComponent(cg, newComponent, oldComponent);
                    }
                }
                else
                {
                    AddComponentGroup(cg, oldCg, false);
                }
            }

            lstUpdates.Update();

            // Blocks until the form closes; the method returns true only for an OK result.
            DialogResult result = ShowDialog();

            return (result == DialogResult.OK);
        }

        /// <summary>
        /// Follows the same flow as ShowDialog, with four differences: it maps old group names for
        /// the local lookup, matches components by their V8 name and directory, marks the software,
        /// data and staticdata groups as required, and checks some high and inset rows based on
        /// which low components were checked.
        /// </summary>
        public bool PerformV9Upgrade(Form parent, Updater updater, Manifest localManifest, Manifest diffManifest,
            Manifest serverManifest)
        {
            _updater = updater;
            _updater.DownloadProgress += DownloadProgress;
            _updater.DownloadCompleted += DownloadCompleted;
            _updater.DownloadStarted += DownloadStarted;

            _diffManifest = diffManifest;
            _serverManifest = serverManifest;

            lstUpdates.Items.Clear();

            // This must run before the ignore list is loaded and items are added, so that
            // ShouldIgnoreUpdate sees the converted names.
            ConvertIngoredListFromV8ToV9();

            LoadIgnoredUpdatesList();

            // These flags carry over from one group to the next, so they only affect groups
            // handled after the matching enrlow components. If an enrhigh group comes before
            // enrlow in the diff manifest, its rows get no automatic selection.
            bool includeUsHigh = false;
            bool includeAkHigh = false;

            foreach (ComponentGroup cg in diffManifest.ComponentGroups)
            {
                string groupName = cg.GroupName;
                // The renaming changes only which local group is read for the installed version;
                // for example, a diff group "vfrsec" is compared with the local group
                // "sectionals". The test for filename-based groups and the row data still use
                // cg.GroupName.
                if (groupName == "enrlow")
                {
                    groupName = "lowenroute";
                }
                else if (groupName == "vfrsec")
                {
                    groupName = "sectionals";
                }
                else if (groupName == "vfrwac")
                {
                    groupName = "wac";
                }
                else if (groupName == "vfrtac")
                {
                    groupName = "tac";
                }

                ComponentGroup oldCg = localManifest.GetOrCreateComponentGroup(groupName);

                if (UpdaterConstants.FilenameBasedGroups.Contains(cg.GroupName))
                {
                    foreach (Component newComponent in cg.Components)
                    {
                        Component oldComponent = oldCg.GetOrCreateComponent(newComponent.V8ComponentName, newComponent.V8ComponentDir);
                        ListViewItem itemAdded = AddV9UpgradeComponent(cg, newComponent, oldComponent, includeAkHigh, includeUsHigh);

                        // itemAdded.Selected holds the selection worked out in
                        // AddV9UpgradeComponent, because AddItem copies it onto the returned item.
                        if (newComponent.Name == "enrlow_akl01north" &&
                            itemAdded.Selected)
                        {
                            includeAkHigh = true;
                        }
                        if (newComponent.Name == "enrlow_l17" ||
                            newComponent.Name == "enrlow_l30" ||
                            newComponent.Name == "enrlow_l01")
                        {
                            if (itemAdded.Selected)
                            {
                                includeUsHigh = true;
                            }

                        }

                    }
                }
                else
                {
                    // Required rows are forced checked by AddItem, and Select/Deselect All keeps
                    // them checked.
                    bool required = cg.GroupName == "software" ||
                        cg.GroupName == "data" ||
                        cg.GroupName == "staticdata";

                    AddComponentGroup(cg, oldCg, required);
                }
            }

            lstUpdates.Update();

            // Upgrade mode offers only the full install. The install button grows 200 px wider and
            // moves 200 px left, so its right edge stays where it was.
            butInstallWeatherOnly.Visible = false;

            butInstall.Text = "I'm Ready, Perform Version 9 Upgrade!";
            butInstall.Width += 200;
            butInstall.Left -= 200;


            DialogResult result = ShowDialog();

            return (result == DialogResult.OK);
        }

        /// <summary>
        /// Rewrites the ignore file in place when it exists. Substring(10) takes the name after the
        /// ten-character "component-" prefix. A mapped name becomes only the first V9 name in its
        /// map entry: if X maps to {A, B}, the line "component-X" becomes "component-A", so B is
        /// not ignored and starts checked. Group lines and unmapped lines are copied unchanged.
        /// </summary>
        private void ConvertIngoredListFromV8ToV9()
        {
            if (File.Exists(UpdaterConstants.IgnoredUpdateListFilePath))
            {
                string[] lines = Utils.StreamUtility.ReadAllLines(UpdaterConstants.IgnoredUpdateListFilePath);

                List<string> newLines = new List<string>();



                foreach (string line in lines)
                {
                    if (line.StartsWith("component-") &&
                        Component.V8toV9ComponentMap.ContainsKey(line.Substring(10)))
                    {
                        string[] newComponents =
                            Component.V8toV9ComponentMap[line.Substring(10)];
                        newLines.Add("component-" + newComponents[0]);
                    }
                    else
                    {
                        newLines.Add(line);
                    }
                }

                Utils.StreamUtility.WriteAllLines(UpdaterConstants.IgnoredUpdateListFilePath, newLines.ToArray());
            }
        }



        /// <summary>
        /// A row starts unchecked when its key is on the ignore list, or when nothing is installed
        /// locally and the name does not contain "database" (case-insensitive). For example, a new
        /// component "Foo" that was never installed starts unchecked, while "FooDatabase" starts
        /// checked. A null or empty local version is shown as "not installed".
        /// </summary>
        private ListViewItem AddComponent(ComponentGroup cg, Component newComponent, Component oldComponent)
        {
            string displayName = ManifestBuilder.GetComponentDisplayName(cg, newComponent.Name);

            string oldVersion = "not installed";
            if (!String.IsNullOrEmpty(oldComponent.Version))
            {
                oldVersion = oldComponent.Version;
            }

            bool selected;
            if (ShouldIgnoreUpdate(newComponent) || ((oldVersion == "not installed") && !newComponent.Name.ToLower().Contains("database")))
            {
                selected = false;
            }
            else
            {
                selected = true;
            }

            ListViewItem item = AddItem(displayName, cg, newComponent, oldVersion, newComponent.Version, selected, false);
            // The Tag on the returned item lets callers find the component again, but the visible
            // row gets its component from AddItem.
            item.Tag = newComponent;
            return item;
        }

        /// <summary>
        /// Components whose name contains "_ak" count as Alaska, and all others as US. In the
        /// enrhigh, enrhighinset and enrlowinset groups, a row starts checked when the matching
        /// flag is set, even if it is on the ignore list. Every other row follows the same rule as
        /// AddComponent.
        /// </summary>
        private ListViewItem AddV9UpgradeComponent(ComponentGroup cg, Component newComponent, Component oldComponent, bool includeAkHigh, bool includeUsHigh)
        {
            string displayName = ManifestBuilder.GetComponentDisplayName(cg, newComponent.Name);

            string oldVersion = "not installed";
            if (!String.IsNullOrEmpty(oldComponent.Version))
            {
                oldVersion = oldComponent.Version;
            }

            bool selected;
            bool thisIsAkHigh = newComponent.Name.Contains("_ak");
            bool thisIsUsHigh = !thisIsAkHigh;
            if (cg.GroupName == "enrhigh" &&
                thisIsAkHigh == true &&
                includeAkHigh == true)
            {
                selected = true;
            }
            else if (cg.GroupName == "enrhigh" &&
                thisIsUsHigh == true &&
                includeUsHigh == true)
            {
                selected = true;
            }
            else if (cg.GroupName == "enrhighinset" &&
                thisIsAkHigh == true &&
                includeAkHigh == true)
            {
                selected = true;
            }
            else if (cg.GroupName == "enrhighinset" &&
                thisIsUsHigh == true &&
                includeUsHigh == true)
            {
                selected = true;
            }
            else if (cg.GroupName == "enrlowinset" &&
                thisIsAkHigh == true &&
                includeAkHigh == true)
            {
                selected = true;
            }
            else if (cg.GroupName == "enrlowinset" &&
                thisIsUsHigh == true &&
                includeUsHigh == true)
            {
                selected = true;
            }
            else if (ShouldIgnoreUpdate(newComponent) || ((oldVersion == "not installed") && !newComponent.Name.ToLower().Contains("database")))
            {
                selected = false;
            }
            else
            {
                selected = true;
            }

            ListViewItem item = AddItem(displayName, cg, newComponent, oldVersion, newComponent.Version, selected, false);
            item.Tag = newComponent;
            return item;
        }

        /// <summary>
        /// Uses the version of the first component in each group to stand for the whole group. A
        /// row starts checked unless "group-" plus the group name is on the ignore list.
        /// </summary>
        private void AddComponentGroup(ComponentGroup newCg, ComponentGroup oldCg, bool required)
        {
            string displayName = newCg.DisplayName;

            // The new group must hold at least one component; an empty Components list would throw
            // here.
            string newVersion = newCg.Components[0].Version;

            string oldVersion = "not installed";
            // Any missing piece (no local group, no components or an empty version) leaves the
            // display as "not installed".
            if (oldCg != null
                && oldCg.Components != null
                && oldCg.Components.Count > 0
                && oldCg.Components[0].Version != "")
            {
                oldVersion = oldCg.Components[0].Version;
            }

            bool selected = !ShouldIgnoreUpdate(newCg);

            ListViewItem item = AddItem(displayName, newCg, null, oldVersion, newVersion, selected, required);
            item.Tag = newCg;
        }

        /// <summary>
        /// When a row is required, selected is forced to true. The row shown in the list is created
        /// by lstUpdates.AddItem with the Component when one is given, and with the group
        /// otherwise. The ListViewItem that is returned is not added to any list; it only passes
        /// the selection back to the caller.
        /// </summary>
        private ListViewItem AddItem(string displayName, ComponentGroup componentGroup, Component component, string oldVersion, string newVersion, bool selected, bool required)
        {
            if (required)
            {
                selected = true;
            }

            ListViewItem listViewItem = new ListViewItem(displayName);

            ListViewItem.ListViewSubItem newVersionSubItem = new ListViewItem.ListViewSubItem();
            newVersionSubItem.Text = newVersion;
            listViewItem.SubItems.Add(newVersionSubItem);

            listViewItem.Selected = selected;

            ListViewItem.ListViewSubItem oldVersionSubItem = new ListViewItem.ListViewSubItem();
            oldVersionSubItem.Text = oldVersion;
            listViewItem.SubItems.Add(oldVersionSubItem);

            if (component != null)
            {
                lstUpdates.AddItem(displayName, oldVersion, newVersion, component, selected, required);
            }
            else
            {
                lstUpdates.AddItem(displayName, oldVersion, newVersion, componentGroup, selected, required);
            }

            return listViewItem;
        }



        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        /// <summary>
        /// Asks for confirmation first; on Yes it cancels the updater and closes. On No, nothing
        /// changes.
        /// </summary>
        private void butCancel_Click(object sender, EventArgs e)
        {
            if (MyMessageBox.ShowDialog(this, "Cancel updating the remaining files, are you sure?", "Cancel Update",
                MyMessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                _updater.CancelUpdate();

                Close();
            }
        }

        /// <summary>
        /// Hides the install and save buttons so an install cannot start twice, locks the list,
        /// shows the progress panel, scrolls the list to the top and starts the one-second progress
        /// timer.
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
        /// Gathers unchecked rows first and removes them in a second pass, because removing during
        /// the foreach would break the enumeration. Only checked rows stay, so DownloadCompleted
        /// can remove each one as it finishes.
        /// </summary>
        private void RemoveUnselectedStuffFromList()
        {
            List<MyListItem> toRemove = new List<MyListItem>();
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (!item.Value)
                {
                    toRemove.Add(item);
                }
            }

            foreach (MyListItem item in toRemove)
            {
                lstUpdates.Items.Remove(item);
            }

            lstUpdates.Invalidate();
            lstUpdates.Refresh();
        }

        /// <summary>
        /// The ignore list is rebuilt from the current checks before filtering, because
        /// ShouldIgnoreUpdate reads that list; this way the new manifest holds exactly the checked
        /// rows. The list is not written to disk here; only SaveIgnoredUpdatesList does that.
        /// </summary>
        private void butInstall_Click(object sender, EventArgs e)
        {
            PrepareUiForInstall();

            UpdateIgnoredComponentList();

            Manifest newManifest = new Manifest();
            newManifest.ManifestVersion = _diffManifest.ManifestVersion;

            foreach (ComponentGroup cg in _diffManifest.ComponentGroups)
            {
                // A filename-based group is created in the new manifest even when every one of its
                // components is unchecked, so it may be present with no components.
                if (UpdaterConstants.FilenameBasedGroups.Contains(cg.GroupName))
                {
                    ComponentGroup newCg = newManifest.GetOrCreateComponentGroup(cg.GroupName);

                    foreach (Component c in cg.Components)
                    {
                        if (!ShouldIgnoreUpdate(c))
                        {
                            newCg.Components.Add(c);
                        }
                    }
                }
                else
                {
                    // Non-filename groups are either added whole or left out whole, matching their
                    // single row.
                    if (!ShouldIgnoreUpdate(cg))
                    {
                        newManifest.ComponentGroups.Add(cg);
                    }
                }
            }

            RemoveUnselectedStuffFromList();

            _updater.InstallUpdates(newManifest);

            Close();
        }

        /// <summary>
        /// Clears the list and then adds every line of the file, blank or repeated ones included.
        /// If reading fails partway, the exception is logged, and the lines read so far stay in the
        /// list.
        /// </summary>
        public void LoadIgnoredUpdatesList()
        {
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
                //We don't care about failing to open or read the file because it probably just doesn't exist or we don't care
                Log.Warn(
                    "Exception when loading list of updates to ignore (not select by default). Silently ignored exception " +
                    ex);
            }
        }

        /// <summary>
        /// Rebuilds the list from the current checks and then overwrites the file, since
        /// File.CreateText truncates it. Any write failure is only logged.
        /// </summary>
        public void SaveIgnoredUpdatesList()
        {
            try
            {
                UpdateIgnoredComponentList();

                using (StreamWriter sw = File.CreateText(UpdaterConstants.IgnoredUpdateListFilePath))
                {
                    foreach (string component in _updatesToIgnore)
                    {
                        sw.WriteLine(component);
                    }
                }
            }
            catch (Exception ex)
            {
                //We can't write to the file, screw it, we don't care
                Log.Warn(
                    "Exception when saving list of updates to ignore (not select by default). Silently ignored exception " +
                    ex);
            }
        }

        /// <summary>
        /// Holds keys of the form "group-&lt;GroupName&gt;" or "component-&lt;Name&gt;", built by
        /// GetComponentToIgnoreName.
        /// </summary>
        private List<string> _updatesToIgnore = new List<string>();

        /// <summary>
        /// The match is exact and case-sensitive, because List&lt;string&gt;.Contains uses default
        /// string equality.
        /// </summary>
        public bool ShouldIgnoreUpdate(object c)
        {
            string lookfor = GetComponentToIgnoreName(c);

            //If it's in the list, it should be ignored
            if (_updatesToIgnore.Contains(lookfor))
            {
                return true;
            }

            //If it's not in the list, we don't ignore it
            return false;
        }

        /// <summary>
        /// Checks ComponentGroup first and Component second. For example, a group named "weather"
        /// yields "group-weather", and a component named "x" yields "component-x".
        /// </summary>
        private string GetComponentToIgnoreName(object c)
        {
            string output = "";

            if (c is ComponentGroup)
            {
                output = "group-" + ((ComponentGroup)c).GroupName;
            }
            else if (c is Component)
            {
                output = "component-" + ((Component)c).Name;
            }

            return output;
        }

        /// <summary>
        /// Replaces the whole list rather than merging with it. Checking a row therefore takes it
        /// off the list, and keys loaded from the file for items not shown this time are dropped on
        /// the next save.
        /// </summary>
        public void UpdateIgnoredComponentList()
        {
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
        /// Fixes the client size from Constants and moves the form to the top-left corner.
        /// UpdateSize then sets the count and size labels for the rows added before the dialog
        /// opened.
        /// </summary>
        private void UpdateSelectorForm_Load(object sender, EventArgs e)
        {
            ClientSize = new System.Drawing.Size(Constants.Width, Constants.Height);
            Left = 0;
            Top = 0;

            UpdateSize();
        }

        /// <summary>
        /// Ignores the checkboxes and the ignore list. It copies only the first group named
        /// "weather" or "wxdata" and stops there, and it removes no rows from the list.
        /// </summary>
        private void butInstallWeatherOnly_Click(object sender, EventArgs e)
        {
            PrepareUiForInstall();

            Manifest newManifest = new Manifest();
            newManifest.ManifestVersion = _diffManifest.ManifestVersion;

            foreach (ComponentGroup cg in _diffManifest.ComponentGroups)
            {
                if (cg.GroupName == "weather" || cg.GroupName == "wxdata")
                {
                    newManifest.ComponentGroups.Add(cg);
                    break;
                }
            }

            _updater.InstallUpdates(newManifest);

            Close();
        }

        private void lstUpdates_MouseDown(object sender, MouseEventArgs e)
        {
            _mouseDown = true;
            _mouseDownY = e.Y;
            _moved = false;
        }

        private void lstUpdates_MouseMove(object sender, MouseEventArgs e)
        {
            int itemheight = 19;
            if (_mouseDown)
            {
                int diff = _mouseDownY - e.Y;
                int movement = diff / itemheight;

                int newSelect = _mouseDownItem + movement;

                newSelect = Math.Min(lstUpdates.Items.Count, newSelect);
                newSelect = Math.Max(0, newSelect);
            }
        }

        private bool _mouseDown = false;
        private int _mouseDownY = 0;
        private int _mouseDownItem = 0;
        private bool _moved = false;

        /// <summary>
        /// Written by DownloadProgress and read on each timer tick, so the display shows the newest
        /// event at most once per second.
        /// </summary>
        DownloadComponentEventArgs lastEvent = null;
        /// <summary>
        /// The byte count and time from the previous tick form the baseline for the next rate
        /// sample.
        /// </summary>
        long lastByteCount = 0;
        DateTime lastByteCountTime = DateTime.Now;
        Averager downloadRate = new Averager(50);// note that this timer is 1 second, so this is really 50 seconds.
        /// <summary>
        /// Starts at the default DateTime, so the first comparison gives a huge difference and the
        /// first real estimate replaces it.
        /// </summary>
        DateTime currentEstimatedDoneTime;

        /// <summary>
        /// Only records the event and pumps pending window messages; all drawing happens in the
        /// timer tick.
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
        /// Nothing is drawn until an event arrives with positive item length, total length and
        /// bytes received; until then only the component bar is reset. Each tick adds one rate
        /// sample, which is bytes received since the last tick divided by elapsed seconds. For
        /// example, going from 2,097,152 to 3,145,728 bytes in 1 s adds 1,048,576 B/s, and an
        /// average of that size shows as 1024 KBps.
        /// </summary>
        private void UpdateProgressBars()
        {
            try
            {
                if (lastEvent != null &&
                    lastEvent.ItemLength > 0 &&
                    lastEvent.TotalLength > 0 &&
                    lastEvent.TotalReceived > 0)
                {
                    #region calculate averageByteRate

                    DateTime now = DateTime.Now;
                    TimeSpan timeDiff = now - lastByteCountTime;

                    if (timeDiff.TotalSeconds > 0)
                    {
                        double newDownloadRate = (lastEvent.TotalReceived - lastByteCount) / timeDiff.TotalSeconds;
                        downloadRate.AddValue(newDownloadRate);

                        double averageByteRate = downloadRate.GetAverage;
                        double averageKiloByteRate = averageByteRate / 1024;

                        lastByteCount = lastEvent.TotalReceived;
                        lastByteCountTime = now;

                        // Seconds left are the bytes still to come divided by the average byte
                        // rate.
                        DateTime possibleDoneTime = now.AddSeconds((lastEvent.TotalLength - lastEvent.TotalReceived) / averageByteRate);

                        TimeSpan possibleRemainingTimeSpan = possibleDoneTime.Subtract(now);
                        TimeSpan currentRemainingTime = currentEstimatedDoneTime.Subtract(now);

                        TimeSpan timeDifference = possibleRemainingTimeSpan.Subtract(currentRemainingTime);
                        double percentError = (Math.Abs(timeDifference.TotalSeconds) / possibleRemainingTimeSpan.TotalSeconds);

                        // The shown estimate is replaced only when the new one differs by more
                        // than 10% of the new remaining time. With 100 s shown and a new value of
                        // 105 s, the error is 5/105 ≈ 4.8% and the old value is kept; a new value
                        // of 120 s gives 20/120 ≈ 16.7% and replaces it.
                        if (percentError > .1)
                        {
                            currentEstimatedDoneTime = possibleDoneTime;
                        }

                        lblDownloadRate.Text = averageKiloByteRate.ToString("#0") + " KBps  /  " + GetTimespanString(currentRemainingTime);
                    }
                    #endregion

                    // Ampersands are doubled so the Label shows them as text instead of treating
                    // them as mnemonic prefixes.
                    lblComponent.Text = lastEvent.ItemName.Replace("&", "&&");

                    // The int cast truncates, so 2047 of 2048 bytes shows 99%, and 512 of 2048
                    // shows 25%.
                    int componentpercent = (int)((lastEvent.ItemReceived / (double)lastEvent.ItemLength) * 100);
                    int overallpercent = (int)((lastEvent.TotalReceived / (double)lastEvent.TotalLength) * 100);

                    // Clamping keeps the values in the ProgressBar's default 0 to 100 range;
                    // outside it, setting Value would throw.
                    if (componentpercent > 100)
                        componentpercent = 100;

                    if (componentpercent < 0)
                        componentpercent = 0;

                    if (overallpercent > 100)
                        overallpercent = 100;

                    if (overallpercent < 0)
                        overallpercent = 0;

                    lblComponentProgress.Text = componentpercent.ToString() + "%";
                    lblComponentProgress.Refresh();
                    lblOverallProgress.Text = overallpercent.ToString() + "%";
                    lblOverallProgress.Refresh();
                    progressBarComponent.Value = componentpercent;
                    progressBarComponent.Refresh();
                    progressBarOverall.Value = overallpercent;
                    progressBarOverall.Refresh();
                }
                else
                {
                    progressBarComponent.Value = 0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the current unchecked rows to the ignore file, then confirms to the user.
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
        /// Counts the checked rows and adds up the Size of each row's Tag, then divides by 1048576
        /// to get MB; for example, 3,670,016 bytes shows as "3.50 MB". With nothing checked, Save
        /// and Install are disabled, but the weather-only button is not.
        /// </summary>
        private void UpdateSize()
        {
            //To get around a bug in .Net 4.0, decimals must be used instead of doubles.
            int count = 0;
            decimal size = 0;
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (item.Value)
                {
                    count++;
                    if (item.Tag is Component)
                    {
                        size += ((Component)item.Tag).Size;
                    }
                    else if (item.Tag is ComponentGroup)
                    {
                        size += ((ComponentGroup)item.Tag).Size;
                    }
                }
            }

            lblNumSelected.Text = count.ToString();
            lblSize.Text = ((size / 1048576).ToString("#0.00")) + " MB";

            butSave.Enabled = count > 0;
            butInstall.Enabled = count > 0;
        }

        /// <summary>
        /// Error text is white on red; otherwise the label copies the colors of the download-rate
        /// label so it matches the panel. DoEvents lets the new text paint right away.
        /// </summary>
        public void UpdateStatusMessage(string text, bool error = false)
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
        /// Required rows stay checked whatever the checkbox says, and all other rows follow it.
        /// Values are set directly, so the list is redrawn and the totals are recounted here.
        /// </summary>
        private void chkSelectAll_CheckStateChanged(object sender, EventArgs e)
        {
            foreach (MyListItem item in lstUpdates.Items)
            {
                if (item.Required)
                {
                    item.Value = true;
                }
                else
                {
                    item.Value = chkSelectAll.Checked;
                }
            }

            lstUpdates.Invalidate();
            lstUpdates.Refresh();

            UpdateSize();
        }

        /// <summary>
        /// Stopping the timer keeps ticks from updating controls after the form closes.
        /// </summary>
        private void UpdateSelectorForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            timer1.Enabled = false;
        }

        private void UpdateSelectorForm_Paint(object sender, PaintEventArgs e)
        {
            if (_firstPaint)
            {
                _firstPaint = false;
            }
        }

        private bool _firstPaint = true;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the list at the top, a summary strip with select-all, count and size, and a
        /// bottom button row. The progress panel starts hidden and sits over the lower part of the
        /// list until PrepareUiForInstall shows it. The timer's 1000 ms interval sets how often
        /// progress is redrawn.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateSelectorForm));
            this.butInstall = new Button2();
            this.butCancel = new Button2();
            this.pnlButtonsProgress = new Panel();
            this.butSave = new Button2();
            this.butInstallWeatherOnly = new Button2();
            this.pnlProgress = new Panel();
            this.lblStatusMessage = new Label();
            this.lblDownloadRate = new Label();
            this.lblOverallProgress = new Label();
            this.progressBarOverall = new ProgressBar();
            this.lblComponentProgress = new Label();
            this.progressBarComponent = new ProgressBar();
            this.label2 = new Label();
            this.lblComponent = new Label();
            this.timer1 = new Timer();
            this.lstUpdates = new MyCheckList();
            this.panel1 = new Panel();
            this.lblSize = new Label();
            this.lblNumSelected = new Label();
            this.label4 = new Label();
            this.label3 = new Label();
            this.chkSelectAll = new CheckBox();
            this.pnlButtonsProgress.SuspendLayout();
            this.pnlProgress.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // butInstall
            // 
            this.butInstall.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.butInstall.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            this.butInstall.Location = new Point(579, 0);
            this.butInstall.Name = "butInstall";
            this.butInstall.Size = new Size(216, 46);
            this.butInstall.TabIndex = 7;
            this.butInstall.Text = "Install Selected Items";
            this.butInstall.UseVisualStyleBackColor = true;
            this.butInstall.Click += new EventHandler(this.butInstall_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.butCancel.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            this.butCancel.Location = new Point(1, 0);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new Size(143, 46);
            this.butCancel.TabIndex = 8;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new EventHandler(this.butCancel_Click);
            // 
            // pnlButtonsProgress
            // 
            this.pnlButtonsProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlButtonsProgress.Controls.Add(this.butSave);
            this.pnlButtonsProgress.Controls.Add(this.butInstallWeatherOnly);
            this.pnlButtonsProgress.Controls.Add(this.butCancel);
            this.pnlButtonsProgress.Controls.Add(this.butInstall);
            this.pnlButtonsProgress.Location = new Point(0, 406);
            this.pnlButtonsProgress.Name = "pnlButtonsProgress";
            this.pnlButtonsProgress.Size = new Size(794, 46);
            this.pnlButtonsProgress.TabIndex = 10;
            // 
            // butSave
            // 
            this.butSave.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.butSave.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            this.butSave.Location = new Point(147, 0);
            this.butSave.Name = "butSave";
            this.butSave.Size = new Size(195, 46);
            this.butSave.TabIndex = 10;
            this.butSave.Text = "Save Selections";
            this.butSave.UseVisualStyleBackColor = true;
            this.butSave.Click += new EventHandler(this.butSave_Click);
            // 
            // butInstallWeatherOnly
            // 
            this.butInstallWeatherOnly.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.butInstallWeatherOnly.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            this.butInstallWeatherOnly.Location = new Point(381, 0);
            this.butInstallWeatherOnly.Name = "butInstallWeatherOnly";
            this.butInstallWeatherOnly.Size = new Size(195, 46);
            this.butInstallWeatherOnly.TabIndex = 9;
            this.butInstallWeatherOnly.Text = "Fast Wx/TFR Update";
            this.butInstallWeatherOnly.UseVisualStyleBackColor = true;
            this.butInstallWeatherOnly.Click += new EventHandler(this.butInstallWeatherOnly_Click);
            // 
            // pnlProgress
            // 
            this.pnlProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlProgress.Controls.Add(this.lblStatusMessage);
            this.pnlProgress.Controls.Add(this.lblDownloadRate);
            this.pnlProgress.Controls.Add(this.lblOverallProgress);
            this.pnlProgress.Controls.Add(this.progressBarOverall);
            this.pnlProgress.Controls.Add(this.lblComponentProgress);
            this.pnlProgress.Controls.Add(this.progressBarComponent);
            this.pnlProgress.Controls.Add(this.label2);
            this.pnlProgress.Controls.Add(this.lblComponent);
            this.pnlProgress.Location = new Point(0, 294);
            this.pnlProgress.Name = "pnlProgress";
            this.pnlProgress.Size = new Size(794, 112);
            this.pnlProgress.TabIndex = 0;
            this.pnlProgress.Visible = false;
            // 
            // lblStatusMessage
            // 
            this.lblStatusMessage.ForeColor = Color.Black;
            this.lblStatusMessage.Location = new Point(213, 83);
            this.lblStatusMessage.Name = "lblStatusMessage";
            this.lblStatusMessage.Size = new Size(380, 21);
            this.lblStatusMessage.TabIndex = 0;
            // 
            // lblDownloadRate
            // 
            this.lblDownloadRate.Location = new Point(580, 81);
            this.lblDownloadRate.Name = "lblDownloadRate";
            this.lblDownloadRate.Size = new Size(211, 23);
            this.lblDownloadRate.TabIndex = 1;
            this.lblDownloadRate.Text = "Download Rate";
            this.lblDownloadRate.TextAlign = ContentAlignment.TopRight;
            // 
            // lblOverallProgress
            // 
            this.lblOverallProgress.Location = new Point(484, 52);
            this.lblOverallProgress.Name = "lblOverallProgress";
            this.lblOverallProgress.Size = new Size(45, 18);
            this.lblOverallProgress.TabIndex = 2;
            this.lblOverallProgress.Text = "100%";
            this.lblOverallProgress.TextAlign = ContentAlignment.TopCenter;
            // 
            // progressBarOverall
            // 
            this.progressBarOverall.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBarOverall.Location = new Point(217, 44);
            this.progressBarOverall.Name = "progressBarOverall";
            this.progressBarOverall.Size = new Size(574, 34);
            this.progressBarOverall.TabIndex = 3;
            // 
            // lblComponentProgress
            // 
            this.lblComponentProgress.Location = new Point(484, 12);
            this.lblComponentProgress.Name = "lblComponentProgress";
            this.lblComponentProgress.Size = new Size(45, 18);
            this.lblComponentProgress.TabIndex = 4;
            this.lblComponentProgress.Text = "100%";
            this.lblComponentProgress.TextAlign = ContentAlignment.TopCenter;
            // 
            // progressBarComponent
            // 
            this.progressBarComponent.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBarComponent.Location = new Point(217, 4);
            this.progressBarComponent.Name = "progressBarComponent";
            this.progressBarComponent.Size = new Size(574, 34);
            this.progressBarComponent.TabIndex = 5;
            // 
            // label2
            // 
            this.label2.Location = new Point(3, 52);
            this.label2.Name = "label2";
            this.label2.Size = new Size(211, 23);
            this.label2.TabIndex = 6;
            this.label2.Text = "Overall Progress:";
            this.label2.TextAlign = ContentAlignment.TopRight;
            // 
            // lblComponent
            // 
            this.lblComponent.Location = new Point(3, 12);
            this.lblComponent.Name = "lblComponent";
            this.lblComponent.Size = new Size(211, 21);
            this.lblComponent.TabIndex = 7;
            this.lblComponent.Text = "Component:";
            this.lblComponent.TextAlign = ContentAlignment.TopRight;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // lstUpdates
            // 
            this.lstUpdates.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lstUpdates.BackColor = Color.White;
            this.lstUpdates.BorderStyle = BorderStyle.FixedSingle;
            this.lstUpdates.ColPadding = 2;
            this.lstUpdates.DataLabel = "Update";
            this.lstUpdates.EnableClickSound = true;
            this.lstUpdates.Font = new Font("Arial", 14F, FontStyle.Regular);
            this.lstUpdates.LabelBackground = Color.Gainsboro;
            this.lstUpdates.LabelFont = new Font("Arial", 12F, FontStyle.Bold);
            this.lstUpdates.LabelForeground = Color.Black;
            this.lstUpdates.Location = new Point(0, 0);
            this.lstUpdates.Meta1Label = "Currently Installed";
            this.lstUpdates.Meta1Start = 400;
            this.lstUpdates.Meta2Label = "New Version";
            this.lstUpdates.Meta2Start = 600;
            this.lstUpdates.MetaFont = new Font("Arial", 12F, FontStyle.Regular);
            this.lstUpdates.Name = "lstUpdates";
            this.lstUpdates.RowHeight = 30;
            this.lstUpdates.SelectedColor = Color.FromArgb(255, 112, 12);
            this.lstUpdates.SelectedFontColor = Color.White;
            this.lstUpdates.SignificantMove = 15;
            this.lstUpdates.Size = new Size(794, 374);
            this.lstUpdates.TabIndex = 9;
            this.lstUpdates.CheckChanged += new EventHandler(this.lstUpdates_CheckChanged);
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.lblSize);
            this.panel1.Controls.Add(this.lblNumSelected);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.chkSelectAll);
            this.panel1.Location = new Point(0, 374);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(794, 33);
            this.panel1.TabIndex = 1;
            // 
            // lblSize
            // 
            this.lblSize.Location = new Point(647, 7);
            this.lblSize.Name = "lblSize";
            this.lblSize.Size = new Size(118, 19);
            this.lblSize.TabIndex = 0;
            this.lblSize.Text = "label1";
            // 
            // lblNumSelected
            // 
            this.lblNumSelected.Location = new Point(374, 7);
            this.lblNumSelected.Name = "lblNumSelected";
            this.lblNumSelected.Size = new Size(51, 19);
            this.lblNumSelected.TabIndex = 1;
            this.lblNumSelected.Text = "label1";
            // 
            // label4
            // 
            this.label4.Location = new Point(520, 7);
            this.label4.Name = "label4";
            this.label4.Size = new Size(121, 19);
            this.label4.TabIndex = 2;
            this.label4.Text = "Download Size:";
            // 
            // label3
            // 
            this.label3.Location = new Point(250, 7);
            this.label3.Name = "label3";
            this.label3.Size = new Size(118, 19);
            this.label3.TabIndex = 3;
            this.label3.Text = "Items Selected:";
            // 
            // chkSelectAll
            // 
            this.chkSelectAll.Location = new Point(12, 5);
            this.chkSelectAll.Name = "chkSelectAll";
            this.chkSelectAll.Size = new Size(238, 23);
            this.chkSelectAll.TabIndex = 0;
            this.chkSelectAll.Text = "Select/Deselect All";
            this.chkSelectAll.CheckStateChanged += new EventHandler(this.chkSelectAll_CheckStateChanged);
            // 
            // UpdateSelectorForm
            // 
            this.AutoScaleMode = AutoScaleMode.Inherit;
            this.ClientSize = new Size(794, 452);
            this.Controls.Add(this.pnlProgress);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.lstUpdates);
            this.Controls.Add(this.pnlButtonsProgress);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateSelectorForm";
            this.Text = "lorriRo Connect";
            this.Load += new EventHandler(this.UpdateSelectorForm_Load);
            this.Paint += new PaintEventHandler(this.UpdateSelectorForm_Paint);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.UpdateSelectorForm_Closing);
            this.pnlButtonsProgress.ResumeLayout(false);
            this.pnlProgress.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
