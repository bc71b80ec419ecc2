/*
 * Builds and draws filled 3D polygons, with optional outlines, from geographic shape parts. A
 * Batch owns shared vertex, index and outline buffer managers. In each cycle, GetOrCreate collects
 * shapes into CurrentShapes. OnContentComplete then either writes each shape's buffer ranges fresh
 * or carries them over from the previous buffer. Render uploads stale buffers and draws, after
 * SetupForRender has bound the shader and its uniforms, and Clear swaps to the other buffer and
 * keeps the previous shapes as a backlog. CompressedTriangulationData unpacks bit-packed triangle
 * indices and elevation deltas, or falls back to fan indices and terrain elevations when a part
 * has none.
 */
using OpenTK;
using OpenTK.Graphics.ES20;
using System;
using System.Collections.Generic;

namespace lorriRo.Vision3D
{
    public partial class FilledShape3D : GeoShape.IRecyclableContent
    {
        public const int MaxPointsPerPath = 4096;

        /// <summary>
        /// Position of the owning Batch in the static allBatches list, so each shape reaches its
        /// batch without holding a reference.
        /// </summary>
        private readonly byte ID;
        private static Vertex[] boundaryPoints;
        /// <summary>
        /// Shared by all batches; each Batch appends itself here in its constructor and takes its
        /// position as its ID.
        /// </summary>
        private static List<Batch> allBatches = new List<Batch>();
        /// <summary>
        /// Null when the part has no stored triangulation; index and elevation lookups then fall
        /// back to a triangle fan and terrain sampling.
        /// </summary>
        public CompressedTriangulationData CTD;
        public int IndexCount;
        private int pointCount;
        public bool Invalid;
        public BufferDef Buffer;
        public BufferDef IndexBuffer;
        public BufferDef OutlineBuffer;
        public GeoShape.Part Path;
        /// <summary>
        /// Set by Batch.SetAllDirty and cleared by Configure; a dirty shape is replaced by a new
        /// one on the next GetOrCreate.
        /// </summary>
        public bool IsDirty = true;

        /// <summary>
        /// Valid only while the batch at index ID stays in allBatches.
        /// </summary>
        public Batch Owner => allBatches[ID];

        /// <summary>
        /// Registers the new shape in the owner's ownedShapes, so Batch.Dispose and SetAllDirty can
        /// reach it.
        /// </summary>
        private FilledShape3D(byte id)
        {
            ID = id;
            Owner.OnCreated(this);
        }

        public FilledShape3D GetRenderableShape(GeoShape.Part part)
        {
            return this;
        }

        /// <summary>
        /// Only the count of points is used here. The points are written into buffers later by
        /// WriteBuffers during Batch.OnContentComplete, so marking the owner's buffers stale is
        /// what gets the new shape uploaded.
        /// </summary>
        public void Configure(GeoShape.Part path, List<Vector3> points, CompressedTriangulationData ctd)
        {
            IsDirty = false;
            Path = path;
            path.Path3D = this;
            CTD = ctd;
            Owner.BuffersStale = true;
            pointCount = points.Count;
            // Without stored data this is the fan count 3 * (pointCount - 3); for example, 6
            // points give 9 indices.
            IndexCount = CompressedTriangulationData.GetIndexCount(pointCount, ctd);
            // With fewer than 3 points the fan count is negative or zero; the Invalid flag makes
            // WriteBuffers write no triangle indices for this shape.
            if (pointCount < 3)
            {
                Invalid = true;
            }
        }

        public override string ToString()
        {
            return $"Shape with {Path.Points.Length} points";
        }

        /// <summary>
        /// Writes this shape's world points into the owner's vertex buffer, its triangle indices
        /// (shifted to the shape's vertex start) into the index buffer and, with outlines, one
        /// line per edge into the outline buffer.
        /// </summary>
        private unsafe void WriteBuffers(GeoShape.Part path, List<Vector3> points, bool usesOutlines)
        {
            var owner = Owner;
            int count = points.Count;
            int before = owner.BuffMgr.VertexCount;
            var vertPtr = owner.BuffMgr.GetCopyToBufferPtr((uint) count, ref Buffer);
            // Copies only as many vertices as the manager actually reserved, measured by the rise
            // in its VertexCount, rather than the requested count.
            int reserved = owner.BuffMgr.VertexCount - before;
            var dstVerts = (Vector3*) vertPtr;
            for (int i = 0; i < reserved; i++)
            {
                dstVerts[i] = points[i];
            }

            // Math.Max below keeps the array length non-negative even when IndexCount came out
            // negative from a short path.
            int indexCount = Invalid ? 0 : IndexCount;
            var indices = new ushort[Math.Max(indexCount, 0)];
            if (indexCount > 0)
            {
                fixed (ushort* pIdx = indices)
                {
                    // Indices are shifted by Buffer.StartIndex, so they address this shape's
                    // vertices inside the batch-wide vertex buffer.
                    CompressedTriangulationData.CopyIndices(count, Buffer.StartIndex, CTD, (IntPtr) pIdx);
                }
            }
            CopyIndicesTo(owner.IndexBuffMgr, indices, ref IndexBuffer);

            if (usesOutlines)
            {
                // One line segment per consecutive pair of points, without wrapping back to the
                // start; for example, 4 points at start s give s,s+1, s+1,s+2, s+2,s+3.
                var lines = new ushort[count > 1 ? 2 * (count - 1) : 0];
                for (int i = 0, j = 0; i < count - 1; i++)
                {
                    lines[j++] = (ushort) (Buffer.StartIndex + i);
                    lines[j++] = (ushort) (Buffer.StartIndex + i + 1);
                }
                CopyIndicesTo(owner.OutlineBuffMgr, lines, ref OutlineBuffer);
            }
        }

