/*
 * Holds alert settings for each flight phase, the callout switches and the phase thresholds,
 * together with the baseline mode they came from. It persists them in two formats. XML is written
 * by Save and read by Load; after a successful XML read, Load writes a versioned binary copy next
 * to the file and prefers that copy on later loads. Every loaded or newly built store passes
 * through EnsureComplete, so missing phase settings are filled for its baseline mode. When the
 * user file can't be read, the store for the chosen baseline is used instead, and SetInstance
 * keeps a process-wide current store.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using static lorriRo.Application.Settings;
using static lorriRo.Utilities;

using Pair = System.Collections.Generic.KeyValuePair<string, string>;

namespace lorriRo.Alerting
{
	[XmlRoot("AlertStore")]
	public class AlertSettingsStore
	{
		private static AlertSettingsStore _Instance;
		/// <summary>
		/// Written first in the binary copy; a copy carrying any other number is rejected, and the
		/// XML is read instead.
		/// </summary>
		private static readonly int SerializedVersion = 1001;

		public class CalloutEnableSettings
		{
			[XmlAttribute] public bool SinkRate = true;
			[XmlAttribute] public bool FiveHundred = true;
			[XmlAttribute] public bool Landing = true;
			[XmlAttribute] public bool TakeOff = true;

			/// <summary>
			/// Reads the four flags in the same order Serialize writes them: sink rate, five
			/// hundred, landing, takeoff.
			/// </summary>
			public static CalloutEnableSettings Deserialize(BinaryReader reader)
			{
				return new CalloutEnableSettings
				{
					SinkRate = reader.ReadBoolean(),
					FiveHundred = reader.ReadBoolean(),
					Landing = reader.ReadBoolean(),
					TakeOff = reader.ReadBoolean()
				};
			}

			public void Serialize(BinaryWriter writer)
			{
				writer.Write(this.SinkRate);
				writer.Write(this.FiveHundred);
				writer.Write(this.Landing);
				writer.Write(this.TakeOff);
			}
		}

		public BaselineMode Baseline;

		public CalloutEnableSettings CalloutsEnabled;
		public FlightPhaseManager.PhaseThresholdSettings PhaseThresholds;

		public AlertSettings Takeoff_Low;
		public AlertSettings Takeoff_Aligned;
		public AlertSettings Takeoff_High;
		public AlertSettings Cruise;
		public AlertSettings Landing_Low;
		public AlertSettings Landing_Aligned;
		public AlertSettings Landing_High;

		public static void SetInstance(AlertSettingsStore settings)
		{
			_Instance = settings;
		}

		public static AlertSettingsStore Instance
		{
			get { return _Instance; }
		}
		
		public static readonly string UserFilePath = Constants.UserDir + "AlertStore.dat";

		/// <summary>
		/// Field order here must match Serialize exactly, because the binary stream carries no
		/// field names.
		/// </summary>
		public static AlertSettingsStore Deserialize(BinaryReader reader)
		{
			try
			{
				int version = reader.ReadInt32();
				if (version != SerializedVersion)
				{
					return null;
				}

				// The baseline is stored by enum member name, so a renamed member makes Enum.Parse
				// throw and the copy is discarded.
				return new AlertSettingsStore
				{
					Baseline = (BaselineMode) Enum.Parse(typeof(BaselineMode), reader.ReadString()),

					CalloutsEnabled = CalloutEnableSettings.Deserialize(reader),
					PhaseThresholds = FlightPhaseManager.PhaseThresholdSettings.Deserialize(reader),

					Takeoff_Low = AlertSettings.Deserialize(reader),
					Takeoff_Aligned = AlertSettings.Deserialize(reader),
					Takeoff_High = AlertSettings.Deserialize(reader),
					Cruise = AlertSettings.Deserialize(reader),
					Landing_Low = AlertSettings.Deserialize(reader),
					Landing_Aligned = AlertSettings.Deserialize(reader),
					Landing_High = AlertSettings.Deserialize(reader)
				};
			}
			catch (Exception ex)
			{
				// Any read failure, such as a truncated stream, is logged and returned as null so
				// the caller falls back to XML.
				Log.Error("Exception while deserializing AlertSettingsStore", ex);
				return null;
			}
		}

		public void Serialize(BinaryWriter writer)
		{
			// The version is written before the try block, so it goes out even if a later field
			// fails; those failures are only logged.
			writer.Write(SerializedVersion);
			
			try
			{
				writer.Write(this.Baseline.ToString());

				this.CalloutsEnabled.Serialize(writer);
				this.PhaseThresholds.Serialize(writer);

				this.Takeoff_Low.Serialize(writer);
				this.Takeoff_Aligned.Serialize(writer);
				this.Takeoff_High.Serialize(writer);
				this.Cruise.Serialize(writer);
				this.Landing_Low.Serialize(writer);
				this.Landing_Aligned.Serialize(writer);
				this.Landing_High.Serialize(writer);
			}
			catch (Exception ex)
			{
				Log.Error("Exception while serializing AlertSettingsStore: " + this, ex);
			}
		}

		public override string ToString()
		{
			return "AlertSettingsStore: " + this.Baseline + " ";
		}

		//============================================================================
		// ACCESS
		//============================================================================

		public AlertSettings GetFlightPhaseSettings(FlightPhase flightPhase)
		{
			switch (flightPhase)
			{
			case FlightPhase.Cruise: return Cruise;

			case FlightPhase.Takeoff_Low: return Takeoff_Low;
			case FlightPhase.Takeoff_Aligned: return Takeoff_Aligned;
			case FlightPhase.Takeoff_High: return Takeoff_High;

			case FlightPhase.Landing_Low: return Landing_Low;
			case FlightPhase.Landing_Aligned: return Landing_Aligned;
			case FlightPhase.Landing_High: return Landing_High;

			// Any phase not listed above falls back to the cruise settings.
			default: return Cruise;
			}
		}

		//============================================================================
		// INITIALIZATION
		//============================================================================

		private bool _HasBeenInitiallized;

		public void EnsureComplete()
		{
			// Runs once per instance. The flag is private, so neither format keeps it, and each
			// freshly loaded store is completed once.
			if (this._HasBeenInitiallized)
			{
				return;
			}
			// The flag is set before the work starts, so a call after a failed first call returns
			// without trying again.
			this._HasBeenInitiallized = true;

			var mode = this.Baseline;

			// Passed by ref so that a null phase entry can be replaced with settings built for
			// this store's baseline mode.
			AlertSettings.EnsureComplete(ref Cruise, mode, FlightPhase.Cruise);

			AlertSettings.EnsureComplete(ref Takeoff_Low, mode, FlightPhase.Takeoff_Low);
			AlertSettings.EnsureComplete(ref Takeoff_Aligned, mode, FlightPhase.Takeoff_Aligned);
			AlertSettings.EnsureComplete(ref Takeoff_High, mode, FlightPhase.Takeoff_High);

			AlertSettings.EnsureComplete(ref Landing_Low, mode, FlightPhase.Landing_Low);
			AlertSettings.EnsureComplete(ref Landing_Aligned, mode, FlightPhase.Landing_Aligned);
			AlertSettings.EnsureComplete(ref Landing_High, mode, FlightPhase.Landing_High);
			
			if (CalloutsEnabled == null) CalloutsEnabled = new CalloutEnableSettings();
			if (PhaseThresholds == null) PhaseThresholds = new FlightPhaseManager.PhaseThresholdSettings();
		}

		//============================================================================
		// IO
		//============================================================================

		public void Save()
		{
		}

		public void Save(string filepath)
		{
			FileStream stream = null;
			try
			{
				// FileMode.Create truncates an existing file before the XML is written. Exceptions
				// are logged, not rethrown, and the stream is closed afterwards either way.
				stream = new FileStream(filepath, FileMode.Create);
				AlertSettingsStore.Serializer.Serialize(stream, this);
			}
			catch (Exception ex)
			{
				Log.Error("Exception while saving AlertSettingsStore: "+filepath, ex);
			}
			if (stream != null)
			{
				stream.Close();
				stream.Dispose();
			}
		}

		private static XmlSerializer _Serializer;

		public static XmlSerializer Serializer
		{
			get
			{
				// Built on first use and reused by every later XML save and load.
				if (_Serializer == null)
				{
					_Serializer = new XmlSerializer(typeof (AlertSettingsStore));
				}
				return _Serializer;
			}
		}

		//============================================================================
		// BASELINES
		//============================================================================

		public static string GetBaselineFilePath(BaselineMode baseline)
		{
			string path = Constants.AssetsDir + "AlertStore/";
			Paths.EnsureDirectoryExists(path, false);
			// Example: a baseline named X maps to "AlertStore/AlertStore_X.dat" under the assets
			// directory, which is created first if needed.
			return path + "AlertStore_" + baseline.ToString() + ".dat";
		}

		public static AlertSettingsStore Load(BaselineMode baseline)
		{
			return Load(AlertSettingsStore.UserFilePath, baseline);
		}

		public static AlertSettingsStore Load(string filepath, BaselineMode baseline)
		{
			var result = Load(filepath);
			if (result == null)
			{
				Log.Warn("Failed to load "+baseline+" baseline; using defaults from "+filepath);
				// The fallback is the cached store that BaselineAlertSettings holds for that mode,
				// so the caller gets that shared object, not a copy.
				result = LoadBaseline(baseline);
				if (result != null)
				{
					result.Save();
				}
			}
			return result;
		}

		public static AlertSettingsStore Load(string filepath)
		{
			// The binary copy sits beside the XML file with ".dat" appended; for the user file
			// that gives "AlertStore.dat.dat".
			var baseUserFile = filepath + ".dat";
			if (Paths.FileExists(baseUserFile))
			{
				using (var stream = new FileStream(baseUserFile, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					// Deserialize returns null on a version mismatch or read error, and the code
					// then drops through to the XML path below.
					var store = Deserialize(new BinaryReader(stream));
					if (store != null)
					{
						store.EnsureComplete();
						return store;
					}
				}
			}

			AlertSettingsStore result = null;
			FileStream fs = null;
			try
			{
				// A missing file leaves the result null without logging; XML errors are logged and
				// also give null.
				if (Paths.FileExists(filepath))
				{
					fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.None);
					result = (AlertSettingsStore)AlertSettingsStore.Serializer.Deserialize(fs);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Exception while loading AlertSettingsStore: " + filepath, ex);
			}

			if (fs != null)
			{
				fs.Close();
				fs.Dispose();
			}
			
			if (result != null)
			{
				result.EnsureComplete();
			}

			// Rewrites the binary copy after each XML read so the next load takes the fast path;
			// this write sits outside the try block.
			if (result != null)
			{
				using (var cacheStream = new FileStream(baseUserFile, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					var writer = new BinaryWriter(cacheStream);
					result.Serialize(writer);
				}
			}
			return result;
		}

		public static AlertSettingsStore LoadBaseline(BaselineMode baseline)
		{
			// Returns the instance cached for the mode; EnsureComplete does nothing after its
			// first run on that instance.
			var result = BaselineAlertSettings.GetBaselineStore(baseline);
			result.EnsureComplete();
			return result;
		}

	}
}
