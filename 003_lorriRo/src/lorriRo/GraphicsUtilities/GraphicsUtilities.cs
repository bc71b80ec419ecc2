using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Forms;
using lorriRo.Core;
using lorriRo.GraphicsUtilities;

namespace lorriRo.GraphicsUtilities {
	#region IMAGE META STRUCT

	/// <summary>
	/// This structure defines the information associated with an image, including name, dimensions and pitch.
	/// </summary>
	public struct ImageMetaData {

		#region STRUCTURE DATA MEMBERS

		/// <summary>
		/// The name of the image.
		/// </summary>
		public string Name;

		/// <summary>
		/// The pitch (pixels per scan line, not including extra pixels required for 64-bit alignment per scan line).
		/// </summary>
		public int Pitch;

		/// <summary>
		/// The width of the image in pixels.
		/// </summary>
		public int Width;

		/// <summary>
		/// The height of the image in pixels.
		/// </summary>
		public int Height;

		/// <summary>
		/// The bit-depth of the image.  Valid values are 16 and 32.
		/// </summary>
		public int BitsPerPixel;

		/// <summary>
		/// This method converts the metadata information to a string.
		/// </summary>
		/// <returns>The string representation.</returns>
		/// <remarks>
		/// 	The tilde character is used as a delimiter to separate the values.
		/// </remarks>
		public string ToString() {
			// Example: Name "Map", pitch 800, 800x600, 16 bits gives "Map~800~800~600~16". A name
			// containing a tilde adds a field, and FromString will then ignore the result.
			StringBuilder b = new StringBuilder();
			b.Append(Name);
			b.Append("~");
			b.Append(Pitch);
			b.Append("~");
			b.Append(Width);
			b.Append("~");
			b.Append(Height);
			b.Append("~");
			b.Append(BitsPerPixel);
			return b.ToString();
		}

		/// <summary>
		/// This method parses a string (delimited by tilde) to set the values in the object instance.
		/// </summary>
		/// <param name="s">The string containing the delimited values.</param>
		public void FromString(string s) {
			string[] b = s.Split("~".ToCharArray());
			// A string with any field count other than five leaves all values unchanged. A
			// non-numeric field makes int.Parse throw FormatException after Name has already been
			// set.
			if (b.Length == 5) {
				Name = b[0];
				Pitch = int.Parse(b[1]);
				Width = int.Parse(b[2]);
				Height = int.Parse(b[3]);
				BitsPerPixel = int.Parse(b[4]);
			}
		}
		#endregion
	}

	#endregion
}

#region IMAGE LAYER MANAGER
namespace lorriRo {

////////////////////////////////////////////////////////////////////////////////////////////////////
///<summary>				IMAGE LAYER MANAGER CLASS
/// 	This class is used to manage the overlays drawn on top of the base map image.
///It does the merges, and if needed, the fade management as well.
///</summary>
////////////////////////////////////////////////////////////////////////////////////////////////////
public partial class ImageLayerManager : IDisposable {

	// Properties:
	//		MergedImage -		the resulting image of the combination of all Overlays
	//		BaseImage -				the base image that all overlays are to be drawn upon
	//		BaseImageZoom -		specifies the zoom level to use when copying the base image to the merged image
	//		BaseImageOffsetX -		specifies the horizontal offset of the pixel to start with when copying the base image
	//										to the merged image
	//		BaseImageOffsetY -		specifies the vertical offset of the pixel to start with when copying the base image
	//										to the merged image
	//		IsDirty -						specifies whether the merged image needs to be redone

	#region MEMBER PROPERTIES

	public Bitmap MergedImage;
	public Bitmap BaseImage;
	private Graphics _BaseImageG;
	public Point BaseImageZoomCenterPoint;
	/// <summary>
	/// When set, combining the layers yields the thread between layers so that other work can run.
	/// </summary>
	public static bool IsAdsbTransmissionActive = false;
	#endregion

	#region PRIVATE/PROTECTED MEMBERS

	/// <summary>
	/// The color used to clear the merged image.
	/// </summary>
	public Color BackgroundColor = Color.Black;

