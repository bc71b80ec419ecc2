using System.Drawing;
using System.Reflection;
using System.Threading;
using lorriRo;
using lorriRo.Application;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class MapViewTests
	{
		static MapViewTests() { StartOrder.Ensure(); }

		// The map's animated move to a far place at a quarter of its scale (as its fit-to-area
		// views start it); each frame is the update the map's next render runs. The scale goes
		// toward the target, never away from it.
		[Fact]
		public void AnimatedMoveToAFarPlaceOnlyScalesTowardTheTarget()
		{
			OnTheMapsView(map => {
				map.SetScale(20000000);
				int start = map.Scale;
				var far = Coordinate.FromDegrees(map.CenterLocation.Latitude.Degrees + 3, map.CenterLocation.Longitude.Degrees + 3);
				map.ZPAnimator.Start(far, start / 4, true, true, 1f);
				for (int frame = 0; frame < 100 && map.ZPAnimator.IsAnimating; frame++) {
					Thread.Sleep(40);
					map.ZPAnimator.Update();
					Assert.InRange(map.Scale, 1, start);
				}
				Assert.False(map.ZPAnimator.IsAnimating);
				Assert.Equal(start / 4, map.Scale);
			});
		}

		// A press held on the map: the hold's 40 ms ticks (its timer's, run here as the tests have no
		// message loop), each followed by the map's screen update, which draws the hold's dots, until
		// the hold is complete; its release is then the long-press menu.
		[Fact]
		public void AHeldPressDrawsItsDotsAndItsReleaseOpensTheLongPressMenu()
		{
			OnTheMapsView(map => InTheChartView(map, () => {
				// A press goes through while the render that a new scale asks for is held off.
				map.SetScale(map.Scale * 2);
				AviationMap.TapHoldAnimator hold = map._tapHoldAnimator;
				MethodInfo tick = typeof(AviationMap.TapHoldAnimator).GetMethod("OnAnimationTick", BindingFlags.NonPublic | BindingFlags.Instance);
				// Pressed mid-screen, clear of the instruments a panel may show along the edges.
				int pressX = Constants.Width / 2, pressY = Constants.Height / 2;
				Color under = map.ImageManager.MergedImage.GetPixel(pressX, pressY - 40);
				map.OnMouseDown("test", new lorriRo.Forms.iMouseEventArgs(pressX, pressY));
				Assert.True(hold.IsAnimating);
				for (int i = 0; i < 50 && !hold.IsCompleted; i++) {
					Thread.Sleep(40);
					tick.Invoke(hold, new object[] { null, System.EventArgs.Empty });
					Assert.True(hold.Draw());
				}
				Assert.True(hold.IsCompleted);
				// The first dot sits straight above the press.
				Assert.NotEqual(under, map.ImageManager.MergedImage.GetPixel(pressX, pressY - 40));
				int menus = 0;
				AviationMap.MapRightClickedEventHandler opened = (coord, marker, x, y, isTapHold) => menus++;
				map.MapRightClicked += opened;
				try {
					map.OnMouseUp("test", new lorriRo.Forms.iMouseEventArgs(pressX, pressY));
				} finally {
					map.MapRightClicked -= opened;
					FormBase.CloseOpenForms();
				}
				Assert.Equal(1, menus);
			}));
		}

		// The map at its farthest zoom switched to the view of plates without georef data (as a
		// chart is opened there): the zoom comes within that view's limit.
		[Fact]
		public void SwitchingToThePlatesViewBringsTheZoomWithinItsLimit()
		{
			OnTheMapsView(map => InTheChartView(map, () => {
				map.ZoomLevel = AviationMap.ScalesPerZoomLevel.Length - 1;
				MapModeController.SetMode(AviationMap.ModeType.NonGeorefPlates, Coordinate.Null, Point.Empty, false);
				Assert.Equal(AviationMap.ModeType.NonGeorefPlates, map.MapModeType);
				Assert.InRange(map.ZoomLevel, 0, AppState.StateStore.FindMaxZoomLevel(map.MapModeType));
			}));
		}

		// Runs a test's steps on the map, then stops any animation and puts its scale and centre back.
		static void OnTheMapsView(System.Action<AviationMap> steps)
		{
			AviationMap map = AppState.Map;
			int before = map.Scale;
			Coordinate center = map.CenterLocation;
			try {
				steps(map);
			} finally {
				map.ZPAnimator.Stop();
				map.SetScale(before);
				map.CenterLocation = center;
			}
		}

		// Runs steps with the map in its VFR chart view (a sketch pad leaves it in the plates view),
		// then puts its view back.
		static void InTheChartView(AviationMap map, System.Action steps)
		{
			AviationMap.ModeType before = map.MapModeType;
			MapModeController.SetMode(AviationMap.ModeType.VFR, Coordinate.Null, Point.Empty, false);
			try {
				steps();
			} finally {
				MapModeController.SetMode(before, Coordinate.Null, Point.Empty, false);
			}
		}

		// A fit to a small area where the map already looks, at the closest zoom the fit allows (a
		// waypoint just by the aircraft, as the route's readouts crop to it): the scale stays as it
		// is, and so does the size of the extent the map keeps of its view.
		[Fact]
		public void FitThatKeepsTheScaleKeepsTheMapsExtent()
		{
			OnTheMapsView(map => {
				map.SetScale(AviationMap.ScalesPerZoomLevel[5]);
				Coordinate focal;
				map.GetScreenFocalPoint(out focal);
				// The extent as the map's render takes it from its view.
				var view = new Map.RenderRequest { CenterLocation = map.CenterLocation, Scale = map.Scale, ZoomLevel = map.ZoomLevel };
				typeof(Map).GetMethod("ApplyRequest", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(map.CurrentMap, new object[] { view });
				GeoRectangle extent = map.CurrentMap.MapInfo.GeoPoly.GeoMbr;
				var area = GeoRectangle.FromCenterAndSize(focal, Coordinate.FromBaseUnits(extent.GetHeight().BaseUnits / 10, extent.GetWidth().BaseUnits / 10));
				Assert.Equal(map.Scale, map.FitAreaToScreen(area, 2, true, 5));
				Assert.Equal(extent.GetSize(), map.CurrentMap.MapInfo.GeoPoly.GeoMbr.GetSize());
			});
		}

		// A picture of the same place drawn first small, then at a larger size (as the airport
		// pictures are projected): the place stays at the middle of the new size.
		[Fact]
		public void ProjectingTheSameViewAtANewSizeUsesTheNewSize()
		{
			MapProjection projection = AppState.Map.Projection.Clone(true);
			var place = Coordinate.FromDegrees(47.45, -122.3);
			double pixelsPerMeter = projection.MapParameters.PixelsPerMeter;
			projection.PreCompute(17, place, 200, 150, pixelsPerMeter, 10000.0, Angle.Zero);
			projection.PreCompute(17, place, 800, 600, pixelsPerMeter, 10000.0, Angle.Zero);
			int x, y;
			projection.CoordToScreenXY(place, out x, out y);
			Assert.Equal(new[] { 400, 300 }, new[] { x, y });
		}
	}
}
