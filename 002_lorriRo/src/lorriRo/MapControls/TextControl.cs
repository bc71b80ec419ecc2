/*
 * A map control that draws a string into a single overlay bitmap, centred and shrunk to fit, with
 * pressed-state colours and optional blinking. InitializeControl must add that overlay before Text
 * is set, because Text, BlinkTick and GenerateMessageImage all use Overlays[0]. Text changes and
 * mouse presses set needsRedraw and IsDirty. Render then calls GenerateMessageImage to rebuild the
 * bitmap. Blinking flips the overlay alpha every 1200 ms through a chain of delayed actions and
 * reports each step through NextBlink.
 */
namespace lorriRo.MapControls
{
    using System;
    using System.Drawing;

    public class TextControl : MapControl
    {
        public iColor MouseDownForeColor = iColors.Black;
        public iColor MouseDownBackColor = iColors.White;
        /// <summary>
        /// When set, a rectangle in this pen is drawn around the image edge after the text.
        /// </summary>
        internal ThemedPen outline;
        /// <summary>
        /// Null draws plain text; any colour switches to the outlined drawing call, which uses this
        /// colour for the outline.
        /// </summary>
        public iColor TextOutlineColor;
        private AlphaBitmap image;
        private string text;
        private iColor foreColor;
        private iColor backColor;
        private BitmapFont currentFont;
        private bool pressed;
        /// <summary>
        /// Cleared at the start of GenerateMessageImage, so a draw that throws is not retried until
        /// another change or a night-mode switch.
        /// </summary>
        private bool needsRedraw;
        private bool blinking;
        /// <summary>
        /// Night mode as of the last drawn image; a mismatch forces Render to redraw even when
        /// nothing else changed.
        /// </summary>
        private bool renderedNightMode;

        /// <summary>
        /// Receives the control and the overlay alpha after each toggle, 0 or 255, or 256 when Text
        /// is set and blinking stops.
        /// </summary>
        public event Action<TextControl, int> NextBlink;
        
        internal BitmapFont CurrentFont
        {
            get
            {
                return this.currentFont;
            }
            set
            {
                this.currentFont = value;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
                this.needsRedraw = true;
                this.IsDirty = true;
                // Setting text cancels blinking and restores full opacity; the pending BlinkTick
                // then sees blinking false and ends its chain.
                this.blinking = false;
                this.Overlays[0].AlphaFactor = 255;
                if (this.NextBlink != null)
                {
                    this.NextBlink(this, 256);
                }
            }
        }

        public iColor ForeColor
        {
            get
            {
                return this.foreColor;
            }
            set
            {
                this.foreColor = value;
            }
        }
        
        public iColor BackColor
        {
            get
            {
                return this.backColor;
            }
            set
            {
                this.backColor = value;
            }
        }

        public override void OnMouseDown(MapControl mapControl, int x, int y)
        {
            base.OnMouseDown(mapControl, x, y);
            // The pressed state changes colours only when Clickable is true.
            this.pressed = true;
            this.needsRedraw = true;
            this.IsDirty = true;
        }
        
        public override void OnMouseUp(MapControl mapControl, int x, int y)
        {
            this.pressed = false;
            this.needsRedraw = true;
            this.IsDirty = true;
            base.OnMouseUp(mapControl, x, y);
        }
        
        public override void InitializeControl()
        {
            // Adds the overlay that the other members reach as Overlays[0], with no bitmap;
            // GenerateMessageImage attaches one later.
            base.AddOverlay(StringLookup.Lookup(255997) + base.Name, null, base.AlphaFactor, base.Location.X, base.Location.Y);
        }

        public void EnableBlinking()
        {
            this.blinking = true;
            // Makes the first toggle at once rather than after 1200 ms.
            this.BlinkTick();
        }
        
