using lorriRo;
using lorriRo.Alerting;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class AlertUpdaterTests
	{
		static AlertUpdaterTests() { StartOrder.Ensure(); }

		class Target : IEquivalence
		{
			public int Id;

			public bool IsEquivalentTo(IEquivalence other)
			{
				var target = other as Target;
				return target != null && target.Id == Id;
			}
		}

		class TargetAlert : Alert
		{
			public TargetAlert(Target target) : base(target, AlertType.Obstruction) { }
			protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost) { return AlertSeverity.Warning; }
			protected override string _GetDetailedText() { return ""; }
			public override string GetHeaderText() { return ""; }
		}

		// Reports the targets in Reported on each Update, as the real updaters report what they find.
		class TargetUpdater : AlertUpdater
		{
			public Target[] Reported = new Target[0];
			public TargetUpdater() : base(AlertType.Obstruction, false) { }
			protected override Alert CreateNewAlert(object item, object context) { return new TargetAlert((Target)item); }
			protected override void UpdateAlert(Alert baseAlert, IEquivalence item, object context) { }
			protected override void UpdateActiveAlerts()
			{
				foreach (var target in Reported)
					ProcessAlertItem(target, null);
			}
		}

		[Fact]
		public void AnAlertNoLongerReportedGoesStaleThenIsDropped()
		{
			var updater = new TargetUpdater { Reported = new[] { new Target { Id = 1 } } };
			Alert.CurrentTime = Time.FromSeconds(100);
			updater.Update();
			var alert = Assert.Single(updater.ActiveAlerts);
			Assert.True(alert.IsActive);

			// Reported again as an equivalent item, the same alert is kept.
			updater.Reported = new[] { new Target { Id = 1 } };
			Alert.CurrentTime = Time.FromSeconds(101);
			updater.Update();
			Assert.Same(alert, Assert.Single(updater.ActiveAlerts));

			updater.Reported = new Target[0];
			Alert.CurrentTime = Time.FromSeconds(104);
			updater.Update();
			Assert.False(alert.IsActive);
			Assert.Single(updater.ActiveAlerts);

			Alert.CurrentTime = Time.FromSeconds(115);
			updater.Update();
			Assert.Empty(updater.ActiveAlerts);
			Assert.True(alert.WasDropped);
		}

		[Fact]
		public void AnInhibitedAlertIsListedUntilInhibitionsExpire()
		{
			var updater = new TargetUpdater { Reported = new[] { new Target { Id = 2 } } };
			Alert.CurrentTime = Time.FromSeconds(200);
			updater.Update();
			var alert = updater.ActiveAlerts[0];

			alert.InhibitionExpiration = Time.FromSeconds(260);
			Assert.Contains(alert, updater.InhibitedAlerts);

			updater.ExpireAllInhibitions();
			Assert.DoesNotContain(alert, updater.InhibitedAlerts);
			Assert.False(alert.IsInhibited);
		}

		[Fact]
		public void ACountedWarningIsLoggedOnlyThatManyTimes()
		{
			Assert.True(Log.WarnLimited(2, "scene test warning {0}", 1));
			Assert.True(Log.WarnLimited(2, "scene test warning {0}", 2));
			Assert.False(Log.WarnLimited(2, "scene test warning {0}", 3));
		}
	}
}
