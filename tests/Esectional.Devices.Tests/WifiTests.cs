using lorriRo.Adsb.Messages;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// A Wi-Fi receiver (the GDL90 stand-in sending to UDP 4000) found by the ADS-B controller's
	/// auto-detect, the brand a new install starts with.
	/// </summary>
	public class WifiTests
	{
		[Fact]
		public void AutoDetectOpensTheUdpReceiversAndTakesTheOneThatAnswers()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				var receiver = Device.StandIn("gdl90_device.py", "--udp 127.0.0.1:4000 --seconds 30");
				try
				{
					Device.RestartAdsb();
					Assert.True(Device.Within(10000, () => TrafficReport.ExistingReports.ContainsKey(0xAB0000)), "no receiver found over Wi-Fi");
					Assert.Equal(AdsbController.ConnectionStatusENUM.UDP, services.AdsbSerialController.ConnectionStatus);
					Assert.Equal(4000, lorriRo.Adsb.AdsbDevice.ActivePortNumber);
				}
				finally
				{
					Device.Stop(receiver);
					Device.ReleaseAdsb();
				}
			});
		}
	}
}
