/*
 * Tracks the alerts of one alert type through activation, staleness, dropping and inhibition. A
 * subclass supplies UpdateActiveAlerts, CreateNewAlert and UpdateAlert, and its reports go through
 * ProcessAlertItem, which reuses a matching alert or creates one. Each Update call runs the
 * subclass scan, then ages and drops alerts, orders them by priority and finally expires
 * inhibitions. ActiveAlerts and InhibitedAlerts are shared by all of these steps. InhibitedAlerts
 * is also changed by the static inhibition event whenever an alert of this type changes its
 * inhibition.
 */
using System.Collections.Generic;

namespace lorriRo.Alerting
{
    public abstract partial class AlertUpdater
    {
        public List<Alert> ActiveAlerts;
        public bool OnlyAlertWhileInFlight;
        /// <summary>
        /// Holds alerts of this type whose InhibitionExpiration is non-zero, so a report can still
        /// find them after they leave ActiveAlerts.
        /// </summary>
        public List<Alert> InhibitedAlerts;

        public readonly AlertType AlertType;

        public Time ActivationDelay;
        public Time StaleTimeout;
        public Time DropTimeout;

        public bool HasActiveUnacknowledgedAlerts()
        {
            Alert alert;

            foreach (Alert item in ActiveAlerts)
            {
                alert = item;

                if (
                    alert.IsActive &&
                    !alert.IsAcknowledged
                )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts every listed alert, stale ones included, unlike HasActiveUnacknowledgedAlerts,
        /// which checks IsActive.
        /// </summary>
        public bool HasActiveAlerts
        {
            get
            {
                return ActiveAlerts.Count > 0;
            }
        }

        public void AddActiveAlert(Alert alert)
        {
            ActiveAlerts.Add(alert);
        }

        public void RemoveActiveAlert(int index)
        {
            ActiveAlerts.RemoveAt(index);
        }

        public FlightPhase CurrentFlightPhase
        {
            get
            {
                return FlightPhaseManager.Instance.CurrentPhase;
            }
        }

        public AlertUpdater(AlertType type) : this(type, true)
        {
        }

        /// <summary>
        /// Alerts activate when first reported, go stale 2 s after the last report and are
        /// dropped 10 s later. Inhibition changes of this type's alerts keep InhibitedAlerts
        /// current.
        /// </summary>
        public AlertUpdater(AlertType type, bool onlyAlertWhileInFlight)
        {
            AlertType = type;
            OnlyAlertWhileInFlight = onlyAlertWhileInFlight;
            ActiveAlerts = new List<Alert>();
            InhibitedAlerts = new List<Alert>();
            ActivationDelay = Time.Zero;
            StaleTimeout = Time.FromSeconds(2);
            DropTimeout = Time.FromSeconds(10);
            // Every instance subscribes to the static event, and AddToPendingAlertList filters by
            // type.
            Alert.AlertInhibitionChanged += AddToPendingAlertList;
        }

        public void Update()
        {
            // The subclass reports run first, so alerts refreshed this frame get a new
            // LastActiveTime before the staleness check.
            UpdateActiveAlerts();

            UpdateAlertDropQueue();
            SortActiveAlerts();
            UpdatePendingAlertList();
        }

        private void SortActiveAlerts()
        {
            bool activeAlertHasChanged = false;
            Alert currentOnTopAlert;
            Alert actualOnTopAlert;

            // With zero or one alert there is nothing to order.
            if (ActiveAlerts.Count <= 1)
                return;

            currentOnTopAlert = ActiveAlerts[0];

            // Scans neighbouring pairs and calls Sort only when one pair is out of order, so an
            // already ordered list is left untouched.
            for (int i = 1; i < ActiveAlerts.Count; i++)
            {
                actualOnTopAlert = ActiveAlerts[i];

                if (SortActiveAlertsCallback(currentOnTopAlert, actualOnTopAlert) > 0)
                {
                    activeAlertHasChanged = true;

                    break;
                }

                currentOnTopAlert = actualOnTopAlert;
            }

            if (activeAlertHasChanged)
                ActiveAlerts.Sort(SortActiveAlertsCallback);
        }

        /// <summary>
        /// Orders by descending Priority.Level: with levels 3 and 5, a=3, b=5 returns 1, so 5 comes
        /// first.
        /// </summary>
        private int SortActiveAlertsCallback(Alert a, Alert b)
        {
            if (a.Priority.Level == b.Priority.Level)
                return 0;

            if (a.Priority.Level < b.Priority.Level)
                return 1;

            return -1;
        }

        protected Alert ProcessAlertItem(IEquivalence activeAlertItem, object context)
        {
            Alert newAlert, baseAlert = FindBaseAlert(activeAlertItem);
            bool newlyCreated = false;

            if(baseAlert == null)
            {
                newAlert = CreateNewAlert(activeAlertItem, context);

                newAlert.UpdateSeverity();
                newAlert.OnActive(ActivationDelay);

                newlyCreated = true;
            }
            else
            {
                // A matching alert that was dropped counts as new, so it is put back into
                // ActiveAlerts.
                newlyCreated = baseAlert.WasDropped;

                UpdateAlert(baseAlert, activeAlertItem, context);

                baseAlert.UpdateSeverity();
                baseAlert.OnActive(ActivationDelay);

                newAlert = baseAlert;
            }

            // The Contains check keeps a revived alert from being listed twice.
            if(newlyCreated && !ActiveAlerts.Contains(newAlert))
                AddActiveAlert(newAlert);

            return newAlert;
        }

        protected abstract Alert CreateNewAlert(object activeAlertItem, object context);
        protected abstract void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context);

        private void UpdateAlertDropQueue()
        {
            Time currTime = Alert.CurrentTime;
            // Worked example: at 15 s, StaleTime is 13 s and DropTime is 5 s. An active alert last
            // reported at 12 s goes stale, and an inactive one last reported at 4 s is dropped.
            Time StaleTime = currTime - StaleTimeout;
            Time DropTime = currTime - DropTimeout;
            Alert alert;

            // Walks backwards because DropAlert removes entries from the list being walked.
            for (int i = ActiveAlerts.Count - 1; i >= 0; i--)
            {
                alert = ActiveAlerts[i];

                if (alert.IsActive)
                {
                    if (StaleTime.Milliseconds > alert.LastActiveTime.Milliseconds)
                    {
                        alert.OnStale();
                    }
                }
                else if (DropTime.Milliseconds > alert.LastActiveTime.Milliseconds)
                {
                    // Only alerts that are no longer active can be dropped, so an alert goes stale
                    // first and is dropped more than 10 s after its last report.
                    DropAlert(StringTable.Lookup(121831), alert);
                }
            }
        }

        public void DropAlert(string reason, Alert alert)
        {
            ActiveAlerts.Remove(alert);

            alert.OnDropped(reason);
        }

        protected abstract void UpdateActiveAlerts();

        public void ExpireAllInhibitions()
        {
            UpdatePendingAlertList(true);
        }

        private void UpdatePendingAlertList(bool force = false)
        {
            // Forcing uses Time.MaxTime, so every inhibition counts as expired.
            Time expirationTime = force ? Time.MaxTime : Alert.CurrentTime;
            Alert pendingAlert;

            // Walks backwards because expired entries are removed during the loop.
            for (int i = InhibitedAlerts.Count - 1; i >= 0; i--)
            {
                pendingAlert = InhibitedAlerts[i];

                if (expirationTime.Milliseconds >= pendingAlert.InhibitionExpiration.Milliseconds)
                {
                    pendingAlert.InhibitionExpiration = Time.Zero;

                    InhibitedAlerts.Remove(pendingAlert);
                }
            }
        }

        private void AddToPendingAlertList(Alert alert)
        {
            if (alert.Type != this.AlertType)
                return;

            int index = InhibitedAlerts.IndexOf(alert);

            // An expiration of zero marks the inhibition as cleared, so the alert leaves the list.
            if (alert.InhibitionExpiration.Milliseconds == 0)
            {
                if (index >= 0)
                    InhibitedAlerts.RemoveAt(index);

                return;
            }

            // IndexOf prevents duplicate entries when the same alert raises the event more than
            // once.
            if (index < 0)
                InhibitedAlerts.Add(alert);
        }

        private Alert FindBaseAlert(IEquivalence equivalence)
        {
            Alert b;

            // Active alerts are searched before inhibited ones, and the first equivalent alert
            // wins.
            if (FindBaseAlertHelper(ActiveAlerts, equivalence, out b))
                return b;

            if (FindBaseAlertHelper(InhibitedAlerts, equivalence, out b))
                return b;

            return null;
        }

        private bool FindBaseAlertHelper(List<Alert> alerts, IEquivalence b, out Alert alert)
        {
            foreach(Alert currentAlert in alerts)
            {
                IEquivalence a = currentAlert.Item;

                // Alerts without an Item cannot match and are skipped.
                if (a == null)
                    continue;

                if (!a.IsEquivalentTo(b))
                    continue;

                alert = currentAlert;

                return true;
            }

            alert = null;

            return false;
        }
    }
}
