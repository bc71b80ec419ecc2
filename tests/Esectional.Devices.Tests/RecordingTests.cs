using System.Drawing;
using System.Net.Sockets;
using System.Reflection;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Application;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// A live ADS-B stream recorded by the device's logger, then played back from the setup
	/// screen's playback menu with another brand selected: the playback switches to the recorded
	/// brand, binds its port and feeds the recording into the device.
	/// </summary>
	public class RecordingTests
	{
		[Fact]
		public void RecordedStreamPlaysBackFromTheSetupScreensMenu()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				var controller = services.AdsbSerialController;
				string recording;
				try
				{
					// A Stratux on Wi-Fi: the mediator's scan has the controller bind the brand's UDP port.
					AppState.AppSettings.SelectedWifiDevice = Settings.Wifi.Brand.Stratux;
					Device.RestartAdsb();
					// The setup menu's recording switch.
					AdsbDevice.ToggleAdsbLogging(true);
					var bytes = AdsbTransportTests.Stream(0x50607);
					using (var udp = new UdpClient())
						Assert.True(Device.Within(3000, () => { udp.Send(bytes, bytes.Length, "127.0.0.1", 4000); return Device.Within(300, () => TrafficReport.ExistingReports.ContainsKey(0x50607)); }));
					recording = AdsbDevice.Recorder.Stream.Name;
					AdsbDevice.ToggleAdsbLogging(false);
				}
				finally
				{
					Device.ReleaseAdsb();
				}
				TrafficReport.ExistingReports.Remove(0x50607);

				// The user goes back to auto-detect and plays the recording from the setup screen's
				// playback menu (its log list hands the chosen file to SelectPlaybackLog).
				AppState.AppSettings.SelectedWifiDevice = Settings.Wifi.Brand.AutoDetect;
				AppServices.AppSettings.ShowSetupDialog(AppState.MainForm);
				try
				{
					typeof(AdsbSetupForm).GetMethod("SelectPlaybackLog", BindingFlags.NonPublic | BindingFlags.Static)
						.Invoke(null, new object[] { Coordinate.Null, Point.Empty, recording });
					Assert.Equal(Settings.Wifi.Brand.Stratux, AppState.AppSettings.SelectedWifiDevice);
					Assert.True(Device.Within(5000, () => TrafficReport.ExistingReports.ContainsKey(0x50607)), "recording not played back");
					Assert.True(Device.Within(4000, () => AdsbDevice.Playback == null));
				}
				finally
				{
					AdsbSetupForm.ActiveInstance?.Close();
					Device.ReleaseAdsb();
					AdsbDevice.IsPlaybackAutoStarted = false;
					AppState.AppSettings.SelectedWifiDevice = Settings.Wifi.Brand.AutoDetect;
					// The brand change asked the port scan for an immediate pass; the scan loop, which
					// doesn't run here, would have made it and set its next time as below.
					SerialDeviceControllerMediator.Instance.SetEarliestTimeToCheckPorts("test done", Time.ApplicationTime);
				}
			});
		}
	}
}
