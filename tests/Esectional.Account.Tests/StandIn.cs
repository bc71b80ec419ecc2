using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Esectional.Account.Tests
{
	/// <summary>
	/// A server stand-in of stubs/ (a Python script) on a free port of 127.0.0.1, serving a fresh
	/// folder; and a fresh device folder that Constants points at.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		public readonly string Root;
		public readonly string Url;
		public readonly string Device;
		private readonly Process process;

		public StandIn(string script)
		{
			string folder = Path.Combine(Path.GetTempPath(), "account-test-" + Guid.NewGuid().ToString("N"));
			Root = Path.Combine(folder, "server");
			Device = Path.Combine(folder, "device") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(Root);
			Directory.CreateDirectory(Device + "temp");
			Directory.CreateDirectory(Device + "user");
			lorriRo.Constants.TempDir = Device + "temp" + Path.DirectorySeparatorChar;
			lorriRo.Constants.UserDir = Device + "user" + Path.DirectorySeparatorChar;
			var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(FindStubs(), script) + "\" --port 0 --root \"" + Root + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			psi.EnvironmentVariables.Remove("LD_PRELOAD");
			process = Process.Start(psi);
			string line = process.StandardOutput.ReadLine();
			Url = "http://127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1);
		}

		private static string FindStubs()
		{
			for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
			{
				string stubs = Path.Combine(dir.FullName, "stubs");
				if (Directory.Exists(Path.Combine(stubs, "accountserver")))
					return stubs;
			}
			throw new DirectoryNotFoundException("stubs/");
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			Directory.Delete(Path.GetDirectoryName(Root), true);
		}
	}
}
