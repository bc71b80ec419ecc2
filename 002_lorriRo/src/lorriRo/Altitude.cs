using System;
using System.Globalization;

namespace lorriRo
{
    /// <summary>
    /// An altitude or elevation in whole feet, with a Null sentinel for "unknown" (Altitude? is
    /// used as well where no value is a separate case). Values built from feet or meters are
    /// rounded to the foot.
    /// </summary>
    [Serializable]
    public struct Altitude : IComparable<Altitude>
    {
        private const int NullFeet = int.MinValue;

        public const double FeetPerMeter = 3.28083989501312;
        public const double MetersPerFoot = 1.0 / FeetPerMeter;

        public static readonly Altitude Null = new Altitude(NullFeet);
        public static readonly Altitude Zero = new Altitude(0);
        /// <summary>
        /// Lowest and highest altitudes the app handles (the Dead Sea shore, far above any
        /// airspace ceiling). Used as the start values when searching for a maximum or minimum.
        /// </summary>
        public static readonly Altitude MinimumAltitude = new Altitude(-1500);
        public static readonly Altitude MaximumAltitude = new Altitude(100000);

        /// <summary>
        /// The only stored state: the altitude in feet, or int.MinValue for Null.
        /// </summary>
        public int _Feet;

        private Altitude(int feet)
        {
            _Feet = feet;
        }

        public int Feet
        {
            get { return _Feet; }
            set { _Feet = value; }
        }

        public double FeetDouble
        {
            get { return _Feet; }
        }

        /// <summary>
        /// Feet clamped into the short range, for the compact elevation sample arrays.
        /// </summary>
        public short FeetShort
        {
            get
            {
                if (_Feet > short.MaxValue)
                    return short.MaxValue;
                if (_Feet < short.MinValue)
                    return short.MinValue;
                return (short)_Feet;
            }
        }

        public double InMeters
        {
            get { return _Feet * MetersPerFoot; }
        }

        public bool IsNull
        {
            get { return _Feet == NullFeet; }
        }

        public bool IsValid
        {
            get { return _Feet != NullFeet; }
        }

        public bool IsPositive
        {
            get { return IsValid && _Feet > 0; }
        }

        public static Altitude FromFeet(int feet)
        {
            return new Altitude(feet);
        }

        public static Altitude FromFeet(long feet)
        {
            return new Altitude(ClampFeet(feet));
        }

        public static Altitude FromFeet(double feet)
        {
            return new Altitude(ClampFeet((long)Math.Round(feet)));
        }

        public static Altitude FromMeters(double meters)
        {
            return FromFeet(meters * FeetPerMeter);
        }

        private static int ClampFeet(long feet)
        {
            if (feet > int.MaxValue)
                return int.MaxValue;
            if (feet <= NullFeet)
                return NullFeet + 1;
            return (int)feet;
        }

        /// <summary>
        /// Rounds in place to the nearest multiple of step (4,260 ft by 500 ft is 4,500 ft) and
        /// returns the result; callers use either. A Null altitude or a step of zero or less
        /// leaves the value as it is.
        /// </summary>
        public Altitude Round(Altitude step)
        {
            if (IsNull || step._Feet <= 0)
                return this;
            _Feet = (int)(Math.Round((double)_Feet / step._Feet, MidpointRounding.AwayFromZero) * step._Feet);
            return this;
        }

        /// <summary>
        /// Rounds in place up to the next multiple of step (4,010 ft by 500 ft is 4,500 ft).
        /// </summary>
        public Altitude RoundUp(Altitude step)
        {
            if (IsNull || step._Feet <= 0)
                return this;
            _Feet = (int)(Math.Ceiling((double)_Feet / step._Feet) * step._Feet);
            return this;
        }

        /// <summary>
        /// Rounds in place down to the multiple of step below (4,490 ft by 500 ft is 4,000 ft).
        /// </summary>
        public Altitude RoundDown(Altitude step)
        {
            if (IsNull || step._Feet <= 0)
                return this;
            _Feet = (int)(Math.Floor((double)_Feet / step._Feet) * step._Feet);
            return this;
        }

        /// <summary>
        /// The altitude in feet rounded to the nearest multiple of roundTo (1 or less: not
        /// rounded), with thousands separators and a foot mark: DisplayString(20) of 1,234 ft is
        /// "1,240'". Null shows as "---".
        /// </summary>
        public string DisplayString(int roundTo)
        {
            if (IsNull)
                return "---";
            int feet = _Feet;
            if (roundTo > 1)
                feet = (int)(Math.Round((double)feet / roundTo, MidpointRounding.AwayFromZero) * roundTo);
            return feet.ToString("#,0", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// Short form for labels: flight levels from 18,000 ft (FL180), feet below it
        /// ("4,500 ft").
        /// </summary>
        public string ToPrettyString()
        {
            if (IsNull)
                return "---";
            if (_Feet >= 18000)
                return "FL" + (_Feet / 100).ToString("000", CultureInfo.InvariantCulture);
            return _Feet.ToString("#,0", CultureInfo.InvariantCulture) + " ft";
        }

        public override string ToString()
        {
            return IsNull ? "Null" : _Feet + " ft";
        }

        public int CompareTo(Altitude other)
        {
            return _Feet.CompareTo(other._Feet);
        }

        public override bool Equals(object obj)
        {
            return obj is Altitude && ((Altitude)obj)._Feet == _Feet;
        }

        public override int GetHashCode()
        {
            return _Feet;
        }

        public static Altitude Max(Altitude a, Altitude b)
        {
            return a._Feet >= b._Feet ? a : b;
        }

        public static Altitude Min(Altitude a, Altitude b)
        {
            return a._Feet <= b._Feet ? a : b;
        }

        public static bool operator ==(Altitude a, Altitude b) { return a._Feet == b._Feet; }
        public static bool operator !=(Altitude a, Altitude b) { return a._Feet != b._Feet; }
        public static bool operator <(Altitude a, Altitude b) { return a._Feet < b._Feet; }
        public static bool operator >(Altitude a, Altitude b) { return a._Feet > b._Feet; }
        public static bool operator <=(Altitude a, Altitude b) { return a._Feet <= b._Feet; }
        public static bool operator >=(Altitude a, Altitude b) { return a._Feet >= b._Feet; }

        /// <summary>
        /// Sums and differences of a Null altitude stay Null.
        /// </summary>
        public static Altitude operator +(Altitude a, Altitude b)
        {
            if (a.IsNull || b.IsNull)
                return Null;
            return FromFeet((long)a._Feet + b._Feet);
        }

        public static Altitude operator -(Altitude a, Altitude b)
        {
            if (a.IsNull || b.IsNull)
                return Null;
            return FromFeet((long)a._Feet - b._Feet);
        }

        public static Altitude operator -(Altitude a)
        {
            return a.IsNull ? Null : new Altitude(-a._Feet);
        }

        public static Altitude operator *(Altitude a, double factor)
        {
            return a.IsNull ? Null : FromFeet(a._Feet * factor);
        }

        public static Altitude operator /(Altitude a, int divisor)
        {
            return a.IsNull ? Null : new Altitude(a._Feet / divisor);
        }
    }
}
