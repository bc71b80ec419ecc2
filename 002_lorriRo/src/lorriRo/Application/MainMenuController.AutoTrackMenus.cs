/*
 * Builds the popup settings menus for elevation highlights, VST alerts, auto-tracking, NMEA output
 * and the Prolific driver option, using one pattern throughout. Each menu item carries a tag value
 * and a handler. When an item is picked, its handler writes the tag into AppState.AppSettings (or
 * DisplayState), saves, and usually reopens a menu at the click point moved 100 pixels left and
 * clamped at zero. Radio and check images are worked out when each menu is built, so reopening a
 * menu is what refreshes the marks. The static menuSuppressed field is the only state shared
 * between calls: the elevation mode menu sets it, and SetElevationHighlightMode reads it.
 */
using System;
using System.Drawing;
using System.Linq;
using lorriRo.Alerting;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapLayers;
using lorriRo.SerialDevices;
using HighlightMode = lorriRo.MapLayers.ElevationHighlightsLayer.HighlightMode;
using ElevationHighlightsSettings = lorriRo.MapLayers.ElevationHighlightsLayer.ElevationHighlightsSettings;


namespace lorriRo.Application
{
    public partial class MainMenuController
    {

        public static void SettingsMenu_ElevationHighlightsMode(Coordinate clickCoord, Point clickpoint, object tag)
        {
            var settings = AppState.AppSettings;
            var menu = new PopupMenu(StringTable.Lookup(301323), Coordinate.Null, GetMousePosition(), AppState.MainForm);


            // The current mode is read once here, so every radio image shows the mode as it was
            // when the menu was built.
            HighlightMode currentMode = settings.ElevationHighlights.Mode;
            Func<HighlightMode, string> imageKeyFn = (mode) =>
            {
                return (currentMode == mode) ? RadioImage(true) : RadioImage(false);
            };

            // The name comes from indexing ModeNames with the mode's integer value, so ModeNames
            // needs an entry at each mode's numeric position.
            foreach (var mode in ElevationHighlightsSettings.Modes)
            {
                menu.AddItem(ElevationHighlightsSettings.ModeNames[(int)mode], imageKeyFn(mode), mode, (coord, point, tag1) =>
                    {
                        SetElevationHighlightMode(coord, point, tag1);
                    });
            }

            // A vertical profile view tag suppresses the parent menu in both places: Show gets no
            // other menu here, and the flag stops the setter from reopening the highlights menu.
            // The flag keeps its value until this method runs again.
            menuSuppressed = tag is IVerticalProfileView;

            if (menuSuppressed)
            {
                menu.Show();
            }
            else
            {
                menu.Show(SettingsMenu_ElevationHighlights);
            }
        }


        static void ShowElevationDistanceMenu(Coordinate clickCoord, Point clickpoint, object tag)
        {
            var settings = AppState.AppSettings;

            var menu = new PopupMenu(StringTable.Lookup(301411), Coordinate.Null, GetMousePosition(), AppState.MainForm);

            // A radio is marked only on an exact match, so a stored distance other than 25, 50,
            // 100 or 40000 leaves every item unmarked.
            Func<int, string> imageKeyFn = (distance) =>
            {
                return (settings.ElevationHighlights.DistanceInNauticalMiles == distance) ? RadioImage(true) : RadioImage(false);
            };

            menu.AddItem(StringTable.Lookup(301437), imageKeyFn(25), 25, SetElevationDistance);
            menu.AddItem(StringTable.Lookup(301379), imageKeyFn(50), 50, SetElevationDistance);
            menu.AddItem(StringTable.Lookup(301385), imageKeyFn(100), 100, SetElevationDistance);
            menu.AddItem(StringTable.Lookup(302847), imageKeyFn(40000), 40000, SetElevationDistance);

            menu.Show(SettingsMenu_ElevationHighlights);
        }

