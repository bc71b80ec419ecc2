namespace lorriRo.MapControls
{
	/// <summary>
	/// Kind of on-map instrument. InstrumentInfo stores it by name (Utilities.Enums.Parse), so the
	/// names are the saved form. CountdownTimer maps its five slots onto Timer1..Timer5 as 39..43.
	/// </summary>
	public enum InstrumentType
	{
		Altitude,
		AltitudeAGL,
		AltitudeTape,
		Altimeter,
		AltSetting,
		PressureAlt,
		TargetAltitude,
		AirTemp,
		AngleOfAttack,
		ArtificialHorizon,
		BatteryLevel,
		Bearing,
		BearingFinal,
		CDI,
		Clock,
		Course,
		CourseTape,
		CurrentLocation,
		DistFinal,
		DistWaypoint,
		EfisToggle,
		ETAFinal,
		ETAWaypoint,
		ETEFinal,
		ETEWaypoint,
		Final,
		FixQuality,
		FlightTime,
		GrndSpdTape,
		HSI,
		Speed,
		Speedometer,
		Time,
		Timer1 = 39,
		Timer2,
		Timer3,
		Timer4,
		Timer5,
		AdsbStatus,
		TrafficInstrument,
		TrafficRadar,
		TrafficStatus,
		Turn,
		TurnRateIndicator,
		TurnTimer,
		VerticalProfile,
		VerticalSpeed,
		VerticalSpeedometer,
		VerticalSpeedToTarget,
		VertSpdTape,
		View3D,
		VMG,
		Waypoint,
		XTE,
	}

	/// <summary>
	/// Background colour of an instrument; its name is part of the background image file name and
	/// InstrumentControl's colour tables are indexed by its value.
	/// </summary>
	public enum InstrumentColor
	{
		Green = 0,
		Yellow = 1,
		White = 2,
	}
}
