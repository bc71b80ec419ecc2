/*
 * Lays out text pages and button grids inside the owner's ButtonBar gallery, and finds ADS-B
 * traffic drawn near a clicked screen point. OverlayBase stacks rows downward: each Add method
 * takes a running top coordinate by ref, places its labels at that height and moves top past them,
 * so rows must be added in display order. Layout builds the page once through the abstract
 * BuildContent and re-adds the stored panel on later calls. WeatherPanel uses these helpers to
 * draw METAR and TAF rows and to open a weather briefing. TrafficHitTester fills a
 * TrafficContext's Matches list with reports within a pixel radius.
 */
using System;
using lorriRo;

internal partial class AirportMapLayer : FormBase
{
    public partial class WeatherPanel : AirportMapLayer.OverlayBase
    {
        private void ShowMetarPopup(ControlBase sender, System.Drawing.Point location)
        {
            // The briefing centres on the aircraft position unless a weather report supplies a
            // location; a valid METAR takes priority over the TAF, and the TAF is used only when
            // the METAR stub is null.
            lorriRo.Coordinate coordinate = this.Owner.Position;
            lorriRo.Weather.Metar.Stub metar = this.CurrentMetar;
            if (metar.IsValid)
            {
                coordinate = this.CurrentMetar.Location;
                WeatherBriefingForm.SelectedKey = StringTable.Lookup(169730);
            }
            else if (metar.IsNull && this.CurrentTaf != null)
            {
                coordinate = this.CurrentTaf.Location;
                WeatherBriefingForm.SelectedKey = StringTable.Lookup(169193);
            }
            AppServices.AppSettings.ShowWeatherBriefing(null, SystemInitializer.Instance.AdsbHardware, coordinate);
        }

        private void HandleClose(ControlBase sender, System.Drawing.Point location)
        {
            // The map's controls are laid out before UpdateButtonState runs.
            AppState.MapEventRouter.LayoutControls();
            this.UpdateButtonState(true);
        }

        static WeatherPanel()
        {
            // The accent colour is built from two fixed RGB values. The brush is created from that
            // same colour object, so it must be assigned after AccentColor.
            AirportMapLayer.WeatherPanel.AccentColor = new lorriRo.iColor(System.Drawing.Color.FromArgb(0, 141, 255), System.Drawing.Color.FromArgb(0, 106, 192));
            AirportMapLayer.WeatherPanel.AccentBrush = ThemeBrush.GetOrCreateFromIColor(AirportMapLayer.WeatherPanel.AccentColor);
            AirportMapLayer.WeatherPanel.SymbolFont = FontScaling.Font14Regular;
        }

        private void DrawTafForecast()
        {
            // Rows start one pixel below the panel top; each Add call moves top down by the height
            // of the row it placed.
            int top = 1;
            lorriRo.Weather.Taf.Change change = this.CurrentTaf.ActiveChange;
            if (change == null)
            {
                // With no active change, a single row is drawn in frStyles[1], the slot a
                // flight-rules value of 0 would use, and no detail sections follow.
                this.AddColoredRow(StringTable.Lookup(169851), lorriRo.Weather.frStyles[1], OverlayBase.HeaderStyle.TextColor, OverlayBase.ValueStyle.Theme, ref top);
                return;
            }
            string title = string.Concat(StringTable.Lookup(36769), change.FR, StringTable.Lookup(36771), this.CurrentTaf.AirportID.Value, StringTable.Lookup(169797));
            // Styles are offset by one, so a flight-rules value of 2 picks frStyles[3].
            ThemeBrush style = lorriRo.Weather.frStyles[1 + (int)change.FR];
            LabelLayer header = this.AddColoredRow(title, style, OverlayBase.HeaderStyle.TextColor, OverlayBase.ValueStyle.Theme, ref top);
            header.Text_Shadow = lorriRo.iColors.Gray_Darker;
            header.Text_ShadowOffset = true;
            // Winds and visibility always get a section, while clouds and weather phenomena get
            // one only when the change has any.
            this.AddSection(StringTable.Lookup(93951), change.WindsDescription(true), ref top);
            this.AddSection(StringTable.Lookup(169742), change.VisibilityDescription(), ref top);
            if (change.CloudCount > 0)
            {
                lorriRo.Weather.Taf.Cloud cloud = change.FirstSolidCloudLayer;
                // Only the first solid layer is spelled out; when more than one cloud layer
                // exists, an extra lookup string is appended to it.
                this.AddSection(StringTable.Lookup(169755), cloud.DisplayString(true) + ((change.CloudCount > 1) ? StringTable.Lookup(49659) : ""), ref top);
            }
            if (change.WeatherPhenomenaCount > 0)
            {
                this.AddSection(StringTable.Lookup(93355), change.WeatherDescription(true), ref top);
            }
        }

