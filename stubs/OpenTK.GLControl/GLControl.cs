// Stand-in for OpenTK.GLControl (the OpenTK.GLControl package is not on NuGet).
// The 3-D view renders into framebuffer objects and reads the pixels back, so the control only
// has to own a GL context: it keeps a hidden OpenTK NativeWindow (X11 under Mono, Win32 on
// Windows) and a GraphicsContext on it, sized with the control. When no context can be made
// (no display, no GL driver) the constructor throws, which OGL.Control treats as an unusable
// graphics option.
using System;
using System.Windows.Forms;
using OpenTK.Graphics;

namespace OpenTK
{
	public class GLControl : Control
	{
		private readonly NativeWindow window;
		private readonly GraphicsContext context;

		public GLControl(GraphicsMode mode)
		{
			window = new NativeWindow(1, 1, "GLControl", GameWindowFlags.Default, mode, DisplayDevice.Default);
			window.Visible = false;
			try
			{
				context = new GraphicsContext(mode, window.WindowInfo);
				context.MakeCurrent(window.WindowInfo);
				context.LoadAll();
			}
			catch
			{
				window.Dispose();
				throw;
			}
		}

		public IGraphicsContext Context
		{
			get { return context; }
		}

		public void MakeCurrent()
		{
			context.MakeCurrent(window.WindowInfo);
		}

		public void SwapBuffers()
		{
			context.SwapBuffers();
		}

		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);
			if (window.Exists && ClientSize.Width > 0 && ClientSize.Height > 0)
			{
				window.ClientSize = ClientSize;
				context.Update(window.WindowInfo);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				context.Dispose();
				window.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
