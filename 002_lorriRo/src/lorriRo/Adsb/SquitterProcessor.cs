/*
 * Decodes ADS-B extended squitter frames into live per-aircraft state: position from pairs of even
 * and odd CPR frames, barometric altitude, and velocity. ProcessTrafficMessage hands each frame to
 * UpdateTraffic, which finds or creates the AircraftInfo for the sender's 24-bit address and
 * routes by type code to the position or velocity decoder. Each decoder writes its results
 * straight into that shared AircraftInfo, which keeps the raw CPR halves and their timestamps
 * between calls. A position is only computed once both frame kinds are on record and neither has
 * aged past AircraftInfo's expiry window.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Adsb
{
	/// <summary>
	/// Processes ADS-B squitter data.
	/// </summary>
	public class SquitterProcessor
	{
		/// <summary>
		/// Shared instance. The constructor is public, so separately created processors each keep
		/// their own traffic table.
		/// </summary>
		public static readonly SquitterProcessor Instance = new SquitterProcessor();

		/// <summary>
		/// Aircraft keyed by their 24-bit address. Entries persist across calls so later frames can
		/// be combined with earlier ones, and nothing in this class removes them.
		/// </summary>
		Dictionary<int, AircraftInfo> traffic = new Dictionary<int, AircraftInfo>();


		public SquitterProcessor()
		{
		}
		/// <summary>
		/// Joins bytes 2 to 4 big-endian, e.g. 0x4B, 0xA8, 0x5C gives 0x4BA85C.
		/// </summary>
		static int GetAircraftAddress(byte[] data)
        {
			return (data[2] << 16) + (data[3] << 8) + data[4];
        }
		/// <summary>
		/// Returns the updated aircraft, or null when the frame is null or shorter than 12 bytes.
		/// </summary>
		public AircraftInfo ProcessTrafficMessage(byte[] msgData)
		{
			return UpdateTraffic(msgData);
		}

        #region Position decoding

        /// <summary>
        /// Number of longitude zones for the given latitude (1-59)
        /// </summary>
        int CprNL(double dlat)
        {
            int j, ni;

            // The zone count is symmetric about the equator, so only the magnitude is looked up.
            if (dlat < 0)
                dlat = -dlat;

            // Each threshold is a latitude where the zone count drops by one, from 59 near the
            // equator to 1 near the poles. For example, 45.0 lies between 44.19454951 and
            // 45.54626723, giving 42.
            if (dlat >= 0 && dlat < 10.4704713) j = 59;
            else if (dlat >= 10.4704713 && dlat < 14.82817437) j = 58;
            else if (dlat >= 14.82817437 && dlat < 18.18626357) j = 57;
            else if (dlat >= 18.18626357 && dlat < 21.02939493) j = 56;
            else if (dlat >= 21.02939493 && dlat < 23.54504487) j = 55;
            else if (dlat >= 23.54504487 && dlat < 25.82924707) j = 54;
            else if (dlat >= 25.82924707 && dlat < 27.9389871) j = 53;
            else if (dlat >= 27.9389871 && dlat < 29.91135686) j = 52;
            else if (dlat >= 29.91135686 && dlat < 31.77209708) j = 51;
            else if (dlat >= 31.77209708 && dlat < 33.53993436) j = 50;
            else if (dlat >= 33.53993436 && dlat < 35.22899598) j = 49;
            else if (dlat >= 35.22899598 && dlat < 36.85025108) j = 48;
            else if (dlat >= 36.85025108 && dlat < 38.41241892) j = 47;
            else if (dlat >= 38.41241892 && dlat < 39.92256684) j = 46;
            else if (dlat >= 39.92256684 && dlat < 41.38651832) j = 45;
            else if (dlat >= 41.38651832 && dlat < 42.80914012) j = 44;
            else if (dlat >= 42.80914012 && dlat < 44.19454951) j = 43;
            else if (dlat >= 44.19454951 && dlat < 45.54626723) j = 42;
            else if (dlat >= 45.54626723 && dlat < 46.86733252) j = 41;
            else if (dlat >= 46.86733252 && dlat < 48.16039128) j = 40;
            else if (dlat >= 48.16039128 && dlat < 49.42776439) j = 39;
            else if (dlat >= 49.42776439 && dlat < 50.67150166) j = 38;
            else if (dlat >= 50.67150166 && dlat < 51.89342469) j = 37;
            else if (dlat >= 51.89342469 && dlat < 53.09516153) j = 36;
            else if (dlat >= 53.09516153 && dlat < 54.27817472) j = 35;
            else if (dlat >= 54.27817472 && dlat < 55.44378444) j = 34;
            else if (dlat >= 55.44378444 && dlat < 56.59318756) j = 33;
            else if (dlat >= 56.59318756 && dlat < 57.72747354) j = 32;
            else if (dlat >= 57.72747354 && dlat < 58.84763776) j = 31;
            else if (dlat >= 58.84763776 && dlat < 59.95459277) j = 30;
            else if (dlat >= 59.95459277 && dlat < 61.04917774) j = 29;
            else if (dlat >= 61.04917774 && dlat < 62.13216659) j = 28;
            else if (dlat >= 62.13216659 && dlat < 63.20427479) j = 27;
            else if (dlat >= 63.20427479 && dlat < 64.26616523) j = 26;
            else if (dlat >= 64.26616523 && dlat < 65.3184531) j = 25;
            else if (dlat >= 65.3184531 && dlat < 66.36171008) j = 24;
            else if (dlat >= 66.36171008 && dlat < 67.39646774) j = 23;
            else if (dlat >= 67.39646774 && dlat < 68.42322022) j = 22;
            else if (dlat >= 68.42322022 && dlat < 69.44242631) j = 21;
            else if (dlat >= 69.44242631 && dlat < 70.45451075) j = 20;
            else if (dlat >= 70.45451075 && dlat < 71.45986473) j = 19;
            else if (dlat >= 71.45986473 && dlat < 72.45884545) j = 18;
            else if (dlat >= 72.45884545 && dlat < 73.45177442) j = 17;
            else if (dlat >= 73.45177442 && dlat < 74.43893416) j = 16;
            else if (dlat >= 74.43893416 && dlat < 75.42056257) j = 15;
            else if (dlat >= 75.42056257 && dlat < 76.39684391) j = 14;
            else if (dlat >= 76.39684391 && dlat < 77.36789461) j = 13;
            else if (dlat >= 77.36789461 && dlat < 78.33374083) j = 12;
            else if (dlat >= 78.33374083 && dlat < 79.29428225) j = 11;
            else if (dlat >= 79.29428225 && dlat < 80.24923213) j = 10;
            else if (dlat >= 80.24923213 && dlat < 81.19801349) j = 9;
            else if (dlat >= 81.19801349 && dlat < 82.13956981) j = 8;
            else if (dlat >= 82.13956981 && dlat < 83.07199445) j = 7;
            else if (dlat >= 83.07199445 && dlat < 83.99173563) j = 6;
            else if (dlat >= 83.99173563 && dlat < 84.89166191) j = 5;
            else if (dlat >= 84.89166191 && dlat < 85.75541621) j = 4;
            else if (dlat >= 85.75541621 && dlat < 86.53536998) j = 3;
            else if (dlat >= 86.53536998 && dlat < 87) j = 2;
            else j = 1;
            ni = j;

            return ni;
        }

        /// <summary>
        /// Remainder that is shifted into range for a negative dividend, e.g. Modulo(-3, 5): -3 % 5
        /// is -3, plus 5 gives 2.
        /// </summary>
        static int Modulo(int a, int b)
        {
            int r = a % b;
            if (a < 0)
                r += b;
            return r;

        }
        /// <summary>
        /// The latitude formulas give southern latitudes as values above 270, so anything beyond 90
        /// is shifted down by 360.
        /// </summary>
        double WrapLatitude(double a)
        {
            double angle = a;
            if (angle > 90) return angle - 360.0;
            if (angle < -90) return angle + 360;
            return angle;
        }
        #endregion

        /// <summary>
        /// A sender's entry is created before the type code is checked, so frames with unhandled
        /// type codes still register the aircraft and return it unchanged.
        /// </summary>
        AircraftInfo UpdateTraffic(byte[] data)
        {
            // Position frames are read up to byte 11
            if (data == null || data.Length < 12)
                return null;

            int senderAddress = GetAircraftAddress(data);
            // An existing entry is reused so that the even and odd halves of a position accumulate
            // on the same object.
            if (!traffic.TryGetValue(senderAddress, out var squitter))
            {
                squitter = new AircraftInfo(senderAddress);
                traffic.Add(senderAddress, squitter);
            }

            //Type code
            int tc = data[5] >> 3;

            // Check if message type squitter data:
            switch (tc)
            {
                // Type codes 0, 9 to 18 and 20 to 22 share the airborne position layout. The type
                // code is the top five bits of byte 5, e.g. 0x58 gives 11.
                case 0:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18:
                case 20:
                case 21:
                case 22:
                    UpdateTraffic_Squitter(squitter, data);
                    break;
                // Type code 19 carries velocity, e.g. byte 5 of 0x99 gives type 19 with subtype 1.
                case 19:
                    UpdateTraffic_VelocityData(squitter, data);
                    break;
            }
            return squitter;
        }

        /// <summary>
        /// Subtypes 1 and 2 carry east-west and north-south ground speed components. Subtypes 3 and
        /// 4 carry heading and a speed magnitude. Vertical rate is decoded for every handled
        /// subtype.
        /// </summary>
        void UpdateTraffic_VelocityData(AircraftInfo squitter, byte[] data)
        {
            int subType;
            // The subtype is the low three bits of byte 5.
            subType = data[5] & 7;

            int airspeed = 0;

            double heading = 0;

            switch (subType)
            {
                case 1:
                case 2:
                    int directionEastWest_Sign; //1=west, 0=east
                    directionEastWest_Sign = (data[6] & 4) >> 2;

                    int directionNorthSouth_Sign; //1=south, 0=north
                    directionNorthSouth_Sign = (data[8] & 128) >> 7;

                    // Ten-bit component from the low two bits of byte 6 and all of byte 7. The
                    // stored value is one above the speed, so zero means no data.
                    int directionEastWest = ((data[6] & 3) << 8) | data[7];
                    // Subtype 2 uses four times the resolution. Raw 10 becomes 9 * 4 + 1 = 37,
                    // which then becomes 36 after the offset is removed below.
                    if ((subType == 2) && (directionEastWest > 0))
                    {
                        directionEastWest = (directionEastWest - 1) * 4 + 1;
                    }
                    if (directionEastWest_Sign == 1)
                    {
                        // A set sign bit makes the component negative, e.g. raw 10 westward gives
                        // -9.
                        directionEastWest = -(directionEastWest - 1);
                    }
                    else
                    {
                        directionEastWest = directionEastWest - 1;
                    }

                    int velNS_Mag;
                    // North-south magnitude from the low seven bits of byte 8 and the top three
                    // bits of byte 9. It is scaled and signed the same way as the east-west
                    // component.
                    velNS_Mag = ((data[8] & 127) << 3) | ((data[9] & 224) >> 5);
                    if ((subType == 2) && (velNS_Mag > 0))
                    {
                        velNS_Mag = (velNS_Mag - 1) * 4 + 1;
                    }
                    if (directionNorthSouth_Sign == 1)
                    {
                        velNS_Mag = -(velNS_Mag - 1);
                    }
                    else
                    {
                        velNS_Mag = velNS_Mag - 1;
                    }

                    // magnitude of Y and X axis velocity vector 
                    airspeed = (int)Math.Sqrt((directionEastWest * directionEastWest) + (velNS_Mag * velNS_Mag));
                    // Atan2 takes east-west as the first argument, so the angle is measured from
                    // north toward east. Components of 3 and 4 give an airspeed of 5.
                    heading = Math.Atan2((directionEastWest), (velNS_Mag)) * 57.2975;

                    break;
                case 3:
                case 4:
                    // magnitude of heading vector
                    airspeed = ((data[8] & 127) << 3) | ((data[9] & 224) >> 5);
                    // Subtype 4 is scaled by four like subtype 2. The heading below maps 10 bits
                    // onto a full circle, so raw 256 gives 90.0.
                    if ((subType == 4) && (airspeed > 0))
                    {
                        airspeed = (airspeed - 1) * 4 + 1;
                    }
                    // Heading
                    heading = (((data[6] & 3) << 8) | data[7]) * 360.0 / 1024.0;

                    break;
                // Subtype 0 and subtypes 5 to 7 are only logged. Returning here leaves the
                // velocity timestamp and the stored values untouched.
                default:
                    Log.WriteConsole("Unknown velocity type {0}?! Shouldn't happen!", subType);
                    return;
            }

            int vrSignBit = (data[9] & 8) >> 3;
            // Nine-bit rate from the low three bits of byte 9 and the top six bits of byte 10. The
            // sign is bit 3 of byte 9.
            int vrMagnitude = ((data[9] & 7) << 6) | ((data[10] & 252) >> 2);
            vrMagnitude -= 1;
            if (vrSignBit == 1)
                vrMagnitude = -vrMagnitude;
            
            squitter.OnVelocityUpdate();


            squitter.Airspeed = airspeed;
            squitter.Heading = heading;

            // For example, a raw rate of 3 becomes 2 after the offset, Math.Round(2.56) gives 3,
            // and 3 * 50 gives 150.
            int verticalSpeed = (int)(Math.Round(vrMagnitude * 1.28d) * 50);
            squitter.VerticalSpeed = verticalSpeed;

        }

		/// <summary>
		/// Stores the raw CPR half from this frame, then combines it with the latest half of the
		/// other kind to decode latitude and longitude. Altitude is only written once a position
		/// has been decoded.
		/// </summary>
		void UpdateTraffic_Squitter(AircraftInfo squitter, byte[] data)
		{
			// 12 bit altitude code
			int altitude = (data[6] << 4) + ((data[7] & 0b11110000) >> 4);

			// CPR format: 0 = even frame, 1 = odd frame
			int oddFrame = (data[7] & 0b100) >> 2;

			// Raw 17 bit latitude/longitude (Encoded CPR format)
			int latchLAT = ((data[7] & 3) << 15) | (data[8] << 7) | (data[9] >> 1);
			// Seventeen-bit longitude from the low bit of byte 9 and all of bytes 10 and 11.
			// Latitude takes the low two bits of byte 7, byte 8 and the top seven bits of byte 9.
			int latwLONG18 = ((data[9] & 1) << 16) | (data[10] << 8) | data[11];

			// Bit 2 of byte 7 selects which half is overwritten. Each half is stamped through the
			// On…Update calls, which also clear a stale timestamp for the other half.
			if (oddFrame == 0)
			{
				squitter.OnEvenPositionUpdate();
				squitter.Latitude_Even = latchLAT;
				squitter.Longitude_Even = latwLONG18;
			}
			else
			{
				squitter.OnOddPositionUpdate();
				squitter.Latitude_Odd = latchLAT;
				squitter.Longitude_Odd = latwLONG18;
			}
			// True when either half is missing or older than the expiry window, so a single frame,
			// or a pair whose halves are far apart in time, is never decoded.
			if (squitter.IsExpired)
				return;

			#region Position decoding
			// Decode latitude
			long cprLatitudeInt = (59L * squitter.Latitude_Even - 60L * squitter.Latitude_Odd);
			// The latitude zone index is computed from both raw latitudes, with 0.5 added before
			// flooring so the value rounds to the nearest integer.
			int j = (int)Math.Floor((cprLatitudeInt / Math.Pow(2, 17)) + 0.5);

			double rLat0, rLat1;
			// The even and odd latitudes use 60 and 59 zones respectively.
			rLat0 = WrapLatitude((360.0 / 60) * (j % 60 + squitter.Latitude_Even / Math.Pow(2, 17)));
			rLat1 = WrapLatitude(6.101694 * (j % 59 + squitter.Latitude_Odd / Math.Pow(2, 17)));

			// Either candidate being outside the valid range after wrapping aborts the decode,
			// leaving the previous position in place.
			if (Math.Abs(rLat0) > 90.0)
			{
				return;
			}
			if (Math.Abs(rLat1) > 90.0)
			{
				return;
			}

			int nlEven = CprNL(rLat0);
			int nlOdd = CprNL(rLat1);
			// If the two latitudes fall in different longitude-zone counts, the pair straddles a
			// boundary and cannot be combined. The frame is skipped until a new matching pair
			// arrives.
			if (nlEven != nlOdd) return; //latitude zone same check

			double latitude, dLon;
			latitude = oddFrame != 0 ? rLat1 : rLat0; //input lat_o or lat_e depends on flags
			// The odd frame uses one fewer longitude zone. The clamp keeps the divisor at least 1
			// near the poles.
			int i = oddFrame != 0 ? nlOdd - 1 : nlEven;
			if (i < 1) i = 1;
			dLon = 360.0 / (double)i;

			int bigM;
			bigM = oddFrame == 1 ? nlOdd : nlEven;

			// Longitude zone index from both raw longitudes, rounded to the nearest integer like
			// the latitude index.
			int m = (int)Math.Floor(((squitter.Longitude_Even * (bigM - 1)) - (squitter.Longitude_Odd * bigM)) / Math.Pow(2, 17) + 0.5);
			int latwLONG = oddFrame == 1 ? (int)squitter.Longitude_Odd : (int)squitter.Longitude_Even;

			double longi;
			// The zone index is reduced with Modulo so that a negative m still selects a zone from
			// 0 to i - 1.
			longi = dLon * (Modulo(m, i) + latwLONG / Math.Pow(2, 17));

			// Longitudes come out from 0 to 360. Values beyond 180 are moved to the western range.
			if (longi > 180)
			{
				longi -= 360;
			}

			// The previous fix is kept before being overwritten, so consumers can compare
			// successive positions.
			squitter.LatitudeOld = squitter.Latitude;
			squitter.LongitudeOld = squitter.Longitude;
			squitter.Longitude = longi;
			squitter.Latitude = latitude;

			#endregion

			// Remove the Q bit from the altitude code
			int encodedAltitude = ((altitude & 0b111111100000) >> 1) + (altitude & 0b1111);

			// Bit 4 is the Q bit. For example, raw 0b101100011000 drops that bit to give 1416, and
			// 25 * 1416 - 1000 gives 34400 ft.
			if ((altitude & 0b10000) != 0)
			{
				// Altitude in 25 ft intervals:
				squitter.Altitude = 25 * encodedAltitude - 1000;
			}
			else
			{
				// Altitude in 100 ft intervals (Gillham code) is not decoded
				squitter.Altitude = null;
			}
		}


        #region traffic classes

        /// <summary>
        /// Represents all known information about an aircraft
        /// </summary>
        public class AircraftInfo
        {
            /// <summary>
            /// The aircraft's 24-bit address, as read by GetAircraftAddress.
            /// </summary>
            public int ID { get; private set; }

            /// <summary>
            /// last update time for position information (odd frames)
            /// </summary>
            public Time LastOddPositionUpdateTime = Time.Null;
            /// <summary>
            /// last update time for position information (even frames)
            /// </summary>
            public Time LastEvenPositionUpdateTime = Time.Null;
            /// <summary>
            /// last update time of the velocity information
            /// </summary>
            public Time LastVelocityUpdateTime = Time.Null;

            // Raw latitude/longitude from the frame (Encoded CPR format)!
            public long Latitude_Even;
            /// <summary>
            /// The raw halves stay in these fields after their timestamps expire. Only the
            /// timestamps decide whether they may be combined.
            /// </summary>
            public long Longitude_Even;
            public long Latitude_Odd;
            public long Longitude_Odd;
            /// <summary>
            /// Latitude of the object in decimal degrees
            /// </summary>
            public double Latitude;
            /// <summary>
            /// Longitude of the object in decimal degrees
            /// </summary>
            public double Longitude;
            /// <summary>
            /// Altitude in feets
            /// </summary>
            public int? Altitude;
            /// <summary>
            /// Airspeed knots
            /// </summary>
            public int Airspeed;
            /// <summary>
            /// Heading degrees
            /// </summary>
            public double Heading;
            /// <summary>
            /// Vertical Speed (feets per minute)
            /// </summary>
            public int VerticalSpeed;
            /// <summary>
            /// Previous latitude in decimal degrees
            /// </summary>
            public double LatitudeOld;
            /// <summary>
            /// Previous longitude in decimal degrees
            /// </summary>
            public double LongitudeOld;
            /// <summary>
            /// Reads the address from bytes 2 to 4 of a frame, through the outer class's static
            /// helper.
            /// </summary>
            public AircraftInfo(byte[] data)
            {
                ID = GetAircraftAddress(data);
            }
            public AircraftInfo(int id) { ID = id; }
            /// <summary>
            /// Reading IsValid here runs CheckExpiration, which can clear stale timestamps as a
            /// side effect.
            /// </summary>
            public override string ToString()
            {
                return "Aircraft #" + ID + "\r\nLat: " + Latitude + ", Long: " + Longitude + "\r\nSpeed (A/G): " + Airspeed + "\r\nHeading: " + Heading + ", VS: " + VerticalSpeed + ", Valid: " + IsValid.ToString() + "\r\n";
            }
            /// <summary>
            /// The cutoff is 300 seconds before the current application time. Updates older than
            /// that count as expired.
            /// </summary>
            static Time CreateTimeLimit()
            {
                return Time.ApplicationTime - Time.FromSeconds(300);
            }
            public bool IsValid { get { return !CheckExpiration(); } }
            public bool IsExpired { get { return CheckExpiration(); } }
            /// <summary>
            /// Both halves are checked without short-circuiting, so each stale or missing timestamp
            /// is reset to Time.Null. The result is true if at least one half is unusable.
            /// </summary>
            public bool CheckExpiration()
            {
                Time timeLimit = CreateTimeLimit();
                bool result = false;
                if (LastOddPositionUpdateTime.IsNull || LastOddPositionUpdateTime < timeLimit)
                {
                    LastOddPositionUpdateTime = Time.Null;
                    result = true;
                }
                if (LastEvenPositionUpdateTime.IsNull || LastEvenPositionUpdateTime < timeLimit)
                {
                    LastEvenPositionUpdateTime = Time.Null;
                    result = true;
                }
                return result;
            }
            /// <summary>
            /// Expiry is checked before stamping so that an old even timestamp is cleared, and a
            /// fresh odd frame cannot pair with it.
            /// </summary>
            public void OnOddPositionUpdate()
            {
                CheckExpiration();
                LastOddPositionUpdateTime = Time.ApplicationTime;
            }
            public void OnEvenPositionUpdate()
            {
                CheckExpiration();
                LastEvenPositionUpdateTime = Time.ApplicationTime;
            }
            /// <summary>
            /// The velocity timestamp is not part of the expiry check.
            /// </summary>
            public void OnVelocityUpdate()
            {
                LastVelocityUpdateTime = Time.ApplicationTime;
            }
        }
        #endregion
    }
}