        private void DrawMetar()
        {
            int top = 1;
            lorriRo.Weather.Metar.Stub stub = this.CurrentMetar;
            // The stub is expanded into a full report, given the stub's location, and parsed
            // before any of its parts are read below.
            lorriRo.Weather.Metar metar = lorriRo.Weather.Metar.Data.DeserializeItem(stub);
            metar.Location = stub.Location;
            metar.ParseDetails();
            // The title is coloured by the report's flight rules, in the same slots as the TAF.
            string title = string.Concat(StringTable.Lookup(36769), stub.FR, StringTable.Lookup(36771), stub.AirportID.Value, StringTable.Lookup(169797));
            LabelLayer header = this.AddColoredRow(title, lorriRo.Weather.frStyles[1 + (int)stub.FR], OverlayBase.HeaderStyle.TextColor, OverlayBase.ValueStyle.Theme, ref top);
            header.Text_Shadow = lorriRo.iColors.Gray_Darker;
            header.Text_ShadowOffset = true;
            // Parts missing from the report get no row.
            if (metar.Winds != null)
            {
                this.AddSection(StringTable.Lookup(11367), metar.Winds.DisplayString(false), ref top);
            }
            if (metar.Visibility != null)
            {
                this.AddSection(StringTable.Lookup(169742), metar.Visibility.DisplayString(), ref top);
            }
            if (metar.WeatherConditions != null)
            {
                this.AddSection(StringTable.Lookup(93355), metar.WeatherConditions.ToString(), ref top);
            }
            if (metar.SkyCondition != null)
            {
                this.AddSection(StringTable.Lookup(231384), string.Join(", ", metar.SkyCondition.GetDescriptions(false, false)), ref top);
            }
            if (metar.Temps != null)
            {
                this.AddSection(StringTable.Lookup(231391), metar.Temps.DisplayString(), ref top);
            }
            if (metar.Pressure != null)
            {
                this.AddSection(StringTable.Lookup(230949), metar.Pressure.DisplayString(true), ref top);
            }
        }

        private lorriRo.Distance DistanceToAirport(lorriRo.Airport.Header airport)
        {
            // An invalid airport header returns a fixed 1000 nautical miles instead of a measured
            // distance.
            if (!airport.IsValid)
            {
                return lorriRo.Distance.FromNauticalMiles(1000);
            }
            return lorriRo.Distance.BetweenCoords(this.Owner.Position, airport.Location);
        }

        private lorriRo.Distance DistanceToIcao(string icaoCode)
        {
            // The code may name a weather station or an airport; an unresolved code gets the same
            // fixed 1000 nautical miles as DistanceToAirport.
            lorriRo.Coordinate coordinate = lorriRo.NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(icaoCode);
            if (!coordinate.IsValid)
            {
                return lorriRo.Distance.FromNauticalMiles(1000);
            }
            return lorriRo.Distance.BetweenCoords(this.Owner.Position, coordinate);
        }
    }

    public abstract class OverlayBase
    {
        public AirportMapLayer Owner;

        /// <summary>
        /// Created on the first Layout call and re-added on later calls, so BuildContent runs only
        /// once per instance while this stays set.
        /// </summary>
        protected OutlinedLayer contentPanel;

        /// <summary>
        /// Target panel for every AddElement call; Layout points it at contentPanel before
        /// BuildContent runs.
        /// </summary>
        protected OutlinedLayer activePanel;

        private int width;

        protected static lorriRo.UIStyle HeaderStyle;

        protected static lorriRo.UIStyle DataStyle;

        protected static lorriRo.UIStyle LabelStyle;

        protected static lorriRo.UIStyle ValueStyle;

        /// <summary>
        /// Background of the label cells drawn by AddLine, unless AlertBrush is set.
        /// </summary>
        protected ThemeBrush TextBrush;

        /// <summary>
        /// Cleared at the start of Layout and set again once the page and its outline have been
        /// added.
        /// </summary>
        public bool NeedsRedraw;

        protected static int MaxRowHeight;

        protected static int MinRowHeight;

        /// <summary>
        /// When non-null, it replaces TextBrush as the label background in AddLine.
        /// </summary>
        protected ThemeBrush AlertBrush;

        protected int LabelWidth;

        protected int RowSpacing;

        protected int OriginX;

