using System;
using System.IO;
using lorriRo;

/// <summary>
/// esectional.exe's own start, as Program.Main runs it up to the message loop (Mono has no WPF; the
/// application's and window's types are stubs/wpf's): Program.PrepareStart, MainWindow2, its Show,
/// and the window's Loaded (OnWindowLoaded → TryInitialize → MapOverlayManager.Initialize,
/// InitializeApplication).
/// It runs once per test process, on a fresh device folder that is the current folder: Windows'
/// drive C, the default disk mount the data and user folders go on, is that folder (stubs/hostfs,
/// preloaded into the test host). Only what the program ships beside esectional.exe is there.
/// </summary>
static class ProgramStart
{
	static MainWindow2 window;

	/// <summary>
	/// What a fixture puts on the device before the window starts: run right after
	/// Program.PrepareStart (Constants.Initialize, where a staged data update is applied), with the
	/// program's data folders known and nothing opened yet. Set it before the first Window.
	/// </summary>
	internal static Action InstallData;

	/// <summary>The device folder the start ran in.</summary>
	public static string Device { get; private set; }

	/// <summary>The main window, started (the start runs on the first call).</summary>
	internal static MainWindow2 Window
	{
		get {
			if (window == null)
				Run();
			return window;
		}
	}

	static void Run()
	{
		Device = Path.Combine(Path.GetTempPath(), "esectional-device-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(Device);
		Environment.CurrentDirectory = Device;
		// Program.Main up to its message loop: the constants and boot log, the WPF application, then
		// MainProgram.RunProgram → MainWindow2.StartApplication (the window, shown).
		lorriRo.Forms.Program.PrepareStart();
		if (InstallData != null)
			InstallData();
		new System.Windows.Application().ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
		lorriRo.Forms.MainProgram.RunProgram();
		window = MainWindow2.Instance;
	}
}
