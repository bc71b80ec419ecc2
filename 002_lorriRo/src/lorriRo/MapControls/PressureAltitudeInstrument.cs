/*
 * Picks an altitude from the current ownship report on each refresh and shows it as text. Pressure
 * altitude is used at or above 18000 ft or when indicated altitude is null; otherwise indicated
 * altitude is used. When the chosen value is null, the text alternates between a GPS altitude and
 * "PROG" as a flag flips every 2.5 s of application time. The label is recomputed inside
 * GetInstrumentText, so LabelText reflects the most recent call. OnClick relies on the null flag
 * set there to decide whether to show a dialog.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Application;

namespace lorriRo.MapControls
{
    public class PressureAltitudeInstrument : InstrumentControl
    {
        //--------------------------------------------------------------------------------------------
        //
        public override void GetInstrumentText(ref string text, ref string subText)  // OVERRIDE
        {
            Altitude pressureAltitude = OwnshipReport.Current.PressureAltitude;
            Altitude indicatedAltitude = OwnshipReport.Current.IndicatedAltitude;

            // The label is reset on every call, so "*" stays only while the high-altitude branch
            // keeps a valid pressure altitude.
            mInstrumentName = "Data Source Feed";

            Altitude toDisplay;

            // For example, a pressure altitude of 19500 ft is shown even if indicated altitude is
            // valid, while 8000 ft with a valid indicated altitude shows the indicated value.
            if (pressureAltitude.Feet >= 18000 || indicatedAltitude.IsNull)
            {
                if (pressureAltitude.IsValid)
                    mInstrumentName = "*";

                toDisplay = pressureAltitude;
            }
            else
                toDisplay = indicatedAltitude;

            // Stored for OnClick, which only reacts when the last refresh had no regular altitude.
            mPressureAltitudeIsNull = toDisplay.IsNull;

            if (!mPressureAltitudeIsNull)
            { // we have regular info:
                text = toDisplay.ToString();
                return;
            }

            // GPS altitude appears only on alternate phases and only in flight with a GPS value;
            // otherwise "PROG" is shown.
            if (FlightPhaseManager.Instance.IsInFlight && mDisplayingGPSInsteadOfPressureAltitude && GPS.Instance.Altitude.HasValue)
            {
                toDisplay = GPS.Instance.Altitude.Value;
                text = toDisplay.ToString() + " (GPS)";
            }
            else
                text = "PROG";

            // The flip happens after the text is chosen, so the new phase shows on the next call,
            // at most once per 2500 ms.
            if (Time.ApplicationTime > mNextTimeToFlickerPressureAltitudeIsFeed)
            {
                mNextTimeToFlickerPressureAltitudeIsFeed = Time.ApplicationTime + Time.FromMilliseconds(2500);

                mDisplayingGPSInsteadOfPressureAltitude = !mDisplayingGPSInsteadOfPressureAltitude;
            }
        } // meth

        //--------------------------------------------------------------------------------------------
        //
        private bool mPressureAltitudeIsNull = true;

        //--------------------------------------------------------------------------------------------
        //
        private bool mDisplayingGPSInsteadOfPressureAltitude;

        //--------------------------------------------------------------------------------------------
        //
        private Time mNextTimeToFlickerPressureAltitudeIsFeed;

        //--------------------------------------------------------------------------------------------
        //
        private string mInstrumentName = "Data Source Feed";

        //--------------------------------------------------------------------------------------------
        //
        public override string InstrumentName
        {
            // The name stays fixed, while LabelText changes with mInstrumentName.
            get { return "Data Source Feed"; }
        }

        //--------------------------------------------------------------------------------------------
        //
        public override string LabelText
        {
            get 
            {
                return mInstrumentName;
            }
        }

        //--------------------------------------------------------------------------------------------
        //
        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }

        //--------------------------------------------------------------------------------------------
        //
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);

            // A dialog appears only when the last refresh found no regular altitude. Its wording
            // depends on whether the current report's pressure altitude is null.
            if (!mPressureAltitudeIsNull)
                return;

            string feedSource = "GPS FEED";

            Altitude pressureAltitude = OwnshipReport.Current.PressureAltitude;

            if(pressureAltitude.IsNull)
            {
                iMessageBox.ShowModal(null, "Vertical altitude guidance is being provided by " + feedSource, "lorriRo Vertical Navigation Tool", iMessageBox.Buttons.OK);
            }
            else
            {
                iMessageBox.ShowModal(null, "Vertical altitude guidance is being provided from pressure sensor data." + feedSource, "lorriRo Vertical Navigation Tool", iMessageBox.Buttons.OK);
            }
        }
    }
}
