using System;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using lorriRo;
using lorriRo.MapControls;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// The ADS-B status screen, opened from the ADS-B status tile, lights its packet light green
	/// once enough frames with good CRCs have come in from the receiver.
	/// </summary>
	public class StatusTests
	{
		[Fact]
		public void PacketLightTurnsGreenOnGoodFrames()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				try
				{
					// Auto-detect (a new install's brand) finds the receiver on UDP 4000.
					Device.RestartAdsb();
					var bytes = AdsbTransportTests.Stream(0x70809);
					using (var udp = new UdpClient())
					{
						Assert.True(Device.Within(8000, () => { udp.Send(bytes, bytes.Length, "127.0.0.1", 4000); return Device.Within(300, () => lorriRo.Adsb.Messages.TrafficReport.ExistingReports.ContainsKey(0x70809)); }), "receiver not found");
						for (int i = 0; i < 12; i++)
							udp.Send(bytes, bytes.Length, "127.0.0.1", 4000);
					}

					new AdsbStatusInstrument().OnClick("test", null, 10, 10);
					var form = FormBase.OpenForms.OfType<AdsbStatusForm>().Single();
					try
					{
						var green = (Bitmap)typeof(AdsbStatusForm).GetField("greenBitmap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
						var packets = (ImageLayer2)typeof(AdsbStatusForm).GetField("_indicatorPackets", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
						Assert.NotNull(green);
						// The screen's 250 ms timer redraws the lights. Its ticks come through the message
						// loop, which would also run the master timer's tick (the program's other timers),
						// so what the screen's tick calls is called here.
						var tick = typeof(AdsbStatusForm).GetMethod("OnTimerTick", BindingFlags.NonPublic | BindingFlags.Instance);
						Assert.True(Device.Within(3000, () => { tick.Invoke(form, new object[] { null, EventArgs.Empty }); return packets.ImageBitmap == green; }), "packet light not green");
					}
					finally
					{
						form.Close();
					}
				}
				finally
				{
					Device.ReleaseAdsb();
				}
			});
		}
	}
}
