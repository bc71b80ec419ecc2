using System.Text;
using System.Threading;
using lorriRo;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// The serial ports the mediator and NMEA output open, each a pseudo-terminal the test plays
	/// the device on.
	/// </summary>
	public class PortTests
	{
		/// <summary>
		/// The scan opens each new port at each rule's line settings, samples it and hands it to
		/// the controller whose rule accepts the bytes: an ADS-B receiver's frames go to the ADS-B
		/// controller, which starts the device on it; an AHRS's attitude sentences go to the gyro,
		/// which reads pitch and roll from it from then on.
		/// </summary>
		[Fact]
		public void ScanHandsEachPortToItsController()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				var mediator = SerialDeviceControllerMediator.Instance;
				using (var receiver = new Pty())
				using (var ahrs = new Pty())
				{
					var sending = true;
					var devices = new Thread(() =>
					{
						while (sending)
						{
							receiver.Send(AdsbTransportTests.Stream(0x30405));
							// Levil AHRS: roll then pitch in tenths of a degree.
							ahrs.Send(Encoding.ASCII.GetBytes("!XDR,-123,87,\r\n"));
							Thread.Sleep(250);
						}
					});
					devices.Start();
					try
					{
						// Both plugged in (USB serial ports, /dev/ttyUSB0 and 1) for the scan.
						Device.RestartAdsb(receiver, ahrs);

						Assert.Contains("/dev/ttyUSB0", mediator.ClaimedPorts);
						Assert.Contains("/dev/ttyUSB1", mediator.ClaimedPorts);
						Assert.Equal("/dev/ttyUSB0", services.AdsbHardware.SerialPort.PortName);
						Assert.Equal(230400, services.AdsbHardware.SerialPort.BaudRate);
						Assert.True(services.AdsbHardware.IsRunning);
						Assert.True(Device.Within(2000, () => services.Gyro.Pitch == 8 && services.Gyro.Roll == 12), "no attitude from the AHRS port");
					}
					finally
					{
						sending = false;
						devices.Join();
						Device.ReleaseAdsb();
						services.Gyro.ReleasePort("test done", "/dev/ttyUSB1");
					}
				}
			});
		}

		/// <summary>
		/// A port set to send NMEA gets the GPS's position once a second as checksummed sentences.
		/// </summary>
		[Fact]
		public void NmeaOutputWritesThePositionToItsPort()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				using (var pty = new Pty())
				{
					var settings = NmeaOutputPortSettings.GetDefaultSettings(pty.Name);
					settings.Mode = NmeaOutputMode.Normal;
					services.NmeaSettingsRepository.Save(settings);
					// A GPS reports its place each second; the GPS takes a far jump once it persists.
					for (int i = 0; i < 3; i++)
						services.GpsSource.SetLocation(Coordinate.FromDegrees(47.5, -122.25));
					services.GpsSource.SetFix(true, "test");
					try
					{
						services.NmeaOutput.Configure();
						string text = pty.ReadUntil("$GPGSA", 3000);

						int start = text.IndexOf("$GPGGA");
						Assert.True(start >= 0, text);
						string gga = text.Substring(start, text.IndexOf('\n', start) - start).TrimEnd('\r');
						Assert.Contains(",4730.0", gga);
						Assert.Contains(",N,12215.0", gga);
						string body = gga.Substring(1, gga.IndexOf('*') - 1);
						Assert.Equal(GPS.NMEAHelper.GetChecksum(body), gga.Substring(gga.IndexOf('*') + 1));
						Assert.Contains("$GPRMC", text);
					}
					finally
					{
						services.NmeaSettingsRepository.Delete(settings);
						services.NmeaOutput.Configure();
					}
				}
			});
		}
	}
}
