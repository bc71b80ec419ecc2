using System;
using System.Runtime.InteropServices;

namespace lorriRo.Platforms
{
	// The rest of the iPad platform's managed memory blocks: VirtualAlloc hands out
	// addresses inside pinned byte arrays, and ValidateMemoryPointer checks that an address lies
	// in one of them.
	public partial class Platform_iPad
	{
		/// <summary>
		/// True when the address lies inside a live block (large, shared or full shared).
		/// </summary>
		private bool _ValidateBlockPointer(IntPtr ptr)
		{
			foreach (Platform_iPad.MemoryBlock block in this.largeBlocks.Values)
			{
				if (block.Contains(ptr))
					return true;
			}
			foreach (Platform_iPad.MemoryBlock block in this.sharedBlocks)
			{
				if (block.Contains(ptr))
					return true;
			}
			foreach (Platform_iPad.MemoryBlock block in this.fullSharedBlocks)
			{
				if (block.Contains(ptr))
					return true;
			}
			return false;
		}

		private partial class MemoryBlock
		{
			private GCHandle pin;

			/// <summary>
			/// The address of the next size bytes of the block (pinned on first use so the address
			/// stays valid); the used count moves past them.
			/// </summary>
			public IntPtr GetAddress(int size)
			{
				if (size > this.FreeBytes)
					throw new OutOfMemoryException("MemoryBlock: " + size + " bytes requested, " + this.FreeBytes + " free");
				if (!this.pin.IsAllocated)
					this.pin = GCHandle.Alloc(this.Data, GCHandleType.Pinned);
				IntPtr address = new IntPtr(this.pin.AddrOfPinnedObject().ToInt64() + this.UsedBytes);
				this.UsedBytes += size;
				return address;
			}

			/// <summary>
			/// Whether the address lies inside this block's data (false once the block is freed).
			/// </summary>
			public bool Contains(IntPtr ptr)
			{
				if (this.Data == null || !this.pin.IsAllocated)
					return false;
				long start = this.pin.AddrOfPinnedObject().ToInt64();
				long address = ptr.ToInt64();
				return address >= start && address < start + this.Data.Length;
			}
		}
	}
}
