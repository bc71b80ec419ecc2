using System;
using System.Drawing;
using lorriRo;

namespace lorriRo
{
	internal class OverlayLayer : PushButton
	{
		public Action<ControlBase, Graphics, Bitmap, Point> OverlayHandler;

		public bool IsHidden;

		public OverlayLayer(Rectangle bounds, ThemeBrush brush, Action<ControlBase, Graphics, Bitmap, Point> handler)
			: base(null, bounds)
		{
			OverlayHandler = handler;
			Initialize(null, null, bounds, brush, null);
		}

		protected override void DrawContent(Graphics g, Bitmap target, int dx, int dy)
		{
			// The button's own drawing runs only when Enabled or IsHidden is set. Otherwise only the
			// handler paints.
			if (Enabled || IsHidden)
			{
				base.DrawContent(g, target, dx, dy);
			}
			Point point = new Point(Left + dx, Top + dy);
			// There is no null check here. A handler must be supplied, or every draw throws.
			OverlayHandler(this, g, target, point);
		}

		public void Reset()
		{
		}
	}
}
