/*
 * Shows a fixed picture, loaded from an image file and its mask file in the images directory, as a
 * map overlay. The control takes the image's size when it is initialized, and Render does no
 * drawing and always returns false.
 */
using System.Drawing;
using lorriRo.Data;

namespace lorriRo.MapControls
{
	public class MapImageControl : MapControl
	{
		private AlphaBitmap image;

		private string imageFilename;

		private string imageMaskFilename;

		public MapImageControl(string imageFilename, string imageMaskFilename)
		{
			this.imageFilename = imageFilename;
			this.imageMaskFilename = imageMaskFilename;
		}

		public override void InitializeControl()
		{
			AddOverlay(StringTable.Lookup(255189) + Name, null, AlphaFactor, base.Location.X, base.Location.Y);
			image = new AlphaBitmap(Constants.ImagesDir + imageFilename, Constants.ImagesDir + imageMaskFilename);
			base.Size = new Size(image.Width, image.Height);
			base.Overlays[0].AlphaBitmap = image;
		}

		public override bool Render()
		{
			return false;
		}
	}
}
