using lorriRo;
using lorriRo.Alerting;
using lorriRo.MapControls;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class AlertAndPhaseTests
	{
		static AlertAndPhaseTests() { StartOrder.Ensure(); }

		[Fact]
		public void TerrainAlertSettingsDependOnFlightPhase()
		{
			AlertSettings.TerrainSettings cruise = null;
			AlertSettings.TerrainSettings.EnsureComplete(ref cruise, BaselineMode.Moderate, FlightPhase.Cruise);
			Assert.Equal(1000, cruise.AglInformThreshold.Feet);
			Assert.Null(cruise.LowSinkThresholds);

			// Fresh settings for the low takeoff phase keep the low-sink table but are off.
			AlertSettings.TerrainSettings takeoff = null;
			AlertSettings.TerrainSettings.EnsureComplete(ref takeoff, BaselineMode.Moderate, FlightPhase.Takeoff_Low);
			Assert.Equal(3, takeoff.LowSinkThresholds.Length);
			Assert.False(takeoff.IsEnabled);
		}

		// An alert store file that names only its baseline: the load fills every phase (terrain off,
		// with no thresholds, in the low phases) and writes the binary cache beside the file, which
		// serves the next load on its own.
		[Fact]
		public void AStoreLoadedFromItsFileIsLoadedAgainFromItsCache()
		{
			string path = Constants.UserDir + "PartialAlertStore.xml";
			System.IO.File.WriteAllText(path, "<AlertStore><Baseline>Strict</Baseline></AlertStore>");
			Assert.False(AlertSettingsStore.Load(path).Takeoff_Low.Terrain.IsEnabled);
			System.IO.File.Delete(path);
			var cached = AlertSettingsStore.Load(path);
			Assert.NotNull(cached);
			Assert.Equal(BaselineMode.Strict, cached.Baseline);
			Assert.False(cached.Landing_Low.Terrain.IsEnabled);
		}

		// A level leg of the route (as ComputeSubSegments marks it against the sampled ground) flown
		// between the warning and the critical heights above the ground.
		[Fact]
		public void RouteLegBetweenTheTerrainBuffersIsAWarning()
		{
			var next = new Waypoint(AppState.ActiveFlightPlan.Route, Coordinate.FromDegrees(35.6, -97.4));
			var ground = Altitude.FromFeet(3000);
			var cruise = Altitude.FromFeet(ground.Feet + (Waypoint.RouteSubSegment.WarningBuffer.Feet + Waypoint.RouteSubSegment.CriticalBuffer.Feet) / 2);
			var leg = new Waypoint.RouteSegment(next, Coordinate.FromDegrees(35.5, -97.5), cruise, Distance.Zero, next.Location, cruise, false, false, Waypoint.AltitudeSegmentType.Level);
			var part = new Waypoint.RouteSubSegment(leg, Distance.Zero, cruise, ground, Waypoint.AltitudeSegmentType.Level, next);
			Assert.Equal(Waypoint.ElevationAlertType.Warning, part.AlertType);
		}

		// Making an instrument loads its fonts (beside esectional.exe); the flight data it reads is the one
		// MapOverlayManager's start made current.
		[Fact]
		public void CrossTrackInstrumentShowsDistanceAndSide()
		{
			AppState.FlightInfo.CrossTrackError = Distance.FromNauticalMiles(-1.5);
			string text = null, sub = null;
			new XTE_Instrument().GetInstrumentText(ref text, ref sub);
			Assert.Equal("L", sub);
			Assert.StartsWith("1.50", text);
		}

		// An AHRS reading from the ADS-B receiver (as the receiver hands it on) attaches the gyro;
		// the artificial horizon, as the instrument panel makes and places it, then renders with
		// the gyro's mask over it.
		[Fact]
		public void ArtificialHorizonRendersWithTheGyroAttached()
		{
			var level = new byte[10];
			level[0] = (byte)lorriRo.Adsb.MessageType.XGPS190;
			SystemInitializer.Instance.AdsbHardware.AHRSReceived(lorriRo.Adsb.MessageType.XGPS190, level);
			Assert.True(lorriRo.SerialDevices.GyroController.Instance.IsAttached);
			var horizon = InstrumentControl.CreateByType(InstrumentType.ArtificialHorizon);
			horizon.Info = new InstrumentInfo(InstrumentType.ArtificialHorizon, 0, 0);
			AppState.Map.AddMapControl("InstrumentArtificialHorizon", horizon);
			// Rendered as the map's control pass renders it: into the merged image's locked pixels.
			var merged = AppState.Map.ImageManager.MergedImage;
			AppState.Map.ScreenPixels = AppState.Map.ImageManager._MergedData;
			try {
				Assert.True(horizon.Render());
			} finally {
				merged.UnlockBits(AppState.Map.ScreenPixels);
			}
		}
	}
}
