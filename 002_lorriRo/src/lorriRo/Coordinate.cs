/*
 * Stores a geographic point as two Coordinate1 values whose integer BaseUnits drive equality,
 * hashing, arithmetic, the distance estimates and most serialization; radians and degrees appear
 * only where values are converted in or out. Factory methods build points from base units,
 * degrees, radians or strings, and the string parsers log failures and return Null, the all-zero
 * point that IsNull also reports for a real 0,0 position. Each stored form has its own reader:
 * Int32 base-unit pairs, radian doubles, comma text and the pipe-separated XML attribute. A value
 * must be read back by the reader matching the writer. The nested CoarseCoordinate and CoarseArea
 * round points to steps of 2^15 base units held in shorts, for compact storage and quick distance
 * and containment tests.
 */
using guid = System.UInt16;
using metaid = System.UInt16;
using System;
using System.IO;
using static lorriRo.Utilities;
using IndexList = System.UInt16;
using OptionsIndex = System.String;
using static lorriRo.MathUtil;
using System.Linq;
using System.Xml.Serialization;

namespace lorriRo
{
    /// <summary>
    /// Represents a latitude and longitude.
    /// </summary>
    [Serializable]
    public partial struct Coordinate : IBinSerializable
    {
        /// <summary>
        /// The number of bytes contained in the structure.
        /// </summary>
        public const int ByteSize = sizeof(int) + sizeof(int);
        /// <summary>
        /// SerializedByteSize and ByteSize both come to 8, the size of the two Int32 values written
        /// by SerializeBaseUnits and read by FromDeserialization. BinSerialize writes two doubles
        /// (16 bytes), so these constants do not describe that form.
        /// </summary>
        public const int SerializedByteSize = 8;
        /// <summary>
        /// Gets a Coordinate structure containing uninitialized (zero) values.
        /// </summary>
        public static readonly Coordinate Null;

        /// <summary>
        /// Latitude and Longitude are left out of XML and travel through the BaseUnitsLtLg
        /// attribute instead, so an XML round trip keeps the exact integer base units.
        /// </summary>
        [XmlIgnore]
        public Coordinate1 Latitude;
        [XmlIgnore]
        public Coordinate1 Longitude;

        /// <summary>
        /// IsValid is the exact negation of IsNull: one non-zero axis is enough, so a point on the
        /// equator with a non-zero longitude is valid.
        /// </summary>
        public bool IsValid
        {
            get { return Latitude.BaseUnits != 0 || Longitude.BaseUnits != 0; }
        }

        public bool IsNull
        {
            get { return Latitude.BaseUnits == 0 && Longitude.BaseUnits == 0; }
        }

