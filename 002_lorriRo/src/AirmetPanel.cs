/*
 * Shows a small floating panel of four toggle buttons that pick which weather classes (turbulence,
 * IFR, icing, lightning) the map's SUA overlay draws, each labelled with a live count. OpenWindow
 * turns the overlay on and shows the panel, and OnClosing and OnClosed track one static Instance,
 * turning the overlay off only when that instance closes. A click flips the button's bit in
 * Suas.ClassesShown, restyles the button and asks both the panel and the map to redraw. A static
 * constructor listens for report updates and merges bursts of them into one count refresh 700 ms
 * later.
 */
using System.Drawing;
using System.Windows.Forms;
using static lorriRo.MET;

internal class AirmetPanel : FormBase
{
    public new static AirmetPanel Instance { get; private set; }
    /// <summary>
    /// True while a delayed RefreshCounts is queued, so further update events do not queue another;
    /// RefreshCounts clears it.
    /// </summary>
    static bool updatePending;

    PushButton turbulenceButton, icingButton, ifrButton, lightningButton;

    /// <summary>
    /// Where the last panel stood when it closed; BuildDialog uses it instead of the default
    /// bottom-right spot.
    /// </summary>
    public static Point? savedLocation;

    public static AirmetPanel OpenWindow()
    {
        // In plate mode (NonGeorefPlates) the active layer is switched off before the SUA overlay is shown.
        if (lorriRo.AviationMap.Instance.MapModeType == lorriRo.AviationMap.ModeType.NonGeorefPlates)
            AppState.MapEventRouter.SetLayerVisible(lorriRo.Charts.Controller.ActiveLayer, false);
        lorriRo.MET.Suas.ShowOnMap = true;
        var dlg = new AirmetPanel();
        dlg.Show();
        return dlg;
    }

    AirmetPanel()
    {
        BuildDialog();
    }

    protected override void OnClosing()
    {
        // Closes any other tracked panel and makes this one Instance; OnClosed then clears
        // Instance only if it still points here.
        if (Instance != null && Instance != this)
            Instance.Close();
        Instance = this;
        base.OnClosing();
        lorriRo.MET.Suas.ShowOnMap = true;
    }

    protected override void OnClosed()
    {
        if (this == Instance)
        {
            Instance = null;
            lorriRo.MET.Suas.ShowOnMap = false;
            // Redraws the map so the overlay, now switched off, disappears.
            lorriRo.AviationMap.Instance.SetMapChanged("Closing SUA Dialog");
        }
        savedLocation = Location;
        base.OnClosed();
    }
    //   |=|=|=|=|=|=|=|=| Body Builder'
    void BuildDialog()
    {
        HeaderHeight -= 12;
        int x, y,
            width = 254, height, // Size of the dialog
            h;  // standard height for buttons

        // Position the dialog
        h = PushButton.DefaultSize + 2;
        // One row of buttons plus an 8-pixel margin under the header.
        height = HeaderHeight + h + 8;
        y = lorriRo.Constants.Height - 2 - height;
        // The default places the panel 2 pixels in from the bottom-right corner; with a
        // Constants.Width of 800, x would be 800 - 2 - 254 = 546.
        x = lorriRo.Constants.Width - 2 - width;
        if (savedLocation != null) // set by OnClosed
        {
            x = savedLocation.Value.X;
            y = savedLocation.Value.Y;
        }
        // If another form sits within 40 pixels vertically, it is lifted to end 2 pixels above
        // this panel.
        if (OpacityForm.Current != null && System.Math.Abs(OpacityForm.Current.Top - y) < 40)
            OpacityForm.Current.Top = y - OpacityForm.Current.Height - 2; // We overlap so move the bottom form up.
        AddFormBase(x, y, width, height, "Body");

        TitleBar.ifv = true;
        TitleBar.zxb = true;
        TitleBar.Theme = FontScaling.Font14Bold;
        y = TitleBar.Bottom + 2;
        x = 4;

        int gap = 2;
        // Four buttons share the row after five 2-pixel gaps and 2 more pixels; if Width is 254,
        // (254 - 10 - 2) / 4 = 60 by integer division.
        int buttonWidth = (Width - 5 * gap - 2) / 4;
        turbulenceButton = AddClassButton("Turbulence", ref x, y, buttonWidth, h, ClassTypes.Turbulence);
        ifrButton = AddClassButton("IFR", ref x, y, buttonWidth, h, ClassTypes.IFR);
        icingButton = AddClassButton("Icing", ref x, y, buttonWidth, h, ClassTypes.Ice);
        lightningButton = AddClassButton("Lightning", ref x, y, buttonWidth, h, ClassTypes.Lightning);
        ControlBase.EqualizeFontSizes(icingButton, ifrButton, lightningButton, turbulenceButton);
        ContentCanvas.HasExactHitTest = true;

        CompleteLayout();
    }

