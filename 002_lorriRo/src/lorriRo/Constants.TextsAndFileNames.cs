using System.IO;

namespace lorriRo
{
	/// <summary>
	/// Constants its callers use that Constants.cs does not declare.
	/// </summary>
	public partial class Constants
	{
		/// <summary>
		/// Suffixes of the time-en-route texts (FlightPlan's "2h 15m").
		/// </summary>
		public static class Time
		{
			public const string MinutesFlying = "m";
			public const string HoursFlying = "h";
			public const string DaysFlying = "d";
		}

		public static class TimeFormat
		{
			/// <summary>
			/// Put after the hours of a time-en-route text that ends without minutes.
			/// </summary>
			public const string EnrouteAndTimeSeparatorMS = "";
		}

		/// <summary>
		/// The launcher's name for the hardware kinds (005's Constants.DeviceTypeENUM), as values
		/// of lorriRo.Application.DeviceType.
		/// </summary>
		public static class DeviceTypeENUM
		{
			public const lorriRo.Application.DeviceType Windows = lorriRo.Application.DeviceType.Windows;
			public const lorriRo.Application.DeviceType lorriRo700 = lorriRo.Application.DeviceType.lorriRo700;
			public const lorriRo.Application.DeviceType lorriRo720 = lorriRo.Application.DeviceType.lorriRo720;
			public const lorriRo.Application.DeviceType lorriRo520 = lorriRo.Application.DeviceType.lorriRo520;
			public const lorriRo.Application.DeviceType lorriRo740 = lorriRo.Application.DeviceType.lorriRo740;
		}

		/// <summary>
		/// The hardware this build runs on (_DetermineDeviceType: Windows).
		/// </summary>
		public static lorriRo.Application.DeviceType DeviceType
		{
			get { return _DetermineDeviceType(); }
		}

		/// <summary>
		/// Caption of the app's own message boxes.
		/// </summary>
		public const string DialogCaption = "lorriRo";

		/// <summary>
		/// Set by unit tests to skip work that needs a running map (AviationMap.RenderingState.cs).
		/// </summary>
		public static bool UnitTest = false;

		/// <summary>
		/// Version of the plate geo-referencing data, shown in the non-georeferenced plates mode
		/// name.
		/// </summary>
		public const int PlateGeoRefVersion = 2;

		/// <summary>
		/// Bitmap images have a mask image beside them: "x.bmp" and "x_mask.bmp".
		/// </summary>
		public const string ImageFileEndBitmap = ".bmp";
		public const string ImageMaskEndString = "_mask.bmp";

		/// <summary>
		/// ADS-B airport NOTAM data file in the data folder.
		/// </summary>
		public static string AirportNotamsFile
		{
			get { return DataDir + "AirportNotams.dat"; }
		}

		/// <summary>
		/// The configuration file that names the resources folder (named in the elevation error
		/// message).
		/// </summary>
		public static string CURRENT_CONFIG_FILEPATH
		{
			get { return Path.Combine(AppDir ?? "", "config.ini"); }
		}

		/// <summary>
		/// Flight plan filing: separator before the number of a repeated file name, and the
		/// extension of a saved briefing.
		/// </summary>
		public const string SplittedFilingSubDirSep = "_";
		public const string New_BN_FileExtension = ".briefing.xml";

		/// <summary>
		/// Equipment code of an RNAV-capable aircraft in a filed flight plan (GNSS, "G").
		/// </summary>
		public const string RNAV_SA = "G";
	}
}
