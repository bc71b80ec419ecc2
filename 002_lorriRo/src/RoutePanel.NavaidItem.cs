/*
 * Builds the rows of a route list: NavaidItem shows one waypoint of a route or procedure, and
 * RouteInfoPanel shows the leg from a waypoint to the next one that counts. NavaidItem does all
 * its layout in its constructor. It stacks header, name, warning and altitude labels from the
 * running top value, then sizes itself to the lowest label. It shares two static fields,
 * LastRoutePath and CurrentAltitude, between items built in sequence, so the order of construction
 * matters. Clicks either center the map, open an airport's plates on the next tick, collapse the
 * expanded path or start a direct-to. RouteInfoPanel sums leg distance, time and fuel into a
 * course row, a leg row and a since-fuel-stop row.
 */
using System;
using System.Drawing;
using lorriRo;

internal partial class RoutePanel : FormBase
{
    // @WayDisplay - Display of an individual procedure element.
    public partial class NavaidItem : ControlBase
    {
        static NavaidItem ()
        {
            // The background brush is built from a pair of colors, a pale yellow and a dark brown,
            // through the theme cache.
            BackgroundBrush = ThemeBrush.GetOrCreateFromIColor(new lorriRo.iColor(lorriRo.iColors.Yellow_VeryPale, System.Drawing.Color.FromArgb(32, 20, 0)));
            ActiveIcon = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(50966), lorriRo.Constants.ImagesDir + StringTable.Lookup(132894));
            CollapseIcon = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(54857), lorriRo.Constants.ImagesDir + StringTable.Lookup(132880));
            // These static values are shared by every item. The constructor resets CurrentAltitude
            // whenever it sees a different route path from the one before.
            LastRoutePath = null;
            CurrentAltitude = lorriRo.Altitude.Null;
            ColumnOffset = 53;
            LinkFont = FontScaling.Font14Underline;
            HoverFill = FontScaling.Font13BoldUnderline;
            DescriptionFont = FontScaling.Font14Regular;
            DisabledFill = FontScaling.Font14Bold;
            // Compact layout swaps in 13-point variants for three of the four fonts. HoverFill
            // keeps its 13-point bold underline in both layouts.
            if (lorriRo.Constants.IsCompactLayout)
            {
                LinkFont = FontScaling.Font13Underline;
                DescriptionFont = FontScaling.Font13Regular;
                DisabledFill = FontScaling.Font13Bold;
            }
        }

        protected NavaidItem (lorriRo.Waypoint pWaypoint, FieldNotifier pParent, int pIndex)
        {
            // @WayDisplay.Constructor
            LoadImages();
            Index = pIndex;
            Waypoint = pWaypoint;
            Procedure = pWaypoint.ProcedureOwner;
            RoutePath = pWaypoint.PathOwner;
            Airway = pWaypoint.AirwayOwner;
            lorriRo.ArincDB.ProcedureElement element = Waypoint.ProcedureElement;
            // Moving to a new route path clears the altitude carried over from items built
            // earlier.
            if (RoutePath != LastRoutePath)
            {
                LastRoutePath = RoutePath;
                CurrentAltitude = lorriRo.Altitude.Null;
            }
            IsPrimary = pIndex == 0;
            Parent = pParent;
            string altitudeText = BuildAltitudeText();
            int indent = 7; // Horizontal indent
            int itemHeight = GetDefaultCount();
            // Primary items reserve room for the plate header. With width 400 and an altitude
            // note, the height is the default count plus 64; without a note it is the default
            // count plus 40.
            if (IsPrimary) itemHeight += (altitudeText != null)?64:40;
            int width = RoutePanel.detailWidth;
            int nameHeight = IsPrimary ? 40 : 30;
            int top = 4;
            Initialize(null, null, new Rectangle(1, 1, width, itemHeight), null, null);
            // With width 400 this gives labelWidth 343, and nameWidth below becomes 286.
            int labelWidth = width - 57;
            // Each instance overwrites the shared static offset of 53 with its base image width
            // plus one.
            ColumnOffset = BaseImage.Width + 1;
            bool hasProcedure = Procedure != null;
            if (IsPrimary)
            {
                // Only the first item of a path (index 0) gets a header. With a procedure it links
                // to the approach plate; otherwise it links to the airway.
                PlateHeaderLabel = AddControl(new LabelLayer(StringTable.Lookup(132575), new Rectangle(indent + ColumnOffset, top, labelWidth, 26), 0, DisabledFill, null, Text_Color));
                if (hasProcedure)
                    MidLabel = AddControl(new LabelLayer(StringTable.Lookup(132134), new Rectangle(indent + ColumnOffset, PlateHeaderLabel.Bottom + 2, labelWidth, 40), 0, null, null, lorriRo.iColors.UI.TextLink_Dark));
                if (hasProcedure)
                {
                    var plate = Procedure.Plate;
                    lorriRo.Airport.Header plateAirport = plate.Airport;
                    string icaoCode = plateAirport.MoreInfo.ICAO_Code;
                    // The header text joins the airport's ICAO code, a separator and the
                    // procedure's plate type. The second label shows the plate's readable name.
                    RoutePanel.ChartImageFactory.ConfigureLabel(this, PlateHeaderLabel, plate, icaoCode + StringTable.Lookup(132150) + Procedure.PlateType, labelWidth, false, OnPlateClicked);
                    RoutePanel.ChartImageFactory.ConfigureLabel(this, MidLabel, plate, plate.NiceName, labelWidth, true, OnPlateClicked);
                    MidLabel.ifu = false;
                    top = MidLabel.Bottom + 5;
                }
                else
                {
                    RoutePanel.ChartImageFactory.ConfigureLabel(this, PlateHeaderLabel, Airway, StringTable.Lookup(132141) + (string)Airway.ID, labelWidth, false, OnPlateClicked);
                    top = PlateHeaderLabel.Bottom + 5;
                }
            }
            // Route Name
            int nameWidth = labelWidth - 57;
            // The waypoint name label. It gets its real text further down, after all suffixes are
            // applied, and is then grown to fit.
            put = AddControl(new LabelLayer(StringTable.Lookup(132134), new Rectangle(indent + ColumnOffset + 7, top, nameWidth, nameHeight), 0, DescriptionFont, null, Text_Color));
            put.Text_FontSize = 0.93f;
            put.ifu = false;
            top = put.Bottom + 2;
            ControlBase lowest = put;
            if (Waypoint.HasDynamicLocation)
            {
                // A red warning line shown just under the name for waypoints with a dynamic
                // location. It is pulled up 5 pixels to sit close to the name.
                ExtraLabel = AddControl(new LabelLayer(StringTable.Lookup(132259), new Rectangle(indent + ColumnOffset + 7, top - 5, nameWidth, 30), 0, FontScaling.Font12Regular, null, lorriRo.iColors.Red_Dark));
                top = ExtraLabel.Bottom;
                lowest = ExtraLabel;
            }
            if (altitudeText != null)
            {
                // On primary items the altitude note is pulled up 8 pixels to tighten the stacked
                // layout.
                if (IsPrimary)
                    top -= 8;
                // The note is narrower when the warning label is present: nameWidth minus 64
                // instead of minus 20.
                int noteWidth = (ExtraLabel != null) ? (nameWidth - 64) : (nameWidth - 20);
                NoteLabel = AddControl(new LabelLayer(altitudeText, new Rectangle(indent + ColumnOffset + 27, top, noteWidth, 30), 0, FontScaling.Font13Regular, null, lorriRo.iColors.UI.LabelText));
                NoteLabel.Text_FontSize = 0.93f;
                NoteLabel.ifu = false;
                top = NoteLabel.Bottom;
                lowest = NoteLabel;
            }

            CreateIcon(8);
            if (IsPrimary)
            {
                // The collapse button exists only on primary items, in the top-right corner. The
                // details button below is always placed one collapse-icon height plus 12 pixels
                // down, even when there is no collapse button.
                CollapseButton = AddControl(new PushButton(StringTable.Lookup(132229), new Rectangle(Width - ActiveIcon.Width - 9, 4, ActiveIcon.Width + 4, ActiveIcon.Height + 4), null));
                CollapseButton.Image = CollapseIcon;
                CollapseButton.Click += OnCollapseClicked;
                CollapseButton.Highlighted = true;
            }
            DetailsButton = AddControl(new PushButton(StringTable.Lookup(132238), new Rectangle(Width - ActiveIcon.Width - 9, CollapseIcon.Height + 12, ActiveIcon.Width + 4, ActiveIcon.Height + 4), null));
            DetailsButton.Image = ActiveIcon;
            DetailsButton.Click += OnDetailsClicked;
            ConfigureLink(put);
            string text = Waypoint.DisplayName;
            // A name that starts with this token has the token replaced by the procedure airport's
            // code, plus two further text substitutions. This happens only when the waypoint
            // belongs to a procedure.
            if (text.StartsWith(StringTable.Lookup(22470)))
            {
                if (Procedure != null)
                {
                    lorriRo.Airport.Header airport = Procedure.Airport.GetAssociatedAirport(true);
                    text = text.Replace(StringTable.Lookup(22470), airport.AirportCode.StringValue);
                    text = text.Replace(StringTable.Lookup(44544), StringTable.Lookup(45402)).Replace(StringTable.Lookup(36853), "");
                }
            }

            // Caps the name by an estimated character width of 10 pixels on high-density screens
            // and 9 otherwise. For example, a 270-pixel label allows 30 characters, so a
            // 35-character name is cut to 28 characters plus a suffix.
            int maxLength = (int)Math.Round((double)(put.Width / (FontScaling.isHighDensity ? 10f : 9f)));
            if (text.Length > maxLength)
                text = text.Substring(0, maxLength - 2) + StringTable.Lookup(43433);

            if (Waypoint.Type == lorriRo.Waypoint.WaypointType.Navaid)
            {
                var navaid = lorriRo.NavDB.Find.NavaidById(Waypoint.ObjectShortName);
                if (navaid != null)
                {
                    // The frequency is appended only when the navaid has one and lies close enough
                    // to the waypoint. The value from FindDistance_SquaredUnits must be under
                    // 999999, which keeps a same-named navaid elsewhere from supplying its
                    // frequency.
                    if (!string.IsNullOrEmpty(navaid.Frequency)
                                && lorriRo.Utilities.Geo.FindDistance_SquaredUnits(Waypoint.Location, navaid.Location) < 999999L)
                    {
                        text += StringTable.Lookup(132241) + navaid.Frequency + StringTable.Lookup(36853);
                    }
                }
            }
            // An item is current only while in flight and only when its waypoint is the flight
            // plan's current target.
            bool isCurrent = (Waypoint == AppState.ActiveFlightPlan.CurrentTargetWaypoint) && lorriRo.FlightPhaseManager.Instance.IsInFlight;
            if (isCurrent)
            {
                // A current waypoint's name is wrapped in the same marker string on both sides,
                // and its details button is highlighted.
                text = StringTable.Lookup(38036) + text + StringTable.Lookup(38036);
                DetailsButton.Highlighted = true;
            }

            lorriRo.Altitude altitude = lorriRo.Altitude.Null;
            // An explicitly set target altitude takes priority. Otherwise the rounded expected
            // altitude is used if it is valid, and if neither is valid no altitude is shown.
            if (Waypoint._TargetAltitudeSet.IsValid)
                altitude = Waypoint.TargetAltitude;
            else
            {
                var expected = Waypoint.RoundExpectedAltitude;
                if (expected.IsValid)
                    altitude = expected;
            }
            if (text.Contains(StringTable.Lookup(20895)))
            {
                // If the separator is missing, the text is left as it is.
                int cut = text.LastIndexOf(StringTable.Lookup(48355));
                if (cut >= 0)
                    text = text.Substring(0, cut);
            }
            if (altitude.IsValid)
            {
                text += StringTable.Lookup(48355) + altitude.DisplayString(0) + StringTable.Lookup(36853);
                // Remembers the last shown altitude in the shared static field for the items built
                // after this one.
                CurrentAltitude = altitude;
            }
            if (element != null)
            {
                // Final approach fixes get an extra marker appended after the altitude.
                if (element.IsFAF)
                    text += StringTable.Lookup(132101);
            }
            put.Text = text;
            System.Drawing.Size textSize = FontScaling.ScaleFont(put.zxd).MeasureWrapped(text, put.Width);
            // Grows the name label to fit the wrapped text. If the text measures 50 pixels high
            // and the label is 30, extra is 25: the label becomes 55 pixels high and the altitude
            // note moves down 25.
            int extra = textSize.Height + 5 - put.Height;
            if (extra > 0)
            {
                put.Height += extra;
                if (NoteLabel != null)
                    NoteLabel.Top += extra;
            }

            // With no current target waypoint, asks the flight info to update before the item is
            // finished.
            if (AppState.ActiveFlightPlan.CurrentTargetWaypoint == null)
                AppState.FlightInfo.EnsureUpdated();
            DetailsButton.Tag = Waypoint;

            if (isCurrent)
            {
                // Only the first current item built claims RoutePanel.ActiveLabel; later ones
                // leave it as it is.
                if (RoutePanel.ActiveLabel == null)
                    RoutePanel.ActiveLabel = this;

                put.Text_Color = RoutePanel.LayoutMetrics.TextHighlight;
                Background = RoutePanel.LayoutMetrics.BackgroundBrush;
            }
            else if (AppState.IsNightMode)
                Background = ColorPalette.GrayDarker;
            else
                Background = ColorPalette.GrayLighter2;
            // The item ends 6 pixels below its lowest label, but is never shorter than 60 pixels.
            int bottom = lowest.Bottom + 6;
            if (bottom < 60)
                bottom = 60;
            // The height is assigned only when it differs; otherwise ApplyHeight is called
            // directly instead.
            if (Height != bottom)
                Height = bottom;
            else
                ApplyHeight();
            if (isCurrent)
            {
                // A current item gets a 7-pixel filled stripe on its left edge and an outline
                // frame. The frame's Area is then reset one pixel larger than the rectangle it was
                // created with.
                this.AddControl(new OutlinedLayer(new Rectangle(Left + 1, 2, 7, Height - 2), RoutePanel.LayoutMetrics.FrameBrush));
                var outline = this.AddControl(new OutlinedLayer(new Rectangle(Left + 2, 2, Width - 5 - Left, Height - 5), null));
                outline.OutlinePen = RoutePanel.LayoutMetrics.FramePen;
                outline.Area = new Rectangle(Left + 1, 1, Width - 3 - Left, Height - 3);
            }
        }

        /// <summary>
        /// The chart comes from the sender's Tag. If the Tag is not a FileSet, null is passed to
        /// the chart menu.
        /// </summary>
        void OnPlateClicked (ControlBase sender, System.Drawing.Point point)
        {
            // @WayDisplay.ShowChart
            var chart = sender.Tag as lorriRo.Charts.FileSet;
            lorriRo.Charts.Menu.SelectChart(lorriRo.Coordinate.Null, lorriRo.Platform.Instance.MousePosition, chart);
        }

        /// <summary>
        /// Returns null when there is no path element, when its default altitude is not positive,
        /// or for runways, so no note label is created. Otherwise it picks a min-and-max, min-only,
        /// max-only or default-altitude wording.
        /// </summary>
        string BuildAltitudeText ()
        {
            string result = null;
            var pathElement = Waypoint.PathElement;
            if (pathElement == null || !pathElement._DefaultAltitude.IsPositive || pathElement.IsRunway)
                return result;
            if (pathElement.SpecifiesMinAltitude)
            {
                if (pathElement.SpecifiesMaxAltitude)
                    result = StringTable.Lookup(46906) + pathElement.GetMinimumAltitude() + StringTable.Lookup(46316) + pathElement.GetMaximumAltitude();
                else
                    result = StringTable.Lookup(132248) + pathElement.GetMinimumAltitude();
            }
            else if (pathElement.SpecifiesMaxAltitude)
            {
                // This branch builds the text from the maximum altitude, the only one specified.
                result = StringTable.Lookup(132322) + pathElement.GetMaximumAltitude();
            }
            else
            {
                // With neither limit specified, the note falls back to the element's default
                // altitude.
                result = StringTable.Lookup(132332) + pathElement._DefaultAltitude;
            }
            return result;
        }

        public delegate void ItemChangedHandler (lorriRo.Waypoint pWaypoint);
        public delegate void WaypointCallback (lorriRo.Waypoint pWaypoint);

        /// <summary>
        /// Turns the name label into a link, attaches it to the item's Parent rather than to the
        /// item itself, and routes its clicks to OnSelected.
        /// </summary>
        void ConfigureLink (LabelLayer label)
        {
            label.Parent = Parent;
            label.Theme = LinkFont;
            label.Text_Color = lorriRo.iColors.UI.TextLink;
            label.IsHighlighted = true;
            label.Click += OnSelected;
        }

        /// <summary>
        /// Any exception thrown by the callback is caught and logged here, so a failing callback
        /// does not escape the click handler.
        /// </summary>
        void InvokeCallback(ControlBase sender, System.Drawing.Point point)
        {
            try
            {
                Callback?.Invoke(Waypoint);
            }
            catch (Exception e)
            {
                Log.ErrorLimited(StringTable.Lookup(132345), e);
            }
        }

        /// <summary>
        /// Clicks in the leftmost 24 pixels of the name label invoke the callback. Other clicks
        /// either open the plates of the waypoint's airport or close the panel and frame the map on
        /// the waypoint.
        /// </summary>
        void OnSelected (ControlBase sender, System.Drawing.Point point)
        {
            // @WayDisplay.ClickToCenterMap
            if (sender == put && point.X < put.Left + 24)
            {
                InvokeCallback(ClickTarget, point);
                return;
            }
            if (Waypoint.HasAssociatedAirport)
            {
                // Opening is deferred to the next tick after the panel closes. PlateOpener holds
                // the owner and airport so that a parameterless method can be scheduled.
                var opener = new PlateOpener();
                opener.Owner = this;
                opener.AirportHeader = lorriRo.NavDB.Find.AirportByCode(Waypoint.ObjectCode);
                // An airport code that does not resolve to a valid header does nothing; in that
                // case the panel stays open.
                if (opener.AirportHeader.IsValid)
                {
                    if (RoutePanel.Instance != null)
                        RoutePanel.Instance.Close();
                    lorriRo.Platform.Instance.ExecuteOnNextTick(opener.Open);
                }
            }
            else
            {
                if (RoutePanel.Instance != null)
                    RoutePanel.Instance.Close();
                lorriRo.AviationMap.Instance.CropScreenToOwnshipAndPoint(Waypoint.Location, true, Waypoint);
            }
        }

        /// <summary>
        /// Closes the route panel, if one is open, before opening the airport with its plates.
        /// </summary>
        void ShowPlate (lorriRo.Airport.Header airport)
        {
            var panel = RoutePanel.Instance;
            if (panel != null)
                RoutePanel.Instance.Close();
            AppServices.AppSettings.OpenAirport(airport, true);
        }

        /// <summary>
        /// Clearing the expanded path collapses the procedure, and the panel is then rebuilt from
        /// the flight plan.
        /// </summary>
        private void OnCollapseClicked(ControlBase sender, System.Drawing.Point location)
        {
            AppState.ActiveFlightPlan.ExpandedPath = null;
            RoutePanel.Instance.RefreshAfterPlanChange(StringTable.Lookup(132926));
        }

        private void OnDetailsClicked(ControlBase sender, System.Drawing.Point location)
        {
            RoutePanel.Instance.ExecuteDirectTo(Waypoint);
        }

        /// <summary>
        /// Fills the item's area, inset by one pixel on each side and at the bottom, with its own
        /// background or else the panel's frame style. It then draws the border and calls the base
        /// drawing last so child layers appear on top.
        /// </summary>
        protected override void DrawBackground (Graphics a, Bitmap b, int c, int d)
        {
            var bounds = new System.Drawing.Rectangle(c + Area.Left + 1, d + Area.Top, Area.Width - 2, Area.Height - 1);
            if (Background != null)
                a.FillRectangle((SolidBrush)Background, bounds);
            else
                a.FillRectangle((SolidBrush)RoutePanel.FrameStyle, bounds);
            a.DrawRectangle(RoutePanel.Background, bounds);
            base.DrawBackground(a, b, c, d);
        }

        /// <summary>
        /// A small holder that lets ShowPlate be scheduled as a parameterless callback, with the
        /// owner and airport set before it runs.
        /// </summary>
        internal sealed class PlateOpener
        {
            public lorriRo.Airport.Header AirportHeader;
            public RoutePanel.NavaidItem Owner;

            internal void Open()
            {
                Owner.ShowPlate(AirportHeader);
            }
        }
    }

    // @FlightDisplay
    public partial class RouteInfoPanel : ControlBase
    {
        /// <summary>
        /// Three rows of entries: course, altitude and link; this leg; and totals since the last
        /// fuel stop.
        /// </summary>
        RouteEntryList LeftColumn, HeaderRow, FooterRow;
        static BitmapFont LabelFont = FontScaling.Font18Regular, ValueFont = FontScaling.Font18Bold, LinkFont = FontScaling.Font18Underline, UnitFont = FontScaling.Font11Regular;
        lorriRo.Waypoint Waypoint;
        /// <summary>
        /// Color pair for the since-fuel-stop row, reddish brown in one theme and dark amber in the
        /// other.
        /// </summary>
        static lorriRo.iColor SegmentColor = new lorriRo.iColor(lorriRo.iColors.ReddishBrown, lorriRo.iColors.AmberDarker);

        public static RouteInfoPanel Create (lorriRo.Waypoint pWaypoint, bool pCenterInRoute, bool pFadeIn, bool pDirectTo)
        {
            return new RouteInfoPanel(pWaypoint, pCenterInRoute, pFadeIn, pDirectTo);
        }

        /// <summary>
        /// The panel can never be selected; assignments to IsSelectable are ignored.
        /// </summary>
        public override bool IsSelectable { get => false; set { } }
        public override string ToString () => StringTable.Lookup(132976) + Area + StringTable.Lookup(36248);

        bool IsLastWaypoint;
        private int RowHeight = 28;
        /// <summary>
        /// Default segment brush and pen. A fade-in panel replaces them with the highlight styles.
        /// </summary>
        private ThemeBrush SegmentBrush = RoutePanel.AccentStyle;
        private ThemedPen SegmentPen = RoutePanel.Background;
        protected RouteInfoPanel (lorriRo.Waypoint pWaypoint, bool pCenterInRoute, bool pFadeIn, bool pDirectTo)
        {
            // @FlightDisplay.ConstructorStart
            Waypoint = pWaypoint;
            try
            {
                // The route's last waypoint has no following leg, so it gets the details layout
                // instead.
                IsLastWaypoint = pWaypoint == pWaypoint.Route.LastWaypoint;
                if (IsLastWaypoint)
                {
                    FillDetails(pDirectTo);
                    return;
                }

                lorriRo.Waypoint next = pWaypoint.NextWaypoint;
                if (next == null)
                    return;

                lorriRo.Distance legDistance = next.DistanceFromPreviousWaypoint;
                // Leaves the panel uninitialized when the leg to the next waypoint has no
                // distance.
                if ((!legDistance.IsNull) == false)
                    return;
                lorriRo.iColor textColor = ControlBase.DefaultForeColor, footerColor = SegmentColor;
                if (pFadeIn)
                {
                    // Only the first panel built with fade-in claims RoutePanel.ActiveLabel.
                    if (RoutePanel.ActiveLabel == null)
                        RoutePanel.ActiveLabel = this; // Mark the first as expanded
                    SegmentBrush = RoutePanel.LayoutMetrics.BackgroundBrush;
                    SegmentPen = RoutePanel.LayoutMetrics.FramePen;
                    textColor = RoutePanel.LayoutMetrics.TextHighlight;
                }
                int panelWidth = RoutePanel.secondaryWidth;
                // The starting height is 66 for procedure waypoints and 92 otherwise. The final
                // height is set from the laid-out rows at the end.
                int panelHeight = (pWaypoint.ProcedureOwner != null) ? 66 : 92;
                Initialize(null, null, new System.Drawing.Rectangle(1, 1, panelWidth - 2, panelHeight), null, null);
                RowHeight = 30;

                // The indent works out to detailWidth minus 384 for direct-to panels and 0
                // otherwise.
                int indent = pDirectTo ? (RoutePanel.detailWidth - 384 - 42 + 42) : 0; // Horizontal indent
                lorriRo.Distance totalDistance = next.DistanceFromPreviousWaypoint;
                // Moves next forward, adding each leg's distance, past non-procedural pseudo
                // waypoints that have a successor. When centering in the route, it also keeps
                // going while next stays on this waypoint's path and has a successor. For example,
                // with A, a pseudo waypoint P, then B, the total is the distance from A to P plus
                // the distance from P to B.
                while (true)
                {
                    if (!(next.IsNonProceduralPseudoWaypoint && next.NextWaypoint != null))
                    {
                        if (!pCenterInRoute)
                            break;
                        if (pWaypoint.PathOwner == null || next.PathOwner != pWaypoint.PathOwner || next.NextWaypoint == null)
                            break;
                    }
                    next = next.NextWaypoint;
                    totalDistance += next.DistanceFromPreviousWaypoint;
                }
                lorriRo.Distance distance = totalDistance;

                string distanceText = distance.InSelectedUnitsFormatted();
                // RowHeight is 30 by this point, so halfRow is 15 and top starts at 3 + (-7) = -4,
                // because integer division truncates toward zero.
                int halfRow = RowHeight >> 1;
                int top = 3 + -halfRow / 2;
                int left = 4 + indent;
                int column = left, altitudeColumn = 120 + indent, linkColumn = 245 + indent;
                // Procedure waypoints whose procedure is not the expanded path skip the course row
                // and start at the top. All other waypoints get the course, altitude and link row.
                if (pWaypoint.ProcedureOwner != null && AppState.ActiveFlightPlan.ExpandedPath != pWaypoint.ProcedureOwner)
                    top = 0;
                else
                {
                    LeftColumn = new RouteEntryList(RowHeight + halfRow);
                    System.Nullable<Angle> bearing = next.BearingFromPreviousWaypoint;
                    var course = bearing.Value;
                    // When centering, next may have moved past several waypoints, so the course is
                    // recomputed from this waypoint straight to the final next.
                    if (pCenterInRoute)
                        course = lorriRo.Utilities.Geo.FindCourse(pWaypoint.Location, next.Location);
                    string courseText = null;
                    if (AppState.AppSettings.MagneticBearings)
                    {
                        course = lorriRo.Utilities.Geo.ConvertTrueToMagnetic(course, pWaypoint.Location);
                        courseText = course.Degrees360D.ToString(StringTable.Lookup(41647)) + StringTable.Lookup(13961);
                    }
                    else
                        courseText = course.Degrees360D.ToString(StringTable.Lookup(41647)) + StringTable.Lookup(13961);
                    // Each AddEntry call advances column by reference, so entries in a row line up
                    // one after another. The altitude and link entries jump to fixed columns.
                    LeftColumn.AddEntry(this, courseText, ValueFont, textColor, 0, ref column, top);
                    string courseUnit = AppState.AppSettings.MagneticBearings ? StringTable.Lookup(41643) : StringTable.Lookup(132983);
                    LeftColumn.AddEntry(this, courseUnit, UnitFont, textColor, 2, ref column, top);
                    lorriRo.Altitude targetAltitude = pWaypoint.GetTargetAltitude();
                    if (targetAltitude.IsValid)
                    {
                        LeftColumn.AddEntry(this, StringTable.Lookup(47853), ValueFont, textColor, 0, ref column, top);
                        column = altitudeColumn;
                        string altitudeText = targetAltitude.ToPrettyString();
                        LabelLayer altitudeLabel = LeftColumn.AddEntry(this, altitudeText, ValueFont, textColor, 0, ref column, top);
                        altitudeLabel.IsActive = true;
                        // Both the altitude value and its unit respond to clicks with the same
                        // handler.
                        altitudeLabel.Click += HandleClickAltitude;
                        LabelLayer unitLabel = LeftColumn.AddEntry(this, StringTable.Lookup(120732), UnitFont, textColor, 2, ref column, top);
                        unitLabel.IsActive = true;
                        unitLabel.Click += HandleClickAltitude;
                    }
                    column = linkColumn;
                    LabelLayer linkLabel = LeftColumn.AddEntry(this, StringTable.Lookup(132987), LinkFont, lorriRo.iColors.UI.TextLink, 0, ref column, top);
                    linkLabel.IsActive = true;
                    linkLabel.Click += HandleTapAltitude;

                    column = left;
                    top += RowHeight + 6;
                }
                HeaderRow = new RouteEntryList(RowHeight);
                // Time and fuel for the leg are differences of the cumulative values since start
                // at the two waypoints.
                lorriRo.Time elapsed = next.TimeOffsetFromStart - pWaypoint.TimeOffsetFromStart;
                lorriRo.Distance.GetUnitsAbbrev();
                double fuel = next.FuelBurnedSinceStart - pWaypoint.FuelBurnedSinceStart;
                AddLines(HeaderRow, StringTable.Lookup(132932), textColor, LabelFont, distanceText, elapsed, fuel, left, altitudeColumn, linkColumn, ref top);
                top += RowHeight - 4;
                FooterRow = new RouteEntryList(RowHeight);
                lorriRo.Distance takeoffDistance = next.DistanceToPreviousTakeoff(true);
                // A zero distance since takeoff at a landing waypoint is replaced by the last leg
                // plus the previous waypoint's distance since takeoff.
                if (takeoffDistance._QuarterFeet == 0)
                {
                    if (next.IsLanding && next.PreviousWaypoint != null)
                        takeoffDistance = next.DistanceFromPreviousWaypoint + next.PreviousWaypoint.DistanceToPreviousTakeoff(true);
                }
                distanceText = takeoffDistance.InSelectedUnitsFormatted();
                elapsed = next.TimeSinceFuelStop;
                fuel = next.FuelBurnedSinceFuelStop;
                // The footer row shows distance, time and fuel since the last fuel stop, in the
                // segment color and the bold value font.
                AddLines(FooterRow, StringTable.Lookup(132935), footerColor, ValueFont, distanceText, elapsed, fuel, left, altitudeColumn, linkColumn, ref top);
                top += RowHeight + 2;
                // The final height is the running top after the footer row, replacing the starting
                // 66 or 92.
                Height = top;
            }
            catch (Exception ex)
            {
                // Any failure during layout is logged together with the waypoint, and the panel is
                // left as far as it was built.
                Log.ErrorLimited(StringTable.Lookup(132938), pWaypoint, ex);
            }
        }
    }
}
