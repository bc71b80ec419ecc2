/*
 * Tracks where each run of vertices or indices sits inside a shared GPU buffer, and double-buffers
 * that storage through the nested Manager. Manager owns two native memory blocks and two GL buffer
 * objects, one pair per slot. Callers append data to the current block, and each append moves a
 * write pointer and VertexCount forward and records the range in a BufferDef. UpdateBuffer uploads
 * the filled part of the block to the current GL buffer. SwapBuffers switches slots and starts the
 * count again, while the previous block stays readable so recorded ranges can be copied forward.
 */
using System;

namespace lorriRo.Vision3D
{
    public struct BufferDef
    {
        public ushort StartIndex;
        public ushort Count;
        public bool IsInUse;
        public byte BufferIndex;

        /// <summary>
        /// First index after this range. The ushort cast wraps past 65535: StartIndex 65000 with
        /// Count 1000 gives 66000, which becomes 464.
        /// </summary>
        public ushort NextStartIndex => (ushort) (StartIndex + Count);

        public override string ToString()
        {
            return IsInUse ? $"[BufferDef: StartIndex={StartIndex}, Count={Count}]" : $"[BufferDef (Not in use): StartIndex={StartIndex}, Count={Count}]";
        }

        /// <summary>
        /// Only StartIndex and IsInUse are cleared, so Count and BufferIndex keep their old values.
        /// </summary>
        public void Reset()
        {
            StartIndex = 0;
            IsInUse = false;
        }

        public class Manager
        {
            public readonly string Name;

            /// <summary>
            /// Base addresses of the two native blocks, indexed by CurrentIndex.
            /// </summary>
            private readonly long[] bufferNativePtr = new long[2];

            private long NativePtr;

            /// <summary>
            /// Base of the block not in use, which after a swap holds the previous frame's data
            /// that the CopyFromPrevBuffer methods read.
            /// </summary>
            private long swapNativePtr;

            /// <summary>
            /// Next write address in the current block; each append moves it forward by the bytes
            /// it wrote.
            /// </summary>
            private long CopyPtr;

            public readonly uint VertexByteSize;

            public readonly int MaxVertexCount;

            public readonly int BufferByteSize;

            public int BufferID = -1;

            /// <summary>
            /// GL buffer names per slot, using the same indexing as bufferNativePtr.
            /// </summary>
            private readonly int[] bufferID = new int[2];

            public byte CurrentIndex;

            /// <summary>
            /// Going from slot 0 to slot 1 makes block 0 the read-only previous block and block 1
            /// the write target, with the write pointer back at its start and VertexCount at 0.
            /// </summary>
            public byte SwapBuffers()
            {
                swapNativePtr = bufferNativePtr[CurrentIndex];
                CurrentIndex = CurrentIndex == 0 ? (byte) 1 : (byte) 0;
                NativePtr = bufferNativePtr[CurrentIndex];
                VertexCount = 0;
                BufferID = bufferID[CurrentIndex];
                CopyPtr = NativePtr;
                return CurrentIndex;
            }

            public Manager(string name, int maxCount, uint vertexSize)
                : this(name, maxCount, vertexSize, false)
            {
            }

            public Manager(string name, int maxCount, uint vertexSize, bool isIndexBuffer)
            {
                Name = name;
                MaxVertexCount = maxCount;
                VertexByteSize = vertexSize;
                // The product is taken in long before the cast, so a large maxCount times
                // vertexSize does not overflow in int arithmetic first.
                BufferByteSize = (int) (MaxVertexCount * (long) VertexByteSize);
                IsIndexBuffer = isIndexBuffer;
                for (var i = 0; i < 2; i++)
                {
                    OGL.AllocateMemory("[buffers]", BufferByteSize, ref bufferNativePtr[i]);
                }

                CurrentIndex = 0;
                NativePtr = bufferNativePtr[0];
                CopyPtr = NativePtr;
                swapNativePtr = bufferNativePtr[1];
                VertexCount = 0;
                // Each InitBufferID call creates a buffer and sizes it from NativePtr, which is
                // block 0 here. The first name goes to slot 1 and the second to slot 0, so
                // BufferID ends up matching CurrentIndex 0.
                InitBufferID();
                bufferID[1] = BufferID;
                InitBufferID();
                bufferID[0] = BufferID;
            }

