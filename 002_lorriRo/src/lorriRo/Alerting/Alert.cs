/*
 * Abstract base for alerts that tracks each alert's severity, acknowledgement, inhibition and
 * activation over time, and holds static alert settings shared by every instance. A caller sets
 * the static CurrentTime and then drives each alert. It calls OnActive on every cycle the alert's
 * condition holds and OnStale when the condition stops. UpdateSeverity asks the subclass for a
 * severity and clears acknowledgement when severity rises. UpdateResponse folds each alert's sound
 * and visual response into running maxima that the caller passes by reference. Acknowledgement and
 * inhibition are stored as Time values, where zero milliseconds means unset.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.MapLayers;

namespace lorriRo.Alerting
{
    public abstract class Alert
    {
        /// <summary>
        /// UpdateAlertStore sets this store, and every alert reads from it.
        /// </summary>
        public static AlertSettingsStore AlertStore;

        /// <summary>
        /// Holds the settings for the current flight phase. When it is null, the three sub-settings
        /// below are also set to null.
        /// </summary>
        public static AlertSettings AlertSettings;
        public static AlertSettings.TerrainSettings TerrainSettings;
        public static AlertSettings.ObstructionSettings ObstructionSettings;
        public static AlertSettings.AirTrafficSettings AirTrafficSettings;

        /// <summary>
        /// GetDetailedText sets this to the alert whose text was requested most recently.
        /// </summary>
        protected static Alert LastAlertQueriedForDetailedText;

        /// <summary>
        /// Shared clock that activation, acknowledgement and staleness all stamp, so it must be set
        /// before OnActive, OnStale, SetAcknowledged or the IsAcknowledged setter run.
        /// </summary>
        public static Time CurrentTime;

        public readonly AlertType Type;

        public readonly IEquivalence Item;

        /// <summary>
        /// UpdateSeverity replaces this with a new AlertPriority when severity changes, and it
        /// overwrites SubLevel on every call.
        /// </summary>
        public AlertPriority Priority;

        public Distance Distance { get; protected set; }

        public Time ETA { get; protected set; }

        public bool IsNew { get; set; }
        public bool WasDropped { get; private set; } = false;
        public bool IsStale { get; private set; }

        /// <summary>
        /// Zero milliseconds means the alert is not acknowledged; otherwise it holds the
        /// CurrentTime at acknowledgement.
        /// </summary>
        public Time AcknowledgeTime;

        public virtual bool IsAcknowledged
        {
            get => AcknowledgeTime.Milliseconds != 0;
            set
            {
                bool wasAck = IsAcknowledged;

                // _SetAckContext does nothing when the alert is already in the requested state, so
                // the hook below fires only on a real transition.
                _SetAckContext(value, ref AcknowledgeTime);

                if(wasAck != IsAcknowledged)
                    OnAcknowledgedChanged();
            }
        }

        protected virtual void OnAcknowledgedChanged()
        {
        }


        /// <summary>
        /// A nonzero value raises HighestInhibitionLevel to the current Severity if that is higher,
        /// and zero resets it to Ignore. The static event fires only when the milliseconds differ,
        /// but the virtual hook runs on every set.
        /// </summary>
        public Time InhibitionExpiration
        {
            get => _inhibitionExpiration;
            set
            {
                bool changed = (_inhibitionExpiration.Milliseconds != value.Milliseconds);

                bool wasInhibited = (value.Milliseconds != 0);
                _inhibitionExpiration.Milliseconds = value.Milliseconds;

                if (wasInhibited
                    && (Severity > HighestInhibitionLevel))
                    HighestInhibitionLevel = Severity;
                else if (!wasInhibited)
                    HighestInhibitionLevel = AlertSeverity.Ignore;

                if (changed && (AlertInhibitionChanged != null))
                    AlertInhibitionChanged(this);

                OnInhibitionExpirationChanged();
            }
        }

        protected virtual void OnInhibitionExpirationChanged()
        {
        }

        /// <summary>
        /// Escalation breaks through inhibition. For example, inhibiting at Warning records
        /// Warning, so if severity later rises above Warning, this returns false even though the
        /// expiration stays nonzero.
        /// </summary>
        public virtual bool IsInhibited => InhibitionExpiration.Milliseconds != 0 &&
            Severity <= HighestInhibitionLevel;


        public AlertSeverity HighestInhibitionLevel { get; protected set; }


        protected Time _inhibitionExpiration;

        public AlertSeverity Severity => Priority.Severity;

        /// <summary>
        /// The event is static, so each subscriber hears about inhibition changes on every alert
        /// instance.
        /// </summary>
        public static event Action<Alert> AlertInhibitionChanged;

        /// <summary>
        /// While the alert is inactive, this holds the time it was first seen, which starts the
        /// activation delay. While active, it is refreshed on each OnActive call. OnStale sets it
        /// to the time the alert went stale.
        /// </summary>
        public Time LastActiveTime;

        public bool IsActive
        {
            get => _active;
            private set
            {
                if (_active != value)
                {
                    _active = value;
                }
            }
        }

        private bool _active = false;
        public int SortIndex = -1;

        /// <summary>
        /// Returns true only on the call that moves the alert from inactive to active. For example,
        /// with a 3000 ms delay and the alert first seen at 10000, a call at 11000 returns false
        /// and a call at 13000 activates it. After OnStale, the delay counts from the stale time
        /// instead.
        /// </summary>
        public virtual bool OnActive(Time activationDelay)
        {
            bool activated = false;

            if (IsActive == false)
            {
                if (LastActiveTime.Milliseconds == 0)
                    LastActiveTime = CurrentTime;

                // Returning here leaves LastActiveTime at the first-seen time, so elapsed time
                // builds up across calls.
                if (((CurrentTime - LastActiveTime).Milliseconds < activationDelay.Milliseconds))
                    return false;

                activated = true;
                IsNew = true;
                WasDropped = false;
                IsStale = false;
                IsActive = true;
            }

            // This runs for both newly activated and already active alerts, keeping the last-seen
            // time current.
            LastActiveTime = CurrentTime;
            return activated;
        }

        /// <summary>
        /// Unlike the property setter, this restamps AcknowledgeTime even when the alert is already
        /// acknowledged. The hook still fires only on a state change.
        /// </summary>
        public void SetAcknowledged()
        {
            bool wasAck = IsAcknowledged;

            AcknowledgeTime = CurrentTime;

            if (wasAck != IsAcknowledged)
                OnAcknowledgedChanged();
        }

        /// <summary>
        /// Marks the alert inactive and asks the alert view, if one exists, to repaint.
        /// </summary>
        public virtual void OnStale()
        {
            IsStale = true;
            LastActiveTime = CurrentTime;
            IsActive = false;

            if (AppServices.AppSettings.AlertView != null)
                AppServices.AppSettings.AlertView.Invalidate();
        }

        /// <summary>
        /// This only sets a flag and leaves IsActive unchanged. The next activation in OnActive
        /// clears the flag.
        /// </summary>
        public virtual void OnDropped(string reason)
        {
            Log.Info("Dropping Alert: {Reason} | {Alert}", reason, this);
            WasDropped = true;
        }

        public bool WasSeverityChanged { get; private set; } = false;

        public virtual bool IsDisabled => false;

        public virtual bool CanBeInhibited => true;

        /// <summary>
        /// For example, if the current severity is Warning and the subclass returns Alerting,
        /// OnSeverityChanging may veto by returning the current severity. Otherwise
        /// PreviousSeverity is recorded, Priority is replaced, and because severity rose, the alert
        /// becomes new and unacknowledged. A decrease keeps the acknowledgement. The method returns
        /// true only when severity actually changed on this call.
        /// </summary>
        internal bool UpdateSeverity()
        {
            int subLevel = 0;

            AlertSeverity newSeverity = OnDetermineSeverity(ref subLevel);

            if (Priority.Severity != newSeverity)
            {
                newSeverity = OnSeverityChanging(newSeverity);

                if (Priority.Severity != newSeverity)
                {
                    PreviousSeverity = Priority.Severity;
                    Priority = new AlertPriority(newSeverity);
                    WasSeverityChanged = true;

                    if (newSeverity > PreviousSeverity)
                    {
                        IsNew = true;
                        // Goes through the property setter so that OnAcknowledgedChanged fires if
                        // the alert was acknowledged.
                        IsAcknowledged = false;
                    }
                }
                else
                {
                    WasSeverityChanged = false;
                }
            }
            else
            {
                WasSeverityChanged = false;
            }

            // The boost reported by the subclass is applied on every call, even when severity did
            // not change.
            Priority.SubLevel = subLevel;
            return WasSeverityChanged;
        }

        /// <summary>
        /// The subclass returns its severity and may write a priority boost into the ref parameter,
        /// which starts at zero.
        /// </summary>
        protected abstract AlertSeverity OnDetermineSeverity(ref int priorityBoost);

        protected virtual AlertSeverity OnSeverityChanging(AlertSeverity newSeverity)
        {
            return newSeverity;
        }

        public virtual void OnUnacknowledgedSeverityIncrease()
        {
        }

        /// <summary>
        /// Disabled alerts contribute nothing. Sound is folded in even for acknowledged alerts,
        /// because inhibition rather than acknowledgement silences them. Visuals are skipped once
        /// the alert is acknowledged. Both comparisons rely on enum ordering, where a greater value
        /// is more urgent.
        /// </summary>
        public void UpdateResponse(ref AlertSoundResponse sound,
            ref WarningMode visual)
        {
            if (IsDisabled)
                return;

            AlertSoundResponse thisSoundResponse = GetSoundResponse;

            if (thisSoundResponse > sound)
            {
                sound = thisSoundResponse;
            }

            if (IsAcknowledged)
                return;

            WarningMode thisVisual = GetVisualResponse;

            if (thisVisual > visual)
                visual = thisVisual;
        }

        /// <summary>
        /// Inhibition silences the alert, Alerting and above squawk, any other non-Ignore severity
        /// dings, and Ignore is silent.
        /// </summary>
        public virtual AlertSoundResponse GetSoundResponse
        {
            get
            {
                if (IsInhibited)
                    return AlertSoundResponse.Silent;

                if (Severity >= AlertSeverity.Alerting)
                    return AlertSoundResponse.Squawk;
                if (Severity > AlertSeverity.Ignore)
                    return AlertSoundResponse.Ding;
                return AlertSoundResponse.Silent;
            }
        }

        /// <summary>
        /// Inhibition is not checked here; only acknowledgement, in UpdateResponse, suppresses the
        /// visual response.
        /// </summary>
        public virtual WarningMode GetVisualResponse
        {
            get
            {
                if (Severity >= AlertSeverity.Warning)
                    return WarningMode.PopUp;

                // Any severity between Ignore and Warning shows a button; Ignore shows nothing.
                if (Severity > AlertSeverity.Ignore)
                    return WarningMode.ShowButton;

                return WarningMode.Disabled;
            }
        }

        public AlertSeverity PreviousSeverity { get; protected set; }

        protected abstract string _GetDetailedText();

        /// <summary>
        /// Fetches the subclass text and then records this alert as the last one queried.
        /// </summary>
        public string GetDetailedText()
        {
            string returnValue = _GetDetailedText();

            LastAlertQueriedForDetailedText = this;

            return returnValue;
        }

        public abstract string GetHeaderText();

        public Alert(IEquivalence item, AlertType type)
        {
            Item = item;
            Type = type;
        }

        // Simple wrapper helper for alert ack/unack pairs
        private void _SetAckContext(bool value, ref Time context)
        {
            // Zero milliseconds means the context is unset.
            bool hasValue = context.Milliseconds != 0;

            if (value == hasValue)
                return; // redundant, do nothing

            if (value)
                context = CurrentTime;
            else
                context.Milliseconds = 0;

        }

        // Simple, common helper for alert to create its own text out of distance and eta
        protected string _FindDistanceAndETA()
        {
            return _FindDistanceAndETA(this.Distance, this.ETA);
        }

        /// <summary>
        /// Returns "??" when the distance is null. Returns only the ToStringNM(1) distance text
        /// when the ETA is invalid or the alert is stale, so stale alerts show no countdown.
        /// Otherwise it joins the distance and ETA with "/", for example the distance text followed
        /// by "/05.3 (mins)" for an ETA of 5.25 minutes.
        /// </summary>
        protected string _FindDistanceAndETA(lorriRo.Distance distance,
            lorriRo.Time eta)
        {
            string etaString;
            if (!distance.IsNull)
            {
                string distString = distance.ToStringNM(1);

                if (eta.IsValid && !this.IsStale)
                {
                    // Examples: 45.0 becomes "45.0 (mins)", 5.25 becomes "05.3 (mins)", and 0.5
                    // becomes "30secs". The value is in minutes.
                    double timeMins = eta.ToMinutes();

                    if (timeMins >= 30)
                        etaString = timeMins.ToString("0.0") + " (mins)";
                    else if (timeMins >= 1)
                        etaString = timeMins.ToString("00.0") + " (mins)";
                    else
                        etaString = ((int)(timeMins * 60)).ToString() + "secs";

                    return distance.ToStringNM(1) + "/" + etaString;
                }

                return distance.ToStringNM(1);
            }

            return "??";
        }

        public override string ToString()
        {
            // "%" marks an acknowledged alert, and the "i" for inhibited overrides it, giving for
            // example "[Terrain: Warning i]".
            string state = this.IsAcknowledged ? "%" : "";

            if (this.IsInhibited)
                state = "i";

            return "[" + this.Type.ToString() + ": " + this.Severity.ToString() + " " + state + "]";
        }

        /// <summary>
        /// Opens the settings menu matching the alert type at the given screen point. Terrain and
        /// obstruction alerts share the collision menu, and any type not listed does nothing.
        /// </summary>
        public static void PopSettingsMenu(
            Alert alert, Point point)
        {
            switch(alert.Type)
            {
                case AlertType.Terrain:
                case AlertType.Obstruction:
                    MainMenuController.SettingsMenu_CollisionAlerts(point);
                    break;
                case AlertType.AirTraffic:
                    MainMenuController.SettingsMenu_TrafficAlerts(point);
                    break;
                case AlertType.VST:
                    MainMenuController.SettingsMenu_VST(point);
                    break;
                case AlertType.Airspace:
                    MainMenuController.SettingsMenu_AirspaceAlerts(point);
                    break;
                case AlertType.AirportZone:
                    MainMenuController.CollisionAlerts_SetAirportZoneMode(Coordinate.Null, point, null);
                    break;
                case AlertType.Timer:
                    CountdownTimer.OpenEditor(null);
                    break;
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so the static fields may be left partly updated.
        /// Route sub-segment buffers always take the Cruise thresholds. Elevation highlight buffers
        /// take the current phase's thresholds unless a route is being edited.
        /// </summary>
        public static void UpdateAlertStore()
        {
            try
            {
                var newStore = AppState.AppSettings.Alerts;
                AlertStore = newStore;

                AlertSettings newSettings = AlertStore.GetFlightPhaseSettings(
                    FlightPhaseManager.Instance.CurrentPhase);
                AlertSettings = newSettings;

                if (AlertSettings != null)
                {
                    TerrainSettings = AlertSettings.Terrain;
                    ObstructionSettings = AlertSettings.Obstructions;
                    AirTrafficSettings = AlertSettings.AirTraffic;
                    // These use the Cruise thresholds explicitly, not the current phase's
                    // settings.
                    Waypoint.RouteSubSegment.WarningBuffer = AlertStore.Cruise.Terrain.AglInformThreshold;
                    Waypoint.RouteSubSegment.CriticalBuffer = AlertStore.Cruise.Terrain.AglWarnThreshold;
                }
                else
                {
                    TerrainSettings = null;
                    ObstructionSettings = null;
                    AirTrafficSettings = null;
                }

                if(TerrainSettings != null)
                { // Syncs the elevation highlight buffers with the current alert settings
                    AppState.AppSettings.ElevationHighlights.WarnBuffer
                        = TerrainSettings.AglWarnThreshold;
                    AppState.AppSettings.ElevationHighlights.InformBuffer
                        = TerrainSettings.AglInformThreshold;
                }


                // This runs after the block above, so while a route is being edited it overrides
                // the phase-based highlight buffers with the Cruise values.
                if ((RouteLayer.Instance != null)
                    && RouteLayer.Instance.IsBeingEdited)
                {   // Update relative to route being edited instead of user flight phase
                    AlertSettings cruiseSettings = AlertStore.GetFlightPhaseSettings(FlightPhase.Cruise);
                    AppState.AppSettings.ElevationHighlights.WarnBuffer = cruiseSettings.Terrain.AglWarnThreshold;
                    AppState.AppSettings.ElevationHighlights.InformBuffer = cruiseSettings.Terrain.AglInformThreshold;
                }
            }
            catch(Exception e)
            {
                Log.Error("Failed to update alert store for current flight phase: {Phase}, {e}",
                    FlightPhaseManager.Instance.CurrentPhase, e);
            }
        }
    }
}
