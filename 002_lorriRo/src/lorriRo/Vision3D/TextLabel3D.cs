/*
 * Draws short text labels as billboards anchored at 3D points, batching every label of one object
 * into a single indexed draw. AddText reserves a strip in a 1024 × 1024 System.Drawing bitmap,
 * paints its background, optional icon and borders at once, queues the text as a FontCommand, and
 * writes the label's position, size and atlas place into Instances and InstancesUV. Render must
 * run once before AddText does anything, because it creates the bitmap and its drawing target;
 * later calls build the shared buffers when needed and, while IsDirty is set, rasterize the queued
 * text and upload the whole bitmap as a new texture. Corner shapes and per-label data reach the
 * shader as uniform arrays, while the static vertex buffer carries only corner and label numbers.
 * Shader, buffers and uniform locations are static and shared by all label objects; Clear resets
 * one object's cursor and counters without erasing pixels.
 */
using OpenTK;
using OpenTK.Graphics.ES20;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace lorriRo.Vision3D
{
    public partial class TextLabel3D
    {
        /// <summary>
        /// re-generate the bitmap and calculations if this is true.
        /// </summary>
        public bool IsDirty = true;
        /// <summary>
        /// Column cursor of the next free strip in the text atlas, in 16 px chunks; the limit of 64
        /// chunks spans the 1024 px bitmap width.
        /// </summary>
        int renderCurrentOffset = 0, renderCurrentOffsetLimit = 64;

        /// <summary>
        /// Number of labels holding a slot; it sets how many uniform entries are sent and how many
        /// indices are drawn, 12 per label.
        /// </summary>
        public int InstanceCount = 0;
        /// <summary>
        /// InstancesUV holds two floats per label, the packed atlas place and packed strip size
        /// written at the end of AddText.
        /// </summary>
        public float[] Instances,          // 4 instance components (position and size) per instance in an interleaved array
                       InstancesUV;
        public Renderer3D Renderer;
        /// <summary>
        /// handle to a chunk of client/local unmanaged memory to store the structures
        /// </summary>
        IntPtr localVertexObj = IntPtr.Zero, localInstanceObj = IntPtr.Zero;
        /// <summary>
        /// Second per-object unmanaged block, allocated in Initialize with half of
        /// localInstanceSize.
        /// </summary>
        IntPtr instanceDataBackingMemory = IntPtr.Zero;

        /// <summary>
        /// a shader program which will be used to display this object properly
        /// </summary>
        public static ShaderProgram Shader;
        /// <summary>
        /// -1 means no texture exists and Render builds one; every rebuild deletes the old id and
        /// stores a new one.
        /// </summary>
        int textureId = -1;
        /// <summary>
        /// Sent to the shader as screenScale; copied from BaseSizeBoost by AdjustSize.
        /// </summary>
        float sizeScreen = 1.00f;

        /// <summary>
        /// These defaults are replaced in the constructor: Y becomes 4 chunks (one 64 px label row)
        /// and X becomes 4 × uStep.
        /// </summary>
        readonly int texUpdatesPerCycle_Y = 1;
        readonly int texUpdatesPerCycle_X = 1 * 2;
        /// <summary>
        /// Set to (uStep, 64 / uStep) and sent on every render, e.g. uStep 4 gives (4, 16).
        /// </summary>
        Vector2 uvTransformer;

        /// <summary>
        /// the max number of instances we can have
        /// </summary>
        public readonly int MaxInstances;
        /// <summary>
        /// Eight corners per label, four for the text quad and four for the second quad; 12 indices
        /// cover two quads of two triangles each.
        /// </summary>
        public const int BaseVertexCount = 8;
        public const int BaseIndexCount = 12;

        /// <summary>
        /// The statics below are shared by every label object: one shader, one vertex buffer, one
        /// index buffer, their CPU arrays and the cached uniform locations.
        /// </summary>
        private static int indexBufferId = -1;
        private static int indexLocalBufferId = -1;
        private static float[] fakeAry;
        private static ushort[] elementAry;
        private static Vector2[] vertexAry;
        /// <summary>
        /// Eight corner definitions as 32 floats, sent as the VertexData uniform array.
        /// </summary>
        private static float[] ffGlobalVertices;
        private static int vertexDataSize;
        private static int localVertexSize;
        private static int localIndexSize;
        private static int localInstanceSize;
        private static IntPtr localVertexMemory = IntPtr.Zero;
        private static IntPtr localIndexMemory = IntPtr.Zero;
        static int bitmapBoundFontStringIndexUni = -1;
        static int screenSizeIndexUni = -1;
        static int screenScaleIndexUni = -1;
        static int textureSizeIndexUni = -1;
        static int textureSampleUni = -1;
        static int uvTransformIndexUni = -1;
        /// <summary>
        /// Global scale that AdjustSize copies into sizeScreen when it changes.
        /// </summary>
        public static float BaseSizeBoost = 1;
        /// <summary>
        /// whether to initialize the bitmap image store
        /// </summary>
        bool shouldSetupTextureMemStore;

        Bitmap textBitmap = null;
        Graphics textDrawTarget = null;
        static IntPtr lockedTextBitmap = IntPtr.Zero;
        FontCommand[] drawFontCommands;
        bool updateAnyIndexBuffer = false;
        int renderFontCommandCount;
        /// <summary>
        /// Cleared when the atlas runs out of rows; AddText then refuses every label until Clear
        /// sets it again.
        /// </summary>
        bool textLabelManager3dRenderer = true;
        /// <summary>
        /// size in pixels of one chunk of the text bitmap
        /// </summary>
        static int alphaImgScaleBy = 16;
        int renderCurrentRowOffset;
        /// <summary>
        /// Row cursor limit in chunks; 64 × 16 px covers the bitmap height, so 16 label rows of 4
        /// chunks fit.
        /// </summary>
        int renderCurrentRowLimit = 64;

        /// <summary>
        /// uStep sets the horizontal step: MaxInstances = 4096 / (4 × 4 × uStep), capped at 100,
        /// e.g. uStep 1 gives 256 and is capped to 100, uStep 4 gives 64; uStep 0 divides by zero.
        /// </summary>
        public TextLabel3D(Renderer3D renderer, int uStep)
        {
            Renderer = renderer;
            texUpdatesPerCycle_X = 4 * uStep;
            texUpdatesPerCycle_Y = 4;
            MaxInstances = 4096 / (texUpdatesPerCycle_Y * texUpdatesPerCycle_X);
            if (MaxInstances > 100)
                MaxInstances = 100;

            // Commands and instance arrays are sized once here; AddText refuses labels beyond
            // MaxInstances, so they never grow.
            drawFontCommands = new FontCommand[MaxInstances];
            uvTransformer = new Vector2(uStep, 64f / uStep);
            Instances = new float[4 * MaxInstances];
            InstancesUV = new float[2 * MaxInstances];
        }

        #region init & cleanup
        /// <summary>
        /// called to release all memory allocations
        /// this full cleanup call is significantly heavier than simply calling 
        /// <see cref="Recycle"/>, which is used to reset content states and avoid memory re-allocations.
        /// make sure that the content cannot be re-used after calling this, since the buffers these objects 
        /// point to have been released.
        /// </summary>
        public void Dispose()
        {
            // Recycle only resets counters; the texture and this object's unmanaged instance
            // memory are freed after it, while shared statics stay until OnDisposeAll.
            Recycle();
            OGL.DeleteTexture(ref textureId);
            OGL.ReleaseMemory(localInstanceSize, ref localInstanceObj);
            OGL.ReleaseMemory(localInstanceSize, ref instanceDataBackingMemory);
        }

        public void Recycle()
        {
            Clear();
            this.shouldSetupTextureMemStore = false;
        }

        /// <summary>
        /// Frees the shader and buffers shared by all label objects and forgets one cached uniform
        /// location.
        /// </summary>
        public static void OnDisposeAll()
        {
            OGL.DeleteShader(ref Shader);
            OGL.DeleteBuffer(ref indexBufferId);
            OGL.DeleteBuffer(ref indexLocalBufferId);
            bitmapBoundFontStringIndexUni = -1;
        }
        #endregion
        #region programs and buffers
        /// <summary>
        /// Builds the CPU arrays for the shared index and vertex buffers plus their byte sizes;
        /// InitializeShader uploads them, so this must run first.
        /// </summary>
        private void Allocate()
        {
            float[] positions = new float[2 * MaxInstances];
            fakeAry = positions;
            for (int instance = 0; instance < MaxInstances; instance++)
            {
                float x = 2f * (instance & 7);
                float y = instance >> 3;
                int slot = instance * 2;
                fakeAry[slot++] = x;
                fakeAry[slot++] = y;
            }

            // Two quads per label, each split into two triangles, over corners 0–3 and 4–7.
            ushort[] quadIndices = new ushort[] { 0, 2, 1, 3, 1, 2,
                                                  4, 6, 5, 7, 5, 6 };

            elementAry = new ushort[MaxInstances * 12];
            int next = 0;
            // Each label's indices are shifted by 8, e.g. label 2 starts at corner 16 and yields
            // 16, 18, 17, 19, 17, 18, 20 and so on; the largest index, 100 × 8 − 1 = 799, fits in
            // a ushort.
            for (int instance = 0, firstVertex = 0; instance < MaxInstances; instance++)
            {
                for (int corner = 0; corner < 12; corner++)
                    elementAry[next++] = (ushort)(quadIndices[corner] + firstVertex);
                firstVertex += 8;
            }

            // Each vertex stores only its corner number and label number as two floats; the corner
            // shape and label position come from the VertexData and InstanceSpatial uniform arrays
            // in Render.
            vertexAry = new Vector2[MaxInstances * 8];
            next = 0;
            for (int instance = 0; instance < MaxInstances; instance++)
                for (int vertex = 0; vertex < 8; vertex++)
                    vertexAry[next++] = new Vertex(vertex, instance).Value;

            // Byte sizes: 8 per Vector2 vertex, 16 per VertexDef (128 for eight), 2 per ushort
            // index and 16 per label for four instance floats.
            vertexDataSize = vertexAry.Length * 8;
            localVertexSize = (8 * 16);
            localIndexSize = elementAry.Length * 2;
            localInstanceSize = MaxInstances * 16;

            // Forced, so sizeScreen takes BaseSizeBoost and the viewport is read even before
            // instance memory exists.
            AdjustSize(true);
        }
        public void AdjustSize(bool forced)
        {
            // Until Initialize has allocated this object's instance memory, only forced calls go
            // on.
            bool initializeNeeded = localInstanceObj == System.IntPtr.Zero;
            if (initializeNeeded && !forced)
                return;

            float desiredSize = BaseSizeBoost;
            // Exact float comparison, so any change of BaseSizeBoost, however small, re-reads the
            // viewport.
            if (forced || desiredSize != this.sizeScreen)
            {
                this.sizeScreen = desiredSize;
                UpdateScreenSize();
            }
        }
        /// <summary>
        /// write the given vertex definitions one after another into the global vertex array
        /// </summary>
        private void AppendVertexDefs(params VertexDef[] vertexDefs)
        {
            // Always writes from index 0 with 4 floats per def, so eight defs fill
            // ffGlobalVertices exactly (8 × 4 floats).
            int offset = 0;

            for (int i = 0; i < vertexDefs.Length; i++)
            {
                VertexDef def = vertexDefs[i];
                def.Append(ffGlobalVertices, ref offset);
            }
        }
        /// <summary>
        /// called at the beginning of the main loop call to setup the program's memory objects
        /// </summary>
        public void Initialize()
        {
            // A -1 index buffer id means the shared shader and buffers are missing; the lookups
            // below then run against the shader just built.
            if (indexBufferId == -1)
                InitializeShader();

            bitmapBoundFontStringIndexUni = OGL.GetUniformLocation(Shader.Id, "bitmapBoundFont");
            screenSizeIndexUni = OGL.GetUniformLocation(Shader.Id, "screenSize");
            screenScaleIndexUni = OGL.GetUniformLocation(Shader.Id, "screenScale");
            textureSizeIndexUni = OGL.GetUniformLocation(Shader.Id, "textureSize");
            textureSampleUni = OGL.GetUniformLocation(Shader.Id, "textureSample");
            uvTransformIndexUni = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(123734));

            // These blocks belong to this object, so Initialize runs for each new label object
            // even when the shared objects already exist.
            OGL.AllocateMemory(StringTable.Lookup(123778), localInstanceSize, ref localInstanceObj);
            OGL.AllocateMemory(StringTable.Lookup(123743), localInstanceSize / 2, ref instanceDataBackingMemory);

            UpdateScreenSize();
        }
        static int mvpUni = -1;
        static int camPosUni = -1;
        static int vertexDataUni = -1;
        static int instanceSpatialUni = -1;
        static int instanceUvUni = -1;
        Vector2 screenSize;

        /// <summary>
        /// loads the shared billboard shader, fills the eight corner definitions (label quad then
        /// the stem down to the labelled point) and uploads the shared vertex and index buffers
        /// </summary>
        private unsafe void InitializeShader()
        {
            ShaderProgram.GetOrCreate(StringTable.Lookup(123016), ref Shader);

            ffGlobalVertices = new float[BaseVertexCount * 4];
            // Corners 4–7 all sit on y = 0 and sample the single atlas point (0.5, 0.95), so that
            // quad takes one colour from the label's strip.
            AppendVertexDefs(
                new VertexDef(-0.5f, -1f, 0f, 0f),
                new VertexDef(0.5f, -1f, 1f, 0f),
                new VertexDef(-0.5f, 0f, 0f, 1f),
                new VertexDef(0.5f, 0f, 1f, 1f),
                new VertexDef(-0.5f, 0f, 0.5f, 0.95f),
                new VertexDef(0.5f, 0f, 0.5f, 0.95f),
                new VertexDef(-0.5f, 0f, 0.5f, 0.95f),
                new VertexDef(0.5f, 0f, 0.5f, 0.95f));

            // Relies on Allocate having filled vertexAry, elementAry and their sizes; Render keeps
            // that order.
            OGL.AllocateMemory("label vertices", vertexDataSize, ref localVertexMemory);
            Vector2* pv = (Vector2*)localVertexMemory;
            for (int i = 0; i < vertexAry.Length; i++)
                pv[i] = vertexAry[i];
            OGL.GenBuffers("label vertices", 1, out indexLocalBufferId);
            GL.BindBuffer(BufferTarget.ArrayBuffer, indexLocalBufferId);
            // StaticDraw: the contents depend only on MaxInstances and are rebuilt only when
            // Render finds vertexAry too small.
            GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(vertexDataSize), localVertexMemory, BufferUsageHint.StaticDraw);

            OGL.AllocateMemory("label indices", localIndexSize, ref localIndexMemory);
            ushort* pi = (ushort*)localIndexMemory;
            for (int i = 0; i < elementAry.Length; i++)
                pi[i] = elementAry[i];
            OGL.GenBuffers("label indices", 1, out indexBufferId);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBufferId);
            GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(localIndexSize), localIndexMemory, BufferUsageHint.StaticDraw);

            // These locations are looked up only when the shared shader is built, unlike the ones
            // read in Initialize.
            mvpUni = OGL.GetUniformLocation(Shader.Id, "MVP");
            camPosUni = OGL.GetUniformLocation(Shader.Id, "CamPosWorld");
            vertexDataUni = OGL.GetUniformLocation(Shader.Id, "VertexData");
            instanceSpatialUni = OGL.GetUniformLocation(Shader.Id, "InstanceSpatial");
            instanceUvUni = OGL.GetUniformLocation(Shader.Id, "InstanceUV");
        }

        /// <summary>
        /// takes the current viewport size; it is passed to the shader with the size factor on
        /// the next render
        /// </summary>
        private void UpdateScreenSize()
        {
            Rectangle viewport = EfisRenderHost.Instance.Viewport;
            screenSize = new Vector2(viewport.Width, viewport.Height);
        }

        /// <summary>
        /// draws all queued labels. The first call sets up the buffers and the text bitmap; after
        /// labels were added, their text is drawn into the bitmap and the texture is rebuilt.
        /// </summary>
        public unsafe void Render(Matrix4 mvp, Vector3 camPos)
        {
            // The vertex arrays are shared, so an object with a larger MaxInstances than the one
            // that built them frees the shared buffers and rebuilds the arrays here.
            if (vertexAry == null || vertexAry.Length < MaxInstances * BaseVertexCount)
            {
                OGL.DeleteBuffer(ref indexBufferId);
                OGL.DeleteBuffer(ref indexLocalBufferId);
                OGL.ReleaseMemory(vertexDataSize, ref localVertexMemory);
                OGL.ReleaseMemory(localIndexSize, ref localIndexMemory);
                Allocate();
            }
            // Runs for a new object without instance memory, or when the shared index buffer id is
            // -1.
            if (localInstanceObj == IntPtr.Zero || indexBufferId == -1)
                Initialize();

            // The first call creates the 1024 × 1024 bitmap and drawing target inside
            // UpdateTextATexture; AddText ignores labels until this has happened.
            if (textDrawTarget == null || textureId == -1)
            {
                OGL.DeleteTexture(ref textureId);
                textureId = UpdateTextATexture();
                shouldSetupTextureMemStore = true;
            }

            // With no labels, setup still happens but nothing is drawn and IsDirty stays as it is.
            if (InstanceCount == 0)
                return;

            // Queued text is rasterized onto the bitmap first, then the whole bitmap goes into a
            // new texture that replaces the old id.
            if (IsDirty)
            {
                RunFontCommands();
                OGL.DeleteTexture(ref textureId);
                textureId = UpdateTextATexture();
                updateAnyIndexBuffer = false;
                IsDirty = false;
            }

            GL.UseProgram(Shader.Id);
            OGL.EnableBlend();
            OGL.UniformMatrix4(mvpUni, false, ref mvp);
            OGL.Uniform3(camPosUni, ref camPos);
            OGL.Uniform2(uvTransformIndexUni, uvTransformer);
            OGL.Uniform2(screenSizeIndexUni, screenSize);
            GL.Uniform1(screenScaleIndexUni, sizeScreen);
            // Uniform arrays: eight vec4 corner definitions, then one vec4 (position, size) and
            // one vec2 (packed atlas place) per label; only InstanceCount entries are sent.
            fixed (float* pv = ffGlobalVertices)
                GL.Uniform4(vertexDataUni, BaseVertexCount, pv);
            fixed (float* pInst = Instances)
                GL.Uniform4(instanceSpatialUni, InstanceCount, pInst);
            fixed (float* pUv = InstancesUV)
                GL.Uniform2(instanceUvUni, InstanceCount, pUv);

            GL.BindTexture(TextureTarget.Texture2D, textureId);
            GL.BindBuffer(BufferTarget.ArrayBuffer, indexLocalBufferId);
            // Attribute 0 reads the Vertex pairs with their 8-byte stride.
            GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
            GL.EnableVertexAttribArray(0);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBufferId);
            // 12 indices per label, so label n uses corners 8n to 8n + 7 of the prebuilt buffers.
            GL.DrawElements(PrimitiveType.Triangles, InstanceCount * BaseIndexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);

            OGL.DisableBlend();
            // Leaves the terrain shader in use for the draws that follow.
            GL.UseProgram(Terrain3D.TerrainShader.Id);
        }

        /// <summary>
        /// reports an error code to the renderer
        /// </summary>
        private void PrintOGLError(int x)
        {
            Renderer3D.WarnError(300 + x);
        }
        #endregion
        #region texture-related
        /// <summary>
        /// creates a texture and uploads the text bitmap into it
        /// </summary>
        private int UpdateTextATexture()
        {
            // Always creates a new texture id; callers delete the previous one before calling.
            int texturePlaneAID;
            OGL.GenTexture(out texturePlaneAID);
            GL.BindTexture(TextureTarget.Texture2D, texturePlaneAID);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

            var pixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            // The bitmap and its Graphics are created once and kept, so earlier pixels survive
            // every re-upload and every Clear.
            if (textBitmap == null)
            {
                textBitmap = new Bitmap(1024, 1024, pixelFormat);
                textDrawTarget = Graphics.FromImage(textBitmap);
            }

            // The full bitmap is locked read-only and uploaded each time, whatever part changed.
            BitmapData lockedBitmapAsset = textBitmap.LockBits(new Rectangle(0, 0, textBitmap.Width, textBitmap.Height), ImageLockMode.ReadOnly, pixelFormat);
            OGL.TexImage2D(lockedBitmapAsset.Width, lockedBitmapAsset.Height, lockedBitmapAsset.Scan0);
            textBitmap.UnlockBits(lockedBitmapAsset);
            return texturePlaneAID;
        }

        /// <summary>
        /// draws a text label into the text bitmap and queues its instance data for display at the given location
        /// </summary>
        internal void AddText(Vector3 location, int ctxInstance,
            BitmapFont fastController, iColor fontFGColor, ThemeBrush fontBGColor, string fontOutput,
            ThemedPen graphicsPenA, ThemedPen graphicsPenB, AlphaBitmap alphaMsgBmp)
        {
            // Null until the first Render has created the bitmap.
            if (this.textDrawTarget == null)
                return;

            // A full instance array is only warned about; the label is dropped.
            if (this.InstanceCount >= MaxInstances)
            {
                Log.Warn(StringTable.Lookup(123880), new object[0]);
                return;
            }

            // The instance slot is reserved after the atlas checks below, so labels refused there
            // are not counted.
            int instanceMemOffsetIn = this.InstanceCount * 4;
            int instanceUvMemOffsetIn = this.InstanceCount * 2;

            // Text is cut to BaseIndexCount (12) characters; null text throws here.
            int maxLengthOfOutput = BaseIndexCount;
            fontOutput = fontOutput.Length > maxLengthOfOutput ? fontOutput.Substring(0, maxLengthOfOutput) : fontOutput;
            Size msgTextSize = fastController.MeasureLine(fontOutput);

            // The optional icon is drawn at twice its size; with it the strip gets the doubled
            // width plus a 4 px gap.
            int bmpWidthLeft = alphaMsgBmp != null ? alphaMsgBmp.Width * 2 : 0;
            int msgTotalWidth = msgTextSize.Width + (bmpWidthLeft <= 0 ? 0 : bmpWidthLeft + 4);
            // Strip width in 16 px chunks after adding 32 px of margin, rounded down, e.g. 70 px
            // of text without icon gives (32 + 70) / 16 = 6 chunks (96 px); with a 10 px icon, 70
            // + 24 + 32 = 126 gives 7.
            int msgTextWidthChunks = (32 + msgTotalWidth) / 16;

            // False once the atlas ran out of rows, and it stays so until Clear.
            if (!this.textLabelManager3dRenderer)
            {
                Log.Error("cannot write string, render mode is in trouble with band cannot be > 128", new object[]{
                    fontOutput
                });
                return;
            }
            // Wraps to a new 4-chunk row when the strip would pass column 64, e.g. cursor 60 plus
            // 6 chunks gives 66 > 64, so the strip starts at column 0 of the next row.
            int nextCurrentRenderOffset = this.renderCurrentOffset + msgTextWidthChunks;
            if (nextCurrentRenderOffset > this.renderCurrentOffsetLimit)
            {
                this.renderCurrentOffset = 0;
                nextCurrentRenderOffset = msgTextWidthChunks;
                this.renderCurrentRowOffset += texUpdatesPerCycle_Y;
                // Row chunk 64 (1024 px) lies past the bitmap: the atlas is marked full and this
                // label is dropped without a slot.
                if (this.renderCurrentRowOffset >= this.renderCurrentRowLimit)
                {
                    textLabelManager3dRenderer = false;
                    this.renderCurrentRowOffset = 0;
                    return;
                }
            }
            // The slot is taken only now, after every refusal above; the instance offsets were
            // computed from the count before this increment.
            this.InstanceCount += 1;
            
            // Atlas place of this label, read before the cursor moves on.
            var column = this.renderCurrentOffset;
            var row = this.renderCurrentRowOffset;
            this.renderCurrentOffset = nextCurrentRenderOffset;
            this.updateAnyIndexBuffer = true;
            this.IsDirty = true;
            // first render into the offscreen target; 16px per unit segment
            Rectangle r = new Rectangle(column * alphaImgScaleBy, row * alphaImgScaleBy, msgTextWidthChunks * alphaImgScaleBy, texUpdatesPerCycle_Y * alphaImgScaleBy);
            this.textDrawTarget.FillRectangle(fontBGColor, r);
            // Text area inset by 1 px at top and left and 2 px at bottom and right.
            r.X += 1;
            r.Y += 1;
            r.Width -= 3;
            r.Height -= 3;
            // Centres the text horizontally with a left margin of at least 3 px, e.g. width 93 and
            // text 70 give (93 + 1 − 70) / 2 = 12.
            int fontSpacing = r.Width + 1 - msgTextSize.Width;
            int fontBaseX = fontSpacing >= 0 ? fontSpacing >> 1 : 3;
            if (fontBaseX < 3) fontBaseX = 3;
            Rectangle fontArea = r;
            // adjust the rendered font boundary area
            fontArea.X += fontBaseX;
            fontArea.Y += 5;
            // With an icon the text moves left by half the doubled icon width plus 2 px, e.g. 20
            // px gives 12 px, and loses that much width.
            if (bmpWidthLeft != 0)
            {
                int bmpOffsetX = (bmpWidthLeft >> 1) + 2;
                fontArea.X -= bmpOffsetX;
                fontArea.Width -= bmpOffsetX;
            }

            if (this.renderFontCommandCount >= MaxInstances)
                return;
            // add an item to the rasterization queue so we can batch (CPU) the logic on it on the next tick
            var msgRenderCmd = this.drawFontCommands[this.renderFontCommandCount];
            // Command objects are reused to avoid allocations; the text is drawn by
            // RunFontCommands on the next dirty Render, over the background painted above and the
            // borders painted below.
            if (msgRenderCmd == null )
            {
                msgRenderCmd = new FontCommand
                {
                    Font = fastController,
                    FontArea = fontArea,
                    Text = fontOutput,
                    FontColor = fontFGColor.CurrentColor,
                    Image = alphaMsgBmp
                };
                this.drawFontCommands[this.renderFontCommandCount] = msgRenderCmd;
            } else
            {
                msgRenderCmd.Font = fastController;
                msgRenderCmd.FontArea = fontArea;
                msgRenderCmd.Text = fontOutput;
                msgRenderCmd.FontColor = fontFGColor.CurrentColor;
                msgRenderCmd.Image = alphaMsgBmp;
            }
            this.renderFontCommandCount++;

            // Border rectangle: 2 px in from the strip's top and left, 6 px narrower and 5 px
            // shorter than the strip.
            r.Y += 1;
            r.X += 1;
            r.Width -= 3;
            r.Height -= 2;
            // The icon is drawn at double size, right-aligned 4 px inside the border and centred
            // against the text area's height.
            if (alphaMsgBmp != null)
            {
                Rectangle bmpBoundsBox = r;
                bmpBoundsBox.Width = 2 * msgRenderCmd.Image.Width;
                bmpBoundsBox.Height = 2 * msgRenderCmd.Image.Height;
                bmpBoundsBox.X = r.Right - (bmpBoundsBox.Width + 4);
                bmpBoundsBox.Y += (fontArea.Height - bmpBoundsBox.Height) / 2;
                this.textDrawTarget.DrawImage(alphaMsgBmp.Bitmap, bmpBoundsBox);
            }

            // Pen B draws over pen A on the same rectangle.
            this.textDrawTarget.DrawRectangle(graphicsPenA, r);
            this.textDrawTarget.DrawRectangle(graphicsPenB, r);
            
            // add the instanced attributes
            InstanceData.Append(location, ctxInstance, this.Instances, ref instanceMemOffsetIn);
            // Both UV floats pack two chunk counts in base 64: column + 64 × row for the place and
            // width + 64 × height for the size, e.g. row 4, column 6 gives 262 and a 6-chunk strip
            // gives 256 + 6 = 262.
            float uvPosX = 64 * row + column;
            float uvPositYEst = 64 * texUpdatesPerCycle_Y + msgTextWidthChunks;
            InstanceUvData.Append(uvPosX, uvPositYEst, this.InstancesUV, ref instanceUvMemOffsetIn);
        }
        /// <summary>
        /// Draws every queued text into textBitmap at scale 1, then empties the queue; Render
        /// uploads the result right after.
        /// </summary>
        private void RunFontCommands()
        {
            // System.Drawing's Bitmap has no StayLocked: each text draw locks and unlocks it.
            var image = textBitmap;

            FontCommand renderCmd;

            for (int i = 0; i < this.renderFontCommandCount; i++)
            {
                renderCmd = this.drawFontCommands[i];
                Rectangle fontArea = renderCmd.FontArea;
                BitmapFont.FontRenderer.DrawTextInRectangle(renderCmd.Text, renderCmd.Font, this.textBitmap, renderCmd.FontColor, fontArea, 1.00f);
            }

            this.renderFontCommandCount = 0;

        }
        #endregion

        /// <summary>
        /// reset drawing position to top-left and clear any instance rendering data; useful when adding new data after the fact of initialization
        /// </summary>
        public void Clear()
        {
            // Resets counters and the atlas cursor only; old pixels stay in the bitmap until new
            // strips paint over them, and IsDirty is left untouched.
            this.InstanceCount = 0;
            this.renderFontCommandCount = 0;
            renderCurrentOffset = 0;
            renderCurrentRowOffset = 0;
            this.textLabelManager3dRenderer = true;
        }

        /// <summary>
        /// Writes one label's InstanceSpatial entry, x, y, z and size, 16 bytes.
        /// </summary>
        public struct InstanceData
        {
            public const int Stride = 16;

            public static void Append(Vector3 loc, float size, float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = loc.X;
                dataAry[startIndex++] = loc.Y;
                dataAry[startIndex++] = loc.Z;
                dataAry[startIndex++] = size;
            }
        }

        /// <summary>
        /// Writes one label's InstanceUV entry, packed place and packed size, 8 bytes.
        /// </summary>
        public struct InstanceUvData
        {
            public const int Stride = 8;

            public static void Append(float uvStart, float uvDim, float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = uvStart;
                dataAry[startIndex++] = uvDim;
            }
        }

        /// <summary>
        /// One corner as four packed floats, XY offset then UV, matching one vec4 of the VertexData
        /// array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct VertexDef
        {
            public const int Stride = 16;
            public Vector2 XY;
            public Vector2 UV;

            public Vector4 Result
            {
                get { return new Vector4(XY.X, XY.Y, UV.X, UV.Y); }
            }

            public VertexDef(float x, float y, float u, float v)
            {
                XY = new Vector2(x, y);
                UV = new Vector2(u, v);
            }

            public void Append(float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = XY.X;
                dataAry[startIndex++] = XY.Y;
                dataAry[startIndex++] = UV.X;
                dataAry[startIndex++] = UV.Y;
            }
        }

        /// <summary>
        /// Element of the shared vertex buffer: corner number in X and label number in Y, stored as
        /// floats in 8 bytes to match the attribute stride in Render.
        /// </summary>
        public struct Vertex
        {
            public const int Stride = 8;
            public Vector2 Value;

            /// <summary>
            /// Converts the stored float back to an int by truncation.
            /// </summary>
            public int VertIndex
            {
                get { return (int)Value.X; }
            }

            public int InstanceIndex
            {
                get { return (int)Value.Y; }
            }

            public Vertex(int vertIndex, int instIndex)
            {
                Value = new Vector2(vertIndex, instIndex);
            }

            public override string ToString()
            {
                return StringTable.Lookup(128399) + VertIndex + StringTable.Lookup(36701) + InstanceIndex + StringTable.Lookup(36248);
            }
        }

        /// <summary>
        /// One deferred text draw, filled by AddText and consumed by RunFontCommands.
        /// </summary>
        public class FontCommand
        {
            public string Text;
            internal BitmapFont Font;
            public Rectangle FontArea;
            public Color FontColor;
            public AlphaBitmap Image;
        }
    }
}
