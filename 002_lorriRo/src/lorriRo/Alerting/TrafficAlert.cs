/*
 * Maintains one always-present air traffic alert built from ADS-B traffic reports, with a static
 * instance owned by the nested Updater. Each Update snapshots TrafficLayer.Reports and drops
 * reports decoded more than 65 seconds ago. It also skips reports outside an altitude band around
 * own GPS altitude and keeps a distance-sorted list of reports at Inform or above under
 * ReportsLock. The worst report found sets the cached severity, Distance and header text. When
 * that severity is above Ignore outside the current airport zone, the Updater activates the alert
 * and shows the traffic radar, retrying on later cycles while showing it fails.
 */
namespace lorriRo.Alerting
{
    using System.Text;
    using System.Collections.Generic;
    using System;
    using lorriRo.Adsb.Messages;
    using lorriRo.Data;
    using static lorriRo.Utilities;
    using lorriRo.MapLayers;
    using Adsb;
    using MapControls;

    public class TrafficAlert : Alert
    {
        public struct AltitudeRange
        {

            public Altitude Min;
            public Altitude Max;
        }
        public class Updater : AlertUpdater
        {
            /// <summary>
            /// Created by the Updater constructor and read by UpdateIfNeeded, so constructing
            /// another Updater replaces the shared instance.
            /// </summary>
            public static TrafficAlert AlertInstance;
            private bool RadarShowPending;

            /// <summary>
            /// Forces an Update once the 12 second deadline set by the last Update has passed; does
            /// nothing before any Updater exists.
            /// </summary>
            public static void UpdateIfNeeded()
            {
                if (AlertInstance != null && Time.ApplicationTime > AlertInstance.MaxTimeForNextUpdate)
                {
                    AlertInstance.Update();
                }
            }

            public Updater(AdsbDevice adsbDevice) : base(AlertType.AirTraffic, false) { AlertInstance = new TrafficAlert(adsbDevice); }

            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                // The single instance is never created or updated per item through these base
                // paths, so both throw.
                throw new Exception("TrafficAlert must always be active (duh!).  It is updated by the AlertUpdater class." + activeAlertItem);
            }

            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                throw new Exception("TrafficAlert must always be active (duh!).  It is updated by the AlertUpdater class." + baseAlert);
            }

