using System;
using System.Drawing;
using System.Linq;
using lorriRo;
using Xunit;

// Screens that only a map button or a route menu item of the program opens, opened from
// there on the state the program's own start built (tests/Shared/ProgramStart.cs).
public class OpenerTests
{
	static void Click(FormBase form, ControlBase c)
	{
		form.PressAt(c.Left + c.Width / 2, c.Top + c.Height / 2);
		form.ReleaseAt(c.Left + c.Width / 2, c.Top + c.Height / 2);
	}

	static PushButton Button(FormBase form, int key)
	{
		return form.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(key));
	}

	// Each test begins on the program, started (before a test's screens load their fonts). The start
	// queues its expiry check for its first tick; the tests run no tick (past 2020-10-31 the check
	// ends the program), so they begin behind the check.
	public OpenerTests()
	{
		GC.KeepAlive(ProgramStart.Window);
	}

	// A tap on a button of the map's bar, found by the image name the map manager gave it.
	static void Tap(string name)
	{
		AppState.Map.MapControls.First(c => c.Name == name).OnClick("test", null, 1, 1);
	}

	// Two points put in the active route by the map's "append geo-point" menu item.
	static WaypointList RouteOfTwoPoints()
	{
		FlightPlan.Menu_AppendWaypointGeoPoint(Coordinate.Null, Point.Empty, Coordinate.FromDegrees(40.0, -105.0));
		FlightPlan.Menu_AppendWaypointGeoPoint(Coordinate.Null, Point.Empty, Coordinate.FromDegrees(40.5, -104.0));
		return AppState.ActiveFlightPlan.Route;
	}

	[Fact]
	public void NavButtonOpensTheRoutePanelWhichReversesAndClearsTheRouteAndOffersTheSavedPlans()
	{
		WaypointList route = RouteOfTwoPoints();
		Coordinate first = route.FirstWaypoint.Location;
		Tap("btnNav");
		RoutePanel panel = RoutePanel.Instance;
		Assert.NotNull(panel);
		Assert.False(panel.IsClosed);

		// The button beside the plan's name reverses the route.
		Click(panel, Button(panel, 135612));
		Assert.Equal(first, route.LastWaypoint.Location);

		// The file button's menu, over the panel, takes presses: its save item asks for the name.
		Click(panel, Button(panel, 135583));
		var menu = (DetailForm)FormBase.OpenForms.Last();
		Click(menu, menu.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(138532)));
		var prompt = (InputPromptDialog)FormBase.OpenForms.Last();
		Assert.Same(prompt, FormBase.ModalForm);
		Click(prompt, Button(prompt, 56644));
		Assert.True(prompt.IsClosed);

		// The clear button empties the route.
		Click(panel, Button(panel, 9195));
		Assert.Equal(0, AppState.ActiveFlightPlan.Route.Count);

		// With no route, the file button goes straight to the saved plans (FlightPlanPicker):
		// there are none, so the picker doesn't open (its notice waits for the next tick).
		Click(panel, Button(panel, 135583));
		Assert.DoesNotContain(FormBase.OpenForms, f => f is FlightPlanPicker);
		Assert.Same(panel, FormBase.ModalForm);

		Click(panel, Button(panel, 59037));
		Assert.True(panel.IsClosed);
	}

	[Fact]
	public void AlertBellOpensTheAlertListAndClosesIt()
	{
		Tap("btnControlPanelOff");
		AlertForm list = AlertForm.Instance;
		Assert.NotNull(list);
		Assert.True(AppServices.AppSettings.IsAlertListOpen);
		Tap("btnControlPanelOff");
		Assert.False(list.Visible);
		Assert.False(AppServices.AppSettings.IsAlertListOpen);
	}

	[Fact]
	public void RouteLineAltitudeItemOpensTheAltitudePanelWhoseUpButtonRaisesTheWaypoint()
	{
		WaypointList route = RouteOfTwoPoints();
		Waypoint last = route.LastWaypoint;
		// The altitude item of the route line's menu, on the route's last point.
		FlightPlan.Options_SetAltitudes(last.Location, Point.Empty, last);
		RouteForm form = RouteForm.Instance;
		Assert.NotNull(form);
		Assert.True(form.openedFromMap);
		// The panel shows on the next tick; that tick's work is done here (the
		// tests run no tick, see the constructor).
		form.Show();
		Assert.Same(route.SelectedWaypoint, form.CurrentWaypoint);

		int before = route.GetActualWaypointAltitude(form.CurrentWaypoint).Feet;
		Click(form, Button(form, 158465));
		Assert.True(route.GetActualWaypointAltitude(form.CurrentWaypoint).Feet > before);

		form.Close();
		Assert.Null(RouteForm.Instance);
	}
}
