namespace lorriRo
{
	/// <summary>
	/// Flight phase decided by FlightPhaseManager. The order is relied on: Unknown below OnGround,
	/// values up to 2 are on the ground (CountdownTimer, AirportDisplay), the seven airborne phases
	/// hold 3..9 (AlertSettings turns them into table rows by subtracting 3; low-sink thresholds for
	/// 3..5), takeoff phases lie from Takeoff_Low to Takeoff_High and landing phases from
	/// Landing_High to Landing_Low. The ground-side names that callers compare against (Taxi,
	/// PreTakeoff, Landing, LandingVacating...) all share the step between OnGround and the
	/// airborne phases.
	/// </summary>
	public enum FlightPhase : byte
	{
		Unknown = 0,
		OnGround = 1,
		Taxi = 2,

		Takeoff_Low = 3,
		Takeoff_Aligned = 4,
		Takeoff_High = 5,
		Cruise = 6,
		Landing_High = 7,
		Landing_Aligned = 8,
		Landing_Low = 9,

		TaxiingToHoldingPointing = Taxi,
		PreTakeoff = Taxi,
		Departing = Taxi,
		Descending = Taxi,
		Culminating = Taxi,
		Landing = Taxi,
		Landing_Grounded = Taxi,
		LandingVacating = Taxi,
		Landed = Taxi,
	}
}
