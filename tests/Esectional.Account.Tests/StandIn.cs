using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using lorriRo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Esectional.Account.Tests
{
	/// <summary>
	/// A server stand-in of stubs/ (a Python script) on a free port of 127.0.0.1, serving a fresh
	/// folder. The first one also brings the program up as MainWindow2 does before its window:
	/// Constants' folders in a device folder, then the main-screen controller
	/// (AppState.MapEventRouter), the platform (TryInitialize's first step) and the user settings. Constants.Initialize itself can't run under Mono: it reads the
	/// screen from WPF's SystemParameters (PresentationFramework is missing), so the folders that
	/// its reconfigureDataDirs sets are set here.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		public static readonly string Device = Path.Combine(Path.GetTempPath(), "account-device-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
		public readonly string Root;
		public readonly string Url;
		private readonly Process process;

		static StandIn()
		{
			Constants.SDCard = Constants.BaseDataDir = Device;
			Constants.DataDir = Device + "data" + Path.DirectorySeparatorChar;
			Constants.WxDataDir = Device + "wx" + Path.DirectorySeparatorChar;
			Constants.TempDir = Device + "temp" + Path.DirectorySeparatorChar;
			Constants.UserDir = Device + "user" + Path.DirectorySeparatorChar;
			foreach (string dir in new[] { Constants.DataDir, Constants.WxDataDir, Constants.TempDir, Constants.UserDir })
				Directory.CreateDirectory(dir);
			Constants.DataUpdateCompleteFile = Constants.UserDir + "complete";
			CacheStore.CacheDirectory = Constants.UserDir;
			AppState.MapEventRouter = new MapOverlayManager();
			Platform.Instance = new lorriRo.Platforms.Platform_iPad();
			// The status line the downloads report to (made with the map's controls, which need the window).
			typeof(MapOverlayManager).GetProperty("MessageView").GetSetMethod(true).Invoke(AppState.MapEventRouter, new object[] { new lorriRo.MapControls.MessageControl() });
			AppState.AppSettings = lorriRo.Application.Settings.Load();
		}

		public StandIn(string script, bool servesFolder = true)
		{
			Root = Path.Combine(Path.GetTempPath(), "account-server-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Root);
			var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs(), script) + "\" --port 0" + (servesFolder ? " --root \"" + Root + "\"" : ""))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			psi.EnvironmentVariables.Remove("LD_PRELOAD");
			process = Process.Start(psi);
			string line = process.StandardOutput.ReadLine();
			Url = "http://127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1);
		}

		// A zip file of one entry, as the servers send their data files.
		public static void Zip(string path, string entryName, byte[] content)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
			using (Stream entry = archive.CreateEntry(entryName).Open())
				entry.Write(content, 0, content.Length);
		}

		// The build writes its output outside the tree (BUILD_SLOT), so stubs/ is found from this source file.
		public static string Stubs([CallerFilePath] string source = "")
		{
			return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "../../stubs"));
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit();
			Directory.Delete(Root, true);
		}
	}

	/// <summary>
	/// The test classes share the device folder; it goes when the last of them is done.
	/// </summary>
	[CollectionDefinition("device")]
	public sealed class DeviceFolder : IDisposable, ICollectionFixture<DeviceFolder>
	{
		public void Dispose()
		{
			Directory.Delete(StandIn.Device, true);
		}
	}
}