        /// <summary>
        /// Height kept free at the page bottom; AddWrappedBlock will not place text inside it.
        /// </summary>
        protected int BottomMargin;

        protected int MinLineHeight;

        protected int MaxLineHeight;

        /// <summary>
        /// Labels from AddWrappedBlock, handed to EqualizeFontSizes after the first build.
        /// </summary>
        protected System.Collections.Generic.List<ControlBase> Elements;

        /// <summary>
        /// The label of the most recent AddWrappedBlock row, or the last one placed when a later
        /// call returned null.
        /// </summary>
        protected LabelLayer LastText;

        protected int StartX;

        protected int CellWidth;

        protected int CellHeight;

        protected int CellGap;

        protected int RowGap;

        /// <summary>
        /// Every button added through AddButton; their fonts are equalized when there are at least
        /// two.
        /// </summary>
        protected System.Collections.Generic.List<PushButton> Buttons;

        protected abstract void BuildContent();

        /// <summary>
        /// The page fills the tab bar's width. The layout values are the defaults each page
        /// narrows or widens while it builds: labels as wide as the tallest row, rows between
        /// the shortest and tallest row height, and a two-column button grid at the bottom.
        /// </summary>
        protected OverlayBase(AirportMapLayer owner, ThemeBrush textBrush)
        {
            this.Owner = owner;
            this.TextBrush = textBrush;
            this.InnerWidth = owner.ButtonBar.Width;
            this.Elements = new System.Collections.Generic.List<ControlBase>();
            this.Buttons = new System.Collections.Generic.List<PushButton>();
            this.OriginX = 2;
            this.RowSpacing = 1;
            this.LabelWidth = OverlayBase.MaxRowHeight;
            this.MinLineHeight = OverlayBase.MinRowHeight;
            this.MaxLineHeight = OverlayBase.MaxRowHeight;
            this.CellHeight = PushButton.DefaultSize;
            this.CellGap = 6;
            this.RowGap = 4;
            this.StartX = 5;
            // Two equal cells fill the width. For a 300-pixel bar: (300 - 16) / 2 = 142, and 5 +
            // 142 + 6 + 142 = 295 leaves a 5-pixel right margin.
            this.CellWidth = (this.InnerWidth - 16) / 2;
            // Room for two button rows under the text, as the pages' own button grids use.
            this.BottomMargin = 2 * (this.CellHeight + this.RowGap) + 6;
        }

        protected int InnerWidth
        {
            get
            {
                return this.width;
            }
            private set
            {
                this.width = value;
            }
        }

        protected int OwnerHeight
        {
            get
            {
                return this.Owner.Height;
            }
        }

        public virtual void OnOpened()
        {
        }

        public void Layout()
        {
            this.NeedsRedraw = false;
            ImageGallery gallery = this.Owner.ButtonBar;
            if (gallery.Children != null)
            {
                // The gallery is emptied first, so only this page's panel is shown in it.
                gallery.Children.Clear();
            }
            if (this.contentPanel == null)
            {
                this.contentPanel = gallery.AddControl<OutlinedLayer>(new OutlinedLayer(new System.Drawing.Rectangle(0, 0, gallery.Width, gallery.Height), null));
                this.activePanel = this.contentPanel;
                // activePanel must already point at the new panel, because BuildContent's Add
                // calls place their controls through it.
                this.BuildContent();
                // This is skipped when nothing was recorded, so EqualizeFontSizes never receives an empty array.
                if (this.Elements.Count > 0)
                {
                    ControlBase.EqualizeFontSizes(this.Elements.ToArray());
                }
            }
            else
            {
                // Later calls reuse the panel built earlier without calling BuildContent again.
                gallery.AddControl<OutlinedLayer>(this.contentPanel);
            }
            // An outline inset by 2 pixels is drawn over the page; its height is the owner's
            // height minus 9.
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(2, 2, this.InnerWidth - 4, this.OwnerHeight - 9);
            this.AddElement<OutlinedLayer>(new OutlinedLayer(rectangle, null)).OutlinePen = MapStyleCatalog.BlackPen1;
            if (this.Buttons.Count > 1)
            {
                ControlBase.EqualizeFontSizes(this.Buttons.ToArray());
            }
            this.NeedsRedraw = true;
        }

        public virtual void OnClosed()
        {
        }

        public virtual void OnRefresh()
        {
        }

        protected T0 AddElement<T0>(T0 element) where T0 : ControlBase
        {
            // Active controls are also registered with the owner as drag handles before they join
            // the panel.
            if (element.IsActive)
            {
                this.Owner.AddDragHandle(element);
            }
            return this.activePanel.AddControl<T0>(element);
        }

