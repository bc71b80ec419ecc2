using System;
using System.Collections.Generic;
using lorriRo.Adsb;
using lorriRo.Application;

namespace lorriRo.Alerting
{
	public partial class AlertManager
	{
		public static readonly AlertManager Instance = new AlertManager();
		public static bool IsPaused;

		/// <summary>
		/// The map control of the alert provider control.
		/// </summary>
		AviationMap m_mapControl;

		/// <summary>
		/// The GPS of the context.
		/// </summary>
		GPS m_gps;
		/// <summary>
		/// The alert updaters.
		/// </summary>
		AlertUpdater [] m_alertUpdaters;

		/// <summary>
		/// The alert update period in milliseconds.
		/// </summary>
		const int m_alertUpdatePeriod = 250;

		/// <summary>
		/// The warning count unsilence validity period in milliseconds.
		/// </summary>
		const int m_warningCountUnsilenceValidityPeriod = 2000;

		/// <summary>
		/// The time when <see cref="m_hasWarningCountReachedSilense"/> was last set.
		/// </summary>
		Time m_whenWarningCountReachedSilence;
		/// <summary>
		/// The alert update timer.
		/// </summary>
		Timer m_alertUpdateTimer;
		/// <summary>
		/// The number of updates left in warning mode.
		/// </summary>
		int m_warningUpdatesLeft;
		/// <summary>
		/// A value indicating whether the current state of the alert provider
		/// is such that warning updates will apply.
		/// </summary>
		bool m_hasWarningCountReachedSilense;

		/// <summary>
		/// The sound IDs that are still active in the terrain callouts.
		/// </summary>
		bool[] m_oldSildentForIDs;

		/// <summary>
		/// The active alerts collected during the current update.
		/// </summary>
		List<Alert> m_newActiveAlerts;

		/// <summary>
		/// The alert that had the highest active severity.
		/// </summary>
		Alert m_highestActiveAlert;

		/// <summary>
		/// Gets the current route data that is being used for alerts.
		/// </summary>
		public readonly lorriRo.RouteData.RouteData_CurrentProjection RouteData;
		
		/// <summary>
		/// A custom lock object to guard the lists etc.
		/// </summary>
		public readonly object Lock = new object();

		/// <summary>
		/// All active alerts.
		/// </summary>
		public readonly List<Alert> AllAlerts = new List<Alert>();

		/// <summary>
		/// The newly triggered alerts list.
		/// </summary>
		public readonly List<Alert> NewAlerts = new List<Alert>();

		/// <summary>
		/// The severity changes list.
		/// </summary>
		public readonly List<Alert> SeverityChanges = new List<Alert>();

		/// <summary>
		/// The unacknowledged alerts list.
		/// </summary>
		public readonly List<Alert> UnacknowledgedAlerts = new List<Alert>();

		/// <summary>
		/// The acknowledged alerts list.
		/// </summary>
		public readonly List<Alert> AcknowledgedAlerts = new List<Alert>();

		/// <summary>
		/// Alerts that are stale.
		/// </summary>
		public readonly List<Alert> StaleAlerts = new List<Alert>();

		/// <summary>
		/// Alerts that were inhibited.
		/// </summary>
		public readonly List<Alert> InhibitedAlerts = new List<Alert>();

		/// <summary>
		/// The ignored alerts list.
		/// </summary>
		public readonly List<Alert> IgnoredAlerts = new List<Alert>();

		/// <summary>
		/// The event of the alerts updated.
		/// </summary>
		public event Action AlertsUpdated = null;

		/// <summary>
		/// The highest active severity.
		/// </summary>
		public AlertSeverity HighestActiveSeverity
		{
			get;
			private set;
		}

		/// <summary>
		/// The highest unacknowledged severity.
		/// </summary>
		public AlertSeverity HighestUnacknowledgedSeverity
		{
			get;
			private set;
		}

		AlertManager()
		{
			RouteData = (lorriRo.RouteData.RouteData_CurrentProjection)lorriRo.RouteData.GetExisting(lorriRo.RouteData.RouteType.CurrentProjection);
			m_newActiveAlerts = new List<Alert>();
			m_oldSildentForIDs = new bool[Enum.GetValues(typeof(AlertSounds.SoundID)).Length];
			FlightPhaseManager.Instance.CurrentPhaseChanged += HandleFlightPhaseChanged;
		}

		#region Implementation
		void HandleFlightPhaseChanged(FlightPhase a, FlightPhase b)
		{
			Alert.UpdateAlertStore();
		}

