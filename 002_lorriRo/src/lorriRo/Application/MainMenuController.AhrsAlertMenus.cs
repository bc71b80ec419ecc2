/*
 * Builds the popup settings menus for airport zone alerts, airspace alert distance, attitude
 * (AHRS) alert thresholds and calibration, and elevation highlights. Menu item handlers write a
 * value to AppContext.AppSettings and save it. Several of them then push the change to map layers
 * or the alert store and reopen a parent menu 100 pixels further left, clamped at zero. Each
 * menu's Show call takes an Action<Point> that reopens the menu it was opened from. Attitude
 * calibration reads the current gyro pitch and roll and stores them as offsets, or clears the
 * offsets when they are more than 15 degrees off.
 */
using Google.Protobuf;
using lorriRo.SerialDevices;
using System;
using System.Web;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;


namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        public static void CollisionAlerts_SetAirportZoneMode(Coordinate clickCoord, System.Drawing.Point clickpoint, object args)
        {
            // Stores the click point in the shared airportZoneLocation field before the menu is
            // built.
            airportZoneLocation = clickpoint;

            PopupMenu menu = new PopupMenu("Airport Zone Settings", Coordinate.Null, clickpoint, AppContext.MainForm);
            // The two radio items pass false and true as their tags to the same handler. Only the
            // item whose tag matches the current ConsiderAnyAirportForAirportZone setting shows as
            // selected.
            menu.AddItem("Only Consider Controlled Airports For Airport Zone Alert", RadioImage(!AppContext.AppSettings.ConsiderAnyAirportForAirportZone), false, ConsiderAnyAirportForAirportZone);
            menu.AddItem("Consider Any Airport Within Alert Distance", RadioImage(AppContext.AppSettings.ConsiderAnyAirportForAirportZone), true, ConsiderAnyAirportForAirportZone);
            menu.AddItem("Enable Airport Zone Alerts", menu.CheckImage(AppContext.AppSettings.EnableAirportZoneAlert), ToggleAirportZoneAlert);
            menu.HighlightLastItem();

            // The back action returns to the collision alerts menu.
            menu.Show(SettingsMenu_CollisionAlerts);
        }

        public static void ToggleAirportZoneAlert(Coordinate clickCoord, System.Drawing.Point clickpoint, object tag)
        {
            var alarmEnabled = AppContext.AppSettings.EnableAirportZoneAlert;
            var stateText = alarmEnabled ? "Enabled" : "Disabled";
            // The button to highlight depends on the current state: 2 when alerts are enabled, 1
            // when they are disabled.
            iMessageBox.HighlightButtonIndex = alarmEnabled ? 2 : 1;
            var result = iMessageBox.ShowModal(null, "Airport Zone Alert Message", "Airport Zone alerts are " + stateText, iMessageBox.Buttons.YesNo, "Change Airport Zone Alert Setting", "Never Mind");
            // Only a Yes answer (change) flips the setting. Any other result keeps it. The choice
            // is saved before the layers are refreshed, so they read the new value.
            AppContext.AppSettings.EnableAirportZoneAlert = alarmEnabled != (result == iDialogResult.Yes);
            AppContext.AppSettings.Save();
            AppContext.MapEventRouter.ApplySettingsToLayers();
            // Reopens the zone menu 100 pixels to the left, clamped so it stays on screen. For
            // example, X = 60 becomes -40, which is clamped to 0.
            clickpoint.X -= 100;
            if (clickpoint.X < 0)
            {
                clickpoint.X = 0;
            }
            SettingsMenu_SetAirportZoneMode(clickpoint);
        }
        
        /// <summary>
        /// args is the bool tag of the clicked radio item, so the value is stored directly. Layers
        /// are refreshed only after the save.
        /// </summary>
        public static void ConsiderAnyAirportForAirportZone(Coordinate clickCoord, System.Drawing.Point clickpoint, bool args)
        {
            AppContext.AppSettings.ConsiderAnyAirportForAirportZone = args;
            AppContext.AppSettings.Save();
            AppContext.MapEventRouter.ApplySettingsToLayers();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
            {
                clickpoint.X = 0;
            }
            SettingsMenu_SetAirportZoneMode(clickpoint);
        }

        /// <summary>
        /// Saves the chosen baseline mode, loads the alert store for that mode, installs it in the
        /// settings and then calls UpdateAlertStore so the alerts use it. The collision alerts menu
        /// is reopened only when tag.Enabled is true.
        /// </summary>
        private static void ApplyCollisionBaseline(Coordinate coord, System.Drawing.Point clickPoint, BaselineOption tag)
        {
            AppContext.AppSettings.CollisionAlertBaseline = tag.Mode;
            AppContext.AppSettings.Save();
            Alerting.AlertSettingsStore alertStore = Alerting.AlertSettingsStore.LoadBaseline(tag.Mode);
            AppContext.AppSettings.SetAlerts(alertStore);
            Alerting.Alert.UpdateAlertStore();
            if (tag.Enabled)
            {
                clickPoint.X -= 100;
                if (clickPoint.X < 0)
                {
                    clickPoint.X = 0;
                }
                SettingsMenu_CollisionAlerts(clickPoint);
            }
        }

        private static void OpenAirspaceAlertsMenu(Coordinate coord, System.Drawing.Point clickPoint, object tag)
        {
            SettingsMenu_AirspaceAlerts(clickPoint);
        }

        /// <summary>
        /// Uses ShowAlertsMenu as the back target.
        /// </summary>
        public static void SettingsMenu_AirspaceAlerts(System.Drawing.Point clickpoint)
        {
            SettingsMenu_AirspaceAlerts(clickpoint, ShowAlertsMenu);
        }

        /// <summary>
        /// Builds the airspace alert menu. Its labels show the current buffer and the current alert
        /// distance, in either nautical miles or minutes.
        /// </summary>
        public static void SettingsMenu_AirspaceAlerts(System.Drawing.Point clickpoint, Action<System.Drawing.Point> backMenuMethod)
        {
            String forward;
            String currentVal;
            Boolean showGoBack;
            int val;
            PopupMenu m = new PopupMenu("Altitude Alert Settings", Coordinate.Null, clickpoint, AppContext.MainForm);
            forward = m.ForwardImgPath;
            if (!AppContext.AppSettings.UseTimeForAirspaceDistanceAlert)
            {
                currentVal = AppContext.AppSettings.AirspaceAlertDistanceNauticalMiles + " NM";
            }
            else
            {
                // The cast truncates the minutes. For example, a 2.5 minute span is shown as "2
                // minutes".
                val = (int)AppContext.AppSettings.AirspaceAlertDistanceTime.TotalMinutes;
                currentVal = val + " minutes";
            }

            String brackets = "[" + AppContext.AppSettings.AirspaceAlertAltititudeBufferFeet + " feet above/below airspace in 2D]";

            // showGoBack is true only when a back action is supplied. It is passed as the third
            // argument of each of the three forward items.
            if (backMenuMethod != null)
            {
                showGoBack = true;
            }
            else
            {
                showGoBack = false;
            }
            m.AddItem("Use Time (recommended when turning) [3D Airspaces Only]", forward, showGoBack, ShowAirspaceAlertsMenuFromPopup);
            m.AddItem("Altitude Buffer " + brackets, forward, showGoBack, BuildAirspaceAlertBufferMenu);
            m.AddItem("Airspace Alert Distance - " + currentVal + " ...", forward, showGoBack, BuildAirspaceAlertTimeMenu);
            // This item is added whether or not a back action exists.
            m.AddItem("Go Back", m.ForwardImgPath, ShowAirspaceMenuFromNi);
            m.Show(backMenuMethod);
        }

        /// <summary>
        /// Menu-item handler form that delegates to the Action overload with ShowAlertsMenu as the
        /// back target, as the other overloads below do.
        /// </summary>
        public static void SettingsMenu_AHRSAlerts(Coordinate clickCoord, System.Drawing.Point clickpoint, object tag)
        {
            SettingsMenu_AHRSAlerts(clickpoint, ShowAlertsMenu);
        }

        private static void OpenAhrsAlertsMenu(Coordinate coord, System.Drawing.Point clickPoint, bool tag)
        {
            SettingsMenu_AHRSAlerts(clickPoint, ShowAlertsMenu);
        }

        public static void SettingsMenu_AHRSAlerts(System.Drawing.Point clickpoint)
        {
            SettingsMenu_AHRSAlerts(clickpoint, ShowAlertsMenu);
        }

        public static void SettingsMenu_AHRSAlerts(System.Drawing.Point clickpoint, bool isMainMenu)
        {
            SettingsMenu_AHRSAlerts(clickpoint, ShowAlertsMenu);
        }

        /// <summary>
        /// An AhrsAlertMenuState carries the click point, the back action and the settings store to
        /// the pitch and roll submenus opened from these items.
        /// </summary>
        public static void SettingsMenu_AHRSAlerts(System.Drawing.Point clickpoint, Action<System.Drawing.Point> backMenuMethod)
        {
            AhrsAlertMenuState state = new AhrsAlertMenuState();
            state.ClickPoint = clickpoint;
            state.ReturnAction = backMenuMethod;
            state.SettingsStore = AppContext.AppSettings;
            PopupMenu m = new PopupMenu("Attitude Alert\nSettings", Coordinate.Null, state.ClickPoint, AppContext.MainForm);
            String forward = m.ForwardImgPath;
            // The selectors are assigned before any item exists, so ShowPitchMenu and ShowRollMenu
            // can rely on them when clicked.
            state.PitchActionSelector = state.CreatePitchAction;
            state.RollActionSelector = state.CreateRollAction;
            // The current threshold is passed as the item tag. Its label uses FormatDegreesLabel,
            // so 90 or above reads "Off".
            m.AddItem<object>("Pitch Alert Threshold - " + FormatDegreesLabel(state.SettingsStore.AHRSPitchAlertThreshold) + " ...", forward, state.SettingsStore.AHRSPitchAlertThreshold, state.ShowPitchMenu);
            m.AddItem<object>("Roll Alert Threshold - " + FormatDegreesLabel(state.SettingsStore.AHRSRollAlertThreshold) + " ...", forward, state.SettingsStore.AHRSRollAlertThreshold, state.ShowRollMenu);
            // Recalibration appears only when the gyro is attached. The clear option appears only
            // when at least one stored adjustment is nonzero.
            if (GyroController.Instance.IsAttached)
            {
                m.AddItem("Recalibrate AHRS", forward, RecalibrateAHRS);
                if (AppContext.AppSettings.PitchAdjustment != 0 || AppContext.AppSettings.RollAdjustment != 0)
                {
                    m.AddItem("Clear Attitude Calibration Values", forward, ClearCalibAHRS);
                }
            }
            m.Show(state.ReturnAction);
        }

        /// <summary>
        /// Adds one radio item per option. Each label comes from FormatDegreesLabel, and
        /// settingMethod(option) builds the handler bound to that value. With options 10, 20 and 90
        /// and current 20, the items read "10 Degrees", "20 Degrees" (selected) and "Off".
        /// </summary>
        private static void AddValueRadioItems(PopupMenu m, int current, Func<int, Action<Coordinate, System.Drawing.Point, object>> settingMethod, params int[] options)
        {
            foreach (int option in options)
            {
                m.AddItem(FormatDegreesLabel(option), RadioImage(current == option), null, settingMethod(option));
            }
        }

        /// <summary>
        /// Any value of 90 or more reads "Off". For example, 45 gives "45 Degrees" and 90 gives
        /// "Off".
        /// </summary>
        private static string FormatDegreesLabel(int val)
        {
            if (val >= 90)
            {
                return "Off";
            }
            return val + " Degrees";
        }

        /// <summary>
        /// Returns true only when the GET completes and the body is read without an exception. Any
        /// exception, including a timeout after 5000 ms, is logged, shown to the user and yields
        /// false.
        /// </summary>
        private static bool TryPingUrl(string url)
        {
            bool didNotFail = false;
            try
            {

                var request = (HttpWebRequest)WebRequest.Create(new Uri("https://" + url, UriKind.Absolute));
                request.Method = "GET";
                request.Timeout = 5000;
                request.ContentType = "text/html";
                request.ContentLength = 0;

                var response = request.GetResponse();
                var reader = new StreamReader(response.GetResponseStream());
                var result = reader.ReadToEnd();
                reader.Close();
                response.Close();
                // On success, the response body is logged at warning level together with the host.
                Log.Warn("AHRS cert issue test for {0}: {1}", url, result);
                didNotFail = true;
            }
            catch (Exception ex)
            {
                Log.Warn("AHRS cert issue test for {0}: {1}", url, ex.Message);
                // The failure is also shown in a modal box, which blocks until the user dismisses
                // it.
                iMessageBox.ShowModal(null, "We cannot currently connect to " + url + ". \nResult: " + ex.Message, string.Format("Cannot Connect to {0} Right Now. Please Check You Internet Connection.", url), iMessageBox.Buttons.OK);
            }
            return didNotFail;
        }

        public static void ClearCalibAHRS(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
        {
            ResetAhrsCalibration();
        }

        /// <summary>
        /// Zeroes both offsets and saves them. It is used by the clear menu item and by a
        /// recalibration that is too far off.
        /// </summary>
        private static void ResetAhrsCalibration()
        {
            AppContext.AppSettings.PitchAdjustment = 0;
            AppContext.AppSettings.RollAdjustment = 0;
            AppContext.AppSettings.Save();
        }

        /// <summary>
        /// For a Stratux device, a Yes answer ("Check For Updated Calibrations") clears the
        /// offsets, tests the connection to stratux.me and returns without recalibrating. A No
        /// answer, or any other device, falls through to the gyro-based recalibration below.
        /// </summary>
        public static void RecalibrateAHRS(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
        {
            String verboseErrorMessage = null;
            String verboseSuccessMessage = null;
            // GetActiveDevice may yield null, and the inner device may also be null. Both are
            // checked before IsStratux is read.
            var device = lorriRo.SerialDevices.AdsbController.GetActiveDevice();
            if (device != null)
            {
                if (device._adsbDevice != null)
                {
                    if (device._adsbDevice.IsStratux)
                    {
                        iMessageBox.HighlightButtonIndex = 2;
                        if (iMessageBox.ShowModal(null, "You currently have a Stratux device attached.  You may not recalibrate. \nContinue to use the baked Stratux AHRS Calibrations?", "Stratux AHRS is Already Calibrated", iMessageBox.Buttons.YesNo, "Check For Updated Calibrations", "Yes, I'm Sure") == iDialogResult.Yes)
                        {
                            AppContext.AppSettings.PitchAdjustment = 0;
                            AppContext.AppSettings.RollAdjustment = 0;
                            AppContext.AppSettings.Save();
                            if (!TryPingUrl("stratux.me"))
                            {
                                iMessageBox.ShowModal(null, "You need to accept the certificate for stratux.me.", "Cert Problem", iMessageBox.Buttons.OK);
                            }
                            return;
                        }
                    }
                }
            }
            const int threshold = 15;
            // The new offset is the negated difference between the gyro reading and the stored
            // adjustment. For example, pitch 5 with adjustment 2 gives -(5 - 2) = -3.
            int pitch = -(GyroController.Instance.Pitch - AppContext.AppSettings.PitchAdjustment);
            int roll = -(GyroController.Instance.Roll - AppContext.AppSettings.RollAdjustment);
            
            // If either value exceeds 15 in magnitude, both offsets are cleared rather than saved.
            // For example, roll 20 with adjustment 0 gives -20, and |-20| > 15 triggers the clear.
            if (Math.Abs(pitch) > threshold || Math.Abs(roll) > threshold )
            {
                ResetAhrsCalibration();
                // This log runs after the reset, so the adjustments it prints are already 0.
                Log.Warn("AHRS Calib off: Pitch: {0} -> {1}, Roll : {2} -> {3}", GyroController.Instance.Pitch, AppContext.AppSettings.PitchAdjustment, GyroController.Instance.Roll, AppContext.AppSettings.RollAdjustment);
                // Negating again shows the gyro-minus-adjustment difference rather than the offset
                // that would have been stored.
                verboseErrorMessage = "Attitude calibration off by more than 15 degrees (Pitch: " + (-pitch) + ", Roll: " + (-roll) + ").  Clearing";
                iMessageBox.Show(AppContext.MainForm, verboseErrorMessage, "AHRS Too Far Off. Clearing", iMessageBox.Buttons.OK);
            }
            else
            {
                AppContext.AppSettings.PitchAdjustment = pitch;
                AppContext.AppSettings.RollAdjustment = roll;
                AppContext.AppSettings.Save();
                verboseSuccessMessage = "Attitude calibration updated (Pitch: " + pitch + ", Roll: " + roll + ").";
                iMessageBox.Show(AppContext.MainForm, verboseSuccessMessage, "Attitude Calibration Updated", iMessageBox.Buttons.OK);
            }
            
        }

        /// <summary>
        /// Calls the handler form with Coordinate.Null and a null tag.
        /// </summary>
        public static void SettingsMenu_ElevationHighlights(System.Drawing.Point clickpoint)
        {
            SettingsMenu_ElevationHighlights(Coordinate.Null, clickpoint, null);
        }

        public static void SettingsMenu_ElevationHighlights(Coordinate clickCoord, System.Drawing.Point clickpoint, object tag)
        {
            String modeName;
            PopupMenu m;
            String forward;
            int val = AppContext.AppSettings.ElevationHighlights.DistanceInNauticalMiles;
            string s = val.ToString() + " NM";
            // Distances below 1 or above 1000 show "None". For example, 0 gives "None" and 50
            // gives "50 NM".
            if (val < 1)
            {
                s = "None";
            }
            else if (val > 1000)
            {
                s = "None";
            }
            modeName = AppContext.AppSettings.ElevationHighlights.ModeName;
            // The menu is placed at the current mouse position from GetMousePosition, not at
            // clickpoint.
            m = new PopupMenu("Elevation Highlights", Coordinate.Null, GetMousePosition(), AppContext.MainForm);
            forward = m.ForwardImgPath;
            m.AddItem("Show Terrain On Map", m.CheckImage(AppContext.AppSettings.ShowTerrainOnMap), ToggleTerrainOnMap);
            m.AddItem("Mode: " + modeName + " ...", forward, SettingsMenu_ElevationHighlightsMode);
            // The distance item is shown only when the mode name is not "None".
            if (modeName != "None")
            {
                m.AddItem("Minimum Terrain Distance: " + s + " ...", forward, ShowElevationDistanceMenu);
            }

            new MapOpacityControl();
            // The label shows the value from the static ComputeThrobbingOpacity.
            m.AddItem("Highlight Opacity: " + MapOpacityControl.ComputeThrobbingOpacity(), " ...", SettingsMenu_ElevationHighlightsOpacity);

            m.Show(SettingsMenu_CollisionAlerts);
        }

        private static void ToggleTerrainOnMap(Coordinate coord, System.Drawing.Point clickPoint, object tag)
        {
            // Flips and saves the setting. No layer refresh is called here and no menu is
            // reopened.
            AppContext.AppSettings.ShowTerrainOnMap = !AppContext.AppSettings.ShowTerrainOnMap;
            AppContext.AppSettings.Save();
        }

        public static void SettingsMenu_ElevationHighlightsOpacity(Coordinate clickCoord, System.Drawing.Point clickpoint, object tag)
        {
            // A new opacity control is created on each call and handed to ConfigureOverlayLayer on
            // Globals.AppSettings.
            var opacityControl = new MapOpacityControl();
            Globals.AppSettings.ConfigureOverlayLayer(opacityControl);
        }
    }
}
