namespace lorriRo
{
	/// <summary>
	/// Named common texts (question mark, Yes/No button captions, delete prompts). Their
	/// text is not part of the sources: like Res and the numbered string tables, each is a
	/// marker made from its key (the resource name) alone. Constants, as the callers switch on
	/// them.
	/// </summary>
	internal static class CommonStrings
	{
		public const string AndItsNLocations = nameof(AndItsNLocations);
		public const string Delete = nameof(Delete);
		public const string DoYouWantToDeleteCustomLocationsGroup = nameof(DoYouWantToDeleteCustomLocationsGroup);
		public const string NoCapital = nameof(NoCapital);
		public const string Question = nameof(Question);
		public const string YesCapital = nameof(YesCapital);
	}
}
