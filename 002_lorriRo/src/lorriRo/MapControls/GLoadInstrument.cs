/*
 * Shows the current G load as map instrument text and, when clicked, a message with the recorded
 * maximum and minimum G. Both texts are read from Globals.Flight each time, and ForcedRefreshMills
 * is set to 150 after base initialization.
 */
namespace lorriRo.MapControls
{
	public class GLoadInstrument : InstrumentControl
	{
		public override void InitializeControl()
		{
			base.InitializeControl();

			ForcedRefreshMills = 150;
		}


		public override void GetInstrumentText(ref string text, ref string subText)
		{
			if (Globals.Flight.GLoad is float c)
			{
				// Positive readings are shown as they are and the rest are negated under a
				// Negative label, so -1.5 reads "Negative G 1.50G"; zero also takes the negative
				// branch.
				if (c > 0f)
					text = "Positive G " + c.ToString("0.00G");
				else
					text = "Negative G " + (-c).ToString("0.00G");
				return;
			}

			text = "No Accelerometer";
		}


		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			var text = "";
			base.OnClick(reason, mapControl, x, y);

			if (MapOverlayManager.IsDemoMode)
				return;

			// The minimum is listed only when a maximum exists; with neither, the box is shown
			// with empty text. Demo mode returns before any box.
			if (Globals.Flight.MaxGLoad != null)
			{
				text = "Max G-Force to " + Globals.Flight.MaxGLoad.Value.ToString("0.00G") + ".\r\n";
				if (Globals.Flight.MinGLoad != null)
					text += "Min G-Force to " + Globals.Flight.MinGLoad.Value.ToString("0.00G") + ".\r\n";
			}

			iMessageBox.ShowModal(null, text, "Reset G-Meter", iMessageBox.Buttons.OK);
		}

		public override string InstrumentName => "G Meter";

		public override string LabelText => "G Meter";

		public override bool IsRelevant => true;
	}
}
