using System;
using System.Drawing;
using System.IO;
using System.Linq;
using lorriRo;
using lorriRo.Application;
using Xunit;

// Screens and their controls driven through FormBase's press and release, as the form's window
// would, without the WPF window (WPF does not run under Mono).
public class ScreenTests
{
	static ScreenTests()
	{
		// The program's start, as far as it runs here: the constants into a device folder (the fonts
		// beside esectional.exe), the platform MainWindow2 makes, the screen size.
		string device = Path.Combine(Path.GetTempPath(), "esectional-ui-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(device);
		try {
			Constants.Initialize(device);
		} catch (NullReferenceException) {
			// The default disk mount (drive C:) can't be made here, so the start stops after the
			// folders (FontsDir among them) and before the screen size, which is set below.
		}
		AppState.AppSettings = Settings.Load();
		AppState.AppSettings.OnConstructed();
		Platform.Instance = new lorriRo.Platforms.Platform_iPad();
		Constants.SetScreenDimensions(800, 480);
		// The main window (MainWindow2) is WPF's and can't open here; a bare form, shown, stands in
		// its place as the owner the dialogs centre on. The map and the start-up loader are made as
		// MainWindow2 and MapOverlayManager make them.
		AppState.MainForm = new FormBase(null);
		((FormBase)AppState.MainForm).Show();
		AppState.Map = new AviationMap();
		// MainWindow2.OnWindowLoaded's map controller, then MapOverlayManager.Initialize's steps up to
		// the services (the ADS-B controller the setup menu reads among them).
		AppState.MapEventRouter = new MapOverlayManager();
		AppState.MapEventRouter.SetPixelFormat(System.Drawing.Imaging.PixelFormat.Format32bppRgb, 32);
		AppState.DisplayState = lorriRo.Data.PersistentState2.Load();
		AppState.DisplayState.OnConstructed();
		AppState.StateStore = new lorriRo.Data.PersistentState();
		new BootLog(lorriRo.Forms.Program.BootLogFileName);
		new SystemInitializer().InitializeServices();
		// The end of MapOverlayManager's start: message boxes now open at once instead of later.
		AppState.IsReady = true;
	}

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
	public void FontMissingFromTheSetFallsBackToTheNextSmaller()
	{
		// The set's fonts load from their files beside esectional.exe; a face with no file steps
		// down to the set's next smaller size (this recursed without end when no font file was there).
		Assert.True(FontScaling.Font14Bold.IsLoaded);
		Assert.Same(FontScaling.Font14Bold, BitmapFont.FontCache.Load("Arial", 15, FontStyle.Bold));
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
	public void MessageBoxClosesWithTheAnswerPressed()
	{
		// Without WPF's modal loop ShowDialog returns at once; the box stays open for the press.
		MessageBoxForm.Show(AppState.MainForm, "Delete?", "T", iMessageBox.Buttons.YesNo);
		var box = (MessageBoxForm)FormBase.OpenForms.Last();
		Assert.NotNull(box.ContentPanel);
		Assert.Equal(StringTable.Lookup(160340), box.PrimaryButton.Text);
		Click(box, box.PrimaryButton);
		Assert.Equal(iDialogResult.No, box.DialogResult);
		Assert.True(box.IsClosed);

		MessageBoxForm.Show(AppState.MainForm, "Done", "T", iMessageBox.Buttons.OK);
		box = (MessageBoxForm)FormBase.OpenForms.Last();
		Assert.Null(box.PrimaryButton);
		Click(box, box.SecondaryButton);
		Assert.Equal(iDialogResult.OK, box.DialogResult);
	}

	[Fact]
	public void MenuItemRunsItsCommandAndCloses()
	{
		// The collision-alerts menu of the settings menus: its first item toggles the alert popups.
		bool before = AppState.AppSettings.CollisionAlertPopupsEnabled;
		MainMenuController.SettingsMenu_CollisionAlerts(new Point(10, 10));
		Assert.True(PopupMenu.IsShowing);
		var view = (DetailForm)FormBase.OpenForms.Last();
		Click(view, view.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(300265)));
		Assert.NotEqual(before, AppState.AppSettings.CollisionAlertPopupsEnabled);
		Assert.True(view.IsClosed);
		Assert.Null(DetailForm.aamp);
	}

	// Runs the program's own master tick (Platform.CreateMasterTimer) until the handler's
	// ExecuteOnNextTick work has opened the screen.
	static T NextTick<T>(Func<T> opened) where T : class
	{
		var timer = Platform.Instance.CreateMasterTimer();
		timer.Interval = 1;
		timer.Enabled = true;
		try {
			for (DateTime end = DateTime.UtcNow.AddSeconds(5); opened() == null && DateTime.UtcNow < end; )
				System.Windows.Forms.Application.DoEvents();
		} finally {
			timer.Dispose();
		}
		return opened();
	}

	static FormBase MenuItem(int key)
	{
		var view = (DetailForm)FormBase.OpenForms.Last();
		Click(view, view.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(StringLookup.Lookup(key))));
		return view;
	}

	[Fact]
	public void SketchListOpensAndItsModeButtonSwitches()
	{
		// The main menu's sketch item and the map's sketch button call this; the main menu itself
		// needs the map's marker layer, which only the chart data load makes.
		SketchManagerForm.OpenSketchManager();
		var list = SketchManagerForm.Instance;
		Assert.False(list.IsClosed);
		Assert.NotEmpty(list.ContentPanel.Controls);
		// No sketches yet: the view switch is off, so a press leaves the new-sketch tiles.
		var mode = Button(list, 229878);
		Assert.False(mode.Enabled);
		Click(list, mode);
		Assert.False(list.NightMode);
		// The add button answers with a notice box.
		Click(list, Button(list, 229872));
		var box = (MessageBoxForm)FormBase.OpenForms.Last();
		Click(box, box.SecondaryButton);
		Assert.Equal(iDialogResult.OK, box.DialogResult);
		Click(list, Button(list, 59037));
		Assert.True(list.IsClosed);
	}

	[Fact]
	public void SetupMenuOpensTheTimerPanelOnTheNextTickAndItsAddButtonOffersPresets()
	{
		MainMenuController.OpenSetupMenu(new Point(10, 10));
		MenuItem(222508);
		var panel = NextTick(() => CountdownTimer.TimerPanel.Instance);
		Assert.NotNull(panel);
		Click(panel, Button(panel, 1748));
		Assert.True(PopupMenu.IsShowing);
		var menu = (DetailForm)FormBase.OpenForms.Last();
		Assert.Contains(menu.Controls.OfType<PushButton>(), b => b.Text == StringTable.Lookup(4051));
	}

	[Fact]
	public void SetupMenuOpensTheAircraftProfileFormWithItsFields()
	{
		MainMenuController.OpenSetupMenu(new Point(10, 10));
		MenuItem(136118);
		var form = AircraftProfileForm.Current ?? (AircraftProfileForm)FormBase.OpenForms.Last(f => f is AircraftProfileForm);
		Assert.NotEmpty(form.ContentPanel.Controls);
	}
}
