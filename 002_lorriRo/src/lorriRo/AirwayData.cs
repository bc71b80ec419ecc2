/*
 * Holds one airway's identifier, bounding rectangle, duplicate index and ordered waypoints, and
 * packs them for a data file. The constructor and EnsureBounds derive padded bounds from the
 * waypoints. CreateHeader compresses the route into two bytes per waypoint after the first, trying
 * scale 1, then 2, then 4. Serialize and Deserialize handle only the waypoint count and the
 * waypoints, so the other fields must be set some other way.
 */
using lorriRo.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace lorriRo
{
	public partial class ArincDB
	{

	public partial class AirwayDef : lorriRo.Data.IDataFileItem<AirwayDef.Header, AirwayDef>
	{
		public String5 ID;
		public GeoRectangle Bounds;
		public byte DupIndex;
		/// <summary>
		/// waypoint data
		/// </summary>
		public AirwayWaypointDef[] WaypointDefs;
		public AirwayDef() {}
		public AirwayDef(String5 id, List<AirwayWaypointDef> waypoints)
		{
			ID = id;
			WaypointDefs = waypoints.ToArray();
			EnsureBounds();
		}

		/// <summary>
		/// Ids over five characters return -1 without searching. Only the first waypoint with a
		/// matching id is checked: if its location is not equal and not within the fixed
		/// squared-distance limit, the result is -1 even if a later waypoint has the same id.
		/// </summary>
		public int FindIdIndex(string wpID, Coordinate loc)
		{
			if (wpID.Length > 5)
				return -1;
			int w = 0;
			var id = new String5(wpID);
			var wps = this.WaypointDefs;
			for (int i = 0; i < wps.Length; i++)
			{
				var waypointDef = wps[i];
				if (waypointDef.ID.EncodedValue != id.EncodedValue)
				{
					w++;
					continue;
				}
				if (waypointDef.Location == loc || Utilities.Geo.FindDistance_SquaredUnits(waypointDef.Location, loc) < 107374182400)
					return w;
				return -1;
			}
			return -1;
		}

		/// <summary>
		/// Ensures that the bounds cover all of the waypoint locations.
		/// </summary>
		public void EnsureBounds()
		{
			// Existing bounds with positive height are kept as they are. Otherwise the waypoint
			// rectangle is padded by 40 minutes in latitude and by 40/cos(max latitude) minutes in
			// longitude. At 60° that gives 80 minutes; the 0.4 floor caps it at 100 minutes.
			if (Bounds.GetHeight().BaseUnits > 0 || WaypointDefs.Length == 0)
				return;

			var list = new List<Coordinate>(WaypointDefs.Length);
			foreach (var wd in WaypointDefs)
			{
				list.Add(wd.Location);
			}
			var b = new GeoRectangle(list);
			var maxLat = b.MaxCoordinate.Latitude;
			var scale = maxLat.CosOf();
			if (scale < 0.4)
				scale = 0.4;
			var extraWidth = Coordinate1.FromBaseUnits((int)(latitudeStep.BaseUnits / scale));

			b.MinCoordinate.Longitude.BaseUnits -= extraWidth.BaseUnits;
			b.MaxCoordinate.Longitude.BaseUnits += extraWidth.BaseUnits;
			b.MaxCoordinate.Latitude.BaseUnits += latitudeStep.BaseUnits;
			b.MinCoordinate.Latitude.BaseUnits -= latitudeStep.BaseUnits;
			Bounds = b;
		}

		byte[] EncodeWithMinimalScale(out int scaleFactor)
		{
			scaleFactor = 1;
			while (true)
			{
				byte[] r1 = EncodeDeltas(scaleFactor, out bool valid);
				// At scale 4 the clamped, invalid encoding is still returned.
				if (valid || scaleFactor >= 4)
					return r1;
				scaleFactor *= 2;
			}
		}

		/// <summary>
		/// Latitude and longitude offsets are measured from the first waypoint. Each byte pair is
		/// the true offset minus the offset rebuilt from earlier bytes, so rounding errors do not
		/// pile up. For example, at scale 2 with latitude offsets 5 then 9: round(2.5)=2 rebuilds
		/// 4, then 9-4=5 gives 2 again and rebuilds 8.
		/// </summary>
		byte[] EncodeDeltas(int scaleFactor, out bool isValid)
		{
			isValid = true; // no-points case.
			if (WaypointDefs.Length == 0)
				return new byte[0];

			double scaleInverse = 1d / scaleFactor;

			byte[] result = new byte[(WaypointDefs.Length - 1) * 2];
			var lastLoc = new Coordinate.CoarseCoordinate(WaypointDefs[0].Location);

			int lastLatMinutes = 0;
			int lastLngMinutes = 0;
			int maxCoord = 127 * scaleFactor;
			int index = 0;

			foreach (var waypointDef in WaypointDefs.Skip(1))
			{
				var location = new Coordinate.CoarseCoordinate(waypointDef.Location);
				int deltaLatMinutes = location.LtMinutes - lastLoc.LtMinutes;
				int extraLatMinutes = deltaLatMinutes - lastLatMinutes;
				int deltaLonMinutes = location.LgMinutes - lastLoc.LgMinutes - lastLngMinutes;
				// Values beyond ±127·scale cannot fit a signed byte after dividing, so they are
				// clamped and the encoding is marked invalid.
				if (Math.Abs(extraLatMinutes) > maxCoord)
				{
					isValid = false;
					extraLatMinutes = MathUtil.Clamp(extraLatMinutes, -maxCoord, maxCoord);
				}
				if (Math.Abs(deltaLonMinutes) > maxCoord)
				{
					isValid = false;
					deltaLonMinutes = MathUtil.Clamp(deltaLonMinutes, -maxCoord, maxCoord);
				}
				int coordOut1 = (int)Math.Round(extraLatMinutes * scaleInverse);
				int coordOut2 = (int)Math.Round(deltaLonMinutes * scaleInverse);

				// Negative values are kept as two's-complement low bytes.
				result[index] = (byte)coordOut1;
				result[index + 1] = (byte)coordOut2;

				lastLatMinutes = lastLatMinutes + (coordOut1 * scaleFactor);
				lastLngMinutes = (lastLngMinutes + (coordOut2 * scaleFactor));
				index += 2;
			}

			return result;
		}

		/// <summary>
		/// Only the waypoint array is replaced. ID, Bounds and DupIndex keep their current values.
		/// </summary>
		public void Deserialize(BinaryReader reader)
		{
			int wpCount = reader.ReadInt32();

			this.WaypointDefs = new AirwayWaypointDef[wpCount];
			for (int i = 0; i < wpCount; i++)
			{
				var wd = AirwayWaypointDef.Deserialize(reader);
				WaypointDefs[i] = wd;
			}
		}

		public void Serialize(BinaryWriter writer)
		{
			var wds = WaypointDefs;
			int wpCount = wds.Length;
			writer.Write(wpCount);
			foreach (var wd in wds)
			{
				wd.Serialize(writer);
			}
		}

		public override string ToString()
		{
			return StringTable.Lookup(21258) + (string)ID + StringTable.Lookup(46263) + DupIndex
				+ StringTable.Lookup(36245) + WaypointDefs.Count() + StringTable.Lookup(36245) + Bounds
				+ StringTable.Lookup(36248);
		}

		public Header CreateHeader()
		{
			int scaleFactor;
			var allWaypoints = EncodeWithMinimalScale(out scaleFactor);
			var header = new Header()
			{
				ID = this.ID,
				Bounds = this.Bounds,
				DupIndex = this.DupIndex,
				ScaleFactor = (byte) scaleFactor,
				FirstLoc = (WaypointDefs.Length == 0) ? default(Coordinate.CoarseCoordinate) : new Coordinate.CoarseCoordinate(WaypointDefs[0].Location),
			};
			header.SetPathOffsets(allWaypoints);
			return header;
		}

		public MatchType IsTextMatch(string searchText, bool idOnly, MatchType hdrMatchResult)
		{
			if (idOnly)
				return searchText == (string)ID ? MatchType.Exact : MatchType.NoMatch;
			// Any kind of text match on the ID is reported as Partial.
			return Utilities.MatchText(searchText, true, (string)ID) != MatchType.NoMatch
				? MatchType.Partial : MatchType.NoMatch;
		}
		public MatchType IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
		{
			if (idOnly)
				return ID.Matches(searchText) ? MatchType.Exact : MatchType.NoMatch;
			return ID.PartiallyMatches(searchText, out _) ? MatchType.Partial : MatchType.NoMatch;
		}

		Coordinate lorriRo.Data.IDataFileItem<Header, AirwayDef>.Location => Bounds.GetCenter();

		private static readonly Coordinate1 latitudeStep = Coordinate1.FromMinutes(40);
	}
	}
}
