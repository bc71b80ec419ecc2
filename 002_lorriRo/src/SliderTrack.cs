/*
 * A horizontal slider control that holds an integer, turns horizontal pointer drags into value
 * changes, and paints a gradient-filled track with a knob and a numeric label. Setting Value also
 * sets RoundedValue, which snaps to a multiple of five, and each raises its own event only when
 * its stored number changes. The knob bitmap and its half width are static, so all instances share
 * them; they are loaded lazily through NightBitmap. The constructor loads them before computing
 * the step width, and drawing then uses that step width to place the fill and the knob.
 */
using System;
using System.Drawing;
using lorriRo;

internal class SliderTrack : ControlBase {
    
    public ThemeBrush Highlight;
    
    private int minValue;
    
    private int maxValue;
    
    private int stepWidth;
    
    private static AlphaBitmap knobBitmap;
    
    /// <summary>
    /// Set only inside NightBitmap, so it stays zero until the knob bitmap has been loaded.
    /// </summary>
    private static int halfKnobWidth;
    
    private int roundedValue;
    
    private int currentValue;
    
    private int dragStartX;
    
    private int dragStartValue;
    
    private int knobX;
    
    private int trackX;
    
    public ThemedPen border = MapStyleCatalog.BlackPen2;
    
    public string unit = "";
    
