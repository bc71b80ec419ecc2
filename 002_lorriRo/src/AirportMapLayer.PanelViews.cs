/*
 * Builds and drives the info panels shown over an AirportMapLayer: a default location panel with a
 * description line, a popup menu, measure and marker actions; a traffic panel that pages through
 * the owner's traffic reports; and a weather panel that shows a METAR or TAF with action buttons.
 * Every panel reads its data from the owning layer through Owner (Position, RoutePoint,
 * MarkerTarget, Traffics, MetarStub, DecodedTaf), so the layer must be filled in before the panels
 * are built or refreshed. In the traffic and weather panels, BuildContent creates the labels and
 * buttons that later refresh calls and OnClosed write into.
 */
using System;
using System.Drawing;
using lorriRo;

internal partial class AirportMapLayer : FormBase
{
    public partial class DefaultView : OverlayBase
    {
        /// <summary>
        /// Builds one text line from the values computed below: the position as DMS, then the
        /// distance number and its unit, the direction, the elevation, and the route point name if
        /// there is one, with StringTable pieces between them. Distance and bearing run from the
        /// aircraft's location to the layer's position.
        /// </summary>
        private string DescribeLocation()
        {
            // The elevation is looked up at the layer's position, not at the aircraft.
            lorriRo.Altitude elevation = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, Owner.Position);
            var distanceBearing = new lorriRo.DistanceBearing(AppState.AircraftStatus.Location, Owner.Position);
            lorriRo.Distance distance = distanceBearing.Distance;

            string distanceText, distanceUnit;
            // GetText returns the number and the unit as separate strings, so the concatenation
            // below can put a separator between them.
            distance.GetText(out distanceText, out distanceUnit, true, false);

            // The flag is read once, so the direction text and its suffix both use the same
            // bearing mode.
            bool magnetic = lorriRo.DistanceBearing.MagneticBearings;
            string direction = lorriRo.Utilities.Geo.NiceDirection(distanceBearing.Bearing, AppState.AircraftStatus.Location, magnetic) +
                (magnetic ? StringTable.Lookup(92818) : StringTable.Lookup(92812));

            // When there is no route point this stays empty, and the line ends after the
            // elevation.
            string routeText = "";
            if (Owner.RoutePoint != null)
                routeText = StringTable.Lookup(92823) + Owner.RoutePoint.ObjectShortName;

            // The array order fixes the output order; values and separator lookups alternate, so
            // inserting a piece means inserting its separator too.
            return string.Concat(new string[]
            {
                Owner.Position.ToDmsString(),
                StringTable.Lookup(35801),
                distanceText,
                StringTable.Lookup(47022),
                distanceUnit,
                StringTable.Lookup(47853),
                direction,
                StringTable.Lookup(92899),
                elevation.DisplayString(10),
                routeText
            });
        }

        private void OnFlightPlanRequested(ControlBase sender, Point location)
        {
            // Passes Header.Null, so the flight plan options open with no airport header attached.
            ShowFlightPlanOptions(location, Owner, lorriRo.Airport.Header.Null);
        }

        /// <summary>
        /// The target is the route point's location when a route point exists, and the layer's raw
        /// position otherwise. The click location is relative to the layer, so ScreenOffset is
        /// added to get screen coordinates; for example, (40, 60) with an offset of (100, 200)
        /// becomes (140, 260).
        /// </summary>
        public static void ShowFlightPlanOptions(Point location, AirportMapLayer layer, lorriRo.Airport.Header header)
        {
            lorriRo.Coordinate target = layer.RoutePoint != null ? layer.RoutePoint.Location : layer.Position;
            lorriRo.FlightPlan.ShowFlightPlanningOptions(new Point(location.X + layer.ScreenOffset.X, location.Y + layer.ScreenOffset.Y),
                layer.RoutePoint, AirportMapLayer.ShowRouteLine, target, header, null, false, false);
        }

