using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo.Data;

namespace lorriRo.Sketching
{
    /// <summary>
    /// A sketch document: its clusters of commands, the area it covers and the screen size it was
    /// made on. The first TemplateClusterCount clusters come from a template and are neither
    /// undone, cleared nor erased. A sketch is also a recent-items history entry.
    /// </summary>
    public class Sketch : IHistoryItem
    {
        /// <summary>
        /// First value of a .isketch/.isketchpad/.iplatesketch file.
        /// </summary>
        private const int FileFormatVersion = 1;

        private const string HistoryTypeName = "lorriRo.Sketching.Sketch";

        public string Name;
        public SketchMode Mode;
        public GeoRectangle GeoArea;
        public Size CreationScreenSize;
        public string Filepath;
        public bool WasEdited;

        public List<SketchCommandCluster> CommandClusters = new List<SketchCommandCluster>();

        /// <summary>
        /// Cluster indices of the last group, filled by FindLastGroupArea; null draws every
        /// cluster.
        /// </summary>
        public List<int> LastGroupIndices;

        public int TemplateClusterCount;

        /// <summary>
        /// Setting it marks every cluster the sketch holds now as template.
        /// </summary>
        public bool HasTemplate
        {
            get => TemplateClusterCount > 0;
            set => TemplateClusterCount = value ? CommandClusters.Count : 0;
        }

        public Sketch(string name, SketchMode mode)
        {
            Name = name;
            Mode = mode;
            CreationScreenSize = SketchModeManager.ViewSize;
            Filepath = SketchModeManager.DataFolder + name + SketchLayer.GetSketchModeFileExtension(mode);
        }

        /// <summary>
        /// Takes this device's drawing view as the creation size, and as area the part of the
        /// sketch pad's base projection that view shows.
        /// </summary>
        public void ConfigureForThisDevice()
        {
            CreationScreenSize = SketchModeManager.ViewSize;
            var proj = SketchModeManager.BaseProjection;
            GeoArea = new GeoRectangle(proj.ScreenXYToCoord(0, CreationScreenSize.Height), proj.ScreenXYToCoord(CreationScreenSize.Width, 0));
        }

        #region Commands

        /// <summary>
        /// Adds the command in the context of the map as it is now: the sketch map while sketching,
        /// otherwise the sketch pad's base view.
        /// </summary>
        public void AddCommand(ISketchCommand command)
        {
            var map = AviationMap.Instance;
            if (map != null && map.IsSketchMode)
                AddCommand(map.Scale, map.CenterLocation, command);
            else
                AddCommand(SketchModeManager.BaseMapScale, SketchModeManager.CenterCoord, command);
        }

        /// <summary>
        /// Appends the command to the last cluster when that cluster has the same scale and centre
        /// and is not a template cluster; otherwise starts a new cluster.
        /// </summary>
        public void AddCommand(int mapScale, Coordinate centerLocation, ISketchCommand command)
        {
            SketchCommandCluster cluster = null;
            if (CommandClusters.Count > TemplateClusterCount)
            {
                cluster = CommandClusters[CommandClusters.Count - 1];
                if (cluster.MapScale != mapScale || cluster.CenterLocation != centerLocation)
                    cluster = null;
            }

            if (cluster == null)
            {
                cluster = new SketchCommandCluster(mapScale, centerLocation);
                CommandClusters.Add(cluster);
            }

            cluster.Commands.Add(command);
            cluster.Bounds = null;
            LastGroupIndices = null;
        }

