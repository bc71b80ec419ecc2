using lorriRo;

// The facade's factory of the window the simulation map control opens.
internal partial class AppSettingsFacade
{
	/// <summary>The demo-flight steering window (SimulationForm).</summary>
	public IForm CreateSimulationForm()
	{
		return new SimulationForm(Owner);
	}
}