        private void ShowPointMenu(ControlBase sender, Point location)
        {
            // While the location is pinned, a tap only unpins it and redraws the panel. No menu
            // opens.
            if (IsLocationPinned)
            {
                IsLocationPinned = false;
                RefreshPanel();
                return;
            }

            // The same conversion to screen coordinates that ShowFlightPlanOptions does, applied
            // before the menu is placed.
            location.X += Owner.ScreenOffset.X;
            location.Y += Owner.ScreenOffset.Y;

            var menu = new lorriRo.Application.PopupMenu(StringTable.Lookup(92911), Owner.Position, location, Owner);
            menu.AddItem(StringTable.Lookup(92292), StringTable.Lookup(50416), new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(StartMeasure));
            // Called right after the measure item is added, while that item is still the last one.
            menu.HighlightLastItem();

            // The text and image flip on MarkerTarget, and AddMarkerAtPoint checks the same
            // condition, so the item removes a marker when one is targeted and adds one otherwise.
            string markerText = Owner.MarkerTarget != null ? StringTable.Lookup(49190) : StringTable.Lookup(92925);
            string markerImage = Owner.MarkerTarget != null ? StringTable.Lookup(49204) : StringTable.Lookup(102622);
            menu.AddItem(markerText, markerImage, new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(AddMarkerAtPoint));

            // The legends item is offered only when the map is in its VFR or IFR chart mode.
            if (AppState.Map.IsVFRorIFR)
                menu.AddItem(StringTable.Lookup(92872), menu.ForwardImgPath, new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(lorriRo.Charts.Menu.SelectBrowseLegends));

            // The label includes the owner's current obstruction count.
            menu.AddItem(StringTable.Lookup(92894) + Owner.Obstructions.Count + StringTable.Lookup(36853), StringTable.Lookup(169265),
                new lorriRo.Application.PopupMenu.MenuItemSelectedDelegate(ShowLocationDetails));
            menu.Show();
        }

        private void ShowLocationDetails(lorriRo.Coordinate coordinate, Point location, object tag)
        {
            // The coordinate argument from the menu is ignored; the details are shown for the
            // layer's own position.
            AppServices.AppSettings.ShowObstructionDetails(null, Owner.Position);
        }

        /// <summary>
        /// Does the same steps as SearchNearbyFromMenu. This one matches the popup menu delegate
        /// signature, and the other matches a control click. The filter is set to all types before
        /// the results are shown, so a type filter left over from an earlier search does not narrow
        /// them.
        /// </summary>
        private void SearchNearbyAll(lorriRo.Coordinate coordinate, Point location, object tag)
        {
            Owner.CloseWindow();
            lorriRo.NavDB.Find.Filter.ResultsType = lorriRo.NavDB.Find.ResultsType.AllTypes;
            lorriRo.NavDB.Find.ShowNearbySearchResults(Owner.Position, false, null);
        }

        private void SearchNearbyFromMenu(ControlBase sender, Point location)
        {
            Owner.CloseWindow();
            lorriRo.NavDB.Find.Filter.ResultsType = lorriRo.NavDB.Find.ResultsType.AllTypes;
            lorriRo.NavDB.Find.ShowNearbySearchResults(Owner.Position, false, null);
        }

        private void StartMeasure(lorriRo.Coordinate coordinate, Point location, object tag)
        {
            StartMeasureTool(Owner);
        }

        /// <summary>
        /// Seeds the measure tool with a start point and an end point. The start is
        /// RangeMarker.PendingPoint if one is set, otherwise the screen centre. The end is moved
        /// toward the centre: 100 px vertically in landscape, 180 px horizontally otherwise.
        /// Example: in portrait, with a width of 480 and no pending point, the start is X = 240;
        /// 240 is not greater than 240, so the end is X = 420.
        /// </summary>
        public static void StartMeasureTool(AirportMapLayer layer)
        {
            layer.CloseWindow();
            lorriRo.AviationMap.Instance.SnapMeasureToolToNextMouseDown = true;
            lorriRo.AviationMap.MeasureTool.Instance.IsActive = true;

            Point? pendingPoint = RangeMarker.PendingPoint;
            Point start = pendingPoint.HasValue ? pendingPoint.Value : new Point(lorriRo.Constants.Width / 2, lorriRo.Constants.Height / 2);
            Point end = start;
            if (lorriRo.Constants.IsLandscapeMode)
                end.Y += end.Y > lorriRo.Constants.Height / 2 ? -100 : 100;
            else
                end.X += end.X > lorriRo.Constants.Width / 2 ? -180 : 180;

            lorriRo.AviationMap.MeasureTool.Instance.UpdatePoints(true, start, end);
            lorriRo.AviationMap.MeasureTool.Instance.UpdatePoints(false, start, end);
            // Only the tool's active flag is cleared after the points are seeded; the
            // snap-to-next-mouse-down flag set earlier stays set.
            lorriRo.AviationMap.MeasureTool.Instance.IsActive = false;
            AppState.MapEventRouter.MessageView.AddMessage(5d, StringTable.Lookup(169217));
        }

