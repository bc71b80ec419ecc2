using System;

namespace lorriRo.Adsb.Dynon
{
    /// <summary>
    /// CRC-32 of a SkyView data block, computed by SharpZipLib's Crc32.
    /// </summary>
    public class CRC32
    {
        private readonly ICSharpCode.SharpZipLib.Checksum.Crc32 crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();

        public void Update(byte[] buffer, int offset, int count)
        {
            crc.Update(new ArraySegment<byte>(buffer, offset, count));
        }

        /// <summary>
        /// The CRC as the signed 32-bit value the block headers carry.
        /// </summary>
        public int Value
        {
            get { return unchecked((int)crc.Value); }
        }
    }
}
