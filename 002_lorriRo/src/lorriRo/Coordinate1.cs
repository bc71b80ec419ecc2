using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace lorriRo
{
    /// <summary>
    /// A latitude or longitude (a part of a Coordinate), in 1/32768 minute. Bearings and
    /// headings are Angles, in their own unit (Angle.cs).
    /// </summary>
    [Serializable]
    public partial struct Coordinate1
    {
        /// <summary>
        /// int.MaxValue is about 1092 degrees, far outside the normalized range. It serves as a
        /// clamp bound in FromRadians.
        /// </summary>
        public static readonly Coordinate1 MaxValue = new Coordinate1(int.MaxValue);
        public static readonly Coordinate1 MinValue = new Coordinate1(int.MinValue);
        public static readonly Coordinate1 Zero = new Coordinate1(0);

        public const double RadiansPerDegree = Math.PI / 180.0;
        public const double DegreesPerRadian = 180.0 / Math.PI;
        public const int BaseUnitsPerDegree = 60 * BaseUnitsPerMinute;        // This is 1,966,080 base Units/Deg
        public const double MinutesPerBaseUnit = (1.0 / 32768.0);
        public const double DegreesPerBaseUnit = (1.0 / BaseUnitsPerDegree);
        /// <summary>
        /// Equals BaseUnitsPerDegree * DegreesPerRadian, rounded. RadiansPerBaseUnit is its
        /// reciprocal.
        /// </summary>
        public const int BaseUnitsPerRadian = 112648086;
        const double RadiansPerBaseUnit = 8.87720363359746E-09;
        public const int BaseUnitsPer90Degrees = 90 * BaseUnitsPerDegree;
        public const int BaseUnitsPer180Degrees = 180 * BaseUnitsPerDegree;
        public const int BaseUnitsPer360Degrees = 360 * BaseUnitsPerDegree;
        public const int MaxValue_NormalizedBaseUnits = BaseUnitsPer180Degrees;
        public const int MinValue_NormalizedBaseUnits = -BaseUnitsPer180Degrees;

        public const int RadiusOfEarthInMeters = 6378100;  // WGS84 Equatorial Radius
        public const int RadiusOfEarthInFeet = 20925525;   // WGS84 Equatorial Radius
        public const int FeetPerDegreeLatitude = 365219;
        public const int BaseUnitsPer2KFootLatitude = 11025;
        public const int FeetPer32KBaseUnits = 6087;
        /// <summary>
        /// The number of bits to shift Base Units in order to computer the number of decimal minutes (where 
        /// one decimal minute = 1 minute of latitude)
        /// </summary>
        public const int BaseUnitBitShiftsToMinute = 15;
        public const int BaseUnitsPerMinute = 1 << BaseUnitBitShiftsToMinute; // 1 shifted by 15 bits.  1 << 15 === 32768
        public const int BaseUnitsPerHalfMinute = 1 << (BaseUnitBitShiftsToMinute - 1); // 16384
        public const int BaseUnitsPerQuarterMinute = 1 << (BaseUnitBitShiftsToMinute - 2); //8192
        public const double BaseUnitsPerFoot = 5.392919218525256;

        // Radian Conversion Factor
        public const int BaseUnitBitShiftsToApproxRadians = 27;
        // Shifting 27 bits is the computationally light way to convert from base units to radians.  The 
        // conversion factor after making this shift is 1.191478104652395 instead of 2*Pi, so the resulting
        // conversions must be made with this factor in mind.
        public const double RadianConversionFactorAfterBitShift = 1.191478104652395;

        /// <summary>
        /// The only stored state, in units of 1/32768 minute, so 1 degree is 1,966,080 units and
        /// the int range spans about ±1092 degrees. Normalize and the Shift methods change this
        /// field in place, so calling them on a readonly field or a returned copy changes only a
        /// copy.
        /// </summary>
        public int BaseUnits;

        /// <summary>
        /// Decimal value of minutes in Data
        /// I.e., a value of Data equal to 2.25 represents 2 degrees, 15 minutes; and a value of -26.75 represents 26 degrees 45 minutes negative offset from zero
        /// </summary>
        public double Minutes
        {
            get
            {
                return BaseUnits * MinutesPerBaseUnit;
            }
        }

        /// <summary>
        /// Decimal value of degrees in Data
        /// I.e., a value of Data equal to 2.25 represents 2.25 degrees; -26.75 represents 26.75 degrees;
        /// </summary>
        public double Degrees
        {
            get
            {
                return BaseUnits * DegreesPerBaseUnit;
            }
            set
            {
                BaseUnits = (int)Math.Round(value * BaseUnitsPerDegree);
            }
        }

        public double Radians
        {
            get
            {
                return BaseUnits * RadiansPerBaseUnit;
            }
        }

        /// <summary>
        /// Unlike FromBaseUnits, this keeps both +180 and -180 degrees. Repeated adds or subtracts
        /// of 360 bring back any int value.
        /// </summary>
        public void Normalize()
        {
            while (BaseUnits < MinValue_NormalizedBaseUnits)
                BaseUnits = BaseUnits + BaseUnitsPer360Degrees;
            while (BaseUnits > MaxValue_NormalizedBaseUnits)
                BaseUnits = BaseUnits - BaseUnitsPer360Degrees;
        }

        /// <summary>
        /// Shift BaseUnits within 360 degrees to make them all positive. Use only for angles! (Not lat/lon.)
        /// </summary>
        /// <returns>Shifted angle. Unchanged if already positive.</returns>
        public void ShiftToPositiveAngle()
        {
            // A single 360-degree add maps [-360, 0) onto [0, 360).
            if (BaseUnits < 0)
                BaseUnits += BaseUnitsPer360Degrees;
        }

        /// <summary>
        /// After adding/subtracting degrees, call this to shift longitude back to normalized range.
        /// Longitude, unlike raw angles, DOES depend on this.
        /// </summary>
        public void ShiftBackToNormalized()
        {
            // Undoes one overshoot past +180 degrees only. Values below -180 degrees are left
            // unchanged.
            if (BaseUnits > MaxValue_NormalizedBaseUnits)
                BaseUnits -= BaseUnitsPer360Degrees;
        }

        private Coordinate1(int a)
        {
            this.BaseUnits = a;
        }

        public override string ToString()
        {
            // Six decimal places of a degree; the separator follows the current culture.
            return this.Degrees.ToString("f6");
        }

        public static Coordinate1 FromBaseUnits_DontNormalize(int baseUnits)
        {
            return new Coordinate1(baseUnits);
        }

        /// <summary>
        /// Wraps into [-180, +180): exactly +180 degrees comes back as -180. At 540 degrees or
        /// more, whole multiples of 360 come off in one step. For 900 degrees, magnitude 2 removes
        /// 720, then the loop turns the remaining 180 into -180.
        /// </summary>
        public static Coordinate1 FromBaseUnits(int baseUnits)
        {
            while (baseUnits >= Coordinate1.MaxValue_NormalizedBaseUnits)
            {
                if (baseUnits >= Coordinate1.BaseUnitsPer360Degrees + Coordinate1.BaseUnitsPer180Degrees)
                {
                    int magnitude = baseUnits / Coordinate1.BaseUnitsPer360Degrees;
                    baseUnits -= magnitude * Coordinate1.BaseUnitsPer360Degrees;
                }
                else
                {
                    baseUnits -= Coordinate1.BaseUnitsPer360Degrees;
                }
            }

            while (baseUnits < (Coordinate1.MinValue_NormalizedBaseUnits))
            {
                if (baseUnits < -(Coordinate1.BaseUnitsPer360Degrees + Coordinate1.BaseUnitsPer180Degrees))
                {
                    // Integer division truncates toward zero, so magnitude is never more than the
                    // whole turns present. -900 degrees gains 720 and stops at -180, which is in
                    // range.
                    int magnitude = baseUnits / -Coordinate1.BaseUnitsPer360Degrees;
                    baseUnits += magnitude * Coordinate1.BaseUnitsPer360Degrees;
                }
                else
                {
                    baseUnits += Coordinate1.BaseUnitsPer360Degrees;
                }
            }
            return new Coordinate1(baseUnits);
        }

        /// <summary>
        /// Values that fit in an int take the int path. Larger ones wrap in long arithmetic, so the
        /// final cast only sees values within ±180 degrees.
        /// </summary>
        public static Coordinate1 FromBaseUnits(long baseUnits)
        {
            int intBaseUnits = (int)baseUnits;
            if (intBaseUnits == baseUnits)
            {
                return FromBaseUnits(intBaseUnits);
            }

            while (baseUnits >= Coordinate1.MaxValue_NormalizedBaseUnits)
            {
                if (baseUnits >= Coordinate1.BaseUnitsPer360Degrees + Coordinate1.BaseUnitsPer180Degrees)
                {
                    long magnitude = baseUnits / Coordinate1.BaseUnitsPer360Degrees;
                    baseUnits -= magnitude * Coordinate1.BaseUnitsPer360Degrees;
                }
                else
                {
                    baseUnits -= Coordinate1.BaseUnitsPer360Degrees;
                }
            }

            while (baseUnits < (Coordinate1.MinValue_NormalizedBaseUnits))
            {
                if (baseUnits < -(Coordinate1.BaseUnitsPer360Degrees + Coordinate1.BaseUnitsPer180Degrees))
                {
                    long magnitude = baseUnits / -Coordinate1.BaseUnitsPer360Degrees;
                    baseUnits += magnitude * Coordinate1.BaseUnitsPer360Degrees;
                }
                else
                {
                    baseUnits += Coordinate1.BaseUnitsPer360Degrees;
                }
            }
            return new Coordinate1((int)baseUnits);
        }

        public static Coordinate1 FromDegrees(double degrees)
        {
            return Coordinate1.FromBaseUnits((int)Math.Round(degrees * Coordinate1.BaseUnitsPerDegree));
        }

        public static Coordinate1 FromDegrees(int degrees)
        {
            int baseUnits = degrees * Coordinate1.BaseUnitsPerDegree;

            if (Math.Abs(baseUnits) > MaxValue.BaseUnits)
            {
                baseUnits = Math.Sign(baseUnits) * MaxValue.BaseUnits;
            }

            return Coordinate1.FromBaseUnits(baseUnits);
        }

        /// <summary>
        /// Return a new coordinate whose value is equal to the provided minutes
        /// </summary>
        /// <param name="minutes">Decimal minutes to instantiate in coordinate form</param>
        /// <returns>A new coordinate whose value is equal to the provided minutes</returns>
        public static Coordinate1 FromMinutes(double minutes)
        {
            return Coordinate1.FromBaseUnits((int)Math.Round(minutes * Coordinate1.BaseUnitsPerMinute));
        }

        /// <summary>
        /// Return a new coordinate whose value is equal to the provided minutes
        /// </summary>
        /// <param name="minutes">Decimal minutes to instantiate in coordinate form</param>
        /// <returns>A new coordinate whose value is equal to the provided minutes</returns>
        public static Coordinate1 FromMinutes(int minutes)
        {
            return Coordinate1.FromBaseUnits(minutes * Coordinate1.BaseUnitsPerMinute);
        }


        /// <summary>
        /// Return a new coordinate whose value with Base units computed from the input value
        /// </summary>
        /// <param name="degrees">integer degrees"</param>
        /// <param name="minutes">decimal minutes"</param>
        /// <returns>New latitude or longitude with units equivalent to the provided degrees and minutes</returns>
        public static Coordinate1 FromDegreesAndMinutes(int degrees, int minutes)
        {
            // do not mix signs of minutes and degrees
            if (degrees < 0)
            {
                minutes = -minutes;
            }

            return FromBaseUnits((degrees * BaseUnitsPerDegree) + (minutes * BaseUnitsPerMinute));
        }

        public static Coordinate1 FromRadians(double radians)
        {
            double r = radians * Coordinate1.BaseUnitsPerRadian;
            // Clamping to the int range before the cast keeps the rounded value representable.
            // FromBaseUnits then wraps it.
            if (Math.Abs(r) > MaxValue.BaseUnits)
            {
                r = Math.Sign(r) * MaxValue.BaseUnits;
            }
            return Coordinate1.FromBaseUnits((int)Math.Round(r));
        }

        public static Coordinate1 FromDistanceLatitude(Distance dist)
        {
            // Adding 2048 and shifting by 12 rounds quarter feet to the nearest 1024-foot step.
            // 11025 is given per two steps, hence the final halving. For 8192 quarter feet:
            // (8192+2048)>>12 = 2, 2*11025 >> 1 = 11025 units. The result is not normalized.
            return new Coordinate1((((dist._QuarterFeet + 2048) >> 12) * Coordinate1.BaseUnitsPer2KFootLatitude) >> 1);
        }

        /// <summary>
        /// Generate longitude data from a distance object and a latitude coordinate
        /// </summary>
        public static Coordinate1 FromDistanceLongitude(Distance dist, Coordinate1 latitude)
        {
            int latitudinalUnits = (((dist._QuarterFeet + 2048) >> 12)
                                       * Coordinate1.BaseUnitsPer2KFootLatitude)
                                       >> 1;

            // A longitude degree shrinks with cos(latitude). At 60 degrees latitude the factor is
            // 2, so the same distance spans twice the longitude units.
            double longitudeScalingFactor = 1 / Math.Cos(latitude.Radians);
            return new Coordinate1((int)Math.Round(latitudinalUnits * longitudeScalingFactor));
        }

        public static int FindShortestLongitudeBaseUnitDifference(Coordinate1 start, Coordinate1 end)
        {
            // For two normalized inputs the raw difference lies within ±360 degrees, so one
            // 360-degree correction is enough. Start 170, end -170 gives -340, corrected to +20
            // degrees.
            var diff = end.BaseUnits - start.BaseUnits;

            if ((diff > Coordinate1.MaxValue_NormalizedBaseUnits))
            {
                diff -= Coordinate1.BaseUnitsPer360Degrees;
            }

            if ((diff < Coordinate1.MinValue_NormalizedBaseUnits))
            {
                diff += Coordinate1.BaseUnitsPer360Degrees;
            }

            return diff;
        }

        public static Coordinate1 FindShortestLongitudeDifference(Coordinate1 start, Coordinate1 end)
        {
            var diff = end.BaseUnits - start.BaseUnits;

            if ((diff > Coordinate1.MaxValue_NormalizedBaseUnits))
            {
                diff -= Coordinate1.BaseUnitsPer360Degrees;
            }

            if ((diff < Coordinate1.MinValue_NormalizedBaseUnits))
            {
                diff += Coordinate1.BaseUnitsPer360Degrees;
            }

            // Built without FromBaseUnits, so a result of exactly ±180 degrees is kept as is.
            return new Coordinate1(diff);
        }


        /// <summary>
        /// No wrapping here. Callers bring sums back into range with Normalize or
        /// ShiftBackToNormalized.
        /// </summary>
        public static Coordinate1 operator +(Coordinate1 left, Coordinate1 right)
        {
            return new Coordinate1(left.BaseUnits + right.BaseUnits);
        }

        public static Coordinate1 operator -(Coordinate1 left, Coordinate1 right)
        {
            return new Coordinate1(left.BaseUnits - right.BaseUnits);
        }

        public static double operator /(Coordinate1 top, Coordinate1 bottom)
        {
            // Division is done in double, so a zero bottom gives infinity or NaN rather than an
            // exception.
            return (double)top.BaseUnits / (double)bottom.BaseUnits;
        }

        public double SinOf()
        {
            return MathUtil.TrigMath.SinOf(this);
        }

        public double CosOf()
        {
            return MathUtil.TrigMath.CosOf(this);
        }
    }
}
