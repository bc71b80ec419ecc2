/*
 * Reads pitch and roll from a binary gyro frame. The text Parse always fails, while ParseBytes
 * needs at least 10 bytes and decodes 16-bit values in platform byte order at offsets 4 and 6.
 */
using System;
using System.IO.Ports;

namespace lorriRo.SerialDevices
{ 
    public class GyroParserPathfinder : IGyroParser
    {
        public string Name
        {
            get { return "Pathfinder Gyro"; }
        }

        public bool Parse(string line, out int pitch, out int roll)
        {
            pitch = 0;
            roll = 0;
            return false;
        }
        static byte[] buffer = new byte[2];
        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {
            if (data.Length < 10)
            {
                pitch = 0;
                roll = 0;
                return false;
            }

            pitch = (int)(GetInt16(data, 4) / 364.0777777777778);
            // The cast truncates toward zero before negation: raw 1820 / 182.0389 ≈ 9.998 gives 9,
            // so roll is -9.
            roll = -(int)(GetInt16(data, 6) / 182.0388888888889);

            return true;
        }
        private static Int16 GetInt16(byte[] data, int start)
        {
            return BitConverter.ToInt16(data, start);
        }
    }

}
