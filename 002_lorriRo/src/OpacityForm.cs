/*
 * Shows one floating slider window that changes an IHasOpacity target's opacity live, and saves
 * app settings on close if the value moved. Only one form exists at a time, held in the static
 * Current. ShowFor replaces that form when a different target is asked for, and CloseForTarget
 * closes it only when it belongs to the given target. Both methods may move their work to the
 * platform's next tick, depending on AppState.IsBackgroundThread. Map-mode and night-mode changes
 * rebuild the open form, and plate chart changes can close it.
 */
using System;
using System.Drawing;
using lorriRo;
using static lorriRo.Charts;

/// <summary>
/// Represents a form that is used to control the opacity of the given <see cref="lorriRo.IHasOpacity"/> object
/// via a <see cref="SliderTrack"/>.
///
/// While the OpacityForm is open, the value of the opacity object can be controlled in real time, and the
/// settings are saved when the form is closed after the opacity has changed.
/// </summary>
/// <seealso cref="FormBase" />
class OpacityForm : FormBase
{
    /// <summary>
    /// The handlers are static and registered once for the type, so each event acts on whichever
    /// form is Current when it fires.
    /// </summary>
    static OpacityForm()
    {
        lorriRo.Charts.GeorefPlateLayer.PlateOverlay.ChartChanged += OnChartChanged;
        AppState.Map.MapModeChanged += OnMapRefresh;
        AppState.NightModeChanged += OnMapRefresh;
    }

    /// <summary>
    /// Called when the map mode changes or a refresh is requested.
    /// </summary>
    static void OnMapRefresh()
    {
        var current = Current;
        if (null != current && Current.Visible)
        {
            // Closing and reopening gives a new form, because the caption, which includes the map
            // mode class, is built only in the constructor.
            var source = Current.Source;
            source.SetOpacity(source.Opacity);

            // ShowFor returns early while a form for the same target is still Current, so this
            // close must take effect before the reopen does anything.
            CloseForTarget(source);
            ShowFor(source);
        }
    }

    static void OnChartChanged(lorriRo.Charts.GeorefPlateLayer layer)
    {
        var current = Current;
        if (null == current)
            return;

        var plate = Current.Source as GeorefPlateLayer;
        if (null == plate)
            return;

        // For a plate-layer source, the form closes when the layer has no chart or the chart class
        // differs from the one the form supports.
        if (layer.CurrentChart == null || layer.CurrentChart.ChartClassNamePlural != lorriRo.Charts.GeorefPlateLayer.OpacityFormChartClass)
            CloseForTarget(Current.Source);
    }

    public static OpacityForm Current { get; private set; }
    static ThemeBrush accentBrush = ThemeBrush.GetOrCreateFromIColor
        (
            new lorriRo.iColor(lorriRo.iColors.Gray_Light, lorriRo.iColors.Gray_Dark)
        );

    /// <summary>
    /// Shared by all instances: it is written on each close and read by BuildLayout, so the next
    /// form opens where the last one was left.
    /// </summary>
    public static Point? savedLocation;

    private int minOpacity;
    private int maxOpacity;
    private SliderTrack slider;
    /// <summary>
    /// Holds the value from when CaptureOpacity ran; OnClosed compares against it to decide whether
    /// to save settings.
    /// </summary>
    private int openingOpacity;
    private PushButton invertButton;

    public static void CloseForTarget(lorriRo.IHasOpacity target)
    {
        var current = Current;
        if (null == current || current.Source != target)
            return;

        if (AppState.IsBackgroundThread)
        {
            Current.Close();
            return;
        }

        // Current is read again on the next tick because by then it may have been cleared or
        // replaced.
        lorriRo.Platform.Instance.ExecuteOnNextTick(() =>
        {
            if (null != Current)
                Current.Close();
        });
    }

    public static void ShowFor(lorriRo.IHasOpacity target)
    {
        // A call from a non-background thread reposts itself to the next tick and returns, so only
        // the background-thread path builds a form.
        if (!AppState.IsBackgroundThread)
        {
            lorriRo.Platform.Instance.ExecuteOnNextTick(() => ShowFor(target));
            return;
        }

        var current = Current;
        if (null != current)
        {
            if (current.Source == target)
                return;

            current.Close();
        }

        // An inactive target gets no form, even though any form for another target was already
        // closed above.
        if (!(target.IsActive))
            return;

        Current = new OpacityForm(target);
        Current.Show();
    }

    /// <summary>
    /// The description field displayed as the title of this opacity selector
    /// </summary>
    public string Caption { get; private set; }
    /// <summary>
    /// The <see cref="lorriRo.IHasOpacity"/> object whose opacity is being controlled
    /// </summary>
    public lorriRo.IHasOpacity Source { get; private set; }
    /// <summary>
    /// The original value of the opacity being displayed
    /// </summary>
    public int Opacity { get; private set; }
    /// <summary>
    /// Initializes a new instance of the <see cref="OpacityForm"/> class.
    /// </summary>
    /// <param name="source">The <see cref="lorriRo.IHasOpacity"/> object this form will control the opacity for.</param>
    private OpacityForm(lorriRo.IHasOpacity source)
    {
        Caption = source.GetCaption() + " (" + AppState.Map.CurrentMapModeClass + ")";
        Source = source;
        Opacity = source.Opacity;
        maxOpacity = source.MaxOpacity;
        minOpacity = source.MinOpacity;
        BuildLayout();
    }

