using System;
using lorriRo;

// The names under which the screens reach their lists.
internal partial class SelectableList<T>
{
    /// <summary>Set to rebuild the rows from the items at the next layout.</summary>
    public bool IsDirty
    {
        get { return this.layoutDirty; }
        set { this.layoutDirty = value; }
    }

    public bool NeedsRefresh
    {
        get { return this.IsDirty; }
        set { this.IsDirty = value; }
    }

    /// <summary>Whether row texts are kept within the row width.</summary>
    public bool AlwaysLimitTextWidth;

    public int ActiveItemIndex
    {
        get { return this.SelectedIndex; }
        set { this.SelectedIndex = value; }
    }

    /// <summary>Shows a line of text below the rows until they are rebuilt.</summary>
    public LabelLayer FlashMessage(string text)
    {
        return this.ShowMessage(text);
    }
}
