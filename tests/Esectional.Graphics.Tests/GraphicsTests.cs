using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using lorriRo;
using Xunit;

public class GraphicsTests
{
	// Each test draws on the program, started (tests/Shared/ProgramStart.cs): its platform, and the 32 bpp
	// pixel format TryInitialize sets through MapOverlayManager.SetPixelFormat.
	public GraphicsTests()
	{
		GC.KeepAlive(ProgramStart.Window);
	}

	static Bitmap Solid(int w, int h, Color c)
	{
		Bitmap b = Bitmaps.Create("test", w, h);
		using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
		return b;
	}

	static int Rgb(Bitmap b, int x, int y) => b.GetPixel(x, y).ToArgb() & 0xFFFFFF;

	static Bitmaps.Bitbank Bank(int w, int h, uint fill)
	{
		var bank = new Bitmaps.Bitbank { Width = w, Height = h, Pitch = w * 4, BitsPerPixel = 32, pBits = Marshal.AllocHGlobal(w * h * 4) };
		for (int i = 0; i < w * h; i++) Marshal.WriteInt32(bank.pBits, i * 4, (int)fill);
		return bank;
	}

	static uint At(Bitmaps.Bitbank b, int x, int y) => (uint)Marshal.ReadInt32(b.pBits, y * b.Pitch + x * 4) & 0xFFFFFF;

	[Fact]
	public void Layers_ComposeWithOffsetsZOrderOpacityAndFade()
	{
		var ilm = new ImageLayerManager("test", 10, 10, true);
		ilm.BaseImageG.Clear(Color.Red);
		ImageLayerManager.ImageLayer blue = ilm.CreateOverlay("blue", new AlphaBitmap("blue", Solid(4, 4, Color.Blue)), 256, 2, 2);
		ImageLayerManager.ImageLayer lime = ilm.CreateOverlay("lime", new AlphaBitmap("lime", Solid(4, 4, Color.Lime)), 256, 4, 4);
		ilm.AddOverlays(blue, lime);
		Bitmap m = ilm.Combine();
		Assert.Equal(0xFF0000, Rgb(m, 0, 0));
		Assert.Equal(0x0000FF, Rgb(m, 3, 3));
		Assert.Equal(0x00FF00, Rgb(m, 5, 5));   // lime above blue
		ilm.ZOrder_Down("lime");
		ilm.SetDirty("z-order");
		Assert.Equal(0x0000FF, Rgb(ilm.Combine(), 5, 5));
		blue.AlphaFactor = 128;                  // half blue over red
		Color half = ilm.Combine().GetPixel(2, 2);
		Assert.InRange(half.R, 110, 145);
		Assert.InRange(half.B, 110, 145);
		blue.FadeTo(0);
		for (int i = 0; i < 40 && blue.Visible; i++) Thread.Sleep(50);
		Assert.False(blue.Visible);
		Assert.Equal(0xFF0000, Rgb(ilm.Combine(), 2, 2));
		ilm.SetBaseOffset("pan", 3, 0);          // base moves right; the uncovered strip is background
		Bitmap panned = ilm.Combine();
		Assert.Equal(0x000000, Rgb(panned, 1, 0));
		Assert.Equal(0xFF0000, Rgb(panned, 3, 0));
		// A forced recombine with a renderer drawing over the finished frame (the route overlay).
		Bitmap routed = ilm.Combine(true, g => g.FillRectangle(Brushes.White, 9, 9, 1, 1));
		Assert.Equal(0xFFFFFF, Rgb(routed, 9, 9));
	}

	[Fact]
	public void Layers_RemovedOverlayIsGoneFromTheNextCombine()
	{
		var ilm = new ImageLayerManager("test", 10, 10, true);
		ilm.BaseImageG.Clear(Color.Red);
		ImageLayerManager.ImageLayer blue = ilm.CreateOverlay("blue", new AlphaBitmap("blue", Solid(4, 4, Color.Blue)), 256, 2, 2);
		ilm.AddOverlays(blue);
		Assert.Equal(0x0000FF, Rgb(ilm.Combine(), 3, 3));
		ilm.RemoveOverlay(blue);
		Assert.Equal(0xFF0000, Rgb(ilm.Combine(), 3, 3));
	}

