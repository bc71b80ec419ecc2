namespace lorriRo
{
	/// <summary>The airport search and display view handed to its completion callback.</summary>
	internal interface IAirportView
	{
		Coordinate SearchLocation { get; }
		bool IncludeAirways { get; }
		NavDB.GeoSearchable SelectedResult { get; }
		NavDB.GeoSearchable.ResultsList SearchResults { get; }
	}
}