        static void SetElevationHighlightMode(Coordinate clickCoord, Point clickpoint, HighlightMode mode)
        {
            var settings = AppState.AppSettings;
            settings.ElevationHighlights.Mode = mode;

            AppState.AppSettings.Save();

            // The map's throbbing state is synced from the flashing property of the mode that was
            // just saved, so a mode change takes effect on the map at once.
            AppState.Map.CurrentMap.IsThrobbing = settings.ElevationHighlights.IsFlashing;

            // Point is a struct, so this shifts only the local copy. For example, X = 60 becomes
            // -40 and is clamped to 0, while X = 300 becomes 200.
            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            // The parent menu is reopened only when the mode menu was not opened from a vertical
            // profile view.
            if (!menuSuppressed)
                SettingsMenu_ElevationHighlights(Coordinate.Null, clickpoint, null);
        }


        static void SetElevationDistance(Coordinate clickCoord, Point clickpoint, int distance)
        {
            var settings = AppState.AppSettings;

            settings.ElevationHighlights.DistanceInNauticalMiles = distance;


            AppState.AppSettings.Save();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            // Unlike the mode setter, this always reopens the highlights menu and ignores
            // menuSuppressed.
            SettingsMenu_ElevationHighlights(Coordinate.Null, clickpoint, null);
        }


        static void ShowVstMenuAt(Coordinate clickCoord, Point clickpoint, object tag)
        {
            // Adapts the three-argument menu callback signature to SettingsMenu_VST, which takes
            // only the point.
            SettingsMenu_VST(clickpoint);
        }

        public static void SettingsMenu_VST(Point clickpoint)
        {
            var settings = AppState.AppSettings;

            string distAsString = "";

            {
                int dist = settings.VSTDistanceFromAirportNM;
                // A stored distance below 1 is raised to 1 in the settings object, so 0 or a
                // negative value shows as 1. This correction is not saved here and persists only
                // when a later Save runs.
                if (dist < 1) settings.VSTDistanceFromAirportNM = dist = 1;

                distAsString = dist.ToString() + StringTable.Lookup(103545);
            }

            var menu = new PopupMenu(StringTable.Lookup(301392), Coordinate.Null, clickpoint, AppState.MainForm);

            string forwardImage = menu.ForwardImgPath;
            string modeText = GetWarningModeText(settings.VSTAlertMode);

            Func<WarningMode, string> imageKeyFn = (mode) =>
            {
                return (settings.VSTAlertMode == mode) ? RadioImage(true) : RadioImage(false);
            };

            // One handler serves all three warning mode items. It casts the item's tag back to
            // WarningMode, saves the choice, and reopens the VST menu at the click point.
            Action<Coordinate, Point, object> act = (coord, point, tag1) =>
            {
                WarningMode mode = (WarningMode)tag1;

                settings.VSTAlertMode = mode;
                settings.Save();
                ShowVstMenuAt(coord, point, null);
            };

            // This item has a null tag and builds its submenu only when clicked, so imageKeyFn
            // reads the VST mode at that moment.
            menu.AddItem<object>(StringTable.Lookup(301405) + modeText,
                forwardImage,
                null,
                (coord, point, tag) =>
                {
                    var modeMenu = new PopupMenu(StringTable.Lookup(36847), Coordinate.Null, GetMousePosition(), AppState.MainForm);

                    modeMenu.AddItem<object>(StringTable.Lookup(36839), imageKeyFn(WarningMode.Disabled), WarningMode.Disabled, act);
                    modeMenu.AddItem<object>(StringTable.Lookup(36883), imageKeyFn(WarningMode.PopUp), WarningMode.PopUp, act);
                    modeMenu.AddItem<object>(StringTable.Lookup(36890), imageKeyFn(WarningMode.ShowButton), WarningMode.ShowButton, act);
                    modeMenu.Show(SettingsMenu_VST);
                });

            // The label joins the prefix, the current distance with its unit, and a suffix.
            menu.AddItem(StringTable.Lookup(301481) + distAsString + StringTable.Lookup(36853),
                forwardImage, ShowVstDistanceMenu);

            menu.Show(ShowAlertsMenu);

        }

