/*
 * Shows the gyro's outside air temperature in °C, or "Not Found" when the gyro reports no value,
 * and leaves subText unchanged.
 */
using lorriRo.Application;
using lorriRo.SerialDevices;
namespace lorriRo.MapControls {
	public class AirTemp : InstrumentControl {
		public override void GetInstrumentText(ref string text, ref string subText) {
			int? oat = GyroController.Instance.OutsideAirTemperature;
			if (oat != null)
				text = oat + " °C";
			else
				text = "Not Found";
		}
		public override string InstrumentName => "Air Temperature";
		public override string LabelText => InstrumentName;
		public override bool IsRelevant => true;
	}
}
