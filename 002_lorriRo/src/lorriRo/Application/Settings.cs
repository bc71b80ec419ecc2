/*
 * Holds the user's preferences and round-trips them through settings.xml with one XmlSerializer
 * that is created on first use and then reused. Load deserializes the file, or falls back to a new
 * instance when the file is missing or unreadable; OnConstructed then normalizes legacy values,
 * hooks font-size changes to Save and builds the alert settings. Many properties pass straight
 * through to static or platform state, such as volume, font rating, timers, bearings, route
 * colours and distance display. Deserializing therefore pushes those values into the running app,
 * and saving writes whatever that state holds at that moment. Save defers itself until it is
 * called on a background thread after loading has finished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using lorriRo.Alerting;
using lorriRo.Data;
using static lorriRo.Utilities.Geo;
using lorriRo.MapLayers;
using static lorriRo.Utilities;

namespace lorriRo.Application
{
	/// <summary>
	/// User-configurable settings. These are persisted to settings.xml.
	/// </summary>
	[XmlRoot("Settings")]
	public class Settings
	{
		#region Serialization infrastructure

		public const string FileName = "settings.xml";

		private static string filePath;

		/// <summary>
		/// Gets the full pathname for our settings file.
		/// </summary>
		public static string FilePath
		{
			// The path is built once from Constants.UserDir and cached, so a later change to
			// UserDir does not move the settings file.
			get { return filePath ?? (filePath = Constants.UserDir + @"\" + FileName); }
		}

		/// <summary>
		/// Attempts to load the settings from the settings file.
		/// If the file cannot be loaded then a new, default-constructed Settings object is returned.
		/// </summary>
		public static Settings Load()
		{
			// Every failure, from opening the file to deserializing it, is logged and leads to a
			// default instance. A single bad element, such as an unknown enum name or a malformed
			// duration, therefore discards the whole file and not just that value.
			string path = FilePath;
			Settings settings = null;

			try
			{
				if (Paths.FileExists(path))
				{
					using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
					{
						Log.Info("Loading settings from settings file...");
						settings = (Settings) Serializer.Deserialize(file);
						Log.Info("Successfully loaded settings.");
						file.Close();
					}

					// This runs only after a successful deserialize. If Deserialize throws,
					// control jumps to the catch before reaching this line, so the null settings
					// object is never used here.
					settings.LogLayerSettings();
				}
			}
			catch (Exception ex)
			{
				Log.Exceptions.Log("Could not deserialize settings.xml", ex);
			}

			// A new config file has no Font Size Rating, so set it to Large
			if (settings == null)
			{
				// The constructor leaves FontSizeRating unset, so a fresh install gets Large here.
				// Because the property writes FontSizes.Rating, this also changes the global font
				// rating.
				settings = new Settings {FontSizeRating = FontSizeRating.Large};
			}

			return settings;
		}

		private static XmlSerializer serializer;

		public static XmlSerializer Serializer
		{
			get
			{
				if (serializer == null)
				{
					serializer = new XmlSerializer(typeof (Settings));
				}
				return serializer;
			}
		}

		public static bool IsSavingDisabled = false;

		/// <summary>
		/// Persists the settings to the settings file.
		/// </summary>
		public void Save()
		{
			// When the caller is not on a background thread, or the app is still loading, Save
			// hands itself to Platform.Instance.ExecuteOnNextTick and returns. The file is written
			// only by a call that passes both checks. FileMode.Create truncates any existing file
			// before serializing; a failure shows a modal error instead of throwing.
			if (IsSavingDisabled)
				return;

			if (!AppState.IsBackgroundThread || AppCore.IsLoading)
			{
				Platform.Instance.ExecuteOnNextTick(Save);
				return;
			}

			string path = FilePath;

			try
			{
				using (var file = new FileStream(path, FileMode.Create))
				{
					Serializer.Serialize(file, this);
					file.Close();
				}
			}
			catch (Exception)
			{
				iMessageBox.ShowModal(AppState.MainForm,
					"Could not save preferences to file.",
					"Error",
					iMessageBox.Buttons.OK);
			}
		}
		#endregion

		#region Stored settings ////////////////////////////////////////////////

		/// <summary>
		/// This is read by the AltSettingWarningInHg field initializer when an instance is built.
		/// Changing it later affects only Settings objects created afterwards.
		/// </summary>
		public static double DefaultAltSettingsInHg = 0.05;

		public Settings()
		{
			// The constructor runs before the XmlSerializer fills properties, so 2 NM holds only
			// when the file has no VSTDistanceFromAirportNM element.
			VSTDistanceFromAirportNM = 2;
		}

		/// <summary>
		/// Values that older settings files stored here are now kept in the persistent state.
		/// </summary>
		private static PersistentState2 LegacyState
		{
			// The getter loads PersistentState2 on demand, so the migration setters below can
			// write into AppState.DisplayState during deserialization, even before anything else
			// has loaded it.
			get
			{
				if (AppState.DisplayState == null)
				{
					AppState.DisplayState = PersistentState2.Load();
				}
				return AppState.DisplayState;
			}
		}

		/// <summary>
		/// This is a write-only migration property. The getter always returns the DefaultValue, so
		/// the serializer omits the element on save, while a value read from an older file is moved
		/// into the persistent state. For example, "0" is ignored, and text that is not a number is
		/// logged and dropped.
		/// </summary>
		[DefaultValue(null)]
		public string TicksOfLastDataUpdate
		{
			get { return null; }
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					try
					{
						long ticks = long.Parse(value);
						if (ticks != 0)
						{
							LegacyState.TicksOfLastDataUpdate = ticks;
						}
					}
					catch
					{
						Log.Error(StringTable.Lookup(226072), value);
					}
				}
			}
		}

		/// <summary>
		/// Same migration pattern: a non-zero version read from an older file goes to the
		/// persistent state, and 0 matches the default, so nothing is written back.
		/// </summary>
		[DefaultValue(0)]
		public int VersionOfLastDataUpdate
		{
			get { return 0; }
			set
			{
				if (value != 0)
				{
					LegacyState.VersionOfLastDataUpdate = value;
				}
			}
		}

		/// <summary>
		/// The element name is kept as DeviceOrientation so that older files still bind here. Any
		/// non-empty text is forwarded and never written out again.
		/// </summary>
		[DefaultValue("")]
		[XmlElement("DeviceOrientation")]
		public string _deviceOrientationString
		{
			get { return ""; }
			set
			{
				if (value != "")
				{
					LegacyState._deviceOrientationString = value;
				}
			}
		}

		/// <summary>
		/// A non-zero baud rate read from an older file is forwarded. The constant 0 getter keeps
		/// the element out of new files.
		/// </summary>
		[DefaultValue(0)]
		public int GpsBaud
		{
			get { return 0; }
			set
			{
				if (value != 0)
				{
					LegacyState.GpsBaud = value;
				}
			}
		}

		/// <summary>
		/// A non-empty port name read from an older file is forwarded. The constant empty getter
		/// keeps the element out of new files.
		/// </summary>
		[DefaultValue("")]
		public string GpsPort
		{
			get { return ""; }
			set
			{
				if (value != "")
				{
					LegacyState.GpsPort = value;
				}
			}
		}

		/// <summary>
		/// Only the exact lowercase strings "true" and "false" are migrated. Any other text,
		/// including "True", leaves the persistent state untouched.
		/// </summary>
		[DefaultValue("")]
		public string InstallProlific
		{
			get { return ""; }
			set
			{
				if (value == "false")
				{
					LegacyState.InstallProlific = false;
					return;
				}
				if (value == "true")
				{
					LegacyState.InstallProlific = true;
				}
			}
		}

		/// <summary>
		/// Called just after prefs are loaded from file, just after constructed.
		/// </summary>
		public void OnConstructed()
		{
			// GpsBased is no longer accepted as a stored orientation and is mapped to
			// TrackUp. The property setter also pushes the new value to the live map.
			switch (MapOrientation)
			{
				// Assigning through the property, not the field, so that the change also reaches
				// AppState.Map when one exists.
				case Map.OrientationMode.GpsBased:
					MapOrientation = Map.OrientationMode.TrackUp;
					break;
			}

			if (FontSizeRating == FontSizeRating.NotSet)
			{
				// No Font Size Rating is found in config file, so assume we're loading an old one from an old device
				FontSizeRating = FontSizeRating.Large;
			}

			// Every later change to FontSizes raises SizeChanged, which calls Save, so font
			// changes persist without an explicit call. SetInstance returns the instance that is
			// then stored back here, and the loaded elevation-highlight settings are handed to the
			// layer through it.
			FontSizes.SizeChanged += Save;
			ElevationHighlights = ElevationHighlightsLayer.ElevationHighlightsSettings.SetInstance(ElevationHighlights);

			// Setup all alert settings...
			if (Alerts == null)
			{
				// Alerts is XmlIgnore, so it is null after every load. It is rebuilt from the
				// stored collision baseline and then passed through SetAlerts, so the traffic
				// baseline is merged in the same way as for any other change.
				var newAlerts = AlertSettingsStore.LoadBaseline(CollisionAlertBaseline);
				SetAlerts(newAlerts);
			}
		}

		/// <summary>
		/// Sets the traffic alert baseline and reapplies the current alert settings.
		/// </summary>
		public void SetTrafficAlerts(BaselineMode trafficAlertsMode)
		{
			// The baseline setter may turn Disabled into Moderate with popups off. Re-running
			// SetAlerts with the current store then reloads or drops the separate traffic store to
			// match. If Alerts is still null, SetAlerts returns without doing anything.
			TrafficAlertBaseline = trafficAlertsMode;
			SetAlerts(Alerts);
		}

		/// <summary>
		/// Set the alert parameters based on the given alert settings and the traffic baseline.
		/// </summary>
		public void SetAlerts(AlertSettingsStore alerts)
		{
			// A null store is ignored, so the previous alert configuration stays in effect.
			if (alerts == null)
				return;

			// This goes through the property setter, so a Disabled baseline is stored as Moderate
			// with collision popups switched off. The comparison below therefore never sees
			// Disabled.
			CollisionAlertBaseline = alerts.Baseline;

			BaselineMode newBaseline = CollisionAlertBaseline;
			BaselineMode trafficBaseline = TrafficAlertBaseline;

			// Example: collision Moderate and traffic Moderate gives trafficAlerts = null, and the
			// AirTraffic values come from the store itself. If the traffic baseline differs, its
			// store is loaded, or the cached one is reused when its Baseline already matches.
			if (newBaseline != trafficBaseline)
			{
				// Load the traffic baseline when it is missing or belongs to another baseline
				if (trafficAlerts == null || trafficAlerts.Baseline != TrafficAlertBaseline)
				{
					trafficAlerts = AlertSettingsStore.LoadBaseline(TrafficAlertBaseline);
				}
			}
			else
			{
				trafficAlerts = null;
			}

			// The store becomes current before its thresholds are pushed to FlightPhaseManager and
			// AlertSettingsStore, so both read the same object.
			Alerts = alerts;

			FlightPhaseManager.SetPhaseThresholds(Alerts.PhaseThresholds);
			AlertSettingsStore.SetInstance(Alerts);

			// The informing clearance for the obstruction layer comes from the cruise obstruction
			// settings when that phase defines them; otherwise it falls back to 500 feet.
			bool cruiseObstructionUsesMsl = alerts.Cruise.Obstructions != null;
			if (cruiseObstructionUsesMsl)
				Obstruction.Layer.InformClearance = alerts.Cruise.Obstructions.Inform.Clearance;
			else
				Obstruction.Layer.InformClearance = Altitude.FromFeet(500);

			// The AirTraffic alert values come from the separate traffic baseline
			if (trafficAlerts != null)
			{
				// The AirTraffic entries of all seven phases are overwritten in the passed store
				// itself, which is the object just assigned to Alerts. Any phase that is added to
				// the store must also be copied here, or it keeps the collision baseline's traffic
				// values.
				alerts.Takeoff_Low.AirTraffic = trafficAlerts.Takeoff_Low.AirTraffic;

				alerts.Takeoff_High.AirTraffic = trafficAlerts.Takeoff_High.AirTraffic;

				alerts.Takeoff_Aligned.AirTraffic = trafficAlerts.Takeoff_Aligned.AirTraffic;

				alerts.Landing_Low.AirTraffic = trafficAlerts.Landing_Low.AirTraffic;

				alerts.Cruise.AirTraffic = trafficAlerts.Cruise.AirTraffic;

				alerts.Landing_High.AirTraffic = trafficAlerts.Landing_High.AirTraffic;

				alerts.Landing_Aligned.AirTraffic = trafficAlerts.Landing_Aligned.AirTraffic;
			}
		}

		public float SoundVolume
		{
			// The volume is not kept in this object. Saving captures the platform's current
			// volume, and loading sets the platform volume.
			get { return Platform.Instance.UserVolume; }
			set { Platform.Instance.UserVolume = value; }
		}

		[XmlIgnore]
		public bool ShowWxRawFormat = true;
		public string WxTextFormat
		{
			get
			{
				// The serialized form is one of two strings, mapped to ShowWxRawFormat, which
				// itself is XmlIgnore.
				return ShowWxRawFormat ? "Raw" : "Decoded";
			}
			set
			{
				// Any text other than exactly "Decoded", including null or "decoded", selects the
				// raw format.
				ShowWxRawFormat = value != "Decoded";
			}
		}

		public string AltSetting = StringTable.Lookup(226123);
		public int AltSettingExpire = 60;
		public double AltSettingWarningInHg = DefaultAltSettingsInHg;

		string downloadSelections;
		public string DownloadSelections
		{
			get { return downloadSelections; }
			set { downloadSelections = value; }
		}

		bool enableInFlightWeatherUpdates;
		public bool EnableInFlightWeatherUpdates
		{
			get { return enableInFlightWeatherUpdates; }
			set { enableInFlightWeatherUpdates = value; }
		}

		bool downloadLowResolutionChartData;
		public bool DownloadLowResolutionChartData
		{
			get { return downloadLowResolutionChartData; }
			set { downloadLowResolutionChartData = value; }
		}

		public bool KeepAircraftCenteredInFlight;

		/// <summary>
		/// A value to easily display on the UI, <c>true</c> if no obstruction, collision or traffic alert popups are enabled.
		/// </summary>
		[XmlIgnore]
		public bool AreAllCollisionAlertsDisabled
		{
			// This is derived and XmlIgnore, so it never reaches the file. It is true only when
			// all three popup flags are off.
			get
			{
				return
					!ObstructionAlertPopupsEnabled &&
					!CollisionAlertPopupsEnabled &&
					!TrafficAlertPopupsEnabled;
			}
		}

		public BaselineMode CollisionAlertBaseline
		{
			get
			{
				return collisionAlertBaseline;
			}
			set
			{
				// Disabled is never stored. It becomes Moderate and turns the popups off, so
				// "disabled" is expressed by the popup flag while a usable baseline remains for
				// loading settings.
				collisionAlertBaseline = value;

				if (collisionAlertBaseline == BaselineMode.Disabled)
				{
					collisionAlertBaseline = BaselineMode.Moderate;
					CollisionAlertPopupsEnabled = false;
				}
			}
		}

		private BaselineMode collisionAlertBaseline = BaselineMode.Moderate;

		public bool CollisionAlertPopupsEnabled = true;
		public bool ObstructionAlertPopupsEnabled = true;

		public BaselineMode TrafficAlertBaseline
		{
			get
			{
				return trafficAlertBaseline;
			}
			set
			{
				// Same rule as the collision baseline: Disabled becomes Moderate with traffic
				// popups switched off.
				trafficAlertBaseline = value;

				if (trafficAlertBaseline == BaselineMode.Disabled)
				{
					trafficAlertBaseline = BaselineMode.Moderate;
					TrafficAlertPopupsEnabled = false;
				}
			}
		}

		private BaselineMode trafficAlertBaseline = BaselineMode.Moderate;

		public bool TrafficAlertPopupsEnabled = true;

		public int TrafficAlertDistanceNM = 5;
		public VisibilityRange TrafficAlertClearanceRange = VisibilityRange.Near;

		public bool TrafficRelativeAltitudesShown = true;
		public bool ShowTrafficIndicatedAltitudes = true;

		/// <summary>
		/// Migration from the older boolean element: "true" and "false", in any case, map to
		/// AlwaysShow or NeverShow. Other text is ignored, and the null getter keeps the element
		/// out of new files.
		/// </summary>
		[DefaultValue(null)]
		public string IsIntendedTrackLineEnabled
		{
			get { return null; }
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					switch (value.ToLower())
					{
						case "true":
							IntendedTrackLineMode = IntendedTrackLineMode.AlwaysShow;
							break;
						case "false":
							IntendedTrackLineMode = IntendedTrackLineMode.NeverShow;
							break;
					}
				}
			}
		}
		public IntendedTrackLineMode IntendedTrackLineMode = IntendedTrackLineMode.ShowWhenOffCourse;

		[XmlIgnore]
		public TimeSpan AutoTrackInterval
		{
			get { return autoTrackInterval; }
			set { autoTrackInterval = value; }
		}

		/// <summary>
		/// The TimeSpan is stored as an XML duration through XmlConvert. For example, 10 minutes is
		/// written as "PT10M". A value that XmlConvert cannot parse makes the whole Load fall back
		/// to defaults.
		/// </summary>
		[XmlElement("AutoTrackInterval", DataType = "duration")]
		public string Xml_AutoTrackInterval
		{
			get
			{
				return XmlConvert.ToString(AutoTrackInterval);
			}
			set
			{
				AutoTrackInterval = XmlConvert.ToTimeSpan(value);
			}
		}

		public AviationMap.AutoTrackMode AutoTrackMode
		{
			get { return autoTrackMode; }
			set { autoTrackMode = value; }
		}

		public string View3DSettings = "HUD";

		public int VSTDistanceFromAirportNM
		{
			get
			{
				return vstDistanceFromAirportNM;
			}
			set
			{
				vstDistanceFromAirportNM = value;
			}
		}

		public bool IncludeMilitaryFreqs
		{
			get
			{
				return includeMilitaryFreqs;
			}
			set
			{
				includeMilitaryFreqs = value;
			}
		}

		public int AHRSRollAlertThreshold
		{
			get { return ahrsRollAlertThreshold; }
			set { ahrsRollAlertThreshold = value; }
		}

		public int AHRSPitchAlertThreshold
		{
			get { return ahrsPitchAlertThreshold; }
			set { ahrsPitchAlertThreshold = value; }
		}

		public WarningMode VSTAlertMode = WarningMode.PopUp;

		/// <summary>
		/// Gets or sets the amount of degrees consider the aircraft to be in pitch.
		/// </summary>
		public int PitchAdjustment
		{
			get
			{
				return pitchAdjustment;
			}
			set
			{
				pitchAdjustment = value;
			}
		}

		/// <summary>
		/// Gets or sets the amount of degrees when considered for the left or right wing to dip.
		/// </summary>
		public int RollAdjustment
		{
			get
			{
				return rollAdjustment;
			}
			set
			{
				rollAdjustment = value;
			}
		}

		public bool UseADSBGpsIfAvailable
		{
			get { return useADSBGpsIfAvailable; }
			set { useADSBGpsIfAvailable = value; }
		}

		public int LatLonFormatPref
		{
			get
			{
				return latLonFormatPref;
			}
			set
			{
				latLonFormatPref = value;
			}
		}

		#region Course Line
		public bool IsCourseLineEnabled
		{
			get
			{
				return isCourseLineEnabled;
			}
			set
			{
				isCourseLineEnabled = value;
			}
		}

		public int CourseLineEteLength = 5;
		#endregion

		public string Timers
		{
			get
			{
				// The timer state lives in CountdownTimer. The setter also calls LoadTimers, so
				// deserializing rebuilds the timers from the stored text.
				return CountdownTimer.SavedState;
			}
			set
			{
				CountdownTimer.SavedState = value;
				CountdownTimer.LoadTimers();
			}
		}

		public Distance.DisplayModeEnum DistanceDisplayMode
		{
			get
			{
				// This is a pass-through to the static Distance.DisplayMode, so every instance
				// shares one value.
				return Distance.DisplayMode;
			}
			set
			{
				Distance.DisplayMode = value;
			}
		}

		/// <summary>
		/// The GPS Distance Rings type to display.
		/// </summary>
		public DistanceRingsENUM DistanceRings
		{
			get { return distanceRings; }
			set { distanceRings = value; }
		}

		public bool ShowTimeOnDistanceRings
		{
			get { return showTimeOnDistanceRings; }
			set { showTimeOnDistanceRings = value; }
		}

		public int AirportInfoFontSize
		{
			get { return airportInfoFontSize; }
			set { airportInfoFontSize = value; }
		}

		public int LatLonType
		{
			get
			{
				return latLonType;
			}
			set
			{
				latLonType = value;
			}
		}

		public FontSizeRating FontSizeRating
		{
			// This reads and writes the global FontSizes.Rating. Changing it can raise
			// SizeChanged, which OnConstructed wires to Save.
			get { return FontSizes.Rating; }
			set { FontSizes.Rating = value; }
		}

		public string ShowCustomLocationsOnMap
		{
			get { return customLocationPlottingSetting; }
			set
			{
				// Older boolean-style values, either literal "true" or "false" or the looked-up
				// strings, are normalized to the on or off setting. Null or empty becomes the off
				// setting, and any other text is kept as it is.
				if (value == "true" || value == StringTable.Lookup(212723))
				{
					customLocationPlottingSetting = StringTable.Lookup(226219);
				}
				else if (value == "false" || value == StringTable.Lookup(212717))
				{
					customLocationPlottingSetting = StringTable.Lookup(226228);
				}
				else if (string.IsNullOrEmpty(value))
				{
					customLocationPlottingSetting = CustomLocationPlottingOffSetting;
				}
				else
				{
					customLocationPlottingSetting = value;
				}
			}
		}

		[XmlIgnore]
		public bool AreCustomLocationsShown
		{
			get
			{
				// The first character of the stored setting carries the on/off state; '+' means
				// shown. An empty stored string would fail this index, but every path through the
				// setter above stores a non-empty looked-up value or the caller's own text.
				return customLocationPlottingSetting[0] == '+';
			}
			set
			{
				if (AreCustomLocationsShown == value)
				{
					return;
				}

				// Only the leading character is replaced, and whatever follows it in the stored
				// text is kept. A one-character setting is replaced by the pattern outright.
				string pattern = value
					? CustomLocationPlottingOnSetting
					: CustomLocationPlottingOffSetting;
				switch (customLocationPlottingSetting.Length)
				{
					case 1:
						customLocationPlottingSetting = pattern;
						break;

					default:
						customLocationPlottingSetting = pattern + customLocationPlottingSetting.Substring(1);
						break;
				}
			}
		}

		public CustomLocation.DispQuant CustomLocDispQnty
		{
			get
			{
				// This is a pass-through to the static CustomLocation.DisplayQuantity.
				return CustomLocation.DisplayQuantity;
			}
			set
			{
				CustomLocation.DisplayQuantity = value;
			}
		}

		public bool BlinkingSUAs
		{
			get { return showBlinkingSUAs; }
			set { showBlinkingSUAs = value; }
		}

		/// <summary>
		/// Suppress display of pressure altitude.
		/// </summary>
		public bool SuppressPressureAltitude;

		public CompassSettingENUM CompassSetting
		{
			get { return compassSetting; }
			set { compassSetting = value; }
		}

		public bool EnableAdsbLogging;

		public bool ShowFlightTrails
		{
			get { return showFlightTrails; }
			set { showFlightTrails = value; }
		}

		public bool ShowHistoricFlightTrails
		{
			get { return showHistoricFlightTrails; }
			set { showHistoricFlightTrails = value; }
		}

		public string PilotName;
		public string PilotAddress;
		public string PilotPhone;
		public string PilotHomeBase;
		public string PilotFssAccountName;

		[XmlIgnore]
		public TimeSpan AirspaceAlertDistanceTime = TimeSpan.FromMinutes(10);

		[XmlElement("AirspaceAlertDistanceTime", DataType = "duration")]
		public string Xml_AirspaceAlertDistanceTime
		{
			get
			{
				return XmlConvert.ToString(AirspaceAlertDistanceTime);
			}
			set
			{
				AirspaceAlertDistanceTime = XmlConvert.ToTimeSpan(value);
			}
		}

		public int AirspaceAlertDistanceNauticalMiles = 5;
		/// <summary>
		/// How much error to apply on the 'high side' of the altitude when close to an airspace.
		/// </summary>
		public int AirspaceAlertAltititudeBufferFeet = 1000;

		[XmlIgnore]
		public Dictionary<AirspaceType, WarningMode> AirspaceWarningSettings = new Dictionary<AirspaceType, WarningMode>();

		private StringBuilder warningDataBuilder = new StringBuilder();

		public string AirspaceWarningSettingsData
		{
			get
			{
				// The serialized form is "Type,Mode" pairs joined by '|'. ShowButton entries are
				// left out because a missing key already reads back as ShowButton. When nothing
				// remains, null is returned and the serializer writes no element.
				if (AirspaceWarningSettings == null || AirspaceWarningSettings.Count == 0)
					return null;

				// The builder is shared by the instance and cleared before each use instead of
				// being allocated on every serialize.
				warningDataBuilder.Length = 0;

				foreach (var pair in AirspaceWarningSettings)
				{
					if (pair.Value != WarningMode.ShowButton)
					{
						warningDataBuilder.Append("|" + pair.Key + "," + pair.Value);
					}
				}

				if (warningDataBuilder.Length == 0)
					return null;

				// Return the whole string minus the leading pipe
				return warningDataBuilder.ToString().Substring(1);
			}
			set
			{
				var warnings = new Dictionary<AirspaceType, WarningMode>();

				try
				{
					if (!string.IsNullOrEmpty(value))
					{
						var wSplit = value.Split('|');

						for (int i = 0; i < wSplit.Length; i++)
						{
							var sngWsplit = wSplit[i];

							int commaIndex = sngWsplit.IndexOf(',');

							// A piece without a comma, or starting with one, is skipped.
							// Enum.Parse is case-sensitive here, so names must match the enum
							// exactly.
							if (commaIndex > 0)
							{
								var parentachievementkey = (AirspaceType)Enum.Parse(typeof(AirspaceType), sngWsplit.Substring(0, commaIndex), false);

								var warningVal = (WarningMode)Enum.Parse(typeof(WarningMode), sngWsplit.Substring(commaIndex + 1), false);

								// Add throws on a repeated type, just as Enum.Parse throws on an
								// unknown name. Either way, the catch below stops parsing, and
								// only the pairs read before the failure are kept.
								warnings.Add(parentachievementkey, warningVal);
							}
						}
					}
				}
				catch (Exception e)
				{
					Log.Warn("Utils.ParseWarningInformation: Unble to deserialize Warning Data Ex:  {0} - {1}", value, e.Message);
				}

				// The dictionary is replaced even after a failure, so earlier entries are
				// discarded. An empty or null value clears all per-type modes.
				AirspaceWarningSettings = warnings;
			}
		}

		/// <summary>
		/// Both the read and the write run inside Lock.Execute on the dictionary. An airspace type
		/// with no entry reports ShowButton, which matches what the serializer leaves out.
		/// </summary>
		public WarningMode GetWarningModeForAirspaceType(AirspaceType airspaceType)
		{
			WarningMode result = WarningMode.Disabled;

			Lock.Execute(AirspaceWarningSettings, "AirspaceAlertRepository::WarningResult", delegate { if (!AirspaceWarningSettings.TryGetValue(airspaceType, out result)) { result = WarningMode.ShowButton; } });
			return result;
		}

		public void SetWarningModeForAirspaceType(AirspaceType airspaceType, WarningMode mode)
		{
			Lock.Execute(AirspaceWarningSettings, "AirspaceAlertRepository::SetWarningResult", delegate { AirspaceWarningSettings[airspaceType] = mode; });
		}

		public FuelingUnits FuelingUnit;

		public string FuelUnitAbbrev
		{
			get
			{
				// Gallons and Pounds have their own abbreviation. Liters and any other value fall
				// through to "Ltr".
				switch (FuelingUnit)
				{
					case FuelingUnits.Gallons: return "Gal";
					case FuelingUnits.Pounds: return "Lbs";
				}
				return "Ltr";
			}
		}

		public bool ButtonClicksDisabled;
		public int MinutesToResetFlightTimer;

		public int LastPlannedCruiseAltitudeFeet = 3000;
		public int LastPlannedNumberAboard = 1;

		public string AircraftProfileID
		{
			get
			{
				return aircraftProfileId;
			}
			set
			{
				aircraftProfileId = value;
			}
		}

		public int EstimatedSpeedKnots
		{
			get { return estimatedSpeedKnots; }
			set { estimatedSpeedKnots = value; }
		}

		public double EstimatedFuelBurn
		{
			get { return estimatedFuelBurn; }
			set { estimatedFuelBurn = value; }
		}

		public int TargetClimbRateFPM
		{
			get { return targetClimbRateFPM; }
			set { targetClimbRateFPM = value; }
		}

		public int TargetDescentRateFPM
		{
			get { return targetDescentRateFPM; }
			set { targetDescentRateFPM = value; }
		}

		public bool MagneticBearings
		{
			get { return DistanceBearing.MagneticBearings; }
			// This is a pass-through to the static DistanceBearing.MagneticBearings, shared by all
			// instances.
			set { DistanceBearing.MagneticBearings = value; }
		}

		public bool AllowDragRoute
		{
			get { return true; }
			set { allowDragRoute = value; }
		}

		public SuaHighlightType SUA_MOA
		{
			get { return sua_mOA; }
			set { sua_mOA = value; }
		}

		public SuaHighlightType SUA_Prohibited
		{
			get { return sua_Prohibited; }
			set { sua_Prohibited = value; }
		}

		public SuaHighlightType SUA_Restricted
		{
			get { return sua_Restricted; }
			set { sua_Restricted = value; }
		}

		public SuaHighlightType SUA_Warning
		{
			get { return sua_Warning; }
			set { sua_Warning = value; }
		}

		public SuaHighlightType SUA_Alert
		{
			get { return sua_Alert; }
			set { sua_Alert = value; }
		}

		public SuaHighlightType SUA_TFR
		{
			get { return sua_TFR; }
			set { sua_TFR = value; }
		}

		public SuaHighlightType SUA_TFRStadium
		{
			get { return sua_TFRStadium; }
			set { sua_TFRStadium = value; }
		}

		public Altitude SUA_LowAltThreshold = Altitude.FromFeet (18000);

		/// <summary>
		/// This is static, so the serializer ignores it. It is a hook for listeners and is not
		/// stored state.
		/// </summary>
		public static Action SUA_LowAltThresholdChanged;

		/// <summary>
		/// Gets or sets the map orientation mode and applies it to the map when one exists.
		/// </summary>
		public Map.OrientationMode MapOrientation
		{
			get { return mapOrientation; }
			set
			{
				// The value is stored before the map check, so it persists even when no map exists
				// yet, as is the case during deserialization.
				mapOrientation = value;

				if (AppState.Map != null)
				{
					AppState.Map.Orientation = value;
				}
			}
		}

		public bool DetectGhostTraffic
		{
			get { return detectGhostTraffic; }
			set { detectGhostTraffic = value; }
		}

		public int FadedAlpha
		{
			get { return fadedAlpha; }
			// The value is clamped to 12..255. For example, 300 becomes 255, 5 becomes 12, and the
			// default 128 is kept.
			set { fadedAlpha = MathUtil.Clamp(value, 12, 255); }
		}

		public bool ConsiderAnyAirportForAirportZone
		{
			get { return considerAnyAirportForAirportZone; }
			set { considerAnyAirportForAirportZone = value; }
		}

		public bool EnableAirportZoneAlert = true;

		[XmlIgnore]
		private string positionIcon;

		public string PositionIcon
		{
			get
			{
				if (positionIcon == null)
				{
					// The fallback is written to the field, so the first read fixes the default
					// icon. After that, a set counts as a change from an existing icon.
					Log.Info("Settings.PositionIcon: Null, Defaulting to @drawable/airplane");

					positionIcon = StringTable.Lookup(102550);
				}
				return positionIcon;
			}
			set
			{
				if (positionIcon != value)
				{
					// The first assignment from null, as during deserialization, only loads the
					// profile overlay icon. Only later changes save the file and rebuild the
					// airplane layer icon, since the map may not exist yet on first assignment.
					bool hadIcon = positionIcon != null;

					Log.Info("Settings.PositionIcon: {0} -> {1}", positionIcon, value);
					positionIcon = value;
					VerticalProfile2.ProfileOverlay.LoadIcon(positionIcon);

					if (hadIcon)
					{
						Save();

						AppState.Map.AirplaneLayer.SetupIcon(Constants.ImagesDir + "Patterns/Airplane/AirplaneHud.svg", AppState.AppSettings.PositionIcon);
						AppState.MapEventRouter.RefreshDisplayMode();
					}
				}
			}
		}

		/// <summary>
		/// The SkyGuard transceiver's address on its own Wi-Fi network, where transponder updates go.
		/// </summary>
		public string SkyGuardTransceiverAddress = "192.168.4.1";

		public Wifi.Brand SelectedWifiDevice
		{
			get { 
				return wifiDevice;
			}
			// A set normalizes two values: one newer brand value is stored as its older
			// counterpart, and UnknownType becomes AutoDetect. Every other value is stored
			// unchanged.
			set { 

				if (value == Wifi.Brand.NavWorxNew) {
					wifiDevice = Wifi.Brand.NavWorx;
                    return;
				}
				if (value == Wifi.Brand.UnknownType)
				{
					value = Wifi.Brand.AutoDetect;
				}
                wifiDevice = value;
			}
		}

		/// <summary>
		/// Brand metadata for the device setting: a display name and a UDP port per brand, plus the
		/// Brand enum itself.
		/// </summary>
		public class Wifi
		{
			/// <summary>
			/// Return a friendly name based on the brand passed in.
			/// </summary>
			public static string GetBrandText(Wifi.Brand brand) {

				// Brands without a case here, such as the ones at the end of the enum and
				// UnknownType, display as "Auto-Detect". Two brand values share one display name.
				switch (brand) {
					case Brand.AutoDetect: return "Auto-Detect";
					case Brand.None:
						return "None";
					case Brand.Clarity:
						return "Clarity";
					case Brand.Dual_XGPS:
						return "Dual-XGPS";
					case Brand.FreeFlight:
						return "FreeFlight 4000 BF";
					case Brand.Stratux:
						return "Stratux/Allways";
					case Brand.StratusIII:
						return "Stratus 3";
					case Brand.iLevil:
						return "iLevil";
					case Brand.Levil_AHRS:
						return "Levil-AHRS";
					case Brand.NavWorx:
						return "NavWorx";
					case Brand.NavWorxNew:
						return "NavWorx";
					case Brand.Pathfinder:
						return "Garmin Pathfinder";
					case Brand.SkyGuardTWX_Receiver:
						return "Vision 1000";
					case Brand.SkyGuardTWX_VisionPro_Transceiver:
						return "SkyGuard TWX/VisionPro";
					case Brand.SkyRadar:
						return "SkyRadar";
					case Brand.Stratus_Beta:
						return "Stratus Beta";
					case Brand.LynxL3:
						return "ForeFlight ADSB-IN";
					case Brand.Dynon_SkyView:
						return "Dynon Skyview";
					default:
						return "Auto-Detect";
				}
			}

			/// <summary>
			/// Maps each brand to the UDP port number used for it. AutoDetect, None and any brand
			/// without a case return 4000.
			/// </summary>
			public static int GetUdpPortByBrand(Wifi.Brand brand) {
				
				switch (brand) {
					case Wifi.Brand.Clarity:
						return 4000;
					case Wifi.Brand.SkyRadar:
						return 43211;
					case Wifi.Brand.SkyGuardTWX_Receiver:
						return 43211;
					case Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver:
						return 43211;
					case Wifi.Brand.Stratus_Beta:
						return 41502;
					case Wifi.Brand.Levil_AHRS:
						return 46400;
					case Wifi.Brand.iLevil:
						return 43211;
					case Wifi.Brand.LynxL3:
                        return 43211;
					case Wifi.Brand.NavWorx:
                        return 4000;
					case Wifi.Brand.Pathfinder:
						return 43211;
					case Wifi.Brand.FreeFlight:
                        return 4000;
					case Wifi.Brand.Stratux:
                        return 4000;
					case Wifi.Brand.StratusIII:
                        return 4000;
					case Wifi.Brand.Dynon_SkyView:
						return 8384;
					default:
            			return 4000;	
				}
			}

			public enum Brand
			{
				/// <summary>
				/// AutoDetect is pinned to -1 and UnknownType to 99. The serializer stores member
				/// names, not numbers, so renaming a member makes older files fail to load, while
				/// reordering the members does not.
				/// </summary>
				AutoDetect = -1,
				None = 0,
				SkyRadar = 1,
				Clarity,
				Stratus_Beta,
				Levil_AHRS,
				iLevil,
				SkyGuardTWX_Receiver,
				SkyGuardTWX_VisionPro_Transceiver,
				Dual_XGPS,
				NavWorx,
				Pathfinder,
				FreeFlight,
				NavWorxNew,
				LynxL3,
				Stratux,
				Dynon_SkyView,
				StratusIII,
				// Named by the ADS-B setup and status screens.
				Stratus,
				Stratus_IIs,
				BlueTooth,
				SkyGuardTXP_VisionPro_ADSB_Exchange,
				UnknownType = 99
			}
		}

		public bool UseTimeForAirspaceDistanceAlert
		{
			get { return useTimeForAirspaceAlertRange; }
			set { useTimeForAirspaceAlertRange = value; }
		}

		public ElevationHighlightsLayer.ElevationHighlightsSettings ElevationHighlights
		{
			get { return elevationHighlights; }
			set { elevationHighlights = value; }
		}

		[XmlIgnore]
		public AlertSettingsStore Alerts
		{
			get { return alerts; }
			set { alerts = value; }
		}

		/// <summary>
		/// Logs helpful information about the map layers the user is showing.
		/// </summary>
		public void LogLayerSettings()
		{
			// The line is built from six map-layer flags and contains only the enabled ones, each
			// followed by a space. With none enabled, it reads "Enabled Layers: ".
			Log.Info("Enabled Layers: " +
			         (ShowNexradOnMap ? "NEXRAD " : "") +
			         (ShowWeatherOnMap ? "AIR " : "") +
			         (ShowPlatesOnMap ? "PLATES " : "") +
			         (ShowFuelPricesOnMap ? "FUEL " : "") +
			         (ShowTerrainOnMap ? "TERRAIN " : "") +
			         (ShowObstructionsOnMap ? "OBSTRUCTIONS " : ""));
		}

		#endregion

		public bool ShowAdsbTowersOnMap = true;

		public bool ShowNexradOnMap;
		public bool ShowWeatherOnMap;
		public bool ShowPlatesOnMap;
		public bool ShowFuelPricesOnMap;
		public bool ShowTerrainOnMap = true;
		public bool ShowTrafficOnMap = true;
		public bool ShowFixesOnMap = true;
		public bool ShowObstructionsOnMap;
		public bool ShowSketchesOnMap;
		public bool EnlargedObstructionIcons = true;

		public int FilterObstructions;
		public bool DefaultToShowAptDiagrams;

		public bool DefaultPlatesToFullscreenMode;
		public bool DefaultDiagramsToFullscreenMode;

		public bool GeoHashPhrasesOn;
		public bool IsDeviceSyncingDisabled;

		public OpacitySettings Opacities = OpacitySettings.CreateDefault();
		public int MapTerrainOpacity256 = 256;
		public int MapTerrainOpacity256_Night = 256;
		public int MapAirspaceOpacity256 = 77;
		#region Stored settings ////////////////////////////////////////////////

		public string RouteLineColors
		{
			// The route line colours are held by RouteLayer, and this property passes them through
			// as a single string.
			get { return RouteLayer.AllSettings; }
			set { RouteLayer.AllSettings = value; }
		}

		/// <summary>
		/// The range we are going to set on the radar or TIS.  This is not the range that the radar or TIS
		/// will actual be on, but rather what we want it to be on.
		/// </summary>
		public VisibilityRange TrafficMapDistanceThreshold;
		public VisibilityRange TrafficMapAltitudeThreshold;

		public string TrafficRadarRanges;

		AviationMap.AutoTrackMode autoTrackMode;
		private TimeSpan autoTrackInterval;

		private int vstDistanceFromAirportNM;
		private bool includeMilitaryFreqs;

		private int ahrsRollAlertThreshold = 40;
		private int ahrsPitchAlertThreshold = 25;

		public int AutoTaxiExitZoom;
		public bool SimpleMarkerTap;

		/// <summary>
		/// Added to disable the NMEA output lag alert.
		/// </summary>
		public bool DisableNMEAOutputLagAlert;

		/// <summary>
		/// Added to disable all NMEA output.
		/// </summary>
		public bool DisableNMEAOutput;

		/// <summary>
		/// Gets or sets the amount of degrees consider the aircraft to be in pitch.
		/// </summary>
		int pitchAdjustment;

		/// <summary>
		/// Gets or sets the amount of degrees when considered for the left or right wing to dip.
		/// </summary>
		int rollAdjustment;

		bool useADSBGpsIfAvailable = true;

		int latLonFormatPref;

		#region Course Line
		bool isCourseLineEnabled;
		#endregion

		string aircraftProfileId;
		int estimatedSpeedKnots;
		double estimatedFuelBurn;
		int targetClimbRateFPM;
		int targetDescentRateFPM;

		/// <summary>
		/// Private fields are never serialized. Their values reach the file only through the
		/// matching public properties, which are not XmlIgnore.
		/// </summary>
		[XmlIgnore] DistanceRingsENUM distanceRings = DistanceRingsENUM.DynamicRing;

		[XmlIgnore] bool showTimeOnDistanceRings;

		[XmlIgnore] int airportInfoFontSize = 14;

		/// <summary>
		/// These are static readonly values looked up once, and the field initializer below relies
		/// on them being set before any instance is constructed.
		/// </summary>
		static readonly string CustomLocationPlottingOnSetting = StringTable.Lookup(52432);
		static readonly string CustomLocationPlottingOffSetting = StringTable.Lookup(46263);

		[XmlIgnore]
		string customLocationPlottingSetting = CustomLocationPlottingOffSetting;

		[XmlIgnore] bool showBlinkingSUAs = true;
		[XmlIgnore] int latLonType = 0;

		[XmlIgnore] CompassSettingENUM compassSetting = CompassSettingENUM.CompassRose;

		[XmlIgnore] bool showFlightTrails = false;
		[XmlIgnore] bool showHistoricFlightTrails;

		[XmlIgnore] SuaHighlightType sua_mOA = SuaHighlightType.Shaded;
		[XmlIgnore] SuaHighlightType sua_Prohibited = SuaHighlightType.Shaded;
		[XmlIgnore] SuaHighlightType sua_Restricted = SuaHighlightType.Shaded;
		[XmlIgnore] SuaHighlightType sua_Warning = SuaHighlightType.Shaded;
		[XmlIgnore] SuaHighlightType sua_Alert = SuaHighlightType.Shaded;
		[XmlIgnore] SuaHighlightType sua_TFR = SuaHighlightType.ShadedOutlined;
		[XmlIgnore] SuaHighlightType sua_TFRStadium = SuaHighlightType.Outlined;

		[XmlIgnore]
		Map.OrientationMode mapOrientation;

		[XmlIgnore] bool allowDragRoute = true;
		[XmlIgnore] bool detectGhostTraffic = true;
		[XmlIgnore] int fadedAlpha = 128; // Out of 256, thus 50%

		[XmlIgnore] bool considerAnyAirportForAirportZone = true;

		[XmlIgnore] Wifi.Brand wifiDevice = Wifi.Brand.AutoDetect; // Default for old possible installs

		bool useTimeForAirspaceAlertRange;

		ElevationHighlightsLayer.ElevationHighlightsSettings elevationHighlights;

		AlertSettingsStore alerts;

		/// <summary>
		/// This holds the traffic baseline's store while it differs from the collision baseline, so
		/// SetAlerts can reuse it instead of reloading. It is null when both baselines match.
		/// </summary>
		AlertSettingsStore trafficAlerts;
		#endregion

		public bool AutoDisplayAirportsWhenOnGround
		{
			get { return autoDisplayAirportsWhenOnGround; }
			set { autoDisplayAirportsWhenOnGround = value; }
		}

		[XmlIgnore] bool autoDisplayAirportsWhenOnGround;

		public string MapSketchName;

		public enum CompassSettingENUM
		{
			None = 0,
			CourseLine = 1,
			CompassRose = 2
		}

		public enum DistanceRingsENUM
		{
			None = 0,
			FixedRings = 1,
			DynamicRing = 2
		}

		public enum FuelingUnits
		{
			Gallons = 0,
			Pounds = 1,
			Liters = 2
		}

		public enum SuaHighlightType
		{
			Hidden = 0,
			Shaded = 1,
			Outlined = 2,
			ShadedOutlined = 3
		}
	}
}
