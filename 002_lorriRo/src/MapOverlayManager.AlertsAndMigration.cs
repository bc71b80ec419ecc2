/*
 * Keeps the alert bell icon on CompassBox in step with AlertManager, and runs the startup file
 * cleanup and data-file migration. It also wires the GPS events and lays out the bottom button row
 * and the radar notice. The bell uses shared state: alertStartTime and alertSeverity throttle
 * refreshes, while alphaBitmapsA and alphaBitmapCache hold one icon and one click image per file
 * path. DeleteDataDirectories sets anyDirectoryDeleted, which TryScheduleAction later reads.
 * Button positions are computed once into defaultButtonPoints and reused on every later call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using lorriRo;
using lorriRo.Alerting;
using static lorriRo.AviationMap;
using lorriRo.Data;
using lorriRo.Forms;
using static lorriRo.ImageLayerManager;
using lorriRo.MapControls;
using lorriRo.SerialDevices;
using static lorriRo.Utilities;

internal partial class MapOverlayManager
{
    #region Alert Handling

    //
    // Reopens the airspace check at its current checkpoint after the route changed.
    //
    private void ShowAirspaceCheck(WaypointList waypoints)
    {
        IAirspaceCheckForm airspaceCheckForm = AppServices.AppSettings.AirspaceCheckForm;
        if (airspaceCheckForm == null)
            return;

        if (!airspaceCheckForm.Visible)
            return;

        // The index is read before Close and CheckRouteAirspace so that it can be written back
        // once the check has run again.
        int currentIndex = airspaceCheckForm.CurrentIndex;
        // Nothing is reopened when the form has no current checkpoint or while a route waypoint is
        // being edited.
        if (!airspaceCheckForm.HasCurrentCheckpoint || AppState.ActiveFlightPlan.Route.Edited.Waypoint != null)
            return;

        airspaceCheckForm.Close();
        CheckRouteAirspace();
        airspaceCheckForm.CurrentIndex = currentIndex;
        airspaceCheckForm.ShowAirspace();
    }

    //
    // Handler to update the state of the alert bell form that shows
    // whenever there are alerts
    //
    public void UpdateAlertIndicator()
    {
        AlertManager alertManager = AlertManager.Instance;
        bool alertListOpen = AppServices.AppSettings.IsAlertListOpen;
        // The bell shows when there are active alerts to show or when the alert list is open. The
        // non-short-circuit | evaluates both sides.
        bool showAlert = alertManager.AreActiveAlertsToShow() | alertListOpen;

        AlertSeverity highestAlert = alertManager.HighestActiveSeverity;
        // The bell throbs only while the list is closed, the bell is shown and at least one alert
        // is unacknowledged.
        CompassBox.IsThrobbing = !alertListOpen && showAlert && alertManager.UnacknowledgedAlerts.Count > 0;

        // Update throttling, only refresh when the time has passed or the severity changed
        if (!(Time.ApplicationTime > alertStartTime) && highestAlert == alertSeverity)
        {
            // The refresh is skipped only when the 5 second window has not expired, the severity
            // is unchanged and the enabled state already matches. Any one of these changing forces
            // a full update.
            if (showAlert == CompassBox.Enabled)
                return;
        }

        // For example, an update at time T sets the window end to T+5s. A call at T+2s with the
        // same severity and a matching enabled state returns early. A call at T+6s goes on.
        alertStartTime = Time.ApplicationTime + Time.FromSeconds(5);

        // Plate picture visibility is switched only on a change, and the change is logged with the
        // new state.
        if (CompassBox.Enabled != showAlert)
        {
            Log.Info(StringTable.Lookup(303987), showAlert);
            SetPlatePictureVisibility(showAlert);
        }

        string iconFolderName = "";
        alertSeverity = highestAlert;
        // When nothing is shown, iconFolderName stays empty, so the path is built without a color
        // subfolder.
        if (showAlert)
        {
            // Critical or anything above it gives red and exactly Warning gives yellow. Any other
            // severity gives green, so a shown list with only low alerts blinks green.
            if (highestAlert >= AlertSeverity.Critical)
            {
                iconFolderName = "BlinkingRed";
            }
            else if (highestAlert == AlertSeverity.Warning)
            {
                iconFolderName = "BlinkingYellow";
            }
            else
            {
                iconFolderName = "BlinkingGreen";
            }
        }

        string dir = Constants.ImagesDir + @"Bells\";
        string filename;
        filename = dir + iconFolderName + @"\alert_32px.png";

        AlphaBitmap bmap;
        // Each icon file is loaded once, together with its _alpha.png sibling for transparency,
        // and is then reused from alphaBitmapsA under its full path.
        if (!alphaBitmapsA.TryGetValue(filename, out bmap))
        {
            bmap = ImageUtility.LoadBitmapFromFile(filename, dir + iconFolderName + @"\alert_32px_alpha.png");

            // AlertButton Bitmap                   
            alphaBitmapsA.Add(filename, bmap);
        }

        AlphaBitmap clickBitmap;
        // The click image is cached under the same path key, so each icon has exactly one matching
        // click bitmap of the same size.
        if (!alphaBitmapCache.TryGetValue(filename, out clickBitmap))
        {
            // Generate an empty click bitmap   
            clickBitmap = new AlphaBitmap(bmap.Name + ":click", bmap.Width, bmap.Height);
            // If locking or clearing fails, the error is logged and the uncleared bitmap is still
            // cached and used.
            try
            {
                BitmapData bi = clickBitmap.Bitmap.LockBits(
                    new Rectangle(0, 0, bmap.Width, bmap.Height),
                    ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
                ImageUtility.ClearImage(bi.Scan0, new Size(bmap.Width, bmap.Height), iColors.Black);
                clickBitmap.Bitmap.UnlockBits(bi);
            }
            catch (Exception ex)
            {
                Log.Error("Error generating click image for alert bell: {0}", ex);
            }

            // The click image shares the icon's alpha factors, so its transparent areas match the
            // icon's.
            clickBitmap.AlphaFactors = bmap.AlphaFactors;

            alphaBitmapCache.Add(filename, clickBitmap);
        }

        // Only replace the image if it has changed
        if (CompassBox.DefaultImage == bmap)
            return;

        // The caches return the same instance for the same path, so the reference check above
        // returns early whenever the severity color is unchanged.
        Log.Info("Updating alert icon: {0}", bmap);
        CompassBox.DefaultImage = bmap;

        CompassBox.ClickImage = clickBitmap;
    }

    private void HandleAlertFailure()
    {
        try
        {
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(304085), ex);
        }
    }

    #endregion

    #region App Cleaning

    /// <summary>
    /// Helper function to clear user data so that the user does not have undo an install
    /// after a version update.
    /// </summary>
    private void CleanupObsoleteFiles()
    {
        try
        {
            // The attributes are reset to Normal. Any exception, such as the file being absent, is
            // only logged at info level.
            FileInfo file = new FileInfo(Path.Combine(Constants.ImagesDir, "Heading.gif"));
            file.Attributes = FileAttributes.Normal;
        }
        catch (Exception)
        {
            Log.Info("Delete Heading.Gif, not necessary anymore...");
        }

        // @out holds the path being handled, so the error box can name the file that failed.
        string @out = "";
        try
        {
            List<string> dirsToAlter = new List<string>();
            dirsToAlter.Add(Path.Combine(Constants.AppDir, "settings.xml"));

            foreach (string f in dirsToAlter)
            {
                @out = f;
                if (!File.Exists(@out))
                    continue;

                // The destination is the path with ".old" removed, for example "a.xml.old" becomes
                // "a.xml". A path with no ".old" compares equal and is skipped.
                string destination = @out.Replace(".old", "");
                if (string.Equals(destination, @out, StringComparison.OrdinalIgnoreCase))
                    continue;
                // An existing destination is deleted first because File.Move throws when the
                // target already exists.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                File.Move(@out, destination);
            }
        }
        catch (Exception e)
        {
            // The first failure ends the loop and shows a modal box with the path and the
            // exception message.
            iMessageBox.ShowModal(MainForm, "Unable to move: " + @out + ".  Reason: " + e.Message,
                StringTable.Lookup(43621), iMessageBox.Buttons.OK);
        }
    }

    /// <summary>
    /// The method returns false with nothing scheduled only when no directory was deleted and
    /// contextName is null. Otherwise PromptVectorMode is queued for the next tick and the method
    /// returns true.
    /// </summary>
    public bool TryScheduleAction(string contextName)
    {
        DeferredAction action = new DeferredAction();
        action.Owner = this;
        action.ContextName = contextName;

        if (!anyDirectoryDeleted && action.ContextName == null)
            return false;

        Platform.Instance.ExecuteOnNextTick(new Action(action.PromptVectorMode));
        return true;
    }

    private void DeleteDataDirectories(params string[] directoryNames)
    {
        try
        {
            foreach (string directoryName in directoryNames)
            {
                // The directory path is BaseDataDir, then the name, then a looked-up suffix.
                string directory = Constants.BaseDataDir + directoryName + StringTable.Lookup(61571);
                if (Directory.Exists(directory))
                {
                    // The contents are removed before the directory itself. With |= the flag stays
                    // true once any deletion has succeeded, including deletions from earlier
                    // calls.
                    anyDirectoryDeleted |= Paths.TryDeleteDirectoryContents(directory, false);
                    anyDirectoryDeleted |= Paths.TryDeleteDirectory(directory, true);
                }

                // The path is checked again after deletion, and a directory that still exists is
                // logged as a warning.
                if (Directory.Exists(directory))
                    Log.Warn(StringTable.Lookup(303747), directory);
            }
        }
        catch (Exception ex)
        {
            // An exception here stops the remaining names from being processed.
            Log.Error(StringTable.Lookup(303810), ex);
        }
    }

    /// <summary>
    /// A file is copied from ResourcesDir only when it is missing from targetDir, so existing files
    /// are never overwritten. targetDir is concatenated directly and must end with a separator.
    /// </summary>
    private void CopyMissingResources(string targetDir, params string[] fileNames)
    {
        string source = null;
        foreach (string fileName in fileNames)
        {
            // Each file has its own try, so one failed copy does not stop the rest.
            try
            {
                string target = targetDir + fileName;
                if (!File.Exists(target))
                {
                    Log.Warn(StringTable.Lookup(306469), target);
                    source = Constants.ResourcesDir + fileName;
                    if (File.Exists(source))
                        File.Copy(source, target);
                    else
                        Log.Warn(StringTable.Lookup(306462), source);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(StringTable.Lookup(306509), fileName, ex);
            }
        }
    }

    private void MigrateLegacyFiles()
    {
        try
        {
            string dataFile = Constants.DataDir + StringTable.Lookup(22436);
            if (File.Exists(dataFile))
            {
                FileStream stream = new FileStream(dataFile, FileMode.Open, FileAccess.Read);
                // BinaryReader reads the first four bytes as a little-endian Int32 and uses that
                // value as the file's format version.
                int version = new BinaryReader(stream).ReadInt32();
                stream.Close();

                // A data file with a version that differs from the expected one is deleted. The
                // CopyMissingResources call below lists the same file name first, so a fresh copy
                // is restored from ResourcesDir.
                if (version != lorriRo.ArincDB.DataFileFormatVersion)
                {
                    Log.Warn(StringTable.Lookup(306617), version, dataFile);
                    File.Delete(dataFile);
                }
            }
            else
            {
                Log.Info(StringTable.Lookup(306641), dataFile);
            }
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(306222), ex);
        }

        CopyMissingResources(Constants.DataDir,
            StringTable.Lookup(22436), StringTable.Lookup(21175), StringTable.Lookup(6933), StringTable.Lookup(16055));

        // The install flag is decided only while it is unset. It becomes true if any NMEA output
        // port is in a mode other than Disabled, and false otherwise, including when there are no
        // ports.
        bool? installProlific = AppState.DisplayState.InstallProlific;
        if (!installProlific.HasValue)
        {
            XmlFileRepository<NmeaOutputPortSettings> repository = SystemInitializer.Instance.NmeaSettingsRepository;
            bool outputEnabled = false;
            foreach (NmeaOutputPortSettings settings in repository.GetAll())
            {
                if (settings.Mode != NmeaOutputMode.Disabled)
                {
                    outputEnabled = true;
                    break;
                }
            }

            AppState.DisplayState.InstallProlific = outputEnabled;
        }

        // Each group of files is deleted only when the first file of that group exists.
        if (File.Exists(Constants.TacDir + StringTable.Lookup(306278)))
        {
            Paths.TryDeleteFile(Constants.TacDir + StringTable.Lookup(306278), true, false);
            Paths.TryDeleteFile(Constants.TacDir + StringTable.Lookup(306242), true, false);
            Paths.TryDeleteFile(Constants.TacDir + StringTable.Lookup(306271), true, false);
        }

        if (File.Exists(Constants.TacDir + StringTable.Lookup(306363)))
        {
            Paths.TryDeleteFile(Constants.TacDir + StringTable.Lookup(306363), true, false);
            Paths.TryDeleteFile(Constants.TacDir + StringTable.Lookup(306327), true, false);
            Paths.TryDeleteFile(Constants.TacDir + StringTable.Lookup(306420), true, false);
        }

        string staticDir = Constants.StaticDataDir + StringTable.Lookup(306384);
        // Deletion here needs the first file plus at least one of the three checked files. Once
        // those hold, the whole listed set is removed.
        if (File.Exists(staticDir + StringTable.Lookup(306399)))
        {
            if (File.Exists(staticDir + StringTable.Lookup(306993))
                || File.Exists(staticDir + StringTable.Lookup(306949))
                || File.Exists(staticDir + StringTable.Lookup(306966)))
            {
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306993), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307068), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306792), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307173), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307163), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307088), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306949), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307193), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306710), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307146), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307051), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306735), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306966), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306689), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307109), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307024), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(307131), true, false);
                Paths.TryDeleteFile(staticDir + StringTable.Lookup(306813), true, false);
            }
        }
    }

    #endregion

    #region GPS

    private void ConfigureGps()
    {
        // Baud rate and port are set before Connect so the connection opens with the stored
        // display settings.
        AppState.Gps.BaudRate = AppState.DisplayState.GpsBaud;
        AppState.Gps.PortName = AppState.DisplayState.GpsPort;

        GPS gps = AppState.Gps;
        gps.EnableWaas();

        AppState.Gps.Connect();

        // Handlers are attached after Connect. Each call adds one more subscription to each of
        // these events.
        AppState.Gps.CourseChanged += new GPS.CourseChangedEventHandler(SetCurrentCourse);
        AppState.Gps.LocationChanged += new GPS.PositionChangedEventHandler(SetCurrentLocation);
        AppState.Gps.AltitudeChanged += new GPS.AltitudeChangedEventHandler(SetCurrentAltitude);
        AppState.Gps.SpeedChanged += new GPS.SpeedChangedEventHandler(SetAirplaneSpeed);
        AppState.Gps.FlightHistoryUpdated += new GPS.FlightHistoryUpdatedEventHandler(UpdateFlightHistory);
    }

    public void ReloadRoute()
    {
        // The active flight plan is replaced with whatever GetFlightPlan returns.
        AppState.ActiveFlightPlan = GetFlightPlan();
    }

    #endregion

    #region Map Controls

    private void ClearOverlays()
    {
        if (AppState.Map.MapControls.Count <= 0)
            return;

        // Each control's overlays are taken out of the image manager, working from the last
        // control to the first, before the list itself is emptied.
        for (int i = AppState.Map.MapControls.Count - 1; i >= 0; i--)
        {
            foreach (ImageLayer overlay in AppState.Map.MapControls[i].Overlays)
            {
                AppState.Map.ImageManager.RemoveOverlay(overlay);
            }
        }

        AppState.Map.MapControls.Clear();
    }

    private Point GetButtonPosition(int index)
    {
        // The slot table is built on the first call only. Later changes to screen size or layout
        // are not picked up.
        if (defaultButtonPoints == null)
        {
            int left = 2;
            if (Constants.IsPortraitMode)
            {
                int barWidth = Constants.IsCompactLayout ? 456 : 760;
                // For example, in compact portrait with a Width of 600, left is (600 - 456) / 2 =
                // 72, and the six slots sit at 72, 72 + size and so on.
                left = (Constants.Width - barWidth) / 2;
            }

            // Every slot shares this top value, which the radar notice below also uses as its
            // bottom edge.
            int top = Constants.Height - DefaultTimeoutSeconds;
            int size = ButtonSize;

            // Compact portrait has six slots, so index 6 or 7 throws there. Every other layout has
            // eight.
            if (Constants.IsCompactLayout && Constants.IsPortraitMode)
            {
                defaultButtonPoints = new Point[]
                {
                    new Point(left, top),
                    new Point(left + size, top),
                    new Point(left + 2 * size, top),
                    new Point(left + 3 * size, top),
                    new Point(left + 4 * size, top),
                    new Point(left + 5 * size, top)
                };
            }
            else
            {
                // Here left is reset to 2, so only the compact portrait row uses the centered left
                // value.
                left = 2;
                // Four slots run from the left edge and four end at the right edge. With a Width
                // of 800 and a size of 50, right is 748 and the right-hand slots are 598, 648, 698
                // and 748.
                int right = Constants.Width - size - left;
                defaultButtonPoints = new Point[]
                {
                    new Point(left, top),
                    new Point(left + size, top),
                    new Point(left + 2 * size, top),
                    new Point(left + 3 * size, top),
                    new Point(right - 3 * size, top),
                    new Point(right - 2 * size, top),
                    new Point(right - size, top),
                    new Point(right, top)
                };
            }

            // Unless it has already been set, the instruments table shares the default array.
            if (instrumentButtonPoints == null)
                instrumentButtonPoints = defaultButtonPoints;
        }

        if (AppState.StateStore.CurrentMapModeType == ModeType.InstrumentsPanel)
            return instrumentButtonPoints[index];

        return defaultButtonPoints[index];
    }

    private void ShowAtSlot(MapPictureBox box, int slot)
    {
        PlaceAtSlot(box, slot, true);
    }

    private void PlaceAtSlot(MapPictureBox box, int slot, bool visible)
    {
        // A null box is ignored. Otherwise the box is moved to the slot, marked on screen and
        // shown or hidden.
        if (box == null)
            return;

        box.Location = GetButtonPosition(slot);
        box.IsOffScreen = false;
        box.Visible = visible;
    }

    private void ExitInstrumentsMode(MapControl mapControl)
    {
        // The mode flag is cleared before BuildMapControls runs, so the rebuild sees the normal
        // mode.
        AppState.Map.IsInstrumentsMode = false;
        BuildMapControls(null, false, StringTable.Lookup(306771));
    }

    private void UpdateMessage(string text, int lineCount, bool radarStyle)
    {
        bool visible = false;
        // The notice shows only in radar style with radar on the map, at least one line, quick
        // draw off and a map mode (Vector or above).
        if (radarStyle && Radar.IsShownOnMap && lineCount > 0 && !AppState.Map.QuickDrawMode)
            visible = AppState.Map.MapModeType >= ModeType.Vector;

        // The method returns at once when both visibility and text are unchanged.
        if (RadarNoticeText.Visible == visible && text == RadarNoticeText.Text)
            return;

        if (RadarNoticeText.Visible != visible)
        {
            RadarNoticeText.Visible = visible;
            // When visibility changes, the map box visibility update is deferred to the next tick.
            Platform.Instance.ExecuteOnNextTick(new Action(UpdateMapBoxVisibility));
        }

        Size size;
        // Height grows per line. For two lines it is 17 + 2 * 23 = 63 on high-density screens and
        // 15 + 2 * 20 = 55 otherwise.
        if (FontScaling.isHighDensity)
            size = new Size(RadarNoticeText.Size.Width, 17 + lineCount * 23);
        else
            size = new Size(RadarNoticeText.Size.Width, 15 + lineCount * 20);

        // After a visibility-only change with the same text and size, the image is not
        // regenerated.
        if (text == RadarNoticeText.Text && size == RadarNoticeText.Size)
            return;

        RadarNoticeText.Size = size;
        // At x = 3 the notice's bottom edge meets the top of the button row.
        RadarNoticeText.Location = new Point(3, Constants.Height - DefaultTimeoutSeconds - RadarNoticeText.Size.Height);
        RadarNoticeText.Text = text;
        ApplyRadarLabelStyle(radarStyle);
        // The image is regenerated last, after the size, text and label style are set, so it
        // reflects all of them.
        RadarNoticeText.GenerateMessageImage();
    }

    #endregion
}
