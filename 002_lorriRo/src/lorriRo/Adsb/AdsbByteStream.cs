using System.Linq;

namespace lorriRo.Adsb
{
    /// <summary>
    /// Reads ADS-B data byte by byte
    /// </summary>
    public class AdsbByteStream
    {
        private readonly byte[] _bytes;
        private int _pos;
        public int BytesToRead
        {
            get { return _bytes.Length - _pos; }
        }

        public AdsbByteStream(byte[] bytes)
        {
            _bytes = bytes;
            _pos = 0;
        }
        /// <summary>
        /// reads byte from the passed array at the _pos location and increments _pos by one
        /// </summary>
        /// <returns></returns>
        public byte ReadByte()
        {
            // No bounds check is made here: reading past the end throws an
            // IndexOutOfRangeException, so callers check BytesToRead first.
            byte b = _bytes[_pos];
            _pos++;
            return b;
        }
    }
}
