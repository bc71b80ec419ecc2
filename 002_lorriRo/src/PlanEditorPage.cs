/*
 * Shows one filed flight plan as a scrolling column of labelled rows, lets the pilot edit them
 * while the plan's state allows it, and offers filing actions through a popup menu. BuildLayout
 * creates every row through CreateField. CreateField gives each row a FieldCallbacks object, so a
 * click either opens a text editor or calls a menu or dialog handler directly. Handlers write
 * values into the FiledPlan, and some also write them into the app settings. LoadFieldValues
 * copies the plan back into the rows. File, activate and amend first validate the plan and the
 * current aircraft profile and ask for confirmation before calling Filing. Close and cancel reopen
 * the page on a reloaded record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Forms;
using AircraftProfile = lorriRo.Data.AircraftProfile;
using FiledPlan = lorriRo.FlightPlan.FiledPlan;
using FiledPlanState = lorriRo.FlightPlan.FiledPlanState;
using FlightRulesType = lorriRo.FlightPlan.FlightRulesType;
using Filing = lorriRo.FlightPlan.Filing;
using PopupMenu = lorriRo.Application.PopupMenu;

/// <summary>
/// Holds one FiledPlan and one TextField per row. AircraftTypeField, WakeTurbulenceField,
/// TimeToDepartureField and AircraftProfileButton can stay null when BuildLayout skips their rows,
/// so code that uses them must check first.
/// </summary>
internal class PlanEditorPage : FormBase, IDisposable, IForm, IVerticalProfileView
{
    /// <summary>
    /// Backing store for Active. OnActivated sets it, and Dispose clears it only if it still points
    /// at this page.
    /// </summary>
    private static PlanEditorPage activeInstance;
    /// <summary>
    /// OnRevertSelected replaces this with a record reloaded from disk, so code should not keep the
    /// plan reference across that call.
    /// </summary>
    private FiledPlan plan;
    public TextField StatusLabel;
    public TextField FlightRulesField;
    public TextField FlightTypeField;
    public TextField SpecialHandlingField;
    public TextField AircraftIdField;
    public PushButton AircraftProfileButton;
    public TextField AircraftTypeField;
    public TextField EquipmentField;
    public TextField SurveillanceField;
    public TextField WakeTurbulenceField;
    public TextField AirspeedField;
    public TextField DeparturePointField;
    public TextField DepartureTimeField;
    public TextField TimeToDepartureField;
    public TextField CruiseAltitudeField;
    public TextField RouteField;
    public TextField DestinationField;
    public TextField FlightDurationField;
    public TextField ArrivalTimeField;
    public TextField RemarksField;
    public TextField FuelOnBoardField;
    public TextField Alternate1Field;
    public TextField Alternate2Field;
    public TextField PilotAccountField;
    public TextField PilotNameField;
    public TextField PilotPhoneField;
    public TextField PilotAddressField;
    public TextField PilotHomeBaseField;
    public TextField NumberAboardField;
    public PushButton PlanButton;
    /// <summary>
    /// FocusField tracks the focused row so that only one row is flagged focused at a time.
    /// </summary>
    private TextField focusedField;
    /// <summary>
    /// These fonts are set once in the static constructor. CreateField uses editableFont for rows
    /// that react to clicks and readOnlyFont for the others.
    /// </summary>
    private static BitmapFont labelFont;
    private static BitmapFont editableFont;
    private static BitmapFont readOnlyFont;
    /// <summary>
    /// Every label and field is a child of this layer. BuildLayout first sizes it for 15 rows, then
    /// resizes it to the real content once the last row is placed.
    /// </summary>
    private OutlinedLayer fieldsLayer;
    /// <summary>
    /// The first row CreateField builds, which is the status row.
    /// </summary>
    private TextField firstField;
    /// <summary>
    /// Each editable row is linked to the next one through NextField, in creation order. When a row
    /// gets a successor, its prompt is switched to a different string.
    /// </summary>
    private TextField lastEditableField;
    /// <summary>
    /// The static constructor sets these brushes. editableBrush and activeBrush style active rows,
    /// and readOnlyBrush fills inactive rows in night mode only.
    /// </summary>
    private static ThemeBrush editableBrush;
    private static ThemeBrush activeBrush;
    private static ThemeBrush readOnlyBrush;

    public static PlanEditorPage Active
    {
        get { return activeInstance; }
        private set { activeInstance = value; }
    }

    /// <summary>
    /// Returns the global current profile, not the aircraft values stored in the plan. The two can
    /// differ until ApplyAircraftProfile copies the profile into the plan.
    /// </summary>
    public AircraftProfile CurrentAircraft
    {
        get { return AircraftProfile.Current; }
    }

    public FiledPlan Plan
    {
        get { return plan; }
        private set { plan = value; }
    }

    /// <summary>
    /// Collects every row label so the labels can be linked as a group after the layout is built.
    /// </summary>
    private List<ControlBase> labels = new List<ControlBase>();
    /// <summary>
    /// The base row height of 38 scaled by the font scale. For example, a scale of 1.5 gives 57
    /// pixels per row.
    /// </summary>
    private int rowHeight = (int)Math.Round((double)(38f * FontScaling.baseScale));
    private int rowSpacing = 5;
    private bool canEdit = true;
    /// <summary>
    /// Evaluated once, at construction. On a wide screen (for example 800 pixels) the aircraft type
    /// and colour are folded into AircraftIdField. Otherwise they get their own AircraftTypeField
    /// row.
    /// </summary>
    private bool isWideLayout = Constants.Width > 740;

    /// <summary>
    /// The layout is built at once from the given plan, so a null plan throws on the first property
    /// read in BuildLayout.
    /// </summary>
    public PlanEditorPage(IForm owner, FiledPlan vp)
        : base(owner, false)
    {
        this.Plan = vp;
        BuildLayout();
    }

    /// <summary>
    /// Builds the page from top to bottom. The content panel is created first, then each row in
    /// display order, then the filing timestamps, then the two bottom buttons. canEdit must be
    /// decided before the first CreateField call, because CreateField reads it to strip editing and
    /// callbacks from every row.
    /// </summary>
    private void BuildLayout()
    {
        BeginLayout();
        bool tooLateForAmends = this.Plan.IsTooLateForAmends;
        this.HelpPath = StringTable.Lookup(190049);

        int left = 2;
        int top = this.TitleBar.BottomEdge + 2;
        this.canEdit = true;
        // A plan that is not editable, already completed, or too late for amendments makes every
        // row read-only.
        if (!this.Plan.IsEditable || this.Plan.IsCompleted || tooLateForAmends)
        {
            this.canEdit = false;
        }

        // Leaves room for the button row below the panel. For example, a height of 800, a top of
        // 50 and a button size of 40 give 800 - 50 - 20 - 40 = 690.
        int panelHeight = base.Height - top - 20 - PushButton.DefaultSize;
        this.ContentPanel = new ContentPanel2(this, left, top, base.Width - 2 * left, panelHeight);

        if (AppState.IsNightMode)
        {
            this.ContentPanel.BackgroundColor = (iColor)iColors.Gray_Darker2;
        }

        int visibleRows = 15;
        // The starting height for 15 rows. With a row height of 38 this is (38 + 5) * 15 + 10 =
        // 655. It is replaced after the last row is added.
        int layerHeight = (this.rowHeight + this.rowSpacing) * visibleRows + 10;
        this.fieldsLayer = this.ContentPanel.AddChild<OutlinedLayer>(new OutlinedLayer(new Rectangle(0, 0, this.ContentPanel.Width, layerHeight), null));

        string text = null;
        // Chooses the airspeed caption from the distance display mode. Miles and kilometres each
        // have their own string, and any other mode uses a third.
        if (AppState.AppSettings.DistanceDisplayMode == lorriRo.Distance.DisplayModeEnum.Miles)
        {
            text = StringTable.Lookup(164996);
        }
        else if (AppState.AppSettings.DistanceDisplayMode == lorriRo.Distance.DisplayModeEnum.Kilometers)
        {
            text = StringTable.Lookup(165000);
        }
        else
        {
            text = StringTable.Lookup(164952);
        }

        // From here, top is measured inside fieldsLayer rather than the form.
        top = 2;

        // The status row gets no callback, so CreateField makes it inactive. It is re-enabled just
        // below and handled through its own Clicked event, which opens the plan menu.
        this.StatusLabel = this.CreateField(StringTable.Lookup(33218), StringTable.Lookup(46263), null, false, ref top, false);
        this.StatusLabel.Enabled = true;
        this.StatusLabel.Theme = FontScaling.Font14Bold;
        this.StatusLabel.RequiresRedraw = true;
        this.StatusLabel.Clicked += this.OnStatusClicked;
        // Must run after StatusLabel is assigned, because it writes the label's text and fill.
        this.UpdateStatusLabel();
        // The rules, type and special-handling rows open their menus only for a plan that has
        // never been filed. CreateField also drops the handler when canEdit is false.
        Action<ControlBase, bool> action = this.Plan.WasFiled ? null : new Action<ControlBase, bool>(this.OnMenuFieldChanged);
        this.FlightRulesField = this.CreateField(StringTable.Lookup(190061), "", action, false, ref top, false);
        this.FlightTypeField = this.CreateField(StringTable.Lookup(190071), "", action, false, ref top, false);
        this.SpecialHandlingField = this.CreateField(StringTable.Lookup(190019), "", action, false, ref top, false);

        Action<ControlBase, bool> menuFieldChanged = new Action<ControlBase, bool>(this.OnMenuFieldChanged);
        // The comparison relies on the enum order: any state declared after Filed makes the
        // aircraft row read-only.
        if (!this.canEdit || this.Plan.State > FiledPlanState.Filed)
        {
            menuFieldChanged = null;
        }

        this.AircraftIdField = this.CreateField(StringTable.Lookup(165004), this.Plan.AircraftID, menuFieldChanged, false, ref top, false);
        // On a narrow layout the aircraft type and colour get a separate read-only row.
        if (!this.isWideLayout)
        {
            this.AircraftTypeField = this.CreateField(StringTable.Lookup(190034), "", null, false, ref top, false);
        }

        if (this.canEdit)
        {
            if (menuFieldChanged != null)
            {
                // The profile button sits to the right of the aircraft ID field, and the field is
                // narrowed to make room. For example, a width under 600 gives an 80-pixel button
                // and a field 90 pixels narrower.
                int buttonWidth = Constants.Width < 600 ? 80 : 120;
                this.AircraftIdField.ContentWidth -= (buttonWidth + 10);
                // The button label differs when fewer than two profiles exist, matching
                // ShowAircraftMenu, which then opens the profile editor instead of a list.
                string item = (AircraftProfile.Profiles.Count < 2) ? StringTable.Lookup(186222) : StringTable.Lookup(167446);
                this.AircraftProfileButton = this.fieldsLayer.AddChild<PushButton>(new PushButton(item, new Rectangle(this.AircraftIdField.RightEdge + 10, this.AircraftIdField.TopEdge, buttonWidth, this.AircraftIdField.Height)));
                this.AircraftProfileButton.Clicked += this.OnProfileButtonClicked;
            }
        }

        // Only the part of SpecialEquip before its first space is bound here. For example, "ABC
        // DEF" passes "ABC". No space, or a space at index 0, passes an empty string.
        int spaceIndex = string.IsNullOrEmpty(this.Plan.SpecialEquip) ? -1 : this.Plan.SpecialEquip.IndexOf(' ');
        string fieldText;
        string caption;
        FiledPlan.SpecialEquip_BindTextBox(spaceIndex > 0 ? this.Plan.SpecialEquip.Substring(0, spaceIndex) : "", this.Plan.SpecialEquip_PBN, out fieldText, out caption);
        this.EquipmentField = this.CreateField(StringTable.Lookup(190112), fieldText, null, false, ref top, false);
        this.EquipmentField.Caption = caption;
        FiledPlan.Surveillance_BindTextBox(this.Plan.SurveilEquip, out fieldText, out caption);
        this.SurveillanceField = this.CreateField(StringTable.Lookup(165856), fieldText, null, false, ref top, false);
        this.SurveillanceField.Caption = caption;
        // The wake turbulence row is created only when the plan already has a value. Its text
        // comes from the surveillance binder, and its caption is not used.
        if (!string.IsNullOrEmpty(this.Plan.WakeTurbulence))
        {
            FiledPlan.Surveillance_BindTextBox(this.Plan.WakeTurbulence, out fieldText, out caption);
            this.WakeTurbulenceField = this.CreateField(StringTable.Lookup(165768), fieldText, null, false, ref top, false);
        }
        // The row starts with the raw knots value. LoadAircraftFields later replaces it with the
        // converted speed that OnAirspeedChanged expects.
        this.AirspeedField = this.CreateField(StringTable.Lookup(190127), this.Plan.AirspeedKnots.ToString(), this.OnAirspeedChanged, true, ref top, true);
        this.AirspeedField.Caption = text;
        // Starts empty. LoadFieldValues fills it and the airport-name caption. The MaxLength of 7
        // overrides the 100 that CreateField sets.
        this.DeparturePointField = this.CreateField(StringTable.Lookup(190136), "", this.OnDeparturePointChanged, false, ref top, true);
        this.DeparturePointField.ShowBorder = false;
        this.DeparturePointField.MaxLength = 7;
        Action<ControlBase, bool> departureTimeChanged = new Action<ControlBase, bool>(this.OnDepartureTimeChanged);
        // The departure time opens a TimeOfDayDialog only when the plan allows the departure
        // instant to change. Otherwise the row is inactive.
        if (!this.Plan.CanEditDepartureInstant())
        {
            departureTimeChanged = null;
        }
        this.DepartureTimeField = this.CreateField(StringTable.Lookup(190088), StringTable.Lookup(46263), departureTimeChanged, false, ref top, false);
        this.DepartureTimeField.IsLocked = true;
        // Time to departure is shown only for plans that are neither completed nor expired. When
        // it is absent the field stays null, and the departure handlers skip it.
        if (!this.Plan.IsCompleted)
        {
            if (!this.Plan.IsExpired)
            {
                this.TimeToDepartureField = this.CreateField(StringTable.Lookup(190103), StringTable.Lookup(46263), null, false, ref top, false);
            }
        }
        this.CruiseAltitudeField = this.CreateField(StringTable.Lookup(190183), "", this.OnCruiseAltitudeChanged, true, ref top, true);
        this.CruiseAltitudeField.Caption = StringTable.Lookup(20339);
        // Route and remarks rows are half a row taller. CreateField advances top only by the
        // normal height, so top is moved by the extra amount by hand. With a row height of 38 the
        // extra is 19.
        int extraHeight = this.rowHeight / 2;

        this.RouteField = this.CreateField(StringTable.Lookup(190199), "", this.OnRouteChanged, false, ref top, true);
        this.RouteField.Height += extraHeight;
        this.RouteField.ShowBorder = false;
        top += extraHeight;
        this.DestinationField = this.CreateField(StringTable.Lookup(190164), "", this.OnDestinationChanged, false, ref top, true);
        this.DestinationField.ShowBorder = false;
        this.DestinationField.MaxLength = 7;
        // Not editable as text, so a click calls OnFlightDurationChanged directly, and that
        // handler opens a duration dialog.
        this.FlightDurationField = this.CreateField(StringTable.Lookup(188672), "", this.OnFlightDurationChanged, false, ref top, false);
        this.FlightDurationField.IsLocked = true;
        this.ArrivalTimeField = this.CreateField(StringTable.Lookup(188718), "", null, false, ref top, false);
        this.RemarksField = this.CreateField(StringTable.Lookup(188688), this.Plan.Remarks, this.OnRemarksChanged, false, ref top, true);
        this.RemarksField.Height += extraHeight;
        this.RemarksField.MaxLength = 120;
        top += extraHeight;
        // Fuel on board is also set through a dialog rather than typed, so the numeric flag has no
        // editor to act on.
        this.FuelOnBoardField = this.CreateField(StringTable.Lookup(188704), "", this.OnFuelOnBoardChanged, true, ref top, false);
        this.FuelOnBoardField.IsLocked = true;
        this.Alternate1Field = this.CreateField(StringTable.Lookup(188696), this.Plan.AlternateAirport1, this.OnAlternate1Changed, false, ref top, true);
        this.Alternate1Field.ShowBorder = false;
        this.Alternate1Field.MaxLength = 7;
        this.Alternate2Field = this.CreateField(StringTable.Lookup(190148), this.Plan.AlternateAirport2, this.OnAlternate2Changed, false, ref top, true);
        this.Alternate2Field.ShowBorder = false;
        this.Alternate2Field.MaxLength = 7;

        // The account name can change only before the plan is first filed. Afterwards the row has
        // neither an editor nor a handler.
        bool accountEditable = !this.Plan.WasFiled;
        Action<ControlBase, bool> pilotAccountChanged = new Action<ControlBase, bool>(this.OnPilotAccountChanged);
        if (!accountEditable)
        {
            pilotAccountChanged = null;
        }
        this.PilotAccountField = this.CreateField(StringTable.Lookup(188776), this.Plan.PilotAccountName, pilotAccountChanged, false, ref top, accountEditable);
        this.PilotAccountField.Decoration = InputMode.EmailMode;
        this.PilotNameField = this.CreateField(StringTable.Lookup(188754), this.Plan.PilotName, this.OnPilotNameChanged, false, ref top, true);
        this.PilotNameField.IsRightAligned = true;
        this.PilotAddressField = this.CreateField(StringTable.Lookup(188765), this.Plan.PilotAddress, this.OnPilotAddressChanged, false, ref top, true);
        this.PilotPhoneField = this.CreateField(StringTable.Lookup(188741), this.Plan.PilotPhoneNumber, this.OnPilotPhoneChanged, false, ref top, true);
        this.PilotPhoneField.Decoration = InputMode.PhoneNumberMode;
        this.PilotPhoneField.ShowBorder = false;
        this.PilotHomeBaseField = this.CreateField(StringTable.Lookup(188789), this.Plan.PilotHomeBase, this.OnHomeBaseChanged, false, ref top, true);
        this.PilotHomeBaseField.ShowBorder = false;
        this.PilotHomeBaseField.MaxLength = 7;
        this.NumberAboardField = this.CreateField(StringTable.Lookup(188843), this.Plan.NumberAboard.ToString(), this.OnNumberAboardChanged, true, ref top, true);

        // For filed plans, read-only rows show the file, activation and completion times in local
        // time. A closed plan uses one label and may add its closing location. Any other
        // completion uses a different label.
        if (this.Plan.WasFiled)
        {
            if (this.Plan.FileTime.HasValue)
            {
                this.CreateField(StringTable.Lookup(188857), FormatDisplayTime(this.Plan.FileTime.Value.ToLocalTime()), null, false, ref top, false);
            }
            if (this.Plan.ActivationTime.HasValue)
            {
                this.CreateField(StringTable.Lookup(188805), FormatDisplayTime(this.Plan.ActivationTime.Value.ToLocalTime()), null, false, ref top, false);
            }
            if (this.Plan.CompletionTime.HasValue)
            {
                if (this.Plan.State == FiledPlanState.Closed)
                {
                    this.CreateField(StringTable.Lookup(188821), FormatDisplayTime(this.Plan.CompletionTime.Value.ToLocalTime()), null, false, ref top, false);
                    if (!string.IsNullOrEmpty(this.Plan.ClosingLocation))
                    {
                        this.CreateField(StringTable.Lookup(188896), this.Plan.ClosingLocation, null, false, ref top, false);
                    }
                }
                else
                {
                    this.CreateField(StringTable.Lookup(188911), FormatDisplayTime(this.Plan.CompletionTime.Value.ToLocalTime()), null, false, ref top, false);
                }
            }
        }
        ControlBase.LinkAll(this.labels.ToArray());

        // Shrinks or grows the scrolling layer to end 10 pixels below the last row.
        this.fieldsLayer.Height = top + 10;
        // Two buttons share the width with 10-pixel gaps. For example, a width of 480 gives two
        // 225-pixel buttons at x = 10 and x = 245.
        int width = (base.Width - 30) / 2;
        top = this.ContentPanel.Bottom + 10;
        left = 10;
        PushButton planButton = this.AddButton(StringTable.Lookup(165869), left, top, width, this.OnPlanButtonClicked);
        left = planButton.RightEdge + 10;
        PushButton doneButton = this.AddButton(StringTable.Lookup(188923), left, top, width, this.OnDoneClicked);
        // A live plan highlights the plan button for its menu. A finished plan with a briefing
        // renames the button so that OnPlanButtonClicked shows the briefing, and otherwise the
        // button is disabled. In the last two cases Done is highlighted.
        if (!this.Plan.IsCompleted && !this.Plan.IsExpired)
        {
            planButton.Highlighted = true;
        }
        else if (this.Plan.Briefing != null)
        {
            planButton.Text = StringTable.Lookup(188870);
            doneButton.Highlighted = true;
        }
        else
        {
            planButton.Enabled = false;
            doneButton.Highlighted = true;
        }
        ControlBase.LinkAll(new ControlBase[] { planButton, doneButton });
        UpdateLayout();
        EndLayout();
    }

    /// <summary>
    /// Opens the plan menu at the pointer, not at the click point the handler receives.
    /// </summary>
    private void OnStatusClicked(ControlBase control, Point point)
    {
        this.ShowPlanMenu(Platform.Instance.MousePosition);
    }

    /// <summary>
    /// Opens the field editor with the row's label as caption and the row's real handler. Once
    /// FieldEditor.Edit returns, the flight plan stats are recomputed and the view is refreshed.
    /// </summary>
    private void EditField(ControlBase control, string caption, Action<ControlBase, bool> callback)
    {
        TextField field = control as TextField;
        FieldEditor.Edit(this, caption, field, callback);
        this.OnFieldEdited(StringTable.Lookup(188882));
    }

    /// <summary>
    /// Ignores non-text controls and rows without a callback. Passing false for
    /// triggerFlightPlanUpdate means handlers that check it, such as cruise altitude, skip their
    /// extra work on this path.
    /// </summary>
    private void OnFieldClicked(ControlBase control, Action<ControlBase, bool> callback)
    {
        TextField field = control as TextField;
        if (field == null || callback == null)
        {
            return;
        }
        this.FocusField(field);
        callback(field, false);
    }

    private void OnPlanButtonClicked(ControlBase button, Point point)
    {
        // Briefing mode is detected by comparing the button text with the same string BuildLayout
        // assigned, so both places must use the same lookup.
        if (button.Text == StringTable.Lookup(188870))
        {
            this.ShowBriefing();
            return;
        }
        // The plan may have completed or expired since the page was built. In that case the button
        // is disabled instead of opening the menu.
        if (this.Plan.IsCompleted || this.Plan.IsExpired)
        {
            button.Enabled = false;
            this.RefreshView();
            return;
        }
        this.ShowPlanMenu(point);
    }

    /// <summary>
    /// Builds the action menu from the plan's state. Amend needs time left and a pending change.
    /// Activate is for non-IFR Filed plans with no pending amendment. Close is for non-IFR
    /// Activated plans. Cancel is offered when too late or Filed. Briefing is offered unless
    /// expired or completed.
    /// </summary>
    private void ShowPlanMenu(Point point)
    {
        FiledPlan filedPlan = this.Plan;
        bool tooLate = filedPlan.IsTooLateForAmends;
        bool expired = filedPlan.IsExpired;
        bool isIfr = filedPlan.Type == FlightRulesType.IFR;

        // For example, a VFR plan in Filed state with time left and no changes offers activate,
        // cancel and briefing. File, amend and close are left out.
        bool canFile = filedPlan.State == FiledPlanState.Not_Filed;
        bool canAmend = !tooLate && filedPlan.NeedsToBeAmended();
        bool canActivate = !tooLate && !canAmend && !isIfr && filedPlan.State == FiledPlanState.Filed;
        bool canClose = !isIfr && filedPlan.State == FiledPlanState.Activated;
        bool canCancel = tooLate || filedPlan.State == FiledPlanState.Filed;
        bool canBrief = !expired && !filedPlan.IsCompleted;

        PopupMenu menu = new PopupMenu(StringTable.Lookup(188448), Coordinate.Null, point, this);
        // The rule kind is appended to the file, activate, amend, close and cancel labels.
        string planKind = this.Plan.IsVFR ? StringTable.Lookup(188479) : StringTable.Lookup(188470);
        if (canFile)
        {
            menu.AddItem(StringTable.Lookup(188424) + planKind, menu.ForwardImgPath, this.OnFileSelected);
        }
        if (canActivate)
        {
            menu.AddItem(StringTable.Lookup(188430) + planKind, menu.ForwardImgPath, this.OnActivateSelected);
        }
        if (canAmend)
        {
            menu.AddItem(StringTable.Lookup(188440) + planKind, StringTable.Lookup(188447), this.OnAmendSelected);
            menu.AddItem(StringTable.Lookup(188524), StringTable.Lookup(188524), this.OnRevertSelected);
        }
        if (canClose)
        {
            menu.AddItem(StringTable.Lookup(188537) + planKind, menu.ForwardImgPath, this.OnCloseSelected);
        }
        if (canCancel)
        {
            menu.AddItem(StringTable.Lookup(188480) + planKind, StringTable.Lookup(188488), this.OnCancelSelected);
        }
        if (canBrief)
        {
            string briefingText = StringTable.Lookup(188504);
            if (filedPlan.NeedsNewBriefing)
            {
                briefingText = StringTable.Lookup(188509);
            }
            menu.AddItem(briefingText + StringTable.Lookup(188577), StringTable.Lookup(188590), this.OnBriefingSelected);
        }
        // The filed-plans item is offered only when that list is not already open.
        if (FiledPlansForm.CurrentInstance == null)
        {
            menu.AddItem(StringTable.Lookup(188595), StringTable.Lookup(188556), this.OnShowFiledPlansSelected);
        }
        menu.AddItem(StringTable.Lookup(175184), StringTable.Lookup(169265), this.OnHelpSelected);
        menu.Show();
    }

    private void OnHelpSelected(Coordinate coordinate, Point point, object tag)
    {
        iMessageBox.ShowModal(null, StringTable.Lookup(188571), StringTable.Lookup(191614), iMessageBox.Buttons.OK);
    }

    /// <summary>
    /// Recomputes the flight plan statistics with true and redraws the page after each text edit.
    /// </summary>
    private void OnFieldEdited(string reason)
    {
        AppState.FlightInfo.UpdateFlightPlanStats(true);
        this.RefreshView();
    }

    /// <summary>
    /// Done saves the plan as the active one before closing, so edits survive without filing.
    /// </summary>
    private void OnDoneClicked(ControlBase control, Point point)
    {
        this.CommitEdits();
        this.Plan.SaveActive();
        Close();
    }

    protected override void OnInitializedBase()
    {
        base.OnInitializedBase();
    }

    /// <summary>
    /// Only for the file and activate labels does the question add the current time until
    /// departure. For example, a departure 90 minutes away formats 5,400,000 ms. The method returns
    /// true only when the pilot answers Yes.
    /// </summary>
    private bool ConfirmAction(string action)
    {
        string details = "";
        if (action == StringTable.Lookup(58810) || action == StringTable.Lookup(59263))
        {
            TimeSpan timeToDeparture = this.Plan.DepartureTimeLocal - Time.Now;
            string duration = FormatDisplayDuration((long)timeToDeparture.TotalMilliseconds);
            details = StringTable.Lookup(191731) + duration + StringTable.Lookup(191682);
        }
        return iMessageBox.ShowModal(null, StringTable.Lookup(96523) + action + StringTable.Lookup(191685) + details, action + StringTable.Lookup(191711), iMessageBox.Buttons.YesNo) == iDialogResult.Yes;
    }

    /// <summary>
    /// Filing runs plan checks, then profile checks, then confirmation, and stops at the first
    /// refusal. The view refreshes only when Filing reports success.
    /// </summary>
    private void OnFileSelected(Coordinate coordinate, Point point, object tag)
    {
        if (!this.ValidatePlanForFiling(StringTable.Lookup(58810)))
        {
            return;
        }
        if (!this.ValidateAircraftProfile(StringTable.Lookup(58810)))
        {
            return;
        }
        if (!this.ConfirmAction(StringTable.Lookup(58810)))
        {
            return;
        }
        if (Filing.FileFlightPlan(this.Plan, AppState.ActiveFlightPlan, 1))
        {
            this.RefreshView();
        }
    }

    /// <summary>
    /// Activation first sends any pending amendment. It then requires the departure to fall between
    /// 10 minutes ago and 30 minutes ahead. For example, at 12:00 a 12:45 departure is outside that
    /// range, so the pilot is offered 12:15 instead.
    /// </summary>
    private void OnActivateSelected(Coordinate coordinate, Point point, object tag)
    {
        if (!this.ValidatePlanForFiling(StringTable.Lookup(59263)))
        {
            return;
        }
        if (!this.ValidateAircraftProfile(StringTable.Lookup(59263)))
        {
            return;
        }
        if (!this.ConfirmAction(StringTable.Lookup(59263)))
        {
            return;
        }
        if (this.Plan.NeedsToBeAmended())
        {
            if (!this.AmendPlan())
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(192315), StringTable.Lookup(192344), iMessageBox.Buttons.OK);
                return;
            }
        }
        DateTime departure = this.Plan.DepartureTimeLocal;
        DateTime now = Time.Now;
        DateTime earliest = now - TimeSpan.FromMinutes(10d);
        DateTime latest = now + TimeSpan.FromMinutes(30d);
        if (departure < earliest || departure > latest)
        {
            // The proposed time is taken from a new reading of the clock, 15 minutes ahead. It is
            // not taken from the now value above.
            DateTime newDeparture = Time.Now + TimeSpan.FromMinutes(15d);
            string newDepartureText = FormatDisplayTime(newDeparture);
            if (iMessageBox.ShowModal(null, StringTable.Lookup(192426) + FormatDisplayTime(departure) + StringTable.Lookup(192413) + newDepartureText + StringTable.Lookup(192096), StringTable.Lookup(192099), iMessageBox.Buttons.YesNo) != iDialogResult.Yes)
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(192064), StringTable.Lookup(192243), iMessageBox.Buttons.OK);
                return;
            }
            // The new time is written into the plan before the amendment is sent. If AmendPlan
            // fails, the plan object still holds the new time.
            this.Plan.DepartureTimeLocal = newDeparture;
            if (!this.AmendPlan())
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(192315), StringTable.Lookup(192344), iMessageBox.Buttons.OK);
                return;
            }
        }
        // A failed activation shows a message, but the view is refreshed either way.
        if (!Filing.ActivateFlightPlan(this.Plan, AppState.ActiveFlightPlan, 1))
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(192211), StringTable.Lookup(190835), iMessageBox.Buttons.OK);
        }
        this.RefreshView();
    }

    private void OnRevertSelected(Coordinate coordinate, Point point, object tag)
    {
        // Revert reloads the record from its file, discarding unsent edits. It saves that record
        // as active and makes it the static active plan, so other users of ActivePlan see the same
        // object.
        iDialogResult result = iMessageBox.ShowModal(null, StringTable.Lookup(190796), StringTable.Lookup(190972), iMessageBox.Buttons.YesNo, StringTable.Lookup(190936), StringTable.Lookup(2132));
        if (result != iDialogResult.Yes)
        {
            return;
        }
        this.Plan = FiledPlan.LoadRecord(this.Plan.Filepath);
        this.Plan.SaveActive();
        FiledPlan.ActivePlan = this.Plan;
        this.RefreshView();
    }

    private void OnAmendSelected(Coordinate coordinate, Point point, object tag)
    {
        if (!this.ValidatePlanForFiling(StringTable.Lookup(58823)))
        {
            return;
        }
        if (!this.ValidateAircraftProfile(StringTable.Lookup(58823)))
        {
            return;
        }
        if (!this.ConfirmAction(StringTable.Lookup(58823)))
        {
            return;
        }
        this.AmendPlan();
    }

    /// <summary>
    /// Shows a success message only. On failure it returns false, and the caller decides whether to
    /// report it. OnAmendSelected ignores the result.
    /// </summary>
    private bool AmendPlan()
    {
        bool result = true;
        if (Filing.AmendFlightPlan(this.Plan, AppState.ActiveFlightPlan, 1))
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(190506), StringTable.Lookup(190475), iMessageBox.Buttons.OK);
        }
        else
        {
            result = false;
        }
        return result;
    }

    private void OnCloseSelected(Coordinate coordinate, Point point, object tag)
    {
        if (!this.ConfirmAction(StringTable.Lookup(59037)))
        {
            return;
        }
        // The path is read before the call, because the plan is reloaded from it afterwards to
        // learn whether the close completed it.
        string filepath = this.Plan.Filepath;
        if (!Filing.CloseFlightPlan(this.Plan, AppState.ActiveFlightPlan, 1))
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(192211), StringTable.Lookup(190835), iMessageBox.Buttons.OK);
            return;
        }
        FiledPlan reloaded = FiledPlan.LoadRecord(filepath);
        // If the reloaded record is not completed, the page stays open on its existing plan
        // object.
        if (!reloaded.IsCompleted)
        {
            return;
        }
        // A completed plan reopens in a new page on the reloaded record. canEdit and the row set
        // are only decided in BuildLayout, so refreshing this page would not make it read-only.
        Close();
        PlanEditorPage page = new PlanEditorPage(Owner, reloaded);
        page.ShowDialog();
    }

    private void OnCancelSelected(Coordinate coordinate, Point point, object tag)
    {
        if (!this.ConfirmAction(StringTable.Lookup(56644)))
        {
            return;
        }
        // Same flow as closing: capture the path, cancel, reload, and reopen only when the record
        // reports completed.
        string filepath = this.Plan.Filepath;
        if (!Filing.CancelFlightPlan(this.Plan, AppState.ActiveFlightPlan, 1))
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(192211), StringTable.Lookup(190835), iMessageBox.Buttons.OK);
            return;
        }
        FiledPlan reloaded = FiledPlan.LoadRecord(filepath);
        if (!reloaded.IsCompleted)
        {
            return;
        }
        Close();
        PlanEditorPage page = new PlanEditorPage(Owner, reloaded);
        page.ShowDialog();
    }

    private void OnBriefingSelected(Coordinate coordinate, Point point, object tag)
    {
        this.ShowBriefing();
    }

    /// <summary>
    /// A new briefing is fetched only when the plan needs one and departure is at most 25 days
    /// away. For example, 30 days away shows a message and fetches nothing. The dialog opens only
    /// if a briefing exists afterwards.
    /// </summary>
    private void ShowBriefing()
    {
        FiledPlan filedPlan = this.Plan;
        if (filedPlan.NeedsNewBriefing)
        {
            TimeSpan timeTilDeparture = filedPlan.GetTimeTilDeparture();
            if (timeTilDeparture.TotalDays > 25d)
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(190569), StringTable.Lookup(190628), iMessageBox.Buttons.OK);
                return;
            }
            Filing.GetBriefing(filedPlan, 1);
        }
        if (filedPlan.Briefing != null)
        {
            BriefingDialog dialog = new BriefingDialog(this, filedPlan);
            dialog.ShowDialog();
        }
    }

    /// <summary>
    /// This page closes before the list opens, and the list is given no owner.
    /// </summary>
    private void OnShowFiledPlansSelected(Coordinate coordinate, Point point, object tag)
    {
        Close();
        FiledPlansForm form = new FiledPlansForm(null);
        form.ShowDialog();
    }

    /// <summary>
    /// Checks the global current profile, not the plan, for an empty type, colour, ID, equipment or
    /// surveillance value. On failure the profile editor is queued for the next tick instead of
    /// opening inside this call.
    /// </summary>
    private bool ValidateAircraftProfile(string action)
    {
        this.CommitEdits();
        AircraftProfile profile = AircraftProfile.Current;
        if (string.IsNullOrEmpty(profile.AircraftType) || string.IsNullOrEmpty(profile.AircraftColor) || string.IsNullOrEmpty(profile.AircraftID) || string.IsNullOrEmpty(profile.SpecialEquip) || string.IsNullOrEmpty(profile.SurveilEquip))
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(190599), StringTable.Lookup(191398), iMessageBox.Buttons.OK);
            Platform.Instance.ExecuteOnNextTick(new Action(this.EditAircraftProfile));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Clears the flag on the previously focused row before setting the new one.
    /// </summary>
    private void FocusField(TextField field)
    {
        if (this.focusedField != null)
        {
            this.focusedField.IsFocused = false;
        }
        field.IsFocused = true;
        this.focusedField = field;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, with a message. File-only checks come
    /// first: the active flight plan must pass its filing check, and an IFR departure must still be
    /// in the future in UTC. Pilot, fuel and route checks apply to every action.
    /// </summary>
    private bool ValidatePlanForFiling(string action)
    {
        this.CommitEdits();
        if (action == StringTable.Lookup(58810))
        {
            if (!AppState.ActiveFlightPlan.IsValidforFssFiling())
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(191364), StringTable.Lookup(190980), iMessageBox.Buttons.OK);
                return false;
            }
            if (this.Plan.IsIFR)
            {
                DateTime departureUtc = this.Plan.DepartureTimeUTC;
                if (Time.UtcNow >= departureUtc)
                {
                    iMessageBox.ShowModal(null, StringTable.Lookup(191073), StringTable.Lookup(191129), iMessageBox.Buttons.OK);
                    return false;
                }
            }
        }
        // The name needs at least 5 characters and a space after the first character. For example,
        // "AB C" fails on length, "ABCDE" fails with no space, and "AB CDE" passes.
        if (this.Plan.PilotName == null || this.Plan.PilotName.Length < 5 || this.Plan.PilotName.LastIndexOf(' ') < 1)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(191170), StringTable.Lookup(136468), iMessageBox.Buttons.OK);
            return false;
        }
        // Only digits are counted, so punctuation is allowed. For example, "(555) 123-4567" has 10
        // digits and passes. A null phone counts 0 digits and fails.
        int digitCount = 0;
        if (this.Plan.PilotPhoneNumber != null)
        {
            string phone = this.Plan.PilotPhoneNumber;
            for (int i = 0; i < phone.Length; i++)
            {
                if (char.IsDigit(phone[i]))
                {
                    digitCount++;
                }
            }
        }
        if (digitCount < 10)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(136554), StringTable.Lookup(136576), iMessageBox.Buttons.OK);
            return false;
        }
        if (this.Plan.PilotHomeBase == null || this.Plan.PilotHomeBase.Length < 3)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(136594), StringTable.Lookup(136231), iMessageBox.Buttons.OK);
            return false;
        }
        // Fuel endurance must be at least the planned flight time. Both values are in
        // milliseconds.
        if (this.Plan.FuelOnBoardMsec < this.Plan.FlightDurationMsec)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(136255), StringTable.Lookup(136345), iMessageBox.Buttons.OK);
            return false;
        }
        // An empty route passes. A route that starts with the departure or ends with the
        // destination gets a warning that the pilot can accept or refuse.
        if (string.IsNullOrEmpty(this.Plan.Route))
        {
            return true;
        }
        bool routeHasEndpoints = false;
        if (this.RouteIncludesPoint(this.Plan.DeparturePoint, this.Plan.Route, true))
        {
            routeHasEndpoints = true;
        }
        if (this.RouteIncludesPoint(this.Plan.Destination, this.Plan.Route, false))
        {
            routeHasEndpoints = true;
        }
        if (routeHasEndpoints)
        {
            if (iMessageBox.ShowModal(null, StringTable.Lookup(136434) + action + StringTable.Lookup(137041), StringTable.Lookup(137129), iMessageBox.Buttons.YesNo, StringTable.Lookup(137148) + action, StringTable.Lookup(2132)) == iDialogResult.No)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Tests whether a point appears at the start or the end of the route text, joined by the
    /// separator string. An empty point is never found, and a route equal to the point always
    /// matches. Commas become spaces only when the route contains the marker string.
    /// </summary>
    private bool RouteIncludesPoint(string point, string route, bool atStart)
    {
        if (string.IsNullOrEmpty(point))
        {
            return false;
        }
        if (point == route)
        {
            return true;
        }
        if (route.Contains(StringTable.Lookup(36466)))
        {
            route = route.Replace(',', ' ');
        }
        if (atStart)
        {
            return route.StartsWith(point + StringTable.Lookup(47022));
        }
        return route.EndsWith(StringTable.Lookup(47022) + point);
    }

    private void CommitEdits()
    {
    }

    /// <summary>
    /// Opens a duration dialog seeded with the stored value, then stores whatever time it holds
    /// once closed. Arrival time is recomputed, because it is derived from the departure and
    /// duration.
    /// </summary>
    private void OnFlightDurationChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        Time duration = Time.FromMilliseconds(this.Plan.FlightDurationMsec);
        TimeEditDialog dialog = TimeEditDialog.Create(this, duration, StringTable.Lookup(137090));
        dialog.ShowDialog();
        this.Plan.FlightDurationMsec = dialog.CurrentTime.Milliseconds;
        this.FlightDurationField.Text = FormatDisplayDuration(this.Plan.FlightDurationMsec);
        this.ArrivalTimeField.Text = FormatDisplayTime(this.Plan.GetArrivateTimeUTC().ToLocalTime());
    }

    /// <summary>
    /// Same pattern as the flight duration, but only the fuel row itself needs updating.
    /// </summary>
    private void OnFuelOnBoardChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        Time fuel = Time.FromMilliseconds(this.Plan.FuelOnBoardMsec);
        TimeEditDialog dialog = TimeEditDialog.Create(this, fuel, StringTable.Lookup(137110));
        dialog.ShowDialog();
        this.Plan.FuelOnBoardMsec = dialog.CurrentTime.Milliseconds;
        this.FuelOnBoardField.Text = FormatDisplayDuration(this.Plan.FuelOnBoardMsec);
    }

    /// <summary>
    /// After a new departure time, the rows derived from it are rewritten: time to departure (only
    /// if that row exists), duration and arrival.
    /// </summary>
    private void OnDepartureTimeChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        DateTime departure = this.Plan.DepartureTimeLocal;
        TimeOfDayDialog dialog = TimeOfDayDialog.Create(this, departure, StringTable.Lookup(137192));
        dialog.ShowDialog();
        this.Plan.DepartureTimeLocal = dialog.SelectedTime;
        this.DepartureTimeField.Text = FormatDisplayTime(dialog.SelectedTime);
        if (this.TimeToDepartureField != null)
        {
            TimeSpan timeToDeparture = this.Plan.DepartureTimeLocal - Time.Now;
            this.TimeToDepartureField.Text = FormatDisplayDuration((long)timeToDeparture.TotalMilliseconds);
        }
        this.FlightDurationField.Text = FormatDisplayDuration(this.Plan.FlightDurationMsec);
        this.ArrivalTimeField.Text = FormatDisplayTime(this.Plan.GetArrivateTimeUTC().ToLocalTime());
    }

    /// <summary>
    /// The trimmed value goes to the app settings first and is then copied into the plan, so both
    /// hold the same text. Settings are not saved here.
    /// </summary>
    private void OnPilotAccountChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        AppState.AppSettings.PilotFssAccountName = control.Text.Trim();
        this.Plan.PilotAccountName = AppState.AppSettings.PilotFssAccountName;
    }

    /// <summary>
    /// Same settings-then-plan copy as the account name.
    /// </summary>
    private void OnPilotNameChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        AppState.AppSettings.PilotName = control.Text.Trim();
        this.Plan.PilotName = AppState.AppSettings.PilotName;
    }

    private void OnPilotAddressChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        AppState.AppSettings.PilotAddress = control.Text.Trim();
        this.Plan.PilotAddress = AppState.AppSettings.PilotAddress;
    }

    private void OnPilotPhoneChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        AppState.AppSettings.PilotPhone = control.Text.Trim();
        this.Plan.PilotPhoneNumber = AppState.AppSettings.PilotPhone;
    }

    private void OnNumberAboardChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        // The text is parsed straight into the plan's field by reference, then passed through the
        // settings. Unlike the other pilot handlers, this one saves the settings to storage.
        Utilities.TryParse(control.Text.Trim(), ref this.Plan.NumberAboard);
        AppState.AppSettings.LastPlannedNumberAboard = this.Plan.NumberAboard;
        this.Plan.NumberAboard = AppState.AppSettings.LastPlannedNumberAboard;
        AppState.AppSettings.Save();
    }

    private void OnRouteChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        // The route is stored as typed, apart from trimming. LoadFieldValues changes separators
        // only for display.
        this.Plan.Route = control.Text.Trim();
    }

    private void OnDeparturePointChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        // The four airport handlers and the home-base handler share ReadAirportField, which also
        // refreshes the row's airport-name caption.
        this.Plan.DeparturePoint = ReadAirportField(control, triggerFlightPlanUpdate);
    }

    private void OnDestinationChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        this.Plan.Destination = ReadAirportField(control, triggerFlightPlanUpdate);
    }

    private void OnAlternate1Changed(ControlBase control, bool triggerFlightPlanUpdate)
    {
        this.Plan.AlternateAirport1 = ReadAirportField(control, triggerFlightPlanUpdate);
    }

    private void OnAlternate2Changed(ControlBase control, bool triggerFlightPlanUpdate)
    {
        this.Plan.AlternateAirport2 = ReadAirportField(control, triggerFlightPlanUpdate);
    }

    private void OnHomeBaseChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        this.Plan.PilotHomeBase = ReadAirportField(control, triggerFlightPlanUpdate);
        // The home base is also copied into the settings, which are not saved here.
        AppState.AppSettings.PilotHomeBase = this.Plan.PilotHomeBase;
    }

    /// <summary>
    /// Looks up only codes of 3 or 4 characters and returns the trimmed text whether or not an
    /// airport is found. The caption is cleared when none is. The control is assumed to be a
    /// TextField, as every caller passes one.
    /// </summary>
    private string ReadAirportField(ControlBase control, bool triggerFlightPlanUpdate)
    {
        TextField field = control as TextField;
        string text = control.Text.Trim();
        lorriRo.Airport.Header header = lorriRo.Airport.Header.Null;
        if (text.Length > 2 && text.Length < 5)
        {
            header = lorriRo.NavDB.Find.AirportByCode(text);
        }
        if (header.IsValid)
        {
            // The code and name together are kept within about 20 characters. For example, a
            // 4-character code allows 16, so a 25-character name is cut to 14 plus a suffix
            // string.
            int maxNameLength = 20 - text.Length;
            string airportName = (string)header.AirportName;
            if (airportName.Length > maxNameLength)
            {
                airportName = airportName.Substring(0, maxNameLength - 2) + StringTable.Lookup(43433);
            }
            field.Caption = airportName;
        }
        else
        {
            field.Caption = null;
        }
        return text;
    }

    private void OnRemarksChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        this.Plan.Remarks = control.Text.Trim();
    }

    private void OnAirspeedChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        // The field shows knots times the conversion factor (see LoadAircraftFields), so the
        // entry is divided by it again. A failed parse keeps the stored knots.
        double conversionFactor = AircraftProfile.GetCruiseSpeedConversionFactor();
        // For example, with a factor of 2, 100 knots shows as 200, and entering 300 stores 150.
        int speed = (int)Math.Round(this.Plan.AirspeedKnots * conversionFactor);
        Utilities.TryParse(control.Text.Trim(), ref speed);
        this.Plan.AirspeedKnots = (int)Math.Round(speed / conversionFactor);
    }

    /// <summary>
    /// The altitude is always parsed into the plan. Only a triggered update goes further: it saves
    /// it as the last planned altitude and writes it to the active route's first waypoint. That
    /// write needs simple altitude mode, the same plan name, and matching first and last waypoint
    /// codes.
    /// </summary>
    private void OnCruiseAltitudeChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        Utilities.TryParse(control.Text.Trim(), ref this.Plan.CruiseAltitudeFeet);
        if (!triggerFlightPlanUpdate)
        {
            return;
        }
        AppState.AppSettings.LastPlannedCruiseAltitudeFeet = this.Plan.CruiseAltitudeFeet;
        AppState.AppSettings.Save();
        lorriRo.FlightPlan flightPlan = AppState.ActiveFlightPlan;
        if (flightPlan == null)
        {
            return;
        }
        if (!flightPlan.Route.IsSimpleAltitudeMode())
        {
            return;
        }
        if (this.Plan.FlightPlanName != flightPlan.Name)
        {
            return;
        }
        string departureCode = FiledPlan.GetWaypointCode(flightPlan.Route.FirstWaypoint, true);
        string destinationCode = FiledPlan.GetWaypointCode(flightPlan.Route.LastWaypoint, false);
        if (this.Plan.DeparturePoint != departureCode)
        {
            return;
        }
        if (this.Plan.Destination != destinationCode)
        {
            return;
        }
        flightPlan.Route.FirstWaypoint.TargetAltitude = Altitude.FromFeet(this.Plan.CruiseAltitudeFeet);
        flightPlan.SaveActive();
    }

    /// <summary>
    /// The FSS helpers and the display helpers only wrap FiledPlan formatting. The millisecond
    /// overloads build a DateTime or Time first.
    /// </summary>
    public static string FormatFssTime(long milliseconds)
    {
        return FormatFssDateTime(Time.CreateDateTime(milliseconds, StringTable.Lookup(137214)));
    }

    public static string FormatFssDateTime(DateTime utc)
    {
        return FiledPlan.GetFssTimeFormat(utc);
    }

    public static string FormatDisplayTimeMillis(long milliseconds)
    {
        return FiledPlan.GetDisplayTimeFormat(Time.CreateDateTime(milliseconds, StringTable.Lookup(136736)));
    }

    /// <summary>
    /// The display time is followed by the local UTC offset, wrapped in two lookup strings.
    /// </summary>
    public static string FormatDisplayTime(DateTime time)
    {
        return FiledPlan.GetDisplayTimeFormat(time) + StringTable.Lookup(48355) + Time.GetTimeZoneUTCOffset() + StringTable.Lookup(36853);
    }

    public static string FormatFssDuration(long milliseconds)
    {
        return FormatFssDurationTime(Time.FromMilliseconds(milliseconds));
    }

    public static string FormatFssDurationTime(Time time)
    {
        return FiledPlan.GetFssDurationFormat(time);
    }

    public static string FormatDisplayDuration(long milliseconds)
    {
        return FiledPlan.GetDisplayDurationFormat(milliseconds);
    }

    /// <summary>
    /// Adds a label and a text field at top, advances top by one row plus spacing, and returns the
    /// field. When canEdit is false, isEditable and the callback are forced off. A row is active,
    /// meaning enabled, bold and styled, when it is editable or has a callback.
    /// </summary>
    private TextField CreateField(string fieldName, string value, Action<ControlBase, bool> onChangedAction, bool numeric, ref int top, bool isEditable)
    {
        FieldCallbacks callbacks = new FieldCallbacks();
        callbacks.Owner = this;
        callbacks.Text = fieldName;
        callbacks.Callback = onChangedAction;
        if (!this.canEdit)
        {
            isEditable = false;
            callbacks.Callback = null;
        }
        bool isActive = isEditable || callbacks.Callback != null;
        int margin = 5;
        int labelLeft = margin;
        int panelWidth = this.ContentPanel.Width;
        // Non-compact layouts use a 10-pixel narrower label. For example, a 480-pixel panel gives
        // a 140-pixel label, the field at x = 150, and a field width of 325.
        int compactOffset = Constants.IsCompactLayout ? 0 : 10;
        int height = this.rowHeight;
        int labelWidth = 150 - compactOffset;
        int fieldLeft = labelLeft + labelWidth + margin;
        int fieldWidth = panelWidth - fieldLeft - margin;
        LabelLayer label = this.fieldsLayer.AddChild<LabelLayer>(new LabelLayer(callbacks.Text, new Rectangle(labelLeft, top, labelWidth, height), 0, labelFont, null, null));
        BitmapFont font = isActive ? editableFont : readOnlyFont;
        TextField field = this.fieldsLayer.AddChild<TextField>(new TextField(value, new Rectangle(fieldLeft, top, fieldWidth, height), 3, font));
        field.Enabled = isActive;
        field.RequiresRedraw = isActive;
        field.MaxLength = 100;
        field.Decoration = numeric ? InputMode.NumericOnlyMode : InputMode.NormalMode;
        field.Decoration.Flags |= InputMode.ModeFlags.ShowDoneKey;
        field.Prompt = StringTable.Lookup(1722);
        field.MaskChar = '|';
        bool dayMode = !AppState.IsNightMode;
        // Inactive rows get a thin pen. In night mode they also get a gray fill. Active rows get a
        // thicker pen, a hover pen, and fill and active brushes.
        if (!isActive)
        {
            if (!dayMode)
            {
                field.BackColor = (iColor)iColors.Gray_Light;
                field.FillBrush = readOnlyBrush;
            }
            field.NormalPen = dayMode ? MapStyleCatalog.BlackPen1 : MapStyleCatalog.LighterGrayPen;
        }
        else
        {
            field.NormalPen = dayMode ? MapStyleCatalog.BlackPen3 : MapStyleCatalog.LighterGrayPen2;
            field.FillBrush = editableBrush;
            field.ActiveBrush = activeBrush;
            field.HoverPen = dayMode ? MapStyleCatalog.DarkerRedPen4 : MapStyleCatalog.LighterGrayBluePen4;
            if (!dayMode)
            {
                field.BackColor = (iColor)iColors.Gray_Lighter;
            }
        }
        field.ShowBorder = true;
        // Editable rows route clicks to OnChanged, which opens the text editor and passes the real
        // handler to it. Other rows call their menu or dialog handler straight away.
        callbacks.ChangeCallback = callbacks.Callback;
        if (isEditable)
        {
            callbacks.ChangeCallback = callbacks.OnChanged;
        }
        field.Clicked += callbacks.OnClicked;
        if (this.firstField == null)
        {
            this.firstField = field;
        }
        // Only editable rows join the NextField chain. Menu and dialog rows are skipped.
        if (isEditable)
        {
            if (this.lastEditableField != null)
            {
                this.lastEditableField.NextField = field;
                this.lastEditableField.Prompt = StringTable.Lookup(186071);
            }
            this.lastEditableField = field;
        }
        this.labels.Add(label);
        top += height + this.rowSpacing;
        return field;
    }

    /// <summary>
    /// Menu dispatch works by identity. The three menu rows open their own menus. Anything else,
    /// meaning the aircraft ID row or the profile button, opens the aircraft menu.
    /// </summary>
    private void OnMenuFieldChanged(ControlBase control, bool triggerFlightPlanUpdate)
    {
        Point point = Platform.Instance.MousePosition;
        if (control == this.FlightRulesField)
        {
            this.ShowFlightRulesMenu(point);
            return;
        }
        if (control == this.FlightTypeField)
        {
            this.ShowFlightTypeMenu(point);
            return;
        }
        if (control == this.SpecialHandlingField)
        {
            this.ShowSpecialHandlingMenu(point);
            return;
        }
        this.ShowAircraftMenu(point);
    }

    private void ShowFlightRulesMenu(Point point)
    {
        PopupMenu menu = new PopupMenu(StringTable.Lookup(136710), Coordinate.Null, point, this);
        this.AddFlightRulesItem(menu, StringTable.Lookup(41393));
        this.AddFlightRulesItem(menu, StringTable.Lookup(41389));
        menu.Show();
    }

    /// <summary>
    /// An item is checked when its label equals the current rule's enum name. The same label is
    /// parsed to give the value that the item carries.
    /// </summary>
    private void AddFlightRulesItem(PopupMenu menu, string name)
    {
        FlightRulesType current = this.Plan.Type;
        bool selected = current.ToString() == name;
        FlightRulesType rules = (FlightRulesType)Utilities.Enums.Parse(typeof(FlightRulesType), name);
        menu.AddItem<FlightRulesType>(name, GetCheckImagePath(selected), rules, this.OnFlightRulesSelected);
    }

    private void OnFlightRulesSelected(Coordinate coordinate, Point point, FlightRulesType rules)
    {
        this.Plan.Type = rules;
        this.RefreshView();
    }

    private void ShowFlightTypeMenu(Point point)
    {
        PopupMenu menu = new PopupMenu(StringTable.Lookup(136730), Coordinate.Null, point, this);
        string[] options = FiledPlan.FlightTypeOptions;
        for (int i = 0; i < options.Length; i++)
        {
            this.AddFlightTypeItem(menu, options[i]);
        }
        menu.Show();
    }

    private void AddFlightTypeItem(PopupMenu menu, string option)
    {
        // The first character of the option text is the flight-type code that is stored and
        // compared.
        char flightType = option[0];
        bool selected = option[0] == this.Plan.FlightType;
        menu.AddItem<char>(option, GetCheckImagePath(selected), flightType, this.OnFlightTypeSelected);
    }

    private void ShowSpecialHandlingMenu(Point point)
    {
        PopupMenu menu = new PopupMenu(StringTable.Lookup(136813), Coordinate.Null, point, this);
        string[] options = FiledPlan.SpecialHandlingOptions;
        for (int i = 0; i < options.Length; i++)
        {
            this.AddSpecialHandlingItem(menu, options[i]);
        }
        menu.Show();
    }

    private void AddSpecialHandlingItem(PopupMenu menu, string option)
    {
        // The code is the text before the first space, so every option needs a space after its
        // code, or Substring throws. The "none" code uses a radio image, is selected only when no
        // codes are chosen, takes a replacement label, and is highlighted.
        string code = option.Substring(0, option.IndexOf(' '));
        bool selected = this.Plan.IsSpecialHandlingSelected(code);
        bool isNone = code == StringTable.Lookup(61583);
        if (isNone)
        {
            selected = this.Plan.SpecialHandlingList.Count == 0;
            option = StringTable.Lookup(136773);
        }
        string image = isNone ? menu.RadioImage(selected) : menu.CheckImage(selected);
        menu.AddItem<string>(option, image, code, this.OnSpecialHandlingSelected);
        if (code == StringTable.Lookup(61583))
        {
            menu.HighlightLastItem();
        }
    }

    private void OnSpecialHandlingSelected(Coordinate coordinate, Point point, string code)
    {
        // Toggles the chosen code in the plan's list, then redraws so the row and the menu checks
        // reflect it.
        this.Plan.ToggleSpecialHandling(code);
        this.RefreshView();
    }

    private void OnFlightTypeSelected(Coordinate coordinate, Point point, char flightType)
    {
        this.Plan.FlightType = flightType;
        this.RefreshView();
    }

    private void ShowAircraftMenu(Point point)
    {
        // With fewer than two profiles there is nothing to choose from, so the profile editor
        // opens directly. Otherwise the menu offers an edit item plus one item per profile, with
        // the current one checked.
        if (AircraftProfile.Profiles.Count < 2)
        {
            this.EditAircraftProfile();
            return;
        }
        PopupMenu menu = new PopupMenu(StringTable.Lookup(136795), Coordinate.Null, point, this);
        menu.AddItem(StringTable.Lookup(136874) + this.CurrentAircraft.AircraftID + StringTable.Lookup(48355) + this.CurrentAircraft.AircraftType + StringTable.Lookup(36853), menu.ForwardImgPath, this.OnEditAircraftSelected);
        menu.HighlightLastItem();
        if (AircraftProfile.Profiles.Count > 1)
        {
            foreach (AircraftProfile profile in AircraftProfile.Profiles)
            {
                bool selected = profile == this.CurrentAircraft;
                menu.AddItem<AircraftProfile>(StringTable.Lookup(136889) + profile.AircraftID + StringTable.Lookup(48355) + profile.AircraftType + StringTable.Lookup(36853), GetCheckImagePath(selected), profile, this.OnAircraftSelected);
            }
        }
        menu.Show();
    }

    private void OnEditAircraftSelected(Coordinate coordinate, Point point, object tag)
    {
        this.EditAircraftProfile();
    }

    /// <summary>
    /// After the profile dialog closes, the current profile is copied into the plan so the aircraft
    /// rows match it.
    /// </summary>
    private void EditAircraftProfile()
    {
        AircraftProfileForm.ShowProfileDialog(this, false);
        this.Plan.ApplyAircraftProfile(AircraftProfile.Current);
        this.RefreshView();
    }

    public static string GetCheckImagePath(bool isChecked)
    {
        return Constants.ImagesDir + (isChecked ? StringTable.Lookup(116132) : StringTable.Lookup(116151));
    }

    /// <summary>
    /// Does nothing on a read-only page. Otherwise the chosen profile becomes the global current
    /// one and is copied into the plan.
    /// </summary>
    private void OnAircraftSelected(Coordinate coordinate, Point point, object tag)
    {
        AircraftProfile profile = (AircraftProfile)tag;
        if (!this.canEdit)
        {
            return;
        }
        AircraftProfile.Current = profile;
        this.Plan.ApplyAircraftProfile(profile);
        this.RefreshView();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
        this.SaveState();
    }

    /// <summary>
    /// Validates the profile and the plan, saves all profiles, and records the current aircraft ID
    /// in the settings before saving them. This runs every time the page is deactivated.
    /// </summary>
    private void SaveState()
    {
        this.CurrentAircraft.Validate();
        this.Plan.Validate();
        AircraftProfile.SaveProfiles();
        AppState.AppSettings.AircraftProfileID = this.CurrentAircraft.AircraftID;
        AppState.AppSettings.Save();
    }

    protected override void OnActivated()
    {
        // Active is set before the base activation runs.
        Active = this;
        UpdateLayout();
        base.OnActivated();
    }

    protected override void Dispose(bool disposing)
    {
        // Another page may already have become Active, so the field is cleared only when it still
        // points here.
        if (Active == this)
        {
            Active = null;
        }
        base.Dispose(disposing);
    }

    protected override void OnRefreshed()
    {
        base.OnRefreshed();
        this.RefreshView();
    }

    protected override void OnResume()
    {
        this.RefreshView();
        base.OnResume();
    }

    /// <summary>
    /// Recomputes the layout, then asks both the canvas and the content panel to redraw before the
    /// form refresh.
    /// </summary>
    protected void RefreshView()
    {
        UpdateLayout();
        ContentCanvas.RequestRender(StringTable.Lookup(164572));
        this.ContentPanel.RequestRedraw(StringTable.Lookup(164572));
        this.Refresh();
    }

    private void LoadAircraftFields()
    {
        // When no separate type row exists (the wide layout), the ID, type and colour share one
        // row, joined by lookup strings.
        if (this.AircraftTypeField == null)
        {
            this.AircraftIdField.Text = this.Plan.AircraftID + StringTable.Lookup(48355) + this.Plan.AircraftType + StringTable.Lookup(36245) + this.Plan.AircraftColor + StringTable.Lookup(36853);
        }
        else
        {
            this.AircraftIdField.Text = this.Plan.AircraftID;
            this.AircraftTypeField.Text = this.Plan.AircraftType + StringTable.Lookup(36245) + this.Plan.AircraftColor;
        }
        string text;
        string caption;
        FiledPlan.SpecialEquip_BindTextBox(this.Plan.SpecialEquip, this.Plan.SpecialEquip_PBN, out text, out caption);
        this.EquipmentField.Text = text;
        this.EquipmentField.Caption = caption;
        FiledPlan.Surveillance_BindTextBox(this.Plan.SurveilEquip, out text, out caption);
        this.SurveillanceField.Text = text;
        this.SurveillanceField.Caption = caption;
        if (this.WakeTurbulenceField != null)
        {
            this.WakeTurbulenceField.Text = this.Plan.WakeTurbulence;
        }
        // The speed is shown converted by the profile factor. OnAirspeedChanged divides by the
        // same factor, so both must use one source.
        double conversionFactor = AircraftProfile.GetCruiseSpeedConversionFactor();
        int speed = (int)Math.Round(this.Plan.AirspeedKnots * conversionFactor);
        this.AirspeedField.Text = speed.ToString();
        // Once the plan is active, the aircraft cannot be changed. This lock applies only when the
        // profile button exists.
        if (this.Plan.IsActive)
        {
            if (this.AircraftProfileButton != null)
            {
                this.AircraftIdField.Enabled = false;
                this.AircraftProfileButton.Enabled = false;
            }
        }
    }

    private void UpdateStatusLabel()
    {
        // The state name has one lookup string replaced by another and is upper-cased. A VFR plan
        // in Filed state that is too late for amendments gets a suffix, which differs for expired
        // and not yet expired.
        string status = FormatState(this.Plan.State.ToString().Replace(StringTable.Lookup(54255), StringTable.Lookup(47022)));
        if (this.Plan.Type == FlightRulesType.VFR)
        {
            if (this.Plan.State == FiledPlanState.Filed)
            {
                if (this.Plan.IsTooLateForAmends)
                {
                    if (this.Plan.IsExpired)
                    {
                        status += StringTable.Lookup(136834);
                    }
                    else
                    {
                        status += StringTable.Lookup(136845);
                    }
                }
            }
        }
        this.StatusLabel.Text = status;
        this.StatusLabel.BackColor = (iColor)(AppState.IsNightMode ? iColors.Gray_Lighter : iColors.White);
        // The fill shows the state: dark gray for not filed, dark blue for filed, green for
        // activated, and dark red for every other state.
        if (this.Plan.State == FiledPlanState.Not_Filed)
        {
            this.StatusLabel.FillBrush = ColorPalette.GrayDarker2;
            return;
        }
        if (this.Plan.State == FiledPlanState.Filed)
        {
            this.StatusLabel.FillBrush = ColorPalette.BlueDark;
            return;
        }
        if (this.Plan.State == FiledPlanState.Activated)
        {
            this.StatusLabel.FillBrush = ColorPalette.Green;
            return;
        }
        this.StatusLabel.FillBrush = ColorPalette.RedDark;
    }

    private string FormatState(string state)
    {
        return state.ToUpperInvariant();
    }

    /// <summary>
    /// Validates the plan, then copies every value into its row. The airport handlers are called
    /// with true so the airport-name captions match the loaded codes. Calling the home-base handler
    /// also writes the home base into the settings.
    /// </summary>
    protected override void LoadFieldValues()
    {
        this.Plan.Validate();
        this.LoadAircraftFields();
        this.UpdateStatusLabel();
        // The title is the state label followed by the departure and destination, joined by lookup
        // strings. A filed plan that is too late for amendments gets one of two suffixes,
        // depending on whether it has expired.
        this.TitleBar.Text = string.Concat(new string[]
        {
            StringTable.Lookup(36769),
            FormatState(this.Plan.State.ToString().Replace(StringTable.Lookup(54255), StringTable.Lookup(47022))),
            StringTable.Lookup(111244),
            this.Plan.DeparturePoint,
            StringTable.Lookup(46316),
            this.Plan.Destination
        });
        if (this.Plan.State == FiledPlanState.Filed)
        {
            if (this.Plan.IsTooLateForAmends)
            {
                if (this.Plan.IsExpired)
                {
                    this.TitleBar.Text += StringTable.Lookup(136853);
                }
                else
                {
                    this.TitleBar.Text += StringTable.Lookup(136928);
                }
            }
        }
        this.FlightRulesField.Text = this.Plan.Type.ToString();
        this.FlightTypeField.Text = FiledPlan.GetFlightTypeDescription(this.Plan.FlightType);
        this.SpecialHandlingField.Text = this.Plan.SpecialHandling;
        // Once filed, the rules, type and special-handling rows are disabled here as well as
        // losing their handlers in BuildLayout.
        if (this.Plan.WasFiled)
        {
            this.FlightRulesField.Enabled = false;
            this.FlightTypeField.Enabled = false;
            this.SpecialHandlingField.Enabled = false;
        }
        this.DepartureTimeField.Text = FormatDisplayTime(this.Plan.DepartureTimeLocal);
        this.DepartureTimeField.Enabled = this.Plan.CanEditDepartureInstant();
        if (this.TimeToDepartureField != null)
        {
            TimeSpan timeTilDeparture = this.Plan.GetTimeTilDeparture();
            this.TimeToDepartureField.Text = FormatDisplayDuration((long)timeTilDeparture.TotalMilliseconds);
        }
        this.DeparturePointField.Text = this.Plan.DeparturePoint;
        if (this.Plan.IsActive)
        {
            this.DeparturePointField.Enabled = false;
        }
        this.OnDeparturePointChanged(this.DeparturePointField, true);
        this.CruiseAltitudeField.Text = this.Plan.CruiseAltitudeFeet.ToString();
        this.DestinationField.Text = this.Plan.Destination;
        this.OnDestinationChanged(this.DestinationField, true);
        this.FlightDurationField.Text = FormatDisplayDuration(this.Plan.FlightDurationMsec);
        this.ArrivalTimeField.Text = FormatDisplayTime(this.Plan.GetArrivateTimeUTC().ToLocalTime());
        // The route's separators are swapped for the display string. If the result ends with that
        // string, its last two characters are cut off.
        this.RouteField.Text = this.Plan.Route != null ? this.Plan.Route.Replace(StringTable.Lookup(47022), StringTable.Lookup(36245)) : "";
        if (this.RouteField.Text.EndsWith(StringTable.Lookup(36245)))
        {
            this.RouteField.Text = this.RouteField.Text.Substring(0, this.RouteField.Text.Length - 2);
        }
        this.FlightDurationField.Text = FormatDisplayDuration(this.Plan.FlightDurationMsec);
        this.RemarksField.Text = this.Plan.Remarks;
        this.FuelOnBoardField.Text = FormatDisplayDuration(this.Plan.FuelOnBoardMsec);
        this.Alternate1Field.Text = this.Plan.AlternateAirport1;
        this.OnAlternate1Changed(this.Alternate1Field, true);
        this.Alternate2Field.Text = this.Plan.AlternateAirport2;
        this.OnAlternate2Changed(this.Alternate2Field, true);
        this.PilotAccountField.Text = this.Plan.PilotAccountName;
        this.PilotAccountField.Enabled = !this.Plan.WasFiled;
        this.PilotNameField.Text = this.Plan.PilotName;
        this.PilotAddressField.Text = this.Plan.PilotAddress;
        this.PilotPhoneField.Text = this.Plan.PilotPhoneNumber;
        this.PilotHomeBaseField.Text = this.Plan.PilotHomeBase;
        this.OnHomeBaseChanged(this.PilotHomeBaseField, true);
        this.NumberAboardField.Text = this.Plan.NumberAboard.ToString();
        base.LoadFieldValues();
    }

    /// <summary>
    /// Fonts and brushes are shared by all instances and created once, before the first page is
    /// built.
    /// </summary>
    static PlanEditorPage()
    {
        labelFont = FontScaling.Font14Regular;
        editableFont = FontScaling.Font14Bold;
        readOnlyFont = FontScaling.Font14Regular;
        editableBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Darkest));
        activeBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_VeryPale, iColors.Black));
        readOnlyBrush = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Darker2);
    }

    /// <summary>
    /// The profile button reuses the menu dispatch. It matches none of the three menu rows, so it
    /// opens the aircraft menu.
    /// </summary>
    private void OnProfileButtonClicked(ControlBase control, Point point)
    {
        this.OnMenuFieldChanged(control, true);
    }

    /// <summary>
    /// One per row. It carries the row's label text, its real handler, and the click route
    /// CreateField chose.
    /// </summary>
    private sealed class FieldCallbacks
    {
        public string Text;
        public Action<ControlBase, bool> Callback;
        public Action<ControlBase, bool> ChangeCallback;
        public PlanEditorPage Owner;

        /// <summary>
        /// Opens the text editor for the row, with the label as caption and the real handler to
        /// apply the result.
        /// </summary>
        internal void OnChanged(ControlBase control, bool triggerFlightPlanUpdate)
        {
            this.Owner.EditField(control, this.Text, this.Callback);
        }

        /// <summary>
        /// Sends clicks through OnFieldClicked with the route chosen in CreateField, which is null
        /// for read-only rows.
        /// </summary>
        internal void OnClicked(ControlBase control, Point point)
        {
            this.Owner.OnFieldClicked(control, this.ChangeCallback);
        }
    }
}
