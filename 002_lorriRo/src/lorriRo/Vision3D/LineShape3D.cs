/*
 * Draws outlined line strips in 3D from one shared GL vertex buffer, backed by an unmanaged pool
 * of up to 500 two-float vertices. Each shape holds its own 2D vertices and a list of ScaleColor
 * passes. On the first Render after Configure, a shape appends its vertices to the pool and
 * uploads that range. It then draws the same range once per pass, each with its own colour, width
 * and scale. A frame runs SetupForRender, which creates the buffer and uniform locations on first
 * use and binds the program and buffer, then Render on each shape, then Cleanup.
 */
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.ES20;
using System;
using System.Collections.Generic;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Sequential layout keeps the two floats packed, so the 8-byte Stride matches a Vector2 as
    /// written into the pool and sizes the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vertex
    {
        public Vector2 PositionXY;

        public const int Stride = sizeof(float) * 2;

        public Vertex(Vector2 posXY)
        {
            this.PositionXY = posXY;
        }

        public override string ToString()
        {
            return "<" + this.PositionXY + ">";
        }
    }

    public partial class LineShape3D
    {
        public Vector3 Position;
        public Vector2 PitchYaw;

        public Vector4 Color;
        public Vector4 ColorOutline;

        public Vector2[] _vertexData;//before being uploaded to GPU
        int _bufferFirstIdx;
        int _bufferVertexCount;

        public float LineWidth = 1.5f;
        public float OutlineWidth = 3;

        public bool IsDirty;
        public bool IsVisible = true;

        public static ShaderProgram Shader;

        static int _uPosition;
        static int _uPitchYaw;
        static int _uColor;
        static int _uScale;
        static int _uVPMatrix;
        public ScaleColor[] InstanceScaleColors;

        public object Tag;

        public float Lerp;
        bool _recalc;

        /// <summary>
        /// One draw pass of a shape: Scale multiplies the vertex positions (Y also by
        /// Terrain3D.YScale), Width times ThicknessFactor gives the GL line width, and Color goes
        /// to the colour uniform.
        /// </summary>
        public struct ScaleColor
        {
            public float Scale;
            public float Width;
            public Vector4 Color;

            public ScaleColor(float scale, float width, Vector4 color)
            {
                Scale = scale;
                Width = width;
                Color = OGL.SetColor4(color);
            }
        }

        /// <summary>
        /// The shader is static, so only the first constructed shape loads it by name; later shapes
        /// share it whatever name they pass.
        /// </summary>
        public LineShape3D(string shaderName)
        {
            if (Shader == null)
            {
                ShaderProgram.GetOrCreate(shaderName, ref Shader);
            }
        }

        /// <summary>
        /// Clearing _recalc makes the next Render append these vertices to the pool again; the
        /// earlier range is only reclaimed by ClearAll. Both arrays are kept by reference.
        /// </summary>
        public void Configure(Vector2[] vertPositions, ScaleColor[] instances)
        {
            _recalc = false;
            this._vertexData = vertPositions;
            this.InstanceScaleColors = instances;
        }

        /// <summary>
        /// Rewinds the pool so the next shapes are written from vertex 0, and empties the list of
        /// reusable shapes.
        /// </summary>
        public static void ClearAll()
        {
            _shapePoolCurrentPtr = _shapePoolMemory;
            _bufferCount = 0;
            InstancePool.Clear();
        }

        /// <summary>
        /// Resetting _uniformVP to -1 makes the next AllocateAndBindBuffers look the uniform
        /// locations up again for whatever shader is loaded then.
        /// </summary>
        public static void OnDisposeAll()
        {
            ClearAll();
            ref ShaderProgram shaderGL = ref Shader;
            OGL.DeleteShader(ref shaderGL);

            OGL.ReleaseMemory(_shapePoolMaxByteSize, ref _shapePoolMemory);
            _shapePoolCurrentPtr = 0;

            OGL.DeleteBuffer(ref _vertexBufferId);

            _uniformVP = -1;
        }

        static void AllocateAndBindBuffers()
        {
            // A non-zero pool address means the buffer and memory already exist. On that path
            // nothing is bound here, so callers rely on SetupForRender having bound the vertex
            // buffer.
            if (_shapePoolMemory != 0)
                return;

            OGL.GenBuffers("vertex buffer", 1, out _vertexBufferId);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBufferId);

            // 500 vertices at 8 bytes each gives a 4000-byte pool, and BufferData sizes the GL
            // buffer to match.
            _shapePoolMaxByteSize = MaxVertexCount * Vertex.Stride;
            OGL.AllocateMemory("line3d", _shapePoolMaxByteSize, ref _shapePoolMemory);
            GL.BufferData(BufferTarget.ArrayBuffer, (System.IntPtr)_shapePoolMaxByteSize, (System.IntPtr)_shapePoolMemory, BufferUsageHint.StaticDraw);
            _shapePoolCurrentPtr = _shapePoolMemory;

            // Uniform locations are fetched once per shader load; -1 marks them as not yet looked
            // up.
            if (_uniformVP != -1)
                return;

            _uniformVP = OGL.GetUniformLocation(Shader.Id, "VP");

            _uPosition = OGL.GetUniformLocation(Shader.Id, "POS");
            _uPitchYaw = OGL.GetUniformLocation(Shader.Id, "PITCHYAW");
            _uColor = OGL.GetUniformLocation(Shader.Id, "COLOR");
            _uScale = OGL.GetUniformLocation(Shader.Id, "SCALE");
        }

        public static void SetupForRender(Matrix4 mvp, float thicknessFactor)
        {
            if (_shapePoolMemory == 0)
            {
                AllocateAndBindBuffers();
            }

            ThicknessFactor = thicknessFactor;

            GL.UseProgram(Shader.Id);

            OGL.EnableBlend();

            OGL.UniformMatrix4(_uniformVP, false, ref mvp);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBufferId);

            // Attribute 0 reads two tightly packed floats from offset 0, matching Vertex.
            GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, 0, System.IntPtr.Zero);//pos
            GL.EnableVertexAttribArray(0);

            // While the dirty flag is set, the whole pool is re-uploaded from memory.
            if (_isBufferDirty)
                GL.BufferSubData(BufferTarget.ArrayBuffer, System.IntPtr.Zero, (System.IntPtr)_shapePoolMaxByteSize, (System.IntPtr)_shapePoolMemory);
        }

        /// <summary>
        /// Restores state for the terrain pass: blending off and the terrain program bound.
        /// </summary>
        public static void Cleanup()
        {
            OGL.DisableBlend();
            GL.UseProgram(Terrain3D.TerrainShader.Id);
        }

        public void Render()
        {
            // A freshly configured shape has no range in the buffer yet, so it is written before
            // drawing.
            if (!_recalc)
            {
                RecalculateVertexData();
            }

            // With more than one pass, depth testing is off for the whole loop so each pass draws
            // over the same strip. It is switched back on afterwards.
            bool disableDepthTest = InstanceScaleColors.Length > 1;

            if (disableDepthTest)
                GL.Disable(OGL.EnableCap.DepthTest);

            OGL.Uniform3(_uPosition, ref Position);

            int si = 0;
            ScaleColor sc = default(ScaleColor);
            Vector2 scale = default(Vector2);
            Vector4 col = default(Vector4);
            ScaleColor[] instanceScaleColors = InstanceScaleColors;


            OGL.Uniform2(_uPitchYaw, PitchYaw);

            // Each pass redraws the same vertex range. For example, BrightColor draws the strip
            // three times: widths 3.5 and 2 at full scale, then width 2 at one tenth scale, each
            // width multiplied by ThicknessFactor.
            for (; si < instanceScaleColors.Length;)
            {
                sc = instanceScaleColors[si];

                col = sc.Color;
                OGL.Uniform4(_uColor, ref col);

                GL.LineWidth(sc.Width * ThicknessFactor);

                scale = new Vector2(sc.Scale, sc.Scale * Terrain3D.YScale);
                OGL.Uniform2(_uScale, scale);

                GL.DrawArrays(PrimitiveType.LineStrip, _bufferFirstIdx, _bufferVertexCount);

                si++;
            }

            if (disableDepthTest)
                GL.Enable(OGL.EnableCap.DepthTest);
        }

        /// <summary>
        /// Appends this shape's vertices to the shared pool after those written so far, uploads
        /// that range and remembers where it starts. A shape that no longer fits draws nothing.
        /// </summary>
        unsafe void RecalculateVertexData()
        {
            AllocateAndBindBuffers();

            int count = _vertexData.Length;
            // The byte offset from the pool start, divided by 8, gives the next free vertex. For
            // example, after two 5-vertex targets the pointer is 80 bytes in, so firstIdx is 10.
            int firstIdx = (int)((_shapePoolCurrentPtr - _shapePoolMemory) / Vertex.Stride);
            // A shape that would run past 500 vertices draws nothing. _recalc stays false, so
            // every later Render retries the fit.
            if (firstIdx + count > MaxVertexCount)
            {
                _bufferVertexCount = 0;
                return;
            }

            Vector2* dst = (Vector2*)_shapePoolCurrentPtr;
            for (int i = 0; i < count; i++)
                dst[i] = _vertexData[i];

            // Uploads only this range into the bound array buffer, at the same byte offset it has
            // in the pool.
            GL.BufferSubData(BufferTarget.ArrayBuffer, (System.IntPtr)(firstIdx * Vertex.Stride), (System.IntPtr)(count * Vertex.Stride), (System.IntPtr)_shapePoolCurrentPtr);
            _shapePoolCurrentPtr += count * Vertex.Stride;

            _bufferFirstIdx = firstIdx;
            _bufferVertexCount = count;
            _bufferCount++;
            _isBufferDirty = true;
            _recalc = true;
        }

        readonly static ushort[] _outlineIdx = { 0, 1, 2, 3, 0 };

        internal static float CachedHalfWidth = float.NaN;

        static Vector2[] _outlineVertexData;

        /// <summary>
        /// Shapes that GetOrCreateTarget reuses, taken from the end of the list.
        /// </summary>
        internal static List<LineShape3D> InstancePool = new List<LineShape3D>();
        public static readonly int MaxVertexCount;
        /// <summary>
        /// Address of the unmanaged pool; 0 means it is not allocated.
        /// </summary>
        static long _shapePoolMemory;
        /// <summary>
        /// Address of the next free byte in the pool; appends move it forward by 8 bytes per
        /// vertex.
        /// </summary>
        static long _shapePoolCurrentPtr;
        static int _uniformVP=-1;

        static int _shapePoolMaxByteSize;
        static int _vertexBufferId=-1;

        static bool _isBufferDirty;

        /// <summary>
        /// Counts shapes written into the pool since the last ClearAll.
        /// </summary>
        static int _bufferCount;

        public static float ThicknessFactor;

        /// <summary>
        /// Passes are drawn in array order, so later entries land on top of earlier ones.
        /// </summary>
        public static ScaleColor[] BrightColor = new ScaleColor[]
        {
            new ScaleColor(1f, 3.5f, new Vector4(0.77f, 0.42f, 0.77f, 1f)),
            new ScaleColor(1f, 2f, new Vector4(1,1,1,1)),
            new ScaleColor(0.1f, 2f, new Vector4(1, 0.6f, 0, 1)),
        };

        public static ScaleColor[] NextColor = new ScaleColor[]
        {
            new ScaleColor(1f, 2.3f, new Vector4(0.77f, 0.42f, 0.77f, 1f)),
            new ScaleColor(1f, 1.4f, new Vector4(0.87f, 0.69f, 0.87f, 1)),
            new ScaleColor(0.1f, 1f, new Vector4(0.85f, 0.3f, 0, 1)),
        };

        public static ScaleColor[] DimColor = new ScaleColor[]
        {
            new ScaleColor(1f, 1f, new Vector4(1,0.7f,1,1)),
        };

        public static ScaleColor[] BrightColor_Night;
        public static ScaleColor[] NextColor_Night;
        public static ScaleColor[] DimColor_Night;

        /// <summary>
        /// Field initializers have already run at this point, so the day arrays exist when the
        /// night copies are made.
        /// </summary>
        static LineShape3D()
        {
            CachedHalfWidth = float.NaN;
            InstancePool = new List<LineShape3D>();
            ThicknessFactor = 1f;
            _uniformVP = -1;
            _vertexBufferId = -1;
            _uColor = -1;
            _uScale = -1;
            _uPitchYaw = -1;
            _uPosition = -1;
            _isBufferDirty = true;

            MaxVertexCount = 500;

            BrightColor_Night = ConvertColorToNight(BrightColor);
            NextColor_Night = ConvertColorToNight(NextColor);
            DimColor_Night = ConvertColorToNight(DimColor);

        }

        /// <summary>
        /// Darkens the colour but keeps its alpha. For example, (1, 0.7, 1, 1) times 0.6 gives
        /// (0.6, 0.42, 0.6, 0.6), and restoring W yields (0.6, 0.42, 0.6, 1). Scale and Width are
        /// copied unchanged.
        /// </summary>
        private static ScaleColor[] ConvertColorToNight(ScaleColor[] colors)
        {
            ScaleColor scolor;

            var result = new ScaleColor[colors.Length];

            for (int i = 0; i < colors.Length; i++)
            {
                scolor = colors[i];
                scolor.Color *= 0.6f;
                scolor.Color.W = colors[i].Color.W;
                result[i] = scolor;
            }

            return result;
        }

        /// <summary>
        /// Returns a shape drawing a closed rectangle from x -halfWidth to halfWidth and y -250 to
        /// 250. It uses five vertices, repeating the first to close the strip.
        /// </summary>
        public static LineShape3D GetOrCreateTarget(float halfWidth)
        {
            // CachedHalfWidth starts as NaN, which compares unequal to every value, so the first
            // call always builds the rectangle. After that it is rebuilt only when halfWidth
            // changes, and all targets share the one array.
            if (_outlineVertexData == null   || halfWidth != CachedHalfWidth)
            {
                CachedHalfWidth = halfWidth;

                // Compose vertex data
                _outlineVertexData = new Vector2[]
                {
                    new Vector2(-halfWidth, 250),//250 in width
						new Vector2( halfWidth, 250),
						new Vector2( halfWidth,-250),
						new Vector2(-halfWidth,-250),
						new Vector2(-halfWidth, 250),
                };
            }

            Vector2[] outlineVertices = _outlineVertexData;

            // Both DimColor variants hold a single pass, so these shapes keep depth testing on.
            var colors = AppState.IsNightMode ? DimColor_Night : DimColor;


            LineShape3D s;
            int i;

            // Pooled shapes are taken from the end of the list so RemoveAt does not shift the
            // other entries; a reused shape is reconfigured with the current vertex data and
            // colour set.
            if (InstancePool.Count > 0)
            {
                i = InstancePool.Count - 1;
                s = InstancePool[i];
                s.Configure(outlineVertices, colors);
                InstancePool.RemoveAt(i);
            }
            else
            {
                s = new LineShape3D("flatShape3D");
                s.Configure(outlineVertices, colors);
            }

            s.Color = OGL.SetColor4(1f, 1, 1, 1);
            s.OutlineWidth = 2f;
            s.ColorOutline = OGL.SetColor4(0.5f, 0.5f, 0.5f, 1);
            s.LineWidth = 1f;

            return s;
        }
    }
}