            private bool CheckError(int errorCode)
            {
                // Checks from this class are reported as 300 plus errorCode.
                return Renderer3D.WarnError(errorCode + 300);
            }

            public void UpdateBuffer()
            {
                // Only the filled prefix, VertexCount times VertexByteSize bytes, is sent,
                // starting at offset zero of the GL buffer.
                var byteSize = (int) CurrentBufferByteSize();
                IntPtr ptr = new IntPtr(NativePtr);
                // Only the index path binds the buffer here. The vertex path writes to whatever is
                // currently bound to ArrayBuffer.
                if (IsIndexBuffer)
                {
                    OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer,
                        BufferID);
                    OpenTK.Graphics.ES20.GL.BufferSubData(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer,
                        IntPtr.Zero,
                        new IntPtr(byteSize), ptr);
                }
                else
                {
                    OpenTK.Graphics.ES20.GL.BufferSubData(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, IntPtr.Zero,
                        new IntPtr(byteSize), ptr);
                }

                CheckError(1);
            }

            public uint CurrentBufferByteSize()
            {
                return VertexCount * VertexByteSize;
            }

            private void InitBufferID()
            {
                // The new name is written straight into BufferID. A negative name is logged, and
                // the bind and allocation are skipped.
                OGL.GenBuffers(StringTable.Lookup(128499) + Name, 1, out BufferID);
                CheckError(2);
                if (BufferID < 0)
                {
                    Log.ErrorLimited("GL.GenBuffers - 2", new object[0]);
                }
                else
                {
                    if (IsIndexBuffer)
                    {
                        OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer,
                            BufferID);
                    }
                    else
                    {
                        OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, BufferID);
                    }

                    CheckError(23);
                    var ptr = new IntPtr(NativePtr);
                    if (IsIndexBuffer)
                    {
                        // The full BufferByteSize is reserved so that any later BufferSubData of
                        // the filled prefix fits.
                        OpenTK.Graphics.ES20.GL.BufferData(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer,
                            new IntPtr(BufferByteSize), ptr, OpenTK.Graphics.ES20.BufferUsageHint.StaticDraw);
                    }
                    else
                    {
                        OpenTK.Graphics.ES20.GL.BufferData(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer,
                            new IntPtr(BufferByteSize), ptr, OpenTK.Graphics.ES20.BufferUsageHint.StaticDraw);
                    }

