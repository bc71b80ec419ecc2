using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

/// <summary>
/// Base of every drawn control: a rectangle in its parent's coordinates with text, font, colours
/// and children. The parent (a FieldNotifier such as ContentPanel2 or ItemCanvas) hit-tests it,
/// feeds it presses (PressAt), moves (MoveTo) and releases (ReleaseAt), and draws it into its bitmap (DrawAt).
/// Several call sites name the same member differently; those names forward to one member here.
/// </summary>
internal class ControlBase : IDisposable, Container2
{
	/// <summary>Controls drawn since the parent last reset this counter before a frame.</summary>
	public static int DrawCount;

	/// <summary>Bottom edge of the control most recently placed by Initialize.</summary>
	public static int LastBottom;

	/// <summary>The control most recently initialized.</summary>
	public static ControlBase LastCreated;

	public static iColor DefaultForeColor = iColors.UI.TextBoxFontColor;

	protected BitmapFont theme;
	private string text;
	private bool selectable;
	private bool isActive;
	private bool requiresRedraw;
	private Point pressPoint;

	/// <summary>Bounds in the parent's coordinates.</summary>
	public Rectangle Area;
	public Point Offset;
	public Rectangle TextBounds;
	public int TextPadding;
	public int TextOffset;
	public float Text_FontSize = 1f;
	public bool Text_Antialiased;
	public iColor Text_Color;
	public iColor Text_DisabledColor = iColors.Gray;
	public iColor Text_Shadow;
	public bool Text_ShadowOffset;
	public ThemeBrush Background;
	public ThemeBrush DisabledBackground;
	public BitmapFont ZoomFont;
	public bool IsPressed;
	public bool SuppressPressed;
	public bool Enabled = true;
	public bool Visible { get; set; } = true;
	public bool InvisibleControl;
	public bool CapturesDrag;
	public bool TakesOverPress;
	public bool HitTestCenter;
	public bool ifn;
	public bool AutoSize;
	public bool WordWrap;
	public bool SupportsPCClickClass;
	public bool CapturesInput;
	public bool RepeatEnabled;
	public int RepeatDelay = 500;
	public int RepeatInterval = 300;
	public int RepeatAccelerationDelay = 300;
	public int MinRepeatInterval = 100;
	public bool IsHeld;
	/// <summary>Whether a held press also repeats its click (off: only the held event repeats).</summary>
	public bool RepeatClicks = true;
	public int BorderWidth;
	public bool Ellipsis;
	public bool ClipText;
	public bool AutoFit;
	public bool TextScrollEnabled;
	public int ScrollOffset;
	public iColor AccentColor;
	public bool UseAccent;
	public iColor idz;
	public BitmapFont zxd;
	public bool ifu, ifv, zxb, zwo, zxc;
	public int ifs, ifx;
	/// <summary>The container this control notifies.</summary>
	public FieldNotifier Layer { get { return Parent; } set { Parent = value; } }

	/// <summary>Extra drawing after the control's own paint: (control, graphics, bitmap, offset).</summary>
	public Action<ControlBase, Graphics, Bitmap, Point> drawImage;

	/// <summary>Raised on each repeat while the press is held, with the repeat count.</summary>
	public event Action<ControlBase, int> HeldRepeat;
	public event Action<ControlBase, int> RightClick { add { HeldRepeat += value; } remove { HeldRepeat -= value; } }

	/// <summary>Raised when a press is released, click or not.</summary>
	public event Action<ControlBase, Point> Released;
	public event Action<ControlBase, Point> PointerUp { add { Released += value; } remove { Released -= value; } }
	public event Action<ControlBase, Point> DragEnded { add { Released += value; } remove { Released -= value; } }
	public event Action<ControlBase, Point> ScrollEnded { add { Released += value; } remove { Released -= value; } }

