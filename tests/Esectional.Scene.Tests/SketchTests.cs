using System.IO;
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
	}
}
