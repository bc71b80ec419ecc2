namespace lorriRo
{
	public partial class Log
	{
		// navi.exe's running program, as the launcher's log has always named it.
		public static partial string GetRunningFilename()
		{
			return Process.GetRunningFilename();
		}
	}
}
