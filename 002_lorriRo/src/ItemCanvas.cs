/*
 * Keeps a z-ordered list of child controls, draws them into an off-screen bitmap and blits that
 * bitmap when WPF renders the canvas. Mouse and touch input is scaled into canvas coordinates and
 * runs through BeginInput, MoveInput and EndInput. These hit-test the items, keep one active item
 * that gets PressAt, MoveTo and ReleaseAt, raise the canvas's press, drag and release events and
 * forward each step to the owner form. Full redraws go through RequestRender, which paints only on
 * the background thread and otherwise queues itself for the next map tick. DrawItems repaints a
 * few items onto the existing buffer, but only when the canvas is locked and was the last one
 * fully rendered. Child notifications arrive through FieldNotifier and are raised as events, then
 * passed to the parent host; static fields such as LastRenderedCanvas, RenderBlocked and the
 * tooltip backup are shared by all instances.
 */
using lorriRo;
internal partial class ItemCanvas : lorriRo.Controls.UserControl_Win, System.IDisposable, Container2, FieldNotifier
{
    /// <summary>
    /// RequestRender and DrawItems both hold this lock while they draw into the back buffer.
    /// </summary>
    public readonly object SyncRoot = new object();
    /// <summary>
    /// Set in Attach when the form also implements FieldNotifier. The four key callbacks pass on to
    /// it after this canvas raises its own events; when it is null they stop here.
    /// </summary>
    internal FieldNotifier parentHost = null;
    private FormBase ownerForm = null;
    /// <summary>
    /// Order matters: index 0 is drawn first and hit-tested last, and the last entry is TopItem.
    /// </summary>
    private System.Collections.Generic.List<ControlBase> items = new System.Collections.Generic.List<ControlBase>();
    private ThemeBrush backgroundBrush = null;
    public ThemedPen BorderPen = DefaultPen;
    /// <summary>
    /// Static, so it affects every canvas. The next DrawItems call that sees it set clears it and
    /// does a full RequestRender instead of a partial draw.
    /// </summary>
    public static bool RenderBlocked = false;
    private bool inputBlocked = false;
    /// <summary>
    /// BeginInput ignores presses until application time reaches this value.
    /// </summary>
    private lorriRo.Time clickWindowEnd = default(lorriRo.Time);
    /// <summary>
    /// Set by UpdateManipulatorCount when more than one manipulator is reported. While it is set,
    /// MoveInput returns at once; EndInput clears it.
    /// </summary>
    private bool multiTouchActive = false;
    /// <summary>
    /// The last canvas point seen by a press, move or release. UpdateManipulatorCount ends the
    /// press at this point when a second finger arrives.
    /// </summary>
    private System.Drawing.Point lastInputPoint;
    /// <summary>While set, a press redraws only the pressed item.</summary>
    public bool IsLocked = false;
    public bool IsDragLocked = false;
    public bool HasExactHitTest = false;
    public static ThemedPen DefaultPen = new ThemedPen(new lorriRo.iColor(lorriRo.iColors.Black, lorriRo.iColors.Gray_Lighter3), 2f);
    public bool KeepSize = false;
    /// <summary>
    /// Set to 40 ms after the end of a full render that finishes with no pending request.
    /// </summary>
    private lorriRo.Time nextRenderTime = default(lorriRo.Time);
    private int renderCount = 0;
    /// <summary>
    /// DrawItems does a partial draw only on the canvas stored here; any other canvas gets a full
    /// render instead.
    /// </summary>
    public static ItemCanvas LastRenderedCanvas = null;
    /// <summary>
    /// Holds the back-buffer pixels that the key callout covered, so the next DrawKeyTooltip can
    /// paint them back before it draws a new callout.
    /// </summary>
    private static System.Drawing.Bitmap tooltipBackup = null;
    private static System.Drawing.Point tooltipBackupLocation = default(System.Drawing.Point);
    /// <summary>
    /// Per instance, while the backup bitmap and its location are static. A full-render fallback in
    /// DrawItems clears it so the old pixels are not painted back later.
    /// </summary>
    private bool hasTooltipBackup = false;
    /// <summary>
    /// Cache of callout backup bitmaps keyed by width and height, so a size seen before reuses its
    /// bitmap instead of creating a new one.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, System.Drawing.Bitmap> tooltipBuffers = new System.Collections.Generic.Dictionary<string, System.Drawing.Bitmap>();
    /// <summary>
    /// The item holding the current press; it receives MoveTo and ReleaseAt. When it is null and
    /// IsDragging is set, the press landed on no item.
    /// </summary>
    internal ControlBase activeItem = null;
    private System.Drawing.Bitmap backBuffer = null;
    /// <summary>
    /// Static; EnsureBackBuffer sets it to this canvas's owner on every call.
    /// </summary>
    internal static FormBase sharedOwnerForm = null;
    /// <summary>
    /// EnsureBackBuffer never disposes this bitmap or sharedBufferB when it replaces the back
    /// buffer. Dispose and SetBounds2 check only this one.
    /// </summary>
    private static System.Drawing.Bitmap sharedBufferA = null;
    private static System.Drawing.Bitmap sharedBufferB = null;
    /// <summary>
    /// Counts the RequestRender calls that reach the background thread with drawing not suppressed,
    /// including calls made when there are no items.
    /// </summary>
    private int renderRequestCount = 0;
    private bool isRenderPending = false;
    /// <summary>
    /// While set, the mouse handlers return early, so mouse events that arrive during a touch do
    /// not start a second press.
    /// </summary>
    private bool touchActive = false;
    private bool isDragging = false;
    /// <summary>
    /// Set when a press hits no item and there is no active item. In that state MoveInput still
    /// forwards moves to listeners and the owner. EndInput and the start of multi-touch clear it.
    /// </summary>
    public bool IsDragging
    {
        get
        {
            return isDragging;
        }

        private set
        {
            isDragging = value;
        }
    }

