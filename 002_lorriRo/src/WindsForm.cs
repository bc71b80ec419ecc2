/*
 * Shows a small floating form with two scroll bars for picking the forecast time (minutes ahead)
 * and the altitude for the winds overlay. Each selection is written to Winds.Database and marks
 * the map as changed. The static constructor subscribes once to database updates, query-minute
 * changes and map-mode changes, and forwards them to the single form held in Current. OpenWindow
 * prepares the map and the database before it creates a form. The form becomes Current in
 * OnDeactivate and gives that role up in processWhenMadeDockable, which also saves its position
 * for the next instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using Winds = lorriRo.Winds;
using Charts = lorriRo.Charts;

/// <summary>
/// Form for user setting winds query parameters.
/// </summary>
class WindsForm : FormBase
{
    /// <summary>
    /// Backing field for Current; the static event handlers reach the form only through it.
    /// </summary>
    static WindsForm theInstance;
    /// <summary>
    /// Metadata snapshot used to build both item lists; AlitudeBox_SelectedChanged indexes its
    /// AltitudesFeet with the scroll bar index, so it must match the list the bar was built from.
    /// </summary>
    lorriRo.Winds.MetaData metaData;
    ItemScrollBar<int> TimeBox;
    ItemScrollBar<Altitude> AlitudeBox;
    /// <summary>
    /// Database value captured when the form is built; RestoreSettings writes it back.
    /// </summary>
    int QueryMinutesAhead;

    static ThemeBrush reg_theme = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
    /// <summary>
    /// Static so a position saved by one instance is reused by the next instance that addContent
    /// builds.
    /// </summary>
    static Point? lastLocation;

    readonly string titleText = StringTable.Lookup(235034);

    /// <summary>
    /// Static instance used to control the display of the form.
    /// </summary>
    public static WindsForm Current
    {
        get { return theInstance; }
        private set { theInstance = value; }
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    WindsForm()
    {
        addContent();
    }

    /// <summary>
    /// Static ctor.
    /// </summary>
    static WindsForm()
    {
        // These subscriptions run once per type, not per form, so every handler has to check
        // Current for null.
        Winds.Database.DatabaseUpdated += new Action<Winds.Database>(Database_DatabaseUpdated);
        Winds.Database.QueryMinutesChanged += new Action<int>(Database_QueryMinutesChanged);
        AppState.Map.MapModeChanged += new Action(Instance_MapModeChanged);
    }

    /// <summary>
    /// Shows the form or creates it if it isn't already visible.
    /// </summary>
    public static WindsForm OpenWindow()
    {
        if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
        {
            MapOverlayManager plates = AppState.MapEventRouter;
            Charts.GeorefPlateLayer plateLayer = Charts.Controller.ActiveLayer;
            plates.LeaveChartView(plateLayer, false);
        }

        //raise the map zoom to 14 if it is lower
        if (AviationMap.Instance.ZoomLevel < 14) { AviationMap.Instance.ZoomLevel = 14; }
        // The database is enabled before the readiness check; when it is not ready the layer is
        // turned off and null is returned, so callers must handle a null form.
        Winds.Database.IsEnabled = true;

        if (Winds.Database.IsReadyForUse == false)
        {
            Winds.Layer.Enabled = false;
            return null;
        }
        else
            Winds.Database.UpdateHoursSkew(false);

        // A new form is not stored in Current here; that only happens when OnDeactivate runs.
        if (Current != null && Current.Visible)
            return Current;

        WindsForm wf = new WindsForm();
        wf.Show();
        return wf;
    }

    /// <summary>
    /// Called when <c>QueryMinutesAhead</c> is changed on database.
    /// </summary>
    /// <param name="minutes"></param>
    static void Database_QueryMinutesChanged(int minutes)
    {
        if (Current != null)
            Current.Database_QueryMinutesChanged();
    }

    /// <summary>
    /// Called when database <c>QueryMinutesAhead</c> changed.
    /// </summary>
    void Database_QueryMinutesChanged()
    {
        // Skipped while the user drags so the thumb does not jump under the finger; otherwise the
        // bar picks the item closest to the database value.
        if (TimeBox.IsDragging == false)
            TimeBox.SelectedIndex = Winds.Database.Instance.FindClosestTimeIndex(
                Winds.Database.Instance.QueryMinutesAhead, TimeBox.Items);
    }

    /// <summary>
    /// Called when the map mode changes.
    /// </summary>
    static void Instance_MapModeChanged()
    {
        if (Current != null)
        {
            // The form is shown only in the map modes (Vector or any mode that ranks above it), and hidden in
            // the rest.
            bool visible = AviationMap.Instance.MapModeType >= AviationMap.ModeType.Vector;
            if (Current.Visible != visible)
                Current.Visible = visible;
        }
    }

    /// <summary>
    /// Called when weather database changes.
    /// </summary>
    /// <param name="db"></param>
    static void Database_DatabaseUpdated(Winds.Database db)
    {
        if (Current != null)
        {
            // metaData is refreshed first because both list builders below read it.
            Current.metaData = db.MetaData;

            Current.AlitudeBox.Items = Current.GetAlitudes();
            Current.TimeBox.Items = Current.ValueTimesToQueryMinutesAhead();
        }
    }

    /// <summary>
    /// Builds one Altitude per AltitudesFeet entry, in the same order, so bar index i matches
    /// AltitudesFeet[i]; an empty list yields a single 10000 ft item.
    /// </summary>
    Altitude[] GetAlitudes()
    {
        Altitude[] retVal = new Altitude[metaData.AltitudesFeet.Count];

        for (int i = 0; i < retVal.Length; i++)
        {
            Altitude m = Altitude.FromFeet(metaData.AltitudesFeet[i]);
            retVal[i] = m;
        }

        if (retVal.Length == 0)
            return new[] { Altitude.FromFeet(10000) };
        else
            return retVal;
    }

    /// <summary>
    /// Gets suitable text for altitude override.
    /// </summary>
    /// <param name="alt"></param>
    string GetAlitudeText(Altitude alt)
    {
        // For example, 12500 ft gives 12.5 followed by the looked-up unit text.
        return System.Math.Round(alt.Feet / 1000d, 1) + StringTable.Lookup(235029);
    }

    /// <summary>
    /// Converts the metadata hours to minutes, keeping entries of -2 hours or later, and always
    /// appends MaxMinutesAhead as the last item. For example, hours {-3, -1, 0, 3} give {-60, 0,
    /// 180, MaxMinutesAhead}.
    /// </summary>
    int[] ValueTimesToQueryMinutesAhead()
    {
        var timeHoursAhead = new List<int>(metaData.RelativeHoursAhead.Count);

        foreach (int i in metaData.RelativeHoursAhead)
        {
            int maxValue = -2;
            if (i >= maxValue)
                timeHoursAhead.Add(i * 60);
        }

        // If every hour was filtered out, the last metadata hour is kept so that at least one real
        // time precedes the max entry.
        if (timeHoursAhead.Count == 0)
            timeHoursAhead.Add(60 * metaData.RelativeHoursAhead[metaData.RelativeHoursAhead.Count-1]);

        timeHoursAhead.Add(Winds.Database.MaxMinutesAhead);

        return timeHoursAhead.ToArray();
    }

    string TimeToText(int minutes)
    {
        return Winds.Database.Instance.GetDateTimeTextFromMinutesAhead(minutes, false);
    }

    protected override void OnDeactivate()
    {
        // Any other current form is closed before this one takes over, so at most one form is
        // tracked in Current.
        if (Current != null && Current != this)
            Current.Close();

        WindsForm.Current = this;
        base.OnDeactivate();
        Winds.Layer.Enabled = true;
    }

    protected override void processWhenMadeDockable()
    {
        // Current is cleared, and the layer turned off, only if this form is the current one; the
        // position is saved in every case.
        if (Current == this)
        {
            WindsForm.Current = null;
            Winds.Layer.Enabled = false;
        }

        lastLocation = Position;
        base.processWhenMadeDockable();
        Winds.Database.UpdateHoursSkew(false);
    }

    protected override void RestoreSettings()
    {
        // Puts the minutes captured in addContent back into the database before the base restore
        // runs.
        Winds.Database.Instance.QueryMinutesAhead = QueryMinutesAhead;
        base.RestoreSettings();
    }

    void addContent()
    {
        QueryMinutesAhead = Winds.Database.Instance.QueryMinutesAhead;

        int width = 270;
        // Height is worked out from HeaderHeight before it is reduced by 12 below, so the order of these
        // two lines matters.
        int height = HeaderHeight + 98 - 12;
        int margin = 3;
        int y = lorriRo.Constants.Height - height;
        int x = lorriRo.Constants.Width - 60 - width;

        if (lastLocation.HasValue)
        {
            x = lastLocation.Value.X;
            y = lastLocation.Value.Y;
        }

        HeaderHeight -= 12;

        AddFormBase(x, y, width, height, titleText);
        TitleBar.AutoWidth = true;
        TitleBar.UseCustomFont = true;
        TitleBar.Font = FontScaling.Font14Bold;

        int labelWidth = 58;
        int rowHeight = 46;
        // Example: 270 - 6 - 59 = 205 px wide bars starting at x = 61, just right of the 58 px
        // labels.
        int barWidth = width - margin * 2 - (labelWidth + 1);
        int top = TitleBar.Bottom;
        int barX = margin + labelWidth;

        //time
        LabelLayer timeLabel = addControl(new LabelLayer(StringTable.Lookup(235288), new Rectangle(margin, top, labelWidth, rowHeight), 0,
            FontScaling.Font13Bold, null, null));
        timeLabel.BackgroundBrush = null;
        timeLabel.IgnoreMouse = true;

        // metaData must be set before the two list builders below, which read it.
        metaData = Winds.Database.Instance.MetaData;
        int[] times = ValueTimesToQueryMinutesAhead();
        Altitude[] altitudes = GetAlitudes();

        TimeBox = addControl(new ItemScrollBar<int>(new Rectangle(barX, top, barWidth, rowHeight), reg_theme, ColorPalette.Blue, 0,
            new Func<int, string>(TimeToText), times));
        TimeBox.ValueChanged += new Action<int>(TimeBox_SelectedChanged);
        TimeBox.Click += new Action<ControlBase, Point>(TimeBox_Click);
        TimeBox.DragEnded += new Action<ControlBase, Point>(Box_DragEnded);
        // Selects the initial time from the database value; this needs TimeBox to be assigned
        // already.
        Database_QueryMinutesChanged();
        TimeBox.ItemFont = FontScaling.Font13Bold;

        // Next row: the 46 px row height plus a 2 px gap.
        top += 48;

        //altitude
        LabelLayer altitudeLabel = addControl(new LabelLayer(StringTable.Lookup(235117), new Rectangle(margin, top, labelWidth, rowHeight), 0,
            FontScaling.Font13Bold, null, null));
        altitudeLabel.BackgroundBrush = null;
        altitudeLabel.IgnoreMouse = true;

        AlitudeBox = addControl(new ItemScrollBar<Altitude>(new Rectangle(barX, top, barWidth, rowHeight), reg_theme, ColorPalette.Blue, 0,
            new Func<Altitude, string>(GetAlitudeText), altitudes));
        // The initial altitude comes from the layer's current query altitude, matched to a
        // metadata index.
        AlitudeBox.SelectedIndex = Winds.Database.Instance.MetaData.FindAltIndex(
            Winds.Layer.Instance.QueryAltitude.Feet);
        AlitudeBox.ValueChanged += new Action<int>(AlitudeBox_SelectedChanged);
        AlitudeBox.Click += new Action<ControlBase, Point>(AlitudeBox_Click);
        AlitudeBox.DragEnded += new Action<ControlBase, Point>(Box_DragEnded);

        ControlBase.EqualizeSizes(new ControlBase[] { timeLabel, altitudeLabel });
        ControlBase.EqualizeFontSizes(new ControlBase[] { timeLabel, altitudeLabel });

        ContentCanvas.KeepSize = true;
        FinishLayout();
    }

    void TimeBox_Click(ControlBase ctrl, Point pt)
    {
        // A click only previews the selection in the title and redraws just the title bar.
        Caption = GetSelectedTimeText();
        ContentCanvas.DrawItems(new ControlBase[] { TitleBar });
    }

    void AlitudeBox_Click(ControlBase ctrl, Point pt)
    {
        Caption = GetSelectedAltitudeText();
        ContentCanvas.DrawItems(new ControlBase[] { TitleBar });
    }

    void Box_DragEnded(ControlBase ctrl, Point pt)
    {
        // When a drag ends, the normal title is restored and a full render is requested.
        UpdateTitle();
        ContentCanvas.RequestRender(StringTable.Lookup(235379));
    }

    /// <summary>
    /// Restores the title text and color for the current query time.
    /// </summary>
    void UpdateTitle()
    {
        // At or past the max entry the title shows the special text in red; otherwise it shows the
        // form title in the theme colour.
        if (Winds.Database.Instance.QueryMinutesAhead >= Winds.Database.MaxMinutesAhead)
        {
            Caption = StringTable.Lookup(235122);
            TitleBar.TextColor = iColors.Red_Paler;
        }
        else
        {
            Caption = titleText;
            TitleBar.TextColor = AppState.IsNightMode ? iColors.Gray_Lighter : iColors.White;
        }
    }

    void TimeBox_SelectedChanged(int index)
    {
        Winds.Database db = Winds.Database.Instance;
        // The selected item is a minute value, not an index, so it can go to the database
        // directly.
        db.QueryMinutesAhead = TimeBox.SelectedItem;

        var client = AviationMap.Instance;
        client.SetMapChanged(StringTable.Lookup(235079));

        Caption = GetSelectedTimeText();
        // The title colour is reset to normal even when the max entry is selected; the red colour
        // only appears once UpdateTitle runs after a drag ends.
        TitleBar.TextColor = AppState.IsNightMode ? iColors.Gray_Lighter : iColors.White;
        ContentCanvas.DrawItems(new ControlBase[] { TitleBar, TimeBox });
    }

    string GetSelectedTimeText()
    {
        int minutes = TimeBox.SelectedItem;

        // The appended MaxMinutesAhead entry gets its own text instead of a date.
        if (minutes >= Winds.Database.MaxMinutesAhead)
            return StringTable.Lookup(235122);

        return Winds.Database.Instance.GetDateTimeTextFromMinutesAhead(minutes, true) + StringTable.Lookup(235096);
    }

    void AlitudeBox_SelectedChanged(int index)
    {
        // With metadata altitudes, the index maps straight into AltitudesFeet; with none, the
        // bar's single 10000 ft fallback item is used.
        Altitude altitude = metaData.AltitudesFeet.Count > 0
            ? Altitude.FromFeet(metaData.AltitudesFeet[index])
            : AlitudeBox.SelectedItem;

        Winds.Database.Instance.QueryAltitude = altitude;
        AviationMap.Instance.SetMapChanged(StringTable.Lookup(235169));

        Caption = GetSelectedAltitudeText();
        ContentCanvas.DrawItems(new ControlBase[] { TitleBar, AlitudeBox });
    }

    /// <summary>
    /// Sets alt.
    /// </summary>
    public void RefreshAltitudeIndex()
    {
        AlitudeBox.SelectedIndex = Winds.Database.Instance.MetaData.FindAltIndex(
            Winds.Layer.Instance.QueryAltitude.Feet);
    }

    string GetSelectedAltitudeText()
    {
        // Builds the title from a prefix, the feet value formatted with a looked-up format string,
        // and a suffix.
        return StringTable.Lookup(122328) + AlitudeBox.SelectedItem.Feet.ToString(StringTable.Lookup(7819)) + StringTable.Lookup(20059);
    }
}
