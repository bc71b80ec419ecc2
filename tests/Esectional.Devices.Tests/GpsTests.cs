using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using lorriRo;
using Xunit;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// NMEA from a GPS reaches the GPS's parser through the GPS's own raw-log port (the
	/// "ms:sentence" playback file it reads on each map render). A serial GPS port can't be given
	/// here: Connect opens only names the system's port list holds. The sentence types the parser
	/// tells apart (RMC, GGA, GSA, GSV) are hidden strings whose markers never equal a real type,
	/// so no fix is decoded from NMEA; the test checks what arrives, not a fix.
	/// </summary>
	public class GpsTests
	{
		[Fact]
		public void NmeaSentencesFromThePlaybackPortReachTheParser()
		{
			var gps = Device.Services.GpsSource;
			string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			var lines = new[]
			{
				"$GPRMC,123519.00,A,4730.0000,N,12215.0000,W,120.0,90.0,121226,15.6,E,D*7C",
				"$GPGGA,123519.00,4730.0000,N,12215.0000,W,2,05,0.9,1066.8,M,-17.0,M,,*5A",
			};
			File.WriteAllLines(file, new[] { "0:" + lines[0], "0:" + lines[1] });
			var seen = new List<string>();
			GPS.GpsDataReceivedEventHandler onData = s => seen.Add(s);
			gps.GpsDataReceived += onData;
			GPS.RawPlaybackFile = file;
			try
			{
				Assert.True(gps.Connect());
				var rendered = (Action<Map>)typeof(Map).GetField("MapRendered", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				rendered(null);

				Assert.Equal(lines, seen);
			}
			finally
			{
				gps.GpsDataReceived -= onData;
				GPS.RawPlaybackFile = null;
				File.Delete(file);
			}
		}
	}
}
