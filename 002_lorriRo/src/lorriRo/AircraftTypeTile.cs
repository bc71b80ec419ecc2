/*
 * Draws one row of the aircraft list as a clickable tile with a code column and a description
 * column, and tracks which tile is chosen. The selection is a single static Selected shared by all
 * tiles, so selecting one tile drops the previous one, and the owning dialog reads and clears it.
 * A click first notifies the parent through OnChildSelected and only then marks the tile selected,
 * which lets the dialog tell a repeat tap from a first one. The text colour follows hover and
 * selection. Painting picks the fill from the selection, the pressed state and the alternating row
 * brush.
 */
using System;
using System.Linq;
using System.Drawing;

using lorriRo.Data;
using static lorriRo.FlightPlan.AircraftType;

namespace lorriRo
{
	internal partial class AircraftSelectionDialog
	{
		public class AircraftTypeTile : ControlBase
		{
			private LabelLayer codeLabel;

			private LabelLayer descriptionLabel;

			private static BitmapFont regularFont;

			private static BitmapFont boldFont;

			public static ThemedPen BorderPen;

			private static ThemeBrush[] rowBrushes;

			public static iColor SelectedColor;

			public static ThemeBrush UnavailableBrush;

			public static ThemeBrush HighlightBrush;

			public static iColor HoverColor;

			private Info aircraft;

			/// <summary>
			/// The one tile currently chosen, or null; it is shared by every instance and changed
			/// only through IsSelected or by the dialog.
			/// </summary>
			internal static AircraftTypeTile Selected;

			public static AircraftTypeTile Create(Info aircraft, int rowIndex)
			{
				return new AircraftTypeTile(aircraft, rowIndex);
			}

			static AircraftTypeTile()
			{
				BorderPen = new ThemedPen(new iColor(iColors.Black, iColors.Gray));

				ThemeBrush[] array = new ThemeBrush[]
				{
					ThemeBrush.GetOrCreateFromIColor(iColor.FromGreyscale(232, 27)),
					ThemeBrush.GetOrCreateFromIColor(iColor.FromGreyscale(212, 12))
				};

				ThemeBrush c = ColorPalette.GrayDark;

				rowBrushes = array;

				UnavailableBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Blue_Darker, iColors.Blue_Darker));

				HighlightBrush = c;

				regularFont = FontScaling.Font12Regular;

				boldFont = FontScaling.Font12Bold;

				SelectedColor = new iColor(iColors.White, iColors.Gray_Light);

				HoverColor = new iColor(iColors.White, iColors.Gray_Lighter2);

				Selected = null;
			}

			public Info Aircraft
			{
				get
				{
					return this.aircraft;
				}
				private set
				{
					this.aircraft = value;
				}
			}

			protected AircraftTypeTile(Info aircraft, int rowIndex)
			{
				this.Aircraft = aircraft;

				this.IsActive = true;

				this.RepeatClicks = false;

				int height = (int)(FontScaling.baseScale * (Constants.IsCompactLayout ? 50 : 64));

				// This height and the 238 width are provisional; the constructor ends by replacing
				// both with the column width and the computed row height.
				this.Initialize(null, null, new Rectangle(1, 1, 238, height), null, null);

				int margin = 4;

				int rowHeight = (int)(FontScaling.baseScale * ((!FontScaling.isHighDensity) ? 40 : 50));

				this.Text_Color = new iColor(iColors.Black, iColors.Gray);

				// Row brushes bounce back and forth across the array. With the two brushes here,
				// lastBrushIndex is 1, the modulus is 2, and rows 0, 1, 2, 3 get brushes 0, 1, 0,
				// 1. With three brushes, rows 0 to 4 would get 0, 1, 2, 1, 0.
				int lastBrushIndex = AircraftTypeTile.rowBrushes.Length - 1;

				int brushIndex = rowIndex % (2 * lastBrushIndex);

				if (brushIndex > lastBrushIndex)
				{
					brushIndex = 2 * lastBrushIndex - brushIndex;
				}

				this.Background = AircraftTypeTile.rowBrushes[brushIndex];

				Size size = FontScaling.ScaleFont(AircraftTypeTile.boldFont).MeasureLine(aircraft.Model);

				int width = size.Width;

				// A model name wider than the description column grows the row by the width ratio
				// raised to the power 0.7. For example, a 40 pixel row with a name twice as wide
				// becomes round(40 × 1.62) = 65. Only the model is measured, not the manufacturer
				// prefix shown beside it.
				if (width > AircraftSelectionDialog.DetailWidth)
				{
					double widthScale = Math.Pow((double)width / (double)AircraftSelectionDialog.DetailWidth, 0.7);

					rowHeight = (int)Math.Round((double)rowHeight * widthScale);
				}

				this.codeLabel = this.AddControl(new LabelLayer(aircraft.ICAOCode, new Rectangle(0, margin, AircraftSelectionDialog.DetailLeft - 10, rowHeight), 5, AircraftTypeTile.boldFont, null, this.Text_Color));

				// When the manufacturer equals the looked-up string, only the model is shown;
				// otherwise the manufacturer, a looked-up separator and the model are joined.
				string icaoString = (aircraft.Manufacturer == StringTable.Lookup(63355)) ? aircraft.Model : (aircraft.Manufacturer + StringTable.Lookup(47022) + aircraft.Model);

				this.descriptionLabel = this.AddControl(new LabelLayer(icaoString, new Rectangle(AircraftSelectionDialog.DetailLeft, margin, AircraftSelectionDialog.DetailWidth, rowHeight), 0, AircraftTypeTile.boldFont, null, this.Text_Color));

				this.Width = AircraftSelectionDialog.DetailLeft + AircraftSelectionDialog.DetailWidth;

				// The final height is the row height plus a 4 pixel margin above and below.
				this.Height = rowHeight + 2 * margin;
			}

