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

		/// <summary>
		/// The airport search dialog's aircraft-profile button image (day). The image is not in
		/// the repository, so it is a blank placeholder of the button's size.
		/// </summary>
		internal static System.Drawing.Bitmap oaw
		{
			get { return Placeholder(ref profileButtonDay); }
		}

		/// <summary>The same button's image for night mode, also a blank placeholder.</summary>
		internal static System.Drawing.Bitmap oax
		{
			get { return Placeholder(ref profileButtonNight); }
		}

		/// <summary>The airport search dialog's title colour, the dark grey other dialogs use.</summary>
		internal static ThemeBrush oam
		{
			get { return ColorPalette.GrayDark; }
		}

		private static System.Drawing.Bitmap profileButtonDay;

		private static System.Drawing.Bitmap profileButtonNight;

		private static System.Drawing.Bitmap Placeholder(ref System.Drawing.Bitmap image)
		{
			if (image == null)
			{
				image = new System.Drawing.Bitmap(64, 44);
			}
			return image;
		}

		private static string Marker(string name)
		{
			return "R" + name;
		}
	}
}
