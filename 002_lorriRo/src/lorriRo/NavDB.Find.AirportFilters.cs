namespace lorriRo
{
	public partial class NavDB
	{
		public abstract partial class GeoSearchable
		{
			/// <summary>
			/// ObjectType values of the search results.
			/// </summary>
			public static class Type
			{
				public const string AirportOnly = "Airport";
				public const string Fix = "Waypoint";
				public const string CustomLocation = "CUST";
			}
		}

		public static partial class Find
		{
			/// <summary>
			/// Filter of the nearest-airport search: optionally only airports with lighted runways
			/// and/or a weather station.
			/// </summary>
			public class LightedWeatherAirportFilter
			{
				public bool RequireLighted;
				public bool RequireWeather;

				public bool Matches(Airport.Header airport)
				{
					if (RequireLighted && !airport.IsLighted)
						return false;
					if (RequireWeather && !airport.HasWeather)
						return false;
					return true;
				}
			}

			/// <summary>
			/// Filter of the airport area search: optionally only airports with a lighted runway
			/// and/or a weather station.
			/// </summary>
			public class AirportLightedWeatherFilter
			{
				public bool RequireLightedRunway;
				public bool RequireWeatherRunway;

				public bool Matches(Airport.Header airport)
				{
					if (RequireLightedRunway && !airport.IsLighted)
						return false;
					if (RequireWeatherRunway && !airport.HasWeather)
						return false;
					return true;
				}
			}
		}
	}
}
