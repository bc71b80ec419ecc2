/*
 * Draws a ground image for an airport as one textured quad in the 3D view. GetOrCreate takes an
 * instance from a recycle queue or makes a new one. SetAirport then fetches the image through the
 * image layer and prepares a texture object. On its first call after that, Render builds the quad
 * corners around the image's location at the airport's elevation and uploads the vertices and
 * pixels. The index buffer, shader, MVP uniform location and bitmap cache are static and shared by
 * every instance. Recycle returns an instance to the queue, and OnDisposeAll frees the queued
 * instances and the shared GL objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using OpenTK;
using OpenTK.Graphics.ES20;
using System.Runtime.InteropServices;

using static lorriRo.Bitmaps;
using Color = System.Drawing.Color;
using Coordinate = lorriRo.Coordinate;

namespace lorriRo.Vision3D
{
	public class RealView3D
	{
		public static ShaderProgram Shader;

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct Vertex
		{
			/// <summary>
			/// Twelve bytes for the three-float position plus eight for the two-float UV. Render
			/// uses this as the attribute stride and 12 as the UV offset, so it must match the
			/// field order and the sequential packing.
			/// </summary>
			public const int Stride = 20;// 12 + 8;

			public Vector3 VertexPos;

			public Vector2 UV;

			public Vertex(Vector3 pos, float u, float v)
			{
				VertexPos = pos;
				UV = new Vector2(u, v);
			}

			public override string ToString()
			{
				return StringTable.Lookup(128399) + VertexPos + StringTable.Lookup(36701) + UV + StringTable.Lookup(36248);
			}
		}

		private Vertex[] vertices;

		private int vboId = -1;
		private int indexBufferId = -1;
		private IntPtr ibo;
		private static IntPtr staticBo;
		private static int staticIndicecount;
		private static int staticIndexSize;
		private static ushort[] _indicesS;
		private static int indicesByteSize;

		private int textureId;

		public Airport.Header Airport;

		private bool isDispose;
		private bool isLoaded;

		private static Queue<RealView3D> recyclePool;
		private Vector3 center;

		private const int BMP_ROUND = 4;
		private static int bitmapIds;

		private static MapLayers.ImageLayer.BitmapCache2 locBitmaps;

		private Size textureSize;

		private bool isValid;

		private bool isDirty = true;

		private IntPtr recycledBmp = IntPtr.Zero;
		private Bitbank texBmp;
		private IntPtr pixelData;
		private int pixelDataSize;
		private Coordinate brLoc = Coordinate.Null;
		private double precisionScale = 1.0;

		private double resolution = 1;

		static RealView3D()
		{
			staticIndicecount = -1;// To tell whether we haven't build this before.

			staticIndexSize = 0;

			recyclePool = new Queue<RealView3D>();

		}

		public static RealView3D GetOrCreate(Airport.Header apt)
		{
			ShaderProgram.GetOrCreate(StringTable.Lookup(123043), ref Shader);

			// A reused instance keeps its vertex array and buffer id. SetAirport marks it dirty so
			// that Render refills them.
			RealView3D r = recyclePool.Count > 0 ? recyclePool.Dequeue() : new RealView3D();

			r.SetAirport(apt);

			return r;
		}

		private RealView3D()
		{
		}

		private void SetAirport(Airport.Header a)
		{
			isDirty = true;

			this.Airport = a;

			// The old texture is deleted and the id set to -1 so that LoadTexture generates and
			// configures a fresh one.
			OGL.DeleteTexture(ref textureId);
			textureId = -1;

			LoadTexture();
		}

		public void Recycle()
		{
			// GL objects are kept for reuse. The flag only makes Render skip this instance until
			// LoadTexture clears it again.
			isDispose = true;

			recyclePool.Enqueue(this);
		}

		public void Dispose()
		{
			OGL.DeleteBuffer(ref vboId);

			OGL.DeleteBuffer(ref staticIndicecount);

			OGL.ReleaseMemory(indicesByteSize, ref ibo);

			OGL.DeleteTexture(ref textureId);
		}

		public static void OnDisposeAll()
		{
			while (recyclePool.Count > 0)
			{
				RealView3D r = recyclePool.Dequeue();

				r.Dispose();
			}

			OGL.DeleteShader(ref Shader);

			OGL.DeleteBuffer(ref staticIndicecount);
			// Reset so that the next Render looks up the MVP location again, in whatever shader
			// exists then.
			uMvp = -1;
		}

		/// <summary>
		/// The x offset is added to world Z and the z offset to world X, so the image height runs
		/// along Z and its width along X.
		/// </summary>
		private Vector3 Point_TopRight(float x, float z)
		{
			var p = center;

			p.X += z;
			p.Z += x;

			return p;
		}

		private void InitVertexData()
		{
			var terrain = Terrain3D.Instance;

			center = terrain.GetPos3D_Ground(this.brLoc);

			center.Y = Terrain3D.YScale * this.Airport.MoreInfo.Elevation;

			double thisRadians = terrain.CenterLoc.Latitude.CosOf();

			// The per-texel scale is 3.28084 times resolution times the cosine of the terrain
			// centre latitude. Example: with resolution 1 and cosine 0.5, a 512-pixel-wide image
			// gives mpp 1.64042 and a half-width z of about 420.
			double mpp = 3.28084 * resolution * thisRadians;

			float x = (float)(mpp * (textureSize.Height * 0.5));

			float z = (float)(mpp * (textureSize.Width * 0.5));

			Vector3 topRight = Point_TopRight(-x, z);

			Vector3 bottomRight = Point_TopRight(-x, -z);

			Vector3 bottomLeft = Point_TopRight(x, -z);

			Vector3 topLeft = Point_TopRight(x, z);

			// Together with the strip indices 0 to 3, this order (bottomLeft, topLeft,
			// bottomRight, topRight) makes two triangles that cover the whole quad.
			vertices[0] = new Vertex(bottomLeft, 0, 1);
			vertices[1] = new Vertex(topLeft, 1, 1);
			vertices[2] = new Vertex(bottomRight, 0, 0);
			vertices[3] = new Vertex(topRight, 1, 0);
		}

		private static int uMvp = -1;

		/// <summary>
		/// Draws the plate as one textured quad. The first call after SetAirport builds and uploads
		/// its four corners and its texture; the four-index strip is shared by all plates.
		/// </summary>
		public unsafe void Render(Matrix4 mvp, Vector3 camPos)
		{
			if (isDispose || !isValid) return;

			// Built once and shared by all instances. A value of -1 means no index buffer has been
			// generated yet.
			if (staticIndicecount == -1)
			{
				_indicesS = new ushort[] { 0, 1, 2, 3 };
				staticIndexSize = _indicesS.Length;
				OGL.GenBuffers("realview indices", 1, out staticIndicecount);
				GL.BindBuffer(BufferTarget.ElementArrayBuffer, staticIndicecount);
				fixed (ushort* pi = _indicesS)
					GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)(2 * staticIndexSize), (IntPtr)pi, BufferUsageHint.StaticDraw);
			}

			// Pixels are uploaded here rather than in LoadTexture, so they go up with the first
			// vertex upload after SetAirport.
			if (isDirty)
			{
				isDirty = false;
				if (vertices == null) vertices = new Vertex[4];
				InitVertexData();

				if (vboId == -1) OGL.GenBuffers("realview", 1, out vboId);
				GL.BindBuffer(BufferTarget.ArrayBuffer, vboId);
				fixed (Vertex* pv = vertices)
					GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(vertices.Length * Vertex.Stride), (IntPtr)pv, BufferUsageHint.StaticDraw);

				GL.BindTexture(TextureTarget.Texture2D, textureId);
				OGL.TexImage2D(textureSize.Width, textureSize.Height, texBmp.pBits);
			}

			GL.UseProgram(Shader.Id);
			if (uMvp == -1) uMvp = OGL.GetUniformLocation(Shader.Id, "MVP");
			OGL.UniformMatrix4(uMvp, false, ref mvp);

			GL.BindTexture(TextureTarget.Texture2D, textureId);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vboId);
			GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
			GL.EnableVertexAttribArray(0);
			GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, Vertex.Stride, new IntPtr(12));
			GL.EnableVertexAttribArray(1);
			GL.BindBuffer(BufferTarget.ElementArrayBuffer, staticIndicecount);
			GL.DrawElements(PrimitiveType.TriangleStrip, staticIndexSize, DrawElementsType.UnsignedShort, IntPtr.Zero);
			GL.DisableVertexAttribArray(1);

			// Makes the terrain shader program current again after drawing the quad.
			GL.UseProgram(Terrain3D.TerrainShader.Id);
		}

		private void LoadTexture()
		{
			LoadTexBmp();

			// With no image, isValid stays false and Render draws nothing for this instance.
			if (texBmp.pBits == IntPtr.Zero)
			{
				isValid = false;

				return;
			}

			if (textureId == -1)
			{
				OGL.GenTexture(out textureId);

				GL.BindTexture(TextureTarget.Texture2D, textureId);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
			}

			// Clears the flag set by Recycle or by a failed LoadTexBmp, so that Render draws
			// again.
			isDispose = false;

			isValid = true;
		}

		private unsafe void LoadTexBmp()
		{
			if (locBitmaps == null) locBitmaps = MapLayers.ImageLayer.BitmapCache;

			brLoc = Coordinate.Null;

			CondoFile.SearchableIndex searchIndex = null;

			bool hasTrans;

			precisionScale = 1.0;

			texBmp = MapLayers.ImageLayer.GetRealviewImage(this.Airport, this.Airport.MoreInfo,
				0xff00ff, locBitmaps,
				ref brLoc, ref precisionScale,
				ref searchIndex,
				out resolution, out hasTrans);

			if (texBmp.pBits == IntPtr.Zero)
			{
				isDispose = true;

				return;
			}

			this.textureSize = new Size(texBmp.Width, texBmp.Height);

			uint* p = (uint*)(void*)texBmp.pBits;

			// The first pixel is compared with the same key passed to GetRealviewImage.
			// FixTransparentColor is skipped only when the image reports transparency and its
			// first pixel already holds that key.
			bool isFirstBitsT = (*p == 0xff00ff);

			if (hasTrans && isFirstBitsT) return;

			MapLayers.ImageLayer.FixTransparentColor(texBmp, 0xffff00ff);
		}
	}
}
