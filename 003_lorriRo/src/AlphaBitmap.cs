/*
 * Wraps a 16-bit RGB565 image together with an optional per-pixel opacity array, and draws it into
 * locked 565 bitmap data by copying or blending. Pixels come either from a System.Drawing Bitmap
 * or from the nested BitmapPixels store, a tightly packed 565 buffer that is cached in memory and
 * on disk as a .bin file beside the source image. Masks likewise come from an image or from a .bin
 * byte file, and are cached by lowercased name. Construction goes through OnConstruct, which
 * assigns an id under a shared lock and records ownership in static dictionaries that Dispose
 * later undoes. Drawing goes through BlendToBitmap, which clips the source rectangle against the
 * destination and then picks a copy, uniform-blend or per-pixel-blend loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using lorriRo;
using lorriRo.GraphicsUtilities;

/// <summary>
/// This class is used to create bitmaps that have alpha factors for per-pixel blending when drawn to the display. 
/// </summary>
/// <remarks>
/// Alpha factors are an opacity level at each pixel, with a range from 0 to 255 (which is equivalent to a floating point range of 0.0 to 1.0). 
/// Each alpha factor is combined with a master alpha factor that applies with the entire bitmap.  
/// Bitmaps are typically loaded from a PNG image and an optional image mask. 
/// </remarks>
public class AlphaBitmap : IDisposable
{
    /// <summary>
    /// Maps the id of each instance that owns its Bitmap to its ToString text. An entry is added in
    /// OnConstruct and removed in Dispose, so this holds the owned bitmaps still alive; shared and
    /// data-only instances never appear here.
    /// </summary>
    public static Dictionary<int, string> ActiveBitmaps = new Dictionary<int, string>();
    /// <summary>
    /// Maps an id to its ToString text at the moment of disposal. Dispose checks this first, so a
    /// second Dispose or the finalizer releases nothing twice.
    /// </summary>
    public static Dictionary<int, string> DisposedBitmaps = new Dictionary<int, string>();
    /// <summary>
    /// Running total of width*height over owned bitmaps. A 100x50 owner adds 5000 on construction
    /// and subtracts the same 5000 on disposal.
    /// </summary>
    public static int ActivePixelCount = 0;

    #region Properties

    /// <summary>
    /// The height (in pixels) of the bitmap. 
    /// </summary>
    public int Height;

    /// <summary>
    /// The width (in pixels) of the bitmap.
    /// </summary>
    public int Width;

    /// <summary>
    /// Maps each wrapped Bitmap object to the id of the instance that first wrapped it. A later
    /// instance given the same Bitmap finds it here and becomes a non-owning share; this map is
    /// guarded by s_Lock.
    /// </summary>
    private static Dictionary<Bitmap, int> Bitmaps = new Dictionary<Bitmap, int>();

    /// <summary>
    /// The source filename or name of the bitmap after it has been loaded,
    /// or any other string identifier that was given to the constructor. 
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Either the image passed to a constructor, the image decoded from file, or the image
    /// generated lazily from BitmapData by the Bitmap getter.
    /// </summary>
    private Bitmap _bitmap;

    /// <summary>
    /// A flag that indicates whether the bitmap can be drawn to the screen.
    /// </summary>
    public bool HasBitmap {
        // Reports only whether an image is already present; unlike the Bitmap getter it never
        // generates one from BitmapData, so a data-only instance reads false until Bitmap is first
        // read.
        get {
            return (_bitmap != null);
        }
    }

    /// <summary>
    /// The base bitmap image.
    /// </summary>
    public Bitmap Bitmap {
        // Generates the image from BitmapData on first read and keeps it. The generated image is
        // not put in the Bitmaps map, so Dispose treats it as belonging to this instance alone.
        get {
            if ((_bitmap == null) && (BitmapData != null)) {
                _bitmap = BitmapData.GenerateBitmap();
            }
            return _bitmap;
        }
        private set {
            _bitmap = value;
        }
    }

    // For backward compatibility, we continue to allow the use of a transparent color as a way to
    // specify which pixels in the source bitmap should be used during bitmap drawing - but we need
    // to use a default transparent color that matches the one assumed by instrument bitmap editor.
    public static readonly Color DefaultTransparentColor = Color.FromArgb(128, 128, 0);

    /// <summary>
    /// The legacy transparent color that was assumed to be used for pixels that should not be drawn,
    /// for older applications that did not rely on alpha factors to specify pixel opacity on a per-pixel basis.
    /// </summary>
    public Color TransparentColor { get; set; }

    public BitmapPixels BitmapData;

    public bool UsesTransparentColor = true;

    /// <summary>
    /// The optional alpha factors for the image. A value of zero means a given pixel has zero opacity (i.e. fully transparent). 
    /// A value of 255 means the pixel is fully opaque.
    /// </summary>
    /// <remarks>
    /// Alpha factors are typically loaded from a standard image in which each pixel's Red color value is the mask value. 
    /// </remarks>
    public byte[,] AlphaFactors {
        get {
            return _alphaFactors;
        }
    }
    /// <summary>
    /// Indexed [row, column], so GetLength(0) must equal Height and GetLength(1) must equal Width;
    /// _OnLoadImageMask enforces this.
    /// </summary>
    byte[,] _alphaFactors;

    /// <summary>
    /// True only when this instance registered _bitmap in the Bitmaps map; only then does Dispose
    /// adjust ActivePixelCount and remove the map entry.
    /// </summary>
    bool _ownsBitmap = false;

    /// <summary>
    /// Next id to hand out, starting at 1, so an _id of 0 means OnConstruct has not run yet. Read
    /// and incremented only inside s_Lock.
    /// </summary>
    private static int s_NextID = 1;
    private static readonly object s_Lock = new object();
    /// <summary>
    /// Unique per instance, except that a shared instance takes on its owner's id so that its
    /// Dispose can see the owner is still registered.
    /// </summary>
    private int _id;

    /// <summary>
    /// Must run after _bitmap or BitmapData is set, because it reads them to set Height and Width
    /// and to decide ownership. Each constructor calls it once.
    /// </summary>
    private void OnConstruct(string name) {
        // best effort to make Name as short as possible 
        int lastPathIndex = name.LastIndexOf('\\');
        // Keeps only the text after the last backslash, so "images\gauge.png" becomes "gauge.png"
        // and the Name becomes "gauge.png#7" when the id is 7. Forward slashes are not stripped.
        if (lastPathIndex >= 0) {
            name = name.Substring(lastPathIndex + 1);
        }

        lock (s_Lock) {
        // A second call only logs an error and returns, so the id, name and ownership records stay
        // as first set.
        if (_id > 0) {
            Log.Error("AlphaBitmap.OnConstruct() - called more than once: {0}", name);
            return;
        } else {
            // The id is taken even when the instance later turns out to be a share, so ids can be
            // skipped.
            _id = s_NextID++;
            Name = name + "#" + _id;
        }
            
        if (_bitmap != null) {
            Height = _bitmap.Height;
            Width = _bitmap.Width;
            // A Bitmap already in the map belongs to another instance. This instance takes that
            // owner's id and becomes non-owning, and adds nothing to the counters.
            if (Bitmaps.ContainsKey(_bitmap)) {
                Name = "<SHARED>" + Name;
                _id = Bitmaps[_bitmap];
                _ownsBitmap = false;
            } else {
                // First wrapper of this Bitmap: it counts the pixels, registers the Bitmap under
                // its own id and lists itself as active. ToString runs after Height and Width are
                // set, so the recorded text has the right size.
                int pixels = (_bitmap.Height * _bitmap.Width);
                ActivePixelCount += pixels;
                Bitmaps.Add(_bitmap, _id);
                _ownsBitmap = true;
                ActiveBitmaps.Add(_id, ToString());
            }

        } else if (BitmapData != null) {
            // Data-only instance: the size comes from the pixel store, and nothing is registered
            // because no Bitmap exists yet.
            Height = BitmapData.Height;
            Width = BitmapData.Width;
        }
        }
    }

    #endregion Properties

    #region Constructors

    /// <summary>
    /// Wraps existing pixel data; no image exists until the Bitmap property is read.
    /// TransparentColor is left at its default here.
    /// </summary>
    public AlphaBitmap(string name, BitmapPixels bitmapData) {
        BitmapData = bitmapData;
        OnConstruct(name);
    }

    /// <summary>
    /// Asks lorriRo.Bitmaps.Create for an empty RGB565 image of the given size and passes it to the
    /// two-argument constructor that matches its type.
    /// </summary>
    public AlphaBitmap(string name, int width, int height) : this(name, lorriRo.Bitmaps.Create(name, width, height, PixelFormat.Format16bppRgb565)) {    
    }
        
    /// <summary>
    /// Wraps an existing image and sets the legacy transparent color so that
    /// EnsureAlphaFactorsExist can derive opacity from it.
    /// </summary>
    public AlphaBitmap(string name, Bitmap image) {
        _bitmap = image;
        TransparentColor = DefaultTransparentColor;
        OnConstruct(name);
    }

    /// <summary>
    /// OnConstruct must run first, because the mask size check in _OnLoadImageMask compares against
    /// the Width and Height that OnConstruct sets.
    /// </summary>
    public AlphaBitmap(string name, Bitmap image, Bitmap maskImage) {
        _bitmap = image;
        OnConstruct(name);
        LoadImageMask(maskImage);
    }

    /// <summary>
    /// Loads the bitmap from a file, using its previously saved binary pixel file when one exists.
    /// </summary>
    /// <param name="filename">the bitmap filename</param>
    public AlphaBitmap(string filename) {
        // Tries the cached .bin pixel file first, which also returns an in-memory copy if this
        // path was loaded before. Only when that fails is the image decoded.
        BitmapData = BitmapPixels.LoadFromFile(filename);
        if (BitmapData == null) {
            _bitmap = lorriRo.Bitmaps.LoadFromFile(filename);
            if (_bitmap != null) {
                // Converts the decoded image to packed 565 data and writes filename + ".bin", so
                // later loads of the same path take the fast route. In this case _bitmap stays set
                // and the instance owns it.
                BitmapData = BitmapPixels.CreateDataFromBitmap(_bitmap);
                BitmapData.Save(filename);
            } else {
                Log.Error("Failed to load AlphaBitmap(): {0}", filename);
            }
        }
        TransparentColor = DefaultTransparentColor;
        OnConstruct(filename);
    }

    /// <summary>
    /// As the image-and-mask-bitmap constructor, but the mask is read through the file cache.
    /// </summary>
    public AlphaBitmap(string name, Bitmap image, string maskFilename) {
        _bitmap = image;
        OnConstruct(name);
        LoadImageMask(maskFilename);
    }
        
    /// <summary>
    /// Loads the image through the filename constructor, then the mask; an empty mask name leaves
    /// the instance unmasked.
    /// </summary>
    public AlphaBitmap(string filename, string maskFilename) : this(filename) {
        LoadImageMask(maskFilename);
    }
        
#endregion Constructors

    /// <summary>
    /// Drops a mask whose size does not match the image. For example, a 50-row by 40-column image
    /// with a 40-row mask fails the GetLength(0) check, so the mask is discarded and the bitmap
    /// draws unmasked.
    /// </summary>
    void _OnLoadImageMask() {
        if ((_alphaFactors != null) && ((_alphaFactors.GetLength(1) != this.Width) || (_alphaFactors.GetLength(0) != this.Height))) {
            Log.Error("Mask-bitmap does not match bitmap size: {0} != {1}x{2}, {3}", _alphaFactors, this.Height, this.Width, this);
            _alphaFactors = null;
        }
    }

    /// <summary>
    /// Finalizer to ensure resources are released on garbage collection when not already disposed. 
    /// </summary>
    ~AlphaBitmap() {
        // Runs Dispose from the finalizer thread; the lock and the DisposedBitmaps check keep this
        // harmless after an explicit Dispose.
        Dispose();
    }

    /// <summary>
    /// The prefix shows where the pixels live: &lt;DATA&gt; pixel store only, &lt;!BTH&gt; both
    /// store and image, &lt;bmap&gt; image only, &lt;----&gt; neither. "(MASKED)" is added when
    /// alpha factors are present; any exception while formatting falls back to the &lt;#err&gt;
    /// form.
    /// </summary>
    public override string ToString()
    {
        string hasMask = (_alphaFactors != null) ? "(MASKED)" : "";
        try {
            string name;
            if (BitmapData != null) {
                if (_bitmap == null) {
                    name = "<DATA>Bitmap['" + Name + "' = " + Height + "x" + Width + " => " + (Height*Width) + "]" + hasMask;
                } else {
                    name = "<!BTH>Bitmap['" + Name + "' = " + Height + "x" + Width + " => " + (Height*Width) + "]" + hasMask;
                }
            } else if (_bitmap == null) {
                name = "<---->Bitmap<Disposed>[" + this.Name + "]" + hasMask;
            } else {
                name = "<bmap>Bitmap['" + Name + "' = " + Height + "x" + Width + " => " + (Height*Width) + "]" + hasMask;
            }
            return name;
        } catch {
            return "<#err>Bitmap<Disposed>[" + this.Name + "]" + hasMask;
        }
    }

    #region Public Methods


    /// <summary>
    /// Loads the alpha mask from a file that contains a standard image. 
    /// </summary>
    /// <remarks>
    /// The Red color value is assumed to be the alpha value for the equivalent pixel in the source bitmap. 
    /// </remarks>
    /// <param name="maskFilename">the source filename for the alpha map</param>
    public void LoadImageMask(string maskFilename) {
        // A null or empty name leaves any existing mask untouched rather than clearing it.
        if (!string.IsNullOrEmpty(maskFilename)) {
            _alphaFactors = LoadImageMaskFromFile(maskFilename);
            _OnLoadImageMask();
        }
    }

    /// <summary>
    /// Loads the alpha mask from a bitmap image.
    /// </summary>
    /// <remarks>
    /// The Red color value is assumed to be the alpha value for the equivalent pixel in the source bitmap. 
    /// </remarks>
    /// <param name="maskBitmap">the bitmap for the alpha map</param>
    public void LoadImageMask(Bitmap maskBitmap) {
        // Reads the mask directly each time with no caching; a size mismatch is then discarded by
        // _OnLoadImageMask.
        _alphaFactors = LoadImageMaskFromBitmap(maskBitmap);
        _OnLoadImageMask();
    }

    // NOTE: it is necessary to cache these image mask alphaFactors for the masked instrument bitmaps
    static Dictionary<string, byte[,]> _alphaFactorsCache = new Dictionary<string, byte[,]>();

    /// <summary>
    /// Lookup order is memory cache, then the .bin byte file, then decoding the image, which also
    /// writes the .bin. Lowercasing first means the cache key and the .bin name are both lowercase.
    /// The same array object goes to every caller with that name, so writing into it changes the
    /// mask for all of them.
    /// </summary>
    static byte[,] LoadImageMaskFromFile(string maskFilename)
    {
        // the opacity factors will always be in lower case in the cache dictionary 
        maskFilename = maskFilename.ToLower(); 

        byte[,] alphaFactors;
        // A cached mask is returned without checking that the file still exists.
        if (_alphaFactorsCache.ContainsKey(maskFilename)) {
            alphaFactors = _alphaFactorsCache[maskFilename];
        } else {
            // attempt to load a raw binary alpha file first
            alphaFactors = LoadAlphaMask(maskFilename);
            // No .bin file or the wrong format: fall back to decoding the image, then persist its
            // mask so the next process can skip the decode.
            if (alphaFactors == null) {
                Bitmap maskBitmap = lorriRo.Bitmaps.LoadFromFile(maskFilename);
                if (maskBitmap == null) {
                    Log.Error("Failed to load image mask: {0}", maskFilename);
                    // A failed load is not cached, so the next call with this name tries the disk
                    // again.
                    return null;
                }
                alphaFactors = LoadImageMaskFromBitmap(maskBitmap);
                // cache the alpha mask for the next load operation 
                SaveAlphaMask(maskFilename, alphaFactors);
                // we no longer need to keep the bitmap handy 
                maskBitmap.Dispose();
                maskBitmap = null;
            }
            _alphaFactorsCache.Add(maskFilename, alphaFactors);
        }
        return alphaFactors;
    }

    /// <summary>
    /// File layout: Int32 version (must be 2), Int32 height, Int32 width, then height*width bytes
    /// row by row. A 4x3 mask therefore takes 12 header bytes plus 12 data bytes. Returns null when
    /// the file is absent or the version differs.
    /// </summary>
    public static byte[,] LoadAlphaMask(string filename) {
        filename += ".bin";
        if (!File.Exists(filename)) {
            // file does not exist, so just return failure
            return null;
        } else {
            FileStream fileStream = new FileStream(filename, FileMode.Open);
            BinaryReader fileReader = new BinaryReader(fileStream);
            // A different version is treated like a missing file, so the caller rebuilds the mask
            // from the image.
            int version = fileReader.ReadInt32();
            // check for format version 2 
            if (version != 2) {
                fileReader.Close();
                fileStream.Close();
                return null;
            }
            int height = fileReader.ReadInt32();
            int width = fileReader.ReadInt32();
            // Rows first, matching the [row, column] order that SaveAlphaMask writes.
            byte[,] alphaFactors = new byte[height, width];
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    alphaFactors[y, x] = fileReader.ReadByte();
                }
            }
            fileReader.Close();
            fileStream.Close();
            return alphaFactors;
        }
    }

    /// <summary>
    /// Writes the same layout LoadAlphaMask reads, to filename + ".bin". FileMode.Create overwrites
    /// any older file.
    /// </summary>
    public static void SaveAlphaMask(string filename, byte[,] alphaFactors) {
        filename += ".bin";
        FileStream fileStream = new FileStream(filename, FileMode.Create);
        BinaryWriter fileWriter = new BinaryWriter(fileStream);
        fileWriter.Write(2);    // format version number
        int height = alphaFactors.GetLength(0);
        int width = alphaFactors.GetLength(1);
        fileWriter.Write(height);
        fileWriter.Write(width);
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                byte alphaByte = alphaFactors[y, x];
                fileWriter.Write(alphaByte);
            }
        }
        fileWriter.Close();
        fileStream.Close();
    }

    /// <summary>
    /// Grey scale conversion for 16 bit Windows Bitmaps with 5 blue bits: 0-32=B(5), 32-64=G(6), 64-96=R(5)
    /// </summary>
    public static byte[,] LoadImageMaskFromBitmap(Bitmap alphaBitmap) {
        // Sized [Height, Width] so that it passes the size check in _OnLoadImageMask for an image
        // of the same size.
        var alphaFactors = new byte[alphaBitmap.Height, alphaBitmap.Width];
        LoadImageMaskFromBitmap(alphaBitmap, alphaFactors);
        return alphaFactors;
    }

    /// <summary>
    /// Grey scale conversion for 16 bit Windows Bitmaps with 5 blue bits: 0-32=B(5), 32-64=G(6), 64-96=R(5)
    /// </summary>
    public static unsafe void LoadImageMaskFromBitmap(Bitmap alphaBitmap, byte[,] alphaFactors) {
        // 16 bits per pixel
        BitmapData alphaBitmapData = alphaBitmap.LockBits(new Rectangle(0, 0, alphaBitmap.Width, alphaBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format16bppRgb565);
        try {

            // LockBits above asks for Format16bppRgb565, so GDI+ converts any source format and
            // every element here is one 565 pixel.
            ushort* pAlphaPixel = (ushort*)alphaBitmapData.Scan0.ToPointer();
            // Padding at the end of each row, counted in ushorts. For a 3-pixel-wide image the 6
            // bytes of a row are padded to a stride of 8, so 8/2 - 3 = 1 pixel is skipped per row.
            int strideAdjust = alphaBitmapData.Stride / 2 - alphaBitmap.Width;
            int alphaIndex = 0;
            int height = alphaBitmap.Height;
            int width = alphaBitmap.Width;

            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    int pixel = (int)pAlphaPixel[alphaIndex];
                    // Only the low five bits of each pixel are used; the other two fields are
                    // ignored.
                    int bluePixel = (pixel & 0x1F);

                    // Scales 0..31 to 0..255. Since 31*8 is only 248, 31 is mapped to 255 so a
                    // full mask value is fully opaque; 16 gives 128 and 30 gives 240.
                    byte alphaValue = (bluePixel == 31) ? (byte)255 : (byte)(bluePixel * 8);
                    alphaFactors[y, x] = alphaValue;

                    alphaIndex++;
                }
                alphaIndex += strideAdjust;
            }

        } finally {
            alphaBitmap.UnlockBits(alphaBitmapData);
        }
    }

    /// <summary>
    /// Does nothing when a mask already exists. Otherwise it makes a [Height, Width] mask that
    /// either marks pixels of TransparentColor as 0 and all others as defaultOpacity, or fills
    /// every pixel with defaultOpacity.
    /// </summary>
    public void EnsureAlphaFactorsExist(bool createFromTransparentColor, byte defaultOpacity) {
        if (_alphaFactors == null) {
            _alphaFactors = new byte[Height, Width];
            // A new byte array is all zeros, so defaultOpacity 0 needs no pass and the image
            // becomes fully transparent.
            if (defaultOpacity != 0) {
                if (createFromTransparentColor) {
                    // Reads _bitmap rather than the Bitmap property, so a data-only instance whose
                    // image has not been generated keeps an all-zero mask.
                    if ((_bitmap != null)) {
                        int count = 0;
                        for (int y = 0; y < Height; y++) {
                            for (int x = 0; x < Width; x++) {
                                // Color equality compares the full ARGB value, so only exact
                                // matches with TransparentColor become transparent.
                                Color pixelColor = _bitmap.GetPixel(x, y);
                                byte alphaFactor = (pixelColor == TransparentColor) ? (byte)0 : defaultOpacity;
                                _alphaFactors[y, x] = alphaFactor;
                                count++;
                            }
                        }
                    }
                } else {
                    for (int y = 0; y < Height; y++) {
                        for (int x = 0; x < Width; x++) {
                            _alphaFactors[y, x] = defaultOpacity;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies a subregion from one alpha bitmap to a subregion of this bitmap, so that this destination region entirely matches the size of the source region. 
    /// </summary>
    /// <param name="sourceMap">the source bitmap to copy from</param>
    /// <param name="x">the left side of the source subregion in pixels</param>
    /// <param name="y">the top side of the source subregion in pixels</param>
    /// <param name="width">the crop width of the source subregion </param>
    /// <param name="height">the crop height of the source subregion</param>
    public void CopyFrom(AlphaBitmap sourceMap, int x, int y, int width, int height) 
    {
        // Pixel-store source: locks this image as 565 and copies with master alpha 256 and no
        // mask. The BitmapPixels path then takes _CopyToBitmap, and the copied extent comes from
        // clipping the source against this image's size.
        if (sourceMap.BitmapData != null) {
            BitmapData bData = this._bitmap.LockBits(new Rectangle(0, 0, this.Width, this.Height), ImageLockMode.ReadWrite, PixelFormat.Format16bppRgb565);
            try {
                // The null is cast to byte[,] so that the mask overload is chosen rather than the
                // transparent-color overload.
                sourceMap.BitmapData.BlendToBitmap(bData, x, y, 0, 0,256, (byte[,])null);
            } finally {
                this._bitmap.UnlockBits(bData);
            }
        } else {
            // Image source: GDI+ draws the width by height region starting at (x, y) into this
            // image's top-left corner.
            Graphics dGraphics = Graphics.FromImage(this.Bitmap);
            dGraphics.DrawImage(sourceMap.Bitmap, 0, 0, new Rectangle(x, y, width, height), GraphicsUnit.Pixel);
            dGraphics.Dispose();
        }
        // The mask is copied from the same region of the source mask into the top-left width by
        // height cells. A new mask is sized width by height, so it matches this image only when
        // the region has the image's size.
        if (sourceMap._alphaFactors != null) {
            if (_alphaFactors == null) {
                _alphaFactors = new byte[height, width];
            }
            for (int y2 = 0; y2 < height; y2++) {
                for (int x2 = 0; x2 < width; x2++) {
                    // The source mask is read at an offset of (y, x), matching the pixel region
                    // that was copied.
                    byte alphaFactor = sourceMap._alphaFactors[(y2 + y), (x2 + x)];
                    _alphaFactors[y2, x2] = alphaFactor;
                }
            }
        } else {
            var b = this.Bitmap;
            // The source has no mask, so an existing destination mask is set fully opaque over the
            // copied region, so that the new pixels are not hidden by old mask values.
            if (_alphaFactors != null) {
                for (int y3 = 0; y3 < height; y3++) {
                    for (int x3 = 0; x3 < width; x3++) {
                        byte alphaFactor = 255;
                        _alphaFactors[y3, x3] = alphaFactor;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Disposes the bitmap and all of its alpha factors. 
    /// This method may be called multiple times safely.
    /// </summary>
    public void Dispose() 
    {
        // Order matters: shared instances leave first, then the active entry is removed, then
        // DisposedBitmaps makes sure the owned image is released and the pixel count reduced once
        // per id. Any exception is logged, not thrown, which keeps the finalizer path from
        // failing.
        try {
            lock (s_Lock) {

            // A shared instance holds its owner's _id, so it only drops its reference and leaves
            // the owner's entries in place.
            if (!_ownsBitmap && Bitmaps.ContainsValue(_id)) {
                _bitmap = null;
                return;
            }

            // Runs for owners and data-only instances, and for shares whose owner is already gone.
            if (ActiveBitmaps.ContainsKey(_id)) {
                ActiveBitmaps.Remove(_id);
            }

            if (!DisposedBitmaps.ContainsKey(_id)) {

                DisposedBitmaps.Add(_id, ToString());

                if (_bitmap != null) {
                    // Only the owner disposes a registered image and undoes the accounting added
                    // in OnConstruct.
                    if (_ownsBitmap) {
                        int pixels = (Height * Width);
                        ActivePixelCount -= pixels;
                        _bitmap.Dispose();
                        if (Bitmaps.ContainsKey(_bitmap)) {
                            Bitmaps.Remove(_bitmap);
                        }
                    } else if (!Bitmaps.ContainsKey(_bitmap)) {
                        // A bitmap generated from BitmapData belongs to this instance alone.
                        _bitmap.Dispose();
                    }
                    // Cleared in every case, so the Bitmap getter can regenerate an image from
                    // BitmapData if the object is used after disposal.
                    _bitmap = null;
                }
            }
            }
        } catch (Exception ex) {
            Log.Error("AlphaBitmap.Dispose() - failed with exception: {0}, {1}", Name, ex);
        }
    }
#endregion Public Methods

    #region BitmapData 
    /// <summary>
    /// Raw pixel store: Width*Height packed 565 values at PixelsPtr, row after row with no padding.
    /// All source pointer math below (srcStartX + Width*srcStartY) relies on that packing.
    /// </summary>
    public class BitmapPixels
    {
        /// <summary>
        /// Version stamp written first in every .bin pixel file; files with any other value are
        /// rejected on load.
        /// </summary>
        public const int FileFormatVersion = 2;

        /// <summary>
        /// Unmanaged memory from MemoryManager.AllocatePermanent, holding two bytes per pixel.
        /// </summary>
        public IntPtr PixelsPtr;
        public int Height;
        public int Width;

        /// <summary>
        /// Keyed by the exact source filename. A second load of the same path returns the same
        /// object and pixel memory.
        /// </summary>
        static Dictionary<string, BitmapPixels> _bitmapCache = new Dictionary<string, BitmapPixels>();

        public static int TotalLoadingTimeMsec = 0;
        public int PixelCount {
            get {
                return Height * Width;
            }
        }

        /// <summary>
        /// Draws the whole source at (destStartX, destStartY), skipping pixels that equal
        /// transparentColor. masterAlpha 256 copies, lower values blend every drawn pixel, and zero
        /// or less draws nothing.
        /// </summary>
        public void BlendToBitmap(
            BitmapData bData,
            int srcStartX,
            int srcStartY,
            int destStartX,
            int destStartY,
            int masterAlpha,
            ImageUtility.Color565 transparentColor)
        {
            int srcEndY = Height - 1;
            int srcEndX = Width - 1;
            // Total source pixels to skip at the end of each row to reach the next row's start:
            // the left skip plus the right skip. Here it starts as srcStartX, since the right edge
            // is at Width - 1.
            int srcStartWidth = srcStartX;

            // Clipping on the left. With Width 100 and destStartX -10, drawing starts at source
            // column 10 and destination column 0, and every row skips 10 extra source pixels.
            if (destStartX < 0) {
                srcStartX += -destStartX;
                srcStartWidth = srcStartX;
                destStartX = 0;
            }

            if (destStartY < 0) {
                srcStartY += -destStartY;
                destStartY = 0;
            }
            
            // Continuing that example, destEndX = 0 + (99 - 10) = 89.
            int destEndX = destStartX + (srcEndX - srcStartX);
            int destEndY = destStartY + (srcEndY - srcStartY);

            int extraX;
            // Clipping on the right. With a destination 80 wide, extraX = 89 - 80 + 1 = 10, so
            // source columns 10..89 land on destination columns 0..79, and the row skip grows by
            // 10 to 20.
            if (destEndX >= bData.Width) {
                extraX = (destEndX - bData.Width) + 1;
                srcEndX -= extraX;
                destEndX -= extraX;
                srcStartWidth += extraX;
            }

            int extraY;
            if (destEndY >= bData.Height) {
                extraY = (destEndY - bData.Height) + 1;
                srcEndY -= extraY;
                destEndY -= extraY;
            }

            int destWidth = 1 + destEndX - destStartX;
            int destHeight = 1 + destEndY - destStartY;

            // Off-screen placements give a width or height of zero or less after clipping and draw
            // nothing.
            if ((destHeight <= 0) || (destWidth <= 0) || (masterAlpha <= 0)) {
                // nothing to draw
                return;
            }

            int bDataWidth = bData.Width;

            // Stride is in bytes, so stride/2 is the row length in pixels including padding. A
            // 3-pixel-wide destination with stride 8 uses 4, so that rows line up.
            var scanWidthCheck = bData.Stride >> 1;
            if (scanWidthCheck != bDataWidth) {
                bDataWidth = scanWidthCheck;
            }

            // Pixels to skip after each drawn row to reach the next row's start column in the
            // destination.
            int destRowIncrement = bDataWidth - destWidth;

            _BlendToBitmap(
                bData,
                srcStartX,
                srcEndX,
                srcStartY,
                srcEndY,
                srcStartWidth,
                destStartX,
                destStartY,
                destRowIncrement,
                masterAlpha,
                transparentColor);
        }

        /// <summary>
        /// Draws the full source extent; the clipping and choice of loop happen in the overload
        /// that takes explicit end coordinates.
        /// </summary>
        public virtual void BlendToBitmap(
            BitmapData bData,
            int srcStartX,
            int srcStartY,
            int destStartX,
            int destStartY,
            int masterAlpha,
            byte[,] alphaFactors) {

            int srcEndY = Height - 1;
            int srcEndX = Width - 1;

            BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, destStartX, destStartY, masterAlpha, alphaFactors);
        }

        /// <summary>
        /// Draws source columns srcStartX..srcEndX and rows srcStartY..srcEndY, inclusive. Clipping
        /// follows the same steps as the transparent-color overload, but the row skip also counts
        /// the columns right of srcEndX.
        /// </summary>
        public virtual void BlendToBitmap(
            BitmapData bData, 
            int srcStartX,  int srcEndX,  int srcStartY,  int srcEndY, 
            int destStartX, int destStartY,
            int masterAlpha, byte[,] alphaFactors) {

            // Skip per source row: for Width 100, srcStartX 20 and srcEndX 79 this is 20 + (99 -
            // 79) = 40.
            int srcStartWidth = srcStartX + (Width - 1 - srcEndX);

            if (destStartX < 0) {
                srcStartX += -destStartX;
                srcStartWidth += -destStartX;
                destStartX = 0;
            }

            if (destStartY < 0) {
                srcStartY += -destStartY;
                destStartY = 0;
            }

            int destEndX = destStartX + (srcEndX - srcStartX);
            int destEndY = destStartY + (srcEndY - srcStartY);

            int extraX;
            if (destEndX >= bData.Width) {
                extraX = (destEndX - bData.Width) + 1;
                srcEndX -= extraX;
                destEndX -= extraX;
                srcStartWidth += extraX;
            }

            int extraY;
            if (destEndY >= bData.Height) {
                extraY = (destEndY - bData.Height) + 1;
                srcEndY -= extraY;
                destEndY -= extraY;
            }

            int destWidth = 1 + destEndX - destStartX;
            int destHeight = 1 + destEndY - destStartY;

            if ((destHeight <= 0) || (destWidth <= 0) || (masterAlpha <= 0)) {
                // nothing to draw
                return;
            }

            int bDataWidth = bData.Width;

            var scanWidthCheck = bData.Stride >> 1;
            if (scanWidthCheck != bDataWidth) {
                bDataWidth = scanWidthCheck;
            }

            int destRowIncrement = bDataWidth - destWidth;
            // Offset of the first destination pixel, in ushorts, in the padded destination.
            int destStartIndex = destStartX + (bDataWidth * destStartY);

            // No mask with masterAlpha 256 is a plain copy; no mask with a lower value blends
            // uniformly; a mask uses per-pixel alpha.
            if (alphaFactors == null) {
                if (masterAlpha == 256) {
                    _CopyToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, srcStartWidth, destStartIndex, destRowIncrement);
                } else {
                    _BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, srcStartWidth, destStartX, destStartY, destRowIncrement, masterAlpha);
                }
            } else {
                _BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, srcStartWidth, destStartX, destStartY, destRowIncrement, masterAlpha, alphaFactors);
            }
        }

        /// <summary>
        /// Blends each pixel using its mask value scaled by masterAlpha. The mask is indexed with
        /// source coordinates, so it must cover the source's [Height, Width].
        /// </summary>
        protected unsafe void _BlendToBitmap(
            BitmapData bData,
            int srcStartX,
            int srcEndX,
            int srcStartY,
            int srcEndY,
            int srcRowIncrement,
            int destStartX,
            int destStartY,
            int destRowIncrement, 
            int masterAlpha, 
            byte[,] alphaFactors) {

            unsafe {

                ushort* pDestPixel = (ushort*)bData.Scan0.ToPointer();
                // The destination row length comes from stride/2, which includes padding, while
                // the source row length is Width, because the store is packed.
                pDestPixel += destStartX + (bData.Stride >> 1) * destStartY;

                ushort* pSourcePtr = (ushort*)PixelsPtr;
                pSourcePtr += srcStartX + Width * srcStartY;

                for (int y = srcStartY; y <= srcEndY; y++) {
                    for (int x = srcStartX; x <= srcEndX; x++) {

                        // A mask value of zero skips the pixel entirely without reading or writing
                        // it.
                        int alpha = alphaFactors[y, x];
                        if (alpha != 0) {

                            ushort sourcePixel = *pSourcePtr;

                            if (masterAlpha != 256) {
                                // Scales the mask by the master value: a mask of 200 at
                                // masterAlpha 128 gives (200*128)>>8 = 100. A mask of 1 at 128
                                // gives 0, which the next check catches.
                                alpha = (alpha * masterAlpha) >> 8;
                            }

                            // somtimes we will get zero alpha, because the masterAlpha calc rounds close values to 0 
                            if (alpha != 0) {

                                // 255 is written straight through, because blending at 255 would
                                // give (31*255 + 0*1)>>8 = 30 instead of 31 for a full field over
                                // black.
                                if (alpha == 255) {

                                    *pDestPixel = sourcePixel;

                                } else {

                                    ushort destPixel = *pDestPixel;

                                    int destBlendIndex = 256 - alpha;

                                    // Bits 0-4, 5-10 and 11-15 are unpacked into three fields and
                                    // blended separately, so a sum can never spill into a
                                    // neighbouring field.
                                    int sourceRed = sourcePixel & 31; // 5 bits
                                    int sourceGreen = (sourcePixel >> 5) & 63; // 6 bits
                                    int sourceBlue = (sourcePixel >> 11) & 31; // 5 bits

                                    int destRed = destPixel & 31; // 5 bits
                                    int destGreen = (destPixel >> 5) & 63; // 6 bits
                                    int destBlue = (destPixel >> 11) & 31; // 5 bits

                                    // Weights add up to 256, so the result stays within the
                                    // field's range: at most (31*a + 31*(256-a))>>8 = 31.
                                    int blendRed = ((sourceRed * alpha) + (destRed * destBlendIndex)) >> 8;
                                    int blendGreen = ((sourceGreen * alpha) + (destGreen * destBlendIndex)) >> 8;
                                    int blendBlue = ((sourceBlue * alpha) + (destBlue * destBlendIndex)) >> 8;

                                    ushort blendPixel = (ushort)(blendRed | (blendGreen << 5) | (blendBlue << 11));

                                    *pDestPixel = blendPixel;
                                }
                            }
                        }

                        // Both pointers move on for every column, skipped pixels included, so
                        // source and destination stay aligned.
                        pDestPixel += 1;
                        pSourcePtr += 1;
                    }
                    pSourcePtr += srcRowIncrement;
                    pDestPixel += destRowIncrement;
                }
            }
        }

        /// <summary>
        /// Copies the clipped source rectangle unchanged. destIndexStart is already the padded
        /// destination offset from the caller.
        /// </summary>
        protected unsafe void _CopyToBitmap(
            BitmapData bData,
            int srcStartX,
            int srcEndX,
            int srcStartY,
            int srcEndY,
            int srcRowIncrement,
            int destIndexStart,
            int destRowIncrement) {

            unsafe {

                ushort* pSourcePixel = (ushort*)PixelsPtr;
                // Starts at the first source pixel inside the clipped rectangle of the packed
                // store.
                pSourcePixel += srcStartX + Width * srcStartY;

                ushort* pDestPixel = (ushort*)bData.Scan0.ToPointer();
                pDestPixel += destIndexStart;

                for (int y = srcStartY; y <= srcEndY; y++) {
                    for (int x = srcStartX; x <= srcEndX; x++) {

                        ushort sourcePixel = *pSourcePixel;
                        *pDestPixel = sourcePixel;

                        pDestPixel += 1;
                        pSourcePixel += 1;
                    }

                    pSourcePixel += srcRowIncrement;
                    pDestPixel += destRowIncrement;
                }
            }
        }

        /// <summary>
        /// Draws every pixel except those that equal the 565 transparent value. Pixels that are
        /// drawn are copied at alphaFactor 256 or more and blended at lower values.
        /// </summary>
        protected unsafe void _BlendToBitmap(
            BitmapData bData,
            int srcStartX,
            int srcEndX,
            int srcStartY,
            int srcEndY,
            int srcRowIncrement,
            int destStartX,
            int destStartY,
            int destRowIncrement,
            int alphaFactor,
            ImageUtility.Color565 transparentColor) {

            // Decided once before the loops, since the factor is the same for every pixel.
            bool needsBlending = (alphaFactor < 256);
            ushort transparent565 = transparentColor.Value;

            ushort* pDestPixel = (ushort*)bData.Scan0.ToPointer();
            pDestPixel += destStartX + (bData.Stride >> 1) * destStartY;

            ushort* pSourcePtr = (ushort*)PixelsPtr;
            pSourcePtr += srcStartX + Width * srcStartY;

            for (int y = srcStartY; y <= srcEndY; y++) {
                for (int x = srcStartX; x <= srcEndX; x++) {

                    ushort sourcePixel = *pSourcePtr;
                    // The comparison is on the raw 16-bit value, so only an exact 565 match is
                    // skipped.
                    if (sourcePixel != transparent565) {

                        if (needsBlending) {

                            ushort destPixel = *pDestPixel;

                            ushort blendPixel = BlendPixel(sourcePixel, destPixel, alphaFactor);
                            *pDestPixel = blendPixel;

                        } else {

                            *pDestPixel = sourcePixel;
                        }
                    }
                    
                    pDestPixel += 1;
                    pSourcePtr += 1;
                }
                pSourcePtr += srcRowIncrement;
                pDestPixel += destRowIncrement;
            }
        }

        /// <summary>
        /// Blends every pixel in the rectangle with the same factor, which the dispatch only passes
        /// when it is below 256.
        /// </summary>
        protected virtual unsafe void _BlendToBitmap(
            BitmapData bData,
            int srcStartX,
            int srcEndX,
            int srcStartY,
            int srcEndY,
            int srcRowIncrement,
            int destStartX,
            int destStartY,
            int destRowIncrement,
            int alphaFactor) {

            unsafe {

                ushort* pDestPixel = (ushort*)bData.Scan0.ToPointer();
                pDestPixel += destStartX + (bData.Stride >> 1)*destStartY;

                ushort* pSourceIndex = (ushort*)PixelsPtr;
                pSourceIndex += srcStartX + Width*srcStartY;

                for (int y = srcStartY; y <= srcEndY; y++) {
                    for (int x = srcStartX; x <= srcEndX; x++) {

                        ushort sourcePixel = *pSourceIndex;
                        ushort destPixel = *pDestPixel;

                        ushort blendPixel = BlendPixel(sourcePixel, destPixel, alphaFactor);
                        *pDestPixel = blendPixel;

                        pDestPixel += 1;
                        pSourceIndex += 1;
                    }
                    pSourceIndex += srcRowIncrement;
                    pDestPixel += destRowIncrement;
                }
            }
        }

        /// <summary>
        /// Weighted average of each 565 field with weights alphaFactor and 256 - alphaFactor. For a
        /// 5-bit field with source 31, destination 0 and factor 128: (31*128 + 0*128)&gt;&gt;8 =
        /// 15.
        /// </summary>
        protected ushort BlendPixel(ushort srcPixel, ushort destPixel, int alphaFactor) {

            int destAlphaFactor = 256 - alphaFactor;

            int srcRed = srcPixel & 31; // 5 bits
            int srcGreen = (srcPixel >> 5) & 63; // 6 bits
            int srcBlue = (srcPixel >> 11) & 31; // 5 bits

            int destRed = destPixel & 31; // 5 bits
            int destGreen = (destPixel >> 5) & 63; // 6 bits
            int destBlue = (destPixel >> 11) & 31; // 5 bits

            int blendRed = ((srcRed * alphaFactor) + (destRed * destAlphaFactor)) >> 8;
            int blendGreen = ((srcGreen * alphaFactor) + (destGreen * destAlphaFactor)) >> 8;
            int blendBlue = ((srcBlue * alphaFactor) + (destBlue * destAlphaFactor)) >> 8;

            ushort blendPixel = (ushort)(blendRed | (blendGreen << 5) | (blendBlue << 11));
            return blendPixel;
        }

        /// <summary>
        /// Builds a new 565 image one SetPixel at a time, from the packed store read in row order.
        /// The caller owns the returned image.
        /// </summary>
        public unsafe Bitmap GenerateBitmap() {
            Bitmap canvas = new Bitmap(Width, Height, PixelFormat.Format16bppRgb565);

            ushort *pSrcPixel = (ushort*)PixelsPtr;

            for (int y = 0; y < Height; y++) {
                for (int x = 0; x < Width; x++) {
                    ushort pixel16bppRgb565 = *pSrcPixel;
                    Color pixelColor = ConvertColor565ToColor(pixel16bppRgb565);
                    canvas.SetPixel(x, y, pixelColor);

                    pSrcPixel += 1;
                }
            }

            return canvas;
        }
        /// <summary>
        /// Writes the version, height, width and then every pixel as a ushort, to filename +
        /// ".bin". Any exception is swallowed, so a failed write leaves no .bin or a partial one
        /// and is not reported.
        /// </summary>
        public unsafe void Save(string filename) {
            try {
                filename += ".bin";
                FileStream fileStream = new FileStream(filename, FileMode.Create);
                BinaryWriter fileWriter = new BinaryWriter(fileStream);
                fileWriter.Write(FileFormatVersion);
                fileWriter.Write(Height);
                fileWriter.Write(Width);

                ushort* pSrcPixel = (ushort*)PixelsPtr;
                for (int y = 0; y < Height; y++) {
                    for (int x = 0; x < Width; x++) {
                        fileWriter.Write(*pSrcPixel);
                        pSrcPixel += 1;
                    }
                }
                fileWriter.Close();
                fileStream.Close();
            } catch {
            }
        }


        /// <summary>
        /// Returns the cached object for this exact path if present, otherwise reads srcFilename +
        /// ".bin". A missing file, a wrong version, a short file or any read error yields null, and
        /// null results are never cached.
        /// </summary>
        public unsafe static BitmapPixels LoadFromFile(string srcFilename) {

            FileStream fileStream = null;
            BinaryReader fileReader = null;

            BitmapPixels bmpPixels;
            // Cache hits skip the disk entirely, even if the .bin has since changed or been
            // deleted.
            if (_bitmapCache.TryGetValue(srcFilename, out bmpPixels)) {
                return bmpPixels;
            }

            string filename = srcFilename + ".bin";

            try {
                if (!File.Exists(filename)) {
                    // file does not exist, so just return failure
                    bmpPixels = null;
                } else {                    
                    fileStream = new FileStream(filename, FileMode.Open);
                    fileReader = new BinaryReader(fileStream);
                    int version = fileReader.ReadInt32();

                    // check for format version 2 
                    if (version != FileFormatVersion) {
                        // The early return still runs the finally block, and it skips the cache
                        // insert below.
                        Log.Warn("BitmapData.Load() - encountered outdated format: {0} != {1}", version, FileFormatVersion);
                        return null;
                    }
                    int height = fileReader.ReadInt32();
                    int width = fileReader.ReadInt32();

                    int bytes565 = 2 * height * width;
                    // Allocated before the pixel bytes are read, since the size comes from the
                    // header alone.
                    IntPtr pPixels = MemoryManager.AllocatePermanent(bytes565);
                    ushort* pDestPixel = (ushort*)pPixels.ToPointer();

                    int bytes = width * height * 2;
                    byte[] pixelData = fileReader.ReadBytes(bytes);
                    // A truncated file throws here, and the catch turns it into a null result.
                    if (pixelData.Length < bytes) {
                        throw new EndOfStreamException();
                    }

                    // A zero-size header makes pixelData empty, and taking the address of element
                    // 0 then throws; that is also caught and returns null.
                    fixed(byte* pSrcData = &pixelData[0]) {
                        ushort* pSrcPixel = (ushort*)pSrcData;
                        for (int y = 0; y < height; y++) {
                            for (int x = 0; x < width; x++) {
                                ushort pixel565 = *pSrcPixel;
                                *pDestPixel = pixel565;
                                pSrcPixel += 1;
                                pDestPixel += 1;
                            }
                        }
                    }

                    bmpPixels = new BitmapPixels() {
                        Height = height,
                        Width = width,
                        PixelsPtr = pPixels,
                    };
                }
            } catch (Exception ex) {
                Log.Error("AlphaBitmap.LoadFromFile({0}) - failed with exception: {1}", filename, ex);
                bmpPixels = null;
            } finally {
                try {
                    if (fileReader != null) {
                        fileReader.Close();
                    }
                    if (fileStream != null) {
                        fileStream.Close();
                        fileStream.Dispose();
                    }
               } catch {
                }
            }

            // Only successful loads are cached, so a later call after a failure tries the disk
            // again.
            if (bmpPixels != null) {
                _bitmapCache.Add(srcFilename, bmpPixels);
            }

            return bmpPixels;
        }



        /// <summary>
        /// Copies an image into a newly allocated packed 565 store. LockBits converts the image to
        /// 565, and any row padding is removed so the store meets the no-padding rule. Returns null
        /// after logging if any step throws.
        /// </summary>
        public unsafe static BitmapPixels CreateDataFromBitmap(Bitmap b) {

            int bytes565 = 2 * (b.Height * b.Width);

            BitmapData pixelBmpData = null;
            try {

                // Read-only lock in 565 format; the finally block unlocks it on both success and
                // failure.
                pixelBmpData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format16bppRgb565);
                var stride = pixelBmpData.Stride;

                IntPtr scan0 = (IntPtr)pixelBmpData.Scan0.ToPointer();

                var pPixels = MemoryManager.AllocatePermanent(bytes565);

                // NOTE: this code should only execute once on the first load,
                // because the first load always causes the bin file to be regenerated 

                if (stride == b.Width * 2) {

                    // Rows have no padding, so the whole block is copied in one call.
                    MemoryManager.MemoryCopy(pPixels, scan0, (uint)bytes565);

                } else {

                    // Padding in ushorts per row: width 3 with stride 8 gives (8 - 6)/2 = 1 pixel
                    // skipped after each row.
                    int extraIncrement = (stride - 2*b.Width) / sizeof(ushort);

                    ushort *pSrcPixel = (ushort*)scan0.ToPointer();
                    ushort *pDestPixel = (ushort*)pPixels;

                    for (int y = 0; y < b.Height; y++) {
                        for (int x = 0; x < b.Width; x++) {
                            *pDestPixel = *pSrcPixel;
                            pDestPixel += 1;
                            pSrcPixel += 1;
                        }
                        pSrcPixel += extraIncrement;
                    }
                }

                // The new store owns pPixels; the image can be released on its own afterwards.
                var alphaMask = new BitmapPixels() {
                    Height = b.Height,
                    Width = b.Width,
                    PixelsPtr = pPixels,
                };

                return alphaMask;

            } catch (Exception ex) {

                // This path returns null without freeing the memory already allocated.
                Log.Error("CreateDataFromBitmap() - exception: {0}, {1}", b, ex);
                return null;

            } finally {

                if (pixelBmpData != null) {
                    b.UnlockBits(pixelBmpData);
                }
            }
        }


        /// <summary>
        /// Packs 8-bit channels into 565 with red in bits 11-15 and blue in bits 0-4; pure red
        /// (255, 0, 0) becomes 31&lt;&lt;11.
        /// </summary>
        public static ushort ConvertColorToRgb565(Color c) {
            int r = c.R >> 3;
            int g = c.G >> 2;
            int b = c.B >> 3;
            ushort c565 = (ushort)((r << 11) | (g << 5) | b);
            return c565;
        }
        /// <summary>
        /// Expands 565 back to 8 bits per channel by shifting left, so full fields come back as 248
        /// for red and blue and 252 for green.
        /// </summary>
        public static Color ConvertColor565ToColor(ushort c565) {
            // Gives all-ones exact white, which the shift alone would turn into (248, 252, 248).
            if (c565 == 0xFFFF) {
                return Color.White;
            }
            int r = (c565 >> 11) << 3;
            int g = ((c565 >> 5) & 0x3F) << 2;
            int b = ((c565 & 0x1F) << 3);
            Color c = Color.FromArgb(r, g, b);
            return c;
        }
    }
    #endregion AlphaBitmapData
    /// <summary>
    /// Regenerates the .bin caches for every PNG in the Instruments images folder.
    /// </summary>
    public static void RebuildBinFiles() {
        string asmPath = Constants.ImagesDir + @"Instruments/";
        string[] imageFiles = Directory.GetFiles(asmPath, "*.png");
        _RebuildBinFiles(imageFiles);
    }
    /// <summary>
    /// Accepts both image paths and .bin paths, and turns each into the matching pair of image file
    /// and .bin file.
    /// </summary>
    static void _RebuildBinFiles(string[] imageFiles) {
        foreach (var f in imageFiles) {
            string binFile;
            string pngFile;
            if (f.EndsWith(".bin")) {
                binFile = f;
                pngFile = f.Replace(".bin", "");
            } else {
                binFile = f + ".bin";
                pngFile = f;
            }

            // if the bitmap has _mask suffix 
            if (f.Contains("_mask.")) {
                // Mask images have their opacity bytes rebuilt and written through SaveAlphaMask,
                // which overwrites the mask .bin.
                var maskBitmap = new System.Drawing.Bitmap(pngFile);
                var alphaBin = AlphaBitmap.LoadImageMaskFromBitmap(maskBitmap);
                AlphaBitmap.SaveAlphaMask(pngFile, alphaBin);
            } else {

                // The old pixel .bin is deleted, so that the constructor below misses it on disk
                // and decodes the PNG again.
                if (File.Exists(binFile)) {
                    File.Delete(binFile);
                }
                // The filename constructor writes the fresh .bin as a side effect. If this path is
                // already in BitmapPixels' memory cache, the constructor takes it from there and
                // no .bin is written.
                var shortData = new AlphaBitmap(pngFile);
            }
        }
    }
}