        /// <summary>
        /// Works like the vertex copy in WriteBuffers: it fills only the slots the manager
        /// reserved, taken from the change in VertexCount.
        /// </summary>
        private static unsafe void CopyIndicesTo(BufferDef.Manager mgr, ushort[] indices, ref BufferDef def)
        {
            int before = mgr.VertexCount;
            var dst = (ushort*) mgr.GetCopyToBufferPtr((uint) indices.Length, ref def);
            int reserved = mgr.VertexCount - before;
            for (int i = 0; i < reserved; i++)
            {
                dst[i] = indices[i];
            }
        }

        /// <summary>
        /// If the part still points at this shape, its triangulation data is left on the part.
        /// Batch.GetOrCreate then picks it up as a CompressedTriangulationData instead of needing
        /// it again.
        /// </summary>
        public void Recycle()
        {
            if (Buffer.IsInUse)
            {
                Owner.OnRecycled(this);
            }

            if (ReferenceEquals(Path.Path3D, this))
            {
                Path.Path3D = CTD;
                return;
            }

            // Reached when the part already points elsewhere; the part's link is cleared.
            Path.Path3D = null;
        }

        /// <summary>
        /// Unlinks the part and removes the shape from the owner's ownedShapes; buffer slots are
        /// not released here.
        /// </summary>
        public void Dispose()
        {
            Path.Path3D = null;
            Owner.OnDisposed(this);
        }

        /// <summary>
        /// Decodes a bit-packed triangulation. Data holds IndexCount indices, read most significant
        /// bit first, followed by elevation deltas of ElevationBits each, which are added in steps
        /// of 16 to BaseElevation.
        /// </summary>
        public class CompressedTriangulationData : GeoShape.IRecyclableContent
        {
            /// <summary>
            /// 23805 / 3 = 7935 triangles, which fits the 13-bit triangle count field (at most
            /// 8191).
            /// </summary>
            public const int MaxIndices = 23805;
            public const int MaxVertices = 7777;
            
            private const int TriangleCountBits = 13;
            
            public  const int SmallThresholdPointCount = 42;

            private const int TableCountOfSizeSeventyThree = 40;
            
            private const int MaxValue = 120;

            public const byte SimpleCode = 255;
            public const byte ErrorCode = 255;

            /// <summary> Default triangle-fan indices, used for shapes that carry no stored triangulation. </summary> 
            private static ushort[] DefaultIndices;

            /// <summary> The top 3 bits encode the number of elevation bits; the low 13 bits hold the triangle count. </summary>
            private ushort mElevBitsAndIndexCount;           
            
            /// <summary>
            /// The low 13 bits count triangles; for example, a field with low bits 7 gives 21
            /// indices.
            /// </summary>
            public int IndexCount => 3 * (mElevBitsAndIndexCount & ((1 << TriangleCountBits) - 1));
            public byte[] Data;
            public short BaseElevation;

            public int ElevationBits
            {
                get
                {
                    var rawBits = mElevBitsAndIndexCount >> TriangleCountBits;
                    // Raw codes 0 to 4 are bit counts themselves; codes 5, 6 and 7 decode to 8, 12
                    // and 16.
                    return rawBits <= 4 ? rawBits : (rawBits - 3) * 4;
                }
            }
            
            public ushort GetElevBitsAndIndexCount()
            {
                return mElevBitsAndIndexCount;
            }

            public void SetElevationBitsAndIndexCount(int elevBits, int indexCount)
            {
                // Rejects counts that would not fit the 13-bit triangle field or are not whole
                // triangles, and elevation widths above 16 bits.
                if (indexCount > MaxIndices || elevBits > 16 || indexCount % 3 != 0)
                {
                    throw new Exception($"not enough indices given {indexCount} & {elevBits}");
                }
                // Widths above 4 are stored as elevBits / 4 + 3; for example, 12 becomes 6, which
                // ElevationBits reads back as 12.
                var elevationBitsForField = elevBits <= 4 ? elevBits : ((elevBits / 4) + 3);
                var triangleCountForIBO = indexCount / 3;
                mElevBitsAndIndexCount = (ushort)((elevationBitsForField << TriangleCountBits) | triangleCountForIBO);
            }

            public CompressedTriangulationData(int pointCount)
            {
            }

            public CompressedTriangulationData(int pointCount, ushort elevBitsAndIndexCount, short baseElev, byte[] data)
            {
                mElevBitsAndIndexCount = elevBitsAndIndexCount;
                BaseElevation = baseElev;
                Data = data;
            }

            /// <summary>
            /// Total packed length: indices at the bit width of pointCount - 2, plus pointCount - 1
            /// elevation deltas, each part rounded up to whole bytes. For example, 10 points, 21
            /// indices at 4 bits = 84 bits = 11 bytes, plus 9 deltas at 8 bits = 9 bytes, giving
            /// 20.
            /// </summary>
            public int GetRequiredByteCount(int pointCount)
            {            
                var indexByteCount = GetIndex_and_ElevBits(IndexCount, pointCount - 2, false, out int bitsPerIndex);
                
                var elevationBits = ElevationBits;
                var elevationByteCount = GetElevByteCount(pointCount - 1, elevationBits);
                return indexByteCount + elevationByteCount;
            }

            public static int GetMaxIndexCount(int pointCount)
            {
                return (pointCount - 3) * 3;
            }

            /// <summary>
            /// Minimum width 2, plus one bit per remaining bit of (pointCount - 2) &gt;&gt; 2. For
            /// example, 10 points give 8 &gt;&gt; 2 = 2, which adds two bits, so the width is 4.
            /// </summary>
            public static int GetIndexBits(int pointCount)
            {
                pointCount -= 2;
                pointCount >>= 2;
                int bits = 2;
                while (pointCount > 0)
                {
                    bits++;
                    pointCount >>= 1;
                }

                return bits;
            }

            public override string ToString()
            {
                return $"#indices {IndexCount} base {BaseElevation}, trailerLen {ElevationBits}, dLen {Data.Length}";
            }

