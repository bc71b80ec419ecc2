namespace lorriRo.Data
{
	/// <summary>
	/// Current Aircraft state (phase, alt, ...)
	/// </summary>
	public class AircraftState
	{
		/// <summary>
		/// Single shared instance; every reader and writer of aircraft state uses this object, so
		/// fields hold the latest values rather than per-caller copies.
		/// </summary>
		public static readonly AircraftState Current = new AircraftState();

	    /// <summary>
	    /// Position of the aircraft.
	    /// </summary>
	    public Coordinate Location;

	    /// <summary>
	    /// User can look ahead on the map to simulate the future locations.
	    /// </summary>
	    public Coordinate LookAhead;

        /// <summary>
        /// Altitude of the aircraft
        /// </summary>
        public Altitude Altitude;

	    /// <summary>
	    /// Altitude above ground level.
	    /// </summary>
	    public Altitude AGL = Altitude.Null;

        /// <summary>
        /// Vertical speed (ft/min).
        /// </summary>
        public VerticalSpeed VerticalSpeed = VerticalSpeed.Null;

        /// <summary>
        /// Minimum altitude anticipated, projected in the future.
        /// </summary>
        public Altitude MinAGL_Projected = Altitude.Null;

	    /// <summary>
	    /// How long should we project the min AGL expressed as a time
	    /// </summary>
	    public Time MinAGL_ProjectionTime = Time.FromSeconds(20);

		/// <summary>
		/// AGL that is displayed.
		/// </summary>
        public Altitude AGL_Displayed = Altitude.Null;

        /// <summary>
        /// Altitude that is displayed. 
        /// </summary>
        public Altitude Altitude_Displayed = Altitude.Null;

        /// <summary>
        /// Alt/AGL is rendered on the display.
        /// Display changes only if the error grows too much.
        /// </summary>
        public Altitude Altitude_Error = Altitude.FromFeet(30);
        /// <summary>
        /// AGL gets a wider band than altitude (60 ft against 30 ft), so the displayed AGL moves
        /// only once the real value drifts more than 60 ft from it.
        /// </summary>
        public Altitude AGL_Error = Altitude.FromFeet(60);


        #region Glide Slope

        /// <summary>
        /// Speed, course and glide slope are kept together because a glide slope only has meaning
        /// against the current speed and course.
        /// </summary>
        public Speed Speed;

		public Angle Course;

		/// <summary>
		/// Glide slope can be negative.
		/// If the glide slope is less than 0.0, the aircraft
		/// is probably climbing.
		/// </summary>
		public IntegerFloats.Scalar10 GlideSlope;

        #endregion Glide Slope

        /// <summary>
        /// Phase is stored as given; nothing in this class derives it from altitude or speed.
        /// </summary>
        public FlightPhase FlightPhase;

        #region Turn Rate DPM

        /// <summary>
        /// Degree Per Minute Turn Rate of the aircraft.
        /// </summary>
        public int TurnRateDPM;
        /// <summary>
        /// Turn rate is worked out from the course change since this reading; e.g. a 30 degree
        /// change over 10 seconds gives 180 degrees per minute.
        /// </summary>
        public Angle LastTurnRateCourseReading;
        /// <summary>
        /// Starts as Time.Null so the first update has no earlier time to measure a turn against.
        /// </summary>
        public Time LastTurnRateUpdateTime = Time.Null;

        #endregion Turn Rate DPM
    }
}
