/*
 * Two messages are turned into byte arrays and back. Each starts with its message type in byte 0,
 * followed by big-endian fields. Height above terrain is a single 16-bit word that uses 32768 as
 * its no-data value. Geometric altitude is a 16-bit word in 5-foot units, then a byte pair that
 * packs a warning flag in its top bit with a 15-bit figure of merit, where 32767 means
 * unavailable.
 */
namespace lorriRo.Adsb.Messages
{
    public class HeightAboveTerrain : IMessage
    {
        public short FeetAboveTerrain
        {
            get
            {
                return this.feetAboveTerrain;
            }
            set
            {
                this.feetAboveTerrain = value;
            }
        }
        private short feetAboveTerrain;
        public bool IsHeightValid
        {
            get
            {
                return this.isHeightValid;
            }
            set
            {
                this.isHeightValid = value;
            }
        }
        private bool isHeightValid;
        public MessageType MessageType
        {
            get
            {
                return MessageType.HeightAboveTerrain;
            }
        }
        public byte[] Serialize()
        {
            // An invalid height goes out as the raw word 32768 (high byte 128, low byte 0).
            // Otherwise the signed feet keep their 16-bit two's-complement pattern, so -100 ft is
            // written as 0xFF 0x9C.
            ushort rawHeight = (!this.IsHeightValid) ? (ushort)32768 : ((ushort)this.FeetAboveTerrain);
            return new byte[]
            {
                (byte)this.MessageType,
                (byte)(rawHeight >> 8),
                (byte)rawHeight
            };
        }
        /// <summary>
        /// Needs at least the three bytes Serialize writes. Validity is taken from the high byte
        /// alone being 128. The height is rebuilt as a signed 16-bit value, so 0xFF 0x9C reads back
        /// as -100 ft.
        /// </summary>
        public static HeightAboveTerrain Deserialize(byte[] bytes)
        {
            return new HeightAboveTerrain
            {
                IsHeightValid = (bytes[1] != 128),
                FeetAboveTerrain = (short)((int)bytes[1] << 8 | (int)bytes[2])
            };
        }
    }
    public class OwnshipGeometricAltitude : IMessage
    {
        public int AltitudeFeet
        {
            get
            {
                return this.altitudeFeet;
            }
            set
            {
                this.altitudeFeet = value;
            }
        }
        private int altitudeFeet;
        public bool IsVerticalWarning
        {
            get
            {
                return this.isVerticalWarning;
            }
            set
            {
                this.isVerticalWarning = value;
            }
        }
        private bool isVerticalWarning;
        public ushort VerticalFigureOfMeritMeters
        {
            get
            {
                return this.verticalFigureOfMeritMeters;
            }
            set
            {
                this.verticalFigureOfMeritMeters = value;
            }
        }
        private ushort verticalFigureOfMeritMeters;
        public bool IsVfomAvailable
        {
            get
            {
                return this.isVfomAvailable;
            }
            set
            {
                this.isVfomAvailable = value;
            }
        }
        private bool isVfomAvailable;
        public MessageType MessageType
        {
            get
            {
                return MessageType.OwnshipGeometricAltitude;
            }
        }
        public byte[] Serialize()
        {
            // Byte 1 is never written, so it stays zero.
            byte[] result = new byte[6];
            result[0] = (byte)this.MessageType;
            // Altitude is sent in 5-foot units: 1000 ft becomes 200, written as 0x00 0xC8. The
            // division truncates, so 1003 ft also becomes 200.
            ushort altitudeUnits = (ushort)((double)this.AltitudeFeet / 5.0);
            result[2] = (byte)(altitudeUnits >> 8);
            result[3] = (byte)altitudeUnits;
            // Bit 7 of byte 4 carries the warning flag. The other 7 bits of byte 4 and all of byte
            // 5 hold the figure of merit.
            if (this.IsVerticalWarning)
            {
                result[4] = 128;
            }
            ushort vfom = this.VerticalFigureOfMeritMeters;
            if (!this.IsVfomAvailable)
            {
                vfom = 32767;
            }
            // ORing keeps the warning bit that may already have been set in byte 4.
            result[4] |= (byte)(vfom >> 8);
            result[5] = (byte)vfom;
            // The properties are rewritten from the encoded bytes, so after serializing they hold
            // what a receiver would decode. For example, a supplied figure of 32767 turns
            // IsVfomAvailable false.
            this.VerticalFigureOfMeritMeters = (ushort)(((int)result[4] & 127) << 8 | (int)result[5]);
            this.IsVfomAvailable = (this.VerticalFigureOfMeritMeters != 32767);
            return result;
        }
        public static OwnshipGeometricAltitude Deserialize(byte[] bytes)
        {
            OwnshipGeometricAltitude ownshipGeometricAltitude = new OwnshipGeometricAltitude();
            // The altitude word is read as signed before scaling, so 0xFF 0xF6 gives -10 units,
            // which is -50 ft.
            ownshipGeometricAltitude.AltitudeFeet = (int)(short)((int)bytes[2] << 8 | (int)bytes[3]) * 5;
            ownshipGeometricAltitude.IsVerticalWarning = ((bytes[4] & 128) != 0);
            ownshipGeometricAltitude.VerticalFigureOfMeritMeters = (ushort)(((int)bytes[4] & 127) << 8 | (int)bytes[5]);
            ownshipGeometricAltitude.IsVfomAvailable = (ownshipGeometricAltitude.VerticalFigureOfMeritMeters != 32767);
            return ownshipGeometricAltitude;
        }
    }
}
