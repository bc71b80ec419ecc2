using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class Weather
	{
		public partial class WindsAloft
		{
			/// <summary>
			/// When the report was issued; WindsAloftGeoSearch drops reports older than
			/// WINDS_EXPIRE_HRS by it.
			/// </summary>
			public DateTime LastUpdateTime
			{
				get { return DateReported_UTC; }
			}

			public Distance FindDistance(Coordinate coord)
			{
				return Location.FindDistance(coord);
			}

			public partial class Parser
			{
				/// <summary>
				/// Reports are split into lines, and a level's temperature follows its wind digits
				/// after a sign.
				/// </summary>
				static Parser()
				{
					lineSeparators = new[] { '\r', '\n' };
					altitudeSeparators = new[] { '+', '-' };
				}
			}
		}

		public partial class Taf
		{
			/// <summary>
			/// Where the TAF data file lives and its format version, as Metar sets its own.
			/// </summary>
			static Taf()
			{
				DataFileFormatVersion = 1001;
				TafsPath = Constants.WxDataDir + "\\Tafs.dat";
			}
		}

		public partial class Controller
		{
			internal sealed partial class TafFilter
			{
				public Controller Host;
				/// <summary>
				/// Merge the buffered disk stubs in before filtering.
				/// </summary>
				public bool IncludeExpired;
				/// <summary>
				/// Stubs that end at or before this time are left out.
				/// </summary>
				public CoarseDate CurrentTime;
				public GeoRectangle Area;
				public List<Taf.Stub> FilteredStubs = new List<Taf.Stub>();
			}
		}
	}
}
