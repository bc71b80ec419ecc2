/*
 * Presents a UDP socket as a smart serial port that can only be read. The constructor binds the
 * port number on every local address. The first ReadExistingBytes starts a ListenForever thread
 * that blocks on Receive and appends each datagram to the shared data list, and each
 * ReadExistingBytes call drains that list under the same lock. ListenOnce adds a background poller
 * that hands the first non-empty drain to a callback. Static counters record read sizes across all
 * instances.
 */
#region

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using lorriRo.Adsb;
using lorriRo.Application;
using lorriRo.Core.IO;

#endregion

namespace lorriRo.SerialDevices {
  public class UDPSerialPort : IDisposable, ISmartSerialPort {
    private string portName;
    public string PortName { get { return portName; } private set { portName = value; } }
    public int PortNumber;
    private UdpClient serialSocket;
    /// <summary>
    /// The listener lets the buffer exceed this by up to 4096 bytes before trimming; the list's
    /// initial capacity of MAX_COLLECT + 4100 covers that excess.
    /// </summary>
    private readonly int MAX_COLLECT = 65536;
    private IPEndPoint remote;
    private bool locked;
    private int totalReadAttempts;
    private Thread socketListenTimeoutThread;
    public bool IsUDP { get { return true; } }
    private int errorCount;

    public int ErrorCount {
      get { return errorCount; }
      protected set { errorCount = value; }
    }

    public int SuccessiveErrors;
    public bool Enabled;

    private List<byte> data = new List<byte>();

    private Thread persistentListener;

    private int persistentListenerCount;
    private int lastPersistentListenerCountRecorded;

    /// <summary>
    /// Shared by all instances: -3 until the first read, afterwards -1 when a read found no data,
    /// otherwise the byte count of the latest drain.
    /// </summary>
    public static int BytesRead = -3;
    public static int TotalBytesRead;
    public static int ReadAttempts;
    private static readonly byte[] noBytes = new byte[]{};

    public UDPSerialPort(int portNumber) {
      try {
        data = new List<byte>(MAX_COLLECT + 4100);
        PortName = "UDP-" + portNumber + ":";
        PortNumber = portNumber;
        serialSocket = new UdpClient();
        remote = new IPEndPoint(IPAddress.Any, PortNumber);
        // The option is set before Bind because it only affects binding.
        serialSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        serialSocket.Client.Bind(remote);
        Enabled = true;
      } catch (Exception e) {
        // A failed bind leaves the port disabled, so ListenOnce only logs a warning and Watch
        // returns null.
        Enabled = false;
        Log.Error("Failed to get open port UDP-{0}", portNumber, e);
      }
    }

    public override string ToString() {
      return "UDP: " + PortName + " " + PortNumber + " ";
    }

    /// <summary>
    /// Each call compares the poller's iteration count with the value seen at the previous call. No
    /// change means the ListenOnce loop made no pass in between, and the message reports the stuck
    /// count.
    /// </summary>
    private string Watch() {
      if (!Enabled)
        return null;
      if (persistentListenerCount == lastPersistentListenerCountRecorded) {
        // Listener is stuck
        return "UDP Read trapped in loop " + lastPersistentListenerCountRecorded;
      }
      lastPersistentListenerCountRecorded = persistentListenerCount;
      return null;
    }

