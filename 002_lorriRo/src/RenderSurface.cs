/*
 * Wraps a rendering context control for a host, handling its sizing, activation and teardown.
 * Create stores a single static instance and initializes its control at the starting size. Resize
 * reconfigures only when the size changes or nothing is configured yet. Release deletes any
 * positive GL buffer handles, then disposes the control.
 */
using OpenTK;
using OpenTK.Graphics.ES20;
using System.Drawing;
using static lorriRo.Vision3D.OGL;
using lorriRo;
using lorriRo.Vision3D;

internal class RenderSurface
{
	private EfisRenderHost host;

	private int colorRenderbuffer;

	private int framebuffer;

	private Control control;

	private bool isConfigured;

	private Size size;

	private int depthRenderbuffer;

	private static RenderSurface instance;
	
	public const bool IsEnabled = true;

	/// <summary>
	/// Bounds come from the host's viewport, not from the stored size.
	/// </summary>
	public Rectangle Bounds => this.host.Viewport;

	public static RenderSurface Create(EfisRenderHost host, Size size)
	{
		// Each call replaces the static instance without releasing the previous one.
		RenderSurface.instance = new RenderSurface(host, size);
		RenderSurface.instance.Initialize(size);
		return RenderSurface.instance;
	}

	private RenderSurface(EfisRenderHost host, Size size)
	{
		this.host = host;
		this.isConfigured = false;
		this.size = size;
		this.framebuffer = -1;
		this.control = new Control();
	}

	public void Initialize(Size size)
	{
		this.size = size;
		lorriRo.Log.Info(StringTable.Lookup(129694), size.Width, size.Height);
		this.control.Initialize(size);
	}

	public void Reconfigure(Size size)
	{
		if (this.control != null)
		{
			this.control.Configure(size);
		}
	}

	public void Activate()
	{
		this.control.MakeCurrent(true);
	}

	internal void Resize(Size size)
	{
		Control control = this.control;
		control.MakeCurrent(false);
		// The first Resize always configures because isConfigured starts false, even when the size
		// matches.
		if (size != this.size || !this.isConfigured)
		{
			this.size = size;
			lorriRo.Log.Info(StringTable.Lookup(129747), this.size.Width, this.size.Height);
			this.Configure();
		}
	}

	public void Release()
	{
		this.DeleteBuffers();
		if (this.control != null)
		{
			this.control.Dispose();
			this.control = null;
		}
	}

	private void DeleteBuffers()
	{
		// Handles reset to -1 after deletion, so a repeated Release deletes nothing twice.
		if (this.framebuffer > 0)
		{
			GL.DeleteFramebuffers(1, ref this.framebuffer);
			this.framebuffer = -1;
		}
		if (this.colorRenderbuffer > 0)
		{
			GL.DeleteRenderbuffers(1, ref this.colorRenderbuffer);
			this.colorRenderbuffer = -1;
		}
		if (this.depthRenderbuffer > 0)
		{
			GL.DeleteRenderbuffers(1, ref this.depthRenderbuffer);
			this.depthRenderbuffer = -1;
		}
		// Clearing the flag makes the next Resize configure even at an unchanged size.
		this.isConfigured = false;
	}

	private void Configure()
	{
		this.control.Configure(this.size);
		this.control.MakeCurrent(false);
		this.isConfigured = true;
	}

	public void Reset()
	{
	}
}
