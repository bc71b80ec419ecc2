using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo;
using Xunit;

public class MapLayersTests
{
	// Each test draws on the program, started (tests/Shared/ProgramStart.cs): its platform, and the 32 bpp
	// pixel format TryInitialize sets through MapOverlayManager.SetPixelFormat.
	public MapLayersTests()
	{
		GC.KeepAlive(ProgramStart.Window);
	}

	static int Rgb(Bitmap b, int x, int y) => b.GetPixel(x, y).ToArgb() & 0xFFFFFF;

	[Fact]
	public void WeatherDot_BlitsTheRingOfItsRadiusOnly()
	{
		// WeatherLayer blits its station dots with the radius 4 ring; a dot that doesn't fit whole is left out.
		Bitmap b = Bitmaps.Create("dots", 20, 20);
		using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Black);
		ImageUtility.BlitPixels(b, new List<Point> { new Point(10, 10), new Point(10, 17) }, ImageUtility.PixelImage.Circle_Radius4, ImageUtility.Color565.Red);
		Assert.NotEqual(0, Rgb(b, 14, 10));   // on the ring
		Assert.NotEqual(0, Rgb(b, 10, 6));
		Assert.Equal(0, Rgb(b, 10, 10));      // centre open
		Assert.Equal(0, Rgb(b, 16, 10));      // outside
		Assert.Equal(0, Rgb(b, 10, 13));      // the ring at (10, 17) would cross the bottom edge
	}

	[Fact]
	public void RadarBinFrame_BecomesItsPixelsWithZeroTransparent()
	{
		// A frame file as BinImage.LoadFromFile reads it: version, width, height, pixels, bytes.
		string path = Path.GetTempFileName();
		using (BinaryWriter w = new BinaryWriter(File.Create(path)))
		{
			w.Write(Radar.BinImage.FormatVersion);
			w.Write(3); w.Write(2);
			int[] pixels = { 0, unchecked((int)0xFF00FF00), 0, unchecked((int)0xFFFF0000), 0, 0 };
			w.Write(pixels.Length);
			foreach (int p in pixels) w.Write(p);
			w.Write(0);
		}
		Radar.BinImage image = Radar.BinImage.LoadFromFile("frame", path);
		Bitmap b = image.ToBitmap(new Radar.ImageSet.Frame("20240101_1230"));
		Assert.Equal(0x00FF00, Rgb(b, 1, 0));
		Assert.Equal(0xFF0000, Rgb(b, 0, 1));
		Assert.Equal(0, Rgb(b, 2, 1));
		File.Delete(path);
	}
}
