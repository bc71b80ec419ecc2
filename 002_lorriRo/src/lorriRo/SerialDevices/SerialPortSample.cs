/*
 * Pairs a block of received bytes with the port it came from. The text is decoded as ASCII on
 * first request and cached. Concat joins the block with further bytes and keeps only the newest
 * 5000.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Text;
using lorriRo.Core.IO;

#endregion

namespace lorriRo.SerialDevices {
  public class SerialPortSample {
    public byte[] Bytes { get; private set; }
    private string text;

    public string Text {
      get {
        if (text == null)
          text = Encoding.ASCII.GetString(Bytes, 0, Bytes.Length);
        return text;
      }
    }

    public SerialPortSample(byte[] bytes, ISmartSerialPort port) {
      Bytes = bytes;
      Port = port;
    }

    public ISmartSerialPort Port { get; private set; }

    private const int MAX_PACKET = 5000;

    /// <summary>
    /// With 3000 bytes held and 2500 given, the 5500 total exceeds 5000, so index = 500 and the
    /// result is bytes 500 to 5499 of the joined list, dropping the oldest.
    /// </summary>
    public byte[] Concat(IList<byte> bytes) {
      var index = 0; // Read from beginning
      var readThisMany = Bytes.Length + bytes.Count;
      if (readThisMany > MAX_PACKET) {
        index = Bytes.Length + bytes.Count - MAX_PACKET;
        readThisMany = MAX_PACKET;
      }
      if (index < 0)
        index = 0;
      var list = new List<byte>(Bytes);
      list.AddRange(bytes);
      return list.GetRange(index, readThisMany).ToArray();
    }
  }
}
