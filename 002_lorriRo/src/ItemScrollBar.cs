/*
 * Implements a horizontal slider that picks one element of an array, drawing a filled track, a
 * thumb bitmap and the formatted label of the chosen element. Pixel positions and indexes are
 * linked through pixelsPerIndex, a fixed-point value scaled by 256. SetScrollPosition turns a
 * position into selectedIndex and is the only member that raises ValueChanged. The mouse handlers
 * move the selection by clicks beside the thumb, jumps near either edge, 12-pixel steps when items
 * are dense, or ordinary dragging, using the thumb edges that DrawContent recorded on its last
 * draw.
 */
using System;
using System.Drawing;

using lorriRo;

internal class ItemScrollBar<T> : ControlBase
where T : struct
{
        private int offset;

        public int Offset
        {
               get
               {
                      return this.offset;
               }
               private set
               {
                      this.offset = value;
               }
        }
        
        public ThemeBrush Binding;
        public int MinScroll;
        public int MaxScroll;
        private int indexRange;
        /// <summary>
        /// Pixels per index times 256: with MaxScroll 198 and ten items (indexRange 9) it is 50688
        /// / 9 = 5632, i.e. 22 pixels per index.
        /// </summary>
        private int pixelsPerIndex;
        private static int thumbHalfWidth;
        public T[] Items;
        public int MaxIndex;
        private int trackWidth;
        private Func<T, string> formatItem;
 
        private int selectedIndex;
        private int scrollPosition;
 
        public ThemedPen BorderPen = MapStyleCatalog.BlackPen2;
        public int Step = 1;
 
        private int lastMouseX;
        private int dragStartPosition;
        private int thumbX;
        private int trackX;
        public bool IsDragging;
        private const int StepPixels = 12;
        /// <summary>
        /// thumbLeft and thumbRight are written by DrawContent and read by the mouse handlers, so
        /// they describe the thumb as last drawn and are zero before the first draw.
        /// </summary>
        private int thumbLeft;
        private int thumbRight;
        
        private static AlphaBitmap ThumbBitmap
        {
               get
               {
                      return SliderTrack.NightBitmap;
               }
        }

        private bool isStepping;

        public ItemScrollBar(Rectangle bounds, ThemeBrush background, ThemeBrush barBrush, int min, Func<T, string> func, T[] values)
        {
            this.Items = values;
            this.MaxIndex = this.Items.Length - 1;
            this.formatItem = func;
            // At least 1, so a one-item array (MaxIndex 0) does not cause a division by zero
            // below.
            this.indexRange = Math.Max(1, this.MaxIndex);
            this.Font = FontScaling.LargeCoordinateFont;
            ItemScrollBar<T>.thumbHalfWidth = ItemScrollBar<T>.ThumbBitmap.Width / 2;
            // Distance the thumb can travel: the bounds width less 2 and less one full thumb
            // width.
            this.MaxScroll = bounds.Width - 2 - 2 * ItemScrollBar<T>.thumbHalfWidth;
            this.pixelsPerIndex = (this.MaxScroll << 8) / this.indexRange;
            // Zero when MaxScroll * 256 is smaller than indexRange; forcing 1 keeps
            // SetScrollPosition from dividing by zero.
            if (this.pixelsPerIndex == 0)
            {
                Log.WarnLimited(StringTable.Lookup(116162), new object[] {
                    this.MaxScroll,
                    this.indexRange
                });
                this.pixelsPerIndex = 1;
            }
            this.trackWidth = bounds.Width - 6;
            // min is a pixel position, not an index, and sets the starting selectedIndex; this
            // call must follow the pixelsPerIndex setup because SetScrollPosition divides by it.
            this.SetScrollPosition(min, false);
            base.Initialize("", null, bounds, background, null);
            this.Binding = barBrush;
            this.TracksDrag = true;
        }

        public int SelectedIndex
        {
               get
               {
                      return this.selectedIndex;
               }
               set
               {
                    // Converts the index to a pixel position rounded to nearest: index 3 with
                    // pixelsPerIndex 5632 gives (16896 + 128) >> 8 = 66, which SetScrollPosition
                    // maps back to 3; out-of-range indexes end up clamped there.
                    int position = value * this.pixelsPerIndex + 128 >> 8;
                    this.SetScrollPosition(position, false);
                    // SetScrollPosition has normally stored the index already; this direct
                    // assignment only matters when rounding produced a different index, and it
                    // raises no ValueChanged.
                    if (value != this.selectedIndex && this.IsHighlighted && value >= 0 && value <= this.MaxIndex)
                    {
                           this.selectedIndex = value;
                    }
               }
        }

        public T SelectedItem
        {
               get
               {
                      return this.Items[this.selectedIndex];
               }
        }
        
        public int ScrollPosition
        {
            get
            {
                return this.scrollPosition;
            }
        }

        public void SetScrollPosition(int position, bool snapToStep)
        {
               try
               {
               this.scrollPosition = MathUtil.Clamp(position, 0, this.MaxScroll);
               // Position divided by pixelsPerIndex, rounded to nearest by adding half (128)
               // first: position 66 gives 17024 / 5632 = 3.
               int index = ((this.scrollPosition << 8) + 128) / this.pixelsPerIndex;
               index = MathUtil.Clamp(index, 0, this.MaxIndex);
               // With snapping the selection moves only by whole multiples of Step from the
               // current index, truncated toward zero: with Step 5 and index 10, a raw index of 13
               // stays 10 while 16 becomes 15.
               if (snapToStep)
               {
                   int steps = (index - this.selectedIndex) / this.Step;
                   if (Math.Abs(steps) < 1)
                   {
                       index = this.selectedIndex;
                   }
                   else
                   {
                       index = this.selectedIndex + steps * this.Step;
                   }
               }
               if (index != this.selectedIndex)
               {
                   this.selectedIndex = index;
                   this.Invalidate();
                   if (this.ValueChanged != null)
                   {
                      this.ValueChanged(this.selectedIndex);
                   }
               }
               }
               catch (Exception e)
               {
                      // Any exception is logged with the inputs; scrollPosition keeps whatever was
                      // assigned before the failure.
                      Log.Error(StringTable.Lookup(115760), new object[]{
                                   this.scrollPosition,
                                   position,
                                   this.pixelsPerIndex,
                                   this.Step,
                                   snapToStep,
                                   e
                      });
               }
        }
 
        public event Action<int> ValueChanged;

        protected override void OnMouseDown(int x, int y)
        {
               this.lastMouseX = x;
               // Anchors the drag: later moves measure x against this value and add their delta to
               // this position.
               this.dragStartPosition = this.ScrollPosition;
               base.OnMouseDown(x, y);
        }
        protected override void OnMouseClick(int x, int y)
        {
               base.OnMouseClick(x, y);
               // Clicks left of 20 pixels inside the thumb's left edge step down one index, clicks
               // past 20 pixels short of its right edge step up, and the middle does nothing; the
               // setter clamps both ends.
               if (x < this.thumbLeft + 20)
               {
                      this.SelectedIndex--;
                      return;
               }
               if (x <= this.thumbRight - 20)
               {
                      return;
               }
               this.SelectedIndex++;
        }
        
        protected override void OnMouseMove(int x, int y)
        {
            base.OnMouseMove(x, y);
            int deltaX = x - this.lastMouseX;
            // A move of more than 8 pixels within 15 pixels of the left edge jumps to MinScroll
            // and re-anchors (the right-edge case below mirrors it with MaxScroll); parent hosts
            // are notified only when not dragging.
            if (x <= this.ScreenLocation.X + 15 && Math.Abs(deltaX) > 8)
            {
                this.SetScrollPosition(this.MinScroll, false);
                this.lastMouseX = x;
                this.dragStartPosition = this.ScrollPosition;
                if (this.IsDragging)
                {
                    return;
                }
                this.Parent.NotifyHosts(new ControlBase[] {this});
                return;
            }
            if (x > this.Width + this.ScreenLocation.X - 15 && Math.Abs(deltaX) > 8)
            {
                this.SetScrollPosition(this.MaxScroll, false);
                this.lastMouseX = x;
                this.dragStartPosition = this.ScrollPosition;
                if (this.IsDragging)
                {
                    return;
                }
                this.Parent.NotifyHosts(new ControlBase[] {this});
                return;
            }
            // 3072 is 12 pixels times 256, so stepping applies only when items sit closer than 12
            // pixels apart and the pointer moves right while left of the thumb's right edge, or
            // left while right of its left edge.
            bool stepping = this.pixelsPerIndex < 3072 && (deltaX > 0 && x < this.thumbRight || deltaX < 0 && x > this.thumbLeft);
            if (stepping)
            {
                this.isStepping = true;
                // Each full 12 pixels moves one index, truncated toward zero, so -30 gives -2;
                // lastMouseX advances only by the 24 pixels consumed, letting the remaining 6
                // count toward the next step.
                int itemSteps = deltaX / 12;
                if (itemSteps == 0)
                {
                    return;
                }
                this.Invalidate();
                this.SelectedIndex += itemSteps;
                this.lastMouseX += itemSteps * 12;
                this.dragStartPosition = this.ScrollPosition;
                return;
            }
            // The first move after stepping only re-anchors, so travel already spent on steps is
            // not applied again as a drag.
            if (this.isStepping)
            {
                this.isStepping = false;
                this.lastMouseX = x;
                this.dragStartPosition = this.ScrollPosition;
                return;
            }
            // Ordinary drag: anchor position plus pointer travel, clamped to the scroll range,
            // then snapped by Step in SetScrollPosition.
            int newPosition = MathUtil.Clamp(this.dragStartPosition + deltaX, this.MinScroll, this.MaxScroll);
            if (this.ScrollPosition == newPosition)
            {
                return;
            }
            this.SetScrollPosition(newPosition, true);
            this.lastMouseX = x;
            this.dragStartPosition = this.ScrollPosition;
        }
        
        protected override void DrawContent(Graphics g, Bitmap bitmap, int x, int y)
        {
            this.DrawOffset = new Point(x, y);
            Rectangle rect = new Rectangle(this.Bounds.X + x, this.Bounds.Y + y, this.Bounds.Width, this.Bounds.Height);
            iGradientColor gradientColor = null;
            if (this.IsHighlighted)
            {
                gradientColor = (AppState.IsNightMode ? ItemScrollBar<T>.nightBackground : ItemScrollBar<T>.dayBackground);
            }
            if (gradientColor != null)
            {
                ImageUtility.GradientFill(bitmap, rect, gradientColor);
            }
            else if (this.BackgroundBrush != null)
            {
                g.FillRectangle((SolidBrush)this.BackgroundBrush, rect);
            }
            this.BorderPen = null;
            if (this.Binding != null && this.ScrollPosition >= 0)
            {
                int trackTop = this.Top + y + 2;
                this.trackX = this.Left + x + 4;
                // Fill length is the selected index in pixels, rounded to nearest. Pinning the
                // last index to MaxScroll covers truncation in pixelsPerIndex: with MaxScroll 100
                // and 300 items it is 85, and index 299 would reach only 99.
                int fillWidth = this.pixelsPerIndex * this.SelectedIndex + 128 >> 8;
                if (this.SelectedIndex == this.MaxIndex)
                {
                    fillWidth = this.MaxScroll;
                }
                int trackHeight = 20;
                int trackOffsetY = 12;
                ImageUtility.GradientFill(bitmap, new Rectangle(this.trackX, trackTop + trackOffsetY, this.trackWidth, trackHeight), ItemScrollBar<T>.frameGradient);
                Rectangle rectangle = new Rectangle(this.trackX - 1, trackTop + trackOffsetY + 1, fillWidth + 1, trackHeight - 2);
                ImageUtility.GradientFill(bitmap, rectangle, (iColor)this.Binding.ActiveBrush.Color, 0f, ItemScrollBar<T>.fillGradient);
                ImageUtility.GradientFill(bitmap, new Rectangle(this.trackX - 3, trackTop, 3, 42), ItemScrollBar<T>.frameGradient);
                ImageUtility.GradientFill(bitmap, new Rectangle(this.trackX + this.trackWidth - 1, trackTop, 3, 42), ItemScrollBar<T>.frameGradient);
                // The thumb starts where the fill ends, so it follows SelectedIndex rather than
                // the raw scroll position.
                this.thumbX = this.Left + x + fillWidth + 2;
                ImageUtility.DrawImage(ItemScrollBar<T>.ThumbBitmap, bitmap, g, new Rectangle(this.thumbX, trackTop - 1, ItemScrollBar<T>.ThumbBitmap.Width, ItemScrollBar<T>.ThumbBitmap.Height));
                // Hit area for clicks and stepping: starts 3 pixels in from the thumb bitmap's
                // left and spans 90 pixels.
                this.thumbLeft = this.thumbX + 3;
                this.thumbRight = this.thumbLeft + 90;
                string text = this.formatItem(this.SelectedItem);
                iColor color;
                if (text == StringTable.Lookup(10937))
                {
                    color = (iColor)iColors.Red_Dark;
                }
                else
                {
                    color = (iColor)iColors.Black;
                }
                BitmapFont font = this.Font;
                Size size = font.MeasureLine(text);
                // Centers the label in a 76-pixel band starting 8 pixels into the thumb: a
                // 40-pixel-wide label gets offset 18 and starts at thumbX + 26.
                int labelOffset = (76 - size.Width) / 2;
                BitmapFont.FontRenderer.DrawText(text, font, bitmap, (Color)color, this.thumbX + 8 + labelOffset, trackTop + 9, 1f);
            }
            if (this.BorderPen != null)
            {
                g.DrawRectangle((Pen)this.BorderPen, rect);
            }
            if (!string.IsNullOrEmpty(this.Text) && this.TextFont != null)
            {
                if (this.TextBounds.Height == 0)
                {
                    this.UpdateTextBounds();
                }
                Rectangle textRectangle = this.TextBounds;
                textRectangle.X += x;
                textRectangle.Y += y;
                BitmapFont.FontRenderer.DrawTextInRectangleFlagged(this.Text, this.TextFont, bitmap, (Color)this.TextColor, textRectangle, this.TextFlagged, this.TextScale);
            }
            base.DrawContent(g, bitmap, x, y);
        }
        private static iGradientColor dayBackground;
        private static iGradientColor nightBackground;
        private static iGradientColor fillGradient;
        private static iGradientColor frameGradient;
        /// <summary>
        /// Runs once per closed type T, so each ItemScrollBar&lt;T&gt; variant builds its own four
        /// gradients.
        /// </summary>
        static ItemScrollBar()
        {
            ItemScrollBar<T>.dayBackground = new iGradientColor(StringTable.Lookup(115833), (iColor)iColors.Yellow_VeryPale, 0.2f);
            ItemScrollBar<T>.nightBackground = new iGradientColor(StringTable.Lookup(115795), (iColor)iColors.Blue_DarkPale, 0.2f);
            ItemScrollBar<T>.fillGradient = new iGradientColor(StringTable.Lookup(116213), new iColor(iColors.Blue, iColors.Blue_Dark), 0.7f);
            ItemScrollBar<T>.frameGradient = new iGradientColor(StringTable.Lookup(115784), (iColor)iColors.Black, (iColor)iColors.Black);
        }
}
