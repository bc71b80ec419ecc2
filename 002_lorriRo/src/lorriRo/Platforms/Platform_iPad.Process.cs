namespace lorriRo.Platforms
{
	public partial class Platform_iPad
	{
		/// <summary>
		/// Starts another program (the menu's external tools) beside this one.
		/// </summary>
		public override void RunExternalProcess(string spanProcessFilename, string spawnProcessCommandLineArgs)
		{
			Log.Info("RunExternalProcess: {0} {1}", spanProcessFilename, spawnProcessCommandLineArgs);
			System.Diagnostics.Process.Start(spanProcessFilename, spawnProcessCommandLineArgs ?? "");
		}
	}
}
