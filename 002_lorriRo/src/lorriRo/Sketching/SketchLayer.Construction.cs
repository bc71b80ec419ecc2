namespace lorriRo.Sketching
{
    public partial class SketchLayer
    {
        /// <summary>
        /// The layer of one sketch surface: SketchMap, SketchPlate or SketchPad. The first layer of
        /// each kind (the map's own) becomes MapLayer, PlateLayer or PadLayer; later ones, such as
        /// the sketch manager's thumbnail layer, leave those as they are.
        /// </summary>
        public SketchLayer(Map.VectorLayer.Type layerType) : base(layerType)
        {
            if (layerType == Map.VectorLayer.Type.SketchMap)
                Mode = SketchMode.Map;
            else if (layerType == Map.VectorLayer.Type.SketchPlate)
                Mode = SketchMode.PlateDiagram;
            else
                Mode = SketchMode.SketchPad;

            IsSketchPad = Mode == SketchMode.SketchPad;
            FileExtension = GetSketchModeFileExtension(Mode);
            SaveFolder = SketchModeManager.DataFolder;

            if (Mode == SketchMode.Map && MapLayer == null)
                MapLayer = this;
            else if (Mode == SketchMode.PlateDiagram && PlateLayer == null)
                PlateLayer = this;
            else if (Mode == SketchMode.SketchPad && PadLayer == null)
                PadLayer = this;
        }

        private int _WidthsScale;

        /// <summary>
        /// A stroke just begun (under two points) takes the pen as it is now: width, colour and
        /// opacity. Then, when the widths are dirty or the scale changed, every cluster scales its
        /// pen widths by its own scale over the map scale, so strokes keep their size on the
        /// ground as the map zooms.
        /// </summary>
        private void _FindLineWidths(int scale)
        {
            var smm = SketchModeManager.Instance;
            var stroke = CurrentLinesCommand;
            if (stroke != null && stroke.PathCount < 2 && smm != null
                && (stroke.PenWidth != smm.CurrentWidth || stroke.PenColorIndex != smm.CurrentColorIndex || stroke.PenOpacity != smm.CurrentOpacity))
            {
                stroke.PenWidth = smm.CurrentWidth;
                stroke.PenColorIndex = smm.CurrentColorIndex;
                stroke.PenOpacity = smm.CurrentOpacity;
                IsLineWidthDirty = true;
            }

            if (!IsLineWidthDirty && scale == _WidthsScale)
                return;
            _WidthsScale = scale;
            IsLineWidthDirty = false;

            if (CurrentSketch == null || scale <= 0)
                return;
            foreach (var cluster in CurrentSketch.CommandClusters)
                cluster.SetScaledPenWidths((double)cluster.MapScale / scale);
        }
    }
}
