/*
 * Raises a single descent-timing alert based on public static values (target waypoint, descent
 * flag, vertical speed, distances and altitudes) that this class only reads. The nested Updater
 * creates the one VSTAlert; each UpdateActiveAlerts call recomputes its severity, then either
 * empties the active list or adds the alert and calls OnActive. Severity resets acknowledgement
 * whenever the target waypoint changes. It stays silent while inhibited, inside the airport zone,
 * or after acknowledgement for that waypoint, and once at Inform it holds there. Entering Cruise
 * forgets both remembered waypoints.
 */
using static lorriRo.NavDB;
using System;
using System.Text;

namespace lorriRo.Alerting
{
    public class VSTAlert : Alert
	{
#pragma warning disable 0169, 1591
        /// <summary>
        /// Nothing in this class assigns these shared fields after initialization; the severity and
        /// text methods only read them.
        /// </summary>
        public static bool IsTimeToBeginDescent = false;
        public static Waypoint TargetWaypoint = null;
        public static Airport.Header Airport = lorriRo.Airport.Header.Null;
        public static Distance DescentDistance = lorriRo.Distance.Null;
        public static VerticalSpeed VST = VerticalSpeed.Null;
        public static Distance PatternDistance = lorriRo.Distance.Null;
        public static Altitude PatternAltitude = Altitude.Null;
        /// <summary>
        /// Waypoint seen on the previous severity pass, used to detect a change of target by
        /// reference.
        /// </summary>
        private Waypoint lastTargetWaypoint = null;
        /// <summary>
        /// While the target equals this, the alert is suppressed; it starts null, so a null target
        /// is also suppressed.
        /// </summary>
        private Waypoint lastTargetWaypointAcknowledged = null;
        /// <summary>
        /// Static buffer shared by all instances; its contents persist between calls to
        /// _GetDetailedText.
        /// </summary>
        private static StringBuilder sb = new StringBuilder(1000);
#pragma warning restore

        public override WarningMode GetVisualResponse { get { return AppContext.AppSettings.VSTAlertMode; } }

        public VSTAlert()
            : base(null, AlertType.VST)
        {
            // Clearing both fields lets the same waypoint alert again after a return to cruise;
            // the next pass then sees a change and resets.
            FlightPhaseManager.Instance.CurrentPhaseChanged += (old, next) => {
                if (next == FlightPhase.Cruise) {
                    this.lastTargetWaypoint = null;
                    this.lastTargetWaypointAcknowledged = null;
                }
            };
        }

        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        {
            // A new target costs one pass returning Ignore while inhibition, acknowledgement and
            // previous severity are cleared, so the alert can rise only on the following pass.
            if (TargetWaypoint != lastTargetWaypoint) {
                this.lastTargetWaypoint = TargetWaypoint;
                InhibitionExpiration = Time.Zero;
                IsAcknowledged = false;
                PreviousSeverity = AlertSeverity.Ignore;
                return AlertSeverity.Ignore;
            }

            if (IsInhibited) {
                return AlertSeverity.Ignore;
            }

            // Once acknowledged, an already active alert is made stale and stays ignored until the
            // target changes.
            if (TargetWaypoint == lastTargetWaypointAcknowledged) {
                if (IsActive) {
                    OnStale();
                }
                return AlertSeverity.Ignore;
            }

            if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone) {
                return AlertSeverity.Ignore;
            }

            if (IsTimeToBeginDescent) {
                return AlertSeverity.Inform;
            }

            // Latches Inform after the descent flag drops, until acknowledgement, inhibition, a
            // new target or the airport zone ends it.
            if (Severity == AlertSeverity.Inform) {
                return AlertSeverity.Inform;
            }

            if (IsActive) {
                OnStale();
            }
            return AlertSeverity.Ignore;
        }

        public override bool OnActive(Time activationDelay)
        {
            return base.OnActive(activationDelay);
        }

        protected override AlertSeverity OnSeverityChanging(AlertSeverity newSeverity)
        {
            return base.OnSeverityChanging(newSeverity);
        }

