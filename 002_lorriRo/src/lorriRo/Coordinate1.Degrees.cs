using System;

namespace lorriRo
{
    /// <summary>
    /// The members of Coordinate1 that its callers use beyond those in Coordinate1.cs.
    /// </summary>
    public partial struct Coordinate1
    {
        /// <summary>
        /// "No value" sentinel. MinValue and MaxValue already take int.MinValue and int.MaxValue
        /// as clamp bounds, so the sentinel sits one above MinValue, far outside any normalized
        /// angle.
        /// </summary>
        private const int NullBaseUnits = int.MinValue + 1;

        public static readonly Coordinate1 Null = new Coordinate1(NullBaseUnits);
        public static readonly Coordinate1 RightAngle = new Coordinate1(BaseUnitsPer90Degrees);
        public static readonly Coordinate1 StraightAngle = new Coordinate1(BaseUnitsPer180Degrees);

        public static double Degrees2Radians(double degrees)
        {
            return degrees * RadiansPerDegree;
        }

        public int _BaseUnits
        {
            get { return BaseUnits; }
            set { BaseUnits = value; }
        }

        public bool IsNull
        {
            get { return BaseUnits == NullBaseUnits; }
        }

        public bool IsValid
        {
            get { return BaseUnits != NullBaseUnits; }
        }

        public bool IsNotZero
        {
            get { return BaseUnits != 0; }
        }

        public bool IsZero
        {
            get { return BaseUnits == 0; }
        }

        public double DegreesD
        {
            get { return Degrees; }
        }

        /// <summary>
        /// The angle as a compass value in [0, 360) degrees.
        /// </summary>
        public double Degrees360D
        {
            get
            {
                double degrees = Degrees % 360.0;
                if (degrees < 0)
                    degrees += 360.0;
                return degrees;
            }
        }

        /// <summary>
        /// Whole compass degrees 0..359; 359.6 rounds to 0, not 360.
        /// </summary>
        public int Degrees360
        {
            get
            {
                int degrees = (int)Math.Round(Degrees360D);
                return degrees >= 360 ? degrees - 360 : degrees;
            }
        }

        public double InRadians()
        {
            return Radians;
        }

        /// <summary>
        /// Turns this angle by the given degrees in place, wrapped into [-180, 180), and returns
        /// the result, so both "a.AddDegrees(90);" and "b = a.AddDegrees(90);" see the turned
        /// angle.
        /// </summary>
        public Coordinate1 AddDegrees(double degrees)
        {
            this = FromBaseUnits((long)BaseUnits + (long)Math.Round(degrees * BaseUnitsPerDegree));
            return this;
        }

        public Coordinate1 NegativeAngle()
        {
            return FromBaseUnits(-(long)BaseUnits);
        }

        public int SinOf_s25()
        {
            return MathUtil.TrigMath.SinOf_s25(this);
        }

        public int CosOf_s25()
        {
            return MathUtil.TrigMath.CosOf_s25(this);
        }

        /// <summary>
        /// A relative bearing as a clock position, 12 o'clock straight ahead: 90 degrees is 3
        /// o'clock, 350 degrees is 12 o'clock.
        /// </summary>
        public string ToClockHour()
        {
            return ToClockHour(true);
        }

        /// <summary>The clock position; without words it is the hour alone, e.g. "3" (as Angle's).</summary>
        public string ToClockHour(bool withWords)
        {
            return ((Angle)this).ToClockHour(withWords);
        }

        public static bool operator ==(Coordinate1 left, Coordinate1 right)
        {
            return left.BaseUnits == right.BaseUnits;
        }

        public static bool operator !=(Coordinate1 left, Coordinate1 right)
        {
            return left.BaseUnits != right.BaseUnits;
        }

        public static bool operator <(Coordinate1 left, Coordinate1 right)
        {
            return left.BaseUnits < right.BaseUnits;
        }

        public static bool operator >(Coordinate1 left, Coordinate1 right)
        {
            return left.BaseUnits > right.BaseUnits;
        }

        public static bool operator <=(Coordinate1 left, Coordinate1 right)
        {
            return left.BaseUnits <= right.BaseUnits;
        }

        public static bool operator >=(Coordinate1 left, Coordinate1 right)
        {
            return left.BaseUnits >= right.BaseUnits;
        }

        public static Coordinate1 operator -(Coordinate1 value)
        {
            return new Coordinate1(-value.BaseUnits);
        }

        public override bool Equals(object obj)
        {
            return obj is Coordinate1 && ((Coordinate1)obj).BaseUnits == BaseUnits;
        }

        public override int GetHashCode()
        {
            return BaseUnits;
        }
    }
}
