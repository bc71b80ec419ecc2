/*
 * Ranks alerts by folding a severity and a sub-level into one integer, Level, so a single
 * comparison orders them first by severity and then by sub-level. Sub-levels are clamped to 0–999,
 * which keeps each severity within its own band of 1000 values, and the static presets all use
 * sub-level 0.
 */
namespace lorriRo.Alerting
{
	public struct AlertPriority
	{
		// Alert classes.
		public const int MaxSubLevelCount = 1000;
		public const int MaxSubLevelValue = MaxSubLevelCount - 1;
		public static readonly AlertPriority Ignore;
		public static readonly AlertPriority Inform;
		public static readonly AlertPriority Warning;
		public static readonly AlertPriority Critical;
		public static readonly AlertPriority Deadly;

		/// <summary>
		/// The severity of the alert.
		/// </summary>
		public AlertSeverity Severity;
		
		/// <summary>
		/// The priority within the severity.
		/// </summary>
		public ushort _subLevel;

		static AlertPriority()
		{
			Ignore = new AlertPriority(AlertSeverity.Ignore);
			Inform = new AlertPriority(AlertSeverity.Inform);
			Warning = new AlertPriority(AlertSeverity.Warning);
			Critical = new AlertPriority(AlertSeverity.Critical);
			// Deadly has its own severity, so its Level ranks above Critical's.
			Deadly = new AlertPriority(AlertSeverity.Deadly);
		}

		public int Level
		{
			get
			{
				// For example, a severity with value 2 and sub-level 5 gives 2005, which can never
				// reach the next severity's 3000.
				return ( (int)Severity * MaxSubLevelCount ) + _subLevel;
			}
		}

		public int SubLevel
		{
			get
			{
				return _subLevel;
			}

			set
			{
				_subLevel = Clamp(value);
			}
		}

		#region Constructors
		public AlertPriority(AlertSeverity severity) :
			this(severity, 0)
		{
		}

		public AlertPriority(AlertSeverity severity,
			int subLevel)
		{
			Severity = severity;
			_subLevel = Clamp(subLevel);
		}
		#endregion

		public override string ToString()
		{
			if (SubLevel == 0)
				return $"AlertPriority({Severity})";

			return $"AlertPriority({Severity}-{SubLevel})";
		}

		/// <summary>
		/// Out-of-range input is pinned, not rejected: 1500 becomes 999 and -3 becomes 0.
		/// </summary>
		static ushort Clamp(int value)
		{
			return (ushort) MathUtil.Clamp(value, 0, MaxSubLevelValue);
		}
	}
}
