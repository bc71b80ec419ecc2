/*
 * Draws text as instanced, textured quads through OpenGL ES 2.0 calls. A Batch gathers glyph
 * instances through AddInstance, each a position plus a size and image index. Render uploads them
 * as uniform arrays in groups of up to MaxShaderInstances and draws them against one index buffer
 * and one vertex buffer that every batch shares and that are built on first use. The vertex stream
 * carries only corner and slot numbers; corner offsets, UV corners and instance data travel as
 * uniforms. UVMap builds four texture corners per glyph in one shared static list, so CreateUVMap
 * must come before AddUVMap and the result must be copied before the next CreateUVMap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace lorriRo.Vision3D
{
	public class Font
	{
		public class Batch
		{
			/// <summary>
			/// Starts true and is cleared only at the end of a Render that had at least one
			/// instance to draw.
			/// </summary>
			public bool IsDirty = true;

			/// <summary>
			/// AddInstance drops glyphs beyond MaxInstances. MaxShaderInstances is both the quads
			/// per draw call and the number of quads baked into the static buffers: 64 quads give
			/// 256 vertices and 384 indices, which fits in ushort.
			/// </summary>
			public const int MaxInstances = 1024;
			public const int MaxShaderInstances = 64;

			private nint m_instancesPosGCHandle;
			private nint m_instancesScaleImgGCHandle;
			private nint m_uvMapsGCHandle;

			public int InstanceCount;
			/// <summary>
			/// Each instance owns three floats from index slot*3. Render reads only the first two
			/// as x and y.
			/// </summary>
			public float[] InstancesPos;
			/// <summary>
			/// X is the glyph size and Y is img*4, the index of the glyph's first of four UVMap
			/// entries. For example, img 2 is stored as 8.
			/// </summary>
			public OpenTK.Vector2[] InstancesScaleImg;
			public UVMap[] UVMaps;
			public OpenTK.Vector2 Scale = new OpenTK.Vector2(1f, 1f);

			public const int BaseVertexCount = 4;
			public const int BaseIndexCount = 6;

			private iTexture m_texture;
			private int m_uvMapBufferID;

			/// <summary>
			/// These are shared by every batch. A value of -1, set in the static constructor, means
			/// not yet created.
			/// </summary>
			private static int s_vertexBufferID, s_indexBufferID;
			private static ushort[] s_indexAry;
			private static OpenTK.Vector2[] s_vertexAry;
			private static float[] s_vertexDef;
			private static int s_vertexAryBytes, s_vertexDefBytes, s_indexAryBytes;
			private static int s_instancePosBufferBytes, s_instanceScaleImgBufferBytes;
			private static nint s_indexGCHandle, s_vertexGCHandle;
			private static nint s_vertexDefGCHandle;
			private static int s_vertexDefBufferID, s_instancePosBuffer, s_instanceScaleImgBuffer;
			private static int s_vertexAryCount, s_indexAryCount;

			public static ShaderProgram Shader;
			private OpenTK.Vector2 m_baseUVScale;
			/// <summary>
			/// baseScale only matters to the batch whose Render first builds the static tables. The
			/// corner offsets it gives are then used by all batches.
			/// </summary>
			public Batch(string shaderName, UVMap[] uvMaps, OpenTK.Vector2 baseScale, string texturePath)
			{
				UVMaps = uvMaps;
				InstancesPos = new float[MaxInstances * 3];
				InstancesScaleImg = new OpenTK.Vector2[MaxInstances];
				m_baseUVScale = baseScale;
				ShaderProgram.GetOrCreate(shaderName, ref Shader);
				// Textures come from the Graphics2 registry by path, so batches using the same
				// atlas share one iTexture.
				m_texture = Graphics2.Instance.GetOrLoadTexture(texturePath, true);
			}

			/// <summary>
			/// Frees only this batch's memory. The shared shader and buffers stay until
			/// OnDisposeAll.
			/// </summary>
			public void Dispose()
			{
				OGL.ReleaseMemory(s_instancePosBufferBytes, ref m_instancesPosGCHandle);
				OGL.ReleaseMemory(s_instanceScaleImgBufferBytes, ref m_instancesScaleImgGCHandle);
				OGL.ReleaseMemory(m_uvMapBufferID, ref m_uvMapsGCHandle);
			}

			public static void OnDisposeAll()
			{
				OGL.DeleteShader(ref Shader);
				OGL.DeleteBuffer(ref s_vertexBufferID);
				OGL.ReleaseMemory(s_indexAryBytes, ref s_indexGCHandle);
				OGL.ReleaseMemory(s_vertexAryBytes, ref s_vertexGCHandle);
				OGL.ReleaseMemory(s_vertexDefBytes, ref s_vertexDefGCHandle);
			}

			/// <summary>
			/// Builds the static index, vertex and corner tables once, plus their byte sizes.
			/// Render calls it when s_indexAry is still null.
			/// </summary>
			private void QueryBufferSizes()
			{
				ushort[] indexes = new ushort[] { 0, 1, 2, 3, 2, 1 };
				int indexCounter = 0;
				int vertexOffset = 0;

				s_indexAry = new ushort[BaseIndexCount * MaxShaderInstances];
				for (int instance = 0; instance < MaxShaderInstances; instance++)
				{
					for (int i = 0; i < BaseIndexCount; i++)
					{
						// Each quad reuses the pattern 0,1,2,3,2,1 shifted by 4 per slot, giving
						// two triangles that share the 1–2 edge. Slot 1, for example, gives
						// 4,5,6,7,6,5.
						s_indexAry[indexCounter++] = (ushort)(indexes[i] + vertexOffset);
					}
					vertexOffset += BaseVertexCount;
				}

				s_vertexAry = new OpenTK.Vector2[BaseVertexCount * MaxShaderInstances];
				int vertexCounter = 0;
				for (int instance = 0; instance < MaxShaderInstances; instance++)
				{
					for (int i = 0; i < BaseVertexCount; i++)
					{
						// A vertex stores (corner, slot) as floats rather than a position. For
						// example, corner 2 of slot 3 is (2,3).
						s_vertexAry[vertexCounter++] = new Vertex(i, instance).Value;
					}
				}

				s_vertexDef = new float[BaseVertexCount * 2];
				// The corner order (-x,-y), (x,-y), (-x,y), (x,y) matches the order of AddUVMap.
				// Corner 0 takes min u with max v, so image rows run opposite to screen y.
				AppendVertexDef(new VertexDef[]
				{
					new VertexDef(-m_baseUVScale.X, -m_baseUVScale.Y),
					new VertexDef(m_baseUVScale.X, -m_baseUVScale.Y),
					new VertexDef(-m_baseUVScale.X, m_baseUVScale.Y),
					new VertexDef(m_baseUVScale.X, m_baseUVScale.Y)
				});

				s_vertexAryBytes = s_vertexAry.Length * Vertex.Stride;
				s_vertexDefBytes = s_vertexDef.Length * sizeof(float);
				s_indexAryBytes = s_indexAry.Length * sizeof(ushort);
				s_instancePosBufferBytes = MaxInstances * InstanceData.PosStride;
				s_instanceScaleImgBufferBytes = MaxInstances * InstanceData.ScaleImgStride;
			}
			private void AppendVertexDef(params VertexDef[] vertexBuffer)
			{
				// Writing always starts at index 0, so each call overwrites s_vertexDef from the
				// start.
				int i = 0;
				for (int order = 0; order < vertexBuffer.Length; order++)
				{
					VertexDef vertexDef = vertexBuffer[order];
					vertexDef.Append(s_vertexDef, ref i);
				}
			}

			public void AddInstance(float x, float y, float size, int img)
			{
				// When the batch is full the glyph is silently dropped after a warning, and the
				// count stays at MaxInstances.
				if (InstanceCount >= MaxInstances)
				{
					Log.WarnLimited("Font too big!");
					return;
				}

				int instancePosIndex = InstanceCount * 3;
				int instanceScaleImgIndex = InstanceCount;
				InstanceData.AppendPos(x, y, InstancesPos, ref instancePosIndex);
				InstanceData.AppendScaleImg(size, img * 4, InstancesScaleImg, ref instanceScaleImgIndex);

				InstanceCount++;
			}

			public void Clear()
			{
				// Only the count is reset. Old array contents stay and are overwritten by later
				// AddInstance calls.
				InstanceCount = 0;
			}

			/// <summary>
			/// s_uScale = -1 is the single marker that all five uniform locations still need
			/// looking up from the shared shader.
			/// </summary>
			private static int s_uScale = -1, s_uUVMap, s_uVertexData, s_uInstancesPos, s_uInstancesScaleImg;

			/// <summary>
			/// Draws the glyph quads in screen space, MaxShaderInstances per pass; each pass
			/// uploads that many positions and scale/image pairs into the shader arrays.
			/// </summary>
			public unsafe void Render()
			{
				// Returns before any GL state changes, so IsDirty stays set.
				if (InstanceCount == 0)
					return;
				if (s_indexAry == null)
					QueryBufferSizes();
				if (s_indexBufferID == -1)
				{
					OGL.GenBuffers("font indices", 1, out s_indexBufferID);
					OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ElementArrayBuffer, s_indexBufferID);
					fixed (ushort* pi = s_indexAry)
						OpenTK.Graphics.ES20.GL.BufferData(OGL.BufferTarget.ElementArrayBuffer, (IntPtr)s_indexAryBytes, (IntPtr)pi, OGL.BufferUsageHint.StaticDraw);
					s_indexAryCount = s_indexAry.Length;
				}
				if (s_vertexBufferID == -1)
				{
					OGL.GenBuffers("font vertices", 1, out s_vertexBufferID);
					OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ArrayBuffer, s_vertexBufferID);
					fixed (OpenTK.Vector2* pv = s_vertexAry)
						OpenTK.Graphics.ES20.GL.BufferData(OGL.BufferTarget.ArrayBuffer, (IntPtr)s_vertexAryBytes, (IntPtr)pv, OGL.BufferUsageHint.StaticDraw);
					s_vertexAryCount = s_vertexAry.Length;
				}
				if (s_uScale == -1)
				{
					s_uScale = OGL.GetUniformLocation(Shader.Id, "Scale");
					s_uUVMap = OGL.GetUniformLocation(Shader.Id, "UVMap");
					s_uVertexData = OGL.GetUniformLocation(Shader.Id, "VertexData");
					s_uInstancesPos = OGL.GetUniformLocation(Shader.Id, "InstancesPos");
					s_uInstancesScaleImg = OGL.GetUniformLocation(Shader.Id, "InstancesScaleImg");
				}
				// Loads the texture lazily if it has no GL ID yet, for example after
				// ReleaseTextures.
				if (m_texture.ID < 0)
					m_texture.EnsureLoaded();

				OpenTK.Graphics.ES20.GL.UseProgram(Shader.Id);
				OGL.EnableBlend();
				// Turning off the depth test draws the text over the scene. It is turned back on
				// after the passes.
				OpenTK.Graphics.ES20.GL.Disable(OGL.EnableCap.DepthTest);
				OGL.Uniform2(s_uScale, Scale);
				fixed (UVMap* puv = UVMaps)
					OpenTK.Graphics.ES20.GL.Uniform2(s_uUVMap, Math.Min(UVMaps.Length, 80), (float*)puv);
				fixed (float* pd = s_vertexDef)
					OpenTK.Graphics.ES20.GL.Uniform2(s_uVertexData, BaseVertexCount, pd);
				OpenTK.Graphics.ES20.GL.BindTexture(OGL.TextureTarget.Texture2D, m_texture.ID);
				OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ArrayBuffer, s_vertexBufferID);
				OpenTK.Graphics.ES20.GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
				OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(0);
				OpenTK.Graphics.ES20.GL.BindBuffer(OGL.BufferTarget.ElementArrayBuffer, s_indexBufferID);

				// Positions are held three floats apart but the shader takes x and y only.
				float* pos = stackalloc float[2 * MaxShaderInstances];
				fixed (OpenTK.Vector2* pScale = InstancesScaleImg)
				{
					// With InstanceCount 150, the passes draw 64, 64 and 22 quads. Each pass draws
					// from the start of the index buffer, so vertex slots 0..n-1 address the
					// uniform arrays just uploaded.
					for (int first = 0; first < InstanceCount; first += MaxShaderInstances)
					{
						int n = Math.Min(MaxShaderInstances, InstanceCount - first);
						for (int i = 0; i < n; i++)
						{
							pos[2 * i] = InstancesPos[3 * (first + i)];
							pos[2 * i + 1] = InstancesPos[3 * (first + i) + 1];
						}
						OpenTK.Graphics.ES20.GL.Uniform2(s_uInstancesPos, n, pos);
						// Pointer arithmetic steps whole Vector2 elements, so pScale + first
						// points at the scale/image pair of the pass's first instance.
						OpenTK.Graphics.ES20.GL.Uniform2(s_uInstancesScaleImg, n, (float*)(pScale + first));
						OpenTK.Graphics.ES20.GL.DrawElements(OGL.PrimitiveType.Triangles, n * BaseIndexCount, OGL.DrawElementsType.UnsignedShort, IntPtr.Zero);
					}
				}

				IsDirty = false;
				OpenTK.Graphics.ES20.GL.Enable(OGL.EnableCap.DepthTest);
				OGL.DisableBlend();
				// Leaves the terrain shader bound, which later code drawing terrain relies on.
				OpenTK.Graphics.ES20.GL.UseProgram(Terrain3D.TerrainShader.Id);
			}

			static Batch()
			{
				s_vertexBufferID = -1;
				s_indexBufferID = -1;
				s_vertexDefBufferID = -1;
				s_instancePosBuffer = -1;
				s_instanceScaleImgBuffer = -1;
				s_vertexAryCount = -1;
				s_indexAryCount = -1;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct UVMap
		{
			public const int Stride = 8;
			public OpenTK.Vector2 UV;
			/// <summary>
			/// The setter keeps InvImageSize in step. InvImageSize stays 0 until the setter runs,
			/// so AddUVMap needs a prior CreateUVMap.
			/// </summary>
			static int _imageSize = 2048;
			public static int ImageSize
			{
				get { return _imageSize; }
				set
				{
					_imageSize = value;
					InvImageSize = 1f / _imageSize;
				}
			}
			public static float InvImageSize;

			static List<UVMap> s_uvMapList = new List<UVMap>();
			/// <summary>
			/// Returns the shared list after clearing it. Any earlier result from it is emptied
			/// too.
			/// </summary>
			public static List<UVMap> CreateUVMap(int imageSize)
			{
				ImageSize = imageSize;
				s_uvMapList.Clear();
				return s_uvMapList;
			}

			public static void AddUVMap(int minX, int minY, int maxX, int maxY)
			{
				// Turns a pixel rectangle into normalized UVs. For a 256 image, (1,141)–(24,171)
				// gives min (0.0039, 0.5508) and max (0.09375, 0.668).
				OpenTK.Vector2 min = InvImageSize * new OpenTK.Vector2(minX, minY);
				OpenTK.Vector2 max = InvImageSize * new OpenTK.Vector2(maxX, maxY);

				s_uvMapList.Add(new UVMap(min.X, max.Y));
				s_uvMapList.Add(new UVMap(max.X, max.Y));
				s_uvMapList.Add(new UVMap(min.X, min.Y));
				s_uvMapList.Add(new UVMap(max.X, min.Y));
			}
			private UVMap(float u, float v)
			{
				UV = new OpenTK.Vector2(u, v);
			}
			public override string ToString()
			{
				return $"UVMap {UV}";
			}
		}
		public struct InstanceData
		{
			public const int PosStride = 8;
			public const int ScaleImgStride = 8;
			public static void AppendPos(float x, float y, float[] dataAry, ref int startIndex)
			{
				dataAry[startIndex++] = x;
				dataAry[startIndex++] = y;
			}

			public static void AppendScaleImg(float scale, int img, OpenTK.Vector2[] dataAry, ref int startIndex)
			{
				dataAry[startIndex++] = new OpenTK.Vector2(scale, img);
			}
		}
		public struct Vertex
		{
			public const int Stride = 8;
			public OpenTK.Vector2 Value;
			/// <summary>
			/// These read the float pair back as corner and slot numbers, truncating toward zero.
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
				Value = new OpenTK.Vector2(vertIndex, instIndex);
			}
			public override string ToString()
			{
				return $"Vertex {VertIndex}, {InstanceIndex}";
			}
		}
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct VertexDef
		{
			public const int Stride = 8;
			public OpenTK.Vector2 XY;
			public VertexDef(float x, float y)
			{
				XY = new OpenTK.Vector2(x, y);
			}

			public void Append(float[] dataAry, ref int startIndex)
			{
				dataAry[startIndex++] = XY.X;
				dataAry[startIndex++] = XY.Y;
			}
		}

		private static UVMap[] s_numberUVMaps;
		/// <summary>
		/// Built once on first access from a 256-pixel atlas, with 23×30 cells starting at (1,141)
		/// and stepping 25 pixels. With a loop bound of 1, only the first cell is added, giving
		/// four entries. ToArray copies the shared list, so later CreateUVMap calls leave this
		/// array intact.
		/// </summary>
		public static UVMap[] NumberUVMaps
		{
			get
			{
				if (s_numberUVMaps == null)
				{
					int crntX, startX, startY, width, height, stepX, imgSize;
					imgSize = 256;
					width = 23;
					height = 30;
					startX = 1;
					startY = 141;
					stepX = 25;

					List<UVMap> uvmaps = UVMap.CreateUVMap(imgSize);

					for (int i = 0; i < 1; ++i)
					{
						crntX = startX + i * stepX;
						UVMap.AddUVMap(crntX, startY, crntX + width, startY + height);
					}

					s_numberUVMaps = uvmaps.ToArray();
				}
				return s_numberUVMaps;
			}
		}
	}
}
