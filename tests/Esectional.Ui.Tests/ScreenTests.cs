using System.Drawing;
using System.Linq;
using lorriRo;
using lorriRo.Application;
using Xunit;

// Screens and their controls driven through FormBase's press and release, as the form's window
// would, without the WPF window (WPF does not run under Mono).
public class ScreenTests
{
	class Prompt : InputPromptDialog
	{
		public Prompt(bool allowEmpty) : base(null, "T", allowEmpty, false) { }
	}

	static void Click(FormBase form, ControlBase c)
	{
		Point p = new Point(c.Left + c.Width / 2, c.Top + c.Height / 2);
		form.PressAt(p.X, p.Y);
		form.ReleaseAt(p.X, p.Y);
	}

	static PushButton Button(FormBase form, int key)
	{
		return form.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(key));
	}

	[Fact]
	public void PromptTakesKeypadEntryAndClosesWithOk()
	{
		var dlg = new Prompt(false);
		dlg.Show();
		// The key rows come from the string table, so the test takes whichever digit key there is.
		var key = dlg.Keypad.Children.OfType<NumericKeypad.KeyButton>().First(k => char.IsDigit(k.KeyChar));
		string typed = key.KeyChar.ToString();
		// Keys sit inside the keypad, in its coordinates.
		Point p = new Point(dlg.Keypad.Left + key.Left + key.Width / 2, dlg.Keypad.Top + key.Top + key.Height / 2);
		dlg.PressAt(p.X, p.Y);
		dlg.ReleaseAt(p.X, p.Y);
		Assert.Equal(typed, dlg.InputText);
		Assert.Equal(typed, dlg.InputBox.Text);

		Click(dlg, Button(dlg, 1722));
		Assert.Equal(iDialogResult.OK, dlg.DialogResult);
		Assert.True(dlg.IsClosed);
		Assert.DoesNotContain(dlg, FormBase.OpenForms);
	}

	[Fact]
	public void PromptCancelAndClearButtons()
	{
		var dlg = new Prompt(true);
		dlg.Show();
		dlg.InputText = "12";
		Click(dlg, Button(dlg, 9195));
		Assert.Equal("", dlg.InputText);
		Click(dlg, Button(dlg, 56644));
		Assert.Equal(iDialogResult.Cancel, dlg.DialogResult);
		Assert.True(dlg.IsClosed);
	}

	[Fact]
	public void DragAwayOrDisabledIsNoClick()
	{
		var dlg = new Prompt(false);
		dlg.Show();
		var ok = Button(dlg, 1722);
		dlg.PressAt(ok.Left + 5, ok.Top + 5);
		dlg.MoveTo(ok.Left + 5, ok.Top + 200);
		dlg.ReleaseAt(ok.Left + 5, ok.Top + 200);
		Assert.False(dlg.IsClosed);

		ok.Enabled = false;
		Click(dlg, ok);
		Assert.False(dlg.IsClosed);
		dlg.Close();
	}

	[Fact]
	public void ModalDialogBlocksPressesOnOtherForms()
	{
		var back = new Prompt(false);
		back.Show();
		var front = new Prompt(false);
		FormBase.aaft = front;
		try {
			Click(back, Button(back, 56644));
			Assert.False(back.IsClosed);
		} finally {
			FormBase.aaft = null;
		}
		Click(back, Button(back, 56644));
		Assert.True(back.IsClosed);
	}

	[Fact]
	public void PopupMenuItemRunsItsCommandAndCloses()
	{
		var menu = new PopupMenu("M", Coordinate.Null, new Point(10, 10), null);
		string chosen = null;
		menu.AddItem<string>("A", null, "a", (c, p, tag) => chosen = tag);
		menu.AddItem<string>("B", null, "b", (c, p, tag) => chosen = tag);
		menu.Show();
		Assert.True(PopupMenu.IsShowing);
		Click(menu.menuView, menu.menuView.Controls.OfType<PushButton>().First(b => b.Text == "B"));
		Assert.Equal("b", chosen);
		Assert.True(menu.menuView.IsClosed);
		Assert.Null(DetailForm.aamp);
	}
}
