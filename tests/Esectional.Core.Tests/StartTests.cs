using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using lorriRo;
using Xunit;

namespace Esectional.Core.Tests
{
	/// <summary>
	/// The program's own start (tests/Shared/ProgramStart.cs: Program.PrepareStart, MainWindow2 and its
	/// Show, the window's Loaded → TryInitialize) on a fresh device folder, with only what ships beside
	/// esectional.exe.
	/// </summary>
	public class StartTests
	{
		[Fact]
		public void StartRunsThroughInitializeApplicationAndStartsTheServices()
		{
			MainWindow2 window = ProgramStart.Window;

			// TryInitialize went on past InitializeApplication to its last step, and nothing asked to exit.
			Assert.NotNull(lorriRo.Application.GpsWatcher.Instance);
			Assert.False(AppState.MapEventRouter.IsShuttingDown);
			Assert.Same(window.mapRenderer, AppState.MapEventRouter);

			// The map, with its position icon (shipped beside esectional.exe); the services; the
			// position source the map follows.
			Assert.NotNull(lorriRo.MapLayers.AirplaneLayer.Icon.Bitmap);
			SystemInitializer services = SystemInitializer.Instance;
			Assert.Same(services.GpsSource, AppState.Gps);
			Assert.NotNull(services.AdsbHardware);
			Assert.NotNull(AppState.ActiveFlightPlan);
			// The screen's instruments, from the shipped default layout.
			Assert.NotEmpty(AppState.InstrumentOptions.InstrumentGroups[0].InstrumentInfos);

			// Its timers are enabled on the master timer (started, or queued to start on its next
			// tick): the update (1 s) and refresh (7 s) timers, the log timer, and the alert
			// manager's update timer.
			var running = new[] { "_timers", "_startedTimers" }
				.SelectMany(list => (IEnumerable<lorriRo.Application.Timer>)typeof(lorriRo.Application.Timer).GetField(list, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
				.Where(t => t.Enabled).Select(t => t.Name).ToList();
			Assert.Contains(StringTable.Lookup(303445), running);
			Assert.Contains(StringTable.Lookup(303528), running);
			Assert.Contains(StringTable.Lookup(176881), running);
			Assert.Contains("AlertProvider.UpdateTimer", running);

			// The watchdog watches.
			Assert.True(lorriRo.Application.WatchDog._watchdogThread.IsAlive);
		}

		[Fact]
		public void SavedSettingsAreReadBackWithTheVolume()
		{
			GC.KeepAlive(ProgramStart.Window);
			lorriRo.Application.Settings settings = AppState.AppSettings;
			settings.SoundVolume = 0.5f;
			bool nexrad = settings.ShowNexradOnMap = !settings.ShowNexradOnMap;
			// Written as Save writes them on the program's worker thread (elsewhere it waits for the
			// next tick).
			using (var file = new System.IO.FileStream(lorriRo.Application.Settings.FilePath, System.IO.FileMode.Create))
				lorriRo.Application.Settings.Serializer.Serialize(file, settings);
			// Reading them sets the platform's volume (winmm's, stubs/esectionalhost); a failure
			// there would give the defaults.
			lorriRo.Application.Settings loaded = lorriRo.Application.Settings.Load();
			Assert.Equal(nexrad, loaded.ShowNexradOnMap);
			Assert.Equal(0.5f, loaded.SoundVolume, 3);
		}
	}
}
