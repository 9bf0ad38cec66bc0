using System;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Struct to represent a size in bytes. Can be implicitley converted
    /// to and from 64-bit integral types, and overrides ToString() to
    /// perform special formatting.
    /// </summary>
    public struct ByteSize
    {
        long bytes;
        ByteUnits units;
        /// <summary>
        /// Shared sentinel with a count of -1, returned by Undefined.
        /// </summary>
        static ByteSize undefined = new ByteSize(-1);

        /// <summary>
        /// Construct from byte-count
        /// </summary>
        /// <param name="byteCount">number of bytes</param>
        public ByteSize(long byteCount)
        {
            bytes = byteCount;

            // Work out units to use.
            int roughMagnitude = (int)System.Math.Ceiling(
                System.Math.Log(byteCount / 100, 2));
            // Units grow by one step for every tenth power of two above a hundredth of the count,
            // and never fall below 1. Integer division comes first, so counts under 100 take Log
            // of zero and end up at the minimum of 1. For example, 1,000,000 bytes gives
            // Log2(10000) rounded up to 14, then 14/10 = 1.
            units = (ByteUnits)(System.Math.Max(roughMagnitude / 10, 1));
        }

        /// <summary>
        /// A pre-constructed undefined size
        /// </summary>
        public static ByteSize Undefined
        {
            get { return ByteSize.undefined; }
        }

        /// <summary>
        /// The size in bytes
        /// </summary>
        public long Count
        {
            get { return bytes; }
        }

        /// <summary>
        /// The units determined when the size was construted.
        /// </summary>
        public ByteUnits Units
        {
            get { return this.units; }
        }

        /// <summary>
        /// Implicit type conversion to ByteSize from an integral 64-bit type.
        /// </summary>
        /// <param name="byteCount">The byte-count from which to construct a ByteSize</param>
        /// <returns>A new ByteSize object</returns>
        public static implicit operator ByteSize(long byteCount)
        {
            // Every implicit conversion from long recomputes Units through the constructor.
            return new ByteSize(byteCount);
        }

        /// <summary>
        /// Implicit type conversion from ByteSize to an integral 64-bit type.
        /// </summary>
        /// <param name="byteSize">The ByteSize object to convert</param>
        /// <returns>A 64-bit byte-count</returns>
        public static implicit operator long(ByteSize byteSize)
        {
            return byteSize.Count;
        }

        /// <summary>
        /// Overrides object.ToString() to stringify the instance in its most
        /// useful units.
        /// </summary>
        /// <returns>A string representing the ByteSize instance.</returns>
        public override string ToString()
        {
            return ToString(this.units, true);
        }

        /// <summary>
        /// Overloading of ByteSize::ToString
        /// </summary>
        /// <param name="units">Units in which to stringify the instance</param>
        /// <returns>A string representing in the given units the ByteSize instance.</returns>
        public string ToString(ByteUnits units)
        {
            return ToString(units, true);
        }

        /// <summary>
        /// Overloading of ByteSize::ToString
        /// </summary>
        /// <param name="includeUnits">true if units are to be appended (e.g. KB, MB), false otherwise</param>
        /// <returns>A string representing the ByteSize instance.</returns>
        public string ToString(bool includeUnits)
        {
            return ToString(this.units, includeUnits);
        }

        /// <summary>
        /// Overloading of ByteSize::ToString
        /// </summary>
        /// <param name="units">Units in which to stringify the instance</param>
        /// <param name="includeUnits">true if units are to be appended (e.g. KB, MB), false otherwise</param>
        /// <returns>A string representing in the given units the ByteSize instance.</returns>
        public string ToString(ByteUnits units, bool includeUnits)
        {
            long roundedBytes = this.bytes;
            // Only KB output is rounded. Other units truncate through the shift below.
            if (units == ByteUnits.KB)
            {
                // A count of exactly 1024 skips both branches and stays as it is. A count of 0 is
                // not rounded up.
                if (this.bytes > 0 && this.bytes < 1024)
                    roundedBytes = 1024; // round small files up to 1KB
                else if (this.bytes > 1024)
                    roundedBytes += 512;// round up to nearest KB
            }
            // The shift divides by 1024 to the power of the unit's numeric value, so the enum
            // values must equal their powers of 1024. The unit name comes from the enum's
            // ToString.
            return (roundedBytes >> ((int)units * 10)).ToString("###,###,###,##0")
                + (includeUnits ? " " + units : "");
        }
    }
}
