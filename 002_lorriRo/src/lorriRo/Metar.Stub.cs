/*
 * Fixed-layout summary record of one METAR report, holding the airport ID, a coarse report date,
 * location, flight-rule category, wind speeds and packed fields. A single 32-bit word carries both
 * a 28-bit file position and a 4-bit LOD value, and wind direction is squeezed into one byte at
 * reduced precision. A zero encoded airport ID marks an empty record, and the single location
 * doubles as a point-sized bounding region.
 */
using lorriRo.Data;
using System;
using System.Runtime.InteropServices;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Metar
        {
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            public partial struct Stub : IDataFileHeader<Stub, Metar>, IHasBoundingRegion, IHasByteSize
            {
                /// <summary>
                /// With sequential layout, the declaration order of these fields is the in-memory
                /// layout of the record, so reordering or inserting fields changes it.
                /// </summary>
                public String5 AirportID;

                public CoarseDate ReportedDate_UTC;

                public Coordinate Location;

                public FRType FR;
                public byte WindSpeed;

                public byte GustSpeed;
                /// <summary>
                /// Holds the wind direction in base units shifted right by windDirShift; 255 means
                /// no direction.
                /// </summary>
                private byte ReportFlags;

                private const int packedBitWidth = 1 << 5;
                private const int windDirShift = 5;

                /// <summary>
                /// The low 28 bits (FilePostionMask) hold the file position and the top 4 bits hold
                /// the LOD.
                /// </summary>
                private uint SequenceNumber;
                public const uint FilePostionMask = 0xFFFFFFF;

                public override string ToString()
                {
                    return "<Stub:" +
                        AirportID.Value + ", " +
                        FR + ", " +
                        LOD + ", " +
                        ReportedDate_UTC + ">";
                }


                public bool IsValid
                {
                    get
                    {
                        return (AirportID.EncodedValue != 0);
                    }
                }

                public bool IsNull
                {
                    get
                    {
                        return (AirportID.EncodedValue == 0);
                    }
                }

                public int FilePosition
                {
                    get
                    {
                        return (int)SequenceNumber & (int)FilePostionMask;
                    }
                    set
                    {
                        uint uValue = (uint)value;

                        // Keeps the top four LOD bits and replaces the low 28; with LOD 3, setting
                        // 1000 stores 0x300003E8. A value that doesn't fit in 28 bits, including
                        // any negative one, reads back differently and is logged as critical.
                        uint uNewVal = (SequenceNumber & 0xF0000000) + (uValue & FilePostionMask);

                        SequenceNumber = uNewVal;

                        if (uValue != FilePosition)
                        {
                            Log.Critical("<MetarStub Assigned to itself. Wrong?!", new object[0]);
                        }
                    }
                }

                public uint LOD
                {
                    get
                    {
                        return (SequenceNumber >> 28);
                    }
                    set
                    {
                        // Shifting a uint left by 28 drops everything above the low four bits of
                        // value, so LOD is limited to 0–15.
                        SequenceNumber = (SequenceNumber & FilePostionMask) | (value << 28);
                    }
                }

                public Angle WindDir
                {
                    get
                    {
                        if (ReportFlags == 255)
                        {
                            return Angle.Null;
                        }
                        else
                        {
                            Angle angle = new Angle();
                            angle.BaseUnits = ReportFlags << windDirShift;
                            return angle;
                        }
                    }
                    set
                    {
                        if (value.IsNull)
                        {
                            ReportFlags = 255;
                            return;
                        }

                        // Negative angles are raised by 5760 until non-negative so the shift works
                        // on a positive number: -32 becomes 5728, is stored as 179 and reads back
                        // as 5728. Precision is 32 base units, so 1000 is stored as 31 and reads
                        // back as 992.
                        int bUnits = value.BaseUnits;
                        while (bUnits < 0)
                        {
                            bUnits += 5760;
                        }

                        ReportFlags = (byte)(bUnits >> windDirShift);
                    }
                }

                public int IdLength
                {
                    get { return AirportID.Length; }
                }

                bool IDataFileHeader<Stub, Metar>.IsExactIdMatch(UInt32 idCode)
                {
                    return (idCode == this.AirportID.EncodedValue);
                }

                long IHasByteSize.GetByteSize()
                {
                    return ByteSize.CalculateSize(this, 28L);
                }

                public GeoRectangle GetBoundingRegion()
                {
                    GeoRectangle bounds = new GeoRectangle();
                    bounds.MinCoordinate = Location;
                    bounds.MaxCoordinate = Location;
                    return bounds;
                }

                public SmallPoint tempPoint;
            }
        }
    }
}
