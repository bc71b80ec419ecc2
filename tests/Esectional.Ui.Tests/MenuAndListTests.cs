using System;
using System.Drawing;
using System.IO;
using System.Linq;
using lorriRo;
using lorriRo.Application;
using Xunit;

// The screens share the program's one set of open forms, so the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Map display menus and the filed-plan list, each from the handler that opens it, on the start
// ScreenTests brings up.
public class MenuAndListTests
{
	static MenuAndListTests()
	{
		System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ScreenTests).TypeHandle);
	}

	// Presses the item of the menu showing now whose label starts with text.
	static void Pick(string text)
	{
		var menu = (DetailForm)FormBase.OpenForms.Last();
		ScreenTests.Click(menu, menu.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(text)));
	}

	[Fact]
	public void DistanceRingOpacityUnitAndBearingChoicesApplyFromTheirMenus()
	{
		// Setup menu, map display, distance rings, fixed rings (a fresh device shows the dynamic ring).
		MainMenuController.OpenSetupMenu(new Point(10, 10));
		Pick(StringLookup.Lookup(222580));
		Pick(StringTable.Lookup(222363));
		Pick("Fixed Rings");
		Assert.Equal(Settings.DistanceRingsENUM.FixedRings, AppState.AppSettings.DistanceRings);
		Assert.True(AppState.Map.AirplaneLayer.ShowFixedDistanceRings);
		Assert.False(AppState.Map.AirplaneLayer.ShowDynamicDistanceRings);
		FormBase.OpenForms.Last().Close();

		// Setup menu, display, interface opacity, 25%: an alpha of 64 (a fresh device's is 128).
		MainMenuController.OpenSetupMenu(new Point(10, 10));
		Pick(StringLookup.Lookup(222700));
		Pick(StringTable.Lookup(221431));
		Pick("25%");
		Assert.Equal(64, AppState.AppSettings.FadedAlpha);
		FormBase.OpenForms.Last().Close();

		// Setup menu, main menu, measurement units, kilometers; then octal headings, magnetic.
		AppState.AppSettings.DistanceDisplayMode = Distance.DisplayModeEnum.NauticalMiles;
		AppState.AppSettings.MagneticBearings = false;
		MainMenuController.OpenSetupMenu(new Point(10, 10));
		Pick(StringLookup.Lookup(222654));
		Pick("Measurement Units");
		Pick("Kilometers");
		Assert.Equal(Distance.DisplayModeEnum.Kilometers, AppState.AppSettings.DistanceDisplayMode);
		Pick("Octal Headings");
		Pick("Magnetic Bearings");
		Assert.True(AppState.AppSettings.MagneticBearings);
		FormBase.OpenForms.Last().Close();
	}

	[Fact]
	public void ShowTerrainOnMapIsSavedFromTheElevationHighlightsMenu()
	{
		bool shown = AppState.AppSettings.ShowTerrainOnMap;
		MainMenuController.SettingsMenu_ElevationHighlights(new Point(10, 10));
		ScreenTests.RunQueuedBy(() => Pick("Show Terrain On Map"));
		// The settings file, read back as the next start reads it, holds the new value.
		Assert.Equal(!shown, Settings.Load().ShowTerrainOnMap);
	}

	[Fact]
	public void AirportZoneAlertsStayOnUnlessChangeIsAnswered()
	{
		// With the alerts on, the box offers to change the setting; it is answered Never Mind (the
		// box returns before its press, so with no Change answer) and the alerts stay on.
		AppState.AppSettings.EnableAirportZoneAlert = true;
		MainMenuController.ToggleAirportZoneAlert(Coordinate.Null, new Point(10, 10), null);
		var box = FormBase.OpenForms.OfType<MessageBoxForm>().Last();
		ScreenTests.Click(box, box.PrimaryButton);
		Assert.Equal(iDialogResult.No, box.DialogResult);
		Assert.True(AppState.AppSettings.EnableAirportZoneAlert);
		FormBase.OpenForms.Last().Close();
	}

	// The ADS-B menu's details item (shown with a Stratux attached) checks the host it reaches over
	// HTTPS. The way there is refused: the system's web proxy, a stand-in on this machine, answers the
	// tunnel with 502. The user is told the host can't be reached, by its name.
	[Fact]
	public void AFailedCheckOfTheDetailsHostIsShownNamingTheHost()
	{
		var proxy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		proxy.Start();
		var refusing = System.Threading.Tasks.Task.Run(() => {
			using (var client = proxy.AcceptTcpClient()) {
				var stream = client.GetStream();
				var request = new StreamReader(stream);
				while (!string.IsNullOrEmpty(request.ReadLine())) { }
				var reply = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				stream.Write(reply, 0, reply.Length);
			}
		});
		var systemProxy = System.Net.WebRequest.DefaultWebProxy;
		System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("127.0.0.1", ((System.Net.IPEndPoint)proxy.LocalEndpoint).Port);
		var before = FormBase.OpenForms.OfType<MessageBoxForm>().LastOrDefault();
		try {
			typeof(MainMenuController).GetMethod("ShowAdsbDetails", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
				.Invoke(null, new object[] { Coordinate.Null, Point.Empty, null });
			Assert.True(refusing.Wait(5000));
			var box = FormBase.OpenForms.OfType<MessageBoxForm>().LastOrDefault();
			Assert.NotSame(before, box);
			Assert.Contains(StringLookup.Lookup(227920), box.TitleText);
			Assert.DoesNotContain("{0}", box.TitleText);
			ScreenTests.Click(box, box.SecondaryButton);
		} finally {
			System.Net.WebRequest.DefaultWebProxy = systemProxy;
			proxy.Stop();
		}
	}

	// The attitude menu's recalibrate item, with the attitude source reading 3 degrees nose up and
	// 2 left, within the 15 degrees it takes: the offsets are stored and the notice says so.
	[Fact]
	public void RecalibratingNearLevelStoresTheOffsetsAndSaysSo()
	{
		lorriRo.SerialDevices.GyroController.Instance.SetPitchAndRoll("test", 3, -2);
		try {
			MainMenuController.RecalibrateAHRS(Coordinate.Null, new Point(10, 10), null);
			Assert.Equal(new[] { -3, 2 }, new[] { AppState.AppSettings.PitchAdjustment, AppState.AppSettings.RollAdjustment });
			var box = FormBase.OpenForms.OfType<MessageBoxForm>().Last();
			Assert.DoesNotContain("Clearing", box.Text);
			ScreenTests.Click(box, box.SecondaryButton);
		} finally {
			MainMenuController.ClearCalibAHRS(Coordinate.Null, new Point(10, 10), null);
		}
	}

	[Fact]
	public void FiledPlanRecordIsListedByTheFiledPlansScreen()
	{
		// A closed flight plan, saved as closing it with the filing service saves it
		// (FiledPlan.SaveRecord); the list shows past plans, not the open one.
		var filed = new FlightPlan.FiledPlan { DeparturePoint = "KSEA", Destination = "KPAE", AircraftID = "N123", State = FlightPlan.FiledPlanState.Closed,
			DepartureTimeUTCTicks = new DateTime(2020, 6, 1, 17, 30, 0, DateTimeKind.Utc).Ticks };
		filed.SaveRecord();
		try {
			// The plan editor's "filed plans" item opens the list as a dialog.
			var form = new FiledPlansForm(null);
			form.ShowDialog();
			Assert.Contains(form, FormBase.OpenForms);
			// One row, the plan's (laid out on the list's first view); a tap selects its file.
			object panel = form.ContentPanel;
			panel.GetType().GetMethod("RequestRedraw").Invoke(panel, new object[] { "shown" });
			var row = Assert.Single(form.ContentPanel.Controls.OfType<LabelLayer>());
			// Named by its departure time and route, read back from the file's name.
			Assert.Equal(FlightPlan.FiledPlan.GetDisplayTimeFormat(filed.DepartureTimeLocal) + StringTable.Lookup(36245) + "KSEA to KPAE", row.Text);
			row.PerformClick(1, 1);
			Assert.Equal(filed.Filepath, form.SelectedFile);
			form.Close();
		} finally {
			File.Delete(filed.Filepath);
		}
	}
}
