/*
 * Shows the aircraft's displayed height above ground as instrument text, putting a word in place
 * of the number near the ground or when the value is invalid; the instrument name and label are
 * both "AGL" and it is always relevant.
 */
using System.Drawing.Drawing2D;

namespace lorriRo.MapControls
{
    public class AltitudeAGLInstrument : InstrumentControl
    {
        //--------------------------------------------------------------------------------------------
        //
        public override void GetInstrumentText(ref string text, ref string subText)  // OVERRIDE
        {
            Altitude agl = AppState.AircraftStatus.AGL_Displayed;
            if (agl.IsValid)
            {
                // Below 250 ft (for example 180 ft) the number is replaced by "GROUND". At 250 ft
                // and above it prints as a whole number with no grouping, for example 3120.
                if (agl.Feet < 250)
                {
                    text = "GROUND";
                }
                else
                {
                    text = agl.Feet.ToString("###0");
                }
            }
            else
            {
                text = "???";
            }
        }

        //--------------------------------------------------------------------------------------------
        //
        public override string InstrumentName
        {
            get { return "AGL"; }
        }

        public override string LabelText
        {
            get
            {
                return "AGL";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }
    } // class
} // ns
