using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using Proc = System.Diagnostics.Process;

// One test per job of navi.exe, each through stubs/run-navi.sh in its own device folder.
public class NaviJobTests : IClassFixture<Display>
{
	readonly Display display;

	public NaviJobTests(Display display)
	{
		this.display = display;
	}

	Device Prepare(params string[] launcherNames)
	{
		return new Device(display, launcherNames);
	}

	// A second navi.exe exits while one runs.
	[Fact]
	public void SecondLauncherExitsWhileOneRuns()
	{
		using (var device = Prepare())
		{
			var first = device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("Select Application"));
			var second = device.Run("noupdatecheck");
			Assert.True(second.WaitForExit(15000));
			Assert.Equal(0, second.ExitCode);
			Assert.False(first.HasExited);
			Assert.Single(device.Windows("Select Application"));
		}
	}

	// Updater_NEW.exe replaces Updater.exe, and the old OS image files are deleted.
	[Fact]
	public void TidiesUpAfterAnUpdate()
	{
		using (var device = Prepare())
		{
			File.WriteAllText(Path.Combine(device.Navi, "Updater_NEW.exe"), "new updater");
			string[] osFiles = { "bootLogo.bin", "NANDData.fai", "nk.rom", "tcBoot.rom", "logo.bmp", "nk.bin", "specialfile.exe" };
			foreach (string file in osFiles)
				File.WriteAllText(Path.Combine(device.Root, "SDMMCDisk", file), "old");
			device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("Select Application"));
			Assert.False(File.Exists(Path.Combine(device.Navi, "Updater_NEW.exe")));
			Assert.Equal("new updater", File.ReadAllText(Path.Combine(device.Navi, "Updater.exe")));
			foreach (string file in osFiles)
				Assert.False(File.Exists(Path.Combine(device.Root, "SDMMCDisk", file)), file);
		}
	}

	// A launcher named naviu.exe starts the updater directly (the picker never offers it): the
	// real updater build, beside navi.exe on the card, runs to its licence step (no licence is made),
	// and OK ends it.
	[Fact]
	public void LauncherNameStartsThatApp()
	{
		using (var device = new Device(display, new[] { "naviu.exe" }, true))
		{
			device.Run("naviu.exe");
			Assert.True(device.WaitForWindow("Unable to load device license, please contact Northwind Avionics support for assistance"));
			Assert.Empty(device.Windows("Select Application"));
			Assert.NotEmpty(device.Running("SDMMCDisk/navi/updater.exe"));
			device.Click("OK");
			Assert.True(Device.Until(() => device.Running("SDMMCDisk/navi/updater.exe").Length == 0, 15));
		}
	}

	// An update package in a USB folder asks whether to run the updater; noupdatecheck
	// skips the question.
	[Fact]
	public void UpdatePackageAsksToRunTheUpdater()
	{
		using (var device = Prepare())
		{
			File.WriteAllText(Path.Combine(device.Root, "USB Disk", "lorriRoUpdatePackage_2.zip"), "");
			device.Run();
			Assert.True(device.WaitForWindow("Install Update Package?"));
			device.Click("Yes");
			Assert.True(device.WaitForApp("updater.exe"));
			device.Stop();

			device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("Select Application"));
			Assert.Empty(device.Windows("Install Update Package?"));
		}
	}

	// With no app installed the user is told; with one it starts; with two the picker
	// opens and the chosen one starts.
	[Fact]
	public void StartsTheInstalledApp()
	{
		using (var device = Prepare())
		{
			string aviation = Path.Combine(device.Navi, "esectional.exe"), streets = Path.Combine(device.Streets, "lorriRoStreets.exe");
			File.Move(aviation, aviation + ".off");
			File.Move(streets, streets + ".off");
			var none = device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("Not Installed"));
			device.Click("OK");
			Assert.True(none.WaitForExit(10000));

			File.Move(aviation + ".off", aviation);
			device.Run("noupdatecheck");
			Assert.True(device.WaitForApp("esectional.exe"));
			Assert.Empty(device.Windows("Select Application"));
			device.Stop();

			File.Move(streets + ".off", streets);
			device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("Select Application"));
			device.Click("Aviation");
			Assert.True(device.WaitForApp("esectional.exe"));
		}
	}

	// While an updater runs, the launch waits (3 s), then refuses with its message.
	[Fact]
	public void WaitsThenRefusesWhileTheUpdaterRuns()
	{
		using (var device = Prepare())
		{
			File.Delete(Path.Combine(device.Streets, "lorriRoStreets.exe"));
			device.StartApp("SDMMCDisk/navi/updater.exe");
			Assert.True(device.WaitForApp("updater.exe"));
			var clock = Stopwatch.StartNew();
			var navi = device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("Please Wait"));
			Assert.True(clock.Elapsed.TotalSeconds >= 3);
			device.Click("OK");
			Assert.True(navi.WaitForExit(10000));
			Assert.DoesNotContain("esectional.exe", device.StartedApps());
		}
	}

	// Without a .lyc licence file the streets app is not started (the licence check stays
	// in force, so no licence is made); behind the check, SYS.txt's GPS port and baud are set for
	// the device.
	[Fact]
	public void StreetsNeedsItsLicenceAndGetsItsGpsSettings()
	{
		using (var device = Prepare())
		{
			File.Delete(Path.Combine(device.Navi, "esectional.exe"));
			var navi = device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("** lorriRo Streets not installed **"));
			device.Click("OK");
			Assert.True(navi.WaitForExit(10000));
			Assert.Empty(device.StartedApps());

			// Program.FixStreetsINI, which LaunchApp runs once the licence is found, run in the device.
			string script = "var p = typeof(Constants).Assembly.GetType(\\\"SingleInstance.Program\\\"); "
				+ "var apps = (System.Collections.IList)p.GetMethod(\\\"LoadAppInfos\\\").Invoke(null, new object[] { new List<global::Process>() }); "
				+ "p.GetMethod(\\\"FixStreetsINI\\\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { apps[1] }); "
				+ "print(Constants.DeviceType);";
			var fix = new ProcessStartInfo("csharp", "-r:SDMMCDisk/navi/navi.exe -e \"" + script + "\"")
				{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = device.Root };
			fix.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(device.Root, ".host/libhostfs.so");
			var run = Proc.Start(fix);
			string deviceType = run.StandardOutput.ReadToEnd().Trim();
			run.WaitForExit();
			bool is740 = deviceType == "lorriRo740";
			string settings = File.ReadAllText(Path.Combine(device.Streets, "SYS.txt"));
			Assert.Contains("port = " + (is740 ? "1" : "2"), settings);
			Assert.Contains("baud = " + (is740 ? "57600" : "9600"), settings);
		}
	}

	// The aviation app shows the splash and starts esectional.exe.
	[Fact]
	public void AviationShowsTheSplashAndStarts()
	{
		using (var device = Prepare())
		{
			File.Delete(Path.Combine(device.Streets, "lorriRoStreets.exe"));
			device.Run("noupdatecheck");
			Assert.True(device.WaitForWindow("Splash"));
			Assert.True(device.WaitForApp("esectional.exe"));
		}
	}
}
