// Writes the baseline alert stores esectional reads at AssetsDir\AlertStore\AlertStore_<mode>.dat
// (AlertSettingsStore.GetBaselineFilePath), with the code's own writer (AlertSettingsStore.Save).
// The plainest working form: every flight phase holds traffic settings (EnsureComplete fills their
// thresholds from the baseline's defaults; without them no traffic alert is raised), except in the
// Disabled baseline, which has none.
// Run: mcs -r:esectional.exe -r:System.Xml.dll make_alertstores.cs && mono make_alertstores.exe [outdir]
using System;
using System.IO;
using lorriRo;
using lorriRo.Alerting;

static class MakeAlertStores
{
	static void Main(string[] args)
	{
		string folder = args.Length > 0 ? args[0] : ".";
		foreach (BaselineMode mode in Enum.GetValues(typeof(BaselineMode))) {
			var store = new AlertSettingsStore { Baseline = mode };
			if (mode != BaselineMode.Disabled) {
				store.Cruise = Phase(FlightPhase.Cruise);
				store.Takeoff_Low = Phase(FlightPhase.Takeoff_Low);
				store.Takeoff_Aligned = Phase(FlightPhase.Takeoff_Aligned);
				store.Takeoff_High = Phase(FlightPhase.Takeoff_High);
				store.Landing_Low = Phase(FlightPhase.Landing_Low);
				store.Landing_Aligned = Phase(FlightPhase.Landing_Aligned);
				store.Landing_High = Phase(FlightPhase.Landing_High);
			}
			store.EnsureComplete();
			store.Save(Path.Combine(folder, "AlertStore_" + mode + ".dat"));
		}
	}

	static AlertSettings Phase(FlightPhase phase)
	{
		return new AlertSettings { FlightPhase = phase, AirTraffic = new AlertSettings.AirTrafficSettings() };
	}
}
