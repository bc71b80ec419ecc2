/*
 * Builds and draws a 3D ribbon for a flight plan route using OpenTK's OpenGL ES 2.0 bindings. One
 * shared Route3D owns fixed-size native memory and GL buffers. Configure turns the plan's
 * waypoints into groups of four mesh points (centre, right edge, left edge, drop foot) through
 * CalculatePoints and AddPoints, stores them in the vertices array and marks the buffers stale. On
 * the next render call, UpdateBuffers copies the vertices to native memory, builds index lists for
 * the two edge strips, the drop lines and the side walls, and uploads them. A frame calls
 * SetupForRender first, then the Render methods, then Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Rendering of the flight route
    /// </summary>
    public partial class Route3D
    {
        #region Static
        /// <summary>
        /// This counts route points, not mesh points: the buffers hold MeshPointsPerRoutePoint
        /// times this, so 2048 × 8 = 16384 vertices, and every vertex index still fits in a ushort.
        /// </summary>
        private const int MaxRoutePoints = 2048;
        /// <summary>
        /// The single shared route. GetOrCreateInstance returns it, and Dispose and OnDisposeAll
        /// clear it.
        /// </summary>
        private static Route3D instance = null;
        public static ShaderProgram Shader;
        private static int mvpUniform = -1;             // The id of the shader variable for the matrix that transforms from Mercator space to clip space
        private static int cameraLocationUniform = -1;  // The id of the shader variable for the world-space location of the camera (for fog computations)
        private static int viewDirectionUniform = -1;   // The id of the shader variable for the horizontal view direction
        private static int colorUniform = -1;           // The id of the shader variable for the color
        private static int distanceUniform = -1;        // The id of the shader variable for the distance parameters
        private static int fadeOutUniform = -1;         // The id of the shader variable for the 2D low-opacity gradient for fading the starting portion of the route [0] and its ending [1]
        #endregion

        // === Per-instance ==================
        private bool hasMesh; // Whether this instance contains valid mesh data (= copies of Point3Ds in this.plan)
        /// <summary>
        /// This stays a multiple of four, because AddPoints adds either four points or none and the
        /// 16384-point cap is itself divisible by four.
        /// </summary>
        private int pointCount = 0; // Number of mesh points in this route
        private Vertex[] vertices; // Copy of the dynamic locations of points of the flight route, in World-Scale 3D space
        private IntPtr vertexMemory;
        private int vertexBuffer = -1;

        private int vertexBufferSize; // Size (in bytes) of vertex buffer
        private int vertexMemorySize; // Size (in bytes) of memory for the vertex buffer
        /// <summary>
        /// One index per group of four mesh points, so this is also the group count and the vertex
        /// count of each edge line strip.
        /// </summary>
        private int lineIndexCount; // Number of indices needed for the current length of the Route meshes
        private int indexMemorySize; // Size (in bytes) of memory for the indices buffer
        private IntPtr firstLineIndexMemory;
        private int firstLineIndexBuffer = -1;

        private IntPtr secondLineIndexMemory;
        private int secondLineIndexBuffer = -1;
        /// <summary>
        /// Two indices per group: the centre point and its foot.
        /// </summary>
        private int dropLineIndexCount;
        private int dropLineMemorySize;
        private IntPtr dropLineMemory;
        private int dropLineIndexBuffer = -1;
        /// <summary>
        /// Twelve indices per gap between consecutive groups: two walls of two triangles each.
        /// </summary>
        private int sideIndexCount;
        private ushort[] sideIndices;
        private IntPtr sideIndexMemory;
        private int sideIndexBuffer = -1;
        private int sideMemorySize;
        /// <summary>
        /// Twelve index slots for each group the buffers can hold; this bounds the side-wall loop
        /// in UpdateBuffers.
        /// </summary>
        private int sideIndexCapacity;

        public FlightPlan Plan;
        public readonly int MaxPoints;

        /// <summary>
        /// Configure sets this before it calls CalculatePoints, which reads it to choose terrain
        /// elevation and zero width.
        /// </summary>
        private bool noAltitudes;  // If true, disable rendering and terrain-conformance since the Route doesn't contain valid information about this
        public bool IsValid;

        private const int BytesPerFloat = 4;
        /// <summary>
        /// A waypoint with procedural route lines can add two groups per line, so each route point
        /// is given room for eight mesh points, which is two groups.
        /// </summary>
        private const int MeshPointsPerRoutePoint = 8;

        public Altitude IndicatedAltOffset = Altitude.Zero;
        /// <summary>
        /// Configure clears this, and nothing in this class sets it back to true.
        /// </summary>
        public bool IsDirty = true;

        public Vector4 Color = OGL.SetColor4(1f, 0f, 1f, 1f);
        public Vector4 BorderColor = OGL.SetColor4(0.1f, 0.1f, 0.1f, 1f);
        public Vector4 LegColor = OGL.SetColor4(0.9f, 0.7f, 0.9f, 1f);
        public Vector4 SideColor = OGL.SetColor4(0.01f, 0.01f, 0.01f, 0.2f);

        #region Render parameters

        public static float BaseLineThickness = 2f; // Thickness of the primary mesh
        public static float LineThickness = 2f;
        public static float BaseOutlineThickness = 0f; // Thickness of the outline under the mesh
        public static float OutlineThickness = 0f;

        /// <summary>
        /// The shader is created before the instance because CreateBuffers calls InitUniforms,
        /// which reads Shader.Id.
        /// </summary>
        private static Route3D GetOrCreateInstance()
        {
            if (instance != null)
                return instance;

            ShaderProgram.GetOrCreate("RouteV", ref Shader);
            instance = new Route3D(MaxRoutePoints);
            instance.CreateBuffers();
            return instance;
        }

        /// <summary>
        /// Returns the shared route and, on every call, resets its colors and the base thicknesses
        /// from the renderer's SizeFactor. For example, a SizeFactor of 1 gives a line width of 2.5
        /// and an outline width of 4.5.
        /// </summary>
        public static Route3D GetOrCreate()
        {
            Route3D route = GetOrCreateInstance();
            Vector4 color = OGL.SetColor4(1f, 0.42f, 1f, 1f);
            Vector4 borderColor = OGL.SetColor4(0.42f, 0f, 0.42f, 1f);
            float d = 2f;

            float inv0 = Renderer3D.Instance.SizeFactor;
            // At a SizeFactor of 0.69 or less the outline becomes strongly negative (0.6 gives 1.5
            // − 999 = −997.5). RenderLines skips the outline pass whenever BaseOutlineThickness is
            // not positive.
            if (inv0 <= 0.69f)
                d = -999;

            route.Color = color;

            float width = 2.50f * inv0;

            BaseLineThickness = width;
            BaseOutlineThickness = width + d;
            route.BorderColor = borderColor;
            return route;
        }

        #endregion

        /// <summary>
        /// The constructor is private, so instances come only through GetOrCreateInstance, which
        /// also allocates the vertices array that Configure writes into.
        /// </summary>
        private Route3D(int maxPts)
        {
            MaxPoints = maxPts;
        }

        #region Configure
        /// <summary>
        /// Rebuilds the mesh from a flight plan. Only the CPU-side vertices and counts change here;
        /// the GL upload waits until UpdateBuffers sees buffersStale.
        /// </summary>
        public void Configure(FlightPlan fp, Altitude indicatedAltOffset)
        {
            IndicatedAltOffset = indicatedAltOffset;

            // This must come before CalculatePoints, which uses noAltitudes for the half width and
            // for terrain-following altitude.
            noAltitudes = fp.Route.Count == 0 || fp.Route[0]._TargetAltitudeSet.IsNull;

            List<OpenTK.Vector3> points = CalculatePoints(fp);
            int k;

            // A plan with fewer than two waypoints is still configured; IsValid only reports the
            // result to callers.
            IsValid = fp.Route.Count >= 2;
            // Drop the points that don't fit in our buffers
            int maxMeshPoints = MeshPointsPerRoutePoint * MaxPoints;
            // k is the excess over 8 × MaxPoints = 16384 mesh points. The surplus tail is cut so
            // that the writes into vertices below stay in range.
            k = points.Count - maxMeshPoints;
            if (k > 0)
            {
                Log.WarnLimited("Vision System: Attempt to configure more route points than supported by our buffers ({0})", points.Count);
                points.RemoveRange(maxMeshPoints, k);
            }

            IsDirty = false;

            Plan = fp;
            hasMesh = true;
            buffersStale = true;
            pointCount = points.Count;

            // 3 floats per point: x, y, z
            vertexBufferSize = (3 * 4) * pointCount;

            // For example, 12 mesh points give 3 groups: 3 indices per edge strip, 6 drop-line
            // indices and 12 × 2 = 24 side indices.
            lineIndexCount = pointCount / 4;
            dropLineIndexCount = lineIndexCount * 2;
            sideIndexCount = 12 * (lineIndexCount - 1);
            sideMemorySize = 2 * sideIndexCount;

            //---- Points

            int ptIdx = 0;
            _ = Terrain3D.Instance;

            Vertex vrt;
            foreach (OpenTK.Vector3 pt3D in points)
            {
                vrt = new Vertex(pt3D);
                // The shift applies to every vertex, including the edges and the drop feet, after
                // CalculatePoints has made its corner adjustments.
                vrt.VertexPos.Y -= Terrain3D.YScale * 250f; // Ensures the mesh isn't completely flat on terrain
                vertices[ptIdx++] = vrt;
            }
        }
        #endregion

        /// <summary>
        /// Frees the GL buffers and native memory. Clearing the static instance makes the next
        /// GetOrCreate build a fresh route with new buffers.
        /// </summary>
        public void Dispose()
        {
            if (this == instance)
                instance = null;

            OGL.DeleteBuffer(ref vertexBuffer);
            OGL.ReleaseMemory(vertexMemorySize, ref vertexMemory);

            OGL.DeleteBuffer(ref firstLineIndexBuffer);
            OGL.ReleaseMemory(indexMemorySize, ref firstLineIndexMemory);

            OGL.DeleteBuffer(ref secondLineIndexBuffer);
            OGL.ReleaseMemory(indexMemorySize, ref secondLineIndexMemory);

            OGL.DeleteBuffer(ref dropLineIndexBuffer);
            OGL.ReleaseMemory(dropLineMemorySize, ref dropLineMemory);

            OGL.DeleteBuffer(ref sideIndexBuffer);
            OGL.ReleaseMemory(indexMemorySize, ref sideIndexMemory);
        }

        /// <summary>
        /// Deletes the shared shader and resets mvpUniform to -1. That makes CreateBuffers or
        /// UpdateBuffers look up every uniform location again.
        /// </summary>
        public static void OnDisposeAll()
        {
            instance = null;
            OGL.DeleteShader(ref Shader);
            mvpUniform = -1;
        }

        #region Buffers

        /// <summary>
        /// Configure sets this, and UpdateBuffers clears it before uploading.
        /// </summary>
        private bool buffersStale; // Whether the mesh changed since it was last uploaded

        /// <summary>
        /// Allocates memory and GL buffers sized for MaxPoints route points: the vertices, the two
        /// edge line strips, the drop lines and the side triangles.
        /// </summary>
        private void CreateBuffers()
        {
            // With 2048 route points this gives 16384 vertices, 4096 groups and 196608 bytes of
            // vertex memory.
            int maxMeshPoints = MeshPointsPerRoutePoint * MaxPoints;
            int maxGroups = maxMeshPoints / 4;

            vertices = new Vertex[maxMeshPoints];
            vertexMemorySize = Vertex.Stride * maxMeshPoints;
            OGL.AllocateMemory("route3d vertices", vertexMemorySize, ref vertexMemory);
            OGL.GenBuffers("route3d vertices", 1, out vertexBuffer);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
            GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)vertexMemorySize, vertexMemory, BufferUsageHint.DynamicDraw);

            // One size serves the line and side index blocks, so that Dispose releases them alike.
            sideIndexCapacity = 12 * maxGroups;
            sideIndices = new ushort[sideIndexCapacity];
            // That is 12 × 4096 indices × 2 bytes = 98304 bytes. The line strips need only one
            // ushort per group but use the same size. Drop lines take 2 × 2 × 4096 = 16384 bytes.
            indexMemorySize = 2 * sideIndexCapacity;
            dropLineMemorySize = 2 * 2 * maxGroups;

            CreateIndexBuffer("route3d line 1", indexMemorySize, ref firstLineIndexMemory, out firstLineIndexBuffer);
            CreateIndexBuffer("route3d line 2", indexMemorySize, ref secondLineIndexMemory, out secondLineIndexBuffer);
            CreateIndexBuffer("route3d drop lines", dropLineMemorySize, ref dropLineMemory, out dropLineIndexBuffer);
            CreateIndexBuffer("route3d sides", indexMemorySize, ref sideIndexMemory, out sideIndexBuffer);

            // Uniform ids are static, so only the first instance created after startup or after
            // OnDisposeAll queries them.
            if (mvpUniform == -1)
            {
                InitUniforms();
            }
        }

        /// <summary>
        /// Allocates native memory and a GL element buffer of the same size, filled from that
        /// memory. Later uploads overwrite its prefix with BufferSubData.
        /// </summary>
        private static void CreateIndexBuffer(string reason, int byteSize, ref IntPtr memory, out int buffer)
        {
            OGL.AllocateMemory(reason, byteSize, ref memory);
            OGL.GenBuffers(reason, 1, out buffer);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, buffer);
            GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)byteSize, memory, BufferUsageHint.DynamicDraw);
        }

        /// <summary>
        /// Binds the vertex buffer for drawing and, after a Configure, uploads the new mesh and its
        /// indices. Mesh points come in groups of four: centre, right edge, left edge, drop foot.
        /// </summary>
        private unsafe void UpdateBuffers()
        {
            // Repeats the lazy lookup so that uniform ids exist whenever drawing starts.
            if (mvpUniform == -1)
            {
                InitUniforms();
            }

            // The vertex binding and the layout of attribute 0 are set on every call, stale or
            // not, because the draw calls that follow depend on them.
            GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
            GL.EnableVertexAttribArray(0);

            // The upload runs once per Configure; later frames reuse the GPU copy.
            if (!buffersStale)
                return;
            buffersStale = false;

            // Copies the Vertex structs into native memory as raw values, which relies on each
            // Vertex occupying exactly Stride (12) bytes. Only the first pointCount are sent.
            Vertex* dst = (Vertex*)vertexMemory;
            for (int i = 0; i < pointCount; i++)
                dst[i] = vertices[i];
            GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, (IntPtr)vertexBufferSize, vertexMemory);

            ushort* right = (ushort*)firstLineIndexMemory;
            ushort* left = (ushort*)secondLineIndexMemory;
            ushort* drop = (ushort*)dropLineMemory;
            // For group s, the right strip gets vertex 4s+1, the left strip gets 4s+2, and the
            // drop lines get the pair 4s (centre) and 4s+3 (foot). With 3 groups: right 1,5,9;
            // left 2,6,10; drop 0,3,4,7,8,11.
            for (int segment = 0; segment < lineIndexCount; segment++)
            {
                int firstVertex = 4 * segment;
                right[segment] = (ushort)(firstVertex + 1);
                left[segment] = (ushort)(firstVertex + 2);
                drop[2 * segment] = (ushort)firstVertex;
                drop[2 * segment + 1] = (ushort)(firstVertex + 3);
            }

            // Each segment gets two walls, from the right and the left edge down to the drop feet.
            int k = 0;
            // For groups s and s+1 and edge e (1 = right, 2 = left), the triangles are (4s+e,
            // 4s+4+e, 4s+7) and (4s+e, 4s+7, 4s+3), spanning the edge segment and the feet below
            // it. The capacity test keeps writes inside sideIndices.
            for (int segment = 0; segment < lineIndexCount - 1 && k + 12 <= sideIndexCapacity; segment++)
            {
                int firstVertex = 4 * segment, nextVertex = firstVertex + 4;
                for (int edge = 1; edge <= 2; edge++)
                {
                    sideIndices[k++] = (ushort)(firstVertex + edge);
                    sideIndices[k++] = (ushort)(nextVertex + edge);
                    sideIndices[k++] = (ushort)(nextVertex + 3);
                    sideIndices[k++] = (ushort)(firstVertex + edge);
                    sideIndices[k++] = (ushort)(nextVertex + 3);
                    sideIndices[k++] = (ushort)(firstVertex + 3);
                }
            }
            ushort* side = (ushort*)sideIndexMemory;
            for (int i = 0; i < k; i++)
                side[i] = sideIndices[i];

            // Byte counts are index counts times two, since each index is a ushort.
            int lineBytes = 2 * lineIndexCount;
            UploadIndices(firstLineIndexBuffer, lineBytes, firstLineIndexMemory);
            UploadIndices(secondLineIndexBuffer, lineBytes, secondLineIndexMemory);
            UploadIndices(dropLineIndexBuffer, 2 * dropLineIndexCount, dropLineMemory);
            UploadIndices(sideIndexBuffer, 2 * k, sideIndexMemory);
        }

        /// <summary>
        /// Writes the first byteCount bytes into an existing element buffer, and does nothing for a
        /// size of zero or less, as happens when there are no groups.
        /// </summary>
        private static void UploadIndices(int buffer, int byteCount, IntPtr memory)
        {
            if (byteCount <= 0)
                return;
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, buffer);
            GL.BufferSubData(BufferTarget.ElementArrayBuffer, IntPtr.Zero, (IntPtr)byteCount, memory);
        }

        #endregion

        #region Render

        /// <summary>
        /// Looks up the six uniform locations in the current Shader, so the shader must exist
        /// before this runs.
        /// </summary>
        private void InitUniforms()
        {
            mvpUniform = OGL.GetUniformLocation(Shader.Id, "MVP");
            cameraLocationUniform = OGL.GetUniformLocation(Shader.Id, "CameraLocation");
            viewDirectionUniform = OGL.GetUniformLocation(Shader.Id, "ThicknessFactor");
            colorUniform = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(128862));
            distanceUniform = OGL.GetUniformLocation(Shader.Id, "Distance");
            fadeOutUniform = OGL.GetUniformLocation(Shader.Id, "FadeOut");
        }

        /// <summary>
        /// This must run before the Render methods: it activates the route shader and sets the
        /// thickness, fade, MVP, camera and view-direction values they share. Each Render method
        /// sets its own color and distance uniforms.
        /// </summary>
        public static void SetupForRender(Matrix4 mvp, Vector3 camLoc, Vector2 fadeOut, float thicknessFactor)
        {
            Vector2 forw;

            float baseLineThickness = thicknessFactor * BaseLineThickness;
            LineThickness = baseLineThickness;
            OutlineThickness = thicknessFactor * BaseOutlineThickness;

            // Thick lines are capped together. For example, a base outline of 4.5 with a factor of
            // 3 gives 13.5, which is clamped to an outline of 10 and a line of 6 instead of 3 ×
            // 2.5 = 7.5.
            if (OutlineThickness > 10)
            {
                OutlineThickness = 10f;
                LineThickness = 6f;
            }

            GL.UseProgram(Shader.Id);

            fadeOut *= 1.2f;
            OGL.Uniform2(fadeOutUniform, fadeOut); // Low value at start and end of route to avoid visual clutter at origin and destination
            OGL.EnableBlend();
            OGL.UniformMatrix4(mvpUniform, false, ref mvp);
            OGL.Uniform3(cameraLocationUniform, ref camLoc);
            // The Z entries of the first and third rows of mvp, normalized, form the horizontal
            // direction sent to the view-direction uniform.
            forw = new Vector2(mvp.Row0.Z, mvp.Row2.Z);
            forw.Normalize();
            OGL.Uniform2(viewDirectionUniform, forw);
        }

        /// <summary>
        /// The counterpart to SetupForRender: it turns blending off and switches back to the
        /// terrain shader.
        /// </summary>
        public static void Cleanup()
        {
            OGL.DisableBlend();
            GL.UseProgram(Terrain3D.TerrainShader.Id);
        }

        /// <summary>
        /// Uploads any pending mesh data, then draws the right and left edge strips. The optional
        /// wider outline pass is drawn first, so the colored line lies on top of it.
        /// </summary>
        public void RenderLines()
        {
            UpdateBuffers();

            // Without altitudes the route is placed at terrain elevation, so depth testing is
            // turned off for these draws and turned back on at the end.
            bool depthDisabled = noAltitudes;
            if (depthDisabled)
            {
                GL.Disable(OGL.EnableCap.DepthTest);
            }

            if (BaseOutlineThickness > 0f)
            {
                OGL.Uniform4(colorUniform, ref BorderColor);
                OGL.Uniform2(distanceUniform, new Vector2(1f, 0.002f));
                GL.LineWidth(OutlineThickness);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, firstLineIndexBuffer);
                GL.DrawElements(PrimitiveType.LineStrip, lineIndexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, secondLineIndexBuffer);
                GL.DrawElements(PrimitiveType.LineStrip, lineIndexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
            }

            OGL.Uniform2(distanceUniform, new Vector2(3.0f, 0.017f));
            OGL.Uniform4(colorUniform, ref Color);
            GL.LineWidth(LineThickness);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, firstLineIndexBuffer);
            GL.DrawElements(PrimitiveType.LineStrip, lineIndexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, secondLineIndexBuffer);
            GL.DrawElements(PrimitiveType.LineStrip, lineIndexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);

            if (depthDisabled)
            {
                GL.Enable(OGL.EnableCap.DepthTest);
            }
        }

        /// <summary>
        /// Draws one GL line per group, from the centre down to its foot. When areRailsShown is
        /// true it skips UpdateBuffers and relies on an earlier call in the same pass, such as
        /// RenderLines, to have bound and uploaded the buffers.
        /// </summary>
        public void RenderDropLines(bool areRailsShown)
        {
            if (!areRailsShown)
            {
                UpdateBuffers();
            }

            // Without altitudes each foot coincides with its centre, so there would be nothing
            // visible to draw.
            if (noAltitudes)
                return;

            if (Settings3D.Instance.ShowRouteDropLines == Settings3D.DropLinesMode.None)
                return;

            OGL.Uniform4(colorUniform, ref LegColor);
            GL.LineWidth(1.2f);
            OGL.Uniform2(distanceUniform, new Vector2(3.0f, 0.0f));
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, dropLineIndexBuffer);
            GL.DrawElements(PrimitiveType.Lines, dropLineIndexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
        }

        /// <summary>
        /// Does not call UpdateBuffers, so the vertex buffer must already be bound and uploaded by
        /// RenderLines or RenderDropLines. It draws only in Shadows mode.
        /// </summary>
        public void RenderSides()
        {
            if (noAltitudes)
                return;

            if (Settings3D.Instance.ShowRouteDropLines != Settings3D.DropLinesMode.Shadows)
                return;

            OGL.Uniform4(colorUniform, ref SideColor);
            OGL.Uniform2(distanceUniform, new Vector2(1.0f, -0.004f));
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, sideIndexBuffer);
            GL.DrawElements(PrimitiveType.Triangles, sideIndexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
        }
        #endregion

        #region Per-Frame Update

        #region Calculate points
        /// <summary>
        /// Walks the plan's waypoints and, through AddPoints, emits a group of four mesh points for
        /// each leg end, then adjusts edge points at corners. When a waypoint has procedural route
        /// lines, those lines replace the straight leg from it to the next waypoint.
        /// </summary>
        private List<Vector3> CalculatePoints(FlightPlan fp)
        {
            _ = Terrain3D.Instance;

            List<OpenTK.Vector3> wayPtMesh = new List<OpenTK.Vector3>();

            WaypointList wpos = fp.Route;
            bool is3D = true;
            bool isAfterActivation = false;
            wpos.RefreshRouteAndNotify(is3D, isAfterActivation);

            Waypoint prevWp = null;
            Coordinate delta = Coordinate.Null;
            Coordinate prevLoc = Coordinate.Null;
            // The half width comes from the cruise width setting. With no altitudes it is zero, so
            // both edges collapse onto the centre.
            float halfPathWidth = noAltitudes ? 0 : Settings3D.GetHalfWidthFt(Settings3D.Instance.RouteWidthCruise);

            foreach (Waypoint wp in fp.Route)
            {
                #region Per-waypoint
                if (prevWp != null)
                {
                    if (prevWp.RouteLines != null && prevWp.RouteLines.Count > 0)
                    {
                        #region Procedural
                        // Each route line adds up to two groups at its start: one oriented from
                        // the previous location, when that is valid, and one oriented along the
                        // line itself.
                        foreach (WaypointList.RouteLine routeLine in prevWp.RouteLines)
                        {
                            if (prevLoc.IsValid)
                            {
                                delta = routeLine.StartLocation - prevLoc;
                                AddPoints(routeLine.StartLocation, routeLine.StartAltitude, delta, wayPtMesh, halfPathWidth);
                            }

                            delta = routeLine.EndLocation - routeLine.StartLocation;
                            AddPoints(routeLine.StartLocation, routeLine.StartAltitude, delta, wayPtMesh, halfPathWidth);
                            prevLoc = routeLine.StartLocation;
                        }
                        #endregion
                    }
                    else
                    {
                        // Generate basic geometry between path legs
                        delta = wp.Location - prevWp.Location;
                        // The group is placed at the leg's end waypoint and oriented along the
                        // leg, so the first waypoint gets no group of its own here.
                        AddPoints(wp.Location, wp.ExpectedAltitude, delta, wayPtMesh, halfPathWidth);

                        prevLoc = wp.Location;
                    }
                }

                prevWp = wp;
                #endregion
            }
            // A closing group at the last waypoint reuses the direction of the final leg, so two
            // plain waypoints yield two groups (eight points) if both pass the length check in
            // AddPoints.
            if (prevWp != null)
            {
                AddPoints(prevWp.Location, prevWp.ExpectedAltitude, delta, wayPtMesh, halfPathWidth);
            }

            // iters is the group count minus two. The loop visits odd groups seg = 1, 3, … below
            // iters and reads groups seg, seg+1 and seg+2, so meshBufferIndex + 8 stays inside the
            // list. For example, 6 groups give iters = 4 and visit seg 1 and 3.
            int iters = wayPtMesh.Count / 4 - 2;
            if (iters > 0)
            {
                Vector3 prevPos = wayPtMesh[0];
                Vector3 prevSidePos = wayPtMesh[1];

                for (int seg = 1; seg < iters; seg += 2)
                {
                    int meshBufferIndex = seg * 4 + 1;

                    Vector3 pos = wayPtMesh[meshBufferIndex];
                    Vector3 sidePos = wayPtMesh[meshBufferIndex + 1];
                    Vector3 legDir = pos - prevPos;
                    Vector3 sideDir = sidePos - prevSidePos;

                    Vector3 pos2 = wayPtMesh[meshBufferIndex + 4];
                    Vector3 sidePos2 = wayPtMesh[meshBufferIndex + 5];
                    Vector3 plsHelp = pos2 - prevPos;
                    Vector3 sideHelp = sidePos2 - prevSidePos;
                    Vector3 other = wayPtMesh[meshBufferIndex + 8] - pos2;

                    other.NormalizeFast();
                    float lenForw = legDir.LengthFast;

                    // Since other is a unit vector, dot equals |legDir| · cos θ. The test passes
                    // unless the next leg turns back by more than about 134°, where cos θ < −0.7.
                    float dot = Vector3.Dot(legDir, other);
                    float lim = -0.7f * lenForw;
                    if (dot >= lim)
                    {
                        float len2 = plsHelp.LengthFast;
                        // If the shortcut from prevPos to pos2 is shorter than the leg to pos, the
                        // point is pulled back to that shorter length. Otherwise the same test
                        // runs on the second edge.
                        if (len2 < lenForw)
                        {
                            ExtendPoint(meshBufferIndex, prevPos, legDir, len2, wayPtMesh);
                        }
                        else
                        {
                            float lenR = sideDir.LengthFast;
                            float lenB = sideHelp.LengthFast;

                            if (lenB < lenR)
                            {
                                ExtendPoint(meshBufferIndex + 1, prevSidePos, sideDir, lenB, wayPtMesh);
                            }
                        }
                    }

                    prevPos = pos2;
                    prevSidePos = sidePos2;
                }
            }

            return wayPtMesh;
        }

        /// <summary>
        /// Places a point roughly addLen away from p along dir and writes it both to addPosIdx and
        /// to the matching slot of the next group, so the two groups share it. For example, p at
        /// the origin, dir (3,0,4) and addLen 2.5 give (1.5,0,2).
        /// </summary>
        private void ExtendPoint(int addPosIdx, Vector3 p, Vector3 dir, float addLen, System.Collections.Generic.List<OpenTK.Vector3> a)
        {
            dir.NormalizeFast();
            dir *= addLen;
            Vector3 vector = p + dir;
            a[addPosIdx] = vector;
            a[addPosIdx + 4] = vector;
        }

        /// <summary>
        /// Appends one group of four points for location b at altitude c, with e as the direction
        /// used to place the edges and g as the half width. Legs shorter than 400 base units add
        /// nothing, which keeps the list length a multiple of four.
        /// </summary>
        private void AddPoints(Coordinate b, Altitude c, Coordinate e, List<OpenTK.Vector3> f, float g)
        {
            // With no altitudes, c is replaced by the terrain elevation and the foot stays at the
            // centre point instead of being lowered.
            bool onTerrain = noAltitudes;

            if (onTerrain)
            {
                c = Terrain3D.GetElevation(b);
            }

            if (IndicatedAltOffset.Feet != 0)
            {
                c.Feet += IndicatedAltOffset.Feet;
            }

            float coordinateDelta_Longitude = -e.Longitude.BaseUnits;
            float coordinateDelta_Latitude = e.Latitude.BaseUnits;
            float lat_Lon_MagDelta = (float)Math.Sqrt((double)(coordinateDelta_Latitude * coordinateDelta_Latitude + coordinateDelta_Longitude * coordinateDelta_Longitude));

            if (lat_Lon_MagDelta < 400f)
            {
                return;
            }

            // Side direction
            float pullBackDirFactor = g / lat_Lon_MagDelta;
            // The offset is the direction rotated a quarter turn and scaled to length g. For
            // example, latitude 300 and negated longitude −400 give a magnitude of 500; with g =
            // 100 that yields a lat factor of 80 and a lon factor of 60, a vector of length 100.
            float sideDir_latFactor = -pullBackDirFactor * coordinateDelta_Longitude;
            float sideDir_lonFactor = pullBackDirFactor * coordinateDelta_Latitude;

            Vector3 point_abstract = Terrain3D.Instance.GetPos3D(b, c);
            f.Add(point_abstract);

            Vector3 testPoint = point_abstract;
            testPoint.X += sideDir_lonFactor; // Right street
            testPoint.Z += sideDir_latFactor; // Right street
            f.Add(testPoint);

            Vector3 point_mod2 = point_abstract;
            point_mod2.X -= sideDir_lonFactor; // Left street
            point_mod2.Z -= sideDir_latFactor; // Left street
            f.Add(point_mod2);

            // The foot is set to the fixed height YScale × −20000 rather than following the
            // centre.
            if (!onTerrain)
            {
                point_abstract.Y = Terrain3D.YScale * -20000.0f;
            }
            f.Add(point_abstract); // Middle street
        }
        #endregion
        #endregion

        #region Vertex Structure

        /// <summary>
        /// Sequential layout with 4-byte packing keeps each Vertex exactly three floats. This
        /// matches Stride, the attribute pointer and the raw pointer copy in UpdateBuffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            public OpenTK.Vector3 VertexPos;
            public const int Stride = 3 * 4; // 3 floats

            public Vertex(OpenTK.Vector3 pos)
            {
                VertexPos = pos;
            }

            public override string ToString()
            {
                return "[Vertex: 3DPoint=" + VertexPos + "]";
            }
        }
        #endregion
    }
}
