/*
 * Creates the application's services and connects them, in an order where each object exists
 * before it is handed on. InitializeServices builds the GPS and calls Initialize on it before
 * NmeaOutputController receives it. It stores the weather controller in AppState before the ADS-B
 * device is given it, and shares one AdsbMessageParser between AdsbDevice and AdsbController. Data
 * arriving on the ADS-B device is routed to the gyro and to SkyGuardTWXController through handlers
 * attached here.
 */
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using lorriRo.SerialDevices;

internal class SystemInitializer
{
	/// <summary>
	/// Set by the constructor, so it refers to the most recently constructed instance and stays
	/// null until one is built.
	/// </summary>
	public static SystemInitializer Instance;
	public XmlFileRepository<NmeaOutputPortSettings> NmeaSettingsRepository;
	public AirspaceAlertControl AirspaceAlerts;
	public AdsbMessageParser AdsbParser;
	public lorriRo.Radar.MapLayer RadarMapLayer;
	public NexradLayer NexradOverlay;
	public TrafficLayer TrafficOverlay;
	public GyroController Gyro;
	public GPS GpsSource;
	public AdsbDevice AdsbHardware;
	public AdsbController AdsbSerialController;
	public NmeaOutputController NmeaOutput;
	public NmeaReceiver NmeaInput;
	private readonly string _settingsPath = Constants.UserDir + "NmeaOutputSettings.ini";

	public SystemInitializer()
	{
		Instance = this;
	}

	public void InitializeServices()
	{
		NmeaSettingsRepository = new XmlFileRepository<NmeaOutputPortSettings>(_settingsPath);

		AirspaceAlerts = new AirspaceAlertControl();

		Gyro = new GyroController();

		BootLog.Instance.Add("GPS");
		GpsSource = new GPS();
		GpsSource.Initialize();

		BootLog.Instance.Add("ADS-B");
		AppState.WeatherController = new lorriRo.Weather.Controller(
			Constants.DataDir + "Weather",
			Constants.DataDir + StringTable.Get(88415),
			Constants.DataDir + StringTable.Get(88489));

		AdsbParser = new AdsbMessageParser();
		AdsbHardware = new AdsbDevice();
		AdsbHardware.Initialize(AdsbParser, AppState.WeatherController);

		// These two are assigned rather than added, so each replaces any handler held before,
		// while the lines below add to their events.
		AdsbHardware.AHRSReceived = Gyro.AHRS_Received;
		AdsbHardware.PathfinderAHRSReceived = Gyro.PathfinderAhrsReceived;
		AdsbHardware.LEVILDataReceived += Gyro.LevilAhrsReceived;
		AdsbHardware.iLEVILDataReceived += Gyro.iLevilDataReceived;
		AdsbHardware.SkyGuardTwxDataReceived += SkyGuardTWXController.SkyGuardTwxDataReceived;
		AdsbHardware.SkyGuardTwxACKReceived += SkyGuardTWXController.SkyGuardTwxACKReceived;
		AdsbHardware.SkyGuardStatusMessageReceived += SkyGuardTWXController.StatusMessageReceived;

		AdsbSerialController = new AdsbController(AdsbParser, AdsbHardware);

		NmeaOutput = new NmeaOutputController(GpsSource, NmeaSettingsRepository);
		NmeaInput = new NmeaReceiver();
	}
}
