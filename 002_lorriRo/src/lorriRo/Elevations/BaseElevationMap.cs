using System;

using static lorriRo.IntegerFloats;

namespace lorriRo.Elevations
{
    /// <summary>
    /// This is the base class for the GTOPO30 database classes which is currently used as 
    /// the base class for all elevation data. All data accessed by other classes 
    /// through this class uses radian latitude and longitude values.
    /// </summary>
    public abstract class BaseElevationMap : IElevationMap
    {
        public readonly Object DataLock = new Object();

        public abstract Int32 GetCurrentMemoryUsageInBytes();

        protected BaseElevationMap(
                Int32 levelOfDetail,
                Boolean isFiltered)
        {
            this.LevelOfDetail = levelOfDetail;
            this.IsFiltered = isFiltered;
            // Each level of detail doubles the coordinate base units per sample. For example,
            // level 2 gives a shift of 13 + 2 = 15, which is 32768 base units per sample. Later
            // code relies on this being a single shift, so spacing is always a power of two.
            this.CoordinateBaseUnitBitShiftsToSampleIndex = BaseCoordinateBaseUnitBitShiftsToSampleIndex + levelOfDetail;
            this.CoordinateBaseUnitsPerSampleSpacing = 1 << this.CoordinateBaseUnitBitShiftsToSampleIndex;
        }

        /// <summary>
        /// Sets the coverage area and the sample array size of this database and
        /// derives the sample spacing and coordinate bounds from them.
        /// </summary>
        /// <param name="fullCoverageArea">
        /// The area covered by the database.
        /// </param>
        /// <param name="sampleArraySize">
        /// The number of samples along latitude and longitude.
        /// </param>
        protected virtual void SetAreaAndArraySize(
                GeoRect fullCoverageArea,
                GeoAreaArraySize sampleArraySize,
                Boolean addHalfSampleOffset)
        {
            this._databaseCoverageAreaSampleArraySize = sampleArraySize;
            this._databaseCoverageLtDimension = sampleArraySize.LatitudeDimension;
            this._databaseCoverageLgDimension = sampleArraySize.LongitudeDimension;

            // This is the sample count along each axis expressed in base units. For example, 10752
            // << 13 = 88080384. Large dimensions combined with a high level of detail can overflow
            // Int32.
            this._MaxLtBaseUnits = this._databaseCoverageLtDimension << this.CoordinateBaseUnitBitShiftsToSampleIndex;
            this._MaxLgBaseUnits = this._databaseCoverageLgDimension << this.CoordinateBaseUnitBitShiftsToSampleIndex;

            // Determine sample spacing (i.e. -
            // what is the step for each successive sample)
            GeoCoordinate sampleSpacing =
                    BaseElevationMap.FindSampleSpacing(fullCoverageArea, this._databaseCoverageAreaSampleArraySize);
            this.HeightSampleSpacing = sampleSpacing;

            // Save these values as Coordinates
            Int32 ltDiscreteLatitude = Coordinate1.FromRadians(sampleSpacing.Latitude) .BaseUnits;
            Int32 ltDiscreteLongitude = Coordinate1.FromRadians(sampleSpacing.Longitude).BaseUnits;

            // The spacing derived from the coverage area, converted from radians to base units,
            // must equal the fixed power-of-two spacing implied by the level of detail. Latitude
            // and longitude spacing must also match each other. Otherwise sample indexing by bit
            // shift would not line up with the actual data.
            if (ltDiscreteLatitude != ltDiscreteLongitude
                    || ltDiscreteLatitude != this.SampleSpacing.Latitude.BaseUnits)
            {
                // At level of detail 5 a mismatch is only logged as a warning, and the database is
                // not flagged.
                if (this.LevelOfDetail == 5)
                {
                    Log.Warn("BaseElevationMap.SetAreaAndArraySize at LOD 5.");
                }
                else
                {
                    Log.Critical(
                            "Conversion error in BaseElevationMap GTOPO30 latitude sample value. Round-trip conversion is bad.",
                                this.SampleSpacing.Latitude.BaseUnits,
                                ltDiscreteLatitude);

                    // The corrupt flag is saved straight away so that it persists beyond this
                    // session. Processing continues with the mismatched spacing anyway.
                    AppContext.DisplayState.IsGeographicDatabaseCorrupted = true;

                    AppContext.DisplayState.Save();
                }
            }

            // This creates a half-sample "delta"
            this._halfHeightSampleSpacing = new GeoCoordinate(
                            ((0.5) * sampleSpacing.Latitude),
                            ((0.5) * sampleSpacing.Longitude));

            // Half a sample is kept in both radians and base units, so callers can offset to
            // sample centres in either unit without converting again.
            this._halfSampleSpacing = Coordinate.FromRadians(
                            this._halfHeightSampleSpacing.Latitude,
                            this._halfHeightSampleSpacing.Longitude);

            // Reciprocals are computed once so lookups can multiply instead of divide. A zero
            // spacing, from an empty coverage span, gives infinity here.
            this._heightSampleSpacingInverseLatitude = 1.0 / sampleSpacing.Latitude;
            this._heightSampleSpacingInverseLongitude = 1.0 / sampleSpacing.Longitude;

            this.DatabaseCoverageArea =
                    fullCoverageArea;

            // Bounds are stored both as radians, in DatabaseCoverageArea, and as base units, for
            // integer range checks during lookups.
            Coordinate minCoordinate =
                    Coordinate.FromRadians(fullCoverageArea.MinCoordinate.Latitude, fullCoverageArea.MinCoordinate.Longitude);

            Coordinate maxCoordinate =
                    Coordinate.FromRadians(fullCoverageArea.MaxCoordinate.Latitude, fullCoverageArea.MaxCoordinate.Longitude);

            this._databaseCoverageArea =
                    new GeoRectangle(minCoordinate, maxCoordinate);

            this._MinCoordLtBaseUnits = minCoordinate.Latitude.BaseUnits;
            this._MaxCoordLtBaseUnits = maxCoordinate.Latitude.BaseUnits;
            this._MinCoordLgBaseUnits = minCoordinate.Longitude.BaseUnits;
            this._MaxCoordLgBaseUnits = maxCoordinate.Longitude.BaseUnits;
        }

