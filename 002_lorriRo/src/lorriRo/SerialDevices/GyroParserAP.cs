/*
 * Pulls pitch and roll from a text line containing the "!PFD5F" marker by reading the two
 * comma-delimited fields that follow it. The binary path is not implemented and always reports
 * failure with zeros.
 */
namespace lorriRo.SerialDevices {
    using System;

    public class GyroParserAP : IGyroParser {
        public String Name {
            get { return "AP"; }
        }

        public Boolean Parse(String line, out Int32 pitch, out Int32 roll) {
            // The loop body always returns, so it runs at most once. A missing marker, or fewer
            // than two commas after it, yields false with zeros.
            for (var start = line.IndexOf("!PFD5F"); start >= 0;) {
                var end0 = line.IndexOf(",", start + 1);
                if (end0 > start) {
                    var end1 = line.IndexOf(",", end0 + 1);
                    if (end1 > end0) {
                        // The first field starts five characters into the marker and is negated
                        // into roll. The second becomes pitch, truncated toward zero, so 7.9
                        // becomes 7.
                        var changePitch = line.Substring(start + 5, end0 - start - 5);
                        var x = line.Substring(end0 + 1, end1 - end0 - 1);
                        pitch = (Int32)Utilities.ParseDouble(x);
                        roll = (Int32)(-Utilities.ParseDouble(changePitch));
                        return true;
                    }
                }
                pitch = 0;
                roll = 0;
                return false;
            }
            pitch = 0;
            roll = 0;
            return false;
        }

        public Boolean ParseBytes(Byte[] data, out Int32 pitch, out Int32 roll) {
            pitch = 0;
            roll = 0;
            return false;
        }
    }
}
