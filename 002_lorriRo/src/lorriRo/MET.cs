/*
 * Keeps weather advisory shapes, sorted into class flags, in a shared list loaded from a binary
 * file, and serves them to the map as a spatial source filtered by class, expiry and a
 * low-altitude threshold. SetSuaSource chooses whether callers go through this store or the ADS-B
 * store. LoadMets replaces the shared AllMets list under a lock and marks it dirty. GetMets
 * rebuilds the cached GeoShapes list only while that flag is set, and every Search overload
 * returns that cached list. SaveMets and LoadMets share one layout: a leading 64-bit number, the
 * format code, the count, then each shape written by Serialize and read back by Deserialize in the
 * same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using lorriRo.MapLayers;
using static lorriRo.AviationMap;
using static lorriRo.Adsb.NOTAM;
using System.Linq;
using lorriRo.Data;

namespace lorriRo 
{            
    public class MET
    {
        /// <summary>
        /// Goes through the ADS-B store's MetCount, so the answer depends on that store's current
        /// contents and filters.
        /// </summary>
        public static bool AreAdsbMetsAvailable {
            get { return lorriRo.Adsb.NOTAM.Suas.Instance.MetCount > 0; }
        }
        /// <summary>
        /// Reading this can trigger a rebuild of the cached list, because MetCount calls GetMets.
        /// </summary>
        public static bool AreInternetMetsAvailable {
            get { return MET.Suas.Instance.MetCount > 0; }
        }
        
        /// <summary>
        /// Starts on the internet store and changes only when SetSuaSource runs.
        /// </summary>
        public static ISuas ActiveSuas = lorriRo.MET.Suas.Instance;
        public static bool PreferAdsbMets = true;
        
        /// <summary>
        /// The ADS-B store is chosen only when it is preferred and currently holds at least one
        /// shape. In every other case the internet store is used, even when it is empty too.
        /// </summary>
        public static void SetSuaSource ()
        {
            if (PreferAdsbMets)
            {                
                if (AreAdsbMetsAvailable)
                    ActiveSuas = lorriRo.Adsb.NOTAM.Suas.Instance;
                else
                    ActiveSuas = lorriRo.MET.Suas.Instance;
            }
            else
            {
                ActiveSuas = lorriRo.MET.Suas.Instance;                
            }
        }
        
        /// <summary>
        /// Lets callers work through ActiveSuas without knowing which of the two stores it
        /// currently points to.
        /// </summary>
        public interface ISuas
        {
            bool IsAdsbSource { get; }
            int MetCount { get; }
            int GetAirmetClassCount ( MET.ClassTypes ac );
            List<IClickableLayer> ClickableLayer { get; }            
        }

        public class Suas : IDisposable, ISpatialDatabase<GeoShape>, ISuas
        {
            public bool IsCorrupt { get { return false; } }
            public bool IsAdsbSource { get { return false; } }

            /// <summary>
            /// Created on first use of the type, after the static constructor has set up AllMets
            /// and DataFilePath.
            /// </summary>
            public static Suas Instance = new Suas();
            public static bool ShowOnMap = false;
            public static LineShapeSectorLayer METLayer;
            public static string DataFilePath;
            /// <summary>
            /// Class bits the user has chosen to show. ClassesShown adds SIGMET to these whenever
            /// it is read.
            /// </summary>
            static MET.ClassTypes Classes = MET.ClassTypes.ALL;
            public static List<lorriRo.MET.MetShape> AllMets;
            /// <summary>
            /// Written after the leading number. LoadMets rejects a file whose value differs from
            /// this.
            /// </summary>
            public static int FileFormat = 1001;		
            /// <summary>
            /// Leading number of the last file read. LoadMets compares against it to skip reparsing
            /// an unchanged file.
            /// </summary>
            static long OldTimeStamp = 0;
            /// <summary>
            /// Count from the last rebuild of non-expired shapes that pass the altitude filter in
            /// the five listed classes, whether shown or hidden.
            /// </summary>
            int _metCount = 0;
            public static bool IsAdsbMetShapeListDirty = false;		
            public static bool IsMetShapeListDirty = true;		

            public static Action ReportsUpdated;

            /// <summary>
            /// Sets the path only if the weather directory is already known when the type is first
            /// touched. Initialize makes the same check again later.
            /// </summary>
            static Suas ()
            {
                AllMets = new List<MetShape>();
                IsAdsbMetShapeListDirty = true;
                IsMetShapeListDirty = true;

                if ( Constants.WxDataDir != null && DataFilePath == null )
                {
                    DataFilePath = Constants.WxDataDir + @"suadata.bin";
                }
            }

            public static void Initialize ()
            {
                if ( Constants.WxDataDir != null && DataFilePath == null )
                {
                    DataFilePath = Constants.WxDataDir + @"suadata.bin";
                }
                LoadMets();
            }

            /// <summary>
            /// A change marks both stores dirty and resets both layers' last query rectangles, so
            /// the next draw queries again instead of reusing old results.
            /// </summary>
            public static ClassTypes ClassesShown
            {
                set
                {
                    if (Classes != value)
                    {
                        Classes = value;
                        IsMetShapeListDirty = true;
                        IsAdsbMetShapeListDirty = true;
                        METLayer.LastQueryRectangle = new GeoRectangle();
                        lorriRo.Adsb.NOTAM.Suas.AdsbMETLayer.LastQueryRectangle = new GeoRectangle();
                    }
                }
                // SIGMET is always included. For example, with Classes set to Ice (0x04) this
                // returns 0x14, so SIGMETs cannot be hidden through this property.
                get { return Classes | ClassTypes.SIGMET; }
            }

            /// <summary>
            /// The leading number is the shape count plus, for each shape, the sum of its class,
            /// times, valid altitudes, part count and first-part coordinate units, multiplied by
            /// its 1-based position. For example, two shapes with sums 500 and 300 give 2 + 500×1 +
            /// 300×2 = 1102.
            /// </summary>
            public static void SaveMets(string filepath, List<MetShape> mets)
            {
                long MagicNumber = mets.Count;
                int index = 0;
                foreach (MetShape met in mets)
                {
                    index++;
                    long metNumber = 0;
                    metNumber += ( int ) met.MetClass;                    
                    metNumber += (int) met.EndTime.CodedValue;
                    metNumber += (int) met.StartTime.CodedValue;
                    if (met.MinMSL.IsValid)
                        metNumber += met.MinMSL.Feet;
                    if (met.MaxMSL.IsValid)
                        metNumber += met.MaxMSL.Feet;
                    metNumber += met.PartCount;
                    Coordinate[] points = met.firstPart.Points;
                    for (int i = 0; i < points.Length; i++)
                    {
                        Coordinate C = points[i];
                        metNumber += C.Latitude.BaseUnits;
                        metNumber += C.Longitude.BaseUnits;
                    }
                    metNumber *= index;
                    MagicNumber += metNumber;
                }			

                // FileMode.Create truncates any existing file, so a failed write leaves a partial
                // file in place.
                FileStream fs = new FileStream(filepath, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);       

                try
                {
                    // Order here must match the reads in LoadMets: number, format, count, then the
                    // shapes.
                    bw.Write(MagicNumber);
                    bw.Write(FileFormat);
                    bw.Write(mets.Count);
                    foreach (MetShape met in mets)
                        met.Serialize(bw);
                }
                finally
                {
                    // Closing the writer flushes buffered bytes before the stream is closed.
                    bw.Close();
                    fs.Close();
                }
            }

            /// <summary>
            /// Returns false when the file is absent or its format code differs. Returns true when
            /// the leading number is unchanged or the shapes were loaded.
            /// </summary>
            public static bool LoadMets()
            {
                if (!File.Exists(DataFilePath))
                    return false;

                List<MetShape> loadedItems = null;

                FileStream fs = new FileStream(DataFilePath, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);				

                bool answer = false;

                try
                {
                    long TimeStamp = br.ReadInt64();
                    // An identical leading number means the same content as last time, so AllMets
                    // is left untouched.
                    if (TimeStamp == OldTimeStamp)
                    {
                        answer = true;
                        return true;
                    }

                    OldTimeStamp = TimeStamp;

                    if ((br.ReadInt32() != FileFormat))
                    {
                        answer = false;
                        return answer;
                    }

                    int count = br.ReadInt32();

                    // Shapes are read into a separate list first. If reading throws partway,
                    // AllMets keeps its previous contents, because the replacement below is never
                    // reached.
                    loadedItems = new List<MetShape>(count);
                    for (int i = 0; i < count; i++)
                    {
                        MetShape met = MetShape.Deserialize(br);
                        loadedItems.Add(met);
                    }

                    // AllMets is the lock object shared with GetMets and GetAirmetClassCount, so
                    // the swap never overlaps their reads.
                    lock (AllMets)
                    {
                        IsMetShapeListDirty = true;
                        AllMets.Clear();
                        AllMets.AddRange(loadedItems);
                    }
                }
                catch (Exception e)
                {				    
                    Log.Error("SuaStore.LoadSuas - Error reading file {0}: {1}", DataFilePath, e);
                }
                finally
                {
                    br.Close();
                    fs.Close();
                }

                return true;
            }

            /// <summary>
            /// Because it reads through GetMets, the count reflects the current class and expiry
            /// state after any pending rebuild.
            /// </summary>
            public int MetCount
            {
                get 
                {
                    GetMets();
                    return _metCount; 
                }		
            }

            List<GeoShape> GetMets()
            {
                if (IsMetShapeListDirty == false)
                {
                    // this code tries to prevent a deadlock condition
                    // that sometimes happens when re-opening ADBS to get
                    // weather on the map.  
                    return this.GeoShapes;
                }

                // A snapshot of AllMets. Expired shapes can then be removed from the original
                // while the copy is being iterated.
                List<MetShape> aa;

                lock (AllMets)
                {
                    // Cleared before the rebuild, so a filter change that sets it during the
                    // rebuild still triggers another rebuild.
                    IsMetShapeListDirty = false;
                    aa = new List<MetShape>(AllMets);
                    List<GeoShape> shapes = new List<GeoShape>();
                    // Expired shapes are removed from the shared list permanently. They remain in
                    // the snapshot, and AddMatchingItems skips them there.
                    foreach (var met in aa)
                    {
                        if (met.IsExpired == true )
                            AllMets.Remove(met);
                    }
                    _metCount = 0;
                    // The class arguments set the output order: turbulence, IFR, ice, lightning,
                    // then SIGMET.
                    AddMatchingItems(shapes, aa, AppContext.AppSettings.SUA_LowAltThreshold,
                        ClassTypes.Turbulence, ClassTypes.IFR, ClassTypes.Ice, ClassTypes.Lightning, ClassTypes.SIGMET);
                    // The new list replaces the old one only once complete, so other threads
                    // keep the previous, complete list until then.
                    this.GeoShapes = shapes;
                }

                return this.GeoShapes;
            }

            /// <summary>
            /// Matches each class by exact equality with MetClass, so a shape whose class byte
            /// combines several bits matches none of the passes. With a threshold of 5000 ft, a
            /// shape whose floor is 3000 ft is skipped and one at 8000 ft is kept. Filtered shapes
            /// are counted even when their class is hidden.
            /// </summary>
            void AddMatchingItems(List<GeoShape> shapes, List<MetShape> aa, Altitude lowAltitude, params ClassTypes[] classes)
            {
                // A null, zero or negative threshold turns the altitude filter off.
                bool useAltitudeFilter = !lowAltitude.IsNull && lowAltitude.Feet > 0;

                foreach (var c in classes)
                {		
                    bool isShown = (c & ClassesShown) != 0;

                    foreach (var item in aa)
                    {
                        if (item.IsExpired || item.MetClass != c)
                            continue;
                        if (useAltitudeFilter && item.MinMSL < lowAltitude)
                            continue;

                        _metCount++;

                        if (isShown)
                            shapes.Add(item);
                    }
                }
            }

            /// <summary>
            /// Unlike AddMatchingItems, this tests bit overlap, so ac may combine classes (Ice|IFR
            /// counts both). It reads AllMets directly and does not check expiry, so expired shapes
            /// still in the list are counted.
            /// </summary>
            public int GetAirmetClassCount(MET.ClassTypes ac)
            {
                Altitude lowAltitude = AppContext.AppSettings.SUA_LowAltThreshold;

                bool useAltitudeFilter = !lowAltitude.IsNull && lowAltitude.Feet > 0;

                int count = 0;		
                List<MetShape> Copy = MET.Suas.AllMets;
                bool lockTaken = false;

                try
                {
                    // The ref flag records whether the lock was actually acquired, so Exit runs
                    // only in that case.
                    System.Threading.Monitor.Enter(Copy, ref lockTaken);
                    foreach (var item in Suas.AllMets)
                    {				
                        if (( item.MetClass & ac) != 0)
                        {
                            if (useAltitudeFilter && item.MinMSL < lowAltitude)
                                continue;
                            count++;
                        }
                    }
                }
                finally
                {
                    if ( lockTaken )
                        System.Threading.Monitor.Exit ( Copy );
                }

                return count;
            }

            /// <summary>
            /// Every Search overload ignores its area arguments and hands back the whole cached
            /// list, replacing the caller's reference with it.
            /// </summary>
            public void Search(MathUtil.DistanceFromLineCalculator dfl, ref List<GeoShape> bpItemsFound)
            {
                bpItemsFound = this.GetMets();
            }

            public void Search(Coordinate point, ref List<GeoShape> itemsFound)
            {
                itemsFound = this.GetMets();
            }

            public void Search(Coordinate point, Coordinate searchDistance, ref List<GeoShape> itemsFound)
            {
                itemsFound = this.GetMets();
            }

            public void Search(GeoRectangle searchArea, ref List<GeoShape> items)
            {
                items = this.GetMets();
            }

            public bool IsActive { get; set; }

            public Action<List<GeoShape>> Filter { get; set; }		

            /// <summary>
            /// After this, GetMets returns null until a dirty flag forces a rebuild.
            /// </summary>
            public void Dispose()
            {
                this.GeoShapes.Clear();
                this.GeoShapes = null;
            }

            /// <summary>
            /// Replaced as a whole by GetMets, never edited in place, so a reference a caller
            /// already holds stays complete.
            /// </summary>
            public List<GeoShape> GeoShapes = new List<GeoShape>();		

            public bool IsEnabled
            {
                get { return IsActive; }
            }

            public List<IClickableLayer> ClickableLayer { get { return Map.VectorLayer.METLayer; } }
        }

        /// <summary>
        /// Stored as a byte, and Serialize writes it as one byte. Each class is a single bit, so
        /// values can be combined as masks.
        /// </summary>
        [Flags]
        public enum ClassTypes : byte
        {
            _None = 0,
            Turbulence = 0x01,
            IFR = 0x02,
            Ice = 0x04,
            Lightning = 0x08,
            SIGMET = 0x10,
            ALL = Turbulence | IFR | Ice | Lightning | SIGMET,
        }

        public class MetShape : GeoShape, lorriRo.GeoShape.IAirspace, IMetShape, IComparable<MetShape>, IEquivalence
        {
            public bool IsSIGMET;

            string idName;
            public override string IdName
            {
                get { return idName; }
                set { idName = value; }
            }

            ushort id;
            public ushort ID
            {
                get { return id; }
                set
                {
                    // IdName takes the Condition value current at this moment. Setting Condition
                    // later does not update it.
                    id = value;
                    IdName = Condition + @"_" + id;
                }
            }

            ClassTypes metClass;
            public ClassTypes MetClass
            {
                get { return metClass; }
                set { metClass = value; }
            }
            public byte[] RawText;

            /// <summary>
            /// Begins holding this shape itself, so its count is at least one.
            /// </summary>
            public List<MetShape> Matches;

            public override string ToString()
            {
                return @"Matches: " + Matches.Count + @" Total: " + this.Name + @" Points: " + GetPointCount();
            }

            /// <summary>
            /// Eight bytes per point plus 52 fixed bytes plus the raw text. For example, 10 points
            /// and 200 text bytes give 80 + 52 + 200 = 332.
            /// </summary>
            public int GetByteSize()
            {	
                return 8 * this.GetPointCount() + 13 * 4 + this.RawText.Length;
            }

            public MetShape() : base(Type.MET)
            {
                Matches = new List<MetShape>();
                Matches.Add(this);
            }

            string condition;
            public string Condition
            {
                get { return condition; }
                set { condition = value; }
            }

            /// <summary>
            /// Derived from IsSIGMET and Condition. Assignments are ignored.
            /// </summary>
            public override string Name
            {
                get
                {
                    return (this.IsSIGMET ? @"SIGMET_" : @"AIRMET_") + Condition;
                }
                set { }
            }

            public CoarseDate StartTime;
            public CoarseDate EndTime;

            public bool IsMoreSevere { get; set; }

            public bool IsOutlook
            {
                get { return Time.CoarseUtcNow.CodedValue < StartTime.CodedValue; }
            }

            public string GetDisplayText()
            {
                return System.Text.ASCIIEncoding.ASCII.GetString(RawText, 0, RawText.Length);
            }

            public Altitude MinMSL;
            public Altitude MaxMSL;

            public Angle MoveDirection;
            public Speed MoveSpeed;

            /// <summary>
            /// Two shapes match when their conditions are equal and their first-part point
            /// sequences are identical, point by point. Times, altitudes and class are not
            /// compared.
            /// </summary>
            public bool IsMatch(MetShape met)
            {
                if (met.Condition != Condition)
                    return false;

                Coordinate[] mine = met.firstPart.Points, 
                             other = firstPart.Points;

                if (mine.Length != other.Length)
                    return false;

                for (int i = firstPart.Points.Length - 1; i >= 0; i--)
                {
                    if (mine[i] != other[i])
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Returns an empty string when the top altitude is invalid. A missing or zero floor
            /// shows as "SFC ", and a top of zero or below shows as "AND ABOVE".
            /// </summary>
            public string AltitudeRange
            {
                get
                {
                    string answer = @"";
                    if (!MaxMSL.IsValid)
                        return answer;

                    string formatString = MinMSL.Feet < 10000 ? @"D" : @"0";
                    answer = (MinMSL.IsValid && MinMSL.Feet > 0 ? MinMSL.Feet.ToString(formatString) + StringLookup.Lookup(43839) : @"SFC ");

                    formatString = MaxMSL.Feet < 10000 ? @"D" : @"0";
                    if (MaxMSL.IsValid && MaxMSL.Feet > 0)
                        answer += @" TO " + MaxMSL.Feet.ToString(formatString) + StringLookup.Lookup(7827);
                    else
                        answer += @" AND ABOVE";

                    return answer;
                }
            }

            /// <summary>
            /// The checks run in order: a start still in the future gives Outlook, a time before
            /// the end gives Active, and both times null gives Unknown. Anything else is Expired.
            /// </summary>
            public string ActiveStatus
            {
                get
                {
                    CoarseDate now = Time.CoarseUtcNow;
                    if (now.CodedValue < StartTime.CodedValue)
                    {
                        return "Outlook";
                    }
                    if (now.CodedValue < EndTime.CodedValue)
                    {
                        return "Active";
                    }
                    if (StartTime.IsNull && EndTime.IsNull)
                    {
                        return "Unknown";
                    }

                    return "Expired";
                }
            }

            /// <summary>
            /// Shapes whose status is Outlook, Active or Unknown are not expired, so they survive
            /// the pruning in GetMets.
            /// </summary>
            public bool IsExpired
            {
                get
                {
                    return ActiveStatus == "Expired";
                }
            }

            /// <summary>
            /// Returns an empty string without a start time. For two-line output, the separator is
            /// replaced only when the relative range text contains it.
            /// </summary>
            public string DateRange(bool useTwoLines)
            {
                if (StartTime.IsNull)
                    return @"";

                string range = this.EndTime.GetRelativeDisplayString(this.StartTime);		

                string separator = StringLookup.Lookup(47022);
                string dash = (useTwoLines && range.Contains(separator)) ? StringLookup.Lookup(35801) : separator;

                return StartTime.ToString() + @"Z" + dash + range;
            }

            /// <summary>
            /// Orders by start time alone, so sorting puts the earliest-starting shapes first.
            /// </summary>
            int IComparable<MetShape>.CompareTo(MetShape other)
            {			
                return this.StartTime.CodedValue.CompareTo(other.StartTime.CodedValue);		
            }

            #region IAirspace implementation

            lorriRo.GeoRectangle lorriRo.GeoShape.IAirspace.Box
            {
                get { return Box; }
            }

            lorriRo.Altitude lorriRo.GeoShape.IAirspace.LowAltitude
            {
                get { return this.MinMSL; }
            }
            lorriRo.Airspace.AltitudeType lorriRo.GeoShape.IAirspace.LowAltitudeType
            {
                get { return Airspace.AltitudeType.SpecifiedInFeetMSL; }
            }

            lorriRo.Altitude lorriRo.GeoShape.IAirspace.HighAltitude
            {
                get { return this.MaxMSL; }
            }
            lorriRo.Airspace.AltitudeType lorriRo.GeoShape.IAirspace.HighAltitudeType
            {
                get { return Airspace.AltitudeType.SpecifiedInFeetMSL; }
            }
            string lorriRo.GeoShape.IAirspace.ComparableName
            {
                get { return this.Name; }
            }

            #endregion

            #region IEquivalence Members

            /// <summary>
            /// A non-MetShape is never equivalent. The same instance always is. Otherwise the
            /// result comes from IsMatch.
            /// </summary>
            bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
            {
                if ((otherItem as MetShape) == null)
                    return false;

                if ((object)(otherItem as MetShape) == (object)this)
                    return true;

                return this.IsMatch((otherItem as MetShape));				
            }

            #endregion

            /// <summary>
            /// Field order and widths must match Deserialize exactly. Only the first part's points
            /// are written, so any further parts are lost on a round trip.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(ID);
                writer.Write(IsSIGMET);
                writer.Write((byte)MetClass);
                writer.Write(Condition);
                writer.Write(MoveSpeed.Knots);
                writer.Write(MoveDirection._BaseUnits);
                writer.Write(MaxMSL._Feet);
                writer.Write(MinMSL._Feet);
                writer.Write(StartTime.CodedValue);
                writer.Write(EndTime.CodedValue);
                writer.Write(RawText.Length);
                writer.Write(RawText);
                // The point count is written before the points so the reader can size its array.
                writer.Write(firstPart.Points.Length);

                Coordinate[] points = this.firstPart.Points;

                for (int i = 0; i < points.Length; i++)
                {
                    Coordinate C = points[i];
                    C.SerializeBaseUnits(writer);
                }
            }

            /// <summary>
            /// Always rebuilds a shape with a single part. CalcMBR computes the bounding box that
            /// the IAirspace Box property and spatial queries rely on.
            /// </summary>
            public static MetShape Deserialize(BinaryReader reader)
            {
                MetShape met = new MetShape();

                int ByteCount, PointCount;
                GeoShape.Part poly;

                met.ID = reader.ReadUInt16();
                met.IsSIGMET = reader.ReadBoolean();
                met.MetClass = (ClassTypes)reader.ReadByte();
                met.Condition = reader.ReadString();
                met.MoveSpeed = Speed.FromKnots(reader.ReadInt32());
                met.MoveDirection = Angle.FromBaseUnits(reader.ReadInt32());
                met.MaxMSL = Altitude.FromFeet(reader.ReadInt32());
                met.MinMSL = Altitude.FromFeet(reader.ReadInt32());
                met.StartTime.CodedValue = reader.ReadUInt32();
                met.EndTime.CodedValue = reader.ReadUInt32();
                ByteCount = reader.ReadInt32();
                met.RawText = reader.ReadBytes(ByteCount);
                PointCount = reader.ReadInt32();
                poly = new GeoShape.Part();
                poly.Points = new Coordinate[PointCount];
                for (int i = 0; i < PointCount; i++)
                    poly.Points[i] = Coordinate.FromDeserialization(reader);

                met.CategoryID = 1;
                met.AddPart(poly);
                met.CalcMBR();

                return met;
            }

        }

        /// <summary>
        /// The read-only view of a weather shape's class, condition, severity and outlook state.
        /// </summary>
        public interface IMetShape
        {
            ClassTypes MetClass { get; }
            string Condition { get; }
            bool IsMoreSevere { get; }
            bool IsOutlook { get; }
        }
    }
}
