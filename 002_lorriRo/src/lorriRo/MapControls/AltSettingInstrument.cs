/*
 * Renders the altimeter-setting instrument and runs its popup menus. Below 18,000 ft the text
 * shows either a station pressure the user picked or the ownship's current setting; at or above
 * that altitude the text is blank. A tap refreshes the closest METAR pressure. It then either
 * acknowledges a pending pressure-change warning or opens a menu offering auto, a manual station
 * or a typed standard value, plus either the override-expiry or the warning-threshold submenu. The
 * manual pick, the expiry deadline and the expiry length are per-instance state shared by the
 * handlers; most handlers that change them call ResetFallbackModeAndUpdate so the expiry clock
 * restarts, and several reopen the main menu when done.
 */
using System;
using System.Drawing;
using lorriRo.Adsb.Messages;
using lorriRo.Application;

namespace lorriRo.MapControls
{
    public class AltSettingInstrument : InstrumentControl
    {
        /// <summary>
        /// Prefixed to threshold values in menu labels, e.g. ±0.02.
        /// </summary>
        private const char PlusMinus = '±';

        /// <summary>
        /// Last click position; the main menu anchors here, including when a submenu handler
        /// reopens it through OnPressureInstrumentTapped.
        /// </summary>
        private Point m_tapLocation;
        /// <summary>
        /// Station pressure picked by hand; while non-null it wins over the ownship setting in the
        /// displayed text and counts as a user override. It is cleared when the user picks auto or
        /// types a standard value.
        /// </summary>
        private Weather.Controller.MetarPressure m_userSetAltimeter;
        /// <summary>
        /// Airport of the manual pick, used to highlight that station when the station list is
        /// shown again; it is not cleared together with m_userSetAltimeter.
        /// </summary>
        private String5 m_activeAltPressureLabel;

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            var core = AppState.StateStore;
            var myAlt = core.CurrentAltitude;

