using System;

namespace lorriRo.Elevations
{
    /// <summary>
    /// Implementation of a byte count struct. This exists because it is more flexible than using 
    /// a typical primitive integer for cases where we want to display information in terms of
    /// K, M, or G bytes.
    /// </summary>
    public struct ByteCount
    {
        /// <summary>
        /// The raw underlying byte count as an integer.
        /// </summary>
        public Int32 Bytes;

        /// <summary>
        /// The maximum value for this type. The return-value of this property will always be 
        /// the maximum allowable positive value of the <see cref="Bytes"/> type of
        /// this struct.
        /// </summary>
        public static readonly ByteCount MaxValue = new ByteCount(Int32.MaxValue);

        /// <summary>
        /// A byte count representing zero bytes. This is a convenience property.
        /// </summary>
        public static readonly ByteCount Zero = new ByteCount(0);

        /// <summary>
        /// Accessor for the current value of this object expressed in terms of kilobytes.
        /// </summary>
        public IntegerFloats.Scalar3 KB
        {
            get
            {
                IntegerFloats.Scalar3 kb = default(IntegerFloats.Scalar3);
                // Adding 0x40, half of 1 << 7, before the shift rounds to the nearest step instead
                // of truncating. For example, 2048 bytes gives (2048 + 64) >> 7 = 16 units.
                kb._Units = unchecked((Int32)(((Int64)this.Bytes + 0x40) >> 7));
                return kb;
            }

            set
            {
                // This is the inverse of the getter's shift but does no rounding, so set-then-get
                // returns the same units. Units above Int32.MaxValue >> 7 lose their high bits.
                this.Bytes = value._Units << 7;
            }
        }

        /// <summary>
        /// Accessor for the current value of this object expressed in terms of
        /// megabytes.
        /// </summary>
        public IntegerFloats.Scalar3 MB
        {
            get
            {
                IntegerFloats.Scalar3 mb = default(IntegerFloats.Scalar3);
                // Adding 0x10000, half of 1 << 17, rounds to the nearest step. For example,
                // 3145728 bytes gives (3145728 + 65536) >> 17 = 24 units.
                mb._Units = unchecked((Int32)(((Int64)this.Bytes + 0x10000) >> 17));
                return mb;
            }
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="bytes">
        /// An integer amount of bytes.
        /// </param>
        public ByteCount(
                Int32 bytes)
        {
            this.Bytes = bytes;
        }

        /// <summary>
        /// Gets a displayable representation of this object.
        /// </summary>
        public override String ToString()
        {
            return this.DisplayString();
        }

        /// <summary>
        /// Gets a displayable representation of this object.
        /// </summary>
        public String DisplayString()
        {
            // Below 2048 bytes the raw count is shown. Negative counts also land here and print as
            // bytes.
            if (Bytes < 2048)
            {
                return "" + Bytes + "B";
            }
            else if (Bytes < 2097152)
            {
                return "" + KB + "K";
            }
            else
            {
                return "" + MB + "M";
            }
        }

        /// <summary>
        /// Class constructor function. Returns a new byte-count object
        /// representing the total number of bytes contained in the provided 
        /// kilobytes count.
        /// </summary>
        /// <param name="kb">
        /// The number of kilobytes that the newly created object will initially
        /// represent.
        /// </param>
        public static ByteCount FromKB(
                Int32 kb)
        {
            // The shift is unchecked, so counts above 2097151 KB overflow Int32 and give a wrong
            // or negative byte count.
            return new ByteCount(kb << 10);
        }

        /// <summary>
        /// Class constructor function. Returns a new byte-count object
        /// representing the total number of bytes contained in the provided 
        /// megabytes count.
        /// </summary>
        /// <param name="mb">
        /// The number of megabytes that the newly created object will initially
        /// represent.
        /// </param>
        public static ByteCount FromMB(
                Int32 mb)
        {
            // Counts above 2047 MB overflow Int32 in the same way.
            return new ByteCount(mb << 20);
        }

        /// <summary>
        /// Addition operator. Returns a new object representing the sum
        /// of both side's values as bytes.
        /// </summary>
        public static ByteCount operator +(
                ByteCount left,
                ByteCount right)
        {
            // Sums past Int32.MaxValue are not guarded here. The result wraps unless the assembly
            // is built with overflow checking.
            return new ByteCount(left.Bytes + right.Bytes);
        }

        /// <summary>
        /// Subtraction operator. Returns a new object representing the difference
        /// of both side's values as bytes.
        /// </summary>
        public static ByteCount operator -(
                ByteCount left,
                ByteCount right)
        {
            // A larger right side gives a negative count, which DisplayString prints in bytes.
            return new ByteCount(left.Bytes - right.Bytes);
        }

        /// <summary>
        /// Greater-than comparison operator. Does the left side's value as bytes
        /// exceed the right side's?
        /// </summary>
        public static Boolean operator >(
                ByteCount left,
                ByteCount right)
        {
            return left.Bytes > right.Bytes;
        }

        /// <summary>
        /// Less-than comparison operator. Is the left side's value as bytes
        /// less than the right side's?
        /// </summary>
        public static Boolean operator <(
                ByteCount left,
                ByteCount right)
        {
            return left.Bytes < right.Bytes;
        }

        /// <summary>
        /// Greater-than-or-equal-to comparison operator. Is the left side's value as bytes
        /// at least the right side's?
        /// </summary>
        public static Boolean operator >=(
                ByteCount left,
                ByteCount right)
        {
            return left.Bytes >= right.Bytes;
        }

        /// <summary>
        /// Less-than-or-equal-to comparison operator. Is the left side's value as bytes
        /// at most the right side's?
        /// </summary>
        public static Boolean operator <=(
                ByteCount left,
                ByteCount right)
        {
            return left.Bytes <= right.Bytes;
        }
    }
}
