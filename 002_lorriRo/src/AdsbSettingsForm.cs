/*
 * Shows the transponder state of the active ADS-B device in a dialog window and lets the user
 * change it. The constructor stores the new form in the static Instance and builds one of two
 * layouts. OnOpen and a repeating refresh timer then call RefreshState, which reads AdsbController
 * and SkyGuardTWXController to fill the fields, enable the buttons and colour the squawk field.
 * The static helpers ShowSquawkMenu, StartIdent and PromptForSquawk send changes through
 * SkyGuardTWXController.UpdateTransceiver. They refresh the window only when it exists and is
 * visible, so they also work with no window shown. OnDeactivate clears Instance and stops the
 * timer.
 */
using System;
using System.Drawing;

using lorriRo;
using lorriRo.Application;
using lorriRo.SerialDevices;

/// <summary>
/// ADS-B设置窗口。
/// </summary>
internal partial class AdsbSettingsForm : FormBase
{
    /// <summary>
    /// Cache for squawk parsing: RefreshState parses squawkText only when its text differs from
    /// lastSquawkText, and otherwise reuses the stored result in lastSquawk.
    /// </summary>
    private string lastSquawkText = StringTable.Lookup(170554);
    private int lastSquawk;

    private PushButton networkButton;
    private PushButton transponderButton;
    private PushButton squawkButton;
    private PushButton identButton;
    private TextField deviceText;
    private TextField statusText;
    private ITimer refreshTimer;
    private LabelLayer stateLabel;
    private TextField squawkText;
    private TextField transponderCodeText;
    private TextField tailNumberText;
    private PushButton okButton;

    /// <summary>
    /// The three brushes are static, so every instance shares them; RefreshState picks one of them
    /// as the squawk field background from the parsed code.
    /// </summary>
    private static ThemeBrush vfrBrush = ThemeBrush.GetOrCreateFromIColor(new iColor((Color)iColor.FromArgb(128, 255, 128), (Color)iColor.FromArgb(96, 192, 96)));
    private static ThemeBrush reservedBrush = ThemeBrush.GetOrCreateFromIColor(new iColor((Color)iColor.FromArgb(255, 128, 128), (Color)iColor.FromArgb(192, 96, 96)));
    private static ThemeBrush discreteBrush = ThemeBrush.GetOrCreateFromIColor(new iColor((Color)iColor.FromArgb(128, 255, 255), (Color)iColor.FromArgb(96, 192, 192)));

    /// <summary>
    /// ADS-B设置窗口实例。
    /// </summary>
    public static AdsbSettingsForm Instance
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
    /// <summary>
    /// Set by the constructor and cleared by OnDeactivate only while it still refers to the form
    /// being deactivated.
    /// </summary>
    private static AdsbSettingsForm instance = null;

    /// <summary>
    /// 当前可见的ADS-B设置窗口实例。
    /// </summary>
    private static AdsbSettingsForm VisibleInstance
    {
        get
        {
            // Returns null both when no form exists and when it is hidden, so static callers only
            // need one null check before touching controls or passing an owner to dialogs.
            if (Instance == null || !Instance.Visible)
            {
                return null;
            }
            return Instance;
        }
    }

    /// <summary>
    /// 根据所指定的父窗口创建 ADS-B设置窗口实例。
    /// </summary>
    public AdsbSettingsForm(IForm form)
        : base(form, true)
    {
        // Set before BuildLayout, so the most recently constructed form replaces any earlier one
        // as Instance.
        Instance = this;
        BuildLayout();
    }

    ~AdsbSettingsForm()
    {
        StopRefreshTimer();
    }

    protected void BuildLayout()
    {
        // BuildPortraitLayout is chosen only when the compact and landscape flags are both true;
        // every other case uses BuildLandscapeLayout. Both assign the same control fields and
        // create refreshTimer, so the rest of the class works with either layout.
        if (Constants.IsCompactLayout && Constants.IsLandscapeMode)
        {
            BuildPortraitLayout();
        }
        else
        {
            BuildLandscapeLayout();
        }
    }

