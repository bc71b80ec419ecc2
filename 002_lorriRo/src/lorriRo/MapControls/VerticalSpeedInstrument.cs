/*
 * Shows GPS vertical speed in feet per minute as an instrument readout, or dashes when no value is
 * available.
 */
namespace lorriRo.MapControls
{
    public class VerticalSpeedInstrument : InstrumentControl
    {
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            int? vsi = AppState.Gps.VerticalSpeedFPM;
            if (vsi.HasValue)
            {
                // Only positive values get an explicit "+", e.g. 500 becomes "+500"; negative
                // values already carry their sign from ToString, and zero gets no sign.
                text = (vsi > 0 ? "+" : "");

                text += vsi.ToString();

                subText = "FPM";
            }
            else
            {
                // subText keeps whatever value was passed in.
                text = "-----";
            }
        }

        #region Data relating to color, text, and other info about the readout.

        public override string InstrumentName
        {
            get
            {
                return "Vert Speed";
            }
        }

        public override string LabelText
        {
            get
            {
                return "VS";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }

        #endregion
    }
}
