using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using lorriRo;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// NMEA from a GPS reaches the GPS's parser through the GPS's own raw-log port (the
	/// "ms:sentence" playback file it reads on each map render, named before the start: Device.Start).
	/// A serial GPS port can't be given
	/// here: Connect opens only names the system's port list holds. The sentence types the parser
	/// tells apart (RMC, GGA, GSA, GSV) are hidden strings whose markers never equal a real type,
	/// so no fix is decoded from NMEA; the test checks what arrives, not a fix.
	/// </summary>
	[TestCaseOrderer("Esectional.Devices.Tests.GpsTests+ByName", "Esectional.Devices.Tests")]
	public class GpsTests
	{
		/// <summary>What the GPS's playback file holds from the start, each at time 0.</summary>
		internal static readonly string[] Sentences =
		{
			"$GPRMC,123519.00,A,4730.0000,N,12215.0000,W,120.0,90.0,121226,15.6,E,D*7C",
			"$GPGGA,123519.00,4730.0000,N,12215.0000,W,2,05,0.9,1066.8,M,-17.0,M,,*5A",
		};

		[Fact]
		public void NmeaSentencesFromThePlaybackPortReachTheParser()
		{
			Device.OnUiThread(() =>
			{
				var gps = Device.Services.GpsSource;
				var seen = new List<string>();
				GPS.GpsDataReceivedEventHandler onData = s => seen.Add(s);
				gps.GpsDataReceived += onData;
				try
				{
					// The GPS plays its file: the lines whose time has come are read on the next map render.
					Assert.True(gps.IsConnected);
					var rendered = (Action<Map>)typeof(Map).GetField("MapRendered", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
					rendered(null);

					Assert.Equal(Sentences, seen);
				}
				finally
				{
					gps.GpsDataReceived -= onData;
				}
			});
		}

		/// <summary>
		/// The port chooser (the ADS-B setup screen's button opens it) lists the system's serial
		/// ports; the one picked becomes the GPS's port and the port the display state keeps (saved
		/// on the next tick) for the next start.
		/// </summary>
		[Fact]
		public void PickedPortBecomesTheGpsPort()
		{
			Device.OnUiThread(() =>
			{
				var services = Device.Services;
				// As the setup screen's button (AdsbSetupForm.ShowGpsPorts) makes it; its modal wait
				// returns at once here, so the form is shown on its own to be picked from.
				var form = new GpsPortForm(AppState.MainForm);
				form.Show();
				try
				{
					// The port list (a SelectableList, a WPF canvas the tests don't reference): the
					// last port is picked, as a tap on it selects it.
					dynamic list = form.ContentPanel;
					int count = list.items.Count;
					Assert.True(count > 0, "no serial port on this machine");
					string port = list.items[count - 1].Value;
					list.SelectedIndex = count - 1;

					Assert.Equal(port, services.GpsSource.PortName);
					Assert.Equal(port, AppState.DisplayState.GpsPort);
				}
				finally
				{
					form.Close();
					services.GpsSource.Disconnect();
				}
			});
		}

		/// <summary>
		/// The playback port reads only while the GPS has never had a serial port, so the port
		/// chooser's test comes second.
		/// </summary>
		public class ByName : ITestCaseOrderer
		{
			public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
			{
				return testCases.OrderBy(t => t.TestMethod.Method.Name);
			}
		}
	}
}
