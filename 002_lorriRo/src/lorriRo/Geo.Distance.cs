using System;

namespace lorriRo
{
	public static partial class Utilities
	{
		public partial class Geo
		{
			/// <summary>
			/// Distance between two points. precise: great-circle (haversine); otherwise the fast
			/// local approximation of FindDistance_SquaredUnits, good for the short legs it is used
			/// on.
			/// </summary>
			public static Distance FindDistance(Coordinate from, Coordinate to, bool precise)
			{
				if (precise)
					return Coordinate.FindDistanceTo(from, to);
				return Convert_DistanceSquaredUnits_ToDistance(FindDistance_SquaredUnits(from, to));
			}

			public static Distance FindDistance(Coordinate from, Coordinate to)
			{
				return FindDistance(from, to, true);
			}

			/// <summary>
			/// Squared distance in base units (1/32768 minute of latitude, about 0.185 ft), with the
			/// longitude difference scaled by the cosine of the middle latitude. Cheap to compare;
			/// Convert_DistanceSquaredUnits_ToDistance turns it into a Distance.
			/// </summary>
			public static long FindDistance_SquaredUnits(Coordinate from, Coordinate to)
			{
				long latD = (long)to.Latitude.BaseUnits - from.Latitude.BaseUnits;
				int midLatitude = (int)(((long)to.Latitude.BaseUnits + from.Latitude.BaseUnits) / 2);
				double cosLat = MathUtil.TrigMath.CosOf(Coordinate1.FromBaseUnits_DontNormalize(midLatitude));
				long lonD = (long)(Coordinate1.FindShortestLongitudeBaseUnitDifference(from.Longitude, to.Longitude) * cosLat);
				return latD * latD + lonD * lonD;
			}

			public static Distance Convert_DistanceSquaredUnits_ToDistance(long squaredUnits)
			{
				return Distance.FromFeet(Math.Sqrt(squaredUnits) * FeetPerCoordinateBaseUnit);
			}

			/// <summary>
			/// Initial great-circle course (true) from one point to another, 0..360 degrees as an
			/// angle; zero for the same point.
			/// </summary>
			public static Angle FindCourse(Coordinate from, Coordinate to)
			{
				double lat1 = from.Latitude.Radians;
				double lat2 = to.Latitude.Radians;
				double dLon = Coordinate1.FindShortestLongitudeBaseUnitDifference(from.Longitude, to.Longitude) * (Math.PI / Coordinate1.BaseUnitsPer180Degrees);
				double y = Math.Sin(dLon) * Math.Cos(lat2);
				double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
				if (x == 0 && y == 0)
					return Angle.Zero;
				return Angle.FromRadians(Math.Atan2(y, x));
			}

			public static void FindDistanceCourse(Coordinate from, Coordinate to, out Distance distance, out Angle course)
			{
				distance = Coordinate.FindDistanceTo(from, to);
				course = FindCourse(from, to);
			}

			/// <summary>
			/// The former distance/course routine; the same great-circle results.
			/// </summary>
			public static void DistanceCourseOld(Coordinate from, Coordinate to, out Distance distance, out Angle course)
			{
				FindDistanceCourse(from, to, out distance, out course);
			}

			/// <summary>
			/// Double-precision version: distance in nautical miles, course in radians (0..2 pi).
			/// </summary>
			public static void FindDistanceCourseSlow(Coordinate from, Coordinate to, ref double distanceNm, ref double courseRadians)
			{
				double lat1 = from.Latitude.Degrees * Math.PI / 180.0;
				double lat2 = to.Latitude.Degrees * Math.PI / 180.0;
				double dLat = lat2 - lat1;
				double dLon = (to.Longitude.Degrees - from.Longitude.Degrees) * Math.PI / 180.0;
				double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
				distanceNm = 2 * Math.Asin(Math.Min(1.0, Math.Sqrt(a))) * EarthRadiansToNautical;
				double y = Math.Sin(dLon) * Math.Cos(lat2);
				double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
				courseRadians = Math.Atan2(y, x);
				if (courseRadians < 0)
					courseRadians += TwoPi;
			}

			/// <summary>
			/// The point reached from start after the distance along the bearing, by the local
			/// flat-earth step (latitude change plus longitude change widened by 1/cos latitude).
			/// Accurate for the short distances it is used with; see _Precise for long ones.
			/// </summary>
			public static Coordinate FindCoordinateAtDistanceAndBearing(Coordinate start, Distance distance, Angle bearing)
			{
				double baseUnits = distance.Feet / FeetPerCoordinateBaseUnit;
				double dLat = baseUnits * bearing.CosOf();
				int latitude = (int)Math.Round(start.Latitude.BaseUnits + dLat);
				int middle = (int)Math.Round(start.Latitude.BaseUnits + dLat / 2);
				double cosLat = MathUtil.TrigMath.CosOf(Coordinate1.FromBaseUnits_DontNormalize(middle));
				if (Math.Abs(cosLat) < 1e-9)
					cosLat = 1e-9;
				double dLon = baseUnits * bearing.SinOf() / cosLat;
				return new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(latitude), Coordinate1.FromBaseUnits((long)Math.Round(start.Longitude.BaseUnits + dLon)));
			}

