/*
 * Edits the aircraft profile held in AircraftProfile.Current inside a modal form. init lays out
 * labelled text fields for every profile value, and each field's click or edit leads to a response
 * handler, dialog or popup menu that writes straight into the profile. After a change, RefreshView
 * requests a redraw. RefreshFields rewrites every field from the profile and compares the current
 * serialization with the snapshot in origSerializedData; that comparison enables the cancel button
 * and picks the OK button's text. Cancel restores the profile from the snapshot, OK saves, and
 * closing the dialog also saves and makes the active flight plan's route re-run its analysis. A
 * null snapshot marks a newly added profile: cancel then offers to delete it, and the profiles
 * button is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

using lorriRo;
using lorriRo.Forms;
using lorriRo.MapLayers;
using lorriRo.Application;
using lorriRo.Data;
using static lorriRo.FlightPlan;

using c = lorriRo.Constants;

/// <summary>
/// Displays one or more aircraft profiles, and lets user edit profile data.
/// </summary>
internal class AircraftProfileForm : FormBase, IDisposable, IForm, IVerticalProfileView
{
    /// <summary>
    /// Set in OnBeforeShow and cleared in Dispose, but only while it still refers to the instance
    /// being disposed.
    /// </summary>
    public static AircraftProfileForm Current { get; private set; }
    /// <summary>
    /// A null parent falls back to the topmost form. The object initializer sets newInstall after
    /// the constructor, and therefore init, has run, but before ShowDialog, so OnFirstShow sees the
    /// flag.
    /// </summary>
    public static void ShowProfileDialog(IForm parent, bool isNewInstall)
    {
        new AircraftProfileForm(parent ?? FormBase.TopMostForm) { newInstall = isNewInstall }.ShowDialog();
    }

    /// <summary>
    /// Not stored: every read goes back to AircraftProfile.Current, so the form follows when
    /// cancel, delete or profile selection replace the current profile.
    /// </summary>
    public AircraftProfile Profile => AircraftProfile.Current;

    /// <summary>
    /// Twenty entries, shown as check rows in the color dialog. The dialog's change handler takes
    /// the text before each entry's first space as the color code, so every entry needs a space.
    /// </summary>
    static string[] colorNames = new string[]
    {
        StringTable.Lookup(167212), StringTable.Lookup(167170), StringTable.Lookup(167180), StringTable.Lookup(167189),
        StringTable.Lookup(167264), StringTable.Lookup(167275), StringTable.Lookup(167286), StringTable.Lookup(167232),
        StringTable.Lookup(167242), StringTable.Lookup(167252), StringTable.Lookup(167263), StringTable.Lookup(167338),
        StringTable.Lookup(167349), StringTable.Lookup(167359), StringTable.Lookup(167303), StringTable.Lookup(167314),
        StringTable.Lookup(167322), StringTable.Lookup(167401), StringTable.Lookup(167412), StringTable.Lookup(167422)
    };
    /// <summary>
    /// Fonts and brushes shared by all instances. AddProfileButton gives active fields the bold
    /// font, editableBrush and activeBrush. Inactive fields get the regular font, and in night mode
    /// also readOnlyBrush.
    /// </summary>
    static BitmapFont labelFont = FontScaling.Font14Regular;
    static BitmapFont editableFont = FontScaling.Font14Bold;
    static BitmapFont readOnlyFont = FontScaling.Font14Regular;
    static ThemeBrush editableBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Darkest));
    static ThemeBrush activeBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_VeryPale, iColors.Black));
    static ThemeBrush readOnlyBrush = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Darker2);
    /// <summary>
    /// Static, so built icons outlive the form. Keyed by icon name and filled on first use in
    /// RefreshFields; no code here removes entries.
    /// </summary>
    static Dictionary<string, AlphaBitmap> iconCache = new Dictionary<string, AlphaBitmap>();

    /// <summary>
    /// When true, OnFirstShow adds a new profile on the next tick instead of checking the current
    /// ID.
    /// </summary>
    bool newInstall;

    PushButton okButton;
    PushButton cancelButton;
    PushButton profilesButton;

    /// <summary>
    /// Assigned once in init, in layout order, and rewritten from the profile by RefreshFields.
    /// aAircraftColorButton is created in one of two places depending on compact. aMapIconImage is
    /// drawn over aMapIconButton.
    /// </summary>
    TextField aCruiseSpeedKnotsButton;
    TextField aGlideRatioButton;
    TextField aBestGlideSpeedKnotsButton;
    TextField aFuelBurnRateButton;
    TextField aClimbRateFPMButton;
    TextField aDescentRateFPMButton;
    TextField aEditAircraftButton;
    TextField aClimbSpeedKnots;
    TextField aDescendSpeedKnots;
    TextField aClimbBurnRateButton;
    TextField aDescentBurnRateButton;
    TextField aAircraftTypeButton;
    TextField aEquipmentButton;
    TextField aSurveillanceButton;
    TextField aAircraftColorButton;
    TextField aMapIconButton;
    ImageLayer2 aMapIconImage;
    TextField aFuelCapacity;
    TextField aFuelTankTypeButton;
    TextField aSelfServiceButton;
    TextField aMinRunwayLengthFtButton;
    TextField aServiceCeilingFtButton;
    TextField aAllowedRunwaysButton;
    TextField aWakeTurbulenceButton;

    /// <summary>
    /// Serialized profile used as the baseline for change detection and for cancel. Null while a
    /// newly added profile has not yet been snapshotted.
    /// </summary>
    string origSerializedData;
    /// <summary>
    /// Kept so adsbOptionSelected can reopen the ADS-B menu at the same point after each toggle.
    /// </summary>
    Point lastAdsbMenuPoint;
    /// <summary>
    /// Hosts every label and field row. Its y coordinates start at 2, not at the content panel's
    /// origin.
    /// </summary>
    OutlinedLayer infoPanel;
    /// <summary>
    /// The field added most recently. AddProfileButton links it to the next one through NextField,
    /// so tabbing follows creation order.
    /// </summary>
    TextField lastField;
    /// <summary>
    /// The single field with IsFocused set; setFocus clears the old one before marking a new one.
    /// </summary>
    TextField focusedField;

    /// <summary>
    /// True when the screen is at least 760 wide. In that case rows whose columnSpan is below 2 sit
    /// side by side in two columns, and the first panel height estimate uses 10 rows instead of 15.
    /// </summary>
    bool compact = c.Width >= 760;
    string distanceAbbrev = StringTable.Lookup(164952);
    /// <summary>
    /// Stays true until the user switches, adds or deletes a profile. While it is true, a save from
    /// the OK button also closes the form.
    /// </summary>
    bool isFirstTime = true;
    /// <summary>
    /// Index of the profile to fall back to after a delete or a declined ID prompt. Callers clamp
    /// it into range, so the default -1 becomes 0.
    /// </summary>
    public int newProfileIndex = -1;
    /// <summary>
    /// Holds only the label layers, so that AlignWidths can line up the label column.
    /// </summary>
    List<ControlBase> allElements = new List<ControlBase> { };
    /// <summary>
    /// Base row height of 38 scaled for the display and rounded; a baseScale of 1.5 gives 57.
    /// </summary>
    int rowHeight = (int)Math.Round(38 * FontScaling.baseScale);
    int rowGap = 5;

    /// <summary>
    /// init runs inside the constructor, so the change snapshot comes from whichever profile is
    /// current when the form is built.
    /// </summary>
    public AircraftProfileForm(IForm parent) : base(parent, false)
    {
        init();
    }

    /// <summary>
    /// Gallons and pounds each have their own entry. Every other fueling unit falls through to the
    /// last lookup.
    /// </summary>
    string FuelBurnUnits
    {
        get
        {
            Settings.FuelingUnits unit = AppState.AppSettings.FuelingUnit;
            if (unit == Settings.FuelingUnits.Gallons)
                return StringTable.Lookup(165031);
            if (unit == Settings.FuelingUnits.Pounds)
                return StringTable.Lookup(165026);
            return StringTable.Lookup(164958);
        }
    }

    /// <summary>
    /// Takes the snapshot before any field exists, then builds the rows top to bottom. Each
    /// AddProfileButton call moves aY down to the next free row, so changing the order of calls
    /// rearranges the form.
    /// </summary>
    void init()
    {
        origSerializedData = serializeProfile();
        BeginLayout();
        UsesOnScreenKeyboard = true;

        Title = StringTable.Lookup(165035);

        int aX = 2;
        int aY = TitleBar.TitleBarHeight + 2;
        // The content panel stops 20 pixels plus one button height above the form's bottom. The
        // bottom buttons are placed at ContentPanel.Bottom + 10, in that reserved space.
        ContentPanel = new ContentPanel2(this, aX, aY, Width - 2 * aX, Height - aY - 20 - PushButton.DefaultSize);
        if (AppState.IsNightMode)
            ContentPanel.BackgroundColor = iColors.Gray_Darker3;

        int buttonWidth = 15;
        if (compact)
            buttonWidth -= 5;
        int panelHeight = (rowHeight + rowGap) * buttonWidth + 2 * 5;
        infoPanel = ContentPanel.AddControl(new OutlinedLayer(new Rectangle(0, 0, ContentPanel.Width, panelHeight), null));

        // Picks the unit abbreviation shown as the caption of every speed field. Display modes
        // other than miles and kilometers use the same entry as the field's initializer.
        if (AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
            distanceAbbrev = StringTable.Lookup(164996);
        else if (AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers)
            distanceAbbrev = StringTable.Lookup(165000);
        else
            distanceAbbrev = StringTable.Lookup(164952);

        // From here on, aY is measured inside infoPanel.
        aY = 2;

        // With compact set, the ID takes column 1 and the color field takes column 2 of the same
        // row. Otherwise the color field gets its own row below the type field.
        aEditAircraftButton = AddProfileButton(StringTable.Lookup(165004), Profile.AircraftID, aircraftIdResponse, ref aY, false, false, 1, 1, true);
        aEditAircraftButton.ShowBorder = false;
        aEditAircraftButton.MaxLength = 7;
        if (compact)
            aAircraftColorButton = AddProfileButton(StringTable.Lookup(165016), Profile.AircraftColor, null, ref aY, false, false, 2, 1, true);
        aAircraftTypeButton = AddProfileButton(StringTable.Lookup(5561), Profile.AircraftDescription.DisplayName, aircraftTypeResponse, ref aY, false);
        aAircraftTypeButton.ShowBorder = false;
        aAircraftTypeButton.MaxLength = 4;
        // The last argument of this overload is passed on as editable, and every row made through
        // the overload spans both columns.
        if (compact == false)
            aAircraftColorButton = AddProfileButton(StringTable.Lookup(165016), Profile.AircraftColor, null, ref aY, true);
        // Locked and created without a change handler, so AddProfileButton wires no click for it;
        // item_color is its only click action and opens the color dialog.
        aAircraftColorButton.ShowBorder = false;
        aAircraftColorButton.IsLocked = true;
        aAircraftColorButton.Clicked += item_color;

        // Not editable, but it has a handler, so a click goes through fieldClicked straight to
        // mapIconResponse without opening the field editor.
        aMapIconButton = AddProfileButton(StringTable.Lookup(165665), "", mapIconResponse, ref aY, false);
        // The row grows to 68 pixels to frame a 64-pixel icon, and aY moves down by the growth;
        // with a 38-pixel row that is 30.
        int previousHeight = aMapIconButton.Height;
        aMapIconButton.Height = 68;
        aY += aMapIconButton.Height - previousHeight;
        // Measured before the field shrinks: the full value width minus a 5-pixel gap, the
        // 64-pixel icon and 4 pixels of frame. The push button fills that space to the right of
        // the 68-pixel frame.
        int iconButtonWidth = aMapIconButton.Width - 5 - 64 - 4;
        aMapIconButton.Width = 68;
        infoPanel.AddChild2(new PushButton(StringTable.Lookup(165077), new Rectangle(aMapIconButton.Right + 5, aMapIconButton.Top, iconButtonWidth, aMapIconButton.Height))).Clicked += item_mapIcon;
        // Placed with a 2-pixel inset for now. RefreshFields centres it inside the frame once the
        // actual icon size is known.
        aMapIconImage = infoPanel.AddChild2(new ImageLayer2(new Rectangle(aMapIconButton.Left + 2, aMapIconButton.Top + 2, 64, 64), null));

        // From here the numeric fields come in column 1 and column 2 pairs. In compact layout only
        // the column 2 call moves aY to the next row.
        aCruiseSpeedKnotsButton = AddProfileButton(StringTable.Lookup(165757), Profile.CruiseSpeedKnots.ToString(), cruiseSpeedResponse, ref aY, true, false, 1, 1, true);
        aCruiseSpeedKnotsButton.Caption = distanceAbbrev;

        // allowDecimals is true, so the field uses the decimal numeric input mode.
        aFuelBurnRateButton = AddProfileButton(StringTable.Lookup(165646), Profile.FuelBurnRate.ToString(), fuelBurnRateResponse, ref aY, true, true, 2, 1, true);
        aFuelBurnRateButton.Caption = FuelBurnUnits;

        aClimbRateFPMButton = AddProfileButton(StringTable.Lookup(165095), Profile.ClimbRateFPM.ToString(), climbRateFPMResponse, ref aY, true, false, 1, 1, true);
        aClimbRateFPMButton.Caption = StringTable.Lookup(165106);

        aDescentRateFPMButton = AddProfileButton(StringTable.Lookup(165744), Profile.DescentRateFPM.ToString(), descentRateFPMResponse, ref aY, true, false, 2, 1, true);
        aDescentRateFPMButton.Caption = StringTable.Lookup(165106);

        aClimbSpeedKnots = AddProfileButton(StringTable.Lookup(165656), Profile.ClimbSpeedKnots.ToString(), climbSpeedResponse, ref aY, true, false, 1, 1, true);
        aClimbSpeedKnots.Caption = distanceAbbrev;

        aDescendSpeedKnots = AddProfileButton(StringTable.Lookup(165674), Profile.DescendSpeedKnots.ToString(), descentSpeedResponse, ref aY, true, false, 2, 1, true);
        aDescendSpeedKnots.Caption = distanceAbbrev;

        aClimbBurnRateButton = AddProfileButton(StringTable.Lookup(165635), Profile.ClimbBurnRate.ToString(), climbBurnRateResponse, ref aY, true, true, 1, 1, true);
        aClimbBurnRateButton.Caption = FuelBurnUnits;

        aDescentBurnRateButton = AddProfileButton(StringTable.Lookup(165686), Profile.DescentBurnRate.ToString(), descentBurnRateResponse, ref aY, true, true, 2, 1, true);
        aDescentBurnRateButton.Caption = FuelBurnUnits;

        aFuelCapacity = AddProfileButton(StringTable.Lookup(165730), Profile.FuelCapacity.ToString(), fuelCapacityResponse, ref aY, true, true, 1, 1, true);
        aFuelCapacity.Caption = AppState.AppSettings.FuelUnitAbbrev;

        // Uses the same format entry that RefreshFields later applies to glide ratio, fuel burn
        // rate and capacity.
        aGlideRatioButton = AddProfileButton(StringTable.Lookup(165056), Profile.GlideRatio.ToString(StringTable.Lookup(165068)), glideRatioResponse, ref aY, true, true, 2, 1, true);
        aGlideRatioButton.Caption = StringTable.Lookup(165072);

        // Locked, so typing is disabled. Both gaining focus and clicking open the fuel type menu.
        aFuelTankTypeButton = AddProfileButton(StringTable.Lookup(165110), AircraftProfile.FuelOptionDisplayName(Profile.FuelType), null, ref aY, true, false, 1, 1, true);
        aFuelTankTypeButton.IsLocked = true;
        aFuelTankTypeButton.FocusChanged += fuelTypeFocused;
        aFuelTankTypeButton.Clicked += item_fuelType;

        // When the stored speed's text equals one string table entry, the field shows a different
        // entry instead. RefreshFields shows that same entry whenever the speed is zero or less,
        // and fieldClicked clears it before editing.
        string bestGlideSpeedInitialValue = Profile.BestGlideSpeedKnots.ToString();
        if (bestGlideSpeedInitialValue == StringTable.Lookup(7825))
            bestGlideSpeedInitialValue = StringTable.Lookup(55245);
        aBestGlideSpeedKnotsButton = AddProfileButton(StringTable.Lookup(165704), bestGlideSpeedInitialValue, bestGlideSpeedResponse, ref aY, true, true, 2, 1, true);

        // Both branches create the same two fields. The compact branch puts the runway length in
        // column 1; the other branch only swaps which row comes first, because without compact
        // layout every field gets its own row.
        if (compact)
        {
            aMinRunwayLengthFtButton = AddProfileButton(StringTable.Lookup(165714), Profile.MinRunwayLength.ToString(), minRunwayLengthResponse, ref aY, true, false, 1, 1, true);
            aMinRunwayLengthFtButton.Caption = StringTable.Lookup(20339);
            aServiceCeilingFtButton = AddProfileButton(StringTable.Lookup(165727), Profile.ServiceCeiling.ToString(), serviceCeilingResponse, ref aY, true, false, 2, 1, true);
            aServiceCeilingFtButton.Caption = StringTable.Lookup(20339);
        }
        else
        {
            aServiceCeilingFtButton = AddProfileButton(StringTable.Lookup(165727), Profile.ServiceCeiling.ToString(), serviceCeilingResponse, ref aY, true, false, 1, 1, true);
            aServiceCeilingFtButton.Caption = StringTable.Lookup(20339);
            aMinRunwayLengthFtButton = AddProfileButton(StringTable.Lookup(165714), Profile.MinRunwayLength.ToString(), minRunwayLengthResponse, ref aY, true, false, 2, 1, true);
            aMinRunwayLengthFtButton.Caption = StringTable.Lookup(20339);
        }

        // Self service, wake turbulence and runway types are locked, like fuel type, and edited
        // only through popup menus opened on focus or click.
        aSelfServiceButton = AddProfileButton(StringTable.Lookup(165804), Profile.IsSelfServiceOK.ToString(), null, ref aY, true, true, 1, 1, true);
        aSelfServiceButton.IsLocked = true;
        aSelfServiceButton.FocusChanged += selfServiceFocused;
        aSelfServiceButton.Clicked += item_selfService;

        aWakeTurbulenceButton = AddProfileButton(StringTable.Lookup(165768), Profile.WakeTurbulence, null, ref aY, true, true, 2, 1, true);
        aWakeTurbulenceButton.IsLocked = true;
        aWakeTurbulenceButton.FocusChanged += wakeTurbulenceFocused;
        aWakeTurbulenceButton.Clicked += item_wakeTurbulence;

        // Spans both columns, so it takes a full row even in compact layout.
        aAllowedRunwaysButton = AddProfileButton(StringTable.Lookup(165819), Profile.RunwayTypes, null, ref aY, true, false, 1, 2, true);
        aAllowedRunwaysButton.IsLocked = true;
        aAllowedRunwaysButton.FocusChanged += runwaysFocused;
        aAllowedRunwaysButton.Clicked += item_runways;

        // The response handler is empty. It only makes the field active and clickable, and
        // item_equipment opens the actual selection dialog.
        aEquipmentButton = AddProfileButton(StringTable.Lookup(165778), Profile.SpecialEquip, equipmentResponse, ref aY, false);
        aEquipmentButton.ShowBorder = false;
        refreshEquipmentText();
        aEquipmentButton.Clicked += item_equipment;
        aEquipmentButton.MaxLength = 2;
        // Called after refreshEquipmentText has set the text and caption, so the row grows to the
        // real content before the next row is placed.
        growRowForCaption(aEquipmentButton, ref aY);

        aSurveillanceButton = AddProfileButton(StringTable.Lookup(165856), Profile.SurveilEquip, surveillanceResponse, ref aY, false);
        aSurveillanceButton.ShowBorder = false;
        refreshSurveillanceText();
        aSurveillanceButton.Clicked += item_surveillance;
        aSurveillanceButton.MaxLength = 2;
        growRowForCaption(aSurveillanceButton, ref aY);

        // Lines up every label layer collected in allElements.
        ControlBase.AlignWidths(allElements.ToArray());
        // The final panel height is the bottom of the last row plus a 10-pixel margin, replacing
        // the earlier row-count estimate.
        infoPanel.Height = aSurveillanceButton.Bottom + 10;

        // Bottom
        aY = ContentPanel.Bottom + 10;
        // Three equal buttons with 10-pixel margins. For a 640-wide form each is 200 wide, at x =
        // 10, 220 and 430.
        int bottomButtonWidth = (Width - 40) / 3;
        aX = 10;
        profilesButton = AddButton(StringTable.Lookup(165869), aX, aY, bottomButtonWidth, item_aircraft);
        aX = profilesButton.Right + 10;
        cancelButton = AddButton(StringTable.Lookup(165814), aX, aY, bottomButtonWidth, cancelButton_onDown);
        aX = cancelButton.Right + 10;
        // Starts with the same entry that okButton_onDown compares against to close without
        // saving; RefreshFields changes the text once the profile differs from the snapshot.
        okButton = AddButton(StringTable.Lookup(59037), aX, aY, bottomButtonWidth, okButton_onDown);
        okButton.Highlighted = true;

        CompleteLayout();
    }

    /// <summary>
    /// The click handler and the field response below open the same map icon selector with the same
    /// callback.
    /// </summary>
    void item_mapIcon(ControlBase aControl, Point p)
    {
        MainMenuController.SelectMapIcon(this, null, new Action<Coordinate, Point, string>(mapIconSelected));
    }

    void mapIconResponse(ControlBase v, bool isDone)
    {
        MainMenuController.SelectMapIcon(this, null, new Action<Coordinate, Point, string>(mapIconSelected));
    }

    /// <summary>
    /// Stores the chosen name in both the profile and the app settings. RefreshFields builds the
    /// preview from the settings value.
    /// </summary>
    void mapIconSelected(Coordinate aMapLocation, Point p, object icon)
    {
        string iconName = icon.ToString();
        Profile.MapIcon = iconName;
        AppState.AppSettings.PositionIcon = iconName;
        RefreshView();
    }

    /// <summary>
    /// Grows a field whose text plus its caption is wider than the space available to it. The
    /// growth is scaled by the width ratio raised to 0.7, so wide overflow adds height more slowly
    /// than linearly.
    /// </summary>
    void growRowForCaption(TextField field, ref int aY)
    {
        string text = field.Text;
        if (field.Caption != null)
            text = text + StringTable.Lookup(48355) + field.Caption + StringTable.Lookup(36853);

        Size size = field.Font.MeasureLine(text);
        int textWidth = size.Width;
        int availableWidth = field.Width - field.TextOffset - 5;
        if (textWidth <= availableWidth)
            return;

        // For example, 300 pixels of text in 150 pixels of space gives a ratio of 2; 2^0.7 is
        // about 1.625, and 0.625 × 38 = 23 extra pixels. aY moves by the same amount, so later
        // rows stay below this one.
        int extraHeight = (int)((Math.Pow((double)textWidth / (double)availableWidth, 0.7) - 1d) * field.Height);
        field.Height += extraHeight;
        aY = aY + extraHeight;
    }

    void refreshColorText()
    {
        aAircraftColorButton.Text = AircraftProfile.Current.AircraftColor;
    }

    /// <summary>
    /// FiledPlan turns the special equipment codes and the PBN qualifier into the field text and
    /// the caption.
    /// </summary>
    void refreshEquipmentText()
    {
        string text, description;
        FiledPlan.SpecialEquip_BindTextBox(AircraftProfile.Current.SpecialEquip, AircraftProfile.Current.SpecialEquip_PBN, out text, out description);
        aEquipmentButton.Text = text;
        aEquipmentButton.Caption = description;
    }

    void refreshSurveillanceText()
    {
        string text, description;
        FiledPlan.Surveillance_BindTextBox(AircraftProfile.Current.SurveilEquip, out text, out description);
        aSurveillanceButton.Text = text;
        aSurveillanceButton.Caption = description;
    }

    /// <summary>
    /// Clicks from anything other than a text field are ignored.
    /// </summary>
    void item_equipment(ControlBase aControl, Point p)
    {
        if (!(aControl is TextField))
            return;
        showEquipmentDialog(p);
    }

    /// <summary>
    /// Builds a selection array parallel to the options and shows the modal dialog. Afterwards it
    /// reads the same array back to rebuild the equipment code string.
    /// </summary>
    void showEquipmentDialog(Point p)
    {
        string[] options = FiledPlan.SpecialEquipOptions;
        bool[] selected = new bool[options.Length];
        int count = 0;
        foreach (string option in options)
            selected[count++] = AircraftProfile.Current.IsSpecialEquipSelected(option);

        FrmVisibilityOptions dialog = new FrmVisibilityOptions(this, StringTable.Lookup(165880), options, selected);
        dialog.ShowDialog();

        bool hasPbn = false;
        string codes = null;
        for (int i = 0; i < selected.Length; i++)
        {
            if (!selected[i])
                continue;

            // The code is the option text before its first space. When there is no space, or the
            // space is the first character, the whole text is used.
            string code = options[i];
            int space = code.IndexOf(' ');
            if (space > 0)
                code = code.Substring(0, space);
            // Notes whether the PBN entry was among the selected codes; that decides whether the
            // PBN menu opens below.
            hasPbn |= code == StringTable.Lookup(46216);
            // Joins the codes with the separator entry. For example, codes X and Y give X, the
            // separator, then Y.
            if (codes == null)
                codes = code;
            else
                codes = codes + StringTable.Lookup(104185) + code;
        }

        // With nothing selected, the profile gets a fallback entry. surveillanceSelected compares
        // against the same entry to skip the ADS-B menu.
        if (string.IsNullOrEmpty(codes))
            codes = StringTable.Lookup(52297);
        AircraftProfile.Current.SpecialEquip = codes;

        // If PBN was chosen but no qualifier is stored yet, ToggleSpecialEquip is called with the
        // PBN entry. Then a radio menu of PBN options opens at the click point.
        if (hasPbn)
        {
            if (string.IsNullOrEmpty(AircraftProfile.Current.SpecialEquip_PBN))
                AircraftProfile.Current.ToggleSpecialEquip(StringTable.Lookup(46216));

            PopupMenu aMenu = new PopupMenu(StringTable.Lookup(165849), Coordinate.Null, p, this);
            foreach (string option in FiledPlan.SpecialEquipOptions_PBN)
            {
                // An option is marked when its text starts with the stored qualifier.
                bool isSelected = !string.IsNullOrEmpty(AircraftProfile.Current.SpecialEquip_PBN) && option.StartsWith(AircraftProfile.Current.SpecialEquip_PBN);
                aMenu.AddItem<string>(option, aMenu.RadioImage(isSelected), option, new Action<Coordinate, Point, string>(pbnSelected));
            }
            aMenu.Show();
        }
        else
            AircraftProfile.Current.SpecialEquip_PBN = "";

        refreshEquipmentText();
        RefreshView();
    }

    /// <summary>
    /// The first two characters of the option become the qualifier, so every PBN option needs at
    /// least two characters. The PBN entry is selected as well if it is not already.
    /// </summary>
    void pbnSelected(Coordinate aMapLocation, Point p, string option)
    {
        string code = option.Substring(0, 2);
        AircraftProfile.Current.SpecialEquip_PBN = code;
        if (!AircraftProfile.Current.IsSpecialEquipSelected(StringTable.Lookup(46216)))
            AircraftProfile.Current.ToggleSpecialEquip(StringTable.Lookup(46216));
        refreshEquipmentText();
        RefreshView();
    }

    /// <summary>
    /// Shows surveillance options as a single-choice menu drawn with check images. The current
    /// choice is found by its first character.
    /// </summary>
    void item_surveillance(ControlBase aControl, Point p)
    {
        TextField field = aControl as TextField;
        if (field == null)
            return;

        string current = AircraftProfile.Current.SurveilEquip;
        PopupMenu aMenu = new PopupMenu(StringTable.Lookup(165412), Coordinate.Null, p, this);
        // Only the first character of the stored code decides which option is marked; any ADS-B
        // letters after it are ignored here.
        string prefix = !string.IsNullOrEmpty(current) ? current.Substring(0, 1) : null;

        foreach (string option in FiledPlan.SurveilEquipOptions)
        {
            bool isSelected = !string.IsNullOrEmpty(prefix) && option.StartsWith(prefix);
            aMenu.AddItem<string>(option, GetCheckImagePath(isSelected), option, new Action<Coordinate, Point, string>(surveillanceSelected));
        }

        // The menu is made almost as wide as the screen, 4 pixels narrower.
        aMenu.RowWidth = c.Width - 4;
        aMenu.Show();
    }

    /// <summary>
    /// Options are read as the code, a space, two more characters, then the description. For "X -
    /// text" the space is at index 1, so the code is X and the description starts at index 4 with
    /// "text".
    /// </summary>
    void surveillanceSelected(Coordinate aMapLocation, Point p, string option)
    {
        int space = option.IndexOf(' ');
        string code = option.Substring(0, space);
        string description = option.Substring(space + 3);
        AircraftProfile.Current.SurveilEquip = code;
        aSurveillanceButton.Text = code;
        aSurveillanceButton.Caption = description;
        RefreshView();
        // Any code other than the fallback entry goes on to the ADS-B menu at the same point.
        if (code != StringTable.Lookup(52297))
            showAdsbMenu(p);
    }

    void showAdsbMenu(Point p)
    {
        lastAdsbMenuPoint = p;
        // ADS-B options are only read when the code has at least 3 characters, meaning a mode
        // letter plus at least one ADS-B code (an option's text up to its first space).
        string adsbCodes = AircraftProfile.Current.SurveilEquip.Length >= 3 ? AircraftProfile.Current.SurveilEquip.Substring(1) : null;

        // Each option's code is looked for with Contains in the part of the stored string after
        // its first letter.
        PopupMenu aMenu = new PopupMenu(StringTable.Lookup(165378), Coordinate.Null, p, this);
        foreach (string option in FiledPlan.SurveilAdsbOptions)
        {
            bool isChecked = false;
            if (adsbCodes != null)
            {
                string code = option.Substring(0, option.IndexOf(' '));
                if (adsbCodes.Contains(code))
                    isChecked = true;
            }
            aMenu.AddItem<string>(option, aMenu.CheckImage(isChecked), option, new Action<Coordinate, Point, string>(adsbOptionSelected));
        }

        aMenu.menuView.DoneText = StringTable.Lookup(1722);
        aMenu.Show();
    }

    /// <summary>
    /// Toggles one ADS-B code inside the stored surveillance string, updates the field, then
    /// reopens the menu at the saved point so several options can be toggled one after another.
    /// </summary>
    void adsbOptionSelected(Coordinate aMapLocation, Point p, string option)
    {
        int space = option.IndexOf(' ');
        string code = option.Substring(0, space);
        string equipment = AircraftProfile.Current.SurveilEquip;
        FiledPlan.ToggleSurveilAdsbOption(ref equipment, code);
        AircraftProfile.Current.SurveilEquip = equipment;
        aSurveillanceButton.Text = equipment;
        string description = FiledPlan.GetSurveilAdsbDescription(equipment);
        aSurveillanceButton.Caption = description;
        RefreshView();
        showAdsbMenu(lastAdsbMenuPoint);
    }

    /// <summary>
    /// The new-profile item is always offered. Delete and the profile list appear only when more
    /// than one profile exists, and the current one is marked by reference equality.
    /// </summary>
    void item_aircraft(ControlBase aControl, Point p)
    {
        PopupMenu aMenu = new PopupMenu(StringTable.Lookup(165403), Coordinate.Null, p, this);

        aMenu.AddItem(StringTable.Lookup(165492), aMenu.ForwardImgPath, new PopupMenu.MenuItemSelectedDelegate(newProfileSelected));

        if (AircraftProfile.Profiles.Count > 1)
            aMenu.AddItem<AircraftProfile>(StringTable.Lookup(165447) + Profile.AircraftID, aMenu.ForwardImgPath, Profile, new Action<Coordinate, Point, AircraftProfile>(deleteProfileSelected));

        if (AircraftProfile.Profiles.Count > 1)
        {
            foreach (AircraftProfile aProfile in AircraftProfile.Profiles)
            {
                bool aSelected = object.ReferenceEquals(aProfile, Profile);
                aMenu.AddItem<AircraftProfile>(StringTable.Lookup(165464) + aProfile.DisplayName, GetCheckImagePath(aSelected), aProfile, new Action<Coordinate, Point, AircraftProfile>(profileSelected));
            }
        }

        aMenu.Show();
    }

    /// <summary>
    /// With no snapshot, the profile is newly added, so cancel offers to delete it instead of
    /// reverting it.
    /// </summary>
    void cancelButton_onDown(ControlBase aControl, Point p)
    {
        if (origSerializedData == null)
        {
            if (iMessageBox.ShowModal(null, StringTable.Lookup(165545), StringTable.Lookup(165525), iMessageBox.Buttons.OKCancel, StringTable.Lookup(165618), StringTable.Lookup(165627)) == iDialogResult.OK)
                deleteProfile(Profile, false);
            return;
        }

        if (iMessageBox.ShowModal(null, StringTable.Lookup(165571), StringTable.Lookup(164105), iMessageBox.Buttons.YesNo, StringTable.Lookup(164195), StringTable.Lookup(164206)) != iDialogResult.Yes)
            return;

        // The index is looked up before Current is replaced, because the search compares against
        // the profile object now being edited.
        int index = FindProfileIndex(Profile);
        // Rebuilds the profile from the snapshot, passing 1009 to Deserialize. The rebuilt object
        // becomes Current and replaces the old one in the list, so both refer to the same
        // instance.
        AircraftProfile original = AircraftProfile.Deserialize(new StringReader(origSerializedData), 1009);
        AircraftProfile.Current = original;
        if (index >= 0)
            AircraftProfile.Profiles[index] = original;
        RefreshView();
    }

    /// <summary>
    /// Applies only when there are at least two profiles. It loops until the ID has at least two
    /// characters, scrolling to the top and focusing the ID field.
    /// </summary>
    void validateAircraftId(bool askFirst)
    {
        if (AircraftProfile.Profiles.Count < 2)
            return;

        setFocus(aEditAircraftButton);
        ContentPanel.ScrollPosition = 0;

        while (Profile.AircraftID.Length < 2)
        {
            // When the user answers No, the profile is removed if another one remains. The form
            // then switches to newProfileIndex clamped into range: -1 becomes 0, and 5 with three
            // profiles becomes 2.
            if (askFirst && iMessageBox.ShowModal(null, StringTable.Lookup(164217), StringTable.Lookup(164275), iMessageBox.Buttons.YesNo, StringTable.Lookup(58094), StringTable.Lookup(164238)) == iDialogResult.No)
            {
                if (AircraftProfile.Profiles.Count > 1)
                    deleteProfile(Profile, false);

                int aIndex = MathUtil.Clamp(newProfileIndex, 0, AircraftProfile.Profiles.Count - 1);
                AircraftProfile.Current = AircraftProfile.Profiles[aIndex];
                RefreshView();
                return;
            }

            // After the first pass every later pass asks first, so a caller that started with
            // askFirst false still gets the prompt if the ID is still too short.
            askFirst = true;
            RefreshView();
            aEditAircraftButton.StartEditing();
        }
    }

    /// <summary>
    /// A short ID with several profiles sends the user back to the ID prompt. Setting
    /// newProfileIndex to 0 means a No answer there falls back to the first profile.
    /// </summary>
    void okButton_onDown(ControlBase aControl, Point p)
    {
        if (AircraftProfile.Profiles.Count > 1 && Profile.AircraftID.Length < 2)
        {
            newProfileIndex = 0;
            validateAircraftId(true);
            return;
        }

        // While the button still shows its starting text, nothing differs from the snapshot, so it
        // just closes.
        if (okButton.Text == StringTable.Lookup(59037))
        {
            Close();
            return;
        }

        saveProfile();

        // After a save, the form closes only if no profile has been switched, added or deleted.
        // Otherwise it takes a new snapshot and stays open, so the buttons return to their
        // unchanged state.
        if (isFirstTime)
        {
            Close();
            return;
        }

        origSerializedData = serializeProfile();
        RefreshView();
    }

    void item_runways(ControlBase aControl, Point p)
    {
        showRunwayMenu();
    }

    void runwaysFocused(TextField field)
    {
        showRunwayMenu();
    }

    /// <summary>
    /// Builds a check menu of the four surface types. Each selection reopens it, and it closes
    /// through its done button.
    /// </summary>
    void showRunwayMenu()
    {
        PopupMenu aMenu = new PopupMenu(StringTable.Lookup(164253), Coordinate.Null, Platform.Instance.MousePosition, this);

        aMenu.AddItem<string>(StringTable.Lookup(164337), aMenu.CheckImage(Profile.AllowRunways_Hard), StringTable.Lookup(164337), new Action<Coordinate, Point, string>(runwaySelected));
        aMenu.AddItem<string>(StringTable.Lookup(164342), aMenu.CheckImage(Profile.AllowRunways_Soft), StringTable.Lookup(164342), new Action<Coordinate, Point, string>(runwaySelected));
        aMenu.AddItem<string>(StringTable.Lookup(164347), aMenu.CheckImage(Profile.AllowRunways_Frozen), StringTable.Lookup(164347), new Action<Coordinate, Point, string>(runwaySelected));
        aMenu.AddItem<string>(StringTable.Lookup(19703), aMenu.CheckImage(Profile.AllowRunways_Water), StringTable.Lookup(19703), new Action<Coordinate, Point, string>(runwaySelected));
        aMenu.menuView.DoneText = StringTable.Lookup(1722);
        aMenu.Closed += runwayMenu_Closed;
        aMenu.Show();
    }

    /// <summary>
    /// When the menu closes, at least one surface must stay allowed: if all four were cleared, hard
    /// runways are allowed again.
    /// </summary>
    void runwayMenu_Closed(object sender, EventArgs e)
    {
        if (!Profile.AllowRunways_Hard && !Profile.AllowRunways_Soft && !Profile.AllowRunways_Frozen && !Profile.AllowRunways_Water)
            Profile.AllowRunways_Hard = true;
        RefreshView();
    }

    /// <summary>
    /// Each known surface string toggles its flag, anything else is logged, and the menu reopens to
    /// show the new state.
    /// </summary>
    void runwaySelected(Coordinate aMapLocation, Point p, object value)
    {
        string surface = value.ToString();
        if (surface == StringTable.Lookup(164337))
            Profile.AllowRunways_Hard = !Profile.AllowRunways_Hard;
        else if (surface == StringTable.Lookup(164342))
            Profile.AllowRunways_Soft = !Profile.AllowRunways_Soft;
        else if (surface == StringTable.Lookup(164347))
            Profile.AllowRunways_Frozen = !Profile.AllowRunways_Frozen;
        else if (surface == StringTable.Lookup(19703))
            Profile.AllowRunways_Water = !Profile.AllowRunways_Water;
        else
            Log.Error(StringTable.Lookup(164290), value);

        showRunwayMenu();
    }

    /// <summary>
    /// Like item_equipment, ignores clicks that do not come from a text field.
    /// </summary>
    void item_color(ControlBase aControl, Point p)
    {
        if (!(aControl is TextField))
            return;
        showColorDialog(p);
    }

    /// <summary>
    /// The check rows start from IsColorSelected for each name. The change handler edits the list
    /// returned by AircraftColors while the dialog is open, and the title is rebuilt after each
    /// change.
    /// </summary>
    void showColorDialog(Point p)
    {
        bool[] selected = new bool[colorNames.Length];
        int count = 0;
        foreach (string color in colorNames)
            selected[count++] = AircraftProfile.Current.IsColorSelected(color);

        FrmVisibilityOptions colorDialog = new FrmVisibilityOptions(this, colorDialogTitle(), colorNames, selected);
        List<string> selectedColors = AircraftProfile.Current.AircraftColors;
        colorDialog.ItemChanged = (index, text, isChecked) =>
        {
            string color = text.Substring(0, text.IndexOf(' '));
            // Checking this one entry unchecks every row and empties the list.
            if (color == StringTable.Lookup(36803))
            {
                if (isChecked)
                {
                    foreach (ToggleImageButton row in colorDialog.CheckRows)
                        row.IsChecked = false;
                    selectedColors.Clear();
                }
            }
            else if (isChecked)
            {
                // At most three colors may be chosen. On a fourth, the user confirms with OK,
                // which checks row 0, or cancels, which unchecks the row just checked.
                if (selectedColors.Count < 3)
                    selectedColors.Add(color);
                else if (iMessageBox.ShowModal(this, StringTable.Lookup(167369), StringTable.Lookup(166942), iMessageBox.Buttons.OKCancel, StringTable.Lookup(167027), StringTable.Lookup(58104)) == iDialogResult.OK)
                    colorDialog.CheckRows[0].IsChecked = true;
                else
                    colorDialog.CheckRows[index].IsChecked = false;
            }
            else
                selectedColors.Remove(color);

            colorDialog.Title = colorDialogTitle();
            colorDialog.ContentCanvas.RequestRender(StringTable.Lookup(167038));
        };
        colorDialog.ShowDialog();
        refreshColorText();
        RefreshView();
    }

    /// <summary>
    /// Wider forms get the prefix from one entry, narrower ones from another; both wrap the current
    /// color text the same way.
    /// </summary>
    string colorDialogTitle()
    {
        if (Width > 550)
            return StringTable.Lookup(163893) + AircraftProfile.Current.AircraftColor + StringTable.Lookup(36853);
        return StringTable.Lookup(163854) + AircraftProfile.Current.AircraftColor + StringTable.Lookup(36853);
    }

    void item_fuelType(ControlBase aControl, Point p)
    {
        showFuelTypeMenu();
    }

    void fuelTypeFocused(TextField field)
    {
        showFuelTypeMenu();
    }

    /// <summary>
    /// A single-choice menu with the two fuel types; the current type is marked.
    /// </summary>
    void showFuelTypeMenu()
    {
        PopupMenu aMenu = new PopupMenu(StringTable.Lookup(163936), Coordinate.Null, Platform.Instance.MousePosition, this);
        aMenu.AddItem<AircraftProfile.FuelTypeOption>(StringTable.Lookup(50495), aMenu.RadioImage(Profile.FuelType == AircraftProfile.FuelTypeOption.Default_100LL), AircraftProfile.FuelTypeOption.Default_100LL, fuelTypeSelected);
        aMenu.AddItem<AircraftProfile.FuelTypeOption>(StringTable.Lookup(163953), aMenu.RadioImage(Profile.FuelType == AircraftProfile.FuelTypeOption.JetA), AircraftProfile.FuelTypeOption.JetA, fuelTypeSelected);
        aMenu.Show();
    }

    void fuelTypeSelected(Coordinate aMapLocation, Point p, AircraftProfile.FuelTypeOption fuelType)
    {
        Profile.FuelType = fuelType;
        aFuelTankTypeButton.Text = AircraftProfile.FuelOptionDisplayName(fuelType);
        RefreshView();
    }

    void item_selfService(ControlBase aControl, Point p)
    {
        showQualifications();
    }

    void selfServiceFocused(TextField field)
    {
        showQualifications();
    }

    /// <summary>
    /// A yes/no single-choice menu for self service; the current value is marked.
    /// </summary>
    void showQualifications()
    {
        PopupMenu aMenu = new PopupMenu(StringTable.Lookup(163959), Coordinate.Null, Platform.Instance.MousePosition, this);
        aMenu.AddItem<bool>(StringTable.Lookup(163923), aMenu.RadioImage(Profile.IsSelfServiceOK), true, selfServiceSelected);
        aMenu.AddItem<bool>(StringTable.Lookup(2132), aMenu.RadioImage(!Profile.IsSelfServiceOK), false, selfServiceSelected);
        aMenu.Show();
    }

    void selfServiceSelected(Coordinate aMapLocation, Point p, bool isSelfServiceOK)
    {
        Profile.IsSelfServiceOK = isSelfServiceOK;
        RefreshView();
    }

    void item_wakeTurbulence(ControlBase aControl, Point p)
    {
        showWakeTurbulenceMenu();
    }

    void wakeTurbulenceFocused(TextField field)
    {
        showWakeTurbulenceMenu();
    }

    /// <summary>
    /// The first option stores an empty string, which is also how "none chosen" is recognised. The
    /// other three store string table values compared for equality.
    /// </summary>
    void showWakeTurbulenceMenu()
    {
        PopupMenu aMenu = new PopupMenu(StringTable.Lookup(163927), Coordinate.Null, Platform.Instance.MousePosition, this);

        string aWake = Profile.WakeTurbulence;
        aMenu.AddItem<string>(StringTable.Lookup(61993), aMenu.RadioImage(string.IsNullOrEmpty(aWake)), "", wakeTurbulenceSelected);
        aMenu.AddItem<string>(StringTable.Lookup(164014), aMenu.RadioImage(aWake == StringTable.Lookup(62001)), StringTable.Lookup(62001), wakeTurbulenceSelected);
        aMenu.AddItem<string>(StringTable.Lookup(164020), aMenu.RadioImage(aWake == StringTable.Lookup(62007)), StringTable.Lookup(62007), wakeTurbulenceSelected);
        aMenu.AddItem<string>(StringTable.Lookup(164027), aMenu.RadioImage(aWake == StringTable.Lookup(62014)), StringTable.Lookup(62014), wakeTurbulenceSelected);
        aMenu.Show();
    }

    void wakeTurbulenceSelected(Coordinate aMapLocation, Point p, string wake)
    {
        Profile.WakeTurbulence = wake;
        RefreshView();
    }

    /// <summary>
    /// Makes a row that is neither numeric nor decimal and spans both columns. Its last argument
    /// becomes editable.
    /// </summary>
    TextField AddProfileButton(string label, string value, Action<ControlBase, bool> onChanged, ref int aY, bool fullWidth)
    {
        return AddProfileButton(label, value, onChanged, ref aY, false, false, 1, 2, fullWidth);
    }

    /// <summary>
    /// A field is active when it is editable or has a handler. With compact layout and a span below
    /// 2, the columns split at infoPanel.Width / 2 + 10 + indent. For an 800-wide panel with indent
    /// 10 that point is 420, and column 2 starts at 420 + 5 + 40 - 10 = 455. The label takes the
    /// first 150 - indent pixels and the value fills the rest of the column, less margins.
    /// </summary>
    TextField AddProfileButton(string label, string value, Action<ControlBase, bool> onChanged, ref int aY, bool isNumeric, bool allowDecimals, int column, int columnSpan, bool editable)
    {
        bool isActive = editable || onChanged != null;
        int margin = 5;
        int left = margin;
        int right = ContentPanel.Width;
        bool advanceRow = true;
        int indent = c.IsCompactLayout ? 0 : 10;
        if (compact && columnSpan < 2)
        {
            int middle = infoPanel.Width / 2 + 10 + indent;
            if (column == 1)
                right = middle;
            else
                left = middle + margin + 40 - indent;
            // In two-column layout, only a column 2 row moves aY down, so column 1 and column 2
            // share one row.
            advanceRow = column > 1;
        }
        int height = rowHeight;

        int labelWidth = 150 - indent;
        int valueLeft = left + labelWidth + margin;
        int valueWidth = right - valueLeft - margin;
        LabelLayer labelLayer = infoPanel.AddChild2(new LabelLayer(label, new Rectangle(left, aY, labelWidth, height), 0, labelFont, null, null));

        BitmapFont font = isActive ? editableFont : readOnlyFont;
        TextField field = infoPanel.AddChild2(new TextField(value, new Rectangle(valueLeft, aY, valueWidth, height), 3, font));
        field.IsEnabled = isActive;
        field.RequiresRedraw = isActive;
        // A default of 70 characters; several callers set a smaller limit afterwards.
        field.MaxLength = 70;
        field.MaskChar = '|';
        if (isNumeric)
            field.Decoration = allowDecimals ? InputMode.NumericDecimalMode : InputMode.NumericOnlyMode;
        else
            field.Decoration = InputMode.NormalMode;
        // Every field's input mode, including the plain text mode, gets the done key.
        field.Decoration.Flags |= InputMode.ModeFlags.ShowDoneKey;
        field.Prompt = StringTable.Lookup(1722);

        bool dayMode = !AppState.IsNightMode;
        if (!isActive)
        {
            if (!dayMode)
            {
                field.ForeColor = iColors.Gray_Light;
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
        }
        if (!dayMode)
            field.ForeColor = iColors.Gray_Lighter;
        field.ShowBorder = true;

        // Editable fields open the field editor titled with the label, which then calls onChanged.
        // Other fields call onChanged directly. Without onChanged no click is wired here, so
        // locked fields rely on their own Clicked handlers.
        Action<ControlBase, bool> handler = onChanged;
        if (editable)
            handler = (control, isDone) => editField(control, label, onChanged);
        if (onChanged != null)
            field.Clicked += (control, point) => fieldClicked(control, handler);

        // Links the previous field to this one through NextField.
        if (lastField != null)
            lastField.NextField = field;
        lastField = field;

        allElements.Add(labelLayer);

        if (advanceRow)
            aY = aY + (height + rowGap);
        return field;
    }

    /// <summary>
    /// Runs the shared field editor with the response handler, then redraws and brings the form
    /// back to the top.
    /// </summary>
    void editField(ControlBase aControl, string title, Action<ControlBase, bool> onChanged)
    {
        TextField field = aControl as TextField;
        FieldEditor.Edit(this, title, field, onChanged);
        RefreshView();
        TopMost = true;
    }

    void setFocus(TextField field)
    {
        if (focusedField != null)
            focusedField.IsFocused = false;
        field.IsFocused = true;
        focusedField = field;
    }

    /// <summary>
    /// Clears the best glide placeholder text before editing so the editor starts empty. It then
    /// focuses the field and calls the handler with isDone false.
    /// </summary>
    void fieldClicked(ControlBase aControl, Action<ControlBase, bool> onChanged)
    {
        if (aControl == aBestGlideSpeedKnotsButton && aBestGlideSpeedKnotsButton.Text == StringTable.Lookup(55245))
            aBestGlideSpeedKnotsButton.Text = "";

        TextField field = aControl as TextField;
        if (field == null)
            return;

        setFocus(field);
        onChanged(field, false);
    }

    /// <summary>
    /// Builds the path to the checked or unchecked image under the images folder; public and static
    /// so other forms can use it.
    /// </summary>
    public static string GetCheckImagePath(bool isChecked)
    {
        return c.ImagesDir + (isChecked ? StringTable.Lookup(116132) : StringTable.Lookup(116151));
    }

    /// <summary>
    /// Choosing the profile already shown does nothing. Otherwise the user may save, the form
    /// switches, takes a new snapshot, and reports the new profile's ID, type code and
    /// manufacturer.
    /// </summary>
    void profileSelected(Coordinate aMapLocation, Point p, object profileObject)
    {
        AircraftProfile profile = (AircraftProfile)profileObject;
        if (Profile == profile)
            return;

        promptSaveChanges();
        isFirstTime = false;
        AircraftProfile.Current = profile;
        origSerializedData = serializeProfile();
        RefreshView();
        iMessageBox.ShowModal(null, StringTable.Lookup(163969) + profile.AircraftID + StringTable.Lookup(29083) + profile.AircraftDescription.ICAOCode + StringTable.Lookup(36245) + profile.AircraftDescription.Manufacturer + StringTable.Lookup(164071), StringTable.Lookup(164074), iMessageBox.Buttons.OK);
    }

    /// <summary>
    /// Asks only while the OK button shows its changed text. Declining leaves the edits in the
    /// in-memory profile, and nothing here restores the snapshot.
    /// </summary>
    void promptSaveChanges()
    {
        if (okButton.Text == StringTable.Lookup(164042) &&
            iMessageBox.ShowModal(null, StringTable.Lookup(164047), StringTable.Lookup(164671), iMessageBox.Buttons.YesNo, StringTable.Lookup(164627), StringTable.Lookup(164638)) == iDialogResult.Yes)
            AircraftProfile.SaveProfiles();
    }

    void newProfileSelected(Coordinate aMapLocation, Point p, object value)
    {
        promptSaveChanges();
        addNewProfile();
    }

    /// <summary>
    /// Refuses once 20 profiles exist. Otherwise it remembers the current index to fall back to,
    /// adds a profile, clears the snapshot and starts the ID prompt without asking first.
    /// </summary>
    void addNewProfile()
    {
        if (AircraftProfile.Profiles.Count >= 20)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(164713) + AircraftProfile.Profiles.Count + StringTable.Lookup(164679), StringTable.Lookup(164699), iMessageBox.Buttons.OK);
            return;
        }

        newProfileIndex = FindProfileIndex(AircraftProfile.Current);
        AircraftProfile.AddNewProfile();
        origSerializedData = null;
        isFirstTime = false;
        setFocus(aEditAircraftButton);
        validateAircraftId(false);
    }

    void deleteProfileSelected(Coordinate aMapLocation, Point p, object profileObject)
    {
        AircraftProfile profile = (AircraftProfile)profileObject;
        if (iMessageBox.ShowModal(null, StringTable.Lookup(164740) + profile.AircraftID + StringTable.Lookup(29083) + profile.AircraftType + StringTable.Lookup(164857), StringTable.Lookup(164860), iMessageBox.Buttons.YesNo, StringTable.Lookup(164826), StringTable.Lookup(165627)) != iDialogResult.Yes)
            return;

        isFirstTime = false;
        deleteProfile(profile, false);
    }

    /// <summary>
    /// Linear search using ==; returns -1 when the profile is not in the list.
    /// </summary>
    public int FindProfileIndex(AircraftProfile profile)
    {
        for (int i = 0; i < AircraftProfile.Profiles.Count; i++)
        {
            if (profile == AircraftProfile.Profiles[i])
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Removes the profile, saves and reloads the list, then selects the clamped newProfileIndex.
    /// The snapshot, redraw and scroll reset run even when the profile was not found or removal was
    /// declined.
    /// </summary>
    void deleteProfile(AircraftProfile profile, bool confirm)
    {
        int index = FindProfileIndex(profile);
        if (index >= 0)
        {
            iDialogResult aResult = iDialogResult.OK;
            if (confirm)
                aResult = iMessageBox.ShowModal(null, StringTable.Lookup(164388) + profile.AircraftID + StringTable.Lookup(3846), StringTable.Lookup(164368), iMessageBox.Buttons.OKCancel, StringTable.Lookup(164826), StringTable.Lookup(165627));

            if (aResult == iDialogResult.OK)
            {
                AircraftProfile.Profiles.RemoveAt(index);
                AircraftProfile.SaveProfiles();
                AircraftProfile.LoadProfiles();
                int aIndex = MathUtil.Clamp(newProfileIndex, 0, AircraftProfile.Profiles.Count - 1);
                AircraftProfile.Current = AircraftProfile.Profiles[aIndex];
            }
        }

        origSerializedData = serializeProfile();
        RefreshView();
        ContentPanel.ScrollPosition = 0;
    }

    /// <summary>
    /// Every close saves the profile. The active route is then marked for full analysis and
    /// refreshed, so it uses the new performance values.
    /// </summary>
    protected override void OnClosingDialog()
    {
        base.OnClosingDialog();
        saveProfile();
        AppState.ActiveFlightPlan.Route.DoFullAnalysisNextTime = true;
        AppState.ActiveFlightPlan.Route.UpdateRouteData();
    }

    /// <summary>
    /// Validates before saving all profiles, records the current ID as the selected profile in the
    /// settings, and raises an Edited change on the active flight plan.
    /// </summary>
    void saveProfile()
    {
        Profile.Validate();
        AircraftProfile.SaveProfiles();
        AppState.AppSettings.AircraftProfileID = Profile.AircraftID;
        AppState.AppSettings.Save();
        AppState.ActiveFlightPlan.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Edited, null));
    }

    /// <summary>
    /// The numeric responses parse the trimmed text straight into the profile field passed by
    /// reference.
    /// </summary>
    void minRunwayLengthResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), ref Profile.MinRunwayLength);
    }

    void serviceCeilingResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), ref Profile.ServiceCeiling);
    }

    void aircraftIdResponse(ControlBase v, bool isDone)
    {
        // Captured first, because removeUnsupportedChars may already have written the new ID into
        // the profile.
        string previousId = Profile.AircraftID;
        removeUnsupportedChars(v, ref Profile.AircraftID);

        // An ID must start with a letter. Otherwise the field is cleared and the previous ID is
        // restored in the profile.
        if (v.Text.Length > 0 && !char.IsLetter(v.Text[0]))
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(164457), StringTable.Lookup(164514), iMessageBox.Buttons.OK);
            Profile.AircraftID = previousId;
            v.Text = "";
        }
    }

    /// <summary>
    /// Trims, removes every occurrence of one entry, then accepts the result only if every
    /// character is a letter or digit. Otherwise the field text reverts to the stored ID. An empty
    /// result has nothing to reject and is accepted.
    /// </summary>
    void removeUnsupportedChars(ControlBase v, ref string aacID)
    {
        string modifiedValue = v.Text.Trim().Replace(StringTable.Lookup(47022), "");

        bool valueIsnotChanged = true;
        for (int charCount = 0; charCount < modifiedValue.Length; charCount++)
        {
            if (char.IsLetterOrDigit(modifiedValue[charCount]) == false)
                valueIsnotChanged = false;
        }

        if (valueIsnotChanged == true)
            aacID = modifiedValue;
        else
            v.Text = aacID;
    }

    void aircraftTypeResponse(ControlBase v, bool isDone)
    {
        item_editAircraftType();
    }

    /// <summary>
    /// Loops between the type search dialog and the selection dialog. Cancel in either, or a search
    /// with no matches, ends the method without saving. Any other non-OK result from the selection
    /// dialog goes back to the search with the last typed text. OK applies the aircraft, and then
    /// all profiles are saved.
    /// </summary>
    void item_editAircraftType()
    {
        string aType = Profile.AircraftDescription.ICAOCode;
        while (true)
        {
            AircraftTypeDialog f = AircraftTypeDialog.Create(this, aType);
            iDialogResult aResult = f.ShowDialog();
            if (aResult == iDialogResult.Cancel)
                return;

            aType = f.AircraftTypeText;
            if (f.matches == null)
                return;

            // The selection dialog's parent is the form's Owner, not this form.
            AircraftSelectionDialog aSelection = AircraftSelectionDialog.Create(Owner);
            aSelection.AircraftTypes = f.matches;
            aResult = aSelection.ShowDialog();
            if (aResult == iDialogResult.Cancel)
                return;

            if (aResult != iDialogResult.OK)
                continue;

            aircraftSelected(aSelection.SelectedAircraft);
            break;
        }

        AircraftProfile.SaveProfiles();
        RefreshView();
    }

    /// <summary>
    /// Copies the chosen type through its string form. The user is asked to take on the type's
    /// performance values only when a manufacturer is present and differs from one excluded entry.
    /// </summary>
    void aircraftSelected(AircraftType.Info aInfo)
    {
        if (aInfo == null)
            return;

        Profile.AircraftDescription = new AircraftType.Info(aInfo.ToString());

        if (aInfo.Manufacturer == StringTable.Lookup(63355) || aInfo.Manufacturer == "")
            return;

        if (iMessageBox.ShowModal(null, StringTable.Lookup(164481), StringTable.Lookup(164552), iMessageBox.Buttons.YesNo) != iDialogResult.Yes)
            return;

        if (aInfo.OptimumSpeedKt.HasValue)
            Profile.CruiseSpeedKnots = aInfo.OptimumSpeedKt.Value;

        if (aInfo.MaxClimbRatefpm.HasValue)
        {
            // Climb rate becomes 70 percent of the type's maximum, rounded to a multiple of 50.
            // 1230 gives 861, then 17.22 rounds to 17 and gives 850. 1250 gives 875, and 17.5
            // rounds to the even 18 and gives 900.
            int aNewValue = (int)(aInfo.MaxClimbRatefpm.Value * 0.7);
            aNewValue = (int)(Math.Round(aNewValue / 50.0) * 50.0);
            Profile.ClimbRateFPM = aNewValue;
        }

        if (aInfo.FuelCapacity.HasValue)
            Profile.FuelCapacity = aInfo.FuelCapacity.Value;

        // Minimum runway length becomes the larger of the landing and takeoff distances that are
        // present.
        if ((aInfo.LandingDistanceFt.HasValue) || (aInfo.TakeOffDistanceFt.HasValue))
        {
            int aNewValue = 0;

            if (aInfo.LandingDistanceFt.HasValue)
                aNewValue = Math.Max(aNewValue, aInfo.LandingDistanceFt.Value);
            if (aInfo.TakeOffDistanceFt.HasValue)
                aNewValue = Math.Max(aNewValue, aInfo.TakeOffDistanceFt.Value);

            Profile.MinRunwayLength = aNewValue;
        }

        if (aInfo.AbsoluteCeilingFt.HasValue)
            Profile.ServiceCeiling = aInfo.AbsoluteCeilingFt.Value;

        // Burn rate is capacity divided by the hours the maximum range takes at optimum speed:
        // 1000 nm at 125 kt is 8 hours, so a capacity of 48 gives 6 per hour.
        if (aInfo.MaxRangeNm.HasValue && aInfo.FuelCapacity.HasValue && aInfo.OptimumSpeedKt.HasValue)
        {
            double duration = (double)aInfo.MaxRangeNm.Value / (double)aInfo.OptimumSpeedKt.Value;
            Profile.FuelBurnRate = aInfo.FuelCapacity.Value / duration;
        }

        // Runs after the performance values above have been set, and also when the user declined
        // them.
        Profile.SetDefaultClimbDescendDefaults();
    }

    /// <summary>
    /// Empty on purpose: these handlers make the equipment and surveillance fields active, while
    /// item_equipment and item_surveillance do the work.
    /// </summary>
    void equipmentResponse(ControlBase v, bool isDone)
    {
    }

    void surveillanceResponse(ControlBase v, bool isDone)
    {
    }

    void glideRatioResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), 1, ref Profile.GlideRatio);
    }

    /// <summary>
    /// Sets the speed unit caption, which starts without one, then parses like the other speeds.
    /// </summary>
    void bestGlideSpeedResponse(ControlBase v, bool isDone)
    {
        aBestGlideSpeedKnotsButton.Caption = distanceAbbrev;
        forceToNoneIfEmpty(v, isDone, ref Profile.BestGlideSpeedKnots);
    }

    void fuelBurnRateResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), 1, ref Profile.FuelBurnRate);
    }

    void fuelCapacityResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), 1, ref Profile.FuelCapacity);
    }

    void cruiseSpeedResponse(ControlBase v, bool isDone)
    {
        forceToNoneIfEmpty(v, isDone, ref Profile.CruiseSpeedKnots);
    }

    void climbSpeedResponse(ControlBase v, bool isDone)
    {
        forceToNoneIfEmpty(v, isDone, ref Profile.ClimbSpeedKnots);
    }

    void descentSpeedResponse(ControlBase v, bool isDone)
    {
        forceToNoneIfEmpty(v, isDone, ref Profile.DescendSpeedKnots);
    }

    /// <summary>
    /// Stored speeds are knots; the field shows them times the conversion factor. If the text still
    /// equals the formatted stored value, nothing is written. Otherwise the entered number is
    /// converted back and rounded: with factor 1.15, an entry of 120 stores 104.
    /// </summary>
    void forceToNoneIfEmpty(ControlBase v, bool isDone, ref int value)
    {
        double speed_PreChange = AircraftProfile.GetCruiseSpeedConversionFactor();
        int displayedValue = (int)Math.Round(value * speed_PreChange);

        if (getCruiseSpeedString(displayedValue) == v.Text)
            return;

        Utilities.TryParse(v.Text.Trim(), ref displayedValue);
        value = (int)Math.Round(displayedValue / speed_PreChange);

        // An emptied best glide field gets its placeholder text back.
        if (v.Text == "" && v == aBestGlideSpeedKnotsButton)
            v.Text = StringTable.Lookup(55245);
    }

    void climbRateFPMResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), ref Profile.ClimbRateFPM);
    }

    void descentRateFPMResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), ref Profile.DescentRateFPM);
    }

    void climbBurnRateResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), ref Profile.ClimbBurnRate);
    }

    void descentBurnRateResponse(ControlBase v, bool isDone)
    {
        Utilities.TryParse(v.Text.Trim(), ref Profile.DescentBurnRate);
    }

    /// <summary>
    /// Registers this instance as Current and applies the theme before the base show logic runs.
    /// </summary>
    protected override bool OnBeforeShow()
    {
        Current = this;
        ApplyTheme();
        return base.OnBeforeShow();
    }

    protected override void Dispose(bool disposing)
    {
        if (Current == this)
            Current = null;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Both follow-up actions run on the next tick, after the first show has finished. A new
    /// install adds a profile; otherwise a short ID with several profiles starts the ID prompt.
    /// </summary>
    protected override void OnFirstShow()
    {
        base.OnFirstShow();
        RefreshView();

        if (newInstall)
        {
            Platform.Instance.ExecuteOnNextTick(addNewProfile);
            return;
        }

        if (aEditAircraftButton.Text.Length < 2 && AircraftProfile.Profiles.Count > 1)
            Platform.Instance.ExecuteOnNextTick(validateAircraftIdLater);
    }

    protected override void OnRefreshRequested()
    {
        RefreshView();
        base.OnRefreshRequested();
    }

    /// <summary>
    /// Applies the theme, then asks both the canvas and the content panel to redraw before
    /// refreshing.
    /// </summary>
    protected void RefreshView()
    {
        ApplyTheme();
        ContentCanvas.RequestRender(StringTable.Lookup(164572));
        ContentPanel.RequestRedraw(StringTable.Lookup(164572));
        Refresh();
    }

    /// <summary>
    /// The profile's serialized text; comparing two of these decides whether anything changed.
    /// </summary>
    string serializeProfile()
    {
        StringWriter writer = new StringWriter();
        Profile.Serialize(writer);
        return writer.ToString();
    }

    /// <summary>
    /// Marks the profile changed when there is no snapshot or the serialization differs from it.
    /// The cancel button is enabled only then, its text depends on whether a snapshot exists, and
    /// the profiles button stays disabled while the snapshot is null.
    /// </summary>
    protected override void RefreshFields()
    {
        base.RefreshFields();

        bool isChanged = false;
        string currentData = serializeProfile();
        if (origSerializedData == null || currentData != origSerializedData)
            isChanged = true;

        cancelButton.IsEnabled = isChanged;
        cancelButton.Text = origSerializedData != null ? StringTable.Lookup(165814) : StringTable.Lookup(167206);
        okButton.Text = isChanged ? StringTable.Lookup(164042) : StringTable.Lookup(59037);
        profilesButton.IsEnabled = origSerializedData != null;

        aEditAircraftButton.Text = Profile.AircraftID;
        aAircraftColorButton.Text = Profile.AircraftColor;
        aAircraftTypeButton.Text = Profile.AircraftDescription.DisplayName;
        refreshColorText();
        refreshEquipmentText();
        refreshSurveillanceText();

        // Builds the preview from the icon named in the settings and caches it by name. Its
        // position is offset by half the size difference, so a 48-pixel icon in the 68-pixel frame
        // sits 10 pixels in.
        string iconName = AppState.AppSettings.PositionIcon;
        AlphaBitmap icon;
        if (!iconCache.TryGetValue(iconName, out icon))
        {
            icon = new AlphaBitmap(iconName, AirplaneLayer.Icon.Bitmap, AirplaneLayer.IconMask);
            iconCache.Add(iconName, icon);
            icon.UsesNightModeBitmap = true;
        }
        int offsetX = (aMapIconButton.Width - icon.Width) / 2;
        int offsetY = (aMapIconButton.Height - icon.Height) / 2;
        Point location = aMapIconButton.Location;
        location.X += offsetX;
        location.Y += offsetY;
        aMapIconImage.Location = location;
        aMapIconImage.AlphaImage = icon;

        // Speeds are shown converted from knots and rounded. A best glide speed of zero or less
        // shows the placeholder instead.
        int speed = (int)Math.Round(Profile.CruiseSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
        aCruiseSpeedKnotsButton.Text = getCruiseSpeedString(speed);
        aGlideRatioButton.Text = Profile.GlideRatio.ToString(StringTable.Lookup(165068));
        speed = (int)Math.Round(Profile.BestGlideSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
        aBestGlideSpeedKnotsButton.Text = Profile.BestGlideSpeedKnots <= 0 ? StringTable.Lookup(55245) : getCruiseSpeedString(speed);
        aClimbRateFPMButton.Text = Profile.ClimbRateFPM.ToString();
        aDescentRateFPMButton.Text = Profile.DescentRateFPM.ToString();
        speed = (int)Math.Round(Profile.ClimbSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
        aClimbSpeedKnots.Text = getCruiseSpeedString(speed);
        speed = (int)Math.Round(Profile.DescendSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
        aDescendSpeedKnots.Text = getCruiseSpeedString(speed);
        aClimbBurnRateButton.Text = Profile.ClimbBurnRate.ToString();
        aDescentBurnRateButton.Text = Profile.DescentBurnRate.ToString();
        aFuelBurnRateButton.Text = Profile.FuelBurnRate.ToString(StringTable.Lookup(165068));
        aFuelCapacity.Text = Profile.FuelCapacity.ToString(StringTable.Lookup(165068));
        aFuelTankTypeButton.Text = AircraftProfile.FuelOptionDisplayName(Profile.FuelType);
        aMinRunwayLengthFtButton.Text = Profile.MinRunwayLength.ToString();
        aSelfServiceButton.Text = Profile.IsSelfServiceOK ? StringTable.Lookup(163923) : StringTable.Lookup(2132);
        aServiceCeilingFtButton.Text = Profile.ServiceCeiling.ToString();
        aAllowedRunwaysButton.Text = Profile.RunwayTypes;
        aWakeTurbulenceButton.Text = Profile.WakeTurbulence;
    }

    /// <summary>
    /// Used both to show speeds and by forceToNoneIfEmpty to tell whether a speed was edited, so
    /// both must format the same way.
    /// </summary>
    string getCruiseSpeedString(int speed)
    {
        return speed.ToString(StringTable.Lookup(26410));
    }

    /// <summary>
    /// A parameterless wrapper so the ID prompt can be queued with ExecuteOnNextTick.
    /// </summary>
    void validateAircraftIdLater()
    {
        validateAircraftId(false);
    }
}
