/*
 * Holds one airport's approach, departure and arrival procedures, along with its runways and
 * procedure links, and rebuilds them from a binary stream. Deserialize reads the airport code
 * first. It then reads five count-prefixed sections in a fixed order, so the writer must use the
 * same order. The nested Header carries only the airport code and a file position. This lets a
 * data file index airports and read the full item later through DeserializeItem. Procedure and
 * AllProcedures expose the three procedure lists through the shared IProcedure interface.
 */
using lorriRo.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    public partial class ArincDB
    {
        public partial class AirportProcedures : IDataFileItem<AirportProcedures.Header, AirportProcedures>
        {
            public List<Approach> Approaches = new List<Approach>();
            public List<Departure> Departures = new List<Departure>();
            public List<Arrival> Arrivals = new List<Arrival>();
            public List<ProcedureLink> Links = new List<ProcedureLink>();
            /// <summary>
            /// Keyed by each runway's ID as a string. Deserialize replaces this initial empty
            /// dictionary with one presized to the stored count.
            /// </summary>
            public Dictionary<string, ArincRunway> Runways = new Dictionary<string, ArincRunway>();
            Dictionary<string, IProcedure> procedureIndex = new Dictionary<string, IProcedure>();
            /// <summary>
            /// Yields only the list that matches the chart type, without copying it. Any type other
            /// than Approach, Departure or STAR gives an empty sequence.
            /// </summary>
            public IEnumerable<IProcedure> Procedure(Charts.Type type)
            {
                switch (type)
                {
                    case Charts.Type.Approach:
                        foreach (var a in Approaches)
                            yield return a;
                        break;
                    case Charts.Type.Departure:
                        foreach (var a in Departures)
                            yield return a;
                        break;
                    case Charts.Type.STAR:
                        foreach (var a in Arrivals)
                            yield return a;
                        break;
                }
            }
            /// <summary>
            /// Yields approaches, then departures, then arrivals, lazily. Adding to any of these
            /// lists while a caller is still enumerating makes the List enumerator throw.
            /// </summary>
            public IEnumerable<IProcedure> AllProcedures()
            {
                foreach (var a in Approaches)
                    yield return a;
                foreach (var d in Departures)
                    yield return d;
                foreach (var a in Arrivals)
                    yield return a;
            }
            public static AirportProcedures Deserialize(BinaryReader reader)
            {
                var ap = new AirportProcedures();
                // The airport code is stored and read in its 32-bit encoded form, ahead of every
                // section.
                ap.AirportID_ICAO.EncodedValue = reader.ReadUInt32();
                int count = reader.ReadInt32();
                // Presizing from the stored count avoids regrowth. Each procedure is given this
                // airport object as its parent, plus factories for its elements and paths.
                ap.Approaches.Capacity = count;
                for (int i = 0; i < count; ++i)
                {
                    Approach proc = new Approach(ap);
                    proc.Deserialize(reader, Approach.ApproachElement.Create,
                        Approach.ApproachPath.Create);
                    ap.Approaches.Add(proc);
                }
                count = reader.ReadInt32();
                ap.Departures.Capacity = count;
                for (int i = 0; i < count; ++i)
                {
                    Departure proc = new Departure(ap);
                    proc.Deserialize(reader, Departure.DepartureElement.Create,
                        Departure.DeparturePath.Create);
                    ap.Departures.Add(proc);
                }
                count = reader.ReadInt32();
                ap.Arrivals.Capacity = count;
                for (int i = 0; i < count; ++i)
                {
                    Arrival proc = new Arrival(ap);
                    proc.Deserialize(reader, Arrival.ArrivalElement.Create,
                        Arrival.ArrivalPath.Create);
                    ap.Arrivals.Add(proc);
                }
                count = reader.ReadInt32();
                // A new dictionary sized to the count replaces the default one, so runways from a
                // previous state never mix in.
                ap.Runways = new Dictionary<string, ArincRunway>(count);
                for (int i = 0; i < count; ++i)
                {
                    var rwy = ArincRunway.Deserialize(reader);
                    // Dictionary.Add throws if two runways share an ID, so the stream must hold
                    // unique runway IDs.
                    ap.Runways.Add((string)rwy.ID, rwy);
                }
                count = reader.ReadInt32();
                ap.Links.Capacity = count;
                for (int i = 0; i < count; ++i)
                {
                    var link = ProcedureLink.Deserialize(reader);
                    ap.Links.Add(link);
                }
                return ap;
            }

            /// <summary>
            /// The index header keeps only the airport code. FilePosition is not set here and stays
            /// zero until assigned.
            /// </summary>
            Header IDataFileItem<Header, AirportProcedures>.CreateHeader()
            {
                return new Header { ID = AirportID_ICAO.Value };
            }
            /// <summary>
            /// Airport procedure items never match a text search, whatever the search text or
            /// flags.
            /// </summary>
            MatchType IDataFileItem<Header, AirportProcedures>.IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
            {
                return MatchType.None;
            }
            /// <summary>
            /// An airport procedure set has no single location, so spatial lookups get
            /// Coordinate.Null.
            /// </summary>
            Coordinate IDataFileItem<Header, AirportProcedures>.Location
            {
                get { return Coordinate.Null; }
            }
            /// <summary>
            /// Index entry for one airport's procedures: a 4-byte code plus the stream offset where
            /// the full item is stored.
            /// </summary>
            public class Header : IDataFileHeader<Header, AirportProcedures>, IHasBoundingRegion, IHasByteSize
            {
                public uint IdCode;
                int filePosition;
                public string ID
                {
                    get { return NavDB.StaticString.ConvertUint32ToString(IdCode); }
                    set { IdCode = NavDB.StaticString.ConvertString4ToUint32(value); }
                }
                public int FilePosition
                {
                    get { return filePosition; }
                    set { filePosition = value; }
                }
                public MatchType IsTextMatch(byte[] searchText, bool idOnly)
                {
                    return MatchType.None;
                }
                public bool IsExactIdMatch(uint idCode)
                {
                    return idCode == IdCode;
                }
                public Coordinate Location { get { return Coordinate.Null; } }
                /// <summary>
                /// Length of the decoded ID string, which is recomputed from IdCode on each call.
                /// </summary>
                public int IdLength { get { return ID.Length; } }
                public AirportProcedures DeserializeItem(BinaryReader reader)
                {
                    return AirportProcedures.Deserialize(reader);
                }
                /// <summary>
                /// Writes 4 bytes of code, then 4 bytes of position. That is the 8 bytes reported
                /// by GetByteSize, and the static Deserialize reads them back in the same order.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(IdCode);
                    writer.Write(FilePosition);
                }
                public static Header Deserialize(BinaryReader reader)
                {
                    return new Header() { IdCode = reader.ReadUInt32(), FilePosition = reader.ReadInt32() };
                }
                long IHasByteSize.GetByteSize() { return 8; }
                GeoRectangle IHasBoundingRegion.GetBoundingRegion() { return GeoRectangle.Null; }
                /// <summary>
                /// Adapter that lets generic file code read and write headers through ISerializer.
                /// Both methods delegate to Header and use the reader or writer passed in, not the
                /// Reader property.
                /// </summary>
                public class Serializer : ISerializer<Header>
                {
                    ushort serializationFormat = 1;
                    public ushort SerializationFormat { get => serializationFormat; set => serializationFormat = value; }
                    BinaryReader reader;
                    public BinaryReader Reader { get => reader; set => reader = value; }

                    public Header Deserialize(BinaryReader reader)
                    {
                        return Header.Deserialize(reader);
                    }
                    public void Serialize(Header hdr, BinaryWriter writer)
                    {
                        hdr.Serialize(writer);
                    }
                }

            }

        }
        
    }
}
