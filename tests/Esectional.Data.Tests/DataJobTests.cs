using System.Collections.Generic;
using System.IO;
using System.Linq;
using lorriRo;
using Xunit;

namespace Esectional.Data.Tests
{
	public class DataJobTests
	{
		public DataJobTests() { NavData.Open(); }

		[Fact]
		public void ShippedDataIsWhatTheSerializersWrite()
		{
			string dir = NavData.NewFolder();
			NavData.Write(dir);
			foreach (string shipped in Directory.GetFiles(NavData.ShippedDir))
				Assert.Equal(File.ReadAllBytes(shipped), File.ReadAllBytes(dir + Path.GetFileName(shipped)));
		}

		[Fact]
		public void TextSearchFindsAirportByCodeAndName()
		{
			var byCode = NavDB.Find.AirportsByText("KSEA", false);
			Assert.Equal("KSEA", byCode.Single().ObjectCode);
			var byName = NavDB.Find.AirportsByText("BOEING", true);
			Assert.Equal("KBFI", byName.Single().ObjectCode);
			Assert.True(NavDB.Find.AirportByCode("KPAE").IsValid);
			Assert.True(NavDB.Find.AirportByCode("KXYZ").IsNull);
		}

		[Fact]
		public void NearestSearchOrdersByDistance()
		{
			var near = NavDB.Find.AirportsByLocation(NavData.BoeingField, Distance.FromNauticalMiles(10), 5, false, false);
			Assert.Equal(new[] { "KBFI", "KSEA" }, near.Select(r => r.ObjectCode).ToArray());
			var navaids = NavDB.Find.NavaidsByText("SEA", false);
			Assert.Equal("SEATTLE", navaids.Single().ObjectName);
			var fixes = NavDB.Find.FixesByText("ALKIA", false, null);
			Assert.Single(fixes);
		}

		[Fact]
		public void NearbySearchesGiveAsManyAsAskedFor()
		{
			// Both navaids and several airports lie within 50 NM of Boeing Field; one is asked for.
			var near = NavDB.Find.NavaidsByLocation(NavData.BoeingField, Distance.FromNauticalMiles(50), 1, false);
			Assert.Equal("SEA", near.Single().ObjectCode);
			Assert.Single(NavDB.Find.AirportsByArea(new GeoRectangle(NavData.BoeingField, Distance.FromNauticalMiles(50)), 1, false, false));
		}

		[Fact]
		public void APlanSavedToTheListIsReadBackAndListedOnceWhenRenamed()
		{
			var list = FlightPlan.FlightPlanList.Load(false);
			list.FlightPlans.Add(new FlightPlan { Name = "LISTED" });
			list.Save();
			try
			{
				FlightPlan listed = FlightPlan.FlightPlanList.Load(false).FlightPlans.Single(p => p.Name == "LISTED");
				// Renamed and saved again, it is listed once, under its new name; so again after a second rename.
				listed.Name = "RENAMED";
				FlightPlan.FlightPlanList.SavePlan(listed);
				listed.Name = "RENAMED AGAIN";
				FlightPlan.FlightPlanList.SavePlan(listed);
				Assert.Equal(new[] { "RENAMED AGAIN" }, FlightPlan.FlightPlanList.Load(false).FlightPlans.Select(p => p.Name).ToArray());
			}
			finally
			{
				File.Delete(FlightPlan.FlightPlanList.OldSavePath);
			}
		}

		[Fact]
		public void MovingTheOldPlanListToPlanFilesLeavesTheActivePlan()
		{
			// The first load of the active plan moves a plan list left by an older version to one
			// file a plan (FlightPlan.LoadActive), then reads the active plan.
			AppState.ActiveFlightPlan.SaveActive();
			string active = File.ReadAllText(FlightPlan.ActiveSavePath);
			var list = FlightPlan.FlightPlanList.Load(false);
			list.FlightPlans.Add(new FlightPlan { Name = "OLDER" });
			list.Save();
			try
			{
				FlightPlan.FlightPlanList.MigrateFromOldFormat();
				Assert.Equal(active, File.ReadAllText(FlightPlan.ActiveSavePath));
			}
			finally
			{
				File.Delete(FlightPlan.FlightPlanList.OldSavePath);
			}
		}

		[Fact]
		public void CustomLocationIsFoundByTextAndNearby()
		{
			// Filed in the user's Default group as the location editor does, and saved.
			var controller = lorriRo.Data.CustomLocation.Controller.Instance;
			if (!controller.All.Any(l => l.Name == "HOME STRIP"))
				new lorriRo.Data.CustomLocation { Name = "HOME STRIP", Location = Coordinate.FromDegrees(47.5000, -122.3000) }.SetGroup("Default", true);
			Assert.Equal("HOME STRIP", controller.GetByText("home", null).Single().ObjectName);
			Assert.Empty(controller.GetByText("home", new GeoRectangle(NavData.Everett, Distance.FromNauticalMiles(5))));
			Assert.Single(controller.GetByLocation(NavData.BoeingField, Distance.FromNauticalMiles(5), 10, false));
			Assert.Empty(controller.GetByLocation(NavData.Everett, Distance.FromNauticalMiles(5), 10, false));
		}

