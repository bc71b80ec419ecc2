using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using lorriRo.Adsb.Dynon;
using lorriRo.Adsb.Messages;
using lorriRo.SerialDevices;
using Solrator;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// Dynon SkyView over its Wi-Fi link: the code pushes its stream configuration to the
	/// display's transaction server (TCP 64099) and takes GPS, attitude and GDL90 traffic from the
	/// display's broadcasts (UDP 8384). The display is the test, on 127.0.0.1; the code takes its address
	/// from the first broadcast's sender.
	/// </summary>
	public class DynonTests
	{
		[Fact]
		public void SkyViewConfigurationGoesOverTcpAndBroadcastsComeInOverUdp()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				PB_StreamConfig pushed = null;
				var server = new TcpListener(IPAddress.Loopback, 64099);
				server.Start();
				var display = new Thread(() =>
				{
					try
					{
						using (var client = server.AcceptTcpClient())
						using (var stream = client.GetStream())
						{
							var reader = new BinaryReader(stream);
							var request = PB_Data_TransactionRequest.Parser.ParseFrom(reader.ReadBytes(IPAddress.NetworkToHostOrder(reader.ReadInt32())));
							int length = IPAddress.NetworkToHostOrder(reader.ReadInt32());
							reader.ReadInt32(); // block CRC-32
							if (request.TransactionRequestType == PB_TransactionRequestType.TransactionRequestTypeStreamConfigPush)
								pushed = PB_StreamConfig.Parser.ParseFrom(reader.ReadBytes(length));
							var reply = new PB_Data_TransactionReply { TransactionReplyType = PB_TransactionReplyType.TransactionReplyTypeSuccess }.ToByteArray();
							var writer = new BinaryWriter(stream);
							writer.Write(IPAddress.HostToNetworkOrder(reply.Length));
							writer.Write(reply);
						}
					}
					catch (SocketException) { }
				});
				display.Start();
				try
				{
					// A new install's brand, auto-detect: the controller listens for the display's
					// broadcasts among the receivers' ports and takes the display's once one parses.
					Device.RestartAdsb();

					var gps = new PB_BcastMsg { MsgType = PB_BcastMsgType.BcastMsgTypeDataGps, DataGps = new PB_Data_GPS { Valid = true, Geo = new PB_Data_GeoPoint { Lat = 45.5f, Lon = -122.75f }, AltM = 1000, GndSpdKts = 100, GndTrkDegt = 270 } }.ToByteArray();
					var attitude = new PB_BcastMsg { MsgType = PB_BcastMsgType.BcastMsgTypeDataAdahrs, DataAdahrs = new PB_Data_ADAHRS { PitchValid = true, PitchDeg = 4.2f, RollValid = true, RollDeg = 10.4f } }.ToByteArray();
					var adsb = new PB_BcastMsg { MsgType = PB_BcastMsgType.BcastMsgTypeDataAdsb, DataAdsb = new PB_Data_ADSB { RawData = ByteString.CopyFrom(Gdl90.Frame(Gdl90.Report(20, 0x40506, 45.6, -122.8, 3000, 90, 0, "DYN1"))) } }.ToByteArray();
					using (var udp = new UdpClient())
					{
						// Detection takes up to about 12 s by the program's own waits: 1.2 s before its first
						// pass, up to 5 s for the listener's first datagram, then two 3.1 s listens (the
						// detector's check and the binding).
						Assert.True(Device.Within(15000, () =>
						{
							udp.Send(gps, gps.Length, "127.0.0.1", DynonController.DynonUdpPort);
							udp.Send(attitude, attitude.Length, "127.0.0.1", DynonController.DynonUdpPort);
							udp.Send(adsb, adsb.Length, "127.0.0.1", DynonController.DynonUdpPort);
							return Device.Within(300, () => TrafficReport.ExistingReports.ContainsKey(0x40506) && Math.Abs(OwnshipReport.Current.Location.Latitude.Degrees - 45.5) < 1e-3 && services.Gyro.Pitch == 4);
						}), "SkyView broadcasts not decoded");
					}
					Assert.Equal(-122.75, OwnshipReport.Current.Location.Longitude.Degrees, 3);
					Assert.Equal(45.6, TrafficReport.ExistingReports[0x40506].Location.Latitude.Degrees, 3);
					// The display's roll is stored with the opposite sign.
					Assert.Equal(-10, services.Gyro.Roll);
					Assert.True(display.Join(3000));
					Assert.NotNull(pushed);
					Assert.Equal(5f, pushed.AdahrsFreqHz);
					Assert.Equal(1f, pushed.AdsbOn);
				}
				finally
				{
					Device.ReleaseAdsb();
					server.Stop();
				}
			});
		}
	}
}
