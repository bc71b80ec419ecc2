/*
 * Records which commands an erase gesture hid, and flips their IsErased flag back and forth on
 * undo and redo. It draws nothing and is never written out, since ShouldBeSerialized is false.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace lorriRo.Sketching
{
    public class SketchCommand_Erase : ISketchCommand
    {
        public SketchCommandType CommandType => SketchCommandType.Erase;

        void ISketchCommand.Serialize(System.IO.BinaryWriter writer)
        {
            // ShouldBeSerialized returning false keeps cluster serialization from calling this.
            throw new Exception("Why does the erase command need to serialize itself?");
        }

        public bool IsErased
        {
            get => true;
            set { }
        }

        public bool IsHighlighter => false;

        public List<ISketchCommand> ErasedCommands = new List<ISketchCommand>();
        public bool UsesGraphics => false;
        public bool ShouldBeSerialized => false;

        public void AddEraseCommand(ISketchCommand eraseCmd)
        {
            ErasedCommands.Add(eraseCmd);
        }

        public void OnUndo()
        {
            // Setting IsErased has an effect only on commands with a working setter; the Image,
            // Rectangle, Text and Clear commands here ignore it.
            foreach (var cmd in ErasedCommands)
                cmd.IsErased = false;
        }

        public void OnRedo()
        {
            foreach (var cmd in ErasedCommands)
                cmd.IsErased = true;
        }

        public void OnCommandCompleted() { }

        public void Render(SketchLayer layer, Map map, BitmapData imageData, uint[] highlighterMask)
        {
        }

        public GeoRectangle? GetBounds() => null;
    }
}
