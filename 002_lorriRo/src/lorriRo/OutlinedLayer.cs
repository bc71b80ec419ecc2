/*
 * A plain container control that fills its background, lets the base class draw, then strokes an
 * optional outline on top.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using lorriRo;
using lorriRo.Data;

namespace lorriRo
{
	internal class OutlinedLayer : ControlBase
	{
		public ThemedPen OutlinePen;

		public OutlinedLayer(Rectangle bounds, ThemeBrush brush)
		{
			Initialize(null, null, bounds, brush, null);
		}

		public override string ToString()
		{
			// Combines Name and the child count, using zero when Children is null, between three
			// table strings.
			return string.Concat(new object[]
			{
				StringTable.Lookup(116043),
				Name,
				StringTable.Lookup(116051),
				(Children == null) ? 0 : Children.Count,
				StringTable.Lookup(36248)
			});
		}

		protected override void DrawContent(Graphics g, Bitmap target, int dx, int dy)
		{
			Offset = new Point(dx, dy);
			Rectangle rectangle = new Rectangle(Area.X + dx, Area.Y + dy, Area.Width, Area.Height);
			if (Background != null)
			{
				g.FillRectangle((SolidBrush)Background, rectangle);
			}
			base.DrawContent(g, target, dx, dy);
			if (OutlinePen != null)
			{
				g.DrawRectangle(OutlinePen, rectangle);
			}
		}
	}
}