			protected override void OnClick(int a, int b)
			{
				base.OnClick(a, b);

				if (this.Parent != null)
				{
					// The parent is told before IsSelected is set, so during OnChildSelected it
					// still sees the previous Selected.
					this.Parent.OnChildSelected(this, a, b);
				}

				this.IsSelected = true;
			}

			protected override void OnMouseEnter(int a, int b)
			{
				this.SetTextColor(AircraftTypeTile.HoverColor);

				base.OnMouseEnter(a, b);
			}

			protected override void OnMouseLeave(int a, int b)
			{
				base.OnMouseLeave(a, b);

				// A selected tile keeps its selected colour when the pointer leaves.
				if (!this.IsSelected)
				{
					this.SetTextColor(this.Text_Color);
				}
			}

			protected override void OnPaint(Graphics g, Bitmap target, int dx, int dy)
			{
				int x = dx + this.Area.Left;

				int y = dy + this.Area.Top;

				int width = this.Area.Width;

				int height = this.Area.Height;

				Rectangle rect = new Rectangle(x, y, width, height);

				// Selection takes priority over the pressed state, and both override the
				// alternating row background; the border and then the child labels are drawn over
				// the fill.
				if (this.IsSelected)
				{
					g.FillRectangle(AircraftTypeTile.UnavailableBrush, rect);
				}
				else
				{
					if (this.IsPressed)
					{
						g.FillRectangle(AircraftTypeTile.HighlightBrush, rect);
					}
					else
					{
						g.FillRectangle(this.Background, rect);
					}
				}

				g.DrawRectangle(AircraftTypeTile.BorderPen, rect);

				base.OnPaint(g, target, dx, dy);
			}

			public bool IsSelected
			{
				get
				{
					return AircraftTypeTile.Selected == this;
				}
				set
				{
					// Clearing resets the shared selection only when this tile holds it, so
					// deselecting any other tile leaves the current choice intact.
					if (!value)
					{
						if (AircraftTypeTile.Selected == this)
						{
							AircraftTypeTile.Selected = null;
						}
					}
					else
					{
						AircraftTypeTile previous = AircraftTypeTile.Selected;

						if (previous != null && previous != this)
						{
							// The previous tile's labels go back to this tile's normal colour,
							// which every tile sets to the same value in its constructor.
							previous.SetTextColor(this.Text_Color);
						}

						AircraftTypeTile.Selected = this;

						Platform.Instance.PlayClick();
					}

					// Both branches end by recolouring this tile's own labels.
					this.SetTextColor(value ? AircraftTypeTile.SelectedColor : this.Text_Color);
				}
			}

			private void SetTextColor(iColor color)
			{
				this.ApplyTextColor(color, new LabelLayer[]
				{
					this.codeLabel,
					this.descriptionLabel
				});
			}

			private void ApplyTextColor(iColor color, params LabelLayer[] labels)
			{

				int index = 0;

				while (true)
				{
					if (index < labels.Length)
					{
						LabelLayer label = labels[index];

						// Null entries are skipped, which covers labels that have not been created
						// yet.
						if (label != null)
						{
							label.Text_Color = color;
						}

						index++;

						continue;
					}

					break;
				}
			}
		}
	}
}