        static string GetWarningModeText(WarningMode mode)
        {
            switch (mode)
            {
                case WarningMode.Disabled: return StringTable.Lookup(301500);
                case WarningMode.PopUp: return StringTable.Lookup(301447);
                case WarningMode.ShowButton: return StringTable.Lookup(301462);
            }
            // Any mode value not listed in the switch falls through to this fallback string.
            return StringTable.Lookup(222386);
        }

        static void ShowVstDistanceMenu(Coordinate clickCoord, Point clickpoint, object tag)
        {
            var settings = AppState.AppSettings;

            var menu = new PopupMenu(StringTable.Lookup(301540), Coordinate.Null, GetMousePosition(), AppState.MainForm);


            Func<int, string> imageKeyFn = (distance) =>
            {
                // After the clamp in SettingsMenu_VST the stored distance is at least 1, so one of
                // these items is marked whenever the value is 1, 2, 3, 5, 7 or 10.
                return (settings.VSTDistanceFromAirportNM == distance) ? RadioImage(true) : RadioImage(false);
            };

            menu.AddItem(StringTable.Lookup(301565), imageKeyFn(1), 1, SetVstDistance);
            menu.AddItem(StringTable.Lookup(301517), imageKeyFn(2), 2, SetVstDistance);
            menu.AddItem(StringTable.Lookup(301534), imageKeyFn(3), 3, SetVstDistance);
            menu.AddItem(StringTable.Lookup(301103), imageKeyFn(5), 5, SetVstDistance);
            menu.AddItem(StringTable.Lookup(301056), imageKeyFn(7), 7, SetVstDistance);
            menu.AddItem(StringTable.Lookup(301073), imageKeyFn(10), 10, SetVstDistance);

            menu.Show(SettingsMenu_VST);
        }


        static void SetVstDistance(Coordinate clickCoord, Point clickpoint, int distance)
        {
            var settings = AppState.AppSettings;

            settings.VSTDistanceFromAirportNM = distance;

            settings.Save();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            // The shifted point goes to the VST menu through the same adapter that the menu itself
            // uses.
            ShowVstMenuAt(clickCoord, clickpoint, null);
        }


        static void ShowAutoTrackMenuAt(Coordinate clickCoord, Point clickpoint, object tag)
        {
            ShowAutoTrackMenu(clickpoint);
        }


        static void ShowAutoTrackMenu(Point clickpoint)
        {
            var settings = AppState.AppSettings;

            string labelAsString;
            TimeSpan interval;



            interval = settings.AutoTrackInterval;
            // Minutes and Seconds are TimeSpan components, not totals. A 5-minute interval gives
            // Minutes = 5 and the label "5" plus the minute suffix. A 30-second interval gives
            // Minutes = 0, so the Seconds branch yields "30". A 90-second interval gives Minutes =
            // 1, so the label reads "1".
            if (interval.Minutes > 0)
            {
                interval = settings.AutoTrackInterval;
                labelAsString = interval.Minutes + StringTable.Lookup(261025);
            }
            else
            {
                interval = settings.AutoTrackInterval;
                labelAsString = interval.Seconds + StringTable.Lookup(301155);
            }


            var menu = new PopupMenu(StringTable.Lookup(301164), Coordinate.Null, clickpoint, AppState.MainForm);
            // Each auto-track mode item carries its enum value as the tag, and SetAutoTrackMode
            // applies it.
            menu.AddItem(StringTable.Lookup(222386), settings.AutoTrackMode == AviationMap.AutoTrackMode.Disabled ? RadioImage(true) : RadioImage(false), AviationMap.AutoTrackMode.Disabled, SetAutoTrackMode);
            menu.AddItem(StringTable.Lookup(301120), settings.AutoTrackMode == AviationMap.AutoTrackMode.Enabled ? RadioImage(true) : RadioImage(false), AviationMap.AutoTrackMode.Enabled, SetAutoTrackMode);
            menu.AddItem(StringTable.Lookup(301128), settings.AutoTrackMode == AviationMap.AutoTrackMode.EnabledWhenInMotion ? RadioImage(true) : RadioImage(false), AviationMap.AutoTrackMode.EnabledWhenInMotion, SetAutoTrackMode);

            menu.AddItem(StringTable.Lookup(301148) + labelAsString + StringTable.Lookup(36853),
                menu.ForwardImgPath,
                ShowAutoTrackIntervalMenu);



            // The tag is the menu's own point, so the toggle can rebuild this menu at the same
            // place.
            menu.AddItem(StringTable.Lookup(301226), settings.KeepAircraftCenteredInFlight ? menu.CheckImage(true) : menu.CheckImage(false), clickpoint, ToggleKeepAircraftCentered);

            menu.Show(ShowMapDisplayMenu);
        }


