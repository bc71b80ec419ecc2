/*
 * Draws a battery gauge that picks one of four bar icons from the battery percentage and copies it
 * into the instrument's final image. The static constructor loads each icon once into two shared
 * dictionaries: one holds the icons as loaded and one holds darkened copies for night mode. It
 * also loads a separate charging bitmap. Render refreshes the battery state and compares it with
 * cached values, returning early when nothing relevant changed. Otherwise it updates the cache,
 * runs the base render, blits the icon through the pixel descriptor from GetBackgroundBitbank,
 * blends the charging overlay while charging, and draws the selection rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using lorriRo.Data;

namespace lorriRo.MapControls
{
    /// <summary>
    /// Instrument to render the battery level
    /// </summary>
    public class BatteryLevel : InstrumentControl
    {
        public enum BatteryIcons
        {
            Empty,
            OneBar,
            TwoBars,
            ThreeBars,
            Charging,
        }

        public override int MaxSize
        {
            get { return 0; }
        }
	    
        public override bool CanChangeColor
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// Shared by all instances and keyed by icon. The static constructor fills it once through
        /// LoadFromFile, which adds the same key to both dictionaries.
        /// </summary>
        static Dictionary<BatteryIcons, Bitmaps.Bitbank> _batteryBitmapsBlackBG
            = new Dictionary<BatteryIcons, Bitmaps.Bitbank>();
        /// <summary>
        /// Darkened copies of the same icons, which Render selects when night mode is on.
        /// </summary>
        static Dictionary<BatteryIcons, Bitmaps.Bitbank> _batteryBitmapsWhiteBG
            = new Dictionary<BatteryIcons, Bitmaps.Bitbank>();
        static Bitmap _chargingBitmap;
        /// <summary>
        /// The bitmap that _localBitbank describes. GetBackgroundBitbank compares it with
        /// _finalImage.Bitmap to notice when the target image has been replaced and the descriptor
        /// must be rebuilt.
        /// </summary>
        Bitmap _localBitmap;
        Bitmaps.Bitbank _localBitbank;
        /// <summary>
        /// Starts at -1, so the first reading differs from it for any non-negative percent.
        /// </summary>
        private int LastPercent = -1;
        /// <summary>
        /// The cached charging, selection and night-mode states from the last drawn frame, compared
        /// in Render to decide whether to redraw.
        /// </summary>
        private bool _oldCharging;
        private bool _oldSelected;
        private bool _oldNight;
        public bool _rendered;

        /// <summary>
        /// The Count check lets the loading run only while the black-background set is empty.
        /// Dictionary.Add throws on a duplicate key, so loading twice would fail.
        /// </summary>
        static BatteryLevel()
        {
            // Load all of the bitmaps we need
            if (_batteryBitmapsBlackBG.Count == 0)
            {
                // Load the empty bitmap to start with
                LoadFromFile(Constants.ImagesDir, BatteryIcons.Empty, "BatteryEmpty.bmp");

                // Load the bitmaps for the three possible charge states
                LoadFromFile(Constants.ImagesDir, BatteryIcons.OneBar, "BatteryOneBar.bmp");
                LoadFromFile(Constants.ImagesDir, BatteryIcons.TwoBars, "BatteryTwoBars.bmp");
                LoadFromFile(Constants.ImagesDir, BatteryIcons.ThreeBars, "BatteryThreeBars.bmp");

                // Load the special one for when we are charging
                LoadFromFile(Constants.ImagesDir, BatteryIcons.Charging, "BatteryCharging.bmp");

                // Load the bitmap used for alpha-blending (charging illuminator)
                _chargingBitmap = Bitmaps.LoadFromFile(Constants.ImagesDir + "BatteryCharging.bmp");
            }
        }

        /// <summary>
        /// Stores the loaded image under the icon and also stores a darkened copy of the same size
        /// in the second dictionary, so the two sets always hold the same keys.
        /// </summary>
        private static void LoadFromFile(string dir, BatteryIcons icon, string imageName)
        {
            Bitmaps.Bitbank bitbank = ImageUtility.LoadBitbankFromFile(dir + imageName);
            _batteryBitmapsBlackBG.Add(icon, bitbank);
            var darkened = new Bitmaps.Bitbank("BatteryWhiteTemp.bmp", bitbank.Width, bitbank.Height);
            // Writes a darkened version of the source pixels into the new bank's buffer, using the
            // source width and height for both buffers.
            ImageUtility.DarkenImage(bitbank.pBits, darkened.pBits, bitbank.Width, bitbank.Height, 3, 2, 0);
            _batteryBitmapsWhiteBG.Add(icon, darkened);
        }

        public override bool Render()
        {
            bool result = false;

            // Refreshes the battery readings first, so the comparisons below use current values.
            Battery.Update(false);

            // Any change in charging, percent, night mode or first-time rendering forces a redraw.
            bool doAnyway = (!_rendered) ||
                (Battery.Charging != _oldCharging) ||
                (Battery.PercentRemaining != LastPercent) ||
                (AppContext.IsNightMode != _oldNight);

            // A selection change alone also marks the control dirty, because the selection
            // rectangle must be redrawn.
            IsDirty = doAnyway || (IsSelected != _oldSelected);

            if (!IsDirty)
                return false;

            // The new state is cached before drawing, so the next call sees no change unless
            // something moves again.
            _oldCharging = Battery.Charging;
            LastPercent = Battery.PercentRemaining;
            _rendered = true;
            _oldNight = AppContext.IsNightMode;
            base.Render();

            BatteryIcons icon = default(BatteryIcons);

            // Percent thresholds are: 80 and above gives ThreeBars, 50–79 gives TwoBars, 25–49
            // gives OneBar, and below 25 gives Empty. For example, 65 fails the 80 test and lands
            // on TwoBars.
            if (Battery.PercentRemaining >= 50)
            {
                if (Battery.PercentRemaining >= 80)
                {
                    icon = BatteryIcons.ThreeBars;
                }
                else
                {
                    icon = BatteryIcons.TwoBars;
                }
            }
            else if (Battery.PercentRemaining >= 25)
            {
                icon = BatteryIcons.OneBar;
            }
            else
            {
                icon = BatteryIcons.Empty;
            }

            var iconBitbank = GetBackgroundBitbank();
            // Night mode takes the darkened set; otherwise the icons are used as loaded.
            var bitmap = AppContext.IsNightMode ? _batteryBitmapsWhiteBG : _batteryBitmapsBlackBG;
            var bitbank = bitmap[icon];
            // Copies the icon into the final image at offset (2, 15), the same offset the charging
            // blend uses below.
            ImageUtility.Blit16Bit(iconBitbank.pBits, 2, 15, iconBitbank.Width, iconBitbank.Height,
                iconBitbank.Pitch,
                bitbank.pBits, bitbank.Width, bitbank.Height, bitbank.Pitch);
            // The charging overlay is skipped until GetBackgroundBitmap has cached a local bitmap.
            // The charging bitmap is locked using its own size.
            if (Battery.Charging && _localBitmap != null)
            {
                BitmapData LocalData = null;
                BitmapData TempData = null;

                try
                {
                    LocalData = _localBitmap.LockBits(
                        new Rectangle(0, 0, _localBitmap.Width, _localBitmap.Height),
                        ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                    TempData = _chargingBitmap.LockBits(
                        new Rectangle(0, 0, _chargingBitmap.Width, _chargingBitmap.Height),
                        ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                    // Blend with _chargin bitmap
                    ImageUtility.AlphaBlend(_finalImage.Bitmap, LocalData, _chargingBitmap, TempData,
                        2, 15, 200, Color.Magenta);
                }
                finally
                {
                    // Unlocks only the bitmaps whose LockBits succeeded, so a failure on the
                    // second lock still releases the first.
                    if (LocalData != null)
                        _localBitmap.UnlockBits(LocalData);
                    if (TempData != null)
                        _chargingBitmap.UnlockBits(TempData);
                }
            }

            result = true;

            IsDirty = false;
            // The selection state is cached only after a full draw, which pairs with the
            // comparison that sets IsDirty above.
            _oldSelected = IsSelected;
            Graphics _graphics = default(Graphics);
            _graphics = Graphics.FromImage(_localBitmap);
            try
            {
                AddSelectionRectangle(_graphics);
            }
            finally
            {
                _graphics?.Dispose();
            }

            return result;
        }

        private Bitmaps.Bitbank GetBackgroundBitbank()
        {
            // Rebuilds the descriptor only on first use or when the final image has been replaced;
            // otherwise it returns the cached one.
            if ((_localBitmap == null) || (_localBitmap != _finalImage.Bitmap))
            {
                // Make sure we're still pointing at the current image...
                _localBitmap = _finalImage.Bitmap;

                // Locks the whole bitmap in Bitmaps.PixelFormat to read its dimensions, stride and
                // pixel pointer.
                BitmapData data = _localBitmap.LockBits(new Rectangle(0, 0, _localBitmap.Width, _localBitmap.Height),
                    ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

                _localBitbank = default(Bitmaps.Bitbank);

                _localBitbank.Width = data.Width;
                _localBitbank.Height = data.Height;
                _localBitbank.Pitch = data.Stride;

                _localBitbank.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                // Stores the Scan0 pointer as the pixel buffer that Blit16Bit writes into.
                _localBitbank.pBits = data.Scan0;

                _localBitmap.UnlockBits(data);
            }

            return _localBitbank;
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
        }
	
        public override string InstrumentName
        {
            get { return "BATTERY"; }
        }
	
        public override bool IsRelevant
        {
            get{ return true; }
        }

        public override string LabelText
        {
            get { return "BATT"; }
        }
    }
}