            // Below 18,000 ft selects case 2: 17,500 ft shows a value, while 18,000 ft or higher
            // takes case 1 and shows nothing.
            switch (myAlt.Feet < 18000 ? 2 : 1)
            {
                case 1:
                    text = "";
                    return;
                case 2:
                    // A manual station pick is shown directly, without refreshing the closest
                    // METAR.
                    if (m_userSetAltimeter != null)
                    {
                        text = m_userSetAltimeter.Pressure.DisplayString(false);
                        break;
                    }

                    var airplane = OwnshipReport.Current;
                    // Refresh first so the validity check and the value below reflect the latest
                    // nearby METAR.
                    airplane.UpdateClosestMetarWithPressure();
                    switch (airplane.IsAltimeterPressureSettingValid ? 0 : 1)
                    {
                        case 0:
                            // Formatted to two decimals, e.g. 29.92; an invalid setting leaves the
                            // text empty.
                            text = airplane.AltimeterPressureSetting.ToString("0.00");
                            break;
                        case 1:
                            text = "";
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Flickers when any of three conditions holds, checked in order: the override deadline has
        /// passed; the ownship is on automatic pressure and the closest METAR pressure exists but
        /// is invalid; or a pressure-change warning is pending.
        /// </summary>
        protected override bool _IsFlickering()
        {
            var expired = IsOverrideExpired();
            switch (expired ? 0 : 1)
            {
                case 0:
                    return true;
            }

            var airplane = OwnshipReport.Current;

            switch ((!airplane.IsAltimeterPressureSettingOverridden && airplane.ClosestMetarPressure != null && !airplane.IsClosestMetarPressureValid) ? 0 : 1)
            {
                case 0:
                    return true;
            }

            switch (airplane.WarnUserOfPressureChange ? 0 : 1)
            {
                case 0:
                    return true;
            }

            return false;
        }

        public override string InstrumentName
        {
            get { return "Altimeter Setting"; }
        }

        public override string LabelText
        {
            get
            {
                return "ALT (inHg)";
            }
        }

        public override bool IsRelevant
        {
            get { return true; }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            m_tapLocation = new Point(x, y);
            OnPressureInstrumentTapped();
        }

        /// <summary>
        /// True only after a deadline has been set and application time has moved past it; with
        /// Time.Null (expiry disabled or never started) it stays false.
        /// </summary>
        private bool IsOverrideExpired()
        {
            return m_userOverrideTs.IsValid && Time.ApplicationTime > m_userOverrideTs;
        }

        /// <summary>
        /// Deadline at which the user's override lapses; Time.Null means no deadline is running.
        /// </summary>
        private Time m_userOverrideTs = Time.Null;
        /// <summary>
        /// Override lifetime in minutes, loaded from settings when the instrument is created; 0
        /// means the override never expires.
        /// </summary>
        private int m_userOverrideExpire = AppState.AppSettings.AltSettingExpire;

        private void OnAltimeterResetTapped(Coordinate location, Point topLeft, object tag)
        {
            ResetFallbackModeAndUpdate();
        }

        /// <summary>
        /// Restarts the expiry clock: with a 30-minute setting the deadline becomes now plus 30
        /// minutes, while 0 or less clears it so IsOverrideExpired cannot become true. Also forces
        /// a full redraw so the new state shows.
        /// </summary>
        private void ResetFallbackModeAndUpdate()
        {
            switch (m_userOverrideExpire > 0 ? 1 : 0)
            {
                case 0:
                    m_userOverrideTs = Time.Null;
                    break;
                case 1:
                    m_userOverrideTs = Time.ApplicationTime + Time.FromMinutes(m_userOverrideExpire);
                    break;
            }

            _forceFullRender = true;
        }

        private void OnPressureInstrumentTapped()
        {
            string labelText;
            var weather = AppState.WeatherController;
            // Zeroes the next pressure-update time before the ownship refresh below.
            weather.TimeForNextPressureUpdate = Time.Zero;

            var airplane = OwnshipReport.Current;
            airplane.UpdateClosestMetarWithPressure();
            // Marked for repaint because the refresh may have changed the shown value.
            IsDirty = true;

            // A pending pressure-change warning is consumed by the tap itself: it is acknowledged
            // and no menu opens.
            if (airplane.WarnUserOfPressureChange)
            {
                airplane.AcknowledgeAltimeterSetting();
                return;
            }

            var menu = new lorriRo.Application.PopupMenu("Altimeter Setting", Coordinate.Null, m_tapLocation, null);
            // Once the override deadline has passed, restarting it is offered at the top of the
            // menu.
            if (IsOverrideExpired())
            {
                menu.AddItem("Reset to Fallback Mode", StringTable.Lookup(1670), OnAltimeterResetTapped);
                menu.HighlightLastItem();
            }

            // Either a typed standard value or a manual station counts as an override. Standard
            // counts as selected only when the flag is set without a manual station, so a manual
            // pick shows the manual item as selected instead.
            bool hasUserOverride = airplane.IsAltimeterPressureSettingOverridden || m_userSetAltimeter != null;

            bool isStandardSelected = airplane.IsAltimeterPressureSettingOverridden && m_userSetAltimeter == null;

            var largestMetarWithValidPressure = airplane.ClosestMetarWithPressure;
            // With a valid closest METAR carrying pressure, the menu offers auto (tag false to the
            // change handler) plus either the current manual station or a user input entry that
            // opens the station list; otherwise it offers only the fallback explanation.
            switch (largestMetarWithValidPressure.IsValid && airplane.ClosestMetarPressure != null)
            {
                case true:
                    menu.AddItem<bool>("auto: time " + largestMetarWithValidPressure.AirportID.Value + " " + airplane.ClosestMetarPressure.ToDisplayString(), menu.RadioImage(hasUserOverride == false), false, OnAltimeterOverridenChanged);
                    if (hasUserOverride == false)
                        menu.HighlightLastItem();

                    if (m_userSetAltimeter != null)
                    {
                        menu.AddItem("manual: time " + m_userSetAltimeter.Metar.AirportID.Value + " " + m_userSetAltimeter.Pressure.ToDisplayString(), menu.RadioImage(true), OnPressureStationTapped);
                        menu.HighlightLastItem();
                    }
                    else
                        menu.AddItem("user input", menu.RadioImage(false), OnPressureStationTapped);

                    break;

                case false:
                    menu.AddItem("fallback", null, OnAltimeterDefaultExplanation);
                    break;

            }
            // The typed value appears in the label only while standard is the active choice; this
            // item passes tag true, which prompts for a value.
            labelText = isStandardSelected ? "use standard " + airplane.AltimeterPressureSetting.ToString("0.00") : "use standard ";
            menu.AddItem<bool>(labelText, menu.RadioImage(isStandardSelected), true, OnAltimeterOverridenChanged);
            if (isStandardSelected)
                menu.HighlightLastItem();

            // With an override active, the menu shows the expiry item, which opens the minutes
            // submenu; without one, it shows the warning-threshold item instead.
            switch (hasUserOverride ? 0 : 1)
            {
                case 0:
                    switch ((m_userOverrideExpire == 0) ? 1 : 0)
                    {
                        case 0:
                            // Whole minutes to the deadline, biased so a remainder of 5 seconds or
                            // more counts as a full minute: a Milliseconds value of 250000 gives
                            // (250000 + 55000) / 60000 = 5 by integer division.
                            var minutes = ((int)(m_userOverrideTs - Time.ApplicationTime).Milliseconds + 55000) / 60000;
                            menu.AddItem("*" + m_userOverrideExpire + " minutes -> standard in " + minutes + " mins", null, OnResetAltimeterOverride);
                            break;

                        case 1:
                            menu.AddItem("*" + m_userOverrideExpire + " minutes -> standard", null, OnResetAltimeterOverride);
                            break;
                    }
                    break;

                case 1:
                    string delta;
                    // A threshold of 0 means warnings are off, so the label text comes from the
                    // string table instead of a value such as ±0.02 inHg.
                    switch (AppState.AppSettings.AltSettingWarningInHg == 0 ? 1 : 0)
                    {
                        case 0:
                            delta = "" + PlusMinus + AppState.AppSettings.AltSettingWarningInHg + " inHg";
                            break;
                        default:
                            delta = StringTable.Lookup(245980);
                            break;
                    }
                    menu.AddItem("alert if pressure diff >" + delta, null, OnSetAltimeterWarningDelta);
                    break;
            }

            menu.Show();
        }

        private void OnPressureStationTapped(Coordinate location, Point topLeft, object tag)
        {
            var weather = AppState.WeatherController;

            var airplane = OwnshipReport.Current;
            var largestMetarWithPressure = airplane.ClosestMetarWithPressure;
            var currentLocation = AppState.StateStore.CurrentLocation;
            // The auto station, or empty when there is no valid closest METAR pressure; it is used
            // only for highlighting below.
            var airportId = largestMetarWithPressure.IsValid && airplane.ClosestMetarPressure != null ? largestMetarWithPressure.AirportID : String5.Empty;

            // Reports within a radius of 100 around the current location; if none are found, the
            // user gets the explanation dialog instead of an empty menu.
            var within100Nm = weather.FindNearbyPressureReports(currentLocation, 100);

            switch (within100Nm.Count == 0 ? 1 : 0)
            {
                case 1:
                    OnAltimeterDefaultExplanationCore();
                    return;
            }

            // Keeps only the first 20 reports so the menu stays bounded, e.g. 27 reports become
            // 20.
            if (within100Nm.Count > 20)
                within100Nm.RemoveRange(20, within100Nm.Count - 20);

            var menu = new PopupMenu("Manually select METAR:", Coordinate.Null, topLeft, AppState.MainForm);
            for (var i = 0; i < within100Nm.Count; ++i)
            {
                var reading = within100Nm[i];
                var metar = reading.Metar;
                var distance = Utilities.Geo.FindDistance(currentLocation, metar.Location, false);

                menu.AddItem<Weather.Controller.MetarPressure>(metar.AirportID.Value + " " + reading.Pressure.DisplayString(false) + " (" + distance.ToStringNM() + ")", null, reading,
                    OnNewPressureGiven);

                // Highlights the station chosen manually or the auto station; String5 values are
                // compared as strings.
                if ((string)metar.AirportID == (string)m_activeAltPressureLabel || (string)metar.AirportID == (string)airportId)
                    menu.HighlightLastItem();
            }

            menu.Show();
        }

        /// <summary>
        /// The expiry clock restarts before the pick is stored, so the new manual choice gets a
        /// full lifetime. The map layer is flagged for redraw only when the map is tracking the
        /// airplane, and the station is passed to the settings' button-selected handler.
        /// </summary>
        private void OnNewPressureGiven(Coordinate location, Point topLeft, Weather.Controller.MetarPressure tag)
        {
            ResetFallbackModeAndUpdate();
            m_activeAltPressureLabel = tag.Metar.AirportID;
            m_userSetAltimeter = tag;
            AirportMapLayer.IsDrawPending = AviationMap.Instance.TrackingAirplane;
            AppServices.AppSettings.OnButtonSelected(tag.Metar.Location, tag.Metar, false, false);
        }

        /// <summary>
        /// Shows help modally, then reopens the main menu at the last tap location.
        /// </summary>
        private void OnShowAltimeterHelp(Coordinate location, Point topLeft, object tag)
        {
            OnShowAltimeterHelpCore();
            OnPressureInstrumentTapped();
        }

        private void OnShowAltimeterHelpCore()
        {
            iMessageBox.ShowModal(null,
                "This indicator shows your current altimeter setting (pressure).\n\n" +
                "The white Local station pressure indicator points to the closest,\n" +
                "or largest METAR selected which contains usable pressure data,\n" +
                "and used to set your altimeter.\n\n" +
                "You can manually select any other station's pressure data reports\n" +
                "by tapping the indicator.\n\n" +
                "Alternatively, you can set the standard pressure of 29.92.", "Altimeter Setting Help", iMessageBox.Buttons.OK);
        }

        /// <summary>
        /// Restarts the expiry clock with the current length, then lists the fixed lengths from
        /// s_itemList plus 0 for never, marking the active one.
        /// </summary>
        private void OnResetAltimeterOverride(Coordinate location, Point topLeft, object tag)
        {
            ResetFallbackModeAndUpdate();
            var menu = new PopupMenu("Select in minutes", location, topLeft, AppState.MainForm);
            for (var minIndex = 0; minIndex < s_itemList.Length; ++minIndex)
            {
                int minutes = s_itemList[minIndex];
                bool isSelected = minutes == m_userOverrideExpire;

                menu.AddItem<int>(minutes + "  minutes",
                    menu.RadioImage(isSelected), minutes,
                    OnSetAltimeterOverrideExpire);
                if (isSelected)
                    menu.HighlightLastItem();
            }

            bool isDisabled = m_userOverrideExpire == 0;
            menu.AddItem<int>("forever (disabled)", menu.RadioImage(isDisabled), 0,
                OnSetAltimeterOverrideExpire);
            if (isDisabled)
                menu.HighlightLastItem();

            menu.Show();
        }

        /// <summary>
        /// Tag true comes from the standard item and false from the auto item. The override flag is
        /// set and the warning acknowledged before any prompt, so a cancelled or unparsable entry
        /// has to undo the flag afterwards.
        /// </summary>
        private void OnAltimeterOverridenChanged(Coordinate location, Point topLeft, bool tag)
        {
            bool b = false;

            var airplane = OwnshipReport.Current;
            airplane.IsAltimeterPressureSettingOverridden = tag;
            airplane.AcknowledgeAltimeterSetting();

            int radio = tag ? 0 : 1;
            switch (radio)
            {
                case 0:
                    string str = AppServices.AppSettings.PromptForText(null, "Altimeter Setting", "Shows the current altimeter setting.\n\nThe shift's for float values.\n\nThe number should be in the range\n28.00 - 32.00 inHg", AppState.AppSettings.AltSetting, true, false, 2, 5, false);
                    switch (string.IsNullOrEmpty(str) ? 1 : 0)
                    {
                        case 0:
                            double d = airplane.AltimeterPressureSetting;
                            // Digits typed without a point get one after the second digit: 2992
                            // becomes 29.92, while 29 or 29.5 pass through unchanged.
                            if (str.IndexOf('.') < 0 && str.Length > 2)
                                str = str.Substring(0, 2) + "." + str.Substring(2);

                            switch (Utilities.TryParse(str, ref d) ? 1 : 0)
                            {
                                case 1:
                                    // Parsed values are clamped to 28–32 inHg, so 3350 becomes
                                    // 33.50 and is stored as 32, then saved to settings as text.
                                    d = MathUtil.Clamp(d, 28, 32);
                                    b = true;
                                    airplane.AltimeterPressureSetting = d;
                                    AppState.AppSettings.AltSetting = "" + d;
                                    AppState.AppSettings.Save();
                                    break;
                            }

                            break;
                    }

                    // Empty input or a failed parse leaves b false and drops the override again;
                    // success discards any manual station and restarts the expiry clock.
                    switch (!b ? 1 : 0)
                    {
                        case 1:
                            airplane.IsAltimeterPressureSettingOverridden = false;
                            break;
                        default:
                            m_userSetAltimeter = null;
                            ResetFallbackModeAndUpdate();
                            break;
                    }
                    break;
                // Switching to auto clears the manual station and the deadline, forces a pressure
                // refresh, and selects the closest METAR station if one is valid.
                default:
                    m_userSetAltimeter = null;
                    m_userOverrideTs = Time.Null;
                    AppState.WeatherController.TimeForNextPressureUpdate = Time.Zero;
                    airplane.UpdateClosestMetarWithPressure();
                    airplane.AcknowledgeAltimeterSetting();

                    switch (airplane.ClosestMetarWithPressure.IsValid ? 1 : 0)
                    {
                        case 1:
                            AppServices.AppSettings.OnButtonSelected(airplane.ClosestMetarWithPressure.Location, airplane.ClosestMetarWithPressure, false, false);
                            break;
                    }

                    // If the instrument would still flicker after switching to auto, a dialog
                    // explains the alert.
                    switch (_IsFlickering() ? 1 : 0)
                    {
                        case 1:
                            iMessageBox.ShowModal(null,
                                "Instrument flicker has stopped because your route has not changed\n" +
                                "recently and your altitude is stable at FL180 or higher,\n" +
                                "but the pressure of your altimeter setting\n" +
                                "is more than the threshold you specified\n" +
                                "higher or lower of standard pressure\n" +
                                "of 29.92 inHg.\n\n" +
                                "You may either fly to your chosen nearby METAR,\n" +
                                "manually enter the pressure, or override the alert.",
                                "Altimeter Setting Alert", iMessageBox.Buttons.OK);
                            break;
                    }
                    break;
            }

            // Repaints on every path, including a cancelled prompt.
            IsDirty = true;
        }

        private void OnAltimeterDefaultExplanation(Coordinate location, Point topLeft, object tag)
        {
            OnAltimeterDefaultExplanationCore();
        }

        private void OnAltimeterDefaultExplanationCore()
        {
            iMessageBox.ShowModal(null,
                "The airplane won't fly closer than 1 nm to NOTAM Tempory Flight\n" +
                "Restrictions.\n\n" +
                "The Altimeter setting can not be updated until outside TFRs.", "Altimeter Setting Problem", iMessageBox.Buttons.OK);
        }
        /// <summary>
        /// Persists the new lifetime (0 means never), restarts the clock with it, and reopens the
        /// main menu so the new label is visible.
        /// </summary>
        private void OnSetAltimeterOverrideExpire(Coordinate location, Point topLeft, int tag)
        {
            m_userOverrideExpire = tag;
            ResetFallbackModeAndUpdate();
            AppState.AppSettings.AltSettingExpire = tag;
            AppState.AppSettings.Save();
            OnPressureInstrumentTapped();
        }

        /// <summary>
        /// Expiry lengths in minutes offered in the submenu.
        /// </summary>
        private static int[] s_itemList = {15, 20, 30, 45, 60, 90};

        /// <summary>
        /// Warning thresholds in inHg offered in the threshold submenu.
        /// </summary>
        private static double[] s_warningList = { 0.01, 0.02, 0.05, 0.10, 0.15, 0.20 };

        private void OnSetAltimeterWarningDelta(Coordinate location, Point topLeft, object tag)
        {
            var menu = new PopupMenu("Select", location, topLeft, AppState.MainForm);
            for (var index = 0; index < s_warningList.Length; ++index)
            {
                double warnDelta = s_warningList[index];
                string valueText = PlusMinus + "" + warnDelta + StringTable.Lookup(8411);
                // The entry equal to Settings.DefaultAltSettingsInHg is tagged recommended; the
                // one equal to the saved threshold gets the radio mark and the highlight.
                switch (warnDelta != Settings.DefaultAltSettingsInHg ? 1 : 0)
                {
                    case 0:
                        valueText += " (recommended)";
                        break;
                }

                menu.AddItem<double>(valueText, menu.RadioImage(warnDelta == AppState.AppSettings.AltSettingWarningInHg), warnDelta, OnSetAltimeterWarningDeltaNow);
                switch (warnDelta == AppState.AppSettings.AltSettingWarningInHg ? 0 : 1)
                {
                    case 0:
                        menu.HighlightLastItem();
                        break;
                }
            }
            // 0 is the disabled choice, matching the check used when the main menu builds its
            // threshold label.
            menu.AddItem<double>("disabled warnings", menu.RadioImage(AppState.AppSettings.AltSettingWarningInHg == 0), 0d, OnSetAltimeterWarningDeltaNow);
            switch (AppState.AppSettings.AltSettingWarningInHg == 0 ? 0 : 1)
            {
                case 0:
                    menu.HighlightLastItem();
                    break;
            }

            // The about entry is highlighted as well and opens the help dialog, which returns to
            // the main menu.
            menu.AddItem("about",
                "Help", OnShowAltimeterHelp);
            menu.HighlightLastItem();
            menu.Show();
        }

        /// <summary>
        /// Saves the chosen threshold and reopens the main menu to show it.
        /// </summary>
        private void OnSetAltimeterWarningDeltaNow(Coordinate location, Point topLeft, double tag)
        {
            AppState.AppSettings.AltSettingWarningInHg = tag;
            AppState.AppSettings.Save();
            OnPressureInstrumentTapped();
        }
    }
}
