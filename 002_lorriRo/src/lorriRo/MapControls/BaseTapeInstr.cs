/*
 * A tape-style instrument that draws a scrolling strip of tick tiles with chunk labels behind a
 * value box whose digits roll, odometer style, from the shown value to a new one.
 * InitializeControl sizes the control from BarSizes and calls CreateBar, which loads the tile,
 * value-box and optional bug images and builds plain black bar and bottom bitmaps. Derived classes
 * supply OnRender and the sizes, and can call the protected _Render with a value and a validity
 * flag. Each _Render call eases the value toward its target, advances the digit roll by elapsed
 * time, tiles the tape, draws labels, bug, value box and digits straight into the screen pixels,
 * then unlocks every bitmap it locked. State carried between frames lives in _prevVal,
 * _startVal/_stopVal, _scrollDir, _scrollOffset and the DigitCell array.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;

using lorriRo.Data;

namespace lorriRo.MapControls {
    public abstract class BaseTapeInstr : InstrumentControl {
        /// <summary>
        /// InitializeControl overwrites this with BarSizes[Info.Size]; its height plus BottomGap
        /// and BottomHeight gives the total control height.
        /// </summary>
        public Size BarSize = new Size(50, 100); // to be set in derived to total instr size
        public int BottomHeight = 16; // to be set
        /// <summary>
        /// In _Render a jump larger than this is cut so the drawn value lands this far short of the
        /// target: previous 0, target 100, limit 20 gives 80 this frame.
        /// </summary>
        protected int _maxValueScrolling = 20; // to be set

        /// <summary>
        /// Chooses the border image variant, which side the value box and digit strip sit on, and
        /// how labels are aligned.
        /// </summary>
        protected bool _isRightSide = true;

        AlphaBitmap _up;
        AlphaBitmap _bug;
        Bitmap _bar;
        Bitmap _bottom;
        AlphaBitmap _valBox;
        /// <summary>
        /// Value drawn in the previous frame; _Render eases from it toward the requested value.
        /// </summary>
        int _prevVal;
        bool _shortImages;
        bool _barShortImages;
        /// <summary>
        /// Vertical offset that centres the value box in the tape, set once _valBox is loaded.
        /// </summary>
        int _valBoxMYPos;
        public int BottomGap;

        /// <summary>
        /// Indexed directly by digit count, so only counts 0 to 6 fit.
        /// </summary>
        Bitmap[] _numCache = new Bitmap[7];

        /// <summary>
        /// Alpha factor used when blending the bar and bottom bitmaps onto the screen.
        /// </summary>
        int _valBoxBlitAlphaFactor = 96;
        /// <summary>
        /// One label chunk spans 10 * _gapSize pixels in the tape, bug and yFrac arithmetic.
        /// </summary>
        int _gapSize = 4;
        protected int _minDigits = 2; // minimum number of digits shown
        const int MaxScrollDigits = 6;
        /// <summary>
        /// Sign of the running digit roll; 0 means no roll is in progress.
        /// </summary>
        int _scrollDir;
        /// <summary>
        /// Number of low-order digit cells that roll; cells from this index upward are drawn still.
        /// </summary>
        int _scrollingDigits;
        /// <summary>
        /// Pixels the rolling digits have moved; the roll ends when its magnitude reaches
        /// _valBoxHeight.
        /// </summary>
        int _scrollOffset;
        int _valBoxHeight = 21;
        int _bigFontWidth = 16;
        int _smallFontWidth = 11;
        /// <summary>
        /// Cell 0 is the least significant digit; newChar holds the digit being shown, oldChar the
        /// digit rolling in.
        /// </summary>
        DigitCell[] _scrollVal = new DigitCell[MaxScrollDigits];
        int _startDigits;
        int _stopDigits;
        int _shownDigits;
        /// <summary>
        /// int.MinValue marks "no value", and InitVal then uses a placeholder string instead of a
        /// number.
        /// </summary>
        int _startVal = int.MinValue;
        int _stopVal = int.MinValue;
        Size _bigDigitSize;
        /// <summary>
        /// Time of the previous _Render call, used to turn elapsed milliseconds into roll pixels.
        /// </summary>
        Time _lastTicks = Time.ApplicationTime;
        /// <summary>
        /// Fractional pixel left over from the last frame so slow frame rates do not lose roll
        /// distance.
        /// </summary>
        float _rateFrac;
        bool _validState = true;

        internal BitmapFont labelFont = FontScaling.Font12Regular;
        internal BitmapFont digitFont = FontScaling.Font18Bold;
        internal BitmapFont smallDigitFont = FontScaling.Font14Bold;
        protected int _smallFontYOffset = 3;
        /// <summary>
        /// Value units covered by one label chunk (one tile row of the tape).
        /// </summary>
        protected int _chunkSize = 10;
        protected int _roundInterval;
        /// <summary>
        /// This many low-order digits are drawn with smallDigitFont and _smallFontWidth; the rest
        /// use the big font.
        /// </summary>
        protected int _smallFontDigits;
        protected int _skewOffset;
        protected int _bugValue;

        string _imageDir;
        protected bool _usesBug, _isBugShown;
        protected bool _moveValBox = false; // if true, then the box with the big digits gets moved instead of the tape

        protected abstract string ImageNamePrefix { get; }
        string GetImagePath(bool withPrefix, string name) {
            return GetImagePath(withPrefix, name, "");
        }
        string GetShortImagePath(bool withPrefix, string name) {
            return GetImagePath(withPrefix, name, StringTable.Lookup(247540));
        }
        /// <summary>
        /// Joins the image directory, the optional derived prefix, the name, a side-dependent
        /// border string and the suffix; all fixed pieces come from StringTable.
        /// </summary>
        string GetImagePath(bool withPrefix, string name, string suffix) {
            var prefix = withPrefix ? ImageNamePrefix : "";
            var border = _isRightSide ? StringTable.Lookup(46216) : StringTable.Lookup(20159);
            return _imageDir + prefix + StringTable.Lookup(246018) + name + border + suffix + StringTable.Lookup(45478);
        }

        /// <summary>
        /// Order matters: _size must be set before CreateBar, which sizes _bar and _bottom from it,
        /// and _valBox must exist before _valBoxMYPos and the digit positions are computed.
        /// </summary>
        public override void InitializeControl() {
            if (_imageDir == null) {
                _imageDir = Constants.ImagesDir + StringTable.Lookup(246023);
            }
            IsRenderedDirectToScreen = true;
            BarSize = BarSizes[Info.Size];
            // Total height is tape, gap and bottom strip stacked.
            _size = new Size(BarSize.Width, BarSize.Height + BottomGap + BottomHeight);
            _shortImages = true;
            base.ForcedRefreshMills = 500;
            CreateBar();
            _valBoxMYPos = (BarSize.Height - _valBox.Height) / 2;
            UpdateValBoxDigitXs();
        }

        /// <summary>
        /// Guarded on _bottom so the images and bitmaps are built only on the first call.
        /// </summary>
        void CreateBar() {
            if (_bottom == null) {
                var upName = StringTable.Lookup(246034);
                if (_shortImages) {
                    _up = new AlphaBitmap(GetImagePath(false, upName), GetShortImagePath(false, upName));
                } else {
                    _up = new AlphaBitmap(GetImagePath(false, upName));
                }
                var valBoxName = StringTable.Lookup(246040);
                _valBox = new AlphaBitmap(GetImagePath(false, valBoxName), GetShortImagePath(false, valBoxName));

                // The bar covers the control width not taken by the tick tile, one tile high, so
                // it tiles in step with _up.
                _bar = new Bitmap(Size.Width - _up.Width, _up.Height);
                _bottom = new Bitmap(Size.Width, BottomHeight);
                if (_usesBug) {
                    _bug = new AlphaBitmap(GetImagePath(false, StringTable.Lookup(246044)));
                }

                Graphics g = Graphics.FromImage(_bar);
                try {
                    g.FillRectangle(ColorPalette.Black, new Rectangle(0, 0, _bar.Width, _bar.Height));
                } finally {
                    if (g != null) ((IDisposable)g).Dispose();
                }

                Graphics bg = Graphics.FromImage(_bottom);
                try {
                    bg.FillRectangle(ColorPalette.Black, new Rectangle(0, 0, _bottom.Width, _bottom.Height));
                    // White line along the top edge of the bottom strip, separating it from the
                    // tape.
                    bg.DrawLine(MapStyleCatalog.WhitePen, 0, 0, _bottom.Width, 0);
                } finally {
                    if (bg != null) ((IDisposable)bg).Dispose();
                }

                labelFont = FontScaling.Font11Bold;
                digitFont = FontScaling.Font18Bold;
                // The measured size of a reference string sets the digit height used as roll
                // distance and the big digit width.
                _bigDigitSize = digitFont.MeasureWrapped(StringTable.Lookup(7825), 999);
                _valBoxHeight = _bigDigitSize.Height;
                _bigFontWidth = _bigDigitSize.Width;
                _smallFontYOffset = 3;
            }
            _barShortImages = _shortImages;
        }

        /// <summary>
        /// Returns the black digit-strip bitmap for a digit count, with a white border on top,
        /// bottom and the outer side, built once per count and kept in _numCache.
        /// </summary>
        Bitmap GetCachedNumber(int digitCount) {
            // Counts below the minimum share the minimum-size bitmap. digitCount indexes a 7-slot cache,
            // so it must not exceed 6.
            if (digitCount < _minDigits) return GetCachedNumber(_minDigits); // clamp at minimum digits

            Bitmap bmp = _numCache[digitCount];
            if (bmp != null) return bmp;

            // The first Math.Min(digitCount, _smallFontDigits) digits are sized at _smallFontWidth, the
            // rest at _bigFontWidth, plus 4 pixels of border.
            int large = Math.Min(digitCount, _smallFontDigits), small = digitCount - large;

            // With _smallFontDigits 1, a count of 3 and a big width of 16, large is 1 and small is
            // 2, so the width is 4 + 2*16 + 1*11 = 47.
            bmp = new Bitmap(4 /*border*/ + small * _bigFontWidth + large * _smallFontWidth, _valBox.Height);
            Graphics g = Graphics.FromImage(bmp);
            try {
                int imgHt = bmp.Height - 1, imgWid = bmp.Width - 1;
                g.FillRectangle(ColorPalette.Black, new Rectangle(0, 0, bmp.Width, bmp.Height));
                g.DrawLine(MapStyleCatalog.WhitePen, 0, 0, imgWid, 0);
                // Only the outer edge gets a vertical line; the inner edge joins the value box.
                if (_isRightSide) {
                    g.DrawLine(MapStyleCatalog.WhitePen, imgWid, 0, imgWid, imgHt);
                } else {
                    g.DrawLine(MapStyleCatalog.WhitePen, 0, 0, 0, imgHt);
                }
                g.DrawLine(MapStyleCatalog.WhitePen, 0, imgHt, imgWid, imgHt);
            } finally {
                if (g != null) ((IDisposable)g).Dispose();
            }

            _numCache[digitCount] = bmp;
            return bmp;
        }

        /// <summary>
        /// Digit x positions are absolute screen coordinates, so they must be recomputed whenever
        /// the control moves.
        /// </summary>
        protected override void OnLocationChanged() {
            base.OnLocationChanged();
            UpdateValBoxDigitXs();
        }

        /// <summary>
        /// Walks the cells right to left from a start x, subtracting each cell's font width, so
        /// cell 0 sits one width left of the start; with X 0 on the right side, _minDigits 2, one
        /// small digit and big width 16, the start is 37, cell 0 is at 26 and cell 1 at 10.
        /// </summary>
        void UpdateValBoxDigitXs() {
            int smallDigits = Math.Min(_minDigits, _smallFontDigits), bigDigits = _minDigits - smallDigits;
            _smallFontWidth = 11;
            // On the right side the start leaves room for the minimum digits after a 10-pixel
            // margin; on the left it is 13 pixels in from the right edge.
            int offset = _isRightSide ? this.Location.X + 10 + bigDigits * _bigFontWidth + smallDigits * _smallFontWidth : this.Location.X + this.Size.Width - 13;

            for (int k = 0; k < MaxScrollDigits; k++) {
                offset -= k < _smallFontDigits ? _smallFontWidth : _bigFontWidth;
                _scrollVal[k].xPosition = offset;
            }
        }

        /// <summary>
        /// Sets up a roll from the shown value to a new one: stores both as digit characters,
        /// counts how many low digits differ and records the direction.
        /// </summary>
        void InitVal(int startVal, int stopVal) {
            _scrollingDigits = 0;
            if (startVal != int.MinValue && _roundInterval > 1) {
                // Dead band: with _roundInterval 10 the limit is 50 >> 3 = 6, so changes of 6 or
                // less start no roll and leave _startVal and _stopVal as they were.
                if (Math.Abs(stopVal - startVal) <= _roundInterval * 5 >> 3) {
                    _scrollDir = 0;
                    _scrollOffset = 0;
                    return;
                }
                // Snaps both ends to the interval: 47 becomes 50 with interval 10; Math.Round
                // rounds halves to even, so 45 becomes 40.
                startVal = (int)Math.Round((float)startVal / _roundInterval) * _roundInterval;
                stopVal = (int)Math.Round((float)stopVal / _roundInterval) * _roundInterval;
            }
            _startVal = startVal;
            _stopVal = stopVal;

            var startText = _startVal == int.MinValue ? StringTable.Lookup(55245) : _startVal.ToString();
            var stopText = _stopVal == int.MinValue ? StringTable.Lookup(55245) : _stopVal.ToString();

            _startDigits = startText.Length;
            _stopDigits = stopText.Length;
            // Characters are stored from the right end of each string so index 0 is always the
            // units digit.
            for (int j = 0; j < MaxScrollDigits; j++) {
                if (j < _startDigits) {
                    _scrollVal[j].newChar = startText[startText.Length - j - 1];
                }
                if (j < _stopDigits) {
                    _scrollVal[j].oldChar = stopText[stopText.Length - j - 1];
                }
            }
            // When the lengths differ every digit rolls; otherwise the highest differing position
            // decides, so 129 to 131 rolls 2 cells and leaves the hundreds still.
            if (_startDigits != _stopDigits) {
                _scrollingDigits = Math.Max(_startDigits, _stopDigits);
            } else {
                for (int j = 0; j < _startDigits; j++) {
                    if (_scrollVal[j].newChar != _scrollVal[j].oldChar) {
                        _scrollingDigits = j + 1;
                    }
                }
            }
            _scrollDir = Math.Sign(_stopVal - _startVal);
            _scrollOffset = 0;
        }

        protected abstract bool OnRender();
        public abstract Size[] BarSizes { get; }

        public override bool Render() {
            return OnRender();
        }

        protected virtual BitmapData ScreenPixels {
            get { return AppState.Map.ScreenPixels; }
        }
        public override int MaxSize {
            get { return BarSizes.Length - 1; }
        }

        /// <summary>
        /// Draws one frame at the given value and returns false; all drawing goes into the screen
        /// pixel data between the lock and unlock steps.
        /// </summary>
        protected bool _Render(int val, bool isValid) {
            BitmapData screenData = ScreenPixels;
            BitmapData upData = null, barData = null, valData = null, numData = null, bugData = null, botData = null;
            var whereY = Location.Y;
            Bitmap screen = AviationMap.Instance.ImageManager.MergedImage;
            int leftX = Location.X;
            int tapeX = Location.X + (BarSize.Width - _up.Width);
            int rightX = Location.X + BarSize.Width - 14;

            // Small changes move 1 plus a quarter of the gap per frame: from 0 toward 10 the drawn
            // value goes 3, then 5, and so on.
            int diff = val - _prevVal;
            int scrollDir = Math.Sign(diff), scrollAmt = Math.Abs(diff);
            if (scrollAmt > _maxValueScrolling) {
                val -= scrollDir * _maxValueScrolling;
            } else if (scrollAmt > 0) {
                val = _prevVal + scrollDir * (1 + (scrollAmt >> 2));
            }

            // On becoming valid, _roundInterval is zeroed for one InitVal call so the dead band
            // and rounding are skipped and the last value is redrawn with no roll; on becoming
            // invalid every cell shows '-' with 3 digits.
            if (isValid != _validState) {
                if (isValid) {
                    _startDigits = 3;
                    int interval = _roundInterval;
                    _roundInterval = 0;
                    InitVal(_startVal, _startVal);
                    _roundInterval = interval;
                    _scrollDir = 0;
                } else {
                    _startDigits = 3;
                    _scrollDir = 0;
                    _scrollOffset = 0;
                    _scrollingDigits = 0;
                    for (int cell = 0; cell < MaxScrollDigits; cell++) {
                        _scrollVal[cell].newChar = '-';
                    }
                }
                _validState = isValid;
            }

            // When idle, a difference between the drawn value and the shown digits starts a new
            // roll.
            if (_scrollDir == 0) {
                if (isValid && val != _startVal) {
                    InitVal(_startVal, val);
                }
            } else {
                // Rolls at 0.12 pixels per millisecond: 50 ms gives 6 pixels, with any fraction
                // carried into the next frame.
                int ticks = (int)(Time.ApplicationTime.Milliseconds - _lastTicks.Milliseconds);
                float rate = 0.12f * ticks + _rateFrac;
                int ips = (int)rate;
                _rateFrac = rate - ips;
                _scrollOffset += ips * _scrollDir;

                // On finishing, the incoming digits become the shown ones and either the roll
                // stops or a new one chains toward the current value.
                if (Math.Abs(_scrollOffset) >= _valBoxHeight) { // all done
                    _startVal = _stopVal;
                    for (int k = 0; k < MaxScrollDigits; k++) {
                        _scrollVal[k].newChar = _scrollVal[k].oldChar;
                    }
                    _startDigits = _stopDigits;
                    if (_startVal == val) {
                        _scrollDir = 0;
                        _scrollOffset = 0;
                        _scrollingDigits = 0;
                    } else {
                        InitVal(_startVal, val);
                    }
                }
            }

            // Updated every frame, idle or not, so the next roll step measures only time since the
            // last frame.
            _lastTicks = Time.ApplicationTime;
            _prevVal = val;

            // When the value box moves instead of the tape, the tape is drawn as if at value 0.
            int yy = _moveValBox ? 0 : val;
            // Value at the top of the tape: half the tape height in pixels divided by 10 *
            // _gapSize pixels per chunk, times _chunkSize; height 96 with gap 4 and chunk 10 adds
            // 12.
            int yval = yy + _chunkSize * BarSize.Height / (10 * _gapSize * 2);
            // Rounds up to the next chunk boundary. With value 0: yval 12, topChunk 2, topChunkValue 20.
            int topChunk = (yval + _chunkSize - 1) / _chunkSize;
            int topChunkValue = topChunk * _chunkSize;

            int endY = Location.Y + BarSize.Height;
            // Extra pixel shift of 4 when the tape height is a multiple of 8, otherwise 2.
            int m4 = (BarSize.Height == (BarSize.Height >> 3 << 3)) ? 4 : 2;
            // Pixel row of the tile where drawing starts; continuing the example, 40 * (20 - 12) /
            // 10 + 4 = 36, wrapped into the tile with topChunk adjusted to match.
            int yFrac = 10 * _gapSize * (topChunkValue - yval) / _chunkSize + m4;
            if (yFrac >= _up.Height) {
                yFrac -= _up.Height;
                topChunk--;
            } else if (yFrac < 0) {
                yFrac += _up.Height;
                topChunk++;
            }
            _shownDigits = Math.Max(_startDigits, _stopDigits);
            if (_shownDigits < _minDigits) _shownDigits = _minDigits;
            Bitmap numCache = GetCachedNumber(_shownDigits);

            // Each lock is matched by an unlock in the finally block, which unlocks only the data
            // that was actually locked.
            try {
                upData = _up.Bitmap.LockBits(new Rectangle(0, 0, _up.Width, _up.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                valData = _valBox.Bitmap.LockBits(new Rectangle(0, 0, _valBox.Width, _valBox.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                numData = numCache.LockBits(new Rectangle(0, 0, numCache.Width, numCache.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                barData = _bar.LockBits(new Rectangle(0, 0, _bar.Width, _bar.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                botData = _bottom.LockBits(new Rectangle(0, 0, _bottom.Width, _bottom.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                if (_usesBug) {
                    bugData = _bug.Bitmap.LockBits(new Rectangle(0, 0, _bug.Width, _bug.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                }

                yval = whereY;
                int alphaBmpScreenX = (_isRightSide) ? leftX + _up.Width : leftX;
                // The first row draws the tile from row yFrac down, so the tape appears scrolled
                // by that many pixels.
                ImageUtility.AlphaBlend(screen, screenData, _bar, barData, 0, yFrac, _bar.Width, _bar.Height - yFrac, alphaBmpScreenX, yval, _valBoxBlitAlphaFactor, Color.Magenta);
                int upTileX = _isRightSide ? leftX : tapeX;
                ImageUtility.AlphaBlend(screen, screenData, _up.Bitmap, upData, 0, yFrac, _up.Width, _up.Height - yFrac, upTileX, yval, 256, _up.AlphaFactors);
                ImageUtility.AlphaBlend(screen, screenData, _bottom, botData, leftX, yval + BarSize.Height + BottomGap, _valBoxBlitAlphaFactor, Color.Magenta);
                yval = whereY + (_up.Height - yFrac);
                int calcEndY = yval + _up.Height;
                // Whole tiles are drawn while a full tile still fits above endY; the last partial
                // tile is cropped to the remaining height.
                while (calcEndY < endY) {
                    ImageUtility.AlphaBlend(screen, screenData, _bar, barData, alphaBmpScreenX, yval, _valBoxBlitAlphaFactor, Color.Magenta);
                    ImageUtility.AlphaBlend(screen, screenData, _up.Bitmap, upData, upTileX, yval, 256, _up.AlphaFactors);
                    yval += _up.Height;
                    calcEndY = yval + _up.Height;
                }
                int remainder = endY - yval;
                ImageUtility.AlphaBlend(screen, screenData, _bar, barData, 0, 0, _bar.Width, remainder, alphaBmpScreenX, yval, _valBoxBlitAlphaFactor, Color.Magenta);
                ImageUtility.AlphaBlend(screen, screenData, _up.Bitmap, upData, 0, 0, _up.Width, remainder, upTileX, yval, 256, _up.AlphaFactors);

                /* Markers */
                int labelChunk = topChunk;
                // Labels start 7 pixels above the first tile boundary and go down one chunk per
                // tile row.
                yval = whereY - yFrac - 7;
                while (yval < endY) {
                    int signShift = 0;
                    if (labelChunk < 0)
                        signShift = 4;
                    int labelValue = (labelChunk * _chunkSize);
                    var ss = labelValue.ToString();
                    // Rough label width at 10 pixels per character plus 1, used to right-align
                    // labels on the left-side layout.
                    int xes = 1 + ss.Length * 10;
                    int labelX = _isRightSide ? alphaBmpScreenX + 2 - signShift : rightX - xes + signShift;
                    int height = endY - yval;
                    string label = ss;
                    BitmapFont effectiveDrawTarget = labelFont;
                    BitmapData pixelTarget = screenData;
                    Color colour = iColors.White;
                    int offsetX = labelX;
                    int offsetY = yval;
                    int x = 100;
                    int maxY = height;
                    bool draw50PercentGray = false;
                    float desaturationFraction = 1f;
                    int top = this.Location.Y;
                    BitmapFont.FontRenderer.RenderGlyphs(label, effectiveDrawTarget, pixelTarget, colour, offsetX, offsetY, x, maxY, draw50PercentGray, desaturationFraction, top);

                    labelChunk--;
                    yval += _up.Height;
                }

                int valBoxY = whereY + _valBoxMYPos;
                int valBoxShift = 0;
                if (_moveValBox) {
                    // With the tape fixed at 0, the box shifts by val * tile height / chunk,
                    // clamped to 4 pixels plus half the free space above or below it.
                    valBoxShift = (val - yy) * _up.Height / _chunkSize;
                    m4 = 4 + ((BarSize.Height - _valBox.Height) >> 1); // max shift
                    valBoxShift = MathUtil.Clamp(valBoxShift, -m4, m4);
                    valBoxY -= valBoxShift;
                }
                if (_usesBug) {
                    if (_isBugShown) {
                        int bugOffset;
                        if (_moveValBox) {
                            // Pixel distance of the bug from the box centre at 10 * _gapSize
                            // pixels per chunk: value 100, bug 80, gap 4, chunk 10 gives 80
                            // pixels.
                            bugOffset = -_bugValue * (_gapSize * 10) / _chunkSize;
                        } else {
                            bugOffset = (val - _bugValue) * (_gapSize * 10) / _chunkSize;
                        }
                        int level = _isRightSide ? -2 : Size.Width - _bug.Width + 2;
                        int yyyy = _bug.Height;
                        int point = _valBoxMYPos + 22;
                        // The bug is clamped to 22 pixels past the box travel; beyond _valBoxMYPos
                        // it is cropped at the bottom or, going the other way, its top rows are
                        // cut and it is moved down to stay inside the tape.
                        bugOffset = MathUtil.Clamp(bugOffset, -point, point);
                        int toY = 0;
                        if (bugOffset > _valBoxMYPos) {
                            yyyy -= (bugOffset - _valBoxMYPos);
                        } else if (bugOffset < -_valBoxMYPos) {
                            int sY = -_valBoxMYPos - bugOffset;
                            yyyy -= sY;
                            toY = sY;
                            bugOffset += sY;
                        }
                        ImageUtility.AlphaBlend(
                            screen, screenData, _bug.Bitmap, bugData,
                            0, toY,
                            _bug.Width, yyyy,
                            leftX + level,
                            whereY + _valBoxMYPos + bugOffset,
                            256, Color.Magenta);
                    }
                }

                // The box sits 2 pixels in on the right side, or 10 pixels from the right edge on
                // the left side.
                int valBoxX = (_isRightSide) ? leftX + 2 : this.Location.X + Size.Width - 10;
                ImageUtility.AlphaBlend(screen, screenData, _valBox.Bitmap, valData, valBoxX, valBoxY, 256, _valBox.AlphaFactors);
                // The digit strip is placed on the outer side of the box, touching it.
                int digitStripX = (_isRightSide) ? valBoxX + _valBox.Width : valBoxX - numCache.Width;
                ImageUtility.Blit16Bit(screen, screenData, numCache, numData, digitStripX, valBoxY);
                int digitsY = valBoxY + 1;

                // Positions were computed for _minDigits, so on the right side extra digits push
                // the drawing right by their width.
                int offset = 0;
                if (_isRightSide) {
                    if (_shownDigits > _minDigits) {
                        int digitWidth = (_shownDigits > _smallFontDigits) ? _bigFontWidth : _smallFontWidth;
                        offset = (_shownDigits - _minDigits) * digitWidth;
                    }
                }
                // The incoming digit starts one digit height away against the roll direction and
                // slides in as _scrollOffset grows, while the outgoing digit slides out; clip
                // heights keep both inside the box, and '-' is shifted 4 pixels.
                if (_scrollDir != 0) {
                    int clipTop = valBoxY + 2;
                    int incomingDigitY = digitsY - _scrollDir * _valBoxHeight + _scrollOffset;
                    int outgoingDigitY = digitsY + _scrollOffset;
                    for (int l = 0; l < _scrollingDigits; l++) {
                        BitmapFont font = digitFont;
                        int digitOffset = 0;
                        if (l < _smallFontDigits) {
                            font = smallDigitFont;
                            digitOffset = _smallFontYOffset;
                        }
                        DigitCell sv = _scrollVal[l];
                        if (l < _stopDigits) {
                            int clipHeight = (_scrollDir < 0) ? (_valBox.Height - (_valBoxHeight + _scrollOffset + digitOffset) - 3) : _valBox.Height;
                            int rectLeft = offset + ((sv.oldChar == '-') ? 4 : 0);
                            BitmapFont.FontRenderer.DrawTextLocked(sv.oldChar.ToString(), font, screen, iColors.White, sv.xPosition + rectLeft, incomingDigitY + digitOffset, 999, clipHeight, false, 1f, clipTop);
                        }
                        if (l < _startDigits) {
                            int maxY = (_scrollDir > 0) ? _valBox.Height - _scrollOffset - digitOffset - 3 : _valBox.Height;
                            int rectLeft = offset + ((sv.newChar == '-') ? 4 : 0);
                            BitmapFont.FontRenderer.DrawTextLocked(sv.newChar.ToString(), font, screen, iColors.White, sv.xPosition + rectLeft, outgoingDigitY + digitOffset, 999, maxY, false, 1f, clipTop);
                        }
                    }
                }
                // Cells above the rolling ones are drawn at rest from the shown characters.
                for (int cell = _scrollingDigits; cell < _startDigits; cell++) {
                    BitmapFont font = digitFont;
                    int yAdjust = 0;
                    if (cell < _smallFontDigits) {
                        font = smallDigitFont;
                        yAdjust = _smallFontYOffset;
                    }
                    DigitCell sv = _scrollVal[cell];
                    int rectLeft = offset + ((sv.newChar == '-') ? 4 : 0);
                    BitmapFont.FontRenderer.RenderGlyphs(sv.newChar.ToString(), font, screenData, iColors.White, sv.xPosition + rectLeft, digitsY + yAdjust, 999, 999, false, 1f, 0);
                }

                // The label text goes into the bottom strip area below the tape.
                BitmapFont.FontRenderer.DrawTextInRectangleFlagged(LabelText, FontScaling.Font11Bold,
                                         screen, iColors.Gray_Lighter3,
                                         new Rectangle(
                                             leftX, (whereY + BarSize.Height - 1),
                                             _bottom.Width - 4, _bottom.Height), true, 1f);

            } finally {
                if (upData != null) _up.Bitmap.UnlockBits(upData);
                if (barData != null) _bar.UnlockBits(barData);
                if (valData != null) _valBox.Bitmap.UnlockBits(valData);
                if (numData != null) numCache.UnlockBits(numData);
                if (bugData != null) _bug.Bitmap.UnlockBits(bugData);
                if (botData != null) _bottom.UnlockBits(botData);
            }

            // Outlines the control in red by passing its four corners to DrawLines.
            if (IsSelected) {
                Point[] selectPoints = new Point[4];
                selectPoints[0] = Location;
                selectPoints[1] = Location;
                selectPoints[1].Y += Size.Height;
                selectPoints[2] = selectPoints[3] = Location;
                selectPoints[3].X += Size.Width;
                selectPoints[2].Y = selectPoints[1].Y;
                selectPoints[2].X = selectPoints[3].X;
                ImageUtility.DrawLines(ScreenPixels, ImageUtility.Color565.Red, selectPoints, 2, true);
            }

            return false;
        }

        /// <summary>
        /// The instrument text always comes from the GPS speed, whatever the derived tape shows.
        /// </summary>
        public override void GetInstrumentText(ref string text, ref string subText) {
            GetSpeedText(AppState.Gps.Speed, ref text, ref subText);
        }

        /// <summary>
        /// Shown only while the EFIS is active, either showing its arc or in flight, and the mouse
        /// is not held down on it.
        /// </summary>
        public override bool IsRelevant {
            get {
                return EFIS.Instance.IsActive && (EFIS.IsShowingArc || FlightPhaseManager.Instance.IsInFlight) && !EFIS.Instance.IsMouseDown;
            }
        }
        /// <summary>
        /// One digit position of the value box: the shown and incoming characters and the screen x
        /// where both are drawn.
        /// </summary>
        struct DigitCell {
            public char newChar, oldChar;
            public int xPosition;
        }
    }
}
