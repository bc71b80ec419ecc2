/*
 * Shows the current GPS speed as an instrument that is always relevant.
 */
namespace lorriRo.MapControls
{
    public class SpeedInstrument : InstrumentControl
    {
		#region InstrumentControl Members

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            // Formatting of both the text and the subtext is left to the inherited GetSpeedText
            // helper.
            GetSpeedText(AppState.Gps.Speed, ref text, ref subText);
        }

        public override string InstrumentName
        {
            get { return "speed"; }
        }

        public override string LabelText
        {
            get { return "GPS Speed"; }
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
