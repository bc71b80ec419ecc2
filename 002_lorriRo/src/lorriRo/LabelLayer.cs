/*
 * Draws a text label with an optional flat or gradient background, a border, and a shadow or
 * outline around the text. When pressed, it swaps to BackgroundBrush and BackgroundColor. When
 * highlighted, it measures its text once, reports that narrower rectangle as its Bounds and counts
 * as active. Text placement comes from TextBounds, computed lazily through RepositionText, and
 * every drawn rectangle is shifted by the dx, dy offset passed to DrawContent.
 */
using System;
using System.Linq;
using System.Drawing;
using lorriRo;

namespace lorriRo
{
	internal class LabelLayer : ControlBase
	{
		public ThemedPen BorderPen;

		public float GradientStrength;

		public iGradientColor GradientColors;

		public bool IsHighlighted;

		/// <summary>
		/// Set only by MeasureText during a highlighted draw; while it is empty, Bounds falls back
		/// to Area.
		/// </summary>
		private System.Nullable<Rectangle> cachedTextBounds;

		/// <summary>The colour and font of a label shown as a link.</summary>
		public iColor LinkColor { get { return TextColor; } set { TextColor = value; } }
		public BitmapFont LinkFont { get { return Font; } set { Font = value; } }

		/// <summary>Whether the frame is drawn; turning it on without a pen gives a thin black one.</summary>
		public bool DrawsBorder
		{
			get { return BorderPen != null; }
			set
			{
				if (!value)
				{
					BorderPen = null;
				}
				else if (BorderPen == null)
				{
					BorderPen = MapStyleCatalog.BlackPen1;
				}
			}
		}

		public bool UsesNightModeBitmap;

		/// <summary>
		/// Brush and text colour used in place of the normal ones while the label is pressed;
		/// setting the brush to null turns that swap off.
		/// </summary>
		public ThemeBrush BackgroundBrush = DefaultActiveBrush;

		public Color BackgroundColor = DefaultActiveTextColor;

		public override bool IsActive
		{
			get
			{
				// A highlighted label counts as active even when the stored flag is false; setting
				// the property writes only the stored flag.
				return base.IsActive || IsHighlighted;
			}
			set { base.IsActive = value; }
		}

		public override Rectangle Bounds
		{
			get
			{
				if (!cachedTextBounds.HasValue)
				{
					return Area;
				}
				return cachedTextBounds.Value;
			}
		}

		private void Setup(string text, Rectangle bounds, int style, BitmapFont font, ThemeBrush brush, iColor textColor)
		{
			Initialize(text, font, bounds, brush, textColor);
			TextPadding = style;
		}

		/// <summary>A row of the given height in the body font; bounds keep their place and width.</summary>
		public LabelLayer(string text, Rectangle bounds, int height)
			: this(text, new Rectangle(bounds.X, bounds.Y, bounds.Width, height), 0, FontScaling.PixelFontSet.BodyFont)
		{
		}

		public LabelLayer(string text, Rectangle bounds, int style, BitmapFont font)
			: this(text, bounds, style, font, null, null)
		{
		}

		public LabelLayer(string text, Rectangle bounds, int style, UIStyle uiStyle)
			: this(text, bounds, style, uiStyle.Theme, uiStyle.Layout, uiStyle.TextColor)
		{
		}

		public LabelLayer(string text, Rectangle bounds, int style, BitmapFont font, ThemeBrush brush, iColor textColor)
		{
			Initialize(text, font, bounds, brush, textColor);
			TextPadding = style;
		}

		public LabelLayer(string text, Rectangle bounds, int style, ThemeBrush brush, iColor textColor, bool option, BitmapFont[] fonts)
		{
			// Only the first font is used. The text is measured with it at the bounds' width, and
			// the height grows to fit but never shrinks, so bounds 40 high with text measuring 60
			// become 60.
			BitmapFont font = fonts[0];
			Size size = font.MeasureScaled(text, bounds.Width, Text_FontSize);
			bounds.Height = System.Math.Max(size.Height, bounds.Height);
			Setup(text, bounds, style, font, brush, textColor);
		}

