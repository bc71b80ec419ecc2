/*
 * Decodes roll and pitch from 12-byte gyro frames whose fields are stored high byte first. The
 * text Parse always fails, and any other frame length yields zeros and false.
 */
using System;
using System.IO.Ports;

namespace lorriRo.SerialDevices
{
    public class GyroParserStratus : IGyroParser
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

        private void ClearBuffer(byte[] twoBytesBuffer)
        {
        }

        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {
            bool success = false;

            int len = data.Length;

            // Roll is in bytes 2-3 and pitch in bytes 4-5, high byte first, in tenths of a degree.

            if (len == 12)
            {
                // The bytes are swapped into the buffer because BitConverter reads the low byte
                // first on little-endian machines; e.g. data[2]=0x01 and data[3]=0x2C give 300,
                // and 300 times -0.1 is roll -30.
                twoBytesBuffer[0] = data[3];
                twoBytesBuffer[1] = data[2];
                roll = Convert.ToInt32(Math.Round(BitConverter.ToInt16(twoBytesBuffer, 0) * -0.1));

                twoBytesBuffer[0] = data[5];
                twoBytesBuffer[1] = data[4];
                // Pitch keeps its sign: bytes 0xFF, 0x38 give -200, so pitch is -20.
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
