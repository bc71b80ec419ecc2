/*
 * Reads pitch and roll from an "!XDR" text sentence, whose first two comma-separated fields after
 * the marker carry roll and pitch in tenths.
 */
namespace lorriRo.SerialDevices {
    using System;
    using System.Text;

    public class GyroParserLevil : IGyroParser {
        public String Name {
            get { return "Levil"; }
        }

        public Boolean Parse(String line, out Int32 pitch, out Int32 roll) {
            var ks = "!XDR";
            var kc = ",";
            // The loop body always returns, so only the first marker is ever examined.
            for (var start = line.IndexOf(ks); start >= 0;) {
                // Skips the four-character marker plus the one character that follows it.
                start += 5;
                var end0 = line.IndexOf(kc, start + 1);
                if (end0 > start) {
                    var end1 = line.IndexOf(kc, end0 + 1);
                    if (end1 > end0) {
                        var y = line.Substring(start, end0 - start);
                        var z = line.Substring(end0 + 1, end1 - end0 - 1);
                        // Values are divided by ten and then truncated: "125" gives pitch 12, and
                        // "-37" gives -3.7, truncated to -3, so roll becomes 3.
                        pitch = (Int32)(Utilities.ParseDouble(z) / 10.0);
                        roll = -(Int32)(Utilities.ParseDouble(y) / 10.0);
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
            // Each chunk is decoded and parsed on its own; nothing is buffered between calls.
            return this.Parse(Encoding.ASCII.GetString(data, 0, data.Length), out pitch, out roll);
        }
    }
}
