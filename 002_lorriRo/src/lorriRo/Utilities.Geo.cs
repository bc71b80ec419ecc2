/*
 * Provides spherical navigation helpers: angle wrapping, unit constants, point lists that trace
 * arcs and circles around a center, true-to-magnetic course conversion and cross-track distance.
 * The arc and circle builders share one destination-point formula. For each course sampled at
 * 0.1-radian steps, it takes the center's latitude and an angular distance and produces a latitude
 * by arcsine and a longitude by arcsine, wrapped with a modulo. The arcs get their radius and
 * start and end courses from RadianDistanceCourse. The cross-track routines take distances and
 * courses from FindDistanceCourse or its slow variant.
 */
using System;
using System.Collections;
using lorriRo.Data;
using lorriRo;

namespace lorriRo
{
    using System.Runtime.CompilerServices;
    using CoordinateComponent = lorriRo.Coordinate1;

    /// <summary>
	/// Summary description for Utilities.
	/// </summary>
	public static partial class Utilities
	{
		/// <summary>
		/// Calculations related to Geography like navigation, Distance, Area.
		/// </summary>
		public partial class Geo
		{
            private const double FullCircleRadians = 2 * Math.PI;

            private static string cachedDataPath;

            #region mathematical data

            /// <summary>
            /// Nautical miles per radian of great-circle arc: dividing a distance in nautical miles
            /// by it gives the central angle in radians, and multiplying an angle by it gives miles
            /// back, as CrossTrackErrorSlow does.
            /// </summary>
            public const double EarthRadiansToNautical = 3437.746770784939;
            public const double DegreesPerRadian = 180 / Math.PI;
            public const double TwoPi = 2 * Math.PI;

            public const int ApproximateEarthRadius = 6367000;

            public const double KilometerPerNautical = 1.852;
            public const double MetersPerMile = 1609.344;
            public const double MetersPerNautical = 1852;
            /// <summary>
            /// The two statute/nautical factors are reciprocals, so multiplying by one and then the
            /// other returns roughly the original value.
            /// </summary>
            public const double NauticalPerStatute = 0.8689927583936801;
            public const double StatutePerNautical = 1.1507575757575759;

            public const double FeetPerMeter = 3.2808333333333333;

            public const double HalfPi = Math.PI / 2;

            #endregion

            /// <summary>
            /// Add 2 angles in degrees.
            /// </summary>
            /// <param name="deg1"></param>
            /// <param name="deg2"></param>
            /// <returns></returns>
            public static double AddDegrees(double deg1, double deg2)
            {
                // Wraps the sum into the half-open range (0, 360]. A total of exactly 0 comes out
                // as 360, -30 + 10 = -20 becomes 340, and 350 + 20 = 370 becomes 10. Each loop
                // pass removes one full turn, so huge inputs take that many passes.
                double dResult = deg1 + deg2;
                while (dResult <= 0) dResult += 360;
                while (dResult > 360) dResult -= 360;
                return dResult;
            }

            /// <summary>
            /// Add 2 angles in radians.
            /// </summary>
            /// <param name="rad1"></param>
            /// <param name="rad2"></param>
            /// <returns></returns>
            public static double AddRadians(double rad1, double rad2)
            {
                // Same wrapping as AddDegrees with a 2π period: the result lies in (0, 2π], so a
                // sum of 0 returns 2π rather than 0.
                double dResult = rad1 + rad2;
                while (dResult <= 0) dResult += TwoPi;
                while (dResult > TwoPi) dResult -= TwoPi;
                return dResult;
            }

