/*
 * A static toolkit of geometry and number helpers, built around trigonometry read from tables
 * instead of computed per call. The static constructor fills the sine and cosine dictionaries
 * once, and Sin, Cos, SinDegrees and CosDegrees only reduce their argument to a key and look it
 * up. The nested TrigMath struct keeps its own fixed-point interpolation tables, which its static
 * constructor builds over a quarter turn and which SinOf_s25 and CosOf_s25 read by folding any
 * angle into that quarter. DistanceFromLineCalculator tests latitude/longitude coordinates against
 * one line, and Averager keeps a running mean over the most recent samples.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo
{
    public static class MathUtil
    {
        #region Sin/Cos tables

        /// <summary>
        /// Whole-step table with keys 0 to 359. It is filled once by the static constructor and
        /// read by CosDegrees(int), which wraps its argument into that key range first.
        /// </summary>
        public static Dictionary<int, double> _CosCache = new Dictionary<int, double>();
        /// <summary>
        /// Finer table with keys 0 to 3599. It is read by Cos(double) and CosDegrees(double), which
        /// both reduce their input to a key in that range before the lookup.
        /// </summary>
        public static Dictionary<int, double> _CosCacheTenths = new Dictionary<int, double>();
        public static Dictionary<int, double> _SinCache = new Dictionary<int, double>();
        public static Dictionary<int, double> _SinCacheTenths = new Dictionary<int, double>();

        #endregion

        /// <summary>
        /// Runs once, before any member of MathUtil is first used, so every table is complete
        /// before the first lookup. The tenths loop fills the sine and cosine dictionaries from the
        /// same angle value in one pass.
        /// </summary>
        static MathUtil()
        {
            for (int i = 0; i <= 359; ++i)
            {
                double deg = Utilities.Geo.DegreesToRadians(i);
                _SinCache.Add(i, Math.Sin(deg));
            }

            for (int i = 0; i <= 359; ++i)
            {
                double deg = Utilities.Geo.DegreesToRadians(i);
                _CosCache.Add(i, Math.Cos(deg));
            }
            for (int i = 0; i <= 3599; i++)
            {
                // Each key is turned into the angle handed to Math.Sin and Math.Cos by multiplying
                // it by this fixed step. CosDegrees(double) and SinDegrees(double) reach these
                // keys by taking their degree argument times 10.
                double deg = i * 0.0017453292519943296;
                _SinCacheTenths.Add(i, Math.Sin(deg));
                _CosCacheTenths.Add(i, Math.Cos(deg));
            }
        }

        public const double HalfPi = Math.PI / 2.0;
        public const float HalfPiF = (float)(Math.PI / 2.0);
        public const double Pi = Math.PI;
        public const float PiF = (float) Math.PI;
        public const double TwoPi = Math.PI * 2.0;
        public const float TwoPiF = (float)(Math.PI * 2.0);


        /// <summary>
        /// Applies the standard rotation with the sine and cosine supplied by Angle: X = x·cos −
        /// y·sin, Y = x·sin + y·cos. Each coordinate is rounded to the nearest integer. For
        /// example, with sin 1 and cos 0, the point (10, 0) maps to (0, 10).
        /// </summary>
        public static Point Rotate(double x, double y, lorriRo.Angle angle)
        {

            double ca, sa;

            Point P = new Point();

            sa = angle.SinOf();
            ca = angle.CosOf();

            P.Y = (int)Math.Round((x * sa) + (y * ca));
            P.X = (int)Math.Round((x * ca) - (y * sa));

            return P;
        }
        /// <summary>
        /// Moves r1 in a direction to make sure it doesn't overlap r2.
        /// </summary>
        public static void ResolveRectangleOverlap(ref Rectangle r1, Rectangle r2)
        {
            // Each value is how far r1 would have to travel along one axis to clear r2 on that
            // side. The branches below pick the smallest of the four. No overlap test is made
            // first, so r1 is repositioned whatever the two rectangles are.
            int leftOverlap, rightOverlap, topOverlap, bottomOverlap;
            leftOverlap = r1.Right - r2.Left;
            rightOverlap = r2.Right - r1.Left;
            topOverlap = r1.Bottom - r2.Top;
            bottomOverlap = r2.Bottom - r1.Top;

            // On ties the later choice wins. When an overlap equals the one it is compared with,
            // the code falls through to the next side, and the final fallback is always placing r1
            // below r2.
            if (leftOverlap < rightOverlap)
            {
                if (leftOverlap < topOverlap)
                {
                    if (leftOverlap < bottomOverlap)
                    {
                        // Placing r1 to the left or right leaves a 5-unit gap. The vertical moves
                        // place r1 edge to edge with r2. Example: r1 (0,0,10,10) and r2
                        // (8,2,10,10) give overlaps left 2, right 18, top 8, bottom 12. Left wins,
                        // so r1.X becomes 8 − 10 − 5 = −7.
                        r1.X = r2.Left - r1.Width - 5;
                    }
                    else
                    {
                        r1.Y = r2.Bottom;
                    }
                    return;
                }
                if (topOverlap < bottomOverlap)
                {
                    r1.Y = r2.Top - r1.Height;
                    return;
                }
                r1.Y = r2.Bottom;
                return;
            }

            if (rightOverlap < topOverlap)
            {
                if (rightOverlap < bottomOverlap)
                {
                    r1.X = r2.Right + 5;
                    return;
                }
                r1.Y = r2.Bottom;
                return;
            }

            if (topOverlap < bottomOverlap)
            {
                r1.Y = r2.Top - r1.Height;
                return;
            }
            r1.Y = r2.Bottom;
        }

        /// <summary>
        /// Scans the points once, tracking the extremes on each axis. Width and height are max −
        /// min with no +1. Points at X 2 and 5 give width 3, so the extreme points sit on
        /// Rectangle.Right and Bottom, which Rectangle.Contains treats as outside.
        /// </summary>
        public static Rectangle FindBoundingRectangle(IEnumerable<Point> points)
        {
            int minValY = Int32.MaxValue;
            int minValX = Int32.MaxValue;
            int maxValY = Int32.MinValue;
            int maxValX = Int32.MinValue;

            foreach (Point location in points)
            {
                if (location.Y < minValY)
                {
                    minValY = location.Y;
                }
                if (location.X < minValX)
                {
                    minValX = location.X;
                }
                if (location.Y > maxValY)
                {
                    maxValY = location.Y;
                }
                if (location.X > maxValX)
                {
                    maxValX = location.X;
                }
            }
            return new Rectangle(minValX, minValY, maxValX - minValX, maxValY - minValY);
        }

        /// <summary>
        /// With no arguments the loop never runs, and Min returns Int32.MaxValue (Max returns
        /// Int32.MinValue). A null array throws when Length is read.
        /// </summary>
        public static int Min(params int[] values)
        {
            int min = Int32.MaxValue, val;
            for (int i = 0; i < values.Length; ++i)
            {
                val = values[i];
                if (val < min)
                    min = val;
            }
            return min;
        }
        public static int Max(params int[] values)
        {
            int max = Int32.MinValue, val;
            for (int i = 0; i < values.Length; ++i)
            {
                val = values[i];
                if (val > max)
                    max = val;
            }
            return max;
        }


        /// <summary>
        /// The arguments come as (min, max, value), unlike Clamp, which takes (value, min, max).
        /// Math.Min applies the upper bound first, so with minValue above maxValue the result is
        /// always minValue. Example: MinMax(10, 5, 7) gives 10.
        /// </summary>
        public static double MinMax(double minValue, double maxValue, double value)
        {

            return Math.Max(minValue, Math.Min(maxValue, value));
        }

        public static int MinMax(int minValue, int maxValue, int value)
        {

            return Math.Max(minValue, Math.Min(maxValue, value));
        }


        public static double DistanceBetweenPoints(double p1x, double p1y, double p2x, double p2y)
        {
            return Math.Sqrt(Math.Pow(Math.Abs(p1x - p2x), 2.0) + Math.Pow(Math.Abs(p1y - p2y), 2.0));
        }
        /// <summary>
        /// Works entirely in int. Coordinate differences must be small enough that the sum of their
        /// squares fits in Int32.
        /// </summary>
        public static int DistanceSquaredBetweenPoints(Point p1, Point p2)
        {
            int diffX = p1.X - p2.X;
            int diffY = p1.Y - p2.Y;
            return diffX * diffX + diffY * diffY;
        }
        /// <summary>
        /// The cast truncates the square root toward zero. (0,0) to (1,1) gives √2, which becomes
        /// 1. FindPointDistance returns the same distance without truncation.
        /// </summary>
        public static int DistanceBetweenPoints(Point p1, Point p2)
        {
            int diffX = p1.X - p2.X;
            int diffY = p1.Y - p2.Y;
            return (int)Math.Sqrt(diffX * diffX + diffY * diffY);
        }
        /// <summary>
        /// Math.Atan2 gives the direction from the first point to the second, converted to degrees
        /// and then offset by 90 through Geo.AddDegrees. A second point directly above (smaller Y,
        /// same X) gives Atan2(−1, 0) = −90, plus 90 = 0. A point directly to the right gives 0 +
        /// 90 = 90.
        /// </summary>
        public static double AngleBetweenPoints(double px1, double py1, double px2, double py2)
        {
            double deltaX = px2 - px1;
            return Utilities.Geo.AddDegrees(Utilities.Geo.RadiansToDegrees(Math.Atan2(py2 - py1, deltaX)), 90d);
        }
        /// <summary>
        /// Computes ln(x + √(x² + 1)), the inverse hyperbolic sine of the argument.
        /// </summary>
        public static double AsinH(double radians)
        {
            return Math.Log(radians + Math.Sqrt(radians * radians + 1));
        }
        /// <summary>
        /// Finds the bounding box of the vertices first and returns false at once for a test point
        /// outside it. Otherwise it casts a ray toward (Int32.MaxValue, Int32.MaxValue) and counts
        /// the polygon edges for which FindLineIntersect reports a crossing. An odd count means
        /// inside.
        /// </summary>
        public static bool ContainsPoint(Point[] points, Point testPoint)
        {
            Point topLeft = new Point(Int32.MaxValue, Int32.MaxValue);
            Point bottomRight = new Point(Int32.MinValue, Int32.MinValue);

            for (int i = 0; i < points.Length; ++i)
            {
                Point p = points[i];

                topLeft.X = Math.Min(p.X, topLeft.X);
                topLeft.Y = Math.Min(p.Y, topLeft.Y);
                bottomRight.Y = Math.Max(p.Y, bottomRight.Y);
                bottomRight.X = Math.Max(p.X, bottomRight.X);
            }
            if (testPoint.X < topLeft.X || testPoint.X > bottomRight.X || testPoint.Y < topLeft.Y || testPoint.Y > bottomRight.Y)
            {
                return false;
            }

            int intersectionCount = 0;
            Point rayEnd = new Point(Int32.MaxValue, Int32.MaxValue);
            Point end;
            double x_r, y_r;
            int count = points.Length - 1;
            for (int i = 0; i <= count; ++i)
            {
                // The last vertex pairs with points[0], so the closing edge of the polygon is
                // counted too.
                if (i == points.Length - 1)
                {
                    end = points[0];
                }
                else
                {
                    end = points[i + 1];
                }
                x_r = 0;
                y_r = 0;
                if (FindLineIntersect(testPoint, rayEnd, points[i], end, ref x_r, ref y_r))
                {
                    intersectionCount++;
                }
            }
            return ((intersectionCount % 2) == 1);
        }

        /// <summary>
        /// The radian argument is scaled by the constant and rounded to a key in the tenths table.
        /// Values beyond the range of int are not handled.
        /// </summary>
        public static double Cos(double radians)
        {
            // C#'s % keeps the sign of the dividend, so a negative angle leaves a negative
            // remainder, and the loop lifts it into 0–3599. Example: −0.5 gives round(−286.48) =
            // −286, then −286 + 3600 = 3314.
            var index = (int)Math.Round(radians * 572.957795) % 3600;
            while (index < 0)
            {
                index += 3600;
            }
            return _CosCacheTenths[index];
        }
        /// <summary>
        /// Math.Round uses banker's rounding by default. 45.04 × 10 = 450.4 gives key 450, but 0.25
        /// × 10 = 2.5 rounds to 2. −90 gives −900, then 2700. The local named radians holds this
        /// table key.
        /// </summary>
        public static double CosDegrees(double degrees)
        {
            int radians = (int)Math.Round(degrees * 10) % 3600;
            while (radians < 0)
            {
                radians += 3600;
            }
            return _CosCacheTenths[radians];
        }
        /// <summary>
        /// Negative input is raised by whole turns one at a time, so −720 takes two passes and
        /// reads key 0. Input above 359 is reduced by the modulo.
        /// </summary>
        public static double CosDegrees(int degrees)
        {
            while (degrees < 0)
            {
                degrees += 360;
            }

            return _CosCache[degrees % 360];
        }
        /// <summary>
        /// (eˣ + e⁻ˣ) / 2, with e⁻ˣ computed as 1/eˣ so Math.Exp is called only once.
        /// </summary>
        public static double CosH(double value)
        {
            double exp = Math.Exp(value);
            return (exp + 1.0 / exp) / 2.0;
        }

        /// <summary>
        /// Treats both pairs of points as infinite lines and writes their crossing point to x and
        /// y. The segment endpoints only fix each line, and no test is made that the crossing lies
        /// between them. Two vertical lines, or two distinct parallel lines, return false.
        /// </summary>
        public static bool FindLineIntersect(Point Line1Start, Point Line1End, Point Line2Start, Point Line2End,
                                             ref double x, ref double y)
        {
            double m1, m2;

            if (Line1End.X - Line1Start.X != 0)
                m1 = ((Line1End.Y - Line1Start.Y) / (double)(Line1End.X - Line1Start.X));
            else
            {
                if (Line2End.X - Line2Start.X != 0)
                    m2 = ((Line2End.Y - Line2Start.Y) / (double)(Line2End.X - Line2Start.X));
                else
                    return false;

                x = Line1Start.X;
                y = (m2 * Line1Start.X) - ((m2 * Line2Start.X) - Line2Start.Y);
                return true;
            }

            if (Line2End.X - Line2Start.X != 0)
                m2 = ((Line2End.Y - Line2Start.Y) / (double)(Line2End.X - Line2Start.X));
            else
            {
                x = Line2Start.X;
                y = (m1 * Line2Start.X) - ((m1 * Line1Start.X) - Line1Start.Y);
                return true;
            }

            double b1, b2;

            // b1 and b2 are the y-intercepts, b = y − m·x.
            b1 = (m1 * Line1Start.X - Line1Start.Y) * -1; //line 1
            b2 = (m2 * Line2Start.X - Line2Start.Y) * -1; //line 2
            if (m1 == m2 && b1 != b2)
                return false;
            // When one line is horizontal, y is fixed by that line and x is solved from the other
            // line's equation.
            if (m1 == 0)
            {
                y = Line1Start.Y;
                x = (Line1Start.Y - b2) / m2;
            }
            else if (m2 == 0)
            {
                y = Line2Start.Y;
                x = (Line2Start.Y - b1) / m1;
            }
            else
            {
                y = (b1 * (m2 / m1) - b2) / ((m2 / m1) - 1.0);
                x = (y - b1) / m1;
            }
            return true;
        }

        public static double Pow(double x, double y)
        {
            return Math.Pow(x, y);
        }

        /// <summary>
        /// Same key reduction as Cos, reading the sine table instead.
        /// </summary>
        public static double Sin(double radians)
        {
            var index = (int)Math.Round(radians * 572.957795) % 3600;
            while (index < 0)
            {
                index += 3600;
            }
            return _SinCacheTenths[index];
        }
        public static double SinDegrees(double degrees)
        {
            int radians = (int)Math.Round(degrees * 10) % 3600;
            while (radians < 0)
            {
                radians += 3600;
            }
            return _SinCacheTenths[radians];
        }
        public static double SinDegrees(int degrees)
        {
            while (degrees < 0)
            {
                degrees += 360;
            }

            return _SinCache[degrees % 360];
        }
        public static double SinH(double value)
        {
            double exp = Math.Exp(value);
            return (exp - 1.0 / exp) / 2.0;
        }
        /// <summary>
        /// Same Euclidean distance as DistanceBetweenPoints(Point, Point), but returned as a double
        /// without truncation.
        /// </summary>
        public static double FindPointDistance(Point startPoint, Point endPoint)
        {
            int diffX = endPoint.X - startPoint.X;
            int diffY = endPoint.Y - startPoint.Y;
            return Math.Sqrt(diffX * diffX + diffY * diffY);
        }
        /// <summary>
        /// Moves away from initialPoint by sin·distance in X and cos·distance in Y, subtracting
        /// both. Angle 0 therefore moves toward smaller Y: from (50,50) at distance 10, angle 0
        /// gives (50,40) and angle π/2 gives (40,50). The sine and cosine come from the lookup
        /// tables, and the offsets are truncated toward zero.
        /// </summary>
        public static void PointAtDistanceAndAngle(Point initialPoint, double distance, double angleRadians, out Point newPoint)
        {
            int xDistance = (int)(MathUtil.Sin(angleRadians) * distance);
            int yDistance = (int)(MathUtil.Cos(angleRadians) * distance);

            newPoint = new Point(initialPoint.X - xDistance, initialPoint.Y - yDistance);
        }

        public static int SnapToIncrement(int val, int incrementSize)
        {
            return SnapToIncrement(val, incrementSize, 0);
        }
        /// <summary>
        /// Adds half an increment (incrementSize &gt;&gt; 1), then lets integer division truncate.
        /// For values at or above baseValue this rounds to the nearest step. Example: step 5 at
        /// base 0 turns 17 into 19/5 = 3, giving 15, and 18 into 20/5 = 4, giving 20. A step of 0
        /// throws DivideByZeroException.
        /// </summary>
        public static int SnapToIncrement(int val, int incrementSize, int baseValue)
        {
            int offset = incrementSize >> 1;
            int a = ((val + offset) - baseValue) / incrementSize;
            return baseValue + (a * incrementSize);
        }
        /// <summary>
        /// Returns minVal when val is below it, otherwise maxVal when val is above that; the bounds
        /// are inclusive.
        /// </summary>
        public static int Clamp(int val, int minVal, int maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else if (val > maxVal)
            {
                val = maxVal;
            }

            return val;
        }
        public static double Clamp(double val, double minVal, double maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else if (val > maxVal)
            {
                val = maxVal;
            }

            return val;
        }
        public static long Clamp(long val, long minVal, long maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else if (val > maxVal)
            {
                val = maxVal;
            }

            return val;
        }
        /// <summary>
        /// Same as Clamp(int, int, int), but the clamped value is also written back into the
        /// caller's variable.
        /// </summary>
        public static int Clamp(ref int val, int minVal, int maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else if (val > maxVal)
            {
                val = maxVal;
            }

            return val;
        }
        public static bool InRange(int val, int minVal, int maxVal)
        {
            return val >= minVal && val <= maxVal;
        }

        /// <summary>
        /// 1.8·c + 32. Example: 100 gives 212. ConvertFahrenheitToCelsius inverts it: 212 gives
        /// 100.
        /// </summary>
        public static double ConvertCelsiusToFahrenheit(double c)
        {
            return 1.8 * c + 32.0;
        }

        public static double ConvertFahrenheitToCelsius(double f)
        {
            return (5.0 / 9.0) * (f - 32.0);
        }

        /// <summary>
        /// Counts set bits by testing the lowest bit and shifting right until the mask is empty.
        /// 0b1011 gives 3, and 0 gives 0.
        /// </summary>
        public static int FindBitCount(ushort mask)
        {
            int count = 0;
            while (mask > 0)
            {
                if ((mask & 1) != 0)
                {
                    count++;
                }
                mask >>= 1;
            }
            return count;
        }

        public static string GetDisplayString(int rawValue, int roundingResolution, string suffix)
        {
            int value = rawValue;
            if (roundingResolution > 1)
            {
                // The tiny factor pushes exact halves away from zero, where banker's rounding
                // would send them to the even neighbour. Example: raw 25 at resolution 10 gives
                // 2.50000000000025, which rounds to 3, so 30; without the factor, 2.5 rounds to 2,
                // giving 20.
                value = roundingResolution * (int)Math.Round(1.0000000000001 * rawValue / roundingResolution);
            }
            // The format is picked from rawValue, not from the rounded value. So 9996 at
            // resolution 10 displays 10000 using the format chosen for values under 10000.
            string format = Math.Abs(rawValue) < 10000 ? StringTable.Lookup(7825) : StringTable.Lookup(28428);
            if (string.IsNullOrEmpty(suffix))
            {
                return value.ToString(format);
            }
            return value.ToString(format) + suffix;
        }

        /// <summary>
        /// A fixed-point table entry: ValueOrigin is the function value at the start of one angle
        /// increment, and SlopeInterpolationsPerSecond is its rate of change. Both are scaled by
        /// PrecisionFactor (2^25). The static members hold the sine and cosine tables and a small
        /// arcsine table, and answer lookups in integers.
        /// </summary>
        public struct TrigMath
        {
            /// <summary>
            /// Both arguments are multiplied by 2^25 and rounded to int.
            /// </summary>
            public TrigMath(double valueOrigin, double deltaPerMinute)
            {
                ValueOrigin = (int)Math.Round(valueOrigin * PrecisionFactor);
                SlopeInterpolationsPerSecond = (int)Math.Round(deltaPerMinute * PrecisionFactor);
            }

            public override string ToString()
            {
                return StartingValue.ToString("G3") + " + " + ChangeToNextEntry.ToString("G3");
            }

            public double StartingValue
            {
                get { return ValueOrigin * InversePrecisionFactor; }
            }
            /// <summary>
            /// Reverses the fixed-point scaling to give the value change across one entry. With the
            /// slope the static constructor passes in, 2·delta·(1/256)·32768, this works out to 256
            /// · 2·delta·128 / 2^15 = 2·delta, the change over the two radiansSteps each entry
            /// spans.
            /// </summary>
            public double ChangeToNextEntry
            {
                get { return SecondsPerAngleIncrement * SlopeInterpolationsPerSecond * InversePrecisionFactor * InverseInterpolationFactor; }
            }
            public double NextEntryValue
            {
                get { return StartingValue + ChangeToNextEntry; }
            }
            public int ValueOrigin;
            public int SlopeInterpolationsPerSecond;
            public const int InterpolationBitShifts = 15;

            public const int InterpolationFactor = 1 << InterpolationBitShifts;
            public const double InverseInterpolationFactor = 1.0 / InterpolationFactor;
            public const int PrecisionBitShift = 25;
            public const int PrecisionFactor = 1 << PrecisionBitShift;
            public const double InversePrecisionFactor = 1.0 / PrecisionFactor;

            public const int SecondsToAngleIncrementBitsShift = 8;
            public const int SecondsPerAngleIncrement = 1 << SecondsToAngleIncrementBitsShift;
            public const double AngleIncrementsPerSecond = 1.0 / SecondsPerAngleIncrement;

            /// <summary>
            /// AngleIncrementRadians divides a quarter turn into 90·15 = 1350 increments, which is
            /// why the tables hold 1351 entries: indexes 0 through 1350.
            /// </summary>
            public const double AngleIncrementDegrees = 1.0 / 15.0;
            public const double AngleIncrementRadians = Math.PI / 2 / (90 * 15);
            public const int BaseUnitShiftsToTrigAngleUnit = 23;
            public static double SinOf(lorriRo.Coordinate1 coord1)
            {
                return SinOf_s25(coord1) * InversePrecisionFactor;
            }
            /// <summary>
            /// Returns sine scaled by 2^25. The angle is folded into the first quarter using sin(x
            /// + half turn) = −sin x and sin(half turn − x) = sin x, and then one entry is
            /// interpolated. 345600 &gt;&gt; 8 = 1350, the last table index, so 345600 units is a
            /// quarter turn, 691200 a half and 1382400 a full turn.
            /// </summary>
            public static int SinOf_s25(Coordinate1 coord1)
            {
                int quadrantMultiplier = 1;
                int baseUnits = coord1.BaseUnits;
                // Adding 256 before shifting by 9 rounds the base units to the nearest multiple of
                // 512. baseUnits is shifted by matching amounts below (1382400·512 = 707788800),
                // so the two stay aligned for the fine correction.
                int unitsForInterpolation = (baseUnits + SecondsPerAngleIncrement) >> 9;

                while (unitsForInterpolation > 1382400)
                {
                    unitsForInterpolation -= 1382400;
                    baseUnits -= 707788800;
                }
                while (unitsForInterpolation < 0)
                {
                    unitsForInterpolation += 1382400;
                    baseUnits += 707788800;
                }
                if (unitsForInterpolation > 691200)
                {
                    unitsForInterpolation -= 691200;
                    baseUnits -= 353894400;
                    quadrantMultiplier = -1;
                }
                // Mirrors an angle in the second quarter back into the first. Both the coarse and
                // the base-unit forms are reflected.
                if (unitsForInterpolation > 345600)
                {
                    unitsForInterpolation = 691200 - unitsForInterpolation;
                    baseUnits = 353894400 - baseUnits;
                }
                int coordinate_index = unitsForInterpolation >> SecondsToAngleIncrementBitsShift;

                TrigMath here = durationsOfSin[coordinate_index];
                // The low 8 bits are the position within the entry, 0–255. Multiplying by the
                // slope and shifting by 15 gives the s25 offset. A full 256 steps adds Slope/128,
                // the entry's whole change.
                int result = (unitsForInterpolation - (coordinate_index << SecondsToAngleIncrementBitsShift))
                    * here.SlopeInterpolationsPerSecond >> InterpolationBitShifts;
                // Only the first entries, where sine is small, add the part of the angle lost to
                // the 512-unit rounding. One interpolation unit is 512 base units, so the shift is
                // 15 + 9 = 24.
                if (coordinate_index < 7)
                {
                    result += (baseUnits - (unitsForInterpolation << 9)) * here.SlopeInterpolationsPerSecond >> 24;
                }
                return quadrantMultiplier * (here.ValueOrigin + result);
            }
            public static double CosOf(Coordinate1 coord1)
            {
                return CosOf_s25(coord1) * InversePrecisionFactor;
            }
            /// <summary>
            /// Same layout as SinOf_s25, but uses cos(full turn − x) = cos x to fold the second
            /// half, and cos(half turn − x) = −cos x to fold the second quarter.
            /// </summary>
            public static int CosOf_s25(Coordinate1 coord1)
            {
                int quadrantMultiplier = 1;
                int baseUnits = coord1.BaseUnits;
                int unitsForInterpolation = (baseUnits + SecondsPerAngleIncrement) >> 9;

                while (unitsForInterpolation > 1382400)
                {
                    unitsForInterpolation -= 1382400;
                    baseUnits -= 707788800;
                }
                while (unitsForInterpolation < 0)
                {
                    unitsForInterpolation += 1382400;
                    baseUnits += 707788800;
                }
                if (unitsForInterpolation > 691200)
                {
                    unitsForInterpolation = 1382400 - unitsForInterpolation;
                    baseUnits = 707788800 - baseUnits;
                }
                if (unitsForInterpolation > 345600)
                {
                    unitsForInterpolation = 691200 - unitsForInterpolation;
                    baseUnits = 353894400 - baseUnits;
                    quadrantMultiplier = -1;
                }
                int coordinate_index = unitsForInterpolation >> SecondsToAngleIncrementBitsShift;

                TrigMath here = durationsOfCos[coordinate_index];
                int result = (unitsForInterpolation - (coordinate_index << SecondsToAngleIncrementBitsShift))
                    * here.SlopeInterpolationsPerSecond >> InterpolationBitShifts;
                // The fine correction applies at the top of the quarter, from index 1342, where
                // cosine approaches zero.
                if (coordinate_index >= 1342)
                {
                    result += (baseUnits - (unitsForInterpolation << 9)) * here.SlopeInterpolationsPerSecond >> 24;
                }
                return quadrantMultiplier * (here.ValueOrigin + result);
            }
            private static TrigMath[] durationsOfSin = new TrigMath[1351];
            private static TrigMath[] durationsOfCos = new TrigMath[1351];

            private static short[] arc_sin_degreesA_s4096;
            private static short[] arc_sin_degreesB_s4096;
            /// <summary>
            /// ratio_s12 is the sine value times 4096, clamped to magnitude 4095, and the sign is
            /// restored at the end. The result comes from the 65-entry tables by linear
            /// interpolation. Example: 2048 (one half) reads group 32 with k = 0, whose stored
            /// value is round(30·16) = 480, and returns (480 + 8) &gt;&gt; 4 = 30.
            /// </summary>
            public static int FastArcSinDegrees(int ratio_s12)
            {
                int sa = 1;
                if (ratio_s12 < 0)
                {

                    sa = -1;
                    ratio_s12 = -ratio_s12;
                }
                if (ratio_s12 > 4095)
                {
                    ratio_s12 = 4095;
                }
                int y_s4;
                // The upper 6 bits select one of 64 groups, and the lower 6 bits (k, 0–63) give
                // the position within it.
                int group = ratio_s12 >> 6;
                int deg_a = arc_sin_degreesA_s4096[group];
                int k = ratio_s12 & ((1 << 6) - 1);
                // Table B holds four times each group's rise, so B·k/256 equals rise·k/64, the
                // linear share. The +128 rounds the result.
                int deg_b = (arc_sin_degreesB_s4096[group] * k + 128) >> 8;

                deg_a += deg_b;

                // Table values are 16 times the converted angle. Adding 8 and shifting by 4 rounds
                // off that scale.
                y_s4 = sa * ((deg_a + 8) >> 4);
                return y_s4;
            }
            /// <summary>
            /// Fills the arcsine tables and the 1351 sine and cosine entries once, before any
            /// TrigMath member is used.
            /// </summary>
            static TrigMath()
            {
                const int limit = 1351;
                const double radiansStep = 0.0005817764173314432;

                arc_sin_degreesA_s4096 = new short[65];
                arc_sin_degreesB_s4096 = new short[65];

                double previousSixteens = 0;
                for (int group = 0; group <= 64; ++group)
                {
                    double d_ratio = group / 64.0;
                    short sixteens = (short)Math.Round(57.29577951308232 * Math.Asin(d_ratio) * 16.0);
                    arc_sin_degreesA_s4096[group] = sixteens;
                    double k = sixteens - previousSixteens;
                    previousSixteens = sixteens;
                    if (group > 0)
                    {
                        // Each group's B entry is the rise to the next group times 4, so the entry
                        // for group g is written while group g + 1 is being computed.
                        arc_sin_degreesB_s4096[group - 1] = (short)Math.Round(k * 4.0);
                    }
                }

                double radians = 0;
                try
                {
                    for (int i = 0; i < limit; ++i)
                    {
                        // The step is added twice per entry, so entry i covers 2i to 2i + 2 steps.
                        // The sine is sampled at the midpoint, and subtracting delta extends that
                        // back to the entry's start.
                        radians += radiansStep;
                        double sinOfRadians = Math.Sin(radians);
                        radians += radiansStep;
                        double delta = Math.Sin(radians) - sinOfRadians;
                        double slope = 2.0 * delta * AngleIncrementsPerSecond * 32768.0;
                        TrigMath T = new TrigMath(sinOfRadians - delta, slope);
                        // Only the final entries pass the quarter turn. A falling slope there is
                        // replaced by a flat 1.0, and a rising slope is lowered by 46 until the
                        // entry's end value no longer exceeds 1.
                        if (radians > MathUtil.HalfPi)
                        {
                            if (T.SlopeInterpolationsPerSecond < 0)
                            {
                                T = new TrigMath(1.0, 0.0);
                            }
                            else
                            {
                                while (T.NextEntryValue > 1)
                                {
                                    T.SlopeInterpolationsPerSecond -= 46;
                                }
                            }
                        }
                        durationsOfSin[i] = T;
                    }

                    radians = 0;
                    for (int j = 0; j < limit; ++j)
                    {
                        double cos1 = Math.Cos(radians);
                        radians += radiansStep;
                        // Holds the cosine sample at the quarter turn. The loop then raises any
                        // final slope by 43 until the entry's end value is no longer below zero.
                        if (radians > MathUtil.HalfPi)
                        {
                            radians = MathUtil.HalfPi;
                        }
                        double cos2 = Math.Cos(radians);
                        radians += radiansStep;
                        double delta = cos2 - cos1;
                        double slope = 2.0 * delta * AngleIncrementsPerSecond * 32768.0;
                        TrigMath T = new TrigMath(cos1, slope);
                        if (radians > MathUtil.HalfPi)
                        {
                            while (T.NextEntryValue < 0)
                            {
                                T.SlopeInterpolationsPerSecond += 43;
                            }
                        }
                        durationsOfCos[j] = T;
                    }
                }
                catch (Exception E)
                {
                    // If building fails, the failure is logged and any entries not yet filled keep
                    // their default zero value.
                    Log.Critical(StringTable.Lookup(104189), E);
                }

            }
        }


        /// <summary>
        /// Represents a line in latitude/longitude base units as lat = Slope·lon + Offset.
        /// Slope·lon − lat + Offset is the signed vertical residual, and dividing it by
        /// Denominator, √(Slope² + 1), gives the perpendicular distance. The methods compare raw
        /// residuals against ScaledMaxUnitsFromLine instead of dividing every time.
        /// </summary>
        public class DistanceFromLineCalculator
        {
            public double Slope;

            public const int NegativeSideMarker = -1;

            public long Offset;

            public double Denominator;

            public Coordinate1 MaxDistanceFromLine;

            public long ScaledMaxUnitsFromLine;

            public double RXFactor;

            public double RYFactor;

            public Coordinate PointS;

            public bool IsMajorAxisLatitude;

            public Coordinate LineStart, LineEnd, EndOffset;
            /// <summary>
            /// MajorAxisStart, MajorAxisSpan, MajorAxisOffsetBitShifts, PointS and the R factors
            /// are set only by PrepareIntersectionValues. FindClosestPoint and the along-line
            /// methods need the constructor's flag set to true, or a call to
            /// InitializeForFindingIntersections, before use.
            /// </summary>
            public Coordinate1 MajorAxisStart, MajorAxisSpan;
            public int MajorAxisOffsetBitShifts;

            public bool QueryBeyondEndpoints;

            public bool IsReadyToFindIntersections { get; private set; }

            public DistanceFromLineCalculator(Coordinate lineStart, Coordinate lineEnd, Coordinate1 maxDistanceFromLine, bool findIntersectionPointValues)
            {
                double slope, cVal;
                // Equal longitudes would make the slope division divide by zero, so lineEnd is
                // nudged by one base unit. The nudged end is what LineEnd stores.
                if (lineStart.Longitude.BaseUnits == lineEnd.Longitude.BaseUnits)
                {
                    lineEnd.Longitude.BaseUnits++;
                }
                slope = (lineEnd.Latitude.BaseUnits - lineStart.Latitude.BaseUnits) / (double)(lineEnd.Longitude.BaseUnits - lineStart.Longitude.BaseUnits);
                Slope = slope;
                cVal = slope * slope;
                Denominator = Math.Sqrt(cVal + 1.0);
                cVal = (lineStart.Latitude.BaseUnits) - (slope * lineStart.Longitude.BaseUnits);
                Offset = (long)cVal;
                MaxDistanceFromLine = maxDistanceFromLine;
                // The limit is multiplied by Denominator so that it can be compared with raw
                // residuals directly. Example: from (lat 0, lon 0) to (lat 100, lon 100), the
                // slope is 1, Denominator ≈ 1.414, and a limit of 10 becomes 14. A point at lat 0,
                // lon 10 has residual 10 ≤ 14, a perpendicular distance of about 7.07.
                ScaledMaxUnitsFromLine = (long)(maxDistanceFromLine.BaseUnits * Denominator);
                LineStart = lineStart;
                LineEnd = lineEnd;
                EndOffset = LineEnd - LineStart;

                if (findIntersectionPointValues)
                {
                    InitializeForFindingIntersections();
                }
            }

            /// <summary>
            /// Guarded by the flag, so repeated calls compute the values only once.
            /// </summary>
            public void InitializeForFindingIntersections()
            {
                if (!IsReadyToFindIntersections)
                {
                    PrepareIntersectionValues(Slope * Slope);
                }
            }

            private void PrepareIntersectionValues(double slopeSquared)
            {
                IsReadyToFindIntersections = true;
                // RXFactor and RYFactor scale a residual into the vector from a point to the
                // parallel line through the origin. PointS, at lat c/(m² + 1) and lon −m·c/(m² +
                // 1), is the point of the line nearest the origin.
                double rXEorF_BU_d = 1 / (slopeSquared + 1.0);
                RXFactor = Slope * rXEorF_BU_d;
                RYFactor = NegativeSideMarker * rXEorF_BU_d;
                double lonUnits = -Slope * Offset * rXEorF_BU_d;
                double multiplier = Offset * rXEorF_BU_d;
                PointS = Coordinate.FromBaseUnits((int)multiplier, (int)lonUnits);

                int latSpan = EndOffset.Latitude.BaseUnits;
                if (latSpan < 0)
                {
                    latSpan = -latSpan;
                }
                int lonSpan = EndOffset.Longitude.BaseUnits;
                if (lonSpan < 0)
                {
                    lonSpan = -lonSpan;
                }
                // The axis with the larger span is used to measure position along the line, so the
                // measure never divides by a tiny span.
                IsMajorAxisLatitude = latSpan > lonSpan;
                MajorAxisStart = IsMajorAxisLatitude ? LineStart.Latitude : LineStart.Longitude;
                MajorAxisSpan = IsMajorAxisLatitude ? EndOffset.Latitude : EndOffset.Longitude;

                MajorAxisOffsetBitShifts = 0;
                int span = MajorAxisSpan.BaseUnits;
                if (span < 0)
                {
                    span = -span;
                }
                // Halves the span until it is at most 2^20. Later values scaled by 1024 then stay
                // within the range of int.
                while (span > 1048576)
                {
                    MajorAxisOffsetBitShifts++;
                    span >>= 1;
                }
                if (MajorAxisOffsetBitShifts > 0)
                {
                    MajorAxisSpan.BaseUnits >>= MajorAxisOffsetBitShifts;
                }
            }

            /// <summary>
            /// Builds the same line traversed in the other direction. Slope, offset and distance
            /// values are reused, while the endpoints swap, EndOffset is negated, and the
            /// major-axis start and span are rebuilt from the old end. The copy's
            /// IsReadyToFindIntersections stays false, even though these fields are filled in.
            /// </summary>
            public static DistanceFromLineCalculator InverseOf(DistanceFromLineCalculator inverse)
            {
                Coordinate endOffset = Coordinate.FromBaseUnits(-inverse.EndOffset.Latitude.BaseUnits, -inverse.EndOffset.Longitude.BaseUnits);

                DistanceFromLineCalculator inverted = new DistanceFromLineCalculator()
                {
                    Slope = inverse.Slope,
                    Offset = inverse.Offset,
                    Denominator = inverse.Denominator,
                    MaxDistanceFromLine = inverse.MaxDistanceFromLine,
                    ScaledMaxUnitsFromLine = inverse.ScaledMaxUnitsFromLine,
                    RXFactor = inverse.RXFactor,
                    RYFactor = inverse.RYFactor,
                    PointS = inverse.PointS,

                    LineStart = inverse.LineEnd,
                    LineEnd = inverse.LineStart,
                    EndOffset = endOffset,

                    IsMajorAxisLatitude = inverse.IsMajorAxisLatitude,
                    MajorAxisStart = inverse.IsMajorAxisLatitude ? inverse.LineEnd.Latitude : inverse.LineEnd.Longitude,
                    MajorAxisSpan = inverse.IsMajorAxisLatitude ? endOffset.Latitude : endOffset.Longitude,
                    MajorAxisOffsetBitShifts = inverse.MajorAxisOffsetBitShifts
                };
                inverted.MajorAxisSpan.BaseUnits >>= inverted.MajorAxisOffsetBitShifts;
                return inverted;
            }
            private DistanceFromLineCalculator() { }

            /// <summary>
            /// Walks the four corners in order around the box and back to the first. The first call
            /// only records a side, and the || stops at the first sign change. A change means two
            /// adjacent corners lie on opposite sides of the infinite line. A corner with residual
            /// exactly 0 counts as the non-negative side.
            /// </summary>
            public bool DetermineIntersectionWithBoundingBox(lorriRo.GeoRectangle rect)
            {
                bool wasPreviousDistanceNegative = false;
                IsLineIntersection(rect.MinCoordinate, ref wasPreviousDistanceNegative);
                if (
                    IsLineIntersection(
                            new Coordinate(
                                rect.MinCoordinate.Latitude,
                                rect.MaxCoordinate.Longitude),
                            ref wasPreviousDistanceNegative) ||
                    IsLineIntersection(
                            rect.MaxCoordinate,
                            ref wasPreviousDistanceNegative) ||
                    IsLineIntersection(
                            new Coordinate(
                                rect.MaxCoordinate.Latitude,
                                rect.MinCoordinate.Longitude),
                            ref wasPreviousDistanceNegative) ||
                    IsLineIntersection(
                             rect.MinCoordinate,
                    ref wasPreviousDistanceNegative))
                {
                    return true;
                }
                return false;
            }

            public bool IsPointCloseEnough(Coordinate point)
            {
                long distance = (long)(Slope * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + Offset;
                if (distance < 0)
                {
                    distance = -distance;
                }
                return distance <= ScaledMaxUnitsFromLine;
            }
            /// <summary>
            /// Returns true whenever the side flips from the previous call, whatever the distance,
            /// so a path that steps across the line is caught. With a null flag, as on a first
            /// call, only the distance test applies. The flag always ends up holding the current
            /// side.
            /// </summary>
            public bool IsPointCloseEnough(Coordinate point, ref bool? isDistanceNegative)
            {
                long distance = (long)(Slope * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + Offset;
                bool val = distance < 0;
                if (isDistanceNegative.HasValue &&
                    isDistanceNegative.Value != val)
                {
                    isDistanceNegative = val;
                    return true;
                }
                isDistanceNegative = val;
                if (val)
                {
                    distance = -distance;
                }
                return distance <= ScaledMaxUnitsFromLine;
            }
            /// <summary>
            /// Returns the absolute residual, which is the perpendicular distance times
            /// Denominator. It is in the same units as ScaledMaxUnitsFromLine.
            /// </summary>
            public long FindDistanceToLine(Coordinate point)
            {
                long signedDistance = (long)(Slope * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + Offset;
                if (signedDistance < 0)
                {
                    return -signedDistance;
                }
                else
                {
                    return signedDistance;
                }
            }

            public long FindDistanceToLine(Coordinate point, out bool isNegative)
            {
                long signedDistance = (long)(Slope * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + Offset;
                if (isNegative = (signedDistance < 0))
                {
                    return -signedDistance;
                }
                return signedDistance;
            }

            /// <summary>
            /// Gives 1024 for a point exactly at MaxDistanceFromLine and 512 at half that. The
            /// limit must give a nonzero ScaledMaxUnitsFromLine, or the long division throws.
            /// </summary>
            public IntegerFloats.Scalar10 FindNormalizedDistanceToLine(Coordinate point)
            {
                long scalarUnits = (long)(Slope * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + Offset;
                if (scalarUnits < 0)
                {
                    scalarUnits = -scalarUnits;
                }
                IntegerFloats.Scalar10 scalarObject = new IntegerFloats.Scalar10();
                scalarObject._Units = (int)(1024L * scalarUnits / ScaledMaxUnitsFromLine);
                return scalarObject;
            }
            private IntegerFloats.Scalar10 FindNormalizedDistanceToLine(long scalarUnits)
            {
                IntegerFloats.Scalar10 scalarObject = new IntegerFloats.Scalar10();
                scalarObject._Units = (int)(1024L * scalarUnits / ScaledMaxUnitsFromLine);
                return scalarObject;
            }

            /// <summary>
            /// Reports whether this point lies on the other side of the line from the last one and
            /// records its side for the next call.
            /// </summary>
            public bool IsLineIntersection(Coordinate point, ref bool wasPreviousDistanceNegative)
            {
                bool distanceIsNegative = (long)(Slope * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + Offset < 0;
                bool val = distanceIsNegative != wasPreviousDistanceNegative;
                wasPreviousDistanceNegative = distanceIsNegative;
                return val;
            }
            /// <summary>
            /// Subtracting R projects the point onto the parallel line through the origin, and
            /// adding PointS shifts it onto this line. The result is the foot of the perpendicular
            /// from the point.
            /// </summary>
            public Coordinate FindClosestPoint(Coordinate point)
            {
                Coordinate r, delta;
                r = FindPointR(point);
                delta = point - r;
                return PointS + delta;
            }

            /// <summary>
            /// The residual is taken without Offset, so R is measured from the parallel line
            /// through the origin.
            /// </summary>
            public Coordinate FindPointR(Coordinate point)
            {
                double baseUnitsQ = 1 * (Slope * point.Longitude.BaseUnits + NegativeSideMarker * point.Latitude.BaseUnits);
                int xBU = (int)(baseUnitsQ * RXFactor);
                int yBU = (int)(baseUnitsQ * RYFactor);
                return Coordinate.FromBaseUnits(yBU, xBU);
            }

            public IntegerFloats.Scalar10 FindNormalizedDistanceFromStartLocation(Coordinate point)
            {
                Coordinate closestPoint;
                return FindNormalizedDistanceFromStartLocation(point, out closestPoint);
            }
            public IntegerFloats.Scalar10 FindNormalizedDistanceFromStartLocation(Coordinate point, out Coordinate closestPoint)
            {
                closestPoint = FindClosestPoint(point);
                return FindNormalizedDistanceFromStartLocation(point, closestPoint);
            }
            /// <summary>
            /// The closest point's offset from LineStart along the major axis is divided by that
            /// axis's span and scaled by 1024. So 0 means LineStart, 1024 means LineEnd, negative
            /// means before the start, and values above 1024 lie past the end. Example: a span of
            /// 1000 with an offset of 500 gives 512.
            /// </summary>
            public IntegerFloats.Scalar10 FindNormalizedDistanceFromStartLocation(Coordinate point, Coordinate closestPoint)
            {
                IntegerFloats.Scalar10 scalar10 = new IntegerFloats.Scalar10();
                Coordinate1 cutAssistant = (IsMajorAxisLatitude ? closestPoint.Latitude : closestPoint.Longitude) - MajorAxisStart;

                cutAssistant.BaseUnits >>= MajorAxisOffsetBitShifts;
                int magnitude = cutAssistant.BaseUnits;
                if (magnitude < 0)
                {
                    magnitude = -magnitude;
                }
                int bitHolder = 0;
                // 2,000,000 · 1024 = 2,048,000,000 still fits in an int. Larger offsets are halved
                // first, and the quotient is shifted back up afterward.
                while (magnitude > 2000000)
                {
                    ++bitHolder;
                    cutAssistant.BaseUnits >>= 1;
                    magnitude >>= 1;
                }
                int units_m = (cutAssistant.BaseUnits * 1024) / MajorAxisSpan.BaseUnits;
                if (bitHolder > 0)
                {
                    // If shifting back up would overflow, the result is capped at 2147483637.
                    int shifter_m = 2147483637 >> bitHolder;
                    if (units_m < shifter_m)
                    {
                        units_m <<= bitHolder;
                    }
                    else
                    {
                        units_m = 2147483637;
                    }
                }

                scalar10._Units = units_m;
                return scalar10;
            }

            /// <summary>
            /// The distances are unsigned, so the result fits a segment whose ends lie on opposite
            /// sides of the line. lerp is the crossing's fraction of the way from startPoint, and
            /// the return value is where the crossing lies along this line.
            /// </summary>
            public IntegerFloats.Scalar10 FindIntersectionWithLineSegment(Coordinate startPoint, Coordinate endPoint, out IntegerFloats.Scalar10 lerp)
            {
                IntegerFloats.Scalar10 scalarObject = new IntegerFloats.Scalar10();
                // The +1 keeps the divisor nonzero when both endpoints lie on the line. Example:
                // distances 30 and 10 give lerp 1024·30/41 = 749.
                long startDistance = FindDistanceToLine(startPoint), endDistance = FindDistanceToLine(endPoint), u = startDistance + endDistance + 1;
                scalarObject._Units = (int)((1 << 10) * startDistance / u);
                lerp = scalarObject;

                IntegerFloats.Scalar10 t = FindNormalizedDistanceFromStartLocation(startPoint);
                IntegerFloats.Scalar10 q = FindNormalizedDistanceFromStartLocation(endPoint);
                // Blends the along-line positions of the two endpoints by lerp. Example: with t =
                // 0, q = 1024 and lerp 749, the result is (749·1024 + 275·0) >> 10 = 749.
                int n = ((lerp._Units * q._Units) + (((1 << 10) - lerp._Units) * t._Units)) >> 10;
                scalarObject._Units = n;
                return scalarObject;
            }

        }

        /// <summary>
        /// A moving average over the most recent MaxSamples values. Total is kept incrementally, so
        /// each add touches only the new value and any value that drops out.
        /// </summary>
        public class Averager
        {
            public readonly int MaxSamples;
            public double Total;
            public double Average;
            public List<double> Samples = new List<double>();

            public Averager(int maxSamples)
            {
                MaxSamples = maxSamples;
            }

            public void AddValue(double value)
            {
                try
                {
                    Samples.Add(value);
                    Total += value;

                    // Once the limit is passed, the oldest sample leaves both the list and the
                    // total. RemoveAt(0) shifts the remaining samples down.
                    if (Samples.Count > MaxSamples)
                    {
                        Total -= Samples[0];
                        Samples.RemoveAt(0);
                    }
                    Average = Total / Samples.Count;
                }
                catch (Exception E)
                {
                    // If anything fails, the averager restarts with only this value as its
                    // history.
                    Log.Error("Error in MathUtil.Averager.AddValue(), Value: {0}, Exception: {1}", value, E);
                    Average = value;
                    Samples = new List<double>();
                    Samples.Add(value);
                    Total = value;
                }
            }

            /// <summary>
            /// Clears the history and the total. Average keeps its last value until the next
            /// AddValue.
            /// </summary>
            public void Reset()
            {
                Samples.Clear();
                Total = 0;
            }
        }

    }
}
