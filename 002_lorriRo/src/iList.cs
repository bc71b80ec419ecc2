/*
 * Keeps an ordered list of items, each holding a text, a value of type T and an optional style,
 * and shows them as one stacked child control per item with press, selection and confirmation
 * highlighting. Add, Insert and RemoveAt only change the item list, set the vse flag and clear
 * vrw. The controls are rebuilt from the list in RebuildControls, which runs from the
 * __n7097acaff887f30a1ada2cdc override before the base call. vsf maps each built control back to
 * its item, so the click handler can find which item was tapped. Selection goes through
 * SelectedIndex, which recolors the rows and raises SelectedIndexChanged; tapping the current
 * selection once more raises SelectionConfirmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal partial class iList<T> : ContentPanel2, Container2, FieldNotifier where T : class
{
	public iList(lorriRo.IForm a, int b, int c, int d, int e) : base(a, b, c, d, e)
	{
		vrv = new List<iList<T>.Item>();
		// -1 means nothing is selected, and each getter that indexes with vrw checks its range
		// first.
		vrw = -1;
		vrx = new lorriRo.iColor(lorriRo.iColors.Black, lorriRo.iColors.Gray_Lighter);
		vrz = new lorriRo.iColor(lorriRo.iColors.White, lorriRo.iColors.Gray_Lighter);
		vsa = ada.ypk;
		vsb = new lorriRo.iColor(lorriRo.iColors.White, lorriRo.iColors.Gray_Lighter2);
		vse = true;
		vsf = new Dictionary<ControlBase, iList<T>.Item>();
		vsj = iList<T>.vsg;
		vso = rb.obb;
		vsi = lorriRo.Constants.IsCompactLayout ? tk.zsq : tk.zsu;
		// vsk is the default row height: 65 or 50 depending on tk.quy, lowered to 52 or 40 in the
		// compact layout; a value in vsh overrides it (see ItemHeight).
		vsk = tk.quy ? 65 : 50;
		if (lorriRo.Constants.IsCompactLayout)
			vsk = tk.quy ? 52 : 40;
	}

	public int SelectedIndex
	{
		get { return vrw; }
		set
		{
			// Assigning the current index does nothing, so SelectedIndexChanged fires only on a
			// real change.
			if (vrw == value)
				return;
			vrw = value;
			OnSelectedIndexChanged();
		}
	}

	public int IndexOf(T value)
	{
		int index = 0;
		foreach (iList<T>.Item item in vrv)
		{
			// T is constrained to class, so == compares references: an equal but distinct object
			// is not found and -1 is returned.
			if (item.vtm == value)
				return index;
			index = index + 1;
		}
		return -1;
	}

	/// <summary>
	/// Clears the items as well as the base content and drops the selection; setting SelectedIndex
	/// to -1 raises SelectedIndexChanged only if something was selected. Setting vse makes the next
	/// rebuild run.
	/// </summary>
	public override void __nab4a78e7d170a1d5a43d304d()
	{
		base.__nab4a78e7d170a1d5a43d304d();
		vrv.Clear();
		SelectedIndex = -1;
		vse = true;
	}

	public void UpdateItemColors()
	{
		// zbt is walked by position, which matches vrv order because RebuildControls adds one
		// control per item in list order.
		for (int index = 0; index < zbt.Count; index = index + 1)
		{
			var control = zbt[index] as xs;
			// When vsn is set, the selected row keeps its item style colors and only gets the vsn
			// border; without vsn it is filled with vry and its text drawn in vrz.
			if (index == vrw && SelectedValue != null)
			{
				if (vsn != null)
				{
					control.uef = vsn;
					var selectedStyle = (control.cdy as iList<T>.Item).vtn;
					control.yzz = selectedStyle == null ? null : selectedStyle.Background;
					control.zaa = selectedStyle != null && selectedStyle.TextColor != null ? (lorriRo.iColor)selectedStyle.TextColor.CurrentColor : vrx;
				}
				else
				{
					control.yzz = iList<T>.vry;
					control.zaa = vrz;
				}
				continue;
			}

			// Unselected rows get the vso border back (only while vsn is in use) and their style
			// colors, falling back to no background and vrx text.
			if (vsn != null)
				control.uef = vso;
			var style = (control.cdy as iList<T>.Item).vtn;
			control.yzz = style == null ? null : style.Background;
			control.zaa = style != null && style.TextColor != null ? (lorriRo.iColor)style.TextColor.CurrentColor : vrx;
		}
	}

	protected virtual void OnSelectedIndexChanged()
	{
		// Clearing vsm lets a later tap on the newly selected item count as a confirmation again.
		vsm = default(T);
		UpdateItemColors();
		if (SelectedIndexChanged != null)
			SelectedIndexChanged(this);
	}

	public ControlBase SelectedControl
	{
		get
		{
			if (vrw >= 0 && vrw < zbt.Count)
				return zbt[vrw];
			return null;
		}
	}

	public T SelectedValue
	{
		get
		{
			if (vrw >= 0 && vrw < vrv.Count)
				return vrv[vrw].vtm;
			return default(T);
		}
		set
		{
			// Takes the first item whose value is the same reference; an unmatched value leaves
			// found at -1, which clears the selection.
			int found = -1;
			for (int index = 0; index < vrv.Count; index = index + 1)
			{
				if (vrv[index].vtm == value)
				{
					found = index;
					break;
				}
			}
			SelectedIndex = found;
		}
	}

	public iList<T>.Item SelectedItem
	{
		get
		{
			if (vrw >= 0 && vrw < vrv.Count)
				return vrv[vrw];
			return null;
		}
	}

	public event Action<iList<T>> SelectionConfirmed;

	public event Action<iList<T>> SelectedIndexChanged;

	public iList<T>.Item Add(string text, T value)
	{
		return Add(text, value, null);
	}

	public iList<T>.Item Add(string text, T value, ListItemStyle style)
	{
		iList<T>.Item item = new iList<T>.Item();
		item.Text = text;
		item.vtm = value;
		item.vtn = style;
		// The height is copied from ItemHeight now, so later changes to vsh do not resize items
		// already added.
		item.Height = ItemHeight;
		vrv.Add(item);
		vse = true;
		// vrw is reset directly rather than through SelectedIndex, so no SelectedIndexChanged
		// event or recolor happens; the new row appears after the next rebuild.
		vrw = -1;
		return item;
	}

	public iList<T>.Item Insert(int index, string text, T value)
	{
		iList<T>.Item item = new iList<T>.Item();
		item.Text = text;
		item.vtm = value;
		item.vtn = null;
		item.Height = ItemHeight;
		vrv.Insert(index, item);
		vse = true;
		vrw = -1;
		return item;
	}

	public void RemoveAt(int index)
	{
		vrv.RemoveAt(index);
		vse = true;
		vrw = -1;
	}

	public void Remove(T value)
	{
		// Scans from the end, so with duplicate values only the last occurrence is removed; a
		// value not in the list leaves it unchanged.
		for (int index = vrv.Count - 1; index >= 0; index = index - 1)
		{
			if (vrv[index].vtm == value)
			{
				RemoveAt(index);
				return;
			}
		}
	}

	public void MarkDirty()
	{
		vse = true;
	}

	protected override void __n7097acaff887f30a1ada2cdc(bool a)
	{
		// Drops a selection that points past the end of the list before the controls are rebuilt.
		if (SelectedIndex >= vrv.Count)
			SelectedIndex = -1;
		RebuildControls();
		base.__n7097acaff887f30a1ada2cdc(a);
	}

	public int ItemHeight
	{
		get
		{
			if (!vsh.HasValue)
				return vsk;
			return vsh.Value;
		}
	}

	public void RebuildControls()
	{
		// vse gates the rebuild; without it every call would discard and recreate all child
		// controls.
		if (!vse)
			return;
		vse = false;
		// Calls the base clear, not the override above, so the child controls go away while vrv
		// and the selection stay.
		base.__nab4a78e7d170a1d5a43d304d();
		vsf.Clear();
		uu defaultFont = vsi;
		// Rows start at (1, 1) and are Width - 7 wide; Y advances by each item's height, so
		// heights 50, 50 and 40 give tops 1, 51 and 101.
		Rectangle bounds = new Rectangle(1, 1, Width - 7, ItemHeight);
		foreach (iList<T>.Item item in vrv)
		{
			uu font = defaultFont;
			hp background = null;
			lorriRo.iColor color = vsj;
			xg border = vso;
			// Style fields override the defaults one by one: a null font, text color or border
			// keeps the default, but Background is taken as is, so null means no background.
			if (item.vtn != null)
			{
				font = item.vtn.vrr ?? font;
				background = item.vtn.Background;
				color = item.vtn.TextColor ?? color;
				border = item.vtn.Border ?? border;
			}
			bounds.Height = item.Height;
			xs control = new xs(item.Text, bounds, 4, font, background, color);
			item.vto = control;
			item.vto.cee = item.vtp;
			item.vto.cdy = item;
			// vtq of -1, set by Item's constructor, leaves ces unchanged.
			if (item.vtq >= 0)
				item.vto.ces = item.vtq;
			control.zal = true;
			control.cel = false;
			control.yzs = this;
			control.uef = border;
			// Items with a null value keep their own background and text color here; all others
			// use vsa and vsb.
			control.ued = item.vtm == null ? background : vsa;
			control.uee = (Color)(item.vtm == null ? color : vsb);
			cqi(control);
			bounds.Y = bounds.Y + bounds.Height;
			// This entry is what lets the click handler map a tapped control back to its item.
			vsf.Add(control, item);
		}
	}

	public void LayoutItems()
	{
		// Restacks the existing controls without rebuilding them, so every item must already have
		// vto set by RebuildControls.
		int top = 1;
		iList<T>.Item selected = SelectedItem;
		foreach (iList<T>.Item item in vrv)
		{
			// Only controls whose position changed get zaf updated and cfu called.
			if (item.vto.zaf != top)
			{
				item.vto.zaf = top;
				item.vto.cfu();
			}
			top = top + item.vto.Height;
			if (item != selected)
				continue;
			if (vsn == null)
				continue;
			// With vsn set, the selected row gets extra space after it: for a zws of 5, 5 / 2f is
			// 2.5, truncated to 2, plus 1 gives 3.
			top = top + (1 + (int)(vsn.zws / 2f));
		}
	}

	void FieldNotifier.NotifyHosts(params ControlBase[] a)
	{
		crl(afa.ywv(245702));
	}

	void FieldNotifier.RequestRedraw()
	{
		crl(afa.ywv(6344));
	}

	protected override void __n41ada064598cacdc267014e0(lorriRo.Time a, int b, int c)
	{
		base.__n41ada064598cacdc267014e0(a, b, c);
		// After the base handling, a row highlighted by the press handler gets its normal colors
		// back.
		ResetPressedControl();
	}

	private void ResetPressedControl()
	{
		if (vsl == null)
			return;
		// A pressed row that has since become the selection keeps the colors UpdateItemColors gave
		// it.
		if (vsl == SelectedControl)
			return;

		var style = (vsl.cdy as iList<T>.Item).vtn;
		vsl.yzz = style == null ? null : style.Background;
		vsl.zaa = style == null || style.TextColor == null ? vrx : style.TextColor;
		vsl = null;
		if (cok == 0f)
			zbz = true;
		crl(afa.ywv(245714));
	}

	protected override void __nb15e3d43d3494d1ce469f8e0(ControlBase a, int b, int c)
	{
		base.__nb15e3d43d3494d1ce469f8e0(a, b, c);
		// Pressing the selected row changes nothing; any other row gets vsa and vsb and is
		// remembered in vsl until ResetPressedControl runs.
		if (a == SelectedControl)
			return;
		a.yzz = vsa;
		a.zaa = vsb;
		vsl = a;
	}

	protected override void __ndd6b025d7072e87f6c1a2599(ControlBase a, int b, int c)
	{
		base.__ndd6b025d7072e87f6c1a2599(a, b, c);
	}

	protected override void __n5aa1a393b2c00210e8d853e8(ControlBase a, int b, int c)
	{
		base.__n5aa1a393b2c00210e8d853e8(a, b, c);
	}

	protected override void __n66572d33243b02085518d377(ControlBase a, int b, int c)
	{
		var clicked = a as xs;
		base.__n66572d33243b02085518d377(a, b, c);

		iList<T>.Item item;
		// Taps on controls that RebuildControls did not build are ignored.
		if (!vsf.TryGetValue(a, out item))
			return;

		// A second tap on the current selection confirms it once: vsm holds the confirmed value
		// until OnSelectedIndexChanged clears it, so a further tap falls through to the path
		// below.
		if (SelectedValue != null && SelectedValue == item.vtm && SelectedValue != vsm)
		{
			vsm = SelectedValue;
			if (SelectionConfirmed != null)
				SelectionConfirmed(this);
			return;
		}

		// Rows with a null value get no highlight, and setting SelectedValue to null below selects
		// the first item whose value is null.
		if (item.vtm != null)
		{
			if (vsn != null)
			{
				clicked.uef = vsn;
			}
			else
			{
				a.yzz = iList<T>.vry;
				a.zaa = vrz;
			}
		}

		// Going through SelectedValue raises SelectedIndexChanged and recolors all rows when the
		// index changes.
		SelectedValue = item.vtm;
		lorriRo.Platform.Instance.PlayClick();

		// Every other row is reset to its style: a row with no background keeps none, and text
		// without a style color falls back to vsg.
		foreach (KeyValuePair<ControlBase, iList<T>.Item> entry in vsf)
		{
			if (entry.Key == a)
				continue;

			xs other = entry.Key as xs;
			var style = (other.cdy as iList<T>.Item).vtn;
			if (vsn != null)
				other.uef = style == null || style.Border == null ? vso : style.Border;
			if (other.yzz != null)
				other.yzz = style == null ? null : style.Background;
			other.zaa = style == null || style.TextColor == null ? iList<T>.vsg : style.TextColor;
		}
	}

	bool FieldNotifier.IsDisposed
	{
		get { return base.IsDisposed; }
	}

	bool FieldNotifier.Visible
	{
		get { return base.Visible; }
	}

	public partial class Item
	{
		public string Text
		{
			get
			{
				// Until RebuildControls assigns vto, the text lives in vtl; after that, reads come
				// from the control and writes go to both.
				if (vto == null)
					return vtl;
				return vto.yzt;
			}
			set
			{
				vtl = value;
				if (vto != null)
					vto.yzt = vtl;
			}
		}

		public int Height
		{
			get
			{
				// Height follows the same rule, using vtr until a control exists.
				if (vto == null)
					return vtr;
				return vto.Height;
			}
			set
			{
				vtr = value;
				if (vto != null)
					vto.Height = value;
			}
		}

		public override string ToString()
		{
			return (afa.ywv(245735) + this.Text + afa.ywv(31613));
		}

		public Item()
		{
			vtq = -1;
		}
	}

	static iList()
	{
		// vsg is also the text color each new list copies into vsj as its default.
		iList<T>.vry = hp.gtv(lorriRo.iColors.Blue_Darker);
		iList<T>.vsg = new lorriRo.iColor(lorriRo.iColors.Black, lorriRo.iColors.Gray_Lighter);
	}
}
