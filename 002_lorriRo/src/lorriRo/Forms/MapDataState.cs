namespace lorriRo.Forms
{
	/// <summary>
	/// Freshness of a state's map data. ComponentCatalog keeps the highest state of a state's
	/// components, so a later value outranks an earlier one; values 0 and 2 have no name (the
	/// catalog maps NotOnServer and Expired components to them by number).
	/// </summary>
	public enum MapDataState
	{
		Current = 1,
		UpdatAvailable = 3,
		UpdateMandatory = 4,
	}
}
