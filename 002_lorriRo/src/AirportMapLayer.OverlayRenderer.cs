/*
 * Builds one airport's info panel: picks the panel geometry from the screen size, sets the shared
 * text styles, and adds a runway overlay that shows wind split into components along and across
 * each runway end, plus hover and click handlers. CreateForRunway loads the arrow bitmaps once,
 * builds a layer that holds the METAR, and calls BuildRunwayLabel. That method adds one row per
 * runway end through AddWindArrow, which calls AddWindSpeedText once for each component.
 * DrawWindArrow paints later, as a layer callback that finds its runway end through the layer's
 * Tag. UpdateHoverState sets IsHovered and WasHovered, which OpenAirportDiagram reads to choose
 * between opening a diagram and showing the info panel.
 */
using System;
using System.Drawing;

using lorriRo;
using static lorriRo.Weather;
using static lorriRo.Charts;
using Controller = lorriRo.Charts.Controller;



// ======================================================================
internal partial class AirportMapLayer : FormBase
{
    // ======================================================================
    // One panel for an airport with data and weather.

    public partial class ActiveTool : OutlinedLayer
    {
        // ======================================================================
        public static void ComputeLayout(out Size imageSize,
                                         out Rectangle boxArea,
                                         out Rectangle titleArea,
                                         out Rectangle textArea,
                                         out Rectangle weatherArea)
        {
            // Fills all five out rectangles in one of two layouts. Each branch builds its
            // rectangles by moving a single x,y cursor step by step, so each area is placed
            // relative to the one built before it.
            int x, y;
            int boxWidth, boxHeight;
            int textWidth;

            // Narrow but tall screens get a portrait panel, 372x620, with the weather area below
            // the text. Every other screen gets a 630x300 landscape panel with the weather area on
            // the left.
            if (Constants.Width < 640 && Constants.Height >= 620)
            {
                int textBottom, weatherHeight;

                boxWidth = 372;
                boxHeight = 620;
                imageSize = new Size(boxWidth, boxHeight);

                // The box is 6 px smaller than the image in each direction and starts at (1,1),
                // leaving a margin for its outline.
                boxWidth -= 6;
                boxHeight -= 6;

                x = 1;
                y = 1;
                boxArea = new Rectangle(x, y, boxWidth, boxHeight);

                textWidth = 360;
                textBottom = 328;
                weatherHeight = 290;

                x += 3;
                y += 3;
                titleArea = new Rectangle(x, y, textWidth, 90);

                x += 3;
                y += 4;
                textWidth -= 2;
                // Traced: the title sits at (4,4), 360x90; the cursor moves to (7,8), so the text
                // area starts at y = 8 + 90 = 98, is 358 wide and 328 - 100 = 228 high.
                textArea = new Rectangle(x, y + titleArea.Height, textWidth, textBottom - 100);

                // The weather area starts just above textBottom and goes back to x = 4, giving it
                // the title's full width: 4, 327, 360 x 284.
                y = textBottom - 1;
                weatherArea = new Rectangle(x - 3, y, textWidth + 2, weatherHeight - 6);
                return;
            }

            int weatherWidth = 256;

            boxWidth = 630;
            boxHeight = 300;
            imageSize = new Size(boxWidth, boxHeight);

            boxWidth -= 6;
            boxHeight -= 6;

            x = 1;
            y = 1;
            boxArea = new Rectangle(x, y, boxWidth, boxHeight);

            textWidth = 360;

            x += 3;
            y += 3;
            // Traced: the weather area is (4,4), 256 x 287. The title starts 2 px to its right at
            // x = 262, and the text area starts at (265, 98), 358 x 194.
            weatherArea = new Rectangle(x, y, weatherWidth, boxHeight - 7);

            x += weatherWidth + 2;
            titleArea = new Rectangle(x, y, textWidth, 90);

            x += 3;
            y += 4;
            textWidth -= 2;
            textArea = new Rectangle(x, y + titleArea.Height, textWidth, boxHeight - 100);
        }

