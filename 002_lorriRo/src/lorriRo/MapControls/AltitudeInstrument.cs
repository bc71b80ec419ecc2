/*
 * Supplies the altitude readout for an instrument control: the displayed altitude in feet with
 * digit grouping, or dashes when the value is unusable. The instrument always reports itself as
 * relevant.
 */
namespace lorriRo.MapControls
{
    public class AltitudeInstrument : InstrumentControl
    {
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            var a = AppContext.AircraftStatus.Altitude_Displayed;
            // Invalid readings and values at or below -5000 feet both show "---". With comma
            // grouping, 12500 formats as "12,500", and subText is left unchanged.
            if (a.IsValid && a.Feet > -5000)
                text = (a.Feet).ToString("#,#0");
            else
                text = "---";
        }

        public override string InstrumentName
        {
            get { return "Alt"; }
        }

        public override string LabelText
        {
            get { return "Altitude"; }
        }

        public override bool IsRelevant
        {
            get { return true; }
        }
    }
}
