using System.Collections.Generic;
using System.Drawing;
using lorriRo;

/// <summary>
/// A rectangular button with text, which steps to the next caption of <see cref="CycleButton.Items"/> each time it is clicked.
/// </summary>
/// <remarks>
/// <para>After the last caption the button starts again with the first one.</para>
/// </remarks>
internal class CycleButton : ControlBase
{
    /// <summary>The zero-indexed position in the <see cref="Items"/> collection.</summary>
    private int textIndex;

    /// <summary>
    /// Occurs after <see cref="SelectedIndex"/> has changed.
    /// </summary>
    public event System.Action<CycleButton> SelectedIndexChanged;

    /// <summary>
    /// The zero-indexed position of the <see cref="Items"/> collection. Be sure to change the <see cref="Items"/> collection BEFORE changing this value.
    /// </summary>
    /// <value>The index of the text.</value>
    public int SelectedIndex
    {
        // The index is not clamped here. SelectedItem returns a default caption for any index
        // outside Items.
        get
        {
            return textIndex;
        }
        set
        {
            if (textIndex != value)
            {
                textIndex = value;
                // Text is taken from Items at the new index, so Items must already hold the new
                // captions when the index changes.
                Text = SelectedItem;
                if (SelectedIndexChanged != null)
                {
                    // The handler is called without a try block, so an exception from it reaches
                    // the code that set the index.
                    SelectedIndexChanged(this);
                }
            }
        }
    }

