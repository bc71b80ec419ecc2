using lorriRo;
using lorriRo.Alerting;
using Xunit;

namespace Esectional.Scene.Tests
{
	// The alert manager's own updaters (as Configure builds them), fed the aircraft's state; each
	// pass first sets the alerts' clock, as the manager's timed pass does.
	public class AlertsFromStateTests
	{
		static AlertsFromStateTests() { StartOrder.Ensure(); }

		static void Pass(AlertUpdater updater)
		{
			Time.ApplicationTime += Time.FromMilliseconds(250);
			Alert.CurrentTime = Time.ApplicationTime;
			updater.Update();
		}

		[Fact]
		public void TheDescentAlertLatchesForItsTargetUntilTheTargetChanges()
		{
			StartOrder.Services();
			var updater = VSTAlert.Updater.Instance;
			var alert = updater.AlertInstance;
			VSTAlert.IsTimeToBeginDescent = true;

			// A new target is never alerted on the pass that brings it.
			VSTAlert.TargetWaypoint = new Waypoint(AppState.ActiveFlightPlan.Route, Coordinate.FromDegrees(35.5, -97.5));
			Pass(updater);
			Assert.Empty(updater.ActiveAlerts);

			Pass(updater);
			Assert.Equal(AlertSeverity.Inform, Assert.Single(updater.ActiveAlerts).Severity);

			// Once raised it stays after the descent point has passed. (Acknowledging it marks it
			// stale, which repaints the alert list: that needs the fonts.)
			VSTAlert.IsTimeToBeginDescent = false;
			Pass(updater);
			Assert.Single(updater.ActiveAlerts);

			// A new target clears it for one pass; it is raised again for the new target.
			VSTAlert.TargetWaypoint = new Waypoint(AppState.ActiveFlightPlan.Route, Coordinate.FromDegrees(35.6, -97.4));
			VSTAlert.IsTimeToBeginDescent = true;
			Pass(updater);
			Assert.Empty(updater.ActiveAlerts);
			Pass(updater);
			Assert.Same(alert, Assert.Single(updater.ActiveAlerts));
		}
	}
}
