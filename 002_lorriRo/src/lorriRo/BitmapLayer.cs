/*
 * Shows a bitmap as a control sized to that image, with optional alternate images for other
 * states. The constructor loads the main image from the images folder and looks for two sibling
 * files whose paths differ from it by one table string. DrawContent picks an image from the
 * Enabled and IsPressed flags, falls back to the main one when the chosen one is missing, and adds
 * a frame when toggled.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using lorriRo;

namespace lorriRo
{
	internal class BitmapLayer : ControlBase
	{
		public Bitmap NormalBitmap;

		public Bitmap HoverBitmap;

		public Bitmap DisabledBitmap;

		public bool IsToggled;

		public BitmapLayer(string name, string imageName, int x, int y)
		{
			Name = name;
			IsActive = true;
			IsToggled = false;
			string text = Constants.ImagesDir + imageName;
			NormalBitmap = Bitmaps.LoadFromFile(text);
			// If the main image fails to load, the error is logged and the constructor returns
			// before Initialize, so the control gets no area.
			if (NormalBitmap == null)
			{
				object[] args = new object[]
				{
					imageName
				};
				Log.Error(StringTable.Lookup(116024), args);
				return;
			}
			string s = text.Replace(StringTable.Lookup(45478), StringTable.Lookup(116080));
			if (File.Exists(s))
			{
				DisabledBitmap = Bitmaps.LoadFromFile(s);
			}
			string s2 = text.Replace(StringTable.Lookup(45478), StringTable.Lookup(116094));
			if (File.Exists(s2))
			{
				HoverBitmap = Bitmaps.LoadFromFile(s2);
			}
			Rectangle rectangle = new Rectangle(x, y, NormalBitmap.Width, NormalBitmap.Height);
			base.Initialize(null, null, rectangle, null, null);
		}

		protected override void DrawContent(Graphics g, Bitmap target, int dx, int dy)
		{
			Offset = new Point(dx, dy);
			Rectangle rectangle = new Rectangle(Area.X + dx, Area.Y + dy, Area.Width, Area.Height);
			Bitmap bitmap = null;
			if (Enabled)
			{
				bitmap = DisabledBitmap;
			}
			else if (IsPressed)
			{
				bitmap = HoverBitmap;
			}
			else
			{
				bitmap = NormalBitmap;
			}
			if (bitmap == null)
			{
				bitmap = NormalBitmap;
			}

			g.DrawImage(bitmap, Area);
			if (IsToggled && SelectionPen != null && IsPressed && !ifn)
			{
				Rectangle frame = rectangle;
				frame.X += 2;
				frame.Height -= 4;
				frame.Width -= 4;
				frame.Y += 2;
				g.DrawRectangle(SelectionPen, frame);
			}
		}

		public static ThemedPen SelectionPen = new ThemedPen(new iColor(iColors.Black), 4f);
	}
}
