/*
 * Keeps an ordered list of text entries, each carrying a value of type T and an optional style,
 * and shows them as a vertical stack of label cells inside a content panel with one tracked
 * selected index. Adding, inserting and removing only edit the entry list, reset the index to -1
 * without events and mark the layout dirty. LayoutItems rebuilds the cells while that flag is set,
 * runs on each view change, and fills a cell-to-entry dictionary. Clicks go through that
 * dictionary to set the selection and restyle the other cells, while a press tints a cell until
 * the press ends.
 */
using System;
using System.Collections.Generic;
using lorriRo;

internal partial class SelectableList<T> : ContentPanel2, Container2, FieldNotifier
    where T : class
{
    /// <summary>
    /// When set, ItemHeight returns this instead of defaultItemHeight. Entries copy ItemHeight when
    /// they are added, so a change reaches only later entries.
    /// </summary>
    public int? itemHeightOverride;
    /// <summary>
    /// Despite its type-based role, this is the default font handed to each cell in LayoutItems.
    /// </summary>
    public BitmapFont defaultBackground;
    private int defaultItemHeight;
    /// <summary>
    /// The cell tinted by the last press, kept so UpdateHover can restore its style.
    /// </summary>
    private ControlBase hoveredControl;
    /// <summary>
    /// Reset on every selection change and set by a click on the already selected entry; this gates
    /// when SelectionChanged fires.
    /// </summary>
    public T lastSelectedItem;
    /// <summary>
    /// When non-null, selection is shown by this border instead of selectedStyle, and PositionItems
    /// leaves extra space below the selected cell.
    /// </summary>
    public ThemedPen focusBorder;

    /// <summary>
    /// List order is display order, and selectedIndex indexes into this list.
    /// </summary>
    public List<Entry2> items = new List<Entry2>();
    private int selectedIndex = -1;

    public iColor defaultTextColor = new iColor(iColors.Black, iColors.Gray_Lighter);
    /// <summary>
    /// Used as the text color of a selected cell when there is no focusBorder.
    /// </summary>
    public iColor backColor = new iColor(iColors.White, iColors.Gray_Lighter);
    /// <summary>
    /// Together with placeholderColor, tints a pressed cell and colors cells whose entry has a
    /// non-null Value.
    /// </summary>
    public ThemeBrush placeholderFont = ColorPalette.GrayDark;
    public iColor placeholderColor = new iColor(iColors.White, iColors.Gray_Lighter2);

    /// <summary>
    /// Starts true so the first LayoutItems call builds the cells.
    /// </summary>
    private bool layoutDirty = true;

    /// <summary>
    /// Rebuilt by LayoutItems; lets click handling find the entry behind a cell.
    /// </summary>
    private Dictionary<ControlBase, Entry2> entriesByControl = new Dictionary<ControlBase, Entry2>();

    public iColor itemTextColor = DefaultItemTextColor;
    public ThemedPen defaultBorder = MapStyleCatalog.BlackPen1;

    /// <summary>
    /// Static, so one brush is shared by all lists of the same T.
    /// </summary>
    public static ThemeBrush selectedStyle = ThemeBrush.GetOrCreateFromColor(iColors.Blue_Darker);
    private static iColor DefaultItemTextColor = new iColor(iColors.Black, iColors.Gray_Lighter);

    public event Action<SelectableList<T>> SelectionChanged;
    public event Action<SelectableList<T>> ContentChanged;

    /// <summary>
    /// Item height is 50, or 65 on high-density screens; compact layout lowers these to 40 and 52.
    /// </summary>
    public SelectableList(IForm form, int x, int y, int width, int height)
        : base(form, x, y, width, height)
    {
        this.defaultBackground = Constants.IsCompactLayout ? FontScaling.Font14Bold : FontScaling.Font16Bold;
        this.defaultItemHeight = FontScaling.isHighDensity ? 65 : 50;

        if (Constants.IsCompactLayout)
            this.defaultItemHeight = FontScaling.isHighDensity ? 52 : 40;
    }

    public int SelectedIndex
    {
        get { return this.selectedIndex; }

        set
        {
            // Setting the current value does nothing, so no restyle or event fires. No range check
            // is made here.
            if (this.selectedIndex == value)
                return;

            this.selectedIndex = value;

            this.OnSelectionChanged();
        }
    }

    /// <summary>
    /// Matches by reference and returns the first match, or -1.
    /// </summary>
    public int IndexOf(T item)
    {
        int index = 0;

        foreach (Entry2 entry in this.items)
        {
            if ((object)entry.Value == (object)item)
                return index;

            index++;
        }

        return -1;
    }

    public override void ClearControls()
    {
        base.ClearControls();

        this.items.Clear();
        // Goes through the setter, so events fire if an item was selected.
        this.SelectedIndex = -1;
        this.layoutDirty = true;
    }

    public void RefreshItemStyles()
    {
        // Expects every element to be a LabelLayer whose Tag is an Entry2, as LayoutItems builds
        // them.
        for (int i = 0; i < this.Elements.Count; i++)
        {
            LabelLayer layer = this.Elements[i] as LabelLayer;

            // A selected entry whose Value is null gets the unselected styling.
            if (i == this.selectedIndex && (object)this.SelectedItem != null)
            {
                if (this.focusBorder != null)
                {
                    layer.BorderPen = this.focusBorder;

                    FieldStyle style = (layer.Tag as Entry2).style;
                    layer.Background = style != null && style.Brush != null ? style.Brush : null;

                    if (style != null && style.Colors != null)
                        layer.Text_Color = (iColor)style.Colors.CurrentColor;
                    else
                        layer.Text_Color = this.defaultTextColor;
                }
                else
                {
                    layer.Background = selectedStyle;
                    layer.Text_Color = this.backColor;
                }
            }
            else
            {
                if (this.focusBorder != null)
                    layer.BorderPen = this.defaultBorder;

                FieldStyle style = (layer.Tag as Entry2).style;
                layer.Background = style != null && style.Brush != null ? style.Brush : null;

                if (style != null && style.Colors != null)
                    layer.Text_Color = (iColor)style.Colors.CurrentColor;
                else
                    layer.Text_Color = this.defaultTextColor;
            }
        }
    }

    protected virtual void OnSelectionChanged()
    {
        // Cleared so the next click on the new selection raises SelectionChanged.
        this.lastSelectedItem = default(T);

        this.RefreshItemStyles();

        if (this.ContentChanged == null)
            return;

        this.ContentChanged(this);
    }

    public ControlBase SelectedCell
    {
        get
        {
            int s = this.selectedIndex;
            // Bounded by the element count, which can differ from items until the layout is
            // rebuilt.
            if (s < 0 || s >= this.Elements.Count)
                return null;

            return this.Elements[s];
        }
    }

    public T SelectedItem
    {
        get
        {
            if (this.selectedIndex < 0)
                return null;

            if (this.selectedIndex >= this.items.Count)
                return null;

            return this.items[this.selectedIndex].Value;
        }

        set
        {
            // Finds the first entry whose Value is this same reference. Passing null selects the
            // first null-valued entry, if any, otherwise clears the selection.
            int newind = -1;

            for (int i = 0; i < this.items.Count; i++)
            {
                if ((object)this.items[i].Value != (object)value)
                    continue;

                newind = i;
                break;
            }

            this.SelectedIndex = newind;
        }
    }

    public Entry2 SelectedEntry
    {
        get
        {
            int s = this.selectedIndex;
            if (s < 0 || s >= this.items.Count)
                return null;

            return this.items[s];
        }
    }

    public Entry2 Add(string text, T value)
    {
        return this.AddItem(text, value, null);
    }

    /// <summary>
    /// Sets selectedIndex directly rather than through the setter, so no restyle or event follows.
    /// </summary>
    public Entry2 AddItem(string text, T value, FieldStyle style)
    {
        Entry2 entry = new Entry2
        {
            Text = text,
            Value = value,
            style = style,
            Height = this.ItemHeight
        };

        this.items.Add(entry);
        this.layoutDirty = true;
        this.selectedIndex = -1;

        return entry;
    }

    public Entry2 InsertItem(int index, string text, T value)
    {
        Entry2 entry = new Entry2
        {
            Text = text,
            Value = value,
            style = null,
            Height = this.ItemHeight
        };

        // List.Insert throws if index is below 0 or above Count.
        this.items.Insert(index, entry);
        this.layoutDirty = true;
        this.selectedIndex = -1;

        return entry;
    }

    public void RemoveAt(int index)
    {
        this.items.RemoveAt(index);
        this.layoutDirty = true;
        this.selectedIndex = -1;
    }

    /// <summary>
    /// Scans from the end, so only the last entry holding this reference is removed.
    /// </summary>
    public void Remove(T item)
    {
        for (int i = this.items.Count - 1; i >= 0; i--)
        {
            if ((object)this.items[i].Value != (object)item)
                continue;

            this.RemoveAt(i);
            return;
        }
    }

    public void MarkLayoutDirty()
    {
        this.layoutDirty = true;
    }

    protected override void OnViewChanged(bool isFinal)
    {
        int oldsel = this.SelectedIndex;
        int oldc = this.items.Count;

        // Drops a selection that now points past the list before the cells are rebuilt.
        if (oldsel >= oldc)
            this.SelectedIndex = -1;

        this.LayoutItems();

        base.OnViewChanged(isFinal);
    }

    public int ItemHeight
    {
        get
        {
            if (!this.itemHeightOverride.HasValue)
                return this.defaultItemHeight;

            return this.itemHeightOverride.Value;
        }
    }

    /// <summary>
    /// Does nothing unless dirty. Otherwise it replaces every control with new cells. For example,
    /// with width 200 and heights of 50, the cells are 193 wide with tops at 1, 51 and 101.
    /// </summary>
    public void LayoutItems()
    {
        if (!this.layoutDirty)
            return;

        this.layoutDirty = false;

        base.ClearControls();
        this.entriesByControl.Clear();

        BitmapFont defaultFont = this.defaultBackground;
        System.Drawing.Rectangle r = new System.Drawing.Rectangle(1, 1, this.Width - 7, this.ItemHeight);

        foreach (Entry2 entry in this.items)
        {
            BitmapFont font = defaultFont;
            ThemeBrush brush = null;
            iColor color = this.itemTextColor;
            ThemedPen pen = this.defaultBorder;

            // Each style member overrides its default only when non-null, except Brush, which is
            // taken as it is.
            if (entry.style != null)
            {
                font = entry.style.Renderer ?? font;
                brush = entry.style.Brush;
                color = entry.style.Colors ?? color;
                pen = entry.style.Pen ?? pen;
            }

            r.Height = entry.Height;

            LabelLayer layer = new LabelLayer(entry.Text, r, 4, font, brush, color);
            entry.cell = layer;
            entry.cell.DrawImage = entry.paintAction;
            entry.cell.Tag = entry;

            // A non-negative cellIndex is applied as the cell's text padding; -1 leaves it unset.
            if (entry.cellIndex >= 0)
                entry.cell.TextPadding = entry.cellIndex;

            layer.IsActive = true;
            layer.RepeatClicks = false;
            layer.Parent = this;
            layer.BorderPen = pen;
            // Entries with a non-null Value get the placeholder brush and color; null-valued ones
            // use their own brush and text color.
            layer.BackgroundBrush = (object)entry.Value != null ? this.placeholderFont : brush;
            layer.BackgroundColor = (System.Drawing.Color)((object)entry.Value != null ? this.placeholderColor : color);

            this.AddControl(layer);
            r.Y += r.Height;

            this.entriesByControl.Add(layer, entry);
        }
    }

    /// <summary>
    /// Needs LayoutItems to have run so every entry has a cell. For example, with heights of 50, a
    /// focusBorder width of 3 and the first entry selected, the second top is 1 + 50 + 1 + (int)1.5
    /// = 53.
    /// </summary>
    public void PositionItems()
    {
        int y = 1;
        Entry2 selected = this.SelectedEntry;

        foreach (Entry2 entry in this.items)
        {
            if (entry.cell.Top != y)
            {
                entry.cell.Top = y;
                entry.cell.ResetTextLayout();
            }

            y += entry.cell.Height;

            if ((object)entry != (object)selected || this.focusBorder == null)
                continue;

            y += 1 + (int)(this.focusBorder.Width / 2f);
        }
    }

    /// <summary>
    /// Both notifier members only ask for a redraw, passing a string from the table.
    /// </summary>
    void FieldNotifier.NotifyHosts(params ControlBase[] controls)
    {
        this.RequestRedraw(StringTable.Lookup(116520));
    }

    void FieldNotifier.RequestRedraw()
    {
        this.RequestRedraw(StringTable.Lookup(116540));
    }

    protected override void OnPressEnded(Time time, int x, int y)
    {
        base.OnPressEnded(time, x, y);

        this.UpdateHover();
    }

    /// <summary>
    /// Restores the pressed cell's style unless it is the selected cell, whose selection styling
    /// stays.
    /// </summary>
    private void UpdateHover()
    {
        if (this.hoveredControl == null)
            return;

        if ((object)this.hoveredControl == (object)this.SelectedCell)
            return;

        FieldStyle style = (this.hoveredControl.Tag as Entry2).style;

        this.hoveredControl.Background = style != null ? style.Brush : null;
        this.hoveredControl.Text_Color = style != null && style.Colors != null ? style.Colors : this.defaultTextColor;

        this.hoveredControl = null;

        // The redraw flag is set only while the panel is not scrolling.
        if (this.ScrollVelocity == 0f)
            this.NeedsRedraw = true;

        this.RequestRedraw(StringTable.Lookup(116505));
    }

    protected override void OnElementPressed(ControlBase control, int x, int y)
    {
        base.OnElementPressed(control, x, y);

        // The selected cell is not tinted, so its selection look stays.
        if ((object)control == (object)this.SelectedCell)
            return;

        control.Background = this.placeholderFont;
        control.Text_Color = this.placeholderColor;

        this.hoveredControl = control;
    }

    protected override void OnElementReleased(ControlBase control, int x, int y)
    {
        base.OnElementReleased(control, x, y);
    }

    protected override void OnElementDragged(ControlBase control, int x, int y)
    {
        base.OnElementDragged(control, x, y);
    }

    /// <summary>
    /// A click that does not map to an entry is ignored after the base handler runs.
    /// </summary>
    protected override void OnElementClicked(ControlBase control, int x, int y)
    {
        LabelLayer layer = control as LabelLayer;

        base.OnElementClicked(control, x, y);

        Entry2 entry;
        if (!this.entriesByControl.TryGetValue(control, out entry))
            return;

        // Second click on the selected entry: records it and raises SelectionChanged instead of
        // reselecting. A third click falls through, because the item now equals lastSelectedItem.
        if ((object)this.SelectedItem != null && (object)this.SelectedItem == (object)entry.Value
            && (object)this.SelectedItem != (object)this.lastSelectedItem)
        {
            this.lastSelectedItem = this.SelectedItem;

            if (this.SelectionChanged != null)
                this.SelectionChanged(this);

            return;
        }

        // Null-valued entries get no immediate highlight.
        if ((object)entry.Value != null)
        {
            if (this.focusBorder != null)
            {
                layer.BorderPen = this.focusBorder;
            }
            else
            {
                control.Background = selectedStyle;
                control.Text_Color = this.backColor;
            }
        }

        // Routes through SelectedIndex, which clears lastSelectedItem, restyles every cell and
        // raises ContentChanged on change.
        this.SelectedItem = entry.Value;

        Platform.Instance.PlayClick();

        foreach (KeyValuePair<ControlBase, Entry2> pair in this.entriesByControl)
        {
            if ((object)pair.Key == (object)control)
                continue;

            LabelLayer other = pair.Key as LabelLayer;
            FieldStyle style = (other.Tag as Entry2).style;

            if (this.focusBorder != null)
                other.BorderPen = style != null && style.Pen != null ? style.Pen : this.defaultBorder;

            // A background is reset only if one is set, so cells without one stay unfilled.
            if (other.Background != null)
                other.Background = style != null && style.Brush != null ? style.Brush : null;

            other.Text_Color = style != null && style.Colors != null ? style.Colors : DefaultItemTextColor;
        }
    }

    /// <summary>
    /// Holds an entry's data. Text and Height read and write the cell once LayoutItems has assigned
    /// one, and a private field before that.
    /// </summary>
    public class Entry2
    {
        private string text;
        public T Value;
        /// <summary>
        /// Another name for Value.
        /// </summary>
        public T Tag { get { return Value; } set { Value = value; } }
        public FieldStyle style;
        public LabelLayer cell;
        public Action<ControlBase, System.Drawing.Graphics, System.Drawing.Bitmap, System.Drawing.Point> paintAction;
        private int height;

        public string Text
        {
            get
            {
                if (this.cell == null)
                    return this.text;

                return this.cell.Text;
            }

            set
            {
                this.text = value;

                if (this.cell != null)
                    this.cell.Text = this.text;
            }
        }

        public int Height
        {
            get
            {
                if (this.cell == null)
                    return this.height;

                return this.cell.Height;
            }

            set
            {
                this.height = value;

                if (this.cell != null)
                    this.cell.Height = value;
            }
        }

        /// <summary>
        /// Wraps Text between two strings from the table.
        /// </summary>
        public override string ToString()
        {
            return StringTable.Lookup(116582) + this.Text + StringTable.Lookup(36248);
        }

        public int cellIndex = -1;
    }
}
