/*
 * Provides a read-only spatial index over items stored in a repository file. The file header
 * supplies the format, area and settings; the sector headers are read later into a top Sector, and
 * queries walk that sector tree to collect items. Create opens the file (small files can be copied
 * into memory), reads the header and turns the area into a power-of-two square with a derived leaf
 * size. Searches by rectangle, point, box or line run under DataLock, record their area with the
 * nested Cache, and pass results through the optional Filter. Cache uses those recorded areas to
 * keep some loaded sectors and unload the rest. Failures set IsCorrupt, which makes searches
 * return empty lists until the repository is loaded again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace lorriRo.Data
{
    public class SectorTree<T> : IDisposable, IHasByteSize, ISpatialDatabase<T>, IFileResourceUser, SectorTreeRegistry.ISectorTreeDiagnostics
        where T : IDisposable, IHasByteSize, IHasBoundingRegion
    {
        /// <summary>
        /// The rectangle Search marks the tree corrupt after this many failures in a row, counting
        /// back to the last success. A single success resets the count.
        /// </summary>
        private const int MaxErrorsBeforeReporting = 3;

        /// <summary>
        /// Guards the loaded sector data. The searches, Disable and the Cache clean and clear
        /// operations each take this lock, so unloading never runs in the middle of a search.
        /// </summary>
        public readonly object DataLock = new object();

        /// <summary>
        /// Read from the file header and then pushed into the item serializer and any data
        /// serializer, so both decode the rest of the file in that format.
        /// </summary>
        public ushort SerializationFormat;

        private bool _useMemoryStream;
        /// <summary>
        /// Stream offset just past the file header, where the sector headers begin. PrepareForUse
        /// seeks back here because the reader may have moved since loading.
        /// </summary>
        private long _headersStreamPosition;
        private FileStream _fileStream;
        private MemoryStream _memoryStream;
        /// <summary>
        /// Holds the whole file when it is small enough to read from memory, and backs
        /// _memoryStream for the tree's lifetime.
        /// </summary>
        private byte[] _fileBytes;
        /// <summary>
        /// Item count of the previous search, used to size a new result list: a previous count of
        /// 20 gives capacity 40, and a count of 5 falls back to 32.
        /// </summary>
        private int _lastSearchItemCount;
        private int _consecutiveErrorCount;
        private Sector<T>.SearchStatistics _lastSearchStatistics;
        private Cache _cache;
        private bool _isActive = true;

        private string _name;

        public string Name
        {
            get { return _name; }
            private set
            {
                _name = value;
            }
        }

        private GeoRectangle _boundingArea;

        public GeoRectangle BoundingArea
        {
            get { return _boundingArea; }
            // A negative size or an over-wide longitude is logged and marks the tree corrupt. The
            // value is still stored, so later code sees the bad area rather than the old one.
            private set
            {
                var size2 = value.GetSize();
                if (size2.Latitude.BaseUnits < 0 || size2.Longitude.BaseUnits < 0 || size2.Longitude.BaseUnits > 353894400)
                {
                    Log.Error("Bounding area size error", _boundingArea, value, this);
                    IsCorrupt = true;
                }
                _boundingArea = value;
            }
        }

        public int MaxDepth { get { return Settings.MaxTreeDepth; } }

        private byte _fullSizeBaseUnitBitShifts;

        public byte FullSizeBaseUnitBitShifts
        {
            get { return _fullSizeBaseUnitBitShifts; }
            private set
            {
                _fullSizeBaseUnitBitShifts = value;
            }
        }

        private byte _leafSizeBaseUnitBitShifts;

        public byte LeafSizeBaseUnitBitShifts
        {
            get { return _leafSizeBaseUnitBitShifts; }
            private set
            {
                _leafSizeBaseUnitBitShifts = value;
            }
        }

        private Coordinate _leafSize;

        public Coordinate LeafSize
        {
            get { return _leafSize; }
            private set
            {
                _leafSize = value;
            }
        }

        public Sector<T> _topSector;

        public Sector<T> TopSector
        {
            get
            {
                // Reading the top sector loads the sector headers on first use. PrepareForUse
                // itself does nothing while the tree is disabled, so this can still return null.
                if (this._headers == null)
                {
                    PrepareForUse();
                }
                return _topSector;
            }
            set
            {
                _topSector = value;
            }
        }

        private Dictionary<ushort, DuplicateEntry> _duplicates;

        public Dictionary<ushort, DuplicateEntry> DuplicatesLoaded
        {
            get { return _duplicates; }
            internal set
            {
                _duplicates = value;
            }
        }

        private FileResource _masterResourceFile;

        public FileResource RepositoryFile
        {
            get { return _masterResourceFile; }
            private set
            {
                _masterResourceFile = value;
            }
        }

        private SectorTreeSettings _settings;

        public SectorTreeSettings Settings
        {
            get { return _settings; }
            private set
            {
                _settings = value;
            }
        }

        private IDataSerializer _dataSerializer;

        public IDataSerializer DataSerializer
        {
            get { return _dataSerializer; }
            private set
            {
                _dataSerializer = value;
            }
        }

        private Sector<T>.HeaderRecord[] _headers;

        public Sector<T>.HeaderRecord[] Headers
        {
            get
            {
                // Unlike TopSector, this getter checks IsEnabled first, so it does not try to
                // prepare a disabled tree and simply returns null.
                if (this._headers == null && this.IsEnabled)
                {
                    PrepareForUse();
                }
                return _headers;
            }
            private set
            {
                _headers = value;
            }
        }

        /// <summary>
        /// True only once the headers and the top sector are loaded, a reader is open, and no
        /// failure has been recorded.
        /// </summary>
        public bool IsReadyForUse
        {
            get
            {
                return _headers != null && _topSector != null && IsEnabled && !IsCorrupt;
            }
        }

        /// <summary>
        /// Reads the sector headers and builds the top sector. It uses a double-checked lock on the
        /// serializer, so concurrent callers load them once. IsEnabled guarantees that Serializer
        /// is non-null before the lock is taken.
        /// </summary>
        public void PrepareForUse()
        {
            Sector<T> topSector = null;

            if (_headers != null || !IsEnabled)
                return;

            lock (Serializer)
            {
                if (_headers != null || !IsEnabled)
                    return;

                // For a corrupt tree it installs an empty top sector and an empty header array.
                // Callers then get non-null objects, and the non-null headers stop any further
                // attempts to prepare.
                if (IsCorrupt)
                {
                    Log.Warn("Trying to prepare Sector Tree for use when it is corrupt?", this);
                    this.TopSector = new Sector<T>(null, 0, 0, Coordinate.Reference.DefaultLocation, 0);
                    _headers = new Sector<T>.HeaderRecord[0];
                    return;
                }
                try
                {
                    if (Serializer.Reader.BaseStream.Position != this._headersStreamPosition)
                    {
                        Serializer.Reader.BaseStream.Seek(this._headersStreamPosition, SeekOrigin.Begin);
                    }
                    var headers = Sector<T>.HeaderRecord.ReadHeaders(Serializer.Reader);
                    // If ReadHeaders gives null, _headers stays null and the next access to
                    // TopSector or Headers tries again.
                    if (headers != null)
                    {
                        // The first header record describes the top sector. It is deserialized
                        // with the full-size bit shift computed in CalculateTreeDimensions, so
                        // LoadRepository must have run first.
                        topSector = Sector<T>.Deserialize(null, this, headers[0], this.FullSizeBaseUnitBitShifts,
                            Coordinate.Null, false);
                        _headers = headers;
                        this.TopSector = topSector;
                    }
                }
                catch (Exception y)
                {
                    Log.Error("There was an exception trying to prepare Sector Tree for use, removing repository.", Name, y);
                    if (y is OverflowException)
                        Log.EncounteredOverflowException = Name;
                    if (AppState.MapEventRouter.MessageView != null)
                    {
                        AppState.MapEventRouter.MessageView.AddMessage(7, "Corrupted SectorTree " + Name);
                    }
                    // After this, searches return empty (but filtered) lists. Recovery needs
                    // LoadRepository, whose OpenRepositoryFile resets the flag.
                    IsCorrupt = true;
                }
            }
        }

        private ISerializer<T> _serializer;

        internal ISerializer<T> Serializer
        {
            get { return _serializer; }
            set
            {
                _serializer = value;
            }
        }

        private bool _isCorrupt;

        public bool IsCorrupt
        {
            get { return _isCorrupt; }
            private set
            {
                if (_isCorrupt != value)
                {
                    _isCorrupt = value;
                }
            }
        }

        public override string ToString()
        {
            if (this.IsCorrupt)
                return "SectorTree " + Name + " (Corrupt)";
            return "SectorTree " + Name + ", LoadedSectorCount=" + this.LoadedSectorCount + ", LoadedItemCount=" +
                   this.LoadedItemCount + ", LoadedDataKB = " + this.LoadedDataKB + " kB";
        }

        public int LoadedSectorCount
        {
            get { return this.TopSector == null ? 0 : this.TopSector.GetLoadedSectorCount(); }
        }
        public int LoadedItemCount
        {
            get { return this.TopSector == null ? 0 : this.TopSector.GetLoadedItemCount(); }
        }
        public long LoadedDataKB
        {
            // Loaded byte size in thousands, truncated: 2500 bytes reports as 2.
            get { return this.TopSector == null ? 0 : this.TopSector.GetLoadedContentByteSize(true, true) / 1000; }
        }

        /// <summary>
        /// Finds items near a line. It first gathers candidate sectors inside the line's bounding
        /// box grown by the allowed distance. It then takes parent sectors by content or by local
        /// mask, and tests each leaf sector's center against the line equation before reading its
        /// items.
        /// </summary>
        public void Search(MathUtil.DistanceFromLineCalculator dfl, ref List<T> bpItemsFound)
        {
            // Adjust the search area to be relative to the tree's minimum coordinate
            var startOrig = dfl.LineStart;
            var begin = Coordinate.FromBaseUnits(startOrig.Latitude.BaseUnits - Settings.MinCoordinate.Latitude.BaseUnits,
                startOrig.Longitude.BaseUnits - Settings.MinCoordinate.Longitude.BaseUnits);
            var endOrig = dfl.LineEnd;
            var end = Coordinate.FromBaseUnits(endOrig.Latitude.BaseUnits - Settings.MinCoordinate.Latitude.BaseUnits,
                endOrig.Longitude.BaseUnits - Settings.MinCoordinate.Longitude.BaseUnits);
            var lineArea = new GeoRectangle(begin, end);
            // The box is widened on every side by the allowed distance plus 0.71 of a leaf's
            // latitude size. With a maximum distance of 100 and a leaf latitude of 1000, each side
            // grows by 810.
            var maxDistance = dfl.MaxDistanceFromLine.BaseUnits + (int) (0.71 * LeafSize.Latitude.BaseUnits);
            lineArea.MinCoordinate.Latitude.BaseUnits -= maxDistance;
            lineArea.MaxCoordinate.Latitude.BaseUnits += maxDistance;
            lineArea.MinCoordinate.Longitude.BaseUnits -= maxDistance;
            lineArea.MaxCoordinate.Longitude.BaseUnits += maxDistance;
            // The same padding, expressed through the leaf bit shift. With a shift of 10 it adds
            // (int)(0.71*1024) = 727. The result is multiplied by the calculator's denominator so
            // that IsSectorWithinDistance can compare against the numerator without dividing.
            long maxDistanceInLeafUnits = dfl.MaxDistanceFromLine.BaseUnits + (int)(0.71 * (1 << this.LeafSizeBaseUnitBitShifts));
            long maxDistanceTimesDenominator = (long) (maxDistanceInLeafUnits*dfl.Denominator);

            if (bpItemsFound == null)
            {
                int capacity = this._lastSearchItemCount >= 16 ? this._lastSearchItemCount * 2 : 32;
                bpItemsFound = new List<T>(capacity);
            }

            // The list is copied to a local because a ref parameter cannot be captured by the
            // lambda below.
            var itemsFound = bpItemsFound;
            Lock.Execute(DataLock, "Search for items in " + Name, () =>
            {
                try
                {
                    itemsFound.Clear();
                    var search = new Sector<T>.SearchResult(itemsFound);
                    // A corrupt tree still clears the list and runs Filter, so callers always get
                    // a list that is empty apart from anything Filter adds.
                    if (IsCorrupt)
                    {
                        if (Filter != null)
                        {
                            Filter(itemsFound);
                        }
                        return;
                    }

                    // Records the padded, tree-local area, which CleanCache later uses to decide
                    // which sectors stay loaded.
                    _cache.RecordQuery(lineArea);

                    var sectorResults = new Sector<T>.SectorResults();

                    TopSector.GetSectors(MaxDepth, ref lineArea, this, sectorResults);

                    // Parent sectors that lie wholly inside the area contribute all of their
                    // content without a distance test.
                    foreach (var containingSector in sectorResults.FullParentSectorsFound)
                    {
                        containingSector.GetAllContent(search, this, false);
                    }
                    foreach (var containingSector in sectorResults.PartialParentSectorsFound)
                    {
                        // Parent sectors that only overlap the area search their own items,
                        // limited by the mask that GetSectors computed.
                        containingSector.Sector.SearchLocalItems(ref lineArea, search, this,
                                           containingSector.LocalSearchMask);
                    }
                    foreach (var leafSector in sectorResults.FullLeafSectorsFound)
                    {
                        // Check the distance agains the distance/angle calculator
                        if (this.IsSectorWithinDistance(ref dfl, leafSector, maxDistanceTimesDenominator))
                        {
                            leafSector.GetAllContent(search, this, true);
                        }
                    }
                    foreach (var leafSector in sectorResults.PartialLeafSectorsFound)
                    {
                        // Check the distance agains the distance/angle calculator
                        if (this.IsSectorWithinDistance(ref dfl, leafSector, maxDistanceTimesDenominator))
                        {
                            leafSector.Search(ref lineArea, search, this);
                        }
                    }
                    if (Filter != null)
                    {
                        Filter(itemsFound);
                    }
                    // Skipped when an exception is thrown, so a failed search leaves the previous
                    // count for sizing the next list.
                    this._lastSearchItemCount = itemsFound.Count;
                }
                catch (Exception y)
                {
                    Log.Error(StringTable.Lookup(219381), this, y);
                    // For an IOException whose message matches the looked-up text, the file is
                    // closed and reopened with Disable and then Enable. Other exceptions are only
                    // logged and leave whatever items were already collected.
                    if (y is IOException && y.Message.Contains(StringTable.Lookup(219947)))
                    {
                        Log.Warn(StringTable.Lookup(219960), this);
                        Disable();
                        Enable();
                    }
                }
            });
        }

        /// <summary>
        /// Evaluates |Slope*lon - lat + Offset| at the sector's center, measured from the bounding
        /// area's minimum. This is the line distance scaled by the calculator's denominator. With
        /// slope 2, center (lat 50, lon 30) and offset 10, the value is |60 - 50 + 10| = 20, which
        /// is accepted when the limit is at least 20.
        /// </summary>
        private bool IsSectorWithinDistance(ref MathUtil.DistanceFromLineCalculator distCalc, Sector<T> sector, long maxDistanceTimesDenominator)
        {
            Coordinate sectorOffsetCoordinate = sector.GetCenter(this.BoundingArea.MinCoordinate);

            long distanceTimesDenominator = (long)(distCalc.Slope * sectorOffsetCoordinate.Longitude.BaseUnits) -
                                     sectorOffsetCoordinate.Latitude.BaseUnits + distCalc.Offset;
            if (distanceTimesDenominator < 0)
                distanceTimesDenominator = -distanceTimesDenominator;
            
            return distanceTimesDenominator <= maxDistanceTimesDenominator;
        }

        /// <summary>
        /// A point search is a zero-size rectangle search.
        /// </summary>
        public void Search(Coordinate point, ref List<T> itemsFound)
        {
            var searchArea = new GeoRectangle(point, point);
            this.Search(searchArea, ref itemsFound);
        }

        /// <summary>
        /// Builds a box of plus or minus the distance on each axis. Point (100, 200) with distance
        /// (10, 20) becomes (90, 180)–(110, 220).
        /// </summary>
        public void Search(Coordinate point, Coordinate searchDistance, ref List<T> itemsFound)
        {
            var searchStart = new Coordinate(Coordinate1.FromBaseUnits(point.Latitude.BaseUnits - searchDistance.Latitude.BaseUnits), 
                Coordinate1.FromBaseUnits(point.Longitude.BaseUnits - searchDistance.Longitude.BaseUnits));
            var searchEnd = new Coordinate(Coordinate1.FromBaseUnits(point.Latitude.BaseUnits + searchDistance.Latitude.BaseUnits),
                Coordinate1.FromBaseUnits(point.Longitude.BaseUnits + searchDistance.Longitude.BaseUnits));
            var searchArea = new GeoRectangle(searchStart, searchEnd);
            Search(searchArea, ref itemsFound);
        }

        /// <summary>
        /// The main area search. It converts the area to tree-local coordinates, records it for the
        /// cache, and asks the top sector to collect matching items. Failures are counted, and the
        /// third consecutive one marks the tree corrupt.
        /// </summary>
        public void Search(GeoRectangle searchArea, ref List<T> items)
        {
            if (items == null)
            {
                int capacity = this._lastSearchItemCount >= 16 ? this._lastSearchItemCount * 2 : 32;
                items = new List<T>(capacity);
            }

            var foundItems = items;
            Lock.Execute(DataLock, "Search for items in " + this.Name, () =>
            {
                foundItems.Clear();
                if (IsCorrupt)
                {
                    if (Filter != null)
                    {
                        Filter(foundItems);
                    }
                    return;
                }

                var search = new Sector<T>.SearchResult(foundItems);
                var adjustedSearchArea = searchArea;
                GeoRectangle.AdjustAreaToLocalizedCoordinates(ref adjustedSearchArea, Settings.MinCoordinate);
                this._cache.RecordQuery(adjustedSearchArea);
                try
                {
                    TopSector.Search(ref adjustedSearchArea, search, this);

                    // Any successful search ends a failure streak, so only uninterrupted runs of
                    // errors reach the limit.
                    if (this._consecutiveErrorCount != 0)
                        this._consecutiveErrorCount = 0;
                }
                catch (Exception y)
                {
                    Log.Error("There was an unexpected exception searching", this.Name, y);
                    this._consecutiveErrorCount++;
                    if (this._consecutiveErrorCount >= MaxErrorsBeforeReporting)
                    {
                        this.IsCorrupt = true;
                        Log.Error("Search error condition is persisting, breaking out.", this.Name);

                        if (AppState.MapEventRouter.MessageView != null)
                            AppState.MapEventRouter.MessageView.AddMessage(7, "SectorTree search exception! See info.txt. " + this.Name);
                    }
                }

                // Runs after both success and failure, so a failed search records whatever items
                // were added before the exception.
                this._lastSearchItemCount = search.ItemsFound.Count;
                this._lastSearchStatistics = Sector<T>.SearchStats;

                if (Filter != null)
                {
                    Filter(foundItems);
                }
            });
        }
        /// <summary>
        /// Optional post-processing that every search applies to its results, including the empty
        /// results returned for a corrupt tree.
        /// </summary>
        public Action<List<T>> Filter {get; set;}

        public bool IsActive
        {
            get { return _isActive; }
            // Only a real change counts. It restarts the clean timer, so a change delays the next
            // scheduled cache clean by 5 to 7 seconds.
            set
            {
                if (_isActive == value)
                    return;
                _isActive = value;
                _cache.ResetCleanTimer();
            }
        }

        /// <summary>
        /// Does nothing once Dispose has released the cache.
        /// </summary>
        public void CleanCache(bool forced, int tickCount)
        {
            if (this._cache != null)
                this._cache.CleanCache(forced, tickCount);
        }

        /// <summary>
        /// Closes whichever stream is open and drops all references. The reader is cleared before
        /// Serializer is released because it is reached through it. Exceptions are swallowed, so
        /// the call, which the finalizer also makes, never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_fileStream != null)
                {
                    _fileStream.Close();
                    _fileStream.Dispose();
                }
                if (_memoryStream != null)
                {
                    _memoryStream.Close();
                    _memoryStream.Dispose();
                }
                _fileStream = null;
                Serializer.Reader = null;
                Serializer = null;
                Settings = null;
                TopSector = null;
                _memoryStream = null;
                _fileBytes = null;
                DataSerializer = null;
                DuplicatesLoaded = null;
                Filter = null;
                Headers = null;
                _cache = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A rough memory estimate: 100 bytes base, plus 100 per loaded sector, plus the loaded
        /// data. Ten sectors and 50 kB give 100 + 1000 + 50000 = 51100.
        /// </summary>
        long IHasByteSize.GetByteSize()
        {
            if (IsCorrupt)
                return 0;
            return 100 + LoadedSectorCount * 100 + LoadedDataKB * 1000;
        }

        public static SectorTree<T> CreateFromFile(string name, string repoFilepath, ISerializer<T> serializer, bool useMemoryStream)
        {
            return CreateFromFile(name, repoFilepath, serializer, useMemoryStream, null);
        }

        public static SectorTree<T> CreateFromFile(string name, string repoFilepath, ISerializer<T> serializer, bool useMemoryStream, IDataSerializer dataSerializer)
        {
            return Create(name, repoFilepath, serializer, useMemoryStream, dataSerializer);
        }

        /// <summary>
        /// Private so that instances only come from Create, which runs the loading steps in order.
        /// </summary>
        private SectorTree()
        {
        }

        /// <summary>
        /// Sets the data serializer and the memory-stream flag before Enable because loading reads
        /// both. OpenRepositoryFile checks the flag, and ReadFileHeader and LoadRepository use the
        /// data serializer.
        /// </summary>
        public static SectorTree<T> Create(string name, string repoFilepath, ISerializer<T> serializer, bool useMemoryStream, IDataSerializer dataSerializer)
        {
            var tree = new SectorTree<T>();
            tree.Initialize(name, repoFilepath, serializer);
            tree.DataSerializer = dataSerializer;
            tree._useMemoryStream = useMemoryStream;
            tree.Enable();
            return tree;
        }

        /// <summary>
        /// Registers this tree as the user of the repository file and starts with no duplicates and
        /// an empty cache.
        /// </summary>
        private void Initialize(string name, string repoFilepath, ISerializer<T> serializer)
        {
            Name = name;
            RepositoryFile = FileResource.GetOrCreateFileResource(repoFilepath, this);
            Serializer = serializer;
            DuplicatesLoaded = new Dictionary<ushort, DuplicateEntry>();
            _cache = new Cache(this);
        }

        /// <summary>
        /// Finds the smallest power of two, in multiples of the fixed constant, that covers the
        /// area's larger side. A ratio giving 20.3 rounds up to 21 shifts, and exactly 20.000000
        /// stays 20. It then makes the bounding area a square of that size from the minimum corner.
        /// The leaf side is the full side shifted right by twice MaxTreeDepth, so each level
        /// divides the side by 4.
        /// </summary>
        private void CalculateTreeDimensions(GeoRectangle area)
        {
            Coordinate size = area.GetSize();
            double largestSide = Math.Max(size.Latitude.Degrees, size.Longitude.Degrees);
            double baseUnitLog = Math.Log(5.086263020833333e-07);
            double sideLog = Math.Log(largestSide);
            double twoLog = Math.Log(2.0000000000001);
            // Rounding to six places lets a ratio that is a power of two within floating-point
            // error count as exact instead of being rounded up a whole step.
            double shifts = Math.Round((sideLog - baseUnitLog) / twoLog, 6);

            int fullSizeShifts = (int)shifts;
            if (shifts != fullSizeShifts)
                fullSizeShifts = (int)Math.Ceiling(shifts);
            FullSizeBaseUnitBitShifts = (byte)fullSizeShifts;

            int fullSize = 1 << fullSizeShifts;
            var maxCoordinate = new Coordinate(Coordinate1.FromBaseUnits(area.MinCoordinate.Latitude.BaseUnits + fullSize),
                Coordinate1.FromBaseUnits(area.MinCoordinate.Longitude.BaseUnits + fullSize));
            BoundingArea = new GeoRectangle(area.MinCoordinate, maxCoordinate);

            int depthShifts = 2 * Settings.MaxTreeDepth;
            size = BoundingArea.GetSize();
            var leafLatitude = Coordinate1.FromBaseUnits(size.Latitude.BaseUnits >> depthShifts);
            var leafLongitude = Coordinate1.FromBaseUnits(size.Longitude.BaseUnits >> depthShifts);
            LeafSize = new Coordinate(leafLatitude, leafLongitude);
            if (leafLatitude.BaseUnits < 0 || leafLatitude.BaseUnits > 98304000)
            {
                Log.Error(StringTable.Lookup(220766), this, size, leafLatitude, leafLongitude);
            }

            // Full shifts of 24 with a depth of 5 give 24 - 10 = 14, matching a leaf side of 2^14
            // base units.
            LeafSizeBaseUnitBitShifts = (byte)(FullSizeBaseUnitBitShifts - depthShifts);
        }

        private bool _isRepositoryFileMissing;

        public bool IsRepositoryFileMissing
        {
            get { return _isRepositoryFileMissing; }
            private set
            {
                _isRepositoryFileMissing = value;
            }
        }

        /// <summary>
        /// Runs DisableCore under DataLock so that no search is using the reader while it is
        /// closed.
        /// </summary>
        public void Disable()
        {
            Lock.Execute(DataLock, StringTable.Lookup(220914), DisableCore);
        }

        public void OnResourceUpdated()
        {
        }

        /// <summary>
        /// The tree counts as enabled exactly while the serializer has an open reader. DisableCore
        /// and Dispose clear that reader.
        /// </summary>
        public bool IsEnabled
        {
            get { return Serializer != null && Serializer.Reader != null; }
        }

        /// <summary>
        /// Loads the file header. During the first 60 seconds of application time it also loads the
        /// sector headers at once: directly on a background thread, otherwise on the next platform
        /// tick. After that, loading waits for the first access to TopSector.
        /// </summary>
        public void Enable()
        {
            LoadRepository();
            if (Time.ApplicationTime.Milliseconds >= 60000)
                return;

            if (AppState.IsBackgroundThread)
            {
                PrepareForUse();
                return;
            }
            Platform.Instance.ExecuteOnNextTick(PrepareForUse);
        }

        /// <summary>
        /// Opens the file, reads the file header, syncs serializer formats, remembers where the
        /// sector headers start and computes the tree dimensions. Any exception registers the file
        /// as corrupted, marks the tree corrupt and closes it.
        /// </summary>
        private void LoadRepository()
        {
            try
            {
                // A reload closes the existing file first. Disable marks the tree corrupt, but
                // OpenRepositoryFile resets the flag from whether the file exists.
                if (_fileStream != null)
                {
                    Disable();
                }

                OpenRepositoryFile();

                if (IsCorrupt)
                {
                    // Default settings are installed even on failure so that MaxDepth and other
                    // settings-based members still have values.
                    Settings = SectorTreeSettings.DefaultSingleResolution;
                    return;
                }

                if (!ReadFileHeader())
                {
                    if (RepositoryFile.Filepath.Contains(StringTable.Lookup(82878)))
                    {
                        if (RepositoryFile.FileExists())
                        {
                            Utilities.Paths.TryDeleteFile(RepositoryFile.Filepath);
                        }
                    }
                    else
                    {
                        FileResource.RegisterCorruptedResourceFile(RepositoryFile);
                    }
                    IsCorrupt = true;
                    return;
                }

                if (Serializer.SerializationFormat != SerializationFormat)
                {
                    Serializer.SerializationFormat = SerializationFormat;
                }
                if (DataSerializer != null)
                {
                    DataSerializer.SerializationFormat = SerializationFormat;
                }

                // Taken right after the header is read, which is where the sector headers begin.
                _headersStreamPosition = Serializer.Reader.BaseStream.Position;
                // Replaces the bounding area read from the header with the power-of-two square
                // derived from it.
                CalculateTreeDimensions(BoundingArea);
            }
            catch (Exception ex)
            {
                FileResource.RegisterCorruptedResourceFile(RepositoryFile);
                IsCorrupt = true;
                Disable();
                Log.Error(StringTable.Lookup(220869), this, RepositoryFile, ex);
            }
        }

        /// <summary>
        /// Sets IsCorrupt from whether the file exists, then opens it read-only and exclusive. When
        /// memory mode is on and the file is at most 200000 bytes, the whole file is read into
        /// memory and the file handle is closed. Otherwise the reader wraps the file stream
        /// directly.
        /// </summary>
        private void OpenRepositoryFile()
        {
            IsRepositoryFileMissing = !File.Exists(RepositoryFile.Filepath);
            IsCorrupt = IsRepositoryFileMissing;

            try
            {
                if (!IsCorrupt)
                {
                    _fileStream = new FileStream(RepositoryFile.Filepath, FileMode.Open, FileAccess.Read, FileShare.None, 1024);
                    const int maxMemoryStreamFileSize = 200000;

                    if (_useMemoryStream && _fileStream.Length <= maxMemoryStreamFileSize)
                    {
                        _fileBytes = Utilities.AllocateBytes(StringTable.Lookup(219392), _fileStream.Length);
                        _fileStream.Read(_fileBytes, 0, _fileBytes.Length);
                        _fileStream.Close();
                        _fileStream = null;
                        _memoryStream = new MemoryStream(_fileBytes);
                        Serializer.Reader = new BinaryReader(_memoryStream);
                        return;
                    }

                    Serializer.Reader = new BinaryReader(_fileStream);
                    Thread.Sleep(10);
                    if (IsCorrupt)
                    {
                        Log.Warn(StringTable.Lookup(219416), this);
                        IsCorrupt = false;
                    }
                    return;
                }

                if (IsRepositoryFileMissing)
                {
                    Log.WarnLimited(StringTable.Lookup(219476), RepositoryFile, this);
                }
                else
                {
                    Log.ErrorLimited(StringTable.Lookup(219526), RepositoryFile, this);
                }
            }
            catch (Exception ex)
            {
                IsCorrupt = true;
                FileResource.RegisterCorruptedResourceFile(RepositoryFile);
                Log.Error(StringTable.Lookup(219642), RepositoryFile, this, ex);
            }
        }

        ~SectorTree()
        {
            Dispose();
        }

        object SectorTreeRegistry.ISectorTreeDiagnostics.ContentSummary => "Check ToString()";
        object SectorTreeRegistry.ISectorTreeDiagnostics.LastSearchStatistics => "Check LastSearchStatistics";

        /// <summary>
        /// The header layout is a ushort format, then the bounding area, then the settings, then an
        /// optional data-serializer block. This order must match the writer, and the reader is left
        /// at the start of the sector headers.
        /// </summary>
        private bool ReadFileHeader()
        {
            SerializationFormat = Serializer.Reader.ReadUInt16();
            BoundingArea = GeoRectangle.Deserialize(Serializer.Reader);
            Settings = SectorTreeSettings.Deserialize(Serializer.Reader);
            if (Settings == null)
            {
                Settings = SectorTreeSettings.DefaultSingleResolution;
            }
            if (DataSerializer != null)
            {
                DataSerializer.Deserialize(Serializer.Reader);
            }
            return true;
        }

        /// <summary>
        /// Clearing Headers makes the next TopSector access try to prepare again. Closing the
        /// reader first makes that attempt return early while disabled. Clearing the cache unloads
        /// the sectors, and marking the tree corrupt makes searches return empty until it is loaded
        /// again.
        /// </summary>
        private void DisableCore()
        {
            try
            {
                Headers = null;
                if (Serializer.Reader != null)
                {
                    Serializer.Reader.Close();
                    Serializer.Reader.Dispose();
                    Serializer.Reader = null;
                }
                if (_fileStream != null)
                {
                    _fileStream.Close();
                    _fileStream.Dispose();
                }
                _fileStream = null;
            }
            catch (Exception ex)
            {
                Log.Error(StringTable.Lookup(219213), this, ex);
            }
            _cache.Clear();
            IsCorrupt = true;
        }

        /// <summary>
        /// Tracks recent query areas and, on each clean, keeps loaded only the sectors and
        /// duplicates that touch those areas.
        /// </summary>
        public class Cache
        {
            private SectorTree<T> _owner;
            private int _timeToClean = 0;
            private int _lastCacheInstruction;
            public int LastQueryTime { get { return _queryArea.QueryTick; } }

            /// <summary>
            /// Holds the 7 most recent queries. The extra slot allows an enqueue before the oldest
            /// entry is dropped.
            /// </summary>
            private Queue<CachedQuery> _cacheQueue = new Queue<CachedQuery>(MaxCacheAreaQueueSize + 1);
            private const int MaxCacheAreaQueueSize = 7;

            private CachedQuery _queryArea;

            /// <summary>
            /// Static in a nested generic class, so it is shared by every tree with the same item
            /// type. It holds the most recent query across all of them.
            /// </summary>
            private static CachedQuery LastQueryArea;
            public static int DormantTimeBeforeCacheClearing = 5; //seconds
            private GeoRectangle _lastSearchArea;

            public Cache(SectorTree<T> owner)
            {
                this._owner = owner;
            }

            public override string ToString()
            {
                return "Cache for " + _owner.Name + " with count=" + _lastCacheInstruction + " kB";
            }

            private bool OwnerIsActive { get { return _owner.IsActive; } }
            private Sector<T> OwnerTopSector { get { return _owner.TopSector; } }


            public int TimeToCleanCache {
                get { return _timeToClean; }
                private set { _timeToClean = value; }
            }

            /// <summary>
            /// A deadline of 0 means no timer has been set yet, so one is started. A remaining time
            /// larger than any fresh timer (which is at most 6999 ms) also counts as due, which
            /// covers the tick counter wrapping.
            /// </summary>
            public bool IsTimeToCleanCache(int currentTickCount)
            {
                if (this.TimeToCleanCache == 0)
                {
                    this.ResetCleanTimer();
                }

                int remainingTime = this.TimeToCleanCache - currentTickCount;

                if (remainingTime <= 0 || remainingTime > 99999)
                    return true;

                return false;
            }

            internal void ResetCleanTimer()
            {
                // Schedules the next clean 5 seconds plus up to 2 random seconds ahead, which
                // spreads out cleans for different trees.
                this.TimeToCleanCache = Environment.TickCount + 1000 * DormantTimeBeforeCacheClearing + new Random().Next(0, 2000);
            }

            /// <summary>
            /// Copies the owner's duplicates whose areas intersect the search area. Keys already
            /// present are skipped, so overlapping areas never add the same key twice.
            /// </summary>
            private void GetDuplicates(GeoRectangle searchArea, Dictionary<ushort, DuplicateEntry> dupesFound)
            {
                foreach (KeyValuePair<ushort, DuplicateEntry> kvp in _owner.DuplicatesLoaded)
                {
                    var area = searchArea.Intersects(kvp.Value.BoundingArea);
                    if (!area || dupesFound.ContainsKey(kvp.Key))
                        continue;

                    dupesFound.Add(kvp.Key, kvp.Value);
                }
            }


            public void Clear()
            {
                Lock.Execute(_owner.DataLock, "Clear cache", () =>
                {
                    // Clears the boundaries of the entire search area save some RAM. Called from _owner.Disable()
                    _queryArea.Area = GeoRectangle.Null;
                    _cacheQueue.Clear();

                    // OwnerTopSector goes through the TopSector getter, which may try to prepare
                    // the tree; while disabled that returns at once.
                    if (OwnerTopSector != null)
                    {
                        OwnerTopSector.Unload(true, null);
                    }

                    _lastCacheInstruction = 0;
                });
            }

            /// <summary>
            /// Marks the sectors to keep and unloads the rest. A forced clean, or an inactive
            /// owner, keeps only the current query area, and only when it overlaps the latest query
            /// from any tree. Otherwise, when the current area has moved away from the last one
            /// used, it keeps the map extent and queued areas that overlap the latest query.
            /// </summary>
            public void CleanCache(bool forced, int tickCount)
            {
                if (_owner.IsCorrupt || !forced && !this.IsTimeToCleanCache(tickCount))
                    return;

                Lock.Execute(_owner.DataLock, "CleanCache", () =>
                {
                    var newDuplicatesLoaded = new Dictionary<ushort, DuplicateEntry>(_owner.DuplicatesLoaded.Count);

                    if (this.OwnerIsActive || !_queryArea.Area.IsNull)
                    {
                        // Starts from everything unmarked, so any sector not re-marked below can
                        // be unloaded.
                        OwnerTopSector.MarkAllLoadedSectors(false);

                        int markedCount = 0;
                        var lastQuery = LastQueryArea;
                        bool unloadSectors = false;

                        if (!this.OwnerIsActive || forced)
                        {
                            _cacheQueue.Clear();
                            if (forced)
                            {
                                // A forced clean clears the current area before the overlap test
                                // below.
                                _queryArea.Area = default(GeoRectangle);
                            }

                            if (!_queryArea.Area.IsZeroSize() && _queryArea.Area.Intersects(lastQuery.Area))
                            {
                                GetDuplicates(_queryArea.Area, newDuplicatesLoaded);
                                markedCount += OwnerTopSector.MarkLoadedSectorsInArea(ref _queryArea.Area);
                            }
                            else
                            {
                                _queryArea.Area = GeoRectangle.Null;
                            }
                            unloadSectors = true;
                        }
                        else if (_cacheQueue.Count > 0 && !_queryArea.Area.Intersects(_lastSearchArea))
                        {
                            unloadSectors = true;
                            foreach (var area in CachedAreas())
                            {
                                if (!lastQuery.Area.Intersects(area)) continue;

                                GetDuplicates(area, newDuplicatesLoaded);
                                var searchArea = area;
                                markedCount += OwnerTopSector.MarkLoadedSectorsInArea(ref searchArea);
                            }

                            _lastSearchArea = _queryArea.Area;
                        }

                        // The top sector is always kept, even when no area marks it.
                        OwnerTopSector.KeepLoaded = true;
                        if (unloadSectors)
                        {
                            var itemsWithDuplicatesLoaded = new Dictionary<ushort, T>();
                            // Items that also belong to loaded duplicates are collected here,
                            // removed from the sector lists and then disposed.
                            OwnerTopSector.UnloadExpiredSectors(itemsWithDuplicatesLoaded);
                            if (itemsWithDuplicatesLoaded.Count > 0)
                            {
                                OwnerTopSector.RemoveLoadedDuplicatesFromList(itemsWithDuplicatesLoaded);
                                foreach (var item in itemsWithDuplicatesLoaded)
                                {
                                    var disposable = item.Value;
                                    disposable.Dispose();
                                }
                                itemsWithDuplicatesLoaded.Clear();
                            }
                            // The owner's duplicate set is replaced only when its size changes.
                            if (_owner.DuplicatesLoaded.Count != newDuplicatesLoaded.Count)
                                _owner.DuplicatesLoaded = newDuplicatesLoaded;
                        }

                        this._lastCacheInstruction = markedCount;
                    }

                    // The timer restarts even when nothing was marked, so the next automatic clean
                    // waits a full interval.
                    this.ResetCleanTimer();
                });
            }

            /// <summary>
            /// The latest query becomes the current area and the shared last query. It also enters
            /// the queue, which drops the oldest entry past 7.
            /// </summary>
            internal void RecordQuery(GeoRectangle searchArea)
            {
                this._queryArea = new CachedQuery { Area = searchArea, QueryTick = Environment.TickCount };

                _cacheQueue.Enqueue(_queryArea);

                if (_cacheQueue.Count > MaxCacheAreaQueueSize)
                    _cacheQueue.Dequeue();

                LastQueryArea = _queryArea;
            }

            /// <summary>
            /// Yields the current map's extended extent first, when a map is shown, and then every
            /// queued query area.
            /// </summary>
            private IEnumerable<GeoRectangle> CachedAreas()
            {
                if (AviationMap.Instance != null && AviationMap.Instance.CurrentMap != null)
                {
                    yield return AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr;
                }
                foreach (CachedQuery ca in _cacheQueue)
                {
                    yield return ca.Area;
                }
            }
            internal struct CachedQuery
            {
                public GeoRectangle Area;
                public int QueryTick;

                /// <summary>
                /// A negative difference, from a tick wrap or a future tick, reports int.MaxValue
                /// so the query counts as the oldest.
                /// </summary>
                public int AgeMilliseconds
                {
                    get
                    {
                        int age = Environment.TickCount-QueryTick;

                        if (age < 0)
                            return Int32.MaxValue;
                        return age;
                    }
                }
            }
        }

        /// <summary>
        /// A duplicated item together with its area, which GetDuplicates tests against search
        /// areas.
        /// </summary>
        public struct DuplicateEntry
        {
            public T Item;
            public GeoRectangle BoundingArea;
        }
    }
}
