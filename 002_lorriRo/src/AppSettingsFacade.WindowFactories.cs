using System.Drawing;
using lorriRo;
using lorriRo.Application;

// The facade's factories of UI windows: popup menu windows, the airspace check
// window and the search dialog, and the modal form that blocks input.
internal partial class AppSettingsFacade
{
	/// <summary>The window of a popup menu.</summary>
	public DetailForm Create(PopupMenu menu, string headerText, Coordinate clickCoord, Point clickPoint, IForm owner)
	{
		return new DetailForm(menu, headerText, clickCoord, clickPoint, owner);
	}

	/// <summary>The airspace check window now open.</summary>
	public lorriRo.Forms.IAirspaceCheckForm AirspaceCheckForm
	{
		get { return global::AirspaceCheckForm.Current; }
	}

	public lorriRo.Forms.IAirspaceCheckForm CreateAirspaceCheckForm(IForm owner)
	{
		return new global::AirspaceCheckForm(owner);
	}

	/// <summary>The search dialog for a text search.</summary>
	public lorriRo.Forms.ISearchHost CreateSearchForm(IForm owner, bool returnToNearest, bool airportsOnly, string initialText, bool multiEntry, bool includeAirways, Coordinate center, Coordinate next)
	{
		return SearchForm.Create(owner, returnToNearest, airportsOnly, initialText, multiEntry, includeAirways, center, next);
	}
}