	/// <summary>Raised when the pointer moves while the control is pressed.</summary>
	public event Action<ControlBase, Point> PointerMove;
	public event Action<ControlBase, Point> Scrolling { add { PointerMove += value; } remove { PointerMove -= value; } }
	public event Action<ControlBase, Point> MouseMoved { add { PointerMove += value; } remove { PointerMove -= value; } }
	public event Action<ControlBase, Point> MouseLeft { add { Released += value; } remove { Released -= value; } }

	/// <summary>Raised when the control is pressed.</summary>
	Action<ControlBase, Point> pointerDown;
	public event Action<ControlBase, Point> PointerDown { add { pointerDown += value; selectable = true; } remove { pointerDown -= value; } }
	public object Tag;
	public string Name;
	public FieldNotifier Parent;
	public List<ControlBase> children;
	public Point CanvasLocation;
	public bool IsDisposed;

	Action<ControlBase, Point> clickHandlers;
	public event Action<ControlBase> textChanged;

	public ControlBase()
	{
	}

	public ControlBase(Rectangle bounds)
	{
		Area = bounds;
	}

	// ------------------------------------------------------------
	// Setup

	public void Initialize(string text, BitmapFont font, Rectangle bounds, ThemeBrush brush, iColor textColor)
	{
		this.text = text;
		theme = font;
		Area = bounds;
		Background = brush;
		Text_Color = textColor ?? DefaultForeColor;
		// The text is laid out when first drawn (a derived control sets its own state after this).
		TextBounds = Rectangle.Empty;
		LastBottom = bounds.Bottom;
		LastCreated = this;
	}

	public void Register(string text, BitmapFont font, Rectangle bounds, ThemeBrush brush, iColor textColor) { Initialize(text, font, bounds, brush, textColor); }
	public void SetFrame(string text, BitmapFont font, Rectangle bounds, ThemeBrush brush, iColor textColor) { Initialize(text, font, bounds, brush, textColor); }

	protected virtual bool Initialize()
	{
		OnInitialize();
		return true;
	}

	internal virtual void OnInitialize()
	{
		RepositionText();
	}

	internal virtual void UpdateLayout()
	{
		TextBounds = Rectangle.Empty;
		OnInitialize();
	}

	/// <summary>
	/// Lays the text out inside the bounds, centred vertically. Centred text (Text_Antialiased,
	/// the renderer's centre flag) spans the full width; other text starts TextPadding in. Both
	/// start TextOffset further right (room for an image).
	/// </summary>
	public void RepositionText()
	{
		Rectangle area = Area;
		int left = (Text_Antialiased ? 0 : TextPadding) + TextOffset;
		int width = Math.Max(1, area.Width - left);
		int height = area.Height;
		if (theme != null && !string.IsNullOrEmpty(text)) {
			height = Math.Min(theme.MeasureScaled(text, width, Text_FontSize).Height, area.Height);
		}
		int top = (area.Height - height) / 2;
		TextBounds = new Rectangle(area.X + left, area.Y + top, width, Math.Max(1, area.Height - top));
	}

	public void LayoutText() { RepositionText(); }

	/// <summary>Drops the text layout so the next paint lays it out again.</summary>
	public void ResetTextLayout()
	{
		TextBounds = Rectangle.Empty;
	}

	/// <summary>Asks the parent to redraw this control.</summary>
	public void Redraw()
	{
		if (Parent != null) {
			Parent.NotifyHosts(this);
		}
	}

	// ------------------------------------------------------------
	// Text, font and colours

	public virtual string Text
	{
		get { return text ?? ""; }
		set {
			if (text == value) {
				return;
			}
			text = value;
			TextBounds = Rectangle.Empty;
			if (textChanged != null) {
				textChanged(this);
			}
			Redraw();
		}
	}

	public string Caption { get { return Text; } set { Text = value; } }

	protected virtual string DisplayText
	{
		get { return Text; }
	}

	public virtual BitmapFont Theme
	{
		get { return theme; }
		set {
			theme = value;
			TextBounds = Rectangle.Empty;
		}
	}

