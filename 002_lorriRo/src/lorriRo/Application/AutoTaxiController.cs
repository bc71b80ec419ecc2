using System;

namespace lorriRo.Application
{
	/// <summary>
	/// Shows the current airport's close-up (apron and taxiway diagram) on its own while the
	/// airplane is on the ground and AutoDisplayAirportsWhenOnGround is set. Leaving the chart view
	/// by hand disables it until the airplane next comes to the ground; leaving the ground hands
	/// the map back.
	/// </summary>
	public class AutoTaxiController
	{
		public static readonly AutoTaxiController Instance = new AutoTaxiController();

		private bool _isInitialized;

		/// <summary>
		/// True while the controller holds the map on the airport close-up.
		/// </summary>
		public bool IsEnabled { get; private set; }

		/// <summary>
		/// Set by Disable: the user has left the close-up, so it is not shown again on this stay on
		/// the ground.
		/// </summary>
		public bool IsDisabledByUser { get; private set; }

		public void Initialize()
		{
			if (_isInitialized)
				return;
			_isInitialized = true;
			FlightPhaseManager.Instance.CurrentPhaseChanged += OnPhaseChanged;
			FlightPhaseManager.Instance.Updated += Update;
		}

		private void OnPhaseChanged(FlightPhase previous, FlightPhase current)
		{
			// Each new arrival on the ground may show the close-up again.
			if (current == FlightPhase.OnGround)
				IsDisabledByUser = false;
			Update();
		}

		/// <summary>
		/// Engages on the ground at a known airport when the setting is on; lets go once airborne
		/// or when the setting is turned off.
		/// </summary>
		public void Update()
		{
			var onGround = FlightPhaseManager.Instance.IsOnGround;
			var airport = FlightPhaseManager.Instance.Logic.CurrentAirport;

			if (!AppState.AppSettings.AutoDisplayAirportsWhenOnGround || !onGround)
			{
				IsEnabled = false;
				return;
			}

			if (IsEnabled || IsDisabledByUser || airport.IsNull)
				return;

			IsEnabled = ZoomToAirport(airport);
		}

		/// <summary>
		/// The map (a WPF control) is reached only here, so the rules above also run where WPF
		/// can't load.
		/// </summary>
		private static bool ZoomToAirport(Airport.Header airport)
		{
			var map = AviationMap.Instance;
			return map != null && map.ZoomToAirportView(airport);
		}

		/// <summary>
		/// The user left the airport close-up: stop showing it until the next landing.
		/// </summary>
		public void Disable()
		{
			IsEnabled = false;
			IsDisabledByUser = true;
		}

		/// <summary>
		/// The user went back to following the aircraft: the close-up may show again.
		/// </summary>
		public void Reenable()
		{
			IsDisabledByUser = false;
			Update();
		}

		/// <summary>
		/// A flight plan form covered the map; once it closes the close-up is shown again if it
		/// should be.
		/// </summary>
		public static void NotifyFlightPlanFormClosed()
		{
			Instance.IsEnabled = false;
			Instance.Update();
		}
	}
}
