namespace lorriRo
{
	public static partial class Bitmaps
	{
		/// <summary>
		/// The image-name strings of the bitmaps' resource table. The table is not in the
		/// repository, so each entry is a marker made from its own key (the images it names are
		/// not in the repository either).
		/// </summary>
		public static class Properties
		{
			public static class Resources
			{
				public static string _8 { get { return "_8"; } }
				public static string gpsinfostrip__ { get { return "gpsinfostrip__"; } }
				public static string unpacked_1b_ { get { return "unpacked_1b_"; } }
				public static string unpacked_2b__2_ { get { return "unpacked_2b__2_"; } }
				public static string unpacked_2b__waas_22 { get { return "unpacked_2b__waas_22"; } }
				public static string unpacked_3b_ { get { return "unpacked_3b_"; } }
				public static string unpacked_3b__3_ { get { return "unpacked_3b__3_"; } }
				public static string unpacked_3b__adsb_ { get { return "unpacked_3b__adsb_"; } }
				public static string unpacked_4b____ { get { return "unpacked_4b____"; } }
				public static string unpacked_4b_____ { get { return "unpacked_4b_____"; } }
				public static string unpacked_barsadbs_ { get { return "unpacked_barsadbs_"; } }
				public static string unpacked_demo { get { return "unpacked_demo"; } }
				public static string unpacked_none_bits { get { return "unpacked_none_bits"; } }
			}
		}
	}
}