	public BitmapFont Font { get { return Theme; } set { Theme = value; } }
	public BitmapFont Text_Font { get { return Theme; } set { Theme = value; } }
	public BitmapFont TextFont { get { return Theme; } set { Theme = value; } }

	public ThemeBrush BackBrush { get { return Background; } set { Background = value; } }
	public ThemeBrush BackgroundBrush { get { return Background; } set { Background = value; } }
	public ThemeBrush Brush { get { return Background; } set { Background = value; } }
	public ThemeBrush FillBrush { get { return Background; } set { Background = value; } }

	/// <summary>The background as one colour; setting it fills with that colour.</summary>
	public iColor BackColor
	{
		get { return Background != null ? (iColor)Background.ActiveColor : null; }
		set { Background = value == null ? null : ThemeBrush.GetOrCreateFromIColor(value); }
	}

	public iColor TextColor { get { return Text_Color; } set { Text_Color = value; } }
	public iColor ForeColor { get { return Text_Color; } set { Text_Color = value; } }
	public iColor DisabledForeColor { get { return Text_DisabledColor; } set { Text_DisabledColor = value; } }
	public bool CenterText { get { return Text_Antialiased; } set { Text_Antialiased = value; } }
	public float LineSpacing { get { return Text_FontSize; } set { Text_FontSize = value; } }
	public float FontScale { get { return Text_FontSize; } set { Text_FontSize = value; } }
	public float TextScale { get { return Text_FontSize; } set { Text_FontSize = value; } }
	public float TextSize { get { return Text_FontSize; } set { Text_FontSize = value; } }
	public int Padding { get { return TextPadding; } set { TextPadding = value; } }
	public bool CaptionIsBold { get { return Text_Antialiased; } set { Text_Antialiased = value; } }
	public float TextAlign { get { return Text_FontSize; } set { Text_FontSize = value; } }

	/// <summary>0 lays the text out from the left, any other value centres it.</summary>
	public int Alignment { get { return Text_Antialiased ? 1 : 0; } set { Text_Antialiased = value != 0; } }
	public Rectangle TextArea { get { return TextBounds; } set { TextBounds = value; } }
	public Rectangle LabelBounds { get { return TextBounds; } set { TextBounds = value; } }
	public object UserData { get { return Tag; } set { Tag = value; } }
	public object Data { get { return Tag; } set { Tag = value; } }
	public string Identifier { get { return Name; } set { Name = value; } }
	public string Title { get { return Text; } set { Text = value; } }
	public string Label { get { return Text; } set { Text = value; } }
	public object DataContext { get { return Tag; } set { Tag = value; } }
	public iColor textColor { get { return Text_Color; } set { Text_Color = value; } }

	/// <summary>The title of the help message a help button shows.</summary>
	public string HelpTitle;
	public iColor ColorScheme { get { return Text_Color; } set { Text_Color = value; } }
	public iColor BackgroundColor { get { return BackColor; } set { BackColor = value; } }
	public iColor ShadowColor { get { return Text_Shadow; } set { Text_Shadow = value; } }
	public bool HasShadow { get { return Text_ShadowOffset; } set { Text_ShadowOffset = value; } }
	public bool Shadow { get { return Text_ShadowOffset; } set { Text_ShadowOffset = value; } }
	public int ShadowOffset { get { return Text_ShadowOffset ? 1 : 0; } set { Text_ShadowOffset = value != 0; } }
	public bool Centered { get { return Text_Antialiased; } set { Text_Antialiased = value; } }
	public ThemeBrush Fill { get { return Background; } set { Background = value; } }
	public ThemeBrush Style { get { return Background; } set { Background = value; } }
	public BitmapFont RenderFont { get { return Theme; } set { Theme = value; } }
	public int Margin { get { return TextPadding; } set { TextPadding = value; } }
	public int InsetX { get { return TextPadding; } set { TextPadding = value; } }
	public int TextIndent { get { return TextOffset; } set { TextOffset = value; } }
	public bool AutoRepeat { get { return RepeatEnabled; } set { RepeatEnabled = value; } }
	public bool CanTouchDrag { get { return CapturesDrag; } set { CapturesDrag = value; } }
	public bool CanMouseDrag { get { return CapturesDrag; } set { CapturesDrag = value; } }