        private void BlinkTick()
        {
            if (!this.blinking)
            {
                this.Overlays[0].AlphaFactor = 255;
                return;
            }

            // Toggles between fully transparent and fully opaque: 255 becomes 0, and 0 or anything
            // below it becomes 255.
            if (this.Overlays[0].AlphaFactor <= 0)
            {
                this.Overlays[0].AlphaFactor = 255;
            }
            else
            {
                this.Overlays[0].AlphaFactor = 0;
            }

            // Each tick schedules the next one, so the chain runs until blinking is false.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1200L), 
                                                   new Action(this.BlinkTick));
            if (this.NextBlink != null)
            {
                this.NextBlink(this, this.Overlays[0].AlphaFactor);
            }
        }
        
        public void GenerateMessageImage()
        {
            try
            {
                if (this.CurrentFont == null)
                {
                    this.CurrentFont = FontScaling.Font12Bold;
                }
                this.needsRedraw = false;

                // The bitmap is reused across redraws and only rebuilt, after disposing the old
                // one, when the control size no longer matches it.
                if (this.image == null || this.image.Width != this.Size.Width || this.image.Height != this.Size.Height)
                {
                    if (this.image != null)
                    {
                        this.image.Dispose();
                    }
                    this.image = new AlphaBitmap(StringLookup.Lookup(255946),
                                                 Bitmaps.Create(StringLookup.Lookup(255946), this.Size.Width, this.Size.Height, Bitmaps.PixelFormat));
                }
                this.Overlays[0].AlphaBitmap = this.image;

                bool showPressed = this.Clickable && this.pressed;
                iColor background = showPressed ? this.MouseDownBackColor : this.backColor;
                iColor foreground = showPressed ? this.MouseDownForeColor : this.foreColor;

                using (Graphics graphics = Graphics.FromImage(this.image.Bitmap))
                {
                    graphics.Clear((Color)background);

                    BitmapFont font = FontScaling.ScaleZoomFont(this.CurrentFont);
                    Size extent = font.MeasureLine(this.Text);
                    int fontSize = (int)font.Size;

                    // Shrinks one point at a time while the text overflows width minus 5 or height
                    // minus 2, stopping at 11. For example, a 14-point font measuring 120 wide in
                    // a 100-wide control tries 13, 12 and 11, then stops even if it is still too
                    // wide. The text is remeasured only when GetFont returns a different font.
                    while (fontSize > 11 &&
                           (extent.Width > this.Size.Width - 5 || extent.Height > this.Size.Height - 2))
                    {
                        fontSize--;
                        BitmapFont smaller = FontScaling.GetFont(fontSize, font.Style);
                        if (smaller != font)
                        {
                            font = smaller;
                            extent = font.MeasureLine(this.Text);
                        }
                    }

                    // Integer halving centres the text; width 101 with extent 40 gives 50 - 20 =
                    // 30, and oversized text gives a negative offset.
                    int left = this.Size.Width / 2 - extent.Width / 2;
                    int top = this.Size.Height / 2 - extent.Height / 2;

                    if (this.TextOutlineColor == null)
                    {
                        BitmapFont.FontRenderer.DrawText(this.Text, font, this.image.Bitmap, (Color)foreground, left, top, 1f);
                    }
                    else
                    {
                        BitmapFont.FontRenderer.DrawWithOutline(this.Text, font, this.image.Bitmap, (Color)foreground, (Color)this.TextOutlineColor, left, top, 1, 1f);
                    }

                    if (this.outline != null)
                    {
                        // Subtracting one keeps the right and bottom edges of the rectangle inside
                        // the bitmap.
                        graphics.DrawRectangle((Pen)this.outline, new Rectangle(0, 0, this.image.Width - 1, this.image.Height - 1));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged together with the text rather than rethrown, so Render
                // still records night mode and returns true.
                Log.Error(StringLookup.Lookup(255958), new object[] { this.Text, ex });
            }
        }
        
        public override bool Render()
        {
            // Redraws on a press or text change or when night mode differs from the last drawn image.
            if (!this.needsRedraw && this.renderedNightMode == lorriRo.AppContext.IsNightMode)
            {
                return false;
            }
            this.GenerateMessageImage();
            // Recorded after drawing, so later calls return false until another change or a
            // night-mode flip.
            this.renderedNightMode = lorriRo.AppContext.IsNightMode;
            return true;
        }
        
    }
}
