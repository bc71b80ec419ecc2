namespace lorriRo
{
	public static class FlightPhaseExtensions
	{
		/// <summary>Whether the phase is one of the given phases.</summary>
		public static bool In(this FlightPhase phase, params FlightPhase[] phases)
		{
			foreach (FlightPhase p in phases)
			{
				if (phase == p)
				{
					return true;
				}
			}
			return false;
		}
	}
}