    /// <summary>
    /// The caption. This is a shortcut to <see cref="Items"/>[<see cref="SelectedIndex"/>]. If the index lies outside of <see cref="Items" />, a default text is returned.
    /// </summary>
    /// <value>The current caption.</value>
    public string SelectedItem
    {
        get
        {
            // An empty Items list or an index out of range returns the default text and never
            // throws.
            if (SelectedIndex < 0 || SelectedIndex >= Items.Count)
            {
                return StringTable.Lookup(46263);
            }
            return Items[SelectedIndex];
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CycleButton"/> class.
    /// </summary>
    /// <param name="x">The x position, in pixels, of this control.</param>
    /// <param name="y">The y position, in pixels, of this control.</param>
    /// <param name="width">The width, in pixels, of this control.</param>
    /// <param name="texts">The captions to step through.</param>
    public CycleButton(int x, int y, int width, params string[] texts)
        : this(new Rectangle(x, y, width, PushButton.DefaultSize), texts)
    {
    }

    #region Running Variables
    /// <summary>
    /// The captions that this button steps through.
    /// </summary>
    public List<string> Items = new List<string>();

    /// <summary>
    /// The pen of the border drawn while the button is pressed.
    /// </summary>
    public ThemedPen Border = MapStyleCatalog.BlackPen4;

    /// <summary>
    /// Whether to draw the border while the button is enabled.
    /// </summary>
    public bool ShowBorder = true;

    /// <summary>
    /// The background while the button is pressed.
    /// </summary>
    public ThemeBrush Background = DownBackground;

    /// <summary>
    /// Whether the background is painted with a gradient instead of a solid fill.
    /// </summary>
    public bool UseGradient = true;

    /// <summary>
    /// The gradient that is painted on the background when a button is not pressed.
    /// </summary>
    public iGradientColor BackgroundGradient = iColors.UI.ButtonBackgroundGradient;

    /// <summary>
    /// The gradient that is painted when a button is disabled.
    /// </summary>
    public iGradientColor DisabledGradient = iColors.UI.ButtonDisabledGradient;

    /// <summary>
    /// The gradient that is painted on the background when a button is pressed.
    /// </summary>
    public iGradientColor DownGradient = iColors.UI.ButtonDownGradient;
    #endregion

    #region Initialization

    /// <summary>The default font used by a button.</summary>
    public static BitmapFont TextStyle;

    /// <summary>
    /// The default background colour of a button.
    /// </summary>
    public static ThemeBrush NormalBackground;

    /// <summary>
    /// The color of the button when it's down.
    /// </summary>
    public static ThemeBrush DownBackground;

    /// <summary>
    /// Sets up the default font and backgrounds.
    /// </summary>
    static CycleButton()
    {
        // The defaults are set in the static constructor, so field initializers such as Background
        // = DownBackground see them already set.
        TextStyle = FontScaling.PixelFontSet.BodyFont;
        NormalBackground = ThemeBrush.GetOrCreateFromIColor(iColors.UI.ButtonBackground);
        DownBackground = ThemeBrush.GetOrCreateFromIColor(iColors.UI.ButtonDownBackground);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CycleButton"/> class.
    /// </summary>
    /// <param name="bounds">The bounds, in pixels, of this control.</param>
    /// <param name="texts">The captions to step through.</param>
    public CycleButton(Rectangle bounds, params string[] texts)
    {
        // Items are filled before Register, so the first caption is the one at index 0.
        Items.AddRange(texts);
        TextOffset = 5;
        base.Register(SelectedItem, TextStyle, bounds, NormalBackground, iColors.UI.ButtonText);
        CenterText = true;
        InvisibleControl = true;
    }
    #endregion

    #region Click

    /// <summary>Selects the next caption, starting over after the last one.</summary>
    protected override void OnClick(int x, int y)
    {
        int newText = SelectedIndex + 1;
        // A negative index or the end of the list wraps to 0. With three items the index steps 0,
        // 1, 2, 0.
        if (newText >= Items.Count || newText < 0)
        {
            newText = 0;
        }
        SelectedIndex = newText;
        base.OnClick(x, y);
    }
    #endregion

    #region Draw

    /// <summary>
    /// Draws the background, the border and the current caption.
    /// </summary>
    /// <param name="g">A reference to the graphics to draw this button in.</param>
    /// <param name="baseBitmap">A reference to the parent's image that the control is drawn in.</param>
    /// <param name="scrollX">The horizontal scroll offset.</param>
    /// <param name="scrollY">The vertical scroll offset.</param>
    protected override void OnPaint(Graphics g, Bitmap baseBitmap, int scrollX, int scrollY)
    {
        ZoomOffset = new Point(scrollX, scrollY);
        int x = ControlArea.X + scrollX;
        int y = ControlArea.Y + scrollY;
        int width = ControlArea.Width;
        int height = ControlArea.Height;
        Rectangle area = new Rectangle(x, y, width, height);

        ThemeBrush backgroundToUse;
        if (IsDown)
        {
            // The pressed brush takes priority over the disabled and normal brushes.
            backgroundToUse = Background;
        }
        else if (!Enabled)
        {
            backgroundToUse = base.DisabledBackground ?? base.Background;
        }
        else
        {
            backgroundToUse = base.Background;
        }

        // When no brush is chosen, nothing is filled, but the outline below is still drawn.
        if (backgroundToUse != null)
        {
            if (UseGradient)
            {
                iGradientColor gradientToUseBack = BackgroundGradient;
                // The disabled gradient takes priority over the pressed gradient, which is the
                // reverse of the brush order above.
                if (!Enabled)
                {
                    gradientToUseBack = DisabledGradient;
                }
                else if (IsDown)
                {
                    gradientToUseBack = DownGradient;
                }
                // The gradient starts from the colour of the chosen brush.
                ImageUtility.GradientFill(baseBitmap, area, (iColor)backgroundToUse.ActiveBrush.Color, 0f, gradientToUseBack);
            }
            else
            {
                g.FillRectangle((SolidBrush)backgroundToUse, area);
            }
        }
        g.DrawRectangle((Pen)MapStyleCatalog.BlackPen1, area);

        if (ShowBorder && Enabled)
        {
            if (!IsDown)
            {
                g.DrawRectangle((Pen)MapStyleCatalog.BlackPen1, area);
                // The inner gray rectangle is one pixel smaller, so its right and bottom edges
                // fall inside the black outline.
                area.Height -= 1;
                area.Width -= 1;
                g.DrawRectangle((Pen)MapStyleCatalog.GrayPen1, area);
            }
            else if (Border != null)
            {
                g.DrawRectangle((Pen)Border, area);
            }
        }

        // Text is compared with Items again on each paint, so direct edits to Items show up on the
        // next paint, with the layout redone.
        bool textChanged = Text != SelectedItem;
        Text = SelectedItem;
        if (!string.IsNullOrEmpty(Text))
        {
            if (TextArea.Height == 0 || textChanged) // If the text has changed, or the area is not set
            {
                OnInitialize();
            }
            var textLocation = TextArea;
            textLocation.X += scrollX;
            textLocation.Y += scrollY;
            iColor textColor = Enabled ? ForeColor : DisabledForeColor;
            BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, TextFont, baseBitmap, (Color)textColor, textLocation, CenterText, FontScale);
        }
        base.OnPaint(g, baseBitmap, scrollX, scrollY);
    }
    #endregion Draw

}
