using System.Collections.Generic;

namespace lorriRo.Adsb
{
    /// <summary>
    /// UAT uplink information frames. Each frame starts with a 2-byte header (9-bit length, 3
    /// reserved bits, 4-bit frame type); a FIS-B frame's data then starts with the 4-byte APDU
    /// header (A/G/P flags, 11-bit product id, S flag, 2-bit time option, hours, minutes), so its
    /// payload starts at byte 6.
    /// </summary>
    public static class InfoFrame
    {
        /// <summary>
        /// Cuts the application data (count bytes from offset) into frames, each with its 2-byte
        /// header. A zero length ends the list. bytesWithData is offset plus the bytes the frames
        /// take.
        /// </summary>
        public static List<byte[]> SplitFrames(byte[] bytes, uint offset, uint count, out uint bytesWithData)
        {
            var frames = new List<byte[]>();
            uint pos = offset;
            uint end = offset + count;
            while (pos + 2 <= end)
            {
                int length = (bytes[pos] << 1) | (bytes[pos + 1] >> 7);
                if (length == 0 || pos + 2 + length > end)
                {
                    break;
                }
                var frame = new byte[length + 2];
                System.Array.Copy(bytes, (int)pos, frame, 0, frame.Length);
                frames.Add(frame);
                pos += (uint)frame.Length;
            }
            bytesWithData = pos;
            return frames;
        }

        public static FrameType GetFrameType(byte[] frame)
        {
            return (FrameType)(frame[1] & 0x0F);
        }

        public static ProductId GetProductId(byte[] frame)
        {
            if (frame.Length < 6)
            {
                return ProductId._ERROR;
            }
            return (ProductId)(((frame[2] & 0x1F) << 6) | (frame[3] >> 2));
        }

        /// <summary>
        /// Hours and minutes of the APDU header (the time the product was made).
        /// </summary>
        public static void GetUtcTime(byte[] frame, out int hour, out int minute)
        {
            hour = (frame[4] >> 2) & 0x1F;
            minute = ((frame[4] & 0x03) << 4) | (frame[5] >> 4);
        }
    }
}