    public int ItemCount
    {
        get
        {
            return items.Count;
        }
    }

    /// <summary>
    /// Returns the live list, so adding or removing through it skips the Parent bookkeeping that
    /// AddChild2 and RemoveChild do.
    /// </summary>
    public System.Collections.Generic.List<ControlBase> Items
    {
        get
        {
            return items;
        }
    }

    /// <summary>
    /// Null until the first render or partial draw creates it. The bitmap is replaced and the old
    /// one disposed when its size changes, so a reference kept from here can go stale.
    /// </summary>
    public System.Drawing.Bitmap BackBufferImage
    {
        get
        {
            return backBuffer;
        }
    }

    /// <summary>
    /// Raised from HandleKeyDown when Return is pressed in the owner's window.
    /// </summary>
    public event System.Action ReturnPressed;
    /// <summary>
    /// These three events carry canvas coordinates and fire before the active item handles the
    /// step.
    /// </summary>
    public event System.Action<ItemCanvas, System.Drawing.Point> ItemPressed;
    public event System.Action<ItemCanvas, System.Drawing.Point> ItemReleased;
    public event System.Action<ItemCanvas, System.Drawing.Point> ItemDragged;
    public ItemCanvas(lorriRo.IForm form)
    {
        Attach(form);
    }

    /// <summary>
    /// Attaching the same form again does nothing. A different form replaces parentHost and
    /// ownerForm (each is null if the form is not that type), reopens input by resetting the click
    /// window, and hooks the input handlers, including the new form's key handler.
    /// </summary>
    public void Attach(lorriRo.IForm form)
    {
        if (ownerForm != form)
        {
            parentHost = form as FieldNotifier;
            ownerForm = form as FormBase;
            ResetClickWindow();
            HookInputEvents();
        }
    }

    public override string ToString()
    {
        return string.Concat(StringTable.Lookup(118083), ownerForm, StringTable.Lookup(36248));
    }

    /// <summary>
    /// MinimumValue makes IsClickWindowActive false for any current time.
    /// </summary>
    private void ResetClickWindow()
    {
        clickWindowEnd = lorriRo.Time.MinimumValue;
    }

    /// <summary>
    /// Despite its name, this returns true when input must be ignored. That happens when input is
    /// blocked, the canvas is disabled, or a different form is set as the active form in the app
    /// settings and the owner's AlwaysAcceptsInput flag is unset.
    /// </summary>
    public bool IsInteractive
    {
        get
        {
            if (inputBlocked == true || Enabled == false)
            {
                return true;
            }

            if (ownerForm.AlwaysAcceptsInput == false)
            {
                lorriRo.IForm openDialog = AppServices.AppSettings.OpenDialog;
                if (openDialog != null && ownerForm != openDialog)
                {
                    return true;
                }
            }

            return IsBlockedByDefault;
        }
    }

    /// <summary>
    /// Worked example: armed at application time 1000 ms, the window ends at 1250 ms. A press at
    /// 1200 ms is dropped by BeginInput; a press at 1250 ms is accepted, because the test is
    /// strictly less-than.
    /// </summary>
    public void ArmClickWindow()
    {
        clickWindowEnd = lorriRo.Time.FromMilliseconds(lorriRo.Time.ApplicationTime.Milliseconds + 250);
    }

    /// <summary>
    /// Returns the last item added, which is drawn last and hit-tested first; null on an empty
    /// list.
    /// </summary>
    public ControlBase TopItem
    {
        get
        {
            if (items.Count == 0)
            {
                return null;
            }

            return items[items.Count - 1];
        }
    }

    /// <summary>
    /// Adding an item that is already present does nothing; it is not added twice and its Parent is
    /// not set again. New items go on top and are hit-tested first.
    /// </summary>
    public T AddControl<T>(T control) where T : ControlBase
    {
        return AddChild2(control);
    }

    /// <summary>
    /// The duplicate check is a linear Contains on the list, so the cost of an add grows with the
    /// item count.
    /// </summary>
    public T AddChild2<T>(T control) where T : ControlBase
    {
        if (!items.Contains(control))
        {
            control.Parent = this;
            items.Add(control);
        }

        return control;
    }

    /// <summary>
    /// Parent is cleared only when it still points at this canvas, so an item that has already moved
    /// to another container keeps its link.
    /// </summary>
    public void RemoveChild(ControlBase control)
    {
        if (items.Contains(control))
        {
            if (control.Parent == this)
            {
                control.Parent = null;
            }

            items.Remove(control);
        }
    }