    public void ListenOnce(Action<byte[]> callback) {
      if (!Enabled) {
        Log.Warn("Did not start recording on UDP {0}", PortNumber);
        return;
      }
      // Only one ListenOnce poller runs per port; a second call while it is alive is ignored, and
      // that call's callback is never invoked.
      if (persistentListener != null)
        return; // Already listening
      persistentListenerCount = 0;
      persistentListener = ThreadHandler.CreateThread("ListenOnce",
                                                      delegate {
                                                        try {
                                                          while (true) {
                                                            var readCount = persistentListenerCount + 1;
                                                            persistentListenerCount = readCount;
                                                            if (persistentListener == null)
                                                              break;
                                                            try {
                                                              // This drains the same buffer as every other caller,
                                                              // so bytes handed to the callback are not seen by
                                                              // other readers of the port. It also starts the
                                                              // receive thread if none is running.
                                                              var bytes = ReadExistingBytes();
                                                              if (bytes != null && bytes.Length > 0) {
                                                                Log.Info("ListenOnce received {0} bytes", bytes.Length);
                                                                callback(bytes);
                                                                persistentListener = null;
                                                                break;
                                                              }
                                                            } catch (Exception e) {
                                                              Log.Error("ListenOnce error", e);
                                                              // Any read error ends the poller without calling the
                                                              // callback.
                                                              break;
                                                            }
                                                            // With no data yet, the poller retries every 400 ms
                                                            // until data arrives or the field is cleared.
                                                            Thread.Sleep(400);
                                                          }
                                                        }
                                                        catch {}
                                                        finally {
                                                          // Clearing the field on every exit path lets a later
                                                          // ListenOnce start a fresh poller.
                                                          persistentListener = null;
                                                        }
                                                      },
                                                      null);
      persistentListener.IsBackground = true;
      persistentListener.Priority = ThreadPriority.BelowNormal;
      persistentListener.Start();
    }

    /// <summary>
    /// Only the ListenOnce poller is aborted; the receive thread ends through the socket that Close
    /// has closed.
    /// </summary>
    public void Dispose() {
      Close();
      if (persistentListener != null)
        persistentListener.Abort();
    }

    /// <summary>
    /// This can be true even when binding failed and Enabled is false, because the client object
    /// exists before Bind.
    /// </summary>
    public bool IsOpen { get { return serialSocket != null; } }

    public void Close() {
      // Closes the socket (a pending Receive then fails) and drops the references; the listener
      // loop ends because IsOpen turns false. Left open, a released port stayed bound and took
      // datagrams meant for the next port opened on the same number.
      CloseSocket();
      serialSocket = null;
      socketListenTimeoutThread = null;
    }

    private void CloseSocket() {
      if (serialSocket != null)
        serialSocket.Close();
    }


    private void ListenForever() {
      try {
        // The three conditions are checked only between receives, since Receive blocks until a
        // datagram arrives or the socket is closed.
        while (IsOpen && socketListenTimeoutThread != null && !AppState.MapEventRouter.IsShuttingDown) {
          try {
            var receive = serialSocket.Receive(ref remote);
            if (receive != null && receive.Length > 0) {
              var tooMuch = 0;
              lock (data) {
                if (locked)
                  Log.WarnLimited("Overlapping read", receive.Length);
                totalReadAttempts++;
                // With 64000 bytes held and 8000 received, tooMuch = 8000 + 64000 - 65536 = 6464,
                // which is above 4096, so the 6464 oldest bytes are removed and the buffer ends at
                // 65536. With only 2000 over, nothing is removed and the buffer grows to 67536.
                tooMuch = receive.Length + data.Count - MAX_COLLECT;
                if (tooMuch > 4096) {
                  Log.Warn("OVERLOAD #{0} adding {1} to {2}, unable to immediately remove {3}", totalReadAttempts,
                           receive.Length, data.Count, tooMuch);
                  if (tooMuch > data.Count)
                    tooMuch = data.Count;
                  if (tooMuch > 0)
                    data.RemoveRange(0, tooMuch);
                }
                data.AddRange(receive);
              }
              // Any positive overshoot, trimmed or not, pauses the listener for 20 ms before its
              // next receive.
              if (tooMuch > 0) {
                Thread.Sleep(20);
              }
            }
            // Any completed Receive, even an empty one, resets the run of successive errors;
            // ErrorCount is never reset.
            SuccessiveErrors = 0;
          } catch (Exception ex) {
            SuccessiveErrors++;
            const int SUCCESSIVE_LIMIT = 3;
            const int ERRORS_LIMIT = 12;
            ErrorCount++;
            Log.Warn("Socket error #{0} total errors {1}", ErrorCount, SuccessiveErrors, ex);
            // Stops after 3 errors in a row or more than 12 in total; the listener field is then
            // cleared below and the socket kept for the next listener.
            if (SuccessiveErrors >= SUCCESSIVE_LIMIT || ErrorCount > ERRORS_LIMIT) {
              Log.Warn("Failing threads {0} Socket threads {1}", SuccessiveErrors, ErrorCount);
              break;
            }
          }
        }
        // Reached on loop exit, whether from Close, application exit or too many errors; clearing
        // the thread field lets the next ReadExistingBytes start a new listener on the socket,
        // which only application exit closes here (Close has closed it already).
        if (serialSocket != null && AppState.MapEventRouter.IsShuttingDown) {
          serialSocket.Close();
          serialSocket = null;
        }
        socketListenTimeoutThread = null;
      } catch (Exception e) {
        Log.Error("Assigned port {0} could not open", e);
      }
    }

