/*
 * Holds airspace shapes (Airspace, its nested TFR subclass and the separate SUA class) as
 * GeoShapes with low and high altitudes tagged by AltitudeType flags, and writes and reads them
 * through OnSerialize/OnDeserialize, where an altitude value is stored only when its type has a
 * feet bit. TFRs turn their Active text into YYMMDDHH stamps once and cache an active-now answer
 * for a minute. FilterTFRDates drops, among others, TFRs outside a window from 24 hours back to 10
 * days ahead, then appends the entries held by the UpdatesDatabase singleton. TFRInfo reads XML
 * records and turns each boundary string into regex-parsed line, arc and circle segments, then
 * into polygons that TFRPolygon merges and cuts by inserting crossing points and walking both
 * outlines. Processing sorts, prunes and formats MetaDataResult groups per shape type, and
 * ShowAirspaceDetails shows that text in a modal box.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

using lorriRo.Data;
using lorriRo.Adsb;

namespace lorriRo
{
    /// <summary>
    /// General airspace shape. Public fields hold the altitude bounds, and the explicit
    /// GeoShape.IAirspace members expose the same values, which is how Processing reads them when
    /// it sorts and filters mixed results. TFR derives from it and reuses its serialization and
    /// equality.
    /// </summary>
    public class Airspace : GeoShape, GeoShape.IAirspace, IEquivalence
    {
        /// <summary>
        /// Returns ConstructorMethod as a Func&lt;GeoShape&gt;. Each invocation of that delegate
        /// creates a new, empty Airspace whose fields are filled in afterwards.
        /// </summary>
        public static Func<GeoShape> GetConstructorMethod ()
        {
            return ConstructorMethod;
        }

        /// <summary>
        /// The new modifier hides GeoShape's static ConstructorMethod, so the delegate returned
        /// above is bound to this class's version and produces an Airspace, not a base shape.
        /// </summary>
        public static new GeoShape ConstructorMethod ()
        {
            return new Airspace ();
        }

        /// <summary>
        /// Tags instances as Type.Airspace. The protected overload below lets TFR pass Type.TFR
        /// while sharing the rest of the setup.
        /// </summary>
        public Airspace ()
            : this (Type.Airspace)
        {
        }

        protected Airspace (Type shapeType)
            : base (shapeType)
        {
        }

        /// <summary>
        /// Lower bound, read together with LowAltitudeType. When the type has neither feet bit,
        /// OnSerialize writes no value for it and OnDeserialize leaves this field unassigned, so
        /// its content then carries no meaning.
        /// </summary>
        public Altitude LowAltitude;
        public AltitudeType LowAltitudeType;
        /// <summary>
        /// Upper bound, paired with HighAltitudeType under the same rule as the lower bound.
        /// </summary>
        public Altitude HighAltitude;
        public AltitudeType HighAltitudeType;

        /// <summary>
        /// Cached result of DetermineComparableName. Null means it has not been computed yet. It is
        /// filled once and is not refreshed if Name changes later.
        /// </summary>
        private string mComparableName;
        /// <summary>
        /// Gives Name upper-cased, with the prefix and a short trailing suffix removed. It is
        /// computed on the first read and then served from the cache.
        /// </summary>
        public string ComparableName
        {
            get
            {
                if (mComparableName == null)
                    DetermineComparableName ();
                return (mComparableName);
            }
        }

        private void DetermineComparableName ()
        {
            mComparableName = DetermineComparableName (Name);
        }

        /// <summary>
        /// Removes every leading copy of SUAProcessing.PrefixTextToEliminate. Then, for a name
        /// longer than 3 characters whose second-to-last character is a space, it cuts the last two
        /// characters, and it upper-cases the result. Example: "Alpha 1" has a space at index 5 of
        /// 7, so it becomes "ALPHA"; "Alpha 12" keeps its suffix because index 6 is a digit. A null
        /// name throws on the first ToUpper.
        /// </summary>
        public static string DetermineComparableName (string name)
        {
            // The test upper-cases the name but compares the prefix as given, and each match
            // removes exactly the prefix's length from the original text. The loop repeats while
            // the start of the text still matches.
            while (name.ToUpper ().StartsWith (SUAProcessing.PrefixTextToEliminate))
                name = name.Substring (SUAProcessing.PrefixTextToEliminate.Length);

            if (name.Length > 3)
            {
                if (name[name.Length - 2] == ' ')
                    name = name.Substring (0, name.Length - 2);
            }

            return (name.ToUpper ());
        }

        /// <summary>
        /// A quick structural test rather than a geometry comparison. It requires the same IdName,
        /// an equal Box, equal low and high altitude values, an equal part count and, when there
        /// are parts, the same point count in the first part. Altitude types and the points
        /// themselves are not compared. Any other kind of item, including null, gives false.
        /// </summary>
        public bool IsEquivalentTo (IEquivalence otherItem)
        {

            Airspace otherSUA = otherItem as Airspace;
            if (otherSUA == null)
                return (false);

            Airspace other = otherSUA;
            Airspace self = this;
            // The object casts force a reference comparison, so no == operator defined for these
            // types takes part. The same instance counts as equivalent at once.
            if ((object) other == (object) self)
                return (true);

            if (IdName != otherSUA.IdName)
                return (false);
            if (Box.IsEqualTo (otherSUA.Box) == false)
                return (false);
            if (otherSUA.LowAltitude != LowAltitude)
                return (false);
            if (otherSUA.HighAltitude != HighAltitude)
                return (false);
            if (PartCount != otherSUA.PartCount)
                return (false);
            // With no parts the counts already match, and firstPart is not dereferenced.
            if (PartCount == 0)
                return (true);
            return (firstPart.Points.Length == otherSUA.firstPart.Points.Length);
        }

        /// <summary>
        /// Delegates to IsEquivalentTo. Two distinct Airspace objects whose id name, box, altitude
        /// values, part count and first-part point count agree are therefore Equal.
        /// </summary>
        public override bool Equals (object obj)
        {
            Airspace otherSUA = obj as Airspace;
            if (otherSUA == null)
                return (false);

            return (IsEquivalentTo (otherSUA));
        }

        /// <summary>
        /// XORs the hash of Name with the integer parts of the box's minimum-latitude and
        /// maximum-longitude base units. The double-to-int casts truncate toward zero. Name must
        /// not be null here.
        /// </summary>
        public override int GetHashCode ()
        {
            return ((Name.GetHashCode ()) ^
                (int) (Box.MinCoordinate.Latitude.BaseUnits) ^
                (int) (Box.MaxCoordinate.Longitude.BaseUnits));
        }

        /// <summary>
        /// Reads the text in Record.Values at recordId. Text that starts with a digit, or with '-'
        /// then a digit, is parsed as whole feet MSL. Other text becomes Surface if it is exactly
        /// "SFC", and otherwise _Unknown_ with a log entry. Examples: "-50" gives -50 feet MSL,
        /// "SFC" gives Surface, and "12.5" fails int.Parse, is logged, and ends as _Unknown_.
        /// </summary>
        private void DetermineAltitude (int recordId, out Altitude altitude, out AltitudeType altitudeType)
        {
            altitude = Altitude.Null;
            altitudeType = AltitudeType.None;
            string value = Record.Values[recordId];
            try
            {
                // An empty text makes char.IsDigit throw for index 0, and a lone "-" makes it
                // throw for index 1. The catch below logs both, and the method falls through to
                // the Surface/_Unknown_ choice.
                if ((char.IsDigit (value, 0) == true) ||
                    ((value[0] == '-') && (char.IsDigit (value, 1) == true)))
                {
                    int feet = int.Parse (value);
                    altitude = Altitude.FromFeet (feet);
                    altitudeType = AltitudeType.SpecifiedInFeetMSL;
                }
            }
            catch (Exception exc)
            {
                Log.Error ("Looks like parsing error. ", exc);
            }

            // A parsed number is final. Only texts that produced no feet value reach the keyword
            // check.
            if (altitudeType != AltitudeType.None)
                return;

            altitudeType = (value == "SFC") ? AltitudeType.Surface : AltitudeType._Unknown_;

            // Only the exact upper-case keyword counts as surface. Texts such as "sfc" or " SFC"
            // are logged and marked _Unknown_.
            if (value == "SFC")
                altitudeType = AltitudeType.Surface;
            else
            {
                Log.Error ("Unhandled altitude type. Record Value: ", value);
                altitudeType = AltitudeType._Unknown_;
            }

        }

        /// <summary>
        /// Writes the low type byte, then the low altitude's _Feet only when that type has the MSL
        /// or AGL bit, then the high pair under the same rule. OnDeserialize reads a 32-bit int for
        /// each value it expects, so the write order here and the bit test there must stay in step.
        /// Example: a Surface low and an AGL high write one byte, one byte, then the high feet.
        /// </summary>
        protected override void OnSerialize (ushort serializationFormat, BinaryWriter writer)
        {
            base.OnSerialize (serializationFormat, writer);
            // Masking with SpecifiedInFeet (3) leaves 0 for None, Surface and _Unknown_, and a
            // nonzero value when either feet bit is set.
            switch ((byte) LowAltitudeType & (byte) AltitudeType.SpecifiedInFeet)
            {
                case 0:
                    writer.Write ((byte) LowAltitudeType);
                    break;

                default:
                    writer.Write ((byte) LowAltitudeType);
                    writer.Write (LowAltitude._Feet);
                    break;
            }
            writer.Write ((byte) HighAltitudeType);

            if ((HighAltitudeType & AltitudeType.SpecifiedInFeet) != 0)
                writer.Write (HighAltitude._Feet);
        }

        /// <summary>
        /// Reads the base data, then each type byte and, only when that type has a feet bit, a
        /// 32-bit feet value. Without the bit, the altitude field keeps whatever it held before.
        /// Returns null.
        /// </summary>
        protected override object OnDeserialize (ushort serializationFormat, BinaryReader reader)
        {
            base.OnDeserialize (serializationFormat, reader);
            this.LowAltitudeType = (AltitudeType) reader.ReadByte ();
            switch ((byte) LowAltitudeType & (byte) AltitudeType.SpecifiedInFeet)
            {
                case 0:
                    break;

                default:
                    LowAltitude = Altitude.FromFeet (reader.ReadInt32 ());
                    break;
            }
            HighAltitudeType = (AltitudeType) reader.ReadByte ();

            if ((HighAltitudeType & AltitudeType.SpecifiedInFeet) != 0)
                HighAltitude = Altitude.FromFeet (reader.ReadInt32 ());

            return (null);

        }


        #region IAirspace Implementation

        /// <summary>
        /// Each member of this explicit interface block forwards to the matching public field or
        /// inherited property. Code that holds only a GeoShape.IAirspace, such as Processing's sort
        /// and filter, therefore sees the same values.
        /// </summary>
        Altitude GeoShape.IAirspace.LowAltitude
        {
            get { return (LowAltitude); }
        }

        AltitudeType GeoShape.IAirspace.LowAltitudeType
        {
            get { return (LowAltitudeType); }
        }

        Altitude GeoShape.IAirspace.HighAltitude
        {
            get { return (HighAltitude); }
        }

        AltitudeType GeoShape.IAirspace.HighAltitudeType
        {
            get { return (HighAltitudeType); }
        }

        string GeoShape.IAirspace.Name
        {
            get { return (Name); }
        }

        GeoRectangle GeoShape.IAirspace.Box
        {
            get { return (Box); }
        }

        #endregion IAirspace Implementation

        /// <summary>
        /// Builds the text for every group in results, with a blank line after each group, and
        /// shows it in a modal OK box on AppState.MainForm titled "Airspace Details". If any
        /// formatting step throws, the partial text is discarded and a short error holding part of
        /// the exception text is shown instead.
        /// </summary>
        public static void ShowAirspaceDetails (Coordinate coord, Point point, IEnumerable<List<MetaDataResult>> results)
        {
            StringBuilder text = new StringBuilder (1024);
            try
            {
                foreach (List<MetaDataResult> metaList in results)
                {
                    AppendDetails (text, metaList);
                    text.AppendLine ();
                }
            }
            catch (Exception exc)
            {
                text.Length = 0;
                text.AppendLine ("Oops, something bad happened while parsing airspace information for this point.");
                text.AppendLine ();
                string hint = exc.ToString ();
                // Caps the exception text at 250 characters. A 1000-character text shows its first
                // 250 characters followed by "...", while a 90-character text is shown whole with
                // "..." appended.
                text.AppendLine ("Here's a hint: " + hint.Substring (0, Math.Min (250, hint.Length)) + "...");
            }

            iMessageBox.ShowModal (AppState.MainForm, text.ToString (), "Airspace Details", lorriRo.iMessageBox.Buttons.OK);

            return;
        }

        /// <summary>
        /// Adds nothing for an empty group. Otherwise it sorts and filters the group in place,
        /// writes the first remaining entry with its header lines, and writes the rest in the
        /// compact form.
        /// </summary>
        private static void AppendDetails (StringBuilder text, List<MetaDataResult> results)
        {
            if (results.Count == 0)
                return;

            // This changes the caller's list: entries removed here are gone from the group once
            // this method returns. results[0] is read only after the sort.
            Processing.SortAndFilterAltitudes (results);
            Processing.AppendText (results[0], text, true);
            for (int index = 1; index < results.Count; index++)
                Processing.AppendText (results[index], text, false);
        }

        /// <summary>
        /// TFR variant of Airspace with a numeric ID, the raw Active text and an optional NOTAM.
        /// Start and end stamps come from Active through ParseDatesIfNeeded, at most once per
        /// instance. IsActiveNow caches its answer for one minute of application time.
        /// </summary>
        public class TFR : Airspace
        {
            public int ID;
            public string Active;
            /// <summary>
            /// Used by Processing.AppendText to append the full NOTAM text. It is not written by
            /// OnSerialize.
            /// </summary>
            public NOTAM Notam;
            private bool mIsActiveNow;
            /// <summary>
            /// Application time after which IsActiveNow recomputes. DetermineActiveNow moves it one
            /// minute ahead each time it runs.
            /// </summary>
            private Time mNextIsActiveCheckTime;
            /// <summary>
            /// Set once ParseDatesIfNeeded has finished, so Active is parsed only once. It is not
            /// reset if Active changes afterwards.
            /// </summary>
            private bool mDatesHaveBeenParsed;

            public TFR ()
                : base (Type.TFR)
            {
            }

            /// <summary>
            /// Adds ID and Active after the Airspace data. The parsed stamps, DateRange and Notam
            /// are not stored. BinaryWriter.Write(string) throws on a null Active, so Active must
            /// be set before serializing. OnDeserialize reads the two values back in this order.
            /// </summary>
            protected override void OnSerialize (ushort serializationFormat, BinaryWriter writer)
            {
                base.OnSerialize (serializationFormat, writer);
                writer.Write (this.ID);
                writer.Write (this.Active);
            }

            /// <summary>
            /// After reading, TfrStartDate and TfrEndDate hold their field defaults until
            /// ParseDatesIfNeeded runs on the restored Active.
            /// </summary>
            protected override object OnDeserialize (ushort serializationFormat, BinaryReader reader)
            {
                base.OnDeserialize (serializationFormat, reader);
                this.ID = reader.ReadInt32 ();
                this.Active = reader.ReadString ();
                return (null);
            }

            public static Func<GeoShape> GetConstructorMethod ()
            {
                return ConstructorMethod;
            }

            public static new GeoShape ConstructorMethod ()
            {
                return new TFR ();
            }

            #region ---------- Date and time start/end from FAA TFR ----------

            /// <summary>
            /// Start stamp in YYMMDDHH form. The default -1 lies below any stamp built from the
            /// current time, so an unparsed start does not make IsValid or DetermineActiveNow
            /// reject the TFR.
            /// </summary>
            public int TfrStartDate = -1;
            /// <summary>
            /// End stamp. The default 999999999 exceeds the largest eight-digit stamp, 99123123, so
            /// an unparsed end does not count as past.
            /// </summary>
            public int TfrEndDate = 999999999;
            /// <summary>
            /// Display text for the period. ParseDatesIfNeeded replaces it when Active matches a
            /// known layout. IsValid accepts a TFR whose Active equals this default text without
            /// parsing it.
            /// </summary>
            public String DateRange = "TFR Date Range";

            /// <summary>
            /// Packs a time as YYMMDDHH, with the year counted from 2000, so stamps sort in the
            /// same order as times. Example: year offset 24, month 3, day 5, hour 14 gives
            /// ((24*100+3)*100+5)*100+14 = 24030514. Minutes are dropped.
            /// </summary>
            private static int MakeStampFrom (DateTime dt)
            {
                int year = dt.Year - 2000;
                int month = dt.Month;
                int day = dt.Day;
                int hr = dt.Hour;
                int stamp = ((((year * 100) + month) * 100 + day) * 100 + hr);
                return (stamp);
            }

            /// <summary>
            /// Names already logged as filtered out. The dictionary is static, is kept for the life
            /// of the process and is shared by every call, so each name is logged once.
            /// </summary>
            static Dictionary<string, bool> unprocessedTfrNameList = new Dictionary<string, bool>();
            /// <summary>
            /// Builds a window from 24 hours before to 10 days after the current UTC time, as
            /// stamps. It removes every entry that IsValid rejects and logs the first removal of
            /// each new name. It then appends all shapes from UpdatesDatabase.Instance.UpdatesList.
            /// The list is changed in place.
            /// </summary>
            public static void FilterTFRDates (List<GeoShape> tfrList)
            {
                int minStamp, maxStamp;

                DateTime now = Time.UtcNow;
                minStamp = MakeStampFrom (now.Subtract (TimeSpan.FromHours (24)));
                maxStamp = MakeStampFrom (now.Add (TimeSpan.FromDays (10)));
                // Walks backwards so that RemoveAt only shifts entries that were already checked.
                for (int j = tfrList.Count - 1; j >= 0; j--)
                {
                    TFR tfr = tfrList[j] as TFR;
                    if (IsValid (tfr, minStamp, maxStamp) == false)
                    {
                        if ((tfr.Name != null) && (unprocessedTfrNameList.ContainsKey (tfr.Name) == false))
                        {
                            // Entries whose name contains "#Notam" are recorded but not logged.
                            if ((tfr.Name != null) && (tfr.Name.Contains ("#Notam") == false))
                                Log.Info ("Note: New TFR's have arrived. TFR is: ", tfr.Name,
                                    tfr.Box.GetCenter (), tfr.TfrStartDate, tfr.TfrEndDate, minStamp, maxStamp);
                            unprocessedTfrNameList.Add (tfr.Name, true);
                        }
                        tfrList.RemoveAt (j);
                    }
                }

                // Updates are appended after the filter pass, so they are not checked against the
                // window here.
                foreach (GeoShape shape in lorriRo.Airspace.TFR.UpdatesDatabase.Instance.UpdatesList)
                    tfrList.Add (shape);
            }

            /// <summary>
            /// Rejects a null TFR or one whose name contains "#Notam". Accepts an empty Active, or
            /// the default label, without parsing. Otherwise it parses once and rejects only when
            /// the TFR is not active now and its range lies wholly outside minStamp..maxStamp.
            /// Example: range 24031000..24031200 overlaps window 24030600..24031600 and is kept.
            /// Parsing exceptions are logged and the TFR is kept.
            /// </summary>
            private static bool IsValid (lorriRo.Airspace.TFR tfr, int minStamp, int maxStamp)
            {
                if (tfr == null)
                    return (false);

                try
                {
                    if (tfr.Name != null)
                    {
                        if (tfr.Name.Contains ("#Notam") == true)
                            return (false);
                    }

                    if (string.IsNullOrEmpty (tfr.Active))
                        return (true);
                    if (tfr.Active == "TFR Date Range")
                        return (true);
                    tfr.ParseDatesIfNeeded ();
                    if (tfr.IsActiveNow == false)
                    {
                        if ((tfr.TfrStartDate > maxStamp) || (tfr.TfrEndDate < minStamp))
                            return (false);
                    }
                }
                catch (Exception exc)
                {
                    Log.ErrorLimited ("Date range parsing exception. Active date: ", tfr.Active, exc);
                    return (true);
                }

                return (true);
            }

            /// <summary>
            /// Reads 11 characters starting at index and converts them through the overload below.
            /// </summary>
            private static int ReplaceDate (string active, int index)
            {
                return (ReplaceDate (active.Substring (index, 11)));
            }

            /// <summary>
            /// Reads fixed positions: month at 0-1, day at 3-4, year at 6-7 and hour at 9-10. The
            /// separators are not checked. The parts are packed as YYMMDDHH like MakeStampFrom.
            /// Example: "03/05/24 14" gives 24030514. Non-digits make int.Parse throw
            /// FormatException, and a text shorter than 11 characters makes Substring throw.
            /// </summary>
            private static int ReplaceDate (string dateString)
            {
                int month = int.Parse (dateString.Substring (0, 2));
                int day = int.Parse (dateString.Substring (3, 2));
                int year = int.Parse (dateString.Substring (6, 2));
                int hour = int.Parse (dateString.Substring (9, 2));
                return ((((year * 100) + month) * 100 + day) * 100 + hour);
            }

            /// <summary>
            /// Passes active to ParseMonth, which gives 1 to 12 for a matching month text or 0
            /// otherwise. It adds 12 when that value is more than 6 below index. Example: a month
            /// value of 1 with index 9 gives 1 - 9 = -8, so 13 is returned; with index 5 the value
            /// stays 1.
            /// </summary>
            private static int AdjustStartEndHour (string active, int index)
            {
                int hour = ParseMonth (active);
                if (hour - index < -6)
                    hour += 12;
                return (hour);
            }

            /// <summary>
            /// Compares the whole text, case-sensitively, with twelve string-table entries. Returns
            /// the position 1 to 12 of the first exact match, or 0 when none match.
            /// </summary>
            private static int ParseMonth (string monthName)
            {
                if (monthName == StringTable.Lookup (35456))
                    return (1);
                if (monthName == StringTable.Lookup (35460))
                    return (2);
                if (monthName == StringTable.Lookup (35464))
                    return (3);
                if (monthName == StringTable.Lookup (35468))
                    return (4);
                if (monthName == StringTable.Lookup (35472))
                    return (5);
                if (monthName == StringTable.Lookup (35476))
                    return (6);
                if (monthName == StringTable.Lookup (35480))
                    return (7);
                if (monthName == StringTable.Lookup (35484))
                    return (8);
                if (monthName == StringTable.Lookup (35552))
                    return (9);
                if (monthName == StringTable.Lookup (35556))
                    return (10);
                if (monthName == StringTable.Lookup (35560))
                    return (11);
                if (monthName == StringTable.Lookup (35564))
                    return (12);
                return (0);
            }

            /// <summary>
            /// Recomputes through DetermineActiveNow only once application time passes the stored
            /// check time. In between, the cached answer is returned unchanged.
            /// </summary>
            public bool IsActiveNow
            {
                get
                {
                    if (Time.ApplicationTime > this.mNextIsActiveCheckTime)
                        mIsActiveNow = DetermineActiveNow ();
                    return (mIsActiveNow);
                }
            }

            /// <summary>
            /// Answers whether the TFR's period overlaps the span from now-1h to now+2h in UTC. It
            /// returns false when the start stamp is later than now+2h or the end stamp is earlier
            /// than now-1h, and true otherwise. It also schedules the next recompute one minute
            /// ahead. A system year outside 2010–2200 is logged and treated as active.
            /// </summary>
            private bool DetermineActiveNow ()
            {
                this.mNextIsActiveCheckTime = Time.ApplicationTime + Time.FromMinutes (1);

                DateTime now = Time.UtcNow;
                int nowYear = now.Year;
                if ((nowYear < 2010) || (nowYear > 2200))
                {
                    Log.WarnLimited ("!DateTime.");
                    return (true);
                }
                // Reduces the year to two digits so the stamps built below match the YYMMDDHH form
                // of TfrStartDate and TfrEndDate.
                nowYear %= 100;

                int startYear = nowYear;
                int endYear = nowYear;
                int endMonth = now.Month;
                int startMonth = endMonth;
                int nowHour = now.Hour;
                int nowDay = now.Day;
                int startHour = nowHour + 2;
                int startDay = nowDay;
                // Adding two hours can cross midnight, so the day, month and year roll forward.
                // Example: hour 22 on the last day of month 12 gives hour 0 on day 1 of month 1,
                // with the year plus one.
                if (startHour > 23)
                {
                    startHour -= 24;
                    startDay += 1;
                    // DaysInMonth needs a full year, so the two-digit year is offset by 2000 here.
                    if (startDay > DateTime.DaysInMonth (2000 + nowYear, endMonth))
                    {
                        startDay = 1;
                        startMonth += 1;
                        if (startMonth > 12)
                        {
                            startMonth = 1;
                            startYear += 1;
                        }
                    }
                }
                // If even two hours from now is earlier than the start, the TFR has not begun.
                if ((((startYear * 100 + startMonth) * 100 + startDay) * 100 + startHour) < TfrStartDate)
                    return (false);

                // The end test uses one hour ago and borrows backwards across midnight. Example:
                // hour 0 on day 1 gives hour 23 on the last day of the previous month, and month 1
                // steps back to month 12 of the previous year.
                int endHour = nowHour - 1;
                int endDay = nowDay;
                if (endHour < 0)
                {
                    endHour += 24;
                    endDay--;
                    if (endDay < 1)
                    {
                        endMonth -= 1;
                        if (endMonth < 1)
                        {
                            endMonth = 12;
                            endYear -= 1;
                        }

                        endDay = DateTime.DaysInMonth (endYear, endMonth);
                    }
                }
                // An end stamp earlier than one hour ago means the TFR has ended.
                if ((((endYear * 100 + endMonth) * 100 + endDay) * 100 + endHour) > TfrEndDate)
                    return (false);
                return (true);
            }

            /// <summary>
            /// Parses Active once per instance into stamps and DateRange. The "TFR period " layout
            /// sets only the start, the "Temporary Flight Restriction " layout sets only the end,
            /// and exactly 33 characters with '/' at index 2 set both. Any other text is logged and
            /// leaves the defaults. A null Active throws before the flag is set, so a later call
            /// tries again.
            /// </summary>
            public void ParseDatesIfNeeded ()
            {
                if (this.mDatesHaveBeenParsed == false)
                {
                    // Both prefixed forms are accepted only when exactly 15 characters follow the
                    // prefix.
                    if ((Active.StartsWith ("TFR period ")) && (Active.Length == "TFR period ".Length + 15))
                    {
                        // Only the first 11 of the 15 characters after the prefix feed the stamp;
                        // all 15 go into DateRange.
                        TfrStartDate = TFR.ReplaceDate (Active, "TFR period ".Length);
                        DateRange = "Effective: " + Active.Substring ("TFR period ".Length);
                    }
                    else if ((Active.StartsWith ("Temporary Flight Restriction ")) && (Active.Length == "Temporary Flight Restriction ".Length + 15))
                    {
                        TfrEndDate = TFR.ReplaceDate (Active, "Temporary Flight Restriction ".Length);
                        DateRange = "Expires: " + Active.Substring ("Temporary Flight Restriction ".Length);
                    }
                    else if ((Active.Length == 33) && (Active[2] == '/'))
                    {
                        TfrStartDate = TFR.ReplaceDate (Active, 0);
                        TfrEndDate = TFR.ReplaceDate (Active, 18);
                        DateRange = StringTable.Lookup (35801) + Active.Substring (0, 17) + StringTable.Lookup (35801) + Active.Substring (18);
                    }
                    else
                    {
                        Log.ErrorLimited ("!Bad date range ", Active);
                    }
                    // Recomputes right away so IsActiveNow reflects the new stamps, not an answer
                    // cached before parsing.
                    mIsActiveNow = DetermineActiveNow ();
                    this.mDatesHaveBeenParsed = true;
                }
            }

            #endregion ---------- Date and time start/end from FAA TFR ----------


            /// <summary>
            /// In-memory ISpatialDatabase over TFR updates. Every Search overload hands back the
            /// UpdatesList reference itself, whatever the search area, so callers see, and can
            /// change, the live list. It reports itself as enabled and not corrupt, and it ignores
            /// writes to IsActive and Filter.
            /// </summary>
            public class UpdatesDatabase : IDisposable, ISpatialDatabase<GeoShape>
            {
                #region ---------- Boilerplate ----------

                public bool IsCorrupt
                {
                    get { return (false); }
                }

                public bool IsEnabled
                {
                    get { return (true); }
                }

                bool ISpatialDatabase<GeoShape>.IsActive
                {
                    get { return (true); }
                    set { }
                }

                Action<List<GeoShape>> ISpatialDatabase<GeoShape>.Filter
                {
                    get { return (null); }
                    set { }
                }

                void ISpatialDatabase<GeoShape>.Search (MathUtil.DistanceFromLineCalculator dfl, ref List<GeoShape> bpItemsFound)
                {
                    bpItemsFound = UpdatesList;
                }

                void ISpatialDatabase<GeoShape>.Search (Coordinate point, ref List<GeoShape> itemsFound)
                {
                    itemsFound = UpdatesList;
                }

                void ISpatialDatabase<GeoShape>.Search (Coordinate point, Coordinate searchDistance, ref List<GeoShape> itemsFound)
                {
                    itemsFound = UpdatesList;
                }

                void ISpatialDatabase<GeoShape>.Search (GeoRectangle searchArea, ref List<GeoShape> items)
                {
                    items = UpdatesList;
                }

                void IDisposable.Dispose ()
                {
                }

                #endregion ---------- Boilerplate ----------

                /// <summary>
                /// Single shared instance, created when the type is first used. FilterTFRDates
                /// reads its UpdatesList.
                /// </summary>
                public static TFR.UpdatesDatabase Instance = new TFR.UpdatesDatabase ();
                /// <summary>
                /// Maps a TFR ID to its slot in UpdatesList, so a later update with the same ID
                /// replaces the entry instead of adding one.
                /// </summary>
                Dictionary<int, int> IDsToUpdateIndex = new Dictionary<int, int> ();
                public List<GeoShape> UpdatesList = new List<GeoShape> ();
                /// <summary>
                /// IDs of the TFRs found in the map's TFR layer at the last reset. Only its keys
                /// are used, to tell updates of known TFRs apart from new ones.
                /// </summary>
                Dictionary<int, int> idToMasterMap = new Dictionary<int, int> ();
                /// <summary>
                /// Maps a TFR ID to its slot in additionsList.
                /// </summary>
                Dictionary<int, int> idToDataIndexMap = new Dictionary<int, int> ();
                /// <summary>
                /// Updates whose ID was not in the layer. UpdateShapesList adds the ones that
                /// intersect its area.
                /// </summary>
                List<TFR> additionsList = new List<TFR> ();
                /// <summary>
                /// Starts as true so the first ProcessUpdate rebuilds the state from the layer.
                /// </summary>
                private bool mTFRListIsUpdated = true;

                /// <summary>
                /// Marks the layer data as changed. The next ProcessUpdate then clears every
                /// collected update and rereads the layer's IDs, so updates received before this
                /// call are dropped at that point.
                /// </summary>
                public void OnTFRDataUpdated ()
                {
                    mTFRListIsUpdated = true;
                }

                /// <summary>
                /// Stores an update by ID. On the first call after a data change, it resets all
                /// state first. The TFR is inserted or replaced in UpdatesList, and when its ID was
                /// not in the layer it is also inserted or replaced in additionsList. Example: ID
                /// 7, not in the layer, goes to slot 0 of both lists; a second update for ID 7
                /// replaces both slots.
                /// </summary>
                public void ProcessUpdate (lorriRo.Airspace.TFR tfr)
                {
                    if (mTFRListIsUpdated)
                    {
                        RemoveAnyOldTfrUpdates ();
                        mTFRListIsUpdated = false;
                    }

                    if (IDsToUpdateIndex.TryGetValue (tfr.ID, out int index) == false)
                    {
                        index = UpdatesList.Count;
                        IDsToUpdateIndex.Add (tfr.ID, index);
                        UpdatesList.Add (tfr);
                    }
                    else
                    {
                        UpdatesList[index] = tfr;
                    }

                    if (idToMasterMap.ContainsKey (tfr.ID) == false)
                    {
                        if (idToDataIndexMap.TryGetValue (tfr.ID, out index))
                        {
                            additionsList[index] = tfr;
                        }
                        else
                        {
                            index = additionsList.Count;
                            idToDataIndexMap.Add (tfr.ID, index);
                            additionsList.Add (tfr);
                        }
                    }
                }

                /// <summary>
                /// Searches the whole area of AppState.Map.TFRLayer's tree, clears all five
                /// collections and records the ID of each TFR found. Dictionary.Add throws
                /// ArgumentException if two layer shapes share an ID.
                /// </summary>
                void RemoveAnyOldTfrUpdates ()
                {

                    List<GeoShape> tfrList = null;
                    AppState.Map.TFRLayer.HiRezData.TreeData.Search (GeoRectangle.FullBoundingArea, ref tfrList);

                    UpdatesList.Clear ();
                    IDsToUpdateIndex.Clear ();
                    idToMasterMap.Clear ();
                    idToDataIndexMap.Clear ();
                    additionsList.Clear ();

                    foreach (GeoShape shape in tfrList)
                    {
                        TFR tfr = shape as TFR;
                        idToMasterMap.Add (tfr.ID, tfr.ID);
                    }

                    // Empties the list that the search returned once its IDs are recorded.
                    tfrList.Clear ();
                }

                /// <summary>
                /// Walks shapesList backwards and replaces each TFR that has an update with that
                /// update, or removes it when IsExpired says so. It then appends those additions
                /// whose box intersects mbr.
                /// </summary>
                private void UpdateShapesList (GeoRectangle mbr, List<TFR> shapesList)
                {
                    for (int i = shapesList.Count - 1; i >= 0; i--)
                    {
                        TFR tfr = shapesList[i];
                        if (IDsToUpdateIndex.TryGetValue (tfr.ID, out int index) == true)
                        {
                            TFR tfrNew = UpdatesList[index] as TFR;
                            if (IsExpired (tfrNew) == false)
                            {
                                shapesList[i] = tfrNew;
                                continue;
                            }
                            shapesList.RemoveAt (i);
                            continue;
                        }
                    }

                    foreach (TFR tfr in additionsList)
                    {
                        if ((tfr.Box.Intersects (mbr) == false) || (IsExpired (tfr) == true))
                            continue;
                        shapesList.Add (tfr);
                    }
                }

                bool IsExpired (TFR tfr)
                {
                    return (false);
                }
            }


            /// <summary>
            /// One TFR record read from XML. Assigning Bound parses the boundary text and rebuilds
            /// Shape, so Shape follows the latest boundary.
            /// </summary>
            public class TFRInfo
            {
                public TFRShape Shape;

                /// <summary>
                /// Parses xml with no XmlResolver, so external resources are not fetched. It builds
                /// one TFRInfo for each child of the root element that has an ID child. A record
                /// whose constructor throws sets flgHadParsingError and is skipped. The flag is
                /// only ever set to true here, so the caller's starting value carries over.
                /// Malformed XML makes Load throw to the caller.
                /// </summary>
                public static List<TFRInfo> LoadFromXML (string xml, ref bool flgHadParsingError)
                {
                    List<TFRInfo> TFRList = new List<TFRInfo> ();

                    XmlDocument xmlDoc = new XmlDocument ();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load (new StringReader (xml));

                    foreach (XmlNode childNode in xmlDoc.DocumentElement)
                    {
                        if (childNode.SelectSingleNode ("ID") != null)
                        {
                            try
                            {
                                TFRInfo tfrInfo = new TFRInfo (childNode);
                                TFRList.Add (tfrInfo);
                            }
                            catch
                            {
                                flgHadParsingError = true;
                            }
                        }
                    }

                    // The path is evaluated from the document node, so it finds a node only when
                    // the root element itself is named totalItems; no match sets the flag.
                    // Otherwise Val reads the leading number of its content, and the flag is set
                    // when that count differs from the number of records loaded, for example 12
                    // listed but 11 loaded.
                    XmlNode nodeTFRList = xmlDoc.SelectSingleNode ("totalItems");
                    if (nodeTFRList == null)
                        flgHadParsingError = true;
                    else if (Convert.ToInt32 (Microsoft.VisualBasic.Conversion.Val (nodeTFRList.InnerXml)) != TFRList.Count)
                        flgHadParsingError = true;

                    return (TFRList);
                }

                public int ID
                {
                    get { return id; }

                    set { id = value; }
                }

                private int id;


                public bool DELETED
                {
                    get { return deleted; }

                    set { deleted = value; }
                }

                private bool deleted;


                public string NID
                {
                    get { return nid; }

                    set { nid = value; }
                }

                private string nid;


                public string NAME
                {
                    get { return name; }

                    set { name = value; }
                }

                private string name;


                public string COMMENT
                {
                    get { return comment; }

                    set { comment = value; }
                }

                private string comment;


                public string ACCESS
                {
                    get { return access; }

                    set { access = value; }
                }

                private string access;


                public string APPEAR
                {
                    get { return appear; }

                    set { appear = value; }
                }

                private string appear;


                public string TYPE
                {
                    get { return type; }

                    set { type = value; }
                }

                private string type;


                public string MINALT
                {
                    get { return minalt; }

                    set { minalt = value; }
                }

                private string minalt;


                public string MAXALT
                {
                    get { return maxalt; }

                    set { maxalt = value; }
                }

                private string maxalt;


                public int SEGS
                {
                    get { return segs; }

                    set { segs = value; }
                }

                private int segs;


                public string SRC
                {
                    get { return src; }

                    set { src = value; }
                }

                private string src;


                public DateTime CREATED
                {
                    get { return created; }

                    set { created = value; }
                }

                private DateTime created;

                /// <summary>
                /// Shifts the stored UTC time by the local-minus-UTC offset, rounded to whole minutes.
                /// </summary>
                public DateTime CREATED_Local
                {
                    get
                    {
                        TimeSpan offset = Time.Now - Time.UtcNow;
                        return created.AddMinutes ((int) Math.Round (offset.TotalMinutes));
                    }
                }


                public DateTime MODIFIED
                {
                    get { return modified; }

                    set { modified = value; }
                }

                private DateTime modified;

                /// <summary>
                /// Shifts MODIFIED by the local-minus-UTC offset. Convert.ToInt32 rounds the minute
                /// count to the nearest whole number, with ties going to the even value.
                /// </summary>
                public DateTime MODIFIED_Local
                {
                    get
                    {
                        TimeSpan offset = Time.Now - Time.UtcNow;
                        return modified.AddMinutes (Convert.ToInt32 (offset.TotalMinutes));
                    }
                }


                public DateTime ACTIVE
                {
                    get { return active; }

                    set { active = value; }
                }

                private DateTime active;

                /// <summary>
                /// Same offset shift as MODIFIED_Local, applied to ACTIVE.
                /// </summary>
                public DateTime ACTIVE_Local
                {
                    get
                    {
                        TimeSpan offset = Time.Now - Time.UtcNow;
                        return active.AddMinutes (Convert.ToInt32 (offset.TotalMinutes));
                    }
                }


                public DateTime EXPIRES
                {
                    get { return expires; }

                    set { expires = value; }
                }

                private DateTime expires;

                /// <summary>
                /// Same offset shift as MODIFIED_Local, applied to EXPIRES.
                /// </summary>
                public DateTime EXPIRES_Local
                {
                    get
                    {
                        TimeSpan offset = Time.Now - Time.UtcNow;
                        return (expires.AddMinutes (Convert.ToInt32 (offset.TotalMinutes)));
                    }
                }


                public string SUBMITID
                {
                    get { return submitID; }

                    set { submitID = value; }
                }

                private string submitID;


                public string SUBMITHOST
                {
                    get { return submitHost; }

                    set { submitHost = value; }
                }

                private string submitHost;


                public bool IsCurrent
                {
                    get { return current; }

                    set { current = value; }
                }

                private bool current;

                /// <summary>
                /// Setting Bound runs CalcTFRParameters at once. Text with no recognized segment
                /// leaves Shape as it was, which is null for a new instance.
                /// </summary>
                public string Bound
                {
                    get
                    {
                        return boundary;
                    }

                    set
                    {
                        boundary = value;
                        CalcTFRParameters ();
                    }
                }

                private string boundary;

                public TFRInfo ()
                {
                }

                /// <summary>
                /// Fills the properties from child elements; a missing element reads as an empty
                /// string. DELETED, ID and SEGS are parsed strictly, so a missing or malformed
                /// value throws FormatException, which LoadFromXML catches. Missing dates become
                /// DateTime.MinValue. Bound is assigned early, so the geometry is built during
                /// construction, and its errors also end the record.
                /// </summary>
                public TFRInfo (XmlNode TFRNode)
                {
                    ACCESS = NodeText (TFRNode.SelectSingleNode ("ACCESS"));
                    APPEAR = NodeText (TFRNode.SelectSingleNode (StringTable.Lookup (46449)));
                    Bound = NodeText (TFRNode.SelectSingleNode ("BOUND"));
                    COMMENT = NodeText (TFRNode.SelectSingleNode ("COMMENT"));
                    DELETED = bool.Parse (NodeText (TFRNode.SelectSingleNode ("DELETED")));
                    ID = Convert.ToInt32 (NodeText (TFRNode.SelectSingleNode ("ID")));
                    MAXALT = NodeText (TFRNode.SelectSingleNode (StringTable.Lookup (46384)));
                    MINALT = NodeText (TFRNode.SelectSingleNode ("MINALT"));
                    NAME = NodeText (TFRNode.SelectSingleNode ("NAME"));
                    NID = NodeText (TFRNode.SelectSingleNode ("NID"));
                    SEGS = Convert.ToInt32 (NodeText (TFRNode.SelectSingleNode ("SEGS")));
                    SRC = NodeText (TFRNode.SelectSingleNode ("SRC"));
                    TYPE = NodeText (TFRNode.SelectSingleNode ("TYPE"));
                    CREATED = ParseXmlTfrDate (NodeText (TFRNode.SelectSingleNode ("CREATED")));
                    MODIFIED = ParseXmlTfrDate (NodeText (TFRNode.SelectSingleNode (StringTable.Lookup (35525))));
                    ACTIVE = ParseXmlTfrDate (NodeText (TFRNode.SelectSingleNode ("ACTIVE")));
                    EXPIRES = ParseXmlTfrDate (NodeText (TFRNode.SelectSingleNode ("EXPIRES")));
                    SUBMITID = NodeText (TFRNode.SelectSingleNode (StringTable.Lookup (46456)));
                    SUBMITHOST = NodeText (TFRNode.SelectSingleNode ("SUBMITHOST")).Trim ();
                }

                /// <summary>
                /// Turns the boundary into Shape. It parses the include and exclude shapes, makes
                /// one wound polygon per shape, merges the polygons into the first one and
                /// subtracts the exclusions. It then stores the vertices, their bounding box, the
                /// box's center and the largest center-to-vertex distance. The first parsed shape
                /// is the starting outline, whatever its Exclude flag.
                /// </summary>
                private void CalcTFRParameters ()
                {
                    //  Get all shapes first.
                    ArrayList TFRBoundaries = GetAllShapes (boundary);
                    //  Combine shapes.
                    ArrayList BoundaryPolys = new ArrayList ();

                    if (TFRBoundaries.Count <= 0)
                        return;

                    foreach (TFRInfo.BoundaryShape Boundary in TFRBoundaries)
                    {
                        TFRPolygon TempPoly = CreatePolyFromSegments (Boundary);
                        BoundaryPolys.Add (TempPoly);
                    }

                    // Merge passes repeat while polygons remain, the last pass removed one, and at
                    // least one include polygon was tried. lastCount starts one above the count
                    // after RemoveAt, so the first pass runs. Example: with A first, B touching
                    // only C, and C touching A, the first pass fails A+B and merges C, and a
                    // second pass merges B into A+C.
                    bool noneCombined = false;
                    TFRPolygon finalPoly = (TFRPolygon) BoundaryPolys[0];
                    int lastCount = BoundaryPolys.Count;
                    BoundaryPolys.RemoveAt (0);

                    while ((BoundaryPolys.Count > 0) && (noneCombined == false) && (lastCount != BoundaryPolys.Count))
                    {
                        lastCount = BoundaryPolys.Count;
                        noneCombined = true;
                        int index = 0;
                        while (index < BoundaryPolys.Count)
                        {
                            TFRPolygon poly = (TFRPolygon) BoundaryPolys[index];
                            if (poly.Exclude == false)
                            {
                                noneCombined = false;
                                // A null result means the two polygons neither cross nor contain
                                // one another. That polygon stays for a later pass or is left out.
                                TFRPolygon combinedPoly = finalPoly.Combine (poly);
                                if (combinedPoly != null)
                                {
                                    finalPoly = combinedPoly;
                                    BoundaryPolys.RemoveAt (index);
                                }
                                else
                                    index++;
                            }
                            else
                                index++;
                        }
                    }

                    // Include polygons that never merged are not in the result; only exclusions
                    // are applied here.
                    foreach (TFRPolygon poly in BoundaryPolys)
                    {
                        if (poly.Exclude)
                            finalPoly = finalPoly.Subtract (poly);
                    }

                    // Center is the center of the bounding box, not a centroid.
                    // maxRadialFromCenter starts from the new TFRShape's default and grows to the
                    // largest center-to-vertex distance, kept in feet.
                    Shape = new TFRShape ();
                    List<Coordinate> arrGeoPoints = new List<Coordinate> ();
                    foreach (TFRPolygon.Vertex vertex in finalPoly.Vertices)
                        arrGeoPoints.Add (vertex.GPoint);

                    Shape.MBR = new GeoRectangle (arrGeoPoints);
                    Shape.Points = arrGeoPoints.ToArray ();
                    Shape.Center = Shape.MBR.GetCenter ();

                    Coordinate[] allPoints = Shape.Points;
                    for (int I = 0; I < allPoints.Length; I++)
                    {
                        Coordinate tempPoint = allPoints[I];
                        Distance distance = Shape.Center.FindDistance (tempPoint);
                        Shape.maxRadialFromCenter = Distance.FromFeet (Math.Max (Shape.maxRadialFromCenter.Feet, distance.Feet));
                    }
                }

                /// <summary>
                /// Builds a polygon from one shape's segments in order. A circle contributes its
                /// computed ring and a line contributes its point. An arc contributes the points
                /// from its start to where the next line or arc begins, clockwise or
                /// counterclockwise according to its flag. Every vertex starts unshared, and the
                /// winding is normalized at the end.
                /// </summary>
                private TFRPolygon CreatePolyFromSegments (BoundaryShape shape)
                {
                    TFRPolygon poly = new TFRPolygon ();
                    poly.Vertices = new ArrayList ();
                    poly.Exclude = shape.Exclude;

                    for (int index = 0; index <= shape.Segments.Count - 1; index++)
                    {
                        BoundarySegment segment = (BoundarySegment) shape.Segments[index];
                        if (segment is BoundaryCircle)
                        {
                            BoundaryCircle boundCircle = (BoundaryCircle) segment;
                            ArrayList points = Utilities.Geo.CalcGeoCircle (boundCircle.CenterPoint, boundCircle.Radius, false);
                            foreach (Coordinate point in points)
                            {
                                poly.Vertices.Add (new TFRPolygon.Vertex (point, false));
                            }
                        }
                        else if (segment is BoundaryLine)
                        {
                            BoundaryLine boundLine = (BoundaryLine) segment;
                            poly.Vertices.Add (new TFRPolygon.Vertex (boundLine.Point, false));
                        }
                        else if (segment is BoundaryArc)
                        {
                            BoundaryArc boundArc = (BoundaryArc) segment;
                            // The arc ends where the next segment begins; circles are passed over
                            // in that lookup.
                            Coordinate nextCoord = GetNextCoordinate (shape.Segments, index);
                            ArrayList arr;
                            if (boundArc.CounterClockwise)
                            {
                                arr = Utilities.Geo.CalcGeoArcCCW (boundArc.CenterPoint, boundArc.StartPoint, nextCoord);
                            }
                            else
                            {
                                arr = Utilities.Geo.CalcGeoArc (boundArc.CenterPoint, boundArc.StartPoint, nextCoord);
                            }

                            foreach (Coordinate coord in arr)
                            {
                                poly.Vertices.Add (new TFRPolygon.Vertex (coord, false));
                            }
                        }
                    }

                    AdjustWindingOrder (poly);
                    return (poly);
                }

                /// <summary>
                /// Steps forward from currentIndex, wrapping at the end, to the first line point or
                /// arc start. If it comes back to currentIndex, that segment's own point is read
                /// before the loop stops. Example: segments [line p0, arc, circle] with
                /// currentIndex 1 skip the circle and return p0; a lone arc returns its own start
                /// point.
                /// </summary>
                private Coordinate GetNextCoordinate (ArrayList segments, int currentIndex)
                {
                    BoundarySegment nextSeg;
                    Coordinate nextCoord = Coordinate.Null;
                    int nextIndex = currentIndex;

                    do
                    {
                        nextIndex++;
                        if (nextIndex == segments.Count)
                            nextIndex = 0;
                        nextSeg = (BoundarySegment) segments[nextIndex];
                        if (nextSeg is BoundaryLine)
                            nextCoord = ((BoundaryLine) nextSeg).Point;
                        else if (nextSeg is BoundaryArc)
                            nextCoord = ((BoundaryArc) nextSeg).StartPoint;
                    } while ((nextIndex != currentIndex) && nextCoord.IsNull);

                    return (nextCoord);
                }

                /// <summary>
                /// Sums the signed turn at each vertex, using triples with wrap-around, and
                /// reverses the vertex list when the sum is negative. Every polygon therefore
                /// shares one winding before Combine and Subtract walk them, and those walks rely
                /// on that shared direction.
                /// </summary>
                private void AdjustWindingOrder (TFRPolygon polygon)
                {
                    double AngleSum = 0;

                    for (int index = 0; index != polygon.Vertices.Count; index++)
                    {
                        TFRPolygon.Vertex curVertex = (TFRPolygon.Vertex) polygon.Vertices[index];
                        TFRPolygon.Vertex nextVertex = (TFRPolygon.Vertex) polygon.Vertices[(index + 1) % polygon.Vertices.Count];
                        TFRPolygon.Vertex nextNextVertex = (TFRPolygon.Vertex) polygon.Vertices[(index + 2) % polygon.Vertices.Count];
                        AngleSum += GetAngle (curVertex, nextVertex, nextNextVertex);
                    }

                    if (AngleSum < 0)
                        polygon.Vertices.Reverse ();
                }

                private double GetAngle (TFRPolygon.Vertex a, TFRPolygon.Vertex b, TFRPolygon.Vertex c)
                {
                    return (GetAngle (a.GPoint.Longitude.Radians, a.GPoint.Latitude.Radians, b.GPoint.Longitude.Radians,
                        b.GPoint.Latitude.Radians, c.GPoint.Longitude.Radians, c.GPoint.Latitude.Radians));
                }

                /// <summary>
                /// Gives the angle between the two vectors from their cross and dot values. The
                /// result is |atan(cross/dot)| in the first quarter turn, π minus that when the dot
                /// is negative, and π/2 when the dot is near zero. It is made negative when the
                /// cross is negative. Example: cross 1 and dot -1 give π - π/4 = 3π/4.
                /// </summary>
                private double GetRadianClockDirection (double crossLength, double dotProduct)
                {
                    double retval = 0.0;
                    // The cutoff is absolute. Coordinate deltas of 0.001 radian give dot values
                    // near 2e-6, so turns on shapes of that size all count as ±π/2, and only the
                    // sign of the cross value matters.
                    if (Math.Abs (dotProduct) < 0.0001)
                        retval = Math.PI / 2;
                    else
                        retval = Math.Abs (Math.Atan (crossLength / dotProduct));

                    if (dotProduct < 0)
                        retval = Math.PI - retval;
                    if (crossLength < 0)
                        retval = -retval;
                    return (retval);
                }

                /// <summary>
                /// Longitude is x and latitude is y, both in radians. B is the corner where the
                /// angle is measured.
                /// </summary>
                public double GetAngle (double Ax, double Ay, double Bx, double By, double Cx, double Cy)
                {
                    double dotProduct = DotProduct (Ax, Ay, Bx, By, Cx, Cy);
                    double crossLength = CrossProductLength (Ax, Ay, Bx, By, Cx, Cy);
                    return (GetRadianClockDirection (crossLength, dotProduct));
                }

                /// <summary>
                /// Dot product of the vectors from B to A and from B to C.
                /// </summary>
                private double DotProduct (double Ax, double Ay, double Bx, double By, double Cx, double Cy)
                {
                    double deltaAx = Ax - Bx;
                    double deltaAy = Ay - By;
                    double deltaBx = Cx - Bx;
                    double deltaBy = Cy - By;
                    return (deltaAx * deltaBx + deltaAy * deltaBy);
                }

                /// <summary>
                /// Z component of (A - B) × (C - B). Its sign gives the direction of the turn at B.
                /// </summary>
                public double CrossProductLength (double Ax, double Ay, double Bx, double By, double Cx, double Cy)
                {
                    double deltaAx = Ax - Bx;
                    double deltaAy = Ay - By;
                    double deltaBx = Cx - Bx;
                    double deltaBy = Cy - By;
                    return (deltaAx * deltaBy - deltaAy * deltaBx);
                }

                /// <summary>
                /// Return all shapes that can be parsed from the string. 
                /// </summary>
                /// <param name="boundaryData">
                /// This parameter expects the boundary string of a TFR.
                /// </param>
                /// <returns>
                /// An arraylist of BoundaryShapes
                /// </returns>
                public ArrayList GetAllShapes (string boundaryData)
                {
                    // shape is the BoundaryShape that segments are currently added to. A new one
                    // begins at each INCLUDE or EXCLUDE marker.
                    BoundaryShape shape = null;
                    ArrayList Shapes = new ArrayList ();

                    // Arc: an optional INCLUDE/EXCLUDE, then ARC, a center latitude with sign and
                    // two integer digits, a longitude with sign and three, CLOCKWISE or
                    // COUNTERWISE, then the start latitude and longitude in the same forms. The
                    // values are separated by ';'.
                    Regex arcRegex = new Regex ("(?:(?<Include>INCLUDE|EXCLUDE);)?ARC;(?<Lat>[+-]\\d\\d(?:\\.\\d+)?);(?<Lon>[+-]\\d\\d\\d(?:\\.\\d+)?)" + ";(?<Orientation>(?:CLOCK|COUNTER)WISE);(?<BeginLat>[+-]\\d\\d(?:\\.\\d+)?);(?<BeginLon>[+-]\\" + "d\\d\\d(?:\\.\\d+)?)");
                    Regex lineRegex = new Regex ("(?:(?<Include>INCLUDE|EXCLUDE);)?LINE;(?<Lat>[+-]\\d\\d(?:\\.\\d+)?);(?<Lon>[+-]\\d\\d\\d(?:\\.\\d+)?)");
                    // The radius needs digits on both sides of a decimal point, so "5" does not
                    // match while "5.0" does. It is read as nautical miles.
                    Regex circleRegex = new Regex ("(?:(?<Include>INCLUDE|EXCLUDE);)?CIRCLE;(?<Lat>[+-]\\d\\d(?:\\.\\d+)?);(?<Lon>[+-]\\d\\d\\d(?:\\.\\d+)?);(?<Radius>\\" + "d+\\.\\d+)");

                    Match foundMatch;
                    // Each pass tries the arc, line and circle patterns in that order. It takes
                    // the first match of that kind anywhere in the remaining text, then drops
                    // everything up to the end of that match. Parsing stops when no pattern
                    // matches or no text is left.
                    do
                    {
                        foundMatch = null;
                        BoundarySegment segment = null;

                        if (arcRegex.IsMatch (boundaryData))
                        {
                            foundMatch = arcRegex.Match (boundaryData);
                            Coordinate arcCenterPoint = new Coordinate (ParseLatLong (foundMatch.Groups["Lat"].Value), ParseLatLong (foundMatch.Groups["Lon"].Value));
                            Coordinate arcStartPoint = new Coordinate (ParseLatLong (foundMatch.Groups["BeginLat"].Value), ParseLatLong (foundMatch.Groups["BeginLon"].Value));
                            segment = new BoundaryArc (arcCenterPoint, arcStartPoint, foundMatch.Groups["Orientation"].Value == "COUNTERWISE");
                        }
                        else if (lineRegex.IsMatch (boundaryData))
                        {
                            foundMatch = lineRegex.Match (boundaryData);
                            segment = new BoundaryLine (new Coordinate (ParseLatLong (foundMatch.Groups["Lat"].Value), ParseLatLong (foundMatch.Groups["Lon"].Value)));
                        }
                        else if (circleRegex.IsMatch (boundaryData))
                        {
                            foundMatch = circleRegex.Match (boundaryData);
                            segment = new BoundaryCircle (new Coordinate (ParseLatLong (foundMatch.Groups["Lat"].Value), ParseLatLong (foundMatch.Groups["Lon"].Value)), Distance.FromNauticalMiles (Utilities.ParseDouble (foundMatch.Groups["Radius"].Value)));
                        }

                        if (foundMatch != null)
                        {
                            string includeExclude = foundMatch.Groups["Include"].Value;
                            // An unprefixed segment before any shape opens an INCLUDE shape. Later
                            // unprefixed segments join the current shape, and any marker opens a
                            // new shape, so shape is not null when the segment is added.
                            if ((includeExclude == string.Empty) && (shape == null))
                                includeExclude = "INCLUDE";

                            if (includeExclude != string.Empty)
                            {
                                shape = new BoundaryShape (includeExclude);
                                Shapes.Add (shape);
                            }
                            shape.Segments.Add (segment);

                            // Drops the text up to the end of the match. Matching resumes on the
                            // text that is left.
                            if (boundaryData.Length > foundMatch.Index + foundMatch.Length)
                                boundaryData = boundaryData.Substring (foundMatch.Index + foundMatch.Length);
                            else
                                boundaryData = "";
                        }
                    } while ((foundMatch != null) && (boundaryData != string.Empty));

                    return (Shapes);
                }

                /// <summary>
                /// Returns the inner XML of a node, or an empty string for a null node.
                /// </summary>
                public string NodeText (XmlNode node)
                {
                    if (node == null)
                        return ("");
                    return (node.InnerXml);
                }

                /// <summary>
                /// Drops the sign character and reads the rest as degrees, then negates the value
                /// when that character is '+' or a space. A value with '-' is therefore returned
                /// positive.
                /// </summary>
                private Coordinate1 ParseLatLong (string strPos)
                {
                    Coordinate1 point = Coordinate1.FromDegrees (Utilities.ParseDouble (strPos.Substring (1)));
                    if ((strPos.Substring (0, 1) == "+") | (strPos.Substring (0, 1) == " "))
                        point.BaseUnits *= -1;
                    return (point);
                }

                /// <summary>
                /// Converts a date string into a date, or DateTime.MinValue when it cannot be parsed.
                /// </summary>
                private DateTime ParseXmlTfrDate (string strDate)
                {
                    DateTime valDate = DateTime.MinValue;

                    if (string.IsNullOrEmpty (strDate) == false)
                    {
                        // A parse failure is swallowed and leaves DateTime.MinValue, which
                        // LabelText treats as having no active time.
                        try
                        {
                            valDate = Utilities.ParseDate (strDate);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    return (valDate);
                }

                /// <summary>
                /// Builds the label text from the TFR properties.
                /// </summary>
                public string LabelText ()
                {
                    string minAltText = null;
                    string tmpLabel = "TFR: " + NAME;

                    // The single | evaluates both comparisons; the result is the same as with ||.
                    if (MINALT == StringTable.Lookup (46228) | MINALT == "HIGHER")
                    {
                        minAltText = StringTable.Lookup (46234);
                    }
                    else
                    {
                        minAltText = MINALT.Substring (0, MINALT.Length - 1);
                        if (MINALT.Substring (MINALT.Length - 1, 1) == "M")
                            minAltText += StringTable.Lookup (46308);
                        else
                            minAltText += StringTable.Lookup (46312);
                    }

                    minAltText += StringTable.Lookup (46316);
                    minAltText += MAXALT.Substring (0, MAXALT.Length - 1);
                    if (MAXALT.Substring (MAXALT.Length - 1, 1) == "M")
                        minAltText += StringTable.Lookup (46308);
                    else
                        minAltText += StringTable.Lookup (46312);
                    minAltText += " ";
                    // An ACTIVE left at DateTime.MinValue, as ParseXmlTfrDate returns for a
                    // missing or unreadable date, shows a fixed looked-up text instead of a time.
                    if (ACTIVE == DateTime.MinValue)
                    {
                        minAltText += StringTable.Lookup (46324);
                    }
                    else
                    {
                        // Formats ACTIVE, not ACTIVE_Local, with the pattern MM/dd/yyyy HH:mm and
                        // AppState.DateFormat as the format provider.
                        minAltText = minAltText + StringTable.Lookup (46275) + ACTIVE.ToString ("MM/dd/yyyy HH:mm", AppState.DateFormat) + StringTable.Lookup (46296);
                    }

                    return (tmpLabel + " " + minAltText);
                }


                /// <summary>
                /// One include or exclude area, holding its segments in boundary order. Exclude is
                /// false only for the exact text "INCLUDE"; any other indicator, including
                /// "EXCLUDE", sets it.
                /// </summary>
                public class BoundaryShape
                {
                    public BoundaryShape (string includeExcludeIndicator)
                    {
                        Segments = new ArrayList ();
                        if (includeExcludeIndicator == "INCLUDE")
                        {
                            Exclude = false;
                        }
                        else
                        {
                            Exclude = true;
                        }
                    }


                    public ArrayList Segments;


                    public bool Exclude;
                }


                /// <summary>
                /// Empty base type. CreatePolyFromSegments and GetNextCoordinate tell the segment
                /// kinds apart by runtime type checks.
                /// </summary>
                public class BoundarySegment
                {
                }


                /// <summary>
                /// A single boundary vertex at Point.
                /// </summary>
                public class BoundaryLine : BoundarySegment
                {
                    public BoundaryLine (Coordinate point)
                    {
                        Point = point;
                    }


                    public Coordinate Point;

                }


                /// <summary>
                /// A full circle around CenterPoint with Radius. It contributes a ring of computed
                /// points and is skipped when finding where an arc ends.
                /// </summary>
                public class BoundaryCircle : BoundarySegment
                {
                    public BoundaryCircle (Coordinate centerPoint, Distance radius)
                    {
                        CenterPoint = centerPoint;
                        Radius = radius;
                    }


                    public Coordinate CenterPoint;


                    public Distance Radius;
                }


                /// <summary>
                /// An arc around CenterPoint, from StartPoint to the start of the next line or arc,
                /// in the direction set by CounterClockwise.
                /// </summary>
                public class BoundaryArc : BoundarySegment
                {
                    public BoundaryArc (Coordinate centerPoint, Coordinate startPoint, bool ccw)
                    {
                        CounterClockwise = ccw;
                        CenterPoint = centerPoint;
                        StartPoint = startPoint;
                    }


                    public bool CounterClockwise;


                    public Coordinate CenterPoint;


                    public Coordinate StartPoint;
                }


                /// <summary>
                /// Result of CalcTFRParameters: the final outline, its bounding box, the box's
                /// center and the largest distance from that center to a vertex.
                /// </summary>
                public class TFRShape
                {
                    public Coordinate[] Points;


                    public GeoRectangle MBR;


                    public Coordinate Center;


                    public Distance maxRadialFromCenter;
                }
            }


            /// <summary>
            /// A polygon held as an ArrayList of Vertex objects, treated as planar points in
            /// longitude/latitude radians. Combine and Subtract insert shared crossing points into
            /// both operands and walk the outlines. They then remove those points from the operands
            /// and clear the flag on the result. Vertex identity matters, because the walks find
            /// vertices by reference.
            /// </summary>
            public class TFRPolygon
            {
                public ArrayList Vertices;


                public bool Exclude;

                /// <summary>
                /// Returns the union as a new polygon, one of the two inputs when one contains the
                /// other, or null when they are apart. If this polygon has no vertices, the result
                /// takes poly2's vertex list itself.
                /// </summary>
                public TFRPolygon Combine (TFRPolygon poly2)
                {
                    TFRPolygon combinedPoly = new TFRPolygon ();
                    combinedPoly.Vertices = new ArrayList ();
                    combinedPoly.Exclude = false;
                    if ((Vertices == null) || (Vertices.Count == 0))
                        combinedPoly.Vertices = poly2.Vertices;
                    else
                    {
                        combinedPoly = CombinePolys (poly2);
                        if (combinedPoly == null)
                            combinedPoly = PickEncapsulatingPolygon (this, poly2);
                    }

                    // Cleanup must run before the flags are cleared. The result holds the same
                    // crossing Vertex objects, so clearing first would leave those points in both
                    // inputs as ordinary vertices.
                    Cleanup (this);
                    Cleanup (poly2);
                    if (combinedPoly != null)
                    {
                        foreach (TFRPolygon.Vertex poly1Point in combinedPoly.Vertices)
                        {
                            poly1Point.IsShared = false;
                        }
                    }

                    return (combinedPoly);
                }

                /// <summary>
                /// Tests only the first vertex of each polygon against the other. Returns poly2 if
                /// poly1's first vertex lies inside it, otherwise poly1 if poly2's first vertex
                /// lies inside poly1, otherwise null.
                /// </summary>
                public TFRPolygon PickEncapsulatingPolygon (TFRPolygon poly1, TFRPolygon poly2)
                {
                    if (IsPointInPolygon (poly2, (TFRPolygon.Vertex) poly1.Vertices [0]))
                    {
                        return (poly2);
                    }

                    if (IsPointInPolygon (poly1, (TFRPolygon.Vertex) poly2.Vertices [0]) == true)
                    {
                        return (poly1);
                    }
                    else
                    {
                        return (null);
                    }
                }

                /// <summary>
                /// Removes vertices marked shared, in place. The index advances only when nothing
                /// was removed, so consecutive shared vertices are all removed.
                /// </summary>
                public void Cleanup (TFRPolygon poly)
                {
                    // Remove all shared points from the polygon

                    for (int I = 0; I != poly.Vertices.Count; )
                    {
                        if (((TFRPolygon.Vertex) poly.Vertices [I]).IsShared)
                            poly.Vertices.RemoveAt (I);
                        else
                            I++;
                    }
                }

                /// <summary>
                /// Combines this polygon and poly2 by walking their outlines and switching at shared points.
                /// </summary>
                /// <param name="poly2"></param>
                /// <returns>The combined polygon, or null when the polygons do not intersect.</returns>
                private TFRPolygon CombinePolys (TFRPolygon poly2)
                {
                    // Union walk: start at a vertex of this polygon lying outside poly2 and follow
                    // this polygon's order. At each shared crossing vertex, switch to the other
                    // polygon's order, and stop on returning to the start. Example: two
                    // overlapping squares give the outside corner of one, a crossing, the outside
                    // corners of the other, the second crossing, and back to the start.
                    bool toggle = false;
                    TFRPolygon poly = new TFRPolygon ();
                    poly.Vertices = new ArrayList ();
                    // Without crossings there is no outline to walk, and Combine then falls back
                    // to PickEncapsulatingPolygon.
                    if (InsertIntersections (poly2) == false)
                        return (null);

                    TFRPolygon.Vertex endVertex = FindCrossVertex (poly2);
                    poly.Vertices.Add (endVertex);
                    do
                    {
                        if (toggle == false)
                        {
                            endVertex = GetNextPolyPoint (this, (TFRPolygon.Vertex) poly.Vertices [poly.Vertices.Count - 1]);
                        }
                        else
                        {
                            endVertex = GetNextPolyPoint (poly2, (TFRPolygon.Vertex) poly.Vertices [poly.Vertices.Count - 1]);
                        }

                        if (endVertex == ((TFRPolygon.Vertex) poly.Vertices [0]))
                        {
                            //  The polygon has reconnected
                            break;
                        }

                        poly.Vertices.Add (endVertex);
                        if (endVertex.IsShared)
                            toggle = !toggle;
                    } while (true);
                    return (poly);
                }

                /// <summary>
                /// Subtracts polys where this poly is subtracted by poly2
                /// </summary>
                /// <param name="poly2"></param>
                /// <returns>The remaining polygon, or null when the polygons do not intersect.</returns>
                private TFRPolygon SubtractPolys (TFRPolygon poly2)
                {
                    // Same walk as CombinePolys, except that it steps backwards on poly2. After a
                    // crossing it therefore follows poly2's edge inside this polygon, which cuts
                    // poly2's area out.
                    bool toggle = false;
                    TFRPolygon poly = new TFRPolygon ();
                    poly.Vertices = new ArrayList ();
                    if (InsertIntersections (poly2) == false)
                        return (null);

                    TFRPolygon.Vertex endVertex = FindCrossVertex (poly2);
                    poly.Vertices.Add (endVertex);
                    do
                    {
                        if (toggle == false)
                        {
                            endVertex = GetNextPolyPoint (this, (TFRPolygon.Vertex) poly.Vertices [poly.Vertices.Count - 1]);
                        }
                        else
                        {
                            endVertex = GetPreviousPolyPoint (poly2, (TFRPolygon.Vertex) poly.Vertices [poly.Vertices.Count - 1]);
                        }

                        if (endVertex == ((TFRPolygon.Vertex) poly.Vertices [0]))
                        {
                            //  The polygon has reconnected
                            break;
                        }

                        poly.Vertices.Add (endVertex);
                        if (endVertex.IsShared)
                            toggle = !toggle;
                    } while (true);
                    return (poly);
                }

                /// <summary>
                /// Finds vertex by reference and returns the vertex before it, wrapping to the last. vertex
                /// must be in the list or the index runs past the end.
                /// </summary>
                private TFRPolygon.Vertex GetPreviousPolyPoint (TFRPolygon polygon, TFRPolygon.Vertex vertex)
                {
                    int index = 0;
                    while (polygon.Vertices[index] != (object) vertex)
                        index++;

                    index -= 1;
                    if (index > -1)
                        return ((TFRPolygon.Vertex) polygon.Vertices[index]);

                    return ((TFRPolygon.Vertex) polygon.Vertices[polygon.Vertices.Count - 1]);
                }

                /// <summary>
                /// Finds vertex by reference and returns the vertex after it, wrapping to the first. vertex
                /// must be in the list.
                /// </summary>
                private TFRPolygon.Vertex GetNextPolyPoint (TFRPolygon polygon, TFRPolygon.Vertex vertex)
                {
                    // The != compares references, so the vertex must be this exact object; an
                    // equal coordinate in another Vertex does not match.
                    int index = 0;
                    while (polygon.Vertices[index] != (object) vertex)
                        index++;

                    index += 1;

                    if (index < polygon.Vertices.Count)
                        return ((TFRPolygon.Vertex) polygon.Vertices[index]);

                    return ((TFRPolygon.Vertex) polygon.Vertices[0]);
                }

                /// <summary>
                /// Returns the first vertex of this polygon outside other, or null when every vertex
                /// lies inside. The walks add that null as their start.
                /// </summary>
                private TFRPolygon.Vertex FindCrossVertex (TFRPolygon other)
                {
                    foreach (TFRPolygon.Vertex v1 in Vertices)
                    {
                        if (IsPointInPolygon (other, v1) == false)
                        {
                            return (v1);
                        }
                    }

                    return (null);
                }

                /// <summary>
                /// Ray test from point to a point at 420°,420°, well outside any real coordinate range,
                /// so the ray leaves every polygon. An odd number of edge crossings means inside.
                /// Crossings exactly at an edge end are not counted, because BoundaryLineIntersect
                /// excludes endpoints.
                /// </summary>
                private bool IsPointInPolygon (TFRPolygon polygon, TFRPolygon.Vertex point)
                {
                    TFRPolygon.Vertex coordTest = new TFRPolygon.Vertex (Coordinate.FromDegrees (420, 420), false);
                    int countHit = 0;

                    for (int index = 0; index != polygon.Vertices.Count; index++)
                    {
                        TFRPolygon.Vertex segPoint1 = (TFRPolygon.Vertex) polygon.Vertices[index];
                        TFRPolygon.Vertex segPoint2;
                        if (index < polygon.Vertices.Count - 1)
                            segPoint2 = (TFRPolygon.Vertex) polygon.Vertices[index + 1];
                        else
                            segPoint2 = (TFRPolygon.Vertex) polygon.Vertices[0];

                        if (BoundaryLineIntersect (point, coordTest, segPoint1, segPoint2) != null)
                            countHit += 1;
                    }

                    if ((countHit & 1) == 1)
                        return (true);
                    else
                        return (false);
                }

                /// <summary>
                /// Returns this polygon minus poly2. If this polygon is empty, the result takes
                /// poly2's vertex list. If their edges do not cross, the result is this polygon
                /// unchanged, so an exclusion lying wholly inside or wholly outside leaves the
                /// outline as it was. It then cleans up and clears flags as Combine does.
                /// </summary>
                public TFRPolygon Subtract (TFRPolygon poly2)
                {
                    TFRPolygon finalPoly = new TFRPolygon ();
                    finalPoly.Exclude = false;
                    if ((Vertices == null) || (Vertices.Count == 0))
                        finalPoly.Vertices = poly2.Vertices;
                    else
                    {
                        finalPoly = SubtractPolys (poly2);
                        if (finalPoly == null)
                            finalPoly = this;
                    }

                    Cleanup (this);
                    Cleanup (poly2);
                    if (finalPoly != null)
                    {
                        foreach (TFRPolygon.Vertex poly1Point in finalPoly.Vertices)
                        {
                            poly1Point.IsShared = false;
                        }
                    }

                    return (finalPoly);
                }

                /// <summary>
                /// Splits the edges of both polygons at every crossing. Each crossing point is
                /// added to other right after the edge it splits, and to this polygon in order of
                /// distance from the edge start. Edges that touch a shared point are skipped, so a
                /// point already inserted is not split again. SortedList.Add throws if two
                /// crossings on one edge are exactly the same distance from its start.
                /// </summary>
                private bool InsertIntersections (TFRPolygon other)
                {
                    bool boolAnyIntersection = false;
                    /*  Insert new intersection points
                        - need to insert new points into a temp list because it collides with for on collection */
                    SortedList pointIndexSortedList = new SortedList ();

                    // index steps over the points just inserted into this polygon, so they do not
                    // start new segments during this pass.
                    int index = 0;
                    while (index != Vertices.Count)
                    {
                        TFRPolygon.Vertex segStart = (TFRPolygon.Vertex) Vertices[index];
                        TFRPolygon.Vertex segEnd;
                        if (index >= Vertices.Count - 1)
                            segEnd = (TFRPolygon.Vertex) Vertices[0];
                        else
                            segEnd = (TFRPolygon.Vertex) Vertices[index + 1];

                        pointIndexSortedList.Clear ();
                        if ((segStart.IsShared | segEnd.IsShared) == false)
                        {
                            for (int otherIndex = 0; otherIndex != other.Vertices.Count; otherIndex++)
                            {
                                TFRPolygon.Vertex otherStart = (TFRPolygon.Vertex) other.Vertices[otherIndex];
                                TFRPolygon.Vertex otherEnd;
                                if (otherIndex >= other.Vertices.Count - 1)
                                    otherEnd = (TFRPolygon.Vertex) other.Vertices[0];
                                else
                                    otherEnd = (TFRPolygon.Vertex) other.Vertices[otherIndex + 1];

                                TFRPolygon.Vertex newPoint = BoundaryLineIntersect (segStart, segEnd, otherStart, otherEnd);
                                if (newPoint != null)
                                {
                                    boolAnyIntersection = true;
                                    newPoint.IsShared = true;
                                    // otherIndex skips the new point, so the rest of that split
                                    // edge is not tested again against this segment.
                                    other.Vertices.Insert (otherIndex + 1, newPoint);
                                    otherIndex++;
                                    double startPointRangeFromLine = DistanceBetweenVertices (segStart, newPoint);
                                    pointIndexSortedList.Add (startPointRangeFromLine, newPoint);
                                }
                            }

                            if (pointIndexSortedList.Count > 0)
                            {
                                foreach (TFRPolygon.Vertex newPoint in pointIndexSortedList.Values)
                                {
                                    index++;
                                    Vertices.Insert (index, newPoint);
                                }
                            }
                        }

                        index++;
                    }

                    return (boolAnyIntersection);
                }

                /// <summary>
                /// Planar distance in radians. It is used only to order crossings along one edge,
                /// so its units do not matter.
                /// </summary>
                private double DistanceBetweenVertices (TFRPolygon.Vertex a, TFRPolygon.Vertex b)
                {
                    Coordinate1 lonDelta = a.GPoint.Longitude - b.GPoint.Longitude;
                    Coordinate1 latDelta = a.GPoint.Latitude - b.GPoint.Latitude;
                    return Math.Sqrt ( Math.Pow (lonDelta.Radians, 2) + Math.Pow (latDelta.Radians, 2));
                }

                /// <summary>
                /// Parametric segment intersection in longitude/latitude radians, where ua and ub
                /// locate the crossing on A–Z and on B–Y. Parallel or collinear segments give a
                /// zero denominator and return null. Only crossings strictly inside both segments
                /// count. Example: A(0,0)–Z(2,2) and B(0,2)–Y(2,0) give denominator -8, ua = ub =
                /// 0.5, and the point (1,1).
                /// </summary>
                private TFRPolygon.Vertex BoundaryLineIntersect (TFRPolygon.Vertex ptA, TFRPolygon.Vertex ptZ,
                    TFRPolygon.Vertex ptB, TFRPolygon.Vertex ptY)
                {
                    double fAnumerator;
                    double x1 = ptA.GPoint.Longitude.Radians;
                    double x2 = ptZ.GPoint.Longitude.Radians;
                    double x3 = ptB.GPoint.Longitude.Radians;
                    double x4 = ptY.GPoint.Longitude.Radians;

                    double y1 = ptA.GPoint.Latitude.Radians;
                    double y2 = ptZ.GPoint.Latitude.Radians;
                    double y3 = ptB.GPoint.Latitude.Radians;
                    double y4 = ptY.GPoint.Latitude.Radians;

                    double denominator = ((y4 - y3) * (x2 - x1) - (x4 - x3) * (y2 - y1));
                    if (denominator == 0)
                        return (null);

                    fAnumerator = ((x4 - x3) * (y1 - y3) - (y4 - y3) * (x1 - x3));

                    double ua = fAnumerator / denominator;

                    fAnumerator = ((x2 - x1) * (y1 - y3) - (y2 - y1) * (x1 - x3));

                    double ub = fAnumerator / denominator;

                    if ((ua > 0 & ua < 1) && (ub > 0 & ub < 1))
                    {
                        double x = x1 + ua * (x2 - x1);
                        double y = y1 + ua * (y2 - y1);

                        // FromRadians takes latitude (y) first, then longitude (x). The new vertex
                        // is marked shared.
                        return (new TFRPolygon.Vertex (Coordinate.FromRadians (y, x), true));
                    }
                    else
                    {
                        return (null);
                    }
                }

                /// <summary>
                /// One polygon point. IsShared marks a crossing inserted by InsertIntersections;
                /// such a vertex sits in both polygons at once.
                /// </summary>
                public class Vertex
                {
                    public Vertex (Coordinate point, bool isShared)
                    {
                        GPoint = point;
                        IsShared = isShared;
                    }


                    public Coordinate GPoint;


                    public bool IsShared;


                }
            }

            public class TFRInfo2
            {
                public static TFRInfo2 LoadFromXmlFile (string filename)
                {
                    TFRInfo2 tfr = null;
                    return (tfr);
                }

                public DateTime DateIssuedUTC;

                public DateTime DateEffectiveUTC;

                public DateTime DateExpiresUTC;

                public string Name;

                public string Purpose;

                public string Contact;

                public List<TfrArea> TfrAreas;
            }

            public class TfrArea
            {
                public TfrArea ()
                {
                }

                public string AreaName;

                public int MinAlt;

                public string MinAltType;

                public int MaxAlt;

                public string MaxAltType;

                public Coordinate[] Points;
            }
        }

        /// <summary>
        /// Formats map query results as text per shape type, and orders and prunes result groups by
        /// altitude before they are shown.
        /// </summary>
        public class Processing
        {
            #region __Interface

            /// <summary>
            /// Builds the text for one result in a fresh StringBuilder through AppendText.
            /// </summary>
            public static string GetText (MetaDataResult meta, bool includeHeaderLine)
            {
                StringBuilder text = new StringBuilder ();
                AppendText (meta, text, true);
                return (text.ToString ());
            }

            /// <summary>
            /// Appends the lines for one result according to its ShapeType. TFR, Airspace, MET,
            /// AdsbMET and Sua are handled, and any other type adds nothing. A false
            /// includeHeaderLine gives the compact form used for results after the first in a
            /// group. Each case casts meta.Shape to its class.
            /// </summary>
            public static void AppendText (MetaDataResult meta, StringBuilder text, bool includeHeaderLine)
            {
                GeoShape shape = meta.Shape;
                string lowAlt, highAlt;
                switch (shape.ShapeType)
                {
                    case GeoShape.Type.TFR:
                        {
                            Airspace.TFR tfr = shape as Airspace.TFR;
                            if (includeHeaderLine)
                            {
                                text.AppendLine (StringTable.Lookup (46298) + tfr.Name + " -----------");
                                text.AppendLine (StringTable.Lookup (46888) + tfr.Active);
                            }

                            // A surface lower bound shows a looked-up text. An AGL upper bound
                            // gets the suffix "FAGL"; other types get none.
                            lowAlt = (tfr.LowAltitudeType == Airspace.AltitudeType.Surface) ? StringTable.Lookup (46234) : tfr.LowAltitude.ToPrettyString ();
                            highAlt = (tfr.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL) ? "FAGL" : "";
                            // An upper bound above 90000 feet is shown as a looked-up text instead
                            // of a number. For example, 99999 feet takes this branch and 18000
                            // does not.
                            if (tfr.HighAltitude.Feet > 90000)
                                text.AppendLine ("   altitude of " + lowAlt + StringTable.Lookup (46848));
                            else
                                text.AppendLine ("   altitude of " + lowAlt + StringTable.Lookup (46316) + tfr.HighAltitude.ToPrettyString () + highAlt);

                            // The full NOTAM text is added only in the header form, and only when
                            // a NOTAM is attached.
                            if ((includeHeaderLine == false) || (tfr.Notam == null))
                                return;

                            text.AppendLine ();
                            text.AppendLine ("Full Text of NOTAM:");
                            text.AppendLine (tfr.Notam.Text.GetDisplayText (Airport.Header.Null, tfr.Notam.IndexOfDateStamp));
                            return;
                        }

                    case GeoShape.Type.Airspace:
                        {
                            Airspace airspace = shape as Airspace;
                            if (includeHeaderLine)
                            {
                                text.AppendLine ("------ " + meta.Layer.ItemTypeName + ": " + airspace.Name + " -----------");
                                text.AppendLine ("HEIGHTS:\r\n");
                            }

                            lowAlt = (airspace.LowAltitudeType == Airspace.AltitudeType.Surface) ? StringTable.Lookup (46234) : airspace.LowAltitude.ToPrettyString ();
                            highAlt = (airspace.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL) ? "FAGL" : "";
                            text.AppendLine ("   altitude of " + lowAlt + StringTable.Lookup (46316) + airspace.HighAltitude.ToPrettyString () + highAlt);
                            return;
                        }

                    case GeoShape.Type.MET:
                        {
                            MET.MetShape metShape = shape as MET.MetShape;
                            // The count text appears only when there are two or more matches.
                            string countText = (metShape.Matches.Count < 2) ? "" : string.Concat (StringTable.Lookup (46914), metShape.Matches.Count, "...");
                            if (includeHeaderLine)
                                text.AppendLine ("------ " + metShape.ActiveStatus + countText + StringTable.Lookup (46917) + metShape.Name + " -----------");
                            else
                                text.AppendLine (metShape.ActiveStatus + countText);

                            string dateRange = metShape.DateRange (!includeHeaderLine);
                            text.AppendLine (dateRange);
                            string altRange = metShape.AltitudeRange;
                            if (string.IsNullOrEmpty (altRange) == false)
                                text.AppendLine (altRange);

                            if (includeHeaderLine == false)
                                return;

                            // Matches are numbered from 1. A match's date range is shown only when
                            // it differs from the shape's own, and its altitude range only when it
                            // is non-empty and different.
                            int matchNumber = 0;
                            foreach (MET.MetShape match in metShape.Matches)
                            {
                                text.AppendLine ();
                                text.AppendLine (StringTable.Lookup (46920));
                                string matchDateRange = match.DateRange (false);
                                matchDateRange = (matchDateRange == dateRange) ? "" : StringTable.Lookup (36245) + matchDateRange;
                                text.AppendLine (string.Concat (StringTable.Lookup (46939), ++matchNumber, StringTable.Lookup (46917), match.ActiveStatus, matchDateRange));
                                string matchAltRange = match.AltitudeRange;
                                if (string.IsNullOrEmpty (matchAltRange) == false)
                                {
                                    if (altRange != matchAltRange)
                                        text.AppendLine (matchAltRange);
                                }
                                text.AppendLine ();
                                text.AppendLine (match.GetDisplayText ());
                            }
                            return;
                        }

                    case GeoShape.Type.AdsbMET:
                        {
                            NOTAM.NotamShape noTamShape = shape as NOTAM.NotamShape;
                            if (includeHeaderLine)
                                text.AppendLine ("------ " + noTamShape.Notam.ActiveStatus + StringTable.Lookup (46917) + noTamShape.Name + " -----------");
                            else
                                text.AppendLine (noTamShape.Notam.ActiveStatus);

                            text.AppendLine (noTamShape.Notam.DateRange (!includeHeaderLine));

                            string altRange = noTamShape.AltitudeRange;
                            if (string.IsNullOrEmpty (altRange) == false)
                            {
                                text.AppendLine (altRange);
                            }

                            if (includeHeaderLine == false)
                                return;

                            // The airport found by code is passed to GetDisplayText, whereas the
                            // TFR case passes Airport.Header.Null.
                            Airport.Header apt = NavDB.Find.AirportByCode ((string) noTamShape.Notam.AirportCode);
                            text.AppendLine ();
                            text.AppendLine (StringTable.Lookup (47012));
                            text.AppendLine (noTamShape.Notam.Text.GetDisplayText (apt, noTamShape.Notam.IndexOfDateStamp));
                            return;
                        }

                    case GeoShape.Type.Sua:
                        {
                            // SUA text comes from the navigation database by ID, not from the
                            // shape. A missing record adds a single error line.
                            NavDB.SuaInfo sua = NavDB.Find.SuaById ((shape as Airspace.SUA).ID);
                            if (sua == null)
                            {
                                text.AppendLine ("ERROR: SUA# was not found in database!");
                                return;
                            }

                            // Each optional field adds a labeled line only when it has text.
                            if (includeHeaderLine)
                                text.AppendLine ("------ " + sua.AirspaceType + " : " + sua.Name + " -----------");

                            if (string.IsNullOrEmpty (sua.TimesOfUseText) == false)
                                text.AppendLine ("SCHEDULE: " + sua.TimesOfUseText);

                            if (string.IsNullOrEmpty (sua.AltitudeText) == false)
                                text.AppendLine ("ALT: " + sua.AltitudeText);

                            if (string.IsNullOrEmpty (sua.ExclusionText) == false)
                                text.AppendLine ("EXCLUSIONS: " + sua.ExclusionText);

                            if (string.IsNullOrEmpty (sua.Remarks) == false)
                                text.AppendLine ("REMARKS: " + sua.Remarks);

                            // One line per contact: the facility, a looked-up separator and the
                            // frequency, then the sector and the altitude, each led by its own
                            // looked-up text when present.
                            if (sua.Contacts.Count > 0)
                            {
                                foreach (NavDB.SuaContact contact in sua.Contacts)
                                {
                                    text.Append ("    " + contact.FacilityName);
                                    text.Append (StringTable.Lookup (36245));
                                    text.Append (contact.Frequency);
                                    if (string.IsNullOrEmpty (contact.Sector) == false)
                                        text.Append (StringTable.Lookup (47093) + contact.Sector);
                                    if (string.IsNullOrEmpty (contact.Altitude) == false)
                                        text.Append (StringTable.Lookup (47040) + contact.Altitude);
                                    text.AppendLine ();
                                }
                            }
                            return;
                        }

                    default:
                        return;
                }
            }

            /// <summary>
            /// Sorts with CompareResults and takes the first result as the reference. A later
            /// result is removed when its text equals the reference's, or when it is an airspace
            /// whose range reaches neither lower nor higher than the reference. Non-airspace
            /// results with different text stay. Example: a 1000–5000 ft reference keeps 500–3000
            /// (lower floor) and removes 2000–4000. Exceptions are logged and leave the list partly
            /// processed.
            /// </summary>
            public static void SortAndFilterAltitudes (List<MetaDataResult> results)
            {
                try
                {
                    // Zero or one result needs neither ordering nor pruning.
                    if (results.Count <= 1)
                        return;

                    // List.Sort is not stable, so results that compare equal can change order.
                    results.Sort (CompareResults);
                    MetaDataResult result = results[0];
                    string text = GetText (result, false);
                    GeoShape.IAirspace airspace = result.Shape as GeoShape.IAirspace;
                    // CompareResults puts airspace results first, so a non-airspace reference
                    // means the group has none. The group is then left sorted but unpruned.
                    if (airspace == null)
                        return;

                    for (int i = results.Count - 1; i >= 1; i--)
                    {
                        bool removeResult = true;
                        MetaDataResult r = results[i];
                        if (GetText (r, false) != text)
                        {
                            GeoShape.IAirspace other = r.Shape as GeoShape.IAirspace;
                            if (other == null)
                                removeResult = false;
                            else
                            {
                                // A lower floor counts only when the reference does not start at
                                // the surface. Against a surface reference, only a higher ceiling
                                // keeps a result.
                                if (airspace.LowAltitudeType != Airspace.AltitudeType.Surface)
                                {
                                    if ((ValidAltitude (airspace.LowAltitude) == true) &&
                                        (ValidAltitude (other.LowAltitude) == true) &&
                                        (other.LowAltitude < airspace.LowAltitude))
                                        removeResult = false;
                                }

                                // Values that fail ValidAltitude on either side are not compared,
                                // so they cannot keep a result.
                                if ((ValidAltitude (airspace.HighAltitude) == true) &&
                                    (ValidAltitude (other.HighAltitude) == true) &&
                                    (other.HighAltitude > airspace.HighAltitude))
                                    removeResult = false;
                            }
                        }

                        if (removeResult)
                            results.RemoveAt (i);
                    }
                }
                catch (Exception exc)
                {
                    Log.Error ("Problems with one SID database\r\nDid not properly parse a SID file.", exc);
                }

                return;
            }

            /// <summary>
            /// Orders airspace results before others, surface floors before numeric ones, then
            /// floors in feet in ascending order. An invalid floor on either side compares as
            /// equal. Example: floors of 3000 and 1500 give a positive value, which puts 1500
            /// first.
            /// </summary>
            private static int CompareResults (MetaDataResult a, MetaDataResult b)
            {
                GeoShape.IAirspace airspaceA = a.Shape as GeoShape.IAirspace;
                GeoShape.IAirspace airspaceB = b.Shape as GeoShape.IAirspace;
                if ((airspaceA == null) | (airspaceB == null))
                {
                    if ((airspaceA == null) && (airspaceB == null))
                        return (0);
                    else if (airspaceA != null)
                        return (-1);
                    else
                        return (1);
                }

                if (airspaceA.LowAltitudeType == Airspace.AltitudeType.Surface)
                    return (airspaceB.LowAltitudeType == Airspace.AltitudeType.Surface) ? 0 : -1;
                if (airspaceB.LowAltitudeType == Airspace.AltitudeType.Surface)
                    return (1);
                Altitude altitude = airspaceA.LowAltitude;
                if (altitude.IsValid == false)
                    return (0);
                if (airspaceB.LowAltitude.IsValid == false)
                    return (0);
                return (altitude._Feet.CompareTo (airspaceB.LowAltitude._Feet));
            }

            /// <summary>
            /// True when the altitude is valid and under 999999 feet in magnitude. Larger values
            /// are treated as unusable in the comparisons above.
            /// </summary>
            private static bool ValidAltitude (Altitude ndaAlt)
            {
                if (ndaAlt.IsValid == false)
                    return (false);
                return (Math.Abs (ndaAlt.Feet) < 999999);
            }

            #endregion __Interface
        }

        /// <summary>
        /// Separate airspace shape, not derived from Airspace, keyed by a numeric ID. Processing
        /// takes its details from NavDB.Find.SuaById. It has its own altitude fields and IAirspace
        /// members, so it sorts with the other shapes.
        /// </summary>
        public class SUA : GeoShape, GeoShape.IAirspace, IEquivalence
        {
            public int ID;
            public Altitude LowAltitude;
            public AltitudeType LowAltitudeType;
            public Altitude HighAltitude;
            public AltitudeType HighAltitudeType;
            private string mComparableName;

            public static Func<GeoShape> GetConstructorMethod ()
            {
                return ConstructorMethod;
            }

            public static new GeoShape ConstructorMethod ()
            {
                return new SUA ();
            }

            public SUA ()
                : base (Type.Sua)
            {
            }

            /// <summary>
            /// Concatenates a looked-up text, Name, another looked-up text, ID and "...".
            /// </summary>
            public override string ToString ()
            {
                return (string.Concat (StringTable.Lookup (46702), Name, StringTable.Lookup (46708), ID, "..."));
            }

            /// <summary>
            /// Converts altitude text, falling back to defaultAltitude. "SFC" gives
            /// Altitude.MinimumAltitude, and a looked-up marker gives MaximumAltitude. Other text
            /// is read with Val, which takes the leading number: zero or negative gives the
            /// default, and a positive value becomes feet, AGL when a looked-up unit text appears
            /// after the first character and MSL otherwise. Example: "3500" gives 3500 feet MSL.
            /// Any exception, such as a number too large for Int32, restores the default as MSL.
            /// </summary>
            private void DetermineAltitude (string altitudeText, out Altitude altitude, out AltitudeType altitudeType, Altitude defaultAltitude)
            {
                altitude = defaultAltitude;
                altitudeType = AltitudeType.SpecifiedInFeetMSL;
                try
                {
                    if (altitudeText == "SFC")
                        altitude = Altitude.MinimumAltitude;
                    else if (altitudeText == StringTable.Lookup (46711))
                        altitude = Altitude.MaximumAltitude;
                    else
                    {
                        int feet = Convert.ToInt32 (Microsoft.VisualBasic.Conversion.Val (altitudeText));
                        if (feet <= 0)
                            altitude = defaultAltitude;
                        else
                        {
                            altitude = default (Altitude);
                            altitude.Feet = feet;
                            if (altitudeText.IndexOf (StringTable.Lookup (46308)) > 0)
                                altitudeType = AltitudeType.SpecifiedInFeetAGL;
                        }
                    }
                }
                catch (Exception)
                {
                    altitude = defaultAltitude;
                    altitudeType = AltitudeType.SpecifiedInFeetMSL;
                }
            }

            public string ComparableName
            {
                get
                {
                    if (mComparableName == null)
                        DetermineComparableName ();
                    return (mComparableName);
                }
            }

            /// <summary>
            /// Works on IdName, unlike Airspace's Name-based version. When the upper-cased id
            /// starts with one looked-up text, it keeps a leading part as long as a second
            /// looked-up text; otherwise it keeps the whole upper-cased id. As in Airspace, a
            /// trailing space plus one character is then cut from names longer than 3.
            /// </summary>
            private void DetermineComparableName ()
            {
                if (IdName.ToUpper ().StartsWith (StringTable.Lookup (34969)))
                    mComparableName = IdName.Substring (0, StringTable.Lookup (35040).Length).ToUpper ();
                else
                    mComparableName = IdName.ToUpper ();

                if (mComparableName.Length > 3)
                {
                    if (mComparableName[mComparableName.Length - 2] == ' ')
                        mComparableName = mComparableName.Substring (0, mComparableName.Length - 2);
                }
            }

            /// <summary>
            /// Requires the same ID, the same IdName and an equal Box; altitudes are not compared.
            /// Equals and GetHashCode are not overridden in this class.
            /// </summary>
            public bool IsEquivalentTo (IEquivalence otherItem)
            {
                SUA otherSUA = otherItem as SUA;
                if (otherSUA == null)
                    return (false);

                if ((object) otherSUA == (object) this)
                    return (true);

                if (ID != otherSUA.ID)
                    return (false);
                if (IdName != otherSUA.IdName)
                    return (false);
                return (Box.IsEqualTo (otherSUA.Box));
            }

            /// <summary>
            /// Writes ID after the base data, then each type byte, followed by a feet value only
            /// when that type has a feet bit. This matches the order in which OnDeserialize reads.
            /// </summary>
            protected override void OnSerialize (ushort serializationFormat, BinaryWriter writer)
            {
                base.OnSerialize (serializationFormat, writer);
                writer.Write (ID);
                writer.Write ((byte) LowAltitudeType);
                if ((LowAltitudeType & AltitudeType.SpecifiedInFeet) != 0)
                    writer.Write (LowAltitude._Feet);
                writer.Write ((byte) HighAltitudeType);
                if ((HighAltitudeType & AltitudeType.SpecifiedInFeet) != 0)
                    writer.Write (HighAltitude._Feet);
            }

            /// <summary>
            /// Altitude fields whose type has no feet bit keep their prior value.
            /// </summary>
            protected override object OnDeserialize (ushort serializationFormat, BinaryReader reader)
            {
                base.OnDeserialize (serializationFormat, reader);
                ID = reader.ReadInt32 ();
                LowAltitudeType = (AltitudeType) reader.ReadByte ();
                if ((LowAltitudeType & AltitudeType.SpecifiedInFeet) != 0)
                    LowAltitude = Altitude.FromFeet (reader.ReadInt32 ());
                HighAltitudeType = (AltitudeType) reader.ReadByte ();
                if ((HighAltitudeType & AltitudeType.SpecifiedInFeet) != 0)
                    HighAltitude = Altitude.FromFeet (reader.ReadInt32 ());
                return (null);
            }

            #region IAirspace Implementation

            /// <summary>
            /// These explicit IAirspace members forward to the fields, as in Airspace.
            /// </summary>
            Altitude GeoShape.IAirspace.LowAltitude
            {
                get { return (LowAltitude); }
            }

            AltitudeType GeoShape.IAirspace.LowAltitudeType
            {
                get { return (LowAltitudeType); }
            }

            Altitude GeoShape.IAirspace.HighAltitude
            {
                get { return (HighAltitude); }
            }

            AltitudeType GeoShape.IAirspace.HighAltitudeType
            {
                get { return (HighAltitudeType); }
            }

            string GeoShape.IAirspace.Name
            {
                get { return (Name); }
            }

            GeoRectangle GeoShape.IAirspace.Box
            {
                get { return (Box); }
            }

            #endregion IAirspace Implementation
        }

        /// <summary>
        /// Flags: MSL (1) and AGL (2) are bits, and SpecifiedInFeet (3) is their union, used as the
        /// mask for "a feet value follows". Example: AGL &amp; 3 = 2, so a value is stored, while
        /// Surface (4) &amp; 3 = 0, so none is. Surface and _Unknown_ carry no number.
        /// </summary>
        [Flags]
        public enum AltitudeType : byte
        {
            None = 0,
            SpecifiedInFeetMSL = 1,
            SpecifiedInFeetAGL = 2,
            SpecifiedInFeet = 3,
            Surface = 4,
            _Unknown_ = 8,
        }
    }
}
