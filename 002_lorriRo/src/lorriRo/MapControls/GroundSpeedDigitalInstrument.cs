/*
 * Shows Globals.Flight.Speed as a digital instrument, formatted by the inherited GetSpeedText.
 */
namespace lorriRo.MapControls
{
	public class GroundSpeedDigitalInstrument : InstrumentControl
	{
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			GetSpeedText(Globals.Flight.Speed, ref text, ref subText);
		}

		public override string InstrumentName => "Ground Speed";

		public override string LabelText => "GSPD";

		public override bool IsRelevant => true;
	}
}
