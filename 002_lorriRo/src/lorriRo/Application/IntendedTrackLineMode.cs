namespace lorriRo.Application
{
	/// <summary>
	/// When the intended-track line is drawn; the old true/false setting reads as AlwaysShow and
	/// NeverShow.
	/// </summary>
	public enum IntendedTrackLineMode
	{
		ShowWhenOffCourse = 0,
		AlwaysShow,
		NeverShow,
	}
}