		protected override void ApplyOffset(int x, int y)
		{
			base.ApplyOffset(x, y);
			// A redraw of the parent is requested after moving only when a pressed brush is set.
			if (BackgroundBrush != null)
			{
				if (Parent != null)
				{
					Parent.RequestRedraw();
				}
			}
		}

		protected override void DrawContent(Graphics g, Bitmap target, int dx, int dy)
		{
			if (IsHighlighted && !cachedTextBounds.HasValue)
			{
				MeasureText(g);
			}
			Offset = new Point(dx, dy);
			Rectangle rectangle = new Rectangle(Area.X + dx, Area.Y + dy, Area.Width, Area.Height);
			ThemeBrush brush = Background;
			Color color = Text_Color;
			if (IsPressed && BackgroundBrush != null)
			{
				brush = BackgroundBrush;
				color = BackgroundColor;
			}
			if (brush != null)
			{
				// The gradient applies only when the label is not pressed, so a pressed label
				// always gets a flat fill. Night mode uses 60% of the strength, so 0.5 becomes
				// 0.3.
				if ((GradientStrength != 0f || GradientColors != null) && !IsPressed)
				{
					if (AppState.IsNightMode)
					{
						ImageUtility.GradientFill(target, rectangle, brush.ActiveColor, GradientStrength * 0.6f, GradientColors);
					}
					else
					{
						ImageUtility.GradientFill(target, rectangle, brush.ActiveColor, GradientStrength, GradientColors);
					}
				}
				else
				{
					g.FillRectangle((SolidBrush)brush, rectangle);
				}
			}
			if (BorderPen != null)
			{
				g.DrawRectangle(BorderPen, rectangle);
			}
			if (!string.IsNullOrEmpty(Text))
			{
				// A zero height means the text has not been placed yet, so it is placed before the
				// first draw.
				if (TextBounds.Height == 0)
				{
					RepositionText();
				}
				Rectangle textRect = TextBounds;
				textRect.X += dx;
				textRect.Y += dy;
				if (Text_Shadow != null)
				{
					Rectangle shadowRect = textRect;
					// This branch draws eight shadow copies, at (-1,-1), (1,-1), (1,1) and (-1,1),
					// then at (-2,0), (2,0), (0,-2) and (0,2), giving an outline around the
					// glyphs.
					if (Text_ShadowOffset)
					{
						shadowRect.X -= 1;
						shadowRect.Y -= 1;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.X += 2;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.Y += 2;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.X -= 2;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.X -= 1;
						shadowRect.Y -= 1;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.X += 4;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.X -= 2;
						shadowRect.Y -= 2;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.Y += 4;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
					}
					else
					{
						// Otherwise only two copies are drawn, at (1,1) and (-1,-1).
						shadowRect.X += 1;
						shadowRect.Y += 1;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
						shadowRect.X -= 2;
						shadowRect.Y -= 2;
						BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Shadow, shadowRect, Text_Antialiased, Text_FontSize);
					}
				}
				// The main text is drawn after every shadow copy, so it stays on top.
				BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, color, textRect, Text_Antialiased, Text_FontSize);
			}
			base.DrawContent(g, target, dx, dy);
		}

		private void MeasureText(Graphics g)
		{
			// The cached rectangle keeps Area's position and height and narrows the width to the
			// measured text, so an area 120 wide with 70-pixel text gives 70. Later draws reuse
			// it.
			Size size = Theme.MeasureScaled(Text, Area.Width, Text_FontSize);
			Rectangle rectangle = Area;
			if (size.Width < rectangle.Width)
			{
				rectangle.Width = size.Width;
			}
			cachedTextBounds = new Rectangle?(rectangle);
		}

		private static ThemeBrush DefaultActiveBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Blue_Darker, iColors.Blue_Darker));

		private static Color DefaultActiveTextColor = new iColor(iColors.White, iColors.Gray_Light);
	}
}