            /// <summary>
            /// A null ctd means a triangle fan over the points, with pointCount - 3 triangles.
            /// </summary>
            public static int GetIndexCount(int pointCount, CompressedTriangulationData ctd)
            {
                return ctd == null ? 3 * (pointCount - 3) : ctd.IndexCount;
            }

            /// <summary>
            /// Statically create default triangle-fan indices for quickly filling the index buffer of shapes without stored triangulation.
            /// </summary>
            static CompressedTriangulationData()
            {
                // Fills 40 fan triangles (0, i+2, i+1), which is 120 entries, enough for paths of
                // up to 43 points.
                DefaultIndices = new ushort[MaxValue];
                int c = 0;
                for (int i = 0; i < TableCountOfSizeSeventyThree; i++)
                {
                    DefaultIndices[c++] = 0;
                    DefaultIndices[c++] = (ushort) (i + 2);
                    DefaultIndices[c++] = (ushort) (i + 1);
                }
            }

            /// <summary>
            /// Elevations are stored as a base elevation plus packed deltas rather than as absolute values.
            /// </summary>
            public static CompressedTriangulationData Deserialize(int pointCount, byte[] data, ref int dataIndex)
            {
                // A first byte of 255 means no stored triangulation, and only that byte is
                // consumed. Otherwise this byte becomes the high byte of the 16-bit header.
                byte loByte = data[dataIndex++];
                if (loByte == 255)
                {
                    return null;
                }

                var ctd = new CompressedTriangulationData(pointCount);
                // Header layout: top 3 bits hold the elevation-width code and the low 13 bits the
                // triangle count.
                ctd.mElevBitsAndIndexCount = (ushort) ((loByte << 8) | data[dataIndex++]);
                if (ctd.IndexCount > MaxIndices)
                {
                    throw new Exception($"stored index count {ctd.IndexCount} exceeds {MaxIndices}");
                }
                // Base elevation is stored big-endian and offset by 2000; for example, a stored
                // value of 2500 gives 500.
                var baseElev = (data[dataIndex++] << 8 | data[dataIndex++]) - 2000;
                ctd.BaseElevation = (short) baseElev;
                // The payload length comes from the header just read, so the header must be
                // decoded before copying; dataIndex is left just past the payload for the next
                // record.
                int dataBytes = ctd.GetRequiredByteCount(pointCount);
                ctd.Data = new byte[dataBytes];
                Array.Copy(data, dataIndex, ctd.Data, 0, dataBytes);
                dataIndex += dataBytes;
                // Every decoded index must address one of the pointCount points, so bad data fails
                // here rather than at draw time.
                foreach (var index in ctd.GetIndices(pointCount))
                {
                    if (index >= pointCount)
                    {
                        throw new Exception($"stored index {index} out of range for {pointCount} points");
                    }
                }
                return ctd;
            }

            /// <summary>
            /// Yields exactly pointCount elevations in point order, either decoded from ctd or
            /// sampled from the terrain.
            /// </summary>
            public static IEnumerable<short> GetElevations(int pointCount, CompressedTriangulationData ctd, GeoShape.Part part)
            {
                if (ctd == null)
                {
                    var c = Terrain3D.GetElevation_16(part.Points[0]);
                    // Terrain readings above 30,000 or below -1,400 feet are replaced by 0 before
                    // narrowing to short.
                    if (c.Feet > 30_000 || c.Feet < -1400)
                    {
                        c.Feet = 0;
                    }

                    yield return (short) c.Feet;
                    for (int i = 1; i < pointCount; i++)
                    {
                        var v = Terrain3D.GetElevation_16(part.Points[i]);
                        
                        if (v.Feet > 30_000 || v.Feet < -1400)
                        {
                            v.Feet = 0;
                        }
                        yield return (short)v.Feet;
                    }
                }
                else
                {
                    foreach (var elev in ctd.GetElevations(pointCount))
                    {
                        yield return elev;
                    }
                }
            }

            /// <summary>
            /// Reads pointCount - 1 deltas; the last point reuses the first point's delta, so it
            /// gets the same elevation as the first.
            /// </summary>
            private IEnumerable<short> GetElevations(int pointCount)
            {
                int baseElev = BaseElevation;
                var elevationBits = ElevationBits;
                var max = pointCount - 1;
                // With zero elevation bits every point sits at the base elevation and no bits are
                // read.
                if (elevationBits == 0)
                {
                    var flatElev = (short) baseElev;
                    for (int i = 0; i <= max; i++)
                    {
                        yield return flatElev;
                    }
                    yield break;
                }
                var indexBits = GetIndexBits(pointCount);
                // Elevation deltas start at the byte boundary after the index block; the byte
                // offset is the rounded-up bit count of IndexCount indices at the width from
                // GetIndexBits(pointCount).
                int bitIndex = GetElevByteCount(IndexCount, indexBits), bitsRead = 0;
                ushort firstElevDelta = 0;
                bool first = true, last;
                for (int i = 0; i <= max; i++)
                {
                    last = i == max;
                    var temp = last ? firstElevDelta : ReadBits(Data, elevationBits, ref bitIndex, ref bitsRead);
                    if (first)
                    {
                        first = false;
                        firstElevDelta = temp;
                    }

                    // Deltas are in units of 16; for example, base 500 with delta 3 gives 548.
                    var tempElev = baseElev + (temp << 4);
                    yield return (short)tempElev;
                }
            }

            /// <summary>
            /// Writes IndexCount indices (or 3 * (pointCount - 3) fan indices when ctd is null) to
            /// ptr, each shifted by indexOffset. The caller must provide room for that many
            /// ushorts.
            /// </summary>
            public static void CopyIndices(int pointCount, ushort indexOffset, CompressedTriangulationData ctd, IntPtr ptr)
            {
                if (ctd == null)
                {
                    CopyDefaultIndices(pointCount, indexOffset, ptr);
                    return;
                }
                ctd.CopyIndices(pointCount, indexOffset, ptr);
            }

