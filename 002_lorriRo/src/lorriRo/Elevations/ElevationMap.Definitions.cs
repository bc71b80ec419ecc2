/*
 * Describes elevation data as a grid of regions, each a 256x256 block of samples split into 16x16
 * zones of 16x16 samples. An ElevationRegion is built from an ElevationMap plus region indices,
 * which fixes its global sample index range and geographic coverage and allocates its zone table.
 * Deserialize must run before any elevation lookup, since it fills the zone descriptions, the four
 * per-bit-width sector arrays and the shared elevation byte buffer. A lookup picks the zone's
 * sector through its description and reuses it while later calls stay in the same zone. A length
 * mismatch on read sets shared corruption flags in ElevationMap and app state.
 */
using System;
using System.IO;
using Google.Protobuf;
namespace lorriRo.Elevations
{
    /// <summary>
    /// Structure to describe the dimensions of a ElevationRegion or ElevationSuperRegion.
    /// </summary>
    [Serializable]
    public struct GeoAreaArraySize
    {
        /// <summary>
        /// Sample counts along each axis; the constructor stores them without range checks.
        /// </summary>
        public int LatitudeDimension;
        public int LongitudeDimension;

        public GeoAreaArraySize(int latitudeDimension, int longitudeDimension)
        {
            this.LatitudeDimension = latitudeDimension;
            this.LongitudeDimension = longitudeDimension;
        }

        public override string ToString()
        {
            return "[GeoAreaArraySize LatitudeDimension: " + this.LatitudeDimension.ToString() +
                   ", LongitudeDimension: " + this.LongitudeDimension.ToString() + "]";
        }
    }

    /// <summary>
    /// Unique bitwise pointer to every GPS pixel in a dataset.
    /// </summary>
    [Serializable]
    public struct GeoCoordIndex
    {
        /// <summary>
        /// Global sample indices across the whole dataset; ElevationRegion derives its bounds by
        /// shifting a region index left by SampleIndexBitShift.
        /// </summary>
        public int LatitudeIndex;
        public int LongitudeIndex;

        public GeoCoordIndex(int latitudeIndex, int longitudeIndex)
        {
            this.LatitudeIndex = latitudeIndex;
            this.LongitudeIndex = longitudeIndex;
        }

        public override string ToString()
        {
            return "[GeoCoordIndex LatitudeIndex: " + this.LatitudeIndex.ToString() + ", LongitudeIndex: " +
                   this.LongitudeIndex.ToString() + "]";
        }
    }

    /// <summary>
    /// A fixed bit dimension array of regions.
    /// </summary>
    public class ElevationSuperRegion
    {
        /// <summary>
        /// Square grid of regions indexed [latitude, longitude]; entries stay null until assigned
        /// elsewhere.
        /// </summary>
        public ElevationRegion[,] Regions;

        public ElevationSuperRegion(int dimensionBitShift)
        {
            // Side length is a power of two, e.g. a shift of 2 gives a 4x4 grid.
            int dimension = 1 << dimensionBitShift;
            Regions = new ElevationRegion[dimension, dimension];
        }
    }

    /// <summary>
    /// A discrete block of 256x256 GPS coordinates, 16x16 zones, each zone holds 16x16 coordinates.
    /// </summary>
    public class ElevationRegion
    {
        //The number of bits to shift by when translating a coordinate index within a region into a zone index.
        public const int RegionToSectorIndexBitShift = 4;
        //The dimensions of a zone.
        public const int RegionSectorDimension = 1 << ElevationRegion.RegionToSectorIndexBitShift;
        //The number of bits to shift by when translating a coordinate index into a region index.
        public const int SampleIndexBitShift = 8;
        //The dimensions of a region.
        public const int RegionSampleDimension = 1 << SampleIndexBitShift;
        //The mask for a coordinate index within a region.
        public const int RegionSampleIndexMask = RegionSampleDimension - 1;


        /// <summary>
        /// Backing fields for the public properties; the constructor sets the region indices, index
        /// bounds and coverage area.
        /// </summary>
        private int _eLatitudeRegionIndex;
        private int _eLongitudeRegionIndex;
        private GeoRect _eCoverageArea;
        private GeoCoordIndex _eMinCoordinateIndex;
        private GeoCoordIndex _eMaxCoordinateIndex;
        private int _eSerializedByteLength;

