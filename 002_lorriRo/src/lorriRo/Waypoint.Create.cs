namespace lorriRo
{
	/// <summary>
	/// A route point whose location does not come from the path of its leg (the path is not searched
	/// for its start).
	/// </summary>
	public interface IPathLocation
	{
		Coordinate Location { get; }
	}

	public partial class Waypoint
	{
		/// <summary>Logged when a waypoint is made its own source; its key stands for the message.</summary>
		private const string Waypoint_SelfReferenceException = nameof(Waypoint_SelfReferenceException);

		/// <summary>
		/// A waypoint of the route at a location; its names and kind are derived from the location
		/// (a plain geographic point until a type is set). Each gets the next IdNumber.
		/// </summary>
		public Waypoint(WaypointList route, Coordinate loc)
		{
			IdNumber = ++IdCounter;
			Route = route;
			Location = loc;
		}
	}
}
