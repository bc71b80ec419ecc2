using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace lorriRo
{
	/// <summary>
	/// Creates and loads the bitmaps the map draws on, in the one pixel format the renderer uses
	/// (set once at start-up through MapOverlayManager.SetPixelFormat), and describes raw pixel
	/// buffers (Bitbank) in that format.
	/// </summary>
	public static partial class Bitmaps
	{
		/// <summary>
		/// The pixel format of every bitmap the renderer creates and locks.
		/// </summary>
		public static PixelFormat PixelFormat = PixelFormat.Format16bppRgb565;

		/// <summary>
		/// Bits per pixel of PixelFormat.
		/// </summary>
		public static int PixelFormatBitSize = 16;

		/// <summary>
		/// Bytes per pixel of PixelFormat.
		/// </summary>
		public static int PixelFormatByteSize
		{
			get { return PixelFormatBitSize >> 3; }
		}

		/// <summary>
		/// Creates a bitmap in the renderer's pixel format.
		/// </summary>
		public static Bitmap Create(string name, int width, int height)
		{
			return Create(name, width, height, PixelFormat);
		}

		/// <summary>
		/// Creates a bitmap in the given pixel format. The name identifies the bitmap in logs.
		/// </summary>
		public static Bitmap Create(string name, int width, int height, PixelFormat format)
		{
			return new Bitmap(width, height, format);
		}

		/// <summary>
		/// Loads an image file fully into memory, so the file is not held open. Returns null when
		/// the file is missing or is not an image (callers check for null).
		/// </summary>
		public static Bitmap LoadFromFile(string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
			try
			{
				using (FileStream stream = File.OpenRead(path))
				using (Image image = Image.FromStream(stream))
				{
					return new Bitmap(image);
				}
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads an image from a stream into a bitmap of its own (the stream may be closed after),
		/// in the renderer's pixel format when toPixelFormat is set. The name identifies the bitmap
		/// in logs.
		/// </summary>
		public static Bitmap Create(string name, Stream stream, bool toPixelFormat)
		{
			using (Image image = Image.FromStream(stream))
			{
				if (!toPixelFormat)
				{
					return new Bitmap(image);
				}
				Bitmap bitmap = Create(name, image.Width, image.Height, PixelFormat);
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.DrawImage(image, 0, 0, image.Width, image.Height);
				}
				return bitmap;
			}
		}

		/// <summary>
		/// A raw pixel buffer: Height rows of Pitch bytes at pBits, BitsPerPixel per pixel
		/// (the field layout of Bitbank.BBbitmap).
		/// </summary>
		public partial struct Bitbank
		{
			public IntPtr pBits;
			public int Pitch;
			public int Width;
			public int Height;
			public int BitsPerPixel;

			/// <summary>
			/// Bytes reserved at pBits when more than Height * Pitch was taken (pooled buffers).
			/// </summary>
			public int ActualAllocationSize;

			/// <summary>
			/// A shared buffer belongs to several users and is never freed by Deallocate.
			/// </summary>
			public bool IsSharedBuffer;

			public bool IsNull
			{
				get { return pBits == IntPtr.Zero; }
			}

			public override string ToString()
			{
				return "Bitbank(" + Width + "x" + Height + ", pitch " + Pitch + ", " + BitsPerPixel + " bpp)";
			}
		}
	}
}
