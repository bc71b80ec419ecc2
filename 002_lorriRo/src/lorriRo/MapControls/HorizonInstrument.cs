/*
 * Draws an artificial horizon gauge from gyro pitch and roll: a ball image shifted by pitch and
 * rotated by roll, plus a roll marker line. While the gyro is attached, a mechanical mask is
 * blended over the gauge. The gauge size (0–2) picks an image suffix and a hard-coded layout of
 * scales and offsets. OnBeforeRender draws the ball and marker, and OnRender draws the mask.
 * IsDirty requests redraws while the gyro values change or the eased angles are still moving. The
 * class is a lazily created singleton and the base of the emergency window gauge.
 */
using System;
using System.Drawing;

using lorriRo.SerialDevices;

namespace lorriRo.MapControls
{
    public class HorizonInstrument : BaseGauge
    {
        #region Instance methods

        private static HorizonInstrument s_Instance;

        public static HorizonInstrument Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new HorizonInstrument();
                }
                return s_Instance;
            }
        }

        /// <summary>
        /// The back image name is chosen by size in InitializeControl. Pitch and roll ease toward
        /// the gyro's values, in angle base units.
        /// </summary>
        protected HorizonInstrument() : base(null, InstrumentType.ArtificialHorizon)
        {
            m_BallAngle = AnalogValue.CreateAccelerated("Horizon Pitch", 0.42, 1);
            m_RollAngle = AnalogValue.CreateAccelerated("Horizon Roll", 0.42, 1);
        }

        #endregion Instance methods
        #region Properties

        /// <summary>
        /// Sizes 0 to 2 match the three entries of m_StrUsing and the three layouts in
        /// OnInitialize.
        /// </summary>
        public override int MaxSize
        {
            get { return 2; }
        }
        public override bool CanChangeColor { get { return false; } }
        #endregion Properties

        #region Events
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            // Outside instrument configuration, a click opens the AHRS alerts settings menu at the
            // click point and hides the emergency horizon window, which closes it.
            if (!AppContext.IsInstrumentConfigMode)
            {
                lorriRo.Application.MainMenuController.SettingsMenu_AHRSAlerts(new System.Drawing.Point(x, y));
                EmergencyHorizonGauge.Instance.Visible = false;
            }
        }
        #endregion Events

        #region Initialize
        /// <summary>
        /// Indexed by Info.Size: 0 selects "_large", 1 selects "_medium", and 2 selects no suffix.
        /// </summary>
        private static string[] m_StrUsing = { "_large", "_medium", "" };
        public override void InitializeControl()
        {
            // A size above 2 falls back to 0 so the array lookup below stays in bounds.
            if (Info.Size > 2)
            {
                Info.Size = 0;
            }
            string UsingStr = m_StrUsing[Info.Size];
            _backImageName = "HorizonBall\\horizon_ball" + UsingStr;
            base.InitializeControl();
        }
        protected override void OnInitialize()
        {
            string UsingStr = m_StrUsing[Info.Size];
            if (Info.Size == 0)
            {
                m_Offsets.dScale = .1475;
                m_Offsets.iBALL_X = 12;
                m_Offsets.iBALL_Y = 11;
                m_Offsets.iMASK_X = 137;
                m_Offsets.iMASK_Y = 138;
                m_Offsets.iRENDER_X = 68;
                m_Offsets.iRENDER_Y = 68;
                m_Offsets.dBallRollAdj = 50.0;
                m_Offsets.dBallPitchAdj = 76.0;
            }
            else if (Info.Size == 1)
            {
                m_Offsets.dScale = 0.203125;
                m_Offsets.iBALL_X = 17;
                m_Offsets.iBALL_Y = 15;
                m_Offsets.iMASK_X = 191;
                m_Offsets.iMASK_Y = 193;
                m_Offsets.iRENDER_X = 94;
                m_Offsets.iRENDER_Y = 95;
                m_Offsets.dBallRollAdj = 70.0;
                m_Offsets.dBallPitchAdj = 100.0;
            }
            else
            {
                m_Offsets.dScale = 0.25;
                m_Offsets.iBALL_X = 22;
                m_Offsets.iBALL_Y = 20;
                m_Offsets.iMASK_X = 231;
                m_Offsets.iMASK_Y = 235;
                m_Offsets.iRENDER_X = 115;
                m_Offsets.iRENDER_Y = 117;
                m_Offsets.dBallRollAdj = 90.0;
                m_Offsets.dBallPitchAdj = 117.0;
            }
            // The pitch image uses the same suffix as the back image.
            m_BallImage = new AlphaBitmap(Constants.ImagesDir + "\\HorizonBall\\pitch" + UsingStr + ".png");
            // Half-widths and half-heights of the ball image and the control, used by
            // OnBeforeRender as rotation pivot and center offsets.
            m_Offsets.sLenthHorizon = (m_BallImage.Width - 1) / 2;
            m_Offsets.sLenthVertically = (m_BallImage.Height - 1) / 2;
            m_Offsets.sLenthHeight = (Size.Width - 1) / 2;
        }
        #endregion Initialize
        public override bool IsDirty
        {
            get
            {
                // Without a gyro, dirtiness is left to the base class.
                if (!SerialDevices.GyroController.Instance.IsAttached)
                {
                    return base.IsDirty;
                }
                // Dirty when the gyro reading differs from the cached one or either eased angle
                // has not reached its target; caching the reading here means a steady reading
                // stops triggering redraws once easing ends.
                if (m_BallPitch != SerialDevices.GyroController.Instance.Pitch
                    || m_BallRoll != SerialDevices.GyroController.Instance.Roll
                    || m_BallAngle.TargetValue != m_BallAngle.CurrentValue
                    || m_RollAngle.TargetValue != m_RollAngle.CurrentValue)
                {
                    m_BallPitch = SerialDevices.GyroController.Instance.Pitch;
                    m_BallRoll = SerialDevices.GyroController.Instance.Roll;
                    IsDirty = true;
                }
                return base.IsDirty;
            }
            set
            {
                base.IsDirty = value;
            }
        }
        #region Render

        // Image tools
        private AlphaBitmap m_BallImage;
        private AnalogValue m_BallAngle;
        private AnalogValue m_RollAngle;
        private HorizonLayout m_Offsets;
        private int m_BallPitch;
        // Last position of the ball.
        private int m_BallRoll;

        private AlphaBitmap m_MaskImage;
        private ImageUtility.Color565 _50Color;
        private Point[] Points = new Point[2];

        protected override void OnBeforeRender()
        {
            try
            {
                GyroController gyro = SerialDevices.GyroController.Instance;
                if (gyro != null)
                {
                    // Gyro values are scaled by 16 into angle base units, so a pitch of 10 becomes
                    // a target of 160.
                    m_BallAngle.TargetValue = SerialDevices.GyroController.Instance.Pitch * 16;
                    m_RollAngle.TargetValue = SerialDevices.GyroController.Instance.Roll * 16;
                }
                Angle Ang = Angle.FromBaseUnits((int)m_BallAngle.CurrentValue);
                Angle Roll = Angle.FromBaseUnits((int)m_RollAngle.CurrentValue);
                int R = m_Offsets.sLenthHorizon;
                // Vertical pivot row in the ball image is its center minus one, shifted by pitch;
                // with size 2 (dScale 0.25) and 160 base units, it moves 40 rows toward the top.
                int x = m_Offsets.sLenthVertically - 1 - (int)Math.Round(m_Offsets.dScale * Ang.BaseUnits);
                int H = m_Offsets.sLenthHeight;
                RotateImage(m_BallImage, Roll.InRadians(), ScreenPixels, R, x, m_Offsets.iRENDER_X, m_Offsets.iRENDER_Y, Location.X + m_Offsets.iBALL_X, Location.Y + m_Offsets.iBALL_Y, m_Offsets.iMASK_X, m_Offsets.iMASK_Y);
                double cos = Roll.CosOf();
                double sin = Roll.SinOf();
                var Mid = new Point(Location.X + H + 1, Location.Y + H);
                var R1 = new Point(0, 0);
                var R2 = new Point(0, 0);

                double H2 = m_Offsets.dBallRollAdj;
                // The marker runs along the roll direction (sin, −cos) from radius dBallRollAdj to
                // radius dBallPitchAdj around Mid; at zero roll and size 2, it is a vertical
                // segment from 90 to 117 pixels above Mid.
                R1.X = Mid.X + (int)(H2 * sin);
                R1.Y = Mid.Y - (int)(H2 * cos);
                // Points holds the two end points of the roll marker.
                Point[] MaskP = Points;
                MaskP[0] = R1;
                H2 = m_Offsets.dBallPitchAdj;
                R2.X = Mid.X + (int)(H2 * sin);
                R2.Y = Mid.Y - (int)(H2 * cos);
                MaskP[1] = R2;
                ImageUtility.DrawLines(ScreenPixels, _50Color, Points, 5, false);
            }
            catch (Exception E)
            {
                // A failure only logs, leaving the frame without ball or marker.
                Log.ErrorLimited("Exception rotating horizon {0}", E);
            }
        }

        protected override void OnRender()
        {
            base.OnRender();
            if (SerialDevices.GyroController.Instance.IsAttached)
            {
                // The mask is loaded once, the first time a frame renders with the gyro attached.
                if (m_MaskImage == null)
                {
                    m_MaskImage = new AlphaBitmap(Constants.ImagesDir + "\\HorizonBall\\mechanical_mask.png");
                }
                var S = Size;
                // Centers the mask within the control on both axes.
                int W = (S.Width - m_MaskImage.Width) / 2;
                S = Size;
                int H = (S.Height - m_MaskImage.Height) / 2;
                uint dwOpacity = 0xffffff00;
                m_MaskImage.BitmapData.BlendToBitmap(ScreenPixels, 0, 0, Location.X + W, Location.Y + H, 0x100, dwOpacity);
            }
        }

        #endregion Render

        #region Nested structures
        /// <summary>
        /// Per-size pixel offsets and scales, set in OnInitialize and read each frame in
        /// OnBeforeRender.
        /// </summary>
        private struct HorizonLayout
        {
            public int sLenthHorizon;
            public int sLenthVertically;
            public int sLenthHeight;
            public double dScale;
            public int iBALL_X;
            public int iBALL_Y;
            public int iMASK_X;
            public int iMASK_Y;
            public int iRENDER_X;
            public int iRENDER_Y;
            public double dBallRollAdj;
            public double dBallPitchAdj;
        }
        #endregion Nested structures
    }
}
