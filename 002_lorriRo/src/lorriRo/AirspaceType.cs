namespace lorriRo
{
	/// <summary>
	/// Airspace kinds that have their own alert setting; saved by name in the settings.
	/// </summary>
	public enum AirspaceType
	{
		ClassB,
		ClassC,
		ClassD,
		MOA,
		Restricted,
		Prohibited,
		OtherSUA,
		TFR,
		TFRStadium,
		AirSigmet
	}
}
