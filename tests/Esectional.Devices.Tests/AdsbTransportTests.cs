using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// A receiver's stream (heartbeat, ownship, one traffic target, a FIS-B uplink with a DLAC
	/// text product) fed over a serial line and over UDP to the port the ADS-B controller hands
	/// the device; the device's decode loop fills traffic, ownship and the uplink's products.
	/// </summary>
	public class AdsbTransportTests
	{
		internal static byte[] Stream(int trafficAddress)
		{
			return Gdl90.Concat(
				Gdl90.Frame(0x00, 0x81, 0x00, 0, 0, 0, 0),
				Gdl90.Frame(Gdl90.Report(10, 0xA1B2C3, 47.5, -122.25, 3500, 120, 90, "N12345")),
				Gdl90.Frame(Gdl90.Report(20, trafficAddress, 47.6, -122.3, 4500, 140, 180, "TFC1")),
				Gdl90.Frame(Gdl90.Uplink(47.4, -122.2, Gdl90.InfoFrame((int)ProductId.Dlac, 12, 30, Gdl90.Dlac("METAR KSEA 121253Z 18010KT")))));
		}

		[Theory]
		[InlineData("serial")]
		[InlineData("udp")]
		public void DeviceDecodesTrafficOwnshipAndUplinkFromThePort(string transport)
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				var device = services.AdsbHardware;
				var texts = new List<string>();
				device.DlacReceived += t => { lock (texts) texts.Add(t); };
				int address = transport == "serial" ? 0x10203 : 0x20304;
				int frames = AdsbDevice.Stats.FramesReceived;
				Pty pty = null;
				try
				{
					var bytes = Stream(address);
					if (transport == "serial")
					{
						pty = new Pty();
						var sending = true;
						var receiver = new Thread(() => { while (sending) { pty.Send(bytes); Thread.Sleep(250); } });
						receiver.Start();
						try
						{
							// The receiver plugged in (a USB serial port): the scan samples it and hands it on.
							Device.RestartAdsb(pty);
							Assert.Equal("/dev/ttyUSB0", device.SerialPort.PortName);
							Assert.True(Device.Within(3000, () => TrafficReport.ExistingReports.ContainsKey((uint)address) && texts.Count > 0), "serial: nothing decoded");
						}
						finally
						{
							sending = false;
							receiver.Join();
						}
					}
					else
					{
						// A new install's brand, auto-detect: the controller listens on each receiver's
						// UDP port and takes the one whose bytes parse.
						Device.RestartAdsb();
						using (var udp = new UdpClient())
						{
							Device.Within(4000, () => { udp.Send(bytes, bytes.Length, "127.0.0.1", 4000); return Device.Within(300, () => TrafficReport.ExistingReports.ContainsKey((uint)address)); });
						}
						Assert.Equal(4000, AdsbDevice.ActivePortNumber);
					}

					Assert.True(Device.Within(3000, () => TrafficReport.ExistingReports.ContainsKey((uint)address) && texts.Count > 0), transport + ": nothing decoded; last decode error: " + AdsbDevice.Stats.LastException);
					var traffic = TrafficReport.ExistingReports[(uint)address];
					Assert.Equal(47.6, traffic.Location.Latitude.Degrees, 3);
					Assert.Equal(-122.3, traffic.Location.Longitude.Degrees, 3);
					Assert.Equal(47.5, OwnshipReport.Current.Location.Latitude.Degrees, 3);
					Assert.Equal(-122.25, OwnshipReport.Current.Location.Longitude.Degrees, 3);
					Assert.True(AdsbDevice.Stats.FramesReceived > frames);
					lock (texts)
						Assert.StartsWith("METAR KSEA 121253Z 18010KT", texts[0]);
				}
				finally
				{
					Device.ReleaseAdsb();
					if (pty != null)
						pty.Dispose();
				}
			});
		}
	}
}
