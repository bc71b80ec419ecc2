/*
 * Presents a UDP socket through the serial-port interface, so callers can exchange datagrams as if
 * over a serial line. The constructor binds a UdpClient to the local port for receiving and
 * creates a separate socket for sending. Both share _hostEndPoint, which every Receive overwrites
 * with the sender's address, so later writes go back to whoever sent last. Listen runs one
 * background read per call, and the static counters track reads across all instances.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace lorriRo.Core.IO
{
    public class UDPSerialPort : ISmartSerialPort, IDisposable
    {
        /// <summary>
        /// Shared by every instance: -3 means no read has happened yet, -2 that a read has begun,
        /// -1 a null result, and otherwise the length of the last datagram.
        /// </summary>
        public static int BytesRead = -3;
        public static int TotalBytesRead = 0;
        public static int ReadAttempts = 0;

        private static readonly byte[] _zeroBytes = new byte[0];
        public int PortNumber;
        public string PortName{get;private set;}

        /// <summary>
        /// Set to null by Close; IsOpen and the listener loop both rely on that.
        /// </summary>
        private UdpClient _udpClient;
        /// <summary>
        /// This is the send destination for Write and WriteBytes, and Receive replaces it with the
        /// endpoint of each datagram's sender.
        /// </summary>
        private IPEndPoint _hostEndPoint;
        private Socket _sendingSocket;
        private bool _isReadInProgress;
        private Thread _listenThread;

        public UDPSerialPort(int portNumber)
        {
            PortName = "UDP_Port(" + portNumber + ")";
            PortNumber = portNumber;
            _udpClient = new UdpClient(portNumber);
            _hostEndPoint = new IPEndPoint(IPAddress.Any, PortNumber);
            _sendingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }
        public UDPSerialPort(int portNumber,IPAddress address)
        {
            PortName = "UDP_Port(" + portNumber + ")";
            PortNumber = portNumber;
            _udpClient = new UdpClient(portNumber);
            // The given address decides where writes go only until the first datagram arrives and
            // replaces it.
            _hostEndPoint = new IPEndPoint(address, PortNumber);
            _sendingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }




        /// <summary>
        /// Delivers at most one non-empty datagram per call: the thread blocks in
        /// ReadExistingBytes, skips empty results, then runs callback on the background thread. A
        /// call made while a listener is still running returns at once.
        /// </summary>
        public void Listen(Action<byte[]> callback)
        {
            if (_listenThread != null) return;

            _listenThread = new Thread(() =>
            {
                byte[] bytes;

                try
                {
                    do
                    {
                        // Stops without calling back once Close has nulled the client.
                        if (!IsOpen) { _listenThread = null; return; }
                        bytes = ReadExistingBytes();
                    } while (bytes == null || bytes.Length <= 0);
                }
                catch (Exception)
                {
                    // Receive throws when the socket is closed under it, so the thread ends
                    // quietly and the callback never runs.
                    _listenThread = null;
                    return;
                }
               

                // Cleared before the callback so that the callback can call Listen again to wait
                // for the next datagram.
                _listenThread = null;

                callback(bytes);
            });

            _listenThread.IsBackground = true;
            _listenThread.Priority = ThreadPriority.BelowNormal;
            _listenThread.Start();
        }

        public void Dispose()
        {
            if (_udpClient != null) _udpClient.Close();
            if (_listenThread != null) _listenThread.Abort();
        }

        public bool IsOpen
        {
            get { return _udpClient != null; }
        }

        public void Close()
        {
            if (IsOpen)
            {
                _udpClient.Close();
                _udpClient = null;
            }
        }

        /// <summary>
        /// Blocks until a datagram arrives and updates the shared counters. After Close, _udpClient
        /// is null, so the call throws NullReferenceException.
        /// </summary>
        public byte[] ReadExistingBytes()
        {
            byte[] data = null;

            // Marks that a read has started even if Receive then blocks or throws.
            if (BytesRead == -3) BytesRead = -2;

            // Passing _hostEndPoint by ref redirects later sends to this datagram's sender.
            data = _udpClient.Receive(ref _hostEndPoint);
            BytesRead = data == null ? -1 : data.Length;
            if (BytesRead > 0) TotalBytesRead += BytesRead;
            ReadAttempts++;

            return data ?? _zeroBytes;
        }
        public string ReadLine()
        {
            return null;
        }
        public int BytesToRead()
        {
            return -1;
        }
        int ISmartSerialPort.BaudRate
        {
            get
            {
                return -1;
            }
        }

        int ISmartSerialPort.MaxBaud
        {
            get
            {
                return -1;
            }
        }

        int ISmartSerialPort.DataBits
        {
            get
            {
                return -1;
            }
        }

        System.IO.Ports.Parity ISmartSerialPort.Parity
        {
            get
            {
                return System.IO.Ports.Parity.None;
            }
        }

        System.IO.Ports.StopBits ISmartSerialPort.StopBits
        {
            get
            {
                return System.IO.Ports.StopBits.None;
            }
        }

        bool ISmartSerialPort.DtrEnable { set { } }

        /// <summary>
        /// Serial settings are ignored here because the constructor has already bound the socket.
        /// </summary>
        void ISmartSerialPort.Open(int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
        {

        }

        /// <summary>
        /// Each line goes out as its own datagram ending in CR LF.
        /// </summary>
        void ISmartSerialPort.WriteLines(string[] lines)
        {
            foreach (string l in lines)
            {
                Write(l + "\r\n");
            }
        }
        public void Write(string line)
        {
            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] sendBytes = Encoding.ASCII.GetBytes(line);

            _sendingSocket.SendTo(sendBytes, _hostEndPoint);
        }
        public void WriteBytes(byte[] data)
        {
            _sendingSocket.SendTo(data, _hostEndPoint);
        }
        void ISmartSerialPort.WriteLine(string line)
        {
            Write(line + "\r\n");
        }
        string ISmartSerialPort.ReadExisting()
        {
            throw new NotSupportedException();
        }
    }
}
