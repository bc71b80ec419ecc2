/*
 * Reads a given number of bytes from a source stream into a byte array and wraps that array in a
 * MemoryStream. One lazily allocated static buffer is reused when the length fits and
 * AppContext.IsBackgroundThread is true; otherwise a separate array is allocated. The shared array
 * also serves as the lock around the read. The last stream built on it is remembered so that a
 * later call can log when that stream is still readable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;

namespace lorriRo
{
	public static partial class Utilities
	{
		public static class MemoryStreams
		{
			public static int SharedBufferSize = 1000000;

			static MemoryStreams()
			{
				SharedBufferSize = 1000000;
			}

			private static byte[] sharedBuffer;

			private static MemoryStream sharedStream;

			private static string sharedStreamName;

			public static Stream GetShared(string name, Stream sourceStream, int length, bool forceMemoryStream, out byte[] buffer)
			{
				MemoryStream ms = default(MemoryStream);
				buffer = null;

				if (sharedBuffer == null)
				{
					sharedBuffer = Utilities.AllocateBytes("SharedBufferSize", SharedBufferSize);
				}

				if (length <= SharedBufferSize && AppContext.IsBackgroundThread)
				{
					buffer = sharedBuffer;

					if (sharedStream != null && sharedStream.CanRead)
					{
						Log.Error("Issue with same memory stream being used multiple times ({0}); buffer did not have information about memory stream", sharedStreamName);
					}
				}
				else
				{
					// Reached for oversized lengths or when IsBackgroundThread is false; for
					// example, 50000 bytes with forceMemoryStream false returns sourceStream
					// itself and leaves buffer null.
					if (!forceMemoryStream && length > 42000)
					{
						return sourceStream;
					}

					buffer = Utilities.AllocateBytes("Bigger Buffer", length);

					Log.Warn("Extended buffer allocated for stream \"{0}\" - {1}", name, length);
				}

				byte[] array = sharedBuffer;

				bool gotLock = false;

				try
				{
					Monitor.Enter(array, ref gotLock);

					int total = 0;
					while (total < length)
					{
						int read = sourceStream.Read(buffer, total, length - total);
						if (read <= 0)
						{
							break;
						}
						total += read;
					}
					// The stream spans only the first length bytes of the buffer.
					ms = new MemoryStream(buffer, 0, length);

					if (buffer == sharedBuffer)
					{
						sharedStream = ms;
						sharedStreamName = name;
					}
				}
				finally
				{
					if (gotLock)
					{
						Monitor.Exit(array);
					}
				}

				return ms;
			}
		}
	}
}
