using System;
using System.IO;
using System.Threading;

using ICSharpCode.SharpZipLib.Core;

namespace lorriRo
{
    public static partial class Utilities
    {
        /// <summary>
        /// Methods for streams
        /// </summary>
        public partial class Streams
        {
            /// <summary>
            /// Gets or sets the size of the internal working buffer used to copy the stream.
            /// <para>Default: 4096 bytes.</para>
            /// </summary>
            public static int BufferSize = 4096;

            /// <summary>
            /// Occurs when a stream copy reports progress.
            /// </summary>
            public static event Action<object, long> ProgressUpdated
            {
                add
                {
                    // Listeners are kept in progressAction, so every subscriber is raised from the
                    // single OnZipProgress handler attached to the SharpZipLib Progress event.
                    ProgressUpdatedInternal += value;
                    if (progressCallback == null)
                        Progress += OnZipProgress;
                }
                remove
                {
                    ProgressUpdatedInternal -= value;
                    try
                    {
                        // Detaches OnZipProgress once the last listener is gone, so the library
                        // event no longer forwards into an empty delegate. A failure here is
                        // logged and does not reach the caller.
                        if (progressAction == null && progressCallback != null)
                            Progress -= OnZipProgress;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(StringTable.Lookup(12938), ex);
                    }
                }
            }

            private static event Action<object, long> ProgressUpdatedInternal
            {
                add
                {
                    // Lock-free update: the combined delegate is swapped in only if progressAction
                    // still holds the value it was built from, otherwise the loop retries with the
                    // newer value. Two concurrent subscribers therefore cannot overwrite each
                    // other.
                    Action<object, long> current = progressAction;
                    Action<object, long> previous;
                    do
                    {
                        previous = current;
                        current = Interlocked.CompareExchange(ref progressAction, previous + value, previous);
                    } while (current != previous);
                }
                remove
                {
                    Action<object, long> current = progressAction;
                    Action<object, long> previous;
                    do
                    {
                        previous = current;
                        // Same compare-and-swap retry as add. Removing a delegate that is not
                        // subscribed leaves the list unchanged, and the loop still exits.
                        current = Interlocked.CompareExchange(ref progressAction, previous - value, previous);
                    } while (current != previous);
                }
            }

            private static void OnZipProgress(object sender, ProgressEventArgs e)
            {
                // Copying the field to a local first would stop a concurrent removal from nulling
                // it between the check and the call.
                if (progressAction != null)
                    progressAction(sender, e.Processed);
            }

            /// <summary>
            /// Gets the buffer. Has to be released later.
            /// </summary>
            public static byte[] GetBuffer()
            {
                // A single cached buffer is shared: the first caller takes it and clears the slot,
                // and concurrent or nested callers get a fresh array of BufferSize bytes. A change
                // to BufferSize only affects newly allocated buffers.
                var buf = Buffer;
                if (buf == null)
                    buf = new byte[BufferSize];
                Buffer = null;
                return buf;
            }

            /// <summary>
            /// Releases the buffer.
            /// </summary>
            public static void ReleaseBuffer(byte[] buffer)
            {
                // Only one buffer is kept. When the slot is already filled, the returned array is
                // dropped for the garbage collector.
                if (Buffer != null)
                    return;
                Buffer = buffer;
            }
            /// <summary>
            /// Resets the memorystream position, so it can be copied to another stream or written by a binarywriter.
            /// Hint: Use this for output memorystreams.
            /// </summary>
            public static bool ResetPositionOnOutputMemoryStream = true;

            /// <summary>
            /// Gets the memory stream with the requested <paramref name="size"/> and buffer access.
            /// </summary>
            /// <param name="size">The size.</param>
            /// <returns>A memorystream with buffer access and the <paramref name="size"/>.</returns>
            public static MemoryStream GetMemoryStreamWithBufferAccess(long size)
            {
                // The cast truncates sizes above int.MaxValue. The last argument makes GetBuffer
                // and TryGetBuffer on the result expose the array instead of throwing.
                return new MemoryStream(new byte[size], 0, (int)size, true, true);
            }

