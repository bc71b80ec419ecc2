namespace lorriRo
{
	/// <summary>
	/// Navaid kind; stored as one byte in the navaid files (NavDB.NavaidStub), parsed from the type
	/// text by NavDB.NavaidInfo.ParseNavaidTypeCode.
	/// </summary>
	public enum NavaidType : byte
	{
		_Undefined_,
		VOR,
		VORDME,
		VORTAC,
		NDB,
		FIX,
		CustomLocation
	}
}