		[Fact]
		public void AMapTapOffersTheShownGroupsLocationNearIt()
		{
			// Two saved locations by the tap: the nearer in a group not shown, the other in a shown one.
			var controller = lorriRo.Data.CustomLocation.Controller.Instance;
			controller.AddGroup("Unshown");
			controller.HideGroup("Unshown");
			controller.AddGroup("Shown");
			controller.ShowGroup("Shown");
			new lorriRo.Data.CustomLocation { Name = "UNSHOWN BAR", Location = Coordinate.FromDegrees(47.8001, -122.5000) }.SetGroup("Unshown", true);
			new lorriRo.Data.CustomLocation { Name = "SHOWN BAR", Location = Coordinate.FromDegrees(47.8003, -122.5000) }.SetGroup("Shown", true);
			// The map's info panel, as a tap opens it.
			AppServices.AppSettings.ShowInfoPanel(Coordinate.FromDegrees(47.8000, -122.5000), null, false, true, false);
			try {
				Assert.Equal("SHOWN BAR", AirportMapLayer.ActiveInstance.Callback.NearestCustomLocation.Item.Name);
			} finally {
				AirportMapLayer.ActiveInstance.CloseWindow();
			}
		}

		[Fact]
		public void ObstructionsAroundAPlaceComeFromTheFinestTree()
		{
			// What the obstruction list shows around a point: the finest tree's items in the area.
			var found = new List<Obstruction>();
			var tree = new Obstruction.Database(NavData.Open()).HiRezData;
			tree.Search(new GeoRectangle(NavData.PortlandTower, Distance.FromNauticalMiles(2)), ref found);
			Assert.Equal(new[] { "TOWER", "STACK" }, found.Select(o => o.Type.DisplayName).ToArray());
			Obstruction tower = found[0];
			Assert.Equal(new[] { 980, 1020, 1520 }, new[] { tower.AGL_Min.Feet, tower.AGL_Max.Feet, tower.MSL_Max.Feet });
			Assert.Equal(500, found[1].MSL_Max.Feet);   // accuracy unknown: 50 ft assumed
			Assert.True(tower.Lighting.IsLighted && !found[1].Lighting.IsLighted);
			found.Clear();
			tree.Search(new GeoRectangle(NavData.Seatac, Distance.FromNauticalMiles(2)), ref found);
			Assert.Empty(found);
		}

		[Fact]
		public void AirportInformationComesFromTheDetailsRecord()
		{
			Airport.Header sea = NavDB.Find.AirportByCode("KSEA");
			Airport.Details details = sea.MoreInfo;
			Assert.Equal(433, details.Elevation);
			Assert.Equal(2, details.Runways.Count);
			Assert.Equal("16L/34R", details.LongestRunway.RunwayIDPair);
			Assert.Equal(new[] { "119.90", "121.70" }, details.GetCommFrequencies().Select(f => f.Frequency).ToArray());
			Assert.True(sea.IsLighted && sea.HasHardSurface);
		}

		[Fact]
		public void DepartureOfAnAirportIsReadWithItsPaths()
		{
			ArincDB.AirportProcedures procs = ArincDB.Instance.GetProceduresForAirport(NavDB.Find.AirportByCode("KSEA"));
			ArincDB.Departure departure = procs.Departures.Single();
			Assert.Equal("SUMMA1", departure.ID);
			var path = departure.GetPath("ALKIA");
			Assert.Equal(new[] { "RW16L", "SUMMA", "ALKIA" }, path.Select(e => e.FixID.Value).ToArray());
			Assert.True(path.First().IsRunway);
		}

