using System;

namespace lorriRo.Forms
{
	/// <summary>
	/// esectional.exe's entry point. navi.exe starts it with no arguments; a data folder may be
	/// given with the switch that Constants.Initialize looks up. The steps follow the start the
	/// program's classes expect: Constants first (paths, screen, pending data update), then
	/// the boot log in the user folder (MainWindow2 and TryInitialize write to
	/// BootLog.Instance), then the WPF application (MainWindow2.StartApplication hooks
	/// Application.Current, and its dispatcher pumps the WinForms timers), then the main window
	/// and the message loop.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Created in Constants.UserDir (BootLog places names without a folder there).
		/// </summary>
		public const string BootLogFileName = "BootLog.txt";

		[STAThread]
		public static int Main(string[] args)
		{
			PrepareStart();
			System.Windows.Application app = new System.Windows.Application();
			app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
			MainProgram.CloseSplashMethod = CloseSplash;
			MainProgram.RunProgram();
			return app.Run();
		}

		/// <summary>
		/// The steps before the WPF window: Constants.Initialize (reads the data-root switch from
		/// the command line) and the boot log, which becomes BootLog.Instance.
		/// </summary>
		public static lorriRo.Application.BootLog PrepareStart()
		{
			Constants.Initialize();
			lorriRo.Application.BootLog bootLog = new lorriRo.Application.BootLog(BootLogFileName);
			bootLog.Add("Program.Main: constants initialized, data in " + Constants.SDCard);
			return bootLog;
		}

		/// <summary>
		/// Called once the main window has loaded (MainWindow2.OnWindowLoaded). esectional shows
		/// no splash of its own (navi.exe's splash closes when it exits), so this records the
		/// moment in the boot log.
		/// </summary>
		private static void CloseSplash()
		{
			if (lorriRo.Application.BootLog.Instance != null)
				lorriRo.Application.BootLog.Instance.Add("Program: main window loaded");
		}
	}
}
