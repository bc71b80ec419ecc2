namespace lorriRo.Properties
{
	/// <summary>
	/// The string resources 002 reads. Their text is not part of the sources, so, like the hidden
	/// string tables, each returns a marker made from its resource name alone.
	/// </summary>
	internal static class Resources
	{
		internal static string HORIZONTAL_RULE
		{
			get { return Marker("HORIZONTAL_RULE"); }
		}

		internal static string VERSION_DOT_COLON
		{
			get { return Marker("VERSION_DOT_COLON"); }
		}

		internal static string DATED
		{
			get { return Marker("DATED"); }
		}

		internal static string COLON
		{
			get { return Marker("COLON"); }
		}

		internal static string ERROR_READING_CHANGELOG
		{
			get { return Marker("ERROR_READING_CHANGELOG"); }
		}

		internal static string fix_quality
		{
			get { return Marker("fix_quality"); }
		}

		internal static string fix_bars
		{
			get { return Marker("fix_bars"); }
		}

		private static string Marker(string name)
		{
			return "R" + name;
		}
	}
}
