/*
 * Draws the contents of an airport or navaid marker cell and keeps its selection and weather state
 * current. DrawDistanceMarker draws a bearing arrow and a rounded distance label. DrawAirportIcon
 * and DrawNavaidIcon draw the symbol and identifier for the marker's target. PaintItem fills the
 * cell, draws its border and fills in the frequency text on first paint. RefreshWeather loads the
 * airport's details if they are not loaded yet, then gives the map layer the first METAR found
 * near the target. IsActive and ActiveMarker work as a pair: one shared reference decides which
 * marker is highlighted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal partial class AirportDisplay : FormBase, System.IDisposable, lorriRo.IForm, IAirportView
{
	public partial class AirportMarker : ControlBase
	{
		/// <summary>
		/// Draws inside the control's bounds at point: an outline box, an arrow along the bearing,
		/// and the distance text. The arrow pen switches with night mode.
		/// </summary>
		public static void DrawDistanceMarker(ControlBase control, lorriRo.Angle bearing, lorriRo.Distance distance, System.Drawing.Point point, System.Drawing.Bitmap bitmap, System.Drawing.Graphics g)
		{
		    g.DrawRectangle((System.Drawing.Pen) MapStyleCatalog.GrayPen1, new System.Drawing.Rectangle(point.X, point.Y + 1, control.Width, control.Height - 2));

		    lorriRo.Angle angle = bearing;
		    // tickXY is the offset returned by MathUtil.Rotate for (0, 20) at the bearing, and it
		    // sets the arrow's direction and length.
		    System.Drawing.Point tickXY = lorriRo.MathUtil.Rotate(0d, 20d, angle);
		    ThemedPen arrowPen = AppState.IsNightMode ? MapStyleCatalog.LightGrayPen2 : MapStyleCatalog.BlackPen2;

		    int tickYOffset = 24;
		    // Moves the arrow tip so the whole arrow stays inside the box. With Y = -20 the offset
		    // is 35 - 20 = 15. With Y = 20 it is 7 + 20 = 27. Between -12 and 18 it stays at 24.
		    if (tickXY.Y <= -12) tickYOffset = 35 + tickXY.Y; else if (tickXY.Y >= 18) tickYOffset = 7 + tickXY.Y;
		    System.Drawing.Point tickPoint = new System.Drawing.Point(point.X + 22, point.Y + tickYOffset);

		    // The tail is the tip minus the rotated offset, so the line runs from the tail toward
		    // the bearing. A 3x3 dot is drawn at the tip.
		    System.Drawing.Point tail = new System.Drawing.Point(tickPoint.X - tickXY.X, tickPoint.Y - tickXY.Y);
		    System.Drawing.Point head = tickPoint;
		    g.DrawLine((System.Drawing.Pen) arrowPen, tail.X, tail.Y, head.X, head.Y);
		    System.Drawing.Rectangle dot = new System.Drawing.Rectangle(head.X - 2, head.Y - 2, 3, 3);
		    g.DrawEllipse((System.Drawing.Pen) arrowPen, dot);
		    int top = point.Y + 2;
		    // Short 3-pixel vertical tick at the top edge of the box, directly above the arrow
		    // tip.
		    g.DrawLine((System.Drawing.Pen) arrowPen, tickPoint.X, top, tickPoint.X, top + 3);

		    // Two 9-pixel strokes start at the tail, one at the bearing plus 40 degrees and one at
		    // the bearing minus 40 degrees. The second step subtracts 80 because the first step
		    // already added 40.
		    angle.Degrees += 40;
		    tickXY = lorriRo.MathUtil.Rotate(0d, 9d, angle);
		    g.DrawLine((System.Drawing.Pen) arrowPen, tail.X, tail.Y, tail.X + tickXY.X, tail.Y + tickXY.Y);
		    angle.Degrees -= 80;
		    tickXY = lorriRo.MathUtil.Rotate(0d, 9d, angle);
		    g.DrawLine((System.Drawing.Pen) arrowPen, tail.X, tail.Y, tail.X + tickXY.X, tail.Y + tickXY.Y);

		    // At 10 nm or more the value is rounded to whole miles and formatted with one
		    // StringTable format string. Below 10 nm it keeps one decimal and uses another format.
		    // For example, 123.4 rounds to 123 and 7.46 rounds to 7.5.
		    int decimalPlaces = distance.InNauticalMiles >= 10d ? 0 : 1;
		    string distanceUnitsText = distance.InNauticalMiles >= 10d ? StringTable.Lookup(38031) : StringTable.Lookup(43680);
		    double nauticalMiles = distance.InNauticalMiles;
		    double numberValue = System.Math.Round(nauticalMiles, decimalPlaces);
		    string distanceText = numberValue.ToString(distanceUnitsText);

		    // Longer text gets a smaller font. Fewer than 3 characters uses 14 bold. Exactly 3
		    // uses 12 bold if the value is 100 or more, otherwise 13 bold. Four or more uses 9
		    // regular.
		    BitmapFont distanceFont = distanceText.Length < 3 ? FontScaling.Font14Bold : distanceText.Length < 4 ? (nauticalMiles >= 100d ? FontScaling.Font12Bold : FontScaling.Font13Bold) : FontScaling.Font9Regular;

		    System.Drawing.Size stringSize = distanceFont.MeasureLine(distanceText);
		    int width = stringSize.Width;
		    point.Y += 35;
		    // The text sits 35 pixels below the arrow area. Text of four or more characters, drawn
		    // in the small font, is moved down another 3 pixels.
		    int y = distanceText.Length < 4 ? 0 : 3;
		    BitmapFont.FontRenderer.DrawTextInRectangle(distanceText, distanceFont, bitmap, (System.Drawing.Color) lorriRo.iColors.UI.ButtonText, new System.Drawing.Rectangle(point.X, point.Y + y, width + 2, 18), 1f);

		    // Text of five or more characters leaves no room, so the unit suffix after the number
		    // is skipped.
		    if (distanceText.Length >= 5)
		        return;

		    // The suffix goes right after the measured number text. It uses a smaller font and a
		    // lower baseline when the number is three or four characters long.
		    BitmapFont formatTextFont = distanceText.Length < 3 ? FontScaling.Font8Regular : FontScaling.Font6Regular;
		    int stringNumberY = distanceText.Length < 3 ? 6 : 8;
		    int numberOffset = distanceText.Length >= 3 ? 0 : 2;
		    BitmapFont.FontRenderer.DrawTextInRectangle(StringTable.Lookup(10141), formatTextFont, bitmap, (System.Drawing.Color) lorriRo.iColors.UI.ButtonText, new System.Drawing.Rectangle(point.X + width + numberOffset, point.Y + stringNumberY, 20, 12), 1f);
		}

		/// <summary>
		/// Centres the icon for the target's navaid type horizontally, 8 pixels down. The object
		/// code goes centred 50 pixels down.
		/// </summary>
		private void DrawNavaidIcon(ControlBase control, System.Drawing.Graphics g, System.Drawing.Bitmap bitmap, System.Drawing.Point point)
		{
		    lorriRo.AlphaBitmap icon = lorriRo.NavDB.NavaidInfo.GetNavaidIcon(lorriRo.NavDB.NavaidInfo.ParseNavaidTypeCode(this.Target.ObjectType));
		    // Shifting right by one halves the spare width, which centres the icon.
		    int x = (control.Width - icon.Width) >> 1;
		    lorriRo.ImageUtility.DrawImage(icon, bitmap, g, new System.Drawing.Rectangle(point.X + x, point.Y + 8, icon.Width, icon.Height));

		    string code = this.Target.ObjectCode;
		    // Codes of seven or more characters are not drawn. Shorter codes get a smaller font as
		    // they get longer: 13 bold below five characters, 11 bold at five, 9 bold at six.
		    if (code.Length >= 7)
		        return;

		    BitmapFont font;
		    if (code.Length < 5)
		        font = FontScaling.Font13Bold;
		    else if (code.Length == 5)
		        font = FontScaling.Font11Bold;
		    else
		        font = FontScaling.Font9Bold;

		    // Measured with a 9999 width limit, then centred with a 1-pixel nudge to the left.
		    System.Drawing.Size textSize = font.MeasureWrapped(code, 9999);
		    int width = textSize.Width;
		    int textX = (control.Width - width) / 2 - 1;
		    BitmapFont.FontRenderer.DrawText(code, font, bitmap, (System.Drawing.Color) lorriRo.iColors.UI.ButtonText, point.X + textX, point.Y + 50, 1f);
		}

		/// <summary>
		/// Draws the airport symbol from airportData's flags: an ownership tag, a beacon icon, a
		/// surface/ATC icon, military marks, runway lines and the identifier.
		/// </summary>
		private void DrawAirportIcon(ControlBase control, System.Drawing.Graphics g, System.Drawing.Bitmap bitmap, System.Drawing.Point point)
		{
		    System.Drawing.Point startPoint = point;
		    startPoint.X = startPoint.X + 2;
		    // y starts at -7 and becomes 0 only when the beacon icon is drawn. It moves the main
		    // icon, the military marks and the runway centre down, and it controls the
		    // identifier's outline.
		    int y = -7;

		    // The first call loads all six icons. Later calls reuse them as long as plainIcon is
		    // non-null. The alternate icons without their own alpha source borrow AlphaFactors
		    // from their partner icon.
		    if (plainIcon == null)
		    {
		        plainIcon = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(159466), lorriRo.Constants.ImagesDir + StringTable.Lookup(159481));
		        plainIconAlt = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(157965));
		        plainIconAlt.AlphaFactors = plainIcon.AlphaFactors;
		        lightIcon = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(159437), lorriRo.Constants.ImagesDir + StringTable.Lookup(157986));
		        lightIcon.UsesNightModeBitmap = true;
		        heavyIcon = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(158030));
		        heavyIcon.AlphaFactors = lightIcon.AlphaFactors;
		        heavyIcon.UsesNightModeBitmap = true;
		        lightIconAlt = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(158052), lorriRo.Constants.ImagesDir + StringTable.Lookup(158072));
		        lightIconAlt.UsesNightModeBitmap = true;
		        heavyIconAlt = new lorriRo.AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(158009));
		        heavyIconAlt.AlphaFactors = lightIconAlt.AlphaFactors;
		        heavyIconAlt.UsesNightModeBitmap = true;
		    }

		    // Non-public airports that are not publicly owned get a short text tag in the top-left
		    // corner. Military ownership uses one StringTable entry and every other ownership uses
		    // another.
		    if (!airportData.IsPublic && airportData.Ownership != lorriRo.Airport.OwnershipType.PubliclyOwned)
		    {
		        string ownershipText = airportData.Ownership == lorriRo.Airport.OwnershipType.MilitaryOwned ? StringTable.Lookup(158119) : StringTable.Lookup(158115);
		        System.Drawing.Rectangle textRect = new System.Drawing.Rectangle(startPoint.X - 1, startPoint.Y, 18, 16);
		        BitmapFont.FontRenderer.DrawTextInRectangle(ownershipText, FontScaling.Font8Regular, bitmap, (System.Drawing.Color) lorriRo.iColors.UI.LabelText, textRect, 1f);
		    }

		    // The beacon icon is shown only without a high approach. The ATC flag picks between
		    // the two variants.
		    if (airportData.HasRotatingBeacon && !airportData.HasHighApproach)
		    {
		        lorriRo.AlphaBitmap towerIcon = airportData.HasATC ? plainIcon : plainIconAlt;
		        y = 0;
		        lorriRo.ImageUtility.DrawImage(towerIcon, bitmap, g, new System.Drawing.Rectangle(startPoint.X + 18, startPoint.Y + 1, towerIcon.Width, towerIcon.Height));
		    }

		    ThemeBrush markBrush = airportData.HasATC ? (AppState.IsNightMode ? ColorPalette.BlueDarker : ColorPalette.BlueDark) : (AppState.IsNightMode ? ColorPalette.PurpleDark2 : ColorPalette.Purple);

		    // Runway pen selection. Without a hard surface or high approach, the ATC flag picks
		    // alternatePen or outlineLine. Otherwise hoverLine is used for a high approach and
		    // defaultPen for a hard surface only.
		    ThemedPen runwayPen;
		    if (!airportData.HasHardSurface && !airportData.HasHighApproach)
		        runwayPen = airportData.HasATC ? alternatePen : outlineLine;
		    else
		        runwayPen = airportData.HasHighApproach ? hoverLine : defaultPen;

		    ThemedPen runwayOutlinePen = airportData.HasHighApproach ? outlinePen : null;

		    // High-approach airports draw only runway lines. The bitmap icon and the military
		    // marks are drawn only when there is no high approach.
		    if (!airportData.HasHighApproach)
		    {
		        // A hard surface picks the Alt icons and no hard surface picks the plain ones.
		        // Within each pair, ATC picks the heavy icon.
		        lorriRo.AlphaBitmap airportIcon = airportData.HasHardSurface ? (airportData.HasATC ? heavyIconAlt : lightIconAlt) : (airportData.HasATC ? heavyIcon : lightIcon);
		        lorriRo.ImageUtility.DrawImage(airportIcon, bitmap, g, new System.Drawing.Rectangle(startPoint.X + 4, startPoint.Y + 14 + y, airportIcon.Width, airportIcon.Height));

		        if (airportData.IsMilitary)
		        {
		            // The top mark is skipped when a beacon is present, because the beacon icon
		            // occupies that space.
		            if (!airportData.HasRotatingBeacon)
		                g.FillRectangle((System.Drawing.SolidBrush) markBrush, new System.Drawing.Rectangle(startPoint.X + 21, startPoint.Y + 8 + y, 10, 7));
		            g.FillRectangle((System.Drawing.SolidBrush) markBrush, new System.Drawing.Rectangle(startPoint.X + 21, startPoint.Y + 57 + y, 10, 4));
		            g.FillRectangle((System.Drawing.SolidBrush) markBrush, new System.Drawing.Rectangle(startPoint.X, startPoint.Y + 30 + y, 6, 10));
		            g.FillRectangle((System.Drawing.SolidBrush) markBrush, new System.Drawing.Rectangle(startPoint.X + 46, startPoint.Y + 30 + y, 6, 10));
		        }
		    }

		    // All runway lines are drawn as offsets from this point, 26 to the right of and 35
		    // below the start.
		    System.Drawing.Point center = new System.Drawing.Point(startPoint.X + 26, startPoint.Y + 35 + y);

		    // The outline pass runs first so the normal runway lines are drawn on top of it. Only
		    // the outline pass includes EnumerateRunwayLabels.
		    if (runwayOutlinePen != null)
		    {
		        foreach (AirportDisplay.LabelPair label in airportData.EnumerateLabels())
		            DrawDetailLine(g, label, center, runwayOutlinePen);
		        foreach (AirportDisplay.LabelPair label in airportData.EnumerateRunwayLabels())
		            DrawDetailLine(g, label, center, runwayOutlinePen);
		    }

		    foreach (AirportDisplay.LabelPair label in airportData.EnumerateLabels())
		        DrawDetailLine(g, label, center, runwayPen);

		    BitmapFont identifierFont = FontScaling.Font14Bold;
		    string identifierText = airportData.Identifier.StringValue;
		    System.Drawing.Size identifierSize = identifierFont.MeasureWrapped(identifierText, 9999);
		    int width = identifierSize.Width;
		    int textIndex = (control.Width - width) / 2 - 2;

		    // The white outline is drawn only in day mode when the beacon row is present (y is 0).
		    // Otherwise the identifier is drawn plainly, one pixel lower.
		    if (y >= 0 && !AppState.IsNightMode)
		        BitmapFont.FontRenderer.DrawWithOutline(identifierText, identifierFont, bitmap, (System.Drawing.Color) lorriRo.iColors.UI.ButtonText, lorriRo.iColors.White, startPoint.X + textIndex, startPoint.Y + 49, 2, 1f);
		    else
		        BitmapFont.FontRenderer.DrawText(identifierText, identifierFont, bitmap, (System.Drawing.Color) lorriRo.iColors.UI.ButtonText, startPoint.X + textIndex, startPoint.Y + 50, 1f);
		}

		/// <summary>
		/// Converts the coordinate's base units to pixels by an arithmetic shift right by 3, which
		/// divides by 8. The ref argument is raised to the point's squared distance from the origin
		/// when that is larger. For example, base units (80, 60) give the point (10, 7) and the
		/// value 149.
		/// </summary>
		private System.Drawing.Point FindClosestPoint(lorriRo.Coordinate center, ref int distance)
		{
		    System.Drawing.Point p = new System.Drawing.Point(center.Longitude.BaseUnits >> 3, center.Latitude.BaseUnits >> 3);
		    int squaredDistance = p.X * p.X + p.Y * p.Y;
		    if (squaredDistance > distance)
		        distance = squaredDistance;
		    return p;
		}

		/// <summary>
		/// LabelPair's X/Y fields give the start offset and its Width/Height fields give the end
		/// offset, both relative to point. They are line endpoints, not a size.
		/// </summary>
		private void DrawDetailLine(System.Drawing.Graphics g, AirportDisplay.LabelPair pair, System.Drawing.Point point, ThemedPen pen)
		{
		    g.DrawLine((System.Drawing.Pen) pen, point.X + pair.X, point.Y + pair.Y, point.X + pair.Width, point.Y + pair.Height);
		}

		/// <summary>
		/// After the base handling, the new size goes to the parent through OnKeyUp, and this
		/// marker becomes the active one.
		/// </summary>
		protected override void OnSizeChanged(int width, int height)
		{
		    base.OnSizeChanged(width, height);
		    if (this.Parent != null)
		        this.Parent.OnKeyUp(this, width, height);
		    this.IsActive = true;
		}

		protected override void OnLocationChanged(int x, int y)
		{
		    base.OnLocationChanged(x, y);
		}

		protected override void OnClientSizeChanged(int width, int height)
		{
		    base.OnClientSizeChanged(width, height);
		}

		/// <summary>
		/// On the first call with a valid header and empty airportData, the details are loaded
		/// through AirportCriteria.GetOrCreate and the runway/approach label is built. Later calls
		/// skip this step because the data is no longer empty.
		/// </summary>
		internal void RefreshWeather()
		{
		    if (this.ActiveHeader.IsValid && this.airportData.IsEmpty)
		    {
		        AirportDisplay.AirportCriteria.GetOrCreate(ref this.ActiveHeader, ref this.airportData);

		        string baseBearing = lorriRo.NavDB.StaticString.ConvertUint32ToString(this.airportData.RunwayBaseBearing);
		        string reciprocalBearing = lorriRo.NavDB.StaticString.ConvertUint32ToString(this.airportData.RunwayReciprocalBearing);
		        this.blankLabel.Text = baseBearing + StringTable.Lookup(61571) + reciprocalBearing + StringTable.Lookup(36245) + this.airportData.ApproachAltitude + StringTable.Lookup(43839);
		    }

		    // With a valid header the airport's weather location is searched within 2 nm.
		    // Otherwise the target's location is searched within 12 nm. The method returns early
		    // if the location is invalid or no stub list is loaded.
		    lorriRo.Coordinate location = this.ActiveHeader.IsValid ? this.airportData.WeatherLocation : this.Target.ObjectLocation;
		    System.Collections.Generic.List<lorriRo.Weather.Metar.Stub> stubList = AirportDisplay.metarStubs;

		    if (!location.IsValid || stubList == null)
		        return;

		    int searchDistance = this.ActiveHeader.IsValid ? 2 : 12;
		    lorriRo.GeoRectangle rect = new lorriRo.GeoRectangle(location, lorriRo.Distance.FromNauticalMiles(searchDistance));

		    // The first stub inside the rectangle wins and the loop ends. If no stub matches,
		    // CurrentMetar keeps its previous value.
		    foreach (lorriRo.Weather.Metar.Stub stub in stubList)
		    {
		        if (!rect.ContainsCoord(stub.Location))
		            continue;

		        lorriRo.Weather.Metar metar;
		        // The cache is keyed by the encoded airport ID, so each METAR is deserialized and
		        // parsed only once. Later markers get the cached object.
		        if (!AirportDisplay.metarCache.TryGetValue((ulong) stub.AirportID.EncodedValue, out metar))
		        {
		            metar = lorriRo.Weather.Metar.Data.DeserializeItem(stub);
		            metar.Location = stub.Location;
		            metar.Parse(metar.Text);
		            metar.ParseDetails();
		            AirportDisplay.metarCache.Add((ulong) stub.AirportID.EncodedValue, metar);
		        }

		        this.MapLayer.CurrentMetar = metar;
		        return;
		    }
		}

		/// <summary>
		/// Active markers are filled with HighlightFill and outlined, with the outline rectangle 3
		/// narrower and 3 taller. Inactive markers get divider lines instead.
		/// </summary>
		protected override void PaintItem(System.Drawing.Graphics g, System.Drawing.Bitmap bitmap, int offsetX, int offsetY)
		{
		    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(offsetX + this.Area.Left, offsetY + this.Area.Top, this.Area.Width, this.Area.Height);

		    if (this.IsActive)
		        g.FillRectangle((System.Drawing.SolidBrush) HighlightFill, rect);
		    else
		        g.FillRectangle((System.Drawing.SolidBrush) this.Background, rect);

		    if (this.IsActive)
		    {
		        rect.Width -= 3;
		        rect.Height += 3;
		        g.DrawRectangle((System.Drawing.Pen) SelectedLine, rect);
		    }
		    else
		    {
		        if (this.IsOverlapped)
		            g.DrawLine((System.Drawing.Pen) SelectedLine, rect.X, rect.Y, rect.Right - 1, rect.Y);

		        // The top divider is drawn only when detailHeight is 0. The bottom divider is
		        // always drawn for inactive markers.
		        int lineY = offsetY + this.Area.Top;
		        if (this.detailHeight == 0)
		            g.DrawLine((System.Drawing.Pen) DefaultLine, offsetX + this.Area.Left, lineY, offsetX + this.Area.Right, lineY);

		        lineY = offsetY + this.Area.Bottom;
		        g.DrawLine((System.Drawing.Pen) DefaultLine, offsetX + this.Area.Left, lineY, offsetX + this.Area.Right, lineY);
		    }

		    // This block runs only while the button text equals the StringTable 47022 entry. Each
		    // branch replaces that text, so later paints skip the block unless the new text equals
		    // it again.
		    if (this.chartsButton.Text == StringTable.Lookup(47022))
		    {
		        if (this.IsAirportType)
		        {
		            // An airport with no primary comm type shows empty text. With one type it
		            // shows that frequency. With two, the second frequency goes to bottomLabel.
		            if (this.airportData.PrimaryCommType == default(lorriRo.Airport.Details.CommFreqType))
		                this.chartsButton.Text = "";
		            else if (this.airportData.SecondaryCommType == default(lorriRo.Airport.Details.CommFreqType))
		                this.chartsButton.Text = this.FormatCommFreq(this.airportData.PrimaryCommType) + StringTable.Lookup(47022) + this.airportData.PrimaryCommFrequency;
		            else
		            {
		                this.chartsButton.Text = this.FormatCommFreq(this.airportData.PrimaryCommType) + StringTable.Lookup(47022) + this.airportData.PrimaryCommFrequency;
		                this.bottomLabel.Text = this.FormatCommFreq(this.airportData.SecondaryCommType) + StringTable.Lookup(47022) + this.airportData.SecondaryCommFrequency;
		            }
		        }
		        else if (this.Target.ObjectType == StringTable.Lookup(6224))
		        {
		            if (lorriRo.Constants.IsCompactLayout && lorriRo.Constants.IsPortraitMode)
		                this.chartsButton.Text = StringTable.Lookup(158123);
		            else
		                this.chartsButton.Text = StringTable.Lookup(158133);
		        }
		        else
		        {
		            // Other targets show their object type. For navaid results, the navaid
		            // frequency goes in bottomLabel when that label exists.
		            this.chartsButton.Text = this.Target.ObjectType;
		            lorriRo.NavDB.NavaidInfo.SearchResult navaid = this.Target as lorriRo.NavDB.NavaidInfo.SearchResult;
		            if (this.bottomLabel != null && navaid != null)
		                this.bottomLabel.Text = StringTable.Lookup(158085) + navaid.Navaid.Frequency + StringTable.Lookup(36853);
		        }
		    }

		    base.PaintItem(g, bitmap, offsetX, offsetY);
		}

		private string FormatCommFreq(lorriRo.Airport.Details.CommFreqType type)
		{
		    // Unicom gets a StringTable label. Every other comm type is shown by its enum name.
		    if (type == lorriRo.Airport.Details.CommFreqType.Unicom)
		        return StringTable.Lookup(158091);

		    return type.ToString();
		}

		internal static AirportDisplay.AirportMarker ActiveMarker
		{
			get
			{
				return activeInstance;
			}
			// Setting the marker also updates the map's highlighted fix. It uses the fix from the
			// display's selected result when that result is a fix search result. Otherwise, or
			// when the marker is null, the highlight is cleared.
			set
			{
				activeInstance = value;
				lorriRo.NavDB.FixInfo.SearchResult searchResult = activeInstance == null ? null : AirportDisplay.Instance.SelectedResult as lorriRo.NavDB.FixInfo.SearchResult;
				lorriRo.NavDB.NavaidLayer.HighlightedFix = searchResult != null ? searchResult.Fix : null;
			}
		}

		public bool IsOverlapped
		{
			get
			{
				// True when detailHeight is positive and the content element at index detailHeight
				// - 1 is an active marker. Any exception, including a bad index or a null cast
				// result, gives false.
				try
				{
					return this.detailHeight > 0 && (AirportDisplay.Instance.ContentPanel.Elements[detailHeight - 1] as AirportDisplay.AirportMarker).IsActive;
				}
				catch
				{
					return false;
				}
			}
		}

		public bool IsActive
		{
			get
			{
				return (object) ActiveMarker == (object) this;
			}
			set
			{
				// Setting the same value again does nothing, so the click sound and map refresh
				// happen only on a real change.
				if (value == this.IsActive)
					return;

				if (value)
				{
					// Activating first resets the previously active marker. It then updates the
					// route, flags the map as changed and plays a click.
					if (ActiveMarker != null)
					{
						if ((object) ActiveMarker != (object) this)
							ActiveMarker.ResetState();
					}
					this.UpdateRoute();
					lorriRo.AviationMap.Instance.SetMapChanged(StringTable.Lookup(158096));
					lorriRo.Platform.Instance.PlayClick();
				}
				else if ((object) ActiveMarker == (object) this)
				{
					this.ResetState();
				}

				// The active state uses BackgroundColor and the inactive state uses Text_Color.
				lorriRo.iColor iColor = value ? BackgroundColor : this.Text_Color;
				this.ApplyColor(iColor);
			}
		}
	}
}
