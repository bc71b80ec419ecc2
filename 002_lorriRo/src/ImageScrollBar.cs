/*
 * Draws a vertical scroll bar from bitmap pieces into an off-screen buffer, which OnRender blits
 * scaled onto the WPF surface. Mouse and touch handlers turn event positions into control-local Y
 * values and feed HandlePress, MoveDrag and EndDrag. BeginPress sorts each press into step, page
 * or thumb-drag mode, and a timer keeps step-scrolling while the press is held. RecalculateLayout
 * derives the track, thumb length and MaxScroll from the control height and ViewportHeight, so it
 * needs the images loaded first. Each change of position recomputes the thumb, raises
 * PositionChanged and redraws.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using lorriRo;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

internal class ImageScrollBar : lorriRo.Controls.UserControl_Win
{
	private bool _isActive;
	private ContentPanel2 _parent;
	private Bitmap _tUpCap;
	private Bitmap _tDownCap;
	private Bitmap _tFlipperCapTop;
	private Bitmap _tFlipperCapBottom;
	private Bitmap _tFlipper;
	private Bitmap _buffer;
	private int _upCapOffset;
	private int _downCapOffset;
	private int _flipperSpace;
	private int _trackHeight;
	private int _maxScroll;
	private int _flipperOffset;
	internal int thumbTop;
	private int _thumbCenter;
	internal int thumbLength;
	private int _flipperMiddleHeight;
	private int _thumbBottom;
	private const int FLIPPERCAPH = 3;
	/// <summary>
	/// Requested offset that, unlike _scrollPosition, is not clamped; PendingOffset maps it into a
	/// softened position.
	/// </summary>
	private int _pendingOffset;
	private int _scrollPosition;
	private int _viewportHeight;
	public const int DefaultPosition = 0;
	public int pageHeight;
	public int stepHeight;
	private bool _isDragging;
	private int _pressY;
	private int _dragStartOffset;
	private ScrollState _dragState;
	public bool needsRedraw;
	private int _lastThumbTop;
	private ThemeBrush _thumbBrush;
	private static iColor IdleTrackColor;
	private static ThemeBrush IdleTrackBrush;
	private static iColor ActiveTrackColor;
	private static ThemeBrush ActiveTrackBrush;
	/// <summary>
	/// How far the middle tile reaches above the thumb's nominal top; DrawThumb sets it, and
	/// BeginPress and the drag highlight read it.
	/// </summary>
	private int _flipperOverlap;
	/// <summary>
	/// Auto-repeat timer that BeginPress enables and OnTimerTick or EndDrag disable.
	/// </summary>
	private ITimer _timer;

	public event EventHandler PositionChanged;
	public event Action<ImageScrollBar> DragStarted;
	public event Action<ImageScrollBar> DragEnded;

	/// <summary>
	/// The scroll bar of a content panel: the full bar (active images) for mouse panels, the thin
	/// touch bar otherwise.
	/// </summary>
	public ImageScrollBar(ContentPanel2 parent, bool touchDriven)
	{
		_parent = parent;
		// Mouse-driven bars load the active image set; touch-driven bars load the other set.
		LoadImages(!touchDriven);
		MouseDown += HandleMouseDown;
		MouseUp += HandleMouseUp;
		MouseMove += HandleMouseMove;
		TouchDown += HandleTouchDown;
		TouchUp += HandleTouchUp;
		TouchMove += HandleTouchMove;
	}

	public bool IsActive
	{
		get { return _isActive; }
		private set { _isActive = value; }
	}
	private IForm OwnerForm
	{
		get { return _parent.OwnerView; }
	}
	public int MaxScroll
	{
		get { return _maxScroll; }
		private set { _maxScroll = value; }
	}
	public int MaxOffset { get { return MaxScroll; } }
	public int Maximum { get { return MaxScroll; } }
	public int Offset { get { return ScrollPosition; } set { ScrollPosition = value; } }
	public int Value { get { return ScrollPosition; } set { ScrollPosition = value; } }
	public bool IsOverscrolled
	{
		// ScrollPosition's setter clamps, so only PendingOffset can make this true.
		get { return _scrollPosition < 0 || _scrollPosition > MaxScroll; }
	}
	private void LoadImages(bool active)
	{
		IsActive = active;
		// Night mode, the active flag and a prefix together pick the file set; all five bitmaps
		// share dir, prefix and suffix.
		string suffix = AppState.IsNightMode ? StringTable.Lookup(114953) : "";
		string dir = Constants.ImagesDir + (active ? StringTable.Lookup(114972) : StringTable.Lookup(114960));
		string prefix = active ? StringTable.Lookup(20237) : "";
		_tUpCap = Bitmaps.LoadFromFile(dir + prefix + StringTable.Lookup(115019) + suffix + StringTable.Lookup(45478));
		_tDownCap = Bitmaps.LoadFromFile(dir + prefix + StringTable.Lookup(115064) + suffix + StringTable.Lookup(45478));
		_tFlipperCapTop = Bitmaps.LoadFromFile(dir + prefix + StringTable.Lookup(115010) + suffix + StringTable.Lookup(45478));
		_tFlipperCapBottom = Bitmaps.LoadFromFile(dir + prefix + StringTable.Lookup(115027) + suffix + StringTable.Lookup(45478));
		_tFlipper = Bitmaps.LoadFromFile(dir + prefix + StringTable.Lookup(115052) + suffix + StringTable.Lookup(45478));
		// Presses at or above this Y count as hits on the up cap in BeginPress.
		_upCapOffset = _tUpCap.Height + 3;
		_timer = AppServices.AppSettings.CreateTimer(StringTable.Lookup(115039), 250, new EventHandler(OnTimerTick));
	}
	public void ResetState()
	{ }
	public int PendingOffset
	{
		get { return _pendingOffset; }
		set
		{
			// Past either end the overshoot is halved, like a rubber band. With MaxScroll 400, 460
			// gives (460+400)>>1 = 430 and -40 gives -20.
			if (_pendingOffset == value)
				return;
			_pendingOffset = value;
			int position = _pendingOffset;
			if (_pendingOffset > MaxScroll)
				position = (_pendingOffset + MaxScroll) >> 1;
			else if (_pendingOffset < 0)
				position = _pendingOffset >> 1;
			if (position == _scrollPosition)
				return;
			// Writes the field directly so the value is not clamped, and leaves _pendingOffset
			// holding the raw request.
			_scrollPosition = position;
			OnPositionChanged();
		}
	}
	public int ScrollPosition
	{
		get { return _scrollPosition; }
		set
		{
			// Clamping keeps the position in 0..MaxScroll; syncing _pendingOffset makes a later
			// PendingOffset write compare against the settled value.
			value = MathUtil.Clamp(value, 0, MaxScroll);
			if (_scrollPosition == value)
				return;
			_scrollPosition = value;
			_pendingOffset = value;
			OnPositionChanged();
		}
	}
	private void OnPositionChanged()
	{
		// Thumb geometry is updated before listeners run and before the redraw, so both see the
		// new thumb.
		UpdateThumb();
		if (PositionChanged != null)
			PositionChanged(this, EventArgs.Empty);
		Redraw(true);
	}
	public int ViewportHeight
	{
		get { return _viewportHeight; }
		set
		{
			// The viewport is never shorter than the control, which keeps MaxScroll at zero or
			// above.
			if (value < Size.Height)
				value = Size.Height;
			if (value == _viewportHeight)
				return;
			_viewportHeight = value;
			RecalculateLayout();
			if (Size.Height > 0)
				Redraw(true);
		}
	}
	internal void RecalculateLayout()
	{
		if (Size.Height == 0 || Size.Width == 0)
			return;
		Size size = Size;
		// The buffer is two pixels narrower than the control.
		size.Width -= 2;
		if (_buffer == null || _buffer.Size != size)
			_buffer = new Bitmap(size.Width, size.Height, Bitmaps.PixelFormat);
		_downCapOffset = size.Height - _tDownCap.Height - 3;
		_trackHeight = size.Height - _tUpCap.Height - _tDownCap.Height;
		if (_viewportHeight < size.Height)
			_viewportHeight = size.Height;
		MaxScroll = ViewportHeight - size.Height;
		stepHeight = size.Height / 5;
		pageHeight = size.Height;
		// Thumb length is the visible fraction of the track. With height 300, viewport 1200 and
		// 20-pixel caps: track 260, ratio 0.25, thumb 65, free space 195, MaxScroll 900.
		double ratio = (double)size.Height / (double)ViewportHeight;
		thumbLength = (int)Math.Round(_trackHeight * ratio);
		_flipperSpace = _trackHeight - thumbLength;
		_flipperMiddleHeight = thumbLength - (_tFlipperCapTop.Height + _tFlipperCapBottom.Height);
		if (_flipperMiddleHeight < 0)
			_flipperMiddleHeight = 0;
		UpdateThumb();
		// Re-clamps after MaxScroll may have shrunk; the setter only fires PositionChanged if the
		// value actually moves.
		ScrollPosition = MathUtil.Clamp(ScrollPosition, 0, MaxScroll);
		Invalidate();
	}
	private void UpdateThumb()
	{
		// Maps position to pixels in proportion, using integer division. With the numbers above,
		// position 450 gives 260*450/1200 = 97, and position 900 gives 195, the full free space.
		_flipperOffset = _trackHeight * ScrollPosition / ViewportHeight;
		thumbTop = _tUpCap.Height + _flipperOffset;
		_thumbBottom = thumbTop + thumbLength;
		_thumbCenter = (thumbTop + _thumbBottom) / 2;
	}
	private int OffsetToPosition(int offset)
	{
		// Inverse of UpdateThumb's mapping: 97 pixels of 195 gives round(97/195*900) = 448.
		offset = MathUtil.Clamp(offset, 0, _flipperSpace);
		return (int)Math.Round((double)offset / (double)_flipperSpace * MaxScroll);
	}
	public bool IsDraggingState
	{ get { return _isDragging; } }
	private bool IsDraggingThumb
	{ get { return _dragState == ScrollState.Dragging; } }
	private void OnTimerTick(object sender, EventArgs e)
	{
		// The timer stops itself once the press has ended.
		if (!_isDragging)
		{
			_timer.Enabled = false;
			return;
		}
		switch (_dragState)
		{
			case ScrollState.PageScroll:
				_timer.Enabled = false;
				// Flipper offset that centres the thumb under the latest press Y. Re-running
				// BeginPress then normally lands on the thumb and switches to Dragging. Because
				// _isDragging is already set, BeginPress does not re-arm the timer.
				int offset = _pressY - _tUpCap.Height - thumbLength / 2;
				ScrollPosition = OffsetToPosition(offset);
				BeginPress(_pressY);
				break;
			case ScrollState.ScrollDown:
				// The first repeat waits 250 ms; later steps come every 120 ms.
				_timer.Interval = 120;
				ScrollPosition += stepHeight;
				break;
			case ScrollState.ScrollUp:
				_timer.Interval = 120;
				ScrollPosition -= stepHeight;
				break;
			default:
				_timer.Enabled = false;
				break;
		}
	}
	internal void HandlePress(int y)
	{
		BeginPress(y);
		Redraw(true);
	}
	internal void EndDrag(int y)
	{
		_isDragging = false;
		_timer.Enabled = false;
		Redraw(true);
		if (DragEnded != null)
			DragEnded(this);
	}
	internal void MoveDrag(int y)
	{
		if (!_isDragging)
			return;
		// In page mode only the pointer Y is tracked, for the timer's jump. In drag mode the thumb
		// follows the pointer's distance from the press point.
		if (_dragState == ScrollState.PageScroll)
			_pressY = y;
		else if (_dragState == ScrollState.Dragging)
			ScrollPosition = OffsetToPosition(_dragStartOffset + (y - _pressY));
		// Only the thumb and the strip it left behind are repainted, rather than the whole bar.
		DrawThumbDelta();
	}
	public void ScrollHalfPageDown()
	{
		ScrollPosition += pageHeight / 2;
		Redraw(true);
	}
	public void ScrollHalfPageUp()
	{
		ScrollPosition -= pageHeight / 2;
		Redraw(true);
	}
	private void BeginPress(int y)
	{
		bool wasDragging = _isDragging;
		_isDragging = true;
		_pressY = y;
		// The thumb's hit zone is widened by 12 pixels on each side, and upward by the tile
		// overlap. These limits come from the last DrawThumb.
		int pageUpLimit = thumbTop - _flipperOverlap - 12;
		int pageDownStart = _thumbBottom + 12;
		if (DragStarted != null)
			DragStarted(this);
		// Zones are tested top to bottom. The up cap scrolls only when not already at the top;
		// otherwise the press falls through to the page-up or drag tests.
		if (ScrollPosition > 0 && y <= _upCapOffset)
		{
			_dragState = ScrollState.ScrollUp;
			ScrollPosition -= stepHeight;
		}
		else if (y < pageUpLimit)
		{
			_dragState = ScrollState.PageScroll;
			ScrollPosition -= pageHeight;
		}
		else if (y < pageDownStart)
		{
			_dragState = ScrollState.Dragging;
			_dragStartOffset = _flipperOffset;
		}
		else if (y < _downCapOffset)
		{
			_dragState = ScrollState.PageScroll;
			ScrollPosition += pageHeight;
		}
		else
		{
			_dragState = ScrollState.ScrollDown;
			ScrollPosition += stepHeight;
		}
		// Only a fresh press arms the timer, so re-entrant calls from OnTimerTick leave it as it
		// is.
		if (!wasDragging)
		{
			_timer.Interval = 250;
			_timer.Enabled = true;
		}
	}
	internal void Redraw(bool force)
	{
		// Unforced calls repaint only when needsRedraw is set; the AfterRedraw hand-off below runs
		// either way.
		if (force || needsRedraw)
		{
			BeforeRedraw();
			if (_buffer == null)
				return;
			needsRedraw = false;
			using (Graphics g = Graphics.FromImage(_buffer))
			{
				// With nothing to scroll, the buffer is filled with the panel colour and no thumb
				// or caps are drawn.
				if (MaxScroll <= 0)
				{
					g.Clear((Color)_parent.PanelColor);
				}
				else
				{
					iColor background = _isDragging ? ActiveTrackColor : IdleTrackColor;
					g.Clear((Color)background);
					// The thumb is drawn before the caps, so the caps paint over any part of the
					// thumb that reaches them.
					DrawThumb(g);
					g.DrawImage(_tUpCap, new Rectangle(0, 0, _tUpCap.Width, _tUpCap.Height), new Rectangle(0, 0, _tUpCap.Width, _tUpCap.Height), GraphicsUnit.Pixel);
					int downTop = _buffer.Height - _tDownCap.Height;
					g.DrawImage(_tDownCap, new Rectangle(0, downTop, _tDownCap.Width, _tDownCap.Height), new Rectangle(0, 0, _tDownCap.Width, _tDownCap.Height), GraphicsUnit.Pixel);
				}
			}
		}
		AppServices.InvokeOnUiThread(StringTable.Lookup(115114), new Action(AfterRedraw));
	}
	private void DrawThumbDelta()
	{
		using (Graphics g = Graphics.FromImage(_buffer))
		{
			// Captured before DrawThumb, which overwrites _lastThumbTop.
			int previousTop = _lastThumbTop;
			DrawThumb(g);
			if (previousTop == thumbTop)
				return;
			Rectangle vacated;
			// Moving down from 100 to 117 fills rows 100–116 above the thumb. Moving up fills the
			// same height below the thumb's new bottom.
			if (previousTop < thumbTop)
				vacated = new Rectangle(0, previousTop, Width, thumbTop - previousTop);
			else
				vacated = new Rectangle(0, thumbTop + thumbLength, Width, previousTop - thumbTop);
			if (_isDragging)
				g.FillRectangle((SolidBrush)ActiveTrackBrush, vacated);
			else
				g.FillRectangle((SolidBrush)IdleTrackBrush, vacated);
		}
		AfterRedraw();
	}
	private void DrawThumb(Graphics g)
	{
		_lastThumbTop = thumbTop;
		int y = thumbTop;
		g.DrawImage(_tFlipperCapTop, new Rectangle(0, y, _tFlipperCapTop.Width, _tFlipperCapTop.Height), new Rectangle(0, 0, _tFlipperCapTop.Width, _tFlipperCapTop.Height), GraphicsUnit.Pixel);
		y += _tFlipperCapTop.Height;
		int remaining = _flipperMiddleHeight;
		// Positive only when the middle section is shorter than one tile, because then the single
		// tile is pulled upward.
		_flipperOverlap = Math.Max(0, _tFlipper.Height - _flipperMiddleHeight);
		while (remaining > 0)
		{
			if (remaining >= _tFlipper.Height)
			{
				g.DrawImage(_tFlipper, new Rectangle(0, y, _tFlipper.Width, _tFlipper.Height), new Rectangle(0, 0, _tFlipper.Width, _tFlipper.Height), GraphicsUnit.Pixel);
				remaining -= _tFlipper.Height;
				y += _tFlipper.Height;
				continue;
			}
			// The last partial tile is shifted back so it ends exactly at the middle's end,
			// overlapping the previous tile. With middle 25 and tile 10: two full tiles, then y
			// moves back 5 and a full 10-row tile covers rows 15–25.
			int shift = _tFlipper.Height - remaining;
			y -= shift;
			remaining += shift;
			g.DrawImage(_tFlipper, new Rectangle(0, y, _tFlipper.Width, remaining), new Rectangle(0, 0, _tFlipper.Width, remaining), GraphicsUnit.Pixel);
			y += remaining;
			remaining = 0;
		}
		g.DrawImage(_tFlipperCapBottom, new Rectangle(0, y, _tFlipperCapBottom.Width, _tFlipperCapBottom.Height), new Rectangle(0, 0, _tFlipperCapBottom.Width, _tFlipperCapBottom.Height), GraphicsUnit.Pixel);
		if (_isDragging)
		{
			// The highlight extends upward by the overlap so it also covers tile pixels drawn
			// above thumbTop.
			Rectangle highlight = new Rectangle(2, thumbTop + 4 - _flipperOverlap, Width - 5, thumbLength - 8 + _flipperOverlap);
			g.FillRectangle((SolidBrush)_thumbBrush, highlight);
		}
	}
	private void HandleTouchDown(object sender, TouchEventArgs e)
	{
		e.Handled = true;
		Log.Info(StringTable.Lookup(115126), new object[] { e.GetIntermediateTouchPoints(null).Count });
		// Capturing the device keeps move and up events coming when the finger leaves the bar.
		this.CaptureTouch(e.TouchDevice);
		Point point = GetTouchPosition(e);
		HandlePress(point.Y);
	}
	private void HandleTouchUp(object sender, TouchEventArgs e)
	{
		e.Handled = true;
		this.ReleaseTouchCapture(e.TouchDevice);
		Point point = GetTouchPosition(e);
		EndDrag(point.Y);
	}
	private void HandleTouchMove(object sender, TouchEventArgs e)
	{
		e.Handled = true;
		Point point = GetTouchPosition(e);
		MoveDrag(point.Y);
	}
	public void SetBoundsRect(int x, int y, int width, int height)
	{
		SetBounds(x, y, width, height);
	}
	private void BeforeRedraw()
	{ }
	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		base.OnPreviewKeyDown(e);
		if (_parent.OwnerView != null)
			_parent.OwnerView.ProcessKeyDown(e);
	}
	private void AfterRedraw()
	{ }
	private void DrawBuffer(DrawingContext dc)
	{
		if (_buffer != null)
			_buffer.BlitScaledImage(dc, _buffer.Width, Height);
	}
	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		base.OnRenderSizeChanged(sizeInfo);
		// The layout reads cap heights, so it waits until the images are loaded.
		if (_tUpCap != null)
			RecalculateLayout();
	}
	private Point GetTouchPosition(TouchEventArgs e)
	{
		System.Windows.Point position = e.GetTouchPoint(null).Position;
		// Touch points are made local by subtracting Left/Top, without screen scaling. The shared
		// last mouse position is recorded in form-offset coordinates.
		Point point = new Point((int)position.X - Left, (int)position.Y - Top);
		if (OwnerForm != null)
			lorriRo.Forms.iMouseEventArgs.LastMousePosition = new Point(point.X + OwnerForm.Left + Left, point.Y + OwnerForm.Top + Top);
		return point;
	}
	private Point GetMousePosition(MouseEventArgs e)
	{
		System.Windows.Point position = e.GetPosition(null);
		// Mouse positions are divided by the screen scale before being made local.
		Point point = new Point((int)(position.X * Constants.ScreenScaleX_Inv), (int)(position.Y * Constants.ScreenScaleY_Inv));
		return new Point(point.X - Left, point.Y - Top);
	}
	private void HandleMouseUp(object sender, MouseButtonEventArgs e)
	{
		this.ReleaseMouseCapture();
		Point point = GetMousePosition(e);
		EndDrag(point.Y);
	}
	private void HandleMouseMove(object sender, MouseEventArgs e)
	{
		Point point = GetMousePosition(e);
		if (OwnerForm != null)
			lorriRo.Forms.iMouseEventArgs.LastMousePosition = new Point(point.X + OwnerForm.Left + Left, point.Y + OwnerForm.Top + Top);
		MoveDrag(point.Y);
	}
	private void HandleMouseDown(object sender, MouseButtonEventArgs e)
	{
		e.Handled = true;
		this.CaptureMouse();
		Point point = GetMousePosition(e);
		HandlePress(point.Y);
	}
	protected override void OnRender(DrawingContext dc)
	{
		FormBase form = _parent.OwnerView;
		// Nothing is drawn while the owner view is missing or hidden.
		if (form == null || _parent.OwnerView.IsHidden)
			return;
		Redraw(false);
		DrawBuffer(dc);
		base.OnRender(dc);
	}
	static ImageScrollBar()
	{
		// Track colours: the idle colour normally and the active colour while a press is held,
		// also used to fill vacated strips.
		IdleTrackColor = iColor.FromGreyscale(142, 42);
		IdleTrackBrush = ThemeBrush.GetOrCreateFromIColor(IdleTrackColor);
		ActiveTrackColor = iColor.FromGreyscale(96, 12);
		ActiveTrackBrush = ThemeBrush.GetOrCreateFromIColor(ActiveTrackColor);
	}
	/// <summary>
	/// Interaction modes chosen by BeginPress from where the press lands.
	/// </summary>
	public enum ScrollState
	{
		ScrollUp = 0,
		ScrollDown = 1,
		PageScroll = 2,
		Dragging = 3
	}
}
