using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using lorriRo;
using lorriRo.Application;
using Xunit;

// Screens that the window and control framework stopped (issue 17), opened by their own handlers
// on the state the start built (ScreenTests' start), and driven through FormBase's press and release.
public class FrameworkJobTests
{
	static FrameworkJobTests()
	{
		System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ScreenTests).TypeHandle);
	}

	static void Click(FormBase form, ControlBase c)
	{
		form.PressAt(c.Left + c.Width / 2, c.Top + c.Height / 2);
		form.ReleaseAt(c.Left + c.Width / 2, c.Top + c.Height / 2);
	}

	// A key of the form's keypad: keys sit in the keypad's coordinates.
	static void PressKey(FormBase form, NumericKeypad keypad, NumericKeypad.KeyButton key)
	{
		Point p = new Point(keypad.Left + key.Left + key.Width / 2, keypad.Top + key.Top + key.Height / 2);
		form.PressAt(p.X, p.Y);
		form.ReleaseAt(p.X, p.Y);
	}

	static PushButton Button(FormBase form, int key)
	{
		return form.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(key));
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
		Click(menu, menu.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(StringLookup.Lookup(136118))));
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
			Click(editor, Button(editor, 1722));
			Assert.True(editor.IsClosed);
			Assert.Equal(ceiling + key.KeyChar, field.Text);
		}
		finally
		{
			form.Close();
		}
	}
}
