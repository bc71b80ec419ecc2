/*
 * Decodes ADS-B uplink records into NOTAM objects and graphic overlays, and keeps the results in
 * static dictionaries shared by every call. Decode reads the header with ReadBitValue and drops
 * any message whose location is not among the airports near the aircraft or the route; that
 * airport set is rebuilt at most every 90 seconds. Type 2 records carry text, which GetNotam
 * merges into ListFull. Along the way GetNotam builds TFR airspace, SIGMET or AIRMET shapes and
 * per-airport lists. Type 8 records carry geometry and are kept in ListShapes by report number,
 * where text reports later pick them up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace lorriRo.Adsb
{
    public partial class NOTAM
    {
        /// <summary> Decoder for ADSB NOTAM, weather and airspace messages </summary>
        public class AdsbParser
        {
            #region StaticDeclarations
            /// <summary>
            /// Airports whose messages are accepted, keyed by String4.CodedValue of the airport
            /// code. UpdateAirportsInScope clears and refills it. Decode also adds 4-character keys
            /// that matched through their last three characters, and these stay until the next
            /// rebuild.
            /// </summary>
            public static Dictionary<uint, Airport.Header> AirportsInScope = new Dictionary<uint, Airport.Header>();

            /// <summary>
            /// Application time after which Decode rebuilds AirportsInScope. It starts at minus ten
            /// minutes, so any non-negative application time triggers a rebuild on the first Decode
            /// call. After that, each rebuild moves it 90 seconds ahead.
            /// </summary>
            public static Time s_TimeForNextScopeUpdate = Time.FromMinutes(-10);

            // Counters and stats
            public static int NotamCount;
            /// <summary>
            /// Counts repeats of a known NOTAM whose text equals its stored main text.
            /// </summary>
            public static int NotamDuplicates;
            /// <summary>
            /// Counts text segments appended to an existing NOTAM because they matched neither its
            /// main text nor any stored segment.
            /// </summary>
            public static int NotamChanges;
            /// <summary>
            /// Largest TextList size reached by any NOTAM so far.
            /// </summary>
            public static int MaxAppends = 0;
            /// <summary>
            /// Incremented in Decode when a graphic record arrives for a shape that is already
            /// rendered, and in GetNotam for FSS, SIGMET and AIRMET reports.
            /// </summary>
            public static int MetUpdates;

            /// <summary>
            /// Counts GetNotam calls that pass the SUA filter, including calls then rejected
            /// because the NOTAM has expired.
            /// </summary>
            public static int NotamUpdates;
            /// <summary>
            /// Counts TFR text reports that UpdatedAndAddTfr turned into airspace.
            /// </summary>
            public static int TFRUpdates;

            /// <summary>
            /// Overlays keyed by report number. An entry can hold a null Overlay when GetNotam
            /// found no shape in the text. A later type 8 record with that number then fills the
            /// Overlay in, instead of being dropped as a repeat.
            /// </summary>
            public static Dictionary<int, GraphicOverlay.REF> ListShapes = new Dictionary<int, GraphicOverlay.REF>();
            /// <summary>
            /// Every accepted NOTAM keyed by its full id. GetNotam replaces the NOTAM inside the
            /// existing REF, so every holder of that REF sees the newest report.
            /// </summary>
            public static Dictionary<string, REF> ListFull = new Dictionary<string, REF>();
            /// <summary>
            /// NOTAMs that gained extra text segments, keyed by FullID; each is added only once.
            /// </summary>
            public static Dictionary<string, REF> ListAppended = new Dictionary<string, REF>();
            /// <summary>
            /// Lists of REFs per airport, keyed by the CodedValue of the NOTAM's ReferenceID.
            /// </summary>
            public static Dictionary<uint, List<REF>> AirportNotams = new Dictionary<uint, List<REF>>();

            /// <summary>
            /// Set in Decode each time GetNotam returns a result; TimeSinceLastNotam measures from
            /// it.
            /// </summary>
            public static Time TimeOfLastNotam;

            /// <summary>
            /// Buffer shared by all ShapeCoordinates enumerations. It is cleared when an
            /// enumeration starts, so two enumerations must not be stepped through interleaved.
            /// </summary>
            static System.Text.StringBuilder shapeTextBuilder = new System.Text.StringBuilder();
            #endregion

            /// <summary>
            /// Rebuilds AirportsInScope from scratch. It adds the airports within 60 NM of the
            /// aircraft, then those within 40 NM of each landing waypoint of the active route. Keys
            /// already present are kept, so an airport found in several areas is stored once, under
            /// the first search that found it. Each search is capped at 100 results.
            /// </summary>
            public static void UpdateAirportsInScope()
            {
                NavDB.Find.AirportsByArea(new GeoRectangle(AppState.AircraftStatus.Location, Distance.FromNauticalMiles(60)), 100, false, false);

                AirportsInScope.Clear();
                UpdateAirportsByScopedArea(AppState.AircraftStatus.Location, 60);
                // Walks the route from last waypoint to first; null entries are skipped and only
                // landing waypoints add an area.
                for (int i = AppState.ActiveFlightPlan.Route.Count - 1; i >= 0; i--)
                {
                    var wp = AppState.ActiveFlightPlan.Route[i];
                    if (wp != null)
                    {
                        if (wp.IsAirportLanding)
                            UpdateAirportsByScopedArea(wp.Location, 40);
                    }
                }
            }

            /// <summary>
            /// Adds every airport the area search returns whose coded code is not yet a key.
            /// Checking ContainsKey first keeps Dictionary.Add from throwing on a repeat.
            /// </summary>
            private static void UpdateAirportsByScopedArea(Coordinate location, int radius)
            {
                foreach (var id in NavDB.Find.AirportsByArea(new GeoRectangle(location, Distance.FromNauticalMiles(radius)), 100, false, false))
                {
                    string code = id.Airport.AirportCode.StringValue;
                    var code4 = new String4(code);
                    if (AirportsInScope.ContainsKey(code4.CodedValue)) continue;
                    AirportsInScope.Add(code4.CodedValue, id.Airport);
                }
            }

            /// <summary> Reads a signed angle of the given bit length </summary>
            static double DlacAngle(byte[] bytes, ref int bitIndex, int length, int denominatorExponent)
            {
                // Degrees per raw unit: 360 / 2^(length + denominatorExponent). For length 12 and
                // exponent 0 that is 360/4096, about 0.0879 degrees.
                double result = 360 / Math.Pow(2, length + denominatorExponent);

                // ReadBitValue returns -1 when the field runs past the buffer; that case is turned
                // into 0 below.
                int read = ReadBitValue(bytes, ref bitIndex, length);

                bool isNegative = false;

                // Only an exponent of 0 treats the top bit as a sign. With any other exponent the
                // raw value is taken as unsigned.
                if (denominatorExponent == 0)
                    isNegative = read >> length - 1 == 1;

                if (read < 0)
                    return 0;

                // Recovers the magnitude of a two's-complement field. The value is shifted to the
                // top of the int, inverted, shifted back and incremented. For length 12 and read
                // 0xFFF: shifted it is 0xFFF00000, inverted 0x000FFFFF, shifted back 0, plus 1
                // gives 1. The result is then -1 × 360/4096 degrees.
                if (isNegative) read = (~(read << 32 - length) >> 32 - length) + 1;

                result = read * result;

                if (isNegative)
                {
                    result = 0 - result;
                }

                return result;
            }

            /// <summary>
            /// ADSB Messages are structured as bits lower than the byte
            /// boundry. This method reads a specific length of bits.
            /// </summary>
            public static int ReadBitValue(byte[] bytes, ref int start, int length)
            {
                // Bits are read most significant first, crossing byte boundaries, and the value is
                // built up in an int. The longest field read in this file is 24 bits, so results
                // stay non-negative.
                int result = 0;
                int bitsRead = 0;

                // An out-of-range request returns -1 and leaves start unchanged. Callers test for
                // negative values, or let the -1 flow on, for example into the +1 of numPoints.
                if (bytes == null || start < 0 || length < 0 || (long)start + length > (long)bytes.Length * 8)
                    return -1;

                // Trace for bytes {0xAB, 0xCD}, start 4, length 8. The first pass takes the low
                // nibble 0x0B and shifts it up by 4 to give 0xB0. The second pass takes the top
                // nibble of 0xCD, 0x0C, and the result is 0xBC with start at 12.
                while (bitsRead < length)
                {
                    int byteIndex = start / 8;
                    int precedingBits = start % 8;
                    int countToGet = length - bitsRead;

                    byte max;
                    // The rest of the field fits in the current byte: shifting left drops the bits
                    // before it, and shifting right drops the bits after it.
                    if (precedingBits + countToGet <= 8)
                    {
                        max = (byte)((byte)(bytes[byteIndex] << precedingBits) >> (8 - countToGet));
                        start += countToGet;
                        bitsRead = length;
                    }
                    else
                    {
                        // The field runs past this byte: the rest of the byte is taken and the
                        // loop continues at the start of the next one.
                        max = (byte)((byte)(bytes[byteIndex] << precedingBits) >> precedingBits);
                        start += 8 - precedingBits;
                        bitsRead += 8 - precedingBits;
                    }

                    // Each chunk is placed above the bits still to be read, so the chunks
                    // concatenate in stream order.
                    result |= max << (length - bitsRead);
                }

                return result;
            }

            /// <summary>
            /// Decodes one uplink payload. It returns the last NOTAM accepted from its records,
            /// with earlier ones linked to it through NextNOTAM. It returns the stored NOTAM at
            /// once when a text record repeats a known report. It returns null when the location is
            /// out of scope, the record is malformed, a graphic record repeats a known shape, or
            /// nothing is accepted. The index and count parameters are not read; decoding always
            /// starts at bit 56 of bytes.
            /// </summary>
            public static NOTAM Decode(byte[] bytes, int index, int count, ProductId productID)
            {
                // Refresh the airports near the aircraft and along the route
                if (Time.ApplicationTime > s_TimeForNextScopeUpdate)
                {
                    // The scope is rebuilt before decoding, so the scope check below uses the
                    // current set of airports.
                    s_TimeForNextScopeUpdate = Time.ApplicationTime + Time.FromSeconds(90);
                    UpdateAirportsInScope();
                }

                string text = null;
                GraphicOverlay gl = null;
                GraphicOverlay.REF g = null;
                NOTAM temp = null;
                NOTAM n = null;

                // bitIndex is incremented each time a field is read.
                int bitIndex = 56; // Index of record type data

                // The record type is read once, and every record in the loop is handled as that
                // type.
                int recordType = ReadBitValue(bytes, ref bitIndex, 4);
                ReadBitValue(bytes, ref bitIndex, 4);
                int recordCount = ReadBitValue(bytes, ref bitIndex, 4);
                // These skipped bits bring bitIndex to 72, where the three-character location
                // field starts.
                bitIndex += 4;

                // Check NOTAM address. If not in AirportsInScope, bail.
                String4 notamReferenceOrReportNumber = DLACString.DLACtoString4(bytes, bitIndex, 3); // Three 6 bit chars
                Airport.Header airport = Airport.Header.Null;
                // Only a valid location is checked against the scope. With an invalid location,
                // airport stays Header.Null and decoding goes on.
                if (notamReferenceOrReportNumber.IsValid())
                {
                    if (!AirportsInScope.TryGetValue(notamReferenceOrReportNumber.CodedValue, out airport))
                    {
                        // For a 4-character location not in scope, its last three characters are
                        // tried. On a match the 4-character key is cached for the same airport, so
                        // the next message finds it directly.
                        if (notamReferenceOrReportNumber.Is4Chars())
                        {
                            var a = notamReferenceOrReportNumber.StringValue.Substring(1);
                            var str4 = new String4(a);
                            if (AirportsInScope.TryGetValue(str4.CodedValue, out airport))
                                AirportsInScope.Add(notamReferenceOrReportNumber.CodedValue, airport);
                        }
                    }
                    if (airport.IsNull)
                        return null;
                }

                // DLACtoString4 does not move bitIndex, so the location field is stepped over
                // here.
                bitIndex += 24;

                // One more 8-bit field is read and discarded before the records begin.
                ReadBitValue(bytes, ref bitIndex, 8);

                for (int record = 0; record < recordCount; record++)
                {
                    /// <summary>
                    /// Types 0 and 1 are skipped without reading, so with these types the loop runs
                    /// without touching the buffer.
                    /// </summary>
                    if (recordType == 0 || recordType == 1)
                        continue;

                    if (recordType == 2)
                    {
                        int maxLength = ReadBitValue(bytes, ref bitIndex, 16);
                        int refNumber = ReadBitValue(bytes, ref bitIndex, 14);
                        int year = ReadBitValue(bytes, ref bitIndex, 7);
                        int DomesticNotamFlag = ReadBitValue(bytes, ref bitIndex, 1);
                        bitIndex += 2; // skip two unused bits

                        // This size check comes after the header fields are read. Short payloads
                        // therefore still go through those reads, and a -1 from any of them is
                        // rejected by the next check.
                        if (bytes.Length <= 18)
                            return null;

                        if (maxLength < 0 || refNumber < 0 || year < 0 || DomesticNotamFlag < 0)
                            return null;

                        // The text field is maxLength bytes long, and bitIndex skips all of it
                        // whatever the decoded string's length is.
                        DLACString str = DLACString.Create(bytes, bitIndex, maxLength, out text);
                        bitIndex += 8 * maxLength;

                        // Known reports are looked up in ListFull under
                        // "product.location.reportNumber".
                        REF existing = GetNotamByReferenceNumber(String.Format(
                            "{0}.{1}.{2}", productID, notamReferenceOrReportNumber, refNumber));

                        if (existing != null)
                        {
                            // Changed text is kept as an extra segment instead of replacing the
                            // main text. A segment equal to one already in TextList is not added
                            // again.
                            if (!existing.Notam.Text.IsEqualTo(str, 0))
                            {
                                if (existing.Notam.TextList == null)
                                    existing.Notam.TextList = new List<DLACString>();

                                bool equalToTail = false;
                                foreach (var existingSeg in existing.Notam.TextList)
                                {
                                    if (!existingSeg.IsEqualTo(str, 0))
                                        continue;
                                    equalToTail = true;
                                    break;
                                }

                                if (!equalToTail)
                                {
                                    NotamChanges++;
                                    // The segment is cloned before it is stored.
                                    existing.Notam.TextList.Add(str.Clone());

                                    if (existing.Notam.TextList.Count > MaxAppends)
                                        MaxAppends = existing.Notam.TextList.Count;

                                    if (!ListAppended.ContainsKey(existing.Notam.FullID))
                                        ListAppended.Add(existing.Notam.FullID, existing);
                                }
                            }
                            else
                                NotamDuplicates++;

                            existing.Notam.UpdatesReceived++;

                            // A repeat ends decoding of the whole message and returns the stored
                            // NOTAM, not a new one.
                            return existing.Notam;
                        }

                        if (!str.IsNull)
                        {
                            // Text starting with "GG FDC" marks a TFR. Text starting with "SIGMET"
                            // forces the product to AIRMET unless it already is AIRMET.
                            bool isTFR = !string.IsNullOrEmpty(text) && text.StartsWith("GG FDC");
                            if (productID != ProductId.AIRMET && text.StartsWith("SIGMET"))
                                productID = ProductId.AIRMET;
                            // The new NOTAM is not stored yet; GetNotam at the end of this
                            // iteration decides whether it is kept.
                            n = new NOTAM(notamReferenceOrReportNumber, airport.AirportCode, refNumber, year, DomesticNotamFlag == 1, str, 8, productID, isTFR, text);
                        }
                    }
                    else if (recordType == 8)
                    {
                        // Discard 10 more bits
                        ReadBitValue(bytes, ref bitIndex, 10);

                        // Graphic records carry their own 14-bit report number, which is the key
                        // into ListShapes.
                        int referenceOrReportNumber = ReadBitValue(bytes, ref bitIndex, 14);
                        int reportYear = ReadBitValue(bytes, ref bitIndex, 7);
                        bitIndex += 4;
                        // The 4-bit overlay id is stored plus one, giving 1 to 16 (0 if the read
                        // failed).
                        byte overLayId = (byte)(ReadBitValue(bytes, ref bitIndex, 4) + 1);
                        int labelType = ReadBitValue(bytes, ref bitIndex, 1);

                        gl = new GraphicOverlay(notamReferenceOrReportNumber, airport.AirportCode, referenceOrReportNumber,
                                                reportYear, overLayId, ProductId.SUA);

                        // A shape already holding an overlay is treated as a repeat and the
                        // message is dropped. An entry with a null Overlay is filled with the new
                        // one, and the record is still decoded into it.
                        if (ListShapes.TryGetValue(referenceOrReportNumber, out g))
                        {
                            if (g.Overlay != null)
                            {
                                if (g.Overlay.RenderedShape != null)
                                    MetUpdates++;

                                AdsbDevice.Stats.NOTAMCount++;

                                return null;
                            }

                            g.Overlay = gl;
                        }

                        if (labelType == 0)
                        {
                            gl.ObjectLabelIndex = (short)ReadBitValue(bytes, ref bitIndex, 16);
                        }
                        else
                        {
                            // A text label is nine 8-bit positions long, so bitIndex moves 72
                            // bits.
                            gl.ObjectLabelText = DLACString.DLACtoString(bytes, bitIndex, 9);
                            bitIndex += 8 * 9;
                        }

                        ReadBitValue(bytes, ref bitIndex, 1);
                        int end = ReadBitValue(bytes, ref bitIndex, 1);
                        int qualifierExists = ReadBitValue(bytes, ref bitIndex, 1);

                        gl.ObjectElement = ReadBitValue(bytes, ref bitIndex, 5);
                        int objectType = ReadBitValue(bytes, ref bitIndex, 4);
                        int objectStatus = ReadBitValue(bytes, ref bitIndex, 4);

                        // A 4-bit type of 15 or a failed read (-1) leaves ObjectType unset. A
                        // status check of 0 to 15 only excludes the -1 failure value.
                        if (objectType >= 0 && objectType <= 14)
                            gl.ObjectType = (GraphicOverlay.ObjectTypes)(byte)objectType;
                        if (objectStatus >= 0 && objectStatus <= 15)
                            gl.ObjectStatus = (GraphicOverlay.ObjectStatuses)(byte)objectStatus;

                        // The 24-bit qualifier is present when the "end" flag is set, and the 16
                        // bits of parameter type and value are present when qualifierExists is
                        // set. Reading them conditionally keeps the following fields aligned.
                        if (end == 1)
                        {
                            gl.ObjectQualifier = ReadBitValue(bytes, ref bitIndex, 24);
                        }

                        if (qualifierExists == 1)
                        {
                            gl.ObjectParamType = (byte)ReadBitValue(bytes, ref bitIndex, 5);
                            gl.ObjectParamValue = (short)ReadBitValue(bytes, ref bitIndex, 11);
                        }

                        int startDateExist = ReadBitValue(bytes, ref bitIndex, 2);
                        int dateInterpretationMethod = ReadBitValue(bytes, ref bitIndex, 2);
                        int coordinateType = ReadBitValue(bytes, ref bitIndex, 4);
                        gl.OverlayOperator = (GraphicOverlay.OverlayOperators)(byte)ReadBitValue(bytes, ref bitIndex, 2);

                        // The 6-bit count is stored minus one, giving 1 to 64 points.
                        int numPoints = ReadBitValue(bytes, ref bitIndex, 6) + 1;

                        if (startDateExist > 0)
                        {
                            // A startDateExist of 1 reads the start time only (times 0), 2 reads
                            // the end time only (times 1), and 3 reads both in that order.
                            for (int times = (startDateExist == 2 ? 1 : 0); times <= (startDateExist == 1 ? 0 : 1); times++)
                            {
                                try
                                {
                                    // Method 1 sends month, day, hour and minute. Method 2 sends
                                    // day, hour and minute. Any other method sends only hour and
                                    // minute, and month and day come from the current UTC date. A
                                    // missing or out-of-range month or day falls back to today's.
                                    int startOrEndMonth = dateInterpretationMethod == 1 ? ReadBitValue(bytes, ref bitIndex, 8) : Time.UtcNow.Month;
                                    if (startOrEndMonth <= 0 || startOrEndMonth > 12)
                                        startOrEndMonth = Time.UtcNow.Month;

                                    int startOrEndDay = dateInterpretationMethod == 1 || dateInterpretationMethod == 2 ?
                                        ReadBitValue(bytes, ref bitIndex, 8) : Time.UtcNow.Day;
                                    if (startOrEndDay <= 0 || startOrEndDay > 31)
                                        startOrEndDay = Time.UtcNow.Day;

                                    // Hour and minute are wrapped into range. A failed read gives
                                    // -1, which still fails in the DateTime constructor and falls
                                    // back to the current time.
                                    int startOrEndHour = ReadBitValue(bytes, ref bitIndex, 8) % 24;
                                    int startOrEndMinute = ReadBitValue(bytes, ref bitIndex, 8) % 60;

                                    DateTime time;
                                    // The year is always the current UTC year. An impossible date
                                    // such as the 30th of February throws, and the current time is
                                    // used instead.
                                    try { time = new DateTime(Time.UtcNow.Year, startOrEndMonth, startOrEndDay, startOrEndHour, startOrEndMinute, 0); }
                                    catch
                                    {
                                        Log.WarnLimited("Oops", new object[] { startOrEndMonth, startOrEndDay, startOrEndHour, startOrEndMinute });
                                        time = Time.UtcNow;
                                    }

                                    // During playback the times cover one day either side of now,
                                    // whatever was decoded. The bits were read above anyway, so
                                    // the fields after them stay aligned.
                                    if (AdsbDevice.Playback != null)
                                    {
                                        gl.StartTime = new CoarseDate(Time.UtcNow - TimeSpan.FromDays(1));
                                        gl.EndTime = new CoarseDate(Time.UtcNow + TimeSpan.FromDays(1));
                                    }
                                    else
                                    {
                                        if (times == 0)
                                            gl.StartTime = new CoarseDate(time);
                                        else if (times == 1)
                                            gl.EndTime = new CoarseDate(time);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error("DecodeAlternativeNotam", new object[] { productID, e });
                                }
                            }
                        }

                        // coordinateType selects the point encoding. Any value not listed adds no
                        // points and leaves PointType and AltitudeReference unchanged.
                        switch (coordinateType)
                        {
                            case 1:
                                {
                                    for (int k = 0; k < numPoints; k++)
                                    {
                                        // Longitude comes before latitude in every encoding; 12
                                        // bits give about 0.088 degrees per unit.
                                        double longitude = DlacAngle(bytes, ref bitIndex, 12, 0);
                                        double latitude = DlacAngle(bytes, ref bitIndex, 12, 0);

                                        gl.AddPoint(Coordinate.FromDegrees(latitude, longitude), Altitude.Null);
                                    }

                                    gl.PointType = GraphicOverlay.PointTypes.Polygon;
                                    break;
                                }

                            case 2:
                                {
                                    for (int k = 0; k < numPoints; k++)
                                    {
                                        double longitude = DlacAngle(bytes, ref bitIndex, 14, 0);
                                        double latitude = DlacAngle(bytes, ref bitIndex, 14, 0);

                                        // The 4-bit altitude is in meters as raw × 3 − 5, so raw 0
                                        // is −5 m and raw 15 is 40 m.
                                        int altitude = ReadBitValue(bytes, ref bitIndex, 4) * 3 - 5;

                                        gl.AddPoint(Coordinate.FromDegrees(latitude, longitude), Altitude.FromMeters(altitude));
                                    }

                                    gl.AltitudeReference = GraphicOverlay.AltitudeReferences.AGL;
                                    gl.PointType = GraphicOverlay.PointTypes.Polygon;
                                    break;
                                }

                            case 3:
                            case 4:
                            case 9:
                            case 10:
                                {
                                    for (int k = 0; k < numPoints; k++)
                                    {
                                        // At 19 bits a unit is 360/524288, about 0.00069 degrees.
                                        double longitude = DlacAngle(bytes, ref bitIndex, 19, 0);
                                        double latitude = DlacAngle(bytes, ref bitIndex, 19, 0);

                                        // A missing coordinate ends the point list
                                        if (latitude == 0 || longitude == 0)
                                            break;

                                        // The 10-bit altitude is in hundreds of feet, from 0 to
                                        // 102300 ft.
                                        int altitude = ReadBitValue(bytes, ref bitIndex, 10) * 100;

                                        gl.AddPoint(Coordinate.FromDegrees(latitude, longitude), Altitude.FromFeet(altitude));
                                    }

                                    // Types 9 and 10 are individual points and the others
                                    // polygons; types 3 and 10 are MSL and types 4 and 9 AGL.
                                    gl.PointType = coordinateType == 9 || coordinateType == 10
                                        ? GraphicOverlay.PointTypes.IndividualPoints : GraphicOverlay.PointTypes.Polygon;
                                    gl.AltitudeReference = coordinateType == 3 || coordinateType == 10
                                        ? GraphicOverlay.AltitudeReferences.MSL : GraphicOverlay.AltitudeReferences.AGL;
                                    break;
                                }

                            case 5:
                                {
                                    for (int k = 0; k < numPoints; k++)
                                    {
                                        // Every field is read through DlacAngle and so comes out
                                        // in DlacAngle's degree scale. The offset and multiplier
                                        // are then applied to that value, and the result is
                                        // rounded by Convert.ToInt32.
                                        var ell = new GraphicOverlay.Ellipse()
                                        {
                                            RefX = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 12, 0) - 2048) * 5),
                                            RefY = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 12, 0) - 2048) * 5),
                                            RadiusX = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 8, 0)) * 5),
                                            RadiusY = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 8, 0)) * 5),
                                            Orientation = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 8, 0))),
                                        };
                                        gl.AddEllipse(ell);
                                    }
                                    gl.PointType = GraphicOverlay.PointTypes.Ellipse;
                                    break;
                                }

                            case 6:
                                {
                                    for (int k = 0; k < numPoints; k++)
                                    {
                                        var ell = new GraphicOverlay.Ellipse()
                                        {
                                            RefX = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 14, 0) - 8192) * 1.25),
                                            RefY = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 14, 0) - 8192) * 1.25),
                                            AltitudeLow = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 4, 0) * 3) - 5),
                                            AltitudeHigh = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 4, 0) * 3) - 5),
                                            RadiusX = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 14, 0)) * 1.25),
                                            RadiusY = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 14, 0)) * 1.25),
                                            Orientation = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 8, 0))),
                                        };
                                        gl.AddEllipse(ell);
                                    }
                                    gl.PointType = GraphicOverlay.PointTypes.Ellipse;
                                    gl.AltitudeReference = GraphicOverlay.AltitudeReferences.AGL;
                                    break;
                                }

                            case 7:
                            case 8:
                                {
                                    for (int k = 0; k < numPoints; k++)
                                    {
                                        // A prism holds two corner coordinates, a bottom and top
                                        // altitude in steps of 500, two 9-bit values divided by 5,
                                        // and an 8-bit orientation.
                                        var pri = new GraphicOverlay.Prism();

                                        double longitude = DlacAngle(bytes, ref bitIndex, 18, 0);
                                        double latitude = DlacAngle(bytes, ref bitIndex, 18, 0);
                                        pri.Bottom = Coordinate.FromDegrees(latitude, longitude);
                                        longitude = DlacAngle(bytes, ref bitIndex, 18, 0);
                                        latitude = DlacAngle(bytes, ref bitIndex, 18, 0);
                                        pri.Top = Coordinate.FromDegrees(latitude, longitude);
                                        pri.AltitudeBottom = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 7, 0) * 500));
                                        pri.AltitudeTop = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 7, 0) * 500));
                                        pri.rLon = DlacAngle(bytes, ref bitIndex, 9, 0) / 5;
                                        pri.rLat = DlacAngle(bytes, ref bitIndex, 9, 0) / 5;
                                        pri.Orientation = Convert.ToInt32((DlacAngle(bytes, ref bitIndex, 8, 0)));
                                        if (gl.Prisms == null)
                                            gl.Prisms = new List<GraphicOverlay.Prism>();
                                        gl.Prisms.Add(pri);
                                    }
                                    gl.PointType = GraphicOverlay.PointTypes.Prism;
                                    // Type 7 is MSL and type 8 AGL.
                                    gl.AltitudeReference = coordinateType == 7
                                        ? GraphicOverlay.AltitudeReferences.MSL : GraphicOverlay.AltitudeReferences.AGL;
                                    break;
                                }
                        }
                    }

                    // Handle the graphic overlay
                    if (gl != null)
                    {
                        // gl and g are declared outside the record loop, so once g is set, later
                        // records in the same message do not register their overlays here.
                        if (g == null)
                        {
                            // Only overlays with at least two entries in Points are registered;
                            // one with a single point or none is not kept in ListShapes.
                            if (gl.Points != null && gl.Points.Count > 1)
                            {
                                g = new GraphicOverlay.REF(gl);
                                ListShapes.Add(gl.ReportNumber, g);
                            }
                        }
                    }

                    /// <summary>
                    /// Only text records set n; each is passed to GetNotam once, and n is then
                    /// cleared so the next record starts fresh.
                    /// </summary>
                    if (n == null)
                        continue;

                    var r = GetNotam(n.FullID, n, text);
                    n = null;
                    if (r == null)
                        continue;

                    TimeOfLastNotam = Time.ApplicationTime;

                    /// <summary>
                    /// Accepted NOTAMs are chained in arrival order, and temp ends as the last of
                    /// them, which is what Decode returns.
                    /// </summary>
                    if (temp != null)
                        temp.NextNOTAM = r.Notam;
                    temp = r.Notam;
                }

                return temp;
            }

            /// <summary>
            /// Stores or refreshes a decoded NOTAM and returns its REF, or returns null when the
            /// NOTAM is rejected. A new full id creates a REF and may build TFR or SUA data. A
            /// known id keeps its REF and moves its count, condition and shape onto the new NOTAM.
            /// Weather products then get a condition and shape, and the REF is added to its
            /// airport's list.
            /// </summary>
            private static REF GetNotam(string fullId, NOTAM notam, string fullText)
            {
                // SUA products without a reference location are rejected before anything is
                // counted or stored.
                if (notam.Product == Products.SUA && notam.ReferenceID.IsEmpty())
                    return null;

                NotamUpdates++;
                if (!notam.EndTime.IsNull && !notam.EndTime.IsForever && AdsbDevice.Playback == null)
                {
                    // Expired reports are kept for six hours past their end. An end at 12:00 UTC
                    // is rejected from 18:00 UTC on, except during playback.
                    var date = notam.EndTime.GetFullDateTime().AddHours(6);
                    if (Time.UtcNow > date)
                        return null;
                }

                // Search existing notams
                REF r;
                if (ListFull.TryGetValue(fullId, out r))
                {
                    // The new NOTAM adds the old one's UpdatesReceived to its own and inherits its
                    // condition and, when it has none, its shape. It then takes the old one's
                    // place in the same REF.
                    notam.UpdatesReceived += r.Notam.UpdatesReceived;

                    notam.Condition = r.Notam.Condition;

                    // Transfer the shape to the new report if the new one has none
                    if (notam.Shape == null && r.Notam.Shape != null)
                        notam.Shape = r.Notam.Shape;

                    r.Notam = notam;
                }

                if (r == null)
                {
                    r = new REF(notam);
                    NotamCount++;
                    ListFull.Add(fullId, r);

                    // TFR and SUA data are built only when an id is first seen, not on later
                    // updates.
                    if (fullText.StartsWith("GG FDC"))
                    {
                        if (UpdatedAndAddTfr(r.Notam, fullText))
                            TFRUpdates++;
                    }

                    if (fullText.StartsWith("!FSS") || notam.Product == Products.SIGMET)
                    {
                        MetUpdates++;
                        UpdatedAndAddSuaReport(r.Notam, fullText);
                        Suas.AddReport(notam.ReportNumber, r);
                    }
                }

                // This runs for both new and updated reports, but only while the NOTAM has no
                // shape yet.
                if (notam.Product == Products.AIRMET || notam.Product == Products.SIGMET)
                {
                    MetUpdates++;

                    if (notam.Shape == null)
                    {
                        if (fullText != null)
                        {
                            // The condition and outlook flag are worked out from the text only
                            // when no condition was inherited or set earlier.
                            if (notam.Condition == null)
                            {
                                notam.Condition = ProcessCondition(fullText, notam);
                                notam.IsOutlook = isOutlook(fullText);
                            }
                        }

                        GraphicOverlay.REF gltemp;
                        // A shape already decoded from a graphic record for this report number
                        // takes priority over parsing the text.
                        if (ListShapes.TryGetValue(notam.ReportNumber, out gltemp))
                        {
                            notam.Shape = gltemp.Overlay;
                        }
                        else
                        {
                            // Attempt to create a shape
                            GraphicOverlay overlay = ProcessShape(notam, fullText);
                            if (overlay != null)
                                overlay.GenerateRenderedShape(notam);
                            // The REF is stored even when the overlay is null. A later graphic
                            // record with this report number can then fill it, and the text is not
                            // parsed again.
                            notam.Shape = overlay;
                            gltemp = new GraphicOverlay.REF(overlay);
                            ListShapes.Add(notam.ReportNumber, gltemp);
                        }

                        if (notam.Shape != null)
                        {
                            // A NOTAM without its own start time takes both start and end from the
                            // shape when the shape has a start time.
                            if (notam.StartTime.IsNull)
                            {
                                if (!notam.Shape.StartTime.IsNull)
                                {
                                    notam.StartTime = notam.Shape.StartTime;
                                    notam.EndTime = notam.Shape.EndTime;
                                }
                            }

                            notam.Shape.GenerateRenderedShape(notam);

                            if (!Suas.AirspaceReports.ContainsKey(notam.ReportNumber))
                                Suas.AddReport(notam.ReportNumber, r);
                        }
                    }
                }

                // Add new Airport NOTAM
                String4 refId = notam.ReferenceID;
                // Each call that reaches this point appends r, whether r was just created or found
                // in ListFull.
                if (refId.IsValid())
                {
                    List<REF> notamsList;
                    if (!AirportNotams.TryGetValue(notam.ReferenceID.CodedValue, out notamsList))
                    {
                        notamsList = new List<REF>();
                        AirportNotams.Add(notam.ReferenceID.CodedValue, notamsList);
                    }

                    notamsList.Add(r);
                }

                return r;
            }

            /// <summary>
            /// Returns null when the key is not in ListFull.
            /// </summary>
            static REF GetNotamByReferenceNumber(string fulltext)
            {
                REF r;
                ListFull.TryGetValue(fulltext, out r);
                return r;
            }

            /// <summary>
            /// Elapsed application time since Decode last accepted a NOTAM.
            /// </summary>
            public static Time TimeSinceLastNotam
            {
                get { return Time.ApplicationTime - TimeOfLastNotam; }
            }

            /// <summary>
            /// Builds a SIGMET overlay from route-style text that follows a marker. It returns null
            /// if the marker is absent, if any point cannot be resolved, if no points result, or if
            /// parsing throws. The overlay gets id 1 and the NOTAM's reference, report number and
            /// year.
            /// </summary>
            private static GraphicOverlay ProcessShape(NOTAM notam, string text)
            {
                try
                {
                    int start = text.IndexOf(StringTable.Lookup(318457));
                    if (start < 0)
                        return null;

                    var overlay = new GraphicOverlay(notam.ReferenceID, notam.AirportCode, notam.ReportNumber, notam.ReportYear, 1, ProductId.SIGMET);
                    foreach (var point in ShapeCoordinates(text, start))
                    {
                        // A single unresolved point discards the whole shape rather than drawing a
                        // partial one.
                        if (point.IsNull)
                            return null;
                        overlay.AddPoint(point, Altitude.Null);
                    }

                    if (overlay.Points != null && overlay.Points.Count > 0)
                        return overlay;
                    return null;
                }
                catch (Exception e)
                {
                    Log.ErrorLimited(StringTable.Lookup(318463), new object[] { text, e });
                    return null;
                }
            }

            /// <summary>
            /// Yields the points of a shape written as dash-separated parts, starting five
            /// characters after startOffset. Each part is either an ident or "distance+direction
            /// ident", and the offset form resolves to the point that distance and bearing from the
            /// ident. A Coordinate.Null is yielded whenever parsing fails.
            /// </summary>
            private static IEnumerable<Coordinate> ShapeCoordinates(string text, int startOffset)
            {
                var reader = new StringReader(text.Substring(startOffset + 5));
                shapeTextBuilder.Length = 0;
                string line = reader.ReadLine();
                string next = reader.ReadLine();
                bool isFirst = true;
                // All lines except the last are joined with single spaces; the last line is
                // handled below.
                while (next != null)
                {
                    if (isFirst)
                        isFirst = false;
                    else
                        shapeTextBuilder.Append(' ');
                    shapeTextBuilder.Append(line);
                    line = next;
                    next = reader.ReadLine();
                }
                reader.Close();
                reader.Dispose();

                // The last line is used only if its end marker comes after its first character. It
                // is cut at that marker, or earlier at a second marker found before it.
                int endIndex = line != null ? line.IndexOf(StringTable.Lookup(317314)) : -1;
                if (endIndex > 0)
                {
                    if (!isFirst)
                        shapeTextBuilder.Append(' ');
                    int altIndex = line.IndexOf(StringTable.Lookup(312642));
                    int length = altIndex > 0 && altIndex < endIndex ? altIndex : endIndex;
                    shapeTextBuilder.Append(line.Substring(0, length));
                }

                string shapeText = shapeTextBuilder.ToString();
                // The first replacement is done once for all occurrences. The second is repeated
                // until its pattern is gone, because one pass of Replace can leave new matches.
                if (shapeText.Contains(StringTable.Lookup(312649)))
                    shapeText = shapeText.Replace(StringTable.Lookup(312649), StringTable.Lookup(46263));
                while (shapeText.Contains(StringTable.Lookup(61573)))
                    shapeText = shapeText.Replace(StringTable.Lookup(61573), " ");

                string[] parts = shapeText.Split('-');
                // With fewer than two parts, Null is yielded first, which makes ProcessShape give
                // up at once.
                if (parts.Length < 2)
                    yield return Coordinate.Null;

                Coordinate previous = Coordinate.Null;
                foreach (string part in parts)
                {
                    int spaceIndex = part.IndexOf(' ');
                    // The ident is the text after the first space, or the whole part when there is
                    // none; trailing spaces are removed.
                    string ident = spaceIndex < 0 ? part : part.Substring(spaceIndex + 1);
                    while (ident.EndsWith(" "))
                        ident = ident.Substring(0, ident.Length - 1);

                    // The previous location is passed as a position hint for the search, and it is
                    // replaced by the ident's location, not by any offset point.
                    previous = GetAirportCoordinate(ident, previous);
                    if (previous.IsNull)
                    {
                        Log.WarnLimited(StringTable.Lookup(312654), new object[] { part, shapeText, text });
                        yield return Coordinate.Null;
                        yield break;
                    }

                    // A part with no space, or one starting with a space, is yielded as the
                    // ident's own location.
                    if (spaceIndex <= 0)
                    {
                        yield return previous;
                        continue;
                    }

                    int digitCount = 0;
                    for (int i = 0; i < part.Length && char.IsDigit(part[i]); i++)
                        digitCount++;

                    if (digitCount <= 0)
                    {
                        Log.WarnLimited(StringTable.Lookup(312716), new object[] { part, shapeText, text });
                        yield return Coordinate.Null;
                        yield break;
                    }

                    // For a part like "20XX ABC", the leading digits give 20 NM, "XX" is passed to
                    // ParseCompassDirection and "ABC" is the ident. A zero distance or an unparsed
                    // direction skips the part without yielding anything.
                    int distance = int.Parse(part.Substring(0, digitCount));
                    Angle bearing = ParseCompassDirection(part.Substring(digitCount, spaceIndex - digitCount));
                    if (distance <= 0 || !bearing.IsValid)
                        continue;

                    yield return Utilities.Geo.FindCoordinateAtDistanceAndBearing(previous, Distance.FromNauticalMiles(distance), bearing);
                }
            }

            /// <summary>
            /// Maps sixteen table entries to multiples of 360 base units, from 0 to 5400. Any other
            /// text returns Angle.Null, and the caller then skips the part unless the result
            /// reports IsValid.
            /// </summary>
            private static Angle ParseCompassDirection(string direction)
            {
                if (direction == StringTable.Lookup(52297)) return Angle.FromBaseUnits(0);
                if (direction == StringTable.Lookup(318008)) return Angle.FromBaseUnits(360);
                if (direction == StringTable.Lookup(13971)) return Angle.FromBaseUnits(720);
                if (direction == StringTable.Lookup(318012)) return Angle.FromBaseUnits(1080);
                if (direction == StringTable.Lookup(61691)) return Angle.FromBaseUnits(1440);
                if (direction == StringTable.Lookup(317952)) return Angle.FromBaseUnits(1800);
                if (direction == StringTable.Lookup(13974)) return Angle.FromBaseUnits(2160);
                if (direction == StringTable.Lookup(317956)) return Angle.FromBaseUnits(2520);
                if (direction == StringTable.Lookup(46218)) return Angle.FromBaseUnits(2880);
                if (direction == StringTable.Lookup(317960)) return Angle.FromBaseUnits(3240);
                if (direction == StringTable.Lookup(13977)) return Angle.FromBaseUnits(3600);
                if (direction == StringTable.Lookup(317964)) return Angle.FromBaseUnits(3960);
                if (direction == StringTable.Lookup(46220)) return Angle.FromBaseUnits(4320);
                if (direction == StringTable.Lookup(317968)) return Angle.FromBaseUnits(4680);
                if (direction == StringTable.Lookup(13980)) return Angle.FromBaseUnits(5040);
                if (direction == StringTable.Lookup(317972)) return Angle.FromBaseUnits(5400);
                return Angle.Null;
            }

            /// <summary>
            /// Resolves an ident to a position. An airport match is used first; otherwise the
            /// nearest object of any type with that code is searched near ownerPosition. If neither
            /// is found, Coordinate.Null is returned.
            /// </summary>
            static Coordinate GetAirportCoordinate(string ident, Coordinate ownerPosition)
            {
                Airport.Header ah = NavDB.Find.AirportByCode(ident);

                // Search for airport first
                if (ah.IsValid)
                    return ah.Location;

                // else search other locations
                NavDB.GeoSearchable gs = NavDB.Find.ObjectByCode(ident, NavDB.Find.ResultsType.AllTypes, false, false, ownerPosition);

                if (gs != null)
                    return gs.ObjectLocation;

                return Coordinate.Null;
            }

            /// <summary>
            /// Replaces each Environment.NewLine with a space. If the text contains any space, each
            /// remaining '\n' is replaced too, so a single-line result can be searched across line
            /// breaks.
            /// </summary>
            private static void FormatSigmet(ref string fulltext)
            {
                var orig = fulltext.Replace(Environment.NewLine, " ");

                var normalized = orig;

                if (normalized.Contains(" "))
                {
                    normalized = normalized.Replace('\n', ' ');
                }

                fulltext = normalized;
            }

            /// <summary>
            /// Attaches a shape parsed from FSS or SIGMET text and returns whether one was found.
            /// When there is no shape the NOTAM is left as it was. Otherwise it takes start and end
            /// times from the text after "GRAPHIC FD3" when that tag is present, then renders the
            /// shape.
            /// </summary>
            private static bool UpdatedAndAddSuaReport(NOTAM notam, string text)
            {
                int graphicFD3 = text.IndexOf("GRAPHIC FD3");
                string startTag, endTag;

                var overlay = ProcessSigmetGraphic(notam, text);
                if (overlay == null)
                    return false;
                notam.Shape = overlay;

                // The tag must be found beyond the second character, with at least 13 characters
                // after it.
                if (graphicFD3 > 1 && text.Length >= graphicFD3 + "GRAPHIC FD3".Length + 1 + 6 + 6)
                {
                    // The start tag is the six characters right after "GRAPHIC FD3", and the end
                    // tag the six starting seven characters after it; both are parsed by
                    // CoarseDate.
                    startTag = text.Substring(graphicFD3 + "GRAPHIC FD3".Length, 6);
                    endTag = text.Substring(graphicFD3 + "GRAPHIC FD3".Length + 1 + 6, 6); // + 1 for space
                    notam.StartTime = new CoarseDate(startTag, 0);
                    notam.EndTime = new CoarseDate(endTag, 0);
                    overlay.StartTime = notam.StartTime;
                    overlay.EndTime = notam.EndTime;
                }

                overlay.GenerateRenderedShape(notam);
                return true;
            }

            /// <summary>
            /// Parses a SIGMET area from text. Boundary form: a dash-separated list of fixed-format
            /// positions up to the next '.'. Centre form: a position plus a radius, turned into a
            /// 24-point circle. Text fitting neither goes to ProcessShape. Only results with at
            /// least three points become an overlay, and any exception gives null.
            /// </summary>
            private static GraphicOverlay ProcessSigmetGraphic(NOTAM notam, string text)
            {
                GraphicOverlay overlay;
                try
                {
                    List<Coordinate> points = null;
                    FormatSigmet(ref text);

                    notam.Condition = ProcessCondition(text, notam);
                    // IsMoreSevere is set for every report that reaches this method, whatever
                    // condition ProcessCondition finds.
                    notam.IsMoreSevere = true;
                    notam.IsOutlook = isOutlook(text);

                    int boundary = text.IndexOf(StringTable.Lookup(318053));
                    if (boundary >= 1)
                    {
                        int start = boundary + StringTable.Lookup(318053).Length;
                        int end = text.IndexOf('.', start + 1);
                        // A boundary with no '.' after it gives end −1, which is less than start,
                        // so the method returns null.
                        if (end < start)
                            return null;

                        var strPoints = text.Substring(start, end - start).Replace(" ", "").Replace(Environment.NewLine, "").Split('-');
                        points = new List<Coordinate>(strPoints.Length);
                        for (int index = 0; index < strPoints.Length; index++)
                        {
                            // Each item must hold the 11-character layout of GetLocationFtFaa.
                            // Items that parse to Coordinate.Null are still added, and a short
                            // item throws into the catch below.
                            var pt = GetLocationFtFaa(strPoints[index]);
                            points.Add(pt);
                        }
                    }
                    else
                    {
                        // The centre position starts four characters past the marker. A missing
                        // marker gives −1 + 4 = 3, which fails the check. The 12 characters after
                        // that point must be followed by a '.'.
                        int iend = text.IndexOf(StringTable.Lookup(318048)) + 4;
                        if (iend < 4 || text[iend + 12] != '.')
                            return ProcessShape(notam, text);

                        Coordinate center = GetLocationFtFaa(text.Substring(iend, 12).Replace(" ", ""));
                        if (center.IsNull)
                            return null;

                        int radius = 0;
                        int radiusIndex = text.IndexOf(StringTable.Lookup(318059));
                        if (radiusIndex > 1)
                        {
                            int digits = 0;
                            // The radius is the run of digits immediately before the radius
                            // marker; without digits or a positive value it defaults to 50 NM.
                            while (char.IsDigit(text[radiusIndex - digits - 1]))
                                digits++;
                            string radiusText = text.Substring(radiusIndex - digits, digits);
                            if (digits > 0)
                                Utilities.TryParse(radiusText, ref radius);
                        }

                        if (radius <= 0)
                            radius = 50;

                        points = new List<Coordinate>(_CreateCircleShape(center, Distance.FromNauticalMiles(radius)));
                    }

                    if (points == null || points.Count < 3)
                        overlay = null;
                    else
                        overlay = new GraphicOverlay(notam.ReferenceID, notam.AirportCode, notam.ReportNumber, notam.ReportYear, 1, ProductId.SIGMET)
                                      {Points = points};
                }
                catch (Exception e)
                {
                    Log.WarnLimited("Sigmet parse", new object[] { e.Message, text });
                    overlay = null;
                }

                return overlay;
            }

            /// <summary>
            /// Parses a position in the layout H DD MM H DDD MM after spaces are removed.
            /// "N3830W12215" gives 38°30' north and 122°15' west. Strings shorter than 11
            /// characters throw.
            /// </summary>
            static Coordinate GetLocationFtFaa(string location)
            {
                location = location.Replace(" ", "");

                char lat = location[0];
                string latd = location.Substring(1, 2);
                string latm = location.Substring(3, 2);
                char lon = location[5];
                string lond = location.Substring(6, 3);
                string lonm = location.Substring(9, 2);

                return GetLocationFromConvertedLatLong(lat, latd, latm, lon, lond, lonm);
            }

            /// <summary>
            /// Returns Coordinate.Null if any of the four numbers fails to parse. 'S' and 'W'
            /// negate the degrees; any other hemisphere letter leaves them positive. Minutes are
            /// passed unsigned.
            /// </summary>
            static Coordinate GetLocationFromConvertedLatLong(char ns, string latDeg, string latMin,
                                                              char me, string lonDeg, string lonMin)
            {
                int dLat = 0;
                int mLat = 0;
                int dLon = 0;
                int mLon = 0;

                if (!Utilities.TryParse(latDeg, ref dLat)
                    || !Utilities.TryParse(latMin, ref mLat)
                    || !Utilities.TryParse(lonDeg, ref dLon)
                    || !Utilities.TryParse(lonMin, ref mLon))
                    return Coordinate.Null;

                if (ns == 'S')
                    dLat = dLat * -1;
                if (me == 'W')
                    dLon = dLon * -1;

                Coordinate1 latitude = Coordinate1.FromDegreesAndMinutes(dLat, mLat);
                Coordinate1 longitude = Coordinate1.FromDegreesAndMinutes(dLon, mLon);

                return new Coordinate(latitude, longitude);
            }

            #region TFR

            /// <summary>
            /// Builds a circular TFR airspace from text that has a radius before "GG FDC" and a
            /// centre position after it, and sends it to the TFR update database. It returns false
            /// if the text does not fit this layout, and also if any step throws.
            /// </summary>
            private static bool UpdatedAndAddTfr(NOTAM notam, string text)
            {
                try
                {
                    int iend = text.IndexOf("GG FDC");
                    // The header must be at index 5 or more. An index below 10 makes the next
                    // Substring throw, and the catch returns false.
                    if (iend < 5)
                        return false;

                    // The text before the header gives the radius in nautical miles
                    var check = text.Substring(iend - 10, 10);
                    if (!check.EndsWith("AIRSPACE"))
                        return false;

                    // Everything before the eight characters ahead of the header, with trailing
                    // spaces trimmed, is kept. The radius is the last word of that text minus its
                    // two final characters. "X 3NM" gives "3".
                    check = text.Substring(0, iend - "AIRSPACE".Length).TrimEnd();
                    int endOfWhitespace = check.LastIndexOf(' ');
                    if (endOfWhitespace < 0)
                        return false;
                    string nautMiles = check.Substring(endOfWhitespace + 1, check.Length - endOfWhitespace - 3);
                    double distance = 10;
                    if (!Utilities.TryParse(nautMiles, ref distance))
                        return false;

                    // Positions are read starting right after "GG FDC".
                    var start = iend + "GG FDC".Length;

                    // Determine the position of the space following the first space at least 11 characters in.
                    var index = text.IndexOf(' ', start + 1) - start;
                    if (index < 11)
                        index = 11;

                    if (index != 11 && index != 21)
                        return false;

                    // An 11-character span reads DDMM, a hemisphere letter, DDDMM and a second
                    // hemisphere letter. In the 21-character form the letters are at offsets 9 and
                    // 20 and the longitude at 10 to 14; offsets 4 to 8 and 15 to 19 are not read.
                    bool isRadius = index == 21;
                    string coords = text.Substring(start, index);
                    string deg1 = coords.Substring(0, 2);
                    string min1 = coords.Substring(2, 2);
                    char hemi1 = coords[isRadius ? 9 : 4];
                    string deg2 = coords.Substring(isRadius ? 10 : 5, 3);
                    string min2 = coords.Substring(isRadius ? 13 : 8, 2);
                    char hemi2 = coords[isRadius ? 20 : 10];

                    Coordinate coord = GetLocationFromConvertedLatLong(hemi1, deg1, min1, hemi2, deg2, min2);
                    if (coord.IsNull)
                        return false;
                    Distance radius = Distance.FromNauticalMiles(distance);

                    var poly = new GeoShape.Part();
                    // The TFR outline is a 24-point circle of the parsed radius around the centre.
                    poly.Points = _CreateCircleShape(coord, radius);
                    var tfr = new Airspace.TFR();
                    tfr.Notam = notam;
                    tfr.AddPart(poly);
                    tfr.CalcMBR();
                    tfr.Name = StringTable.Lookup(318126) + notam.ReportNumber;

                    string nameTag = StringTable.Lookup(318132);
                    int nameStart = text.IndexOf(nameTag);
                    // A name tag found past the second character appends the text up to the
                    // closing marker, if that text is 5 to 49 characters long; the characters from
                    // one table entry are replaced along the way.
                    if (nameStart > 1)
                    {
                        nameStart += nameTag.Length;
                        int nameLength = text.IndexOf(StringTable.Lookup(318118), nameStart) - nameStart;
                        if (nameLength > 4 && nameLength < 50)
                            tfr.Name = tfr.Name + StringTable.Lookup(44962) + text.Substring(nameStart, nameLength).Replace(StringTable.Lookup(318099), StringTable.Lookup(318110));
                    }

                    tfr.DateRange = StringTable.Lookup(35801) + notam.DateRange(true);
                    tfr.LowAltitudeType = Airspace.AltitudeType.Surface;
                    // Every TFR built here spans from the surface to 60000 ft MSL, with category 1
                    // and the report number as its id.
                    tfr.HighAltitude = Altitude.FromFeet(60000);
                    tfr.HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetMSL;
                    tfr.TfrStartDate = notam.StartTime.ToIntDate();
                    tfr.TfrEndDate = notam.EndTime.ToIntDate();
                    tfr.ID = notam.ReportNumber;
                    tfr.CategoryID = 1;
                    tfr.Active = StringTable.Lookup(318178) + notam.StartTime.ToString() + StringTable.Lookup(318185) + notam.EndTime.ToString();
                    Airspace.TFR.UpdatesDatabase.Instance.ProcessUpdate(tfr);

                    return true;
                }
                catch (Exception e)
                {
                    Log.WarnLimited(StringTable.Lookup(318193), new object[] { e.Message, text });
                    return false;
                }
            }

            #endregion

            /// <summary>
            /// Maps the condition strings made by ProcessCondition to MET classes. Both the VFR and
            /// the IFR strings give IFR, and an unknown string or null gives _None.
            /// </summary>
            public static MET.ClassTypes GetAirmetClass(string condition)
            {
                if (condition == "TFR/Turbulence")
                    return MET.ClassTypes.Turbulence;
                if (condition == "TFR/Ice")
                    return MET.ClassTypes.Ice;
                if (condition == "TFR/VFR")
                    return MET.ClassTypes.IFR;
                if (condition == "TFR/IFR")
                    return MET.ClassTypes.IFR;
                if (condition == "TFR/Convective")
                    return MET.ClassTypes.Lightning;
                if (condition == "TFR/INTL_SIGMET")
                    return MET.ClassTypes.SIGMET;
                return MET.ClassTypes._None;
            }

            /// <summary>
            /// Returns 24 points 15 degrees apart at the given distance from loc, starting at
            /// bearing 0; point 6 is at 90 degrees. The first point is not repeated at the end.
            /// </summary>
            protected static Coordinate[] _CreateCircleShape(Coordinate loc, Distance radius)
            {
                Coordinate[] points = new Coordinate[24];
                for (int i = 0; i < 24; i++)
                {
                    Angle bearing = Angle.FromDegrees(i * 15);
                    points[i] = Utilities.Geo.FindCoordinateAtDistanceAndBearing(loc, radius, bearing);
                }
                return points;
            }

            /// <summary>
            /// The first match in this order wins, so text containing both "TURBULENCE" and "ICING"
            /// is classed as turbulence. Only the "TURBULENCE" match also sets IsMoreSevere. Text
            /// matching nothing returns null.
            /// </summary>
            private static string ProcessCondition(string text, NOTAM notam)
            {
                if (text.Contains("TURBULENCE"))
                {
                    notam.IsMoreSevere = true;
                    return "TFR/Turbulence";
                }
                if (text.Contains(StringTable.Lookup(312611)))
                    return "TFR/Turbulence";
                if (text.Contains("ICING"))
                    return "TFR/Ice";
                if (text.Contains(StringTable.Lookup(312634)))
                    return "TFR/IFR";
                if (text.Contains("VFR"))
                    return "TFR/VFR";
                if (text.Contains(StringTable.Lookup(312678)))
                    return "TFR/Turbulence";
                if (text.Contains(StringTable.Lookup(312685)))
                    return "TFR/Convective";
                return null;
            }

            /// <summary>
            /// True when "OUTLOOK" appears anywhere in the text, case-sensitive.
            /// </summary>
            private static bool isOutlook(string text)
            {
                return text.Contains("OUTLOOK");
            }
        }

        /// <summary>
        /// Mutable holder that registries share instead of the NOTAM itself. GetNotam swaps in a
        /// newer NOTAM, so ListFull, ListAppended, AirportNotams and Suas all see the update
        /// without re-indexing.
        /// </summary>
        public class REF
        {
            public NOTAM Notam;

            public REF(NOTAM notam)
            {
                Notam = notam;
            }

            public override string ToString()
            {
                return Notam.ToString();
            }
        }
    }
}
