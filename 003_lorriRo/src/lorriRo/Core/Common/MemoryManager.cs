using System;

namespace lorriRo.Core.Common
{
	/// <summary>
	/// The memory calls in the form 003's graphics code makes them (no reason argument, a typed
	/// free), passed on to 002's Platform.MemoryManager and the running Platform.
	/// </summary>
	public static class MemoryManager
	{
		public static IntPtr AllocatePermanent(int dwSize)
		{
			return Platform.MemoryManager.AllocatePermanent(dwSize, "GraphicsUtilities");
		}

		public static IntPtr VirtualAllocAndLockWrap(int dwSize)
		{
			return Platform.MemoryManager.VirtualAllocAndLockWrap(dwSize, "GraphicsUtilities");
		}

		public static void MemoryCopy(IntPtr lpvDest, IntPtr lpvSrc, uint cbSize)
		{
			Platform.Instance.MemoryCopy(lpvDest, lpvSrc, cbSize);
		}

		public static bool VirtualFree(IntPtr lpAddress, int dwSize, Memory.AllocationType dwFreeType)
		{
			return Platform.Instance.VirtualFree(lpAddress, dwSize, (int)dwFreeType);
		}
	}

	public static class Memory
	{
		/// <summary>
		/// VirtualAlloc/VirtualFree type flags (Platform.MemoryManager.MEM_*).
		/// </summary>
		public enum AllocationType
		{
			Commit = 0x1000,
			Reserve = 0x2000,
			Decommit = 0x4000,
			Release = 0x8000,
		}
	}
}
