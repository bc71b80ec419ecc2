using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using lorriRo;
using lorriRo.SerialDevices;
using Xunit;

// The program's device objects are singletons (one ADS-B device, one GPS): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// The program's own start (tests/Shared/ProgramStart.cs: Program.PrepareStart, MainWindow2, its Show
	/// and Loaded → TryInitialize → MapOverlayManager.Initialize → InitializeApplication) on a fresh
	/// device folder, run on a thread of its own that stays the program's UI thread: the one the main
	/// window was made on. Its services (SystemInitializer.Instance: GPS, ADS-B device and controller,
	/// gyro, NMEA output and input) and the port mediator over their controllers are the program's.
	/// A test's steps, which a user's taps would run on the UI thread, run there too (OnUiThread).
	/// The message loop isn't run: its master tick's first run is the expiry check.
	/// </summary>
	static class Device
	{
		static readonly object gate = new object();
		static SystemInitializer services;
		static readonly BlockingCollection<Action> steps = new BlockingCollection<Action>();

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
			// The GPS's file-based port: with a playback file named before the start (GPS.RawPlaybackFile,
			// which nothing in the program sets: a launch option), the start's connect of the GPS
			// (ConfigureGps) opens the file in place of the GPS's serial port, and each map render reads
			// the lines whose time has come. It holds the sentences GpsTests looks for.
			ProgramStart.InstallData = () =>
			{
				string playback = Path.Combine(ProgramStart.Device, "gps-playback.txt");
				File.WriteAllLines(playback, Array.ConvertAll(GpsTests.Sentences, line => "0:" + line));
				GPS.RawPlaybackFile = playback;
			};
			Exception failed = null;
			var started = new ManualResetEventSlim();
			var ui = new Thread(() =>
			{
				try
				{
					GC.KeepAlive(ProgramStart.Window);
					// The program's clock, as the map's first frame moves it on.
					Time.UpdateApplicationTime();
				}
				catch (Exception e)
				{
					failed = e;
				}
				started.Set();
				foreach (var step in steps.GetConsumingEnumerable())
					step();
			}) { IsBackground = true, Name = "UI" };
			ui.Start();
			started.Wait();
			if (failed != null)
				throw new InvalidOperationException("the program's start failed", failed);
			return SystemInitializer.Instance;
		}

		/// <summary>
		/// Runs a test's steps on the program's UI thread, as the user's taps run, and waits for them.
		/// (Under Mono the window's dispatcher can't take work from another thread: its Invoke is not
		/// implemented.)
		/// </summary>
		public static void OnUiThread(Action test)
		{
			GC.KeepAlive(Services);
			ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim())
			{
				steps.Add(() =>
				{
					try
					{
						test();
					}
					catch (Exception e)
					{
						error = ExceptionDispatchInfo.Capture(e);
					}
					done.Set();
				});
				done.Wait();
			}
			if (error != null)
				error.Throw();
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
		/// the port of the brand chosen (auto-detect: the receiver that answers). The queued
		/// controller's zero check time makes that pass drop its ports unopened; with devices given,
		/// the loop's next pass scans them (Scan).
		/// </summary>
		public static void RestartAdsb(params Pty[] devices)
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
			if (devices.Length > 0)
				Scan(devices);
		}

		[DllImport("libc")] static extern int symlink(string target, string name);
		[DllImport("libc")] static extern int rename(string from, string to);

		/// <summary>
		/// The scan loop's next pass with the test's devices plugged in as USB serial adapters: each
		/// pty linked as /dev/ttyUSB0, 1, ..., names the system's port list (Mono's: /dev/ttyS*,
		/// ttyUSB*, ttyACM*) gives. The machine's own /dev/ttyS* ports are set aside for the pass
		/// (renamed /dev/.ttyS*): the pass samples each port it opens with a zero-length read, which
		/// Mono blocks on until a byte comes, so an idle one (a VM's console port) would hold it for
		/// good. Both are undone after; the loop's next pass drops the unplugged names from the ports
		/// it counts as claimed.
		/// </summary>
		static void Scan(Pty[] devices)
		{
			var builtin = Directory.GetFiles("/dev", "ttyS*");
			try
			{
				foreach (var port in builtin)
					rename(port, port.Replace("/tty", "/.tty"));
				for (int i = 0; i < devices.Length; i++)
					symlink(devices[i].Name, "/dev/ttyUSB" + i);
				typeof(SerialDeviceControllerMediator).GetMethod("CheckForUsbDevices", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(SerialDeviceControllerMediator.Instance, null);
			}
			finally
			{
				for (int i = 0; i < devices.Length; i++)
					File.Delete("/dev/ttyUSB" + i);
				foreach (var port in builtin)
					rename(port.Replace("/tty", "/.tty"), port);
			}
		}

		/// <summary>Hands the ADS-B device back: stops its decode loop and closes its port.</summary>
		public static void ReleaseAdsb()
		{
			Services.AdsbSerialController.ReleasePort("test done", "test");
		}
	}
}
