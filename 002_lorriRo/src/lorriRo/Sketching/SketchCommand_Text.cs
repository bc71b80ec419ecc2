/*
 * Holds a text string as a sketch command that draws nothing and writes no payload.
 * ShouldBeSerialized is true, so a cluster writes its type byte, but ReadCommand has no Text case,
 * so the entry reads back as null and is dropped.
 */
using System.Drawing.Imaging;
namespace lorriRo.Sketching
{
    public class SketchCommand_Text : ISketchCommand
    {
        public SketchCommandType CommandType => SketchCommandType.Text;

        public bool IsErased
        {
            get => false;
            set { }
        }

        public bool IsHighlighter => false;

        public string Text;

        public bool UsesGraphics => true;
        public bool ShouldBeSerialized => !IsErased;

        public SketchCommand_Text() { }

        void ISketchCommand.Render(SketchLayer layer, Map map, BitmapData imageData, uint[] highlighterMask)
        {
        }

        void ISketchCommand.Serialize(System.IO.BinaryWriter writer) { }

        public void OnUndo() { }
        public void OnRedo() { }

        public GeoRectangle? GetBounds() => null;
    }
}
