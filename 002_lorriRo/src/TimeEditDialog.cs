/*
 * A modal dialog edits a duration as whole hours and minutes using an on-screen numeric keypad
 * beside two text fields. The starting time is kept twice: originalTime for Reset and CurrentTime
 * for edits. Keypad input is copied into whichever field is the keypad's current entry. When the
 * entry changes, both fields are parsed and clamped into CurrentTime, then rewritten from it so
 * they stay normalized. OK stores the fields into CurrentTime and closes with an OK result.
 * Instance refers to the most recently constructed dialog.
 */
using System;
using System.Drawing;
using lorriRo;

internal class TimeEditDialog: FormBase
{
	public static TimeEditDialog Instance;

	public string Caption;

	private lorriRo.Time currentTime;

	private lorriRo.Time originalTime;

	private PushButton okButton;

	private PushButton resetButton;

	private TextField hoursField;

	private TextField minutesField;

	private TextField lastField;

	public static TimeEditDialog Create(lorriRo.IForm owner, lorriRo.Time time, string caption)
	{
		return new TimeEditDialog(owner, time, caption);
	}

	public lorriRo.Time CurrentTime
	{
		get
		{
			return this.currentTime;
		}
		private set
		{
			this.currentTime = value;
		}
	}

	protected TimeEditDialog(lorriRo.IForm owner, lorriRo.Time time, string caption) : base(owner, true)
	{
		this.originalTime = time;
		this.CurrentTime = time;
		this.Caption = caption;
		TimeEditDialog.Instance = this;
		this.BuildControls();
	}

	protected void BuildControls()
	{
		int keyWidth = NumericKeypad.GetKeyWidth(5);
		// The height stacks the title header, the keypad and one button row, with gaps of 5, 10
		// and 10 pixels between them.
		int height = this.HeaderHeight + 5 + keyWidth + 10 + PushButton.DefaultSize + 10;
		this.AddFormBase(0, 0, 475, height, this.Caption);
		int left = 10;
		int keypadTop = this.TitleBar.Bottom + 5;
		this.Keypad = this.AddControl<NumericKeypad>(NumericKeypad.Create(new Rectangle(left, keypadTop, 245, keyWidth), 5, ColorPalette.Gray));
		this.Keypad.Changed += new NumericKeypad.ChangedHandler(this.OnKeypadChanged);
		this.Keypad.MaxLength = 2;
		this.Keypad.Visible = true;
		this.Keypad.ItemSelected += new Action<NumericKeypad>(this.OnKeypadAccepted);
		this.Keypad.ApplyLayout(InputMode.NumericOnlyMode | InputMode.ModeFlags.ShowDoneKey);
		this.Keypad.EntryChanged += new Action<NumericKeypad>(this.OnEntryChanged);
		// AddField sets MaxLength to 2, so the hours field is widened to 3 here to allow up to 999
		// hours, the limit ReadFields clamps to.
		this.hoursField = this.AddField(StringTable.Lookup(194815), ref keypadTop);
		this.hoursField.MaxLength = 3;
		this.minutesField = this.AddField(StringTable.Lookup(194756), ref keypadTop);
		// The width minus 40 covers the 10-pixel margins on each side and the 20-pixel gap between
		// the two equal buttons.
		int buttonWidth = (base.Width - 40) / 2;
		keypadTop = this.Keypad.Bottom + 10;
		this.resetButton = this.AddButton(StringTable.Lookup(1670), left, keypadTop, buttonWidth, new Action<ControlBase, Point>(this.OnReset));
		this.okButton = this.AddButton(StringTable.Lookup(1722), this.resetButton.Right + 20, keypadTop, buttonWidth, new Action<ControlBase, Point>(this.OnOk));
		this.UpdateFields();
		this.FinishLayout();
	}