	private int _BaseImageOffsetX;

	private int _BaseImageOffsetY;

	private double _baseImageZoom = 1.0;

	/// <summary>
	/// This dictionary maintains the information about the overlays being maintained, keyed on name.
	/// </summary>
	private Dictionary<string, ImageLayer> _overlays = new Dictionary<string, ImageLayer>();

	/// <summary>
	/// This list maintains the order of the overlays, from bottom layer to top layer.
	/// </summary>
	private List<string> _order = new List<string>();

	/// <summary>
	/// Specifies whether the merged image is dirty and needs to be redrawn using the underlying overlay images.
	/// </summary>
	private bool _isDirty = true;

	/// <summary>
	/// This timer is used to run the fadeLayer methods.
	/// </summary>
	private System.Threading.Timer _fadingTimer;

	/// <summary>
	/// Backing field for the Size property.
	/// </summary>
	private Size _size;

	/// <summary>
	/// Whether the fading timer is currently running.
	/// </summary>
	private bool _timerEnabled;

	/// <summary>
	/// The pen used to draw the center mark.
	/// </summary>
	private Pen _centerMarkPen = new Pen(Color.Red, 2f);

	private static Pen whitePen = new Pen(Color.White, 1f);

	/// <summary>
	/// This subclass is used to maintain the collection of imageLayers for which the fade is being done
	/// and the target alpha factor.
	/// </summary>
	private class FadingLayer {
		public ImageLayer imageLayer;
		public int targetAlphaFactor;
	}

	/// <summary>
	/// This subclass is used to maintain the collection of imageLayers for which the blinking is being done
	/// and the target alpha factor.
	/// </summary>
	private class BlinkingLayer {
		public ImageLayer imageLayer;
		public int currentIteration;
		public int onTicks;
		public int offTicks;
		public int offAlpha;
		public int onAlpha;
	}

	/// <summary>
	/// This dictionary maintains the information about the imageLayers currently being faded, keyed on imageLayer.
	/// </summary>
	private Dictionary<ImageLayer, FadingLayer> _fadingLayers = new Dictionary<ImageLayer, FadingLayer>();

	#endregion

	#region PUBLIC MEMBERS

	/// <summary>
	/// Initializes a new instance of the <see cref="ImageLayerManager"/> class.
	/// </summary>
	/// <param name="width">Width of the view.</param>
	/// <param name="height">Height of the view.</param>
	public ImageLayerManager(int width, int height) {
		Size = new Size(width, height);
		//Note: The timer is created disabled; it is started when a layer is faded
		_fadingTimer = new System.Threading.Timer(fadingTimer_Tick, null, -1, -1);
	}

	~ImageLayerManager() {
		Dispose();
	}

	public readonly object Lock = new object();

	#endregion

	#region Properties

	public int BaseImageOffsetX {
		get { return _BaseImageOffsetX; }
		set {
			if (value != _BaseImageOffsetX) {
				_BaseImageOffsetX = value;
				IsDirty = true;
			}
		}
	}

	public double BaseImageZoom {
		get { return _baseImageZoom; }
		set {
			// Unlike the offset setters, this marks the image dirty even when the value is
			// unchanged.
			_baseImageZoom = value;
			IsDirty = true;
		}
	}

	/// <summary>
	/// gets the graphics drawing surface for the base image (the parent image for all overlays).
	/// </summary>
	public Graphics BaseImageG {
		get { return _BaseImageG; }
	}

	public int BaseImageOffsetY {
		get { return _BaseImageOffsetY; }
		set {
			if (value != _BaseImageOffsetY) {
				_BaseImageOffsetY = value;
				IsDirty = true;
			}
		}
	}

