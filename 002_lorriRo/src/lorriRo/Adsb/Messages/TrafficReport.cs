/*
 * Decodes traffic messages into TrafficReport objects, one per aircraft, and keeps the derived
 * values that display and alerting code read. Deserialize parses a fixed binary layout of at least
 * 28 bytes, and DeserializeRawSquitter takes its values from SquitterProcessor. Both look the
 * aircraft up in the shared ExistingReports table by packed identifier, reuse or create a report,
 * call OnDecoded to count the update and queue log text, fill the fields, and run
 * CheckGhostTraffic. Callsigns are kept in the static CallSigns table so that messages without one
 * can reuse the last known value. ClassifyRange (at most every 3 s), IsOnGround (cached 12 s) and
 * UpdateAlertStatus recompute distance, range bands, severity and ground state from ownship state
 * in AppState.
 */
namespace lorriRo.Adsb.Messages {
    using lorriRo.Alerting;
    using lorriRo.Data;
    using lorriRo.Elevations;
    using static lorriRo.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Text;

    /// <summary>
    /// One instance per tracked aircraft, keyed by its packed identifier and updated in place by
    /// the two deserializers. Most fields are public and are written both here and by display and
    /// alert code.
    /// </summary>
    public class TrafficReport : IMessage {
        /// <summary>
        /// Maps TrafficReportIdentifier.packedValue to the live report. Both deserializers read it
        /// to reuse an existing report and add to it only for new traffic.
        /// </summary>
        public static Dictionary<uint, TrafficReport> ExistingReports;
        /// <summary>
        /// Last non-empty callsign seen per packed identifier. Deserialize writes it, and both
        /// deserializers read it back when a message carries no callsign.
        /// </summary>
        public static Dictionary<uint, string> CallSigns;
        private static TrafficReport lastSelectedReport;
        private static readonly Distance unlimitedDistanceThreshold;
        private static readonly Distance farDistanceThreshold;
        private static readonly Distance moderateDistanceThreshold;
        private static readonly Distance nearDistanceThreshold;
        public static readonly string[] DistRangesDisplay;
        private static readonly Altitude unlimitedAltitudeThreshold;
        private static readonly Altitude farAltitudeThreshold;
        private static readonly Altitude moderateAltitudeThreshold;
        private static readonly Altitude nearAltitudeThreshold;
        private const char PlusMinusSign = '±';
        public static readonly string[] AltRangesDisplay;
        public static readonly Altitude[] AltRanges;
        private int reportId;
        private static int nextReportId;
        public TrafficReportIdentifier ID;
        private Coordinate reportedLocation;
        public Coordinate Location;
        private Altitude reportedAltitude;
        private Altitude adjustedAltitude;
        private Altitude projectedAltitude;
        public bool IsTrafficAlert;
        public bool IsAltitudeValid;
        public bool IsAirborne;
        public HeadingType HeadingType;
        public bool IsReportExtrapolated;
        public byte Accuracy;
        public byte Integrity;
        public Angle Heading;
        private ushort horizontalVelocityKnots;
        public VerticalSpeed VerticalVelocityFeetPerMinute;
        public bool IsVerticalVelocityAvailable;
        public bool IsHorizontalVelocityAvailable;
        public EmitterCategory EmitterCategory;
        public EmergencyPriorityCode EmergencyPriorityCode;
        public int GhostDetectCounter;
        public Time DecodedTime;
        private bool isStale;
        public int UpdateCounter;
        public bool IsBeingTracked;
        public int PixelsFromClickPoint;
        public bool IsFlashOn;
        public Point RadarPosition;
        /// <summary>
        /// Pen used when drawing this traffic. It is not assigned here.
        /// </summary>
        internal Pen trafficPen;
        public Point LastRenderedScreenPosition;
        public bool IsSquitterSource;
        private bool isOnGround;
        /// <summary>
        /// ApplicationTime after which IsOnGround may redo its terrain lookup. Until then the
        /// cached isOnGround is returned.
        /// </summary>
        private Time nextGroundCheckTime;
        /// <summary>
        /// Text queued by OnDecoded for first sightings. Access is wrapped in Lock.Execute, so
        /// other users of the list should take the same lock.
        /// </summary>
        public static List<string> NewTraffic;
        /// <summary>
        /// Text queued by OnDecoded when a report was not updated for more than 25 s. It is guarded
        /// like NewTraffic.
        /// </summary>
        public static List<string> Hiccups;
        public Distance Distance;
        public Altitude RelativeAltitudeAbs;
        public Angle RelativeCourse;
        public VisibilityRange RangeDistance;
        public VisibilityRange RangeAltitude;
        public bool IsAltitudeOutOfRange;
        /// <summary>
        /// Earliest ApplicationTime at which ClassifyRange will recompute. Each run pushes it 3 s
        /// ahead.
        /// </summary>
        public Time _timeForClassificationUpdate;
        public AlertSeverity AlertSeverity;
        public string CallSign = "";
        private AlertStateEnum alertState = AlertStateEnum.NotSet;

