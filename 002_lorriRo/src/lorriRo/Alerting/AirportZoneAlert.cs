using System;
using System.Text;
using lorriRo.Data;

namespace lorriRo.Alerting
{
	/// <summary>
	/// This alert triggers by moving in and out of the restricted "airport zone" area
	/// </summary>
	public class AirportZoneAlert : Alert
	{
		/// <summary>
		/// Actually updates the alert, triggers and updates user, and removes when needed
		/// </summary>
		public class Updater : AlertUpdater
		{
			/// <summary>
			/// This is the single instance of this alert class
			/// </summary>
			public readonly AirportZoneAlert AlertInstance;

			public Updater()
				: base(AlertType.AirportZone)
			{
				AlertInstance = new AirportZoneAlert();
			}

			/// <summary>
			/// This updater never creates alerts per item; it drives the single AlertInstance, so
			/// reaching here throws.
			/// </summary>
			protected override Alert CreateNewAlert(object activeAlertItem, object context)
			{
				throw new Exception(string.Format(StringTable.Lookup(119889), activeAlertItem, context));
			}

			protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
			{
				throw new Exception(string.Format(StringTable.Lookup(119966), baseAlert, alertItem));
			}

			protected override void UpdateActiveAlerts()
			{
				AlertInstance.UpdateSeverity();

				// Only one instance is ever added, so the active list holds at most this alert.
				if (AlertInstance.Severity > AlertSeverity.Ignore)
				{
					if (!HasActiveAlerts)
						AddActiveAlert(AlertInstance);

					AlertInstance.OnActive(ActivationDelay);
				}
				else
				{
					while (HasActiveAlerts)
						RemoveActiveAlert(0);
				}
			}
		}

		private static readonly StringBuilder DetailsText = new StringBuilder(1000);
		
		/// <summary>
		/// Are we flying and within the prohibited airport zone around an airport?
		/// </summary>
		public bool IsFlyingInAirportZone
		{
			get
			{
				return FlightPhaseManager.Instance.IsInFlight
				       && FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone;
			}
		}

		private bool wasOutsideAirportZone;

		private bool wasInsideAirportZone;

		public override bool IsInhibited
		{
			get
			{
				if (base.IsInhibited)
					return true;

				// Popups are allowed if either collision or traffic popups are enabled.
				if (AppState.AppSettings.CollisionAlertPopupsEnabled)
					return false;

				return !AppState.AppSettings.TrafficAlertPopupsEnabled;
			}
		}

		private Time informExpiryTime = Time.MinimumValue;

		public AirportZoneAlert() : base(null, AlertType.AirportZone)
		{
		}

		/// <summary>
		/// Each alert can decide what its actual alarm level should be
		/// we also have the option of supplying a "priority boost" which can bump up the
		/// priority of this alert over other equivalent alerts.  The boost only works if
		/// two alerts are at the same severity.
		/// </summary>
		protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
		{
			if (AppState.AppSettings.AreAllCollisionAlertsDisabled)
				return AlertSeverity.Ignore;

			bool flyingInAirportZone = IsFlyingInAirportZone;

			if (flyingInAirportZone)
			{
				wasInsideAirportZone = true;

				// The flags act as edge detectors, so entry and exit are handled once per
				// crossing; both start false, so the first reading after construction only primes
				// the opposite flag and raises nothing.
				if (wasOutsideAirportZone)
				{
					// We have just entered the airport zone
					wasOutsideAirportZone = false;

					// Re-entering the zone clears a previous acknowledgement so the new entry is
					// shown again.
					if (IsAcknowledged)
						IsAcknowledged = false;

					if (AppState.AppSettings.EnableAirportZoneAlert)
					{
						informExpiryTime = Time.ApplicationTime + Time.FromSeconds(20);
						return AlertSeverity.Inform;
					}

					// With the zone alert disabled in settings, entry is reported only as a
					// message and the alert stays ignored.
					AppState.MapEventRouter.MessageView.AddMessage(7, StringTable.Lookup(120098), 1);
					return AlertSeverity.Ignore;
				}
			}
			else
			{
				wasOutsideAirportZone = true;

				if (wasInsideAirportZone)
				{
					// We have just left the airport zone
					wasInsideAirportZone = false;

					// Leaving the zone never raises the alert; it only posts a message, and any
					// remaining inform window still runs out below.
					AppState.MapEventRouter.MessageView.AddMessage(7, StringTable.Lookup(120065), 1);
					return AlertSeverity.Ignore;
				}
			}

			// Keeps returning Inform until the 20-second window set on entry has passed; a
			// negative Milliseconds marks the window as unset, as Time.MinimumValue is used.
			if (informExpiryTime.Milliseconds >= 0
				&& !(Time.ApplicationTime > informExpiryTime))
				return AlertSeverity.Inform;

			informExpiryTime = Time.MinimumValue;

			// Once the window is over, the alert is marked stale a single time so the updater can
			// drop it.
			if (!IsStale)
				OnStale();

			return AlertSeverity.Ignore;
		}

		/// <summary>
		/// Allow the alert to define a (short) title that will be shown in the list of alerts
		/// </summary>
		public override string GetHeaderText()
		{
			if (IsFlyingInAirportZone)
				return StringTable.Lookup(120098);

			return FlightPhaseManager.Instance.IsInFlight ? StringTable.Lookup(120065) : StringTable.Lookup(120095);
		}

		/// <summary>
		/// Allow the alert to return a (potentially longer) description which will
		/// be possibly displayed in a detailed view
		/// </summary>
		protected override string _GetDetailedText()
		{
			// The builder is static and reused, so each call clears it first and the result is
			// copied out by ToString.
			DetailsText.Length = 0;

			DetailsText.AppendLine(GetHeaderText());
			DetailsText.AppendLine();

			if (IsFlyingInAirportZone)
			{
				Airport.Header currentAirport = FlightPhaseManager.Instance.Logic.CurrentAirport;

				string airportText = StringTable.Lookup(29573);
				if (currentAirport.IsValid)
					airportText = currentAirport.AirportName + StringTable.Lookup(46914) + currentAirport.AirportCode + StringTable.Lookup(36248);

				DetailsText.AppendLine(StringTable.Lookup(120190) + airportText);

				if (FlightPhaseManager.Instance.IsInFlight)
				{
					DetailsText.AppendLine(StringTable.Lookup(120136));
					DetailsText.AppendLine(StringTable.Lookup(120246));
				}
				else
					DetailsText.AppendLine(StringTable.Lookup(120223));
			}
			else if (FlightPhaseManager.Instance.IsInFlight)
			{
				DetailsText.AppendLine(StringTable.Lookup(120260));
				DetailsText.AppendLine(StringTable.Lookup(119856));
			}
			else
			{
				DetailsText.AppendLine(StringTable.Lookup(120223));
				DetailsText.AppendLine(StringTable.Lookup(119905));
			}
			
			return DetailsText.ToString();
		}
	}
}
