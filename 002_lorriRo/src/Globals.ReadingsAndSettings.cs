using System.Collections.Generic;
using lorriRo;

// More of the shared objects that the instruments, alerts and the main menu reach
// through Globals: the flight readings, the settings access of the main menu, and the main
// menu's recent click points.
internal static partial class Globals
{
	/// <summary>
	/// Readings of the flight: ground speed from the aircraft state; indicated airspeed and G
	/// load as the air data and accelerometer sources give them (null while none does), with the
	/// extremes of G load seen since the last reset.
	/// </summary>
	public static readonly FlightReadings Flight = new FlightReadings();

	/// <summary>
	/// The settings the instruments read, and the main menu's settings actions.
	/// </summary>
	public static readonly SettingsAccess Settings = new SettingsAccess();

	/// <summary>
	/// Screen points of the latest map clicks (cleared when the main menu opens).
	/// </summary>
	public static readonly List<System.Drawing.Point> RecentClickPoints = new List<System.Drawing.Point>();

	internal class FlightReadings
	{
		private float? gLoad;

		/// <summary>
		/// Ground speed (AppState.AircraftStatus.Speed); null before the aircraft state exists.
		/// </summary>
		public Speed? Speed
		{
			get { return AppState.AircraftStatus != null ? AppState.AircraftStatus.Speed : (Speed?)null; }
		}

		public Speed? IndicatedAirspeed { get; set; }

		/// <summary>
		/// The current G load; each reading also moves MaxGLoad and MinGLoad.
		/// </summary>
		public float? GLoad
		{
			get { return gLoad; }
			set
			{
				gLoad = value;
				if (value.HasValue)
				{
					if (!MaxGLoad.HasValue || value.Value > MaxGLoad.Value)
						MaxGLoad = value;
					if (!MinGLoad.HasValue || value.Value < MinGLoad.Value)
						MinGLoad = value;
				}
			}
		}

		public float? MaxGLoad { get; private set; }
		public float? MinGLoad { get; private set; }

		public void ResetGLoadExtremes()
		{
			MaxGLoad = gLoad;
			MinGLoad = gLoad;
		}
	}

	internal class SettingsAccess
	{
		/// <summary>
		/// Indicated airspeed is shown instead of ground speed.
		/// </summary>
		public bool SupportAirspeed { get; set; }

		public Distance.DisplayModeEnum DistanceDisplayMode
		{
			get { return AppState.AppSettings.DistanceDisplayMode; }
		}

		/// <summary>
		/// Closes an open settings menu before the main menu opens.
		/// </summary>
		public void CloseIfOpen()
		{
			AppServices.AppSettings.ClosePopups();
		}

		/// <summary>
		/// Moves the map to a place at a scale; from is where the move starts (the aircraft).
		/// </summary>
		public void MoveMapTo(Coordinate from, Coordinate to, int scale, bool centerEvenIfInView)
		{
			AppState.Map.SetScale(scale);
			AppState.Map.ShowOnMap(to, centerEvenIfInView);
		}

		/// <summary>
		/// The aircraft profile settings (AircraftProfileForm); createNew starts a new profile.
		/// </summary>
		public void ShowSettings(IForm owner, bool createNew)
		{
			AppServices.AppSettings.ShowForm(owner, createNew);
		}
	}
}
