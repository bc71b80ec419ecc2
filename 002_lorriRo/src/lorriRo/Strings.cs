namespace lorriRo
{
	/// <summary>
	/// Fixed texts of the platform and the flight-file list: exception messages of the window
	/// hooks and process start, the placeholder of an empty instrument value, and the names and
	/// extensions of the flight log files in the log folder.
	/// </summary>
	public static class Strings
	{
		public const string CantFindHookedWndProc = "The window procedure of this control is not hooked.";
		public const string CantFindMsgCallback = "No callback is hooked for message {0}.";
		public const string ControlHandleIsZero = "The control has no window handle yet.";
		public const string ExceptionLaunchingApp = "Exception launching application";
		public const string ExceptionReadingResponseFile = "Exception reading response file";

		/// <summary>
		/// Shown by instruments that have no value.
		/// </summary>
		public const string DashDash = "--";

		/// <summary>
		/// Flight files: "&lt;name&gt;_b&lt;3 chars&gt;YYYY_MM_DD_HH_MM_SS&lt;ext&gt;" in the log
		/// folder; the list takes the label from after the "_b" marker.
		/// </summary>
		public const string EXT_FULL_FLP = "flight.flp";
		public const string EXT_FULL_LDGD = "landing.ldgd";
		public const string LOGFILE_CURRENT = "current_flight.flp";
		public const string LOGFILE_LAST = "last_flight.flp";
		public const string _b = "_b";
		public const string _SP_IN_SP = " ";
		public const string IGC_EXT = ".igc";
	}
}
