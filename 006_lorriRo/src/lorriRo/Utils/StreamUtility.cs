using System;
using System.IO;

using ICSharpCode.SharpZipLib.Core;

namespace lorriRo.Utils
{
    /// <summary>
    /// Stream and text-file helpers the updater calls. The same members, under the same names, are in
    /// 002's lorriRo.Utilities.Streams (esectional.exe), which this program does not reference.
    /// </summary>
    public static class StreamUtility
    {
        public static int BufferSize = 4096;

        /// <summary>
        /// A memory stream of the given size whose buffer GetBuffer may expose.
        /// </summary>
        public static MemoryStream GetMemoryStreamWithBufferAccess(long size)
        {
            return new MemoryStream(new byte[size], 0, (int)size, true, true);
        }

        public static void CopyStream(Stream source, Stream destination)
        {
            CopyStream(source, destination, null, null, string.Empty);
        }

        /// <summary>
        /// Copies source to destination, reporting progress to progressHandler every half second when one is given.
        /// </summary>
        public static void CopyStream(Stream source, Stream destination, ProgressHandler progressHandler, object progressSender, string streamName)
        {
            byte[] buffer = new byte[BufferSize];
            if (progressHandler != null)
                StreamUtils.Copy(source, destination, buffer, progressHandler, TimeSpan.FromSeconds(0.5), progressSender, streamName);
            else
                StreamUtils.Copy(source, destination, buffer);
        }

        /// <summary>
        /// Reads the rest of source into a memory stream positioned at 0; length sizes it when known (> 0).
        /// </summary>
        public static MemoryStream ReadAllToMemoryStream(Stream source, int length)
        {
            MemoryStream stream = length > 0 ? GetMemoryStreamWithBufferAccess(length) : new MemoryStream();
            CopyStream(source, stream);
            stream.Position = 0;
            return stream;
        }

        public static string[] ReadAllLines(string filepath)
        {
            return File.ReadAllLines(filepath);
        }

        /// <summary>
        /// Lines joined with "\r\n", no trailing newline.
        /// </summary>
        public static void WriteAllLines(string filepath, string[] lines)
        {
            File.WriteAllText(filepath, string.Join("\r\n", lines));
        }
    }
}
