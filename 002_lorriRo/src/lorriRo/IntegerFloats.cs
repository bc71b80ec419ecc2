using System;

namespace lorriRo
{
	/// <summary>
	/// Fixed-point numbers kept in an int: ScalarN holds the value times 2^N in _Units (N fraction
	/// bits), so the integer map code can multiply and shift instead of using floating point.
	/// Example: Scalar10 with _Units 512 is 0.5; Scalar14 with Value 1.0 has _Units 16384.
	/// </summary>
	public static class IntegerFloats
	{
		/// <summary>
		/// Rounds to the nearest unit; values beyond the int range are clamped to it.
		/// </summary>
		private static int ToUnits(double value, int unitsPerOne)
		{
			double units = Math.Round(value * unitsPerOne);
			if (units >= int.MaxValue)
				return int.MaxValue;
			if (units <= int.MinValue)
				return int.MinValue;
			return (int)units;
		}

		/// <summary>
		/// Fixed point with 3 fraction bits: _Units / 8 is the value, so 8 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar3
		{
			public const int FractionBits = 3;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			public Scalar3(double value)
			{
				_Units = ToUnits(value, UnitsPerOne);
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar3 scalar) { return scalar.Value; }
			public static explicit operator Scalar3(double value) { return new Scalar3(value); }
			public static bool operator <(Scalar3 a, Scalar3 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar3 a, Scalar3 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar3 a, Scalar3 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar3 a, Scalar3 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar3 a, Scalar3 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar3 a, Scalar3 b) { return a._Units != b._Units; }
			public static Scalar3 operator +(Scalar3 a, Scalar3 b) { return new Scalar3 { _Units = a._Units + b._Units }; }
			public static Scalar3 operator -(Scalar3 a, Scalar3 b) { return new Scalar3 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar3 && ((Scalar3)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}

		/// <summary>
		/// Fixed point with 4 fraction bits: _Units / 16 is the value, so 16 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar4
		{
			public const int FractionBits = 4;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			public Scalar4(double value)
			{
				_Units = ToUnits(value, UnitsPerOne);
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar4 scalar) { return scalar.Value; }
			public static explicit operator Scalar4(double value) { return new Scalar4(value); }
			public static bool operator <(Scalar4 a, Scalar4 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar4 a, Scalar4 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar4 a, Scalar4 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar4 a, Scalar4 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar4 a, Scalar4 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar4 a, Scalar4 b) { return a._Units != b._Units; }
			public static Scalar4 operator +(Scalar4 a, Scalar4 b) { return new Scalar4 { _Units = a._Units + b._Units }; }
			public static Scalar4 operator -(Scalar4 a, Scalar4 b) { return new Scalar4 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar4 && ((Scalar4)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}

		/// <summary>
		/// Fixed point with 6 fraction bits: _Units / 64 is the value, so 64 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar6
		{
			public const int FractionBits = 6;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			public Scalar6(double value)
			{
				_Units = ToUnits(value, UnitsPerOne);
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar6 scalar) { return scalar.Value; }
			public static explicit operator Scalar6(double value) { return new Scalar6(value); }
			public static bool operator <(Scalar6 a, Scalar6 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar6 a, Scalar6 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar6 a, Scalar6 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar6 a, Scalar6 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar6 a, Scalar6 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar6 a, Scalar6 b) { return a._Units != b._Units; }
			public static Scalar6 operator +(Scalar6 a, Scalar6 b) { return new Scalar6 { _Units = a._Units + b._Units }; }
			public static Scalar6 operator -(Scalar6 a, Scalar6 b) { return new Scalar6 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar6 && ((Scalar6)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}

		/// <summary>
		/// Fixed point with 8 fraction bits: _Units / 256 is the value, so 256 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar8
		{
			public const int FractionBits = 8;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			public Scalar8(double value)
			{
				_Units = ToUnits(value, UnitsPerOne);
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar8 scalar) { return scalar.Value; }
			public static explicit operator Scalar8(double value) { return new Scalar8(value); }
			public static bool operator <(Scalar8 a, Scalar8 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar8 a, Scalar8 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar8 a, Scalar8 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar8 a, Scalar8 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar8 a, Scalar8 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar8 a, Scalar8 b) { return a._Units != b._Units; }
			public static Scalar8 operator +(Scalar8 a, Scalar8 b) { return new Scalar8 { _Units = a._Units + b._Units }; }
			public static Scalar8 operator -(Scalar8 a, Scalar8 b) { return new Scalar8 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar8 && ((Scalar8)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}

		/// <summary>
		/// Fixed point with 10 fraction bits: _Units / 1024 is the value, so 1024 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar10
		{
			public const int FractionBits = 10;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			public Scalar10(double value)
			{
				_Units = ToUnits(value, UnitsPerOne);
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar10 scalar) { return scalar.Value; }
			public static explicit operator Scalar10(double value) { return new Scalar10(value); }
			public static bool operator <(Scalar10 a, Scalar10 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar10 a, Scalar10 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar10 a, Scalar10 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar10 a, Scalar10 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar10 a, Scalar10 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar10 a, Scalar10 b) { return a._Units != b._Units; }
			public static Scalar10 operator +(Scalar10 a, Scalar10 b) { return new Scalar10 { _Units = a._Units + b._Units }; }
			public static Scalar10 operator -(Scalar10 a, Scalar10 b) { return new Scalar10 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar10 && ((Scalar10)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}

		/// <summary>
		/// Fixed point with 12 fraction bits: _Units / 4096 is the value, so 4096 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar12
		{
			public const int FractionBits = 12;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			public Scalar12(double value)
			{
				_Units = ToUnits(value, UnitsPerOne);
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar12 scalar) { return scalar.Value; }
			public static explicit operator Scalar12(double value) { return new Scalar12(value); }
			public static bool operator <(Scalar12 a, Scalar12 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar12 a, Scalar12 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar12 a, Scalar12 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar12 a, Scalar12 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar12 a, Scalar12 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar12 a, Scalar12 b) { return a._Units != b._Units; }
			public static Scalar12 operator +(Scalar12 a, Scalar12 b) { return new Scalar12 { _Units = a._Units + b._Units }; }
			public static Scalar12 operator -(Scalar12 a, Scalar12 b) { return new Scalar12 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar12 && ((Scalar12)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}

		/// <summary>
		/// Fixed point with 14 fraction bits: _Units / 16384 is the value, so 16384 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar14
		{
			public const int FractionBits = 14;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			/// <summary>
			/// From units, as the map projection's fixed-point code builds it (screen pixels times
			/// 16384): new Scalar14(16384) is 1.0.
			/// </summary>
			public Scalar14(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar14 scalar) { return scalar.Value; }
			public static explicit operator Scalar14(double value) { return new Scalar14 { Value = value }; }
			public static bool operator <(Scalar14 a, Scalar14 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar14 a, Scalar14 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar14 a, Scalar14 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar14 a, Scalar14 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar14 a, Scalar14 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar14 a, Scalar14 b) { return a._Units != b._Units; }
			public static Scalar14 operator +(Scalar14 a, Scalar14 b) { return new Scalar14 { _Units = a._Units + b._Units }; }
			public static Scalar14 operator -(Scalar14 a, Scalar14 b) { return new Scalar14 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar14 && ((Scalar14)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}

		/// <summary>
		/// Fixed point with 16 fraction bits: _Units / 65536 is the value, so 65536 units are 1.0.
		/// </summary>
		[Serializable]
		public struct Scalar16
		{
			public const int FractionBits = 16;
			public const int UnitsPerOne = 1 << FractionBits;

			public int _Units;

			public Scalar16(double value)
			{
				_Units = ToUnits(value, UnitsPerOne);
			}

			public double Value
			{
				get { return (double)_Units / UnitsPerOne; }
				set { _Units = ToUnits(value, UnitsPerOne); }
			}

			public static explicit operator double(Scalar16 scalar) { return scalar.Value; }
			public static explicit operator Scalar16(double value) { return new Scalar16(value); }
			public static bool operator <(Scalar16 a, Scalar16 b) { return a._Units < b._Units; }
			public static bool operator >(Scalar16 a, Scalar16 b) { return a._Units > b._Units; }
			public static bool operator <=(Scalar16 a, Scalar16 b) { return a._Units <= b._Units; }
			public static bool operator >=(Scalar16 a, Scalar16 b) { return a._Units >= b._Units; }
			public static bool operator ==(Scalar16 a, Scalar16 b) { return a._Units == b._Units; }
			public static bool operator !=(Scalar16 a, Scalar16 b) { return a._Units != b._Units; }
			public static Scalar16 operator +(Scalar16 a, Scalar16 b) { return new Scalar16 { _Units = a._Units + b._Units }; }
			public static Scalar16 operator -(Scalar16 a, Scalar16 b) { return new Scalar16 { _Units = a._Units - b._Units }; }

			public override bool Equals(object obj) { return obj is Scalar16 && ((Scalar16)obj)._Units == _Units; }
			public override int GetHashCode() { return _Units; }
			public override string ToString() { return Value.ToString(); }
		}
	}
}
