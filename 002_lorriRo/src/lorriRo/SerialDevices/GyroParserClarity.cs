/*
 * Decodes pitch and roll from a binary frame of at least 32 bytes holding big-endian floats: roll
 * comes from offset 4 and pitch from offset 8. Text lines are not parsed and always return false.
 */
namespace lorriRo.SerialDevices {
    using System;

    public class GyroParserClarity : IGyroParser {
        /// <summary>
        /// Scratch buffer shared by every instance and overwritten on each GetFloat call.
        /// </summary>
        private static Byte[] bytes = new Byte[4];

        public String Name {
            get { return "Clarity"; }
        }

        public Boolean Parse(String line, out Int32 pitch, out Int32 roll) {
            pitch = 0;
            roll = 0;
            return false;
        }

        public Boolean ParseBytes(Byte[] data, out Int32 pitch, out Int32 roll) {
            if (data.Length >= 32) {
                var changePitch = GetFloat(data, 4);
                var x = GetFloat(data, 8);
                pitch = (Int32)x;
                // Truncation happens before negation, so 3.7 becomes 3 and then -3.
                roll = -(Int32)changePitch;
                return true;
            }
            pitch = 0;
            roll = 0;
            return false;
        }

        private static Single GetFloat(Byte[] source, Int32 offset) {
            // Reverses the four source bytes so that BitConverter, which reads in host byte order,
            // decodes a big-endian float on a little-endian machine.
            bytes[0] = source[offset + 3];
            bytes[1] = source[offset + 2];
            bytes[2] = source[offset + 1];
            bytes[3] = source[offset];
            return BitConverter.ToSingle(bytes, 0);
        }
    }
}
