using System.Linq;
using lorriRo;
using Xunit;

namespace Esectional.Data.Tests
{
	/// <summary>
	/// The nearby results screen (AirportDisplay) as the map's nearest search opens it with results
	/// (NavDB.Find.ShowNearbySearchResults), on the shipped data set.
	/// </summary>
	public class NearbyResultsTests
	{
		public NearbyResultsTests() { NavData.Open(); }

		// The work the screen queues for the next tick as it shows (its search), run once without the
		// tick; work queued after that (redraws that queue themselves again) is left for the tick.
		static void RunQueued(System.Action handler)
		{
			var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			var queue = (System.Collections.IList)typeof(Platform).GetField("currentQueue", flags).GetValue(Platform.Instance);
			int mark = queue.Count;
			handler();
			var queued = new System.Collections.ArrayList();
			lock (typeof(Platform).GetField("syncRoot", flags).GetValue(Platform.Instance))
				while (queue.Count > mark)
				{
					queued.Add(queue[mark]);
					queue.RemoveAt(mark);
				}
			foreach (object next in queued)
				((System.Action)next.GetType().GetField("Method").GetValue(next))();
		}

		// An airport result with the type the screen takes for an airport's (the type's text is hidden).
		class AirportResult : Airport.SearchResult
		{
			public AirportResult(Airport.Header airport) : base(airport, new DistanceBearing(NavData.Seatac, airport.Location)) { }
			public override string ObjectType { get { return StringTable.Lookup(6220); } }
		}

		[Fact]
		public void ATappedResultBecomesTheActiveOne()
		{
			var results = new NavDB.GeoSearchable.ResultsList();
			results.Add(new AirportResult(NavDB.Find.AirportByCode("KPAE")));
			var display = AppServices.AppSettings.CreateNearbySearchForm(AppState.MainForm, NavData.Seatac, null, false, results);
			try {
				RunQueued(display.Show);
				var marker = display.ContentPanel.Controls.OfType<AirportDisplay.AirportMarker>().Single();
				marker.PerformClick(1, 1);
				Assert.True(marker.IsActive);
			} finally {
				display.Close();
			}
		}

		[Fact]
		public void MoreResultsAddsOnlyTheResultsTheFirstPageLeftOut()
		{
			// With only airports that have plates wanted, KPAE (no plates) is left off the first page; 25
			// fixes follow it, 20 of which the first page shows.
			var results = new NavDB.GeoSearchable.ResultsList();
			results.Add(new AirportResult(NavDB.Find.AirportByCode("KPAE")));
			for (int i = 0; i < 25; i++)
				results.Add(new NavDB.FixInfo.SearchResult(new NavDB.FixInfo { FixName = new String5("FX" + i), Location = Coordinate.FromDegrees(47.5 + i * 0.01, -122.3) },
					new DistanceBearing(NavData.Seatac, Coordinate.FromDegrees(47.5 + i * 0.01, -122.3))));
			var type = NavDB.Find.Filter.ResultsType;
			bool plates = NavDB.Find.Filter.FilterAirportsByHasPlates;
			NavDB.Find.Filter.ResultsType = NavDB.Find.ResultsType.FilteredAirports;
			NavDB.Find.Filter.FilterAirportsByHasPlates = true;
			var display = AppServices.AppSettings.CreateNearbySearchForm(AppState.MainForm, NavData.Seatac, null, false, results);
			try {
				RunQueued(display.Show);
				var more = display.ContentPanel.Controls.OfType<PushButton>().Single(b => b.Text == StringTable.Lookup(159577));
				more.PerformClick(1, 1);
				var shown = display.ContentPanel.Controls.OfType<AirportDisplay.AirportMarker>().Select(m => m.Target).ToList();
				Assert.Equal(results.Skip(1), shown);
			} finally {
				display.Close();
				NavDB.Find.Filter.ResultsType = type;
				NavDB.Find.Filter.FilterAirportsByHasPlates = plates;
			}
		}
	}
}
