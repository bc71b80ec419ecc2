using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using lorriRo;
using lorriRo.Application;
using Xunit;

// Screens that the window and control framework stopped, opened by their own handlers
// on the state the start built (ScreenTests' start), and driven through FormBase's press and release.
public class FrameworkJobTests
{
	static FrameworkJobTests()
	{
		System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ScreenTests).TypeHandle);
	}

	// A key of the form's keypad: keys sit in the keypad's coordinates.
	static void PressKey(FormBase form, NumericKeypad keypad, NumericKeypad.KeyButton key)
	{
		Point p = new Point(keypad.Left + key.Left + key.Width / 2, keypad.Top + key.Top + key.Height / 2);
		form.PressAt(p.X, p.Y);
		form.ReleaseAt(p.X, p.Y);
	}

	static IEnumerable<ControlBase> Descendants(IEnumerable<ControlBase> controls)
	{
		foreach (ControlBase c in controls)
		{
			yield return c;
			foreach (ControlBase d in Descendants(c.Children ?? new List<ControlBase>()))
				yield return d;
		}
	}

	static AircraftProfileForm OpenProfileForm()
	{
		MainMenuController.OpenSetupMenu(new Point(10, 10));
		var menu = (DetailForm)FormBase.OpenForms.Last();
		ScreenTests.Click(menu, menu.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(StringLookup.Lookup(136118))));
		return (AircraftProfileForm)FormBase.OpenForms.Last(f => f is AircraftProfileForm);
	}

	[Fact]
	public void ProfileFieldIsTypedOnTheFieldEditorsKeypadAndDoneWritesItBack()
	{
		var form = OpenProfileForm();
		try
		{
			string ceiling = form.Profile.ServiceCeiling.ToString();
			var field = Descendants(form.ContentPanel.Controls).OfType<TextField>().First(f => f.Text == ceiling && !f.IsLocked);
			// The panel hands a tap to the field as ControlBase.PerformClick; the field opens the editor.
			field.PerformClick(1, 1);
			var editor = (FieldEditor)FormBase.OpenForms.Last(f => f is FieldEditor);
			var key = editor.Keypad.Children.OfType<NumericKeypad.KeyButton>().First(k => char.IsDigit(k.KeyChar));
			PressKey(editor, editor.Keypad, key);
			Assert.Equal(ceiling + key.KeyChar, editor.Keypad.Text);
			ScreenTests.Click(editor, ScreenTests.Button(editor, 1722));
			Assert.True(editor.IsClosed);
			Assert.Equal(ceiling + key.KeyChar, field.Text);
		}
		finally
		{
			form.Close();
		}
	}

	[Fact]
	public void ProfileIdStartingWithADigitIsRefusedAndTheProfileKeepsItsId()
	{
		var form = OpenProfileForm();
		try
		{
			string id = form.Profile.AircraftID;
			// The ID is the profile's first field. An ID must start with a letter: the field is
			// cleared after the message, and the profile keeps the ID it had.
			var field = Descendants(form.ContentPanel.Controls).OfType<TextField>().First();
			field.PerformClick(1, 1);
			var editor = (FieldEditor)FormBase.OpenForms.Last(f => f is FieldEditor);
			editor.Keypad.Text = "";
			PressKey(editor, editor.Keypad, editor.Keypad.Children.OfType<NumericKeypad.KeyButton>().First(k => char.IsDigit(k.KeyChar)));
			ScreenTests.Click(editor, ScreenTests.Button(editor, 1722));
			var notice = FormBase.OpenForms.OfType<MessageBoxForm>().Last();
			ScreenTests.Click(notice, notice.SecondaryButton);
			Assert.Equal("", field.Text);
			Assert.Equal(id, form.Profile.AircraftID);
		}
		finally
		{
			form.Close();
		}
	}

	static NumericKeypad.KeyButton TypingKey(NumericKeypad keypad)
	{
		return keypad.Children.OfType<NumericKeypad.KeyButton>().First(k => char.IsLetterOrDigit(k.KeyChar));
	}

	[Fact]
	public void SignInScreenOpensWithItsKeypadTypingIntoTheFocusedField()
	{
		// The account menu's sign-in item (and the subscription reminder) open it so.
		AppServices.AppSettings.OpenRegistrationPage();
		var signIn = (PlanEditorForm)FormBase.OpenForms.Last(f => f is PlanEditorForm);
		try
		{
			Assert.Contains(signIn.ScreenInfo, signIn.Controls);
			TextField field = signIn.ScreenInfo.CurrentEntry;
			Assert.NotNull(field);
			string before = field.Text;
			var key = TypingKey(signIn.ScreenInfo);
			PressKey(signIn, signIn.ScreenInfo, key);
			Assert.Equal(before + key.KeyChar, field.Text);
		}
		finally
		{
			signIn.Close();
		}
	}

	[Fact]
	public void CreateAccountScreenOpensWithTheDepartureFieldOnItsKeypad()
	{
		// The sign-in screen switches to it (DialogBase.SwitchTo), which shows the factory's form.
		var form = RouteEditorForm.Create();
		form.ShowDialog();
		try
		{
			Assert.False(form.IsClosed);
			TextField field = form.ScreenInfo.CurrentEntry;
			Assert.NotNull(field);
			var key = TypingKey(form.ScreenInfo);
			PressKey(form, form.ScreenInfo, key);
			Assert.EndsWith(key.KeyChar.ToString(), field.Text);
		}
		finally
		{
			form.Close();
		}
	}

	[Fact]
	public void NamePromptTakesTheTypedNameAndClosesWithOk()
	{
		// As the instrument editor asks for a layout's name (without WPF's modal loop the call
		// returns at once and the prompt stays open for the presses).
		ValidatedInputDialog.ShowInputDialog(AppState.MainForm, "T", null, "", 1);
		var prompt = (ValidatedInputDialog)FormBase.OpenForms.Last(f => f is ValidatedInputDialog);
		Assert.False(prompt.OkButton.Enabled);
		var key = TypingKey(prompt.ScreenInfo);
		PressKey(prompt, prompt.ScreenInfo, key);
		// Letters come in lower case until shifted.
		Assert.Equal(key.KeyChar.ToString(), prompt.InputText, true);
		Assert.Equal(prompt.InputText, prompt.InputBox.Text);
		Assert.True(prompt.OkButton.Enabled);
		ScreenTests.Click(prompt, prompt.OkButton);
		Assert.Equal(iDialogResult.OK, prompt.DialogResult);
		Assert.True(prompt.IsClosed);
	}

	[Fact]
	public void NamePromptTakesASpaceTypedOnTheKeyboard()
	{
		// Keys of a keyboard reach the prompt's keypad as NumericKeypad.OnKeyDown.
		InNamePrompt(prompt =>
		{
			foreach (char c in "AB CD")
				prompt.ScreenInfo.OnKeyDown(c, false);
			Assert.Equal("ab cd", prompt.InputText, true);
			Assert.Same(prompt.InputBox, prompt.ScreenInfo.CurrentEntry);
		});
	}

	[Fact]
	public void NamePromptsEnterKeyWaitsForTheShortestName()
	{
		// Enter on a keyboard (key code 13) with no name typed leaves the prompt open, as its
		// disabled OK button does; with a name it closes with OK.
		InNamePrompt(prompt =>
		{
			prompt.ScreenInfo.OnKeyDown(13, false);
			Assert.False(prompt.IsClosed);
			prompt.ScreenInfo.OnKeyDown('A', false);
			prompt.ScreenInfo.OnKeyDown(13, false);
			Assert.True(prompt.IsClosed);
			Assert.Equal(iDialogResult.OK, prompt.DialogResult);
		});
	}

	// Opens the name prompt as the instrument editor does, hands it to the keys, and closes it.
	static void InNamePrompt(Action<ValidatedInputDialog> keys)
	{
		ValidatedInputDialog.ShowInputDialog(AppState.MainForm, "T", null, "", 1);
		var prompt = (ValidatedInputDialog)FormBase.OpenForms.Last(f => f is ValidatedInputDialog);
		try
		{
			keys(prompt);
		}
		finally
		{
			prompt.Close();
		}
	}

	[Fact]
	public void VerticalProfileClosesOnceWithItsCloseButton()
	{
		AppServices.AppSettings.ShowVerticalProfileForm(AppState.MainForm);
		var profile = VerticalProfileForm.Current;
		Assert.NotNull(profile);
		ScreenTests.Click(profile, ScreenTests.Button(profile, 59037));
		Assert.True(profile.IsClosed);
		Assert.True(profile.IsDisposed);
		Assert.Null(VerticalProfileForm.Current);
	}

	[Fact]
	public void SyncDialogListsTheUserFolderChecksWhichToggleWhenTapped()
	{
		// The device list's handler opens it for another device's files (this machine has no
		// network adapter to name this device by).
		PageEditor.ShowEditor((FormBase)AppState.MainForm, "a1b2c3d4e5f6", true);
		var editor = PageEditor.Instance;
		try
		{
			var checks = Descendants(editor.ContentPanel.Controls).OfType<ToggleImageButton>().ToList();
			Assert.Equal(7, checks.Count);
			// Shared data starts checked; filed plans don't.
			Assert.True(checks.Single(c => c.SyncPath == AppCore.ServerPath.Plans).IsChecked);
			var filed = checks.Single(c => c.SyncPath == AppCore.ServerPath.Filed);
			Assert.False(filed.IsChecked);
			filed.PerformClick(1, 1);
			Assert.True(filed.IsChecked);
		}
		finally
		{
			editor.Close();
		}
	}
}
