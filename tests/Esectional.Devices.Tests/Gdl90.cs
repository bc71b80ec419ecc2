using System;
using System.Collections.Generic;
using System.Text;
using lorriRo.Adsb;

namespace Esectional.Devices.Tests
{
    /// <summary>
    /// Builds receiver frames as a GDL90 device sends them (flag, escaped message and CRC, flag).
    /// </summary>
    static class Gdl90
    {
        public static byte[] Frame(params byte[] message)
        {
            ushort crc = Crc16.Compute(message);
            var body = new List<byte>(message) { (byte)crc, (byte)(crc >> 8) };
            var frame = new List<byte> { 0x7E };
            foreach (var b in body)
            {
                if (b == 0x7E || b == 0x7D)
                {
                    frame.Add(0x7D);
                    frame.Add((byte)(b ^ 0x20));
                }
                else
                    frame.Add(b);
            }
            frame.Add(0x7E);
            return frame.ToArray();
        }

        /// <summary>
        /// GDL90 traffic (20) or ownship (10) report: position in 180/2^23 degree steps, altitude
        /// in 25 ft steps from -1000 ft, speed in knots, track in 360/256 degree steps.
        /// </summary>
        public static byte[] Report(byte id, int address, double lat, double lon, int altFeet, int knots, double trackDeg, string callsign)
        {
            var m = new byte[28];
            m[0] = id;
            m[2] = (byte)(address >> 16); m[3] = (byte)(address >> 8); m[4] = (byte)address;
            int la = (int)Math.Round(lat / (180.0 / (1 << 23))) & 0xFFFFFF, lo = (int)Math.Round(lon / (180.0 / (1 << 23))) & 0xFFFFFF;
            m[5] = (byte)(la >> 16); m[6] = (byte)(la >> 8); m[7] = (byte)la;
            m[8] = (byte)(lo >> 16); m[9] = (byte)(lo >> 8); m[10] = (byte)lo;
            int alt = (altFeet + 1000) / 25;
            m[11] = (byte)(alt >> 4); m[12] = (byte)(((alt & 0x0F) << 4) | 0x09);
            m[13] = 0xA9;
            m[14] = (byte)(knots >> 4); m[15] = (byte)((knots & 0x0F) << 4);
            m[17] = (byte)(trackDeg / 360.0 * 256);
            m[18] = 1;
            var cs = Encoding.ASCII.GetBytes(callsign.PadRight(8));
            Array.Copy(cs, 0, m, 19, 8);
            return m;
        }

        /// <summary>
        /// A UAT information frame (2-byte header, FIS-B APDU header with product id and time) around a payload.
        /// </summary>
        public static byte[] InfoFrame(int productId, int hour, int minute, byte[] payload)
        {
            var apdu = Concat(new[] { (byte)((productId >> 6) & 0x1F), (byte)((productId & 0x3F) << 2), (byte)(((hour & 0x1F) << 2) | (minute >> 4)), (byte)((minute & 0x0F) << 4) }, payload);
            return Concat(new[] { (byte)(apdu.Length >> 1), (byte)((apdu.Length & 1) << 7) }, apdu);
        }

        /// <summary>
        /// Text in the 6-bit DLAC character set, four characters to three bytes, ended by ETX (0).
        /// </summary>
        public static byte[] Dlac(string text)
        {
            const string punctuation = " !\"#$%&'()*+,-./0123456789:;<=>?";
            var codes = new List<int>();
            foreach (var c in text)
                codes.Add(c >= 'A' && c <= 'Z' ? c - 'A' + 1 : 32 + Math.Max(0, punctuation.IndexOf(c)));
            codes.Add(0);
            while (codes.Count % 4 != 0)
                codes.Add(0);
            var bytes = new List<byte>();
            for (int i = 0; i < codes.Count; i += 4)
            {
                int v = codes[i] << 18 | codes[i + 1] << 12 | codes[i + 2] << 6 | codes[i + 3];
                bytes.AddRange(new[] { (byte)(v >> 16), (byte)(v >> 8), (byte)v });
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// GDL90 uplink message (7): no reception time, the ground station's position in the UAT
        /// header, and 432 bytes of application data holding the frames.
        /// </summary>
        public static byte[] Uplink(double lat, double lon, params byte[][] frames)
        {
            var app = new byte[432];
            var data = Concat(frames);
            Array.Copy(data, app, data.Length);
            double step = 360.0 / (1 << 24);
            int la = (int)Math.Round(lat / step) & 0x7FFFFF, lo = (int)Math.Round(((lon + 360.0) % 360.0) / step) & 0xFFFFFF;
            var header = new byte[] { 7, 0xFF, 0xFF, 0xFF, (byte)(la >> 15), (byte)(la >> 7), (byte)(((la & 0x7F) << 1) | (lo >> 23)), (byte)(lo >> 15), (byte)(lo >> 7), (byte)(((lo & 0x7F) << 1) | 1), 0, 0 };
            return Concat(header, app);
        }

        public static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (var p in parts)
                all.AddRange(p);
            return all.ToArray();
        }
    }
}
