using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.Ui.Tests")]

/// <summary>
/// Base of every window and dialog. The form keeps its bounds, its own drawn controls (header,
/// command buttons), its content panel and its dialog result; the WPF window that shows it
/// (Window) is made only when the form is shown on a desktop that has WPF, so the layout, hit
/// testing, clicks and results work without it. Several call sites name the same member
/// differently; those names forward to one member here.
/// </summary>
internal partial class FormBase : IForm, IDisposable, FieldNotifier, Container2
{
	/// <summary>Scale from logical (layout) units to WPF units and back.</summary>
	public class Layout
	{
		public double m_sx = 1, m_sy = 1, m_sxInvese = 1, m_syInvese = 1;
	}

	public static Layout WindowLayout = new Layout();

	/// <summary>A Windows Forms timer seen as an ITimer, so ticks arrive on the UI thread.</summary>
	class FormTimer : System.Windows.Forms.Timer, ITimer
	{
		int ITimer.Interval
		{
			get { return Interval; }
			set { Interval = value; }
		}

		event EventHandler ITimer.Tick
		{
			add { Tick += value; }
			remove { Tick -= value; }
		}
	}

	/// <summary>Records what the user did in a form, to the log.</summary>
	public class FormActivityLog
	{
		readonly FormBase form;

		public FormActivityLog(FormBase form)
		{
			this.form = form;
		}

		public void Record(string activity)
		{
			lorriRo.Log.Info("{0}: {1}", form.GetType().Name, activity);
		}
	}

	/// <summary>Forms shown and not yet closed, in the order they were shown.</summary>
	public static List<IForm> OpenForms = new List<IForm>();

	/// <summary>The form most recently shown or activated.</summary>
	public static IForm ActiveForm;

	static FormBase()
	{
		// A night-mode change (AppState.NightModeChanged) reaches each open form's hook (named
		// OnRefreshRequested or OnRefreshed); Refresh doesn't call it, as a form's hook may call Refresh itself.
		AppState.NightModeChanged += () => { foreach (IForm form in OpenForms.ToArray()) { (form as FormBase)?.OnRefreshRequested(); (form as FormBase)?.OnRefreshed(); } };
	}

	/// <summary>The modal dialog now showing; while set, other forms' panels ignore presses.</summary>
	public static IForm ModalForm;

	/// <summary>A form is being dragged by the user.</summary>
	public static bool IsDragging;

	/// <summary>The main window is moving the other forms along with itself.</summary>
	public static bool IsMovingForms;

	public static int DefaultHeaderHeight = 30;

	/// <summary>
	/// Whether WPF can show windows here: its Win32 host (HwndSource) is there. It is not under Mono,
	/// nor with the windowless WPF stand-in of stubs/wpf; without it forms are not put on the screen.
	/// </summary>
	public static readonly bool WpfAvailable = Type.GetType(
		"System.Windows.Interop.HwndSource, PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") != null;

	Rectangle bounds;
	bool visible;
	bool topMost;
	// WPF-typed objects are held as object so this class loads where WPF is absent (Mono);
	// only the methods that touch them name their types.
	object window;
	object contentPanel;
	IForm previousModal;
	bool loaded;
	bool shownOnce;

	public IForm Owner { get; set; }
	public string Title;
	public ContentPanel2 ContentPanel
	{
		get { return (ContentPanel2)contentPanel; }
		set { contentPanel = value; }
	}
	public iDialogResult DialogResult = iDialogResult.None;
	public bool IsClosed;
	public bool IsDisposed { get; private set; }
	public bool KeypadShown { get; set; }
	public bool IsModal;
	public bool EnableTransparency;
	public bool ShowLogoPane = true;
	public bool CapturesInput;
	public bool ShowsCloseButton = true;
	public int HeaderHeight = DefaultHeaderHeight;
	public FormHeader HeaderLabel;
	public readonly List<ControlBase> Controls = new List<ControlBase>();
	public readonly FormActivityLog ActivityLog;

	public event EventHandler Closed;
	public event Action<FormBase> Shown;

	protected FormBase()
		: this(null)
	{
	}

	public FormBase(IForm owner)
	{
		Owner = owner;
		// A form covers the screen until it sets its own bounds.
		bounds = new Rectangle(0, 0, Constants.Width, Constants.Height);
		ActivityLog = new FormActivityLog(this);
	}

	public FormBase(IForm owner, bool doNotShowLeftTopLogoPane)
		: this(owner)
	{
		ShowLogoPane = !doNotShowLeftTopLogoPane;
	}

	public FormBase(IForm owner, string title)
		: this(owner)
	{
		Title = title;
	}

	public override string ToString()
	{
		return GetType().Name + " " + Title;
	}

	/// <summary>The name of the class this form's class derives from.</summary>
	public string BaseTypeName
	{
		get { return GetType().BaseType.Name; }
	}

	// ------------------------------------------------------------
	// Static form management

	/// <summary>The last shown form that is on top.</summary>
	public static IForm TopMostForm
	{
		get {
			for (int i = OpenForms.Count - 1; i >= 0; i--) {
				if (OpenForms[i].TopMost && OpenForms[i].Visible) {
					return OpenForms[i];
				}
			}
			return OpenForms.Count > 0 ? OpenForms[OpenForms.Count - 1] : null;
		}
	}

