/*
 * Menu actions for serial NMEA output settings, panels and dialogs, demo mode, the compass menu
 * and the SUA airspace menus. Methods taking (Coordinate, Point, object) have the shape of
 * popup-menu callbacks, and many of them ignore their arguments and pass straight through to
 * AppServices.AppSettings or Platform. Port settings start from the usable serial port names and
 * go through NmeaSettingsRepository, where a port with no stored entry gets defaults. Every
 * settings change is committed and then followed by NmeaOutput.Configure. The airspace menus share
 * the static fields onMenuClosed and SuaMenuPoint, so a submenu can rebuild the airspace menu at
 * the same spot with the same follow-up menu.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using OpenTK;

using lorriRo.Data;
using lorriRo.Elevations;
using lorriRo.MapControls;
using lorriRo.SerialDevices;

namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        #region Standard Menus
        /// <summary>
        /// Picks one of three paths by port count. With no ports it shows a message and returns.
        /// With one port it opens that port's editor directly. With several it lists them in a
        /// popup, and choosing an entry opens that port's editor.
        /// </summary>
        private static void ShowNmeaPortMenu(Coordinate coord, System.Drawing.Point point, object tag)
        {
            // The array is built once so the count checks and the index loop all see the same
            // snapshot of ports.
            string[] comPortNames = SmartSerialPort.GetUsableSerialPortNames().ToArray();

            if (comPortNames.Length == 0)
            {
                // With no usable port there is nothing to configure, so the method stops after the
                // modal message.
                iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(302068), StringTable.Lookup(302040), iMessageBox.Buttons.OK);
                return;
            }

            // Load existing settings from the database.
            var existingPortSettings = NmeaSettingsRepository.GetAll();

            // A one-item menu would only add a click, so a single port goes straight to its editor
            // with the caller's coord and point.
            if (comPortNames.Length == 1)
            {
                // Configure the output for the sole available serial port.
                var portSettings = existingPortSettings.SingleOrDefault(o => o.PortName == comPortNames[0]);
                // SingleOrDefault throws if two stored settings share this port name, so the
                // repository must hold at most one entry per port.
                if (portSettings == null)
                {
                    // No settings found for this port -- one has to be created with the default settings.
                    portSettings = NmeaOutputPortSettings.GetDefaultSettings(comPortNames.First());
                    // The new defaults are saved before editing, so the editor and the later
                    // commit work on a stored entity.
                    NmeaSettingsRepository.Save(portSettings);
                }

                EditPortSettings(coord, point, portSettings);
                return;
            }

            // Multiple serial ports are available: display a menu with individual settings.
            PopupMenu popupmenu = PopupMenu.Create(StringTable.Lookup(301618), Coordinate.Null, GetMousePosition(), AppState.MainForm);

            // Add items for each serial port, creating default settings where none exist.
            for (int i = 0; i < comPortNames.Length; i++)
            {
                // The lambda captures portName, a copy made for each pass, rather than the loop index.
                var portName = comPortNames[i]; // get the string at index i and will be closured

                // Get existing settings for this port.
                var portSettings = existingPortSettings.SingleOrDefault(o => o.PortName == portName);
                // This mirrors the single-port path. Each listed port is given a stored entry
                // before the menu is shown.
                if (portSettings == null)
                {
                    // No settings found for this port -- one has to be created with the default settings.
                    portSettings = NmeaOutputPortSettings.GetDefaultSettings(portName);
                    NmeaSettingsRepository.Save(portSettings);
                }

                // The label below is built by concatenating the port name, a lookup string,
                // Description() and another lookup string.
                var ps = portSettings;

                // The settings object is the item's tag, and EditPortSettings receives it as its
                // third argument when the item is chosen.
                popupmenu.AddItem<NmeaOutputPortSettings>(string.Concat(ps.PortName, StringTable.Lookup(48355), ps.Description(), StringTable.Lookup(36853)), string.Concat(Constants.ImagesDir, StringTable.Lookup(54953)), ps, EditPortSettings);
            }

            popupmenu.Show();
        }

        /// <summary>
        /// Applies one mode and one baud rate to every known port. Ports not yet in the repository
        /// get default entries first.
        /// </summary>
        private static void ApplyNmeaOutputMode(Coordinate coord, System.Drawing.Point point, NmeaOutputMode commonMode)
        {
            // Baud rate is 4800 for NmeaOutputMode.Normal and 9600 for any other mode.
            int commonBaudRate = 9600;
            if (commonMode == NmeaOutputMode.Normal)
            {
                commonBaudRate = 4800;
            }

            // Create settings for any new serial ports found.
            var newPortSettings = SmartSerialPort.GetUsableSerialPortNames().
                Except(NmeaSettingsRepository.GetAll().Select(p => p.PortName));
            // Except yields usable port names that have no stored settings. Each one gets a
            // default entry here, so the loop below also updates them.
            foreach (var s in newPortSettings)
            {
                var sett = NmeaOutputPortSettings.GetDefaultSettings(s);
                NmeaSettingsRepository.Save(sett);
            }

            // Update all ports in DB with the common settings.
            foreach (var portSettings in NmeaSettingsRepository.GetAll())
            {
                // Only the mode and baud rate are overwritten. Any other per-port fields keep
                // their stored values.
                portSettings.BaudRate = commonBaudRate;
                portSettings.Mode = commonMode;
            }
            // The edits above are made on repository objects and only persist with this commit.
            // Configure must come after it so it reads the new values.
            NmeaSettingsRepository.CommitChanges();

            // Re-configure ALL the ports based on the new settings.
            SystemInitializer.Instance.NmeaOutput.Configure();
        }

        /// <summary>
        /// Opens the modal port editor, then commits and reconfigures however the dialog was
        /// closed. That order lets Configure see what the dialog changed.
        /// </summary>
        private static void EditPortSettings(Coordinate coord, System.Drawing.Point point, NmeaOutputPortSettings portSettings)
        {
            AppServices.AppSettings.CreateNmeaPortSettingsForm(AppState.MainForm, portSettings).ShowDialog();
            NmeaSettingsRepository.CommitChanges();
            SystemInitializer.Instance.NmeaOutput.Configure();
        }

        /// <summary>
        /// Opens the setup dialog, the same call OpenSetupDialog makes.
        /// </summary>
        private static void OpenServicePanel(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.ShowSetupDialog(AppState.MainForm);
        }

        private static void OpenNamedPanel(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.ShowNamedPanel(StringTable.Lookup(49967));
        }

        /// <summary>
        /// Always passes true. This handler only enables.
        /// </summary>
        private static void SetPanelEnabled(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.SetPanelEnabled(true);
        }

        private static void CloseAllPanels(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.CloseAllPanels();
        }

        private static void ShowSettingsDialog(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.CreateChartLibraryPage(AppState.MainForm).ShowDialog();
        }

        /// <summary>
        /// Switches demo mode on or off. Turning it on requires a Yes in a confirmation box, and
        /// turning it off needs no confirmation.
        /// </summary>
        private static void ToggleDemoFlight(Coordinate coord, System.Drawing.Point point, object tag)
        {
            if (!AppState.MapEventRouter.DemoMode)
            {
                string msg = StringTable.Lookup(301577);
                if (iMessageBox.ShowModal(null, msg, StringTable.Lookup(103276), iMessageBox.Buttons.YesNo) != iDialogResult.Yes)
                {
                    return;
                }
            }
            // bRestart is true when demo mode is being entered, because DemoMode has not changed
            // yet at this point.
            bool bRestart = !AppState.MapEventRouter.DemoMode;
            Coordinate location = AppState.Map.ModifiedCenterLocation;
            if (bRestart)
            {
                // When entering, the screen focal point replaces the map center in location and
                // becomes the stored current location.
                Log.EnableAlwaysFlush(3);
                AviationMap.Instance.GetScreenFocalPoint(out location);
                AppState.StateStore.CurrentLocation = location;
                Log.Info(StringTable.Lookup(296329), AppState.StateStore.CurrentLocation);
            }
            else
            {
                // When leaving, speed and AGL are zeroed and the altitude is set to ground
                // elevation at the aircraft's location.
                FlightPhaseManager.Instance.Reset();
                AviationMap.Instance.AirplaneSpeed = Speed.Zero;
                AppState.AircraftStatus.AGL = Altitude.Zero;
                AppState.AircraftStatus.Altitude = ElevationService.Instance.GetElevation(0, false, AppState.AircraftStatus.Location);
                Log.Info(StringTable.Lookup(296419), AppState.StateStore.CurrentLocation);
            }
            // The flag is written after both branches, because each branch tests the old value
            // through bRestart.
            AppState.MapEventRouter.DemoMode = bRestart;
            // Leaving demo mode ends here. The route and target setup below runs only when
            // entering.
            if (!bRestart)
            {
                return;
            }

            // A route needs at least two waypoints to have a leg, so shorter routes skip course
            // detection and keep the current course.
            if (AppState.ActiveFlightPlan.Route.Count > 1)
            {
                Waypoint line = null;
                if (AviationMap.DetectMouseOverRoute(AviationMap.Instance.CurrentMap, AppState.ActiveFlightPlan.Route, AppState.Map.CenterLocation, ref line, ref location, true, PixelCount.Farther.Value))
                {
                    // A course is taken from the route line closest to the last mouse-down only
                    // when the hit test found a route but returned no waypoint in line.
                    if (line is null && !(AppState.Map.MouseDownClosestLineOnRoute is null))
                    {
                        AppState.StateStore.CurrentCourse = AppState.Map.MouseDownClosestLineOnRoute.Course;
                        // A null course is logged and replaced with zero so later course use has a
                        // value.
                        if (AppState.StateStore.CurrentCourse.IsNull)
                        {
                            Log.Warn(StringTable.Lookup(296445));
                            AppState.StateStore.CurrentCourse = Angle.Zero;
                        }
                    }
                }
            }
            AppState.ActiveFlightPlan.AutoDetectTarget(AppState.Map.ModifiedCenterLocation, AppState.StateStore.CurrentCourse, false, true);
            AviationMap.Instance.TrackingAirplane = true;
            AppState.MapEventRouter.MessageView.AddMessage(3.0, StringTable.Lookup(295980), 1);
            // Demo altitude is applied about 2.1 seconds later, after AutoDetectTarget has had
            // time to set the route line and target waypoint that ApplyDemoAltitude reads.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(2100L), new Action(ApplyDemoAltitude));
        }

        /// <summary>
        /// Chooses the demo altitude in order. It uses the start altitude of the current route line
        /// if there is one. Otherwise it uses the expected altitude of the target waypoint, or of
        /// the real waypoint before it, when that altitude is valid. Otherwise it falls back to
        /// ground elevation at the current location.
        /// </summary>
        private static void ApplyDemoAltitude()
        {
            Altitude center_ground_elevation = ElevationService.Instance.GetElevation(0, true, AppState.StateStore.CurrentLocation);
            Altitude alt = center_ground_elevation;
            WaypointList.RouteLine line = AppState.FlightInfo.CurrentRouteLine;

            if (line != null)
            {
                alt = line.StartAltitude;
            }
            else if (!(AppState.ActiveFlightPlan.CurrentTargetWaypoint is null))
            {
                Waypoint wpt = AppState.ActiveFlightPlan.CurrentTargetWaypoint;
                if (!(wpt.PreviousRealWaypoint is null))
                {
                    // Use one previous for a better approximation
                    wpt = wpt.PreviousRealWaypoint;
                }
                // An invalid expected altitude leaves alt at the ground elevation.
                if (wpt.ExpectedAltitude.IsValid)
                {
                    alt = wpt.ExpectedAltitude;
                }
            }

            // The same value goes to the GPS demo source and to the map's airplane display so the
            // two match.
            AppState.Gps.DemoAltitude = alt;
            AppState.Map.SetAirplaneAltitude(alt);
        }

        private static void OpenAuxiliaryPanel(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.ShowAboutForm();
        }

        private static void OpenReportPanel(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.ShowFlightLogDialog();
        }

        /// <summary>
        /// Runs ResetDriver on the next platform tick rather than inside the menu callback.
        /// </summary>
        private static void ReloadOnNextTick(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Platform.Instance.ExecuteOnNextTick(StringTable.Lookup(133630), new Action(ResetDriver));
        }

        private static void OpenSetupDialog(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppServices.AppSettings.ShowSetupDialog(AppState.MainForm);
        }

        private static void LaunchExternalTool(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Platform.Instance.RunExternalProcess(StringTable.Lookup(295944), "");
        }

        private static void ShowLayoutInfo(Coordinate coord, System.Drawing.Point point, object tag)
        {
            // The first lookup is used only when the layout is both compact and portrait. Every
            // other combination uses the second.
            string layoutName = (Constants.IsCompactLayout && Constants.IsPortraitMode) ? StringTable.Lookup(296046) : StringTable.Lookup(228179);
            iMessageBox.ShowModal(null, StringTable.Lookup(296062) + layoutName + StringTable.Lookup(43839), StringTable.Lookup(296109), iMessageBox.Buttons.OK);
        }

        public static void SettingsMenu_PastFlights(Coordinate coord, System.Drawing.Point point, object tag)
        {
            // Defers ShowDriverDialog to the next tick, so it runs after the current menu callback
            // returns.
            Platform.Instance.ExecuteOnNextTick(new Action(ShowDriverDialog));
        }
        #endregion Standard Menus

        #region Settings Menu
        internal static void ShowInstrumentPanel(Coordinate coord, System.Drawing.Point point, object tag)
        {
            // A null instrument type is passed in place of a specific instrument.
            AppServices.AppSettings.ShowInstrumentSettingsDialog((InstrumentType?)null);
        }

        /// <summary>
        /// Flips the flight-trail setting and saves it, pushes it to the map layers, and marks the
        /// map changed. It then reopens the map display menu at actualPoint.
        /// </summary>
        private static void HandleMapSettingChange(Coordinate coord, System.Drawing.Point point, System.Drawing.Point actualPoint)
        {
            AppState.AppSettings.ShowFlightTrails = !AppState.AppSettings.ShowFlightTrails;
            AppState.AppSettings.Save();
            AppState.MapEventRouter.ApplySettingsToLayers();
            AppState.Map.SetMapChanged(StringTable.Lookup(296080));
            ShowMapDisplayMenu(actualPoint);
        }

        private static void ShowCompassMenuAtPoint(System.Drawing.Point p)
        {
            ShowCompassMenu(Coordinate.Null, p, null);
        }

        /// <summary>
        /// The course-line item's label gets a suffix. When CourseLineEteLength is 1000 or more,
        /// the suffix shows the value minus 1000 with one unit text, so 1005 shows 5. A positive
        /// value below 1000 is shown as is with another unit text, so 30 shows 30. Zero or less
        /// uses a fixed lookup string.
        /// </summary>
        private static void ShowCompassMenu(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Settings.CompassSettingENUM compassSetting = AppState.AppSettings.CompassSetting;
            string EnableCourseLineETE = "";
            if (compassSetting == Settings.CompassSettingENUM.CourseLine)
            {
                int eteLength = AppState.AppSettings.CourseLineEteLength;
                if (eteLength > 0)
                {
                    EnableCourseLineETE = ((AppState.AppSettings.CourseLineEteLength >= 1000) ? string.Concat(StringTable.Lookup(48355), AppState.AppSettings.CourseLineEteLength - 1000, StringTable.Lookup(234204)) : string.Concat(StringTable.Lookup(48355), AppState.AppSettings.CourseLineEteLength, StringTable.Lookup(26413)));
                }
                else
                {
                    EnableCourseLineETE = StringTable.Lookup(296160);
                }
            }

            PopupMenu popupmenu = new PopupMenu(StringTable.Lookup(296172), Coordinate.Null, GetMousePosition(), AppState.MainForm);
            // The radio images mark whichever of the three compass settings is current. The None
            // and CompassRose items apply their tag through ApplyMapDisplayOption, and the
            // course-line item opens its own submenu instead.
            popupmenu.AddItem<string>(StringTable.Lookup(41404), RadioImage(compassSetting == Settings.CompassSettingENUM.None), StringTable.Lookup(296187), ApplyMapDisplayOption);
            popupmenu.AddItem(StringTable.Lookup(296138) + EnableCourseLineETE, RadioImage(compassSetting == Settings.CompassSettingENUM.CourseLine), new PopupMenu.MenuItemSelectedDelegate(ShowCourseLineMenu));
            popupmenu.AddItem<string>(StringTable.Lookup(296150), RadioImage(compassSetting == Settings.CompassSettingENUM.CompassRose), StringTable.Lookup(296739), ApplyMapDisplayOption);
            // When this popup closes, the map display menu is shown again.
            popupmenu.Show(new Action<System.Drawing.Point>(ShowMapDisplayMenu));
        }
        #endregion Settings Menu

        /// <summary>
        /// Builds the airspace menu so that it returns to the map display menu on close.
        /// </summary>
        private static void ShowAirspaceMenuFromMain(Coordinate coord, System.Drawing.Point point, object tag)
        {
            BuildAirspaceMenu(point, new Action<System.Drawing.Point>(ShowMapDisplayMenu));
        }

        private static void ShowAirspaceMenuFromNi(Coordinate coord, System.Drawing.Point point, object tag)
        {
            // This entry point returns to the alerts menu on close instead.
            BuildAirspaceMenu(point, new Action<System.Drawing.Point>(ShowAlertsMenu));
        }

        /// <summary>
        /// Ignores p and rebuilds at the stored SuaMenuPoint with the stored follow-up, so it
        /// returns to the same place as the original airspace menu.
        /// </summary>
        private static void ReopenAirspaceMenu(System.Drawing.Point p)
        {
            BuildAirspaceMenu(SuaMenuPoint, onMenuClosed);
        }

        /// <summary>
        /// Stores the anchor point and the follow-up action in static fields before building the
        /// menu, because submenus reopen this menu through ReopenAirspaceMenu.
        /// </summary>
        private static void BuildAirspaceMenu(System.Drawing.Point point, Action<System.Drawing.Point> nextSettingsMenu)
        {
            onMenuClosed = nextSettingsMenu;
            SuaMenuPoint = point;

            var popup = new PopupMenu(StringTable.Lookup(296735), Coordinate.Null, point, AppState.MainForm);
            // Each category item shows its current highlight label. Its tag is a lookup string
            // that ShowSuaHighlightMenu receives to know which category to edit.
            popup.AddItem<string>(StringTable.Lookup(296770) + GetHighlightLabel(AppState.AppSettings.SUA_Warning) + StringTable.Lookup(36853), popup.ForwardImgPath, StringTable.Lookup(103276), ShowSuaHighlightMenu);
            popup.AddItem<string>(StringTable.Lookup(296828) + GetHighlightLabel(AppState.AppSettings.SUA_MOA) + StringTable.Lookup(36853), popup.ForwardImgPath, StringTable.Lookup(103205), ShowSuaHighlightMenu);
            popup.AddItem<string>(StringTable.Lookup(296780) + GetHighlightLabel(AppState.AppSettings.SUA_Alert) + StringTable.Lookup(36853), popup.ForwardImgPath, StringTable.Lookup(102559), ShowSuaHighlightMenu);
            popup.AddItem<string>(StringTable.Lookup(296788) + GetHighlightLabel(AppState.AppSettings.SUA_Restricted) + StringTable.Lookup(36853), popup.ForwardImgPath, StringTable.Lookup(103168), ShowSuaHighlightMenu);
            popup.AddItem<string>(StringTable.Lookup(296761) + GetHighlightLabel(AppState.AppSettings.SUA_Prohibited) + StringTable.Lookup(36853), popup.ForwardImgPath, StringTable.Lookup(103221), ShowSuaHighlightMenu);
            popup.AddItem<string>(StringTable.Lookup(296755) + GetHighlightLabel(AppState.AppSettings.SUA_TFR) + StringTable.Lookup(36853), popup.ForwardImgPath, StringTable.Lookup(103185), ShowSuaHighlightMenu);
            popup.AddItem<string>(StringTable.Lookup(296710) + GetHighlightLabel(AppState.AppSettings.SUA_TFRStadium) + StringTable.Lookup(36853), popup.ForwardImgPath, StringTable.Lookup(296724), ShowSuaHighlightMenu);
            // A threshold of 0 feet means the low-altitude filter is off, so the item is unchecked
            // and shows no value.
            if (AppState.AppSettings.SUA_LowAltThreshold._Feet == 0)
            {
                popup.AddItem(StringTable.Lookup(296865), popup.CheckImage(false), new PopupMenu.MenuItemSelectedDelegate(ShowLowAltitudeMenu));
            }
            else
            {
                popup.AddItem(string.Concat(StringTable.Lookup(296889), AppState.AppSettings.SUA_LowAltThreshold.Feet, StringTable.Lookup(43839)), popup.CheckImage(true), new PopupMenu.MenuItemSelectedDelegate(ShowLowAltitudeMenu));
            }

            // Turns the 0..256 alpha factor into a whole percent, rounded down. For example, 128
            // gives 12800 >> 8 = 50, and 255 gives 99.
            var o = (AppState.Map.CurrentMap.TransOverlayLayer.AlphaFactor * 100) >> 8; // percent of the 0..256 alpha
            popup.AddItem(string.Concat(StringTable.Lookup(173598), o, StringTable.Lookup(54950)), null, new PopupMenu.MenuItemSelectedDelegate(ToggleTransparencyOverlay));

            popup.Show(nextSettingsMenu);
        }

        private static void ToggleTransparencyOverlay(Coordinate coord, System.Drawing.Point point, object tag)
        {
            AppState.MapEventRouter.ShowMapOverlayLayers(3);
            AppServices.AppSettings.ConfigureOverlayLayer(AppState.Map.CurrentMap.TransOverlayLayer);
        }

        /// <summary>
        /// Offers a fixed set of feet values, with 0 for off. The radio image marks the exact
        /// current value, so a stored value outside this set leaves no item marked.
        /// </summary>
        private static void ShowLowAltitudeMenu(Coordinate coord, System.Drawing.Point point, object tag)
        {
            PopupMenu popup = new PopupMenu(StringTable.Lookup(296842), Coordinate.Null, GetMousePosition(), AppState.MainForm);
            Altitude a = AppState.AppSettings.SUA_LowAltThreshold;
            popup.AddItem<int>(StringTable.Lookup(296938), RadioImage(a._Feet == 0), 0, SetLowAltitudeThreshold);
            popup.AddItem<int>(StringTable.Lookup(296898), RadioImage(a._Feet == 18000), 18000, SetLowAltitudeThreshold);
            popup.AddItem<int>(StringTable.Lookup(296921), RadioImage(a._Feet == 14000), 14000, SetLowAltitudeThreshold);
            popup.AddItem<int>(StringTable.Lookup(296496), RadioImage(a._Feet == 12000), 12000, SetLowAltitudeThreshold);
            popup.AddItem<int>(StringTable.Lookup(296455), RadioImage(a._Feet == 10000), 10000, SetLowAltitudeThreshold);
            popup.AddItem<int>(StringTable.Lookup(296478), RadioImage(a._Feet == 8000), 8000, SetLowAltitudeThreshold);
            popup.AddItem<int>(StringTable.Lookup(296564), RadioImage(a._Feet == 6000), 6000, SetLowAltitudeThreshold);
            // When the popup closes, the airspace menu is rebuilt at its stored position.
            popup.Show(new Action<System.Drawing.Point>(ReopenAirspaceMenu));
        }

        /// <summary>
        /// Writes and saves the threshold. It then marks both shape lists dirty so they are rebuilt
        /// with the new cutoff, notifies subscribers if any, and reopens the airspace menu.
        /// </summary>
        private static void SetLowAltitudeThreshold(Coordinate coord, System.Drawing.Point point, int fNum)
        {
            AppState.AppSettings.SUA_LowAltThreshold._Feet = fNum;
            AppState.AppSettings.Save();
            MET.Suas.IsMetShapeListDirty = true;
            MET.Suas.IsAdsbMetShapeListDirty = true;
            Settings.SUA_LowAltThresholdChanged?.Invoke();
            ReopenAirspaceMenu(SuaMenuPoint);
        }

        /// <summary>
        /// Returns null for any value outside the four handled cases. In the concatenations above,
        /// null adds no text.
        /// </summary>
        private static string GetHighlightLabel(Settings.SuaHighlightType highlightOption)
        {
            switch (highlightOption)
            {
                case Settings.SuaHighlightType.Hidden:
                    return StringTable.Lookup(222299);
                case Settings.SuaHighlightType.Outlined:
                    return StringTable.Lookup(296522);
                case Settings.SuaHighlightType.Shaded:
                    return StringTable.Lookup(296531);
                case Settings.SuaHighlightType.ShadedOutlined:
                    return StringTable.Lookup(296538);
            }

            return null;
        }
    }
}
