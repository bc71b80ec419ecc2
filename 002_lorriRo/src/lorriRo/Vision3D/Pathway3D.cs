/*
 * Draws map paths as ground-following line strips in OpenGL ES 2.0, sharing one double-buffered
 * vertex store per batch. Each cycle starts with Batch.Clear, which swaps the path lists and
 * vertex buffers; GetOrCreate is then called for each part, and OnContentComplete runs last to lay
 * out the vertices. In that step, paths still clean have their vertices copied over from the
 * previous buffer in contiguous runs, while others are sampled on the terrain and written anew.
 * Render uploads the buffer when it changed and draws each path twice, first as an outline and
 * then as the coloured line. A Pathway3D finds its batch through a byte index into a static list
 * of batches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using OpenTK;
using lorriRo.Data;
using OpenTK.Graphics.ES20 ;
using static OpenTK.Graphics.ES20.GL ;

namespace lorriRo.Vision3D
{
    public partial class Pathway3D : GeoShape.IRecyclableContent
    {
        /// <summary>
        /// Upper limit on vertices written for one path; BuildVertices drops any ground points
        /// beyond it.
        /// </summary>
        public const int MaxPointsPerPath = 4096;

        /// <summary>
        /// Three packed floats, so the 12-byte stride matches the VertexAttribPointer call in
        /// Render and the size the buffer manager is given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            public const int Stride = 12;
            public Vector3 VertexPos;
            public Vertex(Vector3 pos) : this() { VertexPos = pos; }
            public override string ToString() => $"{VertexPos}";
        }
        /// <summary>
        /// The owning batch is looked up by its position in the static list, which the Batch
        /// constructor sets as its ID.
        /// </summary>
        public Pathway3D.Batch Owner => batches[batchId];        private byte batchId;      // Pathway3D.Batch ID
        private static List<Pathway3D.Batch> batches = new List<Pathway3D.Batch>();

        public BufferDef Buffer;
        public float LineThickness = 2f;
        public float OutlineThickness;
        public bool IsDirty = true;
        public GeoShape.Part Path;

        /// <summary>
        /// Null everywhere in this code; vertices go straight into the manager's buffer through a
        /// pointer instead.
        /// </summary>
        private static Vertex[] vertexScratch;
        
        /// <summary>
        /// Registers the new path with its batch's allPaths, so SetAllDirty and Batch.Dispose can
        /// reach it.
        /// </summary>
        private Pathway3D(byte batchIndex)
        {
            batchId = batchIndex;
            Owner.OnCreated(this);
        }

        public override string ToString() => $"PThy {Path.Points.Length} fmt";

        /// <summary>
        /// Frees the buffer slot only when it does not belong to the batch's current buffer, then
        /// unlinks the part so GetOrCreate will not reuse this path.
        /// </summary>
        public void Recycle()
        {
            if (Buffer.IsInUse)
            {
                Owner.OnRecycled(this);
            }
            Path.Path3D = null;
        }

        /// <summary>
        /// Unlinks the part and removes this path from its batch's registry.
        /// </summary>
        public void Dispose()
        {
            Path.Path3D = null;
            Owner.OnDisposed(this);
        }

        /// <summary>
        /// Writes the ground points into the owner's current vertex buffer and links this path to
        /// the part, so the next cycle can reuse it while it stays clean.
        /// </summary>
        private unsafe void BuildVertices(GeoShape.Part path, List<Vector3> points)
        {
            // Linking the part back to this path and clearing IsDirty is what lets GetOrCreate
            // reuse it in the next cycle.
            Path = path;
            path.Path3D = this;
            IsDirty = false;
            int count = Math.Min(points.Count, MaxPointsPerPath);
            BufferDef.Manager mgr = Owner.BuffMgr;
            int before = mgr.VertexCount;
            Vertex* dst = (Vertex*) mgr.GetCopyToBufferPtr((uint) count, ref Buffer);
            // The write loop trusts how far the manager's vertex count actually advanced, not the
            // requested count, so it never writes past what was reserved.
            int reserved = mgr.VertexCount - before;
            for (int i = 0; i < reserved; i++)
            {
                dst[i] = new Vertex(points[i]);
            }
            // Count is what Render later passes to DrawArrays.
            Buffer.Count = (ushort) reserved;
        }



        public partial class Batch
        {
            private bool bufferDirty = true;
            /// <summary>
            /// Only counted as a stat: when a key is already present, the newly created path is
            /// still returned and the stored entry is left alone.
            /// </summary>
            private Dictionary<string, Pathway3D> pathsByKey = new Dictionary<string, Pathway3D>();         // Key is first two points and point count
            private List<Vector3> pointScratch = new List<Vector3>();
            public List<Pathway3D> CurrentPaths = new List<Pathway3D>();
            /// <summary>
            /// After Clear these are the paths drawn in the previous cycle; OnContentComplete uses
            /// them to find slots that are no longer needed.
            /// </summary>
            private List<Pathway3D> previousPaths = new List<Pathway3D>();            // [Previous cycle]
            private int indexBufferId = -1;
            /// <summary>
            /// Used as a set of every live path in this batch; the bool value is never read.
            /// </summary>
            private Dictionary<Pathway3D, bool> allPaths = new Dictionary<Pathway3D, bool>();
            public byte ID;

            public BufferDef.Manager BuffMgr;
            private const int MaxTerrainSegmentChange = 5;
            public readonly int MaxPoints;           
            public readonly int MaxIndices;          
            private const int MaxNmPerSegment = 8;
            private byte currentBuffer;                           // Current buffer
            private const int MaxAltitudeChange = 7;

            private int reusedCount;        // [Stats only]
            private int rebuiltCount;        // [Stats only]
            private int keyHitCount;        // [Stats only]
            public bool KeepLongSegments;

            public static ShaderProgram Shader;
            private static int mvpLocation = -1;
            private static int camLocLocation = -1;
            private static int colorLocation = -1;
            private static int thresholdsLocation = -1;
            private static int fadeOutLocation = -1;
            private IntPtr handle;

            public Vector3 Color = new Vector3(1, 0, 1);            // Magenta
            public Vector3 BorderColor = new Vector3(0.1f, 0.1f, 0.1f);
            public bool VerboseLogging;
            public bool UsesOutlines = true;
            
            public Batch(string name, int maxPointsTotal)
            {
                // The index is stored as a byte, so every path of this batch can reach it through
                // the static list.
                ID = (byte) batches.Count;
                batches.Add(this);

                BuffMgr = new BufferDef.Manager(name, maxPointsTotal, Vertex.Stride);
                currentBuffer = BuffMgr.CurrentIndex;
                MaxPoints = maxPointsTotal;
                // Two indices per point, as for line segments.
                MaxIndices = MaxPoints * 2;
                ShaderProgram.GetOrCreate("Pathway3d", ref Shader);
            }

            public void OnCreated(Pathway3D path) => allPaths.Add(path, true);
            public void OnDisposed(Pathway3D path) => allPaths.Remove(path);

            public void OnRecycled(Pathway3D path)
            {
                // A slot in the buffer now being filled stays in use; any other slot is marked
                // free.
                if (path.Buffer.IsInUse && path.Buffer.BufferIndex == currentBuffer) return;

                path.Buffer.IsInUse = false;
            }
            
            private Pathway3D CreatePath() => new Pathway3D(ID);

            /// <summary>
            /// A part whose linked path is still clean reuses it, and its vertices are later copied
            /// forward. Any other part gets a fresh path, with IsDirty still true, that
            /// OnContentComplete will build. Either way the result is appended to CurrentPaths, so
            /// call order sets draw order.
            /// </summary>
            public Pathway3D GetOrCreate(GeoShape.Part path)
            {
                Pathway3D ret = path.Path3D as Pathway3D;
                if (ret != null && !ret.IsDirty)
                {
                    ++reusedCount;
                }
                else
                {
                    ++rebuiltCount;
                    ret = CreatePath();
                    string sKey = path.Points[0].BaseUnitsLtLg + "," + path.Points[1].BaseUnitsLtLg + "," + path.Points.Length;

                    if (pathsByKey.ContainsKey(sKey))
                    {
                        ++keyHitCount;
                    }
                    else
                    {
                        pathsByKey.Add(sKey, ret);
                    }
                    ret.Path = path;
                }
                CurrentPaths.Add(ret);
                return ret;
            }


            /// <summary>
            /// Reused paths are gathered while each one starts exactly where the last one ended
            /// (NextStartIndex), so one copy per run moves their vertices. A gap, or a path that
            /// needs building, flushes the pending run first. That way the run's copy is issued
            /// before new vertices are asked for. For example, with reused paths at 0–40, 40–90 and
            /// 200–230, the first two go in one copy and the third starts a new run.
            /// </summary>
            public void OnContentComplete()
            {
                int onNewBuff=0, createdOrUpdated=0, reused=0, recycled=0, kept=0, outOfBig=0;
                ushort nextStartIndex = 0;
                List<Pathway3D> batchedPaths = new List<Pathway3D>();
                foreach (Pathway3D path in CurrentPaths)
                {
                    if (path.Buffer.IsInUse)
                    {
                        if (batchedPaths.Count > 0 && path.Buffer.StartIndex != nextStartIndex)
                        {
                            outOfBig += FlushBatched(batchedPaths);
                            ++onNewBuff;
                        }
                        ++reused;
                        // Tagging the path with the current buffer is what keeps it from being
                        // freed in the previous-paths loop below.
                        path.Buffer.BufferIndex = currentBuffer;
                        nextStartIndex = path.Buffer.NextStartIndex;
                        batchedPaths.Add(path);
                        continue;
                    }
                    if (batchedPaths.Count > 0)
                    {
                        outOfBig += FlushBatched(batchedPaths);
                        ++onNewBuff;
                    }
                    ++createdOrUpdated;
                    List<Vector3> points = BuildGroundPoints(path.Path, KeepLongSegments);
                    path.BuildVertices(path.Path, points);
                    path.Buffer.BufferIndex = currentBuffer;
                    // BuildGroundPoints returns the shared pointScratch list, so it is emptied
                    // here once its points are in the buffer.
                    points.Clear();
                    ++onNewBuff;
                }

                if (batchedPaths.Count > 0)
                {
                    outOfBig += FlushBatched(batchedPaths);
                    ++onNewBuff;
                }

                // Previous-cycle paths that were re-tagged with the current buffer this cycle are
                // kept; the rest lose their slot.
                foreach (Pathway3D path in previousPaths)
                {
                    if (path.Buffer.BufferIndex == currentBuffer)
                    {
                        ++kept;
                        continue;
                    }
                    ++recycled;
                    path.Buffer.IsInUse = false;
                } 
                previousPaths.Clear();

                // Makes the next Render upload the whole vertex buffer.
                bufferDirty = true;
            }

            /// <summary>
            /// Copies a run of adjacent vertices from the previous buffer as one block and moves
            /// every start index by the amount the manager returns. For example, starts 100 and 300
            /// with a last count of 50 give a length of 300−100+50 = 250. A return of 40 moves the
            /// starts to 140 and 340. The result, run size minus one, only feeds the outOfBig stat.
            /// </summary>
            private int FlushBatched(List<Pathway3D> batchedPaths)
            {
                if (batchedPaths.Count == 0)
                {
                    return 0;
                }
                Pathway3D firstPath = batchedPaths[0];
                Pathway3D lastPath = batchedPaths[batchedPaths.Count - 1];
                int ln = lastPath.Buffer.StartIndex - firstPath.Buffer.StartIndex + lastPath.Buffer.Count;
                int copied = BuffMgr.CopyFromPrevBuffer(firstPath.Buffer.StartIndex, (ushort)ln);
                if (copied != 0)
                {
                    foreach (Pathway3D path in batchedPaths)
                    {
                        int startIndex = path.Buffer.StartIndex + copied;
                        path.Buffer.StartIndex = (ushort) startIndex;
                    }
                }
                int retVal = batchedPaths.Count - 1;
                batchedPaths.Clear();
                return retVal;
            }

            /// <summary>
            /// With keepLongSegments each coordinate maps to exactly one ground point; otherwise
            /// long segments are split so the line follows the terrain between them.
            /// </summary>
            private List<Vector3> BuildGroundPoints(GeoShape.Part path, bool keepLongSegments)
            {
                Terrain3D t3d = Terrain3D.Instance;
                int nPoints = path.Points.Length;
                List<Vector3> ret = pointScratch;
                ret.Clear();
                if (keepLongSegments)
                {
                    for (int k = 0; k < path.Points.Length; ++k)
                    {
                        Coordinate point = path.Points[k];
                        ret.Add(t3d.GetPos3D_Ground(point));
                    }
                }
                else
                {
                    Coordinate start = path.Points[0];
                    Coordinate end;
                    ret.Add(t3d.GetPos3D_Ground(start));
                    for (int k = 1; k < nPoints; ++k)
                    {
                        end = path.Points[k];
                        AddSubdividedSegment(start, end);
                        start = end;
                    }
                }
                return ret;
            }


            /// <summary>
            /// Segments shorter than 0x8000 base units on both axes add only their end point.
            /// Longer ones are cut into maxDelta/0x4000 steps: a maxDelta of 0x10000 gives 4 steps,
            /// so 3 interpolated points and then b. Since maxDelta is at least 0x8000 here, there
            /// are at least 2 steps and no division by zero. Integer division leaves any remainder
            /// to the final hop onto b.
            /// </summary>
            private void AddSubdividedSegment(Coordinate a, Coordinate b)
            {
                Terrain3D t3d = Terrain3D.Instance;
                int dLat = b.Latitude.BaseUnits - a.Latitude.BaseUnits;
                int dLong = b.Longitude.BaseUnits - a.Longitude.BaseUnits;
                int maxDelta = Math.Max(Math.Abs(dLat), Math.Abs(dLong));

                if (maxDelta < 0x8000)
                {
                    pointScratch.Add(t3d.GetPos3D_Ground(b));
                    return;
                }

                int numBackwardSteps = maxDelta / 0x4000;

                int nLatUnitsPerCall = dLat / numBackwardSteps;

                int nHopLongUnitsPerCall = dLong / numBackwardSteps;

                Coordinate pt = a;
                for (int k = 0; k < numBackwardSteps - 1; ++k)
                {
                    pt.Latitude.BaseUnits += nLatUnitsPerCall;
                    pt.Longitude.BaseUnits += nHopLongUnitsPerCall;
                    pointScratch.Add(t3d.GetPos3D_Ground(pt));
                }
                pointScratch.Add(t3d.GetPos3D_Ground(b));
            }

            /// <summary>
            /// Forces every path in this batch, whether drawn now or not, to be rebuilt the next
            /// time GetOrCreate sees its part.
            /// </summary>
            public void SetAllDirty()
            {
                foreach (KeyValuePair<Pathway3D, bool> kvp in allPaths)
                {
                    kvp.Key.IsDirty = true;
                }
            }

            /// <summary>
            /// An empty cycle returns early, so neither lists nor buffers are swapped and the
            /// previous content stays as it is.
            /// </summary>
            public void Clear()
            {
                if (CurrentPaths.Count == 0)
                {
                    return;
                }

                List<Pathway3D> temp = CurrentPaths;
                CurrentPaths = previousPaths;
                previousPaths = temp;
                currentBuffer = BuffMgr.SwapBuffers();
                CurrentPaths.Clear();
            }

            public void Dispose()
            {
                Clear();
                BuffMgr.Dispose();
                OGL.DeleteBuffer(ref indexBufferId);
                // Keys are copied first because path.Dispose calls OnDisposed, which removes
                // entries from allPaths while the loop runs.
                List<Pathway3D> temp = new List<Pathway3D>(allPaths.Keys);
                allPaths.Clear();
                foreach (Pathway3D path in temp)
                {
                    path.Dispose();
                }
            }
            
            /// <summary>
            /// Resetting mvpLocation makes the next Render or SetupForRender look up the uniform
            /// locations again.
            /// </summary>
            public static void OnDisposeAll()
            {
                OGL.DeleteShader(ref Shader);
                mvpLocation = -1;
            }

            private void BindUniformLocations()
            {
                mvpLocation = OGL.GetUniformLocation(Shader.Id, "MVP");
                camLocLocation = OGL.GetUniformLocation(Shader.Id, "CamPosWorld");
                colorLocation = OGL.GetUniformLocation(Shader.Id, "LineColor");
                thresholdsLocation = OGL.GetUniformLocation(Shader.Id, "Bias");
                fadeOutLocation = OGL.GetUniformLocation(Shader.Id, "Fadeout");
            }

            public void Initialize()
            {
                CheckError(20);

                if (mvpLocation == -1)
                {
                    BindUniformLocations();
                }
                LogVerbose("Render Pathways");
            }
            
            private void LogVerbose(string format, params object[] args) { if (VerboseLogging) Log.Info(format, args); }

            /// <summary>
            /// Adds 200 to each check code so errors from this class can be told apart in
            /// Renderer3D.WarnError.
            /// </summary>
            private bool CheckError(int ret) { return Renderer3D.WarnError(ret + 200); }

            public void SetupForRender(Matrix4 mvp, Vector3 camLoc, Vector2 fadeOut)
            {
                if (mvpLocation == -1)
                {
                    BindUniformLocations();
                }
                GL.UseProgram(Shader.Id);
                LogVerbose("Setup {0}", Shader);

                // Caps the fade range. For example, with PathFadeDistMax 1000, any start above
                // 1000 becomes (1000, 1200), whatever Y was before.
                if (fadeOut.X > Renderer3D.Content.PathFadeDistMax)
                {
                    fadeOut.X = Renderer3D.Content.PathFadeDistMax;
                    fadeOut.Y = Renderer3D.Content.PathFadeDistMax * 1.2f;
                }

                OGL.Uniform2(fadeOutLocation, fadeOut);

                LogVerbose("Uniforms {0} ", fadeOutLocation);
                OGL.EnableBlend();
                LogVerbose("Blend enabled");
                OGL.UniformMatrix4(mvpLocation, false, ref mvp);

                OGL.Uniform3(camLocLocation, ref camLoc);
                LogVerbose("Binding index buffer");

                BindBuffer(BufferTarget.ElementArrayBuffer, indexBufferId);
            }
            
            /// <summary>
            /// Restores the terrain shader, which is assumed to be the program in use after paths
            /// are drawn.
            /// </summary>
            public void Cleanup()
            {
                OGL.DisableBlend();
                GL.UseProgram(Terrain3D.TerrainShader.Id);
            }

            /// <summary>
            /// Expects SetupForRender to have set the program and shared uniforms first. The vertex
            /// attribute is bound on every call, but the data is uploaded only after
            /// OnContentComplete marked it dirty.
            /// </summary>
            public void Render()
            {
                CheckError(0);

                #region Bind, if needed
                if (mvpLocation == -1)
                {
                    Initialize();
                }
                CheckError(1);

                BindBuffer(BufferTarget.ArrayBuffer, BuffMgr.BufferID); CheckError(11);
                VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero); CheckError(12);
                EnableVertexAttribArray(0); CheckError(2);

                if (bufferDirty)
                {
                    bufferDirty = false;
                    BuffMgr.UpdateBuffer();
                    CheckError(3);
                }
                #endregion

                // Starting at -1 forces the first LineWidth call; the value carries over into the
                // main pass, so the width is set again only when a thickness changes.
                float curr = -1f;
                if (UsesOutlines)
                {
                    // Outline pass: the border colour and a bias of (1, 0.05) come before the line
                    // pass so the coloured line is drawn over it.
                    OGL.Uniform3(colorLocation, ref BorderColor);
                    OGL.Uniform2(thresholdsLocation, new Vector2(1f, 0.05f));
                    foreach (Pathway3D path in CurrentPaths)
                    {
                        if (curr != path.OutlineThickness)
                        {
                            curr = path.OutlineThickness;
                            GL.LineWidth(curr);
                        }

                        GL.DrawArrays(PrimitiveType.LineStrip, (int) path.Buffer.StartIndex,
                            (int) path.Buffer.Count);
                        CheckError(5);
                    }
                }
                
                // Main pass, using the line colour and a bias of (3, 0.07) over the same vertex
                // ranges as the outlines.
                OGL.Uniform2(thresholdsLocation, new Vector2(3f, 0.07f));
                OGL.Uniform3(colorLocation, ref Color);

                foreach (Pathway3D path in CurrentPaths)
                {
                    if (curr != path.LineThickness)
                    {
                        curr = path.LineThickness;
                        GL.LineWidth(curr);
                    }
                    GL.DrawArrays(PrimitiveType.LineStrip, (int) path.Buffer.StartIndex, (int) path.Buffer.Count);
                    CheckError(5);
                }
            }
        }
    
    }
}
