/*
 * Holds the latest ownship state (position, heading, speed, altitudes, altimeter setting and fix
 * quality) in one shared instance that the decoding methods fill in place and return. Altitude,
 * pressure altitude and the traffic offset each carry an expiry 20 seconds after they were last
 * set, and they turn Null when read past it. Setting pressure altitude reads IndicatedAltitude,
 * which is recomputed at most every 400 ms. Each recompute refreshes the altimeter setting from
 * the nearest weather report and applies its correction. The indicated altitude, or else the
 * aircraft's altitude, then sets the offset between traffic pressure altitudes and the ownship
 * reference.
 */
using System;

namespace lorriRo.Adsb.Messages
{
    public class OwnshipReport : IMessage
    {
        /// <summary>
        /// Updated only when a decoded position passes the readback box check in Deserialize.
        /// </summary>
        public Coordinate Location;
        private Altitude altitude = Altitude.Null;
        private Time altitudeExpiry;
        /// <summary>
        /// Reading can change the stored value: a valid altitude past its expiry is logged and
        /// replaced with Null.
        /// </summary>
        public Altitude Altitude
        {
            get
            {
                if (this.altitude.IsValid && Time.ApplicationTime > this.altitudeExpiry)
                {
                    Log.Warn("Got invalid ownship altitude {0}", new object[]
                    {
                        this.altitude
                    });
                    this.altitude = Altitude.Null;
                }
                return this.altitude;
            }
            set
            {
                // A reading of exactly zero is turned into Null when the previous value was
                // non-zero and was either Null or more than 500 ft from zero. So 3000 ft followed
                // by 0 gives Null, while 200 ft followed by 0 keeps 0.
                if (value._Feet == 0 && this.altitude._Feet != 0 && (this.altitude.IsNull || Math.Abs(this.altitude._Feet) > 500))
                {
                    value = Altitude.Null;
                }
                if (this.altitude.IsNull && value.IsValid)
                {
                    Log.Info("Setting ownship altitude to invalid value {0}", new object[]
                    {
                        value
                    });
                }
                this.altitude = value;
                // Every set, including a Null one, pushes the expiry 20 s forward.
                this.altitudeExpiry = Time.ApplicationTime + OwnshipReport.validityPeriod;
            }
        }
        private Altitude trafficPAOffset = Altitude.Null;
        private Time trafficPAOffsetExpiry;
        public Altitude TrafficPAOffset
        {
            get
            {
                if (this.trafficPAOffset.IsValid && Time.ApplicationTime > this.trafficPAOffsetExpiry)
                {
                    this.trafficPAOffset = Altitude.Null;
                }
                return this.trafficPAOffset;
            }
        }
        /// <summary>
        /// The offset is reference minus pressure altitude: pressure 5000 ft and reference 5200 ft
        /// give +200 ft, valid for 20 s. If either input is Null, the offset is cleared at once.
        /// </summary>
        private void UpdateTrafficPAOffset(Altitude pressureAltitude, Altitude referenceAltitude)
        {
            if (!pressureAltitude.IsNull && !referenceAltitude.IsNull)
            {
                this.trafficPAOffsetExpiry = Time.ApplicationTime + OwnshipReport.validityPeriod;
                this.trafficPAOffset = Altitude.FromFeet(referenceAltitude.Feet - pressureAltitude.Feet);
                return;
            }
            this.trafficPAOffset = Altitude.Null;
        }
        public bool IsAltimeterPressureSettingValid
        {
            get
            {
                // True when the nearest weather station with pressure is valid or the user has
                // overridden the setting.
                return this.ClosestMetarWithPressure.IsValid || this.IsAltimeterPressureSettingOverridden;
            }
        }
        /// <summary>
        /// ComputeIndicatedAltitude calls this each time the indicated-altitude cache is refreshed,
        /// so the setting and warning flag move with that cache.
        /// </summary>
        public void UpdateClosestMetarWithPressure()
        {
            Weather.Metar.ParsedPressure parsedPressure;
            this.IsClosestMetarPressureValid = AppState.WeatherController.GetCurrentPressure(out parsedPressure, out this.ClosestMetarWithPressure);
            // A null parsed pressure keeps the previously stored one, so the last good pressure
            // outlives a failed lookup.
            if (parsedPressure != null)
            {
                this.ClosestMetarPressure = parsedPressure;
            }
            // With an override, or no pressure ever obtained, the current setting is acknowledged
            // so no change warning can be raised.
            if (this.IsAltimeterPressureSettingOverridden || this.ClosestMetarPressure == null)
            {
                this.AcknowledgeAltimeterSetting();
                return;
            }
            Altitude currentAltitude = AppState.StateStore.CurrentAltitude;
            // Below 18000 ft the station pressure is used when the station is valid; otherwise the
            // old setting stays. At or above 18000 ft the standard 29.92 is used.
            if (currentAltitude.Feet < 18000)
            {
                if (this.ClosestMetarWithPressure.IsValid)
                {
                    this.AltimeterPressureSetting = this.ClosestMetarPressure.Value;
                }
            }
            else
            {
                this.AltimeterPressureSetting = 29.92;
            }
            // On the ground every new setting is acknowledged at once, so the warning can only
            // come up in flight.
            if (!FlightPhaseManager.Instance.IsInFlight)
            {
                this.AcknowledgeAltimeterSetting();
                return;
            }
            double warningThresholdInHg = OwnshipReport.WarningThresholdInHg;
            // A threshold of zero skips the check and leaves the flag as it was. Example:
            // acknowledged 29.80, new 30.05 and threshold 0.20 give a change of 0.25, which raises
            // the warning until AcknowledgeAltimeterSetting runs.
            if (warningThresholdInHg != 0.0)
            {
                double pressureChange = this.AltimeterPressureSetting - this.acknowledgedPressureSetting;
                this.WarnUserOfPressureChange = (Math.Abs(pressureChange) >= warningThresholdInHg);
            }
        }
        private Time indicatedAltitudeExpiry = Time.Zero;
        private Altitude indicatedAltitude;
        public Altitude IndicatedAltitude
        {
            get
            {
                // The computed value is cached for 400 ms. A recompute also refreshes the
                // altimeter setting and warning flag, so this getter has side effects.
                if (Time.ApplicationTime > this.indicatedAltitudeExpiry)
                {
                    this.indicatedAltitude = this.ComputeIndicatedAltitude();
                    this.indicatedAltitudeExpiry = Time.ApplicationTime + Time.FromMilliseconds(400L);
                }
                return this.indicatedAltitude;
            }
        }
        public bool WarnUserOfPressureChange
        {
            get;
            private set;
        }
        public static double WarningThresholdInHg
        {
            get
            {
                return AppState.AppSettings.AltSettingWarningInHg;
            }
        }
        public void AcknowledgeAltimeterSetting()
        {
            this.acknowledgedPressureSetting = this.AltimeterPressureSetting;
            this.WarnUserOfPressureChange = false;
        }
        /// <summary>
        /// Adds 1000 ft per inHg of setting above 29.92 to the pressure altitude: 5000 ft at 30.12
        /// gives about 5200 ft, with the correction truncated toward zero. Returns Null without a
        /// valid setting or a valid pressure altitude.
        /// </summary>
        private Altitude ComputeIndicatedAltitude()
        {
            this.UpdateClosestMetarWithPressure();
            if (!this.IsAltimeterPressureSettingValid)
            {
                return Altitude.Null;
            }
            Altitude pressureAltitude = this.PressureAltitude;
            if (pressureAltitude.IsValid)
            {
                return Altitude.FromFeet(pressureAltitude.Feet + (int)((this.AltimeterPressureSetting - 29.92) * 1000.0));
            }
            return Altitude.Null;
        }
        private Time pressureAltitudeExpiry;
        private Altitude pressureAltitude = Altitude.Null;
        public Altitude PressureAltitude
        {
            get
            {
                if (this.pressureAltitude.IsValid && Time.ApplicationTime > this.pressureAltitudeExpiry)
                {
                    Log.Warn("Got invalid PressureAltitude {0}", new object[]
                    {
                        this.pressureAltitude
                    });
                    this.pressureAltitude = Altitude.Null;
                }
                return this.pressureAltitude;
            }
            set
            {
                // With suppression on, every incoming value is stored as Null.
                if (AppState.AppSettings.SuppressPressureAltitude)
                {
                    value = Altitude.Null;
                }
                bool wasNull = this.pressureAltitude.IsNull;
                this.pressureAltitude = value;
                if (value.IsValid)
                {
                    // A non-zero valid value refreshes the 20 s expiry. A zero arriving when the
                    // previous value was Null is stored as Null, while a zero following a valid
                    // value is kept but does not extend the expiry.
                    if (value.Feet != 0)
                    {
                        this.pressureAltitudeExpiry = Time.ApplicationTime + OwnshipReport.validityPeriod;
                    }
                    else if (wasNull)
                    {
                        this.pressureAltitude = Altitude.Null;
                    }
                }
                // Reading IndicatedAltitude here may recompute it from the value just stored.
                Altitude indicatedAltitude = this.IndicatedAltitude;
                // Indicated altitude is the preferred reference when traffic indicated altitudes
                // are shown. Otherwise the aircraft's own altitude is used, and with neither valid
                // the existing offset is left to expire.
                if (indicatedAltitude.IsValid && AppState.AppSettings.ShowTrafficIndicatedAltitudes)
                {
                    this.UpdateTrafficPAOffset(value, indicatedAltitude);
                    return;
                }
                Altitude ownshipAltitude = AppState.AircraftStatus.Altitude;
                if (ownshipAltitude.IsValid)
                {
                    this.UpdateTrafficPAOffset(value, ownshipAltitude);
                }
            }
        }
        private double acknowledgedPressureSetting;
        public bool IsAltimeterPressureSettingOverridden;
        public double AltimeterPressureSetting = 29.92;
        public Weather.Metar.Stub ClosestMetarWithPressure;
        public Weather.Metar.ParsedPressure ClosestMetarPressure;
        public bool IsClosestMetarPressureValid;
        public HeadingType HeadingType;
        private OwnshipReport.FixQualityENUM fixQuality = OwnshipReport.FixQualityENUM.unknown;
        public OwnshipReport.FixQualityENUM FixQuality
        {
            get
            {
                return this.fixQuality;
            }
        }
        public void SetFixQuality(OwnshipReport.FixQualityENUM newQuality, string reason)
        {
            // Does nothing when the quality is unchanged. Drops below fix are logged as warnings
            // and all other changes as info.
            if (this.fixQuality == newQuality)
            {
                return;
            }
            if (newQuality < OwnshipReport.FixQualityENUM.fix)
            {
                Log.Warn("FixQuality changing from {0} to {1} beceause {2}", new object[]
                {
                    this.fixQuality,
                    newQuality,
                    reason
                });
            }
            else
            {
                Log.Info("FixQuality changing from {0} to {1} beceause {2}", new object[]
                {
                    this.fixQuality,
                    newQuality,
                    reason
                });
            }
            this.fixQuality = newQuality;
        }
        /// <summary>
        /// Lifetime shared by altitude, pressure altitude and the traffic offset.
        /// </summary>
        private static Time validityPeriod = Time.FromSeconds(20);
        public Angle Heading;
        public ushort HorizontalVelocityKnots;
        public bool IsHorizontalVelocityAvailable;
        public Time DecodedTime;
        public OwnshipReport()
        {
        }
        public override string ToString()
        {
            // Reading Altitude here can clear an expired value.
            return "OwnshipReport - Location: " + this.Location + " Alt: " + this.Altitude + "}";
        }
        public virtual MessageType MessageType
        {
            get
            {
                return MessageType.OwnshipReport;
            }
        }
        /// <summary>
        /// The single shared instance. Both deserializers write into it and return it, so every
        /// caller gets the same object.
        /// </summary>
        public static OwnshipReport Current = new OwnshipReport();
        /// <summary>
        /// Reads a signed 16-bit altitude in 5-foot units from bytes 1 and 2 (0x07 0xD0 is 2000
        /// units, or 10000 ft). It is set through the Altitude setter, which may turn a zero into
        /// Null.
        /// </summary>
        public static OwnshipReport DeserializeGA(byte[] bytes)
        {
            short altitudeUnits = (short)((int)bytes[1] << 8 | (int)bytes[2]);
            OwnshipReport.Current.Altitude = Altitude.FromFeet(altitudeUnits * 5);
            return OwnshipReport.Current;
        }
        public static OwnshipReport Deserialize(byte[] bytes)
        {
            // Only the low two bits of byte 12 give the heading type, because its upper nibble
            // belongs to pressure altitude.
            HeadingType headingType = (HeadingType)((bytes[12] & 15) & 3);
            OwnshipReport.Current.DecodedTime = Time.ApplicationTime;
            uint rawLatitude = 0U;
            // Latitude is a 24-bit two's-complement value in bytes 5 to 7. When its top bit is
            // set, the upper byte is filled with ones so the int cast yields the negative count;
            // longitude below follows the same scheme.
            if ((bytes[5] & 128) == 128)
            {
                rawLatitude |= 4278190080U;
            }
            rawLatitude |= ((uint)bytes[5] << 16 | (uint)bytes[6] << 8 | (uint)bytes[7]);
            double latitude = Utilities.Geo.DegreesToRadians((int)rawLatitude * 2.1457672119140625E-05);
            uint rawLongitude = 0U;
            if ((bytes[8] & 128) == 128)
            {
                rawLongitude = 4278190080U;
            }
            rawLongitude |= ((uint)bytes[8] << 16 | (uint)bytes[9] << 8 | (uint)bytes[10]);
            double longitude = Utilities.Geo.DegreesToRadians((int)rawLongitude * 2.1457672119140625E-05);
            // A position inside this fixed box is treated as a bad readback. Fix quality drops to
            // nofix and the method returns with only DecodedTime updated.
            if (latitude < -0.7504915783575618 && latitude > -0.7592182246175333 && longitude < -0.7033676885537148 && longitude > -0.7138396640656808)
            {
                OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.nofix, "Ownship readback invalid");
                return OwnshipReport.Current;
            }
            OwnshipReport.Current.Location = Coordinate.FromRadians(latitude, longitude);
            OwnshipReport.Current.HeadingType = headingType;
            // Speed is 12 bits, made of all of byte 14 and the high nibble of byte 15; 4095 means
            // not available.
            OwnshipReport.Current.HorizontalVelocityKnots = (ushort)((int)bytes[14] << 4 | (int)bytes[15] >> 4);
            OwnshipReport.Current.IsHorizontalVelocityAvailable = (OwnshipReport.Current.HorizontalVelocityKnots != 4095);
            // Each count is 1.40625 degrees, so 64 gives 90 degrees and 128 gives 180.
            OwnshipReport.Current.Heading = Angle.FromDegrees((double)bytes[17] * 1.40625);
            // Pressure altitude is 12 bits from byte 11 and the high nibble of byte 12, in 25 ft
            // steps from -1000 ft: raw 440 gives 10000 ft, and 4095 means no data.
            short rawPressureAltitude = (short)((int)bytes[11] << 4 | (int)bytes[12] >> 4);
            if (rawPressureAltitude == 4095)
            {
                OwnshipReport.Current.PressureAltitude = Altitude.Null;
            }
            else
            {
                OwnshipReport.Current.PressureAltitude = Altitude.FromFeet((int)rawPressureAltitude * 25 - 1000);
            }
            return OwnshipReport.Current;
        }
        /// <summary>
        /// Numeric order matters, because SetFixQuality logs any value below fix as a degradation.
        /// </summary>
        public enum FixQualityENUM
        {
            unknown = 0,
            nofix = 1,
            fix = 2,
            waas = 3
        }
    }
}
