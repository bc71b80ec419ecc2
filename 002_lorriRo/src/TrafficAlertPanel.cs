/*
 * Shows a window of traffic display settings for TrafficRadar.Instance. A row of seven buttons
 * sets the display range, and two more buttons open the altitude-filter menu and the icon-size
 * menu. CreateControls shrinks the window to fit its content and places it next to the radar while
 * keeping it on screen. OnOpen keeps a single static Instance. Other code calls TryRefresh to
 * update the button texts, which does nothing unless that panel is visible. Tapping the range that
 * is already selected a second time within 350 ms closes the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Adsb.Messages;
using lorriRo.MapControls;

internal class TrafficAlertPanel : FormBase
{
    private static TrafficAlertPanel _instance;

    public static TrafficAlertPanel Instance
    {
        get
        {
            return _instance;
        }
        private set
        {
            _instance = value;
        }
    }

    private static TrafficRadar _radar
    {
        get
        {
            return TrafficRadar.Instance;
        }
    }

    /// <summary>
    /// Four icon-size labels. Each radar size maps to one of them through the offset used in
    /// OnIconSizeClick and UpdateButtonTexts.
    /// </summary>
    private static string[] _labels = new string[]
    {
        StringTable.Lookup(3404),
        StringTable.Lookup(164020),
        StringTable.Lookup(235316),
        StringTable.Lookup(235322)
    };

    /// <summary>
    /// Holds the range buttons. _menuButtons is set to this same list, so AddRangeButton fills it
    /// and HighlightOnly clears it.
    /// </summary>
    private List<PushButton> _buttons = new List<PushButton>();

    private List<PushButton> _altButtons = new List<PushButton>();

    private List<PushButton> _iconSizeButtons = new List<PushButton>();

    private PushButton _altList;

    private PushButton _iconSize;

    private List<PushButton> _menuButtons;

    private bool _wasClicked;

    /// <summary>
    /// When a repeat tap on the current range still counts as a double tap. It starts at zero, so
    /// the first tap never closes the panel.
    /// </summary>
    private Time _doubleTapDeadline = Time.Zero;

    private int _rowHeight;

    /// <summary>
    /// Horizontal gap between range buttons, also used by AddRangeButton to step the next left
    /// edge.
    /// </summary>
    private int _spacing;

    public static TrafficAlertPanel Create()
    {
        TrafficAlertPanel trafficAlertPanel = new TrafficAlertPanel();
        trafficAlertPanel.Show();
        return trafficAlertPanel;
    }

    private TrafficAlertPanel()
    {
        this.CreateControls();
    }

    private void CreateControls()
    {
        int width = 480;
        int height = 320;
        int spacing = 5;
        this.HeaderHeight -= 12;
        this.InitializeWindow(0, 0, width, height, StringTable.Lookup(234670));
        int x = spacing;
        int y = 2;
        int rowGap = 4;
        this._spacing = 5;
        this._rowHeight = PushButton.DefaultSize;
        OutlinedLayer background = new OutlinedLayer(new Rectangle(0, 0, width, height), null);
        background.IsActive = true;
        this.SetBackground(background);
        y = this.TitleLabel.Bottom + 2;
        x = spacing;
        int columns = 7;
        // For a 480-wide window: (480 - 10 - 30) / 7 = 62 pixels per button, after integer
        // division.
        int buttonWidth = (width - 2 * spacing - (columns - 1) * this._spacing) / columns;
        int currentRange = _radar.DisplayRangeNM;
        // Must be set before the first AddRangeButton call, which appends to _menuButtons.
        this._menuButtons = this._buttons;
        this.AddRangeButton(StringTable.Lookup(62428), buttonWidth, y, ref x, 1, currentRange, this.OnRangeClick);
        this.AddRangeButton(StringTable.Lookup(120881), buttonWidth, y, ref x, 2, currentRange, this.OnRangeClick);
        this.AddRangeButton(StringTable.Lookup(102970), buttonWidth, y, ref x, 3, currentRange, this.OnRangeClick);
        this.AddRangeButton(StringTable.Lookup(14813), buttonWidth, y, ref x, 5, currentRange, this.OnRangeClick);
        this.AddRangeButton(StringTable.Lookup(234668), buttonWidth, y, ref x, 7, currentRange, this.OnRangeClick);
        this.AddRangeButton(StringTable.Lookup(102972), buttonWidth, y, ref x, 10, currentRange, this.OnRangeClick);
        // Only the last button's Bottom is needed to start the second row below the range row.
        y = this.AddRangeButton(StringTable.Lookup(102975), buttonWidth, y, ref x, 20, currentRange, this.OnRangeClick).Bottom + rowGap;
        x = spacing;
        // Gives (480 - 15) / 2 = 232. The altitude button gets 242 and the icon-size button 222,
        // so the icon-size button ends at x 474.
        int halfWidth = (this.Width - 3 * spacing) / 2;
        int rowHeight = this._rowHeight;
        this._altList = this.AddControl(new PushButton(StringTable.Lookup(234656), new Rectangle(x, y, halfWidth + 10, rowHeight)));
        this._altList.Pressed += new Action<ControlBase, Point>(this.OnAltitudeClick);
        x = this._altList.Right + spacing;
        this._iconSize = this.AddControl(new PushButton(StringTable.Lookup(234642), new Rectangle(x, y, halfWidth - 10, rowHeight)));
        this._iconSize.Pressed += new Action<ControlBase, Point>(this.OnIconSizeClick);
        // Both buttons must exist before this call, because it sets the text of each.
        this.UpdateButtonTexts();
        ControlBase.GroupControls(new ControlBase[]
        {
            this._altList,
            this._iconSize
        });
        // The 320 passed to InitializeWindow is replaced by the real content height, and the
        // placement below uses this height.
        this.Height = this._altList.Bottom + 4;
        height = this.Height;
        int left;
        int top;
        Point location;
        Size size;
        // On portrait or tall screens the panel goes below the radar, else above it, else at the
        // screen bottom, and lines up with the radar's left edge. Otherwise it goes left of the
        // radar, else right of it; if neither fits it is pinned to the right edge and put below
        // the radar. In every case it is clamped to the screen bottom.
        if (Constants.IsPortraitMode || Constants.Height > 760)
        {
            location = _radar.Location;
            size = _radar.Size;
            top = location.Y + size.Height;
            if (top + height > Constants.Height)
            {
                location = _radar.Location;
                top = location.Y - height;
                if (top < 0)
                {
                    top = Constants.Height - height;
                }
            }
            location = _radar.Location;
            left = location.X;
            if (left + width > Constants.Width)
            {
                left = Constants.Width - width;
            }
        }
        else
        {
            location = _radar.Location;
            left = location.X - width;
            top = location.Y;
            if (left < 0)
            {
                location = _radar.Location;
                size = _radar.Size;
                left = location.X + size.Width;
                if (left + width > Constants.Width)
                {
                    left = Constants.Width - width;
                    location = _radar.Location;
                    size = _radar.Size;
                    top = location.Y + size.Height;
                    if (top + height > Constants.Height)
                    {
                        top = Constants.Height - height;
                    }
                }
            }
            if (top + height > Constants.Height)
            {
                top = Constants.Height - height;
            }
        }
        this.SetBounds(left, top, this.Width, height);
        this.FinishLayout();
    }

    private void OnIconSizeClick(ControlBase sender, Point location)
    {
        // Press locations are relative to the panel, so they are moved into screen coordinates
        // before the menu is placed.
        location.X += this.Left;
        location.Y += this.Top;
        lorriRo.Application.PopupMenu popupMenu = new lorriRo.Application.PopupMenu(StringTable.Lookup(234649), Coordinate.Null, location, this);
        // If the radar is not always visible, sizes 2..5 map to labels 0..3; otherwise sizes 0..3
        // do. For example, size 4 with the offset 2 selects the third label.
        int offset = _radar.IsAlwaysVisible ? 0 : 2;
        int currentSize = _radar.Info.Size;
        for (int i = 0; i < _labels.Length; i++)
        {
            int size = i + offset;
            bool selected = currentSize == size;
            popupMenu.AddItem<int>(_labels[i], popupMenu.RadioImage(selected), size, new Action<Coordinate, Point, int>(this.OnIconSizeSelected));
            if (selected)
            {
                popupMenu.HighlightLastItem();
            }
        }
        popupMenu.Show();
    }

    private void OnIconSizeSelected(Coordinate crd, Point pt, int size)
    {
        _radar.AdjustSize(size);
    }

    private void OnAltitudeClick(ControlBase sender, Point location)
    {
        location.X += this.Left;
        location.Y += this.Top;
        lorriRo.Application.MainMenuController._SetTrafficClearanceThreshold(Coordinate.Null, location, true);
    }

    private void UpdateButtonTexts()
    {
        string[] altRangesDisplay = TrafficReport.AltRangesDisplay;
        // The altitude range value is cast to an int to index the display strings.
        this._altList.Text = altRangesDisplay[(int)_radar.AltitudeRange] + StringTable.Lookup(234739);
        int offset = _radar.IsAlwaysVisible ? 0 : 2;
        // Info.Size minus the offset must be in 0..3, or the lookup throws
        // IndexOutOfRangeException.
        string sizeLabel = _labels[_radar.Info.Size - offset];
        this._iconSize.Text = sizeLabel + StringTable.Lookup(234688);
    }

    public void Refresh()
    {
        this.UpdateButtonTexts();
        ContentCanvas.RequestRender(StringTable.Lookup(234696));
    }

    public static bool TryRefresh()
    {
        // Returns false, with no side effects, when no panel exists or the panel is hidden.
        if (_instance == null || !_instance.Visible)
        {
            return false;
        }
        if (_radar != null)
        {
            _radar.WasShownForTrafficAlert = false;
        }
        _instance.Refresh();
        return true;
    }

    /// <summary>
    /// Any press on the panel sets WasClicked, and nothing here clears it again.
    /// </summary>
    protected override void OnPress(ControlBase sender, Point pt)
    {
        this.WasClicked = true;
        base.OnPress(sender, pt);
    }

    public bool WasClicked
    {
        get
        {
            return this._wasClicked;
        }
        private set
        {
            this._wasClicked = value;
        }
    }

    /// <summary>
    /// The clicked control must be a PushButton. All other buttons in the list lose their
    /// highlight, so only one range shows as selected.
    /// </summary>
    private void HighlightOnly(ControlBase selected, List<PushButton> buttons)
    {
        foreach (PushButton button in buttons)
        {
            button.Highlighted = false;
        }
        ((PushButton)selected).Highlighted = true;
        ContentCanvas.RequestRender(StringTable.Lookup(234708));
    }

    private void OnRangeClick(ControlBase sender, Point location)
    {
        // Unboxes the range that AddRangeButton stored in Tag.
        int range = (int)sender.Tag;
        // Example: tapping the current 5 NM button at 1000 ms sets the deadline to 1350 ms, and a
        // second tap at 1200 ms closes the panel. Close is queued for the next tick instead of
        // being called inside the press handler.
        if (_radar.DisplayRangeNM == range && Time.ApplicationTime < this._doubleTapDeadline)
        {
            Platform.Instance.ExecuteOnNextTick(new Action(this.Close));
            return;
        }
        // The deadline is set on every tap that does not close the panel, including a tap that
        // changes the range.
        this._doubleTapDeadline = Time.ApplicationTime + Time.FromMilliseconds(350L);
        _radar.SetRange(StringTable.Lookup(235303), range);
        _radar.WasShownForTrafficAlert = false;
        this.HighlightOnly(sender, this._buttons);
    }

    /// <summary>
    /// Adds one range button at the current left and moves left by the width plus _spacing for the
    /// next button. A button past Width - 20 is pulled in to end 5 pixels from the edge. For a
    /// 480-wide window the seventh button would end at 469, so it moves to start at 413.
    /// </summary>
    private PushButton AddRangeButton(string text, int width, int top, ref int left, int range, int currentRange, Action<ControlBase, Point> click)
    {
        PushButton button = this.AddControl(new PushButton(text, new Rectangle(left, top, width, this._rowHeight), click));
        button.Tag = range;
        if (range == currentRange)
        {
            button.Highlighted = true;
        }
        if (button.Right > this.Width - 20)
        {
            button.Left = this.Width - button.Width - 5;
        }
        this._menuButtons.Add(button);
        left = left + (width + this._spacing);
        return button;
    }

    protected override bool OnOpen()
    {
        // A different open panel is closed first, so only one panel stays open.
        if (_instance != null && _instance != this)
        {
            _instance.Close();
        }
        _instance = this;
        return base.OnOpen();
    }
}
