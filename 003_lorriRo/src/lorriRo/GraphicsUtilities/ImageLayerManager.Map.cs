using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo {
	/// <summary>
	/// The ImageLayerManager members 002's map calls that this older copy lacked.
	/// </summary>
	public partial class ImageLayerManager {

		/// <summary>
		/// The manager's name, shown in logs.
		/// </summary>
		public readonly string Name;

		/// <summary>
		/// When set, Combine composes into a back buffer and copies the finished frame into
		/// MergedImage in one step, so MergedImage never shows a half-composed frame.
		/// </summary>
		public bool UseBackBuffer;

		/// <summary>
		/// Set by the map when the next scale change should show the unscaled merged image
		/// instead of a stretched preview; the map clears it.
		/// </summary>
		public bool DoNotPrerenderNextChangeScale;

		/// <summary>
		/// The point the base image was last rotated about (see BaseImageRotate).
		/// </summary>
		public Point BaseImageRotateCenter;

		/// <summary>
		/// Why the merged image was last marked dirty (SetDirty), for logs.
		/// </summary>
		public string DirtyReason;

		/// <summary>
		/// Raised by RaiseFinalDraw after the map has drawn its frame, so others can draw on top.
		/// </summary>
		public event Action<ImageLayerManager> FinalDraw;

		private Bitmap _backBuffer;

		/// <summary>
		/// Creates a named manager of the given size; useBackBuffer sets UseBackBuffer.
		/// </summary>
		public ImageLayerManager(string name, int width, int height, bool useBackBuffer) : this(width, height) {
			Name = name;
			UseBackBuffer = useBackBuffer;
		}

		/// <summary>
		/// Combines the layers, recombining even when nothing is dirty if forceCombine is set.
		/// When the image was recombined, overlayRenderer (if any) then draws on top of it.
		/// </summary>
		public Bitmap Combine(bool forceCombine, Action<Graphics> overlayRenderer) {
			lock (Lock) {
				if (forceCombine) IsDirty = true;
				bool recombined = IsDirty;
				Bitmap merged = Combine(false);
				if (recombined && overlayRenderer != null) {
					using (Graphics g = Graphics.FromImage(merged)) {
						overlayRenderer(g);
					}
				}
				return merged;
			}
		}

		public void RaiseFinalDraw() {
			Action<ImageLayerManager> handler = FinalDraw;
			if (handler != null) handler(this);
		}

		/// <summary>
		/// Marks the merged image for recombining, recording why.
		/// </summary>
		public void SetDirty(string reason) {
			DirtyReason = reason;
			IsDirty = true;
		}

		/// <summary>
		/// Marks the merged image as up to date.
		/// </summary>
		public void ClearDirty() {
			DirtyReason = null;
			IsDirty = false;
		}

		/// <summary>
		/// Moves the base image; the merged image becomes dirty when the offset changes.
		/// </summary>
		public void SetBaseOffset(string reason, int x, int y) {
			if (x != BaseImageOffsetX || y != BaseImageOffsetY) DirtyReason = reason;
			BaseImageOffsetX = x;
			BaseImageOffsetY = y;
		}

		/// <summary>
		/// The merged image's pixels, locked read/write in the renderer's pixel format; the caller
		/// unlocks them with MergedImage.UnlockBits.
		/// </summary>
		public BitmapData _MergedData {
			get {
				return MergedImage.LockBits(new Rectangle(0, 0, MergedImage.Width, MergedImage.Height),
					ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
			}
		}

		/// <summary>
		/// Draws cross hairs through the centre of the map (white, with a two-pixel gap at the
		/// centre); with showCenterMark also the red centre mark Combine draws.
		/// </summary>
		public void DrawCrossHairs(Graphics g, bool showCenterMark) {
			int cx = (Size.Width >> 1) - 1;
			int cy = (Size.Height >> 1) - 1;
			const int arm = 10;
			g.DrawLine(whitePen, cx - arm, cy, cx - 2, cy);
			g.DrawLine(whitePen, cx + 2, cy, cx + arm, cy);
			g.DrawLine(whitePen, cx, cy - arm, cx, cy - 2);
			g.DrawLine(whitePen, cx, cy + 2, cx, cy + arm);
			if (showCenterMark) g.DrawRectangle(_centerMarkPen, cx, cy, 4, 4);
		}

		private Bitmap BackBuffer {
			get {
				if (_backBuffer == null || _backBuffer.Size != Size) {
					if (_backBuffer != null) _backBuffer.Dispose();
					_backBuffer = Bitmaps.Create("ImageLayerMgr.Back", Size.Width, Size.Height, Bitmaps.PixelFormat);
				}
				return _backBuffer;
			}
		}

		private unsafe void CopyBackBuffer() {
			Rectangle all = new Rectangle(0, 0, Size.Width, Size.Height);
			BitmapData src = _backBuffer.LockBits(all, ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
			try {
				BitmapData dest = MergedImage.LockBits(all, ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
				try {
					ImageUtility.Blit16Bit(MergedImage, dest, _backBuffer, src, 0, 0);
				} finally {
					MergedImage.UnlockBits(dest);
				}
			} finally {
				_backBuffer.UnlockBits(src);
			}
		}
	}
}
