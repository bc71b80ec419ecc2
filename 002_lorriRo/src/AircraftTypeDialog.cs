/*
 * A modal dialog for entering an aircraft type on the keypad and searching for matches. The text
 * field and the keypad's ScreenInfo text mirror each other through two change handlers, so either
 * can be read. Searching needs at least two characters. A successful search stores the matches,
 * adds one entry built from the typed text, sets Result to OK and closes. Cancel puts the text
 * passed to Create back into both places and closes with Cancel.
 */
using lorriRo;
internal class AircraftTypeDialog : FormBase
{
    string originalText;
    TextField typeField = null;
    PushButton clearButton = null;
    PushButton cancelButton = null;
    PushButton searchButton = null;

    static lorriRo.iColor fieldColor = new lorriRo.iColor(lorriRo.iColors.Blue_Darker, lorriRo.iColors.Blue_Pale);

    /// <summary>
    /// Filled only by a successful Search. It holds the results of FindMatches plus the entry built
    /// from the typed text.
    /// </summary>
    public System.Collections.Generic.List<lorriRo.FlightPlan.AircraftType.Info>
        matches;

    public static AircraftTypeDialog Create(lorriRo.IForm owner, string text) { return new AircraftTypeDialog(owner, text); }

    protected AircraftTypeDialog(lorriRo.IForm owner, string text) : base(owner, true)
    {
        originalText = text;

        InitializeControls();
    }

    /// <summary>
    /// Reads and writes the keypad's text rather than the field's. The two are kept equal by
    /// OnKeypadChanged and OnFieldTextChanged.
    /// </summary>
    public string
        AircraftTypeText
    {
        get => ScreenInfo.Text;
        set => ScreenInfo.Text = value;
    }

    protected void InitializeControls()
    {
        int
            x,
            y,
            width,
            buttonWidth;

        int keyWidth = NumericKeypad.GetKeyWidth(5);

        // The height leaves room for the label row, the button row and one keypad key width, plus
        // 130 pixels for the title and margins.
        SetHeightAndTitle(130 + PushButton.DefaultSize + keyWidth, StringTable.Lookup(166987));

        ClearContent();

        int left = 5;
        x = left;
        y = TitleBar.TitleBarHeight + 10;

        var label = this
            .AddControl<LabelLayer>(
                new LabelLayer(StringTable.Lookup(167083),
                    new System.Drawing.Rectangle(left + 5, y, 120, PushButton.DefaultSize),
                    0, FontScaling.Font12Bold, null, lorriRo.iColors.UI.LabelText));

        BitmapFont font = FontScaling.Font16Bold;

        x = label.Right + 10;
        // The field stretches from just right of the label to 10 pixels short of the form's right
        // edge.
        width = Width - x - 10;

        typeField = this
            .AddControl<TextField>(new TextField(originalText,
                new System.Drawing.Rectangle(x, y, width, label.Height), 5, font));

        typeField.ColorScheme = fieldColor;
        typeField.ShowBorder = false;
        typeField.Prompt = StringTable.Lookup(167076);

        typeField.TextChanged += OnFieldTextChanged;
        y += typeField.Height + 7;

        clearButton = this
            .AddControl<PushButton>(
                new PushButton(StringTable.Lookup(9195), label.Left, y, label.Width));

        clearButton.Clicked += OnClearClicked;
        // Two buttons share the field's width with a 10-pixel gap between them. For a field 250
        // wide, each button is 120, and the search button starts 10 pixels after the cancel
        // button's right edge.
        buttonWidth = (typeField.Width - 10) / 2;

        x = typeField.Left;
        cancelButton = this
            .AddControl<PushButton>(new PushButton(StringTable.Lookup(56644), x, y, buttonWidth));

        cancelButton.Clicked += OnCancelClicked;
        x = cancelButton.Right + 10;

        searchButton = this
            .AddControl<PushButton>(new PushButton(StringTable.Lookup(167076), x, y, buttonWidth));
        searchButton.Highlighted = true;

        searchButton.Clicked += OnSearchClicked;
        SetKeypadEntry(typeField);

        // Keypad edits flow into the field here, and field edits flow back through
        // OnFieldTextChanged.
        ScreenInfo.Changed +=
            new NumericKeypad.ChangedHandler(OnKeypadChanged);
        ScreenInfo.CurrentEntry = typeField;
        ScreenInfo.ItemSelected += OnKeypadItemSelected;

        FinishLayout();
    }

    void OnKeypadChanged()
    {
        typeField.Text = ScreenInfo.Text;
    }


    void OnFieldTextChanged(ControlBase control)
    {
        ScreenInfo.Text = control.Text;
    }

    void OnClearClicked(ControlBase control, System.Drawing.Point point)
    {
        ScreenInfo.Text = "";
        typeField.Text = "";
        ContentCanvas.RequestRender(StringTable.Lookup(167091));
    }

    void OnCancelClicked(ControlBase control, System.Drawing.Point point)
    {
        CancelSelect();
    }

    void OnSearchClicked(ControlBase control, System.Drawing.Point point)
    {
        Search();
    }

    void Search()
    {
        // Shorter input shows a message and leaves the dialog open with no result set.
        if (AircraftTypeText.Length < 2)
        {
            lorriRo.iMessageBox.ShowModal(
                null,
                StringTable.Lookup(167045),
                StringTable.Lookup(167106),
                lorriRo.iMessageBox.Buttons.OK);
            return;
        }

        bool needsConfirmation;
        matches = lorriRo
            .FlightPlan
            .AircraftType
            .FindMatches(AircraftTypeText, out needsConfirmation);

        // Answering Yes to the confirmation returns with the dialog still open and no result set.
        // Any other answer, or no confirmation being needed, goes on to add the typed-text entry
        // and close with OK.
        if (needsConfirmation &&
            lorriRo.iMessageBox.ShowModal(
                null,
                StringTable.Lookup(167130),
                StringTable.Lookup(167818),
                lorriRo.iMessageBox.Buttons.YesNo,
                StringTable.Lookup(167916),
                StringTable.Lookup(167935)
            ) == lorriRo.iDialogResult.Yes)
        {
            return;
        }

        var custom =
            new lorriRo.FlightPlan.AircraftType.Info(
            AircraftTypeText, "", StringTable.Lookup(167888));

        matches.Add(custom);

        Result = lorriRo.iDialogResult.OK;
        Close();
    }

    void OnKeypadItemSelected(NumericKeypad keypad)
    {
        Search();
    }

    void CancelSelect()
    {
        // Both copies are reset, so AircraftTypeText gives back the original text after a cancel.
        ScreenInfo.Text = originalText;
        typeField.Text = originalText;
        Result = lorriRo.iDialogResult.Cancel;
        Close();
    }

    protected override void OnLoad()
    {
        AppState.MainForm.CenterAndMaximizeChildForm(this);
        base.OnLoad();
    }

    protected override void OnBoundsChanged
        (ControlBase control, int width, int height)
    {
        base.OnBoundsChanged(control, width, height);

        // Redraws only while the dialog is shown. Bounds changes on a hidden form do not request a
        // render.
        if (Visible)
            ContentCanvas.RequestRender(StringTable.Lookup(167459));
    }
}