        // ------------------------------------------------------------------
        static ActiveTool()
        {
            // MarkerColor and DataBackgroundColor must be assigned before the styles below,
            // because those styles build brushes from them. DataStyle and ValueStyle both use the
            // DataBackgroundColor brush.
            MarkerColor         = new iColor(Color.Silver, iColors.Gray_Darker2);
            DataBackgroundColor = new iColor(iColors.White, iColors.Gray);

            CodeStyle  = new UIStyle(FontScaling.Font18Bold, iColors.UI.InfoForms.HeaderText, ThemeBrush.GetOrCreateFromIColor(iColors.UI.InfoForms.HeaderBackground));
            DataStyle  = new UIStyle(FontScaling.Font18Bold, iColors.UI.InfoForms.DataText, ThemeBrush.GetOrCreateFromIColor(DataBackgroundColor));
            LabelStyle = new UIStyle(FontScaling.Font14Regular, iColors.UI.InfoForms.LabelText, ThemeBrush.GetOrCreateFromIColor(MarkerColor));
            ValueStyle = new UIStyle(FontScaling.Font16Bold, iColors.UI.InfoForms.DataText, ThemeBrush.GetOrCreateFromIColor(DataBackgroundColor));
        }


        // ------------------------------------------------------------------
        public partial class OverlayRenderer : OutlinedLayer
        {
            /// <summary>
            /// Shared by every overlay instance. LoadBitmaps fills all four together the first time
            /// CreateForRunway runs.
            /// </summary>
            private static AlphaBitmap ArrowRightBitmap;
            private static AlphaBitmap ArrowLeftBitmap;
            private static AlphaBitmap GustArrowBitmap;
            private static AlphaBitmap CalmBitmap;

            /// <summary>
            /// Set once in the constructor. The build methods read the winds from it, and
            /// DrawWindArrow reads it again each time it paints.
            /// </summary>
            private Metar Metar;

            /// <summary>
            /// Height of one row in the overlay. Each runway row is this tall, and the overlay's
            /// Height is cut by it when a row is left out.
            /// </summary>
            private static int DefaultOffset;

            private static ThemeBrush BaseRunwayStyle;
            private static ThemeBrush ReciprocalRunwayStyle;

            /// <summary>
            /// Filled through the out parameter of AddWindArrow, one for each runway end that gets
            /// a row.
            /// </summary>
            private ShadedPaintLayer BaseWindArrow;
            private ShadedPaintLayer ReciprocalWindArrow;

            // ------------------------------------------------------------------
            private static void LoadBitmaps()
            {
                // Only ArrowRightBitmap is checked before loading, so all four must be assigned
                // together here.
                ArrowRightBitmap = LoadBitmap(StringTable.Lookup(92491));
                ArrowLeftBitmap  = LoadBitmap(StringTable.Lookup(92494));
                GustArrowBitmap  = LoadBitmap(StringTable.Lookup(92504));
                CalmBitmap       = LoadBitmap(StringTable.Lookup(92499));
            }

            // ------------------------------------------------------------------
            private static AlphaBitmap LoadBitmap(string n)
            {
                // The file path is built from the images directory, a looked-up prefix, the given
                // name and a looked-up suffix.
                AlphaBitmap bitmap = AlphaBitmap.CreateWithMask(Constants.ImagesDir +
                                                                StringTable.Lookup(92510) +
                                                                n +
                                                                StringTable.Lookup(45478));

                bitmap.UsesNightModeBitmap = true;

                return bitmap;
            }

            // ------------------------------------------------------------------
            public static OverlayRenderer CreateForRunway(
                AirportRunway iCurrentRunway,
                Metar metar,
                int imageXOffset,
                ref int imageYOffset)
            {
                // Loads the bitmaps lazily, on the first overlay created.
                if (ArrowRightBitmap == null)
                    LoadBitmaps();

                // The overlay starts one pixel above and left of the given offset and has a fixed
                // 352x92 size. BuildRunwayLabel may then reduce its height.
                OverlayRenderer layMetar = new OverlayRenderer(
                    new Rectangle(
                        imageXOffset - 1,
                        imageYOffset - 1,
                        352,
                        92),
                    metar);

                layMetar.BuildRunwayLabel(iCurrentRunway);
                // Moves the caller's offset to just below this overlay, so repeated calls stack
                // overlays vertically.
                imageYOffset = layMetar.Bottom + 1;

                return layMetar;
            }

