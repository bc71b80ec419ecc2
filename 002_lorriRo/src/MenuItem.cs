/*
 * A menu entry drawn as an image followed by a caption, collected into a MenuGroup in which one
 * item is active at a time. Each item joins its group when constructed, and moving over an item
 * makes it the group's selection. The group keeps selection as the items' Active flags, scanning
 * and repairing them on every read so that exactly one is set, and raises SelectionChanged after
 * each change. The group also tracks which item is pressed so that drawing can dim the other
 * items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using lorriRo;

internal class MenuItem : ControlBase
{
	/// <summary>
	/// Written only by MenuGroup, which keeps at most one item per group true.
	/// </summary>
	protected bool Active;
	/// <summary>
	/// Shifts both image and caption right, in pixels.
	/// </summary>
	public int Indent;
	public static AlphaBitmap ActiveBitmap;
	public static AlphaBitmap InactiveBitmap;
	AlphaBitmap currentBitmap;
	/// <summary>This item's image while active, and the image it shows when it has nothing to offer.</summary>
	public AlphaBitmap ActiveImage = ActiveBitmap;
	public AlphaBitmap DisabledImage = InactiveBitmap;
	public bool Enabled = true;
	/// <summary>The caption takes the night variant of ForeColor while the night palette is on.</summary>
	bool UsesNightModeForeColor => AppState.IsNightMode;
	Color ForeColorNM => ForeColor.NightColor;
	public static MenuGroup CreateGroup(string label) => new MenuGroup(label);
	public bool IsActive => (Active) == true;
	/// <summary>
	/// Skips the group's full scan when this item is already the selection.
	/// </summary>
	public void ActivateInGroup()
	{
		if (Active == false)
		{
			Group.SelectedItem = this;
		}
	}
	public MenuGroup Group { get; private set; }
	public MenuItem(MenuGroup group, string caption, System.Drawing.Rectangle bounds) : this(group, caption, bounds, FontScaling.PixelFontSet.FooterFont) { }

	public MenuItem(MenuGroup group, string caption, System.Drawing.Rectangle bounds, BitmapFont font)
	{
		Group = group;
		// AddItem ignores an item that is already present, so registration happens only once.
		Group.AddItem(this);
		this.SupportsPCClickClass = true;
		this.TextOffset = 5;
		base.Initialize(caption, font, bounds, null, ControlBase.DefaultStyle);
		this.CaptionIsBold = false;
	}
	protected override void OnMove(int x, int y)
	{
		ActivateInGroup();
		base.OnMove(x, y);
	}
	/// <summary>
	/// Runs before the first instance exists, so the ActiveImage and DisabledImage initializers
	/// receive the loaded shared bitmaps.
	/// </summary>
	static MenuItem()
	{
		ActiveBitmap = AlphaBitmap.CreateWithMask(Constants.ImagesDir + StringTable.Lookup(116132));
		InactiveBitmap = AlphaBitmap.CreateWithMask(Constants.ImagesDir + StringTable.Lookup(116151));
		ActiveBitmap.UsesNightModeBitmap = true;
		InactiveBitmap.UsesNightModeBitmap = true;
	}
	internal override void UpdateLayout()
	{
		UpdateBitmap();
		base.UpdateLayout();
	}
	private void UpdateBitmap()
	{
		currentBitmap = (IsActive) == true ? ActiveImage : InactiveBitmap;
		// Caption starts after indent, image and a 5-pixel gap: Indent 10 with a 16-pixel image
		// gives 31.
		TextOffset = (Indent + currentBitmap.Width) + 5;
	}
	protected override void OnActivated(int x, int y)
	{
		Group.HoveredItem = this;
		base.OnActivated(x, y);
	}
	protected override void OnDeactivated(int x, int y)
	{
		MenuItem hovered = Group.HoveredItem;
		if (hovered == this)
		{
			Group.HoveredItem = null;
		}
		base.OnDeactivated(x, y);
	}
	protected override void OnDraw(Graphics graphics, Bitmap bitmap, int x, int y)
	{
		UsefulLocation = new Point(x, y);
		UpdateBitmap();
		// Centres the image vertically: Height 24 with a 16-pixel image gives 4.
		int offset = (Height - currentBitmap.Height) / 2;
		bool pressed = (Disabled == false && MouseDown) == true;
		AlphaBitmap image = (pressed) == true ? ActiveImage : currentBitmap;
		// While another enabled item in the group is pressed, this item is drawn with the inactive
		// image.
		if (IsActive == false && Group.HoveredItem != null && Group.HoveredItem != this)
		{
			if (Group.HoveredItem.Disabled == false)
			{
				image = InactiveBitmap;
			}
		}
		ImageUtility.DrawImage(image, bitmap, graphics, new Rectangle(Left + Indent + x + 2, Top + y + offset, currentBitmap.Width, currentBitmap.Height));
		if (string.IsNullOrEmpty(Caption) == false)
		{
			// A zero label height means layout has not run yet, so it is computed before the text
			// is placed.
			if (LabelBounds.Height == 0)
			{
				UpdateLayout();
			}
			Rectangle textBounds = LabelBounds;
			textBounds.X += x;
			textBounds.Y += y;
			Color usedColor = (UsesNightModeForeColor) == true ? ForeColorNM : ForeColor;
			BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Caption, TextFont, bitmap, usedColor, textBounds, CaptionIsBold, TextAlign);
		}
		// Pressed items get a dark red outline over their full width.
		if (pressed)
		{
			graphics.DrawRectangle(MapStyleCatalog.DarkRedPen2, new Rectangle(Left + x, Top + y, ActualWidth, Height));
		}
		base.OnDraw(graphics, bitmap, x, y);
	}
	public class MenuGroup
	{
		string label;
		MenuItem hoveredItem;
		public string Label
		{
			get { return label; }
			private set { label = value; }
		}
		public List<MenuItem> Items = new List<MenuItem>();
		public MenuGroup(string label)
		{
			Label = label;
		}
		~MenuGroup()
		{
			ClearItems();
		}
		public MenuItem HoveredItem
		{
			get
			{
				// Reports the hovered item only while the mouse is held on it, and null otherwise.
				if (hoveredItem != null && hoveredItem.MouseDown)
				{
					return hoveredItem;
				}
				return null;
			}
			set => hoveredItem = value;
		}
		public int SelectedIndex
		{
			// Returns -1 only for an empty group, since FindSelected otherwise always yields an
			// item.
			get => Items.IndexOf(SelectedItem);
			set
			{
				// An index outside 0..Count-1 clears the selection, which falls back to the first
				// item.
				if (value >= 0)
				{
					if (value < Items.Count)
					{
						SelectedItem = Items[value];
						return;
					}
				}
				SelectedItem = null;
			}
		}
		public MenuItem SelectedItem
		{
			get { return FindSelected(); }
			set
			{
				int index = 0;
				MenuItem item = null;
				MenuItem current = FindSelected();
				// Reselecting the current item changes nothing and raises no event.
				if (current == value)
				{
					return;
				}
				MenuItem selected = null;
				while (index < Items.Count)
				{
					item = Items[index];
					if (item == value)
					{
						if (!item.IsActive)
						{
							item.Active = true;
							selected = item;
						}
					}
					else
					{
						if (item.IsActive)
						{
							item.Active = false;
						}
					}
					index++;
				}
				// A null or foreign value leaves nothing active, so the first item is reactivated
				// while the event still receives null.
				if (selected == null && Items.Count > 0)
				{
					Items[0].Active = true;
				}
				if (SelectionChanged != null)
				{
					SelectionChanged(selected);
				}
			}
		}
		public event Action<MenuItem> SelectionChanged;
		/// <summary>
		/// Returns the first active item and clears any later ones; with A, B and C where B and C
		/// are active, it returns B and clears C.
		/// </summary>
		MenuItem FindSelected()
		{
			MenuItem selected = null;
			int index = 0;
			while (index < Items.Count)
			{
				MenuItem item = Items[index];
				if (selected == null && item.IsActive == true)
				{
					selected = item;
				}
				else
				{
					if (item.IsActive)
					{
						item.Active = false;
					}
				}
				index++;
			}
			// With no active item, the first one becomes active; an empty group returns null.
			if (selected == null && Items.Count > 0)
			{
				selected = Items[0];
				selected.Active = true;
			}
			return selected;
		}
		public void AddItem(MenuItem item)
		{
			if (Items.Contains(item) == false)
			{
				Items.Add(item);
			}
		}
		public void ClearItems()
		{
			Items.Clear();
		}
	}
}
