/*
 * Shows a modal text-entry dialog that takes input from the form's keypad and has a prompt label,
 * an optional description and link, an input field, and Clear, OK and Cancel buttons. The static
 * helpers fall back to normal input mode, show the dialog, and return the typed text on OK, or ""
 * with wasCanceled set otherwise. Keypad changes go through OnTextChanged, which mirrors and
 * truncates the text and gates OK on MinimumLength. OK and keypad selection both go through
 * SendText, which also needs Validator to accept the text. An optional CompletionCheck is polled
 * each second after showing.
 */
using System;
using System.Drawing;
using lorriRo;

internal class ValidatedInputDialog : FormBase
{
	public string   Prompt;
	public string   Description;
	public string   LinkText;
	public Func< string, bool > Validator;
	public LabelLayer PromptLabel;
	public LabelLayer LinkLabel;
	public TextField  InputBox;
	private PushButton ClearButton;
	public PushButton CancelButton;
	public PushButton OkButton;
	public Func< bool > CompletionCheck;
	public int MinimumLength;
	/// <summary>
	/// When zero or negative, as with the -1 the helpers pass when no limit is given, OnTextChanged
	/// does no truncation.
	/// </summary>
	public readonly int MaximumLength;
	public int ReservedValue;

	public static string ShowInputDialog( IForm parent, string title, string buttonText, string text, int minChars )
	{
		return ShowInputDialogWithOptions( parent, title, buttonText, text, minChars, false );
	}


	public static string ShowInputDialogWithOptions( IForm parent, string title, string buttonText, string text, int minChars, bool canClose )
	{
		bool wasCanceled;
		return ShowInputDialogCore( parent, title, buttonText, text, minChars, canClose, -1, InputMode.NoneMode, out wasCanceled );
	}

	public static string ShowInputDialogWithLimit( IForm parent, string title, string buttonText, string text, int minChars, bool canClose, int maxChars )
	{
		bool wasCanceled;
		return ShowInputDialogCore( parent, title, buttonText, text, minChars, canClose, maxChars, InputMode.NoneMode, out wasCanceled );
	}

	/// <summary>
	/// A mode whose Flags are 0, such as the NoneMode the helpers pass, is replaced by NormalMode,
	/// and canClose is inverted into showBorder. Cancel returns "" rather than the starting text,
	/// and this path leaves Validator and CompletionCheck unset.
	/// </summary>
	public static string ShowInputDialogCore( IForm parent, string title, string buttonText, string text, int minChars, bool canClose, int maxChars, InputMode mode,
									out bool wasCanceled )
	{
		if ( text == null )
			text = "";

		if ( mode.Flags == 0 )
			mode = InputMode.NormalMode;

		var dlg = new ValidatedInputDialog( parent, mode, maxChars, !canClose, title, null, null );

		dlg.MinimumLength    = minChars;
		dlg.InputText        = text;
		dlg.PromptLabel.Text = title;

		if ( !string.IsNullOrEmpty( buttonText ) )
			dlg.OkButton.Text = buttonText;

		if ( dlg.ShowDialog() == iDialogResult.OK )
		{
			wasCanceled = false;
			Log.Info( StringTable.Lookup( 132816 ), title, dlg.InputText );

			return dlg.InputText;
		}

		wasCanceled = true;

		return "";
	}

	public ValidatedInputDialog( IForm       parent,
								 InputMode   mode,
								 int         maxChars,
								 bool        showBorder,
								 string      prompt,
								 string      description,
								 string      linkText
								 ) : base( parent, true )
	{
		Prompt        = prompt;
		MaximumLength = maxChars;
		Description   = description;
		LinkText      = linkText;
		BuildLayout( mode, showBorder );
	}

