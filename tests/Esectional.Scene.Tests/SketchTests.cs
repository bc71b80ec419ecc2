using System.Drawing;
using System.IO;
using System.Linq;
using lorriRo;
using lorriRo.Sketching;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class SketchTests
	{
		static SketchTests() { StartOrder.Ensure(); }

		// A two-point pen stroke in the form a sketch file holds it.
		static SketchCommand_Lines Stroke(double lat)
		{
			var bytes = new MemoryStream();
			var writer = new BinaryWriter(bytes);
			writer.Write((byte)4);   // pen width
			writer.Write((byte)1);   // colour index
			writer.Write((byte)255); // opacity
			writer.Write((byte)2);   // points
			Coordinate.FromDegrees(lat, -100.0).SerializeBaseUnits(writer);
			Coordinate.FromDegrees(lat, -99.5).SerializeBaseUnits(writer);
			bytes.Position = 0;
			return SketchCommand_Lines.Deserialize(new BinaryReader(bytes));
		}

		[Fact]
		public void UndoRedoSaveAndOpen()
		{
			var center = Coordinate.FromDegrees(40, -100);
			var sketch = new Sketch("scene-test", SketchMode.SketchPad);
			sketch.AddCommand(500000, center, Stroke(40.0));
			sketch.AddCommand(500000, center, Stroke(40.1));

			var undone = sketch.UndoLastCommand();
			Assert.Single(sketch.CommandClusters[0].Commands);
			Assert.Equal(500000, undone.MapScale);

			// Redo puts the command back with its scale and centre.
			sketch.AddCommand(undone.MapScale, undone.CenterLocation, undone.Command);

			var path = Path.Combine(Path.GetTempPath(), "scene-test.isketchpad");
			sketch.Serialize(path);
			var opened = Sketch.Deserialize(path, "scene-test", SketchMode.SketchPad, null);

			Assert.Single(opened.CommandClusters);
			Assert.Equal(2, opened.CommandClusters[0].Commands.Count);
			Assert.False(opened.GetBounds().IsNull);
		}

		[Fact]
		public void TwoDragsOnASketchPadAreTwoStrokesAndUndoTakesAWholeOne()
		{
			StartOrder.Services();
			// The sketch list's blank pad tile starts sketching on a new pad.
			SketchManagerForm.OpenSketchManager();
			var tiles = SketchManagerForm.Instance.ContentPanel.Controls.SelectMany(c => c.Children ?? new System.Collections.Generic.List<ControlBase>());
			tiles.OfType<PushButton>().First(b => (b.UserData as string) == StringTable.Lookup(229792)).PerformClick(1, 1);
			Sketch sketch = SketchModeManager.Instance.CurrentSketch;
			try {
				// Each drag is what the map's window hands the map, begun at once (the map, not
				// rendering on a fresh device, takes presses only while a render is held off); the
				// second begins well after the first's release (a quick second touch would go on
				// with the first stroke).
				Drag(100);
				System.Threading.Thread.Sleep(100);
				Drag(200);
				var strokes = Strokes(sketch).ToList();
				Assert.Equal(2, strokes.Count);
				SketchModeManager.Instance.UndoLastCommand();
				Assert.Same(strokes[0], Strokes(sketch).Single());
				Assert.True(strokes[0].PathCount >= 2);
			} finally {
				SketchModeManager.Instance.EndSketchMode();
			}
		}

		[Fact]
		public void RedoInAnotherSketchDoesNotBringBackTheFirstSketchsStroke()
		{
			StartOrder.Services();
			// A stroke on one pad, undone; sketching left, another pad opened (as the sketch list
			// opens one by name), then redo.
			SketchModeManager manager = SketchModeManager.Instance;
			manager.StartSketchMode(SketchMode.SketchPad, "scene-redo-a");
			try {
				Drag(100);
				manager.UndoLastCommand();
				manager.EndSketchMode();
				manager.StartSketchMode(SketchMode.SketchPad, "scene-redo-b");
				manager.RedoNextCommand();
				Assert.Empty(Strokes(manager.CurrentSketch));
			} finally {
				manager.EndSketchMode();
				File.Delete(SketchLayer.PadLayer.GetPathForName("scene-redo-a"));
				File.Delete(SketchLayer.PadLayer.GetPathForName("scene-redo-b"));
			}
		}

		static System.Collections.Generic.IEnumerable<SketchCommand_Lines> Strokes(Sketch sketch)
		{
			return sketch.CommandClusters.SelectMany(c => c.Commands).OfType<SketchCommand_Lines>();
		}

		// A press, a move every 20 pixels to the right (and down), then the release.
		static void Drag(int y)
		{
			AviationMap map = AviationMap.Instance;
			map.OnMouseDown("test", new lorriRo.Forms.iMouseEventArgs(100, y));
			for (int x = 120; x <= 300; x += 20)
				map.OnMouseMove(new lorriRo.Forms.iMouseEventArgs(x, y + x / 4));
			map.OnMouseUp("test", new lorriRo.Forms.iMouseEventArgs(300, y + 75));
		}

		[Fact]
		public void EraseIsUndoneAndErasedStrokesAreNotSaved()
		{
			var center = Coordinate.FromDegrees(40, -100);
			var sketch = new Sketch("scene-erase", SketchMode.SketchPad);
			var stroke = Stroke(40.0);
			sketch.AddCommand(500000, center, stroke);

			var erase = new SketchCommand_Erase();
			stroke.IsErased = true;
			erase.AddEraseCommand(stroke);
			sketch.AddCommand(500000, center, erase);
			Assert.False(sketch.CommandClusters[0].HasCommandsToBeSerialized());

			sketch.UndoLastCommand();
			Assert.False(stroke.IsErased);
			Assert.True(sketch.CommandClusters[0].HasCommandsToBeSerialized());
		}

		[Fact]
		public void StrokeDrawsOnTheMapThroughTheRenderPass()
		{
			StartOrder.Services();
			// As SketchManagerForm draws a thumbnail: a 120-pixel map without transparent layers,
			// the pad layer as the icon renderer, one render of the map.
			var map = new Map(120, 120, null, false);
			var sketch = new Sketch("scene-draw", SketchMode.SketchPad);
			sketch.AddCommand(4000000, Coordinate.FromDegrees(40, -100), Stroke(40.0));
			var layer = new SketchLayer(Map.VectorLayer.Type.SketchPad) { IsIconRenderer = true, Enabled = true, CurrentSketch = sketch };
			var request = new Map.RenderRequest { CenterLocation = Coordinate.FromDegrees(40, -99.75), Scale = 4000000 };
			request.VectorLayers = new Map.VectorLayer[] { layer };
			var paper = new iColor(Color.FromArgb(242, 239, 233), Color.FromArgb(10, 10, 10));
			request.Palette = new Map.Palette(paper, paper, iColors.Map.AirportText, iColors.Map.AirportTextOutline, (iColor)Color.White, (iColor)Color.DarkBlue);
			Bitmap image = map.Render(request).Image;

			// The stroke runs west to east along 40N, in the pen's blue, over the paper.
			int x1, y1, x2, y2;
			map.Projection.CoordToScreenXY(Coordinate.FromDegrees(40.0, -100.0), out x1, out y1);
			map.Projection.CoordToScreenXY(Coordinate.FromDegrees(40.0, -99.5), out x2, out y2);
			Assert.Equal(y1, y2);
			Assert.InRange(x2 - x1, 30, 60);
			Color on = image.GetPixel((x1 + x2) / 2, y1), off = image.GetPixel((x1 + x2) / 2, y1 + 20);
			Assert.True(on.B > on.R + 64, on.ToString());
			Assert.Equal(Color.FromArgb(242, 239, 233).ToArgb(), off.ToArgb());
		}
	}
}
