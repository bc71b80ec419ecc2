namespace lorriRo
{
	/// <summary>
	/// Map icon choices of the aircraft profile. HomeIcon is the icon a new profile starts with,
	/// the same default as Settings.PositionIcon.
	/// </summary>
	public static class ColorChooser
	{
		public static string HomeIcon
		{
			get { return StringTable.Lookup(102550); }
		}
	}
}