        static void ToggleKeepAircraftCentered(Coordinate clickCoord, Point clickpoint, Point tag)
        {
            var settings = AppState.AppSettings;

            settings.KeepAircraftCenteredInFlight = !settings.KeepAircraftCenteredInFlight;
            settings.Save();
            // The menu is reopened at the original point from the tag rather than the point passed
            // with the click.
            ShowAutoTrackMenu(tag);
        }

        static void ShowAutoTrackIntervalMenu(Coordinate clickCoord, Point clickpoint, object tag)
        {
            var settings = AppState.AppSettings;

            var menu = new PopupMenu(StringTable.Lookup(301188), Coordinate.Null, GetMousePosition(), AppState.MainForm);

            // The stored interval must equal the TimeSpan exactly. TimeSpan.FromSeconds(60) equals
            // FromMinutes(1), so either helper would mark a one-minute interval.
            Func<int, string> imageKey = (seconds) =>
            {
                return (settings.AutoTrackInterval == TimeSpan.FromSeconds(seconds)) ? RadioImage(true) : RadioImage(false);
            };

            Func<int, string> imageKeyMinutes = (minutes) =>
            {
                return (settings.AutoTrackInterval == TimeSpan.FromMinutes(minutes)) ? RadioImage(true) : RadioImage(false);
            };

            menu.AddItem(StringTable.Lookup(301205), imageKey(10), TimeSpan.FromSeconds(10), SetAutoTrackInterval);
            menu.AddItem(StringTable.Lookup(301280), imageKey(30), TimeSpan.FromSeconds(30), SetAutoTrackInterval);
            menu.AddItem(StringTable.Lookup(301291), imageKeyMinutes(1), TimeSpan.FromMinutes(1), SetAutoTrackInterval);
            menu.AddItem(StringTable.Lookup(301300), imageKeyMinutes(5), TimeSpan.FromMinutes(5), SetAutoTrackInterval);
            menu.AddItem(StringTable.Lookup(301310), imageKeyMinutes(10), TimeSpan.FromMinutes(10), SetAutoTrackInterval);

            menu.Show(ShowAutoTrackMenu);
        }

        static void SetAutoTrackInterval(Coordinate clickCoord, Point clickpoint, System.TimeSpan interval)
        {
            var settings = AppState.AppSettings;

            // The live map gets the interval in milliseconds before the setting is saved. For
            // example, 30 seconds becomes 30000.
            AppState.Map.AutoTrackIntervalMsec = (int)interval.TotalMilliseconds;

            settings.AutoTrackInterval = interval;
            settings.Save();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            ShowAutoTrackMenu(clickpoint);
        }

        static void SetAutoTrackMode(Coordinate clickCoord, Point clickpoint, AviationMap.AutoTrackMode mode)
        {
            var settings = AppState.AppSettings;

            // The mode is applied to the live map as well as stored. The handler then returns to
            // the map display menu, not to the auto-track menu.
            AppState.Map.AutoTracking = mode;

            settings.AutoTrackMode = mode;
            settings.Save();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            ShowMapDisplayMenu(clickpoint);
        }



