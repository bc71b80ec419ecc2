using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using lorriRo;
using lorriRo.SerialDevices;
using Xunit;

// The program's device objects are singletons (one ADS-B device, one GPS): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// The program's start past the WPF window: Constants in a temp device folder, the settings,
	/// the main-screen controller, SystemInitializer.InitializeServices (GPS, ADS-B device and
	/// controller, gyro, NMEA output and input) and the port mediator over those controllers, as
	/// MapOverlayManager.Initialize joins them. The message bar the map controls would add is
	/// created on its own.
	/// </summary>
	static class Device
	{
		static readonly object gate = new object();
		static SystemInitializer services;

		public static SystemInitializer Services
		{
			get
			{
				lock (gate)
				{
					if (services == null)
						services = Start();
					return services;
				}
			}
		}

		static SystemInitializer Start()
		{
			GC.KeepAlive(Time.ApplicationTime);
			string dir = Path.Combine(Path.GetTempPath(), "esectional-devices-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(dir);
			try
			{
				Constants.Initialize(dir);
			}
			catch (NullReferenceException)
			{
				// The default disk mount (drive C:) can't be made here, so the start stops after the
				// device kind (network, battery) and the folders; the user folders it would set next
				// are set below, in the device folder.
			}
			Constants.DataDir = Constants.WxDataDir = dir + "data" + Path.DirectorySeparatorChar;
			Constants.UserDir = dir + "user" + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(Constants.DataDir);
			Directory.CreateDirectory(Constants.UserDir);
			if (Platform.Instance == null)
				Platform.Instance = new lorriRo.Platforms.Platform_iPad();
			if (Utilities.Paths.DirectorySeparatorChars == null)
				Utilities.Paths.DirectorySeparatorChars = new[] { '/', '\\' };
			new lorriRo.Application.BootLog(lorriRo.Forms.Program.BootLogFileName);
			AppState.AppSettings = lorriRo.Application.Settings.Load();
			AppState.AppSettings.OnConstructed();
			// The main window (MainWindow2) is WPF's: a bare form stands in its place, with no UI
			// thread set, so device threads call the form's work directly.
			AppState.MainForm = new FormBase(null);
			AppState.MapEventRouter = new MapOverlayManager();
			// The pixel format MainWindow2 sets (libgdiplus can't draw on Bitmaps' 16-bit default).
			AppState.MapEventRouter.SetPixelFormat(System.Drawing.Imaging.PixelFormat.Format32bppRgb, 32);
			// MapOverlayManager.Initialize's steps before InitializeServices.
			AppState.DisplayState = lorriRo.Data.PersistentState2.Load();
			AppState.DisplayState.OnConstructed();
			AppState.StateStore = new lorriRo.Data.PersistentState();
			// The map (MainWindow2 makes it): the aircraft's place the devices' consumers read.
			Constants.SetScreenDimensions(800, 480);
			AppState.Map = new AviationMap();
			// The aircraft's state, as each map frame takes it.
			AppState.MapEventRouter.RefreshSnapshot();

			// The program's clock, as the map's first frame moves it on.
			Time.UpdateApplicationTime();
			var s = new SystemInitializer();
			s.InitializeServices();
			AppState.Gps = s.GpsSource;
			typeof(MapOverlayManager).GetProperty("MessageView").GetSetMethod(true).Invoke(AppState.MapEventRouter, new object[] { new lorriRo.MapControls.MessageControl() });
			var controllers = new List<ISerialDeviceController> { s.AdsbSerialController, s.Gyro, s.NmeaOutput, s.NmeaInput };
			new SerialDeviceControllerMediator(s.AdsbSerialController, controllers);
			// MainWindow2's start of the location sensor: there is none here, so the sensor's
			// watcher reports it disabled (MapOverlayManager.IsDemoMode), as on a PC without one.
			lorriRo.Application.GpsWatcher.Startup();
			return s;
		}

		/// <summary>Waits (briefly) until the code has done what the test fed it; the time is
		/// the one wanted on an idle machine, stretched fivefold for a loaded one (CI, two cores).</summary>
		public static bool Within(int milliseconds, Func<bool> done)
		{
			var end = DateTime.UtcNow.AddMilliseconds(milliseconds * 5);
			while (!done())
			{
				if (DateTime.UtcNow > end)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}

		/// <summary>
		/// Starts a device stand-in from stubs/device (a Python script) with its arguments; the
		/// build writes its output outside the tree (BUILD_SLOT), so stubs/ is found from this file.
		/// </summary>
		public static Process StandIn(string script, string arguments, [CallerFilePath] string source = "")
		{
			string path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "../../stubs/device", script));
			return Process.Start(new ProcessStartInfo("python3", "\"" + path + "\" " + arguments) { UseShellExecute = false });
		}

		/// <summary>Ends a stand-in the test started.</summary>
		public static void Stop(Process standIn)
		{
			if (!standIn.HasExited)
				standIn.Kill();
			standIn.WaitForExit();
		}

		/// <summary>
		/// The program's restart of the ADS-B device (AdsbDevice.RestartConnection's next tick: the
		/// port released, the controller queued with the port mediator), then one pass of the
		/// mediator's scan loop (its thread starts on a platform tick, which doesn't run here): the
		/// pass tells the queued controller the system is ready for data, and the controller binds
		/// the port of the brand chosen (auto-detect: the receiver that answers).
		/// </summary>
		public static void RestartAdsb()
		{
			var mediator = SerialDeviceControllerMediator.Instance;
			Services.AdsbSerialController.ReleasePort("test start", null);
			mediator.ReinitializeController(Services.AdsbSerialController);
			// The program's own loop may be in a pass already (code that pumps the message loop,
			// such as the SkyGuard update, runs the platform tick that starts it); passes never
			// overlap, so this one waits for it. On a machine whose system port list holds a serial
			// port with nothing behind it (/dev/ttyS0 in a container), the loop's pass never ends:
			// its sample of the port is a zero-length read, which Mono blocks on until a byte comes.
			// What the pass would do for the queued controller, and the next time its end would
			// set, are then done here.
			var scanning = typeof(SerialDeviceControllerMediator).GetField("retargetingControllerRunning", BindingFlags.NonPublic | BindingFlags.Instance);
			if (Within(2000, () => !(bool)scanning.GetValue(mediator)))
				typeof(SerialDeviceControllerMediator).GetMethod("CheckForUsbDevices", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mediator, null);
			else
			{
				Services.AdsbSerialController.OnSystemReadyForData();
				mediator.SetEarliestTimeToCheckPorts("pass done", Time.ApplicationTime);
			}
		}

		/// <summary>Hands the ADS-B device back: stops its decode loop and closes its port.</summary>
		public static void ReleaseAdsb()
		{
			Services.AdsbSerialController.ReleasePort("test done", "test");
		}
	}
}
