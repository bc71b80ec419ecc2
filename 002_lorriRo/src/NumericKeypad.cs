/*
 * Implements an on-screen keypad control that lays out rows of KeyButton children for the input
 * mode of the attached TextField, turns key presses into edits of its Text, and copies the result
 * back into that field. Pointer releases, hardware key codes, PressEnter and PressDelete all end
 * in HandleKey, which either runs a special-key branch (shift, case or symbol toggle, field
 * advance, sign, decimal) or inserts the character at the field's cursor. Setting CurrentEntry
 * resets shift and case state and calls ApplyLayout, which takes the key list from a static cache
 * keyed by mode and width. Row building uses static cursor fields shared by every instance, so
 * BuildKeys must set keyWidth and nextRowTop before a row builder runs. Redraws are batched
 * through RequestRedraw and NotifyHosts and flushed on the next tick, and a generation counter
 * lets delayed caret-blink callbacks drop out once a newer blink has been scheduled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using lorriRo;

internal partial class NumericKeypad : OutlinedLayer, Container2, FieldNotifier
{
    #region Enumerations

    /// <summary>Characters that stand for the special keys of the pad.</summary>
    public struct KeyCodes
    {
        /// <summary>
        /// Control characters below the space stand for the special keys, so they can sit inside
        /// row strings next to printable characters; AddRowCore and HandleKey compare each
        /// character against these fields, and AddRowCore turns any Fraction character into an
        /// empty key-wide gap.
        /// </summary>
        public static char None = '\0';
        public static char Enter = '\u0001';
        public static char Decimal = '\u0002';
        public static char CaseToggle = '\u0003';
        public static char SymbolToggle = '\u0005';
        public static char Backspace = '\u0006';
        public static char Select = '\u0007';
        public static char ShiftKey = '\u0008';
        public static char Exponent = '\t';
        public static char Radical = '\n';
        public static char Fraction = '\u000B';
        public static char Delete = '\u000C';
    }

    /// <summary>Indicates the current case mode of the pad.</summary>
    public enum CaseMode2 : int
    {
        /// <summary>
        /// CaseToggle flips Normal and Shifted, and any other value goes to Shifted; SymbolToggle
        /// turns Shifted into Locked and anything else into Shifted. While the mode is Shifted,
        /// ApplyLayout forces symbol rows on.
        /// </summary>
        Normal = 0,
        Shifted = 1,
        Locked = 2,
    }

    /// <summary>
    /// Raised by the Text setter after a new value has been sanitized and stored.
    /// </summary>
    public delegate void ChangedHandler();

    #endregion


    #region Private Fields

    /// <summary>
    /// Shared by all instances; OnKeyFocus sets both, with the hold time 100 ms past the current
    /// application time, and OnKeyBlur clears the key.
    /// </summary>
    public static KeyButton LastFocusedKey;
    public static lorriRo.Time KeyHoldUntil;

    /// <summary>
    /// OnKeyFocus clears this flag, and OnKeyUp dispatches the released key only while it is false.
    /// </summary>
    private bool keyHandled;
    /// <summary>
    /// The button under the pointer. HandleKey looks at its caption to choose between redrawing
    /// just the key and entry or redrawing the whole pad.
    /// </summary>
    private KeyButton pressedKey;
    private lorriRo.Controls.ShiftState shiftState;
    /// <summary>
    /// Counts HandleKey calls while shift is On. A shift press sets it to 1, the next key raises it
    /// to 2, and HandleKey then turns shift off, so a single tap shifts exactly one character.
    /// </summary>
    private int shiftedKeyCount;
    private TextField entry;
    public CaseMode2 CaseMode;
    public int Sequence;
    /// <summary>
    /// One buffer shared by every instance; Sanitize empties it before each rebuild.
    /// </summary>
    private static StringBuilder sanitizeBuffer;
    private bool active;
    /// <summary>
    /// Layout cursor shared by all instances: BuildKeys recomputes keyWidth and resets nextRowTop
    /// to topMargin, and each AddRowCore call moves nextRowTop down by KeyHeight.
    /// </summary>
    private static int keyWidth;
    private static int leftMargin;
    private static int topMargin;
    private static int nextRowTop;
    /// <summary>
    /// Maps mode text plus width to a built key list, so pads with the same mode and width share
    /// the same KeyButton objects; ApplyLayout reassigns their Host each time it rebuilds.
    /// </summary>
    public static Dictionary<string, List<KeyButton>> KeyCache;
    private static bool compactPortrait;
    private static lorriRo.AlphaBitmap enterImage;
    private static lorriRo.AlphaBitmap shiftOffImage;
    private static lorriRo.AlphaBitmap shiftOnImage;
    private static lorriRo.AlphaBitmap shiftLockedImage;
    /// <summary>
    /// Incremented by each BlinkCaret call. A DeferredRefresh carries the value it saw, and
    /// RefreshCaret ignores any callback whose value is no longer current.
    /// </summary>
    private int refreshGeneration;
    public bool IsEditable;
    public bool HasSelection;
    /// <summary>
    /// Set by BeginShift and EndShift and cleared by ResetShift or ClearPending; while it is set,
    /// OnKeyDown keeps characters upper case.
    /// </summary>
    private bool shiftHeld;
    /// <summary>
    /// Marks a full-pad redraw as queued. While it is set, RequestRedraw does not schedule again
    /// and NotifyHosts ignores partial requests; DrawContent and FlushRedraw clear it.
    /// </summary>
    private bool redrawPending;
    private bool repeating;
    private bool suspended;
    public KeyButton ActiveKey;

    private string text = "";
    /// <summary>
    /// Effectively unlimited until an entry with a positive MaxLength is attached.
    /// </summary>
    private int maxLength = 2147483647;
    public List<KeyButton> keys = new List<KeyButton>();
    /// <summary>
    /// Starts as NoneMode so the first ApplyLayout whose flags differ builds keys.
    /// </summary>
    public InputMode layout = InputMode.NoneMode;
    /// <summary>
    /// Only calls to ApplyLayout after the first set ItemCanvas.RenderBlocked.
    /// </summary>
    private bool firstLayout = true;
    /// <summary>
    /// When false, the Text setter forces the text to empty and HandleKey skips its edits, but it
    /// still raises Accepted, Negated and CharacterEntered.
    /// </summary>
    public bool AllowEdit = true;
    /// <summary>
    /// When false, ApplyLayout returns after locking the canvas and neither rebuilds keys nor
    /// refreshes key states.
    /// </summary>
    private bool layoutEnabled = true;
    /// <summary>
    /// Time of the last shift press, used to spot a double tap; Zero restarts that check.
    /// </summary>
    private lorriRo.Time lastShiftTap = lorriRo.Time.Zero;
    private bool caretVisible = true;
    /// <summary>
    /// Controls queued by NotifyHosts for a partial redraw; FlushRedraw passes them to Host on the
    /// next tick.
    /// </summary>
    private List<ControlBase> pendingRedraw = new List<ControlBase>();

    #endregion


    #region Event Delegates

    public event ChangedHandler Changed;

    /// <summary>
    /// Raised on the Enter key code whether or not editing is allowed.
    /// </summary>
    public event Action<NumericKeypad> Accepted;

    /// <summary>
    /// Raised after a '+' or '-' press in a numeric-only layout.
    /// </summary>
    public event Action<NumericKeypad> Negated;

    /// <summary>
    /// Raised for the decimal key and for each ordinary character, even when AllowEdit prevented
    /// the insert.
    /// </summary>
    public event Action<NumericKeypad, char> CharacterEntered;

    /// <summary>
    /// Raised when the Backspace key code finds no next field to move to.
    /// </summary>
    public event Action<NumericKeypad> ItemSelected;

    /// <summary>
    /// Raised after every change of CurrentEntry, including a change to null.
    /// </summary>
    public event Action<NumericKeypad> EntryChanged;

    #endregion


    #region Constructors

    /// <summary>
    /// Runs once before first use. It reads the layout constants a single time, so the margins
    /// reflect the mode at that moment, and it loads the four key images with magenta as the
    /// transparent colour.
    /// </summary>
    static NumericKeypad()
    {
        sanitizeBuffer = new StringBuilder();
        keyWidth = 54;
        // The non-compact landscape layout gets a 1-pixel left margin; every other layout gets 3.
        leftMargin = (!lorriRo.Constants.IsCompactLayout && lorriRo.Constants.IsLandscapeMode) ? 1 : 3;
        topMargin = 5;
        KeyCache = new Dictionary<string, List<KeyButton>>();
        compactPortrait = lorriRo.Constants.IsCompactLayout && lorriRo.Constants.IsPortraitMode;

        enterImage = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(118632));
        enterImage.UsesTransparentColor = true;
        enterImage.TransparentColor = lorriRo.iColors.Magenta;
        shiftOffImage = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(118649));
        shiftOffImage.UsesTransparentColor = true;
        shiftOffImage.TransparentColor = lorriRo.iColors.Magenta;
        shiftLockedImage = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(118548));
        shiftLockedImage.UsesTransparentColor = true;
        shiftLockedImage.TransparentColor = lorriRo.iColors.Magenta;
        shiftOnImage = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(118598));
        shiftOnImage.UsesTransparentColor = true;
        shiftOnImage.TransparentColor = lorriRo.iColors.Magenta;
    }

    /// <summary>
    /// Private so instances come from Create, which fixes the height from the row count.
    /// </summary>
    private NumericKeypad(Rectangle bounds, ThemeBrush brush) : base(bounds, brush)
    {
        this.CapturesInput = true;
    }

    /// <summary>
    /// Although named for width, the value returned is the pad height: 2 plus one KeyHeight and one
    /// spacing pixel per row. For example, with KeyHeight 69 and 4 rows it gives 2 + 4 * 70 = 282.
    /// </summary>
    public static int GetKeyWidth(int rows)
    {
        return 2 + rows * (KeyHeight + 1);
    }

    public static NumericKeypad CreateWithDefaultColors(Rectangle bounds, int rows)
    {
        return Create(bounds, rows, lorriRo.iColors.UI.DefaultBrushStyle);
    }

    /// <summary>
    /// Keeps the caller's position and width but replaces the height with the one computed for the
    /// given row count.
    /// </summary>
    public static NumericKeypad Create(Rectangle bounds, int rows, ThemeBrush brush)
    {
        int height = GetKeyWidth(rows);
        bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, height);
        return new NumericKeypad(bounds, brush);
    }

    #endregion


    #region Properties

    /// <summary>
    /// Reads the Host's flag, so it needs Host to be set.
    /// </summary>
    public bool IsDisposed
    {
        get { return this.Host.IsDisposed; }
    }

    /// <summary>
    /// True when the current layout is numeric-only; GetLayoutBuilder and HandleKey use it to
    /// choose numeric handling.
    /// </summary>
    public bool AllowsDecimal
    {
        get { return this.layout.IsNumericOnly; }
    }

    /// <summary>
    /// These three properties report the layout's negative-sign, decimal-point and octal flags.
    /// </summary>
    public bool ShowsLabels
    {
        get { return this.layout.AllowNegativeSign; }
    }

    public bool ShowsWide
    {
        get { return this.layout.AllowDecimalPoint; }
    }

    public bool ShowsSymbols
    {
        get { return this.layout.IsOctalOnly; }
    }

    /// <summary>
    /// True only when an entry is attached and its ShowBorder flag is set. Shift handling, key
    /// casing and the shift key's visibility all depend on this.
    /// </summary>
    public bool HasEntry
    {
        get
        {
            if (this.entry == null)
            {
                return false;
            }
            return this.entry.ShowBorder;
        }
    }

    public int MaxLength
    {
        get { return this.maxLength; }
        set { this.maxLength = value; }
    }

    public string Text
    {
        get { return this.text; }
        // An identical value returns before sanitizing or raising Changed. Otherwise the sanitized
        // text is stored, copied into the entry unless the entry already matches or is locked, and
        // Changed fires. The comparison uses the raw value, so text that only differs in stripped
        // characters still raises Changed.
        set
        {
            if (!this.AllowEdit)
            {
                this.text = "";
                return;
            }
            if (value == this.text)
            {
                return;
            }
            this.text = this.Sanitize(value);
            if (this.CurrentEntry != null && this.CurrentEntry.Text != this.text && !this.CurrentEntry.IsLocked)
            {
                this.CurrentEntry.Text = this.text;
            }
            if (this.Changed != null)
            {
                this.Changed();
            }
        }
    }

    public TextField CurrentEntry
    {
        get { return this.entry; }
        // Order matters here. The old caret is hidden first, and when detaching to null the text
        // is cleared while the old entry is still attached, so the old field is emptied too unless
        // it is locked. A new entry restarts the blink, loads its own sanitized text, adopts its
        // MaxLength only if positive, resets case and shift, and applies its decoration's layout.
        set
        {
            if (this.entry == value)
            {
                return;
            }
            if (this.entry != null)
            {
                this.entry.SetCaretState(false);
                if (value == null)
                {
                    this.Text = "";
                }
            }
            this.entry = value;
            if (this.entry != null)
            {
                this.BlinkCaret(false);
                this.entry.RequiresRedraw = true;
                this.entry.SetCaretState(true);
                // The entry is already assigned at this point, so Sanitize and the Text setter use
                // the new entry's mode. If stripping changed the text, the setter writes the
                // cleaned text back into the field.
                this.Text = this.Sanitize(this.entry.Text);
                if (this.entry.MaxLength > 0)
                {
                    this.MaxLength = this.entry.MaxLength;
                }
                this.CaseMode = CaseMode2.Normal;
                if (this.shiftState != lorriRo.Controls.ShiftState.Off)
                {
                    this.shiftState = lorriRo.Controls.ShiftState.Off;
                }
                this.ApplyLayout(this.entry.Decoration);
            }
            if (this.EntryChanged != null)
            {
                this.EntryChanged(this);
            }
        }
    }

    public bool Active
    {
        get { return this.active; }
        set { this.active = value; }
    }

    /// <summary>
    /// Compact layouts use 52 in portrait and 46 otherwise; layouts that are not portrait or not
    /// high-density use 69. High-density portrait starts at 85 and is adjusted when ExtraHeight is
    /// negative: -70 gives 85 - (70 - 20) / 5 = 75, while -10 gives 85 - (-10 / 5) = 87 because the
    /// division truncates toward zero.
    /// </summary>
    public static int KeyHeight
    {
        get
        {
            if (lorriRo.Constants.IsCompactLayout)
            {
                return lorriRo.Constants.IsPortraitMode ? 52 : 46;
            }
            if (!lorriRo.Constants.IsPortraitMode || !FontScaling.isHighDensity)
            {
                return 69;
            }
            int height = 85;
            if (lorriRo.Constants.ExtraHeight < 0)
            {
                height -= (-lorriRo.Constants.ExtraHeight - 20) / 5;
            }
            return height;
        }
    }

    public bool KeypadShown { get; set; }

    /// <summary>
    /// Stored on the Host, not on this pad; it reads false and ignores writes while there is no
    /// Host.
    /// </summary>
    public bool IsVisibleOnHost
    {
        get
        {
            if (this.Host == null)
            {
                return false;
            }
            return this.Host.KeypadShown;
        }
        set
        {
            if (this.Host != null)
            {
                this.Host.KeypadShown = value;
            }
        }
    }

    public bool Repeating
    {
        get { return this.repeating; }
        set { this.repeating = value; }
    }

    public bool Suspended
    {
        get { return this.suspended; }
        set { this.suspended = value; }
    }

    #endregion


    #region Public Methods

    /// <summary>
    /// The flag is cleared before drawing, so a RequestRedraw made during or after this draw
    /// schedules a new pass.
    /// </summary>
    protected override void DrawContent(Graphics graphics, Bitmap bitmap, int x, int y)
    {
        this.redrawPending = false;
        base.DrawContent(graphics, bitmap, x, y);
    }

    public void Reset()
    {
    }

    /// <summary>
    /// Chains each field's NextField to the following argument and stops at the first null. For (a,
    /// b, c) this gives a to b and b to c, and c's link is left unchanged; at least one argument is
    /// required because element 0 is always read.
    /// </summary>
    public void LinkEntries(params TextField[] entries)
    {
        TextField previous = entries[0];
        for (int i = 1; i < entries.Length; i++)
        {
            if (previous == null)
            {
                return;
            }
            TextField next = entries[i];
            previous.NextField = next;
            previous = next;
        }
    }

    /// <summary>
    /// Rebuilds the layout for the current entry, which is how case and symbol toggles take effect.
    /// </summary>
    public void RefreshEntry()
    {
        if (this.entry != null)
        {
            this.ApplyLayout(this.entry.Decoration);
        }
    }

    /// <summary>
    /// Any layout that is not numeric-only locks an ItemCanvas host, even when layoutEnabled is
    /// off. Keys are rebuilt only when the flags differ from the current layout, and layout is
    /// assigned before BuildKeys because GetLayoutBuilder reads AllowsDecimal from it. Key states
    /// are refreshed on every call that gets past the layoutEnabled check.
    /// </summary>
    public void ApplyLayout(InputMode mode)
    {
        if (!mode.IsNumericOnly)
        {
            ItemCanvas canvas = this.Host as ItemCanvas;
            if (canvas != null)
            {
                canvas.IsLocked = true;
            }
        }
        if (!this.layoutEnabled)
        {
            return;
        }
        if (this.CaseMode == CaseMode2.Shifted)
        {
            mode.AllowSymbols = true;
            mode.AllowExtraSymbols = false;
        }
        if (mode.Flags != this.layout.Flags)
        {
            this.layout = mode;
            this.BuildKeys(mode);
            if (this.Children == null)
            {
                this.Children = new List<ControlBase>(this.keys.Count);
            }
            else
            {
                this.Children.Clear();
            }
            foreach (KeyButton key in this.keys)
            {
                key.Host = this;
                this.Children.Add(key);
            }
        }
        if (!this.firstLayout)
        {
            ItemCanvas.RenderBlocked = true;
        }
        this.firstLayout = false;
        this.UpdateKeyStates();
    }

    /// <summary>
    /// Removes the character just after the cursor. For "1234" with cursor 1, position becomes 2
    /// and the result is "1" + "34" = "134". A cursor of -1 or at the end leaves the text
    /// unchanged, and an emptied text sets the cursor to -1. CurrentEntry must be set when the text
    /// is not empty.
    /// </summary>
    public string DeleteAtCursor(string value)
    {
        if (value.Length > 0)
        {
            int position = this.CurrentEntry.CursorPosition + 1;
            if (position > 0 && position <= value.Length)
            {
                value = value.Substring(0, position - 1) + value.Substring(position);
                if (value.Length == 0)
                {
                    this.CurrentEntry.CursorPosition = -1;
                }
            }
        }
        return value;
    }

    /// <summary>
    /// A cursor of 0 changes nothing. A cursor inside the text removes the character before it and
    /// moves the cursor left: "1234" with cursor 2 becomes "134" with cursor 1. A negative or
    /// end-of-text cursor drops the last character, and an emptied text sets the cursor to -1.
    /// </summary>
    public string BackspaceText(string value)
    {
        if (value.Length > 0)
        {
            int position = this.CurrentEntry.CursorPosition;
            if (position == 0)
            {
                return value;
            }
            if (position > 0 && position < value.Length)
            {
                value = value.Substring(0, position - 1) + value.Substring(position);
                if (this.CurrentEntry.CursorPosition > 0)
                {
                    this.CurrentEntry.CursorPosition--;
                }
            }
            else
            {
                value = value.Substring(0, value.Length - 1);
                if (value.Length == 0)
                {
                    this.CurrentEntry.CursorPosition = -1;
                }
            }
        }
        return value;
    }

    /// <summary>
    /// If the text starts with the table string, one leading character is removed; otherwise the
    /// table string is prepended. Repeated calls therefore alternate between the two forms.
    /// </summary>
    public string ToggleSign(string value)
    {
        if (value.StartsWith(StringTable.Lookup(46263)))
        {
            value = value.Substring(1);
        }
        else
        {
            value = StringTable.Lookup(46263) + value;
        }
        return value;
    }

    /// <summary>
    /// At or past MaxLength the call beeps and returns without inserting, first trimming any
    /// excess: with MaxLength 3, "12345" becomes "123". A cursor inside the text inserts there and
    /// advances the cursor; a negative or end cursor appends and leaves the cursor alone.
    /// </summary>
    public string InsertChar(string value, char ch)
    {
        if (value.Length >= this.MaxLength)
        {
            if (value.Length > this.MaxLength)
            {
                value = value.Substring(0, this.MaxLength);
            }
            lorriRo.Platform.Instance.Beep();
            return value;
        }
        int position = this.CurrentEntry.CursorPosition;
        if (position >= 0 && position < value.Length)
        {
            value = value.Substring(0, position) + ch.ToString() + value.Substring(position);
            this.CurrentEntry.SetCursorClamped(position + 1, value);
        }
        else
        {
            value += ch.ToString();
        }
        return value;
    }

    public void ResetShift()
    {
        this.shiftHeld = false;
        this.lastShiftTap = lorriRo.Time.Zero;
        this.shiftState = lorriRo.Controls.ShiftState.Off;
        this.UpdateKeyStates();
    }

    /// <summary>
    /// Clearing lastShiftTap first means this press is measured against time zero rather than an
    /// earlier tap. Shift is only switched on through HandleKey when it is currently Off.
    /// </summary>
    public void BeginShift()
    {
        if (!this.HasEntry)
        {
            return;
        }
        this.shiftHeld = true;
        this.lastShiftTap = lorriRo.Time.Zero;
        if (this.shiftState == lorriRo.Controls.ShiftState.Off)
        {
            this.HandleKey(KeyCodes.ShiftKey);
        }
    }

    /// <summary>
    /// Without a preceding BeginShift, this toggles between Locked and Off and marks shift as held.
    /// After BeginShift it only refreshes the keys; the held flag stays set until ResetShift or
    /// ClearPending.
    /// </summary>
    public void EndShift()
    {
        if (!this.HasEntry)
        {
            return;
        }
        if (!this.shiftHeld)
        {
            this.shiftHeld = true;
            if (this.shiftState != lorriRo.Controls.ShiftState.Locked)
            {
                this.SetShiftState(lorriRo.Controls.ShiftState.Locked);
            }
            else
            {
                this.SetShiftState(lorriRo.Controls.ShiftState.Off);
            }
        }
        this.UpdateKeyStates();
    }

    public void ClearPending()
    {
        this.shiftHeld = false;
    }

    public void PressEnter()
    {
        this.HandleKey(KeyCodes.Enter);
    }

    public void PressDelete()
    {
        this.HandleKey(KeyCodes.Delete);
    }

    /// <summary>
    /// The code is narrowed to a char and lower-cased unless there is no bordered entry, shift is
    /// held, or the shift state is not Off. For example, code 65 with shift Off and an entry
    /// becomes 'a'. Codes 13 and 9 are remapped to the Backspace and Select key codes before
    /// dispatch.
    /// </summary>
    public void OnKeyDown(int keyCode, bool repeated)
    {
        char ch = (char)(ushort)keyCode;
        bool upper = !this.HasEntry || this.shiftHeld || this.shiftState != lorriRo.Controls.ShiftState.Off;
        char key = upper ? ch : char.ToLower(ch);
        if (keyCode == 13)
        {
            key = KeyCodes.Backspace;
        }
        else if (keyCode == 9)
        {
            key = KeyCodes.Select;
        }
        this.HandleKey(key);
    }

    /// <summary>
    /// Calls are ignored while a full redraw or an earlier batch is waiting, so one batch is
    /// collected per tick. FlushRedraw is scheduled only when a Host exists.
    /// </summary>
    public void NotifyHosts(params ControlBase[] controls)
    {
        if (this.redrawPending || this.pendingRedraw.Count > 0)
        {
            return;
        }
        foreach (ControlBase control in controls)
        {
            if (control != null)
            {
                this.pendingRedraw.Add(control);
            }
        }
        if (this.Host != null)
        {
            lorriRo.Platform.Instance.ExecuteOnNextTick(StringTable.Lookup(118323), new Action(this.FlushRedraw));
        }
    }

    public void RequestRedraw()
    {
        if (this.redrawPending)
        {
            return;
        }
        this.redrawPending = true;
        if (this.Host != null)
        {
            lorriRo.Platform.Instance.ExecuteOnNextTick(StringTable.Lookup(118323), new Action(this.FlushRedraw));
        }
    }

    /// <summary>
    /// Marks the touched key as not yet handled, so the matching OnKeyUp will dispatch it.
    /// </summary>
    public void OnKeyFocus(ControlBase control, int x, int y)
    {
        this.keyHandled = false;
        this.pressedKey = control as KeyButton;
        LastFocusedKey = this.pressedKey;
        KeyHoldUntil = lorriRo.Time.ApplicationTime + lorriRo.Time.FromMilliseconds(100L);
    }

    public void OnKeyBlur(ControlBase control, int x, int y)
    {
        if (this.pressedKey == control)
        {
            this.pressedKey = null;
        }
        LastFocusedKey = null;
    }

    public void OnKeyDrag(ControlBase control, int x, int y)
    {
    }

    /// <summary>
    /// The released key is dispatched unless already handled. It stays as pressedKey only while
    /// held, and a held key gets a partial redraw of itself and the entry.
    /// </summary>
    public void OnKeyUp(ControlBase control, int x, int y)
    {
        KeyButton key = control as KeyButton;
        this.pressedKey = key;
        if (key == null)
        {
            return;
        }
        if (!this.keyHandled)
        {
            this.HandlePressedKey();
        }
        if (this.pressedKey == key && !key.IsHeld)
        {
            this.pressedKey = null;
        }
        if (key.IsHeld)
        {
            this.NotifyHosts(new ControlBase[] { key, this.entry });
        }
    }

    /// <summary>
    /// Letters show upper case when there is no bordered entry, shift is not Off, or a
    /// right-aligned entry is empty. The shift key is shown only with a bordered entry, and its
    /// image follows the shift state. The two toggle captions follow CaseMode. The key carrying the
    /// Backspace code becomes ActiveKey, takes the entry's prompt as its caption when there is one,
    /// and is highlighted. A full redraw is requested only when a shift image actually changed.
    /// </summary>
    public void UpdateKeyStates()
    {
        bool imageChanged = false;
        bool upper = this.HasEntry ? this.shiftState != lorriRo.Controls.ShiftState.Off : true;
        if (this.entry != null && this.entry.IsRightAligned && this.Text.Length == 0)
        {
            upper = true;
        }
        foreach (KeyButton key in this.keys)
        {
            if (key.IsLetter)
            {
                key.Caption = upper ? key.Label : key.LowerLabel;
            }
            else if (key.KeyChar == KeyCodes.ShiftKey)
            {
                if (this.HasEntry)
                {
                    key.Visible = true;
                    lorriRo.AlphaBitmap image = this.GetShiftImage(key);
                    if (image != key.Image)
                    {
                        imageChanged = true;
                        key.Image = image;
                    }
                }
                else
                {
                    key.Visible = false;
                }
            }
            else if (key.KeyChar == KeyCodes.CaseToggle)
            {
                key.Caption = this.CaseMode != CaseMode2.Normal ? StringTable.Lookup(32350) : StringTable.Lookup(118747);
            }
            else if (key.KeyChar == KeyCodes.SymbolToggle)
            {
                key.Caption = this.CaseMode == CaseMode2.Shifted ? StringTable.Lookup(118305) : StringTable.Lookup(118622);
            }
            else if (key.KeyChar == KeyCodes.Backspace)
            {
                this.ActiveKey = key;
                if (this.entry != null && !string.IsNullOrEmpty(this.entry.Prompt))
                {
                    key.Caption = this.entry.Prompt;
                }
                this.ActiveKey.Highlighted = true;
            }
        }
        if (imageChanged)
        {
            this.RequestRedraw();
        }
    }

    #endregion


    #region Private Methods

    /// <summary>
    /// Checked in order: numeric-only, normal, email, then phone. The first check reads the stored
    /// layout, not the mode argument. Returning null leaves the key list empty.
    /// </summary>
    private Action<InputMode, List<KeyButton>> GetLayoutBuilder(InputMode mode)
    {
        if (this.AllowsDecimal)
        {
            return new Action<InputMode, List<KeyButton>>(BuildNumericKeys);
        }
        if (mode.IsNormal)
        {
            return new Action<InputMode, List<KeyButton>>(BuildNormalKeys);
        }
        if (mode.IsEmail)
        {
            return new Action<InputMode, List<KeyButton>>(BuildEmailKeys);
        }
        if (mode.IsPhoneNumber)
        {
            return new Action<InputMode, List<KeyButton>>(BuildPhoneKeys);
        }
        return null;
    }

    /// <summary>
    /// Allows characters 33 to 127, or 32 to 127 when the entry's mode is unrestricted, and falls
    /// back to NormalMode when there is no entry. The first pass only detects bad characters, so
    /// clean input comes back as the same instance. Otherwise a warning is logged and the text is
    /// rebuilt without them, for example "a\tb" becomes "ab". Null is returned unchanged.
    /// </summary>
    private string Sanitize(string value)
    {
        if (value == null)
        {
            return value;
        }
        InputMode mode = this.CurrentEntry == null ? InputMode.NormalMode : this.CurrentEntry.Decoration;
        int minChar = mode.IsUnrestricted ? 32 : 33;
        char maxChar = '\u007F';
        bool invalid = false;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            invalid |= ch > maxChar || ch < minChar;
        }
        if (!invalid)
        {
            return value;
        }
        lorriRo.Log.WarnLimited(StringTable.Lookup(117974), new object[] { this, value, value.Length });
        sanitizeBuffer.Length = 0;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (ch > maxChar || ch < minChar)
            {
                continue;
            }
            sanitizeBuffer.Append(ch);
        }
        return sanitizeBuffer.ToString();
    }

    /// <summary>
    /// On a cache hit this.keys becomes the shared list and the width fields are not recomputed. On
    /// a miss the new list is cached before it is filled. Numeric layouts use three columns and
    /// others ten: width 170 gives (170 - 8) / 3 = 54, and width 480 gives (480 - 2) / 10 = 47.8,
    /// which rounds to 48.
    /// </summary>
    private List<KeyButton> BuildKeys(InputMode mode)
    {
        string cacheKey = mode.ToString() + StringTable.Lookup(54255) + this.Width.ToString();
        if (KeyCache.TryGetValue(cacheKey, out this.keys))
        {
            return this.keys;
        }
        this.keys = new List<KeyButton>();
        KeyCache.Add(cacheKey, this.keys);
        if (mode.IsNumericOnly)
        {
            keyWidth = Convert.ToInt32((this.Width - 8) / 3d);
        }
        else
        {
            keyWidth = Convert.ToInt32((this.Width - 2) / 10d);
        }
        nextRowTop = topMargin;
        Action<InputMode, List<KeyButton>> builder = this.GetLayoutBuilder(mode);
        if (builder != null)
        {
            builder(mode, this.keys);
        }
        return this.keys;
    }

    /// <summary>
    /// A top Enter row appears when negative, decimal or done is allowed and the layout is not
    /// octal. The else-if branch can therefore only run for octal with done, adding an empty row
    /// that just moves the row cursor down. Octal stops after three rows. Otherwise three digit
    /// rows follow, then a bottom row that depends on the top-row and sign flags. For example, done
    /// alone adds a table row ending in the Backspace code.
    /// </summary>
    private static void BuildNumericKeys(InputMode mode, List<KeyButton> keys)
    {
        bool negative = mode.AllowNegativeSign;
        bool decimalPoint = mode.AllowDecimalPoint;
        bool doneKey = (mode.Flags & InputMode.ModeFlags.ShowDoneKey) == InputMode.ModeFlags.ShowDoneKey;
        bool octal = mode.IsOctalOnly;
        bool topRow = (negative | decimalPoint | doneKey) && !octal;
        if (topRow)
        {
            AddRow(mode, keys, 0.998, KeyCodes.Enter.ToString());
        }
        else if (doneKey)
        {
            AddRow(mode, keys, 0d, "");
        }
        if (octal)
        {
            AddRow(mode, keys, 0d, StringTable.Lookup(118614));
            AddRow(mode, keys, 0d, StringTable.Lookup(118618));
            AddRow(mode, keys, 0d, string.Concat(StringTable.Lookup(100249), KeyCodes.Enter.ToString()));
            return;
        }
        AddRow(mode, keys, 0d, StringTable.Lookup(118622));
        AddRow(mode, keys, 0d, StringTable.Lookup(118694));
        AddRow(mode, keys, 0d, StringTable.Lookup(118690));
        if (topRow)
        {
            if (!negative & doneKey)
            {
                AddRow(mode, keys, 0d, string.Concat(StringTable.Lookup(118698), KeyCodes.Backspace.ToString()));
                return;
            }
            AddRow(mode, keys, 0d, StringTable.Lookup(118701));
            return;
        }
        AddRow(mode, keys, 0d, string.Concat(KeyCodes.Fraction.ToString(), StringTable.Lookup(7825), KeyCodes.Enter.ToString()));
    }

    /// <summary>
    /// The body rows are symbols or letters depending on AllowSymbols, and the bottom row puts the
    /// case toggle and Backspace code around a mode-specific table string.
    /// </summary>
    private static void BuildEmailKeys(InputMode mode, List<KeyButton> keys)
    {
        if (mode.AllowSymbols)
        {
            BuildSymbolRows(mode, keys);
        }
        else
        {
            BuildLetterRows(mode, keys);
        }
        AddRow(mode, keys, 0d, string.Concat(KeyCodes.CaseToggle.ToString(), StringTable.Lookup(118705), KeyCodes.Backspace.ToString()));
    }

    private static void BuildPhoneKeys(InputMode mode, List<KeyButton> keys)
    {
        if (mode.AllowSymbols)
        {
            BuildSymbolRows(mode, keys);
        }
        else
        {
            BuildLetterRows(mode, keys);
        }
        AddRow(mode, keys, 0d, string.Concat(KeyCodes.CaseToggle.ToString(), StringTable.Lookup(118709), KeyCodes.Backspace.ToString()));
    }

    private static void BuildSymbolRows(InputMode mode, List<KeyButton> keys)
    {
        BuildSymbolKeys(mode, keys);
    }

    private static void BuildNormalKeys(InputMode mode, List<KeyButton> keys)
    {
        if (mode.AllowSymbols)
        {
            BuildSymbolKeys(mode, keys);
        }
        else
        {
            BuildLetterRows(mode, keys);
        }
        AddRow(mode, keys, 0d, string.Concat(KeyCodes.CaseToggle.ToString(), StringTable.Lookup(118705), KeyCodes.Backspace.ToString()));
    }

    /// <summary>
    /// The third row is indented by half a key width. The last row is framed by the Shift and Enter
    /// codes.
    /// </summary>
    private static void BuildLetterRows(InputMode mode, List<KeyButton> keys)
    {
        AddRow(mode, keys, 0d, StringTable.Lookup(118713));
        AddRow(mode, keys, 0d, StringTable.Lookup(118678));
        AddRow(mode, keys, 0.5, StringTable.Lookup(118660));
        AddRow(mode, keys, 0d, string.Concat(KeyCodes.ShiftKey.ToString(), StringTable.Lookup(118670), KeyCodes.Enter.ToString()));
    }

    /// <summary>
    /// The last two symbol rows are indented by two key widths.
    /// </summary>
    private static void BuildSymbolKeys(InputMode mode, List<KeyButton> keys)
    {
        AddRow(mode, keys, 0d, StringTable.Lookup(118753));
        AddRow(mode, keys, 0d, StringTable.Lookup(118764));
        AddRow(mode, keys, 2d, StringTable.Lookup(118775));
        AddRow(mode, keys, 2d, string.Concat(StringTable.Lookup(118782), KeyCodes.Enter.ToString()));
    }

    private static void AddRow(InputMode mode, List<KeyButton> keys, double indent, string row)
    {
        AddRowCore(mode, keys, indent, row, true);
    }

    /// <summary>
    /// Rows start at leftMargin plus indent key widths: keyWidth 48 and indent 0.5 give 3 + 24 =
    /// 27. Skipped characters still advance x by one key width, leaving a gap. Each key's bounds
    /// are widthFactor * keyWidth - 3 wide, so a space key at width 48 is 4 * 48 - 3 = 189, and the
    /// next key starts 3 past this key's Right.
    /// </summary>
    private static void AddRowCore(InputMode mode, List<KeyButton> keys, double indent, string row, bool advanceRow)
    {
        int x = leftMargin + (int)(indent * keyWidth);
        int height = KeyHeight;
        for (int i = 0; i < row.Length; i++)
        {
            char ch = row[i];
            bool repeatable = true;
            bool skip = ch == KeyCodes.Fraction;
            if (mode.IsNumericOnly)
            {
                // Numeric layouts hide '+' without negative support and '.' without decimal
                // support.
                skip |= (ch == '+' && !mode.AllowNegativeSign) || (ch == '.' && !mode.AllowDecimalPoint);
            }
            if (skip)
            {
                x += keyWidth;
                continue;
            }
            KeyButton key = new KeyButton(x, nextRowTop, keyWidth - 3, height - 4);
            key.KeyChar = ch;
            Rectangle bounds = new Rectangle(x, nextRowTop, keyWidth - 3, height - 3);
            float widthFactor = 1f;
            if (ch == ' ')
            {
                widthFactor = 4f;
                key.Caption = StringTable.Lookup(118725);
            }
            else if (ch == KeyCodes.Enter)
            {
                key.Image = enterImage;
                if (!mode.IsNumericOnly)
                {
                    widthFactor = 2f;
                }
                key.Caption = StringTable.Lookup(48331);
            }
            else if (ch == KeyCodes.Decimal)
            {
                widthFactor = 2f;
                key.Caption = StringTable.Lookup(118731);
            }
            else if (mode.IsNumericOnly && ch == '+')
            {
                key.Caption = StringTable.Lookup(118736);
                // The sign key in numeric layouts does not auto-repeat.
                repeatable = false;
            }
            else if (ch == KeyCodes.ShiftKey)
            {
                key.Caption = StringTable.Lookup(117943);
                key.Image = shiftOffImage;
                key.KeyChar = KeyCodes.ShiftKey;
            }
            else if (ch == KeyCodes.Backspace)
            {
                if (!mode.IsNumericOnly)
                {
                    widthFactor = 2.25f;
                }
                key.Caption = StringTable.Lookup(118740);
            }
            else if (ch == KeyCodes.CaseToggle)
            {
                widthFactor = 1.75f;
                key.Caption = StringTable.Lookup(118747);
            }
            else if (ch == KeyCodes.SymbolToggle)
            {
                widthFactor = 1.75f;
                key.Caption = StringTable.Lookup(118305);
            }
            else if (ch == KeyCodes.Exponent)
            {
                widthFactor = 2f;
                key.Caption = StringTable.Lookup(118309);
            }
            else if (ch == KeyCodes.Radical)
            {
                widthFactor = 2f;
                key.Caption = StringTable.Lookup(118314);
            }
            else
            {
                // Label comes from the KeyChar setter, so ordinary keys show their own character.
                key.Caption = key.Label;
            }
            bounds.Width = -3 + (int)(widthFactor * keyWidth);
            if (repeatable)
            {
                ConfigureRepeat(key);
            }
            key.Bounds = bounds;
            keys.Add(key);
            x = key.Right + 3;
        }
        if (advanceRow)
        {
            nextRowTop += KeyHeight;
        }
    }

    /// <summary>
    /// Every key gets the same timing: a 500 ms first delay, a 300 ms interval, acceleration after
    /// 300 ms, and a 100 ms floor. Repeat is switched on only for keys other than Backspace and
    /// Select.
    /// </summary>
    private static void ConfigureRepeat(KeyButton key)
    {
        if (key.KeyChar != KeyCodes.Backspace && key.KeyChar != KeyCodes.Select)
        {
            key.RepeatEnabled = true;
        }
        key.RepeatDelay = 500;
        key.RepeatInterval = 300;
        key.RepeatAccelerationDelay = 300;
        key.MinRepeatInterval = 100;
    }

    /// <summary>
    /// Stale generations and missing, disposed or hidden hosts end the blink loop. Otherwise it
    /// flips the caret, which schedules the next tick through BlinkCaret, so the caret keeps
    /// toggling every 500 ms while the host is visible.
    /// </summary>
    private void RefreshCaret(int generation)
    {
        if (generation != this.refreshGeneration)
        {
            return;
        }
        if (this.Host == null || this.Host.IsDisposed)
        {
            return;
        }
        if (!this.Host.Visible)
        {
            return;
        }
        this.BlinkCaret(!this.caretVisible);
        if (this.CurrentEntry != null)
        {
            this.Host.NotifyHosts(new ControlBase[] { this.CurrentEntry });
        }
    }

    /// <summary>
    /// The gamma flag is a static on the shared renderer, so it affects all text drawn after it is
    /// set. Raising the generation turns every earlier scheduled refresh into a no-op before the
    /// new one is queued.
    /// </summary>
    private void BlinkCaret(bool visible)
    {
        DeferredRefresh refresh = new DeferredRefresh();
        refresh.Owner = this;
        BitmapFont.FontRenderer.UseGammaCorrection = !visible;
        this.caretVisible = visible;
        this.refreshGeneration = this.refreshGeneration + 1;
        refresh.Generation = this.refreshGeneration;
        lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMilliseconds(500L), new Action(refresh.Run));
    }

    /// <summary>
    /// Letter keys carry upper-case codes and are lowered only when a bordered entry is attached
    /// and shift is Off. Requires pressedKey to be set.
    /// </summary>
    private void HandlePressedKey()
    {
        char ch = this.pressedKey.KeyChar;
        if (this.HasEntry && this.shiftState == lorriRo.Controls.ShiftState.Off && ch >= 'A' && ch <= 'Z')
        {
            ch = char.ToLower(ch);
        }
        this.HandleKey(ch);
    }

    /// <summary>
    /// Does not refresh the keys; callers call UpdateKeyStates when the visuals must change.
    /// </summary>
    private void SetShiftState(lorriRo.Controls.ShiftState state)
    {
        this.shiftState = state;
    }

    /// <summary>
    /// Every key restarts the caret blink, so the next toggle comes a full 500 ms later. While
    /// shift is On the count rises before dispatch, which is how the one-shot shift is measured.
    /// </summary>
    private void HandleKey(char ch)
    {
        if (this.entry != null)
        {
            this.BlinkCaret(false);
        }
        if (this.shiftState == lorriRo.Controls.ShiftState.On)
        {
            this.shiftedKeyCount++;
        }
        if (ch != KeyCodes.None)
        {
            if (ch == KeyCodes.Enter)
            {
                if (this.AllowEdit)
                {
                    this.Text = this.BackspaceText(this.Text);
                }
                // Accepted fires whether or not AllowEdit allowed the text change.
                if (this.Accepted != null)
                {
                    this.Accepted(this);
                }
            }
            else if (ch == KeyCodes.Delete)
            {
                if (this.AllowEdit)
                {
                    this.Text = this.DeleteAtCursor(this.Text);
                }
            }
            else if (this.AllowsDecimal && (ch == '+' || ch == '-'))
            {
                if (this.AllowEdit)
                {
                    this.Text = this.ToggleSign(this.Text);
                }
                if (this.Negated != null)
                {
                    this.Negated(this);
                }
            }
            else if (ch == KeyCodes.ShiftKey)
            {
                this.shiftedKeyCount = 1;
                // A second tap within 350 ms locks shift; otherwise taps toggle between Off and
                // On. For example, a tap at 1000 ms turns shift On and a tap at 1200 ms locks it.
                if (lorriRo.Time.ApplicationTime - this.lastShiftTap < lorriRo.Time.FromMilliseconds(350L))
                {
                    this.SetShiftState(lorriRo.Controls.ShiftState.Locked);
                }
                else if (this.shiftState != lorriRo.Controls.ShiftState.Off)
                {
                    this.SetShiftState(lorriRo.Controls.ShiftState.Off);
                }
                else
                {
                    this.SetShiftState(lorriRo.Controls.ShiftState.On);
                }
                this.lastShiftTap = lorriRo.Time.ApplicationTime;
                this.UpdateKeyStates();
            }
            else if (ch == KeyCodes.Backspace || ch == KeyCodes.Select)
            {
                if (this.entry != null)
                {
                    // Moves to the next field when one exists and either the pad is not editable
                    // or Select was pressed. Otherwise only the Backspace code raises
                    // ItemSelected, so Select with no next field does nothing.
                    if (this.entry.NextField != null && (!this.IsEditable || ch == KeyCodes.Select))
                    {
                        this.CurrentEntry = this.entry.NextField;
                    }
                    else if (ch == KeyCodes.Backspace && this.ItemSelected != null)
                    {
                        this.ItemSelected(this);
                    }
                }
            }
            else if (ch == KeyCodes.CaseToggle)
            {
                // Both toggles drop a shift lock and rebuild the layout, because CaseMode Shifted
                // forces symbol rows in ApplyLayout.
                this.CaseMode = this.CaseMode == CaseMode2.Normal ? CaseMode2.Shifted : CaseMode2.Normal;
                if (this.shiftState == lorriRo.Controls.ShiftState.Locked)
                {
                    this.SetShiftState(lorriRo.Controls.ShiftState.Off);
                }
                this.RefreshEntry();
            }
            else if (ch == KeyCodes.SymbolToggle)
            {
                this.CaseMode = this.CaseMode == CaseMode2.Shifted ? CaseMode2.Locked : CaseMode2.Shifted;
                if (this.shiftState == lorriRo.Controls.ShiftState.Locked)
                {
                    this.SetShiftState(lorriRo.Controls.ShiftState.Off);
                }
                this.RefreshEntry();
            }
            else if (ch == KeyCodes.Decimal)
            {
                // Appends at the end rather than at the cursor; which table string is appended
                // depends on whether the text already ends in '.'.
                if (string.IsNullOrEmpty(this.Text) || this.Text[this.Text.Length - 1] != '.')
                {
                    this.Text += StringTable.Lookup(118731);
                }
                else
                {
                    this.Text += StringTable.Lookup(118319);
                }
                if (this.CharacterEntered != null)
                {
                    this.CharacterEntered(this, ch);
                }
            }
            else if (!this.AllowsDecimal || this.AllowEdit || char.IsDigit(ch) || ch == '.')
            {
                if (ch == ' ' && this.entry != null && this.entry.AllowSpaces)
                {
                    // When the entry allows spaces, a space moves to the next field instead of
                    // being inserted; with no next field this detaches, which clears the text.
                    this.CurrentEntry = this.entry.NextField;
                }
                else
                {
                    if (this.AllowEdit)
                    {
                        this.Text = this.InsertChar(this.Text, ch);
                        if (this.entry != null && this.entry.IsRightAligned && !string.IsNullOrEmpty(this.Text))
                        {
                            // Right-aligned entries have their first character upper-cased after
                            // each insertion.
                            char first = char.ToUpper(this.Text[0]);
                            this.Text = string.Concat(first.ToString(), this.Text.Substring(1));
                        }
                    }
                    if (this.CharacterEntered != null)
                    {
                        this.CharacterEntered(this, ch);
                    }
                }
            }
        }
        // Ends the one-shot shift after the first key that follows the shift press.
        if (this.shiftedKeyCount >= 2)
        {
            this.shiftedKeyCount = 0;
            this.SetShiftState(lorriRo.Controls.ShiftState.Off);
            this.UpdateKeyStates();
        }
        // Short right-aligned text can change the forced-upper state, so the key captions are
        // refreshed.
        if (this.entry != null && this.entry.IsRightAligned && this.Text.Length < 2)
        {
            this.UpdateKeyStates();
        }
        // With no pressed key, or a multi-character caption other than the one AddRowCore gives
        // the Enter key, the whole pad is redrawn. With no entry or an active selection, only the
        // key is redrawn. A right-aligned entry with at most one character also gets a full
        // redraw, since key casing may change. Otherwise the key and entry are redrawn.
        if (this.pressedKey == null || (this.pressedKey.Caption.Length != 1 && this.pressedKey.Caption != StringTable.Lookup(48331)))
        {
            this.RequestRedraw();
            return;
        }
        if (this.entry == null || this.HasSelection)
        {
            this.NotifyHosts(new ControlBase[] { this.pressedKey });
            return;
        }
        if (this.entry.IsRightAligned && this.Text.Length <= 1)
        {
            this.RequestRedraw();
            return;
        }
        this.NotifyHosts(new ControlBase[] { this.pressedKey, this.entry });
    }

    /// <summary>
    /// A pending full redraw takes precedence and discards queued controls. Otherwise the queue is
    /// copied and cleared before calling Host, so a NotifyHosts made during that call starts a new
    /// batch. When hosted in an ItemCanvas whose parent form has an activity log, the flush is
    /// recorded there.
    /// </summary>
    private void FlushRedraw()
    {
        if (this.redrawPending)
        {
            this.redrawPending = false;
            this.pendingRedraw.Clear();
            if (this.Host != null)
            {
                this.Host.RequestRedraw();
            }
            return;
        }
        if (this.pendingRedraw.Count <= 0)
        {
            return;
        }
        ControlBase[] controls = this.pendingRedraw.ToArray();
        this.pendingRedraw.Clear();
        if (this.Host != null)
        {
            this.Host.NotifyHosts(controls);
        }
        ItemCanvas canvas = this.Host as ItemCanvas;
        if (canvas != null)
        {
            FormBase form = canvas.parentHost as FormBase;
            if (form != null && form.ActivityLog != null)
            {
                form.ActivityLog.Record(StringTable.Lookup(118292));
            }
        }
    }

    /// <summary>
    /// A locked shift gets a darker brush and the locked image; On and Off restore the default
    /// button brush and pick the matching image.
    /// </summary>
    private lorriRo.AlphaBitmap GetShiftImage(KeyButton key)
    {
        if (this.shiftState == lorriRo.Controls.ShiftState.Locked)
        {
            key.Brush = ThemeBrush.GetOrCreateFromIColor(new lorriRo.iColor(lorriRo.iColors.Gray_Darker, lorriRo.iColors.Black));
            return shiftLockedImage;
        }
        key.Brush = PushButton.BackgroundBrush;
        if (this.shiftState != lorriRo.Controls.ShiftState.On)
        {
            return shiftOffImage;
        }
        return shiftOnImage;
    }

    #endregion


    #region Structures

    public class KeyButton : PushButton
    {
        private char keyChar;
        public bool IsLetter;
        public string Label;
        public string LowerLabel;

        /// <summary>
        /// Setting the code also derives the captions: 'Q' gives Label "Q", LowerLabel "q" and
        /// IsLetter true, while '7' gives "7" for both labels. Only A to Z count as letters.
        /// </summary>
        public char KeyChar
        {
            get { return this.keyChar; }
            set
            {
                this.keyChar = value;
                this.Label = new string(value, 1);
                this.IsLetter = value >= 'A' && value <= 'Z';
                this.LowerLabel = this.IsLetter ? this.Label.ToLower() : this.Label;
            }
        }

        /// <summary>
        /// The font follows the compact layout; the caption stays empty until AddRowCore sets it.
        /// </summary>
        public KeyButton(int x, int y, int width, int height) : base("", new Rectangle(x, y, width, height))
        {
            this.Font = lorriRo.Constants.IsCompactLayout ? FontScaling.LargeCoordinateFont : FontScaling.Font18Bold;
            this.UseGradient = false;
        }
    }

    /// <summary>
    /// Captures the owner and the generation at scheduling time, so when it runs, RefreshCaret can
    /// tell whether a newer blink has replaced it.
    /// </summary>
    private sealed class DeferredRefresh
    {
        public int Generation;
        public NumericKeypad Owner;

        internal void Run()
        {
            this.Owner.RefreshCaret(this.Generation);
        }
    }

    #endregion
}
