using System.Linq;
using lorriRo.Adsb;
using lorriRo.SerialDevices;
using Xunit;

namespace Esectional.Devices.Tests
{
    public class AdsbFramingTests
    {
        [Fact]
        public void ParserTakesMessagesOutOfASplitStreamAndDropsBadCrc()
        {
            var heartbeat = Gdl90.Frame(0x00, 0x81, 0x00, 0x7E, 0x7D, 0x00, 0x00);
            var corrupt = Gdl90.Frame(0x14, 1, 2, 3, 4);
            corrupt[2] ^= 0xFF;
            // ForeFlight AHRS (0x65, sub-id 1): roll -15.0 deg, pitch 5.0 deg in tenths.
            var ahrs = Gdl90.Frame(0x65, 0x01, 0xFF, 0x6A, 0x00, 0x32, 0, 0, 0, 0, 0, 0);
            var stream = Gdl90.Concat(new byte[] { 1, 2, 3 }, heartbeat, corrupt, ahrs);

            var parser = new AdsbMessageParser(7000);
            int before;
            AdsbMessageParser._badCrcCounts.TryGetValue((MessageType)0x14, out before);
            parser.Consume(stream, stream.Length - 5);
            var first = parser.Parse();
            parser.Consume(stream.Skip(stream.Length - 5).ToArray(), 5);
            var second = parser.Parse();

            Assert.Equal(new byte[] { 0x00, 0x81, 0x00, 0x7E, 0x7D, 0x00, 0x00 }, Assert.Single(first));
            var message = Assert.Single(second);
            Assert.Equal(MessageType.StatusMessage, (MessageType)message[0]);
            Assert.Equal(before + 1, AdsbMessageParser._badCrcCounts[(MessageType)0x14]);

            int pitch, roll;
            Assert.True(new GyroParserStratus().ParseBytes(message, out pitch, out roll));
            Assert.Equal(5, pitch);
            Assert.Equal(15, roll);
        }
    }
}
