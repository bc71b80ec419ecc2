namespace lorriRo
{
	/// <summary>
	/// Language strings the update code reads by name. Their text is not part of the sources, so,
	/// like the hidden string tables, each returns a marker made from its name alone.
	/// </summary>
	internal static class Languages
	{
		public static string USES
		{
			get { return "LUSES"; }
		}
	}
}
