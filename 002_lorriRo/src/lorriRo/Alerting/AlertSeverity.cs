namespace lorriRo.Alerting
{
	/// <summary>
	/// Ordered severity of an alert. AlertForm's colour and icon tables and the traffic layer's
	/// drawing passes index it 0..4 (Ignore, Inform, Warning, Critical, Deadly); AlertPriority
	/// multiplies it into its Level. None, Low and Alerting are the names some callers use for
	/// the same steps.
	/// </summary>
	public enum AlertSeverity : byte
	{
		Ignore = 0,
		Inform = 1,
		Warning = 2,
		Critical = 3,
		Deadly = 4,

		/// <summary>No alert: the same step as Ignore.</summary>
		None = Ignore,
		/// <summary>The lowest step that is still an alert: Inform.</summary>
		Low = Inform,
		/// <summary>The first step that squawks: Warning.</summary>
		Alerting = Warning,
	}

	/// <summary>
	/// Kind of alert; AlertForm and the settings pages pick their texts and options by it.
	/// </summary>
	public enum AlertType
	{
		AirTraffic,
		RestrictedAirspace,
		Airspace,
		Adsb,
		Timer,
		VST,
		AirportZone,
		Terrain,
		Obstruction,
		Airspeed,
	}

	/// <summary>
	/// Sound an alert asks for; Alert.UpdateResponse keeps the largest, so the order matters.
	/// </summary>
	public enum AlertSoundResponse
	{
		Silent,
		Ding,
		Squawk,
	}

	/// <summary>
	/// How an alert is shown; Alert.UpdateResponse keeps the largest. Stored by name in the
	/// airspace warning settings.
	/// </summary>
	public enum WarningMode
	{
		Disabled,
		ShowButton,
		PopUp,
	}

	/// <summary>
	/// Preset strictness of the alert settings. BaselineAlertSettings indexes a four-slot array by
	/// it, and the stores write it by name.
	/// </summary>
	public enum BaselineMode
	{
		Disabled = 0,
		Relaxed = 1,
		Moderate = 2,
		Strict = 3,
	}

	/// <summary>
	/// Distance band of an airspace alert. Starts at 1: AirspaceAlert's indexer has a separate
	/// case for the zero value.
	/// </summary>
	public enum DistanceRating
	{
		VeryClose = 1,
		Close,
		Medium,
		Far,
		VeryFar,
	}
}