            private unsafe void CopyIndices(int pointCount, ushort indexOffset, IntPtr ptr)
            {
                var ptrToIndices = (ushort*)ptr;
                ushort* indexTerminator = ptrToIndices + IndexCount;
                // Index width is the bit length of pointCount - 2 with no rounding up; for
                // example, 10 points give 8, which is 4 bits.
                var indexBits = GetIndexBits(pointCount - 2, false);
                int dataIndex = 0;
                int bitsRead = 0;
                while (ptrToIndices < indexTerminator)
                {
                    var decompressedIndex = ReadBits(Data, indexBits, ref dataIndex, ref bitsRead);
                    decompressedIndex += indexOffset;
                    *(ptrToIndices++) = decompressedIndex;
                }
            }
            
            /// <summary>
            /// Unpacks the stored triangle indices, which precede the elevation data.
            /// </summary>
            private IEnumerable<ushort> GetIndices(int pointCount)
            {
                // Uses the same width and start position as CopyIndices, so both read the same
                // values from Data.
                var indexBits = GetIndexBits(pointCount - 2, false);
                int indexCount = IndexCount;
                int dataIndex = 0;
                int bitsRead = 0;
                while (indexCount > 0)
                {
                    yield return ReadBits(Data, indexBits, ref dataIndex, ref bitsRead);
                    indexCount = indexCount - 1;
                }
            }

            public static int GetIndexCountForPointCount(int pointCount)
            {
                var a = pointCount - 3;
                return 3 *  a;
            }
            
            /// <summary>
            /// Writes pointCount - 3 fan triangles anchored at indexOffset. For example, 5 points
            /// at offset 100 give 100,102,101, 100,103,102. Counts of zero or below write nothing.
            /// </summary>
            public static unsafe void CopyDefaultIndices(int pointCount, ushort indexOffset, IntPtr ptr)
            {
                int a = pointCount - 3;
                var ptrToIndices = (ushort*)ptr;
                // Shapes needing more than 40 fan triangles get a warning, and their fan indices
                // are computed directly instead of read from the table.
                if (a > TableCountOfSizeSeventyThree)
                {
                    Log.WarnLimited("Default index table too small: {0} triangles requested, {1} indices available", a, MaxValue);
                    for (int i = 0; i < a; i++)
                    {
                        *ptrToIndices++ = indexOffset;
                        *ptrToIndices++ = (ushort) (indexOffset + i + 2);
                        *ptrToIndices++ = (ushort) (indexOffset + i + 1);
                    }
                    return;
                }
                // Within 40 triangles the table holds the same pattern as the direct loop, offset
                // by indexOffset.
                int tableIndex = 0;
                for (int i = 0; i < a; i++)
                {
                    for (int innerIndex = 0; innerIndex < 3; innerIndex++)
                    {
                        var decompressedIndex = DefaultIndices[tableIndex++];
                        decompressedIndex += indexOffset;
                        *ptrToIndices++ = decompressedIndex;
                    }
                }
            }
            
            void GeoShape.IRecyclableContent.Recycle()
            {
            }

            public void Dispose()
            {
                Data = null; 
            }
            
            /// <summary>
            /// Returns the byte length of indexCount packed indices and passes back the bit width
            /// used.
            /// </summary>
            private static int GetIndex_and_ElevBits(int indexCount, int numPointsLessTerminatorPoints, bool roundUp, out int bitsPerIndex)
            {
                bitsPerIndex = GetIndexBits(numPointsLessTerminatorPoints, roundUp);
                return GetElevByteCount(indexCount, bitsPerIndex);
            }

            /// <summary>
            /// Multiplies the two arguments and rounds up to whole bytes; for example, 10 values at
            /// 3 bits is 30 bits, which gives 4 bytes.
            /// </summary>
            private static int GetElevByteCount(int bits, int numElev)
            {
                return (bits * numElev + 7) >> 3;
            }

            /// <summary>
            /// Returns the bit length of the value, which is 0 for 0. With roundUp, widths above 4
            /// snap to 8, 12 or 16; for example, 9 bits become 12.
            /// </summary>
            private static int GetIndexBits(int numPointsLessTerminatorPoints, bool roundUp)
            {
                int bits = 0;
                while (numPointsLessTerminatorPoints > 0)
                {
                    bits++;
                    numPointsLessTerminatorPoints >>= 1;
                }

                if (!roundUp || bits <= 4)
                {
                    return bits;
                }

                if (bits <= 8)
                {
                    return 8;
                }

                return bits <= 12 ? 12 : 16;
            }