	/// <summary>
	/// This property gets and sets the image size (height and width) associated with the Image Layer Manager (and therefore each layer
	///(all layers having a common size, as managed by the manager).
	/// </summary>
	public Size Size {
		get { return _size; }
		set {
			_size = value;
			// Both bitmaps are recreated in 16-bit 565 format, the same format that Combine uses
			// when locking and blending them.
			BaseImage = lorriRo.Bitmaps.Create("ImageLayerMgr.Base", _size.Width, _size.Height, Bitmaps.PixelFormat);
			_BaseImageG = Graphics.FromImage(BaseImage);
			MergedImage = lorriRo.Bitmaps.Create("ImageLayerMgr.Merged", _size.Width, _size.Height, Bitmaps.PixelFormat);
			IsDirty = true;
		}
	}

	/// <summary>
	/// This property gets and sets whether the merged image is dirty.
	/// </summary>
	public bool IsDirty {
		get { return _isDirty; }
		set { _isDirty = value; }
	}

	#endregion

	#region METHODS

	/// <summary>
	/// This method returns whether the specified overlay has already been added.
	/// </summary>
	/// <param name="name">The name of the overlay for which this information is being sought.</param>
	/// <returns>True if the specified overlay is present.  Otherwise, false.</returns>
	public bool ContainsOverlay(string name) {
		return _overlays.ContainsKey(name);
	}

	/// <summary>
	/// This method creates an overlay belonging to this manager without adding it.
	/// </summary>
	/// <param name="name">The name of the overlay to create.</param>
	/// <param name="alphaBitmap">The alpha bitmap to use.</param>
	/// <param name="alphaFactor">The alpha factor for the new overlay.</param>
	/// <param name="x">The x-coordinate of the upper-left pixel of the new overlay.</param>
	/// <param name="y">The y-coordinate of the upper-left pixel of the new overlay.</param>
	/// <returns>The created ImageLayer.</returns>
	public ImageLayer CreateOverlay(string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y) {
		// The layer is linked to this manager but is not drawn until it is passed to AddOverlay.
		ImageLayer o = new ImageLayer(name, alphaBitmap, alphaFactor, x, y, this);
		return o;
	}

	/// <summary>
	/// This method adds the specified overlay if it has not already been added.  Note that a reference to the added
	/// object is also passed in- if it is null the method will create a new instance, otherwise it will use the
	/// passed in instance as the source for the overlay layer.
	/// </summary>
	/// <param name="o">A reference to the overlay to add.</param>
	/// <param name="name">The name of the overlay to add.</param>
	/// <param name="alphaBitmap">The alpha bitmap to use when creating the overlay.</param>
	/// <param name="alphaFactor">The alpha factor to use.</param>
	/// <param name="x">The x-coordinate of the upper-left pixel of the overlay when it is drawn.</param>
	/// <param name="y">The y-coordinate of the upper-left pixel of the overlay when it is drawn.</param>
	public void AddOverlay(ref ImageLayer o, string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y) {
		// An existing instance is used as-is, and name, bitmap, alpha and position are ignored. A
		// new instance is returned to the caller through the ref parameter.
		if (o == null) {
			o = new ImageLayer(name, alphaBitmap, alphaFactor, x, y, this);
		}
		AddOverlay(o);
	}

	/// <summary>
	/// This method adds the specified overlay if it has not already been added.
	/// </summary>
	/// <param name="overlay">The overlay to add.</param>
	public void AddOverlay(ImageLayer overlay) {
		lock (Lock) {
			string name = overlay.Name;
			// A duplicate name keeps the instance already stored and ignores the new one, but the
			// image is still marked dirty.
			if (!_overlays.ContainsKey(name)) {
				_overlays.Add(name, overlay);
				_order.Add(name);
			}
			_isDirty = true;
		}
	}

	/// <summary>
	/// This method adds the specified overlays.
	/// </summary>
	/// <param name="overlays">The overlays to add.</param>
	public void AddOverlays(params ImageLayer[] overlays) {
		foreach (ImageLayer l in overlays) {
			AddOverlay(l);
		}
	}

