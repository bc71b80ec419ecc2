using lorriRo;
using lorriRo.Application;
using lorriRo.Data;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class FlightPhaseTests
	{
		static FlightPhaseTests() { StartOrder.Ensure(); }

		// A GPS reading and the aircraft state it leads to, then the manager's phase logic; the
		// clock moves on by the given seconds first. Near the ground the height above it is
		// unknown here (no elevation data), which also keeps the airport guess from searching.
		// (The manager's full Update ends by saving state through the map, a WPF control.)
		static FlightPhase Next(FlightPhase from, int knots, int? aglFeet, int seconds)
		{
			var gps = StartOrder.Services();
			Time.ApplicationTime += Time.FromSeconds(seconds);
			gps.IsConnected = true;
			gps.SetHorizontalAccuracy(1, "test");
			gps.SetFix(true, "test");
			gps.SetLocation(Coordinate.FromDegrees(35.4, -97.6));
			gps.SetSpeed(Speed.FromKnots(knots));
			gps.SetAltitude(Altitude.FromFeet(1300 + (aglFeet ?? 0)), Time.ApplicationTime);
			AircraftState.Current.Location = gps.Location;
			AircraftState.Current.Speed = Speed.FromKnots(knots);
			AircraftState.Current.AGL = aglFeet.HasValue ? Altitude.FromFeet(aglFeet.Value) : Altitude.Null;
			return FlightPhaseManager.Instance.DetermineNextPhase(from, true);
		}

		[Fact]
		public void PhaseIsHeldBeforeItChangesAndFallsBackWhenGpsIsLost()
		{
			// Out of Unknown onto the ground at once.
			Assert.Equal(FlightPhase.OnGround, Next(FlightPhase.Unknown, 0, null, 10));

			// Fast and high is cruise, but only once it has held for five seconds.
			Assert.Equal(FlightPhase.OnGround, Next(FlightPhase.OnGround, 120, 3000, 1));
			Assert.Equal(FlightPhase.OnGround, Next(FlightPhase.OnGround, 120, 3000, 2));
			Assert.Equal(FlightPhase.Cruise, Next(FlightPhase.OnGround, 120, 3000, 4));

			// Slow with no airport about is on the ground after three seconds.
			Assert.Equal(FlightPhase.Cruise, Next(FlightPhase.Cruise, 10, null, 1));
			Assert.Equal(FlightPhase.OnGround, Next(FlightPhase.Cruise, 10, null, 4));

			// A lost fix keeps the phase for eleven updates, then the data-free logic says Unknown.
			GPS.Instance.SetFix(false, "test");
			for (int i = 0; i < 11; i++)
				Assert.Equal(FlightPhase.Cruise, FlightPhaseManager.Instance.DetermineNextPhase(FlightPhase.Cruise, true));
			Assert.Equal(FlightPhase.Unknown, FlightPhaseManager.Instance.DetermineNextPhase(FlightPhase.Cruise, true));
			Assert.Equal("GPS data unavailable", FlightPhaseManager.Instance.ErrorMessage);
		}

		[Fact]
		public void AutoTaxiIsReArmedOnReachingTheGroundAndNeedsAnAirport()
		{
			StartOrder.Services();
			AppState.AppSettings.AutoDisplayAirportsWhenOnGround = true;
			AutoTaxiController.Instance.Disable();
			Assert.True(AutoTaxiController.Instance.IsDisabledByUser);

			FlightPhaseManager.Instance.Reset();
			Assert.True(FlightPhaseManager.Instance.IsOnGround);
			Assert.False(AutoTaxiController.Instance.IsDisabledByUser);
			Assert.False(AutoTaxiController.Instance.IsEnabled);
		}

		// The demo flight turned on (the main menu's toggle, after its Yes) and straight off again:
		// its GPS emulator thread ends rather than feeding positions on.
		[Fact]
		public void DemoFlightTurnedOffAtOnceStopsItsGps()
		{
			StartOrder.Ensure();
			AppState.MapEventRouter.DemoMode = true;
			System.Threading.Thread emulator = null;
			for (int i = 0; i < 100 && emulator == null; i++)
			{
				System.Threading.Thread.Sleep(20);
				foreach (WatchDog.Entry e in WatchDog.WatchList.ToArray())
					if (e.Name == "gps_emulator_loop")
						emulator = e.Thread;
			}
			Assert.NotNull(emulator);
			AppState.MapEventRouter.DemoMode = false;
			Assert.True(emulator.Join(5000));
		}
	}
}
