/*
 * Draws a vertical angle-of-attack gauge directly into the map's screen pixels. It uses nine
 * coloured cells, an alpha-blended indicator image, a red cross when the reading is stale, a label
 * and a border. InitializeControl must run first: it builds the shared colour tables once, picks
 * the size from barSizes[Info.Size], and loads the indicator bitmap. Render keeps the last valid
 * reading, so the indicator stays in place while the cross marks it as invalid.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using lorriRo.Application;
using lorriRo.SerialDevices;
namespace lorriRo.MapControls {
	public class AngleOfAttackGauge : InstrumentControl {
		const int CHANNEL_WIDTH = 54;
		const int BOTTOM_STRIP_HEIGHT = 80;
		const int LIGHT_STRIP_HEIGHT = 130;
		/// <summary>
		/// These are static, so every gauge shares them. The bitmap is reloaded whenever a gauge's
		/// width differs from the width last loaded.
		/// </summary>
		static AlphaBitmap indicatorBitmap;
		static int indicatorBitmapHeightOver2 = 0;
		int currentVal = 0;
		int previousWidth = 0;
		/// <summary>
		/// Holds the border corners in the order top-left, bottom-left, bottom-right, top-right.
		/// </summary>
		Point[] reboundingBox = new Point[4];
		public Size BarSize = new Size(50, 100);
		/// <summary>
		/// Indexed by Info.Size, so MaxSize is the last valid index, 12.
		/// </summary>
		static Size[] barSizes = new Size[] {
			new Size(CHANNEL_WIDTH, 120),
			new Size(CHANNEL_WIDTH, 147),
			new Size(CHANNEL_WIDTH, 174),
			new Size(CHANNEL_WIDTH, 210),
			new Size(CHANNEL_WIDTH, 246),
			new Size(BOTTOM_STRIP_HEIGHT, 200),
			new Size(BOTTOM_STRIP_HEIGHT, 250),
			new Size(BOTTOM_STRIP_HEIGHT, 300),
			new Size(BOTTOM_STRIP_HEIGHT, 320),
			new Size( LIGHT_STRIP_HEIGHT, 200),
			new Size( LIGHT_STRIP_HEIGHT, 250),
			new Size( LIGHT_STRIP_HEIGHT, 300),
			new Size( LIGHT_STRIP_HEIGHT, 320)
		};
		public Size[] BarSizes => barSizes;
		public override int MaxSize => barSizes.Length - 1;
		Point[] _topBar = new Point[2];
		Point[] _bottomBar = new Point[2];
		public override string LabelText => "AOA";
		protected virtual BitmapData ScreenPixels => AppState.Map.ScreenPixels;
		string _IndicatorBitmapPath() => IndicatorBitmapPath("");
		string _IndicatorAlphaPath() => IndicatorBitmapPath("_alpha");
		/// <summary>
		/// For a width of 54, this gives ImagesDir plus "AOAMask54.png", and "AOAMask54_alpha.png"
		/// for the alpha image.
		/// </summary>
		string IndicatorBitmapPath(string suffix) => Constants.ImagesDir + "AOAMask" + Size.Width + suffix + ".png";
		static iColor[] _colors;
		static iColor[] _backgroundColors;
		public override void InitializeControl() {
			if (_colors == null) {
				iColor brightRed = new iColor(iColors.Red_Dark, iColors.Red_Darker);
				iColor brightYellow = new iColor(iColors.Yellow_Dark, iColors.Yellow_Darker);
				iColor brightGreen = new iColor(iColors.Green_Dim, iColors.Green_Dark);
				// Entries run from the top cell down: two red, three yellow, four green. Both
				// tables need nine entries to match the nine cells drawn in _Render.
				iColor[] colors = new[] { brightRed, brightRed, brightYellow, brightYellow, brightYellow, brightGreen, brightGreen, brightGreen, brightGreen };
				_colors = colors;
				brightRed = new iColor(iColors.Red, iColors.Red);
				brightYellow = new iColor(iColors.Yellow, iColors.Yellow_Dim);
				brightGreen = new iColor(iColors.Green_Brightest, iColors.Green_Brighter1);
				_backgroundColors = new iColor[] { brightRed, brightRed, brightYellow, brightYellow, brightYellow, brightGreen, brightGreen, brightGreen, brightGreen };
			}
			IsRenderedDirectToScreen = true;
			BarSize = barSizes[Info.Size];
			_size = new Size(BarSize.Width, BarSize.Height);
			ForcedRefreshMills = 125;
			LocationChanged();
		}
		/// <summary>
		/// Skips the reload when a bitmap is already loaded at the current width. Otherwise it
		/// disposes the old bitmap before loading the new one.
		/// </summary>
		void LocationChanged() {
			if (indicatorBitmap != null) {
				if (previousWidth == Size.Width)
					return;
			}
			previousWidth = Size.Width;
			indicatorBitmap?.Dispose();
			indicatorBitmap = new AlphaBitmap(_IndicatorBitmapPath(), _IndicatorAlphaPath());
			// Reads AlphaFactors here, at load time, instead of first doing so inside AlphaBlend.
			_ = indicatorBitmap.AlphaFactors;
			indicatorBitmapHeightOver2 = indicatorBitmap.Height / 2;
		}
		public override bool Render() {
			int? curVal = GyroController.Instance.AngleOfAttack;
			bool aoaValid;
			// A reading counts as valid only if it is present and the application time has not
			// passed AoaExpiration. An invalid reading leaves currentVal at its last valid value.
			aoaValid = curVal != null && !(Time.ApplicationTime > GyroController.Instance.AoaExpiration);
			if (aoaValid)
				currentVal = (int)curVal;
			return _Render(currentVal, aoaValid);
		}
		protected bool _Render(int val, bool isValid) {
			BitmapData screenPixels = ScreenPixels;
			BitmapData indicatorBitmapFactors = null;
			bool wasRendered = false;
			Bitmap mapImage = AviationMap.Instance.ImageManager.MergedImage;
			// For a height of 120 and a width of 54: cellHeight = 102/9 = 11, usedHeight = 8,
			// cellWidth = 48. The nine cells then span 99 pixels.
			int cellHeight = (Size.Height - 18) / 9, cellBorder = 3, cellWidth = Size.Width - cellBorder * 2, cellYOffset = 3, usedHeight = cellHeight - cellYOffset;
			int x = Location.X, y = Location.Y;
			if (Size.Width != previousWidth) {
				LocationChanged();
			}
			// Applies a square-root curve so low values move the indicator further. For example,
			// 25 gives 0.5, 100 gives 1.0, and 4 gives 0.2.
			float barFraction = (float)Math.Pow(val * 0.01f, 0.5);
			int cellsHeight = cellHeight * 9;
			int cellX = x + cellBorder;
			int cellY = y + cellYOffset;
			// Places the indicator's centre barFraction of the way up the cell column. With 99
			// cell pixels and a value of 25, the centre sits 99 - 49 = 50 pixels below y.
			int indicatorY = y - indicatorBitmapHeightOver2 + cellsHeight - (int)(barFraction * cellsHeight);
			try {
				indicatorBitmapFactors = indicatorBitmap.Bitmap.LockBits(
					new Rectangle(0, 0, indicatorBitmap.Width, indicatorBitmap.Height),
					ImageLockMode.ReadOnly,
					Bitmaps.PixelFormat
				);
				//black out the aoa bar area so that any previous aoa is erased
				ImageUtility.FillRectangle(screenPixels.Scan0, screenPixels.Width, screenPixels.Height, screenPixels.Stride, new Rectangle(x, y, Size.Width, Size.Height), iColors.Black);
				// Values above 100 push the fraction past 1, so the indicator's top is clamped to
				// two pixels above the gauge.
				if (indicatorY < y - 2)
					indicatorY = y - 2;
				int indicatorCenterY = indicatorY + indicatorBitmapHeightOver2;
				for (int i = 0; i < 9; i++) {
					iColor[] colorSet;
					Rectangle rect;
					// A cell whose lower edge reaches below the indicator's centre gets the bright
					// full-size fill. Cells wholly above the centre get the darker colour, inset
					// by one pixel.
					if (cellY + usedHeight - 2 > indicatorCenterY) {
						colorSet = _backgroundColors;
						rect = new Rectangle(cellX, cellY, cellWidth, usedHeight);
					}
					else {
						colorSet = _colors;
						rect = new Rectangle(cellX + 1, cellY + 1, cellWidth - 2, usedHeight - 2);
					}
					ImageUtility.FillRectangle(screenPixels.Scan0, screenPixels.Width, screenPixels.Height, screenPixels.Stride, rect, colorSet[i].CurrentColor);
					cellY += cellHeight;
				}
				ImageUtility.AlphaBlend(
					mapImage, screenPixels,
					indicatorBitmap.Bitmap, indicatorBitmapFactors,
					x + 2, indicatorY,
					256, indicatorBitmap.AlphaFactors
				);
				// Each diagonal is drawn 5 pixels wide in black and then 3 pixels wide in red,
				// which gives the red cross a black outline.
				if (!isValid) {
					_topBar[0] = new Point(Location.X + 4, Location.Y + 4);
					_topBar[1] = new Point(Location.X + Size.Width - 4, Location.Y + Size.Height - 4);
					_bottomBar[0] = new Point(Location.X + Size.Width - 4, Location.Y + 4);
					_bottomBar[1] = new Point(Location.X + 4, Location.Y + Size.Height - 4);
					ImageUtility.DrawLines(screenPixels, ImageUtility.Color565.Black, _topBar, 5, false);
					ImageUtility.DrawLines(screenPixels, ImageUtility.Color565.Black, _bottomBar, 5, false);
					ImageUtility.DrawLines(screenPixels, ImageUtility.Color565.Red, _topBar, 3, false);
					ImageUtility.DrawLines(screenPixels, ImageUtility.Color565.Red, _bottomBar, 3, false);
				}
				// Unlike the rest of the gauge, the label is drawn into the merged map image, in a
				// 20-pixel band near the bottom.
				BitmapFont.FontRenderer.DrawTextInRectangleFlagged(LabelText, FontScaling.Font11Bold, mapImage, iColors.Gray_Lighter3, new Rectangle(x, y + BarSize.Height - 17, Size.Width - 4, 20), true, 1f);
			}
			finally {
				// Unlocks only if LockBits succeeded, so a failed lock does not cause a second
				// error here.
				if (indicatorBitmapFactors != null)
					indicatorBitmap.Bitmap.UnlockBits(indicatorBitmapFactors);
			}
			reboundingBox[0] = Location;
			reboundingBox[1] = Location;
			reboundingBox[1].Y += Size.Height;
			reboundingBox[3] = Location;
			reboundingBox[3].X += Size.Width;
			reboundingBox[2].X = reboundingBox[3].X;
			reboundingBox[2].Y = reboundingBox[1].Y;
			if (IsSelected)
				ImageUtility.DrawLines(screenPixels, ImageUtility.Color565.Red, reboundingBox, 2, true);
			else
				ImageUtility.DrawLines(screenPixels, ImageUtility.Color565.LightGray, reboundingBox, 1, true);
			return wasRendered;
		}
		/// <summary>
		/// Reports the last valid reading, not a stale one, because Render updates currentVal only
		/// for valid readings.
		/// </summary>
		public override void GetInstrumentText(ref string text, ref string subText) {
			text = currentVal.ToString();
			subText = LabelText;
		}
		public override string InstrumentName => "Angle Of Attack";
		public override bool IsRelevant => true;
	}
}
