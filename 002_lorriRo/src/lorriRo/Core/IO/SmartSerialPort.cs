/*
 * Gives callers one serial-port type that works over either a standard System.IO.Ports port or an
 * FTDI device opened by index. The outer SmartSerialPort picks a nested wrapper from the port name
 * and forwards most calls to it through ISmartSerialPort. It also keeps a resume time shared by
 * WriteLine, WriteLines, BytesToRead and ReadLine. When one of those throws, the exception is
 * logged, the result is swallowed and calls are held off for 5 seconds. Write and WriteBytes
 * bypass that gate. ReadExisting and ReadExistingBytes honour the gate but do not catch
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using FTD2XX_NET;
using Microsoft.VisualBasic;

namespace lorriRo.Core.IO
{
    /// <summary>
    /// Wraps either a System.IO.Ports port or an FTDI device behind one interface and pauses reads
    /// and writes for 5 seconds after each failure, then tries again, however many failed in a row.
    /// </summary>
    public class SmartSerialPort : ISmartSerialPort
    {
        /// <summary>
        /// Set once in the constructor to either a BclSerialPortWrapper or an FtdiWrapper; every
        /// member below reads its state from here.
        /// </summary>
        public ISmartSerialPort InternalPort;
        public string PortName { get; private set; }

        public int BaudRate { get { return InternalPort.BaudRate; } }
        public int DataBits { get { return InternalPort.DataBits; } }
        public Parity Parity { get { return InternalPort.Parity; } }
        public StopBits StopBits { get { return InternalPort.StopBits; } }

        public bool IsOpen { get { return InternalPort.IsOpen; } }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first call is always allowed; each caught failure
        /// moves it to five seconds past Time.Now.
        /// </summary>
        private DateTime _resumeSending = DateTime.MinValue;
        private int _errorCount = 0;

        public bool DtrEnable
        {
            set { InternalPort.DtrEnable = value; }
        }

        /// <summary>
        /// Returns the system port names, followed by the FTDI device indices as strings. The
        /// indices are added only when Constants.DeviceType is lorriRo700. With two FTDI devices
        /// the list might read COM1, COM3, 0, 1.
        /// </summary>
        public static string[] GetPortNames()
        {
            var portNames = new List<string>();
            portNames.AddRange(SerialPort.GetPortNames());

            if (Constants.DeviceType == Constants.DeviceTypeENUM.lorriRo700)
            {
                // Starts at 0, so a failed count that leaves it untouched adds no FTDI names.
                uint deviceCount = 0;
                try
                {
                    FTDI.GetNumberOfDevices(ref deviceCount);
                }
                catch (Exception ex)
                {
                    Log.Error("SmartSerialPort.GetPortNames (FTDI.GetNumberOfDevices) - failed with exception: {0}", ex);
                }

                // The indices are the same strings the constructor later parses back into an FTDI
                // device index.
                var ftdiPortNames = Enumerable.Range(0, (int) deviceCount).Select(n => n.ToString());
                portNames.AddRange(ftdiPortNames);
            }

            return portNames.ToArray();
        }

        /// <summary>
        /// The port-name format decides the backend: a name that IsFTDIPort rejects as a COM name
        /// is taken as an FTDI index.
        /// </summary>
        public SmartSerialPort(string portName)
        {
            PortName = portName;

            if (IsFTDIPort(portName))
            {
                // A name that is neither a COM name nor a number, such as "ttyS0", makes
                // uint.Parse throw a FormatException here.
                var deviceIndex = uint.Parse(portName);
                InternalPort = new FtdiWrapper(deviceIndex);
            }
            else
            {
                InternalPort = new BclSerialPortWrapper(portName);
            }
        }

        /// <summary>
        /// The regex is not anchored and ignores case. So "COM3", "com12" and "\\.\COM10" all count
        /// as COM ports, while "0" or "1" are FTDI indices.
        /// </summary>
        private static bool IsFTDIPort(string portName)
        {
            var comRegex = new System.Text.RegularExpressions.Regex(@"COM\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return !comRegex.IsMatch(portName);
        }

        public void Dispose()
        {
            if (InternalPort != null)
                InternalPort.Dispose();
        }

        /// <summary>
        /// A baud rate above the backend's MaxBaud closes the port instead of opening it. For
        /// example, 460800 on an FTDI device (limit 230400) leaves it closed, while 460800 on a COM
        /// port (limit 921600) opens.
        /// </summary>
        public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            if (baudRate <= InternalPort.MaxBaud)
            {
                InternalPort.Open(baudRate, parity, dataBits, stopBits);
            }
            else
                InternalPort.Close();
        }

        /// <summary>
        /// Exceptions from closing are logged and swallowed, so Dispose paths and the finalizer
        /// never see them.
        /// </summary>
        public void Close()
        {
            try
            {
                if (InternalPort.IsOpen)
                {
                    InternalPort.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("SmartSerialPort.Close", ex);
            }
        }

        /// <summary>
        /// A null array is skipped without error. A success resets the failure count and a failure
        /// starts the 5-second pause, as in WriteLine.
        /// </summary>
        public void WriteLines(string[] lines)
        {
            try
            {
                // While the pause is running, the lines are dropped silently rather than queued.
                if (OkToSend() && lines != null)
                {
                    InternalPort.WriteLines(lines);
                    _errorCount = 0;
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("SmartSerialPort.WriteLine", ex);
                _errorCount = _errorCount + 1;
                _resumeSending = Time.Now.AddSeconds(5);
            }
        }

        public void WriteLine(string line)
        {
            try
            {
                if (OkToSend())
                {
                    InternalPort.WriteLine(line);
                    _errorCount = 0;
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("SmartSerialPort.WriteLine", ex);
                _errorCount = _errorCount + 1;
                _resumeSending = Time.Now.AddSeconds(5);
            }
        }

        /// <summary>
        /// Unlike WriteLine, this and WriteBytes go straight to the backend with no pause check and
        /// no exception handling.
        /// </summary>
        public void Write(string line)
        {
            InternalPort.Write(line);
        }

        public void WriteBytes(byte[] bytes)
        {
            InternalPort.WriteBytes(bytes);
        }

        /// <summary>
        /// True once the pause after the last failure has expired.
        /// </summary>
        private bool OkToSend()
        {
            // Strict comparison: a call made exactly at the resume time is still held off.
            return (Time.Now > _resumeSending);
        }

        public byte[] ReadExistingBytes()
        {
            // During the pause this returns an empty array, but an exception from the backend
            // still reaches the caller.
            return OkToSend() ? InternalPort.ReadExistingBytes() : new byte[0];
        }

        public string ReadExisting()
        {
            return OkToSend() ? InternalPort.ReadExisting() : "";
        }

        /// <summary>
        /// Returns 0 both during the pause and after a failure, so callers cannot tell "no data"
        /// from "port error".
        /// </summary>
        public int BytesToRead()
        {
            try
            {
                if (OkToSend())
                {
                    return InternalPort.BytesToRead();
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("SmartSerialPort.BytesToRead", ex);
                _errorCount = _errorCount + 1;
                _resumeSending = Time.Now.AddSeconds(5);
            }

            return 0;
        }

        /// <summary>
        /// Returns an empty string during the pause or after a logged failure.
        /// </summary>
        public string ReadLine()
        {
            try
            {
                if (OkToSend())
                {
                    return InternalPort.ReadLine();
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("SmartSerialPort.ReadLine", ex);
                _errorCount = _errorCount + 1;
                _resumeSending = Time.Now.AddSeconds(5);
            }

            return "";
        }

        /// <summary>
        /// The finalizer only closes the port; it does not dispose the inner port.
        /// </summary>
        ~SmartSerialPort()
        {
            Close();

        }

        public int MaxBaud
        {
            get
            {
                // 130000 is used only when no inner port is set; otherwise the backend's own limit
                // applies.
                return InternalPort == null ? 130000 : InternalPort.MaxBaud;
            }
        }

        

        /// <summary>
        /// Adapter over System.IO.Ports.SerialPort. The SerialPort object is created lazily in
        /// Open, so InternalPort is null until the first Open.
        /// </summary>
        public class BclSerialPortWrapper : ISmartSerialPort
        {
            public SerialPort InternalPort;
            public string PortName { get; private set; }

            public int BaudRate { get { return InternalPort.BaudRate; } }
            public int DataBits { get { return InternalPort.DataBits; } }
            public Parity Parity { get { return InternalPort.Parity; } }
            public StopBits StopBits { get { return InternalPort.StopBits; } }

            /// <summary>
            /// Checks for null first because InternalPort is null before the first Open.
            /// </summary>
            public bool IsOpen { get { return InternalPort != null && InternalPort.IsOpen; } }

            private DateTime _resumeSending = DateTime.MinValue;
            

            public bool DtrEnable
            {
                set { InternalPort.DtrEnable = value; }
            }

            public BclSerialPortWrapper(string portName)
            {
                PortName = portName;
            }

            public void Dispose()
            {
                if (InternalPort != null)
                    InternalPort.Dispose();
            }

            /// <summary>
            /// The port is rebuilt only when it is closed or a setting differs. The IsOpen test
            /// comes first so the property getters, which dereference InternalPort, are never
            /// reached while it is null.
            /// </summary>
            public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
            {
                if (!IsOpen || BaudRate != baudRate || Parity != parity || DataBits != dataBits || StopBits != stopBits)
                {
                    Close();
                    // A new SerialPort replaces the old one on every reopen; the previous instance
                    // is only closed, not disposed.
                    InternalPort = new SerialPort(PortName, baudRate, parity, dataBits, stopBits);
                    InternalPort.WriteBufferSize = 1024;
                    InternalPort.ErrorReceived += Port_ErrorReceived;
                    // Writes that cannot finish within 1000 ms throw a TimeoutException, which the
                    // outer class catches for WriteLine and WriteLines.
                    InternalPort.WriteTimeout = 1000;
                    InternalPort.Open();
                }
            }

            private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
            {
                
            }

            public void Close()
            {
                if (InternalPort != null && InternalPort.IsOpen)
                {

                    InternalPort.Close();
                }
            }

            /// <summary>
            /// Null entries are skipped; each remaining line gets CR LF appended by WriteLine.
            /// </summary>
            public void WriteLines(string[] lines)
            {
                if (lines != null)
                {
                    foreach (var line in lines)
                        if (line != null)
                            WriteLine(line);
                }
            }

            /// <summary>
            /// Sends data in slices of at most 60 bytes and yields the thread between them. A
            /// 150-byte array goes out as 60, 60 and 30 bytes.
            /// </summary>
            public void WriteBytes(byte[] data)
            {
                int chunkSize = 60;

                int start = 0;
                while (start < data.Length)
                {
                    int count = Math.Min(chunkSize, data.Length - start);
                    InternalPort.Write(data, start, count);
                    Thread.Sleep(0);
                    start += count;
                }
            }

            public void WriteLine(String line)
            {
                // On OS major version 6 the text is converted to ASCII bytes and sent through the
                // chunked WriteBytes; characters outside ASCII become '?'. Otherwise the whole
                // string goes through SerialPort.Write in one call.
                if (Environment.OSVersion.Version.Major == 6)
                {
                    WriteBytes(Encoding.ASCII.GetBytes(line + "\r\n"));
                }
                else
                {
                    InternalPort.Write(line + "\r\n");
                }
            }

            public void Write(string line)
            {
                if (Environment.OSVersion.Version.Major == 6)
                {
                    WriteBytes(Encoding.ASCII.GetBytes(line));
                }
                else
                {
                    InternalPort.Write(line);
                }
            }

            /// <summary>
            /// The buffer is sized to the bytes reported as waiting, then trimmed to the count Read
            /// actually returned.
            /// </summary>
            public byte[] ReadExistingBytes()
            {
                var buffer = new byte[InternalPort.BytesToRead];
                var bytesRead = InternalPort.Read(buffer, 0, buffer.Length);
                Array.Resize(ref buffer, bytesRead);
                return buffer;
            }

            public string ReadExisting()
            {
                return InternalPort.ReadExisting();
            }

            public int BytesToRead()
            {
                return InternalPort.BytesToRead;
            }

            public string ReadLine()
            {
                return InternalPort.ReadLine();
            }


            public int MaxBaud
            {
                get
                {
                    return 921600;
                }
            }
        }

        /// <summary>
        /// Adapter over the FTDI D2XX API. The device has no readable line settings here, so the
        /// last values passed to Open are stored in the properties.
        /// </summary>
        public class FtdiWrapper : ISmartSerialPort
        {
            private FTDI _ftdiPort;
            private uint _deviceIndex;

            public string PortName { get; private set; }
            public int BaudRate { get; private set; }
            public int DataBits { get; private set; }
            public Parity Parity { get; private set; }
            public StopBits StopBits { get; private set; }
            public bool IsOpen { get; private set; }
            public bool DtrEnable
            {
                set { _ftdiPort.SetDTR(value); }
            }

            public FtdiWrapper(uint deviceIndex)
            {
                PortName = "FTDI_Port(" + deviceIndex + ")";
                _deviceIndex = deviceIndex;
                _ftdiPort = new FTDI();
            }

            /// <summary>
            /// The settings are recorded before anything is sent to the device, so the properties
            /// reflect the request even if opening fails. The device is opened by index only once;
            /// later calls just reapply baud rate and framing. IsOpen becomes true only on FT_OK.
            /// </summary>
            public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
            {
                BaudRate = baudRate;
                DataBits = dataBits;
                Parity = parity;
                StopBits = stopBits;

                if (!IsOpen)
                {
                    var status = _ftdiPort.OpenByIndex(_deviceIndex);

                    if (status == FTDI.FT_STATUS.FT_OK)
                    {
                        IsOpen = true;
                    }
                }

                _ftdiPort.SetBaudRate((uint)baudRate);

                // An unsupported stop-bit setting throws here, after the settings have been
                // recorded and the baud rate applied.
                _ftdiPort.SetDataCharacteristics((byte)dataBits, GetStopBits(stopBits), GetParity(parity));
            }

            /// <summary>
            /// Only StopBits.One and StopBits.Two map to FTDI values; None and OnePointFive throw
            /// InvalidOperationException.
            /// </summary>
            static byte GetStopBits(StopBits stopBits)
            {
                switch (stopBits)
                {
                    case StopBits.One:
                        return FTDI.FT_STOP_BITS.FT_STOP_BITS_1;
                    case StopBits.Two:
                        return FTDI.FT_STOP_BITS.FT_STOP_BITS_2;
                }
                throw new InvalidOperationException("Given StopBits is not supported by this device.");
            }

            /// <summary>
            /// All five System.IO.Ports.Parity values have an FTDI equivalent; the throw is reached
            /// only for values outside the enum.
            /// </summary>
            static byte GetParity(Parity parity)
            {
                switch (parity)
                {
                    case Parity.Even:
                        return FTDI.FT_PARITY.FT_PARITY_EVEN;
                    case Parity.Mark:
                        return FTDI.FT_PARITY.FT_PARITY_MARK;
                    case Parity.None:
                        return FTDI.FT_PARITY.FT_PARITY_NONE;
                    case Parity.Odd:
                        return FTDI.FT_PARITY.FT_PARITY_ODD;
                    case Parity.Space:
                        return FTDI.FT_PARITY.FT_PARITY_SPACE;
                }
                throw new InvalidOperationException("Given Parity is not supported by this device.");
            }

            /// <summary>
            /// Clears IsOpen unconditionally, so the next Open reopens the device by index.
            /// </summary>
            public void Close()
            {
                _ftdiPort.Close();
                IsOpen = false;
            }

            public void WriteLines(string[] lines)
            {
                if (lines == null) return;
                foreach (var line in lines)
                    WriteLine(line);
            }

            /// <summary>
            /// Appends CR LF and sends the text as ASCII in one device write. A null line is
            /// skipped, which also covers null entries from WriteLines.
            /// </summary>
            public void WriteLine(String line)
            {
                if (line == null) return;

                var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                uint bytesWritten = 0;
                _ftdiPort.Write(bytes, bytes.Length, ref bytesWritten);
            }

            public void Write(string line)
            {
                if (line == null) return;

                var bytes = Encoding.ASCII.GetBytes(line);
                uint bytesWritten = 0;
                _ftdiPort.Write(bytes, bytes.Length, ref bytesWritten);
            }

            public void WriteBytes(byte[] data)
            {
                uint bytesWritten = 0;
                _ftdiPort.Write(data, data.Length, ref bytesWritten);
            }

            /// <summary>
            /// Sized from GetRxBytesAvailable, then trimmed to the count actually read.
            /// </summary>
            public byte[] ReadExistingBytes()
            {
                var bytes = new byte[BytesToRead()];
                uint bytesRead = 0;
                _ftdiPort.Read(bytes, (uint)bytes.Length, ref bytesRead);
                Array.Resize(ref bytes, (int)bytesRead);
                return bytes;
            }

            /// <summary>
            /// Requests exactly the number of bytes currently available and returns them as one
            /// string.
            /// </summary>
            public string ReadExisting()
            {
                string data;
                uint bytesRead = 0;
                _ftdiPort.Read(out data, (uint)BytesToRead(), ref bytesRead);

                return data;
            }

            public int BytesToRead()
            {
                uint count = 0;
                _ftdiPort.GetRxBytesAvailable(ref count);
                return (int)count;
            }

            /// <summary>
            /// Polls the device until a CR immediately followed by LF arrives, then returns the
            /// text before them. For "OK\r\n", the loop appends O, K and \r; the \n then removes
            /// the \r and returns "OK". A lone \n, or a \r followed by any other character, stays
            /// in the result. There is no timeout, so this blocks until a CR LF is received.
            /// </summary>
            public string ReadLine()
            {
                var result = new StringBuilder();
                bool hitReturn = false;

                while (true)
                {
                    var bytesToRead = BytesToRead();
                    for (int i = 0; i < bytesToRead; i++)
                    {
                        var c = ReadChar();

                        if (c == '\n')
                        {
                            if (hitReturn == true)
                            {
                                return result.Remove(result.Length - 1, 1).ToString();
                            }
                        }

                        result.Append(c);
                        hitReturn = (c == '\r');
                    }
                }
            }

            public void Dispose()
            {
                Close();
            }

            /// <summary>
            /// bytesRead is not checked; if nothing is read, the zero-initialised buffer yields
            /// '\0'. Each byte 0–255 maps to the char with the same code.
            /// </summary>
            private char ReadChar()
            {
                var imBuffer = new byte[1];
                uint bytesRead = 0;

                _ftdiPort.Read(imBuffer, 1, ref bytesRead);
                var data = imBuffer[0];

                return (Char)data;
            }


            /// <summary>
            /// Open in the outer class refuses any baud rate above this value for FTDI devices.
            /// </summary>
            public int MaxBaud
            {
                get
                {
                    return 230400;
                }
            }
        }
    }
}
