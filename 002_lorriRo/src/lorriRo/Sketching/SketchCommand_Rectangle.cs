/*
 * Outlines a geographic rectangle on the sketch, two pixels wide, in one of the layer's pen
 * colours. It is drawn but never serialized: ShouldBeSerialized is false and Serialize writes
 * nothing.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo.Sketching
{
    public class SketchCommand_Rectangle : ISketchCommand
    {
        public GeoRectangle GeoArea;
        public SketchCommandType CommandType => SketchCommandType.Rectangle;

        public bool IsErased
        {
            get => false;
            set { }
        }

        public bool IsHighlighter => false;

        /// <summary>
        /// Five slots hold the closed outline. Both arrays are reused on each render instead of
        /// being allocated per call.
        /// </summary>
        Coordinate[] geoCoords = new Coordinate[5];
        Point[] screenPoints = new Point[5];

        public byte PenColorIndex;

        public bool UsesGraphics => false;
        public bool ShouldBeSerialized => false;
        public Coordinate TopLeftGeoLocation => GeoArea.TopLeftPoint;
        public Coordinate BottomRightGeoLocation => GeoArea.BottomRightPoint;

        public SketchCommand_Rectangle(GeoRectangle bounds, byte penColorIndex)
        {
            GeoArea = bounds;
            PenColorIndex = penColorIndex;
        }

        void ISketchCommand.Render(SketchLayer layer, Map map, BitmapData imageData, uint[] highlighterMask)
        {
            // PenColorIndex must be a valid index into layer.PenColors.
            var color = layer.PenColors[PenColorIndex].Color;

            // Corners go top-left, top-right, bottom-right, bottom-left and back to top-left, so
            // the fifth point closes the outline.
            geoCoords[0] = TopLeftGeoLocation;
            geoCoords[1] = new Coordinate(TopLeftGeoLocation.Latitude, BottomRightGeoLocation.Longitude);
            geoCoords[2] = BottomRightGeoLocation;
            geoCoords[3] = new Coordinate(BottomRightGeoLocation.Latitude, TopLeftGeoLocation.Longitude);
            geoCoords[4] = geoCoords[0];
            Map.Drawing.FastGeopointArraytoPointArray(geoCoords, ref screenPoints, map.Projection, 5);
            ImageUtility.DrawLines(imageData, color, screenPoints, 2 ,false);
        }

        public void OnUndo() { }
        public void OnRedo() { }

        public GeoRectangle? GetBounds() => GeoArea;

        void ISketchCommand.Serialize(System.IO.BinaryWriter writer)
        {
        }
    }
}
