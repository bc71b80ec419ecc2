/*
 * Decodes fixed-length binary frames in which pitch and roll are big-endian signed 16-bit values
 * in tenths. A separate method reads angle of attack and outside air temperature from single
 * bytes. Text parsing is not supported.
 */
namespace lorriRo.SerialDevices {
    using System;

    public class GyroParseriLevil : IGyroParser {
        public String Name {
            get { return "iLevil"; }
        }

        /// <summary>
        /// ParseBytes rejects frames of any other length.
        /// </summary>
        public Int32 ExpectedByteCount = 24;

        public Boolean Parse(String line, out Int32 pitch, out Int32 roll) {
            throw new NotSupportedException();
        }

        public Boolean ParseBytes(Byte[] data, out Int32 pitch, out Int32 roll) {
            if (data.Length == ExpectedByteCount) {
                // Bytes 6 and 7 form pitch, and integer division truncates toward zero, so 0xFF
                // 0x9C (-100) gives -10.
                var x = unchecked((Int16)((data[6] << 8) | data[7])) / 10;
                pitch = x;
                roll = -unchecked((Int16)((data[4] << 8) | data[5])) / 10;
                return true;
            } else {
                pitch = 0;
                roll = 0;
                return false;
            }
        }

        public void ParseAOA(Byte[] data, out Int32? angleOfAttack, out Int32? outsideAirTemp) {
            // A byte value of 255 means no reading and yields null.
            switch (data[4]) {
            case 255:
                angleOfAttack = null;
                break;
            default:
                angleOfAttack = data[4];
                break;
            }

            switch (data[5]) {
            case 255:
                outsideAirTemp = null;
                break;
            default:
                // The temperature byte carries an offset of 50, so a byte of 70 gives 20.
                outsideAirTemp = data[5] - 50;
                break;
            }
        }
    }
}