    /// <summary>
    /// Walks from the end, so RemoveAt never shifts an index still to be visited. Each item leaves
    /// the list before its Parent is cleared, and Parent is cleared only if it still names this
    /// canvas.
    /// </summary>
    public void ClearChildren()
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var child = items[i];
            items.RemoveAt(i);
            var parent = child.Parent;
            if (parent == this)
            {
                child.Parent = null;
            }
        }
    }

    private bool IsClickWindowActive
    {
        get
        {
            return lorriRo.Time.ApplicationTime < clickWindowEnd;
        }
    }

    /// <summary>
    /// Order: drop the press if the click window is open, record the point, raise ItemPressed,
    /// hit-test and press an item, then tell the owner form. Exceptions are logged as warnings and
    /// not rethrown, so an item handler that fails does not escape into the WPF input event.
    /// </summary>
    private void BeginInput(int x, int y)
    {
        try
        {
            if (IsClickWindowActive)
            {
                return;
            }

            lastInputPoint = new System.Drawing.Point(x, y);
            {
                var handler = ItemPressed;
                if (handler != null)
                {
                    handler(this, new System.Drawing.Point(x, y));
                }
            }

            // takeOver is true here, so any item hit by a fresh press takes it, whatever its
            // TakesOverPress flag says.
            UpdateActiveItem(x, y, true);
            var args = new lorriRo.Forms.iMouseEventArgs(ownerForm, x, y);
            ownerForm.OnCanvasMouseDown(args);
        }
        catch (System.Exception ex)
        {
            lorriRo.Log.WarnLimited(StringTable.Lookup(118094), this, ex);
        }
    }

    /// <summary>
    /// Hit-tests the point and makes the found item active. When the third argument is false, an
    /// item with TakesOverPress unset is not taken over. If nothing is taken over, the previous active item
    /// stays; if there was none, the canvas enters dragging mode, so moves are forwarded with no
    /// item.
    /// </summary>
    private void UpdateActiveItem(int x, int y, bool takeOver)
    {
        var previous = activeItem;
        // activeItem briefly holds the hit result and is restored below when the hit is rejected.
        activeItem = FindItemAt(x, y);
        var found = activeItem;
        if (found == null || (takeOver == false && found.TakesOverPress == false))
        {
            activeItem = previous;
            if (previous == null)
            {
                IsDragging = true;
            }

            return;
        }

        // The item that loses the press is told first through CancelPress and then ReleaseAt, before the new
        // item gets PressAt.
        if (previous != null && found != previous)
        {
            previous.CancelPress();
            previous.ReleaseAt(x, y);
        }

        found.PressAt(x, y);
        // When the canvas is locked, only the pressed item is drawn. DrawItems still falls back to
        // a full render if this canvas was not the last one rendered.
        if (IsLocked == true)
        {
            DrawItems(new ControlBase[] { found });
        }
        else
        {
            RequestRender(StringTable.Lookup(118204));
        }
    }

    /// <summary>
    /// Clears the multi-touch flag first, raises ItemReleased, releases and clears the active item,
    /// then ends dragging. When the canvas is disposed or hidden it returns before telling the
    /// owner form or redrawing.
    /// </summary>
    private void EndInput(int x, int y)
    {
        try
        {
            multiTouchActive = false;
            lastInputPoint = new System.Drawing.Point(x, y);
            {
                var handler = ItemReleased;
                if (handler != null)
                {
                    handler(this, new System.Drawing.Point(x, y));
                }
            }

            // Kept because activeItem is cleared next, and the redraw choice below depends on
            // which item was released.
            var released = activeItem;
            if (activeItem != null)
            {
                activeItem.ReleaseAt(x, y);
                activeItem = null;
            }

            IsDragging = false;
            if (IsDisposed == true || Visible == false)
            {
                return;
            }

            lorriRo.Forms.iMouseEventArgs args;
            args = new lorriRo.Forms.iMouseEventArgs(ownerForm, x, y);
            ownerForm.OnCanvasMouseUp(args);
            // A locked release of a one-character keypad key redraws only that key. When the
            // keypad has a current entry and no selection, it also redraws the entry and asks the
            // entry's panel to redraw. Any other locked release, and every unlocked release, does
            // a full render plus a content panel redraw.
            if (IsLocked == true && released != null)
            {
                if (released is NumericKeypad.KeyButton && released.Text.Length == 1)
                {
                    var entry = (ownerForm.Keypad != null ? ownerForm.Keypad.CurrentEntry : null);
                    if (entry != null && !ownerForm.Keypad.HasSelection)
                    {
                        DrawItems(new ControlBase[] { released, entry });
                        var panel = entry.Parent as ContentPanel2;
                        if (panel != null)
                        {
                            panel.RequestRedraw(StringTable.Lookup(118162));
                        }
                    }
                    else
                    {
                        DrawItems(new ControlBase[] { released });
                    }
                }
                else
                {
                    RequestRender(StringTable.Lookup(118172));
                    if (ownerForm.ContentPanel != null)
                    {
                        ownerForm.ContentPanel.RequestRedraw(StringTable.Lookup(118172));
                    }
                }
            }
            else
            {
                RequestRender(StringTable.Lookup(116256));
                if (ownerForm.ContentPanel != null)
                {
                    ownerForm.ContentPanel.RequestRedraw(StringTable.Lookup(118172));
                }
            }
        }
        catch (System.Exception ex)
        {
            lorriRo.Log.ErrorLimited(StringTable.Lookup(118258), this, ex);
        }
    }

    /// <summary>
    /// Moves with no press in progress return early, because IsDragging is false and there is no
    /// active item. Plain hovering therefore raises nothing and is not forwarded to the owner.
    /// </summary>
    private void MoveInput(int x, int y)
    {
        if (multiTouchActive == true)
        {
            return;
        }

        try
        {
            if (IsDragging == false)
            {
                if (activeItem == null)
                {
                    return;
                }
            }

            lastInputPoint = new System.Drawing.Point(x, y);
            {
                var handler = ItemDragged;
                if (handler != null)
                {
                    handler(this, new System.Drawing.Point(x, y));
                }
            }

            // With drag lock on and an item whose CapturesDrag flag is set, the press stays on that item
            // only while the pointer is still over it. Once the pointer leaves, the press may pass
            // to the item now under it, but only to an item with TakesOverPress set.
            if (IsDragLocked == true && activeItem != null && activeItem.CapturesDrag == true)
            {
                // Uses the same margin-widened rectangle as a press, so the press stays on the
                // item while the pointer is within the click margin of its bounds.
                var hitRect = GetHitRectangle(x, y);
                var bounds = activeItem.ContentBounds;
                if (bounds.IntersectsWith(hitRect) == true)
                {
                    activeItem.MoveTo(x, y);
                }
                else
                {
                    UpdateActiveItem(x, y, false);
                }
            }
            else
            {
                if (activeItem != null)
                {
                    activeItem.MoveTo(x, y);
                }
            }

            // The owner is told about every forwarded move, including moves in dragging mode with
            // no active item.
            var args = new lorriRo.Forms.iMouseEventArgs(ownerForm, x, y);
            ownerForm.OnCanvasMouseMove(args);
        }
        catch (System.Exception ex)
        {
            lorriRo.Log.WarnLimited(StringTable.Lookup(118238), this, ex);
        }
    }

    /// <summary>
    /// Items are searched from the top of the list down, so the item drawn last wins. Disabled
    /// (Enabled) or hidden items are skipped, along with their children.
    /// </summary>
    private ControlBase FindItemAt(int x, int y)
    {
        var hitRect = GetHitRectangle(x, y);
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            if (item.Enabled == false || item.Visible == false)
            {
                continue;
            }

            // Each top-level item's CanvasLocation is reset to its Location before the test, so
            // the child offsets added in HitTest start from a fresh base.
            item.CanvasLocation = item.Location;
            var hit = HitTest(item, hitRect);
            if (hit != null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a square centred on the point with side 2*margin+1. If the margin were 5, a point
    /// (100,40) would give Rectangle(95,35,11,11); with HasExactHitTest set the rectangle is just
    /// the pixel (100,40,1,1).
    /// </summary>
    private System.Drawing.Rectangle GetHitRectangle(int x, int y)
    {
        int margin = (HasExactHitTest ? 0 : lorriRo.Constants.ClickMargin);
        return new System.Drawing.Rectangle(x - margin, y - margin, 2 * margin + 1, 2 * margin + 1);
    }

    /// <summary>
    /// Searches depth-first, with children in reverse order, so the last-drawn child under the
    /// point wins before its parent is considered.
    /// </summary>
    private ControlBase HitTest(ControlBase item, System.Drawing.Rectangle hitRect)
    {
        // Items with HitTestCenter set are hit-tested only with the centre pixel of the rectangle, never
        // with the margin.
        if (item.HitTestCenter == true)
        {
            // Halving the side finds the centre again: for Rectangle(95,35,11,11), 95+5=100 and
            // 35+5=40 give the pressed pixel.
            int centerX = hitRect.X + (hitRect.Width >> 1);
            int centerY = hitRect.Y + (hitRect.Height >> 1);
            var centerRect = new System.Drawing.Rectangle(centerX, centerY, 1, 1);
            hitRect = centerRect;
        }

        if (item.Children != null)
        {
            if (item.Children.Count > 0)
            {
                var bounds = item.ContentBounds;
                if (bounds.IntersectsWith(hitRect) == true)
                {
                    // The hit rectangle is moved into the child's frame by the parent's Area
                    // offset. Each child's CanvasLocation is rebuilt from Location plus the parent's CanvasLocation before
                    // recursing, so nesting adds up the offsets.
                    var area = item.Area;
                    System.Drawing.Rectangle childRect;
                    childRect = hitRect;
                    childRect.X -= area.Left;
                    childRect.Y -= area.Top;
                    for (int i = item.Children.Count - 1; i >= 0; i--)
                    {
                        var child = item.Children[i];
                        child.CanvasLocation = child.Location;
                        child.CanvasLocation.X += item.CanvasLocation.X;
                        child.CanvasLocation.Y += item.CanvasLocation.Y;
                        var hit = HitTest(child, childRect);
                        if (hit != null)
                        {
                            return hit;
                        }
                    }
                }
            }
        }

        // A parent is returned only when no child matched and the parent itself has
        // RequiresRedraw, Enabled and Visible set.
        if (item.RequiresRedraw == true && item.Enabled == true && item.Visible == true)
        {
            var bounds = item.ContentBounds;
            if (bounds.IntersectsWith(hitRect) == true)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Increased after each full render and each partial draw.
    /// </summary>
    public int RenderCount
    {
        get
        {
            return renderCount;
        }

        private set
        {
            renderCount = value;
        }
    }

    /// <summary>
    /// A partial draw is done only when the canvas is locked, RenderBlocked is clear, and this
    /// canvas was the last one fully rendered. In every other case the call becomes a full render.
    /// </summary>
    public void DrawItems(params ControlBase[] controls)
    {
        if (IsLocked == false || RenderBlocked == true || this != LastRenderedCanvas)
        {
            hasTooltipBackup = false;
            RenderBlocked = false;
            RequestRender(StringTable.Lookup(117773));
            return;
        }

        try
        {
            lock (SyncRoot)
            {
            EnsureBackBuffer();
            using (var graphics = System.Drawing.Graphics.FromImage(backBuffer))
            {
                // The callout is handled before the items. Its restore step puts back the pixels
                // under the old callout, and the listed items are then drawn over the result.
                DrawKeyTooltip(graphics);
                for (int i = 0; i < controls.Length; i++)
                {
                    controls[i].DrawAt(graphics, backBuffer, 0, 0);
                }
            }
            }

            // Drawing may happen off the UI thread, so the repaint request is marshalled to it.
            AppServices.InvokeOnUiThread(StringTable.Lookup(117867), new System.Action(InvalidateCanvas));
            RenderCount++;
        }
        catch (System.Exception ex)
        {
            lorriRo.Log.Error(StringTable.Lookup(117887), this, ex);
        }
    }

    /// <summary>
    /// Draws a downward-pointing callout above the last focused keypad key while its hold time has
    /// not passed. It first restores the area under the previous callout, then saves the area under
    /// the new one, and only then draws the new callout.
    /// </summary>
    private void DrawKeyTooltip(System.Drawing.Graphics graphics)
    {
        NumericKeypad.KeyButton key = null;
        if (lorriRo.Time.ApplicationTime < NumericKeypad.KeyHoldUntil)
        {
            key = NumericKeypad.LastFocusedKey;
        }

        if (key != null)
        {
            // For a key whose text matches this lookup, the method returns before the previous
            // callout's area is restored.
            if (key.Text == StringTable.Lookup(117943))
            {
                return;
            }
        }

        if (hasTooltipBackup == true)
        {
            hasTooltipBackup = false;
            var backupX = tooltipBackupLocation.X;
            var backupY = tooltipBackupLocation.Y;
            var backupRect = new System.Drawing.Rectangle(backupX, backupY, tooltipBackup.Size.Width, tooltipBackup.Size.Height);
            graphics.DrawImage(tooltipBackup, backupRect);
        }

        // The callout is skipped for keys whose Width value is 150 or more.
        if (key == null || key.Width >= 150)
        {
            return;
        }

        // The callout is placed over the key in canvas space, 12 to the left, and above the key by
        // its height plus 3. Example: key Area (10,20,40,30) in a keypad at (100,200) gives box
        // (98,187,64,32).
        var box = key.Area;
        var keypad = key.Parent as NumericKeypad;
        box.X += (keypad.Location.X - 12);
        box.Y += (keypad.Location.Y - 3 - box.Height);
        box.Width += (24);
        box.Height += (2);
        // The backup bitmap is swapped only when the size differs; the cache is keyed by width, a
        // lookup separator, and height.
        if (tooltipBackup == null || tooltipBackup.Size != box.Size)
        {
            var sizeKey = box.Width + StringTable.Lookup(29601) + box.Height;
            if (tooltipBuffers.TryGetValue(sizeKey, out tooltipBackup) == false)
            {
                tooltipBackup = lorriRo.Bitmaps.Create(StringTable.Lookup(117948), box.Width, box.Height);
                tooltipBuffers.Add(sizeKey, tooltipBackup);
            }
        }

        // The covered back-buffer pixels are copied out before anything is drawn over them, so the
        // next call can put them back.
        using (var backupGraphics = System.Drawing.Graphics.FromImage(tooltipBackup))
        {
            hasTooltipBackup = true;
            tooltipBackupLocation = box.Location;
            backupGraphics.DrawImage(backBuffer, new System.Drawing.Rectangle(0, 0, box.Width, box.Height), box, System.Drawing.GraphicsUnit.Pixel);
        }

        // Insets the box for the shape. Continuing the example, (98,187,64,32) becomes
        // (100,189,60,26).
        box.X += (2);
        box.Width -= (4);
        box.Y += 2;
        box.Height -= (6);
        // A pentagon: top edge, both sides down to half height, and a point at the bottom centre.
        // For (100,189,60,26) the points are (100,189), (160,189), (160,202), (130,215) and
        // (100,202).
        var outline = new System.Drawing.Point[] { new System.Drawing.Point(box.X, box.Y), new System.Drawing.Point(box.X + box.Width, box.Y), new System.Drawing.Point(box.X + box.Width, box.Y + (box.Height / 2)), new System.Drawing.Point(box.X + (box.Width / 2), box.Y + box.Height), new System.Drawing.Point(box.X, box.Y + (box.Height / 2)) };
        var textColor = (AppState.IsNightMode == true ? lorriRo.iColors.Blue_Pale : lorriRo.iColors.Red_Darkest);
        var fill = (AppState.IsNightMode == true ? ColorPalette.Black : ColorPalette.YellowPale);
        var pen = (AppState.IsNightMode == true ? MapStyleCatalog.LighterGrayBluePen4 : MapStyleCatalog.BlackPen4);
        graphics.FillPolygon(fill, outline);
        graphics.DrawPolygon(pen, outline);
        var label = key.Text;
        var font = key.Theme;
        // Single-character labels use a larger font.
        if (label.Length == 1)
            font = FontScaling.GetLargerFont(font);
        var textSize = font.MeasureLine(label);
        // When the text is wider than the box minus 15, its width is clamped. One specific label
        // is swapped for a shorter lookup, and any other label goes back to the key's normal font.
        var maxWidth = box.Width - 15;
        if (textSize.Width > maxWidth)
        {
            textSize.Width = maxWidth;
            if (label == StringTable.Lookup(48331))
            {
                label = StringTable.Lookup(62402);
            }
            else
            {
                font = key.Theme;
            }
        }

        // The text is centred horizontally using the possibly clamped width, and top-aligned in
        // the box.
        var textX = box.X + ((box.Width - textSize.Width) / 2);
        var textY = box.Y;
        BitmapFont.FontRenderer.DrawTextInBox(label, font, backBuffer, textColor, textX, textY, maxWidth, textSize.Height, 1f);
    }

    /// <summary>
    /// Records the owner in the static sharedOwnerForm, then keeps the current buffer unless it is
    /// missing, or KeepSize is set and the canvas size differs from the form. Without KeepSize a
    /// size change is not caught here; SetBounds2 and OnSizeChanged handle it.
    /// </summary>
    private void EnsureBackBuffer()
    {
        OnAttachedHook();
        sharedOwnerForm = ownerForm;
        var sizeChanged = KeepSize == true && (Width != ownerForm.Width || Height != ownerForm.Height);
        if (backBuffer != null && sizeChanged == false)
        {
            return;
        }

        System.Drawing.Bitmap oldBuffer = backBuffer;
        // With KeepSize the canvas itself is resized to the form before the new bitmap is created,
        // so the bitmap matches the form.
        if (KeepSize == true)
        {
            Width = ownerForm.Width;
            Height = ownerForm.Height;
        }

        backBuffer = new System.Drawing.Bitmap(Width, Height, lorriRo.Bitmaps.PixelFormat);
        if (oldBuffer != null)
        {
            if (oldBuffer != sharedBufferA)
            {
                if (oldBuffer != sharedBufferB)
                {
                    oldBuffer.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Any pending flag is cleared on entry. Nothing is drawn while the owner's SuppressDrawing flag is set. A
    /// call made off the background thread is queued for the next map tick and re-enters on that
    /// thread.
    /// </summary>
    public void RequestRender(string reason)
    {
        if (IsRenderPending == true)
        {
            IsRenderPending = false;
        }

        if (ownerForm.SuppressDrawing == true)
        {
            return;
        }

        // Calls from any other thread are queued once and return without drawing; the queued call
        // repeats the pending and suppress checks.
        if (AppState.IsBackgroundThread == false)
        {
            AppState.Map.ExecuteOnNextTick(new System.Action(() => RequestRender(reason)));
            return;
        }

        renderRequestCount++;
        try
        {
            // With no items nothing is drawn, the buffer keeps its last frame, and
            // LastRenderedCanvas is not updated.
            if (items.Count == 0)
            {
                return;
            }

            // The brush is cached and looked up again only when BackColor changes.
            if (backgroundBrush == null || backgroundBrush.ActiveColor != BackColor)
            {
                backgroundBrush = ThemeBrush.GetOrCreateFromIColor(BackColor);
            }

            lock (SyncRoot)
            {
            EnsureBackBuffer();
            lorriRo.DebugTimer.StartEvent(StringTable.Lookup(116471));
            using (var graphics = System.Drawing.Graphics.FromImage(backBuffer))
            {
                lorriRo.DebugTimer.StartEvent(StringTable.Lookup(117901));
                graphics.FillRectangle(backgroundBrush, new System.Drawing.Rectangle(0, 0, Width, Height));
                if (BorderPen != null)
                {
                    // The border is inset by half the rounded pen width. Width 2 gives
                    // Rectangle(1,1,W-2,H-2); width 3 gives inset 1 and Rectangle(1,1,W-3,H-3).
                    var borderWidth = (int)System.Math.Round(BorderPen.Width);
                    var inset = borderWidth / 2;
                    graphics.DrawRectangle(BorderPen, new System.Drawing.Rectangle(inset, inset, Width - borderWidth, Height - borderWidth));
                }

                var visibleHeight = Height;
                // The static ControlBase draw counter is reset before the item loop.
                ControlBase.DrawCount = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    var area = item.Area;
                    // Items lying wholly below or wholly above the canvas are skipped, and only
                    // the vertical extent is checked. With Height 480, an item at Y=480 is
                    // skipped; at Y=-50 it is skipped with height 50 (it ends at 0) and drawn with
                    // height 51.
                    if (area.Y >= visibleHeight)
                    {
                        continue;
                    }

                    if (area.Y + area.Height <= 0)
                    {
                        continue;
                    }

                    item.DrawAt(graphics, backBuffer, 0, 0);
                }

                lorriRo.DebugTimer.EndEvent(StringTable.Lookup(117901));
            }
            }

            AppServices.InvokeOnUiThread(StringTable.Lookup(117919), new System.Action(InvalidateCanvas));
            RenderCount++;
            // Recording this canvas here is what lets later DrawItems calls draw partially on it.
            LastRenderedCanvas = this;
            // If a request marked itself pending while this render ran, the canvas renders again
            // at once. Otherwise application time is refreshed and the next render time is set 40
            // ms ahead.
            if (IsRenderPending)
            {
                RequestRender(StringTable.Lookup(116441));
                return;
            }
            else
            {
                lorriRo.Time.UpdateApplicationTime();
                nextRenderTime = lorriRo.Time.ApplicationTime + lorriRo.Time.FromMilliseconds(40);
                lorriRo.DebugTimer.EndEvent(StringTable.Lookup(116471));
                return;
            }
        }
        catch (System.Exception ex)
        {
            lorriRo.Log.WarnLimited(StringTable.Lookup(117998), this, ex);
        }
    }

    /// <summary>
    /// RequestRender clears this on entry and renders again if it has been set by the time drawing
    /// ends.
    /// </summary>
    public bool IsRenderPending
    {
        get
        {
            return isRenderPending;
        }

        set
        {
            isRenderPending = value;
        }
    }

    public bool KeypadShown { get; set; }

    /// <summary>
    /// Child requests to redraw specific controls go to the partial-draw path.
    /// </summary>
    void FieldNotifier.NotifyHosts(params ControlBase[] controls)
    {
        DrawItems(controls);
    }

    void FieldNotifier.RequestRedraw()
    {
        RequestRender(StringTable.Lookup(116540));
    }

    public bool OwnerAllowsInput
    {
        get
        {
            return ownerForm.AcceptsInput;
        }
    }

    public bool OwnerAllowsDrag
    {
        get
        {
            return ownerForm.AcceptsDrag;
        }
    }

    /// <summary>
    /// The four key callbacks share one pattern: the canvas raises its own event first, then passes
    /// the call to parentHost if there is one. Focus raises ChildClicked, blur ChildHovered, drag
    /// ChildDragged and key-up ChildReleased.
    /// </summary>
    void FieldNotifier.OnKeyFocus(ControlBase control, int x, int y)
    {
        OnChildClicked(control, x, y);
        if (parentHost != null)
        {
            parentHost.OnKeyFocus(control, x, y);
        }
    }

    protected virtual void OnChildClicked(ControlBase control, int x, int y)
    {
        var handler = ChildClicked;
        if (handler != null)
        {
            handler(control, x, y);
        }
    }

    public event System.Action<ControlBase, int, int> ChildClicked;
    void FieldNotifier.OnKeyBlur(ControlBase control, int x, int y)
    {
        OnChildHovered(control, x, y);
        if (parentHost != null)
        {
            parentHost.OnKeyBlur(control, x, y);
        }
    }

    protected virtual void OnChildHovered(ControlBase control, int x, int y)
    {
        var handler = ChildHovered;
        if (handler != null)
        {
            handler(control, x, y);
        }
    }

    public event System.Action<ControlBase, int, int> ChildHovered;
    void FieldNotifier.OnKeyDrag(ControlBase control, int x, int y)
    {
        OnChildDragged(control, x, y);
        if (parentHost != null)
        {
            parentHost.OnKeyDrag(control, x, y);
        }
    }

    protected virtual void OnChildDragged(ControlBase control, int x, int y)
    {
        var handler = ChildDragged;
        if (handler != null)
        {
            handler(control, x, y);
        }
    }

    public event System.Action<ControlBase, int, int> ChildDragged;
    void FieldNotifier.OnKeyUp(ControlBase control, int x, int y)
    {
        OnChildReleased(control, x, y);
        if (parentHost != null)
        {
            parentHost.OnKeyUp(control, x, y);
        }
    }

    protected virtual void OnChildReleased(ControlBase control, int x, int y)
    {
        var handler = ChildReleased;
        if (handler != null)
        {
            handler(control, x, y);
        }
    }

    public event System.Action<ControlBase, int, int> ChildReleased;
    /// <summary>
    /// Always false, so the last step of IsInteractive never blocks input by itself.
    /// </summary>
    private bool IsBlockedByDefault
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// The back buffer is disposed unless it is sharedBufferA.
    /// </summary>
    public override void Dispose()
    {
        if (backBuffer != null)
        {
            if (backBuffer != sharedBufferA)
            {
                backBuffer.Dispose();
            }
        }

        base.Dispose();
    }

    /// <summary>
    /// The key handler is attached to the owner's window, so keys pressed anywhere in that window
    /// reach HandleKeyDown as the routed event bubbles. IsManipulationEnabled is needed for WPF to
    /// raise the manipulation events that the overrides below use to detect multi-touch.
    /// </summary>
    private void HookInputEvents()
    {
        if (ownerForm != null)
        {
            ownerForm.Window.KeyDown += new System.Windows.Input.KeyEventHandler(HandleKeyDown);
        }

        this.MouseMove += new System.Windows.Input.MouseEventHandler(HandleMouseMove);
        this.MouseDown += new System.Windows.Input.MouseButtonEventHandler(HandleMouseDown);
        this.MouseUp += new System.Windows.Input.MouseButtonEventHandler(HandleMouseUp);
        this.TouchDown += new System.EventHandler<System.Windows.Input.TouchEventArgs>(HandleTouchDown);
        this.TouchUp += new System.EventHandler<System.Windows.Input.TouchEventArgs>(HandleTouchUp);
        this.TouchMove += new System.EventHandler<System.Windows.Input.TouchEventArgs>(HandleTouchMove);
        this.IsManipulationEnabled = true;
    }

    public void OnAttachedHook()
    {
    }

    /// <summary>
    /// Counts the current manipulators; more than one means multi-touch. When multi-touch starts
    /// during a press or drag, the press is ended at the last recorded point, as if released there,
    /// and the press state is reset.
    /// </summary>
    private void UpdateManipulatorCount(System.Collections.Generic.IEnumerable<System.Windows.Input.IManipulator> manipulators)
    {
        int count = 0;
        foreach (var x in manipulators)
        {
            count++;
        }

        var isMultiTouch = count > 1;
        if (multiTouchActive != isMultiTouch)
        {
            multiTouchActive = isMultiTouch;
            if (isMultiTouch == true && (IsDragging == true || activeItem != null))
            {
                EndInput(lastInputPoint.X, lastInputPoint.Y);
                activeItem = null;
                IsDragging = false;
            }
        }
    }

    /// <summary>
    /// Manipulation events mark touch as active, so the mouse handlers stay quiet while the gesture
    /// runs.
    /// </summary>
    protected override void OnManipulationDelta(System.Windows.Input.ManipulationDeltaEventArgs e)
    {
        touchActive = true;
        UpdateManipulatorCount(e.Manipulators);
        base.OnManipulationDelta(e);
    }

    protected override void OnManipulationStarting(System.Windows.Input.ManipulationStartingEventArgs e)
    {
        touchActive = true;
        UpdateManipulatorCount(e.Manipulators);
        base.OnManipulationStarting(e);
    }

    protected override void OnManipulationCompleted(System.Windows.Input.ManipulationCompletedEventArgs e)
    {
        touchActive = false;
        base.OnManipulationCompleted(e);
    }

    /// <summary>
    /// Scales a WPF position into canvas units by multiplying by the inverse screen scale and
    /// truncating. If the inverse were 0.5, (201.6, 99.9) would become (100, 49). It also stores
    /// the point offset by the canvas and form positions as the static last mouse position.
    /// </summary>
    private System.Drawing.Point ToCanvasPoint(System.Windows.Point position, bool fromTouch = false)
    {
        var point = new System.Drawing.Point((int)(position.X * lorriRo.Constants.ScreenScaleX_Inv), (int)(position.Y * lorriRo.Constants.ScreenScaleY_Inv));
        lorriRo.Forms.iMouseEventArgs.LastMousePosition = new System.Drawing.Point(point.X + this.Left + ownerForm.Left, point.Y + this.Top + ownerForm.Top);
        return point;
    }

    private System.Drawing.Point GetTouchPosition(System.Windows.Input.TouchEventArgs args)
    {
        var position = args.GetTouchPoint(null).Position;
        return ToCanvasPoint(position, true);
    }

    /// <summary>
    /// Touch capture keeps move and up events coming to this canvas after the finger leaves its
    /// bounds.
    /// </summary>
    private void HandleTouchDown(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (IsInteractive == true)
        {
            return;
        }

        touchActive = true;
        e.Handled = true;
        var point = GetTouchPosition(e);
        this.CaptureTouch(e.TouchDevice);
        BeginInput(point.X, point.Y);
    }

    /// <summary>
    /// Capture is released before the press is ended, and touchActive is cleared so mouse input is
    /// accepted again.
    /// </summary>
    private void HandleTouchUp(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (IsInteractive == true)
        {
            return;
        }

        touchActive = false;
        e.Handled = true;
        this.ReleaseTouchCapture(e.TouchDevice);
        var point = GetTouchPosition(e);
        EndInput(point.X, point.Y);
    }

    private void HandleTouchMove(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (IsInteractive == true)
        {
            return;
        }

        e.Handled = true;
        touchActive = true;
        var point = GetTouchPosition(e);
        MoveInput(point.X, point.Y);
    }

    /// <summary>
    /// Key-up and key-down are forwarded to the owner form after the base handling runs.
    /// </summary>
    protected override void OnPreviewKeyUp(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyUp(e);
        if (ownerForm != null)
        {
            ownerForm.OnCanvasKeyUp(e);
        }
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (ownerForm != null)
        {
            ownerForm.ProcessKeyDown(e);
        }
    }

    public void InvalidateCanvas()
    {
        this.Invalidate();
    }

    /// <summary>
    /// The field is read once into a local, so a buffer swapped in by another call between the null
    /// check and the blit is not seen half-way.
    /// </summary>
    public void DrawBackBuffer(System.Windows.Media.DrawingContext context)
    {
        var buffer = backBuffer;
        if (buffer == null)
        {
            return;
        }

        buffer.BlitScaledImage(context, Width, Height);
    }

    /// <summary>
    /// The position is set through Margin in scaled screen units, while Size stays in canvas units.
    /// A buffer of the wrong size is dropped, unless it is sharedBufferA, so the next
    /// EnsureBackBuffer creates one at the new size.
    /// </summary>
    public void SetBounds2(int x, int y, int width, int height)
    {
        this.Margin = new System.Windows.Thickness(x * lorriRo.Constants.ScreenScaleX, y * lorriRo.Constants.ScreenScaleY, 0, 0);
        Size = new System.Drawing.Size(width, height);
        if (backBuffer != null)
        {
            if (backBuffer.Width != width || backBuffer.Height != height)
            {
                if (backBuffer != sharedBufferA)
                {
                    backBuffer.Dispose();
                    backBuffer = null;
                }
            }
        }
    }

    /// <summary>
    /// A new mouse press is refused while a press or drag is already in progress, so a second
    /// button cannot start another press.
    /// </summary>
    private void HandleMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (IsInteractive == true)
        {
            return;
        }

        if (touchActive == true)
        {
            return;
        }

        if (IsDragging == true || activeItem != null)
        {
            return;
        }

        e.Handled = true;
        this.CaptureMouse();
        var point = ToCanvasPoint(e.GetPosition(null));
        BeginInput(point.X, point.Y);
    }

    private void HandleMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Capture is released before any check, so it is freed even when the release itself is
        // ignored.
        this.ReleaseMouseCapture();
        if (IsInteractive == true)
        {
            return;
        }

        if (touchActive == true)
        {
            return;
        }

        var point = ToCanvasPoint(e.GetPosition(null));
        EndInput(point.X, point.Y);
    }

    private void HandleMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (IsInteractive == true)
        {
            return;
        }

        if (touchActive == true)
        {
            return;
        }

        var point = ToCanvasPoint(e.GetPosition(null));
        MoveInput(point.X, point.Y);
    }

    /// <summary>
    /// NumPad8 and NumPad2 scroll the owner's content panel by half a page and do nothing when
    /// there is no panel. Return raises ReturnPressed.
    /// </summary>
    private void HandleKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case global::System.Windows.Input.Key.NumPad8:
                {
                    if (ownerForm.ContentPanel != null)
                    {
                        ownerForm.ContentPanel.ScrollBar.ScrollHalfPageUp();
                        return;
                    }

                    break;
                }

            case global::System.Windows.Input.Key.NumPad2:
                {
                    if (ownerForm.ContentPanel != null)
                    {
                        ownerForm.ContentPanel.ScrollBar.ScrollHalfPageDown();
                        return;
                    }

                    break;
                }

            case global::System.Windows.Input.Key.Return:
                {
                    var handler = ReturnPressed;
                    if (handler != null)
                    {
                        handler();
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Paints nothing, not even the base content, while the owner form has no flag set or its IsHidden
    /// flag is set; otherwise the back buffer is blitted first and the base render runs afterwards.
    /// </summary>
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        if (ownerForm != null && ownerForm.IsHidden == false)
        {
            DrawBackBuffer(dc);
        }
        else
        {
            return;
        }

        base.OnRender(dc);
    }

    /// <summary>
    /// Always false.
    /// </summary>
    public bool IsSuppressed
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Only an existing buffer is replaced at the new size; with no buffer yet, EnsureBackBuffer
    /// creates one at the next draw.
    /// </summary>
    protected override void OnSizeChanged()
    {
        base.OnSizeChanged();
        var buffer = backBuffer;
        if (buffer == null)
        {
            return;
        }

        if (buffer.Width != Width || buffer.Height != Height)
        {
            buffer.Dispose();
            backBuffer = new System.Drawing.Bitmap(Width, Height);
        }
    }
}