                    CheckError(24);
                }
            }

            /// <summary>
            /// NativePtr and swapNativePtr always point at different blocks, so releasing both
            /// frees each block once. The Manager cannot be used afterwards.
            /// </summary>
            public void Dispose()
            {
                OGL.DeleteBuffer(ref bufferID[0]);
                OGL.DeleteBuffer(ref bufferID[1]);
                BufferID = -1;
                IntPtr ptr = new IntPtr(NativePtr);
                OGL.ReleaseMemory(BufferByteSize, ref ptr);
                NativePtr = 0;
                ptr = new IntPtr(swapNativePtr);
                OGL.ReleaseMemory(BufferByteSize, ref ptr);
                swapNativePtr = 0;
                bufferNativePtr[0] = 0;
                bufferNativePtr[1] = 0;
            }

            /// <summary>
            /// The range is recorded before the copy, so if the copy is clipped or rejected, def
            /// still holds the requested Count. pointCount is truncated to ushort and is not
            /// changed.
            /// </summary>
            public void CopyToBuffer(IntPtr srcPtr, ref uint pointCount, ref BufferDef def)
            {
                def.Count = (ushort) pointCount;
                def.StartIndex = VertexCount;
                def.IsInUse = true;
                CopyToBuffer(srcPtr, def.Count);
            }

            /// <summary>
            /// Reserves space and returns where the caller should write. With MaxVertexCount 100,
            /// VertexCount 90 and count 20, overflow is 10 and only 10 slots are reserved. At
            /// VertexCount 100 the overflow equals count, so a warning is logged and IntPtr.Zero is
            /// returned, yet def is still marked in use.
            /// </summary>
            public IntPtr GetCopyToBufferPtr(uint pointCount, ref BufferDef def)
            {
                def.Count = (ushort) pointCount;
                def.StartIndex = VertexCount;
                def.IsInUse = true;
                var count = def.Count;
                var newVertexCount = VertexCount + count;
                if (newVertexCount > MaxVertexCount)
                {
                    var overflow = newVertexCount - MaxVertexCount;
                    if (overflow >= count)
                    {
                        Log.WarnLimited("buffer full", new object[]
                        {
                            count
                        });

                        return IntPtr.Zero;
                    }

                    count = (ushort) (count - overflow);
                    newVertexCount = VertexCount + count;
                }

                var totalCegBytes = count * VertexByteSize;
                IntPtr result = new IntPtr(CopyPtr);
                CopyPtr += (int) totalCegBytes;
                VertexCount += count;
                return result;
            }

            /// <summary>
            /// Appends vertCount vertices taken from startIndex in the previous block. The result
            /// is the current VertexCount minus startIndex, taken before the copy, and does not
            /// depend on vertCount.
            /// </summary>
            public int CopyFromPrevBuffer(ushort startIndex, ushort vertCount)
            {
                var count = VertexCount - startIndex;
                var byteOffset = startIndex * VertexByteSize;
                IntPtr srcPtr = new IntPtr(swapNativePtr + byteOffset);
                CopyToBuffer(srcPtr, vertCount);
                return count;
            }

            /// <summary>
            /// Pointers move in ushort steps while byte offsets use VertexByteSize, so the two
            /// agree only when VertexByteSize is 2.
            /// </summary>
            public unsafe int CopyIndicesFromPrevBuffer(int indexOffset, ushort startIndex, ushort count)
            {
                var countAfterStart = VertexCount - startIndex;
                // The count is clipped to the space left without a warning. A full block copies
                // nothing.
                if (count > MaxVertexCount - VertexCount)
                {
                    count = (ushort) (MaxVertexCount - VertexCount);
                }
                var num = startIndex * VertexByteSize;
                IntPtr srcPtr = new IntPtr(swapNativePtr + num);
                var src = (ushort*) (void*) srcPtr;
                IntPtr dstPtr = new IntPtr(CopyPtr);
                var dst = (ushort*) (void*) dstPtr;
                var result = 0;
                while (result < count)
                {
                    // Each index is moved by indexOffset. Source value 5 with offset 100 is stored
                    // as 105, and sums above 65535 wrap.
                    var shiftedIndex = (ushort) (*src + indexOffset);
                    *dst = shiftedIndex;
                    src++;
                    dst++;
                    result++;
                }

                num = count * VertexByteSize;
                CopyPtr += (int) num;
                VertexCount += count;
                return countAfterStart;
            }

            /// <summary>
            /// Clips to the remaining capacity. With MaxVertexCount 100, VertexCount 95 and
            /// vertCount 10, overflow is 5 and 5 vertices are copied. When nothing fits, it only
            /// logs a warning.
            /// </summary>
            public void CopyToBuffer(IntPtr srcPtr, ushort vertCount)
            {
                var newVertexCount = VertexCount + vertCount;
                var overflow = newVertexCount - MaxVertexCount;
                if (overflow > 0)
                {
                    if (overflow >= vertCount)
                    {
                        Log.WarnLimited("buffer full", new object[]
                        {
                            vertCount
                        });

                        return;
                    }

                    vertCount = (ushort) (vertCount - overflow);
                    newVertexCount = VertexCount + vertCount;
                }

                var totalBytes = vertCount * VertexByteSize;
                IntPtr ptr = new IntPtr(CopyPtr);
                Platform.Instance.MemoryCopy(ptr, srcPtr, totalBytes);
                CopyPtr += (int) totalBytes;
                VertexCount += vertCount;
            }

            /// <summary>
            /// Selects ElementArrayBuffer instead of ArrayBuffer for every bind and upload.
            /// </summary>
            public readonly bool IsIndexBuffer;

            public BufferDef AllocateNext()
            {
                return default(BufferDef);
            }

            /// <summary>
            /// Number of elements written to the current block since the last swap. It is both the
            /// next StartIndex and the size of the upload.
            /// </summary>
            public ushort VertexCount;
        }
    }
}
