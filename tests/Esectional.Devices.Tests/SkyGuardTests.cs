using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lorriRo.Adsb;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// The SkyGuard transceiver reports its state (registration, squawk, code) in its ADS-B stream;
	/// a squawk change goes to it over UDP once it reports in, and it answers with an ACK and its
	/// new state. The transceiver is the test, on 127.0.0.1 (TransceiverAddress).
	/// </summary>
	public class SkyGuardTests
	{
		static byte[] Status(string squawk)
		{
			var m = new byte[25];
			m[0] = (byte)MessageType.SkyGuardTWX;
			m[7] = 1;
			Encoding.ASCII.GetBytes("N12345  ").CopyTo(m, 10);
			Encoding.ASCII.GetBytes(squawk).CopyTo(m, 18);
			m[22] = 0xA1; m[23] = 0xB2; m[24] = 0xC3;
			return Gdl90.Frame(m);
		}

		[Fact]
		public void TransceiverStatusIsDecodedAndASquawkChangeIsSentAndAcknowledged()
		{
			var services = Device.Services;
			var adsbPort = new UDPSerialPort(43211);
			SerialDeviceControllerMediator.Instance.OnPortHandled(adsbPort, services.AdsbSerialController);
			SkyGuardTWXController.TransceiverAddress = "127.0.0.1";
			string received = null;
			var done = false;
			var transceiver = new Thread(() =>
			{
				using (var updates = new UdpClient(new IPEndPoint(IPAddress.Loopback, 2000)))
				using (var stream = new UdpClient())
				{
					updates.Client.ReceiveTimeout = 100;
					string squawk = "1200";
					while (!done)
					{
						var status = Status(squawk);
						stream.Send(status, status.Length, "127.0.0.1", 43211);
						try
						{
							var remote = new IPEndPoint(IPAddress.Any, 0);
							var update = updates.Receive(ref remote);
							received = Encoding.ASCII.GetString(update);
							squawk = received.Substring(14, 4);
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

				var wanted = SkyGuardTWXController.CurrentTransceiverState.Copy();
				wanted.SquawkCode = "4321";
				Assert.True(SkyGuardTWXController.UpdateTransceiverStandardMethod(wanted, false));
				Assert.Contains("N12345  4321", received);
				Assert.True(Device.Within(2000, () => SkyGuardTWXController.CurrentTransceiverState.SquawkCode == "4321"));
			}
			finally
			{
				done = true;
				transceiver.Join();
				Device.ReleaseAdsb();
			}
		}
	}
}
