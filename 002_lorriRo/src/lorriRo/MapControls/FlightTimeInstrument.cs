/*
 * Shows elapsed flight time from FlightPhaseManager. Outside instrument configuration mode, a tap
 * opens a popup menu to zero the timer, act on the previous flight, or pick the on-ground
 * auto-reset delay, and that choice is saved straight to app settings.
 */
using System;
using System.Drawing;

using lorriRo.Application;
using lorriRo.Data;

namespace lorriRo.MapControls
{
    public class FlightTimeInstrument : InstrumentControl
    {
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            // In instrument configuration mode taps are ignored here, and base OnClick is not
            // called.
            if (!AppState.IsInstrumentConfigMode)
            {
                ShowFlightTimeMenu(mapControl.Location);
            }
        }

        void ShowFlightTimeMenu(Point point)
        {
            PopupMenu menu = new PopupMenu("Flight Timer", Coordinate.Null, point, AppState.MainForm);
            long flightDurationMilliseconds = FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds;
            // The reset entry appears only once the timer has counted some time.
            if (flightDurationMilliseconds > 0)
            {
                menu.AddItem("Reset to zero", Constants.ImagesDir + "reset_32x32.png", item_reset);
            }
            menu.AddItem(StringTable.Lookup(260962), StringTable.Lookup(48331), item_resume);

            int minutesToReset = FlightPhaseManager.MinutesToResetFlightTimerOnGround();
            string resetText;
            // Below 120 the delay is shown in minutes; from 120 up it is shown in whole hours by
            // integer division, so 150 minutes reads as 2 hours.
            if (minutesToReset < 120)
            {
                resetText = StringTable.Lookup(260983) + minutesToReset + StringTable.Lookup(62211);
            }
            else
            {
                int hours = minutesToReset / 60;
                resetText = StringTable.Lookup(260983) + hours + StringTable.Lookup(62264);
            }
            // Choosing this entry opens the delay submenu at the tapped point.
            menu.AddItem(resetText, null, item_autoReset);

            menu.Show();
        }

        void item_autoReset(Coordinate where, Point point, object selectedItem)
        {
            PopupMenu menu = new PopupMenu("Timer auto-reset", Coordinate.Null, point, AppState.MainForm);
            // Offers fixed delays from 5 minutes up to 4 hours.
            ConfigureMinutesToResetMenu(menu, 5, 10, 20, 30, 60, 120, 240);
            menu.Show(new Action<Point>(ShowFlightTimeMenu));
        }

        /// <summary>
        /// Adds one radio item per value, marking the one equal to the current setting and adding a
        /// suffix to the default. For instance, 60 becomes "60 minutes", 120 becomes "2 hours" and
        /// 240 becomes "4 hours".
        /// </summary>
        void ConfigureMinutesToResetMenu(PopupMenu manager, params int[] items)
        {
            int currentValue = FlightPhaseManager.MinutesToResetFlightTimerOnGround();
            int defaultValue = FlightPhaseManager.DefaultMinutestoResetFlightTimerOnGround;

            for (int i = 0; i < items.Length; i++)
            {
                int value = items[i];

                string text;
                if (value < 120)
                {
                    text = value + " minutes";
                }
                else
                {
                    int hours = value / 60;
                    text = hours + " hours";
                }

                if (value == defaultValue)
                {
                    text += " (default)";
                }

                // Selecting an item passes its integer value to item_minutesToReset.
                manager.AddItem<int>(
                    text,
                    manager.RadioImage(value == currentValue),
                    value, 
                    new Action<Coordinate, Point, int>(item_minutesToReset)
                    );
            }
        }

        void item_minutesToReset(Coordinate where, Point point, int value)
        {

            int defaultValue = FlightPhaseManager.DefaultMinutestoResetFlightTimerOnGround;
            // Picking the default stores 0 rather than the number itself; other choices are stored
            // as given and saved at once.
            if (value == defaultValue)
            {
                value = 0;
            }

            AppState.AppSettings.MinutesToResetFlightTimer = value;
            AppState.AppSettings.Save();
        }

        void item_resume(Coordinate where, Point point, object selectedItem)
        {
            iDialogResult result = iDialogResult.Yes;
            // Asks for confirmation only when a flight is under way, can be resumed, or has
            // recorded time; otherwise it proceeds as if Yes was chosen.
            if (FlightPhaseManager.Instance.IsInFlight || FlightPhaseManager.Instance.CanResumeFlight || FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds > 0)
            {
                iMessageBox.HighlightButtonIndex = 2; // highlight "No"
                result = iMessageBox.ShowModal(null, "Continue with your previous flight?", "Flight timer", iMessageBox.Buttons.YesNo);
            }

            // On Yes, the resume flag is cleared, the active GPS track is reset and the timer is
            // zeroed.
            if (result == iDialogResult.Yes)
            {
                FlightPhaseManager.Instance.CanResumeFlight = false;
                GPS.Instance.ResetActiveTrack();
                FlightPhaseManager.Instance.CurrentFlightDuration = Time.Zero;
                IsDirty = true;
            }
        }

        void item_reset(Coordinate where, Point point, object selectedItem)
        {
            iDialogResult result = iDialogResult.Yes;
            // A timer already at zero is reset without asking.
            if (FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds > 0)
            {
                iMessageBox.HighlightButtonIndex = 2; // highlight "No"
                result = iMessageBox.ShowModal(null, "Are you sure you want to reset the flight timer now?", "Flight timer", iMessageBox.Buttons.YesNo);
            }
            if (result == iDialogResult.Yes)
            {
                FlightPhaseManager.Instance.CurrentFlightDuration = Time.Zero;

                // During flight the timer is zeroed but the active GPS track is kept.
                if (!FlightPhaseManager.Instance.IsInFlight)
                {
                    GPS.Instance.ResetActiveTrack();
                }
                IsDirty = true;
            }
        }
		#region InstrumentControl Members

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            Time ctime = FlightPhaseManager.Instance.CurrentFlightDuration;
            Time time;
            time = ctime;
            // Example: 3,725,000 ms gives 1 hour, leaving 125,000 ms, so 2 minutes and the text
            // "1:02".
            if (time.Milliseconds < 3600000)
            {  // less than 1 hour
                int minutes = (int)(time.Milliseconds / 60000);
                time.Milliseconds -= minutes * 60000;
                int seconds = (int)(time.Milliseconds / 1000);
                text = minutes.ToString("0") + ":" + seconds.ToString("00");
                subText = "minute:seconds";
            }
            else
            { // more than 1 hour
                int hours = (int)(time.Milliseconds / 3600000);
                time.Milliseconds -= hours * 3600000L;
                int minutes = (int)(time.Milliseconds / 60000);
                // Beyond 99 hours the text is replaced by dashes.
                if (hours > 99)
                {
                    text = Strings.DashDash;
                }
                else
                {
                    text = hours.ToString("0") + ":" + minutes.ToString("00");
                }
            }
        }

        public override string InstrumentName
        {
            get { return "flt time"; }
        }

        public override string LabelText
        {
            get { return "Flight Timer (H:M)"; }
        }

        public override bool IsRelevant
        {
            get
            {
                // Always relevant, so the timer can be shown even without a flight plan.
                return true;
            }
        }

        #endregion
    }
}
