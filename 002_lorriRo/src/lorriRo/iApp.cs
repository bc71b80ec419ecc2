namespace lorriRo
{
	/// <summary>
	/// Named texts of the custom-location group menus and the map's throb-opacity slider. Their
	/// text is not part of the sources: like Res and the numbered string tables, each is a
	/// marker made from its key (the resource name) alone. Constants, as the callers switch on
	/// them.
	/// </summary>
	internal static class iApp
	{
		public const string AlreadyHaveCustomLocationsGroup = nameof(AlreadyHaveCustomLocationsGroup);
		public const string CantDeleteDefaultGroup = nameof(CantDeleteDefaultGroup);
		public const string CreateCustomLocationGroup = nameof(CreateCustomLocationGroup);
		public const string CreateGroupHeader = nameof(CreateGroupHeader);
		public const string DeleteCustomLocationGroupClick = nameof(DeleteCustomLocationGroupClick);
		public const string DeleteCustomLocationsGroupHeader = nameof(DeleteCustomLocationsGroupHeader);
		public const string DeleteLocationGroupCaption = nameof(DeleteLocationGroupCaption);
		public const string DoYouWantToDeleteCustomLocationGroup = nameof(DoYouWantToDeleteCustomLocationGroup);
		public const string DoYouWantToMoveAllLocationsOnGroup = nameof(DoYouWantToMoveAllLocationsOnGroup);
		public const string EnterNewCustomLocationsGroupName = nameof(EnterNewCustomLocationsGroupName);
		public const string MapThrobOpacity = nameof(MapThrobOpacity);
		public const string MoveCustomLocationGroupClick = nameof(MoveCustomLocationGroupClick);
		public const string MoveCustomLocationGroupHeader = nameof(MoveCustomLocationGroupHeader);
		public const string MoveCustomLocationsToGroup = nameof(MoveCustomLocationsToGroup);
		public const string NoAndRemove = nameof(NoAndRemove);
		public const string RenameCustomLocationGroupClick = nameof(RenameCustomLocationGroupClick);
		public const string RenameCustomLocationsGroupPrompt = nameof(RenameCustomLocationsGroupPrompt);
		public const string ShowCustomLocationGroups = nameof(ShowCustomLocationGroups);
		public const string ToGroup0 = nameof(ToGroup0);
		public const string UnknownCustomLocations = nameof(UnknownCustomLocations);
	}
}
