namespace lorriRo
{
	/// <summary>
	/// Number formats of the coordinate texts: decimal degrees with six places (as Angle's
	/// ToString) and two-digit minutes and seconds in degrees-minutes-seconds.
	/// </summary>
	public static class Formats
	{
		public const string Coordinate = "0.000000";
		public const string Minutes = "00";
	}
}
