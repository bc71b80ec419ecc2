namespace lorriRo
{
	/// <summary>
	/// The user's font size setting. The values index FontSizes' size and scale tables
	/// (NotSpecified first); NotSet stands for a setting not read from the settings file.
	/// </summary>
	public enum FontSizeRating
	{
		NotSet = -1,
		NotSpecified = 0,
		Smallest,
		Smaller,
		Small,
		NormalSmall,
		Normal,
		NormalLarge,
		Large,
		Larger,
		Largest
	}
}
