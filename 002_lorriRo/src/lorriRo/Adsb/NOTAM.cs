/*
 * Holds decoded ADS-B text and graphic reports (NOTAMs, AIRMETs, SIGMETs and similar), turns their
 * 6-bit DLAC-coded text into strings, and supplies their polygons to the map's airspace layer. A
 * NOTAM is built from a DLACString slice of a message buffer, which it clones, and from a decoded
 * full text whose trailing date range sets StartTime, EndTime and IndexOfDateStamp. Its
 * GraphicOverlay gathers points and altitudes, and GenerateRenderedShape turns them into a
 * NotamShape. Suas keeps a static dictionary of reports keyed by report number: AddReport inserts
 * and marks the list dirty, and every Search rebuilds the shape list on demand through
 * CheckForDuplicates.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Adsb
{
    /// <summary>
    /// A notam is a message containing details about the abnormal, dangerous, or restrictive
    /// operational status of navigation aids, airports, runways, taxiways, aprons, services,
    /// procedures, airspace, and other aeronautical facilities that may affect the operation
    /// of the aircraft or the status of the airport and its services.
    /// </summary>
    public partial class NOTAM
    {
        /// <summary>ADSB Service description updates</summary>
        public enum Products : byte
        {
            /// <summary>Unknown product type. Typically occurs if we do not have updated ADSB parsing code for a product.</summary>
            Unknown = 0,

            /// <summary>Notice to airmen</summary>
            NOTAM = 8,

            /// <summary>Graphic ATIS (Automatic terminal information service)</summary>
            ATIS = 9,

            /// <summary>Graphic TWIP (Terminal weather information for pilots)</summary>
            TWIP = 10,

            /// <summary>Airmet (Airman's meteorological information)</summary>
            AIRMET = 11,

            /// <summary>SIGMET (Significant meteorological information)</summary>
            SIGMET = 12,

            /// <summary>Special User Activity (TFR, SUA, etc.)</summary>
            SUA = 13,
        }

        /// <summary>
        /// The text of a NOTAM starts with a block of bytes indicating the product type, location, etc.
        /// This class stores the 4 characters used for airport id (KABQ, PANC, etc.) and NOTAM reference #
        /// or REPORT #. This provides a way to filter NOTAMS with multiple instances of the same parameters.
        /// </summary>
        public struct String4
        {
            /// <summary>
            /// Packs up to four characters, one per byte; SetChar puts character i into byte i, so
            /// a value above 0xFFFFFF means the fourth byte is set.
            /// </summary>
            public uint CodedValue;

            public string StringValue { get { return NavDB.StaticString.ConvertUint32ToString(CodedValue); } }

            public String4(string strValue)
            {
                CodedValue = NavDB.StaticString.ConvertString4ToUint32(strValue);
            }

            public String4(uint codedValue)
            {
                CodedValue = codedValue;
            }

            /// <summary>
            /// ORs the character into byte index (index &lt;&lt; 3 gives the bit shift, so index 2
            /// shifts by 16); it never clears earlier bits, so each slot must be written only once.
            /// </summary>
            public void SetChar(int index, int charVal)
            {
                int bitShiftDown = index << 3;
                CodedValue |= (uint)(charVal << bitShiftDown);
            }

            public bool Is4Chars()
            {
                // True only when the top byte is non-zero, meaning the fourth character slot has
                // been set.
                return CodedValue > 0xFFFFFF;
            }

            public bool IsEmpty() { return CodedValue == 0; }

            /// <summary>
            /// The exact opposite of IsEmpty: any non-zero coded value counts as valid.
            /// </summary>
            public bool IsValid() { return CodedValue != 0; }
            public override string ToString() { return StringValue; }
        }

        /// <summary>
        /// Base of class for storing string rows and comparing two strings to eliminate duplicates.
        /// </summary>
        public class DLACString
        {
            /// <summary>
            /// Bytes is the whole message buffer that the string lies in; BitIndex is the bit
            /// position of the first 6-bit code, and ByteCount is the length in bytes.
            /// </summary>
            public byte[] Bytes;
            public UInt16 BitIndex;
            public UInt16 ByteCount;

            /// <summary>
            /// Length of the decoded text.
            /// </summary>
            public UInt16 StrLength;

            /// <summary>
            /// When true, this DLAC string does not correspond to any string in the NOTAM.
            /// </summary>
            public bool IsNull;
            /// <summary>
            /// A single builder reused by every DLACtoString call; it is emptied at the start of
            /// each decode by setting its Length to 0.
            /// </summary>
            private static System.Text.StringBuilder DlacToStringBuilder;

            /// <summary>
            /// The byte that holds the first code; for example, BitIndex 83 gives byte 10.
            /// </summary>
            public int FirstByteIndex { get { return BitIndex >> 3; } }

            /// <summary>
            /// This may return a string of all spaces if the data were garbage (no real significance)
            /// </summary>
            public static DLACString Create(byte[] bytes, int bitIndex, int byteCount, out string fullText)
            {
                // Clamps byteCount so decoding never starts past the buffer: with a 100-byte
                // buffer and bitIndex 792 (byte 99), max is 1, so a requested 20 becomes 1. A
                // start past the end gives a negative max, which the next check turns into 0.
                int max = bytes.Length - (bitIndex >> 3);
                if (byteCount > max)
                    byteCount = max;
                if (byteCount < 0)
                    byteCount = 0;
                DLACString result = new DLACString(bytes, bitIndex, byteCount);
                fullText = result.GetStringValue();
                // IsNull is set when decoding yields no characters, for example when the first
                // code is the terminator 0 or byteCount was clamped to 0.
                result.IsNull = string.IsNullOrEmpty(fullText);
                result.StrLength = (ushort)(fullText != null ? fullText.Length : 0);
                return result;
            }

            private DLACString(byte[] a, int b, int c)
            {
                Bytes = a;
                BitIndex = (UInt16)b;
                ByteCount = (UInt16)c;
            }

            public override string ToString() { return "[DLACString \"" + GetStringValue() + "\"]"; }

            public string GetStringValue()
            {
                return DLACtoString(Bytes, BitIndex, ByteCount);
            }

            public string StringValue { get { return GetStringValue(); } }

            /// <summary>
            /// Two consecutive newlines; GetDisplayText collapses each such pair into one newline.
            /// </summary>
            static string difText = Environment.NewLine + Environment.NewLine;

            /// <summary>
            /// Produces the text shown to users: it drops any leading "NOTAM:" marker area, cuts
            /// the text at the date stamp found by the NOTAM constructor, and, when an airport is
            /// known, strips phrases that repeat its name and city.
            /// </summary>
            public string GetDisplayText(Airport.Header airport, int indexOfDateStamp)
            {
                string text = GetStringValue();
                // IndexOf returns -1 when the marker is absent, so start becomes 1; a found marker
                // always gives 2 or more, which is why 1 alone is reset to 0.
                int start = text.IndexOf("NOTAM:") + 2;
                if (start == 1)
                    start = 0;

                // indexOfDateStamp is a position in the full decoded text, so it has to be at
                // least start for the Substring length to stay non-negative.
                if (indexOfDateStamp <= 0)
                    text = text.Substring(start);
                else
                    text = text.Substring(start, indexOfDateStamp - start);

                // Without a valid airport header, no name or city phrases are known, so the text
                // is returned as trimmed so far.
                if (!airport.IsValid)
                    return text;

                string phrase = airport.AirportName.StringValue + " AIRPORT ";
                if (text.Contains(phrase))
                    text = text.Replace(phrase, "");

                phrase = airport.City + ", " + airport.State + " ";
                if (text.Contains(phrase))
                    text = text.Replace(phrase, "");

                phrase = airport.City + StringTable.Lookup(318313);
                if (text.Contains(phrase))
                    text = text.Replace(phrase, "");

                // A single Replace pass turns each pair of blank-line newlines into one; a run of
                // three newlines becomes two.
                if (text.Contains(difText))
                    text = text.Replace(difText, Environment.NewLine);

                return text;
            }

            /// <summary>
            /// Copies only the bytes the string covers, so the clone no longer depends on the
            /// shared message buffer, and rebases BitIndex to its offset inside the first byte:
            /// BitIndex 83 copies from byte 10 with a new BitIndex of 3.
            /// </summary>
            public DLACString Clone()
            {
                int len = ByteCount;
                byte[] bytes = new byte[len];
                int firstByte = BitIndex >> 3;
                Array.Copy(Bytes, firstByte, bytes, 0, len);
                return new DLACString(bytes, BitIndex - (firstByte << 3), ByteCount) 
                    { IsNull = IsNull, StrLength = StrLength };
            }

            /// <summary>
            /// Compares the raw coded bytes, not the decoded text, starting at each string's first
            /// byte and ignoring any bit offset within it. Lengths must match exactly, and up to
            /// maxDifferences bytes may differ; with maxDifferences 0 the bytes must be identical.
            /// </summary>
            public bool IsEqualTo(DLACString str, int maxDifferences)
            {
                if (ByteCount != str.ByteCount) return false;

                var thisIndex = FirstByteIndex;
                var otherIndex = str.FirstByteIndex;
                int differenceCount = 0;

                for (int count = ByteCount - 1; count >= 0; count--)
                {
                    if (Bytes[thisIndex++] != str.Bytes[otherIndex++])
                    {
                        differenceCount++;
                        if (differenceCount > maxDifferences) return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Graphic NOTAMS are communicated in a compressed character set that takes 6 bits to denote
            /// one of 64 characters (instead of the 8 bits for standard ASCII).
            /// </summary>
            public static string DLACtoString(byte[] bytes, int bitIndex, int length)
            {
                if (DlacToStringBuilder == null)
                    DlacToStringBuilder = new System.Text.StringBuilder(1000);

                bool prevWasCharX = false;
                // eof is the bit just past the slice; the loop reads a code only while 6 full bits
                // remain, so 3 bytes (24 bits) give at most four codes.
                int eof = bitIndex + length * 8;
                for (DlacToStringBuilder.Length = 0; bitIndex + 6 <= eof; )
                {
                    // ReadBitValue advances bitIndex by the bits it reads; a negative result is
                    // treated as the start of graphic overlay data and ends the text.
                    var charCode = AdsbParser.ReadBitValue(bytes, ref bitIndex, 6);

                    // Codes 29 and 30 do not print a newline at once; the newline is written just
                    // before the next non-zero code, so a trailing newline code followed by the
                    // terminator 0 adds nothing.
                    if (prevWasCharX && charCode > 0)
                    {
                        prevWasCharX = false;
                        DlacToStringBuilder.AppendLine();
                    }

                    if (charCode < 0)
                    {
                        DlacToStringBuilder.Append("[?GRPH-OVLY-START?]");
                        break;
                    }

                    // Codes 27 and 31 are skipped without output, though they still release a
                    // pending newline because the check above runs first.
                    if (charCode == 31 || charCode == 27)
                        continue;

                    // Code 0 ends the string even if more bits remain in the slice.
                    if (charCode == 0)
                        break;

                    if (charCode == 29)
                    {
                        prevWasCharX = true;
                        continue;
                    }

                    // Codes 1 to 26 are letters: 1 gives 'A' and 26 gives 'Z'.
                    if (charCode <= 26)
                        DlacToStringBuilder.Append((char)('A' + charCode - 1));
                    else if (charCode == 30)
                        prevWasCharX = true;
                    else if (charCode >= 32 && charCode < 32 + _charsX20.Length)
                        DlacToStringBuilder.Append(_charsX20[charCode - 32]);
                    else if (charCode == 28)
                    {
                        // Code 28 is a space run: the next 6 bits give how many spaces to add, so
                        // 28 followed by 5 writes five spaces and uses 12 bits in all.
                        var counter = AdsbParser.ReadBitValue(bytes, ref bitIndex, 6);
                        for (int i = 0; i < counter; i++)
                        {
                            DlacToStringBuilder.Append(' ');
                        }
                    }
                    else
                        DlacToStringBuilder.Append(' ');
                }

                return DlacToStringBuilder.ToString();
            }

            /// <summary>
            /// Decodes a short code field into a String4 using the same letter and punctuation
            /// mapping as DLACtoString. It returns an empty value for lengths over 4 and stops at
            /// the first code that is neither a letter nor in the 32–63 table, keeping the
            /// characters found so far.
            /// </summary>
            public static String4 DLACtoString4(byte[] bytes, int bitIndex, int length)
            {
                if (length > 4)
                    return default(String4);

                String4 result = new String4();
                int eof = bitIndex + length * 8;

                for (int i = 0; bitIndex + 6 <= eof; i++)
                {
                    int charCode = AdsbParser.ReadBitValue(bytes, ref bitIndex, 6);

                    if (charCode >= 1 && charCode <= 26)
                        result.SetChar(i, 64 + charCode);
                    else if (charCode >= 32 && charCode < 64)
                        result.SetChar(i, _charsX20[charCode - 32]);
                    else
                        return result;
                }

                return result;
            }

            /// <summary>
            /// Maps codes 32 to 63 by index code - 32: 32 is a space, 46 is '.', and 48 is the
            /// digit '0'.
            /// </summary>
            public static char[] _charsX20 = { ' ', '!', '"', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '-', '.', '/',
                                        '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', ':', ';', '<', '=', '>', '?' };
        }

        public class GraphicOverlay
        {
            public enum ObjectTypes : byte
            {
                _None = 0,
                Airport = 1,
                Runway = 2,
                Taxiway = 3,
                Apron = 4,
                FrequencyArea = 5,
                Signage = 6,
                ApproachLighting = 7,
                AirportLighting = 8,
                Obstruction = 9,
                ConstructionArea = 10,
                CommunicationEquip = 11,
                NavigationEquip = 12,
                SurveillanceEquip = 13,
                WeatherEquip = 14,
                Airspace = 15,
            }
            public enum ObjectStatuses : byte
            {
                _None = 0,
                Closed = 1,
                ClosedConditional = 2,
                ArrivalOnly = 3,
                DepartureOnly = 4,
                Displaced = 5,
                BrakingAction = 6,
                ObscuredMissing = 7,
                Unmarked = 8,
                Unlighted = 9,
                InService = 10,
                Inoperative = 11,
                Unavailable = 12,
                SurfaceCondition = 13,
                Reduced = 14,
                Unsafe = 15,
                InEffect = 16,
            }
            public enum OverlayOperators : byte
            {
                _None = 0,
                And = 1,
                Not = 2,
                Reserved = 4
            }
            public enum AltitudeReferences : byte
            {
                _None = 0,
                AGL = 1,
                MSL = 2,
            }
            public enum PointTypes : byte
            {
                _Unknown = 0,
                Polygon = 1,
                IndividualPoints = 2,
                Ellipse = 3,
                Prism = 4,
            }
            public class REF
            {
                public GraphicOverlay Overlay;

                public REF(GraphicOverlay go)
                {
                    Overlay = go;
                }

                public override string ToString()
                {
                    return Overlay.ToString();
                }

            }
            public class Ellipse
            {
                private int refX;
                private int refY;
                private int radiusX;
                private int radiusY;
                private int orientation;
                private int? label;
                private int? elAlt;
                public int RefX { get { return refX; } internal set { refX = value; } } 
                public int RefY { get { return refY; } internal set { refY = value; } }
                public int RadiusX { get { return radiusX; } internal set { radiusX = value; } }
                public int RadiusY { get { return radiusY; } internal set { radiusY = value; } }
                public int Orientation { get { return orientation; } internal set { orientation = value; } }
                public int? AltitudeLow { get { return label; } internal set { label = value; } }
                public int? AltitudeHigh { get { return elAlt; } internal set { elAlt = value; } }
            }
            public class Prism
            {
                private Coordinate bottomPoint;
                private Coordinate topPoint;
                private int altitudeBottom;
                private int altitudeTop;
                private AltitudeReferences altitudeReference;
                private double relativeLat;
                private double relativeLon;
                private int orientation;
                public Coordinate Bottom { get { return bottomPoint; } internal set { bottomPoint = value; } }
                public Coordinate Top { get { return topPoint; } internal set { topPoint = value; } }
                public int AltitudeBottom { get { return altitudeBottom; } internal set { altitudeBottom = value; } }
                public int AltitudeTop { get { return altitudeTop; } internal set { altitudeTop = value; } }
                public AltitudeReferences AltitudeReference { get { return altitudeReference; } internal set { altitudeReference = value; } }
                public double rLat { get { return relativeLat; } internal set { relativeLat = value; } }
                public double rLon { get { return relativeLon; } internal set { relativeLon = value; } }
                public int Orientation { get { return orientation; } internal set { orientation = value; } }
            }

            public CoarseDate StartTime;
            public CoarseDate EndTime;
            /// <summary>
            /// Set by Suas.CheckForDuplicates when a later report carries the same shape, times and
            /// text; flagged overlays are left out of the map shape list and the counts.
            /// </summary>
            public bool IsDuplicate;

            public int ReportNumber;
            public ProductId Product;
            public ObjectTypes ObjectType;
            private int objectElement;

            // Status and label of the object the overlay describes
            public ObjectStatuses ObjectStatus;
            public short ObjectLabelIndex;
            public string ObjectLabelText;
            public int ObjectQualifier;
            public byte ObjectParamType;
            public short ObjectParamValue;

            public int ObjectElement
            {
                get
                {
                    return objectElement;
                }

                internal set
                {
                    objectElement = value;
                }
            }

            public OverlayOperators OverlayOperator;
            public AltitudeReferences AltitudeReference;
            /// <summary>
            /// Both start as Null; AddPoint fills them from the per-point altitudes, and
            /// GetAltRange shows nothing until MaxAltitude is valid.
            /// </summary>
            public Altitude MinAltitude = Altitude.Null;
            public Altitude MaxAltitude = Altitude.Null;

            public List<Coordinate> Points;
            /// <summary>
            /// Stays null until GenerateRenderedShape runs with at least three points.
            /// </summary>
            public NotamShape RenderedShape;

            public byte OverlayRecordID;
            public PointTypes PointType;
            public List<Ellipse> Ellipses;
            public List<Prism> Prisms;

            /// <summary>
            /// Keeps only the report number, record id and product; the operator starts at _None.
            /// </summary>
            public GraphicOverlay(String4 referenceID, NavDB.StaticString airportCode, int reportNumber, int reportYear, byte overlayRecordID, ProductId productID)
            {
                ReportNumber = reportNumber;
                OverlayRecordID = overlayRecordID;
                OverlayOperator = OverlayOperators._None;
                Product = productID;
            }

            /// <summary>
            /// Points is created on first use. The first valid altitude is stored as MaxAltitude,
            /// whatever its size, and any later altitude that differs from both stored values
            /// replaces MinAltitude, so the last distinct one wins. Invalid altitudes still add
            /// their point.
            /// </summary>
            public void AddPoint(Coordinate point, Altitude altitude)
            {
                if (Points == null)
                    Points = new List<Coordinate>();
                Points.Add(point);

                if (!altitude.IsValid)
                    return;

                if (MaxAltitude.IsNull)
                    MaxAltitude = altitude;
                else if (MaxAltitude != altitude && MinAltitude != altitude)
                    MinAltitude = altitude;
            }

            public void AddEllipse(Ellipse ellipse)
            {
                if (Ellipses == null)
                    Ellipses = new List<Ellipse>();
                Ellipses.Add(ellipse);
            }

            public override string ToString()
            {
                if (Points != null)
                {
                    string alt = "";
                    if (Points.Count < 2)
                        return Points[0].ToString();
                    if (MaxAltitude.IsValid)
                        alt = " alt: " + GetAltRange() + " ";
                    return "[Overlay, points: " + Points.Count + ", " + alt;
                }
                return "[GraphicOverlay Empty?]";
            }

            /// <summary>
            /// Builds a display range such as "1,000 - " plus the looked-up text plus "18,000 Ft
            /// agl"; when MinAltitude is not valid the lower bound reads "SFC - ", and without a
            /// valid MaxAltitude the result is empty.
            /// </summary>
            public string GetAltRange()
            {
                string str = "";
                if (MaxAltitude.IsValid)
                {
                    string minText = MinAltitude.IsValid ? MinAltitude.Feet.ToString("#,##0") + " - " : "SFC - ";
                    str = minText + StringTable.Lookup(46316) + MaxAltitude.Feet.ToString("#,##0") + " Ft " + AltitudeReference.ToString().ToLower();
                }

                return str;
            }

            /// <summary>
            /// Turns the collected points into a single-part NotamShape with a bounding rectangle
            /// and links it back to the NOTAM, so the map layer can draw it and query the report.
            /// With fewer than three points nothing is built and RenderedShape keeps its old value.
            /// </summary>
            public void GenerateRenderedShape(NOTAM notam)
            {
                if (Points == null || Points.Count < 3)
                    return;

                int halfCount = Points.Count >> 1;
                int remainder = Points.Count % 2;
                // A point list that traces the ring twice is cut in half: with 8 points, if points
                // 3 and 4 both equal point 0 only points 0–3 are used. Odd counts always keep
                // every point.
                bool useHalf = remainder == 0 && AreSameAsFirstPoint(halfCount - 1, halfCount);

                var polygon = new GeoShape.Part();
                polygon.Points = useHalf
                    ? new Coordinate[halfCount]
                    : new Coordinate[Points.Count];
                for (int pointIndex = polygon.Points.Length - 1; pointIndex >= 0; pointIndex--)
                {
                    polygon.Points[pointIndex] = Points[pointIndex];
                }

                RenderedShape = new NotamShape();
                RenderedShape.Notam = notam;
                RenderedShape.Name = notam.Product + (notam.Condition == null ? "" : " - " + notam.Condition);
                RenderedShape.AddPart(polygon);
                RenderedShape.CalcMBR();
                RenderedShape.CategoryID = 1;
                RenderedShape.IdName = RenderedShape.Name + " (RPT#" + notam.ReportNumber;
            }

            private bool AreSameAsFirstPoint(params int[] p)
            {
                foreach (int p2 in p)
                {
                    if (Points[p2] != Points[0])
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A clone owned by this NOTAM, so later reuse of the message buffer does not change its
        /// text.
        /// </summary>
        public DLACString  Text { get; set; }
        public int         ID { get; set; }
        public String4     ReferenceID { get; private set; }
        public int         ReportNumber { get; private set; }
        public int         ReportYear { get; private set; }
        public int         RecordCount { get; private set; }
        public bool        Active { get; private set; }
        public bool        IsTFR { get; private set; }
        public Products    Product;                                // Notam, Atis, Twip, Airmet, Sigmet

        /// <summary>If Airmet or Sigmet, this will give the MET-style class information.
        /// ATIS, NOTAM, and TWIP will return ClassTypes._None</summary>
        public MET.ClassTypes AirmetClass
        {
            // Derived from Condition on each read through AdsbParser, so it follows any later
            // change to Condition.
            get { return AdsbParser.GetAirmetClass(Condition); }
        }

        public NavDB.StaticString AirportCode;
        public short           UpdatesReceived = 1;
        /// <summary>
        /// Position in the decoded text of the separator before the date range; it stays 0 when no
        /// date range was found, and GetDisplayText then keeps the whole text.
        /// </summary>
        public ushort          IndexOfDateStamp;
        public CoarseDate      StartTime;
        public CoarseDate      EndTime;
        public string          VerboseText;
        public List<DLACString> TextList;
        public string          Condition;
        public bool            IsMoreSevere;
        public bool            IsOutlook;

        public GraphicOverlay Shape;
        public NOTAM NextNOTAM;

        public bool IsShapeDuplicate { get { return Shape != null && Shape.IsDuplicate; } }

        /// <summary>
        /// Joins product, reference id and report number with dots, for example "NOTAM.KABQ.123".
        /// </summary>
        public string FullID {
            get {
                return "" + Product + "." + ReferenceID + "." + ReportNumber;
            }
        }


        public NOTAM(String4 referenceID, NavDB.StaticString airportCode, int reportNumber, int reportYear, bool active,
                     DLACString text, int id, ProductId productID, bool isTFR, string fullText)
        {
            // Cloning copies only this string's bytes out of the shared message buffer.
            if (text != null)
                this.Text = text.Clone();
            IsTFR = isTFR;
            this.ID = id;
            this.ReferenceID = referenceID;
            this.AirportCode = airportCode;
            this.ReportNumber = reportNumber;
            this.ReportYear = reportYear;
            this.Active = active;

            try
            {
                // The product id is narrowed to its low byte before the cast to Products, so a
                // value not listed in the enum keeps its number.
                Product = (Products)(byte)(ushort)productID;
            }
            catch (Exception)
            {
                Product = Products.Unknown;
            }

            try
            {
                // Try and tease out date stamp from NOTAM text
                if (fullText != null && productID == ProductId.NOTAM)
                {
                    int separatorLength = 1;
                    int len = fullText.Length;
                    // An empty or all-whitespace fullText drives len to 0, and the next index is
                    // out of range; that exception lands in the catch below, which logs a warning
                    // and leaves the times unset.
                    while (char.IsWhiteSpace(fullText[len - 1]))
                        len--;
                    if (len < fullText.Length) fullText = fullText.Substring(0, len);
                    int separatorIndex = fullText.LastIndexOf(' ');
                    int newlineIndex = fullText.LastIndexOf(Environment.NewLine);
                    // When the newline comes after the last space, the separator is the full
                    // newline sequence, so its length is used to skip it.
                    if (newlineIndex > separatorIndex)
                    {
                        separatorLength = Environment.NewLine.Length;
                        separatorIndex = newlineIndex;
                    }

                    if (separatorIndex > 1)
                    {
                        string date = fullText.Substring(separatorIndex + separatorLength);
                        int stampOffset = 0;
                        if (date.Length >= 15)
                        {
                            if (!char.IsDigit(date[date.Length - 1]))
                            {
                                if (!date.EndsWith("UTC"))
                                {
                                    int off = date.Length - 3;
                                    string zone = date.Substring(off);
                                    date = date.Substring(0, off);

                                    stampOffset = ConvertTimeZoneToOffset(zone);
                                }
                            }
                        }

                        string[] timeStamps = date.Split('-');
                        // Only a two-part range whose first part has 10 characters and second part
                        // 10 or 4 is accepted; anything else leaves StartTime, EndTime and
                        // IndexOfDateStamp unset.
                        if (timeStamps.Length == 2 && timeStamps[0].Length == 10
                            && (timeStamps[1].Length == 10 || timeStamps[1].Length == 4))
                        {
                            // During playback of recorded data the stamps are replaced by a window
                            // from one day before now to one day after, so old reports still count
                            // as active.
                            if (AdsbDevice.Playback != null)
                            {
                                StartTime = new CoarseDate(Time.UtcNow - TimeSpan.FromDays(1));
                                EndTime = new CoarseDate(Time.UtcNow + TimeSpan.FromDays(1));
                            }
                            else
                            {
                                StartTime = new CoarseDate(timeStamps[0], stampOffset);
                                EndTime = new CoarseDate(timeStamps[1], stampOffset);
                            }

                            IndexOfDateStamp = (ushort)separatorIndex;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error with test String ending in text date range.", new object[] { fullText, e.Message });
            }
        }

        /// <summary>
        /// Maps US zone abbreviations to hours, in either letter case; any other text, including
        /// "UTC", gives 0.
        /// </summary>
        private int ConvertTimeZoneToOffset(string a)
        {
            // Hours added to a local time to give UTC.
            switch (a.ToUpper())
            {
                case "EDT":
                    return 4;
                case "EST":
                case "CDT":
                    return 5;
                case "CST":
                case "MDT":
                    return 6;
                case "MST":
                case "PDT":
                    return 7;
                case "PST":
                    return 8;
                default:
                    return 0;
            }
        }

        public override string ToString()
        {
            // Reports with a shape show their quoted start-end times and the shape; text-only
            // reports show the row count when TextList is set, the date range and the shortened
            // text.
            string s = Product + ", " + Condition + ", ";
            if (Shape != null)
            {
                return s + "\"" + StartTime
                         + "-" + EndTime + "\", " + Shape;
            }

            if (TextList != null)
            {
                return "[" + s + StringTable.Lookup(318227) + TextList.Count + "-" + DateRange(false) + "-" + _GetTruncText();
            }

            return s + "-" + DateRange(false) + "-" + _GetTruncText();

        }

        public string ActiveStatus
        {
            get
            {
                // A time at or after StartTime and before EndTime counts as active. Past EndTime
                // it is "UNKNOWN" only when both bounds are null, otherwise "ARCHIVED"; a time
                // before StartTime gives the looked-up string.
                CoarseDate a = Time.CoarseUtcNow;
                if (a.CodedValue >= StartTime.CodedValue)
                {
                    if (a.CodedValue < EndTime.CodedValue)
                        return "ACTIVE";

                    if (StartTime.IsNull && EndTime.IsNull)
                        return "UNKNOWN";

                    return "ARCHIVED";
                }

                return StringTable.Lookup(7833);
            }
        }

        /// <summary>
        /// True only for the "ARCHIVED" case, so reports with unknown or future times are never
        /// treated as expired.
        /// </summary>
        public bool IsExpired { get { return ActiveStatus == "ARCHIVED"; } }

        /// <summary>
        /// Returns date range to display
        /// </summary>
        public string DateRange(bool useTwoLines)
        {
            // Without a start time there is no range to show, so the result is empty.
            if (StartTime.IsNull)
                return "";

            var relative = EndTime.GetRelativeDisplayString(StartTime);
            var separator = useTwoLines && relative.Contains(" thru ") ? " thru" : " thru";
            return StartTime + " for" + separator + relative;
        }

        /// <summary>
        /// Shortens the text to at most 65 characters for list display. Text that short is returned
        /// whole. Otherwise it cuts at the first newline if that comes before position 66, or else
        /// at the last space at or before position 65 with ".." added. If the chosen cut is under
        /// 20 characters it cuts at 65 instead.
        /// </summary>
        public string _GetTruncText()
        {
            if (Text == null)
                return "[EMPTY]";

            string text = Text.GetStringValue();
            const int maxChars = 65;

            if (Text.ByteCount <= maxChars || text.Length <= maxChars)
                return text;

            string suffix = string.Empty;

            int ind = text.IndexOf('\n');

            if (ind > maxChars || ind < 0)
            {
                suffix = "..";
                // Searches backward from index 65 over 65 characters; no space there gives -1,
                // which then falls below 20.
                ind = text.LastIndexOf(' ', maxChars, maxChars);
            }

            if (ind >= 20)
                return text.Substring(0, ind) + suffix;
            // By this point ByteCount is above 65, so the cut is always at 65 characters.
            return text.Substring(0, Math.Min((int)Text.ByteCount, maxChars)) + suffix;
        }

        public class Suas : IDisposable, lorriRo.Data.ISpatialDatabase<GeoShape>, MET.ISuas
        {
            /// <summary>
            /// The single instance handed to MET.ActiveSuas; all report data is static and shared
            /// across instances.
            /// </summary>
            public static NOTAM.Suas Instance = new NOTAM.Suas();

            /// <summary>
            /// AddReport resets its LastQueryRectangle so the layer runs a new query after a report
            /// changes.
            /// </summary>
            public static lorriRo.MapLayers.LineShapeSectorLayer AdsbMETLayer;

            /// <summary>
            /// Reports keyed by report number; writes and the rebuild in CheckForDuplicates lock on
            /// this dictionary.
            /// </summary>
            public static Dictionary<int, REF> AirspaceReports;

            public static Dictionary<int, REF> DuplicatesToIgnore;

            /// <summary>
            /// Number of reports flagged as duplicates when the shape list was last rebuilt;
            /// MetCount subtracts it.
            /// </summary>
            public static int DuplicateCount;

            static Suas()
            {
                AirspaceReports = new Dictionary<int, REF>();
                DuplicatesToIgnore = new Dictionary<int, REF>();
            }

            public bool IsAdsbSource { get { return true; } }
            public bool IsCorrupt { get { return false; } }
            public bool IsEnabled { get { return true; } }
            public static bool ShowOnMap { get { return MET.Suas.ShowOnMap; } }
            public static MET.ClassTypes ClassesShown { get { return MET.Suas.ClassesShown; } }

            public int MetCount
            {
                get
                {
                    CheckForDuplicates();

                    return AirspaceReports.Count - DuplicateCount;
                }
            }

            public List<AviationMap.IClickableLayer> ClickableLayer { get { return Map.VectorLayer.AdsbMETLayer; } }

            public static event Action ReportsUpdated;

            /// <summary>
            /// Expired reports are dropped, except during playback, when their times are moved to a
            /// window around now. A report whose number is already present replaces the old entry.
            /// The shape list is marked dirty so the next search rebuilds it. Listeners are told
            /// after the lock is released, and the instance becomes the active source when ADS-B
            /// data is preferred.
            /// </summary>
            public static void AddReport(int reportNumber, REF notamRef)
            {
                if (notamRef.Notam.IsExpired)
                {
                    if (AdsbDevice.Playback == null)
                        return;

                    notamRef.Notam.StartTime = new CoarseDate(Time.Now - TimeSpan.FromDays(1));
                    notamRef.Notam.EndTime = new CoarseDate(Time.Now + TimeSpan.FromDays(1));
                }

                lock (AirspaceReports)
                {
                    if (AirspaceReports.ContainsKey(reportNumber))
                        AirspaceReports.Remove(reportNumber);
                    AirspaceReports.Add(reportNumber, notamRef);
                    IsGeoShapeListDirty = true;
                    if (ShowOnMap)
                        AdsbMETLayer.LastQueryRectangle = default(GeoRectangle);
                }
                ReportsUpdated?.Invoke();

                if (MET.PreferAdsbMets && MET.ActiveSuas != Instance)
                    MET.ActiveSuas = Instance;
            }

            public bool IsActive { get; set; }
            public Action<List<GeoShape>> Filter { get; set; }

            /// <summary>
            /// Counts reports whose class shares any bit with ac, leaving out duplicates; iterating
            /// a copy of the keys lets the dictionary change without breaking the loop.
            /// </summary>
            public int GetAirmetClassCount(MET.ClassTypes ac)
            {
                int count = 0;
                var ar = new List<int>(AirspaceReports.Keys);
                foreach (var key in ar)
                {                    
                    var notam = AirspaceReports[key].Notam;
                    if ((notam.AirmetClass & ac) != 0)
                    {
                        if (!notam.IsShapeDuplicate)
                            count++;
                    }
                }
                return count;
            }

            /// <summary>
            /// Two reports match only when both have shapes with the same points in the same order,
            /// the same start and end times, and coded text of the same length that differs in no
            /// more than 50 bytes.
            /// </summary>
            private bool IsNotamDuplicateOfExisting(NOTAM notamIn, NOTAM notamInList)
            {
                var newShape = notamIn.Shape;
                var existingShape = notamInList.Shape;

                if (newShape == null || existingShape == null)
                    return false;
                if (newShape.Points.Count != existingShape.Points.Count)
                    return false;      
                for (var i = newShape.Points.Count - 1; i >= 0; i--)
                {
                    if (newShape.Points[i] != existingShape.Points[i])
                    {
                        return false;
                    }
                }

                if (notamIn.EndTime.CodedValue != notamInList.EndTime.CodedValue)
                    return false;

                if (notamIn.StartTime.CodedValue != notamInList.StartTime.CodedValue)
                    return false;

                if (!notamIn.Text.IsEqualTo(notamInList.Text, 50))
                    return false;

                return true;
            }

            /// <summary>
            /// Shares its flag with MET.Suas, so marking either side dirty forces the next rebuild
            /// here.
            /// </summary>
            public static bool IsGeoShapeListDirty
            {
                get
                {
                    return MET.Suas.IsAdsbMetShapeListDirty;
                }

                set
                {
                    MET.Suas.IsAdsbMetShapeListDirty = value;
                }
            }

            /// <summary>
            /// Application time after which the shape list is rebuilt even when it is not dirty;
            /// each rebuild sets it 30 seconds ahead.
            /// </summary>
            Time lastUpdate;
            /// <summary>
            /// Rebuilds GeoShapes when it is dirty or 30 seconds have passed, and otherwise returns
            /// the existing list. The rebuild compares each report with every later one and flags
            /// the earlier of a matching pair, so the newest copy stays visible. Expired reports
            /// are removed from the dictionary. DuplicateCount counts reports already flagged when
            /// the pass reached them, so one flagged in this pass is counted at the next rebuild.
            /// </summary>
            private List<GeoShape> CheckForDuplicates()
            {
                if (Time.ApplicationTime > lastUpdate)
                    IsGeoShapeListDirty = true;

                if (IsGeoShapeListDirty)
                {
                    int count = 0;
                    lastUpdate = Time.ApplicationTime + Time.FromSeconds(30);

                    lock (AirspaceReports)
                    {
                        // The flag is cleared inside the lock, before the rebuild, so a report
                        // added during the rebuild sets it again and causes another rebuild.
                        IsGeoShapeListDirty = false;
                        GeoShapes.Clear();
                        var values = new List<REF>(AirspaceReports.Values);

                        for (int i = 0; i < values.Count; i++)
                        {
                            NOTAM n = values[i].Notam;
                            if (n.IsShapeDuplicate)
                            {
                                count++;
                                continue;
                            }

                            if (n.IsExpired)
                                AirspaceReports.Remove(n.ReportNumber);
                            else
                            {
                                for (int j = i + 1; j < values.Count; j++)
                                {
                                    var compNotam = values[j].Notam;
                                    if (compNotam.IsShapeDuplicate)
                                        continue;

                                    if (IsNotamDuplicateOfExisting(n, compNotam))
                                    {
                                        n.Shape.IsDuplicate = true;
                                    }
                                }
                            }
                        }

                        DuplicateCount = count;

                        // Shapes are added grouped by class in this order, so drawing order
                        // follows it.
                        AddReport(values, MET.ClassTypes.Turbulence, MET.ClassTypes.IFR,
                            MET.ClassTypes.Ice, MET.ClassTypes.Lightning, MET.ClassTypes.SIGMET);
                    }
                }

                return GeoShapes;
            }

            /// <summary>
            /// For each class that is shown, adds the rendered shapes of reports whose class equals
            /// that class exactly, skipping reports with no overlay and flagged duplicates.
            /// </summary>
            private void AddReport(List<REF> refs, params MET.ClassTypes[] types)
            {
                for (int index = 0; index < types.Length; index++)
                {
                    MET.ClassTypes t = types[index];
                    if ((t & ClassesShown) != 0)
                    {
                        foreach (REF r in refs)
                        {
                            NOTAM.GraphicOverlay go = r.Notam.Shape;
                            if (r.Notam.AirmetClass == t && go != null && !go.IsDuplicate)
                                GeoShapes.Add((GeoShape)go.RenderedShape);
                        }
                    }
                }
            }

            public List<GeoShape> GeoShapes = new List<GeoShape>();

            /// <summary>
            /// Every Search overload ignores its area argument and returns the whole current shape
            /// list, rebuilt when needed.
            /// </summary>
            public void Search(MathUtil.DistanceFromLineCalculator dfl, ref List<GeoShape> bpItemsFound)
            {
                bpItemsFound = CheckForDuplicates();
            }

            public void Search(Coordinate point, ref List<GeoShape> itemsFound)
            {
                itemsFound = CheckForDuplicates();
            }

            public void Search(Coordinate point, Coordinate searchDistance, ref List<GeoShape> itemsFound)
            {
                itemsFound = CheckForDuplicates();
            }

            public void Search(GeoRectangle searchArea, ref List<GeoShape> items)
            {
                items = CheckForDuplicates();
            }

            /// <summary>
            /// After this GeoShapes is null, so any later Search or AddReport rebuild would fail;
            /// call it only when the instance is no longer used.
            /// </summary>
            public void Dispose()
            {
                GeoShapes.Clear();
                GeoShapes = null;
            }
        }

        /// <summary>
        /// A map shape whose details are read live from its owning NOTAM; Notam has to be set
        /// before any of these properties is read, as GenerateRenderedShape does.
        /// </summary>
        public class NotamShape : GeoShape, MET.IMetShape
        {
            public NOTAM Notam;

            public override string IdName { get; set; }

            public NotamShape() : base(GeoShape.Type.AdsbMET)
            { }

            public string AltitudeRange { get { return (Notam.Shape != null) ? Notam.Shape.GetAltRange() : ""; } }
            public MET.ClassTypes MetClass { get { return Notam.AirmetClass; } }
            public string Condition { get { return Notam.Condition; } }
            public bool IsMoreSevere { get { return Notam.IsMoreSevere; } }
            public bool IsOutlook { get { return Notam.IsOutlook; } }
        }
    }
}