	/// <summary>While set, presses pass through the control.</summary>
	public bool IgnoreMouse { get { return !IsSelectable; } set { IsSelectable = !value; } }

	/// <summary>The width of the text in the control's font.</summary>
	public int TextWidth
	{
		get { return theme == null || string.IsNullOrEmpty(Text) ? 0 : theme.MeasureLine(Text).Width; }
	}

	/// <summary>Extra drawing after the control's own paint.</summary>
	public Action<ControlBase, Graphics, Bitmap, Point> DrawImage { get { return drawImage; } set { drawImage = value; } }

	public event Action<ControlBase> TextChanged { add { textChanged += value; } remove { textChanged -= value; } }
	public void Invalidate() { Redraw(); }
	public void RecalcLayout() { RepositionText(); }

	// ------------------------------------------------------------
	// Bounds

	public virtual Rectangle Bounds
	{
		get { return Area; }
		set {
			bool resized = value.Size != Area.Size;
			Area = value;
			TextBounds = Rectangle.Empty;
			if (resized) {
				OnResize();
			}
		}
	}

	public virtual Rectangle ContentBounds
	{
		get { return Area; }
	}

	/// <summary>The area hit-tested by the parent.</summary>
	public Rectangle ControlArea { get { return Area; } }
	public Rectangle Layout { get { return Area; } }

	/// <summary>Bounds as last drawn, with the draw offset applied.</summary>
	public Rectangle DrawBounds
	{
		get { return new Rectangle(Area.X + Offset.X, Area.Y + Offset.Y, Area.Width, Area.Height); }
	}

	public Point ZoomOffset { get { return Offset; } set { Offset = value; } }
	public Point DrawOffset { get { return Offset; } set { Offset = value; } }
	public Point UsefulLocation { get { return Offset; } set { Offset = value; } }
	public Point LastDrawLocation { get { return Offset; } set { Offset = value; } }
	public Rectangle Rect { get { return Bounds; } set { Bounds = value; } }

	public int Left { get { return Area.X; } set { Area.X = value; TextBounds = Rectangle.Empty; } }
	public int Top { get { return Area.Y; } set { Area.Y = value; TextBounds = Rectangle.Empty; } }
	public int X { get { return Left; } set { Left = value; } }
	public int Y { get { return Top; } set { Top = value; } }

	public virtual int Width
	{
		get { return Area.Width; }
		set {
			if (Area.Width == value) {
				return;
			}
			Area.Width = value;
			TextBounds = Rectangle.Empty;
			OnResize();
		}
	}

	public virtual int Height
	{
		get { return Area.Height; }
		set {
			if (Area.Height == value) {
				return;
			}
			Area.Height = value;
			TextBounds = Rectangle.Empty;
			OnResize();
		}
	}

	public int ActualWidth { get { return Width; } }
	public int Right { get { return Area.Right; } }
	public int Bottom { get { return Area.Bottom; } }
	public int BoundsRight { get { return Right; } }
	public int BoundsTop { get { return Top; } set { Top = value; } }
	public int BottomEdge { get { return Bottom; } }
	public int RightEdge { get { return Right; } }
	public int BoundsWidth { get { return Width; } set { Width = value; } }
	public int BoundsBottom { get { return Bottom; } }
	public int BottomY { get { return Bottom; } }
	public int MaxX { get { return Right; } }
	public int TopEdge { get { return Top; } set { Top = value; } }
	public int ContentWidth { get { return Width; } set { Width = value; } }
	public int BoundsLeft { get { return Left; } set { Left = value; } }
	public int ClientWidth { get { return Width; } }
	/// <summary>The control's own area in the coordinates its children are placed in.</summary>
	public Rectangle ClientBounds { get { return new Rectangle(0, 0, Area.Width, Area.Height); } }
	public int InnerWidth { get { return Width - 2 * BorderWidth; } }
	public int MarginTop { get { return Top; } set { Top = value; } }
	public Point Position { get { return Location; } set { Location = value; } }

