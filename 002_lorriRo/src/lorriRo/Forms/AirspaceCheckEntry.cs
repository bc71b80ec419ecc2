using System.Collections.Generic;
using lorriRo.Data;

namespace lorriRo.Forms
{
	/// <summary>
	/// One row of the airspace check: an airspace the route crosses, with the metadata of every
	/// part of it that was merged into this row. The limits start as the first part's and may be
	/// rewritten by the check form.
	/// </summary>
	internal class AirspaceCheckEntry
	{
		public string Name;
		public List<MetaDataResult> MetaDatas = new List<MetaDataResult>();
		public Altitude LowAltitude;
		public Altitude HighAltitude;
		public Airspace.AltitudeType LowAltitudeType;
		public Airspace.AltitudeType HighAltitudeType;

		public AirspaceCheckEntry(GeoShape.IAirspace airspace, MetaDataResult result)
		{
			Name = airspace.Name;
			LowAltitude = airspace.LowAltitude;
			HighAltitude = airspace.HighAltitude;
			LowAltitudeType = airspace.LowAltitudeType;
			HighAltitudeType = airspace.HighAltitudeType;
			MetaDatas.Add(result);
		}

		/// <summary>Adds another part of the same airspace (same name and limits) to this row.</summary>
		public void MergeAirspace(GeoShape.IAirspace airspace, MetaDataResult result)
		{
			MetaDatas.Add(result);
		}
	}
}
