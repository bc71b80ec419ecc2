/*
 * Shows a modal prompt whose text is typed on the form's numeric keypad and returns the entered
 * string. The static helpers build the dialog and set the minimum length, the keypad maximum and
 * the initial text. They show it and return the keypad text on OK, or the starting text otherwise.
 * The keypad (ScreenInfo) holds the text: InputText and MaxLength forward to it, and its Changed
 * event copies the text into InputBox and turns OK on or off. The constructor flags pick the
 * keypad column count and the input mode options before layout.
 */
using System.Drawing;
using lorriRo;

internal class InputPromptDialog : FormBase
{
	public string     Caption;
	public TextField  InputBox;
	private PushButton ClearButton;
	private PushButton CancelButton;
	private PushButton OkButton;
	public bool AllowEmpty;
	public bool IsMasked;
	public bool IsMultiline;
	public int ExtraSpacing;

	/// <summary>
	/// Passes true as the last argument, so this path builds the three-column keypad with
	/// IsOctalOnly set, with allowEmpty and isMasked both false.
	/// </summary>
	public static string ShowPromptDialog( IForm parent, string title, string buttonText, string text, int minChars, int maxChars )
	{
		return ShowPromptDialogCore( parent, title, buttonText, text, false, false, minChars, maxChars, true );
	}


	public static string ShowPromptDialogWithOptions( IForm parent, string title, string buttonText, string text, bool allowEmpty, bool isMasked, int minChars, int maxChars )
	{
		return ShowPromptDialogCore( parent, title, buttonText, text, allowEmpty, isMasked, minChars, maxChars, false );
	}

	/// <summary>
	/// A null text becomes "" first, so the non-OK path never returns null. Any close without OK
	/// returns text unchanged; for example, an initial "42" edited to "4275" and then cancelled
	/// yields "42".
	/// </summary>
	public static string ShowPromptDialogCore( IForm parent, string title, string buttonText, string text, bool allowEmpty, bool isMasked, int minChars, int maxChars, bool isMultiline )
	{
		if ( text == null )
			text = "";

		var dlg = new InputPromptDialog( parent, title, allowEmpty, isMasked, isMultiline );

		// These values are set after construction, so OnFormLoad works out the starting OK state
		// from them when the dialog opens.
		dlg.MinimumLength = minChars;
		dlg.MaxLength     = maxChars;
		dlg.InputText     = text;

		if ( !string.IsNullOrEmpty( buttonText ) )
			dlg.OkButton.Text = buttonText;

		if ( dlg.ShowDialog() == iDialogResult.OK )
			return dlg.InputText;

		return text;
	}

	public int MaxLength
	{
		get { return ScreenInfo.MaxLength; }
		set { ScreenInfo.MaxLength = value; }
	}

	protected InputPromptDialog( IForm parent, string title, bool allowEmpty, bool isMasked ) : this( parent, title, allowEmpty, isMasked, false )
	{
	}

	public int MinimumLength = 1;

	protected InputPromptDialog( IForm parent, string title, bool allowEmpty, bool isMasked, bool isMultiline ) : base( parent, true )
	{
		Caption = title;

		AllowEmpty  = allowEmpty;
		IsMasked    = isMasked;
		IsMultiline = isMultiline;

		BuildControls();
	}

