using System.IO;
using System.Net.Sockets;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// A live ADS-B stream recorded by the device's logger and played back into the device as the
	/// setup screen starts it; and a raw capture replayed through the file-based port.
	/// </summary>
	public class RecordingTests
	{
		[Fact]
		public void RecordedStreamPlaysBackAndARawCaptureReplaysThroughTheFilePort()
		{
			var services = Device.Services;
			var controller = services.AdsbSerialController;
			string recording;
			try
			{
				SerialDeviceControllerMediator.Instance.OnPortHandled(new UDPSerialPort(4000), controller);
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

			try
			{
				// AdsbSetupForm.StartPlayback, then the port rebound to the controller.
				AdsbStreamPlayback.FilePath = recording;
				AdsbDevice.Playback = new AdsbStreamPlayback();
				AdsbDevice.Playback.Start(1f, int.MaxValue);
				SerialDeviceControllerMediator.Instance.OnPortHandled(new UDPSerialPort(4000), controller);
				Assert.True(Device.Within(5000, () => TrafficReport.ExistingReports.ContainsKey(0x50607)), "recording not played back");
				Assert.True(Device.Within(2000, () => AdsbDevice.Playback == null));
			}
			finally
			{
				Device.ReleaseAdsb();
			}

			string capture = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			File.WriteAllBytes(capture, AdsbTransportTests.Stream(0x60708));
			try
			{
				SerialDeviceControllerMediator.Instance.OnPortHandled(new FileBasedPort(capture, 100000), controller);
				Assert.True(Device.Within(3000, () => TrafficReport.ExistingReports.ContainsKey(0x60708)), "capture not replayed");
			}
			finally
			{
				Device.ReleaseAdsb();
				File.Delete(capture);
			}
		}
	}
}
