/*
 * Builds the settings popup menus for window size, layout, device orientation, the heading-based
 * map line, airspace caution alerts and traffic alerts, and handles what the user picks in them.
 * Each item carries a tag value and a handler that receives it. Most handlers write
 * AppContext.AppSettings, save, and then reopen a parent menu so the user stays in the menu chain.
 * Layout, window-size and orientation changes ask for confirmation in a modal box first, and an
 * orientation change saves state and exits the app. The airspace menus take their item labels from
 * small state objects created fresh for each build.
 */
using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using lorriRo.Data;
using System;
using System.Drawing;
using System.Linq;

namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        /// <summary>
        /// Adds one item for the given size, unless RecentWindowSizes already has it. The item is
        /// checked and highlighted only in windowed mode when the size equals the actual screen
        /// size. The suffix is "L" only when width exceeds height, so a square size gets "P";
        /// 1024x768 becomes "1024 x 768L".
        /// </summary>
        static void BuildWindowSizeMenu(PopupMenu popup, bool isWindowed, int width, int height)
        {
            var size = new Size(width, height);
            if (RecentWindowSizes.Contains(size))
                return;

            var isNativeRes = isWindowed &&
                              Constants.ActualScreenWidth == width &&
                              Constants.ActualScreenHeight == height;

            var dimString = width > height ? "L" : "P";

            popup.AddItem($"{width} x {height}{dimString}", popup.CheckImage(isNativeRes), size, ConfirmWindowedSize);
            if (isNativeRes)
                popup.HighlightLastItem();
        }

        /// <summary>
        /// Handles a size item, whose tag is the chosen size. Windowed mode is set only on an
        /// explicit Yes. Any other result leaves the window unchanged and reopens no menu.
        /// </summary>
        static void ConfirmWindowedSize(Coordinate coord, Point point, Size size)
        {
            var warningMessage = "Currently, available resolutions were limited by geographic data fidelity or licensing." +
                Environment.NewLine +
                Environment.NewLine +
                "Increasing the resolution further to take advantage of this present display is not advised." +
                Environment.NewLine +
                Environment.NewLine +
                "Change resolution?";

            // Set before ShowModal so the dialog opens with that button index highlighted.
            iMessageBox.HighlightButtonIndex = 2;
            if (iMessageBox.ShowModal(null, warningMessage,
                    "Change Layout?", iMessageBox.Buttons.YesNo,
                    "Change Resolution", "No Change") != iDialogResult.Yes)
                return;

            Constants.SetIsWindowedMode(true, size.Width, size.Height);
        }

        /// <summary>
        /// Picking the layout already in use skips the dialog and simply reopens the display
        /// settings menu. A confirmed change applies the layout and returns without reopening a
        /// menu. A declined change falls through and reopens the display settings menu.
        /// </summary>
        static void ConfirmCompactLayout(Coordinate coord, Point point, bool isCompact)
        {

            if (isCompact != Constants.IsCompactLayout)
            {
                iMessageBox.HighlightButtonIndex = 2;
                var warningMessage = "Several features and displays are designed to take advantage of the standard lorriRo layout.";
                warningMessage += Environment.NewLine + Environment.NewLine;
                warningMessage += "The Compact layout may not be suitable for certain use cases.";
                warningMessage += Environment.NewLine + Environment.NewLine;
                warningMessage += "Change the layout?";
                if (iMessageBox.ShowModal(null, warningMessage,
                    "Change Layout?", iMessageBox.Buttons.YesNo,
                    "Change Layout", "No Change") == iDialogResult.Yes)
                {
                    Constants.SetCompactLayout(isCompact);
                    return;
                }
            }
            ShowDisplaySettingsMenu(point);
        }

        /// <summary>
        /// Opens a popup titled for orientation at the click point, with the display settings menu
        /// as its back target.
        /// </summary>
        public static void UserSelectDeviceOrientation(Coordinate coord, Point point, object tag)
        {
            var popup = new PopupMenu("Device Orientation", Coordinate.Null, point, AppContext.MainForm);
            popup.Show(ShowDisplaySettingsMenu);
        }

        static bool IsNonPhoneDevice()
        {
            return !Constants.IsiPhone;
        }

        static bool IsFeatureDisabled()
        {
            return false;
        }

        /// <summary>
        /// Selecting the current orientation does nothing. Otherwise the change needs OK in the
        /// restart prompt, and Cancel leaves everything as it was.
        /// </summary>
        static void SetDeviceOrientation(Coordinate coord, Point point, DisplayOrientationMode mode)
        {
            var modeString = mode.ToString();

            if (mode != AppContext.DisplayState.DeviceOrientation)
            {
                if (iMessageBox.ShowModal(AppContext.MainForm,
                    "A restart is required to support the " + modeString + " orientation." +
                    Environment.NewLine + "Restart lorriRo?",
                    "Restart required", iMessageBox.Buttons.OKCancel) != iDialogResult.OK)
                    return;

                // The enum's default (zero) value gets an extra note that the display will follow
                // the device after the restart.
                if (mode == default(DisplayOrientationMode))
                {
                    iMessageBox.ShowModal(null, "The display will follow the orientation of the device after the restart.",
                        "Device Orientation", iMessageBox.Buttons.OK);
                }

                // The orientation and the active flight plan are saved before ExitApplication so
                // the restart picks them up. ReplacedPlan is cleared before the active plan is
                // saved.
                AppContext.DisplayState.DeviceOrientation = mode;
                AppContext.DisplayState.Save();
                AppContext.ReplacedPlan = null;
                AppContext.ActiveFlightPlan.SaveActive();
                Platform.Instance.ExitApplication(null, null);
            }
        }

        /// <summary>
        /// Stores menuClickPoint in lastClickPoint so SetIntendedTrackLineMode can reopen the map
        /// display menu where the user first clicked, not at this popup's point. Each of the three
        /// modes gets a check that is set only for the current mode.
        /// </summary>
        static void ShowIntendedTrackLineMenu(Coordinate coord, Point point, Point menuClickPoint)
        {
            lastClickPoint = menuClickPoint;
            var menu = new PopupMenu("Traffic Map Line (Heading-based)", coord, point, null);
            var currentMode = AppContext.AppSettings.IntendedTrackLineMode;

            menu.AddItem("Never Shown", menu.CheckImage(currentMode == IntendedTrackLineMode.NeverShow), IntendedTrackLineMode.NeverShow, SetIntendedTrackLineMode);
            menu.AddItem("Shown When Off Course", menu.CheckImage(currentMode == IntendedTrackLineMode.ShowWhenOffCourse), IntendedTrackLineMode.ShowWhenOffCourse, SetIntendedTrackLineMode);
            menu.AddItem("Always Shown", menu.CheckImage(currentMode == IntendedTrackLineMode.AlwaysShow), IntendedTrackLineMode.AlwaysShow, SetIntendedTrackLineMode);

            menu.Show(ShowMapDisplayMenu);
        }

        /// <summary>
        /// Picking the mode already set returns at once, so there is no save, no map redraw and no
        /// reopened menu. A real change is saved, the map is marked changed with a reason string,
        /// and the map display menu reopens at lastClickPoint.
        /// </summary>
        static void SetIntendedTrackLineMode(Coordinate coord, Point point, IntendedTrackLineMode mode)
        {
            var cur = AppContext.AppSettings.IntendedTrackLineMode;
            if (cur == mode)
                return;

            AppContext.AppSettings.IntendedTrackLineMode = mode;
            AppContext.AppSettings.Save();
            AppContext.Map.SetMapChanged("Traffic Line Setting Changed");

            // Only ShowWhenOffCourse gets an explanatory popup, and it appears before the menu
            // reopens.
            if (mode == IntendedTrackLineMode.ShowWhenOffCourse)
            {
                iMessageBox.ShowModal(null, "Intended tracking line will only display when the ownship aircraft is off course.",
                    "? Intended Track Setting ?", iMessageBox.Buttons.OK);
            }

            ShowMapDisplayMenu(lastClickPoint);
        }

        /// <summary>
        /// Ignores its arguments and reloads the settings held by Globals.AppSettings.
        /// </summary>
        static void ResetGlobalCache(Coordinate coord, Point point, object tag)
        {
            Globals.AppSettings.Reload();
        }

        /// <summary>
        /// Popup-handler entry point, where the bool tag becomes the showAtClick flag.
        /// ShowAirspaceAlertsMenu below is the direct entry and always passes true.
        /// </summary>
        static void ShowAirspaceAlertsMenuFromPopup(Coordinate coord, Point point, bool isEnabled)
        {
            BuildAirspaceAlertsMenu(point, isEnabled);
        }

        static void ShowAirspaceAlertsMenu(Point clickpoint)
        {
            BuildAirspaceAlertsMenu(clickpoint, true);
        }

        /// <summary>
        /// Each build makes a new AirspaceAlertClosure that holds the click point, the flag and the
        /// settings store. Its two selectors are assigned before GetCurrentModeLabel is called for
        /// any label. Labels are worked out once, here, so an open menu shows the modes as they
        /// were when it was built.
        /// </summary>
        static void BuildAirspaceAlertsMenu(Point clickpoint, bool showAtClick)
        {
            var state = new AirspaceAlertClosure();
            state.ClickPoint = clickpoint;
            state.ShowAtClick = showAtClick;
            state.SettingsStore = AppContext.AppSettings;

            // Each airspace item uses the menu's forward image.
            var _menu = new PopupMenu("Caution Airspace Alert Types", Coordinate.Null, state.ClickPoint, AppContext.MainForm);
            var _backImage = _menu.ForwardImgPath;

            state.ModeLabelSelector = state.GetModeLabel;
            state.ModeActionSelector = state.CreateModeAction;

            Func<AirspaceType, string> warningModeSelectString = state.GetCurrentModeLabel;
            Action<Coordinate, Point, AirspaceType> warningModeSelectMethod = state.ShowWarningMenu;

            // There are eight items, one per listed AirspaceType. All share the ShowWarningMenu
            // handler and differ only in their AirspaceType tag. Back returns to
            // SettingsMenu_AirspaceAlerts.
            _menu.AddItem<AirspaceType>("> Class B " + warningModeSelectString(AirspaceType.ClassB), _backImage, AirspaceType.ClassB, warningModeSelectMethod)
                 .AddItem<AirspaceType>("> Class C " + warningModeSelectString(AirspaceType.ClassC), _backImage, AirspaceType.ClassC, warningModeSelectMethod)
                 .AddItem<AirspaceType>("> Class D " + warningModeSelectString(AirspaceType.ClassD), _backImage, AirspaceType.ClassD, warningModeSelectMethod)
                 .AddItem<AirspaceType>("> Restricted " + warningModeSelectString(AirspaceType.Restricted), _backImage, AirspaceType.Restricted, warningModeSelectMethod)
                 .AddItem<AirspaceType>("> MOA " + warningModeSelectString(AirspaceType.MOA), _backImage, AirspaceType.MOA, warningModeSelectMethod)
                 .AddItem<AirspaceType>("> TFR Areas " + warningModeSelectString(AirspaceType.TFR), _backImage, AirspaceType.TFR, warningModeSelectMethod)
                 .AddItem<AirspaceType>("> TFR Stadium " + warningModeSelectString(AirspaceType.TFRStadium), _backImage, AirspaceType.TFRStadium, warningModeSelectMethod)
                 .AddItem<AirspaceType>("> Other SUAs " + warningModeSelectString(AirspaceType.OtherSUA), _backImage, AirspaceType.OtherSUA, warningModeSelectMethod)
                 .Show(SettingsMenu_AirspaceAlerts);
        }

        /// <summary>
        /// The popup opens at GetMousePosition(), not at the handler's point, and the coord and
        /// isTime arguments are not read. The second argument of each item comes from the state
        /// object's label function for that item's value.
        /// </summary>
        static void BuildAirspaceAlertTimeMenu(Coordinate coord, Point point, bool isTime)
        {
            var state = new AirspaceDistanceMenuState();
            state.SettingsStore = AppContext.AppSettings;

            var popup = new PopupMenu("Airspace Caution Distance Units", Coordinate.Null, GetMousePosition(), AppContext.MainForm);
            var forward = popup.ForwardImgPath;
            Func<TimeSpan, string> timeFormat = state.GetTimeLabel;
            Func<int, string> nmFormat = state.GetDistanceLabel;

            // Four time items (10, 5, 2, 1 min) go to SetAirspaceAlertTime, and five distance
            // items (20, 10, 5, 2, 1 NM) go to SetAirspaceAlertDistance. Time and distance are one
            // setting, switched by UseTimeForAirspaceDistanceAlert.
            popup.AddItem("Aircraft Time: 10 min", timeFormat(TimeSpan.FromMinutes(10)), TimeSpan.FromMinutes(10), SetAirspaceAlertTime)
                 .AddItem("Aircraft Time: 5 min", timeFormat(TimeSpan.FromMinutes(5)), TimeSpan.FromMinutes(5), SetAirspaceAlertTime)
                 .AddItem("Aircraft Time: 2 min", timeFormat(TimeSpan.FromMinutes(2)), TimeSpan.FromMinutes(2), SetAirspaceAlertTime)
                 .AddItem("Aircraft Time: 1 min", timeFormat(TimeSpan.FromMinutes(1)), TimeSpan.FromMinutes(1), SetAirspaceAlertTime)
                 .AddItem("Horizontal Distance: 20 NM", nmFormat(20), 20, SetAirspaceAlertDistance)
                 .AddItem("Horizontal Distance: 10 NM", nmFormat(10), 10, SetAirspaceAlertDistance)
                 .AddItem("Horizontal Distance: 5 NM", nmFormat(5), 5, SetAirspaceAlertDistance)
                 .AddItem("Horizontal Distance: 2 NM", nmFormat(2), 2, SetAirspaceAlertDistance)
                 .AddItem("Horizontal Distance: 1 NM", nmFormat(1), 1, SetAirspaceAlertDistance)
                 .Show(SettingsMenu_AirspaceAlerts);
        }

        /// <summary>
        /// Offers vertical buffers of 100, 200, 500, 1000 and 2000 ft, each labelled by the state
        /// object and handled by SetAirspaceAlertAltitudeBuffer.
        /// </summary>
        static void BuildAirspaceAlertBufferMenu(Coordinate coord, Point point, bool showBack)
        {
            var state = new AltitudeBufferMenuState();
            state.SettingsStore = AppContext.AppSettings;

            var ucPopup = new PopupMenu("Additional vertical buffer", Coordinate.Null, GetMousePosition(), AppContext.MainForm);
            var forward = ucPopup.ForwardImgPath;

            Func<int, string> nmString = state.GetBufferLabel;

            ucPopup.AddItem("100ft", nmString(100), 100, SetAirspaceAlertAltitudeBuffer)
                   .AddItem("200ft", nmString(200), 200, SetAirspaceAlertAltitudeBuffer)
                   .AddItem("500ft", nmString(500), 500, SetAirspaceAlertAltitudeBuffer)
                   .AddItem("1000ft", nmString(1000), 1000, SetAirspaceAlertAltitudeBuffer)
                   .AddItem("2000ft", nmString(2000), 2000, SetAirspaceAlertAltitudeBuffer);

            // With showBack the popup gets SettingsMenu_AirspaceAlerts as its back target. Without
            // it the popup is shown with no back target.
            if (showBack)
            {
                ucPopup.Show(SettingsMenu_AirspaceAlerts);
                return;
            }
            ucPopup.Show();
        }

        /// <summary>
        /// Clearing the time flag switches the alert to distance mode, and the saved time value is
        /// left as it is. Before the alerts menu reopens, the point is moved 100 px left and
        /// clamped at 0, so X=60 gives -40 and then 0.
        /// </summary>
        private static void SetAirspaceAlertDistance(Coordinate coord, Point point, int distanceNm)
        {
            AppContext.AppSettings.UseTimeForAirspaceDistanceAlert = false;
            AppContext.AppSettings.AirspaceAlertDistanceNauticalMiles = distanceNm;
            AppContext.AppSettings.Save();
            point.X -= 100;
            if (point.X < 0)
                point.X = 0;
            SettingsMenu_AirspaceAlerts(point);
        }

        /// <summary>
        /// Same as the distance handler but sets time mode. Saving after the point shift makes no
        /// difference, because the shift only touches the local Point copy.
        /// </summary>
        private static void SetAirspaceAlertTime(Coordinate coord, Point point, TimeSpan time)
        {
            AppContext.AppSettings.UseTimeForAirspaceDistanceAlert = true;
            AppContext.AppSettings.AirspaceAlertDistanceTime = time;
            point.X -= 100;
            if (point.X < 0)
                point.X = 0;
            AppContext.AppSettings.Save();
            SettingsMenu_AirspaceAlerts(point);
        }

        /// <summary>
        /// Changes only the buffer and leaves the time/distance mode as it is. It then reopens the
        /// alerts menu with the same 100 px left shift clamped at 0.
        /// </summary>
        private static void SetAirspaceAlertAltitudeBuffer(Coordinate coord, Point point, int bufferFeet)
        {
            AppContext.AppSettings.AirspaceAlertAltititudeBufferFeet = bufferFeet;
            AppContext.AppSettings.Save();
            point.X -= 100;
            if (point.X < 0)
                point.X = 0;
            SettingsMenu_AirspaceAlerts(point);
        }

        /// <summary>
        /// Popup-handler form: a tag that is an Action&lt;Point&gt; becomes the back target. A null
        /// tag or any other tag falls back to ShowAlertsMenu.
        /// </summary>
        public static void SettingsMenu_TrafficAlerts(Coordinate clickCoord, Point clickpoint, object tag)
        {
            Action<Point> backMenuMethod = tag as Action<Point> ?? new Action<Point>(ShowAlertsMenu);
            SettingsMenu_TrafficAlerts(clickpoint, backMenuMethod);
        }
        /// <summary>
        /// Reopens at the Point carried as the tag, not at this handler's point, with
        /// ShowAlertsMenu as the back target.
        /// </summary>
        private static void ReopenTrafficAlertsMenu(Coordinate coord, Point point, Point clickpoint)
        {
            SettingsMenu_TrafficAlerts(clickpoint);
        }
        public static void SettingsMenu_TrafficAlerts(Point clickpoint)
        {
            SettingsMenu_TrafficAlerts(clickpoint, ShowAlertsMenu);
        }

        /// <summary>
        /// The popups item is highlighted when popups are turned off, which flags the disabled
        /// state. The ghost-traffic and relative-altitude items are plain check toggles tied to the
        /// click point.
        /// </summary>
        public static void SettingsMenu_TrafficAlerts(Point clickpoint, Action<Point> backMenuMethod)
        {
            var menu = new PopupMenu("Traffic Awareness Alerts", Coordinate.Null, clickpoint, AppContext.MainForm);
            var forward = menu.ForwardImgPath;

            menu.AddItem("Display Option Popups", CheckImage(AppContext.AppSettings.TrafficAlertPopupsEnabled), clickpoint, ToggleTrafficAlertPopups);
            if (!AppContext.AppSettings.TrafficAlertPopupsEnabled)
                menu.HighlightLastItem();
            menu.AddItem("Ignore Ghost/Low-Power Traffic", CheckImage(AppContext.AppSettings.DetectGhostTraffic), clickpoint, ToggleGhostTrafficDetection);
            menu.AddItem("Relative Altitude Display (requires >= 2NM in range)", CheckImage(AppContext.AppSettings.TrafficRelativeAltitudesShown), clickpoint, ToggleTrafficIndicatedAltitudes);

            string rangeLabel, alertLabel;

            // The enum values of TrafficAlertClearanceRange, TrafficMapDistanceThreshold and
            // TrafficMapAltitudeThreshold are used as indexes into the display arrays, so each
            // array needs an entry for every value or the indexing throws. A 5 NM alert distance
            // reads "> 5 NM (text)", with the text taken from AltRangesDisplay.
            alertLabel = "> " + AppContext.AppSettings.TrafficAlertDistanceNM + " NM (" +
                TrafficReport.AltRangesDisplay[(int)AppContext.AppSettings.TrafficAlertClearanceRange] + ")";
            menu.AddItem("Clear/Loss Of Contour " + alertLabel, "Images/forward.png", true, SettingsMenu_SelectTrafficThresholds);

            rangeLabel = TrafficReport.DistRangesDisplay[(int)AppContext.AppSettings.TrafficMapDistanceThreshold];
            // When the display text for the current range is null or empty, the enum's own name is
            // shown instead.
            menu.AddItem("Map Display Range (" + (string.IsNullOrEmpty(rangeLabel) ? AppContext.AppSettings.TrafficMapDistanceThreshold.ToString() : rangeLabel) + ")",
                    menu.ForwardImgPath, new PopupMenu.MenuItemSelectedDelegate(ShowTrafficMapDistanceMenu));

            rangeLabel = TrafficReport.AltRangesDisplay[(int)AppContext.AppSettings.TrafficMapAltitudeThreshold];
            // SettingsMenu_TrafficAlerts(Point) is passed as this item's tag to
            // SettingsMenu_SelectTrafficMapAltitudeRange.
            menu.AddItem("Map Alt-Range (± " + (string.IsNullOrEmpty(rangeLabel) ? AppContext.AppSettings.TrafficMapAltitudeThreshold.ToString() : rangeLabel) + ")",
                    menu.ForwardImgPath, new Action<Point>(SettingsMenu_TrafficAlerts), SettingsMenu_SelectTrafficMapAltitudeRange);

            menu.Show(backMenuMethod);
        }

        /// <summary>
        /// Lists four ranges, with the radio set only on the current one. The back target is the
        /// SettingsMenu_TrafficAlerts(Point) overload, which reopens with ShowAlertsMenu as its
        /// back.
        /// </summary>
        private static void ShowTrafficMapDistanceMenu(Coordinate coord, Point point, object tag)
        {
            var currRange = AppContext.AppSettings.TrafficMapDistanceThreshold;
            var defaults = TrafficReport.DistRangesDisplay;
            var menu = new PopupMenu("Restrict NM Horiz Distance of Display", Coordinate.Null, point, AppContext.MainForm);
            AddVisibilityRangeItem(menu, VisibilityRange.Unlimited, currRange, defaults, ApplyTrafficMapDistanceRange, false);
            AddVisibilityRangeItem(menu, VisibilityRange.Far,       currRange, defaults, ApplyTrafficMapDistanceRange, false);
            AddVisibilityRangeItem(menu, VisibilityRange.Moderate,  currRange, defaults, ApplyTrafficMapDistanceRange, false);
            AddVisibilityRangeItem(menu, VisibilityRange.Near,      currRange, defaults, ApplyTrafficMapDistanceRange, false);
            menu.Show(SettingsMenu_TrafficAlerts);
        }

        /// <summary>
        /// The label is the enum name, plus the range's display text in parentheses unless the
        /// range is Unlimited or the text is empty. Near with text T becomes "Near (T)". The
        /// matching item also gets highlighted.
        /// </summary>
        static void AddVisibilityRangeItem(PopupMenu menu, VisibilityRange visThis, VisibilityRange visCurrent, string[] defaults, Action<Coordinate, Point, VisibilityRange> alertMethod, bool isZero)
        {
            var resultSelected = visThis == visCurrent;
            var altThisDisplay = defaults[(int)visThis];
            var display = (visThis == VisibilityRange.Unlimited || string.IsNullOrEmpty(altThisDisplay)) ? "" : (" (" + altThisDisplay + ")");

            menu.AddItem(visThis + display, RadioImage(resultSelected), visThis, alertMethod);

            if (resultSelected)
                menu.HighlightLastItem();
        }
    }
}