            /// <summary>
            /// Column positions used by every row: labels start at MarginX, the first wind value
            /// sits at ColumnWidth and the second at WindColumnX.
            /// </summary>
            private int MarginX = 2, ColumnWidth = 100, WindColumnX = 225;
            private iColor LabelColor = new iColor(iColors.Black, iColors.Black);
            private OverlayRenderer(Rectangle r, Metar metar)
                :
                base(r, null)
            {
                this.Metar = metar;
            }

            // ------------------------------------------------------------------
            private void BuildRunwayLabel(AirportRunway currentRunway)
            {
                Angle windDir;
                BitmapFont dataFont, smallFont;
                int imageYOffset, itemHeight, labelWidth, dataWidth;
                Rectangle layoutArea, unitArea;
                string runwayIdStr, lengthStr, surfaceStr;

                // Lays out the first row (runway id, length x width with a unit, surface) and then
                // up to two wind rows, one per runway end. The overlay's Height is reduced to
                // match the number of rows.
                OutlinePen = MapStyleCatalog.GrayPen2;

                ///////////////////////////////////////////////////////////////

                var windInfo = this.Metar.Winds;

                windDir = windInfo.Winddir;
                dataFont = FontScaling.Font16Bold;
                smallFont = FontScaling.Font11Regular;

                imageYOffset = 2;
                itemHeight = DefaultOffset - 2;
                labelWidth = ColumnWidth - MarginX - 2;
                // The surface label fills from the second column to the right edge. With the 352
                // px width set by CreateForRunway this is 127 px.
                dataWidth = Width - WindColumnX;

                layoutArea = new Rectangle(MarginX, imageYOffset, labelWidth, itemHeight);

                ///////////////////////////////////////////////////////////////

                runwayIdStr = windDir.IsNull ? currentRunway.RunwayIDPair : StringTable.Lookup(22470);

                // When the METAR has no wind direction, the row starts with the runway's ID pair.
                // Otherwise it starts with a fixed looked-up string, because the runway IDs are
                // shown in the wind rows below.
                AddLabel(this, new LabelLayer(runwayIdStr, layoutArea, 0, FontScaling.Font14Regular, null, LabelColor));

                ///////////////////////////////////////////////////////////////
                // Runway length and width

                layoutArea.X = ColumnWidth - 20;
                lengthStr = currentRunway.Length.Feet + StringTable.Lookup(92589) + currentRunway.Width.Feet;
                // Sized to the measured text plus 3 px so the unit label can sit right after it.
                layoutArea.Width = dataFont.MeasureLine(lengthStr).Width + 3;

                AddLabel(this, new LabelLayer(lengthStr, layoutArea, 0, dataFont, null, LabelColor));

                // The unit label overlaps the value by 3 px and is 2 px shorter at top and bottom,
                // so its smaller font lines up inside the row.
                unitArea = layoutArea;
                unitArea.X = layoutArea.Right - 3;
                unitArea.Y += 2;
                unitArea.Height -= 4;

                AddLabel(this, new LabelLayer(StringTable.Lookup(20339), unitArea, 0, smallFont, null, LabelColor));

                ///////////////////////////////////////////////////////////////
                // Runway surface

                layoutArea.X = WindColumnX + 6;
                layoutArea.Width = dataWidth;
                surfaceStr = currentRunway.SurfaceType1.ToString();

                AddLabel(this, new LabelLayer(surfaceStr, layoutArea, 0, dataFont, null, LabelColor));

                ///////////////////////////////////////////////////////////////
                // Display direction/speed

                if (windDir.IsNull
                    || (windInfo.WindSpeed == 0 && windInfo.GustSpeed == 0))
                {
                    // Without a direction, or with both wind and gust speed at zero, only the
                    // first row is kept.
                    Height = DefaultOffset;
                    return;
                }

                AirportRunway.DirectionalRunway directionalRunway1,
                                                directionalRunway2;

                ///////////////////////////////////////////////////////////////

                Angle windVectorAngle = windDir - currentRunway.BaseDirection.TrueAngle;

                // The end that faces more than 90 degrees away from the wind's direction relative
                // to the base end comes first, but only if a reciprocal end exists. Example: wind
                // 250 and base end 070 differ by 180, so the reciprocal end gets the first wind
                // row.
                if ((Math.Abs(windVectorAngle.Degrees) > 90)
                    && !string.IsNullOrEmpty(currentRunway.ReciprocalDirection.ID))
                {
                    directionalRunway1 = currentRunway.ReciprocalDirection;
                    directionalRunway2 = currentRunway.BaseDirection;
                }
                else
                {
                    directionalRunway1 = currentRunway.BaseDirection;
                    directionalRunway2 = currentRunway.ReciprocalDirection;
                }

                ///////////////////////////////////////////////////////////////

                imageYOffset += DefaultOffset;

                AddWindArrow(directionalRunway1,
                             windInfo,
                             out BaseWindArrow,
                             imageYOffset,
                             BaseRunwayStyle);

                // A runway without a reciprocal ID gets only one wind row, so the third row is
                // removed from the height.
                if (string.IsNullOrEmpty(directionalRunway2.ID))
                {
                    Height = Height - DefaultOffset;
                    return;
                }

                ///////////////////////////////////////////////////////////////

                imageYOffset += DefaultOffset;

                AddWindArrow(directionalRunway2,
                             windInfo,
                             out ReciprocalWindArrow,
                             imageYOffset,
                             ReciprocalRunwayStyle);
            }

