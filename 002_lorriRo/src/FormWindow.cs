using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using lorriRo;

/// <summary>
/// The WPF window that shows a FormBase: a canvas holding the form's content panel, with the
/// form's own controls drawn over its background. Sizes and positions are logical units scaled
/// by FormBase.WindowLayout.
/// </summary>
internal class FormWindow : System.Windows.Window
{
	readonly FormBase form;
	readonly Canvas root = new Canvas();
	Bitmap formBitmap;
	DispatcherFrame modalFrame;
	bool closingFromForm;

	public bool IsMainWindow;
	public int Dimming;
	public int Brightness;
	public bool mvb;
	public System.Drawing.Point ContentOffset;

	public FormWindow(FormBase form)
	{
		this.form = form;
		WindowStyle = System.Windows.WindowStyle.None;
		ResizeMode = System.Windows.ResizeMode.NoResize;
		ShowInTaskbar = false;
		Content = root;
		Closing += OnWindowClosing;
		MouseDown += (s, e) => { var p = ToLogical(e.GetPosition(this)); form.PressAt(p.X, p.Y); };
		MouseMove += (s, e) => { var p = ToLogical(e.GetPosition(this)); form.MoveTo(p.X, p.Y); };
		MouseUp += (s, e) => { var p = ToLogical(e.GetPosition(this)); form.ReleaseAt(p.X, p.Y); };
		KeyDown += (s, e) => form.ProcessKeyDown(e);
	}

	static System.Drawing.Point ToLogical(System.Windows.Point p)
	{
		return new System.Drawing.Point((int)(p.X * FormBase.WindowLayout.m_sxInvese), (int)(p.Y * FormBase.WindowLayout.m_syInvese));
	}

	public bool StayOnTop
	{
		get { return Topmost; }
		set { Topmost = value; }
	}

	public double PositionX
	{
		get { return Left; }
		set { Left = value; }
	}

	public double PositionY
	{
		get { return Top; }
		set { Top = value; }
	}

	public void SetFullScreen(bool fullScreen)
	{
		WindowStyle = System.Windows.WindowStyle.None;
		WindowState = fullScreen ? System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal;
	}

	public void SetLogicalBounds(Rectangle bounds)
	{
		Left = (bounds.X + ContentOffset.X) * FormBase.WindowLayout.m_sx;
		Top = (bounds.Y + ContentOffset.Y) * FormBase.WindowLayout.m_sy;
		Width = Math.Max(1, bounds.Width) * FormBase.WindowLayout.m_sx;
		Height = Math.Max(1, bounds.Height) * FormBase.WindowLayout.m_sy;
		InvalidateVisual();
	}

	public new void Show()
	{
		// The form's content panel is placed in the canvas the first time the window shows.
		if (form.ContentPanel != null && form.ContentPanel.Parent == null) {
			root.Children.Add(form.ContentPanel);
		}
		if (form.CanvasIfMade != null && form.CanvasIfMade.Parent == null) {
			root.Children.Add(form.CanvasIfMade);
		}
		base.Show();
	}

	/// <summary>Waits, pumping the dispatcher, until the form closes.</summary>
	public void RunModal()
	{
		modalFrame = new DispatcherFrame();
		Dispatcher.PushFrame(modalFrame);
	}

	public void CloseFromForm()
	{
		closingFromForm = true;
		if (modalFrame != null) {
			modalFrame.Continue = false;
		}
		Close();
	}

	void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
	{
		// Closing the window by the system goes through the form, which may refuse.
		if (!closingFromForm) {
			e.Cancel = true;
			form.Close();
		}
	}

	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		if (form.Width <= 0 || form.Height <= 0) {
			return;
		}
		if (formBitmap == null || formBitmap.Width != form.Width || formBitmap.Height != form.Height) {
			if (formBitmap != null) {
				formBitmap.Dispose();
			}
			formBitmap = new Bitmap(form.Width, form.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		}
		using (Graphics g = Graphics.FromImage(formBitmap)) {
			g.Clear(System.Drawing.Color.Transparent);
			form.DrawControls(g, formBitmap);
		}
		formBitmap.BlitScaledImage(dc, form.Width, form.Height);
	}
}

/// <summary>Draws a GDI+ bitmap into a WPF drawing context.</summary>
internal static class BitmapWpfExtensions
{
	/// <summary>Draws the bitmap scaled from logical width x height to WPF units.</summary>
	public static void BlitScaledImage(this Bitmap bitmap, DrawingContext dc, int width, int height)
	{
		Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
		BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
		try {
			BitmapSource source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
				PixelFormats.Pbgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
			dc.DrawImage(source, new System.Windows.Rect(0, 0,
				width * FormBase.WindowLayout.m_sx, height * FormBase.WindowLayout.m_sy));
		} finally {
			bitmap.UnlockBits(data);
		}
	}
}
