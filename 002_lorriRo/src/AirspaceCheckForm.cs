/*
 * Shows a series of airspace checkpoints one at a time, moving the shared map to each one and
 * labelling it with its name and altitude limits. Callers fill the list with the two Add methods.
 * OnBeforeShow then registers the form as Current and calls ShowAirspace. ShowAirspace is the one
 * place that clamps the index, recenters the map, builds the label and title, sets button
 * visibility and raises CheckPointDetailsRequested. The first display that finds a map saves its
 * center and zoom, and the map button puts them back before closing. The print button shows the
 * airspace metadata text in a modal box, guarded by _Printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using lorriRo;

internal class AirspaceCheckForm : FormBase, IDisposable, lorriRo.IForm, lorriRo.Forms.IAirspaceCheckForm
{
    /// <summary>
    /// Set when the form is about to show, and cleared on close only if it still points at this
    /// form, so a newer instance is not unregistered.
    /// </summary>
    static AirspaceCheckForm _Instance;
    public static AirspaceCheckForm Current { get { return _Instance; } private set { _Instance = value; } }

    //---

    List<CheckPoint> _Checkpoints = new List<CheckPoint>();

    LabelLayer _TitleLabel;
    PushButton _PrintButton;
    PushButton _NextButton;
    PushButton _PrevButton;
    PushButton _MapButton;

    int _CurrentIndex;

    /// <summary>
    /// Any value can be set here; ShowAirspace clamps it into the list range before using it.
    /// </summary>
    public int CurrentIndex { get { return _CurrentIndex; } set { _CurrentIndex = value; } }

    /// <summary>
    /// Map view from before the first checkpoint was shown; Null means nothing is saved yet, and
    /// restoring resets it to Null.
    /// </summary>
    lorriRo.Coordinate _MapCenter = Coordinate.Null;
    int _MapZoomLevel = -1;

    /// <summary>
    /// True while the print message box is open; another print click then closes the topmost
    /// message box instead of opening a second one.
    /// </summary>
    bool _Printing;

    /// <summary>
    /// Airspace stays null for entries added through AddCheckPointWithData, so ShowAirspace shows
    /// only their name.
    /// </summary>
    public class CheckPoint
    {
        public string Name;
        public lorriRo.Forms.AirspaceCheckEntry Airspace;
        public Coordinate Location;
        public object Tag;
    }

    public delegate void CheckPointHandler(CheckPoint checkPoint);
    public delegate void CheckPointDetailsHandler(CheckPoint checkPoint);

    public event CheckPointHandler CheckPointSelected;
    public event CheckPointDetailsHandler CheckPointDetailsRequested;

    public AirspaceCheckForm(lorriRo.IForm caller)
        : base(caller, false)
    {
        Construct();
    }

    void Construct()
    {
        int formHeight = FontScaling.isHighDensity ? 200 : 160;

        SetupFrame(0, 0, 480, formHeight, StringTable.Lookup(177327));

        int left = 5;
        int buttonWidth = 110;
        int top = TitleBar.Bottom + 5;
        // Buttons land at x = 5, 125, 245 and 365; the last ends at 475, inside the 480-wide
        // frame.
        int step = buttonWidth + 10;

        _PrintButton = NewButton(StringTable.Lookup(63389), left, top, buttonWidth, PrintButton_Clicked);
        left += step;
        _PrevButton = NewButton(StringTable.Lookup(177247), left, top, buttonWidth, PrevButton_Clicked);
        left += step;
        _NextButton = NewButton(StringTable.Lookup(177319), left, top, buttonWidth, NextButton_Clicked);
        left += step;
        _MapButton = NewButton(StringTable.Lookup(59037), left, top, buttonWidth, CancelButton_Clicked);

        ControlBase.MatchSizes(new ControlBase[]
        {
            _PrintButton,
            _PrevButton,
            _NextButton,
            _MapButton,
        });

        left = 5;
        top = _MapButton.Bottom + 2;
        BitmapFont font = lorriRo.Constants.IsCompactLayout ? FontScaling.Font13Bold : FontScaling.Font14Bold;

        // The label spans the width with a 5-pixel margin on each side and fills the height below
        // the buttons.
        _TitleLabel = AddControl(new LabelLayer(StringTable.Lookup(167556), new Rectangle(left, top, Width - 2 * left, Height - 5 - top), 0, font, null, null));
        CompleteLayout();
    }

    /// <summary>
    /// The print button is left enabled so that a second click can dismiss the open message box.
    /// </summary>
    void ShowContent(bool value)
    {
        _PrevButton.Enabled = value;
        _NextButton.Enabled = value;
        _MapButton.Enabled = value;
    }

    /// <summary>
    /// Null for any out-of-range index, including every index when the list is empty.
    /// </summary>
    public CheckPoint CurrentCheckPoint
    {
        get
        {
            if (CurrentIndex >= 0 && CurrentIndex < _Checkpoints.Count)
                return _Checkpoints[CurrentIndex];
            return null;
        }
    }

    public bool HasCurrentCheckpoint { get { return CurrentCheckPoint != null; } }

    protected override bool OnBeforeShow()
    {
        var canShow = base.OnBeforeShow();

        if (canShow)
            Current = this;
        ShowAirspace();
        return canShow;
    }

    protected override void OnPositionForm()
    {
        base.OnPositionForm();

        // Each positioning opens on the first checkpoint; the form is centered horizontally, for
        // example Left = (800 - 480) / 2 = 160.
        CurrentIndex = 0;
        Left = (lorriRo.Constants.Width - Width) / 2;

        Top = lorriRo.Constants.IsIOS ? 20 : 0;
    }

    protected override void OnFormClosed()
    {
        if (Current == this)
            Current = null;
        base.OnFormClosed();
    }

    public void AddCheckPointWithData(string name, Coordinate location, object tag)
    {
        CheckPoint ckp = new CheckPoint()
        {
            Name = name,
            Location = location,
            Tag = tag,
        };
        _Checkpoints.Add(ckp);
    }

    public void AddCheckPoint(Coordinate intersectionPoint, lorriRo.Forms.AirspaceCheckEntry airspace)
    {
        CheckPoint ckp = new CheckPoint()
        {
            Name = airspace.Name,
            Airspace = airspace,
            Location = intersectionPoint
        };
        _Checkpoints.Add(ckp);
    }

    public void ShowAirspace()
    {
        // With no checkpoints the label, title and map are left unchanged and no event is raised.
        if (_Checkpoints.Count <= 0)
            return;

        // The view is saved only once, so moving between checkpoints does not overwrite the
        // original map position.
        if (_MapCenter.IsNull)
        {
            if (AppState.Map != null)
            {
                EFIS.Instance.EnsureNotActive();
                _MapCenter = AppState.Map.CenterLocation;
                _MapZoomLevel = AppState.Map.ZoomLevel;
            }
        }
        // Example: an index of 5 with 3 checkpoints becomes 2.
        CurrentIndex = MathUtil.Clamp(CurrentIndex, 0, _Checkpoints.Count - 1);
        CheckPoint checkpoint = _Checkpoints[CurrentIndex];

        if (AppState.Map != null)
        {
            AppState.Map.TrackingAirplane = false;
            AppState.MapEventRouter.MapControl.Visible = true;
            AppState.Map.CenterLocation = checkpoint.Location;
            AppState.Map.SetMapChanged(StringTable.Lookup(177292));
        }

        if (checkpoint.Airspace != null)
        {
            string altitudeText = "";
            // Only the first metadata entry decides how the limits are worded; an entry with no
            // metadata has no shape.
            GeoShape shape = checkpoint.Airspace.MetaDatas.Count > 0 ? checkpoint.Airspace.MetaDatas[0].Shape : null;

            if (shape is lorriRo.Airspace.SUA)
            {
                var sua = lorriRo.NavDB.Find.SuaById((shape as lorriRo.Airspace.SUA).ID);

                if (sua != null)
                {
                    if (!string.IsNullOrEmpty(sua.AltitudeText))
                    {
                        altitudeText = StringTable.Lookup(48355) + sua.AltitudeText + StringTable.Lookup(36853);
                    }
                }
            }
            else
            {
                // A stadium TFR with no limits at all (single metadata entry, 0 ft low, no high
                // type, 0 ft high) is given 3000 ft AGL. This changes the shared entry, so it
                // persists after the form closes. The low type becomes AGL rather than Surface, so
                // the low text shows the number 0.
                if (checkpoint.Airspace.HighAltitudeType == lorriRo.Airspace.AltitudeType.None && checkpoint.Airspace.HighAltitude.Feet == 0)
                {
                    if (checkpoint.Airspace.LowAltitude.Feet == 0 &&
                    checkpoint.Airspace.MetaDatas.Count == 1 && ReferenceEquals(
                        checkpoint.Airspace.MetaDatas[0].Layer,
                        lorriRo.AviationMap.Instance.TFRStadiumLayer))
                    {
                        checkpoint.Airspace.LowAltitudeType = lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL;
                        checkpoint.Airspace.HighAltitudeType = lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL;
                        checkpoint.Airspace.HighAltitude = Altitude.FromFeet(3000);
                    }
                }

                // The low limit is either the surface string or the raw feet number; the high
                // limit is formatted through HighAltitude's own string conversion.
                string lowAlt = checkpoint.Airspace.LowAltitudeType == lorriRo.Airspace.AltitudeType.Surface ? StringTable.Lookup(46234) : checkpoint.Airspace.LowAltitude._Feet.ToString();

                string agl = checkpoint.Airspace.HighAltitudeType == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL ? StringTable.Lookup(9567) : "";

                altitudeText = StringTable.Lookup(48355) + lowAlt + StringTable.Lookup(46316) + checkpoint.Airspace.HighAltitude + agl + StringTable.Lookup(36853);
            }

            this._TitleLabel.Text = _Checkpoints[CurrentIndex].Name + altitudeText;
        }
        else
            this._TitleLabel.Text = _Checkpoints[CurrentIndex].Name;

        // Long texts are cut to 180 characters and a suffix string is appended.
        if (this._TitleLabel.Text.Length > 180)
            this._TitleLabel.Text = this._TitleLabel.Text.Substring(0, 180) + StringTable.Lookup(43433);

        this._TitleLabel.RecalcLayout();

        // With a single checkpoint both Next and Prev are hidden.
        _NextButton.Visible = CurrentIndex < _Checkpoints.Count - 1 ? true : false;

        _PrevButton.Visible = CurrentIndex > 0;

        // The position is 1-based, for example index 1 of 5 checkpoints reads as 2 and 5.
        TitleBar.Text = StringTable.Lookup(177305) + (CurrentIndex + 1) + StringTable.Lookup(1870) + _Checkpoints.Count + StringTable.Lookup(36248);

        // Raised after every successful display, including the first one at show time.
        if (CheckPointDetailsRequested != null)
            CheckPointDetailsRequested(_Checkpoints[CurrentIndex]);
    }

    void CancelButton_Clicked(ControlBase sender, Point pt)
    {
        try
        {
            // The zoom is set only when it differs, so ShowZoomLevel runs only on a real change.
            // The catch ensures Close runs even if restoring the map throws.
            if (AppState.Map != null && !_MapCenter.IsNull)
            {
                AppState.Map.CenterLocation = _MapCenter;

                if (AppState.Map.ZoomLevel != _MapZoomLevel)
                {
                    AppState.Map.ZoomLevel = _MapZoomLevel;
                    AppState.Map.ShowZoomLevel();
                }
                AppState.MapEventRouter.MapControl.Visible = false;
                AppState.Map.SetMapChanged(StringTable.Lookup(177403));
                _MapCenter = Coordinate.Null;
            }
        }
        catch { }
        this.Close();
    }

    void NextButton_Clicked(ControlBase sender, Point pt)
    {
        // Stays on the last checkpoint; ShowAirspace still redraws it.
        CurrentIndex = CurrentIndex + 1;
        if (CurrentIndex > _Checkpoints.Count - 1)
            CurrentIndex = _Checkpoints.Count - 1;
        ShowAirspace();
    }

    void PrevButton_Clicked(ControlBase sender, Point pt)
    {
        CurrentIndex = CurrentIndex - 1;
        if (CurrentIndex < 0)
            CurrentIndex = 0;
        ShowAirspace();
    }

    void PrintButton_Clicked(ControlBase sender, Point pt)
    {
        if (_Printing)
        {
            if (FormBase.TopMostForm != null)
            {
                if (FormBase.TopMostForm is MessageBoxForm)
                    FormBase.TopMostForm.Close();
            }
            return;
        }

        // Nothing is shown unless there is a current checkpoint.
        var ckp = CurrentCheckPoint;
        if (ckp == null)
            return;
        StringBuilder sb = new StringBuilder(1000);
        if (ckp.Airspace != null && ckp.Airspace.MetaDatas.Count > 0)
        {
            // Sorts and filters the list in place before text is built; only the first entry is
            // appended with the true flag.
            lorriRo.Airspace.Processing.SortAndFilterAltitudes(ckp.Airspace.MetaDatas);

            lorriRo.Airspace.Processing.AppendText(ckp.Airspace.MetaDatas[0], sb, true);
            for (int i = 1; i < ckp.Airspace.MetaDatas.Count; i++)
                lorriRo.Airspace.Processing.AppendText(ckp.Airspace.MetaDatas[i], sb, false);

            // The finally block clears the flag and re-enables navigation even if the modal call
            // throws.
            try
            {
                _Printing = true;
                ShowContent(false);
                ContentCanvas.RequestRender(StringTable.Lookup(177349));

                lorriRo.iMessageBox.ShowModal(AppState.MainForm, sb.ToString(), StringTable.Lookup(35766), iMessageBox.Buttons.OK);
            }
            finally
            {
                _Printing = false;
                ShowContent(true);
            }
        }
        else
        {
            // Used when the checkpoint has no airspace or the airspace has no metadata.
            lorriRo.iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(177955), StringTable.Lookup(177981), iMessageBox.Buttons.OK);
        }

        // Raised after either message box closes, but not on a re-entrant click or when there is
        // no current checkpoint.
        if (CheckPointSelected != null)
            CheckPointSelected(_Checkpoints[CurrentIndex]);
    }
}