		[Fact]
		public void AirwayLoadsIntoTheRoute()
		{
			// KSEA to KPAE; the airway goes in between, as the route panel inserts it.
			var plan = new FlightPlan();
			plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, NavDB.Find.AirportsByText("KSEA", false).Single()));
			plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, NavDB.Find.AirportsByText("KPAE", false).Single()));
			ArincDB.AirwayDef.Header header = ArincDB.Airway.DataFile.FindTextMatches("V23", true).Single();
			int index = 1;
			var airway = new ArincDB.Airway(plan, header);
			airway.LoadToFlightPlan(ref index);
			Assert.Equal(new[] { "KSEA", "SEA", "PAE", "KPAE" }, plan.Route.Where(w => !w.IsPseudoWaypoint).Select(w => w.ObjectShortName).ToArray());
			// Loaded as stored, it is no custom path (the route panel and the plan's save ask this).
			Assert.False(airway.IsCustomPath());
			Assert.Empty(ArincDB.Airway.DataFile.FindTextMatches("V4", true));
			// The airways near a place are found by their stored bounds and path.
			Assert.Equal("V23", NavDB.Find.AirwayHeadersByLocation(NavData.BoeingField, 10, null).Single().ID.Value);
			Assert.Empty(NavDB.Find.AirwayHeadersByLocation(Coordinate.FromDegrees(46.0, -120.0), 10, null));
		}

		[Fact]
		public void RemovingAWaypointKeepsTheSelectedOneOrClearsItWhenItIsTheOneRemoved()
		{
			var plan = new FlightPlan();
			plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, NavDB.Find.AirportsByText("KSEA", false).Single()));
			plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, NavDB.Find.FixesByText("ALKIA", false, null).Single()));
			plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, NavDB.Find.AirportsByText("KPAE", false).Single()));
			Waypoint paine = plan.Route.LastWaypoint;
			plan.Route.SelectedWaypoint = paine;

			plan.Route.RemoveAt(1);
			Assert.Same(paine, plan.Route.SelectedWaypoint);
			plan.Route.RemoveAt(1);
			Assert.Null(plan.Route.SelectedWaypoint);
		}

		[Fact]
		public void AFiledPlanGoesFromItsTakeoffToItsLandingAirportByTheFixesBetween()
		{
			// The filing form takes its airports and route from the plan (FiledPlan.ApplyFlightPlan).
			string[] Filed(params NavDB.GeoSearchable[] points)
			{
				var plan = new FlightPlan();
				foreach (NavDB.GeoSearchable point in points)
					plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, point));
				var filed = new FlightPlan.FiledPlan();
				filed.ApplyFlightPlan(plan);
				return new[] { filed.DeparturePoint, filed.Destination, filed.Route };
			}
			var sea = NavDB.Find.AirportsByText("KSEA", false).Single();
			var pae = NavDB.Find.AirportsByText("KPAE", false).Single();
			Assert.Equal(new[] { "KSEA", "KPAE", "" }, Filed(sea, pae));
			Assert.Equal(new[] { "KSEA", "KPAE", "ALKIA" }, Filed(sea, NavDB.Find.FixesByText("ALKIA", false, null).Single(), pae));
		}

		[Fact]
		public void DepartureLoadsIntoTheRouteAfterItsAirport()
		{
			var plan = new FlightPlan();
			plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, NavDB.Find.AirportsByText("KSEA", false).Single()));
			plan.Route.Add(FlightPlan.SelectedObjectToWaypoint(plan.Route, NavDB.Find.AirportsByText("KPAE", false).Single()));
			ArincDB.Departure departure = ArincDB.Instance.GetProceduresForAirport(NavDB.Find.AirportByCode("KSEA")).Departures.Single();
			// Its plate, as a route's saved plates list gives it (code, state, type, name).
			departure.Plate = Charts.FileSet.FromSerializedString(null, "KSEA\tWA\t" + (byte)Charts.Type.Departure + "\tSUMMA ONE");
			var loaded = departure.GetPath("ALKIA").LoadToFlightPlan(plan);
			Assert.NotNull(loaded);
			var named = new[] { "KSEA", "SUMMA", "ALKIA", "KPAE" };
			Assert.Equal(named, plan.Route.Select(w => w.ObjectShortName).Where(named.Contains).ToArray());
			// Loaded as published, it is no custom path: the route panel and the plan's save ask this,
			// and an unchanged departure is saved by its name.
			Assert.False(loaded.IsCustomPath());

			// A departure flown by vectors: its runway leg only, no named fix to expect.
			var vectors = new ArincDB.Departure(departure.Procedures) { ID = "VECTR1", PlateName = "VECTOR ONE", AirportId = new String5("KSEA") };
			vectors.CommonPath.Waypoints.Add(departure.CommonPath.Waypoints.First(e => e.IsRunway));
			vectors.Plate = Charts.FileSet.FromSerializedString(null, "KSEA\tWA\t" + (byte)Charts.Type.Departure + "\tVECTOR ONE");
			loaded = vectors.GetPath("").LoadToFlightPlan(plan);
			Assert.False(loaded.IsCustomPath());
		}

		[Fact]
		public void PlatesOfAnAirportComeFromTheRegionIndex()
		{
			CondoFile index = Charts.AirportCharts.GetCachedStateCondo("US", Constants.PlatesDir, "", false);
			Assert.Equal(new[] { "KSEA_SUMMA1.png", "KSEA_ILS16L.png" }, index.GetFileList("KSEA").ToArray());
			Charts.AirportCharts charts = Charts.AirportCharts.Create("KSEA", "WA");
			Assert.False(charts.ArePlatesMissing);
		}
	}
}