    /// <summary>
    /// Stores the class in Tag, which Button_Click and UpdateButton read back, then moves x past
    /// the button and a 2-pixel gap.
    /// </summary>
    PushButton AddClassButton(string txt, ref int x, int y, int w, int h, lorriRo.MET.ClassTypes classType)
    {
        var button = AddControl<PushButton>(new PushButton(txt, new Rectangle(x, y, w, h)));
        button.Click += Button_Click;
        button.Tag = classType;
        button.Text_FontSize = 0.93f;
        UpdateButton(button);
        x += w + 2;
        return button;
    }

    void Button_Click(ControlBase sender, Point location)
    {
        var classType = (lorriRo.MET.ClassTypes) sender.Tag;
        // toggle the class
        if ((lorriRo.MET.Suas.ClassesShown & classType) != 0)
            lorriRo.MET.Suas.ClassesShown -= classType;
        else
            lorriRo.MET.Suas.ClassesShown |= classType;

        // Set the display accordingly
        UpdateButton(sender as PushButton);
        ContentCanvas.RequestRender("Element Clicked");
        lorriRo.AviationMap.Instance.SetMapChanged("Element Clicked");
    }

    /// <summary>
    /// Re-labels and restyles all four buttons from the current counts and ClassesShown.
    /// </summary>
    void RefreshButtons(params PushButton[] a)
    {
        UpdateButton(icingButton);
        UpdateButton(ifrButton);
        UpdateButton(lightningButton);
        UpdateButton(turbulenceButton);
    }

    void UpdateButton(PushButton button)
    {
        var classType = (lorriRo.MET.ClassTypes) button.Tag;

        var txt = button.Text;
        // Keep only the first line of the label so the count line is rebuilt, not appended. A
        // label that starts with '\n' is left whole, because newline is 0.
        int newline = txt.IndexOf('\n');
        if (newline > 0)
            txt = txt.Substring(0, newline);

        // For example "Icing\n3 Warning"; Text is assigned only when it differs, which avoids
        // needless updates.
        var label = txt + "\n" + lorriRo.MET.ActiveSuas.GetAirmetClassCount(classType) + " Warning";
        if (button.Text != label)
            button.Text = label;

        // A hidden class gets the grey gradient and no shadow, with grey text whose shade follows
        // night mode.
        if ((lorriRo.MET.Suas.ClassesShown & classType) == 0) // class not shown
        {
            button.Text_Shadow = null;
            button.BackgroundGradient = unselectedGradient;
            button.Text_Color = AppState.IsNightMode ? lorriRo.iColors.Gray_Light : lorriRo.iColors.Gray_Darker;
        }
        else // a class button that is selected
        {
            button.Text_Shadow = blackColor;
            button.Text_ShadowOffset = true;
            // A shown class gets its own colour gradient, with a black text shadow so the text
            // stands out.
            button.BackgroundGradient = GradientFor(classType);
            button.Text_Color = (lorriRo.iColor) (AppState.IsNightMode ? lorriRo.iColors.Gray_Lighter2 : lorriRo.iColors.White);
        }
    }
    static readonly lorriRo.iColor blackColor = new lorriRo.iColor(lorriRo.iColors.Black);

