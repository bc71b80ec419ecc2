using System;
using System.IO;

namespace lorriRo
{
	public partial class Weather
	{
		public partial class Controller
		{
			/// <summary>Where the weather downloads are kept, and the two report data files.</summary>
			public readonly string WeatherFolder;
			public readonly string MetarsFile;
			public readonly string TafsFile;

			/// <summary>
			/// The weather queries of the app (SystemInitializer makes one at start). Reports
			/// older than their kind's lifetime are left out of the searches: observations after
			/// 3 hours, forecasts after 30 hours (the longest TAF period), winds aloft after 12.
			/// </summary>
			public Controller(string weatherFolder, string metarsFile, string tafsFile)
			{
				WeatherFolder = weatherFolder;
				MetarsFile = metarsFile;
				TafsFile = tafsFile;
				METAR_EXPIRE_HRS = 3;
				TAF_EXPIRE_HRS = 30;
				WINDS_EXPIRE_HRS = 12;
				try
				{
					Directory.CreateDirectory(weatherFolder);
				}
				catch (Exception ex)
				{
					Log.Warn("Weather folder {0} could not be created: {1}", weatherFolder, ex.Message);
				}
			}
		}
	}
}
