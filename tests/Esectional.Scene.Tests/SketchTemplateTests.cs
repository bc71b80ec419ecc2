using System.Collections.Generic;
using System.IO;
using System.Linq;
using lorriRo;
using lorriRo.Sketching;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class SketchTemplateTests
	{
		static SketchTemplateTests() { StartOrder.Ensure(); }

		[Fact]
		public void GridTemplateTileMakesASketchPadOfPenStrokes()
		{
			// The sketch list (the main menu's sketch item), then its grid tile: a new sketch pad
			// whose grid lines are pen strokes, saved under the template's name.
			SketchManagerForm.OpenSketchManager();
			SketchManagerForm list = SketchManagerForm.Instance;
			PushButton grid = list.ContentPanel.Controls.SelectMany(Descendants).OfType<PushButton>().First(b => (b.UserData as string) == StringTable.Lookup(229804));
			string path = SketchLayer.PadLayer.GetPathForName(StringTable.Lookup(229804));
			try {
				grid.PerformClick(1, 1);
				Sketch sketch = Sketch.Deserialize(path, StringTable.Lookup(229804), SketchMode.SketchPad, null);
				List<SketchCommand_Lines> strokes = sketch.CommandClusters.Single().Commands.OfType<SketchCommand_Lines>().ToList();
				// Ten lines each way (the spacing, a tenth of the span, rounds down), each from one
				// edge of the pad to the other.
				Assert.Equal(20, strokes.Count);
				Assert.All(strokes, s => Assert.Equal(2, s.PathCount));
			} finally {
				File.Delete(path);
				foreach (SketchManagerForm f in FormBase.OpenForms.OfType<SketchManagerForm>().ToList())
					f.Close();
			}
		}

		[Fact]
		public void NewPadNameTakesTheNumberAfterTheHighestOnFile()
		{
			// The grid pad and its copy #2 are on file: the name offered for the next one is #3.
			string name = StringTable.Lookup(229804);
			SketchLayer layer = SketchLayer.PadLayer;
			string[] onFile = { layer.GetPathForName(name), layer.GetPathForName(name + " #2") };
			try {
				foreach (string path in onFile)
					File.WriteAllText(path, "");
				Assert.Equal(name + " #3", layer.GetDefaultName(name, out string newPath, out bool isFirst));
			} finally {
				foreach (string path in onFile)
					File.Delete(path);
			}
		}

		static IEnumerable<ControlBase> Descendants(ControlBase c)
		{
			foreach (ControlBase child in c.Children ?? new List<ControlBase>())
			{
				yield return child;
				foreach (ControlBase d in Descendants(child))
					yield return d;
			}
		}
	}
}
