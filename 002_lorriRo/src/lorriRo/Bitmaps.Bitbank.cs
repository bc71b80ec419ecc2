using System;

namespace lorriRo
{
	public static partial class Bitmaps
	{
		public partial struct Bitbank
		{
			/// <summary>
			/// Allocates a zeroed buffer of width by height pixels in the renderer's pixel format.
			/// </summary>
			public unsafe Bitbank(string name, int width, int height) : this()
			{
				Width = width;
				Height = height;
				BitsPerPixel = PixelFormatBitSize;
				Pitch = width * PixelFormatByteSize;
				ActualAllocationSize = Pitch * height;
				pBits = Platform.MemoryManager.VirtualAllocAndLockWrap(ActualAllocationSize, name);
				byte* p = (byte*)pBits;
				for (int i = 0; i < ActualAllocationSize; i++) p[i] = 0;
			}

			/// <summary>
			/// Frees the buffer unless it is shared, and clears the pointer.
			/// </summary>
			public void Deallocate()
			{
				if (IsNull || IsSharedBuffer) return;
				Platform.MemoryManager.DeAllocateMemBlock(pBits, ActualAllocationSize > 0 ? ActualAllocationSize : Pitch * Height);
				pBits = IntPtr.Zero;
			}

			/// <summary>
			/// Frees the bitmap's buffer and resets the description, so the caller keeps no
			/// pointer to freed memory.
			/// </summary>
			public static void ReleaseBBbitmap(ref Bitbank bmp)
			{
				bmp.Deallocate();
				bmp = new Bitbank();
			}
		}
	}
}