	/// <summary>Closes the given forms; null entries are skipped.</summary>
	public static void CloseForms(params FormBase[] forms)
	{
		foreach (FormBase form in forms) {
			if (form != null && !form.IsClosed) {
				form.Close();
			}
		}
	}


	/// <summary>Closes every open form except the main window.</summary>
	public static void CloseAllForms()
	{
		foreach (IForm form in OpenForms.ToArray()) {
			if (form != AppState.MainForm) {
				form.Close();
			}
		}
	}

	public static void CloseOpenForms() { CloseAllForms(); }

	/// <summary>
	/// Closes every open form except the main window and the given ones; forms kept on top stay
	/// open unless includeTopMost is set.
	/// </summary>
	public static void CloseAllForms(bool includeTopMost, params FormBase[] keep)
	{
		foreach (IForm form in OpenForms.ToArray()) {
			if (form == AppState.MainForm || Array.IndexOf(keep, form as FormBase) >= 0) {
				continue;
			}
			if (form.TopMost && !includeTopMost) {
				continue;
			}
			form.Close();
		}
	}

	/// <summary>Closes the open forms, other than the main window and the given one, that overlap it.</summary>
	public static void CloseOverlappingForms(FormBase keep)
	{
		foreach (IForm form in OpenForms.ToArray()) {
			FormBase other = form as FormBase;
			if (other == null || other == keep || form == AppState.MainForm) {
				continue;
			}
			if (keep == null || other.Bounds.IntersectsWith(keep.Bounds)) {
				other.Close();
			}
		}
	}

	/// <summary>Hides the given forms; null entries are skipped.</summary>
	public static void HideForms(params FormBase[] forms)
	{
		foreach (FormBase form in forms) {
			if (form != null) {
				form.Visible = false;
			}
		}
	}

	/// <summary>Hides every open form except the main window.</summary>
	public static void HideForms()
	{
		foreach (IForm form in OpenForms.ToArray()) {
			if (form != AppState.MainForm) {
				form.Visible = false;
			}
		}
	}

	// ------------------------------------------------------------
	// Bounds

	public Rectangle Bounds
	{
		get { return bounds; }
		set {
			bool resized = value.Size != bounds.Size;
			bounds = value;
			ApplyWindowBounds();
			if (resized) {
				OnBoundsChanged(null, bounds.Width, bounds.Height);
				OnSizeChanged(null, bounds.Width, bounds.Height);
				OnSizeChanged();
				OnLayoutChanged();
			}
		}
	}

