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

		// The work queued for after the map's next paint.
		static List<Action> AfterPaint()
		{
			return (List<Action>)typeof(AviationMap).GetField("deferredActions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppState.Map);
		}

		[Fact]
		public void AcceptedDisclaimerRunsTheFirstTickWhoseTrialCheckFindsNoSubscription()
		{
			GC.KeepAlive(ProgramStart.Window);
			// Behind the expiry check (the first platform tick's, which the tests never run): the
			// disclaimer's acceptance (LicenseDialog.ShowDisclaimer, after the map's first paint)
			// calls CheckActivation, which runs the main-screen controller's first tick.
			Func<int> evaluationChecks = () => AfterPaint().Count(a => a.Method.DeclaringType == typeof(SubscriptionManager) && a.Method.Name == "StartEvaluationCheckThread");
			Assert.Equal(0, evaluationChecks());
			typeof(LicenseDialog).GetMethod("CheckActivation", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

			// The tick's trial check (SubscriptionManager.CheckTrialStatus) ran to its end, which
			// schedules the evaluation check for after the next paint. The fresh device has no
			// subscription, and the check gave it none.
			Assert.Equal(1, evaluationChecks());
			Assert.Null(SubscriptionManager.Instance.Subscription);
			Assert.False(SubscriptionManager.Instance.HasActiveSubscription);

			// Only the first tick runs it.
			AppState.MapEventRouter.Tick();
			Assert.Equal(1, evaluationChecks());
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