        /// <summary>
        /// One entry per zone, 16x16, allocated in the constructor and filled by Deserialize; each
        /// entry selects one of the sector arrays below by BitCount and indexes into it with
        /// SectorIndex.
        /// </summary>
        public ElevationSectorDescription[,] SectorDescriptions;
        internal ElevationSector.Sector_0_Bits[] sector0BitsArray;
        internal ElevationSector.Sector_4_Bits[] sector4BitsArray;
        internal ElevationSector.Sector_8_Bits[] sector8BitsArray;
        internal ElevationSector.Sector_16_Bits[] sector16BitsArray;
        /// <summary>
        /// Single buffer that every non-constant sector reads its samples from; it is passed into
        /// each GetElevation call.
        /// </summary>
        internal byte[] elevationData;
        internal Time creationTime;
        private ElevationSector.ISector _elevationSector;
        /// <summary>
        /// Static, so the hit and miss counts are shared by every region; the shown code only
        /// increments them.
        /// </summary>
        private static int cacheHitSectorDescriptionIndex;
        private static int cacheMissSectorDescriptionIndex;

        public int LatitudeRegionIndex
        {
            get { return _eLatitudeRegionIndex; }
            private set { _eLatitudeRegionIndex = value; }
        }

        public int LongitudeRegionIndex
        {
            get { return _eLongitudeRegionIndex; }
            private set { _eLongitudeRegionIndex = value; }
        }

        public GeoRect CoverageArea
        {
            get { return _eCoverageArea; }
            private set { _eCoverageArea = value; }
        }

        public GeoCoordIndex MinCoordinateIndex
        {
            get { return _eMinCoordinateIndex; }
            private set { _eMinCoordinateIndex = value; }
        }

        public GeoCoordIndex MaxCoordinateIndex
        {
            get { return _eMaxCoordinateIndex; }
            private set { _eMaxCoordinateIndex = value; }
        }

        public int SerializedByteLength
        {
            get { return _eSerializedByteLength; }
            private set { _eSerializedByteLength = value; }
        }

        /// <summary>
        /// int.MinValue never equals a zone index from valid input, so the first lookup on a region
        /// always takes the miss path and sets _elevationSector before the hit path can use it.
        /// </summary>
        private int _psectorDescriptionBitCountIndex = int.MinValue;
        private int _sectorDescriptionIndex = int.MinValue;

        /// <summary>
        /// Reads in a fixed order: 256 zone descriptions, the 0-, 4-, 8- and 16-bit sector arrays,
        /// a length-prefixed elevation buffer, then a trailing Int32 check value. It totals the
        /// bytes it believes it consumed and compares that with the check value.
        /// </summary>
        internal int Deserialize(BinaryReader sector)
        {
            int expectedBytesRead = 0;

            for (int zoneLatitudeIndex = 0; zoneLatitudeIndex < ElevationRegion.RegionSectorDimension; zoneLatitudeIndex++)
            {
                for (int zoneLongitudeIndex = 0; zoneLongitudeIndex < ElevationRegion.RegionSectorDimension; zoneLongitudeIndex++)
                {
                    ushort sectorIndex;
                    ElevationSectorDescription elevationSectorDeo = new ElevationSectorDescription();

                    // Each description is one byte of bit count then a little-endian UInt16 index,
                    // 3 bytes in all, stored latitude-major; 256 zones make 768 bytes.
                    ElevationSector.BitCount bitCount = (ElevationSector.BitCount) sector.ReadByte();
                    sectorIndex = sector.ReadUInt16();
                    elevationSectorDeo = new ElevationSectorDescription(bitCount, sectorIndex);

                    this.SectorDescriptions[zoneLatitudeIndex, zoneLongitudeIndex] = elevationSectorDeo;

                    expectedBytesRead += 3;
                }
            }

            this.sector0BitsArray = ElevationSector.Sector_0_Bits.ReadArray(sector);
            // Byte accounting assumes a 4-byte count before each array and fixed element sizes of
            // 2, 12, 12 and 8 bytes for the 0-, 4-, 8- and 16-bit sectors.
            expectedBytesRead += 4 + this.sector0BitsArray.Length * 2;
            this.sector4BitsArray = ElevationSector.Sector_4_Bits.ReadArray(sector);
            expectedBytesRead += 4 + this.sector4BitsArray.Length * 12;
            this.sector8BitsArray = ElevationSector.Sector_8_Bits.ReadArray(sector);
            expectedBytesRead += 4 + this.sector8BitsArray.Length * 12;
            this.sector16BitsArray = ElevationSector.Sector_16_Bits.ReadArray(sector);
            expectedBytesRead += 4 + this.sector16BitsArray.Length * 8;

            // The buffer is stored as an Int32 byte count followed by that many bytes.
            int hackLength = sector.ReadInt32();
            this.elevationData = sector.ReadBytes(hackLength);

            expectedBytesRead += 4 + hackLength;

            // The check value counts itself too; with all four arrays empty and no elevation bytes
            // the expected total is 768 + 16 + 4 + 0 + 4 = 792.
            int checkValue = sector.ReadInt32();

            expectedBytesRead += 4;

            if (expectedBytesRead == checkValue)
            {
                return expectedBytesRead;
            }

            // A mismatch is logged and reading still continues with the data already loaded.
            Log.ErrorLimited("Erroneous Bytelength Read From Encoded Elevation Region",
                new object[] { expectedBytesRead, checkValue, this });

            // Only the first mismatch in the process marks the database corrupted and saves the
            // flag; later ones just log.
            if (ElevationMap.DataCorruptionDetected)
            {
                return expectedBytesRead;
            }

            ElevationMap.DataCorruptionDetected = true;
            AppState.DisplayState.IsGeographicDatabaseCorrupted = true;
            AppState.DisplayState.Save();
            // The repair prompt is scheduled two seconds later, and only while at least one GIS
            // map is rendering; answering Yes calls RepairDatabase.
            if (AppState.Map.RenderGisMapCount > 0)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () =>
                {
                    if (iMessageBox.ShowModal(null, Res.DatabaseCorruptedMessage, Res.DeepAmeliorationBoardRestartMessage,
                            iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                    {
                        AppServices.AppSettings.RepairDatabase();
                    }
                });
            }

            // Returns the computed count, not the stored check value, on both the matching and
            // mismatching paths.
            return expectedBytesRead;
        }

