using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Application;

/// <summary>
/// The window of a popup menu: a title and one button per menu item, laid out in columns of at
/// most MAX_ITEMS_PER_COL rows (at most MAX_COLUMNS columns) next to the point that was clicked.
/// Choosing an item closes the menu and runs the item's callback with the click coordinate and
/// point; section headers and extra controls sit in the rows like items.
/// </summary>
internal class DetailForm : FormBase
{
	/// <summary>The menu window now open, if any.</summary>
	public static DetailForm OpenMenu;

	readonly PopupMenu menu;
	readonly Coordinate clickCoord;
	readonly Point clickPoint;
	readonly List<ControlBase> rows = new List<ControlBase>();
	readonly List<ControlBase> extras = new List<ControlBase>();
	PushButton lastItem;
	int itemCount;
	bool laidOut;

	/// <summary>When set, the menu shows a back button that closes it and calls this with the click point.</summary>
	public Action<Point> BackMenuMethod;

	public DetailForm(PopupMenu menu, string headerText, Coordinate clickCoord, Point clickPoint, IForm owner)
		: base(owner)
	{
		this.menu = menu;
		this.clickCoord = clickCoord;
		this.clickPoint = clickPoint;
		Title = headerText;
	}

	public int MenuItemsCount
	{
		get { return itemCount; }
	}

	/// <summary>The menu's item buttons, in the order they were added.</summary>
	public IEnumerable<PushButton> Items
	{
		get {
			foreach (ControlBase row in rows) {
				PushButton button = row as PushButton;
				if (button != null) {
					yield return button;
				}
			}
		}
	}


	/// <summary>When set, the menu ends with a button of this text that closes it without a choice.</summary>
	public string DoneText;

	/// <summary>Names the menu for the quick-menu handling.</summary>
	public string QuickMenuContextString;

	/// <summary>
	/// When ViewName and ViewSwitched are set, the menu starts with a button that switches between the two view
	/// names ViewName and OtherViewName and calls ViewSwitched on each switch.
	/// </summary>
	public string ViewName;
	public string OtherViewName;
	public Action ViewSwitched;

	/// <summary>Adds an item; choosing it closes the menu and calls the callback with the tag.</summary>
	public PushButton CreateNewButton(string text, string iconFilename, object tag, PopupMenu.MenuItemSelectedDelegate callback)
	{
		PushButton button = new PushButton(text, new Rectangle(0, 0, menu.RowWidth, menu.RowHeight));
		button.TextOffset = menu.TextIndent;
		button.Text_Antialiased = false;
		button.Tag = tag;
		button.Click += (sender, point) => OnItemChosen(callback, tag);
		rows.Add(button);
		lastItem = button;
		itemCount++;
		laidOut = false;
		return button;
	}

	void OnItemChosen(PopupMenu.MenuItemSelectedDelegate callback, object tag)
	{
		Close();
		menu.RaiseOptionSelected();
		if (callback != null) {
			callback(clickCoord, clickPoint, tag);
		}
		menu.RaiseSelectionMade(tag);
	}

	public void HighlightLastItem()
	{
		if (lastItem != null) {
			lastItem.Highlighted = true;
		}
	}

	/// <summary>Puts a control at the right end of the last item's row.</summary>
	public void AddControlToLastItem(object control)
	{
		ControlBase extra = control as ControlBase;
		if (extra == null || lastItem == null) {
			return;
		}
		extra.Tag = extra.Tag ?? lastItem;
		extras.Add(extra);
		laidOut = false;
	}

	/// <summary>Adds a title row that starts a new section of the menu.</summary>
	public void AddSectionHeader(string text)
	{
		LabelLayer header = new LabelLayer(text, new Rectangle(0, 0, menu.RowWidth, menu.RowHeight), 5,
			FontScaling.Font16Bold, null, iColors.UI.ButtonText);
		rows.Add(header);
		laidOut = false;
	}

	/// <summary>
	/// Places the rows in columns, top to bottom then left to right, below the title, and puts
	/// the menu at the click point, kept on the screen.
	/// </summary>
	void Layout()
	{
		List<ControlBase> all = new List<ControlBase>(rows);
		if (BackMenuMethod != null) {
			PushButton back = new PushButton("<", new Rectangle(0, 0, menu.RowWidth, menu.RowHeight));
			back.Click += (sender, point) => {
				Close();
				BackMenuMethod(clickPoint);
			};
			all.Insert(0, back);
		}
		if (ViewName != null && ViewSwitched != null) {
			PushButton toggle = new PushButton(ViewName, new Rectangle(0, 0, menu.RowWidth, menu.RowHeight));
			toggle.Click += (sender, point) => {
				toggle.Text = toggle.Text == ViewName ? (OtherViewName ?? ViewName) : ViewName;
				ViewSwitched();
			};
			all.Insert(0, toggle);
		}
		if (DoneText != null) {
			PushButton done = new PushButton(DoneText, new Rectangle(0, 0, menu.RowWidth, menu.RowHeight));
			done.Click += (sender, point) => Close();
			all.Add(done);
		}
		int perColumn = Math.Max(1, Math.Min(menu.MAX_ITEMS_PER_COL, all.Count));
		int columns = Math.Max(1, Math.Min(menu.MAX_COLUMNS, (all.Count + perColumn - 1) / perColumn));
		perColumn = Math.Max(perColumn, (all.Count + columns - 1) / columns);
		int width = columns * (menu.RowWidth + 4) + 4;
		int height = PopupMenu.HeaderLabelHeight + perColumn * menu.RowSpace + 6;
		int x = Math.Max(0, Math.Min(clickPoint.X, Constants.Width - width));
		int y = Math.Max(0, Math.Min(clickPoint.Y, Constants.Height - height));
		AddFormBase(x, y, width, height, Title, false);
		int top = TitleBar.Bottom + 2;
		for (int i = 0; i < all.Count; i++) {
			ControlBase row = all[i];
			row.Location = new Point(4 + (i / perColumn) * (menu.RowWidth + 4), top + (i % perColumn) * menu.RowSpace);
			AddControl(row);
		}
		foreach (ControlBase extra in extras) {
			ControlBase item = extra.Tag as ControlBase;
			if (item != null) {
				extra.Location = new Point(item.Right - extra.Width - 2, item.Top + (item.Height - extra.Height) / 2);
			}
			AddControl(extra);
		}
		laidOut = true;
		FinishLayout();
	}

	protected override bool OnBeforeShow()
	{
		if (!laidOut) {
			Layout();
		}
		OpenMenu = this;
		return base.OnBeforeShow();
	}

	protected override void OnClosed()
	{
		if (OpenMenu == this) {
			OpenMenu = null;
		}
	}
}