        public static TrafficReport LastSelectedReport {
            get {
                return lastSelectedReport;
            }
            set {
                lastSelectedReport = value;
            }
        }

        /// <summary>
        /// Makes this report the selection and centres the map on it, showing the map first if it
        /// is hidden. When traffic is drawn on the map and a screen position with X &gt; 0 was
        /// rendered, that pixel is projected back to a coordinate, so the view centres on where the
        /// symbol appears rather than on the raw Location.
        /// </summary>
        public static void ShowTrafficInfo(TrafficReport report) {
            if (AppServices.AppSettings.IsMapHidden) {
                AppServices.AppSettings.ShowMap();
            }
            LastSelectedReport = report;
            Coordinate coordinate = report.Location;
            if (AppState.AppSettings.ShowTrafficOnMap && report.LastRenderedScreenPosition.X > 0) {
                coordinate = AviationMap.Instance.Projection.ScreenXYToCoord(report.LastRenderedScreenPosition.X, report.LastRenderedScreenPosition.Y);
            }
            AppServices.AppSettings.CenterOnTraffic(coordinate, report, false);
        }

        public int ReportID {
            get {
                return reportId;
            }
            private set {
                reportId = value;
            }
        }

        /// <summary>
        /// Setting the reported position also overwrites Location, so any adjustment made to
        /// Location elsewhere lasts only until the next report.
        /// </summary>
        public Coordinate ReportedLocation {
            get {
                return reportedLocation;
            }
            set {
                reportedLocation = value;
                Location = value;
            }
        }

        /// <summary>
        /// Each new reported altitude rebuilds both derived altitudes. The adjusted value adds the
        /// ownship TrafficPAOffset when both are valid, and the projection is reset to it. For
        /// example, reported 5000 ft with offset +200 gives adjusted 5200 ft, and an earlier
        /// SetProjectedAltitude delta is discarded.
        /// </summary>
        public Altitude ReportedAltitude {
            get {
                return reportedAltitude;
            }
            set {
                reportedAltitude = value;
                adjustedAltitude = value;
                if (adjustedAltitude.IsValid && OwnshipReport.Current.TrafficPAOffset.IsValid) {
                    adjustedAltitude.Feet += OwnshipReport.Current.TrafficPAOffset.Feet;
                }
                projectedAltitude = adjustedAltitude;
            }
        }

        /// <summary>
        /// Returns the projected altitude, which equals the adjusted altitude until
        /// SetProjectedAltitude is called.
        /// </summary>
        public Altitude Altitude {
            get {
                return projectedAltitude;
            }
        }

        /// <summary>
        /// Projects from the adjusted altitude rather than from the previous projection, so
        /// repeated calls do not add up. With adjusted 5200 ft and delta +300 the result is 5500
        /// ft. When the adjusted altitude is invalid, the old projection is kept.
        /// </summary>
        public void SetProjectedAltitude(Altitude delta) {
            if (adjustedAltitude.IsValid) {
                projectedAltitude = adjustedAltitude + delta;
            }
        }

        /// <summary>
        /// Values above 4000 are treated as no data. The speed becomes 0 and the availability flag
        /// is cleared. The setter never sets the flag true, so callers set
        /// IsHorizontalVelocityAvailable first and this setter afterwards.
        /// </summary>
        public ushort HorizontalVelocityKnots {
            get {
                return horizontalVelocityKnots;
            }
            set {
                if (value > 4000) {
                    horizontalVelocityKnots = 0;
                    IsHorizontalVelocityAvailable = false;
                    return;
                }
                horizontalVelocityKnots = value;
            }
        }

        public bool IsStale {
            get {
                return isStale;
            }
            set {
                if (isStale != value) {
                    isStale = value;
                }
            }
        }

