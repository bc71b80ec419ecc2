/*
 * Animates a vertical speed needle by rotating the vertical speed image toward a target angle
 * taken from the climb or descent rate in feet per minute.
 */
using System;
using static lorriRo.Utilities;
using lorriRo.Data;

namespace lorriRo.MapControls
{
	public class VerticalSpeedGauge : BaseGauge
	{
        public static VerticalSpeedGauge s_Instance;

        AlphaBitmap m_Background;
        AnalogValue m_VSpeed;

        int m_VSpeedFPM;

        public static VerticalSpeedGauge Instance { get { if (s_Instance == null) s_Instance = new VerticalSpeedGauge(); return s_Instance; } }

        private VerticalSpeedGauge() : base("Vertical Speedometer", InstrumentType.VerticalSpeedometer)
		{
            // Starts from the current rate, so the first target matches the aircraft when the
            // gauge is created.
            m_VSpeedFPM = AppContext.AircraftStatus.VerticalSpeed.FPM;
            m_VSpeed = AnalogValue.CreateAccelerated("VSpeedAnimator", 0.42, 0.01);
	        SetTargetValue();
        }

        public override bool CanChangeColor
        {
            get
            {
                return false;
            }
        }

        protected override void OnInitialize()
        {
            m_Background = new AlphaBitmap(Constants.ImagesDir + "VerticalSpeed.png");
        }

        void SetTargetValue()
		{
            // 0.072 degrees per foot per minute, offset by 1250: 0 fpm gives -90 degrees, +2500
            // gives +90 and -2500 gives -270, so the clamped range spans exactly one turn.
            m_VSpeed.TargetValue = (m_VSpeedFPM - 1250) * 0.072 * (Math.PI / 180.0);
		}
		
		protected override void OnRender()
	    {	        
            // Clamping to plus or minus 2500 keeps the needle within that single turn, and the
            // target changes only when the clamped reading does.
            int vspeed = MathUtil.Clamp(AppContext.AircraftStatus.VerticalSpeed.FPM, -2500, 2500);
	        if (m_VSpeedFPM != vspeed)
            {
	            m_VSpeedFPM = vspeed;
	            SetTargetValue();
	        }

            RotateImage(m_Background, m_VSpeed.CurrentValue, ScreenPixels, 10, 86, 81, 82);
		}
	}
}
