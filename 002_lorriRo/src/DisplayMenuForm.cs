/*
 * Keeps at most one brightness-and-mode menu open through the static Instance, which ShowInstance
 * fills and DoDispose clears while saving the window position for the next opening. The title
 * shows the current backlight brightness. It is rebuilt after each Up or Down press and re-read
 * every 700 ms by a timer. The mode button flips AppState.IsNightMode by closing the menu and
 * opening a new one, whose caption reflects the new mode.
 */
using System;
using System.Drawing;

/**
* A form that adjusts the backlight brightness and switches the display mode.
*/
class DisplayMenuForm : FormBase
{
    static DisplayMenuForm instance;
    /// <summary>
    /// Outlives each menu: it stays null until a menu has been disposed, so the first opening uses
    /// the bottom-right default placement.
    /// </summary>
    static Point? lastLocation;

    public static DisplayMenuForm Instance
    {
        get
        {
            return instance;
        }
        private set
        {
            instance = value;
        }
    }

    /**
    * Shows the form unless it is already open.
    */
    public static void ShowInstance()
    {
        if (Instance == null)
        {
            Instance = new DisplayMenuForm();
            Instance.Show();
        }
    }

    private DisplayMenuForm()
    {
        InitializeBaseComponent();
        CreateTimer(true, 700, new EventHandler(ButtondownTimeOut));
    }

    /// <summary>
    /// Runs every 700 ms and re-reads the brightness, so the title follows changes made without
    /// pressing this menu's buttons.
    /// </summary>
    void ButtondownTimeOut(object sender, EventArgs e)
    {
        UpdateTitle(true);
    }

    protected override void DoDispose()
    {
        base.DoDispose();
        // The position is saved here so the next ShowInstance reopens the menu where the user left
        // it.
        lastLocation = new Point(Location.X, Location.Y);
        Instance = null;
    }

    /**
    * Initializes the visual components.
    */
    private void InitializeBaseComponent()
    {
        int width = 336;
        // Tall enough for the title bar, one row of buttons and 16 pixels of padding.
        int height = TitleBarHeight + PushButton.DefaultSize + 16;

        // 
        // DisplayMenuForm
        // 
        int y = lorriRo.Constants.Height - 2 - height;
        // Defaults to the bottom-right corner, 2 pixels in from each edge. A saved position from
        // an earlier opening replaces both coordinates.
        int x = lorriRo.Constants.Width - 2 - width;
        if (lastLocation.HasValue)
        {
            Point loc = lastLocation.Value;
            x = loc.X;
            y = loc.Y;
        }
        InitializeForm(x, y, width, height, StringTable.Lookup(159208));

        int margin = 6;
        int buttonX = margin;
        int buttonY = TitleBar.Bottom + 3;
        int spacing = 6;
        // Splits the width left after two margins and two gaps into three equal buttons. With a
        // width of 336 this gives (336 - 24) / 3 = 104, so the buttons start at x = 6, 116 and
        // 226.
        int buttonWidth = (Width - 2 * (margin + spacing)) / 3;

        // 
        // btnUp
        // 
        PushButton btnUp = addButton(StringTable.Lookup(159169), buttonX, buttonY, buttonWidth, new Action<ControlBase, Point>(Up_Click));
        btnUp.Height += 6;
        buttonX += (buttonWidth + spacing);

        // 
        // btnDown
        // 
        PushButton btnDown = addButton(StringTable.Lookup(159185), buttonX, buttonY, buttonWidth, new Action<ControlBase, Point>(Down_Click));
        btnDown.Height += 6;
        buttonX += (buttonWidth + spacing);

        // 
        // btnMode
        // 
        string text = AppState.IsNightMode ? StringTable.Lookup(158762) : StringTable.Lookup(159199);
        // The extra pixel on the last button takes up part of the space left by the integer
        // division.
        PushButton btnMode = addButton(text, buttonX, buttonY, buttonWidth + 1, new Action<ControlBase, Point>(Static_Click));
        btnMode.Highlighted = true;
        btnMode.Height += 6;

        ControlBase.LinkGroup(new ControlBase[] { btnUp, btnDown, btnMode });
        UpdateTitle(false);
        CompleteLayout();
    }

    private void UpdateTitle(bool notify)
    {
        string level = lorriRo.Platform.Backlight.CurrentBrightness + StringTable.Lookup(55646);
        string title = StringTable.Lookup(158771) + level + StringTable.Lookup(36853);
        // The title text is only assigned when the brightness text actually differs, so timer
        // ticks with no change leave the title untouched.
        if (title != TitleBar.Text)
        {
            TitleBar.Text = title;
        }
        if (notify)
        {
            ContentCanvas.RequestRender(StringTable.Lookup(118071));
        }
    }

    private void Up_Click(ControlBase sender, Point point)
    {
        lorriRo.Platform.Backlight.Up();
        // Pauses 40 ms and pumps pending events before CurrentBrightness is read again for the
        // title.
        System.Threading.Thread.Sleep(40);
        lorriRo.Platform.Instance.DoEvents(StringTable.Lookup(158727));
        UpdateTitle(true);
    }

    private void Down_Click(ControlBase sender, Point point)
    {
        lorriRo.Platform.Backlight.Down();
        System.Threading.Thread.Sleep(40);
        lorriRo.Platform.Instance.DoEvents(StringTable.Lookup(158748));
        UpdateTitle(true);
    }

    private void Static_Click(ControlBase sender, Point point)
    {
        // Closing first disposes the form and clears Instance. Otherwise ShowInstance would see an
        // open menu and not rebuild it with the caption that matches the flipped IsNightMode.
        Close();
        AppState.IsNightMode = !AppState.IsNightMode;
        ShowInstance();
    }
}
