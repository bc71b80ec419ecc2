/*
 * Builds textured flat overlay pieces for a 3D view, packs their vertices into one shared vertex
 * buffer, and draws each piece with its own pitch and roll uniforms. Each subclass constructor
 * sets up its geometry and then calls Initialize. On first use Initialize allocates the shared
 * host memory and GL buffer, then asks the subclass for vertices and appends them after those of
 * earlier components. Per frame, UpdateParameters derives the overlay scale and distance, and
 * OnBeforeRender binds the shader and buffer, sets shared uniforms and uploads the whole block.
 * Render then draws one component's vertex range, and OnAfterRender switches back to the terrain
 * shader and depth testing.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using OpenTK;

using OpenTK.Graphics.ES20;


namespace lorriRo.Vision3D 
{
	///<summary>Basic component to work with for the majority of UI</summary>
	public abstract partial class EfisComponent3D 
	{
		/// <summary>
		/// Multiplies Stationary offsets and sizes only at construction, so changing it later does
		/// not move pieces already built.
		/// </summary>
		public static float SizeScalar = 1.0f;

        /// <summary>
        /// Top edge used by Arc.CreateVertices; the arc extends 255 units below it.
        /// </summary>
        public static int ArcTopY = 285;

		/// <summary>
		/// The constructor adds every instance here.
		/// </summary>
		public static List<EfisComponent3D> AllComponents = new List<EfisComponent3D>();

		/// <summary>
		/// Vertices already packed into shared memory, which is also the first vertex index of the
		/// next component.
		/// </summary>
		private static int usedVertexCount = 0;

		/// <summary>
		/// Capacity of the shared buffer: 2000 vertices of 16 bytes, so 32000 bytes.
		/// </summary>
		public static readonly int MaxVertexCount = 2000;

		private static int vbObject = -1;

		private static int maxCapacity;

		/// <summary>
		/// memoryAllocated holds the address of the host block and, once nonzero, marks InitOnce as
		/// done. memoryInUse is the write cursor, advancing by Count * Stride per component.
		/// </summary>
		private static long memoryAllocated = 0, memoryInUse = 0;

		public static ShaderProgram Shader;

        /// <summary>
        /// These stay -1 until InitOnce looks them up on the shared Shader.
        /// </summary>
        private static int baseUniform = -1;
		private static int pitchUniform = -1;
		private static int rollUniform = -1;
		private static int scaleUniform = -1;

		/// <summary>
		/// This component's vertex count and first vertex index, which Render passes to DrawArrays.
		/// </summary>
		private int Count, offset;

		private Vertex[] vertices;

		private int offsetInBuffer;

		private iTexture texture;

		private string texturePath;

		/// <summary>
		/// Construction pitch in radians, kept so UpdatePitchPosition can remap it whenever
		/// Terrain3D.YScale changes.
		/// </summary>
		private float rotateRads;

		public float PitchPosition;

		/// <summary>
		/// When false, Render sends a roll of 0 instead of rollOffset.
		/// </summary>
		private bool rotates;

		/// <summary>
		/// When true, OnBeforeRender re-uploads the full host block every frame.
		/// </summary>
		private static bool HacksOn = true;

        private static Single rollOffset = 0f;

        public static Vector3 Scale;

		public static float ScaleFactor;

		public static float Distance;

        public static float BaseScale = 1200.0f;

        /// <summary>
        /// Indexed by the overlay size setting; an index outside 0..4 throws.
        /// </summary>
        private static float[] multipliers = { 0.8f, 1f, 1.25f, 1.5f, 1.75f };
		/// <summary>
		/// Texture currently bound. OnBeforeRender resets it to -2 so the first Render of a frame
		/// rebinds its texture.
		/// </summary>
		private static int boundTextureId;

		public EfisComponent3D(
			string shaderName, 
			string texturePath, 
			bool rotates, 
			float pitchPosition)
		{			
			this.texturePath = texturePath;
			// Shader is static, so every component shares whichever program this call leaves
			// there.
			ShaderProgram.GetOrCreate(shaderName, ref Shader);
			this.rotates = rotates;
			// Degrees to radians: 90 becomes about 1.5708.
			this.rotateRads = (float)(pitchPosition * (Math.PI / 180.0));
			// Needs rotateRads, which is set on the line above.
			UpdatePitchPosition();
			this.texture = Graphics2.Instance.GetOrLoadTexture(this.texturePath, true);
			AllComponents.Add(this);
		}

		public void UpdatePitchPosition()
		{
			// Vertical stretch remaps the angle through its tangent. For example, 20° (0.349 rad)
			// with YScale 2 gives tan 0.364 × 2 = 0.728, and atan of that is 0.629 rad (about
			// 36°).
			if (Terrain3D.YScale != 1f)
			{
				double linearPitchPosition = Math.Tan(rotateRads) * Terrain3D.YScale;
				this.PitchPosition = (float)Math.Atan(linearPitchPosition);
				return;
			}
			else
			{
				this.PitchPosition = rotateRads;
			}
		}

		protected abstract void CreateVertices();

		/// <summary>Should only be called once but will not error as such.</summary>
		protected void InitOnce()
		{
            // The uniform lookups below need Shader, which the constructor set before Initialize
            // runs.
            if (memoryAllocated != 0) return;

            maxCapacity = MaxVertexCount * Vertex.Stride;
			string parameterName = StringTable.Lookup(128329);
			OGL.AllocateMemory(parameterName, maxCapacity, ref memoryAllocated);
			memoryInUse = memoryAllocated;

			OGL.GenBuffers(StringTable.Lookup(128425), 1, out vbObject);
			OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, vbObject);

			// Creates the GPU store at full capacity. Component vertices reach it later through
			// BufferSubData in OnBeforeRender.
			OpenTK.Graphics.ES20.GL.BufferData(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, new IntPtr(maxCapacity), (IntPtr)memoryAllocated, OpenTK.Graphics.ES20.BufferUsageHint.StaticDraw);

			baseUniform = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(128416));
			pitchUniform = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(128440));
			rollUniform = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(128435));
			scaleUniform = OGL.GetUniformLocation(Shader.Id, StringTable.Lookup(128346));
        }

		/// <summary>
		/// Builds this piece's vertices and appends them to the shared buffer memory, which
		/// OnBeforeRender uploads; Render then draws the piece's range.
		/// </summary>
		protected unsafe void Initialize()
		{
			InitOnce();
			CreateVertices();

			// On overflow the component gets Count 0 and draws nothing. For example, 1995 used
			// plus 6 gives 2001, which is over 2000, so the piece is skipped.
			if (usedVertexCount + Count > MaxVertexCount)
			{
				Log.WarnLimited("EFIS vertex buffer full", Count);
				Count = 0;
				return;
			}

			offset = usedVertexCount;
			offsetInBuffer = offset * Vertex.Stride;
			// Raw struct copy into unmanaged memory at the cursor; this relies on Vertex being
			// exactly Stride bytes.
			Vertex* dst = (Vertex*)memoryInUse;
			for (int i = 0; i < Count; i++)
				dst[i] = vertices[i];
			memoryInUse += Count * Vertex.Stride;
			usedVertexCount += Count;
		}

		public static void UpdateParameters(float pitch, float roll)
		{
            rollOffset = -roll;

            int sizeIndex = (int)(EfisMode.IsModeFullScreen ? Settings3D.Instance.OverlaySizeFull : Settings3D.Instance.OverlaySizeSplit);
            // For example, a non-compact layout at size index 2 gives 700 × 1.25 = 875.
            BaseScale = (Constants.IsCompactLayout ? 550f : 700f) * multipliers[sizeIndex];

            // For example, 875 / 1750 pixels of width gives 0.5.
            ScaleFactor = (BaseScale / EfisRenderHost.Instance.Viewport.Width);
            // 0.001953125 is 1/512. The distance is the inverse of FOVHalfTan times pixel scale
            // times aspect ratio.
            Distance = 1f / (Renderer3D.Instance.FOVHalfTan * 0.001953125f * ScaleFactor * Renderer3D.Instance.AspectRatio);

            float pixelScale = 0.001953125f * ScaleFactor;
            // X and Y carry the per-unit scale, with Y corrected by aspect ratio; Z carries the
            // negated distance.
            Scale = new Vector3(pixelScale, pixelScale * Renderer3D.Instance.AspectRatio, -Distance);
        } 

        public static void OnBeforeRender(float camPitch)
        {
            OpenTK.Graphics.ES20.GL.UseProgram(Shader.Id);

            boundTextureId = -2;

            OGL.EnableBlend();

            // With depth testing off, overlay pieces are drawn regardless of terrain depth.
            OpenTK.Graphics.ES20.GL.Disable(OGL.EnableCap.DepthTest);

            OGL.Uniform3(EfisComponent3D.scaleUniform, ref Scale);

            OpenTK.Graphics.ES20.GL.Uniform1(EfisComponent3D.baseUniform, camPitch);

            OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, vbObject);

            // Attribute 0 is the position: two floats at byte 0 of each 16-byte vertex.
            OpenTK.Graphics.ES20.GL.VertexAttribPointer(0, 2, OpenTK.Graphics.ES20.VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
            OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(0);

            // Attribute 1 is the UV: two floats at byte 8, right after the position Vector2.
            OpenTK.Graphics.ES20.GL.VertexAttribPointer(1, 2, OpenTK.Graphics.ES20.VertexAttribPointerType.Float, false, Vertex.Stride, new IntPtr(8));
            OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(1);

            // Uploads all maxCapacity bytes, including the unused tail.
            if (HacksOn)
                OpenTK.Graphics.ES20.GL.BufferSubData(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, IntPtr.Zero, (IntPtr)maxCapacity, (IntPtr)memoryAllocated);
        }

        public static void OnAfterRender()
        {
            // Only attribute 1 is disabled; attribute 0 stays enabled for the terrain pass.
            OpenTK.Graphics.ES20.GL.UseProgram(Terrain3D.TerrainShader.Id);

            OpenTK.Graphics.ES20.GL.Enable(OGL.EnableCap.DepthTest);

            OGL.DisableBlend();

            OpenTK.Graphics.ES20.GL.DisableVertexAttribArray(1);
        }

		public void Render()
        {
            // Skips rebinding when consecutive components share a texture.
            if (texture.ID != boundTextureId)
            {
                int texID = texture.ID;

                // A negative ID means the texture isn't loaded yet, so it is loaded before the ID
                // is read again.
                if (texID < 0)
                {
                    iTexture tex = texture;
                    tex.EnsureLoaded();
                }

                boundTextureId = texture.ID;
                OpenTK.Graphics.ES20.GL.BindTexture(OpenTK.Graphics.ES20.TextureTarget.Texture2D, texture.ID);
            }

            OpenTK.Graphics.ES20.GL.Uniform1(EfisComponent3D.pitchUniform, PitchPosition);
			float _roll = rotates ? rollOffset : 0;
            OpenTK.Graphics.ES20.GL.Uniform1(rollUniform, _roll);
            OpenTK.Graphics.ES20.GL.DrawArrays(OpenTK.Graphics.ES20.PrimitiveType.Triangles, offset, Count);
        }

		public class Stationary : EfisComponent3D
		{
			Vector2 offsetCentre;
			Vector2 size;
			Vector2 uvMin;
			Vector2 uvMax;

			/// <summary>Normal non-moving component</summary>
			public Stationary(
				string textureName,
				float xOfs,
				float yOfs,
				float width,
				float height,
				int textureSize,
				int uMin,
				int vMin,
				int uMax,
				int vMax)
				: this(textureName, false, 0f, xOfs, yOfs, width, height, textureSize, uMin, vMin, uMax, vMax)
			{
			}

			/// <summary>Normal non-moving component</summary>
			public Stationary(
				string textureName,
				float xOfs,
				float yOfs,
				float width,
				float height)
				: this(textureName, false, 0f, xOfs, yOfs, width, height, 1, 0, 0, 1, 1)
			{
			}

			/// <summary>Normal non-moving component</summary>
			public Stationary(
				string textureName,
				bool rotates,
				float pitchPosition,
				float xOfs,
				float yOfs,
				float width,
				float height,
				int textureSize,
				int uMin,
				int vMin,
				int uMax,
				int vMax)
				: base(StringTable.Lookup(128446), textureName, rotates, pitchPosition)
			{
				// xOfs is the horizontal centre and yOfs the top edge; the quad extends size.Y
				// downward.
				offsetCentre = SizeScalar * new Vector2(xOfs, yOfs);
				size = SizeScalar * new Vector2(width, height);

				// Turns texel bounds into 0..1 UVs. For example, textureSize 512 and uMin 64 give
				// 0.125. The short constructor passes 1, 0, 0, 1, 1 to cover the whole texture.
				float range = 1f / textureSize;
				uvMin = range * new Vector2(uMin, vMin);
				
				uvMax = range * new Vector2(uMax, vMax);
				Initialize();
			}

			protected override void CreateVertices()
			{
				float top = offsetCentre.Y;
				float bottom = top - size.Y;
				float _halfWidth = 0.5f * size.X;
				float xLeft = offsetCentre.X - _halfWidth;
				float xRight = offsetCentre.X + _halfWidth;
				Count = 6;
				vertices = new Vertex[Count];
				int i = 0;

				// Y is negated on every vertex. Two triangles make the quad.
				vertices[i++] = new Vertex(xLeft, -top, uvMin.X, uvMin.Y);
				vertices[i++] = new Vertex(xLeft, -bottom, uvMin.X, uvMax.Y);
				vertices[i++] = new Vertex(xRight, -bottom, uvMax.X, uvMax.Y);

				vertices[i++] = new Vertex(xRight, -bottom, uvMax.X, uvMax.Y);
				vertices[i++] = new Vertex(xRight, -top, uvMax.X, uvMin.Y);
				vertices[i++] = new Vertex(xLeft, -top, uvMin.X, uvMin.Y);
			}

		}

		public class Arc : EfisComponent3D
		{
			public Arc()
				: base(StringTable.Lookup(128446), StringTable.Lookup(128387), true, 0f)
			{
				Initialize();
			}


			protected override void CreateVertices()
			{
				// A 510-wide, 255-high strip made of two quads.
				float top = ArcTopY;
				float bottom = top - 255f;
				float halfWidth = 255f;
				// U runs 0 → 0.995 → 0, so the right half mirrors the left half of the texture.
				float uCentre = 0.995f;
				Count = 12;
				vertices = new Vertex[Count];
				int i = 0;

				vertices[i++] = new Vertex(-halfWidth, -top, 0f, 0f);
				vertices[i++] = new Vertex(-halfWidth, -bottom, 0f, 1f);
				vertices[i++] = new Vertex(0f, -bottom, uCentre, 1f);

				vertices[i++] = new Vertex(0f, -bottom, uCentre, 1f);
				vertices[i++] = new Vertex(0f, -top, uCentre, 0f);
				vertices[i++] = new Vertex(-halfWidth, -top, 0f, 0f);

				vertices[i++] = new Vertex(0f, -top, uCentre, 0f);
				vertices[i++] = new Vertex(0f, -bottom, uCentre, 1f);
				vertices[i++] = new Vertex(halfWidth, -bottom, 0f, 1f);

				vertices[i++] = new Vertex(halfWidth, -bottom, 0f, 1f);
				vertices[i++] = new Vertex(halfWidth, -top, 0f, 0f);
				vertices[i++] = new Vertex(0f, -top, uCentre, 0f);
			}
		}

		/// <summary>
		/// Sequential layout, two Vector2s, 16 bytes: this matches Stride and the attribute offsets
		/// 0 and 8.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
		public struct Vertex
		{
			public const int Stride = 16;

			public Vector2 VertexPos;
			public Vector2 UV;

			public Vertex(float x, float y, float u, float v)
			{
				VertexPos = new Vector2(x, y);
				UV = new Vector2(u, v);
			}

			public override string ToString()
			{
				return StringTable.Lookup(128399) + VertexPos + StringTable.Lookup(36701) + UV + StringTable.Lookup(36248);
			}
		}
	}
}