    private static ThemeBrush pressedBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_VeryPale, iColors.Blue_DarkPale));
    
    private static iGradientColor trackGradient = new iGradientColor(StringTable.Lookup(116213), new iColor(iColors.Blue, iColors.Blue_Dark), 0.7f);
    
    public event System.Action<int> RoundedValueChanged;
    
    public event System.Action<int> ValueChanged;
    
    public int MinValue {
        get {
            return minValue;
        }
        private set {
            minValue = value;
        }
    }
    
    public int MaxValue {
        get {
            return maxValue;
        }
        private set {
            maxValue = value;
        }
    }
    
    public static AlphaBitmap NightBitmap {
        get {
            if (knobBitmap == null) {
                knobBitmap = new AlphaBitmap(Constants.ImagesDir + StringTable.Lookup(116108), Constants.ImagesDir + StringTable.Lookup(116126));
                knobBitmap.UsesNightModeBitmap = true;
                halfKnobWidth = knobBitmap.Width / 2;
            }
            return knobBitmap;
        }
    }
    
    public SliderTrack(Rectangle bounds, ThemeBrush background, ThemeBrush highlight, int min, int max, int initialValue) {
        MinValue = min;
        MaxValue = max;
        // Assigned before Initialize and before any handler can subscribe, so no event reaches
        // outside code here. An initial value of 0 matches the field default and returns early,
        // leaving RoundedValue at 0.
        Value = initialValue;
        if (knobBitmap == null) {
            knobBitmap = NightBitmap;
        }
        // Splits the usable width into 20 steps, each worth five value units in OnPointerMove; for
        // example, width 244 and knob width 40 give (244 - 4 - 40) / 20 = 10 pixels per step. This
        // needs halfKnobWidth, which is why NightBitmap is touched first.
        stepWidth = (bounds.Width - 4 - 2 * halfKnobWidth) / 20;
        Initialize("", null, bounds, background, null);
        Highlight = highlight;
        CapturesDrag = true;
    }
    
    public int RoundedValue {
        get {
            return roundedValue;
        }
        set {
            // Rounds to the nearest multiple of five, switching upward at a remainder of 3: 7
            // becomes 5, 8 becomes 10. Integer division truncates toward zero, so negative values
            // do not follow the same rule.
            value = (value + 2) / 5 * 5;
            if (value == roundedValue) {
                return;
            }
            roundedValue = value;
            if (RoundedValueChanged != null) {
                RoundedValueChanged(value);
            }
        }
    }
    
    public int Value {
        get {
            return currentValue;
        }
        set {
            if (value == currentValue) {
                return;
            }
            currentValue = value;
            RoundedValue = currentValue;
            if (ValueChanged != null) {
                ValueChanged(value);
            }
        }
    }
    
    protected override void OnPointerDown(int x, int y) {
        // The drag origin and starting value make each move relative to where the press began, not
        // to the control's left edge.
        dragStartX = x;
        dragStartValue = Value;
        base.OnPointerDown(x, y);
    }
    
    protected override void OnPointerMove(int x, int y) {
        base.OnPointerMove(x, y);
        // A pointer within 5 pixels of the left edge or past the right edge jumps straight to the
        // limit, bypassing the step arithmetic.
        if (x < Location.X + 5) {
            Value = MinValue;
            return;
        }
        if (x > Width + Location.X) {
            Value = MaxValue;
            return;
        }
        // With stepWidth 10, a 23-pixel drag gives 2.3 steps, and Math.Round(11.5) gives 12, which
        // is added to the starting value before clamping to the range.
        double steps = (double)(x - dragStartX) / stepWidth;
        int newValue = dragStartValue + (int)Math.Round(steps * 5d);
        newValue = MathUtil.Clamp(newValue, MinValue, MaxValue);
        Value = newValue;
    }
    
    protected override void Draw(Graphics g, Bitmap target, int offsetX, int offsetY) {
        DrawOffset = new Point(offsetX, offsetY);
        Rectangle rect = new Rectangle(Bounds.X + offsetX, Bounds.Y + offsetY, Bounds.Width, Bounds.Height);
        ThemeBrush background = IsPressed ? pressedBrush : BackgroundBrush;
        if (background != null) {
            g.FillRectangle((SolidBrush)background, rect);
        }
        border = null;
        if (Highlight != null && Value >= 0) {
            int top = Top + offsetY + 2;
            trackX = Left + offsetX + 4;
            // Value * 0.2 converts units back into steps: Value 50 with stepWidth 10 gives 100
            // pixels of fill.
            int fillWidth = (int)(stepWidth * (Value * 0.2));
            int trackHeight = 20;
            int trackOffset = 12;
            // The outline spans all 20 steps plus the knob, so the knob at full fill still lies
            // inside the two end lines.
            int trackWidth = stepWidth * 20 + knobBitmap.Width - 1;
            g.FillRectangle((SolidBrush)ColorPalette.Black, new Rectangle(trackX - 1, top + trackOffset, trackWidth, trackHeight));
            Rectangle fill = new Rectangle(trackX - 1, top + trackOffset + 1, fillWidth + 1, trackHeight - 2);
            ImageUtility.GradientFill(target, fill, (iColor)Highlight.ActiveBrush.Color, 0f, trackGradient);
            g.DrawLine((Pen)MapStyleCatalog.BlackPen3, trackX - 2, top, trackX - 2, top + 42);
            g.DrawLine((Pen)MapStyleCatalog.BlackPen3, trackX + trackWidth, top, trackX + trackWidth, top + 42);
            // The knob's left edge follows the end of the fill, so it moves with Value.
            knobX = Left + offsetX + fillWidth + 2;
            ImageUtility.DrawImage(knobBitmap, target, g, new Rectangle(knobX, top - 1, knobBitmap.Width, knobBitmap.Height));
            string label = RoundedValue.ToString() + unit;
            Size labelSize = FontScaling.Font14Bold.MeasureLine(label);
            // Centers the label in a 76-pixel span that starts 8 pixels right of the knob's left
            // edge.
            int labelX = (76 - labelSize.Width) / 2;
            BitmapFont.FontRenderer.DrawText(label, FontScaling.Font14Bold, target, iColors.Black, knobX + 8 + labelX, top + 9, 1f);
        }
        if (!string.IsNullOrEmpty(Text) && TextFont != null) {
            // Text layout is computed lazily, the first time text is drawn with empty bounds.
            if (TextBounds.Height == 0) {
                LayoutText();
            }
            Rectangle textRect = TextBounds;
            textRect.X += offsetX;
            textRect.Y += offsetY;
            BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, TextFont, target, (Color)TextColor, textRect, CenterText, TextScale);
        }
        base.Draw(g, target, offsetX, offsetY);
    }
}
