/*
 * Builds the info overlays of a map layer and tracks what lies nearest to a click. An airspace
 * panel shows or cycles through groups of airspace metadata. A generic nearest-candidate record
 * holds one object and its pixel distance, and a holder keeps one such record per object kind. A
 * comparer orders traffic by pixel distance from the click point. The default view builds rows
 * from the owner's position, destination, route point and nearest navaid or fix, then adds four
 * buttons near the bottom. Clicking a link row moves the owner's position and rebuilds the panel
 * through RefreshPanel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using lorriRo.Data;
using lorriRo;

internal partial class AirportMapLayer : FormBase
{
    public partial class AirspaceInfoPanel : OverlayBase
    {
        /// <summary>
        /// Wraps the group at index RefreshCount in a one-element list and passes it with the
        /// owner's position and the platform mouse position. RefreshCount must be a valid index
        /// into MetaDataGroups.
        /// </summary>
        void ShowAirspaceDetailsAt(ControlBase sender, System.Drawing.Point location)
        {
            List<MetaDataResult> mdrList = Owner.MetaDataGroups[Owner.RefreshCount];
            List<List<MetaDataResult>> list = new List<List<MetaDataResult>>(1);
            list.Add(mdrList);
            lorriRo.Airspace.ShowAirspaceDetails(Owner.Position, lorriRo.Platform.Instance.MousePosition, list);
        }

        void CycleAirspaceList(ControlBase sender, System.Drawing.Point location)
        {
            // Advances the index and wraps to zero after the last group: with 3 groups, index 2
            // becomes 0. MetaDataGroups must not be empty, because a modulo by zero throws.
            Owner.RefreshCount = (Owner.RefreshCount + 1) % Owner.MetaDataGroups.Count;
            UpdateShapeInfo();
        }

        /// <summary>
        /// Returns without touching the builder when the list is empty. Otherwise it sorts and
        /// filters the caller's list, then appends every remaining entry in order.
        /// </summary>
        void AppendAirspaceText(System.Text.StringBuilder text, List<MetaDataResult> results)
        {
            if (results.Count == 0)
            {
                return;
            }
            // Runs before the list is indexed, so results[0] is whatever entry comes first after
            // sorting and filtering.
            lorriRo.Airspace.Processing.SortAndFilterAltitudes(results);

            // Only the first entry is passed true. Every later entry in the loop below is passed
            // false.
            lorriRo.Airspace.Processing.AppendText(results[0], text, true);

            for (int i = 1; i < results.Count; i++)
            {
                lorriRo.Airspace.Processing.AppendText(results[i], text, false);
            }
        }

        /// <summary>
        /// A shared brush built once from two shades of red and reused by every panel.
        /// </summary>
        public static ThemeBrush AirspaceGradient = ThemeBrush.GetOrCreateFromIColor(new lorriRo.iColor(System.Drawing.Color.FromArgb(230, 0, 0), System.Drawing.Color.FromArgb(173, 0, 0)));
        private static BitmapFont AirspaceStyle = FontScaling.Font14Regular;
    }

    /// <summary>
    /// Holds one object of a given kind together with its distance in pixels from a point. Set
    /// overwrites both fields without comparing, so any nearest-wins rule belongs to the caller.
    /// </summary>
    public class NearestCandidate<T0>
    {
        public T0 Item;
        public lorriRo.PixelCount PixelDistance;

        /// <summary>
        /// Converts pixels to feet by multiplying by AirportMapLayer.ScaleDistance.Feet. For
        /// example, 10 pixels at a Feet value of 50 gives 500 feet.
        /// </summary>
        public lorriRo.Distance DistanceFromPixels
        {
            get { return lorriRo.Distance.FromFeet(this.PixelDistance.Value * AirportMapLayer.ScaleDistance.Feet); }
        }

        /// <summary>
        /// Starts true, and nothing in this class changes it.
        /// </summary>
        public bool IsValid = true;

        /// <summary>
        /// Starts the distance at the largest pixel count, so an unset candidate reads as the
        /// farthest one. Item keeps its default value.
        /// </summary>
        public NearestCandidate()
        {
            this.PixelDistance = lorriRo.PixelCount.MaxValue;
        }

        public override string ToString()
        {
            // Calls GetType on Item, so Item must be set before this is called.
            return this.Item.GetType().Name + StringTable.Lookup(44544) + this.PixelDistance.Value + StringTable.Lookup(93144);
        }

        /// <summary>
        /// The comparison is inclusive: a stored distance of 12 is within 12.
        /// </summary>
        public bool IsWithin(lorriRo.PixelCount npx)
        {
            return this.PixelDistance.Value <= npx.Value;
        }

        public void Set(T0 nObj, lorriRo.PixelCount npx)
        {
            this.Item = nObj;
            this.PixelDistance = npx;
        }
    }

    /// <summary>
    /// Keeps one candidate per object kind, and each candidate starts at the maximum pixel
    /// distance.
    /// </summary>
    public class ClickHandler
    {
        public NearestCandidate<lorriRo.Airport.Header> NearestAirport = new NearestCandidate<lorriRo.Airport.Header>();
        public NearestCandidate<lorriRo.Coordinate> NearestPoint = new NearestCandidate<lorriRo.Coordinate>();
        public NearestCandidate<List<lorriRo.Data.MetaDataResult>> NearestMetaData = new NearestCandidate<List<lorriRo.Data.MetaDataResult>>();
        public NearestCandidate<lorriRo.MapLayers.Marker> NearestMarker = new NearestCandidate<lorriRo.MapLayers.Marker>();
        public NearestCandidate<lorriRo.Data.CustomLocation> NearestCustomLocation = new NearestCandidate<lorriRo.Data.CustomLocation>();
        public NearestCandidate<lorriRo.Waypoint> NearestWaypoint = new NearestCandidate<lorriRo.Waypoint>();
        public NearestCandidate<lorriRo.Adsb.Messages.TrafficReport> NearestTraffic = new NearestCandidate<lorriRo.Adsb.Messages.TrafficReport>();
        public NearestCandidate<lorriRo.NavDB.NavaidInfo> NearestNavaid = new NearestCandidate<lorriRo.NavDB.NavaidInfo>();
        public NearestCandidate<lorriRo.NavDB.FixInfo> NearestFix = new NearestCandidate<lorriRo.NavDB.FixInfo>();
    }

    private class TrafficReportComparer : System.Collections.Generic.IComparer<lorriRo.Adsb.Messages.TrafficReport>
    {
        /// <summary>
        /// Orders reports by ascending pixel distance from the click point, so sorting puts the
        /// closest traffic first.
        /// </summary>
        public int Compare(lorriRo.Adsb.Messages.TrafficReport x, lorriRo.Adsb.Messages.TrafficReport y)
        {
            return x.PixelsFromClickPoint.CompareTo(y.PixelsFromClickPoint);
        }
        public static TrafficReportComparer Instance = new TrafficReportComparer();
    }

    public partial class DefaultView : OverlayBase
    {
        /// <summary>
        /// Passed to the base constructor of every DefaultView.
        /// </summary>
        public static ThemeBrush GreenBrush;
        LabelLayer TitleLabel;
        LabelLayer PrimaryLabel;
        LabelLayer SecondaryLabel;
        /// <summary>
        /// Only the bearing and geohash updaters write text into the labels in this group after
        /// they are built.
        /// </summary>
        ShadedPaintLayer InfoGroup;
        LabelLayer GridLabel;
        LabelLayer PhraseLabel;

        static ThemeBrush GreenDimBrush;
        static ThemeBrush HighlightStyle;

        bool locationPinned;
        /// <summary>
        /// Static, so it holds the last encoding made by any instance of the view.
        /// </summary>
        public static lorriRo.Utilities.GeohashPhraseEncoder.GeohashPhraseInfo LastGeohash;

        /// <summary>
        /// Scale limits walked in order by UpdateGeohash. Each limit the map scale exceeds lowers
        /// the precision by two.
        /// </summary>
        static int[] RangeThresholds;

        /// <summary>
        /// Set each time UpdateBearingText runs.
        /// </summary>
        lorriRo.Angle? Bearing = null;
        bool isRouteEmpty;

        public static OverlayBase Create(AirportMapLayer owner)
        {
            return new DefaultView(owner);
        }

        public lorriRo.NavDB.NavaidInfo SelectedNavaid
        {
            get
            {
                return Owner.Navaid;
            }
        }

        public lorriRo.NavDB.FixInfo SelectedFix
        {
            get
            {
                return Owner.Fix;
            }
        }

        /// <summary>
        /// Pins the panel and makes the destination the target when the owner already sits exactly
        /// on the destination's location.
        /// </summary>
        DefaultView(AirportMapLayer owner)
            : base(owner, GreenBrush)
        {
            if (Owner.Destination != null)
            {
                if (Owner.Position == Owner.Destination.Location)
                {
                    Owner.Target = Owner.Destination;
                    this.IsLocationPinned = true;
                }
            }
        }

        lorriRo.Waypoint SelectedWaypoint
        {
            get
            {
                return Owner.RoutePoint;
            }
        }

        bool IsAirspaceSelected
        {
            get
            {
                return AirportMapLayer.ShowRouteLine;
            }
        }

        public bool IsLocationPinned
        {
            get { return this.locationPinned; }
            private set { this.locationPinned = value; }
        }

        /// <summary>
        /// Narrows LabelWidth for the build. The finally block restores MaxRowHeight even if
        /// building throws, although the pinned branch also resets it part way through.
        /// </summary>
        protected override void BuildContent()
        {
            try
            {
                LabelWidth = MaxRowHeight - 10;
                BuildContent2();
            }
            finally
            {
                LabelWidth = OverlayBase.MaxRowHeight;
            }
        }

        void BuildContent2()
        {
            // The vertical position of the next row. It is passed by ref to each Add call and
            // later reset to hh for the buttons.
            int wd = 1;
            lorriRo.Waypoint ftWaypoint = Owner.RoutePoint;
            bool bSelected = ftWaypoint != null;
            if (bSelected)
            {
                // Makes the clicked route point the selected waypoint of the active flight plan's
                // route.
                AppState.ActiveFlightPlan.Route.SelectedWaypoint = Owner.RoutePoint;
            }
            AlertBrush = (bSelected ? HighlightStyle : GreenDimBrush);
            MinLineHeight = OverlayBase.MinRowHeight - 2;
            // Reserves two button rows plus 6 pixels at the bottom. For example, an owner height
            // of 400, cell height of 40 and gap of 4 give 400 - 88 - 6 = 306.
            int hh = base.OwnerHeight - (2 * (CellHeight + RowGap)) - 6;
            // The pinned branch shows the destination's name with its icon drawn beside it, then
            // its type, group and description.
            if (IsLocationPinned)
            {
                LabelWidth = MaxRowHeight - 16;
                lorriRo.Data.CustomLocation destination = Owner.Destination;
                TitleLabel = AddColoredRow(destination.Name, AlertBrush, HeaderStyle.TextColor, ValueStyle.Theme, ref wd);
                TitleLabel.Text_Antialiased = true;
                TitleLabel.DrawImage = new Action<ControlBase, Graphics, Bitmap, System.Drawing.Point>(DrawLocationImage);
                // The title row must be at least as tall as the icon plus 4 pixels, so a 24-pixel
                // icon gives 28. The same value becomes the text padding, which pushes the text to
                // the right of the icon.
                int minHheight = destination.IconType.Icon.Bitmap.Height + 4;
                if (TitleLabel.Height < minHheight)
                {
                    TitleLabel.Height = minHheight;
                }
                wd = TitleLabel.Bottom;
                TitleLabel.TextPadding = minHheight;
                TitleLabel.Text_Antialiased = false;
                TitleLabel.Text_Shadow = lorriRo.iColors.Black;
                AddSection(StringTable.Lookup(60998), destination.IconType.DisplayName, ref wd);
                // The group row appears only when the description is missing or shorter than 40
                // characters, and the group name differs from one table string.
                if ((destination.Description == null) || (destination.Description.Length < 40))
                {
                    if (destination.GroupName != StringTable.Lookup(61993))
                        AddSection(StringTable.Lookup(93150), destination.GroupName, ref wd);
                }
                AddWrappedBlock(StringTable.Lookup(92706), destination.Description, ref wd, 999, MinLineHeight);
                LabelWidth = MaxRowHeight;
            }
            else
            {
                // The unpinned branch titles the panel with the position in degrees, minutes and
                // seconds.
                TitleLabel = AddColoredRow((Owner.Position).ToDmsString(), AlertBrush, HeaderStyle.TextColor, ValueStyle.Theme, ref wd);
                TitleLabel.Text_Antialiased = true;
                TitleLabel.Text_Shadow = lorriRo.iColors.Black;
                if (bSelected)
                {
                    string s = ftWaypoint.ObjectShortName;
                    // For a navaid waypoint, the frequency is appended only when a navaid with the
                    // same id lies within 3000 feet of the waypoint. A match 3000 feet or more
                    // away adds nothing.
                    if (ftWaypoint.Type == lorriRo.Waypoint.WaypointType.Navaid)
                    {
                        lorriRo.NavDB.NavaidInfo ni = lorriRo.NavDB.Find.NavaidById(ftWaypoint.ObjectShortName);
                        if (ni != null)
                        {
                            lorriRo.Distance disttonavaid = lorriRo.Utilities.Geo.FindDistance(ni.Location, ftWaypoint.Location, false);
                            if (disttonavaid.Feet < 3000)
                            {
                                if (!string.IsNullOrEmpty(ni.Frequency))
                                {
                                    s = s + StringTable.Lookup(92711) + ni.Frequency + StringTable.Lookup(36853);
                                }
                            }
                        }
                    }

                    AddSection(StringTable.Lookup(92718), s, ref wd);
                }
                // Shows the terrain elevation at the selected position.
                lorriRo.Altitude a = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, Owner.Position);
                AddSection(StringTable.Lookup(92179), a.DisplayString(10), ref wd);
                // In phrase mode, the bearing, grid and phrase rows replace the secondary row and
                // the navaid and fix rows.
                if (AppState.AppSettings.GeoHashPhrasesOn)
                {
                    PrimaryLabel = this.AddSection(StringTable.Lookup(92724), "", ref wd);
                    GridLabel = this.AddSection(StringTable.Lookup(92730), "", ref wd);
                    PhraseLabel = base.AddWrappedBlock("", "", ref wd, 70, 70);
                    // Moves the phrase block to the left edge and keeps its right edge in place.
                    // For example, Left 80 and Width 200 become Left 0 and Width 280.
                    PhraseLabel.Width += PhraseLabel.Left;
                    PhraseLabel.Left = 0;
                    // Both updaters write into the labels created just above, so they must run
                    // after those labels exist.
                    UpdateBearingText();
                    UpdateGeohash();
                }
                else
                {
                    PrimaryLabel = AddSection(StringTable.Lookup(92724), "", ref wd);
                    SecondaryLabel = AddSection(StringTable.Lookup(92673), "", ref wd);
                    UpdateBearingText();

                    var naids = Owner.Callback.NearestNavaid;
                    var fixes = Owner.Callback.NearestFix;
                    var lastnavaid = this.SelectedNavaid;
                    var lastfix = this.SelectedFix;

                    // The choice between navaid and fix comes from the click candidates. A navaid
                    // wins when it exists, its location is valid, and no fix is strictly closer,
                    // so a tie at 10 pixels each picks the navaid. A fix needs to be strictly
                    // closer, or there must be no navaid candidate. The rows below show the
                    // owner's Navaid and Fix, not these candidates.
                    bool isNavaid = (naids.Item != null) && (naids.Item.Location.IsValid) && (!((fixes.Item != null) && ((naids.PixelDistance.Value > fixes.PixelDistance.Value))));
                    bool isFix = (isNavaid == false) && (fixes.Item != null) && ((naids.Item == null) || (fixes.PixelDistance.Value < naids.PixelDistance.Value));
                    bool done = false;
                    // A route point on a path shows the path's short name instead. It is labelled
                    // by the procedure's plate type: approach, departure or other, or a default
                    // label when there is no procedure owner.
                    if (bSelected && (ftWaypoint.PathOwner != null))
                    {
                        string effWayType = StringTable.Lookup(92678);
                        if (ftWaypoint.ProcedureOwner != null)
                            effWayType = ((ftWaypoint.ProcedureOwner.PlateType == lorriRo.Charts.Type.Approach) ? StringTable.Lookup(92690) : ((ftWaypoint.ProcedureOwner.PlateType == lorriRo.Charts.Type.Departure) ? StringTable.Lookup(92684) : StringTable.Lookup(44239)));
                        AddSection(effWayType, ftWaypoint.PathOwner.ShortName, ref wd);
                    }
                    else
                    {
                        // A selected fix waypoint overrides the candidates. Its fix is shown, the
                        // fix branch is forced, and done makes sure the fix is highlighted even
                        // when the position is not on it. The destination row is then skipped.
                        lorriRo.Waypoint.WaypointTypeInfo.FixWaypointInfo ftWptInfo = bSelected ? ftWaypoint.TypeInfo as lorriRo.Waypoint.WaypointTypeInfo.FixWaypointInfo : null;
                        if (ftWptInfo != null)
                        {
                            lastfix = ftWptInfo.Fix;
                            isNavaid = false;
                            isFix = true;
                            done = true;
                        }
                        else if (Owner.Destination != null)
                        {
                            // When a navaid or fix row follows, the destination shows only its
                            // name with the standard height limit. Otherwise it shows its full
                            // display text with a 999 limit.
                            bool isLand = isNavaid || isFix;
                            var mnmhgt = (isLand == false) ? 999 : MinLineHeight;
                            string txt = isLand ? Owner.Destination.Name : Owner.Destination.GetDisplayText();
                            var row = AddWrappedBlock(StringTable.Lookup(92696), txt, ref wd, mnmhgt, MinLineHeight);
                            if (row != null)
                            {
                                row.Tag = Owner.Destination;
                                row.Text_Color = lorriRo.iColors.UI.TextLink_Dark;
                                row.IsActive = true;
                                row.Click += new System.Action<ControlBase, System.Drawing.Point>(OnLocationClicked);
                                row.zxd = FontScaling.Font14BoldUnderline;
                            }
                        }
                        if (isNavaid)
                        {
                            // A type code that starts with one table prefix is shortened to that
                            // prefix. The row becomes a link only when the position is not already
                            // at the navaid.
                            string freq = string.IsNullOrEmpty(lastnavaid.Frequency) ? StringTable.Lookup(44962) : (StringTable.Lookup(92711) + lastnavaid.Frequency + StringTable.Lookup(92700));
                            string typeCode = lastnavaid.TypeCodeStr;
                            if (typeCode.StartsWith(StringTable.Lookup(92769)))
                                typeCode = StringTable.Lookup(92769);
                            var row = AddSection(typeCode, lastnavaid.FacilityId + freq + lastnavaid.Name, ref wd);
                            if (row != null)
                            {
                                if (Owner.Position != lastnavaid.Location)
                                {
                                    row.Tag = lastnavaid;
                                    row.Text_Color = lorriRo.iColors.UI.TextLink_Dark;
                                    row.IsActive = true;
                                    row.Click += new System.Action<ControlBase, System.Drawing.Point>(OnNavaidClicked);
                                    row.zxd = FontScaling.Font14BoldUnderline;
                                }
                            }
                        }
                        else if (isFix)
                        {
                            // The fix is highlighted when the position is on it or when a fix
                            // waypoint forced it. A selected waypoint with a procedure owner
                            // clears the highlight.
                            var onFix = Owner.Position == lastfix.Location;
                            lorriRo.NavDB.NavaidLayer.HighlightedFix = (onFix || done) ? lastfix : null;
                            if (SelectedWaypoint != null && SelectedWaypoint.ProcedureOwner != null)
                                lorriRo.NavDB.NavaidLayer.HighlightedFix = null;
                            var row = this.AddSection(StringTable.Lookup(50241), lastfix.FixName, ref wd);
                            if (row != null)
                            {
                                if (onFix == false) {
                                    row.Tag = lastfix;
                                    row.Text_Color = lorriRo.iColors.UI.TextLink_Dark;
                                    row.IsActive = true;
                                    // Fix rows share the navaid click handler, which tells the two
                                    // kinds apart by the row's Tag type.
                                    row.Click += new System.Action<ControlBase, System.Drawing.Point>(OnNavaidClicked);
                                    row.zxd = FontScaling.Font14BoldUnderline;
                                }
                            }
                        }
                    }
                }
            }

            // Two button columns with 16 pixels of total margin. For example, an inner width of
            // 300 gives cells of 142.
            CellWidth = (base.InnerWidth - 16) / 2;
            int col = 0;
            wd = hh;
            isRouteEmpty = (AppState.ActiveFlightPlan == null) || (AppState.ActiveFlightPlan.Route == null) || (AppState.ActiveFlightPlan.Route.Count == 0);

            PushButton planButton = AddButton(StringTable.Lookup(92601), ref col, ref wd, new System.Action<ControlBase, System.Drawing.Point>(OnFlightPlanRequested), true, 2);

            // The marker label depends on whether the position is at the destination. An active
            // location editor swaps the label only when the panel is not pinned. When pinned, the
            // panel is treated as not editing.
            bool atDestination = (Owner.Destination != null) && (Owner.Position == Owner.Destination.Location);
            string str = atDestination ? StringTable.Lookup(92793) : StringTable.Lookup(92773);
            bool editing = LocationEditor.ActiveEditor != null;
            if (editing)
            {
                if (this.IsLocationPinned)
                    editing = false;
                else
                    str = StringTable.Lookup(92750);
            }
            PushButton markerButton = AddButton(str, ref col, ref wd, new System.Action<ControlBase, System.Drawing.Point>(ToggleMarker), true, 2);
            markerButton.Highlighted = editing || atDestination;

            PushButton searchButton = AddButton(StringTable.Lookup(92834), ref col, ref wd, new System.Action<ControlBase, System.Drawing.Point>(SearchNearbyFromMenu), true, 2);
            // The search button is highlighted whenever the marker button's editing state is off.
            searchButton.Highlighted = !editing;

            string pointText = this.IsLocationPinned ? StringTable.Lookup(92851) : StringTable.Lookup(92608);
            PushButton pointButton = AddButton(pointText, ref col, ref wd, new System.Action<ControlBase, System.Drawing.Point>(ShowPointMenu), true, 2);
            if (this.IsLocationPinned)
            {
                pointButton.Highlighted = true;
            }

            // Gives all four buttons one shared font size.
            ControlBase.EqualizeFontSizes(new ControlBase[] { planButton, markerButton, searchButton, pointButton });
        }

        void UpdateGeohash()
        {
            // Precision starts at 9 and drops by 2 for each threshold the scale exceeds, stopping
            // at the first threshold the scale does not exceed. With thresholds 10 and 50, a scale
            // of 30 gives 7 and a scale of 100 gives 5. RangeThresholds, GridLabel and PhraseLabel
            // must be set before this runs.
            int precision = 9;
            int scale = lorriRo.AviationMap.Instance.Scale;
            for (int index = 0; index < RangeThresholds.Length; index++)
            {
                if (scale <= RangeThresholds[index])
                {
                    break;
                }
                precision -= 2;
            }

            lorriRo.Utilities.GeohashPhraseEncoder.GeohashPhraseInfo gbPhraseInfo = lorriRo.Utilities.GeohashPhraseEncoder.Encode(Owner.Position, precision);
            LastGeohash = gbPhraseInfo;
            // The cell size is the distance from the bottom-left to the top-left corner, which is
            // the cell's height. It is shown after the code.
            lorriRo.Distance cellSize = lorriRo.Utilities.Geo.FindDistance(gbPhraseInfo.BottomLeft, gbPhraseInfo.TopLeft, false);
            GridLabel.Text = gbPhraseInfo.GeohashCode + StringTable.Lookup(48355) + cellSize.ToString() + StringTable.Lookup(36853);
            PhraseLabel.Text = gbPhraseInfo.GeohashPhrase;
        }

        void DrawLocationImage(ControlBase control, Graphics graphics, Bitmap bitmap, System.Drawing.Point offset)
        {
            var bc = Owner.Destination.IconType.Icon.Bitmap.Bitmap;
            // Draws the icon at its own size, 3 pixels right and 4 down from the control's corner.
            // This matches the 4 pixels added to the title row's minimum height.
            System.Drawing.Rectangle dest = new System.Drawing.Rectangle(control.Left + 3, control.Top + 4, bc.Width, bc.Height);
            graphics.DrawImage(bc, dest);
        }

        public override void OnClosed()
        {
            base.OnClosed();
            // Refreshes bearing and geohash after closing, so the labels match the latest
            // position. UpdateGeohash needs GridLabel and PhraseLabel, which exist only when
            // phrases were on at build time and the panel was not pinned.
            this.UpdateBearingText();
            if (AppState.AppSettings.GeoHashPhrasesOn && GridLabel != null && PhraseLabel != null)
            {
                this.UpdateGeohash();
            }

            Owner.ContentCanvas.RequestRender(StringTable.Lookup(92860));
        }

        void OnLocationClicked(ControlBase sender, System.Drawing.Point point)
        {
            // Does nothing without a destination. Otherwise it pins the panel, targets the
            // destination, recenters the map and rebuilds. Because the position then equals the
            // destination, the rebuild takes the pinned branch.
            lorriRo.Data.CustomLocation cl = Owner.Destination;
            if (cl == null)
            {
                return;
            }
            if (!this.IsLocationPinned)
            {
                this.IsLocationPinned = true;
            }
            AirportMapLayer kmm = Owner;
            lorriRo.Data.CustomLocation location = Owner.Destination;
            kmm.Target = location;
            lorriRo.Coordinate position = Owner.Destination.Location;
            lorriRo.AviationMap.Instance.SetModifiedCenterLocation(position);
            Owner.Position = position;
            this.RefreshPanel();
        }

        void OnNavaidClicked(ControlBase sender, System.Drawing.Point location)
        {
            // Recenters through the CenterLocation setter and moves the owner's position. If the
            // owner's selected item is unchanged, the rebuilt row is no longer a link, because the
            // position now equals its location.
            bool isNavaid = sender.Tag is lorriRo.NavDB.NavaidInfo;
            // The clicked row's attached object decides between navaid and fix, and the coordinate
            // is read from that object.
            lorriRo.Coordinate coordinate = isNavaid ? ((lorriRo.NavDB.NavaidInfo)sender.Tag).Location : ((lorriRo.NavDB.FixInfo)sender.Tag).Location;
            lorriRo.AviationMap.Instance.CenterLocation = coordinate;
            Owner.Position = coordinate;

            if (!isNavaid)
            {
                // Only a clicked fix is highlighted.
                lorriRo.NavDB.NavaidLayer.HighlightedFix = (lorriRo.NavDB.FixInfo)sender.Tag;
            }
            this.RefreshPanel();
        }

        void RefreshPanel()
        {
            // Clears the children and the element list before rebuilding, so rows from the
            // previous build are not kept alongside the new ones.
            activePanel.ClearChildren();
            this.Elements.Clear();
            this.BuildContent();
            // Fonts are equalized across all elements only when the build produced any.
            if (this.Elements.Count > 0)
            {
                ControlBase.EqualizeFontSizes(this.Elements.ToArray());
            }
        }

        void UpdateBearingText()
        {
            string distanceText = null;
            string unitText = null;
            // Distance and bearing run from the aircraft's location to the selected position. The
            // stored bearing is reused through the Bearing field.
            lorriRo.DistanceBearing distanceBearing = new lorriRo.DistanceBearing(AppState.AircraftStatus.Location, Owner.Position);
            Bearing = distanceBearing.Bearing;
            lorriRo.Distance distance = distanceBearing.Distance;
            distance.GetText(out distanceText, out unitText, true, false);
            bool magneticBearings = lorriRo.DistanceBearing.MagneticBearings;
            // The direction suffix depends on whether magnetic bearings are on.
            string direction = lorriRo.Utilities.Geo.NiceDirection(distanceBearing.Bearing, AppState.AircraftStatus.Location, magneticBearings) + (magneticBearings ? StringTable.Lookup(92818) : StringTable.Lookup(92812));
            if (AppState.AppSettings.GeoHashPhrasesOn)
            {
                // Each label is null-checked because the pinned build creates neither PrimaryLabel
                // nor SecondaryLabel.
                if (PrimaryLabel != null)
                {
                    // Phrase mode has no secondary row, so distance, unit and direction share the
                    // primary label.
                    PrimaryLabel.Text = distanceText + StringTable.Lookup(47022) + unitText + StringTable.Lookup(47853) + direction;
                }
            }
            else
            {
                if (PrimaryLabel != null)
                {
                    PrimaryLabel.Text = distanceText + StringTable.Lookup(47022) + unitText;
                }
                if (SecondaryLabel != null)
                {
                    SecondaryLabel.Text = direction;
                }
            }
        }
    }
}
