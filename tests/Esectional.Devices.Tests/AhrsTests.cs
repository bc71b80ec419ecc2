using System;
using lorriRo.Adsb;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
    /// <summary>
    /// Each binary AHRS parser, fed the message AdsbMessageParser takes out of the receiver's
    /// stream (what AdsbDevice hands GyroController), reports pitch and roll in whole degrees.
    /// </summary>
    public class AhrsTests
    {
        static byte[] Received(byte[] message)
        {
            var parser = new AdsbMessageParser();
            var frame = Gdl90.Frame(message);
            parser.Consume(frame, frame.Length);
            return Assert.Single(parser.Parse());
        }

        static byte[] Message(int length, byte type, params (int at, byte[] bytes)[] fields)
        {
            var m = new byte[length];
            m[0] = type;
            foreach (var f in fields)
                Array.Copy(f.bytes, 0, m, f.at, f.bytes.Length);
            return m;
        }

        static byte[] BigEndian(short v) => new[] { (byte)(v >> 8), (byte)v };
        static byte[] BigEndian(float v) { var b = BitConverter.GetBytes(v); Array.Reverse(b); return b; }

        public static TheoryData<string, byte[], int, int> Messages => new TheoryData<string, byte[], int, int>
        {
            // iLevil AHRS (0x4C 'L', 24 bytes): roll then pitch, tenths of a degree, high byte first.
            { "iLevil", Message(24, 0x4C, (1, new byte[] { 0x45, 1, 1 }), (4, BigEndian((short)-123)), (6, BigEndian((short)87))), 8, 12 },
            { "XGPS190", Message(10, (byte)MessageType.XGPS190, (3, BigEndian((short)250)), (5, BigEndian((short)-40))), -4, -25 },
            { "Clarity", Message(32, (byte)MessageType.ClarityAHRS, (4, BigEndian(-20.6f)), (8, BigEndian(7.9f))), 7, 20 },
            // Pathfinder (sub-type 2): little-endian, 364.08 per degree of pitch, 182.04 per degree of roll.
            { "Pathfinder", Message(10, (byte)MessageType.PathfinderStatus, (2, new byte[] { 2 }), (4, BitConverter.GetBytes((short)3641)), (6, BitConverter.GetBytes((short)-5462))), 10, 30 },
        };

        [Theory]
        [MemberData(nameof(Messages))]
        public void ParserDecodesAttitude(string device, byte[] message, int pitch, int roll)
        {
            IGyroParser parser = device == "iLevil" ? new GyroParseriLevil()
                : device == "XGPS190" ? new GyroParserXGPS190()
                : device == "Clarity" ? (IGyroParser)new GyroParserClarity()
                : new GyroParserPathfinder();
            int p, r;
            Assert.True(parser.ParseBytes(Received(message), out p, out r));
            Assert.Equal(pitch, p);
            Assert.Equal(roll, r);
        }
    }
}