        /// <summary>
        /// Removes the targeted marker if there is one; otherwise adds a marker at the route point,
        /// or at the layer's position when there is no route point. The location passed on is the
        /// menu's, which was already offset to screen coordinates.
        /// </summary>
        private void AddMarkerAtPoint(lorriRo.Coordinate coordinate, Point location, object tag)
        {
            Owner.CloseWindow();
            if (Owner.MarkerTarget != null)
            {
                lorriRo.FlightPlan.Menu_RemoveMarker(Owner.Position, location, Owner.MarkerTarget);
                return;
            }

            lorriRo.Coordinate target = Owner.RoutePoint != null ? Owner.RoutePoint.Location : Owner.Position;
            lorriRo.FlightPlan.Menu_AddMarker(target, location, null);
        }

        private void ToggleMarker(ControlBase sender, Point location)
        {
            Owner.CloseWindow();
            // A marker is removed only when it sits exactly at the layer's position, and the
            // method then goes on to one of the editor branches below.
            if (Owner.MarkerTarget != null && Owner.Position == Owner.MarkerTarget.Location)
                lorriRo.FlightPlan.Menu_RemoveMarker(Owner.Position, location, Owner.MarkerTarget);

            // The branch is chosen by the prefix of the sender's text. With an active location
            // editor and a matching prefix, the coordinate is sent straight to that editor.
            if (LocationEditor.ActiveEditor != null && sender.Text.StartsWith(StringTable.Lookup(169318)))
            {
                LocationEditor.ActiveEditor.ApplyCoordinate(Owner.Position);
                return;
            }

            if (sender.Text.StartsWith(StringTable.Lookup(50199)))
            {
                // This branch opens the editor without a destination; the fallthrough below passes
                // Owner.Destination.
                AppServices.AppSettings.ShowCustomLocationEditor(AppState.MainForm, Owner.Position, null, null, false);
                return;
            }
            AppServices.AppSettings.ShowCustomLocationEditor(AppState.MainForm, Owner.Position, Owner.Destination, null, false);
        }

