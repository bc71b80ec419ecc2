// The names under which the screens reach a text field (issue 7).
internal partial class TextField
{
    /// <summary>Whether the user may change the text; a locked field keeps it.</summary>
    public bool Editable
    {
        get { return !IsLocked; }
        set { IsLocked = !value; }
    }
}