	public Point Location
	{
		get { return Area.Location; }
		set { Area.Location = value; TextBounds = Rectangle.Empty; }
	}


	public Size Size
	{
		get { return Area.Size; }
		set { Width = value.Width; Height = value.Height; }
	}

	void OnResize()
	{
		OnSizeChanged(this, Area.Width, Area.Height);
	}

	protected virtual void OnSizeChanged(ControlBase sender, int width, int height)
	{
	}

	/// <summary>Moves the control (and so its children) by the given amount.</summary>
	protected virtual void ApplyOffset(int x, int y)
	{
		Area.Offset(x, y);
		TextBounds = Rectangle.Empty;
	}

	// ------------------------------------------------------------
	// State

	public bool IsEnabled { get { return Enabled; } set { Enabled = value; } }
	public bool Disabled { get { return !Enabled; } set { Enabled = !value; } }
	/// <summary>Whether the control takes presses (PushButton sets it, so every button, keypad keys too, can be hit).</summary>
	public bool IsVisible { get { return IsSelectable; } set { IsSelectable = value; } }
	public bool IsDown { get { return IsPressed; } }
	public bool IsHighlighted { get { return IsPressed; } }
	public bool TracksDrag { get { return CapturesDrag; } set { CapturesDrag = value; } }
	public bool TextFlagged { get { return Text_Antialiased; } set { Text_Antialiased = value; } }
	public BitmapFont ItemFont { get { return Theme; } set { Theme = value; } }
	public Point ScreenLocation { get { return Location; } }
	public void UpdateTextBounds() { RepositionText(); }
	public bool MouseDown { get { return IsPressed; } }
	public bool SuppressPressedState { get { return SuppressPressed; } set { SuppressPressed = value; } }

	/// <summary>Whether presses reach this control; on once a click or press handler is attached.</summary>
	public virtual bool IsSelectable
	{
		get { return selectable; }
		set { selectable = value; }
	}


	public virtual bool IsActive
	{
		get { return isActive; }
		set { isActive = value; }
	}

	public virtual bool RequiresRedraw
	{
		get { return requiresRedraw; }
		set { requiresRedraw = value; }
	}

	bool isFixed;

	public virtual bool IsFixed
	{
		get { return isFixed; }
		set { isFixed = value; }
	}

	public FieldNotifier Notifier { get { return Parent; } set { Parent = value; } }
	public FieldNotifier Host { get { return Parent; } set { Parent = value; } }

	/// <summary>Raised on a click; attaching a handler makes the control selectable.</summary>
	public event Action<ControlBase, Point> Click
	{
		add { clickHandlers += value; selectable = true; }
		remove { clickHandlers -= value; }
	}

	public event Action<ControlBase, Point> Clicked { add { Click += value; } remove { Click -= value; } }
	public event Action<ControlBase, Point> Tapped { add { Click += value; } remove { Click -= value; } }
	public bool TextWrapEnabled { get { return WordWrap; } set { WordWrap = value; } }
	public event Action<ControlBase, Point> Pressed { add { Click += value; } remove { Click -= value; } }
	public bool Selectable { get { return IsSelectable; } set { IsSelectable = value; } }
	public bool Clickable { get { return IsSelectable; } set { IsSelectable = value; } }
	public bool Interactive { get { return IsSelectable; } set { IsSelectable = value; } }
	public bool Shown { get { return Visible; } set { Visible = value; } }

