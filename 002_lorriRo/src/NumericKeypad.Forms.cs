// The names under which the dialogs reach the on-screen keypad.
internal partial class NumericKeypad
{
    /// <summary>The text being typed.</summary>
    public string aaco
    {
        get { return Text; }
        set { Text = value; }
    }

    /// <summary>The field the keypad types into.</summary>
    public TextField aacp
    {
        get { return CurrentEntry; }
        set { CurrentEntry = value; }
    }
}
