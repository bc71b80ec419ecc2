/*
 * Stores a signed length as one int count of quarter feet, with int.MinValue reserved as the Null
 * marker. The factories convert feet, meters, nautical miles and statute miles into that count,
 * rounding to the nearest quarter foot. Double inputs beyond ±536870910 feet become MaxValue or
 * MinValue. Most read-back properties convert through the whole-foot Feet value. A static
 * DisplayMode, shared by every instance, picks the unit for the formatting methods. Equality,
 * hashing and ordering compare the raw count, and arithmetic switches to 64-bit math near the int
 * limits before clamping.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace lorriRo
{
	/// <summary>
    /// if distance is too big or small, we wont convert the distance value, just set it to max or min values of:
    /// 536870910 or -536870910
	/// </summary>
    [XmlRoot("Distance")]
    public struct Distance
    {
        public enum DisplayModeEnum
        {
            NauticalMiles,
            Miles,
            Kilometers
        }
        /// <summary>
        /// Mutable static state that every Distance shares, so changing it changes the output of
        /// ToString(format), InSelectedUnits, GetUnitsAbbrev and GetText for all values at once.
        /// </summary>
        public static DisplayModeEnum DisplayMode = DisplayModeEnum.NauticalMiles;

		/// <summary>
		/// 536870910 feet times 4 gives 2147483640 quarter feet, 7 below int.MaxValue. MinValue's
		/// -2147483640 therefore stays distinct from the Null count of -2147483648.
		/// </summary>
		public static readonly Distance MaxValue = FromFeet(536870910);
		public static readonly Distance MinValue = FromFeet(-536870910);
		/// <summary>
		/// IsNull, IsValid, ToString and the nullable operators all test for exactly this count.
		/// </summary>
		public static readonly Distance Null = new Distance( int.MinValue );
		public static readonly Distance Zero = new Distance( 0 );

        private const int NullQuarterFeet = int.MinValue;
        private const int MaxFeet = 536870910;
        private const int MinFeet = -536870910;

		public const double FeetPerMeter = 3.28083989501312;
		public const double MetersPerFoot = 1.0 / FeetPerMeter;
        /// <summary>
        /// 1852 meters expressed in feet. The rounded 6076 used by FromNauticalMiles(int) and
        /// DistPerNauticalMile gives about 0.115 ft less per mile.
        /// </summary>
        public const double FeetPerNauticalMile = 6076.11549;
		public const int    FeetPerNauticalMileRounded = 6076;
        public const double NauticalMilesPerFoot = 1.0 / FeetPerNauticalMile;
        public const double MilesPerFoot = 1.0 / 5280.0;
        public const double KilometersPerMile = 1.609344;
        public const int FeetPerMile = 5280;
        public const int QuarterFeetPerMile = FeetPerMile * 4;

        /// <summary>
        /// Keeps the quarter-foot fraction, so 10 quarter feet reads 2.5 here but 2 through Feet.
        /// </summary>
        public double FeetDouble => _QuarterFeet * 0.25;

        [XmlIgnore]
		public int Feet
		{
			// The arithmetic shift floors: 10 quarter feet gives 2, and -10 gives -3. The setter
			// shifts left, so it drops any fraction, and feet beyond about ±536870911 do not fit
			// and wrap.
			get { return _QuarterFeet >> 2; }
			set { _QuarterFeet = value << 2; }
		}
        [XmlIgnore]
        public int _QuarterFeet;
        [XmlIgnore]
        public int QuarterFeet
        {
            get { return _QuarterFeet; }
            set { _QuarterFeet = value; }
        }

        /// <summary>
        /// One nautical mile per arc-minute, so 10800/π ≈ 3437.75 nautical miles per radian.
        /// </summary>
        public const double  NauticalMilesPerRadian     = 60 * 180 / Math.PI;
        public const double RadiansPerNauticalMile      = 1.0 / NauticalMilesPerRadian;
		/// <summary>
		/// Truncated to an int of roughly 20.9 million feet. RadiansPerFoot and DistPerRadian use
		/// this truncated figure.
		/// </summary>
		public const int    FeetPerRadian               = (int)(NauticalMilesPerRadian * FeetPerNauticalMile);
        public const double RadiansPerFoot              = 1.0 / FeetPerRadian;
        public static readonly Distance DistPerNauticalMile  = FromFeet(FeetPerNauticalMileRounded);
		public static readonly Distance DistPerRadian        = FromFeet(FeetPerRadian);

		/// <summary>
		/// Calls to a [Conditional("DEBUG")] method are removed from builds compiled without the
		/// DEBUG symbol.
		/// </summary>
		[Conditional("DEBUG")]
		void Validate()
		{
			if( IsNull )
			{
				Log.Error( "Distance should be null: {0}", this );
			}
		}

		public bool IsZero
		{
			get { return _QuarterFeet == 0; }
		}

		public bool IsNull
		{
			get { return _QuarterFeet == int.MinValue; }
		}

		public bool IsValid
		{
			get { return _QuarterFeet != int.MinValue; }
		}

		/// <summary>
		/// Reads through Feet, so the fraction is dropped and negatives floor first. For example, 5
		/// quarter feet becomes 1 ft, which is 0.3048 m.
		/// </summary>
		public double InMeters
		{
			get { return Feet * MetersPerFoot; }
		}
		public double InRadians
		{
			get { return Feet * RadiansPerFoot; }
		}
		public double InNauticalMiles
		{
			get { return Feet * NauticalMilesPerFoot; }
			// Goes through FromFeet(double), so out-of-range input clamps. Copying back d.Feet
			// then drops the quarter foot that FromFeet kept. For example, 0.0001 NM is 0.6076 ft,
			// which rounds to 2 quarter feet and is stored as 0.
			set
			{
                Distance d = FromFeet(value * FeetPerNauticalMile);
                this.Feet = d.Feet;
			}
		}
        public double InMiles
        {
            get { return Feet * MilesPerFoot; }
            set
            {
                Distance d = FromFeet( value * FeetPerMile );
                this.Feet = d.Feet;
            }
        }
		[XmlAttribute("nm")]
		public double RoundedNauticalMiles
		{
			// decimal.Round uses round-half-to-even at three places. The setter routes XML input
			// through InNauticalMiles, so deserialized values get the same clamping and whole-foot
			// truncation.
			get { return (double)decimal.Round( new decimal(Feet * NauticalMilesPerFoot), 3 ); }
			set
			{
				this.InNauticalMiles = value;
			}
		}

        /// <summary>
        /// Stores the count with no range check. Factories, Null, Zero and the operators rely on
        /// this.
        /// </summary>
        private Distance(int quarterFeet)
        {
            _QuarterFeet = quarterFeet;
        }

        /// <summary>
        /// Quick nautical miles which adjust formatting to each amount.
        /// Mainly used for UI.
        /// </summary>
        public string ToStringNM()
        {
            var decimalPlaces = 1;
            var feet = Feet;
            // 607600 feet is just under 100 NM (about 99.998), so distances of about 100 NM or
            // more print with no decimals.
            if (feet >= 607600 || feet <= -607600)
            {
                decimalPlaces = 0;
            }
            return ToStringNM(decimalPlaces, true);
        }

        public string ToStringNM( int decimalPlaces )
        {
            return ToStringNM(decimalPlaces, true);
        }

        public string ToStringNM(int decimalPlaces, bool includeUnits)
        {
            if (IsNull)
                return "";
            string nmSuffix;
            if (!includeUnits)
            {
                nmSuffix = "";
            }
            else
            {
                nmSuffix = " NM";
            }
            MathUtil.Clamp(decimalPlaces, 0, 7);
            if (decimalPlaces == 0)
            {
                // Math.Round defaults to banker's rounding, so 2.5 NM prints as 2.
                return ((int)System.Math.Round(InNauticalMiles)).ToString() + nmSuffix;
            }
            else
            {
                var s = "0.0000000000000".Substring(0, decimalPlaces + 3);
                return InNauticalMiles.ToString(s) + nmSuffix;
            }
        }

        public override string ToString()
        {
            if (_QuarterFeet == int.MinValue)
            {
                return "NULL";
            }
            // Below 8000 quarter feet (2000 ft) either way, the value shows as whole feet.
            if (_QuarterFeet < 8000 && _QuarterFeet > -8000)
            {
                return Feet.ToString() + "ft";
            }
            // Null has already returned, which keeps Math.Abs from seeing int.MinValue, the one
            // input it throws on.
            var quarterFt = System.Math.Abs(_QuarterFeet);
            // 243040 quarter feet is 60760 ft, about 10 NM. 2430446.196 is exactly 100 NM in
            // quarter feet.
            if (quarterFt < 243040)
            {
                return ToStringNM(2);
            }
            if (quarterFt < 2.430446196E6)
            {
                return ToStringNM(1);
            }
            return ToStringNM(0);
        }

        #region ToString family

        public string ToString(String format)
        {
            switch (DisplayMode)
            {
                case DisplayModeEnum.NauticalMiles:
                    return InNauticalMiles.ToString(format) + " NM";
                case DisplayModeEnum.Miles:
                    return InMiles.ToString(format) + " MM";
                default:
                    return (InMeters * 0.001).ToString(format) + " km";
            }
        }

        /// <summary>
        /// Depends on selected display.
        /// </summary>
        /// <returns></returns>
        public string InSelectedUnitsFormatted()
        {
            var val = InSelectedUnits();
            // For example, 42.5 becomes "42.50" and 150 becomes "150.0", with no unit suffix.
            string fmt = val < 100 ? "F2" : "F1";
            return val.ToString(fmt);
        }

        /// <summary>
        /// Depends on selected display.
        /// </summary>
        /// <returns></returns>
        public double InSelectedUnits()
        {
            switch (DisplayMode)
            {
                case DisplayModeEnum.NauticalMiles:
                    return InNauticalMiles;
                case DisplayModeEnum.Miles:
                    return InMiles;
                default:
                    // Any DisplayMode value other than the first two falls through to kilometers
                    // here.
                    return InMeters * 0.001;
            }
        }

        /// <summary>
        /// Depends on selected display.
        /// </summary>
        /// <returns></returns>
        public static string GetUnitsAbbrev()
        {
            switch (DisplayMode)
            {
                case DisplayModeEnum.NauticalMiles:
                    return "NM";
                case DisplayModeEnum.Miles:
                    return "mi";
                default:
                    return "km";
            }
        }
        public string DisplayString( int roundingFactor )
        {
            return MathUtil.GetDisplayString(Feet, roundingFactor, "ft");
        }

		static string[] DistanceStrings = { "", "50", "100", "150", "200", "250", "300", "350", "400", "450", "500", "550", "600", "650", "700", "750" };
		#endregion

        #region Factory

        /// <summary>
        /// No clamping, so passing int.MinValue yields Null.
        /// </summary>
        public static Distance FromQuarterFeet( int quarterFeet )
        {
            return new Distance( quarterFeet );
        }

		/// <summary>
		/// Uses the Feet setter with no range check, unlike the double overload.
		/// </summary>
		public static Distance FromFeet( int feet )
		{
			Distance d = new Distance();
			d.Feet = feet;
			return d;
		}

		public static Distance FromMeters( double meters )
		{
			return FromFeet( meters * FeetPerMeter );
		}

		public static Distance FromNauticalMiles( double nauticalMiles )
		{
			return FromFeet( nauticalMiles * FeetPerNauticalMile );
		}

        /// <summary>
        /// An int argument selects this overload and its 6076 factor: 1 gives 24304 quarter feet. A
        /// double selects the 6076.11549 factor.
        /// </summary>
        public static Distance FromNauticalMiles( int nauticalMiles )
        {
            return FromFeet( nauticalMiles * FeetPerNauticalMileRounded );
        }

        public static Distance FromMiles(double miles)
        {
            return FromFeet(miles * 5280.0);
        }

        public static Distance FromFeet( double feetD )
        {
            // These limits keep every result within the ±2147483640 quarter-foot span of MinValue
            // and MaxValue.
            if( feetD > 536870910 )
            {
                Log.Error( "Distance too big {0}", feetD, -536870910, 536870910 );
                return MaxValue;
            }
            if( feetD < -536870910 )
            {
                Log.Error( "Distance too big {0}", feetD, -536870910, 536870910 );
                return MinValue;
            }
			// Rounds to the nearest quarter foot, ties to even. For example, 1.1 ft becomes 4.4
			// and then 4, and 2.125 ft becomes 8.5 and then 8.
			return new Distance( (int)Math.Round(feetD * 4.0) );
		}

        public static Distance BetweenCoords(Coordinate c1, Coordinate c2)
        {
            return c1.FindDistance(c2);
        }

        #endregion

        /// <summary>
        /// Because Distance is a struct, this negates the variable it is called on and returns that
        /// value. Called on a readonly field, it works on a defensive copy. Null is left unchanged,
        /// since int.MinValue has no positive int counterpart.
        /// </summary>
        public Distance Abs()
        {
            var isNegative = IsValid && _QuarterFeet < 0;
            if (isNegative)
            {
                _QuarterFeet = -_QuarterFeet;
            }
            return this;
        }

		public void GetText( out string text, out string type )
		{
			GetText( out text, out type, false );
		}

		public void GetText( out string text, out string type, bool showTenthsPrecision )
		{
			GetText( out text, out type, showTenthsPrecision, true );
		}
		/// <summary>
		/// When allowFeet is set, magnitudes under 1000 ft show as whole feet. Otherwise
		/// DisplayMode picks km, mi or nm.
		/// </summary>
		public void GetText( out string text, out string type, bool showTenthsPrecision, bool allowFeet )
		{
			double value;
			if( IsValid )
			{
				if( allowFeet && Math.Abs( this.Feet ) < 1000 )
				{
					value = Feet;
					type = "ft";
				}
				else
				{
					if( DisplayMode == DisplayModeEnum.Kilometers )
					{
						value = (InMeters * 0.001);
						type = "km";
					}
					else if( DisplayMode == DisplayModeEnum.Miles )
					{
						value = InMiles;
						type = "mi";
					}
					else
					{
						value = InNauticalMiles;
						type = "nm";
					}
				}

				// With the 99.95 cutoff, a value that would round to 100.0 prints as "100".
				// Smaller values get "0.0", and those under 0.995 get up to two decimals. For
				// example, 0.5 prints "0.5", 12.34 prints "12.3" and 150 prints "150".
				// showTenthsPrecision raises the cutoff, so 150 prints "150.0".
				if( type != "ft" &&
				( Math.Abs( value ) < (showTenthsPrecision ? 999.5 : 99.95) ) )
				{
					if( Math.Abs( value ) < 0.995 )
					{
						text = value.ToString( "0.##" );
					}
					else
					{
						text = value.ToString( "0.0" );
					}
				}
				else
				{
					text = value.ToString( "0" );
				}

				return;
			}
			// Null gives "--" with an empty unit.
			text = "--";
			type = "";
		}

		/// <summary>
		/// Uses the same count that Equals compares, so equal values hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return _QuarterFeet;
		}
		public override bool Equals( object obj )
		{
			if( obj == null || !(obj is Distance) )
				return false;
			Distance right = (Distance)obj;
			return _QuarterFeet == right._QuarterFeet;
		}

        public static bool operator ==( Distance left, Distance right )
        {
            return left._QuarterFeet == right._QuarterFeet;
        }

        public static bool operator !=( Distance left, Distance right )
        {
            return left._QuarterFeet != right._QuarterFeet;
        }

        /// <summary>
        /// A missing nullable value counts as equal to Distance.Null, and two missing values are
        /// equal. For example, (Distance?)Distance.Null == null is true.
        /// </summary>
        public static bool operator==( Nullable<Distance> lhs, Nullable<Distance> rhs )
        {
            if( lhs.HasValue )
            {
                if( rhs.HasValue )
                {
                    return lhs.Value._QuarterFeet == rhs.Value._QuarterFeet;
                }
                else
                {
                    return lhs.Value.IsNull;
                }
            }
            else if( rhs.HasValue )
            {
                return rhs.Value.IsNull;
            }
            return true;
        }

        public static bool operator!=( Nullable<Distance> lhs, Nullable<Distance> rhs )
        {
            if( lhs.HasValue )
            {
                if( rhs.HasValue )
                {
                    return lhs.Value._QuarterFeet != rhs.Value._QuarterFeet;
                }
                else
                {
                    return !lhs.Value.IsNull;
                }
            }
            else if( rhs.HasValue )
            {
                return !rhs.Value.IsNull;
            }
            return false;
        }

        #region Operator family
        /// <summary>
        /// At or beyond the int range, the result becomes MaxValue or MinValue (±2147483640).
        /// Counts between those and the int limits pass through unchanged.
        /// </summary>
        static Distance ClampQuarterFeet( Int64 quarterFeet )
        {
            if( quarterFeet >= int.MaxValue )
                return MaxValue;
            else if( quarterFeet <= int.MinValue )
                return MinValue;
            return new Distance( (int)quarterFeet );
        }

        static Distance ClampQuarterFeet( double quarterFeet )
        {
            if( quarterFeet >= int.MaxValue )
                return MaxValue;
            else if( quarterFeet <= int.MinValue )
                return MinValue;
            // The cast truncates toward zero.
            return new Distance( (int)quarterFeet );
        }

		// for multiplying by a normalized value between 0 and 1, or -1 and 1
        public static Distance operator *( Distance left, double scalar)
        {
            // When the scalar is within -1 to 1, the product cannot exceed the original count, so
            // a plain cast suffices. It truncates: 10 quarter feet times 0.35 is 3.5, which
            // becomes 3.
            double product = left._QuarterFeet * scalar;
            if( scalar < -1 || scalar > 1 )
                return ClampQuarterFeet( product );
            return new Distance( (int)product );
        }

        public static Distance operator *( Distance left, int scalar)
        {
            // Below both limits the int product fits: 20,000,000 times 100 is 2e9, under
            // int.MaxValue.
            if( left._QuarterFeet > ( 20 * 1000 * 1000 ) || scalar > 100  )
            {
                // use the 64 bit multiply
                return ClampQuarterFeet( (long)left._QuarterFeet * (long)scalar );
            }
            return new Distance( left._QuarterFeet * scalar );
        }

        public static Distance operator +(Distance left, Distance right)
        {
            // 1073741820 is half of MaxValue's count, so two counts below it sum to at most
            // 2147483638.
            if( left._QuarterFeet >= 1073741820 || right._QuarterFeet >= 1073741820 )
            {
                // use the 64 bit addition
                return ClampQuarterFeet( (long)left._QuarterFeet + (long)right._QuarterFeet );
            }
            return new Distance( left._QuarterFeet + right._QuarterFeet );
        }

        public static Distance operator -( Distance left, Distance right)
        {
            if( left._QuarterFeet >= 1073741820 || right._QuarterFeet >= 1073741820 )
            {
                // use the 64 bit subtraction
                return ClampQuarterFeet( (long)left._QuarterFeet - (long)right._QuarterFeet );
            }
            return new Distance( left._QuarterFeet - right._QuarterFeet );
        }

        /// <summary>
        /// Ordering compares raw counts, so Null, at int.MinValue, sorts below every other value.
        /// </summary>
        public static bool operator>( Distance left, Distance right )
        {
            return left._QuarterFeet > right._QuarterFeet;
        }

        public static bool operator<( Distance left, Distance right )
        {
            return left._QuarterFeet < right._QuarterFeet;
        }

        public static bool operator>=( Distance left, Distance right )
        {
            return left._QuarterFeet >= right._QuarterFeet;
        }

        public static bool operator<=( Distance left, Distance right )
        {
            return left._QuarterFeet <= right._QuarterFeet;
        }
        #endregion

        [Conditional("DEBUG")]
        static void ValidateBinary( Distance a, Distance b )
        {
            // Logs a warning when either operand is Null. Like ValidateUnary, it is compiled only
            // in DEBUG builds.
            if( a.IsNull || b.IsNull )
                Log.Warn( "Distance binary operation with distance.Null: {0} with {1}", a, b );
        }

        [Conditional("DEBUG")]
        static void ValidateUnary( Distance a )
        {
            if( a.IsNull )
                Log.Warn( "Unary operation Distance nullvalue {0}", a );
        }
    }
}
