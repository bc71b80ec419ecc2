namespace lorriRo.Forms
{
	/// <summary>
	/// Freshness of a state's map data. ComponentCatalog keeps the highest state of a state's
	/// components and colours the state with StateColors[(int)state] (ok, caution, warning), so the
	/// values run 0..2 in that order.
	/// </summary>
	public enum MapDataState
	{
		Current,
		UpdatAvailable,
		UpdateMandatory,
	}
}