	protected void BuildLayout( InputMode mode, bool showBorder )
	{
		BeginLayout();

		var margin = 10;

		// The margin grows by half of any extra screen width; ExtraWidth 40 gives a margin of 30.
		if ( Constants.ExtraWidth > 0 )
			margin += Constants.ExtraWidth / 2;

		var y         = 5;
		var rowHeight = PushButton.DefaultSize;
		var x         = margin;

		if ( !string.IsNullOrEmpty( Description ) )
		{
			var font      = FontScaling.ScaleFont( FontScaling.Font14Regular );
			var size      = font.MeasureWrapped( Description, Width - 2 * x );
			var height    = size.Height;
			// The description is capped at 80 plus however far the form height exceeds 480; a
			// 600-pixel form caps it at 200.
			var maxHeight = 80 + ( Height - 480 );

			if ( height > maxHeight )
				height = maxHeight;

			y = this.AddControl( new LabelLayer( Description, new Rectangle( x, y, Width - 2 * x, height ), 0, FontScaling.Font14Regular, (ThemeBrush)null, (iColor)null ) ).Bottom + 10;
		}

		// OK takes two shares and Cancel one share of the width left after the margin and 20
		// pixels. With Width 480 and x 10, each share is 150, so OK spans 10 to 310 and Cancel 320
		// to 470.
		var buttonWidth = ( Width - x - 20 ) / 3;

		OkButton = AddButton( StringTable.Lookup( 1722 ), x, y, buttonWidth * 2, OnOkClicked );
		OkButton.Highlighted = true;

		x = OkButton.Right + 10;

		CancelButton = AddButton( StringTable.Lookup( 56644 ), x, y, buttonWidth, OnCancelClicked );

		NumericKeypad.GetKeyWidth( 5 );

		x = margin;

		var clearWidth  = 70;
		// Leaves room for the 70-pixel Clear button and a 10-pixel gap; with Width 480 and margin
		// 10, the field is 380 wide and Clear ends at 470, level with Cancel's right edge.
		var inputWidth  = Width - x * 2 - 10 - clearWidth;
		var labelHeight = 28;
		var inputHeight = rowHeight;

		if ( Constants.IsPortraitMode )
			inputHeight += 20;

		// Limits from 101 to 399 characters get 30 more pixels of field height on screens taller
		// than 550.
		if ( MaximumLength > 100 && MaximumLength < 400 && Constants.Height > 550 )
			inputHeight += 30;

		RemoveControl( InputBox );

		// The label and field are stacked upward from the keypad: label 28, gap 5, then the field,
		// so the field's bottom sits 10 pixels above ScreenInfo.Top.
		y = ScreenInfo.Top - inputHeight - labelHeight - 15;

		PromptLabel = this.AddControl( new LabelLayer( Prompt, new Rectangle( x, y, Width - 2 * x, labelHeight ), 5, FontScaling.Font14Bold, (ThemeBrush)null, (iColor)null ) );

		if ( !string.IsNullOrEmpty( LinkText ) )
		{
			var linkWidth = ( Constants.IsCompactLayout && Constants.IsPortraitMode ) ? 180 : 210;

			// The prompt label gives up the link width plus 10, so the link fits to its right on
			// the same row.
			PromptLabel.Width -= linkWidth + 10;

			LinkLabel = this.AddControl( new LabelLayer( LinkText, new Rectangle( PromptLabel.Right + 10, y, linkWidth, labelHeight ), 0, FontScaling.Font14BoldUnderline, null, iColors.UI.TextLink ) );
			LinkLabel.IsActive = true;

			ControlBase.LinkSiblings( new ControlBase[] { PromptLabel, LinkLabel } );
		}

		y = PromptLabel.Bottom + 5;

		InputBox = this.AddControl( new TextField( "", new Rectangle( x, y, inputWidth, inputHeight ), 5, FontScaling.Font16Regular ) );
		InputBox.MaxLength  = MaximumLength;
		InputBox.Decoration = mode;
		InputBox.ShowBorder = showBorder;

		x = InputBox.Right + 10;

		ClearButton = AddButton( StringTable.Lookup( 9195 ), x, y, clearWidth, OnClearClicked );

		ScreenInfo.CurrentEntry  = InputBox;
		ScreenInfo.Visible       = true;
		// Handlers are attached to this dialog's own keypad (FormBase.ScreenInfo), which closes with
		// the dialog, so they are not detached in this class.
		ScreenInfo.Changed      += OnTextChanged;
		ScreenInfo.ItemSelected += OnItemSelected;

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

		// Over-long text is cut, and the method returns before the OK update; with limit 5,
		// "123456" becomes "12345".
		if ( MaximumLength > 0 && ScreenInfo.Text.Length > MaximumLength )
		{
			ScreenInfo.Text = ScreenInfo.Text.Substring( 0, MaximumLength );
			return;
		}

		var enoughText = ScreenInfo.Text.Length >= MinimumLength;

		// The OK state and the render request change only when the length crosses MinimumLength,
		// not on every keystroke.
		if ( enoughText != OkButton.Enabled )
		{
			OkButton.Enabled = enoughText;
			ContentCanvas.RequestRender( StringTable.Lookup( 131379 ) );
		}
	}

	private void OnClearClicked( ControlBase control, Point point )
	{
		ScreenInfo.Text = "";
	}

	private void OnItemSelected( NumericKeypad keypad )
	{
		// Keypad selection submits only once MinimumLength is met, the same rule that enables OK.
		if ( InputText.Length >= MinimumLength )
			SendText();
	}

	private void OnOkClicked( ControlBase control, Point point )
	{
		SendText();
	}

	void SendText( )
	{
		// A null Validator accepts any text; a rejecting one leaves the dialog open with no result
		// set.
		if ( Validator == null || Validator( InputText ) )
		{
			DialogResult = iDialogResult.OK;
			Close();
		}
	}

	private void OnCancelClicked( ControlBase control, Point point )
	{
		DialogResult = iDialogResult.Cancel;
		Close();
	}

	protected override bool OnFormLoad( )
	{
		AppState.MainForm.CenterAndMaximizeChildForm( this );

		OkButton.Enabled = ScreenInfo.Text.Length >= MinimumLength;

		// Also closes the plate group, which InputPromptDialog leaves open.
		FormBase.CloseForms( new FormBase[] { RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current } );

		ActivateForm();

		return base.OnFormLoad();
	}

	protected override void OnShownBeginPolling( )
	{
		base.OnShownBeginPolling();

		// Polling starts only if CompletionCheck was assigned before the dialog was shown.
		if ( CompletionCheck != null )
			SetTimer( true, 1000, OnPollTimer );
	}

	private void OnPollTimer( object sender, EventArgs e )
	{
		if ( CompletionCheck != null )
		{
			try
			{
				// Clearing CompletionCheck turns later ticks into no-ops. The close is deferred to
				// the next tick, and this path sets no DialogResult of its own.
				if ( ! CompletionCheck() )
				{
					CompletionCheck = null;
					Platform.Instance.ExecuteOnNextTick( Close );
				}
			}
			catch ( Exception ex )
			{
				// A check that throws is logged and stops polling, but the dialog stays open.
				CompletionCheck = null;
				Log.Error( StringTable.Lookup( 131339 ), ex );
			}
		}
	}

	protected override void OnBoundsChanged( ControlBase control, int width, int height )
	{
		base.OnBoundsChanged( control, width, height );

		if ( Visible )
			ContentCanvas.RequestRender( StringTable.Lookup( 167459 ) );
	}

	public static ThemedPen PanelStyle   = new ThemedPen( new iColor( iColors.Black, (Color)iColor.FromGreyscale( 200 ) ) );
	public static iColor    PromptColors = new iColor( iColors.White, iColors.Black );
}