	/// <summary>
	/// This method increments the Z order (drawing order) of the specified overlay.  This is done by moving
	/// it closer to the end of the render order by 1 layer.
	/// </summary>
	/// <param name="name">The name of the overlay to move.</param>
	public void ZOrder_Up(string name) {
		int i;
		lock (Lock) {
			i = _order.IndexOf(name);
			// The top layer cannot move up. Example: with order A, B, C, moving B up removes it to
			// give A, C, then inserts at index 2 to give A, C, B.
			if (i >= 0 && i < _order.Count - 1) {
				//Remove this guy at his current location
				_order.Remove(name);
				//Re-insert it between the next guy and the guy after the next guy
				_order.Insert(i + 1, name);
				_isDirty = true;
			}
		}
	}


	/// <summary>
	/// This method decrements the Z order (drawing order) of the specified overlay.  This is done by moving
	/// it closer to the start of the render order by 1 layer.
	/// </summary>
	/// <param name="name">The name of the overlay to move.</param>
	public void ZOrder_Down(string name) {
		int i;
		lock (Lock) {
			i = _order.IndexOf(name);
			// The bottom layer cannot move down. Example: with order A, B, C, moving C down gives
			// A, C, B.
			if (i > 0) {
				//Remove this guy at his current location
				_order.Remove(name);
				//Re-insert it before the previous guy
				_order.Insert(i - 1, name);
				_isDirty = true;
			}
		}
	}

	/// <summary>
	/// This method removes the specified overlay if it has been added.
	/// </summary>
	/// <param name="overlay">The overlay to remove.</param>
	public void RemoveOverlay(ImageLayer overlay) {
		lock (Lock) {
			// Removing a layer whose name is not present leaves both collections unchanged.
			_overlays.Remove(overlay.Name);
			_order.Remove(overlay.Name);
			_isDirty = true;
		}
	}

	/// <summary>
	/// This method combines all overlays images with the base image.
	/// </summary>
	/// <returns>The bitmap instance that holds the combined images.</returns>
	/// <remarks>
	/// 	The target bitmap instance holding the combined images is created when the size of the manager is set.
	/// </remarks>
	public Bitmap Combine() {
		return this.Combine(false);
	}

