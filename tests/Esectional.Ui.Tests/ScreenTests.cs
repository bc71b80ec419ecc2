using System;
using System.Drawing;
using System.IO;
using System.Linq;
using lorriRo;
using lorriRo.Application;
using Xunit;

// Screens and their controls driven through FormBase's press and release, as the form's window
// would, on the program's own start (tests/Shared/ProgramStart.cs; WPF does not run under Mono).
public class ScreenTests
{
	// The tests begin on the program, started (before a test's screens load their fonts). The start
	// queues its expiry check for its first tick; the tests run no tick (past 2020-10-31 the check
	// ends the program) and begin behind the check: that tick's next step marks the start complete,
	// from when on message boxes open at once.
	static ScreenTests()
	{
		GC.KeepAlive(ProgramStart.Window);
		var queue = TickQueue();
		for (int i = 0; i < queue.Count; i++)
			if (Take(queue, i).Method.Name == "MarkStartupComplete")
				Take(queue, i--, true)();
	}

	// The platform's queue of work for its next tick (Platform.ExecuteOnNextTick).
	static System.Collections.IList TickQueue()
	{
		var field = typeof(Platform).GetField("currentQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		return (System.Collections.IList)field.GetValue(Platform.Instance);
	}

	static Action Take(System.Collections.IList queue, int i, bool remove = false)
	{
		object action = queue[i];
		if (remove)
			queue.RemoveAt(i);
		return (Action)action.GetType().GetField("Method").GetValue(action);
	}

	// The work a handler queues for the next tick, run as that tick runs it, without the tick
	// itself (see the static constructor): only what the handler queued, in order.
	internal static void RunQueuedBy(Action handler)
	{
		var queue = TickQueue();
		// Other threads queue work too, under the platform's lock.
		object root = typeof(Platform).GetField("syncRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Platform.Instance);
		int mark = queue.Count;
		handler();
		for (Action next = null; ; next())
			lock (root)
			{
				if (queue.Count <= mark)
					return;
				next = Take(queue, mark, true);
			}
	}

	class Prompt : InputPromptDialog
	{
		public Prompt(bool allowEmpty) : base(null, "T", allowEmpty, false) { }
	}

	internal static void Click(FormBase form, ControlBase c)
	{
		Point p = new Point(c.Left + c.Width / 2, c.Top + c.Height / 2);
		form.PressAt(p.X, p.Y);
		form.ReleaseAt(p.X, p.Y);
	}

	internal static PushButton Button(FormBase form, int key)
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
		// Without WPF's modal loop ShowDialog returns at once; the dialog stays open, modal.
		var front = new Prompt(false);
		front.ShowDialog();
		Click(back, Button(back, 56644));
		Assert.False(back.IsClosed);
		front.Close();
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
		Assert.Null(DetailForm.OpenMenu);
	}

	[Fact]
	public void AirportCriteriaToggleSwitchesWhenPressedAndSearchClosesWithOk()
	{
		// The search screen as the main menu's direct-to opens it; its filter menu's all-airports
		// pick opens the airport criteria over it.
		NavDB.Find.ObjectsByText(AppState.MainForm, "", false, false, null, true, false, AppState.StateStore.CurrentLocation, Coordinate.Null);
		var search = SearchForm.Current;
		Click(search, search.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(StringTable.Lookup(163259))));
		var menu = (DetailForm)FormBase.OpenForms.Last();
		Click(menu, menu.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(159693)));
		var criteria = FormBase.OpenForms.OfType<AirportDisplay.AirportSearchDialog>().Last();
		var fuel = criteria.Controls.OfType<ToggleImageButton>().Single(t => t.Text == StringTable.Lookup(159423));
		bool was = fuel.IsChecked;
		Click(criteria, fuel);
		Assert.Equal(!was, fuel.IsChecked);
		Click(criteria, Button(criteria, 1722));
		Assert.Equal(iDialogResult.OK, criteria.DialogResult);
		Assert.Equal(!was, NavDB.Find.Filter.FilterAirportsByFuel);
		search.Close();
	}

	static FormBase MenuItem(int key)
	{
		var view = (DetailForm)FormBase.OpenForms.Last();
		Click(view, view.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(StringLookup.Lookup(key))));
		return view;
	}

	[Fact]
	public void SketchListOpensWithItsNewSketchTilesAndAnswersItsButtons()
	{
		// The main menu's sketch item and the map's sketch button call this; the main menu itself
		// needs the map's marker layer, which only the chart data load makes.
		SketchManagerForm.OpenSketchManager();
		var list = SketchManagerForm.Instance;
		Assert.False(list.IsClosed);
		Assert.Equal(4, list.ContentPanel.Controls.SelectMany(Descendants).OfType<PushButton>().Count(b => b.UserData is string));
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
		RunQueuedBy(() => MenuItem(222508));
		var panel = CountdownTimer.TimerPanel.Instance;
		Assert.NotNull(panel);
		// No timers yet: add is the highlighted button and delete is off.
		var add = Button(panel, 1748);
		Assert.True(add.Highlighted);
		Assert.False(Button(panel, 303).Enabled);
		Click(panel, add);
		Assert.True(PopupMenu.IsShowing);
		var menu = (DetailForm)FormBase.OpenForms.Last();
		Assert.Contains(menu.Controls.OfType<PushButton>(), b => b.Text == StringTable.Lookup(4051));
		menu.Close();
		Click(panel, Button(panel, 59037));
		Assert.True(panel.IsClosed);
	}

	[Fact]
	public void SetupMenuOpensTheAircraftProfileFormWhichTracksChangesAndClosesWithOk()
	{
		// With one profile the setup menu's profile item opens the profile's own form.
		MainMenuController.OpenSetupMenu(new Point(10, 10));
		MenuItem(136118);
		var form = (AircraftProfileForm)FormBase.OpenForms.Last(f => f is AircraftProfileForm);
		Assert.True(form.ContentPanel.Controls.SelectMany(Descendants).OfType<TextField>().Count() > 10);
		var ok = Button(form, 59037);
		Assert.False(Button(form, 165814).IsEnabled);

		// An edit shows as "save" on the OK button and enables the revert button.
		form.Profile.CruiseSpeedKnots += 10;
		form.Refresh();
		Assert.Equal(StringTable.Lookup(164042), ok.Text);
		Assert.True(Button(form, 165814).IsEnabled);
		form.Profile.CruiseSpeedKnots -= 10;
		form.Refresh();
		Assert.Equal(StringTable.Lookup(59037), ok.Text);

		// Unchanged, OK closes the form, and closing saves the profiles.
		Click(form, ok);
		Assert.True(form.IsClosed);
		Assert.True(File.Exists(Constants.UserDir + "AircraftProfiles.config"));
	}

	[Fact]
	public void PlanAirspeedShownInMilesPerHourIsStoredBackAsKnots()
	{
		// In statute miles the filing page shows the plan's 120 knots as 138 mph; Done in the
		// field's editor keeps 120 knots.
		var units = AppState.AppSettings.DistanceDisplayMode;
		AppState.AppSettings.DistanceDisplayMode = Distance.DisplayModeEnum.Miles;
		var plan = new FlightPlan.FiledPlan { State = FlightPlan.FiledPlanState.Not_Filed };
		plan.ApplyAircraftProfile(lorriRo.Data.AircraftProfile.Current);
		plan.AirspeedKnots = 120;
		var page = new PlanEditorPage(null, plan);
		page.ShowDialog();
		try {
			Assert.Equal("138", page.AirspeedField.Text);
			page.AirspeedField.PerformClick(1, 1);
			var editor = (FormBase)FormBase.OpenForms.Last();
			Click(editor, Button(editor, 1722));
			Assert.True(editor.IsClosed);
			Assert.Equal(120, page.Plan.AirspeedKnots);
		} finally {
			page.Close();
			AppState.AppSettings.DistanceDisplayMode = units;
		}
	}

	[Fact]
	public void WaypointReadoutTapFramesTheWaypointOnTheMapAndFromThePlates()
	{
		// A waypoint readout's tap (FinalNameInstrument's, which the other readouts hand on) frames
		// the ownship and the waypoint, leaving airplane tracking: on the map with no info panel
		// open, and on the plates map with the waypoint's panel still open from an earlier tap.
		AviationMap map = AppState.Map;
		var mode = map.MapModeType;
		var last = lorriRo.Application.MapModeController.LastAviationMapMode;
		int scale = map.Scale;
		Coordinate center = map.CenterLocation;
		var waypoint = new Waypoint(AppState.ActiveFlightPlan.Route, Coordinate.FromDegrees(35.6, -97.4));
		try {
			map.TrackingAirplane = true;
			lorriRo.MapControls.FinalNameInstrument.HandleWaypointInstrumentClick(waypoint);
			Assert.False(map.TrackingAirplane);

			AppServices.AppSettings.ShowInfoPanel(waypoint.Location, waypoint, false, true, false);
			lorriRo.Application.MapModeController.SetMode(AviationMap.ModeType.NonGeorefPlates);
			// The plates were opened from the VFR map, which the tap goes back to.
			lorriRo.Application.MapModeController.LastAviationMapMode = AviationMap.ModeType.VFR;
			Assert.True(map.IsNonGeorefPlatesMode && AirportMapLayer.ActiveInstance.Target == waypoint);
			map.TrackingAirplane = true;
			lorriRo.MapControls.FinalNameInstrument.HandleWaypointInstrumentClick(waypoint);
			Assert.False(map.TrackingAirplane);
		} finally {
			if (AirportMapLayer.ActiveInstance != null)
				AirportMapLayer.ActiveInstance.CloseWindow();
			lorriRo.Application.MapModeController.SetMode(mode);
			lorriRo.Application.MapModeController.LastAviationMapMode = last;
			map.SetScale(scale);
			map.CenterLocation = center;
		}
	}

	[Fact]
	public void AProfileWithTwoEquipmentCodesIsReadBackWhole()
	{
		// Written and read as SaveProfiles and LoadProfiles do, one profile at a time.
		var profile = new lorriRo.Data.AircraftProfile { AircraftID = "N12", CruiseSpeedKnots = 140, WakeTurbulence = "L" };
		profile.ToggleSpecialEquip("G");
		profile.ToggleSpecialEquip("R");
		var saved = new StringWriter();
		profile.Serialize(saved);
		var read = lorriRo.Data.AircraftProfile.Deserialize(new StringReader(saved.ToString()), lorriRo.Data.AircraftProfile.FormatVersion);
		Assert.Equal(new object[] { "G/R", 140, "L" }, new object[] { read.SpecialEquip, read.CruiseSpeedKnots, read.WakeTurbulence });
	}

	[Fact]
	public void ANewProfileStartsWithTheCurrentTypeAsItsOwn()
	{
		var source = lorriRo.Data.AircraftProfile.Current;
		var type = source.AircraftDescription;
		source.AircraftDescription = new FlightPlan.AircraftType.Info("C172", "CESSNA", "172 Skyhawk");
		lorriRo.Data.AircraftProfile.AddNewProfile();
		var copy = lorriRo.Data.AircraftProfile.Current;
		try
		{
			Assert.Equal("C172", copy.AircraftType);
			copy.AircraftType = "PA28";
			Assert.Equal("C172", source.AircraftType);
		}
		finally
		{
			lorriRo.Data.AircraftProfile.Profiles.Remove(copy);
			lorriRo.Data.AircraftProfile.Current = source;
			source.AircraftDescription = type;
			lorriRo.Data.AircraftProfile.SaveProfiles();
		}
	}

	static System.Collections.Generic.IEnumerable<ControlBase> Descendants(ControlBase c)
	{
		foreach (ControlBase child in c.Children ?? new System.Collections.Generic.List<ControlBase>())
		{
			yield return child;
			foreach (ControlBase d in Descendants(child))
				yield return d;
		}
	}

	[Fact]
	public void PastFlightsSaysThereAreNoneOrListsTheLogsToPick()
	{
		// The handler of the map's history menu item (the menu itself needs the map's layers, which
		// the chart data load makes): the log list opens on the next tick; with no logs it doesn't
		// open and a notice box says so.
		RunQueuedBy(() => MainMenuController.SettingsMenu_PastFlights(Coordinate.Null, Point.Empty, null));
		var notice = FormBase.OpenForms.OfType<MessageBoxForm>().LastOrDefault();
		Assert.NotNull(notice);
		Assert.DoesNotContain(FormBase.OpenForms, f => f is FlightHistoryForm);
		Click(notice, notice.SecondaryButton);

		// One log: its row is listed; a tap selects it and turns load on; cancel closes the list.
		string log = Path.Combine(AppState.Gps.LogFolder, StringTable.Lookup(98386));
		File.WriteAllText(log, "x\n");
		try {
			RunQueuedBy(() => MainMenuController.SettingsMenu_PastFlights(Coordinate.Null, Point.Empty, null));
			var form = FormBase.OpenForms.OfType<FlightHistoryForm>().LastOrDefault();
			var row = Assert.Single(form.ContentPanel.Controls.OfType<LabelLayer>(), c => c.Text.StartsWith(StringTable.Lookup(98386)));
			var load = Button(form, 160006);
			Assert.False(load.Enabled);
			// The list's panel hands a tap to the row's cell as ControlBase.PerformClick.
			row.PerformClick(1, 1);
			Assert.Equal(log, form.SelectedEntry.FilePath);
			Assert.True(load.Enabled);
			Assert.False(form.IsClosed);
			// (A second tap opens the log onto the map's trail layer, which the chart data load makes.)
			Click(form, Button(form, 59037));
			Assert.True(form.IsClosed);
			Assert.Equal(iDialogResult.Cancel, form.DialogResult);
		} finally {
			File.Delete(log);
		}
	}

	[Fact]
	public void FlightLogsListTheOnlyRecordedFlight()
	{
		// The report panel's flight logs (AppSettings.ShowFlightLogDialog) with one flight recorded: the
		// list opens with it (a list with nothing to show is refused, with a notice).
		string flight = Log.LogFolderPath + "20240102_" + Strings.EXT_FULL_FLP;
		File.WriteAllText(flight, "x\n");
		FlightLogDialog dialog = null;
		try {
			AppServices.AppSettings.ShowFlightLogDialog();
			dialog = FormBase.OpenForms.OfType<FlightLogDialog>().LastOrDefault();
			Assert.NotNull(dialog);
			Assert.False(dialog.IsClosed);
		} finally {
			if (dialog != null)
				dialog.Close();
			File.Delete(flight);
		}
	}

	[Fact]
	public void NewLocationIsSavedInTheGroupItWasAddedTo()
	{
		// The locations list's add button opens the editor for the group shown
		// (AppSettings.ShowCustomLocationEditor with its name), which needn't be the group edited last.
		var controller = lorriRo.Data.CustomLocation.Controller.Instance;
		if (!controller.DoesGroupExist("Fishing"))
			controller.AddGroup("Fishing");
		lorriRo.Data.CustomLocation.Group.LastEditedGroupName = "Default";
		var fishing = controller.GetGroupByName("Fishing");
		int count = fishing.Locations.Count;
		AppServices.AppSettings.ShowCustomLocationEditor(null, Coordinate.FromDegrees(47.7, -122.2), null, "Fishing", true);
		var editor = (FormBase)FormBase.OpenForms.Last(f => f is LocationEditor);
		Click(editor, Button(editor, 164042));
		Assert.True(editor.IsClosed);
		Assert.Equal(count + 1, fishing.Locations.Count);
	}

	[Fact]
	public void PlanPickerWithNoSavedPlansRefusesToOpenAndLeavesNoModal()
	{
		// The route menu's plans item (FlightPlan.ShowOptionsDialog): the picker's start hook finds
		// no plans, so the dialog returns Cancel without opening, and a notice follows on the next tick.
		var picker = AppServices.AppSettings.CreateFlightPlanPicker(null, false);
		RunQueuedBy(() => {
			Assert.Equal(iDialogResult.Cancel, picker.ShowDialog());
			Assert.DoesNotContain(picker, FormBase.OpenForms);
			Assert.Null(FormBase.ModalForm);
		});
		var notice = FormBase.OpenForms.OfType<MessageBoxForm>().LastOrDefault();
		Click(notice, notice.SecondaryButton);
		Assert.Equal(iDialogResult.OK, notice.DialogResult);
	}
}
