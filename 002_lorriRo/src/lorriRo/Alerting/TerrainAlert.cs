/*
 * Projects the aircraft's altitude and vertical speed forward over the elevation samples of the
 * projected route. Each sample's clearance and time to reach are rated against the configured
 * clearance and ETA thresholds through a severity table, giving one terrain alert with a severity,
 * a main alert point and per-threshold alert points. The nested CalloutProcessor then layers
 * spoken callouts on top, reading and raising the alert's committed severity and priority boost.
 * The Updater drives each cycle: TerrainAlert.Update runs either the full projection or, inside an
 * airport zone, only the callouts, both under Lock, and then severity, activation and the map's
 * terrain alert level are set. Per-callout-class arrays remember the severity each class was
 * acknowledged at, so a callout alerts again only when it escalates.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Text;
using lorriRo.Data;
using lorriRo.MapLayers;
using OpenTK;
using RouteData = lorriRo.RouteData;

namespace lorriRo.Alerting
{
    public partial class TerrainAlert : Alert, IEquivalence
    {
        #region Inner Classes and Enums

        /// <summary>
        /// Turns the latest aircraft state into the callout list for one cycle. Each Update clears
        /// ActiveList, starts WorstAlertSeverity from the parent's committed severity and lets each
        /// check add sounds and raise that severity; the parent then merges both back.
        /// </summary>
        public class CalloutProcessor
        {
            #region Fields

            /// <summary>
            /// Gives access to the parent's private committed severity, vertical speed and
            /// CurrentAGL, and lets SinkRateAlert write the parent's priority boost.
            /// </summary>
            private TerrainAlert _parentAlert;
            /// <summary>
            /// Rebuilt on every Update. Its order matters because GetHeaderText shows the first
            /// entry: a sink-rate, glide or takeoff sound, else the generic terrain sound, with the
            /// 500 ft sound appended last.
            /// </summary>
            public List<AlertSounds.SoundID> ActiveList;
            /// <summary>
            /// Set when the aircraft descends through 500 ft after being armed. Cleared when the
            /// FiveHundred sound reports completion or when the callout is re-armed above 650 ft.
            /// </summary>
            public bool WasFiveHundredTriggered;
            /// <summary>
            /// Armed once AGL exceeds 650 ft; the gap between 650 and 500 ft keeps small altitude
            /// changes around 500 ft from retriggering the callout.
            /// </summary>
            private bool _shouldShowFiveHundred;

            /// <summary>
            /// Slopes for the two sink-rate bands. SinkRateAlert multiplies the excess descent rate
            /// by their _Units and shifts right 10 bits, so each acts as _Units/1024 feet of limit
            /// per extra foot per minute.
            /// </summary>
            private readonly IntegerFloats.Scalar10 _lowSinkRate, _highSinkRate, _highSinkRateMinDist, _lowSinkRateCeiling;
            /// <summary>
            /// Worst severity seen this cycle. Only HighestWarningAlert raises it; the settling
            /// period in Update forces it to Ignore.
            /// </summary>
            public AlertSeverity WorstAlertSeverity;

            private FlightPhase _flightPhase;
            private Altitude _currentAGL;
            private Altitude _currentAGL_MDA;
            private VerticalSpeed _currentVS;
            /// <summary>
            /// _currentTakeOffTooLow and _currentIsLanding are latched only when the flight phase
            /// changes, not re-read on every update.
            /// </summary>
            private bool _currentTakeOffTooLow;
            private bool _currentIsLanding;
            /// <summary>
            /// Counts updates since the last phase change. Together with _phaseForValidation it
            /// holds back callouts until a new phase has been seen for three updates.
            /// </summary>
            private int _validationCounter;
            private FlightPhase _phaseForValidation;

            #endregion

            #region Constructors and Destructors

            /// <summary>
            /// Subscribes to the static SoundCompleted event so the 500 ft callout stops repeating
            /// once its sound has played.
            /// </summary>
            public CalloutProcessor(TerrainAlert parentAlert)
            {
                ActiveList = new List<AlertSounds.SoundID>();

                // The _highSinkRate pair serves descents from 1600 fpm; the pair named
                // _lowSinkRateCeiling and _lowSinkRate serves descents of 6200 fpm or more.
                _highSinkRate = new IntegerFloats.Scalar10 { Value = 0.62 };
                _highSinkRateMinDist = new IntegerFloats.Scalar10 { Value = 0.48 };
                _lowSinkRateCeiling = new IntegerFloats.Scalar10 { Value = 0.42 };
                _lowSinkRate = new IntegerFloats.Scalar10 { Value = 0.35 };

                _parentAlert = parentAlert;

                AlertSounds.SoundCompleted += Callouts_SoundCompleted;
            }

            #endregion

            #region Private Methods and Operators

            /// <summary>
            /// Ends the repeated 500 ft callout, because FivehundredCalloutAlert keeps adding the
            /// sound while WasFiveHundredTriggered is set.
            /// </summary>
            private void Callouts_SoundCompleted(AlertSounds.SoundID soundID)
            {
                if (soundID == AlertSounds.SoundID.FiveHundred)
                    WasFiveHundredTriggered = false;
            }

            /// <summary>
            /// Must run after the parent has computed its committed severity and vertical speed for
            /// the cycle, since both are copied here.
            /// </summary>
            public void Update()
            {
                _flightPhase = FlightPhaseManager.Instance.CurrentPhase;

                // On a phase change the counter restarts and the takeoff and landing flags are
                // re-latched from the flight phase manager.
                if (_flightPhase != _phaseForValidation)
                {
                    _validationCounter = 0;
                    _phaseForValidation = _flightPhase;

                    _currentTakeOffTooLow = FlightPhaseManager.Instance.IsTakeOff;
                    _currentIsLanding = FlightPhaseManager.Instance.IsLanding;
                }
                // After a phase change the counter reaches 1 and then 2 on the next two calls, and
                // both are rejected below. Callouts therefore first sound on the third update in
                // the new phase.
                ++_validationCounter;

                int currentSampleDistanceCorrection;
                ActiveList.Clear();

                WorstAlertSeverity = _parentAlert._commitSeverity;
                _currentAGL = _parentAlert.CurrentAGL;
                _currentAGL_MDA = AppContext.AircraftStatus.MinAGL_Projected;
                _currentVS = _parentAlert._currentVS;

                // While descending, both AGL values are lowered by the vertical speed divided by
                // 32 with rounding, about 1.9 seconds of descent. At -1600 fpm, (-1600 + 16) >> 5
                // is -50 ft, since the arithmetic shift rounds toward negative infinity.
                if (_currentVS.FPM < 0)
                {
                    currentSampleDistanceCorrection = _currentVS.FPM + 16 >> 5;
                    _currentAGL.Feet += currentSampleDistanceCorrection;
                    _currentAGL_MDA.Feet += currentSampleDistanceCorrection;
                }

                // Settling period. Returning here leaves ActiveList empty, skipping even the 500
                // ft callout, and the Ignore severity cannot raise the parent's committed
                // severity.
                if (_validationCounter <= 2)
                {
                    WorstAlertSeverity = AlertSeverity.Ignore;
                    return;
                }

                // Inside the current airport zone only the generic terrain and 500 ft callouts are
                // considered. A sink-rate callout takes precedence: when it fires, the glide and
                // takeoff checks are skipped.
                if (!FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone && !SinkRateAlert())
                {
                    GlideAlert();
                    TakeOffAlert();
                }

                // With no specific callout but a severity above Inform, a generic sound is added:
                // CautionTerrain for Warning and TerrainTerrain for any other severity above
                // Inform.
                if (ActiveList.Count == 0 && WorstAlertSeverity > AlertSeverity.Inform)
                {
                    if (WorstAlertSeverity == AlertSeverity.Warning)
                        ActiveList.Add(AlertSounds.SoundID.CautionTerrain);
                    else
                        ActiveList.Add(AlertSounds.SoundID.TerrainTerrain);
                }
                // Evaluated last and independently of the checks above, so its sound is appended
                // after any other callout.
                FivehundredCalloutAlert();
            }

            /// <summary>
            /// Returns true only when it has added a sink-rate or pull-up sound, which tells Update
            /// to skip the glide and takeoff checks.
            /// </summary>
            private bool SinkRateAlert()
            {
                if (!Alert.AlertStore.CalloutsEnabled.SinkRate || !Constants.DoesElevationsDataExist)
                    return false;

                AlertSounds.SoundID sound;
                // Descent rate is positive when descending; anything under 1600 fpm, including any
                // climb, is out of range.
                int currentRateOfDescent = -_currentVS.FPM;
                if (currentRateOfDescent < 1600)
                    return false;

                // Low band defaults: limits are measured from 1600 fpm, with base limits of 350 ft
                // for the caution and 100 ft for the warning.
                int clearanceThreshold = 1600;
                int baseThresholdMSL = 350;
                int lowClearanceThreshold = 100;
                IntegerFloats.Scalar10 slope = _highSinkRate;
                IntegerFloats.Scalar10 differenceDecent = _highSinkRateMinDist;

                // From 6200 fpm the band restarts at 6200, with base limits of 3150 ft and 2500 ft
                // and the other pair of slopes.
                if (currentRateOfDescent >= 6200)
                {
                    clearanceThreshold = 6200;
                    baseThresholdMSL = 3150;
                    lowClearanceThreshold = 2500;
                    slope = _lowSinkRateCeiling;
                    differenceDecent = _lowSinkRate;
                }

                // Excess descent rate within the band, zero or more because each band starts at or
                // below the current rate.
                int additionalThresholdCorrect = currentRateOfDescent - clearanceThreshold;

                // The caution limit grows with the excess. At 3000 fpm the excess is 1400, so the
                // limit is 350 ft plus 1400 × _Units >> 10 of the _highSinkRate slope. Above it
                // there is no sink-rate alert.
                int cautionLimit = baseThresholdMSL + (additionalThresholdCorrect * slope._Units >> 10);
                if (_currentAGL_MDA.Feet > cautionLimit)
                    return false;

                // Between the two limits a sink-rate sound is chosen; at or under the warning
                // limit a pull-up sound is chosen instead.
                int warningLimit = lowClearanceThreshold + (additionalThresholdCorrect * differenceDecent._Units >> 10);
                if (_currentAGL_MDA.Feet > warningLimit)
                {
                    // The sound escalates with the severity already reached. Below Warning the
                    // result is Warning with the caution sound; otherwise it is Critical with the
                    // warning sound.
                    if (WorstAlertSeverity < AlertSeverity.Warning)
                    {
                        HighestWarningAlert(AlertSeverity.Warning);
                        sound = AlertSounds.SoundID.CautionSinkRate;
                    }
                    else
                    {
                        HighestWarningAlert(AlertSeverity.Critical);
                        sound = AlertSounds.SoundID.WarningSinkRate;
                    }
                }
                else if (WorstAlertSeverity >= AlertSeverity.Critical)
                {
                    // Every pull-up branch raises to Critical; only the spoken sound varies with
                    // the prior severity: critical, warning or caution pull-up.
                    HighestWarningAlert(AlertSeverity.Critical);
                    sound = AlertSounds.SoundID.CriticalPullUp;
                }
                else if (WorstAlertSeverity == AlertSeverity.Warning)
                {
                    HighestWarningAlert(AlertSeverity.Critical);
                    sound = AlertSounds.SoundID.WarningPullUp;
                }
                else
                {
                    HighestWarningAlert(AlertSeverity.Critical);
                    sound = AlertSounds.SoundID.CautionPullUp;
                }

                // Handed to the base alert through OnDetermineSeverity.
                _parentAlert._priorityBoost = 100;
                ActiveList.Add(sound);

                return true;
            }

            /// <summary>
            /// Only raises WorstAlertSeverity, so however the checks are ordered, the result is the
            /// highest severity any of them requested.
            /// </summary>
            private void HighestWarningAlert(AlertSeverity a)
            {
                if (a > WorstAlertSeverity)
                    WorstAlertSeverity = a;
            }

            /// <summary>
            /// Returns true when a don't-sink or too-low takeoff sound was added. Runs only during
            /// a takeoff latched at the last phase change.
            /// </summary>
            private bool TakeOffAlert()
            {
                bool alertTriggered = false;
                if (!_currentTakeOffTooLow || !Alert.AlertStore.CalloutsEnabled.TakeOff)
                    return false;
                // Uses the projected minimum AGL but the live vertical speed from AppContext, not
                // the parent's copy.
                Altitude a = _currentAGL_MDA;
                VerticalSpeed v = AppContext.AircraftStatus.VerticalSpeed;

                if (Alert.TerrainSettings.LowSinkThresholds == null)
                    return false;

                Airport.Header airport = FlightPhaseManager.Instance.Logic.CurrentAirport;
                // Outside the Takeoff_Low phase the check applies. In Takeoff_Low it applies only
                // above the zone's minimum AGL, with no current runway and a valid airport that
                // has runways.
                bool isDontSink = _flightPhase != FlightPhase.Takeoff_Low;
                if (!isDontSink && Alert.AlertSettings.DontSinkThresholds != null &&
                    a > Alert.AlertSettings.DontSinkThresholds.AirportZoneMinAGL && FlightPhaseManager.Instance.Logic.CurrentRunway == null && airport.IsValid && airport.MoreInfo.Runways.Count > 0) isDontSink = true;
                if (!isDontSink) return false;

                AlertSettings.LowSinkThreshold thisSinkItem = null;

                AlertSettings.LowSinkThreshold[] list = Alert.TerrainSettings.LowSinkThresholds;

                // Picks the first entry in list order whose AGL is above the aircraft's; with
                // entries sorted by rising AGL, that is the band the aircraft is in. Above every
                // entry there is no takeoff alert.
                for (int loop = 0; loop < list.Length; ++loop)
                {
                    var nextSink = list[loop];
                    if (a < nextSink.AGL)
                    {
                        thisSinkItem = nextSink;
                        break;
                    }
                }

                if (thisSinkItem == null)
                    return alertTriggered;

                AlertSeverity severity;
                // Severity is Critical when the vertical speed is below the band's CriticalRate,
                // otherwise Warning. It takes effect only if one of the sounds below fires.
                severity = v < thisSinkItem.CriticalRate ? AlertSeverity.Critical : AlertSeverity.Warning;

                // Sinking faster than MaxDescent_Sink gives the don't-sink sound; otherwise,
                // climbing slower than MinClimb_TooLow gives the too-low sound. The two are
                // exclusive.
                if (v < thisSinkItem.MaxDescent_Sink)
                {
                    alertTriggered = true;
                    ActiveList.Add(AlertSounds.SoundID.TakeoffDontSink);
                    HighestWarningAlert(severity);
                }
                else if (v < thisSinkItem.MinClimb_TooLow)
                {
                    alertTriggered = true;
                    ActiveList.Add(AlertSounds.SoundID.TakeOffTooLow);
                    HighestWarningAlert(severity);
                }
                return alertTriggered;
            }

            /// <summary>
            /// Adds the landing too-low sound when the aircraft is under a glide floor that shrinks
            /// toward the landing threshold. It does not raise the severity itself.
            /// </summary>
            private void GlideAlert()
            {
                if (!_currentIsLanding || _flightPhase == FlightPhase.Landing_Grounded)
                    return;
                if (Alert.TerrainSettings.PDA == null || !Alert.AlertStore.CalloutsEnabled.Landing)
                    return;

                Distance distanceFromRunway = FlightPhaseManager.Instance.Logic.CurrentDistanceToLandingThreshold;
                AircraftState aircraftInformation = AppContext.AircraftStatus;
                // The comparison altitude is the projected minimum AGL plus half the AGL error,
                // lowered by the live descent rate divided by 32. This comes on top of any
                // correction Update already applied from the parent's vertical speed.
                Altitude simulatedAltitude = _currentAGL_MDA;
                simulatedAltitude.Feet += aircraftInformation.AGL_Error.Feet >> 1;
                if (aircraftInformation.VerticalSpeed.FPM < 0)
                    simulatedAltitude.Feet += aircraftInformation.VerticalSpeed.FPM >> 5;

                Altitude projectedAGL;
                // The glide floor is the distance divided by MaxGlideDistanceRatio, capped at
                // MaxAGL. For example, 6000 ft from the threshold with a ratio of 20 gives a 300
                // ft floor.
                projectedAGL = Altitude.FromFeet(distanceFromRunway.Feet / Alert.TerrainSettings.PDA.MaxGlideDistanceRatio);
                if (projectedAGL > Alert.TerrainSettings.PDA.MaxAGL)
                    projectedAGL = Alert.TerrainSettings.PDA.MaxAGL;

                // Below the floor the callout sounds unless the aircraft is climbing at 350 fpm or
                // more; an unknown vertical speed does not suppress it.
                if (simulatedAltitude < projectedAGL && (aircraftInformation.VerticalSpeed.IsNull || aircraftInformation.VerticalSpeed.FPM < 350))
                    ActiveList.Add(AlertSounds.SoundID.LandingTooLow);
            }

            /// <summary>
            /// Works on the corrected AGL from Update. Climbing past 650 ft arms it and descending
            /// to 500 ft or less triggers it. PlaySound is then called and the sound listed on each
            /// update until the FiveHundred sound completes.
            /// </summary>
            private void FivehundredCalloutAlert()
            {
                if (!Alert.AlertStore.CalloutsEnabled.FiveHundred || !AppContext.AppSettings.CollisionAlertPopupsEnabled)
                    return;

                // Above 500 ft nothing is listed; between 500 and 650 ft the callout is neither
                // armed nor triggered.
                if (_currentAGL.Feet > 500)
                {
                    if (!_shouldShowFiveHundred && _currentAGL.Feet > 650)
                    {
                        _shouldShowFiveHundred = true;
                        WasFiveHundredTriggered = false;
                    }
                    return;
                }

                // The arming is consumed here, so one descent through 500 ft triggers the callout
                // once.
                if (_shouldShowFiveHundred)
                {
                    _shouldShowFiveHundred = false;
                    WasFiveHundredTriggered = true;
                }

                if (WasFiveHundredTriggered)
                {
                    AlertSounds.Instance.PlaySound(AlertSounds.SoundID.FiveHundred);
                    ActiveList.Add(AlertSounds.SoundID.FiveHundred);
                }
            }

            #endregion
        }

        /// <summary>
        /// One instance per clearance threshold, reused across cycles. It records the sample where
        /// the projection reached that threshold index below every index recorded earlier in the
        /// cycle.
        /// </summary>
        public class AlertPoint
        {
            public Altitude Elevation;
            public Distance Distance;
            public Time ETA;
            public Altitude CurrentAGL;
            public AlertSeverity Severity;
            public int SampleIndex;
            public readonly int ClearanceThresholdIndex;
            /// <summary>
            /// Reads the live settings list, so ClearanceThresholdIndex must stay within it;
            /// InitializeThresholds rebuilds the points when the list length changes.
            /// </summary>
            public Altitude ClearanceThreshold { get { return Alert.TerrainSettings.ClearanceThresholds.List[ClearanceThresholdIndex]; } }

            public AlertPoint(int clearanceThresholdIndex)
            {
                ClearanceThresholdIndex = clearanceThresholdIndex;
            }

            #region Public Methods and Operators

            public override string ToString()
            {
                return "ALERT --> Severity: " + Severity + ", AGL: " + CurrentAGL + ", Dist: " + Distance + ", ETA: " + ETA + " ]";
            }

            #endregion
        }

        /// <summary>
        /// Drives the single TerrainAlert each cycle. The per-item create and update hooks of
        /// AlertUpdater throw and must not be reached.
        /// </summary>
        public class Updater : AlertUpdater
        {
            #region Static Fields

            private static Updater _instance;

            #endregion

            #region Fields

            private readonly GPS _gps;
            private readonly RouteData.RouteData_CurrentProjection _routeData;
            public readonly TerrainAlert AlertInstance;

            #endregion

            #region Constructors and Destructors

            public Updater(GPS gps, RouteData.RouteData_CurrentProjection routeData)
                : base(AlertType.Terrain)
            {
                // The most recently constructed updater becomes the static instance.
                Instance = this;
                _gps = gps;
                _routeData = routeData;
                AlertInstance = new TerrainAlert(routeData);
            }

            #endregion

            #region Delegates and Events

            public static Updater Instance
            {
                get { return _instance; }
                private set { _instance = value; }
            }

            #endregion

            #region Methods

            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                throw new Exception("Terrain alert cannot be updated in this way: " + activeAlertItem);
            }

            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                throw new Exception("Terrain alert cannot be updated in this way: " + baseAlert);
            }

            /// <summary>
            /// Runs the alert's own update first, so the severity below uses this cycle's committed
            /// value.
            /// </summary>
            protected override void UpdateActiveAlerts()
            {
                TerrainAlert alert = AlertInstance;
                alert.Update();

                // Inside the airport zone an active alert is made stale and given Ignore priority,
                // and the map alert level is left unchanged.
                if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                {
                    if (HasActiveAlerts)
                    {
                        AlertInstance.OnStale();
                        AlertInstance.Priority = AlertPriority.Ignore;
                    }
                    return;
                }

                AlertInstance.UpdateSeverity();

                // The alert is added to the active list once and then re-activated on every cycle
                // it stays above Ignore.
                if (AlertInstance.Severity > AlertSeverity.Ignore)
                {
                    if (!HasActiveAlerts)
                        AddActiveAlert(AlertInstance);
                    AlertInstance.OnActive(ActivationDelay);
                }
                // Map level is 2 for Warning or worse or while the route layer is being edited, 1
                // for Inform, otherwise 0.
                int alertLevel = 0;
                if (AlertInstance.Severity >= AlertSeverity.Warning || (RouteLayer.Instance != null && RouteLayer.Instance.IsBeingEdited))
                    alertLevel = 2;
                else if (AlertInstance.Severity == AlertSeverity.Inform)
                    alertLevel = 1;

                AppContext.Map.CurrentMap.TerrainAlertLevel = alertLevel;
            }

            #endregion
        }

        /// <summary>
        /// Standard to DontSink are 0 to 3 and index the four-slot acknowledgment arrays; None
        /// marks sounds outside them, such as the 500 ft callout.
        /// </summary>
        public enum CalloutClass
        {
            None = -1,
            Standard,
            SinkRate,
            PDA,
            DontSink,
        }
        
        #endregion
        #region Static Fields

        /// <summary>
        /// Starts at 1000 ft and is overwritten with the highest clearance threshold on each
        /// CheckAlert that gets past the threshold setup.
        /// </summary>
        public static Altitude SafeThreshold = Altitude.FromFeet(1000);      

        #endregion

        #region Fields

        public readonly RouteData.RouteData_CurrentProjection RouteData;
        public readonly CalloutProcessor Callouts;
        /// <summary>
        /// Serializes UpdateProjection and UpdateCallouts through lorriRo.Lock.Execute.
        /// </summary>
        public readonly object Lock;

        private short[] _maxElevations;
        private Altitude _CurrentAGL;
        private Altitude _RA_AGL;
        private bool _areTerrainAlertsDisabled;
        private AlertSettings.TimeThresholds _etaThresholds;
        private AlertSettings.AltitudeThresholds _clearanceThresholds;
        private AlertSettings.SeverityTable _severityTable;
        private Time _sampleInterval;
        private Distance _distanceBetweenSamples;
        public AlertPoint MainAlertPoint;
        /// <summary>
        /// Worst severity of the cycle: reset by CheckAlert, raised by the projection and then by
        /// the callouts, and returned by OnDetermineSeverity.
        /// </summary>
        private AlertSeverity _commitSeverity;
        /// <summary>
        /// Holds the airplane's altitude rounded down to 10 ft; each sample's ground elevation is
        /// subtracted from it to get clearance.
        /// </summary>
        private Altitude _minSafeAGL;
        /// <summary>
        /// Altitude change per sample, scaled by 1024 and shifted back later. At -1200 fpm with a
        /// 1000 ms interval, 1024 × -1200 × (1/60) is -20480, or -20 ft per sample.
        /// </summary>
        private Altitude _upwardsTrajectoryPerSample;
        private VerticalSpeed _currentVS;
        /// <summary>
        /// Number of samples over which the descent is extrapolated before the altitude is held at
        /// _projectedMSLSafetyLimit.
        /// </summary>
        private int _unsafeFlightProjectionIterations;
        private Altitude _projectedMSLSafetyLimit;        
        /// <summary>
        /// Number of samples covering the highest ETA threshold; the projection looks no further.
        /// </summary>
        private int _maxElevationsSearchLimit;
        private short[] _groundElevations;
        /// <summary>
        /// The sample taken as the aircraft's present position, the last of the backward padding
        /// samples.
        /// </summary>
        private int _startSampleIndex;
        private int _currentProjectionIndex;
        private Time _projectedTime;
        private Altitude _currentProjectedAGL;
        private AlertSeverity _currentSeverity;
        private AlertPoint _trackingPt;
        /// <summary>
        /// Starts above every index each cycle; a sample records a tracking point only when it hits
        /// a lower clearance index than any recorded so far.
        /// </summary>
        private int _lowestClearanceIndex;
        private AlertPoint[] _clearanceThresholdList;
        #endregion
        #region Public Fields and Operators

        /// <summary>
        /// Points with a non-ignored severity, rebuilt each cycle from the highest threshold index
        /// down.
        /// </summary>
        public List<AlertPoint> AlertPoints;
        /// <summary>
        /// ETA threshold index of the last rated sample, passed back into FindThresholdIndex and
        /// reset to 0 in CheckAlert.
        /// </summary>
        private int _thresholdIndex;
        protected int _priorityBoost;
        /// <summary>
        /// For each callout class, the severity at which the user acknowledged it. A sounding class
        /// alerts again only once the committed severity rises above this.
        /// </summary>
        private AlertSeverity[] _commitAlertList;
        /// <summary>
        /// For each callout class, whether it is sounding this cycle; cleared in CheckAlert and set
        /// in UpdateDisplayedWarnings.
        /// </summary>
        private bool[] _omitAlertList;
        /// <summary>
        /// Reused by _GetDetailedText, which resets its length on each call.
        /// </summary>
        private StringBuilder _sb;

        #endregion

        /// <summary>
        /// The one terrain alert, fed by the updater from the projected route; the callout lists
        /// hold one slot per CalloutClass from Standard to DontSink.
        /// </summary>
        public TerrainAlert(RouteData.RouteData_CurrentProjection routeData) : base(null, AlertType.Terrain)
        {
            RouteData = routeData;
            Lock = new object();
            AlertPoints = new List<AlertPoint>();
            _commitAlertList = new AlertSeverity[4];
            _omitAlertList = new bool[4];
            _sb = new StringBuilder();
            Callouts = new CalloutProcessor(this);
        }

        /// <summary>
        /// Disabling collision alert popups inhibits and disables the alert and makes it report
        /// itself acknowledged, whatever the base state.
        /// </summary>
        public override bool IsInhibited { get { return base.IsInhibited || !AppContext.AppSettings.CollisionAlertPopupsEnabled; } }
        public override bool IsDisabled { get { return !AppContext.AppSettings.CollisionAlertPopupsEnabled; } }

        public override bool IsAcknowledged
        {
            get
            {
                if (!AppContext.AppSettings.CollisionAlertPopupsEnabled) return true;

                return base.IsAcknowledged;
            }
            set { base.IsAcknowledged = value; }
        }

        #region Public Methods and Operators

        public short[] MaxElevations
        {
            get { return _maxElevations; }
            private set { _maxElevations = value; }
        }

        public Altitude CurrentAGL
        {
            get { return _CurrentAGL; }
            private set { _CurrentAGL = value; }
        }

        public Altitude DisplayAGL
        {
            get { return _RA_AGL; }
            private set { _RA_AGL = value; }
        }

        public override string ToString()
        {
            return "Maximum Distance To Check: " + Distance.ToStringNM(2) + " - Main Alert: " + MainAlertPoint + " ]";
        }

        #endregion
        /// <summary>
        /// Initialize all thresholds.
        /// </summary>
        /// <returns>True if terrain alerts are enabled and the thresholds were read</returns>
        public bool InitializeThresholds()
        {
            // Re-reads settings on every call. It returns false when settings are missing or
            // terrain alerts are disabled, leaving the previous threshold tables in place.
            _areTerrainAlertsDisabled = AreTerrainAlertsDisabled;
            if (_areTerrainAlertsDisabled)
                return false;

            _areTerrainAlertsDisabled = !Alert.TerrainSettings.IsEnabled;
            if (_areTerrainAlertsDisabled)
                return false;

            int thresholdsCount = Alert.TerrainSettings.ClearanceThresholds.List.Count;
            // The alert points are rebuilt only when the threshold count changes; otherwise they
            // are reused with their severities reset to Ignore.
            if (_clearanceThresholdList == null || _clearanceThresholdList.Length != thresholdsCount)
            {
                _clearanceThresholdList = new AlertPoint[thresholdsCount];
                for (int index = 0; index < thresholdsCount; ++index)
                    _clearanceThresholdList[index] = new AlertPoint(index);
            }

            for (int index = 0; index < thresholdsCount; ++index)
                _clearanceThresholdList[index].Severity = AlertSeverity.Ignore;

            _etaThresholds = Alert.TerrainSettings.EtaThresholds;
            _clearanceThresholds = Alert.TerrainSettings.ClearanceThresholds;
            _severityTable = Alert.TerrainSettings.Severities;
            return true;
        }

        /// <summary>
        /// Resets all per-cycle state and derives the sampling geometry. It returns false when the
        /// sample interval is not positive or thresholds are unavailable, and the projection loop
        /// is then skipped.
        /// </summary>
        private bool CheckAlert()
        {
            Callouts.ActiveList.Clear();
            CurrentAGL = AppContext.AircraftStatus.AGL;
            DisplayAGL = AppContext.AircraftStatus.AGL_Displayed;

            for (int loop = 0; loop < 4; ++loop)
                _omitAlertList[loop] = false;

            _commitSeverity = AlertSeverity.Ignore;
            AlertPoints.Clear();
            _trackingPt = null;
            _thresholdIndex = 0;
            _priorityBoost = 100;

            Time timeSpanCovered = RouteData.TimeSpanCovered;
            // The sample interval is the covered time split evenly: 120000 ms over 240 samples
            // gives 500 ms.
            _sampleInterval = timeSpanCovered.IsValid ? Time.FromMilliseconds(timeSpanCovered.Milliseconds / RouteData.SampleCount) : Time.Null;
            if (_sampleInterval.Milliseconds <= 0) return false;

            _distanceBetweenSamples = Distance.FromFeet(RouteData.DistanceCovered.Feet / RouteData.SampleCount);

            this._minSafeAGL = RouteData.Airplane.Altitude.RoundDown(Altitude.FromFeet(10));
            double sampleIntervalMinutes = this._sampleInterval.Milliseconds / 60000.0;
            this._currentVS = RouteData.Airplane.VerticalSpeed;
            this._upwardsTrajectoryPerSample = Altitude.FromFeet((int)(1024 * this._currentVS.FPM * sampleIntervalMinutes));
            this._startSampleIndex = RouteData.BackwardPaddingSampleCount - 1;
            this._groundElevations = RouteData.Elevations.MaxElevations;

            if (!InitializeThresholds())
                return false;

            this._lowestClearanceIndex = this._clearanceThresholdList.Length;
            // A 20000 ms MaxDescentProjection at 500 ms per sample gives 1 + 40 = 41 descent
            // samples; a 60000 ms highest ETA threshold gives 121 searched samples.
            this._unsafeFlightProjectionIterations = 1 + (int)(Alert.TerrainSettings.MaxDescentProjection.Milliseconds / this._sampleInterval.Milliseconds);
            this._maxElevationsSearchLimit = 1 + (int)(this._etaThresholds.HighestThreshold.Milliseconds / this._sampleInterval.Milliseconds);

            // Level or climbing flight is not extrapolated, so the limit goes unused. Descending
            // flight ends at the altitude reached after all descent samples: -20480 × 41 >> 10 is
            // 820 ft below _minSafeAGL.
            if (this._upwardsTrajectoryPerSample.Feet >= 0)
            {
                this._projectedMSLSafetyLimit = Altitude.Zero;
            }
            else
            {
                this._projectedMSLSafetyLimit = Altitude.FromFeet(this._minSafeAGL.Feet + (this._upwardsTrajectoryPerSample.Feet * this._unsafeFlightProjectionIterations >> 10));
            }
            SafeThreshold = _clearanceThresholds.HighestThreshold;

            return true;
        }

        /// <summary>
        /// Called by the Updater each cycle. With no settings or no elevation data, only the
        /// committed severity is reset, and the callout list is left as it was.
        /// </summary>
        public void Update()
        {
            var terrainSettings = Alert.TerrainSettings;

            if (terrainSettings == null || !Constants.DoesElevationsDataExist)
            {
                _commitSeverity = AlertSeverity.Ignore;
                return;
            }

            // Outside the airport zone the full projection runs, but only once _minSafeAGL has
            // been set by an earlier CheckAlert.
            if (!FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone && !_minSafeAGL.IsNull)
            {
                lorriRo.Lock.Execute(this.Lock, "TerrainAlert.Update", UpdateProjection);
                return;
            }

            // From here on there is no projection, so an active alert goes stale.
            if (IsActive)
                OnStale();

            // Inside the airport zone only the callouts are refreshed.
            if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
            {
                lorriRo.Lock.Execute(this.Lock, "TerrainAlert.Update", UpdateCallouts);
                return;
            }

            // Outside the zone without a known altitude, the callouts and severity are cleared.
            Callouts.ActiveList.Clear();
            _commitSeverity = AlertSeverity.Ignore;
        }

        private void UpdateCallouts()
        {
            CheckAlert();
            UpdateDisplayedWarnings();
        }

        private void UpdateProjection()
        {
            if (CheckAlert())
            {
                // Samples run from the present position to the end of the route, capped by the ETA
                // search limit.
                int sampleLimit = RouteData.SampleCount - _startSampleIndex;
                if (sampleLimit > _maxElevationsSearchLimit)
                    sampleLimit = _maxElevationsSearchLimit;

                _projectedTime = Time.Zero;
                for (_currentProjectionIndex = 0; _currentProjectionIndex < sampleLimit; _currentProjectionIndex++)
                {
                    int groundElevation = _groundElevations[_currentProjectionIndex + _startSampleIndex];
                    Altitude currentClearance = Altitude.FromFeet(_minSafeAGL.Feet - groundElevation);

                    // There are three cases. Level or climbing flight keeps the present altitude.
                    // Within the descent window the clearance drops by the per-sample change times
                    // the index (sample 10 at -20480 gives -200 ft). Beyond the window the
                    // altitude stays at _projectedMSLSafetyLimit.
                    if (_upwardsTrajectoryPerSample.Feet >= 0)
                        _currentProjectedAGL = currentClearance;
                    else if (_currentProjectionIndex < _unsafeFlightProjectionIterations)
                        _currentProjectedAGL = Altitude.FromFeet(currentClearance.Feet + (_upwardsTrajectoryPerSample.Feet * _currentProjectionIndex >> 10));
                    else
                        _currentProjectedAGL = Altitude.FromFeet(_projectedMSLSafetyLimit.Feet - groundElevation);

                    _currentSeverity = MonitorSampleChanges();
                    // Only a strictly higher severity replaces the main point, so the earliest
                    // sample at the worst severity wins. MainAlertPoint takes the last tracked
                    // point, which comes from an earlier sample when this one did not reach a
                    // lower clearance index.
                    if (_currentSeverity > AlertSeverity.Ignore && _currentSeverity > _commitSeverity)
                    {
                        _commitSeverity = _currentSeverity;
                        MainAlertPoint = _trackingPt;
                    }

                    // Time advances after the sample is rated, so the present position is rated at
                    // an ETA of zero.
                    _projectedTime.Milliseconds += _sampleInterval.Milliseconds;
                }
            }
            UpdateWarningAlertType();
        }

        /// <summary>
        /// Publishes the projection. A committed severity above Ignore can only have come from the
        /// projection at this point, and the projection has set MainAlertPoint.
        /// </summary>
        private void UpdateWarningAlertType()
        {
            var alertPoints = AlertPoints;
            alertPoints.Clear();
            var latestAlertSeverity = _commitSeverity;
            int loopIndex;

            if (latestAlertSeverity > AlertSeverity.Ignore && AppContext.AppSettings.CollisionAlertPopupsEnabled)
            {
                for (loopIndex = _clearanceThresholdList.Length - 1; loopIndex >= 0; loopIndex--)
                {
                    var alertPoint = this._clearanceThresholdList[loopIndex];
                    if (alertPoint.Severity != AlertSeverity.Ignore)
                        alertPoints.Add(alertPoint);
                }

                this.Distance = MainAlertPoint.Distance;
                this.ETA = MainAlertPoint.ETA;
            }
            else
            {
                // With popups disabled, the projection's severity is dropped along with the
                // distance and ETA.
                _commitSeverity = AlertSeverity.Ignore;
                this.Distance = Distance.Zero;
                ETA = Time.Zero;
            }
            UpdateDisplayedWarnings();
        }

        /// <summary>
        /// Merges the callouts into the committed severity and decides acknowledgment per callout
        /// class. A sink-rate callout acknowledged at Warning stays acknowledged while it remains
        /// Warning, and alerts again when the committed severity reaches Critical.
        /// </summary>
        private void UpdateDisplayedWarnings()
        {
            int loop;

            if (!AppContext.AppSettings.CollisionAlertPopupsEnabled)
                return;

            Callouts.Update();
            if (Callouts.WorstAlertSeverity > _commitSeverity)
                _commitSeverity = Callouts.WorstAlertSeverity;

            foreach (var sound in Callouts.ActiveList)
            {
                var tempCalloutClass = GetCalloutClass(sound);
                if (tempCalloutClass != CalloutClass.None)
                    _omitAlertList[(int)tempCalloutClass] = true;
            }

            var noCalloutsLeft = true;

            // A sounding class whose stored severity is below the committed one keeps the alert
            // unacknowledged. A silent class loses its stored severity, except Standard while
            // SinkRate is sounding.
            for (loop = 0; loop < 4; ++loop)
            {
                if (_omitAlertList[loop])
                {
                    if (_commitAlertList[loop] < _commitSeverity)
                        noCalloutsLeft = false;
                    continue;
                }

                if (_commitAlertList[loop] > AlertSeverity.Ignore && (loop != 0 || !_omitAlertList[1]))
                    _commitAlertList[loop] = AlertSeverity.Ignore;
            }

            // With no class left to alert again, the alert counts as acknowledged, including when
            // nothing sounds.
            if (noCalloutsLeft != IsAcknowledged)
                IsAcknowledged = noCalloutsLeft;
        }

        /// <summary>
        /// Acknowledging stores the current severity for each sounding class, only ever raising it;
        /// un-acknowledging while not inhibited clears those classes.
        /// </summary>
        protected override void OnAcknowledgedChanged()
        {
            base.OnAcknowledgedChanged();

            if (IsAcknowledged)
            {
                for (var loop = 0; loop < 4; ++loop)
                {
                    if (_omitAlertList[loop] && _commitAlertList[loop] < Severity)
                        _commitAlertList[loop] = Severity;
                }
            }
            else if (!IsInhibited)
            {
                for (var loop = 0; loop < 4; ++loop)
                {
                    if (_omitAlertList[loop] && _commitAlertList[loop] != AlertSeverity.Ignore)
                        _commitAlertList[loop] = AlertSeverity.Ignore;
                }
            }
        }

        /// <summary>
        /// Rates one sample by looking up the ETA row and clearance column of the severity table. A
        /// sample above the highest clearance threshold, or outside either table, rates Ignore.
        /// </summary>
        private AlertSeverity MonitorSampleChanges()
        {
            var severity = AlertSeverity.Ignore;

            if (_currentProjectedAGL > _clearanceThresholds.HighestThreshold)
                return AlertSeverity.Ignore;

            var matchingThresholdIndex = _clearanceThresholds.FindThresholdIndex(_currentProjectedAGL);
            // The previous ETA index is passed along as the second argument; CheckAlert resets it
            // to 0 each cycle.
            _thresholdIndex = _etaThresholds.FindThresholdIndex(_projectedTime, _thresholdIndex);

            if (matchingThresholdIndex < 0 || _thresholdIndex < 0)
                return severity;

            severity = _severityTable.Table[_thresholdIndex, matchingThresholdIndex];
            // The severity is returned even when no new point is recorded. A point is recorded
            // only for a non-ignored severity at a lower clearance index than any earlier in the
            // cycle.
            if (severity <= AlertSeverity.Ignore || matchingThresholdIndex >= _lowestClearanceIndex)
                return severity;

            _trackingPt = _clearanceThresholdList[matchingThresholdIndex];
            _lowestClearanceIndex = matchingThresholdIndex;
            _trackingPt.Severity = severity;
            UpdateTrackingPoint();

            return severity;
        }

        /// <summary>
        /// Fills the tracking point from the current sample. Elevation is rounded up to 10 ft,
        /// distance and ETA are per-sample steps times the index (sample 8 at 500 ms is 4000 ms),
        /// and AGL is the airplane's altitude minus that elevation.
        /// </summary>
        private void UpdateTrackingPoint()
        {
            var alertPoint = _trackingPt;

            alertPoint.SampleIndex = _currentProjectionIndex;

            var alertPointMSL = Altitude.FromFeet(_groundElevations[_currentProjectionIndex + _startSampleIndex]);
            alertPoint.Elevation = alertPointMSL.RoundUp(Altitude.FromFeet(10));

            alertPoint.Distance = Distance.FromFeet(_distanceBetweenSamples.Feet * _currentProjectionIndex);
            alertPoint.ETA = Time.FromMilliseconds(_sampleInterval.Milliseconds * _currentProjectionIndex);

            alertPoint.CurrentAGL = Altitude.FromFeet(RouteData.Airplane.Altitude.Feet - alertPoint.Elevation.Feet);
            alertPoint.CurrentAGL.RoundDown(Altitude.FromFeet(50));
        }

        /// <summary>
        /// Callouts alone lift an otherwise ignored alert to Inform; the boost set this cycle is
        /// handed to the base class.
        /// </summary>
        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        {
            if (_commitSeverity == AlertSeverity.Ignore && Callouts.ActiveList.Count > 0)
                _commitSeverity = AlertSeverity.Inform;

            priorityBoost = _priorityBoost;
            return _commitSeverity;
        }

        /// <summary>
        /// FiveHundred and any unlisted sound map to None and do not affect acknowledgment.
        /// </summary>
        private CalloutClass GetCalloutClass(AlertSounds.SoundID sound)
        {
            switch (sound)
            {
                case AlertSounds.SoundID.CautionTerrain:
                case AlertSounds.SoundID.TerrainTerrain:
                    return CalloutClass.Standard;

                case AlertSounds.SoundID.CautionSinkRate:
                case AlertSounds.SoundID.WarningSinkRate:
                case AlertSounds.SoundID.CautionPullUp:
                case AlertSounds.SoundID.WarningPullUp:
                case AlertSounds.SoundID.CriticalPullUp:
                    return CalloutClass.SinkRate;

                case AlertSounds.SoundID.TakeoffDontSink:
                case AlertSounds.SoundID.TakeOffTooLow:
                    return CalloutClass.DontSink;

                case AlertSounds.SoundID.LandingTooLow:
                    return CalloutClass.PDA;

                default:
                    return CalloutClass.None;
            }
        }

        /// <summary>
        /// None gives the generic alert header; any unlisted sound falls back to the
        /// caution-terrain header.
        /// </summary>
        private string GetHeaderString(AlertSounds.SoundID sound)
        {
            switch (sound)
            {
                case AlertSounds.SoundID.CautionPullUp:
                    return "Caution PULL UP";

                case AlertSounds.SoundID.CautionSinkRate:
                    return "Caution SINKRATE";

                case AlertSounds.SoundID.CautionTerrain:
                    return "Caution TERRAIN";

                case AlertSounds.SoundID.CriticalPullUp:
                    return "Critical PULL UP";

                case AlertSounds.SoundID.TakeoffDontSink:
                    return "Takeoff DONT SINK";

                case AlertSounds.SoundID.FiveHundred:
                    return "500";

                case AlertSounds.SoundID.TerrainTerrain:
                    return "Terrain Terrain";

                case AlertSounds.SoundID.LandingTooLow:
                    return "Landing! Too LOW!";

                case AlertSounds.SoundID.TakeOffTooLow:
                    return "Takeoff! Too LOW!";

                case AlertSounds.SoundID.WarningPullUp:
                    return "Warning PULL UP";

                case AlertSounds.SoundID.WarningSinkRate:
                    return "Warning SINKRATE";

                case AlertSounds.SoundID.None:
                    return "TERRAIN ALERT";
            }
            return "Caution TERRAIN";
        }

        /// <summary>
        /// Returns null for sounds without advice text, such as FiveHundred, and _GetDetailedText
        /// skips those.
        /// </summary>
        private string GetCalloutString(AlertSounds.SoundID sound)
        {
            switch (sound)
            {
                case AlertSounds.SoundID.CautionPullUp:
                    return "Push Over and Glide.";

                case AlertSounds.SoundID.CautionSinkRate:
                    return "Increase Throttle.";

                case AlertSounds.SoundID.CautionTerrain:
                    return "Immediately maneuver.";

                case AlertSounds.SoundID.CriticalPullUp:
                    return "Abort Landing.";

                case AlertSounds.SoundID.TakeoffDontSink:
                    return "Avoid: Level Off, Sustain Climb.";

                case AlertSounds.SoundID.TerrainTerrain:
                    return "Immediately Maneuver!";

                case AlertSounds.SoundID.LandingTooLow:
                    return "PDA Land or Go-around.";

                case AlertSounds.SoundID.TakeOffTooLow:
                    return "Slow/Level Off to avoid stall.";

                case AlertSounds.SoundID.WarningPullUp:
                    return "Abort Landing.";

                case AlertSounds.SoundID.WarningSinkRate:
                    return "UNSAFE DESCENT RATE.";
            }
            return null;
        }

        /// <summary>
        /// Uses the first active callout, so the order of ActiveList decides the header.
        /// </summary>
        public override string GetHeaderText()
        {
            if (Callouts.ActiveList.Count > 0)
                return GetHeaderString(Callouts.ActiveList[0]);
            return "Caution TERRAIN";
        }

        public bool AreTerrainAlertsDisabled
        {
            get
            {
                if (Alert.AlertSettings == null || Alert.TerrainSettings == null)
                    return true;
                return !Alert.TerrainSettings.IsEnabled;
            }
        }

        /// <summary>
        /// Builds the status line, then the callout advice, then the alert points; it stops after
        /// the advice when terrain alerts are disabled.
        /// </summary>
        protected override string _GetDetailedText()
        {
            AlertSounds.SoundID sound;
            string calloutText;

            StringBuilder sb = _sb;
            sb.Length = 0;

            if (FontScaling.isHighDensity && Constants.IsPortraitMode)
                sb.AppendLine("Phase: " + FlightPhaseManager.Instance.CurrentPhase.ToString() + " (MSL " + AppContext.AircraftStatus.Altitude_Displayed + ", AGL " + DisplayAGL + ")");
            else
                sb.AppendLine("Alt: " + AppContext.AircraftStatus.Altitude_Displayed + " (AGL: " + DisplayAGL + ")   Phase: " + FlightPhaseManager.Instance.CurrentPhase.ToString());
            sb.AppendLine();

            if (Callouts.ActiveList.Count > 0 && AlertSounds.SoundID.None != Callouts.ActiveList[0])
            {
                for (int loop = 0; loop < Callouts.ActiveList.Count; ++loop)
                {
                    sound = Callouts.ActiveList[loop];
                    calloutText = GetCalloutString(sound);
                    if (calloutText != null)
                        sb.AppendLine("   " + calloutText);
                }
                sb.AppendLine();
            }

            if (AreTerrainAlertsDisabled)
                return sb.ToString();

            // With no alert points, the runway message appears only when no callout is active
            // either.
            if (AlertPoints.Count == 0)
            {
                if (Callouts.ActiveList.Count == 0)
                    sb.AppendLine("Please clear the runway.");
                return sb.ToString();
            }

            sb.AppendLine("Next Terrain Warnings:");
            foreach (AlertPoint alertPoint in AlertPoints)
            {
                var clearanceText = "<" + alertPoint.ClearanceThreshold;
                // Points at the present position have an ETA of zero, so anything under half a
                // second is shown as the current altitude being too low.
                if (alertPoint.ETA.Milliseconds < 500)
                    sb.AppendLine("Severity: " + alertPoint.Severity + ", " + "CURRENT ALTITUDE TOO LOW! " + clearanceText);
                else
                {
                    sb.AppendLine("Severity: " + alertPoint.Severity + ", " + "Current-Altitude: " +
                                  clearanceText + ": " + _FindDistanceAndETA(alertPoint.Distance, alertPoint.ETA));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any TerrainAlert is equivalent to any other.
        /// </summary>
        bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
        {
            if (!(otherItem is TerrainAlert))
                return false;

            return true;
        }
    }
}
