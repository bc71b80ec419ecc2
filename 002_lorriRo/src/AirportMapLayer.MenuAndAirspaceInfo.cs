/*
 * Two overlay panels nested in AirportMapLayer draw their content from the owner's state.
 * AirportMenuBuilder lays out clickable frequency rows and answers menu and button clicks; each
 * handler acts on Owner.CurrentHeader, and most close the owner window before or after passing the
 * work on. AirspaceInfoPanel shows one group of map-shape results at a time: Owner.MetaDataGroups
 * holds the groups, and Owner.RefreshCount picks which one is displayed. BuildContent creates the
 * header, detail and button elements and then calls UpdateShapeInfo. UpdateShapeInfo fills those
 * elements and assumes they exist.
 */
using lorriRo;
using static lorriRo.Adsb.NOTAM;
using static lorriRo.Airport;
using static lorriRo.Airspace;
using lorriRo.Application;
using lorriRo.Data;
using static lorriRo.Map;
using lorriRo.MapLayers;
using static lorriRo.MET;
using static lorriRo.NavDB;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

internal partial class AirportMapLayer : FormBase
{
    public partial class AirportMenuBuilder : AirportMapLayer.OverlayBase
    {
        /// <summary>
        /// Runs once before the type is first used and sets three shared brushes, each built from a
        /// pair of theme colours.
        /// </summary>
        static AirportMenuBuilder()
        {
            NoAtcStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Purple_Dark, iColors.Purple_Dark));
            AtcStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Blue_Dark, iColors.Blue_Darker));
            LabelStyle2 = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Green_PlaneIcon, iColors.Green));
        }

        /// <summary>
        /// Adds one row per comm frequency and moves y down by each row's height. The text of long
        /// entries is cut to fit, and only the first entry that stays long gets a taller block.
        /// </summary>
        private void BuildFrequencyLines(Details details, ref int y)
        {
            int maxCut = 0;
            int cutAt = 0;
            List<Details.CommFrequency> commFrequencies = new List<Details.CommFrequency>(details.GetCommFrequencies());
            // More than two frequencies use rows 4 pixels shorter so the list stays compact.
            int lineHeight = commFrequencies.Count > 2 ? MinLineHeight - 4 : MinLineHeight;
            bool wrapped = false;
            foreach (Details.CommFrequency current in commFrequencies)
            {
                int blockHeight = lineHeight;
                string str = current.Frequency;
                // The first long entry may use up to 69 characters. Once an entry has wrapped,
                // later entries are cut at 19, so any entry longer than 14 is cut to about 11 to
                // 19 characters.
                int limit = wrapped ? 19 : 69;
                // Because str.Length is then at least limit-4, the IndexOf start index limit-8 is
                // always within the string.
                if (str.Length > limit - 5)
                {
                    maxCut = MathUtil.Min(str.Length - 1, limit);
                    // Prefers to break at a space found from limit-8 onward. If the space is
                    // before limit-9 or past maxCut, the text is cut at maxCut instead. E.g. with
                    // limit 69 the cut falls around 61 to 68.
                    cutAt = str.IndexOf(' ', limit - 8);
                    // IndexOf returns -1 when there is no space, which is below limit-9, so cutAt
                    // falls back to maxCut.
                    if (cutAt < limit - 9 || cutAt > maxCut)
                        cutAt = maxCut;
                    // The suffix is only added when the cut actually shortens the text. For
                    // example, a 66-character entry with limit 69 gives maxCut 65, and with no
                    // space cutAt stays 65, which is not below 65. The entry is then kept whole.
                    if (cutAt < str.Length - 1)
                        str = str.Substring(0, cutAt) + StringTable.Lookup(49659);
                    // Only the first entry that stays longer than 19 characters gets extra height
                    // (lineHeight - 12) for its second line.
                    if (!wrapped && str.Length > 19)
                    {
                        wrapped = true;
                        blockHeight += lineHeight - 12;
                    }
                }
                // LastText is the element this call just added, so the link styling and the click
                // handler below must come after it. Every row opens the same airport details,
                // whichever frequency is clicked.
                AddWrappedBlock(current.Type.ToString(), str, ref y, blockHeight, blockHeight);
                this.LastText.IsActive = true;
                this.LastText.LinkColor = iColors.UI.TextLink_Dark;
                this.LastText.LinkFont = FontScaling.Font13BoldUnderline;
                this.LastText.Clicked += new Action<ControlBase, Point>(this.ShowAirportDetails);
            }
        }

        /// <summary>
        /// The owner window is closed only while an AirportDisplay instance exists. An invalid
        /// header stops the call before any details open.
        /// </summary>
        private void ShowAirportDetails(ControlBase sender, Point location)
        {
            if (AirportDisplay.Instance != null)
                this.Owner.CloseWindow();
            Header header = this.Owner.CurrentHeader;
            if (!header.IsValid)
                return;
            AppServices.AppSettings.OpenAirportDetails(this.Owner.CurrentHeader, false, true);
        }

        /// <summary>
        /// A null header gives no menu. The click point is moved into screen coordinates by adding
        /// the owner's ScreenOrigin before the menu opens there.
        /// </summary>
        private void ShowAirportContextMenu(ControlBase sender, Point point)
        {
            PopupMenu popupMenu = null;
            Header location = this.Owner.CurrentHeader;
            if (location.IsNull)
                return;
            point.X += this.Owner.ScreenOrigin.X;
            point.Y += this.Owner.ScreenOrigin.Y;
            popupMenu = new PopupMenu(StringTable.Lookup(92227), location.Location, point, this.Owner);
            popupMenu.AddItem(StringTable.Lookup(49642), null, new PopupMenu.MenuItemSelectedDelegate(this.ShowNearbyAirports));
            // Called right after the first item, so the nearby-airports entry is the one
            // highlighted.
            popupMenu.HighlightLastItem();
            popupMenu.AddItem<Header>(StringTable.Lookup(92276), StringTable.Lookup(49476), location, new Action<Coordinate, Point, Header>(this.SelectRunwayExtension));
            // At most one zoom entry is added. A Realview image is preferred over a diagram, and
            // both items call ZoomToAirport.
            if (location.MoreInfo.HasRealviewImage)
                popupMenu.AddItem<Header>(StringTable.Lookup(92243), StringTable.Lookup(41825), location, new Action<Coordinate, Point, Header>(this.ZoomToAirport));
            else if (location.MoreInfo.HasDiagram)
                popupMenu.AddItem<Header>(StringTable.Lookup(92332), StringTable.Lookup(55286), location, new Action<Coordinate, Point, Header>(this.ZoomToAirport));
            popupMenu.AddItem(StringTable.Lookup(92292), StringTable.Lookup(50416), new PopupMenu.MenuItemSelectedDelegate(this.AddAirportToPlan));
            popupMenu.AddItem(StringTable.Lookup(49212), StringTable.Lookup(49623), new PopupMenu.MenuItemSelectedDelegate(this.ShowAirportInfo));
            popupMenu.Show();
        }

        /// <summary>
        /// Opens the location editor for the coordinate the menu hands in. The click point and tag
        /// are not passed on.
        /// </summary>
        private void ShowAirportInfo(Coordinate location, Point point, object tag)
        {
            AppServices.AppSettings.ShowCustomLocationEditor(AppState.MainForm, location, null, null, false);
        }

        private void AddAirportToPlan(Coordinate location, Point point, object tag)
        {
            // Starts the default view's measure tool for the owner window. The menu's coordinate
            // is not passed on.
            AirportMapLayer.DefaultView.StartMeasureTool(this.Owner);
        }

        private void ZoomToAirport(Coordinate location, Point point, Header header)
        {
            AppState.Map.ZoomToAirportView(header);
            this.Owner.CloseWindow();
        }

        /// <summary>
        /// Closes the window first, then starts runway selection at the menu's click point for this
        /// airport.
        /// </summary>
        private void SelectRunwayExtension(Coordinate location, Point point, Header header)
        {
            this.Owner.CloseWindow();
            FlightPlan.ExtendRunway_SelectRunway(point, header);
        }

        /// <summary>
        /// The header is read before the window is closed. Its location centres the nearby search,
        /// and the search results are limited to filtered airports.
        /// </summary>
        private void ShowNearbyAirports(Coordinate location, Point point, object tag)
        {
            Header aaez = this.Owner.CurrentHeader;
            this.Owner.CloseWindow();
            Find.Filter.ResultsType = Find.ResultsType.FilteredAirports;
            Find.ShowNearbySearchResults(aaez.Location, false, null);
        }

        /// <summary>
        /// Switches the owner to another header by index. The map pans only when that airport is
        /// valid and lies outside the current map's extended bounds, and the airport info is
        /// refreshed in every case.
        /// </summary>
        private void CenterOnAirport(Coordinate location, Point point, int headerIndex)
        {
            this.Owner.HeaderIndex = headerIndex;
            Header aaez = this.Owner.CurrentHeader;
            if (aaez.IsValid && !AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr.ContainsCoord(aaez.Location))
                AviationMap.Instance.ShowOnMap(aaez.Location, false);
            this.RefreshAirportInfo();
        }

        /// <summary>
        /// Uses the same guard as ShowAirportDetails: it closes the window if an AirportDisplay
        /// exists and returns early on an invalid header.
        /// </summary>
        private void OpenAirportPage(ControlBase sender, Point location)
        {
            if (AirportDisplay.Instance != null)
                this.Owner.CloseWindow();
            Header aaez = this.Owner.CurrentHeader;
            if (!aaez.IsValid)
                return;
            AppServices.AppSettings.OpenAirportInfo(this.Owner.CurrentHeader);
        }

        private void ViewChartPlates(ControlBase sender, Point location)
        {
            // The click position is replaced by the owner's screen origin, so the plates menu
            // opens at the window corner rather than at the click.
            location.X = this.Owner.ScreenOrigin.X;
            location.Y = this.Owner.ScreenOrigin.Y;
            lorriRo.Charts.Menu.ViewPlates(location, this.Owner.CurrentHeader);
        }

        private void ViewChartOptions(ControlBase sender, Point location)
        {
            // Like ViewChartPlates, this anchors the options menu at the owner's screen origin and
            // not at the click point.
            location.X = this.Owner.ScreenOrigin.X;
            location.Y = this.Owner.ScreenOrigin.Y;
            lorriRo.Charts.Menu.ViewPlateOptions(location, this.Owner.CurrentHeader);
        }

        private void ZoomToAirportView(ControlBase sender, Point location)
        {
            // The window is closed before the map zooms to the current airport.
            this.Owner.CloseWindow();
            AppState.Map.ZoomToAirportView(this.Owner.CurrentHeader);
        }

        private void ShowFlightPlanMenu(ControlBase sender, Point location)
        {
            // Unlike the chart handlers, this passes the click location on unchanged.
            AirportMapLayer.DefaultView.ShowFlightPlanOptions(location, this.Owner, this.Owner.CurrentHeader);
        }
    }

    public partial class AirspaceInfoPanel : AirportMapLayer.OverlayBase
    {
        /// <summary>
        /// Created only in the non-compact view, so it stays null in compact view. UpdateShapeInfo
        /// checks for that before setting an image.
        /// </summary>
        private ImageLayer2 shapeIcon;
        private LabelLayer infoPanel;
        private LabelLayer detailPanel;
        private PushButton actionPanel;
        private PushButton severityPanel;
        /// <summary>
        /// Set by LoadShapeMetData to the first shape of the shown group after sorting.
        /// GetShapeStyle and GetShapeConditionText read it.
        /// </summary>
        private GeoShape currentShape;
        /// <summary>
        /// Reused text buffer, emptied at the start and near the end of UpdateShapeInfo.
        /// </summary>
        private StringBuilder infoText = new StringBuilder();

        /// <summary>
        /// The constructor is private, so instances are made only through this factory, which
        /// returns them typed as the base overlay.
        /// </summary>
        public static AirportMapLayer.OverlayBase Create(AirportMapLayer owner)
        {
            return new AirportMapLayer.AirspaceInfoPanel(owner);
        }

        private AirspaceInfoPanel(AirportMapLayer owner) : base(owner, AirspaceGradient)
        {
        }

        /// <summary>
        /// Met shapes of the ice, IFR, turbulence, lightning and SIGMET classes get fixed palette
        /// colours. The combined Turbulence|IFR value and every other shape use the layer's fill
        /// colour, darkened by ScaleColor. When the darkened colour equals the header's current
        /// colour, the existing brush is reused instead of a new one being fetched. The cast throws
        /// if result.Layer is not a LineShapeSectorLayer.
        /// </summary>
        private ThemeBrush GetShapeStyle(MetaDataResult result)
        {
            IMetShape val = this.currentShape as IMetShape;
            if (val != null)
            {
                switch (val.MetClass)
                {
                    case ClassTypes.Ice:
                        return ColorPalette.BlueDark;
                    case ClassTypes.IFR:
                        return ColorPalette.GrayDark;
                    case ClassTypes.Turbulence:
                        return ColorPalette.OrangeDark;
                    case ClassTypes.Turbulence | ClassTypes.IFR:
                        break;
                    default:
                        if (val.MetClass == ClassTypes.Lightning)
                            return ColorPalette.YellowBrown;
                        if (val.MetClass == ClassTypes.SIGMET)
                            return ColorPalette.RedDark;
                        break;
                }
            }
            ThemeBrush newcolors = ((LineShapeSectorLayer) result.Layer).GetFillBrush(result.Shape);
            Color color = this.ScaleColor(newcolors.ActiveColor);
            if (color != this.infoPanel.BackBrush.ActiveColor)
                return ThemeBrush.GetOrCreateFromColor(color);
            return this.infoPanel.BackBrush;
        }

        /// <summary>
        /// With no groups, only a message row is added and the other panel fields are left unset.
        /// Otherwise the header row is CellHeight+10 tall, and in the full view a 40-pixel icon box
        /// to its left pushes it 40 pixels right. The detail panel fills the space down to the
        /// button row.
        /// </summary>
        protected override void BuildContent()
        {
            int num = 0;
            int height = 1;
            if (this.Owner.MetaDataGroups.Count == 0)
            {
                this.AddColoredRow(StringTable.Lookup(92317), AirportMapLayer.OverlayBase.DataStyle.Background, AirportMapLayer.OverlayBase.DataStyle.TextColor, AirportMapLayer.OverlayBase.DataStyle.Font, ref height);
                return;
            }
            int panelHeight = CellHeight + 10;
            this.infoPanel = this.AddColoredRow(StringTable.Lookup(92406), AirportMapLayer.OverlayBase.HeaderStyle.Background, AirportMapLayer.OverlayBase.HeaderStyle.TextColor, AirportMapLayer.OverlayBase.ValueStyle.Font, ref height);
            this.infoPanel.Height = panelHeight;
            this.infoPanel.ShadowColor = (iColor) iColors.Black;
            this.infoPanel.HasShadow = true;
            if (!this.Owner.IsCompactView)
            {
                this.AddElement<OutlinedLayer>(new OutlinedLayer(new Rectangle(this.infoPanel.Left, this.infoPanel.Top + 1, 40, this.infoPanel.Height - 1), ColorPalette.GrayLighter2)).OutlinePen = MapStyleCatalog.DarkestGrayPen2;
                this.shapeIcon = this.AddElement<ImageLayer2>(new ImageLayer2(new Rectangle(this.infoPanel.Left + 2, this.infoPanel.Top + 12, 36, 36), null));
                this.infoPanel.Left += 40;
                this.infoPanel.Width -= 40;
            }
            height = this.infoPanel.Bottom;
            this.detailPanel = this.AddColoredRow("", AirportMapLayer.OverlayBase.ValueStyle.Background, AirportMapLayer.OverlayBase.ValueStyle.TextColor, AirspaceStyle, ref height);
            // height is reused as the top of the button row. For example, with OwnerHeight 300 and
            // CellHeight 30 the buttons sit at 260, and the detail panel ends 3 pixels above them.
            height = OwnerHeight - 10 - CellHeight;
            this.detailPanel.Height = height - 3 - this.detailPanel.Top;
            this.detailPanel.AutoSize = false;
            this.detailPanel.Ellipsis = true;
            // Two buttons share one row, each taking half of the inner width less 16 pixels.
            CellWidth = (InnerWidth - 16) / 2;
            num = 0;
            this.severityPanel = this.AddButton(StringTable.Lookup(92413), ref num, ref height, new Action<ControlBase, Point>(this.ShowAirspaceDetailsAt), true, 2);
            this.severityPanel.Highlighted = true;
            this.actionPanel = this.AddButton(this.BuildHeaderText(), ref num, ref height, new Action<ControlBase, Point>(this.CycleAirspaceList), true, 2);
            // The cycle button is shown only when there is more than one group to step through.
            if (this.Owner.MetaDataGroups.Count > 1)
                this.actionPanel.Highlighted = true;
            else
                this.actionPanel.Visible = false;
            this.UpdateShapeInfo();
        }

        /// <summary>
        /// Gives a 1-based position, so RefreshCount 0 with three groups reads as 1 of 3.
        /// </summary>
        private string BuildHeaderText()
        {
            return StringTable.Lookup(92362) + (this.Owner.RefreshCount + 1) + StringTable.Lookup(1870) + this.Owner.MetaDataGroups.Count + StringTable.Lookup(36853);
        }

        /// <summary>
        /// Sorts and filters the selected group in place, then takes its first entry as the current
        /// shape. An empty group or an out-of-range RefreshCount throws here, and UpdateShapeInfo's
        /// catch absorbs it.
        /// </summary>
        private List<MetaDataResult> LoadShapeMetData()
        {
            List<MetaDataResult> metaDataResultList = this.Owner.MetaDataGroups[this.Owner.RefreshCount];
            Processing.SortAndFilterAltitudes(metaDataResultList);
            MetaDataResult metaDataResult = metaDataResultList[0];
            this.currentShape = metaDataResult.Shape;
            return metaDataResultList;
        }

        /// <summary>
        /// Picks the condition text that becomes part of the shape icon's file name. For IFR
        /// shapes, the shape's own condition is kept only when it matches one specific entry.
        /// </summary>
        private string GetShapeConditionText()
        {
            IMetShape metShape = this.currentShape as IMetShape;
            if (metShape != null)
            {
                switch (metShape.MetClass)
                {
                    case ClassTypes.Ice:
                        return StringTable.Lookup(92372);
                    case ClassTypes.IFR:
                        if (metShape.Condition == StringTable.Lookup(41393))
                            return StringTable.Lookup(41393);
                        return StringTable.Lookup(92378);
                    case ClassTypes.Turbulence:
                        return metShape.IsMoreSevere ? StringTable.Lookup(92957) : StringTable.Lookup(92942);
                    case ClassTypes.Turbulence | ClassTypes.IFR:
                        break;
                    default:
                        if (metShape.MetClass == ClassTypes.Lightning)
                            return metShape.IsOutlook ? StringTable.Lookup(92987) : StringTable.Lookup(92969);
                        if (metShape.MetClass == ClassTypes.SIGMET)
                            return StringTable.Lookup(92969);
                        break;
                }
            }
            // Reached when the shape has no MetClass case that returns; uses the same
            // severe/normal pair as turbulence. If currentShape is not an IMetShape, metShape is
            // null here and the normal entry is used.
            return metShape != null && metShape.IsMoreSevere ? StringTable.Lookup(92957) : StringTable.Lookup(92942);
        }

        /// <summary>
        /// Refreshes the header, icon and detail text for the current group. Any exception skips
        /// the rest of the block, but the cycle button's text is still updated afterwards.
        /// </summary>
        private void UpdateShapeInfo()
        {
            try
            {
                this.infoText.Length = 0;
                List<MetaDataResult> metaDataResultList = this.LoadShapeMetData();
                MetaDataResult metaDataResult = metaDataResultList[0];
                this.infoPanel.BackBrush = this.GetShapeStyle(metaDataResult);
                // NOTAM shapes, met shapes and TFRs that carry a NOTAM count here. For them,
                // ellipsis is turned off and the severity button is always shown.
                bool isNotam = this.currentShape is NotamShape || this.currentShape is MetShape || (this.currentShape is TFR && ((TFR) this.currentShape).Notam != null);
                // This changes the shape's own Name, so the replacement persists beyond this
                // panel.
                if (this.currentShape.Name.Contains(StringTable.Lookup(93776)))
                    this.currentShape.Name = this.currentShape.Name.Replace(StringTable.Lookup(93776), StringTable.Lookup(103185));
                // Sets static highlight state on LineShapeSectorLayer and clears the highlighted
                // shapes, then marks the map changed so it redraws with the new highlight.
                LineShapeSectorLayer.HighlightedAirspaceName = this.currentShape.IdName;
                LineShapeSectorLayer.HighlightedAirspaceType = metaDataResult.Layer.LayerType;
                LineShapeSectorLayer.HighlightedShapes.Clear();
                AviationMap.Instance.SetMapChanged(StringTable.Lookup(93118));
                VectorLayer.Type layerType = metaDataResult.Layer.LayerType;
                string text = this.currentShape.Name;
                // Stadium TFRs get a fixed detail line and a prefixed name, and they skip the
                // per-result text further down.
                if (layerType == VectorLayer.Type.TFRStadium)
                {
                    this.infoText.AppendLine(StringTable.Lookup(93035));
                    text = StringTable.Lookup(93080) + text;
                }
                else if ((int) layerType >= 12 && (int) layerType <= 16)
                {
                    if (!text.Contains(layerType.ToString()))
                        text = text + StringTable.Lookup(48355) + layerType + StringTable.Lookup(36853);
                }
                else if (layerType == VectorLayer.Type.TFRs)
                {
                    TFR tfr = this.currentShape as TFR;
                    if (tfr != null)
                        this.infoText.AppendLine((tfr.IsActiveNow ? StringTable.Lookup(93126) : StringTable.Lookup(93162)) + tfr.DateRange);
                }
                if (!this.Owner.IsCompactView && this.shapeIcon != null)
                {
                    string condition = this.GetShapeConditionText();
                    this.shapeIcon.AlphaImage = ImageUtility.LoadBitmapFromFile(Constants.ImagesDir + StringTable.Lookup(93138) + condition + StringTable.Lookup(45478), null);
                }
                this.infoPanel.Text = text;
                this.infoPanel.UpdateLayout();
                if (layerType != VectorLayer.Type.TFRStadium)
                {
                    for (int index = 0; index < metaDataResultList.Count; ++index)
                        Processing.AppendText(metaDataResultList[index], this.infoText, false);
                    // Drops the last character that the appended text left in the buffer.
                    if (this.infoText.Length > 0)
                        this.infoText.Remove(this.infoText.Length - 1, 1);
                }
                this.detailPanel.Text = this.infoText.ToString();
                this.detailPanel.Ellipsis = !isNotam;
                // The text is measured 7 pixels narrower than the panel. The severity button
                // appears when the text would reach the panel height, or for NOTAM-type shapes.
                Size size = this.detailPanel.Font.MeasureWrapped(this.detailPanel.Text, this.detailPanel.Width - 7);
                this.severityPanel.Visible = size.Height >= this.detailPanel.Height | isNotam;
                this.infoText.Length = 0;
            }
            catch (Exception)
            {
            }
            this.actionPanel.Text = this.BuildHeaderText();
        }

        /// <summary>
        /// Darkens a colour by scaling each channel: to one half in night mode, otherwise to three
        /// quarters. For example, R=200 becomes 100 at night and 150 by day. The three-argument
        /// FromArgb makes the result fully opaque.
        /// </summary>
        private Color ScaleColor(Color color)
        {
            if (AppState.IsNightMode)
                return Color.FromArgb(color.R * 2 >> 2, color.G * 2 >> 2, color.B * 2 >> 2);
            return Color.FromArgb(color.R * 3 >> 2, color.G * 3 >> 2, color.B * 3 >> 2);
        }
    }
}
