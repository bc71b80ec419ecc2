namespace lorriRo.Forms
{
	/// <summary>
	/// How the airport information view ended (AppSettingsFacade.ShowAirportInfo): closed, or
	/// left open on the map, or on a chart. The route panel closes for the latter two so the
	/// view can be seen.
	/// </summary>
	public enum AirportInfoDisplayResult
	{
		Closed,
		ShowOnMap,
		ViewChart
	}
}
