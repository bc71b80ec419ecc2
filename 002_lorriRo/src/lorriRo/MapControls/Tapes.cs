/*
 * Defines three tape instruments that share BaseTapeInstr: vertical speed, altitude and ground
 * speed. Each supplies nine bar sizes that share one width, along with an image-name prefix.
 * InitializeControl sets configuration fields and then calls the base initialization. OnRender
 * gathers the current value, and for two of the tapes a target "bug" value, then passes the value
 * and a validity flag to _Render. The altitude and ground speed tapes also change their label text
 * during OnRender, so the label reflects the most recent render.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using lorriRo.Data;

namespace lorriRo.MapControls
{
    public class VerticalSpeedTape : BaseTapeInstr
    {
        private const int TapeWidth = 60;

        /// <summary>
        /// Nine available tape sizes that differ only in height, from 84 to 344 pixels.
        /// </summary>
        private static Size[] ImageSizes =
        {
            new Size(TapeWidth, 84),
            new Size(TapeWidth, 104),
            new Size(TapeWidth, 134),
            new Size(TapeWidth, 144),
            new Size(TapeWidth, 184),
            new Size(TapeWidth, 224),
            new Size(TapeWidth, 264),
            new Size(TapeWidth, 304),
            new Size(TapeWidth, 344),
        };

        protected override string ImageNamePrefix
        {
            get { return "VerticalSpeedTape_"; }
        }

        public override Size[] BarSizes
        {
            get
            {
                return ImageSizes;
            }
        }

        /// <summary>
        /// The configuration fields are set before base.InitializeControl is called, so they are
        /// already in place when the base initialization runs.
        /// </summary>
        public override void InitializeControl()
        {
            _isRightSide = true;
            _minDigits = 4;
            _smallFontDigits = 6;
            _skewOffset = 2;
            _chunkSize = 500;
            _roundInterval = 10;
            _usesBug = true;
            _moveValBox = true;
            base.InitializeControl();
        }

        protected override bool OnRender()
        {
            // The bug is shown only when a vertical-speed target can be calculated; otherwise
            // _bugValue keeps its previous value but is hidden.
            var vst = VerticalSpeedToTargetInstrument.CalcVST();
            _isBugShown = vst.HasValue;
            if (_isBugShown)
            {
                _bugValue = vst.Value;
            }
            var iVS = AppContext.Gps.VerticalSpeedFPM;
            // A missing GPS vertical speed draws as 0, and the false flag passed to _Render marks
            // the reading as invalid.
            int ivs = (iVS != null) ? iVS.Value : 0;

            return _Render(ivs, iVS != null);
        }

        public override string InstrumentName
        {
            get { return "VSI"; }
        }

        public override string LabelText
        {
            get { return "FEET PER MINUTE"; }
        }
    }

    public class AltitudeTape : BaseTapeInstr
    {
        private const int TapeWidth = 70;

        private static Size[] ImageSizes =
        {
            new Size(TapeWidth, 84),
            new Size(TapeWidth, 104),
            new Size(TapeWidth, 134),
            new Size(TapeWidth, 144),
            new Size(TapeWidth, 184),
            new Size(TapeWidth, 224),
            new Size(TapeWidth, 264),
            new Size(TapeWidth, 304),
            new Size(TapeWidth, 344),
        };

        protected override string ImageNamePrefix
        {
            get { return "VerticalSpeedTape_"; }
        }

        public override Size[] BarSizes
        {
            get
            {
                return ImageSizes;
            }
        }

        public override void InitializeControl()
        {
            _isRightSide = true;
            _minDigits = 5;
            _smallFontDigits = 3;
            _roundInterval = 1;
            _chunkSize = 50;
            _usesBug = true;
            base.InitializeControl();
        }

        protected override bool OnRender()
        {
            var tAlt = TargetAltitudeInstrument.GetTargetAltitude();
            _isBugShown = tAlt.HasValue;
            if (_isBugShown)
            {
                _bugValue = tAlt.Value.Feet;
            }

            // Altitude source priority: the ownship report's indicated altitude when valid, then
            // GPS altitude, then the stored current altitude. For example, with an invalid report
            // and no GPS altitude, the stored value is used.
            var hudAlt = Adsb.Messages.OwnshipReport.Current.IndicatedAltitude;
            // This flag also drives LabelText, which shows "INDICATED" only when the ownship
            // report supplied the altitude.
            _verticalTrend = hudAlt.IsValid;
            Altitude? alt = _verticalTrend ? hudAlt : AppContext.Gps.Altitude;
            if (alt == null)
                alt = AppContext.StateStore.CurrentAltitude;
            var altVal = alt.Value.Feet;
            return _Render(altVal, alt != null);
        }

        public override string InstrumentName
        {
            get { return "ALT"; }
        }

        private bool _verticalTrend;
        public override string LabelText
        {
            get
            {
                return !_verticalTrend ? "FEET" : "INDICATED";
            }
        }
    }

    public class GroundSpeedTape : BaseTapeInstr
    {
        private const int TapeWidth = 50;

        private static Size[] ImageSizes =
        {
            new Size(TapeWidth, 84),
            new Size(TapeWidth, 104),
            new Size(TapeWidth, 134),
            new Size(TapeWidth, 144),
            new Size(TapeWidth, 184),
            new Size(TapeWidth, 224),
            new Size(TapeWidth, 264),
            new Size(TapeWidth, 304),
            new Size(TapeWidth, 344),
        };

        protected override string ImageNamePrefix
        {
            get { return "VerticalSpeedTape_"; }
        }

        public override Size[] BarSizes
        {
            get
            {
                return ImageSizes;
            }
        }

        public override void InitializeControl()
        {
            _isRightSide = false;
            _usesBug = false;
            base.InitializeControl();
        }

        protected override bool OnRender()
        {
            // Configuration mode reserves three digits instead of two.
            if (AppContext.IsInstrumentConfigMode)
                _minDigits = 3;
            else
                _minDigits = 2;
            var groundSpeed = AppContext.Gps.Speed;
            // Speed arrives in knots; a missing reading draws as 0 and is flagged invalid to
            // _Render.
            int gsval = (groundSpeed != null) ? groundSpeed.Value.Knots : 0;
            switch (AppContext.AppSettings.DistanceDisplayMode)
            {
                case Distance.DisplayModeEnum.Miles:
                    SpeedText = "MPH";
                    // Knots to statute miles per hour, rounded. For example, 100 knots ×
                    // 1.15077945 = 115.08, which rounds to 115 MPH.
                    gsval = (int)Math.Round(gsval * 1.15077945);
                    break;
                case Distance.DisplayModeEnum.Kilometers:
                    SpeedText = "KM/H";
                    // Knots to kilometres per hour, rounded. For example, 100 knots × 1.852 =
                    // 185.2, which rounds to 185 km/h.
                    gsval = (int)Math.Round(gsval * 1.852);
                    break;
                default:
                    SpeedText = "KNOTS";
                    break;
            }
            return _Render(gsval, groundSpeed != null);
        }

        public override string InstrumentName
        {
            get { return "GS"; }
        }

        /// <summary>
        /// Label text chosen by the last OnRender from the distance display mode; it reads "KNOTS"
        /// until the first render.
        /// </summary>
        string SpeedText = "KNOTS";

        public override string LabelText
        {
            get
            {
                return SpeedText;
            }
        }
    }
}
