/*
 * Stores elevation samples in 16x16 sectors, each encoded with 0, 4, 8 or 16 bits per sample. Each
 * sector struct decodes one sample through ISector.GetElevation from a local row and column and a
 * shared byte buffer, reading at the sector's own offset. The 4- and 8-bit kinds add a fixed-point
 * scaled code to a lowest elevation. The 16-bit kind returns the stored short as it is, and the
 * 0-bit kind returns one constant. Sector arrays serialize as a 32-bit count followed by
 * fixed-size records, and ReadArrayLength checks the count before each ReadArray allocates. Only
 * headers and offsets are written; sample bytes arrive through the dataBytes argument.
 */
using System;
using System.IO;

namespace lorriRo.Elevations
{
    public static class ElevationSector
    {
        /// <summary>
        /// Each value equals the number of bits per sample; Zero means the whole sector holds one
        /// elevation and uses no data bytes.
        /// </summary>
        public enum BitCount : byte
        {
            Zero = 0,
            Four = 0x04,
            Eight = 0x08,
            Sixteen = 0x10,
        }

        public interface ISector
        {
            /// <summary>
            /// ltLocalIndex is the row and lgLocalIndex the column inside a sector, each 0 to 15,
            /// and they combine row-major as lt*16+lg. dataBytes is the buffer that every sector's
            /// offset points into.
            /// </summary>
            short GetElevation(int ltLocalIndex, int lgLocalIndex, byte[] dataBytes);
        }

        /// <summary>
        /// The shift splits a sample index into a sector index and a local index: sample 37 gives
        /// sector 37&gt;&gt;4 = 2 and local 37&amp;15 = 5, with the mask below.
        /// </summary>
        public const int SampleToSectorIndexBitShift = 4;

        public const int SectorSampleDimension = 1 << SampleToSectorIndexBitShift;
        public const int SectorSampleIndexMask = (1 << SampleToSectorIndexBitShift) - 1;

        /// <summary>
        /// Each sector contains 16x16 elevation samples.
        /// </summary>
        public const int SectorSampleCount =
            SectorSampleDimension * SectorSampleDimension;

        /// <summary>
        /// Adding half a foot before truncating to int rounds non-negative values to the nearest
        /// foot.
        /// </summary>
        private const float RoundingOffset = .5f;

        /// <summary>
        /// Read a serialized sector count and make sure the stream
        /// can hold that many sectors.
        /// </summary>
        private static int ReadArrayLength(BinaryReader reader, int serializedByteCount)
        {
            // A negative count is rejected before any allocation. On seekable streams, count times
            // record size is computed as long so huge counts cannot overflow int: for example,
            // 2^30 * 12 would wrap in int. Non-seekable streams skip the size check, so a short
            // stream fails later inside the read loop.
            int length = reader.ReadInt32();
            if (length < 0)
                throw new InvalidDataException();
            Stream stream = reader.BaseStream;
            if (stream.CanSeek
                && (long)length * serializedByteCount > stream.Length - stream.Position)
                throw new EndOfStreamException();
            return length;
        }

        /// <summary>
        /// Determine sector highest elevation
        /// from BitCount and ElevationResolution.
        /// </summary>
        private static Altitude HighestElevationFor(
            Altitude lowestElevation,
            IntegerFloats.Scalar6 elevationResolution,
            int bitCount
        )
        {
            // The largest code, (1<<bitCount)-1, is multiplied by the resolution's fixed-point
            // units and then shifted right by 6, because * binds tighter than >>. For example,
            // with 4 bits and _Units 96: 15*96 = 1440, and 1440>>6 = 22 feet above the lowest
            // elevation. Unlike GetElevation, no +32 is added here, so the fraction is truncated.
            int zeroBasedDelta = ((1 << bitCount) - 1)
                * elevationResolution._Units >> 6;
            return Altitude.FromFeet(lowestElevation.Feet + zeroBasedDelta);
        }

