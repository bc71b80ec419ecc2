/*
 * Models a line through two latitude/longitude points as latitude = Slope × longitude + Intercept
 * and tests points and segments against it. Update derives the slope form. When intersection
 * finding is enabled, Update also sets the projection constants PointS, RLgFactor and RLtFactor
 * and the major-axis span. The projection, normalized-distance and precise-intersection methods
 * read those constants, so they only give meaningful values after such an Update. Segment tests
 * first reject segments whose endpoints lie strictly on the same side, then place the crossing on
 * the line's own 0..1 span.
 */
using System;

namespace lorriRo.Vision3D
{
    public class LineMath
    {
        /// <summary>
        /// True when the two values differ by less than 1e-6 in either direction; a difference of
        /// exactly 1e-6 is not close.
        /// </summary>
        public static bool IsClose(double d1, double d2)
        {
            var t = d1 - d2;
            if (t < 0) return t > -0.000001;
            return t < 0.000001;
        }

        public struct Vec2
        {
            /// <summary>
            /// Both components are NaN, but IsNull and IsValid inspect only Longitude.
            /// </summary>
            public static Vec2 NULL = new Vec2(double.NaN, double.NaN);

            public double Longitude;
            public double Latitude;
            /// <summary>
            /// Latitude comes first here, yet ToString prints Longitude first.
            /// </summary>
            public Vec2(double lt, double lg)
            {
                Latitude = lt;
                Longitude = lg;
            }

            public bool IsNull { get { return double.IsNaN(Longitude); } }
            public bool IsValid { get { return !double.IsNaN(Longitude); } }

            /// <summary>
            /// Blends each component as p1 × (1 − lerp) + p2 × lerp. For example, lerp 0.25 with
            /// latitudes 0 and 4 gives 1. Values outside 0..1 extrapolate.
            /// </summary>
            public static Vec2 Lerp(Vec2 p1, Vec2 p2, double lerp)
            {
                double invLerp = 1 - lerp;
                return new Vec2(p1.Latitude * invLerp + p2.Latitude * lerp, p1.Longitude * invLerp + p2.Longitude * lerp);
            }

            public override string ToString()
            {
                return Longitude + ", " + Latitude;
            }

            public void Normalize()
            {
                double mag = Math.Sqrt(Longitude * Longitude + Latitude * Latitude);

                Latitude /= mag;
                Longitude /= mag;
            }

            /// <summary>
            /// Results strictly between −0.00001 and 0.00001 are snapped to exactly 0, so callers
            /// can test perpendicularity with == 0.
            /// </summary>
            public double Dot(Vec2 v2)
            {
                double result = Latitude * v2.Latitude + Longitude * v2.Longitude;

                if (result < 0.00001)
                {
                    if (result > -0.00001) result = 0;
                }

                return result;
            }

            public static implicit operator Vec2(Coordinate c)
            {
                return new Vec2(c.Latitude.Degrees, c.Longitude.Degrees);
            }

            public static implicit operator Coordinate(Vec2 v)
            {
                return Coordinate.FromDegrees(v.Latitude, v.Longitude);
            }
        }

        /// <summary>
        /// Which side of the line a point lies on; default(Polarity) is Positive, the value a fresh
        /// caller variable starts with.
        /// </summary>
        public enum Polarity : byte
        {
            Positive = 0,
            Negative,
            Same
        }

        public class LineDistanceCalc
        {
            public double Slope;
            public const int Unset = -1;
            public double Intercept;
            public double Denominator;
            public double RLgFactor, RLtFactor;

            public Vec2 PointS;

            private bool _enableFindingIntersections;

            public bool EnableFindingIntersections { get { return _enableFindingIntersections; } private set { _enableFindingIntersections = value; } }
            public bool IsMajorAxisZ;
            public Vec2 LineStart, LineEnd, EndOffset;
            public double MajorAxisStart, MajorAxisSpan, InvMajorAxisSpan;
            public bool IsVertical;
            public bool UsePreciseIntersections;


            /// <summary>
            /// The flag is set before Update so that this first Update also fills in the
            /// intersection constants.
            /// </summary>
            public LineDistanceCalc(Vec2 lineStart, Vec2 lineEnd, bool findIntersectionPointValues, bool usePreciseIntersections)
            {
                EnableFindingIntersections = findIntersectionPointValues;
                Update(lineStart, lineEnd);
                UsePreciseIntersections = usePreciseIntersections;
            }

            /// <summary>
            /// Denominator is sqrt(Slope² + 1), which equals 1 only when Slope is 0.
            /// </summary>
            public bool IsHorizontal { get { return Denominator == 1; } }

