/*
 * Draws two point grids from a Mercator2 projection's grid tests onto the map's base bitmap, the
 * fast grid in dark red and the precise grid in dark gray, so any gap between the two grids shows
 * as separate lines. Render returns without drawing unless the projection is a Mercator2 and both
 * grids exist. After drawing, it compares the grids cell by cell and records each cell whose
 * offset is at least one pixel in gridErrors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.MapLayers;

namespace lorriRo.MapLayers
{

    public class DebugProjectionLayer : Map.VectorLayer
    {
        #region Fields

        private List<string> gridErrors = new List<string>();
        public bool FinalPointToAirplaneLocation = false;
        #endregion Fields

        #region Construction

        public DebugProjectionLayer()
            : base(Map.VectorLayer.Type.DebugProjection)
        {
        }

        #endregion Construction

        #region Methods

        public override void Render(Map map)
        {
            var mp = map.Projection as MapProjection.Mercator2;
            if (mp == null)
                return;
            var test = mp.GridTests;
            if (test == null)
                return;
            if (test.GridFast == null)
                return;
            if (test.GridPrecise == null)
                return;

            _draw(map, test.GridFast, MapStyleCatalog.DarkRedPen2);
            _draw(map, test.GridPrecise, MapStyleCatalog.DarkestGrayPen2);

            // The loop bounds come from GridFast, so GridPrecise must be at least as large in both
            // dimensions or indexing throws.
            var gridMaxX = test.GridFast.GetLength(0) - 1;
            var gridMaxY = test.GridFast.GetLength(1) - 1;
            gridErrors.Clear();
            for (var x = 0; x <= gridMaxX; x++)
            {
                for (var y = 0; y <= gridMaxY; y++)
                {
                    var p1 = test.GridFast[x, y];
                    var p2 = test.GridPrecise[x, y];

                    var dx = p1.X.Value - p2.X.Value;
                    var dy = p1.Y.Value - p2.Y.Value;
                    // The offset is the larger of the two axis differences. For example, dx = 0.4
                    // and dy = -1.3 give 1.3, which is recorded, while 0.9 on both axes is
                    // skipped.
                    var dist = Math.Max(Math.Abs(dx), Math.Abs(dy));

                    if (dist < 1) continue;

                    gridErrors.Add($"{x},{y}: {dist}");
                }
            }
        }

        /// <summary>
        /// Draws the grid as polylines: one line per column through all its y points, then one line
        /// per row through all its x points. For a 3×4 grid that is 3 lines of 4 points, then 4
        /// lines of 3 points.
        /// </summary>
        private void _draw(Map map, MapProjection.Mercator2.PointI[,] pts0, ThemedPen color)
        {
            var maxX = pts0.GetLength(0) - 1;
            var maxY = pts0.GetLength(1) - 1;

            var bitmap = map.ImageManager.BaseImage;
            System.Drawing.Imaging.BitmapData data = null;

            try
            {
                {
                    Point[] pts;
                    // The lock is read-write, since DrawLines writes through the same data. The
                    // finally block releases the lock even if drawing throws.
                    data = bitmap.LockBits(
                        new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                    {
                        pts = new Point[maxY + 1];
                        for (var x = 0; x <= maxX; x++)
                        {
                            for (var y = 0; y <= maxY; y++)
                            {
                                var pt = pts0[x, y];
                                // Math.Round uses round-half-to-even by default, so 2.5 becomes 2
                                // and 3.5 becomes 4.
                                pts[y] = new Point((int)Math.Round(pt.X.Value), (int)Math.Round(pt.Y.Value));
                            }
                            ImageUtility.DrawLines(data, ImageUtility.Color565.FromColor(color.CurrentColor), pts, (int)color.Width, false);
                        }
                        // The point buffer is reallocated here because row lines need maxX + 1
                        // points, not maxY + 1.
                        pts = new Point[maxX + 1];
                        for (var y = 0; y <= maxY; y++)
                        {
                            for (var x = 0; x <= maxX; x++)
                            {
                                var pt = pts0[x, y];
                                pts[x] = new Point((int)Math.Round(pt.X.Value), (int)Math.Round(pt.Y.Value));
                            }
                            ImageUtility.DrawLines(data, ImageUtility.Color565.FromColor(color.CurrentColor), pts, (int)color.Width, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so Render goes on to compare the grids.
                Log.ErrorLimited("YYZ2001", ex);
            }
            finally
            {
                if (data != null)
                {

                    bitmap.UnlockBits(data);
                }
            }
        }

        #endregion Methods
    }
}
