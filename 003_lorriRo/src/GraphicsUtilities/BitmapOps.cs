using System;
using System.Drawing.Imaging;
using lorriRo;
using static lorriRo.GraphicsUtilities.Bitbank;

namespace GraphicsUtilities
{
    /// <summary>
    /// Bitmap operations
    /// </summary>
    public class BitmapOps
    {
        /// <summary>
        /// Bitmap data
        /// </summary>
        private readonly BitmapData _bitmapData;

        

        /// <summary>
        /// The start of the unmanaged data in memory
        /// </summary>
        public readonly unsafe ushort* _scan0;

        /// <summary>
        /// The length in bytes of a row of pixel data.
        /// </summary>
        public readonly int _stride;

        /// <summary>
        /// Create a BitmapOps via bitmapdata mean 
        /// </summary>
        public static unsafe BitmapOps For(BitmapData bitmapData)
        {
            // Format is checked before the pointer cast, so each pixel is read as exactly two
            // bytes.
            CheckBPP(bitmapData.PixelFormat);

            BitmapOps result = new BitmapOps((ushort*)bitmapData.Scan0, bitmapData.Stride);
            return result;
        }
        /// <summary>
        /// Create a BitmapOps via BBbitmap mean
        /// </summary>
        public static unsafe BitmapOps For(BBbitmap bitmap)
        {
            CheckBPP( bitmap.BitsPerPixel);

            BitmapOps result = new BitmapOps((ushort*)bitmap.pBits, bitmap.Pitch);
            return result;
        }
        /// <summary>
        /// Check if the bitmap is 16 bits
        /// </summary>
        private static void CheckBPP(PixelFormat bpp)
        {
            if (bpp != PixelFormat.Format16bppRgb565) {
                throw new ArgumentException("The BPP must be 16.");
            }
        }
        /// <summary>
        /// Check if the bitmap is 16 bits
        /// </summary>
        private static void CheckBPP(int bpp)
        {
            // Only an exact 16 passes.
            if (bpp != 16)
            {
                throw new ArgumentException("The BPP must be 16.");
            }
        }
        /// <summary>
        /// Create a BitmapOps
        /// </summary>
        private unsafe BitmapOps(ushort* scan0, int stride)
        {
            _scan0 = scan0;
            // The byte stride is halved so it counts 16-bit pixels, matching the ushort pointer
            // arithmetic in SetPixel. For example, 200 bytes becomes 100 pixels, and a negative
            // stride of -200 keeps its sign as -100.
            _stride = stride >> 1;
        }
        /// <summary>
        /// Set pixel color
        /// </summary>
        public unsafe void SetPixel(int x, int y, ImageUtility.Color565 color)
        {
            // The offset is in ushort units. With a stride of 100, x = 3 and y = 2 give 203
            // pixels, or 406 bytes, from _scan0. Callers must keep x and y inside the image,
            // because nothing here checks them.
            ushort* start= _scan0 + y * _stride + x;
            *start = color.Value;
        }

    }
}
