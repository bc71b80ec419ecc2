/*
 * A progress bar that keeps a value and a percent in step. On each draw it fills a proportional
 * bar and rewrites its Text. Value and Percent each recompute the other only when the new value
 * differs. Both start at 20, which matches the default MaxValue of 100, and changing MaxValue
 * later updates neither.
 */
using System;
using System.Linq;
using System.Drawing;
using lorriRo;

namespace lorriRo
{
	internal partial class ProgressLayer : ControlBase
	{
		public ThemeBrush FillBrush;

		public int MaxValue = 100;

		public string CaptionText;

		public ThemedPen ValuePen;

		private int currentValue = 20;

		private int currentPercent = 20;

		public int Value
		{
			get
			{
				return currentValue;
			}
			set
			{
				bool isUnchanged = value == currentValue;
				if (!isUnchanged)
				{
					currentValue = value;
					// This is integer division, so with MaxValue 200, Value 50 gives 25 and Value
					// 3 gives 1. MaxValue must not be zero.
					currentPercent = currentValue * 100 / MaxValue;
				}
			}
		}

		public int Percent
		{
			get
			{
				return currentPercent;
			}
			set
			{
				bool isUnchanged = value == currentPercent;
				if (!isUnchanged)
				{
					currentPercent = value;
					// MaxValue * percent is computed as an integer, then divided as a double and
					// rounded, so MaxValue 200 and 33 percent give 66.
					currentValue = (int)Math.Round(MaxValue * currentPercent / 100d);
				}
			}
		}

		public ProgressLayer(Rectangle bounds, BitmapFont font, ThemeBrush brush, iColor textColor, ThemeBrush fillBrush)
		{
			Initialize(null, font, bounds, brush, textColor);
			FillBrush = fillBrush;
		}

		public ProgressLayer(Rectangle bounds, BitmapFont font, ThemeBrush brush, iColor textColor, ThemeBrush fillBrush, int percent)
			: this(bounds, font, brush, textColor, fillBrush)
		{
			Percent = percent;
		}

		protected override void DrawContent(Graphics g, Bitmap target, int dx, int dy)
		{
			Offset = new Point(dx, dy);
			Rectangle rectangle = new Rectangle(Area.X + dx, Area.Y + dy, Area.Width, Area.Height);
			ThemeBrush brush = Background;
			if (brush != null)
			{
				g.FillRectangle((SolidBrush)brush, rectangle);
			}
			if (FillBrush != null && Value > 0)
			{
				int total = Width;
				// The fill width is proportional to Width. For example, Value 50 of 100 across 200
				// fills 100 pixels.
				int w = Value * total / MaxValue;
				int h = Height;
				g.FillRectangle((SolidBrush)FillBrush, new Rectangle(Left + dx, Top + dy, w, h));
				// Text is replaced on every draw, so any text set from outside is lost unless it
				// goes through CaptionText, which overrides both strings.
				Text = Percent.ToString() + StringTable.Lookup(55646);
			}
			else
			{
				Text = StringTable.Lookup(116129);
			}
			if (ValuePen != null)
			{
				g.DrawRectangle(ValuePen, rectangle);
			}
			if (!string.IsNullOrEmpty(CaptionText))
			{
				Text = CaptionText;
			}
			if (!string.IsNullOrEmpty(Text) && Theme != null)
			{
				if (TextBounds.Height == 0)
				{
					RepositionText();
				}
				Rectangle rect = TextBounds;
				rect.X += dx;
				rect.Y += dy;
				BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Theme, target, Text_Color, rect, Text_Antialiased, Text_FontSize);
			}
			base.DrawContent(g, target, dx, dy);
		}
	}
}
