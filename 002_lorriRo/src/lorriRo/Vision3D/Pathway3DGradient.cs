/*
 * Draws polyline paths that follow the terrain surface, grouped into batches. Each batch owns a
 * double-buffered vertex store, and all batches share one shader. For each frame, Clear swaps the
 * buffers and path lists, then GetOrCreate queues one path per part passed in, reusing paths that
 * are still clean. OnContentComplete then copies the reused paths' vertices from the previous
 * buffer in contiguous runs and rebuilds the others from terrain heights. Render uploads the
 * vertex data once and draws each path as a line strip, with an optional outline pass first;
 * SetupForRender comes before it and Cleanup after.
 */
using OpenTK;
using OpenTK.Graphics.ES20;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GL = OpenTK.Graphics.ES20.GL;

namespace lorriRo.Vision3D
{
  public partial class Pathway3DGradient : GeoShape.IRecyclableContent
  {
    /// <summary>
    /// Index into sBatches, so a path can find its batch without holding a reference; being a byte,
    /// it can address only the first 256 batches.
    /// </summary>
    private byte ownerBatchId;
    private static Pathway3DGradient.Vertex[] sVertices;
    public BufferDef Buffer;
    public float OutlineThickness;
    public GeoShape.Part Path;
    public const int MaxPointsPerPath = 4096;
    public float LineThickness = 2f;
    /// <summary>
    /// Starts true, so a new path is never reused by GetOrCreate until SetPoints has filled it.
    /// </summary>
    public bool IsDirty = true;
    /// <summary>
    /// Every batch adds itself here in its constructor, and its position in the list becomes its
    /// ID.
    /// </summary>
    private static List<Pathway3DGradient.Batch> sBatches = new List<Pathway3DGradient.Batch>();

    public Pathway3DGradient.Batch Owner => Pathway3DGradient.sBatches[(int) this.ownerBatchId];

    /// <summary>
    /// Registers with the owning batch right away, so the batch's allPaths set holds every path it
    /// has created, whether or not it is drawn.
    /// </summary>
    private Pathway3DGradient(byte ownerBatchId)
    {
      this.ownerBatchId = ownerBatchId;
      this.Owner.OnCreated(this);
    }

    public override string ToString() => "Path3D[ " + this.Path.Points.Length + "]";

    /// <summary>
    /// A path still in use keeps its vertex range only while that range lives in the batch's
    /// current buffer; otherwise OnRecycled releases it. The part is unlinked in either case, so
    /// its next GetOrCreate builds a new path.
    /// </summary>
    public void Recycle()
    {
      if (this.Buffer.IsInUse)
        this.Owner.OnRecycled(this);
      this.Path.Path3D = null;
    }

    public void Dispose()
    {
      this.Path.Path3D = null;
      this.Owner.OnDisposed(this);
    }