	/// <summary>
	/// This method combines all overlays images with the base image.
	/// </summary>
	/// <param name="showCenterMark">Whether to show the mark in the middle of the image?</param>
	/// <returns>The bitmap instance that holds the combined images.</returns>
	public Bitmap Combine(bool showCenterMark) {
		lock (Lock) {
			Bitmap target = UseBackBuffer ? BackBuffer : MergedImage;
			using (Graphics g = Graphics.FromImage(target)) {
				// When nothing has been marked dirty, the cached MergedImage is returned
				// unchanged. Any change to a layer's alpha, position, visibility or bitmap sets
				// this flag through ImageLayer.IsDirty.
				if (_isDirty) {
					//Clear image before copying the base image when it is offset
					if (BaseImageOffsetX != 0 || BaseImageOffsetY != 0) {
						g.Clear(BackgroundColor);
					}
					BitmapData myImageData = null;

					// The Graphics drawing in the zoomed branch happens before LockBits. After the
					// bits are locked, the layers are blended straight into the locked pixel data,
					// and the centre mark is drawn only after UnlockBits.
					if (_baseImageZoom == 1.0) {
						// In the case that an offset exists, then we only need to draw partial base image onto
						// the merged image.
						myImageData = target.LockBits(
						   new Rectangle(0, 0, BaseImage.Width, BaseImage.Height),
						   ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

						ImageUtility.Blit16Bit(target, myImageData,
							BaseImage, BaseImageOffsetX, BaseImageOffsetY);
					} else {
						Point centerPoint;
						//We are doing zoomed base image as the drawing is being performed
						if (BaseImageZoomCenterPoint.IsEmpty) {
							//User didn't specify a zoom location, so go with the actual center of the image
							centerPoint = new Point(Size.Width / 2, Size.Height / 2);
						} else {
							//User specified the zoom location, so use it
							centerPoint = BaseImageZoomCenterPoint;
						}

						//Get the source and target rectangles
						Rectangle sourceRect;
						Rectangle targetRect;

						if (_baseImageZoom > 1.0) {
							//Zooming in, so we are going to take a smaller portion from the base image and make it larger on the target

							//Compute the part that we want

							int roi_width = (int)(Size.Width / _baseImageZoom);
							int roi_height = (int)(Size.Height / _baseImageZoom);

							sourceRect = new Rectangle(centerPoint.X - roi_width / 2, centerPoint.Y - roi_height / 2,
								roi_width, roi_height);
							//Full the full area
							targetRect = new Rectangle(0, 0, Size.Width, Size.Height);

							//Do the transfert
							g.DrawImage(BaseImage, targetRect, sourceRect, GraphicsUnit.Pixel);
						} else {
							//Zooming out
							//Take the entire image
							int smallWidth = (int)(Size.Width * _baseImageZoom);
							int smallHeight = (int)(Size.Height * _baseImageZoom);
							sourceRect = new Rectangle(0, 0, Size.Width, Size.Height);
							//And put it in the middle
							targetRect = new Rectangle(centerPoint.X - smallWidth / 2, centerPoint.Y - smallHeight / 2,
								smallWidth, smallHeight);
							//But first clear the whole thing
							g.Clear(BackgroundColor);

							//Do the transfert
							g.DrawImage(BaseImage, targetRect, sourceRect, GraphicsUnit.Pixel);
						}

						//Save in the BMP for later AlphaBled
						myImageData = target.LockBits(new Rectangle(0, 0, BaseImage.Width, BaseImage.Height),
							ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
					}

					try {
						// Every name in _order must also be a key in _overlays, or this lookup
						// throws KeyNotFoundException. AddOverlay and RemoveOverlay update both
						// collections together under Lock so they stay in step.
						foreach (string s in _order) {
							if (IsAdsbTransmissionActive) Thread.Sleep(0);  // yield to other threads.
							ImageLayer l = _overlays[s];
							if (l.Visible && l.AlphaBitmap != null) {
								byte[,] alphaFactors = l.AlphaBitmap.AlphaFactors;
								// Raw pixel data without a Bitmap is blended directly. Otherwise
								// the Bitmap is locked in the same 16-bit 565 format as the merged
								// image.
								if (l.AlphaBitmap.BitmapData != null && !l.AlphaBitmap.HasBitmap)
								{
									l.AlphaBitmap.BitmapData.BlendToBitmap(myImageData, 0, 0, l.X, l.Y, l.AlphaFactor, alphaFactors);

								} else if (l.AlphaBitmap.Bitmap != null)
								{
									Bitmap bitmap = l.AlphaBitmap.Bitmap;
									BitmapData bm = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
										ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
									try {
										//We have alpha factors, let's use those
										if (alphaFactors != null) {
											ImageUtility.AlphaBlend(target, myImageData, bitmap,
												bm, l.X, l.Y, l.AlphaFactor, alphaFactors);
										} else
										{
											//Check to see if we have a transparency color
											if (l.AlphaBitmap.UsesTransparentColor) {
												ImageUtility.AlphaBlend(target, myImageData, bitmap, bm, l.X, l.Y, l.AlphaFactor,
													l.AlphaBitmap.TransparentColor);
											} else {
												//All we need is a hard copy
												ImageUtility.Blit16Bit(target, myImageData, bitmap, bm, l.X, l.Y);
											}
										}
									} finally {
										bitmap.UnlockBits(bm);
									}
								}
							}

							// Every layer in the order is marked clean, including hidden ones and
							// those without a bitmap.
							l.IsDirty = false;
						}
					} finally {

						//Unlock the bitmap
						target.UnlockBits(myImageData);
					}

					// For debug usage, display center mark
					if (showCenterMark) {
						// Example: an 800x600 image gets a 4x4 mark whose corner is at (399,299).
						int centerX = (target.Width >> 1) - 1;
						int centerY = (target.Height >> 1) - 1;

						g.DrawRectangle(_centerMarkPen, centerX, centerY, 4, 4);
					}

					//Mark as not dirty
					_isDirty = false;
					if (target != MergedImage) CopyBackBuffer();
				}
				return MergedImage;
			}
		}
	}

	/// <summary>
	/// This method fades the specified layer to the specified target alpha factor, starting with consideration
	/// of the current alpha factor. A timer drives this process (so that the method does not
	/// block).
	/// </summary>
	/// <param name="layer">The image layer to consider.</param>
	/// <param name="targetAlphaFactor">The target alpha factor.</param>
	public void FadeLayer(ImageLayer layer, int targetAlphaFactor) {
		lock (Lock) {
			// Fading a layer that is already fading only replaces its target; the current alpha
			// carries on from where it is.
			if (_fadingLayers.ContainsKey(layer)) {
				_fadingLayers[layer].targetAlphaFactor = targetAlphaFactor;
			} else {
				FadingLayer fl = new FadingLayer();
				fl.imageLayer = layer;
				fl.targetAlphaFactor = targetAlphaFactor;
				_fadingLayers.Add(layer, fl);
			}
			this.EnableFadingTimer(true);
		}
	}

	private bool _inHere;

	#region FADING TIMER

	public void EnableFadingTimer(bool enabled) {
		if (_timerEnabled != enabled) {
			if (enabled) {
				// A due time of 0 runs the first fade step at once, then every 100 ms.
				// _timerEnabled prevents repeated Change calls when the state is unchanged.
				_fadingTimer.Change(0, 100);

			} else {
				_fadingTimer.Change(-1, -1);
			}


			_timerEnabled = enabled;
		}
	}

	/// <summary>
	/// System.Threading.Timer fires on a thread-pool thread. _inHere makes a tick that starts while
	/// the previous one is still running return without fading.
	/// </summary>
	private void fadingTimer_Tick(object state) {
		if (!_inHere) {
			_inHere = true;

			bool done = DoFade();
			if (done) {
				//All the fading is done
				EnableFadingTimer(false);
			}

			_inHere = false;
		}
	}

	#endregion

	/// <summary>
	/// This method performs the fading process.  It is called each time the fading timer is fired.
	/// </summary>
	/// <returns>True when no layers remain to be faded.</returns>
	private bool DoFade() {
		lock (Lock) {
			if (_fadingLayers.Count > 0) {
				//Something to fade, let's visit each one
				List<ImageLayer> removeThese = null;
				foreach (FadingLayer fl in _fadingLayers.Values) {
					// Each tick moves alpha 50 toward the target and clamps at it. Example: 255
					// toward 0 goes 205, 155, 105, 55, 5, 0 over six ticks. The seventh tick sees
					// the target reached, hides the layer and drops it from the fade list.
					if (fl.imageLayer.AlphaFactor > fl.targetAlphaFactor) {
						// Writing AlphaFactor through the property marks the layer and the manager
						// dirty, so the next Combine redraws the faded layer.
						fl.imageLayer.AlphaFactor -= 50;
						if (fl.imageLayer.AlphaFactor < fl.targetAlphaFactor) fl.imageLayer.AlphaFactor = fl.targetAlphaFactor;
					} else if (fl.imageLayer.AlphaFactor < fl.targetAlphaFactor) {
						fl.imageLayer.AlphaFactor += 50;
						if (fl.imageLayer.AlphaFactor > fl.targetAlphaFactor) fl.imageLayer.AlphaFactor = fl.targetAlphaFactor;
					} else {
						// Only a fade that ends at zero hides the layer; a layer faded to any
						// other value stays visible.
						if (fl.imageLayer.AlphaFactor == 0) fl.imageLayer.Visible = false;
						//This one is done, so nuke it when we are done parsing out
						if (removeThese == null) removeThese = new List<ImageLayer>();
						removeThese.Add(fl.imageLayer);
					}
				}
				// Finished fades are removed after the loop, because the dictionary cannot be
				// modified while its values are being enumerated.
				if (removeThese != null) {
					foreach (ImageLayer l in removeThese) {
						_fadingLayers.Remove(l);
					}
				}
			}

			bool done = _fadingLayers.Count == 0;
			return done;
		}
	}
	#endregion

	#region IDisposable Members

	public void Dispose() {
		if (MergedImage != null)
			MergedImage.Dispose();
		if (BaseImage != null)
			BaseImage.Dispose();
		if (_BaseImageG != null)
			_BaseImageG.Dispose();

		if (_fadingTimer != null) _fadingTimer.Dispose();
		// Overlay disposal only releases each layer's AlphaBitmap reference.
		foreach (ImageLayer l in _overlays.Values) {
			l.Dispose();
		}
	}

	#endregion


	#region IMAGE LAYER CLASS
	//********************
	//* IMAGE LAYER CLASS
	//********************
	/// <summary>
	/// 	Each ImageLayer maintains the bitmap and alpha blending information
	/// for an overlay to be handled by the ImageUtility class.
	/// </summary>
	public class ImageLayer : IDisposable {

		#region IMAGE LAYER FINALIZER
		~ImageLayer() {
			Dispose();
		}

		#endregion

		#region IMAGE LAYER MEMBERS


		private ImageLayerManager _parent;              //performs the map management

		private string _name;
		private bool _isDirty;
		private bool _visible = true;
		private AlphaBitmap _alphaBitmap;
		private int _alphaFactor;
		private int _x;
		private int _y;

		#endregion


		#region IMAGE LAYER METHODS
		/// <summary>
		/// Initializes a new instance of the <see cref="ImageLayer"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="alphaBitmap">The alpha bitmap.</param>
		/// <param name="alphaFactor">The alpha factor.</param>
		/// <param name="x">The x.</param>
		/// <param name="y">The y.</param>
		/// <param name="parent">The parent.</param>
		internal ImageLayer(string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y, ImageLayerManager parent) {
			_name = name;
			_alphaBitmap = alphaBitmap;
			_alphaFactor = alphaFactor;
			_x = x;
			_y = y;
			_parent = parent;
			_isDirty = true;              //I need an initial Draw cycle
		}

		#endregion

		#region IMAGE LAYER PROPERTIES
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		public string Name {
			get { return _name; }
			set { _name = value; }
		}
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="ImageLayer"/> is dirty.
		/// </summary>
		/// <value><c>true</c> if dirty; otherwise, <c>false</c>.</value>
		public bool IsDirty {
			get { return _isDirty; }
			set {
				_isDirty = value;
				// Setting a layer clean does not clear the manager; only Combine resets the
				// manager's flag.
				if (value) _parent.IsDirty = true;            //if any layer is dirty, the Manager is Dirty
			}
		}
		/// <summary>
		/// Gets or sets the alpha bitmap.
		/// </summary>
		public AlphaBitmap AlphaBitmap {
			get { return _alphaBitmap; }
			set {
				// Assigning a different instance, or assigning while the current one is null,
				// marks the layer dirty.
				if (_alphaBitmap == null || (object)_alphaBitmap != (object)value) {
					_alphaBitmap = value;
					this.IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Gets or sets the alpha factor.
		/// </summary>
		public int AlphaFactor {
			get { return _alphaFactor; }
			set {
				if (_alphaFactor != value) {
					_alphaFactor = value;
					this.IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Gets or sets the X.
		/// </summary>
		public int X {
			get { return _x; }
			set {
				if (_x != value) {
					_x = value;
					this.IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Gets or sets the Y.
		/// </summary>
		public int Y {
			get { return _y; }
			set {
				if (_y != value) {
					_y = value;
					this.IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="ImageLayer"/> is visible.
		/// </summary>
		public bool Visible {
			get { return _visible; }
			set {
				if (_visible != value) {
					_visible = value;
					this.IsDirty = true;
				}
			}
		}
		#endregion

		#region FADING
		/// <summary>
		/// Fades to.
		/// </summary>
		/// <param name="targetTransparency">The target transparency.</param>
		public void FadeTo(int targetTransparency) {
			_parent.FadeLayer(this, targetTransparency);

		}
		#endregion
		#region IDisposable Members
		/// <summary>
		/// Releases the reference to the alpha bitmap.
		/// </summary>
		public void Dispose() {
			// Only the reference is dropped; the AlphaBitmap itself is not disposed here.
			if (_alphaBitmap != null) {
				_alphaBitmap = null;
			}
		}

		#endregion
	}

	#endregion

}

}
#endregion
