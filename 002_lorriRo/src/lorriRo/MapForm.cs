namespace lorriRo
{
	/// <summary>
	/// The main map as the location search sees it: its centre, in degrees.
	/// </summary>
	internal static class MapForm
	{
		public static double MainLat { get { return AviationMap.Instance.CenterLocation.Latitude.Degrees; } }
		public static double MainLon { get { return AviationMap.Instance.CenterLocation.Longitude.Degrees; } }
	}

	/// <summary>
	/// Starts flying the map from a location entered in the search: the map stops following the
	/// aircraft and shows that location.
	/// </summary>
	internal static class frmMapEditor
	{
		public static void StartFlight(double latitude, double longitude)
		{
			AviationMap.Instance.TrackingAirplane = false;
			AviationMap.Instance.ShowOnMap(Coordinate.FromDegrees(latitude, longitude), true);
		}
	}
}