	/// <summary>A transparent control has no background fill.</summary>
	public bool IsTransparent { get { return Background == null; } set { if (value) { Background = null; } } }
	public bool Enable { get { return Enabled; } set { Enabled = value; } }
	public bool Activated { get { return Enabled; } set { Enabled = value; } }
	public bool IsEnable { get { return Enabled; } set { Enabled = value; } }
	public event Action<ControlBase, Point> OnTap { add { Click += value; } remove { Click -= value; } }
	public event Action<ControlBase, Point> MouseClick { add { Click += value; } remove { Click -= value; } }
	public event Action<ControlBase, Point> SelectItem { add { Click += value; } remove { Click -= value; } }

	// ------------------------------------------------------------
	// Children

	public List<ControlBase> Children { get { return children; } set { children = value; } }

	/// <summary>
	/// Adds a child placed in this control's coordinates. The child notifies this control's
	/// parent, so its redraws and presses reach the same panel.
	/// </summary>
	public T AddControl<T>(T control) where T : ControlBase
	{
		if (children == null) {
			children = new List<ControlBase>();
		}
		children.Add(control);
		control.AttachTo(Parent);
		return control;
	}

	/// <summary>Hands the control, and the children it holds, to the notifier that redraws them.</summary>
	internal void AttachTo(FieldNotifier notifier)
	{
		Parent = notifier;
		if (children != null) {
			foreach (ControlBase child in children) {
				child.Parent = notifier;
			}
		}
	}

	/// <summary>Drops the children, so a rebuilt panel does not repeat them.</summary>
	public void ClearChildren()
	{
		if (children != null) {
			children.Clear();
		}
	}


	public T AddChild<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddChild2<T>(T control) where T : ControlBase { return AddControl(control); }
	public T Add<T>(T control) where T : ControlBase { return AddControl(control); }
	public T Attach<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddLabel<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddItem<T>(T control) where T : ControlBase { return AddControl(control); }
	public T InsertItem<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddLayer<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddText<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddButton<T>(T control) where T : ControlBase { return AddControl(control); }

	// ------------------------------------------------------------
	// Drawing

	/// <summary>Draws the control and its children, offset by (dx, dy), if it is visible.</summary>
	public void DrawAt(Graphics g, Bitmap target, int dx, int dy)
	{
		if (!Visible || IsDisposed) {
			return;
		}
		DrawCount++;
		DrawBackground(g, target, dx, dy);
		DrawContent(g, target, dx, dy);
	}


	protected virtual void DrawBackground(Graphics g, Bitmap target, int dx, int dy)
	{
	}

	/// <summary>
	/// Runs the paint hooks and then draws the children, which sit in this control's coordinates.
	/// </summary>
	protected virtual void DrawContent(Graphics g, Bitmap target, int dx, int dy)
	{
		Offset = new Point(dx, dy);
		OnPaint(g, target, dx, dy);
		if (drawImage != null) {
			drawImage(this, g, target, new Point(dx, dy));
		}
		OnDraw(g, target, dx, dy);
		Draw(g, target, dx, dy);
		PaintItem(g, target, dx, dy);
		if (children != null) {
			int x = dx + Area.X;
			int y = dy + Area.Y;
			for (int i = 0; i < children.Count; i++) {
				children[i].DrawAt(g, target, x, y);
			}
		}
		DrawFrame(g, target, dx, dy);
	}

	protected virtual void OnPaint(Graphics g, Bitmap target, int dx, int dy) { }
	protected virtual void OnDraw(Graphics g, Bitmap target, int dx, int dy) { }
	protected virtual void Draw(Graphics g, Bitmap target, int dx, int dy) { }
	protected virtual void PaintItem(Graphics g, Bitmap target, int dx, int dy) { }
	protected virtual void DrawFrame(Graphics g, Bitmap target, int dx, int dy) { }

	// ------------------------------------------------------------
	// Pointer

