using System;
using System.Text;

namespace lorriRo.Alerting
{
	public class AirspeedAlert : Alert
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AirspeedAlert"/> class.
		/// </summary>
		public AirspeedAlert()
			: base(null, AlertType.Airspeed)
		{
		}

		Speed? _lastAirspeed;

		/// <summary>
		/// Called when the <see cref="Alert.Severity"/> needs to be determined.
		/// </summary>
		/// <returns>
		/// The current <see cref="AlertSeverity"/>.
		/// </returns>
		/// <param name="priorityBoost">Set to the number of priority levels by which to elevate this alert.</param>
		protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
		{
			// Critical only once airspeed has been seen at least once and then goes missing. If it
			// was never received, the alert stays at Ignore.
			if (Globals.Settings.SupportAirspeed)
			{
				// _lastAirspeed is never cleared, so after a loss the alert stays Critical until
				// airspeed returns. Turning support off yields Ignore and keeps the old value.
				if (Globals.Flight.IndicatedAirspeed != null)
					_lastAirspeed = Globals.Flight.IndicatedAirspeed;
				else if (_lastAirspeed != null)
					return AlertSeverity.Critical;
			}

			return AlertSeverity.Ignore;
		}

		/// <summary>
		/// Gets the alert's header text.
		/// </summary>
		/// <returns>
		/// The alert's header text.
		/// </returns>
		public override string GetHeaderText()
		{
			return ("Airspeed Alert");
		}

		/// <summary>
		/// Gets the detailed text for the alert.
		/// </summary>
		/// <returns></returns>
		protected override string _GetDetailedText()
		{
			return ("Airspeed is not available from AHARS.");
		}

		private static StringBuilder _textBuilder = new StringBuilder(400);

		public class Updater : AlertUpdater
		{
			public readonly AirspeedAlert AlertInstance;

			/// <summary>
			/// Holds the most recently constructed updater.
			/// </summary>
			public static AirspeedAlert.Updater Instance { get; private set; }

			public Updater()
				: base(AlertType.Airspeed)
			{
				AlertInstance = new AirspeedAlert();
				Instance = this;
			}

			/// <summary>
			/// This updater manages the single AlertInstance, so the generic creation and update
			/// paths throw.
			/// </summary>
			protected override Alert CreateNewAlert(object activeAlertItem, object context)
			{
				throw new Exception(string.Format("Attempting to create a new Terrain Proximity Alert from item {0} with context {1}. This should not happen.", activeAlertItem, context));
			}

			protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
			{
				throw new Exception(string.Format("Attempting to update Terrain Proximity Alert {0} with item {1}. This should not happen.", baseAlert, alertItem));
			}

			protected override void UpdateActiveAlerts()
			{
				AlertInstance.UpdateSeverity();

				var severity = AlertInstance.Severity;
				if (severity > AlertSeverity.Ignore)
				{
					// The one instance is added at most once, while OnActive runs on every update
					// above Ignore.
					if (!HasActiveAlerts)
						AddActiveAlert(AlertInstance);

					AlertInstance.OnActive(ActivationDelay);
					return;
				}

				while (HasActiveAlerts)
					RemoveActiveAlert(0);
			}
		}
	}
}