    protected void BuildLandscapeLayout()
    {
        AddFormBase(0, 0, 446, 620, StringTable.Lookup(170499));

        int fcbs = 5; // 首列左边
        int lbw = 100; // 标签宽度
        // With the values above the input column starts at 5 + 100 + 5 = 110.
        int sib = fcbs + lbw + 5; // 输入框左边
        int siw = 320; // 输入框宽度
        int ssw = 140; // 短输入框宽度
        // The second-column buttons start at 110 + 140 + 20 = 270, to the right of the short input
        // fields.
        int scbs = sib + ssw + 20; // 次列按钮左边
        int scbw = 155; // 次列按钮宽度
        int ty = 5 + TitleBar.Bottom;
        int cbh = PushButton.DefaultSize; // 按钮高度

        //
        // 设备与状态
        //
        this.AddControl(new LabelLayer(StringTable.Lookup(170609), new Rectangle(fcbs + 5, ty, lbw, cbh), 0, FontScaling.Font14Regular, null, null));
        deviceText = this.AddControl(new TextField(StringTable.Lookup(170072), new Rectangle(sib, ty, siw, cbh), 5, FontScaling.Font14Regular));
        // Each row starts 5 below the bottom of the previous control, so changing a height moves
        // every later row down.
        ty = deviceText.Bottom + 5;

        this.AddControl(new LabelLayer(StringTable.Lookup(33218), new Rectangle(fcbs + 5, ty, lbw, cbh), 0, FontScaling.Font14Regular, null, null));
        statusText = this.AddControl(new TextField(StringTable.Lookup(170519), new Rectangle(sib, ty, siw, 220), 5, FontScaling.Font14Regular, null, null));
        ty = statusText.Bottom + 5;

        //
        // 转发器状态
        //
        var panel = this.AddControl(new OutlinedLayer(new Rectangle(5, ty, Width - 10, 215), ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter2, iColors.Gray_Darker3))));
        panel.OutlinePen = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Lighter), 2f);
        int tbh = 35; // 使用标签作为文本框的地方，所需的高度

        const int sp = 40;

        // The panel's children are placed in panel coordinates, so ty restarts at 0 and the input
        // column moves from 110 to 105 inside the panel.
        sib -= 5;
        ty = 0;

        stateLabel = panel.AddControl(new LabelLayer(StringTable.Lookup(170687), new Rectangle(fcbs, ty, panel.Width - 20, tbh), 0, FontScaling.Font16Bold, null, null));
        stateLabel.Text_Antialiased = true;
        ty += sp;

        var lbTail = panel.AddControl(new LabelLayer(StringTable.Lookup(170616), new Rectangle(fcbs, ty, lbw, tbh), 0, FontScaling.Font14Regular, null, null));
        tailNumberText = panel.AddControl(new TextField(StringTable.Lookup(2132), new Rectangle(sib, ty, ssw, tbh), 5, FontScaling.Font14Regular, null, null));
        // The button sits at x 265 and 12 below its row's top, beside the tail number field.
        transponderButton = panel.AddControl(new PushButton(StringTable.Lookup(170561), scbs - 5, ty + 12, scbw, this.TransponderButtonClicked));

        ty += sp;
        var lbCode = panel.AddControl(new LabelLayer(StringTable.Lookup(170567), new Rectangle(fcbs, ty, lbw, tbh), 0, FontScaling.Font14Regular, null, null));
        transponderCodeText = panel.AddControl(new TextField(StringTable.Lookup(2132), new Rectangle(sib, ty, ssw, tbh), 5, FontScaling.Font14Regular, null, null));

        ty += sp;
        var lbSquawk = panel.AddControl(new LabelLayer(StringTable.Lookup(170675), new Rectangle(fcbs, ty, lbw, tbh), 0, FontScaling.Font14Regular, null, null));
        squawkText = panel.AddControl(new TextField(StringTable.Lookup(170682), new Rectangle(sib, ty, siw, tbh), 5, FontScaling.Font24Bold, null, null));

        // Gives the three row labels one shared font size so they line up visually.
        ControlBase.EqualizeFontSizes(new ControlBase[] { lbTail, lbCode, lbSquawk });

        ty = squawkText.Bottom + 7;
        // Two buttons of this width plus a 20 gap fill the panel less 20; for a panel 436 wide,
        // hbw is (436 - 40) / 2 = 198.
        int hbw = (panel.Width - 40) / 2; // 半宽按钮宽度

        identButton = panel.AddControl(new PushButton(StringTable.Lookup(170589), fcbs, ty, hbw, this.IdentButtonClicked));
        identButton.Height -= 5;
        squawkButton = panel.AddControl(new PushButton(StringTable.Lookup(170664), fcbs + hbw + 20, ty, hbw, this.SquawkButtonClicked));
        squawkButton.Height -= 5;

        //
        // 底部按钮
        //
        ty = panel.Bottom + 10;

        networkButton = AddButton(StringTable.Lookup(170578), fcbs + 5, ty, hbw, this.NetworkButtonClicked);
        // Starts disabled here; RefreshState sets its visibility from Constants.IsNetworkCapable
        // on every refresh.
        networkButton.Enabled = false;
        okButton = AddButton(StringTable.Lookup(59037), networkButton.Right + 20, ty, hbw, this.OkButtonClicked);

        // Marks the OK button with the OK dialog result and highlights it; OkButtonClicked sets
        // the same result before closing.
        okButton.Result = iDialogResult.OK;
        okButton.Highlighted = true;

        ControlBase.EqualizeFontSizes(new ControlBase[] { transponderButton, identButton, squawkButton, networkButton, okButton });

        // The timer calls RefreshTimerTick repeatedly until StopRefreshTimer disables and disposes
        // it.
        refreshTimer = MakeTimer(true, 1000, new EventHandler(this.RefreshTimerTick));
        FinishLayout();
    }

    /// <summary>
    /// 横屏布局。
    /// </summary>
    protected void BuildPortraitLayout()
    {
        AddFormBase(0, 0, 640, 430, StringTable.Lookup(170499));

        int fcbs = 5; // 首列左边
        int lbw = 100; // 标签宽度
        // Here the input column starts at 5 + 100 + 10 = 115, and 110 inside the panel after the
        // shift below.
        int sib = fcbs + lbw + 10; // 输入框左边
        int pw = 300; // 左侧面板宽度
        int siw = 110; // 输入框宽度
        int ty = 5 + TitleBar.Bottom;
        int rsp = 55; // 编码行间距
        int cbh = PushButton.DefaultSize; // 按钮高度

        //
        // 设备与状态
        //
        this.AddControl(new LabelLayer(StringTable.Lookup(170609), new Rectangle(fcbs, ty, lbw, cbh), 0, FontScaling.Font14Regular, null, null));
        ty += cbh;
        deviceText = this.AddControl(new TextField(StringTable.Lookup(170072), new Rectangle(fcbs, ty, pw, cbh), 5, FontScaling.Font14Regular));
        // The device and status fields form two columns: device on the left panel width, status in
        // the remaining width to its right.
        int rcl = deviceText.Right + 5; // 右侧左边

        ty = TitleBar.Bottom + 5;
        this.AddControl(new LabelLayer(StringTable.Lookup(33218), new Rectangle(rcl, ty, Width - rcl - 5, cbh), 0, FontScaling.Font14Regular, null, null));
        ty += cbh;
        // The status field takes the full height left below its label, leaving 10 at the bottom of
        // the form.
        statusText = this.AddControl(new TextField(StringTable.Lookup(170519), new Rectangle(rcl, ty, Width - rcl - 5, Height - ty - 10), 5, FontScaling.Font14Regular, null, null));

        //
        // 转发器状态
        //
        ty = deviceText.Bottom + 10;
        var panel = this.AddControl(new OutlinedLayer(new Rectangle(fcbs, ty, pw, 225), ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter2, iColors.Gray_Darker3))));
        panel.OutlinePen = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Lighter), 2f);
        int tbh = 35; // 使用标签作为文本框的地方，所需的高度

        const int sp = 40;

        // Panel children use panel coordinates, so ty restarts at 0 and the input column shifts
        // from 115 to 110.
        sib -= 5;
        ty = 0;

        stateLabel = panel.AddControl(new LabelLayer(StringTable.Lookup(170687), new Rectangle(fcbs, ty, panel.Width - 20, tbh), 0, FontScaling.Font16Bold, null, null));
        stateLabel.Text_Antialiased = true;
        ty += sp;

        panel.AddControl(new LabelLayer(StringTable.Lookup(170616), new Rectangle(fcbs, ty, lbw, tbh), 0, FontScaling.Font14Regular, null, null));
        tailNumberText = panel.AddControl(new TextField(StringTable.Lookup(2132), new Rectangle(sib, ty, siw, tbh), 5, FontScaling.Font14Regular, null, null));
        // The transponder button fills the row from here to 5 short of the panel edge; with a
        // 300-wide panel and a tail field at 110 of width 110, it starts at 225 and is 300 - 225 -
        // 5 = 70 wide.
        int tbl = tailNumberText.Right + 5; // 转发器按钮左边
        transponderButton = panel.AddControl(new PushButton(StringTable.Lookup(170561), tbl, ty, panel.Width - tbl - 5, this.TransponderButtonClicked));

        ty += sp;
        panel.AddControl(new LabelLayer(StringTable.Lookup(170647), new Rectangle(fcbs, ty, lbw, tbh), 0, FontScaling.Font14Regular, null, null));
        transponderCodeText = panel.AddControl(new TextField(StringTable.Lookup(2132), new Rectangle(sib, ty, siw, tbh), 5, FontScaling.Font14Regular, null, null));

        ty += sp;
        panel.AddControl(new LabelLayer(StringTable.Lookup(170675), new Rectangle(fcbs, ty, lbw, cbh), 0, FontScaling.Font14Regular, null, null));
        squawkText = panel.AddControl(new TextField(StringTable.Lookup(170682), new Rectangle(sib, ty, panel.Width - sib - 5, cbh), 5, FontScaling.Font24Bold, null, null));

        // The squawk row uses rsp instead of sp, leaving more room for its larger font before the
        // button row.
        ty += rsp;
        // For the 300-wide panel this gives (300 - 40) / 2 = 130.
        int hbw = (panel.Width - 40) / 2; // 半宽按钮宽度

        identButton = panel.AddControl(new PushButton(StringTable.Lookup(170589), fcbs, ty, hbw, this.IdentButtonClicked));
        squawkButton = panel.AddControl(new PushButton(StringTable.Lookup(170664), fcbs + hbw + 20, ty, hbw, this.SquawkButtonClicked));

        //
        // 底部按钮
        //
        ty = panel.Bottom + 10;

        networkButton = AddButton(StringTable.Lookup(170578), fcbs + 5, ty, hbw, this.NetworkButtonClicked);
        networkButton.Enabled = false;
        okButton = AddButton(StringTable.Lookup(59037), networkButton.Right + 20, ty, hbw, this.OkButtonClicked);
        okButton.Result = iDialogResult.OK;
        okButton.Highlighted = true;

        refreshTimer = MakeTimer(true, 1000, new EventHandler(this.RefreshTimerTick));
        FinishLayout();
    }

    protected override void OnInitialize()
    {
        base.OnInitialize();
    }

    /// <summary>
    /// Fills the fields at once so the window does not wait for the first timer tick.
    /// </summary>
    protected override bool OnOpen()
    {
        bool b = base.OnOpen();
        this.RefreshState();
        return true;
    }

    protected override void OnFormClosing()
    {
        base.OnFormClosing();
    }

    /// <summary>
    /// Instance is cleared only if it still refers to this form, so deactivating an older form does
    /// not drop a newer one; the timer is stopped after the base handler runs.
    /// </summary>
    protected override void OnDeactivate()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        Log.Info(StringTable.Lookup(170723));
        base.OnDeactivate();
        this.StopRefreshTimer();
    }

    /// <summary>
    /// Checks for null because the timer is created only by the layout methods.
    /// </summary>
    private void StopRefreshTimer()
    {
        if (this.refreshTimer != null)
        {
            this.refreshTimer.Enabled = false;
            this.refreshTimer.Dispose();
        }
    }

    /// <summary>
    /// Every state message gets the same looked-up prefix in front of it.
    /// </summary>
    private void SetStateText(string str)
    {
        this.stateLabel.Text = StringTable.Lookup(170690) + str;
    }

    private void RefreshState()
    {
        try
        {
            // A null device puts the whole window into its no-device state: placeholder texts and
            // all three transponder buttons disabled.
            var cobj = AdsbController.GetActiveDevice();
            networkButton.Visible = Constants.IsNetworkCapable;

            if (cobj == null)
            {
                deviceText.Text = StringTable.Lookup(170711);
                statusText.Text = string.Empty;
                this.SetStateText(StringTable.Lookup(165171));
                tailNumberText.Text = StringTable.Lookup(165171);
                transponderCodeText.Text = StringTable.Lookup(165171);
                squawkText.Text = StringTable.Lookup(165171);
                identButton.Enabled = false;
                squawkButton.Enabled = false;
                transponderButton.Enabled = false;
            }
            else
            {
                deviceText.Text = cobj.ToString();
                statusText.Text = cobj.GetStatusText();

                // For a Skyguard device an empty squawk code in the current transceiver state
                // counts as no data yet, so the buttons stay disabled; any non-empty code enables
                // them and fills the fields from that state.
                if (cobj._adsbDevice.IsSkyguard)
                {
                    if (string.IsNullOrEmpty(SkyGuardTWXController.CurrentTransceiverState.SquawkCode))
                    {
                        tailNumberText.Text = StringTable.Lookup(165175);
                        transponderCodeText.Text = StringTable.Lookup(165175);
                        squawkText.Text = StringTable.Lookup(165124);
                        this.SetStateText(StringTable.Lookup(165175));
                        identButton.Enabled = false;
                        squawkButton.Enabled = false;
                        transponderButton.Enabled = false;
                    }
                    else
                    {
                        identButton.Enabled = true;
                        squawkButton.Enabled = true;
                        transponderButton.Enabled = true;
                        tailNumberText.Text = SkyGuardTWXController.CurrentTransceiverState.NNumber;
                        transponderCodeText.Text = SkyGuardTWXController.CurrentTransceiverState.TransponderCode;
                        squawkText.Text = SkyGuardTWXController.CurrentTransceiverState.SquawkCode;

                        // Tag carries the time at which the ident display ends. StartIdent sets it
                        // to now plus 10 seconds, and until then the squawk is shown wrapped in
                        // the marker string on each side.
                        if (squawkText.Tag != null)
                        {
                            DateTime ctt = (DateTime)squawkText.Tag;
                            if (Time.Now < ctt)
                            {
                                squawkText.Text = StringTable.Lookup(165129) + squawkText.Text + StringTable.Lookup(165129);
                            }
                        }

                        if (SkyGuardTWXController.CurrentTransceiverState.TransmitterEnabled)
                        {
                            this.SetStateText(StringTable.Lookup(165132));
                        }
                        else
                        {
                            this.SetStateText(StringTable.Lookup(165136));
                        }
                    }
                }
                else
                {
                    // A device that is not Skyguard gets placeholder texts and disabled buttons;
                    // squawkText keeps whatever text it already had.
                    this.SetStateText(StringTable.Lookup(63355));
                    tailNumberText.Text = StringTable.Lookup(63355);
                    transponderCodeText.Text = StringTable.Lookup(63355);
                    identButton.Enabled = false;
                    squawkButton.Enabled = false;
                    transponderButton.Enabled = false;
                }
            }

            // The squawk colouring depends on squawkButton.Enabled, which the branches above set true
            // only when a Skyguard device reports a non-empty squawk code; in every other case the
            // default brush is used.
            if (squawkButton.Enabled)
            {
                // Example: text "2345" differs from the cached text, so it is parsed once to 2345
                // and stored; later ticks with the same text reuse 2345 without parsing.
                int squawk = 0;
                try
                {
                    if (squawkText.Text != this.lastSquawkText)
                    {
                        this.lastSquawkText = squawkText.Text;
                        this.lastSquawk = int.Parse(this.lastSquawkText);
                    }

                    squawk = this.lastSquawk;
                }
                catch (Exception)
                {
                    // On a parse failure the new text is already cached and lastSquawk becomes 0,
                    // so squawk stays 0 and is coloured as reserved. Later ticks with the same
                    // text reuse 0 without logging again. While the ident marker wraps the code,
                    // the wrapped text is what gets parsed.
                    Log.Error(StringTable.Lookup(165141), this.lastSquawkText);
                    this.lastSquawk = 0;
                }

                // Example: 1200 or 1201 gives vfrBrush; 7700 is reserved and gives reservedBrush;
                // "2345" is not reserved and has 4 characters, so it gives discreteBrush; "123"
                // parses to 123, is not reserved but has 3 characters, so it gets reservedBrush.
                switch (squawk)
                {
                    case 1200:
                    case 1201:
                        squawkText.Background = vfrBrush;
                        break;
                    default:
                        if (this.IsReservedSquawk(squawk))
                        {
                            squawkText.Background = reservedBrush;
                        }
                        else if (squawkText.Text.Length == 4)
                        {
                            squawkText.Background = discreteBrush;
                        }
                        else
                        {
                            squawkText.Background = reservedBrush;
                        }
                        break;
                }
            }
            else
            {
                squawkText.Background = TextField.DefaultBrush;
            }
        }
        catch (Exception exception)
        {
            Log.Error(StringTable.Lookup(171001), exception);
        }

        // Runs after the try block, so a render is requested even when the refresh failed and was
        // only logged.
        ContentCanvas.RequestRender(StringTable.Lookup(165202));
    }

    /// <summary>
    /// Returns true for 0, for the listed single codes and for any code inside one of the inclusive
    /// ranges. Every check is independent, so their order does not change the result. Example: 4450
    /// falls in 4447–4452 and is reserved; 4438 lies between the 4434–4437 and 4440–4441 ranges and
    /// is not; 2345 matches nothing and returns false.
    /// </summary>
    private bool IsReservedSquawk(int squawk)
    {
        if (squawk == 0)
            return true;

        if (squawk == 7700)
            return true;

        if (squawk == 7600)
            return true;

        if (squawk == 7500)
            return true;

        if ((squawk >= 1202) && (squawk <= 1272))
            return true;

        if (squawk == 1255)
            return true;

        if ((squawk >= 1273) && (squawk <= 1275))
            return true;

        if (squawk == 1276)
            return true;

        if (squawk == 1277)
            return true;

        if (squawk == 4400)
            return true;

        if ((squawk >= 4401) && (squawk <= 4433))
            return true;

        if ((squawk >= 4466) && (squawk <= 4477))
            return true;

        if ((squawk >= 4434) && (squawk <= 4437))
            return true;

        if ((squawk >= 4440) && (squawk <= 4441))
            return true;

        if ((squawk >= 4442) && (squawk <= 4446))
            return true;

        if ((squawk >= 4447) && (squawk <= 4452))
            return true;

        if (squawk == 4453)
            return true;

        if ((squawk >= 4454) && (squawk <= 4465))
            return true;

        if ((squawk >= 5100) && (squawk <= 5300))
            return true;

        if (squawk == 5000)
            return true;

        if (squawk == 5400)
            return true;

        if (squawk == 6100)
            return true;

        if (squawk == 6400)
            return true;

        if ((squawk >= 7501) && (squawk <= 7577))
            return true;

        if ((squawk >= 5061) && (squawk <= 5062))
            return true;

        if (squawk == 5100)
            return true;

        if (squawk == 5200)
            return true;

        if ((squawk >= 7601) && (squawk <= 7607))
            return true;

        if ((squawk >= 7701) && (squawk <= 7707))
            return true;

        if (squawk == 7777)
            return true;

        return false;
    }

    private void NetworkButtonClicked(ControlBase co, Point oc)
    {
    }

    /// <summary>
    /// Sets the OK result before closing so the caller of the dialog sees it.
    /// </summary>
    private void OkButtonClicked(ControlBase co, Point oc)
    {
        this.DialogResult = iDialogResult.OK;
        this.Close();
    }

    /// <summary>
    /// ShowDialog shows the transponder form modally, and the state is refreshed afterwards so the
    /// changes made there appear at once.
    /// </summary>
    private void TransponderButtonClicked(ControlBase co, Point oc)
    {
        var yad = new AdsbTransponderForm(this);
        yad.ShowDialog();

        this.RefreshState();
    }

    /// <summary>
    /// Opens a popup at the mouse position, owned by the visible form or by null when none is
    /// shown. It lists six fixed codes that each call SquawkSelected with their value, and a last
    /// entry that prompts for a custom code.
    /// </summary>
    public static void ShowSquawkMenu()
    {
        var kbp = new PopupMenu(StringTable.Lookup(165214),
            Coordinate.Null, Platform.Instance.MousePosition, VisibleInstance);

        kbp.AddItem<int>(StringTable.Lookup(165299), Constants.ImagesDir + StringTable.Lookup(170334), 1200, SquawkSelected);
        kbp.AddItem<int>(StringTable.Lookup(165310), Constants.ImagesDir + StringTable.Lookup(170334), 1201, SquawkSelected);
        kbp.AddItem<int>(StringTable.Lookup(165268), Constants.ImagesDir + StringTable.Lookup(170334), 7700, SquawkSelected);
        kbp.AddItem<int>(StringTable.Lookup(165349), Constants.ImagesDir + StringTable.Lookup(170334), 7600, SquawkSelected);
        kbp.AddItem<int>(StringTable.Lookup(165370), Constants.ImagesDir + StringTable.Lookup(170334), 7500, SquawkSelected);
        kbp.AddItem<int>(StringTable.Lookup(165320), Constants.ImagesDir + StringTable.Lookup(170334), 1277, SquawkSelected);

        kbp.AddItem(StringTable.Lookup(165343), null, new PopupMenu.MenuItemSelectedDelegate(CustomSquawkSelected));

        // The custom-code entry was added last, so it is the highlighted one.
        kbp.HighlightLastItem();
        kbp.Show();
    }

    /// <summary>
    /// Sends the current transceiver state with the second argument true. On success, and only when
    /// the form is visible, it stores now plus 10 seconds in squawkText.Tag, which RefreshState
    /// reads to show the ident marker. A failure shows a modal message instead, and the window is
    /// refreshed in both cases.
    /// </summary>
    public static void StartIdent()
    {
        bool oft = SkyGuardTWXController.UpdateTransceiver(SkyGuardTWXController.CurrentTransceiverState, true, 10, true);
        if (!oft)
        {
            iMessageBox.ShowModal(VisibleInstance, StringTable.Lookup(164908), StringTable.Lookup(43621), iMessageBox.Buttons.OK);
        }
        else if (VisibleInstance != null)
        {
            VisibleInstance.squawkText.Tag = Time.Now.AddSeconds(10.0d);
        }
        RefreshVisibleInstance();
    }

    private static void SquawkSelected(Coordinate pos, Point scrPos, int value)
    {
        // Works on a copy, so the shared current state is not changed unless UpdateTransceiver
        // applies the new code.
        var sgts = SkyGuardTWXController.CurrentTransceiverState.Copy();
        sgts.SquawkCode = value.ToString();
        bool rslt = SkyGuardTWXController.UpdateTransceiver(sgts, false, 10, true);

        // The same test as VisibleInstance: the message box gets the form as owner only while it
        // is visible.
        AdsbSettingsForm kfm = (Instance != null && Instance.Visible) ? Instance : null;

        // 如果发生错误
        if (!rslt)
        {
            iMessageBox.ShowModal(kfm, StringTable.Lookup(170174), StringTable.Lookup(43621), iMessageBox.Buttons.OK);
        }
        RefreshVisibleInstance();
    }

    private static void RefreshVisibleInstance()
    {
        if (VisibleInstance != null)
        {
            VisibleInstance.RefreshState();
        }
    }

    private void SquawkButtonClicked(ControlBase co, Point oc)
    {
        ShowSquawkMenu();
    }

    private static void CustomSquawkSelected(Coordinate pos, Point scrPos, object obj)
    {
        PromptForSquawk();
    }

    /// <summary>
    /// Loops until the prompt returns an empty string, which cancels, or a 4-character code, which
    /// is sent. Any other length shows a message and prompts again. The code is not checked for
    /// digits here; RefreshState falls back to 0 if it does not parse.
    /// </summary>
    public static void PromptForSquawk()
    {
        bool done = false;
        while (!done)
        {
            string code = InputPromptDialog.ShowPromptDialog(VisibleInstance, StringTable.Lookup(164872), null, "", 4, 4);
            if (code == "")
            {
                done = true;
            }
            else if (code.Length != 4)
            {
                iMessageBox.ShowModal(VisibleInstance, StringTable.Lookup(164890), StringTable.Lookup(164932), iMessageBox.Buttons.OK);
            }
            else
            {
                var sgts = SkyGuardTWXController.CurrentTransceiverState.Copy();
                sgts.SquawkCode = code;
                if (!SkyGuardTWXController.UpdateTransceiver(sgts, false, 10, true))
                {
                    iMessageBox.ShowModal(VisibleInstance, StringTable.Lookup(170174), StringTable.Lookup(43621), iMessageBox.Buttons.OK);
                }
                // The loop ends after one send attempt whether it succeeded or not; a failure is
                // reported only by the message box.
                done = true;
            }
        }

        RefreshVisibleInstance();
    }

    /// <summary>
    /// Turns both the refresh timer and the content canvas of the visible form on or off together;
    /// with no visible form it does nothing.
    /// </summary>
    private static void SetTimersEnabled(bool fg)
    {
        if (VisibleInstance != null)
        {
            VisibleInstance.refreshTimer.Enabled = fg;
            VisibleInstance.ContentCanvas.Enabled = fg;
        }
    }

    private void IdentButtonClicked(ControlBase co, Point oc)
    {
        StartIdent();
    }

    private void RefreshTimerTick(object sdr, EventArgs ea)
    {
        // When another form is set in FormBase.ModalForm, the tick is skipped so this window does not
        // refresh while that form has the focus; the timer keeps running.
        if (FormBase.ModalForm != null && !ReferenceEquals(FormBase.ModalForm, this))
        {
            return;
        }

        this.RefreshState();
    }
}
