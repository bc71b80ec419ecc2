/*
 * Shows a photo-style image of the airport nearest the map centre, rotated and scaled onto the
 * map's base or overlay bitmap, with runway outlines drawn over it. Render picks the airport and
 * calls LoadRealviewAndRotateAndStickOnTopOfBaseImage, which reloads the image through
 * GetRealviewImage only when the airport, night mode or data changes. GetRealviewImage finds the
 * archive for the airport's state through GetCondoFile and gets decoded pixels from the static
 * BitmapCache2. On fresh decodes it patches transparency and overlays, and it reads the image
 * centre and resolution from the stored file name. BitmapCache2 decodes JPEGs straight into a
 * fixed set of preallocated memory blocks and recycles the least recently used block.
 * GetBitmapLayer leaves the target bitmap locked, so the caller must unlock it after drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using lorriRo.Data;
namespace lorriRo.MapLayers
{


    public partial class ImageLayer : Map.VectorLayer
    {



        #region Class: BitmapCache2

        public partial class BitmapCache2
        {
            /// <summary>
            /// Book-keeping for one cached image; BitmapBlockNum names the memory block that holds
            /// its decoded pixels, and LastUsed (in ticks) drives eviction.
            /// </summary>
            public class BitmapCacheItem
            {
                #region Declarations
                public CondoFile CondoFile;
                public string FilenamePart;
                public Bitmaps.Bitbank BBitmap;
                #endregion
                #region Constructors


                public BitmapCacheItem(CondoFile condoFile, string filenamePart, string filenameKey, int darkenFactor, string fullFilename)
                {
                    CondoFile = condoFile;
                    FilenamePart = filenamePart;
                    FilenameKey = filenameKey;
                    DarkenFactor = darkenFactor;
                    FullFilename = fullFilename;
                    BBitmap = new Bitmaps.Bitbank();
                }


                #endregion

                /// <summary>
                /// Starts at creation time and is refreshed on every BitmapGet hit or load, so the
                /// smallest value marks the least recently used entry.
                /// </summary>
                public long LastUsed = Time.Now.Ticks;
                public bool IsLoaded;
                /// <summary>
                /// Stays -1 until BitmapGet assigns a block; assigned blocks run from 0 to
                /// cacheSize - 1.
                /// </summary>
                public int BitmapBlockNum = -1;
                public string FilenameKey;
                public string FullFilename;
                public int DarkenFactor;
            }

            #region Declarations
            private int _bitmapCacheSize;
            /// <summary>
            /// Keyed by FilenameKey, which joins darken factor, archive path and file name part, so
            /// day and night versions of one image are separate entries.
            /// </summary>
            private Dictionary<string, BitmapCacheItem> _bitmapCache; //keep files in memory
            public Platform.MemoryManager _memoryManager;
            private bool _isEnabled = true;
            /// <summary>
            /// BitmapGet holds this while it looks up, evicts and decodes, so a decode never
            /// overlaps another lookup that takes the same lock.
            /// </summary>
            public object LockObject = new object();
            /// <summary>
            /// Allocated on the first load and reused for every compressed file read; it is passed
            /// by ref so the archive reader can swap in a different array.
            /// </summary>
            private byte[] _inputBuffer;

            /// <summary>
            /// Keyed by the lowercased archive name, so names that differ only in case share one
            /// open index.
            /// </summary>
            private Dictionary<string, CondoFile.SearchableIndex> _condoFileCache; //keep it open in here
            #endregion

            /// <summary>
            /// A cache of up to cacheSize decoded images, each in its own memory block big enough
            /// for maxWidth x maxHeight pixels.
            /// </summary>
            public BitmapCache2(int maxWidth, int maxHeight, int cacheSize)
            {
                _bitmapCacheSize = cacheSize;
                _bitmapCache = new Dictionary<string, BitmapCacheItem>(cacheSize);
                _condoFileCache = new Dictionary<string, CondoFile.SearchableIndex>();
                // Every block has the same size, PixelFormatByteSize * maxWidth * maxHeight bytes;
                // for the default 2500 x 2500 cache that is 6,250,000 pixels' worth per block,
                // with cacheSize blocks.
                _memoryManager = new Platform.MemoryManager((uint)(Bitmaps.PixelFormatByteSize * maxWidth * maxHeight), cacheSize);
            }
            /// <summary>
            /// Evicts only when the cache is full. It scans all entries for the smallest LastUsed,
            /// removes that entry from the dictionary and returns it so its memory block can be
            /// reused; below capacity it returns null.
            /// </summary>
            private BitmapCacheItem DeleteLastUsed()
            {
                if (_bitmapCache.Count >= _bitmapCacheSize)
                {
                    var lastUsed = long.MaxValue;
                    BitmapCacheItem bitmapCacheItem = null;

                    foreach (var item in _bitmapCache.Keys)
                    {
                        var cacheItem = _bitmapCache[item];
                        if (cacheItem.LastUsed < lastUsed)
                        {
                            lastUsed = cacheItem.LastUsed;
                            bitmapCacheItem = cacheItem;
                        }
                    }
                    return Remove(bitmapCacheItem);
                }
                return null;
            }
            private BitmapCacheItem Remove(BitmapCacheItem bitmapCacheItem)
            {
                _bitmapCache.Remove(bitmapCacheItem.FilenameKey);
                return bitmapCacheItem;
            }
            /// <summary>
            /// Returns the cached pixels for this archive, file part and darken factor, decoding on
            /// a miss. isCached comes back true for a hit and false for a fresh decode, and
            /// actualFilenamex is the full name found in the archive, which callers parse for
            /// position data.
            /// </summary>
            public Bitmaps.Bitbank BitmapGet(CondoFile.SearchableIndex condoFile, string filenamePart, ref bool isCached, int darkenFactor, out string actualFilenamex)
            {
                // Example: darken factor 50 gives a key starting with "50", while the day key
                // starts with "0", so both versions can sit in the cache at once.
                var filenameKey = darkenFactor + condoFile.CondoFilename.Filepath + filenamePart;
                BitmapCacheItem bitmapCacheItem = null;
                var wasCached = isCached;
                Lock.Execute(LockObject, "ImageLayer.BitmapGet", delegate
                {
                    if (!_bitmapCache.ContainsKey(filenameKey))
                    {
                        // When the cache is full, the least recently used entry is dropped first
                        // and its block taken over. The new decode overwrites those pixels, so any
                        // Bitbank still held from the evicted entry now sees the new image.
                        var lastUsedItem = DeleteLastUsed();
                        bitmapCacheItem = new BitmapCacheItem(condoFile, filenamePart, filenameKey, darkenFactor, "");
                        // Below capacity the block number is the current count. With two slots the
                        // first image gets block 0 and the second block 1; a third evicts the
                        // older one and inherits its block.
                        if (lastUsedItem != null)
                            bitmapCacheItem.BitmapBlockNum = lastUsedItem.BitmapBlockNum;
                        else
                            bitmapCacheItem.BitmapBlockNum = _bitmapCache.Count;
                        // The entry is added before decoding, so a failed decode stays cached with
                        // IsLoaded false and an empty Bitbank until it is evicted.
                        _bitmapCache.Add(filenameKey, bitmapCacheItem);

                        string actualFilename;
                        bitmapCacheItem.BBitmap = LoadBitmapFromCondoFile(condoFile, filenamePart, bitmapCacheItem.BitmapBlockNum, bitmapCacheItem.DarkenFactor, out actualFilename);
                        bitmapCacheItem.FullFilename = actualFilename;
                        bitmapCacheItem.IsLoaded = bitmapCacheItem.BBitmap.pBits != IntPtr.Zero;
                        wasCached = false;
                    }
                    else
                    {
                        bitmapCacheItem = _bitmapCache[filenameKey];
                        wasCached = true;
                    }

                    bitmapCacheItem.LastUsed = Time.Now.Ticks;

                });
                // The flag is copied out after the lock is released because a ref parameter cannot
                // be captured by the anonymous delegate.
                isCached = wasCached;
                actualFilenamex = bitmapCacheItem.FullFilename;
                return bitmapCacheItem.BBitmap;

            }


            /// <summary>
            /// Reads the first archive entry matching filenamePart into the shared input buffer,
            /// decodes it as JPEG directly into memory block bitmapBlockNum, and darkens it if
            /// asked. On a missing file or a failed decode, the returned Bitbank has no pixel
            /// pointer set, which BitmapGet and GetRealviewImage treat as not loaded.
            /// </summary>
            public unsafe Bitmaps.Bitbank LoadBitmapFromCondoFile(CondoFile.SearchableIndex condoFile, string filenamePart, int bitmapBlockNum, int darkenFactor, out string actualFilename)
            {
                #region Retrieve Bitmap Data

                if (_inputBuffer == null)
                    _inputBuffer = Utilities.AllocateBytes("ImageLayer.LoadBitmapFromCondoFile", 1024 * 1024);

                int size;
                // size is the number of valid bytes in _inputBuffer; only those bytes are handed
                // to the decoder.
                if (!condoFile.GetFirstFile(filenamePart, out actualFilename, ref _inputBuffer, out size))
                {
                    Log.Warn("No first file found in LoadBitmapFromCondoFile.  filenamePart: {0}", filenamePart);
                    return new Bitmaps.Bitbank();
                }

                int jpegWidth = 0, jpegHeight = 0;
                int jpegScan = 0;
                // Decode a JPEG memory image directly into the buffer managed by our MemoryManager object
                IntPtr bitmapData = _memoryManager.GetBlockPointer(bitmapBlockNum);

                Bitmaps.Bitbank bitbank = new Bitmaps.Bitbank();

                // A nonzero return means the decode failed; the Bitbank's fields are then left as
                // constructed.
                if (ImageUtility.JpegDecode(
                    _inputBuffer, size, bitmapData, ref jpegWidth, ref jpegHeight, ref jpegScan) != 0)
                {
                    Log.Warn("Failed to load a JPEG. Actual filename: {0}; filenamePart: ({1}) blockPtr: ({2})", filenamePart, actualFilename, bitmapData, condoFile);
                }
                else
                {
                    bitbank.Width = jpegWidth;
                    bitbank.Height = jpegHeight;
                    bitbank.Pitch = jpegScan;
                    bitbank.BitsPerPixel = Bitmaps.PixelFormatBitSize;
                    bitbank.pBits = bitmapData;
                }

                #endregion
                #region DarkenBitmap

                // Any nonzero darkenFactor leads to the same DarkenBitmap50 call; the factor's
                // value is not used beyond this test.
                if (bitbank.pBits == IntPtr.Zero || darkenFactor == 0)
                    return bitbank;

                ImageUtility.DarkenBitmap50(bitbank);

                #endregion

                return bitbank;
            }
            /// <summary>
            /// Copies Pitch * Height bytes of buffer into block blockNum and describes them as a
            /// 16-bit image of w by h pixels.
            /// </summary>
            private Bitmaps.Bitbank inputBitbank(byte[] buffer, int w, int h, int stride, int blockNum)
            {
                Bitmaps.Bitbank bitbank = new Bitmaps.Bitbank();
                bitbank.Width = w;
                bitbank.Height = h;
                bitbank.Pitch = stride;
                bitbank.BitsPerPixel = 16;
                bitbank.pBits = _memoryManager.CopyToBlock(buffer, blockNum, bitbank.Pitch * bitbank.Height);
                return bitbank;
            }
            /// <summary>
            /// Redraws any Bitmap into a new one in Bitmaps.PixelFormat, then copies Stride *
            /// Height bytes of the locked result into block blockNum. The temporary bitmap is
            /// unlocked and disposed, so only the block copy survives.
            /// </summary>
            private Bitmaps.Bitbank convertBitmapToBitbank(string name, Bitmap bitmap, int blockNum)
            {
                Bitmaps.Bitbank bitbank = new Bitmaps.Bitbank();
                var converted = Bitmaps.Create(name, bitmap.Width, bitmap.Height, Bitmaps.PixelFormat);
                var graphics = Graphics.FromImage(converted);
                try
                {
                    graphics.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
                    graphics.Flush();
                }
                finally
                {
                    if (graphics != null)
                        ((IDisposable)graphics).Dispose();
                }
                var bitmapData = converted.LockBits(new System.Drawing.Rectangle(0, 0, converted.Width, converted.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                bitbank.Width = converted.Width;
                bitbank.Height = converted.Height;
                bitbank.Pitch = bitmapData.Stride;
                bitbank.BitsPerPixel = 16;
                bitbank.pBits = _memoryManager.CopyToBlock(bitmapData.Scan0, blockNum, bitbank.Pitch * bitbank.Height);
                converted.UnlockBits(bitmapData);
                converted.Dispose();
                return bitbank;
            }

            /// <summary>
            /// Returns an open index for the named archive, creating it on first request. A failed
            /// Create is not cached, so the next call tries again. A cached index whose file no
            /// longer exists is dropped and null is returned, so a later call reopens it once the
            /// file is back.
            /// </summary>
            public CondoFile.SearchableIndex GetCondoFile(string condofilePath, string condofilename)
            {
                CondoFile.SearchableIndex condoFile = null;
                var filenameKey = condofilename.ToLower();
                if (!_condoFileCache.ContainsKey(filenameKey))
                {
                    condoFile = CondoFile.SearchableIndex.Create(condofilePath, condofilename);
                    if (condoFile == null)
                        return null;
                    _condoFileCache.Add(filenameKey, condoFile);
                }
                else
                {
                    condoFile = _condoFileCache[filenameKey];
                    if (!condoFile.CondoFilename.FileExists())
                    {
                        condoFile = null;
                        _condoFileCache.Remove(filenameKey);
                        return null;
                    }
                }
                return condoFile;
            }



        }
        #endregion

        #region Declarations
        /// <summary>
        /// Chooses the drawing target in GetBitmapLayer: the map's transparent overlay when true,
        /// otherwise the base image.
        /// </summary>
        public bool UseTransparantLayer;

        #region Realview

        /// <summary>
        /// Set by the instance constructor, so it refers to the most recently constructed layer.
        /// </summary>
        public static ImageLayer Instance { get; private set; }
        private DataFile<Airport.Header, Airport.Details>
            _airportsDB;
        /// <summary>
        /// The airport header last returned as closest to the centre; Render compares against it to
        /// decide whether the details must be refreshed.
        /// </summary>
        private Airport.Header _airportLastClosestToCenter;
        /// <summary>
        /// _airportClosestToCenter is the details record for the current airport.
        /// _airportLastLoaded is the one whose image was last loaded, and its code is compared to
        /// decide on a reload.
        /// </summary>
        Airport.Details _airportClosestToCenter,
            _airportLastLoaded;

        private bool _isRealViewEnabled;
        /// <summary>
        /// Static because the static data-update event sets it; the next image load clears it.
        /// </summary>
        private static bool _isDataUpdated;
        private bool _wasNightMode;

        private CondoFile.SearchableIndex _condoFileIndexExtended;
        /// <summary>
        /// Pixels of the current airport image, pointing into a BitmapCache2 block. _imgCoordCenter
        /// and _imgScale describe where the image sits and its resolution.
        /// </summary>
        private Bitmaps.Bitbank _bitbankryExtended;
        private Coordinate _imgCoordCenter;
        private double _imgScale;

        private static BitmapCache2 _bitmapCache;

        /// <summary>
        /// Created lazily with two 2500 x 2500 blocks, so at most two decoded airport images are
        /// held at once.
        /// </summary>
        public static BitmapCache2 BitmapCache
        {
            get
            {
                if (_bitmapCache == null)
                    _bitmapCache = new BitmapCache2(2500, 2500, 2);
                return _bitmapCache;
            }
        }

        /// <summary>
        /// Airport codes that already triggered the missing-image prompt; each code prompts at most
        /// once while the process runs.
        /// </summary>
        private static List<NavDB.StaticString> _realveFailed = new List<NavDB.StaticString>();
        internal static ThemedPen greenPen = new ThemedPen(new iColor(System.Drawing.Color.FromArgb(16, 247, 24), iColors.Green_Brighter2), 2f);
        internal static ThemedPen redPen = new ThemedPen(new iColor(iColors.Red_Dim, iColors.Red_Dim), 4f);

        private static Bitmap _warningTextBitmap;
        private static BitmapData _warningTextData;
        #endregion
        #region Background terrain

        /// <summary>
        /// IsRendering reads false until ApplicationTime passes this value.
        /// </summary>
        public static Time EarliestTimeForNextRender;

        bool _isRendering = false;
        private Bitmaps.Bitbank _bit;
        private Bitmap _lockedBitmap;
        private BitmapData _lockedData;
        private int _currentAirportMapscale;
        double _scale;

        #endregion
        #endregion
        #region Constants
        /// <summary>
        /// Also the colour passed to the rotation blit and to the circle overlay in
        /// GetRealviewImage.
        /// </summary>
        private const uint TransparentColor = 0x00FF00FF; //magenta
        #endregion
        #region Constructors

        /// <summary>
        /// Subscribes once per process; the handler only sets a flag, so the reload happens on the
        /// next render.
        /// </summary>
        static ImageLayer()
        {
            DataUpdateManager.UpdateCompleted += OnDataUpdateCompleted;
        }

        private static void OnDataUpdateCompleted()
        {
            _isDataUpdated = true;
        }

        #region ImageLayer

        public ImageLayer(DataFile<Airport.Header, Airport.Details> airportsDB)
            : base(Map.VectorLayer.Type.AirportImages)
        {
            Instance = this;
            _airportsDB = airportsDB;
        }
        #endregion
        #endregion
        #region Publics


        #region CurrentAirport

        public Airport.Header CurrentAirport => _airportLastClosestToCenter;

        #endregion
        #region Render

        /// <summary>
        /// Picks the airport nearest the map centre and, when its image qualifies, draws it and
        /// then the deferred airport labels on top. When no valid airport is found, or the image
        /// does not qualify, IsRendering is cleared; in the latter case labels are drawn only if
        /// IsRendering still read true.
        /// </summary>
        public override void Render(Map map)
        {
            var airport = map.GetAirportClosestToCenter(_airportClosestToCenter, IsRendering);
            if (airport != _airportLastClosestToCenter)
            {
                _airportLastClosestToCenter = airport;
                // Details are fetched only when the closest header changes, so repeated frames
                // over the same airport reuse them.
                _airportClosestToCenter = airport.MoreInfo;
            }
            if (!CurrentAirport.IsValid)
            {
                IsRendering = false;
                return;
            }

            // Images are shown when the airport's image diameter exceeds the map's minimum, or at
            // any zoom level below 8 whatever the diameter.
            _isRealViewEnabled = _airportClosestToCenter.RealviewImageDiameter.Value.Feet > map.MapInfo.MinimumAirportImageDiameterToShow.Feet || map.MapInfo.ZoomLevel < 8;
            // Labels are drawn over the image only within a band of eight zoom levels ending at
            // DeferredLabelsZoomLevel, and not while panning. For example, with a value of 10 that
            // is levels 3 through 10.
            var shouldRenderDeferredLabels =
                map.MapInfo.ZoomLevel <= AirportLayer.DeferredLabelsZoomLevel &&
                map.MapInfo.ZoomLevel >= AirportLayer.DeferredLabelsZoomLevel - 7 &&
                !map.isPanningMap;
            if (_isRealViewEnabled)
            {
                LoadRealviewAndRotateAndStickOnTopOfBaseImage(map, CurrentAirport, _airportClosestToCenter);
                if (shouldRenderDeferredLabels)
                    AirportLayer.DrawDeferredLabels(map);
                // Returning here keeps IsRendering as the load set it, so IsInstanceRendering
                // stays true while an image is shown.
                return;
            }
            if (IsRendering)
            {
                if (shouldRenderDeferredLabels)
                    AirportLayer.DrawDeferredLabels(map);
                IsRendering = false;
            }
        }
        #endregion
        #endregion
        #region Privates
        #region IsRendering


        public static bool IsInstanceRendering => Instance != null && Instance.IsRendering;

        public bool IsRendering
        {
            get
            {
                // The stored flag is reported only when the layer is enabled and the earliest
                // render time has passed, so setting it to true does not guarantee it reads true.
                if (Enabled && Time.ApplicationTime > EarliestTimeForNextRender)
                    return _isRendering;
                return false;
            }
            private set
            {
                _isRendering = value;
            }
        }
        #endregion
        #region Functions

        #region FixTransparentColor
        /// <summary>
        /// Replaces the bad transparent color and near-magenta pixels with the transparent color.
        /// </summary>
        /// <param name="badTransparentColor">Pixels of this color are made transparent.</param>
        public static unsafe void FixTransparentColor(Bitmaps.Bitbank img, uint badTransparentColor)
        {
            // Treats each row as Pitch / 4 four-byte pixels, so row padding is walked too; for
            // Height 2500 and Pitch 10000 that is 6,250,000 pixels.
            int count = img.Height * (img.Pitch / 4);
            uint* buffx = (uint*)img.pBits.ToPointer();
            for (int i = 0; i < count; ++i, ++buffx)
            {
                uint pixel = *buffx;

                bool isBadTransparentColor = pixel == badTransparentColor;

                if (!isBadTransparentColor)
                {
                    // Besides exact matches, a pixel whose lowest and third bytes are both at
                    // least 250 and whose second byte is at most 5 counts as transparent, catching
                    // near-matches.
                    if ((pixel & 0x000000FF) >= 250)
                    {
                        if (((pixel >> 16) & 0x000000FF) >= 250)
                        {
                            if (((pixel >> 8) & 0x000000FF) <= 5)
                            {
                                isBadTransparentColor = true;
                            }
                        }
                    }
                }
                if (isBadTransparentColor)
                {
                    // Make this pixel transparent
                    *buffx = TransparentColor;
                }
            }
        }
        #endregion
        #region LoadRealviewAndRotateAndStickOnTopOfBaseImage
        /// <summary>
        /// Restores the transparent color in a darkened image.
        /// </summary>
        private static unsafe void FixDarkenedTransparentColor(Bitmaps.Bitbank img)
        {
            uint* bits = (uint*)img.pBits.ToPointer();
            // Only the first pixel is tested. If it is not 0xFF7F007F, the image is left
            // untouched, with a limited warning unless that pixel already holds TransparentColor.
            uint pixel = *bits;
            if (pixel != 0xFF7F007F)
            {
                if (pixel != TransparentColor)
                    Log.WarnLimited(StringTable.Lookup(239932), new object[] { pixel.ToString(StringTable.Lookup(36803)), TransparentColor.ToString(StringTable.Lookup(36803)) });
                return;
            }

            // Walks Width * Height pixels without using Pitch, replacing only exact 0xFF7F007F
            // values.
            int count = img.Width * img.Height;
            for (int i = 0; i < count; ++i, ++bits)
            {
                if (*bits == 0xFF7F007F)
                    *bits = TransparentColor;
            }
        }
        /// <summary>
        /// Reloads the airport image when needed, then rotates and scales it about its centre onto
        /// the target bitmap at the screen position of its centre coordinate. At zoom 4 and above
        /// it then draws runway outlines and pattern indicators for each runway.
        /// </summary>
        private void LoadRealviewAndRotateAndStickOnTopOfBaseImage(Map map, Airport.Header airportHeader, Airport.Details airport)
        {
            double theta = map.MapInfo.Rotation.InRadians();

            // The image is loaded again when the airport changes, when the night-mode state
            // flips (which changes the darken factor), or after a data update finished.
            if (_airportLastLoaded == null || airport.AirportCode != _airportLastLoaded.AirportCode || _wasNightMode != AppState.IsNightMode || _isDataUpdated)
            {
                // All three markers are updated before the load, so a failed load is not retried
                // until the airport, night mode or data changes again.
                _isDataUpdated = false;
                _wasNightMode = AppState.IsNightMode;
                _airportLastLoaded = airport;

                _bitbankryExtended = GetRealviewImage(airportHeader, airport, TransparentColor, BitmapCache, ref _imgCoordCenter, ref _imgScale, ref _condoFileIndexExtended, out var _, out var _);
            }
            // Requires both an archive and decoded pixels; a failed or missing image turns
            // rendering off for this frame.
            IsRendering = _condoFileIndexExtended != null && _bitbankryExtended.pBits != IntPtr.Zero;

            if (IsRendering)
            {
                var xi = 0;
                int yi = 0;
                map.Projection.CoordToScreenXY_Precise(_imgCoordCenter, out xi, out yi);
                // scale maps image pixels to screen pixels, and theta is the map rotation, so the
                // image turns with the map.
                var scale = GetRenderScale(map);
                var src = new System.Drawing.Rectangle(0, 0, _bitbankryExtended.Width, _bitbankryExtended.Height);
                var pivot = new System.Drawing.Point(_bitbankryExtended.Width / 2, _bitbankryExtended.Height / 2);
                var dst = new System.Drawing.Point(xi, yi);

                // Locks the target bitmap; the finally block must run to unlock it, and clearing
                // _lockedBitmap makes the next call lock it again.
                Bitmaps.Bitbank layerBitmap = GetBitmapLayer(map);
                try
                {
                    ImageUtility.RotateFromToWrapper(_bitbankryExtended, pivot, src, layerBitmap, dst, theta, scale, TransparentColor);
                }
                finally
                {
                    _lockedBitmap.UnlockBits(_lockedData);
                    _lockedBitmap = null;
                }
                #region Draw the lines
                // Outlines are drawn after the unlock, through the Graphics of the base image
                // rather than the locked pixels.
                var runways = airport.Runways;
                foreach (var runway in runways)
                {
                    if (runway.BaseEnd != null && runway.ReciprocalEnd != null)
                    {
                        // The threshold is preferred, falling back to the runway end location when
                        // the threshold is not valid.
                        var bCoord = runway.BaseEnd.Threshold.IsValid ? runway.BaseEnd.Threshold : runway.BaseEnd.Location;
                        var rCoord = runway.ReciprocalEnd.Threshold.IsValid ? runway.ReciprocalEnd.Threshold : runway.ReciprocalEnd.Location;
                        // Ends with a longitude of exactly zero radians are treated as missing and
                        // skipped.
                        if (bCoord.Longitude.Radians == 0.0 || rCoord.Longitude.Radians == 0.0)
                            continue;
                        if (map.MapInfo.ZoomLevel >= 4)
                        {
                            Utilities.Geo.FindDistanceCourse(bCoord, rCoord, out var _, out var heading);
                            // Estimated runways get no outline, only the pattern indicators.
                            if (!runway.IsRunwayEstimated)
                            {
                                // Each point lies half the runway width from an end, along the
                                // bearing given in its call; the first point is repeated at the
                                // end to close the line.
                                Distance distance = Distance.FromFeet(runway.Width.Feet / 2);
                                Coordinate corner;
                                int x;
                                int y;
                                var points = new System.Drawing.Point[5];
                                corner = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(bCoord, distance, heading.AddDegrees(90.0));
                                map.Projection.CoordToScreenXY_Precise(corner, out x, out y);
                                points[0] = new System.Drawing.Point(x, y);
                                corner = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(bCoord, distance, heading.AddDegrees(-180));
                                map.Projection.CoordToScreenXY_Precise(corner, out x, out y);
                                points[1] = new System.Drawing.Point(x, y);
                                corner = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(rCoord, distance, heading);
                                map.Projection.CoordToScreenXY_Precise(corner, out x, out y);
                                points[2] = new System.Drawing.Point(x, y);
                                corner = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(rCoord, distance, heading.AddDegrees(180.0));
                                map.Projection.CoordToScreenXY_Precise(corner, out x, out y);
                                points[3] = new System.Drawing.Point(x, y);
                                points[4] = points[0];
                                map.ImageManager.BaseImageG.DrawLines((System.Drawing.Pen)greenPen, points);
                            }
                            AirportDrawingLayer.DrawPatternIndicators(map, runway, (System.Drawing.Pen)redPen, null, 25);

                        }
                    }
                }
                #endregion
            }
        }
        /// <summary>
        /// Measures the ground distance across 1000 screen pixels on the top row and divides the
        /// image's metres per pixel by the screen's. Example: with _imgScale 0.5 and 2000 m across
        /// 1000 pixels (2 m per pixel), the scale is 1000 * 0.5 / 2000 = 0.25, so the image is
        /// drawn at a quarter size.
        /// </summary>
        private double GetRenderScale(Map map)
        {
            var getScreenXYPreciseTopLeft = map.Projection.ScreenXYToCoord(0, 0);
            var getScreenXYPreciseTopLeftPlus1000 = map.Projection.ScreenXYToCoord(1000, 0);

            var distBetweenCoords = Distance.BetweenCoords(getScreenXYPreciseTopLeft, getScreenXYPreciseTopLeftPlus1000);
            _currentAirportMapscale = map.MapInfo.Scale;
            _scale = 1000d * _imgScale / distBetweenCoords.InMeters;
            return _scale;
        }

        #endregion
        #region GetRealview

        /// <summary>
        /// Returns the decoded image for an airport together with its centre coordinate, scale,
        /// archive, metres per pixel and whether it came from the cache. Post-processing happens
        /// only on a fresh decode, because a cache hit returns the same pixel memory that was
        /// already patched; repeating it would draw the overlays twice.
        /// </summary>
        public static unsafe Bitmaps.Bitbank GetRealviewImage(Airport.Header airportHeader, Airport.Details airport,
            uint transparentColor, BitmapCache2 BitmapCache, ref Coordinate imgCoordCenter,
            ref double imgScale, ref CondoFile.SearchableIndex cf,
            out double metersPerPixel, out bool isFromCache)
        {
            Bitmaps.Bitbank bitbankryExtended = new Bitmaps.Bitbank();
            cf = GetCondoFile(airportHeader, BitmapCache);

            isFromCache = false;
            if (cf != null && airport != null)
            {
                // Night uses darken factor 50, which gives night images their own cache key and
                // the darkened transparency fix below.
                var darkenFactor = AppState.IsNightMode ? 50 : 0;
                var bitmap = BitmapCache.BitmapGet(cf, airport.AirportCode.ToLower() + StringTable.Lookup(54255), ref isFromCache, darkenFactor, out var actualFilename);
                if (!isFromCache && bitmap.pBits != IntPtr.Zero)
                {
                    // Day images have the given exact colour and near-magenta pixels mapped to
                    // TransparentColor; night images go through the darkened-image fix instead.
                    if (!AppState.IsNightMode)
                        FixTransparentColor(bitmap, 0xFFFF00FF);
                    else
                        FixDarkenedTransparentColor(bitmap);

                    // Draws an eight-point polygon of thickness 20 centred on the image, with a
                    // radius of half the width plus 17; for a 2000-pixel-wide image the radius is
                    // 1017.
                    DrawCircleAroundCenter(bitmap, 8, bitmap.Width / 2 + 17, transparentColor, 20);

                    var mustApplyWarningText = false;
                    AirportRunway runway = default;
                    // Only the first runway is checked. The text is added when there are no
                    // runways, or when that runway is estimated or lacks either end or an end's
                    // location.
                    if (airport.Runways.Count > 0)
                        runway = airport.Runways[0];

                    if (airport.Runways.Count == 0 || runway.IsRunwayEstimated || runway.ReciprocalEnd == null || runway.ReciprocalEnd.Location == Coordinate.Null || runway.BaseEnd == null || runway.BaseEnd.Location == Coordinate.Null)
                        mustApplyWarningText = true;

                    if (mustApplyWarningText)
                    {
                        BitmapData warningTextData = GetWarningTextImageData();
                        byte* dest = (byte*)bitmap.pBits.ToPointer();
                        byte* src = (byte*)warningTextData.Scan0.ToPointer();
                        // The text is placed at the top row, centred horizontally: for a
                        // 2000-pixel image and 140-pixel text it starts at x = 1000 - 70 = 930.
                        ImageUtility.Blit16Bit(dest, src, bitmap.Pitch, warningTextData.Stride, bitmap.Width, bitmap.Height, warningTextData.Width, warningTextData.Height, (bitmap.Width / 2) - (warningTextData.Width / 2), 0);
                    }
                }

                // Runs on hits and misses alike, because position and resolution come from the
                // archive file name rather than from the pixels.
                ParseMapFilename(actualFilename, out var latImageCenter, out var lonImageCenter, out metersPerPixel);
                imgCoordCenter = Coordinate.FromRadians(latImageCenter, lonImageCenter);
                var distance = Utilities.Geo.FindDistance(airport.Location, imgCoordCenter, false);
                // If the parsed centre is more than 12,000 feet from the airport, the airport's
                // own location is used instead, such as when ParseMapFilename falls back to 0, 0.
                if (distance.Feet > 12000)
                    imgCoordCenter = airport.Location;

                // Example: a centre latitude of 0.6 radians (cosine about 0.825) and 0.5 metres
                // per pixel give an imgScale of about 0.413.
                imgScale = Math.Cos(latImageCenter) * metersPerPixel;//get to OpenGL scale

                bitbankryExtended = bitmap;
            }
            else
            {
                metersPerPixel = 0.0;
                bitbankryExtended.pBits = IntPtr.Zero;
            }


            // The prompt is raised at most once per airport code, only for airports that claim an
            // image, and not while AppState.IsRunning is set. It is deferred to the next tick
            // rather than shown during this call.
            if ((cf == null || bitbankryExtended.pBits == IntPtr.Zero) && airport != null && airport.HasRealviewImage
                && !_realveFailed.Contains(airport.AirportHeader.AirportCode) && !AppState.IsRunning)
            {
                AppState.IsRunning = true;
                _realveFailed.Add(airport.AirportHeader.AirportCode);
                Platform.Instance.ExecuteOnNextTick(() => PromptForAirportWarning(airport));
            }
            return bitbankryExtended;
        }

        /// <summary>
        /// In flight, or when the display shows at high altitude, a transient message replaces the
        /// modal question; otherwise a Yes answer opens the download catalog. The finally clears
        /// IsRunning on every path, so later failures can prompt again.
        /// </summary>
        private static void PromptForAirportWarning(Airport.Details airport)
        {
            try
            {
                if (FlightPhaseManager.Instance.IsInFlight || EFIS.Instance.IsShowingAtHighAltitude)
                {
                    AppState.MapEventRouter.MessageView.AddMessage(5d, airport.AirportCode + StringTable.Lookup(239804));
                    return;
                }
                var result = iMessageBox.ShowModal(null, airport.AirportCode + StringTable.Lookup(239772), "Is this Reallly Happenning", iMessageBox.Buttons.YesNo, "Yes", "No");
                if (result == iDialogResult.Yes)
                    AppServices.AppSettings.ShowDownloadCatalog();
            }
            finally
            {
                AppState.IsRunning = false;
            }
        }

        /// <summary>
        /// Builds the warning text image once and keeps it locked for reuse by every later call.
        /// The width is the text width rounded down to even plus 4, and the height is the text
        /// height plus 3; for text 137 by 16 pixels that is 140 by 19.
        /// </summary>
        public static BitmapData GetWarningTextImageData()
        {
            if (_warningTextData != null)
                return _warningTextData;

            var text = StringTable.Lookup(239997);
            BitmapFont font = FontScaling.Font13Bold;
            System.Drawing.Size size = font.MeasureLine(text);
            _warningTextBitmap = new Bitmap(4 + (size.Width >> 1 << 1), size.Height + 3);
            Graphics graphics = Graphics.FromImage(_warningTextBitmap);
            graphics.Clear(iColors.White);
            BitmapFont.FontRenderer.DrawText(text, font, _warningTextBitmap, iColors.Black, 1, 1, 1f);
            graphics.DrawRectangle((System.Drawing.Pen)MapStyleCatalog.BlackPen1, new System.Drawing.Rectangle(0, 0, _warningTextBitmap.Width - 1, _warningTextBitmap.Height - 1));
            _warningTextData = _warningTextBitmap.LockBits(new System.Drawing.Rectangle(0, 0, _warningTextBitmap.Width, _warningTextBitmap.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
            return _warningTextData;
        }

        public static CondoFile.SearchableIndex GetCondoFile(Airport.Header airport)
        {
            return GetCondoFile(airport.State, BitmapCache);
        }

        public static CondoFile.SearchableIndex GetCondoFile(Airport.Header airport, BitmapCache2 BitmapCache)
        {
            return GetCondoFile(airport.State, BitmapCache);
        }

        /// <summary>
        /// Falls back to a looked-up default when the state code is empty, and prefixes the state
        /// code with a looked-up name to form the archive name. A cache created here because none
        /// was passed is used for this call only.
        /// </summary>
        public static CondoFile.SearchableIndex GetCondoFile(string stateCode, BitmapCache2 BitmapCache)
        {
            if (BitmapCache == null)
                BitmapCache = new BitmapCache2(2500, 2500, 2);
            if (string.IsNullOrEmpty(stateCode))
                stateCode = StringTable.Lookup(56330);
            var condoFilename = StringTable.Lookup(82437) + stateCode;
            return BitmapCache.GetCondoFile(Constants.AptImagesDir, condoFilename);
        }

        /// <summary>
        /// Places the given number of points evenly around the image centre at angle 2πi/segments,
        /// truncating coordinates to integers, and hands them to ImageUtility.DrawLines; with 8
        /// segments they are 45 degrees apart.
        /// </summary>
        private static void DrawCircleAroundCenter(Bitmaps.Bitbank bitmap, int segments, int radius, uint color, int thickness)
        {
            int centerX = bitmap.Width / 2, centerY = bitmap.Height / 2;

            var Points = new List<System.Drawing.Point>();
            for (int i = 0; i < segments; i++)
            {
                // Calculate the angle for this segment
                double currentAngle = (2 * Math.PI) * i / segments;

                // Calculate the coordinates
                var x = centerX + radius * Math.Cos(currentAngle);
                var y = centerY + radius * Math.Sin(currentAngle);

                Points.Add(new System.Drawing.Point((int)x, (int)y));
            }
            ImageUtility.DrawLines(bitmap, color, Points.ToArray(), thickness, true);
        }
        #endregion
        #region ParseMapFilename
        /// <summary>
        /// Reads metres per pixel from between the first two separators and, when exactly 18
        /// characters follow the second separator, two 9-character fields for the centre. Any other
        /// shape yields centre 0, 0 and 1 metre per pixel; a separator at position 0 also counts as
        /// not found.
        /// </summary>
        private static void ParseMapFilename(string filename, out double centerImageX, out double centerImageY, out double imageLayerMetersPerPixel)
        {
            var separator = StringTable.Lookup(54255);
            var firstIndex = filename.IndexOf(separator);
            if (firstIndex > 0)
            {
                var secondIndex = filename.IndexOf(separator, firstIndex + 1);
                if (secondIndex > 0)
                {
                    // Parsed with AppState.AppCulture; text that is not a number throws here
                    // rather than reaching the fallback values.
                    imageLayerMetersPerPixel = double.Parse(filename.Substring(firstIndex + 1, secondIndex - firstIndex - 1), AppState.AppCulture);
                    // A difference of 19 means the separator plus 18 characters, read as
                    // characters 1–9 and 10–18 after it.
                    if (filename.Length - secondIndex == 19)
                    {
                        centerImageX = convertPixIndexToSixDecimalDouble(filename.Substring(secondIndex + 1, 9));
                        centerImageY = convertPixIndexToSixDecimalDouble(filename.Substring(secondIndex + 10, 9));
                        return;
                    }
                }
            }

            centerImageX = 0;
            centerImageY = 0;
            imageLayerMetersPerPixel = 1;
        }
        /// <summary>
        /// The first character only decides the sign prefix. The second becomes the leading digit,
        /// and the remaining seven follow a looked-up separator, so the field is parsed as one
        /// leading digit plus seven more.
        /// </summary>
        private static double convertPixIndexToSixDecimalDouble(string a)
        {
            string str = "";
            if (a.Substring(0, 1) == "-")
            {
                str = StringTable.Lookup(46263);
            }
            str += a.Substring(1, 1);
            str += StringTable.Lookup(53589);
            str += a.Substring(2);
            return double.Parse(str, AppState.AppCulture);
        }
        #endregion
        #region GetBitmapLayer
        /// <summary>
        /// Reuses the existing lock when the same bitmap is still locked; otherwise it locks the
        /// whole chosen bitmap for reading and writing and describes it as a Bitbank.
        /// </summary>
        private Bitmaps.Bitbank GetBitmapLayer(Map map)
        {
            Bitmap bitmap = UseTransparantLayer ? map.transOverlayBitmap.Bitmap : map.ImageManager.BaseImage;
            if (_lockedBitmap != null && _lockedBitmap == bitmap)
                return _bit;

            _lockedBitmap = bitmap;
            var data = _lockedBitmap.LockBits(new System.Drawing.Rectangle(0, 0, _lockedBitmap.Width, _lockedBitmap.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
            _bit = new Bitmaps.Bitbank();
            _bit.pBits = data.Scan0;
            _bit.Width = data.Width;
            _bit.Height = data.Height;
            _bit.Pitch = data.Stride;
            _bit.BitsPerPixel = Bitmaps.PixelFormatBitSize;
            // The bits stay locked until the caller has finished drawing and calls UnlockBits
            // with _lockedData.
            _lockedData = data;
            return _bit;
        }
        #endregion
        #endregion
        #endregion
    }
}