            /// <summary>
            /// Copies the source stream to the destination stream.
            /// </summary>
            public static void CopyStream(Stream source, Stream destination)
            {
                CopyStream(source, destination, null, null, string.Empty);
            }

            /// <summary>
            /// Copies the source stream to the destination stream.
            /// </summary>
            public static void CopyStream(Stream source, Stream destination, ProgressHandler progressHandler)
            {
                CopyStream(source, destination, progressHandler, null, string.Empty);
            }

            /// <summary>
            /// Copies the source stream to the destination stream.
            /// </summary>
            public static void CopyStream(Stream source, Stream destination, ProgressHandler progressHandler, object progressSender, string streamName)
            {
                var buffer = GetBuffer();
                // With both present, the delegates are combined and reported every half second.
                // With neither, the plain copy avoids progress overhead.
                if (progressCallback != null || progressHandler != null)
                    StreamUtils.Copy(source, destination, buffer, progressCallback + progressHandler, TimeSpan.FromSeconds(0.5), progressSender, streamName);
                else
                    StreamUtils.Copy(source, destination, buffer);
                // Not in a finally block, so when the copy throws the buffer is not returned and
                // the next caller allocates a new one.
                ReleaseBuffer(buffer);
            }
            /// <summary>
            /// Tries the get length of the stream.
            /// </summary>
            /// <returns>The length of the stream. If the length can't be determined, -1.</returns>
            public static long TryGetLength(Stream stream)
            {
                try
                {
                    // Non-seekable streams such as network streams have no Length. They report -1,
                    // and callers then fall back to a growing copy.
                    if (!stream.CanSeek)
                        return -1;
                    return stream.Length;
                }
                catch (Exception)
                {
                }
                // Reached when Length throws, for example on a disposed stream.
                return -1;
            }

            /// <summary>
            /// Read all the data from a stream.
            /// </summary>
            /// <param name="source">The source.</param>
            public static byte[] ReadAllBytes(Stream source)
            {
                byte[] data;
                long l = TryGetLength(source);
                if (l > 0)
                    l -= source.Position;
                // A length of zero also takes the copy path, so an empty seekable stream yields an
                // empty array.
                if (l > 0)
                {
                    data = AllocateBytes("read all bytes", l);
                    // Reads exactly l bytes from the current position, which are the bytes that
                    // remain after any part of the stream already read.
                    StreamUtils.ReadFully(source, data);
                    return data;
                }
                var ms = new MemoryStream();
                CopyStream(source, ms);
                return ms.ToArray();
            }

            /// <summary>
            /// Reads all the data from a stream into a memorystream.
            /// </summary>
            /// <param name="source">The source.</param>
            public static MemoryStream ReadAllToMemoryStream(Stream source)
            {
                // -1 from TryGetLength stays negative, which selects the growable MemoryStream.
                return ReadAllToMemoryStream(source, (int)TryGetLength(source));
            }

            /// <summary>
            /// Reads all the data from a stream into a memorystream.
            /// </summary>
            /// <param name="source">The source.</param>
            public static MemoryStream ReadAllToMemoryStream(Stream source, int length)
            {
                // The fixed-size stream cannot grow. When the source yields more than length
                // bytes, the write fails instead of expanding.
                MemoryStream stream = length > 0 ? GetMemoryStreamWithBufferAccess(length) : new MemoryStream();
                CopyStream(source, stream);
                // Rewinds the stream so the caller can read what was just written.
                stream.Position = 0;
                return stream;
            }

            /// <summary>
            /// Matches the ProgressHandler signature and discards every report, so it can be passed
            /// wherever a handler is required but no reporting is wanted.
            /// </summary>
            public static void OnProgressUpdate(object sender, ProgressEventArgs progress)
            {
            }
        }
    }
}
