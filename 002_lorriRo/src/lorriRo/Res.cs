namespace lorriRo
{
	/// <summary>
	/// Named message resources. Their text is not part of the sources: like the numbered string
	/// tables, each returns a marker made from its key (the resource name) alone.
	/// </summary>
	internal static class Res
	{
		public static string Modal_Search_NotInAirway { get { return nameof(Modal_Search_NotInAirway); } }
		public static string AirwayLabel_AddError { get { return nameof(AirwayLabel_AddError); } }
		public static string AirwayLabel_RemoveReloadPath { get { return nameof(AirwayLabel_RemoveReloadPath); } }
		public static string DatabaseCorruptedMessage { get { return nameof(DatabaseCorruptedMessage); } }
		public static string DeepAmeliorationBoardRestartMessage { get { return nameof(DeepAmeliorationBoardRestartMessage); } }
		public static string IFRDisclaimer { get { return nameof(IFRDisclaimer); } }
		public static string IFRDisclaimerShowAgainLabel { get { return nameof(IFRDisclaimerShowAgainLabel); } }
		public static string DefaultDialogTitle { get { return nameof(DefaultDialogTitle); } }
	}

	/// <summary>
	/// Named display texts of the procedures; like Res, each returns a marker made from its key alone.
	/// </summary>
	internal static class Localizer
	{
		public static string ArincAltitudeMSL { get { return nameof(ArincAltitudeMSL); } }
	}

	/// <summary>
	/// Reasons given when a route path is unloaded (they are logged).
	/// </summary>
	internal static class Routes
	{
		public const string UnloadOriginatedOnDCT = nameof(UnloadOriginatedOnDCT);
	}
}
