/*
 * Draws one image inside a themed control, choosing in order an alpha image, else a plain bitmap,
 * else a raw pixel bank rotated straight into the target's pixels. The background is filled before
 * the image and the base control draws after it. The border goes last, so it sits on top.
 */
using lorriRo;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo
{
	internal class ImageLayer2 : ControlBase
	{
		public ThemedPen BorderPen;

		public Bitmap ImageBitmap;

		public AlphaBitmap AlphaImage;

		public Bitmaps.Bitbank BitbankImage;

		public Point RotationCenter;

		public Angle RotationAngle = Angle.Zero;

		/// <summary>Whether the plain bitmap is drawn stretched to the layer's bounds.</summary>
		public bool Stretch;

		public int ImageWidth { get { return Width; } set { Width = value; } }

		public ImageLayer2(Rectangle bounds, ThemeBrush brush)
		{
			Initialize(null, null, bounds, brush, null);
		}

		protected override void DrawContent(Graphics g, Bitmap target, int dx, int dy)
		{
			Offset = new Point(dx, dy);
			Rectangle rectangle = new Rectangle(Area.X + dx, Area.Y + dy, Area.Width, Area.Height);
			if (Background != null)
			{
				g.FillRectangle((SolidBrush)Background, rectangle);
			}
			if (AlphaImage != null)
			{
				ImageUtility.DrawImage(AlphaImage, target, g, new Rectangle(Left + dx, Top + dy, AlphaImage.Width, AlphaImage.Height));
			}
			else if (ImageBitmap != null)
			{
				// Without Stretch, a 40×20 bitmap in a 100×50 area fills only its top-left part.
				g.DrawImage(ImageBitmap, Left + dx, Top + dy, Stretch ? Area.Width : ImageBitmap.Width, Stretch ? Area.Height : ImageBitmap.Height);
			}
			else if (!BitbankImage.IsNull)
			{
				Bitmaps.Bitbank bitbank = BitbankImage;
				Point point = RotationCenter;
				// The pixel bank is written into the locked target memory, and the finally block
				// unlocks it even if the rotation throws.
				BitmapData lockData = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
				try
				{
					// RotationCenter is both the pivot in the source and the offset from the
					// layer's corner where that pivot lands.
					ImageUtility.RotateFromToIntAccHelper16BitZoomTransparency(bitbank.pBits, bitbank.Width, bitbank.Height, point.X, point.Y, 0, bitbank.Width - 1, 0, bitbank.Height - 1, bitbank.Pitch, lockData.Scan0, lockData.Width, lockData.Height, Left + dx + point.X, Top + dy + point.Y, lockData.Stride, RotationAngle.InRadians(), 1.0, 4294902015u);
				}
				finally
				{
					if (lockData != null)
					{
						target.UnlockBits(lockData);
					}
				}
			}
			base.DrawContent(g, target, dx, dy);
			if (BorderPen != null)
			{
				g.DrawRectangle(BorderPen, rectangle);
			}
		}

		public void Reset()
		{
		}
	}
}
