/*
 * A control painted by a caller-supplied handler. The base draws first, then the background is
 * filled over that, then the handler draws at the layer's shifted corner.
 */
using System;
using System.Drawing;
using lorriRo;

namespace lorriRo
{
	internal class ShadedPaintLayer : ControlBase
	{
		public Action<ControlBase, Graphics, Bitmap, Point> PaintHandler;

		public ShadedPaintLayer(Rectangle bounds, ThemeBrush brush, Action<ControlBase, Graphics, Bitmap, Point> handler)
		{
			PaintHandler = handler;
			Initialize(null, null, bounds, brush, null);
		}

		protected override void DrawContent(Graphics g, Bitmap target, int dx, int dy)
		{
			base.DrawContent(g, target, dx, dy);
			Point point = new Point(Left + dx, Top + dy);
			if (Background != null)
			{
				Rectangle rectangle = new Rectangle(point.X, point.Y, Area.Width, Area.Height);
				g.FillRectangle((SolidBrush)Background, rectangle);
			}
			// A null handler only skips the callback; the fill still happens.
			if (PaintHandler != null)
			{
				PaintHandler(this, g, target, point);
			}
		}

		public void Initialize()
		{
		}
	}
}
