/*
 * Keeps one on-screen window for the alerts held by the alerting manager, with a static list of
 * active alerts and a current selection shared by static and instance code. Initialize subscribes
 * to the manager's update event. Each update merges the manager's unacknowledged, acknowledged and
 * inhibited lists into activeAlerts, may jump the selection to a new, more severe warning and
 * block input briefly, and prunes stale entries. ShowAlertWindow creates and places the single
 * instance, while UpdateView and UpdateButtons rebuild the header, the detail panel, the colours
 * and the icons from currentAlert. Initialize must run before any window is built, because the
 * constructor reads alertManager and both layouts read acknowledgedIcons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using lorriRo;

internal class AlertForm : FormBase
{
    /// <summary>
    /// The single window. OnClosed clears it only when the closing form is this one, so a newer
    /// instance is never dropped.
    /// </summary>
    private static AlertForm instance;
    private bool isMinimized;
    /// <summary>
    /// Both heights are set by the layout builders, and ApplyExpandedState switches Height between
    /// them.
    /// </summary>
    private int expandedHeight;
    private int collapsedHeight;
    /// <summary>
    /// Indexed by the alert's severity cast to int in UpdateButtons, so there are five entries, one
    /// per value from 0 to 4. With no current alert, entry 1 is used.
    /// </summary>
    private lorriRo.iColor[] severityColors;

    public readonly lorriRo.RouteData.RouteData_CurrentProjection RouteData;
    private PushButton optionsButton;
    private TextField headerText;
    private PushButton acknowledgeButton;
    private PushButton nextButton;
    private PushButton previousButton;
    private LabelLayer counterLabel;
    private PushButton expandButton;
    private PushButton settingsButton;
    private ImageLayer2 severityIcon;
    /// <summary>
    /// Static, so the check of the saved location against the right and bottom edges in CanClose
    /// runs only once per process.
    /// </summary>
    private static bool positionValidated;
    /// <summary>
    /// savedLocation is the last location written to the state store. lastLocation lets UpdateView
    /// tell a user drag from a move the code made itself.
    /// </summary>
    private Point savedLocation;
    private Point lastLocation;
    private static lorriRo.iColor warningColor = new lorriRo.iColor(lorriRo.iColors.Red_Dim, lorriRo.iColors.Red_Dim);
    /// <summary>
    /// Lets the highlight survive each rebuild of the detail panel, because rows are matched by
    /// ReportID and not by control.
    /// </summary>
    private int selectedReportId;
    private LabelLayer selectedReportLabel;
    /// <summary>
    /// Together with detailAlert, this limits how often the detail panel is rebuilt for the same
    /// alert.
    /// </summary>
    private lorriRo.Time detailRefreshTime;
    private Alert detailAlert;
    /// <summary>
    /// pendingTop is a Y that the next UpdateView applies. restoreTop is the Y the window had
    /// before expanding pushed it up, and it is given back on collapse or close.
    /// </summary>
    private int? pendingTop;
    private int? restoreTop;
    private bool isExpanded;
    private static AlertManager alertManager;
    /// <summary>
    /// Starts true so that the first RefreshAlerts(false) does real work.
    /// </summary>
    private static bool alertsChanged = true;
    /// <summary>
    /// List position and each alert's SortIndex are kept equal. Merge order is unacknowledged, then
    /// acknowledged, then inhibited, each group sorted by descending priority level.
    /// </summary>
    internal static readonly List<Alert> activeAlerts = new List<Alert>();
    /// <summary>
    /// After SelectCurrent, currentAlert is activeAlerts[currentIndex], or null when the list is
    /// empty.
    /// </summary>
    private static int currentIndex = 0;
    private static Alert currentAlert;
    /// <summary>
    /// Set by AddAlert during a merge, then consumed and cleared by the same RefreshAlerts call.
    /// </summary>
    private static Alert priorityAlert = null;
    /// <summary>
    /// Recounted from zero on each merge. It is decremented when an alert is acknowledged here or
    /// when an unacknowledged alert is removed, and AcknowledgeCurrent closes a collapsed window
    /// once it reaches zero.
    /// </summary>
    private static int unacknowledgedCount = 0;
    /// <summary>
    /// Time.Zero means the current alert has not yet been seen stale. SelectCurrent resets it
    /// whenever the selection changes.
    /// </summary>
    private static lorriRo.Time staleSince = lorriRo.Time.Zero;
    /// <summary>
    /// All three are loaded once by Initialize. Both arrays are indexed by severity.
    /// </summary>
    private static Bitmap[] alertIcons;
    private static Bitmap[] acknowledgedIcons;
    private static Bitmap staleIcon;
    /// <summary>
    /// Time.Zero means no block is in effect.
    /// </summary>
    private static lorriRo.Time inputBlockedUntil = lorriRo.Time.Zero;
    private static string[] severityLabels = new string[] { StringTable.Lookup(9278), StringTable.Lookup(177948), StringTable.Lookup(178019), StringTable.Lookup(9690), StringTable.Lookup(178026) };

    /// <summary>
    /// Re-applies the buttons, colours and icon of an open window when night mode changes. When no
    /// window exists it does nothing.
    /// </summary>
    static AlertForm()
    {
        AppState.NightModeChanged += OnRefreshRequested;
    }

    private static void OnRefreshRequested()
    {
        if (AlertForm.Instance != null) AlertForm.Instance.UpdateButtons();
    }

    public static AlertForm Instance
    {
        get { return AlertForm.instance; }
        private set { AlertForm.instance = value; }
    }

    /// <summary>
    /// While a modal form is showing, the call re-queues itself after the next map paint, and it
    /// keeps doing so until no modal form remains.
    /// </summary>
    public static void ShowAlertWindow(bool expand)
    {
        if (FormBase.ModalForm != null)
        {
            AppState.Map.ExecuteAfterNextPaint(delegate
            {
                ShowAlertWindow(expand);
            });
            return;
        }

        if (AlertForm.Instance == null) AlertForm.Instance = new AlertForm(AppState.MainForm);

        // An already visible window is left where it is, so repeated calls do not move it.
        if (AlertForm.Instance.Visible) return;

        string mode = expand ? StringTable.Lookup(177985) : StringTable.Lookup(178033);
        lorriRo.Log.Info(StringTable.Lookup(178005), new object[] { mode });
        AlertForm.Instance.IsMinimized = expand;
        AlertForm.Instance.Show();

        Point location = AppState.StateStore.AlertFormLocation;
        // The saved spot is used only if Y is more than 100 px above the bottom edge and X is
        // above -10. For example, on a screen 480 high, Y=400 fails because 400 is not below 380.
        if (location.Y < lorriRo.Constants.Height - 100 && location.X > -10)
        {
            AlertForm.Instance.Location = location;
            AlertForm.Instance.ActivateForm();
        }
        else
        {
            AppState.StateStore.AlertFormLocation = new Point(-1, -1);   //This will cause default to be used next time.
        }
    }

    /// <summary>
    /// Raised at the end of every UpdateView that gets past the empty-list early return.
    /// </summary>
    public static event Action<lorriRo.IForm> FormShown;

    public bool IsMinimized
    {
        get { return isMinimized; }
        private set { isMinimized = value; }
    }

    private ImageScrollBar ScrollBar
    {
        get { return ContentPanel.ScrollBar; }
    }

    private BitmapFont detailFont = FontScaling.Font13Bold;
    private lorriRo.Time resumeDeadline = lorriRo.Time.MinimumValue;
    private bool resumeArmed = true;

    /// <summary>
    /// Reads alertManager, so Initialize must already have run.
    /// </summary>
    private AlertForm(lorriRo.IForm owner) : base(owner, false)
    {
        RouteData = alertManager.RouteData;

        BuildLayout();
    }

    private void BuildLayout()
    {
        detailFont = FontScaling.Font13Bold;
        // The compact layout is used only when the layout is both compact and portrait. Every
        // other case gets the standard one.
        if (lorriRo.Constants.IsCompactLayout && lorriRo.Constants.IsPortraitMode)
            BuildCompactLayout();
        else
            BuildStandardLayout();

        ControlBase.EqualizeFontSizes(new ControlBase[] { acknowledgeButton, optionsButton, settingsButton, expandButton });
    }

    /// <summary>
    /// Builds a 480-wide window: an icon and header text on top, then a row of four buttons, and
    /// below them the detail panel, the counter and the paging buttons. The window starts collapsed
    /// at the height of the button row.
    /// </summary>
    private void BuildCompactLayout()
    {
        AddFormBase(0, 0, 480, 110, null);
        ContentCanvas.IsLocked = true;
        ShowsCloseButton = false;

        #region Header

        int left = 4;
        int top = 5;
        const int iconSize = 45;
        int labelHeight = PushButton.DefaultSize;
        this.severityIcon = this.AddControl<ImageLayer2>(new ImageLayer2(new Rectangle(left, top, iconSize, iconSize), null));
        AddDragHandle(severityIcon);

        left = severityIcon.Right + 5;
        // The header takes the rest of the width. Here that is 480 - 5 - (4 + 45 + 5) = 421.
        int headerWidth = Width - 5 - left;
        this.headerText = this.AddControl<TextField>(new TextField(StringTable.Lookup(178061), new Rectangle(left, top, headerWidth, iconSize), 5, FontScaling.Font14Bold));
        AddDragHandle(headerText);
        // Clicking the header text toggles expansion, the same as the expand button.
        headerText.Click += new System.Action<ControlBase, Point>(OnExpandClicked);
        const int spacing = 4;
        top = headerText.Bottom + 5;
        left = 4;
        #endregion

        #region Buttons

        // Three buttons of 110 plus one of 128 plus three gaps of 4 come to 470. Starting at x=4,
        // the row ends at 474, inside the 480 width.
        int buttonWidth = 110;
        int acknowledgeWidth = 128;
        this.expandButton = AddButton(StringTable.Lookup(178102), left, top, buttonWidth, new System.Action<ControlBase, Point>(OnExpandClicked));
        left = expandButton.Right + spacing;
        this.settingsButton = AddButton(StringTable.Lookup(117309), left, top, buttonWidth, new System.Action<ControlBase, Point>(OnSettingsClicked));
        left = settingsButton.Right + spacing;
        this.optionsButton = AddButton(StringTable.Lookup(178094), left, top, buttonWidth, new System.Action<ControlBase, Point>(OnOptionsClicked));
        left = optionsButton.Right + spacing;
        this.acknowledgeButton = AddButton(StringTable.Lookup(61469), left, top, acknowledgeWidth, new System.Action<ControlBase, Point>(OnAcknowledgeClicked));
        acknowledgeButton.zwo = true;

        // Everything below this point is hidden until the window expands to expandedHeight.
        collapsedHeight = acknowledgeButton.Bottom + 5;
        ControlBase.EqualizeFontSizes(new ControlBase[] { expandButton, optionsButton, acknowledgeButton });
        Height = collapsedHeight;
        #endregion

        #region Details

        left = 7;
        top = acknowledgeButton.Bottom + 7;
        // The panel is 200 high and inset 7 px on each side, which makes it 466 wide here.
        this.ContentPanel = new ContentPanel2(this, left, top, Width - 2 * left, 200);
        // The frame starts 2 px outside the panel's top-left corner and is 4 px taller than the
        // panel.
        OutlinedLayer frame = this.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(left - 2, top - 2, ContentPanel.Width + 42 + 3, ContentPanel.Height + 4), null));
        frame.OutlinePen = MapStyleCatalog.BlackPen2;
        top = frame.Bottom + 3;

        this.counterLabel = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(178071), new Rectangle(left, top, 150, labelHeight), 0, FontScaling.Font13Bold, null, null));

        const int pageButtonWidth = 100;
        // Next is right-aligned 5 px from the edge and Previous sits 5 px to its left: x = 375 and
        // x = 270 at width 480.
        left = Width - 5 - pageButtonWidth;
        this.nextButton = AddButton(StringTable.Lookup(178053), left, top, pageButtonWidth, new System.Action<ControlBase, Point>(OnNextClicked));
        left = nextButton.Left - 5 - pageButtonWidth;
        this.previousButton = AddButton(StringTable.Lookup(178109), left, top, pageButtonWidth, new System.Action<ControlBase, Point>(OnPreviousClicked));
        expandedHeight = nextButton.Bottom + 5;
        #endregion

        // The window shows the first acknowledged icon until UpdateButtons chooses one for a real
        // alert.
        severityIcon.ImageBitmap = acknowledgedIcons[0];

        // The order must match the severity values, because UpdateButtons indexes this array with
        // the severity cast to int.
        this.severityColors = new lorriRo.iColor[] {
            new lorriRo.iColor(Color.FromArgb(96, 192, 255), Color.FromArgb(40, 70, 150)),
            new lorriRo.iColor(Color.FromArgb(222, 222, 64), Color.FromArgb(140, 140, 35)),
            new lorriRo.iColor(Color.FromArgb(255, 180, 42), Color.FromArgb(150, 100, 24)),
            new lorriRo.iColor(Color.FromArgb(255, 120, 120), Color.FromArgb(150, 40, 40)),
            new lorriRo.iColor(Color.FromArgb(192, 32, 192), Color.FromArgb(100, 22, 100))
        };

        // Lets OnRenderComplete keep the window redrawing while the current alert is stale.
        AppState.Map.RenderComplete += OnRenderComplete;
        Window.mvb = true;
        FinishLayout();
        UpdateTopMost();
        AlwaysAcceptsInput = true;
    }

    /// <summary>
    /// Follows the same sequence as the compact layout, but with a width of 600 or 690, wider
    /// buttons, a larger counter font and a 3 px bottom margin when expanded. It does not equalize
    /// fonts itself; BuildLayout does that afterwards for four buttons.
    /// </summary>
    private void BuildStandardLayout()
    {
        int width = FontScaling.isHighDensity ? 690 : 600;
        AddFormBase(0, 0, width, 110, null);
        ContentCanvas.IsLocked = true;
        ShowsCloseButton = false;

        #region Header

        int left = 4;
        int top = 5;
        const int iconSize = 45;
        int labelHeight = PushButton.DefaultSize;
        this.severityIcon = this.AddControl<ImageLayer2>(new ImageLayer2(new Rectangle(left, top, iconSize, iconSize), null));
        AddDragHandle(severityIcon);

        left = severityIcon.Right + 5;
        int headerWidth = Width - 5 - left;
        this.headerText = this.AddControl<TextField>(new TextField(StringTable.Lookup(178061), new Rectangle(left, top, headerWidth, iconSize), 5, FontScaling.Font14Bold));
        AddDragHandle(headerText);
        headerText.Click += new System.Action<ControlBase, Point>(OnExpandClicked);
        const int spacing = 4;
        top = headerText.Bottom + 5;
        left = 4;
        #endregion

        #region Buttons

        // Normal density: 3×144 + 147 + 12 = 591, ending at 595 inside 600. High density: 3×166 +
        // 171 + 12 = 681, ending at 685 inside 690.
        int buttonWidth = FontScaling.isHighDensity ? 166 : 144;
        int acknowledgeWidth = FontScaling.isHighDensity ? 171 : 147;
        this.expandButton = AddButton(StringTable.Lookup(178102), left, top, buttonWidth, new System.Action<ControlBase, Point>(OnExpandClicked));
        left = expandButton.Right + spacing;
        this.settingsButton = AddButton(StringTable.Lookup(117309), left, top, buttonWidth, new System.Action<ControlBase, Point>(OnSettingsClicked));
        left = settingsButton.Right + spacing;
        this.optionsButton = AddButton(StringTable.Lookup(178094), left, top, buttonWidth, new System.Action<ControlBase, Point>(OnOptionsClicked));
        left = optionsButton.Right + spacing;
        this.acknowledgeButton = AddButton(StringTable.Lookup(61469), left, top, acknowledgeWidth, new System.Action<ControlBase, Point>(OnAcknowledgeClicked));
        acknowledgeButton.zwo = true;

        collapsedHeight = acknowledgeButton.Bottom + 5;
        Height = collapsedHeight;
        #endregion

        #region Details

        left = 7;
        top = acknowledgeButton.Bottom + 7;
        this.ContentPanel = new ContentPanel2(this, left, top, Width - 2 * left, 200);
        OutlinedLayer frame = this.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(left - 2, top - 2, ContentPanel.Width + 42 + 3, ContentPanel.Height + 4), null));
        frame.OutlinePen = MapStyleCatalog.BlackPen2;
        top = frame.Bottom + 3;

        this.counterLabel = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(178071), new Rectangle(left, top, 150, labelHeight), 0, FontScaling.Font16Bold, null, null));

        const int pageButtonWidth = 100;
        left = Width - 5 - pageButtonWidth;
        this.nextButton = AddButton(StringTable.Lookup(178053), left, top, pageButtonWidth, new System.Action<ControlBase, Point>(OnNextClicked));
        left = nextButton.Left - 5 - pageButtonWidth;
        this.previousButton = AddButton(StringTable.Lookup(178109), left, top, pageButtonWidth, new System.Action<ControlBase, Point>(OnPreviousClicked));
        expandedHeight = nextButton.Bottom + 3;
        #endregion

        severityIcon.ImageBitmap = acknowledgedIcons[0];

        this.severityColors = new lorriRo.iColor[] {
            new lorriRo.iColor(Color.FromArgb(96, 192, 255), Color.FromArgb(40, 70, 150)),
            new lorriRo.iColor(Color.FromArgb(222, 222, 64), Color.FromArgb(140, 140, 35)),
            new lorriRo.iColor(Color.FromArgb(255, 180, 42), Color.FromArgb(150, 100, 24)),
            new lorriRo.iColor(Color.FromArgb(255, 120, 120), Color.FromArgb(150, 40, 40)),
            new lorriRo.iColor(Color.FromArgb(192, 32, 192), Color.FromArgb(100, 22, 100))
        };

        AppState.Map.RenderComplete += OnRenderComplete;
        Window.mvb = true;
        FinishLayout();
        UpdateTopMost();
        AlwaysAcceptsInput = true;
    }

    /// <summary>
    /// Only ever sets TopMost to true. Nothing here clears it.
    /// </summary>
    private void UpdateTopMost()
    {
        // If splash screen showing allow the alerts window to go behind it
        if (!(FormBase.ModalForm is MessageBoxForm))
        {
            TopMost = true;
        }
    }

    /// <summary>
    /// Enter acknowledges only a visible, unacknowledged current alert. The key is then still
    /// passed to the base handler.
    /// </summary>
    protected override void OnFormKeyDown(System.Windows.Forms.KeyEventArgs a)
    {
        if (a.KeyCode == System.Windows.Forms.Keys.Enter)
        {
            if (this.Visible && currentAlert != null && !currentAlert.IsAcknowledged)
                AcknowledgeCurrent();
        }

        base.OnFormKeyDown(a);
    }

    /// <summary>
    /// Resets the shared selection and scroll, collapses the window, clears the list and rebuilds
    /// it from the manager with a forced refresh. It then chooses a position and returns the base
    /// result.
    /// </summary>
    protected override bool CanClose()
    {
        AppState.MapEventRouter.UpdateAlertIndicator();
        UpdateTopMost();
        ContentCanvas.ArmClickWindow();
        currentIndex = 0;
        ScrollBar.ScrollPosition = 0;
        IsExpanded = false;
        optionsButton.Visible = true;
        staleSince = lorriRo.Time.Zero;
        currentAlert = null;
        activeAlerts.Clear();
        unacknowledgedCount = 0;
        RefreshAlerts(true);

        Point point = AppState.StateStore.AlertFormLocation;

        // (-1, -1) is the marker ShowAlertWindow stores to ask for the default position.
        bool offScreen = point.X == -1 && point.Y == -1;
        if (lorriRo.Constants.IsCompactLayout && !offScreen)
        {
            // In the compact layout, a saved point is rejected if X is below -10 or Y is below 0,
            // or if either lies within 30 px of the far edge.
            if (point.X < -10 || point.X > lorriRo.Constants.Width - 30 || point.Y < 0 || point.Y > lorriRo.Constants.Height - 30)
                offScreen = true;
        }

        if (!offScreen && !positionValidated)
        {
            // Rejects a spot that would push more than 10 px of the window past the right or
            // bottom edge. With a screen 800 wide and a form 600 wide, X=215 is rejected because
            // it exceeds 210.
            if (point.X > lorriRo.Constants.Width - Width + 10 ||
                point.Y > lorriRo.Constants.Height - Height + 10)
            {
                offScreen = true;
            }
        }

        positionValidated = true;

        if (offScreen)
        {
            // The default position is horizontally centred and shifted 10 px right, with its
            // collapsed bottom 72 px above the screen's bottom. For an 800-wide screen and a
            // 600-wide form, X = 10 + 100 = 110.
            Location = new Point(10 + ((lorriRo.Constants.Width - Size.Width) >> 1), lorriRo.Constants.Height - collapsedHeight - 72);
        }
        else
        {
            Location = point;
        }

        Bounds = new Rectangle(Location.X, Location.Y, Width, Height);

        // Keeping lastLocation in step stops UpdateView from reading this placement as a user
        // drag, which would clear restoreTop.
        lastLocation = Location;
        UpdateView();

        return base.CanClose();
    }

    protected override void OnFormClosing()
    {
        base.OnFormClosing();

        Point point = this.Location;

        // If expanding had pushed the window up, the Y from before expansion is the one saved.
        if (this.restoreTop.HasValue)
        {
            this.pendingTop = this.restoreTop;
            this.restoreTop = null;
            point.Y = this.pendingTop.Value;
        }

        pendingTop = null;

        // The store is written and saved only when the position actually changed.
        if (AppState.StateStore.AlertFormLocation != point)
        {
            AppState.StateStore.AlertFormLocation = point;
            AppState.StateStore.SaveIfNeeded(true);
        }
    }

    protected override void OnClosed()
    {
        // Instance is cleared before anything else, so a refresh that follows finds no window to
        // redraw.
        if (AlertForm.Instance == this)
        {
            AlertForm.Instance = null;
        }

        lorriRo.Log.Info(StringTable.Lookup(178150), new object[0]);

        base.OnClosed();

        if (AlertForm.alertManager != null)
        {
            AlertForm.alertManager.RaiseAlertsUpdated();
        }

        AppState.MapEventRouter.UpdateAlertIndicator();
        // Also closes the detail form's open menu if it is still visible.
        if (DetailForm.OpenMenu != null)
        {
            if (DetailForm.OpenMenu.Visible)
            {
                DetailForm.OpenMenu.Close();
            }
        }
    }

    protected override void OnShown()
    {
        base.OnShown();
    }

    protected override void OnAfterRefresh()
    {
        base.OnAfterRefresh();
        // Each completed refresh runs UpdateView, which is what keeps the window in step with the
        // alert list.
        UpdateView();
    }

    /// <summary>
    /// Expects currentAlert to be a TrafficAlert; UpdateView calls this only for the AirTraffic
    /// type. It copies the reports under the alert's ReportsLock, so the collection cannot change
    /// while it is enumerated, and builds the rows after the lock is released.
    /// </summary>
    private void AddTrafficReports(int width, ref int contentHeight)
    {
        TrafficAlert alert = currentAlert as TrafficAlert;
        List<TrafficReport> reports = null;

        lorriRo.Lock.Execute(alert.ReportsLock, StringTable.Lookup(178134), () =>
        {
            reports = new List<TrafficReport>(alert.Reports.Count);
            foreach (TrafficReport report in alert.Reports)
            {
                // Reports on the ground and reports below Inform severity are left out of the
                // panel.
                if (report.IsOnGround || report.AlertSeverity < lorriRo.Alerting.AlertSeverity.Inform)
                    continue;
                reports.Add(report);
            }
        });

        int top = 0;
        int left = 2;
        BitmapFont font = FontScaling.Font13Bold;

        // The count line, 35 px tall, is shown only when two or more reports are listed.
        if (reports.Count > 1)
        {
            this.ContentPanel.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(178175) + reports.Count, new Rectangle(left, top, width, 30), 0, font, null, null));
            top += 35;
        }

        foreach (TrafficReport report in reports)
        {
            this.AddTrafficReport(left, ref top, width, font, report);
        }
        // The caller uses the final row position as the scrollable content height.
        contentHeight = top;
    }

    /// <summary>
    /// Each report becomes three controls: a clickable 45×55 marker drawn by PaintTrafficMarker, an
    /// underlined summary label and a detail label. marker.Tag holds the summary label and the
    /// label's Tag holds the report, the chain that the painter and the click handler follow.
    /// </summary>
    private void AddTrafficReport(int left, ref int top, int width, BitmapFont font, TrafficReport report)
    {
        ContentPanel2 panel = ContentPanel;
        int rowHeight = FontScaling.isHighDensity ? 30 : 28;

        ShadedPaintLayer marker = panel.AddControl<ShadedPaintLayer>(new ShadedPaintLayer(new Rectangle(left, top, 45, 55), null, new System.Action<ControlBase, Graphics, Bitmap, Point>(PaintTrafficMarker)));
        marker.IsSelectable = true;
        marker.Click += new System.Action<ControlBase, Point>(OnTrafficReportClicked);
        int markerWidth = marker.Width + 5;
        left += markerWidth;
        width -= markerWidth;

        string callSign = report.CallSign != "" ? (StringTable.Lookup(122641) + report.CallSign + StringTable.Lookup(43839)) : "";
        // One decimal place is shown below 120,000 ft, and whole numbers from there up.
        int decimals = report.Distance.Feet < 120000 ? 1 : 0;
        lorriRo.Altitude altitude = report.Altitude;
        string altitudeText = altitude.IsValid ? altitude.Feet + StringTable.Lookup(169039) : StringTable.Lookup(169029);

        string clockHour = report.RelativeCourse.ToClockHour();
        string summary = report.Distance.ToStringNM(decimals) + StringTable.Lookup(36245) + clockHour + StringTable.Lookup(36245) + altitudeText + callSign;
        BitmapFont summaryFont = FontScaling.Font16BoldUnderline;
        // Reports at Warning or above get the dim red text. All others use the link colour.
        lorriRo.iColor textColor = report.AlertSeverity >= lorriRo.Alerting.AlertSeverity.Warning ? warningColor : lorriRo.iColors.UI.TextLink;

        LabelLayer summaryLabel = panel.AddControl<LabelLayer>(new LabelLayer(summary, new Rectangle(left, top, width, rowHeight), 0, summaryFont, null, textColor));
        // A rebuild gives back the highlight to the previously selected report by matching its ID.
        if (report.ReportID == this.selectedReportId)
        {
            summaryLabel.BorderPen = MapStyleCatalog.DarkRedPen4;
            this.selectedReportLabel = summaryLabel;
        }

        summaryLabel.IsActive = true;
        summaryLabel.Click += new System.Action<ControlBase, Point>(OnTrafficReportClicked);
        marker.Tag = summaryLabel;
        summaryLabel.Tag = report;

        // The detail line starts 2 px above the bottom of the summary row.
        top = top + (rowHeight - 2);

        string horizontalVelocityText = report.IsHorizontalVelocityAvailable ?
            (StringTable.Lookup(47853) + report.HorizontalVelocityKnots.ToString(StringTable.Lookup(169054)) + StringTable.Lookup(93946)) : "";
        string verticalVelocityText = "";
        if (report.IsVerticalVelocityAvailable)
        {
            int verticalSpeed = report.VerticalVelocityFeetPerMinute.FPM;
            // A rate below 25 fpm either way uses a fixed text with no number. Otherwise positive
            // and negative rates get different prefixes, followed by the signed value, so -500
            // prints with its minus sign.
            if (Math.Abs(verticalSpeed) < 25)
            {
                verticalVelocityText = StringTable.Lookup(177716);
            }
            else if (verticalSpeed > 0)
            {
                verticalVelocityText = StringTable.Lookup(177667) + verticalSpeed + StringTable.Lookup(122551);
            }
            else
            {
                verticalVelocityText = StringTable.Lookup(177677) + verticalSpeed + StringTable.Lookup(122551);
            }
        }
        string details = StringTable.Lookup(177688) + report.Heading.Degrees + StringTable.Lookup(13961) + horizontalVelocityText + verticalVelocityText;

        LabelLayer detailLabel = panel.AddControl<LabelLayer>(new LabelLayer(details, new Rectangle(left, top, width, rowHeight), 0, FontScaling.Font13Bold, null, null));
        // Rows are spaced 7 px apart.
        top = detailLabel.Bottom + 7;
    }

    private void PaintTrafficMarker(ControlBase control, Graphics graphics, Bitmap bitmap, Point origin)
    {
        // The report is reached through two Tags: from the marker to the label, and from the label
        // to the report.
        TrafficReport report = (control.Tag as LabelLayer).Tag as TrafficReport;
        Rectangle bounds = new Rectangle(origin.X, origin.Y, control.Width, control.Height);

        bool alerting = report.AlertSeverity >= lorriRo.Alerting.AlertSeverity.Warning;
        if (alerting)
        {
            // The fill alternates with AppState.IsNightMode, so warning-level traffic flashes
            // between the two reds.
            Color fill = AppState.IsNightMode ? lorriRo.iColors.Red_Dark : lorriRo.iColors.Red_Paler;
            lorriRo.ImageUtility.GradientFill(bitmap, bounds, (lorriRo.iColor)fill, 0.2f, null);
        }

        // The fill is painted before the distance marker and the outline after it, so the border
        // stays on top.
        AirportDisplay.AirportMarker.DrawDistanceMarker(control, report.RelativeCourse, report.Distance, origin, bitmap, graphics);

        if (alerting)
        {
            graphics.DrawRectangle((Pen)MapStyleCatalog.DimRedPen2, bounds);
        }
    }

    /// <summary>
    /// The click can come from the label itself or from its marker. For a marker, the label is
    /// taken from Tag.
    /// </summary>
    private void OnTrafficReportClicked(ControlBase sender, Point location)
    {
        LabelLayer label = sender as LabelLayer;
        if (label == null)
        {
            label = sender.Tag as LabelLayer;
        }

        // Only one label carries the highlight border at a time.
        if (this.selectedReportLabel != null)
        {
            this.selectedReportLabel.BorderPen = null;
        }
        this.selectedReportLabel = label;
        label.BorderPen = MapStyleCatalog.DarkRedPen4;
        TrafficReport trafficReport = label.Tag as TrafficReport;
        // The ID is kept so that AddTrafficReport can highlight the same report after the panel is
        // rebuilt.
        this.selectedReportId = trafficReport.ReportID;
        TrafficReport.ShowTrafficInfo(trafficReport);
        AppServices.AppSettings.ShowLocation(trafficReport.Location, trafficReport, false);
        ContentPanel.RequestRedraw(StringTable.Lookup(177761));
    }

    /// <summary>
    /// The main refresh. In order, it settles the window's position, reselects the current alert,
    /// retires stale or dropped alerts, updates the header text, rebuilds the detail panel when
    /// due, then updates the counter and buttons and raises FormShown.
    /// </summary>
    private void UpdateView()
    {
        if (SuppressDrawing)
            return;

        // lastLocation is updated together with the move, so the next check does not treat it as a
        // user drag.
        if (this.pendingTop.HasValue)
        {
            Point point = this.Location;
            this.Location = new Point(point.X, this.pendingTop.Value);
            lastLocation = Location;
            this.pendingTop = null;
        }
        // Any other change of location means the user moved the window. ClearRestoreTop then drops
        // the stored pre-expansion Y, but only while expanded with no pending move.
        if (lastLocation != this.Location)
        {
            lastLocation = Location;
            ClearRestoreTop();
        }
        if (this.Location != savedLocation)
        {
            // This only updates the stored value. It is saved with SaveIfNeeded in OnFormClosing.
            AppState.StateStore.AlertFormLocation = this.Location;
            savedLocation = this.Location;
        }
        SelectCurrent();

        // With an empty list, closing is deferred by 400 ms and nothing else is drawn.
        if (currentAlert == null)
        {
            lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMilliseconds(400L), Close);
            return;
        }

        // A stale current alert stays on screen for 2.5 s from the first time it is seen stale. If
        // it turns stale at t=10.0 s, the first UpdateView after 12.5 s removes it.
        // OnRenderComplete keeps requesting redraws so that this check runs again.
        if (currentAlert.IsStale)
        {
            if (staleSince.Milliseconds == 0L)
            {
                staleSince = lorriRo.Time.ApplicationTime;
            }
            if ((lorriRo.Time.ApplicationTime - staleSince).Milliseconds > 2500L)
            {
                RemoveAlert(StringTable.Lookup(121831), currentAlert);
            }
        }

        if (currentAlert != null && currentAlert.WasDropped)
        {
            RemoveAlert(StringTable.Lookup(177783), currentAlert);
        }

        // A removal above may have left no alert at all. In that case the window closes at once
        // rather than after a delay.
        if (currentAlert == null)
        {
            Close();
        }
        else
        {
            this.optionsButton.Visible = true;
            // SortIndex is zero-based. The "n of m" prefix appears only with two or more alerts,
            // so the second of three shows 2 and 3.
            int position = currentAlert.SortIndex + 1;
            string counter = "";
            if (AlertCount > 1)
            {
                counter = string.Concat(new string[] { StringTable.Lookup(36769), position.ToString(), StringTable.Lookup(61571), AlertCount.ToString(), StringTable.Lookup(36771) });
            }
            string header = currentAlert.IsStale
                ? counter + StringTable.Lookup(120428) + currentAlert.GetHeaderText()
                : counter + currentAlert.GetHeaderText();
            // Text, colour and layout are refreshed only when the header string changes. Critical
            // or higher uses the warning colour.
            if (this.headerText.Text != header)
            {
                this.headerText.Text = header;
                this.headerText.Text_Color = (currentAlert.Severity >= lorriRo.Alerting.AlertSeverity.Critical) ? warningColor : lorriRo.iColors.UI.TextBoxFontColor;
                this.headerText.Redraw();
                this.headerText.ResetTextLayout();
            }

            if (!this.IsExpanded)
            {
                // Clearing detailAlert while collapsed makes the next expansion rebuild the panel.
                this.detailAlert = null;
            }
            else if (!(currentAlert == detailAlert && (lorriRo.Time.ApplicationTime <= detailRefreshTime || this.ContentPanel.ViewportOffset > 10)))
            {
                this.detailAlert = currentAlert;

                int contentHeight = 0;
                // The scroll offset is saved before ClearControls and restored after the rebuild,
                // so a refresh does not jump the view back to the top.
                int scrollOffset = ContentPanel.ViewportOffset;
                ContentPanel.ClearControls();
                int contentWidth = ContentPanel.Width - 3;
                int gap = FontScaling.isHighDensity ? 30 : 22;

                if (currentAlert.Type == AlertType.AirTraffic)
                {
                    int count = (currentAlert as TrafficAlert).Reports.Count;
                    // For 4 reports the deadline is now + 3000 + 204 ms.
                    detailRefreshTime = lorriRo.Time.ApplicationTime + lorriRo.Time.FromMilliseconds(3000 + (200 + count));
                    AddTrafficReports(contentWidth, ref contentHeight);
                }
                else
                {
                    detailRefreshTime = lorriRo.Time.ApplicationTime + lorriRo.Time.FromSeconds(3);
                    // Carriage returns become spaces and the text is split on line feeds, giving
                    // one label per line.
                    string[] lines = currentAlert.GetDetailedText().Trim().Replace('\r', ' ').Split(new char[] { '\n' });
                    BitmapFont measureFont = lorriRo.Constants.IsPortraitMode ? FontScaling.ScaleZoomFont(detailFont) : FontScaling.ScaleFont(detailFont);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        // A line matching this looked-up string adds half a gap of spacing instead
                        // of a label.
                        if (line == StringTable.Lookup(47022))
                        {
                            contentHeight += gap / 2;
                        }
                        else
                        {
                            // Each label is as tall as its wrapped text measures with the scaled
                            // font, with a 5 px gap below it.
                            Size size = measureFont.MeasureWrapped(line, contentWidth);
                            int lineHeight = size.Height;
                            LabelLayer lineLabel = new LabelLayer(line, new Rectangle(0, contentHeight, contentWidth, lineHeight), 0, detailFont, null, null);
                            contentHeight += lineHeight + 5;
                            ContentPanel.AddControl(lineLabel);
                        }
                    }
                    contentHeight += gap / 2;
                }

                // The page is the scrollbar height less half a gap, and one step is a third of a
                // page. With a height of 200 and a gap of 22: page 189, step 63.
                ScrollBar.ViewportHeight = contentHeight;
                ScrollBar.pageHeight = ScrollBar.Height - gap / 2;
                ScrollBar.stepHeight = ScrollBar.pageHeight / 3;
                ContentPanel.ViewportOffset = scrollOffset;
                ContentPanel.RequestRedraw(StringTable.Lookup(177791));
            }
        }

        if (this.IsExpanded)
        {
            // The counter uses currentIndex, while the header uses SortIndex. RemoveAlert keeps
            // the two equal by renumbering after each removal.
            int number = currentIndex + 1;
            this.counterLabel.Text = StringTable.Lookup(177747) + number.ToString() + StringTable.Lookup(1870) + AlertCount.ToString();
        }
        this.UpdateButtons();
        ContentCanvas.RequestRender(StringTable.Lookup(164572));
        if (FormShown != null)
        {
            FormShown(this);
        }
    }

    private void OnRenderComplete(lorriRo.Map.RenderResults results)
    {
        // While the current alert is stale, each map render asks for a redraw, which keeps the 2.5
        // s stale timer in UpdateView moving.
        if (currentAlert != null && currentAlert.IsStale)
        {
            this.RequestRedraw();
        }
    }

    /// <summary>
    /// Returns true only when it acknowledged something, which happens only while the window is
    /// visible and the current alert is unacknowledged.
    /// </summary>
    public override bool RemoteOK()
    {
        Alert alert = currentAlert;
        if (this.Visible && alert != null && !alert.IsAcknowledged)
        {
            this.AcknowledgeCurrent();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Failures are logged as a warning with the visibility and the exception message, and are not
    /// passed on to the caller.
    /// </summary>
    private void UpdateButtons()
    {
        Bitmap bitmap = null;
        try
        {
            if (this.IsExpanded)
            {
                // The paging buttons are shown or hidden only while expanded. They are shown only
                // when there is more than one alert to page through.
                bool multiple = AlertCount > 1;
                this.previousButton.Visible = multiple;
                this.nextButton.Visible = multiple;
            }

            bool acknowledgeEnabled = true;
            if (currentAlert != null)
            {
                // For acknowledged or stale alerts, the acknowledge button takes the text
                // OnAcknowledgeClicked reads as "move on". With fewer than two alerts there is
                // nothing to move to, so the button is disabled.
                if (currentAlert.IsAcknowledged || currentAlert.IsStale)
                {
                    acknowledgeButton.Text = StringTable.Lookup(177319);
                    if (AlertCount < 2)
                        acknowledgeEnabled = false;
                }
                else
                {
                    acknowledgeButton.Text = StringTable.Lookup(61469);
                }

                // When inhibiting is not offered, the options button takes the text
                // OnOptionsClicked reads as "close". The settings button shows a different text
                // for inhibited alerts, for which OnSettingsClicked clears the inhibition.
                if (currentAlert.IsAcknowledged || currentAlert.IsInhibited || currentAlert.IsStale || !currentAlert.CanBeInhibited)
                {
                    this.optionsButton.Text = StringTable.Lookup(59037);
                    this.optionsButton.zwo = true;
                    this.settingsButton.Text = currentAlert.IsInhibited ? StringTable.Lookup(177754) : StringTable.Lookup(117309);
                }
                else
                {
                    this.optionsButton.Text = StringTable.Lookup(178094);
                    this.optionsButton.zwo = false;
                    this.settingsButton.Text = StringTable.Lookup(117309);
                }
                // The settings button is disabled for ADS-B alerts.
                if (currentAlert.Type == AlertType.Adsb)
                    this.settingsButton.Enabled = false;
                else
                    this.settingsButton.Enabled = true;
            }
            acknowledgeButton.Enabled = acknowledgeEnabled;

            if (currentAlert == null)
            {
                ContentCanvas.BackColor = this.severityColors[1];
                WindowBackColor = (Color)this.severityColors[1];
                bitmap = acknowledgedIcons[0];
            }
            else
            {
                // The severity is used directly as an index into the five-entry colour and icon
                // arrays. A stale alert shows the stale icon whatever its severity.
                int severity = (int)currentAlert.Severity;
                ContentCanvas.BackColor = this.severityColors[severity];
                WindowBackColor = (Color)this.severityColors[severity];
                if (currentAlert.IsStale)
                    bitmap = staleIcon;
                else if (currentAlert.IsAcknowledged)
                    bitmap = acknowledgedIcons[severity];
                else
                    bitmap = alertIcons[severity];
            }
            this.severityIcon.ImageBitmap = bitmap;
        }
        catch (Exception ex)
        {
            lorriRo.Log.Warn(StringTable.Lookup(177825), new object[]
            {
                this.Visible,
                ex.Message
            });
        }
    }

    /// <summary>
    /// Forgets the pre-expansion Y only while expanded and with no move of the code's own still
    /// waiting.
    /// </summary>
    private void ClearRestoreTop()
    {
        if (this.IsExpanded && !this.pendingTop.HasValue)
        {
            this.restoreTop = null;
        }
    }

    public bool IsExpanded
    {
        get
        {
            return this.isExpanded;
        }
        // Every assignment re-applies the layout, even when the value does not change.
        set
        {
            this.isExpanded = value;
            this.OnExpandedChanged();
        }
    }

    private void OnExpandedChanged()
    {
        this.ApplyExpandedState();
    }

    private void ApplyExpandedState()
    {
        // The height is set first, so the panel and the move below work from the new size.
        this.Height = this.isExpanded ? this.expandedHeight : this.collapsedHeight;

        if (this.isExpanded)
        {
            this.ContentPanel.Visible = true;
            this.ContentPanel.ScrollBar.Visible = true;
            // UpdateView runs before pendingTop is computed below, so the upward move takes effect
            // on the next UpdateView.
            UpdateView();
            this.expandButton.Text = StringTable.Lookup(177811);

            // Move up if the expanded window would run off the bottom of the screen.
            int overflow = 1 + Top + this.expandedHeight - lorriRo.Constants.Height;
            if (overflow > 0 && Top <= lorriRo.Constants.Height + 20)
            {
                this.pendingTop = Top - overflow;
                this.restoreTop = Location.Y;
            }
            else
            {
                this.pendingTop = null;
            }
        }
        else
        {
            this.ContentPanel.Visible = false;
            this.ContentPanel.ScrollBar.Visible = false;
            this.expandButton.Text = StringTable.Lookup(178102);
            // Collapsing hands back the Y saved when expanding pushed the window up, applied
            // through pendingTop on the next UpdateView.
            if (this.restoreTop.HasValue)
            {
                this.pendingTop = this.restoreTop;
                this.restoreTop = null;
            }
        }

        SetBounds(this.Left, this.Top, this.Width, this.Height);
        RequestRedraw();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }

    private void OnPreviousClicked(ControlBase sender, Point location)
    {
        // Paging is ignored during the input block that follows an automatic jump to a priority
        // alert.
        if (!InputBlocked)
        {
            this.IsMinimized = false;
            this.MoveSelection(-1);
        }
    }

    private void OnNextClicked(ControlBase sender, Point location)
    {
        if (!InputBlocked)
        {
            this.IsMinimized = false;
            this.MoveSelection(1);
        }
    }

    private void OnAcknowledgeClicked(ControlBase sender, Point location)
    {
        if (InputBlocked)
            return;

        // The button's current text, set by UpdateButtons, decides the action: close the window,
        // move on, or acknowledge. The move-on text leads to acknowledging instead if the alert
        // has since turned stale.
        if (this.acknowledgeButton.Text == StringTable.Lookup(59037))
        {
            Close();
        }
        else if (this.acknowledgeButton.Text == StringTable.Lookup(177319) && !currentAlert.IsStale)
        {
            this.MoveSelection(1);
        }
        else
        {
            this.AcknowledgeCurrent();
        }
    }

    private void OnOptionsClicked(ControlBase sender, Point location)
    {
        if (InputBlocked)
            return;
        if (currentAlert == null)
            return;

        // This text is set by UpdateButtons when inhibiting is not offered, and here it closes the
        // window.
        if (this.optionsButton.Text == StringTable.Lookup(59037))
        {
            Close();
            return;
        }

        Point mousePosition = lorriRo.Platform.Instance.MousePosition;
        lorriRo.Coordinate coordinate = AppState.Map.GetCoordFromScreenXY(mousePosition);
        string icon = lorriRo.Constants.ImagesDir + StringTable.Lookup(177818);

        // The menu opens at the pointer and offers inhibit durations of 1, 5 and 15 minutes and 4
        // hours. Each item returns its duration to OnInhibitSelected.
        lorriRo.Application.PopupMenu menu = new lorriRo.Application.PopupMenu(StringTable.Lookup(177893), coordinate, mousePosition, AppState.MainForm)
            .AddItem(StringTable.Lookup(177909), icon, lorriRo.Time.FromMinutes(1), OnInhibitSelected)
            .AddItem(StringTable.Lookup(177918), icon, lorriRo.Time.FromMinutes(5), OnInhibitSelected)
            .AddItem(StringTable.Lookup(177863), icon, lorriRo.Time.FromMinutes(15), OnInhibitSelected)
            .AddItem(StringTable.Lookup(177873), icon, lorriRo.Time.FromHours(4), OnInhibitSelected);

        if (currentAlert.IsInhibited)
        {
            // The zero-duration entry exists only for alerts that are already inhibited; it clears
            // the inhibition.
            menu.AddItem(StringTable.Lookup(177887), icon, lorriRo.Time.Zero, OnInhibitSelected);
        }

        menu.Show();
    }

    private void OnInhibitSelected(lorriRo.Coordinate coordinate, Point location, lorriRo.Time duration)
    {
        if (currentAlert != null)
        {
            // A positive duration sets the expiry to Alert.CurrentTime plus the duration, so 5
            // minutes picked at T expires at T+5 min. A zero duration clears the expiry.
            if (duration.Milliseconds > 0L)
            {
                currentAlert.InhibitionExpiration = Alert.CurrentTime + duration;
            }
            else
            {
                currentAlert.InhibitionExpiration = lorriRo.Time.Zero;
            }
        }
        // Only a real inhibition acknowledges the alert. Clearing one leaves its acknowledged
        // state alone.
        if (duration.Milliseconds > 0L)
        {
            this.AcknowledgeCurrent();
        }
    }

    private void OnSettingsClicked(ControlBase sender, Point location)
    {
        if (InputBlocked)
            return;
        if (currentAlert == null)
            return;

        // For an inhibited alert, this button clears the inhibition and marks the alert
        // unacknowledged again, instead of opening the settings menu.
        if (currentAlert.IsInhibited)
        {
            this.OnInhibitSelected(lorriRo.Coordinate.Null, default(Point), lorriRo.Time.Zero);
            if (currentAlert.IsAcknowledged)
            {
                currentAlert.IsAcknowledged = false;
            }
            this.RequestRedraw();
            return;
        }

        Point mousePosition = lorriRo.Platform.Instance.MousePosition;
        Alert.PopSettingsMenu(currentAlert, mousePosition);
    }

    private void OnExpandClicked(ControlBase sender, Point location)
    {
        this.IsExpanded = !this.IsExpanded;
    }

    /// <summary>
    /// Alternates between arming and waiting. The first call sets a deadline 3 s ahead and calls
    /// SetPaused(true). Later calls do nothing until the deadline has passed, and the first call
    /// after it re-arms. Calls at 0, 1, 4 and 5 s act at 0, do nothing at 1, re-arm at 4 and act
    /// again at 5.
    /// </summary>
    public void ResumeTimer()
    {
        UpdateTopMost();

        if (resumeArmed)
        {
            resumeArmed = false;
            resumeDeadline = lorriRo.Time.FromMilliseconds(lorriRo.Time.ApplicationTime.Milliseconds + 3000L);
            SetPaused(true);
        }
        else if (lorriRo.Time.ApplicationTime > resumeDeadline)
        {
            resumeArmed = true;
        }
    }

    public void SetPaused(bool paused)
    {
    }

    public void RequestRedraw()
    {
        if (SuppressDrawing)
            return;

        // While RefreshAlerts has drawing suspended, the request is only recorded in
        // RedrawPending.
        if (DrawingSuspended)
        {
            RedrawPending = true;
            return;
        }

        // Invalidate is deferred to the next map tick and not called inline.
        AppState.Map.ExecuteOnNextTick(delegate
        {
            base.Invalidate();
        });
    }

    /// <summary>
    /// Moves the selection with wrap-around. With 3 alerts, +1 from index 2 gives 0 and -1 from
    /// index 0 gives 2. With none, the index ends at 0 and SelectCurrent sets currentAlert to null.
    /// </summary>
    private void MoveSelection(int step)
    {
        currentIndex = currentIndex + step;
        if (currentIndex < 0)
        {
            currentIndex = AlertCount - 1;
        }
        if (currentIndex >= AlertCount)
        {
            currentIndex = 0;
        }
        SelectCurrent();
        this.ScrollBar.ScrollPosition = 0;
        this.RequestRedraw();
    }

    private void AcknowledgeCurrent()
    {
        try
        {
            if (currentAlert == null)
                return;

            // Only the first acknowledgement decrements unacknowledgedCount, so acknowledging
            // twice does not count twice.
            bool wasAcknowledged = currentAlert.IsAcknowledged;
            if (!wasAcknowledged)
            {
                lorriRo.Log.Info(StringTable.Lookup(176431), new object[]
                {
                    currentAlert
                });
                unacknowledgedCount--;
                currentAlert.SetAcknowledged();
            }

            // A stale alert is removed instead of being stepped past. RemoveAlert then selects
            // whatever now sits at the current index.
            if (currentAlert.IsStale)
            {
                RemoveAlert(StringTable.Lookup(176404), currentAlert);
            }
            else
            {
                MoveSelection(1);
            }

            // Skipping ahead to the next unacknowledged alert happens only after a new
            // acknowledgement.
            if (!wasAcknowledged)
                SkipAcknowledged();
            if (currentAlert == null)
                Close();

            // A collapsed window closes once nothing unacknowledged is left. An expanded window
            // stays open for browsing.
            if (unacknowledgedCount <= 0 && !this.IsExpanded)
            {
                Close();
            }
            this.RequestRedraw();
        }
        catch (Exception ex)
        {
            // Errors are logged through the rate-limited warning and are not passed on to the
            // caller.
            lorriRo.Log.WarnLimited(StringTable.Lookup(176413), new object[]
            {
                ex
            });
        }
    }

    /// <summary>
    /// Steps forward at most count - 1 times and stops on the first unacknowledged alert. With 4
    /// alerts where indexes 1 and 2 are acknowledged, starting at 1 takes two steps and lands on 3.
    /// </summary>
    private void SkipAcknowledged()
    {
        SelectCurrent();
        // Returns at once when nothing unacknowledged remains, because the loop could never find
        // one.
        if (unacknowledgedCount <= 0)
            return;
        if (currentAlert == null || !currentAlert.IsAcknowledged)
            return;

        int count = AlertCount;
        for (int step = 1; step < count; step++)
        {
            if (!currentAlert.IsAcknowledged)
                break;
            MoveSelection(1);
        }
    }

    private static int AlertCount
    {
        get
        {
            return activeAlerts.Count;
        }
    }

    /// <summary>
    /// Must run once before any window is built. It hooks the manager's update event and loads
    /// every icon used by UpdateButtons.
    /// </summary>
    public static void Initialize()
    {
        alertManager = lorriRo.Alerting.AlertManager.Instance;
        alertManager.AlertsUpdated += OnAlertsUpdated;
        alertIcons = LoadIcons(false);
        acknowledgedIcons = LoadIcons(true);
        staleIcon = LoadBitmap(StringTable.Lookup(176459));
    }

    private static void OnAlertsUpdated()
    {
        // Setting the flag first is what lets RefreshAlerts(false) do the merge.
        alertsChanged = true;
        RefreshAlerts(false);
        RedrawInstance();
    }

    /// <summary>
    /// The getter clears an expired block the first time it is read after the deadline. The setter
    /// blocks input for 2.2 s, which RefreshAlerts uses after jumping to a priority alert so taps
    /// in that window do not act on the new selection.
    /// </summary>
    private static bool InputBlocked
    {
        get
        {
            if (inputBlockedUntil.Milliseconds == 0L)
            {
                return false;
            }
            if (lorriRo.Time.ApplicationTime >= inputBlockedUntil)
            {
                inputBlockedUntil = lorriRo.Time.Zero;
                return false;
            }
            return true;
        }
        set
        {
            if (value)
            {
                inputBlockedUntil = lorriRo.Time.FromMilliseconds(lorriRo.Time.ApplicationTime.Milliseconds + 2200L);
                return;
            }
            inputBlockedUntil = lorriRo.Time.Zero;
        }
    }

    /// <summary>
    /// Setter only. It does nothing when no window exists.
    /// </summary>
    private static bool SuspendRedraw
    {
        set
        {
            if (AlertForm.Instance != null)
            {
                AlertForm.Instance.DrawingSuspended = value;
            }
        }
    }

    /// <summary>
    /// Under the manager's lock, merges the manager's lists into activeAlerts, switches to a
    /// qualifying priority alert, and removes stale alerts other than the current one. Within this
    /// class, merging only adds entries; they leave only through RemoveAlert and the Clear in
    /// CanClose.
    /// </summary>
    private static void RefreshAlerts(bool force)
    {
        if (!force && !alertsChanged)
            return;

        alertsChanged = false;
        try
        {
            SuspendRedraw = true;
            lorriRo.Lock.Execute(alertManager.Lock, StringTable.Lookup(176465), delegate ()
            {
                MergeAlerts(new List<Alert>[]
                {
                    alertManager.UnacknowledgedAlerts,
                    alertManager.AcknowledgedAlerts,
                    alertManager.InhibitedAlerts
                });

                // With nothing selected, the priority and stale steps are skipped. AddAlert also
                // records a priority alert only while one is selected.
                if (currentAlert == null)
                    return;

                if (priorityAlert != null)
                {
                    int index = -1;
                    for (int i = 0; i < AlertCount; i++)
                    {
                        if (activeAlerts[i] == priorityAlert)
                        {
                            index = i;
                        }
                    }

                    if (index >= 0)
                    {
                        lorriRo.Alerting.AlertSeverity severity = priorityAlert.Severity;
                        // AddAlert chose the candidate by priority level. The jump also requires
                        // Warning or higher and a severity above the current alert's. The
                        // candidate is cleared whether or not the jump happens.
                        if (severity >= lorriRo.Alerting.AlertSeverity.Warning && severity > currentAlert.Severity)
                        {
                            currentIndex = index;
                            SelectCurrent();
                            RedrawInstance();
                            InputBlocked = true;
                        }
                    }
                    priorityAlert = null;
                }

                // The loop walks backwards so that removals do not shift entries not yet visited.
                // The current alert is skipped because UpdateView gives it its 2.5 s grace period.
                for (int j = AlertCount - 1; j >= 0; j--)
                {
                    if (j == currentIndex)
                        continue;
                    Alert alert = activeAlerts[j];
                    if (alert.IsStale)
                    {
                        RemoveAlert(StringTable.Lookup(176154), alert);
                    }
                }
            });
        }
        finally
        {
            // The finally block lifts the redraw suspension even if the merge throws.
            SuspendRedraw = false;
        }
    }

    /// <summary>
    /// The lock is taken again inside RefreshAlerts, so this relies on lorriRo.Lock allowing the
    /// same thread to re-enter. Removing an entry below the current index shifts currentIndex down
    /// so the same alert stays selected. SortIndex is renumbered to match list positions, which the
    /// "n of m" header relies on.
    /// </summary>
    private static void RemoveAlert(string reason, Alert alert)
    {
        lorriRo.Lock.Execute(alertManager.Lock, StringTable.Lookup(176553), delegate ()
        {
            lorriRo.Log.Info(StringTable.Lookup(176233), new object[]
            {
                reason,
                alert
            });
            int index = activeAlerts.IndexOf(alert);
            if (index < 0)
                return;

            activeAlerts.RemoveAt(index);
            // Only an unacknowledged entry lowers the unacknowledged count.
            if (!alert.IsAcknowledged)
            {
                unacknowledgedCount--;
            }
            // With A, B, C and C selected at index 2, removing A makes the index 1, which still
            // points at C.
            if (index < currentIndex)
            {
                currentIndex--;
            }
            for (int i = 0; i < AlertCount; i++)
            {
                activeAlerts[i].SortIndex = i;
            }
            SelectCurrent();
            RedrawInstance();
        });
    }

    /// <summary>
    /// Does nothing when no window exists, which is how the static paths run safely before
    /// ShowAlertWindow or after OnClosed.
    /// </summary>
    private static void RedrawInstance()
    {
        if (AlertForm.Instance != null)
        {
            AlertForm.Instance.RequestRedraw();
        }
    }

    private static void MergeAlerts(params List<Alert>[] lists)
    {
        // The count is rebuilt from zero on each merge. An alert that is already listed is counted
        // again if it is unacknowledged.
        unacknowledgedCount = 0;
        for (int i = 0; i < lists.Length; i++)
        {
            List<Alert> list = lists[i];
            // Sorts the manager's own list in place, and only when it is out of order.
            SortIfNeeded(list);
            foreach (Alert alert in list)
            {
                AddAlert(alert);
            }
        }
    }

    /// <summary>
    /// One linear pass looks for an out-of-order pair, and the list is sorted only if one is found.
    /// List.Sort is not stable, so alerts with equal levels can change places when a sort does run.
    /// </summary>
    private static void SortIfNeeded(List<Alert> alerts)
    {
        if (alerts.Count < 2)
            return;

        bool needsSort = false;
        Alert previous = alerts[0];
        for (int i = 1; i < alerts.Count; i++)
        {
            Alert alert = alerts[i];
            if (CompareByPriority(previous, alert) > 0)
            {
                needsSort = true;
                break;
            }
            previous = alert;
        }
        if (needsSort)
        {
            alerts.Sort(new Comparison<Alert>(CompareByPriority));
        }
    }

    /// <summary>
    /// Higher Level sorts first. Levels 5 and 2 give -1, so 5 goes before 2. Equal levels give 0.
    /// </summary>
    private static int CompareByPriority(Alert first, Alert second)
    {
        int firstLevel = first.Priority.Level;
        int secondLevel = second.Priority.Level;
        if (firstLevel == secondLevel)
        {
            return 0;
        }
        if (first.Priority.Level < second.Priority.Level)
        {
            return 1;
        }
        return -1;
    }

    private static void AddAlert(Alert alert)
    {
        // Stale alerts are never added, and one already listed keeps its place and SortIndex.
        if (alert.IsStale)
            return;

        if (!activeAlerts.Contains(alert))
        {
            alert.SortIndex = AlertCount;
            activeAlerts.Add(alert);
        }
        if (!alert.IsAcknowledged)
        {
            unacknowledgedCount++;
        }
        // A new, unacknowledged alert at Warning or above whose level beats the current alert's
        // becomes the candidate. Among several such alerts, the highest level wins.
        if (alert.IsNew && !alert.IsAcknowledged && currentAlert != null)
        {
            if (alert.Severity >= lorriRo.Alerting.AlertSeverity.Warning && alert.Priority.Level > currentAlert.Priority.Level)
            {
                if (priorityAlert == null || alert.Priority.Level > priorityAlert.Priority.Level)
                {
                    priorityAlert = alert;
                }
            }
        }
        // IsNew is cleared so that each alert is considered for the priority jump only once.
        if (alert.IsNew)
        {
            alert.IsNew = false;
        }
    }

    /// <summary>
    /// Clamps the index into range and reloads currentAlert. Only when the alert actually changes
    /// does it reset scrolling and the stale timer, and remove the previous alert at once if it was
    /// stale, with no grace period.
    /// </summary>
    private static void SelectCurrent()
    {
        if (activeAlerts.Count == 0)
        {
            lorriRo.Log.Info(StringTable.Lookup(176513), new object[0]);
            currentAlert = null;
            return;
        }

        Alert previous = currentAlert;
        currentIndex = lorriRo.MathUtil.Clamp(currentIndex, 0, AlertCount - 1);
        currentAlert = activeAlerts[currentIndex];
        if (currentAlert == previous)
            return;

        if (AlertForm.Instance != null)
        {
            AlertForm.Instance.ScrollBar.ScrollPosition = 0;
        }
        lorriRo.Log.Info(StringTable.Lookup(176622), new object[]
        {
            currentAlert
        });
        staleSince = lorriRo.Time.Zero;
        if (previous != null && previous.IsStale)
        {
            // RemoveAlert calls SelectCurrent again. The previous alert is no longer listed by
            // then, so the selection is unchanged and the recursion stops.
            RemoveAlert(StringTable.Lookup(176582), previous);
        }
    }

    /// <summary>
    /// Builds five entries indexed by severity value. Entries 0 and 1 both use the Inform image,
    /// and entries 3 and 4 both use the Critical image.
    /// </summary>
    private static Bitmap[] LoadIcons(bool active)
    {
        return new Bitmap[]
        {
            LoadIcon(lorriRo.Alerting.AlertSeverity.Inform, active),
            LoadIcon(lorriRo.Alerting.AlertSeverity.Inform, active),
            LoadIcon(lorriRo.Alerting.AlertSeverity.Warning, active),
            LoadIcon(lorriRo.Alerting.AlertSeverity.Critical, active),
            LoadIcon(lorriRo.Alerting.AlertSeverity.Critical, active)
        };
    }

    private static Bitmap LoadIcon(lorriRo.Alerting.AlertSeverity severity, bool active)
    {
        string suffix = active ? StringTable.Lookup(176601) : StringTable.Lookup(176597);
        // The file name is built from the severity enum's name followed by fixed looked-up parts.
        return LoadBitmap(severity.ToString() + StringTable.Lookup(46263) + suffix);
    }

    /// <summary>
    /// A file that fails to load is logged with its name and path, and a 42×42 bitmap from
    /// Bitmaps.Create is returned instead of the exception.
    /// </summary>
    private static Bitmap LoadBitmap(string name)
    {
        string path = lorriRo.Constants.ImagesDir + StringTable.Lookup(102559) + name + StringTable.Lookup(45478);
        try
        {
            return lorriRo.Bitmaps.LoadFromFile(path);
        }
        catch (Exception ex)
        {
            lorriRo.Log.Error(StringTable.Lookup(176605), new object[]
            {
                name,
                path,
                ex
            });
            return lorriRo.Bitmaps.Create(name, 42, 42);
        }
    }
}