        /// <summary>
        /// Takes the command out of the cluster holding it; a cluster left empty goes too.
        /// </summary>
        public bool RemoveCommand(ISketchCommand command)
        {
            for (int i = CommandClusters.Count - 1; i >= 0; i--)
            {
                var cluster = CommandClusters[i];
                if (!cluster.Commands.Remove(command))
                    continue;

                if (cluster.Commands.Count == 0 && i >= TemplateClusterCount)
                    CommandClusters.RemoveAt(i);
                cluster.Bounds = null;
                LastGroupIndices = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the newest non-template command out, runs its OnUndo and returns it with the
        /// scale and centre of its cluster, for redo; null when only template clusters are left.
        /// </summary>
        public SketchModeManager.CommandWithContext UndoLastCommand()
        {
            if (CommandClusters.Count <= TemplateClusterCount)
                return null;

            int index = CommandClusters.Count - 1;
            var cluster = CommandClusters[index];
            var result = new SketchModeManager.CommandWithContext
            {
                MapScale = cluster.MapScale,
                CenterLocation = cluster.CenterLocation,
            };

            if (cluster.Commands.Count > 0)
            {
                result.Command = cluster.Commands[cluster.Commands.Count - 1];
                cluster.Commands.RemoveAt(cluster.Commands.Count - 1);
            }
            if (cluster.Commands.Count == 0)
                CommandClusters.RemoveAt(index);
            cluster.Bounds = null;
            LastGroupIndices = null;

            if (result.Command == null)
                return UndoLastCommand();

            result.Command.OnUndo();
            return result;
        }

        public bool CanBeCleared()
        {
            return CommandClusters.Count > TemplateClusterCount;
        }

        /// <summary>
        /// Drops every cluster after the template ones.
        /// </summary>
        public void OnCleared()
        {
            if (CommandClusters.Count > TemplateClusterCount)
                CommandClusters.RemoveRange(TemplateClusterCount, CommandClusters.Count - TemplateClusterCount);
            LastGroupIndices = null;
            WasEdited = true;
        }

        #endregion

        #region Bounds

        /// <summary>
        /// Union of the bounds of every cluster; GeoRectangle.Null when nothing has bounds.
        /// </summary>
        public GeoRectangle GetBounds()
        {
            GeoRectangle total = GeoRectangle.Null;
            bool found = false;
            foreach (var cluster in CommandClusters)
            {
                GeoRectangle bounds;
                if (!TryGetClusterBounds(cluster, out bounds))
                    continue;
                if (found)
                    total.ExtendIfNeeded(bounds);
                else
                    total = bounds;
                found = true;
            }
            return total;
        }

        /// <summary>
        /// The last group is the newest cluster with bounds together with the clusters before it
        /// whose bounds meet the area gathered so far. Fills LastGroupIndices and returns that
        /// area (GeoRectangle.Null when no cluster has bounds).
        /// </summary>
        public GeoRectangle FindLastGroupArea()
        {
            LastGroupIndices = new List<int>();
            GeoRectangle area = GeoRectangle.Null;
            for (int i = CommandClusters.Count - 1; i >= 0; i--)
            {
                GeoRectangle bounds;
                if (!TryGetClusterBounds(CommandClusters[i], out bounds))
                    continue;
                if (LastGroupIndices.Count == 0)
                    area = bounds;
                else if (area.Intersects(bounds))
                    area.ExtendIfNeeded(bounds);
                else
                    break;
                LastGroupIndices.Add(i);
            }
            return area;
        }

        /// <summary>
        /// Union of the bounds of the cluster's commands, kept in cluster.Bounds (null when no
        /// command has bounds).
        /// </summary>
        private static bool TryGetClusterBounds(SketchCommandCluster cluster, out GeoRectangle bounds)
        {
            if (!cluster.Bounds.HasValue)
            {
                bool found = false;
                GeoRectangle union = GeoRectangle.Null;
                foreach (var cmd in cluster.Commands)
                {
                    var b = cmd.GetBounds();
                    if (b == null)
                        continue;
                    if (found)
                        union.ExtendIfNeeded(b.Value);
                    else
                        union = b.Value;
                    found = true;
                }
                cluster.Bounds = found ? union : (GeoRectangle?)null;
            }
            bounds = cluster.Bounds ?? GeoRectangle.Null;
            return cluster.Bounds.HasValue;
        }

        #endregion

        #region Files

        /// <summary>
        /// Writes the sketch to path: version, mode, creation size, area, template cluster count and
        /// the clusters that hold something to save. Clears WasEdited.
        /// </summary>
        public void Serialize(string path)
        {
            var clusters = new List<SketchCommandCluster>();
            int templateCount = 0;
            for (int i = 0; i < CommandClusters.Count; i++)
            {
                if (!CommandClusters[i].HasCommandsToBeSerialized())
                    continue;
                clusters.Add(CommandClusters[i]);
                if (i < TemplateClusterCount)
                    templateCount++;
            }

            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(FileFormatVersion);
                writer.Write((byte)Mode);
                writer.Write(CreationScreenSize.Width);
                writer.Write(CreationScreenSize.Height);
                GeoArea.MinCoordinate.SerializeBaseUnits(writer);
                GeoArea.MaxCoordinate.SerializeBaseUnits(writer);
                writer.Write(templateCount);
                writer.Write(clusters.Count);
                foreach (var cluster in clusters)
                    cluster.Serialize(writer);
            }

            Filepath = path;
            WasEdited = false;
        }

        /// <summary>
        /// Reads a sketch written by Serialize. Returns null when the file is missing or can't be
        /// read. The layer's pen widths are recomputed for the loaded strokes.
        /// </summary>
        public static Sketch Deserialize(string path, string name, SketchMode mode, SketchLayer layer)
        {
            if (!Utilities.Paths.FileExists(path))
                return null;

            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    int version = reader.ReadInt32();
                    if (version != FileFormatVersion)
                    {
                        Log.Warn("Unknown sketch file version {0}: {1}", version, path);
                        return null;
                    }

                    // The stored mode only tells what the file was written as; the caller's
                    // layer decides the mode it is opened in.
                    reader.ReadByte();
                    var sketch = new Sketch(name, mode);
                    sketch.CreationScreenSize = new Size(reader.ReadInt32(), reader.ReadInt32());
                    var min = Coordinate.FromDeserialization(reader);
                    var max = Coordinate.FromDeserialization(reader);
                    sketch.GeoArea = new GeoRectangle(min, max);
                    sketch.TemplateClusterCount = reader.ReadInt32();
                    int clusterCount = reader.ReadInt32();
                    for (int i = 0; i < clusterCount; i++)
                        sketch.CommandClusters.Add(SketchCommandCluster.Deserialize(reader));
                    sketch.Filepath = path;

                    if (layer != null)
                        layer.IsLineWidthDirty = true;
                    return sketch;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Couldn't read sketch {0}", path, ex);
                return null;
            }
        }

