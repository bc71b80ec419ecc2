using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

public class LauncherTests
{
	// Job: ExplorerLauncher.exe starts the CE shell at \windows\explorer.exe (Mono resolves it to
	// /windows/explorer.exe). The stand-in shell from stubs/ records each start in a marker file.
	[Fact]
	public void RunningTheLauncherStartsTheShell()
	{
		RunAndCheck();
	}

	static void RunAndCheck([CallerFilePath] string source = "")
	{
		string marker = "/tmp/explorer-started";
		string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "../.."));
		Directory.CreateDirectory("/windows");
		File.Copy(Path.Combine(root, "stubs/windows/explorer.exe"), "/windows/explorer.exe", true);
		Process.Start("chmod", "+x /windows/explorer.exe").WaitForExit();
		File.Delete(marker);

		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExplorerLauncher.exe");
		Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
		p.WaitForExit();

		for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
		Assert.Equal(0, p.ExitCode);
		Assert.True(File.Exists(marker), "the shell stand-in was not started");
	}
}