        public override string ToString()
        {
            return "[ElevationRegion " + this.CoverageArea + ", LatitudeRegionIndex: " +
                   this.LatitudeRegionIndex + ", LongitudeRegionIndex: " + this.LongitudeRegionIndex + "]";
        }

        /// <summary>
        /// Example: region indices (3, 5) give sample indices 768..1023 in latitude and 1280..1535
        /// in longitude.
        /// </summary>
        public ElevationRegion(ElevationMap map, int ltRegionIndex, int lgRegionIndex)
        {
            this.LatitudeRegionIndex = ltRegionIndex;
            this.LongitudeRegionIndex = lgRegionIndex;
            this.MinCoordinateIndex = new GeoCoordIndex(
                this.LatitudeRegionIndex << SampleIndexBitShift,
                this.LongitudeRegionIndex << SampleIndexBitShift);
            this.MaxCoordinateIndex = new GeoCoordIndex(
                this.MinCoordinateIndex.LatitudeIndex + ElevationRegion.RegionSampleDimension - 1,
                this.MinCoordinateIndex.LongitudeIndex + ElevationRegion.RegionSampleDimension - 1);

            // Geographic offset of a sample from the database origin is its global index times the
            // map's sample spacing on each axis.
            GeoCoordinate deltaMinCoord = new GeoCoordinate(
                map.HeightSampleSpacing.Latitude *
                this.MinCoordinateIndex.LatitudeIndex,
                map.HeightSampleSpacing.Longitude *
                this.MinCoordinateIndex.LongitudeIndex);
            GeoCoordinate deltaMaxCoord = new GeoCoordinate(
                map.HeightSampleSpacing.Latitude *
                this.MaxCoordinateIndex.LatitudeIndex,
                map.HeightSampleSpacing.Longitude *
                this.MaxCoordinateIndex.LongitudeIndex);

            GeoCoordinate minCoordinate = map.DatabaseCoverageArea.MinCoordinate + deltaMinCoord;
            // Both corners are offsets from the database minimum, and the maximum is the position
            // of the last sample itself, not one spacing past it.
            GeoCoordinate maxCoordinate = map.DatabaseCoverageArea.MinCoordinate + deltaMaxCoord;

            this.CoverageArea = new GeoRect(minCoordinate, maxCoordinate);
            SectorDescriptions =
                new ElevationSectorDescription[ElevationRegion.RegionSectorDimension,
                    ElevationRegion.RegionSectorDimension];
            // Stamped with application time at construction, before any data is read.
            this.creationTime = Time.ApplicationTime;
        }

        public short GetElevationAtRelativeIndex(GeoCoordIndex relativeCoordIndex)
        {
            return GetElevationAtRelativeIndex(
                relativeCoordIndex.LatitudeIndex,
                relativeCoordIndex.LongitudeIndex);
        }