            /// <summary>
            /// Builds points from startPoint around centerPoint towards endPoint by stepping the
            /// course from the center downward in 0.1-radian steps. Every generated point lies at
            /// the center-to-start angular distance, and startPoint and endPoint themselves are
            /// added unchanged as the first and last entries.
            /// </summary>
            public static ArrayList CalcGeoArc(Coordinate centerPoint, Coordinate startPoint, Coordinate endPoint)
            {
                ArrayList pointArray = new ArrayList();
                double distance;
                Angle courseStart;
                Angle courseEnd;
                double AngularStep = -0.1;

                Coordinate thePoint = centerPoint;
                Coordinate thatPoint = startPoint;
                // Gives the angular distance in radians and the course from the center to the
                // start; the second call supplies the course to the end.
                RadianDistanceCourse(thePoint, thatPoint, out distance, out courseStart);
                double endDistance;
                RadianDistanceCourse(centerPoint, endPoint, out endDistance, out courseEnd);
                {
                    double crsBeg = courseStart.InRadians();
                    double crsEnd = courseEnd.InRadians();

                    // Forces the end course below the start so the decreasing loop reaches it.
                    // With start 1.0 and end 2.0 radians, the end becomes 2.0 − 2π ≈ −4.283, and
                    // the loop emits courses 0.9, 0.8, … down to about −4.2, about 52 intermediate
                    // points.
                    if (crsEnd > crsBeg) crsEnd -= 2 * Math.PI;

                    pointArray.Add(startPoint);
                    for (double i = crsBeg + AngularStep; i > crsEnd; i += AngularStep)
                    {
                        Angle newCrs = Angle.FromRadians(i);
                        // Destination latitude: asin(sin lat · cos d + cos lat · sin d · cos
                        // course), with d the angular radius in radians.
                        var latitude2 = CoordinateComponent.FromRadians(Math.Asin(centerPoint.Latitude.SinOf() * Math.Cos(distance) + centerPoint.Latitude.CosOf() * Math.Sin(distance) * newCrs.CosOf()));
                        CoordinateComponent longitude2;

                        double v = latitude2.CosOf();

                        // At a pole cos(latitude) is zero and the longitude term would divide by
                        // zero, so the center's longitude is reused there.
                        if (v == 0) longitude2 = centerPoint.Longitude;
                        else longitude2 = CoordinateComponent.FromRadians((centerPoint.Longitude.Radians - Math.Asin(newCrs.SinOf() * Math.Sin(distance) / v) + Math.PI) % TwoPi - Math.PI);

                        pointArray.Add(new Coordinate(latitude2, longitude2));
                    }
                    pointArray.Add(endPoint);
                }
                return pointArray;
            }

            /// <summary>
            /// Mirror of CalcGeoArc that sweeps the course upward in 0.1-radian steps instead of
            /// downward; the per-point formula is identical.
            /// </summary>
            public static ArrayList CalcGeoArcCCW(Coordinate centerPoint, Coordinate startPoint, Coordinate endPoint)
            {
                ArrayList pointArray = new ArrayList();
                double distance;
                Angle courseStart;
                Angle courseEnd;
                double AngularStep = 0.1;

                Coordinate thePoint = centerPoint;
                Coordinate thatPoint = startPoint;
                RadianDistanceCourse(thePoint, thatPoint, out distance, out courseStart);
                double endDistance;
                RadianDistanceCourse(centerPoint, endPoint, out endDistance, out courseEnd);
                {
                    double crsBeg = courseStart.InRadians();
                    double crsEnd = courseEnd.InRadians();

                    // Lifts the end course above the start so the increasing loop reaches it.
                    // Start 5.0 and end 1.0 give an end of 1.0 + 2π ≈ 7.283, and courses 5.1
                    // through about 7.2 give about 22 intermediate points.
                    if (crsEnd < crsBeg) crsEnd += 2 * Math.PI;

                    pointArray.Add(startPoint);
                    for (double i = crsBeg + AngularStep; i < crsEnd; i += AngularStep)
                    {
                        Angle newCrs = Angle.FromRadians(i);
                        var latitude2 = CoordinateComponent.FromRadians(Math.Asin(centerPoint.Latitude.SinOf() * Math.Cos(distance) + centerPoint.Latitude.CosOf() * Math.Sin(distance) * newCrs.CosOf()));

                        CoordinateComponent longitude2;
                        double v = latitude2.CosOf();

                        if (v == 0) longitude2 = centerPoint.Longitude;
                        else longitude2 = CoordinateComponent.FromRadians((centerPoint.Longitude.Radians - Math.Asin(newCrs.SinOf() * Math.Sin(distance) / v) + Math.PI) % TwoPi - Math.PI);

                        pointArray.Add(new Coordinate(latitude2, longitude2));
                    }
                    pointArray.Add(endPoint);
                }
                return pointArray;
            }

