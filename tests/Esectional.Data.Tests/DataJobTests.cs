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
		public void AirwayIsReadWithItsWaypoints()
		{
			var file = ArincDB.Airway.DataFile;
			ArincDB.AirwayDef.Header header = file.FindTextMatches("V23", true).Single();
			ArincDB.AirwayDef airway = file.DeserializeItem(header);
			Assert.Equal(new[] { "SEA", "PAE" }, airway.WaypointDefs.Select(w => w.ID.Value).ToArray());
			Assert.Empty(file.FindTextMatches("V4", true));
		}
	}
}
