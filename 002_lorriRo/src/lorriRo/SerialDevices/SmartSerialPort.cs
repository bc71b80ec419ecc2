/*
 * Gives applications a serial port that keeps going after faults, built on
 * System.IO.Ports.SerialPort through the nested BclSerialPortWrapper. The outer SmartSerialPort
 * hands every call to its InternalPort. WriteLine, WriteLines, BytesToRead and ReadLine catch
 * exceptions, count them, and then do nothing for 5 seconds, returning 0 or "" meanwhile. The
 * wrapper stores the last requested port settings so it can reopen with them, and it counts serial
 * errors in 15-second windows. When those errors pile up, it closes and disposes the port and asks
 * SerialDeviceControllerMediator to reopen it by name, with 40 tries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using lorriRo.Data;
using lorriRo.Core.IO;

namespace lorriRo.SerialDevices {
    /// <summary>
    /// A SmartSerialPort is a connection to a serial device that attempts to present a robust
    /// interface for applications. The SmartSerialPort handles common failures at a low level,
    /// such as closing the port when it becomes unstable so it is opened again, etc.
    /// </summary>
	public class SmartSerialPort : IDisposable, ISmartSerialPort {
        /// <summary>
        /// Every member delegates to this. The constructor sets it to a BclSerialPortWrapper, and
        /// IsUDP and Dispose allow it to be null.
        /// </summary>
        public ISmartSerialPort InternalPort;

        public bool IsUDP
        {
            get
            {
                return InternalPort != null && InternalPort.IsUDP;
            }
        }
        /// <summary>
        /// Starts at DateTime.MinValue, so the guarded calls run until their first exception. Each
        /// failure pushes it 5 seconds past Time.Now.
        /// </summary>
        private DateTime NextOpen;
        /// <summary>
        /// Counts only the exceptions caught by the guarded methods, and nothing here resets it.
        /// </summary>
        private int errorCount = 0;
        public int ErrorCount { get { return errorCount; } }
        
        private string _PortName;
        public string PortName {
            get {
                return _PortName;
            }
            private set {
                _PortName = value;
            }
        }
        public int BaudRate {
            get { return InternalPort.BaudRate; }
        }
        public int DataBits {
            get { return InternalPort.DataBits; }
        }

        public Parity Parity {
            get { return InternalPort.Parity; }
        }

        public StopBits StopBits {
            get { return InternalPort.StopBits; }
        }
        public bool IsOpen {
            get {
                return InternalPort.IsOpen;
            }
        }

        public bool DtrEnable {
            set {
                InternalPort.DtrEnable = value;
            }
        }

        /// <summary>
        /// Except also removes duplicate names, so each usable port is listed once.
        /// </summary>
        public static IEnumerable<string> GetUsableSerialPortNames() {
            return GetAllPortNames().Except(UsbSerialPorts.GetBuiltinPorts());
        }

        public static string[] GetAllPortNames() {
            var names = System.IO.Ports.SerialPort.GetPortNames();
            List<string> nonEmpties = new List<string>();
            foreach ( var i in names ) {
                if ( !String.IsNullOrEmpty(i) )
                    nonEmpties.Add(i);
            }
            return nonEmpties.ToArray();
        }
		
		public SmartSerialPort(string portName) {
			PortName = portName;
			InternalPort = new BclSerialPortWrapper(portName);
        }

        public void Dispose() {
            if ( InternalPort != null)
            InternalPort.Dispose();
        }

        /// <summary>
        /// A requested baud rate above MaxBaud closes the port instead of opening it. For example,
        /// with the wrapper's 921600 limit, asking for 1000000 logs a warning and closes.
        /// </summary>
        public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits) {
            if (baudRate <= InternalPort.MaxBaud)
            {
                Log.Info("SmartSerialPort[{0}] Opening at {1} (device initial baudrate) (previous baud {2})",PortName, baudRate, InternalPort.BaudRate);
                InternalPort.Open(baudRate, parity, dataBits, stopBits);
            }
            else
            {
                Log.Warn("SmartSerialPort could not open port at {0} baud, device only supports up to {1} ({2})", baudRate, InternalPort.MaxBaud,PortName);
                InternalPort.Close();
            }
        }

        /// <summary>
        /// Exceptions raised while closing are logged and swallowed, so callers can close without
        /// wrapping the call in a try.
        /// </summary>
        public void Close() {
            try {
                if (InternalPort.IsOpen)
                    InternalPort.Close();
            } catch ( Exception e ) {
                Log.Exceptions.Log("SmartSerialPort failed to close port normally", e);
            }
        }

        /// <summary>
        /// Runs only outside the 5-second back-off window; a null array is ignored.
        /// </summary>
        public void WriteLines(string[] lines) {
            try {
                if ( Time.Now > NextOpen ) {
                    if ( lines != null ) {
                        InternalPort.WriteLines(lines);
                    }
                }
            } catch ( Exception e ) {
                Log.Exceptions.Log("SmartSerialPort.WriteLines failed", e);
                this.errorCount++;
                NextOpen = Time.Now.AddSeconds(5);
            }
        }

        public void WriteLine(string line) {
            try {
                if ( Time.Now > NextOpen ) {
                    InternalPort.WriteLine(line);
                }
            } catch ( Exception e ) {
                Log.Exceptions.Log("SmartSerialPort failed", e);
                this.errorCount++;
                NextOpen = Time.Now.AddSeconds(5);
            }
        }

        /// <summary>
        /// This method and the next three have no back-off guard or catch. Exceptions reach the
        /// caller, but the wrapper itself skips I/O while the port is closed.
        /// </summary>
        public void Write(string line) {
            InternalPort.Write(line);
        }

        public void WriteBytes(byte[] bytes) {
            InternalPort.WriteBytes(bytes);
        }
		 
		 public byte[] ReadExistingBytes() {
            return InternalPort.ReadExistingBytes();
		}

        public string ReadExisting() {
            return InternalPort.ReadExisting();
        }

        /// <summary>
        /// Returns 0 in three cases: during back-off, while closed, or after a caught failure.
        /// </summary>
        public int BytesToRead() {
            try {
                if ( Time.Now > NextOpen ) {
                    if ( IsOpen )
                        return InternalPort.BytesToRead();
                }
            } catch ( Exception e ) {
                Log.Exceptions.Log("SmartSerialPort.BytesToRead failed", e);
                this.errorCount++;
                NextOpen = Time.Now.AddSeconds(5);
            }
            return 0;
        }

        /// <summary>
        /// Returns "" during back-off or after a caught failure, so callers cannot tell these apart
        /// from an empty line.
        /// </summary>
        public string ReadLine() {
            try {
                if ( Time.Now > NextOpen ) {
                    return InternalPort.ReadLine();
                }
            } catch ( Exception e ) {
                Log.Exceptions.Log("SmartSerialPort failed", e);
                this.errorCount++;
                NextOpen = Time.Now.AddSeconds(5);
            }
            return "";
        }

        public void ListenOnce(Action<byte[]> callback) {
            throw new NotSupportedException();
        }

        ~SmartSerialPort() {
            Close();
        }

        public int MaxBaud {
            get {
                // This fixed limit applies only when there is no inner port.
                return InternalPort == null ? 130000 : InternalPort.MaxBaud;
			}
		}

		/// <summary>
		/// Wraps a internal framework .Net SerialPort object.
		/// </summary>
        public class BclSerialPortWrapper : IDisposable, ISmartSerialPort {
            /// <summary>
            /// Null until the first Open. Each Open that changes settings replaces it with a new
            /// SerialPort.
            /// </summary>
            public SerialPort InternalPort;
            private string _PortName;
            /// <summary>
            /// Set only after SerialPort.Open succeeds. IsOpen reads it first, so a port that
            /// failed to open reports closed.
            /// </summary>
            bool OpenCalled = false;
            int errorCount;
            /// <summary>
            /// These four values record the last requested settings. They are stored before the
            /// open attempt, so the parameterless Open can retry with them even after a failure.
            /// </summary>
            int OpenBaudRate;
            Parity OpenParity;
            int OpenDataBits;
            StopBits OpenStopBits;
            /// <summary>
            /// TimeForErrorCountReset ends the current 15-second error window.
            /// TimeToResetTheSerialDevicesNextTime keeps RecoverPort from running again within 20
            /// seconds.
            /// </summary>
            Time TimeForErrorCountReset;
            Time TimeToResetTheSerialDevicesNextTime;
            Dictionary<string,int> buildUpDetils = new Dictionary<string, int>();
			/// <summary>
			/// Updated by successful reads as well as writes, so it marks the last I/O of either
			/// kind. LimitedWarn uses it.
			/// </summary>
			Time tLastBytesWritten;
		    public bool IsUDP
		    {
				get
				{
					return false;
				}
		    }

            public string PortName {
                get {
                    return _PortName;
                }
                private set {
                    _PortName = value;
                }
            }
            /// <summary>
            /// If the live rate differs from OpenBaudRate, the getter still returns the live rate
            /// after a rate-limited warning. Any exception, including the null port before the
            /// first Open, makes it return OpenBaudRate instead.
            /// </summary>
            public int BaudRate {
                get {
                    try {
                        var newBaudRate = InternalPort.BaudRate;
                        if ( newBaudRate != OpenBaudRate ) {
                            Log.WarnLimited("WARNING! Internal port[{0}] {1} baud is not the port that was opened: {2}",
									PortName, OpenBaudRate, InternalPort.BaudRate );
                        }
                        return InternalPort.BaudRate;
                    } catch ( Exception e ) {
                        Log.WarnLimited("Failed Internal port[{0}] {1} baud: {2}", PortName, OpenBaudRate, e.Message);
                        return OpenBaudRate;
                    }
                }
            }
            public int DataBits {
                get { return InternalPort.DataBits; }
            }

            public Parity Parity {
                get { return InternalPort.Parity; }
            }

            public StopBits StopBits {
                get { return InternalPort.StopBits; }
            }

            public bool IsOpen {
                get {
                    if ( OpenCalled )
                        if ( InternalPort != null )
                            return InternalPort.IsOpen;
                    return false;
                }
            }

            public bool DtrEnable {
                set {
                    InternalPort.DtrEnable = value;
                }
            }

            public int ErrorCount {
                get { return errorCount; }
            }
            public BclSerialPortWrapper(string portName) {
                PortName = portName;
			}

            /// <summary>
            /// The InternalPort reference stays after disposal. IsOpen stays false because Close
            /// cleared OpenCalled, and the next Open builds a fresh SerialPort.
            /// </summary>
            public void Dispose() {
                if (InternalPort != null)
                {
					Close();
					InternalPort.Dispose();
				}
			}

			/// <summary>
			/// Reopens with the stored settings. If that fails, it leaves the retry to the
			/// mediator.
			/// </summary>
			public void Open() {
                Log.Info(">>Internal Port[{0}] Re-opening, resent the open values<<", PortName);
				Open(OpenBaudRate, OpenParity, OpenDataBits, OpenStopBits);
				if (!OpenCalled) {
					ScheduleReopen();
				}
			}

            /// <summary>
            /// Time.Zero makes the mediator check ports at its earliest chance. The name, the baud
            /// rate and 40 tries tell it what to reopen.
            /// </summary>
            private void ScheduleReopen()
            {
                SerialDeviceControllerMediator.Instance.SetEarliestTimeToCheckPorts("BclSerialPortWrapper.Open after an exception.", Time.Zero);
                SerialDeviceControllerMediator.Instance.ReOpenComPortName = PortName;
                SerialDeviceControllerMediator.Instance.ReOpenComPortTriesLeft = 40;
                SerialDeviceControllerMediator.Instance.ReOpenComPortBaud = OpenBaudRate;
                Log.Warn("Internal Port[{0}] scheduled to reopen at {1} baud", PortName, OpenBaudRate);
            }

            /// <summary>
            /// Returns early only when the port is open with all four settings equal. For example,
            /// open at 115200 and then ask for 9600: the old port is closed and a new one is
            /// created at 9600.
            /// </summary>
            public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits) {
                try {
                    if (IsOpen)
                    {
                        if (BaudRate == baudRate)
                        {
                            if (Parity == parity)
                            {
                                if (StopBits == stopBits)
                                {
                                    if (DataBits == dataBits)
                                    {
                                        return; //We are already opened at this baud
                                    }
                                }
							}
						}
						Close();
					}
                    OpenStopBits  = stopBits;
                    OpenDataBits =    dataBits;
                    OpenParity  =  parity;
					OpenBaudRate = baudRate;
                    // A new SerialPort per open, instead of reconfiguring the old one, means a
                    // disposed instance is never reused.
                    this.InternalPort = new SerialPort(PortName, baudRate, parity, dataBits, stopBits);
                    // The 1000 ms write timeout makes a stalled write throw instead of blocking.
                    // ReadLine copies it into ReadTimeout.
                    this.InternalPort.WriteBufferSize = 4096;
                    Log.Info("Internal Port[{0}] Opened at original input of {1} and now at {2} baud, Parity={3}, DataBits={4}, StopBits={5} ",
						PortName, baudRate, BaudRate, parity, dataBits, stopBits);
                    // The handler is attached before opening, and Close detaches it. Every new
                    // SerialPort gets exactly one subscription.
                    this.InternalPort.ErrorReceived += OnSerialErrorReceived;
					InternalPort.WriteTimeout = 1000;
					InternalPort.Open();
                    OpenCalled = true;
				} catch ( Exception e ) {
					// Open failures never reach the caller. They clear OpenCalled and add to the
					// error count through LimitedWarn, which may start recovery.
					Log.WarnLimited("Internal Port[{0}] with InError={1} failed opening port at {2}: {3}", PortName, OpenCalled, baudRate, e);
					OpenCalled = false;
					LimitedWarn("OPEN FAILED");
				}
			}

			void OnSerialErrorReceived(object sender, SerialErrorReceivedEventArgs e)
			{
				LimitedWarn(e.EventType.ToString());
			}

			/// <summary>
			/// Example: the first error after a 15-second window ends sets errorCount to 0, then 1,
			/// and starts a new window. Once the seventh error in that window arrives, and the
			/// 20-second recovery hold-off has passed, a warning is logged with the time since the
			/// last I/O, and recovery may follow.
			/// </summary>
			private void LimitedWarn(string buildUp)
		    {
		        int count;
				//Log these up every 15 seconds
                buildUpDetils.TryGetValue(buildUp, out count);
                buildUpDetils[buildUp] = ++count;
                if ( Time.ApplicationTime > TimeForErrorCountReset) {
                    errorCount = 0;
                    TimeForErrorCountReset = Time.ApplicationTime + Time.FromSeconds(15);
                }
                errorCount++;
                if ( Time.ApplicationTime > TimeToResetTheSerialDevicesNextTime && errorCount >= 7 ) {
                    var sinceLast = Time.ApplicationTime - tLastBytesWritten;
                    Log.Warn("SmartSerialPort({1} at {2}) had an error ErCt=[{0}] isOpen=[{3}] [{4}] Since Last Write to device [{5}]"
                       , errorCount, PortName, OpenBaudRate, IsOpen, buildUp, sinceLast);
                    if ( sinceLast.Milliseconds > 15000 ) {
                        RecoverPort();
                    }
                }
            }

	        /// <summary>
	        /// Resets the count and blocks another recovery for 20 seconds. It then closes and
	        /// disposes the SerialPort, so later I/O calls see IsOpen false and skip work until the
	        /// mediator reopens the port.
	        /// </summary>
	        private void RecoverPort() {
		        Log.Warn("..Resetting the serial devices.." +
		                       " is Open {0}; Also our port {1} ErrCt=[{2}], {3}", IsOpen, PortName, errorCount, OpenBaudRate);

                errorCount = 0;
		        TimeToResetTheSerialDevicesNextTime = Time.ApplicationTime + Time.FromSeconds(20);
		        Close();
                Dispose();
                Log.Warn("..Port {0} closed, waiting to be reopened..", PortName);
		        ScheduleReopen();
		    }

		    public void Close() {
				if (IsOpen)
				{
					// OpenCalled is cleared before closing, so the port reports closed even if
					// SerialPort.Close throws.
					OpenCalled = false;
					try {
						InternalPort.Close();
						InternalPort.ErrorReceived -= OnSerialErrorReceived;
					} catch ( Exception e ) {
	                    Log.Error("Error closing port: {0}", new object[]{ this, e});
	                }
				}
			}

			/// <summary>
			/// Null entries are skipped; each of the others goes through WriteLine, which sends it
			/// with its own newline.
			/// </summary>
			public void WriteLines(string[] lines) {
				if ( lines != null ) {
					for ( var t=0; t<lines.Length; t++ ) {
						var line = lines[t];
						if ( line!=null )
						WriteLine(line);
					}
				}
			}
			/// <summary>
			/// Sends at most 60 bytes per call: 150 bytes go out as 60, 60 and 30. Data for a
			/// closed port is dropped without error.
			/// </summary>
			public void WriteBytes(byte[] data)
			{
				if (IsOpen)
				{
					for ( var j = 0; j < data.Length; ) {
							var chunk = Math.Min(60, data.Length - j );
						InternalPort.Write(data, j, chunk);
                        LimitedInfoLog(chunk);
						j += chunk;
						tLastBytesWritten = Time.ApplicationTime;
					}
				}
			}

            public void WriteLine(string line)
            {
                //this limitation seems to be only on available MS OS
                //there is an issue with WriteLine,the String-arg seems to...
                //... not be sent using WriteLine(string)
                //the .Write(byte[]) variety works fine.

                if (Environment.OSVersion.Version.Major == 6)
                {
                    // ASCII encoding turns each non-ASCII character into '?'. A literal "\n" is
                    // appended rather than the port's NewLine.
                    byte[] msOsStringBytes = Encoding.ASCII.GetBytes(line + "\n");
                    WriteBytes(msOsStringBytes);
                    tLastBytesWritten = Time.ApplicationTime;
                    return;
                }

                LimitedInfoLog(line.Length);

				if ( IsOpen )
				{
					// Sends a literal "\n" ending instead of the port's NewLine. Nothing is sent
					// while closed.
					InternalPort.Write(line + "\n");
					tLastBytesWritten = Time.ApplicationTime;
				}
			}


            public void Write(string line)
            {
                //this limitation seems to be only on available MS OS
                //there is an issue with WriteLine,the String-arg seems to...
                //... not be sent using WriteLine(string)
                //the .Write(byte[]) variety works fine.

                if (Environment.OSVersion.Version.Major == 6)
                {
                    // This branch uses the same byte path as WriteLine but adds no line ending.
                    byte[] msOsStringBytes = Encoding.ASCII.GetBytes(line );
                    WriteBytes(msOsStringBytes);
                    tLastBytesWritten = Time.ApplicationTime;
                    return;
                }

                LimitedInfoLog(line.Length);

                if (IsOpen)
                {
                    InternalPort.Write(line);
                    tLastBytesWritten = Time.ApplicationTime;
                }
            }



            private void LimitedInfoLog(int chunk)
            {
            }

            /// <summary>
            /// Reads only what is buffered at the moment of the call and trims the array to the
            /// count actually read. A closed port gives an empty array.
            /// </summary>
            public byte[] ReadExistingBytes()
			{
				if (!IsOpen)
				{
					return new byte[0];
				}
			    var buff = new byte[InternalPort.BytesToRead];
				var bytesRead = InternalPort.Read(buff, 0, buff.Length);
				Array.Resize(ref buff, bytesRead);
			    tLastBytesWritten = Time.ApplicationTime;
				return buff;
			}

			/// <summary>
			/// A closed port gives "" rather than an exception.
			/// </summary>
			public string ReadExisting()
            {
				if (IsOpen)
				{
					var line = InternalPort.ReadExisting();
					tLastBytesWritten = Time.ApplicationTime;
					return line;
				}
				return "";
			}

            /// <summary>
            /// Exceptions here count toward LimitedWarn's threshold, so repeated failures can
            /// trigger RecoverPort. The method still returns 0.
            /// </summary>
            public int BytesToRead() {
                try {
                    if ( IsOpen )
                        return InternalPort.BytesToRead;
                } catch ( Exception e ) {
                    LimitedWarn("IGNORE EXCEPTION " + e.GetType().Name);
                }
				return 0;
			}

            public string ReadLine() {
				if ( IsOpen ) {
					// Reads use the same timeout as writes so a device that stops mid-line
					// cannot block the caller indefinitely.
					InternalPort.ReadTimeout = InternalPort.WriteTimeout;
					try {
						// A timeout returns "". Other exceptions propagate, and the outer
						// SmartSerialPort.ReadLine catches them and starts its back-off.
						var line = InternalPort.ReadLine();
						tLastBytesWritten = Time.ApplicationTime;
						return line;
					} catch ( TimeoutException ) {
						return "";
					}
				}
                return "";
            }
            public void ListenOnce(Action<byte[]> callback) {
				throw new NotSupportedException();
            }

            /// <summary>
            /// The outer Open closes the port instead of opening it when asked for a baud rate
            /// above this.
            /// </summary>
            public int MaxBaud { get { return 921600; } }
        }
    }
}
