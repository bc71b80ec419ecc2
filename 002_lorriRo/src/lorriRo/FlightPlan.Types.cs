namespace lorriRo
{
	public delegate void FlightPlanChangedEventHandler(FlightPlan sender, FlightPlan.ChangeEvent e);

	public delegate void TargetIndexChangedEventHandler(Waypoint oldTarget, Waypoint newTarget);

	public partial class FlightPlan
	{
		/// <summary>Separator of the items of a route string ("KSEA SEA V23 PAE KPAE").</summary>
		public const string RouteStringSep = " ";

		/// <summary>
		/// Kind of change carried by a ChangeEvent; None (the default) raises nothing.
		/// </summary>
		public enum ChangeEventType
		{
			None,
			Added,
			Edited,
			Removed,
			Reordered,
			Cleared,
			Loaded,
			BatchChange,
			PlateToggled,
			ProcedureToggled
		}

		/// <summary>
		/// State of a filed plan, in order: states after Activated are completed.
		/// </summary>
		public enum FiledPlanState
		{
			NONE,
			Not_Filed,
			Filed,
			Activated,
			Closed,
			Cancelled
		}

		public enum FlightRulesType
		{
			VFR,
			IFR
		}

		public partial class FiledPlan
		{
			/// <summary>Sequence number of this instance (shown by ToString).</summary>
			private int sequenceNumber;
		}

		/// <summary>
		/// The loaded-procedure record of a plate (created when asked); null when the plate's airport
		/// is not in the route.
		/// </summary>
		internal LoadedProcInfo GetLoadedProcInfo(Charts.FileSet plate, bool create)
		{
			return GetOrCreateProcInfo(plate, create);
		}
	}
}
