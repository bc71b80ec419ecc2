/*
 * Groups sketch commands with the map scale and centre they were drawn at, and writes or reads
 * them as one self-contained binary block. Serialize writes a command count, the scale, the
 * centre, and then a type byte and payload for each command whose ShouldBeSerialized is true.
 * Deserialize reads the same order back and picks each command's reader through ReadCommand.
 * FindBounds merges the bounds of all commands, and SetScaledPenWidths rescales line commands in
 * place so they can be drawn at another zoom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace lorriRo.Sketching
{
    /// <summary>
    /// A grouping of sketch commands that share a consistent MapScale and CenterLocation.
    /// This means each cluster can be written to disk on its own, and loaded back in and rendered 
    /// correctly, regardless of the current map settings.
    /// </summary>
    public class SketchCommandCluster
    {
        public int MapScale;
        public Coordinate CenterLocation;
        public List<ISketchCommand> Commands;
        public GeoRectangle? Bounds;
        /// <summary>
        /// Base widths in pixels, smaller in the compact layout; SetScaledPenWidths uses them as
        /// the cap and, divided by the scale, as the cutoff.
        /// </summary>
        readonly byte initialPenWidth = Constants.IsCompactLayout ? (byte)6 : (byte)7;
        readonly byte initialMarkerWidth = Constants.IsCompactLayout ? (byte)70 : (byte)100;

        public bool SimplifyToBounds;

        /// <summary>
        /// Only Deserialize calls this directly, to presize the list to the stored command count.
        /// </summary>
        private SketchCommandCluster(int capacity)
        {
            Commands = new List<ISketchCommand>(capacity);
        }

        public SketchCommandCluster(int mapScale, Coordinate centerLocation)
            : this(4)
        {
            MapScale = mapScale;
            CenterLocation = centerLocation;
        }

        public GeoRectangle FindBounds()
        {

            // Starts as a default rectangle. The first command with bounds replaces it and later
            // ones extend it, so if no command has bounds the default comes back unchanged.
            GeoRectangle totBounds = new GeoRectangle();
            foreach (var cmd in Commands)
            {
                var bounds = cmd.GetBounds();
                if (bounds == null)
                    continue;
                if (totBounds.IsNull)
                    totBounds = bounds.Value;
                else
                    totBounds.ExtendIfNeeded(bounds.Value);
            }
            return totBounds;
        }

        public bool HasCommandsToBeSerialized()
        {
            foreach (var cmd in Commands)
            {
                if (!cmd.ShouldBeSerialized)
                    continue;
                return true;
            }
            return false;
        }

        public int GetSerializedCommandCount()
        {
            int x = 0;
            foreach (var cmd in Commands)
                if (cmd.ShouldBeSerialized)
                    x++;

            return x;
        }

        public void SetScaledPenWidths(double scalar)
        {
            // Example in the normal layout with scalar 2: the pen cutoff is 7 / 2 = 3.5, truncated
            // to 3, and the marker cutoff is 50.
            var scaledPenWidth = (int)(initialPenWidth / scalar);
            var scaledMarkerWidth = (int)(initialMarkerWidth / scalar);
            foreach (var cmd in Commands)
            {
                var lineCmd = cmd as SketchCommand_Lines;
                if (lineCmd == null)
                    continue;

                var threshold = lineCmd.IsHighlighter ? scaledMarkerWidth : scaledPenWidth;
                var scaledWidth = lineCmd.IsHighlighter ? initialMarkerWidth : initialPenWidth;

                // Thin lines grow with the scale, so pen width 2 at scalar 2 becomes 4. Lines at
                // or above the cutoff are capped at the base width, so pen width 5 draws at 7.
                if (lineCmd.PenWidth < threshold)
                {
                    lineCmd.ScaledPenWidth = (byte)Math.Round(lineCmd.PenWidth * scalar);
                    lineCmd.ScaledDotWidth = lineCmd.ScaledPenWidth;
                    // Results below 2 are raised: a zero pen width draws at 1 and any other at 2,
                    // and the dot width drops to 1.
                    if (lineCmd.ScaledPenWidth < 2)
                    {
                        lineCmd.ScaledPenWidth = lineCmd.PenWidth == 0 ? (byte)1 : (byte)2;
                        lineCmd.ScaledDotWidth = 1;
                    }
                }
                else
                {
                    lineCmd.ScaledPenWidth = scaledWidth;
                    lineCmd.ScaledDotWidth = scaledWidth;
                }
            }
        }

        public void Serialize(BinaryWriter writer)
        {
            // The count covers only commands that pass ShouldBeSerialized, matching the filter in
            // the loop below, so Deserialize reads exactly that many entries.
            var serialCommands = GetSerializedCommandCount();
            writer.Write(serialCommands);
            writer.Write(MapScale);
            CenterLocation.SerializeBaseUnits(writer);
            foreach (var cmd in Commands)
            {
                if (!cmd.ShouldBeSerialized)
                    continue;
                // The type byte lets ReadCommand choose the matching Deserialize.
                writer.Write((byte)cmd.CommandType);
                cmd.Serialize(writer);
            }
        }

        public static SketchCommandCluster Deserialize(BinaryReader reader)
        {
            var cmdCount = reader.ReadInt32();
            var result = new SketchCommandCluster(cmdCount);
            result.MapScale = reader.ReadInt32();
            result.CenterLocation = Coordinate.FromDeserialization(reader);
            for (int i = 0; i < cmdCount; i++)
            {
                var cmd = ReadCommand(reader);
                // ReadCommand yields null for any type byte other than Lines or Image, and such
                // entries are not added to the cluster.
                if (cmd == null)
                    continue;
                result.Commands.Add(cmd);
            }
            return result;
        }

        private static ISketchCommand ReadCommand(BinaryReader reader)
        {
            var cmdType = (SketchCommandType)reader.ReadByte();
            if (cmdType == SketchCommandType.Lines)
                return SketchCommand_Lines.Deserialize(reader);
            else if (cmdType == SketchCommandType.Image)
                return SketchCommand_Image.Deserialize(reader);
            else
                return null;
        }
    }
}
