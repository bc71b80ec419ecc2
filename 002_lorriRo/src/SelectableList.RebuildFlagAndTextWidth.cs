using System;
using lorriRo;

// A list's flag for rebuilding its rows, and its text-width limit.
internal partial class SelectableList<T>
{
    /// <summary>Set to rebuild the rows from the items at the next layout.</summary>
    public bool IsDirty
    {
        get { return this.layoutDirty; }
        set { this.layoutDirty = value; }
    }

    /// <summary>Whether row texts are kept within the row width.</summary>
    public bool AlwaysLimitTextWidth;
}
