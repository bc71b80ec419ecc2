namespace lorriRo
{
	/// <summary>
	/// A winds-aloft report with its distance from a search point.
	/// </summary>
	internal struct WindsAloftDistanceEntry<TItem, TDistance>
	{
		public readonly TItem item;
		public readonly TDistance dist;

		public WindsAloftDistanceEntry(TItem item, TDistance dist)
		{
			this.item = item;
			this.dist = dist;
		}
	}

	/// <summary>
	/// Line filter of the ADS-B winds parser: keeps the lines that hold text.
	/// </summary>
	internal sealed class NonEmptyFilter
	{
		public static readonly NonEmptyFilter Instance = new NonEmptyFilter();

		public bool IsNonEmpty(string line)
		{
			return !string.IsNullOrEmpty(line);
		}
	}
}
