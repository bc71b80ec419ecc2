/*
 * Wraps an image held as a System.Drawing Bitmap, as an unmanaged BitmapPixels buffer of 32-bit
 * pixels, or as both, plus an optional per-pixel byte mask indexed [y, x]. Constructors set the
 * backing first and then call Init, which fixes the name and id and records Bitmaps in static
 * registries keyed by id and by Bitmap object. Masks and pixel buffers are read from ".bin" cache
 * files, each with an int32 version, height and width header, before any image file is tried. In
 * night mode the Bitmap and BitmapData getters lazily build darkened copies, and
 * NightModeDataSource marks when they must be rebuilt. The nested BitmapPixels class clips a
 * source rectangle to a locked destination and then copies or blends it with pointer loops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using static lorriRo.Utilities;

namespace lorriRo
{
	public class AlphaBitmap : IDisposable
	{
		/// <summary>
		/// Maps each registered id to its ToString text; Init adds an entry only for an instance
		/// that wraps a Bitmap not already registered, and Dispose removes it.
		/// </summary>
		public static Dictionary<int, string> ActiveBitmaps = new Dictionary<int, string>();
		/// <summary>
		/// Maps ids to names once disposed; Dispose uses it as a guard, so a second Dispose of the
		/// same id does nothing.
		/// </summary>
		public static Dictionary<int, string> DisposedBitmaps = new Dictionary<int, string>();
		/// <summary>
		/// Sum of Width x Height over the Bitmaps currently owned by an instance, raised in Init
		/// and lowered in Dispose.
		/// </summary>
		public static int ActivePixelCount = 0;
		public bool UsesTransparentColor = true;
		/// <summary>
		/// Keyed by the Bitmap object itself, pointing to the first AlphaBitmap that registered it;
		/// a later wrapper of the same object finds it here in Init.
		/// </summary>
		private static Dictionary<Bitmap, AlphaBitmap> xSharedBitmapReferences = new Dictionary<Bitmap, AlphaBitmap>();
		private string name;
		public int Height;
		public int Width;
		public bool UsesNightModeBitmap;
		public Bitmap NightModeBitmap;
		private Bitmap bitmap = null;
		/// <summary>
		/// Normal pixel buffer; darkBitmapData holds its darkened night-mode copy, built lazily by
		/// the BitmapData getter.
		/// </summary>
		private BitmapPixels BitmapDataValue = null;
		private BitmapPixels darkBitmapData = null;
		private Color transparentColor;
		private byte[,] alphaFactors = null;
		private bool ownsBitmap;
		private int id;
		private static int currentBitmapId = 1;
		private static readonly object registryLock = new object();
		/// <summary>
		/// Dirty flag for the night-mode Bitmap: true means it must be regenerated on next use. It
		/// starts true, CreateNightModeDataIfNecessary clears it and CopyFrom sets it again.
		/// </summary>
		private bool NightModeDataSource = true;

		/// <summary>
		/// Derives the mask path by replacing every occurrence of Constants.ImageFileEndBitmap with
		/// Constants.ImageMaskEndString, and loads without a mask when that file is absent.
		/// </summary>
		public static AlphaBitmap CreateWithMask(string filepath)
		{
			string maskFilepath = filepath.Replace(Constants.ImageFileEndBitmap, Constants.ImageMaskEndString);
			if (File.Exists(maskFilepath))
			{
				return new AlphaBitmap(filepath, maskFilepath);
			}
			else
			{
				return new AlphaBitmap(filepath);
			}
		}

		public string Name
		{
			get { return name; }
			private set { name = value; }
		}

		public bool HasBitmap
		{
			get { return bitmap != null; }
		}

		/// <summary>
		/// On first access with no Bitmap, one is generated from the pixel buffer and kept. In
		/// night mode with UsesNightModeBitmap set, the darkened Bitmap is returned instead and is
		/// rebuilt first if the dirty flag is set.
		/// </summary>
		public Bitmap Bitmap
		{
			get
			{
				if (bitmap == null)
				{
					if (BitmapDataValue != null)
					{
						bitmap = BitmapDataValue.GenerateBitmap(Name);
					}
				}
				if(UsesNightModeBitmap)
				{
					if(AppContext.IsNightMode)
					{
						if(NightModeDataSource)
						{
							CreateNightModeDataIfNecessary();
						}
						return NightModeBitmap;
					}
				}

				return bitmap;
			}
			private set { bitmap = value; }
		}


		/// <summary>
		/// Builds the darkened Bitmap from the normal one; it requires bitmap to be non-null.
		/// Clearing the flag first makes repeat calls no-ops until CopyFrom marks the image dirty
		/// again.
		/// </summary>
		private unsafe void CreateNightModeDataIfNecessary()
		{
			if(!NightModeDataSource)
			{
				return;
			}

			NightModeDataSource = false;
			if(NightModeBitmap == null)
			{
				NightModeBitmap = new Bitmap(bitmap.Width, bitmap.Height);
			}

			// Dropping the darkened pixel buffer forces the BitmapData getter to rebuild it from
			// the new dark image.
			darkBitmapData = null;

			BitmapData darkData = null;
			System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
			try
			{
				darkData = NightModeBitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

				IntPtr darkScanZero = darkData.Scan0;

				BitmapData normalData = null;
				// The nested try/finally blocks release each lock even if the second LockBits or
				// DarkenImage throws.
				try
				{
					normalData = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

					IntPtr normalScanZero = normalData.Scan0;
					ImageUtility.DarkenImage(normalScanZero, darkScanZero, bitmap.Width, bitmap.Height, 5, 3, 0);
				}
				finally
				{
					if (normalData != null)
					{
						bitmap.UnlockBits(normalData);
					}
				}
			}
			finally
			{
				if (darkData != null)
				{
					NightModeBitmap.UnlockBits(darkData);
				}
			}

			if(NightModeBitmap == null)
			{
				NightModeBitmap = bitmap;
			}
		}

		/// <summary>
		/// In night mode with UsesNightModeBitmap set, returns a darkened buffer built on first
		/// use. It is built from the raw pixels when they exist, otherwise from the darkened
		/// Bitmap, and it is null when neither backing exists. The setter replaces only the normal
		/// buffer.
		/// </summary>
		public BitmapPixels BitmapData
		{
			get
			{
				if (AppContext.IsNightMode)
				{
					if (UsesNightModeBitmap)
					{
						if (darkBitmapData == null)
						{
							if(BitmapDataValue != null && BitmapDataValue.PixelsPtr != IntPtr.Zero)
							{
								darkBitmapData = new BitmapPixels(Width, Height);
								ImageUtility.DarkenImage(BitmapDataValue.PixelsPtr, darkBitmapData.PixelsPtr, Width, Height, 5, 3, 0);
							}
							else if (bitmap != null)
							{
								CreateNightModeDataIfNecessary();
								darkBitmapData = BitmapPixels.CreateDataFromBitmap(NightModeBitmap);
							}
						}

						return darkBitmapData;
					}
				}

				return BitmapDataValue;
			}
			set { BitmapDataValue = value; }
		}

		public Color TransparentColor
		{
			get { return transparentColor; }
			set { transparentColor = value; }
		}

		public byte[,] AlphaFactors
		{
			get { return alphaFactors; }
			set { alphaFactors = value; }
		}

		/// <summary>
		/// Must run after the constructor has set bitmap or BitmapData, because it takes Width and
		/// Height from whichever exists and registers only Bitmap-backed instances.
		/// </summary>
		private void Init(string name)
		{
			Paths.FixPath(ref name);
			int slashPos = name.LastIndexOf('/');
			if (slashPos >= 0)
			{
				name = name.Substring(slashPos + 1);
			}

			// A second Init on the same instance is refused, so the id and registry entries are
			// never assigned twice.
			if(id > 0)
			{
				lorriRo.Log.Error("AlpaBitmap already initialized", new object[] { name });
				return;
			}
			id = currentBitmapId++;
			this.name = name + " id " + id.ToString();
			// Registry changes happen under registryLock, the same lock Dispose takes.
			lock (registryLock)
			{
			if (bitmap != null)
			{
				Width = bitmap.Width;
				Height = bitmap.Height;
				// Wrapping a Bitmap that another instance already registered makes both instances
				// non-owners and gives this one the other's id. Neither then disposes the Bitmap,
				// and because they share an id they also share the DisposedBitmaps guard.
				if (xSharedBitmapReferences.ContainsKey(bitmap))
				{
					this.name = "Shared " + this.name;
					AlphaBitmap share = xSharedBitmapReferences[bitmap];
					share.ownsBitmap = false;
					id = share.id;
					ownsBitmap = false;
					return;
				}
				int pixelCount = bitmap.Height * bitmap.Width;
				xSharedBitmapReferences.Add(bitmap, this);
				ownsBitmap = true;
				ActiveBitmaps.Add(id, ToString());
				ActivePixelCount += pixelCount;
				return;
			}
			}

			// Pixel-only instances get their size from the buffer and are not entered in
			// ActiveBitmaps or the pixel count.
			if(BitmapData != null)
			{
				Height = BitmapData.Height;
				Width = BitmapData.Width;
			}
		}

		public AlphaBitmap(string name, BitmapPixels bitmapData)
		{
			BitmapData = bitmapData;
			Init(name);
		}

		/// <summary>
		/// Creates a blank Bitmap of the given size and passes it to the Bitmap constructor, so it
		/// is registered and owned like a loaded image.
		/// </summary>
		public AlphaBitmap(string name, int width, int height) : this(name, Bitmaps.Create(name, width, height, Bitmaps.PixelFormat)) { }

		public AlphaBitmap(string name, Bitmap image)
		{
			bitmap = image;
			transparentColor = iColors.DefaultTransparent;
			Init(name);
		}

		/// <summary>
		/// The mask is loaded after Init because EnsureMaskValid compares it with the Width and
		/// Height that Init sets.
		/// </summary>
		public AlphaBitmap(string name, Bitmap image, Bitmap maskImage)
		{
			bitmap = image;
			Init(name);
			LoadImageMask(maskImage);
		}

		public AlphaBitmap(string name, Bitmap image, string maskFilename)
		{
			bitmap = image;
			Init(name);
			LoadImageMask(maskFilename);
		}

		public AlphaBitmap(string filename) : this(filename, true)
		{
		}

		/// <summary>
		/// With useBin set, the ".bin" pixel cache is tried first. If it is missing or unreadable,
		/// the image file is loaded and converted to a pixel buffer, so a successful load keeps
		/// both backings.
		/// </summary>
		public AlphaBitmap(string filename, bool useBin)
		{
			if(useBin)
			{
				BitmapData = BitmapPixels.LoadFromFile(filename);
			}

			if (BitmapData == null)
			{
				bitmap = Bitmaps.LoadFromFile(filename);
				if (bitmap != null)
				{
					BitmapData = BitmapPixels.CreateDataFromBitmap(bitmap);
					if (useBin)
					{
						BitmapData.Save(filename);
					}
				}
				else
				{
					lorriRo.Log.Error("Why does load from file fail? {0}", new object[] {filename});
				}
			}

			transparentColor = iColors.DefaultTransparent;
			Init(filename);
		}

		public AlphaBitmap(string filename, string maskFilename) : this(filename)
		{
			LoadImageMask(maskFilename);
		}

		/// <summary>
		/// Discards a mask whose dimensions are not exactly [Height, Width]. For example, a 10 x 20
		/// mask on a 20-wide, 12-high image is logged and set to null.
		/// </summary>
		private void EnsureMaskValid()
		{
			if (alphaFactors == null || alphaFactors.GetLength(1) != Width || alphaFactors.GetLength(0) != Height)
			{
				lorriRo.Log.Error("when creating a map, we have a bad alpha array", new object[] {alphaFactors, Height, Width, this});
				alphaFactors = null;
			}
		}

		/// <summary>
		/// The finalizer relies on the DisposedBitmaps guard in Dispose to stay harmless after an
		/// explicit Dispose.
		/// </summary>
		~AlphaBitmap()
		{
			Dispose();
		}

		/// <summary>
		/// Labels the backing: Double when both exist, Bin for pixels only, Single for a Bitmap
		/// only. Reading BitmapData here can build night-mode data, so the catch keeps ToString
		/// from throwing.
		/// </summary>
		public override string ToString()
		{
			string maskString = alphaFactors != null ? " (Indexed)" : "";
			try
			{
				if (BitmapData != null)
				{
					if (bitmap != null)
					{
						return "AlphaBitmap (Double): " + Name + " " + Height.ToString() + " x " + Width.ToString() + " = " + (Height*Width).ToString() + " pixels" + maskString;
					}
					else
					{
						return "AlphaBitmap (Bin): " + Name + " " + Height.ToString() + " x " + Width.ToString() + " = " + (Height * Width).ToString() + " pixels" + maskString;
					}
				}
				else if (bitmap != null)
				{
					return "AlphaBitmap (Single): " + Name + " " + Height.ToString() + " x " + Width.ToString() + " = " + (Height * Width).ToString() + " pixels" + maskString;
				}
				else
				{
					return "AlphaBitmap (?): " + Name + " pixels" + maskString;
				}
			}
			catch
			{
				return "AlphaBitmap (ToString Exception): " + Name + " pixels" + maskString;
			}
		}

		/// <summary>
		/// A null or empty name leaves the current mask untouched. Otherwise the mask is replaced,
		/// and a failed load leaves it null.
		/// </summary>
		public void LoadImageMask(string maskFilename)
		{
			if (!String.IsNullOrEmpty(maskFilename))
			{
				alphaFactors = LoadCachedImageMask(maskFilename);
				if (alphaFactors == null)
				{
					lorriRo.Log.WarnLimited("Couldn't load image mask from string", new object[] {maskFilename});
				}

				EnsureMaskValid();
			}
		}

		public void LoadImageMask(Bitmap maskBitmap)
		{
			alphaFactors = LoadImageMaskFromBitmap(maskBitmap);
			EnsureMaskValid();
		}

		/// <summary>
		/// Cache of masks by file path, including null results, so a path that failed once is not
		/// loaded again.
		/// </summary>
		private static Dictionary<string, byte[,]> LoadedMasks = new Dictionary<string, byte[,]>();

		/// <summary>
		/// Tries the binary mask cache first and falls back to decoding the image file, disposing
		/// the temporary Bitmap once the mask has been copied out.
		/// </summary>
		private static byte[,] LoadCachedImageMask(string filepath)
		{
			if (LoadedMasks.ContainsKey(filepath))
			{
				return LoadedMasks[filepath];
			}

			byte[,] alphaFactors = LoadAlphaMask(filepath);
			if (alphaFactors == null)
			{
				try
				{
					Bitmap maskBitmap = Bitmaps.LoadFromFile(filepath);
					alphaFactors = LoadImageMaskFromBitmap(maskBitmap);
					if (maskBitmap != null)
					{
						maskBitmap.Dispose();
					}
				}
				catch (Exception e)
				{
					lorriRo.Log.Error("There was an error loading the image mask {0}, the exception was {1}", new object[] {filepath, e});
				}
			}

			LoadedMasks.Add(filepath, alphaFactors);

			return alphaFactors;
		}

		/// <summary>
		/// Reads the mask cache at filename + ".bin". If the source file exists and was written
		/// after the cache, the cache is deleted and null returned so the caller rebuilds from the
		/// image. A missing source with a present cache still reads the cache.
		/// </summary>
		public static byte[,] LoadAlphaMask(string filename)
		{
			byte[,] results;
			Stream fs = null;
			try
			{
				string binFilename = filename + ".bin";

				var checkedFile = new FileInfo(filename);
				if (checkedFile.Exists)
				{
					var binFile = new FileInfo(binFilename);
					if (binFile.Exists)
					{
						DateTime binwriteTime = binFile.LastWriteTimeUtc;
						if (checkedFile.LastWriteTimeUtc.Ticks > binwriteTime.Ticks)
						{
							Paths.TryDeleteFile(binFilename);
							return null;
						}
					}
				}

				filename = binFilename;
				if (!Paths.FileExists(filename))
				{
					return null;
				}


				fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None);
				byte[] buffer;
				// GetShared may return a different stream holding the data; in that case the file
				// stream is closed at once and the returned stream is read.
				Stream sharedfs = Utilities.MemoryStreams.GetShared("CB-AM", fs, (int)fs.Length, false, out buffer);
				if(fs != sharedfs)
				{
					fs.Close();
					fs = sharedfs;
				}

				BinaryReader reader = new BinaryReader(fs);
				// The header version must equal BitmapPixels.FileFormatVersion, the same value
				// SaveAlphaMask writes; any other value returns null.
				int version = reader.ReadInt32();
				if (version != (AlphaBitmap.BitmapPixels.FileFormatVersion))
				{
					return null;
				}

				int height = reader.ReadInt32();
				int width = reader.ReadInt32();

				// The body is height x width bytes in row-major order, matching the layout
				// SaveAlphaMask writes.
				results = new byte[height, width];

				for (int y = 0; y < height; ++y)
				{
					for (int x = 0; x < width; ++x)
					{
						results[y, x] = reader.ReadByte();
					}
				}

				reader.Close();
			}
			catch (Exception e)
			{
				lorriRo.Log.Error("Trouble restoring alpha bitmap from file: {0} {1}", new object[] { filename, e});
				return null;
			}
			finally
			{
				try
				{
					if (fs != null)
					{
						fs.Close();
					}
				}
				catch { }
			}

			return results;
		}

		/// <summary>
		/// Writes the layout LoadAlphaMask reads to filename + ".bin", creating the directory and
		/// overwriting any existing file. A null mask writes nothing.
		/// </summary>
		public static void SaveAlphaMask(string filename, byte[,] alphaFactors)
		{
			if (alphaFactors == null)
			{
				return;
			}

			Paths.EnsureDirectoryExistsForFilePath(filename);
			filename += ".bin";
			FileStream fs = new FileStream(filename, FileMode.Create);
			BinaryWriter bw = new BinaryWriter(fs);

			bw.Write(AlphaBitmap.BitmapPixels.FileFormatVersion);	// version

			int height = alphaFactors.GetLength(0);
			int width = alphaFactors.GetLength(1);

			bw.Write(height);
			bw.Write(width);

			for (int y = 0; y < height; ++y)
			{
				for (int x = 0; x < width; ++x)
				{
					byte val = alphaFactors[y, x];
					bw.Write(val);
				}
			}

			bw.Close();
			fs.Close();
		}

		/// <summary>
		/// Returns null for a null Bitmap. Otherwise it allocates a [Height, Width] array and fills
		/// it with the overload below.
		/// </summary>
		public static byte[,] LoadImageMaskFromBitmap(Bitmap alphaBitmap)
		{
			if (alphaBitmap == null)
			{
				return null;
			}
			byte[,] results = new byte[alphaBitmap.Height,alphaBitmap.Width];
			LoadImageMaskFromBitmap(alphaBitmap, results);
			return results;
		}

		public static unsafe void LoadImageMaskFromBitmap(Bitmap alphaBitmap, byte[,] alphaFactors)
		{
			BitmapData alphaData = alphaBitmap.LockBits(new System.Drawing.Rectangle(0, 0, alphaBitmap.Width, alphaBitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, lorriRo.Bitmaps.PixelFormat);
			try
			{
				IntPtr alphaScanZero = alphaData.Scan0;
				// Stride in bytes divided by bytes per pixel gives pixels per scan line; any
				// excess over Width is padding skipped after each row.
				int alphaStride = alphaData.Stride / Bitmaps.PixelFormatByteSize;
				uint* alphaScanLine = (uint*)alphaScanZero.ToPointer();
				int alphaLineRemainder = alphaStride - alphaBitmap.Width;
				int x = 0;
				int maxWidth = alphaBitmap.Width;
				int maxHeight = alphaBitmap.Height;
				for (int y = 0; y < maxHeight; ++y)
				{
					for (x = 0; x < maxWidth; ++x)
					{
						// The mask value is the lowest byte of each 32-bit pixel in
						// Bitmaps.PixelFormat.
						byte alpha = (byte)(*alphaScanLine & 0x000000ff);
						alphaFactors[y, x] = alpha;
						++alphaScanLine;
					}

					alphaScanLine += alphaLineRemainder;
				}
			}
			finally
			{
				alphaBitmap.UnlockBits(alphaData);
			}
		}

		/// <summary>
		/// Does nothing if a mask already exists. A new mask starts all zero, and a defaultOpacity
		/// of 0 leaves it that way.
		/// </summary>
		public void EnsureAlphaFactorsExist(bool createFromTransparentColor, byte defaultOpacity)
		{
			if (alphaFactors != null)
			{
				return;
			}

			alphaFactors = new byte[Height, Width];

			if (defaultOpacity != 0)
			{
				// When matching the transparent colour with no Bitmap available, the mask stays
				// all zero.
				if (createFromTransparentColor)
				{
					if (bitmap == null)
					{
						return;
					}


					for (int y = 0; y < Height; ++y)
					{
						for (int x = 0; x < Width; ++x)
						{
							byte val;
							// Compares by GetPixel per pixel: an exact match with TransparentColor
							// gets 0, any other pixel gets defaultOpacity.
							val = (bitmap.GetPixel(x, y) == TransparentColor) ? (byte)0 : defaultOpacity;
							alphaFactors[y, x] = val;
						}
					}
					return;
				}

				for (int y = 0; y < Height; ++y)
				{
					for (int x = 0; x < Width; ++x)
					{
						alphaFactors[y, x] = defaultOpacity;
					}
				}
			}
		}

		/// <summary>
		/// Copies the width x height region at (x, y) of sourceMap to the top-left of this image,
		/// through the pixel buffer path when the source has pixels and through Graphics.DrawImage
		/// otherwise.
		/// </summary>
		public void CopyFrom(AlphaBitmap sourceMap, int x, int y, int width, int height)
		{
			// Marks the night-mode image dirty because the normal pixels are about to change.
			NightModeDataSource = true;
			if(sourceMap.BitmapData != null)
			{
				if (bitmap == null && BitmapDataValue != null)
				{
					bitmap = BitmapDataValue.GenerateBitmap(Name);
				}
				BitmapData bData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height),
					System.Drawing.Imaging.ImageLockMode.ReadWrite, lorriRo.Bitmaps.PixelFormat);
				try
				{
					// The null selects the byte[,] overload. With masterAlpha 256 and no mask,
					// this copies the width x height region of sourceMap at (x, y) onto this
					// bitmap's top-left, clipped to this bitmap.
					sourceMap.BitmapData.BlendToBitmap(bData, x, x + width - 1, y, y + height - 1, 0, 0, 256, null);
				}
				finally
				{
					bitmap.UnlockBits(bData);
				}
			}
			else
			{
				var gmp = Graphics.FromImage(Bitmap);
				gmp.DrawImage(sourceMap.Bitmap, 0, 0, new System.Drawing.Rectangle(x, y, width, height), GraphicsUnit.Pixel);
				gmp.Dispose();
			}

			// Mask entries are read from sourceMap at the region offset. A new mask here is sized
			// to the region only, so it matches [Height, Width] only when the region does.
			if (sourceMap.alphaFactors != null)
			{
				if (this.alphaFactors == null)
				{
					this.alphaFactors = new byte[height, width];
				}
				for (int destY = 0; destY < height; ++destY)
				{
					for (int destX = 0; destX < width; ++destX)
					{
						byte alpha = sourceMap.alphaFactors[destY + y, destX + x];
						this.alphaFactors[destY, destX] = alpha;
					}
				}
			}
			else
			{
				Bitmap bitmap = this.Bitmap;
				// With no source mask, the copied region of an existing mask is set fully opaque.
				if (this.alphaFactors != null)
				{
					for (int destY = 0; destY < height; ++destY)
					{
						for (int destX = 0; destX < width; ++destX)
						{
							this.alphaFactors[destY, destX] = 255;
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes the id from ActiveBitmaps and, on the first call for that id, records it as
		/// disposed. Only an owning instance disposes the Bitmap, subtracts its pixels and drops
		/// the shared-reference entry; a non-owner just clears its field. Exceptions are logged,
		/// not rethrown.
		/// </summary>
		public void Dispose()
		{
			try
			{
				lock (registryLock)
				{
				if (ActiveBitmaps.ContainsKey(id))
				{
					ActiveBitmaps.Remove(id);
				}

				if (!DisposedBitmaps.ContainsKey(id))
				{
					DisposedBitmaps.Add(id, Name);
					if (bitmap != null)
					{
						if (ownsBitmap)
						{
							int decCount = Height * Width;
							ActivePixelCount -= decCount;
							bitmap.Dispose();
							if (xSharedBitmapReferences.ContainsKey(bitmap))
							{
								xSharedBitmapReferences.Remove(bitmap);
							}
						}
						bitmap = null;
					}
				}
				}
			}
			catch (Exception e)
			{
				lorriRo.Log.Error("Error disposing of alpha bitmap {0}, exception {1}", new object[] {Name, e});
			}
		}

		/// <summary>
		/// Raw image held in unmanaged memory as Width x Height packed 32-bit pixels with no row
		/// padding, so the pointer code uses Width as its row pitch.
		/// </summary>
		public class BitmapPixels
		{
			public static int TotalLoadingTimeMsec = 0;
			/// <summary>
			/// Stays IntPtr.Zero if allocation failed; the BitmapData getter checks for this before
			/// darkening.
			/// </summary>
			public IntPtr PixelsPtr = IntPtr.Zero;
			public int Height;
			public int Width;
			public const int FileFormatVersion = 2;

			public static int BytesPerPixel
			{
				get { return Bitmaps.PixelFormatByteSize; }
			}

			public int PixelCount
			{
				get { return Height * Width;}
			}

			public BitmapPixels()
			{
				
			}
			/// <summary>
			/// Allocates BytesPerPixel x width x height bytes through Platform.MemoryManager; a
			/// failure is logged and the object is left without pixels.
			/// </summary>
			public BitmapPixels(int width, int height)
			{
				Width = width;
				Height = height;
				int allocSize = BytesPerPixel * (height * width);
				try
				{
					PixelsPtr = Platform.MemoryManager.AllocatePermanent(allocSize, "bitmapdata_perm");
				}
				catch (Exception e)
				{
					Log.Error("Could not allocate enough memory to create a bitmap {0},{1} : {2}", new object[] {width, height , e});
				}
			}

			/// <summary>
			/// Draws the whole buffer from (srcStartX, srcStartY) onward at (destStartX,
			/// destStartY), skipping pixels equal to transparentColor, after clipping to the
			/// destination.
			/// </summary>
			public void BlendToBitmap(BitmapData bData, int srcStartX, int srcStartY, int destStartX, int destStartY, int masterAlpha, uint transparentColor)
			{
				int srcEndX = this.Width - 1;
				int srcEndY = this.Height - 1;
				
				// A negative destination start is clipped by moving the source start right by the
				// same amount. For example, destStartX -3 with srcStartX 0 becomes srcStartX 3 and
				// destStartX 0.
				if (destStartX < 0)
				{
					srcStartX += -destStartX;
					destStartX = 0;
				}

				if (destStartY < 0)
				{
					srcStartY += -destStartY;
					destStartY = 0;
				}

				// The source row skip starts as the columns left of the start and grows by any
				// columns cut off on the right, so it lands on the start column of the next row.
				int srcRowIncrement = srcStartX;

				int destEndX = destStartX + (srcEndX - srcStartX);
				if(destEndX >= bData.Width)
				{
					int excessCols = destEndX - bData.Width + 1;
					srcEndX -= excessCols;
					destEndX -= excessCols;
					srcRowIncrement += excessCols;
				}

				int destEndY = destStartY + (srcEndY - srcStartY);
				if(destEndY >= bData.Height)
				{
					int excessRows = destEndY - bData.Height + 1;
					srcEndY -= excessRows;
					destEndY -= excessRows;
				}

				// Nothing is drawn when clipping leaves no rows or columns, or when masterAlpha is
				// zero or negative.
				if(destEndY + 1 - destStartY <= 0 || destEndX + 1 - destStartX <= 0 || masterAlpha <= 0)
				{
					return;
				}
				
				int bDataWidth = bData.Width;

				// Destination pointers advance by stride in pixels rather than Width, so
				// rowRemainder also covers scan-line padding.
				int scanByteWidth = bData.Stride / Bitmaps.PixelFormatByteSize;
				if(scanByteWidth != bDataWidth)
				{
					bDataWidth = scanByteWidth;
				}

				int rowRemainder = bDataWidth - (destEndX + 1 - destStartX);
				_BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, srcRowIncrement, destStartX, destStartY, rowRemainder, masterAlpha, transparentColor);
			}

			public virtual void BlendToBitmap(BitmapData bData, int srcStartX, int srcStartY, int destStartX, int destStartY, int masterAlpha, byte[,] alphaFactors)
			{
				this.BlendToBitmap(bData, srcStartX, this.Width - 1, srcStartY, this.Height - 1, destStartX, destStartY, masterAlpha, alphaFactors);
			}

			/// <summary>
			/// Draws source columns srcStartX..srcEndX and rows srcStartY..srcEndY at the
			/// destination after clipping. With no mask it copies when masterAlpha is 256 and
			/// blends uniformly otherwise; with a mask it blends per pixel.
			/// </summary>
			public virtual void BlendToBitmap(BitmapData bData, int srcStartX, int srcEndX, int srcStartY, int srcEndY, int destStartX, int destStartY, int masterAlpha, byte[,] alphaFactors)
			{
				// The source row skip is the columns left of srcStartX plus those right of
				// srcEndX. For example, Width 10, columns 2..6 gives 2 + 3 = 5, so after reading
				// column 6 the pointer moves from column 7 of one row to column 2 of the next.
				int startingSrcEndX = srcStartX + (Width - 1 - srcEndX);
				if (destStartX < 0)
				{
					srcStartX += -destStartX;
					startingSrcEndX += -destStartX;
					destStartX = 0;
				}

				if (destStartY < 0)
				{
					srcStartY += -destStartY;
					destStartY = 0;
				}

				int destEndX = destStartX + (srcEndX - srcStartX);
				if(destEndX >= bData.Width)
				{
					int excessCols = destEndX - bData.Width + 1;
					srcEndX -= excessCols;
					destEndX -= excessCols;
					startingSrcEndX += excessCols;
				}

				int destEndY = destStartY + (srcEndY - srcStartY);
				if(destEndY >= bData.Height)
				{
					int excessRows = destEndY - bData.Height + 1;
					srcEndY -= excessRows;
					destEndY -= excessRows;
				}

				if(destEndY + 1 - destStartY <= 0 || destEndX + 1 - destStartX <= 0 || masterAlpha <= 0)
				{
					return;
				}
			
				int bDataWidth = bData.Width;

				int scanByteWidth = bData.Stride / Bitmaps.PixelFormatByteSize;
				if(scanByteWidth != bDataWidth)
				{
					bDataWidth = scanByteWidth;
				}

				int rowRemainder = bDataWidth - (destEndX + 1 - destStartX);
				// Linear start index in the destination, using the stride-derived width.
				int destIndexStart = destStartX + bDataWidth * destStartY;

				if (alphaFactors == null)
				{
					if (masterAlpha == 256)
					{
						_CopyToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, startingSrcEndX, destIndexStart, rowRemainder);
						return;
					}
					_BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, startingSrcEndX, destStartX, destStartY, rowRemainder, masterAlpha);
					return;
				}

				_BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, startingSrcEndX, destStartX, destStartY, rowRemainder, masterAlpha, alphaFactors);
			}
			
			/// <summary>
			/// The mask is indexed by source coordinates, so it must cover the source rectangle.
			/// Mask 0 skips a pixel, 255 copies it, and any other value blends it.
			/// </summary>
			protected unsafe void _BlendToBitmap(	BitmapData bData,
													int srcStartX, int srcEndX, int srcStartY, int srcEndY, int srcRowIncrement,
													int destStartX, int destStartY, int destRowIncrement,
													int masterAlpha, byte[,] alphaFactors)
			{
				uint *bPtr = (uint*)bData.Scan0.ToPointer();
				bPtr += destStartX + (bData.Width * destStartY);

				uint *scanByte = (uint*)this.PixelsPtr;
				scanByte += srcStartX + (Width * srcStartY);
				
				int curY = srcStartY;
				while (curY <= srcEndY)
				{
					int curX = srcStartX;
					while (curX <= srcEndX)
					{
						byte alpha = alphaFactors[curY, curX];

						if (alpha != 0)
						{
							uint srcPixel = *scanByte;
							if (masterAlpha != 256)
							{
								// masterAlpha scales the mask in 1/256 steps. For example, mask
								// 255 with masterAlpha 128 gives (255 x 128) >> 8 = 127.
								alpha = (byte)((alpha * masterAlpha) >> 8);
							}

							if (alpha != 0)
							{
								if (alpha == 255)
								{
									*bPtr = srcPixel;
								}
								else
								{
									uint destPixel = *bPtr;

									// Weights are alpha and 256 - alpha, summed and shifted right
									// by 8, and the output is always fully opaque. For example,
									// alpha 128 with source red 200 and destination red 100 gives
									// (25600 + 12800) >> 8 = 150.
									uint inverseAlpha = (uint)(256 - alpha);

									uint srcR = (srcPixel >> 16) & 0x000000ff;
									uint srcG = (srcPixel >> 8) & 0x000000ff;
									uint srcB = srcPixel & 0x000000ff;

									uint destR = (destPixel >> 16) & 0x000000ff;
									uint destG = (destPixel >> 8) & 0x000000ff;
									uint destB = destPixel & 0x000000ff;

									uint newR = (((srcR * alpha + destR * inverseAlpha) >> 8));
									uint newG = (((srcG * alpha + destG * inverseAlpha) >> 8));
									uint newB = (((srcB * alpha + destB * inverseAlpha) >> 8));

									uint pixel = (newR << 16) | (newG << 8) | (newB) | 0xff000000;
									*bPtr = pixel;
								}
							}
						}

						++bPtr;
						++scanByte;
						++curX;
					}
					bPtr += destRowIncrement;
					scanByte += srcRowIncrement;
					++curY;
				}
			}

			/// <summary>
			/// Straight copy of the clipped rectangle that keeps each source pixel's top byte
			/// unchanged; destIndexStart and destRowIncrement are in pixels.
			/// </summary>
			protected unsafe void _CopyToBitmap(BitmapData bData, int srcStartX, int srcEndX, int srcStartY, int srcEndY, int srcRowIncrement, int destIndexStart, int destRowIncrement)
			{
				uint *imgData = (uint*)PixelsPtr;

				uint *destData = (uint*)bData.Scan0.ToPointer();
				destData += destIndexStart;

				uint *curImagePixelData = imgData + (srcStartX + Width * srcStartY);	// Y offset from top
				
				int curY = srcStartY;
				while (curY <= srcEndY)
				{
					int curX = srcStartX;
					while (curX <= srcEndX)
					{
						uint pixel = *curImagePixelData;
						*destData = pixel;

						++curImagePixelData;
						++destData;
						++curX;
					}

					curImagePixelData += srcRowIncrement;
					destData += destRowIncrement;
					++curY;
				}
			}

			/// <summary>
			/// Skips source pixels exactly equal to transparentColor, comparing all 32 bits. It
			/// copies the others when alphaFactor is 256 or more, and blends them with that
			/// constant factor otherwise.
			/// </summary>
			protected unsafe void _BlendToBitmap(BitmapData bData, int srcStartX, int srcEndX, int srcStartY, int srcEndY, int srcRowIncrement, int destStartX, int destStartY, int destRowIncrement, int alphaFactor, uint transparentColor)
			{
				bool IsMask = (alphaFactor < 256); // set this in advance for speed
				
				uint *bPtr = (uint*)bData.Scan0.ToPointer();
				bPtr += destStartX + (bData.Width * destStartY);

				uint *scanByte = (uint*)this.PixelsPtr;
				scanByte += srcStartX + (Width * srcStartY);

				int curY = srcStartY;
				while (curY <= srcEndY)
				{
					int curX = srcStartX;
					while (curX <= srcEndX)
					{
						uint srcPixel = *scanByte;
						if (srcPixel != transparentColor)
						{
							if (IsMask)
							{
								uint destPixel = *bPtr;

								uint inverseAlpha = (uint)(256 - alphaFactor);

								uint srcR = (srcPixel >> 16) & 0x000000ff;
								uint srcG = (srcPixel >> 8) & 0x000000ff;
								uint srcB = srcPixel & 0x000000ff;

								uint destR = (destPixel >> 16) & 0x000000ff;
								uint destG = (destPixel >> 8) & 0x000000ff;
								uint destB = destPixel & 0x000000ff;

								uint newR = (((srcR * (uint)alphaFactor + destR * inverseAlpha) >> 8));
								uint newG = (((srcG * (uint)alphaFactor + destG * inverseAlpha) >> 8));
								uint newB = (((srcB * (uint)alphaFactor + destB * inverseAlpha) >> 8));

								uint pixel = (newR << 16) | (newG << 8) | (newB) | 0xff000000;
								
								*bPtr = pixel;
							}
							else
							{
								*bPtr = srcPixel;
							}

						}
						++bPtr;
						++scanByte;
						++curX;
					}
					bPtr += destRowIncrement;
					scanByte += srcRowIncrement;
					++curY;
				}
			}
			
			/// <summary>
			/// Blends every pixel in the rectangle with one constant factor and no transparency
			/// test.
			/// </summary>
			protected virtual unsafe void _BlendToBitmap( BitmapData bData,
														int srcStartX, int srcEndX, int srcStartY, int srcEndY, int srcRowIncrement,
														int destStartX, int destStartY, int destRowIncrement,
														int alphaFactor)
			{
				uint *bPtr = (uint*)bData.Scan0.ToPointer();
				bPtr += destStartX + (bData.Width * destStartY);

				uint *scanByte = (uint*)this.PixelsPtr;
				scanByte += srcStartX + (Width * srcStartY);

				int curY = srcStartY;
				while (curY <= srcEndY)
				{
					int curX = srcStartX;
					while (curX <= srcEndX)
					{
						uint srcPixel = *scanByte;
						uint destPixel = *bPtr;
						uint newPixel = BlendPixel(srcPixel, destPixel, alphaFactor);
						*bPtr = newPixel;
						++bPtr;
						++scanByte;
						++curX;
					}
					bPtr += destRowIncrement;
					scanByte += srcRowIncrement;
					++curY;
				}
			}

			/// <summary>
			/// Factor 256 returns the source colour and factor 0 the destination colour; the top
			/// byte is always set to 0xff.
			/// </summary>
			protected uint BlendPixel(uint srcPixel, uint destPixel, int alphaFactor)
			{
				uint inverseAlpha = (uint)(256 - alphaFactor);

				uint srcR = (srcPixel >> 16) & 0x000000ff;
				uint srcG = (srcPixel >> 8) & 0x000000ff;
				uint srcB = srcPixel & 0x000000ff;

				uint destR = (destPixel >> 16) & 0x000000ff;
				uint destG = (destPixel >> 8) & 0x000000ff;
				uint destB = destPixel & 0x000000ff;

				uint newR = (((srcR * (uint)alphaFactor + destR * inverseAlpha) >> 8));
				uint newG = (((srcG * (uint)alphaFactor + destG * inverseAlpha) >> 8));
				uint newB = (((srcB * (uint)alphaFactor + destB * inverseAlpha) >> 8));

				return (newR << 16) | (newG << 8) | (newB) | 0xff000000;
			}

			/// <summary>
			/// Builds a Bitmap pixel by pixel with SetPixel, converting a value only when it
			/// differs from the previous one, so runs of equal pixels reuse one Color. On an
			/// exception it logs and returns the partly filled Bitmap.
			/// </summary>
			public unsafe Bitmap GenerateBitmap(string name)
			{
				uint lastVal = 0;
				Color lastColor = Color.Black;
				Bitmap b = new Bitmap(Width, Height, Bitmaps.PixelFormat);
				try
				{
					uint* curScanLine = (uint*)this.PixelsPtr;
					
					for (int curY = 0; curY < Height; ++curY)
					{
						for (int curX = 0; curX < Width; ++curX)
						{
							uint val = *curScanLine;
							if (val != lastVal)
							{
								lastVal = val;
								lastColor = ConvertColor565ToColor(val);
							}

							b.SetPixel(curX, curY, lastColor);

							++curScanLine;
						}
					}

				}
				catch(Exception e)
				{
					Log.Error("GenerateBitmap failed {0}, {1}", new object[] { this, e});
				}

				return b;
			}

			public void Save(string filename)
			{
			}

			public static Dictionary<string, BitmapPixels> _bitmapCache = new Dictionary<string,BitmapPixels>();
			/// <summary>
			/// Loads a pixel buffer from srcFilename + ".bin", returning a cached buffer when that
			/// name was loaded before. Only successful loads are cached, so a missing or bad file
			/// is tried again on the next call.
			/// </summary>
			public static unsafe BitmapPixels LoadFromFile(string srcFilename)
			{
				BitmapPixels result;
				FileStream fs = null;
				BinaryReader reader = null;
				if(_bitmapCache.TryGetValue(srcFilename, out result))
				{
					return result;
				}
				string filename = srcFilename + ".bin";
				try
				{
					if (!Paths.FileExists(filename))
					{
						Paths.FileExists(filename);
						return null;
					}

					fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None);
					reader = new BinaryReader(fs);
					// A header version other than FileFormatVersion returns null without reading
					// any pixels.
					int version = reader.ReadInt32();
					if (version != (BitmapPixels.FileFormatVersion))
					{
						Log.Warn("Reading bitmap from {0} and the version was {1} but we expected {2}", new object[] { version , FileFormatVersion });
						return null;
					}

					int height = reader.ReadInt32();
					int width = reader.ReadInt32();

					IntPtr destDataStart = Platform.MemoryManager.AllocatePermanent(BytesPerPixel * width * height, "BitmapImageData_" + srcFilename);

					const int srcByteCnt = 4;
					int bytesToRead = height * width * srcByteCnt;

					uint* curData = (uint*)destDataStart.ToPointer();

					// The body must hold 4 bytes per pixel; a shorter read throws and ends in the
					// catch, which returns null.
					byte[] bytes = reader.ReadBytes(bytesToRead);
					if (bytes.Length < bytesToRead)
					{
						throw new EndOfStreamException("Pixel cache file is shorter than its header states");
					}
					fixed( byte *readBytePtr = &bytes[0])
					{
						uint* readPtr = (uint*)readBytePtr;
						for (int i = 0; i < height; ++i)
						{
							for (int j = 0; j < width; ++j)
							{
								// Each channel keeps its bit position and only the top byte is
								// forced to 255. For example, 0x00112233 becomes 0xFF112233.
								uint rgba32 = (*readPtr);
								uint b = (rgba32 >> 16) & 255;
								uint g = (rgba32 >> 8) & 255;
								uint r = (rgba32 >> 0) & 255;
								uint rgb32 = (b << 16) | (g << 8) | (r) | (255u << 24);
								*curData = rgb32;
								++curData;
								++readPtr;
							}
						}
					}

					result = new BitmapPixels
						{
							Height = height,
							Width = width,
							PixelsPtr = destDataStart,
						};
				}
				catch (Exception e)
				{
					Log.Error("Cannot load containerized bitmaps {0} : {1}", new object[] {filename, e});
					result = null;
				}
				finally
				{
					try
					{
						if (reader != null)
						{
							reader.Close();
						}
						if (fs != null)
						{
							fs.Close();
							fs.Dispose();
						}
					}
					catch { }
				}

				if(result != null)
				{
					_bitmapCache.Add(srcFilename, result);
				}
				return result;
			}

			/// <summary>
			/// Copies a Bitmap's pixels, locked in Bitmaps.PixelFormat, into a new packed buffer,
			/// and returns null on any exception. The lock is always released.
			/// </summary>
			public static unsafe  BitmapPixels CreateDataFromBitmap(Bitmap b)
			{
				int byteCount = BytesPerPixel * (b.Height * b.Width);
				BitmapData bData = null;
				BitmapPixels srcData;
				try
				{
					bData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, lorriRo.Bitmaps.PixelFormat);

					int stride = bData.Stride;
					IntPtr bmpData = bData.Scan0;

					IntPtr pixelData = Platform.MemoryManager.AllocatePermanent(byteCount, "BitmapPixels_init");

					// One bulk copy is possible only when the Bitmap's own format matches and its
					// rows carry no padding.
					if (b.PixelFormat == lorriRo.Bitmaps.PixelFormat && stride == b.Width * BytesPerPixel)
					{
						Platform.Instance.MemoryCopy(pixelData, bmpData, (uint)byteCount);
					}
					else
					{
						// Padding per row in pixels. For example, width 3 at 4 bytes per pixel
						// with stride 16 gives (16 - 12) / 4 = 1 pixel skipped per row.
						int rowRemainder = (stride - BytesPerPixel * b.Width) / BytesPerPixel;

						uint* srcBytes = (uint*)bmpData.ToPointer();
						uint* destBytes = (uint*)pixelData.ToPointer();

						for (int i = 0; i < b.Height; ++i)
						{
							for (int j = 0; j < b.Width; ++j)
							{
								uint pixel = *srcBytes;
								*destBytes = pixel;
								++srcBytes;
								++destBytes;

							}

							srcBytes += rowRemainder;
						}
					}

					srcData = new BitmapPixels
						{
							Height = b.Height,
							Width = b.Width,
							PixelsPtr = pixelData,
						};
				}
				catch (Exception e)
				{
					Log.Error("CreateDataFromBitmap exception {0} : {1}", new object[] { b, e });
					srcData = null;
				}
				finally
				{
					if (bData != null)
					{
						b.UnlockBits(bData);
					}
				}

				return srcData;
			}
			
			/// <summary>
			/// Packs R, G and B into bits 16 to 23, 8 to 15 and 0 to 7, leaving the top byte zero.
			/// </summary>
			public static uint ConvertColorToRgb565(Color c)
			{
				uint r = c.R;
				uint g = c.G;
				uint b = c.B;
				return (r << 16) | (g << 8) | b;
			}

			/// <summary>
			/// Reads 8-bit channels from bits 16 to 23, 8 to 15 and 0 to 7. The value 65535 alone
			/// returns iColors.White.
			/// </summary>
			public static Color ConvertColor565ToColor(uint c565)
			{
				if (c565 == 65535)
				{
					return iColors.White;
				}

				uint previousR = (c565 >> 16) & 0x0000ff;
				uint r = (previousR);

				uint g = (c565 >>8) & 255;

				uint previousB = (c565 & 255) ;
				uint b = previousB;

				Color c = Color.FromArgb((int)r, (int)g, (int)b);

				return c;
			}
		}

		/// <summary>
		/// Processes every .bmp file under Constants.ImagesDir plus "map_outlines".
		/// </summary>
		public static void RebuildBinFiles()
		{
			string[] filePaths = Directory.GetFiles(Constants.ImagesDir + "map_outlines", "*.bmp");
			Do(filePaths);
		}

		/// <summary>
		/// Accepts image or ".bin" paths and works from the base image path in either case.
		/// </summary>
		private static void Do(string[] filePaths)
		{
			byte[,] alphaFactors;
			for (int i = 0; i < filePaths.Length; ++i)
			{
				string filename = filePaths[i];
				string bmpfilename;
				string basefilename;
				if (!filename.EndsWith(".bin"))
				{
					bmpfilename = filename + ".bin";
					basefilename = filename;
				}
				else
				{
					bmpfilename = filename;
					basefilename = filename.Replace(".bin", "");
				}
				// For mask images, the mask is decoded from the image and written to its ".bin"
				// cache.
				if (filename.Contains(Constants.ImageMaskEndString))
				{
					alphaFactors = AlphaBitmap.LoadImageMaskFromBitmap(new Bitmap(basefilename));
					SaveAlphaMask(basefilename, alphaFactors);
				}
				else
				{
					// Deleting the pixel cache first makes the constructor load from the image
					// file rather than reuse the old ".bin".
					if (Paths.FileExists(bmpfilename))
					{
						System.IO.File.Delete(bmpfilename);
					}
					AlphaBitmap bm = new AlphaBitmap(basefilename);
				}
			}
		}
	}
}
