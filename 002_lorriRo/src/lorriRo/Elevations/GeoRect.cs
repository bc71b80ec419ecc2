/*
 * Axis-aligned latitude/longitude box in radians, kept as two corner GeoCoordinates. The
 * two-coordinate constructor, and Create through it, sort each axis so MinCoordinate holds the
 * lower values. The four-double constructor, and FromGeoRectangle through it, store the values as
 * given. Spans, containment and equality all read only those two corners.
 */
using System;

namespace lorriRo.Elevations
{
	[Serializable]
	public struct GeoRect
	{
		// min & max lat/lon coords, in radians
		public GeoCoordinate MinCoordinate;
		public GeoCoordinate MaxCoordinate;

		public double LatitudeSpan => MaxCoordinate.Latitude - MinCoordinate.Latitude;
		public double LongitudeSpan => MaxCoordinate.Longitude - MinCoordinate.Longitude;
		public GeoCoordinate Span => new GeoCoordinate(LatitudeSpan, LongitudeSpan);

		/// <summary>
		/// Any two opposite corners work: each axis is sorted separately, so (lat 2, lon 1) and
		/// (lat 1, lon 3) give min (1,1) and max (2,3).
		/// </summary>
		public GeoRect(GeoCoordinate coord1, GeoCoordinate coord2)
		{
			var minLongitude = Math.Min(coord1.Longitude, coord2.Longitude);
			var maxLongitude = Math.Max(coord1.Longitude, coord2.Longitude);

			var minLatitude = Math.Min(coord1.Latitude, coord2.Latitude);
			var maxLatitude = Math.Max(coord1.Latitude, coord2.Latitude);

			MinCoordinate = new GeoCoordinate(minLatitude, minLongitude);
			MaxCoordinate = new GeoCoordinate(maxLatitude, maxLongitude);
		}

		/// <summary>
		/// Takes longitude before latitude, unlike GeoCoordinate's constructor, and does not sort,
		/// so the smaller values must come first for the spans to be positive.
		/// </summary>
		public GeoRect(double minLg, double minLt, double maxLg, double maxLt)
		{
			MinCoordinate = new GeoCoordinate(minLt, minLg);
			MaxCoordinate = new GeoCoordinate(maxLt, maxLg);
		}


		public override string ToString()
		{
			return "[" + MinCoordinate + "; " + MaxCoordinate + "]";
		}

		#region Factory buddies
		/// <summary>
		/// The max corner is min plus size; a negative size is swapped by the constructor, so the
		/// result stays ordered.
		/// </summary>
		public static GeoRect Create(GeoCoordinate minCoord, GeoCoordinate size)
		{
			var maxCoord = minCoord + size;

			return new GeoRect(minCoord, maxCoord);
		}

		public static GeoRect FromGeoRectangle(GeoRectangle geoRect)
		{
			// Reads the Radians of each angle and passes them in the longitude-first order that
			// constructor expects.
			return new GeoRect(
					geoRect.MinCoordinate.Longitude.Radians, geoRect.MinCoordinate.Latitude.Radians,
					geoRect.MaxCoordinate.Longitude.Radians, geoRect.MaxCoordinate.Latitude.Radians
			);
		}

		#endregion

		public double DiagonalSpan
		{
			get
			{
				var lgSpan = LongitudeSpan;
				var ltSpan = LatitudeSpan;

				// Plain Euclidean length in radians with no cosine correction for latitude; spans
				// of 0.03 and 0.04 give 0.05.
				var diagonalSpan = Math.Sqrt(lgSpan * lgSpan + ltSpan * ltSpan); //sqrt(x*x+y*y)

				return diagonalSpan;
			}
		}

		public bool Contains(GeoCoordinate coord)
		{
			// Bounds are inclusive, so points on an edge count as inside.
			var contains = coord.Longitude >= MinCoordinate.Longitude && coord.Latitude >= MinCoordinate.Latitude &&
					   coord.Longitude <= MaxCoordinate.Longitude && coord.Latitude <= MaxCoordinate.Latitude;

			return contains;
		}

		public bool Contains(GeoRect area)
		{
			int code;
			// For an ordered area, it lies inside when both of its corners do, since both boxes
			// are axis-aligned.
			if (Contains(area.MinCoordinate))
			{
				code = 0;
			}
			else
			{
				code = 1;
			}

			return code == 0 && Contains(area.MaxCoordinate);
		}

		#region Equal & Hash

		public static bool operator !=(GeoRect rect1, GeoRect rect2)
		{
			return !(rect1 == rect2);
		}

		public static bool operator ==(GeoRect rect1, GeoRect rect2)
		{
			int code;
			// Equal only when both corners match exactly under GeoCoordinate's ==.
			if (rect1.MinCoordinate == rect2.MinCoordinate)
			{
				code = 0;
			}
			else
			{
				code = 1;
			}

			return code == 0 && rect1.MaxCoordinate == rect2.MaxCoordinate;
		}

		public override int GetHashCode()
		{
			return MinCoordinate.GetHashCode() ^ MaxCoordinate.GetHashCode();
		}
		#endregion
	}
}