        [XmlAttribute("LtLgUnits")]
        public string BaseUnitsLtLg
        {
            // Produces text such as "123|-456". The setter below splits on the same pipe and
            // expects latitude first.
            get { return Latitude.BaseUnits + "|" + Longitude.BaseUnits; }
            set
            {
                // A malformed value is logged as a warning, not thrown, so XML reading continues.
                // Latitude is assigned before the second field is read, so an input like "123"
                // updates Latitude and leaves Longitude unchanged when fields[1] is out of range.
                try
                {
                    var fields = value.Split('|');
                    Latitude = Coordinate1.FromBaseUnits(int.Parse(fields[0]));
                    Longitude = Coordinate1.FromBaseUnits(int.Parse(fields[1]));
                }
                catch (Exception ex)
                {
                    Log.Warn("Coordinate untargeted in BaseUnitsLtLg", new object[] { value, ex });
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Coordinate"/> structure.
        /// </summary>
        /// <param name="latitude">The latitude.</param>
        /// <param name="longitude">The longitude.</param>
        public Coordinate(Coordinate1 latitude, Coordinate1 longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        public override string ToString()
        {
            return String.Concat("[", Latitude.ToString(), ", ", Longitude.ToString(), "]");
        }

        /// <summary>
        /// This is a square test, not a circle: each axis difference must lie within -maxBU..maxBU
        /// inclusive. With maxBU 100, a latitude difference of -100 passes, while 101 returns false
        /// before longitude is checked. Longitude is compared directly, without the
        /// shortest-difference handling used in Lerp.
        /// </summary>
        public bool IsNearTo(Coordinate otherPoint, int maxBU)
        {
            int latBUs = otherPoint.Latitude.BaseUnits - Latitude.BaseUnits;
            if (latBUs > maxBU || latBUs < -maxBU)
                return false; //latitude is too different.
            int llBUs = otherPoint.Longitude.BaseUnits - Longitude.BaseUnits;
            if (llBUs > maxBU || llBUs < -maxBU)
                return false; //longitude is too different.
            return true;
        }

        public Distance FindDistance(Coordinate otherPoint)
        {
            return Geo.FindDistance(this, otherPoint, true);
        }


        /// <summary>
        /// Squared Euclidean distance in base units, which ranks nearness without a square root.
        /// Each difference is widened to long before squaring, so a square above int.MaxValue does
        /// not wrap. Longitude is not taken the short way around.
        /// </summary>
        public long FindDeltaSquared(Coordinate to)
        {
            long latD = to.Latitude.BaseUnits - Latitude.BaseUnits;
            long lngD = to.Longitude.BaseUnits - Longitude.BaseUnits;
            return latD * latD + lngD * lngD;
        }

        /// <summary>
        /// Dropping the low 7 bits groups points into cells of 128 base units per axis, so nearby
        /// points share an ID. The arithmetic shift floors negatives: 300 gives 2 and -300 gives
        /// -3, so 0 and -1 fall in different cells.
        /// </summary>
        public string GetUniqueID()
        {
            return (Latitude.BaseUnits >> 7).ToString() + "." + (Longitude.BaseUnits >> 7).ToString();
        }


        /// <summary>
        /// Averages each axis with integer division, which truncates toward zero: latitudes 3 and 6
        /// give 4. Longitudes are averaged directly, not through the shortest difference.
        /// </summary>
        public static Coordinate FindMidPoint(Coordinate coord1, Coordinate coord2)
        {
            var latBUs = (coord1.Latitude.BaseUnits + coord2.Latitude.BaseUnits) / 2;
            var lngBUs = (coord1.Longitude.BaseUnits + coord2.Longitude.BaseUnits) / 2;
            return FromBaseUnits(latBUs, lngBUs);
        }

        public static void GetArcDistanceTo(Coordinate coord1, Coordinate coord2, out Distance latitudeDistance, out Distance longitudeDistance)
        {
            // The longitude difference is taken the short way around, so points on either side of
            // the wrap give a small difference. It feeds both the east-west distance and the
            // midpoint offset below.
            var shortestLongtDiff = Coordinate1.FindShortestLongitudeDifference(coord1.Longitude, coord2.Longitude);
            // Unlike the other factories here, this uses FromBaseUnits_DontNormalize and flips the
            // sign itself on the next lines, so only the magnitude of the latitude difference is
            // used below.
            var absDeltaLat = Coordinate1.FromBaseUnits_DontNormalize(coord2.Latitude.BaseUnits - coord1.Latitude.BaseUnits);
            if (absDeltaLat.BaseUnits < 0)
                absDeltaLat.BaseUnits *= -1;
            // Shifting by 10 before the multiply keeps the int product smaller, and the final
            // shift by 5 gives an overall scale of 6087/2^15 with truncation. For example, 1048576
            // base units becomes 1024, then 6233088, then 194784 feet. Any difference under 1024
            // base units gives 0.
            var latitudeFeet = (6087 * (absDeltaLat.BaseUnits >> 10)) >> 5;

            latitudeDistance = Distance.FromFeet(latitudeFeet);
            // This is half the latitude and longitude difference. Adding it to coord1 gives the
            // latitude near the middle of the leg, whose cosine scales the east-west distance. The
            // latitude half keeps its sign, so it moves toward coord2.
            var midOffset = FromBaseUnits((coord2.Latitude.BaseUnits - coord1.Latitude.BaseUnits) >> 1, shortestLongtDiff.BaseUnits >> 1);
            var cosLat = MathUtil.TrigMath.CosOf((coord1 + midOffset).Latitude);
            // The shortest longitude difference in radians times the earth radius is an arc along
            // the equator. Multiplying by the cosine of the mid-leg latitude shrinks that arc for
            // points farther from the equator.
            longitudeDistance = Distance.FromMeters(shortestLongtDiff.Radians * RadiusOfEarthInMeters * cosLat);
        }

        /// <summary>
        /// Finds the arcdistance to.
        /// Not guaranteed to work between two points > 60° apart in either latitude or longitude.
        /// </summary>
        /// <param name="coord1">The coord1.</param>
        /// <param name="coord2">The coord2.</param>
        /// <returns></returns>
        public static Distance FindDistanceTo(Coordinate coord1, Coordinate coord2)
        {
            // Haversine form: half of each signed difference feeds the sines (the arithmetic shift
            // floors odd values), and a = sin²(Δlat/2) + cos φ2 cos φ1 sin²(Δlon/2). Despite their
            // names, cosLat and cosLong are the cosines of coord2's and coord1's latitudes.
            // Longitudes are subtracted directly, coord1 minus coord2.
            var latitudeBUs = Coordinate1.FromBaseUnits((coord1.Latitude.BaseUnits - coord2.Latitude.BaseUnits) >> 1); //  Latitude difference
            var longitudeBUs = Coordinate1.FromBaseUnits((coord1.Longitude.BaseUnits - coord2.Longitude.BaseUnits) >> 1); //  Longitude difference
            var sinDLat = MathUtil.TrigMath.SinOf(latitudeBUs);
            var sinDLong = MathUtil.TrigMath.SinOf(longitudeBUs);
            var cosLat = MathUtil.TrigMath.CosOf(coord2.Latitude);
            var cosLong = MathUtil.TrigMath.CosOf(coord1.Latitude);
            var a = sinDLat * sinDLat + cosLat * cosLong * sinDLong * sinDLong;
            // Math.Asin(Math.Sqrt(a)) is half the central angle in radians, and the constant
            // scales it straight into the nautical-mile value passed to FromNauticalMiles.
            var result = 6875.493541569878 * Math.Asin(Math.Sqrt(a));
            return Distance.FromNauticalMiles(result);
        }

        public const int RadiusOfEarthInMeters = 6378100;
        public const double RadiusOfEarthInFeet = 20925524.96619;
        #region IBinSerializable Members

        /// <summary>
        /// Delegates to each axis' Normalize and mutates this instance. Because Coordinate is a
        /// struct, calling it on a copy, such as a property result, leaves the original unchanged.
        /// </summary>
        public void Normalize()
        {
            Latitude.Normalize();
            Longitude.Normalize();
        }

        /// <summary>
        /// Compares only BaseUnits, the same rule as == and GetHashCode, so points equal here also
        /// hash alike.
        /// </summary>
        public bool IsEqualTo(Coordinate other)
        {
            return Latitude.BaseUnits == other.Latitude.BaseUnits && Longitude.BaseUnits == other.Longitude.BaseUnits;
        }


        /// <summary>
        /// Every base-unit result here goes through Coordinate1.FromBaseUnits, so whatever range
        /// handling it applies also reaches +, -, FindMidPoint and Lerp.
        /// </summary>
        public static Coordinate FromBaseUnits(int ltBaseUnits, int lgBaseUnits)
        {
            return new Coordinate(Coordinate1.FromBaseUnits(ltBaseUnits), Coordinate1.FromBaseUnits(lgBaseUnits));
        }

        public static Coordinate FromDegrees(double latitudeDegrees, double longitudeDegrees)
        {
            var latitude = Coordinate1.FromDegrees(latitudeDegrees);
            var longitude = Coordinate1.FromDegrees(longitudeDegrees);
            return new Coordinate(latitude, longitude);
        }

        public static Coordinate FromDegrees(int latitudeDegrees, int longitudeDegrees)
        {
            var latitude = Coordinate1.FromDegrees(latitudeDegrees);
            var longitude = Coordinate1.FromDegrees(longitudeDegrees);
            return new Coordinate(latitude, longitude);
        }

        public static Coordinate FromRadians(double latitudeR, double longitudeR)
        {
            var latitude = Coordinate1.FromRadians(latitudeR);
            var longitude = Coordinate1.FromRadians(longitudeR);
            return new Coordinate(latitude, longitude);
        }

        internal static Coordinate FromRadiansValues(double latitudeR, double longitudeR)
        {
            var latitude = Coordinate1.FromRadians(latitudeR);
            var longitude = Coordinate1.FromRadians(longitudeR);
            return new Coordinate(latitude, longitude);
        }

        /// <summary>
        /// Expects "lat,lon" in radians, parsed with AppState.AppCulture. GetUpperBound(0) != 1
        /// rejects anything other than exactly two comma-separated fields, so "0.6,-1.7,0" is
        /// logged and returns Null.
        /// </summary>
        public static Coordinate FromRadiansString(string latLonRadiansStr)
        {
            var fields = latLonRadiansStr.Split(',');
            if (fields.GetUpperBound(0) != 1)
            {
                Log.Error("Unable to parse Radian Coordinate ['lat, lon'|'lat,lon']", new object[] { latLonRadiansStr });
                return Null;
            }
            try
            {
                var lat = Double.Parse(fields[0], AppState.AppCulture);
                var lon = Double.Parse(fields[1], AppState.AppCulture);
                // Any positive longitude is moved down one full turn, so results are at or below
                // zero: 1.0 becomes about -5.283. Zero and negative values pass through unchanged.
                if (lon > 0.0)
                    lon -= 2.0 * Math.PI;
                return FromRadians(lat, lon);
            }
            catch (Exception ex)
            {
                // Parse errors are logged and answered with Null, which callers cannot tell apart
                // from a real 0,0 point except through the log.
                Log.Error("Unable to parse Coordinate", new object[] { latLonRadiansStr, ex });
                return Coordinate.Null;
            }
        }

        /// <summary>
        /// Latitude moves linearly, and longitude follows the shortest difference, so interpolating
        /// across the wrap goes the short way. Math.Round uses banker's rounding by default: a
        /// scaled difference of 1.5 becomes 2, and 2.5 also becomes 2. An amount outside 0..1
        /// extrapolates.
        /// </summary>
        public static Coordinate Lerp(Coordinate start, Coordinate end, double amount)
        {
            var latDiff = (int) Math.Round((double) (end.Latitude.BaseUnits - start.Latitude.BaseUnits)*amount);
            var lonDiff = (int) Math.Round(Coordinate1.FindShortestLongitudeBaseUnitDifference(start.Longitude, end.Longitude)*amount);

            return FromBaseUnits(start.Latitude.BaseUnits + latDiff, start.Longitude.BaseUnits + lonDiff);
        }


        /// <summary>
        /// Reads the 8-byte form written by SerializeBaseUnits, latitude first. It cannot read
        /// BinSerialize output, which stores doubles.
        /// </summary>
        public static Coordinate FromDeserialization(BinaryReader reader)
        {
            var latitude = Coordinate1.FromBaseUnits(reader.ReadInt32());
            var longitude = Coordinate1.FromBaseUnits(reader.ReadInt32());

            return new Coordinate(latitude, longitude);
        }

        /// <summary>
        /// Comma-separated counterpart of BaseUnitsLtLg, read back by FromSerializedString.
        /// </summary>
        public string ToSerializedString()
        {
            return Latitude.BaseUnits + "," + Longitude.BaseUnits;
        }

        /// <summary>
        /// Too few fields or non-integer text end in the catch, where the error is logged and Null
        /// returned. Fields after the second are ignored, so "1,2,3" parses as 1,2.
        /// </summary>
        public static Coordinate FromSerializedString(string data)
        {
            try
            {
                var fields = data.Split(',');
                var latitudeBU = Int32.Parse(fields[0]);
                var longitudeBu = Int32.Parse(fields[1]);

                return new Coordinate(Coordinate1.FromBaseUnits(latitudeBU), Coordinate1.FromBaseUnits(longitudeBu));
            }
            catch (Exception ex)
            {
                Log.Error("Unable to parse Coordinate", new object[] { data, ex});
                return Coordinate.Null;
            }
        }


        /// <summary>
        /// Writes latitude then longitude as Int32 values, 8 bytes to match ByteSize, for
        /// FromDeserialization to read.
        /// </summary>
        public void SerializeBaseUnits(BinaryWriter writer)
        {
            writer.Write(Latitude.BaseUnits);
            writer.Write(Longitude.BaseUnits);
        }

        /// <summary>
        /// The IBinSerializable form stores radians as two doubles, and BinDeserialize rebuilds
        /// through FromRadians. A round trip therefore depends on that conversion rather than
        /// copying the base units.
        /// </summary>
        public void BinSerialize(BinaryWriter writer)
        {
            writer.Write(Latitude.Radians);
            writer.Write(Longitude.Radians);
        }

        public void BinDeserialize(BinaryReader reader)
        {
            Latitude = Coordinate1.FromRadians(reader.ReadDouble());
            Longitude = Coordinate1.FromRadians(reader.ReadDouble());
        }

        #endregion

        /// <summary>
        /// Adds the base units axis by axis through FromBaseUnits. GetArcDistanceTo uses it to
        /// offset coord1 by half the leg.
        /// </summary>
        public static Coordinate operator +(Coordinate left, Coordinate right)
        {
            return FromBaseUnits(left.Latitude.BaseUnits + right.Latitude.BaseUnits, 
                                left.Longitude.BaseUnits + right.Longitude.BaseUnits);
        }

        public static Coordinate operator -(Coordinate left, Coordinate right)
        {
            return FromBaseUnits(left.Latitude.BaseUnits - right.Latitude.BaseUnits, 
                                left.Longitude.BaseUnits - right.Longitude.BaseUnits);
        }

        #region Equals and GetHashCode implementation

        /// <summary>
        /// XOR of the two base-unit values, which matches ==, since equal points hash alike.
        /// Swapped axes (latitude a with longitude b, and the reverse) collide.
        /// </summary>
        public override int GetHashCode()
        {
            return Latitude.BaseUnits ^ Longitude.BaseUnits;
        }

        public static bool operator ==(Coordinate lhs, Coordinate rhs)
        {
            return lhs.Latitude.BaseUnits == rhs.Latitude.BaseUnits &&
                   lhs.Longitude.BaseUnits == rhs.Longitude.BaseUnits;
        }

        /// <summary>
        /// The same test as == negated by De Morgan's law, so exactly one of the two operators is
        /// true for any pair.
        /// </summary>
        public static bool operator !=(Coordinate lhs, Coordinate rhs)
        {
            return  lhs.Latitude.BaseUnits != rhs.Latitude.BaseUnits ||
                    !(lhs.Longitude.BaseUnits == rhs.Longitude.BaseUnits);
        }

        #endregion


        /// <summary>
        /// Both axes go through ToDegreesAndMinutes, which drops the sign, so the output carries no
        /// hemisphere. For example, 12.5 and -3.25 give "12° 30.00' 03° 15.00'".
        /// </summary>
        public string ToDecimalMinutesString()
        {
            int targetDegrees;
            double targetMinutes;
            string latlon;

            ToDegreesAndMinutes(Latitude.Degrees, out targetDegrees, out targetMinutes);
            latlon = targetDegrees.ToString("00") + "° " + targetMinutes.ToString("00.00") + "' ";

            ToDegreesAndMinutes(Longitude.Degrees, out targetDegrees, out targetMinutes);
            latlon += targetDegrees.ToString("00") + "° " + targetMinutes.ToString("00.00") + "'";
            return latlon;
        }

        #region ToString Methods

        public string ToDecimalString()
        {
            return Latitude.Degrees.ToString(Formats.Coordinate) + ", " + Longitude.Degrees.ToString(Formats.Coordinate);
        }

        public string ToDecimalString(string format)
        {
            return Latitude.Degrees.ToString(format) + ", " + Longitude.Degrees.ToString(format);
        }

        public string ToDmsString()
        {
            return ToLatDmsString(Formats.Minutes) + ", " + ToLonDmsString(Formats.Minutes);
        }

        public string ToMinutesStringNoSpaces(int minutesDecimals)
        {
            return ToLatMinutesStringNoSpaces(minutesDecimals) + ", " + ToLonMinutesStringNoSpaces(minutesDecimals);
        }


        /// <summary>
        /// Degrees, minutes and seconds come from the absolute value, while the hemisphere letter
        /// comes from the sign of BaseUnits. A latitude of -33.5 degrees is written with 33
        /// degrees, 30 minutes, 0 seconds and S.
        /// </summary>
        public string ToLatDmsString(string secondsFormat)
        {
            int degrees;
            int minutes;
            double seconds = 0;
            ToDegreesMinutesSeconds(Latitude.Degrees, out degrees, out minutes, out seconds);
            var ns = Latitude.BaseUnits < 0 ? "S" : "N";
            return degrees + "°" + minutes.ToString(Formats.Minutes) + "'" + seconds.ToString(secondsFormat) + "\" " + ns;
        }

        /// <summary>
        /// ToDegreesAndRoundedMinutes fills degrees and minutes and also returns the format that
        /// shows the requested decimals, so the caller must format with its result.
        /// </summary>
        public string ToLatMinutesStringNoSpaces(int minutesDecimals)
        {
            double minutes = 0;
            int degrees;
            var minutesFormat = ToDegreesAndRoundedMinutes(Latitude.Degrees, out degrees, out minutes, minutesDecimals);
            var ns = Latitude.BaseUnits < 0 ? "S" : "N";
            return degrees + "°" + minutes.ToString(minutesFormat) + "'" + ns;
        }

        public string ToLonDmsString(string secondsFormat)
        {
            int degrees;
            int minutes;
            double seconds = 0;
            ToDegreesMinutesSeconds(Longitude.Degrees, out degrees, out minutes, out seconds);
            var ns = Longitude.BaseUnits < 0 ? "W" : "E";
            return degrees + "°" + minutes.ToString(Formats.Minutes) + "'" + seconds.ToString(secondsFormat) + "\" " + ns;
        }

        public string ToLonMinutesStringNoSpaces(int minutesDecimals)
        {
            int degrees;
            double minutes = 0;
            var minutesFormat = ToDegreesAndRoundedMinutes(Longitude.Degrees, out degrees, out minutes, minutesDecimals);
            var ns = Longitude.BaseUnits < 0 ? "W" : "E";
            return degrees + "°" + minutes.ToString(minutesFormat) + "'" + ns;
        }

        /// <summary>
        /// Each axis is written as whole degrees followed by minutes with eight decimals, then its
        /// hemisphere letter, all comma separated. Latitude degrees use Formats.Minutes, while
        /// longitude degrees are padded to three digits. Minutes are rebuilt from the DMS split as
        /// minutes + seconds/60, so they inherit its four-decimal rounding.
        /// </summary>
        public string ToNMEAString()
        {
            int degrees;
            int minutes;
            double seconds;
            double tMinutes;
            var ltPole = Latitude.BaseUnits < 0 ? "S" : "N";
            var lgPole = Longitude.BaseUnits < 0 ? "W" : "E";
            ToDegreesMinutesSeconds(Latitude.Degrees, out degrees, out minutes, out seconds);
            tMinutes = minutes + seconds / 60;
            var returnValue = degrees.ToString(Formats.Minutes) + tMinutes.ToString("00.00000000") + "," + ltPole + ",";
            ToDegreesMinutesSeconds(Longitude.Degrees, out degrees, out minutes, out seconds);
            tMinutes = minutes + seconds / 60;
            returnValue = returnValue + degrees.ToString("000") + tMinutes.ToString("00.00000000") + "," + lgPole;
            return returnValue;
        }

        public string ToSmallString()
        {
            return Latitude.Degrees.ToString("f2") + "N " + Longitude.Degrees.ToString("f2");
        }

        private void ToDegreesAndMinutes(double value, out int degrees, out double minutes)
        {
            value = Math.Abs(value);
            degrees = (int)Math.Round(Math.Floor(value));
            minutes = (value - degrees) * 60;
        }

        /// <summary>
        /// Rounds the minutes to the requested decimals and carries into degrees at 60. For
        /// example, 10.99999° with 2 decimals gives 59.9994 minutes, which rounds to 60.00 and
        /// becomes 11 degrees 0 minutes. The rounding uses the caller's decimals, before the clamp
        /// below.
        /// </summary>
        private string ToDegreesAndRoundedMinutes(double value, out int degrees, out double minutes, int decimals)
        {
            value = Math.Abs(value);
            degrees = (int)Math.Round(Math.Floor(value));
            minutes = (value - degrees) * 60;
            minutes = Math.Round(minutes, decimals);
            if (Math.Abs(minutes) >= 60){
                degrees += 1;
                minutes = minutes - 60;
            }
            // Counts outside 0..8 fall back to 8 for the format. A count of 0 yields "#0";
            // otherwise the first 3 + decimals characters of the template are used, so 2 gives
            // "#0.0#". That format always prints at least one decimal digit and at most decimals
            // digits.
            if (decimals > 8 || decimals < 0)
                decimals = 8;
            if (decimals == 0) 
                return "#0.0#################".Substring(0, 2);
            var repCount = 3 + decimals;
            return "#0.0#################".Substring(0, repCount);
        }

        /// <summary>
        /// Fills degrees and whole minutes, rounded to nearest, from the absolute latitude, and
        /// carries 60 minutes into degrees. For example, 10.995° gives 59.7 minutes, which rounds
        /// to 60 and becomes 11 and 0. The incoming ref values are ignored, and Math.Round sends
        /// ties to even.
        /// </summary>
        public void GetLatitudeDMRounded(ref int degrees, ref int minutes)
        {
            double dm;
            var degreesPart = Latitude.Degrees;
            ToDegreesAndMinutes(degreesPart, out degrees, out dm);
            minutes = (int)Math.Round(dm);
            if (minutes >= 60){
                ++degrees;
                minutes -= 60;
            }
        }

        /// <summary>
        /// Same steps as GetLatitudeDMRounded, applied to longitude.
        /// </summary>
        public void GetLongitudeDMRounded(ref int degrees, ref int minutes)
        {
            double dummy;
            ToDegreesAndMinutes(Longitude.Degrees, out degrees, out dummy);
            minutes = (int)Math.Round(dummy);
            if (minutes >= 60){
                ++degrees;
                minutes -= 60;
            }
        }

        /// <summary>
        /// Total minutes are rounded to four decimals before the split, so binary noise such as
        /// 29.99999999997 becomes 30 minutes 0 seconds rather than 29 minutes 59.99 seconds. For
        /// example, 12.5 gives 12, 30 and 0.
        /// </summary>
        private void ToDegreesMinutesSeconds(double value, out int degrees, out int minutes, out double seconds)
        {
            value = Math.Abs(value);
            degrees = (int)Math.Round(Math.Floor(value));
            var totalMinutes = Math.Round((value - degrees)*60, 4);
            minutes = (int)Math.Round(Math.Floor(totalMinutes));
            seconds = (totalMinutes - minutes) * 60;
        }
        #endregion

        #region Public Static Methods

        public partial struct CoarseCoordinate
        {
            /// <summary>
            /// Whole coarse steps stored in 16 bits. When both are zero the point is null, the same
            /// as Coordinate.Null.
            /// </summary>
            public short LtMinutes;
            public short LgMinutes;

            public bool IsValid
            {
                get { return LgMinutes != 0 || LtMinutes != 0; }
            }

            public bool IsNull
            {
                get { return LgMinutes == 0 && LtMinutes == 0; }
            }

            public Coordinate1 Latitude
            {
                get { return Coordinate1.FromMinutes((int)LtMinutes); }
                // Because + binds tighter than >>, this adds half a step (1 << 14) and then shifts
                // by 15, rounding to the nearest multiple of 2^15 with halves going up. For
                // example, 49152 becomes 2, 16383 becomes 0 and -16385 becomes -1. Reading goes
                // through Coordinate1.FromMinutes, so a set followed by a get loses the part below
                // one step.
                set { LtMinutes = (short)(value.BaseUnits + (1 << 14) >> 15); } //Round Basically
            }

            public Coordinate1 Longitude
            {
                get { return Coordinate1.FromMinutes((int)LgMinutes); }
                set { LgMinutes = (short)(value.BaseUnits + (1 << 14) >> 15); }
            }

            public Coordinate GetCoord()
            {
                return new Coordinate(Latitude, Longitude);
            }

            /// <summary>
            /// Applies the same half-step rounding as the property setters. GetCoord recovers the
            /// point only to step precision.
            /// </summary>
            public CoarseCoordinate(Coordinate coord) {
                LtMinutes = (short)((coord.Latitude.BaseUnits + (1 << 14)) >> 15);
                LgMinutes = (short)((coord.Longitude.BaseUnits + ( 1 << 14)) >> 15);
            }

            /// <summary>
            /// Treats the steps as a flat grid: the longitude difference is scaled by the cosine of
            /// this point's latitude, shifted by 15 here and by a further 10 after the product (25
            /// bits in all), which keeps the int multiplication small. The hypotenuse is truncated
            /// to an int, and no longitude wrap is applied.
            /// </summary>
            public int FindApproxNauticalMilesTo(CoarseCoordinate cc)
            {
                int dLt = cc.LtMinutes - LtMinutes;

                // get the cos of this latitude
                int cLt = MathUtil.TrigMath.CosOf_s25(Latitude) >> 15;

                // get the cartesian distance between the points
                // - x-coord is lgDegrees * 60 * cos(lat)
                // - y-coord is ltDegrees * 60
                // dlg computed in place here
                int dLg = cc.LgMinutes - LgMinutes;
                dLg = (dLg * cLt) >> 10;

                // dlt and dlg are in minutes, so distance is in miles
                return (int)Math.Sqrt(dLt * dLt + dLg * dLg);
            }

            // Return value is minutes squared (not miles squared)
            public int FindMinutesSquaredTo(Coordinate c)
            {
                // Rounds the other point with the same half-step rule as the constructor, so both
                // sides are in step units before the differences are taken.
                var otherLt = c.Latitude.BaseUnits + (1 << 14) >> 15;
                var otherLg = c.Longitude.BaseUnits + (1 << 14) >> 15;

                int dLt = LtMinutes - otherLt;
                int dLg = LgMinutes - otherLg;

                return dLt * dLt + dLg * dLg;
            }

            /// <summary>
            /// Squared step distance without cosine scaling or a square root, useful for comparing
            /// which point is nearer. Because the differences are squared, the order of subtraction
            /// does not matter.
            /// </summary>
            public int FindMinutesSquaredTo(CoarseCoordinate cc)
            {
                int dLt = cc.LtMinutes - LtMinutes;
                int dLg = cc.LgMinutes - LgMinutes;
                return dLt * dLt + dLg * dLg;
            }

            public override string ToString()
            {
                return GetCoord().ToString();
            }

            #region	StaticMemberVariables

            static int[]	coarseMultiply;
            static int		coarseModBase;

            /// <summary>
            /// Fills coarseMultiply with the squares 0 to 4096 for i from 0 to 64 and sets
            /// coarseModBase to 4096. It runs once, before the type's first use.
            /// </summary>
            static CoarseCoordinate()
            {
                coarseMultiply = new int[65];
                for (int i = 0; i <= 64; i++)
                    coarseMultiply[i] = i * i;

                coarseModBase = 4096;
            }
            #endregion

            /// <summary>
            /// Writes the two shorts (4 bytes), latitude first, and Deserialize reads them back in
            /// the same order.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(LtMinutes);
                writer.Write(LgMinutes);
            }

            public static CoarseCoordinate Deserialize(BinaryReader reader)
            {
                var result = new CoarseCoordinate();
                result.LtMinutes = reader.ReadInt16();
                result.LgMinutes = reader.ReadInt16();
                return result;
            }
        }

        public struct CoarseArea
        {
			/// <summary>
			/// Bounds of an area in coarse steps. Min holds the lower latitude, and a Max longitude
			/// below Min marks an area that wraps across the longitude seam.
			/// </summary>
			public CoarseCoordinate MinCoordinate;
            public CoarseCoordinate MaxCoordinate;
            private const int COARSE_MOD_BASE = 21600;

            public GeoRectangle GetArea()
            {
                return new GeoRectangle(MinCoordinate.GetCoord(), MaxCoordinate.GetCoord());
            }

			public bool ContainsCoord(CoarseCoordinate coord)
            {
                // Copying this and taking coord by value means the wrap adjustment below changes
                // only working copies. The stored bounds and the caller's coordinate stay as they
                // were.
                var area = this;
				if (coord.LtMinutes < area.MinCoordinate.LtMinutes)
                    return false;
				if (coord.LtMinutes > area.MaxCoordinate.LtMinutes)
                    return false;

                //A mod base of 21600 is used on the longitude when the area wraps
				if (area.MaxCoordinate.LgMinutes < area.MinCoordinate.LgMinutes)
                {
					// Example: with Min 21000 and Max 300, a coord of 100 is below Min and becomes
					// 21700, and Max becomes 21900. Since 21000 <= 21700 <= 21900, the coord is
					// inside. A coord of 21200 is left unchanged and also passes.
					if (coord.LgMinutes < area.MinCoordinate.LgMinutes)
                        coord.LgMinutes += COARSE_MOD_BASE;
					area.MaxCoordinate.LgMinutes += COARSE_MOD_BASE;
                }

				// Both bounds are inclusive, on latitude and longitude alike.
				if (coord.LgMinutes >= area.MinCoordinate.LgMinutes && coord.LgMinutes <= area.MaxCoordinate.LgMinutes)
					return true;
                return false;
            }

            public override string ToString()
            {
                return "Area[" + GetArea().ToString();
            }
        }

        #endregion

        #region Nested type: Reference

        /// <summary>
        /// A reference to a shared location.
        /// </summary>
        public class Reference
        {
            /// <summary>
            /// The static default location.
            /// </summary>
            public static Coordinate DefaultLocation = FromDegrees(35.11, -96.48);

            /// <summary>
            /// Reference to a location.
            /// </summary>
            public Coordinate Location;

            /// <summary>
            /// Initializes a new instance of the <see cref="Coordinate.Reference"/> class.
            /// </summary>
            /// <param name="location">The location.</param>
            public Reference(Coordinate location)
            {
                // Because Coordinate is a struct, the value is stored here and later changes to
                // the caller's variable do not reach it. Every holder of this Reference instance
                // shares the same Location, and DefaultLocation is a static, writable field shared
                // by all code.
                Location = location;
            }
        }

        #endregion
    }
}
