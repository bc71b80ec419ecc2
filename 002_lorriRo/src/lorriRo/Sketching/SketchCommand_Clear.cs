/*
 * Records a clear of the sketch by keeping a copy of the clusters that were removed and a template
 * count for undo and redo handling elsewhere. It never draws or serializes itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace lorriRo.Sketching
{
    public class SketchCommand_Clear : ISketchCommand
    {
        public SketchCommandType CommandType => SketchCommandType.Clear;

        public bool IsErased
        {
            get => false;
            set { }
        }

        public bool IsHighlighter => false;
        public List<SketchCommandCluster> CommandsCleared;
        public int TemplateCount;

        public bool UsesGraphics => false;
        public bool ShouldBeSerialized => false;

        public SketchCommand_Clear(List<SketchCommandCluster> clusters, int templateCount)
        {
            TemplateCount = templateCount;
            // Copies the list so later changes to the caller's list do not alter what this command
            // recorded.
            CommandsCleared = new List<SketchCommandCluster>(clusters);
        }

        void ISketchCommand.Render(SketchLayer layer, Map map, BitmapData imageData, uint[] highlighterMask)
        {
            throw new NotSupportedException();
        }

        void ISketchCommand.Serialize(System.IO.BinaryWriter writer)
        {
            // Cluster serialization never reaches this, because ShouldBeSerialized is false.
            throw new NotSupportedException();
        }

        public void OnUndo() { }
        public void OnRedo() { }

        public GeoRectangle? GetBounds() => null;
    }
}
