/*
 * Builds the airport info overlay from the owner's current airport header. BuildContent lays out a
 * two-column grid of action buttons when the header is valid, then calls RefreshAirportInfo, which
 * rebuilds the text rows. Those rows show the name, elevation, a runway block and frequencies.
 * RefreshAirportInfo loads the nearest METAR into ParsedMetar and MetarStub first, and
 * AddRunwayLabels and DrawWindIndicator read those fields. The static bearing-marker methods draw
 * a shaft with a dot at its tip and two barbs at its tail, centred in the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;


internal partial class AirportMapLayer : FormBase
{
    public partial class ActiveTool : OutlinedLayer
    {
        public partial class OverlayRenderer : OutlinedLayer
        {
			/// <summary>
			/// Draws the same marker as DrawBearingMarker. A null bearing draws a red text flag
			/// instead of the shaft and returns early.
			/// </summary>
			public static void DrawNavaidMarker(ControlBase control, lorriRo.Angle bearing, lorriRo.Distance distance, Point origin, Bitmap bitmap, Graphics graphics)
			{
				if (bearing.IsNull)
				{
					BitmapFont.FontRenderer.DrawTextFlagged(StringTable.Lookup(92597), FontScaling.Font13Bold, bitmap, lorriRo.iColors.Red_Dark, origin.X, origin.Y + 1, false, 1f);
					return;
				}
				lorriRo.Angle angle = bearing;
				// The offset is half the shaft, so the line runs 20 units from tail to tip through
				// the control's centre.
				Point offset = lorriRo.MathUtil.Rotate(0.0, 10.0, angle);
				Pen pen = (Pen)MapStyleCatalog.DarkerBluePen2;
				// Shifting right by one halves the size, so a 40×30 control at origin (5,5) gives
				// a centre of (25,20).
				Point center = new Point(origin.X + (control.Width >> 1), origin.Y + (control.Height >> 1));
				Point tail = new Point(center.X - offset.X, center.Y - offset.Y);
				Point tip = new Point(center.X + offset.X, center.Y + offset.Y);
				graphics.DrawLine(pen, tail.X, tail.Y, tip.X, tip.Y);
				// The 6×6 box is centred on the tip, so the filled dot marks the head end of the
				// shaft.
				Rectangle rectangle = new Rectangle(tip.X - 3, tip.Y - 3, 6, 6);
				graphics.FillEllipse((SolidBrush)ColorPalette.BlueDarker, rectangle);
				// The two barbs sit at +40° and −40° from the bearing. The second step subtracts
				// 80 because the angle already holds +40. Both barbs are 9 long and start at the
				// tail.
				angle.Degrees += 40;
				offset = lorriRo.MathUtil.Rotate(0.0, 9.0, angle);
				graphics.DrawLine(pen, tail.X, tail.Y, tail.X + offset.X, tail.Y + offset.Y);
				angle.Degrees -= 80;
				offset = lorriRo.MathUtil.Rotate(0.0, 9.0, angle);
				graphics.DrawLine(pen, tail.X, tail.Y, tail.X + offset.X, tail.Y + offset.Y);
				// From 10 NM up, the value is rounded to whole miles with the first format. Below
				// 10 NM, it keeps one decimal with the second format, so 12.34 gives 12 and 3.46
				// gives 3.5.
				int decimals = (distance.InNauticalMiles >= 10.0) ? 0 : 1;
				string format = (distance.InNauticalMiles >= 10.0) ? StringTable.Lookup(38031) : StringTable.Lookup(43680);
				double nauticalMiles = distance.InNauticalMiles;
				double rounded = Math.Round(nauticalMiles, decimals);
				string distanceText = rounded.ToString(format);
				BitmapFont font;
				// The font gets smaller as the text gets longer. Four or more characters use 9
				// regular, three use 12 bold from 100 NM or 13 bold below that, and shorter text
				// uses 14 bold.
				if (distanceText.Length >= 4)
				{
					font = FontScaling.Font9Regular;
				}
				else if (distanceText.Length >= 3)
				{
					font = (nauticalMiles >= 100.0) ? FontScaling.Font12Bold : FontScaling.Font13Bold;
				}
				else
				{
					font = FontScaling.Font14Bold;
				}
				font.MeasureLine(distanceText);
			}

            /// <summary>
            /// Sets both flags before adding the label to the parent. It returns the same instance
            /// so the caller can keep configuring it.
            /// </summary>
            private LabelLayer AddLabel(ControlBase parent, LabelLayer label)
            {
                label.ifv = true;
                label.zxb = true;
                parent.AddControl<LabelLayer>(label);
                return label;
            }
        }
    }

    public partial class AirportMenuBuilder : OverlayBase
    {
        /// <summary>
        /// RefreshAirportInfo uses AtcStyle only when HasATC is exactly Bool3.Yes. Any other value,
        /// unknown included, falls back to NoAtcStyle.
        /// </summary>
        public static ThemeBrush NoAtcStyle;

        public static ThemeBrush AtcStyle;

        private PushButton PlateButton;

        private PushButton ChartButton;

        /// <summary>
        /// Null when no METAR was found near the airport. DrawWindIndicator and AddRunwayLabels
        /// check for this before reading Winds.
        /// </summary>
        private lorriRo.Weather.Metar ParsedMetar;

        /// <summary>
        /// Set to Stub.Null when no METAR is found. OnMetarClicked passes it on as it stands.
        /// </summary>
        private lorriRo.Weather.Metar.Stub MetarStub;

        private static ThemeBrush LabelStyle2;

        /// <summary>
        /// Its Tag holds the DirectionalRunway that DrawWindIndicator reads, so the Tag must be set
        /// before the layer paints.
        /// </summary>
        private ShadedPaintLayer WindArrow;
		
        /// <summary>
        /// The constructor is private, so this factory is the only way to create the overlay.
        /// </summary>
        public static OverlayBase Create(AirportMapLayer owner)
        {
            return new AirportMenuBuilder(owner);
        }

        private AirportMenuBuilder(AirportMapLayer owner) : base(owner, null)
        {
        }
		
        /// <summary>
        /// The buttons are added only when the header is valid. RefreshAirportInfo runs in every
        /// case and handles a null header itself.
        /// </summary>
        protected override void BuildContent()
        {
            int top = 0;
            int column = 0;
            lorriRo.Airport.Header header = Owner.CurrentHeader;
            if (header.IsValid)
            {
                MaxLineHeight -= 8;
                MinLineHeight -= 2;
                // Splits the inner width, less 16, into two columns. An InnerWidth of 300 gives
                // cells of 142.
                CellWidth = (InnerWidth - 16) / 2;
                top = OwnerHeight - BottomMargin + 2;
                column = 0;
                // column and top are passed by ref so each AddButton call can move the position on
                // for the next button.
                AddButton(StringTable.Lookup(92601), ref column, ref top, new Action<ControlBase, Point>(this.ShowFlightPlanMenu), true, 2);
                lorriRo.Charts.FileSet currentChart = null;
                // The chart-options action is used only when a georeferenced plate is currently
                // showing. Otherwise the button opens the plate view, and its label depends on
                // data access.
                if (lorriRo.Charts.GeorefPlateLayer.ActiveLayer != null && lorriRo.Charts.GeorefPlateLayer.ActiveLayer.IsShowingPlate)
                {
                    currentChart = lorriRo.Charts.GeorefPlateLayer.ActiveLayer.CurrentChart;
                }
                if (currentChart != null)
                {
                    this.ChartButton = this.AddButton(StringTable.Lookup(92553), ref column, ref top, new Action<ControlBase, Point>(this.ViewChartOptions), true, 2);
                }
                else
                {
                    string text = SubscriptionManager.Instance.HasDataAccess ? StringTable.Lookup(92644) : StringTable.Lookup(92567);
                    this.ChartButton = this.AddButton(text, ref column, ref top, new Action<ControlBase, Point>(this.ViewChartPlates), true, 2);
                }
                this.AddButton(StringTable.Lookup(92656), ref column, ref top, new Action<ControlBase, Point>(this.OpenAirportPage), true, 2).Highlighted = true;
                this.PlateButton = this.AddButton(StringTable.Lookup(92608), ref column, ref top, new Action<ControlBase, Point>(this.ShowAirportContextMenu), true, 2);
            }
            this.RefreshAirportInfo();
        }
		
        /// <summary>
        /// Rebuilds the info rows. It finds the METAR, sets the chart button state, asks the map
        /// and plate overlay to recheck, and then adds the text rows. The METAR lookup comes first
        /// because AddRunwayLabels reads ParsedMetar.
        /// </summary>
        private void RefreshAirportInfo()
        {
			if (this.contentPanel.Children != null)
			{
				// Runs backwards so that RemoveAt does not shift the children still to be visited.
				// Only LabelLayer children are removed, so buttons stay.
				for (int index = this.contentPanel.Children.Count - 1; index >= 0; index--)
				{
					LabelLayer label = this.contentPanel.Children[index] as LabelLayer;
					if (label != null)
					{
						this.contentPanel.Children.RemoveAt(index);
					}
				}
			}
			int top = this.RowSpacing;
			lorriRo.Airport.Header header = Owner.CurrentHeader;
			// Only METARs within 3 NM of the airport count, and the first result is used. When
			// none is found, both METAR fields are cleared.
			List<lorriRo.Weather.Metar.Stub> list = AppState.WeatherController.MetarsGeoSearch(header.Location, lorriRo.Distance.FromNauticalMiles(3.0));
			if (list.Count > 0)
			{
				this.MetarStub = list[0];
				// The stub is deserialised, given the stub's location, and then parsed in two
				// steps. Winds are read only after ParseDetails.
				this.ParsedMetar = lorriRo.Weather.Metar.Data.DeserializeItem(this.MetarStub);
				this.ParsedMetar.Location = this.MetarStub.Location;
				this.ParsedMetar.Parse(this.ParsedMetar.Text);
				this.ParsedMetar.ParseDetails();
			}
			else
			{
				this.MetarStub = lorriRo.Weather.Metar.Stub.Null;
				this.ParsedMetar = null;
			}
			lorriRo.Charts.AirportCharts airportCharts = lorriRo.Charts.AirportCharts.Create((string)header.AirportCode, header.State);
			if (this.ChartButton != null)
			{
				// The button is enabled when any charts exist, and also when plates or diagrams
				// are flagged as missing.
				this.ChartButton.Enabled = airportCharts.ArePlatesMissing || airportCharts.AreDiagramsMissing || (airportCharts.AllCharts.Count != 0);
			}
			// Both timers are reset to Time.Zero whenever the info is rebuilt.
			lorriRo.AviationMap.Instance.CurrentMap.TimeToSearchForClosestAirportToCenter = lorriRo.Time.Zero;
			lorriRo.Charts.Controller.PlateOverlay.Layer.TimeToCheckForNextPlate = lorriRo.Time.Zero;
			if (AppState.AppSettings.ShowPlatesOnMap)
			{
				lorriRo.Charts.Controller.AutoShowLastSelectedPlate(header, false);
			}
			
			// A null header gets a single coloured row and stops here, so the airport details are
			// never read.
			if (header.IsNull)
			{
				this.AddColoredRow(StringTable.Lookup(92621), OverlayBase.ValueStyle.Layout, OverlayBase.ValueStyle.TextColor, OverlayBase.ValueStyle.Theme, ref top);
				return;
			}
			lorriRo.Airport.Details moreInfo = header.MoreInfo;
			// Publishes the details as the globally selected airport before any rows are built.
			lorriRo.Airport.SelectedAirport = moreInfo;
			string airportName = (string)header.AirportName;
			// Long names are first shortened with three string replacements. If a name is still 18
			// or more characters, it is cut to 16 and a suffix is added, so a 25-character name
			// becomes 16 characters plus the suffix.
			if (airportName.Length >= 18)
			{
				airportName = airportName.Replace(StringTable.Lookup(92204), StringTable.Lookup(57169));
				airportName = airportName.Replace(StringTable.Lookup(92212), StringTable.Lookup(92161));
				airportName = airportName.Replace(StringTable.Lookup(92167), StringTable.Lookup(92174));
				if (airportName.Length >= 18)
				{
					airportName = airportName.Substring(0, 16) + StringTable.Lookup(43433);
				}
			}
			this.TextBrush = ((moreInfo.HasATC == lorriRo.Bool3.Yes) ? AtcStyle : NoAtcStyle);
			this.AddLine(header.AirportCode.ToString(), airportName, ref top, this.MinLineHeight);
			this.AddSection(StringTable.Lookup(92179), header.MoreInfo.Elevation.ToString() + StringTable.Lookup(20059), ref top);
			this.AddRunwayLabels(moreInfo, ref top);
			this.BuildFrequencyLines(moreInfo, ref top);
			if (Owner.IsPanelOpen)
			{
				this.Owner.ContentCanvas.RequestRender(StringTable.Lookup(92185));
			}
		}
		
        /// <summary>
        /// Adds the runway block. With no winds it shows a one-line summary of the longest runway.
        /// With winds it shows the best runway for the wind, a wind arrow, the wind speed or gust,
        /// and the length and surface. An airport with no runways adds nothing.
        /// </summary>
        private void AddRunwayLabels(lorriRo.Airport.Details details, ref int top)
        {
            if (details.Runways.Count == 0)
            {
                return;
            }
            LabelLayer block = this.AddWrappedBlock(StringTable.Lookup(92272), "", ref top, this.MaxLineHeight, 2 * this.MinLineHeight);
            lorriRo.AirportRunway runway;
            lorriRo.Angle windDirection = lorriRo.Angle.Null;
            lorriRo.Weather.Metar.ParsedWinds winds = null;
            // Without parsed winds, the longest runway is shown as plain text and no click handler
            // is attached.
            if ((this.ParsedMetar == null) || (this.ParsedMetar.Winds == null))
            {
                runway = details.LongestRunway;
                string summary = string.Concat(new object[] { runway.RunwayIDPair, StringTable.Lookup(36245), runway.SurfaceType1, StringTable.Lookup(35801), runway.Length.Feet, StringTable.Lookup(92589), runway.Width.Feet, StringTable.Lookup(20059) });
                block.Text = summary;
                return;
            }
            winds = this.ParsedMetar.Winds;
            windDirection = winds.Winddir;
            // Calm wind, with speed and gust both 0, is treated as having no direction. Runway
            // choice and end selection then fall back to the base direction.
            if ((winds.WindSpeed == 0) && (winds.GustSpeed == 0))
            {
                windDirection = lorriRo.Angle.Null;
            }
            // Clears LastText and places a PushButton inset 3 px on each side. Clicking it opens
            // the METAR details, the same as clicking the block.
            this.LastText.Text = null;
            this.LastText.AddControl<PushButton>(new PushButton(StringTable.Lookup(92272), new Rectangle(3, 3, this.LastText.Width - 6, this.LastText.Height - 6))).Click += new Action<ControlBase, Point>(this.OnMetarClicked);
            runway = details.GetBestRunway(windDirection, lorriRo.Data.AircraftProfile.Current);
            lorriRo.AirportRunway.DirectionalRunway direction;
            if (windDirection.IsNull)
            {
                direction = runway.BaseDirection;
            }
            else
            {
                // The difference is reduced to the range −180..180. C# % keeps the sign, so the
                // value starts within −360..360. The base end is used when the wind is within 90°
                // of it. Wind 200 against base 10 gives 190, which becomes −170, so the reciprocal
                // end is chosen.
                lorriRo.Angle difference = windDirection - runway.BaseDirection.TrueAngle;
                double differenceDegrees = difference.Degrees % 360.0;
                if (differenceDegrees > 180.0)
                {
                    differenceDegrees -= 360.0;
                }
                else if (differenceDegrees < -180.0)
                {
                    differenceDegrees += 360.0;
                }
                if (Math.Abs(differenceDegrees) < 90.0)
                {
                    direction = runway.BaseDirection;
                }
                else
                {
                    direction = runway.ReciprocalDirection;
                }
            }
            string runwayId = direction.ID;
            // Allows 16 px per character plus 4, so "27L" gives a width of 52. The arrow box
            // starts 2 px after it.
            int idWidth = 4 + 16 * runwayId.Length;
            block.Click += new Action<ControlBase, Point>(this.OnMetarClicked);
            block.IsActive = true;
            this.Owner.AddDragHandle(block);
            BitmapFont detailFont = FontScaling.Font16Bold;
            BitmapFont unitFont = FontScaling.Font11Regular;
            Rectangle idRect = new Rectangle(2, 2, idWidth, this.MinLineHeight - 2);
            LabelLayer idLabel = block.AddControl<LabelLayer>(new LabelLayer(runwayId, idRect, 0, FontScaling.Font18Bold, LabelStyle2, lorriRo.iColors.Black));
            idLabel.BorderPen = MapStyleCatalog.BlackPen1;
            idLabel.zxb = true;
            idLabel.ifv = true;
            idLabel.ifs = -2;
            Rectangle arrowRect = new Rectangle(2 + idWidth + 2, 2, idRect.Height, idRect.Height);
            this.WindArrow = block.AddControl<ShadedPaintLayer>(new ShadedPaintLayer(arrowRect, null, new Action<ControlBase, Graphics, Bitmap, Point>(this.DrawWindIndicator)));
            // Passes the chosen runway end to DrawWindIndicator, so the arrow is drawn relative to
            // that end.
            this.WindArrow.Tag = direction;
            Rectangle detailRect = idRect;
            detailRect.Y = idRect.Bottom + 4;
            detailRect.Width = 177;
            string detailText = string.Concat(runway.Length.Feet, StringTable.Lookup(59352), runway.SurfaceType1);
            LabelLayer detailLabel = this.AddOverlay(block, new LabelLayer(detailText, detailRect, 0, detailFont, null, lorriRo.iColors.Black));
            detailLabel.ifs = -3;
            detailLabel.zxb = true;
            detailLabel.ifv = true;
            BitmapFont windFont = FontScaling.Font18Bold;
            Rectangle windRect = arrowRect;
            windRect.X = arrowRect.Right + 5;
            windRect.Y -= 2;
            string windText;
            // A gust is shown only when it is above the steady speed. Speed 12 with gust 20 gives
            // "12", a separator, then "20". Otherwise only the speed is shown.
            if (winds.GustSpeed > winds.WindSpeed)
            {
                windText = string.Concat(winds.WindSpeed, StringTable.Lookup(46263), winds.GustSpeed);
            }
            else
            {
                windText = winds.WindSpeed.ToString();
            }
            Size windSize = windFont.MeasureLine(windText);
            windRect.Width = windSize.Width + 3;
            this.AddOverlay(block, new LabelLayer(windText, windRect, 0, windFont, null, lorriRo.iColors.Blue_Darker));
            // The unit label starts where the measured speed text ends, 3 px past its width, and
            // sits 2 px lower.
            windRect.X = windRect.Right;
            windRect.Width = 30;
            windRect.Y += 2;
            this.AddOverlay(block, new LabelLayer(StringTable.Lookup(92593), windRect, 0, unitFont, null, lorriRo.iColors.Blue_Darker));
        }
		
        /// <summary>
        /// Flags the map layer for relayout and opens the info panel for the stored METAR stub.
        /// </summary>
        private void OnMetarClicked(ControlBase sender, Point location)
        {
            AirportMapLayer.NeedsRelayout = true;
            AppServices.AppSettings.ShowInfoPanel(this.Owner.Position, this.MetarStub, false, false, false);
        }
		
        private LabelLayer AddOverlay(ControlBase parent, LabelLayer label)
        {
            label.ifv = true;
            label.zxb = true;
            parent.AddControl<LabelLayer>(label);
            return label;
        }
		
        /// <summary>
        /// Paint callback for WindArrow. It does nothing without a METAR.
        /// </summary>
        private void DrawWindIndicator(ControlBase control, Graphics graphics, Bitmap bitmap, Point origin)
        {
            lorriRo.Weather.Metar metar = this.ParsedMetar;
            if (metar == null)
            {
                return;
            }
            // control.Tag must be the DirectionalRunway set in AddRunwayLabels. The arrow angle is
            // measured from that end's true angle.
            lorriRo.Angle runwayAngle = (control.Tag as lorriRo.AirportRunway.DirectionalRunway).TrueAngle;
            lorriRo.Angle windAngle = this.ParsedMetar.Winds.Winddir;
            if (windAngle.IsValid)
            {
                // The wind direction is turned by 180° and normalised, so the arrow points the way
                // the wind blows.
                windAngle.Degrees += 180;
                windAngle.Normalize();
            }
            lorriRo.Angle relativeAngle;
            // An invalid direction or calm wind gives a null angle, so DrawBearingMarker draws its
            // text flag instead of an arrow.
            if (!windAngle.IsValid || (this.ParsedMetar.Winds.WindSpeed == 0 && this.ParsedMetar.Winds.GustSpeed == 0))
            {
                relativeAngle = lorriRo.Angle.Null;
            }
            else
            {
                relativeAngle = windAngle - runwayAngle;
            }
            // A fixed 1000 ft distance is passed, which is below 10 NM, so the one-decimal format
            // branch is taken.
            AirportMenuBuilder.DrawBearingMarker(control, relativeAngle, lorriRo.Distance.FromFeet(1000), origin, bitmap, graphics);
        }
		
        /// <summary>
        /// Draws a bearing arrow centred in the control, with a 20-unit shaft, a 6 px dot at the
        /// tip and two 9-unit barbs at ±40° from the tail. A null bearing draws a red text flag and
        /// returns.
        /// </summary>
        public static void DrawBearingMarker(ControlBase control, lorriRo.Angle bearing, lorriRo.Distance distance, Point origin, Bitmap bitmap, Graphics graphics)
        {
			if (bearing.IsNull)
			{
				BitmapFont.FontRenderer.DrawTextFlagged(StringTable.Lookup(92597), FontScaling.Font13Bold, bitmap, lorriRo.iColors.Red_Dark, origin.X, origin.Y + 1, false, 1f);
				return;
			}
			lorriRo.Angle angle = bearing;
			Point offset = lorriRo.MathUtil.Rotate(0.0, 10.0, angle);
			Pen pen = (Pen)MapStyleCatalog.DarkerBluePen2;
			Point center = new Point(origin.X + (control.Width >> 1), origin.Y + (control.Height >> 1));
			Point tail = new Point(center.X - offset.X, center.Y - offset.Y);
			Point tip = new Point(center.X + offset.X, center.Y + offset.Y);
			graphics.DrawLine(pen, tail.X, tail.Y, tip.X, tip.Y);
			Rectangle rectangle = new Rectangle(tip.X - 3, tip.Y - 3, 6, 6);
			graphics.FillEllipse((SolidBrush)ColorPalette.BlueDarker, rectangle);
			angle.Degrees += 40;
			offset = lorriRo.MathUtil.Rotate(0.0, 9.0, angle);
			graphics.DrawLine(pen, tail.X, tail.Y, tail.X + offset.X, tail.Y + offset.Y);
			angle.Degrees -= 80;
			offset = lorriRo.MathUtil.Rotate(0.0, 9.0, angle);
			graphics.DrawLine(pen, tail.X, tail.Y, tail.X + offset.X, tail.Y + offset.Y);
			// Distances of 10 NM and above are rounded to whole miles, and smaller ones to one
			// decimal. The length of the formatted text then selects the font.
			int decimals = (distance.InNauticalMiles >= 10.0) ? 0 : 1;
			string format = (distance.InNauticalMiles >= 10.0) ? StringTable.Lookup(38031) : StringTable.Lookup(43680);
			double nauticalMiles = distance.InNauticalMiles;
			double rounded = Math.Round(nauticalMiles, decimals);
			string distanceText = rounded.ToString(format);
			BitmapFont font;
			if (distanceText.Length >= 4)
			{
				font = FontScaling.Font9Regular;
			}
			else if (distanceText.Length >= 3)
			{
				font = (nauticalMiles >= 100.0) ? FontScaling.Font12Bold : FontScaling.Font13Bold;
			}
			else
			{
				font = FontScaling.Font14Bold;
			}
			font.MeasureLine(distanceText);
		}
    }
}
