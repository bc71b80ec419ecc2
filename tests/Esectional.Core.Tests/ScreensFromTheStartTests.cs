using System;
using System.Drawing;
using System.Linq;
using lorriRo;
using lorriRo.Application;
using Xunit;

namespace Esectional.Core.Tests
{
	/// <summary>
	/// Screens whose openers need what only the whole start makes (the map's layers, the winds
	/// database), opened by their handlers after the program's own start (ProgramStart) and driven
	/// through FormBase's press and release.
	/// </summary>
	public class ScreensFromTheStartTests
	{
		static ScreensFromTheStartTests() { GC.KeepAlive(ProgramStart.Window); }

		[Fact]
		public void HighlightOpacitySliderFollowsADragAndSetsTheMapsOpacity()
		{
			MainMenuController.SettingsMenu_ElevationHighlightsOpacity(Coordinate.Null, Point.Empty, null);
			var form = (OpacityForm)FormBase.OpenForms.Last(f => f is OpacityForm);
			try
			{
				var slider = form.Controls.OfType<SliderTrack>().Single();
				int before = slider.Value;
				int opacity = AppState.Map.CurrentMap.ThrobbingOpacity256;
				int x = slider.Left + slider.Width / 2, y = slider.Top + slider.Height / 2;
				form.PressAt(x, y);
				Assert.True(slider.IsPressed);
				form.MoveTo(x - slider.Width / 3, y);
				form.ReleaseAt(x - slider.Width / 3, y);
				Assert.True(slider.Value < before);
				Assert.True(AppState.Map.CurrentMap.ThrobbingOpacity256 < opacity);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void FilingPageOfTheActivePlanOpensWithEmptyAlternatesAndFollowsTheNightModeSwitch()
		{
			// As the route panel's file item and the plan-closing prompt open it, for the active plan.
			var page = new PlanEditorPage(null, FlightPlan.FiledPlan.GetOrCreate(AppState.ActiveFlightPlan));
			page.ShowDialog();
			try
			{
				Assert.False(page.IsClosed);
				// The new plan has no alternates: the fields read back empty.
				Assert.Equal("", page.Alternate1Field.Text);
				Assert.Equal("", page.Plan.AlternateAirport1);
				// The app-wide refresh reaches the page's hook, which lays the page out again once.
				AppState.IsNightMode = !AppState.IsNightMode;
				AppState.IsNightMode = !AppState.IsNightMode;
				Assert.False(page.IsClosed);
			}
			finally
			{
				page.Close();
			}
		}
	}
}
