/*
 * Draws a GPS fix-quality icon into an instrument's 16-bit image buffer and redraws only when the
 * tracked GPS or display state has changed. Icons are loaded once from bitmap files into static
 * dictionaries shared by all instances, with separate sets for normal and 8x8 controls. Night
 * variants are made by darkening the day bitmaps. Render picks an icon from demo, ADS-B, fix and
 * signal-bar state, blits it onto the cached pixel data of the final image, then draws the
 * selection rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo.MapControls
{
    public class FixQualityInstrument : InstrumentControl
    {
        /// <summary>
        /// The first five members have values equal to their bar count; the members after FourBars
        /// take implicit values from 5 upward.
        /// </summary>
        public enum QualityIcons
        {
            NoBars = 0,
            OneBar  = 1,
            TwoBars = 2,
            ThreeBars = 3,
            FourBars = 4,
            TwoBarsWaas,
            ThreeBarsWaas,
            FourBarsWaas,
            Demo,
            ADSB,
            ADSBWAAS
        }

        /// <summary>
        /// Per-instance references to one of the static shared dictionary pairs below, chosen by
        /// InitializeIcons from Info.Size.
        /// </summary>
        private Dictionary<QualityIcons, Bitmaps.Bitbank>
            _qualityIcons = null,
            _nightQualityIcons = null;

        /// <summary>
        /// Static, so every instance of the same size class reuses the icons loaded by whichever
        /// instance loaded first.
        /// </summary>
        private static Dictionary<QualityIcons, Bitmaps.Bitbank>
            _sharedQualityIcons = new Dictionary<QualityIcons, Bitmaps.Bitbank>(),
            _sharedNightQualityIcons = new Dictionary<QualityIcons, Bitmaps.Bitbank>(),
            _sharedQualityIcons8x8 = new Dictionary<QualityIcons, Bitmaps.Bitbank>(),
            _sharedNightQualityIcons8x8 = new Dictionary<QualityIcons, Bitmaps.Bitbank>();

        /// <summary>
        /// Snapshots of the state used at the last draw; Render compares live values against them
        /// to decide whether to redraw.
        /// </summary>
        private int _infoDisplaySize;
        private bool _is3DDisplay = false;
        private double? _horizontalAccuracy = null;
        private bool _hasFix = false;
        private int _fixQuality;
        public bool _rendered = false;
        private bool _isSelected = false;
        private bool _isDemoSuspended = false;
        /// <summary>
        /// The bitmap whose pixel layout is held in _cachedImage; CacheImage rebuilds _cachedImage
        /// only when the final image's bitmap object changes.
        /// </summary>
        private Bitmap _cachedBitmap;
        private Bitmaps.Bitbank _cachedImage;
        private bool Are8DotControl => Info.Size > 0;

        /// <summary>
        /// Chooses the shared icon dictionaries for the current size and fills them if the set
        /// needed for the current day or night mode is empty.
        /// </summary>
        private void InitializeIcons()
        {
            bool nightMode = AppState.IsNightMode;

            // Any nonzero Info.Size selects the 8x8 dictionaries.
            if (Info.Size != 0)
            {
                _qualityIcons = _sharedQualityIcons8x8;
                _nightQualityIcons = _sharedNightQualityIcons8x8;
            }
            else
            {
                _qualityIcons = _sharedQualityIcons;
                _nightQualityIcons = _sharedNightQualityIcons;
            }

            // Night icons are only made when loading happens in night mode, so the day set can be
            // full while the night set is still empty; the check on the active set triggers a load
            // for that case.
            if ((nightMode ? _nightQualityIcons : _qualityIcons).Count == 0)
            {
                string path = Constants.ImagesDir + lorriRo.Bitmaps.Properties.Resources.gpsinfostrip__;
                LoadQualityIconFromFile(
                    path, QualityIcons.NoBars, lorriRo.Bitmaps.Properties.Resources.unpacked_none_bits, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.OneBar, lorriRo.Bitmaps.Properties.Resources.unpacked_1b_, nightMode);
                LoadQualityIconFromFile(path,
                    QualityIcons.TwoBars, lorriRo.Bitmaps.Properties.Resources.unpacked_2b__2_, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.ThreeBars, lorriRo.Bitmaps.Properties.Resources.unpacked_3b__3_, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.FourBars, lorriRo.Bitmaps.Properties.Resources.unpacked_4b____, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.TwoBarsWaas, lorriRo.Bitmaps.Properties.Resources.unpacked_2b__waas_22, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.ThreeBarsWaas, lorriRo.Bitmaps.Properties.Resources.unpacked_3b_, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.FourBarsWaas, lorriRo.Bitmaps.Properties.Resources.unpacked_4b_____, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.ADSB, lorriRo.Bitmaps.Properties.Resources.unpacked_3b__adsb_, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.ADSBWAAS, lorriRo.Bitmaps.Properties.Resources.unpacked_barsadbs_, nightMode);
                LoadQualityIconFromFile(
                    path, QualityIcons.Demo, lorriRo.Bitmaps.Properties.Resources.unpacked_demo, nightMode);
            }
        }

        /// <summary>
        /// Loads the day icon only if it is missing, then builds the night icon from that day icon,
        /// so a later night-mode call reuses the loaded day bitmap.
        /// </summary>
        private void LoadQualityIconFromFile(string dir, QualityIcons qi, string filename, bool createNightIcon)
        {
            // The 8x8 variants are stored as separate files whose names carry an extra suffix.
            string sizeExt = Are8DotControl ? lorriRo.Bitmaps.Properties.Resources._8 : String.Empty;
            Bitmaps.Bitbank bitbank;
            if (!_qualityIcons.TryGetValue(qi, out bitbank))
            {
                bitbank = ImageUtility.LoadBitbankFromFile(dir + filename + sizeExt);
                _qualityIcons.Add(qi, bitbank);
            }

            if (createNightIcon && !_nightQualityIcons.TryGetValue(qi, out _))
            {
                Bitmaps.Bitbank exdpanded =
                    new Bitmaps.Bitbank("Unexpanded 8x8 FixQuality icon", bitbank.Width, bitbank.Height);

                // Writes a darkened copy of the day pixels into the new bitbank, which has the
                // same width and height as the day icon.
                ImageUtility.DarkenImage(bitbank.pBits, exdpanded.pBits,
                    bitbank.Width, bitbank.Height, 3, 2, 0);

                _nightQualityIcons.Add(qi, exdpanded);
            }
        }

        public FixQualityInstrument()
        {
            Clickable = true;
        }

        /// <summary>
        /// The icons depend on Info.Size, so they are loaded after base initialisation.
        /// </summary>
        public override void InitializeControl()
        {
            base.InitializeControl();

            InitializeIcons();
        }

        /// <summary>
        /// Returns false without drawing when nothing tracked has changed, and true after a redraw.
        /// </summary>
        public override bool Render()
        {
            int signalBars = 0;
            QualityIcons displayIcon = QualityIcons.NoBars;

            // The first call always redraws because _rendered starts false; after that, a change
            // in accuracy, fix, fix quality, night mode, selection, demo suspension or display
            // size forces a redraw.
            IsDirty = _rendered == false ||
                AppState.Gps.HorizontalAccuracy != _horizontalAccuracy ||
                AppState.Gps.HasFix != _hasFix ||
                AppState.Gps.FixQuality != _fixQuality ||
                AppState.IsNightMode != _is3DDisplay ||
                IsSelected != _isSelected ||
                GPS.Instance.IsDemoSuspended != _isDemoSuspended ||
                Info.Size != _infoDisplaySize;

            if (IsDirty == false)
            {
                return false;
            }

            _rendered = true;
            base.Render();

            // Snapshots are taken before the icon is chosen so the next call compares against the
            // state used for this draw.
            _is3DDisplay = AppState.IsNightMode;
            _horizontalAccuracy = AppState.Gps.HorizontalAccuracy;
            _hasFix = AppState.Gps.HasFix;
            _fixQuality = AppState.Gps.FixQuality;
            _isDemoSuspended = GPS.Instance.IsDemoSuspended;
            _infoDisplaySize = Info.Size;

            signalBars = AppState.Gps.SignalBars;

            // Demo mode outranks ADS-B, and ADS-B outranks a GPS fix, so an active ADS-B position
            // shows an ADS-B icon whatever the bar count.
            if (AppState.Gps.InDemoMode && !AppState.Gps.IsDemoSuspended)
            {
                displayIcon = QualityIcons.Demo;
            }
            else if (AppState.Gps.AdsbPositionActive)
            {
                if (AppState.Gps.HasWaasLock)
                {
                    displayIcon = QualityIcons.ADSBWAAS;
                }
                else
                {
                    displayIcon = QualityIcons.ADSB;
                }
            }
            else if (AppState.Gps.HasFix)
            {
                // With a fix and a WAAS lock: 4 or more bars gives FourBarsWaas, 3 gives
                // ThreeBarsWaas, 2 gives TwoBarsWaas; with 1 bar the result is OneBar whether or
                // not WAAS is locked, and 0 or fewer gives NoBars.
                if (signalBars >= 1)
                {
                    if (signalBars >= 4)
                        displayIcon = (AppState.Gps.HasWaasLock ? QualityIcons.FourBarsWaas : QualityIcons.FourBars);
                    else if (signalBars == 3)
                        displayIcon = (AppState.Gps.HasWaasLock ? QualityIcons.ThreeBarsWaas : QualityIcons.ThreeBars);
                    else if (signalBars == 2)
                        displayIcon = (AppState.Gps.HasWaasLock ? QualityIcons.TwoBarsWaas : QualityIcons.TwoBars);
                    else
                    {
                        displayIcon = QualityIcons.OneBar;
                    }
                }
                else
                {
                    displayIcon = QualityIcons.NoBars;
                }
            }
            else
            {
                displayIcon = QualityIcons.NoBars;
            }

            // Gets the pixel pointer, size and stride of the final image, re-reading them if the
            // bitmap has been replaced.
            Bitmaps.Bitbank src = CacheImage();
            InitializeIcons();
            // Runs again here so that a size or night-mode change since initialisation selects and
            // fills the matching dictionary.
            Dictionary<QualityIcons, Bitmaps.Bitbank> icons = AppState.IsNightMode ? _nightQualityIcons : _qualityIcons;

            if (icons.Count == 0)
            {
                InitializeIcons();
            }

            // The dictionary indexer throws KeyNotFoundException if the chosen icon is not loaded.
            Bitmaps.Bitbank dest = icons[displayIcon];

            // Copies the icon's pixels into the final image's buffer at offset 2, 15.
            ImageUtility.Blit16Bit(
                src.pBits, 2, 15, src.Width, src.Height, src.Pitch,
                    dest.pBits, dest.Width, dest.Height, dest.Pitch);

            IsDirty = false;
            // Selection is recorded only after drawing, so a selection change alone is enough to
            // trigger the next redraw.
            _isSelected = IsSelected;

            // The selection rectangle is drawn with GDI+ over the blitted pixels, so it appears on
            // top of the icon.
            var g = Graphics.FromImage(_cachedBitmap);

            try
            {
                AddSelectionRectangle(g);
            }
            finally
            {
                g?.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Locks the bitmap only to read its Scan0 pointer, size and stride, unlocks it again, and
        /// keeps those values for later blits.
        /// </summary>
        private Bitmaps.Bitbank CacheImage()
        {
            System.Drawing.Imaging.BitmapData bitmapData = default(BitmapData);

            // Reference comparison: the values are only read again when _finalImage holds a
            // different Bitmap object.
            if (_cachedBitmap == null || _cachedBitmap != _finalImage.Bitmap)
            {
                _cachedBitmap = _finalImage.Bitmap;
                bitmapData = _cachedBitmap.LockBits(new Rectangle(0, 0, _cachedBitmap.Width, _cachedBitmap.Height),
                ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                _cachedImage = default(Bitmaps.Bitbank);
                _cachedImage.BitsPerPixel = Bitmaps.PixelFormatBitSize;
                _cachedImage.Width = bitmapData.Width;
                _cachedImage.Height = bitmapData.Height;
                _cachedImage.pBits = bitmapData.Scan0;
                _cachedImage.Pitch = bitmapData.Stride;

                _cachedBitmap.UnlockBits(bitmapData);
            }

            return _cachedImage;
        }

        /// <summary>
        /// Left empty, so this instrument supplies no text or subtext.
        /// </summary>
        public override void GetInstrumentText(ref string text, ref string subText)
        {
        }

        public override string InstrumentName
        {
            get
            {
                return lorriRo.Properties.Resources.fix_quality;
            }
        }

        public override bool IsRelevant
        {
            get
            {
                // Always true, so this instrument is never hidden as irrelevant.
                return true;
            }
        }

        public override string LabelText
        {
            get
            {
                return lorriRo.Properties.Resources.fix_bars;
            }
        }

        public override bool CanChangeColor
        {
            get
            {
                // The icon colours come from the bitmaps, so colour changes are not offered.
                return false;
            }
        }

        /// <summary>
        /// After the base click handling, a click outside instrument configuration mode switches
        /// the app into demo mode.
        /// </summary>
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);

            if (!AppState.IsInstrumentConfigMode)
            {
                AppServices.AppSettings.EnterDemoMode();
                AppServices.AppSettings.SetDemoMode(AppState.MainForm);
            }
        }
    }
}
