using System;
using System.IO;
using System.Runtime.CompilerServices;
using lorriRo;
using lorriRo.Application;

// Static set-up of the program's types forms cycles that only close in one order, so the tests
// run one at a time, and each test class first brings the types up in the program's order.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Esectional.Scene.Tests
{
	static class StartOrder
	{
		static bool started;

		// Time first: it brings up AppState, the flight plan and then the flight phase manager. A
		// test that reached FlightPhaseManager first would meet the flight plan's set-up asking
		// for the manager while it is being built. Then, as the program starts: the constants
		// into a device folder, and the user settings (MapOverlayManager's step 2).
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Ensure()
		{
			GC.KeepAlive(Time.ApplicationTime);
			if (started)
				return;
			started = true;
			string device = Path.Combine(Path.GetTempPath(), "esectional-scene-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(device);
			try
			{
				Constants.Initialize(device);
			}
			catch (NullReferenceException)
			{
				// The default disk mount (drive C:) can't be made here, so the start stops after the
				// folders (the fonts beside esectional.exe among them); the tests need no more of it.
			}
			AppState.AppSettings = Settings.Load();
			AppState.AppSettings.OnConstructed();
		}

		static GPS gps;

		// The start's later steps (MainWindow2, SystemInitializer, MapOverlayManager) without the
		// window: the platform, the main-screen controller with the pixel format MainWindow2 sets
		// (libgdiplus can't draw on Bitmaps' 16-bit default), the map, the GPS, the aircraft state
		// snapshot, the alert manager with its updaters, and auto-taxi.
		internal static GPS Services()
		{
			Ensure();
			if (gps != null)
				return gps;
			if (Platform.Instance == null)
				Platform.Instance = new lorriRo.Platforms.Platform_iPad();
			AppState.MapEventRouter = new MapOverlayManager();
			AppState.MapEventRouter.SetPixelFormat(System.Drawing.Imaging.PixelFormat.Format32bppRgb, 32);
			if (AppState.Map == null)
				AppState.Map = new AviationMap();
			gps = new GPS();
			gps.Initialize();
			AppState.Gps = gps;
			AppState.AircraftStatus = lorriRo.Data.AircraftState.Current;
			AppState.FlightInfo = lorriRo.Data.FlightData.Instance;
			lorriRo.Alerting.AlertManager.Instance.Configure(null, gps, null);
			AutoTaxiController.Instance.Initialize();
			return gps;
		}
	}
}
