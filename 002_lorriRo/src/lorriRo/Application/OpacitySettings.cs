/*
 * Holds overlay opacity and color-inversion values for six map variants (VFR, Vector and IFR, each
 * by day and by night) and picks one by map mode and AppState.IsNightMode. Each variant is
 * serialized as a single XML attribute. Its getter joins six values, and its setter splits and
 * parses them back.
 */
using System;
using System.Xml.Serialization;

namespace lorriRo.Application
{
	/// <summary>
	/// Overlay opacity settings for each map mode, by day and by night.
	/// </summary>
	public class OpacitySettings
	{
		/// <summary>
		/// Each variant is initialized through the Settings setter from a StringTable string. The
		/// three day variants share one string, and the three night variants share another.
		/// </summary>
		public OpacitySettingsForMode VFR_Day = new OpacitySettingsForMode(StringTable.Get(225529));
		public OpacitySettingsForMode VFR_Night = new OpacitySettingsForMode(StringTable.Get(225494));
		public OpacitySettingsForMode Vector_Day = new OpacitySettingsForMode(StringTable.Get(225529));
		public OpacitySettingsForMode Vector_Night = new OpacitySettingsForMode(StringTable.Get(225494));
		public OpacitySettingsForMode IFR_Day = new OpacitySettingsForMode(StringTable.Get(225529));
		public OpacitySettingsForMode IFR_Night = new OpacitySettingsForMode(StringTable.Get(225494));

		public OpacitySettings()
		{
		}

		public static OpacitySettings CreateDefault()
		{
			return new OpacitySettings();
		}

		public OpacitySettingsForMode GetSettings(AviationMap.ModeType mt)
		{
			if (mt == AviationMap.ModeType.VFR)
			{
				// The night variant is chosen while AppState.IsNightMode is true.
				return AppState.IsNightMode ? VFR_Night : VFR_Day;
			}

			// Modes that are neither VFR nor recognized by IsIfrModeType fall through to the
			// Vector settings.
			if (AviationMap.IsIfrModeType(mt))
			{
				return AppState.IsNightMode ? IFR_Night : IFR_Day;
			}

			return AppState.IsNightMode ? Vector_Night : Vector_Day;
		}

		public class OpacitySettingsForMode
		{
			/// <summary>
			/// The fields are kept out of XML, so only the combined Settings attribute is written
			/// and read.
			/// </summary>
			[XmlIgnore]
			public bool NonGeoPlateColorsInverted;
			[XmlIgnore]
			public int NexradOpacity = 50;
			[XmlIgnore]
			public int PlateOpacity = 70;
			[XmlIgnore]
			public int DiagramOpacity = 70;
			[XmlIgnore]
			public bool PlateColorsInverted = true;
			[XmlIgnore]
			public bool DiagramColorsInverted = true;

			/// <summary>
			/// XmlSerializer needs a parameterless constructor, and this one keeps the field
			/// defaults.
			/// </summary>
			public OpacitySettingsForMode()
			{
			}

			public OpacitySettingsForMode(string settings)
			{
				Settings = settings;
			}

			/// <summary>
			/// All values of this mode, joined into a single attribute.
			/// </summary>
			[XmlAttribute]
			public string Settings
			{
				get
				{
					string separator = StringTable.Get(43006);
					return string.Concat(new object[]
					{
						NexradOpacity, separator,
						PlateOpacity, separator,
						DiagramOpacity, separator,
						PlateColorsInverted.ToString(), separator,
						NonGeoPlateColorsInverted.ToString(), separator,
						DiagramColorsInverted.ToString()
					});
				}
				set
				{
					try
					{
						// Parts are read in getter order, e.g. "50|70|70|True|False|True". If a
						// parse fails or fewer than six parts exist, the exception is logged.
						// Fields set before the failure keep their new values, and the rest keep
						// their old ones.
						string[] parts = value.Split('|');
						NexradOpacity = int.Parse(parts[0]);
						PlateOpacity = int.Parse(parts[1]);
						DiagramOpacity = int.Parse(parts[2]);
						PlateColorsInverted = bool.Parse(parts[3]);
						NonGeoPlateColorsInverted = bool.Parse(parts[4]);
						DiagramColorsInverted = bool.Parse(parts[5]);
					}
					catch (Exception e)
					{
						Log.Warn(StringTable.Get(226097), value, e.Message);
					}
				}
			}
		}
	}
}
