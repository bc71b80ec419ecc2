using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using lorriRo.Application;
using lorriRo.Core.IO;
using lorriRo.Data;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Sends NMEA 0183 sentences built from the GPS (and the active flight plan's target
    /// waypoint) once a second to every serial port whose NmeaOutputPortSettings mode is not Off or
    /// Disabled, at the port's baud rate.
    /// </summary>
    public class NmeaOutputController : ISerialDeviceController
    {
        public static readonly NmeaSentenceType[] NormalSentenceTypes =
        {
            NmeaSentenceType.Nmea_GGA, NmeaSentenceType.Nmea_RMC, NmeaSentenceType.Nmea_GSA, NmeaSentenceType.Nmea_GSV
        };

        /// <summary>
        /// The normal sentences plus the route sentences autopilots and panel receivers read.
        /// </summary>
        public static readonly NmeaSentenceType[] ExtendedSentenceTypes = NormalSentenceTypes.Concat(new[]
        {
            NmeaSentenceType.Nmea_VTG, NmeaSentenceType.Nmea_RMB, NmeaSentenceType.Nmea_APB, NmeaSentenceType.Nmea_XTE,
            NmeaSentenceType.Nmea_BOD, NmeaSentenceType.Nmea_BWC, NmeaSentenceType.Nmea_WPL, NmeaSentenceType.Nmea_RTE,
            NmeaSentenceType.Nmea_PGRMZ
        }).ToArray();

        /// <summary>
        /// Passes of the output loop (ThreadLoop "SerialDataBase") that ran over 300 ms late, and
        /// their total lateness.
        /// </summary>
        public static int LagCount;
        public static int TotalLagMsec;

        private const double NauticalMilesPerRadian = 3437.7467707849;

        private readonly GPS gps;
        private readonly XmlFileRepository<NmeaOutputPortSettings> repository;
        private readonly Dictionary<string, ISmartSerialPort> ports = new Dictionary<string, ISmartSerialPort>();
        private readonly Dictionary<string, NmeaOutputPortSettings> portSettings = new Dictionary<string, NmeaOutputPortSettings>();
        private ThreadLoop outputLoop;
        private int sentencesSent;

        public NmeaOutputController(GPS gps, XmlFileRepository<NmeaOutputPortSettings> repository)
        {
            this.gps = gps;
            this.repository = repository;
        }

        public DeviceType DeviceType
        {
            get { return DeviceType.NmeaOutput; }
        }

        public bool IsDefaultController
        {
            get { return false; }
        }

        /// <summary>
        /// Output ports are chosen in the settings, not recognised from incoming bytes, so no
        /// rule claims a scanned port.
        /// </summary>
        public IEnumerable<ISerialPortRule> GetRules()
        {
            return Enumerable.Empty<ISerialPortRule>();
        }

        /// <summary>
        /// Keeps an output port that Configure opened (it reaches here through the mediator, which
        /// then leaves the port out of its scans); a port with no active settings is closed.
        /// </summary>
        public void HandlePort(ISmartSerialPort serialPort)
        {
            lock (ports)
            {
                NmeaOutputPortSettings settings;
                if (portSettings.TryGetValue(serialPort.PortName, out settings) && IsSending(settings.Mode))
                {
                    ports[serialPort.PortName] = serialPort;
                }
                else
                {
                    serialPort.Close();
                }
            }
        }

        public void OnSystemReadyForData()
        {
            Configure();
        }

        /// <summary>
        /// Reopens the ports from the stored settings: ports switched off are closed and released,
        /// the others opened (8N1) at their baud rate. The output loop runs while any port is open.
        /// </summary>
        public void Configure()
        {
            var wanted = repository.GetAll().Where(s => !String.IsNullOrEmpty(s.PortName)).ToList();
            var opened = new List<ISmartSerialPort>();
            lock (ports)
            {
                portSettings.Clear();
                foreach (var settings in wanted)
                {
                    portSettings[settings.PortName] = settings;
                }
                foreach (var name in ports.Keys.ToList())
                {
                    var port = ports[name];
                    NmeaOutputPortSettings settings;
                    if (!portSettings.TryGetValue(name, out settings) || !IsSending(settings.Mode) || port.BaudRate != settings.BaudRate)
                    {
                        port.Close();
                        port.Dispose();
                        ports.Remove(name);
                        if (SerialDeviceControllerMediator.Instance != null)
                        {
                            SerialDeviceControllerMediator.Instance.PortReleased(name, this);
                        }
                    }
                }
                foreach (var settings in wanted)
                {
                    if (!IsSending(settings.Mode) || ports.ContainsKey(settings.PortName))
                    {
                        continue;
                    }
                    var port = new SmartSerialPort(settings.PortName);
                    port.Open(settings.BaudRate, Parity.None, 8, StopBits.One);
                    if (port.IsOpen)
                    {
                        opened.Add(port);
                    }
                    else
                    {
                        Log.Warn("NMEA output could not open {0}", settings);
                        port.Dispose();
                    }
                }
            }
            foreach (var port in opened)
            {
                if (SerialDeviceControllerMediator.Instance != null)
                {
                    SerialDeviceControllerMediator.Instance.OnPortHandled(port, this);
                }
                else
                {
                    HandlePort(port);
                }
            }
            bool anyOpen;
            lock (ports)
            {
                anyOpen = ports.Count > 0;
            }
            if (anyOpen && outputLoop == null)
            {
                outputLoop = new ThreadLoop("SerialDataBase", new Action(WriteSentences));
                outputLoop.MillisecondDelay = 1000;
                outputLoop.Start();
            }
            else if (!anyOpen && outputLoop != null)
            {
                outputLoop.Dispose();
                outputLoop = null;
            }
        }

        /// <summary>
        /// One pass of the output loop: each open port gets the sentences of its mode.
        /// </summary>
        public void WriteSentences()
        {
            List<KeyValuePair<ISmartSerialPort, NmeaOutputPortSettings>> targets;
            lock (ports)
            {
                targets = ports.Select(p => new KeyValuePair<ISmartSerialPort, NmeaOutputPortSettings>(p.Value, portSettings[p.Key])).ToList();
            }
            var cache = new Dictionary<NmeaSentenceType, string[]>();
            foreach (var target in targets)
            {
                var lines = new List<string>();
                foreach (var type in GetSentenceTypes(target.Value))
                {
                    string[] built;
                    if (!cache.TryGetValue(type, out built))
                    {
                        built = BuildSentences(type, DateTime.UtcNow);
                        cache[type] = built;
                    }
                    lines.AddRange(built);
                }
                if (lines.Count > 0)
                {
                    target.Key.WriteLines(lines.ToArray());
                    sentencesSent += lines.Count;
                }
            }
        }

        public static IEnumerable<NmeaSentenceType> GetSentenceTypes(NmeaOutputPortSettings settings)
        {
            switch (settings.Mode)
            {
                case NmeaOutputMode.Normal:
                    return NormalSentenceTypes;
                case NmeaOutputMode.Extended:
                    return ExtendedSentenceTypes;
                case NmeaOutputMode.Custom:
                    return settings.CustomSentenceTypes;
                default:
                    return Enumerable.Empty<NmeaSentenceType>();
            }
        }

        private static bool IsSending(NmeaOutputMode mode)
        {
            return mode != NmeaOutputMode.Off && mode != NmeaOutputMode.Disabled;
        }

        /// <summary>
        /// The sentences (with checksum) for one type from the GPS's current state; route
        /// sentences are left out while no target waypoint is set. GSV may take several lines.
        /// </summary>
        public string[] BuildSentences(NmeaSentenceType type, DateTime utc)
        {
            bool fix = gps.HasFix && gps.Location.IsValid;
            Coordinate here = gps.Location;
            string time = utc.ToString("HHmmss.ff", CultureInfo.InvariantCulture);
            string date = utc.ToString("ddMMyy", CultureInfo.InvariantCulture);
            string position = fix ? FormatLatitude(here.Latitude.Degrees) + "," + FormatLongitude(here.Longitude.Degrees) : ",,,";
            string speedKnots = gps.Speed.HasValue ? Number(gps.Speed.Value.Knots, "0.0") : "";
            string course = gps.Course.HasValue ? Number(Normalize360(gps.Course.Value.Degrees), "0.0") : "";
            var satellites = gps.Satellites.Values.ToList();
            switch (type)
            {
                case NmeaSentenceType.Nmea_GGA:
                    return One("GPGGA," + time + "," + position + "," + (fix ? Math.Max(1, gps.FixQuality) : 0) + "," +
                               satellites.Count(s => s.SignalToNoiseRatio > 0).ToString("00") + ",," +
                               (fix && gps.Altitude.HasValue ? Number(gps.Altitude.Value.Feet / 3.28083989501312, "0.0") : "") + ",M,,M,,");
                case NmeaSentenceType.Nmea_RMC:
                    return One("GPRMC," + time + "," + (fix ? "A" : "V") + "," + position + "," + speedKnots + "," + course + "," + date + ",,," + (fix ? "A" : "N"));
                case NmeaSentenceType.Nmea_GLL:
                    return One("GPGLL," + position + "," + time + "," + (fix ? "A" : "V") + "," + (fix ? "A" : "N"));
                case NmeaSentenceType.Nmea_VTG:
                    return One("GPVTG," + course + ",T,,M," + speedKnots + ",N," +
                               (gps.Speed.HasValue ? Number(gps.Speed.Value.Knots * 1.852, "0.0") : "") + ",K," + (fix ? "A" : "N"));
                case NmeaSentenceType.Nmea_GSA:
                {
                    var used = satellites.Where(s => s.SignalToNoiseRatio > 0).Take(12).Select(s => s.PseudoRandomCode.ToString("00")).ToList();
                    while (used.Count < 12)
                    {
                        used.Add("");
                    }
                    return One("GPGSA,A," + (fix ? (gps.Altitude.HasValue ? "3" : "2") : "1") + "," + String.Join(",", used.ToArray()) + ",,,");
                }
                case NmeaSentenceType.Nmea_GSV:
                {
                    int total = Math.Max(1, (satellites.Count + 3) / 4);
                    var lines = new string[total];
                    for (int i = 0; i < total; i++)
                    {
                        var sb = new StringBuilder("GPGSV," + total + "," + (i + 1) + "," + satellites.Count.ToString("00"));
                        foreach (var s in satellites.Skip(i * 4).Take(4))
                        {
                            sb.Append("," + s.PseudoRandomCode.ToString("00") + "," + s.Elevation.ToString("00") + "," + s.Azimuth.ToString("000") + "," + s.SignalToNoiseRatio.ToString("00"));
                        }
                        lines[i] = Sentence(sb.ToString());
                    }
                    return lines;
                }
                case NmeaSentenceType.Nmea_PGRMZ:
                    return gps.Altitude.HasValue ? One("PGRMZ," + gps.Altitude.Value.Feet + ",f," + (fix ? "3" : "1")) : new string[0];
            }
            return BuildRouteSentences(type, fix, here, time);
        }

        private string[] BuildRouteSentences(NmeaSentenceType type, bool fix, Coordinate here, string time)
        {
            var plan = AppState.ActiveFlightPlan;
            Waypoint target = plan == null ? null : plan.CurrentTargetWaypoint;
            if (target == null || !target.Location.IsValid)
            {
                return new string[0];
            }
            var route = plan.Route.Where(w => !w.IsPseudoWaypoint).ToList();
            int index = route.IndexOf(target);
            Waypoint origin = index > 0 ? route[index - 1] : null;
            string toId = Ident(target);
            string fromId = origin != null ? Ident(origin) : "";
            if (type == NmeaSentenceType.Nmea_WPL)
            {
                return route.Select(w => Sentence("GPWPL," + FormatLatitude(w.Location.Latitude.Degrees) + "," + FormatLongitude(w.Location.Longitude.Degrees) + "," + Ident(w))).ToArray();
            }
            if (type == NmeaSentenceType.Nmea_RTE)
            {
                return One("GPRTE,1,1,c,0," + String.Join(",", route.Select(w => Ident(w)).ToArray()));
            }
            double legCourse = origin != null ? Bearing(origin.Location, target.Location) : Bearing(here, target.Location);
            if (type == NmeaSentenceType.Nmea_BOD)
            {
                return One("GPBOD," + Number(legCourse, "0.0") + ",T,,M," + toId + "," + fromId);
            }
            if (!fix)
            {
                return new string[0];
            }
            double range = DistanceNm(here, target.Location);
            double bearing = Bearing(here, target.Location);
            // Cross-track error off the leg (origin to target), positive right of course.
            double xte = origin != null ? CrossTrackNm(origin.Location, target.Location, here) : 0.0;
            string steer = xte > 0 ? "L" : "R";
            string xteText = Number(Math.Abs(xte), "0.00");
            bool arrived = range < 0.5;
            switch (type)
            {
                case NmeaSentenceType.Nmea_RMB:
                    return One("GPRMB,A," + xteText + "," + steer + "," + fromId + "," + toId + "," +
                               FormatLatitude(target.Location.Latitude.Degrees) + "," + FormatLongitude(target.Location.Longitude.Degrees) + "," +
                               Number(Math.Min(range, 999.9), "0.0") + "," + Number(bearing, "0.0") + "," +
                               (gps.Speed.HasValue ? Number(gps.Speed.Value.Knots * Math.Cos((bearing - (gps.Course.HasValue ? gps.Course.Value.Degrees : bearing)) * Math.PI / 180), "0.0") : "") + "," +
                               (arrived ? "A" : "V") + ",A");
                case NmeaSentenceType.Nmea_XTE:
                    return One("GPXTE,A,A," + xteText + "," + steer + ",N,A");
                case NmeaSentenceType.Nmea_APB:
                    return One("GPAPB,A,A," + xteText + "," + steer + ",N," + (arrived ? "A" : "V") + ",V," +
                               Number(legCourse, "0.0") + ",T," + toId + "," + Number(bearing, "0.0") + ",T," + Number(bearing, "0.0") + ",T,A");
                case NmeaSentenceType.Nmea_BWC:
                    return One("GPBWC," + time + "," + FormatLatitude(target.Location.Latitude.Degrees) + "," + FormatLongitude(target.Location.Longitude.Degrees) + "," +
                               Number(bearing, "0.0") + ",T,,M," + Number(range, "0.0") + ",N," + toId + ",A");
            }
            return new string[0];
        }

        public string GetStatusText()
        {
            var sb = new StringBuilder();
            lock (ports)
            {
                foreach (var pair in ports)
                {
                    sb.AppendLine(pair.Key + ": " + portSettings[pair.Key].Description());
                }
            }
            sb.Append("NMEA sentences sent: ");
            sb.AppendLine(sentencesSent.ToString());
            return sb.ToString();
        }

        public override string ToString()
        {
            return "NMEA Output";
        }

        private static string Ident(Waypoint w)
        {
            var name = w.ObjectShortName ?? "";
            return new string(name.Where(c => c != ',' && c != '*' && c != '$').ToArray());
        }

        private static string[] One(string body)
        {
            return new[] { Sentence(body) };
        }

        /// <summary>
        /// "$" + body + "*" + the XOR of the body's characters as two hex digits.
        /// </summary>
        public static string Sentence(string body)
        {
            int checksum = 0;
            foreach (char c in body)
            {
                checksum ^= c;
            }
            return "$" + body + "*" + checksum.ToString("X2");
        }

        private static string Number(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static double Normalize360(double degrees)
        {
            degrees %= 360.0;
            return degrees < 0 ? degrees + 360.0 : degrees;
        }

        private static string FormatLatitude(double degrees)
        {
            return FormatAngle(Math.Abs(degrees), 2) + "," + (degrees < 0 ? "S" : "N");
        }

        private static string FormatLongitude(double degrees)
        {
            return FormatAngle(Math.Abs(degrees), 3) + "," + (degrees < 0 ? "W" : "E");
        }

        /// <summary>
        /// ddmm.mmmm (dddmm.mmmm for longitude).
        /// </summary>
        private static string FormatAngle(double degrees, int degreeDigits)
        {
            int whole = (int)degrees;
            double minutes = Math.Round((degrees - whole) * 60.0, 4);
            if (minutes >= 60.0)
            {
                whole++;
                minutes -= 60.0;
            }
            return whole.ToString(new string('0', degreeDigits)) + minutes.ToString("00.0000", CultureInfo.InvariantCulture);
        }

        private static double DistanceNm(Coordinate from, Coordinate to)
        {
            return CentralAngle(from, to) * NauticalMilesPerRadian;
        }

        private static double CentralAngle(Coordinate from, Coordinate to)
        {
            double lat1 = from.Latitude.Degrees * Math.PI / 180, lat2 = to.Latitude.Degrees * Math.PI / 180;
            double dLat = lat2 - lat1, dLon = (to.Longitude.Degrees - from.Longitude.Degrees) * Math.PI / 180;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>
        /// Initial great-circle course in true degrees.
        /// </summary>
        private static double Bearing(Coordinate from, Coordinate to)
        {
            double lat1 = from.Latitude.Degrees * Math.PI / 180, lat2 = to.Latitude.Degrees * Math.PI / 180;
            double dLon = (to.Longitude.Degrees - from.Longitude.Degrees) * Math.PI / 180;
            double y = Math.Sin(dLon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            return Normalize360(Math.Atan2(y, x) * 180 / Math.PI);
        }

        private static double CrossTrackNm(Coordinate legStart, Coordinate legEnd, Coordinate position)
        {
            double d13 = CentralAngle(legStart, position);
            double t13 = Bearing(legStart, position) * Math.PI / 180;
            double t12 = Bearing(legStart, legEnd) * Math.PI / 180;
            return Math.Asin(Math.Sin(d13) * Math.Sin(t13 - t12)) * NauticalMilesPerRadian;
        }
    }
}