	/// <summary>Press at (x, y), from the parent's hit test.</summary>
	public void PressAt(int x, int y)
	{
		IsPressed = true;
		IsHeld = false;
		repeats = 0;
		pressPoint = new Point(x, y);
		if (RepeatEnabled || HeldRepeat != null) {
			int press = ++pressCount;
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(RepeatDelay), () => Repeat(press, RepeatInterval, Environment.TickCount));
		}
		OnMouseDown(x, y);
		OnPointerDown(x, y);
		OnActivated(x, y);
		OnPositionChanged(x, y);
		OnMouseEnter(x, y);
		if (pointerDown != null) {
			pointerDown(this, new Point(x, y));
		}
		if (Parent != null) {
			Parent.OnKeyFocus(this, x, y);
			Parent.NotifyHosts(this);
		}
	}

	/// <summary>
	/// Move while pressed. Unless the control captures drags, moving further than twice the click
	/// margin from the press point cancels the press, so the release is no click.
	/// </summary>
	public void MoveTo(int x, int y)
	{
		OnMouseMove(x, y);
		OnPointerMove(x, y);
		OnMove(x, y);
		if (PointerMove != null) {
			PointerMove(this, new Point(x, y));
		}
		if (Parent != null) {
			Parent.OnKeyDrag(this, x, y);
		}
		if (IsPressed && !CapturesDrag) {
			int limit = 2 * Constants.ClickMargin + 8;
			if (Math.Abs(x - pressPoint.X) > limit || Math.Abs(y - pressPoint.Y) > limit) {
				CancelPress();
			}
		}
	}

	int pressCount;
	int repeats;

	/// <summary>
	/// Auto-repeat of a held press: after RepeatDelay the control clicks every interval; once held
	/// for RepeatAccelerationDelay more, each interval is a fifth shorter, down to MinRepeatInterval.
	/// </summary>
	void Repeat(int press, int interval, int firstTick)
	{
		if (press != pressCount || !IsPressed || !Enabled) {
			return;
		}
		IsHeld = true;
		repeats++;
		if (HeldRepeat != null) {
			HeldRepeat(this, repeats);
		}
		if (RepeatEnabled && RepeatClicks) {
			PerformClick(pressPoint.X, pressPoint.Y);
		}
		if (Environment.TickCount - firstTick >= RepeatAccelerationDelay) {
			interval = Math.Max(MinRepeatInterval, interval * 4 / 5);
		}
		Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(interval), () => Repeat(press, interval, firstTick));
	}

	/// <summary>
	/// Release at (x, y): a press still held and enabled becomes a click, unless it already
	/// repeated while held.
	/// </summary>
	public void ReleaseAt(int x, int y)
	{
		bool wasPressed = IsPressed && !IsHeld;
		IsPressed = false;
		IsHeld = false;
		pressCount++;
		OnMouseUp(x, y);
		OnDeactivated(x, y);
		OnMouseLeave(x, y);
		if (Parent != null) {
			Parent.OnKeyBlur(this, x, y);
		}
		if (wasPressed && Enabled && Visible) {
			PerformClick(x, y);
		}
		if (Released != null) {
			Released(this, new Point(x, y));
		}
		if (Parent != null) {
			Parent.NotifyHosts(this);
		}
	}

	/// <summary>Cancels a press without clicking.</summary>
	public void CancelPress()
	{
		if (!IsPressed) {
			return;
		}
		IsPressed = false;
		IsHeld = false;
		pressCount++;
		if (Parent != null) {
			Parent.NotifyHosts(this);
		}
	}

	public void PerformClick(int x, int y)
	{
		OnClick(x, y);
		if (Parent != null) {
			Parent.OnKeyUp(this, x, y);
		}
	}

	/// <summary>Raises the click hooks and the Click event.</summary>
	protected virtual void OnClick(int x, int y)
	{
		OnSizeChanged(x, y);
		OnMouseClick(x, y);
		if (clickHandlers != null) {
			clickHandlers(this, new Point(x, y));
		}
	}

	protected virtual void OnMouseDown(int x, int y) { }
	protected virtual void OnMouseMove(int x, int y) { }
	protected virtual void OnMouseUp(int x, int y) { }
	protected virtual void OnMouseClick(int x, int y) { }
	protected virtual void OnMouseEnter(int x, int y) { }
	protected virtual void OnMouseLeave(int x, int y) { }
	protected virtual void OnPointerDown(int x, int y) { }
	protected virtual void OnPointerMove(int x, int y) { }
	protected virtual void OnActivated(int x, int y) { }
	protected virtual void OnDeactivated(int x, int y) { }
	protected virtual void OnPositionChanged(int x, int y) { }
	protected virtual void OnSizeChanged(int x, int y) { }
	protected virtual void OnMove(int x, int y) { }
	protected virtual void OnLocationChanged(int x, int y) { }
	protected virtual void OnClientSizeChanged(int x, int y) { }

	// ------------------------------------------------------------
	// Groups

	static IEnumerable<ControlBase> Present(ControlBase[] controls)
	{
		foreach (ControlBase c in controls) {
			if (c != null) {
				yield return c;
			}
		}
	}

	/// <summary>Gives every control of the group the widest width among them.</summary>
	public static void MatchWidths(params ControlBase[] controls)
	{
		int width = 0;
		foreach (ControlBase c in Present(controls)) width = Math.Max(width, c.Width);
		foreach (ControlBase c in Present(controls)) c.Width = width;
	}

	/// <summary>Gives every control of the group the tallest height among them.</summary>
	public static void MatchHeights(params ControlBase[] controls)
	{
		int height = 0;
		foreach (ControlBase c in Present(controls)) height = Math.Max(height, c.Height);
		foreach (ControlBase c in Present(controls)) c.Height = height;
	}

	public static void MatchSizes(params ControlBase[] controls)
	{
		MatchWidths(controls);
		MatchHeights(controls);
	}

	public static void AlignWidths(params ControlBase[] controls) { MatchWidths(controls); }
	public static void EqualizeSizes(params ControlBase[] controls) { MatchSizes(controls); }

	/// <summary>
	/// Steps each control's font down until its text fits its width, then gives the whole group
	/// the smallest of those fonts, so a row of buttons or labels reads at one size.
	/// </summary>
	public static void EqualizeFontSizes(params ControlBase[] controls)
	{
		BitmapFont smallest = null;
		foreach (ControlBase c in Present(controls)) {
			BitmapFont font = c.Theme;
			if (font == null) {
				continue;
			}
			if (!string.IsNullOrEmpty(c.Text)) {
				int room = c.Width - 2 * c.TextPadding - c.TextOffset;
				for (int i = 0; i < 8 && font.MeasureLine(c.Text).Width > room; i++) {
					BitmapFont smaller = FontScaling.GetSmallerFont(font);
					if (smaller == null || smaller == font) {
						break;
					}
					font = smaller;
				}
			}
			if (smallest == null || font.MeasureLine("M").Height < smallest.MeasureLine("M").Height) {
				smallest = font;
			}
		}
		if (smallest == null) {
			return;
		}
		foreach (ControlBase c in Present(controls)) {
			if (c.Theme != null) {
				c.Theme = smallest;
			}
		}
	}

	public static void LinkGroup(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void Group(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void GroupButtons(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void GroupControls(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void LinkAll(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void LinkSiblings(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void LinkControls(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void AlignGroup(params ControlBase[] controls) { EqualizeFontSizes(controls); }
	public static void AlignButtons(params ControlBase[] controls) { EqualizeFontSizes(controls); }

	public static iColor DefaultStyle { get { return DefaultForeColor; } }

	public virtual void Dispose()
	{
		IsDisposed = true;
		if (children != null) {
			foreach (ControlBase child in children) {
				child.Dispose();
			}
		}
	}
}
