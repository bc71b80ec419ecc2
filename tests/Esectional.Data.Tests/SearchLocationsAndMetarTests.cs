using System.Linq;
using lorriRo;
using Xunit;

namespace Esectional.Data.Tests
{
	/// <summary>
	/// The search screen's text search, the user's location groups across a start, and a METAR
	/// report's decoding, on the shipped data set.
	/// </summary>
	public class SearchLocationsAndMetarTests
	{
		public SearchLocationsAndMetarTests() { NavData.Open(); }

		[Fact]
		public void TextSearchOfTheSearchScreenFindsAirportsAndFixes()
		{
			// The search screen's call for typed text (SearchForm.RunSearch), near Seattle. (The
			// screen itself loads its scroll bar images, which the data tests don't ship.)
			var results = new NavDB.GeoSearchable.ResultsList();
			NavDB.Find.FilteredSearchByText("KSEA", false, NavData.Seatac, Coordinate.Null, results, true);
			Assert.Contains(results, r => r.ObjectCode == "KSEA");
			// So it is with "all kinds" picked in the screen's filter menu.
			var filter = NavDB.Find.Filter.ResultsType;
			NavDB.Find.Filter.ResultsType = NavDB.Find.ResultsType.AllTypes;
			try {
				results.Clear();
				NavDB.Find.FilteredSearchByText("KPAE", false, NavData.Seatac, Coordinate.Null, results, true);
				Assert.Contains(results, r => r.ObjectCode == "KPAE");
				// A fix by its name (the screen's fixes are a full-text search).
				results.Clear();
				NavDB.Find.FilteredSearchByText("ALKIA", false, NavData.Seatac, Coordinate.Null, results, true);
				Assert.Contains(results, r => r.ObjectCode == "ALKIA");
			} finally {
				NavDB.Find.Filter.ResultsType = filter;
			}
		}

		[Fact]
		public void SavedLocationGroupComesBackAtTheNextStart()
		{
			var controller = lorriRo.Data.CustomLocation.Controller.Instance;
			if (!controller.DoesGroupExist("Fishing"))
				controller.AddGroup("Fishing");
			new lorriRo.Data.CustomLocation { Name = "RIVER BAR", Location = Coordinate.FromDegrees(47.7000, -122.2000) }.SetGroup("Fishing", true);

			// The next start reads the groups back from the folder.
			controller.Initialize();
			Assert.Contains(controller.AllGroups, g => g.Name == "Default");
			Assert.Equal("RIVER BAR", controller.GetGroupByName("Fishing").Locations.Single().Name);
		}

		[Fact]
		public void MetarWithWindsAndVisibilityIsDecoded()
		{
			// Reports as the weather controller takes them in (MetarUpdate: Parse, then
			// ParseDetails) and as the airport's weather shows them.
			Weather.Metar seatac = Decoded(" KSEA 121756Z 28012G20KT 1/2SM FEW015 18/M02 A3002");
			Assert.Equal(280, seatac.Winds.Winddir.Degrees360);
			Assert.Equal(12, seatac.ToStub().WindSpeed);
			Assert.Equal(20, seatac.ToStub().GustSpeed);
			Assert.Equal(0.5, seatac.Visibility.Visibility);
			Assert.Equal(Weather.Metar.DistanceUnit.Miles, seatac.Visibility.VisibilityUnits);
			// Whole miles and a fraction: 1 1/4 miles is IFR.
			Weather.Metar seatacLater = Decoded(" KSEA 121856Z 28012KT 1 1/4SM BR FEW015 18/M02 A3002");
			Assert.Equal(1.25, seatacLater.Visibility.Visibility);
			Assert.Equal(Weather.FRType.IFR, seatacLater.Visibility.FR);

			// Winds in metres per second are turned into knots; visibility in metres into miles.
			Weather.Metar paine = Decoded(" KPAE 121756Z VRB05MPS 9999 FEW015 18/M02 A3002");
			Assert.True(paine.Winds.Winddir.IsNull);
			Assert.Equal(10, paine.Winds.WindSpeed);
			Assert.Equal(6, paine.Visibility.Visibility);

			// A varying wind's two directions.
			Weather.Metar boeing = Decoded(" KBFI 121756Z 27010KT 250V310 10SM FEW015 18/M02 A3002");
			Assert.Equal(new[] { 250, 310 }, new[] { boeing.Winds.VarWindDir1.Degrees360, boeing.Winds.VarWindDir2.Degrees360 });
		}

		static Weather.Metar Decoded(string report)
		{
			// The report prefix the code looks for, then the station's text.
			var metar = new Weather.Metar();
			Assert.True(metar.Parse(StringTable.Lookup(9370) + report));
			metar.ParseDetails();
			return metar;
		}
	}
}
