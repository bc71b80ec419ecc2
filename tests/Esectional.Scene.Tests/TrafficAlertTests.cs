using lorriRo;
using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using lorriRo.Data;
using lorriRo.MapLayers;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class TrafficAlertTests
	{
		static TrafficAlertTests() { StartOrder.Ensure(); }

		// Cruising at 5000 ft, heading east; the map keeps the aircraft's place, height and course.
		// (The state store's setters would also centre the map, which needs its zoom table: that is
		// made by the map's Initialize, a later start step.)
		static void Cruise(GPS gps)
		{
			Fly(gps, 120, 5000, Altitude.FromFeet(3700));
			Assert.Equal(FlightPhase.Cruise, FlightPhaseManager.Instance.CurrentPhase);
		}

		static void Fly(GPS gps, int knots, int feet, Altitude agl)
		{
			for (int i = 0; i < 4; i++)
			{
				Time.ApplicationTime += Time.FromSeconds(2);
				gps.IsConnected = true;
				gps.SetHorizontalAccuracy(1, "test");
				gps.SetFix(true, "test");
				gps.SetLocation(Coordinate.FromDegrees(35.4, -97.6));
				gps.SetSpeed(Speed.FromKnots(knots));
				gps.SetAltitude(Altitude.FromFeet(feet), Time.ApplicationTime);
				AircraftState.Current.Location = gps.Location;
				AircraftState.Current.Speed = Speed.FromKnots(knots);
				AircraftState.Current.AGL = agl;
				AppState.Map.SetAirplaneLocation(gps.Location);
				AppState.Map.SetAirplaneAltitude(Altitude.FromFeet(feet));
				AppState.Map.AirplaneCourse = Angle.FromDegrees(90);
				FlightPhaseManager.Instance.Update(null, null, Distance.Null, null, Distance.Null);
			}
		}

		static TrafficReport Target(double lat, double lon, int feet)
		{
			var report = new TrafficReport { IsAltitudeValid = true, IsAirborne = true, IsHorizontalVelocityAvailable = true, HorizontalVelocityKnots = 110 };
			report.ReportedLocation = Coordinate.FromDegrees(lat, lon);
			report.ReportedAltitude = Altitude.FromFeet(feet);
			report.OnDecoded(false);
			report.OnDecoded(false);
			return report;
		}

		// A target seen twice within two miles and near the aircraft's height raises a warning;
		// 3500 ft higher it is only near (outside the warning band), 4500 ft higher no factor.
		[Fact]
		public void NearbyTrafficAtOurHeightRaisesAWarning()
		{
			var gps = StartOrder.Services();
			Cruise(gps);
			// The user's settings took the shipped baseline alert store, where traffic alerts are on.
			Alert.UpdateAlertStore();

			var near = Target(35.41, -97.6, 5300);
			var above = Target(35.40, -97.59, 8500);
			var high = Target(35.40, -97.59, 9500);
			AssertOneWarning(near, high, above, near);
			Assert.Equal(TrafficReport.AlertStateEnum.Danger, near.AlertState);
			Assert.Equal(TrafficReport.AlertStateEnum.Near, above.AlertState);
			Assert.Equal(TrafficReport.AlertStateEnum.NoFactor, high.AlertState);

			// The radar's worst report (the one the traffic instrument shows), from the device's
			// traffic: the target in danger 0.6 NM off, not the closer one 0.5 NM off that is only near.
			var traffic = TrafficReport.ExistingReports;
			try
			{
				traffic.Add(9001, near);
				traffic.Add(9002, above);
				var radar = (lorriRo.MapControls.TrafficRadar)lorriRo.MapControls.InstrumentControl.CreateByType(lorriRo.MapControls.InstrumentType.TrafficInstrument);
				Assert.Same(near, radar.GetWorstReport());
			}
			finally
			{
				traffic.Remove(9001);
				traffic.Remove(9002);
			}
		}

		// Outside cruise the same traffic still warns: here the aircraft is rolling for take-off
		// (on the ground at 25 kt) with a target 300 ft above, 0.6 NM ahead.
		[Fact]
		public void NearbyTrafficWarnsOutsideCruiseToo()
		{
			var gps = StartOrder.Services();
			Fly(gps, 25, 1300, Altitude.Null);
			try
			{
				Assert.Equal(FlightPhase.OnGround, FlightPhaseManager.Instance.CurrentPhase);
				Alert.UpdateAlertStore();

				var near = Target(35.41, -97.6, 1600);
				AssertOneWarning(near, near);
			}
			finally
			{
				// Back in the air, so the other tests find the aircraft where they left it.
				Cruise(gps);
			}
		}

		// The traffic layer holds the reports and the alert's updater runs once: a single Warning,
		// with worst as its worst report.
		static void AssertOneWarning(TrafficReport worst, params TrafficReport[] reports)
		{
			Assert.Equal(AlertSeverity.Warning, OneAlert(reports).Severity);
			Assert.Same(worst, TrafficAlert.Updater.AlertInstance.WorstReport);
		}

		static Alert OneAlert(params TrafficReport[] reports)
		{
			TrafficLayer.Reports = new System.Collections.Generic.List<TrafficReport>(reports);
			var updater = new TrafficAlert.Updater(null);
			Alert.CurrentTime = Time.ApplicationTime;
			updater.Update();
			return Assert.Single(updater.ActiveAlerts);
		}

		// Traffic only near (3500 ft above, outside the warning band) is an Inform alert: merged into
		// the alerts' response it dings and shows the alert's button.
		[Fact]
		public void NearTrafficDingsAndShowsItsButton()
		{
			Cruise(StartOrder.Services());
			Alert.UpdateAlertStore();
			var alert = OneAlert(Target(35.40, -97.59, 8500));
			Assert.Equal(AlertSeverity.Inform, alert.Severity);
			var sound = AlertSoundResponse.Silent;
			var visual = WarningMode.Disabled;
			alert.UpdateResponse(ref sound, ref visual);
			Assert.Equal(AlertSoundResponse.Ding, sound);
			Assert.Equal(WarningMode.ShowButton, visual);
		}

		// The radar, as the instrument panel makes and places it, always visible (sizes 0-3) and
		// shown for alerts (2-5), resized as the alert panel's size menu does: each size's image
		// makes the radar the width the size stands for.
		[Fact]
		public void TrafficRadarTakesTheSizeOfEachOfItsImages()
		{
			var radar = (lorriRo.MapControls.TrafficRadar)lorriRo.MapControls.InstrumentControl.CreateByType(lorriRo.MapControls.InstrumentType.TrafficInstrument);
			foreach (string mode in new[] { "A3", "T3" })
			{
				radar.Info = new lorriRo.MapControls.InstrumentInfo(lorriRo.MapControls.InstrumentType.TrafficInstrument, 0, 0) { Configuration = mode };
				AppState.Map.AddMapControl("InstrumentTrafficInstrument", radar);
				for (int size = mode == "A3" ? 0 : 2; size <= (mode == "A3" ? 3 : radar.MaxSize); size++)
				{
					radar.AdjustSize(size);
					int side = lorriRo.MapControls.TrafficRadar.ScreenSizes[size];
					Assert.Equal(new System.Drawing.Size(side, side), radar.Size);
				}
			}
		}
	}
}
