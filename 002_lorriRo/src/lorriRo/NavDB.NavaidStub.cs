/*
 * Holds one navaid's identifier, type and location in a compact form that can be written to and
 * read back from a binary stream. It reports a point bounding region and a byte-size estimate
 * through the data-layer interfaces. The nested serializer hands reads and writes to the stub's
 * own methods.
 */
using System;
using System.IO;
using lorriRo.Data;
using static lorriRo.AviationMap;

namespace lorriRo
{
    public partial class NavDB
    {
        public class NavaidStub : IDisposable, IHasBoundingRegion, IHasByteSize
        {
            public class SectorSerializer : lorriRo.Data.ISerializer<NavaidStub>
            {
                public ushort SerializationFormat { get; set; } = 1;
                public NavaidStub Deserialize(BinaryReader reader)
                {
                    return NavaidStub.Deserialize(reader);
                }

                public void Serialize(NavaidStub navaid, BinaryWriter writer)
                {
                    navaid.Serialize(writer);
                }
                public BinaryReader Reader { get; set; }


            }


            public string ID;
            public NavaidType TypeCode;
            public Coordinate Location;

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                return new GeoRectangle(Location, Location);
            }

            long IHasByteSize.GetByteSize()
            {
                // The estimate is 20 plus two per identifier character; for example, a
                // four-character ID gives 28.
                return 20 + 2 * ID.Length;
            }

            public void Dispose()
            {
            }

            public void Serialize(BinaryWriter writer)
            {
                // The field order is ID, type byte, location, and it must match Deserialize, which
                // reads them back in the same order.
                writer.Write(ID);
                writer.Write((byte)TypeCode);
                Location.SerializeBaseUnits(writer);
            }


            public static NavaidStub Deserialize(BinaryReader reader)
            {
                // Reads fields in exactly the order Serialize wrote them, with the type taken from
                // a single byte.
                return new NavaidStub
                {
                    ID = reader.ReadString(),
                    TypeCode = (NavaidType)reader.ReadByte(),
                    Location = Coordinate.FromDeserialization(reader)
                };
            }
        }


    }
}
