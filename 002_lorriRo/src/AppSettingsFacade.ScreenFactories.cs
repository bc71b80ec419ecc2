using lorriRo;

// The facade's factories of the screens the menus open (the panels menu, the route panel's
// plan menu); each creates the form named.
internal partial class AppSettingsFacade
{
	/// <summary>
	/// The chart library page: the panels menu's item carries the page's own title.
	/// </summary>
	public FormBase CreateChartLibraryPage(IForm owner)
	{
		return new ChartLibraryPage(owner ?? Owner);
	}

	/// <summary>
	/// The saved flight plans (FlightPlanPicker); saveMode opens it to save the active plan.
	/// </summary>
	public FormBase CreateFlightPlanPicker(IForm owner, bool saveMode)
	{
		return new FlightPlanPicker(owner ?? Owner, saveMode);
	}

	/// <summary>
	/// The product information window (AboutForm).
	/// </summary>
	public void ShowAboutForm()
	{
		new AboutForm(Owner).Show();
	}

	/// <summary>
	/// The recorded flight logs (FlightLogDialog), with nothing played on opening.
	/// </summary>
	public void ShowFlightLogDialog()
	{
		new FlightLogDialog(Owner, null).Show();
	}
}
