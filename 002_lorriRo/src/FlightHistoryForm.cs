/*
 * Shows a dialog listing recorded flight log files and lets the user load one onto the map, delete
 * one, delete the selected log and every log listed after it, or hide historic trails. RefreshList
 * reads the log folder and builds each label from the file name, its size and, for the first seven
 * entries, a flight duration read from the file's own records by MetaDataResult. Choosing an entry
 * or pressing load runs ShowSelectedLog, which hands the points to the map and closes with OK.
 * Button states follow whether the list has a selection.
 */
using System;
using System.IO;
using System.Collections.Generic;
using lorriRo;
using System.Drawing;
using static lorriRo.Utilities;
using static lorriRo.GPS;

/// <summary>
/// This is the list of recorded flight logs.
/// </summary>
class FlightHistoryForm : FormBase
{
    /// <summary>
    /// Pairs a log path with its label; ToString returns the label, which RefreshList passes to the
    /// list as the item text.
    /// </summary>
    public class FlightLogEntry
    {
        /// <summary>
        /// Held as object, so every reader converts it back to a path with ToString.
        /// </summary>
        public object FilePath; // the full file path.
        public string DisplayText;

        public FlightLogEntry(object f, string d)
        {
            FilePath = f;
            DisplayText = d;
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
    /// <summary>
    /// One entry per log, in the reverse of the order Track.GetSortedLogFileList returns.
    /// </summary>
    SelectableList<FlightLogEntry> filesList;
    /// <summary>
    /// Only created when historic trails are shown; otherwise it stays null.
    /// </summary>
    PushButton historic;
    PushButton cancel;
    PushButton load;
    PushButton delete;
    PushButton deleteOlder;

    /// <summary>
    /// Null when nothing is selected, which UpdateButtons uses to disable the action buttons.
    /// </summary>
    public FlightLogEntry SelectedEntry { get { return filesList.SelectedItem; } }

    public FlightHistoryForm(IForm parent) : base(parent)
    {
        InitializeControls();
    }

    /// <summary>
    /// Lays out top to bottom: an optional hide-trails button, the list, then one row of buttons
    /// below it.
    /// </summary>
    void InitializeControls()
    {
        ClearContent();
        Text = StringTable.Lookup(162132);

        int top     = TitleBar.HeaderBottom + 7;
        int padding = lorriRo.Constants.IsCompactLayout ? 5 : 10;

        if (AppState.AppSettings.ShowHistoricFlightTrails)
        { // the map shows historic flight trails, offer to hide them.
            historic             = AddGridImageTextButton(StringTable.Lookup(162215), padding, top, Width - 2 * padding, OnHideHistoricFlightTrails);
            historic.Highlighted = true;
            top                  = historic.Bottom + 7;
        }
        int width      = Width - 2 * padding;

        // The list height leaves 63 pixels under it for the button row.
        filesList = new SelectableList<FlightLogEntry>(this, padding, top, width, Height - top - 63);
        filesList.ContentChanged += new Action<SelectableList<FlightLogEntry>>(filesList_ContentChanged);
        filesList.SelectionChanged += new Action<SelectableList<FlightLogEntry>>(filesList_SelectionChanged);
        ContentPanel = filesList;

        // The outline sits one pixel outside the list on every side, so a 300-wide list gets a
        // 302-wide outline starting one pixel left and up.
        Rectangle listBounds  = filesList.Bounds;
        listBounds.X--;
        listBounds.Y--;
        listBounds.Width      = width + 2;
        listBounds.Height    += 2;
        AddChild(new OutlinedLayer(listBounds, null)).OutlinePen = MapStyleCatalog.BlackPen1;

        top = ContentPanel.Bottom + 7;
        int   margin     = 10;
        int   x          = padding;
        delete = AddGridImageTextButton(StringTable.Lookup(178875), x, top, 80, OnDelete);
        x      = delete.Right + margin;

        deleteOlder  = AddGridImageTextButton(StringTable.Lookup(162183), x, top, 160, OnDeleteOlder);
        width        = 90;

        // Cancel is right-aligned and load sits just to its left; with Width 480 and padding 10,
        // cancel starts at 380 and load at 280.
        x      = Width - padding - width;
        cancel = AddGridImageTextButton(StringTable.Lookup(59037), x, top, width, OnCancel);
        cancel.Highlighted = true;

        x      = cancel.Left - margin - width;
        load   = AddGridImageTextButton(StringTable.Lookup(160006), x, top, width, OnLoad);

        ControlBase.GroupButtons(new ControlBase[] { delete, deleteOlder, cancel, load });
        FinishLayout();
    }

    void OnLoad(ControlBase sender, Point place)
    {
        ShowSelectedLog();
    }

    void OnCancel(ControlBase sender, Point place)
    {
        dialogResult = iDialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// Fills the list before showing; with no logs it queues the not-available message for the next
    /// tick and returns false instead of starting the form.
    /// </summary>
    protected override bool CenterAndStart()
    {
        try
        {
            IForm   form   = AppState.MainForm;
            form.CenterChildForm(this);
            RefreshList();
            if (filesList.items.Count != 0)
            {
                ContentPanel.ShowMessage(StringTable.Lookup(162197));
            }
            else
            {
                Platform.Instance.ExecuteOnNextTick(new Action(ShowNotAvailable));
                return false;
            }
        }
        catch (Exception e)
        {
            // A failure is logged and the form still starts.
            Log.ErrorLimited(StringTable.Lookup(162207), new object[] { e });
        }
        return base.CenterAndStart();
    }

    void RefreshList()
    {
        filesList.ClearControls();
        
        string logPath = AppState.Gps.LogFolder;
        if (Directory.Exists(logPath))
        {

            // list existing flight logs.
            List<string> files = Track.GetSortedLogFileList();

            // Walks the sorted list from its end, so the last file returned is listed first.
            for (int i = files.Count-1; i >= 0; i--)
            {
                string file = files[i];
                try
                {
                    string separator = StringTable.Lookup(162257);
                    
                    // When the separator is found, the name starts one character past it.
                    int index              = file.IndexOf(separator);
                    string  name;
                    if (index >= 0)
                        name = file.Substring(index + 1+ separator.Length);
                    else
                        name = Paths.GetFileNameFromPath(file);

                    FileInfo fileInfo      = new FileInfo(file);

                    string sizeDisplay     = "";
                    // Zero-length files get no size text; below 1024 bytes the size is shown in
                    // bytes, otherwise in whole kilobytes, so 5000 bytes shifts right by 10 to 4.
                    if (fileInfo.Length > 0)
                    {
                        if (fileInfo.Length < 1024L)
                            sizeDisplay    = StringTable.Lookup(171247) + fileInfo.Length + StringTable.Lookup(141785);
                        else
                        {
                            int kb         = (int)(fileInfo.Length >> 10);
                            sizeDisplay    = StringTable.Lookup(171247) + kb + StringTable.Lookup(172585);
                        }
                    }

                    string  display        = name;
                    string  aircraftText       = "";
                    try
                    {
                        // Names starting with a digit are read as a fixed-position timestamp: four
                        // year digits, then two each for month, day, hour, minute and second. Any
                        // parse failure lands in the empty catch and leaves the plain name as the
                        // label.
                        if (Char.IsDigit(name[0]))
                        {
                            DateTime date = new DateTime(int.Parse(name.Substring(0, 4)), int.Parse(name.Substring(4, 2)), int.Parse(name.Substring(6, 2)), int.Parse(name.Substring(8, 2)), int.Parse(name.Substring(10, 2)), int.Parse(name.Substring(12, 2)));

                            // Wide screens always use the long date format; narrower ones use it
                            // only for logs more than 300 days old.
                            if (lorriRo.Constants.Width >= 580)
                                display = date.ToString(StringTable.Lookup(162271), AppState.DateFormat) + StringTable.Lookup(36245) + date.ToShortTimeString() + sizeDisplay;
                            else
                            {
                                TimeSpan ago = Time.UtcNow - date;

                                if (ago.TotalDays > 300)
                                    display = date.ToString(StringTable.Lookup(162271), AppState.DateFormat) + StringTable.Lookup(36245) + date.ToShortTimeString() + sizeDisplay;
                                else
                                    display = date.ToString(StringTable.Lookup(161836), AppState.DateFormat) + StringTable.Lookup(36245) + date.ToShortTimeString() + sizeDisplay;
                            }

                            // A dash right after the 14 timestamp digits marks an aircraft part.
                            // It runs from index 15 and drops the last four characters, so a
                            // 25-character name yields 6.
                            if (name.IndexOf('-') == 14)
                            {
                                string aircs = name.Substring(15, name.Length - 19);
                                // A 310-wide panel allows (310 - 30) / 14 = 20 characters; longer
                                // text is cut to 18 plus a suffix.
                                int aircWidth = (ContentPanel.Width - 30) / 14;

                                if (aircs.Length > aircWidth)
                                    aircs            = aircs.Substring(0, aircWidth - 2) + StringTable.Lookup(49659);

                                aircraftText     = StringTable.Lookup(161843) + aircs + StringTable.Lookup(53321);
                            }
                        }
                        else
                        {
                            display += sizeDisplay;
                        }
                    }
                    catch { }

                    
                    FlightLogEntry snowFile = new FlightLogEntry(file, display);
                    // Only the first seven entries read their files here; later ones are only
                    // enriched through filesList_ContentChanged.
                    if (filesList.items.Count < 7)
                        snowFile.DisplayText = MetaDataResult(snowFile, display);

                    // The aircraft text is added after MetaDataResult, so that method only ever
                    // sees the date and size label.
                    if (aircraftText != "")
                        snowFile.DisplayText += aircraftText;

                    filesList.Add(snowFile.ToString(), snowFile);
                }
                catch (Exception e)
                {
                    Log.Exceptions.Log(StringTable.Lookup(161848), e);
                }
            }

        }

        // Control buttons.
        UpdateButtons();
    }

    /// <summary>
    /// Returns early when load.Enabled already matches, skipping a redundant render; this holds
    /// because every toggled button changes together.
    /// </summary>
    void UpdateButtons()
    {
        bool itemSelected  = SelectedEntry != null;
        if (itemSelected == load.Enabled)
            return;

        delete.Enabled      = itemSelected;
        deleteOlder.Enabled = itemSelected;
        load.Enabled        = itemSelected;
        load.Highlighted    = itemSelected;
        cancel.Highlighted  = !load.Highlighted;
        ContentCanvas.RequestRender(StringTable.Lookup(186361));
    }

    void filesList_ContentChanged(SelectableList<FlightLogEntry> files)
    {
        UpdateButtons();
        // Fills in metadata for the selected entry; MetaDataResult's marker check keeps a repeat
        // call from adding it twice.
        SelectableList<FlightLogEntry>.Entry2 listItem = files.SelectedEntry;
        if (listItem != null)
            listItem.Text = MetaDataResult(files.SelectedItem, listItem.Text);
    }

    void filesList_SelectionChanged(SelectableList<FlightLogEntry> files)
    {
        ShowSelectedLog();
    }

    /// <summary>
    /// Reads the file's first and last matching records, turns their fields 1 and 9 into times, and
    /// inserts the flight duration into the label. On any failure the label comes back unchanged.
    /// </summary>
    string MetaDataResult(FlightLogEntry imd, string result)
    {
        // Labels already carrying these markers were processed before and are returned as they
        // are.
        if (result.EndsWith(StringTable.Lookup(36248)) || result.Contains(StringTable.Lookup(161803)))
            return result;

        StreamReader reader = null;
        try
        {
            string  path   = imd.FilePath.ToString();
            reader   = new StreamReader(path);
            // Files of 500 bytes or less keep their label unchanged.
            if (reader.BaseStream.Length > 500L)
            {
                string  track  = "";
                // Reads lines until one starts with the record prefix; that first record gives the
                // takeoff time.
                while (track != null && !track.StartsWith(StringTable.Lookup(98364)))
                    track = reader.ReadLine();

                string[]   takeoffFields      = track.Split(',');
                DateTime   takeoffTime = NMEAHelper.DateTimeFromNMEA(takeoffFields[1], takeoffFields[9]);

                reader.Close();
                // Reopening resets the reader's buffering, so the seek to 300 bytes before the end
                // takes effect for the following reads.
                reader                = new StreamReader(path);
                reader.BaseStream.Seek(reader.BaseStream.Length - 300L, SeekOrigin.Begin);
                reader.ReadLine(); // skip partial line
                track                 = "";
                // Takes the first matching record that starts in the last 300 bytes as the
                // touchdown time.
                while (track != null && !track.StartsWith(StringTable.Lookup(98364)))
                    track             = reader.ReadLine();

                string[]   touchdownFields      = track.Split(',');
                DateTime   touchdownTime = NMEAHelper.DateTimeFromNMEA(touchdownFields[1], touchdownFields[9]);
                int.Parse(touchdownFields[1]);

                TimeSpan   duration   = touchdownTime - takeoffTime;

                Time       durationTime = Time.FromSeconds(duration.TotalSeconds);

                string durationstr    = durationTime.ShortDisplayString();

                // When the marker is missing, the position becomes the last character, so day
                // holds the whole label and the time part is empty.
                int        takeoffTimePos = result.IndexOf(StringTable.Lookup(192096));
                if (takeoffTimePos < 0)
                    takeoffTimePos     = result.Length - 1;

                string     day          = result.Substring(0, takeoffTimePos + 1);
                string     takeoffTimestr = result.Substring(takeoffTimePos + 1);

                result   = day + StringTable.Lookup(46914) + durationstr + StringTable.Lookup(36248) + takeoffTimestr;
            }
        }
        catch (Exception ex)
        {
            // The error is logged and the label is returned as it was before the file was read.
            Log.ErrorLimited(StringTable.Lookup(161806), new object[] { filesList.SelectedItem, ex });
        }
        finally
        {
            // Closes whichever reader is open, including the reopened one, on both success and
            // failure.
            if (reader != null)
                reader.Close();
        }

        return result;
    }

    /// <summary>
    /// Deletes the selected log and all logs listed after it.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="place"></param>
    void OnDeleteOlder(ControlBase sender, Point place)
    {
        try
        {
            if (filesList.SelectedIndex < 0)
                return;

            // The selected entry and every entry after it are removed; with 10 items and index 6
            // that is 4.
            int deleteCount = filesList.items.Count - filesList.SelectedIndex;

            iDialogResult iDialogResult = iMessageBox.ShowModal(this, string.Concat(StringTable.Lookup(161880), deleteCount, StringTable.Lookup(162021)), StringTable.Lookup(161986), iMessageBox.Buttons.YesNo, StringTable.Lookup(162004), StringTable.Lookup(56644));

            // are they sure?
            if (iDialogResult != iDialogResult.Yes)
                return;

            // Paths come from the current list entries before it is rebuilt; files already gone
            // are skipped.
            for (int i = filesList.SelectedIndex; i < filesList.items.Count; i++)
            {
                string path = filesList.items[i].Value.FilePath.ToString();
                if (Paths.FileExists(path))
                {
                    Paths.TryDeleteFile(path);
                }
            }

            // now list the files again, so they appear as having disappeared.
            RefreshList();

            // The rebuilt list has nothing selected, so the selection is cleared and the list
            // redrawn with a message.
            filesList.SelectedItem = null;
            filesList.IsDirty = true;
            filesList.ShowMessage(StringTable.Lookup(162594));
        }
        catch (Exception ex)
        {
            Log.ErrorLimited(StringTable.Lookup(162617), new object[] { ex });
        }
    }

    void OnDelete(ControlBase sender, Point place)
    {
        try
        {
            iDialogResult answer = iMessageBox.ShowModal(this, StringTable.Lookup(162669), StringTable.Lookup(160208), iMessageBox.Buttons.YesNo);

            // make sure they are sure.
            if (answer != iDialogResult.Yes)
                return;

            // The exception handler also covers the case with no selection, since SelectedItem is
            // then null.
            File.Delete(filesList.SelectedItem.FilePath.ToString());

            RefreshList(); // show current list

            filesList.SelectedItem = null;
            filesList.IsDirty = true;
            filesList.ShowMessage(StringTable.Lookup(162594));
        }
        catch (Exception ex)
        {
            Log.ErrorLimited(StringTable.Lookup(162617), new object[] { ex });
        }
    }

    /// <summary>
    /// Clears the map's trail with an empty point list, turns the setting off and closes.
    /// </summary>
    void OnHideHistoricFlightTrails(ControlBase sender, Point place)
    {
        AppState.AppSettings.ShowHistoricFlightTrails = false;
        List<TrackPoint> noTrails = new List<TrackPoint>();
        AppState.Map.SetSavedFlightHistory(noTrails);
        Close();
    }

    /// <summary>
    /// Also runs on every selection change, so picking an entry immediately loads it and closes the
    /// dialog.
    /// </summary>
    void ShowSelectedLog()
    {
        try
        {
            Track  track  = new Track();
            string path   = filesList.SelectedItem.FilePath.ToString();
            List<TrackPoint> points = track.LoadFlightLog(path);

            AppState.Map.SetSavedFlightHistory(points);
            AppState.AppSettings.ShowHistoricFlightTrails = true;

            // In demo mode the loaded points are replayed as if they were live GPS input.
            if (AppState.Gps.InDemoMode)
                AppState.Gps.Playback.Start(points);

            // Centers the map on the first point only when the log held any points.
            if (points.Count > 0)
                AviationMap.Instance.ShowOnMap(points[0].Location, false);

            dialogResult = iDialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Log.ErrorLimited(StringTable.Lookup(162650), new object[] { ex });
        }
    }
    
    /// <summary>
    /// Runs one tick after CenterAndStart returns false and marks the dialog cancelled.
    /// </summary>
    void ShowNotAvailable()
    {
        iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(162702), StringTable.Lookup(162810), iMessageBox.Buttons.OK);
        dialogResult= iDialogResult.Cancel;
    }
}