            public void Update(Vec2 lineStart, Vec2 lineEnd)
            {
                // Equal longitudes would divide by zero in the slope, so the end is nudged by
                // 1e-12, giving a very large but finite slope. The nudged end is what
                // LineStart/LineEnd and EndOffset record.
                IsVertical = lineStart.Longitude == lineEnd.Longitude;
                if (IsVertical)
                {
                    lineEnd.Longitude += 1e-12;
                }

                double fA = (lineEnd.Latitude - lineStart.Latitude) / (lineEnd.Longitude - lineStart.Longitude);
                Slope = fA;

                double fC = lineStart.Latitude - fA * lineStart.Longitude;
                Intercept = fC;

                double fSqA = fA * fA;
                Denominator = Math.Sqrt(fSqA + 1);

                LineStart = lineStart;
                LineEnd = lineEnd;

                EndOffset = new Vec2(LineEnd.Latitude - LineStart.Latitude, LineEnd.Longitude - LineStart.Longitude);

                if (EnableFindingIntersections)
                {
                    UpdateIntersectionValues(fSqA);
                }
            }

            /// <summary>
            /// PointS is the foot of the perpendicular from the origin onto the line: latitude
            /// c/(a²+1), longitude −a·c/(a²+1). RLgFactor a/(a²+1) and RLtFactor −1/(a²+1) scale a
            /// point's residual into its perpendicular offset. FindClosestPoint combines these into
            /// an orthogonal projection.
            /// </summary>
            private void UpdateIntersectionValues(double fSqA)
            {
                EnableFindingIntersections = true;

                double fInvSqAPlusOne = 1 / (fSqA + 1.0);
                double fSPointX = 1 * Intercept * fInvSqAPlusOne;
                double fSPointY = -Slope * Intercept * fInvSqAPlusOne;

                PointS = new Vec2(fSPointX, fSPointY);
                double fRLgFactor = Slope * fInvSqAPlusOne;
                RLgFactor = fRLgFactor;
                double fRLtFactor = -1 * fInvSqAPlusOne;
                RLtFactor = fRLtFactor;

                double offX = EndOffset.Latitude;
                double offY = EndOffset.Longitude;
                if (offY < 0)
                    offY = -offY;
                if (offX < 0)
                    offX = -offX;

                // The coordinate with the larger absolute change becomes the axis along which
                // normalized distance is measured. This keeps the division well conditioned for
                // steep and for flat lines.
                IsMajorAxisZ = offX > offY;

                MajorAxisStart = IsMajorAxisZ ? LineStart.Latitude : LineStart.Longitude;
                MajorAxisSpan = IsMajorAxisZ ? EndOffset.Latitude : EndOffset.Longitude;

                // A zero span would make InvMajorAxisSpan infinite. It is replaced by 0.001 and
                // logged.
                if (MajorAxisSpan == 0)
                {
                    MajorAxisSpan = 0.001f;
                    Log.Error("Degenerate_LineDistanceCalc.Update", new object[0]);
                }

                InvMajorAxisSpan = 1 / MajorAxisSpan;
            }

            /// <summary>
            /// Classifies the point's side from the signed residual and compares it with the side
            /// stored by the previous call. It returns true on a side change or when the point
            /// counts as on the line, then stores the new side. Callers pass the same variable
            /// across consecutive points. For vertical lines, any residual under 7 in magnitude is
            /// treated as on the line.
            /// </summary>
            public bool IsLineIntersection(Vec2 point, ref Polarity polarity)
            {
                double D = Slope * point.Longitude - point.Latitude + Intercept;
                Polarity p2;
                if (D > 0)
                    p2 = Polarity.Positive;
                else if (D < 0)
                    p2 = Polarity.Negative;
                else
                    p2 = Polarity.Same;

                if (IsVertical && Math.Abs(D) < 7)
                    p2 = Polarity.Same;

                bool rv = p2 != polarity || p2 == Polarity.Same;
                polarity = p2;
                return rv;
            }

            public bool FindPreciseIntersection(Vec2 p1, Vec2 p2, out Vec2 intersection)
            {
                double fDP = Slope * p1.Longitude - p1.Latitude + Intercept;
                double fD = Slope * p2.Longitude - p2.Latitude + Intercept;

                // A positive product means both endpoints are strictly on the same side, so no
                // crossing is possible. A zero residual still passes.
                if (fDP * fD > 0)
                {
                    intersection = Vec2.NULL;
                    return false;
                }

                double fD2 = 0;
                double fDist = FindIntersectionWithLineSegment(p1, p2, out fD2);
                // fDist is the crossing's position along this line's own span; outside 0..1 the
                // segment crosses the infinite line beyond LineStart or LineEnd.
                if (fDist < 0 || fDist > 1)
                {
                    intersection = Vec2.NULL;
                    return false;
                }
                intersection = Vec2.Lerp(p1, p2, fD2);
                return true;
            }

