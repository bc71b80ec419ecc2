/*
 * Shows a filed flight plan's briefing as a list of section captions, and opens a second modal
 * dialog with a section's text when a caption is selected. BriefingDialog builds its title bar,
 * the section list and Refresh/Close buttons, picks which button to highlight from the plan's
 * state and the briefing's age, then fills the list from the briefing. Refresh swaps the list for
 * a single placeholder entry, fetches a new briefing through Filing.GetBriefing, then rebuilds the
 * title and the list. TryAccept and OnClosing both treat an empty list as a failure and set the
 * result to Cancel.
 */
using System;
using System.Drawing;
using System.Threading;

using lorriRo;
using static lorriRo.FlightPlan;

class BriefingDialog : FormBase
{
    public static ThemedPen headerStyle = new ThemedPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));
    public static iColor headerColor = new iColor(iColors.White, iColors.Black);

    /// <summary>
    /// The plan whose Briefing is shown; it is read again on every rebuild, so a refresh that
    /// replaces the briefing shows up in the title and list.
    /// </summary>
    private FiledPlan mxfpFlightPlan;
    private SelectableList<Briefing.Section> mszSectionBar;
    private PushButton mcsRefresh;
    private PushButton mcsClose;
    /// <summary>
    /// Set when the screen is narrower than 760; this doubles the title bar height and picks a
    /// different separator between the two title lines.
    /// </summary>
    private bool mbNarrowLayout;
    /// <summary>
    /// Holds the section most recently selected; mmDisplaySectionDetail reads it rather than the
    /// list.
    /// </summary>
    private Briefing.Section msFocusedSection;

    public BriefingDialog(IForm onwerForm, FiledPlan fpToRefile) : base(onwerForm, true)
    {
        mxfpFlightPlan = fpToRefile;
        BuildControls();
    }

    protected void BuildControls()
    {
        ShowTitleBar();

        mbNarrowLayout = Constants.Width < 760;

        TimeSpan timeTilArrival = mxfpFlightPlan.GetTimeTilArrival();
        // Refresh stays possible until 30 minutes past the expected arrival: at -20 minutes
        // TotalMinutes is -20 > -30 and refresh is enabled, while at -45 it is disabled, as it is
        // for expired or completed plans.
        bool canRefresh = !mxfpFlightPlan.IsExpired && !mxfpFlightPlan.IsCompleted && timeTilArrival.TotalMinutes > -30d;
        bool isValid = mxfpFlightPlan.Briefing.IsValid(mxfpFlightPlan);

        Title = StringTable.Lookup(237493);

        if (mbNarrowLayout)
            TitleBar.Height *= 2;

        TitleBar.Font = Constants.IsCompactLayout ? FontScaling.Font16Bold : FontScaling.Font18Bold;

        mmBindTitle();

        int y = TitleBar.Bottom + 5;
        // Leaves room below the list for a 15-pixel margin and one row of buttons.
        int height = Height - y - 15 - PushButton.DefaultSize;
        mszSectionBar = new SelectableList<Briefing.Section>(this, 2, y, Width - 4, height);
        mszSectionBar.ContentChanged += new Action<SelectableList<Briefing.Section>>(OnSectionBarFocusedItemChange);
        ContentPanel = mszSectionBar;

        y = ContentPanel.Bottom + 8;
        int x = 10;
        // Two equal buttons with 10-pixel margins on the sides and between them: at Width 800 each
        // is (800-30)/2 = 385 wide, Refresh at x=10 and Close at 405.
        int width = (Width - 30) / 2;

        mcsRefresh = AddButton(StringTable.Lookup(118071), x, y, width, OnRefreshClicked);
        mcsRefresh.Enabled = canRefresh;

        x = mcsRefresh.Right + 10;

        mcsClose = AddButton(StringTable.Lookup(237469), x, y, width, OnCloseClicked);

        // Refresh is highlighted by default, but not when it is disabled or the plan is active
        // while in flight.
        bool highlightRefresh = true;
        if (!canRefresh || (mxfpFlightPlan.IsActive && FlightPhaseManager.Instance.IsInFlight))
            highlightRefresh = false;

        TimeSpan age = mxfpFlightPlan.Briefing.GetAge();
        bool isFresh = age.TotalMinutes < 45d;
        // A valid briefing under 45 minutes old also moves the highlight to Close, so a
        // 30-minute-old valid briefing highlights Close.
        if (isValid & isFresh)
            highlightRefresh = false;

        mcsRefresh.Highlighted = highlightRefresh;
        mcsClose.Highlighted = !highlightRefresh;

        mmBuildListItems();

        FinishLayout();
    }

    #region Binding

    public Briefing.Section CurrentSection
    {
        get { return mszSectionBar.SelectedItem; }
    }

    private void mmBindTitle()
    {
        TimeSpan timeTilArrival = mxfpFlightPlan.GetTimeTilArrival();
        // This check leaves out IsCompleted, unlike the one in BuildControls, so a completed plan
        // gets no suffix here from this test.
        bool canRefresh = !mxfpFlightPlan.IsExpired && timeTilArrival.TotalMinutes > -30d;

        var briefing = mxfpFlightPlan.Briefing;

        bool isValid = briefing.IsValid(mxfpFlightPlan);

        string title = StringTable.Lookup(237493);

        // Only one suffix is added; an invalid briefing takes precedence over one that can no
        // longer be refreshed.
        if (!isValid)
            title += StringTable.Lookup(237502);
        else if (!canRefresh)
            title += StringTable.Lookup(237448);

        DateTime timeStamp = briefing.TimeStampUTC.ToLocalTime();

        TimeSpan age = briefing.GetAge();
        Time delay = Time.FromMilliseconds((long)age.TotalMilliseconds);

        // Ages of 10 hours or more are rounded to whole hours: 10 h 40 min becomes 11 h, while 9 h
        // 50 min is shown unrounded.
        if (delay.ToHours() >= 10d)
        {
            delay = Time.FromHours(Math.Round(delay.ToHours()));
        }

        string subtitle = StringTable.Lookup(48355) + FiledPlan.GetDisplayDurationFormat(delay.Milliseconds) + StringTable.Lookup(237458);

        string separator = mbNarrowLayout ? StringTable.Lookup(237464) : StringTable.Lookup(61573);

        string sub2 = StringTable.Lookup(36769) + FiledPlan.GetDisplayTimeFormat(timeStamp) + StringTable.Lookup(36248);

        TitleBar.Text = title + subtitle + separator + sub2;
    }

    #endregion

    #region Event Handling

    private void OnSectionBarFocusedItemChange(SelectableList<Briefing.Section> list)
    {
        try
        {
            var currentItem = CurrentSection;
            // A cleared selection gives null here, so clearing the list selection never opens a
            // section dialog.
            if (currentItem != null)
            {
                msFocusedSection = currentItem;
                mmDisplaySectionDetail();
            }
        }
        catch (Exception oops)
        {
            // Errors are logged and kept from reaching the list's event caller.
            Log.ErrorLimited(StringTable.Lookup(237548), oops);
        }
    }

    private void OnRefreshClicked(ControlBase btnRefresh, Point clickPoint)
    {
        mszSectionBar.ClearControls();
        // The placeholder entry carries no section, so selecting it opens nothing.
        mszSectionBar.Add(StringTable.Lookup(237535), null);
        mszSectionBar.AlwaysLimitTextWidth = true;
        mszSectionBar.SelectedIndex = 0;

        mszSectionBar.RequestRedraw(StringTable.Lookup(237073));
        // Pauses 40 ms after the redraw request, before the briefing fetch that follows on this
        // thread.
        Thread.Sleep(40);

        Filing.GetBriefing(mxfpFlightPlan, 1);

        mmBindTitle();

        mcsRefresh.Highlighted = false;
        mcsClose.Highlighted = true;

        // Rebuilding clears the placeholder and lists the sections of the briefing now held by the
        // plan.
        mmBuildListItems();

        mszSectionBar.RequestRedraw(StringTable.Lookup(237119));
        ContentCanvas.RequestRender(StringTable.Lookup(237119));
    }

    private void OnCloseClicked(ControlBase btn, Point clickPoint)
    {
        m_DialogResult = iDialogResult.OK;
        // Clearing the selection before Close keeps a stale section from staying selected.
        mszSectionBar.SelectedItem = null;
        Close();
    }
    #endregion

    private void mmDisplaySectionDetail()
    {
        Briefing.Section section = msFocusedSection;

        if (section == null) return;

        SectionDialog dlg = new SectionDialog(this, section);
        dlg.ShowDialog();

        // Resetting both the index and the item after the modal returns lets the same section be
        // chosen again.
        mszSectionBar.SelectedIndex = -1;
        mszSectionBar.SelectedItem = null;
        mszSectionBar.RequestRedraw(StringTable.Lookup(237156));
    }

    protected override bool TryAccept()
    {
        // Closes these other forms before this dialog is centred and maximised over the main form.
        FormBase.CloseForms(new FormBase[] { RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current });

        AppState.MainForm.CenterAndMaximizeChildForm(this);
        IsModal = true;
        AutoClose = false;
        mszSectionBar.SelectedItem = null;

        base.TryAccept();
        RefreshLayout();

        // With no sections to show, the message is queued for the next tick rather than shown
        // inside TryAccept, and acceptance fails with Cancel.
        if (mszSectionBar.items.Count == 0)
        {
            Platform.Instance.ExecuteOnNextTick(delegate
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(237283), StringTable.Lookup(235834), iMessageBox.Buttons.OK);
            });
            m_DialogResult = iDialogResult.Cancel;
            return false;
        }

        ContentPanel.RequestRedraw(StringTable.Lookup(237174));
        return true;
    }

    protected override void OnClosing()
    {
        base.OnClosing();

        // Runs after the base closing logic, so an empty list still forces a Cancel result
        // whatever was set before.
        if (mszSectionBar.items.Count == 0)
        {
            iMessageBox.ShowModal(Owner, StringTable.Lookup(237142), StringTable.Lookup(237202), iMessageBox.Buttons.OK);
            m_DialogResult = iDialogResult.Cancel;
        }
    }

    private void mmBuildListItems()
    {
        var items = mszSectionBar;

        items.ClearControls();

        mszSectionBar.defaultBackground = Constants.IsCompactLayout ? FontScaling.Font14Bold : FontScaling.Font16Bold;

        var briefing = mxfpFlightPlan.Briefing;

        try
        {
            // Sections that have text come first in briefing order; sections with empty text
            // follow in a second pass with the regular-weight style.
            foreach (var section in briefing.Sections)
                if (!string.IsNullOrEmpty(section.Text))
                    mszSectionBar.Add(section.Caption, section);

            foreach (var section in briefing.Sections)
                if (string.IsNullOrEmpty(section.Text))
                    mszSectionBar.Add(section.Caption, section).style = eBriefingStyleSection;
        }
        catch { }
    }

    /// <summary>
    /// Chosen once when the class is initialised, from the compact-layout setting at that time.
    /// </summary>
    private static FieldStyle eBriefingStyleSection = new FieldStyle() { Renderer = Constants.IsCompactLayout ? FontScaling.Font14Regular : FontScaling.Font16Regular };
}

