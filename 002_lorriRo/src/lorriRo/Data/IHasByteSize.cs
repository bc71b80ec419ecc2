namespace lorriRo
{
	/// <summary>
	/// Object that reports the memory it takes, for the caches of DataFile and SectorTree.
	/// </summary>
	public interface IHasByteSize
	{
		long GetByteSize();
	}

	/// <summary>
	/// Object with a geographic bounding box, for the spatial indexes.
	/// </summary>
	public interface IHasBoundingRegion
	{
		GeoRectangle GetBoundingRegion();
	}

	/// <summary>
	/// "Same item" test used by alerts, history and search results.
	/// </summary>
	public interface IEquivalence
	{
		bool IsEquivalentTo(IEquivalence otherItem);
	}
}
