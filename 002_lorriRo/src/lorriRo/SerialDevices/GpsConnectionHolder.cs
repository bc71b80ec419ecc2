/*
 * Wraps one open serial port that may carry a GPS feed: each data event reads a line and parses
 * it. Sentences starting with the GST key set HorizontalAccuracy from field 16 and update the
 * timing fields before raising DataArrived. Sentences with the general header only raise
 * DataArrived, which lets subscribers compare candidate ports.
 */
using System;
using System.IO.Ports;
using System.Globalization;

namespace lorriRo.SerialDevices
{
    public class GpsConnectionHolder
    {
        public SerialPort SerialPort;

        public double? HorizontalAccuracy = null;

        public DateTime LastMessage = default(DateTime);
        public double Frequency = default(double);

        public event DataArrived DataArrived;

        public GpsConnectionHolder(SerialPort serialPort)
        {
            this.SerialPort = serialPort;
            serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
        }

        CultureInfo provider = AppState.AppCulture;

        void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Exceptions from ReadLine or from double.Parse are swallowed here, leaving
                // earlier values as they were.
                string NMEA = this.SerialPort.ReadLine();
                Parse(NMEA);
            }
            // disregard any bad sentences
            catch (Exception)
            {
            }
        }

        public void Parse(string sentence)
        {
            if (sentence.StartsWith(StringTable.Get("GPS_GPGST")))
            {
                var fields = sentence.Split(StringTable.Get("GPS_COMMA").ToCharArray());
                // At least 17 fields are needed; a short sentence or an empty field skips the
                // update but still raises the event.
                if (fields.GetUpperBound(0) >= 16 && !string.IsNullOrEmpty(fields[16]))
                {
                    double latErr = double.Parse(fields[16], provider);

                    Time.UpdateApplicationTime();
                    // Gap since the last GST sentence in milliseconds times 100, e.g. 200 ms gives
                    // 20000; the first sentence measures from the default DateTime.
                    Frequency = Time.Now.Subtract(LastMessage).TotalMilliseconds * 100.0;
                    LastMessage = Time.Now;

                    if (latErr != HorizontalAccuracy.GetValueOrDefault() || HorizontalAccuracy == null)
                    {
                        HorizontalAccuracy = latErr;
                    }
                }
                if (DataArrived != null)
                {
                    DataArrived(this, EventArgs.Empty);
                }
            }
            else if (sentence.StartsWith(StringTable.Get("GPS_HEADER")))
            {
                if (DataArrived != null)
                {
                    DataArrived(this, EventArgs.Empty);
                }
            }
        }

    }
}
