global using ResultMatchType = lorriRo.Data.MatchType;

namespace lorriRo.Data
{
	/// <summary>
	/// How well a record matches a search text. Callers compare values, so stronger matches have
	/// higher values: None &lt; Partial &lt; StartsWith &lt; Exact_IgnoreCase &lt; Exact. The first
	/// commit names this enum ResultMatchType in one file (kept as an alias above) and MatchType
	/// everywhere else; NoMatch and Beginning are its other names for None and StartsWith.
	/// FullMatch is the strength a full-text search asks for (FixesByText): a name matching the
	/// text, which records report as Partial.
	/// </summary>
	public enum MatchType
	{
		None,
		Partial,
		StartsWith,
		Exact_IgnoreCase,
		Exact,
		/// <summary>
		/// Exact_Altered has the highest value, above Exact, so value comparisons rank it
		/// strongest.
		/// </summary>
		Exact_Altered,
		/// <summary>
		/// Aliases share values, so a switch cannot list both names of one value.
		/// </summary>
		NoMatch = None,
		Beginning = StartsWith,
		FullMatch = Partial
	}
}