    protected override bool CanClose()
    {
        return base.CanClose();
    }

    protected override void CaptureOpacity()
    {
        openingOpacity = Source.Opacity;
        base.CaptureOpacity();
    }

    protected override void OnClosed()
    {
        // A newer form may already be Current, so Current is cleared only while it still points at
        // this form.
        if (Current == this)
            Current = null;

        savedLocation = Location;
        Source.OnOpacityFormClosed();
        // The save depends only on the start and end values: opening at 60 and ending at 60 skips
        // it, even if the slider moved in between.
        if (Source.Opacity != openingOpacity)
            AppState.AppSettings.Save();
        base.OnClosed();
    }

    private void BuildLayout()
    {
        int width = 294;
        int height = HeaderHeight + 50;
        int border = 3;

        // By default the window sits 76 pixels in from the bottom-right corner; for a width of
        // 1024, left is 1024 - 76 - 294 = 654.
        int top = lorriRo.Constants.Height - 76 - height;
        int left = lorriRo.Constants.Width - 76 - width;
        if (savedLocation.HasValue)
        {
            left = savedLocation.Value.X;
            top = savedLocation.Value.Y;
        }

        // If the form's top is within 40 pixels of the panel's top, the form is lifted to sit 2
        // pixels above the panel.
        if (AirmetPanel.Instance != null && Math.Abs(AirmetPanel.Instance.Top - top) < 40)
            top = AirmetPanel.Instance.Top - height - 2;

        HeaderHeight = HeaderHeight;

        AddFormBase(left, top, width, height, Caption);
        TitleBar.IsOpen = true;
        TitleBar.BoldHeader = true;
        TitleBar.HeaderFont = FontScaling.Font14Bold;
        ContentCanvas.BackColor = (lorriRo.iColor)lorriRo.iColors.Gray_Dark;

        bool canInvert = Source.CanInvertColors;
        int buttonWidth = 75, rowHeight = 46;
        // The slider fills the width less a 3-pixel border on each side, giving 288 pixels; with
        // an invert button it gives up 80 more, leaving 208.
        int sliderWidth = width - border * 2;
        if (canInvert)
            sliderWidth -= buttonWidth + 5;
        int rowTop = TitleBar.ContentTop;
        int sliderLeft = border;
        if (canInvert)
        {
            invertButton = AddControl(new PushButton(StringTable.Lookup(158385), new Rectangle(sliderLeft, rowTop + 1, buttonWidth, rowHeight - 2)));
            invertButton.Text = Source.AreColorsInverted ? StringTable.Lookup(158342) : StringTable.Lookup(158392);
            invertButton.Clicked += OnInvertClicked;
            invertButton.Highlighted = true;
            sliderLeft = invertButton.MaxX + 3;
        }

        // The slider's range is the source's min and max captured in the constructor, and it
        // starts at the opening value.
        slider = AddControl(new SliderTrack(new Rectangle(sliderLeft, rowTop, sliderWidth, rowHeight), accentBrush, ColorPalette.Blue, minOpacity, maxOpacity, Opacity));
        slider.unit = StringTable.Lookup(55646);
        slider.RoundedValueChanged += OnRoundedValueChanged;
        slider.ValueChanged += OnValueChanged;
        slider.PointerDown += OnSliderPressed;
        slider.PointerUp += OnSliderReleased;
        CompleteLayout();
    }

    private void OnInvertClicked(ControlBase sender, Point point)
    {
        // The button stays disabled for one second after each press, then ReenableInvertButton
        // restores it and redraws the content.
        invertButton.Enabled = false;
        invertButton.Highlighted = false;
        Source.InvertColors();
        invertButton.Text = Source.AreColorsInverted ? StringTable.Lookup(158342) : StringTable.Lookup(158392);
        lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(1), ReenableInvertButton);
    }

    private void ReenableInvertButton()
    {
        invertButton.Enabled = true;
        invertButton.Highlighted = true;
        ContentCanvas.RequestRender(StringTable.Lookup(158356));
    }

    private void OnSliderPressed(ControlBase sender, Point point)
    {
        // While the slider is pressed or dragged, the title shows the live value; releasing it
        // restores the caption.
        Title = FormatOpacity(slider.RoundedValue);
        ContentCanvas.RequestRender(StringTable.Lookup(158440));
    }

    private void OnValueChanged(int value)
    {
        Title = FormatOpacity(slider.RoundedValue);
        ContentCanvas.RequestRender(StringTable.Lookup(158457));
    }

    private void OnSliderReleased(ControlBase sender, Point point)
    {
        Title = Caption;
    }

    private void OnRoundedValueChanged(int value)
    {
        // Each rounded step is applied to the source at once, which gives the real-time effect;
        // plain value changes only update the title.
        Source?.SetOpacity(value);

        Title = FormatOpacity(slider.RoundedValue);
    }

    private string FormatOpacity(int value)
    {
        return StringTable.Lookup(158408) + value + StringTable.Lookup(55646);
    }
}
