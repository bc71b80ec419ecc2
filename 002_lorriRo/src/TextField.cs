/*
 * Draws and edits a single-line text box. It paints a background and border chosen by focus, then
 * the text with a caret glyph at the cursor, an optional caption, optional masking and optional
 * shrinking to fit. Pointer x positions go to UpdateCursorFromPointer, which turns them into a
 * character index through CharIndexAtX and moves CursorPosition, where -1 means the end of the
 * text. DisplayText builds the string OnPaint draws, so caret, focus and cursor changes all change
 * what is painted. Text bounds are measured lazily during painting and cached for ContentBounds.
 */
using System;
using System.Drawing;

using lorriRo;

internal partial class TextField : ControlBase
{
    public override string ToString()
    {
        return StringTable.Lookup(115879) + Text + StringTable.Lookup(36248);
    }

    // ------------------------------------------------------------
    //
    // Properties
    //
    // ------------------------------------------------------------
    public static ThemeBrush DefaultBrush = ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.TextBoxBackground);

    private static lorriRo.iColor DefaultFontColor = lorriRo.iColors.UI.TextBoxFontColor;

    public static ThemeBrush FocusedBrush = ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.TextBoxBackground_Focused);

    private bool isFocused;

    /// <summary>
    /// Raises FocusChanged only when focus is gained; losing focus, or setting the same value
    /// again, raises nothing.
    /// </summary>
    public bool IsFocused
    {
        get { return isFocused; }
        set
        {
            if (isFocused == value) return;
            isFocused = value;
            if (isFocused && focusChanged != null) { focusChanged(this); }
        }
    }

    /// <summary>
    /// Brush for the focused background; Initialize replaces this default with FocusedBrush.
    /// </summary>
    public ThemeBrush ActiveBrush = DefaultBrush;

    public TextField NextField;
    public bool IsLocked;
    public InputMode Decoration = InputMode.NormalMode;

    private System.Action<TextField> focusChanged;
    public event System.Action<TextField> FocusChanged
    {
        add { focusChanged += value; }
        remove { focusChanged -= value; }
    }

    public bool ShowBorder = false;
    public bool IsRightAligned = false;
    public string Prompt;
    public bool AllowSpaces = false;
    public int TextOffsetX = 2;

    public ThemedPen NormalPen = new ThemedPen(lorriRo.iColors.Gray_Deep);
    public ThemedPen HoverPen = lorriRo.iColors.FastPen(Platform.Instance.SelectedColor);
    public ThemedPen FocusPen = lorriRo.iColors.FastPen(lorriRo.iColors.Yellow);
    public bool IsMasked = false;
    private bool isHighlighted;

    public int MaxLength = 0;
    public char MaskChar = '▌';
    /// <summary>
    /// Caret index into Text; -1 places the caret after the last character.
    /// </summary>
    private int cursorPosition = -1;
    public bool IsCaretVisible = false;
    private static lorriRo.iColor shadowColor = new lorriRo.iColor(lorriRo.iColors.Black, lorriRo.iColors.Gray_Light);

    public string Caption;
    public bool NeedsRedraw = false;
    /// <summary>
    /// Stays null until the first paint with NeedsRedraw set; after that it is reused.
    /// </summary>
    private System.Drawing.Rectangle? measuredBounds;

    // ------------------------------------------------------------
    //
    // Methods
    //
    // ------------------------------------------------------------
    private void Initialize(string text, System.Drawing.Rectangle bounds, int textOffsetX, BitmapFont font, ThemeBrush brush, lorriRo.iColor fontColor)
    {
        // A null brush or font color falls back to the text box defaults; the passed brush goes to
        // the base control.
        base.Initialize(text, font, bounds, brush ?? DefaultBrush, fontColor ?? DefaultFontColor);

        ActiveBrush = FocusedBrush;
        TextOffsetX = textOffsetX;
    }

    public TextField(string text, System.Drawing.Rectangle bounds, int textOffsetX, BitmapFont font) : this(text, bounds, textOffsetX, font, DefaultBrush, DefaultFontColor)
    {
    }

    public TextField(string text, System.Drawing.Rectangle bounds, int textOffsetX, BitmapFont font, ThemeBrush brush, lorriRo.iColor fontColor)
    {
        Initialize(text, bounds, textOffsetX, font, brush, fontColor);
    }

    /// <summary>
    /// Caret visibility and focus are set together. The layout is reset because DisplayText gains
    /// or loses the caret glyph.
    /// </summary>
    public void SetCaretState(bool visible)
    {
        IsCaretVisible = visible;
        IsFocused = visible;

        ResetTextLayout();
        Redraw();
    }

    protected override void OnPositionChanged(int x, int y)
    {
        base.OnPositionChanged(x, y);

        // x is used as a pointer coordinate for placing the caret.
        UpdateCursorFromPointer(x);
    }

    protected override void OnSizeChanged(int x, int y)
    {
        base.OnSizeChanged(x, y);

        UpdateCursorFromPointer(x);
    }

    /// <summary>
    /// Without a visible caret, the cursor is parked at the end (-1). Otherwise x is made relative
    /// to the text start by removing Left, a 5 pixel inset and TextPadding: Left 100, TextPadding 3
    /// and x 120 give 12. The click sound and host notification happen only when the index changes,
    /// so repeated moves over one character stay silent.
    /// </summary>
    private void UpdateCursorFromPointer(int x)
    {
        if (!IsCaretVisible) {
            CursorPosition = -1;
            return;
        }

        var pointerX = x - Left - 5 - TextPadding;
        var index = CharIndexAtX(pointerX, Text, Theme);

        if (index != CursorPosition) {
            CursorPosition = index;

            Platform.Instance.PlayClick();

            if (Parent != null) {
                Parent.NotifyHosts(this);
            }
        }
    }

    protected override void OnPaint(Graphics graphics, Bitmap bitmap, int x, int y)
    {
        // Once measuredBounds is set, later paints skip this measurement.
        if (NeedsRedraw && !measuredBounds.HasValue) {
            MeasureTextBounds(graphics);
        }

        Offset = new System.Drawing.Point(x, y);

        var drawX = x + Area.X;
        var drawY = y + Area.Y;
        System.Drawing.Rectangle lv = new System.Drawing.Rectangle(drawX, drawY, Area.Width, Area.Height);

        // Focused fields use ActiveBrush, others Background; a null brush skips the fill.
        ThemeBrush fmBushMain = IsFocused ? ActiveBrush : Background;
        if (fmBushMain != null) { graphics.FillRectangle(fmBushMain, lv); }

        ThemedPen penBorder;
        // Border order of precedence: highlighted uses FocusPen, focused uses HoverPen, anything
        // else uses NormalPen.
        penBorder = isHighlighted ? this.FocusPen : (IsFocused ? this.HoverPen : this.NormalPen);

        if (penBorder != null) { graphics.DrawRectangle(penBorder, lv); }

        // An empty field is still painted while focused, so the caret glyph shows.
        if (!string.IsNullOrEmpty(Text) || IsFocused) {
            // A zero height means the text has not been laid out yet.
            if (TextBounds.Height == 0) {
                RepositionText();
            }

            // Empty text has nothing to measure, so UpdateTextBounds sizes the box from a fixed
            // sample string.
            if (string.IsNullOrEmpty(Text)) { UpdateTextBounds(graphics); }

            var rectQ = TextBounds;

            // TextBounds is relative to the control, so the paint origin and TextOffsetX are
            // added.
            rectQ.X += x + TextOffsetX;
            rectQ.Y += y;

            if (!IsMasked) {
                if (MaxTextWidth > 0 && MaxTextWidth < rectQ.Width) { rectQ.Width = (int)MaxTextWidth; }
                float scale = Text_FontSize;
                if (AutoShrinkText && Theme != null) {
                    // Only a box one line high shrinks its text; a taller box wraps it instead.
                    System.Drawing.Size line = Theme.MeasureScaled(DisplayText, -1, Text_FontSize);
                    if (line.Width > rectQ.Width && line.Height * 2 > rectQ.Height) { scale = Text_FontSize * rectQ.Width / line.Width; }
                }
                BitmapFont.FontRenderer.DrawTextInRectangleFlagged(DisplayText, Theme, bitmap, TextDrawColor, rectQ, Text_Antialiased, scale);
            }
            else {
                // Masked text is drawn as one looked-up string per character, plus MaskChar as the
                // caret when focused. DisplayText is not used on this path.
                string q_Show = "";
                for (int i = 0; i < Text.Length; i++) {
                    q_Show += StringTable.Lookup(38036);
                }

                if (IsFocused) {
                    q_Show += MaskChar;
                }

                BitmapFont.FontRenderer.DrawTextInRectangleFlagged(q_Show, Theme, bitmap, TextDrawColor, rectQ, Text_Antialiased, Text_FontSize);
            }
        }

        base.OnPaint(graphics, bitmap, x, y);
    }

    /// <summary>
    /// Stores and returns the position. Any index at or past the end of text becomes -1, and
    /// negative values pass through.
    /// </summary>
    public int SetCursorClamped(int position, string text)
    {
        return cursorPosition = position >= text.Length ? -1 : position;
    }

    public int CursorPosition
    {
        get { return cursorPosition; }
        // An index at or past the end becomes -1: for Text "abc", 3 stores -1 while 2 stays 2.
        set { cursorPosition = value >= Text.Length ? -1 : value; }
    }

    /// <summary>
    /// Maps an x offset to the index of the character whose left half contains it, or returns -1,
    /// meaning after the text.
    /// </summary>
    public int CharIndexAtX(int x, string text, BitmapFont font)
    {
        if (string.IsNullOrEmpty(text)) { return -1; }

        // Clamping to text.Length makes the setter turn that bound into -1.
        CursorPosition = lorriRo.MathUtil.Clamp(CursorPosition, -1, text.Length);

        int prevWidth;
        // A huge wrap width keeps the whole string on one line while measuring.
        var textWidth = font.MeasureWrapped(text, 99999).Width;

        if (x >= textWidth) { return -1; }
        // When the text is wider than the control, points within 60 pixels of its right edge also
        // return -1.
        if (textWidth > Width) { if (x > Width - 60) { return -1; } }

        prevWidth = 0;
        for (var i = 0; i < text.Length; i++) {
            // Each step compares x with the preceding prefix width plus one plus half the current
            // character. With 8 pixel characters and x 13, at i 0 the test 13 > 5 holds and the
            // prefix becomes 8. At i 1, 13 > 13 fails and 1 is returned.
            if (x > prevWidth + 1 + (font.MeasureWrapped(text[i].ToString(), 9999).Width >> 1)) {
                prevWidth = font.MeasureWrapped(text.Substring(0, i + 1), 9999).Width;
                continue;
            }

            return i;
        }

        return -1;
    }

    protected override string DisplayText
    {
        get
        {
            string result;

            // A non-empty Caption is wrapped in two looked-up strings and appended after the text
            // and caret.
            string caption = string.IsNullOrEmpty(Caption)
                ? ""
                : StringTable.Lookup(48355) + Caption + StringTable.Lookup(36853);

            string text = IsMasked ? new string('*', Text.Length) : Text;

            // MaskChar serves as the caret glyph. With the default MaskChar, text "abc" gives
            // "a▌bc" for CursorPosition 1 and "abc▌" for -1.
            if (IsFocused && !IsLocked && IsCaretVisible) {
                if (CursorPosition < 0) { result = text + MaskChar + caption; }
                else if (CursorPosition < text.Length) { result = text.Substring(0, CursorPosition) + MaskChar + text.Substring(CursorPosition) + caption; }
                else { result = text + MaskChar + caption; }
            }
            else { result = text + caption; }

            return result;
        }
    }

    /// <summary>
    /// Starts from Area and only narrows its width to the measured text width; the height stays
    /// Area's.
    /// </summary>
    private void MeasureTextBounds(Graphics graphics)
    {
        System.Drawing.Rectangle measured;
        var size = Theme.MeasureScaled(Text, Area.Width, Text_FontSize);

        measured = Area;

        if (size.Width < measured.Width) { measured.Width = size.Width; }

        measuredBounds = measured;
    }

    private void UpdateTextBounds(Graphics graphics)
    {
        if (Theme == null) { return; }

        System.Drawing.Size textSize;
        int offsetX = TextPadding;
        // Antialiased text spans the full Area width with no left padding; otherwise TextPadding
        // is reserved on the left.
        if (Text_Antialiased) {
            textSize = Theme.MeasureScaled(StringTable.Lookup(54255), Area.Width, Text_FontSize);
            textSize.Width = Area.Width;
            offsetX = 0;
        }
        else {
            textSize = Theme.MeasureScaled(StringTable.Lookup(54255), Area.Width - TextPadding, Text_FontSize);
        }

        // Clamping the height keeps offsetY from going negative. With Area height 30 and a 14
        // pixel line, offsetY is 8, which centres the line.
        if (textSize.Height > Area.Height) { textSize.Height = Area.Height; }

        var offsetY = (Area.Height - textSize.Height) / 2;

        TextBounds = new System.Drawing.Rectangle(Area.X + offsetX, Area.Y + offsetY, Area.Width - offsetX, Area.Height - offsetY);
    }

    public override bool RequiresRedraw
    {
        // NeedsRedraw forces a redraw on its own. The setter only updates the base flag, so
        // clearing RequiresRedraw leaves NeedsRedraw set.
        get { return base.RequiresRedraw || NeedsRedraw; }
        set { base.RequiresRedraw = value; }
    }

    public override System.Drawing.Rectangle ContentBounds
    {
        get
        {
            // Until text is measured, the whole Area counts as content.
            if (!measuredBounds.HasValue) {
                return Area;
            }

            return measuredBounds.Value;
        }
    }
}
