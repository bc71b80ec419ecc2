/*
 * Declares how the distance to the next landing point is trending.
 */
namespace lorriRo {
	public partial class FlightPhaseManager {
		public enum ClosureMode { Unknown = 0, MovingTowards = 1, MovingAway = 2 }
	}
}
