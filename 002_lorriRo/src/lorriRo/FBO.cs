/*
 * Loads airport FBO records and their fuel prices from data files, and draws fuel price markers
 * for airports on the map. FboData opens fbo.dat lazily. Each of its items is a chain of Info
 * records keyed by a 4-character airport ID. FuelPrice.Data opens fboprices.dat, whose headers
 * point into one shared static list of packed 16-bit words, and Info.Prices decodes its FBO's
 * block from there by FBOIndex. MapData holds six sector trees of DisplayedPrice points per fuel
 * type, one per detail level. FuelPriceLayer picks a tree by map scale, searches it around the
 * view and queues colored price boxes for deferred drawing. Much of the state is static and
 * shared: the price word list, the fuel brand list, the price file date and the cached MapData
 * sets.
 */
using lorriRo.Data;
using static lorriRo.NavDB;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace lorriRo
{
    #region class WX_DATA_FBO

    public class FBO
    {
        /// <summary>
        /// Passed to DataFile as the format version of fbo.dat; FuelPrice keeps its own field with
        /// the same number for fboprices.dat.
        /// </summary>
        public static int DataFileFormatVersion = 100003;
        /// <summary>
        /// Guards the one-time creation of _FboData inside the FboData getter.
        /// </summary>
        private static object SyncLock = new object();
        public static readonly string DatabaseFilepath = Constants.WxDataDir + "fbo.dat";

        /// <summary>
        /// Stays null until a read of FboData finds the file, and stays null for as long as fbo.dat
        /// is absent.
        /// </summary>
        private static DataFile<Header, Info> _FboData;

        public static DataFile<Header, Info> FboData
        {
            get
            {
                // Double-checked locking: the outer test skips the lock on every read after
                // creation, and the inner test stops two threads from both building a DataFile.
                // While the file is missing the getter returns null and checks again on the next
                // read.
                if (_FboData == null && File.Exists(DatabaseFilepath))
                    lock (SyncLock)
                        if (_FboData == null && File.Exists(DatabaseFilepath))
                        {
                            _ = FuelPrice.Data; // need to refresh that first because of lazy initialization of FuelPrice.Data
                            _FboData = new DataFile<Header, Info>(
                                DatabaseFilepath,
                                new Header.Serializer(),
                                new Info.FboCustomData(),
                                DataFileFormatVersion // only changes when data format is altered
                            );
                            // IDs are compared as four characters packed into the uint that Header
                            // stores.
                            _FboData.Uses4CharacterID = true;

                            // The timestamp is read here, once, when the file is first opened;
                            // later changes to the file show up only after another
                            // RefreshDatabaseTimeStamp call.
                            RefreshDatabaseTimeStamp();
                        }
                return _FboData;
            }
        }

        /// <summary>
        /// UTC last write time of fbo.dat; null until RefreshDatabaseTimeStamp first succeeds.
        /// </summary>
        public static DateTime? DatabaseTimeStampUtc;

        /// <summary>
        /// Converts the file's local last write time to UTC by adding the current gap between
        /// Time.UtcNow and Time.Now. Example: a local write time of 14:00, with UtcNow at 20:00 and
        /// Now at 15:00, gives a 5 hour gap and a stamp of 19:00 UTC. Any exception is logged as a
        /// warning and the previous stamp is kept.
        /// </summary>
        public static void RefreshDatabaseTimeStamp()
        {
            try
            {
                var timeStamp = File.GetLastWriteTime(DatabaseFilepath);
                TimeSpan diffUtc = Time.UtcNow - Time.Now;

                timeStamp += diffUtc;
                DatabaseTimeStampUtc = timeStamp;
            }
            catch (Exception ex)
            {
                Log.Warn("exception in RefreshDatabaseTimeStamp() for file {0}: {1}", DatabaseFilepath, ex);
            }
        }

        /// <summary>
        /// Time since the file was written. While no timestamp is known this returns TimeSpan zero,
        /// so callers cannot tell an unknown age from a zero one.
        /// </summary>
        public static TimeSpan DatabaseAge
        {
            get
            {
                return DatabaseTimeStampUtc.HasValue ? Time.UtcNow - DatabaseTimeStampUtc.Value : default(TimeSpan);
            }
        }

        #region FBO icons
        /// <summary>
        /// Star images for ratings; they stay null until LoadIcons runs.
        /// </summary>
        public static AlphaBitmap StarIconFilled;
        public static AlphaBitmap StarIconHalf;
        public static AlphaBitmap StarIconBlank;

        /// <summary>
        /// Each AlphaBitmap is built from an image file plus a second file passed alongside it.
        /// Only StarIconFilled is tested, so once it is set, later calls do nothing. An exception
        /// is logged and not rethrown.
        /// </summary>
        public static void LoadIcons()
        {
            try
            {
                if (StarIconFilled == null)
                {
                    var baseDir = Constants.ImagesDir + @"FBO\";
                    StarIconFilled = new AlphaBitmap(baseDir + "Star Filled Circle 10px.bmp", baseDir + "Star Filled Circle outline 10px.bmp");
                    StarIconHalf = new AlphaBitmap(baseDir + "Star Half Circle 10px.bmp", baseDir + "Star Outline 10px (2).bmp");
                    StarIconBlank = new AlphaBitmap(baseDir + "Star Empty Circle 10px.bmp", baseDir + "Star Outline 10px (2).bmp");
                }
            }
            catch (Exception ex)
            {
                Log.Error("exception in LoadIcons(): {0}", ex);
            }
        }
        #endregion FBO icons


        /// <summary>
        /// Index entry of fbo.dat: the packed 4-character airport ID and the file position of that
        /// airport's Info chain. Serialize writes the uint ID and then the int position, and
        /// Deserialize reads them back in the same order. A header has no place on the map, so its
        /// location and bounding region are the null values.
        /// </summary>
        public struct Header : IDataFileHeader<Header, Info>, IHasBoundingRegion, IHasByteSize
        {
            private int _FilePosition;
            internal uint airportIdCode;

            public int FilePosition
            {
                get { return _FilePosition; }
                set { _FilePosition = value; }
            }

            public string AirportID
            {
                get
                {
                    return StaticString.ConvertUint32ToString(airportIdCode);
                }
            }

            /// <summary>
            /// Airport IDs in this file are always four characters long.
            /// </summary>
            public int IdLength { get { return 4; } }

            public override string ToString()
            {
                return "FBO.Header: AirportID=" + AirportID + ", FilePosition=" + FilePosition + ")";
            }

            /// <summary>
            /// Exact ID test compares the packed codes directly, so no string is built.
            /// </summary>
            bool IDataFileHeader<Header, Info>.IsExactIdMatch(uint idCode)
            {
                return idCode == airportIdCode;
            }

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(airportIdCode);
                writer.Write(FilePosition);
            }

            public static Header Deserialize(BinaryReader reader)
            {
                Header header = new Header();
                header.airportIdCode = reader.ReadUInt32();
                header.FilePosition = reader.ReadInt32();
                return header;
            }

            /// <summary>
            /// Only the first four search bytes are packed and compared. idOnly makes no
            /// difference, and the result is always either Exact or None.
            /// </summary>
            public MatchType IsTextMatch(byte[] searchText, bool idOnly)
            {
                return StaticString.ConvertBytes4ToUint32(searchText) != airportIdCode ? MatchType.None : MatchType.Exact;
            }

            /// <summary>
            /// Each item is read right after its header; this header supplies Info.AirportID for
            /// every node in the chain.
            /// </summary>
            Info IDataFileHeader<Header, Info>.DeserializeItem(BinaryReader reader)
            {
                return Info.Deserialize(reader, this);
            }

            /// <summary>
            /// Same test as the public IsTextMatch, reached through the interface.
            /// </summary>
            MatchType IDataFileHeader<Header, Info>.IsTextMatch(byte[] searchText, bool idOnly)
            {
                return StaticString.ConvertBytes4ToUint32(searchText) != airportIdCode ? MatchType.None : MatchType.Exact;
            }

            /// <summary>
            /// Headers carry no coordinate, so they never match a location search.
            /// </summary>
            Coordinate IDataFileHeader<Header, Info>.Location
            {
                get
                {
                    return Coordinate.Null;
                }
            }

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                return GeoRectangle.Null;
            }

            /// <summary>
            /// Counts the two 4-byte fields that Serialize writes.
            /// </summary>
            long IHasByteSize.GetByteSize()
            {
                return 8; // int in bytes + uint in bytes
            }

            /// <summary>
            /// Adapter handed to DataFile that forwards to Header's own Serialize and Deserialize.
            /// </summary>
            public class Serializer : ISerializer<Header>
            {
                public ushort SerializationFormat { get; set; } = 1; // this is the initial version

                private BinaryReader _Reader;

                /// <summary>
                /// Use this only if the serializer will not be used for writing. Set to null when done reading.
                /// </summary>
                public System.IO.BinaryReader Reader { get { return _Reader; } set { _Reader = value; } }

                public Serializer() { }

                public Header Deserialize(BinaryReader reader)
                {
                    return FBO.Header.Deserialize(reader);
                }
                public void Serialize(Header fbo, BinaryWriter writer)
                {
                    fbo.Serialize(writer);
                }
            }

        }

        /// <summary>
        /// One price point for map drawing: a packed airport ID, a 16-bit word holding price and
        /// ranking, and a location. Serialize writes the ID, the flag word and then the location,
        /// and Deserialize reads them in that same order. CompareTo orders points by price alone.
        /// </summary>
        public struct DisplayedPrice : IDisposable, IComparable<DisplayedPrice>, IHasBoundingRegion, IHasByteSize
        {
            // this structure is 16 bytes in size as it is standing

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(this._AirportID);
                writer.Write(this.bitFlags);
                this.Location.SerializeBaseUnits(writer);
            }

            public static DisplayedPrice Deserialize(BinaryReader reader)
            {
                DisplayedPrice result = new DisplayedPrice();
                result._AirportID = reader.ReadUInt32();
                result.bitFlags = reader.ReadUInt16();
                result.Location = Coordinate.FromDeserialization(reader);
                return result;
            }

            /// <summary>
            /// Packed 4-character airport ID; the AirportID property unpacks it.
            /// </summary>
            public uint _AirportID;
            public string AirportID
            {
                get
                {
                    return StaticString.ConvertUint32ToString(_AirportID);
                }
            }

            /// <summary>
            /// Bits 0-13 hold Price and bits 14-15 hold Ranking.
            /// </summary>
            private ushort bitFlags;

            /// <summary>
            /// Price in pennies as FormatPrice reads it, limited to 0..16383. The setter keeps the
            /// ranking bits: with bitFlags at 0x8000, setting 1234 (0x4D2) gives 0x84D2, which
            /// reads back as Price 1234 and Ranking 2.
            /// </summary>
            public int Price
            {
                // first 14 bits
                get { return bitFlags & 0x3FFF; }
                set { bitFlags = (ushort)((value & 0x3FFF) | (bitFlags & 0xC000)); }
            }

            /// <summary>
            /// Ranking 0..3 comes from the top two bits, and the setter keeps the price bits.
            /// Render puts ranks 0 and 1 in the green group, 2 in the orange group and 3 in the red
            /// group.
            /// </summary>
            public int Ranking
            {
                // last two bits
                get { return bitFlags >> 14; }
                set { bitFlags = (ushort)((value << 14) | (bitFlags & 0x3FFF)); }
            }

            public Coordinate Location;

            public override string ToString()
            {
                return "AirportId = " + AirportID + ", Price = " + this.Price + ")";
            }

            /// <summary>
            /// A point's bounding region is a zero-size rectangle at its location.
            /// </summary>
            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                return new GeoRectangle(Location, Location);
            }

            long IHasByteSize.GetByteSize()
            {
                return 16;
            }

            /// <summary>
            /// Compares prices only, so two points with equal prices compare as 0 whatever their
            /// airport or ranking.
            /// </summary>
            public int CompareTo(DisplayedPrice other)
            {
                var own = this.Price;
                var comparing = other.Price;
                if (own < comparing)
                    return -1;
                else if (this.Price > other.Price)
                    return 1;
                return 0;

            }

            public void Dispose()
            {
                // DisplayedPrice structures are value-structs (copied on assignment) so there is nothing to dispose.
            }
        }

        /// <summary>
        /// Prices of one FBO for each fuel type, in pennies, where 0 means the fuel is not offered.
        /// AdditionalDaysOld counts the days the report predates the price file's date. The static
        /// members open fboprices.dat and hold the file date that LastReportDate depends on.
        /// </summary>
        public struct FuelPrice
        {
            /// <summary>
            /// Stays null until fboprices.dat is found. Opening it runs PriceData.Deserialize,
            /// which sets DatabaseTimeStamp and replaces FuelPriceHeader.priceOffsets.
            /// </summary>
            private static DataFile<FuelPriceHeader, FuelPriceHeader> _Data;
            public static int DataFileFormatVersion = 100003;
            /// <summary>
            /// Date of the loaded price file with no time part; it keeps its default value until
            /// PriceData.Deserialize runs.
            /// </summary>
            public static DateTime DatabaseTimeStamp;
            private static object Lock = new object();
            /// <summary>
            /// Days between the report and DatabaseTimeStamp, 0..255.
            /// </summary>
            public byte AdditionalDaysOld;
            /// <summary>
            /// Filled when getPricesByIndex decodes a block; GetFuelTypes computes the same flags
            /// from the prices.
            /// </summary>
            public FuelType TypesAvailable;

            // data in pennies
            public ushort Full100LL;

            public ushort Self100LL;
            public ushort FullJETA;
            public ushort SelfJETA;
            public ushort FullJETAPRIST;
            public ushort SelfJETAPRIST;
            public ushort FullMOGAS;
            public ushort SelfMOGAS;
            public ushort Full8087;
            public ushort Self8087;

            public override string ToString()
            {
                return "FuelPrice: TypesAvailable = " + TypesAvailable + ", LastReportDate = " + this.LastReportDate + ")";
            }

            /// <summary>
            /// Opens the file with the same double-checked locking as FboData, and returns null
            /// while the file is missing.
            /// </summary>
            public static DataFile<FuelPriceHeader, FuelPriceHeader> Data
            {
                get
                {
                    if (_Data == null && File.Exists(Constants.WxDataDir + "fboprices.dat"))
                        lock (Lock)
                            if (_Data == null && File.Exists(Constants.WxDataDir + "fboprices.dat"))
                            {
                                _Data = new DataFile<FuelPriceHeader, FuelPriceHeader>(
                                    Constants.WxDataDir + "fboprices.dat",
                                    new FuelPriceHeader.Serializer(),
                                    new FuelPriceHeader.PriceData(),
                                    DataFileFormatVersion // only changes when data format is altered
                                );
                                _Data.Uses4CharacterID = true;
                            }
                    return _Data;
                }
            }

            /// <summary>
            /// Splits pennies into dollars and a two-digit cent part: 345 gives 3.45 and 5 gives
            /// 0.05.
            /// </summary>
            public static string FormatPrice(int price)
            {
                var cents = price % 100;
                var dollars = price / 100;
                return dollars + "." + cents.ToString("00");
            }

            /// <summary>
            /// Compares days old and all ten prices; TypesAvailable is not compared.
            /// </summary>
            public bool IsEqualTo(FuelPrice p)
            {
                if (this.AdditionalDaysOld == p.AdditionalDaysOld)
                    if (this.Full8087 == p.Full8087)
                        if (this.Self100LL == p.Self100LL)
                            if (this.Full100LL == p.Full100LL)
                                if (this.FullJETAPRIST == p.FullJETAPRIST)
                                    if (this.SelfJETAPRIST == p.SelfJETAPRIST)
                                        if (this.FullJETA == p.FullJETA)
                                            if (this.FullMOGAS == p.FullMOGAS)
                                                if (this.SelfMOGAS == p.SelfMOGAS)
                                                    if (this.SelfJETA == p.SelfJETA)
                                                        if (this.Self8087 == p.Self8087)
                                                            return true;
                return false;
            }

            /// <summary>
            /// Determines which fuel types are available.
            /// </summary>
            public FBO.FuelType GetFuelTypes()
            {
                // Each type with a nonzero price gets its bit. The bits are ORed, so the order of
                // the calls does not matter.
                FBO.FuelType bitFlags = FBO.FuelType._None;
                checkValue(ref bitFlags, FBO.FuelType.Full100LL, this.Full100LL);
                checkValue(ref bitFlags, FBO.FuelType.SelfJETA, this.SelfJETA);
                checkValue(ref bitFlags, FBO.FuelType.Full8087, this.Full8087);
                checkValue(ref bitFlags, FBO.FuelType.Self100LL, this.Self100LL);
                checkValue(ref bitFlags, FBO.FuelType.SelfJETAPRIST, this.SelfJETAPRIST);
                checkValue(ref bitFlags, FBO.FuelType.Self8087, this.Self8087);
                checkValue(ref bitFlags, FBO.FuelType.FullJETAPRIST, this.FullJETAPRIST);
                checkValue(ref bitFlags, FBO.FuelType.FullJETA, this.FullJETA);
                checkValue(ref bitFlags, FBO.FuelType.FullMOGAS, this.FullMOGAS);
                checkValue(ref bitFlags, FBO.FuelType.SelfMOGAS, this.SelfMOGAS);
                return bitFlags;
            }

            /// <summary>
            /// Sets the type's bit only when its price is above 0, so an unpriced fuel counts as
            /// not offered.
            /// </summary>
            private void checkValue(ref FBO.FuelType list, FBO.FuelType type, ushort price)
            {
                if (price > 0)
                    list = list | type;
            }

            /// <summary>
            /// Derived from the file date: with DatabaseTimeStamp on the 10th and AdditionalDaysOld
            /// at 3, the report date is the 7th. The setter rounds the day difference and clamps it
            /// to 0..255. A date after the file date stores 0, and a date more than 255 days before
            /// it stores 255.
            /// </summary>
            public DateTime LastReportDate
            {
                get
                {
                    return DatabaseTimeStamp.AddDays(-this.AdditionalDaysOld);
                }
                set
                {
                    var days = (int)Math.Round((DatabaseTimeStamp - value).TotalDays);
                    this.AdditionalDaysOld = (byte)MathUtil.Clamp(days, 0, 255);
                }
            }

            public int DaysOld
            {
                // returns the number of whole days since the price was last reported

                get
                {
                    // Measured from midnight of today's UTC date rather than from now, then
                    // rounded: a report date two days before that midnight gives 2.
                    DateTime iUtc = Time.UtcNow;
                    DateTime oDj = new DateTime(iUtc.Year, iUtc.Month, iUtc.Day); // get day start of today
                    DateTime ourDt = this.LastReportDate;
                    TimeSpan ts = (oDj - ourDt);

                    return (int)Math.Round(ts.TotalDays);
                }
            }
        }

        /// <summary>
        /// Serves as both header and item of fboprices.dat. It holds the airport code and
        /// DataOffset, the index in the static priceOffsets list where that airport's packed blocks
        /// begin. On write, every airport's prices must be appended through AddPriceToData before
        /// PriceData.Serialize writes the list. On read, PriceData.Deserialize restores the list
        /// and headers decode their blocks from it.
        /// </summary>
        public struct FuelPriceHeader : IDataFileHeader<FuelPriceHeader, FuelPriceHeader>, IDataFileItem<FuelPriceHeader, FuelPriceHeader>, IHasBoundingRegion, IHasByteSize
        {
            internal uint airportIdCode;
            /// <summary>
            /// Index of the airport's first word in priceOffsets; as a ushort it can reach 65535 at
            /// most.
            /// </summary>
            public ushort DataOffset;
            /// <summary>
            /// Shared by every header, since every DataOffset indexes this one list. It must hold
            /// the loaded words before any header is decoded.
            /// </summary>
            internal static List<ushort> priceOffsets = new List<ushort>();

            public string AirportID
            {
                get
                {
                    return StaticString.ConvertUint32ToString(airportIdCode);
                }
            }

            public int IdLength { get { return 4; } }

            public override string ToString()
            {
                return "FuelPriceHeader: AirportID = " + AirportID + ", DataOffset = " + DataOffset + ")";
            }

            bool IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.IsExactIdMatch(uint idCode)
            {
                return idCode == airportIdCode;
            }

            /// <summary>
            /// Appends one block per FBO, in list order, and returns a header that points at the
            /// first block. A block is a lead word followed by one word per offered fuel. The lead
            /// word holds days old in bits 0-7, the fuel word count in bits 8-11 and the last FBO
            /// index in bits 12-15. Example: 3 days old, 2 fuels and 2 FBOs give 3 | 2&lt;&lt;8 |
            /// 1&lt;&lt;12 = 0x1203.
            /// </summary>
            public static FuelPriceHeader AddPriceToData(uint airportID, List<FBO.FuelPrice> prices)
            {
                // Only the low 4 bits of this are stored, so a block read back reports between 1
                // and 16 entries.
                ushort lastIndex = (ushort)(prices.Count - 1);
                var header = new FuelPriceHeader();

                header.airportIdCode = airportID;
                // The new blocks start at the list's current end.
                header.DataOffset = (ushort)priceOffsets.Count;

                foreach (var p in prices)
                {
                    // each entry starts with the days old, the number of prices and the index of the last entry
                    var typesCount = countBitsType(p.GetFuelTypes());
                    // typesCount equals the number of words the add calls below write, because
                    // GetFuelTypes and add both skip zero prices.
                    ushort value = p.AdditionalDaysOld;
                    value |= (ushort)(typesCount << 8);
                    value |= (ushort)((lastIndex & 0xF) << 12);
                    priceOffsets.Add(value);

                    // These words are written in a different order from the flag order. The reader
                    // decodes each word by its stored bit number, so the order within a block does
                    // not matter.
                    FuelPriceHeader.add(FBO.FuelType.Full100LL, p.Full100LL);
                    FuelPriceHeader.add(FBO.FuelType.Full8087, p.Full8087);
                    FuelPriceHeader.add(FBO.FuelType.FullJETA, p.FullJETA);
                    FuelPriceHeader.add(FBO.FuelType.FullJETAPRIST, p.FullJETAPRIST);
                    FuelPriceHeader.add(FBO.FuelType.FullMOGAS, p.FullMOGAS);
                    FuelPriceHeader.add(FBO.FuelType.Self100LL, p.Self100LL);
                    FuelPriceHeader.add(FBO.FuelType.Self8087, p.Self8087);
                    FuelPriceHeader.add(FBO.FuelType.SelfJETA, p.SelfJETA);
                    FuelPriceHeader.add(FBO.FuelType.SelfJETAPRIST, p.SelfJETAPRIST);
                    FuelPriceHeader.add(FBO.FuelType.SelfMOGAS, p.SelfMOGAS);
                }
                return header;
            }

            /// <summary>
            /// Stores a nonzero price as one word, with the flag's bit number in bits 0-3 and the
            /// price in bits 4-15, so prices up to 4095 pennies fit. Example: SelfJETA is 8, which
            /// is bit 3, and a price of 550 gives (550&lt;&lt;4)|3 = 8803.
            /// </summary>
            private static void add(FBO.FuelType type, ushort price)
            {
                if (price > 0)
                {
                    ushort val = 0;
                    ushort fuelType = (ushort)type; // this is a bit field
                    // Counts right shifts until 1 remains, which gives the bit number of a
                    // single-bit flag: 256 gives 8.
                    while (fuelType > 1)
                    {
                        val++;
                        fuelType >>= 1;
                    }
                    ushort typeAndPrice = (ushort)((val) | (price << 4)); // the bit number of the type is kept in the lowest 4 bits, the price above it.
                    priceOffsets.Add(typeAndPrice);
                }
                // no need to handle missing price case, it just doesn't find it later when searching through the flag options.
            }

            /// <summary>
            /// Counts set bits: Full100LL|SelfJETA, which is 9, gives 2.
            /// </summary>
            private static int countBitsType(FBO.FuelType t)
            {
                int ones = 0;
                ushort value = (ushort)t; // this is a bit field
                while (value > 0)
                {
                    if ((value & 1) == 1)
                        ones++;
                    value = (ushort)(value >> 1);
                }
                return ones;
            }

            /// <summary>
            /// Walks the blocks from DataOffset and returns the one at fboIndex. Blocks vary in
            /// length, so every earlier block must be decoded on the way. fboIndex 0 returns the
            /// first block, and the caller must pass an index below the airport's FBO count.
            /// </summary>
            public FuelPrice GetPricesByIndex(int fboIndex)
            {
                int dataPosition = this.DataOffset;
                FuelPrice result = default(FuelPrice);
                for (int i = 0; i <= fboIndex; i++)
                    result = getPricesByIndex(ref dataPosition, out int _);
                return result;
            }

            /// <summary>
            /// Takes the FBO count from the first block's lead word, then decodes that many blocks
            /// in sequence.
            /// </summary>
            public FuelPrice[] GetAllPrices()
            {
                int dataPosition = this.DataOffset;
                FuelPrice result = getPricesByIndex(ref dataPosition, out int size);
                FuelPrice[] collective = new FuelPrice[size];
                collective[0] = result;
                for (int i = 1; i < size; i++)
                {
                    collective[i] = getPricesByIndex(ref dataPosition, out int _);
                }
                return collective;
            }

            /// <summary>
            /// Decodes one block at currentIndex and moves currentIndex past the lead word and all
            /// its fuel words, ready for the next block. entries is the stored last index plus 1:
            /// lead word 0x1203 gives 2 fuel words, 2 entries and 3 days old.
            /// </summary>
            private FuelPrice getPricesByIndex(ref int currentIndex, out int entries)
            {
                FuelPrice price = new FuelPrice();
                FuelType t = FuelType._None;

                var fromTo = priceOffsets[currentIndex++];

                int typesCount = (fromTo >> 8) & 0x000f;
                entries = ((fromTo >> 12) & 0x000f) + 1;
                price.AdditionalDaysOld = (byte)(fromTo & 0x00ff);
                for (int i = 0; i < typesCount; i++)
                {
                    var next = priceOffsets[currentIndex++];
                    // The stored bit number is turned back into its single flag: 3 gives 1<<3,
                    // which is SelfJETA.
                    int bit = (next & 0x000f); // keep first 4 bits
                    t |= (FuelType)(1 << bit);
                    ushort priceValue = (ushort)(next >> 4); // price
                    getValues((FuelType)(1 << bit), priceValue, ref price);
                }
                price.TypesAvailable = t;
                return price;
            }

            /// <summary>
            /// Copies one decoded price into the field that matches its flag; a flag that matches
            /// no case leaves the value unchanged.
            /// </summary>
            private void getValues(FuelType fuelType, ushort price, ref FuelPrice value)
            {
                switch (fuelType)
                {
                    case FBO.FuelType.FullMOGAS:
                        value.FullMOGAS = price;
                        break;

                    case FBO.FuelType.SelfMOGAS:
                        value.SelfMOGAS = price;
                        break;

                    case FBO.FuelType.Full100LL:
                        value.Full100LL = price;
                        break;

                    case FBO.FuelType.Self100LL:
                        value.Self100LL = price;
                        break;

                    case FBO.FuelType.FullJETA:
                        value.FullJETA = price;
                        break;

                    case FBO.FuelType.SelfJETA:
                        value.SelfJETA = price;
                        break;

                    case FBO.FuelType.FullJETAPRIST:
                        value.FullJETAPRIST = price;
                        break;

                    case FBO.FuelType.SelfJETAPRIST:
                        value.SelfJETAPRIST = price;
                        break;

                    case FBO.FuelType.Full8087:
                        value.Full8087 = price;
                        break;

                    case FBO.FuelType.Self8087:
                        value.Self8087 = price;
                        break;
                }
            }

            /// <summary>
            /// Writes the 4-byte code and then the 2-byte offset; Deserialize reads them in the
            /// same order.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(airportIdCode);
                writer.Write(DataOffset);
            }

            public static FuelPriceHeader Deserialize(BinaryReader reader)
            {
                FuelPriceHeader header = new FuelPriceHeader();
                header.airportIdCode = reader.ReadUInt32();
                header.DataOffset = reader.ReadUInt16();
                return header;
            }

            /// <summary>
            /// The item is the header itself and the prices live in priceOffsets, so nothing is
            /// read here.
            /// </summary>
            public FuelPriceHeader DeserializeItem(BinaryReader reader)
            {
                return new FuelPriceHeader();
            }

            public class Serializer : ISerializer<FuelPriceHeader>
            {
                public ushort SerializationFormat { get; set; } = 1; // this is the initial version

                private System.IO.BinaryReader _Reader;

                /// <summary>
                /// Use this only if the serializer will not be used for writing. Set to null when done reading.
                /// </summary>
                public System.IO.BinaryReader Reader { get { return _Reader; } set { _Reader = value; } }

                public Serializer() { }

                public FuelPriceHeader Deserialize(BinaryReader reader)
                {
                    return FBO.FuelPriceHeader.Deserialize(reader);
                }
                public void Serialize(FuelPriceHeader price, BinaryWriter writer)
                {
                    price.Serialize(writer);
                }
            }

            /// <summary>
            /// No position is kept: reads return 0 and writes are dropped.
            /// </summary>
            int IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.FilePosition
            {
                get
                {
                    return 0;
                }
                set
                {
                }
            }

            Coordinate IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.Location
            {
                get
                {
                    return Coordinate.Null;
                }
            }

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                return GeoRectangle.Null;
            }

            long IHasByteSize.GetByteSize()
            {
                return 8;
            }

            /// <summary>
            /// The item is its own header.
            /// </summary>
            FuelPriceHeader IDataFileItem<FuelPriceHeader, FuelPriceHeader>.CreateHeader()
            {
                return this;
            }

            /// <summary>
            /// Custom data block of fboprices.dat: the current UTC date as three ints, the word
            /// count, then every word of priceOffsets.
            /// </summary>
            public class PriceData : IDataSerializer
            {
                private ushort serializationFormat = 1;

                public ushort SerializationFormat
                {
                    get { return serializationFormat; }
                    set { serializationFormat = value; }
                }

                public void Serialize(BinaryWriter writer)
                {
                    // The file date comes from the clock at write time, and all AdditionalDaysOld
                    // values count back from it.
                    var time = Time.UtcNow;
                    writer.Write(time.Year);
                    writer.Write(time.Month);
                    writer.Write(time.Day);
                    writer.Write(FuelPriceHeader.priceOffsets.Count);
                    foreach (ushort price in FuelPriceHeader.priceOffsets)
                        writer.Write(price);
                    return;
                }

                public void Deserialize(BinaryReader reader)
                {
                    int year = reader.ReadInt32();
                    int month = reader.ReadInt32();
                    int day = reader.ReadInt32();
                    // Every FuelPrice.LastReportDate counts back from the date set here.
                    FBO.FuelPrice.DatabaseTimeStamp = new DateTime(year, month, day);
                    int count = reader.ReadInt32();
                    // Replaces the whole shared list, so every DataOffset now indexes the loaded
                    // words.
                    FuelPriceHeader.priceOffsets = new List<ushort>(count);
                    for (int i = 0; i < count; i++)
                    {
                        FuelPriceHeader.priceOffsets.Add(reader.ReadUInt16());
                    }
                }
            }

            /// <summary>
            /// Price headers do not support text search; both IsTextMatch forms throw.
            /// </summary>
            MatchType IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.IsTextMatch(byte[] searchText, bool idOnly)
            {
                throw new NotSupportedException("settings.prodNotesOnly");
            }

            MatchType IDataFileItem<FuelPriceHeader, FuelPriceHeader>.IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
            {
                throw new NotSupportedException("settings.prodNotesOnly");
            }

            Coordinate IDataFileItem<FuelPriceHeader, FuelPriceHeader>.Location
            {
                get
                {
                    return Coordinate.Null;
                }
            }
        }

        /// <summary>
        /// One FBO at an airport, linked through NextFBO to the other FBOs at the same airport. The
        /// data file stores the whole chain under the airport's header. FBOIndex is the node's
        /// position in the chain and selects its block in the price file.
        /// </summary>
        public class Info : IDataFileItem<Header, Info>
        {
            public byte FBOIndex;
            public Info NextFBO;
            public string AirportID;
            public string FBOCompanyName;
            public string FBOManager;
            public string FBOPhoneNumber;
            public string Unicom;
            public string Arinc;
            public byte FBORating50;

            public bool Catering, Weather, PublicPhone, InternetAccess, Broadband, Hangars, Tiedown, PassengerTerminal,
                Parking, PilotLounge, Restrooms, CourtesyCar, Repairs, RentalCars, CrewCars;

            /// <summary>
            /// Index into the static FuelBrands list.
            /// </summary>
            public byte FuelBrandID;
            /// <summary>
            /// Brand names shared by every FBO, loaded and saved by FboCustomData.
            /// </summary>
            public static List<string> FuelBrands = new List<string>();
            /// <summary>
            /// Cached prices; null until Prices is first read or set.
            /// </summary>
            private FuelPrice? _Prices;

            public override string ToString()
            {
                return "FBO.Info: AirportID = " + AirportID + ", Prices: " + this.Prices + ", FBOCompanyName: " + this.FBOCompanyName + ", FBOCount: " + this.FboCount + ")";
            }

            /// <summary>
            /// Rounds a fifth of FBORating50: 47 gives 9.4, so 9.
            /// </summary>
            public int Rating10 { get { return (int)Math.Round(this.FBORating50 * 0.2); } }

            /// <summary>
            /// True if any of these ten services is offered; public phone, passenger terminal,
            /// restrooms, repairs and rental cars are not counted.
            /// </summary>
            public bool HasPilotServices()
            {
                return CourtesyCar || CrewCars || PilotLounge || Parking || Tiedown || Hangars || Broadband || InternetAccess || Weather || Catering;
            }

            /// <summary>
            /// The getter indexes FuelBrands by FuelBrandID and throws when the list is too short.
            /// The setter reuses the index of an existing name, or else appends the name and points
            /// at the new last entry. With brands A and B, setting B gives 1, and setting C appends
            /// it and gives 2.
            /// </summary>
            public string FuelBrand
            {
                get { return FuelBrands[FuelBrandID]; }
                set
                {
                    bool found = false;
                    int index = FuelBrands.IndexOf(value);

                    for (int cnt = 0; cnt < FuelBrands.Count; cnt++)
                    {
                        if (cnt == index)
                        {
                            FuelBrandID = (byte)cnt;
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        FuelBrands.Add(value);
                        FuelBrandID = (byte)(FuelBrands.Count - 1);
                    }
                }
            }

            /// <summary>
            /// Decoded on first read: it looks up the price header for AirportID and decodes block
            /// FBOIndex. When fboprices.dat is absent an empty FuelPrice is cached instead, and
            /// later reads do not try again.
            /// </summary>
            public FuelPrice Prices
            {
                get
                {
                    if (!_Prices.HasValue)
                    {
                        if (FuelPrice.Data != null)
                        {
                            var fuelPriceHeader = FuelPrice.Data.GetHeader(AirportID);
                            _Prices = fuelPriceHeader.GetPricesByIndex(FBOIndex);
                        }
                        else
                            _Prices = new FuelPrice();
                    }
                    return _Prices.Value;
                }
                set { this._Prices = value; }
            }

            /// <summary>
            /// Counts the nodes from this one to the end of the chain, this one included.
            /// </summary>
            public int FboCount
            {
                get
                {
                    var count = 1;
                    var next = this;
                    while (next.NextFBO != null)
                    {
                        next = next.NextFBO;
                        count++;
                    }
                    return count;
                }
            }

            /// <summary>
            /// Links fbo at the end of the chain and sets its FBOIndex to its new position:
            /// appending to a chain of three gives index 3. Positions count from this node, so call
            /// it on the head, which Deserialize numbers 0.
            /// </summary>
            public void AppendFBO(Info fbo)
            {
                fbo.FBOIndex = 1;
                var next = this;
                while (next.NextFBO != null)
                {
                    next = next.NextFBO;
                    fbo.FBOIndex++;
                }
                next.NextFBO = fbo;
            }

            /// <summary>
            /// Writes the whole chain, one record per node. The top flag bit of each record tells
            /// the reader whether another record follows.
            /// </summary>
            void IDataFileItem<Header, Info>.Serialize(BinaryWriter writer)
            {
                var here = this;
                while (here != null)
                {
                    here.serialize(writer);
                    here = here.NextFBO;
                }
            }

            /// <summary>
            /// Record layout: five strings, the rating byte, the brand byte, then a 16-bit flag
            /// word. AirportID and FBOIndex are not written, because Deserialize restores them from
            /// the header and from the position. The flag order here must match the read order in
            /// Deserialize.
            /// </summary>
            private void serialize(BinaryWriter writer)
            {
                // Catering goes to bit 0 and so on up to CrewCars at bit 14; bit 15 is set when
                // another FBO follows.
                var checksBits = this.GetBitFlagForSubTypesTrueFalse(this.Catering,
                    this.Weather,
                    this.PublicPhone,
                    this.InternetAccess,
                    this.Broadband,
                    this.Hangars,
                    this.Tiedown,
                    this.PassengerTerminal,
                    this.Parking,
                    this.PilotLounge,
                    this.Restrooms,
                    this.CourtesyCar,
                    this.Repairs,
                    this.RentalCars,
                    this.CrewCars,
                    this.NextFBO != null);
                writer.Write(this.FBOCompanyName);
                writer.Write(this.FBOManager);
                writer.Write(this.FBOPhoneNumber);
                writer.Write(this.Unicom);
                writer.Write(this.Arinc);
                writer.Write(this.FBORating50);
                writer.Write(this.FuelBrandID);
                writer.Write(checksBits);
            }

            /// <summary>
            /// Sets bit i for each true option i, starting at bit 0: true, false, true gives 0b101
            /// = 5.
            /// </summary>
            private ushort GetBitFlagForSubTypesTrueFalse(params bool[] options)
            {
                ushort value = 1;
                ushort result = 0;
                for (int i = 0; i < options.Length; i++)
                {
                    var current = options[i];

                    result = current ? (ushort)(result | value) : result;
                    value = (ushort)(value << 1);
                }
                return result;
            }

            /// <summary>
            /// Returns the lowest bit and shifts the word right, so successive calls return bits 0,
            /// 1, 2 and so on.
            /// </summary>
            private static bool isWhichSubTypes(ref ushort bitFlag)
            {
                bool result = (bitFlag & 1) != 0;
                bitFlag = (ushort)(bitFlag >> 1);
                return result;
            }

            /// <summary>
            /// Reads records until one has bit 15 clear, linking each new record onto the chain and
            /// numbering them 0, 1, 2 and so on. AirportID comes from the header.
            /// </summary>
            public static Info Deserialize(BinaryReader reader, Header hdr)
            {
                var first = new Info();
                var current = first;
                byte index = 0;
                while (true)
                {
                    current.FBOIndex = index++;
                    current.AirportID = hdr.AirportID;
                    current.FBOCompanyName = reader.ReadString();
                    current.FBOManager = reader.ReadString();
                    current.FBOPhoneNumber = reader.ReadString();
                    current.Unicom = reader.ReadString();
                    current.Arinc = reader.ReadString();
                    current.FBORating50 = reader.ReadByte();
                    current.FuelBrandID = reader.ReadByte();

                    ushort bitFlagOfSubFields = reader.ReadUInt16();
                    current.Catering = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.Weather = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.PublicPhone = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.InternetAccess = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.Broadband = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.Hangars = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.Tiedown = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.PassengerTerminal = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.Parking = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.PilotLounge = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.Restrooms = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.CourtesyCar = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.Repairs = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.RentalCars = isWhichSubTypes(ref bitFlagOfSubFields);
                    current.CrewCars = isWhichSubTypes(ref bitFlagOfSubFields);

                    // The sixteenth bit tells whether another record follows in the stream.
                    if (!isWhichSubTypes(ref bitFlagOfSubFields))
                        return first;

                    var next = new Info();
                    current.NextFBO = next;
                    current = next;
                }
            }

            /// <summary>
            /// Only the airport code is filled in here; FilePosition stays 0.
            /// </summary>
            Header IDataFileItem<Header, Info>.CreateHeader()
            {
                Header hdr = new Header();
                hdr.airportIdCode = StaticString.ConvertString4ToUint32(AirportID);
                return hdr;
            }

            /// <summary>
            /// Items never match a text search.
            /// </summary>
            MatchType IDataFileItem<Header, Info>.IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult)
            {
                return MatchType.None;
            }

            Coordinate IDataFileItem<Header, Info>.Location
            {
                get
                {
                    return Coordinate.Null;
                }
            }

            /// <summary>
            /// Custom data of fbo.dat: the brand count followed by each brand name. Deserialize
            /// clears the shared list first, so FuelBrandID values index the loaded names.
            /// </summary>
            public class FboCustomData : IDataSerializer
            {
                private ushort serializationFormat = 1;

                public ushort SerializationFormat
                {
                    get { return serializationFormat; }
                    set { serializationFormat = value; }
                }

                public void Serialize(BinaryWriter writer)
                {

                    writer.Write(FBO.Info.FuelBrands.Count);

                    foreach (var brand in FBO.Info.FuelBrands)
                        writer.Write(brand);
                }

                public void Deserialize(BinaryReader reader)
                {
                    int count = reader.ReadInt32();
                    FBO.Info.FuelBrands.Clear();
                    // Keeps reading names until the list holds count of them.
                    while (FBO.Info.FuelBrands.Count < count)
                    {
                        string brand = reader.ReadString();
                        FBO.Info.FuelBrands.Add(brand);
                    }
                }
            }
        }

        /// <summary>
        /// Price points ready for the map, for one aircraft fuel type, with one sector tree per
        /// detail level. Instances are cached per FuelTypeOption in dsets, and Instance returns the
        /// one for the current aircraft profile.
        /// </summary>
        public class MapData : IDataSerializer
        {
            /// <summary>
            /// One MapData per fuel type option, built on first request and then kept.
            /// </summary>
            private static Dictionary<AircraftProfile.FuelTypeOption, MapData> dsets = new Dictionary<AircraftProfile.FuelTypeOption, MapData>();

            /// <summary>
            /// The last instance returned; replaced when the profile's fuel type differs from its
            /// own.
            /// </summary>
            private static MapData dset;
            private bool _AreDatabaseFilesMissing;
            private string _FuelType;
            private AircraftProfile.FuelTypeOption _FuelTypeOption;

            /// <summary>
            /// Pairs a detail level with the largest map scale it serves, in hundreds of feet per
            /// pixel.
            /// </summary>
            public struct DetailEntry
            {
                public DetailLevel Level;
                public ushort Feet100PerPixel;

                public override string ToString()
                {
                    return "Feet100PerPixel: " + this.Feet100PerPixel + " Level: " + this.Level + ")";
                }
            }

            /// <summary>
            /// These values double as indices into DataSet, because Construct adds the trees in
            /// this order.
            /// </summary>
            public enum DetailLevel : byte
            {
                Highest = 0,
                High = 1,
                Med = 2,
                Low = 3,
                Lower = 4,
                Lowest = 5,
            }

            /// <summary>
            /// On a fuel type switch it reuses a cached instance or builds a new one. In either
            /// case it then reads FuelPrice.Data and FboData, so both lazy files are opened if
            /// present.
            /// </summary>
            public static MapData Instance
            {
                get
                {
                    var profile = AircraftProfile.Current;
                    if (dset == null || dset.FuelTypeOption != profile.FuelType)
                    {
                        if (dsets.TryGetValue(profile.FuelType, out dset) == false)
                        {
                            dset = new MapData(profile.FuelType, Constants.WxDataDir);
                            dsets.Add(profile.FuelType, dset);
                        }
                        _ = FBO.FuelPrice.Data;
                        _ = FboData;
                    }

                    return dset;
                }
            }

            /// <summary>
            /// Index 0 is the Highest detail tree; GetData indexes by the enum value.
            /// </summary>
            public SectorTree<DisplayedPrice> HiRezData { get { return this.DataSet[0]; } }
            public SectorTree<DisplayedPrice> GetData(DetailLevel detailLevel) { return this.DataSet[(byte)detailLevel]; }

            #region IDataSerializer Members

            private ushort serializationFormat = 1;

            public ushort SerializationFormat
            {
                get { return serializationFormat; }
                set { serializationFormat = value; }
            }

            #endregion IDataSerializer Members

            /// <summary>
            /// First part of every tree file name.
            /// </summary>
            public readonly string Name = "FuelPrice";
            /// <summary>
            /// Six trees, indexed by DetailLevel value.
            /// </summary>
            public readonly List<SectorTree<DisplayedPrice>> DataSet = new List<SectorTree<DisplayedPrice>>(6);

            /// <summary>
            /// The fuel type must be set before Construct runs, because the file names include it.
            /// </summary>
            private MapData(AircraftProfile.FuelTypeOption option, string baseDataPath)
            {
                this.loading_FuelTypeOption(option);
                this.Construct(baseDataPath);
            }

            /// <summary>
            /// Clears and reloads all six trees in enum order, which keeps each DataSet index equal
            /// to its DetailLevel value.
            /// </summary>
            public void Construct(string targetPath)
            {
                this.DataSet.Clear();
                this.loading_SectorTree(DetailLevel.Highest, targetPath);
                this.loading_SectorTree(DetailLevel.High, targetPath);
                this.loading_SectorTree(DetailLevel.Med, targetPath);
                this.loading_SectorTree(DetailLevel.Low, targetPath);
                this.loading_SectorTree(DetailLevel.Lower, targetPath);
                this.loading_SectorTree(DetailLevel.Lowest, targetPath);
            }

            /// <summary>
            /// True when any tree's file was missing; each tree's flag is ORed in as it loads.
            /// </summary>
            public bool AreDatabaseFilesMissing
            {
                get { return this._AreDatabaseFilesMissing; }
                private set { this._AreDatabaseFilesMissing = value; }
            }

            public string FuelType
            {
                get { return this._FuelType; }
                private set { this._FuelType = value; }
            }

            public AircraftProfile.FuelTypeOption FuelTypeOption
            {
                get { return this._FuelTypeOption; }
                private set { this._FuelTypeOption = value; }
            }

            #region private loading/construction methods

            private void loading_FuelTypeOption(AircraftProfile.FuelTypeOption fuelTypeOption)
            {
                this.FuelTypeOption = fuelTypeOption;
                // JetA uses the JETA files; every other option uses the 100LL files.
                this.FuelType = (fuelTypeOption == AircraftProfile.FuelTypeOption.JetA) ? "JETA" : "100LL";
            }

            private SectorTree<DisplayedPrice> loading_SectorTree(DetailLevel v, string baseDataPath)// detail is an enum
            {
                string localName;
                string path = this.loading_constructFilepath(v, baseDataPath, out localName);
                return this.loading_constructTree(localName, path);
            }

            /// <summary>
            /// Example: JetA at Med gives the local name FuelPrice.JETA.Med and the file
            /// FuelPrice.JETA.Med.dat under baseDataPath.
            /// </summary>
            private string loading_constructFilepath(DetailLevel v, string baseDataPath, out string localName)
            {
                localName = this.Name + "." + this.FuelType + "." + v;
                string fileName = localName + ".dat";
                return Path.Combine(baseDataPath, fileName);
            }

            /// <summary>
            /// Creates the tree from its file, with DisplayedPriceSerializer for the points and
            /// this instance as custom data serializer. It then appends the tree to DataSet and ORs
            /// its missing-file flag into AreDatabaseFilesMissing.
            /// </summary>
            private SectorTree<FBO.DisplayedPrice> loading_constructTree(string localName, string filePath)
            {
                var temp = SectorTree<FBO.DisplayedPrice>.CreateFromFile(localName, filePath, new DisplayedPriceSerializer(), false, this);
                this.DataSet.Add(temp);
                this.AreDatabaseFilesMissing |= temp.IsRepositoryFileMissing;
                return temp;
            }

            #endregion private loading/construction methods

            public override string ToString()
            {
                return "FBO.MapData";
            }

            /// <summary>
            /// Disables each tree, unloads its top sector and disposes it, then empties DataSet,
            /// after which GetData has no trees to index.
            /// </summary>
            public void Dispose()
            {
                foreach (var tree in this.DataSet)
                {
                    tree.Disable();
                    tree.TopSector.Unload(true);
                    tree.Dispose();
                }
                this.DataSet.Clear();
            }

            #region IDataSerializer Members

            /// <summary>
            /// No extra data is stored with the trees, so both methods do nothing.
            /// </summary>
            void IDataSerializer.Serialize(BinaryWriter writer)
            {
            }

            void IDataSerializer.Deserialize(BinaryReader reader)
            {
            }

            #endregion IDataSerializer Members

            /// <summary>
            /// Forwards to DisplayedPrice's own Serialize and Deserialize.
            /// </summary>
            public class DisplayedPriceSerializer : ISerializer<DisplayedPrice>
            {
                private ushort serializationFormat = 1;

                public ushort SerializationFormat
                {
                    get { return serializationFormat; }
                    set { serializationFormat = value; }
                }

                private System.IO.BinaryReader _Reader;

                /// <summary>
                /// Use this only if the serializer will not be used for writing. Set to null when done reading.
                /// </summary>
                public System.IO.BinaryReader Reader { get { return _Reader; } set { _Reader = value; } }

                public DisplayedPriceSerializer()
                {
                }

                public DisplayedPrice Deserialize(BinaryReader reader)
                {
                    return DisplayedPrice.Deserialize(reader);
                }

                public void Serialize(DisplayedPrice displayedPrice, BinaryWriter writer)
                {
                    displayedPrice.Serialize(writer);
                }
            }
        }

        /// <summary>
        /// Bit flags, one per fuel and service kind, on bits 0 to 9. FuelPriceHeader stores a
        /// fuel's bit number in 4 bits, so every single flag fits. Each AnyX value joins the
        /// full-service and self-service bits of one fuel.
        /// </summary>
        [Flags]
        public enum FuelType : ushort
        {
            _None = 0,
            Full100LL = 1,
            Self100LL = 2,
            FullJETA = 4,
            SelfJETA = 8,
            AnyJETA = FuelType.FullJETA | FuelType.SelfJETA,
            FullJETAPRIST = 16,
            SelfJETAPRIST = 32,
            AnyJETAPRIST = FuelType.FullJETAPRIST | FuelType.SelfJETAPRIST,
            FullMOGAS = 64,
            SelfMOGAS = 128,
            AnyMOGAS = FuelType.FullMOGAS | FuelType.SelfMOGAS,
            Full8087 = 256,
            Self8087 = 512,
            Any8087 = FuelType.Full8087 | FuelType.Self8087,

            /// <summary>
            /// 0xFF sets bits 0-7, which are the 100LL, JETA, JETAPRIST and MOGAS flags.
            /// </summary>
            Any = 0xFF,
        }

        /// <summary>
        /// Map layer that draws price boxes for airports in view and answers metadata queries.
        /// Render picks the detail tree from the map scale and searches a range somewhat larger
        /// than the view. It then sorts the results into three groups by ranking and queues their
        /// drawing on the map's deferred draw action.
        /// </summary>
        public class FuelPriceLayer : Map.VectorLayer, AviationMap.IClickableLayer
        {
            #region FuelPriceLayer Properties

            /// <summary>
            /// Read from the app settings on every call; Render draws nothing while it is false.
            /// </summary>
            public static bool ShowFuelPrices
            {
                get
                {
                    return AppState.AppSettings.ShowFuelPricesOnMap;
                }
            }

            /// <summary>
            /// Set by the constructor to the most recently built layer.
            /// </summary>
            private static FuelPriceLayer _Instance;

            /// <summary>
            /// The current map finds a rectangle around mapLocation, and the tree for the current
            /// detail level is searched within it.
            /// </summary>
            public static List<FBO.DisplayedPrice> FindDisplayedPricesAtMapLocation(Coordinate mapLocation)
            {
                var mbr = AppState.Map.CurrentMap.FindBoundingRectangle(mapLocation); // includes projection type consideration
                var result = new List<DisplayedPrice>();
                var detailLevel = DetermineDetailLevel(AppState.Map.CurrentMap, 1);
                MapData.Instance.GetData(detailLevel).Search(mbr, ref result);
                return result;
            }

            public static FuelPriceLayer Instance
            {
                get
                {
                    return _Instance;
                }
                private set
                {
                    _Instance = value;
                }
            }

            #endregion FuelPriceLayer Properties

            /// <summary>
            /// Starts at Lowest; the first Render replaces it, because ActiveDataSet is still null
            /// then.
            /// </summary>
            public FBO.MapData.DetailLevel CurrentDetailLevel = FBO.MapData.DetailLevel.Lowest;
            /// <summary>
            /// The tree Render draws from, and the one this layer marks IsActive.
            /// </summary>
            public SectorTree<DisplayedPrice> ActiveDataSet;
            /// <summary>
            /// -1 makes the first Render treat the settings as changed.
            /// </summary>
            private int _LastZoomLevel = -1;
            private AviationMap.ModeType _LastMapMode;
            private AircraftProfile.FuelTypeOption _LastTankType;
            /// <summary>
            /// Search rectangle of the last query; its results stay in use while it still encloses
            /// the view.
            /// </summary>
            private GeoRectangle _lastRange;
            private MapProjection _LastMapProjection;
            private int _Width = Constants.Width;
            private int _Height = Constants.Height;

            /// <summary>
            /// Results of the last search, reused across renders until a new search runs.
            /// </summary>
            public List<FBO.DisplayedPrice> DisplayedPricesInRenderedArea;

            #region FuelPriceLayer Methods

            /// <summary>
            /// Registers itself as Instance and starts with an empty result list.
            /// </summary>
            internal FuelPriceLayer(ThemeBrush programColor, ThemeBrush duskColor, int w, int h) : base(Map.VectorLayer.Type.FuelPrices)
            {
                this.MeasureRenderTime = true;
                _Instance = this;
                this._Width = w;
                this._Height = h;

                this.DisplayedPricesInRenderedArea = new List<FBO.DisplayedPrice>();
            }

            public static FBO.MapData.DetailLevel DetermineDetailLevel(Map map)
            {
                return DetermineDetailLevel(map, 1);
            }

            /// <summary>
            /// Converts the pixel width at the map center to hundreds of feet, truncated, and takes
            /// the first entry whose threshold is not exceeded. Example: 2500 feet per pixel gives
            /// 25, which is above 9 and 18 but not 36, so Med. Above 110 no entry matches and
            /// Lowest is returned.
            /// </summary>
            public static FBO.MapData.DetailLevel DetermineDetailLevel(Map map, double boost)
            {
                var level = FBO.MapData.DetailLevel.Lowest;
                Distance pixelSize = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
                var ppx = (ushort)(pixelSize.Feet / 100);
                for (int i = 0; i < _DetailEntries.Length; i++)
                {
                    var detail = _DetailEntries[i];
                    if (ppx <= detail.Feet100PerPixel)
                    {
                        level = detail.Level;
                        break;
                    }
                }
                return level;
            }

            #endregion FuelPriceLayer Methods

            public override void Render(Map map)
            {
                if (!ShowFuelPrices) return;

                int distinctZoomLevel = map.MapInfo.ZoomLevel;
                // A change in zoom level, map mode or aircraft fuel type forces a new detail
                // choice and a new search.
                bool mapSettingsChanged =
                        (distinctZoomLevel != _LastZoomLevel) ||
                        (AviationMap.Instance.MapModeType != _LastMapMode) ||
                        (AircraftProfile.Current.FuelType != _LastTankType);

                if (mapSettingsChanged)
                {
                    FBO.MapData.DetailLevel detailLevel = DetermineDetailLevel(map);

                    // This compares against _LastTankType before it is updated below, so a fuel
                    // change swaps trees even at the same detail level. The old tree is marked
                    // inactive first, so this layer keeps only one tree active.
                    if (this.ActiveDataSet == null || detailLevel != this.CurrentDetailLevel || AircraftProfile.Current.FuelType != _LastTankType)
                    {
                        if (this.ActiveDataSet != null)
                            this.ActiveDataSet.IsActive = false;
                        this.CurrentDetailLevel = detailLevel;
                        this.ActiveDataSet = MapData.Instance.GetData(detailLevel);
                        this.ActiveDataSet.IsActive = true;
                    }
                }

                // A tree that is not ready gets one PrepareForUse attempt per render. If it is
                // still not ready, a rate-limited warning is logged and nothing is drawn.
                if (this.ActiveDataSet.IsReadyForUse == false)
                {
                    this.ActiveDataSet.PrepareForUse();
                    if (this.ActiveDataSet.IsReadyForUse == false)
                    {
                        Log.WarnLimited("FuelPrice Database is missing its {0}", this.ActiveDataSet);
                        return;
                    }
                }

                // the search range is expanded beyond the rendered area so that panning only rarely needs a new search
                var filterBoundedRectangle = map.MapInfo.GeoPoly.GeoMbr; // first have the bounds of the rendered area
                // While the map is being panned the previous results are kept and no search runs.
                if (!map.isPanningMap)
                {
                    if (_lastRange.Encloses(filterBoundedRectangle) == false || mapSettingsChanged) // only refresh the search when out of bounds
                    {

                        var sc = map.MapInfo.GeoPoly.GeoMbr; // first have the bounds of the rendered area

                        // The margins are 1/32 of the view span on each axis, taken by a right
                        // shift of 5 in base units: a view 4 degrees tall gains 0.125 degree at
                        // both top and bottom.
                        var maxLayerEnhancingLatExpansionInDegrees = Coordinate1.FromBaseUnits(
                            (sc.MaxCoordinate.Latitude.BaseUnits - sc.MinCoordinate.Latitude.BaseUnits) >> 5);
                        var maxLayerEnhancingLonExpansionInDegrees = Coordinate1.FromBaseUnits(
                            (sc.MaxCoordinate.Longitude.BaseUnits - sc.MinCoordinate.Longitude.BaseUnits) >> 5);

                        _lastRange = new GeoRectangle( // this is the filter we're going to draw from; we want to use one larger than currently rendered
                            new Coordinate(filterBoundedRectangle.MinCoordinate.Latitude - maxLayerEnhancingLatExpansionInDegrees,
                                           filterBoundedRectangle.MinCoordinate.Longitude - maxLayerEnhancingLonExpansionInDegrees),
                            new Coordinate(filterBoundedRectangle.MaxCoordinate.Latitude + maxLayerEnhancingLatExpansionInDegrees,
                                           filterBoundedRectangle.MaxCoordinate.Longitude + maxLayerEnhancingLonExpansionInDegrees));
                        // Overwrites the shared result list with the points in the enlarged range.
                        this.ActiveDataSet.Search(this._lastRange, ref this.DisplayedPricesInRenderedArea);
                    }
                }

                // Recorded only after the checks above, so the next render compares against this
                // one. An early return above skips these updates, so the next render makes the
                // detail choice again.
                _LastTankType = AircraftProfile.Current.FuelType;
                _LastMapMode = AviationMap.Instance.MapModeType;
                _LastZoomLevel = distinctZoomLevel;
                _LastMapProjection = map.Projection;

                var baseImage = map.ImageManager.BaseImage;

                // The marker groups are rebuilt from scratch on every render.
                ogCalloutLocations_SubLayers.Clear();
                ogCalloutLocations_MainLayers.Clear();
                ogCalloutLocations_Hidden.Clear();

                if (DisplayedPricesInRenderedArea.Count <= 0)
                    return;

                bool zoomedOut = map.MapInfo.Scale > 12000;
                foreach (var pw in DisplayedPricesInRenderedArea)
                {
                    int x, y;
                    if (zoomedOut)
                    {
                        _LastMapProjection.CoordToScreenXY(pw.Location, out x, out y);
                    }
                    else
                    {
                        var loc = pw.Location;
                        _LastMapProjection.CoordToScreenXY(loc, out x, out y);
                    }
                    System.Drawing.Point P = new System.Drawing.Point(x, y);
                    // Ranking 0 or 1 goes to the main group, 2 to the sub group and 3 to the third
                    // group.
                    int rank = pw.Ranking;
                    if (rank <= 1)
                        ogCalloutLocations_MainLayers.Add(new PriceMarker(P, pw));
                    else if (rank == 2) ogCalloutLocations_SubLayers.Add(new PriceMarker(P, pw));
                    else ogCalloutLocations_Hidden.Add(new PriceMarker(P, pw));
                }

                // Drawing runs later, on the map's schedule. Red is drawn first, orange next and
                // green last, so green boxes lie on top where boxes overlap. Errors are logged,
                // not rethrown.
                map.DeferredDrawAction += () =>
                {
                    try
                    {
                        drawArptPriceLayers(ogCalloutLocations_Hidden, _RedColor, baseImage, map.ImageManager.BaseImageG, map.mapGraphics);
                        drawArptPriceLayers(ogCalloutLocations_SubLayers, _OrangeColor, baseImage, map.ImageManager.BaseImageG, map.mapGraphics);
                        drawArptPriceLayers(ogCalloutLocations_MainLayers, _GreenColor, baseImage, map.ImageManager.BaseImageG, map.mapGraphics);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("FBO.FuelPriceLayer: DeferredDrawAction error; {0}", ex);
                    }
                };
            }

            #region logic and structs to draw things

            /// <summary>
            /// Screen position of a price point paired with its data, built in Render.
            /// </summary>
            internal struct PriceMarker
            {
                public System.Drawing.Point ScreenPoint;
                public DisplayedPrice Price;

                public PriceMarker(System.Drawing.Point screenPoint, DisplayedPrice price)
                {
                    this.ScreenPoint = screenPoint;
                    this.Price = price;
                }
            }

            /// <summary>
            /// Five thresholds in hundreds of feet per pixel. Lowest has no entry, and
            /// DetermineDetailLevel returns it when no threshold fits.
            /// </summary>
            static FuelPriceLayer()
            {
                _DetailEntries = new MapData.DetailEntry[] // ordering from smallest to largest -- don't run this backwards ordered in the loop in DetermineDetailLevel!!
                {
                    new MapData.DetailEntry {
                        Level = FBO.MapData.DetailLevel.Highest,
                        Feet100PerPixel = 9
                    },
                    new MapData.DetailEntry
                    {
                        Level = FBO.MapData.DetailLevel.High,
                        Feet100PerPixel = 18
                    },new MapData.DetailEntry
                    {
                        Level = FBO.MapData.DetailLevel.Med,
                        Feet100PerPixel = 36
                    },new MapData.DetailEntry
                    {
                        Level = FBO.MapData.DetailLevel.Low,
                        Feet100PerPixel = 73
                    },new MapData.DetailEntry
                    {
                        Level = FBO.MapData.DetailLevel.Lower,
                        Feet100PerPixel = 110
                    },
                };

                // Fill colors for the three marker groups, each built from two color values.
                _OrangeColor = new iColor(iColors.Orange, iColors.Orange_Dark);
                _GreenColor = new iColor(iColors.Green_Dim, iColors.Green_Dark);
                _RedColor = new iColor(iColors.Red_Dim, iColors.Red_Dark);
            }

            private static MapData.DetailEntry[] _DetailEntries;

            /// <summary>
            /// Draws one box per marker: 46 by 22 pixels, or 54 by 26 on high density screens. The
            /// box's left edge sits 12 pixels right of the point, and the box is centered on the
            /// point vertically. Outside quick draw mode it also fills the box area on the overlay
            /// with the transparent color and draws a pointer triangle 8 pixels tall, from 2 pixels
            /// right of the point to the box edge.
            /// </summary>
            private void drawArptPriceLayers(List<PriceMarker> markers, iColor borderCol, Bitmap bitmap, Graphics graphics, Graphics overlayGraphics)
            {
                var quickDraw = AviationMap.Instance.QuickDrawMode;
                bool largeFont = FontScaling.isHighDensity;
                BitmapFont font = largeFont ? FontScaling.Font16Bold : FontScaling.Font14Bold;
                var sizeOfSquare = largeFont ? 27 /* pixels */ : 23 /* pixels */;
                int width = 2 * sizeOfSquare;
                int halfHeight = largeFont ? 13 : 11;
                int height = 2 * halfHeight;
                const int aa = 1;
                // Static, so the size of the last drawn box can be read without a layer instance.
                LastRectangleSize = new Size(width, height);
                ThemeBrush pointerBrush = AppState.IsNightMode ? ColorPalette.GrayLight : ColorPalette.Black;
                var pieArray = new Point[3];
                foreach (var marker in markers)
                {
                    int left = marker.ScreenPoint.X + 12;
                    var one = new Point(left, marker.ScreenPoint.Y - halfHeight);
                    var rct = new System.Drawing.Rectangle(one.X, one.Y, width, height);
                    if (!quickDraw)
                    {
                        overlayGraphics.FillRectangle((SolidBrush)ColorPalette.TransparentColor, rct);
                        pieArray[0] = new Point(marker.ScreenPoint.X + 2, marker.ScreenPoint.Y);
                        pieArray[1] = new Point(left, marker.ScreenPoint.Y - 4);
                        pieArray[2] = new Point(left, marker.ScreenPoint.Y + 4);
                        graphics.FillPolygon((SolidBrush)pointerBrush, pieArray);
                        graphics.DrawPolygon((Pen)MapStyleCatalog.LighterGrayPen, pieArray);
                    }
                    // Fills the box with a gradient in the group's color.
                    ImageUtility.GradientFill(bitmap, rct, borderCol, 0.3f);
                    { // draw black border
                        _BorderPoints[0] = one;
                        _BorderPoints[1] = new Point(one.X + rct.Width, one.Y);
                        _BorderPoints[2] = new Point(one.X + rct.Width, one.Y + rct.Height);
                        _BorderPoints[3] = new Point(one.X, one.Y + rct.Height);
                        ImageUtility.DrawLines(bitmap, ImageUtility.Color565.Black, _BorderPoints, aa, true);
                        // The text area starts 2 pixels right of the border and is 2 pixels
                        // narrower.
                        rct.X += 2;
                        rct.Width = rct.Width - (2);
                    }
                    // Pennies formatted as dollars, for example 589 as 5.89.
                    var value = FBO.FuelPrice.FormatPrice(marker.Price.Price);
                    if (!quickDraw)
                    { // draw shadow
                        // Black copies at +1,+1 and -1,-1 form the shadow, and the last shift puts
                        // rct back where it started, ready for the label.
                        rct.X += 1;
                        rct.Y += 1;
                        BitmapFont.FontRenderer.DrawTextInRectangle(value, font, bitmap, iColors.Black, rct, 1f);
                        rct.X -= 2;
                        rct.Y -= 2;
                        BitmapFont.FontRenderer.DrawTextInRectangle(value, font, bitmap, iColors.Black, rct, 1f);
                        rct.X += 1;
                        rct.Y += 1;
                    }
                    // The label is light gray in night mode and white otherwise.
                    var lbl = (iColor)(AppState.IsNightMode ? iColors.Gray_Lighter : iColors.White);
                    BitmapFont.FontRenderer.DrawTextInRectangle(value, font, bitmap, (Color)lbl, rct, 1f);
                }
            }

            private static iColor _OrangeColor;
            private static iColor _GreenColor;
            private static iColor _RedColor;
            public static Size LastRectangleSize = Size.Empty;
            /// <summary>
            /// Outline corners, overwritten for each marker.
            /// </summary>
            private Point[] _BorderPoints = new Point[4];
            private System.Collections.Generic.List<PriceMarker> ogCalloutLocations_SubLayers = new System.Collections.Generic.List<PriceMarker>();
            private System.Collections.Generic.List<PriceMarker> ogCalloutLocations_MainLayers = new System.Collections.Generic.List<PriceMarker>();
            private System.Collections.Generic.List<PriceMarker> ogCalloutLocations_Hidden = new System.Collections.Generic.List<PriceMarker>();
            /// <summary>
            /// Search buffer shared by both GetMetaData forms, each of which fills it inside
            /// Lock.Execute.
            /// </summary>
            private List<DisplayedPrice> _lowContainer = new List<DisplayedPrice>();

            #endregion logic and structs to draw things

            #region IMetadataLayer implementation

            public bool HasMetaData { get { return true; } }

            /// <summary>
            /// Searches the highest detail tree within the area and returns every point found, each
            /// with its own location as the intersection point.
            /// </summary>
            public MetaDataResult.List GetMetaData(GeoRectangle area)
            {
                var returnValue = new MetaDataResult.List(this);

                // Both queries pass the shared list to Lock.Execute, each with its own label.
                Lock.Execute(
                    this._lowContainer,
                    "FBO.FPLayer.Meta_Locked_ByGeoRectangle",
                    () =>
                    {
                        MapData.Instance.HiRezData.Search(area, ref _lowContainer);
                        returnValue.Layer = this;
                        foreach (var fbo in _lowContainer)
                        {
                            var result = new MetaDataResult();
                            result.Item = fbo;
                            result.IntersectionPoint = fbo.Location;
                            returnValue.AddResult(result);
                        }
                    });

                return returnValue;
            }

            /// <summary>
            /// Searches the highest detail tree with the line calculator, then keeps only the
            /// points whose scaled distance from the line is within dfl.ScaledMaxUnitsFromLine.
            /// </summary>
            public MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
            {
                var returnValue = new MetaDataResult.List(this);

                Lock.Execute(
                    this._lowContainer,
                    "FBO.FPLayer.Meta_Locked_ByDFL_BinarySearch",
                    () =>
                    {
                        MapData.Instance.HiRezData.Search(dfl, ref _lowContainer);
                        returnValue.Layer = this;
                        foreach (var aAirport in _lowContainer)
                        {
                            var aloc = aAirport.Location;
                            // Line test in base units, |Slope*longitude - latitude + Offset|,
                            // worked in long: Slope is widened before the multiply, so the product
                            // cannot overflow int.
                            long dpl = ((long)dfl.Slope * aloc.Longitude.BaseUnits) - ((long)aloc.Latitude.BaseUnits) + dfl.Offset;
                            if (dpl < 0)
                                dpl = -dpl;
                            if (dpl <= dfl.ScaledMaxUnitsFromLine)
                            {
                                var result = new MetaDataResult();
                                result.Item = aAirport;
                                result.IntersectionPoint = aloc;
                                returnValue.AddResult(result);
                            }
                        }
                    });

                return returnValue;
            }

            #endregion IMetadataLayer implementation
        }

        #endregion class WX_DATA_FBO
    }
}