    /// <summary>
    /// Writes the ground points into the owner's current vertex buffer and links this path to the
    /// part, so it is reused while it stays clean.
    /// </summary>
    private unsafe void SetPoints(GeoShape.Part path, List<Vector3> points)
    {
      this.Path = path;
      path.Path3D = this;
      // Clearing the flag here lets GetOrCreate reuse this path until SetAllDirty marks it again.
      this.IsDirty = false;
      int count = Math.Min(points.Count, MaxPointsPerPath);
      BufferDef.Manager mgr = this.Owner.BuffMgr;
      int before = mgr.VertexCount;
      // The manager may reserve fewer vertices than requested, so the number actually written is
      // measured from the change in VertexCount rather than taken from count.
      Pathway3DGradient.Vertex* dst = (Pathway3DGradient.Vertex*) mgr.GetCopyToBufferPtr((uint) count, ref this.Buffer);
      int reserved = mgr.VertexCount - before;
      for (int index = 0; index < reserved; ++index)
        dst[index] = new Pathway3DGradient.Vertex(points[index]);
      // For example, 5000 points are first capped to 4096; if only 1000 slots remain, then 1000
      // vertices are written and Count becomes 1000.
      this.Buffer.Count = (ushort) reserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Vertex
    {
      /// <summary>
      /// Three floats of four bytes each; Render and the buffer manager pass this same 12 as the
      /// stride.
      /// </summary>
      public const int Stride = 12;
      public Vector3 VertexPos;

      public Vertex(Vector3 pos) => this.VertexPos = pos;

      public override string ToString() => "V3[" + (object) this.VertexPos + "]";
    }

    public partial class Batch
    {
      public byte ID;
      public BufferDef.Manager BuffMgr;
      public readonly int MaxPoints;
      public readonly int MaxIndices;
      private bool bufferDirty = true;
      private byte currentBufferIndex;
      private int reusedCount;
      private int rebuiltCount;
      private int sharedCount;
      public bool KeepLongSegments;
      public Vector3 Color = new Vector3(1f, 0.0f, 1f);
      public Vector3 NearColor = new Vector3(0.7f, 0.5f, 0.3f);
      public Vector3 BorderColor = new Vector3(0.1f, 0.1f, 0.1f);
      public Vector3 NearBorderColor = new Vector3(0.1f, 0.1f, 0.1f);
      public Vector2 ColorFadeDist = new Vector2(1000f, 140000f);
      /// <summary>
      /// Keyed by the first two points and the point count. Entries are never removed, and a
      /// repeated key is only counted: the caller still gets the newly created path.
      /// </summary>
      private Dictionary<string, Pathway3DGradient> pathsByKey = new Dictionary<string, Pathway3DGradient>();
      private List<Vector3> points = new List<Vector3>();
      public List<Pathway3DGradient> CurrentPaths = new List<Pathway3DGradient>();
      private List<Pathway3DGradient> previousPaths = new List<Pathway3DGradient>();
      public static ShaderProgram Shader;
      private static int sMvpLocation;
      private static int sCamLocation;
      private static int sSunLocation;
      private static int sColorLocation;
      private static int sNearColorLocation;
      private static int sColorFadeLocation;
      private static int sLineParamsLocation;
      private static int sFadeOutLocation;
      private int elementBufferId = -1;
      private IntPtr bufferPointer;
      /// <summary>
      /// Used as a set of every path this batch created; the bool value is always true.
      /// </summary>
      private Dictionary<Pathway3DGradient, bool> allPaths = new Dictionary<Pathway3DGradient, bool>();
      public bool UsesOutlines = true;
      public bool VerboseLogging;

      /// <summary>
      /// The vertex store holds maxPointsTotal vertices of 12 bytes each, shared by all paths in
      /// the batch.
      /// </summary>
      public Batch(string name, int maxPointsTotal)
      {
        this.ID = (byte) Pathway3DGradient.sBatches.Count;
        Pathway3DGradient.sBatches.Add(this);
        ShaderProgram.GetOrCreate("Pathway3DGradient", ref Pathway3DGradient.Batch.Shader);
        this.MaxPoints = maxPointsTotal;
        this.MaxIndices = this.MaxPoints * 2;
        this.BuffMgr = new BufferDef.Manager(name, maxPointsTotal, 12U);
        this.currentBufferIndex = this.BuffMgr.CurrentIndex;
      }

      public void OnCreated(Pathway3DGradient path) => this.allPaths.Add(path, true);

      public void OnDisposed(Pathway3DGradient path) => this.allPaths.Remove(path);

      /// <summary>
      /// Leaves a range alone only when it lives in the current buffer, because there it may still
      /// be copied forward or drawn.
      /// </summary>
      public void OnRecycled(Pathway3DGradient path)
      {
        if (path.Buffer.IsInUse && path.Buffer.BufferIndex == this.currentBufferIndex)
          return;
        path.Buffer.IsInUse = false;
      }

      private Pathway3DGradient CreatePath() => new Pathway3DGradient(this.ID);

      /// <summary>
      /// Must be called between Clear and OnContentComplete. A new path is only queued here; it
      /// gets its vertices and its link to the part later, in SetPoints. The key needs at least two
      /// points in the part.
      /// </summary>
      public Pathway3DGradient GetOrCreate(GeoShape.Part path)
      {
        Pathway3DGradient pathway3Dgradient = path.Path3D as Pathway3DGradient;
        if (pathway3Dgradient != null && !pathway3Dgradient.IsDirty)
        {
          ++this.reusedCount;
        }
        else
        {
          ++this.rebuiltCount;
          pathway3Dgradient = this.CreatePath();
          string str = path.Points[0].BaseUnitsLtLg + "::" + (object) path.Points[1].BaseUnitsLtLg + "::" + (object) path.Points.Length;
          if (this.pathsByKey.ContainsKey(str))
            ++this.sharedCount;
          else
            this.pathsByKey.Add(str, pathway3Dgradient);
          pathway3Dgradient.Path = path;
        }
        this.CurrentPaths.Add(pathway3Dgradient);
        return pathway3Dgradient;
      }

      /// <summary>
      /// Walks CurrentPaths in order so that reused ranges sitting back to back in the previous
      /// buffer are copied as one block. A run is flushed when the next range does not begin where
      /// the last one ended, and also before any path is rebuilt, so the copied and rebuilt
      /// vertices land in the same order as the paths.
      /// </summary>
      public void OnContentComplete()
      {
        List<Pathway3DGradient> run = new List<Pathway3DGradient>();
        int copiedCount = 0;
        int freedCount = 0;
        int runCount = 0;
        int rebuildCount = 0;
        int movedCount = 0;
        int keptCount = 0;
        ushort nextStart = 0;
        foreach (Pathway3DGradient currentPath in this.CurrentPaths)
        {
          if (currentPath.Buffer.IsInUse)
          {
            if (run.Count > 0 && (int) currentPath.Buffer.StartIndex != (int) nextStart)
            {
              copiedCount += this.CopyRun(run);
              ++runCount;
            }
            ++movedCount;
            run.Add(currentPath);
            currentPath.Buffer.BufferIndex = this.currentBufferIndex;
            nextStart = currentPath.Buffer.NextStartIndex;
          }
          else
          {
            if (run.Count > 0)
            {
              copiedCount += this.CopyRun(run);
              ++runCount;
            }
            ++rebuildCount;
            GeoShape.Part part = currentPath.Path;
            List<Vector3> pathPoints = this.BuildPoints(part, this.KeepLongSegments);
            currentPath.SetPoints(part, pathPoints);
            currentPath.Buffer.BufferIndex = this.currentBufferIndex;
            pathPoints.Clear();
            ++runCount;
          }
        }
        if (run.Count > 0)
        {
          copiedCount += this.CopyRun(run);
          ++runCount;
        }
        // Paths from the previous frame that were not carried into the current buffer lose their
        // ranges here; those that were carried over keep them.
        foreach (Pathway3DGradient pathway3Dgradient in this.previousPaths)
        {
          if (pathway3Dgradient.Buffer.BufferIndex != this.currentBufferIndex)
          {
            ++freedCount;
            pathway3Dgradient.Buffer.IsInUse = false;
          }
          else
            ++keptCount;
        }
        this.previousPaths.Clear();
        // Makes the next Render upload the newly filled buffer.
        this.bufferDirty = true;
      }

      private int CopyRun(List<Pathway3DGradient> paths)
      {
        if (paths.Count <= 0)
          return 0;
        Pathway3DGradient path = paths[0];
        // The length spans from the first range's start to the last range's end. For example,
        // starts of 100 and 140 with a last count of 20 give 140 − 100 + 20 = 60 vertices.
        int startPos = this.BuffMgr.CopyFromPrevBuffer(path.Buffer.StartIndex, (ushort) (paths[paths.Count - 1].Buffer.StartIndex - path.Buffer.StartIndex + paths[paths.Count - 1].Buffer.Count));
        // A non-zero return value is added to every StartIndex in the run; zero leaves the indices
        // as they were.
        if (startPos != 0)
        {
          foreach (Pathway3DGradient pathway3Dgradient in paths)
          {
            int startIndex = (int) pathway3Dgradient.Buffer.StartIndex + startPos;
            pathway3Dgradient.Buffer.StartIndex = (ushort) startIndex;
          }
        }
        // Returns one less than the run's length, and empties the list so the caller can start a
        // new run with it.
        int count = paths.Count - 1;
        paths.Clear();
        return count;
      }

      /// <summary>
      /// Returns the batch's own points list, cleared at the start of each call, so the result must
      /// be consumed before the next call. OnContentComplete clears it after SetPoints.
      /// </summary>
      private List<Vector3> BuildPoints(GeoShape.Part path, bool keepLongSegments)
      {
        Terrain3D instance = Terrain3D.Instance;
        this.points.Clear();
        // If set, every part point is projected as it is; otherwise long segments are split into
        // intermediate points so the line follows the ground between distant vertices.
        if (keepLongSegments)
        {
          foreach (Coordinate point in path.Points)
            this.points.Add(instance.GetPos3D_Ground(point));
        }
        else
        {
          Coordinate start = path.Points[0];
          this.points.Add(instance.GetPos3D_Ground(start));
          for (int index = 1; index < path.Points.Length; ++index)
          {
            Coordinate end = path.Points[index];
            this.AddSegment(start, end);
            start = end;
          }
        }
        return this.points;
      }

      private void AddSegment(Coordinate start, Coordinate end)
      {
        Terrain3D instance = Terrain3D.Instance;
        int latDelta = end.Latitude.BaseUnits - start.Latitude.BaseUnits;
        int lonDelta = end.Longitude.BaseUnits - start.Longitude.BaseUnits;
        int maxDelta = Math.Max(Math.Abs(latDelta), Math.Abs(lonDelta));
        // For example, a latitude delta of 50000 and a longitude delta of −10000 give maxDelta
        // 50000 and 3 steps, with steps of 16666 and −3333. That adds two intermediate points,
        // then the end point. Deltas below 32768 add only the end point.
        if (maxDelta >= 32768)
        {
          int steps = maxDelta / 16384;
          int latStep = latDelta / steps;
          int lonStep = lonDelta / steps;
          Coordinate point = start;
          for (int index = 0; index < steps - 1; ++index)
          {
            point.Latitude.BaseUnits += latStep;
            point.Longitude.BaseUnits += lonStep;
            this.points.Add(instance.GetPos3D_Ground(point));
          }
        }
        this.points.Add(instance.GetPos3D_Ground(end));
      }

      /// <summary>
      /// Forces every path this batch created to be rebuilt at its next GetOrCreate.
      /// </summary>
      public void SetAllDirty()
      {
        foreach (KeyValuePair<Pathway3DGradient, bool> keyValuePair in this.allPaths)
          keyValuePair.Key.IsDirty = true;
      }

      public void Clear()
      {
        if (this.CurrentPaths.Count <= 0)
          return;
        List<Pathway3DGradient> currentPaths = this.CurrentPaths;
        // The two lists are swapped rather than reallocated: the old current list becomes
        // previousPaths, which OnContentComplete later checks for ranges to free. When nothing was
        // queued, the buffers are not swapped at all.
        this.CurrentPaths = this.previousPaths;
        this.previousPaths = currentPaths;
        this.currentBufferIndex = this.BuffMgr.SwapBuffers();
        this.CurrentPaths.Clear();
      }

      public void Dispose()
      {
        this.Clear();
        this.BuffMgr.Dispose();
        OGL.DeleteBuffer(ref this.elementBufferId);
        // The keys are copied before the set is cleared, because each path's Dispose calls
        // OnDisposed, which would otherwise change the dictionary while it is being enumerated.
        List<Pathway3DGradient> list = new List<Pathway3DGradient>((IEnumerable<Pathway3DGradient>) this.allPaths.Keys);
        this.allPaths.Clear();
        foreach (Pathway3DGradient pathway3Dgradient in list)
          pathway3Dgradient.Dispose();
      }

      /// <summary>
      /// Only sMvpLocation is reset because it serves as the "uniforms not yet looked up" flag; the
      /// next Render or SetupForRender queries all locations again.
      /// </summary>
      public static void OnDisposeAll()
      {
        OGL.DeleteShader(ref Pathway3DGradient.Batch.Shader);
        Pathway3DGradient.Batch.sMvpLocation = -1;
      }

      private void InitShader()
      {
        int id = Pathway3DGradient.Batch.Shader.Id;
        Pathway3DGradient.Batch.sMvpLocation = OGL.GetUniformLocation(id, "MVP");
        Pathway3DGradient.Batch.sCamLocation = OGL.GetUniformLocation(id, "CamPosWorld");
        // The CamForward uniform's location is stored in sSunLocation, and the Bias uniform's
        // location in sLineParamsLocation.
        Pathway3DGradient.Batch.sSunLocation = OGL.GetUniformLocation(id, "CamForward");
        Pathway3DGradient.Batch.sColorLocation = OGL.GetUniformLocation(id, "LineColor");
        Pathway3DGradient.Batch.sNearColorLocation = OGL.GetUniformLocation(id, "NearColor");
        Pathway3DGradient.Batch.sColorFadeLocation = OGL.GetUniformLocation(id, "ColorFadeDist");
        Pathway3DGradient.Batch.sLineParamsLocation = OGL.GetUniformLocation(id, "Bias");
        Pathway3DGradient.Batch.sFadeOutLocation = OGL.GetUniformLocation(id, "Fadeout");
      }

      public void Initialize()
      {
        this.CheckError(20);
        if (Pathway3DGradient.Batch.sMvpLocation == -1)
          this.InitShader();
        this.Trace("Initialize", new object[0]);
      }

      public void SetupForRender(Matrix4 mvp, Vector3 camLoc, Vector2 fadeOut)
      {
        Vector3 vector3 = Vector3.UnitY;
        if (Pathway3DGradient.Batch.sMvpLocation == -1)
          this.InitShader();
        GL.UseProgram(Pathway3DGradient.Batch.Shader.Id);
        this.Trace("UseShader", (object) Pathway3DGradient.Batch.Shader);
        // The fade distances are clamped only when X exceeds the maximum, and Y is then set 20%
        // past it. After scaling by 0.1, X is reset to 95% of Y. For example, (5000, 6000) with a
        // maximum of 3000 becomes (3000, 3600), then (300, 360), then X = 342.
        if ((double) fadeOut.X > (double) Renderer3D.Content.PathFadeDistMax)
        {
          fadeOut.X = Renderer3D.Content.PathFadeDistMax;
          fadeOut.Y = Renderer3D.Content.PathFadeDistMax * 1.2f;
        }
        fadeOut *= 0.1f;
        fadeOut.X = 0.95f * fadeOut.Y;
        OGL.Uniform2(Pathway3DGradient.Batch.sFadeOutLocation, fadeOut);
        OGL.Uniform2(Pathway3DGradient.Batch.sColorFadeLocation, this.ColorFadeDist);
        this.Trace("SetUniform viewLoc", (object) Pathway3DGradient.Batch.sFadeOutLocation);
        OGL.EnableBlend();
        this.Trace("EnableBlend()", new object[0]);
        OGL.UniformMatrix4(Pathway3DGradient.Batch.sMvpLocation, false, ref mvp);
        OGL.Uniform3(Pathway3DGradient.Batch.sCamLocation, ref camLoc);
        this.Trace("SetUniform sun3Loc", new object[0]);
        // The Z entries of the matrix's first and third rows form a horizontal direction, with y
        // forced to zero, before normalising.
        vector3 = new Vector3(mvp.Row0.Z, 0.0f, mvp.Row2.Z);
        vector3.Normalize();
        OGL.Uniform3(Pathway3DGradient.Batch.sSunLocation, ref vector3);
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, this.elementBufferId);
      }

      /// <summary>
      /// Undoes the blending that SetupForRender enabled and makes the terrain shader active again.
      /// </summary>
      public void Cleanup()
      {
        OGL.DisableBlend();
        GL.UseProgram(Terrain3D.TerrainShader.Id);
      }

      private void Trace(string message, params object[] args)
      {
        if (!this.VerboseLogging)
          return;
        Log.Info(message, args);
      }

      /// <summary>
      /// Adds 200 so errors from this batch get their own code range, for example 5 becomes 205.
      /// </summary>
      private bool CheckError(int code) => Renderer3D.WarnError(code + 200);

      public void Render()
      {
        this.CheckError(0);
        if (Pathway3DGradient.Batch.sMvpLocation == -1)
          this.Initialize();
        this.CheckError(1);
        GL.BindBuffer(BufferTarget.ArrayBuffer, this.BuffMgr.BufferID);
        this.CheckError(11);
        GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, 12, IntPtr.Zero);
        this.CheckError(12);
        GL.EnableVertexAttribArray(0);
        this.CheckError(2);
        // Uploads only once after each OnContentComplete, so frames that only redraw reuse the
        // data already on the GPU.
        if (this.bufferDirty)
        {
          this.bufferDirty = false;
          this.BuffMgr.UpdateBuffer();
          this.CheckError(3);
        }
        // Starts at −1 so the first path always sets the width. After that, glLineWidth is called
        // only when the width changes, and the last width carries over from the outline pass into
        // the main pass.
        float currentWidth = -1f;
        if (this.UsesOutlines)
        {
          OGL.Uniform3(Pathway3DGradient.Batch.sColorLocation, ref this.BorderColor);
          OGL.Uniform3(Pathway3DGradient.Batch.sNearColorLocation, ref this.NearBorderColor);
          OGL.Uniform2(Pathway3DGradient.Batch.sLineParamsLocation, new Vector2(1f, 0.05f));
          foreach (Pathway3DGradient currentPath in this.CurrentPaths)
          {
            if ((double) currentWidth != (double) currentPath.OutlineThickness)
            {
              currentWidth = currentPath.OutlineThickness;
              GL.LineWidth(currentWidth);
            }
            GL.DrawArrays(PrimitiveType.LineStrip, (int) currentPath.Buffer.StartIndex, (int) currentPath.Buffer.Count);
            this.CheckError(5);
          }
        }
        // The main pass is drawn after the outlines so the coloured line sits on top of its
        // border, using the same vertex ranges with different Bias and colour uniforms.
        OGL.Uniform2(Pathway3DGradient.Batch.sLineParamsLocation, new Vector2(3f, 0.07f));
        OGL.Uniform3(Pathway3DGradient.Batch.sColorLocation, ref this.Color);
        OGL.Uniform3(Pathway3DGradient.Batch.sNearColorLocation, ref this.NearColor);
        foreach (Pathway3DGradient currentPath in this.CurrentPaths)
        {
          if ((double) currentWidth != (double) currentPath.LineThickness)
          {
            currentWidth = currentPath.LineThickness;
            GL.LineWidth(currentWidth);
          }
          GL.DrawArrays(PrimitiveType.LineStrip, (int) currentPath.Buffer.StartIndex, (int) currentPath.Buffer.Count);
          this.CheckError(5);
        }
      }

      /// <summary>
      /// Every location starts at −1. Since Render and SetupForRender check only sMvpLocation, the
      /// first call of either looks all of them up.
      /// </summary>
      static Batch()
      {
        Pathway3DGradient.Batch.sMvpLocation = -1;
        Pathway3DGradient.Batch.sCamLocation = -1;
        Pathway3DGradient.Batch.sSunLocation = -1;
        Pathway3DGradient.Batch.sColorLocation = -1;
        Pathway3DGradient.Batch.sNearColorLocation = -1;
        Pathway3DGradient.Batch.sColorFadeLocation = -1;
        Pathway3DGradient.Batch.sLineParamsLocation = -1;
        Pathway3DGradient.Batch.sFadeOutLocation = -1;
      }
    }
  }
}