    #region Static property setting

    static AirmetPanel()
    {
        // The static constructor runs once, so these handlers are attached only once; the
        // threshold setting is assigned rather than added, replacing any handler it held.
        lorriRo.Adsb.NOTAM.Suas.ReportsUpdated += OnReportsUpdated;
        lorriRo.MET.Suas.ReportsUpdated += OnReportsUpdated;
        lorriRo.Application.Settings.SUA_LowAltThresholdChanged = OnReportsUpdated;
    }

    static void OnReportsUpdated()
    {
        // The first event schedules RefreshCounts 700 ms ahead; events arriving before it runs are
        // dropped because that refresh will read the latest counts.
        if (updatePending) return;
        updatePending = true;
        lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMilliseconds(700), RefreshCounts);
    }

    static void RefreshCounts()
    {
        // The flag is cleared before refreshing so an event from now on schedules a new refresh.
        updatePending = false;
        // Nothing is updated when no panel exists or it is hidden; a new panel builds its labels
        // from current counts anyway.
        if (Instance != null && Instance.Visible)
        {
            Instance.RefreshButtons();
            Instance.ContentCanvas.RequestRender("update on use numbers");
        }
    }

    static readonly lorriRo.iGradientColor unselectedGradient = new lorriRo.iGradientColor(StringTable.Lookup(36199),
        new lorriRo.iColor(lorriRo.iColors.Gray_Lighter2, (Color) lorriRo.iColor.FromArgb(48, 52, 58)),
        new lorriRo.iColor((Color) lorriRo.iColor.FromArgb(144, 152, 162), lorriRo.iColors.Gray_Darker));

    static readonly lorriRo.iGradientColor lightningGradient = new lorriRo.iGradientColor(StringTable.Lookup(235489), new lorriRo.iColor((Color) lorriRo.iColor.FromArgb(242, 212, 0), (Color) lorriRo.iColor.FromArgb(169, 142, 0)), 0.1f);
    static readonly lorriRo.iGradientColor turbulenceGradient = new lorriRo.iGradientColor(StringTable.Lookup(235508), new lorriRo.iColor((Color) lorriRo.iColor.FromArgb(212, 70, 42), (Color) lorriRo.iColor.FromArgb(142, 42, 30)), 0.3f);
    static readonly lorriRo.iGradientColor icingGradient = new lorriRo.iGradientColor(StringTable.Lookup(235498), new lorriRo.iColor(Color.FromArgb(90, 69, 169), Color.FromArgb(42, 12, 112)), 0.3f);
    static readonly lorriRo.iGradientColor ifrGradient = new lorriRo.iGradientColor(StringTable.Lookup(235415), new lorriRo.iColor(lorriRo.iColors.Gray_Dark, lorriRo.iColors.Gray_Darkest), 0.7f);
    static lorriRo.iGradientColor greenGradient = new lorriRo.iGradientColor(StringTable.Lookup(235519), new lorriRo.iColor(lorriRo.iColors.Green_Brighter0, lorriRo.iColors.Green_Dark), 0.3f);

    /// <summary>
    /// Maps a class to the gradient used while it is shown; any other value falls back to the
    /// turbulence gradient.
    /// </summary>
    static lorriRo.iGradientColor GradientFor(lorriRo.MET.ClassTypes airmetClass)
    {
        switch (airmetClass)
        {
            case lorriRo.MET.ClassTypes.Ice:
                return icingGradient;
            case lorriRo.MET.ClassTypes.IFR:
                return ifrGradient;
            case lorriRo.MET.ClassTypes.Lightning:
                return lightningGradient;
            case lorriRo.MET.ClassTypes.Turbulence:
                return turbulenceGradient;
        }
        return turbulenceGradient;
    }
    #endregion
}
