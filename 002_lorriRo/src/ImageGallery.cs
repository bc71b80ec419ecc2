/*
 * Shows a vertical strip of image entries beside the control's area and keeps one of them
 * selected. AddEntry creates each entry at a position stacked by height. A selection can come from
 * a click, a mouse release, hover, SelectedIndex or Select, and each change re-lays out every
 * entry, enlarges the selected one and copies its pen into Outline. Every change then raises
 * SelectionChanged. At draw time each entry chooses one of three images from its selection and
 * enabled state, and entries with the same colour share one cached pen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using lorriRo;

internal class ImageGallery : ControlBase
{
	public ItemCanvas Sheet;

	private ImageGallery.GalleryEntry selected;

	public ImageGallery.GalleryEntry HoverEntry;

	public ThemedPen Outline;

	public List<ImageGallery.GalleryEntry> Entries = new List<ImageGallery.GalleryEntry>();

	public BitmapFont Theme = FontScaling.Font18Bold;

	public static int Spacing = 3;

	public static System.Drawing.Size EntrySize = new Size(62, 47);

	public ImageGallery(Rectangle Rect, ThemeBrush BackgroundBrush, ItemCanvas Sheet)
	{
		this.Sheet = Sheet;

		this.Sheet.IsDragLocked = true;

		this.Outline = MapStyleCatalog.BlackPen4;

		// The rectangle loses one entry width (62) before initializing, so a 300-wide rect gives
		// Width 238, and entries are placed at Left = Width + 4.
		Rect.Width -= ImageGallery.EntrySize.Width;

		base.Initialize(null, null, Rect, BackgroundBrush, null);
	}

	public override string ToString()
	{
		return "[ListControl] " + this.Rect + " Items=" + this.Entries.Count + "";
	}

	public int SelectedIndex
	{
		get
		{
			// Yields -1 when nothing is selected.
			return this.Entries.IndexOf(this.Selected);
		}

		set
		{
			// Any out-of-range value, including -1, clears the selection.
			if (value >= 0 && value < this.Entries.Count)
			{
				this.Selected = this.Entries[value];
			}
			else
			{
				this.Selected = null;
			}
		}
	}

	public ImageGallery.GalleryEntry Selected
	{
		get
		{
			return this.selected;
		}
		set
		{
			// Assigning the current entry returns here, so no relayout happens and no event is
			// raised.
			if (value == this.selected)
			{
				return;
			}

			this.selected = value;

			if (this.selected != null)
			{
				// The selected entry is removed from Sheet and added again.
				this.Sheet.RemoveChild(this.selected);
				this.Sheet.AddChild2<ImageGallery.GalleryEntry>(this.selected);
			}

			// Entries stack at tops 0, 47, 94 and so on. The selected one is 3 px wider toward the
			// left and 4 px taller. It moves up 1 px only if the running top after its own step
			// exceeds 57, so entry 0 stays at 0 and entry 1 moves from 47 to 46.
			int top = 0;

			foreach (ImageGallery.GalleryEntry Entry in this.Entries)
			{
				Entry.Top = top;
				Entry.Left = this.Width + 4;
				Entry.Height = ImageGallery.EntrySize.Height;
				Entry.Width = ImageGallery.EntrySize.Width;

				top += ImageGallery.EntrySize.Height;

				if (Entry.IsSelected)
				{
					if (top > 10 + ImageGallery.EntrySize.Height)
					{
						Entry.Top -= 1;
					}

					Entry.Left -= 3;
					Entry.Height += 4;
					Entry.Width += 3;

					// When the selection is cleared no entry matches, so Outline keeps the
					// previous pen.
					this.Outline = Entry.Pen;
				}
			}

			// Subscribers also receive null when the selection is cleared.
			if (this.SelectionChanged != null)
			{
				this.SelectionChanged(this.selected);
			}
		}
	}

	public event Action<ImageGallery.GalleryEntry> SelectionChanged;

	public ImageGallery.GalleryEntry AddEntry(string Text, Color color)
	{
		int left = this.Width + 4;
		// This matches the stacking in the Selected setter, but the enlarged-selection offsets are
		// only applied when the selection next changes.
		int top = this.Entries.Count * ImageGallery.EntrySize.Height;
		string imagePath = lorriRo.Constants.ImagesDir + "Button_End_" + Text + StringTable.Lookup(118349);
		ImageGallery.GalleryEntry Entry = new ImageGallery.GalleryEntry(this, Text, new Rectangle(left, top, ImageGallery.EntrySize.Width, ImageGallery.EntrySize.Height), imagePath, (iColor)color);
		this.Entries.Add(Entry);

		return Entry;
	}

	public void ClearEntries()
	{
		this.Entries.Clear();
	}

	protected override void OnPaint(Graphics Context, Bitmap Bitmap, int OffsetX, int OffsetY)
	{
		// The background is drawn first, then the children through base, then the outline on top
		// of them.
		this.LastDrawLocation = new Point(OffsetX, OffsetY);

		Rectangle rect = new Rectangle(this.Bounds.X + OffsetX, this.Bounds.Y + OffsetY, this.Bounds.Width, this.Bounds.Height);

		if (this.BackgroundBrush != null)
			Context.FillRectangle((SolidBrush)this.BackgroundBrush, rect);

		base.OnPaint(Context, Bitmap, OffsetX, OffsetY);

		if (this.Outline != null)
			Context.DrawRectangle((System.Drawing.Pen)this.Outline, rect);
	}

	public class GalleryEntry : ImageLayer2
	{
		protected bool Highlighted;

		public ImageGallery Owner;

		public ThemedPen Pen;

		private static Dictionary<iColor, ThemedPen> pens;

		private AlphaBitmap normalImage;

		private AlphaBitmap selectedImage;

		private AlphaBitmap disabledImage;

		public static iGradientColor GreyGradient;

		public static iGradientColor PurpleGradient;

		public static iGradientColor OrangeGradient;

		public bool IsSelected
		{
			get
			{
				return this.Owner.Selected == this;
			}
		}

		public void Select()
		{
			this.Owner.Selected = this;
		}

		public bool Enabled = true;

		/// <summary>Whether moving the pointer over the entry selects it.</summary>
		public bool HoverEnabled;

		public GalleryEntry(ImageGallery Owner, string Text, Rectangle Rect, string ImagePath, iColor Color) : base(Rect, null)
		{
			this.Owner = Owner;
			this.Text = Text;
			this.Interactive = true;

			// Entries of the same colour share one ThemedPen of width 3, which is created on first
			// use and stored in the static dictionary.
			if (!GalleryEntry.pens.TryGetValue(Color, out this.Pen))
			{
				this.Pen = new ThemedPen(Color, 3f);
				GalleryEntry.pens.Add(Color, this.Pen);
			}

			// Three image variants come from the same path with different suffixes.
			this.normalImage = this.LoadImage(ImagePath, "");
			this.selectedImage = this.LoadImage(ImagePath, StringTable.Lookup(118363));
			this.disabledImage = this.LoadImage(ImagePath, StringTable.Lookup(118353));

			this.AlphaImage = this.normalImage;

			this.HoverEnabled = true;
			this.Shown = true;
		}

		private AlphaBitmap LoadImage(string ImagePath, string Suffix)
		{
			return new AlphaBitmap(ImagePath, Bitmaps.LoadFromFile(ImagePath + Suffix + StringTable.Lookup(45478))) { UsesNightModeBitmap = true };
		}

		protected override void OnMouseDown(int X, int Y)
		{
			base.OnMouseDown(X, Y);
			this.Owner.Selected = this;
		}

		protected override void OnMouseUp(int X, int Y)
		{
			base.OnMouseUp(X, Y);
			this.Owner.Selected = this;
		}

		protected override void OnMouseMove(int X, int Y)
		{
			base.OnMouseMove(X, Y);

			// With HoverEnabled, simply moving over an entry selects it, which fires
			// SelectionChanged without a click.
			if (this.HoverEnabled && this.Owner.Selected != this)
			{
				this.Owner.Selected = this;
			}
		}

		protected override void DrawContent(Graphics Context, Bitmap Bitmap, int OffsetX, int OffsetY)
		{
			// Selection takes priority over Enabled, so a disabled entry that is selected shows
			// its selected image.
			AlphaBitmap image = this.IsSelected ? this.selectedImage : (this.Enabled ? this.normalImage : this.disabledImage);

			if (image != this.AlphaImage)
			{
				this.AlphaImage = image;
			}

			base.DrawContent(Context, Bitmap, OffsetX, OffsetY);
		}

		/// <summary>
		/// The pen dictionary must exist before any entry constructor runs its TryGetValue, and the
		/// static constructor guarantees this.
		/// </summary>
		static GalleryEntry()
		{
			GalleryEntry.pens = new Dictionary<iColor, ThemedPen>();

			GalleryEntry.GreyGradient = new iGradientColor(
				StringTable.Lookup(118450),
				new iColor((Color)iColor.FromGreyscale(230), (Color)iColor.FromArgb(48, 52, 58)),
				new iColor((Color)iColor.FromArgb(104, 112, 122), iColors.Black)
			);

			GalleryEntry.PurpleGradient = new iGradientColor(
				StringTable.Lookup(118435),
				new iColor(iColors.White, (Color)iColor.FromArgb(224, 106, 220)),
				new iColor((Color)iColor.FromArgb(255, 199, 87), (Color)new iColor((Color)iColor.FromArgb(14, 5, 0)))
			);

			GalleryEntry.OrangeGradient = new iGradientColor(
				StringTable.Lookup(118461),
				new iColor(iColors.Orange_Lighter, iColors.Orange),
				new iColor(iColors.Orange, iColors.Orange_Darkest)
			);
		}
	}
}