            // ------------------------------------------------------------------
            private void AddWindArrow(AirportRunway.DirectionalRunway rwyEnd,
                                      Metar.ParsedWinds wind,
                                      out ShadedPaintLayer windArrow,
                                      int imageOffsetY,
                                      ThemeBrush runwayStyle)
            {
                AlphaBitmap windDirBmp,
                            imageWind;

                Rectangle runwayTextArea, windImageArea;
                Angle arrowAngle;
                int bw, bh, arrowAngle_Y, arrowAngle_X;
                string runwayTextStr;

                // Adds one wind row for a runway end: a bordered ID box, a square layer that
                // DrawWindArrow paints, and two speed readouts scaled by the wind's components
                // across and along that end.
                runwayTextStr = rwyEnd.ID;

                // The ID box width grows 16 px per character. For example, "27L" gives 4 + 48 =
                // 52.
                bw = 4 + 16 * runwayTextStr.Length;
                bh = DefaultOffset - 2;

                runwayTextArea = new Rectangle(MarginX, imageOffsetY, bw, bh);

                LabelLayer lTextRunway = AddLabel(this, new LabelLayer(runwayTextStr, runwayTextArea, 0, FontScaling.Font18Bold, runwayStyle, (iColor)iColors.Black));

                lTextRunway.BorderPen = MapStyleCatalog.BlackPen1;
                lTextRunway.DrawsBorder = true;
                lTextRunway.UsesNightModeBitmap = true;
                lTextRunway.ifs = -2;

                // A square with the same height as the row, placed 2 px right of the ID box.
                windImageArea = new Rectangle(MarginX + bw + 2,
                                              imageOffsetY,
                                              runwayTextArea.Height,
                                              runwayTextArea.Height);

                windArrow = AddLayer(new ShadedPaintLayer(windImageArea, null, DrawWindArrow));
                // DrawWindArrow reads this Tag to find which runway end's angle to draw against.
                windArrow.Tag = rwyEnd;

                ///////////////////////////////////////////////////////////////////////

                arrowAngle = wind.Winddir - rwyEnd.TrueAngle;
                // The wind angle is taken relative to the runway end and turned by 180 degrees
                // before the sine and cosine are taken.
                arrowAngle.Degrees += 180;
                arrowAngle.Normalize();

                // The >>15 here and the >>10 in AddWindSpeedText together divide the product of
                // speed and trig value by 2^25. Only the sign is used below to choose images, and
                // then the absolute value is used as the scale.
                arrowAngle_Y = arrowAngle.SinOf_s25() >> 15;

                arrowAngle_X = arrowAngle.CosOf_s25() >> 15;

                ///////////////////////////////////////////////////////////////////////

                windDirBmp = (arrowAngle_Y > 0) ? GustArrowBitmap
                                                : CalmBitmap;

                imageWind = (arrowAngle_X > 0) ? ArrowRightBitmap
                                               : ArrowLeftBitmap;

                arrowAngle_Y = Math.Abs(arrowAngle_Y);
                arrowAngle_X = Math.Abs(arrowAngle_X);

                // The across component is shown at the first column and the along component at the
                // second column.
                AddWindSpeedText(wind, windDirBmp, arrowAngle_Y, ColumnWidth, imageOffsetY);

                AddWindSpeedText(wind, imageWind, arrowAngle_X, WindColumnX, imageOffsetY);
            }