        /// <summary>
        /// Verify no overflow with .5 ft rounding factored
        /// into elevation quantization.
        /// </summary>
        private static void VerifyNoOverflow(
            Altitude lowestElevation,
            Altitude maxEl,
            IntegerFloats.Scalar6 shiftedResolution,
            int resolution,
            int bitCount,
            Altitude highestSourceElevation
        )
        {
            // The expected quantized elevation is the lowest elevation plus resolution times the
            // level count, rounded to whole feet by RoundingOffset. It must land within margin of
            // the highest source elevation, or the method throws.
            float increment = (float)(shiftedResolution.Value * resolution);

            Altitude quantizedMinEl = Altitude
                .FromFeet((int)(RoundingOffset + lowestElevation.Feet + increment));

            // For any bitCount from 0 to 63 the shift yields 0, so the margin is one foot.
            Altitude margin = Altitude.FromFeet(1 + (bitCount >> 6));

            Altitude upperLimit = highestSourceElevation
                + ElevationMap.RequiredElevationResolution + margin;

            Altitude lowerLimit = highestSourceElevation - margin;

            // Each check throws a plain Exception whose message is built from a StringTable format
            // string and the values being compared.
            if (quantizedMinEl < lowerLimit)
                throw new Exception(string
                    .Format(StringTable.Lookup(107033),
                    quantizedMinEl,
                    highestSourceElevation
                ));

            if (quantizedMinEl > upperLimit)
                throw new Exception(string
                    .Format(StringTable.Lookup(107182),
                    quantizedMinEl,
                    upperLimit
                ));

            // A resolution count equal to or above the bit count is rejected.
            if (resolution >= bitCount)
                throw new Exception(string
                    .Format(StringTable.Lookup(107263),
                    resolution,
                    bitCount
                ));
        }

        /// <summary>
        /// The sector holds a single elevation and no sample bytes; its serialized record is just
        /// that short.
        /// </summary>
        public struct Sector_0_Bits : ISector
        {
            /// <summary>
            /// StorageKind numbers the four variants 0 to 3 in increasing bit width.
            /// </summary>
            internal const int StorageKind = 0;

            public short ConstantElevation;

            public BitCount Bits => BitCount.Zero;

            public const int BitsPerElevation = 0;

            public const int MaxElevationLevels = 1 << BitsPerElevation;

            /// <summary>
            /// How many bytes hold the sector's samples?
            /// </summary>
            public const int ByteCount = 0;

            /// <summary>
            /// How many bytes are required for serialization?
            /// </summary>
            public const int SerializedByteCount = 2;

            public Sector_0_Bits(short highestElevation)
            {
                ConstantElevation = highestElevation;
            }

            public override string ToString()
            {
                return StringTable.Lookup(109920) + ConstantElevation + StringTable.Lookup(36853);
            }

            public short GetElevation(
                int ltLocalIndex,
                int lgLocalIndex,
                byte[] dataBytes
            )
            {
                // The indices and buffer are ignored; every sample in the sector has the same
                // value.
                return ConstantElevation;
            }

            public static int WriteArray(
               Sector_0_Bits[] sectorArray,
               BinaryWriter writer
            )
            {
                // The layout is an Int32 count followed by one Int16 per sector, which is the
                // layout ReadArray expects.
                writer.Write(sectorArray.Length);
                foreach (var sector in sectorArray)
                {
                    writer.Write(sector.ConstantElevation);
                }
                // The return value is the number of bytes written: 4 for the count plus 2 per
                // sector, so 3 sectors give 10.
                return 4 + sectorArray.Length * 2;
            }

            public static Sector_0_Bits[] ReadArray(BinaryReader reader)
            {
                // Each record is SerializedByteCount (2) bytes, and ReadArrayLength uses that size
                // for its remaining-length check.
                int length = ReadArrayLength(reader, SerializedByteCount);
                Sector_0_Bits[] array = new Sector_0_Bits[length];
                for (int index = 0; index < length; index++)
                {
                    short highestElevation = reader.ReadInt16();
                    Sector_0_Bits sector = new Sector_0_Bits(highestElevation);
                    array[index] = sector;
                }
                return array;
            }
        }

#region Bit Count Variants
        /// <summary>
        /// Two samples share each byte, so a sector needs 128 data bytes. A sample's elevation is
        /// LowestElevation plus its 4-bit code times ElevationResolution, rounded to whole feet.
        /// </summary>
        public struct Sector_4_Bits : ISector
        {
            internal const int StorageKind = 1;

