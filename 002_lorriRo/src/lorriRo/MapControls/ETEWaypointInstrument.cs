/*
 * Shows the time left to the next waypoint, as minutes:seconds under an hour and hours:minutes
 * above it. Its relevance, tap and options behaviour come from static helpers shared with the
 * waypoint-name and final-waypoint instruments.
 */
using System;

using System.Drawing;

namespace lorriRo.MapControls
{
    public class ETEWaypointInstrument : InstrumentControl
    {
        /// <summary>
        /// Per-instance state, kept here so IsWaypointInstrRelevant can read and update it by
        /// reference across successive IsRelevant calls.
        /// </summary>
        bool _isLastWaypointIdentInstr;
        Time _lastWaypointIdentInstrRelTime;

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            Time time;
            // A missing value and TimeSpan.MaxValue both end in the dashes branch.
            if (AppState.FlightInfo.TimeToNextWaypoint != null && AppState.FlightInfo.TimeToNextWaypoint.Value < TimeSpan.MaxValue)
            {
                TimeSpan tts = AppState.FlightInfo.TimeToNextWaypoint.Value;
                time = Time.FromMilliseconds((long)tts.TotalMilliseconds);
                // Example: 754,000 ms gives 12 minutes, leaving 34,000 ms, so 34 seconds and the
                // text "12:34".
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
                    // Example: 5,430,000 ms gives 1 hour, leaving 1,830,000 ms, so 30 minutes and
                    // the text "1:30". The long literal keeps the subtraction in 64-bit
                    // arithmetic.
                    int hours = (int)(time.Milliseconds / 3600000);
                    time.Milliseconds -= hours * 3600000L;
                    int minutes = (int)(time.Milliseconds / 60000);
                    text = hours.ToString("0") + ":" + minutes.ToString("00");
                    // Past 99 hours the minutes are dropped and only the hour count is shown.
                    if (hours > 99)
                    {
                        text = hours.ToString();
                        subText = "hours    min";
                    }
                    else
                    {
                        subText = "hours:min";
                    }
                }
            }
            else
            {
                text = Strings.DashDash;
            }
        }

        public override string InstrumentName
        {
            get { return "ete waypoint"; }
        }

        public override string LabelText
        {
            get { return "ETE Waypoint (H:M - M:S)"; }
        }
        public override bool IsRelevant
        {
            get
            {
                return WaypointNameInstrument.IsWaypointInstrRelevant(this, ETEFinalInstrument.Instance, ref this._isLastWaypointIdentInstr, ref this._lastWaypointIdentInstrRelTime);
            }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            // Taps go through the same handler as the final-waypoint name, but with the current
            // target waypoint rather than the route's last one.
            FinalNameInstrument.HandleWaypointInstrumentClick(AppState.ActiveFlightPlan.CurrentTargetWaypoint);
        }

        public override void InitializeControl()
        {
            ShowOptions = new Action<Point>(OnShowOptions3);
            base.InitializeControl();
        }

        private void OnShowOptions3(Point point)
        {
            WaypointNameInstrument.SetWaypointInstrConfig(this);
        }
    }
}
