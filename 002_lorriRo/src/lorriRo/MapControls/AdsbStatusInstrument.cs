/*
 * Turns the active ADS-B device's message timing into a one-line status for a map instrument, and
 * opens a device dialog or a transceiver popup when it is clicked. GetInstrumentText calls
 * AdsbStatus, which uses GetADSBSimpleStatus to pick a coarse state and then chooses the text. The
 * state and text are cached in previousADSBSimpleStatus and latest. AdsbStatus also records
 * whether the connected device is the SkyGuard transceiver brand, and OnClick later reads that
 * flag to choose its action.
 */
using System.Drawing;
using lorriRo.Adsb;
using lorriRo.Alerting;
using lorriRo.Application;
using lorriRo.MapControls;
using lorriRo.SerialDevices;
namespace lorriRo.MapControls {
	public class AdsbStatusInstrument : InstrumentControl {

		public enum ADSBSimpleStatus {
			NotFound,
			NoHeartbeat,
			TowerLost,
			TowerIdle,
			Receiving
		}
		public enum ADSBStatusClickResult {
			ConnectedDevicesDialog,
			ControlPanel,
			Squawk
		}
		/// <summary>
		/// Holds the state from the previous refresh. AdsbStatus compares against it before
		/// GetInstrumentText overwrites it, so that order of calls must be kept for changes to be
		/// seen.
		/// </summary>
		ADSBSimpleStatus previousADSBSimpleStatus;
		ADSBStatusClickResult adsbStatusClickResult;
		bool connectedDeviceIsSkyGuardTX_VX;
		string latest = "";
		/// <summary>
		/// Despite its name, this holds the application time at which the simple state last
		/// changed, not the time of the last received message.
		/// </summary>
		Time timeOfLastReceivedMessage = Time.ApplicationTime;

		public AdsbStatusInstrument() {
			Clickable = true;
		}

