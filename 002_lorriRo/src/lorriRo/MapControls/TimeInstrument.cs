/*
 * Shows the current local clock time as an instrument that is always relevant.
 */
namespace lorriRo.MapControls
{
    public class TimeInstrument : InstrumentControl
    {
		#region InstrumentControl Members

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            // Only the text is set; the subtext is left as it was passed in.
            text = Time.Now.ToString("HH:mm", AppState.DateFormat);
        }

        public override string InstrumentName
        {
            get { return "time"; }
        }

        public override string LabelText
        {
            get { return "Local time"; }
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
