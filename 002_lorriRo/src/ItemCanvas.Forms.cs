using lorriRo;

// The names under which the forms reach their item canvas (FormBase.StatusNotifier).
internal partial class ItemCanvas
{
    /// <summary>Draws the whole canvas again; the argument names the reason, for the log.</summary>
    public void Notify(string a) { RequestRender(a); }
    public void Show(string a) { RequestRender(a); }
    public void Post(string a) { RequestRender(a); }
    public void ShowMessage(string a) { RequestRender(a); }
    public void RequestRepaint(string a) { RequestRender(a); }
    public void RequestRedraw(string a) { RequestRender(a); }
    public void RefreshVoid(string a) { RequestRender(a); }
    public void Invalidate(string a) { RequestRender(a); }

    /// <summary>Draws only the given items onto the canvas.</summary>
    public void Invalidate(ControlBase[] a) { DrawItems(a); }

    /// <summary>Ignores presses for a moment, so the press that opened the form does not reach it.</summary>
    public void Reset() { ArmClickWindow(); }
    public void Clear() { ArmClickWindow(); }

    public ThemedPen FramePen { get { return BorderPen; } set { BorderPen = value; } }
    public ThemedPen HighlightPen { get { return BorderPen; } set { BorderPen = value; } }

    /// <summary>While set, the canvas follows the size of its form.</summary>
    public bool LayoutChanged { get { return KeepSize; } set { KeepSize = value; } }

    /// <summary>The item being pressed.</summary>
    public ControlBase FocusedControl { get { return activeItem; } }
}