        protected override void OnAcknowledgedChanged()
        {
            base.OnAcknowledgedChanged();
            if (IsAcknowledged) {
                // Remembers which waypoint was acknowledged so OnDetermineSeverity can suppress
                // it.
                this.lastTargetWaypointAcknowledged = this.lastTargetWaypoint;
            }
        }

        public override string GetHeaderText()
        {
            // With no vertical speed the header shows only the negative label, and an active alert
            // is made stale.
            if (VST.IsNull) {
                if (IsActive) {
                    OnStale();
                }
                return Localization.VST_ALERT_NEGATIVE_VST;
            } else if (VST.FPM <= 0) {
                return Localization.VST_ALERT_NEGATIVE_VST + VST;
            }

            return Localization.VST_ALERT_POSITIVE_VST + VST;
        }

        protected override string _GetDetailedText()
        {
            // Without a target the previous buffer text is returned unchanged.
            if (TargetWaypoint == null) {
                return sb.ToString();
            }

            sb.Length = 0;

            if (VST.FPM > 0) {
                sb.AppendLine(Localization.VST_ALERT_VST_POS + VST.FPM + Localization.VMIN);
            } else {
                sb.AppendLine(Localization.VST_ALERT_VST_ZERO + VST.FPM + Localization.VMIN);
            }

            sb.AppendLine(Localization.VST_ALERT_DESIRED_DESCENT_DISTANCE + DescentDistance);

            // A valid airport switches the label to the pattern wording.
            String targetWaypoint = Airport.IsValid ? Localization.VST_ALERT_PATTERN_WAYPOINT : Localization.VST_ALERT_TARGET_WAYPOINT;
            sb.AppendLine(Localization.VST_ALERT_TARGET_WAYPOINT + targetWaypoint + " - " + TargetWaypoint.DisplayName);

            if (Airport.IsValid) {
                if (PatternDistance.IsValid) {
                    sb.AppendLine(Localization.VST_ALERT_TARGET_ETA + PatternDistance);
                }
            }

            if (PatternAltitude.IsValid) {
                String alt = Airport.IsValid ? Localization.VST_ALERT_PATTERN_ALT : Localization.VST_ALERT_TARGET_ALT;
                sb.AppendLine(alt + Localization.VST_ALERT_ALTITUDE + PatternAltitude);
            }

            return sb.ToString();
        }

        public class Updater : AlertUpdater
        {
            /// <summary>
            /// Holds the most recently constructed Updater.
            /// </summary>
            private static VSTAlert.Updater instance;
            public static VSTAlert.Updater Instance {
                get { return VSTAlert.Updater.instance; }
                private set { VSTAlert.Updater.instance = value; }
            }

            public readonly VSTAlert AlertInstance;

            public Updater()
                : base(AlertType.VST)
            {
                VSTAlert.Updater.Instance = this;
                this.AlertInstance = new VSTAlert();
            }

            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                // This updater never builds alerts from items; UpdateActiveAlerts manages
                // AlertInstance directly.
                throw new Exception(String.Format(Localization.ProgramError_AlertUpdaterShouldntBeCalledToCreateANewAlert, activeAlertItem, context));
            }

            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                throw new Exception(String.Format(Localization.ProgramError_AlertUpdaterShouldntBeCalledToUpdateAnAlert, baseAlert, alertItem));
            }

            protected override void UpdateActiveAlerts()
            {
                AlertInstance.UpdateSeverity();

                switch (AlertInstance.Severity) {
                    case AlertSeverity.Ignore: {
                            // Removes entries from index 0 until the list is empty.
                            while (HasActiveAlerts) {
                                RemoveActiveAlert(0);
                            }
                            break;
                        }
                    default: {
                            // Adds the alert only once, but OnActive runs on every pass whose
                            // severity is not Ignore.
                            if (!HasActiveAlerts) {
                                AddActiveAlert(AlertInstance);
                            }
                            AlertInstance.OnActive(this.ActivationDelay);
                            break;
                        }
                }
            }
        }
    }
}
