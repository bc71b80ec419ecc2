using System;
using System.IO.Ports;

namespace lorriRo.Core.IO
{
    /// <summary>
    /// This interface describes the functionality of a SerialPort-like object.  
    /// This would allow us to develop different implementations of a serial port
    /// (for instance an FTDI one) to work as a drop-in replacement.
    /// Essentially, this interface is a subset of the System.IO.Ports.SerialPort
    /// 
    /// We also need one method for being able to (at any time) get the bytes that are now
    /// sitting in the buffer to analyze.
    /// </summary>
    public interface ISmartSerialPort : IDisposable
    {
        string PortName { get; }
        int BaudRate { get; }
        /// <summary>
        /// The highest baud rate this implementation supports, separate from the rate currently in
        /// use.
        /// </summary>
        int MaxBaud { get; }
        int DataBits { get; }
        Parity Parity { get; }
        StopBits StopBits { get; }
        bool IsOpen{get;}
        /// <summary>
        /// Write-only, so callers can set the DTR line but never read it back.
        /// </summary>
        bool DtrEnable { set; }
        /// <summary>
        /// Line settings are passed at open time rather than through setters, so the read-only
        /// properties describe the open port.
        /// </summary>
        void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits);
        void Close();
        void WriteLines(string[] lines);
        void WriteLine(string line);
        void Write(string line);
        void WriteBytes(Byte[] bytes);
        /// <summary>
        /// Returns whatever bytes are buffered right now, without waiting for more.
        /// </summary>
        Byte[] ReadExistingBytes();
        string ReadExisting();
        int BytesToRead();
        string ReadLine();
        /// <summary>
        /// True for a port that is a UDP socket rather than a serial line.
        /// </summary>
        bool IsUDP { get; }
        /// <summary>
        /// Hands the first bytes that arrive to callback, once.
        /// </summary>
        void ListenOnce(Action<byte[]> callback);
    }
}
