namespace lorriRo
{
	public partial class NavDB
	{
		/// <summary>
		/// Name of the navaid data file (NavaidInfo.DataFilePath) in the data folder; its presence marks
		/// the database as installed.
		/// </summary>
		public const string NAVAID_DB = "NavaidInfo.db";
	}
}