	public int Left { get { return bounds.X; } set { Bounds = new Rectangle(value, bounds.Y, bounds.Width, bounds.Height); } }
	public int Top { get { return bounds.Y; } set { Bounds = new Rectangle(bounds.X, value, bounds.Width, bounds.Height); } }
	public virtual int Width { get { return bounds.Width; } set { Bounds = new Rectangle(bounds.X, bounds.Y, value, bounds.Height); } }
	public virtual int Height { get { return bounds.Height; } set { Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, value); } }
	public int Right { get { return bounds.Right; } }
	public int Bottom { get { return bounds.Bottom; } }
	public Size Size { get { return bounds.Size; } set { Bounds = new Rectangle(bounds.Location, value); } }
	public Point Location { get { return bounds.Location; } set { Bounds = new Rectangle(value, bounds.Size); } }
	public Point Position { get { return Location; } set { Location = value; } }

	/// <summary>The area below the header, in form coordinates.</summary>
	public Rectangle ContentBounds
	{
		get { return new Rectangle(0, HeaderHeight, bounds.Width, Math.Max(0, bounds.Height - HeaderHeight)); }
	}

	public int TitleBarHeight { get { return HeaderLabel != null ? HeaderLabel.Height : HeaderHeight; } }
	public string Text { get { return Title; } set { Title = value; } }
	protected virtual string Caption { get { return Title; } set { Title = value; } }
	public ContentPanel2 Content { get { return ContentPanel; } set { ContentPanel = value; } }
	public iDialogResult m_DialogResult { get { return DialogResult; } set { DialogResult = value; } }
	public iDialogResult dialogResult { get { return DialogResult; } set { DialogResult = value; } }
	public iDialogResult Result { get { return DialogResult; } set { DialogResult = value; } }
	public iDialogResult DialogResultValue { get { return DialogResult; } set { DialogResult = value; } }

	/// <summary>The form's position on the screen.</summary>
	public Point ScreenOrigin { get { return Location; } }
	public Point ScreenOffset { get { return Location; } }

	/// <summary>While set, presses reach this form even when another modal dialog is showing.</summary>
	public bool AlwaysAcceptsInput;
	public string TypeName { get { return GetType().Name; } }
	public Point ScreenLocation { get { return Location; } set { Location = value; } }

	NumericKeypad keypad;

	/// <summary>The form's on-screen keypad, when it has one; its Enter runs the form's submit hooks.</summary>
	public NumericKeypad Keypad
	{
		get { return keypad; }
		set {
			if (keypad != null) {
				keypad.Accepted -= OnKeypadAccepted;
			}
			keypad = value;
			if (keypad != null) {
				keypad.Accepted += OnKeypadAccepted;
			}
		}
	}
	/// <summary>The keypad a dialog types its fields on: made at the form's foot (five key rows) when the dialog first asks for it.</summary>
	public NumericKeypad ScreenInfo { get { return Keypad ?? (Keypad = AddControl(NumericKeypad.CreateWithDefaultColors(new Rectangle(5, Height - NumericKeypad.GetKeyWidth(5) - 5, Width - 10, 0), 5))); } set { Keypad = value; } }

	object canvas;

	/// <summary>The form's item canvas (a WPF panel), made when first asked for.</summary>
	public ItemCanvas ContentCanvas
	{
		get {
			if (canvas == null) {
				canvas = new ItemCanvas(this);
			}
			return (ItemCanvas)canvas;
		}
		set { canvas = value; }
	}

	internal ItemCanvas CanvasIfMade { get { return (ItemCanvas)canvas; } }

	/// <summary>While set, the form's panels skip drawing.</summary>
	public bool SuppressDrawing;

	public void SetBounds(int x, int y, int width, int height)
	{
		Bounds = new Rectangle(x, y, width, height);
	}

	public void SetFormBounds(int x, int y, int width, int height) { SetBounds(x, y, width, height); }
	public Size ClientSize { get { return Size; } set { Size = value; } }

	/// <summary>Centres the form on the screen.</summary>
	public void CenterForm()
	{
		Location = new Point((Constants.Width - Width) / 2, (Constants.Height - Height) / 2);
	}

	/// <summary>Centres a child form over this one.</summary>
	public void CenterChildForm(IForm child)
	{
		child.Left = Left + (Width - child.Width) / 2;
		child.Top = Top + (Height - child.Height) / 2;
	}

	/// <summary>Gives a child form this form's size and place, so it covers it.</summary>
	public void CenterAndMaximizeChildForm(IForm child)
	{
		child.Size = new Size(Math.Min(child.Width > 0 ? Math.Max(child.Width, Width) : Width, Width), Height);
		CenterChildForm(child);
	}

	protected virtual void OnBoundsChanged(ControlBase control, int width, int height)
	{
	}

	protected virtual void OnSizeChanged()
	{
	}

	// ------------------------------------------------------------
	// Layout

	/// <summary>
	/// Sets the form's bounds and title and puts the title label at the top; the content starts
	/// HeaderHeight below the top.
	/// </summary>
	/// <summary>Pixels added to the height given when the frame is set up.</summary>
	public int ExtraHeight;

	public void AddFormBase(int x, int y, int width, int height, string title, bool movable)
	{
		ClearContent();
		Title = title;
		Bounds = new Rectangle(x, y, width, height + ExtraHeight);
		HeaderLabel = AddControl(new FormHeader(title, new Rectangle(0, 0, width, HeaderHeight)));
		IsMovable = movable;
	}

	public void AddFormBase(int x, int y, int width, int height, string title) { AddFormBase(x, y, width, height, title, true); }
	public void AddFormBase(int x, int y, int width, int height) { AddFormBase(x, y, width, height, null, true); }
	public void SetupFrame(int x, int y, int width, int height, string title) { AddFormBase(x, y, width, height, title, true); }
	public void InitializeForm(int x, int y, int width, int height, string title) { AddFormBase(x, y, width, height, title, true); }
	public void Initialize(int x, int y, int width, int height, string title, bool movable) { AddFormBase(x, y, width, height, title, movable); }
	public void InitializeWindow(int x, int y, int width, int height, string title, bool movable) { AddFormBase(x, y, width, height, title, movable); }
	public void InitializeWindow(int x, int y, int width, int height, string title) { AddFormBase(x, y, width, height, title, true); }
	public void SetFrame(int x, int y, int width, int height, string title) { AddFormBase(x, y, width, height, title, true); }
	public FormHeader TitleLabel { get { return TitleBar; } }

	/// <summary>The title, shown in the title bar.</summary>
	public string TitleText
	{
		get { return Title; }
		set {
			Title = value;
			TitleBar.Text = value;
		}
	}

	/// <summary>Shows the title bar, making it first if the frame has none.</summary>
	public void ShowTitleBar() { TitleBar.Visible = true; }

	/// <summary>Points the on-screen keypad at the given field.</summary>
	public void SetKeypadEntry(TextField field)
	{
		ScreenInfo.CurrentEntry = field;
	}

	public int TitleHeight { get { return TitleBar.Height; } }
	public void CreateHeader() { AddFormBase(Left, Top, Width, Height, Title, true); }

	/// <summary>The title bar at the top of the form; content is laid out below its bottom.</summary>
	public FormHeader TitleBar
	{
		get {
			if (HeaderLabel == null) {
				HeaderLabel = AddControl(new FormHeader(Title, new Rectangle(0, 0, Width, HeaderHeight)));
			}
			return HeaderLabel;
		}
	}

	/// <summary>Drops the form's controls and content panel.</summary>
	public void ClearContent()
	{
		foreach (ControlBase c in Controls) {
			c.Dispose();
		}
		Controls.Clear();
		HeaderLabel = null;
		Keypad = null;
		if (contentPanel != null) {
			ClearContentPanel();
		}
	}


	/// <summary>Ends building the layout: lays out the controls' text and redraws.</summary>
	public virtual void FinishLayout()
	{
		foreach (ControlBase c in Controls) {
			c.RepositionText();
		}
		Invalidate();
	}

	public void CompleteLayout() { FinishLayout(); }

	/// <summary>Starts building the layout again from an empty form.</summary>
	public void BeginLayout() { ClearContent(); }
	public virtual void EndLayout() { FinishLayout(); }
	public virtual void UpdateLayout() { FinishLayout(); }

	/// <summary>Adds a control drawn on the form itself, in form coordinates.</summary>
	public T AddControl<T>(T control) where T : ControlBase
	{
		Controls.Add(control);
		control.AttachTo(this);
		return control;
	}

	public T AddChild<T>(T control) where T : ControlBase { return AddControl(control); }
	public T Add<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddComponent<T>(T control) where T : ControlBase { return AddControl(control); }
	public T addControl<T>(T control) where T : ControlBase { return AddControl(control); }
	public T AddChild2<T>(T control) where T : ControlBase { return AddControl(control); }
	public T ControlCreate<T>(T control) where T : ControlBase { return AddControl(control); }

	public void RemoveControl(ControlBase control)
	{
		if (Controls.Remove(control)) {
			control.Parent = null;
			Invalidate();
		}
	}

	/// <summary>Adds a push button; a click runs the handler.</summary>
	public PushButton AddButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick)
	{
		return AddControl(new PushButton(text, x, y, width, onClick));
	}

	public PushButton CreateButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick) { return AddButton(text, x, y, width, onClick); }
	public PushButton NewButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick) { return AddButton(text, x, y, width, onClick); }
	public PushButton addButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick) { return AddButton(text, x, y, width, onClick); }
	public PushButton AddToolbarButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick) { return AddButton(text, x, y, width, onClick); }
	public PushButton AddGridImageTextButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick) { return AddButton(text, x, y, width, onClick); }

	/// <summary>
	/// Adds a command button. With a handler a click runs it; without one a click closes the
	/// form with the button's Result as the dialog result.
	/// </summary>
	public PushButton AddCmdButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick)
	{
		PushButton button = AddControl(new PushButton(text, x, y, width));
		if (onClick != null) {
			button.Click += onClick;
		} else {
			button.Click += OnCommandButtonClick;
		}
		return button;
	}

	void OnCommandButtonClick(ControlBase sender, Point location)
	{
		PushButton button = sender as PushButton;
		DialogResult = button != null ? button.Result : iDialogResult.None;
		Close();
	}

	/// <summary>A repeating timer raising handler on the UI thread every interval ms.</summary>
	public ITimer SetTimer(bool enabled, int interval, EventHandler handler) { return MakeTimer(enabled, interval, handler); }
	public ITimer StartTimer(bool enabled, int interval, EventHandler handler) { return MakeTimer(enabled, interval, handler); }
	public ITimer CreateTimer(bool enabled, int interval, EventHandler handler) { return MakeTimer(enabled, interval, handler); }

	public ITimer MakeTimer(bool enabled, int interval, EventHandler handler)
	{
		ITimer timer = new FormTimer();
		timer.Interval = interval;
		timer.Tick += handler;
		timer.Enabled = enabled;
		return timer;
	}

	// ------------------------------------------------------------
	// Hit testing and clicks on the form's own controls

	/// <summary>The topmost visible, enabled, selectable control under (x, y) in form coordinates.</summary>
	public ControlBase HitTest(int x, int y)
	{
		for (int i = Controls.Count - 1; i >= 0; i--) {
			ControlBase hit = HitTest(Controls[i], x, y);
			if (hit != null) {
				return hit;
			}
		}
		return null;
	}

	static ControlBase HitTest(ControlBase control, int x, int y)
	{
		if (!control.Visible) {
			return null;
		}
		if (control.Children != null && control.Area.Contains(x, y)) {
			for (int i = control.Children.Count - 1; i >= 0; i--) {
				ControlBase hit = HitTest(control.Children[i], x - control.Area.X, y - control.Area.Y);
				if (hit != null) {
					return hit;
				}
			}
		}
		if (control.IsSelectable && control.Enabled && control.Bounds.Contains(x, y)) {
			return control;
		}
		return null;
	}

	ControlBase pressedControl;
	readonly List<ControlBase> dragHandles = new List<ControlBase>();
	Point dragStart;
	bool dragMoved;

	/// <summary>Registers a control by which the user can drag the form (its title, its icon).</summary>
	public void AddDragHandle(ControlBase control)
	{
		if (control != null && !dragHandles.Contains(control)) {
			dragHandles.Add(control);
			control.IsSelectable = true;
		}
	}

	/// <summary>Press at (x, y) in form coordinates; another modal dialog blocks it.</summary>
	public void PressAt(int x, int y)
	{
		if (!AcceptsInput) {
			return;
		}
		pressedControl = HitTest(x, y);
		dragStart = new Point(x, y);
		dragMoved = false;
		if (pressedControl != null) {
			pressedControl.PressAt(x, y);
		}
		OnPress(pressedControl, new Point(x, y));
		OnMouseDown(pressedControl, x, y);
		OnMouseDown(x, y);
	}

	public void MoveTo(int x, int y)
	{
		// Dragging a handle moves the form so the handle stays under the pointer; the release
		// is then no click.
		if (pressedControl != null && dragHandles.Contains(pressedControl) && IsMovable) {
			if (x != dragStart.X || y != dragStart.Y) {
				IsDragging = true;
				dragMoved = true;
				pressedControl.CancelPress();
				Location = new Point(Left + x - dragStart.X, Top + y - dragStart.Y);
			}
		} else if (pressedControl != null) {
			pressedControl.MoveTo(x, y);
		}
		OnMouseMove(pressedControl, x, y);
	}

	public void ReleaseAt(int x, int y)
	{
		ControlBase control = pressedControl;
		pressedControl = null;
		if (dragMoved) {
			IsDragging = false;
			dragMoved = false;
		}
		if (control != null) {
			control.ReleaseAt(x, y);
		}
		OnMouseUp(control, x, y);
	}

	/// <summary>
	/// Whether presses reach this form: no other modal dialog is in front of it. A form opened
	/// over the modal dialog (its popup menus, the dialogs it opens) is in front of it.
	/// </summary>
	public bool AcceptsInput
	{
		get {
			return !IsClosed && (ModalForm == null || ModalForm == this || AlwaysAcceptsInput
				|| OpenForms.Contains(ModalForm) && OpenForms.IndexOf(this) > OpenForms.IndexOf(ModalForm));
		}
	}

	/// <summary>Whether drags reach this form: input is allowed and no form is being dragged.</summary>
	public bool AcceptsDrag
	{
		get { return AcceptsInput && !IsDragging; }
	}

	// Pointer and key events from the form's item canvas.
	public virtual void OnCanvasMouseDown(lorriRo.Forms.iMouseEventArgs e) { OnMouseDown(e); OnMouseDown(null, e.X, e.Y); OnMouseDown(e.X, e.Y); }
	internal virtual void OnMouseDown(lorriRo.Forms.iMouseEventArgs e) { }
	public virtual void OnCanvasMouseUp(lorriRo.Forms.iMouseEventArgs e) { OnMouseUp(null, e.X, e.Y); }
	public virtual void OnCanvasMouseMove(lorriRo.Forms.iMouseEventArgs e) { OnMouseMove(null, e.X, e.Y); }
	public virtual void OnCanvasKeyUp(EventArgs e) { }

	protected virtual void OnMouseDown(ControlBase control, int x, int y) { }
	protected virtual void OnMouseDown(int x, int y) { }
	protected virtual void OnMouseMove(ControlBase control, int x, int y) { }
	protected virtual void OnMouseUp(ControlBase control, int x, int y) { }
	protected virtual void OnMouseWheel(ControlBase control, int x, int y) { }

	// FieldNotifier: the form's own controls report here.

	public void NotifyHosts(params ControlBase[] changed) { Invalidate(); }
	public void RequestRedraw() { Invalidate(); }
	void FieldNotifier.OnKeyFocus(ControlBase control, int x, int y) { OnBeforeRefresh(control, x, y); }
	void FieldNotifier.OnKeyBlur(ControlBase control, int x, int y) { }
	void FieldNotifier.OnKeyDrag(ControlBase control, int x, int y) { }
	void FieldNotifier.OnKeyUp(ControlBase control, int x, int y) { OnChildSelected(control, x, y); }

	/// <summary>Draws the form's own controls into a bitmap of the form's size.</summary>
	public void DrawControls(Graphics g, Bitmap target)
	{
		foreach (ControlBase c in Controls) {
			c.DrawAt(g, target, 0, 0);
		}
	}

	// ------------------------------------------------------------
	// Life

	public bool Visible
	{
		get { return visible; }
		set {
			if (visible == value) {
				return;
			}
			if (!value) {
				OnHiding();
				OnHide();
			}
			visible = value;
			if (window != null) {
				SetWindowVisible(value);
			}
		}
	}

	public bool TopMost
	{
		get { return topMost; }
		set {
			topMost = value;
			if (window != null) {
				SetWindowTopmost(value);
			}
		}
	}

	/// <summary>Shows the form: the first time it loads and builds its content.</summary>
	public void Show()
	{
		if (IsClosed) {
			return;
		}
		if (!loaded) {
			loaded = true;
			OnLoad();
			Initialize();
			InitializeForm();
			CreateControls();
			// A screen that finds nothing to show refuses to open by returning false from its start
			// hook (each names it differently: RouteForm, FiledPlansForm, FileFlightPlan,
			// FlightHistoryForm, FlightPlanPicker, the log and instrument pickers); it isn't shown.
			if (!OnStarting()) {
				return;
			}
			OnFormLoad();
			if (!OnOpen() || !TryAccept()) {
				return;
			}
			TryPrepareLayout();
			PrepareRoute();
			if (!CenterAndStart()) {
				return;
			}
			OnFormShowing();
			ValidateEntries();
			if (!ValidateInitialState() || !OnAccepting() || !OnAcceptingSelection()) {
				return;
			}
			CenterAndMaximize();
			OnLoaded();
			OnInitializedBase();
			LoadFieldValues();
			LoadPlanFiles();
			ConfirmNonEmptyList();
			BuildContent();
			OnInitialize();
			ApplyLayout();
			// The screens' CanClose readies an opening screen (AirportDisplay registers itself as the
			// open panel and closes the others, AlertForm places itself, LocationEditor closes other
			// editors), so it runs once its content is built, before it counts as opened.
			if (!CanClose()) {
				return;
			}
			OnOpened();
			OnFirstShow();
			LoadValues();
			OnAfterLoad();
		}
		OnBeginShow();
		OnBeforeShow();
		OnPositionForm();
		RestoreLocation();
		CaptureOpacity();
		ShowCurrentPanel();
		RegisterInstance();
		Visible = true;
		if (!OpenForms.Contains(this)) {
			OpenForms.Add(this);
		}
		SetActive(this);
		if (WpfAvailable) {
			ShowWindow();
		}
		if (!shownOnce) {
			shownOnce = true;
			// A window's Loaded comes before its form's Shown (the main window starts up in Loaded).
			if (window != null && !IsWindowLoaded()) {
				RaiseShownWhenLoaded();
			} else {
				RaiseShown();
			}
		}
		OnEnter();
		Activate();
		OnFormShown();
		OnActivated();
		OnShowActivate();
		OnShownBeginPolling();
		OnFormEvent(EventArgs.Empty);
		OnAfterPaint();
	}

	void RaiseShown()
	{
		OnShown();
		if (Shown != null) {
			Shown(this);
		}
	}

	/// <summary>Makes the form active; the form that was active before is told it lost it.</summary>
	static void SetActive(FormBase form)
	{
		FormBase previous = ActiveForm as FormBase;
		ActiveForm = form;
		if (previous != null && previous != form && !previous.IsClosed) {
			previous.OnDeactivate();
			previous.OnDeactivated();
		}
	}

	/// <summary>Makes this the active form.</summary>
	public void ActivateForm()
	{
		SetActive(this);
		OnResume();
		if (window != null) {
			ActivateWindow();
		}
		OnActivated();
	}

	/// <summary>
	/// Shows the form as a modal dialog and returns the result it was closed with. Where WPF
	/// runs, the call waits in the window's modal loop; elsewhere it returns the result the form
	/// has so far.
	/// </summary>
	public iDialogResult ShowDialog()
	{
		IsModal = true;
		previousModal = ModalForm;
		ModalForm = this;
		KeepDialogOnTop();
		Show();
		if (!OpenForms.Contains(this)) {
			// It refused to open: nothing to wait for.
			ModalForm = previousModal;
			return DialogResult;
		}
		if (!IsClosed && WpfAvailable) {
			RunModalLoop();
		}
		return DialogResult;
	}

	protected virtual void KeepDialogOnTop()
	{
		TopMost = true;
	}

	/// <summary>Closes the form.</summary>
	public void Close()
	{
		if (IsClosed) {
			return;
		}
		// Closed from here on, so a hook that disposes the form doesn't close it again.
		IsClosed = true;
		OnClosingDialog();
		SaveCheckStates();
		OnClosing();
		OnSaving();
		OnActivate();
		ZoomToResults();
		OnFormClosing();
		// A screen puts back what it changed while open (RouteForm, WindsForm) as it closes.
		RestoreSettings();
		OnClose();
		OnExit();
		OnCloseCleanup();
		processWhenMadeDockable();
		visible = false;
		OpenForms.Remove(this);
		if (ActiveForm == this) {
			ActiveForm = OpenForms.Count > 0 ? OpenForms[OpenForms.Count - 1] : null;
		}
		if (ModalForm == this) {
			ModalForm = previousModal;
		}
		if (window != null) {
			CloseWindow();
		}
		UnregisterInstance();
		OnClosed();
		OnClosedCore();
		OnFormClosed();
		DoDispose();
		ClearInstanceOnDestroy();
		if (Closed != null) {
			Closed(this, EventArgs.Empty);
		}
	}

	public virtual void Dispose()
	{
		Dispose(true);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (IsDisposed) {
			return;
		}
		if (!IsClosed) {
			Close();
		}
		IsDisposed = true;
		DisposeManagedResources();
		foreach (ControlBase c in Controls) {
			c.Dispose();
		}
		if (contentPanel != null) {
			DisposeContentPanel();
		}
	}

	public void Invalidate()
	{
		if (window != null && updateDepth == 0) {
			InvalidateWindow();
		}
	}

	public void RequestRefresh() { Refresh(); }
	public void RefreshLayout() { FinishLayout(); }

	int updateDepth;

	/// <summary>Holds back redraws until the matching EndUpdate.</summary>
	public void BeginUpdate()
	{
		updateDepth++;
	}

	public void EndUpdate()
	{
		if (updateDepth > 0 && --updateDepth == 0) {
			Invalidate();
		}
	}

	public virtual void Refresh()
	{
		OnRefresh();
		RefreshControls();
		RefreshPlates();
		RefreshState();
		UpdateControlStates();
		RefreshFields();
		OnDataInvalidated();
		OnAfterRefresh();
		Invalidate();
	}

	/// <summary>A request to close (the back or close key): closes and tells whether it did.</summary>
	public virtual bool TryClose()
	{
		Close();
		return IsClosed;
	}

	protected virtual bool CanClose() { return true; }
	protected virtual void OnLoad() { }
	protected virtual void OnLoad(EventArgs e) { }
	protected virtual bool OnFormLoad() { return true; }
	protected virtual bool OnOpen() { return true; }
	protected virtual void BuildContent() { }
	protected virtual bool OnBeforeShow() { return true; }
	protected virtual void OnShown() { }
	protected virtual void OnActivated() { }
	protected virtual void OnDeactivate() { }
	protected virtual void OnClosing() { }
	protected virtual void OnFormClosing() { }
	protected virtual void OnClosed() { }
	protected virtual void OnOpened() { }
	protected virtual bool TryAccept() { return true; }
	protected virtual bool TryPrepareLayout() { return true; }
	protected virtual void RestoreSettings() { }
	protected virtual bool OnBeginShow() { return true; }
	protected virtual void RegisterInstance() { }
	protected virtual void UnregisterInstance() { }
	protected virtual void OnEnter() { }
	protected virtual void OnDeactivated() { }
	protected virtual void OnClose() { }
	protected virtual void OnExit() { }
	protected virtual void OnFormClosed() { }
	protected virtual void OnRefresh() { }
	protected virtual void OnAfterRefresh() { }
	protected virtual void OnReset() { }
	protected virtual void ResetAndNotify() { }
	protected virtual bool PrepareRoute() { return true; }
	protected virtual bool CenterAndStart() { return true; }
	protected virtual bool OnFormShowing() { return true; }
	protected virtual bool ValidateEntries() { return true; }
	protected virtual void LoadValues() { }
	protected virtual void OnAfterLoad() { }
	protected virtual void OnPositionForm() { }
	protected virtual void OnShowActivate() { }
	protected virtual void OnShownBeginPolling() { }
	protected virtual void OnFormEvent(EventArgs e) { }
	protected virtual void OnAfterPaint() { }
	protected virtual void OnCloseCleanup() { }
	protected virtual void processWhenMadeDockable() { }
	protected virtual void DoDispose() { }
	protected virtual void OnInitialize() { }
	protected virtual bool Initialize() { return true; }
	protected virtual bool ValidateInitialState() { return true; }
	protected virtual bool OnAccepting() { return true; }
	protected virtual bool OnAcceptingSelection() { return true; }
	protected virtual bool CenterAndMaximize() { return true; }
	protected virtual bool OnLoaded() { return true; }
	protected virtual void OnInitializedBase() { }
	protected virtual void LoadFieldValues() { }
	protected virtual void LoadPlanFiles() { }
	protected virtual void ConfirmNonEmptyList() { }
	protected virtual void ApplyLayout() { }
	protected virtual void OnFirstShow() { }
	protected virtual void OnFormShown() { }
	protected virtual void OnResume() { }
	protected virtual void OnClosingDialog() { }
	protected virtual void SaveCheckStates() { }
	protected virtual void OnRefreshRequested() { }
	protected virtual void RefreshFields() { }
	protected virtual void OnDataInvalidated() { }
	protected virtual void OnRefreshed() { }
	protected virtual void OnLayoutChanged() { }
	protected virtual void OnFormKeyDown(System.Windows.Forms.KeyEventArgs e) { }

	/// <summary>The remote's OK key (Enter) was pressed; true when the form handled it.</summary>
	public virtual bool RemoteOK() { return false; }
	protected virtual void ClearInstanceOnDestroy() { }
	protected virtual void DisposeManagedResources() { }
	protected virtual void RefreshState() { }
	protected virtual void UpdateControlStates() { }
	protected virtual void RefreshControls() { }
	protected virtual void RefreshPlates() { }
	protected virtual void OnHiding() { }
	protected virtual void OnHide() { }
	protected virtual bool OnPreRender() { return true; }
	protected virtual void OnKeyDown(System.Windows.Forms.KeyEventArgs e) { }

	/// <summary>Asks for the form to be drawn again, once OnPreRender has prepared it.</summary>
	public void RequestRender()
	{
		if (OnPreRender()) {
			Invalidate();
		}
	}

	// Keypad submit (Enter): the forms name their handler differently.
	protected virtual void OnKeypadItemSelected(NumericKeypad keypad) { }
	protected virtual void OnSubmitNameRequested(NumericKeypad keypad) { }
	protected virtual void OnSubmitRequested(NumericKeypad keypad) { }
	protected virtual void OnConfirm(NumericKeypad keypad) { }
	protected virtual void ApplyState(NumericKeypad keypad) { }

	protected void OnKeypadAccepted(NumericKeypad keypad)
	{
		OnKeypadItemSelected(keypad);
		OnSubmitNameRequested(keypad);
		OnSubmitRequested(keypad);
		OnConfirm(keypad);
		ApplyState(keypad);
	}

	// ------------------------------------------------------------
	// Keys and threads

	/// <summary>Key pressed in one of the form's panels.</summary>
	public void ProcessKeyDown(System.Windows.Input.KeyEventArgs e)
	{
		var keyArgs = new System.Windows.Forms.KeyEventArgs((System.Windows.Forms.Keys)System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key));
		OnKeyDown(keyArgs);
		OnFormKeyDown(keyArgs);
		if (e.Key == System.Windows.Input.Key.Return && RemoteOK()) {
			return;
		}
		if (e.Key == System.Windows.Input.Key.Escape) {
			DialogResult = iDialogResult.Cancel;
			Close();
		}
	}

	public bool InvokeRequired
	{
		get { return !AppState.IsUiThread && AppState.UiThread != null; }
	}

	public object Invoke(string reason, Delegate method)
	{
		if (window != null) {
			return InvokeOnWindow(method);
		}
		return method.DynamicInvoke();
	}

	public void SetBusy(bool busy)
	{
		// The main window's constructor clears it before TryInitialize makes the platform: no wait
		// cursor is up then.
		if (Platform.Instance != null) {
			Platform.Instance.SetWaitCursor(busy);
		}
	}

	/// <summary>Takes the scale between logical and WPF units from the screen constants.</summary>
	public void LoadWindowLayout()
	{
		if (Constants.ScreenScaleX_Inv > 0 && Constants.ScreenScaleY_Inv > 0) {
			WindowLayout.m_sxInvese = Constants.ScreenScaleX_Inv;
			WindowLayout.m_syInvese = Constants.ScreenScaleY_Inv;
			WindowLayout.m_sx = 1 / Constants.ScreenScaleX_Inv;
			WindowLayout.m_sy = 1 / Constants.ScreenScaleY_Inv;
		}
	}

	// ------------------------------------------------------------
	// The WPF window. Only these members touch WPF types, so the rest runs where WPF is absent.

	public FormWindow Window
	{
		get {
			if (window == null) {
				window = new FormWindow(this);
				ApplyWindowBounds();
			}
			return (FormWindow)window;
		}
	}


	/// <summary>Whether drawing is held back while the window is not shown.</summary>
	public bool IsHidden { get { return window == null || !visible; } }

	void ApplyWindowBounds()
	{
		if (window != null) {
			SetWindowBounds();
		}
	}

	void SetWindowTopmost(bool value)
	{
		Window.Topmost = value;
	}

	void SetWindowBounds()
	{
		Window.SetLogicalBounds(bounds);
	}

	void ClearContentPanel()
	{
		ContentPanel.ClearControls();
	}

	void DisposeContentPanel()
	{
		ContentPanel.Dispose();
	}

	void ShowWindow()
	{
		Window.Topmost = topMost;
		Window.Show();
	}

	bool IsWindowLoaded()
	{
		return Window.IsLoaded;
	}

	void RaiseShownWhenLoaded()
	{
		System.Windows.RoutedEventHandler loaded = null;
		loaded = (s, e) => {
			Window.Loaded -= loaded;
			RaiseShown();
		};
		Window.Loaded += loaded;
	}

	void RunModalLoop()
	{
		Window.RunModal();
	}

	void SetWindowVisible(bool value)
	{
		if (value) {
			Window.Show();
		} else {
			Window.Hide();
		}
	}

	void CloseWindow()
	{
		Window.CloseFromForm();
	}

	void ActivateWindow()
	{
		Window.Activate();
	}

	void InvalidateWindow()
	{
		Window.InvalidateVisual();
	}

	object InvokeOnWindow(Delegate method)
	{
		return Window.Dispatcher.Invoke(method, new object[0]);
	}
}