            protected override void UpdateActiveAlerts()
            {
                // Update runs first so that _Severity, the value OnDetermineSeverity returns,
                // reflects this cycle's reports before UpdateSeverity is called.
                AlertInstance.Update();
                AlertInstance.UpdateSeverity();

                var severity = AlertInstance.Severity;
                if (severity > AlertSeverity.Ignore
                    && Alert.AirTrafficSettings != null
                    && !FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                {
                    // Auto show the traffic radar instrument.
                    if (!HasActiveAlerts)
                    {
                        AddActiveAlert(AlertInstance);
                    }

                    // Shows the radar when OnActive reports activation or an earlier attempt
                    // returned false; RadarShowPending stays set until ShowRadarInstrument returns
                    // true.
                    if (AlertInstance.OnActive(ActivationDelay) || RadarShowPending)
                    {

                        RadarShowPending = !AlertInstance.ShowRadarInstrument();
                    }
                }
                else if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone
                    && AlertInstance.Severity > AlertSeverity.Ignore)
                {
                    // Inside the current airport zone an alert above Ignore is made stale instead
                    // of shown.
                    AlertInstance.OnStale();
                }
            }
        }

        // Minimum distance at which to raise a warning about an airborne aircraft
        static readonly Altitude TrafficAlertVerticalMinimumSeparation = Altitude.FromFeet(2500);
        /// <summary>
        /// The bands start inverted, Min at the maximum and Max at the minimum, until
        /// UpdateMinMaxAltitudeFilter sets them.
        /// </summary>
        public static Altitude MinAltitudeFilterWarning = Altitude.MaximumAltitude;
        public static Altitude MaxAltitudeFilterWarning = Altitude.MinimumAltitude;
        public static Altitude MinAltitudeFilterCaution = Altitude.MaximumAltitude;
        public static Altitude MaxAltitudeFilterCaution = Altitude.MinimumAltitude;

        /// <summary>
        /// Without a GPS altitude both bands are -4200 to 42000 ft. Otherwise the margin is a tenth
        /// of own altitude plus a fixed separation: at 5000 ft the margin is 500 + 2500, giving a
        /// warning band of 2000 to 8000 ft. The caution band uses the clearance range chosen in
        /// settings instead of 2500.
        /// </summary>
        public static void UpdateMinMaxAltitudeFilter()
        {
            var ac = AppState.Gps.Altitude;
            MinAltitudeFilterWarning = Altitude.FromFeet(-4200);
            MaxAltitudeFilterWarning = Altitude.FromFeet(42000);
            MinAltitudeFilterCaution = Altitude.FromFeet(-4200);
            MaxAltitudeFilterCaution = Altitude.FromFeet(42000);
            if (ac != null)
            {
                var acAlt = ac.Value;
                // Negative GPS altitude is clamped to zero, so at sea level the warning band is
                // -2500 to 2500 ft.
                if (acAlt.Feet < 0)
                    acAlt.Feet = 0;

                var altPersent = Altitude.FromFeet(acAlt.Feet / 10);
                MinAltitudeFilterWarning = Altitude.FromFeet(acAlt.Feet - altPersent.Feet - TrafficAlertVerticalMinimumSeparation.Feet);
                MinAltitudeFilterCaution = Altitude.FromFeet(acAlt.Feet - altPersent.Feet - TrafficAlertClearanceRange.Feet);
                MaxAltitudeFilterWarning = Altitude.FromFeet(acAlt.Feet + altPersent.Feet + TrafficAlertVerticalMinimumSeparation.Feet);
                MaxAltitudeFilterCaution = Altitude.FromFeet(acAlt.Feet + altPersent.Feet + TrafficAlertClearanceRange.Feet);

            }
        }
        // Distance within which to raise a warning
        public static readonly Distance DefaultWarningDistance = Distance.FromNauticalMiles(2);
        /// <summary>
        /// Mutable copy of the 2 NM default; DetermineReportSeverity compares against it.
        /// </summary>
        public static Distance WarningDistance = DefaultWarningDistance;

        // Distance at which there's no point in trying to get the traffic alert out of the way.
        private static readonly Distance PointlessToClearDistance = Distance.FromNauticalMiles(0.5);

        /// <summary>
        /// Uses 6076 ft per nautical mile, so a 5 NM setting gives 30380 ft.
        /// </summary>
        static int TrafficAlertDistanceInFeet
        {
            get
            {
                // Convert Nm to ft.
                return AppState.AppSettings.TrafficAlertDistanceNM * 6076;
            }
        }

        /// <summary>
        /// The clearance range setting is cast to an index into TrafficReport.AltRanges.
        /// </summary>
        static Altitude TrafficAlertClearanceRange => TrafficReport.AltRanges[(int)AppState.AppSettings.TrafficAlertClearanceRange];

        /// <summary>
        /// Indicates if this alert has been temporarily disabled. This happens by default
        /// if the player turned off Traffic Alert Popups in settings.
        /// </summary>
        public override bool IsDisabled => !AppState.AppSettings.TrafficAlertPopupsEnabled;

        /// <summary>
        /// The user has dismissed the traffic alert.
        /// </summary>
        public override bool IsAcknowledged
        {
            // With popups disabled the alert always reads as acknowledged. The setter still stores
            // the base value, which takes effect again once popups are re-enabled.
            get { return AppState.AppSettings.TrafficAlertPopupsEnabled ? base.IsAcknowledged : true; }
            set { base.IsAcknowledged = value; }
        }

        /// <summary>
        /// Guards Reports, the persistent list that both passes of Update modify.
        /// </summary>
        public readonly object ReportsLock = new object();
        public List<TrafficReport> Reports = new List<TrafficReport>();
        /// <summary>
        /// Snapshot of TrafficLayer.Reports rebuilt on each Update and kept in layer order, not
        /// sorted.
        /// </summary>
        List<TrafficReport> ReportsCopy = new List<TrafficReport>();
        StringBuilder DescriptionBuilder = new StringBuilder();
        public TrafficReport WorstReport;

        AlertSeverity _Severity = AlertSeverity.Ignore;

        private readonly AdsbDevice AdsbDevice;

        private bool IsFlying;
        public Time MaxTimeForNextUpdate;

        public TrafficAlert(AdsbDevice adsbDevice) : base(null, AlertType.AirTraffic) { AdsbDevice = adsbDevice; }

        public override string ToString()
        {
            var acked = IsAcknowledged ? " (Acknowledged)" : "";
            var inhibitted = IsInhibited ? " (Inhibitted)" : acked;
            // Takes the first snapshot entry, which follows TrafficLayer order rather than
            // distance.
            var nearestObject = ReportsCopy.Count > 0 ? ReportsCopy[0] : null;
            if (nearestObject != null) return
                $"{this.Severity}{inhibitted} {this.Distance} {nearestObject.Altitude}, {nearestObject.CallSign}";

            return
                $" (Nothing detected)";
        }

        public void Update()
        {
            // The deadline is set before any early return, so even skipped updates postpone
            // UpdateIfNeeded by 12 seconds.
            MaxTimeForNextUpdate = Time.ApplicationTime + Time.FromSeconds(12);

            if (Alert.AirTrafficSettings == null)
            {
                if (IsActive)
                {
                    OnStale();
                }

                // Unless the map's render count exceeds 7, the alert store is left unchanged.
                if (AviationMap.Instance.RenderGisMapCount > 7)
                {
                    Alert.UpdateAlertStore();
                }

                return;
            }

            // Set above 20 knots, the same threshold GetRelativeCourseText uses.
            IsFlying = AppState.Gps.Speed != null && AppState.Gps.Speed.Value.Knots > 20;

            var cutoffDecodedTime = Time.ApplicationTime - Time.FromSeconds(65);
            var worstAlertSeverity = AlertSeverity.Ignore;
            TrafficReport worstReport = null;

            UpdateMinMaxAltitudeFilter();
            // If copying fails, the error is logged and the whole update is skipped, leaving
            // severity, WorstReport and Reports unchanged.
            try
            {
                ReportsCopy.Clear();
                ReportsCopy.AddRange(TrafficLayer.Reports);
            }
            catch (Exception ex)
            {
                Log.Warn("TrafficAlert.Update", ex);
                return;
            }

            var carProfile = AircraftProfile.Current.AircraftID;

            Lock.Execute(ReportsLock, "TrafficAlert.Update", () =>
            {
                foreach (var report in ReportsCopy)
                {
                    report.IsStale = report.DecodedTime < cutoffDecodedTime;

                    if (report.IsStale)
                    {
                        var staleIndex = FindReport(report.AlertKey);
                        if (staleIndex >= 0)
                            Reports.RemoveAt(staleIndex);
                        continue;
                    }

                    // Reports with a known altitude outside the caution band are marked NoFactor.
                    // They are not ranked, and any entry already in Reports stays until it goes
                    // stale.
                    if (!report.Altitude.IsNull
                        && (report.Altitude < MinAltitudeFilterCaution || report.Altitude > MaxAltitudeFilterCaution))
                    {
                        report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                        continue;
                    }

                    // Refreshes the report's own status; its AlertSeverity is read below.
                    report.UpdateAlertStatus(false);

                    // Tracked reports take no part in the worst-report choice and cause no change
                    // to Reports.
                    if (report.IsBeingTracked)
                        continue;

                    // The null check makes the first eligible report the worst even at Ignore, so
                    // WorstReport can be set while severity is Ignore.
                    if (report.AlertSeverity > worstAlertSeverity || worstReport == null)
                    {
                        worstAlertSeverity = report.AlertSeverity;
                        worstReport = report;
                    }

                    // Scan to see if this plane is already in the list, update if needed.
                    var foundInList = FindReport(report.AlertKey);
                    // Reports below Inform leave the list. A new object with a known key replaces
                    // the old entry, and unknown keys are appended.
                    if (report.AlertSeverity < AlertSeverity.Inform)
                    {
                        if (foundInList >= 0)
                            Reports.RemoveAt(foundInList);
                    }
                    else if (foundInList >= 0)
                    {
                        if (!ReferenceEquals(Reports[foundInList], report))
                            Reports[foundInList] = report;
                    }
                    else
                    {
                        Reports.Add(report);
                    }
                }

                // Nearest first, by distance in quarter feet.
                Reports.Sort(CompareDistance);
            });

            int x;
            // Iterating backwards keeps indices valid across RemoveAt. This pass runs under
            // ReportsLock.
            Lock.Execute(ReportsLock, "TrafficAlert.Update", () =>
            {
                // Catches stale entries whose key no longer appears in the snapshot, which the
                // first pass never visits.
                for (x = Reports.Count - 1; x >= 0; x--)
                {
                    var report = Reports[x];
                    report.IsStale = report.DecodedTime < cutoffDecodedTime;

                    if (report.IsStale)
                    {
                        Log.Info("Stale report detected from -- ", report.CallSign);
                        Reports.RemoveAt(x);
                    }
                }
            });

            // With popups disabled the severity is forced to Ignore, which keeps the Updater from
            // auto-showing the radar.
            if (AppState.AppSettings.TrafficAlertPopupsEnabled)
            {
                _Severity = worstAlertSeverity;
                WorstReport = worstReport;
                Distance = (worstReport != null ? worstReport.Distance : Distance.Null);
            }
            else
            {
                _Severity = AlertSeverity.Ignore;
                WorstReport = null;
                Distance = Distance.Null;
            }
        }

        int CompareDistance(TrafficReport a, TrafficReport b)
        {
            return a.Distance.QuarterFeet.CompareTo(b.Distance.QuarterFeet);
        }

        /// <summary>
        /// Linear search by AlertKey; returns -1 when no entry matches.
        /// </summary>
        int FindReport(uint key)
        {

            for (var i = 0; i < Reports.Count; i++)
            {
                if (Reports[i].AlertKey == key)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Checks run in a fixed order and each also sets AlertState. With a 5 NM setting and
        /// traffic inside the warning band, 3 NM gives Inform, 1.5 NM gives Warning and 0.4 NM
        /// gives Critical. Ground traffic, unconfirmed reports and slow non-airborne traffic give
        /// Ignore.
        /// </summary>
        public static AlertSeverity DetermineReportSeverity(TrafficReport report)
        {
            if (report.IsOnGround)
            {
                report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                return AlertSeverity.Ignore;
            }

            var distance = report.Distance; // distance in feet.

            // Traffic that is not airborne counts as slow unless a horizontal velocity above 7
            // knots is available.
            var isSlowUnknownTraffic = !report.IsAirborne
                && (!report.IsHorizontalVelocityAvailable || !(report.HorizontalVelocityKnots > 7));

            // ClassifyRange runs even for reports the next check rejects.
            report.ClassifyRange();

            // A report is ignored while ghost detection is active or until it has been updated at
            // least twice.
            if (report.GhostDetectCounter > 0 || report.UpdateCounter < 2)
            {
                report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                return AlertSeverity.Ignore;
            }


            if (isSlowUnknownTraffic || distance.Feet > TrafficAlertDistanceInFeet || report.Altitude < MinAltitudeFilterCaution || report.Altitude > MaxAltitudeFilterCaution)
            {
                report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                return AlertSeverity.Ignore;
            }

            // Inside the caution limits but beyond WarningDistance or outside the warning band,
            // the report only informs.
            if (distance > WarningDistance || report.Altitude < MinAltitudeFilterWarning || report.Altitude > MaxAltitudeFilterWarning)
            {
                report.AlertState = TrafficReport.AlertStateEnum.Near;
                return AlertSeverity.Inform;
            }

            if (distance <= PointlessToClearDistance)
            {
                report.AlertState = TrafficReport.AlertStateEnum.Danger;
                return AlertSeverity.Critical;
            }

            report.AlertState = TrafficReport.AlertStateEnum.Danger;
            return AlertSeverity.Warning;
        }

        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        {
            // Returns the value cached by Update and leaves priorityBoost unchanged.
            return _Severity;
        }

        public override string GetHeaderText()
        {
            if (WorstReport == null)
            {
                return "Nothing worrying nearby";
            }

            var relaviteCourse = GetRelativeCourseText(WorstReport.RelativeCourse);

            var altitudeString = WorstReport.Altitude.IsValid
                ? WorstReport.Altitude.Feet + "ft"
                : "unknown altitude";
            return
                $"Nearby traffic -- {relaviteCourse} {Distance.ToStringNM(1)} {altitudeString}{WorstReport.Heading.Degrees360} deg";
        }

        string GetRelativeCourseText(Angle relativeCourse)
        {
            // Above 20 knots the direction is given as a clock hour relative to own course;
            // slower, as a compass point.
            return AppState.Gps.Speed != null
            && AppState.Gps.Speed.Value.Knots > 20
            ? relativeCourse.ToClockHour()
            : Geo.DegreesToCompass(relativeCourse.Degrees360);
        }
        protected override string _GetDetailedText()
        {
            return "";
        }

        /// <summary>
        /// When severity rises before the user acknowledges it, the radar is shown for anything
        /// above Ignore.
        /// </summary>
        public override void OnUnacknowledgedSeverityIncrease()
        {
            if (Severity > AlertSeverity.Ignore)
            {
                ShowRadarInstrument();
            }
        }

        /// <summary>
        /// Returns true when no traffic radar exists, when it is not triggered by alerts, or after
        /// acknowledging and showing it. Inform-level traffic not strictly inside the radar's
        /// display range returns the current IsAcknowledged without showing anything. For example,
        /// Inform traffic at 4 NM with a 3 NM range returns false unless the alert is already
        /// acknowledged.
        /// </summary>
        public bool ShowRadarInstrument()
        {
            var trafficRadar = AppState.FindInstrument(InstrumentType.TrafficInstrument)
                               as TrafficRadar;
            if (trafficRadar != null)
            {
                if (trafficRadar.IsTriggeredByTrafficAlerts)
                {
                    if (Severity <= AlertSeverity.Inform)
                    {
                        var distance = Distance;
                        if (!(distance.InNauticalMiles < trafficRadar.DisplayRangeNM))
                        {
                            return IsAcknowledged;
                        }
                    }

                    // Acknowledges even when the radar is already visible, so later cycles do not
                    // retry.
                    SetAcknowledged();

                    if (!trafficRadar.IsVisibleNow)
                        trafficRadar.SetVisibility("Traffic alert", true, WorstReport, true);
                }
            }

            return true;
        }
    }
}
