using System;

namespace lorriRo
{
	public abstract partial class Platform
	{
		/// <summary>
		/// The program's folder (Constants.AppDir), where the platform finds its sounds.
		/// </summary>
		public static string AppFolder
		{
			get { return Constants.AppDir; }
		}

		/// <summary>
		/// Colour of a selected or hovered item: the highlight of the app's menus.
		/// </summary>
		public iColor SelectedColor
		{
			get { return iColors.UI.PopupMenu.BackgroundHighlight; }
		}

		/// <summary>
		/// Runs an action on the UI thread after the current call has returned (next tick).
		/// </summary>
		public void OnMainThreadAsync(Action action)
		{
			ExecuteOnNextTick("OnMainThreadAsync", action);
		}
	}
}
