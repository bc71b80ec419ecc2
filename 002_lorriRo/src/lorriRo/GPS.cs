/*
 * Turns a GPS receiver's NMEA stream, a recorded raw NMEA file, a built-in flight emulator or a
 * replayed track into the aircraft's position, course, speed, altitude, fix and accuracy state.
 * Each of these position sources ends in RegisterUpdate, which keeps only the newest pending fix;
 * a stale-data timer applies it and drops the fix once 15 s pass without SetFix(true). The setters
 * SetLocation, SetAltitude, SetSpeed and SetFix filter jumps and noise, raise the change events
 * and feed ActiveTrack, which thins points and appends them to flight logs as NMEA sentences.
 * Initialize must run first: it publishes Instance and creates Playback and the vertical-speed
 * calculator, which nested classes reach through GPS.Instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace lorriRo
{
    public partial class GPS
    {
        /// <summary>
        /// Static switch: when true it bypasses the horizontal-accuracy log throttle and turns on
        /// per-update speed transition logging in RegisterUpdate.
        /// </summary>
        public static bool VerboseSpeedLogging = false;
        /// <summary>
        /// Static switch: when true every parsed sentence is logged, and out-of-area locations are
        /// logged without the rate limit.
        /// </summary>
        public static bool VerbosePositionLogging = false;

        /// <summary>
        /// Current fix state; only SetFix changes it through the public paths, but BeginDemoMode
        /// and EndDemoMode set it directly without raising events.
        /// </summary>
        private bool _hasFix;
        /// <summary>
        /// Deadline 15 s after the most recent SetFix(true); Timer_StaleDataDetection_Tick drops
        /// the fix once application time passes it.
        /// </summary>
        private Time _tHasFix;
        /// <summary>
        /// Set when the stale-data timer drops the fix, and cleared again whenever SetFix reports a
        /// fix.
        /// </summary>
        private bool _hasLostFix = false;
        /// <summary>
        /// Null means no accuracy is known; SetFix(false) and the expiry of the ADS-B override both
        /// clear horizontal and vertical accuracy.
        /// </summary>
        private double? _currentAccuracyHorizontal = null;
        private double? _currentAccuracyVertical = null;

        /// <summary>
        /// Static, so it is shared by all GPS instances and read through Location; it starts at the
        /// reference default location rather than null.
        /// </summary>
        public static Coordinate CurrentLocation = Coordinate.Reference.DefaultLocation;
        /// <summary>
        /// Static; each SetLocation call stamps it and clears the cache in _cachedLocation.
        /// </summary>
        private static Time _tLastLocationChange = Time.ApplicationTime;
        private static Coordinate? _cachedLocation = null;

        /// <summary>
        /// Latest applied course, speed and altitude; null means unknown and is exposed unchanged
        /// by Course, Speed and Altitude.
        /// </summary>
        private Angle? _currentCourse;
        private Speed? _currentSpeed;
        private Altitude? _currentAltitude;
        /// <summary>
        /// Created in Initialize; SetAltitude and VerticalSpeedFPM dereference it, so they need
        /// Initialize to have run.
        /// </summary>
        private VerticalSpeedCalculator _vspeed;

        /// <summary>
        /// Keyed by satellite PRN; SetFix(false) replaces it with a new empty dictionary rather
        /// than clearing it, so a caller holding the old reference keeps the old entries.
        /// </summary>
        private Dictionary<int, Satellite> _satellites = new Dictionary<int, Satellite>();

        /// <summary>
        /// Emulator position, moved on every emulator tick; BeginDemoMode overwrites this starting
        /// value.
        /// </summary>
        public Coordinate _demoLocation = Coordinate.FromDegrees(35.11, -96.48);

        /// <summary>
        /// Knots added per emulator tick below 50 kt, or a proportional step above that; zero holds
        /// the current speed.
        /// </summary>
        public int DemoSpeedChange = 0;
        public Speed DemoSpeed = lorriRo.Speed.Zero;
        public Angle DemoCourse;
        /// <summary>
        /// Kept as a double so sub-foot climb steps per tick accumulate; DemoAltitude rounds it for
        /// reporting.
        /// </summary>
        private double _demoAltitudeFeet = 1000;
        private Time _demoTurnRateTargetChangeTimestamp = Time.MinimumValue;
        /// <summary>
        /// Ramp state for the emulator: the current turn rate moves toward the target by
        /// _demoTurnRateAccelerationRate each tick, and the climb angle likewise by
        /// _demoClimbAngleAccelerationRate.
        /// </summary>
        private double _demoTurnRateTarget = 0;
        private double _demoTurnRateCurrent = 0;
        private double _demoTurnRateAccelerationRate = 1;
        /// <summary>
        /// A null target makes the emulator ramp the climb angle back to zero.
        /// </summary>
        private double? _demoClimbAngleTarget = 0.0;
        private double _demoClimbAngleCurrent = 0;
        private Time _demoClimbAngleTargetChangeTimestamp = Time.MinimumValue;
        private double _demoClimbAngleAccelerationRate = 0.25;
        /// <summary>
        /// The setter also stamps the change time; assign through the property rather than the
        /// field so the stamp stays in step.
        /// </summary>
        public double DemoTurnRateTarget { get { return _demoTurnRateTarget; } set { _demoTurnRateTarget = value; _demoTurnRateTargetChangeTimestamp = Time.ApplicationTime; } }
        public double? DemoClimbAngleTarget { get { return _demoClimbAngleTarget; } set { _demoClimbAngleTarget = value; _demoClimbAngleTargetChangeTimestamp = Time.ApplicationTime; } }

        /// <summary>
        /// Climb rate in feet per minute that the emulator integrates into altitude;
        /// VerticalSpeedFPM reports it while demo mode runs.
        /// </summary>
        public double DemoAltitudeFPM;
        /// <summary>
        /// Manual climb rate used when the climb angle is zero; the emulator resets it to zero
        /// whenever a climb angle is in effect.
        /// </summary>
        public double SimControlsAltitudeFPM;

        /// <summary>
        /// Milliseconds slept per emulator tick; position and altitude scale with the measured
        /// elapsed time, but turn-rate and speed steps are applied per tick, so changing this
        /// changes how fast those ramp.
        /// </summary>
        public int DemoLoopSleepTime = 70;

        /// <summary>
        /// The getter rounds the accumulated feet, e.g. 1000.6 becomes 1001; the setter stores the
        /// whole feet of the given Altitude.
        /// </summary>
        public Altitude DemoAltitude { get { return lorriRo.Altitude.FromFeet((int)Math.Round(_demoAltitudeFeet)); } set { _demoAltitudeFeet = value.Feet; } }

        /// <summary>
        /// Track being recorded; replaced by ResetActiveTrack and written to LogFolder once marked
        /// saved.
        /// </summary>
        public Track ActiveTrack = new Track();

        /// <summary>
        /// Concatenated directly with file names in SaveFlightLog, so it needs a trailing path
        /// separator.
        /// </summary>
        public string LogFolder;

        /// <summary>
        /// When set, commandConnect opens this file as a raw NMEA source in place of the serial
        /// port.
        /// </summary>
        public static string RawPlaybackFile = null;
        /// <summary>
        /// When set, serial lines are recorded here while in flight; it is concatenated directly
        /// with the file name and is set to null after a write failure, which stops recording.
        /// </summary>
        public static string RawRecordingFolder = null;

        /// <summary>
        /// Open recording file; lines are written as elapsed milliseconds, a colon and the raw
        /// sentence, the same format Parse reads back during raw playback.
        /// </summary>
        private StreamWriter _gpsStreamWriter;
        /// <summary>
        /// Set by commandConnect from RawPlaybackFile and nulled at end of file; while it is
        /// non-null, Parse reads it instead of the port.
        /// </summary>
        private StreamReader _rawPlaybackReader;
        /// <summary>
        /// One line read ahead, with its due time in _rawPlaybackNextTime; it waits here until
        /// playback time reaches that time.
        /// </summary>
        private string _rawPlaybackNextLine;
        private Time _rawPlaybackNextTime;
        /// <summary>
        /// Origin for both recording and playback timestamps; MarkRawPlaybackStart sets it once per
        /// start, and Log_CloseGPSLog clears _rawPlaybackStarted so the next recording starts near
        /// zero.
        /// </summary>
        private Time _rawPlaybackStartTime;
        private bool _rawPlaybackStarted;

        /// <summary>
        /// Created one tick after Initialize by Platform_StartGpsUpdateTimer.
        /// </summary>
        private ITimer _timer_StaleDataDetection = null;
        /// <summary>
        /// Earliest time the next pending fix may be applied.
        /// </summary>
        private Time _ttNextStaleCheck;

        /// <summary>
        /// Culture used to parse speed, course and dilution values from sentence words.
        /// </summary>
        private CultureInfo cultureInfo = AppState.AppCulture;

        /// <summary>
        /// Starts true, so the first evaluation that finds no problem logs the recovery.
        /// </summary>
        private bool lastSignalProblem = true;
        private int _fixQuality = 0;
        /// <summary>
        /// Static, so the allowance of 20 logged changes is shared by all instances.
        /// </summary>
        private static int _signalBarsLogCount = 0;
        /// <summary>
        /// Zero to four bars derived from horizontal accuracy in SetHorizontalAccuracy.
        /// </summary>
        private int _signalBars = 0;

        /// <summary>
        /// Next time a horizontal accuracy change may be logged.
        /// </summary>
        private Time _tHorizontalAccuracyChanged;
        /// <summary>
        /// Stamped 15 s ahead each time VerticalAccuracy is set.
        /// </summary>
        private Time _ttVerticalAccuracyExpires;
        /// <summary>
        /// Null disables altitude projection; set when an altitude follows a previous one and
        /// cleared by any invalid altitude.
        /// </summary>
        private Time _ttLastAltitudeChange = Time.Null;
        /// <summary>
        /// Time of the last valid altitude; SetAltitude keeps the old altitude for 60 s after it.
        /// </summary>
        private Time _ttLastValidAltitude = Time.Zero;
        /// <summary>
        /// Count of consecutive rejected altitude jumps; the fourth jump in a row is accepted.
        /// </summary>
        private int _nAltitudeNoise;
        /// <summary>
        /// Stops SetAltitude from raising the null altitude again once it has already cleared the
        /// altitude.
        /// </summary>
        private bool _alreadyReportedFlightWithoutAltitude;
        private Time _tLastHorizMovementStart;
        /// <summary>
        /// Read by ProjectedCourse as the time the course last changed.
        /// </summary>
        private Time _ttLastCourseChange;

        /// <summary>
        /// Last location passed to LocationChanged; used to suppress reports for movement under 2
        /// ft.
        /// </summary>
        private Coordinate _lastReportedLocation = Coordinate.Null;
        /// <summary>
        /// Wall-clock time after which an unmoved location is reported again, 10 s after the last
        /// report.
        /// </summary>
        private DateTime _tLocationReportExpire;
        /// <summary>
        /// Deadline 3 s after each SetLocation call; a call arriving after it counts as a gap in
        /// updates.
        /// </summary>
        private Time _ttLocationAbuseCheckStart;
        /// <summary>
        /// Total update gaps counted by SetLocation, included in RegisterUpdate's periodic log
        /// line.
        /// </summary>
        private int _tsBounceCountTotal;
        /// <summary>
        /// Consecutive ignored location jumps; SetLocation ignores at most two in a row.
        /// </summary>
        private int _locationJumpCounter;

        /// <summary>
        /// Once set, IsConnected reports true regardless of port state; ProcessUpdateRequest sets
        /// it with each applied fix.
        /// </summary>
        private bool _isConnectedOverride;
        public bool IsDisabled;

        /// <summary>
        /// Expiry of the ADS-B WAAS flag, 15 s after RegisterUpdate last saw waas set.
        /// </summary>
        private Time _ttAdsbPositionWaas;
        /// <summary>
        /// Expiry of the ADS-B position override, 15 s after the last assignment to
        /// AdsbPositionActive.
        /// </summary>
        private Time _ttASB;
        private bool _adsbPositionActive;
        /// <summary>
        /// Expiry of the ADS-B NMEA window, 5 s after it was last set true.
        /// </summary>
        private Time _ttAdsbNmeaExpire;

        /// <summary>
        /// Single slot handing the newest fix from RegisterUpdate to the stale-data timer; a newer
        /// fix overwrites one not yet taken, so at most one is applied per timer pass.
        /// </summary>
        private PendingFix? _receivedGpsUpdateRequest;
        private bool _hasReceivedGpsUpdate;
        /// <summary>
        /// Next time RegisterUpdate may write its summary log line.
        /// </summary>
        private Time _tLastRegisteredUpdateWriteout;
        private int _registeredUpdateCount = 0;
        /// <summary>
        /// Last heading seen at moving speed, substituted for the reported heading while taxiing or
        /// stopped.
        /// </summary>
        internal Angle lastHeading = Angle.Zero;
        /// <summary>
        /// Zero means the 120 s held-heading timer is not running.
        /// </summary>
        private Time _headingAssumptionExpiration;
        private Speed? _lastRegisteredUpdateSpeed = null;

        private int _baudRate;
        /// <summary>
        /// Retry backoff deadline; zero means a connect may be tried at once.
        /// </summary>
        private Time _ttNextRetryConnect;

        /// <summary>
        /// IsDemoSuspended reports true until this time.
        /// </summary>
        public Time SuspendDemoExpiration;

        /// <summary>
        /// Non-null while demo mode runs; the emulator loop exits as soon as the running thread is
        /// no longer this one.
        /// </summary>
        private Thread _demoThread;
        private bool _demoStopRequested;
        /// <summary>
        /// Incremented on each emulator iteration; Emulator_TestContinue compares it with
        /// _demoTickNoted to detect a loop that has stopped advancing.
        /// </summary>
        private int _demoTick;
        private int _demoTickNoted;

        private string m_PortName;

        /// <summary>
        /// Per-sentence-type counters and throttles; the second argument is the minimum interval in
        /// milliseconds that TryAccept enforces, zero meaning no throttle. Parse records each parse
        /// result through Record on the matching gate.
        /// </summary>
        private SentenceGate _rmcGate = new SentenceGate(StringTable.Lookup(106359), 300);
        private SentenceGate _ggaGate = new SentenceGate(StringTable.Lookup(106363), 400);
        private SentenceGate _gsvGate = new SentenceGate(StringTable.Lookup(106367), 0);
        private SentenceGate _gsaGate = new SentenceGate(StringTable.Lookup(106307), 2000);

        /// <summary>
        /// Last partial text logged, so a repeated fragment is not logged again.
        /// </summary>
        private string _lastPartialContinues;

        /// <summary>
        /// Pushed 7 s ahead whenever ParseRMC pairs a position with a recent altitude from
        /// ParseGGA.
        /// </summary>
        public Time FullNmeaPositionUpdateTimeout;
        /// <summary>
        /// Zero until the first clock log; after that, the next time ParseRMC may set the
        /// application UTC clock.
        /// </summary>
        private Time _ttNextClockCheck;
        /// <summary>
        /// Altitude from the last accepted ParseGGA, usable by ParseRMC until
        /// _lastNmeaAltitudeTimeout, 10 s later.
        /// </summary>
        private Altitude _lastNmeaAltitude;
        public Time _lastNmeaAltitudeTimeout;
        /// <summary>
        /// Vertical dilution text that last failed to parse; an identical text is rejected without
        /// being parsed again.
        /// </summary>
        private string _lastBadVerticalAccuracy;

        /// <summary>
        /// Saves the current track to the singleton's LogFolder when it has points and is marked
        /// IsSaved, then replaces it; the points of a track never marked saved are discarded.
        /// </summary>
        public void ResetActiveTrack()
        {
            int count = ActiveTrack.OptimizedPoints.Count;
            // Save the previous track before creating a new one
            if (count > 0)
            {
                if (ActiveTrack.IsSaved)
                {
                    ActiveTrack.SaveFlightLog(Instance.LogFolder);
                }
            }
            // Cleared before the replacement, so any caller still holding the old Track sees an
            // empty point list.
            ActiveTrack.OptimizedPoints.Clear();
            ActiveTrack = new Track();
        }

        SerialPort _serialPort;
        /// <summary>
        /// The setter moves the DataReceived handler from the old port to the new one, so only the
        /// current port drives Parse; the old port is not closed here.
        /// </summary>
        public SerialPort serialPort
        {
            get
            {
                return _serialPort;
            }
            set
            {
                if (_serialPort != null)
                {
                    _serialPort.DataReceived -= new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                }
                _serialPort = value;
                if (_serialPort != null)
                {
                    _serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                }
            }
        }

        #region Singleton Code

        /// <summary>
        /// Published by Initialize and cleared by SaveAndShutdown; nested classes read GPS.Instance
        /// directly.
        /// </summary>
        private static GPS _instance;
        public static GPS Instance { get { return _instance; } private set { _instance = value; } }

        #endregion

        #region Events

        public delegate void PositionChangedEventHandler(Coordinate location);
        /// <summary>
        /// Raised by SetLocation for a valid location on the first report, after 2 ft or more of
        /// movement, or 10 s after the last report; handler exceptions are logged and swallowed.
        /// </summary>
        public event PositionChangedEventHandler LocationChanged;

        public delegate void CourseChangedEventHandler(Angle heading);
        public event CourseChangedEventHandler CourseChanged;

        public delegate void SpeedChangedEventHandler(Speed speed);
        /// <summary>
        /// Raised by SetSpeed when the whole-knot value changes, with null treated as zero.
        /// </summary>
        public event SpeedChangedEventHandler SpeedChanged;

        public delegate void FixObtainedEventHandler();
        /// <summary>
        /// Raised on the transition from no fix to fix.
        /// </summary>
        public event FixObtainedEventHandler FixObtained;

        public delegate void FixLostEventHandler();
        /// <summary>
        /// Raised on the transition from fix to no fix, after location, speed, accuracy and
        /// satellites have been cleared.
        /// </summary>
        public event FixLostEventHandler FixLost;

        public delegate void AltitudeChangedEventHandler(Altitude altitude);
        /// <summary>
        /// Raised with the new value when it changes, or with Altitude.Null once the altitude has
        /// expired.
        /// </summary>
        public event AltitudeChangedEventHandler AltitudeChanged;

        public delegate void FlightHistoryUpdatedEventHandler();
        /// <summary>
        /// Raised after SetLocation has added a key point to the active track.
        /// </summary>
        public event FlightHistoryUpdatedEventHandler FlightHistoryUpdated;

        public delegate void GpsDataReceivedEventHandler(string rawData);
        /// <summary>
        /// Receives each dollar-prefixed sentence longer than 7 characters whose type is not
        /// dropped, and "fail:" plus the message when reading input throws.
        /// </summary>
        public event GpsDataReceivedEventHandler GpsDataReceived;

        public delegate void VerticalAccuracyChangedEventHandler(double accuracy);
        public delegate void HorizontalAccuracyChangedEventHandler(double accuracy);

        #endregion

        #region Initialization

        /// <summary>
        /// Makes this object the singleton and wires it up; a repeat call on the current instance
        /// does nothing. Instance is set before Playback is created, and the vertical-speed
        /// calculator reads GPS.Instance.Playback on every sample, so altitude updates must wait
        /// until this has run. The timer starts on the next platform tick rather than here.
        /// </summary>
        public void Initialize()
        {
            if (GPS.Instance == this)
                return;

            Instance = this;

            try
            {
                Playback = new PlaybackManager(this);
                // Calculator arguments: 20 ft minimum change, 15 s sample window, 2 s minimum span
                // and 4 s zero span.
                _vspeed = new VerticalSpeedCalculator(lorriRo.Altitude.FromFeet(20), Time.FromSeconds(15), Time.FromSeconds(2), Time.FromSeconds(4));
                // Raw-file playback is driven from map rendering rather than from a timer.
                Map.MapRendered += new Action<Map>(Map_MapRendered);
                Platform.Instance.ExecuteOnNextTick(new Action(Platform_StartGpsUpdateTimer));
            }
            catch (Exception ex)
            {
                Log.Error("GPS.Timer_StaleDataDetection.failed", ex);
            }
        }

        /// <summary>
        /// Drives raw-file playback once per map render, but only when neither demo mode nor a
        /// serial port is in use. The first Parse may emit a due line; the loop then keeps calling
        /// Parse, which reads and emits lines until one is buffered that is not yet due or the file
        /// ends, so every line due by this frame is delivered.
        /// </summary>
        void Map_MapRendered(Map map)
        {
            if (_demoThread != null)
                return;

            if (serialPort != null)
                return;

            if (_rawPlaybackReader == null)
                return;

            // Refreshes application time so Parse compares lines against this frame's time.
            Time.UpdateApplicationTime();
            Parse();

            while (_rawPlaybackReader != null && _rawPlaybackNextLine == null)
            {
                Parse();
            }
        }

        /// <summary>
        /// Finalizer path, so the track is saved even without OnApplicationShutdown;
        /// SaveAndShutdown swallows its own errors.
        /// </summary>
        ~GPS()
        {
            SaveAndShutdown();
        }

        public void OnApplicationShutdown()
        {
            SaveAndShutdown();
        }

        /// <summary>
        /// Ends recording: when the track has points, a valid location, known speed, course and
        /// altitude and is marked saved, it appends one forced final point and saves. It then
        /// releases the singleton if this is it and closes the raw recording. Any exception is
        /// swallowed because this also runs from the finalizer.
        /// </summary>
        private void SaveAndShutdown()
        {
            try
            {
                if (ActiveTrack.OptimizedPoints.Count > 0 && CurrentLocation.IsValid)
                {
                    Speed? speed = this.Speed;
                    if (speed.HasValue && Course.HasValue && this.Altitude.HasValue && ActiveTrack.IsSaved)
                    {
                        ActiveTrack.AddPoint(CurrentLocation, this.Speed.Value, Course.Value, this.Altitude.Value, true);
                        ActiveTrack.SaveFlightLog(LogFolder);
                    }
                }

                if (Instance == this)
                    Instance = null;

                if (_gpsStreamWriter != null)
                    Log_CloseGPSLog();
            }
            catch { }
        }

        private void Platform_StartGpsUpdateTimer()
        {
            Log.Info("Initializing GPS timer");
            // Created with an interval argument of 100 and the tick handler below; each tick
            // checks the pending fix and the fix deadline.
            _timer_StaleDataDetection = AppServices.AppSettings.CreateTimer(StringTable.Lookup(100306), 100, new EventHandler(Timer_StaleDataDetection_Tick));
            _timer_StaleDataDetection.Enabled = true;
        }

        /// <summary>
        /// Applies the pending fix at most once per delay window, and drops the fix after its 15 s
        /// deadline.
        /// </summary>
        private void Timer_StaleDataDetection_Tick(object sender, EventArgs e)
        {
            try
            {
                // Throttle: a new pending fix waits until the window set after the previous one
                // has passed.
                if (Time.ApplicationTime < _ttNextStaleCheck)
                    return;

                if (ProcessUpdateRequest())
                {
                    // After applying a fix, wait 400 ms for live data, or 60 ms in demo mode or
                    // ADS-B playback; the emulator submits a fix roughly every 70 ms, which a 400
                    // ms wait would mostly overwrite.
                    int delay = (!InDemoMode && lorriRo.Adsb.AdsbDevice.Playback == null) ? 400 : 60;
                    _ttNextStaleCheck = Time.ApplicationTime + Time.FromMilliseconds(delay);
                }

                // No SetFix(true) within 15 s: drop the fix, which clears location, speed,
                // accuracy and satellites.
                if (_hasFix && Time.ApplicationTime > _tHasFix)
                {
                    _hasLostFix = true;
                    SetFix(false, StringTable.Lookup(105389));
                }
            }
            catch (Exception ex)
            {
                Log.Error(StringTable.Lookup(105403), ex);
            }
        }

        /// <summary>
        /// Takes and clears the pending fix so each is applied once, applies it, forces IsConnected
        /// true and refreshes the aircraft state in the current route projection. Returns false
        /// when nothing is pending, which leaves the throttle window unchanged.
        /// </summary>
        private bool ProcessUpdateRequest()
        {
            if (!_receivedGpsUpdateRequest.HasValue)
                return false;

            PendingFix request = _receivedGpsUpdateRequest.Value;
            _receivedGpsUpdateRequest = null;
            ApplyUpdateRequest(request.Timestamp, request.Location, request.Altitude, request.Speed, request.Heading);
            IsConnected = true;
            RouteData.RouteData_CurrentProjection.AirplaneStateUpdater(AppState.AircraftStatus);
            return true;
        }

        #endregion

        /// <summary>
        /// Sends the device command only while the serial port is open; with no open port nothing
        /// is sent.
        /// </summary>
        public void EnableWaas()
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                commandExec(StringTable.Lookup(106406));
            }
        }

        /// <summary>
        /// True when position data should not be relied on: false in demo mode or under the ADS-B
        /// override; otherwise true when disconnected, without fix, without horizontal accuracy,
        /// with accuracy above 20, or with a null location. Reading it can end an expired ADS-B
        /// override through AdsbPositionActive, and changes are logged on transitions only.
        /// </summary>
        public bool SignalProblem
        {
            get
            {
                if (InDemoMode)
                {
                    return false;
                }

                if (AdsbPositionActive)
                {
                    return false;
                }

                bool currentSignalProblem;

                // E.g. connected with a fix and accuracy 25 gives a problem; accuracy 12 falls
                // through to the location check.
                if (!IsConnected || !HasFix || !HorizontalAccuracy.HasValue || HorizontalAccuracy.Value > 20)
                {
                    currentSignalProblem = true;
                }
                else
                {
                    currentSignalProblem = Location.IsNull;
                }

                // This is for logging only
                if (currentSignalProblem != lastSignalProblem)
                {
                    lastSignalProblem = currentSignalProblem;

                    // An unknown accuracy is logged as 99999.
                    double currentAccuracyHorizontal = HorizontalAccuracy.HasValue ? HorizontalAccuracy.Value : 99999;

                    if (currentSignalProblem)
                    {
                        Log.Info("GPS.SignalProblem", IsConnected, HasFix, currentAccuracyHorizontal, Location);
                    }
                    else
                    {
                        Log.Info("SignalProblem.ok", IsConnected, HasFix, currentAccuracyHorizontal, Location);
                    }
                }

                return currentSignalProblem;
            }
        }

        /// <summary>
        /// True as soon as the emulator thread object exists, even before it starts or after it
        /// ends; IsDemoModeEnabled also requires the thread to be alive.
        /// </summary>
        public bool InDemoMode
        {
            get
            {
                return _demoThread != null;
            }
        }

        public bool HasFix
        {
            get
            {
                return _hasFix;
            }
        }

        /// <summary>
        /// Set from the fix-quality field by ParseGGA; a value of 2 counts as a WAAS lock in
        /// HasWaasLock.
        /// </summary>
        public int FixQuality
        {
            get
            {
                return _fixQuality;
            }
            internal set
            {
                _fixQuality = value;
            }
        }

        /// <summary>
        /// The setter ignores repeats, logs the first 20 changes across all instances, and after
        /// that still logs any change to or from zero bars.
        /// </summary>
        public int SignalBars
        {
            get
            {
                return _signalBars;
            }
            private set
            {
                if (_signalBars == value)
                    return;

                if (_signalBarsLogCount < 20 || value == 0 || _signalBars == 0)
                {
                    _signalBarsLogCount++;
                    Log.Info("SignalBars", _signalBars, value, _currentAccuracyHorizontal);
                }

                _signalBars = value;
            }
        }

        /// <summary>
        /// Stores the accuracy and maps it to signal bars: null gives 0, up to 3 gives 4, up to 6
        /// gives 3, up to 15 gives 2 and anything larger gives 1; e.g. 4.2 gives 3 bars. The log of
        /// changes is throttled unless VerboseSpeedLogging is on.
        /// </summary>
        public void SetHorizontalAccuracy(double? value, string reason)
        {
            if (!Nullable.Equals(value, _currentAccuracyHorizontal))
            {
                if (Time.ApplicationTime > _tHorizontalAccuracyChanged || VerboseSpeedLogging)
                {
                    // The throttle is 10 s during the first 90 s of application time and 60 s
                    // after; e.g. a change logged at 30 s blocks further logs until 40 s.
                    var delay = Time.ApplicationTime.Milliseconds < 90 * 1000 ? 10000 : 60 * 1000;
                    _tHorizontalAccuracyChanged = Time.ApplicationTime + Time.FromMilliseconds(delay);
                    Log.Info("GPS.HorizontalAccuracyChanged", _currentAccuracyHorizontal, value, reason);
                }
            }

            _currentAccuracyHorizontal = value;

            if (!value.HasValue)
                SignalBars = 0;
            else if (value.Value <= 3)
                SignalBars = 4;
            else if (value.Value <= 6)
                SignalBars = 3;
            else if (value.Value <= 15)
                SignalBars = 2;
            else
                SignalBars = 1;
        }

        public double? HorizontalAccuracy
        {
            get
            {
                return _currentAccuracyHorizontal;
            }
        }

        /// <summary>
        /// Setting it also restarts a 15 s expiry stamp; SetFix(false) and the ADS-B override
        /// expiry set it to null.
        /// </summary>
        public double? VerticalAccuracy
        {
            get
            {
                return _currentAccuracyVertical;
            }
            set
            {
                _currentAccuracyVertical = value;
                _ttVerticalAccuracyExpires = Time.ApplicationTime + Time.FromSeconds(15);
            }
        }

        /// <summary>
        /// Projects the current altitude using the vertical speed reported for the aircraft.
        /// </summary>
        /// <returns>The projected altitude, the current altitude if no projection is viable,
        /// or null if there is no altitude.</returns>
        public Altitude? ProjectedAltitude
        {
            get
            {
                var reportedAltitude = this.Altitude;
                if (!reportedAltitude.HasValue || reportedAltitude.Value.IsNull)
                    return null;

                var adsbData = AppState.AircraftStatus;

                // No projection for climbs or descents of 250 fpm or less, or when no altitude
                // change time is known; the stored altitude is returned.
                if (adsbData.VerticalSpeed.IsNull || Math.Abs(adsbData.VerticalSpeed.FPM) <= 250 || _ttLastAltitudeChange.IsNull)
                    return _currentAltitude;

                var msec = (int)(Time.ApplicationTime.Milliseconds - _ttLastAltitudeChange.Milliseconds);

                // Limit the effect of projections when the altitude has just arrived.
                if (msec < 40)
                    return _currentAltitude;

                // E.g. 1200 fpm and 500 ms since the last altitude gives 1200 × 500 / 60000 = 10
                // ft added; the cast truncates fractions toward zero.
                int feet = (int)(adsbData.VerticalSpeed.FPM * msec / 60000.0);

                return lorriRo.Altitude.FromFeet(_currentAltitude.Value.Feet + feet);
            }
        }

        /// <summary>
        /// Extrapolates the course from the ADS-B turn rate and the time since the last course
        /// change; with no turn rate, or within 20 ms of the change, the stored course is returned.
        /// </summary>
        public Angle? ProjectedCourse
        {
            get
            {
                if (!_currentCourse.HasValue)
                    return null;

                var adsbData = AppState.AircraftStatus;

                if (adsbData.TurnRateDPM == 0)
                    return _currentCourse;

                int msec = (int)(Time.ApplicationTime.Milliseconds - _ttLastCourseChange.Milliseconds);

                if (msec < 20)
                    return _currentCourse;

                // E.g. a turn rate of 180 and 1000 ms gives 180 × 0.000266… × 1000 = 48 base
                // units, truncated toward zero.
                int baseUnitChange = (int)(adsbData.TurnRateDPM * 0.0002666666666666667 * msec);
                var angle = _currentCourse.Value;
                return Angle.FromBaseUnits(angle.BaseUnits + baseUnitChange);
            }
        }

        public Coordinate Location
        {
            get
            {
                return CurrentLocation;
            }
        }

        public Angle? Course
        {
            get
            {
                return _currentCourse;
            }
        }

        public Speed? Speed
        {
            get
            {
                return _currentSpeed;
            }
        }

        public Altitude? Altitude
        {
            get
            {
                return _currentAltitude;
            }
        }

        /// <summary>
        /// In demo mode reports the emulator's climb rate truncated to whole fpm; otherwise the
        /// calculator's value, null when it has no recent sample.
        /// </summary>
        public int? VerticalSpeedFPM
        {
            get
            {
                if (this.IsDemoModeEnabled)
                    return new int?((int)DemoAltitudeFPM);

                var vspeed = _vspeed.VerticalSpeed;
                return vspeed.IsNull ? null : new int?(vspeed.FPM);
            }
        }

        public Dictionary<int, Satellite> Satellites
        {
            get
            {
                return _satellites;
            }
        }

        /// <summary>
        /// Filters and applies a new altitude. Accepted values feed the vertical-speed calculator
        /// and raise AltitudeChanged only when they differ from the current one. An invalid value
        /// keeps the old altitude until 60 s after the last valid one, then clears it and raises
        /// Altitude.Null once.
        /// </summary>
        public void SetAltitude(Altitude? newAltitude, Time timeStamp)
        {
            try
            {
                var newAltitudeValid = newAltitude.HasValue ? newAltitude.Value : lorriRo.Altitude.Null;

                if (newAltitudeValid.IsValid)
                {
                    if (_currentAltitude.HasValue)
                    {
                        var delta = Math.Abs(newAltitudeValid.Feet - _currentAltitude.Value.Feet);

                        // A large jump from the current altitude is treated as line noise
                        // until it has been reported several times in a row.
                        if (delta > 400 || (newAltitudeValid.Feet == 0 && delta > 120))
                        {
                            // A jump of more than 400 ft, or a drop to exactly 0 from more than
                            // 120 ft, is ignored up to three times in a row; e.g. with 5000 ft
                            // current, three reports of 6000 ft are ignored and the fourth is
                            // accepted.
                            if (_nAltitudeNoise < 3)
                            {
                                _nAltitudeNoise++;
                                return;
                            }
                            // The jump has persisted, so samples from before it would give a huge
                            // vertical speed; the history starts afresh.
                            _vspeed.Reset();
                        }
                    }

                    // Any accepted value ends a noise streak.
                    _nAltitudeNoise = 0;

                    // Vertical speed is computed from the ownship pressure altitude when that is
                    // valid, and from this value otherwise.
                    var reportedAltitude = lorriRo.Adsb.Messages.OwnshipReport.Current.PressureAltitude;
                    if (reportedAltitude.IsValid)
                        _vspeed.Update(reportedAltitude, timeStamp);
                    else
                        _vspeed.Update(newAltitudeValid, timeStamp);
                }

                if (newAltitudeValid.IsValid)
                {
                    _ttLastValidAltitude = Time.ApplicationTime;

                    if (_currentAltitude.HasValue)
                    {
                        // The change time that projections start from is only set when an earlier
                        // altitude exists.
                        _ttLastAltitudeChange = Time.ApplicationTime;

                        var delta = Math.Abs(newAltitudeValid.Feet - _currentAltitude.Value.Feet);
                        // Jumps of 301 to 400 ft pass the noise filter at once and are only
                        // logged; larger accepted jumps are logged too.
                        if (delta > 300)
                        {
                            Log.Warn("GPS.SetAltitude.NoiseIgnore", delta, _currentAltitude.Value, newAltitudeValid);
                        }
                    }

                    if (!_currentAltitude.HasValue || _currentAltitude.Value != newAltitudeValid)
                    {
                        _currentAltitude = newAltitudeValid;

                        if (AltitudeChanged != null)
                            AltitudeChanged(newAltitudeValid);
                    }
                    return;
                }

                // Invalid input disables ProjectedAltitude's extrapolation at once, even while the
                // old altitude is kept.
                _ttLastAltitudeChange = Time.Null;

                // Keep the old altitude for 60 s after the last valid one, and once it has been
                // cleared do not raise the null again.
                if ((Time.ApplicationTime - _ttLastValidAltitude).Milliseconds < 60000 ||
                    (!_currentAltitude.HasValue && _alreadyReportedFlightWithoutAltitude))
                    return;

                // Clearing and the null notification happen only when AltitudeChanged has a
                // handler.
                if (AltitudeChanged == null)
                    return;

                if (_currentAltitude.HasValue)
                    Log.Warn("GPS.Altitude.Expire.begin", _currentAltitude.Value);
                _currentAltitude = null;
                AltitudeChanged(lorriRo.Altitude.Null);
                _alreadyReportedFlightWithoutAltitude = true;
            }
            catch (Exception ex)
            {
                Log.Error("GPS.SetAltitude.exception", newAltitude, _currentAltitude, ex);
            }
        }

        public Time TimeOfLastHorizMovement
        {
            get
            {
                return _tLastHorizMovementStart;
            }
            private set
            {
                _tLastHorizMovementStart = value;
            }
        }

        /// <summary>
        /// Stores the new speed and raises SpeedChanged when the whole-knot value changes, treating
        /// null as 0 kt; e.g. 0 kt to null raises nothing, 5 kt to null raises 0. Any speed above 2
        /// kt stamps TimeOfLastHorizMovement.
        /// </summary>
        public void SetSpeed(Speed? value)
        {
            var oldSpeed = _currentSpeed.HasValue ? _currentSpeed.Value : lorriRo.Speed.Zero;
            var newSpeed = value.HasValue ? value.Value : lorriRo.Speed.Zero;

            if (value == null)
            {
                _currentSpeed = null;
            }
            else if (_currentSpeed == null || _currentSpeed.Value.Knots != value.Value.Knots)
            {
                _currentSpeed = value;
            }

            if (oldSpeed.Knots != newSpeed.Knots && SpeedChanged != null)
            {
                SpeedChanged(newSpeed);
            }

            if (_currentSpeed.HasValue && _currentSpeed.Value.Knots > 2)
            {
                TimeOfLastHorizMovement = Time.ApplicationTime;
            }
        }

        /// <summary>
        /// WAAS comes from fix quality 2, or, while the ADS-B override is active, from the ADS-B
        /// WAAS flag set within the last 15 s.
        /// </summary>
        public bool HasWaasLock
        {
            get
            {
                if (FixQuality == 2)
                    return true;

                if (AdsbPositionActive)
                    return IsAdsbPositionWaas;

                return false;
            }
        }

        #region Location

        /// <summary>
        /// Applies a new position, filters jumps, notifies listeners and records the track. The
        /// location is forced to the default while IsDisabled. After notification, recording stops
        /// on a signal problem, during track playback, without a valid altitude, or below 3 kt
        /// while the track is empty; otherwise the point goes to ActiveTrack, and only key points
        /// go on to saving and FlightHistoryUpdated.
        /// </summary>
        public void SetLocation(Coordinate location)
        {
            if (IsDisabled)
            {
                location = Coordinate.Reference.DefaultLocation;
            }

            // Ignore a sudden jump of more than 3000 feet unless the aircraft is very fast
            // or the jump persists.
            if (location.IsValid && CurrentLocation.IsValid)
            {
                var locationDifference = Utilities.Geo.FindDistance(location, CurrentLocation, false);

                if (locationDifference.Feet > 3000 && (!this.Speed.HasValue || this.Speed.Value.Knots < 700))
                {
                    Log.Warn("set_location_locationIgnoreSuspect", locationDifference, _locationJumpCounter, CurrentLocation, location);

                    // A jump is ignored at most twice in a row and only after the first 30 s of
                    // application time; e.g. a 5000 ft jump at 10 s is accepted at once, while at
                    // 60 s it is accepted on its third report.
                    if (_locationJumpCounter < 2 && Time.ApplicationTime.Milliseconds > 30000)
                    {
                        _locationJumpCounter++;
                        return;
                    }
                }

                // Reached by any accepted valid fix, so one normal fix ends a jump streak.
                _locationJumpCounter = 0;
            }

            // If more than 3 s passed since the previous call, count a gap and log its length:
            // 3000 plus the overdue milliseconds is the time since that call, e.g. a call 4.5 s
            // after the last logs 4500. The zero check skips the very first call.
            if (Time.ApplicationTime > _ttLocationAbuseCheckStart && _ttLocationAbuseCheckStart.Milliseconds > 0)
            {
                ++_tsBounceCountTotal;
                int overdue = (int)(Time.ApplicationTime.Milliseconds - _ttLocationAbuseCheckStart.Milliseconds);
                Log.WarnLimited("GPS.SetLocation.bounceTaintTime", 3000 + overdue, _tsBounceCountTotal);
            }
            _ttLocationAbuseCheckStart = Time.ApplicationTime + Time.FromSeconds(3);

            CurrentLocation = location;
            _tLastLocationChange = Time.ApplicationTime;
            _cachedLocation = null;

            bool notify = false;
            // Invalid locations are stored but not reported; valid ones are reported the first
            // time, after 2 ft of movement, or 10 s after the last report even without movement.
            if (location.IsValid)
            {
                if (_lastReportedLocation.IsNull)
                    notify = true;
                else if (location.FindDistance(_lastReportedLocation).Feet >= 2)
                    notify = true;
                else if (Time.Now > _tLocationReportExpire)
                    notify = true;
            }

            if (notify)
            {
                _lastReportedLocation = CurrentLocation;
                if (LocationChanged != null)
                {
                    try
                    {
                        LocationChanged(CurrentLocation);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorLimited(StringTable.Lookup(104870), ex);
                    }
                }
                _tLocationReportExpire = Time.Now.AddSeconds(10);
            }

            // Fixes taken during a signal problem do not enter the track.
            if (SignalProblem)
                return;

            var speedTranslated = this.Speed.HasValue ? this.Speed.Value : lorriRo.Speed.Zero;
            var headingTranslated = Course.HasValue ? Course.Value : Angle.Zero;
            var altitudeTranslated = this.Altitude.HasValue ? this.Altitude.Value : lorriRo.Altitude.Null;

            if (Playback.IsActive)
                return;

            // Recording begins once altitude is valid and speed reaches 3 kt; after that, slower
            // points are also recorded.
            if (!altitudeTranslated.IsValid || (speedTranslated.Knots < 3 && ActiveTrack.OptimizedPoints.Count <= 0))
                return;

            // AddPoint returns true only for key points; thinned points stop here without saving
            // or notification.
            if (!ActiveTrack.AddPoint(CurrentLocation, speedTranslated, headingTranslated, altitudeTranslated, false))
                return;

            // The track is flagged for saving the first time a key point arrives while in flight;
            // from then on each key point appends it to the log.
            if (!ActiveTrack.IsSaved)
            {
                if (FlightPhaseManager.Instance.IsInFlight)
                {
                    Log.Info("GPS.PositionTrackIextAdded", ActiveTrack.OptimizedPoints.Count, ActiveTrack.StartTime());
                    ActiveTrack.IsSaved = true;
                }
            }

            if (ActiveTrack.IsSaved)
            {
                ActiveTrack.SaveFlightLog(LogFolder);
            }

            if (FlightHistoryUpdated != null)
            {
                FlightHistoryUpdated();
            }
        }

        #endregion

        #region Satellite Data Handling

        /// <summary>
        /// Inserts or updates the satellite for this PRN and stamps it with the current wall-clock
        /// time, which drives the 5-minute expiry in ParseGSV.
        /// </summary>
        private void registerSatelliteInfoToDictionary(int _prn, int _elevation, int _azimuth, int _snr)
        {
            Satellite sat = null;
            if (_satellites.ContainsKey(_prn))
            {
                sat = _satellites[_prn];
            }
            else
            {
                sat = new Satellite();
                _satellites.Add(_prn, sat);
            }

            sat.Elevation = _elevation;
            sat.Azimuth = _azimuth;
            sat.PseudoRandomCode = _prn;
            sat.SignalToNoiseRatio = _snr;
            sat.LastInfo = Time.Now;
        }

        #endregion

        #region Fix Handling

        /// <summary>
        /// Sets fix state and handles transitions; demo mode forces true. Losing the fix clears
        /// accuracy, location, speed and satellites and passes a null altitude to SetAltitude,
        /// which may keep the old altitude for up to 60 s, before raising FixLost. Each true call
        /// pushes the 15 s deadline the stale-data timer checks, so a fix must be re-asserted at
        /// least that often.
        /// </summary>
        public void SetFix(bool value, string reason)
        {
            if (InDemoMode)
                value = true;

            if (value && !_hasFix)
            {
                _hasLostFix = false;
                Log.Info("GPS.Fixed", reason);
                if (FixObtained != null)
                {
                    FixObtained();
                }
            }
            else if (!value && _hasFix)
            {
                Log.Warn("GPS.Unfixed", reason);
                SetHorizontalAccuracy(null, reason);
                VerticalAccuracy = null;
                // SetLocation runs while _hasFix is still true; with a null location it neither
                // notifies nor records.
                SetLocation(Coordinate.Null);
                SetSpeed(null);
                SetAltitude(null, Time.ApplicationTime);
                _satellites = new Dictionary<int, Satellite>();
                if (FixLost != null)
                {
                    FixLost();
                }
            }
            else if (value && !_currentAccuracyHorizontal.HasValue)
            {
                // Already fixed but no horizontal accuracy known: log a rate-limited warning.
                Log.WarnLimited("GPS.SetFix.false.discardingAccuracy.InDemo", reason);
            }

            _hasFix = value;
            if (_hasFix)
            {
                _hasLostFix = false;
                _tHasFix = Time.ApplicationTime + Time.FromSeconds(15);
            }
        }

        /// <summary>
        /// The override wins; without a port, an open raw playback file counts as connected; with a
        /// port, it must be open and the current location valid.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (_isConnectedOverride)
                    return true;

                if (serialPort == null)
                    return _rawPlaybackReader != null;

                return serialPort.IsOpen && CurrentLocation.IsValid;
            }
            set
            {
                _isConnectedOverride = value;
            }
        }

        /// <summary>
        /// Clears the retry backoff so the next Connect tries at once, then closes the port if
        /// there is one; the port object stays assigned.
        /// </summary>
        public void Disconnect()
        {
            PermitImmediateRetry();

            if (serialPort != null)
            {
                serialPort.Close();
            }
        }

        /// <summary>
        /// True for 15 s after RegisterUpdate sees waas set; assigning false clears it at once.
        /// </summary>
        public bool IsAdsbPositionWaas
        {
            get
            {
                return Time.ApplicationTime < _ttAdsbPositionWaas;
            }
            private set
            {
                if (value)
                    _ttAdsbPositionWaas = Time.ApplicationTime + Time.FromSeconds(15);
                else
                    _ttAdsbPositionWaas = Time.Zero;
            }
        }

        #region ADS-B Positioning Override

        /// <summary>
        /// Returns true if ADS-B positioning override is active.
        /// </summary>
        public bool AdsbPositionActive
        {
            // Reading after the 15 s window ends the override and drops the fix and accuracies as
            // a side effect, so reading SignalProblem or HasWaasLock can trigger it too.
            get
            {
                if (_adsbPositionActive && Time.ApplicationTime > _ttASB)
                {
                    _adsbPositionActive = false;
                    SetFix(false, "Adsb.Nmea.Expired." + _ttASB);
                    SetHorizontalAccuracy(null, "Adsb.Nmea.Expired");
                    VerticalAccuracy = null;
                }

                return _adsbPositionActive;
            }
            set
            {
                // Each assignment restarts the 15 s window.
                _ttASB = Time.ApplicationTime + Time.FromSeconds(15);
                _adsbPositionActive = true;
            }
        }

        /// <summary>
        /// True for 5 s after being set true; while it is true, serial NMEA lines are read and
        /// discarded.
        /// </summary>
        public bool IsAdsbNmeaActive
        {
            get
            {
                return Time.ApplicationTime.Milliseconds < _ttAdsbNmeaExpire.Milliseconds;
            }
            set
            {
                if (value)
                    _ttAdsbNmeaExpire = Time.ApplicationTime + Time.FromSeconds(5);
                else
                    _ttAdsbNmeaExpire = Time.Zero;
            }
        }

        #endregion

        /// <summary>
        /// Set by the first update RegisterUpdate accepts, and not set back to false in this class.
        /// </summary>
        public bool HasReceivedGpsUpdate
        {
            get
            {
                return _hasReceivedGpsUpdate;
            }
            private set
            {
                _hasReceivedGpsUpdate = value;
            }
        }

        #endregion

        /// <summary>
        /// Common entry for serial NMEA, the emulator and track playback. It logs a throttled
        /// summary, notes the ADS-B WAAS flag, rejects locations outside the full bounding area,
        /// applies the low-speed heading hold and stores the result as the pending fix; nothing is
        /// applied until the stale-data timer takes it.
        /// </summary>
        public void RegisterUpdate(Coordinate location, Altitude altitude, Speed? speed, Angle? heading, bool waas, string source)
        {
            _registeredUpdateCount++;
            if (Time.ApplicationTime > _tLastRegisteredUpdateWriteout)
            {
                // Summary every 15 s during the first 10 minutes of application time, every 60 s
                // after that.
                int seconds = Time.ApplicationTime.Milliseconds > 600000 ? 60 : 15;
                _tLastRegisteredUpdateWriteout = Time.ApplicationTime + Time.FromSeconds(seconds);
                Log.Info("GPS.RegisterUpdate", _registeredUpdateCount, _tsBounceCountTotal, source,
                        location, altitude, VerticalSpeedFPM, speed, heading, waas,
                        AdsbPositionActive, _currentAccuracyHorizontal, _hasFix);
            }

            if (VerboseSpeedLogging)
            {
                // With verbose speed logging, log moving and stopped transitions and speed changes
                // over 2 kt; smaller differences keep the old reference, so a slow drift is logged
                // once it exceeds 2 kt.
                if (speed.HasValue != _lastRegisteredUpdateSpeed.HasValue)
                {
                    if (speed.HasValue)
                    {
                        Log.Info("GPS.RegisterUpdate.go", speed.Value);
                    }
                    else
                    {
                        Log.Info("GPS.RegisterUpdate.stop");
                    }

                    _lastRegisteredUpdateSpeed = speed;
                }
                else if (speed.HasValue && speed.Value.Knots != _lastRegisteredUpdateSpeed.Value.Knots)
                {
                    if (Math.Abs(speed.Value.Knots - _lastRegisteredUpdateSpeed.Value.Knots) > 2)
                    {
                        Log.Info("GPS.RegisterUpdate.SpeedDiff", _lastRegisteredUpdateSpeed.Value.Knots, speed.Value.Knots);
                        _lastRegisteredUpdateSpeed = speed;
                    }
                }
            }

            // A false flag does not clear a WAAS window started by an earlier update.
            if (waas)
            {
                IsAdsbPositionWaas = waas;
            }

            if (!GeoRectangle.FullBoundingArea.ContainsCoord(location))
            {
                if (VerbosePositionLogging)
                    Log.Warn("GPS.RegisterUpdate.Bogus", location);
                else
                    Log.WarnLimited("GPS.RegisterUpdate.Bogus", location);
                return;
            }

            // Below taxi speed, 2 kt or 5 kt while the signal is poor, speed is reported as zero
            // and the heading held at the last moving heading, unless the map router asks for the
            // raw heading at low speed.
            int taxiSpeedThreshold = SignalProblem ? 5 : 2;
            bool tooSlowForTurning = !speed.HasValue || speed.Value.Knots <= taxiSpeedThreshold;

            if (tooSlowForTurning && !AppState.MapEventRouter.UseRawHeadingAtLowSpeed)
            {
                heading = lastHeading;

                // While stopped with a nonzero held heading and a map that is not north-up, a 120
                // s timer starts; once it runs out the held heading resets to zero, e.g. after
                // stopping, fixes in the first 120 s keep the taxi heading and later ones report
                // zero.
                if (heading.Value._BaseUnits != 0 && AppState.AppSettings.MapOrientation != Map.OrientationMode.NorthUp)
                {
                    var currentSpeed = this.Speed;
                    if (!currentSpeed.HasValue || currentSpeed.Value.Knots <= taxiSpeedThreshold)
                    {
                        if (_headingAssumptionExpiration.Milliseconds == 0)
                        {
                            _headingAssumptionExpiration = Time.ApplicationTime + Time.FromSeconds(120);
                        }
                        else if (Time.ApplicationTime > _headingAssumptionExpiration)
                        {
                            heading = Angle.Zero;
                            lastHeading = Angle.Zero;
                        }
                    }
                }

                speed = lorriRo.Speed.Zero;
            }
            else
            {
                if (heading.HasValue)
                {
                    lastHeading = heading.Value;
                }
                // Moving again: stop the held-heading timer.
                _headingAssumptionExpiration = Time.Zero;
            }

            HasReceivedGpsUpdate = true;

            var request = new PendingFix();
            request.Timestamp = Time.ApplicationTime;
            request.Location = location;
            request.Altitude = altitude;
            request.Heading = heading;
            request.Speed = speed;
            // Overwrites any pending fix not yet taken by the timer.
            _receivedGpsUpdateRequest = request;
        }

        #region Reset

        public int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                _baudRate = value;
            }
        }

        /// <summary>
        /// Sends the device reset command, disconnects, drops the fix and reconnects; Disconnect
        /// clears the retry backoff, so Connect tries at once.
        /// </summary>
        public void Reset()
        {
            commandExec(StringTable.Lookup(105425));
            Disconnect();
            SetFix(false, "DeviceReset");
            Connect();
        }

        /// <summary>
        /// Same sequence as Reset, with the factory-reset command.
        /// </summary>
        public void FactoryReset()
        {
            commandExec(StringTable.Lookup(105014));
            Disconnect();
            SetFix(false, StringTable.Lookup(104977));
            Connect();
        }

        #endregion

        #region RetryConnect

        /// <summary>
        /// True while the retry backoff deadline is in the future.
        /// </summary>
        bool CurrentlyRetrying
        {
            get
            {
                return Time.ApplicationTime < _ttNextRetryConnect;
            }
        }

        void PermitImmediateRetry()
        {
            _ttNextRetryConnect = Time.Zero;
        }

        /// <summary>
        /// Tries commandConnect only outside the backoff; it is the target of the delayed retry
        /// scheduled after a failed connect.
        /// </summary>
        public void RetryConnect()
        {
            if (!CurrentlyRetrying)
            {
                if (commandConnect())
                {
                    Log.Info("GPS RetryConnect succeeded");
                }
            }
        }

        /// <summary>
        /// During backoff, extends the deadline to 60 s from now and returns false; otherwise
        /// clears the backoff and connects.
        /// </summary>
        public bool Connect()
        {
            if (CurrentlyRetrying)
            {
                _ttNextRetryConnect = Time.ApplicationTime + Time.FromSeconds(60);
                return false;
            }
            PermitImmediateRetry();

            return commandConnect();
        }

        /// <summary>
        /// Opens the configured source. With RawPlaybackFile set and no reader yet, it opens the
        /// file and returns true without touching the port. Otherwise it stops demo mode, creates
        /// the port, opens it only if the system lists PortName, and sets per-sentence output
        /// rates. An unlisted port name returns false with no retry; an exception sets a 60 s
        /// backoff if none is running and schedules RetryConnect in 3 s.
        /// </summary>
        bool commandConnect()
        {
            if (RawPlaybackFile != null && _rawPlaybackReader == null)
            {
                _rawPlaybackReader = new StreamReader(RawPlaybackFile);
                return true;
            }

            bool success = false;

            try
            {
                if (InDemoMode)
                {
                    _demoThread.Abort();
                }

                // Assigning the property hooks DataReceived to Parse before the port opens.
                serialPort = new SerialPort(
                    PortName,
                    BaudRate,
                    Parity.None,
                    8,
                    StopBits.One
                );
                serialPort.Handshake = Handshake.None;
                var ports = new List<string>(SerialPort.GetPortNames());
                if (ports.Contains(PortName))
                {
                    serialPort.Open();
                    // Four sentence types are set to rate 1 and two to rate 0 through SirfSetRate.
                    SirfSetRate(StringTable.Lookup(106359), 1);
                    SirfSetRate(StringTable.Lookup(106363), 1);
                    SirfSetRate(StringTable.Lookup(106307), 1);
                    SirfSetRate(StringTable.Lookup(106367), 1);
                    SirfSetRate(StringTable.Lookup(105027), 0);
                    SirfSetRate(StringTable.Lookup(105031), 0);
                    PermitImmediateRetry();
                    success = true;
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                if (_ttNextRetryConnect.Milliseconds == 0)
                {
                    _ttNextRetryConnect = Time.ApplicationTime + Time.FromSeconds(60);
                }

                Log.Warn("GPS unable to connect", _ttNextRetryConnect, ex.Message);

                // RetryConnect does nothing while the backoff is active, so a retry scheduled
                // inside it has no effect.
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(3), new Action(RetryConnect));
                success = false;
            }

            return success;
        }

        #endregion

        #region GPS Logging

        /// <summary>
        /// Closes any open recording, trims the recording folder's text files, restarts the
        /// recording clock and opens a new timestamped file; on failure the writer is left null.
        /// </summary>
        private void Log_StartNewGPSLog()
        {
            try
            {
                Log_CloseGPSLog();

                Log.EliminateExcessLogFiles(RawRecordingFolder, "*.txt", 10, 5);
                // Log_CloseGPSLog cleared the started flag, so this sets a new origin and the
                // file's timestamps begin near zero.
                MarkRawPlaybackStart();

                var now = Time.Now;
                var fileName = Log.GetTimeStampedFilename("GPS_log_", now);
                _gpsStreamWriter = new StreamWriter(RawRecordingFolder + fileName, false);
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("GPS_Log_OpenNewGPSLog_Failed_DisableLogging", ex);
                _gpsStreamWriter = null;
            }
        }

        /// <summary>
        /// Closes the writer, ignoring errors, and clears the recording clock flag.
        /// </summary>
        private void Log_CloseGPSLog()
        {
            try
            {
                if (_gpsStreamWriter != null)
                {
                    _gpsStreamWriter.Close();
                }
            }
            catch { }
            _gpsStreamWriter = null;
            _rawPlaybackStarted = false;
        }

        /// <summary>
        /// Sets the shared clock origin only if not yet started; repeated calls keep the first
        /// origin.
        /// </summary>
        private void MarkRawPlaybackStart()
        {
            if (!_rawPlaybackStarted)
            {
                _rawPlaybackStartTime = Time.ApplicationTime;
            }
            _rawPlaybackStarted = true;
        }

        #endregion

        #region DemoMode

        /// <summary>
        /// Also requires the thread to be alive, unlike InDemoMode.
        /// </summary>
        public bool IsDemoModeEnabled
        {
            get
            {
                return _demoThread != null && _demoThread.IsAlive;
            }
        }

        public bool IsDemoSuspended
        {
            get
            {
                return Time.ApplicationTime < SuspendDemoExpiration;
            }
        }

        /// <summary>
        /// Switches to the emulator: disconnects, places the aircraft at initialLocation, forces a
        /// fix with accuracy 1, starts the emulator thread through the thread handler with
        /// Emulator_TestContinue as its check, and clears the active flight plan's target waypoint.
        /// </summary>
        public void BeginDemoMode(Coordinate initialLocation)
        {
            try
            {
                this.Disconnect();
            }
            catch { }

            _demoLocation = initialLocation;

            // Set directly, so no FixObtained event is raised here.
            _hasFix = true;

            SetHorizontalAccuracy(1, "Emulator.Enabled");
            _currentAccuracyVertical = 1;

            _demoThread = lorriRo.Application.ThreadHandler.CreateThread("gps_emulator_loop", new Action(Emulator_Loop), new Func<string>(Emulator_TestContinue));
            _demoThread.IsBackground = true;
            _demoThread.Priority = ThreadPriority.Normal;
            _demoThread.Start();

            FlightPlan currentFlight = AppState.ActiveFlightPlan;
            Waypoint currentWaypoint = null;
            string reason = "EmulatorReset";

            if (currentFlight != null)
                currentFlight.SetCurrentTargetWaypoint(currentWaypoint, reason);
        }

        /// <summary>
        /// Stops the emulator: the stop flag and the nulled thread reference both end the loop. The
        /// pending fix is discarded so no emulated fix is applied afterwards, the fix is dropped
        /// without FixLost, and a real connection is attempted.
        /// </summary>
        public void EndDemoMode()
        {
            _demoStopRequested = true;

            if (_demoThread != null)
            {
                DemoSpeed = lorriRo.Speed.Zero;
                _currentSpeed = lorriRo.Speed.Zero;
                _demoThread = null;
            }

            _receivedGpsUpdateRequest = null;

            _hasFix = false;
            SetSpeed(null);
            Connect();
        }

        public PlaybackManager Playback { get; private set; }

        /// <summary>
        /// Check callback: returns null when the loop has advanced since the previous call,
        /// otherwise a text naming the tick count it is stuck at.
        /// </summary>
        private string Emulator_TestContinue()
        {
            if (_demoTick != _demoTickNoted)
            {
                _demoTickNoted = _demoTick;
                return null;
            }
            return "StalePlayback" + _demoTick;
        }

        /// <summary>
        /// Emulator loop, about one iteration per DemoLoopSleepTime. During track playback it only
        /// advances Playback and, when playback ends, carries the last speed, course, altitude and
        /// location into the emulator. Otherwise it ramps turn rate, climb angle and speed, derives
        /// the climb rate, integrates altitude and position over the measured elapsed time, and
        /// submits the result through RegisterUpdate.
        /// </summary>
        private void Emulator_Loop()
        {
            // A 2.2 s pause before the first emulated fix.
            Thread.Sleep(2200);

            _demoTick = 0;
            _demoStopRequested = false;

            int lastTick = Environment.TickCount;

            // Ends when stop is requested or this thread is no longer _demoThread, e.g. after
            // EndDemoMode nulls it or a new demo thread replaces it.
            while (!_demoStopRequested && Thread.CurrentThread == _demoThread)
            {
                _demoTick++;

                int tick = Environment.TickCount;
                // Measured rather than assumed, so a slow iteration moves the aircraft
                // proportionally further.
                int elapsedMsec = tick - lastTick;
                lastTick = tick;

                try
                {
                    if (Playback.IsActive)
                    {
                        Playback.Update();

                        if (!Playback.IsActive)
                        {
                            // The playback has just ended: continue from where it stopped
                            if (this.Speed.HasValue)
                            {
                                DemoSpeed = this.Speed.Value;
                            }
                            if (Course.HasValue)
                            {
                                DemoCourse = Course.Value;
                            }
                            if (this.Altitude.HasValue)
                            {
                                _demoAltitudeFeet = this.Altitude.Value.Feet;
                            }
                            if (Location.IsValid)
                            {
                                _demoLocation = Location;
                            }
                        }
                    }
                    else
                    {
                        // Turn rate steps by 1 per tick toward its target without overshoot; e.g.
                        // from 0 toward 3 it reaches 3 after three ticks.
                        if (_demoTurnRateTarget < _demoTurnRateCurrent)
                        {
                            _demoTurnRateCurrent -= _demoTurnRateAccelerationRate;
                            //If we accelerate too much, stop accelerating
                            if (_demoTurnRateCurrent < _demoTurnRateTarget)
                                _demoTurnRateCurrent = _demoTurnRateTarget;
                        }
                        else if (_demoTurnRateTarget > _demoTurnRateCurrent) //We are going a direction that is too slow
                        {
                            _demoTurnRateCurrent += _demoTurnRateAccelerationRate;
                            //If we accelerate too much, stop accelerating
                            if (_demoTurnRateCurrent > _demoTurnRateTarget)
                                _demoTurnRateCurrent = _demoTurnRateTarget;
                        }
                        // Course changes by the whole-degree part of the turn rate on each tick,
                        // independent of elapsed time.
                        DemoCourse.AddDegrees((int)_demoTurnRateCurrent);

                        // The ramp is skipped only when there is no target and the angle is
                        // already level; a null target ramps back to zero in 0.25 steps.
                        if (_demoClimbAngleTarget.HasValue || _demoClimbAngleCurrent != 0.0)
                        {
                            double _demoClimbAngleMathValue = _demoClimbAngleTarget.HasValue ? _demoClimbAngleTarget.Value : 0;
                            if (_demoClimbAngleMathValue < _demoClimbAngleCurrent)
                            {
                                _demoClimbAngleCurrent -= _demoClimbAngleAccelerationRate;
                                //If we accelerate too much, stop accelerating
                                if (_demoClimbAngleCurrent < _demoClimbAngleMathValue)
                                    _demoClimbAngleCurrent = _demoClimbAngleMathValue;
                            }
                            else if (_demoClimbAngleMathValue > _demoClimbAngleCurrent) //We are going a direction that is too slow
                            {
                                _demoClimbAngleCurrent += _demoClimbAngleAccelerationRate;
                                //If we accelerate too much, stop accelerating
                                if (_demoClimbAngleCurrent > _demoClimbAngleMathValue)
                                    _demoClimbAngleCurrent = _demoClimbAngleMathValue;
                            }
                        }

                        // E.g. with DemoSpeedChange 1: at 40 kt speed grows by 1 kt per tick; at
                        // 100 kt by (int)(100 × 1 / 50) = 2 kt.
                        if (DemoSpeedChange != 0)
                        {
                            if (DemoSpeed.Knots < 50) //If we are going less than fifty knots accelerate by the speed value
                                DemoSpeed.Knots += DemoSpeedChange;
                            else //We are going more than fifty knots accelerate by the speed value times how many knots we are going compared to 50 knots
                                DemoSpeed.Knots += (int)(DemoSpeed.Knots * ((double)DemoSpeedChange / (50d)));
                        }

                        if (_demoClimbAngleCurrent != 0.0) //we are in a climb
                        {
                            SimControlsAltitudeFPM = 0;
                            // Climb rate from the climb angle: tangent of the angle in radians
                            // times speed in feet per minute (6076.12 ft per nautical mile,
                            // divided by 60); e.g. 3° at 100 kt gives about 531 fpm.
                            DemoAltitudeFPM = (Math.Tan(_demoClimbAngleCurrent * 0.0174533) * (DemoSpeed.Knots) * 6076.12) / 60; //Feet/Minute
                        }
                        else
                        {
                            DemoAltitudeFPM = SimControlsAltitudeFPM;
                        }

                        if (DemoAltitudeFPM != 0)
                        {
                            // E.g. 600 fpm over 70 ms adds 0.7 ft.
                            double QuotaTranslated = DemoAltitudeFPM * ((double)elapsedMsec / 60000.0); //FeetPerMinute/60,000 = feetPerMsec
                            _demoAltitudeFeet += QuotaTranslated;
                        }

                        Angle HeadingTranslated = DemoCourse;

                        // Knots times hours elapsed; e.g. 120 kt over 70 ms moves 120 × 70 /
                        // 3,600,000 ≈ 0.00233 NM.
                        Distance DeltaDist = Distance.FromNauticalMiles(DemoSpeed.Knots * elapsedMsec / (1000.0 * 3600.0));

                        _demoLocation = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(_demoLocation, DeltaDist, HeadingTranslated);

                        // Goes through the same path as real fixes, so the low-speed heading hold
                        // and the pending-fix throttle apply.
                        RegisterUpdate(_demoLocation, DemoAltitude, DemoSpeed, DemoCourse, false, "EmulatorLoopLng");

                        SetHorizontalAccuracy(1, "EmulatorLoopLat");
                    }
                    // The next iteration's elapsed time includes this sleep.
                    Thread.Sleep(DemoLoopSleepTime);
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("GPS.Emulator.exception", ex);
                }
            }
        }

        #endregion

        #region ReceiveData

        public string PortName
        {
            get
            {
                return m_PortName;
            }
            set
            {
                m_PortName = value;
            }
        }

        /// <summary>
        /// SerialPort raises DataReceived on a secondary thread, so Parse and RegisterUpdate run
        /// there, while the pending fix is applied by the timer.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Parse();
        }

        /// <summary>
        /// Reads input. For a raw file it emits at most one line per call, at twice the recorded
        /// pace. For the serial port it reads up to 20 accepted lines per call, discards lines
        /// while an ADS-B position or NMEA window is active, and records accepted lines while in
        /// flight. Exceptions are reported through GpsDataReceived as "fail:" text and logged.
        /// </summary>
        private void Parse()
        {
            Time _tLocalExecutionStart = Time.ApplicationTime;
            string line = null;
            int packetCount = 0;

            try
            {
                if (_rawPlaybackReader != null)
                {
                    if (!_rawPlaybackStarted)
                    {
                        MarkRawPlaybackStart();
                    }

                    // E.g. 4 s after the playback origin timeNow is 8000 ms, so a line stamped
                    // 7900 is due and one stamped 8100 waits.
                    var timeNow = _tLocalExecutionStart - _rawPlaybackStartTime;
                    timeNow.Milliseconds *= 2;

                    if (_rawPlaybackNextLine == null)
                    {
                        line = _rawPlaybackReader.ReadLine();
                        // Only one blank line is skipped here; a second is then dropped below as a
                        // line without a colon.
                        if (line == "")
                        {
                            line = _rawPlaybackReader.ReadLine();
                        }
                        // End of file: clearing the reader ends playback and, with no port, makes
                        // IsConnected false.
                        if (line == null)
                        {
                            _rawPlaybackReader = null;
                            return;
                        }
                        int indexOfColon = line.IndexOf(':');
                        // A line without a colon is dropped; the render loop reads on.
                        if (indexOfColon < 0)
                            return;

                        string timestamp = line.Substring(0, indexOfColon);
                        // int.Parse throws on a bad timestamp, which the outer catch reports.
                        _rawPlaybackNextTime = Time.FromMilliseconds(int.Parse(timestamp));
                        _rawPlaybackNextLine = line.Substring(indexOfColon + 1);
                        line = null;
                    }

                    if (_rawPlaybackNextLine != null)
                    {
                        if (timeNow < _rawPlaybackNextTime)
                        {
                            return;
                        }
                        line = _rawPlaybackNextLine;
                        _rawPlaybackNextLine = null;
                    }
                    else
                    {
                        line = null;
                    }

                    Parse(line, false, StringTable.Lookup(99682));
                }
                else
                {
                    packetCount = 0;
                    // Evaluated once per call; lines are still read while ADS-B supplies position,
                    // so the port buffer drains.
                    bool acceptNmea = !AdsbPositionActive && !IsAdsbNmeaActive;

                    // At most 20 accepted lines per call; while NMEA is not accepted, the loop
                    // reads until the buffer is empty.
                    while (serialPort.BytesToRead > 0 && packetCount < 20)
                    {
                        line = serialPort.ReadLine();

                        if (acceptNmea)
                        {
                            Parse(line, false, StringTable.Lookup(99696));
                            packetCount++;

                            if (RawRecordingFolder != null)
                            {
                                try
                                {
                                    // Recording starts on the first line in flight and the file
                                    // closes when the flight ends.
                                    if (FlightPhaseManager.Instance.IsInFlight)
                                    {
                                        if (_gpsStreamWriter == null)
                                        {
                                            Log_StartNewGPSLog();
                                        }
                                        Time elapsed = _tLocalExecutionStart - _rawPlaybackStartTime;
                                        // Uses the same "milliseconds:sentence" format that raw
                                        // playback splits on the first colon.
                                        _gpsStreamWriter.WriteLine(elapsed.Milliseconds + ":" + line);
                                    }
                                    else if (_gpsStreamWriter != null)
                                    {
                                        Log_CloseGPSLog();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("GPS logging failure", ex);
                                    // A write failure ends recording for all instances, since the
                                    // folder setting is static.
                                    RawRecordingFolder = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (GpsDataReceived != null)
                {
                    GpsDataReceived("fail:" + ex.Message);
                }

                if (ex is OutOfMemoryException)
                {
                    Log.Error("GPS.Parse OUT OF MEMORY", packetCount, line);
                }
                else
                {
                    Log.Error("GPS.Parse exception", packetCount, line, ex);
                }
            }
        }

        /// <summary>
        /// Validates and dispatches one sentence. It must start with '$', contain no second '$' and
        /// be longer than 7 characters; the three letters after the two-character talker ID choose
        /// the parser. The type named by _gsvGate is dropped before logging. Other types raise
        /// GpsDataReceived, need at least four comma fields, and have their parse result recorded
        /// in the matching gate. Anything else is treated as a partial line and logged once per
        /// distinct text.
        /// </summary>
        public void Parse(string sentence, bool ignoreGSA, string reason)
        {
            if (sentence == null)
            {
                return;
            }

            if (sentence.StartsWith("$") && sentence.IndexOf("$", 1) == -1 && sentence.Length > 7)
            {
                var sentenceType = sentence.Substring(3, 3);
                if (sentenceType == StringTable.Lookup(106367))
                {
                    return;
                }

                if (VerbosePositionLogging)
                    Log.Info("Parsing GPS sentence({reason},ignoreGSA={ignoreGSA}): {sentence}", reason, ignoreGSA, sentence);

                var words = sentence.Split(",".ToCharArray());
                if (GpsDataReceived != null)
                {
                    GpsDataReceived(sentence);
                }

                // GetUpperBound(0) <= 2 means three or fewer fields.
                if (words.GetUpperBound(0) <= 2 || words[0].Length <= 4)
                {
                    return;
                }

                if (sentenceType == StringTable.Lookup(106359))
                {
                    _rmcGate.Record(ParseRMC(words, reason), sentence);
                }
                else if (sentenceType == StringTable.Lookup(106363))
                {
                    _ggaGate.Record(ParseGGA(words), sentence);
                }
                else if (sentenceType == StringTable.Lookup(106307))
                {
                    _gsaGate.Record(ParseGSA(words), sentence);
                }
                return;
            }

            if (VerbosePositionLogging)
                Log.Info("Parsing GPS sentence({reason},ignoreGSA={ignoreGSA}): {sentence}", reason, ignoreGSA, sentence);

            if (sentence.Length > 0)
            {
                // A repeat of the same fragment is not logged again.
                if (sentence != _lastPartialContinues)
                {
                    _lastPartialContinues = sentence;
                    Log.WarnLimited("Partial GPS sentence, waiting for rest: {sentence}", sentence);
                }
            }
        }

        #endregion

        #region GPS Sentence Parsing

        /// <summary>
        /// Parses position, date, speed and course, then submits the position with the last
        /// altitude from ParseGGA if it is under 10 s old. Returns false for an invalid location or
        /// in demo mode, and also drives the clock check below.
        /// </summary>
        private bool ParseRMC(string[] words, string reason)
        {
            Coordinate location;
            DateTime currentDate = new DateTime(0);
            Speed? speed;
            Angle? course;
            bool fix = false;

            NMEAHelper.ParseRMC(words, out location, ref currentDate, out speed, out course, ref fix);

            if (VerbosePositionLogging)
            {
                Log.Info(StringTable.Lookup(99451), words.Length, location, speed, course, fix);
            }

            if (!location.IsValid || InDemoMode)
            {
                return false;
            }

            Altitude altitude = lorriRo.Altitude.Null;
            if (Time.ApplicationTime < _lastNmeaAltitudeTimeout)
            {
                FullNmeaPositionUpdateTimeout = Time.ApplicationTime + Time.FromSeconds(7);
                altitude = _lastNmeaAltitude;
            }

            RegisterUpdate(location, altitude, speed, course, false, reason);

            // Clock sync: the first due check after 12 s of uptime only logs and sets the deadline
            // to now, so the next sentence syncs; after that the application UTC clock is set from
            // the sentence date every 600 s. A date that failed to parse has zero ticks and is
            // skipped.
            if (Time.ApplicationTime > _ttNextClockCheck)
            {
                if (_ttNextClockCheck.Milliseconds == 0)
                {
                    if (AppState.MapEventRouter.TimeSinceStartup().Milliseconds > 12000)
                    {
                        _ttNextClockCheck = Time.ApplicationTime;
                        Log.Info(StringTable.Lookup(99421), currentDate, Time.UtcNow);
                    }
                    return true;
                }

                _ttNextClockCheck = Time.ApplicationTime + Time.FromSeconds(600);

                if (currentDate.Ticks > 0)
                {
                    TimeSpan clockDifference = currentDate - Time.UtcNow;
                    Log.Info(StringTable.Lookup(99468), Time.UtcNow, clockDifference, currentDate);
                    Time.SetActualUTC(StringTable.Lookup(99464), currentDate);
                }
            }

            return true;
        }

        /// <summary>
        /// Takes altitude and fix quality when NMEAHelper accepts the sentence; the altitude stays
        /// usable by ParseRMC for 10 s.
        /// </summary>
        private bool ParseGGA(string[] words)
        {
            int altitudeMeters;
            int fixQuality;
            if (!NMEAHelper.ParseGGA(words, out altitudeMeters, out fixQuality))
            {
                return false;
            }

            _lastNmeaAltitude = lorriRo.Altitude.FromMeters(altitudeMeters);
            _lastNmeaAltitudeTimeout = Time.ApplicationTime + Time.FromSeconds(10);
            FixQuality = fixQuality;
            return true;
        }

        /// <summary>
        /// Retrieves satellite specific information from all satellites being viewed
        /// </summary>
        private void ParseGSV(string[] pGSVWords)
        {
            try
            {
                // Up to four satellite blocks of four fields start at words 4, 8, 12 and 16; a
                // block beyond the sentence's fields or with any empty field is skipped.
                for (int block = 1; block <= 4; block++)
                {
                    int pos = block * 4;
                    if (pGSVWords.Length - 1 < pos + 3)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(pGSVWords[pos + 0]) &&
                        !string.IsNullOrEmpty(pGSVWords[pos + 1]) &&
                        !string.IsNullOrEmpty(pGSVWords[pos + 2]) &&
                        !string.IsNullOrEmpty(pGSVWords[pos + 3]))
                    {
                        int _prn = Convert.ToInt32(pGSVWords[pos + 0]);
                        int _elevation = Convert.ToInt32(pGSVWords[pos + 1]);
                        int _azimuth = Convert.ToInt32(pGSVWords[pos + 2]);
                        int _snr = Convert.ToInt32(pGSVWords[pos + 3]);
                        registerSatelliteInfoToDictionary(_prn, _elevation, _azimuth, _snr);
                    }
                }

                // Satellites not heard for 5 minutes are collected first and removed after the
                // loop, since the dictionary cannot change while it is being enumerated.
                var st = new List<int>();
                foreach (var sat in _satellites.Values)
                {
                    if (sat.LastInfo < Time.Now.AddMinutes(-5)) // over 5 minutes is too old.
                    {
                        st.Add(sat.PseudoRandomCode);
                    }
                }

                foreach (var key in st)
                {
                    _satellites.Remove(key);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(StringTable.Lookup(99568), pGSVWords.Length, pGSVWords[0], ex);
            }
        }

        /// <summary>
        /// Reads horizontal and vertical dilution from the last two fields whatever the sentence
        /// length, e.g. words[16] and words[17] with 18 fields. The horizontal value sets accuracy
        /// and may assert the fix that keeps the stale-data timer from dropping it. Returns true if
        /// either value was updated.
        /// </summary>
        private bool ParseGSA(string[] words)
        {
            int vdopIndex = 17;
            int hdopIndex = 16;
            string vdopText = null;
            bool result;

            try
            {
                if (words == null || words.Length < 18)
                {
                    Log.WarnLimited(StringTable.Lookup(99539), (object[])words);
                    return false;
                }

                // Skipped while the ADS-B position override is active without ADS-B NMEA.
                if (AdsbPositionActive && !IsAdsbNmeaActive)
                {
                    return false;
                }

                bool updated = false;
                vdopIndex = words.Length - 1;
                hdopIndex = vdopIndex - 1;

                if (!string.IsNullOrEmpty(words[hdopIndex]))
                {
                    updated = true;
                    double hdop = double.Parse(words[hdopIndex], cultureInfo);
                    SetHorizontalAccuracy(hdop, StringTable.Lookup(100155));
                    var location = Location;
                    // E.g. hdop 1.2 with a valid location asserts the fix; hdop 18 updates
                    // accuracy but does not.
                    if (location.IsValid && hdop < 15)
                    {
                        SetFix(true, StringTable.Lookup(100100));
                    }
                }

                // Strips the '*' and checksum that follow the last field.
                vdopText = words[vdopIndex].Split('*')[0];
                if (!string.IsNullOrEmpty(vdopText))
                {
                    // Text that failed last time is rejected without parsing and logged at a
                    // limited rate.
                    if (vdopText == _lastBadVerticalAccuracy)
                    {
                        Log.WarnLimited(StringTable.Lookup(100113), words.Length, words[hdopIndex], vdopText);
                        return false;
                    }
                    _lastBadVerticalAccuracy = null;
                    updated = true;
                    VerticalAccuracy = double.Parse(vdopText, cultureInfo);
                }

                result = updated;
            }
            catch (Exception ex)
            {
                if (vdopText != null)
                {
                    // Remembers the failing vertical text; it is only set once horizontal parsing
                    // has succeeded.
                    _lastBadVerticalAccuracy = vdopText;
                }

                if (words.Length > hdopIndex)
                {
                    Log.WarnLimited(StringTable.Lookup(100222), words.Length, words[hdopIndex], vdopText, ex.Message);
                }
                else
                {
                    Log.WarnLimited(StringTable.Lookup(100266), words.Length, vdopText, ex.Message);
                }
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Compares the text after the first checksum delimiter with the computed two-digit
        /// uppercase hex checksum, as an exact string match.
        /// </summary>
        private bool IsChecksumValid(string sentence)
        {
            return sentence.Substring(sentence.IndexOf(StringTable.Lookup(38036)) + 1) == NMEAHelper.GetChecksum(sentence);
        }

        #endregion

        #region SirfSetRate

        /// <summary>
        /// Builds a rate command for a sentence type: the rate is clamped to 0–99 and written as
        /// two digits, e.g. 1 gives "01"; a known type adds its code, ",00,", the rate and ",01".
        /// An unknown type sends the base command with no fields.
        /// </summary>
        public void SirfSetRate(string sentenceType, int rate)
        {
            if (rate > 99)
                rate = 99;
            if (rate < 0)
                rate = 0;

            string command = StringTable.Lookup(100240);

            string type;
            if (sentenceType == StringTable.Lookup(106363))
                type = "00";
            else if (sentenceType == StringTable.Lookup(105027))
                type = StringTable.Lookup(100249);
            else if (sentenceType == StringTable.Lookup(106307))
                type = StringTable.Lookup(100252);
            else if (sentenceType == StringTable.Lookup(106367))
                type = StringTable.Lookup(100255);
            else if (sentenceType == StringTable.Lookup(106359))
                type = StringTable.Lookup(100322);
            else if (sentenceType == StringTable.Lookup(105031))
                type = StringTable.Lookup(100325);
            else
                type = string.Empty;

            if (type != string.Empty)
            {
                command += type + ",00," + rate.ToString("00") + ",01";
            }
            commandExec(command);
        }

        /// <summary>
        /// Frames a command as '$', the command, the delimiter, a two-digit hex XOR checksum and
        /// the terminator, and writes it to the port if one is assigned.
        /// </summary>
        private void commandExec(string command)
        {
            string checksum = CommandChecksum(command).ToString("X");
            // E.g. "AB" gives 0x41 ^ 0x42 = 3, formatted "3" and padded to two digits.
            if (checksum.Length == 1)
            {
                checksum = StringTable.Lookup(7825) + checksum;
            }

            string line = "$" + command + StringTable.Lookup(38036) + checksum + StringTable.Lookup(46321);

            if (serialPort != null)
            {
                serialPort.Write(line);
            }
        }

        /// <summary>
        /// XOR of every character code in the command, which excludes the '$' and checksum part.
        /// </summary>
        private int CommandChecksum(string command)
        {
            int checksum = 0;
            for (int i = 0; i < command.Length; i++)
            {
                checksum ^= (int)command[i];
            }
            return checksum;
        }

        #endregion

        /// <summary>
        /// Compact track sample: altitude, course and speed are clamped into 16-bit fields and time
        /// is kept as whole seconds from the track start.
        /// </summary>
        public struct TrackPoint
        {
            /// <summary>
            /// Altitude in feet plus 1000, clamped to 0–65535, so -1000 to 64535 ft round-trips;
            /// e.g. 5500 ft is stored as 6500, while -1200 ft is stored as 0 and reads back as
            /// -1000.
            /// </summary>
            internal ushort encodedAltitude;
            private short _course;
            private ushort _speed;
            public int SecondsOffset;
            public Coordinate Location;

            public Altitude Altitude
            {
                get
                {
                    return lorriRo.Altitude.FromFeet(encodedAltitude - 1000);
                }
                set
                {
                    encodedAltitude = (ushort)MathUtil.Clamp(value.Feet + 1000, 0, 65535);
                }
            }

            public Angle Course
            {
                get
                {
                    return Angle.FromBaseUnits(_course);
                }
                set
                {
                    // Course base units clamped to the short range.
                    _course = (short)MathUtil.Clamp(value.BaseUnits, -32768, 32767);
                }
            }

            public Speed Speed
            {
                get
                {
                    return lorriRo.Speed.FromKnots((int)_speed);
                }
                set
                {
                    // Whole knots clamped to 0–65535; a negative speed reads back as 0.
                    _speed = (ushort)MathUtil.Clamp(value.Knots, 0, 65535);
                }
            }

            /// <summary>
            /// SecondsOffset in milliseconds (whole seconds are kept).
            /// </summary>
            public int MsecOffset
            {
                get { return SecondsOffset * 1000; }
                // E.g. setting 2500 ms stores 2 s, which reads back as 2000.
                set { SecondsOffset = value / 1000; }
            }

            /// <summary>
            /// Adds the offset to firstTime, which SaveFlightLog passes as the track's start.
            /// </summary>
            public DateTime GetTime(DateTime firstTime)
            {
                return firstTime + TimeSpan.FromSeconds((double)SecondsOffset);
            }

            public override string ToString()
            {
                return string.Concat(new object[]
                {
                    StringTable.Lookup(99877), SecondsOffset,
                    StringTable.Lookup(99881), Location,
                    StringTable.Lookup(36245), this.Altitude,
                    StringTable.Lookup(36245), Course,
                    StringTable.Lookup(36245), this.Speed,
                    StringTable.Lookup(36248)
                });
            }

            public TrackPoint(Track track, Coordinate location, Speed speed, Angle course, Altitude altitude, DateTime time)
            {
                TimeSpan elapsed = time - track.StartTime();
                // Truncates; e.g. 12.9 s after the start gives 12.
                SecondsOffset = (int)elapsed.TotalSeconds;
                Location = location;
                _speed = (ushort)MathUtil.Clamp(speed.Knots, 0, 65535);
                _course = (short)MathUtil.Clamp(course.BaseUnits, -32768, 32767);
                encodedAltitude = (ushort)MathUtil.Clamp(altitude.Feet + 1000, 0, 65535);
            }
        }

        /// <summary>
        /// Counts received, attempted and successful sentences of one type and can throttle them.
        /// Record logs the first attempt, the first success, the first failure and every eighth
        /// failed attempt, and a failure reopens TryAccept at once.
        /// </summary>
        private class SentenceGate
        {
            public string name;
            public Time nextAllowed;
            public Time interval;
            public int attemptCount;
            public int successCount;
            public int receivedCount;
            public string lastSentence;

            public SentenceGate(string name, int intervalMsec)
            {
                this.name = name;
                nextAllowed = Time.Zero;
                interval = Time.FromMilliseconds(intervalMsec);
                attemptCount = 0;
            }

            /// <summary>
            /// Counts every offered sentence and accepts it only once the interval has passed since
            /// the last acceptance; e.g. with 300 ms, an acceptance at 1000 ms blocks until 1300
            /// ms.
            /// </summary>
            public bool TryAccept(string sentence)
            {
                receivedCount++;
                lastSentence = sentence;

                if (Time.ApplicationTime < nextAllowed)
                    return false;

                nextAllowed = Time.ApplicationTime + interval;
                return true;
            }

            public void Record(bool success, string sentence)
            {
                attemptCount++;

                if (attemptCount == 1)
                {
                    Log.Info(StringTable.Lookup(99888), name, sentence);
                }

                if (success)
                {
                    successCount++;
                    if (successCount == 1)
                    {
                        Log.Info(StringTable.Lookup(99858), name, sentence);
                    }
                    return;
                }

                if (attemptCount == 1)
                {
                    Log.Warn(StringTable.Lookup(99949), name, sentence);
                }
                else if ((attemptCount & 7) == 0)
                {
                    // (attemptCount & 7) == 0 selects attempts 8, 16, 24 and so on.
                    Log.WarnLimited(StringTable.Lookup(99912), name, successCount, attemptCount, sentence);
                }

                // A failed parse does not use up the interval.
                nextAllowed = Time.Zero;
            }

            public string Summary
            {
                get
                {
                    return string.Format(StringTable.Lookup(100014), successCount, attemptCount, receivedCount);
                }
            }
        }

        /// <summary>
        /// Derives vertical speed from altitude samples: samples older than the window are dropped,
        /// the rate is taken against the newest sample at least a minimum span old, rounded to 50
        /// fpm, and accepted only when the change is large or has persisted. The value reads as
        /// null once the latest sample is over 7 s old.
        /// </summary>
        public class VerticalSpeedCalculator
        {
            private AltitudeSample _latest;
            private VerticalSpeed _verticalSpeed;
            private Time _tVerticalSpeedChanged;
            /// <summary>
            /// Newest sample first; window trimming removes from the end.
            /// </summary>
            private List<AltitudeSample> _samples = new List<AltitudeSample>();
            private int _minAltitudeChangeFeet = 40;
            private long _maxWindowMsec = 25000;
            private long _minSpanMsec = 2000;
            private long _zeroSpanMsec = 4000;

            public VerticalSpeed VerticalSpeed
            {
                get
                {
                    if (_samples.Count == 0)
                        return lorriRo.VerticalSpeed.Null;

                    // Stale after 7 s without a sample, e.g. once altitudes stop arriving.
                    if ((Time.ApplicationTime - _latest.TimeStamp).Milliseconds > 7000)
                        return lorriRo.VerticalSpeed.Null;

                    return _verticalSpeed;
                }
            }

            public VerticalSpeedCalculator(Altitude minAltitudeChange, Time maxWindowSize, Time minSpan, Time zeroSpan)
            {
                _minAltitudeChangeFeet = minAltitudeChange.Feet;
                _maxWindowMsec = maxWindowSize.Milliseconds;
                _minSpanMsec = minSpan.Milliseconds;
                _zeroSpanMsec = zeroSpan.Milliseconds;
                _verticalSpeed = lorriRo.VerticalSpeed.Null;
            }

            /// <summary>
            /// Clears the samples and the current value, e.g. after SetAltitude accepts an altitude
            /// jump.
            /// </summary>
            public void Reset()
            {
                _samples.Clear();
                _verticalSpeed = lorriRo.VerticalSpeed.Null;
                _latest.TimeStamp = Time.Zero;
            }

            /// <summary>
            /// Applies the sample under Lock.Execute on this instance.
            /// </summary>
            public void Update(Altitude currentAltitude, Time timeStamp)
            {
                Lock.Execute(this, StringTable.Lookup(100026), () => ApplySample(currentAltitude, timeStamp));
            }

            private void ApplySample(Altitude sampleAltitude, Time sampleTime)
            {
                // Drop samples that have fallen out of the window
                while (_samples.Count > 0)
                {
                    // The oldest sample is last in the list.
                    int last = _samples.Count - 1;
                    AltitudeSample oldest = _samples[last];
                    if ((sampleTime - oldest.TimeStamp).Milliseconds < _maxWindowMsec)
                        break;
                    _samples.RemoveAt(last);
                }

                _latest = new AltitudeSample() { Altitude = sampleAltitude, TimeStamp = sampleTime };

                float feetPerMinute = 0f;
                // The minimum span is 6 s, shortened during climbs of 200 fpm or more to 1000 × (3
                // + 600 / fpm) with integer division, e.g. 600 fpm gives 4000 ms and 1000 fpm
                // gives 3000 ms; descents keep 6 s since their rate is negative.
                int minSpanMsec = 6000;
                if (_verticalSpeed.IsValid && _verticalSpeed.FPM >= 200)
                {
                    minSpanMsec = 1000 * (3 + 600 / _verticalSpeed.FPM);
                }

                // Scans from newest to oldest and uses the first sample old enough; if none is,
                // the rate is 0.
                for (int i = 0; i < _samples.Count; i++)
                {
                    AltitudeSample sample = _samples[i];
                    Time span = sampleTime - sample.TimeStamp;
                    if (span.Milliseconds < minSpanMsec)
                        continue;

                    var altitudeChange = _latest.Altitude - sample.Altitude;
                    float perMinute = 60000f / span.Milliseconds;
                    // E.g. 120 ft gained over 6000 ms gives 120 × 10 = 1200 fpm.
                    feetPerMinute = altitudeChange.Feet * perMinute;
                    break;
                }

                // During playback the rate is divided by the playback speed to give a real-time
                // rate.
                if (GPS.Instance.Playback.IsActive)
                {
                    feetPerMinute /= (float)GPS.Instance.Playback.SpeedScalar.Value;
                }
                else if (lorriRo.Adsb.AdsbDevice.Playback != null)
                {
                    feetPerMinute /= lorriRo.Adsb.AdsbDevice.Playback.PlaybackSpeed;
                }

                int roundedFpm = 0;
                if (feetPerMinute != 0f)
                {
                    // Rounds to the nearest 50 fpm: 1230 × 0.02 = 24.6, rounded to 25, times 50
                    // gives 1250.
                    roundedFpm = (int)Math.Round((double)(feetPerMinute * 0.02f)) * 50;
                }

                var newSpeed = lorriRo.VerticalSpeed.FromFPM(roundedFpm);

                // Values are multiples of 50, so a 50 fpm change needs 5 s since the last accepted
                // value, 100 fpm needs 2 s, and larger or equal values are accepted at once.
                // Accepting an equal value also restarts that timer, so a small change must
                // persist without the old value returning.
                bool accept = _verticalSpeed.IsNull;
                if (_verticalSpeed.IsValid)
                {
                    int difference = Math.Abs(newSpeed.FPM - _verticalSpeed.FPM);
                    if (difference == 0 || difference > 100)
                    {
                        accept = true;
                    }
                    else
                    {
                        int sinceChange = (int)(Time.ApplicationTime.Milliseconds - _tVerticalSpeedChanged.Milliseconds);
                        if (difference > 50)
                            accept = sinceChange >= 2000;
                        else
                            accept = sinceChange >= 5000;
                    }
                }

                if (accept)
                {
                    _verticalSpeed = newSpeed;
                    _tVerticalSpeedChanged = Time.ApplicationTime;
                }

                // Inserted after the rate is computed, so the new sample is never paired with
                // itself.
                _samples.Insert(0, _latest);
            }

            public struct AltitudeSample
            {
                public Altitude Altitude;
                public Time TimeStamp;

                public override string ToString()
                {
                    Time age = Time.ApplicationTime - TimeStamp;
                    return string.Concat(new object[] { StringTable.Lookup(99985), this.Altitude, StringTable.Lookup(36701), age, StringTable.Lookup(36248) });
                }
            }
        }

        /// <summary>
        /// Static NMEA field parsers and checksum helpers shared by GPS and Track.
        /// </summary>
        public class NMEAHelper
        {
            private static CultureInfo cultureInfo = AppState.AppCulture;

            /// <summary>
            /// Accepts only when word 10 equals the looked-up marker, word 9 holds altitude text,
            /// and the rounded altitude is between -300 and 20000 m exclusive; fix quality comes
            /// from word 6. Otherwise fix quality is 0 and altitude int.MinValue.
            /// </summary>
            public static bool ParseGGA(string[] words, out int altitudeMeters, out int fixQuality)
            {
                if (words.Length >= 11 && words[10] == StringTable.Lookup(8284))
                {
                    string altitudeText = words[9];
                    if (altitudeText.Length > 0)
                    {
                        string fixText = words[6];
                        try
                        {
                            fixQuality = int.Parse(fixText);
                            altitudeMeters = (int)Math.Round(Utilities.ParseDouble(altitudeText));
                            if (altitudeMeters > -300 && altitudeMeters < 20000)
                            {
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Parse errors are logged and fall through to the rejection values.
                            Log.Warn(StringTable.Lookup(99990), fixText, altitudeText, ex);
                        }
                    }
                }

                fixQuality = 0;
                altitudeMeters = int.MinValue;
                return false;
            }

            /// <summary>
            /// Fields used: 1 time, 2 status, 3–6 latitude and longitude with hemispheres, 7 speed,
            /// 8 course, 9 date. Fewer than 9 words gives null location, speed and course and
            /// leaves currentDate and fix unchanged. Speed is rounded to whole knots and course
            /// truncated to whole degrees; status A sets fix, V clears it, anything else leaves it.
            /// </summary>
            public static void ParseRMC(string[] Words, out Coordinate location, ref DateTime currentDate, out Speed? speed, out Angle? course, ref bool fix)
            {
                if (Words.Length < 9)
                {
                    Log.WarnLimited("Not enough GPS data... Words length: ", Words.Length);
                    location = Coordinate.Null;
                    speed = null;
                    course = null;
                    return;
                }

                // All four position fields must be present, otherwise the location is null.
                if (!string.IsNullOrEmpty(Words[3]) &&
                    !string.IsNullOrEmpty(Words[4]) &&
                    !string.IsNullOrEmpty(Words[5]) &&
                    !string.IsNullOrEmpty(Words[6]))
                {
                    //Parse the ASCII based Latitude data into Latitude Coordinates
                    double latitude = RadiansFromNMEA(Words[3], Words[4]);

                    //Parse the ASCII based Longitude data into Longitude Coordinates
                    double longitude = RadiansFromNMEA(Words[5], Words[6]);

                    location = Coordinate.FromRadians(latitude, longitude);
                }
                else
                {
                    location = Coordinate.Null;
                }

                //This retrieves the current date from the received GPS data line
                if (!string.IsNullOrEmpty(Words[1]))
                {
                    // The date is updated only when the time field is present.
                    currentDate = DateTimeFromNMEA(Words[1], Words[9]);
                }

                //Parse the ASCII based speed data into Knots
                if (!string.IsNullOrEmpty(Words[7]))
                {
                    try
                    {
                        speed = lorriRo.Speed.FromKnots((int)Math.Round(double.Parse(Words[7], cultureInfo)));
                    }
                    catch (Exception ex)
                    {
                        Log.WarnLimited("GPS.RMC.ParseSpeed.bogus", Words[7], cultureInfo, ex.Message);
                        speed = null;
                    }
                }
                else
                {
                    speed = null;
                }

                if (!string.IsNullOrEmpty(Words[8]))
                {
                    try
                    {
                        course = Angle.FromDegrees((int)double.Parse(Words[8], cultureInfo));
                    }
                    catch (Exception ex)
                    {
                        Log.WarnLimited("GPS.RMC.ParseCourse.bogus", Words[8], cultureInfo, ex.Message);
                        course = null;
                    }
                }
                else
                {
                    course = null;
                }

                if (Words[2] == "A")
                {
                    fix = true;
                }
                else if (Words[2] == "V")
                {
                    fix = false;
                }
            }

            /// <summary>
            /// XOR of all characters up to the first '*', skipping each '$', as two uppercase hex
            /// digits; e.g. "AB" gives "03". Convert.ToByte throws for characters above 255.
            /// </summary>
            public static string GetChecksum(string sentence)
            {
                byte _checkSum = 0;
                for (int i = 0; i < sentence.Length; i++)
                {
                    char _c = sentence[i];
                    if (_c == '$')
                    {
                        continue;
                    }
                    if (_c == '*')
                    {
                        break;
                    }
                    _checkSum ^= Convert.ToByte(_c);
                }
                return _checkSum.ToString("X2");
            }

            /// <summary>
            /// Same as the string version for a StringBuilder, so Track can checksum a sentence
            /// while building it.
            /// </summary>
            public static string GetChecksum(StringBuilder sentence)
            {
                byte _checkSum = 0;
                int max = sentence.Length;
                for (int i = 0; i < max; i++)
                {
                    char _c = sentence[i];
                    if (_c == '$')
                    {
                        continue;
                    }
                    if (_c == '*')
                    {
                        break;
                    }
                    _checkSum ^= Convert.ToByte(_c);
                }
                return _checkSum.ToString("X2");
            }

            /// <summary>
            /// Returns 0 for null, blank or unparsable text, logging only the last case with reason
            /// and context.
            /// </summary>
            public static double SafeDoubleParse(string reason, string context, string text)
            {
                if (text == null || text.Trim() == string.Empty)
                {
                    return 0;
                }

                try
                {
                    return Utilities.ParseDouble(text);
                }
                catch (Exception ex)
                {
                    Log.Warn("SafeDoubleParse", text, reason, context, ex.Message);
                    return 0;
                }
            }

            /// <summary>
            /// Builds a DateTime from hhmmss[.fff] time and ddmmyy date text; without a date of at
            /// least six characters today's UTC date is used, and two-digit years become 2000–2099.
            /// Any failure returns a zero-tick DateTime.
            /// </summary>
            public static DateTime DateTimeFromNMEA(string timeText, string dateText)
            {
                try
                {
                    int hour = int.Parse(timeText.Substring(0, 2));
                    int minute = int.Parse(timeText.Substring(2, 2));
                    int second = int.Parse(timeText.Substring(4, 2));
                    int millisecond = 0;

                    var now = Time.UtcNow;

                    int day = now.Day;
                    int month = now.Month;
                    int year = now.Year;

                    if (dateText != null && dateText.Length >= 6)
                    {
                        day = int.Parse(dateText.Substring(0, 2));
                        month = int.Parse(dateText.Substring(2, 2));
                        year = 2000 + int.Parse(dateText.Substring(4, 2));
                    }

                    if (timeText.IndexOf(".") > 0)
                    {
                        // The fraction is parsed from the '.' onward, e.g. ".25" gives 250 ms.
                        millisecond = Convert.ToInt32(SafeDoubleParse("timefract", timeText, timeText.Substring(timeText.IndexOf("."))) * 1000);
                    }

                    return new DateTime(
                        year,
                        month,
                        day,
                        hour,
                        minute,
                        second,
                        millisecond
                    );
                }
                catch (Exception ex)
                {
                    Log.Warn("Unable to parse GPS Time: {Time1}  {Date1}  [{Exp}]", timeText, dateText, ex.Message);
                    return new DateTime(0);
                }
            }

            /// <summary>
            /// Converts ddmm.mmmm or dddmm.mmmm text to radians: everything before the two minute
            /// digits ahead of the '.' is degrees, e.g. "3506.60" gives 35 + 6.60 / 60 = 35.11° ≈
            /// 0.6128 rad. The sign flips when the direction matches either of two looked-up texts.
            /// No '.' returns 0 quietly; a '.' at index 3 or earlier returns 0 with an error log.
            /// </summary>
            public static double RadiansFromNMEA(string NMEADegrees, string direction)
            {
                int endOfDegrees = NMEADegrees.IndexOf(".");

                if (endOfDegrees > 3)
                {
                    double degrees = SafeDoubleParse(StringTable.Lookup(98764), NMEADegrees, NMEADegrees.Substring(0, endOfDegrees - 2));
                    double minutes = SafeDoubleParse(StringTable.Lookup(44890), NMEADegrees, NMEADegrees.Substring(endOfDegrees - 2));

                    double value = ((degrees + minutes / 60.0) / 180.0) * Math.PI;

                    string upperDirection = direction.ToUpper();
                    if (upperDirection == StringTable.Lookup(46218) || upperDirection == StringTable.Lookup(46220))
                    {
                        value = -value;
                    }

                    return value;
                }

                if (endOfDegrees == -1)
                {
                    return 0;
                }

                Log.ErrorLimited("bad lat/long NMEA string", NMEADegrees, direction);
                return 0;
            }
        }

        /// <summary>
        /// Replays a list of TrackPoints through RegisterUpdate, interpolating between points as
        /// playback time advances at the speed set by SpeedScalar. The emulator loop calls Update
        /// on each iteration while IsActive.
        /// </summary>
        public class PlaybackManager
        {
            private bool _isActive;
            private GPS _gps;
            /// <summary>
            /// Fixed-point speed where 16 units mean 1×; AdvancePlayback scales time by _Units /
            /// 16, e.g. 32 plays twice as fast.
            /// </summary>
            public IntegerFloats.Scalar4 SpeedScalar;
            private List<TrackPoint> _points;
            private Time _tLastUpdate;
            private int _elapsedMsec;
            private int _durationMsec;
            public int SecondsElapsed;
            private int _index;
            private TrackPoint? _from;
            private TrackPoint? _to;
            public Action<string> TextSetter;

            public bool IsActive
            {
                get
                {
                    return _isActive;
                }
                private set
                {
                    _isActive = value;
                }
            }

            public PlaybackManager(GPS gps)
            {
                SpeedScalar = new IntegerFloats.Scalar4() { _Units = 16 };
                _gps = gps;
            }

            /// <summary>
            /// Resets the active track, which may save it, then starts from the beginning; fewer
            /// than two points leaves playback inactive. The duration is the last point's offset.
            /// </summary>
            public void Start(List<TrackPoint> playbackFlight)
            {
                GPS.Instance.ResetActiveTrack();

                _tLastUpdate = Time.ApplicationTime;
                _points = playbackFlight;
                _elapsedMsec = 0;
                _index = 0;
                _to = null;
                _from = null;
                IsActive = true;

                if (playbackFlight == null || playbackFlight.Count < 2)
                {
                    IsActive = false;
                    _points = null;
                    return;
                }

                TrackPoint last = _points[_points.Count - 1];
                _durationMsec = last.SecondsOffset * 1000;
            }

            /// <summary>
            /// Advances one step and, if a TextSetter is attached, reports the speed factor and
            /// elapsed seconds.
            /// </summary>
            public void Update()
            {
                AdvancePlayback();

                if (TextSetter != null)
                {
                    TextSetter(StringTable.Lookup(36769) + SpeedScalar.Value.ToString() + StringTable.Lookup(98352) + SecondsElapsed.ToString() + StringTable.Lookup(20237));
                }
            }

            /// <summary>
            /// Moves playback time by the real elapsed time times the speed factor, finds the
            /// segment containing it, and submits an interpolated location, altitude, speed and
            /// course.
            /// </summary>
            private void AdvancePlayback()
            {
                Time now = Time.ApplicationTime;
                long delta = now.Milliseconds - _tLastUpdate.Milliseconds;
                _tLastUpdate = now;

                // Each step is clamped to ±2 s so a stall or clock jump does not skip far ahead.
                delta = MathUtil.Clamp(delta, -2000L, 2000L);
                int scaledDelta;
                // E.g. 500 ms of real time with _Units 32 gives 500 × 32 >> 4 = 1000 ms of
                // playback.
                if (SpeedScalar._Units == 16)
                    scaledDelta = (int)delta;
                else
                    scaledDelta = (int)(delta * SpeedScalar._Units >> 4);
                _elapsedMsec += scaledDelta;

                // Elapsed time stays within the recording; reaching the end makes FindSegment fail
                // below, which restarts at zero, so playback loops.
                _elapsedMsec = MathUtil.Clamp(_elapsedMsec, 0, _durationMsec);
                SecondsElapsed = _elapsedMsec / 1000;

                // Time moved back before the current segment: search again from the first point.
                if (_from.HasValue && SecondsElapsed < _from.Value.SecondsOffset)
                {
                    _index = 0;
                    _to = null;
                }

                if (!_to.HasValue || SecondsElapsed >= _to.Value.SecondsOffset)
                {
                    if (!FindSegment())
                    {
                        _elapsedMsec = 0;
                        _from = null;
                        _to = null;
                        _index = 0;
                        SecondsElapsed = 0;
                        return;
                    }
                }

                int spanMsec = 1000 * (_to.Value.SecondsOffset - _from.Value.SecondsOffset);

                Coordinate location = _to.Value.Location;
                double fraction = 1;
                if (spanMsec > 0)
                {
                    // E.g. from offset 10 s to 14 s at 11000 ms elapsed gives fraction 0.25, so
                    // 1000 to 2000 ft interpolates to 1250 ft.
                    fraction = (double)(_elapsedMsec - _from.Value.SecondsOffset * 1000) / (double)spanMsec;
                    if (fraction > 1)
                        fraction = 1;
                    location = Coordinate.Lerp(_from.Value.Location, _to.Value.Location, fraction);
                }
                double remaining = 1 - fraction;

                var altitude = lorriRo.Altitude.FromFeet(Interpolate(_from.Value.Altitude.Feet, _to.Value.Altitude.Feet, fraction, remaining));
                var speed = lorriRo.Speed.FromKnots(Interpolate(_from.Value.Speed.Knots, _to.Value.Speed.Knots, fraction, remaining));

                int fromDegrees = (int)_from.Value.Course.Degrees;
                int toDegrees = (int)_to.Value.Course.Degrees;
                // Interpolates across north the short way: 350° to 10° becomes 350° to 370°,
                // giving 360° halfway rather than 180°.
                if (Math.Abs(fromDegrees - toDegrees) > 180)
                {
                    if (fromDegrees < toDegrees)
                        fromDegrees += 360;
                    else
                        toDegrees += 360;
                }
                Angle course = Angle.FromDegrees(Interpolate(fromDegrees, toDegrees, fraction, remaining));

                _gps.RegisterUpdate(location, altitude, speed, course, false, StringTable.Lookup(98355));
            }

            /// <summary>
            /// Weighted blend rounded to the nearest integer.
            /// </summary>
            private int Interpolate(int fromValue, int toValue, double fraction, double remaining)
            {
                return (int)Math.Round(toValue * fraction + fromValue * remaining);
            }

            /// <summary>
            /// Advances from the point after _index to the first point later than the elapsed time
            /// and makes it the segment end, with the point before it as the start. Returns false
            /// when no later point exists.
            /// </summary>
            private bool FindSegment()
            {
                if (_points.Count <= 1)
                    return false;

                int next = _index + 1;
                while (next < _points.Count && _points[next].SecondsOffset * 1000 <= _elapsedMsec)
                {
                    next++;
                }

                if (next >= _points.Count)
                    return false;

                int previous = next - 1;
                _index = next;
                _from = _points[previous];
                _to = _points[next];
                return true;
            }
        }

        public partial class Track
        {
            /// <summary>
            /// Set once a key point arrives in flight; from then on SetLocation saves the track
            /// after each key point and ResetActiveTrack saves it before replacing it.
            /// </summary>
            public bool IsSaved;
            /// <summary>
            /// True when the last list entry is a non-key point that the next AddPoint replaces.
            /// </summary>
            private bool _lastPointProvisional;
            /// <summary>
            /// Reference for the change thresholds, and source of the altitude when a point arrives
            /// without one.
            /// </summary>
            private TrackPoint? _lastKeyPoint;
            /// <summary>
            /// Latest steady non-key point, committed just before the next key point.
            /// </summary>
            private TrackPoint? _pendingPoint;
            private string _logFileName;
            /// <summary>
            /// Number of points already written to the log file.
            /// </summary>
            private int _savedCount;

            public List<TrackPoint> OptimizedPoints = new List<TrackPoint>();
            private DateTime _startTime = new DateTime(0);
            private Time _tLastKeyPoint = Time.MinimumValue;

            /// <summary>
            /// Wall-clock start set by the first point; before that it reports the current time.
            /// </summary>
            public DateTime StartTime()
            {
                if (_startTime.Ticks != 0)
                    return _startTime;
                return Time.Now;
            }

            /// <summary>
            /// Adds a point and decides whether it is a key point: forced, first, 20 s or more
            /// after the last key point, or a change beyond the thresholds against the last key
            /// point. Non-key points replace each other at the end of the list. Returns whether the
            /// point was a key point; a null position adds nothing and returns false.
            /// </summary>
            public bool AddPoint(Coordinate position, Speed speed, Angle course, Altitude altitude, bool forceAdd)
            {
                if (position.IsNull)
                    return false;

                if (altitude.IsNull && _lastKeyPoint.HasValue)
                {
                    altitude = _lastKeyPoint.Value.Altitude;
                }

                if (OptimizedPoints.Count == 0)
                {
                    _startTime = Time.Now;
                }

                var point = new TrackPoint(this, position, speed, course, altitude, Time.Now);
                if (!_lastKeyPoint.HasValue)
                {
                    _lastKeyPoint = point;
                }

                Time sinceKeyPoint = Time.ApplicationTime - _tLastKeyPoint;

                var speedDifference = lorriRo.Speed.FromKnots(Math.Abs(_lastKeyPoint.Value.Speed.Knots - speed.Knots));
                Angle courseDifference = _lastKeyPoint.Value.Course - course;
                if (courseDifference.Degrees < 0)
                {
                    courseDifference = Angle.FromDegrees(-courseDifference.Degrees);
                }
                var altitudeDifference = lorriRo.Altitude.FromFeet(Math.Abs(_lastKeyPoint.Value.Altitude.Feet - altitude.Feet));

                // _tLastKeyPoint starts at the minimum time and the empty list also qualifies, so
                // the first point is a key point.
                bool isKeyPoint = forceAdd || sinceKeyPoint.Milliseconds >= 20000 || OptimizedPoints.Count == 0;
                // The speed threshold grows with speed as 2 + knots / 32, e.g. 120 kt allows 2 + 3
                // = 5 kt.
                int speedTrigger = 2 + (speed.Knots >> 5);
                if (!isKeyPoint)
                {
                    if (speedDifference.Knots > speedTrigger || courseDifference.Degrees > 2 || altitudeDifference.Feet > 33)
                    {
                        isKeyPoint = true;
                    }
                }

                // Drops the previous provisional point before this one is added.
                if (_lastPointProvisional)
                {
                    _lastPointProvisional = false;
                    OptimizedPoints.RemoveAt(OptimizedPoints.Count - 1);
                }

                if (isKeyPoint)
                {
                    // Commits the last steady point, so the stretch before the change keeps a
                    // point.
                    if (_pendingPoint.HasValue)
                    {
                        OptimizedPoints.Add(_pendingPoint.Value);
                        _pendingPoint = null;
                    }
                    _lastKeyPoint = point;
                    _tLastKeyPoint = Time.ApplicationTime;
                }
                else
                {
                    _lastPointProvisional = true;
                    // A provisional point becomes pending only after 5 s and when close to the key
                    // point: speed within half the threshold, course within 1° and altitude within
                    // 12 ft; e.g. at 120 kt, within 2 kt.
                    if (sinceKeyPoint.Milliseconds >= 5000 &&
                        speedDifference.Knots <= speedTrigger >> 1 &&
                        courseDifference.Degrees <= 1 &&
                        altitudeDifference.Feet <= 12)
                    {
                        _pendingPoint = point;
                    }
                }

                // Added in both cases; a non-key point stays only until the next call.
                OptimizedPoints.Add(point);
                return isKeyPoint;
            }

            /// <summary>
            /// Builds the GGA-style line for the point: time from the track start, the NMEA
            /// location and altitude in meters, with the checksum over everything appended before
            /// it.
            /// </summary>
            private string BuildGgaSentence(TrackPoint point)
            {
                var sb = new StringBuilder();
                // The checksum argument is evaluated after the earlier Append calls in the chain
                // have run, so it covers the whole sentence body.
                sb.Append(StringTable.Lookup(98314))
                  .Append(point.GetTime(_startTime).ToString(StringTable.Lookup(98322), AppState.DateFormat))
                  .Append(StringTable.Lookup(36466))
                  .Append(point.Location.ToNMEAString() + StringTable.Lookup(36466))
                  .Append(StringTable.Lookup(98329))
                  .Append(point.Altitude.InMeters.ToString() + StringTable.Lookup(98403))
                  .Append(StringTable.Lookup(98407))
                  .Append(StringTable.Lookup(36466))
                  .Append(StringTable.Lookup(38036) + NMEAHelper.GetChecksum(sb));
                return sb.ToString();
            }

            /// <summary>
            /// Builds the matching RMC-style line with time, location, whole-knot speed, 0–360
            /// course and date, then appends the checksum computed over the body.
            /// </summary>
            private string BuildRmcSentence(TrackPoint point)
            {
                var sb = new StringBuilder();
                sb.Append(StringTable.Lookup(98414));
                sb.Append(point.GetTime(_startTime).ToString(StringTable.Lookup(98322), AppState.DateFormat));
                sb.Append(StringTable.Lookup(36466));
                sb.Append(StringTable.Lookup(98422));
                sb.Append(point.Location.ToNMEAString());
                sb.Append(StringTable.Lookup(36466));
                sb.Append(point.Speed.Knots.ToString(StringTable.Lookup(98425)));
                sb.Append(StringTable.Lookup(36466));
                sb.Append(point.Course.Degrees360.ToString(StringTable.Lookup(98368)));
                sb.Append(StringTable.Lookup(36466));
                sb.Append(point.GetTime(_startTime).ToString(StringTable.Lookup(98374), AppState.DateFormat));
                sb.Append(StringTable.Lookup(98381));
                string checksum = NMEAHelper.GetChecksum(sb);
                sb.Append(StringTable.Lookup(38036));
                sb.Append(checksum);
                return sb.ToString();
            }

            /// <summary>
            /// Log files in the singleton's LogFolder matching the pattern, sorted by file name.
            /// </summary>
            public static List<string> GetSortedLogFileList()
            {
                var files = new List<string>(Directory.GetFiles(AppState.Gps.LogFolder, StringTable.Lookup(98386)));
                files.Sort();
                return files;
            }

            /// <summary>
            /// Appends each unsaved point as an RMC and a GGA line to the track's log file,
            /// creating the name on the first save, then marks them saved. Nothing is written
            /// without a folder or unless at least two points are unsaved. Errors are logged, not
            /// thrown.
            /// </summary>
            public void SaveFlightLog(string logFolder)
            {
                try
                {
                    if (!string.IsNullOrEmpty(logFolder) && OptimizedPoints.Count - 1 > _savedCount)
                    {
                        if (_logFileName == null)
                        {
                            FlightPlan flightPlan = AppState.ActiveFlightPlan;
                            string suffix = "";
                            // A flight plan with at least two route entries and a name adds its
                            // name to the file name.
                            if (flightPlan != null && flightPlan.Route.Count >= 2)
                            {
                                if (!string.IsNullOrEmpty(flightPlan.Name))
                                {
                                    suffix = StringTable.Lookup(46263) + flightPlan.Name;
                                }
                            }

                            DateTime start = _startTime;
                            // A start before 2014 is not used directly: the newest log file's
                            // first 14 characters, read as year, month, day, hour, minute and
                            // second, are used instead, or 1 January 2015 if that fails.
                            if (start.Year < 2014)
                            {
                                try
                                {
                                    var files = GetSortedLogFileList();
                                    if (files.Count > 0)
                                    {
                                        string lastFile = Path.GetFileName(files[files.Count - 1]);
                                        start = new DateTime(
                                            int.Parse(lastFile.Substring(0, 4)),
                                            int.Parse(lastFile.Substring(4, 2)),
                                            int.Parse(lastFile.Substring(6, 2)),
                                            int.Parse(lastFile.Substring(8, 2)),
                                            int.Parse(lastFile.Substring(10, 2)),
                                            int.Parse(lastFile.Substring(12, 2)));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(StringTable.Lookup(98392), ex);
                                }

                                if (start.Year < 2014)
                                {
                                    start = new DateTime(2015, 1, 1);
                                }
                                // One minute plus up to 30 minutes from the tick count moves the
                                // time past that file's time and varies it between runs.
                                start = start.AddMinutes(1);
                                start = start.AddMilliseconds((double)(Environment.TickCount % 1800000));
                            }

                            _logFileName = start.ToString(StringTable.Lookup(98435), AppState.DateFormat) + suffix + StringTable.Lookup(98450);
                        }

                        Utilities.Paths.EnsureDirectoryExists(logFolder);

                        // Opened in append mode, so repeated saves extend the same file.
                        var writer = new StreamWriter(logFolder + _logFileName, true);
                        for (int i = _savedCount; i <= OptimizedPoints.Count - 1; i++)
                        {
                            writer.WriteLine(BuildRmcSentence(OptimizedPoints[i]));
                            writer.WriteLine(BuildGgaSentence(OptimizedPoints[i]));
                        }
                        writer.Close();

                        // Everything up to the current count is now written.
                        _savedCount = OptimizedPoints.Count;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exceptions.Log(StringTable.Lookup(98455), ex);
                }
            }
        }

        /// <summary>
        /// Latest report for one satellite; LastInfo is the wall-clock time used for the 5-minute
        /// expiry.
        /// </summary>
        public class Satellite
        {
            public int PseudoRandomCode;
            public int Azimuth;
            public int Elevation;
            public int SignalToNoiseRatio;
            public DateTime LastInfo;
        }

        /// <summary>
        /// Fix data handed from RegisterUpdate to ProcessUpdateRequest through
        /// _receivedGpsUpdateRequest.
        /// </summary>
        private struct PendingFix
        {
            public Time Timestamp;
            public Coordinate Location;
            public Altitude Altitude;
            public Angle? Heading;
            public Speed? Speed;
        }
    }
}
