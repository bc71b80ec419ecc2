/*
 * Serves terrain elevations from a per-level-of-detail file of 256-by-256-sample regions, reading
 * each region from disk only when a lookup first touches it. LoadFromDisk and Enable read the file
 * header: the coverage rectangle, the sample array size, then one Int32 file offset per region.
 * They trim the coverage to whole regions and set up a two-level cache, in which superRegions
 * holds scopes and each scope holds a square block of region slots. Point, line, grid and
 * threshold queries turn coordinates into sample indices from the coverage minimum and go through
 * GetElevationAtIndex or GetElevationSample, which find or load the region and zero out-of-range
 * heights. Most public queries run under DataLock, which also wraps each region load, and
 * CleanCache evicts regions whose timestamp is older than a threshold.
 */
using System;
using System.IO;
using System.Threading;

using static lorriRo.Map;

namespace lorriRo.Elevations
{
	public class ElevationMap : BaseElevationMap, IElevationMap, lorriRo.Data.IFileResourceUser
	{
        public static bool DataCorruptionDetected = false;

        private static string _DataFolder;
        /// <summary>
        /// Builds the elevation folder path from Constants.StaticDataDir on first use and caches
        /// it, so later changes to StaticDataDir are not seen.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                if (_DataFolder == null)
                {
                    // The exception thrown here is caught at once, so its only effect is the
                    // logged error; the path below is still built and cached.
                    try
                    {
                        if (Constants.StaticDataDir == null)
                        {
                            throw new Exception("static cache folder has not been specified in constants");
                        };
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Resources folder not found. Please open " + Constants.CURRENT_CONFIG_FILEPATH + " and check the value for resources_dir. Add it if it doesnt exist.", exc);
                    }
                    _DataFolder = Constants.StaticDataDir + @"Elevation files\";
                }
                return _DataFolder;
            }
        }
        public static Altitude RequiredElevationResolution = Altitude.FromFeet(50);

		private FileStream _DataFile;
		private BinaryReader _DataFile_BinaryReader;
		private int _ScopeSizeLog;
		private int _ScopeSize;
		private int _ScopeSizeMask;
		private int _ScopeCountLat;
		private int _ScopeCountLon;
		private int _ScopeIndexShift;
		/// <summary>
		/// superRegions is indexed by scope row and column; superRegionFileOffsets is indexed by
		/// global region row and column and gives that region's byte offset in the data file.
		/// </summary>
		internal ElevationSuperRegion[,] superRegions;
		internal int[,] superRegionFileOffsets;
		private GeoAreaArraySize _DataScopesArraySize;


		/// <summary>
		/// Indexed by level of detail: log2 of regions per scope side, so levels 0 to 3 give scopes
		/// of 8, 4, 2 and 1 regions per side and levels 4 to 6 give 1.
		/// </summary>
		private static int[] _ScopeLevelSizeLogs = { 3, 2, 1, 0, 0, 0, 0 };
		/// <summary>
		/// Indexed by level of detail and used as a plain count of scope rows, not a power of two;
		/// the constructor doubles it for columns, so level 4 gives a 4-by-8 scope array.
		/// </summary>
		private static int[] _ScopeLevelGeoAreaSizeLogs = { 8, 8, 8, 8, 4, 2, 1 };


		/// <summary>
		/// Running totals added to on each region load and replaced by CleanCache with a recount of
		/// the surviving regions.
		/// </summary>
		private ByteCount _TotalBytesLoaded = new ByteCount();
		private int _TotalRegionsLoadedInScope = 0;
		/// <summary>
		/// Result of the last GetElevationAtIndex call, returned again when the next call lands on
		/// the same sample.
		/// </summary>
		private Altitude _TerrainElevation;

		public GeoAreaArraySize FullCoverageRegionArraySize
		{
			get { return _DataScopesArraySize; }
			private set { _DataScopesArraySize = value; }
		}



		#region Performance Tracking
        /// <summary>
        /// Counts CreateElevationRegion calls across all maps, including calls that find the region
        /// already loaded.
        /// </summary>
        public static int LoadRegionCount = 0;
        #endregion




		/// <summary>
		/// Region found by the last slow-path lookup; the fast path in GetElevationAtIndex reads
		/// from it without going through superRegions.
		/// </summary>
		private ElevationRegion _CurrentRegionData;

        /// <summary>
        /// Static diagnostics shared by all maps, counting slow-path lookups, same-sample hits and
        /// same-region hits in GetElevationAtIndex.
        /// </summary>
        static int _scopeLoadCount = 0;
        static int _scopeSpeedupCount = 0;
        static int _regionSpeedupCount = 0;
		#region Construction

		/// <summary>
		/// Private; instances come from LoadFromDisk, which then reads the header to size the
		/// coverage and the caches.
		/// </summary>
		private ElevationMap(int levelOfDetail, bool isFiltered)
			: base(levelOfDetail, isFiltered)
		{
			_ScopeSizeLog = _ScopeLevelSizeLogs[levelOfDetail];

			// Scope side in regions, and the mask that picks a region's slot inside its scope; log
			// 3 gives size 8 and mask 7.
			_ScopeSize = 1 << _ScopeSizeLog;
			_ScopeSizeMask = _ScopeSize - 1;

			_ScopeCountLat = _ScopeLevelGeoAreaSizeLogs[levelOfDetail];
			_ScopeCountLon = 2 * _ScopeCountLat;
			// Shifting a sample index right by 8 gives its global region, and by this shift gives
			// its scope. At level 0 the shift is 11, so sample 5000 is in scope 2 and global
			// region 19, which is slot 3 (19 & 7), at relative sample 136.
			_ScopeIndexShift = 8 + _ScopeSizeLog;
		}

		#endregion

		/// <summary>
		/// Unregisters this map from its shared FileResource and swallows any exception; the open
		/// stream is not closed here.
		/// </summary>
		public void Dispose()
		{
			try
			{
                if (DataFile != null)
                {
				    DataFile.RemoveUser(this);
                }
			} catch
			{}
		}

        public override string ToString()
        {
            // A LevelOfDetail of 0 prints as "(null)".
            return "Elevation Map["
                + "Level: " + (LevelOfDetail == 0 ? "(null)" : LevelOfDetail.ToString())
                + ", IsFiltered: " + (IsFiltered ? "true" : "false")
                + ", Area: " + DatabaseCoverageArea + "]";
        }

		#region GetElevation
        public ByteCount TotalBytesLoaded
        {
            get
            {
                return _TotalBytesLoaded;
            }
        }
        public int TotalRegionsLoaded
        {
            get
            {
                return _TotalRegionsLoadedInScope;
            }
            private set
            {
                _TotalRegionsLoadedInScope = value;
            }
        }
        
		/// <summary>
		/// Memo of the last sample index pair (r2dLat, r2dHigh) and the last scope and slot; the
		/// int.MinValue start guarantees the first lookup misses.
		/// </summary>
		private int r2dLat = int.MinValue;
		private int r2dHigh = int.MinValue;
		private int _lastScopeX = int.MinValue;
		private int _lastScopeY = int.MinValue;
		private int _lastRegionXIndex = int.MinValue;
		private int _lastRegionYIndex = int.MinValue;

		/// <summary>
		/// Under DataLock, clears every region slot whose creationTime is earlier than
		/// timeThreshold and keeps the scope objects. It then replaces the byte and region totals
		/// with a recount of the regions that remain.
		/// </summary>
		public ByteCount CleanCache(Time timeThreshold)
		{
			#region Clean up old regions

            ByteCount bytesLoaded = new ByteCount();
            int regionsLoaded = 0;
            Lock.Execute(this.DataLock, "ElevationMap.CleanCache", delegate
			{
				for (int scopeX = 0; scopeX < _ScopeCountLat; scopeX++)
				{
					for (int scopeY = 0; scopeY < _ScopeCountLon; scopeY++)
					{
                        ElevationSuperRegion elevationSuperRegion = superRegions[scopeX, scopeY];

                        if (elevationSuperRegion != null)
                        {
                            ElevationRegion[,] regions = elevationSuperRegion.Regions;

                            for (int regionX = 0; regionX < _ScopeSize; regionX++)
                            {
                                for (int regionY = 0; regionY < _ScopeSize; regionY++)
                                {
                                    // Get the region and validate
                                    ElevationRegion region = regions[regionX, regionY];
                                    if (region != null)
                                    {
                                        // drop regions created before the threshold
                                        if (region.creationTime < timeThreshold)
                                        {
                                            // The next lookup in this region reloads it from the
                                            // file through CreateElevationRegion.
                                            regions[regionX, regionY] = null;
                                        }
                                        else
                                        {
                                            regionsLoaded++;
                                            bytesLoaded.Bytes += region.elevationData.Length;
                                        }
                                    }
                                }
                            }
                        }
					}
				}
			});

            this._TotalBytesLoaded = bytesLoaded;
            this.TotalRegionsLoaded = regionsLoaded;

			#endregion

			return TotalBytesLoaded;
		}


        /// <summary>
        /// Uses the same bounds check as GetElevation_NoLock and takes no lock. Heights above 30000
        /// ft become 0, the rest round up to a multiple of 16 ft, and a result below -1400 ft
        /// becomes 0.
        /// </summary>
        public Altitude GetElevation_NoLock_16(Coordinate coord)
        {
            int ltBaseUnits = coord.Latitude.BaseUnits - _MinCoordLtBaseUnits;
            int lgBaseUnits = coord.Longitude.BaseUnits - _MinCoordLgBaseUnits;
            // Offsets are taken from the coverage minimum, so a negative offset or one at or past
            // the stored extent lies outside the data; the rate-limited warning is logged and zero
            // returned.
            if (ltBaseUnits < 0 || lgBaseUnits < 0 || ltBaseUnits >= _MaxLtBaseUnits || lgBaseUnits >= _MaxLgBaseUnits)
            {
                Log.WarnLimited("Unable to access elevation at: {0} Max ELV bu: {1}, {2}. Troubleshooting: LOD: {3}, Filtered: {4}", coord, _MaxLtBaseUnits, _MaxLgBaseUnits, LevelOfDetail, IsFiltered);
                return Altitude.Zero;
            }
            Altitude elevation = GetElevationAtIndex(ltBaseUnits, lgBaseUnits);
            if (elevation.Feet > 30000)
            {
                elevation = Altitude.FromFeet(0);
            }
            // Adding 15 before clearing the low four bits rounds up: 100 ft gives 115 >> 4 = 7,
            // then 7 << 4 = 112 ft, while 96 stays 96.
            elevation.Feet = ((elevation.Feet + 15) >> 4) << 4;
            if (elevation.Feet < -1400)
            {
                elevation = Altitude.FromFeet(0);
            }
            return elevation;
        }
        /// <summary>
        /// Turns the coordinate into base-unit offsets from the coverage minimum, returns zero
        /// outside the coverage, and otherwise reads the nearest stored sample without taking
        /// DataLock.
        /// </summary>
        public Altitude GetElevation_NoLock(Coordinate coord)
        {
            int latBaseUnits = coord.Latitude.BaseUnits - _MinCoordLtBaseUnits;
            int lonBaseUnits = coord.Longitude.BaseUnits - _MinCoordLgBaseUnits;
            if (latBaseUnits < 0 || lonBaseUnits < 0 || latBaseUnits >= _MaxLtBaseUnits || lonBaseUnits >= _MaxLgBaseUnits)
            {
                Log.WarnLimited("Unable to access elevation at: {0} Max ELV bu: {1}, {2}. Troubleshooting: LOD: {3}, Filtered: {4}", coord, _MaxLtBaseUnits, _MaxLgBaseUnits, LevelOfDetail, IsFiltered);
                return Altitude.Zero;
            }
            return GetElevationAtIndex(latBaseUnits, lonBaseUnits);
        }

        /// <summary>
        /// Runs GetElevation_NoLock inside DataLock and passes the result out through a captured
        /// local.
        /// </summary>
        public override Altitude GetElevation(Coordinate coord)
        {
            Altitude returnValue = Altitude.Zero;
            Lock.Execute(this.DataLock, "ElevationMap.GetElevation", delegate
            {
                returnValue = this.GetElevation_NoLock(coord);
            });
            return returnValue;
        }
        public Altitude GetElevation_16(Coordinate coord)
        {
            Altitude returnValue = Altitude.Zero;
            Lock.Execute(this.DataLock, "ElevationMap.GetElevation", delegate
            {
                returnValue = this.GetElevation_NoLock_16(coord);
            });
            return returnValue;
        }

        /// <summary>
        /// Nearest-sample lookup on base-unit offsets with two memo levels. The same sample returns
        /// the previous result, and the same region reads straight from _CurrentRegionData.
        /// Otherwise it finds or creates the scope, loads the region or refreshes its creationTime,
        /// and zeroes heights outside -399 to 32000 ft.
        /// </summary>
        internal Altitude GetElevationAtIndex(int latBaseUnits, int lonBaseUnits)
        {
            // Dropping the low CoordinateBaseUnitBitShiftsToSampleIndex bits maps every base unit
            // within one sample spacing to the same sample index.
            int sampleLat = latBaseUnits >> CoordinateBaseUnitBitShiftsToSampleIndex;
            int sampleLon = lonBaseUnits >> CoordinateBaseUnitBitShiftsToSampleIndex;

            // These memo fields are plain instance fields written on every call; the locked
            // wrappers are what serialise access to them.
            if (sampleLat == r2dLat && sampleLon == r2dHigh)
            {
                _scopeSpeedupCount++;
                return _TerrainElevation;
            }
            r2dLat = sampleLat;
            r2dHigh = sampleLon;
            #region Get a copy of the prospective regions
            // regionX and regionY pick the scope, and the masked values pick the slot inside it;
            // see _ScopeIndexShift for a worked example.
            int regionX = sampleLat >> _ScopeIndexShift;
            int regionY = sampleLon >> _ScopeIndexShift;
            int regionXIndex = sampleLat >> 8 & _ScopeSizeMask;
            int regionYIndex = sampleLon >> 8 & _ScopeSizeMask;

            short elevationFeet;
            // The same scope and slot means the same 256-by-256 region, so only the low eight bits
            // of each index are needed.
            if (regionXIndex == _lastRegionXIndex
                && regionYIndex == _lastRegionYIndex
                && regionX == _lastScopeX
                && regionY == _lastScopeY)
            {
                _regionSpeedupCount++;
                elevationFeet = _CurrentRegionData.GetElevationAtRelativeIndex(sampleLat & 0xff, sampleLon & 0xff);
            }
            else
            {
                // validate input dimensions
                if (regionX >= 8 || regionY >= 16)
                {
                    return Altitude.Zero;
                }
                // Records the new scope and slot so the next lookup in this region takes the fast
                // path.
                _scopeLoadCount++;
                _lastRegionXIndex = regionXIndex;
                _lastRegionYIndex = regionYIndex;
                _lastScopeX = regionX;
                _lastScopeY = regionY;

                // Scopes are created empty on first touch, and their regions fill in one at a
                // time.
                ElevationSuperRegion regionScope = superRegions[regionX, regionY];
                if (regionScope == null)
                {
                    regionScope = new ElevationSuperRegion(_ScopeSizeLog);
                    superRegions[regionX, regionY] = regionScope;
                }

                _CurrentRegionData = regionScope.Regions[regionXIndex, regionYIndex];
                if (_CurrentRegionData == null)
                {
                    _CurrentRegionData = CreateElevationRegion(regionScope, sampleLat, sampleLon);
                }
                else
                {
                    // Reusing a region refreshes its timestamp so CleanCache keeps it; fast-path
                    // reads do not refresh it.
                    _CurrentRegionData.creationTime = Time.ApplicationTime;
                }
                elevationFeet = _CurrentRegionData.GetElevationAtRelativeIndex(sampleLat & 0xff, sampleLon & 0xff);
            }

            #endregion

            // Readings outside -399 to 32000 ft are reported as zero.
            if (elevationFeet < -399 || elevationFeet > 32000)
            {
                elevationFeet = 0;
            }
            _TerrainElevation = Altitude.FromFeet(elevationFeet);

            return _TerrainElevation;
        }

		
		/// <summary>
		/// Samples numPoints evenly spaced points from coord1 to coord2 inclusive, reusing
		/// elevations when it is long enough. It returns false without touching the array when the
		/// two ends' bounding rectangle lies outside the coverage. Errors while sampling are
		/// logged, and the method still returns true.
		/// </summary>
		public bool GetLinearProfile(Coordinate coord1, Coordinate coord2, int numPoints, ref Altitude[] elevations)
		{
			GeoRectangle areaOfProfile = new GeoRectangle(new Coordinate[] { coord1, coord2 });
			bool isDatabaseOK = _databaseCoverageArea.Encloses(areaOfProfile);
			
			if (!isDatabaseOK) return false;
			if (elevations == null || elevations.Length < numPoints)
			{
				elevations = new Altitude[numPoints];
			}
			Altitude[] profile = elevations;
			Lock.Execute(this.DataLock, "ElevationMap.GetLinearProfile", delegate
			{
				try
				{
					int lonSpan = coord2.Longitude.BaseUnits - coord1.Longitude.BaseUnits;
					int latSpan = coord2.Latitude.BaseUnits - coord1.Latitude.BaseUnits;
					// With n points there are n - 1 gaps, so 5 points step a quarter of the span
					// each; a single point reads only index 0, which is coord1.
					double stepFraction = numPoints > 1 ? 1d / (numPoints - 1) : 1d;

					IntegerFloats.Scalar4 lonStep = new IntegerFloats.Scalar4();
					lonStep.Value = lonSpan * stepFraction;
					IntegerFloats.Scalar4 latStep = new IntegerFloats.Scalar4();
					latStep.Value = latSpan * stepFraction;

					int latStart = coord1.Latitude.BaseUnits - _MinCoordLtBaseUnits;
					int lonStart = coord1.Longitude.BaseUnits - _MinCoordLgBaseUnits;

					for (int index = 0; index < numPoints; index++)
					{
						// The product is shifted right by 4, so the step's _Units carries four
						// fractional bits and the fraction is dropped only after multiplying by
						// the index.
						int latBaseUnits = latStart + ((index * latStep._Units) >> 4);
						int lonBaseUnits = lonStart + ((index * lonStep._Units) >> 4);
						profile[index] = this.GetElevationAtIndex(latBaseUnits, lonBaseUnits);
					}
				}
				catch (Exception exc)
				{
					Log.Error("Unable to build the linear elevation profile from {0} to {1} with {2} points", coord1, coord2, numPoints, exc);
				}
			});
			return true;
		}
		/// <summary>
		/// Snaps area outward to whole sample spacings and picks a grid size, writing it back
		/// through gridDimensions only when it changes. If the requested size exceeds the snapped
		/// counts by a little in both directions, the maximum corner grows to match it exactly.
		/// Otherwise the area is padded by equal samples on every side.
		/// </summary>
		public GeoRectangle AlignAreaToSampleGrid(GeoRectangle area, ref GeoAreaArraySize gridDimensions)
		{
			int scopeShift = CoordinateBaseUnitBitShiftsToSampleIndex;
			// Shifting right then left clears the low bits, flooring the minimum corner onto the
			// sample grid.
			Coordinate minCoord = Coordinate.FromBaseUnits(
				(area.MinCoordinate.Latitude.BaseUnits >> scopeShift) << scopeShift,
				(area.MinCoordinate.Longitude.BaseUnits >> scopeShift) << scopeShift);
			// Adding one spacing less one before clearing the bits rounds the maximum corner up,
			// so the snapped area still covers the input.
			Coordinate maxCoord = Coordinate.FromBaseUnits(
				(area.MaxCoordinate.Latitude.BaseUnits + CoordinateBaseUnitsPerSampleSpacing - 1 >> scopeShift )<< scopeShift,
				(area.MaxCoordinate.Longitude.BaseUnits + CoordinateBaseUnitsPerSampleSpacing - 1 >> scopeShift) << scopeShift);
			
			int rows = (maxCoord.Latitude.BaseUnits - minCoord.Latitude.BaseUnits) >> scopeShift;
			int columns = (maxCoord.Longitude.BaseUnits - minCoord.Longitude.BaseUnits) >> scopeShift;
			int adjustRows = gridDimensions.LatitudeDimension - rows;
			int adjustColumns = gridDimensions.LongitudeDimension - columns;

            // The tolerance is 2 plus one per 64 columns, plus any excess of the shift over 14,
            // rounded up to a multiple of 4. For example, 100 columns at shift 12 gives 3, which
            // rounds to 4.
            int extraSizeRequiredPerScope = 2 + (columns >> 6);

            int extraShift = scopeShift - 14;
            if (extraShift > 0)
            {
                extraSizeRequiredPerScope += extraShift;
            }
            extraSizeRequiredPerScope = ((extraSizeRequiredPerScope + 3) >> 2) << 2;

			if (!(adjustRows == 0 && adjustColumns == 0))
			{
				// Both requested dimensions must exceed the snapped counts by less than the
				// tolerance. A shortfall, an exact match in one direction, or a large gap goes to
				// the padding branch.
				if (adjustRows > 0 
					&& adjustRows < extraSizeRequiredPerScope
					&& adjustColumns > 0 
					&& adjustColumns < extraSizeRequiredPerScope)
				{
					maxCoord.Latitude.BaseUnits += adjustRows * CoordinateBaseUnitsPerSampleSpacing;
					maxCoord.Longitude.BaseUnits += adjustColumns * CoordinateBaseUnitsPerSampleSpacing;
					rows = gridDimensions.LatitudeDimension;
					columns = gridDimensions.LongitudeDimension;
				}
				else
				{
					// Pads a quarter of the tolerance at each edge; a tolerance of 4 adds 1 sample
					// per side and 2 to both counts.
					int adjust = extraSizeRequiredPerScope >> 2;
					int doubleAdjust = (adjust * 2);
					rows += doubleAdjust;
					columns += doubleAdjust;
					minCoord.Latitude.BaseUnits -= adjust * CoordinateBaseUnitsPerSampleSpacing;
					minCoord.Longitude.BaseUnits -= adjust * CoordinateBaseUnitsPerSampleSpacing;
					maxCoord.Latitude.BaseUnits += adjust * CoordinateBaseUnitsPerSampleSpacing;
					maxCoord.Longitude.BaseUnits += +adjust * CoordinateBaseUnitsPerSampleSpacing;
				}
			}

			GeoRectangle tmpArea = new GeoRectangle(minCoord, maxCoord);

			// Small grids are grown by whole multiples of their snapped counts until both counts
			// reach 40. For example, 10 rows and 12 columns become 40 and 48, and the returned
			// area stays as it was.
			if (rows < 16 || columns < 16)
			{
				int baseRows = rows;
				int baseColumns = columns;
				while (rows < 40 || columns < 40)
				{
					rows += baseRows;
					columns += baseColumns;
				}
			}
			if (rows != gridDimensions.LatitudeDimension || columns != gridDimensions.LongitudeDimension)
			{
				gridDimensions = new GeoAreaArraySize(rows, columns);
			}

			return tmpArea;
		}

		/// <summary>
		/// Crops an area that lies outside the coverage, or comes with a grid under 2 by 2, to the
		/// coverage, then snaps it with AlignAreaToSampleGrid and fills elevations through
		/// GetAreaProfile. A snapped area equal to lastArea returns true at once and leaves
		/// elevations as they were.
		/// </summary>
		public bool GetAreaProfileSamples(
			ref GeoRectangle area,
			GeoRectangle lastArea,
			ref GeoAreaArraySize gridDimensions,
			ref short[,] elevations)
		{
			bool isDatabaseOK = _databaseCoverageArea.Encloses(area);
			if (!isDatabaseOK
				|| gridDimensions.LatitudeDimension < 2
				|| gridDimensions.LongitudeDimension < 2)
			{
				// A failed crop ends the call with false before any sampling.
				if (!area.CropTo(_databaseCoverageArea))
				{
                    return false;
				}
			}
			area = AlignAreaToSampleGrid(area, ref gridDimensions);
			if (area.IsEqualTo(lastArea)) return true;
			return GetAreaProfile(ref area, gridDimensions, ref elevations);
		}

		/// <summary>
		/// Fills a LatitudeDimension-by-LongitudeDimension grid of heights in feet over profArea,
		/// reallocating elevations unless its shape matches exactly. It returns false without
		/// sampling when profArea is outside the coverage or either dimension is below 2.
		/// </summary>
		public bool GetAreaProfile(
			ref GeoRectangle profArea,
			GeoAreaArraySize gridDimensions,
			ref short[,] elevations)
		{
			bool isDatabaseOK = _databaseCoverageArea.Encloses(profArea);
			if (!isDatabaseOK) return false;
			if (gridDimensions.LatitudeDimension < 2 || gridDimensions.LongitudeDimension < 2) return false;
			if (elevations == null || elevations.GetLength(0) != gridDimensions.LatitudeDimension || elevations.GetLength(1) != gridDimensions.LongitudeDimension)
			{
				elevations = new short[gridDimensions.LatitudeDimension, gridDimensions.LongitudeDimension];
			}

            GeoRectangle area = profArea;
            short[,] profile = elevations;
            Lock.Execute(this.DataLock, "ElevationMap.GetAreaProfile", delegate
            {
                Coordinate1 lonSpan = Coordinate1.FromBaseUnits(area.MaxCoordinate.Longitude.BaseUnits - area.MinCoordinate.Longitude.BaseUnits);
                Coordinate1 latSpan = Coordinate1.FromBaseUnits(area.MaxCoordinate.Latitude.BaseUnits - area.MinCoordinate.Latitude.BaseUnits);

                IntegerFloats.Scalar4 latStep = new IntegerFloats.Scalar4();
                // Dividing by the count, not the count minus one, puts row 0 on the minimum edge
                // and the last row one step short of the maximum; a span of 1000 over 10 rows ends
                // at 900.
                latStep.Value = latSpan.BaseUnits / gridDimensions.LatitudeDimension;
                IntegerFloats.Scalar4 lonStep = new IntegerFloats.Scalar4();
                lonStep.Value = lonSpan.BaseUnits / gridDimensions.LongitudeDimension;

                int latStart = area.MinCoordinate.Latitude.BaseUnits - _MinCoordLtBaseUnits;
                int lonStart = area.MinCoordinate.Longitude.BaseUnits - _MinCoordLgBaseUnits;

                for (int row = 0; row < gridDimensions.LatitudeDimension; row++)
                {
                    for (int column = 0; column < gridDimensions.LongitudeDimension; column++)
                    {
                        int latBaseUnits = latStart + ((row * latStep._Units) >> 4);
                        int lonBaseUnits = lonStart + ((column * lonStep._Units) >> 4);
                        Altitude elevation = this.GetElevationAtIndex(latBaseUnits, lonBaseUnits);
                        profile[row, column] = (short)elevation._Feet;
                    }
                }
            });
			return true;
		}

		/// <summary>
		/// Samples a grid like GetAreaProfile but stores a three-way rating instead of a height.
		/// The array is reallocated only when smaller than the grid, so a larger one keeps its old
		/// entries beyond the written rows and columns.
		/// </summary>
		public bool GetAreaProfileThresholds(
			GeoRectangle area,
            Altitude lowThreshold, Altitude highThreshold,
			GeoAreaArraySize gridDimensions,
			ref ElevationRating[,] elevationRatings)
		{
			bool isDatabaseOK = _databaseCoverageArea.Encloses(area);
			if (!isDatabaseOK) return false;
			if (elevationRatings == null
				|| elevationRatings.GetLength(0) < gridDimensions.LatitudeDimension
				|| elevationRatings.GetLength(1) < gridDimensions.LongitudeDimension)
			{
				elevationRatings = new ElevationRating[gridDimensions.LatitudeDimension, gridDimensions.LongitudeDimension];
			}


            ElevationRating[,] ratings = elevationRatings;
            Lock.Execute(this.DataLock, "ElevationMap.GetAreaProfileThresholds", delegate
            {
                Coordinate1 lonSpan = Coordinate1.FromBaseUnits(area.MaxCoordinate.Longitude.BaseUnits - area.MinCoordinate.Longitude.BaseUnits);
                Coordinate1 latSpan = Coordinate1.FromBaseUnits(area.MaxCoordinate.Latitude.BaseUnits - area.MinCoordinate.Latitude.BaseUnits);

                IntegerFloats.Scalar4 latStep = new IntegerFloats.Scalar4();
                // Dividing by the count minus one puts the first and last rows on the area's
                // edges; a span of 900 over 10 rows steps 100 and ends exactly at the maximum.
                latStep.Value = latSpan.BaseUnits / (gridDimensions.LatitudeDimension - 1);
                IntegerFloats.Scalar4 lonStep = new IntegerFloats.Scalar4();
                lonStep.Value = lonSpan.BaseUnits / (gridDimensions.LongitudeDimension - 1);

                int latStart = area.MinCoordinate.Latitude.BaseUnits - _MinCoordLtBaseUnits;
                int lonStart = area.MinCoordinate.Longitude.BaseUnits - _MinCoordLgBaseUnits;
                int lowFeet = lowThreshold.Feet;
                int highFeet = highThreshold.Feet;

                for (int row = 0; row < gridDimensions.LatitudeDimension; row++)
                {
                    for (int column = 0; column < gridDimensions.LongitudeDimension; column++)
                    {
                        int latBaseUnits = latStart + ((row * latStep._Units) >> 4);
                        int lonBaseUnits = lonStart + ((column * lonStep._Units) >> 4);
                        int elevationFeet = this.GetElevationAtIndex(latBaseUnits, lonBaseUnits)._Feet;

                        ElevationRating rating;
                        // The low threshold itself rates Low and the high threshold itself rates
                        // High; with 1000 and 3000 ft, 1000 is Low, 2999 Medium and 3000 High.
                        if (elevationFeet <= lowFeet)
                        {
                            rating = ElevationRating.Low;
                        }
                        else if (elevationFeet < highFeet)
                        {
                            rating = ElevationRating.Medium;
                        }
                        else
                        {
                            rating = ElevationRating.High;
                        }
                        ratings[row, column] = rating;
                    }
                }
            });
			return true;
		}
		#endregion

		/// <summary>
		/// Level 2 gives ScopesLod2.array.
		/// </summary>
		public static string GetSavedFilename(int levelOfDetail, bool isFiltered)
		{
			return "ScopesLod" + levelOfDetail + ".array";
		}

		#region Interpolation

		/// <summary>
		/// Interpolated height rounded up to a multiple of 16 ft, the same way as in
		/// GetElevation_NoLock_16.
		/// </summary>
		public Altitude GetInterpolatedElevation_16(Coordinate coord)
		{
			Altitude elevation = GetInterpolatedElevation(coord);
			elevation.Feet = ((elevation.Feet + 15) >> 4) << 4;
			return elevation;
		}

		/// <summary>
		/// Bilinearly interpolates the four samples around coord, working in radians. Unlike the
		/// nearest-sample lookups it takes no lock, does no coverage check and reads through
		/// GetElevationSample instead of the memoised GetElevationAtIndex.
		/// </summary>
		public Altitude GetInterpolatedElevation(Coordinate coord)
		{
			// Subtracting half a spacing and scaling by the inverse spacing gives a fractional
			// sample index; its integer part names the lower-left neighbour, and the fraction
			// weights the next sample.
			double latIndex = (coord.Latitude.Radians - DatabaseCoverageArea.MinCoordinate.Latitude - _halfHeightSampleSpacing.Latitude) * _heightSampleSpacingInverseLatitude;
			double lonIndex = (coord.Longitude.Radians - DatabaseCoverageArea.MinCoordinate.Longitude - _halfHeightSampleSpacing.Longitude) * _heightSampleSpacingInverseLongitude;
			int latSample = (int)latIndex;
			int lonSample = (int)lonIndex;
			double latFraction = latIndex - latSample;
			double lonFraction = lonIndex - lonSample;

			float lowerLeft = GetElevationSample(latSample, lonSample);
			float lowerRight = GetElevationSample(latSample, lonSample + 1);
			float upperLeft = GetElevationSample(latSample + 1, lonSample);
			float upperRight = GetElevationSample(latSample + 1, lonSample + 1);

			// Blends along longitude within each row, then along latitude. Corners 100 and 200
			// (lower) and 300 and 400 (upper), with fractions 0.5 and 0.25, give 150 and 350, then
			// 0.75*150 + 0.25*350 = 200 ft.
			double upper = (1d - lonFraction) * upperLeft + lonFraction * upperRight;
			double lower = (1d - lonFraction) * lowerLeft + lonFraction * lowerRight;
			return Altitude.FromFeet((int)((1d - latFraction) * lower + latFraction * upper));
		}

		/// <summary>
		/// Reads one stored sample by absolute index, creating the scope and loading the region if
		/// missing, or refreshing the region's timestamp if present. It returns 0 when the scope
		/// lies past row 7 or column 15, and for heights above 30000 ft or below -1400 ft.
		/// </summary>
		private short GetElevationSample(int latSampleIndex, int lonSampleIndex)
		{
			int scopeX = latSampleIndex >> _ScopeIndexShift;
			int scopeY = lonSampleIndex >> _ScopeIndexShift;
			if (scopeX >= 8 || scopeY >= 16)
			{
				return 0;
			}

			ElevationSuperRegion regionScope = superRegions[scopeX, scopeY];
			if (regionScope == null)
			{
				regionScope = new ElevationSuperRegion(_ScopeSizeLog);
				superRegions[scopeX, scopeY] = regionScope;
			}

			int regionXIndex = latSampleIndex >> 8 & _ScopeSizeMask;
			int regionYIndex = lonSampleIndex >> 8 & _ScopeSizeMask;
			ElevationRegion elevationRegion = regionScope.Regions[regionXIndex, regionYIndex];
			if (elevationRegion == null)
			{
				elevationRegion = CreateElevationRegion(regionScope, latSampleIndex, lonSampleIndex);
			}
			else
			{
				elevationRegion.creationTime = Time.ApplicationTime;
			}

			GeoCoordIndex gIndex = new GeoCoordIndex(latSampleIndex & 0xff, lonSampleIndex & 0xff);
			short elevationFeet = elevationRegion.GetElevationAtRelativeIndex(gIndex);
			if (elevationFeet > 30000 || elevationFeet < -1400)
			{
				elevationFeet = 0;
			}
			return elevationFeet;
		}

		#endregion

		/// <summary>
		/// After the base class stores the coverage and sample counts, trims both to whole
		/// 256-sample regions and repeats the base call if anything was trimmed. It then allocates
		/// the empty scope array and the region offset table that LoadFile_FromDisk_NoLock fills.
		/// </summary>
		protected override void SetAreaAndArraySize(GeoRect fullCoverageArea, GeoAreaArraySize sampleArraySize, bool addHalfSampleOffset)
		{
			base.SetAreaAndArraySize(fullCoverageArea, sampleArraySize, addHalfSampleOffset);

			int latDimension = sampleArraySize.LatitudeDimension;
			int lonDimension = sampleArraySize.LongitudeDimension;
			// For example, 1000 latitude samples give 3 whole regions and 232 leftover samples,
			// which the trim below drops.
			int regionRows = latDimension >> 8;
			int regionColumns = lonDimension >> 8;
			int latRemainder = latDimension - (regionRows << 8);
			int lonRemainder = lonDimension - (regionColumns << 8);

			if (latRemainder > 0 || lonRemainder > 0)
			{
				int alignedLatDimension = regionRows << 8;
				int alignedLonDimension = regionColumns << 8;
				double latExtent = alignedLatDimension * HeightSampleSpacing.Latitude;
				double lonExtent = alignedLonDimension * HeightSampleSpacing.Longitude;
				sampleArraySize = new GeoAreaArraySize(alignedLatDimension, alignedLonDimension);
				GeoCoordinate extent = new GeoCoordinate(latExtent, lonExtent);
				// The new maximum is the minimum plus the aligned sample count times the spacing,
				// 768 latitude samples in the example above.
				GeoCoordinate alignedMaxCoordinate = fullCoverageArea.MinCoordinate + extent;
				Log.Warn("Elevation coverage area is not a whole number of regions, max coordinate {0} trimmed to {1}", fullCoverageArea.MaxCoordinate, alignedMaxCoordinate);
				fullCoverageArea.MaxCoordinate = alignedMaxCoordinate;
				base.SetAreaAndArraySize(fullCoverageArea, sampleArraySize, addHalfSampleOffset);
			}

			// Replacing superRegions discards every region already loaded into this map.
			superRegions = new ElevationSuperRegion[_ScopeCountLat, _ScopeCountLon];
			FullCoverageRegionArraySize = new GeoAreaArraySize(regionRows, regionColumns);
			superRegionFileOffsets = new int[regionRows, regionColumns];
		}

		/// <summary>
		/// Loads the region holding the given sample into its slot in superRegion, under DataLock.
		/// The slot is checked again inside the lock, and an existing region is returned as is.
		/// Otherwise the region is read from its file offset, timestamped and added to the totals.
		/// </summary>
		private ElevationRegion CreateElevationRegion(ElevationSuperRegion superRegion, int latSampleIndex, int lonSampleIndex)
		{
			LoadRegionCount++;
			int regionKeyX = latSampleIndex >> 8;
			int regionKeyY = lonSampleIndex >> 8;
			int superRegionRowIndex = regionKeyX & _ScopeSizeMask;
			int superRegionColumnIndex = regionKeyY & _ScopeSizeMask;
			ElevationRegion region = null;

			Lock.Execute(this.DataLock, "ElevationMap.CreateElevationRegion", delegate
			{
				region = superRegion.Regions[superRegionRowIndex, superRegionColumnIndex];
				if (region != null)
				{
					return;
				}

				// IsLoadingScope is true only during the read and is reset in finally even if
				// deserialisation throws.
				this.IsLoadingScope = true;
				try
				{
					region = new ElevationRegion(this, regionKeyX, regionKeyY);
					int fileOffset = 0;
					try
					{
						// Offsets are keyed by global region, not by slot; a key outside the table
						// falls back to the first region's offset.
						fileOffset = superRegionFileOffsets[regionKeyX, regionKeyY];
					}
					catch (Exception)
					{
						fileOffset = superRegionFileOffsets[0, 0];
					}
					// The seek and the read share one stream and reader, so they stay together
					// inside DataLock so that no other load moves the position between them.
					_DataFile.Seek((long)fileOffset, SeekOrigin.Begin);

					region.Deserialize(_DataFile_BinaryReader);
					superRegion.Regions[superRegionRowIndex, superRegionColumnIndex] = region;
					region.creationTime = Time.ApplicationTime;
					TotalRegionsLoaded = TotalRegionsLoaded + 1;
					_TotalBytesLoaded.Bytes += region.elevationData.Length;
				}
				finally
				{
					this.IsLoadingScope = false;
				}
			});

			return region;
		}

		#region IDataFileManager Members

		/// <summary>
		/// Shared file resource with this map registered as a user; it is created on the first load
		/// and released in Dispose.
		/// </summary>
		public lorriRo.Data.FileResource DataFile;

		/// <summary>
		/// Closes and drops the reader and the file stream, swallowing errors; cached regions are
		/// left alone.
		/// </summary>
		private void LoadIndexArray_NoLock()
		{
            try
            {
                if (_DataFile_BinaryReader != null)
			    {
				    _DataFile_BinaryReader.Close();
				    _DataFile_BinaryReader = null;
			    }
                if (_DataFile != null)
			    {
				    _DataFile.Close();
				    _DataFile.Dispose();
                    _DataFile = null;
                }
            }
            catch { }
		}

		public void OnResourceUpdated()
		{
		}

		#endregion



		
        public bool IsEnabled
        {
            get { return _DataFile != null; }
        }
		/// <summary>
		/// Does nothing if the file is already open; otherwise it reopens the file and rereads the
		/// header, which reallocates superRegions.
		/// </summary>
		public void Enable()
		{
			if (this._DataFile != null)
			{
				return;
			}
			LoadFile_FromDisk_NoLock();
		}
		/// <summary>
		/// Closes the stream; regions already in memory stay in superRegions.
		/// </summary>
		public void Disable()
		{
			LoadIndexArray_NoLock();
		}

        static bool? localFileFound = null;
		/// <summary>
		/// Closes any open stream, gets the FileResource on first use, and, if the file exists,
		/// reads the coverage rectangle, the sample array size and the offset table in that order.
		/// It returns false, with no stream open, when the file is missing.
		/// </summary>
		private bool LoadFile_FromDisk_NoLock()
		{
			LoadIndexArray_NoLock();
			if (DataFile == null)
			{
				string filepath = ElevationMap.DataFolder + GetSavedFilename(this.LevelOfDetail, IsFiltered);
				DataFile = lorriRo.Data.FileResource.GetOrCreateFileResource(filepath, this);
			}

            if (Utilities.Paths.FileExists(DataFile.Filepath))
            {
			    this._DataFile = File.OpenRead(DataFile.Filepath);
                this._DataFile_BinaryReader = new BinaryReader(this._DataFile);

                // read coverage area and sample array size
                GeoRect coverageArea = Serialization.Rectangle.Read(_DataFile_BinaryReader);
                GeoAreaArraySize sampleArraySize = Serialization.ArraySize.Read(_DataFile_BinaryReader);
                // This must run before the offset loop, because it trims the coverage and
                // allocates superRegionFileOffsets at the size the loop reads.
                SetAreaAndArraySize(coverageArea, sampleArraySize, false);

                // read file offsets of each scope
                for (int latIndex = 0; latIndex < FullCoverageRegionArraySize.LatitudeDimension; latIndex++)
                {
                    // Offsets are read latitude-major, one Int32 per region, for the trimmed
                    // region count.
                    for (int lonIndex = 0; lonIndex < FullCoverageRegionArraySize.LongitudeDimension; lonIndex++)
                    {
                        int offset = this._DataFile_BinaryReader.ReadInt32();
                        superRegionFileOffsets[latIndex, lonIndex] = offset;
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
		}

		#region Loading / Creation

		/// <summary>
		/// Initialises Constants first when StaticDataDir is still null, then checks DataFolder for
		/// this level's file and records the answer in localFileFound.
		/// </summary>
		public static bool DoesDataFileExist(int levelOfDetail, bool isFiltered)
		{
            if (Constants.StaticDataDir == null)
            {
                Log.WarnLimited("Not initializing elevation map");
                Constants.Initialize();
            }

            string path = ElevationMap.DataFolder + GetSavedFilename(levelOfDetail, isFiltered);
			if (!Utilities.Paths.FileExists(path))
			{
                Log.WarnLimited("Elevation map file does not exist: {0} isFiltered: {1} at path {2}", levelOfDetail, isFiltered, path);
                localFileFound = false;
				return localFileFound.Value;
			}
			localFileFound = true;
			return localFileFound.Value;
		}

        /// <summary>
        /// Returns null when the file is missing at either check. On success the file stays open
        /// for on-demand region loads.
        /// </summary>
        public static ElevationMap LoadFromDisk(int levelOfDetail, bool isFiltered)
        {
            #region Determine if the source data exists

            bool isElevationDataOnDisk = ElevationMap.DoesDataFileExist(levelOfDetail, isFiltered);
            if (!isElevationDataOnDisk)
            {
                Log.WarnLimited("Unable to load elevation map on disk for level");
                return null;
            }

            #endregion

            ElevationMap newMap = new ElevationMap(levelOfDetail, isFiltered);
            if (!newMap.LoadFile_FromDisk_NoLock())
            {
                newMap.Dispose();
                return null;
            }
            return newMap;
        }


        public override int GetCurrentMemoryUsageInBytes()
        {
            int[] defunctArray;
            return GetCurrentScopeSizeInBytes(out defunctArray);
        }
        /// <summary>
        /// Reports a fixed 64 bytes plus GetSizeInBytes for every loaded region across all scopes
        /// and slots; before the header is read the total is just 64.
        /// </summary>
        public int GetCurrentScopeSizeInBytes(out int[] sectorTypeCounts)
        {
            sectorTypeCounts = new int[4];
            int bytes = 64;

            if (superRegions == null)
            {
                return bytes;
            }

            for (
                int lowLatScope = superRegions.GetLowerBound(0),
                highLatScope = superRegions.GetUpperBound(0);
                lowLatScope <= highLatScope;
                lowLatScope++)
            {
                for (
                    int lowLonScope = superRegions.GetLowerBound(1),
                    highLonScope = superRegions.GetUpperBound(1);
                    lowLonScope <= highLonScope;
                    lowLonScope++)
                {
                    ElevationSuperRegion elevationSuperRegion = superRegions[lowLatScope, lowLonScope];
                    if (elevationSuperRegion != null)
                    {
                        ElevationRegion[,] elevationRegionRow = elevationSuperRegion.Regions;

                        for (
                        int negLatScope = elevationRegionRow.GetLowerBound(0),
                            posLatScope = elevationRegionRow.GetUpperBound(0);
                        negLatScope <= posLatScope;
                        negLatScope++)
                        {
                            for (
                                int negLonScope = elevationRegionRow.GetLowerBound(1),
                                    posLonScope = elevationRegionRow.GetUpperBound(1);
                                negLonScope <= posLonScope;
                                negLonScope++)
                            {
                                ElevationRegion elevationRegion = elevationRegionRow[negLatScope, negLonScope];
                                if (elevationRegion != null)
                                {
                                    bytes += elevationRegion.GetSizeInBytes();
                                }
                            }
                        }
                    }
                }
            }

            return bytes;
        }
        #endregion
    }

}
