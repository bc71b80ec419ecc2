/*
 * Shows a modal weather briefing for one position, with four tabs: METARs, TAFs, winds aloft, and
 * pilot reports from the ADS-B device. InitializeComponents runs the geo searches once and builds
 * the tabs, content panel and bottom buttons. OnBeforeShow then calls the query method for
 * whichever tab is active. The METAR and TAF queries build their section lists only once per load,
 * guarded by metarsLoaded and tafsLoaded, and then render them through shared row helpers that
 * stack each new control below ControlBase.LastBottom. Static state ties instances together:
 * SelectedKey carries the chosen tab across dialogs, and dlg lets the static OnDataUpdated reopen
 * the briefing after a refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using lorriRo;
using lorriRo.Adsb;
using static lorriRo.NavDB;
using lorriRo.Application;

internal partial class WeatherBriefingForm : InfoFormBase
{
    /// <summary>
    /// One display row of a TAF: the change period it shows, the header and detail text built for
    /// it, and whether it is the TAF's active change.
    /// </summary>
    public class TafChangeSlot
    {
        public Weather.Taf.Change change;
        public ThemeBrush style;
        public string headerText;
        public string detailText;
        public bool isActive;
    }

    /// <summary>
    /// Prebuilt section for one TAF station. The placeholder made when no TAF has an active change
    /// sets only title and style, leaving changeSlots and rawText null, which RenderTafs checks
    /// before using them.
    /// </summary>
    public class TafEntry
    {
        public Weather.Taf taf;
        public TafChangeSlot[] changeSlots;
        public Coordinate location;         // coordinate of airport
        public ThemeBrush style;
        public string title;
        public string rawText;

        public TafEntry(string titleText, ThemeBrush brush) { title = titleText; style = brush; }
    }

    /// <summary>
    /// Prebuilt section for one METAR station. The placeholder made when nothing parsed has a null
    /// metar, so RenderMetars draws only its header.
    /// </summary>
    public class MetarEntry
    {
        public Weather.Metar metar;
        public Coordinate location;
        public ThemeBrush style;
        public string title;
        public string metarText;
        public string rawDisplay;

        public MetarEntry(string titleText, ThemeBrush brush) { title = titleText; style = brush; }
    }

    /// <summary>
    /// Station key and report text of one pilot report, stored in a distance-keyed sorted list by
    /// RenderPireps.
    /// </summary>
    private struct PirepEntry
    {
        public string key;
        public string value;
    }

    public static ThemedPen SelectedStyle;
    /// <summary>
    /// Indexed directly by the byte value of a flight-rules type (see RenderTafs and RenderMetars),
    /// in the order icon0..icon4 built by the static constructor.
    /// </summary>
    public static AlphaBitmap[] WeatherIcons;
    private MenuItem Button_Metar;
    private MenuItem Button_Notam;
    private MenuItem Button_Taf;
    private MenuItem Button_WindsAloft;
    private MenuItem.MenuGroup tabGroup;
    private PushButton optionsButton;
    private PushButton mapButton;
    /// <summary>
    /// Most recently constructed instance; the static OnDataUpdated reads it to find the dialog to
    /// close and reopen.
    /// </summary>
    private static WeatherBriefingForm dlg;
    private readonly AdsbDevice adsbinstance;
    private Coordinate _AID;
    /// <summary>
    /// TAFs are deserialized during InitializeComponents; METARs are kept as stubs and deserialized
    /// on the first QueryForecastMetar after a load.
    /// </summary>
    private List<Weather.Taf> SelectedAirportsWX_Class;
    private List<Weather.Metar.Stub> SelectedAirportsWX_Class2;
    private List<TafEntry> sections_taf = new List<TafEntry>();
    private List<MetarEntry> sections_metar = new List<MetarEntry>();
    /// <summary>
    /// Set once the matching section list is built. ToggleRawFormat clears both so the next query
    /// rebuilds the text.
    /// </summary>
    private bool metarsLoaded;
    private bool tafsLoaded;
    private static ThemeBrush bkgd;
    protected LabelLayer statusRow;
    /// <summary>
    /// Static, so the text of the last chosen tab survives closing the dialog; CreateTab activates
    /// the tab whose text equals it.
    /// </summary>
    public static string SelectedKey;
    private bool weatherOverlayShown;
    /// <summary>
    /// Reference time for the posted and reported ages, stamped in OnBeforeShow before any query
    /// runs.
    /// </summary>
    private DateTime update_dt;
    public static bool IsPortraitLayout;
    /// <summary>
    /// Raw text of the first TAF and of the first deserialized METAR, set as side effects of the
    /// two query methods.
    /// </summary>
    public static string rawTafText;
    public static string rawMetarText;
    /// <summary>
    /// Shared by AddRow as the label column width and by AddForecastRow as the left offset of the
    /// row text.
    /// </summary>
    private int labelColumnWidth = 70;
    private static AlphaBitmap infoIcon;

    /// <summary>
    /// ShowDialog blocks; the given coordinate is selected afterwards only when the result is Yes.
    /// </summary>
    public static void ShowWeatherDialog(IForm owner, AdsbDevice ad, Coordinate ab)
    {
        AppServices.AppSettings.PrepareRouteChange();
        // With a manually set forecast time, the TAF tab's key is stored before construction so
        // CreateTab preselects that tab.
        if (Weather.IsManualForecastTime) SelectedKey = StringTable.Lookup(169193);
        dlg = new WeatherBriefingForm(owner, ad, ab);
        if (dlg.ShowDialog() != iDialogResult.Yes) return;
        AppServices.AppSettings.SelectLocation(ab, null, false);
    }

    /// <summary>
    /// Loads the five flight-rules icons once per process. The icon loaded first takes its mask
    /// from a separate image, and its alpha factors array is then handed to the other four, so it
    /// must load before them.
    /// </summary>
    static WeatherBriefingForm()
    {
        SelectedStyle = new ThemedPen(new iColor(iColors.Orange, iColors.Orange_Dark), 2f);
        bkgd = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter2, iColors.Gray_Lighter));
        SelectedKey = StringTable.Lookup(169730);

        IsPortraitLayout = false;
        if (Constants.IsCompactLayout == true && Constants.IsPortraitMode == true) IsPortraitLayout = true;

        Log.Info(StringTable.Lookup(230871));
        string imgpre = Constants.ImagesDir + StringTable.Lookup(9328);

        AlphaBitmap icon1 = Load(StringTable.Lookup(41389), imgpre, null);
        icon1.LoadImageMask(imgpre + StringTable.Lookup(230907));
        byte[,] alphafactors = icon1.AlphaFactors;
        AlphaBitmap icon2 = Load(StringTable.Lookup(230861), imgpre, alphafactors);
        AlphaBitmap icon3 = Load(StringTable.Lookup(41393), imgpre, alphafactors);
        AlphaBitmap icon4 = Load(StringTable.Lookup(230866), imgpre, alphafactors);
        AlphaBitmap icon0 = Load(StringTable.Lookup(44806), imgpre, alphafactors);

        WeatherIcons = new AlphaBitmap[] { icon0, icon1, icon2, icon3, icon4 };
    }

    /// <summary>
    /// The path is the directory, the name and a fixed extension. The bitmap receives the alpha
    /// array passed in (null for the first icon) and is flagged to use a night-mode bitmap.
    /// </summary>
    static AlphaBitmap Load(string s, string dir, byte[,] alphafactors)
    {
        AlphaBitmap img = new AlphaBitmap(dir + s + StringTable.Lookup(230454));

        if (img == null)
        {
            Log.Error(StringTable.Lookup(9288), s);
            return new AlphaBitmap(s, 18, 18);
        }
        img.AlphaFactors = alphafactors;
        img.UsesNightModeBitmap = true;
        return img;
    }

    public Coordinate Position
    {
        get { return _AID; }
        private set { _AID = value; }
    }

    /// <summary>
    /// InitializeComponents reads Position for its geo searches, so Position is assigned first; the
    /// label width is narrowed only after the controls exist.
    /// </summary>
    public WeatherBriefingForm(IForm owner, AdsbDevice ad, Coordinate position) :
        base(owner, false)
    {
        adsbinstance = ad;
        Position = position;
        InitializeComponents();
        LabelWidth -= 35;
    }

    /// <summary>
    /// Stores the tab text as the static key, updates the caption and status row, and resets the
    /// scroll offset so the new tab starts at its top before the content is shown again.
    /// </summary>
    private void OnTabSelected(MenuItem tab)
    {
        SelectedKey = tab.Text;
        Caption.Text = StringTable.Lookup(230402) + tab.Text + StringTable.Lookup(36248);
        statusRow.Text = GetStatusText();
        ContentPanel.ViewportOffset = 0;
        SetVisibility(true);
    }

    /// <summary>
    /// While ADS-B weather is active, reports which of two states the feed is in, plus the tower
    /// count. Otherwise reports the age of the last overlay update in rounded minutes, or a fixed
    /// text if the timestamp has zero ticks (no update yet).
    /// </summary>
    private string GetStatusText()
    {
        if (AdsbDevice.IsWxActive)
        {
            string state = AdsbDevice.IsWxIdle ? StringTable.Lookup(230417) : StringTable.Lookup(230412);
            return StringTable.Lookup(230422) + state + StringTable.Lookup(230429) + AdsbDevice.TowerCount + StringTable.Lookup(36853);
        }

        if (MapOverlayManager.LastUpdateTime2.Ticks == 0L) return StringTable.Lookup(230505);
        TimeSpan age = Time.UtcNow - MapOverlayManager.LastUpdateTime2;
        // Example: an update 7 minutes 40 seconds ago gives 7.67 minutes, which rounds to 8.
        int minutes = (int)Math.Round(age.TotalMinutes);
        // Screens narrower than 600 pixels get a shorter prefix before the same minutes text.
        if (Constants.Width < 600) return StringTable.Lookup(44544) + minutes + StringTable.Lookup(230473);
        return StringTable.Lookup(230487) + minutes + StringTable.Lookup(230473);
    }

    /// <summary>
    /// Adds a tab to tabGroup at bounds, then advances bounds by ref for the next tab: down by its
    /// height plus 5 (compact) or 10 in landscape, or right by its width plus 10 otherwise. For
    /// example, in portrait a tab at X=65 with width 160 leaves the next one at X=235. Tabs
    /// narrower than 120 pixels get a smaller bold font.
    /// </summary>
    private MenuItem CreateTab(string text, ref Rectangle bounds)
    {
        MenuItem tab = this.AddControl(new MenuItem(tabGroup, text, bounds));
        if (tab.Text == SelectedKey) tab.ActivateInGroup();
        if (bounds.Width < 120) tab.Font = FontScaling.Font13Bold;

        if (Constants.IsLandscapeMode)
            bounds.Y += bounds.Height + (Constants.IsCompactLayout ? 5 : 10);
        else
            bounds.X += bounds.Width + 10;
        return tab;
    }

    protected override void InitializeComponents()
    {
        bool isportraitmode = false;
        if (Constants.IsCompactLayout && Constants.IsPortraitMode) isportraitmode = true;
        ClearContent();

        bool landscape = Constants.IsLandscapeMode;
        // Landscape reserves 768 pixels plus the extra width for content, with tabs and buttons in
        // a column to its right. Portrait gives content the full width and puts the tabs above it.
        int contentWidth = landscape ? 768 + Constants.ExtraWidth : Constants.Width;
        ButtonWidth = landscape ? Constants.Width - contentWidth - 50 : 160;
        if (Constants.IsCompactLayout)
        {
            if (landscape)
            {
                ButtonHeight = 65;
                ButtonWidth = 140;
                // In compact landscape the content takes whatever a 140-pixel button column and a
                // 10-pixel margin leave; for example, a width of 800 gives 650.
                contentWidth = Constants.Width - (10 + ButtonWidth);
            }
            else ButtonHeight = 55;
        }

        int x = 0, y = 1;
        int titleHeight = Constants.IsCompactLayout ? 30 : 46;
        BitmapFont tit_fnt = isportraitmode ? FontScaling.Font14Bold : FontScaling.Font16Bold;
        BitmapFont prefnt = isportraitmode ? FontScaling.Font11Bold : FontScaling.Font14Bold;

        // Falls back to the TAF tab's key when no key is stored.
        if (string.IsNullOrEmpty(SelectedKey)) { SelectedKey = StringTable.Lookup(169193); }

        Caption = this.AddControl(new LabelLayer(StringTable.Lookup(230402) + SelectedKey + StringTable.Lookup(36248),
            new Rectangle(x, y, Width, titleHeight), 5, tit_fnt, bkgd, (iColor)iColors.Black));

        // The status label shares the caption's row, starting 240 pixels in for compact portrait
        // or 390 otherwise.
        int tafl = isportraitmode ? 240 : 390;

        statusRow = this.AddControl(new LabelLayer(GetStatusText(),
            new Rectangle(tafl, y, Width - tafl, titleHeight), 5,
            prefnt, null, (iColor)iColors.Blue_Darker));

        y += Caption.Height + 3;

        // In landscape the tab column starts 5 pixels right of the content; in portrait the tabs
        // start at x=65, or at 5 in compact portrait.
        int lblw = landscape ? contentWidth + 5 : 65;
        x = lblw;

        int buttonHeight = Constants.IsCompactLayout ? 40 : 55;
        if (isportraitmode) { x = 5; ButtonWidth = 108; }

        // Each search keeps at most five results: METARs and TAFs within 50 nm, winds aloft within
        // 100 nm. TAF stubs are deserialized immediately in the loop below.
        SelectedAirportsWX_Class2 = new List<Weather.Metar.Stub>(
            AppState.WeatherController.MetarsGeoSearch(Position, Distance.FromNauticalMiles(50)).Take(5));
        var tafStubs = new List<Weather.Taf.Stub>(
            AppState.WeatherController.TafsGeoSearch(Position, Distance.FromNauticalMiles(50)).Take(5));
        SelectedAirportsWX_Class = new List<Weather.Taf>(tafStubs.Count);
        foreach (Weather.Taf.Stub stub in tafStubs)
            SelectedAirportsWX_Class.Add(Weather.Taf.Data.DeserializeItem(stub));
        SelectedAirportsWindsAloft_Class = new List<Weather.WindsAloft>(
            AppState.WeatherController.WindsAloftGeoSearch(Position, Distance.FromNauticalMiles(100)).Take(5));

        var tw = new Rectangle(x, y, ButtonWidth, buttonHeight);
        tabGroup = new MenuItem.MenuGroup(StringTable.Lookup(230564));
        Button_Metar = CreateTab(StringTable.Lookup(169730), ref tw);
        DisableIfEmpty(Button_Metar, SelectedAirportsWX_Class2.Count == 0);

        // The TAF tab is 30 pixels narrower; the width is restored for the winds-aloft and
        // pilot-report tabs.
        tw.Width -= 30;
        Button_Taf = CreateTab(StringTable.Lookup(169193), ref tw);
        DisableIfEmpty(Button_Taf, SelectedAirportsWX_Class.Count == 0);

        tw.Width += 30;
        Button_WindsAloft = CreateTab(StringTable.Lookup(11367), ref tw);
        DisableIfEmpty(Button_WindsAloft, SelectedAirportsWindsAloft_Class.Count == 0);

        Button_Notam = CreateTab(StringTable.Lookup(230584), ref tw);
        // The handler is subscribed only after all four tabs exist, so no selection event raised
        // while CreateTab activates the stored tab reaches OnTabSelected.
        tabGroup.SelectionChanged += OnTabSelected;
        // The pilot-report tab counts as empty when there is no ADS-B device or it holds no
        // reports.
        DisableIfEmpty(Button_Notam, adsbinstance == null || adsbinstance.Pireps.Count == 0);
        ControlBase.Group(new ControlBase[] { Button_Metar, Button_Taf, Button_WindsAloft, Button_Notam });

        // Content begins under the caption in landscape and under the tab row in portrait.
        // Portrait height subtracts a fixed 189 pixels, and compact portrait gets 48 of them back.
        y = landscape ? Caption.BottomEdge + 2 : Button_Metar.BottomEdge + 5;
        int height = landscape ? Height - y : Height - 189;
        if (isportraitmode) height += 48;

        ContentPanel = new ContentPanel2(this, 0, y, contentWidth, height, isportraitmode);
        ContentPanel.BackColor = (iColor)(AppState.IsNightMode ? iColors.Gray : iColors.Gray_Lightest);

        // In landscape the three bottom buttons stack upward from the form's bottom, three button
        // heights plus gaps. In portrait they sit in a row just below the content panel;
        // AdvancePosition moves between them.
        y = landscape ? Height - 3 * (ButtonHeight + 10) : ContentPanel.Bottom + 3;
        int x1Airports = landscape ? lblw : 25 + Constants.ExtraWidth / 2;
        if (isportraitmode)
        {
            x1Airports = 5; ButtonWidth = 150;
        }

        int tabs = 0;
        optionsButton = CreateButton(StringTable.Lookup(50317), ref x1Airports, ref y, ref tabs, OnOptionsClick);
        mapButton = CreateButton(StringTable.Lookup(230590), ref x1Airports, ref y, ref tabs, OnMapButtonClick);
        OkButton = CreateButton(StringTable.Lookup(59037), ref x1Airports, ref y, ref tabs, OnItemSelected);
        OkButton.Highlighted = true;
        ControlBase.Group(new ControlBase[] { optionsButton, mapButton, OkButton });

        // The base initialization runs only after every control has been added.
        base.InitializeComponents();

        if (Constants.IsNarrow && FontScaling.isHighDensity)
        {
            HintStyle = FontScaling.Font14Bold;
            ButtonStyle = FontScaling.ScaleFont(HintStyle);
        }
    }

    /// <summary>
    /// Closes the dialog and switches the map weather overlay on when it is not already on.
    /// </summary>
    private void OnMapButtonClick(ControlBase sender, Point location)
    {
        Close();
        if (AppServices.AppSettings.ShowWeatherOverlay) return;
        if (!weatherOverlayShown) AppServices.AppSettings.ShowWeatherOverlay = true;
    }

    /// <summary>
    /// Popup with a check item that toggles the raw-format display and an item that requests a data
    /// refresh.
    /// </summary>
    private void OnOptionsClick(ControlBase sender, Point location)
    {
        var pmen = new PopupMenu(StringTable.Lookup(230542), Coordinate.Null, location, null);
        pmen.AddItem<Point>(StringTable.Lookup(230628), pmen.CheckImage(AppState.AppSettings.ShowWxRawFormat), location, ToggleRawFormat);
        pmen.AddItem(StringTable.Lookup(173911), null, new PopupMenu.MenuItemSelectedDelegate(OnRefreshClick));
        pmen.Show();
    }

    /// <summary>
    /// Flips and saves the raw-format setting, then clears both loaded flags so METAR and TAF
    /// sections are rebuilt with or without raw text. The options menu is then reopened at the same
    /// point so the new check state is visible.
    /// </summary>
    private void ToggleRawFormat(Coordinate location, Point point, Point menuPoint)
    {
        AppState.AppSettings.ShowWxRawFormat = !AppState.AppSettings.ShowWxRawFormat;
        AppState.AppSettings.Save();
        metarsLoaded = false;
        tafsLoaded = false;
        SetVisibility(true);
        ContentPanel.ShowMessage(StringTable.Lookup(230642));
        OnOptionsClick(optionsButton, menuPoint);
    }

    /// <summary>
    /// Does nothing when the format is unchanged. Otherwise it closes this dialog before saving,
    /// then opens a fresh briefing for the same device and position so everything is rebuilt with
    /// the new format.
    /// </summary>
    private void SetTextFormat(Coordinate location, Point point, string format)
    {
        if (AppState.AppSettings.WxTextFormat == format) return;
        Close();
        AppState.AppSettings.WxTextFormat = format;
        AppState.AppSettings.Save();
        AppServices.AppSettings.ShowWeatherBriefing(null, adsbinstance, Position);
    }

    /// <summary>
    /// Asks the map event router to update now. If reading NextUpdateTime back does not match the
    /// requested time in milliseconds, the request did not hold, so a message box is shown and
    /// nothing else happens. Otherwise the status row shows a fixed text and OnDataUpdated is added
    /// to DataUpdateManager.DeferredAction.
    /// </summary>
    private void OnRefreshClick(Coordinate location, Point point, object tag)
    {
        Time now = Time.ApplicationTime;
        AppState.MapEventRouter.NextUpdateTime = now;
        if (AppState.MapEventRouter.NextUpdateTime.Milliseconds != now.Milliseconds)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(230609), StringTable.Lookup(231188), iMessageBox.Buttons.OK);
            return;
        }
        statusRow.Text = StringTable.Lookup(230593);
        SetVisibility(true);
        DataUpdateManager.DeferredAction += OnDataUpdated;
        AppState.MapEventRouter.ShowUpdateStatus();
    }

    /// <summary>
    /// Static, so it can be queued without capturing an instance; it finds the dialog through dlg
    /// and does nothing if that is null or hidden. Closing and reopening are postponed to the next
    /// tick, and the new briefing uses the same device and position, so the geo searches run again
    /// on fresh data.
    /// </summary>
    private static void OnDataUpdated()
    {
        WeatherBriefingForm owner = dlg;
        if (owner == null || !owner.Visible) return;
        Platform.Instance.ExecuteOnNextTick(() =>
        {
            owner.Close();
            AppServices.AppSettings.ShowWeatherBriefing(null, owner.adsbinstance, owner.Position);
        });
    }

    /// <summary>
    /// Only swaps the tab's active image for its disabled image; the tab itself is left as it is.
    /// </summary>
    private void DisableIfEmpty(MenuItem tab, bool isEmpty)
    {
        if (isEmpty) tab.ActiveImage = tab.DisabledImage;
    }

    /// <summary>
    /// Moves to the next bottom-button slot: down by ButtonHeight plus 10 in landscape, right by
    /// ButtonWidth plus 10 otherwise. columns is not changed.
    /// </summary>
    protected override void AdvancePosition(ref int x_coord, ref int y_coord, ref int columns)
    {
        if (Constants.IsLandscapeMode)
        {
            y_coord += ButtonHeight + 10;
        }
        else
        {
            if (ButtonWidth < 120) { x_coord += ButtonWidth + 10; return; }
            x_coord += ButtonWidth + 10;
        }
    }

    /// <summary>
    /// Both data invalidation and reset drop the search results and the built sections through
    /// CalcSelected.
    /// </summary>
    protected override void OnDataInvalidated()
    {
        CalcSelected();
    }

    protected override bool TryPrepareLayout()
    {
        return base.TryPrepareLayout();
    }

    protected override void OnReset()
    {
        base.OnReset();
        CalcSelected();
    }

    /// <summary>
    /// Nulls the three search-result lists and empties both section lists.
    /// </summary>
    void CalcSelected()
    {
        SelectedAirportsWX_Class = null;
        SelectedAirportsWX_Class2 = null;
        SelectedAirportsWindsAloft_Class = null;
        sections_taf.Clear();
        sections_metar.Clear();
    }

    /// <summary>
    /// Stamps the reference time, then runs exactly one query, chosen by the first active tab in
    /// the order METAR, TAF, pilot reports, winds aloft.
    /// </summary>
    protected override void OnBeforeShow()
    {
        update_dt = Time.UtcNow;

        if (Button_Metar.IsActive) { QueryForecastMetar(); return; }
        if (Button_Taf.IsActive) { QueryForecastTaf(); return; }
        if (Button_Notam.IsActive) { QuerySigmet(); return; }
        if (Button_WindsAloft.IsActive) QueryForecastWindsAloft();
    }

    /// <summary>
    /// Without an ADS-B device, shows a fixed message. Otherwise hands the device's report
    /// collection and RenderPireps to Lock.Execute.
    /// </summary>
    void QuerySigmet()
    {
        if (adsbinstance == null) { ShowMessage(StringTable.Lookup(229676), 0); return; }
        Lock.Execute(adsbinstance.Pireps, StringTable.Lookup(231271), new Action(RenderPireps));
    }

    /// <summary>
    /// Multiplies each RGB channel by factor, truncating; the three-argument FromArgb sets alpha to
    /// 255. For example, (200,100,50) with 0.5 gives (100,50,25).
    /// </summary>
    private Color ScaleColor(Color color, float factor)
    {
        return Color.FromArgb((int)(factor * color.R), (int)(factor * color.G), (int)(factor * color.B));
    }

    /// <summary>
    /// Formats the time with the app's date format and appends its age relative to now, as built by
    /// FormatDuration with a fixed suffix.
    /// </summary>
    public static string FormatRelativeTime(DateTime time, DateTime now)
    {
        string duration = FormatDuration(time, now, StringTable.Lookup(231234));
        return time.ToString(StringTable.Lookup(231239), AppState.DateFormat) + StringTable.Lookup(231245) + duration + StringTable.Lookup(36853);
    }

    /// <summary>
    /// Under 60 minutes, shows whole minutes. From 60 minutes, shows hours, with one decimal below
    /// 300 minutes and none from 300. For example, 95 minutes gives 1.6 hours and 320 minutes gives
    /// 5 hours. Units are shorter in portrait layout.
    /// </summary>
    public static string FormatDuration(DateTime from, DateTime to, string suffix)
    {
        string hoursUnit = IsPortraitLayout ? StringTable.Lookup(62260) : StringTable.Lookup(62264);
        string minutesUnit = IsPortraitLayout ? StringTable.Lookup(62211) : StringTable.Lookup(231249);
        TimeSpan span = to - from;
        int minutes = (int)Math.Round(span.TotalMinutes);
        string text = "";
        if (minutes < 60)
        {
            text = minutes + minutesUnit;
        }
        else
        {
            int decimals = minutes >= 300 ? 0 : 1;
            double hours = Math.Round(span.TotalHours, decimals);
            text = hours + hoursUnit;
        }

        // Spans of 5940 minutes (99 hours) or more in either direction return a fixed text.
        // Negative spans are logged and returned without a suffix or prefix. A null suffix puts a
        // fixed prefix in front of the text instead.
        if (Math.Abs(minutes) >= 5940) return StringTable.Lookup(231255);
        if (minutes < 0)
        {
            Log.WarnLimited(StringTable.Lookup(231262), text, from, to);
            return text;
        }
        if (suffix != null) return text + suffix;
        return StringTable.Lookup(46263) + text;
    }

    /// <summary>
    /// Returns empty for an invalid header; otherwise a separator plus the name. Names longer than
    /// maxLength+1 are cut to maxLength-1 characters plus a suffix. With a limit of 36 (normal
    /// density, not portrait), a 40-character name becomes 35 characters plus the suffix, while a
    /// 37-character name stays whole.
    /// </summary>
    private string FormatAirportName(Airport.Header airport)
    {
        if (!airport.IsValid) return "";
        string name = (string)airport.AirportName;
        int maxLength = FontScaling.isHighDensity ? (IsPortraitLayout ? 22 : 26) : (IsPortraitLayout ? 31 : 36);
        if (name.Length > maxLength + 1) name = name.Substring(0, maxLength - 1) + StringTable.Lookup(43433);
        return StringTable.Lookup(36245) + name;
    }

    /// <summary>
    /// Builds sections_taf only on the first call after a load, then renders it on every call. Only
    /// TAFs with an active change get a section. The title combines station ID, airport name,
    /// distance, posting age and the first change's time window.
    /// </summary>
    void QueryForecastTaf()
    {
        if (!tafsLoaded)
        {
            tafsLoaded = true;
            sections_taf.Clear();
            if (SelectedAirportsWX_Class.Count > 0) rawTafText = SelectedAirportsWX_Class[0].RawTaf;

            foreach (Weather.Taf m_i in SelectedAirportsWX_Class)
            {
                if (m_i.ActiveChange != null)
                {
                    // frStyles is indexed by the flight-rules byte plus one, whereas WeatherIcons
                    // uses the byte directly. Every slot of a TAF shares the style of its active
                    // change.
                    ThemeBrush style = Weather.frStyles[1 + (byte)m_i.ActiveChange.FR];
                    Airport.Header airport = Find.AirportByCode(m_i.AirportID.Value);
                    string posted = FormatRelativeTime(m_i.PostedDate_UTC.GetFullDateTime(), update_dt);
                    string prefix = (string)m_i.AirportID + FormatAirportName(airport) + StringTable.Lookup(35801)
                        + CalcDistance_Airport_TAF(airport, m_i.Location).ToString(StringTable.Lookup(26410))
                        + StringTable.Lookup(36245) + posted;
                    prefix = prefix + StringTable.Lookup(35801) + m_i.Changes[0].GetTimeWindow();

                    TafChangeSlot[] slots = new TafChangeSlot[m_i.Changes.Length];
                    // Every slot's header and detail text receive the day of month of the first
                    // period's start, converted to local time.
                    DateTime validStart = m_i.Changes[0].ValidStart_UTC.GetFullDateTime().ToLocalTime();
                    int day = validStart.Day;
                    for (int i = 0; i < m_i.Changes.Length; i++)
                    {
                        Weather.Taf.Change change = m_i.Changes[i];
                        TafChangeSlot slot = new TafChangeSlot
                        {
                            change = change,
                            headerText = change.HeaderDescription(day, false),
                            style = style,
                            detailText = change.ToNiceString(day, false, true)
                        };
                        // Reference comparison marks only the slot holding the very object that is
                        // ActiveChange.
                        slot.isActive = ReferenceEquals(change, m_i.ActiveChange);
                        slots[i] = slot;
                    }

                    sections_taf.Add(new TafEntry(prefix, style)
                    {
                        location = m_i.Location,
                        rawText = m_i.RawTafDelimited,
                        changeSlots = slots
                    });
                }
            }

            // When no TAF has an active change, one gray placeholder section with a fixed title is
            // shown instead.
            if (sections_taf.Count == 0)
                sections_taf.Add(new TafEntry(StringTable.Lookup(231310), ColorPalette.GrayDark));
        }
        RenderTafs(sections_taf);
    }

    /// <summary>
    /// Each section gets a styled header, with a marker appended when its raw text contains a fixed
    /// substring, and 7 extra pixels of space from the previous section. Then each change gets a
    /// forecast row with its flight-rules icon, followed by its detail rows. When raw format is on,
    /// the raw TAF follows in a bordered box.
    /// </summary>
    private void RenderTafs(List<TafEntry> entries)
    {
        bool notFirst = false;
        foreach (TafEntry section in entries)
        {
            string title = section.title;
            if (section.rawText != null && section.rawText.Contains(StringTable.Lookup(231394))) title += StringTable.Lookup(231403);

            LabelLayer header = CreateStyledRow(title, section.style, 0);
            if (notFirst) header.MarginTop += 7;
            notFirst = true;

            if (section.changeSlots != null)
            {
                foreach (TafChangeSlot slot in section.changeSlots)
                {
                    AddForecastRow(slot.change.FR.ToString(), slot.headerText, WeatherIcons[(byte)slot.change.FR], section.location, slot.isActive);
                    AddChangeRows(slot.change);
                }

                if (AppState.AppSettings.ShowWxRawFormat)
                {
                    LabelLayer raw = CreateWrappedRow(section.rawText, LabelStyle, TitleStyle);
                    raw.Font = LabelStyle;
                    raw.Background = AppState.IsNightMode ? ColorPalette.GrayDim : ColorPalette.GrayLighter2;
                    raw.MarginTop += 5;
                    raw.BorderPen = MapStyleCatalog.DarkerGrayPen1;
                }
            }
        }
    }

    /// <summary>
    /// Deserializes and parses each stub on the first call after a load. A stub that throws
    /// anywhere in parsing, lookup or formatting is skipped silently, so there may be fewer
    /// sections than stubs.
    /// </summary>
    public void QueryForecastMetar()
    {
        if (!metarsLoaded)
        {
            metarsLoaded = true;
            sections_metar.Clear();
            rawMetarText = null;

            foreach (Weather.Metar.Stub stub in SelectedAirportsWX_Class2)
            {
                try
                {
                    Weather.Metar m_i = Weather.Metar.Data.DeserializeItem(stub);
                    if (rawMetarText == null) rawMetarText = m_i.Text;
                    m_i.Location = stub.Location;
                    m_i.Parse(m_i.Text);
                    m_i.ParseDetails();

                    var _aptcode = stub.AirportID.Value;
                    Airport.Header ap = Find.AirportByCode(_aptcode);
                    // When the ID does not match an airport, looks up the station's position and
                    // takes the first airport found within 1 nm of it, if any.
                    if (ap.IsNull)
                    {
                        Coordinate stationLocation = Find.WeatherStationOrAirportLocationByICAO_Code(_aptcode);
                        if (stationLocation.IsValid)
                        {
                            List<Airport.SearchResult> tap = Find.AirportsByLocation(stationLocation, Distance.FromNauticalMiles(1), 1, true, false);
                            if (tap.Count > 0)
                                ap = tap[0].Airport;
                        }
                    }

                    string reported = FormatRelativeTime(stub.ReportedDate_UTC.GetFullDateTime(), update_dt);
                    string prefix = (string)stub.AirportID + FormatAirportName(ap) + StringTable.Lookup(35801)
                        + CalcDistance_Airport_TAF(ap, stub.Location).ToString(StringTable.Lookup(26410))
                        + StringTable.Lookup(36245) + reported;
                    // Style index is the METAR's flight-rules byte plus one, the same offset used
                    // for TAF sections.
                    ThemeBrush style = Weather.frStyles[1 + (byte)m_i.FR];

                    sections_metar.Add(new MetarEntry(prefix, style)
                    {
                        metar = m_i,
                        location = stub.Location,
                        metarText = m_i.ToString(),
                        rawDisplay = m_i.Text
                    });
                }
                catch
                {
                }
            }

            // If no stub produced a section, one gray placeholder with a fixed title is shown.
            if (sections_metar.Count == 0)
                sections_metar.Add(new MetarEntry(StringTable.Lookup(231362), ColorPalette.GrayDark));
        }
        RenderMetars(sections_metar);
    }

    /// <summary>
    /// Headers are clickable and tagged with the station coordinate for OnRowClick. Placeholder
    /// sections stop after the header. Visibility and cloud rows are colored by their own flight
    /// rules, or by UNKNOWN with a fixed text when missing. All other rows use the default rating,
    /// and any row whose value is empty is skipped by AddMetarRow.
    /// </summary>
    private void RenderMetars(List<MetarEntry> entries)
    {
        foreach (MetarEntry section in entries)
        {
            LabelLayer header = CreateStyledRow(section.title, section.style, 0);
            header.IsActive = true;
            header.Clicked += OnRowClick;
            header.Tag = section.location;
            if (section.metar == null) continue;

            Weather.Metar metar = section.metar;
            // Detail rows start 4 pixels below the header, and y is threaded through each
            // AddMetarRow call.
            int y = ControlBase.LastBottom + 4;
            AddMetarRow(StringTable.Lookup(11367), default(Weather.FRType), ref y,
                new string[] { metar.Winds != null ? metar.Winds.DisplayString(false) : "" });
            if (metar.Visibility != null)
                AddMetarRow(StringTable.Lookup(169742), metar.Visibility.FR, ref y, new string[] { metar.Visibility.DisplayString() });
            else
                AddMetarRow(StringTable.Lookup(169742), Weather.FRType.UNKNOWN, ref y, new string[] { StringTable.Lookup(169747) });
            AddMetarRow(StringTable.Lookup(93355), default(Weather.FRType), ref y,
                new string[] { metar.WeatherConditions != null ? metar.WeatherConditions.ToString() : "" });

            string[] clouds = metar.SkyCondition != null ? metar.SkyCondition.GetDescriptions(false, false).ToArray() : new string[] { StringTable.Lookup(169747) };
            Weather.FRType cloudRating = metar.SkyCondition != null ? metar.SkyCondition.FR : Weather.FRType.UNKNOWN;
            AddMetarRow(StringTable.Lookup(231384), cloudRating, ref y, clouds);
            AddMetarRow(StringTable.Lookup(231391), default(Weather.FRType), ref y,
                new string[] { metar.Temps != null ? metar.Temps.DisplayString() : "" });
            AddMetarRow(StringTable.Lookup(230949), default(Weather.FRType), ref y,
                new string[] { metar.Pressure != null ? metar.Pressure.DisplayString(true) : "" });
            AddMetarRow(StringTable.Lookup(169844), default(Weather.FRType), ref y,
                new string[] { metar.DensityAltitude.IsValid ? metar.DensityAltitude.Feet + StringTable.Lookup(43839) : "" });
            AddMetarRow(StringTable.Lookup(230956), default(Weather.FRType), ref y,
                new string[] { string.IsNullOrEmpty(metar.Remarks) ? "" : metar.Remarks.Replace(StringTable.Lookup(230961), "") });

            if (AppState.AppSettings.ShowWxRawFormat)
            {
                LabelLayer raw = CreateTextRow(section.rawDisplay);
                raw.MarginTop += 7;
                raw.Background = AppState.IsNightMode ? ColorPalette.GrayDim : ColorPalette.GrayLighter2;
                raw.BorderPen = MapStyleCatalog.BlackPen1;
            }

            // The flight-rules icon and the wind barb sit at the right edge of the content, level
            // with the first rows under the header. The barb draws no text and does not react to
            // clicks.
            int iconLeft = ContentPanel.Width - 110;
            int iconHeight = 36;
            ImageLayer2 icon = new ImageLayer2(new Rectangle(iconLeft, header.BottomEdge + 3, 72, iconHeight), null);
            icon.AlphaImage = WeatherIcons[(byte)section.metar.FR];
            icon.BorderPen = null;
            ContentPanel.AddControl(icon);

            int barbLeft = ContentPanel.Width - 40;
            int barbSize = 36;
            WindBarbLayer barb = new WindBarbLayer(new Rectangle(barbLeft, header.BottomEdge - 3, 36, barbSize), null, 9, 18);
            barb.OuterBorder = null;
            barb.BarbRenderer.OmitText = true;
            barb.CurrentMetar = section.metar;
            barb.Tag = section;
            barb.IsActive = false;
            ContentPanel.AddControl(barb);
        }
    }

    /// <summary>
    /// Adds nothing and returns null when values is empty or its first entry is empty. The label
    /// takes an 82-pixel column at x=4, measured as a single line. Values start at x=90, and each
    /// value row takes its wrapped height, with the next row starting 3 pixels above the previous
    /// bottom. A 5-pixel gap follows the group, and y is advanced by ref for the caller.
    /// </summary>
    private LabelLayer AddMetarRow(string label, Weather.FRType rating, ref int y, string[] values)
    {
        if (values.Length == 0 || string.IsNullOrEmpty(values[0])) return null;

        int labelWidth = 82;
        Size labelSize = BodyStyle.MeasureWrapped(label, 9999);
        int height = labelSize.Height;
        int spacing = 5;
        int right = ContentPanel.Width - 7;
        int left = 4;
        int valueLeft = left + labelWidth + 4;

        LabelLayer labelRow = new LabelLayer(label, new Rectangle(left, y, labelWidth, height), 0, LabelStyle, null, InfoFormBase.DataTextColor);
        ResolveElement(labelRow);

        foreach (string value in values)
        {
            Size valueSize = BodyStyle.MeasureWrapped(value, ContentPanel.Width - valueLeft);
            height = valueSize.Height;
            LabelLayer valueRow = new LabelLayer(value, new Rectangle(valueLeft, y, right - valueLeft, height), 0, DataStyle, null, InfoFormBase.DataTextColor);
            Weather.ApplyFRColor(valueRow, rating);
            valueRow.TextScale = 0.9f;
            ResolveElement(valueRow);
            y += height - 3;
        }
        y += spacing;
        return labelRow;
    }

    /// <summary>
    /// Expects a MetarEntry tag and ignores anything else or an invalid location. It closes the
    /// route panel and this dialog, then centers the map on the station and selects it.
    /// </summary>
    private void OnMetarClick(ControlBase sender, Point location)
    {
        MetarEntry entry = sender.Tag as MetarEntry;
        if (entry == null || !entry.location.IsValid) return;
        if (RoutePanel.Instance != null) RoutePanel.Instance.Close();
        Close();
        AviationMap.Instance.ShowOnMap(entry.location, 16, 15, 18, false, false);
        AppServices.AppSettings.SelectLocation(entry.location, StringTable.Lookup(83701), false);
    }

    /// <summary>
    /// Row height is the wrapped text height plus 7, but any result under 40 becomes 36. So text 30
    /// pixels high gives 36, while 33 gives 40. The active change's row gets a 7-pixel gap instead
    /// of 5, a darker background, an accent and an info icon at its right edge. The text is
    /// clickable and tagged with the station coordinate.
    /// </summary>
    protected void AddForecastRow(string rating, string text, AlphaBitmap icon, Coordinate location, bool isActive)
    {
        if (string.IsNullOrEmpty(text)) text = StringTable.Lookup(47022);

        Size textSize = BodyStyle.MeasureWrapped(text, ContentPanel.Width - 20);
        int height = textSize.Height + 7;
        if (height < 40) height = 36;
        int gap = isActive ? 7 : 5;
        int top = ControlBase.LastBottom + gap;
        int margin = 7;
        int width = ContentPanel.Width - margin;

        ThemeBrush background = AppState.IsNightMode ? ColorPalette.GrayDim : ColorPalette.GrayLighter2;
        if (isActive) background = AppState.IsNightMode ? ColorPalette.GrayLight : ColorPalette.Gray;
        OutlinedLayer row = new OutlinedLayer(new Rectangle(3, top, width, height), background);

        // Centers the 36-pixel icon vertically; the shift halves the leftover height.
        int iconTop = (height - 36) >> 1;
        ImageLayer2 iconLayer = new ImageLayer2(new Rectangle(0, iconTop, 72, 36), null);
        iconLayer.AlphaImage = icon;
        row.AddControl(iconLayer);

        LabelLayer label = new LabelLayer(text, new Rectangle(labelColumnWidth, 0, width - labelColumnWidth, height), 3, DataStyle, null, InfoFormBase.DataTextColor);
        if (isActive)
        {
            label.AccentColor = (iColor)(AppState.IsNightMode ? iColors.Gray_Lighter2 : iColors.Gray_Lightest);
            label.UseAccent = true;
        }
        label.IsActive = true;
        label.Clicked += OnRowClick;
        label.Tag = location;
        row.AddChild(label);

        if (isActive)
        {
            // The info bitmap is loaded once and cached in the static field for all later rows.
            if (infoIcon == null)
                infoIcon = new AlphaBitmap(Constants.ImagesDir + StringTable.Lookup(230966), Constants.ImagesDir + StringTable.Lookup(230928));
            if (infoIcon != null)
            {
                int infoTop = (height - infoIcon.Height) / 2;
                ImageLayer2 info = new ImageLayer2(new Rectangle(width - infoIcon.Width, infoTop, infoIcon.Width, infoIcon.Height), null);
                info.AlphaImage = infoIcon;
                info.Clicked += OnInfoIconClick;
                info.IsActive = true;
                row.AddControl(info);
            }
        }

        row.OutlinePen = MapStyleCatalog.BlackPen1;
        ResolveElement(row);
    }

    private void OnInfoIconClick(ControlBase sender, Point location)
    {
        iMessageBox.ShowModal(this, StringTable.Lookup(231023), StringTable.Lookup(231088), iMessageBox.Buttons.OK);
    }

    /// <summary>
    /// Wind, visibility, weather and cloud rows for one change, each skipped by AddRow when its
    /// first text is empty.
    /// </summary>
    protected void AddChangeRows(Weather.Taf.Change change)
    {
        int y = ControlBase.LastBottom + 2;
        AddRow(StringTable.Lookup(11367), ref y, new string[] { change.WindsDescription(false) });
        AddRow(StringTable.Lookup(169742), ref y, new string[] { change.VisibilityDescription() });
        AddRow(StringTable.Lookup(93355), ref y, new string[] { change.WeatherDescription(false) });
        AddRow(StringTable.Lookup(231384), ref y, change.GetCloudDescriptions());
    }

    /// <summary>
    /// Same layout as AddMetarRow, but with the shared 70-pixel label column, values from x=78, a
    /// 2-pixel overlap between value rows, a 3-pixel gap after the group, and no flight-rules
    /// coloring.
    /// </summary>
    protected LabelLayer AddRow(string label, ref int y, string[] values)
    {
        if (values.Length == 0 || string.IsNullOrEmpty(values[0])) return null;

        Size labelSize = BodyStyle.MeasureWrapped(label, 9999);
        int height = labelSize.Height;
        int spacing = 3;
        int right = ContentPanel.Width - 7;
        int left = 4;
        int valueLeft = left + labelColumnWidth + 4;

        LabelLayer labelRow = new LabelLayer(label, new Rectangle(left, y, labelColumnWidth, height), 0, LabelStyle, null, InfoFormBase.DataTextColor);
        ResolveElement(labelRow);

        foreach (string value in values)
        {
            Size valueSize = BodyStyle.MeasureWrapped(value, ContentPanel.Width - valueLeft);
            height = valueSize.Height;
            LabelLayer valueRow = new LabelLayer(value, new Rectangle(valueLeft, y, right - valueLeft, height), 0, DataStyle, null, InfoFormBase.DataTextColor);
            ResolveElement(valueRow);
            y += height - 2;
        }
        y += spacing;
        return labelRow;
    }

    protected LabelLayer CreateTextRow(string text)
    {
        return CreateWrappedRow(text, DataStyle, BodyStyle);
    }

    /// <summary>
    /// Empty text becomes a fixed placeholder. Height is measured with measureFont against the
    /// content width minus 5, plus 4, but the row is drawn with font. It is placed 3 pixels below
    /// the last control, with AutoSize off so it keeps that height.
    /// </summary>
    protected LabelLayer CreateWrappedRow(string text, BitmapFont font, BitmapFont measureFont)
    {
        if (string.IsNullOrEmpty(text)) text = StringTable.Lookup(47022);
        Size size = measureFont.MeasureWrapped(text, ContentPanel.Width - 5);
        int height = size.Height + 4;
        LabelLayer row = new LabelLayer(text, new Rectangle(3, ControlBase.LastBottom + 3, ContentPanel.Width - 7, height), 2, font, InfoFormBase.DataBackgroundBrush, InfoFormBase.DataTextColor);
        row.AutoSize = false;
        ResolveElement(row);
        return row;
    }

    /// <summary>
    /// Prefers the airport's location, else the given coordinate. When neither is valid it returns
    /// 1000 nm, so such stations show a large distance.
    /// </summary>
    Distance CalcDistance_Airport_TAF(Airport.Header _ap, Coordinate _p)
    {
        Coordinate test = _ap.IsValid ? _ap.Location : _p;

        if (test.IsValid == false) return Distance.FromNauticalMiles(1000);
        return Distance.BetweenCoords(Position, test);
    }

    /// <summary>
    /// An unknown station code also yields 1000 nm, which puts its pilot reports outside the 50 nm
    /// range in RenderPireps.
    /// </summary>
    Distance WeatherStationDistance(string code)
    {
        var loc = Find.WeatherStationOrAirportLocationByICAO_Code(code);
        if (loc.IsValid == false) return Distance.FromNauticalMiles(1000);
        return Distance.BetweenCoords(Position, loc);
    }

    /// <summary>
    /// Adds a header-colored row with no indent.
    /// </summary>
    public LabelLayer ShowMessage(string text, int indent)
    {
        return CreateRowInternal(text, InfoFormBase.HeaderBackgroundBrush, InfoFormBase.HeaderTextColor, 0);
    }

    public LabelLayer CreateStyledRow(string text, ThemeBrush background, int indent)
    {
        return CreateRowInternal(text, background, InfoFormBase.HeaderTextColor, indent);
    }

    /// <summary>
    /// Height is the larger of the wrapped text height and the scaled padding, plus 4. The first
    /// row on an empty panel (LastBottom under 10) gets a 1-pixel gap; later rows get 15, which
    /// separates sections.
    /// </summary>
    public LabelLayer CreateRowInternal(string text, ThemeBrush background, iColor textColor, int indent)
    {
        int margin = 5;
        int textWidth = ContentPanel.Width - indent - margin;
        Size size = ButtonStyle.MeasureWrapped(text, textWidth);
        int height = 4 + Math.Max(size.Height, base.ScaledPadding);
        int gap = ControlBase.LastBottom < 10 ? 1 : 15;
        Rectangle bounds = new Rectangle(2, ControlBase.LastBottom + gap, ContentPanel.Width - margin, height);

        LabelLayer row = new LabelLayer(text, bounds, indent + 5, HintStyle, background, textColor);
        row.BorderPen = MapStyleCatalog.BlackPen4;
        row.AccentColor = (iColor)iColors.Gray_Darker;
        row.UseAccent = true;
        ResolveElement(row);
        return row;
    }

    /// <summary>
    /// Keeps reports whose station lies within 50 nm, keyed by distance in feet so the SortedList
    /// yields the nearest first, and shows at most five. SortedList.Add rejects a duplicate key,
    /// and any exception in the loop is logged while the entries already added are still shown.
    /// </summary>
    private void RenderPireps()
    {
        var pireps = adsbinstance.Pireps;
        Distance range = Distance.FromNauticalMiles(50);
        int maxFeet = range.Feet;
        var items = new SortedList<int, PirepEntry>(adsbinstance.Pireps.Count);
        try
        {
            foreach (KeyValuePair<string, string> pire in pireps)
            {
                Distance dd = WeatherStationDistance(pire.Key);
                if (dd.Feet > maxFeet) continue;
                PirepEntry entry = default(PirepEntry);
                entry.key = pire.Key;
                entry.value = pire.Value;
                items.Add(dd.Feet, entry);
            }
        }
        catch (Exception exc)
        {
            Log.ErrorLimited(StringTable.Lookup(231165), pireps, exc);
        }

        // The fixed message depends on the device's total report count, not on how many passed the
        // range filter.
        if (pireps.Count == 0)
        {
            ShowMessage(StringTable.Lookup(229676), 0);
            return;
        }

        using (ContentPanel.BeginUpdate())
        {
            foreach (KeyValuePair<int, PirepEntry> item in items.Take(5))
            {
                // The distance is recovered from the sort key and shown in nautical miles with one
                // decimal.
                Distance distance = Distance.FromFeet(item.Key);
                ShowMessage(distance.ToStringNM(1) + StringTable.Lookup(36245) + item.Value.key, 0);
                CreateItem(StringTable.Lookup(229634), item.Value.value);
            }
        }
    }
}