		/// <summary>
		/// Configure the alert provider control.
		/// </summary>
		/// <param name="mapControl">The instantiated map control.</param>
		public void Configure(AviationMap mapControl, GPS gps, AdsbDevice adsbDevice)
		{
			// Configure runs once; a second call returns here and keeps the first map, GPS and
			// updaters.
			if (m_alertUpdateTimer != null)
				return;

			m_mapControl = mapControl;
			m_gps = gps;
			m_alertUpdateTimer = new Timer("AlertProvider.UpdateTimer",
				m_alertUpdatePeriod, HandleAlertUpdateTimerTick);
			m_alertUpdaters = new AlertUpdater[] {
				new AirspaceAlert.GroupUpdater(gps, RouteData),
				new ObstructionAlert.Updater(gps, RouteData),
				new TerrainAlert.Updater(gps, RouteData),
				new TrafficAlert.Updater(adsbDevice),
				new VSTAlert.Updater(),
				new AirportZoneAlert.Updater(),
				new AdsbAlert.Updater(),
				new CountdownTimer.TimerAlert.TimerAlertUpdater(),
			};

			// The timer is enabled only after the updaters array exists, because the tick handler
			// loops over it.
			m_alertUpdateTimer.Enabled = true;
		}

		public bool AreActiveAlertsToShow()
		{
			if (AcknowledgedAlerts.Count > 0 ||
				UnacknowledgedAlerts.Count > 0 ||
				InhibitedAlerts.Count > 0)
			{
				return true;
			}

			return false;
		}

		void HandleIsSilencedChanged(IForm form)
		{
			UpdateWarningCount();
		}

		bool UpdateWarningCount()
		{
			bool changedWarningState = false;

			// Every sound ID starts unmarked, so any callout not replayed in this pass is reset
			// further down.
			Array.Clear(m_oldSildentForIDs, 0, m_oldSildentForIDs.Length);
			if (!TerrainAlert.Updater.Instance.AlertInstance.IsAcknowledged)
			{
				AlertSounds.SoundID[] terrainSoundIDs =
					TerrainAlert.Updater.Instance.AlertInstance.Callouts.ActiveList.ToArray();
				for (int i = 0; i < terrainSoundIDs.Length; i++)
				{
					AlertSounds.SoundID id = terrainSoundIDs[i];
					if (id == AlertSounds.SoundID.None)
						continue;

					// The enum value is used as an index, so m_oldSildentForIDs must be at least
					// as long as the highest SoundID value.
					m_oldSildentForIDs[(int)id] = true;
					AlertSounds.Instance.PlaySound(id);
					switch (id)
					{
						// Only pull-up and sink-rate callouts report a change of warning state;
						// other terrain sounds still play and stay marked but return false.
						case AlertSounds.SoundID.CriticalPullUp:
						case AlertSounds.SoundID.WarningPullUp:
						case AlertSounds.SoundID.WarningSinkRate:
							changedWarningState = true;
							break;
					}
				}
			}

			// A sound is reset only when it was not marked above, so an acknowledged terrain alert
			// resets every sound.
			for (int i = 0; i < m_oldSildentForIDs.Length; i++)
			{
				if (m_oldSildentForIDs[i])
					continue;

				AlertSounds.Instance.ResetSound((AlertSounds.SoundID)i);
			}

			return changedWarningState;
		}

		/// <summary>
		/// Clear the alerts list of all alerts.
		/// </summary>
		public void ClearAlerts()
		{
			AllAlerts.Clear();
			NewAlerts.Clear();
			StaleAlerts.Clear();
			InhibitedAlerts.Clear();
			AcknowledgedAlerts.Clear();
			UnacknowledgedAlerts.Clear();
			IgnoredAlerts.Clear();
			HighestUnacknowledgedSeverity = AlertSeverity.Ignore;
			SeverityChanges.Clear();
		}

		/// <summary>
		/// Expire all the inhibitions in the alert updaters.
		/// </summary>
		public void ExpireAllInhibitions()
		{
			// One failing updater is logged and skipped so that the rest still expire their
			// inhibitions.
			foreach (AlertUpdater updater in m_alertUpdaters)
			{
				try
				{
					updater.ExpireAllInhibitions();
				}
				catch (Exception ex)
				{
					Log.WarnLimited("EAI.Exception",
						new object[] { updater, ex });
				}
			}
		}

		bool m_firstTime = false;

		void HandleAlertUpdateTimerTick(object sender, EventArgs e)
		{
			HandleAlertUpdateTimerElapsed(System.Threading.Thread.CurrentThread.Name);
		}

		void HandleAlertUpdateTimerElapsed(string outerThreadName)
		{
			// While map events are suspended the whole pass is skipped, so the public lists keep
			// their last contents.
			if (AppState.MapEventRouter.IsSuspended)
				return;

			Alert.CurrentTime = Time.ApplicationTime;
			RouteData.EnsureUpdatedRecently(Time.FromMilliseconds(3000));
			Alert.UpdateAlertStore();
			m_newActiveAlerts.Clear();
			// Updaters run outside the lock and fill m_newActiveAlerts; only the final swap into
			// the public lists takes Lock.
			foreach (AlertUpdater updater in m_alertUpdaters)
			{
				try
				{
					if (updater.OnlyAlertWhileInFlight)
					{
						// Updaters flagged in-flight only are skipped before the Departing phase,
						// and their alerts are left out of this pass.
						if (FlightPhaseManager.Instance.CurrentPhase < FlightPhase.Departing)
							continue;
					}

					updater.Update();
					foreach (Alert alert in updater.ActiveAlerts)
					{
						if (!ShouldShowAlert(alert))
							continue;

						m_newActiveAlerts.Add(alert);
					}
				}
				catch (Exception ex)
				{
					Log.WarnLimited("AlertUpdateException",
						new object[] { updater, ex });
				}
			}
			
			// The sort is ascending by Level, so lower priority levels come first in AllAlerts and
			// in every group list.
			m_newActiveAlerts.Sort(CompareAlertPriority);

			// Readers of the public lists should take Lock, because UpdateAlertLists clears and
			// refills them all.
			lorriRo.Lock.Execute(Lock, "AlertManager.UpdateAlertLists", UpdateAlertLists);

			RaiseAlertsUpdated();
		}

