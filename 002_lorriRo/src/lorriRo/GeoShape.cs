/*
 * Holds geographic shapes, each made of parts that are coordinate arrays, with a bounding box and
 * a diagonal size. ShapeData.LoadFromShape reads an ESRI shapefile with its dBASE attribute table:
 * DBF.ReadFile loads the records, then each record gets a shape from the supplied constructor, and
 * Initialize fills it from the next .shp record. Database hands a SectorTree a GeoShapeSerializer,
 * which calls Serialize and Deserialize with a format number picked from the constructor delegate.
 * Deserialize rebuilds the parts, runs the subclass hooks that Hydro uses for compressed
 * triangulation bytes, and then calls CalcMBR to recompute Box and Size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using lorriRo.Data;

namespace lorriRo
{
    /// <summary>
    /// Parts are kept as firstPart plus an optional list. A one-part shape keeps _moreParts null,
    /// and the list is created only when a second part is added.
    /// </summary>
    public class GeoShape : IHasBoundingRegion, IHasByteSize, IDisposable
    {
        private string name;
        /// <summary>
        /// Written as the first byte of every serialized shape and read back first by Deserialize.
        /// </summary>
        public byte CategoryID;
        /// <summary>
        /// The attribute row from the DBF file. LoadFromShape sets it only when keepDBF is true,
        /// and it counts toward the byte size only when not null.
        /// </summary>
        public GeoShape.DBF.DBFRecord Record;
        /// <summary>
        /// Set by CalcMBR or Initialize and returned through IHasBoundingRegion; it is not stored
        /// by Serialize and is rebuilt after Deserialize.
        /// </summary>
        public GeoRectangle Box;
        private bool isDisposed;
        /// <summary>
        /// Null means the shape has no parts. PartCount and Parts then report it as empty, whatever
        /// _moreParts holds.
        /// </summary>
        internal GeoShape.Part firstPart;
        /// <summary>
        /// Parts after the first, so shape index i maps to _moreParts[i - 1].
        /// </summary>
        public List<GeoShape.Part> _moreParts;
        /// <summary>
        /// Fixed at construction. Values up to Normal count as normal in IsNormal and ToString.
        /// </summary>
        public readonly GeoShape.Type ShapeType;

        public virtual string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// The getter returns Name; the setter discards the value it is given.
        /// </summary>
        public virtual string IdName
        {
            get
            {
                return Name;
            }
            set
            {
            }
        }

        /// <summary>
        /// Lazily yields every point of every part in part order. Unlike GetPointCount, it does not
        /// skip parts whose Points is null.
        /// </summary>
        public IEnumerable<Coordinate> GetAllPoints()
        {
            foreach (GeoShape.Part part in Parts)
            {
                Coordinate[] points = part.Points;
                for (int i = 0; i < points.Length; i++)
                {
                    yield return points[i];
                }
            }
        }

        /// <summary>
        /// Disposes each part, which recycles its Path3D, then drops every part reference.
        /// IsDisposed is set whether or not there were parts.
        /// </summary>
        public void Dispose()
        {
            if (Parts != null)
            {
                foreach (GeoShape.Part part in Parts)
                {
                    part.Dispose();
                }
                // The fields are cleared only after the loop, because Parts reads them lazily
                // while it is being enumerated.
                firstPart = null;
                _moreParts = null;
            }
            IsDisposed = true;
        }

        public bool IsDisposed
        {
            get
            {
                return isDisposed;
            }
            private set
            {
                isDisposed = value;
            }
        }

        /// <summary>
        /// Lazy iterator: yields firstPart, then each entry of _moreParts. Adding parts while
        /// enumerating the list makes the List enumerator throw.
        /// </summary>
        public IEnumerable<GeoShape.Part> Parts
        {
            get
            {
                if (firstPart == null)
                {
                    yield break;
                }
                yield return firstPart;
                if (_moreParts == null)
                {
                    yield break;
                }
                foreach (GeoShape.Part part in _moreParts)
                {
                    yield return part;
                }
            }
        }

        /// <summary>
        /// Counts the first part plus the extra list. For example, a first part with two list
        /// entries gives 3.
        /// </summary>
        public int PartCount
        {
            get
            {
                if (firstPart == null)
                {
                    return 0;
                }
                if (_moreParts == null)
                {
                    return 1;
                }
                return _moreParts.Count + 1;
            }
        }

        /// <summary>
        /// Index 0 returns firstPart, and index n reads _moreParts[n - 1], so 2 reads
        /// _moreParts[1]. Callers must keep the index below PartCount.
        /// </summary>
        public GeoShape.Part GetPart(int index)
        {
            return (index == 0) ? firstPart : _moreParts[index - 1];
        }

        /// <summary>
        /// The first part added fills firstPart. Later parts go into a list that is created with
        /// capacity 4 on the second add.
        /// </summary>
        public void AddPart(GeoShape.Part p)
        {
            if (firstPart == null)
            {
                firstPart = p;
                return;
            }
            if (_moreParts == null)
            {
                _moreParts = new List<GeoShape.Part>(4);
            }
            _moreParts.Add(p);
        }

        /// <summary>
        /// Keeps the list object but empties it. With firstPart null the next AddPart fills
        /// firstPart again, so part order restarts cleanly.
        /// </summary>
        public void ClearParts()
        {
            firstPart = null;
            if (_moreParts != null)
            {
                _moreParts.Clear();
            }
        }

        public GeoShape.Part Part1
        {
            get
            {
                return firstPart;
            }
        }

        /// <summary>
        /// Returns null when there is no second part, whether the list was never created or has
        /// been cleared.
        /// </summary>
        public GeoShape.Part Part2
        {
            get
            {
                if (_moreParts == null)
                {
                    return null;
                }
                if (_moreParts.Count != 0)
                {
                    return _moreParts[0];
                }
                return null;
            }
        }

        /// <summary>
        /// Relies on the byte order of Type, so None and Normal are normal and Airspace through
        /// Hydro are not.
        /// </summary>
        public bool IsNormal
        {
            get
            {
                return this.ShapeType <= GeoShape.Type.Normal;
            }
        }

        GeoRectangle IHasBoundingRegion.GetBoundingRegion()
        {
            return Box;
        }

        /// <summary>
        /// Sums a fixed 33 with the name's size, the record's own estimate when present, the parts
        /// list's size and the subclass hook, then hands the sum with this shape to
        /// ByteSize.CalculateSize.
        /// </summary>
        long IHasByteSize.GetByteSize()
        {
            return ByteSize.CalculateSize(this, 33L + ByteSize.OfString(Name) + ((Record != null) ? ((IHasByteSize)Record).GetByteSize() : 0L) + ByteSize.OfListOwned((IEnumerable)Parts, false) + _AdditionalByteSize());
        }

        /// <summary>
        /// Extra bytes a subclass holds. Hydro adds its per-part triangulation data here.
        /// </summary>
        protected virtual int _AdditionalByteSize()
        {
            return 0;
        }

        /// <summary>
        /// Factory for plain shapes of type Normal, passed as the Func&lt;GeoShape&gt; constructor.
        /// Database.GetCurrentSerializationFormat compares it with Hydro's factory to choose a
        /// format.
        /// </summary>
        public static GeoShape ConstructorMethod()
        {
            return new GeoShape(GeoShape.Type.Normal);
        }

        /// <summary>
        /// The Box diagonal in nautical miles, stored through FromMinutes because one nautical mile
        /// spans one minute of arc.
        /// </summary>
        public Coordinate1 Size = Coordinate1.Zero;

        /// <summary>
        /// Subclasses pass their own Type here, which fixes ShapeType for the shape's life.
        /// </summary>
        protected GeoShape(GeoShape.Type shapeType)
        {
            ShapeType = shapeType;
        }

        public override string ToString()
        {
            // The name segment is added only when Name is neither null nor empty.
            bool hasNoName = string.IsNullOrEmpty(Name);
            string namePart;
            if (hasNoName)
            {
                namePart = "";
            }
            else
            {
                namePart = StringTable.Lookup(7416) + Name + StringTable.Lookup(36245);
            }
            // Computed from the extra list alone plus one, without checking firstPart.
            int partCount = 1 + ((_moreParts == null) ? 0 : _moreParts.Count);
            // Normal and None shapes leave the type out of the text; other types add it after the
            // name.
            if (ShapeType <= GeoShape.Type.Normal)
            {
                return string.Concat(new object[]
                {
                    StringTable.Lookup(7422),
                    namePart,
                    StringTable.Lookup(7365),
                    partCount,
                    StringTable.Lookup(61571),
                    this.GetPointCount(),
                    StringTable.Lookup(7370),
                    Box,
                    StringTable.Lookup(7377),
                    Size,
                    StringTable.Lookup(36248)
                });
            }
            return string.Concat(new object[]
            {
                StringTable.Lookup(7422),
                namePart,
                StringTable.Lookup(7383),
                this.ShapeType,
                StringTable.Lookup(7389),
                partCount,
                StringTable.Lookup(61571),
                this.GetPointCount(),
                StringTable.Lookup(7370),
                Box,
                StringTable.Lookup(7377),
                Size,
                StringTable.Lookup(36248)
            });
        }

        /// <summary>
        /// Sums the lengths of every part's Points and skips parts with null arrays. For example,
        /// parts of 5 and 3 points give 8.
        /// </summary>
        public int GetPointCount()
        {
            if (this.Parts == null)
            {
                return 0;
            }
            int result = 0;
            foreach (GeoShape.Part part in this.Parts)
            {
                if (part.Points != null)
                {
                    result += part.Points.Length;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the Min/Max longitude/latitude values of the GeoShape.  
        /// </summary>
        public void CalcMBR()
        {
            if (this.Parts == null)
            {
                Box = default(GeoRectangle);
                this.Size = default(Coordinate1);
                return;
            }
            // The seeds start at the opposite extremes so the first point replaces them. With no
            // points they pass through unchanged, leaving min at int.MaxValue and max at
            // int.MinValue.
            int maxLatitude = int.MinValue;
            int minLatitude = int.MaxValue;
            int maxLongitude = int.MinValue;
            int minLongitude = int.MaxValue;
            foreach (GeoShape.Part part in this.Parts)
            {
                if (part.Points != null)
                {
                    Coordinate[] points = part.Points;
                    for (int n = 0; n < points.Length; n++)
                    {
                        Coordinate coordinate = points[n];
                        minLatitude = Math.Min(minLatitude, coordinate.Latitude.BaseUnits);
                        maxLatitude = Math.Max(maxLatitude, coordinate.Latitude.BaseUnits);
                        minLongitude = Math.Min(minLongitude, coordinate.Longitude.BaseUnits);
                        maxLongitude = Math.Max(maxLongitude, coordinate.Longitude.BaseUnits);
                    }
                }
            }
            // Corners are built from the separate extremes, so the minimum corner need not be a
            // real point.
            Coordinate min = new Coordinate(Coordinate1.FromBaseUnits(minLatitude), Coordinate1.FromBaseUnits(minLongitude));
            Coordinate max = new Coordinate(Coordinate1.FromBaseUnits(maxLatitude), Coordinate1.FromBaseUnits(maxLongitude));
            Box = new GeoRectangle(min, max);
            // Size is derived from the new Box, so it must be set after Box.
            Size = Coordinate1.FromMinutes(Box.GetDiagonalLength().InNauticalMiles);
        }

        /// <summary>
        /// Reads the position and value of the element, and stores the data into this Shape.
        /// </summary>
        /// <returns>
        /// Returns true of next element was at the right place
        /// </returns>
        public bool Initialize(BinaryReader br, GeoShape.FileType shapeType)
        {
            // Skips the 8-byte record header, the record number and the content length.
            br.ReadInt32();
            br.ReadInt32();
            int recordShapeType = br.ReadInt32();
            // A record type that differs from the file type is either a null shape (0), which
            // leaves no parts, a zero Size and a null Box, or an unexpected record. For the latter
            // the reader steps back 4 bytes so the type can be read again, and false is returned.
            if (recordShapeType != (int)shapeType)
            {
                if (recordShapeType != 0)
                {
                    br.BaseStream.Seek(-4L, SeekOrigin.Current);
                    return false;
                }
                Size = Coordinate1.Zero;
                Box = GeoRectangle.Null;
                return true;
            }
            // Only PolyLine and Polygon records have the box, part and point layout read below. A
            // point file of type 1 therefore throws here for every non-null record.
            if (shapeType != FileType.typePolyLine && shapeType != FileType.typePolygon)
            {
                throw new Exception(StringTable.Lookup(7972));
            }
            // The file stores the box as X minimum, Y minimum, X maximum, Y maximum, that is
            // longitude before latitude. FromDegrees takes latitude first, so the pairs are
            // swapped.
            double minLongitude = br.ReadDouble();
            double minLatitude = br.ReadDouble();
            double maxLongitude = br.ReadDouble();
            double maxLatitude = br.ReadDouble();
            Coordinate min = Coordinate.FromDegrees(minLatitude, minLongitude);
            Coordinate max = Coordinate.FromDegrees(maxLatitude, maxLongitude);
            Box = new GeoRectangle(new Coordinate[] { min, max });
            Size = Coordinate1.FromMinutes(Box.GetDiagonalLength().InNauticalMiles);
            int numParts = br.ReadInt32();
            int numPoints = br.ReadInt32();
            // A record with no parts or no points keeps its box and size but gets no parts.
            if (numParts <= 0 || numPoints <= 0)
            {
                return true;
            }
            // Rejects counts that cannot fit in the rest of the stream before any list or array is
            // sized from them.
            CheckPartCounts(br, numParts, numPoints);
            // Holds each part's starting point index with numPoints appended as an end marker. For
            // example, 2 parts starting at 0 and 5 with 9 points give [0, 5, 9], so part 0 covers
            // points 0 to 4 and part 1 covers points 5 to 8.
            ArrayList arrayList = new ArrayList();
            for (int c = 1; c <= numParts; c++)
            {
                arrayList.Add(br.ReadInt32());
            }
            arrayList.Add(numPoints);
            for (int i = 0; i <= numParts - 1; i++)
            {
                GeoShape.Part part = new GeoShape.Part();
                this.AddPart(part);
                int first = Convert.ToInt32(arrayList[i]);
                int last = Convert.ToInt32(arrayList[i + 1]) - 1;
                // Checked before the array is allocated, so a bad index cannot size it.
                CheckPartRange(first, last, numPoints);
                // When first equals last + 1 the part has zero points, which CheckPartRange
                // allows.
                part.Points = new Coordinate[last - first + 1];
                int pointIndex = 0;
                // Points are read one after another from the stream. The start indexes only decide
                // how many points each part takes, so they must rise and leave no gaps for the
                // points to land in the right part.
                for (int j = first; j <= last; j++)
                {
                    // Each point is stored as X then Y, so longitude is read before latitude.
                    Coordinate1 longitude = Coordinate1.FromDegrees(br.ReadDouble());
                    Coordinate1 latitude = Coordinate1.FromDegrees(br.ReadDouble());
                    part.Points[pointIndex] = new Coordinate(latitude, longitude);
                    pointIndex++;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the same record layout as Initialize, but throws instead of returning false on an
        /// unexpected record type. It also builds each part through an ArrayList and the box
        /// through Coordinate1.FromDegrees.
        /// </summary>
        public void oldNew(BinaryReader br, GeoShape.FileType shapeType)
        {
            br.ReadInt32();
            br.ReadInt32();
            int recordShapeType = br.ReadInt32();
            if (recordShapeType != (int)shapeType)
            {
                if (recordShapeType != 0)
                {
                    // Steps back over the type just read before throwing, the same way Initialize
                    // does before returning false.
                    br.BaseStream.Seek(-4L, SeekOrigin.Current);
                    throw new Exception(StringTable.Lookup(7999));
                }
                Size = Coordinate1.Zero;
                Box = GeoRectangle.Null;
                return;
            }
            if (shapeType != FileType.typePolyLine && shapeType != FileType.typePolygon)
            {
                throw new Exception(StringTable.Lookup(7972));
            }
            Coordinate1 longitude = Coordinate1.FromDegrees(br.ReadDouble());
            Coordinate1 latitude = Coordinate1.FromDegrees(br.ReadDouble());
            Coordinate min = new Coordinate(latitude, longitude);
            longitude = Coordinate1.FromDegrees(br.ReadDouble());
            latitude = Coordinate1.FromDegrees(br.ReadDouble());
            Coordinate max = new Coordinate(latitude, longitude);
            Box = new GeoRectangle(new Coordinate[] { min, max });
            Size = Coordinate1.FromMinutes(Box.GetDiagonalLength().InNauticalMiles);
            int numParts = br.ReadInt32();
            int numPoints = br.ReadInt32();
            if (numParts <= 0 || numPoints <= 0)
            {
                return;
            }
            CheckPartCounts(br, numParts, numPoints);
            ArrayList list = new ArrayList();
            for (int c = 1; c <= numParts; c++)
            {
                list.Add(br.ReadInt32());
            }
            list.Add(numPoints);
            for (int i = 0; i <= numParts - 1; i++)
            {
                GeoShape.Part part = new GeoShape.Part();
                this.AddPart(part);
                ArrayList points = new ArrayList();
                int first = Convert.ToInt32(list[i]);
                int last = Convert.ToInt32(list[i + 1]) - 1;
                CheckPartRange(first, last, numPoints);
                for (int j = first; j <= last; j++)
                {
                    longitude = Coordinate1.FromDegrees(br.ReadDouble());
                    latitude = Coordinate1.FromDegrees(br.ReadDouble());
                    points.Add(new Coordinate(latitude, longitude));
                }
                part.Points = (Coordinate[])points.ToArray(typeof(Coordinate));
            }
        }

        /// <summary>
        /// Each part index needs 4 bytes and each point needs 16, for two doubles. For example, 2
        /// parts and 9 points need 8 + 144 = 152 bytes left. The products are taken in long so
        /// large counts cannot overflow int, and the check only runs on seekable streams.
        /// </summary>
        private static void CheckPartCounts(BinaryReader br, int numParts, int numPoints)
        {
            Stream stream = br.BaseStream;
            if (stream.CanSeek && (long)numParts * 4L + (long)numPoints * 16L > stream.Length - stream.Position)
            {
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Requires first &gt;= 0, last &lt; numPoints and first &lt;= last + 1, compared in long
        /// so last + 1 cannot overflow. For example, first 5 and last 4 is an allowed empty part,
        /// while first 6 and last 4 throws.
        /// </summary>
        private static void CheckPartRange(int first, int last, int numPoints)
        {
            if (first < 0 || last >= numPoints || (long)first > (long)last + 1L)
            {
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Layout: CategoryID byte, the name when usesNames is true (null written as empty), any
        /// subclass data from OnSerialize, a ushort part count, then each part. Deserialize must be
        /// called with the same usesNames and format to read it back.
        /// </summary>
        public void Serialize(ushort serializationFormat, BinaryWriter writer, bool usesNames)
        {
            writer.Write(this.CategoryID);
            if (usesNames)
            {
                writer.Write(Name ?? "");
            }
            this.OnSerialize(serializationFormat, writer);
            ushort partCount = (ushort)((this.Parts == null) ? 0 : this.PartCount);
            writer.Write(partCount);
            if (partCount > 0)
            {
                foreach (GeoShape.Part part in this.Parts)
                {
                    part.Serialize(writer);
                }
            }
        }

        /// <summary>
        /// Subclass data goes after the name and before the part count, where OnDeserialize reads
        /// it back. The base class writes nothing.
        /// </summary>
        protected virtual void OnSerialize(ushort serializationFormat, BinaryWriter writer)
        {
        }

        /// <summary>
        /// Mirrors Serialize. The shape's Box and Size are not stored, so CalcMBR runs at the end
        /// to rebuild them from the points that were kept.
        /// </summary>
        public void Deserialize(ushort serializationFormat, BinaryReader reader, bool usesNames)
        {
            this.CategoryID = reader.ReadByte();
            if (usesNames)
            {
                this.Name = reader.ReadString();
                if (string.IsNullOrEmpty(Name))
                {
                    Name = "";
                }
            }
            // Subclass bytes come before the parts in the stream, so they are read here and held
            // until the parts exist for OnDeserialized.
            object content = this.OnDeserialize(serializationFormat, reader);
            ushort partCount = reader.ReadUInt16();
            for (int i = 0; i < partCount; i++)
            {
                GeoShape.Part part = GeoShape.Part.Deserialize(reader);
                // Parts with no points are dropped, so PartCount after reading can be below the
                // count that was stored.
                if (part.Points != null && part.Points.Length != 0)
                {
                    this.AddPart(part);
                }
            }
            this.OnDeserialized(serializationFormat, reader, content);
            this.CalcMBR();
        }

        protected virtual object OnDeserialize(ushort serializationFormat, BinaryReader reader)
        {
            return null;
        }

        protected virtual void OnDeserialized(ushort serializationFormat, BinaryReader reader, object content)
        {
        }

        public static bool EnableCompressionOnSave = true;

        /// <summary>
        /// A shape of type Hydro whose parts carry compressed triangulation data in Path3D, decoded
        /// from an extra byte block at serialization format 2.
        /// </summary>
        public class Hydro : GeoShape, IHasByteSize
        {
            /// <summary>
            /// Static running total of bytes read by OnDeserialize, shared by every Hydro instance.
            /// </summary>
            public static int HydroBytesRead;

            /// <summary>
            /// Delegate equality compares target methods, so this delegate makes
            /// GetCurrentSerializationFormat pick format 2.
            /// </summary>
            public static Func<GeoShape> GetConstructorMethod()
            {
                return new Func<GeoShape>(GeoShape.Hydro.ConstructorMethod);
            }

            /// <summary>
            /// Hides GeoShape.ConstructorMethod with new, so the right factory depends on which
            /// class name is used to reach it.
            /// </summary>
            public static new GeoShape ConstructorMethod()
            {
                return new GeoShape.Hydro();
            }

            public Hydro() :
            base(GeoShape.Type.Hydro)
            {
            }

            protected override int _AdditionalByteSize()
            {
                // Adds up the triangulation data held by every part. A shape with no parts gives 0.
                int total = 0;
                foreach (GeoShape.Part part in this.Parts)
                {
                    Vision3D.FilledShape3D.CompressedTriangulationData compressedTriangulationData = part.Path3D as Vision3D.FilledShape3D.CompressedTriangulationData;
                    if (compressedTriangulationData != null)
                    {
                        total += 16 + compressedTriangulationData.Data.Length;
                    }
                }
                return total;
            }

            /// <summary>
            /// At formats above 1, reads a ushort length and then that many bytes. The counter adds
            /// 2 plus the bytes actually returned, which can be fewer than requested at the end of
            /// the stream. Earlier formats read nothing and return null.
            /// </summary>
            protected override object OnDeserialize(ushort serializationFormat, BinaryReader reader)
            {
                if (serializationFormat > 1)
                {
                    int length = reader.ReadUInt16();
                    byte[] array = reader.ReadBytes(length);
                    Hydro.HydroBytesRead += 2 + array.Length;
                    return array;
                }
                return null;
            }

            public static int HydroKBytesRead
            {
                get
                {
                    // Shifting by 10 divides by 1024 and rounds down, so 5000 bytes gives 4.
                    return Hydro.HydroBytesRead >> 10;
                }
            }

            /// <summary>
            /// Decodes one triangulation per part that Deserialize kept, in part order. Each decode
            /// uses the part's point count and advances the shared index through the byte block by
            /// ref, so parts dropped for having no points consume no data.
            /// </summary>
            protected override void OnDeserialized(ushort serializationFormat, BinaryReader reader, object content)
            {
                if (serializationFormat <= 1)
                {
                    return;
                }
                byte[] array = content as byte[];
                int index = 0;
                foreach (GeoShape.Part part in this.Parts)
                {
                    Vision3D.FilledShape3D.CompressedTriangulationData compressedTriangulationData = Vision3D.FilledShape3D.CompressedTriangulationData.Deserialize(part.Points.Length, array, ref index);
                    part.Path3D = compressedTriangulationData;
                }
            }

            static Hydro()
            {
            }
        }

        /// <summary>
        /// Reads dBASE attribute tables: field descriptors from the header and one row of trimmed
        /// strings per record.
        /// </summary>
        public class DBF
        {
            /// <summary>
            /// DBFFile.  
            /// </summary>
            /// <param name="fileName">Full path to the DBF file</param>
            /// <returns>DBFFile object.</returns>
            public static DBF.DBFFile ReadFile(string fileName)
            {
                DBF.DBFFile ff = new DBF.DBFFile();
                FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fileStream);
                ff.HeaderFileType = reader.ReadByte();
                fileStream.Seek(4L, SeekOrigin.Begin);
                ff.HeaderNumberOfRecords = reader.ReadInt32();
                ff.HeaderNumberOfBytesInHeader = reader.ReadInt16();
                ff.HeaderNumberOfBytesInRecord = reader.ReadInt16();
                int index = 0;
                GeoShape.DBF.DBFField dBFField;
                ff.Fields = new List<GeoShape.DBF.DBFField>();
                while (true)
                {
                    index++;
                    fileStream.Seek((long)(index * 32), SeekOrigin.Begin);
                    if (reader.PeekChar() == 13)
                    {
                        break;
                    }
                    dBFField = new GeoShape.DBF.DBFField();
                    ff.Fields.Add(dBFField);
                    // The 11-byte name is padded with zeros, which are turned into spaces and
                    // trimmed away.
                    dBFField.FieldName = CharsToString(reader.ReadChars(11));
                    dBFField.FieldName = dBFField.FieldName.Replace('\0', ' ').Trim();
                    char c = reader.ReadChar();
                    // Letters other than those listed leave FieldType at its default of Character.
                    switch (c)
                    {
                        case 'C':
                            dBFField.FieldType = GeoShape.DBF.DBFFieldType.Character;
                            break;
                        case 'D':
                            dBFField.FieldType = GeoShape.DBF.DBFFieldType.YYYYMMDD;
                            break;
                        case 'F':
                            dBFField.FieldType = GeoShape.DBF.DBFFieldType.FloatingPoint;
                            break;
                        case 'G':
                            dBFField.FieldType = GeoShape.DBF.DBFFieldType.General;
                            break;
                        case 'L':
                            dBFField.FieldType = GeoShape.DBF.DBFFieldType.Logical;
                            break;
                        case 'N':
                            dBFField.FieldType = GeoShape.DBF.DBFFieldType.Numeric;
                            break;
                    }
                    // Skips the 4 bytes between the type letter and the field length.
                    reader.ReadInt32();
                    dBFField.FieldLength = Convert.ToInt32(reader.ReadByte());
                    dBFField.DecimalPlaces = Convert.ToInt32(reader.ReadByte());
                }
                fileStream.Seek(2L, SeekOrigin.Current);
                ff.Records = new List<GeoShape.DBF.DBFRecord>();
                // The capacity is capped at the number of records the file length could hold and
                // kept at or above 0. Math.Max(1, …) keeps a zero record length from dividing by
                // zero. For example, a header claiming 1,000,000 records of 80 bytes in an
                // 8000-byte file gives 100.
                ff.Records.Capacity = (int)Math.Max(0L, Math.Min((long)ff.HeaderNumberOfRecords, fileStream.Length / Math.Max(1, (int)ff.HeaderNumberOfBytesInRecord)));
                for (index = 1; index <= ff.HeaderNumberOfRecords; index++)
                {
                    try
                    {
                        // Record i starts at the header length plus 1 plus (i - 1) times the
                        // record length; the extra byte skips the record's leading deletion flag.
                        fileStream.Seek((long)(ff.HeaderNumberOfBytesInHeader + 1 + (index - 1) * ff.HeaderNumberOfBytesInRecord), SeekOrigin.Begin);
                        GeoShape.DBF.DBFRecord item = new GeoShape.DBF.DBFRecord();
                        // The record is added before its values are read. A read failure leaves it
                        // with fewer values than there are fields, and the swallowed exception
                        // lets the loop go on to the next record.
                        ff.Records.Add(item);
                        item.Values = new List<string>();
                        foreach (GeoShape.DBF.DBFField field in ff.Fields)
                        {
                            // Each value is read as FieldLength characters through the reader's
                            // encoding and then trimmed.
                            string text = CharsToString(reader.ReadChars(field.FieldLength));
                            text = text.Trim();
                            item.Values.Add(text);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                reader.Close();
                fileStream.Close();
                return ff;
            }

            /// <summary>
            /// Copies the characters one by one into a string, keeping any zero characters.
            /// </summary>
            private static string CharsToString(char[] a)
            {
                StringBuilder stringBuilder = new StringBuilder(a.Length);
                int index = 0;
                while (index < a.Length)
                {
                    stringBuilder.Append(a[index]);
                    index++;
                }
                return stringBuilder.ToString();
            }

            /// <summary>
            /// BinSerialize writes the name string and then the type, length and decimal places as
            /// Int32 values; BinDeserialize reads them back in the same order.
            /// </summary>
            public class DBFField : Utilities.IBinSerializable
            {
                public string FieldName;
                public GeoShape.DBF.DBFFieldType FieldType;
                public int FieldLength;
                public int DecimalPlaces;

                public override string ToString()
                {
                    return string.Concat(new object[]
                    {
                        StringTable.Lookup(7949),
                        this.FieldName,
                        StringTable.Lookup(36245),
                        this.FieldType,
                        StringTable.Lookup(36245),
                        this.FieldLength,
                        StringTable.Lookup(36245),
                        this.DecimalPlaces,
                        StringTable.Lookup(36248)
                    });
                }

                public void BinDeserialize(BinaryReader reader)
                {
                    FieldName = reader.ReadString();
                    FieldType = (GeoShape.DBF.DBFFieldType)reader.ReadInt32();
                    FieldLength = reader.ReadInt32();
                    DecimalPlaces = reader.ReadInt32();
                }

                public void BinSerialize(BinaryWriter writer)
                {
                    writer.Write(FieldName);
                    writer.Write((int)FieldType);
                    writer.Write(FieldLength);
                    writer.Write(DecimalPlaces);
                }
            }

            /// <summary>
            /// One string per field, in the order of DBFFile.Fields. LoadFromShape relies on that
            /// order when it removes columns.
            /// </summary>
            public class DBFRecord : IHasByteSize
            {
                public List<string> Values;

                long IHasByteSize.GetByteSize()
                {
                    // 16 bytes for the record itself, plus 8 for a list when present, plus each
                    // string's own size.
                    long size = 16L;
                    if (Values == null)
                    {
                        return size;
                    }
                    size += 8L;
                    using (List<string>.Enumerator enumerator = this.Values.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            string current = enumerator.Current;
                            size += ByteSize.OfString(current);
                        }
                    }
                    return size;
                }
            }

            /// <summary>
            /// ReadFile stores the header values here directly, next to the parsed fields and
            /// records.
            /// </summary>
            public class DBFFile
            {
                public byte HeaderFileType;
                public int HeaderNumberOfRecords;
                public short HeaderNumberOfBytesInHeader;
                public short HeaderNumberOfBytesInRecord;
                public List<GeoShape.DBF.DBFField> Fields;
                public List<GeoShape.DBF.DBFRecord> Records;
            }

            public class DBFFileHeader
            {
                public byte FileType;
                public byte LastUpdateYear;
                public byte LastUpdateMonth;
                public byte LastUpdateDay;
                public int NumberOfRecords;
                public short NumberOfBytesInHeader;
                public short NumberOfBytesInRecord;
            }

            /// <summary>
            /// ReadFile maps only the letters C, D, F, G, L and N, so it never assigns Memo or
            /// Picture.
            /// </summary>
            public enum DBFFieldType
            {
                Character,
                YYYYMMDD,
                FloatingPoint,
                General,
                Logical,
                Memo,
                Numeric,
                Picture
            }
        }

        /// <summary>
        /// A named spatial database of shapes, either loaded from a file with a serializer or
        /// wrapped around existing data.
        /// </summary>
        public class Database
        {
            private string name;
            private bool usesNames;
            public ISpatialDatabase<GeoShape> TreeData;
            public ISpatialDatabase<GeoShape> UpdatedData;

            /// <summary>
            /// Compares against a fresh delegate to Hydro.ConstructorMethod; equal delegates select
            /// format 2, and any other constructor, such as GeoShape.ConstructorMethod, selects 1.
            /// </summary>
            public static ushort GetCurrentSerializationFormat(Func<GeoShape> constructor)
            {
                if (constructor == new Func<GeoShape>(GeoShape.Hydro.ConstructorMethod))
                {
                    return 2;
                }
                return 1;
            }

            public string Name
            {
                get
                {
                    return this.name;
                }
                private set
                {
                    this.name = value;
                }
            }

            public bool UsesNames
            {
                get
                {
                    return this.usesNames;
                }
                private set
                {
                    this.usesNames = value;
                }
            }

            /// <summary>
            /// The serialization format is fixed here from the constructor, and it must match the
            /// format the file was written with.
            /// </summary>
            public Database(string name, string repoFilepath, bool usesNames, bool useMemoryStream, Func<GeoShape> constructor)
            {
                this.Name = name;
                this.UsesNames = usesNames;
                this.TreeData = SectorTree<GeoShape>.CreateFromFile(name, repoFilepath, new GeoShape.Database.GeoShapeSerializer(GetCurrentSerializationFormat(constructor), constructor, usesNames), useMemoryStream);
            }

            /// <summary>
            /// Wraps data that already exists; names are marked as not used.
            /// </summary>
            public Database(string name, ISpatialDatabase<GeoShape> data)
            {
                this.Name = name;
                this.UsesNames = false;
                this.TreeData = data;
            }

            public override string ToString()
            {
                return StringTable.Lookup(7956) + this.Name + StringTable.Lookup(8040) + this.TreeData.ToString() + StringTable.Lookup(36853);
            }

            public void Deserialize(BinaryReader reader)
            {
            }

            public void Serialize(BinaryWriter writer)
            {
            }

            private static List<string> nameCache = new List<string>(100);

            /// <summary>
            /// Connects tree storage to GeoShape.Serialize and Deserialize. Its format and name
            /// setting must be the same for writing and reading.
            /// </summary>
            public class GeoShapeSerializer : ISerializer<GeoShape>
            {
                private ushort serializationFormat;
                private Func<GeoShape> constructor;
                private BinaryReader reader;
                private bool usesNames;

                public ushort SerializationFormat
                {
                    get
                    {
                        return this.serializationFormat;
                    }
                    set
                    {
                        this.serializationFormat = value;
                    }
                }

                public Func<GeoShape> Constructor
                {
                    get
                    {
                        return this.constructor;
                    }
                    private set
                    {
                        this.constructor = value;
                    }
                }

                public BinaryReader Reader
                {
                    get
                    {
                        return this.reader;
                    }
                    set
                    {
                        this.reader = value;
                    }
                }

                public bool UsesNames
                {
                    get
                    {
                        return this.usesNames;
                    }
                    private set
                    {
                        this.usesNames = value;
                    }
                }

                public GeoShapeSerializer(ushort serializationFormat, Func<GeoShape> constructor, bool usesNames)
                {
                    this.SerializationFormat = serializationFormat;
                    this.Constructor = constructor;
                    this.UsesNames = usesNames;
                }

                public GeoShape Deserialize(BinaryReader reader)
                {
                    // Building the shape through the constructor makes the subclass hooks, such as
                    // Hydro's, run during Deserialize.
                    GeoShape geoShape = this.Constructor();
                    geoShape.Deserialize(this.SerializationFormat, reader, this.UsesNames);
                    return geoShape;
                }

                public void Serialize(GeoShape shape, BinaryWriter writer)
                {
                    // A null shape writes nothing, so no entry is stored for it.
                    if (shape != null)
                    {
                        shape.Serialize(this.SerializationFormat, writer, this.UsesNames);
                    }
                }
            }
        }

        /// <summary>
        /// A run of points, with optional 3D content in Path3D that is recycled when the part is
        /// disposed.
        /// </summary>
        public class Part : IHasByteSize
        {
            public GeoShape.IRecyclableContent Path3D;
            public Coordinate[] Points;
            public static double HighestPrecisionError;

            /// <summary>
            /// Recycles Path3D and clears it; Points is kept.
            /// </summary>
            public void Dispose()
            {
                GeoShape.IRecyclableContent path3D = this.Path3D;
                if (path3D != null)
                {
                    this.Path3D.Recycle();
                    this.Path3D = null;
                }
            }

            long IHasByteSize.GetByteSize()
            {
                // Adds 12, 8 per point and 12. For example, 10 points give 104 before
                // CalculateSize.
                return ByteSize.CalculateSize(this, 12 + ((this.Points != null) ? this.Points.Length * 8 : 0) + 12);
            }

            public override string ToString()
            {
                return StringTable.Lookup(8043) + this.Points.Length + StringTable.Lookup(36248);
            }

            public void Serialize(BinaryWriter writer)
            {
                int count = (Points != null) ? Math.Min(this.Points.Length, (int)ushort.MaxValue) : 0;
                // The point count is written as a ushort, so only the first 65535 points of a
                // larger part are written. An empty part writes only a count of 0.
                writer.Write((ushort)count);
                if (count <= 0)
                {
                    return;
                }
                Coordinate[] points = Points;
                for (int i = 0; i < count; i++)
                {
                    Coordinate point = points[i];
                    // Writes each point in base units; Deserialize reads it back through
                    // Coordinate.FromDeserialization.
                    point.SerializeBaseUnits(writer);
                }
            }

            public static GeoShape.Part Deserialize(BinaryReader reader)
            {
                GeoShape.Part part = new GeoShape.Part();
                ushort count = reader.ReadUInt16();
                // A count of 0 leaves Points null rather than an empty array, and
                // GeoShape.Deserialize then drops the part.
                part.Points = ((count > 0) ? new Coordinate[(int)count] : null);
                for (int index = 0; index < (int)count; index++)
                {
                    part.Points[index] = Coordinate.FromDeserialization(reader);
                }
                return part;
            }

            static Part()
            {
            }
        }

        /// <summary>
        /// A shape list whose size estimate is 12 bytes plus each shape's own estimate, with 4
        /// bytes for each null entry.
        /// </summary>
        public class ShapeList : List<GeoShape>, IHasByteSize
        {
            long IHasByteSize.GetByteSize()
            {
                long size = 12L;
                using (List<GeoShape>.Enumerator enumerator = base.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        GeoShape current = enumerator.Current;
                        if (current != null)
                        {
                            size += ((IHasByteSize)current).GetByteSize();
                        }
                        else
                        {
                            size += 4L;
                        }
                    }
                }
                return size;
            }

            public ShapeList() : base()
            {
            }

            public ShapeList(int capacity) : base(capacity)
            {
            }
        }

        /// <summary>
        /// The result of LoadFromShape: the file's shape type, the loaded shapes and, when kept,
        /// the DBF field list.
        /// </summary>
        public class ShapeData
        {
            public List<GeoShape.DBF.DBFField> DbfFields;
            public GeoShape.FileType ShapeType;
            public GeoShape.ShapeList Shapes;
            public int LabelRecordIndex = -1;

            public override string ToString()
            {
                object[] parts = new object[5];
                parts[0] = StringTable.Lookup(8049);
                parts[1] = ((Shapes == null) ? 0 : Shapes.Count).ToString();
                parts[2] = StringTable.Lookup(36245);
                parts[3] = ShapeType;
                parts[4] = StringTable.Lookup(36248);
                return string.Concat(parts);
            }

            /// <summary>
            /// Builds the DBF path by replacing the last three characters of the shape file path,
            /// and reads the DBF before the .shp file. Failures are logged and not thrown, so
            /// callers always get a ShapeData, possibly only partly filled.
            /// </summary>
            public static GeoShape.ShapeData LoadFromShape(string shapeFile, bool keepDBF, List<string> dBFieldsToKeep, Func<GeoShape> constructor)
            {
                GeoShape.DBF.DBFFile dbFFile = null;
                new GeoShape.DBF();
                FileStream fileStream = null;
                BinaryReader reader = null;
                GeoShape shape = null;
                int fileShapeType = 0;
                string dbfFileName = null;
                GeoShape.ShapeData shapeData = new GeoShape.ShapeData();
                try
                {
                    dbfFileName = shapeFile.Substring(0, shapeFile.Length - 3) + StringTable.Lookup(8057);
                    if (Utilities.Paths.FileExists(dbfFileName))
                    {
                        dbFFile = GeoShape.DBF.ReadFile(dbfFileName);
                        if (keepDBF)
                        {
                            shapeData.DbfFields = dbFFile.Fields;
                        }
                    }

                    fileStream = new FileStream(shapeFile, FileMode.Open, FileAccess.Read);
                    reader = new BinaryReader(fileStream);
                    // The file-wide shape type sits at offset 32 of the shapefile header, and
                    // records start at offset 100.
                    fileStream.Seek(32L, SeekOrigin.Begin);
                    fileShapeType = reader.ReadInt32();
                    switch (fileShapeType)
                    {
                        case 1:
                            shapeData.ShapeType = GeoShape.FileType.typePoint;
                            break;
                        case 3:
                            shapeData.ShapeType = GeoShape.FileType.typePolyLine;
                            break;
                        case 5:
                            shapeData.ShapeType = GeoShape.FileType.typePolygon;
                            break;
                        default:
                            throw new Exception(StringTable.Lookup(8061) + fileShapeType.ToString());
                    }
                    fileStream.Seek(100L, SeekOrigin.Begin);
                    shapeData.Shapes = new GeoShape.ShapeList();
                    // One shape is read per DBF record, so the DBF file is needed. Without it,
                    // dbFFile stays null, the outer catch logs the error and Shapes stays empty.
                    shapeData.Shapes.Capacity = dbFFile.Records.Count;
                    foreach (GeoShape.DBF.DBFRecord record in dbFFile.Records)
                    {
                        try
                        {
                            shape = constructor();
                            if (!shape.Initialize(reader, shapeData.ShapeType))
                            {
                                // The message includes the number of shapes loaded so far; the
                                // exception is caught and logged just below, and the loop moves on
                                // to the next record.
                                throw new Exception(string.Format(StringTable.Lookup(8018), shapeData.Shapes.Count, shapeFile));
                            }
                            if (keepDBF)
                            {
                                shape.Record = record;
                            }
                            shapeData.Shapes.Add(shape);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(StringTable.Lookup(8088), new object[]
                            {
                                shapeFile,
                                ex
                            });
                        }
                    }

                    fileStream.Close();
                    // Field names are uppercased before the lookup, so dBFieldsToKeep must hold
                    // uppercase names.
                    if (keepDBF && dBFieldsToKeep != null)
                    {
                        List<int> indicesToRemove = new List<int>();
                        int fieldIndex = 0;
                        foreach (GeoShape.DBF.DBFField dBFField in shapeData.DbfFields)
                        {
                            if (!dBFieldsToKeep.Contains(dBFField.FieldName.ToUpper()))
                            {
                                indicesToRemove.Add(fieldIndex);
                            }
                            fieldIndex++;
                        }
                        // Indexes are removed from highest to lowest so earlier positions do not
                        // shift. For example, removing fields 1 and 3 of 5 removes 3 first and
                        // then 1.
                        indicesToRemove.Reverse();
                        foreach (int index in indicesToRemove)
                        {
                            shapeData.DbfFields.RemoveAt(index);
                            foreach (GeoShape current in shapeData.Shapes)
                            {
                                // The same column is removed from every shape's record to keep
                                // values lined up with DbfFields; keepDBF ensures each Record was
                                // set.
                                current.Record.Values.RemoveAt(index);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(StringTable.Lookup(8152), new object[]
                    {
                        shapeFile,
                        ex
                    });
                }
                return shapeData;
            }
        }

        /// <summary>
        /// Shapefile shape type codes. LoadFromShape accepts only 1, 3 and 5, and Initialize reads
        /// only 3 and 5 plus null records of type 0.
        /// </summary>
        public enum FileType : int
        {
            typeNullShape = 0,
            typePoint = 1,
            typePolyLine = 3,
            typePolygon = 5,
            typeMultiPoint = 8,
            typePointZ = 11,
            typePolyLineZ = 13,
            typePolygonZ = 15,
            typeMultiPointZ = 18,
            typePointM = 23,
            typePolyLineM = 23,
            typePolygonM = 25,
            typeMultiPointM = 28,
            typeMultiPatch = 31
        }

        public interface IAirspace : IEquivalence
        {
            string Name
            {
                get;
            }

            string ComparableName
            {
                get;
            }

            Altitude LowAltitude
            {
                get;
            }

            Airspace.AltitudeType LowAltitudeType
            {
                get;
            }

            Altitude HighAltitude
            {
                get;
            }

            Airspace.AltitudeType HighAltitudeType
            {
                get;
            }

            GeoRectangle Box
            {
                get;
            }

            void CalcMBR();
        }

        /// <summary>
        /// Part.Dispose calls Recycle on its Path3D before dropping it.
        /// </summary>
        public interface IRecyclableContent
        {
            void Recycle();
        }

        public enum TerminalType : byte
        {
            Normal,
            SharedStartPoint,
            SharedEndPoint
        }

        /// <summary>
        /// Type.  
        /// </summary>
        public enum Type : byte
        {
            None,
            Normal,
            Airspace,
            TFR,
            Sua,
            AdsbMET,
            MET,
            Hydro
        }
    }
}
