/*
 * Holds the settings of an ADS-B transceiver: whether the transmitter is on and three text codes.
 * Copy returns a separate instance with the same values, and ToString joins them into one
 * comma-separated line.
 */
using System;

namespace lorriRo.SerialDevices {
    public class AdsbTransceiverState {
        public bool TransmitterEnabled;
        public string NNumber = "";
        public string TransponderCode = "";
        public string  SquawkCode = "";
        public AdsbTransceiverState Copy() {
            return new AdsbTransceiverState() {
                TransmitterEnabled = this.TransmitterEnabled,
                NNumber = this.NNumber,
                TransponderCode = this.TransponderCode,
                SquawkCode = this.SquawkCode,
            };
        }

        /// <summary>
        /// Produces, for example, "True,N123,1200,7000". The codes are trimmed but not escaped, so
        /// a comma inside a code would add an extra field.
        /// </summary>
        public override string ToString() {
            return TransmitterEnabled + "," + NNumber.Trim() + "," + TransponderCode.Trim() + "," + SquawkCode.Trim();
        }
    }
}