        /// <summary>
        /// True when speed is unknown or 5 kt or less. For example, 6 kt counts as moving.
        /// </summary>
        public bool IsStationary {
            get {
                if (IsHorizontalVelocityAvailable && HorizontalVelocityKnots > 5) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Rules are checked in order. At 40 kt or more the traffic is airborne. With no valid
        /// altitude and a speed unknown or below 20 kt it is on the ground. Neither of these rules
        /// touches the cache. Otherwise the result is cached for 12 s, and a valid altitude is
        /// compared with terrain elevation at Location. For example, 1350 ft over 1250 ft terrain
        /// gives 100 ft, which is below 120, so on ground. Without an altitude the reported
        /// IsAirborne flag decides.
        /// </summary>
        public bool IsOnGround {
            get {
                if (IsHorizontalVelocityAvailable && HorizontalVelocityKnots >= 40) {
                    return false;
                }
                if (!IsAltitudeValid && (!IsHorizontalVelocityAvailable || HorizontalVelocityKnots < 20)) {
                    return true;
                }
                if (Time.ApplicationTime <= nextGroundCheckTime) {
                    return isOnGround;
                }
                if (IsAltitudeValid) {
                    nextGroundCheckTime = Time.ApplicationTime + Time.FromSeconds(12);
                    Altitude elevation = ElevationService.Instance.GetElevation(0, false, Location);
                    Altitude altitude = this.Altitude;
                    int heightAboveTerrain = altitude.Feet - elevation.Feet;
                    isOnGround = heightAboveTerrain < 120;
                } else {
                    isOnGround = !IsAirborne;
                }
                return isOnGround;
            }
        }

        /// <summary>
        /// Records one decode: counts it, measures the time since the previous decode and queues at
        /// most one message. A gap over 25 s goes to Hiccups. Otherwise the first update
        /// (UpdateCounter == 1) goes to NewTraffic. Callers run this before storing the new
        /// position, so a first sighting reports the values held before this message.
        /// </summary>
        public void OnDecoded(bool isSquitterSource) {
            IsSquitterSource = isSquitterSource;
            UpdateCounter++;
            Time applicationTime = Time.ApplicationTime;
            Time timeElapsed;
            // A DecodedTime of zero or less means the report was not decoded before, so the first
            // call counts no elapsed time and cannot raise a hiccup.
            if (DecodedTime.Milliseconds <= 0) {
                timeElapsed = Time.Zero;
            } else {
                timeElapsed = applicationTime - DecodedTime;
            }
            DecodedTime = applicationTime;
            string message = null;
            string warnMessage = null;
            // Formatting failures are logged and swallowed. The message then stays null and
            // nothing is queued.
            try {
                if (timeElapsed.Milliseconds > 25000L) {
                    warnMessage = string.Format("Traffic {0} {1} wasn't updated before update #{2}, after {3}ms", ID.packedValue, CallSign, UpdateCounter, timeElapsed.Milliseconds);
                } else if (UpdateCounter == 1) {
                    if (Location.IsValid && GeoRectangle.FullBoundingArea.ContainsCoord(Location)) {
                        Distance distance = AircraftState.Current.Location.FindDistance(Location);
                        // The distance is shifted right by 10, which divides feet by 1024. For
                        // example, 20480 ft gives 20.
                        message = string.Format(StringTable.Lookup(325623), ID.packedValue, Altitude.Feet, distance.Feet >> 10);
                    } else {
                        message = string.Format("First traffic sighting of {0} altitude {1} at {2}", ID.packedValue, Altitude.Feet, Location.ToSmallString());
                    }
                }
            } catch (Exception ex) {
                Log.WarnLimited("OnDecoded exception: {0}", new object[]{ex});
            }
            if (message != null) {
                Lock.Execute(NewTraffic, "traffic", (Action)(() => {
                    NewTraffic.Add(message);
                }));
            } else if (warnMessage != null) {
                Lock.Execute(Hiccups, "trafhiccups", (Action)(() => {
                    Hiccups.Add(warnMessage);
                }));
            }
        }

        /// <summary>
        /// IDs come from a static counter that starts at 1 and is not reset, so they follow
        /// creation order.
        /// </summary>
        public TrafficReport() {
            ReportID = nextReportId++;
        }

        /// <summary>
        /// Log form used by AlertState, Log calls and ghost checks. Vertical speed is appended only
        /// when available, and an invalid altitude prints "null".
        /// </summary>
        public override string ToString() {
            string verticalVelocityStringFeetPerMinute;
            if (!IsVerticalVelocityAvailable) {
                verticalVelocityStringFeetPerMinute = "";
            } else {
                verticalVelocityStringFeetPerMinute = " " + VerticalVelocityFeetPerMinute.FPM.ToString();
            }
            string altString = (this.Altitude.IsValid ? Altitude.ToString() : "null");
            return string.Concat(new object[]{" AlertState=", AlertState, " id=", ID, " c/s=", CallSign, " Dist=", Distance, " alt=", altString, verticalVelocityStringFeetPerMinute, "]"});
        }

        /// <summary>
        /// Places the traffic into distance and relative-altitude bands, at most once every 3 s.
        /// Thresholds are tested from the largest down. For example, 12 NM lands in Moderate, 5 NM
        /// in Nearest, and a 3000 ft altitude gap in Near. If either altitude is invalid the gap is
        /// taken as 0, which gives Nearest.
        /// </summary>
        public void ClassifyRange() {
            if (Time.ApplicationTime >= _timeForClassificationUpdate) {
                _timeForClassificationUpdate = Time.ApplicationTime + Time.FromSeconds(3);
                Coordinate currentLocation = AppState.StateStore.CurrentLocation;
                Altitude currentAltitude = AppState.StateStore.CurrentAltitude;
                this.Distance = Geo.FindDistance(Location, currentLocation, false);
                int absoluteAltitudeDifference;
                if (currentAltitude.IsValid && this.Altitude.IsValid) {
                    absoluteAltitudeDifference = Math.Abs(currentAltitude.Feet - this.Altitude.Feet);
                    RelativeAltitudeAbs = Altitude.FromFeet(absoluteAltitudeDifference);
                } else {
                    RelativeAltitudeAbs = Altitude.Zero;
                }
                if (this.Distance > unlimitedDistanceThreshold) {
                    RangeDistance = VisibilityRange.Unlimited;
                } else if (this.Distance > farDistanceThreshold) {
                    RangeDistance = VisibilityRange.Far;
                } else if (this.Distance > moderateDistanceThreshold) {
                    RangeDistance = VisibilityRange.Moderate;
                } else if (this.Distance > nearDistanceThreshold) {
                    RangeDistance = VisibilityRange.Near;
                } else {
                    RangeDistance = VisibilityRange.Nearest;
                }
                if (RelativeAltitudeAbs > unlimitedAltitudeThreshold) {
                    RangeAltitude = VisibilityRange.Unlimited;
                } else if (RelativeAltitudeAbs > farAltitudeThreshold) {
                    RangeAltitude = VisibilityRange.Far;
                } else if (RelativeAltitudeAbs > moderateAltitudeThreshold) {
                    RangeAltitude = VisibilityRange.Moderate;
                } else if (RelativeAltitudeAbs > nearAltitudeThreshold) {
                    RangeAltitude = VisibilityRange.Near;
                } else {
                    RangeAltitude = VisibilityRange.Nearest;
                }
            }
        }

        /// <summary>
        /// Only real changes are stored. Any change into or out of Danger is logged together with
        /// the report's ToString.
        /// </summary>
        public AlertStateEnum AlertState {
            get {
                return alertState;
            }
            set {
                if (alertState != value) {
                    if (alertState == AlertStateEnum.Danger || value == AlertStateEnum.Danger) {
                        Log.Info("{0} {1}", new object[]{this, value});
                    }
                    alertState = value;
                }
            }
        }

        /// <summary>
        /// The packed aircraft identifier, the same key used by ExistingReports and CallSigns.
        /// </summary>
        public uint AlertKey {
            get {
                return ID.packedValue;
            }
        }

        public virtual MessageType MessageType {
            get {
                return MessageType.TrafficReport;
            }
        }

        /// <summary>
        /// Builds a report from a raw squitter via SquitterProcessor and returns null when that
        /// result is invalid or the position is null or outside FullBoundingArea. A new report is
        /// added to ExistingReports only after it passes that check. The callsign comes only from
        /// the CallSigns cache, and emergency and emitter fields are set to their no-information
        /// values.
        /// </summary>
        public static TrafficReport DeserializeRawSquitter(byte[] bytes) {
            SquitterProcessor.AircraftInfo aircraftInfo = SquitterProcessor.Instance.ProcessTrafficMessage(bytes);
            if (aircraftInfo.IsValid) {
                TrafficReportIdentifier id = new TrafficReportIdentifier((uint)aircraftInfo.ID, AddressType.ExtendedSquitterMessage);
                bool isNewTraffic = false;
                TrafficReport report;
                if (!ExistingReports.TryGetValue(id.packedValue, out report)) {
                    report = new TrafficReport();
                    report.ID = id;
                    isNewTraffic = true;
                }
                if (aircraftInfo.Altitude.HasValue) {
                    report.ReportedAltitude = Altitude.FromFeet(aircraftInfo.Altitude.Value);
                } else {
                    report.ReportedAltitude = Altitude.Null;
                }
                report.IsAltitudeValid = report.ReportedAltitude.IsValid;
                if (!CallSigns.TryGetValue(report.ID.packedValue, out report.CallSign)) {
                    report.CallSign = "";
                }
                // Runs after the altitude is stored but before the location, so a first-sighting
                // message uses the new altitude with the earlier Location.
                report.OnDecoded(true);
                report.EmergencyPriorityCode = EmergencyPriorityCode.NoEmergency;
                report.EmitterCategory = EmitterCategory.NoAircraftTypeInformation;
                report.Heading = Angle.FromDegrees(aircraftInfo.Heading);
                // The flag is set before HorizontalVelocityKnots, whose setter may clear it again
                // for speeds over 4000.
                report.IsHorizontalVelocityAvailable = aircraftInfo.IsValid && aircraftInfo.Airspeed < 4000;
                report.HorizontalVelocityKnots = (ushort)aircraftInfo.Airspeed;
                // Vertical speed counts as available once SquitterProcessor has recorded a
                // velocity update time other than Time.Null.
                report.IsVerticalVelocityAvailable = aircraftInfo.LastVelocityUpdateTime.Milliseconds != Time.Null.Milliseconds;
                report.ReportedLocation = Coordinate.FromDegrees(aircraftInfo.Latitude, aircraftInfo.Longitude);
                report.VerticalVelocityFeetPerMinute = VerticalSpeed.FromFPM(aircraftInfo.VerticalSpeed);
                if (!(!report.Location.IsNull && GeoRectangle.FullBoundingArea.ContainsCoord(report.Location))) {
                    Log.WarnLimited("Invalid traffic {0} received {1}", new object[]{report.Location, report});
                    return null;
                }
                if (isNewTraffic) {
                    ExistingReports.Add(id.packedValue, report);
                }
                report.CheckGhostTraffic();
                return report;
            }
            return null;
        }

        /// <summary>
        /// Parses the fixed binary layout and needs at least 28 bytes, because the last field read
        /// is bytes[27]. It returns null for short input, a null coordinate, a first byte of 10, or
        /// a position outside FullBoundingArea. The existing report is updated in place, so fields
        /// not set here keep earlier values.
        /// </summary>
        public static TrafficReport Deserialize(byte[] bytes) {
            if (bytes == null || bytes.Length < 28) {
                Log.WarnLimited("Traffic message too short, length {0}", new object[]{bytes == null ? 0 : bytes.Length});
                return null;
            }
            // The 24-bit address in bytes 2-4 is sent most significant byte first, as the position
            // fields below are.
            uint address = (uint)(bytes[2] << 16 | bytes[3] << 8 | bytes[4]);
            // The low nibble of bytes[1] is the address type. The high nibble is tested for the
            // traffic alert flag below.
            int addressTypeBits = bytes[1] & 15;
            AddressType addressType = (AddressType)addressTypeBits;
            TrafficReportIdentifier id = new TrafficReportIdentifier(address, addressType);
            // Latitude is a signed 24-bit value in bytes 5-7. When the top bit of bytes[5] is set,
            // 4278190080u (0xFF000000) fills the upper byte so the int comes out negative. The raw
            // value times the scale gives degrees, so 1048576 (0x100000) gives 22.5 degrees and
            // 2^23 would give 180.
            int rawLatitude = (int)((((bytes[5] & 128) == 128) ? 4278190080u : 0u) | (uint)((bytes[5] << 16) | (bytes[6] << 8)) | bytes[7]);
            double latRad = Geo.DegreesToRadians(rawLatitude * 2.1457672119140625E-05);
            // Longitude uses the same sign extension and scale, from bytes 8-10.
            int rawLongitude = (int)((((bytes[8] & 128) == 128) ? 4278190080u : 0u) | (uint)((bytes[8] << 16) | (bytes[9] << 8)) | bytes[10]);
            double lonRad = Geo.DegreesToRadians(rawLongitude * 2.1457672119140625E-05);
            Coordinate location = Coordinate.FromRadians(latRad, lonRad);
            if (location.IsNull) {
                Log.WarnLimited("Invalid coordinate for traffic message {0}", new object[]{address});
                return null;
            }
            // The location is decoded first so that a null coordinate is rejected before this
            // first-byte test.
            if (bytes[0] == 10) {
                Log.Error("Unknown psi for traffic {0}", new object[]{id});
                return null;
            }

            // Offset 12: Airborne (bit 3), Report Extrapolated (bit 2), Heading Type (bits 1-0)
            byte miscFlags = (byte)(bytes[12] & 0x0F);
            bool isAirborne = (miscFlags & 0x08) != 0; // Airborne
            HeadingType headingType = (HeadingType)(miscFlags & 0x03); // bits 1-0
            bool isExtrapolated = (miscFlags & 0x04) != 0; // Report Extrapolated

            // Lookup and creation happen here, but the report is added to ExistingReports only
            // after the fields are filled.
            bool isNewTraffic = false;
            TrafficReport report;
            if (!ExistingReports.TryGetValue(id.packedValue, out report)) {
                report = new TrafficReport();
                report.ID = id;
                isNewTraffic = true;
            }
            report.OnDecoded(false);
            // The alert flag is set when the high nibble of bytes[1] equals 1.
            report.IsTrafficAlert = (bytes[1] & 240) == 16;
            
            // Extract altitude: bytes[11] is the upper byte, bits 7-4 of bytes[12] are the lower nibble
            // Combined as 12-bit value: (bytes[11] << 4) | (bytes[12] >> 4)
            short altitudeTwelveBits = (short)((bytes[11] << 4) | (bytes[12] >> 4));
            // An all-ones value (0x0FFF) marks no altitude. Otherwise each step is 25 ft with an
            // offset of -1000. For example, raw 40 gives 0 ft and raw 240 gives 5000 ft.
            report.IsAltitudeValid = altitudeTwelveBits != 0x0FFF;
            report.ReportedLocation = location;
            if (report.IsAltitudeValid) {
                report.ReportedAltitude = Altitude.FromFeet(altitudeTwelveBits * 25 - 1000);
            } else {
                report.ReportedAltitude = Altitude.Null;
            }
            report.HeadingType = headingType;
            // Speed is 12 bits: bytes[14] and the high nibble of bytes[15]. 0x0FFF marks no speed,
            // and the setter later turns that 4095 into 0 with the flag cleared.
            ushort speed12 = (ushort)((bytes[14] << 4) | (bytes[15] >> 4));
            report.IsHorizontalVelocityAvailable = speed12 != 0x0FFF;
            report.IsAirborne = isAirborne;
            // Vertical rate is 11 bits from the low 3 bits of bytes[15] and bytes[16], with bit 3
            // of bytes[15] as sign. A set sign subtracts 2048, so raw 2047 with the sign set
            // becomes -1. The sign set with zero magnitude gives -2048, which marks no data.
            int rawVerticalRate = (bytes[15] & 7) << 8 | bytes[16];
            if ((bytes[15] & 8) == 8) {
                rawVerticalRate = -2048 + rawVerticalRate;
            }
            report.IsVerticalVelocityAvailable = rawVerticalRate != -2048;
            report.IsReportExtrapolated = isExtrapolated;
            // bytes[13] holds accuracy in the low nibble and integrity in the high nibble.
            report.Accuracy = (byte)(bytes[13] & 15);
            report.Integrity = (byte)(bytes[13] >> 4);
            report.HorizontalVelocityKnots = speed12;
            if (report.IsVerticalVelocityAvailable) {
                // Each raw unit is 64 fpm, rounded to 50 fpm steps. For example, raw 10 gives
                // round(12.8) = 13, so 650 fpm. Raw -5 gives round(-6.4) = -6, so -300 fpm.
                int verticalRateFpm = 50 * (int)Math.Round(rawVerticalRate * 1.28);
                report.VerticalVelocityFeetPerMinute = VerticalSpeed.FromFPM(verticalRateFpm);
            } else {
                report.VerticalVelocityFeetPerMinute = VerticalSpeed.Null;
            }
            // One byte covers the full circle in 1.40625-degree steps (360/256). For example, 64
            // gives 90 degrees.
            report.Heading = Angle.FromDegrees(bytes[17] * 1.40625);
            // The callsign is 8 ASCII bytes at 19-26. After trimming, text is cut at the first
            // NUL, and a NUL in the first position gives an empty callsign.
            report.CallSign = Encoding.ASCII.GetString(bytes, 19, 8).Trim();
            int nulIndex = report.CallSign.IndexOf('\0');
            if (nulIndex >= 0) {
                if (nulIndex == 0) {
                    report.CallSign = "";
                } else {
                    report.CallSign = report.CallSign.Substring(0, nulIndex).Trim();
                }
            }
            // A non-empty callsign is stored or replaces the cached one, and a change is logged.
            // An empty callsign falls back to the cache, or stays empty with a warning.
            string s;
            if (!string.IsNullOrEmpty(report.CallSign)) {
                if (!CallSigns.TryGetValue(id.packedValue, out s)) {
                    CallSigns[id.packedValue] = report.CallSign;
                } else if (s != report.CallSign) {
                    Log.WarnLimited("Altering callsign on traffic from {0} to {1}", new object[]{s, report.CallSign});
                    CallSigns[id.packedValue] = report.CallSign;
                }
            } else if (CallSigns.TryGetValue(id.packedValue, out s)) {
                report.CallSign = s;
            } else {
                report.CallSign = "";
                Log.WarnLimited("Give up on {0}, no callsign", new object[]{report});
            }
            // bytes[18] is cast directly to the emitter category, and the high nibble of bytes[27]
            // to the emergency code.
            report.EmitterCategory = (EmitterCategory)bytes[18];
            report.EmergencyPriorityCode = (EmergencyPriorityCode)(bytes[27] >> 4);
            if (isNewTraffic) {
                ExistingReports.Add(id.packedValue, report);
            }
            // Runs after the report is in ExistingReports and before the bounds check, so a report
            // rejected for bounds is still kept in the table and still ghost-checked.
            report.CheckGhostTraffic();
            GeoRectangle fullBoundingArea = GeoRectangle.FullBoundingArea;
            if (!fullBoundingArea.ContainsCoord(report.Location)) {
                Log.WarnLimited("Traffic out of bounds {0} traffic={1}", new object[]{report.Location, report});
                return null;
            }
            return report;
        }

        /// <summary>
        /// Flags traffic that looks like ownship's own signal and keeps GhostDetectCounter as a
        /// running score. It goes up on each suspect report and down by one otherwise, stopping at
        /// 0. Turning detection off resets it to 0. Logging happens when the score first reaches 1,
        /// for scores up to 20 while raw data logging runs, and when it drops back to 0.
        /// </summary>
        private void CheckGhostTraffic() {
            // Distance is refreshed first because the tests below rely on it.
            UpdateRelativePosition();
            bool isGhost = false;
            if (AppState.AppSettings.DetectGhostTraffic) {
                string aircraftID = AircraftProfile.Current.AircraftID;
                // A callsign of 5 or more characters that matches ownship's aircraft ID, ignoring
                // case, is treated as ghost whatever its distance.
                if (CallSign.Length >= 5 && CallSign.Length == aircraftID.Length && CallSign.Equals(aircraftID, StringComparison.OrdinalIgnoreCase)) {
                    isGhost = true;
                }
                if (!isGhost && this.Distance.Feet < 3000) {
                    // Inside 3000 ft, a report on its first update is a suspect at once, before
                    // any speed or heading comparison.
                    if (UpdateCounter < 2) {
                        isGhost = true;
                    } else {
                        Speed? gpsSpeed = AppState.Gps.Speed;
                        if (gpsSpeed.HasValue && Heading._BaseUnits != 0 && IsHorizontalVelocityAvailable && HorizontalVelocityKnots > 0) {
                            // Tolerances grow with turn rate and ground speed. With a turn rate of
                            // 120 and a GPS speed of 160 kt, course must be within 30 + 30 = 60
                            // degrees and speed within 12 + 10 = 22 kt.
                            int courseTolerance = Math.Abs(AppState.AircraftStatus.TurnRateDPM) >> 2;
                            Angle course = Geo.CourseDifference(Heading, AppState.StateStore.CurrentCourse);
                            double speedDifference = HorizontalVelocityKnots - gpsSpeed.Value.Knots;
                            int speedTolerance = gpsSpeed.Value.Knots >> 4;
                            if (Math.Abs(course.Degrees) < 30 + courseTolerance && Math.Abs(speedDifference) < 12 + speedTolerance) {
                                isGhost = true;
                            }
                        } else if (this.Distance.Feet <= 700) {
                            isGhost = true;
                        }
                    }
                }
            } else {
                GhostDetectCounter = 0;
            }
            if (isGhost) {
                GhostDetectCounter++;
                if (GhostDetectCounter == 1) {
                    Log.Info("Ghost traffic candidate {0} {1} {2} after {3} reports", new object[]{ID.packedValue, CallSign, this, UpdateCounter});
                    return;
                }
                if (AdsbDevice.IsRawDataLoggingEnabledAndStarted && GhostDetectCounter <= 20) {
                    Log.Info("Got possible ghost traffic {0} {1} {2} reports {3} times heading {4} velocity {5} altitude {6}", new object[]{ID.packedValue, CallSign, UpdateCounter, GhostDetectCounter, Heading, HorizontalVelocityKnots, Altitude});
                    return;
                }
            } else if (GhostDetectCounter > 0) {
                GhostDetectCounter--;
                if (GhostDetectCounter == 0) {
                    Log.Info("Ghost traffic ok {0} {1} {2}", new object[]{ID.packedValue, CallSign, this});
                    return;
                }
            }
        }

        /// <summary>
        /// Sets Distance to ownship and RelativeAltitudeAbs to the absolute altitude gap. When
        /// either altitude is invalid the gap becomes zero, which ClassifyRange places in the
        /// Nearest band.
        /// </summary>
        private void UpdateRelativePosition() {
            Altitude currentAltitude = AppState.StateStore.CurrentAltitude;
            this.Distance = Geo.FindDistance(Location, AppState.StateStore.CurrentLocation, false);
            if (currentAltitude.IsValid) {
                Altitude altitude = this.Altitude;
                if (altitude.IsValid) {
                    int altitudeDifference = Math.Abs(currentAltitude.Feet - this.Altitude.Feet);
                    RelativeAltitudeAbs = Altitude.FromFeet(altitudeDifference);
                    return;
                }
            }
            RelativeAltitudeAbs = Altitude.Zero;
        }

        /// <summary>
        /// Refreshes the relative position and asks TrafficAlert for a severity. Course to the
        /// traffic is worked out only when forced, at Low severity or above, or for the selected
        /// report. That course is converted to a bearing relative to ownship's current course, so
        /// for other reports RelativeCourse keeps its last value.
        /// </summary>
        public void UpdateAlertStatus(bool force) {
            UpdateRelativePosition();
            Coordinate currentLocation = AppState.StateStore.CurrentLocation;
            Altitude currentAltitude = AppState.StateStore.CurrentAltitude;
            AlertSeverity alertSeverity = TrafficAlert.DetermineReportSeverity(this);
            AlertSeverity = alertSeverity;
            if (force || AlertSeverity >= AlertSeverity.Low || this == SelectedReport) {
                Geo.FindDistanceCourse(currentLocation, Location, out this.Distance, out RelativeCourse);
                // Subtracting ownship's course turns the true course into a relative one. For
                // example, traffic at 090 while flying 060 gives 30.
                RelativeCourse -= AppState.StateStore.CurrentCourse;
                int absoluteAltitudeDifference;
                if (currentAltitude.IsValid) {
                    Altitude altitude = this.Altitude;
                    if (altitude.IsValid) {
                        absoluteAltitudeDifference = Math.Abs(currentAltitude.Feet - this.Altitude.Feet);
                        RelativeAltitudeAbs = Altitude.FromFeet(absoluteAltitudeDifference);
                        return;
                    }
                }
                RelativeAltitudeAbs = Altitude.Zero;
            }
        }

        /// <summary>
        /// The distance bands use 25, 15 and 10 NM. The altitude bands use 7500, 5000, 3500 and
        /// 2500 ft. AltRanges lines up entry by entry with AltRangesDisplay, with 99999 ft as the
        /// widest first entry.
        /// </summary>
        static TrafficReport() {
            ExistingReports = new Dictionary<uint, TrafficReport>();
            CallSigns = new Dictionary<uint, string>();
            unlimitedDistanceThreshold = Distance.FromNauticalMiles(25);
            farDistanceThreshold = Distance.FromNauticalMiles(15);
            moderateDistanceThreshold = Distance.FromNauticalMiles(10);
            nearDistanceThreshold = Distance.FromNauticalMiles(10);
            DistRangesDisplay = new string[]{"", StringTable.Lookup(301437), StringTable.Lookup(323814), StringTable.Lookup(223549), StringTable.Lookup(223549)};
            unlimitedAltitudeThreshold = Altitude.FromFeet(7500);
            farAltitudeThreshold = Altitude.FromFeet(5000);
            moderateAltitudeThreshold = Altitude.FromFeet(3500);
            nearAltitudeThreshold = Altitude.FromFeet(2500);
            AltRangesDisplay = new string[]{StringTable.Lookup(302847), StringTable.Lookup(323774), StringTable.Lookup(323720), StringTable.Lookup(323730), StringTable.Lookup(323740)};
            AltRanges = new Altitude[]{Altitude.FromFeet(99999), unlimitedAltitudeThreshold, farAltitudeThreshold, moderateAltitudeThreshold, nearAltitudeThreshold};
            nextReportId = 1;
            NewTraffic = new List<string>();
            Hiccups = new List<string>();
            IsSelectedReportOnScreen = false;
            SelectedReportOutline = new Point[4];
        }

        /// <summary>
        /// Separate from LastSelectedReport. UpdateAlertStatus compares against this field.
        /// </summary>
        public static TrafficReport SelectedReport;
        public static bool IsSelectedReportOnScreen;
        public static Point[] SelectedReportOutline;
        public static Coordinate LastRenderedMapCoordinate;
        public static int LastRenderedMapScale;

        /// <summary>
        /// The order matters: NotSet is -1 so it sorts below NoFactor, and the AlertState setter
        /// logs changes that involve Danger.
        /// </summary>
        public enum AlertStateEnum : int {
            NotSet = -1,
            NoFactor = 0,
            Near = 1,
            Danger = 2,
        }
    }
}
