/*
 * Builds and draws airport runways as flat textured strips placed on the 3D terrain. GetOrCreate
 * takes an instance from a recycle queue, or makes a new one, and binds it to an airport and
 * runway; the first Render after that computes twelve vertices from the two runway ends and
 * uploads them. The shader, texture, uniform locations and index buffer are static and shared by
 * every runway. Calls for a frame go SetupForRender, then Render for each runway, then
 * CleanupRender. Recycle returns an instance to the queue, and OnDisposeAll frees queued instances
 * and the shared GL objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.ES20;
using lorriRo.Data;

namespace lorriRo.Vision3D
{
    public partial class Runway3D
    {
        /// <summary>
        /// Sequential layout with Pack 4 gives ten floats with no padding: 3+2+2+3 floats times 4
        /// bytes is 40, matching Stride. The attribute offsets 0, 12, 20 and 28 in Render and
        /// SetupForRender follow this field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            public const int Stride = 40;
            public Vector3 VertexPos;
            public Vector2 UV;
            public Vector2 SidewaysXZ;
            public Vector3 RunwayCenter;
            public Vertex(Vector3 pos, Vector2 sidwaysXZ, Vector3 runwayCenter, float u, float v, float vScale)
            {
                VertexPos = pos;
                // Only v is scaled, so the texture repeats along the runway's length while u stays
                // fixed across its width.
                UV = new Vector2(u, vScale * v);
                SidewaysXZ = sidwaysXZ;
                RunwayCenter = runwayCenter;
            }
            public override string ToString()
            {
                return "Position: " + VertexPos + " UV: " + UV + StringTable.Lookup(36248);
            }
        }
        public static ShaderProgram Shader;

        private static int UniformMVP = -1;
        private static int UniformEye = -1;
        private static iTexture Texture;

        private static int IndexBufferID = -1;
        private static int AttribLocationTerrainShaderSidewaysXZ = 0;
        private static ushort[] Indices;
        private static IntPtr PinnedIndices;
        private static int IndicesCount;

        private Vertex[] VertexData;
        private IntPtr pinned;
        public Airport.Header Airport;
        public AirportRunway Runway;
        public static int VertexCount = 12;
        private int BufferID = -1;
        private bool MustInitTexture = true;

        public static Runway3D GetOrCreate(Airport.Header apt, AirportRunway rw)
        {
            ShaderProgram.GetOrCreate("VS/runway.xml", ref Shader);
            
            // A recycled instance keeps its vertex array and GL buffer; Init sets the rebuild flag
            // so the next Render overwrites them with the new runway's geometry.
            var r = runwayQueue.Count > 0 ? runwayQueue.Dequeue() : new Runway3D();
            r.Init(apt, rw);
            return r;
        }
        private static Queue<Runway3D> runwayQueue = new Queue<Runway3D>();
        private Runway3D() { }
        private void Init(Airport.Header a, AirportRunway b)
        {
            MustInitTexture = true;
            this.Airport = a;
            Runway = b;
            // The texture is static and shared, so it is loaded only when missing or disposed.
            if (Texture == null || Texture.IsDisposed)
                Texture = Graphics2.Instance.GetOrLoadTexture("Terrain/RWY.jpg", false);
        }

        public void Recycle()
        {
            runwayQueue.Enqueue(this);
        }
        /// <summary>
        /// Frees this runway's vertex buffer; OnDisposeAll calls it for queued instances only.
        /// </summary>
        public void Dispose()
        {
            OGL.DeleteBuffer(ref BufferID);
            OGL.ReleaseMemory(IndicesCount, ref pinned);
        }
        public static void OnDisposeAll()
        {
            while (runwayQueue.Count > 0)
            {
                var r = runwayQueue.Dequeue();
                r.Dispose();
            }
            // Resetting the IDs and uniform locations to -1 makes SetupForRender rebuild the index
            // buffer and query the uniforms again.
            OGL.DeleteShader(ref Shader);
            OGL.DeleteBuffer(ref IndexBufferID);
            Texture = null;
            UniformMVP = -1;
            UniformEye = -1;
        }
        
        private void InitBuffers()
        {
            var apt = Runway.BaseEnd.Location;
            var end = Terrain3D.Instance.GetPos3D(apt, Altitude.FromFeet(Runway.BaseEnd.Elevation));
            var end2 = Terrain3D.Instance.GetPos3D(Runway.ReciprocalEnd.Location, Altitude.FromFeet(Runway.ReciprocalEnd.Elevation));
            
            // An end elevation of 0 is read as unknown, so that end takes the airport's elevation
            // scaled by YScale.
            if (Runway.BaseEnd.Elevation == 0)
                end.Y = Terrain3D.YScale * Airport.MoreInfo.Elevation;
            if (Runway.ReciprocalEnd.Elevation == 0)
                end2.Y = Terrain3D.YScale * Airport.MoreInfo.Elevation;

            var borderTexScaler = 1f;

            var midPoint = 0.5f * (end + end2);
            var dir = end2 - end;
            // Dropping Y keeps the width offset horizontal even when the two ends differ in
            // height.
            dir.Y = 0;

            var len = dir.Length / borderTexScaler;
            dir.Normalize();
            // Adding π/2 turns the heading a quarter turn, so (dx, dz) is a unit vector at right
            // angles to the runway in the XZ plane; for dir (0,0,1) the angle is π/2 and the
            // result is (1,0,0).
            var angle = Math.Atan2(dir.X, dir.Z) + Math.PI / 2;
            var dx = (float)Math.Sin(angle);
            var dz = (float)Math.Cos(angle);
            // Width is halved with an integer shift, so 150 ft gives 75 and 151 ft also gives 75,
            // set along the perpendicular.
            var halfWidth = 1 * borderTexScaler * (Runway.Width.Feet >> 1) * new Vector3(dx, 0, dz);
            var roadDir = halfWidth;
            roadDir.NormalizeFast();
            // The outer border edge lies 25 units beyond the paving edge on each side.
            var col3 = halfWidth + 25f * roadDir;
            var baseRight = end + halfWidth;
            var baseLeft = end - halfWidth;
            var recipRight = end2 + halfWidth;
            var recipLeft = end2 - halfWidth;
            var baseOuterRight = end + col3;
            var baseOuterLeft = end - col3;
            var recipOuterRight = end2 + col3;
            var recipOuterLeft = end2 - col3;
            var col2 = new Vector2(halfWidth.X, halfWidth.Z);
            var nCol2 = -col2;
            // Outer border vertices get a sideways value of 4.2 × 1.12 = 4.704 times the
            // half-width, which the shader receives as SidewaysXZ.
            var wCol2 = 1.12f * col2;
            var nWCol2 = -wCol2;
            // Example: a length of 3000 and width of 150 give 20, so v at the reciprocal end of
            // the paving is 0.25 × 20 = 5.
            var bTexHeight = len / Runway.Width.Feet;

            var borderScale = 4.2f;

            // Vertices come in three groups of four, paving, left border and right border, each
            // ordered as a reciprocal-end pair then a base-end pair, the order the index pattern
            // q, q+1, q+2 / q+2, q+1, q+3 expects.
            VertexData[0] = new Vertex(recipLeft, nCol2, midPoint, 0f, 0.25f, bTexHeight);
            VertexData[1] = new Vertex(recipRight, col2, midPoint, 0.25f, 0.25f, bTexHeight);
            VertexData[2] = new Vertex(baseLeft, nCol2, midPoint, 0f, 0, 1f);
            VertexData[3] = new Vertex(baseRight, col2, midPoint, 0.25f, 0, 1f);
            VertexData[4] = new Vertex(recipOuterLeft, borderScale * nWCol2, midPoint, 0.3f, 0.2f, 1f);
            VertexData[5] = new Vertex(recipLeft, nCol2, midPoint, 0.45f, 0.2f, 1f);
            VertexData[6] = new Vertex(baseOuterLeft, borderScale * nWCol2, midPoint, 0.3f, 0.05f, 1f);
            VertexData[7] = new Vertex(baseLeft, nCol2, midPoint, 0.45f, 0.05f, 1f);
            VertexData[8] = new Vertex(recipRight, col2, midPoint, 0.3f, 0.2f, 1f);
            VertexData[9] = new Vertex(recipOuterRight, borderScale * wCol2, midPoint, 0.45f, 0.2f, 1f);
            VertexData[10] = new Vertex(baseRight, col2, midPoint, 0.3f, 0.05f, 1f);
            VertexData[11] = new Vertex(baseOuterRight, borderScale * wCol2, midPoint, 0.45f, 0.05f, 1f);
        }

        /// <summary>
        /// Builds the index buffer shared by all runways: two triangles for each of the three
        /// four-vertex strips (paving, left border, right border).
        /// </summary>
        private static unsafe void InitIndexBuffer()
        {
            // 18 is three quads of six indices; the loop fills it exactly only while VertexCount
            // is 12.
            Indices = new ushort[18];
            int k = 0;
            for (ushort q = 0; q < VertexCount; q += 4)
            {
                Indices[k++] = q;
                Indices[k++] = (ushort)(q + 1);
                Indices[k++] = (ushort)(q + 2);
                Indices[k++] = (ushort)(q + 2);
                Indices[k++] = (ushort)(q + 1);
                Indices[k++] = (ushort)(q + 3);
            }
            IndicesCount = k;

            // Two bytes per ushort; the indices are copied into this unmanaged block, which is the
            // pointer passed to BufferData.
            OGL.AllocateMemory("runway indices", 2 * IndicesCount, ref PinnedIndices);
            ushort* dst = (ushort*)PinnedIndices;
            for (int i = 0; i < IndicesCount; i++)
                dst[i] = Indices[i];
            OGL.GenBuffers("runway indices", 1, out IndexBufferID);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, IndexBufferID);
            GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(2 * IndicesCount), PinnedIndices, BufferUsageHint.StaticDraw);
        }

        /// <summary>
        /// Draws this runway between SetupForRender and CleanupRender. The vertices are built and
        /// uploaded on the first draw after Init.
        /// </summary>
        public unsafe void Render()
        {
            if (MustInitTexture)
            {
                MustInitTexture = false;
                // The vertex array is made once per instance and reused after recycling.
                if (VertexData == null)
                    VertexData = new Vertex[VertexCount];
                InitBuffers();
                if (BufferID == -1)
                    OGL.GenBuffers("runway", 1, out BufferID);
                GL.BindBuffer(BufferTarget.ArrayBuffer, BufferID);
                // fixed keeps the managed array from moving while GL reads it.
                fixed (Vertex* pv = VertexData)
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(VertexCount * Vertex.Stride), (IntPtr)pv, BufferUsageHint.StaticDraw);
            }

            // Attribute pointers follow the bound array buffer, so they are set again per runway.
            GL.BindBuffer(BufferTarget.ArrayBuffer, BufferID);
            GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
            GL.VertexAttribPointer(1, 2, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, new IntPtr(12));
            GL.VertexAttribPointer(2, 2, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, new IntPtr(20));
            GL.VertexAttribPointer(3, 3, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, new IntPtr(28));
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, IndexBufferID);
            // IndicesCount is set in InitIndexBuffer, so SetupForRender must have run before the
            // first Render.
            GL.DrawElements(PrimitiveType.Triangles, IndicesCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
        }

        public static void SetupForRender(Matrix4 mvp, Vector3 camLoc)
        {
            // The shared index buffer is built lazily, including after OnDisposeAll reset its ID.
            if (IndexBufferID == -1)
                InitIndexBuffer();
            // Locations are looked up once and cached until OnDisposeAll resets them.
            if (UniformMVP == -1)
            {
                UniformMVP = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(128957));
                UniformEye = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(128902));
            }
            // A negative ID means the texture has not been uploaded yet.
            if (Texture.ID < 0)
                Texture.EnsureLoaded();
            GL.UseProgram(Shader.Id);

            // With the depth test off, runways draw over whatever already fills the frame at their
            // position.
            GL.Disable(OGL.EnableCap.DepthTest);
            OGL.UniformMatrix4(UniformMVP, false, ref mvp);
            OGL.Uniform3(UniformEye, ref camLoc);
            GL.BindTexture(TextureTarget.Texture2D, Texture.ID);
            // These pointers apply to whatever array buffer is bound now; Render sets them again
            // for each runway's own buffer.
            GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, 40, IntPtr.Zero);
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(1, 2, OGL.VertexAttribPointerType.Float, false, 40, new IntPtr(12));
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(2, 2, OGL.VertexAttribPointerType.Float, false, 40, new IntPtr(20));
            GL.EnableVertexAttribArray(2);
            GL.VertexAttribPointer(3, 3, OGL.VertexAttribPointerType.Float, false, 40, new IntPtr(28));
            GL.EnableVertexAttribArray(3);
        }
        public static void CleanupRender()
        {
            // Attribute 0 stays enabled here, and the terrain shader and depth test are restored
            // for the drawing that follows.
            GL.DisableVertexAttribArray(1);
            GL.DisableVertexAttribArray(2);
            GL.DisableVertexAttribArray(3);
            GL.UseProgram(Terrain3D.TerrainShader.Id);
            GL.Enable(OGL.EnableCap.DepthTest);
        }
    }
}
