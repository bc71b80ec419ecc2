/*
 * A scrollable WPF panel that holds a list of ControlBase elements, paints them into an off-screen
 * bitmap and blits that bitmap in OnRender. Mouse and touch input go through OnPressStarted,
 * OnPressMoved and OnPressEnded. These move ViewportOffset, which is stored in the companion
 * ImageScrollBar, and measure scrollVelocity. A 10 ms timer created by SetAnimationEnabled(true)
 * runs OnAnimationTick, which coasts, decays and pulls back overscroll. RequestRedraw builds a
 * RenderJob that, under SyncRoot, shifts the existing image and repaints only the uncovered strip,
 * then queues a visual invalidate on the UI thread. Element callbacks arrive through
 * FieldNotifier, are raised as events on this panel, and are then passed on to ParentHost.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Drawing;

using lorriRo;
using lorriRo.Controls;

partial class ContentPanel2 : UserControl_Win, Container2, FieldNotifier
{
	/// <summary>
	/// The three shorter constructors supply DefaultBackColor and/or touch off (false) and chain to
	/// the full constructor.
	/// </summary>
	public ContentPanel2( IForm parentForm, int rectX, int rectY, int width, int height)
		:this( parentForm, rectX, rectY, width, height, DefaultBackColor ) {
	}

	public ContentPanel2( IForm parentForm, int rectX, int rectY, int width, int height, bool bTouchEnabled )
		:this( parentForm, rectX, rectY, width, height, DefaultBackColor, bTouchEnabled ) {
	}

	public ContentPanel2( IForm parentForm, int rectX, int rectY, int width, int height, iColor bkgndColor )
		:this( parentForm, rectX, rectY, width, height, bkgndColor, false ) {
	}

	/// <summary>
	/// Order matters: OwnerView must be set before HookEvents so the owner's KeyDown can be hooked.
	/// IsTouchDriven must be set before InitializeLayout, because ApplyLayout picks the scroll bar
	/// width and creates the bar from it. A parentForm that is not a FormBase or a FieldNotifier
	/// leaves the matching field null.
	/// </summary>
	public ContentPanel2( IForm parentForm, int rectX, int rectY, int width, int height, 
		iColor bkgndColor, bool bTouchEnabled )
	{
		OwnerView = parentForm as FormBase;
		ParentHost = parentForm as FieldNotifier;
		IsTouchDriven = bTouchEnabled;
		HookEvents();
		InitializeLayout(rectX, rectY, width, height, bkgndColor);
	}

	/// <summary>
	/// Subscribes once for the type, not per instance, so only the panel held in ActiveInstance is
	/// refreshed.
	/// </summary>
	static ContentPanel2() {
		AppState.NightModeChanged += OnRefreshRequested;
	}

	/// <summary>
	/// Set by SetAnimationEnabled(true). SetAnimationEnabled(false) clears it only if it still
	/// points at this panel, so the most recently enabled panel wins.
	/// </summary>
	public static ContentPanel2 ActiveInstance { get; private set; }

	/// <summary>
	/// RequestRedraw holds this lock while RenderJob.Render draws into the bitmap.
	/// </summary>
	public readonly object SyncRoot = new object();
	int scrollbarWidth;
	public int ScrollbarWidth { get { return scrollbarWidth; } private set { scrollbarWidth = value; } }

	/// <summary>
	/// When true, RenderJob draws the scroll thumb into the bitmap while dragging or when it reuses
	/// the shifted image.
	/// </summary>
	public bool IsSnapping = false;
	/// <summary>
	/// InertiaEnabled and IsFastMode are read when choosing the opening fling in RequestRedraw;
	/// IsFastMode also zeroes the fling slowdown in OnAnimationTick.
	/// </summary>
	public bool InertiaEnabled = true;
	public bool IsFastMode = false;
	/// <summary>
	/// Speed in pixels per second below which velocity is zeroed, both on release and while
	/// coasting.
	/// </summary>
	public static int StopThreshold = 120;

	public bool IsScrollBarVisible { get { return ScrollBar.Visible; } set { ScrollBar.Visible = value; } }

	/// <summary>
	/// Scroll bar widths: GetMargin returns CollapsedMargin for touch-driven panels and
	/// ExpandedMargin otherwise.
	/// </summary>
	public const int ExpandedMargin = 42;
	public const int CollapsedMargin = 9;
	/// <summary>
	/// ApplyVisibility resets this to a measured line height plus 4.
	/// </summary>
	public int HeaderHeight = 26;

	public static readonly iColor DefaultBackColor = new iColor( iColors.Gray_Lighter3, iColors.Black );
	public static BitmapFont TextMeasurer = FontScaling.Font14Bold;
	/// <summary>
	/// renderBitmap is the off-screen image of the visible area; EnsureRenderTarget recreates it
	/// whenever the panel size changes.
	/// </summary>
	Bitmap renderBitmap;
	Bitmap spareBitmap;
	bool touchDriven;
	public bool IsTouchDriven { get { return touchDriven; } private set { touchDriven = value; } }

	/// <summary>
	/// DisposeBuffers skips disposing renderBitmap when it is this shared bitmap.
	/// </summary>
	static Bitmap sharedBitmap;

	bool dragging;
	public bool IsDragging { get { return dragging; } }
	/// <summary>
	/// ViewportOffset and pointer Y captured at press time; OnPressMoved derives every later offset
	/// from these two values.
	/// </summary>
	int dragStartOffset;
	int dragStartY;

	List<ControlBase> elements = new List<ControlBase>();
	public List<ControlBase> Elements { get { return elements; } }

	ControlBase lastElement;
	/// <summary>
	/// Height of the content: lastElement.Bottom + 5, or -1 when nothing has been added.
	/// RequestRedraw copies it into ScrollBar.ViewportHeight.
	/// </summary>
	int ContentBottom {
		get {
			if ( lastElement != null ) {
				return lastElement.Bottom+5;
			}

			return -1;
		}
	}

	iColor panelColor;
	public iColor PanelColor {
		get { return panelColor; }
		// Both are set so that RequestRedraw's comparison of BackColor with
		// panelColor.CurrentColor matches afterwards.
		set {
			panelColor = value; 
			BackColor = value;
		}
	}

	ImageScrollBar scrollBar;
	FormBase ownerView;

	/// <summary>
	/// TickCount when the measured velocity first dropped to zero while scrollVelocity was still
	/// nonzero; -1 when no stall is in progress.
	/// </summary>
	int stallStartTick = -1;

	/// <summary>
	/// A press waiting for CheckPendingGesture to decide whether it is a tap on an element or the
	/// start of a drag.
	/// </summary>
	Nullable<DragState> pendingGesture;

	bool scrollBarDragging;
	bool animating;
	bool inTick;
	Time flingStartTime;

	/// <summary>
	/// Lets OnAnimationTick notice a held drag that has stayed at one offset for more than 120 ms.
	/// The value int.MinValue marks that this stop has already been handled.
	/// </summary>
	int lastStillOffset = int.MaxValue;
	int stillSinceTick = -1;
	internal bool isFlinging;

	/// <summary>
	/// lastPoint, lastMoveTime, lastElapsed and lastDeltaY hold the previous move sample for
	/// TrackVelocity.
	/// </summary>
	System.Drawing.Point lastPoint;
	Time lastMoveTime;
	int lastElapsed;
	int lastDeltaY;
	/// <summary>
	/// Pixels per second. In the coast branch a positive value lowers the offset (nAniAmnt is
	/// subtracted); the fling branch adds it to the offset once per tick.
	/// </summary>
	internal float scrollVelocity;
	ITimer animationTimer;
	ControlBase pressedElement;
	ThemeBrush backgroundBrush;
	bool initialScrollDone;
	public FieldNotifier ParentHost;
	bool touchActive;

	/// <summary>
	/// lastTickCount marks the start of the next animation interval. lastRenderedOffset is the
	/// offset currently drawn in renderBitmap, and starting at -9999 makes the first delta nonzero.
	/// </summary>
	int lastTickCount = -1;
	int lastRenderedOffset = -9999;

	/// <summary>
	/// Marks the active panel's scroll bar for redraw and invalidates it so it repaints.
	/// </summary>
	static void OnRefreshRequested() {
		ContentPanel2 active = ActiveInstance;
		if ( active != null ) {
			ActiveInstance.ScrollBar.needsRedraw = true;
			ActiveInstance.ScrollBar.Invalidate();
		}
	}

	/// <summary>
	/// Touch-driven panels get the narrow bar: true gives 9, false gives 42.
	/// </summary>
	public static int GetMargin( bool touchDriven ) {
		return touchDriven ? CollapsedMargin : ExpandedMargin;
	}

	/// <summary>
	/// AddElement, AddControl, AddChild and Add all go through AttachElement. The cast back to T
	/// cannot fail because the same object is returned.
	/// </summary>
	public T AddElement<T>(T control) where T : ControlBase {
		return AttachElement(control) as T;
	}

	public T AddControl<T>(T control) where T : ControlBase {
		return AttachElement(control) as T;
	}

	public T AddChild<T>(T control) where T : ControlBase { return AddControl(control); }
	public bool KeypadShown { get; set; }

	// Other names callers use for members above.
	public float ScrollVelocity { get { return scrollVelocity; } }
	public int ScrollPosition { get { return ViewportOffset; } set { ViewportOffset = value; } }
	public iColor BackgroundColor { get { return PanelColor; } set { PanelColor = value; } }
	public List<ControlBase> Controls { get { return Elements; } }

	/// <summary>Adds a line of text below the panel's content and redraws.</summary>
	public LabelLayer ShowMessage( string text ) {
		// The text spans the panel width minus 5 px on each side, and its height is the measured
		// wrapped height plus 4. It is placed 5 px below ContentBottom, which already includes a 5
		// px gap. Example: last Bottom 100 gives ContentBottom 105 and a label top of 110. With no
		// content ContentBottom is -1, so Math.Max puts the label at y 5.
		int width = Width - 10;
		int height = TextMeasurer.MeasureScaled( text, width, 1f ).Height + 4;
		LabelLayer label = AddControl( new LabelLayer( text, new System.Drawing.Rectangle( 5, Math.Max( 5, ContentBottom + 5 ), width, height ),
			0, TextMeasurer, null, iColors.UI.ButtonText ) );
		RequestRedraw( "ShowMessage" );
		return label;
	}
	public T Add<T>(T control) where T : ControlBase { return AddControl(control); }

	public ControlBase AttachElement( ControlBase uiElement ) {
		// lastElement is the element with the greatest Bottom + 5, which becomes ContentBottom. On a
		// tie, the earlier element is kept.
		int bottom = uiElement.Bottom + 5;
		int controlStartValue = ContentBottom;
		if ( controlStartValue < bottom ) {
			lastElement = uiElement;
		}


		// Insertion order matters. RenderJob draws in list order, so later elements paint over
		// earlier ones, and FindElementAt scans from the end, so later elements also win
		// overlapping hits.
		elements.Add( uiElement );
		uiElement.Parent = this;
		return uiElement;
	}

	void InitializeLayout( int x, int y, int width, int height, iColor bkgndColor ) {
		// ApplyLayout creates scrollBar on first use, so the handlers below can only be attached
		// after it runs.
		ApplyLayout( x, y, width, height );
		PanelColor = bkgndColor;
		scrollBar.PositionChanged += OnScrollPositionChanged;
		scrollBar.DragStarted += OnScrollDragStarted;
		scrollBar.DragEnded += OnScrollDragEnded;
		scrollBar.BackColor = bkgndColor;
	}

	/// <summary>
	/// EnsureRenderTarget builds a fresh bitmap on the next BeginDraw once renderBitmap is null.
	/// </summary>
	public void DisposeBuffers() {
		if ( renderBitmap != null ) {
			if ( renderBitmap != sharedBitmap ) {
				renderBitmap.Dispose();
				renderBitmap = null;
			}
		}
		if ( spareBitmap != null ) {
			spareBitmap.Dispose();
		}
		spareBitmap = null;
	}

	/// <summary>
	/// Redraws only when the bar's position differs from the offset already rendered, so events
	/// that echo the last render do nothing.
	/// </summary>
	private void OnScrollPositionChanged( object sender, EventArgs e ) {
		if ( ViewportOffset != lastRenderedOffset ) {
			RequestRedraw( "Enable" );
			ScrollBar.Invalidate();
		}
	}

	/// <summary>
	/// Grabbing the scroll bar stops any coasting.
	/// </summary>
	void OnScrollDragStarted( ImageScrollBar scrollBar ) {
		if ( scrollVelocity != 0.0f ) {
			scrollVelocity = 0.0f;
		}
	}

	void OnScrollDragEnded( ImageScrollBar scrollBar ) {
		RequestRedraw( "SnapToBound" );
	}

	/// <summary>
	/// Reads come from scrollBar.ScrollPosition, but writes go to PendingOffset, which is also what
	/// the coast step in OnAnimationTick starts from. Setting the current value again is ignored.
	/// </summary>
	public int ViewportOffset {
		get { return scrollBar.ScrollPosition; }
		set {
			if ( scrollBar.ScrollPosition == value ) {
				return;
			}
			scrollBar.PendingOffset = value;
		}
	}

	public ImageScrollBar ScrollBar {
		get { return scrollBar; }
	}

	internal FormBase OwnerView {
		get { return ownerView; }
		set { ownerView = value; }
	}

	/// <summary>
	/// The panel takes the given width minus the bar width, and the bar sits flush at its right
	/// with the same top and height. Example: width 400, touch-driven, gives a panel 391 wide and a
	/// bar at x + 391, 9 wide. The bar and its width are fixed on the first call.
	/// </summary>
	public void ApplyLayout( int x, int y, int width, int height ) {
		if ( scrollBar == null ) {
			ScrollbarWidth = GetMargin( IsTouchDriven );
			scrollBar = new ImageScrollBar( this, IsTouchDriven );
		}
		int dx = width - ScrollbarWidth;
		SetLocationAndSize( x, y, dx, height );
		scrollBar.SetBoundsRect( x + dx, y, ScrollbarWidth, height );
	}

	/// <summary>
	/// The caller owns the returned Graphics and must dispose it; RenderJob does so in a finally
	/// block.
	/// </summary>
	public System.Drawing.Graphics BeginDraw() {
		EnsureRenderTarget();
		return System.Drawing.Graphics.FromImage( renderBitmap );
	}

	/// <summary>
	/// A replaced bitmap is left undisposed for 1200 ms through the platform's delayed action
	/// rather than being disposed at once.
	/// </summary>
	void EnsureRenderTarget() {
		if ( renderBitmap == null || renderBitmap.Height != Height || renderBitmap.Width != Width ) {

			if ( renderBitmap != null ) {
				lorriRo.Log.Warn( "ListViewGL.GetBmpRenderTarget - RecreateBmp - {0} x {1}",
					renderBitmap.Width, renderBitmap.Height );
				lorriRo.Platform.Instance.ExecuteDelayedAction(
					Time.FromMilliseconds( 1200 ), renderBitmap.Dispose );
			}
			renderBitmap = new Bitmap( Width, Height, Bitmaps.PixelFormat );
			int hashCode = GetHashCode();
			lorriRo.Log.Info( "ListViewGL.GetBmpRenderTarget - 2012-01-06 - Control {0} ({1}) - New size {2}, {3} / {4}",
				OwnerView, hashCode, Width, Height, renderBitmap != null ? renderBitmap.Width : -1 );
		}
	}

	/// <summary>
	/// MarkIdleIfStopped sets this to force a full repaint instead of a shifted image;
	/// RenderJob.Render clears it.
	/// </summary>
	public bool NeedsRedraw {
		get { return needsRedraw; }
		set {
			if ( needsRedraw != value ) {
				needsRedraw = value;
			}
		}
	}
	bool needsRedraw;

	/// <summary>
	/// Flow: sync the scroll range with the content, maybe start the opening fling, measure how far
	/// the view moved since the last render, render under SyncRoot, then queue a visual invalidate.
	/// A disposed or hidden panel returns early, after IsInteractive and lastTickCount have already
	/// been reset.
	/// </summary>
	public void RequestRedraw( string why) {
		IsInteractive = false;
		PrepareChildren();
		lastTickCount = Environment.TickCount;

		if ( BackColor != panelColor.CurrentColor ) {
			BackColor = PanelColor;
		}

		RenderJob job = new RenderJob();
		job.Owner = this;

		if ( IsDisposed || !Visible ) {
			return;
		}

		if ( ScrollBar.ViewportHeight != this.ContentBottom ) {
			ScrollBar.ViewportHeight = this.ContentBottom;
		}

		// Opening fling, at most once per panel, only with a hidden bar and inertia on. Normal
		// mode jumps to MaxScroll and starts after 700 ms; fast mode jumps to -2 × Height and
		// starts after 40 ms. flingStartTime holds OnAnimationTick back until then.
		if ( ScrollBar.MaxScroll > 10 ) {
			if ( !initialScrollDone ) {
				initialScrollDone = true;
				if ( !IsScrollBarVisible && InertiaEnabled ) {
					if ( !IsFastMode ) {
						ViewportOffset = ScrollBar.MaxScroll;
					} else {
						ViewportOffset = -2 * Height;
					}
					isFlinging = true;
					int delay = IsFastMode ? 40 : 700;
					flingStartTime = Time.ApplicationTime + Time.FromMilliseconds( delay );
				}
			}
		}

		// Example: rendered at 100 and now at 130 gives ScrollDelta 30, and lastRenderedOffset
		// becomes 130.
		job.Gap = ViewportOffset;
		job.ScrollDelta = job.Gap - lastRenderedOffset;
		lastRenderedOffset = job.Gap;
		job.FillHeight = Height;

		// The old image is shifted and reused only when the view moved or is coasting, no full
		// redraw was requested, and a bitmap already exists. Otherwise the whole height is
		// repainted.
		job.HasImage = ( job.ScrollDelta != 0 || scrollVelocity != 0.0f ) && !NeedsRedraw && renderBitmap != null;

		OnViewChanged( job.HasImage );

		if ( backgroundBrush == null ) {
			backgroundBrush = ThemeBrush.GetOrCreateFromIColor( PanelColor );
		}

		DebugTimer.StartEvent( "ListViewGL.UpdateChildren - After Lock" );

		lorriRo.Lock.Execute( SyncRoot, "ListViewGL.UpdateChildren", job.Render );

		DebugTimer.EndEvent( "ListViewGL.UpdateChildren - After Lock" );

		// IsInteractive was cleared on entry, so this renders again only if something set it
		// during this pass.
		if ( IsInteractive ) {
			RequestRedraw( "UpdateChildrenFlags" );
		}
	}

	bool isMultiTouch;

	/// <summary>
	/// Presses are ignored while a different modal form is shown. With an active scroll bar, a
	/// press in the rightmost 36 px drags the bar instead of the content.
	/// </summary>
	protected virtual void OnPressStarted( int nX, int nY ) {
		IForm activeForm = FormBase.ModalForm;
		if ( activeForm != null && OwnerView != activeForm ) {
			return;
		}

		if ( ScrollBar.IsActive && nX > Width - 36 ) {
			scrollBarDragging = true;
			ScrollBar.HandlePress( nY );
			return;
		}

		isFlinging = false;

		System.Drawing.Point ptNow = lorriRo.Platform.Instance.MousePosition;
		// Only a slow or stopped list can press an element; the tap check is scheduled 70 ms out.
		// A press that interrupts coasting at 12 px/s or more just stops the coast and starts a
		// drag.
		if ( Math.Abs( scrollVelocity ) < 12f ) {
			pendingGesture = new DragState { StartX = nX, StartY = nY, StartPoint = ptNow, StartVelocity = scrollVelocity };
			lorriRo.Platform.Instance.ExecuteDelayedAction( Time.FromMilliseconds( 70 ), CheckPendingGesture );
		}

		dragging = true;
		lastTickCount = Environment.TickCount;
		lastPoint = new System.Drawing.Point( nX, nY );
		scrollVelocity = 0.0f;
		dragStartOffset = scrollBar.ScrollPosition;
		dragStartY = nY;
	}

	/// <summary>
	/// Release order: end a bar drag; resolve any pending tap check now; drop velocity if the last
	/// move is over 250 ms old or slower than StopThreshold; release a pressed element; and if
	/// nothing will coast, redraw so the final position is rendered.
	/// </summary>
	protected virtual void OnPressEnded( lorriRo.Time time, int nX, int nY ) {
		isMultiTouch = false;

		if ( scrollBarDragging ) {
			scrollBarDragging = false;
			ScrollBar.EndDrag( nY );
			return;
		}

		if ( pendingGesture.HasValue ) {
			CheckPendingGesture();
		}
		if ( time.Milliseconds - lastMoveTime.Milliseconds > 250 ) {
			scrollVelocity = 0.0f;
		}
		if ( Math.Abs( scrollVelocity ) < StopThreshold ) {
			scrollVelocity = 0.0f;
		}
		if ( !dragging ) {
			return;
		}
		dragging = false;

		if ( pressedElement != null ) {
			ControlBase element = pressedElement;
			pressedElement = null;
			element.ReleaseAt( nX, nY );
		}

		if ( scrollVelocity == 0.0f ) {
			RequestRedraw( StringTable.Lookup( 116256 ) );
		}
	}

	/// <summary>
	/// Moves are dropped during multi-touch, and a content drag postpones the map render. The
	/// offset follows the pointer from the press point. Example: a press at y 200 with offset 50,
	/// then a move to y 150, gives offset 100.
	/// </summary>
	protected virtual void OnPressMoved( lorriRo.Time time, int nX, int nY ) {
		if ( isMultiTouch ) {
			return;
		}

		if ( scrollBarDragging ) {
			ScrollBar.MoveDrag( nY );
			return;
		}

		if ( dragging ) {
			DeferMapRender( "OnMouseMove" );
		}

		if ( pressedElement != null ) {
			pressedElement.MoveTo( nX, nY );
		}
		if ( !dragging && pressedElement == null ) {
			return;
		}

		int dY = dragStartY - nY;
		ViewportOffset = dragStartOffset + dY;
		TrackVelocity( time, nX, nY );
	}

	/// <summary>
	/// Runs from the 70 ms delayed action or at release, whichever comes first; clearing
	/// pendingGesture makes the later call a no-op. Pointer travel is compared squared: under 10 px
	/// (15 px on small screens) the element under the start point is pressed.
	/// </summary>
	void CheckPendingGesture() {
		if ( !pendingGesture.HasValue ) {
			return;
		}
		DragState q = pendingGesture.Value;
		pendingGesture = null;

		System.Drawing.Point ptNow = lorriRo.Platform.Instance.MousePosition;
		System.Drawing.Point ptThen = q.StartPoint;
		int x = ptNow.X - ptThen.X;
		int y = ptNow.Y - ptThen.Y;

		int dist = x * x + y * y;

		// Don't assume that this gesture will precede a flick - watch for the flick
		int nRequiredDistance = lorriRo.Constants.IsSmallScreen ? 15 * 15 * 1 : 10 * 10;
		if ( !dragging ) {
			return;
		}
		if ( dist < nRequiredDistance ) {
			pressedElement = FindElementAt( q.StartX, q.StartY );
			if ( pressedElement != null ) {
				pressedElement.PressAt( q.StartX, q.StartY );
				RequestRedraw( "GestureCouldBeFlick" );
			}
		}
	}

	/// <summary>The Enter key was pressed in the panel.</summary>
	public event Action EnterPressed;

	/// <summary>
	/// Velocity is 1000 × dy / elapsed ms. Example: 20 px in 50 ms gives 400 px/s.
	/// </summary>
	private void TrackVelocity( lorriRo.Time time, int nX, int nY ) {
		isFlinging = false;

		Time.UpdateApplicationTime();

		int nTransY2 = nY - lastPoint.Y;

		int tickCountNow = Environment.TickCount;

		int nElapsedValue = ( int ) ( time.Milliseconds - lastMoveTime.Milliseconds );

		// Some devices or configurations will generate movement without elapsed time, such as
		// the mouse. We have no velocity information without any time element.
		// So we simulate it here.
		if ( nElapsedValue == 0 || nElapsedValue < 70 && Math.Abs( nTransY2 ) < 10 )
		{
			if ( lastElapsed < 40 ) { lastElapsed = 40; }
			nElapsedValue = lastElapsed;
			nTransY2 = lastDeltaY + nTransY2;
		}

		// ComputeVelocity takes the raw move since lastPoint; the summed nTransY2 is only stored
		// into lastDeltaY.
		int nPixelsVelocity = ComputeVelocity( nY, lastPoint.Y, nElapsedValue );

		// A measured velocity of zero that lasts over 180 ms of TickCount, while the panel is
		// still moving, stops the coast.
		if ( nPixelsVelocity == 0 && scrollVelocity != 0.0f ) {
			if ( stallStartTick == -1 )
				stallStartTick = tickCountNow;
			else {
				if ( ( tickCountNow - stallStartTick ) > 180 ) {
					scrollVelocity = 0.0f;
				}
			}
		} else {
			stallStartTick = -1;
		}

		// A sample in the opposite direction zeroes velocity. A slower sample blends in at 2/8
		// weight, and a faster one replaces the value. Example: current 800 and sample 400 give
		// (800 + 4800) / 8 = 700.
		if ( nPixelsVelocity * scrollVelocity < 0f ) {
			scrollVelocity = 0.0f;
		} else if( Math.Abs(nPixelsVelocity) < Math.Abs(scrollVelocity) ) {
			// Smooth out
			scrollVelocity = ( 2 * nPixelsVelocity + 6f * scrollVelocity ) / 8f;
		} else {
			scrollVelocity = nPixelsVelocity;
		}

		lastPoint = new System.Drawing.Point( nX, nY );

		lastDeltaY = nTransY2;
		lastMoveTime = time;
		lastElapsed = nElapsedValue;
	}

	/// <summary>
	/// Pushes the AviationMap's next render and image combine 300 ms out, so continuous scrolling
	/// keeps postponing them.
	/// </summary>
	private void DeferMapRender( string why ) {
		lorriRo.AviationMap.SetEarliestTimeForNextRender( why, 300 );
		lorriRo.AviationMap.Instance.ImageManager.EarliestTimeToCombine = Time.ApplicationTime + Time.FromMilliseconds( 300 );
	}

	/// <summary>
	/// inTick blocks re-entry. A held drag only watches for a pause. Velocity, overscroll or a
	/// fling advance the offset by elapsed time. Otherwise the tick issues one redraw after an
	/// animation ends.
	/// </summary>
	private void OnAnimationTick() {
		const int maxAnimationTime = 200;

		if ( inTick ) {
			return;
		}

		try {
			inTick = true;

			if ( dragging || scrollBar.IsDraggingState ) {
				DeferMapRender( "TransYRenderlimitReached" );

				lastElapsed = -1;

				int nowTickCount = Environment.TickCount;

				// A pointer held still for more than 120 ms zeroes velocity and redraws once;
				// int.MinValue stops this repeating until the offset changes.
				if ( lastStillOffset == ViewportOffset ) {
					int x = nowTickCount - stillSinceTick;
					if ( x > 120 && stillSinceTick != int.MinValue ) {
						scrollVelocity = 0.0f;

						RequestRedraw( "SnapToBound45" );

						stillSinceTick = int.MinValue;
					}
				} else {
					stillSinceTick = nowTickCount;
					lastStillOffset = ViewportOffset;
				}

				return;
			}

			if ( scrollVelocity != 0.0f || scrollBar.IsOverscrolled || isFlinging ) {
				DeferMapRender( "SnapToBoundNoMomentumForArrows" );

				// Decay base per 400 ms: 0.42 while in range, and 0.012 when past either end, so
				// overscroll damps much faster.
				double dc = ( ( scrollBar.IsOverscrolled ? 0.012 : 0.42 ) );
				animating = true;

				int nowTickCount = Environment.TickCount;

				// A step of zero or more than 200 ms only resets the clock, so a late timer does
				// not cause a jump.
				int i = nowTickCount - lastTickCount;
				if ( i == 0 || i > maxAnimationTime ) {
					lastTickCount = nowTickCount;
					return;
				}

				if ( flingStartTime.Milliseconds > 0 ) {
					if ( Time.ApplicationTime < flingStartTime ) {
						lastTickCount = nowTickCount;
						return;
					}
					flingStartTime.Milliseconds = 0;
				}
				// Fling: velocity drops each tick by Constants.Height × ms × 0.00012 (zero in fast
				// mode) and is added directly to the offset. Example: Height 800 and a 10 ms step
				// remove round(0.96) = 1. Going below zero ends the fling with doubled velocity,
				// which the coast branch then damps.
				if ( isFlinging ) {
					double dd = ( IsFastMode ) ? 0 : 0.00012;
					scrollVelocity -= (int) Math.Round( Constants.Height * i * dd );
					int offset = ViewportOffset + (int) scrollVelocity;
					if ( offset < 0 ) {
						scrollVelocity *= 2;
						isFlinging = false;
					}
					ViewportOffset = offset;
				} else {
					// Coast: the offset moves by velocity × ms / 1000, and velocity is scaled by
					// dc^(ms/400). Example: 1000 px/s over 10 ms moves 10 px, with a multiplier of
					// 0.42^0.025 ≈ 0.979.
					int nAniAmnt = (int) Math.Round( (double) ( i * scrollVelocity / 1000f ) );

					float nMult = (float) Math.Pow( dc, i / 400d );

					scrollVelocity *= nMult;

					int nPostNow = scrollBar.PendingOffset - nAniAmnt;

					// Past either end, the overshoot minus 1 px is scaled by the same multiplier
					// each tick, pulling back toward MaxScroll or 0. Example: 40 px past MaxScroll
					// with a multiplier of about 0.9 gives 35.
					if ( !dragging ) {
						if ( nPostNow > scrollBar.MaxScroll ) {
							int nUncon = nPostNow - scrollBar.MaxScroll;
							nUncon--;
							nUncon = (int) ( nUncon * nMult );
							nPostNow = scrollBar.MaxScroll + nUncon;
						} else if ( nPostNow < 0 ) {
							nPostNow = -( (int) ( ( -nPostNow - 1 ) * nMult ) );
						}
					}
					ViewportOffset = nPostNow;
				}

				// Below StopThreshold the coast ends; the next tick finds no motion and, because
				// animating is set, issues the final redraw.
				if ( Math.Abs( scrollVelocity ) < StopThreshold && scrollVelocity != 0.0f && !isFlinging ) {
					scrollVelocity = 0.0f;
				}


			} else {
				if ( animating ) {
					animating = false;
					RequestRedraw( "endAnimation" );
				}
			}

		} catch ( Exception ex ) {
			// Exceptions are logged, and the finally block clears inTick so later ticks still run.
			Log.Error( "ListViewGL.OnTick2 - Exception - {0} - {1}", scrollVelocity, ex );
		} finally {
			inTick = false;
		}
	}

	/// <summary>
	/// Integer math truncates toward zero. TrackVelocity replaces a zero elapsed time with at least
	/// 40 before calling this.
	/// </summary>
	private int ComputeVelocity( int current, int previous, int elapsed ) {
		int delta = current - previous;
		return 1000 * delta / elapsed;
	}

	/// <summary>
	/// Enabling creates the 10 ms timer once through OwnerView and makes this panel ActiveInstance.
	/// Disabling also empties Elements and forgets lastElement, so content must be added again
	/// afterwards.
	/// </summary>
	public void SetAnimationEnabled( bool enabled ) {
		if ( enabled ) {
			if ( animationTimer == null ) {
				animationTimer = OwnerView.MakeTimer( true, 10, OnAnimationTimer );
			}
			animationTimer.Enabled = true;
			ActiveInstance = this;
			return;
		}

		if ( animationTimer != null ) {
			animationTimer.Enabled = false;
		}
		if ( ActiveInstance == this ) {
			ActiveInstance = null;
		}
		if ( Elements != null ) {
			Elements.Clear();
		}
		lastElement = null;
	}

	private void OnAnimationTimer( object sender, EventArgs e ) {
		OnAnimationTick();
	}

	private ControlBase FindElementAt( int x, int y ) {
		// Turns a view y into a content y, then tests a square of side 2 × ClickMargin + 1 around
		// the point. Example: ClickMargin 5, a tap at (20, 30) and offset 100 give the rectangle
		// (15, 125, 11, 11).
		y += ViewportOffset;
		int margin = lorriRo.Constants.ClickMargin;
		System.Drawing.Rectangle hitRect = new System.Drawing.Rectangle( x - margin, y - margin, 2 * margin + 1, 2 * margin + 1 );
		for ( int i = elements.Count - 1; i >= 0; i-- ) {
			ControlBase hit = HitTest( elements[i], hitRect );
			if ( hit != null ) {
				return hit;
			}
		}
		return null;
	}

	private ControlBase HitTest( ControlBase element, System.Drawing.Rectangle rect ) {
		// Elements with HitTestCenter are tested only at the centre point of the box.
		if ( element.HitTestCenter ) {
			// For the 11 × 11 box at x 15, the centre is 15 + 5 = 20, which is the original tap
			// point.
			int centerX = rect.X + ( rect.Width >> 1 );
			int centerY = rect.Y + ( rect.Height >> 1 );
			rect = new System.Drawing.Rectangle( centerX, centerY, 1, 1 );
		}

		// Children are tested first, in coordinates relative to the parent's Area origin. The
		// parent itself counts only when IsSelectable and Enabled hold and it is visible.
		if ( element.Children != null && element.Children.Count > 0 ) {
			System.Drawing.Rectangle bounds = element.Bounds;
			if ( bounds.IntersectsWith( rect ) ) {
				System.Drawing.Rectangle origin = element.Area;
				System.Drawing.Rectangle local = rect;
				local.X -= origin.Left;
				local.Y -= origin.Top;
				for ( int i = element.Children.Count - 1; i >= 0; i-- ) {
					ControlBase hit = HitTest( element.Children[i], local );
					if ( hit != null ) {
						return hit;
					}
				}
			}
		}

		if ( !element.IsSelectable || !element.Enabled || !element.Visible ) {
			return null;
		}
		System.Drawing.Rectangle elementBounds = element.Bounds;
		if ( elementBounds.IntersectsWith( rect ) ) {
			return element;
		}
		return null;
	}

	bool interactive;
	bool panEnabled;
	bool frozen;
	public bool IsInteractive {
		get { return interactive; }
		set { interactive = value; }
	}

	public bool IsPanEnabled {
		get { return panEnabled; }
		set { panEnabled = value; }
	}

	public bool IsFrozen {
		get { return frozen; }
		set { frozen = value; }
	}

	/// <summary>
	/// Raised only on renders that reuse the shifted image, that is on scroll frames, not on full
	/// repaints.
	/// </summary>
	protected virtual void OnViewChanged( bool hasImage ) {
		if ( hasImage ) {
			if ( ViewChanged != null ) {
				ViewChanged( this );
			}
		}
	}

	public event Action<ContentPanel2> ViewChanged;

	/// <summary>
	/// Makes the next RequestRedraw repaint the whole height instead of shifting the old image.
	/// </summary>
	public void MarkIdleIfStopped() {
		if ( scrollVelocity == 0.0f && !dragging ) {
			NeedsRedraw = true;
		}
	}

	/// <summary>
	/// Draws a 10 px red bar along the bitmap's right edge at the scroll bar's current thumb
	/// position.
	/// </summary>
	private void DrawScrollThumb( System.Drawing.Graphics graphics ) {
		ScrollBar.RecalculateLayout();
		int top = ScrollBar.thumbTop;
		int length = ScrollBar.thumbLength;
		graphics.FillRectangle( ColorPalette.Red, new System.Drawing.Rectangle( Width - 10, top, 10, length ) );
	}

	/// <summary>
	/// Resets to the top, re-measures HeaderHeight and removes all elements; a hidden panel is
	/// skipped unless force is set.
	/// </summary>
	public void ApplyVisibility( bool force ) {
		if ( !Visible && !force ) {
			return;
		}
		scrollBar.PendingOffset = 0;
		ViewportOffset = 0;
		HeaderHeight = TextMeasurer.MeasureLine( StringTable.Lookup( 29601 ) ).Height + 4;
		ClearControls();
		Invalidate();
	}

	/// <summary>
	/// The FieldNotifier callbacks map element redraw requests onto RequestRedraw. Focus, blur,
	/// drag and key-up raise this panel's matching event first, then pass to ParentHost if one is
	/// set.
	/// </summary>
	void FieldNotifier.NotifyHosts( params ControlBase[] changed ) {
		RequestRedraw( StringTable.Lookup( 114987 ) );
	}

	void FieldNotifier.RequestRedraw() {
		RequestRedraw( StringTable.Lookup( 116540 ) );
	}

	void FieldNotifier.OnKeyFocus( ControlBase element, int x, int y ) {
		OnElementPressed( element, x, y );
		if ( ParentHost != null ) {
			ParentHost.OnKeyFocus( element, x, y );
		}
	}

	protected virtual void OnElementPressed( ControlBase element, int x, int y ) {
		if ( ElementPressed != null ) {
			ElementPressed( element, x, y );
		}
	}

	public event Action<ControlBase, int, int> ElementPressed;

	void FieldNotifier.OnKeyBlur( ControlBase element, int x, int y ) {
		OnElementReleased( element, x, y );
		if ( ParentHost != null ) {
			ParentHost.OnKeyBlur( element, x, y );
		}
	}

	protected virtual void OnElementReleased( ControlBase element, int x, int y ) {
		if ( ElementReleased != null ) {
			ElementReleased( element, x, y );
		}
	}

	public event Action<ControlBase, int, int> ElementReleased;

	void FieldNotifier.OnKeyDrag( ControlBase element, int x, int y ) {
		OnElementDragged( element, x, y );
		if ( ParentHost != null ) {
			ParentHost.OnKeyDrag( element, x, y );
		}
	}

	protected virtual void OnElementDragged( ControlBase element, int x, int y ) {
		if ( ElementDragged != null ) {
			ElementDragged( element, x, y );
		}
	}

	public event Action<ControlBase, int, int> ElementDragged;

	void FieldNotifier.OnKeyUp( ControlBase element, int x, int y ) {
		OnElementClicked( element, x, y );
		if ( ParentHost != null ) {
			ParentHost.OnKeyUp( element, x, y );
		}
	}

	protected virtual void OnElementClicked( ControlBase element, int x, int y ) {
		if ( ElementClicked != null ) {
			ElementClicked( element, x, y );
		}
	}

	public event Action<ControlBase, int, int> ElementClicked;

	/// <summary>
	/// OwnerView must already be set when this runs. IsManipulationEnabled turns on the
	/// manipulation events that HandleManipulators uses to count touches.
	/// </summary>
	void HookEvents() {
		if ( OwnerView != null ) {
			OwnerView.Window.KeyDown += HandleOwnerKeyDown;
		}

		InitializeComponent();

		MouseMove += HandleMouseMove;
		MouseDown += HandleMouseDown;
		MouseUp += HandleMouseUp;
		MouseWheel += HandleMouseWheel;
		TouchDown += HandleTouchDown;
		TouchUp += HandleTouchUp;
		TouchMove += HandleTouchMove;
		IsManipulationEnabled = true;
	}

	/// <summary>
	/// Acts only when the touch count crosses between one and several. On entering multi-touch, any
	/// drag or element press is ended at lastPoint through OnPressEnded, and both are then cleared.
	/// </summary>
	private void HandleManipulators( System.Collections.Generic.IEnumerable<IManipulator> manipList ) {
		int nTouchCount = 0;
		foreach ( var man in manipList ) {
			nTouchCount++;
		}

		bool bScaling = nTouchCount > 1;

		if ( bScaling == isMultiTouch ) {
			return;
		}
		isMultiTouch = bScaling;
		if ( !isMultiTouch ) {
			return;
		}

		if ( !dragging && pressedElement == null ) {
			return;
		}

		this.OnPressEnded( Time.ApplicationTime, lastPoint.X, lastPoint.Y );
		pressedElement = null;
		dragging = false;
	}

	protected override void OnManipulationDelta( ManipulationDeltaEventArgs e ) {
		touchActive = true;

		HandleManipulators( e.Manipulators );

		base.OnManipulationDelta( e );
	}

	protected override void OnManipulationStarting( ManipulationStartingEventArgs e ) {
		touchActive = true;

		HandleManipulators( e.Manipulators );

		base.OnManipulationStarting( e );
	}
	

	protected override void OnManipulationCompleted( ManipulationCompletedEventArgs e ) {
		touchActive = false;
		base.OnManipulationCompleted( e );
	}



	/// <summary>
	/// Each wheel notch adds stepHeight to the velocity in its direction, and the animation tick
	/// then coasts. A notch against the current motion only stops it.
	/// </summary>
	private void HandleMouseWheel( object sender, MouseWheelEventArgs args ) {
		if ( args.Delta > 0 ) {
			if ( scrollVelocity < 0.0f ) {
				scrollVelocity = 0.0f;
				return;
			}
			scrollVelocity += ScrollBar.stepHeight;
		} else if ( args.Delta < 0 ) {
			if ( scrollVelocity > 0.0f ) {
				scrollVelocity = 0.0f;
				return;
			}
			scrollVelocity -= ScrollBar.stepHeight;
		}
	}

	private void HandleTouchDown( object sender, TouchEventArgs e ) {
		this.touchActive = true;

		e.Handled = true;

		var pos = GetTouchPosition( e );

		this.CaptureTouch( e.TouchDevice );

		this.OnPressStarted( pos.X, pos.Y );
	}

	private void HandleTouchUp( object sender, TouchEventArgs e ) {
		this.touchActive = false;

		e.Handled = true;

		this.ReleaseTouchCapture( e.TouchDevice );

		var pos = GetTouchPosition( e );

		this.OnPressEnded( Time.ApplicationTime, pos.X, pos.Y );
	}

	private void HandleTouchMove( object sender, TouchEventArgs e ) {
		touchActive = true;

		e.Handled = true;

		var pos = GetTouchPosition( e );

		this.OnPressMoved( Time.ApplicationTime, pos.X, pos.Y );
	}

	public System.Drawing.Rectangle LocalBounds {
		get {
			var pos = Location;
			var size = this.Size;
			return new System.Drawing.Rectangle( pos.X, pos.Y, size.Width, size.Height );
		}
	}

	void SetLocationAndSize( int x, int y, int width, int height ) {
		Location = new System.Drawing.Point( x, y );
		Size = new System.Drawing.Size( width, height );
	}

	void PrepareChildren() {
	}

	protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
	{
		base.OnPreviewKeyDown( e );

		if ( OwnerView != null ) {
			OwnerView.ProcessKeyDown( e );
		}
	}

	void InvalidateRender() {
		this.InvalidateVisual();
	}

	void DrawBitmap( DrawingContext dc ) {
		if ( renderBitmap == null ) {
			return;
		}

		int tabbedWithGiantWidth = Width;
		int tabbedWithGiantHeight = Height;
		renderBitmap.BlitScaledImage( dc, tabbedWithGiantWidth, tabbedWithGiantHeight );
	}

	/// <summary>
	/// Scales window coordinates by the inverse screen scale and makes them relative to this
	/// panel's Left/Top. Example: x 300 at scale 0.5 gives 150, and Left 20 makes it 130. The
	/// owner-relative position is also stored in LastMousePosition.
	/// </summary>
	private System.Drawing.Point GetTouchPosition( TouchEventArgs e ) {
		System.Windows.Point touchPoint = e.GetTouchPoint( null ).Position;
		var pos = new System.Drawing.Point( (int) ( touchPoint.X * Constants.ScreenScaleX_Inv ),
			(int) ( touchPoint.Y * Constants.ScreenScaleY_Inv ) );

		var headerPos = new System.Drawing.Point( pos.X - Left, pos.Y - Top );

		if ( OwnerView != null ) {
			lorriRo.Forms.iMouseEventArgs.LastMousePosition = new System.Drawing.Point(
				headerPos.X + OwnerView.Left + this.Left,
				headerPos.Y + OwnerView.Top + this.Top );
		}
		return headerPos;
	}

	/// <summary>
	/// Same conversion as GetTouchPosition, for mouse input.
	/// </summary>
	private System.Drawing.Point GetMousePosition( System.Windows.Input.MouseEventArgs e ) {
		System.Windows.Point g = e.GetPosition(null);
		var pos = new System.Drawing.Point( (int) ( g.X * Constants.ScreenScaleX_Inv ),
			(int) ( g.Y * Constants.ScreenScaleY_Inv ) );

		var headerPos = new System.Drawing.Point( pos.X - Left, pos.Y - Top );

		if ( OwnerView != null ) {
			lorriRo.Forms.iMouseEventArgs.LastMousePosition = new System.Drawing.Point(
				headerPos.X + OwnerView.Left + this.Left,
				headerPos.Y + OwnerView.Top + this.Top );
		}
		return headerPos;
	}


	private void HandleMouseDown( object sender, System.Windows.Input.MouseButtonEventArgs e ) {
		e.Handled = true;

		// Mouse events that arrive while touch is active are ignored, so one contact is not
		// handled twice.
		if ( touchActive ) {
			return;
		}
		
		this.CaptureMouse();

		var pos = GetMousePosition( e );

		OnPressStarted( pos.X, pos.Y );
	}

	private void HandleMouseUp( object sender, System.Windows.Input.MouseButtonEventArgs e ) {
		e.Handled = true;

		if ( touchActive ) {
			return;
		}

		this.ReleaseMouseCapture();

		var pos = GetMousePosition( e );

		this.OnPressEnded( Time.ApplicationTime, pos.X, pos.Y );
	}

	private void HandleMouseMove( object sender, System.Windows.Input.MouseEventArgs e ) {
		e.Handled = true;

		if ( touchActive ) {
			return;
		}

		var pos = GetMousePosition( e );

		this.OnPressMoved( Time.ApplicationTime, pos.X, pos.Y );
	}

	/// <summary>
	/// NumPad8 and NumPad2 move the offset by two steps up or down; Return raises EnterPressed.
	/// </summary>
	private void HandleOwnerKeyDown( object sender, System.Windows.Input.KeyEventArgs e ) {
		if ( e.Key == System.Windows.Input.Key.NumPad8 ) {
			ViewportOffset -= scrollBar.stepHeight * 2;
			return;
		}
		if ( e.Key == System.Windows.Input.Key.NumPad2 ) {
			ViewportOffset += scrollBar.stepHeight * 2;
			return;
		}

		if ( e.Key == System.Windows.Input.Key.Return && EnterPressed != null ) {
			EnterPressed();
		}
	}

	/// <summary>
	/// Draws nothing while the owner is missing or hidden. Otherwise it draws the cached bitmap at
	/// panel size plus an optional 1 px border on half-pixel coordinates, so the line covers whole
	/// pixels.
	/// </summary>
	protected override void OnRender( System.Windows.Media.DrawingContext dc ) {
		if ( OwnerView == null || OwnerView.IsHidden ) {
			return;
		}
		
		DrawBitmap( dc );
		if ( DrawBorder ) {
			dc.DrawRectangle( null, new System.Windows.Media.Pen( System.Windows.Media.Brushes.Black, 1 ), new Rect( 0.5, 0.5, Math.Max( 0, Width - 1 ), Math.Max( 0, Height - 1 ) ) );
		}

		base.OnRender( dc );
	}

	// =============================================================
	//
	// Overrides

	public override void ClearControls() {
		base.ClearControls();

		base.ClearControls();

		elements.Clear();
		// Forgetting lastElement makes ContentBottom fall back to -1.
		lastElement = null;
	}

	/// <summary>
	/// A snapshot of a press kept until CheckPendingGesture runs. StartPoint is the platform's
	/// pointer position, compared with the position 70 ms later.
	/// </summary>
	private struct DragState {
		public int StartX;
		public int StartY;
		public System.Drawing.Point StartPoint;
		public float StartVelocity;
	}

	/// <summary>
	/// One render pass, built by RequestRedraw and run by Render while SyncRoot is held.
	/// </summary>
	private sealed class RenderJob {
		public bool HasImage;
		public int ScrollDelta;
		public int FillHeight;
		public int Gap;
		public ContentPanel2 Owner;
		public RenderJob() {
		}
		internal void Render() {
			int fillTop = 0;
			// Only the strip uncovered by the scroll is redrawn when the old image can be reused.
			// The bitmap is shifted by -ScrollDelta first. With Height 400 and ScrollDelta 30, the
			// content moves up 30 and rows 370..400 are refilled (fillTop = 370, FillHeight = 30). With
			// ScrollDelta -30, rows 0..30 are refilled. Without an image, FillHeight stays at the
			// full Height and fillTop is 0.
			if ( HasImage ) {
				if ( ScrollDelta != 0 ) {
					lorriRo.ImageUtility.Blit16Bit( Owner.renderBitmap, Owner.renderBitmap, 0, -ScrollDelta );
				}
				if ( ScrollDelta > 0 ) {
					fillTop = Owner.Height - ScrollDelta;
					FillHeight = ScrollDelta;
				} else {
					FillHeight = -ScrollDelta;
				}
			}

			Owner.NeedsRedraw = false;

			if ( FillHeight > 0 ) {
				System.Drawing.Graphics graphics = Owner.BeginDraw();
				try {
					graphics.FillRectangle( Owner.backgroundBrush, new System.Drawing.Rectangle( 0, fillTop, Owner.Width, FillHeight ) );

					// The refilled strip is converted to content coordinates. Elements whose Area
					// lies wholly above or below it are skipped, and the rest are drawn shifted up
					// by Gap. Example: Gap 100 and strip 370..400 cover content 470..500.
					int i = fillTop + FillHeight + Gap;
					fillTop += Gap;
					ControlBase.DrawCount = 0;

					foreach ( var ctrl in Owner.elements ) {
						System.Drawing.Rectangle ctrlRect = ctrl.Area;

						if ( ctrlRect.Y >= i ) {
							continue;
						}
						if ( ctrlRect.Y + ctrlRect.Height <= fillTop ) {
							continue;
						}

						ctrl.DrawAt( graphics, Owner.renderBitmap, 0, -Gap );
					}

					if ( Owner.IsSnapping ) {
						if ( Owner.dragging | HasImage ) {
							Owner.DrawScrollThumb( graphics );
						}
					}
				} finally {
					if ( graphics != null ) {
						( ( IDisposable ) graphics ).Dispose();
					}
				}
			}
			// The invalidate is posted through AppServices.InvokeOnUiThread, after which OnRender
			// blits the updated bitmap.
			AppServices.InvokeOnUiThread( StringTable.Lookup( 115000 ), Owner.InvalidateRender );
		}
	}
}