	[Fact]
	public void AlphaImages_PerPixelMaskAndTransparentColour()
	{
		Bitmap dest = Solid(4, 1, Color.Black);
		Bitmap src = Solid(4, 1, Color.White);
		using (Graphics g = Graphics.FromImage(src)) g.FillRectangle(Brushes.Magenta, 3, 0, 1, 1);
		var mask = new byte[1, 4] { { 255, 0, 128, 255 } };
		var r = new Rectangle(0, 0, 4, 1);
		BitmapData dd = dest.LockBits(r, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
		BitmapData sd = src.LockBits(r, ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
		ImageUtility.AlphaBlend(dest, dd, src, sd, 0, 0, 256, mask);
		dest.UnlockBits(dd);
		Assert.Equal(0xFFFFFF, Rgb(dest, 0, 0));
		Assert.Equal(0x000000, Rgb(dest, 1, 0));
		Assert.InRange(dest.GetPixel(2, 0).G, 120, 135);
		Bitmap dest2 = Solid(4, 1, Color.Black);
		dd = dest2.LockBits(r, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
		ImageUtility.AlphaBlend(dest2, dd, src, sd, 0, 0, 256, Color.Magenta);
		dest2.UnlockBits(dd);
		Bitmap dest3 = Solid(4, 1, Color.Black);
		dd = dest3.LockBits(r, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
		ImageUtility.AlphaBlend(dest3, dd, src, sd, 2, 0, 2, 1, 0, 0, 256, mask);   // source columns 2..3 at 0
		dest3.UnlockBits(dd);
		src.UnlockBits(sd);
		Assert.InRange(dest3.GetPixel(0, 0).G, 120, 135);
		Assert.Equal(0xFF00FF, Rgb(dest3, 1, 0));
		Assert.Equal(0x000000, Rgb(dest3, 2, 0));
		Assert.Equal(0xFFFFFF, Rgb(dest2, 2, 0));
		Assert.Equal(0x000000, Rgb(dest2, 3, 0));   // the transparent colour leaves the destination
		// An icon and its grey mask loaded from files (as MapOverlayManager loads its icons), drawn into a control's bitmap.
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		using (Bitmap file = Solid(4, 1, Color.White)) file.Save(Path.Combine(dir, "icon.png"), ImageFormat.Png);
		using (Bitmap file = Solid(4, 1, Color.Black))
		{
			file.SetPixel(0, 0, Color.White);
			file.SetPixel(2, 0, Color.FromArgb(128, 128, 128));
			file.Save(Path.Combine(dir, "mask.png"), ImageFormat.Png);
		}
		AlphaBitmap icon = ImageUtility.LoadBitmapFromFile(Path.Combine(dir, "icon.png"), Path.Combine(dir, "mask.png"));
		Bitmap target = Solid(6, 2, Color.Black);
		using (Graphics g = Graphics.FromImage(target))
			ImageUtility.DrawImage(icon, target, g, new Rectangle(2, 1, 4, 1));
		Directory.Delete(dir, true);
		Assert.Equal(0xFFFFFF, Rgb(target, 2, 1));
		Assert.Equal(0x000000, Rgb(target, 3, 1));
		Assert.InRange(target.GetPixel(4, 1).G, 120, 135);
		Assert.Equal(0x000000, Rgb(target, 2, 0));
	}

	[Fact]
	public void LinesShapesDotsAndGradients()
	{
		Bitmap b = Solid(20, 20, Color.Black);
		// A face lit from the top (strength 0.2, as AlertForm and AirportDisplay fill): 1.2 down to 0.8 of the colour.
		ImageUtility.GradientFill(b, new Rectangle(10, 13, 8, 6), Color.FromArgb(100, 100, 100), 0.2f, null);
		Assert.InRange(b.GetPixel(12, 13).R, 105, 120);
		Assert.InRange(b.GetPixel(12, 18).R, 80, 95);
		Assert.Equal(0x000000, Rgb(b, 12, 19));
		ImageUtility.DrawLines(b, ImageUtility.Color565.Red, new[] { new Point(2, 10), new Point(17, 10) }, 3, false);
		Assert.Equal(0xFF0000, Rgb(b, 2, 9));
		Assert.Equal(0xFF0000, Rgb(b, 17, 11));
		Assert.Equal(0x000000, Rgb(b, 10, 12));
		BitmapData d = b.LockBits(new Rectangle(0, 0, 20, 20), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
		ImageUtility.FillRectangle(d.Scan0, 20, 20, d.Stride, new Rectangle(15, 0, 10, 3), Color.Blue);
		ImageUtility.Droid.FillPolygon(new[] { new Point(0, 14), new Point(6, 14), new Point(0, 20) }, d, ImageUtility.Droid.GetColorBuffer(Color.Lime));
		ImageUtility.DrawTransparentDots(d, ImageUtility.Color565.White, new[] { new Point(10, 3) }, 2, null, false, 252, Color.Black, 1);
		b.UnlockBits(d);
		Assert.Equal(0x0000FF, Rgb(b, 19, 2));
		Assert.Equal(0x000000, Rgb(b, 14, 2));
		Assert.Equal(0x00FF00, Rgb(b, 1, 15));
		Assert.Equal(0x000000, Rgb(b, 5, 19));    // outside the triangle's slanted edge
		Assert.Equal(0xFFFFFF, Rgb(b, 10, 3));
		Assert.Equal(0xFFFFFF, Rgb(b, 12, 3));    // radius 2
		Assert.Equal(0x000000, Rgb(b, 12, 5));    // round, not square
		// The sketch highlighter, lines then dots with one mask (SketchCommand_Lines): paper takes the ink, text
		// in the mode colour stays, shading is mixed once (multiplied by day, screened at night).
		foreach (bool dark in new[] { false, true })
		{
			Bitmap paper = Solid(3, 1, dark ? Color.Black : Color.White);
			paper.SetPixel(1, 0, dark ? Color.White : Color.Black);
			paper.SetPixel(2, 0, Color.FromArgb(100, 100, 100));
			BitmapData p = paper.LockBits(new Rectangle(0, 0, 3, 1), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
			var mask = new uint[3];
			var line = new[] { new Point(0, 0), new Point(2, 0) };
			uint threshold = dark ? 4u : 126u;      // as SketchLayer sets HighlightThreshold
			Color mode = dark ? Color.White : Color.Black;
			ImageUtility.DrawTransparentLines(p, ImageUtility.Color565.Yellow, line, 1, mask, dark, threshold, mode);
			ImageUtility.DrawTransparentDots(p, ImageUtility.Color565.Yellow, line, 1, mask, dark, threshold, mode);
			paper.UnlockBits(p);
			Assert.Equal(0xFFFF00, Rgb(paper, 0, 0));
			Assert.Equal(dark ? 0xFFFFFF : 0x000000, Rgb(paper, 1, 0));
			Assert.Equal(dark ? 0xFFFF64 : 0x646400, Rgb(paper, 2, 0));
		}
	}

	[Fact]
	public void BlitZoomAndRotate()
	{
		Bitmap src = Solid(2, 2, Color.Black);
		src.SetPixel(0, 0, Color.Red);
		Bitmap dest = Solid(6, 6, Color.Blue);
		ImageUtility.Blit16Bit(dest, src, 4, 4);
		Assert.Equal(0xFF0000, Rgb(dest, 4, 4));
		Assert.Equal(0x000000, Rgb(dest, 5, 5));
		var a = Bank(4, 4, 0x000000);
		Marshal.WriteInt32(a.pBits, 0, 0x00FF00);
		var z = Bank(8, 8, 0x0000FF);
		ImageUtility.FastBlitZoom(a.pBits, new Size(4, 4), 16, new Rectangle(0, 0, 4, 4), z.pBits, new Size(8, 8), 32, new Point(0, 0), 2.0);
		Assert.Equal(0x00FF00u, At(z, 1, 1));
		Assert.Equal(0x000000u, At(z, 2, 1));
		// A radar frame drawn half a turn about (2, 2) at 50% opacity: source (3, 3) lands on (1, 1);
		// black (0) source pixels are transparent, as Radar passes it.
		var r = Bank(4, 4, 0x000000);
		Marshal.WriteInt32(r.pBits, 3 * 16 + 3 * 4, 0x00FF00);
		var t = Bank(4, 4, 0x0000FF);
		ImageUtility.RotateZoomTransparentBlend(r, new Point(2, 2), new Rectangle(0, 0, 4, 4), t, new Point(2, 2), Math.PI, 1.0, 0u, 50);
		Assert.Equal(0x007F7Fu, At(t, 1, 1));
		Assert.Equal(0x0000FFu, At(t, 2, 2));
		Assert.Equal(0x0000FFu, At(t, 0, 0));   // maps outside the source
	}

	[Fact]
	public void DarkenInvertAndBrighten()
	{
		// A chart page at night (Charts.Controller): darkened by half, then inverted.
		var all = new Rectangle(0, 0, 2, 1);
		Bitmap b = Solid(2, 1, Color.FromArgb(200, 100, 50));
		BitmapData d = b.LockBits(all, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
		ImageUtility.DarkenBitmap50(d);
		ImageUtility.InvertColors2(d, false);
		b.UnlockBits(d);
		Assert.Equal(Color.FromArgb(155, 205, 230).ToArgb() & 0xFFFFFF, Rgb(b, 1, 0));
		// A picture button's night copies (MapPictureBox): darkened to 3/8, or inverted; the magenta key stays.
		Bitmap icon = Solid(2, 1, Color.FromArgb(200, 104, 48));
		icon.SetPixel(1, 0, Color.Magenta);
		Bitmap dark = Solid(2, 1, Color.Black), inverted = Solid(2, 1, Color.Black);
		BitmapData s = icon.LockBits(all, ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
		BitmapData dd = dark.LockBits(all, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
		BitmapData id = inverted.LockBits(all, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
		ImageUtility.DarkenImage(s.Scan0, dd.Scan0, 2, 1, 5, 3, 2);
		ImageUtility.InvertImage(s.Scan0, id.Scan0, 2, 1, 5);
		icon.UnlockBits(s); dark.UnlockBits(dd); inverted.UnlockBits(id);
		Assert.Equal(Color.FromArgb(75, 39, 18).ToArgb() & 0xFFFFFF, Rgb(dark, 0, 0));
		Assert.Equal(Color.FromArgb(55, 151, 207).ToArgb() & 0xFFFFFF, Rgb(inverted, 0, 0));
		Assert.Equal(0xFF00FF, Rgb(dark, 1, 0));
		Assert.Equal(0xFF00FF, Rgb(inverted, 1, 0));
		Color c = ImageUtility.BrightenColor(Color.FromArgb(100, 200, 20), 1.5f, 0);
		Assert.Equal(Color.FromArgb(150, 255, 30), c);
	}

	[Fact]
	public void JpegTileDecodesIntoRendererFormat()
	{
		byte[] jpeg;
		using (Bitmap tile = new Bitmap(16, 8, PixelFormat.Format24bppRgb))
		using (MemoryStream ms = new MemoryStream())
		{
			using (Graphics g = Graphics.FromImage(tile)) { g.Clear(Color.Red); g.FillRectangle(Brushes.Blue, 8, 0, 8, 8); }
			tile.Save(ms, ImageFormat.Jpeg);
			jpeg = ms.ToArray();
		}
		IntPtr buffer = Marshal.AllocHGlobal(16 * 8 * 4);
		int w = 0, h = 0, pitch = 0;
		Assert.Equal(0, ImageUtility.JpegDecode(jpeg, buffer, ref w, ref h, ref pitch));
		var bank = new Bitmaps.Bitbank { pBits = buffer, Width = w, Height = h, Pitch = pitch, BitsPerPixel = 32 };
		Assert.Equal(new[] { 16, 8, 64 }, new[] { w, h, pitch });
		Assert.True((At(bank, 2, 4) >> 16) > 200 && (At(bank, 2, 4) & 0xFF) < 60);
		Assert.True((At(bank, 13, 4) & 0xFF) > 200 && (At(bank, 13, 4) >> 16) < 60);
		Assert.NotEqual(0, ImageUtility.JpegDecode(new byte[] { 1, 2, 3, 4 }, buffer, ref w, ref h, ref pitch));
	}

	[Fact]
	public unsafe void GeoPlateRendersRotatedWithOpacityMask()
	{
		var plate = Bank(4, 2, 0xFFFFFF);        // white paper ...
		Marshal.WriteInt32(plate.pBits, 0, 0);   // ... with one black ink pixel at (0, 0)
		byte* mask = (byte*)Marshal.AllocHGlobal(8);
		ImageUtility.CreateGeoPlateOpacityMask((uint*)plate.pBits, mask, 4, 2);
		Assert.Equal(255, mask[0]);
		Assert.Equal(0, mask[1]);
		var map = Bank(6, 6, 0x0000FF);
		// A quarter turn clockwise about the plate's (2, 1), placed at the map's (3, 3).
		ImageUtility.RenderGeoPlate(plate, 2, 1, new Rectangle(0, 0, 4, 2), map, 3, 3, Math.PI / 2, 1.0, 100, 0, 5, 0, 5, null);
		Assert.Equal(0x000000u, At(map, 4, 1));  // plate (0, 0) rotated about (2, 1)
		Assert.Equal(0xFFFFFFu, At(map, 3, 3));
		Assert.Equal(0x0000FFu, At(map, 0, 3));  // outside the plate
		var map2 = Bank(6, 6, 0x0000FF);
		ImageUtility.RenderGeoPlate(plate, 2, 1, new Rectangle(0, 0, 4, 2), map2, 3, 3, Math.PI / 2, 1.0, 0, 0, 5, 0, 5, mask);
		Assert.Equal(0x000000u, At(map2, 4, 1)); // ink stays opaque at opacity 0
		Assert.Equal(0x0000FFu, At(map2, 3, 3)); // paper lets the map through
	}

	// A runway's end id centred on the end's point (as the airport card's picture labels its
	// runways), with no box: the id is drawn about that point. The font is the underlined face,
	// whose line shows where the text went (the shipped glyphs are blank).
	[Fact]
	public void CentredTextWithoutABoxIsDrawnAboutItsPoint()
	{
		Bitmap b = Solid(100, 40, Color.White);
		BitmapFont.FontRenderer.DrawTextFlagged("36", FontScaling.Font11Underline, b, Color.Black, 50, 10, true, 1f);
		int left = 100, right = -1;
		for (int x = 0; x < 100; x++)
			for (int y = 0; y < 40; y++)
				if (Rgb(b, x, y) != 0xFFFFFF) { left = Math.Min(left, x); right = Math.Max(right, x); }
		Assert.InRange(50, left, right);
		Assert.InRange((left + right) / 2, 47, 53);
	}

	// Wrapped text whose line breaks right after a character past the font's glyph table (a
	// typographic apostrophe, as in "O\u2019Hare") draws: the break measures that character as
	// the rest of the wrap does, as '_'.
	[Fact]
	public void WrappedTextBreakingAfterACharacterPastTheFontDraws()
	{
		BitmapFont font = FontScaling.Font14Bold;
		// The box holds "WWWW" and the apostrophe; the next 'W' overflows it, and with no space
		// in the word the line breaks right after the apostrophe.
		int width = 4 * font['W'].Advance + font['_'].Advance + 1;
		Bitmap b = Solid(200, 100, Color.White);
		BitmapFont.FontRenderer.DrawTextInRectangle("WWWW\u2019WWWW", font, b, Color.Black, new Rectangle(0, 0, width, 100), 1f);
	}
}
