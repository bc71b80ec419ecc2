/*
 * Opens the airport NOTAM data file lazily from Constants.AirportNotamsFile and caches it in
 * _dataFile, returning whatever instance is cached (possibly null) when the file is missing or
 * opening throws.
 */
using System;
using System.IO;
using lorriRo.Data;

namespace lorriRo.Adsb
{
    public class AirportNotamDB
    {
		public static DataFile<AirportNOTAM.AptNotamHeader, AirportNOTAM.AptNotamList> _dataFile;
		public static DataFile<AirportNOTAM.AptNotamHeader, AirportNOTAM.AptNotamList> DataFile
		{
			get
			{
				try
				{
					// A disabled instance is reopened, but if the file is gone the old disabled
					// one stays cached and is returned.
					if (_dataFile == null || !_dataFile.IsEnabled)
					{
						if (File.Exists(Constants.AirportNotamsFile))
							_dataFile = new DataFile<AirportNOTAM.AptNotamHeader, AirportNOTAM.AptNotamList>(Constants.AirportNotamsFile, new AirportNOTAM.AptNotamHeader.Serializer(), null, AirportNOTAM.DataFileFormatVersion, true);
					}
					return _dataFile;
				}
				catch (Exception ex)
				{
					Log.Exceptions.Log("DataFile: get from cache", ex);
				}
				return _dataFile;
			}
		}

    }
}
