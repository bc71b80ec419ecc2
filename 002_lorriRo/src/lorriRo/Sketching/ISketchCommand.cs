using System.Drawing.Imaging;
using System.IO;

namespace lorriRo.Sketching
{
    /// <summary>
    /// One drawing command of a sketch. SketchCommandCluster writes CommandType as one byte and
    /// then Serialize's payload for every command whose ShouldBeSerialized is true.
    /// </summary>
    public interface ISketchCommand
    {
        SketchCommandType CommandType { get; }

        bool IsErased { get; set; }
        bool IsHighlighter { get; }
        bool UsesGraphics { get; }
        bool ShouldBeSerialized { get; }

        void Render(SketchLayer layer, Map map, BitmapData imageData, uint[] highlighterMask);
        void Serialize(BinaryWriter writer);

        void OnUndo();
        void OnRedo();

        GeoRectangle? GetBounds();
    }
}
