using System;

namespace lorriRo
{
    /// <summary>
    /// A bearing, heading, course or turn, in 1/16 degree: the unit its callers build it from
    /// (a wind direction's (code &lt;&lt; 1) * 16, the 16 compass points 360 apart, 90 * 16 for a
    /// quarter turn, 2880 for the opposite course, 5760 for a full circle). Latitudes and
    /// longitudes are Coordinate1s (1/32768 minute); the two convert into each other, so an angle
    /// reaches the trigonometry and the coordinate code unchanged.
    /// </summary>
    [Serializable]
    public struct Angle
    {
        public const int BaseUnitsPerDegree = 16;
        public const int BaseUnitsPer90Degrees = 90 * BaseUnitsPerDegree;
        public const int BaseUnitsPer180Degrees = 180 * BaseUnitsPerDegree;
        public const int BaseUnitsPer360Degrees = 360 * BaseUnitsPerDegree;
        public const double RadiansPerDegree = Math.PI / 180.0;
        public const double DegreesPerRadian = 180.0 / Math.PI;

        /// <summary>Coordinate1 units in one angle unit (122,880).</summary>
        private const int CoordinateUnitsPerBaseUnit = Coordinate1.BaseUnitsPerDegree / BaseUnitsPerDegree;

        /// <summary>"No value" sentinel, one above MinValue, far outside any normalized angle.</summary>
        private const int NullBaseUnits = int.MinValue + 1;

        public static readonly Angle MaxValue = new Angle(int.MaxValue);
        public static readonly Angle MinValue = new Angle(int.MinValue);
        public static readonly Angle Zero = new Angle(0);
        public static readonly Angle Null = new Angle(NullBaseUnits);
        public static readonly Angle RightAngle = new Angle(BaseUnitsPer90Degrees);
        public static readonly Angle StraightAngle = new Angle(BaseUnitsPer180Degrees);

        /// <summary>The only stored state, in 1/16 degree.</summary>
        public int BaseUnits;

        private Angle(int baseUnits)
        {
            BaseUnits = baseUnits;
        }

        public int _BaseUnits
        {
            get { return BaseUnits; }
            set { BaseUnits = value; }
        }

        public bool IsNull { get { return BaseUnits == NullBaseUnits; } }
        public bool IsValid { get { return BaseUnits != NullBaseUnits; } }
        public bool IsZero { get { return BaseUnits == 0; } }
        public bool IsNotZero { get { return BaseUnits != 0; } }

        public double Degrees
        {
            get { return BaseUnits / (double)BaseUnitsPerDegree; }
            set { BaseUnits = (int)Math.Round(value * BaseUnitsPerDegree); }
        }

        public double DegreesD { get { return Degrees; } }

        public double Radians { get { return Degrees * RadiansPerDegree; } }

        public double InRadians() { return Radians; }

        /// <summary>The angle as a compass value in [0, 360) degrees.</summary>
        public double Degrees360D
        {
            get
            {
                double degrees = Degrees % 360.0;
                return degrees < 0 ? degrees + 360.0 : degrees;
            }
        }

        /// <summary>Whole compass degrees 0..359; 359.6 rounds to 0, not 360.</summary>
        public int Degrees360
        {
            get
            {
                int degrees = (int)Math.Round(Degrees360D);
                return degrees >= 360 ? degrees - 360 : degrees;
            }
        }

        public static double Degrees2Radians(double degrees)
        {
            return degrees * RadiansPerDegree;
        }

        /// <summary>Brings the angle into [-180, 180] degrees in place.</summary>
        public void Normalize()
        {
            while (BaseUnits < -BaseUnitsPer180Degrees)
                BaseUnits += BaseUnitsPer360Degrees;
            while (BaseUnits > BaseUnitsPer180Degrees)
                BaseUnits -= BaseUnitsPer360Degrees;
        }

        /// <summary>A negative angle becomes the same direction in [0, 360).</summary>
        public void ShiftToPositiveAngle()
        {
            if (BaseUnits < 0)
                BaseUnits += BaseUnitsPer360Degrees;
        }

        /// <summary>Undoes one overshoot past +180 degrees.</summary>
        public void ShiftBackToNormalized()
        {
            if (BaseUnits > BaseUnitsPer180Degrees)
                BaseUnits -= BaseUnitsPer360Degrees;
        }

        public static Angle FromBaseUnits_DontNormalize(int baseUnits)
        {
            return new Angle(baseUnits);
        }

        /// <summary>Wraps into [-180, +180): exactly +180 degrees comes back as -180.</summary>
        public static Angle FromBaseUnits(long baseUnits)
        {
            long wrapped = (baseUnits + BaseUnitsPer180Degrees) % BaseUnitsPer360Degrees;
            if (wrapped < 0)
                wrapped += BaseUnitsPer360Degrees;
            return new Angle((int)(wrapped - BaseUnitsPer180Degrees));
        }