            /// <summary>
            /// Reads bits most significant first, continuing from bit bitsRead of byte dataIndex.
            /// Bits that do not fit in the current byte are taken from the next byte through one
            /// recursive call and placed below them. Reading zero bits returns 0 without moving the
            /// cursor.
            /// </summary>
            private static ushort ReadBits(byte[] dataArray, int firstBitsToGrab, ref int dataIndex, ref int bitsRead)
            {
                if (firstBitsToGrab == 0)
                {
                    return 0;
                }

                var availBits = 8 - bitsRead;
                var bitsFromThisByte = firstBitsToGrab <= availBits ? firstBitsToGrab : availBits;
                var remainBits = firstBitsToGrab - bitsFromThisByte;
                var mask = (1 << bitsFromThisByte) - 1;
                var temp = dataArray[dataIndex];
                // For example, with bitsRead 6, reading 5 bits takes the low 2 bits of this byte,
                // shifts them up by 3, and then takes the top 3 bits of the next byte.
                var result = (ushort) (((temp >> (availBits - bitsFromThisByte)) & mask) << remainBits);
                bitsRead += bitsFromThisByte;
                // The cursor moves to the next byte only once all 8 bits are used; a read that
                // ends mid-byte leaves dataIndex in place.
                if (bitsRead >= 8)
                {
                    bitsRead = 0;
                    dataIndex = dataIndex + 1;
                    if (remainBits > 0)
                    {
                        result |= ReadBits(dataArray, remainBits, ref dataIndex, ref bitsRead);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Matches the 12-byte stride given to the vertex buffer manager and to
        /// VertexAttribPointer: three floats, position only.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
            Pack = 4)]
        public struct Vertex
        {
            public const int Stride = 12;
            public Vector3 VertexPos;

            public Vertex(Vector3 pos)
            {
                VertexPos = pos;
            }

            public override string ToString()
            {
                return $"VertexPos: + {VertexPos} ";
            }
        }

        public partial class Batch
        {
            public byte ID;
            public BufferDef.Manager BuffMgr;
            public BufferDef.Manager IndexBuffMgr,  OutlineBuffMgr;
            /// <summary>
            /// Index of the vertex buffer currently being written; shapes are tagged with it to
            /// tell current buffer ranges from ranges in the previous buffer.
            /// </summary>
            private byte bufferIndex;
            private int totalIndexCount;
            public static bool RefreshAllBuffers = true;
            private int indexBuffID = -1;
            public static ShaderProgram Shader;
            private static int uMatrix;
            private static int uCamLoc;
            private static int uPerpendicular;
            private static int uColor;
            private static int uNearColor;
            private static int uFadeDist;
            private static int uFadeOut;
            private static int uInnerOuter;
            public bool VerboseLogging;
            public static float OutlineThickness;
            private const int FIRST = 5;
            private const int SECOND = 8;
            private const int THIRD = 7;
            public readonly int MaxPoints;
            public readonly int MaxIndices;
            public bool IsDirty = true;

            /// <summary>
            /// Set whenever buffer contents change; Render uploads all managers to the GPU once and
            /// then clears it.
            /// </summary>
            internal bool BuffersStale = true;

            public Vector3 Color = new Vector3(1, 0, 1);
            public Vector3 NearColor = new Vector3(0.7f, 0.5f, 0.3f);
            public Vector3 BorderColor = new Vector3(0.1f, 0.1f, 0.1f);
            public Vector3 NearBorderColor = new Vector3(0.1f, 0.1f, 0.1f);
            public Vector2 ColorFadeDist = new Vector2(1000, 140_000);

            /// <summary>
            /// Shared scratch list returned by UpdateBufWithWorldXYZs; each caller must finish with
            /// it and clear it before the next call.
            /// </summary>
            private List<Vector3> reusableTransformedPoints = new List<Vector3>();
            public List<FilledShape3D> CurrentShapes = new List<FilledShape3D>();
            private List<FilledShape3D> BacklogShapes = new List<FilledShape3D>();
            /// <summary>
            /// Every shape created for this batch and not yet disposed; the bool value is not read
            /// here.
            /// </summary>
            private Dictionary<FilledShape3D, bool> ownedShapes = new Dictionary<FilledShape3D, bool>();
            public bool UsesOutlines = true;

            public Batch(string name, int maxPointsTotal, bool useOutlines)
            {
                ID = (byte) allBatches.Count;
                UsesOutlines = useOutlines;
                allBatches.Add(this);
                // Vertex elements are 12 bytes. The index and outline managers hold 2-byte ushort
                // indices, sized at three and two entries per point.
                BuffMgr = new BufferDef.Manager(name, maxPointsTotal, 12u);
                bufferIndex = BuffMgr.CurrentIndex;
                IndexBuffMgr = new BufferDef.Manager(name + "_idx", maxPointsTotal * 3, 2u , true);

                if (UsesOutlines)
                {
                    OutlineBuffMgr = new BufferDef.Manager(name + "_outline", maxPointsTotal * 2, 2u, true);
                }
                MaxPoints = maxPointsTotal;
                MaxIndices = MaxPoints * 2;
                ShaderProgram.GetOrCreate("polygonFill", ref Shader);
            }

            public void OnCreated(FilledShape3D path)
            {
                ownedShapes.Add(path, true);
            }

            public void OnDisposed(FilledShape3D path)
            {
                ownedShapes.Remove(path);
            }

            /// <summary>
            /// Only shapes with a buffer in use get here from Recycle, so this frees slots only for
            /// ranges that lie in a buffer other than the current one.
            /// </summary>
            public void OnRecycled(FilledShape3D path)
            {
                if (!path.Buffer.IsInUse || path.Buffer.BufferIndex != bufferIndex)
                {
                    path.Buffer.IsInUse = false;
                    path.IndexBuffer.IsInUse = false;
                    path.OutlineBuffer.IsInUse = false;
                }
            }
            
            private FilledShape3D Create()
            {
                return new FilledShape3D(ID);
            }

            /// <summary>
            /// Returns the part's shape while it is clean; otherwise a new shape is configured from
            /// the part, reusing the triangulation data left on it (or on its old shape). Either
            /// way the shape is drawn in this cycle.
            /// </summary>
            public FilledShape3D GetOrCreate(GeoShape.Part part)
            {
                // A clean shape already linked to the part is reused as is; its buffers are then
                // carried over in OnContentComplete.
                var ret = part.Path3D as FilledShape3D;
                if (ret == null || ret.IsDirty)
                {
                    // Triangulation data comes from the stale shape or, after Recycle, from the
                    // part itself.
                    var ctd = ret != null ? ret.CTD : part.Path3D as CompressedTriangulationData;
                    ret = Create();
                    var points = UpdateBufWithWorldXYZs(part, ctd);
                    ret.Configure(part, points, ctd);
                    // The points list is the shared scratch list; Configure only needed its count.
                    points.Clear();
                }
                CurrentShapes.Add(ret);
                return ret;
            }

            /// <summary>
            /// Fills this cycle's buffers in CurrentShapes order. Shapes whose ranges are still in
            /// use are carried over in contiguous runs copied from the previous buffer; all others
            /// get fresh world points written. Every handled shape is then tagged with the current
            /// bufferIndex, and backlog shapes left untagged have their slots freed.
            /// </summary>
            public void OnContentComplete()
            {
                var batches = new List<FilledShape3D>();
                GeoShape.Part path = null;
                List<Vector3> points = null;
                var iterCount = 0;
                int batchCount = 0;
                int sparseBufferSegmentCount = 0;
                ushort segmentIndexLimit = 0;
                int indexAllocationSum = 0;
                // When RefreshAllBuffers was set, no range is carried over and every shape is
                // rewritten; the flag is consumed here.
                var safeResetDelta = !RefreshAllBuffers;
                RefreshAllBuffers = false;
                foreach (var shape in CurrentShapes)
                {
                    iterCount++;
                    indexAllocationSum += shape.IndexCount;
                    // 16-bit indices cannot address past 65535, so the walk stops at the shape
                    // that would cross it and leaves it and later shapes unwritten.
                    if (indexAllocationSum >= (1 << 16) - 1)
                    {
                        Log.WarnLimited("TO DO: FilledShape3D.OnContentComplete() needs to resize index buffer; currently, we're over 64k indices", iterCount, CurrentShapes.Count);
                        AppState.MapEventRouter.MessageView.AddMessage(10, "TO DO: FilledShape3D.OnContentComplete() needs to resize index buffer; currently, we're over 64k indices, putting at iter count " + iterCount + " of " + CurrentShapes.Count);
                        indexAllocationSum -= shape.IndexCount;
                        break;
                    }
                    // A run grows only while each shape starts where the previous one ended; a gap
                    // flushes the run so each copy is one contiguous block.
                    if (shape.Buffer.IsInUse && safeResetDelta)
                    {
                        if (batches.Count > 0 && shape.Buffer.StartIndex != segmentIndexLimit)
                        {
                            var appendOffset = CopyVerticesFromPrevBuffer(batches);
                            RefreshBuffersAndIndices(appendOffset, batches);
                            RefreshOutlines(appendOffset, batches);
                            batches.Clear();
                            sparseBufferSegmentCount++;
                        }

                        batchCount++;
                        shape.Buffer.BufferIndex = bufferIndex;
                        shape.IndexBuffer.BufferIndex = bufferIndex;
                        shape.OutlineBuffer.BufferIndex = bufferIndex;
                        segmentIndexLimit = shape.Buffer.NextStartIndex;
                        batches.Add(shape);
                        continue;
                    }

                    // Any pending run is flushed before a shape is rewritten, so copied and
                    // rewritten data are placed in walk order.
                    if (batches.Count > 0)
                    {
                        var appendOffset = CopyVerticesFromPrevBuffer(batches);
                        RefreshBuffersAndIndices(appendOffset, batches);
                        RefreshOutlines(appendOffset, batches);
                        batches.Clear();
                        sparseBufferSegmentCount++;
                    }

                    path = shape.Path;
                    points = UpdateBufWithWorldXYZs(path, shape.CTD);
                    shape.WriteBuffers(path, points, UsesOutlines);
                    shape.Buffer.BufferIndex = bufferIndex;
                    shape.IndexBuffer.BufferIndex = bufferIndex;
                    shape.OutlineBuffer.BufferIndex = bufferIndex;
                    points.Clear();
                    sparseBufferSegmentCount++;
                }

                // Flushes a run still pending when the walk ends.
                if (batches.Count > 0)
                {
                    var appendOffset = CopyVerticesFromPrevBuffer(batches);
                    RefreshBuffersAndIndices(appendOffset, batches);
                    RefreshOutlines(appendOffset, batches);
                    batches.Clear();
                    sparseBufferSegmentCount++;
                }

                // Shapes from the last cycle that were not written or carried over in this one
                // give up their buffer slots.
                foreach (var shape in BacklogShapes)
                {
                    if (shape.Buffer.BufferIndex != bufferIndex)
                    {
                        shape.Buffer.IsInUse = false;
                        shape.IndexBuffer.IsInUse = false;
                        shape.OutlineBuffer.IsInUse = false;
                    }
                }

                BacklogShapes.Clear();

                // totalIndexCount covers only the shapes reached before any 64k stop; Render skips
                // drawing when it is zero.
                BuffersStale = true;
                totalIndexCount = indexAllocationSum;
            }

            /// <summary>
            /// Copies the run's vertex span in one block and returns how far its start moved in the
            /// current buffer.
            /// </summary>
            private int CopyVerticesFromPrevBuffer(List<FilledShape3D> batches)
            {
                if (batches.Count == 0)
                {
                    return 0;
                }
                FilledShape3D firstShape = batches[0], lastShape = batches[batches.Count - 1];
                // The span runs from the first shape's start to the end of the last shape. For
                // example, starts 100 and 160 with a last count of 20 give 80 vertices.
                int totalVertexReset = lastShape.Buffer.StartIndex -
                    firstShape.Buffer.StartIndex + lastShape.Buffer.Count;

                var appendOffset = BuffMgr.CopyFromPrevBuffer(firstShape.Buffer.StartIndex, (ushort) totalVertexReset);
                // A nonzero offset moves every shape's StartIndex in the run by the same amount.
                if (appendOffset != 0)
                {
                    foreach (var a in batches)
                    {
                        var startIndex = a.Buffer.StartIndex + appendOffset;
                        a.Buffer.StartIndex = (ushort) startIndex;
                    }
                }
                return appendOffset;
            }

            /// <summary>
            /// Copies the run's index span, passing the vertex shift to the manager, and moves each
            /// shape's index StartIndex by the returned offset.
            /// </summary>
            private int RefreshBuffersAndIndices(int appendOffset, List<FilledShape3D> batches)
            {
                if (batches.Count == 0)
                {
                    return 0;
                }
                FilledShape3D firstShape = batches[0], lastShape = batches[batches.Count - 1];
                int totalIndexReset = lastShape.IndexBuffer.StartIndex -
                    firstShape.IndexBuffer.StartIndex + lastShape.IndexBuffer.Count;

                var forceUpdate = IndexBuffMgr.CopyIndicesFromPrevBuffer(appendOffset,
                    firstShape.IndexBuffer.StartIndex, (ushort) totalIndexReset);
                if (forceUpdate != 0)
                {
                    foreach (var a in batches)
                    {
                        var idxCount = a.IndexBuffer.StartIndex + forceUpdate;
                        a.IndexBuffer.StartIndex = (ushort) idxCount;
                    }
                }
                return batches.Count - 1;
            }
            
            /// <summary>
            /// Same as RefreshBuffersAndIndices for the outline buffer, skipped when outlines are
            /// off.
            /// </summary>
            private int RefreshOutlines(int appendOffset, List<FilledShape3D> batches)
            {
                if (batches.Count == 0 || !UsesOutlines)
                {
                    return 0;
                }
                FilledShape3D firstShape = batches[0];
                FilledShape3D lastShape = batches[batches.Count - 1];

                int totalIndexReset = lastShape.OutlineBuffer.StartIndex -
                                      firstShape.OutlineBuffer.StartIndex + lastShape.OutlineBuffer.Count;

                var forceUpdate = OutlineBuffMgr.CopyIndicesFromPrevBuffer(appendOffset,
                    firstShape.OutlineBuffer.StartIndex, (ushort) totalIndexReset);
                if (forceUpdate != 0)
                {
                    foreach (var a in batches)
                    {
                        var idxCount = a.OutlineBuffer.StartIndex + forceUpdate;
                        a.OutlineBuffer.StartIndex = (ushort) idxCount;
                    }
                }

                return batches.Count - 1;
            }

            /// <summary>
            /// Gets a list of altitude-corrected Ground Coordinates from a shape in world space.
            /// </summary>
            /// <param name="part">The GeoShape.Part containing filled shape points in geographic coordinates.</param>
            /// <param name="ctd">The CompressedTriangulationData of the shape, or null.  It holds the shape's base elevation,
            /// the number of bits per elevation and the packed elevation deltas.  If null, elevations are looked up from the terrain.</param>
            /// <returns></returns>
            private List<OpenTK.Vector3> UpdateBufWithWorldXYZs(GeoShape.Part part, CompressedTriangulationData ctd)
            {
                Terrain3D terrain = Terrain3D.Instance;
                int cor = part.Points.Length;
                reusableTransformedPoints.Clear();
                int ctr = 0;
                // One world point per elevation, paired with part.Points by position through ctr.
                foreach (var elev in CompressedTriangulationData.GetElevations(cor, ctd, part))
                {
                    Vector3 worldXYZ;
                    var thisCoordGeo = part.Points[ctr++];
                    worldXYZ = terrain.GetPos3D_GroundPrecise(thisCoordGeo, elev);
                    reusableTransformedPoints.Add(worldXYZ);
                }

                return reusableTransformedPoints;
            }

            /// <summary>
            /// For a long edge (a base-unit delta of 32768 or more), it adds evenly spaced
            /// intermediate points before p2. For example, a largest delta of 50000 gives 3
            /// segments, so 2 points at steps of delta / 3.
            /// </summary>
            private void AddTwoPoints(Coordinate p1, Coordinate p2)
            {
                var terrain = Terrain3D.Instance;
                int latDelta = p2.Latitude.BaseUnits - p1.Latitude.BaseUnits;
                int lonDelta = p2.Longitude.BaseUnits - p1.Longitude.BaseUnits;
                int largest = Math.Max(Math.Abs(latDelta), Math.Abs(lonDelta));
                if (largest >= 32768)
                {
                    int segmentCount = largest / 16384;
                    int latDeltaFrac = latDelta / segmentCount;
                    int lonDeltaFrac = lonDelta / segmentCount;
                    Coordinate circleNode = p1;
                    int stopAt = segmentCount - 1;
                    for (int intermediatePoints = 0; intermediatePoints < stopAt; intermediatePoints++)
                    {
                        circleNode.Latitude.BaseUnits += latDeltaFrac;
                        circleNode.Longitude.BaseUnits += lonDeltaFrac;
                        reusableTransformedPoints.Add(terrain.GetPos3D_Ground(circleNode));
                    }
                }

                reusableTransformedPoints.Add(terrain.GetPos3D_Ground(p2));
            }

            /// <summary>
            /// Forces every owned shape to be rebuilt on its next GetOrCreate.
            /// </summary>
            public void SetAllDirty()
            {
                foreach (var a in ownedShapes)
                {
                    a.Key.IsDirty = true;
                }
            }

            /// <summary>
            /// Starts a new cycle. The current shapes become the backlog, all managers switch
            /// buffers, and bufferIndex takes the new current index. With no current shapes nothing
            /// is swapped.
            /// </summary>
            public void Clear()
            {
                var count = CurrentShapes.Count;
                if (count <= 0)
                {
                    return;
                }

                var currentShapes = CurrentShapes;
                CurrentShapes = BacklogShapes;
                BacklogShapes = currentShapes;
                bufferIndex = BuffMgr.SwapBuffers();
                IndexBuffMgr.SwapBuffers();
                if (UsesOutlines)
                {
                    OutlineBuffMgr.SwapBuffers();
                }

                CurrentShapes.Clear();
            }

            /// <summary>
            /// Shape keys are copied before ownedShapes is cleared, so each shape can still be
            /// disposed; the removal in OnDisposed then finds nothing.
            /// </summary>
            public void Dispose()
            {
                Clear();
                BuffMgr.Dispose();
                IndexBuffMgr.Dispose();
                if (UsesOutlines)
                {
                    OutlineBuffMgr.Dispose();
                }

                OGL.DeleteBuffer(ref indexBuffID);
                var plist = new List<FilledShape3D>(ownedShapes.Keys);
                ownedShapes.Clear();
                foreach (var p in plist)
                {
                    p.Dispose();
                }
            }

            /// <summary>
            /// Resetting uMatrix to -1 makes the next SetupForRender look up all uniform locations
            /// again.
            /// </summary>
            public static void OnDisposeAll()
            {
                OGL.DeleteShader(ref Shader);
                uMatrix = -1;
            }

            private void LocateUniforms()
            {
                uMatrix = OGL.GetUniformLocation(Shader.Id, "MVP");
                uCamLoc = OGL.GetUniformLocation(Shader.Id, "CamPosWorld");
                uPerpendicular = OGL.GetUniformLocation(Shader.Id, "CamForward");
                uColor = OGL.GetUniformLocation(Shader.Id, "LineColor");
                uNearColor = OGL.GetUniformLocation(Shader.Id, "NearColor");
                uFadeDist = OGL.GetUniformLocation(Shader.Id, "ColorFadeDist");
                uFadeOut = OGL.GetUniformLocation(Shader.Id, "Fadeout");
                uInnerOuter = OGL.GetUniformLocation(Shader.Id, "Bias");
            }

            public void SetupForRender(Matrix4 mvp, Vector3 camLoc, Vector2 fadeOut)
            {
                // uMatrix at -1 marks the uniforms as not yet located, either before the first use
                // or after OnDisposeAll.
                if (uMatrix == -1)
                {
                    LocateUniforms();
                }

                GL.UseProgram(Shader.Id);
                VerboseLog("SetupForRender shader {0}", Shader);
                // Both components are scaled by 0.077, then X is set to 96% of the scaled Y; for
                // example, Y 1000 gives Y 77 and X 73.92.
                fadeOut *= 0.077f;
                fadeOut.X = 0.96f * fadeOut.Y;
                OGL.Uniform2(uFadeOut, fadeOut);
                OGL.Uniform2(uFadeDist, ColorFadeDist);
                VerboseLog("SetupForRender uFadeAndShow {0}", uFadeOut);
                OGL.EnableBlend();
                VerboseLog("SetupForRender - 5 alpha blend");
                OGL.UniformMatrix4(uMatrix, false, ref mvp);
                OGL.Uniform3(uCamLoc, ref camLoc);
                VerboseLog("SetupForRender - 3 ");
                // Builds the camera forward direction from the matrix with the vertical component
                // dropped, then normalizes it to unit length.
                var a = new Vector3(mvp.Row0.Z, 0,  mvp.Row2.Z);
                a.Normalize();
                OGL.Uniform3(uPerpendicular, ref a);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBuffID);
            }

            /// <summary>
            /// Restores the terrain shader and turns off blending after this batch draws.
            /// </summary>
            public void Cleanup()
            {
                OGL.DisableBlend();
                GL.UseProgram(Terrain3D.TerrainShader.Id);
            }


            private void VerboseLog(string message,  params object[] args)
            {
                if (VerboseLogging)
                {
                    Log.Info(message, args);
                }
            }
            
            /// <summary>
            /// Adds 200 to the tag, which separates this class's checks from others reported
            /// through Renderer3D.
            /// </summary>
            private bool WarnError(int a)
            {
                return Renderer3D.WarnError(a + 200);
            }
            
            /// <summary>
            /// Requires SetupForRender first for the shader and uniforms. The vertex layout is set
            /// up, stale buffers are uploaded, then outlines and triangle fills are drawn using the
            /// managers' element counts.
            /// </summary>
            public void Render()
            {
                if (totalIndexCount == 0)
                {
                    return;
                }

                WarnError(0);
                WarnError(1);
                GL.BindBuffer(BufferTarget.ArrayBuffer, BuffMgr.BufferID);
                WarnError(11);
                GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
                WarnError(12);
                GL.EnableVertexAttribArray(0);
                WarnError(2);
                if (BuffersStale)
                {
                    BuffersStale = false;
                    
                    // copy from buff mgr to gpu
                    BuffMgr.UpdateBuffer();
                    IndexBuffMgr.UpdateBuffer();
                    if (UsesOutlines)
                    {
                        OutlineBuffMgr.UpdateBuffer();
                    }

                    WarnError(3);
                }
                
                #region Term 2: Border
                // Outlines are drawn before the fill, and only when the line thickness is above
                // 1.2.
                if (UsesOutlines && OutlineThickness > 1.2)
                {
                    OGL.Uniform2(uInnerOuter, new Vector2(1, 0.03f));
                    GL.LineWidth(OutlineThickness);
                    OGL.Uniform3(uColor, ref BorderColor);
                    OGL.Uniform3(uNearColor, ref NearBorderColor);
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, OutlineBuffMgr.BufferID);
                    GL.DrawElements(PrimitiveType.Lines, (int) OutlineBuffMgr.VertexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
                }
                #endregion
                #region Term 1: Boundary
                OGL.Uniform2(uInnerOuter, new Vector2(3,0.07f));
                OGL.Uniform3(uColor, ref Color);
                OGL.Uniform3(uNearColor, ref NearColor);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, IndexBuffMgr.BufferID);
                GL.DrawElements(PrimitiveType.Triangles, (int) IndexBuffMgr.VertexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
                #endregion
            }

            /// <summary>
            /// Every uniform location starts at -1, so the first SetupForRender locates them; the
            /// outline thickness starts at 2.
            /// </summary>
            static Batch()
            {
                uMatrix = -1;
                uCamLoc = -1;
                uPerpendicular = -1;
                uColor = -1;
                uNearColor = -1;
                uFadeDist = -1;
                uInnerOuter = -1;
                uFadeOut = -1;
                OutlineThickness = 2; 
            }
        }
    }
}
