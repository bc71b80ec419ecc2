/*
 * Shows the bearing to the final waypoint from the flight info. It is formatted by
 * Geo.NiceDirection for the current location and displayed as magnetic or true depending on the
 * setting, and subText names which one is used. A click is passed to FinalNameInstrument's
 * waypoint handler with the flight plan's current target waypoint. The instrument is relevant only
 * when a route exists.
 */
using lorriRo.Application;
using static lorriRo.Utilities;
namespace lorriRo.MapControls {
	public class BearingFinalInstrument : InstrumentControl {
		public override void GetInstrumentText(ref string text, ref string subText) {
			// The check is on BearingFinal, as the text comes from BearingFinal.Value, which
			// will throw if BearingFinal is null.
			if (AppState.FlightInfo.BearingFinal != null) {
				text = Geo.NiceDirection(AppState.FlightInfo.BearingFinal.Value, AppState.StateStore.CurrentLocation, AppState.AppSettings.MagneticBearings);
				subText = AppState.AppSettings.MagneticBearings ? "magnetic" : "true";
			}
			else
				text = "Not Found";
		}
		public override void OnClick(string reason, MapControl mapControl, int x, int y) {
			base.OnClick(reason, mapControl, x, y);
			FinalNameInstrument.HandleWaypointInstrumentClick(AppState.ActiveFlightPlan.CurrentTargetWaypoint);
		}
		public override string InstrumentName => "Bearing To Final";
		public override string LabelText => "BEAR FINAL";
		public override bool IsRelevant => AppState.HasRoute;
	}
}
