using System;
using System.IO;
using lorriRo;
using lorriRo.Forms;
using Xunit;

namespace Esectional.Core.Tests
{
	/// <summary>
	/// The start as Program.Main and MainWindow2.TryInitialize run it, up to the WPF window.
	/// WPF's SystemParameters come from the stand-in (stubs/wpf). Constants.Initialize runs into a
	/// temp device folder until reconfigureDataDirs reads DiskMountManager's drive C, which Mono's
	/// DriveInfo refuses (DefaultMount stays null); the user folder it would then set is set here.
	/// </summary>
	public class StartTests
	{
		[Fact]
		public void StartRunsToTheWindowWithServicesInCodeOrder()
		{
			string device = Path.Combine(Path.GetTempPath(), "esectional-device-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(device);
			try
			{
				// Stops at drive C (above), after setting the data folders from the device folder.
				Assert.Throws<NullReferenceException>(() => Constants.Initialize(device));
				Assert.True(Constants.WasInitialized);
				Assert.Equal(device, Constants.BaseDataDir);
				Assert.StartsWith(device, Constants.DataDir);
				Constants.UserDir = device + "User/";
				Constants.userSettingsDir = Constants.UserDir + StringTable.Lookup(101046);
				Directory.CreateDirectory(Constants.DataDir);
				Directory.CreateDirectory(Constants.UserDir);

				// Program.Main: Constants (initialised: the guard returns at once), then the boot log.
				lorriRo.Application.BootLog bootLog = Program.PrepareStart();
				Assert.Same(bootLog, lorriRo.Application.BootLog.Instance);

				// MainWindow2.TryInitialize's first steps, then MapOverlayManager.Initialize. It
				// runs the settings and SystemInitializer.InitializeServices and stops at the main
				// window's size (there is no window): it returns false.
				Platform.Instance = new lorriRo.Platforms.Platform_iPad();
				Log.Initialize();
				MapOverlayManager manager = new MapOverlayManager();
				Assert.False(manager.Initialize());
				bootLog.Close();
				// No data package in the device folder: rendering waits for the data workspace.
				Assert.True(manager.IsRenderStalled);

				Assert.NotNull(AppState.AppSettings);
				Assert.NotNull(AppState.StateStore);
				SystemInitializer services = SystemInitializer.Instance;
				Assert.NotNull(services.NmeaInput);
				Assert.Same(services.Gyro, services.AdsbHardware.AHRSReceived.Target);
				Assert.NotNull(AppState.WeatherController);

				string log = File.ReadAllText(Constants.UserDir + Program.BootLogFileName);
				int at = 0;
				foreach (string step in new[] { "constants initialized", "STEP 1:", "STEP 2:", "STEP 4:", "STEP 3:", "GPS", "ADS-B", StringTable.Lookup(310854), "STEP 10:", "STEP 15:" })
				{
					int next = log.IndexOf(step, at, StringComparison.Ordinal);
					Assert.True(next >= at, step + " missing or out of order in:\n" + log);
					at = next;
				}
				Assert.DoesNotContain("STEP 19:", log);
			}
			finally
			{
				Directory.Delete(device, true);
			}
		}
	}
}
