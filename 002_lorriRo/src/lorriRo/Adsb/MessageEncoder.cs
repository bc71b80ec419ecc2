using System.Collections.Generic;

namespace lorriRo.Adsb
{
    /// <summary>
    /// Frames a message for a receiver the way AdsbMessageParser reads them: 0x7E, the message,
    /// its CRC-16 low byte first, 0x7E.
    /// </summary>
    public static class MessageEncoder
    {
        /// <summary>
        /// As the SkyGuard transceiver expects: bytes equal to 0x7E or 0x7D inside the frame are
        /// sent as they are, not escaped.
        /// </summary>
        public static byte[] EncodeButNoInternalEscapesCauseOfSkyguardBug(byte[] message)
        {
            ushort crc = Crc16.Compute(message);
            var frame = new List<byte>(message.Length + 4);
            frame.Add(0x7E);
            frame.AddRange(message);
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            frame.Add(0x7E);
            return frame.ToArray();
        }
    }
}
