/*
 * Provides a map image button that picks its overlay bitmap from its enabled, pressed and
 * night-mode state. SetImage makes that choice and runs after any image property, press, enabled
 * or dirty change. Disabled and night-mode variants are built on demand by darkening the default
 * image, and ConfigureImage builds a click image by inverting the default and stamping a shared
 * overlay on it. Pixel routines run through _AlterBitmap, which locks the destination bitmap.
 * While throbbing, Render steps the alpha through a table so the control blinks.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo.MapControls
{
	public class MapPictureBox : MapControl
	{
		private AlphaBitmap clickImage;

		private AlphaBitmap disabledImage;

		private bool isPressed;

		private AlphaBitmap defaultImage;

		/// <summary>
		/// InitializeControl registers controls here without duplicates, and PreloadClickImages
		/// empties the list.
		/// </summary>
		private static List<MapPictureBox> instances = new List<MapPictureBox>();

		private AlphaBitmap nightModeImage;

		/// <summary>
		/// This bitmap is loaded on the first ConfigureImage call and shared by every instance.
		/// </summary>
		private static Bitmap nightVisionOverlay;

		/// <summary>
		/// DarkenPixels reads this and darkenStrength, which are set just before each darken pass:
		/// factor 3 for the disabled image, 5 for night mode.
		/// </summary>
		private uint darkenFactor;

		private int darkenStrength;

		private bool isThrobbing;

		private int throbIndex;

		/// <summary>
		/// Each throb tick takes one step: two dips to 64 separated by 256, then a run of 256
		/// before the index wraps to 0.
		/// </summary>
		private static int[] throbAlphaSteps = new int[11]
		{
			256, 64, 256, 64, 256, 256, 256, 256, 256, 256,
			256
		};

		private Time nextThrobTime = Time.MinimumValue;

		public AlphaBitmap DefaultImage
		{
			get
			{
				return defaultImage;
			}
			set
			{
				defaultImage = value;
				SetImage();
			}
		}

		public AlphaBitmap NightModeImage
		{
			get
			{
				return nightModeImage;
			}
			set
			{
				nightModeImage = value;
				SetImage();
			}
		}

		public AlphaBitmap ClickImage
		{
			get
			{
				return clickImage;
			}
			set
			{
				clickImage = value;
				SetImage();
			}
		}

		public AlphaBitmap DisabledImage
		{
			get
			{
				return disabledImage;
			}
			set
			{
				disabledImage = value;
				SetImage();
			}
		}

		/// <summary>
		/// The list is copied and cleared before reading each click image's Bitmap, which forces it
		/// to load now. A control is preloaded again only after it re-registers through
		/// InitializeControl.
		/// </summary>
		public static void PreloadClickImages()
		{
			List<MapPictureBox> list = new List<MapPictureBox>(instances);
			instances.Clear();
			using (List<MapPictureBox>.Enumerator enumerator = list.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					MapPictureBox current = enumerator.Current;
					if (current.clickImage != null)
					{
						_ = current.clickImage.Bitmap;
					}
				}
			}
		}

		public override void InitializeControl()
		{
			ImageLayerManager.ImageLayer imageLayer = AddOverlay(StringTable.Lookup(255779) + Name, null, AlphaFactor, base.Location.X, base.Location.Y);
			SetImage();
			if (!instances.Contains(this))
			{
				instances.Add(this);
			}
		}

		/// <summary>
		/// DefaultImage must be set. The method darkens its pixels into a new bitmap of the same
		/// size and copies its alpha factors.
		/// </summary>
		private void CreateDisabledImage()
		{
			if (disabledImage != null)
			{
				return;
			}
			AlphaBitmap image = DefaultImage;
			Bitmap bitmap = Bitmaps.Create(image.Name + ".DisabledImage", defaultImage.Width, image.Height);
			darkenFactor = 3u;
			darkenStrength = 3;
			_AlterBitmap(image.BitmapData.PixelsPtr, bitmap, DarkenPixels);
			disabledImage = new AlphaBitmap(image.Name + ".DisabledImage", bitmap);
			disabledImage.AlphaFactors = image.AlphaFactors;
		}

		/// <summary>
		/// This works like CreateDisabledImage, but with the stronger darken factor, and it writes
		/// into a bitmap the new AlphaBitmap owns.
		/// </summary>
		private void CreateNightModeImage()
		{
			if (nightModeImage != null)
			{
				return;
			}
			AlphaBitmap image = DefaultImage;
			nightModeImage = new AlphaBitmap(image.Name + ".NightModeImage", image.Width, image.Height);
			nightModeImage.AlphaFactors = image.AlphaFactors;
			darkenFactor = 5u;
			darkenStrength = 3;
			_AlterBitmap(image.BitmapData.PixelsPtr, nightModeImage.Bitmap, DarkenPixels);
		}

		/// <summary>
		/// The click image is sized like defaultImage, so the shared overlay must match those
		/// dimensions to be applied.
		/// </summary>
		public void ConfigureImage(AlphaBitmap defaultImage)
		{
			if (nightVisionOverlay == null)
			{
				nightVisionOverlay = Bitmaps.LoadFromFile(Constants.ImagesDir + "NightVisionOverlay.png");
			}
			DefaultImage = defaultImage;
			clickImage = new AlphaBitmap(defaultImage.Name + ".ClickImage", defaultImage.Width, defaultImage.Height);
			clickImage.AlphaFactors = defaultImage.AlphaFactors;
			// The overlay is copied row by row, so on a size mismatch the click image is left
			// blank.
			if (nightVisionOverlay.Height != clickImage.Height || nightVisionOverlay.Width != clickImage.Width)
			{
				return;
			}
			BitmapData bitmapData = null;
			try
			{
				bitmapData = nightVisionOverlay.LockBits(new Rectangle(0, 0, nightVisionOverlay.Width, nightVisionOverlay.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
				// Inversion runs first, so the overlay pixels drawn next take precedence over the
				// inverted ones.
				_AlterBitmap(defaultImage.BitmapData.PixelsPtr, clickImage.Bitmap, InvertPixels);
				_AlterBitmap(bitmapData.Scan0, clickImage.Bitmap, ApplyOverlay);
			}
			finally
			{
				nightVisionOverlay.UnlockBits(bitmapData);
			}
		}

		/// <summary>
		/// The method locks dstImg for read and write and calls method with the source pointer, the
		/// destination pointer and dstImg's size. The source must hold at least width × height
		/// pixels in the same format. The lock is released only if it succeeded.
		/// </summary>
		protected void _AlterBitmap(System.IntPtr srcPixels, Bitmap dstImg, System.Action<System.IntPtr, System.IntPtr, int, int> method)
		{
			BitmapData bitmapData = null;
			try
			{
				bitmapData = dstImg.LockBits(new Rectangle(0, 0, dstImg.Width, dstImg.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
				method(srcPixels, bitmapData.Scan0, dstImg.Width, dstImg.Height);
			}
			finally
			{
				if (bitmapData != null)
				{
					dstImg.UnlockBits(bitmapData);
				}
			}
		}

		/// <summary>
		/// Both buffers are walked together, width × height 32-bit pixels. A source pixel equal to
		/// exactly 0xFFFF00FF leaves the destination pixel unchanged; every other source pixel is
		/// copied.
		/// </summary>
		private unsafe void ApplyOverlay(System.IntPtr source, System.IntPtr target, int width, int height)
		{
			uint* src = (uint*)(void*)source;
			uint* dst = (uint*)(void*)target;
			int row = height - 1;
			while (row >= 0)
			{
				int column = width - 1;
				while (column >= 0)
				{
					uint pixel = *src;
					if (pixel != 0xFFFF00FFu)
					{
						*dst = pixel;
					}
					dst++;
					src++;
					column--;
				}
				row--;
			}
		}

		private void DarkenPixels(System.IntPtr source, System.IntPtr target, int width, int height)
		{
			ImageUtility.DarkenImage(source, target, width, height, darkenFactor, darkenStrength, 2);
		}

		private void InvertPixels(System.IntPtr source, System.IntPtr target, int width, int height)
		{
			ImageUtility.InvertImage(source, target, width, height, 5);
		}

		/// <summary>
		/// The press is cleared even while the control is disabled, so the control cannot stay
		/// stuck showing the click image.
		/// </summary>
		public override void OnMouseUp(MapControl mapControl, int x, int y)
		{
			isPressed = false;
			SetImage();
			base.OnMouseUp(mapControl, x, y);
		}

		/// <summary>
		/// While the control is disabled, a press is ignored and the event is not forwarded.
		/// </summary>
		public override void OnMouseDown(MapControl mapControl, int x, int y)
		{
			if (Enabled)
			{
				isPressed = true;
				SetImage();
				base.OnMouseDown(mapControl, x, y);
			}
		}

		protected override void OnEnabledChanged()
		{
			base.OnEnabledChanged();
			SetImage();
		}

		protected override void OnDirty()
		{
			base.OnDirty();
			SetImage();
		}

		/// <summary>
		/// The order of precedence is disabled, then pressed with a click image, then night mode,
		/// then default. Nothing happens before InitializeControl adds the overlay.
		/// </summary>
		public void SetImage()
		{
			if (Overlays.Count == 0)
			{
				return;
			}
			if (!Enabled)
			{
				if (disabledImage == null)
				{
					CreateDisabledImage();
				}
				Overlays[0].AlphaBitmap = DisabledImage;
			}
			else if (!isPressed || ClickImage == null)
			{
				if (AppState.IsNightMode)
				{
					if (nightModeImage == null)
					{
						CreateNightModeImage();
					}
					Overlays[0].AlphaBitmap = NightModeImage;
				}
				else
				{
					Overlays[0].AlphaBitmap = DefaultImage;
				}
			}
			else
			{
				Overlays[0].AlphaBitmap = ClickImage;
			}
		}

		public bool IsThrobbing
		{
			get
			{
				return isThrobbing;
			}
			// A change restores full alpha and sets the index to -1, so the next tick starts at
			// step 0. Throbbing refreshes every 250 ms instead of 1000 ms.
			set
			{
				if (isThrobbing != value)
				{
					isThrobbing = value;
					ForcedRefreshMills = ((!isThrobbing) ? 1000 : 250);
					AlphaFactor = 256;
					throbIndex = -1;
				}
			}
		}

		public override bool Render()
		{
			if (IsThrobbing && Enabled && Time.ApplicationTime >= nextThrobTime)
			{
				// The next step is due 100 ms before the refresh interval ends, which is 150 ms at
				// 250 ms, so a slightly early refresh still advances.
				nextThrobTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + (ForcedRefreshMills - 100));
				throbIndex++;
				if (throbIndex >= throbAlphaSteps.Length)
				{
					throbIndex = 0;
				}
				// Render returns true only when the alpha actually changes. A step from 64 to 256
				// returns true, and one from 256 to 256 returns false.
				if (throbAlphaSteps[throbIndex] != AlphaFactor)
				{
					AlphaFactor = throbAlphaSteps[throbIndex];
					return true;
				}
				return false;
			}
			// When the control becomes disabled, throbbing stops and full alpha is restored.
			if (IsThrobbing && !Enabled)
			{
				IsThrobbing = false;
				return true;
			}
			return false;
		}
	}
}
