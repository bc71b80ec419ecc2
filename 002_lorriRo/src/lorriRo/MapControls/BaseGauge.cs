/*
 * Gives shared behaviour to gauges that draw straight into the map's screen pixel buffer.
 * InitializeControl loads the named background image and sizes the control to match it. It then
 * hands off to the derived OnInitialize and afterwards caches the center and squared radius that
 * IsClickArea uses for circular hit testing. Render blends in the background, calls the derived
 * OnRender, and outlines the control in red when it is selected. Derived gauges draw their moving
 * parts with RotateImage, which clamps a destination rectangle to the screen size and rotates a
 * source image around a pivot into it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using Point = System.Drawing.Point;

namespace lorriRo.MapControls
{
    public abstract class BaseGauge : InstrumentControl
    {
        protected class RotatableImage
        {
            public RotatableImage(Bitmap source) { Source = source; }
            public Bitmap Source;
        }

        #region Properties
        public InstrumentType Type { get; private set; }
        /// <summary>The _backImage property.</summary>
        protected AlphaBitmap _backImage;
        /// <summary> Name of the _backImage property.</summary>
        protected string _backImageName;
        protected bool _bgImageHasTransparency = true;
        #endregion Properties


        #region Members
        #region Optimization caching
        /// <summary>The _RadiusSquaredPixels property.</summary>
        protected int _radiusSquared;
        /// <summary>The _centerPointPixels property.</summary>
        protected Point _centerpoint;
        #endregion Optimization caching
        #endregion Members
        #region OnInitialize
        protected abstract void OnInitialize();
        #endregion OnInitialize
        /// <summary>
        /// Defaults to the map's screen buffer; Render and the clamping in RotateImage both read
        /// it.
        /// </summary>
        protected virtual BitmapData ScreenPixels
        {
            get { return AppState.Map.ScreenPixels;  }
        }

        /// <summary>
        /// The name is the instrument type's enum value as text.
        /// </summary>
        public override string InstrumentName
        {
            get { return Type.ToString(); }
        }

        public override string LabelText
        {
            get { return ""; }
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
        }

        public override bool IsRelevant
        {
            get { return true; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseGauge"/> class.
        /// </summary>
        /// <param name="backImageName">Name of the back image.</param>
        /// <param name="type">The type.</param>
		public BaseGauge(string backImageName, InstrumentType type)
        {
            // Only the name is stored here; the image is loaded later, in InitializeControl.
            _backImageName = backImageName;
            // Marks the gauge as drawing directly to the screen, which fits Render writing into
            // ScreenPixels.
            IsRenderedDirectToScreen = true;
            _forcedRefreshMills = 0;
            Type = type;
        }

        /// <summary>
        /// Initializes the control.
        /// </summary>
        public override void InitializeControl()
        {
            // A null name skips the background and leaves Size as it already was.
            if (_backImageName != null)
            {
                //Initialize any members prior to calling this base class method.
                _backImage = LoadImage(_backImageName);//Creates _backImage from _backImageName, previously assigned to the derived class, by derivation.
                if (_backImage != null)
                {
                    // The control takes the background image's pixel size, and the radius and
                    // center below are worked out from that size.
                    Size = new Size(_backImage.BitmapData.Width, _backImage.BitmapData.Height);
                }
            }
            // Derived images are loaded after the size is fixed but before the hit-test cache is
            // built.
            OnInitialize();
            #region Optimization caching
            // The radius is half of the larger side; for example, a 210 by 210 control gives
            // radius 105 and a squared radius of 11025.
            int _radius = Math.Max(Size.Height, Size.Width) / 2;
            _radiusSquared = _radius * _radius;
            SetCenterPoint();
            #endregion Optimization caching
        }
        /// <summary>
        /// The center is Location plus half of Size (the shift by one halves the value). It uses
        /// the Size at the moment of the call and is worked out again on every location change.
        /// </summary>
        private void SetCenterPoint()
        {
            _centerpoint = new Point()
            {
                X = (this.Location.X) + (this.Size.Width >> 1),
                Y = (this.Location.Y) + (this.Size.Height >> 1)
            };
        }
        protected override void OnLocationChanged()
        {
            SetCenterPoint();
            base.OnLocationChanged();
        }

        #region OnClick
        /// <summary>
        /// Called when the gauge is clicked.
        /// </summary>
        /// <param name="reason">The click reason.</param>
        /// <param name="mapControl">The map control.</param>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
        }
        /// <summary>
        /// Compares the squared distance with the cached squared radius, which avoids a square
        /// root. The strict comparison leaves points exactly on the rim outside. For example, with
        /// center (115,115) and radius 105, the point (200,115) gives 85² = 7225, which is less
        /// than 11025, so it is inside.
        /// </summary>
        public override bool IsClickArea(int x, int y)
        {
            //Inside the gauge circle?
            int _diffX = x - _centerpoint.X;
            int _diffY = y - _centerpoint.Y;

            return ((_diffX * _diffX + _diffY * _diffY) < _radiusSquared);
        }
        #endregion OnClick
        #region OnMouseDown
        public override void OnMouseDown(MapControl mapControl, int X, int Y)
        {
            base.OnMouseDown(mapControl, X, Y);
        }
        #endregion OnMouseDown

        /// <summary>
        /// Draws this instance.
        /// </summary>
        /// <returns></returns>
        public override Boolean Render()
        {
            // This stays at its default of zero unless the background is flagged as having
            // transparency.
            UInt32 _blankBackColor = default;
            OnBeforeRender();
            if (_backImage != null)
            {
                if (_bgImageHasTransparency)
                {
                    // A colour value is passed to the blend only for backgrounds flagged as having
                    // transparency; opaque backgrounds pass null instead.
                    _blankBackColor = 0xFFFFFF00;
                    _backImage.BitmapData.BlendToBitmap(ScreenPixels, 0, 0, this.Location.X, this.Location.Y, 256, _blankBackColor);
                }
                else
                {
                    _backImage.BitmapData.BlendToBitmap(ScreenPixels, 0, 0, this.Location.X, this.Location.Y, 256, null);
                }
            }
            //Invoke a derived class specific render.
            OnRender();
            // The outline is drawn after OnRender so that it sits on top of the gauge's hands.
            if (IsSelected)
            {
                // The corners go in the order top-left, bottom-left, bottom-right, top-right, each
                // copied from Location and then offset by Size.
                Point[] _points = new Point[4];
                _points[0] = Location;
                _points[1] = Location;
                _points[1].Y += Size.Height;
                _points[2] = Location;
                _points[2].X += Size.Width;
                _points[2].Y = _points[1].Y;
                _points[3] = Location;
                _points[3].X += Size.Width;
                ImageUtility.DrawLines(ScreenPixels, ImageUtility.Color565.Red, _points, 2, true);
            }
            // Always reports success.
            return true;
        }
        protected virtual void OnBeforeRender()
        {
        }
        protected virtual void OnRender()
        { }
        /// <summary>
        /// For example, a name X resolves to ImagesDir + Gauges/X.png.
        /// </summary>
        protected static AlphaBitmap LoadImage(string imageName)
        {
            return new AlphaBitmap(Constants.ImagesDir + @"Gauges/" + imageName + ".png");
        }
        /// <summary>
        /// A shorter overload that uses a fixed 180 by 180 region starting 20 pixels inside the
        /// gauge, and shifts the destination point by 10. For example, at Location (0,0) with destX
        /// 81, the point becomes 91 and the region spans from 20 to 200.
        /// </summary>
        protected void RotateImage(AlphaBitmap srcImg, double angleR, BitmapData screenData, int srcCenterX, int srcCenterY, int destX, int destY)
        {
            destX += 10;
            destY += 10;
            RotateImage(srcImg, angleR, screenData, srcCenterX, srcCenterY, destX, destY, Location.X + 20, Location.Y + 20, 180, 180);
        }

        /// <summary>
        /// angleR is passed straight through as the rotation angle; the altimeter supplies it in
        /// radians, converting from degrees by multiplying with PI/180.
        /// </summary>
        protected void RotateImage(AlphaBitmap srcImg, double angleR, BitmapData screenData, int srcCenterX, int srcCenterY, int destX, int destY
            , int destStartX, int destStartY, int destWidth, int destHeight)
        {
            var srcImgWidth = srcImg.Width;
            var srcImgHeight = srcImg.Height;
            int srcImgRealWidthPixels  = srcImg.Width;
            int srcImgRealHeightPixels = srcImg.Height;

            uint _colorKeyColor565 = 0xFFFFFF00;
            // Clipping is measured from destStartX and destStartY, so the clipped region
            // starting there stays inside the screen.
            System.Drawing.Point destPoint = new System.Drawing.Point(destStartX, destStartY);

            #region #1 Weird Hack Constraints.
            // Shrinks the region so that its right edge stops at the screen width; for example,
            // start 700, width 180 and screen width 800 give 80 extra pixels, so the width becomes
            // 100.
            if (destPoint.X + destWidth > ScreenPixels.Width)                    //x units
            {
                int __ExtraX = destPoint.X + destWidth - ScreenPixels.Width;
                destWidth -= __ExtraX;
            }
            // Applies the same clamp to the bottom edge against the screen height.
            if (destPoint.Y + destHeight > ScreenPixels.Height)                  //y units
            {
                int __ExtraY = destPoint.Y + destHeight - ScreenPixels.Height;
                destHeight -= __ExtraY;
            }
            #endregion #1 Weird Hack Constraints.

            #region #2 Rotate
            // The whole source image is the input to the rotation. Its row stride is computed as
            // width times bytes per pixel, so the source rows are taken as tightly packed, while
            // the screen side uses its own Stride.
            ImageUtility.RotateFromTo16BitTransparent(srcImg.BitmapData.PixelsPtr
                , srcImgRealWidthPixels
                , srcImgRealHeightPixels
                , srcCenterX, srcCenterY
                , 0
                , srcImgWidth
                , 0
                , srcImgHeight
                , srcImg.Width * Bitmaps.PixelFormatByteSize
                , screenData.Scan0
                , destStartX
                , destStartY
                , destWidth
                , destHeight
                , destX
                , destY
                , screenData.Stride
                , angleR
                , _colorKeyColor565);
            #endregion #2 Rotate
        }
    }
}
