/*
 * Animates a turn-rate needle. The rate read from aircraft status is clamped to plus or minus 360
 * degrees per minute and sets the target of an accelerated rotation. Each render then rotates the
 * turn indicator image by the animation's current value.
 */
using System;
using static lorriRo.Utilities;
using lorriRo.Data;

namespace lorriRo.MapControls
{
	public class TurnIndicatorGauge : BaseGauge
	{
        public static TurnIndicatorGauge s_Instance;

        AlphaBitmap m_Background;
        AnalogValue m_Turn;

        int m_TurnRateDPM;

        public static TurnIndicatorGauge Instance { get { if (s_Instance == null) s_Instance = new TurnIndicatorGauge(); return s_Instance; } }

        private TurnIndicatorGauge() : base("Turn Indicator", InstrumentType.TurnRateIndicator)
		{
            // Starts from the current rate, so the first target matches the aircraft when the
            // gauge is created.
            m_TurnRateDPM = AppContext.AircraftStatus.TurnRateDPM;
	        m_Turn = AnalogValue.CreateAccelerated("Turn", 0.42, 0.01);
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
            m_Background = new AlphaBitmap(Constants.ImagesDir + "TurnIndicator.png");
        }

        void SetTargetValue()
		{
            const double needleMult = 0.13333333333333333; //80% of 1/6th
            // Example: 360 degrees per minute gives 360 * 0.1333 = 48 degrees, about 0.838 rad,
            // the largest deflection after clamping.
            m_Turn.TargetValue = (m_TurnRateDPM * needleMult) * (Math.PI / 180.0);
		}
		
		protected override void OnRender()
	    {
            int turnDPM = AppContext.AircraftStatus.TurnRateDPM;

            turnDPM = MathUtil.Clamp(turnDPM, -360, 360); //Clamp for display purposes.
	        // The target is recomputed only when the clamped rate changes; otherwise the running
	        // animation is left alone.
	        if (m_TurnRateDPM != turnDPM)
            {
	            m_TurnRateDPM = turnDPM;
	            SetTargetValue();
	        }

			RotateImage(m_Background, m_Turn.CurrentValue, ScreenPixels, 74, 35, 83, 82, Location.X + 28, Location.Y + 30, 170, 170 );
		}
	}
}
