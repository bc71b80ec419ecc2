/*
 * Connects to a serial or Wi-Fi traffic-and-weather receiver, or to a recorded stream, and turns
 * its bytes into app state on a background loop. Start makes this instance the single
 * ActiveInstance and runs ADSBThreadLoop, which calls runDecodeCycle and then
 * purgeStaleGroundStations. ParseAdsbMessages reads bytes, tracks rate and gaps, and passes them
 * to the message parser or, once a text sentence stream is detected, to the GPS sentence parser.
 * Each binary message is dispatched by its first byte into traffic, ownship, AHRS, status, NEXRAD
 * blocks and weather text. Results go to the shared static Stats, the weather dictionaries, the
 * ground station table and the events, and changed weather sets are saved to disk every 30
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using static lorriRo.Utilities;
using lorriRo.Adsb.Messages;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.Data;
using lorriRo.MapLayers;
using lorriRo.MapControls;
using lorriRo.SerialDevices;
using lorriRo.Core.IO;


namespace lorriRo.Adsb
{
    public class AdsbDevice
    {

		/// <summary>
		/// Enabling only arms logging; HasRawDataLoggingStarted turns true when ParseAdsbMessages
		/// sees its first non-empty read and calls StartAdsbLoggerNow, so an idle device never
		/// opens a recording.
		/// </summary>
		public static bool IsRawDataLoggingEnabled = false;
		public static bool HasRawDataLoggingStarted = false;
		/// <summary>
		/// Starts at -1; ParseAdsbMessages only compares it with 4000 when deciding whether a
		/// 34-byte Stratus3Status message switches the device type to StratusIII.
		/// </summary>
		public static int ActivePortNumber = -1;
		public static int PreviousReadsSinceDataBytesProcessed;
		/// <summary>
		/// When Playback is non-null, ParseAdsbMessages reads from it instead of the serial port,
		/// and ADSBThreadLoop repeats decode cycles within one call; Recorder receives every
		/// non-empty read while logging is enabled and started.
		/// </summary>
		public static AdsbStreamRecorder Recorder;
		public static AdsbStreamPlayback Playback;
		public static bool IsPlaybackAutoStarted = false;
		/// <summary>
		/// Static and shared by every instance; ResetStats swaps in a new object, so code that
		/// keeps a reference to the old one keeps reading frozen counters.
		/// </summary>
		public static ADSBStats Stats = new ADSBStats();



		/// <summary>
		/// Each weather dictionary is keyed by a station id cut from the message text and holds the
		/// full text; Initialize loads them from disk and the save block at the end of
		/// ParseAdsbMessages writes back only the ones flagged as changed.
		/// </summary>
		private StringDictionary _pireps;
		public StringDictionary Pireps
		{
			get { return _pireps; }
			private set { _pireps = value; }
		}
		private StringDictionary _tafs;
		public StringDictionary Tafs
		{
			get { return _tafs; }
			private set { _tafs = value; }
		}
		private StringDictionary _winds;
		public StringDictionary Winds
		{
			get { return _winds; }
			private set { _winds = value; }
		}
		private StringDictionary _metars;
		public StringDictionary Metars
		{
			get { return _metars; }
			private set { _metars = value; }
		}

		/// <summary>
		/// Maps each ground station seen in uplinks to a refresh deadline: processUplink stores now
		/// + 10 s and only renews it after it has passed, and purgeStaleGroundStations drops
		/// entries whose value is more than 60 s old.
		/// </summary>
		public Dictionary<Coordinate, Time> _groundStationLocations = new Dictionary<Coordinate, Time>();
		public Dictionary<Coordinate, Time> GroundStationLocations
		{
			get { return _groundStationLocations; }
		}

		/// <summary>
		/// Written only when UpateRegionalNexradCoverage finds stations; when the table is empty
		/// the method returns the default rectangle and this keeps its previous value.
		/// </summary>
		public static GeoRectangle RegionalNexradCoverage;

		/// <summary>
		/// Builds a wide search box around the aircraft, returned through areaOfInterest, grows a
		/// rectangle over the ground stations inside that box, then pads it by a smaller margin.
		/// The longitude margin is widened by 1/cos(latitude), so at 60° latitude (cos 0.5) the
		/// first longitude margin is 11599872 × 2 + 98304 = 23298048 base units, against 11698176
		/// at the equator.
		/// </summary>
		public GeoRectangle UpateRegionalNexradCoverage(out GeoRectangle areaOfInterest)
		{
			GeoRectangle rect = default(GeoRectangle);

			Coordinate centerPoint = AppState.AircraftStatus.Location;
			// Near the poles cos approaches zero, so this factor and the int cast below grow very
			// large.
			double inverseCosLatitude = 1.0 / centerPoint.Latitude.CosOf();
			int latRangeBaseUnits = 11599872;
			int lonRangeBaseUnits = (int)(latRangeBaseUnits * inverseCosLatitude) + 98304;

			// areaOfInterest is set before the empty-table check, so callers get it even when the
			// method returns the default rectangle.
			areaOfInterest = createCoverageRect(centerPoint, latRangeBaseUnits, lonRangeBaseUnits);

			if (GroundStationLocations.Count == 0) { return default(GeoRectangle); }

			// Stations are read from ActiveInstance, while the empty check above uses this
			// instance's table.
			foreach (Coordinate ground in ActiveInstance.GroundStationLocations.Keys)
			{
				if (areaOfInterest.ContainsCoord(ground))
				{ rect.ExtendIfNeeded(ground); }
			}

			// Second, smaller margin; at the equator it pads each side by 4063232 latitude and
			// 4161536 longitude base units.
			latRangeBaseUnits = 4063232;
			lonRangeBaseUnits = (int)(latRangeBaseUnits * inverseCosLatitude) + 98304;

			// Max grows and min shrinks by the same amounts, so the rectangle stays centred on the
			// stations' span.
			rect.MaxCoordinate.Latitude.BaseUnits += latRangeBaseUnits;
			rect.MaxCoordinate.Longitude.BaseUnits += lonRangeBaseUnits;
			rect.MinCoordinate.Latitude.BaseUnits -= latRangeBaseUnits;
			rect.MinCoordinate.Longitude.BaseUnits -= lonRangeBaseUnits;

			RegionalNexradCoverage = rect;
			return RegionalNexradCoverage;
		}




		/// <summary>
		/// Returns a box of ±latRange and ±lonRange base units around centerPoint; no wrap at ±180°
		/// longitude or clamp at the poles is applied.
		/// </summary>
		GeoRectangle createCoverageRect(Coordinate centerPoint, int latRangeBaseUnits, int lonRangeBaseUnits)
		{
			Coordinate coordMax = Coordinate.FromBaseUnits((centerPoint.Latitude.BaseUnits + latRangeBaseUnits), (centerPoint.Longitude.BaseUnits + lonRangeBaseUnits));
			Coordinate coordMin = Coordinate.FromBaseUnits((centerPoint.Latitude.BaseUnits - latRangeBaseUnits), (centerPoint.Longitude.BaseUnits - lonRangeBaseUnits));
			return new GeoRectangle(coordMin, coordMax);
		}
		public int FirmwareMajorVersion
		{
			get { return _firmwareMajorVersion; }
			private set { _firmwareMajorVersion = value; }
		}
		int _firmwareMajorVersion = 0;

		public int FirmwareMinorVersion
		{
			get { return _firmwareMinorVersion; }
			private set { _firmwareMinorVersion = value; }
		}
		int _firmwareMinorVersion = 0;

		public byte BatteryPercent
		{
			get { return _batteryPercent; }
			private set { _batteryPercent = value; }
		}
		byte _batteryPercent = 0;

		public BatteryChargeEnum BatteryChargeStatus
		{
			get { return _batteryCharging; }
			private set { _batteryCharging = value; }
		}
		BatteryChargeEnum _batteryCharging = BatteryChargeEnum.Unknown;

		/// <summary>
		/// Set in Initialize from TrafficReport.ExistingReports and keyed by the packed traffic id;
		/// runDecodeCycle removes entries older than 90 s every 10 s.
		/// </summary>
		public Dictionary<uint, TrafficReport> Traffic
		{
			get { return _traffic; }
			private set { _traffic = value; }
		}
		Dictionary<uint, TrafficReport> _traffic;



		public ISmartSerialPort SerialPort
		{
			get { return _serial; }
			set { _serial = value; }
		}
		private ISmartSerialPort _serial;

		/// <summary>
		/// True only while a loop object exists and reports Started; Stop clears _thread first, so
		/// this turns false as soon as Stop begins.
		/// </summary>
		public bool IsRunning
		{
			get { return _thread != null && _thread.State == ThreadLoop.ThreadState.Started; }
		}


		#region Events

		/// <summary>
		/// Each accessor reads the handler, builds the combined delegate and swaps it in with
		/// CompareExchange; if another thread changed the field in between, the exchange returns a
		/// different value and the loop retries, so concurrent subscriptions are not lost without a
		/// lock.
		/// </summary>
		public event Action<string> DlacReceived
		{
			add		{ Action<string> handlerJustRead; Action<string> originalValue; do { handlerJustRead = _handler_DlacReceived; originalValue = Interlocked.CompareExchange(ref _handler_DlacReceived, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<string> handlerJustRead; Action<string> originalValue; do { handlerJustRead = _handler_DlacReceived; originalValue = Interlocked.CompareExchange(ref _handler_DlacReceived, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}


		public event Action<NexradImageData> NexradBlocksUpdated
		{
			add		{ Action<NexradImageData> handlerJustRead; Action<NexradImageData> originalValue; do { handlerJustRead = _handler_NexradBlocksUpdated; originalValue = Interlocked.CompareExchange(ref _handler_NexradBlocksUpdated, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<NexradImageData> handlerJustRead; Action<NexradImageData> originalValue; do { handlerJustRead = _handler_NexradBlocksUpdated; originalValue = Interlocked.CompareExchange(ref _handler_NexradBlocksUpdated, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}

		public event Action<NexradImageData> ConusBlocksUpdated
		{
			add		{ Action<NexradImageData> handlerJustRead; Action<NexradImageData> originalValue; do { handlerJustRead = _handler_ConusBlocksUpdated; originalValue = Interlocked.CompareExchange(ref _handler_ConusBlocksUpdated, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<NexradImageData> handlerJustRead; Action<NexradImageData> originalValue; do { handlerJustRead = _handler_ConusBlocksUpdated; originalValue = Interlocked.CompareExchange(ref _handler_ConusBlocksUpdated, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}


		public event Action<byte[]> LEVILDataReceived
		{
			add		{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_LEVILDataReceived; originalValue = Interlocked.CompareExchange(ref _handler_LEVILDataReceived, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_LEVILDataReceived; originalValue = Interlocked.CompareExchange(ref _handler_LEVILDataReceived, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}


		public event Action<byte[]> iLEVILDataReceived
		{
			add		{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_iLEVILDataReceived; originalValue = Interlocked.CompareExchange(ref _handler_iLEVILDataReceived, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_iLEVILDataReceived; originalValue = Interlocked.CompareExchange(ref _handler_iLEVILDataReceived, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}


		public event Action<byte[]> SkyGuardTwxDataReceived
		{
			add		{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_SkyGuardTwxDataReceived; originalValue = Interlocked.CompareExchange(ref _handler_SkyGuardTwxDataReceived, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_SkyGuardTwxDataReceived; originalValue = Interlocked.CompareExchange(ref _handler_SkyGuardTwxDataReceived, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}


		public event Action<byte[]> SkyGuardTwxACKReceived
		{
			add		{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_SkyGuardTwxACKReceived; originalValue = Interlocked.CompareExchange(ref _handler_SkyGuardTwxACKReceived, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_SkyGuardTwxACKReceived; originalValue = Interlocked.CompareExchange(ref _handler_SkyGuardTwxACKReceived, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}


		public event Action<byte[]> SkyGuardStatusMessageReceived
		{
			add		{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_SkyGuardStatusMessageReceived; originalValue = Interlocked.CompareExchange(ref _handler_SkyGuardStatusMessageReceived, handlerJustRead + value, handlerJustRead); } while (originalValue != handlerJustRead); }
			remove	{ Action<byte[]> handlerJustRead; Action<byte[]> originalValue; do { handlerJustRead = _handler_SkyGuardStatusMessageReceived; originalValue = Interlocked.CompareExchange(ref _handler_SkyGuardStatusMessageReceived, handlerJustRead - value, handlerJustRead); } while (originalValue != handlerJustRead); }
		}

		#endregion

		/// <summary>
		/// Plain delegate fields, not events, invoked directly from the dispatch loop for AHRS-type
		/// messages.
		/// </summary>
		public Action<MessageType, byte[]> AHRSReceived;
		public Action<byte[]> PathfinderAHRSReceived;


		/// <summary>
		/// Logs and stores only when the brand actually changes, so the dispatch loop can set it on
		/// every status message without flooding the log.
		/// </summary>
		public Wifi.Brand ConnectedAdsbType
		{
			get { return _connectedDeviceType; }
			set
			{
				if (value != _connectedDeviceType)
				{
					Log.Info("SetConnectedDeviceType from {0} to {1}", _connectedDeviceType, value);
					_connectedDeviceType = value;
				}
			}
		}

		/// <summary>
		/// Both the receiver and the transceiver brand count as SkyGuard here.
		/// </summary>
		public bool IsSkyguard
		{
			get { return ConnectedAdsbType == Wifi.Brand.SkyGuardTWX_Receiver || ConnectedAdsbType == Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver; }
		}
		public bool IsStratux
		{
			get { return ConnectedAdsbType == Wifi.Brand.Stratux; }
		}
		public bool IsDynonSkyView
		{
			get { return ConnectedAdsbType == Wifi.Brand.Dynon_SkyView; }
		}



		private Wifi.Brand _connectedDeviceType = Wifi.Brand.UnknownType;
		private AdsbMessageParser _parser;
		private ThreadLoop _thread;

		/// <summary>
		/// Each image collects blocks until no block of its kind arrives for the quiet period
		/// checked in ParseAdsbMessages; then it is published and set back to null, and the next
		/// block starts a new image.
		/// </summary>
		private NexradImageData _currentNexradRegionalImage;
		private Time? _nexradRegionalFirstMsg;
		private Time _nexradRegionalLastMsg;

		private NexradImageData _currentNexradConusImage;
		private Time? _nexradConusFirstMsg;
		private Time _nexradConusLastMsg;

		private Action<string> _handler_DlacReceived;
		private Action<NexradImageData> _handler_NexradBlocksUpdated;
		private Action<NexradImageData> _handler_ConusBlocksUpdated;
		private Action<byte[]> _handler_LEVILDataReceived;
		private Action<byte[]> _handler_iLEVILDataReceived;
		private Action<byte[]> _handler_SkyGuardTwxDataReceived;
		private Action<byte[]> _handler_SkyGuardTwxACKReceived;
		private Action<byte[]> _handler_SkyGuardStatusMessageReceived;

		/// <summary>
		/// Wall-clock deadline for the next weather save; the four flags are set by processDlacText
		/// and cleared once that set is written.
		/// </summary>
		private DateTime _nextWeatherSaveTime;
		private bool _PirepsWereUpdated = false;
		private bool _WindsWereUpdated = false;
		private bool _TafsWereUpdated = false;
		private bool _MetarsWereUpdated = false;

		private Weather.Controller _weatherController;
		public static AdsbDevice ActiveInstance;
		private int _portStatusLogCount;


		/// <summary>
		/// Setting true stamps a deadline 60 s ahead and setting false resets it to zero; the
		/// getter is true until that deadline. ParseAdsbMessages sets it only when it has already
		/// expired, so during steady data the window is renewed at most once a minute.
		/// </summary>
		private static Time _EndTransmit = Time.Zero;
		public static bool IsTransmissionActive
		{
			get { return (Time.ApplicationTime < _EndTransmit); }
			set
			{
				if (value)
				{ _EndTransmit = Time.ApplicationTime + Time.FromSeconds(60); }
				else
				{ _EndTransmit = Time.Zero; }
			}
		}

		/// <summary>
		/// Zero when no instance has been started; otherwise the number of ground stations
		/// currently held.
		/// </summary>
		public static int TowerCount
		{
			get
			{
				return ActiveInstance != null ? ActiveInstance.GroundStationLocations.Count : 0;
			}
		}

		/// <summary>
		/// Per-type message tally, increased for every non-empty message in the dispatch loop,
		/// including heartbeats.
		/// </summary>
		public static Dictionary<MessageType, int> s_MessageCounts = new Dictionary<MessageType, int>();



		/// <summary>
		/// Shared counter: in binary mode it sums bytes read while the parser yields no message
		/// (above 2000 the NMEA check runs); in NMEA mode it sums characters of sentences that
		/// failed to parse (above 500 the NMEA mode is dropped).
		/// </summary>
		int _dataCount = 0;
		/// <summary>
		/// When true, ParseAdsbMessages sends every read to parseAdsbNmeaMessage and skips the
		/// binary parser, the gap watchdog and the message dispatch.
		/// </summary>
		bool _isAdsbNmeaFeedActive = false;
		List<byte> _listByteDataForAdsbNmeaParser;
		char[] _byteToCharArray;
		bool _hasLoggedFirstCycle;
		/// <summary>
		/// Time of the last non-empty read, used by the gap watchdog; zero means the watchdog has
		/// not started yet.
		/// </summary>
		Time _timeOfLastBytesReceived;
		bool _isDataOverdue = false;

		Time _nextGroundStationPurge;
		int _slowLoopCount;
		int _loopCount;
		Time _nextStatusLogTime;
		int _statusLogCount;
		Time _timeOfUpdateNextBpsToOwnshipPFD;

		/// <summary>
		/// Starts 120 s after the type is first used and is reset to 40 s after the first decode
		/// cycle.
		/// </summary>
		public static Time EarliestTimeToRestartWIFI = Time.ApplicationTime + Time.FromSeconds(120);
		Time _shortIntervalForBpsUpdate;
		int _totalBytesReadDuringShortIntervalForBpsUpdate = 0;

		/// <summary>
		/// The first image of each kind gets a stricter publish test; these flags turn false after
		/// the first image is published or discarded.
		/// </summary>
		bool _isFirstNexradRegionalFrame;
		bool _isFirstNexradConusFrame;

		/// <summary>
		/// Both are read by the status texts with a 15 s window; TimeOfLastNonHeartbeatMsg is set
		/// for every message whose type is not the default heartbeat type.
		/// </summary>
		public Time TimeOfLastDataRead;
		public Time TimeOfLastNonHeartbeatMsg;
		Time _nextTrafficPurge;

		public static bool IsWifiResetInProgress;

		/// <summary>
		/// Ends a Wi-Fi module reset (the module itself is the host's).
		/// </summary>
		public static void EnableWifi()
		{
			IsWifiResetInProgress = false;
		}
		public enum BatteryChargeEnum { Unknown, NotCharging, Charging }

		/// <summary>
		/// processDlacText pushes _lastWx 10 minutes ahead and _lastNoWx 3 minutes ahead, so
		/// IsWxActive stays true for 10 minutes after the last text and IsWxIdle turns true once 3
		/// minutes pass without one.
		/// </summary>
		private static Time _lastWx = Time.Zero;
		public static bool IsWxActive => Time.ApplicationTime < _lastWx;
		private static Time _lastNoWx = Time.Zero;
		public static bool IsWxIdle => Time.ApplicationTime > _lastNoWx;

		/// <summary>
		/// Value of BadCRC at the previous GetStatusText call; it makes each call's reported delta
		/// relative to the call before.
		/// </summary>
		private int _badCRCBeforeFec = 0;




		/// <summary>
		/// Enabling only arms the flags; the recorder is created lazily on the next non-empty read.
		/// Disabling closes and drops any open recorder, and either way the choice is saved to
		/// settings.
		/// </summary>
		public static void ToggleAdsbLogging(bool enableIt)
		{
			if (enableIt == IsRawDataLoggingEnabled) { return; } // no changes. Setting always controlled from Menu-Settings

			if (enableIt) // enabled...start logging now
			{
				HasRawDataLoggingStarted = false;
				IsRawDataLoggingEnabled = true;
			}
			else // was enabled...disable and reset
			{
				IsRawDataLoggingEnabled = false;
				if (Recorder != null)
				{
					Recorder.Close();
					Recorder = null;
					AppState.MapEventRouter.MessageView.AddMessage(10, StringTable.Lookup(158205));
				}
			}

			AppState.AppSettings.EnableAdsbLogging = IsRawDataLoggingEnabled;
			AppState.AppSettings.Save();
		}

		public static bool IsRawDataLoggingEnabledAndStarted
		{
			get
			{
				return (IsRawDataLoggingEnabled && HasRawDataLoggingStarted);
			}
		}


		/// <summary>
		/// Called from ParseAdsbMessages on the first non-empty read after logging is armed; it
		/// also raises the normal log size limit to 1000000.
		/// </summary>
		public static void StartAdsbLoggerNow()
		{
			Recorder = new AdsbStreamRecorder();
			Recorder.StartRecording();
			Log.MaxBytesNormal = 1000000;
			HasRawDataLoggingStarted = true;
			AppState.MapEventRouter.MessageView.AddMessage(10, "Harvesting messages from ADSB device");
		}

		/// <summary>
		/// Resets the gap timer to now so the time spent suspended is not reported as a data gap or
		/// restart on resume.
		/// </summary>
		public static void OnResumeApplication()
		{
			if (ActiveInstance != null)
			{ ActiveInstance._timeOfLastBytesReceived = Time.ApplicationTime; }
		}




		/// <summary>
		/// Also clears the ground station table, so TowerCount drops to zero until new uplinks
		/// arrive.
		/// </summary>
		public void ResetStats()
		{
			Stats = new ADSBStats();
			_groundStationLocations.Clear();
		}

		/// <summary>
		/// The no-op handlers on these three events let the decode thread invoke their fields
		/// without a null check.
		/// </summary>
		public AdsbDevice()
		{
			// Assign some no-op handlers so we never NPE when sending.
			this.DlacReceived += _ => { };
			this.NexradBlocksUpdated += _ => { };
			this.ConusBlocksUpdated += _ => { };

			_connectedDeviceType = Wifi.Brand.UnknownType;

			_isFirstNexradRegionalFrame = true;
			_isFirstNexradConusFrame = true;
		}

		/// <summary>
		/// Returns false if any step throws; steps after the failing one are skipped, so the parser
		/// may stay unset and a later ParseAdsbMessages would fail on it.
		/// </summary>
		public bool Initialize(AdsbMessageParser messageParser, Weather.Controller weatherController)
		{
			bool hasLoadedCachedData = true;

			try
			{
				_weatherController = weatherController;

				// Lifespans in hours are 4, 36, 12 and 4, and the id offsets 4 and 6 match those
				// used by processDlacText; Pireps pass no callback, so their offset is never used.
				Pireps = loadNamedSetFromDisk(StringTable.Lookup(312981), 4, 0);
				Tafs = loadNamedSetFromDisk(StringTable.Lookup(312968), 36, 4, _weatherController.TafUpdate);
				Winds = loadNamedSetFromDisk(StringTable.Lookup(313060), 12, 6, _weatherController.WindsAloftUpdate);
				Metars = loadNamedSetFromDisk(StringTable.Lookup(313017), 4, 6, _weatherController.MetarUpdate);

				Traffic = TrafficReport.ExistingReports;
				_nexradRegionalLastMsg = Time.MinimumValue;

				_parser = messageParser;
			}
			catch (Exception ex)
			{
				Log.Error("Exception loading Adsb cahced data. Ex={0}",ex);
				hasLoadedCachedData = false;
			}

			return hasLoadedCachedData;
		}

		/// <summary>
		/// Loads the set, then replays each stored text through onItemUpdated as if just received
		/// so the weather controller is rebuilt from cache. An exception from one item ends the
		/// replay for the rest, but the loaded dictionary is still returned.
		/// </summary>
		private StringDictionary loadNamedSetFromDisk(string fileName, int lifespanInHours, int textSubStringStart, Action<string, string> onItemUpdated = null)
		{
			StringDictionary sd = _TryLoadNamedSetFromDisk(Constants.DataDir + fileName + ".bin", lifespanInHours);

			try
			{
				foreach (string sdMsg in sd.Values)
				{
					// A stored text shorter than offset + 4 characters throws here and ends the
					// replay.
					string id = sdMsg.Substring(textSubStringStart, 4).Trim();
					if (onItemUpdated != null)
					{ onItemUpdated(id, sdMsg); }
				}
			}
			catch (Exception ex)
			{
				Log.Error("Exception doing onItemUpdated for {0}\n\t{1}", fileName, ex);
			}

			return sd;
		}
		/// <summary>
		/// Returns an empty dictionary when the file is missing, when it is too old, which also
		/// deletes it, or when reading fails for any reason, since the catch swallows everything.
		/// </summary>
		private StringDictionary _TryLoadNamedSetFromDisk(string pathname, int lifespanInHours)
		{
			if (Utilities.Paths.FileExists(pathname))
			{
				try
				{
					StringDictionary sd = new StringDictionary();
					FileInfo fi = new FileInfo(pathname);
					// Age is judged by the file's last write time; for a 4-hour lifespan, a file
					// written 5 hours ago is deleted and not read.
					if (fi.LastWriteTime < Time.Now.AddHours(-lifespanInHours))
					{
						File.Delete(pathname);
					}
					else
					{
						using (FileStream fs = new FileStream(pathname, FileMode.Open, FileAccess.Read, FileShare.None, 10000))
						{
							BinaryReader sr = new BinaryReader(fs);
							sd.BinDeserialize(sr);
						}
					}
					return sd;
				}

				catch { }
			}

			return new StringDictionary();
		}


		/// <summary>
		/// Only one instance decodes at a time: a different active instance is stopped first, and
		/// this one's own loop is restarted if it already had one.
		/// </summary>
		public void Start()
		{
			if (ActiveInstance != null && ActiveInstance != this)
			{
				Log.Error(StringTable.Lookup(311567), ActiveInstance);
				ActiveInstance.Stop();
			}

			ActiveInstance = this;
			if (_thread != null) { Stop(); }
			_thread = new ThreadLoop("AdsbDevice", ADSBThreadLoop);
			_thread.MillisecondDelay = 40;
			_thread.Start();

			// One-shot timer; logPortStatus keeps rescheduling itself.
			Platform.Instance.ExecuteDelayedAction(Time.FromMinutes(1), logPortStatus);
		}

		/// <summary>
		/// The count is increased before the check, so logs come at 1, 11, 21, 31, 41 and 51
		/// minutes and the sixth call stops the chain.
		/// </summary>
		private void logPortStatus()
		{
			Log.Info("Port configuration after 1 minute, Wi-xx={0},Com-Port={1}, IsDec={2}", ConnectedAdsbType, AppState.AppSettings.SelectedWifiDevice, GetStatusText_Short());
			_portStatusLogCount++;
			if (_portStatusLogCount > 5) { return; }

			Platform.Instance.ExecuteDelayedAction(Time.FromMinutes(10), logPortStatus);
		}


		public void Stop()
		{
			ThreadLoop td = _thread;
			if ((td) != null)
			{
				// The field is cleared before Dispose so IsRunning turns false at once and a
				// second Stop finds nothing to dispose.
				_thread = null;
				td.Dispose();
			}

			Log.Info("- Dispose of current thread completed");
		}

		/// <summary>
		/// Looks for a '$' followed by the NMEA marker sequence in the raw data
		/// </summary>
		bool hasEndOfMessageSequenceFound(byte[] alteredAdsbFrameData)
		{
			string sequence = StringTable.Lookup(163159);
			// The bound keeps offset + 1 + sequence.Length inside the array; for 20 bytes and a
			// 5-character sequence, offsets 0 to 13 are tested and the last byte read is index 18.
			int noOfTotalBytes = alteredAdsbFrameData.Length - sequence.Length - 1;

			for (int offset = 0; offset < noOfTotalBytes; offset++)
			{
				if (alteredAdsbFrameData[offset] != '$') { continue; }

				bool foundSentinel = true;
				for (int bytesFoundToBeSame = 0; bytesFoundToBeSame < sequence.Length; bytesFoundToBeSame++)
				{
					if (alteredAdsbFrameData[offset + 1 + bytesFoundToBeSame] != sequence[bytesFoundToBeSame])
					{
						foundSentinel = false;
						break;
					}
				}
				if (foundSentinel) { return true; }
			}

			return false;
		}

		/// <summary>
		/// Buffers bytes across calls and cuts out whole sentences, each running from a '$' up to
		/// the next '$'; a trailing partial sentence waits for more data. For "$A…\r\n$B…" only the
		/// first is parsed now. Successful sentences go to the GPS parser, and the loop stops on
		/// the first failure or on a sentence starting with the looked-up prefix.
		/// </summary>
		void parseAdsbNmeaMessage(byte[] aircraftMsgData)
		{
			if (_listByteDataForAdsbNmeaParser == null)
			{
				_listByteDataForAdsbNmeaParser = new List<byte>();
				_byteToCharArray = new char[400];
			}
			_listByteDataForAdsbNmeaParser.AddRange(aircraftMsgData);

			bool isSuccessful;
			do
			{
				int indexOfStart = -1;
				for (int dataArrayIndex = 0; dataArrayIndex < _listByteDataForAdsbNmeaParser.Count; dataArrayIndex++)
				{
					if (_listByteDataForAdsbNmeaParser[dataArrayIndex] == '$') { indexOfStart = dataArrayIndex; break; }
				}

				isSuccessful = false;
				if (indexOfStart < 0) { break; }

				// Drops noise before the first '$' so each sentence always starts at index 0.
				if (indexOfStart > 0) { _listByteDataForAdsbNmeaParser.RemoveRange(0, indexOfStart); }

				int indexOfDollar = -1;
				for (int indexOfEnd = 1; indexOfEnd < _listByteDataForAdsbNmeaParser.Count; indexOfEnd++)
				{
					if (_listByteDataForAdsbNmeaParser[indexOfEnd] == '$') { indexOfDollar = indexOfEnd; break; }
				}

				if (indexOfDollar <= 0) { break; }

				isSuccessful = true;
				// Sentences of 400 bytes or more do not fit the char buffer and are dropped
				// unparsed; isSuccessful stays true, so the loop goes on.
				if (indexOfDollar < _byteToCharArray.Length)
				{
					for (int idx = 0; idx < indexOfDollar; idx++)
					{
						_byteToCharArray[idx] = (char)_listByteDataForAdsbNmeaParser[idx];
					}

					string confirmNMEA = new string(_byteToCharArray, 0, indexOfDollar);
					// A sentence with this prefix ends the loop without being parsed, though it is
					// still removed below.
					if (confirmNMEA.StartsWith(StringTable.Lookup(311797)))
					{ isSuccessful = false; }
					else
					{
						if (confirmNMEA.StartsWith("$PDIC"))
						{ Stats._ownshipUpdates++; }

						GPS.Instance.IsAdsbNmeaActive = true;
						try
						{
							GPS.Instance.Parse(confirmNMEA, false, "ADSB");
							_dataCount = 0;
						}
						catch
						{
							isSuccessful = false;
							_dataCount += confirmNMEA.Length;
						}
					}
				}

				// Removes the sentence just handled, parsed or not, so the next pass starts at the
				// following '$'.
				_listByteDataForAdsbNmeaParser.RemoveRange(0, indexOfDollar);
			}
			while (isSuccessful);

			// A buffer over 400 bytes with no complete sentence, or more than 500 characters of
			// failed parses, switches back to binary parsing and tells GPS the feed is inactive.
			if (_listByteDataForAdsbNmeaParser.Count > 400 || _dataCount > 500)
			{
				_listByteDataForAdsbNmeaParser.Clear();
				GPS.Instance.IsAdsbNmeaActive = false;
				_isAdsbNmeaFeedActive = false;
				_dataCount = 0;
			}
		}

		/// <summary>
		/// Normally runs one decode cycle per call; with Playback set it runs up to 1001 cycles in
		/// one call, stopping early when playback ends and Playback becomes null.
		/// </summary>
		private void ADSBThreadLoop(ThreadLoop thread)
		{
			int playbackIterations = 0;
			do
			{
				if (AppState.MapEventRouter.IsTrafficHeld) { return; }

				Time prevTime = Time.ApplicationTime;

				runDecodeCycle(thread);
				purgeStaleGroundStations();

				// Cycles over one second are counted and logged in limited form; the count appears
				// in the periodic status log.
				int elapsedMs = (int)(Time.ApplicationTime.Milliseconds - prevTime.Milliseconds);
				if (elapsedMs > 1000)
				{
					_slowLoopCount++;
					Log.WarnLimited(StringTable.Lookup(311751), elapsedMs);
				}

				_loopCount++;
				if (Time.ApplicationTime > _nextStatusLogTime)
				{
					// Status is logged every 2 minutes for the first four logs, then every 6;
					// under playback the interval is divided by the speed, so at 4× a 2-minute
					// interval becomes 30 s.
					Time interval = _statusLogCount > 3 ? Time.FromMinutes(6) : Time.FromMinutes(2);
					if (Playback != null && Playback.PlaybackSpeed != 1f)
					{ interval.Milliseconds = (long)(interval.Milliseconds / Playback.PlaybackSpeed); }

					if (Stats._totalMessageCount > 10)
					{
						_statusLogCount++;
						_nextStatusLogTime = Time.ApplicationTime + interval;
						Log.Info(StringTable.Lookup(311331), _loopCount, _slowLoopCount, GetStatusText_Short());
					}
				}

				// Nothing is logged or rescheduled until more than 10 messages have been seen, so
				// the check repeats each cycle until then.
				if (Playback == null) { break; }
				playbackIterations++;
			}
			while (playbackIterations <= 1000);
		}

		/// <summary>
		/// Runs at most every 10 s and drops stations whose stored deadline is over 60 s old; since
		/// uplinks store now + 10 s, a station last renewed at t=100 with value 110 goes at the
		/// first purge after t=170.
		/// </summary>
		private void purgeStaleGroundStations()
		{
			if (Time.ApplicationTime < _nextGroundStationPurge) { return; }

			_nextGroundStationPurge = Time.ApplicationTime + Time.FromSeconds(10);
			Time cutoff = Time.ApplicationTime - Time.FromSeconds(60);

			List<Coordinate> staleStations = new List<Coordinate>();
			// Stale keys are gathered first because a Dictionary cannot be changed while it is
			// being enumerated.
			foreach (KeyValuePair<Coordinate, Time> kvp in GroundStationLocations)
			{
				if (kvp.Value < cutoff) { staleStations.Add(kvp.Key); }
			}

			if (staleStations.Count <= 0) { return; }

			lock (GroundStationLocations)
			{
				foreach (Coordinate station in staleStations)
				{
					GroundStationLocations.Remove(station);
				}
			}
		}

		/// <summary>
		/// Runs one ParseAdsbMessages call with error counting and restart logic, then every 10 s
		/// purges stale traffic and drains the traffic diagnostic lists into the log.
		/// </summary>
		private void runDecodeCycle(ThreadLoop thread)
		{
			if (!_hasLoggedFirstCycle)
			{
				_hasLoggedFirstCycle = true;
				Log.Info(StringTable.Lookup(311362));
				Log.Info(StringTable.Lookup(311437), ConnectedAdsbType, AppState.AppSettings.SelectedWifiDevice);
				// Pushes the earliest Wi-Fi restart time to 40 s after the first cycle.
				EarliestTimeToRestartWIFI = Time.ApplicationTime + Time.FromSeconds(40);
			}

			try
			{
				if (ParseAdsbMessages())
				{
					Stats.TimeOfLastDecodeLoopSuccess = Time.ApplicationTime;
					Stats.SuccessiveDecodeLoopExceptionCount = 0;
				}
			}
			catch (Exception ex)
			{
				Stats.ExceptionCount++;
				Stats.LastException = ex.Message;
				Stats.SuccessiveDecodeLoopExceptionCount++;
				// A restart needs both more than 20 s since the last successful parse and at least
				// 3 failures in a row; a single failure, or a burst right after success, is only
				// logged.
				bool constantExceptions = Time.ApplicationTime > Stats.TimeOfLastDecodeLoopSuccess + Time.FromSeconds(20) &&
										  Stats.SuccessiveDecodeLoopExceptionCount >= 3;
				bool useDefaultHundred = ex.Message.Contains("Value must be positive and number of milliseconds . Parameter name: milliseconds  Actual value was -100.");

				Log.Warn("Encountered exception reading ADSB message; constantExceptions={0} useDefaultHundred={1} ExceptionCount={2} SuccessiveDecodeLoopExceptionCount={3} Exception={4}", constantExceptions, useDefaultHundred, Stats.ExceptionCount, Stats.SuccessiveDecodeLoopExceptionCount, ex);

				if (constantExceptions || useDefaultHundred)
				{
					if (useDefaultHundred)
					{
						Log.Warn("Encountered exception reading ADSB message;; milliseconds are defaulted to -100");
					}
					else
					{
						Log.Warn("Encountered exception reading ADSB message");
					}

					// Returns right away, so the traffic purge below is skipped on a restart
					// cycle.
					RestartConnection("ParseAdsbMessages() -> constantExceptions=" + constantExceptions.ToString());
					return;
				}
			}

			if (Stats.MessagesReceived > 0)
			{
				// Bad CRCs per thousand messages: 5 bad of 1000 received gives 5; integer division
				// floors the result.
				var bps = (1000 * Stats.BadCRC) / Stats.MessagesReceived;
				DebugTimer.SetEventResult("adsb-crc", bps);
			}

			// Runs at most every 10 s; any exception inside clears the diagnostic lists and all
			// traffic instead of ending the decode cycle.
			if (Time.ApplicationTime > _nextTrafficPurge) { 
				try {

				_nextTrafficPurge = Time.ApplicationTime + Time.FromSeconds(10);
				Time cutoffRearWindow = Time.ApplicationTime - Time.FromSeconds(90);

				// IDs are collected first and removed afterwards because removing from Traffic
				// while enumerating its Values would throw.
				List<uint> tfcToBeRemoved = new List<uint>{};
				foreach (lorriRo.Adsb.Messages.TrafficReport trafficObj in Traffic.Values)
				{
					trafficObj.IsStale = (trafficObj.DecodedTime < cutoffRearWindow);

					if (false == trafficObj.IsStale) { continue; }

					tfcToBeRemoved.Add(trafficObj.ID.packedValue);
				}

				if (tfcToBeRemoved.Count > 0)
				{
					StringBuilder purgedID = new StringBuilder(15 * tfcToBeRemoved.Count);
					foreach (uint tfc in tfcToBeRemoved)
					{
						purgedID.Append(tfc + ",");
						Traffic.Remove(tfc);
					}
					Log.Info("purging_stale_traffic={0};purged-data={1}", tfcToBeRemoved.Count, purgedID.ToString());
					// Zero length and capacity drop the builder's buffer once the log line is
					// written.
					purgedID.Length = 0;
					purgedID.Capacity = 0;
				}




				if (TrafficReport.Hiccups.Count > 0)
				{
					System.Text.StringBuilder missingField = new System.Text.StringBuilder(36 * TrafficReport.Hiccups.Count);
					// The list is read and cleared under the same lock so entries added by other
					// threads are neither lost nor logged twice.
					Lock.Execute(TrafficReport.Hiccups, "Hiccups", delegate
					{
						foreach (string s in TrafficReport.Hiccups)
						{
							missingField.Append(s + ",");
						}
						TrafficReport.Hiccups.Clear();
					});
					Log.Info("traffic_warning_for_missing_latlon={0}", missingField.ToString());
					missingField.Length = 0;
					missingField.Capacity = 0;
				}


				if (TrafficReport.NewTraffic.Count > 0)
				{
					System.Text.StringBuilder newTraffic = new System.Text.StringBuilder(24 * TrafficReport.NewTraffic.Count);
					Lock.Execute(TrafficReport.NewTraffic, "NewTraffic", delegate
					{
						foreach (string s in TrafficReport.NewTraffic)
						{
							newTraffic.Append(s + ",");
						}
						TrafficReport.NewTraffic.Clear();
					});
					Log.Info("Traffic.NewTraffic={0}", newTraffic.ToString());
					newTraffic.Length = 0;
					newTraffic.Capacity = 0;
				}



				// A second, longer 180 s window is applied to TrafficReport.ExistingReports.
				cutoffRearWindow = Time.ApplicationTime - Time.FromSeconds(180);
				tfcToBeRemoved.Clear();
				foreach (KeyValuePair<uint, TrafficReport> kvp in TrafficReport.ExistingReports)
				{
					TrafficReport tfc = kvp.Value;
					tfc.IsStale = (tfc.DecodedTime < cutoffRearWindow);

					if (false == tfc.IsStale) { continue; }

					tfcToBeRemoved.Add(kvp.Key);
				}

				if (tfcToBeRemoved.Count > 0)
				{
					foreach (uint tfc in tfcToBeRemoved) {
						TrafficReport.ExistingReports.Remove(tfc);
					}
				}
				
				}	
				catch (Exception ex)
				{
					Log.WarnLimited("Break in new code {0}", ex);	

					TrafficReport.Hiccups.Clear();
					TrafficReport.NewTraffic.Clear();
					Traffic.Clear(); 
				}

			}
		}

		/// <summary>
		/// Sends a fixed 8-byte packet by UDP to port 41500 at every multicast address of every
		/// network interface; a failed send is counted and skipped. Each attempt bumps
		/// noOfSuccesses before sending, so the logged successes equal attempts and failures are a
		/// subset of them.
		/// </summary>
		private static bool broadcastRebootToAllAdapters()
		{
			try
			{
				int noOfSuccesses = 0, noOfFailures = 0;
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					socket.EnableBroadcast = true;
					byte[] rlb8Packet_BeginRestart = new byte[] { 0xc2, 0x53, 0xff, 0x56, 0x01, 0x01, 0x6e, 0x37 };
					NetworkInterface[] networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
					for (int idx = 0; idx < networkInterfaces.Length; idx++)
					{
						foreach (MulticastIPAddressInformation address in networkInterfaces[idx].GetIPProperties().MulticastAddresses)
						{
							try
							{
								noOfSuccesses++;
								IPEndPoint ip = new IPEndPoint(address.Address, 41500);
								socket.SendTo(rlb8Packet_BeginRestart, ip);
							}
							catch { noOfFailures++; }
						}
					}
				}
				Log.Warn("Broadcast attempts before restart: successes={0}, failures={1}]", noOfSuccesses, noOfFailures);
			}
			catch (Exception ex)
			{
				Log.Warn("BroadcastResetRequestToAllKnownAdapters: tried to send 'kwik-reboot' bytes on another subnet encountered error: {0}", ex.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// For a SkyGuard receiver, configured or detected, the broadcast goes out first; the
		/// decode loop is stopped at once, while the port release and controller reinitialization
		/// are deferred to the platform's next tick, so when this runs on the decode thread they
		/// happen after the call returns.
		/// </summary>
		public void RestartConnection(string reason)
		{
			if (ConnectedAdsbType == Wifi.Brand.SkyGuardTWX_Receiver || AppState.AppSettings.SelectedWifiDevice == Wifi.Brand.SkyGuardTWX_Receiver)
			{ broadcastRebootToAllAdapters(); }

			Log.Info("RestartDevice/Port#={0}/{1}/wait=1s ... reason=[{2}]", ConnectedAdsbType, AppState.AppSettings.SelectedWifiDevice, reason);
			Stop();

			Platform.Instance.ExecuteOnNextTick("HardwareRebootSend", reinitializeAdsbController);
		}

		private void reinitializeAdsbController()
		{
			SerialDevices.AdsbController.Instance.ReleasePort("[restarting stratux hardware]", null);
			SerialDevices.SerialDeviceControllerMediator.Instance.ReinitializeController(SerialDevices.AdsbController.Instance);
		}

		/// <summary>
		/// Scheduled 7 s after the watchdog resets _timeOfLastBytesReceived; if no byte arrived
		/// since, elapsed is over 6 s and the connection restarts, otherwise only a log line is
		/// written.
		/// </summary>
		private void restartIfStillNoData()
		{
			if ((Time.ApplicationTime - _timeOfLastBytesReceived).Milliseconds > 6000)
			{
				_timeOfLastBytesReceived = Time.ApplicationTime;
				RestartConnection(StringTable.Lookup(315279));
				return;
			}

			Log.Info(StringTable.Lookup(315376));
		}


		/// <summary>
		/// Expects at least 4 bytes: bytes 1 and 2 are firmware major and minor, and byte 3 is an
		/// ASCII digit where '0' means no fix, '1' fix and '2' WAAS.
		/// </summary>
		private void updateFixQualityFromOgnDevice(byte[] data)
		{
			if (data.Length < 4)
			{
				Log.WarnLimited("updateFixQualityFromOgnDevice() got short packetlen={0}", data.Length);
				return;
			}

			FirmwareMajorVersion = data[1];
			FirmwareMinorVersion = data[2];
			byte fixStatus = data[3];

			switch ((char)fixStatus)
			{
			case '1':	OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "[normal]");
				break;
			case '2':	OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "fix-normal-waas");
				break;
			case '0':	OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.nofix, "no-fix-encountered-nexradengine");
				break;
			default:	Log.WarnLimited("updateFixQualityFromOgnDevice() got fix={0} from packetlen={1}", fixStatus, data.Length);
				break;
			}
		}


		/// <summary>
		/// FirstHeartbeat still holding MinimumValue means no heartbeat yet, so it is set only once
		/// per Stats object.
		/// </summary>
		public void OnHeartbeatReceived()
		{
			++Stats.HeartbeatCount;
			Stats.Heartbeat = Time.ApplicationTime;
			if (Stats.FirstHeartbeat.Milliseconds == Time.MinimumValue.Milliseconds)
			{ Stats.FirstHeartbeat = Stats.Heartbeat; }
		}



		/// <summary>
		/// Passes the ownship position to GPS only when the location is valid, fix quality is at
		/// least fix, the user allows receiver GPS and demo mode is off.
		/// </summary>
		public void OnOwnshipUpdated()
		{
			if (!OwnshipReport.Current.Location.IsValid) { return; }

			// A default (unset) fix quality with a valid altitude is promoted to fix, so such a
			// report can still pass the fix check below.
			if (OwnshipReport.Current.FixQuality == default(OwnshipReport.FixQualityENUM))
			{
				if (OwnshipReport.Current.Altitude.IsValid)
				{ OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "adsbDevice-IsNormal-LowAlt"); }
			}

			++Stats._ownshipUpdates;
			// Relies on the enum order: any quality whose value is below fix stops here after the
			// update count.
			if ((int)OwnshipReport.FixQualityENUM.fix > (int)OwnshipReport.Current.FixQuality) { return; }
			if (!AppState.AppSettings.UseADSBGpsIfAvailable || GPS.Instance.InDemoMode) { return; }
			Altitude alt = OwnshipReport.Current.Altitude;

			bool isWaas = OwnshipReport.Current.FixQuality == OwnshipReport.FixQualityENUM.waas;
			Speed? adsbSpeed;
			if (OwnshipReport.Current.IsHorizontalVelocityAvailable)
			{
				adsbSpeed = Speed.FromKnots((int)OwnshipReport.Current.HorizontalVelocityKnots);
			}
			else
			{
				adsbSpeed = Speed.FromKnots((int)OwnshipReport.Current.HorizontalVelocityKnots);
				Log.WarnLimited(StringTable.Lookup(311319), adsbSpeed, ConnectedAdsbType, AppState.AppSettings.SelectedWifiDevice);
			}


			// 4095 knots (0xFFF) is passed to GPS as no speed.
			if (adsbSpeed.Value.Knots == 4095)
			{ adsbSpeed = null; } //4095 knots = 0xFFF

			GPS.Instance.RegisterUpdate(OwnshipReport.Current.Location,
										alt,
										adsbSpeed,
										OwnshipReport.Current.Heading,
										isWaas,
										StringTable.Lookup(173177));

			// Horizontal accuracy is 2.0 with WAAS and 6.0 otherwise.
			GPS.Instance.SetHorizontalAccuracy(isWaas ? 2.0 : 6.0, StringTable.Lookup(173177));
			GPS.Instance.AdsbPositionActive = true;
		}


		/// <summary>
		/// Both NEXRAD handlers keep one image in progress per kind. The first non-empty block sets
		/// its preparation time, and each block is stored by block number, so a resent block
		/// replaces the older copy. A null block, which this code treats as corrupt, is only
		/// logged, but the last-message time is still updated and keeps the image open.
		/// </summary>
		private void processNexradConus(byte[] frame)
		{
			int hour, minute;
			NexradBlock nexradConusBlock = NexradBlock.Deserialize(true, frame, out hour, out minute);
			Stats._nexradMsgCount++;

			if (_currentNexradConusImage == null) { _currentNexradConusImage = new NexradImageData(); }
			if (nexradConusBlock != null)
			{
				// Only the first non-empty block sets the time; later blocks for the same image
				// keep it.
				if (false == nexradConusBlock.IsEmpty && _currentNexradConusImage.WasTimeSet == false)
				{
					_currentNexradConusImage.SetPreparationTime(true, hour, minute);
				}

				// Blocks are written under a lock on the collection since published images are
				// read by other threads.
				Lock.Execute(_currentNexradConusImage.Blocks, "ConusImage", delegate
				{
					_currentNexradConusImage.Blocks[nexradConusBlock.Identifier.BlockNumber] = nexradConusBlock;
				});
			}
			else
			{ Log.WarnLimited("processNexradConus() received corrupt-nexrad-block: len={0}", frame.Length); }


			_nexradConusLastMsg = Time.ApplicationTime;
			// The first-message time is kept only until the image is published or discarded, when
			// ParseAdsbMessages sets it back to null.
			if (!_nexradConusFirstMsg.HasValue) { _nexradConusFirstMsg = Time.ApplicationTime; }
		}

		/// <summary>
		/// Same flow as processNexradConus with the regional flag passed to Deserialize and
		/// SetPreparationTime.
		/// </summary>
		private void processNexradRegional(byte[] frame)
		{
			int hour, minute;
			NexradBlock nexradRegionalBlock = NexradBlock.Deserialize(false, frame, out hour, out minute);
			Stats._nexradMsgCount++;

			if (_currentNexradRegionalImage == null) { _currentNexradRegionalImage = new NexradImageData(); }
			if (nexradRegionalBlock != null)
			{
				if (false == nexradRegionalBlock.IsEmpty && _currentNexradRegionalImage.WasTimeSet == false)
				{
					_currentNexradRegionalImage.SetPreparationTime(false, hour, minute);
				}

				Lock.Execute(_currentNexradRegionalImage.Blocks, "RegionalImage", delegate
				{
					_currentNexradRegionalImage.Blocks[nexradRegionalBlock.Identifier.BlockNumber] = nexradRegionalBlock;
				});
			}
			else
			{ Log.WarnLimited("processNexradRegional() received corrupt-nexrad-block: len={0}", frame.Length); }


			_nexradRegionalLastMsg = Time.ApplicationTime;
			if (!_nexradRegionalFirstMsg.HasValue) { _nexradRegionalFirstMsg = Time.ApplicationTime; }
		}


		/// <summary>
		/// Returns true when a read was processed and false when there was nothing to do. Order
		/// matters: read, rate, recording, shutdown check, NMEA shortcut, gap watchdog, parsing,
		/// NEXRAD publishing, message dispatch, then the timed weather save.
		/// </summary>
		private bool ParseAdsbMessages()
		{
			if (AppState.MapEventRouter.DemoMode)
			{
				_timeOfLastBytesReceived = Time.ApplicationTime;
				return false;
			}

			// A SmartSerialPort with nothing waiting causes a 20 ms sleep instead of a read,
			// keeping the loop from spinning.
			if (SerialPort is SmartSerialPort && SerialPort.BytesToRead() <= 0)
			{
				Thread.Sleep(20);
				return false;
			}


			byte[] received;
			if (Playback != null)
			{
				// When playback runs out it is set to null and live reading resumes on the next
				// cycle; the bytes from this final read are still processed.
				if (!Playback.ReadBytes(out received))
				{
					Playback = null;
					AppState.MapEventRouter.MessageView.AddMessage(10, "Playback loop finished");
				}
			}
			else
			{ received = SerialPort.ReadExistingBytes(); if (received == null) { Thread.Sleep(20); return false; } }


			Stats.TotalBytesRead += received.Length;
			Time currentTime = Time.ApplicationTime;
			if (received.Length > 0) { TimeOfLastDataRead = currentTime; }



			/// <summary>
			/// Update 1x only when greater than 2.0 seconds
			/// </summary>
			if (currentTime > _timeOfUpdateNextBpsToOwnshipPFD)
			{
				// Rate over the last interval: 9600 bytes in 2000 ms gives 1000 × 9600 / 2001 =
				// 4797 bytes per second; the + 1 keeps the divisor above zero, and the first pass
				// measures from time zero.
				var shortNumOfBytesRead = Stats.TotalBytesRead - _totalBytesReadDuringShortIntervalForBpsUpdate;
				_totalBytesReadDuringShortIntervalForBpsUpdate = Stats.TotalBytesRead;
				int shortIntervalInMillis = 1 + (int)(currentTime.Milliseconds - _shortIntervalForBpsUpdate.Milliseconds);
				_shortIntervalForBpsUpdate = currentTime;
				Stats.CurrentBps = 1000 * shortNumOfBytesRead / shortIntervalInMillis;
				_timeOfUpdateNextBpsToOwnshipPFD = currentTime + Time.FromSeconds(2);
			}


			// Logging starts lazily on the first non-empty read after it is enabled; every
			// non-empty read is then written to the recorder.
			if (IsRawDataLoggingEnabled)
			{ if (received.Length != 0) { if (!HasRawDataLoggingStarted) { StartAdsbLoggerNow(); } if (Recorder != null) { Recorder.RecordBytes(received); } } }


			if (AppState.MapEventRouter.IsShuttingDown) { return false; }


			// Only sets the flag when it has lapsed, so the 60 s window restarts from the first
			// bytes after it expires.
			if (!IsTransmissionActive && received != null && received.Length > 0) { IsTransmissionActive = true; }


			if (_isAdsbNmeaFeedActive) { parseAdsbNmeaMessage(received); return true; }

			// Gap watchdog, active once bytes have been seen: data after over 5 s of silence logs
			// a resume; an empty read first logs at over 5 s and marks the feed overdue; once
			// overdue, over 23 s of silence resets the timer and schedules restartIfStillNoData 7
			// s later.
			if (_timeOfLastBytesReceived.Milliseconds > 0)
			{
				Time elapsed = currentTime - _timeOfLastBytesReceived;
				bool isLongDelay = elapsed.Milliseconds > 5000;
				if (received.Length != 0)
				{
					if (isLongDelay) { Log.Warn("nmea-feed-resuming-after? {0}", elapsed); }
					_isDataOverdue = false;
				}
				else if (!_isDataOverdue && elapsed.Milliseconds > 5000)
				{
					_isDataOverdue = true;
					Log.Warn("nmea-feed-started-since?  {0}", elapsed);
				}
				else if (elapsed.Milliseconds > 23000)
				{
					Log.Info("nmea-feed-paused.");
					_timeOfLastBytesReceived = Time.ApplicationTime;
					// Resetting the timer above keeps this from rescheduling every cycle and gives
					// restartIfStillNoData a fresh start to measure from.
					Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(7), restartIfStillNoData);
				}
			}

			// Updated after the watchdog so the checks above see the gap as it was before this
			// read.
			if (received != null && received.Length > 0) { _timeOfLastBytesReceived = currentTime; }


			// Parse returns every complete message gathered so far, including leftovers from
			// earlier reads.
			if (SerialPort != null) { _parser.Consume(received, received.Length); }
			IList<byte[]> data = _parser.Parse();
			if (data.Count == 0)
			{
				_dataCount += received.Length;
				// After more than 2000 bytes without one parsed message, only the latest read is
				// scanned for the NMEA marker; on a match every later read goes to
				// parseAdsbNmeaMessage.
				if (_dataCount > 2000)
				{
					if (!_isAdsbNmeaFeedActive)
					{
						_isAdsbNmeaFeedActive = hasEndOfMessageSequenceFound(received);
						if (_isAdsbNmeaFeedActive)
						{ Log.Warn("found-bad-transmission"); }
					}
				}
			}
			else { _dataCount = 0; }


			// Live data needs 10 s without blocks to close an image; at 3× playback it is 15000 /
			// 3 = 5000 ms, and the first image also needs its blocks to span six quiet periods.
			int nexradQuietMillis = (Playback == null) ? 10000 : (int)(15000f / Playback.PlaybackSpeed);
			int nexradSilentMax = nexradQuietMillis * 6;
			if (_currentNexradRegionalImage != null && _currentNexradRegionalImage.Blocks.Count > 0 && Time.ApplicationTime.Milliseconds - _nexradRegionalLastMsg.Milliseconds > nexradQuietMillis)
			{
				// The first image of each kind is published only if more than six quiet periods
				// passed since its first block; otherwise it is dropped and the next one is used.
				if (!_isFirstNexradRegionalFrame ||
					(Time.ApplicationTime.Milliseconds - _nexradRegionalFirstMsg.Value.Milliseconds) > nexradSilentMax)
				{
					Stats._nexradFrameCount_REGIONAL++; Log.Info("NexradRegional: frame={0}, block-count={1},nexrad-msgs-remaining={2}",
						Stats._nexradFrameCount_REGIONAL, _currentNexradRegionalImage.Blocks.Count, Stats._nexradMsgCount);
					if (_handler_NexradBlocksUpdated != null)
					{ _handler_NexradBlocksUpdated.Invoke(_currentNexradRegionalImage); }
				}

				// Cleared whether published or dropped, so the next block starts a new image.
				_currentNexradRegionalImage = null;
				_nexradRegionalFirstMsg = null;
				_isFirstNexradRegionalFrame = false;
			}

			if (_currentNexradConusImage != null && _currentNexradConusImage.Blocks.Count > 0 && Time.ApplicationTime.Milliseconds - _nexradConusLastMsg.Milliseconds > nexradQuietMillis)
			{
				if (!_isFirstNexradConusFrame || (Time.ApplicationTime.Milliseconds - _nexradConusFirstMsg.Value.Milliseconds) > nexradSilentMax)
				{
					Stats._nexradFrameCount_CONUS++; Log.Info("NexradConus: frame={0}, block-count={1},nexrad-msgs-remaining={2}",
						Stats._nexradFrameCount_CONUS, _currentNexradConusImage.Blocks.Count, Stats._nexradMsgCount);
					if (_handler_ConusBlocksUpdated != null) { _handler_ConusBlocksUpdated.Invoke(_currentNexradConusImage); }
				}

				_currentNexradConusImage = null;
				_nexradConusFirstMsg = null;
				_isFirstNexradConusFrame = false;
			}




			// When the read was empty and no playback runs, a 10 ms sleep keeps the loop from
			// spinning on a quiet device.
			Stats._totalMessageCount += data.Count;
			if (received.Length == 0)
			{ if (Playback == null) { Thread.Sleep(10); } }


			foreach (byte[] aircraftMsgData in data)
			{
				++Stats.MessagesReceived;
				if (aircraftMsgData == null || aircraftMsgData.Length == 0) { continue; }
				// The first byte selects the message type; null or empty messages count as
				// received but are skipped.
				MessageType msgType = (MessageType)aircraftMsgData[0];
				int messageTypeCount = 0;
				s_MessageCounts.TryGetValue(msgType, out messageTypeCount);
				s_MessageCounts[msgType] = ++messageTypeCount;

				// The default message type is treated as a heartbeat and does not update
				// TimeOfLastNonHeartbeatMsg.
				if (msgType == default(MessageType))
				{
					OnHeartbeatReceived();
					continue;
				}

				TimeOfLastNonHeartbeatMsg = Time.ApplicationTime;

				if (msgType == MessageType.TrafficReport)
				{
					if (TrafficReport.Deserialize(aircraftMsgData) != null)
					{
						Stats._lastTraffic = Time.ApplicationTime;
						Stats._trafficUpdates += 1;
					}
				}
				else if (msgType == MessageType.UplinkData)
				{
					processUplink(aircraftMsgData);
				}
				else if (msgType == MessageType.ClarityAHRS || msgType == MessageType.DualXGPS190AHRS)
				{
					Stats._ahrsUpdates += 1;
					AHRSReceived.Invoke(msgType, aircraftMsgData);
				}
				else if (msgType == MessageType.ClarityStatus)
				{
					if (aircraftMsgData.Length < 5) { continue; }
					// Bits 4–5 of byte 4 choose fix or none and bits 2–3 the mode: 0x24 gives 2
					// and 1, so WAAS; 0x20 gives 2 and 0, so plain fix; anything below 2 in bits
					// 4–5 means no fix.
					int mhzROE = (aircraftMsgData[4] >> 4) & 3;
					int mode = (aircraftMsgData[4] >> 2) & 3;
					if (mhzROE > 1)
					{
						if (mode == 1)
						{ OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "stratus-ws"); }
						else
						{ OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "stratus-ws"); }
					}
					else
					{ OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.nofix, "stratus-ws"); }

					ConnectedAdsbType = Wifi.Brand.Clarity;
				}
				else if (msgType == MessageType.LEVILdataViaSkyradar)
				{
					Stats._ahrsUpdates++;
					_handler_LEVILDataReceived.Invoke(aircraftMsgData);
				}
				else if (msgType == MessageType.iLEVILData)
				{
					Stats._ahrsUpdates++;
					_handler_iLEVILDataReceived.Invoke(aircraftMsgData);
				}
				else if (msgType == MessageType.ExtendedSquitterMessage)
				{
					TrafficReport.DeserializeRawSquitter(aircraftMsgData);
					Stats._lastTraffic = Time.ApplicationTime;
					Stats._trafficUpdates += 1;
				}
				else if (msgType == MessageType.SkyGuardTWX)
				{
					_handler_SkyGuardTwxDataReceived.Invoke(aircraftMsgData);
					_handler_SkyGuardStatusMessageReceived.Invoke(aircraftMsgData);
					ConnectedAdsbType = Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver;
				}
				else if (msgType == MessageType.SkyGuardTWXACK)
				{
					_handler_SkyGuardTwxACKReceived.Invoke(aircraftMsgData);
				}
				else if (msgType == MessageType.StatusMessage)
				{
					if (ConnectedAdsbType != Wifi.Brand.Stratux)
					{
						if (aircraftMsgData.Length == 12 && aircraftMsgData[1] == 1 && ConnectedAdsbType != Wifi.Brand.Stratux)
						{
							Stats._ahrsUpdates += 1;
							AHRSReceived.Invoke(msgType, aircraftMsgData);
						}
						else
						{
							if (aircraftMsgData.Length == 39 && aircraftMsgData[1] == 0) { continue; }
							updateFixQualityFromOgnDevice(aircraftMsgData);
						}
					}
				}
				else if (msgType == MessageType.OwnshipReport)
				{
					if (GPS.Instance != null)
					{
						OwnshipReport.Deserialize(aircraftMsgData);
						OnOwnshipUpdated();
					}
				}
				else if (msgType == MessageType.OwnshipGeometricAltitude)
				{
					OwnshipReport.DeserializeGA(aircraftMsgData);
				}
				else if (msgType == MessageType.NavWorxStatus)
				{
					if (aircraftMsgData.Length < 33) { continue; }
					// Bytes 13–15 form a little-endian value with byte 32 OR'ed into the low bits:
					// 0xE8, 0x03, 0x00 with byte 32 zero gives 1000 ft; bit 0 of byte 3 then picks
					// WAAS over plain fix.
					int legacyAlt = aircraftMsgData[13] | (aircraftMsgData[14] << 8) | (aircraftMsgData[15] << 16) | aircraftMsgData[32];
					if (legacyAlt > -200 && legacyAlt < 100000)
					{
						OwnshipReport.Current.Altitude = Altitude.FromFeet(legacyAlt);
						if ((aircraftMsgData[3] & 0x01) == 1)
						{ OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "normal-50-altitude-value"); }
						else
						{ OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "normal-50-altitude-value"); }
					}
					else
					{ OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.nofix, "normal-50-altitude-value"); }

					ConnectedAdsbType = Wifi.Brand.NavWorx;
				}
				else if (msgType == MessageType.PathfinderStatus)
				{
					if (aircraftMsgData.Length < 3) { continue; }
					if (aircraftMsgData[2] == 1)
					{
						if (aircraftMsgData.Length < 10) { continue; }
						ConnectedAdsbType = Wifi.Brand.Pathfinder;
						// The array is given byte 6 then byte 5, so on a little-endian machine
						// byte 5 is the high byte: 0x00 and 0x03 give version 3.
						FirmwareMajorVersion = System.BitConverter.ToInt16(new byte[] { aircraftMsgData[6], aircraftMsgData[5] }, 0);
						BatteryPercent = aircraftMsgData[8];
						byte status = aircraftMsgData[9];
						// Byte 9 status 0 means not charging, 2 or 3 charging, and any other value
						// unknown.
						if (0 == status)
						{ BatteryChargeStatus = BatteryChargeEnum.NotCharging; }
						else if (2 == status || 3 == status)
						{ BatteryChargeStatus = BatteryChargeEnum.Charging; }
						else
						{ BatteryChargeStatus = BatteryChargeEnum.Unknown; }
					}
					else if (aircraftMsgData[2] == 2)
					{
						Stats._ahrsUpdates++;
						PathfinderAHRSReceived.Invoke(aircraftMsgData);
					}
				}
				else if (msgType == MessageType.StratuxStatus)
				{
					if (aircraftMsgData.Length >= 29 && aircraftMsgData[1] == 'X')
					{
						Wifi.Brand currentUnit = ConnectedAdsbType;
						// A Stratux status only changes the type when none is known yet or it is
						// auto-detect; another detected brand is kept and no fix quality is set.
						if (currentUnit != Wifi.Brand.Stratux && (currentUnit == Wifi.Brand.AutoDetect || currentUnit == Wifi.Brand.UnknownType))
						{
							Log.WarnLimited("Using Stratux instead of {0} for StratuxStatus message", currentUnit);
							currentUnit = Wifi.Brand.Stratux;
							ConnectedAdsbType = currentUnit;
						}

						if (currentUnit == Wifi.Brand.Stratux)
						{
							// The low two bits of byte 13 give 2 for WAAS, 1 for fix and anything
							// else for unknown.
							switch (aircraftMsgData[13] & 3)
							{
								case 2: OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "default-channel"); break;
								case 1: OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "default-channel"); break;
								default: OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.unknown, "default-channel"); break;
							}
						}
					}
				}
				else if ((int)ConnectedAdsbType <= 0 && msgType == MessageType.Stratus3Status && aircraftMsgData.Length == 34)
				{
					// Needs all of: no positive brand value, exactly 34 bytes, byte 1 zero, byte 2
					// non-zero and the active port 4000.
					if (aircraftMsgData[1] == 0 && aircraftMsgData[2] != 0 && ActivePortNumber == 4000)
					{
						ConnectedAdsbType = Wifi.Brand.StratusIII;
					}
				}
			}



			// Runs at most every 30 s by wall clock and writes only sets flagged as changed,
			// clearing each flag after its write.
			if (Time.Now > _nextWeatherSaveTime)
			{
				if (_TafsWereUpdated)
				{
					writeToFileSystem(Constants.DataDir + StringTable.Lookup(312968), Tafs);
					_TafsWereUpdated = false;
				}
				if (_PirepsWereUpdated)
				{
					writeToFileSystem(Constants.DataDir + StringTable.Lookup(312981), Pireps);
					_PirepsWereUpdated = false;
				}
				if (_WindsWereUpdated)
				{
					writeToFileSystem(Constants.DataDir + StringTable.Lookup(313060), Winds);
					_WindsWereUpdated = false;
				}

				if (_MetarsWereUpdated) { writeToFileSystem(Constants.DataDir + StringTable.Lookup(313017), Metars); _MetarsWereUpdated = false; }

				_nextWeatherSaveTime = Time.Now.AddSeconds(30);
			}
			return true;
		}

		/// <summary>
		/// Records ground stations and frame statistics, then routes each data frame by product id
		/// to NEXRAD, weather text or NOTAM handling.
		/// </summary>
		private void processUplink(byte[] aircraftMsgData)
		{
			uint payloadLength;
			lorriRo.Adsb.Messages.UplinkReport uplink = lorriRo.Adsb.Messages.UplinkReport.Deserialize(aircraftMsgData, out payloadLength);
			// Bytes beyond the payload length are counted as empty; for a 400-byte message with a
			// 300-byte payload that is 100.
			Stats.FrameBytesEmpty = (int)(aircraftMsgData.Length - (long)payloadLength);
			Stats.TotalFrameBytes += aircraftMsgData.Length;

			Coordinate groundStation = uplink.GroundStationLocation;
			Time expiry;
			// A new valid station gets a deadline 10 s ahead; a known one is renewed only after
			// its deadline passed, so it is rewritten at most every 10 s.
			if (groundStation.IsValid && !GroundStationLocations.ContainsKey(uplink.GroundStationLocation))
			{
				Log.Info(StringTable.Lookup(314442), GroundStationLocations.Count, uplink.GroundStationLocation);
				GroundStationLocations.Add(uplink.GroundStationLocation, Time.ApplicationTime + Time.FromSeconds(10));
			}
			else if (GroundStationLocations.TryGetValue(uplink.GroundStationLocation, out expiry))
			{
				if (Time.ApplicationTime > expiry)
				{ GroundStationLocations[uplink.GroundStationLocation] = Time.ApplicationTime + Time.FromSeconds(10); }
			}

			if (uplink.DataFrames.Count == 0) { Stats.FramesEmpty++; }

			foreach (byte[] frame in uplink.DataFrames)
			{
				Stats.FramesReceived++;
				FrameType frameType = InfoFrame.GetFrameType(frame);
				ProductId productId = InfoFrame.GetProductId(frame);

				if (productId == ProductId._ERROR)
				{
					Log.WarnLimited(StringTable.Lookup(314532), frame.Length);
					Stats.BadMessages++;
					continue;
				}

				// Only frames of the default frame type are decoded; others are counted as
				// received and skipped.
				if (frameType != default(FrameType)) { continue; }

				if (productId == ProductId.Nexrad)
				{ processNexradRegional(frame); }
				else if (productId == ProductId.NexradConus)
				{ processNexradConus(frame); }
				else if (productId == ProductId.Dlac)
				{
					// The first 6 bytes of a text frame are skipped before decoding; the text goes
					// to processDlacText and then to DlacReceived subscribers.
					string text = Dlac.Decode(frame, 6, frame.Length - 6);
					processDlacText(text);
					_handler_DlacReceived.Invoke(text);
				}
				else if (productId == ProductId.NOTAM || productId == ProductId.AIRMET || productId == ProductId.SIGMET || productId == ProductId.SUA)
				{
					try
					{
						// One frame can hold a chain of NOTAMs linked by NextNOTAM; each adds to
						// NOTAMCount and TFRs also to TfrUpdates. An exception is logged and only
						// the rest of that frame is skipped.
						for (NOTAM notam = NOTAM.AdsbParser.Decode(frame, 0, frame.Length, productId); notam != null; notam = notam.NextNOTAM)
						{
							Stats.NOTAMCount++;
							if (notam.IsTFR) { Stats.TfrUpdates++; }
						}
					}
					catch (Exception ex)
					{
						Log.Warn(StringTable.Lookup(315196), productId, frame.Length, ex);
					}
				}
			}
		}

		/// <summary>
		/// The weather timers are moved before the length check, so even a short rejected text
		/// counts as weather activity.
		/// </summary>
		private void processDlacText(string text)
		{
			_lastNoWx = Time.ApplicationTime + Time.FromMinutes(3);
			_lastWx = Time.ApplicationTime + Time.FromMinutes(10);

			if (text.Length < 10)
			{
				Log.WarnLimited(StringTable.Lookup(314945), text.Length, text);
				return;
			}

			if (text.StartsWith(StringTable.Lookup(169193)))
			{
				string id = text.Substring(4, 4).Trim();
				Stats._lastTafs = Time.ApplicationTime;
				// TAF, winds and METAR texts notify the weather controller and mark the set for
				// saving only when AddOrUpdateIfChanged reports a change; the last-seen time is
				// set either way.
				if (!Tafs.AddOrUpdateIfChanged(id, text)) { return; }

				Stats.TafUpdates++;
				_weatherController.TafUpdate(id, text);
				_TafsWereUpdated = true;
				return;
			}

			if (text.StartsWith(StringTable.Lookup(230584)))
			{
				Stats.PirepUpdates++;
				string id = text.Substring(6, 4).Trim();
				Stats._lastPirep = Time.ApplicationTime;
				_PirepsWereUpdated = true;
				// PIREPs are stored with AddOrUpdate and always counted and marked for saving,
				// with no change check.
				Pireps.AddOrUpdate(id, text);
				return;
			}

			if (text.StartsWith(StringTable.Lookup(315056)))
			{
				string id = text.Substring(6, 4).Trim();
				Stats._lastWinds = Time.ApplicationTime;
				if (!Winds.AddOrUpdateIfChanged(id, text)) { return; }

				Stats.WindUpdates++;
				_weatherController.WindsAloftUpdate(id, text);
				_WindsWereUpdated = true;
				return;
			}

			// METAR texts are accepted under either of two prefixes; any text matching none of the
			// prefixes is ignored.
			if (!text.StartsWith(StringTable.Lookup(169730)) && !text.StartsWith(StringTable.Lookup(315062))) { return; }

			string metarId = text.Substring(6, 4).Trim();
			Stats._lastMetar = Time.ApplicationTime;
			if (!Metars.AddOrUpdateIfChanged(metarId, text)) { return; }

			Stats.MetarUpdates++;
			_weatherController.MetarUpdate(metarId, text);
			_MetarsWereUpdated = true;
		}

		/// <summary>
		/// Overwrites filenameRoot + ".bin", the same name _TryLoadNamedSetFromDisk reads, so saved
		/// sets load again on the next Initialize if they are still young enough.
		/// </summary>
		private void writeToFileSystem(string filenameRoot, StringDictionary sdWX)
		{
			using (FileStream fs = new FileStream(filenameRoot + ".bin", FileMode.Create, FileAccess.Write, FileShare.None, 10000))
			{
				BinaryWriter sw = new BinaryWriter(fs);
				sdWX.BinSerialize(sw);
			}
		}

		/// <summary>
		/// The newest of heartbeat, regional NEXRAD, the four weather times and traffic; each
		/// starts at MinimumValue, so with no data the result is MinimumValue.
		/// </summary>
		public Time GetLastMessageDateTime()
		{
			Time last = Stats.Heartbeat;
			if (_nexradRegionalLastMsg > last) { last = _nexradRegionalLastMsg; }

			if (Stats._lastPirep > last) { last = Stats._lastPirep; }
			if (Stats._lastMetar > last) { last = Stats._lastMetar; }
			if (Stats._lastTafs > last) { last = Stats._lastTafs; }
			if (Stats._lastWinds > last) { last = Stats._lastWinds; }

			if (Stats._lastTraffic > last) { last = Stats._lastTraffic; }
			return last;
		}
		/// <summary>
		/// Same as GetLastMessageDateTime without heartbeat and traffic, so it reflects uplink
		/// content only.
		/// </summary>
		public Time GetLastTowerMessageDateTime()
		{
			Time last = _nexradRegionalLastMsg;
			if (Stats._lastPirep > last) { last = Stats._lastPirep; }
			if (Stats._lastMetar > last) { last = Stats._lastMetar; }
			if (Stats._lastTafs > last) { last = Stats._lastTafs; }
			if (Stats._lastWinds > last) { last = Stats._lastWinds; }
			return last;
		}

		/// <summary>
		/// Builds a compact multi-line status for the periodic log: feed state, tower freshness,
		/// last regional NEXRAD time, weather, traffic and CRC counts, and optional AHRS and
		/// exception lines.
		/// </summary>
		public string GetStatusText_Short()
		{
			var sb = new StringBuilder();

			Time latestTowerMessage = GetLastTowerMessageDateTime();
			Time elapsed = Time.ApplicationTime - latestTowerMessage;

			// Data counts as flowing if any bytes arrived in the last 15 s; the second flag checks
			// 15 s since a message other than a heartbeat.
			bool isDataFlowing = (Time.ApplicationTime - TimeOfLastDataRead).Milliseconds < 15000;
			bool isHeartbeatRetention = (Time.ApplicationTime - TimeOfLastNonHeartbeatMsg).Milliseconds < 15000;

			if (GPS.Instance.IsAdsbNmeaActive) { sb.AppendLine("1000"); }
			else
			{
				if (isDataFlowing)
				{ sb.AppendLine(isHeartbeatRetention ? "4010" + TowerCount + "1020" : "4011" + TowerCount + "1022"); }
				else { sb.AppendLine("4012"); }

				// Tower age picks one of three lines: under 30 s, under 5 minutes with whole
				// seconds inserted (45 s gives "1620451630"), or older.
				if (elapsed.Milliseconds < 30000) { sb.AppendLine("1621"); }
				else if (elapsed.Milliseconds < 300000) { sb.AppendLine("1620" + ((int)(elapsed.Milliseconds / 1000)).ToString() + "1630"); }
				else { sb.AppendLine("1622"); }
			}



			sb.Append("1040");
			if (_nexradRegionalLastMsg > Time.MinimumValue)
			{ sb.AppendLine(_nexradRegionalLastMsg.ToDateTime().ToLongTimeString()); }
			else
			{ sb.AppendLine("330"); }

			sb.Append("1634");

			sb.Append(Stats.PirepUpdates.ToString() + "365");
			sb.Append(Stats.MetarUpdates.ToString() + "365");
			sb.Append(Stats.TafUpdates.ToString() + "365");
			sb.AppendLine(Stats.WindUpdates.ToString());
			sb.Append(StringTable.Lookup(313825));
			sb.Append(Traffic.Count.ToString() + "365" + TrafficLayer.LastNumberOfRenderAircrafts + "146");
			// The + 1 keeps the divisor positive when nothing was received: 3 bad of 299 messages
			// gives 300 / 300 = 1.0.
			double badCrcPercent = Math.Round(100 * Stats.BadCRC / (Stats.MessagesReceived + 1d), 1);
			sb.Append(badCrcPercent + StringTable.Lookup(313822) + Stats.MessagesReceived + "146");
			sb.Append(Stats._trafficUpdates + "365");
			sb.Append(Stats._ownshipUpdates + "365");
			sb.AppendLine(Stats.HeartbeatCount.ToString());
			sb.Append("648");
			sb.Append(Stats._nexradMsgCount.ToString() + "365");
			sb.AppendLine(Stats._nexradFrameCount_REGIONAL + "929" + Stats._nexradFrameCount_CONUS + "368" + Stats.FramesEmpty + "360");

			if (Stats._ahrsUpdates > 0)
			{
				sb.Append("808");
				sb.AppendLine(Stats._ahrsUpdates.ToString());
			}

			if (Stats.ExceptionCount > 0)
			{
				sb.Append("848/the-last-adsb-exception-was-");
				sb.AppendLine(Stats.ExceptionCount.ToString());
			}

			return sb.ToString();
		}

		/// <summary>
		/// Longer status for display; besides the short text's content it adds battery, firmware,
		/// NOTAM counts, byte rate and CRC figures. It also moves _badCRCBeforeFec, so each call's
		/// delta counts only bad CRCs since the previous call.
		/// </summary>
		public string GetStatusText()
		{
			var sb = new StringBuilder();

			Time latestTowerMessage = GetLastTowerMessageDateTime();
			Time elapsed = Time.ApplicationTime - latestTowerMessage;

			bool isDataFlowing = (Time.ApplicationTime - TimeOfLastDataRead).Milliseconds < 15000;
			bool isHeartbeatRetention = (Time.ApplicationTime - TimeOfLastNonHeartbeatMsg).Milliseconds < 15000;

			if (GPS.Instance.IsAdsbNmeaActive) { sb.AppendLine("1000"); }
			else
			{
				if (isDataFlowing)
				{ sb.AppendLine(isHeartbeatRetention ? "4010" + TowerCount + "1020" : "4011" + TowerCount + "1022"); }
				else { sb.AppendLine("4012"); }

				if (elapsed.Milliseconds < 30000) { sb.AppendLine("1621"); }
				else if (elapsed.Milliseconds < 300000) { sb.AppendLine("1620" + ((int)(elapsed.Milliseconds / 1000)).ToString() + "1630"); }
				else { sb.AppendLine("1622"); }
			}

			// Battery and firmware lines appear only after a status message has set them, since
			// both start at zero.
			if (BatteryPercent > 0)
			{
				sb.Append("1649" + BatteryPercent.ToString() + "55");
				if (BatteryChargeStatus == BatteryChargeEnum.Charging)
				{ sb.AppendLine("1638"); }
				else if (BatteryChargeStatus == BatteryChargeEnum.NotCharging)
				{ sb.AppendLine("1639"); }
				else { sb.AppendLine(""); }
			}
			if (FirmwareMajorVersion > 0 || FirmwareMinorVersion > 0) { sb.AppendLine("1610" + FirmwareMajorVersion.ToString() + "53" + FirmwareMinorVersion.ToString()); }
			sb.Append("1016");
			if (_nexradRegionalLastMsg > Time.MinimumValue)
			{ sb.AppendLine(_nexradRegionalLastMsg.ToDateTime().ToLongTimeString()); }
			else
			{ sb.AppendLine("330"); }

			sb.Append("1611");

			sb.AppendLine(Stats.PirepUpdates + "365" + NOTAM.AdsbParser.TFRUpdates + "365" + Stats.NOTAMCount + "365" + NOTAM.AdsbParser.MetUpdates);
			sb.Append("798");
			sb.AppendLine(Stats.MetarUpdates + "365" + Stats.TafUpdates + "365" + Stats.WindUpdates);
			sb.Append("1613");
			sb.Append(Traffic.Count.ToString() + "365" + TrafficLayer.LastNumberOfRenderAircrafts + "365");
			sb.AppendLine(Stats._trafficUpdates.ToString());
			sb.Append("1629/");
			sb.AppendLine(Stats._ownshipUpdates.ToString() + "1621" + Stats.HeartbeatCount.ToString());
			sb.Append("808");
			sb.Append(Stats._nexradMsgCount.ToString() + "365");
			sb.AppendLine(Stats._nexradFrameCount_REGIONAL + "929" + Stats._nexradFrameCount_CONUS + "368" + Stats.FramesEmpty + "360");

			if (Stats._ahrsUpdates > 0)
			{
				sb.Append("806");
				sb.AppendLine(Stats._ahrsUpdates.ToString());
			}

			sb.AppendLine("1745/" + Stats.CurrentBps + "800/sec");

			// The delta is reset on every call; with 10 bad CRCs before and 14 now it shows 4, and
			// the next call shows 0 unless more arrive.
			int badCrcDelta = Stats.BadCRC - _badCRCBeforeFec;
			_badCRCBeforeFec = Stats.BadCRC;
			string delta = badCrcDelta > 0 ? "1642" + badCrcDelta + "1644" : "";

			// Share of bad CRCs among all checked: 5 bad and 95 good gives 5.0; with no good CRCs
			// it shows 0.
			double badPercent = Math.Round(Stats.GoodCRC > 0 ? 100d * Stats.BadCRC / (Stats.BadCRC + Stats.GoodCRC) : 0d, 1);
			sb.Append("1643");

			sb.AppendLine(Stats.BadCRC + "1870" + Stats.GoodCRC + "4835" + badPercent + "5495" + delta);

			if (Stats.ExceptionCount > 0)
			{
				sb.Append("1640");
				sb.AppendLine(Stats.ExceptionCount.ToString());
			}

			return sb.ToString();
		}

		/// <summary>
		/// Plain counters and timestamps updated by the decode thread without locks; Time fields
		/// start at MinimumValue, which the code treats as never seen.
		/// </summary>
		public class ADSBStats
		{
			public int TotalBytesRead;
			public int CurrentBps;
			public int BadCRC;
			public int GoodCRC;
			public int MessagesReceived;
			public int FramesReceived;
			public int FramesEmpty;
			public int FrameBytesEmpty;
			public int TotalFrameBytes;
			public int BadMessages;
			public int PirepUpdates;
			public int TafUpdates;
			public int WindUpdates;
			public int MetarUpdates;
			public int TfrUpdates;
			public int NOTAMCount;
			public int SuccessiveDecodeLoopExceptionCount;
			public int ExceptionCount;
			public int _trafficUpdates;
			public int HeartbeatCount;
			public int _ownshipUpdates;
			public int _ahrsUpdates;
			public int _nexradMsgCount;
			public int _nexradFrameCount_REGIONAL;
			public int _nexradFrameCount_CONUS;
			public int _totalMessageCount;
			public DateTime LastReset = DateTime.Now;
			public Time TimeOfLastDecodeLoopSuccess = Time.MinimumValue;
			public Time FirstHeartbeat = Time.MinimumValue;
			public Time Heartbeat = Time.MinimumValue;
			public string LastException = "";
			public Time _lastPirep = Time.MinimumValue;
			public Time _lastWinds = Time.MinimumValue;
			public Time _lastTafs = Time.MinimumValue;
			public Time _lastMetar = Time.MinimumValue;
			public Time _lastTraffic = Time.MinimumValue;
		}
	}
}
