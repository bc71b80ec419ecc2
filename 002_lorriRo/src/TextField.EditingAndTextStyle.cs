// A text field's editable state, text colour and fitting, and the start of an edit.
internal partial class TextField
{
    /// <summary>Whether the user may change the text; a locked field keeps it.</summary>
    public bool Editable
    {
        get { return !IsLocked; }
        set { IsLocked = !value; }
    }

    ThemeBrush textBrush;

    /// <summary>The text's colour, given as a brush.</summary>
    public ThemeBrush TextBrush
    {
        get { return textBrush; }
        set
        {
            textBrush = value;
            if (value != null) {
                Text_Color = new lorriRo.iColor(value.DayBrush.Color, value.NightBrush.Color);
            }
        }
    }

    /// <summary>The text's colour while the field has the focus; null keeps the normal colour.</summary>
    public ThemeBrush HighlightTextBrush;

    System.Drawing.Color TextDrawColor
    {
        get { return IsFocused && HighlightTextBrush != null ? HighlightTextBrush.ActiveColor : (System.Drawing.Color)Text_Color; }
    }

    /// <summary>Whether a text too wide for a one-line field is drawn smaller to fit.</summary>
    public bool AutoShrinkText = true;

    /// <summary>The widest the text is laid out, in pixels, when less than the field's width.</summary>
    public float MaxTextWidth;

    /// <summary>Gives the field the focus with the caret showing, ready for typing.</summary>
    public void StartEditing()
    {
        SetCaretState(true);
    }
}
