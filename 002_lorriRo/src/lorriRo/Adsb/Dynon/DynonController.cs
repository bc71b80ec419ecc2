/*
 * Finds the device's IPv4 gateway on a local network interface, sends it protobuf transaction
 * requests over TCP (stream configuration and flight plans), and receives its broadcast messages
 * over UDP. A background listener thread keeps the latest GPS, attitude and heartbeat messages and
 * appends raw ADS-B bytes to a shared buffer, all under one lock. ProcessMessages later drains
 * that state under the same lock, updates the ownship report and gyro, and returns the ADS-B
 * bytes. DynonSerialPort wraps all of this as a serial-port-like object so it can be polled like
 * other serial devices. The UDP client and the stream-configuration flag are static state:
 * ConfigureOnce opens them lazily, and they are reset when the current listener thread exits.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using lorriRo.Adsb.Messages;
using lorriRo.Application;
using lorriRo.SerialDevices;
using Solrator;
using lorriRo.Core.IO;

namespace lorriRo.Adsb.Dynon
{
	public class DynonController
	{
		public const int DynonUdpPort = 8384;
		/// <summary>
		/// Runs before any static member is used, so the buffer and lock always exist. A null
		/// DynonIpAddress means the interface scan still has to find an address.
		/// </summary>
		static DynonController()
		{
			DynonIpAddress = null;
			m_sbBuffer = new List<byte>();
			m_octetLock = new object();
			m_bytesRead = 0;
		}
		public static bool EnsureIPAddressFound()
		{
			if (DynonController.DynonIpAddress != null)
			{
				return true;
			}
			if (Time.ApplicationTime < m_ThrottleIpLookup)
			{
				return false;
			}
			// The throttle is set before the scan. A failed scan therefore also blocks the next
			// attempt for 3 seconds, and callers get false until then.
			m_ThrottleIpLookup = Time.ApplicationTime + Time.FromSeconds(3);
			NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			Int32 n;
			for (n = 0; n < networkInterfaces.Length; n += 1)
			{
				var nic = networkInterfaces[n];
				try
				{
					if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.GetIPProperties().MulticastAddresses.Any())
					{
						foreach (var gateway in nic.GetIPProperties().GatewayAddresses)
						{
							if (gateway.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								byte[] ab = gateway.Address.GetAddressBytes();
								if (ab.Length == 4)
								{
									byte b0 = ab[0];
									byte b1 = ab[1];

									// Only 10.176.* to 10.180.* networks are accepted
									if (b0 != 10 || b1 < 176 || b1 > 180)
									{
										// Moves on to the next gateway of the same interface, not
										// the next interface.
										continue;
									}

									// The gateway address itself is cached and later used as the
									// TCP target for transactions.
									DynonController.DynonIpAddress = gateway.Address.ToString();

									Log.Info("Matched {0} to local network for UDP messages from Dynon", DynonIpAddress);

									return true;
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error("Error checking AdapterInformation: {0}", ex);
				}
			}
			Log.WarnLimited("No prospective IPv4 addresses for Dynon");
			return false;
		}
		/// <summary>
		/// Serializes a stream configuration (attitude at 5 Hz, GPS at 2 Hz, ADS-B on) and sends it
		/// as a StreamConfigPush transaction. Any non-null reply sets m_StreamConfigurationPushed,
		/// whatever its reply type, so ConfigureOnce stops resending it. When no address is known
		/// or an exception is swallowed, the flag stays false and the next ConfigureOnce tries
		/// again.
		/// </summary>
		public static void ConfigureDynon()
		{
            if (!DynonController.EnsureIPAddressFound())
            {
                return;
            }
			try
			{
                var sc = new PB_StreamConfig();
                sc.AdahrsFreqHz = 5.0f;
                sc.GpsFreqHz = 2.0f;
                sc.AdsbOn = 1.0f;

                byte[] payload;
                using (var ms = new System.IO.MemoryStream())
                {
                    var coded = new Google.Protobuf.CodedOutputStream(ms);
                    sc.WriteTo(coded);
                    coded.Flush();
                    ms.Position = 0;
                    payload = ms.ToArray();
                }

                var dtr = new PB_Data_TransactionRequest();
                dtr.TransactionRequestType = PB_TransactionRequestType.TransactionRequestTypeStreamConfigPush;
                // PayloadLength tells the receiver how many serialized bytes follow the request in
                // the same transaction.
                dtr.PayloadLength = payload.Length;

                SkyViewWiFi_TCPClient x = new SkyViewWiFi_TCPClient();
                byte[] payloadReply;
                var response = x.Transact(DynonController.DynonIpAddress, DynonController.DynonTcpPort, dtr, payload, out payloadReply);

                if (response != null)
                {
					DynonController.m_StreamConfigurationPushed = true;
                    Log.Info("Configured Dynon UDP streaming and request-reply");
                }
                else
                {
                    Log.WarnLimited("Failed to configure Dynon: {0}", response);
                }
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Builds a flight plan whose first entry is the present position, followed by every
		/// non-pseudo route waypoint, and sends it as a FlightPlanPush transaction. An unforced
		/// call returns when the plan equals the last successful push. A forced call with an
		/// unchanged plan also returns until LastPushExpiration. Example: after a success, a forced
		/// push 1 s later is skipped, but one 3 s later is sent.
		/// </summary>
		public static void PushFlightPlan(bool forced)
		{
			if (!DynonController.EnsureIPAddressFound())
			{
				return;
			}

            var fpCurrent = AppState.ActiveFlightPlan;
			// The saved-string form of the plan is the change fingerprint compared with
			// LastFlightPlanPushed.
			string fplStringCurrent = fpCurrent.ToSaveString();
            
			if (!forced && fplStringCurrent == LastFlightPlanPushed)
			{
				return;
			}

			if (fplStringCurrent == LastFlightPlanPushed)
				if (Time.ApplicationTime < LastPushExpiration)
					return;
            
            var fpl = new PB_Data_FlightPlan();
            // The present-position entry takes location and altitude from the aircraft status and
            // has no ident or name.
            AddWaypoint(fpl, Solrator.PB_WptType.WptTypePresentPositionLatLon, AppState.AircraftStatus.Location, AppState.AircraftStatus.Altitude, null);
			foreach (Waypoint wpt in fpCurrent.Route)
            {
				if (!wpt.IsPseudoWaypoint)
				{
					AddWaypoint(fpl, wpt);
				}
            }

            byte[] payload;
            using (var ms = new System.IO.MemoryStream())
            {
				var coded = new Google.Protobuf.CodedOutputStream(ms);
				fpl.WriteTo(coded);
				coded.Flush();
				ms.Position = 0;
				payload = ms.ToArray();
            }

            var dtr = new PB_Data_TransactionRequest();
            dtr.TransactionRequestType = PB_TransactionRequestType.TransactionRequestTypeFlightPlanPush;
            dtr.PayloadLength = payload.Length;

            byte[] payloadReply;
            var response = new SkyViewWiFi_TCPClient().Transact(DynonController.DynonIpAddress, DynonController.DynonTcpPort, dtr, payload, out payloadReply);

            if (response != null)
            {
                if (response.TransactionReplyType == PB_TransactionReplyType.TransactionReplyTypeSuccess)
                {
					// Only a Success reply records the plan. Error or missing replies leave it
					// unrecorded, so the next call retries.
					DynonController.LastFlightPlanPushed = fplStringCurrent;
					DynonController.LastPushExpiration = Time.ApplicationTime + Time.FromSeconds(2); // only retry after 2000ms

					Log.Info("Pushed FlightPlan with {0} Waypoints to Dynon SkyView", fpCurrent.Route.Count);
					return;
                }
                else
                {
                    Log.Warn("Error reply from Dynon when pushing flight plan ({0}, {1})", response.TransactionReplyType, response.PayloadLength);
                    return;
                }
            }

            // Reached only when Transact returned null.
            Log.Warn("Failed to configure Dynon: {0}");
		}
        /// <summary>
        /// Maps the route waypoint's type through Translate and uses its expected altitude and
        /// short name.
        /// </summary>
        private static void AddWaypoint(PB_Data_FlightPlan fpl, Waypoint wpt)
        {
            var wptType = DynonController.Translate(wpt);

            AddWaypoint(fpl, wptType, wpt.Location, wpt.ExpectedAltitude, wpt.ObjectShortName);
        }
        /// <summary>
        /// Latitude and longitude are narrowed to float degrees. Elevation is set only for a valid
        /// altitude. Ident and Name both get the short name, and both stay unset when it is null.
        /// </summary>
        private static void AddWaypoint(Solrator.PB_Data_FlightPlan fpl, PB_WptType wptType, Coordinate loc, Altitude alt, string shortName)
        {
            var fwpt = new PB_Data_FplWpt();
            var geo = new PB_Data_GeoPoint();
            geo.Lat = (float)loc.Latitude.Degrees;
            geo.Lon = (float)loc.Longitude.Degrees;
            fwpt.Geo = geo;
            if (alt.IsValid)
            {
                fwpt.Elevation = alt.Feet;
            }
            if (shortName != null)
            {
                fwpt.Ident = shortName;
                fwpt.Name = shortName;
            }
            fwpt.WaypointType = wptType;

            fpl.Waypoint.Add(fwpt);
        }

        /// <summary>
        /// Custom and NamedPoint both map to the user type, and Navaid maps to VOR. Any type not
        /// listed falls back to plain lat/lon.
        /// </summary>
        private static PB_WptType Translate(Waypoint wpt)
        {
            switch (wpt.Type)
            {
                case Waypoint.WaypointType.Airport:
                    return PB_WptType.WptTypeAirport;
                case Waypoint.WaypointType.Custom:
                    return PB_WptType.WptTypeUser;
                case Waypoint.WaypointType.Fix:
                    return PB_WptType.WptTypeFix;
                case Waypoint.WaypointType.Geo:
                    return PB_WptType.WptTypeLatLon;
                case Waypoint.WaypointType.NamedPoint:
                    return PB_WptType.WptTypeUser;
                case Waypoint.WaypointType.Navaid:
                    return PB_WptType.WptTypeVor;
                default:
                    return PB_WptType.WptTypeLatLon;
            }
        }

        private const int DynonTcpPort = 64099;
        private static Thread m_UdpListenThread;
        private static SkyViewWiFi_UDPClient m_UdpClient;
        private static Thread m_UdpSendThread;
        /// <summary>
        /// Counts Receive calls made by the listener thread, including those that decoded nothing.
        /// It is reset to 0 when each listener thread starts.
        /// </summary>
        private static int m_ListenCount;
        public static string LastFlightPlanPushed;
        public static Time LastPushExpiration;
        private static bool m_StreamConfigurationPushed = false;
        public static string DynonIpAddress;

        /// <summary>
        /// Holds ADS-B bytes from the listener until ProcessMessages drains them. It is guarded by
        /// m_octetLock, together with the three latest-message fields.
        /// </summary>
        private static List<byte> m_sbBuffer;
        private static object m_octetLock;
        /// <summary>
        /// Total bytes of decoded UDP datagrams. DynonSerialPort compares it between reads to
        /// detect new traffic.
        /// </summary>
        private static int m_bytesRead;

        /// <summary>
        /// Freshness deadline, moved 15 s ahead on every decoded message. ProcessMessages does
        /// nothing once this time has passed.
        /// </summary>
        private static Time m_lastHeartbeat;
        private static PB_Data_GPS m_pbGps;
        private static PB_Data_ADAHRS m_pbAhrs;
        private static PB_Heartbeat m_pbHeartbeat;

        /// <summary>
        /// Earliest application time at which EnsureIPAddressFound may scan interfaces again.
        /// </summary>
        private static Time m_ThrottleIpLookup;

        public static int ListenCount
        {
            get { return m_ListenCount; }
            private set { m_ListenCount = value; }
        }

        /// <summary>
        /// Console test routine: forced flight-plan push, then listener start, then a 1 Hz stream
        /// configuration. Clearing m_UdpListenThread in finally makes the listener leave its loop
        /// after its next Receive returns. The routine then waits for Enter.
        /// </summary>
        public static void DoIt(string[] args)
        {
            // test program for sending the config/push
            try
            {
                bool first = true;
                DynonController.PushFlightPlan(first);

                DynonController.Listen();

                var sc = new PB_StreamConfig();
                sc.AdahrsFreqHz = 1.0f;
                sc.GpsFreqHz = 1.0f;
                byte[] payload;
                using (var ms = new System.IO.MemoryStream())
                {
                    var coded = new Google.Protobuf.CodedOutputStream(ms);
                    sc.WriteTo(coded);
                    coded.Flush();
                    ms.Position = 0;
                    payload = ms.ToArray();
                }

                var dtr = new PB_Data_TransactionRequest();
                dtr.TransactionRequestType = PB_TransactionRequestType.TransactionRequestTypeStreamConfigPush;
                dtr.PayloadLength = payload.Length;

                byte[] payloadReply;
                new SkyViewWiFi_TCPClient().Transact(DynonController.DynonIpAddress, DynonController.DynonTcpPort, dtr, payload, out payloadReply);
            }
            catch (Exception)
            {
            }
            finally
            {
                m_UdpListenThread = null;
            }

            System.Threading.Thread.Sleep(400);
            System.Console.WriteLine();
            System.Console.WriteLine("Ok, tell it what to do!");
            System.Console.ReadLine();
        }
		/// <summary>
		/// Stopping is cooperative: the listener only notices the cleared field after its blocking
		/// Receive returns and the loop checks again.
		/// </summary>
		public static void StopListening()
		{
			m_UdpListenThread = null;
		}
		/// <summary>
		/// Each call starts a new thread and makes it the current one, so any older listener leaves
		/// on its next check. Errors from Start are swallowed.
		/// </summary>
		public static void Listen()
		{
			m_UdpListenThread = new Thread(DynonController.ListenInternal);
			m_UdpListenThread.Name = "Dynon:UdpListen";
            try 
			{ 
				m_UdpListenThread.Start(); 
			}
			catch 
			{ 
			}
		}
		public static bool ListenOnce()
		{
			return DynonController.ListenOnceRaw() != null;
		}

		/// <summary>
		/// Listens for a single Dynon UDP event and returns any bytes retrieved.
		/// </summary>
		public static byte[] ListenOnceRaw()
		{
			// Runs a single receive on a helper thread. It polls every 100 ms, up to 31 times
			// (about 3.1 s), for completion. If the thread is still alive, it sets keepRunning so
			// the helper stops after its current Receive, waits up to 21 more 100 ms steps, then
			// aborts it. It returns the bytes from the helper's last Receive, or null.
			var state = new UdpListenState();

			ConfigureOnce();
			state.endpoint = new IPEndPoint(IPAddress.Any, 0);
			state.response = null;
			state.finished = false;
			state.keepRunning = false;

			m_UdpSendThread = ThreadHandler.CreateThread("SimListen", new Action(state.ReceiveLoop), null);
			m_UdpSendThread.Start();

			int retries = 30;
			while (retries >= 0)
			{
				System.Threading.Thread.Sleep(100);
				if (state.finished)
				{
					break;
				}
				--retries;
			}
			try
			{
				if (m_UdpSendThread.IsAlive)
				{
					state.keepRunning = true;

					int waits = 20;
					while (waits >= 0)
					{
						if (state.finished)
						{
							break;
						}
						System.Threading.Thread.Sleep(100);
						--waits;
					}
					if (m_UdpSendThread.IsAlive)
					{
						m_UdpSendThread.Abort();
					}
				}
			}
			catch
			{
			}

			return state.response;
		}
		/// <summary>
		/// Opens the UDP client on DynonUdpPort only when none exists. It then pushes the stream
		/// configuration until a push succeeds; ConfigureDynon returns early without an address, so
		/// each call retries.
		/// </summary>
		private static void ConfigureOnce()
		{
			if (m_UdpClient == null)
			{
				m_UdpClient = new SkyViewWiFi_UDPClient();
				m_UdpClient.Listen(DynonUdpPort);
			}
			if (!m_StreamConfigurationPushed)
			{
				ConfigureDynon();
			}
		}
		/// <summary>
		/// Listener thread body. It keeps decoding datagrams into the shared latest-message fields
		/// and buffer until it is replaced, traffic is held, or an exception occurs.
		/// </summary>
		private static void ListenInternal()
		{
			ListenCount = 0;
			try
			{
				ConfigureOnce();
				IPEndPoint listenEndPoint = new IPEndPoint(IPAddress.Any, 0);
				while (true) // listen loop
				{
					// Also exits when StopListening or DoIt has cleared the field, since the
					// current thread then no longer matches it.
					if (!Thread.CurrentThread.IsAlive || Thread.CurrentThread != m_UdpListenThread)
					{
						// We've been orphaned because a new listening thread is up and running
						break;
					}
					byte[] data;
					var recv = m_UdpClient.Receive(ref listenEndPoint, out data); // Blocking read
					++ListenCount;

					if (recv != null)
					{
						lock (m_octetLock)
						{
							if (recv.MsgType == PB_BcastMsgType.BcastMsgTypeDataGps)
							{
								m_pbGps = recv.DataGps;
							}
							else if (recv.MsgType == PB_BcastMsgType.BcastMsgTypeDataAdahrs)
							{
								m_pbAhrs = recv.DataAdahrs;
							}
							else if (recv.MsgType == PB_BcastMsgType.BcastMsgTypeHeartbeat)
							{
								m_pbHeartbeat = recv.Heartbeat;
							}
							else if (recv.MsgType == PB_BcastMsgType.BcastMsgTypeDataAdsb)
							{
								var buf = recv.DataAdsb.RawData;
								// Cap on buffered bytes. When adding would exceed 10000 and more
								// than 2000 bytes are held, the oldest 2000 are dropped first.
								// Example: 9500 held plus 800 incoming drops to 7500, then grows
								// to 8300.
								if (m_sbBuffer.Count + buf.Length > 10000)
								{
									// drop the oldest ones, they're awfully old at this point
									if (m_sbBuffer.Count > 2000)
									{
										m_sbBuffer.RemoveRange(0, 2000);
										Log.WarnLimited("Dropping Dynon ADS-B buffer");
									}
								}
								m_sbBuffer.AddRange(buf);
							}
							// Any decoded message type, not only heartbeats, extends the freshness
							// deadline.
							m_lastHeartbeat = Time.ApplicationTime + Time.FromSeconds(15);
							// data.Length is counted only when a message decoded, so m_bytesRead
							// ignores undecodable datagrams.
							m_bytesRead += data.Length;
						}
					}

					// Returning here still runs the cleanup below, which closes the client when
					// this thread is current.
					if (AppState.MapEventRouter.IsTrafficHeld)
					{
						return;
					}
				}
				++ListenCount;
			}
			catch (Exception ex) 
			{
				Log.Error("The UDP listener for Dynon crashed: {0}", ex);
			}
			// Every exit from the listen loop, whether by return, break or exception, ends here.
			// Unless a newer listener thread has replaced this one, the UDP client is closed and
			// cleared and the stream-config flag is reset, so the next ConfigureOnce reopens the
			// port and pushes the configuration again.
			Log.Warn("Outer AC-I-1017 - please record when you see this log entry");
			var current = m_UdpListenThread;
			if (current == null || current == Thread.CurrentThread)
			{
				m_UdpClient.Close();
				m_UdpClient = null;
				m_StreamConfigurationPushed = false;
			}
		}

		/// <summary>
		/// Processes the latest messages read from Dynon. Returns any adsb data that was read.
		/// </summary>
		public static byte[] ProcessMessages()
		{
			bool islocked;
			var lockObj = m_octetLock;
			if (Time.ApplicationTime > m_lastHeartbeat)
			{
				return null;
			}
			var adsb = AdsbDevice.ActiveInstance;
			if (adsb == null)
			{
				return null;
			}
			// Marks the connection type on every call that gets past the freshness and device
			// checks.
			AdsbDevice.ActiveInstance.ConnectedAdsbType = lorriRo.Application.Settings.Wifi.Brand.Dynon_SkyView;

			islocked = false;
			try
			{
				Monitor.Enter(lockObj, ref islocked);

                if (m_pbGps != null)
				{
                    var gps = m_pbGps;
			        m_pbGps = null;
                    Coordinate loc = Coordinate.FromDegrees(gps.Geo.Lat, gps.Geo.Lon);
                    var msg = OwnshipReport.Current;

					msg.Location = loc;
					msg.Altitude = Altitude.FromMeters(gps.AltM);
					msg.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "GPS fix");
					if (gps.GndSpdKts >= 0)
					{
						// Ground speed is rounded to whole knots, for example 120.6 to 121.
						// Negative values leave the previous speed unchanged.
						msg.HorizontalVelocityKnots = (ushort)Math.Round(gps.GndSpdKts);
					}
				    msg.Heading = Angle.FromDegrees(gps.GndTrkDegt);

                    AdsbDevice.ActiveInstance.OnOwnshipUpdated();
				}
                if (m_pbAhrs != null)
                {
                    var ahrs = m_pbAhrs;
                    m_pbAhrs = null;
					var gyro = SerialDevices.GyroController.Instance;
					if (gyro != null)
					{
						if (ahrs.PitchValid)
						{
							gyro.Pitch = (Int32)Math.Round(ahrs.PitchDeg);
						}
						if (ahrs.RollValid)
						{
							// Roll is negated to flip its sign convention, for example 10.4
							// degrees becomes -10. Invalid pitch or roll leaves the gyro's
							// previous value.
							gyro.Roll = (Int32)Math.Round(-ahrs.RollDeg);
						}
						gyro.LastAhrsMessage = Time.ApplicationTime;
					}
                }
                if (m_pbHeartbeat != null)
                {
                    AdsbDevice.ActiveInstance.OnHeartbeatReceived();
                }

                if (m_sbBuffer.Count > 0)
				{
					var retval = m_sbBuffer.ToArray();
					m_sbBuffer.Clear();
					return retval;
				}
			}
			finally
			{
				if (islocked)
				{
					Monitor.Exit(lockObj);
				}
			}
			return null;
		}

		/// <summary>
		/// Used to simulate a normal(ish) serial port
		/// </summary>
		public class DynonSerialPort : IDisposable, ISmartSerialPort
		{
			/// <summary>
			/// Starts from the byte total at construction, so only traffic received afterwards
			/// counts as new.
			/// </summary>
			private int m_readCount = DynonController.m_bytesRead;
			public bool IsUDP { get { return true; } }

			public int BaudRate { get { return 28800; } }
			public int DataBits { get { return 10; } }
            public bool DtrEnable { set { /* nothing */ } }
			public int ErrorCount { get { return 0; } }
			public bool IsOpen { get { return true; } }
			public int MaxBaud { get { return 28800; } }
			public Parity Parity { get { return Parity.Even; } }
            public string PortName { get { return "Dynon UDP"; } }
			public StopBits StopBits { get { return StopBits.One; } }
            private bool m_stop = false;

            public int BytesToRead()
            {
                return 1; // Or something more meaningful, if SerialDevice checks this...
            }
            public void Close()
            {
				DynonController.StopListening();
            }
            public void Dispose()
            {
            }
            public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
            {
				DynonController.Listen();
            }
            public string ReadExisting() 
            {
                return null; // Not supported...
            }

            /// <summary>
            /// The first call on an instance starts the listener. Each call waits up to 42 × 120 ms
            /// (about 5 s) for the listener to make at least one Receive, then measures the bytes
            /// received since the last call. It returns null when there are none. Otherwise it
            /// returns the drained ADS-B bytes, or, when there are none, a zero-filled array of the
            /// new-byte count capped at 500. Example: 1200 new bytes with no ADS-B data gives 500
            /// zero bytes.
            /// </summary>
            public byte[] ReadExistingBytes()
            {
                if (!m_stop)
                {
                    // This flag makes the Listen call happen only on the first read of each
                    // instance.
                    m_stop = true;
                    DynonController.Listen();
                }

                int retries = 42;
                while (retries-- > 0)
                {
                    // Read at least one
                    if (DynonController.ListenCount != 0)
                    {
                        break;
                    }
					Thread.Sleep(120);
                }
                int bytes = DynonController.m_bytesRead - m_readCount;
                m_readCount = DynonController.m_bytesRead;
                if (bytes <= 0)
                {
                    return null;
                }
                if (bytes > 500)
                {
                    bytes = 500;
                }
                var final = DynonController.ProcessMessages();
                if (final == null)
                {
                    final = new byte[bytes];
                }
                return final;
            }
            public string ReadLine() 
            {
                return null;
            }
            public void Write(string line)
            {
            }
            public void WriteBytes(byte[] bytes)
            {
            }
            public void WriteLine(string line)
            {
            }
            public void WriteLines(string[] lines)
            {
            }
			/// <summary>
			/// The callback runs only when the single receive produced data.
			/// </summary>
			public void ListenOnce(Action<byte[]> callback)
			{
				var data = ListenOnceRaw();

				if (data != null)
				{
					callback(data);
				}
			}
		}

		/// <summary>
		/// Shared between ListenOnceRaw and its helper thread without a lock. finished is set in
		/// finally, so the caller sees completion even after an exception or abort.
		/// </summary>
		private sealed class UdpListenState
		{
			public IPEndPoint endpoint;
			public byte[] response;
			public bool keepRunning;
			public bool finished;

			/// <summary>
			/// Makes up to 41 attempts, each after a 70 ms sleep. It stops on the first non-null
			/// response, or after any Receive that returns once keepRunning has been set.
			/// </summary>
			internal void ReceiveLoop()
			{
				try
				{
					int attempts = 40;
					while (attempts >= 0)
					{
						Thread.Sleep(70);
						DynonController.m_UdpClient.Receive(ref endpoint, out response);
						if (response != null || keepRunning)
						{
							return;
						}
						--attempts;
					}
				}
				catch
				{
				}
				finally
				{
					finished = true;
				}
			}
		}
	}
}