		public static event Action<Alert> NewAlertTriggered = null;
		public void RaiseAlertsUpdated()
		{
			if (null != AlertsUpdated)
			{
				// Exceptions from the UI invoke or from subscribers are swallowed so that the
				// update loop keeps running.
				try
				{
					AppState.MainForm.Invoke("AlertManager.RaiseAlertsUpdated",
						() => AlertsUpdated());
				}
				catch
				{
				}
			}
		}
		#endregion

		int CompareAlertPriority(Alert a, Alert b)
		{
			// Level combines severity and sub-level, so severity always decides before sub-level
			// does.
			return a.Priority.Level.CompareTo(b.Priority.Level);
		}

		bool ShouldShowAlert(Alert alert)
		{
			return GetWarningMode(alert) != WarningMode.Disabled;
		}

		WarningMode GetWarningMode(Alert alert)
		{
			// An airspace group with no main alert is hidden; otherwise its mode comes from the
			// settings for its airspace type.
			AirspaceAlert.Group group = alert as AirspaceAlert.Group;
			if (group != null)
			{
				if (group.MainAlert == null)
					return WarningMode.Disabled;

				return AppState.AppSettings.GetWarningModeForAirspaceType(
					group.MainAlert.AirspaceEntry.AirspaceType);
			}

			if (alert is TrafficAlert)
			{
				// Traffic pops up from Warning severity upward and below that only shows a button.
				if (alert.Severity >= AlertSeverity.Warning)
					return WarningMode.PopUp;

				return WarningMode.ShowButton;
			}

			if (alert is ObstructionAlert)
				return WarningMode.ShowButton;

			if (alert is TerrainAlert)
				return WarningMode.PopUp;

			if (alert is VSTAlert)
				return AppState.AppSettings.VSTAlertMode;

			if (alert is AirportZoneAlert)
				return WarningMode.ShowButton;

			if (alert is AdsbAlert)
				return WarningMode.PopUp;

			if (alert is CountdownTimer.TimerAlert)
				return WarningMode.PopUp;

			// Alert types not listed here are treated as Disabled and are never shown.
			return WarningMode.Disabled;
		}

		void UpdateAlertLists()
		{
			// ClearAlerts resets HighestUnacknowledgedSeverity to Ignore, so the loop below
			// rebuilds it from scratch.
			ClearAlerts();
			AllAlerts.AddRange(m_newActiveAlerts);
			m_newActiveAlerts.Clear();

			AlertSeverity highestSeverity = AlertSeverity.Ignore;
			Alert highestAlert = null;
			foreach (Alert alert in AllAlerts)
			{
				// The strict comparison keeps the first alert of the top severity, which is the
				// lowest-priority one because of the ascending sort.
				if (alert.Severity > highestSeverity)
				{
					highestSeverity = alert.Severity;
					highestAlert = alert;
				}

				// The groups are exclusive in this order: stale, then inhibited, then active.
				// Ignore-severity active alerts are never counted as new, acknowledged or
				// unacknowledged.
				if (alert.IsStale)
				{
					StaleAlerts.Add(alert);
				}
				else if (alert.IsInhibited)
				{
					InhibitedAlerts.Add(alert);
				}
				else if (alert.IsActive)
				{
					if (alert.WasSeverityChanged)
						SeverityChanges.Add(alert);

					if (alert.Severity == AlertSeverity.Ignore)
					{
						IgnoredAlerts.Add(alert);
					}
					else
					{
						if (alert.IsNew)
							NewAlerts.Add(alert);

						if (alert.IsAcknowledged)
						{
							AcknowledgedAlerts.Add(alert);
						}
						else
						{
							UnacknowledgedAlerts.Add(alert);
							if (alert.Severity > HighestUnacknowledgedSeverity)
								HighestUnacknowledgedSeverity = alert.Severity;
						}
					}
				}
			}

			// Before Departing the highest active severity is reported as Ignore, while the
			// unacknowledged severity is not reset.
			if (AppState.AircraftStatus.FlightPhase < FlightPhase.Departing)
				highestSeverity = AlertSeverity.Ignore;

			// The stored alert and severity change only when the severity changes, so a new alert
			// at the same severity keeps the old reference.
			if (HighestActiveSeverity != highestSeverity)
			{
				Log.Info("HighestActiveSeverityChanged",
					new object[] { HighestActiveSeverity, highestSeverity, m_highestActiveAlert, highestAlert });
				m_highestActiveAlert = highestAlert;
				HighestActiveSeverity = highestSeverity;
			}
		}
	}
}
