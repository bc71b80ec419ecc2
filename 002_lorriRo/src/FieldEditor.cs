using System;
using System.Drawing;
using lorriRo;

/// <summary>
/// Edits the text of a form's field in a dialog with the on-screen keypad: the field's text, laid
/// out for the field's input mode and length. Done (or the keypad's Enter) puts the text back in
/// the field and calls the form's handler with isDone true; Cancel leaves the field as it was.
/// </summary>
internal class FieldEditor : FormBase
{
	readonly TextField target;
	readonly Action<ControlBase, bool> onChanged;
	TextField preview;
	bool accepted;

	FieldEditor(IForm owner, string title, TextField target, Action<ControlBase, bool> onChanged)
		: base(owner, true)
	{
		this.target = target;
		this.onChanged = onChanged;
		BuildControls(title);
	}

	/// <summary>Opens the editor for the field over the owner form and waits until it closes.</summary>
	public static void Edit(IForm owner, string title, TextField field, Action<ControlBase, bool> onChanged)
	{
		if (field == null || field.IsLocked) {
			return;
		}
		new FieldEditor(owner, title, field, onChanged).ShowDialog();
	}

	void BuildControls(string title)
	{
		int rows = 5;
		int keypadHeight = NumericKeypad.GetKeyWidth(rows);
		int fieldHeight = 43;
		int margin = 10;
		int width = Constants.Width;
		int height = HeaderHeight + 5 + fieldHeight + 5 + keypadHeight + 10 + PushButton.DefaultSize + 10;
		AddFormBase(0, Math.Max(0, Constants.Height - height), width, height, title);

		int y = TitleBar.Bottom + 5;
		preview = AddControl(new TextField(target.Text, new Rectangle(margin, y, width - 2 * margin, fieldHeight), 5, FontScaling.Font14Bold));
		preview.Decoration = target.Decoration;
		preview.MaxLength = target.MaxLength;

		y = preview.Bottom + 5;
		Keypad = AddControl(NumericKeypad.Create(new Rectangle(margin, y, width - 2 * margin, keypadHeight), rows, ColorPalette.Gray));
		Keypad.IsEditable = true;
		Keypad.Visible = true;
		// The keypad types into the preview field (its cursor, layout and length); Done copies it back.
		Keypad.CurrentEntry = preview;

		int buttonWidth = (width - 3 * margin) / 2;
		y = Keypad.Bottom + 10;
		AddButton(StringTable.Lookup(56644), margin, y, buttonWidth, OnCancelClick);
		AddButton(StringTable.Lookup(1722), margin * 2 + buttonWidth, y, buttonWidth, OnDoneClick).Highlighted = true;
		FinishLayout();
	}

	protected override void OnKeypadItemSelected(NumericKeypad keypad)
	{
		base.OnKeypadItemSelected(keypad);
		Accept();
	}

	void OnDoneClick(ControlBase control, Point point)
	{
		Accept();
	}

	void OnCancelClick(ControlBase control, Point point)
	{
		Close();
	}

	void Accept()
	{
		if (accepted) {
			return;
		}
		accepted = true;
		target.Text = Keypad.Text;
		Close();
		if (onChanged != null) {
			onChanged(target, true);
		}
	}
}