        public static Angle FromBaseUnits(int baseUnits)
        {
            return FromBaseUnits((long)baseUnits);
        }

        public static Angle FromDegrees(double degrees)
        {
            return FromBaseUnits((long)Math.Round(degrees * BaseUnitsPerDegree));
        }

        public static Angle FromDegrees(int degrees)
        {
            return FromBaseUnits((long)degrees * BaseUnitsPerDegree);
        }

        public static Angle FromRadians(double radians)
        {
            return FromDegrees(radians * DegreesPerRadian);
        }

        /// <summary>
        /// Turns this angle by the given degrees in place, wrapped into [-180, 180), and returns
        /// the result, so both "a.AddDegrees(90);" and "b = a.AddDegrees(90);" see the turned angle.
        /// </summary>
        public Angle AddDegrees(double degrees)
        {
            this = FromBaseUnits((long)BaseUnits + (long)Math.Round(degrees * BaseUnitsPerDegree));
            return this;
        }

        public Angle NegativeAngle()
        {
            return FromBaseUnits(-(long)BaseUnits);
        }

        public double SinOf() { return MathUtil.TrigMath.SinOf((Coordinate1)this); }
        public double CosOf() { return MathUtil.TrigMath.CosOf((Coordinate1)this); }
        public int SinOf_s25() { return MathUtil.TrigMath.SinOf_s25((Coordinate1)this); }
        public int CosOf_s25() { return MathUtil.TrigMath.CosOf_s25((Coordinate1)this); }

        /// <summary>
        /// A relative bearing as a clock position, 12 o'clock straight ahead: 90 degrees is 3
        /// o'clock, 350 degrees is 12 o'clock.
        /// </summary>
        public string ToClockHour()
        {
            return ToClockHour(true);
        }

        /// <summary>The clock position; without words it is the hour alone, e.g. "3".</summary>
        public string ToClockHour(bool withWords)
        {
            int hour = (int)Math.Round(Degrees360D / 30.0) % 12;
            if (hour == 0)
                hour = 12;
            return withWords ? hour + " o'clock" : hour.ToString();
        }

        /// <summary>
        /// The smaller unsigned difference between two directions, 0..180 degrees: 350 and 10
        /// degrees differ by 20.
        /// </summary>
        public static Angle AbsDifference(Angle a, Angle b)
        {
            long diff = ((long)a.BaseUnits - b.BaseUnits) % BaseUnitsPer360Degrees;
            if (diff < 0)
                diff += BaseUnitsPer360Degrees;
            if (diff > BaseUnitsPer180Degrees)
                diff = BaseUnitsPer360Degrees - diff;
            return new Angle((int)diff);
        }

        /// <summary>The same direction as a Coordinate1 (exact).</summary>
        public static implicit operator Coordinate1(Angle angle)
        {
            long units = (long)angle.BaseUnits * CoordinateUnitsPerBaseUnit;
            return Coordinate1.FromBaseUnits_DontNormalize((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, units)));
        }

        /// <summary>The same direction as an Angle, to the nearest 1/16 degree.</summary>
        public static implicit operator Angle(Coordinate1 value)
        {
            return new Angle((int)Math.Round(value.BaseUnits / (double)CoordinateUnitsPerBaseUnit));
        }

        /// <summary>No wrapping here; callers normalize sums.</summary>
        public static Angle operator +(Angle left, Angle right) { return new Angle(left.BaseUnits + right.BaseUnits); }
        public static Angle operator -(Angle left, Angle right) { return new Angle(left.BaseUnits - right.BaseUnits); }
        public static Angle operator -(Angle value) { return new Angle(-value.BaseUnits); }
        public static double operator /(Angle top, Angle bottom) { return (double)top.BaseUnits / bottom.BaseUnits; }
        public static bool operator ==(Angle left, Angle right) { return left.BaseUnits == right.BaseUnits; }
        public static bool operator !=(Angle left, Angle right) { return left.BaseUnits != right.BaseUnits; }
        public static bool operator <(Angle left, Angle right) { return left.BaseUnits < right.BaseUnits; }
        public static bool operator >(Angle left, Angle right) { return left.BaseUnits > right.BaseUnits; }
        public static bool operator <=(Angle left, Angle right) { return left.BaseUnits <= right.BaseUnits; }
        public static bool operator >=(Angle left, Angle right) { return left.BaseUnits >= right.BaseUnits; }

        public override bool Equals(object obj)
        {
            return obj is Angle && ((Angle)obj).BaseUnits == BaseUnits;
        }

        public override int GetHashCode()
        {
            return BaseUnits;
        }

        /// <summary>Degrees with six decimal places, as a Coordinate1 writes itself.</summary>
        public override string ToString()
        {
            return Degrees.ToString("f6");
        }
    }
}