        protected LabelLayer AddText(LabelLayer text)
        {
            text.BorderPen = MapStyleCatalog.BlackPen1;
            return this.AddElement<LabelLayer>(text);
        }

        protected int ValueColumnWidth
        {
            get
            {
                // The label column plus 4 pixels is taken off the page width; with a width of 300
                // and a LabelWidth of 70, values get 226 pixels.
                return this.InnerWidth - this.LabelWidth - 4;
            }
        }

        protected void AddLabelValue(string label, string value, ref int top)
        {
            // The height is measured for the value text in DataStyle at the value column width and
            // kept between MinLineHeight and MaxLineHeight.
            int height = this.MeasureTextHeight(this.MinLineHeight, value, OverlayBase.DataStyle.Theme, this.ValueColumnWidth, this.MaxLineHeight);
            this.AddLine(label, value, ref top, height);
        }

        protected void AddLine(string label, string value, ref int top, int height)
        {
            // The label and value cells share one height, so a wrapped value makes its label cell
            // just as tall.
            LabelLayer labelLayer = this.AddText(new LabelLayer(label, new System.Drawing.Rectangle(this.OriginX, top, this.LabelWidth, height), 3, OverlayBase.HeaderStyle));
            labelLayer.Background = this.TextBrush;
            labelLayer.Text_Shadow = lorriRo.iColors.Black;
            if (this.AlertBrush != null)
            {
                labelLayer.Background = this.AlertBrush;
            }
            this.AddText(new LabelLayer(value, new System.Drawing.Rectangle(this.OriginX + this.LabelWidth, top, this.ValueColumnWidth, height), 3, OverlayBase.DataStyle));
            top += height;
        }

        protected LabelLayer AddSection(string label, string value, ref int top)
        {
            return this.AddWrappedBlock(label, value, ref top, this.MaxLineHeight, this.MinLineHeight);
        }

        protected LabelLayer AddWrappedBlock(string label, string value, ref int top, int maxHeight, int minHeight)
        {
            // The starting height is clamped between the caller's minimum and maximum before the
            // value text is measured.
            int startHeight = lorriRo.MathUtil.Clamp(this.MinLineHeight, minHeight, maxHeight);
            int height = this.MeasureTextHeight(startHeight, value, OverlayBase.ValueStyle.Theme, this.ValueColumnWidth, maxHeight);
            if (height < minHeight)
            {
                height = minHeight;
            }
            // Space left above the bottom margin. For example, with an owner height of 400, a
            // margin of 94 and top at 290, only 16 pixels are free.
            int available = this.OwnerHeight - this.BottomMargin - top;
            if (height > available)
            {
                // If even a minimum-height row will not fit, nothing is added, top is left
                // unchanged and null is returned. Callers such as DrawTafForecast ignore the
                // result, so rows past the bottom are dropped.
                if (available < this.MinLineHeight)
                {
                    return null;
                }
                // Otherwise the row is cut to the space left, so its text may be clipped.
                height = available;
            }
            this.LastText = this.AddText(new LabelLayer(label, new System.Drawing.Rectangle(this.OriginX, top, this.LabelWidth, height), 3, OverlayBase.LabelStyle));
            // Only the label is recorded in Elements. Those are the items passed to EqualizeFontSizes after the
            // first build.
            this.Elements.Add(this.LastText);
            LabelLayer valueLayer = this.AddText(new LabelLayer(value, new System.Drawing.Rectangle(this.OriginX + this.LabelWidth, top, this.ValueColumnWidth, height), 3, OverlayBase.ValueStyle));
            valueLayer.Text_FontSize = 0.77f;
            top += height;
            return valueLayer;
        }

        protected LabelLayer AddColoredRow(string text, ThemeBrush brush, lorriRo.iColor color, BitmapFont font, ref int top)
        {
            // Text is measured against the full page width, and the row is at least MinLineHeight
            // tall.
            System.Drawing.Size size = font.MeasureWrapped(text, this.InnerWidth);
            int height = System.Math.Max(size.Height, this.MinLineHeight);
            System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(this.OriginX, top, this.InnerWidth - this.OriginX - 2, height);
            LabelLayer result = this.AddText(new LabelLayer(text, bounds, 3, font, brush, color));
            top += height;
            return result;
        }