            // ------------------------------------------------------------------
            private void AddWindSpeedText(Metar.ParsedWinds wind, AlphaBitmap imgWind, int windFactor, int columnX, int imageOffsetY)
            {
                BitmapFont textFont = FontScaling.Font18Bold;
                int imageSize = 28;

                // A 28 px square image starts 4 px left of the column.
                var windImageArea = new Rectangle(columnX - 4, imageOffsetY, imageSize, imageSize);
                var img = AddLayer(new ImageLayer2(windImageArea, null));
                img.AlphaImage = imgWind;

                ///////////////////////////////////////////////////////////////////////
                int valSize = wind.WindSpeed * windFactor >> 10, gustSize = wind.GustSpeed * windFactor >> 10;

                // The gust is shown after a looked-up separator only when its scaled value is
                // larger than the scaled steady speed.
                string strVal = gustSize > valSize ? valSize + StringTable.Lookup(46263) + gustSize :
                                valSize.ToString();

                // The value text overlaps the image by 2 px and is sized to its measured width
                // plus 3.
                Rectangle textLayout2Area = new Rectangle(windImageArea.Right - 2,
                                                          imageOffsetY,
                                                          textFont.MeasureLine(strVal).Width + 3,
                                                          imageSize);

                AddLabel(this, new LabelLayer(strVal, textLayout2Area, 0, textFont, null, LabelColor));

                // The unit label follows the value, overlapping it by 2 px, and is inset 2 px top
                // and bottom with a fixed width of 30.
                Rectangle textLayoutArea = textLayout2Area;
                textLayoutArea.X = textLayout2Area.Right - 2;
                textLayoutArea.Y += 2;
                textLayoutArea.Height -= 4;
                textLayoutArea.Width = 30;

                AddLabel(this, new LabelLayer(StringTable.Lookup(92593), textLayoutArea, 0, FontScaling.Font11Regular, null, LabelColor));
            }

            // ------------------------------------------------------------------
            private void DrawWindArrow(ControlBase l, Graphics g, Bitmap img, Point p)
            {
                // Paint callback for the square layer made in AddWindArrow. Nothing is drawn until
                // a METAR has been set.
                if (Metar == null)
                    return;

                Angle runwayTrueAngle = (l.Tag as AirportRunway.DirectionalRunway).TrueAngle,
                      windAngle,
                      arrowAngle;

                windAngle = Metar.Winds.Winddir;
                // Turns the wind direction by 180 degrees and normalizes it before taking it
                // relative to the runway end.
                windAngle.Degrees = windAngle.Degrees + 180;
                windAngle.Normalize();

                // An invalid direction, or zero wind and zero gust, passes Angle.Null so the
                // marker is drawn without a direction.
                if (!windAngle.IsValid
                    || ((Metar.Winds.WindSpeed == 0)
                        && (Metar.Winds.GustSpeed == 0)))
                {
                    arrowAngle = Angle.Null;
                }
                else
                {
                    arrowAngle = windAngle - runwayTrueAngle;
                }

                DrawNavaidMarker(l, arrowAngle, Distance.FromFeet(1000), p, img, g);
            }
        }


