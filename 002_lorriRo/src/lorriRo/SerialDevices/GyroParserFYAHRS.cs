/*
 * Reads pitch and roll from "!NTAHRS-" text sentences, either from a whole line or from serial
 * chunks that ParseBytes collects until a terminator byte arrives. Parse needs two comma-separated
 * numeric fields: the first is pitch and the second is negated into roll. Both fields must parse,
 * or the call returns false with zeros.
 */
namespace lorriRo.SerialDevices {
    using System;
    using System.Text;

    public class GyroParserFYAHRS : IGyroParser {
        /// <summary>
        /// Holds text carried between ParseBytes calls; once it exceeds 200 characters, its first
        /// 100 are dropped before appending.
        /// </summary>
        private StringBuilder data = new StringBuilder();

        public String Name {
            get { return "FYAHRS"; }
        }

        public Boolean Parse(String line, out Int32 pitch, out Int32 roll) {
            var start = line.IndexOf("!NTAHRS-");
            if (start >= 0 && line.Length > 7) {
                start += 5;
                var end0 = line.IndexOf(",", start + 1);
                if (end0 > start) {
                    var end1 = line.IndexOf(",", end0 + 1);
                    if (end1 > end0) {
                        var y = line.Substring(start, end0 - start);
                        var z = line.Substring(end0 + 1, end1 - end0 - 1);
                        var p = 0.0;
                        var r = 0.0;
                        if (Utilities.TryParse(z, ref r) && Utilities.TryParse(y, ref p)) {
                            pitch = (Int32)p;
                            roll = -(Int32)r;
                            return true;
                        }
                    }
                }
            }
            pitch = 0;
            roll = 0;
            return false;
        }

        public Boolean ParseBytes(Byte[] data, out Int32 pitch, out Int32 roll) {
            if (this.data.Length > 200) {
                this.data.Remove(0, 100);
            }
            // ASCII decoding yields one character per byte, so indexes in the new chunk line up
            // with the tail of the buffer.
            this.data.Append(Encoding.ASCII.GetString(data, 0, data.Length));
            var end = -1;
            // Scans the new chunk backwards for the last 'f' or carriage return. Without one, the
            // text stays buffered and the call returns false.
            for (var i = data.Length - 1; i >= 0; --i) {
                if (data[i] == (Byte)'f') {
                    end = i;
                    break;
                }
                if (data[i] == '\r') {
                    end = i;
                    break;
                }
            }
            if (end < 0) {
                pitch = 0;
                roll = 0;
                return false;
            }
            var retValue = this.Parse(this.data.ToString(), out pitch, out roll);
            // Keeps only the chunk's text from the terminator onward. For example, with a
            // 50-character buffer and a 10-byte chunk whose terminator is at index 7, 47
            // characters are removed and 3 remain.
            this.data.Remove(0, this.data.Length - (data.Length - end));
            return retValue;
        }
    }
}