        /// <summary>
        /// Sets the shared brushes once for all DefaultView instances. RangeThresholds holds four
        /// increasing values.
        /// </summary>
        static DefaultView()
        {
            GreenBrush = ThemeBrush.GetOrCreateFromIColor(new lorriRo.iColor(lorriRo.iColors.Green, lorriRo.iColors.Green_Dim));
            GreenDimBrush = ThemeBrush.GetOrCreateFromIColor(new lorriRo.iColor(lorriRo.iColors.Green, lorriRo.iColors.Green_Dim));
            HighlightStyle = ThemeBrush.GetOrCreateFromIColor(new lorriRo.iColor(lorriRo.iColors.Purple_Dark, lorriRo.iColors.Purple_Darker));
            RangeThresholds = new int[] { 20000, 700000, 10000000, 20000000 };
        }
    }

    public class NavaidView : OverlayBase
    {
        /// <summary>
        /// Passed to the base constructor as this panel's brush, built from a bright and a dimmed
        /// colour pair.
        /// </summary>
        public static ThemeBrush AlertBrush2 = ThemeBrush.GetOrCreateFromIColor(new lorriRo.iColor(Color.FromArgb(233, 233, 34), Color.FromArgb(174, 174, 25)));

        /// <summary>
        /// Index into Owner.Traffics; RefreshReport resets it to 0 when it is out of range.
        /// </summary>
        private int selectedReportIndex;
        private LabelLayer titleLabel;
        private LabelLayer callSignLabel;
        private LabelLayer rangeLabel;
        private LabelLayer distanceLabel;
        private LabelLayer headingLabel;
        private LabelLayer verticalLabel;
        private LabelLayer timeLabel;
        private PushButton pageButton;
        private PushButton trackButton;

        public static OverlayBase Create(AirportMapLayer owner)
        {
            return new NavaidView(owner);
        }

        private NavaidView(AirportMapLayer owner)
            : base(owner, AlertBrush2)
        {
        }

        /// <summary>
        /// With an empty traffic list, a single message row is shown, chosen by whether an ADS-B
        /// device is active, and the method returns early. All section labels and both buttons then
        /// stay null, and RefreshReport and OnClosed must cope with that.
        /// </summary>
        protected override void BuildContent()
        {
            int left = 0;
            int top = 1;

            if (Owner.Traffics.Count == 0)
            {
                if (lorriRo.Adsb.AdsbDevice.ActiveInstance != null)
                    titleLabel = AddColoredRow(StringTable.Lookup(169322), DataStyle.Brush, DataStyle.TextColor, DataStyle.Font, ref top);
                else
                    titleLabel = AddColoredRow(StringTable.Lookup(169288), DataStyle.Brush, DataStyle.TextColor, DataStyle.Font, ref top);
                return;
            }

            // The title is 10 px taller than a cell, and top is reset to its bottom so the
            // sections start below the taller title.
            int titleHeight = CellHeight + 10;
            titleLabel = AddColoredRow(StringTable.Lookup(92406), HeaderStyle.Brush, HeaderStyle.TextColor, ValueStyle.Font, ref top);
            titleLabel.Height = titleHeight;
            titleLabel.ForeColor = (lorriRo.iColor)lorriRo.iColors.Black;
            top = titleLabel.Bottom;

            MinLineHeight = 28;
            BottomMargin = 8 + CellHeight;

            callSignLabel = AddSection(StringTable.Lookup(169398), "", ref top);
            rangeLabel = AddSection(StringTable.Lookup(169359), "", ref top);
            distanceLabel = AddSection(StringTable.Lookup(61176), "", ref top);
            headingLabel = AddSection(StringTable.Lookup(169391), "", ref top);
            verticalLabel = AddSection(StringTable.Lookup(169407), "", ref top);
            timeLabel = AddSection(StringTable.Lookup(169351), "", ref top);

            // The buttons are anchored to the bottom edge. CellWidth splits the inner width into
            // two columns after 16 px of margins; for example, an inner width of 300 gives 142
            // each.
            top = OwnerHeight - 10 - CellHeight;
            CellWidth = (InnerWidth - 16) / 2;
            left = 0;

            trackButton = AddButton(GetTrackText(), ref left, ref top, new Action<ControlBase, Point>(ConfirmTrackingToggle), true, 2);
            trackButton.Highlighted = true;

            pageButton = AddButton(GetPageText(), ref left, ref top, new Action<ControlBase, Point>(SelectNextReport), true, 2);
            // With a single report, paging would only land on the same report again, so the button
            // is disabled.
            if (Owner.Traffics.Count <= 1)
                pageButton.Enabled = false;
            else
                pageButton.Highlighted = true;

            // Fills the sections, which were created with empty values.
            RefreshReport();
        }

        /// <summary>
        /// Turning tracking on needs OK in a modal dialog; turning it off toggles at once with no
        /// prompt.
        /// </summary>
        private void ConfirmTrackingToggle(ControlBase sender, Point location)
        {
            lorriRo.Adsb.Messages.TrafficReport report = Owner.Traffics[selectedReportIndex];
            bool confirmed = true;

            if (!report.IsBeingTracked)
            {
                string message = StringTable.Lookup(169368) + report.CallSign + StringTable.Lookup(169456);
                confirmed = lorriRo.iMessageBox.ShowModal(null, message, StringTable.Lookup(169006), lorriRo.iMessageBox.Buttons.OKCancel) == lorriRo.iDialogResult.OK;
            }

            if (confirmed)
            {
                report.IsBeingTracked = !report.IsBeingTracked;
                RefreshReport();
            }
        }

        private void SelectNextReport(ControlBase sender, Point location)
        {
            // Wraps around the list: with 3 reports, index 2 goes to 0.
            selectedReportIndex = (selectedReportIndex + 1) % Owner.Traffics.Count;
            RefreshReport();
        }

        private string GetPageText()
        {
            // Shows the one-based index and the total count between lookup pieces.
            return string.Concat(new object[] { StringTable.Lookup(92362), selectedReportIndex + 1, StringTable.Lookup(1870), Owner.Traffics.Count, StringTable.Lookup(36853) });
        }

        private string GetTrackText()
        {
            if (!Owner.Traffics[selectedReportIndex].IsBeingTracked)
                return StringTable.Lookup(168963);
            return StringTable.Lookup(168978);
        }

        public override void OnClosed()
        {
            base.OnClosed();
            // RefreshReport indexes the list, so it is called only when the list has entries.
            if (Owner.Traffics.Count > 0)
                RefreshReport();
        }

        /// <summary>
        /// Both ADS-B address types and any unlisted type share one label, and the two TIS-B types
        /// share another.
        /// </summary>
        private string GetAddressTypeText(lorriRo.Adsb.AddressType addressType)
        {
            switch (addressType)
            {
                case lorriRo.Adsb.AddressType.AdsbWithIcaoAddress:
                case lorriRo.Adsb.AddressType.AdsbWithSelfAssignedAddress:
                    return StringTable.Lookup(169056);

                case lorriRo.Adsb.AddressType.ExtendedSquitterMessage:
                    return StringTable.Lookup(169064);

                case lorriRo.Adsb.AddressType.SurfaceVehicle:
                    return StringTable.Lookup(169073);

                case lorriRo.Adsb.AddressType.TisbWithIcaoAddress:
                case lorriRo.Adsb.AddressType.TisbWithTrackFileId:
                    return StringTable.Lookup(169083);

                default:
                    return StringTable.Lookup(169056);
            }
        }

        /// <summary>
        /// Clamps the index, records the report as selected, and fills every label. Any exception
        /// in the try block is swallowed, leaving labels as they were. The button text and the
        /// render request still run afterwards.
        /// </summary>
        private void RefreshReport()
        {
            if (selectedReportIndex >= Owner.Traffics.Count)
                selectedReportIndex = 0;

            try
            {
                lorriRo.Adsb.Messages.TrafficReport report = Owner.Traffics[selectedReportIndex];
                // LastSelectedReport is set on every refresh, but SelectedReport only when it
                // changes. A change also clears IsSelectedReportOnScreen.
                report.UpdateAlertStatus(true);
                lorriRo.Adsb.Messages.TrafficReport.LastSelectedReport = report;
                lorriRo.Time age = lorriRo.Time.ApplicationTime - report.DecodedTime;

                if (!object.ReferenceEquals(lorriRo.Adsb.Messages.TrafficReport.SelectedReport, report))
                {
                    lorriRo.Adsb.Messages.TrafficReport.SelectedReport = report;
                    lorriRo.Adsb.Messages.TrafficReport.IsSelectedReportOnScreen = false;
                }

                string clockHour = report.RelativeCourse.ToClockHour();
                // Mode 1 below 120000 feet, 0 at or above; for example, 90000 ft gives 1. The same
                // mode is used for the title and the distance label.
                int distanceDisplayMode = report.Distance.Feet < 120000 ? 1 : 0;
                // An invalid altitude falls back to a lookup text; the same string fills both the
                // title and rangeLabel.
                string altitudeText = report.Altitude.IsValid ? report.Altitude.Feet + StringTable.Lookup(169039) : StringTable.Lookup(169029);

                string sourceText = GetAddressTypeText(report.ID.AddressType);
                titleLabel.Text = sourceText + StringTable.Lookup(46917) + report.Distance.ToStringNM(distanceDisplayMode) + StringTable.Lookup(35801) +
                    clockHour + StringTable.Lookup(36245) + altitudeText;
                titleLabel.Invalidate();

                callSignLabel.Text = report.CallSign.Length > 0 ? report.CallSign : StringTable.Lookup(169044);
                rangeLabel.Text = altitudeText;
                distanceLabel.Text = report.Distance.ToStringNM(distanceDisplayMode);
                headingLabel.Text = report.Heading.Degrees360.ToString() + StringTable.Lookup(93899) +
                    report.HorizontalVelocityKnots.ToString(StringTable.Lookup(169054)) + StringTable.Lookup(92593);

                string verticalText = StringTable.Lookup(169121);
                // Without a vertical rate, a default lookup is shown. A magnitude under 50 fpm
                // counts as level, so -30 shows the level text. Otherwise negative and positive
                // rates get different prefixes followed by the magnitude, so -720 shows one prefix
                // and "720".
                if (report.IsVerticalVelocityAvailable)
                {
                    int absFpm = Math.Abs(report.VerticalVelocityFeetPerMinute.FPM);
                    if (absFpm < 50)
                        verticalText = StringTable.Lookup(169131);
                    else if (report.VerticalVelocityFeetPerMinute.FPM < 0)
                        verticalText = StringTable.Lookup(169144) + absFpm.ToString() + StringTable.Lookup(122551);
                    else
                        verticalText = StringTable.Lookup(169089) + absFpm.ToString() + StringTable.Lookup(122551);
                }
                verticalLabel.Text = verticalText;

                // Shows the age in whole seconds; integer division truncates, so 4500 ms shows as
                // 4.
                timeLabel.Text = (int)(age.Milliseconds / 1000L) + StringTable.Lookup(169096);
            }
            catch (Exception)
            {
            }

            // These run outside the try block and are skipped if the buttons were never built, as
            // happens when the list was empty at build time.
            if (pageButton != null && trackButton != null)
            {
                pageButton.Text = GetPageText();
                trackButton.Text = GetTrackText();
            }
            Owner.ContentCanvas.RequestRender(StringTable.Lookup(169109));
        }
    }

    public partial class WeatherPanel : OverlayBase
    {
        /// <summary>
        /// AccentBrush is passed to the base constructor as this panel's brush.
        /// </summary>
        public static lorriRo.iColor AccentColor;
        public static ThemeBrush AccentBrush;
        private PushButton updateButton;
        private static BitmapFont SymbolFont;

        public static OverlayBase Create(AirportMapLayer owner)
        {
            return new WeatherPanel(owner);
        }

        private WeatherPanel(AirportMapLayer owner)
            : base(owner, AccentBrush)
        {
        }

        public lorriRo.Weather.Metar.Stub CurrentMetar
        {
            // Read from the owner on every access, so the panel shows whatever the layer holds at
            // build time.
            get { return Owner.MetarStub; }
        }

        public lorriRo.Weather.Taf CurrentTaf
        {
            get { return Owner.DecodedTaf; }
        }

        /// <summary>
        /// Prefers a valid METAR, then a non-null TAF, and otherwise shows a no-weather message.
        /// Exceptions are swallowed so the buttons below are still added.
        /// </summary>
        protected override void BuildContent()
        {
            bool noWeather = false;
            BottomMargin = 54;

            try
            {
                lorriRo.Weather.Metar.Stub metar = CurrentMetar;
                if (metar.IsValid)
                {
                    DrawMetar();
                }
                else if (CurrentTaf != null)
                {
                    DrawTafForecast();
                }
                else
                {
                    noWeather = true;
                    int top = RowSpacing;
                    string forecastText = lorriRo.Weather.IsManualForecastTime ? StringTable.Lookup(169193) : StringTable.Lookup(83701);
                    AddColoredRow(StringTable.Lookup(169197) + forecastText + StringTable.Lookup(169201), ValueStyle.Brush, ValueStyle.TextColor, ValueStyle.Font, ref top);
                }
            }
            catch
            {
            }

            // Two buttons, each (InnerWidth - 18) / 2 wide, with 6 px gaps; an inner width of 300
            // gives 141 each, with the second at left 153. Without weather, the METAR button is
            // left out and the update button spans 2 * 141 + 6 = 288 from left 6.
            int buttonWidth = (InnerWidth - 18) / 2;
            if (!noWeather)
            {
                PushButton metarButton = AddElement<PushButton>(new PushButton(StringTable.Lookup(169157), new Rectangle(6, OwnerHeight - 52, buttonWidth, 42)));
                metarButton.Highlighted = true;
                metarButton.FontScale = 0.93f;
                metarButton.Click += new Action<ControlBase, Point>(ShowMetarPopup);
            }

            int buttonLeft = 6 + buttonWidth + 6;
            if (noWeather)
            {
                buttonLeft = 6;
                buttonWidth = 2 * buttonWidth + 6;
            }

            updateButton = AddElement<PushButton>(new PushButton(StringTable.Lookup(169168), new Rectangle(buttonLeft, OwnerHeight - 52, buttonWidth, 42)));
            updateButton.FontScale = 0.93f;
            updateButton.Click += new Action<ControlBase, Point>(HandleClose);
            // The button state is set here with no render request; OnClosed repeats it with a
            // redraw.
            UpdateButtonState(false);
        }

        public override void OnClosed()
        {
            base.OnClosed();
            UpdateButtonState(true);
        }

        private void UpdateButtonState(bool redraw)
        {
            // BuildContent may not have run yet, leaving the button null.
            if (updateButton == null)
                return;

            bool updating = AppState.MapEventRouter.IsBackgroundUpdateRunning;
            bool canUpdate = AppState.MapEventRouter.CanUpdate();
            // This reduces to canUpdate || updating: the button is enabled while an update is
            // running, or whenever an update is allowed.
            updateButton.Enabled = (canUpdate && !updating) | updating;
            updateButton.Text = updating ? StringTable.Lookup(169183) : StringTable.Lookup(169168);

            if (redraw)
                Owner.ContentCanvas.RequestRender(StringTable.Lookup(169774));
        }
    }
}