        #endregion

        #region IHistoryItem

        /// <summary>
        /// Reads a history line "lorriRo.Sketching.Sketch|mode|name". The commands are not loaded;
        /// Load reads them. A mode of SketchMode_None in the call means: take the line's mode.
        /// </summary>
        public static Sketch Deserialize(StreamReader reader, string line, SketchMode mode)
        {
            var sections = line.Split('|');
            if (sections.Length != 3 || sections[0] != HistoryTypeName)
                return null;

            if (mode == SketchMode.SketchMode_None)
                mode = (SketchMode)Enum.Parse(typeof(SketchMode), sections[1]);
            return new Sketch(sections[2], mode);
        }

        public void Serialize(StreamWriter writer)
        {
            writer.WriteLine(HistoryTypeName + "|" + Mode + "|" + Name);
        }

        bool IHistoryItem.IgnoreAdd => false;

        public bool IsLoaded => CommandClusters.Count > 0;

        public IHistoryItem Load()
        {
            if (IsLoaded)
                return this;
            var loaded = Deserialize(Filepath, Name, Mode, SketchLayer.GetLayerForMode(Mode));
            return loaded ?? this;
        }

        public bool IsEquivalentTo(IEquivalence otherItem)
        {
            var other = otherItem as Sketch;
            return other != null && other.Mode == Mode && other.Name == Name;
        }

        #endregion
    }
}
