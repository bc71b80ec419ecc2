/*
 * Wraps OpenTK's ES 2.0 GL calls in one static helper. It holds thin uniform, generate and delete
 * wrappers, a pool that reuses unmanaged memory blocks by exact size, shader and framebuffer
 * status checks, and a texture loader that caches decoded bitmaps by path. Control and its private
 * ContextHost build a GLControl by stepping down a list of graphics modes until one is created,
 * then resize it and make its context current on demand. Nested types shadow the imported OpenTK
 * names, so unqualified uses such as TextureTarget.Texture2D inside OGL resolve to the constant
 * holders at the end. Deleted GL names are marked with -1, and pooled blocks are keyed by byte
 * count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text;
using lorriRo.Data;
using static lorriRo.Platform;
using static lorriRo.Utilities;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
    public static class OGL
    {
        /// <summary>
        /// Read once when OGL is first initialized; OpenTK's implicit conversion turns the
        /// display's bits-per-pixel integer into a ColorFormat.
        /// </summary>
        public static readonly ColorFormat DefaultColorFormat = DisplayDevice.Default.BitsPerPixel;
        public const bool IsDroid_OldES20 = false;
        /// <summary>
        /// Free blocks waiting for reuse, keyed by exact byte size, with each list used as a stack.
        /// A size key is removed as soon as its list empties, so any list present in the dictionary
        /// holds at least one pointer.
        /// </summary>
        private static Dictionary<int, List<IntPtr>> memoryPool = new Dictionary<int, List<IntPtr>>();
        /// <summary>
        /// Decoded bitmaps keyed by the resolved file path. Entries are never removed here, so each
        /// image file is decoded at most once per process, while loading it again still creates a
        /// new GL texture.
        /// </summary>
        private static Dictionary<string, Bitmap> bitmapCache = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Logs a warning with the program ID and name when GL reports no location. The negative
        /// value is still returned, and GL ignores uniform uploads to location -1, so at draw time
        /// a missing uniform shows up only in this log.
        /// </summary>
        public static int GetUniformLocation(int shaderID, string name)
        {
            int location = GL.GetUniformLocation(shaderID, name);
            if (location < 0)
            {
                Log.Warn("GL.GetUniformLocation Warning: ", new object[]
                {
                    shaderID,
                    name
                });
            }
            return location;
        }

        public static void Uniform4(int id, ref Vector4 val)
        {
            GL.Uniform4(id, ref val);
        }

        public static void Uniform3(int id, ref Vector3 val)
        {
            GL.Uniform3(id, ref val);
        }

        /// <summary>
        /// Unlike its siblings, this one takes the vector by value, so the ref handed to GL points
        /// at this method's own copy.
        /// </summary>
        public static void Uniform2(int id, Vector2 val)
        {
            GL.Uniform2(id, ref val);
        }

        public static void UniformMatrix4(int id, bool transpose, ref Matrix4 val)
        {
            GL.UniformMatrix4(id, transpose, ref val);
        }

        /// <summary>
        /// Each Gen wrapper asks GL for exactly one name.
        /// </summary>
        public static void GenFramebuffer(out int id)
        {
            GL.GenFramebuffers(1, out id);
        }

        public static void GenRenderbuffer(out int id)
        {
            GL.GenRenderbuffers(1, out id);
        }

        public static void GenTexture(out int id)
        {
            GL.GenTextures(1, out id);
        }

        /// <summary>
        /// -1 means "no buffer". Resetting the variable to -1 after deletion makes a second call a
        /// no-op instead of deleting a name GL may since have handed out again.
        /// </summary>
        public static void DeleteBuffer(ref int bufID)
        {
            if (bufID != -1)
            {
                GL.DeleteBuffers(1, ref bufID);
                bufID = -1;
            }
        }

        public static void DeleteTexture(ref int texID)
        {
            if (texID != -1)
            {
                GL.DeleteTextures(1, ref texID);
                texID = -1;
            }
        }

        /// <summary>
        /// Passes texture.ID by ref, which the language allows only because ID is a field. Null
        /// textures and textures already at -1 are skipped.
        /// </summary>
        public static void DeleteTexture(iTexture texture)
        {
            if (texture != null && texture.ID != -1)
            {
                GL.DeleteTextures(1, ref texture.ID);
                texture.ID = -1;
            }
        }

        /// <summary>
        /// Disposes through the caller's reference and then nulls it, so a second call on the same
        /// variable does nothing.
        /// </summary>
        public static void DeleteShader(ref ShaderProgram shader)
        {
            if (shader != null)
            {
                shader.Dispose();
                shader = null;
            }
        }

        /// <summary>
        /// Prefers the most recently released block of exactly byteCount bytes. If ptr is already
        /// non-zero it is left untouched, so repeated calls on a held pointer neither leak it nor
        /// swap it. Only when no pooled block of that size exists is a new one taken from
        /// MemoryManager.AllocatePermanent. Blocks go back to the pool, never to MemoryManager, in
        /// this code.
        /// </summary>
        public static void AllocateMemory(string reason, int byteCount, ref IntPtr ptr)
        {
            if (ptr != IntPtr.Zero)
            {
                return;
            }
            List<IntPtr> list;
            if (memoryPool.TryGetValue(byteCount, out list))
            {
                // Example: after releasing A and then B, both 256 bytes, the list is [A, B]. A
                // 256-byte request takes B and leaves [A]; the next request takes A and removes
                // the 256 key.
                int lastIndex = list.Count - 1;
                if (lastIndex >= 0)
                {
                    ptr = list[lastIndex];
                    list.RemoveAt(lastIndex);
                }
                // Dropping the empty key keeps the rule that a successful TryGetValue always has a
                // block to give.
                if (list.Count == 0)
                {
                    memoryPool.Remove(byteCount);
                }
                return;
            }
            ptr = MemoryManager.AllocatePermanent(byteCount, reason);
        }

        /// <summary>
        /// Uses the same pool as the IntPtr overload but stores the address as a 64-bit integer, so
        /// a block released through either overload can be handed out by the other.
        /// </summary>
        public static void AllocateMemory(string reason, int byteCount, ref long ptr)
        {
            if (ptr != 0L)
            {
                return;
            }
            IntPtr intPtr = IntPtr.Zero;
            List<IntPtr> list;
            if (memoryPool.TryGetValue(byteCount, out list))
            {
                int lastIndex = list.Count - 1;
                if (lastIndex >= 0)
                {
                    intPtr = list[lastIndex];
                    list.RemoveAt(lastIndex);
                }
                if (list.Count == 0)
                {
                    memoryPool.Remove(byteCount);
                }
            }
            else
            {
                intPtr = MemoryManager.AllocatePermanent(byteCount, reason);
            }
            ptr = intPtr.ToInt64();
        }

        /// <summary>
        /// Returns the block to the pool rather than freeing it, and zeroes the caller's pointer so
        /// the same variable cannot release it twice. byteCount must match the allocation size, or
        /// the block is later handed to requests of the wrong size. A zero pointer is ignored.
        /// </summary>
        public static void ReleaseMemory(int byteCount, ref IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
            {
                return;
            }
            List<IntPtr> list;
            if (!memoryPool.TryGetValue(byteCount, out list))
            {
                list = new List<IntPtr>();
                memoryPool.Add(byteCount, list);
            }
            list.Add(ptr);
            ptr = IntPtr.Zero;
        }

        /// <summary>
        /// Rewraps the address in an IntPtr so both overloads share one pool.
        /// </summary>
        public static void ReleaseMemory(int byteCount, ref long ptr)
        {
            if (ptr == 0L)
            {
                return;
            }
            List<IntPtr> list;
            if (!memoryPool.TryGetValue(byteCount, out list))
            {
                list = new List<IntPtr>();
                memoryPool.Add(byteCount, list);
            }
            list.Add(new IntPtr(ptr));
            ptr = 0L;
        }

        /// <summary>
        /// Returns null when the shader compiled and a message otherwise. Any non-blank info log is
        /// returned as a failure message before CompileStatus is read. Only when the log is empty
        /// is the status flag consulted, and a status of zero gives the second message.
        /// </summary>
        public static string ValidateShader(int shaderID)
        {
            string text = null;
            // The capacity matches the maximum length passed to GetShaderInfoLog, so at most 10000
            // characters of log are read.
            StringBuilder stringBuilder = new StringBuilder(10000);
            int length;
            GL.GetShaderInfoLog(shaderID, 10000, out length, stringBuilder);
            text = stringBuilder.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return "FS create failed, code: " + text;
            }
            int status = 0;
            GL.GetShader(shaderID, ShaderParameter.CompileStatus, out status);
            if (status != 0)
            {
                return null;
            }
            return "VS create failed, code: " + status;
        }

        /// <summary>
        /// Checks whichever framebuffer is currently bound to the framebuffer target, so call it
        /// after binding and attaching. Any status other than complete is logged and gives false.
        /// </summary>
        public static bool CheckFramebufferStatus()
        {
            OpenTK.Graphics.ES20.FramebufferErrorCode framebufferErrorCode = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            if (framebufferErrorCode != FramebufferErrorCode.FramebufferComplete)
            {
                Log.Error("Error with framebuffer: {0}", new object[]
                {
                    framebufferErrorCode
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// The reason string is used only in the warning. When Renderer3D.WarnError(42) returns
        /// true, the warning carries the generated id and the reason; the id is returned through
        /// out either way.
        /// </summary>
        public static void GenBuffers(string reason, int n, out int id)
        {
            GL.GenBuffers(n, out id);
            if (Renderer3D.WarnError(42))
            {
                Log.Warn("Invalid buffer generated", new object[]
                {
                    id,
                    reason
                });
            }
        }

        /// <summary>
        /// Uploads level 0 of the texture bound to Texture2D as RGBA with one unsigned byte per
        /// channel. pBits must point at width * height * 4 bytes; a 64 x 32 image needs 8192.
        /// </summary>
        public static void TexImage2D(int width, int height, IntPtr pBits)
        {
            GL.TexImage2D(TextureTarget2d.Texture2D, 0, TextureComponentCount.Rgba, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pBits);
        }

        /// <summary>
        /// Returns the GL texture name, or -1 if loading threw, after logging the path, the flag
        /// and the exception. -1 is the same "none" value DeleteTexture checks for, so the result
        /// can be passed there without a test.
        /// </summary>
        public static int LoadTexture(string filepath, bool createMipmaps)
        {
            int result;
            try
            {
                result = OGL.LoadTextureFile(filepath, createMipmaps);
            }
            catch (Exception ex)
            {
                Log.Error("LoadTexture() error: {0}, {1}, {2}", new object[]
                {
                    filepath,
                    createMipmaps,
                    ex
                });
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Leaves the new texture bound to Texture2D on return.
        /// </summary>
        private static int LoadTextureFile(string filepath, bool createMipmaps)
        {
            int name;
            OGL.GenTexture(out name);
            GL.BindTexture(TextureTarget.Texture2D, name);
            // Both filters are set before the upload; the mipmap branch later gives the minifying
            // filter a new value.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, 9729);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, 9729);
            // A path not found as given is retried under Constants.ImagesDir with a backslash
            // separator. The combined path is not checked again, so a missing file throws from the
            // Bitmap constructor and LoadTexture returns -1.
            if (!Paths.FileExists(filepath))
            {
                filepath = Constants.ImagesDir + "\\" + filepath;
            }
            Bitmap bitmap;
            // The cache key is the path after that fallback, so two callers share an entry only
            // when the resolved strings match exactly.
            if (!bitmapCache.TryGetValue(filepath, out bitmap))
            {
                bitmap = new Bitmap(filepath);
                bitmapCache.Add(filepath, bitmap);
            }
            // Locks the whole image read-only in Bitmaps.PixelFormat. GL reads the bytes as RGBA,
            // so whatever byte order that format uses is what reaches the texture.
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
            IntPtr scan = bitmapData.Scan0;
            OGL.TexImage2D(bitmap.Width, bitmap.Height, scan);
            // Unlocking after the upload is valid because Scan0 is only needed while locked, and
            // TexImage2D has copied the data by the time it returns.
            bitmap.UnlockBits(bitmapData);
            if (createMipmaps)
            {
                // Mipmap levels are generated from the level 0 just uploaded, and the minifying
                // filter is then set to a new value.
                GL.Enable(EnableCap.Texture2D);
                GL.GenerateMipmap(TextureTarget.Texture2D);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, 9729);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, 9987);
                GL.Disable(EnableCap.Texture2D);
            }
            return name;
        }

        /// <summary>
        /// Sets standard alpha blending: result = src * srcAlpha + dst * (1 - srcAlpha). With alpha
        /// 0.25, a quarter of the source and 75% of the destination are kept.
        /// </summary>
        public static void EnableBlend()
        {
            GL.Enable(OGL.EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
        }

        public static void DisableBlend()
        {
            GL.Disable(OGL.EnableCap.Blend);
        }

        public static Vector3 SetColor(Vector3 v)
        {
            return OGL.SetColor(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Returns the components in blue, green, red order. SetColor(1, 0.5, 0) gives (0, 0.5, 1),
        /// and applying it twice restores the original order.
        /// </summary>
        public static Vector3 SetColor(float r, float g, float b)
        {
            return new Vector3(b, g, r);
        }

        public static Vector4 SetColor4(Vector4 v)
        {
            return OGL.SetColor4(v.X, v.Y, v.Z, v.W);
        }

        /// <summary>
        /// Swaps red and blue the same way; alpha stays last.
        /// </summary>
        public static Vector4 SetColor4(float r, float g, float b, float alpha)
        {
            return new Vector4(b, g, r, alpha);
        }

        public class iGraphicsMode
        {
            public GraphicsMode Value;
            public ColorFormat ColorFormat;
            public int Depth;
            public int Stencil;
            public int Samples;

            /// <summary>
            /// Leaves ColorFormat, Depth, Stencil and Samples at zero while Value is OpenTK's
            /// default mode, so ToString reports zeros for this form.
            /// </summary>
            public iGraphicsMode()
            {
                this.Value = new GraphicsMode();
            }

            public iGraphicsMode(ColorFormat colorFmt, int depth, int stencil, int samples)
            {
                Log.Info("iGraphicsMode: colorFmt: {0}, depth: {1}, stencil: {2}, samples: {3}", new object[]
                {
                    colorFmt,
                    depth,
                    stencil,
                    samples
                });
                this.ColorFormat = colorFmt;
                this.Depth = depth;
                this.Stencil = stencil;
                this.Samples = samples;
                this.Value = new GraphicsMode(colorFmt, depth, stencil, samples);
            }

            public override string ToString()
            {
                return "iGraphicsMode: ColorFormat: " + this.ColorFormat + ", Depth: " + this.Depth + ", Stencil: " + this.Stencil + ", Samples: " + this.Samples + "";
            }
        }

        /// <summary>
        /// Owns one GLControl through ContextHost. Initialize must succeed before Configure, Size
        /// or OnResize are used, because those reach the host's GLControl, which stays null until
        /// CreateGLControl runs.
        /// </summary>
        public class Control
        {
            private OGL.ContextHost host;
            public OGL.iGraphicsMode GraphicsMode;
            /// <summary>
            /// Static, so the first OnResize of any Control sets it for all of them.
            /// </summary>
            public static bool IsReadyToRender = false;
            /// <summary>
            /// Static starting option for the mode search. CreateGraphicsMode overwrites it with
            /// each option tried, so a later Control begins where the last search stopped instead
            /// of at 3.
            /// </summary>
            private static int graphicsOption = 3;
            private bool isUnsupported;

            public Control()
            {
                this.host = new OGL.ContextHost(this);
            }

            /// <summary>
            /// Runs the search only while GraphicsMode is null. A search that runs out of options
            /// leaves GraphicsMode null and graphicsOption at 7, so calling Initialize again fails
            /// at once.
            /// </summary>
            public void Initialize(Size size)
            {
                if (this.GraphicsMode == null)
                {
                    Log.EnableAlwaysFlush(5);
                    this.InitializeGraphics(size);
                }
            }

            public void Configure(Size size)
            {
                this.host.ResizeClient(size);
                this.MakeCurrent(false);
            }

            public void SwapBuffers()
            {
            }

            public void Dispose()
            {
                if (this.host != null)
                {
                    this.host.DisposeControl();
                    this.host = null;
                }
            }

            /// <summary>
            /// Does nothing once the search has run out of options.
            /// </summary>
            public void MakeCurrent(bool forced)
            {
                if (this.isUnsupported)
                {
                    return;
                }
                this.host.MakeCurrentContext(forced);
            }

            /// <summary>
            /// Resizes through the Size setter, makes the context current if it isn't already, and
            /// marks rendering as possible.
            /// </summary>
            public void OnResize(Size size)
            {
                this.Size = size;
                this.MakeCurrent(false);
                Control.IsReadyToRender = true;
            }

            public Size Size
            {
                get
                {
                    return this.host.ClientSize;
                }
                set
                {
                    this.host.ClientSize = value;
                }
            }

            /// <summary>
            /// Tries modes from graphicsOption upward: 3, 4 and 5 with falling depth and stencil,
            /// then 6, OpenTK's default. An exception from building the mode or the control logs a
            /// warning and moves to the next option. The first option that creates a control
            /// returns true, and a null mode marks the control unsupported and returns false. The
            /// loop has no other exit.
            /// </summary>
            private bool InitializeGraphics(Size size)
            {
                for (int option = Control.graphicsOption; ; option++)
                {
                    try
                    {
                        this.GraphicsMode = this.CreateGraphicsMode(option);
                        if (this.GraphicsMode == null)
                        {
                            this.isUnsupported = true;
                            Log.Error("ControlOpenGL error on options {0}", new object[]
                            {
                                option
                            });
                            return false;
                        }
                        if (this.host.CreateGLControl(this.GraphicsMode, size))
                        {
                            Log.Info("OpenGL settings succeeded: {0}", new object[]
                            {
                                option
                            });
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // GraphicsMode here is the mode that just failed.
                        Log.Warn("Failed OpenGL settings on option {0}, ({1}, {2})", new object[]
                        {
                            option,
                            this.GraphicsMode,
                            ex
                        });
                    }
                }
            }

            /// <summary>
            /// Records the option before building its mode. Options 1 and 2 add 4 and 2 samples to
            /// option 3's 32-bit color, 24-bit depth and 8-bit stencil. Option 4 drops depth to 16,
            /// option 5 also drops stencil, 6 asks for OpenTK's default, and anything else means no
            /// option is left.
            /// </summary>
            private OGL.iGraphicsMode CreateGraphicsMode(int option)
            {
                Control.graphicsOption = option;
                switch (option)
                {
                    case 1:
                        return new OGL.iGraphicsMode(new ColorFormat(32), 24, 8, 4);
                    case 2:
                        return new OGL.iGraphicsMode(new ColorFormat(32), 24, 8, 2);
                    case 3:
                        return new OGL.iGraphicsMode(new ColorFormat(32), 24, 8, 0);
                    case 4:
                        return new OGL.iGraphicsMode(new ColorFormat(32), 16, 8, 0);
                    case 5:
                        return new OGL.iGraphicsMode(new ColorFormat(32), 16, 0, 0);
                    case 6:
                        return new OGL.iGraphicsMode();
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Holds the GLControl; Control reaches it only through this host.
        /// </summary>
        private class ContextHost
        {
            private OGL.Control parent;
            public IGraphicsContext Context;
            private GLControl glControl;

            public ContextHost(OGL.Control parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// Copies Context from the new control so MakeCurrentContext can compare it with the
            /// current context.
            /// </summary>
            public bool CreateGLControl(OGL.iGraphicsMode format, Size size)
            {
                this.glControl = new GLControl(format.Value);
                this.glControl.Size = size;
                this.Context = this.glControl.Context;
                return true;
            }

            public void ResizeClient(Size size)
            {
                this.glControl.ClientSize = size;
            }

            public Size ClientSize
            {
                get
                {
                    return this.glControl.ClientSize;
                }
                set
                {
                    this.glControl.ClientSize = value;
                }
            }

            /// <summary>
            /// Skips MakeCurrent when OpenTK's GraphicsContext.CurrentContext is already this
            /// context, unless forced is true.
            /// </summary>
            public void MakeCurrentContext(bool forced)
            {
                if (forced || GraphicsContext.CurrentContext != this.Context)
                {
                    this.glControl.MakeCurrent();
                }
            }

            public void DisposeControl()
            {
                this.glControl.Dispose();
            }

            public void SwapContextBuffers()
            {
                this.glControl.SwapBuffers();
            }
        }

        /// <summary>
        /// One-member holders typed as the OpenTK ES20 enums, so the unqualified names used earlier
        /// in OGL bind to these constants.
        /// </summary>
        public static class FramebufferTarget
        {
            public const OpenTK.Graphics.ES20.FramebufferTarget Framebuffer = (OpenTK.Graphics.ES20.FramebufferTarget)36160;
        }

        public static class RenderbufferTarget
        {
            public const OpenTK.Graphics.ES20.RenderbufferTarget Renderbuffer = (OpenTK.Graphics.ES20.RenderbufferTarget)36161;
            /// <summary>
            /// Same value as Renderbuffer, typed as All for calls that take that enum.
            /// </summary>
            public const All _Renderbuffer = (All)36161;
        }

        public static class FramebufferErrorCode
        {
            public const OpenTK.Graphics.ES20.FramebufferErrorCode FramebufferComplete = (OpenTK.Graphics.ES20.FramebufferErrorCode)36053;
        }

        public static class BlendingFactorDest
        {
            public const OpenTK.Graphics.ES20.BlendingFactorDest OneMinusSrcAlpha = (OpenTK.Graphics.ES20.BlendingFactorDest)771;
        }

        public static class BlendingFactorSrc
        {
            public const OpenTK.Graphics.ES20.BlendingFactorSrc SrcAlpha = (OpenTK.Graphics.ES20.BlendingFactorSrc)770;
        }

        public static class RenderbufferInternalFormat
        {
            public const All Rgba8 = (All)32856;
            public const All DepthComponent24 = (All)33190;
            public const All DepthComponent16 = (All)33189;
        }

        public static class FramebufferAttachment
        {
            public const OpenTK.Graphics.ES20.FramebufferSlot ColorAttachment0 = (OpenTK.Graphics.ES20.FramebufferSlot)36064;
            public const OpenTK.Graphics.ES20.FramebufferSlot DepthAttachment = (OpenTK.Graphics.ES20.FramebufferSlot)36096;
        }

        public static class PrimitiveType
        {
            public const OpenTK.Graphics.ES20.PrimitiveType Triangles = (OpenTK.Graphics.ES20.PrimitiveType)4;
            public const OpenTK.Graphics.ES20.PrimitiveType LineStrip = (OpenTK.Graphics.ES20.PrimitiveType)3;
            public const OpenTK.Graphics.ES20.PrimitiveType Lines = (OpenTK.Graphics.ES20.PrimitiveType)1;
            public const OpenTK.Graphics.ES20.PrimitiveType Points = (OpenTK.Graphics.ES20.PrimitiveType)0;
        }

        public static class BufferTarget
        {
            public const OpenTK.Graphics.ES20.BufferTarget ArrayBuffer = (OpenTK.Graphics.ES20.BufferTarget)34962;
            public const OpenTK.Graphics.ES20.BufferTarget ElementArrayBuffer = (OpenTK.Graphics.ES20.BufferTarget)34963;
        }

        public static class BufferUsageHint
        {
            public const OpenTK.Graphics.ES20.BufferUsageHint DynamicDraw = (OpenTK.Graphics.ES20.BufferUsageHint)35048;
            public const OpenTK.Graphics.ES20.BufferUsageHint StaticDraw = (OpenTK.Graphics.ES20.BufferUsageHint)35044;
        }

        public static class ClearBufferMask
        {
            public const OpenTK.Graphics.ES20.ClearBufferMask ColorBufferBit = (OpenTK.Graphics.ES20.ClearBufferMask)16384;
            public const OpenTK.Graphics.ES20.ClearBufferMask DepthBufferBit = (OpenTK.Graphics.ES20.ClearBufferMask)256;
        }

        public static class CullFaceMode
        {
            public const OpenTK.Graphics.ES20.CullFaceMode Back = (OpenTK.Graphics.ES20.CullFaceMode)1029;
        }

        public static class DrawElementsType
        {
            public const OpenTK.Graphics.ES20.DrawElementsType UnsignedShort = (OpenTK.Graphics.ES20.DrawElementsType)5123;
        }

        public static class FrontFaceDirection
        {
            public const OpenTK.Graphics.ES20.FrontFaceDirection Ccw = (OpenTK.Graphics.ES20.FrontFaceDirection)2305;
            public const OpenTK.Graphics.ES20.FrontFaceDirection Cw = (OpenTK.Graphics.ES20.FrontFaceDirection)2304;
        }

        public static class PixelFormat
        {
            public const OpenTK.Graphics.ES20.PixelFormat Rgba = (OpenTK.Graphics.ES20.PixelFormat)6408;
            public const OpenTK.Graphics.ES20.PixelFormat Rgb = (OpenTK.Graphics.ES20.PixelFormat)6407;
        }

        public static class PixelType
        {
            public const OpenTK.Graphics.ES20.PixelType UnsignedByte = (OpenTK.Graphics.ES20.PixelType)5121;
            public const OpenTK.Graphics.ES20.PixelType UnsignedShort565 = (OpenTK.Graphics.ES20.PixelType)33635;
        }

        public enum ShaderType
        {
            FragmentShader = 35632,
            /// <summary>
            /// Takes the next enum value, 35633, one above FragmentShader.
            /// </summary>
            VertexShader
        }

        public static class TextureTarget
        {
            public const OpenTK.Graphics.ES20.TextureTarget Texture2D = (OpenTK.Graphics.ES20.TextureTarget)3553;
        }

        public static class TextureParameterName
        {
            public const OpenTK.Graphics.ES20.TextureParameterName TextureMagFilter = (OpenTK.Graphics.ES20.TextureParameterName)10240;
            public const OpenTK.Graphics.ES20.TextureParameterName TextureMinFilter = (OpenTK.Graphics.ES20.TextureParameterName)10241;
        }

        public static class TextureComponentCount
        {
            public const OpenTK.Graphics.ES20.TextureComponentCount Rgba = (OpenTK.Graphics.ES20.TextureComponentCount)6408;
        }

        public static class TextureTarget2d
        {
            public const OpenTK.Graphics.ES20.TextureTarget2d Texture2D = (OpenTK.Graphics.ES20.TextureTarget2d)3553;
        }

        /// <summary>
        /// Unlike the const holders, these are static fields assigned in the static constructor on
        /// first use of EnableCap, and they can be written at runtime.
        /// </summary>
        public static class EnableCap
        {
            public static OpenTK.Graphics.ES20.EnableCap CullFace;
            public static OpenTK.Graphics.ES20.EnableCap DepthTest;
            public static OpenTK.Graphics.ES20.EnableCap Blend;
            public static OpenTK.Graphics.ES20.EnableCap Texture2D;

            static EnableCap()
            {
                OGL.EnableCap.CullFace = (OpenTK.Graphics.ES20.EnableCap)2884;
                OGL.EnableCap.DepthTest = (OpenTK.Graphics.ES20.EnableCap)2929;
                OGL.EnableCap.Blend = (OpenTK.Graphics.ES20.EnableCap)3042;
                OGL.EnableCap.Texture2D = (OpenTK.Graphics.ES20.EnableCap)3553;
            }
        }

        public static class VertexAttribPointerType
        {
            /// <summary>
            /// A static field initialized inline, writable like EnableCap's fields.
            /// </summary>
            public static OpenTK.Graphics.ES20.VertexAttribPointerType Float = (OpenTK.Graphics.ES20.VertexAttribPointerType)5126;
        }
    }
}
