/*
 * Singleton speedometer that turns the aircraft's ground speed into a needle angle and draws a
 * rotated meter image each frame. OnRender converts knots into the unit selected for distances and
 * clamps the result. It recomputes the eased target angle only when that value changes.
 */
using System;

using lorriRo.SerialDevices;

namespace lorriRo.MapControls
{
    public class GroundSpeedInstrument : BaseGauge
    {
        public static GroundSpeedInstrument s_Instance;

        public static GroundSpeedInstrument Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new GroundSpeedInstrument();
                }
                return s_Instance;
            }
        }

        private AlphaBitmap m_MeterImage;
        private AnalogValue m_SpeedValue;
        /// <summary>
        /// Last clamped speed in display units; the constructor seeds it with raw knots.
        /// </summary>
        private int m_WindSpeed;

        private GroundSpeedInstrument(): base("Ground Speed Instrument", InstrumentType.Speedometer)
        {
            m_WindSpeed = AppContext.AircraftStatus.Speed.Knots;
            // Eases the needle toward its target angle rather than letting it jump.
            m_SpeedValue = AnalogValue.CreateAccelerated("Speed Value", 0.42, 0.01);
            ComputeSpeed();
        }

        protected override void OnInitialize()
        {
            m_MeterImage = new AlphaBitmap(Constants.ImagesDir + "\\HorizonBall\\groundspeed.png");
        }

        void ComputeSpeed()
        {
            // Maps speed to radians as (speed − 200) × 0.9 degrees, so 200 gives 0, 0 gives −π,
            // and the clamp limit 350 gives 135°, about 2.356 rad.
            m_SpeedValue.TargetValue = (((double)m_WindSpeed - 200) * 0.9) / 180d * Math.PI;
        }

        protected override void OnRender()
        {
            int S = AppContext.AircraftStatus.Speed.Knots;
            bool NeedUpdate = false;
            if (AppContext.AppSettings.DistanceDisplayMode != Distance.DisplayModeEnum.NauticalMiles)
            {
                if (AppContext.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
                {
                    // Convert from knots to mph.
                    S = (int)Math.Round(S * 1.15077945);
                }
                else
                {
                    // Convert from knots to kph
                    S = (int)Math.Round(S * 1.852);
                }
            }
            // Keeps the needle within 0–350 in whatever unit was chosen.
            S = MathUtil.Clamp(S, 0, 350);
            if (S != m_WindSpeed)
            {
                m_WindSpeed = S;
                NeedUpdate = true;
            }
            if (NeedUpdate)
            {
                ComputeSpeed();
            }

            RotateImage(m_MeterImage, m_SpeedValue.CurrentValue, ScreenPixels, 10, 86, 79, 81);
        }

    }
}
