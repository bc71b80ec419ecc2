using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;
using Proc = System.Diagnostics.Process;

// A private X display for the tests, and one device folder per test, prepared from stubs/ and
// run with the README's start command (stubs/run-navi.sh).
public class Display : IDisposable
{
	public readonly string Name;
	readonly Proc xvfb;

	public Display()
	{
		// A lock left by a killed server names a process that is gone; Xvfb replaces such a lock.
		int n = Enumerable.Range(40, 30).First(i => !File.Exists("/tmp/.X" + i + "-lock") || !Directory.Exists("/proc/" + File.ReadAllText("/tmp/.X" + i + "-lock").Trim()));
		Name = ":" + n;
		xvfb = Proc.Start(new ProcessStartInfo("Xvfb", Name + " -screen 0 800x600x24 -nolisten tcp") { UseShellExecute = false });
		for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(100);
	}

	public void Dispose()
	{
		xvfb.Kill();
	}
}

public class Device : IDisposable
{
	// Capitals in the folder's name, as a user's folder may have: the launcher lower-cases its own folder.
	public readonly string Root = Path.Combine(Path.GetTempPath(), "Navi-Test-" + Guid.NewGuid().ToString("N"));
	public string Navi { get { return Path.Combine(Root, "SDMMCDisk/navi"); } }
	public string Streets { get { return Path.Combine(Root, "SDMMCDisk/lorriRoStreets"); } }
	readonly string stubs, display, updater;
	readonly List<Proc> started = new List<Proc>();

	// realUpdater: the card gets the real updater build (UPDATER_BIN, from the run settings) in
	// place of the stand-in.
	public Device(Display display, string[] launcherNames, bool realUpdater = false, [CallerFilePath] string source = "")
	{
		this.display = display.Name;
		updater = realUpdater ? Environment.GetEnvironmentVariable("UPDATER_BIN") : "";
		stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "../../stubs"));
		var prepare = Start(Path.Combine(stubs, "device/prepare.sh"), Root + " " + string.Join(" ", launcherNames));
		prepare.WaitForExit();
		if (prepare.ExitCode != 0) throw new Exception("prepare.sh failed");
	}

	Proc Start(string file, string args, string dir = null, bool output = false)
	{
		var info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir ?? "", RedirectStandardOutput = output };
		info.EnvironmentVariables["DISPLAY"] = display;
		info.EnvironmentVariables["NAVI_BIN"] = AppDomain.CurrentDomain.BaseDirectory;
		info.EnvironmentVariables["UPDATER_BIN"] = updater;
		var p = Proc.Start(info);
		started.Add(p);
		return p;
	}

	// The README's start command: stubs/run-navi.sh <device> [launcher name] [arguments].
	public Proc Run(string args = "")
	{
		return Start(Path.Combine(stubs, "run-navi.sh"), Root + " " + args);
	}

	// An app started in the device folder by the test, as the device would have it running.
	public Proc StartApp(string exe)
	{
		return Start("mono", exe, Root);
	}

	// Stand-in apps record "<exe> <pid>" in started.log.
	public string[] StartedApps()
	{
		string log = Path.Combine(Root, "started.log");
		return File.Exists(log) ? File.ReadAllLines(log).Select(l => l.Split(' ')[0]).ToArray() : new string[0];
	}

	// The processes running this program of the device folder (a runtime is handed its host path).
	public int[] Running(string program)
	{
		return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid => pid.All(char.IsDigit)).Where(pid =>
		{
			try { return File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0').Contains(Path.Combine(Root, program)); }
			catch (Exception) { return false; }
		}).Select(int.Parse).ToArray();
	}

	public bool WaitForApp(string exe, int seconds = 45)
	{
		return Until(() => StartedApps().Contains(exe), seconds);
	}

	public string[] Windows(string title)
	{
		var p = Start("xdotool", "search --name \"^" + title.Replace("*", "\\*").Replace("?", "\\?") + "$\"", null, true);
		string output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
	}

	public bool WaitForWindow(string title, int seconds = 45)
	{
		return Until(() => Windows(title).Length > 0, seconds);
	}

	// Taps the button with this text until its dialog closes (a window may show before it takes input).
	public void Click(string text)
	{
		Assert.True(WaitForWindow(text));
		Assert.True(Until(() =>
		{
			foreach (string window in Windows(text))
				Start("xdotool", "mousemove --window " + window + " 5 5 click 1").WaitForExit();
			Thread.Sleep(500);
			return Windows(text).Length == 0;
		}, 20), "no dialog closed by " + text);
	}

	public static bool Until(Func<bool> condition, int seconds)
	{
		var stopwatch = Stopwatch.StartNew();
		while (!condition())
		{
			if (stopwatch.Elapsed.TotalSeconds > seconds) return false;
			Thread.Sleep(200);
		}
		return true;
	}

	// Ends what this test started: its processes and the stand-in apps they started.
	public void Stop()
	{
		string log = Path.Combine(Root, "started.log");
		if (File.Exists(log))
		{
			foreach (string line in File.ReadAllLines(log))
				try { Proc.GetProcessById(int.Parse(line.Split(' ')[1])).Kill(); } catch (Exception) { }
			File.Delete(log);
		}
		foreach (int pid in Running("SDMMCDisk/navi/updater.exe"))
			try { Proc.GetProcessById(pid).Kill(); } catch (Exception) { }
		foreach (var p in started)
			try { if (!p.HasExited) p.Kill(); p.WaitForExit(); } catch (Exception) { }
		started.Clear();
	}

	public void Dispose()
	{
		Stop();
		Directory.Delete(Root, true);
	}
}
