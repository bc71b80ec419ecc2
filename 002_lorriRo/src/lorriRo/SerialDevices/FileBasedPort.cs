/*
 * Replays a file as a read-only serial source whose bytes become available at a fixed rate,
 * counted from construction. BytesToRead works out how far into the file the elapsed whole seconds
 * allow. ReadExistingBytes then reads that many bytes from the current position, so successive
 * reads walk through the file in step with the clock. Writing and line calls throw, and Open and
 * Close do nothing.
 */
#region

using System;
using System.IO;
using System.IO.Ports;
using lorriRo.Application;
using lorriRo.Core.IO;

#endregion

namespace lorriRo.SerialDevices {
  public class FileBasedPort : IDisposable, ISmartSerialPort {
    private string portName;
    public string PortName { get { return portName; } private set { portName = value; } }
    private readonly int bytesPerSecond;
    private readonly FileStream Stream;
    private readonly DateTime start;
    public bool IsUDP { get { return false; } }
    private int errorCount;

    public int ErrorCount {
      get { return errorCount; }
      protected set { errorCount = value; }
    }

    /// <summary>
    /// The file stays open with FileShare.None until Dispose, so other opens of it fail meanwhile.
    /// The clock starts here, not at Open.
    /// </summary>
    public FileBasedPort(string fileName, int bytesPerSecond) {
      PortName = "Serial-" + fileName + ":";
      this.bytesPerSecond = bytesPerSecond;
      Stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
      start = Time.Now;
    }

    public void Dispose() {
      Stream.Dispose();
    }

    public int BaudRate { get { return 42; } }
    public int DataBits { get { throw new NotImplementedException(); } }
    public Parity Parity { get { throw new NotImplementedException(); } }
    public StopBits StopBits { get { throw new NotImplementedException(); } }
    public bool IsOpen { get { throw new NotImplementedException(); } }

    public bool DtrEnable {
      set { throw new NotImplementedException(); }
    }

    public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits) {}

    public void Close() {}

    public void WriteLines(string[] lines) {
      throw new NotImplementedException();
    }

    public void Write(string @line) {
      throw new NotImplementedException();
    }

    public void WriteLine(string line) {
      throw new NotImplementedException();
    }

    public void WriteBytes(byte[] data) {
      throw new NotImplementedException();
    }

    public byte[] ReadExistingBytes() {
      byte[] bytes = Utilities.AllocateBytes("Serial fb read", BytesToRead());
      Stream.Read(bytes, 0, bytes.Length);
      return bytes;
    }

    public string ReadExisting() {
      throw new NotImplementedException();
    }

    public int BytesToRead() {
      if (Stream.Position == Stream.Length) {
        // The simulator
        return 0;
      }
      Time.UpdateApplicationTime();
      // The cast applies to TotalSeconds before the multiply, so only whole seconds count: at 2.7
      // s and 100 bytes per second the target is 2 × 100 = 200.
      var readPosition = (int)(Time.Now - start).TotalSeconds * bytesPerSecond;
      var maxAdvance = (int)Stream.Length;
      if (readPosition > Stream.Length)
        // Can't go past end of file
        readPosition = maxAdvance;
      var count = readPosition - (int)Stream.Position;
      // A target at or behind the current position gives 0, and one chunk is capped at 10000
      // bytes; the remainder comes on later calls.
      return Math.Max(0, Math.Min(count, 10000));
    }

    public void ListenOnce(Action<byte[]> callback) {
      throw new NotImplementedException();
    }

    public string ReadLine() {
      throw new NotImplementedException();
    }

    public int MaxBaud { get { return 230400; } }
  }
}
