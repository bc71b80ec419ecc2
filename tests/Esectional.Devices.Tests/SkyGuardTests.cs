using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Application;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// The SkyGuard transceiver reports its state (registration, squawk, code) in its ADS-B stream;
	/// an update from its control panel goes to it over UDP once it reports in, and it answers with an ACK and its
	/// new state. The transceiver is the test, on 127.0.0.1 (the transceiver address setting).
	/// </summary>
	public class SkyGuardTests
	{
		static byte[] Status(string squawk, bool transmitting)
		{
			var m = new byte[25];
			m[0] = (byte)MessageType.SkyGuardTWX;
			m[7] = (byte)(transmitting ? 1 : 0);
			Encoding.ASCII.GetBytes("N12345  ").CopyTo(m, 10);
			Encoding.ASCII.GetBytes(squawk).CopyTo(m, 18);
			m[22] = 0xA1; m[23] = 0xB2; m[24] = 0xC3;
			return Gdl90.Frame(m);
		}

		[Fact]
		public void TransceiverStatusIsDecodedAndAnUpdateIsSentToItsAddressSettingAndAcknowledged()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				// The user's device choice, and the transceiver's address setting: this machine plays
				// the transceiver. The mediator's scan then has the controller bind the brand's port.
				AppState.AppSettings.SelectedWifiDevice = Settings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver;
				AppState.AppSettings.SkyGuardTransceiverAddress = "127.0.0.1";
				Device.RestartAdsb();
				string received = null;
				var done = false;
				var transceiver = new Thread(() =>
				{
					using (var updates = new UdpClient(new IPEndPoint(IPAddress.Loopback, 2000)))
					using (var stream = new UdpClient())
					{
						updates.Client.ReceiveTimeout = 100;
						bool transmitting = true;
						while (!done)
						{
							var status = Status("1200", transmitting);
							stream.Send(status, status.Length, "127.0.0.1", 43211);
							try
							{
								var remote = new IPEndPoint(IPAddress.Any, 0);
								var update = updates.Receive(ref remote);
								received = Encoding.ASCII.GetString(update);
								// Flag, then the update: transmit-enable at 17.
								transmitting = update[18] == 1;
								var ack = Gdl90.Frame((byte)MessageType.SkyGuardTWXACK, 0, 0, 0);
								stream.Send(ack, ack.Length, "127.0.0.1", 43211);
							}
							catch (SocketException) { }
						}
					}
				});
				transceiver.Start();
				try
				{
					Assert.True(Device.Within(3000, () => SkyGuardTWXController.CurrentTransceiverState.SquawkCode == "1200"), "no status decoded");
					Assert.Equal("N12345", SkyGuardTWXController.CurrentTransceiverState.NNumber.Trim());
					Assert.Equal("A1B2C3", SkyGuardTWXController.CurrentTransceiverState.TransponderCode);
					Assert.True(SkyGuardTWXController.CurrentTransceiverState.TransmitterEnabled);

					// What the control panel's transmit button sends (AdsbTransponderForm: a copy of
					// the state with the transmitter switched). The panel's own path,
					// SkyGuardTWXController.UpdateTransceiver, first stops the map's rendering, which
					// the WPF stand-in can't do (its elements have no Dispatcher under Mono), so the
					// standard method it runs is called here.
					var wanted = SkyGuardTWXController.CurrentTransceiverState.Copy();
					wanted.TransmitterEnabled = false;
					// While it waits for the ACK it pumps the message loop, which on the UI thread would
					// also run the master timer's tick (its first run is the expiry check): it runs on a
					// thread of its own here.
					bool sent = false;
					var update = new Thread(() => sent = SkyGuardTWXController.UpdateTransceiverStandardMethod(wanted, false));
					update.Start();
					update.Join();
					Assert.True(sent);
					Assert.Contains("N12345  1200", received);
					Assert.True(Device.Within(2000, () => !SkyGuardTWXController.CurrentTransceiverState.TransmitterEnabled), "transceiver not updated");
				}
				finally
				{
					done = true;
					transceiver.Join();
					Device.ReleaseAdsb();
					AppState.AppSettings.SelectedWifiDevice = Settings.Wifi.Brand.AutoDetect;
				}
			});
		}
	}
}