        protected int MeasureTextHeight(int minHeight, string text, BitmapFont font, int width, int maxHeight)
        {
            // Text is wrapped 7 pixels narrower than the cell and padded by 6. A text height of 40
            // needs 46, which is returned for limits of 28 and 70. A text height of 80 needs 86,
            // which is capped at 70.
            System.Drawing.Size size = font.MeasureWrapped(text, width - 7);
            int needed = size.Height + 6;
            if (minHeight >= needed)
            {
                return minHeight;
            }
            if (needed > maxHeight)
            {
                return maxHeight;
            }
            return needed;
        }

        protected PushButton AddButton(string text, ref int column, ref int top, System.Action<ControlBase, System.Drawing.Point> click, bool enabled, int columns)
        {
            // With a CellWidth of 142 and a CellGap of 6, column 1 starts at 5 + 148 = 153.
            int left = this.StartX + column * (this.CellWidth + this.CellGap);
            PushButton button = this.AddElement<PushButton>(new PushButton(text, new System.Drawing.Rectangle(left, top, this.CellWidth, this.CellHeight)));
            button.Click += click;
            if (!enabled)
            {
                button.Enabled = false;
            }
            // Once column reaches the column count, it wraps to 0 and top moves down one button
            // height plus RowGap, so callers keep both ref values across calls.
            column++;
            if (column >= columns)
            {
                column = 0;
                top += this.CellHeight + this.RowGap;
            }
            this.Buttons.Add(button);
            return button;
        }

        static OverlayBase()
        {
            AirportMapLayer.OverlayBase.HeaderStyle = new lorriRo.UIStyle(FontScaling.Font16Bold, lorriRo.iColors.UI.InfoForms.HeaderText, ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.InfoForms.HeaderBackground));
            AirportMapLayer.OverlayBase.DataStyle = new lorriRo.UIStyle(FontScaling.Font16Bold, lorriRo.iColors.UI.InfoForms.DataText, ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.InfoForms.DataBackground));
            AirportMapLayer.OverlayBase.LabelStyle = new lorriRo.UIStyle(FontScaling.Font13Regular, lorriRo.iColors.UI.InfoForms.LabelText, ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.InfoForms.LabelBackground));
            AirportMapLayer.OverlayBase.ValueStyle = new lorriRo.UIStyle(FontScaling.Font14Bold, lorriRo.iColors.UI.InfoForms.DataText, ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.InfoForms.DataBackground));
            // These values are in pixels, and every page's LabelWidth starts at 70 because the
            // constructor copies MaxRowHeight into it.
            AirportMapLayer.OverlayBase.MaxRowHeight = 70;
            AirportMapLayer.OverlayBase.MinRowHeight = 28;
        }
    }

    private sealed class TrafficContext
    {
        /// <summary>
        /// Supplies the traffic table that is searched.
        /// </summary>
        public lorriRo.Adsb.AdsbDevice Device;

        /// <summary>
        /// Screen point compared with each report's last rendered position.
        /// </summary>
        public System.Drawing.Point ClickPoint;

        public bool IncludeGround;

        /// <summary>
        /// Receives every accepted report and must exist before the search runs.
        /// </summary>
        public System.Collections.Generic.List<lorriRo.Adsb.Messages.TrafficReport> Matches;
    }

    private sealed class TrafficHitTester
    {
        /// <summary>
        /// Acceptance radius: reports more than this many pixels from the click point are left out
        /// of Matches.
        /// </summary>
        public int minPixels;

        /// <summary>
        /// Lowered to the smallest distance among accepted reports when that is below its current
        /// value.
        /// </summary>
        public int maxPixels;

        public AirportMapLayer.TrafficContext Query;

        internal void FindTrafficNearPoint()
        {
            // For a radius of 30 and distances of 12, 45 and 20, the reports at 12 and 20 are
            // added in table order. The report at 45 only gets its distance recorded, and
            // maxPixels ends at 12 if it started higher.
            foreach (System.Collections.Generic.KeyValuePair<uint, lorriRo.Adsb.Messages.TrafficReport> entry in this.Query.Device.Traffic)
            {
                int pixels = (int)lorriRo.MathUtil.FindPointDistance(this.Query.ClickPoint, entry.Value.LastRenderedScreenPosition);
                lorriRo.Adsb.Messages.TrafficReport report = entry.Value;
                // When IncludeGround is false, reports on the ground are skipped and their
                // PixelsFromClickPoint is left unchanged.
                if (!this.Query.IncludeGround && report.IsOnGround)
                {
                    continue;
                }
                report.PixelsFromClickPoint = pixels;
                if (pixels > this.minPixels)
                {
                    continue;
                }
                if (pixels < this.maxPixels)
                {
                    this.maxPixels = pixels;
                }
                this.Query.Matches.Add(report);
            }
        }
    }
}
