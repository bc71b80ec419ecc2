/*
 * Adds an instrument that switches EFIS mode on and off. A normal click toggles EfisMode. A click
 * while configuring asks through a modal Yes/No box whether to remove the instrument, and only on
 * Yes does it hand the click point to the 3D settings UI.
 */
using System;
using System.Drawing;
using System.Linq;
using lorriRo.MapControls;
using lorriRo.Vision3D;

namespace lorriRo.Vision3D
{
	public class EfisToggle : InstrumentControl
	{
		public InstrumentType Type => InstrumentType.EfisToggle;

		public override string InstrumentName => Type.ToString();

		/// <summary>
		/// The label names the mode the next click switches to, so it reads "Standard PFD" while
		/// EFIS is active.
		/// </summary>
		public override string LabelText => EfisMode.IsActive ? "Standard PFD" : "EFIS";

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			text = "ToggleEFIS";
		}

		public override bool IsRelevant => true;

		public override void OnClickInConfig(Point mouseLoc)
		{
			ConfirmRemoveInstrument(mouseLoc);
		}

		private void ConfirmRemoveInstrument(Point mouseLoc)
		{
			if (iMessageBox.ShowModal(null, "Do you want to remove this instrument from the sim?", "EFIS Instrument",
				    iMessageBox.Buttons.YesNo, "Yes", "No") == iDialogResult.Yes)
			{
				Settings3D.UI.ConfigureSettings(mouseLoc, false);
			}
		}

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			if (!EfisMode.IsActive)
			{
				EfisMode.Instance.Activate();
			}
			else
			{
				EfisMode.Instance.Deactivate();
			}
		}
	}
}
