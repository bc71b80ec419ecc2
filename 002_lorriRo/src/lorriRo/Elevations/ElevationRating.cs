namespace lorriRo.Elevations
{
	/// <summary>
	/// Terrain-highlight rating of one grid cell against the aircraft's altitude; the zero value
	/// is a cell not rated yet.
	/// </summary>
	public enum ElevationRating : byte
	{
		Unrated = 0,
		Low,
		Medium,
		High,
	}
}
