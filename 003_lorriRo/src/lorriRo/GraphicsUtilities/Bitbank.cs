using System;
using System.Runtime.InteropServices;
using lorriRo.Core.Common;

namespace lorriRo.GraphicsUtilities
{
    /// <summary>
    /// Represents a bitbank.
    /// </summary>
    public class Bitbank
    {
        #region Nested Types

        /// <summary>
        /// Represents a bitbank bitmap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BBbitmap
        {
            /// <summary>
            /// The pointer to memory holding image bits.
            /// </summary>
            public IntPtr pBits;

            /// <summary>
            /// The scanline pitch in bytes.
            /// </summary>
            public Int32 Pitch;

            /// <summary>
            /// The width of bitmap.
            /// </summary>
            public Int32 Width;

            /// <summary>
            /// The height of bitmap.
            /// </summary>
            public Int32 Height;

            /// <summary>
            /// The color bits per pixel of bitmap.
            /// </summary>
            public Int32 BitsPerPixel;
        }

        /// <summary>
        /// Represents a graphics device context.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct BBgfx_dc
        {
            /// <summary>
            /// Source bitmap.
            /// </summary>
            public Bitbank.BBbitmap bmSrc;

            /// <summary>
            /// Destination bitmap.
            /// </summary>
            public Bitbank.BBbitmap bmDest;

            /// <summary>
            /// Source rectangle.
            /// </summary>
            public Bitbank.BBrect rSrc;

            /// <summary>
            /// Destination rectangle.
            /// </summary>
            public Bitbank.BBrect rDest;

            /// <summary>
            /// Primary color used in line drawing.
            /// </summary>
            public UInt32 ulColor;

            /// <summary>
            /// Secondary color used in line drawing.
            /// </summary>
            public UInt32 ulColor2;

            /// <summary>
            /// Alternate color used in line drawing.
            /// </summary>
            public UInt32 ulNewColor;
            
            /// <summary>
            /// Pattern used in line drawing.
            /// </summary>
            public Byte ucPattern;

            /// <summary>
            /// Translucency value of drawing operation.
            /// </summary>
            public Byte ucTranslucency;

            /// <summary>
            /// The fixed temporary buffer of 1024 values.
            /// </summary>
            public fixed ushort usTemp[1024];
        }

        /// <summary>
        /// Represents a bitbank rect structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BBrect
        {
            /// <summary>
            /// Left coordinate.
            /// </summary>
            public Int32 left;

            /// <summary>
            /// Top coordinate.
            /// </summary>
            public Int32 top;
            
            /// <summary>
            /// Right coordinate.
            /// </summary>
            public Int32 right;
            
            /// <summary>
            /// Bottom coordinate.
            /// </summary>
            public Int32 bottom;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Releases the specified bitmap.
        /// </summary>
        public static void ReleaseBBbitmap(ref Bitbank.BBbitmap bmp)
        {
            // The size is passed as zero because a release frees the whole region at once, so
            // pBits must be the base address the bits were allocated at and not an offset into
            // them.
            if (MemoryManager.VirtualFree(bmp.pBits, 0, Memory.AllocationType.Release))
            {
                // The description is cleared only after the free succeeds. If the free fails,
                // pBits and the dimensions stay as they were, so the caller still holds the
                // pointer to memory that is still allocated. Resetting to the default zeroes
                // pBits, Pitch, Width, Height and BitsPerPixel, so the old dimensions can no
                // longer be used with freed bits. The parameter is passed by ref because BBbitmap
                // is a value type: without ref, only a local copy would be cleared and the
                // caller's struct would keep the released pointer.
                bmp = new Bitbank.BBbitmap();
            }
        }

        #endregion
    }
}
