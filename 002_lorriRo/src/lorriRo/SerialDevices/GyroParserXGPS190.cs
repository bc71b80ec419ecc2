/*
 * Decodes roll and pitch from gyro frames of at least 10 bytes, each field one byte later than in
 * GyroParserStratus. Only bytes 3 to 6 are read, and shorter frames yield zeros and false.
 */
using System;
using System.IO.Ports;

namespace lorriRo.SerialDevices
{
    public class GyroParserXGPS190 : IGyroParser
    {
        public string Name
        {
            get { return "Stratus or others"; }
        }

        public bool Parse(string line, out int pitch, out int roll)
        {
            pitch = 0;
            roll = 0;
            return false;
        }

        byte[] twoBytesBuffer = new byte[2];

        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {
            bool success = false;

            int len = data.Length;

            // Roll is in bytes 3-4 and pitch in bytes 5-6, high byte first, in tenths of a degree.

            if (len >= 10)
            {
                // Same byte swap as the Stratus parser; e.g. data[3]=0x00 and data[4]=0x64 give
                // 100, and 100 times -0.1 is roll -10.
                twoBytesBuffer[0] = data[4];
                twoBytesBuffer[1] = data[3];
                roll = Convert.ToInt32(Math.Round(BitConverter.ToInt16(twoBytesBuffer, 0) * -0.1));

                twoBytesBuffer[0] = data[6];
                twoBytesBuffer[1] = data[5];
                // Math.Round then Convert.ToInt32 yields whole degrees, so bytes 0x00, 0x57 (87)
                // become pitch 9.
                pitch = Convert.ToInt32(Math.Round(BitConverter.ToInt16(twoBytesBuffer, 0) * 0.1));

                success = true;
            }
            else
            {
                pitch = 0;
                roll = 0;
            }

            return success;
        }


    }
}