            /// <summary>
            /// Traces a circle around centerPoint at courses stepping down by 0.1 radian from 2π −
            /// 0.1 while they stay above zero. That gives about 62 points, from 6.183 down to about
            /// 0.083, and the exact course 0 itself is not sampled.
            /// </summary>
            public static ArrayList CalcGeoCircle(Coordinate centerPoint, Distance radius, bool closePoly)
            {
                ArrayList gcArray = new ArrayList();
                double AngularStep = 0.1;
                // Scales the radius in feet by a fixed factor into the angular distance that the
                // Math.Cos and Math.Sin calls below take in radians.
                double rad = radius.Feet * 4.787404071792486E-08;
                double twoPi = Math.PI * 2.0d;

                for (double i = twoPi - AngularStep; i > 0; i -= AngularStep)
                {
                    Angle newCrs = Angle.FromRadians(i);
                    var latitude2 = CoordinateComponent.FromRadians(Math.Asin(centerPoint.Latitude.SinOf() * Math.Cos(rad) + centerPoint.Latitude.CosOf() * Math.Sin(rad) * newCrs.CosOf()));

                    CoordinateComponent longitude2;
                    double v = latitude2.CosOf();

                    if (v == 0) longitude2 = centerPoint.Longitude;
                    else longitude2 = CoordinateComponent.FromRadians((centerPoint.Longitude.Radians - Math.Asin(newCrs.SinOf() * Math.Sin(rad) / v) + Math.PI) % TwoPi - Math.PI);

                    gcArray.Add(new Coordinate(latitude2, longitude2));

                }
                if (closePoly)
                {
                    // Closing appends the first entry again, so the list starts and ends with the
                    // same coordinate.
                    gcArray.Add(gcArray[0]);
                }

                return gcArray;
            }

            #region angles

            /// <summary>
            /// Converts true course to magnetic course.
            /// </summary>
            /// <param name="trueCourse"></param>
            /// <param name="point"></param>
            /// <returns></returns>
            public static Angle ConvertTrueToMagnetic(Angle trueCourse, Coordinate point)
            {
                // Magnetic course is true course minus the variation at the given point; Normalize
                // then brings the difference back into Angle's own range.
                Angle magVar = Variation(point);
                Angle result = trueCourse - magVar;
                result.Normalize();
                return result;
            }

            /// <summary>
            /// Calculates course difference between 2 courses.
            /// </summary>
            /// <param name="course1"></param>
            /// <param name="course2"></param>
            /// <returns></returns>
            public static Angle CourseDifference(Angle course1, Angle course2)
            {
                // Plain Angle subtraction, course2 minus course1, with no wrapping applied in this
                // method.
                return course2 - course1;
            }

            /// <summary>
            /// Calculates the cross-track error along the great-circle arc, between the A->B path and the current location.
            /// </summary>
            /// <param name="fromA"></param>
            /// <param name="toB"></param>
            /// <param name="currentLocationC"></param>
            /// <returns></returns>
            public static Distance CrossTrackErrorSlow(Coordinate fromA, Coordinate toB, Coordinate currentLocationC)
            {
                double distAB = 0;
                double distAC = 0;
                double AB = 0;
                double AC = 0;

                // Gets the distance and course from A to B, then from A to C; the distances are
                // treated as nautical miles, since the next line divides them by
                // EarthRadiansToNautical.
                FindDistanceCourseSlow(fromA, toB, ref distAB, ref AB);
                FindDistanceCourseSlow(fromA, currentLocationC, ref distAC, ref AC);

                // Spherical cross-track formula asin(sin(dAC) · sin(course AC − course AB)), with
                // dAC turned into radians and the result turned back into nautical miles. The sign
                // depends on which side of the A→B line C lies, and the value is zero when the two
                // courses match.
                double crossTrack = Math.Asin(Math.Sin(distAC / EarthRadiansToNautical) * Math.Sin(AC - AB)) * EarthRadiansToNautical;

                return Distance.FromNauticalMiles(crossTrack);
            }

            /// <summary>
            /// Calculates the cross-track error along the great-circle arc, between the A->B path and the current location.
            /// </summary>
            /// <param name="fromA"></param>
            /// <param name="toB"></param>
            /// <param name="currentLocationC"></param>
            /// <returns></returns>
            public static Distance CrossTrackError(Coordinate fromA, Coordinate toB, Coordinate currentLocationC)
            {
                Distance dAC;
                Distance dBC;
                Angle eABC;
                Angle eBAC;

                // Going by the arguments, the first call measures A to B and the second A to C;
                // the first distance is not used afterwards.
                FindDistanceCourse(fromA, toB, out dAC, out eABC);
                FindDistanceCourse(fromA, currentLocationC, out dBC, out eBAC);

                Angle a = eBAC - eABC;
                // Same formula as CrossTrackErrorSlow but worked in feet: the A-to-C distance is
                // scaled by a fixed factor into radians, and the arcsine result is scaled back by
                // a second fixed factor.
                double d = Math.Asin(Math.Sin(dBC.Feet * 4.787404208238998E-08) * a.SinOf()) * 20888147.0;

                return Distance.FromFeet(d);
            }

            #endregion // angles

            public static double DegreesToRadians( double degrees )
            {
                // Multiplies by the radians-per-degree factor, so 180 gives about 3.14159 and 90
                // about 1.5708.
                return  ( degrees*0.017453292519943295 );
            }
		}
	}
}