            public bool IsLineIntersection(Vec2 p1, Vec2 p2)
            {
                double D1 = Slope * p1.Longitude - p1.Latitude + Intercept;
                double D2 = Slope * p2.Longitude - p2.Latitude + Intercept;
                double DP = D1 * D2;
                if (DP > 0) return false;

                if (UsePreciseIntersections)
                {
                    double lerp;
                    double distance = FindIntersectionWithLineSegment(p1, p2, out lerp);
                    if (distance >= 0 && distance <= 1)
                        return true;
                    return false;
                }
                else
                {
                    // The approximate path accepts the segment when either endpoint projects
                    // within the span. p2 is only tried when p1 projects within −0.5..1.5. For
                    // example, p1 at 1.2 leads to checking p2, while p1 at 2 returns false at
                    // once.
                    double dp1 = FindNormalizedDistanceFromStartLocation(p1);
                    if (dp1 <= 1 && dp1 >= 0f)
                        return true;

                    if (dp1 >= -.5f && dp1 <= 1.5f)
                    {
                        dp1 = FindNormalizedDistanceFromStartLocation(p2);
                        if (dp1 >= 0f && dp1 <= 1)
                            return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Returns the absolute latitude residual |a·lng − lat + c| without dividing by
            /// Denominator. For example, slope 2, intercept 1 and a point at latitude 3, longitude
            /// 2 give |4 − 3 + 1| = 2.
            /// </summary>
            public double FindDistanceToLine(Vec2 point)
            {
                double result = Slope * point.Longitude - point.Latitude + Intercept;

                return result < 0 ? -result : result;
            }

            public double FindDistanceToLine(Vec2 point, out bool isNegative)
            {
                double result = Slope * point.Longitude - point.Latitude + Intercept;
                isNegative = result < 0;

                return isNegative ? -result : result;
            }

            /// <summary>
            /// Orthogonal projection onto the infinite line. For example, slope 0 and intercept 2
            /// give PointS (lat 2, lng 0), RLgFactor 0 and RLtFactor −1. The point (lat 5, lng 3)
            /// then has bY −5, fA 0 and fB 5, and projects to (lat 2, lng 3).
            /// </summary>
            public Vec2 FindClosestPoint(Vec2 point)
            {
                double bY = Slope * point.Longitude + -1 * point.Latitude;

                double fA = bY * RLgFactor;
                double fB = bY * RLtFactor;

                return new Vec2(
                    PointS.Latitude + (point.Latitude - fB),
                    PointS.Longitude + (point.Longitude - fA));
            }

            /// <summary>
            /// The perpendicular offset that FindClosestPoint subtracts from the point, without
            /// PointS: closest = PointS + point − R.
            /// </summary>
            public Vec2 FindPointR(Vec2 point)
            {
                double bY = Slope * point.Longitude + -1 * point.Latitude;

                double fA = bY * RLgFactor;
                double fB = bY * RLtFactor;

                return new Vec2(fB, fA);
            }


            public double FindNormalizedDistanceFromStartLocation(Vec2 point)
            {
                var tempVec2 = FindClosestPoint(point);
                return FindNormalizedDistanceFromStartLocation_ClosestPoint(tempVec2);
            }

            public double FindNormalizedDistanceFromStartLocation(Vec2 point, out Vec2 closestPoint)
            {
                closestPoint = FindClosestPoint(point);
                return FindNormalizedDistanceFromStartLocation_ClosestPoint(closestPoint);
            }

            /// <summary>
            /// Maps the projection to 0 at LineStart and 1 at LineEnd along the major axis. For
            /// example, with longitude as the major axis running from 10 to 14, a closest longitude
            /// of 12 gives 0.5.
            /// </summary>
            public double FindNormalizedDistanceFromStartLocation_ClosestPoint(Vec2 closestPoint)
            {
                double result = (IsMajorAxisZ ? closestPoint.Latitude : closestPoint.Longitude) - MajorAxisStart;

                return result * InvMajorAxisSpan;
            }

            public double FindIntersectionWithLineSegment(Vec2 startPoint, Vec2 endPoint, out double lerp)
            {
                // two separate distances, one for each endpoint on the lateral line
                double dist1 = FindDistanceToLine(startPoint);
                // distance to lat line of one endpoint
                double dist2 =FindDistanceToLine(endPoint);
                // Both distances are absolute, so dist1/(dist1 + dist2) is the crossing fraction
                // only when the endpoints are on opposite sides, which both callers check first.
                // For example, distances 1 and 3 give lerp 0.25.
                double lenLerp = dist1 + dist2;

                if (Math.Abs(lenLerp) < .0000001)
                {
                    // if there's no distance shown between lines, essentially eliminate the determining factor
                    lenLerp = (lenLerp < 0) ? -.0000001 : .0000001;
                }

                // quotient of the two lines to determine where the lateral line intersects the segment
                lerp = dist1 / lenLerp;

                // linear interpolation of the normalized distances of the two endpoints
                double dinvLerp = 1 - lerp;
                // Normalized distance is affine in the point, so interpolating the endpoints'
                // values with lerp yields the crossing point's position on this line's span.
                double normDist1 = FindNormalizedDistanceFromStartLocation(startPoint);
                double normDist2 = FindNormalizedDistanceFromStartLocation(endPoint);
                return lerp * normDist2 + dinvLerp * normDist1;
            }
        }
    }
}