			/// <summary>
			/// Great-circle destination point from start along the bearing.
			/// </summary>
			public static Coordinate FindCoordinateAtDistanceAndBearing_Precise(Coordinate start, Distance distance, Angle bearing)
			{
				double d = distance.FeetDouble / Coordinate.RadiusOfEarthInFeet;
				double lat1 = start.Latitude.Radians;
				double lon1 = start.Longitude.Radians;
				double course = bearing.Radians;
				double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(course));
				double lon2 = lon1 + Math.Atan2(Math.Sin(course) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
				return new Coordinate(Coordinate1.FromRadians(lat2), Coordinate1.FromRadians(lon2));
			}

			/// <summary>
			/// Where the radial from point1 along course1 meets the radial from point2 along
			/// course2 (great circles). Coordinate.Null when they do not meet ahead of both points.
			/// </summary>
			public static Coordinate FindRouteIntersect(Coordinate point1, Angle course1, Coordinate point2, Angle course2)
			{
				double lat1 = point1.Latitude.Radians, lon1 = point1.Longitude.Radians;
				double lat2 = point2.Latitude.Radians, lon2 = point2.Longitude.Radians;
				double dLat = lat2 - lat1, dLon = lon2 - lon1;
				double d12 = 2 * Math.Asin(Math.Sqrt(Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2)));
				if (d12 == 0)
					return point1;
				double cosA = (Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(d12)) / (Math.Sin(d12) * Math.Cos(lat1));
				double cosB = (Math.Sin(lat1) - Math.Sin(lat2) * Math.Cos(d12)) / (Math.Sin(d12) * Math.Cos(lat2));
				double thetaA = Math.Acos(Math.Min(Math.Max(cosA, -1), 1));
				double thetaB = Math.Acos(Math.Min(Math.Max(cosB, -1), 1));
				double theta12 = Math.Sin(dLon) > 0 ? thetaA : TwoPi - thetaA;
				double theta21 = Math.Sin(dLon) > 0 ? TwoPi - thetaB : thetaB;
				double alpha1 = NormalizeRadians(course1.Radians - theta12);
				double alpha2 = NormalizeRadians(theta21 - course2.Radians);
				if (Math.Sin(alpha1) == 0 && Math.Sin(alpha2) == 0)
					return Coordinate.Null;
				if (Math.Sin(alpha1) * Math.Sin(alpha2) < 0)
					return Coordinate.Null;
				double cosAlpha3 = -Math.Cos(alpha1) * Math.Cos(alpha2) + Math.Sin(alpha1) * Math.Sin(alpha2) * Math.Cos(d12);
				double d13 = Math.Atan2(Math.Sin(d12) * Math.Sin(alpha1) * Math.Sin(alpha2), Math.Cos(alpha2) + Math.Cos(alpha1) * cosAlpha3);
				double lat3 = Math.Asin(Math.Sin(lat1) * Math.Cos(d13) + Math.Cos(lat1) * Math.Sin(d13) * Math.Cos(course1.Radians));
				double lon3 = lon1 + Math.Atan2(Math.Sin(course1.Radians) * Math.Sin(d13) * Math.Cos(lat1), Math.Cos(d13) - Math.Sin(lat1) * Math.Sin(lat3));
				return new Coordinate(Coordinate1.FromRadians(lat3), Coordinate1.FromRadians(lon3));
			}

			private static double NormalizeRadians(double radians)
			{
				radians %= TwoPi;
				if (radians > Math.PI)
					radians -= TwoPi;
				if (radians < -Math.PI)
					radians += TwoPi;
				return radians;
			}

			/// <summary>
			/// Whether the course from the second point to the first is eastbound (0 to 179
			/// degrees), the half of the compass that flies odd thousands under the hemispheric
			/// rule.
			/// </summary>
			public static bool IsNorthEast(Coordinate to, Coordinate from)
			{
				return FindCourse(from, to).Degrees360D < 180.0;
			}

			/// <summary>
			/// Distance from a point to the leg from a to b: to the nearest point of the segment,
			/// or to the nearer end when the point lies beyond one.
			/// </summary>
			public static Distance DistanceFromRoute(Coordinate a, Coordinate b, Coordinate point)
			{
				double cosLat = MathUtil.TrigMath.CosOf(point.Latitude);
				double bx = Coordinate1.FindShortestLongitudeBaseUnitDifference(a.Longitude, b.Longitude) * cosLat;
				double by = (double)b.Latitude.BaseUnits - a.Latitude.BaseUnits;
				double px = Coordinate1.FindShortestLongitudeBaseUnitDifference(a.Longitude, point.Longitude) * cosLat;
				double py = (double)point.Latitude.BaseUnits - a.Latitude.BaseUnits;
				double lengthSquared = bx * bx + by * by;
				double t = lengthSquared > 0 ? (px * bx + py * by) / lengthSquared : 0;
				t = Math.Max(0, Math.Min(1, t));
				double dx = px - t * bx;
				double dy = py - t * by;
				return Distance.FromFeet(Math.Sqrt(dx * dx + dy * dy) * FeetPerCoordinateBaseUnit);
			}
		}
	}
}
