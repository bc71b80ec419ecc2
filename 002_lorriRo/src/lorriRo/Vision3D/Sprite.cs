namespace lorriRo.Vision3D
{
    /// <summary>
    /// Class to encapsulate a batch of instanced sprites.
    /// </summary>
    public class Sprite
    {
        private static Sprite.UVMap[] obstructionUVMaps = null;
        /// <summary>
        /// A collection of tex-coords for material charactistics of the
        /// obstruction size and danger symbols
        /// </summary>
        public static Sprite.UVMap[] ObstructionUVMaps
        {
            get
            {
                Sprite.UVMap[] uvMapArray = Sprite.obstructionUVMaps;
                // The maps are built on first access and cached; later reads return the same
                // array.
                if (uvMapArray == null)
                {
                    // CreateUVMap clears and returns the single shared list that AddUVMap appends
                    // to, so the AddUVMap calls must follow it directly and no other map may be
                    // built in between, or entries mix.
                    System.Collections.Generic.List<Sprite.UVMap> uvMapList = Sprite.UVMap.CreateUVMap(512);
                    // Each call adds one image as four corners in pixels of the 512 sheet; the
                    // order of these calls sets the image numbers passed to AddSprite, starting at
                    // 0.
                    Sprite.UVMap.AddUVMap(0, 0, 104, 260);
                    Sprite.UVMap.AddUVMap(112, 0, 240, 124);
                    Sprite.UVMap.AddUVMap(112, 138, 256, 372);
                    Sprite.UVMap.AddUVMap(0, 268, 68, 424);
                    Sprite.UVMap.AddUVMap(266, 0, 292, 244);
                    Sprite.UVMap.AddUVMap(306, 0, 466, 258);
                    // The list is copied to an array here because the shared list is cleared and
                    // reused by the next CreateUVMap call.
                    Sprite.obstructionUVMaps = uvMapList.ToArray();
                }
                return Sprite.obstructionUVMaps;
            }
        }

        /// <summary>
        /// Class to encapsulate a sprite batch of many instances of data.
        /// </summary>
        public class Batch
        {
            /// <summary>
            /// Number of instances in this batch
            /// </summary>
            public int InstanceCount;
            /// <summary>
            /// Accumulation of instance positions and ds added to this batch
            /// </summary>
            public float[] InstancesPos;
            /// <summary>
            /// Accumulation of instance image index and scales added to this batch
            /// </summary>
            public OpenTK.Vector2[] InstancesScaleImg;
            /// <summary>
            /// Collection of uvmap data (stored in original Y down orientation)
            /// </summary>
            public Sprite.UVMap[] UVMaps;
            private nint instancePosMemory = default;
            private nint instanceScaleImgMemory = default;
            private nint auxMemory = default;
            /// <summary>
            /// Shareable shader program used in all sprite batches for a single set of textures.
            /// </summary>
            public static ShaderProgram Shader;
            /// <summary>
            /// Maximum number of sprite instances in a shader instanced draw call.
            /// </summary>
            public const int MaxInstances = 1024;
            /// <summary>
            /// Maximum number of sprite instances in an instance shader array.
            /// </summary>
            public const int MaxShaderInstances = 64;
            /// <summary>
            /// Number of vertices in a quad bill-board sprite.
            /// </summary>
            public const int BaseVertexCount = 4;
            /// <summary>
            /// Number of indices in a quad bill-board sprite.
            /// </summary>
            public const int BaseIndexCount = 6;
            private iTexture texture = null;
            private int auxMemorySize;
            private float widthRatio;
            /// <summary>
            /// Used on initialization to identify the applicable shader source code for this batch.
            /// </summary>
            public readonly string ShaderName = null;
            /// <summary>
            /// Schema object that shares a unified right triangle index on all sprite batches.
            /// </summary>
            private static int sharedIndexBuffer = -1;
            /// <summary>
            /// Schema object that shares a unified right triangle vertex offset buffer on all sprite batches.
            /// </summary>
            private static int sharedVertexOffsetBuffer = -1;
            /// <summary>
            /// Represents the base right triangle indices
            /// </summary>
            private static ushort[] baseIndices = null;
            /// <summary>
            /// Vertex and instance index pairs of the base quads of all shader instances.
            /// </summary>
            private static OpenTK.Vector2[] baseVertices = null;
            /// <summary>
            /// Corner offsets of the base quad, scaled horizontally by the width ratio.
            /// </summary>
            private static float[] quadCorners = null;
            /// <summary>
            ///Size of the vertex index buffer in bytes.
            /// </summary>
            private static int vertexBufferSize = 0;
            /// <summary>
            ///Size of the quad corner buffer in bytes.
            /// </summary>
            private static int quadBufferSize = 0;
            /// <summary>
            ///Size of the index buffer in bytes.
            /// </summary>
            private static int indexBufferSize = 0;
            /// <summary>
            ///Size of the instance position buffer in bytes.
            /// </summary>
            private static int instancePosBufferSize = 0;
            /// <summary>
            ///Size of the instance scale and image buffer in bytes.
            /// </summary>
            private static int instanceScaleImgBufferSize = 0;
            /// <summary>
            /// OpenGL buffer object ID for vertex instance data upload on a draw call.
            /// </summary>
            private static nint instanceUploadBuffer = default;
            /// <summary>
            /// OpenGL buffer object ID for shader uniform instance data upload on a draw call.
            /// </summary>
            private static nint uniformUploadBuffer = default;
            /// <summary>
            /// OpenGL buffer object ID used to lift the VAO object in VSync, avoiding gl sync stalls.
            /// </summary>
            private static nint vaoBuffer = default;
            /// <summary>
            /// Latest bound schema index object reference used to prevent re-binding same object in a loop.
            /// </summary>
            private static int lastBoundIndexBuffer = -1;
            /// <summary>
            /// Latest bound schema array object reference used to prevent re-binding same object in a loop.
            /// </summary>
            private static int lastBoundArrayObject = -1;
            /// <summary>
            /// Latest bound schema vertex offset object reference used to prevent re-binding same object in a loop.
            /// </summary>
            private static int lastBoundVertexOffsetBuffer = -1;
            /// <summary>
            /// Latest bound schema array instance buffer object reference used to prevent re-binding same object in a loop.
            /// </summary>
            private static int lastBoundInstanceBuffer = -1;
            /// <summary>
            /// Latest bound schema uniform buffer instance object reference used to prevent re-binding same object in a loop.
            /// </summary>
            private static int lastBoundUniformBuffer = -1;
            /// <summary>
            /// Used to identify that the state of the sprite batch has changed being the last draw call. Renderer uses this to decide to sync with the GPU.
            /// </summary>
            public bool IsDirty = true;

            /// <summary>
            /// Constructor.
            /// </summary>
            public Batch(string shaderName, Sprite.UVMap[] uvMaps, float widhtRatio, string texturePath)
            {
                ShaderName = shaderName;
                UVMaps = uvMaps;
                // 3072 floats is MaxInstances (1024) times three coordinates per position, so it
                // must grow with MaxInstances or AddSprite will index past the end.
                InstancesPos = new float[3072];
                InstancesScaleImg = new OpenTK.Vector2[MaxInstances];
                widthRatio = widhtRatio;
                texture = Graphics2.Instance.GetOrLoadTexture(texturePath, true);
            }

            /// <summary>
            /// Dispose the batch instance.
            /// </summary>
            public void Dispose()
            {
                // The release sizes come from the static buffer sizes, which stay 0 until
                // BuildSharedGeometry has run.
                OGL.ReleaseMemory(instancePosBufferSize, ref instancePosMemory);
                OGL.ReleaseMemory(instanceScaleImgBufferSize, ref instanceScaleImgMemory);
                OGL.ReleaseMemory(auxMemorySize, ref auxMemory);
            }

            /// <summary>
            /// Clears the shader and the shared index buffer used by all batches, and resets the
            /// cached binding so the next draw rebinds instead of trusting the deleted ID.
            /// </summary>
            public static void OnDisposeAll()
            {
                OGL.DeleteShader(ref Shader);
                OGL.DeleteBuffer(ref sharedIndexBuffer);
                lastBoundIndexBuffer = -1;
                uMvp = -1;
            }

            /// <summary>
            /// All results go into static fields shared by every batch, so the last batch to call
            /// this sets the quad corners from its own width ratio.
            /// </summary>
            private void BuildSharedGeometry()
            {
                ushort[] quadIndices = new ushort[]
                {
                    0,
                    1,
                    2,
                    3,
                    2,
                    1
                };
                // 384 indices are 64 shader instances times six indices per quad.
                Batch.baseIndices = new ushort[384];
                int index = 0;
                int vertexBase = 0;
                for (int instance = 0; instance < MaxShaderInstances; instance++)
                {
                    for (int i = 0; i < BaseIndexCount; i++)
                    {
                        // Each quad uses vertices 0..3 offset by four per instance, with triangles
                        // (0,1,2) and (3,2,1); e.g. instance 1 gives 4,5,6,7,6,5.
                        Batch.baseIndices[index++] = (ushort)(quadIndices[i] + vertexBase);
                    }
                    vertexBase += BaseVertexCount;
                }
                // 256 vertices are 64 instances times four corners; each holds the corner number
                // and instance number as floats.
                Batch.baseVertices = new OpenTK.Vector2[256];
                index = 0;
                for (int instance = 0; instance < MaxShaderInstances; instance++)
                {
                    for (int vert = 0; vert < BaseVertexCount; vert++)
                    {
                        Batch.baseVertices[index++] = new Sprite.Vertex(vert, instance).Value;
                    }
                }
                Batch.quadCorners = new float[8];
                // The quad spans -1..1 vertically and minus to plus widthRatio horizontally, so a
                // ratio of 1 is a square and the horizontal extent scales with the ratio.
                this.SetQuadCorners(new Sprite.VertexDef[]
                {
                    new Sprite.VertexDef(-this.widthRatio, -1f),
                    new Sprite.VertexDef(this.widthRatio, -1f),
                    new Sprite.VertexDef(-this.widthRatio, 1f),
                    new Sprite.VertexDef(this.widthRatio, 1f)
                });
                // Each size is in bytes: Vector2 entries are 8 bytes, ushort indices 2 bytes, the
                // 8 corner floats 32 bytes.
                Batch.vertexBufferSize = Batch.baseVertices.Length * 8;
                Batch.quadBufferSize = 32;
                Batch.indexBufferSize = Batch.baseIndices.Length * 2;
                // 12288 is 1024 instances times the 12-byte position stride; 8192 is 1024 times
                // the 8-byte scale and image stride.
                Batch.instancePosBufferSize = 12288;
                Batch.instanceScaleImgBufferSize = 8192;
            }

            private void SetQuadCorners(params Sprite.VertexDef[] verts)
            {
                int index = 0;
                foreach (Sprite.VertexDef vertexDef in verts)
                {
                    vertexDef.Append(Batch.quadCorners, ref index);
                }
            }

            /// <summary>
            /// Add a visible instance to the batched buffers.
            /// </summary>
            public void AddSprite(OpenTK.Vector3 pos, float size, int image)
            {
                // Once 1024 instances are held, further sprites are dropped with a limited warning
                // rather than growing the arrays; Clear resets the count for the next frame.
                if (this.InstanceCount >= MaxInstances)
                {
                    Log.WarnLimited(StringTable.Lookup(126463), new object[0]);
                    return;
                }
                // Positions are packed as three floats per instance, so instance 5 starts at float
                // 15; scale and image use one Vector2 per instance, so it starts at entry 5.
                int startIndex = this.InstanceCount * 3;
                int scaleIndex = this.InstanceCount;
                Sprite.InstanceData.AppendPos(pos, this.InstancesPos, ref startIndex);
                // The image number is multiplied by 4 because each AddUVMap call stores four
                // corner UVs, so image 2 starts at UV entry 8 in UVMaps.
                Sprite.InstanceData.AppendScaleImg(size, image * 4, this.InstancesScaleImg, ref scaleIndex);
                this.InstanceCount += 1;
            }

            /// <summary>
            /// Clear the batch instanced data in preparation for next render loop.
            /// </summary>
            public void Clear()
            {
                this.InstanceCount = 0;
            }

            private static int uMvp = -1;
            private static int uUVMap = -1;
            private static int uVertexData = -1;
            private static int uInstancesPos = -1;
            private static int uInstancesScaleImg = -1;

            /// <summary>
            /// Draws the batched sprites as camera-facing quads, MaxShaderInstances at a time: each
            /// pass uploads that many positions and scale/image pairs into the shader arrays.
            /// </summary>
            public unsafe void Render(OpenTK.Matrix4 mvp, OpenTK.Vector3 camPos)
            {
                if (this.InstanceCount == 0)
                    return;
                ShaderProgram.GetOrCreate(this.ShaderName, ref Shader);
                if (Batch.baseIndices == null)
                    this.BuildSharedGeometry();
                if (sharedIndexBuffer == -1)
                {
                    OGL.GenBuffers("sprite indices", 1, out sharedIndexBuffer);
                    OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ElementArrayBuffer, sharedIndexBuffer);
                    fixed (ushort* pi = Batch.baseIndices)
                        OpenTK.Graphics.ES20.GL.BufferData(OGL.BufferTarget.ElementArrayBuffer, (System.IntPtr)indexBufferSize, (System.IntPtr)pi, OGL.BufferUsageHint.StaticDraw);
                    lastBoundIndexBuffer = -1;
                }
                if (sharedVertexOffsetBuffer == -1)
                {
                    OGL.GenBuffers("sprite vertices", 1, out sharedVertexOffsetBuffer);
                    OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ArrayBuffer, sharedVertexOffsetBuffer);
                    fixed (OpenTK.Vector2* pv = Batch.baseVertices)
                        OpenTK.Graphics.ES20.GL.BufferData(OGL.BufferTarget.ArrayBuffer, (System.IntPtr)vertexBufferSize, (System.IntPtr)pv, OGL.BufferUsageHint.StaticDraw);
                }
                if (uMvp == -1)
                {
                    uMvp = OGL.GetUniformLocation(Shader.Id, "MVP");
                    uUVMap = OGL.GetUniformLocation(Shader.Id, "UVMap");
                    uVertexData = OGL.GetUniformLocation(Shader.Id, "VertexData");
                    uInstancesPos = OGL.GetUniformLocation(Shader.Id, "InstancesPos");
                    uInstancesScaleImg = OGL.GetUniformLocation(Shader.Id, "InstancesScaleImg");
                }
                if (this.texture.ID < 0)
                    this.texture.EnsureLoaded();

                OpenTK.Graphics.ES20.GL.UseProgram(Shader.Id);
                OGL.EnableBlend();
                OGL.UniformMatrix4(uMvp, false, ref mvp);
                fixed (Sprite.UVMap* puv = this.UVMaps)
                    OpenTK.Graphics.ES20.GL.Uniform2(uUVMap, System.Math.Min(this.UVMaps.Length, 80), (float*)puv);
                fixed (float* pc = Batch.quadCorners)
                    OpenTK.Graphics.ES20.GL.Uniform2(uVertexData, BaseVertexCount, pc);
                OpenTK.Graphics.ES20.GL.BindTexture(OGL.TextureTarget.Texture2D, this.texture.ID);

                OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ArrayBuffer, sharedVertexOffsetBuffer);
                OpenTK.Graphics.ES20.GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, Sprite.Vertex.Stride, System.IntPtr.Zero);
                OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(0);
                OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ElementArrayBuffer, sharedIndexBuffer);
                lastBoundIndexBuffer = sharedIndexBuffer;

                fixed (float* pPos = this.InstancesPos)
                fixed (OpenTK.Vector2* pScale = this.InstancesScaleImg)
                {
                    for (int first = 0; first < this.InstanceCount; first += MaxShaderInstances)
                    {
                        int n = System.Math.Min(MaxShaderInstances, this.InstanceCount - first);
                        OpenTK.Graphics.ES20.GL.Uniform3(uInstancesPos, n, pPos + 3 * first);
                        OpenTK.Graphics.ES20.GL.Uniform2(uInstancesScaleImg, n, (float*)(pScale + first));
                        OpenTK.Graphics.ES20.GL.DrawElements(OGL.PrimitiveType.Triangles, n * BaseIndexCount, OGL.DrawElementsType.UnsignedShort, System.IntPtr.Zero);
                    }
                }

                this.IsDirty = false;
                OGL.DisableBlend();
                OpenTK.Graphics.ES20.GL.UseProgram(Terrain3D.TerrainShader.Id);
            }
        }

        /// <summary>
        /// UV Map class per PixelType.NavaidSpriteMap image, the uvs should
        /// be in the same Y-down orientation as the source image file, because the
        /// sprite shader will flip it when rendering.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
        public struct UVMap
        {
            /// <summary>
            /// Inverse of the image size of the tex map square.
            /// </summary>
            public static float InvImageSize = 0f;
            /// <summary>
            /// Stride of this object always equal to 8 bytes.
            /// </summary>
            public const int Stride = 8;
            /// <summary>
            /// UV assumes oriented with the source images Y-down.
            /// </summary>
            public OpenTK.Vector2 UV;
            public static int ImageSize
            {
                get
                {
                    return Sprite.UVMap.imageSize;
                }
                set
                {
                    // The inverse is recomputed on every set so AddUVMap can multiply instead of
                    // divide; a size of zero makes it infinite.
                    Sprite.UVMap.imageSize = value;
                    Sprite.UVMap.InvImageSize = 1f / (float)Sprite.UVMap.imageSize;
                }
            }
            /// <summary>
            /// The default of 512 applies until ImageSize or CreateUVMap sets another size, but
            /// InvImageSize starts at 0, so AddUVMap before either of those yields all-zero UVs.
            /// </summary>
            private static int imageSize = 512;
            /// <summary>
            /// A shared list of uvmaps collected and submitted for global use.
            /// </summary>
            private static System.Collections.Generic.List<Sprite.UVMap> sharedUVMaps = new System.Collections.Generic.List<Sprite.UVMap>();

            public static System.Collections.Generic.List<Sprite.UVMap> CreateUVMap(int imageSize)
            {
                Sprite.UVMap.ImageSize = imageSize;
                Sprite.UVMap.sharedUVMaps.Clear();
                return Sprite.UVMap.sharedUVMaps;
            }

            public static void AddUVMap(int minX, int minY, int maxX, int maxY)
            {
                // Pixel coordinates become 0..1 texture coordinates by multiplying by the inverse
                // image size, e.g. 104 on a 512 sheet gives about 0.203.
                OpenTK.Vector2 vector2 = Sprite.UVMap.InvImageSize * new OpenTK.Vector2((float)minX, (float)minY);
                OpenTK.Vector2 vector = Sprite.UVMap.InvImageSize * new OpenTK.Vector2((float)maxX, (float)maxY);
                // Corners are stored as (minX,maxY), (maxX,maxY), (minX,minY), (maxX,minY),
                // matching the quad corner order (-w,-1), (w,-1), (-w,1), (w,1); both lists must
                // keep the same order or images come out mirrored.
                Sprite.UVMap.sharedUVMaps.Add(new Sprite.UVMap(vector2.X, vector.Y));
                Sprite.UVMap.sharedUVMaps.Add(new Sprite.UVMap(vector.X, vector.Y));
                Sprite.UVMap.sharedUVMaps.Add(new Sprite.UVMap(vector2.X, vector2.Y));
                Sprite.UVMap.sharedUVMaps.Add(new Sprite.UVMap(vector.X, vector2.Y));
            }

            private UVMap(float u, float v)
            {
                this.UV = new OpenTK.Vector2(u, v);
            }

            public override string ToString()
            {
                return string.Concat(StringTable.Lookup(130875), this.UV, StringTable.Lookup(36248));
            }
        }

        /// <summary>
        /// Mimics the Vector2.Data array used for populating a GL buffer object.
        /// </summary>
        public struct InstanceData
        {
            /// <summary>
            /// Memory stride of the buffer data needed on a named instance buffer.
            /// </summary>
            public const int PosStride = 12;
            /// <summary>
            /// Memory stride of the buffer data needed on a named instance buffer.
            /// </summary>
            public const int ScaleImgStride = 8;

            public static void AppendPos(OpenTK.Vector3 loc, float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = loc.X;
                dataAry[startIndex++] = loc.Y;
                dataAry[startIndex++] = loc.Z;
            }

            public static void AppendScaleImg(float scale, int img, OpenTK.Vector2[] dataAry, ref int startIndex)
            {
                // The image value is stored as a float next to the scale, so the shader receives
                // both in one Vector2.
                dataAry[startIndex++] = new OpenTK.Vector2(scale, (float)img);
            }
        }

        /// <summary>
        /// Mimics the Vector2.Data array used for populating a GL buffer object.
        /// </summary>
        public struct Vertex
        {
            /// <summary>
            /// Memory stride of the buffer data needed on a named vertex buffer.
            /// </summary>
            public const int Stride = 8;
            /// <summary>
            /// The data pushed to the GL named instance buffer.
            /// </summary>
            public OpenTK.Vector2 Value;
            public int VertIndex
            {
                get
                {
                    // The vertex data holds integers as floats, so reading them back truncates;
                    // values up to 64 instances are exact.
                    return (int)this.Value.X;
                }
            }
            public int InstanceIndex
            {
                get
                {
                    return (int)this.Value.Y;
                }
            }

            public Vertex(int vertIndex, int instIndex)
            {
                this.Value = new OpenTK.Vector2((float)vertIndex, (float)instIndex);
            }

            public override string ToString()
            {
                object[] objArray = new object[5]
                {
                    StringTable.Lookup(128399),
                    this.VertIndex,
                    StringTable.Lookup(36701),
                    this.InstanceIndex,
                    StringTable.Lookup(36248)
                };
                return string.Concat(objArray);
            }
        }

        /// <summary>
        /// Struct used internal to this class to store a two dimentional offset key
        /// for shared use amoung the batch drawer. 'Strip' class uses.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
        public struct VertexDef
        {
            /// <summary>
            /// Stride of this object always equal to 8 bytes.
            /// </summary>
            public const int Stride = 8;
            /// <summary>
            /// Value of the offset normalized
            /// </summary>
            public OpenTK.Vector2 XY;

            public VertexDef(float x, float y)
            {
                this.XY = new OpenTK.Vector2(x, y);
            }

            /// <summary>
            /// Writes two floats and advances the index by two, so consecutive calls pack corners
            /// with no gaps.
            /// </summary>
            public void Append(float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = this.XY.X;
                dataAry[startIndex++] = this.XY.Y;
            }
        }
    }
}
