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
	/// A server stand-in of stubs/ (a Python script) on 127.0.0.1, serving a fresh folder: on a free
	/// port, or on the port the program's own settings name. The program itself is up first, from
	/// its own start (tests/Shared/ProgramStart.cs) on a fresh device folder.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		public readonly string Root;
		public readonly string Url;
		private readonly Process process;

		static StandIn()
		{
			GC.KeepAlive(ProgramStart.Window);
		}

		public StandIn(string script, bool servesFolder = true, int port = 0)
		{
			Root = Path.Combine(Path.GetTempPath(), "account-server-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Root);
			var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs(), script) + "\" --port " + port + (servesFolder ? " --root \"" + Root + "\"" : ""))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			psi.EnvironmentVariables.Remove("LD_PRELOAD");
			// A fixed port another run holds is waited for (a minute at most).
			string line = null;
			for (int tries = 0; line == null && tries < 60; tries++)
			{
				if (tries > 0)
					System.Threading.Thread.Sleep(1000);
				process = Process.Start(psi);
				line = process.StandardOutput.ReadLine();
			}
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
			Directory.Delete(ProgramStart.Device, true);
		}
	}
}