        static void ShowNmeaOutputMenu(Coordinate clickCoord, Point clickpoint, object tag)
        {
            bool isOff = false;

            var menu = PopupMenu.Create(StringTable.Lookup(301257), Coordinate.Null, GetMousePosition(), AppState.MainForm);

            var ports = SmartSerialPort.GetUsableSerialPortNames();
            // With no usable serial port, a message box is shown instead of items. The empty menu
            // then fails the MenuItemsCount check and is never displayed.
            if (ports.Count() == 0)
            {
                iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(301278), StringTable.Lookup(301885), iMessageBox.Buttons.OK);
            }
            else
            {
                // When the repository is empty, All returns true, so Off is marked and the other
                // two flags are forced false.
                var allOff = NmeaSettingsRepository.GetAll().All(a => a.Mode == NmeaOutputMode.Off);
                // Normal and Extended are marked only when every port shares that mode. The
                // !allOff guard keeps them from all being true when the repository is empty.
                var isNormal = !allOff && NmeaSettingsRepository.GetAll().All(a => a.Mode == NmeaOutputMode.Normal);
                var isExtended = !allOff && NmeaSettingsRepository.GetAll().All(a => a.Mode == NmeaOutputMode.Extended);

                // isOff marks the per-port item when the ports hold mixed modes. For example, one
                // port Normal and one Off gives allOff, isNormal and isExtended all false, so
                // isOff is true.
                isOff = !(isNormal || isExtended || allOff);

                menu.AddItem(StringTable.Lookup(163137), RadioImage(allOff), NmeaOutputMode.Off,
                    ApplyNmeaOutputMode);

                menu.AddItem(StringTable.Lookup(301846), RadioImage(isNormal), NmeaOutputMode.Normal,
                    ApplyNmeaOutputMode);

                menu.AddItem(StringTable.Lookup(163105), RadioImage(isExtended), NmeaOutputMode.Extended,
                    ApplyNmeaOutputMode);

                // This item has no tag and opens the per-port menu instead of applying a mode to
                // all ports.
                menu.AddItem(StringTable.Lookup(41397), RadioImage(isOff), 
                    ShowNmeaPortMenu);
            }

            if (menu.MenuItemsCount > 0)
            {
                menu.Show();
            }



            // Logs the number of usable ports and the name of the first one, only when at least
            // one exists.
            if (ports.Count() > 0)
                Log.Info(StringTable.Lookup(301853), ports.Count(), ports.First());

        }



        static void ShowProlificDriverMenu(Coordinate clickCoord, Point clickpoint, object tag)
        {
            var hardware = AppState.DisplayState;

            PopupMenu menu = PopupMenu.Create(StringTable.Lookup(301890), Coordinate.Null, GetMousePosition(), AppState.MainForm);

            // When InstallProlific is null, both radios are unmarked. Otherwise the item matching
            // its value is marked.
            menu.AddItem(StringTable.Lookup(301120), RadioImage(!hardware.InstallProlific.HasValue ? false : hardware.InstallProlific.Value), true, SetInstallProlific);
            menu.AddItem(StringTable.Lookup(222386), RadioImage(!hardware.InstallProlific.HasValue ? false : !hardware.InstallProlific.Value), false, SetInstallProlific);
            menu.Show();
        }


        static void SetInstallProlific(Coordinate clickCoord, Point clickpoint, bool tag)
        {
            var hardware = AppState.DisplayState;

            // A nullable compared with a bool is unequal when null, so the first choice from an
            // unset state is stored and the message shown. Picking the value already stored does
            // nothing.
            if (hardware.InstallProlific != tag)
            {
                hardware.InstallProlific = tag;

                hardware.Save();

                iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(301916), StringTable.Lookup(302052), iMessageBox.Buttons.OK);
            }
        }
    }
}