/// <summary>The title bar of a form: the title centred on the header background.</summary>
internal class FormHeader : LabelLayer
{
	public static ThemeBrush HeaderBrush = ThemeBrush.GetOrCreateFromIColor(iColors.UI.ButtonBackground);

	public FormHeader(string title, Rectangle bounds)
		: base(title, bounds, 0, FontScaling.Font16Bold, HeaderBrush, iColors.UI.ButtonText)
	{
		Text_Antialiased = true;
	}

	public int HeaderHeight { get { return Height; } }
	public int TitleBarHeight { get { return Height; } }
	public int TitleHeight { get { return Height; } }
	public int HeaderBottom { get { return Bottom; } }
	public int InstrumentTapeHeight { get { return Height; } }
	public int TopMargin { get { return Bottom + 2; } }
	public void SetCaption(string text) { Text = text; }
	public int ContentTop { get { return Bottom; } }
	public int MainMenuHeight { get { return Bottom; } }
	public int ToolbarHeight { get { return Bottom; } }
	public BitmapFont HeaderFont { get { return Theme; } set { Theme = value; } }
	public BitmapFont TitleFont { get { return Theme; } set { Theme = value; } }

	/// <summary>Flags a form sets on its header: width fitted to the title, its own font, an open (expanded) header, a bold title.</summary>
	public bool AutoWidth;
	public bool UseCustomFont;
	public bool IsOpen;
	public bool BoldHeader;
}