            public Altitude LowestElevation;

            /// <summary>
            /// HighestElevation is derived on each get from the lowest elevation, resolution and
            /// bit width; it is not stored.
            /// </summary>
            public Altitude HighestElevation
            {
                get
                {
                    return HighestElevationFor(
                        LowestElevation,
                        ElevationResolution,
                        BitsPerElevation
                    );
                }
            }

            public IntegerFloats.Scalar6 ElevationResolution;

            public BitCount Bits => BitCount.Four;

            /// <summary>
            /// Offset of this sector's data bytes.
            /// </summary>
            private int _dataByteOffset;

            public override string ToString()
            {
                return StringTable.Lookup(109929) + LowestElevation
                    + StringTable.Lookup(109938) + ElevationResolution
                    + StringTable.Lookup(109942) + HighestElevation
                    + StringTable.Lookup(36853);
            }

            /// <summary>
            /// How many bits per elevation level?
            /// </summary>
            public const int BitsPerElevation = 0x4;

            public const int MaxElevationLevels = 1 << BitsPerElevation;

            /// <summary>
            /// How many bytes hold the sector's samples?
            /// </summary>
            public const int ByteCount = SectorSampleCount >> 1;

            /// <summary>
            /// How many bytes are required for serialization?
            /// </summary>
            public const int SerializedByteCount = 4 + 4 + 4;

            public Sector_4_Bits(
                Altitude lowestElevation,
                float elevationResolution,
                int dataByteOffset
            )
            {
                LowestElevation = lowestElevation;
                // The resolution is assigned through Value. GetElevation and HighestElevationFor
                // then read its fixed-point _Units.
                ElevationResolution = new IntegerFloats.Scalar6 { Value = elevationResolution };
                _dataByteOffset = dataByteOffset;
            }

            /// <summary>
            /// Retrieve elevation from 4-bit binary data.
            /// </summary>
            public short GetElevation(
                int ltLocalIndex,
                int lgLocalIndex,
                byte[] dataBytes
            )
            {
                // Row-major index 0 to 255 within the sector; for example, lt=2 and lg=5 give 37.
                int index = (ltLocalIndex << SampleToSectorIndexBitShift)
                    + lgLocalIndex;

                // Sample 37 sits in byte offset+18, since 37>>1 = 18, and because 37 is odd it is
                // read from the low nibble.
                int dataLookup = dataBytes[_dataByteOffset + (index >> 1)];

                bool isEven = (index & 1) == 0;

                // Even samples sit in the high nibble,
                // odd samples in the low nibble.
                int shiftedFactor = isEven ?
                    dataLookup >> (BitsPerElevation) :
                    dataLookup & (MaxElevationLevels - 1);

                // Adding 32 before >>6 rounds the 6-bit fraction half-up; + binds before >>. For
                // example, _Units 96 and code 3 give 288+32 = 320, and 320>>6 = 5, so 4.5 feet
                // rounds to 5.
                int shiftedIncrement = ElevationResolution._Units
                    * shiftedFactor + 32 >> 6;

                // The cast to short truncates any sum outside the Int16 range.
                return (short)(LowestElevation._Feet + shiftedIncrement);
            }

            public static int WriteArray(
               Sector_4_Bits[] sectorArray,
               BinaryWriter writer
            )
            {
                writer.Write(sectorArray.Length);
                foreach (var sector in sectorArray)
                {
                    // Each record is three 4-byte fields: the lowest elevation as a float, the
                    // resolution as a float and the data offset. ReadArray casts the float
                    // elevation back to int, so whole feet survive the round trip.
                    writer.Write((float)sector.LowestElevation.FeetShort);
                    writer.Write((float)sector.ElevationResolution.Value);
                    writer.Write(sector._dataByteOffset);
                }
                return 4 + sectorArray.Length * SerializedByteCount;
            }
            /// <summary>
            /// ReadArray rebuilds each sector through the constructor, so the resolution is
            /// converted again from its float Value.
            /// </summary>
            public static Sector_4_Bits[] ReadArray(BinaryReader reader)
            {
                int length = ReadArrayLength(reader, SerializedByteCount);
                Sector_4_Bits[] array = new Sector_4_Bits[length];
                for (int index = 0; index < length; index++)
                {
                    Altitude lowestElevation = Altitude.FromFeet(
                        (int)reader.ReadSingle());
                    float elevationResolution = reader.ReadSingle();
                    int dataByteOffset = reader.ReadInt32();
                    Sector_4_Bits sector = new Sector_4_Bits(
                        lowestElevation,
                        elevationResolution,
                        dataByteOffset
                    );
                    array[index] = sector;
                }
                return array;
            }
        }