    public byte[] ReadExistingBytes() {
      // This also runs on the first read after construction, so no datagrams are collected before
      // ReadExistingBytes is first called.
      if (socketListenTimeoutThread == null) {
        // Closed
        var portName = PortName + "-" + PortNumber + "-listening";
        socketListenTimeoutThread = ThreadHandler.CreateThread(portName, ListenForever);
        ThreadHandler.OtherThreads.Add(socketListenTimeoutThread, CloseSocket);
        socketListenTimeoutThread.Priority = ThreadPriority.AboveNormal;
        socketListenTimeoutThread.Start();
      }
      // While AdsbDevice.Playback is set, every call returns a fresh one-byte array instead of
      // draining the buffer, and no counters change; the listener is still started above.
      if (AdsbDevice.Playback != null)
        return new byte[1];
      byte[] bytes = null;
      
      if (BytesRead == -3)
        BytesRead = -2; // Time to start caring
      // Copying and clearing under the data lock keeps ListenForever from adding between the two
      // steps, so no datagram is lost or returned twice.
      lock (data) {
        locked = true;
        if (data.Count > 0) {
          // MUST reassign since socket is writing
          bytes = data.ToArray();
          if (bytes.Length != data.Count) {
            Log.WarnLimited("Data lost {0} {1}", bytes.Length, data.Count);
          }
          data.Clear();
          // The number of receives since the last non-empty drain is published for AdsbDevice and
          // then restarted.
          AdsbDevice.PreviousReadsSinceDataBytesProcessed = totalReadAttempts;
          totalReadAttempts = 0;
        }
        locked = false;
      }
      // An empty drain records -1 and adds nothing to TotalBytesRead; a drain of 1200 bytes
      // records 1200 and adds it.
      BytesRead = bytes == null ? -1 : bytes.Length;
      if (BytesRead >= 0) {
        TotalBytesRead += BytesRead;
      }
      ReadAttempts++;
      // Every empty read returns the same shared static instance.
      return bytes ?? noBytes;
    }

    public string ReadLine() {
      // Unsupported
      return null;
    }

    public int BytesToRead() {
      // Live UDP data cannot exist - this could only be misused as presumption that data is available.
      // We must therefore return a value which states ignorance.
      return -1;
    }

    #region Smart Port Interface

    /// <summary>
    /// Open, the writes and the configuration reads other than BaudRate all throw, so the port can
    /// only be read.
    /// </summary>
    int ISmartSerialPort.BaudRate { get { return 42; } }
    int ISmartSerialPort.MaxBaud { get { throw new NotImplementedException(); } }
    int ISmartSerialPort.DataBits { get { throw new NotImplementedException(); } }
    System.IO.Ports.Parity ISmartSerialPort.Parity { get { throw new NotImplementedException(); } }
    System.IO.Ports.StopBits ISmartSerialPort.StopBits { get { throw new NotImplementedException(); } }

    bool ISmartSerialPort.DtrEnable {
      set { throw new NotImplementedException(); }
    }

    void ISmartSerialPort.Open(int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits) {
      throw new NotImplementedException();
    }

    void ISmartSerialPort.WriteLines(string[] lines) {
      throw new NotImplementedException();
    }

    public void Write(string @line) {
      throw new NotImplementedException();
    }

    public void WriteBytes(byte[] data) {
      throw new NotImplementedException();
    }

    void ISmartSerialPort.WriteLine(string line) {
      throw new NotImplementedException();
    }

    string ISmartSerialPort.ReadExisting() {
      throw new NotImplementedException();
    }

    #endregion
  }
}
