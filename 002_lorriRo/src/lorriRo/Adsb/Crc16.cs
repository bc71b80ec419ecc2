/*
 * Computes a 16-bit CRC over a byte array with polynomial 0x1021 and a zero start value, using a
 * 256-entry table that the static constructor fills once.
 */
namespace lorriRo.Adsb
{
	public static class Crc16
	{
		static readonly ushort[] wordCrc = new ushort[256];

		static Crc16()
		{
			ushort i = 0;
			do
			{
				ushort word = (ushort) (i << 8);
				ushort crc = word;
				for (int bitCount = 0; bitCount < 8; bitCount++)
				{
					crc = (ushort) ((crc << 1) ^ ((crc & 0x8000) != 0 ? 0x1021 : 0));
				}
				wordCrc[i] = crc;
				i++;
			} while (i < 256);
		}

		public static ushort Compute(byte[] bytes)
		{
			ushort crc = 0;
			for (int i = 0, c = bytes.Length; i < c; i++)
			{
				crc = (ushort) (wordCrc[crc >> 8] ^ (crc << 8) ^ bytes[i]);
			}
			return crc;
		}
	}
}