        // ------------------------------------------------------------------
        #region Events
        private void UpdateHoverState(ControlBase l, Point p)
        {
            // Converts the pointer into coordinates local to the current item, because ClickBounds
            // and HoverBounds are tested in item space.
            int y = p.Y - CurrentItem.Top;
            int x = p.X - CurrentItem.Left;

            IsHovered = ClickBounds.Contains(x, y);
            WasHovered = HoverBounds.Contains(x, y);

            if (IsHovered)
            {
                // Re-renders the item's bitmap with the hover state. ClickBounds is passed by ref,
                // so the renderer may replace it.
                ImageRenderer.Render(CurrentItem.ImageBitmap, CurrentItem, Airport, IsHovered, false, ref ClickBounds);
                Layer.ContentCanvas.DrawItems(new ControlBase[] { CurrentItem });
            }

            if (WasHovered)
            {
                // Outlines HoverBounds in dark red directly on the item's bitmap.
                using (Graphics g = Graphics.FromImage(CurrentItem.ImageBitmap))
                {
                    g.DrawRectangle((Pen)MapStyleCatalog.DarkRedPen2, HoverBounds);
                }
            }
        }

        // ------------------------------------------------------------------
        private void RedrawAirportImage(
            ControlBase l,
            Point p)
        {
            // Rebuilds the item bitmap with the current IsHovered value and redraws the item,
            // without recomputing the hover flags.
            ImageRenderer.Render(CurrentItem.ImageBitmap, CurrentItem, Airport, IsHovered, false, ref ClickBounds);
            Layer.ContentCanvas.DrawItems(new ControlBase[] { CurrentItem });
        }

        // ------------------------------------------------------------------
        private void OpenAirportDiagram(ControlBase l, Point p)
        {
            // Uses the flags set by UpdateHoverState. A click in ClickBounds zooms to the airport
            // and may open its diagram. A click only in HoverBounds opens the airport info
            // instead. Any exception is logged through ErrorLimited rather than passed on.
            lorriRo.Airport.Header aptInfo = Airport;

            try
            {
                if (IsHovered)
                {
                    AppState.Map.ZoomToAirportView(aptInfo);

                    // A diagram is shown only if the airport has one and the controller allows
                    // auto-showing it for this code.
                    bool showDiagram = aptInfo.MoreInfo.HasDiagram
                                    && Controller.ShouldAutoShowDiagram(aptInfo.AirportCode.StringValue);

                    if (showDiagram)
                    {
                        // When diagrams open full screen by default, the user's
                        // DefaultToShowAptDiagrams setting can still turn the automatic display
                        // off.
                        if (FileSet.DefaultDiagramsToFullscreen)
                        {
                            if (!AppState.AppSettings.DefaultToShowAptDiagrams)
                                showDiagram = false;
                        }
                    }

                    Log.Info(StringTable.Lookup(93905),
                             aptInfo.AirportCode,
                             aptInfo.MoreInfo.HasRealviewImage,
                             showDiagram);

                    if (showDiagram)
                    {
                        // Marks the diagram visible before opening it, either full screen with the
                        // airport's extra info or as a normal diagram at the click point.
                        Controller.SetAirportDiagramVisibility(aptInfo.AirportCode.StringValue, true);

                        if (FileSet.DefaultDiagramsToFullscreen)
                            GeorefPlateLayer._ShowFullScreen_Diagrams(aptInfo.Location, p, aptInfo.MoreInfo);
                        else
                            GeorefPlateLayer._ShowDiagram(aptInfo.Location, p, null);
                    }

                    // The settings panel is closed whether or not a diagram was shown.
                    AppServices.AppSettings.Close();
                }
                else
                {
                    if (WasHovered)
                        ShowAirportInfo();
                }

            }
            catch (Exception ex)
            {
                Log.ErrorLimited(StringTable.Lookup(92471), ex);
            }
        }


        // ======================================================================

        private void ShowAirportInfo()
        {
            Log.Info(StringTable.Lookup(92531), Airport.AirportCode);

            // Closes the route panel if one is open and closes the settings panel, then centers
            // the map on the airport and opens the plate panel for its location.
            if (RoutePanel.Instance != null)
                RoutePanel.Instance.Close();

            AppServices.AppSettings.Close();

            AviationMap.Instance.ShowOnMap(Airport.Location, 16, 15, 18, false, false);

            AppServices.AppSettings.OpenAirportPlatePanelForId(
                Airport.Location,
                StringTable.Lookup(83701),
                false);
        }
        #endregion Events
    }
}
