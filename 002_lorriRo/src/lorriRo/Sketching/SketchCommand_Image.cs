/*
 * Places a bitmap template from the template folder on the map over a geographic rectangle. The
 * bitmap is loaded from disk when the command is built, from the dark mode subfolder when night
 * mode is on. Only the image name and the geographic area are written out, so Deserialize reloads
 * the file through the same constructor. Render projects the stored area with the map's current
 * projection and stretches the bitmap to fit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace lorriRo.Sketching
{
    public class SketchCommand_Image : ISketchCommand
    {
        public SketchCommandType CommandType => SketchCommandType.Image;

        public bool IsErased
        {
            get => false;
            set { }
        }

        public bool IsHighlighter => false;

        public string ImageName;
        public GeoRectangle GeoArea;

        private Bitmap image;

        private bool isDarkMode = false;

        public bool UsesGraphics => true;
        public bool ShouldBeSerialized => !IsErased;
        public Coordinate TopLeftGeoLocation => GeoArea.TopLeftPoint;
        public Coordinate BottomRightGeoLocation => GeoArea.BottomRightPoint;
        public Size ImageSize
        {
            get
            {
                // An empty Size means no bitmap is loaded.
                if (image == null)
                    return new Size();
                return image.Size;
            }
        }

        public SketchCommand_Image(string imageName)
        {
            ImageName = imageName;
            LoadImageFromFile();
        }

        public SketchCommand_Image(string imageName, Point loc, float scale)
            : this(imageName)
        {
            // Converts the on-screen placement through the base projection. Example: loc (10, 20),
            // scale 0.5 and a 200 by 100 image give screen edges 10 to 110 and 20 to 70. The geo
            // top-left comes from the screen left and bottom edges, and the geo bottom-right from
            // the right and top edges.
            var proj = SketchModeManager.BaseProjection;
            var screenLeft = loc.X;
            var screenRight = screenLeft + (int)(scale * image.Width);
            var screenTop = loc.Y;
            var screenBottom = screenTop + (int)(scale * image.Height);
            var topLeft = proj.ScreenXYToCoord(screenLeft, screenBottom);
            var botRight = proj.ScreenXYToCoord(screenRight, screenTop);
            GeoArea = new GeoRectangle(topLeft, botRight);
        }

        private void LoadImageFromFile()
        {
            string folder;

            isDarkMode = AppState.IsNightMode;

            if (isDarkMode)
            {
                folder = SketchModeManager.TemplatePath + @"\darkmode\";
            }
            else
            {
                folder = SketchModeManager.TemplatePath + @"\";
            }

            var path = folder + ImageName + ".bmp";
            var fullFolder = Path.GetFullPath(folder);
            var fullPath = Path.GetFullPath(path);
            // Names that resolve outside the folder, such as one containing "..\", throw
            // ArgumentException here.
            if (!fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Template image must be located in the template folder.");

            image = new Bitmap(fullPath);
        }

        void ISketchCommand.Render(SketchLayer layer, Map map, BitmapData imageData, uint[] highlighterMask)
        {
            var proj = map.Projection;
            proj.CoordToScreenXY(TopLeftGeoLocation, out int screenLeft, out int screenTop);
            proj.CoordToScreenXY(BottomRightGeoLocation, out int screenRight, out int screenBottom);
            var width = screenRight - screenLeft;
            var height = screenBottom - screenTop;
            var destRect = new Rectangle(screenLeft, screenTop, width, height);
            // Draws through the base image graphics, so imageData and highlighterMask are not
            // used.
            map.ImageManager.BaseImageG.DrawImage(image, destRect);
        }

        public void OnUndo() { }
        public void OnRedo() { }

        public GeoRectangle? GetBounds() => GeoArea;

        void ISketchCommand.Serialize(System.IO.BinaryWriter writer)
        {
            writer.Write(ImageName);
            GeoArea.Serialize(writer);
        }

        public static SketchCommand_Image Deserialize(System.IO.BinaryReader reader)
        {
            var imageName = reader.ReadString();
            // The constructor loads the bitmap, so the named file must exist in the current mode's
            // folder when reading.
            var x = new SketchCommand_Image(imageName);
            x.GeoArea = GeoRectangle.Deserialize(reader);
            x.IsErased = false;
            return x;
        }
    }
}
