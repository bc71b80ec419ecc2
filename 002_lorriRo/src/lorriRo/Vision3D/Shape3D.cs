/*
 * Builds an aircraft-shaped mesh and draws many copies of it with one shared shader.
 * CreateAircraftShape defines 12 corner positions with matching texture coordinates, turns 13
 * triangles into per-corner position indices, and passes them to Batch.Init, which scales the
 * positions and loads the shader and texture. Callers fill a batch through AddInstance, which
 * stores each aircraft's position, yaw and velocity, and reset it with Clear. Render uploads a
 * static vertex and index buffer on first use, then draws the instances in groups of 64 through
 * uniform arrays. The shader and the uniform locations are static, so all batches share them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK;

namespace lorriRo.Vision3D
{
    public class Shape3D
    {
        /// <summary>
        /// Builds the mesh in three parallel steps: positions, one UV per position in the same
        /// order, and triangles that refer to positions by index.
        /// </summary>
        public static Shape3D.Batch CreateAircraftShape()
        {
            // Entries 0, 7 and 8 all sit at the origin and entry 11 lies far below it; Init
            // multiplies every entry by 4, so (2.5, 0, 5) becomes (10, 0, 20).
            Vector3[] vertPositions = new Vector3[12]
            {
                new Vector3(0.0f, 0.0f, 0.0f),
                new Vector3(0.0f, 2f, 5f),
                new Vector3(0.7f, 0.7f, 5f),
                new Vector3(2.5f, 0.0f, 5f),
                new Vector3(0.0f, -0.294f, 5f),
                new Vector3(-2.5f, 0.0f, 5f),
                new Vector3(-0.7f, 0.7f, 5f),
                new Vector3(0.0f, 0.0f, 0.0f),
                new Vector3(0.0f, 0.0f, 0.0f),
                new Vector3(0.075f, 0.0f, 0.15f),
                new Vector3(-0.075f, 0.0f, 0.15f),
                new Vector3(0.0f, -1000f, 0.0f)
            };
            // UV k belongs to position k; for example AddUVMap(list, 20, 6, 1) gives (120/256,
            // 20/256) = (0.46875, 0.078125).
            List<Shape3D.UVMap> list = new List<Shape3D.UVMap>(vertPositions.Length);
            Shape3D.UVMap.AddUVMap(list, 20, 6, 1);
            Shape3D.UVMap.AddUVMap(list, 20, 6, 5);
            Shape3D.UVMap.AddUVMap(list, 20, 8, 7);
            Shape3D.UVMap.AddUVMap(list, 20, 11, 8);
            Shape3D.UVMap.AddUVMap(list, 20, 6, 9);
            Shape3D.UVMap.AddUVMap(list, 20, 1, 8);
            Shape3D.UVMap.AddUVMap(list, 20, 4, 7);
            Shape3D.UVMap.AddUVMap(list, 20, 6, 12);
            Shape3D.UVMap.AddUVMap(list, 1, 32, 32);
            Shape3D.UVMap.AddUVMap(list, 1, 32, 32);
            Shape3D.UVMap.AddUVMap(list, 1, 32, 32);
            Shape3D.UVMap.AddUVMap(list, 1, 32, 32);

            // 13 triangles give 39 corners, so both lists grow past their initial capacity of 30.
            List<float> vertData = new List<float>(30);
            List<ushort> indices = new List<ushort>(30);
            Shape3D.AddTriangle(vertData, indices, 6, 2, 1);
            Shape3D.AddTriangle(vertData, indices, 6, 4, 2);
            Shape3D.AddTriangle(vertData, indices, 4, 3, 2);
            Shape3D.AddTriangle(vertData, indices, 5, 4, 6);
            Shape3D.AddTriangle(vertData, indices, 7, 3, 4);
            Shape3D.AddTriangle(vertData, indices, 5, 7, 4);
            Shape3D.AddTriangle(vertData, indices, 2, 0, 1);
            Shape3D.AddTriangle(vertData, indices, 3, 0, 2);
            Shape3D.AddTriangle(vertData, indices, 0, 6, 1);
            Shape3D.AddTriangle(vertData, indices, 0, 5, 6);
            // These last three triangles use only positions 8 to 11.
            Shape3D.AddTriangle(vertData, indices, 9, 11, 8);
            Shape3D.AddTriangle(vertData, indices, 11, 10, 8);
            Shape3D.AddTriangle(vertData, indices, 10, 11, 9);

            Shape3D.Batch batch = new Shape3D.Batch();
            // The base scale of 4 is applied to the positions inside Init.
            batch.Init(StringLookup.Get(130109), StringLookup.Get(130051), StringLookup.Get(130068), 4f, vertData.ToArray(), vertPositions, list.ToArray(), indices.ToArray());
            return batch;
        }

        /// <summary>
        /// Stores position indices, not coordinates, as floats, and numbers corners by a running
        /// count, so no corner is shared; the 13 calls produce indices 0 to 38.
        /// </summary>
        private static void AddTriangle(List<float> vertData, List<ushort> indices, int v0, int v1, int v2)
        {
            vertData.Add((float)v0);
            vertData.Add((float)v1);
            vertData.Add((float)v2);
            indices.Add((ushort)indices.Count);
            indices.Add((ushort)indices.Count);
            indices.Add((ushort)indices.Count);
        }

        /// <summary>
        /// Packs a position index into X and an instance slot into Y; the shader looks up the real
        /// position from the VertexPositions uniform.
        /// </summary>
        public struct Vertex
        {
            public Vector2 Value;
            /// <summary>
            /// 8 bytes is two 4-byte floats, which is the stride Render gives VertexAttribPointer.
            /// </summary>
            public const int Stride = 8;

            public int PosIndex
            {
                get
                {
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

            /// <summary>
            /// The slot is stored as a float; slots stay below 64, so the value is exact.
            /// </summary>
            public Vertex(float posIndex, int instIndex)
                : this()
            {
                this.Value = new Vector2(posIndex, (float)instIndex);
            }

            public override string ToString()
            {
                return StringLookup.Get(128399) + (object)this.Value + StringLookup.Get(36248);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct UVMap
        {
            public const int ImageSize = 256;
            /// <summary>
            /// Equals 1/256, matching ImageSize.
            /// </summary>
            public const float InvImageSize = 0.00390625f;
            public Vector2 UV;
            public const int Stride = 8;

            public static void AddUVMap(List<Shape3D.UVMap> list, int multiple, int u, int v)
            {
                // Turns pixel units into 0..1 coordinates: (1, 32, 32) gives (0.125, 0.125).
                Shape3D.UVMap uvMap = new Shape3D.UVMap((float)(0.00390625 * (double)(multiple * u)), (float)(0.00390625 * (double)(multiple * v)));
                list.Add(uvMap);
            }

            private UVMap(float a, float b)
                : this()
            {
                this.UV = new Vector2(a, b);
            }

            public override string ToString()
            {
                return StringLookup.Get(130875) + (object)this.UV + StringLookup.Get(36248);
            }
        }

        /// <summary>
        /// Holds one mesh plus up to MaxInstances placements of it; Init must run before
        /// AddInstance or Render, since it creates the instance arrays and the shader.
        /// </summary>
        public class Batch
        {
            public int InstanceCount;
            public Vector3[] AllInstancesVelocity;
            public Time TimeOfLastUpdate;
            public Vector4[] AllInstancesPosYaw;
            private IntPtr velocityMemory;
            private int velocityMemorySize;
            /// <summary>
            /// Static uniform locations are looked up once for the shared shader and reused by
            /// every batch.
            /// </summary>
            private static int velocityLocation = -1;
            public Vector3[] BaseVertexPositions;
            private IntPtr positionMemory;
            private int positionMemorySize;
            private static int positionLocation = -1;
            public Shape3D.UVMap[] BaseVertexUV;
            private IntPtr uvMemory;
            private int uvMemorySize;
            private static int uvLocation = -1;
            public float[] BaseVertexData;
            public ushort[] BaseIndices;
            private ushort[] instanceIndices;
            private IntPtr indexMemory;
            private int indexMemorySize;
            private Vector2[] instanceVertices;
            private IntPtr vertexMemory;
            private int vertexMemorySize;
            public bool IsDirty;
            public static ShaderProgram Shader;
            public const int MaxInstances = 256;
            /// <summary>
            /// Instances drawn per pass; the vertex and index buffers hold this many copies of the
            /// mesh.
            /// </summary>
            public const int MaxShaderInstances = 64;
            private static int instanceUniformLocation = -1;
            private static int sizeUniformLocation = -1;
            private static int textureUniformLocation = -1;
            private static int timeUniformLocation = -1;
            private iTexture texture;
            private Sprite.Batch iconBatch;
            public Settings3D.Size Size;
            private int vertexBuffer = -1;
            private int indexBuffer = -1;
            /// <summary>
            /// Render picks the entry by the Size value, clamped to the last entry, and sends it to
            /// the Scaling uniform.
            /// </summary>
            public Vector2[] Sizes = new Vector2[]
            {
                new Vector2(0.004f, 250f),
                new Vector2(0.005f, 300f),
                new Vector2(0.0062f, 350f),
                new Vector2(0.0075f, 400f),
                new Vector2(0.009f, 500f)
            };
            /// <summary>
            /// Sent to the ColorScaling uniform on each Render.
            /// </summary>
            public float ThrobFactor = 1f;

            public void Init(string shaderName, string texturePath, string iconPath, float baseScale, float[] vertData, Vector3[] vertPositions, Shape3D.UVMap[] vertUV, ushort[] indices)
            {
                // Scales the caller's array in place and keeps it, so passing the same array to
                // Init twice would scale it twice.
                for (int index = 0; index < vertPositions.Length; ++index)
                {
                    vertPositions[index] = vertPositions[index] * baseScale;
                }
                this.BaseVertexData = vertData;
                this.BaseVertexPositions = vertPositions;
                this.BaseVertexUV = vertUV;
                this.BaseIndices = indices;
                this.AllInstancesPosYaw = new Vector4[MaxInstances];
                this.AllInstancesVelocity = new Vector3[MaxInstances];
                // Loads the shader into the static field only if it is not already set, so every
                // batch uses the same program.
                ShaderProgram.GetOrCreate(shaderName, ref Shape3D.Batch.Shader);
                this.texture = Graphics2.Instance.GetOrLoadTexture(texturePath, true);
            }

            public void Dispose()
            {
                // Frees this batch's GPU buffers and memory; the shared shader is released only by
                // OnDisposeAll.
                OGL.ReleaseMemory(this.velocityMemorySize, ref this.velocityMemory);
                OGL.ReleaseMemory(this.positionMemorySize, ref this.positionMemory);
                OGL.ReleaseMemory(this.uvMemorySize, ref this.uvMemory);
                OGL.ReleaseMemory(this.indexMemorySize, ref this.indexMemory);
                OGL.DeleteBuffer(ref this.vertexBuffer);
                OGL.ReleaseMemory(this.vertexMemorySize, ref this.vertexMemory);
                OGL.DeleteBuffer(ref this.indexBuffer);
            }

            public static void OnDisposeAll()
            {
                OGL.DeleteShader(ref Shape3D.Batch.Shader);
                // Resetting this one location is enough, because Render looks up all the locations
                // again whenever it is -1.
                Shape3D.Batch.instanceUniformLocation = -1;
            }

            /// <summary>
            /// Returns the slot used. Positions and velocities are in the same world units as
            /// Terrain3D, with velocity per millisecond, so that msecAge can move the point
            /// forward.
            /// </summary>
            public ushort AddInstance(Coordinate loc, Altitude msl, Angle yaw, Speed speed, VerticalSpeed vertSpeed, float msecAge)
            {
                int index = this.InstanceCount;
                // When full, the last slot (255) is overwritten, and the count goes back to 256
                // after the increment below.
                if (this.InstanceCount >= MaxInstances)
                {
                    Log.WarnLimited(StringLookup.Get(130245), new object[0]);
                    --index;
                    --this.InstanceCount;
                }
                Vector3 point;
                Vector3 velocity;
                Terrain3D.Instance.GetPositionAndVelocity(loc, msl, yaw, speed, vertSpeed, out point, out velocity);
                this.AllInstancesVelocity[index] = velocity;
                // Moves the point forward to the present, for example by 500 ms times the velocity
                // for a report 500 ms old.
                point = point + msecAge * velocity;
                float yScale = Terrain3D.YScale;
                Altitude elevation = Terrain3D.GetElevation(loc);
                // Keeps the marker from being drawn below the terrain surface at its location.
                float groundY = yScale * elevation.Feet;
                if (point.Y < groundY)
                    point.Y = groundY;
                // W carries the yaw in radians for the shader to rotate by.
                this.AllInstancesPosYaw[index] = new Vector4(point, (float)yaw.InRadians());
                ++this.InstanceCount;
                return (ushort)index;
            }

            public void Clear()
            {
                // Slot data is left in place and overwritten by the next AddInstance calls.
                this.InstanceCount = 0;
            }

            private static int mvpUniformLocation = -1;
            private static int camPosUniformLocation = -1;

            /// <summary>
            /// Draws every instance of the shape, MaxShaderInstances per pass. Each triangle corner
            /// carries its position index and the instance slot; instances are moved on by their
            /// velocity for the time since TimeOfLastUpdate.
            /// </summary>
            public unsafe void Render(Matrix4 mvp, Vector3 camPos)
            {
                // Nothing is drawn, and no buffer or uniform is set up, until at least one
                // instance exists.
                if (this.InstanceCount == 0)
                    return;

                int cornerCount = this.BaseIndices.Length;
                // vertexBuffer stays -1 until GenBuffers runs, so this block builds the buffers
                // once per batch.
                if (this.vertexBuffer == -1)
                {
                    this.instanceVertices = new Vector2[cornerCount * MaxShaderInstances];
                    this.instanceIndices = new ushort[cornerCount * MaxShaderInstances];
                    for (int i = 0, k = 0; i < MaxShaderInstances; i++)
                    {
                        for (int c = 0; c < cornerCount; c++, k++)
                        {
                            this.instanceVertices[k] = new Shape3D.Vertex(this.BaseVertexData[c], i).Value;
                            // Shifts each copy's indices by 39 per slot; slot 63 uses 2457 to
                            // 2495, which fits in a ushort.
                            this.instanceIndices[k] = (ushort)(this.BaseIndices[c] + i * cornerCount);
                        }
                    }
                    // 8 bytes per Vector2 and 2 bytes per ushort.
                    this.vertexMemorySize = this.instanceVertices.Length * Shape3D.Vertex.Stride;
                    this.indexMemorySize = this.instanceIndices.Length * 2;
                    OGL.GenBuffers("shape3d vertices", 1, out this.vertexBuffer);
                    OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ArrayBuffer, this.vertexBuffer);
                    fixed (Vector2* pv = this.instanceVertices)
                        OpenTK.Graphics.ES20.GL.BufferData(OGL.BufferTarget.ArrayBuffer, (IntPtr)this.vertexMemorySize, (IntPtr)pv, OGL.BufferUsageHint.StaticDraw);
                    OGL.GenBuffers("shape3d indices", 1, out this.indexBuffer);
                    OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ElementArrayBuffer, this.indexBuffer);
                    fixed (ushort* pi = this.instanceIndices)
                        OpenTK.Graphics.ES20.GL.BufferData(OGL.BufferTarget.ElementArrayBuffer, (IntPtr)this.indexMemorySize, (IntPtr)pi, OGL.BufferUsageHint.StaticDraw);
                }

                // All seven locations are fetched together, keyed on instanceUniformLocation
                // alone.
                if (instanceUniformLocation == -1)
                {
                    mvpUniformLocation = OGL.GetUniformLocation(Shader.Id, "MVP");
                    camPosUniformLocation = OGL.GetUniformLocation(Shader.Id, "CamPosWorld");
                    sizeUniformLocation = OGL.GetUniformLocation(Shader.Id, "Scaling");
                    instanceUniformLocation = OGL.GetUniformLocation(Shader.Id, "InstanceData");
                    positionLocation = OGL.GetUniformLocation(Shader.Id, "VertexPositions");
                    uvLocation = OGL.GetUniformLocation(Shader.Id, "VertexUVs");
                    textureUniformLocation = OGL.GetUniformLocation(Shader.Id, "ColorScaling");
                }
                // A negative ID means the texture is not on the GPU yet.
                if (this.texture.ID < 0)
                    this.texture.EnsureLoaded();

                OpenTK.Graphics.ES20.GL.UseProgram(Shader.Id);
                OGL.UniformMatrix4(mvpUniformLocation, false, ref mvp);
                OGL.Uniform3(camPosUniformLocation, ref camPos);
                OGL.Uniform2(sizeUniformLocation, this.Sizes[Math.Min((int)this.Size, this.Sizes.Length - 1)]);
                OpenTK.Graphics.ES20.GL.Uniform1(textureUniformLocation, this.ThrobFactor);
                // At most 16 positions and UVs are sent; this mesh has 12 of each.
                fixed (Vector3* pp = this.BaseVertexPositions)
                    OpenTK.Graphics.ES20.GL.Uniform3(positionLocation, Math.Min(this.BaseVertexPositions.Length, 16), (float*)pp);
                fixed (Shape3D.UVMap* pu = this.BaseVertexUV)
                    OpenTK.Graphics.ES20.GL.Uniform2(uvLocation, Math.Min(this.BaseVertexUV.Length, 16), (float*)pu);
                OpenTK.Graphics.ES20.GL.BindTexture(OGL.TextureTarget.Texture2D, this.texture.ID);

                OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ArrayBuffer, this.vertexBuffer);
                // Attribute 0 reads the packed (position index, slot) pair from each vertex.
                OpenTK.Graphics.ES20.GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, Shape3D.Vertex.Stride, IntPtr.Zero);
                OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(0);
                OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ElementArrayBuffer, this.indexBuffer);

                // With no update time set, instances are drawn exactly where they were stored.
                float age = this.TimeOfLastUpdate.Milliseconds <= 0 ? 0f : Time.ApplicationTime.Milliseconds - this.TimeOfLastUpdate.Milliseconds;
                Vector4[] moved = new Vector4[MaxShaderInstances];
                // For 150 instances this gives passes of 64, 64 and 22.
                for (int first = 0; first < this.InstanceCount; first += MaxShaderInstances)
                {
                    int n = Math.Min(MaxShaderInstances, this.InstanceCount - first);
                    for (int i = 0; i < n; i++)
                    {
                        Vector4 py = this.AllInstancesPosYaw[first + i];
                        // The same millisecond age moves every instance along its own velocity.
                        moved[i] = new Vector4(py.Xyz + age * this.AllInstancesVelocity[first + i], py.W);
                    }
                    fixed (Vector4* pm = moved)
                        OpenTK.Graphics.ES20.GL.Uniform4(instanceUniformLocation, n, (float*)pm);
                    // Every pass draws from offset 0, because the shader picks each instance's
                    // data by slot 0 to n-1 from InstanceData.
                    OpenTK.Graphics.ES20.GL.DrawElements(OGL.PrimitiveType.Triangles, n * cornerCount, OGL.DrawElementsType.UnsignedShort, IntPtr.Zero);
                }

                this.IsDirty = false;
                // Switches back to the terrain program so the terrain code finds it active.
                OpenTK.Graphics.ES20.GL.UseProgram(Terrain3D.TerrainShader.Id);
            }
        }
    }
}
