using System.Collections.Generic;

namespace lorriRo.Adsb
{
    /// <summary>
    /// Takes messages out of a receiver's byte stream (GDL90 framing): each message lies between
    /// two 0x7E flag bytes, 0x7D escapes the next byte (which is XORed with 0x20), and the last two
    /// bytes are the CRC-16 of the message, low byte first. Bytes are kept across Consume calls, so
    /// a message split over two reads is returned once its closing flag arrives.
    /// </summary>
    public class AdsbMessageParser
    {
        private const byte Flag = 0x7E;
        private const byte Escape = 0x7D;

        /// <summary>
        /// Messages dropped for a bad CRC, by message type, over all parsers.
        /// </summary>
        public static Dictionary<MessageType, int> _badCrcCounts = new Dictionary<MessageType, int>();

        private readonly object _lock = new object();
        private readonly byte[] _buffer;
        private int _count;

        public AdsbMessageParser() : this(16384)
        {
        }

        public AdsbMessageParser(int bufferSize)
        {
            _buffer = new byte[bufferSize];
        }

        /// <summary>
        /// Appends count bytes of data. When the buffer would overflow, the oldest bytes are
        /// dropped.
        /// </summary>
        public void Consume(byte[] data, int count)
        {
            if (data == null || count <= 0)
            {
                return;
            }
            lock (_lock)
            {
                int start = 0;
                if (count > _buffer.Length)
                {
                    start = count - _buffer.Length;
                    count = _buffer.Length;
                }
                int overflow = _count + count - _buffer.Length;
                if (overflow > 0)
                {
                    System.Array.Copy(_buffer, overflow, _buffer, 0, _count - overflow);
                    _count -= overflow;
                }
                System.Array.Copy(data, start, _buffer, _count, count);
                _count += count;
            }
        }

        /// <summary>
        /// Returns the complete messages buffered so far (type byte first, without flags, escapes
        /// and CRC) and keeps any incomplete one for the next call. Bytes before the first flag are
        /// dropped.
        /// </summary>
        public IList<byte[]> Parse()
        {
            var messages = new List<byte[]>();
            lock (_lock)
            {
                int start = System.Array.IndexOf(_buffer, Flag, 0, _count);
                if (start < 0)
                {
                    _count = 0;
                    return messages;
                }
                while (true)
                {
                    int end = _count > start + 1 ? System.Array.IndexOf(_buffer, Flag, start + 1, _count - start - 1) : -1;
                    if (end < 0)
                    {
                        break;
                    }
                    // Two flags in a row: the second opens the next message.
                    if (end > start + 1)
                    {
                        var message = Unframe(start + 1, end - start - 1);
                        if (message != null)
                        {
                            messages.Add(message);
                        }
                    }
                    start = end;
                }
                _count -= start;
                System.Array.Copy(_buffer, start, _buffer, 0, _count);
            }
            return messages;
        }

        /// <summary>
        /// Forgets buffered bytes, so the next message starts with the next data consumed.
        /// </summary>
        public void Reset(string reason)
        {
            lock (_lock)
            {
                _count = 0;
            }
        }

        private byte[] Unframe(int index, int length)
        {
            var bytes = new List<byte>(length);
            for (int i = index; i < index + length; i++)
            {
                byte b = _buffer[i];
                if (b == Escape && i + 1 < index + length)
                {
                    b = (byte)(_buffer[++i] ^ 0x20);
                }
                bytes.Add(b);
            }
            if (bytes.Count < 3)
            {
                return null;
            }
            ushort crc = (ushort)(bytes[bytes.Count - 2] | (bytes[bytes.Count - 1] << 8));
            bytes.RemoveRange(bytes.Count - 2, 2);
            var message = bytes.ToArray();
            if (Crc16.Compute(message) != crc)
            {
                AdsbDevice.Stats.BadCRC++;
                lock (_badCrcCounts)
                {
                    int bad;
                    _badCrcCounts.TryGetValue((MessageType)message[0], out bad);
                    _badCrcCounts[(MessageType)message[0]] = bad + 1;
                }
                return null;
            }
            AdsbDevice.Stats.GoodCRC++;
            return message;
        }
    }
}
