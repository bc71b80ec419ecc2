/*
 * Holds a horizontal speed as a whole number of knots, with unit factors, arithmetic, ordering and
 * conversion to the distance covered per minute or hour. Distances are built through
 * Distance.FromQuarterFeet, so the conversion factors are knots expressed in quarter-feet.
 */
using System;

namespace lorriRo
{
    public struct Speed
    {
		#region Fields

		public static readonly Speed MinSpeedThreshold = FromKnots(20);
        public static readonly Speed MaxValue = new Speed(int.MaxValue);
        public static readonly Speed Zero = new Speed(0);

        /// <summary>
        /// Whole knots only, so fractions are lost; default(Speed) equals Zero.
        /// </summary>
        public int   Knots;

        public const double MphPerKnot = 1.15077945;
        public const double KmphPerKnot = 1.8520000031808;
        public const double FpmPerKnot = 101.2685915;
        public const double FpsPerKnot = FpmPerKnot / 60;
        public const int FpmPerKnotRounded = 101;
		public const int FpksPerKnot = 1728;

		#endregion

        #region Construction / Deconstruction

        public Speed(int knots)
        {
            Knots = knots;
        }

		#endregion

		#region ToString, ConvertTo, Convert

		public override string ToString()
        {
            return "Speed(" + Knots + "kt)";
        }

        public Distance ToDistancePerMinute()
        {
			// 405 is FpmPerKnot times four, rounded, because Distance takes quarter-feet: 120 kt
			// gives 48,600 quarter-feet, about 12,150 ft per minute.
			return Distance.FromQuarterFeet(Knots * 405);
        }

        public Distance ToDistancePerHour()
        {
			// 24304 is FpmPerKnot times 60 times four, rounded; the int product fits only while
			// Knots stays below about 88,000.
			return Distance.FromQuarterFeet(Knots * 24304);
        }

        #endregion

        #region Convertors

        public static Speed FromKnots(int knots)
        {
            return new Speed(knots);
        }

        public static Speed FromKnots(double knotsD)
        {
            // Math.Round without a mode rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return new Speed((int)Math.Round(knotsD));
        }

        #endregion

        #region Operators

        public static Speed operator *(Speed left, int scalar)
        {
            return new Speed(left.Knots * scalar);
        }

        public static Speed operator +(Speed left, Speed right)
        {
            return new Speed(left.Knots + right.Knots);
        }

        public static Speed operator -(Speed left, Speed right)
        {
            return new Speed(left.Knots - right.Knots);
        }

        public static bool operator >(Speed left, Speed right)
        {
            return left.Knots > right.Knots;
        }

        public static bool operator <(Speed left, Speed right)
        {
            return left.Knots < right.Knots;
        }

        public static bool operator >=(Speed left, Speed right)
        {
            return left.Knots >= right.Knots;
        }

        public static bool operator <=(Speed left, Speed right)
        {
            return left.Knots <= right.Knots;
        }

        #endregion
    }
}