        /// <summary>
        /// Indices are relative to this region and must be 0..255; larger or negative values give a
        /// zone index outside the 16x16 table and throw. Example: (37, 200) gives zone (2, 12) with
        /// offsets (5, 8) inside that zone.
        /// </summary>
        public short GetElevationAtRelativeIndex(int ltIndex, int lgIndex)
        {
            int ltZoneIndex = ltIndex >> ElevationRegion.RegionToSectorIndexBitShift;
            int ltIndexRemainder = ltIndex & (ElevationRegion.RegionSectorDimension - 1);

            int lgZoneIndex = lgIndex >> ElevationRegion.RegionToSectorIndexBitShift;
            int lgIndexRemainder = lgIndex & (ElevationRegion.RegionSectorDimension - 1);

            ElevationSectorDescription elevationSectorDeo;
            short elevation;

            elevationSectorDeo = this.SectorDescriptions[ltZoneIndex, lgZoneIndex];

            // Caches the last zone looked up on this instance, so repeated queries within one zone
            // skip the description lookup and array dispatch.
            if (this._psectorDescriptionBitCountIndex != ltZoneIndex || this._sectorDescriptionIndex != lgZoneIndex)
            {
                ElevationRegion.cacheMissSectorDescriptionIndex++;
                // Zero, Four and Eight select their own arrays; every other BitCount value,
                // including any unexpected byte read from the stream, falls through to the 16-bit
                // array.
                if (elevationSectorDeo.BitCount == ElevationSector.BitCount.Four)
                {
                    ElevationSector.Sector_4_Bits sector = this.sector4BitsArray[elevationSectorDeo.SectorIndex];
                    this._elevationSector = sector;
                    elevation = sector.GetElevation(ltIndexRemainder, lgIndexRemainder, this.elevationData);
                }
                else if (elevationSectorDeo.BitCount == ElevationSector.BitCount.Eight)
                {
                    ElevationSector.Sector_8_Bits sector = this.sector8BitsArray[elevationSectorDeo.SectorIndex];
                    this._elevationSector = sector;
                    elevation = sector.GetElevation(ltIndexRemainder, lgIndexRemainder, this.elevationData);
                }
                else if (elevationSectorDeo.BitCount == ElevationSector.BitCount.Zero)
                {
                    ElevationSector.Sector_0_Bits sector = this.sector0BitsArray[elevationSectorDeo.SectorIndex];
                    this._elevationSector = sector;
                    // A zero-bit sector returns its ConstantElevation without reading
                    // elevationData.
                    elevation = sector.ConstantElevation;
                }
                else
                {
                    ElevationSector.Sector_16_Bits sector = this.sector16BitsArray[elevationSectorDeo.SectorIndex];
                    this._elevationSector = sector;
                    elevation = sector.GetElevation(ltIndexRemainder, lgIndexRemainder, this.elevationData);
                }

                // Recorded only after the sector is chosen, so a throw above leaves the previous
                // cache entry intact.
                this._psectorDescriptionBitCountIndex = ltZoneIndex;
                this._sectorDescriptionIndex = lgZoneIndex;
            }
            else
            {
                // Hit path calls the cached sector through the ISector interface using only the
                // offsets within the zone.
                ElevationRegion.cacheHitSectorDescriptionIndex++;
                return this._elevationSector.GetElevation(
                    ltIndexRemainder, lgIndexRemainder,
                    this.elevationData);
            }


            return elevation;
        }
        public int GetSizeInBytes()
        {
            // Returns 0 until Deserialize has filled elevationData, so a freshly constructed
            // region reports no size.
            if (this.elevationData == null)
            {
                return 0;
            }

            // Sums the elevation buffer plus each sector array's length times a fixed per-element
            // byte size.
            return (this.elevationData.Length +
                    this.sector16BitsArray.Length * 8 +
                    this.sector8BitsArray.Length * 12 +
                    this.sector4BitsArray.Length * 12 +
                    this.sector0BitsArray.Length * 4);
        }
    }

    /// <summary>
    /// Structure describes the metadata to interpret the sector of values in an ElevationSector instance.
    /// </summary>
    public struct ElevationSectorDescription
    {
        /// <summary>
        /// Selects which of the region's four sector arrays SectorIndex points into.
        /// </summary>
        public ElevationSector.BitCount BitCount;
        public ushort SectorIndex;

        public ElevationSectorDescription(ElevationSector.BitCount bitCount, ushort sectorIndex)
        {
            this.BitCount = bitCount;
            this.SectorIndex = sectorIndex;
        }

        public override string ToString()
        {
            return "[ElevationSectorDescription BitCount: " + this.BitCount + ", SectorIndex: " +
                   this.SectorIndex + "]";
        }
    }
}
