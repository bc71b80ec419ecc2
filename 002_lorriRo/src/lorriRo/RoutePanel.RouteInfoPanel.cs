/*
 * Builds and paints a summary panel for one route waypoint that shows distance, time and fuel from
 * the start of the route in three columns. FillDetails picks the column positions and sets the
 * panel height, AddLines writes each column as a value label followed by a smaller unit label, and
 * RouteEntryList places those labels left to right. FormatTime rounds the time to whole minutes
 * and splits it into hours and minutes, and taps or clicks on altitude hand the location and
 * waypoint to the settings menu.
 */
using lorriRo;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

    partial class RoutePanel
    {
        public partial class RouteInfoPanel : ControlBase
        {
            /// <summary>
            /// The right edge of the panel's rows, in the parent's coordinates; the panel's own
            /// right edge while it has no rows.
            /// </summary>
            public int ContentRight
            {
                get
                {
                    if (Children == null || Children.Count == 0)
                        return Right;
                    // Child bounds are relative to the panel, so adding Left converts to parent
                    // coordinates: Left 10 and a farthest child right of 300 give 310.
                    return Left + Children.Max(c => c.Right);
                }
            }

            private void FillDetails(bool forPortrait)
            {
                // Portrait shifts all three columns right by detailWidth minus 384; landscape
                // keeps them at 4, 120 and 245.
                var offset = (forPortrait ? RoutePanel.detailWidth - 384 : 0);
                var top = 0;
                var distanceLeft = 4 + offset;
                var timeLeft = 120 + offset;
                var fuelLeft = 245 + offset;
                FooterRow = new RouteEntryList(RowHeight);
                AddLines(FooterRow, StringTable.Lookup(132935), SegmentColor, ValueFont, Waypoint.DistanceFromStart.InSelectedUnitsFormatted(), Waypoint.TimeOffsetFromStart, Waypoint.FuelBurnedSinceStart, distanceLeft, timeLeft, fuelLeft, ref top);
                top += RowHeight + 2;
                // The height is the single row plus a 2-pixel gap: with RowHeight 30, top goes
                // from 0 to 32.
                Height = top;
            }
            private void AddLines(RouteEntryList row, string label, iColor color, BitmapFont font, string distanceText, Time time, double fuel, int distanceLeft, int timeLeft, int fuelLeft, ref int top)
            {
                // AddEntry advances left past each value, so each unit label follows its value
                // directly, inset by 2 pixels top and bottom.
                int left = distanceLeft;
                var distanceUnits = Distance.GetUnitsAbbrev();
                row.AddEntry(this, label + distanceText, font, color, 0, ref left, top);
                row.AddEntry(this, distanceUnits, UnitFont, color, 2, ref left, top);

                string timeText, timeUnits;
                FormatTime(time, out timeText, out timeUnits);
                left = timeLeft;
                row.AddEntry(this, timeText, font, color, 0, ref left, top);
                row.AddEntry(this, timeUnits, UnitFont, color, 2, ref left, top);

                // A unit other than liters or pounds falls through to the last lookup, so any added
                // fuel unit gets that label unless it is handled here.
                var fuelUnits = (AppState.AppSettings.FuelingUnit == lorriRo.Application.Settings.FuelingUnits.Liters ? StringTable.Lookup(133001) : AppState.AppSettings.FuelingUnit == lorriRo.Application.Settings.FuelingUnits.Pounds ? StringTable.Lookup(132997) : StringTable.Lookup(20159));
                // Amounts below 2 use a different number format from larger ones.
                var format = fuel < 2 ? StringTable.Lookup(133005) : StringTable.Lookup(43680);
                var fuelText = fuel.ToString(format);
                left = fuelLeft;
                row.AddEntry(this, fuelText, font, color, 0, ref left, top);
                row.AddEntry(this, fuelUnits, UnitFont, color, 2, ref left, top);
            }
            private void FormatTime(Time time, out string value, out string units)
            {
                // Integer division drops fractional seconds, and 30 seconds or more rounds up:
                // 5,430,000 ms is 90 min 30 s, which becomes 91 min, shown as 1 hour 31 minutes.
                int totalSeconds = (int)(time.Milliseconds / 1000L);
                int minutes = totalSeconds / 60;
                int seconds = totalSeconds - minutes * 60;
                if (seconds >= 30)
                    minutes++;
                int hours = minutes / 60;
                minutes -= hours * 60;
                value = hours + StringTable.Lookup(34939) + minutes.ToString(StringTable.Lookup(55957));
                units = StringTable.Lookup(133010);
            }
            private void HandleTapAltitude(ControlBase sender, Point location)
            {
                SetAltitude(location);
            }
            private void HandleClickAltitude(ControlBase sender, Point location)
            {
                SetAltitude(location);
            }
            /// <summary>
            /// Tap and click both end here, passing a null coordinate, the touch point and this
            /// panel's waypoint to the altitude setting.
            /// </summary>
            private void SetAltitude(Point location)
            {
                lorriRo.Application.MainMenuController.SettingsMenu_SetAltitude(Coordinate.Null, location, Waypoint);
            }
            protected override void OnPaint(Graphics g, Bitmap bitmap, int x, int y)
            {
                // The rectangle is offset by the draw origin and is one pixel shorter than the
                // draw bounds.
                var rect = new Rectangle(x + DrawBounds.Left, y + DrawBounds.Top, DrawBounds.Width, DrawBounds.Height - 1);
                g.FillRectangle((SolidBrush)SegmentBrush, rect);
                g.DrawRectangle((Pen)SegmentPen, rect);
                // The base paint runs after the fill, so the child labels are drawn on top of the
                // background.
                base.OnPaint(g, bitmap, x, y);
            }
            public class RouteEntryList : List<LabelLayer>
            {
                public LabelLayer AddEntry(Container2 parent, string str, BitmapFont font, iColor color, int leftRight, ref int left, int top)
                {
                    var sz = font.MeasureLine(str);
                    // The label's width is the measured text plus 2 for inset entries or 3
                    // otherwise, and it is inset by leftRight on both edges: row height 30 with
                    // inset 2 gives top+2 and height 26.
                    var label = parent.AddControl<LabelLayer>(new LabelLayer(str, new Rectangle(left, top + leftRight, sz.Width + (leftRight > 0 ? 2 : 3), rowHeight - (2 * leftRight)), 0, font, null, color));
                    label.IsTransparent = true;
                    Add(label);
                    // The next entry starts one pixel inside this label's right edge, so
                    // neighbouring labels overlap by a pixel.
                    left = label.Right - 1;
                    return label;
                }
                public void CenterEntries(int top)
                {
                    foreach (var i in this)
                    {
                        // Each label is centered vertically in the row: a 26-pixel label in a
                        // 30-pixel row moves to top+2.
                        var offset = (rowHeight - i.Height) / 2;
                        i.Top = top + offset;
                    }
                }
                private int rowHeight;
                public RouteEntryList(int height)
                {
                    rowHeight = height;
                }
            }
        }
    }