        /// <summary>
        /// Each sample takes one byte, so a sector needs 256 data bytes. Decoding uses the same
        /// scaled code and rounding as the 4-bit sector.
        /// </summary>
        public struct Sector_8_Bits : ISector
        {
            internal const int StorageKind = 2;

            public Altitude LowestElevation;

            public Altitude HighestElevation
            {
                get
                {
                    return HighestElevationFor(
                        LowestElevation,
                        ElevationResolution,
                        BitsPerElevation
                    );
                }
            }

            public IntegerFloats.Scalar6
                ElevationResolution;

            public BitCount Bits => BitCount.Eight;

            public const int BitsPerElevation = 0x8;

            public const int MaxElevationLevels = 1 << BitsPerElevation;

            /// <summary>
            /// How many bytes hold the sector's samples?
            /// </summary>
            public const int ByteCount = SectorSampleCount;

            /// <summary>
            /// How many bytes are required for serialization?
            /// </summary>
            public const int SerializedByteCount = 4 + 4 + 4;

            /// <summary>
            /// Offset of this sector's data bytes.
            /// </summary>
            private int _dataByteOffset;

            public override string ToString()
            {
                return StringTable.Lookup(109948) + LowestElevation
                    + StringTable.Lookup(109938) + ElevationResolution
                    + StringTable.Lookup(109942) + HighestElevation + StringTable.Lookup(109893);
            }

            public Sector_8_Bits(
                Altitude lowestElevation,
                float elevationResolution,
                int dataByteOffset
            )
            {
                LowestElevation = lowestElevation;
                ElevationResolution
                    = new IntegerFloats.Scalar6 { Value = elevationResolution };
                _dataByteOffset = dataByteOffset;
            }

            /// <summary>
            /// Retrieve elevation from 8-bit binary data.
            /// </summary>
            public short GetElevation(
                int ltLocalIndex,
                int lgLocalIndex,
                byte[] dataBytes
            )
            {
                // The byte position is the offset plus row*16+col; for example, lt=1 and lg=3 read
                // offset+19.
                int index = _dataByteOffset
                    + ((ltLocalIndex << SampleToSectorIndexBitShift)
                    + lgLocalIndex);

                int dataLookup = dataBytes[index];

                // The same half-up rounding as the 4-bit sector applies: _Units 40 and byte 200
                // give 8000+32 = 8032, and 8032>>6 = 125.
                int shiftedIncrement = ElevationResolution._Units
                    * dataLookup + 32 >> 6;

                return (short)(LowestElevation.Feet + shiftedIncrement);
            }

            public static int WriteArray(
               Sector_8_Bits[] sectorArray,
               BinaryWriter writer
            )
            {
                writer.Write(sectorArray.Length);
                foreach (var sector in sectorArray)
                {
                    // The lowest elevation is written from Feet as a float and read back by
                    // truncating to int.
                    writer.Write((float)sector.LowestElevation.Feet);
                    writer.Write((float)sector.ElevationResolution.Value);
                    writer.Write(sector._dataByteOffset);
                }
                // The return value is 4 bytes for the count plus 12 per sector.
                return 4 + sectorArray.Length * SerializedByteCount;
            }