	protected void BuildControls( )
	{
		// Five columns when masked or empty input is allowed, otherwise four, and multiline forces
		// three whatever the other flags are.
		var keyColumns = ( IsMasked || AllowEmpty ) ? 5 : 4;

		if ( IsMultiline )
			keyColumns = 3;

		var keyWidth     = NumericKeypad.GetKeyWidth( keyColumns );
		// The form height is 180 plus one key width, and keypadHeight below subtracts the 180
		// again, so the keypad is exactly one key width tall; if GetKeyWidth returns 60, the form
		// is 240 and the keypad 60.
		var headerHeight = 180 + keyWidth;

		AddFormBase( 10, 10, 266, headerHeight, Caption );

		var left = 10;
		var x    = left;
		var y    = TitleBar.Bottom + 5;

		var rowHeight = PushButton.DefaultSize;

		InputBox = this.AddControl( new TextField( "", new Rectangle( x, y, 175, rowHeight ), 5, FontScaling.Font16Regular ) );

		// Each constructor flag turns on one mode option: multiline sets IsOctalOnly, masked sets
		// AllowNegativeSign, and AllowEmpty sets AllowDecimalPoint.
		var mode = InputMode.NumericOnlyMode;

		if ( IsMultiline )
			mode.IsOctalOnly = true;

		if ( IsMasked )
			mode.AllowNegativeSign = true;

		if ( AllowEmpty )
			mode.AllowDecimalPoint = true;

		InputBox.Decoration = mode;

		x = InputBox.Right + 5;

		ClearButton = AddButton( StringTable.Lookup( 9195 ), x, y, 65, OnClearClicked );

		x = left;
		y = InputBox.Bottom + 7;

		var keypadHeight = headerHeight - 180;

		ScreenInfo = this.AddControl( NumericKeypad.CreateWithDefaultColors( new Rectangle( left, y, 245, keypadHeight ), keyColumns ) );
		ScreenInfo.MaxLength     = MaxLength;
		ScreenInfo.Changed      += OnTextChanged;
		// The keypad targets InputBox here, but the text itself stays in the keypad and reaches
		// InputBox only through OnTextChanged.
		ScreenInfo.CurrentEntry  = InputBox;
		ScreenInfo.ItemSelected += OnItemSelected;

		y = Height - PushButton.DefaultSize - 8;

		var buttonWidth = 115;

		x = left;

		CancelButton = AddButton( StringTable.Lookup( 56644 ), x, y, buttonWidth, OnCancelClicked );
		CancelButton.Click += OnCancelClicked;

		x = CancelButton.Right + 15;

		OkButton = AddButton( StringTable.Lookup( 1722 ), x, y, buttonWidth, OnOkClicked );
		OkButton.Highlighted = true;

		ControlBase.LinkSiblings( new ControlBase[] { CancelButton, OkButton } );

		EndLayout();
	}


	public string InputText
	{
		get { return ScreenInfo.Text; }
		set { ScreenInfo.Text = value; }
	}

	private void OnTextChanged( )
	{
		InputBox.Text = ScreenInfo.Text;

		// OK is enabled only when the text meets the minimum length, matching the check in
		// OnFormLoad.
		OkButton.Enabled = ScreenInfo.Text.Length >= MinimumLength;
	}

	private void OnClearClicked( ControlBase control, Point point )
	{
		ScreenInfo.Text = "";
	}

	/// <summary>
	/// A keypad item selection accepts at once with OK and skips the MinimumLength check that gates
	/// the OK button.
	/// </summary>
	private void OnItemSelected( NumericKeypad keypad )
	{
		DialogResult = iDialogResult.OK;
		Close();
	}

	private void OnOkClicked( ControlBase control, Point point )
	{
		DialogResult = iDialogResult.OK;
		Close();
	}

	private void OnCancelClicked( ControlBase control, Point point )
	{
		DialogResult = iDialogResult.Cancel;
		Close();
	}

	protected override bool OnFormLoad( )
	{
		// Before activating, the form is centred and maximized inside the main form, and the route
		// and airspace-check forms are closed.
		AppState.MainForm.CenterAndMaximizeChildForm( this );

		OkButton.Enabled = ScreenInfo.Text.Length >= MinimumLength;

		FormBase.CloseForms( new FormBase[] { RouteForm.Instance, AirspaceCheckForm.Current } );

		ActivateForm();

		return base.OnFormLoad();
	}

	protected override void OnBoundsChanged( ControlBase control, int width, int height )
	{
		base.OnBoundsChanged( control, width, height );

		if ( Visible )
			ContentCanvas.RequestRender( StringTable.Lookup( 167459 ) );
	}

	public static ThemedPen PromptPanelStyle = new ThemedPen( new iColor( iColors.Black, (Color)iColor.FromGreyscale( 200 ) ) );
	public static iColor    PromptTextColors = new iColor( iColors.White, iColors.Black );
}