		/// <summary>
		/// Has side effects beyond its return value: it refreshes the brand flag and the click
		/// result, and restarts the timer on a state change. With no active device, or a device
		/// without an underlying ADS-B device, it reports NotFound and clears the brand flag.
		/// </summary>
		string AdsbStatus(out ADSBSimpleStatus adsbSimpleStatus) {
			AdsbController device = AdsbController.GetActiveDevice();
			if (device == null || device._adsbDevice == null) {
				connectedDeviceIsSkyGuardTX_VX = false;
				adsbSimpleStatus = ADSBSimpleStatus.NotFound;
				adsbStatusClickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
				return "Not Found";
			}
			AdsbDevice adsbDevice = device._adsbDevice;
			connectedDeviceIsSkyGuardTX_VX = adsbDevice.ConnectedAdsbType == lorriRo.Application.Settings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver;

			// The chained assignment fills both the out parameter and a local copy that the
			// branches below test.
			ADSBSimpleStatus tempADSBSimpleStatus = adsbSimpleStatus = GetADSBSimpleStatus(adsbDevice);
			if (tempADSBSimpleStatus != previousADSBSimpleStatus)
				timeOfLastReceivedMessage = Time.ApplicationTime;
			if (tempADSBSimpleStatus == ADSBSimpleStatus.NoHeartbeat) {
				adsbStatusClickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
				return "Check ADSB Device";
			}
			else if (tempADSBSimpleStatus == ADSBSimpleStatus.TowerLost) {
				adsbStatusClickResult = connectedDeviceIsSkyGuardTX_VX ? ADSBStatusClickResult.ControlPanel : ADSBStatusClickResult.ConnectedDevicesDialog;
				return "No TOWER Messages";
			}
			else if (tempADSBSimpleStatus == ADSBSimpleStatus.TowerIdle) {
				adsbStatusClickResult = connectedDeviceIsSkyGuardTX_VX ? ADSBStatusClickResult.ControlPanel : ADSBStatusClickResult.ConnectedDevicesDialog;
				return "TOWER Messages Idle";
			}
			else if (connectedDeviceIsSkyGuardTX_VX &&	(Time.ApplicationTime - timeOfLastReceivedMessage).Milliseconds > 30000) {
				if (!SkyGuardTWXController.CurrentTransceiverState.TransmitterEnabled)	{
					adsbStatusClickResult = ADSBStatusClickResult.ControlPanel;
					return "TX Disabled";
				}
				else if (SkyGuardTWXController.CurrentTransceiverState.SquawkCode != "") {
					adsbStatusClickResult = ADSBStatusClickResult.Squawk;
					return SkyGuardTWXController.CurrentTransceiverState.SquawkCode;
				}
				else {
					adsbStatusClickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
				}
				return "No Status";
			}
			else {
				if (connectedDeviceIsSkyGuardTX_VX) {
					adsbStatusClickResult = ADSBStatusClickResult.ControlPanel;
				}
				else {
					adsbStatusClickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
				}
				return "Receiving";
			}
		}
		/// <summary>
		/// The heartbeat check comes first, so a silent device reports NoHeartbeat even if its last
		/// TOWER message was recent.
		/// </summary>
		ADSBSimpleStatus GetADSBSimpleStatus(AdsbDevice device) {
			//
			// If no message has been received, then we're not getting a 1sec heartbeat from the adsb device
			//
			var timeSinceTheLastMessage = Time.ApplicationTime - device.GetLastMessageDateTime();
			if (timeSinceTheLastMessage.Milliseconds > 15000)
				return ADSBSimpleStatus.NoHeartbeat;
			Time timeSinceTheLastTOWERMessage = Time.ApplicationTime - device.GetLastTowerMessageDateTime();
			//
			// If no TOWER messages have been received, then the tower is lost or idle
			//
			if (timeSinceTheLastTOWERMessage > AdsbAlert.IdleTimeThreshold) {
				// The signal-lost threshold is tested only inside the idle branch. A gap must
				// exceed IdleTimeThreshold before it can be reported as TowerLost.
				if (timeSinceTheLastTOWERMessage > AdsbAlert.SignalLostTimeThreshold)
					return ADSBSimpleStatus.TowerLost;
				return ADSBSimpleStatus.TowerIdle;
			}
			else //we are receiving TOWER messages
				return ADSBSimpleStatus.Receiving;
		}
		/// <summary>
		/// Sets IsDirty, logs and updates the cache only when the state or the text differs from
		/// the previous refresh. Unchanged refreshes just return the cached text, and subText is
		/// never set.
		/// </summary>
		public override void GetInstrumentText(ref string text, ref string subText) {
			ADSBSimpleStatus adsbSimpleStatus;
			string statusText = AdsbStatus(out adsbSimpleStatus);
			if (adsbSimpleStatus != previousADSBSimpleStatus || statusText != latest) {
                Log.Info("Setting from {0} to {1}, latest is {2} statusText {3}", previousADSBSimpleStatus, adsbSimpleStatus, latest, statusText);
                IsDirty = true;
				latest = statusText;
				previousADSBSimpleStatus = adsbSimpleStatus;
			}
			text = latest;
		}
		public override string InstrumentName => "ADSB Status";
		public override bool IsRelevant => true;
		public override string LabelText => "ADSB";
		/// <summary>
		/// Forwards the selected item's data string, such as "Yes" or "Cancel", to the app settings
		/// squawk handler.
		/// </summary>
		void OnSquawkMenuItemSelected(Coordinate coordinate, System.Drawing.Point point, string data) {
			AppServices.AppSettings.HandleSquawkMenuCommand(data);
		}
		void OnTransmitterControlsSelected(Coordinate coordinate, System.Drawing.Point point, object data) {
			AppServices.AppSettings.ShowTransceiverControlPanel(AppState.MainForm);
		}
		/// <summary>
		/// The brand flag comes from the most recent text refresh, so the click action follows the
		/// last status that was shown. In instrument configuration mode, only the base click
		/// handling runs.
		/// </summary>
		public override void OnClick(string reason, MapControl mapControl, int x, int y) {
			base.OnClick(reason, mapControl, x, y);
			if (AppState.IsInstrumentConfigMode)
				return;
			if (connectedDeviceIsSkyGuardTX_VX) {
				PopupMenu popupMenu = new PopupMenu("Squawk Popup Menu", Coordinate.Null, new System.Drawing.Point(x, y), AppState.MainForm);
				popupMenu.AddItem("Emergency Squawk " + SkyGuardTWXController.CurrentTransceiverState.SquawkCode + "?", null, "Yes", OnSquawkMenuItemSelected);
				popupMenu.AddItem("Turn Transmitter On?", null, "Yes", OnSquawkMenuItemSelected);
				popupMenu.AddItem("Transmitter Controls", null, OnTransmitterControlsSelected);
				popupMenu.AddItem("Cancel Squawk?", null, "Cancel", OnSquawkMenuItemSelected);
				popupMenu.AddItem("Turn Transmitter Off?", null, "Yes", OnSquawkMenuItemSelected);
				popupMenu.Show();
			}
			else {
				AppServices.AppSettings.ShowConnectedDevicesDialog(AppState.MainForm);
			}
		}
	}
}