            public static Sector_8_Bits[] ReadArray(BinaryReader reader)
            {
                int length = ReadArrayLength(reader, SerializedByteCount);
                Sector_8_Bits[] array = new Sector_8_Bits[length];
                for (int index = 0; index < length; index++)
                {
                    Altitude lowestElevation = Altitude.FromFeet(
                        (int)reader.ReadSingle());
                    float elevationResolution = reader.ReadSingle();
                    int dataByteOffset = reader.ReadInt32();
                    Sector_8_Bits sector = new Sector_8_Bits(
                        lowestElevation,
                        elevationResolution,
                        dataByteOffset
                    );
                    array[index] = sector;
                }
                return array;
            }
        }

        /// <summary>
        /// Each sample is a big-endian 16-bit value, so a sector needs 512 data bytes. Both bounds
        /// are stored explicitly rather than derived from a resolution.
        /// </summary>
        public struct Sector_16_Bits : ISector
        {
            internal const int StorageKind = 3;

            public BitCount Bits => BitCount.Sixteen;

            public Altitude LowestElevation;

            /// <summary>
            /// HighestElevation is a stored field here, set from the constructor or from the
            /// serialized record.
            /// </summary>
            public Altitude HighestElevation;

            public const int BitsPerElevation = 0x10;

            public const int MaxElevationLevels = 1 << BitsPerElevation;

            /// <summary>
            /// How many bytes hold the sector's samples?
            /// </summary>
            public const int ByteCount = SectorSampleCount << 1;

            /// <summary>
            /// How many bytes are required for serialization?
            /// </summary>
            public const int SerializedByteCount = 4 + 4;

            /// <summary>
            /// Offset of this sector's data bytes.
            /// </summary>
            private int _dataByteOffset;

            public override string ToString()
            {
                return StringTable.Lookup(109900) + LowestElevation
                    + StringTable.Lookup(36455) + HighestElevation + StringTable.Lookup(109893);
            }

            public Sector_16_Bits(
                Altitude lowestElevation,
                Altitude highestElevation,
                int dataByteOffset
            )
            {
                LowestElevation = lowestElevation;
                HighestElevation = highestElevation;
                _dataByteOffset = dataByteOffset;
            }

            /// <summary>
            /// Retrieve elevation from 16-bit binary data.
            /// </summary>
            public short GetElevation(
                int ltLocalIndex,
                int lgLocalIndex,
                byte[] dataBytes
            )
            {
                // Because + binds before <<, the sample index (row*16+col) is doubled into a byte
                // position: lt=1 and lg=3 give 19, which is byte offset+38.
                int index = _dataByteOffset + ((ltLocalIndex
                    << SampleToSectorIndexBitShift) + lgLocalIndex << 1);

                // The high byte comes first. The short cast turns values of 0x8000 and above
                // negative, so bytes 0xFF,0xFE read as -2. The value is returned without adding
                // LowestElevation.
                return (short)((dataBytes[index] << 8)
                    + dataBytes[index + 1]);
            }

            public static int WriteArray(
               Sector_16_Bits[] sectorArray,
               BinaryWriter writer
            )
            {
                writer.Write(sectorArray.Length);
                foreach (var sector in sectorArray)
                {
                    // Each record is two Int16 bounds plus an Int32 offset, which is 8 bytes and
                    // matches SerializedByteCount and the reads in ReadArray.
                    writer.Write(sector.LowestElevation.FeetShort);
                    writer.Write(sector.HighestElevation.FeetShort);
                    writer.Write(sector._dataByteOffset);
                }
                return 4 + sectorArray.Length * SerializedByteCount;
            }

            public static Sector_16_Bits[] ReadArray(BinaryReader reader)
            {
                int length = ReadArrayLength(reader, SerializedByteCount);
                Sector_16_Bits[] array = new Sector_16_Bits[length];
                for (int index = 0; index < length; index++)
                {
                    // The shorts are read in the same order they were written: lowest, then
                    // highest, then the offset.
                    Altitude lowestElevation = Altitude.FromFeet(reader.ReadInt16());
                    Altitude highestElevation = Altitude.FromFeet(reader.ReadInt16());
                    int dataByteOffset = reader.ReadInt32();
                    Sector_16_Bits sector = new Sector_16_Bits(
                        lowestElevation,
                        highestElevation,
                        dataByteOffset
                    );
                    array[index] = sector;
                }
                return array;
            }
        }
#endregion
    }
}
