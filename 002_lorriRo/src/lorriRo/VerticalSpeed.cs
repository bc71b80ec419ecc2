/*
 * Holds a climb or descent rate in whole feet per minute, with int.MinValue reserved as a Null
 * marker for an absent rate. The rate is serialized as an XML attribute named fpm and converts to
 * distance per minute or hour in quarter-feet. Arithmetic, ordering and equality all work on the
 * raw number. Equality between nullable operands treats a missing value and the Null marker as the
 * same.
 */
using System.Xml.Serialization;

namespace lorriRo
{
    #region VerticalSpeed

    public struct VerticalSpeed
    {
        /// <summary>
        /// Null uses the reserved sentinel; default(VerticalSpeed) is Zero, not Null, so an
        /// uninitialized value reads as 0 fpm.
        /// </summary>
        public static readonly VerticalSpeed Null = new VerticalSpeed(int.MinValue);
        public static readonly VerticalSpeed Zero = new VerticalSpeed(0);

        #region Fields

        [XmlAttribute("fpm")]
        public int _FPM;

        public const double KnotsPerFpm = 0.009874730014389505;
        private const int NullValue = int.MinValue;
        public const int MaxFPM = int.MaxValue;
        /// <summary>
        /// One above int.MinValue, so the lowest valid rate never collides with the Null sentinel.
        /// </summary>
        public const int MinFPM = int.MinValue + 1;

        #endregion

        #region Properties

        public int FPM
        {
            get { return _FPM; }
            set { _FPM = value; }
        }

        #endregion

        #region Construction / Deconstruction

        /// <summary>
        /// Private, so values come only from FromFPM, Null, Zero or the operators; none of these
        /// checks the range.
        /// </summary>
        private VerticalSpeed(int a)
        {
            _FPM = a;
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            if (_FPM == NullValue)
                return "null";

            return "VerticalSpeed(" + _FPM + "fpm)";
        }
        #endregion

        #region Convertors

        public bool IsNull { get { return _FPM == NullValue; } }
        public bool IsValid { get { return _FPM != NullValue; } }

        public Distance ToDistancePerMinute()
        {
			// Four quarter-feet per foot: 1,500 fpm gives 6,000 quarter-feet.
			return Distance.FromQuarterFeet(FPM * 4);
        }

        public Distance ToDistancePerHour()
        {
			// FPM times 240: 1,000 fpm gives 240,000 quarter-feet, or 60,000 ft per hour; the int
			// product fits only for magnitudes below about 8.9 million fpm.
			return Distance.FromQuarterFeet(FPM * 4 * 60);
        }

        public static VerticalSpeed FromFPM(int feetPerMinute)
        {
            return new VerticalSpeed(feetPerMinute);
        }

        #endregion

        #region Operators

        /// <summary>
        /// Operators act on the raw number without checking IsNull, so Null plus FromFPM(100)
        /// yields int.MinValue + 100, which is no longer Null.
        /// </summary>
        public static VerticalSpeed operator *(VerticalSpeed left, int scalar)
        {
            return new VerticalSpeed(left._FPM * scalar);
        }

        public static VerticalSpeed operator +(VerticalSpeed left, VerticalSpeed right)
        {
            return new VerticalSpeed(left._FPM + right._FPM);
        }

        public static VerticalSpeed operator -(VerticalSpeed left, VerticalSpeed right)
        {
            return new VerticalSpeed(left._FPM - right._FPM);
        }

        public static bool operator >(VerticalSpeed left, VerticalSpeed right)
        {
            return left._FPM > right._FPM;
        }

        public static bool operator <(VerticalSpeed left, VerticalSpeed right)
        {
            return left._FPM < right._FPM;
        }

        public static bool operator >=(VerticalSpeed left, VerticalSpeed right)
        {
            return left._FPM >= right._FPM;
        }

        public static bool operator <=(VerticalSpeed left, VerticalSpeed right)
        {
            return left._FPM <= right._FPM;
        }

        public override int GetHashCode()
        {
            // Returns the rate itself, which agrees with Equals, since Equals compares only _FPM.
            return _FPM;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is VerticalSpeed))
                return false;
            var vs = (VerticalSpeed) obj;
            return _FPM == vs._FPM;
        }

        public static bool operator ==(VerticalSpeed left, VerticalSpeed right)
        {
            return left._FPM == right._FPM;
        }

        public static bool operator !=(VerticalSpeed left, VerticalSpeed right)
        {
            return left._FPM != right._FPM;
        }

        /// <summary>
        /// With both operands present the rates are compared. With one present, the result is equal
        /// only when it holds the Null sentinel, so (VerticalSpeed?)VerticalSpeed.Null == null is
        /// true. Two C# nulls are equal.
        /// </summary>
        public static bool operator ==(VerticalSpeed? lhs, VerticalSpeed? rhs)
        {
            if (lhs.HasValue && rhs.HasValue)
                return lhs.Value._FPM == rhs.Value._FPM;
            else if (lhs.HasValue)
                return lhs.Value.IsNull;
            else if (rhs.HasValue)
                return rhs.Value.IsNull;
            else
                return true;
        }

        public static bool operator !=(VerticalSpeed? lhs, VerticalSpeed? rhs)
        {
            return !(lhs == rhs);
        }
        #endregion
    }
    #endregion
}