	private TextField AddField(string label, ref int y)
	{
		int height = 43;
		Rectangle rect = new Rectangle(this.Keypad.Right + 10, y, 90, height);
		TextField field = this.AddControl<TextField>(new TextField("", rect, 5, FontScaling.SmallLabelFont, null, null));
		field.RequiresRedraw = true;
		field.MaxLength = 2;
		field.Decoration = (InputMode.NumericOnlyMode | InputMode.ModeFlags.ShowDoneKey);
		field.NextField = this.hoursField;
		field.AllowSpaces = true;
		field.Prompt = StringTable.Lookup(186071);
		if (this.lastField != null)
		{
			this.lastField.NextField = field;
		}
		this.lastField = field;
		rect.X = field.Right + 10;
		rect.Width = base.Width - rect.X - 10;
		this.AddControl<LabelLayer>(new LabelLayer(label, rect, 0, FontScaling.SmallLabelFont, null, null));
		// This advances the caller's y by 49 pixels (43 plus 6), so the next field sits below this
		// one.
		y += height + 6;
		return field;
	}

	protected override void OnAfterPaint()
	{
		base.OnAfterPaint();
		AppState.Map.ExecuteAfterNextPaint(new Action(SubscriptionManager.CheckTrialStatus));
	}

	private void UpdateFields()
	{
		lorriRo.Time current = this.CurrentTime;
		// The cast truncates. For example, 2.5 hours gives 2 hours, and the 0.5-hour remainder
		// becomes 30 minutes.
		int hours = (int)current.ToHours();
		lorriRo.Time time = current - lorriRo.Time.FromHours(hours);
		int minutes = (int)time.ToMinutes();
		this.hoursField.Text = hours.ToString();
		this.minutesField.Text = minutes.ToString(StringTable.Lookup(55957));
		// This defaults keypad input to the hours field when no entry has been chosen yet.
		if (this.Keypad.CurrentEntry == null)
		{
			this.Keypad.CurrentEntry = this.hoursField;
		}
		this.Keypad.Text = this.Keypad.CurrentEntry.Text;
	}

	private void OnKeypadChanged()
	{
		if (this.Keypad.CurrentEntry != null)
		{
			// Overlong keypad text is cut to the field's limit, and the keypad is reset to match.
			// For example, "123" in the minutes field becomes "12".
			if (this.Keypad.Text.Length > this.Keypad.CurrentEntry.MaxLength)
			{
				this.Keypad.CurrentEntry.Text = this.Keypad.Text.Substring(0, this.Keypad.CurrentEntry.MaxLength);
				this.Keypad.Text = this.Keypad.CurrentEntry.Text;
			}
			else
			{
				this.Keypad.CurrentEntry.Text = this.Keypad.Text;
			}
		}
		this.ContentCanvas.RequestRender(StringTable.Lookup(1676));
	}

	private int ParseField(TextField field, int min, int max)
	{
		// Result starts at min and is clamped to [min, max]. For example, minutes typed as "75"
		// becomes 59.
		int result = min;
		lorriRo.Utilities.TryParse(field.Text, ref result);
		result = lorriRo.MathUtil.Clamp(result, min, max);
		return result;
	}

	private void OnReset(ControlBase sender, Point location)
	{
		this.CurrentTime = this.originalTime;
		this.UpdateFields();
		this.ContentCanvas.RequestRender(StringTable.Lookup(1764));
	}

	private void OnOk(ControlBase sender, Point location)
	{
		this.ReadFields();
		this.DialogResult = lorriRo.iDialogResult.OK;
		this.Close();
	}

	private void ReadFields()
	{
		int hours = this.ParseField(this.hoursField, 0, 999);
		int minutes = this.ParseField(this.minutesField, 0, 59);
		this.CurrentTime = lorriRo.Time.FromHours(hours) + lorriRo.Time.FromMinutes(minutes);
	}

	private void OnEntryChanged(NumericKeypad keypad)
	{
		// Reading and then rewriting the fields normalizes them, applying the clamped values and
		// the minutes format.
		this.ReadFields();
		this.UpdateFields();
	}
}
