using System;
using System.Drawing.Imaging;
using OpenTK.Graphics.ES20;
using lorriRo.Adsb.Messages;

namespace lorriRo.MapControls
{
    /// <summary>
    /// The Altimeter displays the aircraft's indicated altitude with rotating hands.
    /// </summary>
    public class AltimeterGauge :  BaseGauge
    {
        #region Properties
        /// <summary>The Hand property.</summary>
        private AlphaBitmap _Hand;
        /// <summary>The SubHandPointer property.</summary>
        private AlphaBitmap _SubHandPointer;
        /// <summary>The Hand10kFeetValue property.</summary>
        private AnalogValue _Hand10kFeetValue;
        /// <summary>The SubHand10kFeetPointer property.</summary>
        private AlphaBitmap _SubHand10kFeetPointer;
        /// <summary>The SubHandValue property.</summary>
        private AnalogValue _SubHandValue;
        /// <summary>The Hand10kFeetPointer property.</summary>
        private AlphaBitmap _Hand10kFeetPointer;
        /// <summary>The CurrentAltitude property.</summary>
        private double _CurrentAltitude;
        /// <summary>The TargetAltitude property.</summary>
        private int _TargetAltitude;
        #endregion Properties

        #region Static
        /// <summary>
        /// The single instance.
        /// </summary>
        public static AltimeterGauge s_Instance;
        /// <summary>The SnapToCurrentState property.</summary>
        public static bool SnapToCurrentState = false;
        /// <summary>
        /// Gets the Instance property.
        /// </summary>
        public static AltimeterGauge Instance
        {
            // Created lazily on first read with no locking, so only one thread is expected to
            // touch Instance.
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new AltimeterGauge();
                }
                return s_Instance;
            }
        }
        #endregion Static

        /// <summary>
        /// Initializes a new instance of the <see cref="AltimeterGauge"/> class.
        /// </summary>
        private AltimeterGauge() : base(Constants.CircleStencilName, InstrumentType.Altimeter)
        {
            // Seeding the target from the stored aircraft status lets the hands start at a
            // sensible position before any ownship report arrives.
            _TargetAltitude = AppState.AircraftStatus.Altitude.Feet;
            // Each hand covers a target change in 20 update steps; with updates at most every 60
            // ms that is about 1.2 s per change.
            _Hand10kFeetValue = AnalogValue.CreateLinear("Hand10kFeet", 20);
            _SubHandValue = AnalogValue.CreateLinear("SubHand", 20);
            // The first call leaves both animated values unsnapped, so their first update jumps
            // straight to the target instead of sweeping from zero.
            SetTargetAltitudeValues();
        }
        /// <summary>
        /// Gets the CanChangeColor property.
        /// </summary>
        public override bool CanChangeColor { get { return false; } }
        
        #region OnInitialize
        /// <summary>
        /// Called by 'public override void InitializeControl()' after the InitializeControl's attempt to load the _backImage member.  This allows a single call to the base class 'InitializeControl() override for all the inheriting classes in this project'.
        /// </summary>
        protected override void OnInitialize()
        {
            _Hand = new AlphaBitmap(Constants.ImagesDir + "AltimeterGauge/HandOverlay.png");
            _SubHand10kFeetPointer = new AlphaBitmap(Constants.ImagesDir + "AltimeterGauge/HandPointerOverlay.png");
            _Hand10kFeetPointer = new AlphaBitmap(Constants.ImagesDir + "RateOfClimbGauge/Hand10kFeetOverlay_Final.png");
            _SubHandPointer = new AlphaBitmap(Constants.ImagesDir + "SharedAdi/Flying_Pointer.png");
        }
        #endregion OnInitialize


        /// <summary>
        /// Sets the target altitude values.
        /// </summary>
        private void SetTargetAltitudeValues()
        {
            // This hand is not animated: 0.0036 degrees per foot puts one full turn at 100,000 ft,
            // e.g. 25,000 ft gives 90 degrees, converted to radians.
            _CurrentAltitude = _TargetAltitude * 0.0036 * (Math.PI / 180);
            // 0.36 degrees per foot gives one turn per 1,000 ft, e.g. 1,250 ft gives 450 degrees,
            // so the angle keeps growing past 2π rather than wrapping.
            _Hand10kFeetValue.TargetValue = _TargetAltitude * 0.36 * (Math.PI / 180);
            // 0.036 degrees per foot gives one turn per 10,000 ft, e.g. 2,500 ft gives 90 degrees.
            _SubHandValue.TargetValue = _TargetAltitude * 0.036 * (Math.PI / 180);
        }
        #region OnRender
        /// <summary>
        /// Called by 'public override Boolean Render()' to draw the gauge graphics.  It can 'count' on the condition that _backImage has been loaded, if it was non-null at the end of the call to InitializeControl();
        /// </summary>
        protected override void OnRender()
        {
            Altitude altitude = OwnshipReport.Current.IndicatedAltitude;
            // An invalid indicated altitude falls back to the stored aircraft altitude, so the
            // hands hold a position instead of dropping to zero.
            int feet = altitude.IsValid ? altitude.Feet : AppState.AircraftStatus.Altitude.Feet;
            // Targets are recomputed only when the altitude changes, because each new target
            // restarts the linear animation's step count.
            if (feet != _TargetAltitude)
            {
                _TargetAltitude = feet;
                SetTargetAltitudeValues();
            }
            if (SnapToCurrentState)
            {
                _Hand10kFeetValue.SnapToTarget();
                _SubHandValue.SnapToTarget();
                // The flag is shared by all users of the class and is cleared after one use, so a
                // snap request applies to a single frame.
                SnapToCurrentState = false;
            }
            // The long form of RotateImage is used here to get a 210 by 210 clip region at a 10
            // pixel offset instead of the 180 by 180 default.
            RotateImage(_Hand10kFeetPointer, _CurrentAltitude, ScreenPixels, 13, 103, 101, 102, 10 + Location.X, 10 + Location.Y, 210, 210);
            RotateImage(_SubHand10kFeetPointer, _SubHandValue.CurrentValue, ScreenPixels, 13, 61, 81, 82);
            RotateImage(_Hand, _Hand10kFeetValue.CurrentValue, ScreenPixels, 10, 86, 81, 82);
            // This pointer is drawn only while the ownship altitude is valid, which leaves a
            // visible cue when the fallback value is in use.
            if (altitude.IsValid)
            {
                // The angle is fixed at zero, so this image only marks the center and never turns.
                RotateImage(_SubHandPointer, 0, ScreenPixels, 8, 8, 81, 82);
            }
        }
        #endregion OnRender
    }
}