        /// <summary>
        /// Gets the increment from one sample point to another.
        /// </summary>
        /// <param name="coverageArea">
        /// The geographic database coverage area as a rectangle.
        /// </param>
        /// <param name="sampleArraySize">
        /// The geographic database coverage area dimensions.
        /// </param>
        public static GeoCoordinate FindSampleSpacing(
                GeoRect           coverageArea, 
                GeoAreaArraySize sampleArraySize)
        {
            GeoCoordinate coverageSpan = coverageArea.Span;
            // Spacing is span divided by sample count, not by count minus one, so each sample
            // covers one cell. A zero dimension gives infinite or NaN spacing.
            return (new GeoCoordinate(
                    (coverageSpan.Latitude / sampleArraySize.LatitudeDimension),
                    (coverageSpan.Longitude / sampleArraySize.LongitudeDimension)));
        }

        /// <summary>
        /// Gets or sets the height sample spacing as a geographic coordinate.
        /// </summary>
        public GeoCoordinate HeightSampleSpacing
        {
            get;
            private set;
        }

        public Coordinate SampleSpacing
        {
            get
            {
                // This is derived only from the level of detail, never from the coverage area.
                // SetAreaAndArraySize checks the area-based spacing against it.
                return Coordinate.FromBaseUnits(this.CoordinateBaseUnitsPerSampleSpacing, this.CoordinateBaseUnitsPerSampleSpacing);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this object is in a loading state.
        /// </summary>
        public Boolean IsLoadingScope
        {
            get;
            protected set;
        }

        public Int32 CoordinateBaseUnitBitShiftsToSampleIndex;
        public Int32 CoordinateBaseUnitsPerSampleSpacing;

        public const Int32 BaseCoordinateBaseUnitBitShiftsToSampleIndex = 13;
        public const Int32 BaseCoordinateBaseUnitsPerSampleIndex = 1 << BaseCoordinateBaseUnitBitShiftsToSampleIndex;

        protected Coordinate _halfSampleSpacing;
        protected GeoCoordinate _halfHeightSampleSpacing
        {
            get;
            private set;
        }

        protected Double _heightSampleSpacingInverseLatitude;
        protected Double _heightSampleSpacingInverseLongitude;

        public abstract Altitude GetElevation(Coordinate coord);

        /// <summary>
        /// Gets or sets the geographic rectangle of region to be covered which
        /// was specified by the geographic database user.
        /// </summary>
        public GeoRect DatabaseCoverageArea
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the level of detail of this object as an integer.
        /// </summary>
        public Int32 LevelOfDetail
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets a value indicating whether this elevation data was filtered
        /// as it loaded.
        /// </summary>
        public Boolean IsFiltered
        {
            get;
            protected set;
        }

        protected GeoRectangle _databaseCoverageArea;

        protected GeoAreaArraySize _databaseCoverageAreaSampleArraySize;

        /// <summary>
        /// These initial values stay in effect until SetAreaAndArraySize overwrites them.
        /// </summary>
        protected Int32 _MinCoordLtBaseUnits = BaseCoordinateBaseUnitsPerSampleIndex;
        protected Int32 _MaxLtBaseUnits;

        protected Int32 _MinCoordLgBaseUnits = -353902592;
        protected Int32 _MaxLgBaseUnits;

        protected Int32 _MaxCoordLtBaseUnits = 176168960;
        protected Int32 _MaxCoordLgBaseUnits = -1581056;

        protected Int32 _databaseCoverageLtDimension = 10752;
        protected Int32 _databaseCoverageLgDimension = 21504;
    }
}
