namespace lorriRo
{
	public static partial class AppCore
	{
		/// <summary>
		/// Folders of user files kept on the account server, per device (kept apart from the rest of
		/// AppCore so the controls that carry one, such as ToggleImageButton, build without it).
		/// </summary>
		public enum ServerPath
		{
			Main,
			Plans,
			CustomWaypoints,
			Sketches,
			Instruments,
			Settings,
			Filed,
			Logs,
		}
	}
}
