/*
 * Holds a latitude/longitude pair stored in radians, with degree views and factories that convert
 * from decimal degrees or from degree/minute/second parts. The arithmetic operators add or
 * subtract the two axes independently. GetArcDistanceTo uses them to form a delta and a midpoint,
 * then turns angles into meters on a sphere of fixed radius. ToString renders both a
 * degree:minute:second form and a rounded decimal-degree form.
 */
using System;

namespace lorriRo.Elevations
{
	[Serializable]
	public struct GeoCoordinate
	{
		// Static members

		public static readonly double RadiansPerDegree = 0.017453292519943295; //pi/180 - radians per degree
		public static readonly double DegreesPerRadian = 57.29577951308232; //180/pi - degrees per radian

		// Members

		public double Latitude; //radians

		public double Longitude; //radians

		/// <summary>
		/// Radius used to turn radian arcs into meters; the feet value derives from it by the
		/// meters-to-feet factor.
		/// </summary>
		public static readonly double RadiusOfEarthInMeters = 6378100;
		public static readonly double RadiusOfEarthInFeet = RadiusOfEarthInMeters * 3.2808399;

		public Coordinate ToCoord()
		{
			return Coordinate.FromRadians(Latitude, Longitude);
		}

		// Properties

		public double LatitudeDegrees
		{
			get { return Latitude * DegreesPerRadian; }
			// The setter converts back to radians, so assigning 90 stores about 1.5708.
			set { Latitude = value * RadiansPerDegree; }
		}

		public double LongitudeDegrees
		{
			get { return Longitude * DegreesPerRadian; }
			set { Longitude = value * RadiansPerDegree; }
		}

		// Constructors

		public GeoCoordinate(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public static GeoCoordinate FromDegrees(double latitudeDeg, double longitudeDeg)
		{
			return new GeoCoordinate(latitudeDeg * RadiansPerDegree, longitudeDeg * RadiansPerDegree);
		}

		public static GeoCoordinate FromDegrees(int latitudeDeg, int ltMinutes, double ltSeconds,
										int longitudeDeg, int lgMinutes, double lgSeconds)
		{
			// Parts are summed as given, so 45, 30, 36 gives 45 + 0.5 + 0.01 = 45.51 degrees,
			// while a negative degree with positive minutes, such as -45 and 30, yields -44.5. The
			// 60d and 3600d literals force floating division.
			var latitudeDegreeValue = latitudeDeg + ltMinutes / 60d + ltSeconds / 3600d;
			var longitudeDegreeValue = longitudeDeg + lgMinutes / 60d + lgSeconds / 3600d;

			return new GeoCoordinate(latitudeDegreeValue * RadiansPerDegree, longitudeDegreeValue * RadiansPerDegree);
		}

		#region Overrides

		public override string ToString()
		{
			try
			{
				// Calculate latitude deg/min/sec
				var lt = LatitudeDegrees;
				var lg = LongitudeDegrees;

				// The cast truncates toward zero, so -10.5 gives -10, and the absolute remainder
				// of 0.5 still yields 30 minutes.
				int ltDeg = (int)lt;
				var ltMinutes = Math.Abs(lt - ltDeg) * 60;
				// Seconds are rounded to two places, which can produce 60.00 when the minute
				// fraction is just below 1; the checks below carry that into the minute and then
				// into the degree.
				var ltSeconds = Math.Round((60 * (ltMinutes - (int)ltMinutes)), 2);
				int ltMinutesInt = (int)ltMinutes;
				if (ltSeconds >= 60)
				{
					ltSeconds -= 60;
					ltMinutesInt++;
				}
				if (ltMinutesInt >= 60)
				{
					ltMinutesInt -= 60;
					// The carry moves away from zero, so the degree's magnitude grows for negative
					// values too.
					if (lt < 0)
						ltDeg--;
					else
						ltDeg++;
				}

				// The sign comes from the full value, not from ltDeg, because -0.5 degrees
				// truncates to 0 and would otherwise lose its minus sign.
				var ltSign = Math.Sign(lt) >= 0 ? "" : "-";

				// Calculate longitude deg/min/sec
				int lgDeg = (int)lg;
				var lgMinutes = Math.Abs(lg - lgDeg) * 60;
				var lgSeconds = Math.Round((60 * (lgMinutes - (int)lgMinutes)), 2);
				int lgMinutesInt = (int)lgMinutes;
				if (lgSeconds >= 60)
				{
					lgSeconds -= 60;
					lgMinutesInt++;
				}
				if (lgMinutesInt >= 60)
				{
					lgMinutesInt -= 60;
					if (lg < 0)
						lgDeg--;
					else
						lgDeg++;
				}

				var lgSign = Math.Sign(lg) >= 0 ? "" : "-";

				// For 10.5 and -20.25 degrees, the output is [10:30:0, -20:15:0; 10.5,-20.25].
				return "[" + ltSign + Math.Abs(ltDeg) + ":" + ltMinutesInt + ":" + ltSeconds + ", " +
					   lgSign + Math.Abs(lgDeg) + ":" + lgMinutesInt + ":" + lgSeconds + "; " +
					   Math.Round(LatitudeDegrees, 7) + "," + Math.Round(LongitudeDegrees, 7) + "]";
			}
			catch (Exception ex)
			{
				Log.Error("GeoCoordinate.ToString(): For latitude = {0}, longitude = {1}", Latitude, Longitude, ex);
				return "(Lat: " + Latitude + "," + Longitude + "]";
			}
		}

		public static bool operator !=(GeoCoordinate coord1, GeoCoordinate coord2)
		{
			return !(coord1 == coord2);
		}

		public static bool operator ==(GeoCoordinate coord1, GeoCoordinate coord2)
		{
			// Raw doubles are compared exactly, so coordinates that differ only by rounding are
			// unequal.
			return coord1.Latitude == coord2.Latitude && coord1.Longitude == coord2.Longitude;
		}

		public override int GetHashCode()
		{
			// XOR of the axis hashes; equal axes give equal hashes, matching ==.
			return Latitude.GetHashCode() ^ Longitude.GetHashCode();
		}

		public static GeoCoordinate operator +(GeoCoordinate left, GeoCoordinate right)
		{
			return new GeoCoordinate(left.Latitude + right.Latitude, left.Longitude + right.Longitude);
		}

		public static GeoCoordinate operator -(GeoCoordinate left, GeoCoordinate right)
		{
			return new GeoCoordinate(left.Latitude - right.Latitude, left.Longitude - right.Longitude);
		}
		#endregion

		// Does not consider terrain
		public static void GetArcDistanceTo(GeoCoordinate coord1, GeoCoordinate coord2,
													 out double latitudeDistance, out double longitudeDistance)
		{
			GeoCoordinate midPoint;
			double lonBias;
			// The delta is coord2 minus coord1 in radians, so both distances are signed, positive
			// when coord2 has the larger latitude or longitude.
			var delta = (coord2 - coord1);

			var deltaLat = .5 * delta.Latitude;
			var deltaLon = .5 * delta.Longitude;
			// midPoint is only half the delta; adding it to coord1 gives the halfway latitude,
			// whose cosine shrinks longitude arcs away from the equator, e.g. 0.5 at 60 degrees.
			midPoint = new GeoCoordinate(deltaLat, deltaLon);
			lonBias = Math.Cos((coord1 + midPoint).Latitude);

			// Arc length is angle times radius, so 0.01 radians of latitude gives 63781 meters.
			latitudeDistance = delta.Latitude * RadiusOfEarthInMeters;
			longitudeDistance = delta.Longitude * RadiusOfEarthInMeters * lonBias;
		}
	}
}