class SectionDialog : FormBase
{
    public static ThemedPen bodyStyle = new ThemedPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));
    public static iColor bodyColor = new iColor(iColors.White, iColors.Black);

    private Briefing.Section msSection;
    protected PushButton closeButton;

    public SectionDialog(IForm onwerForm, Briefing.Section section) : base(onwerForm, true)
    {
        msSection = section;
        BuildLayout();
    }

    protected void BuildLayout()
    {
        ShowTitleBar();

        Title = msSection.Caption;
        TitleBar.Font = Constants.IsCompactLayout ? FontScaling.Font16Bold : FontScaling.Font18Bold;

        int y = TitleBar.Bottom + 5;
        int height = Height - y - 15 - PushButton.DefaultSize;
        // The content panel's height comes from the same title-bar-and-button margins used in
        // BriefingDialog.
        ContentPanel = new ContentPanel2((IForm)this, 2, TitleBar.Height + 2, Width - 4, height);

        string txt = msSection.Text;
        if (string.IsNullOrEmpty(txt))
        {
            // Sections with no text still open, showing a fixed string instead.
            txt = StringTable.Lookup(235799);
        }

        BitmapFont font = FontScaling.Font14Regular;
        // The label height is the wrapped text's height at the panel's width, so long text gets a
        // label tall enough to hold all its lines.
        Size textSize = FontScaling.ScaleFont(font).MeasureWrapped(txt, ContentPanel.Width);

        LabelLayer content = ContentPanel.AddControl(new LabelLayer(txt, new Rectangle(0, 0, ContentPanel.Width, textSize.Height), 0, font, null, null));
        content.AutoSize = false;
        content.InsetX = 0;

        y = ContentPanel.Bottom + 10;
        int x = 10;

        // A single Close button spans the width with 10-pixel margins on each side.
        closeButton = AddButton(StringTable.Lookup(235898), x, y, Width - 2 * x, OnCloseClicked);

        FinishLayout();
    }

    private void OnCloseClicked(ControlBase btn, Point clickPoint)
    {
        m_DialogResult = iDialogResult.OK;
        Close();
    }

    protected override bool TryAccept()
    {
        // Accepting always succeeds; any return value from the base call is ignored.
        base.TryAccept();
        return true;
    }
}
