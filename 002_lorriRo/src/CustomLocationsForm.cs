/*
 * Shows one group's custom locations as a sorted list and hands the chosen entry to the location
 * editor. When a location is selected, its entry expands to show the description and the map is
 * recentred on it. Batch edits go through the Options menu: a checklist dialog fills
 * selectedLocations, then each value menu stores a delegate in pendingAction and the picked string
 * in selectedValue before ApplyBatchAction runs the delegate on every selected location, saves all
 * groups and reloads the list. The static Current and lastPosition fields are shared by all
 * instances and track the open form and where it last closed.
 */
using lorriRo;
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Data;
using lorriRo.Application;
using static lorriRo.Data.CustomLocation;
using Settings = lorriRo.Data.CustomLocation.Settings;
using System.Windows.Forms;

internal class CustomLocationsForm : FormBase
{
	/// <summary>
	/// Set on activation and cleared on close only while it still refers to the closing instance,
	/// so an older form closing does not clear a newer one.
	/// </summary>
	static CustomLocationsForm current;
	public static CustomLocationsForm Current { get { return current; } private set { current = value; } }

	/// <summary>
	/// Resolved from the group name in the constructor, falling back to Group.Default when the
	/// lookup returns null.
	/// </summary>
	public Group CurrentGroup;
	/// <summary>
	/// When set, OnActivated selects and scrolls to this location instead of the first entry.
	/// </summary>
	public CustomLocation PendingLocation;
	public CustomLocation SelectedLocation { get { return locationList.SelectedItem; } }
	private SelectableList<CustomLocation> locationList;
	/// <summary>
	/// Index of the entry currently grown to show its description; -1 means none. OnContentChanged
	/// collapses it before expanding the new selection.
	/// </summary>
	int lastExpandedIndex = -1;
	private PushButton newButton, editButton, optionsButton;
	/// <summary>
	/// True when the group has no locations; the list then holds one placeholder entry with a null
	/// value, Options does nothing and New is highlighted.
	/// </summary>
	private bool isEmpty;
	/// <summary>
	/// Kept between batch selections so the checklist reopens with the previous ticks.
	/// </summary>
	List<CustomLocation> selectedLocations = new List<CustomLocation>();
	/// <summary>
	/// Saved so OnDisplayModeChosen can reopen the options menu at the same spot.
	/// </summary>
	private Point menuPoint;
	/// <summary>
	/// Static, so the next dialog opens where the last one closed; it is (0,0) until a form has
	/// closed.
	/// </summary>
	static Point lastPosition;
	/// <summary>
	/// selectedValue holds the string picked in the last value menu; the Apply* delegates read it
	/// when they run.
	/// </summary>
	private string actionName, actionDescription, selectedValue;
	/// <summary>
	/// Set by each Show*Menu handler before its value menu opens; ApplyBatchAction calls it for
	/// every selected location.
	/// </summary>
	private Action<CustomLocation> pendingAction;
	/// <summary>
	/// Kept as a field so SelectByIcon can tick rows while the checklist dialog is open.
	/// </summary>
	private FrmVisibilityOptions checkListForm;
	static ThemedPen focusPen = new ThemedPen(new iColor(iColors.Orange, iColors.Orange_Dark), 7f);
	/// <summary>
	/// Reused across calls; GetUpdatedProjection refreshes it by reference.
	/// </summary>
	static MapProjection projection;

	public CustomLocationsForm(IForm owner, string groupName) : base(owner)
	{
		CurrentGroup = Controller.Instance.GetGroupByName(groupName);
		if (CurrentGroup == null)
		{
			CurrentGroup = Group.Default;
		}
		BuildControls();
		return;
	}

	string GetTitle()
	{
		return StringTable.Lookup(186142) + CurrentGroup.GetDisplayName();
	}

	void BuildControls()
	{
		int x = lastPosition.X;
		int y = lastPosition.Y;
		HeaderHeight += 10;
		AddFormBase(x, y, 480, 480, GetTitle());
		// Two button rows, each DefaultSize tall plus a 6 px gap, sit at the bottom; top is the
		// first row's y.
		int top = Height - 2 * (PushButton.DefaultSize + 6);
		int listBottom = top - 5;
		int left = 10;
		int gap = 9;
		// Two columns with 9 px gaps: (480 - 27) / 2 = 226, so a row spans 10 + 226 + 9 + 226 =
		// 471.
		int width = (480 - gap * 3) / 2;
		newButton = AddButton(StringTable.Lookup(50199), left, top, width, OnNewClicked);
		left = newButton.Right + gap;
		editButton = AddButton(StringTable.Lookup(186222), left, top, width, OnEditClicked);
		// The second row starts back under the first column.
		left = newButton.Left;
		top = newButton.Bottom + 6;
		optionsButton = AddButton(StringTable.Lookup(165869), left, top, width, ShowOptionsMenu);
		left = optionsButton.Right + gap;
		PushButton closeButton = AddButton(StringTable.Lookup(59037), left, top, width, OnCloseClicked);
		closeButton.Highlighted = true;
		ControlBase.EqualizeFontSizes(new ControlBase[] { closeButton, optionsButton, newButton, editButton });
		// The list fills the space from just under the title bar to 5 px above the first button
		// row.
		locationList = new SelectableList<CustomLocation>(this, 5, TitleBar.Bottom + 2, Width - 10, listBottom - TitleBar.Bottom - 2);
		locationList.focusBorder = focusPen;
		locationList.ContentChanged += OnContentChanged;
		locationList.SelectionChanged += OnSelectionChanged;
		ContentPanel = locationList;
		FinishLayout();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		try
		{
			// Up/Down move the selection by one within the list bounds; the key counts as handled
			// even at an end, so base handling is skipped.
			int step = 0;
			if (e.KeyCode == Keys.Up)
			{
				step = -1;
			}
			else if (e.KeyCode == Keys.Down)
			{
				step = 1;
			}
			if (step != 0)
			{
				int index = locationList.SelectedIndex + step;
				if (index >= 0 && index < locationList.items.Count)
				{
					locationList.SelectedIndex = index;
				}
				e.Handled = true;
				if (locationList.SelectedEntry != null)
				{
					Point position = locationList.SelectedEntry.cell.Location;
					// Scrolls so the selected cell sits one item height below the top, clamped to
					// 0..MaxScroll; a cell at Y 200 with ItemHeight 40 gives offset 160.
					locationList.ViewportOffset = MathUtil.Clamp(position.Y - locationList.ItemHeight, 0, locationList.ScrollBar.MaxScroll);
				}
				return;
			}
			Keys key = e.KeyCode;
			// Only single-character key names such as letters qualify; digit keys are named like
			// "D1" and are skipped. The jump goes to the first entry whose text starts with that
			// uppercase character, and any exception is logged before falling through to base.
			if (key.ToString().Length == 1)
			{
				char letter = key.ToString().ToUpper()[0];
				int index = 0;
				foreach (SelectableList<CustomLocation>.Entry2 entry in locationList.items)
				{
					if (entry.Text[0] == letter)
					{
						locationList.ViewportOffset = entry.cell.Location.Y;
						locationList.SelectedIndex = index;
						locationList.RequestRedraw(StringTable.Lookup(186227));
						return;
					}
					index++;
				}
			}
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(StringTable.Lookup(186236), new object[] { e.KeyCode, ex });
		}
		// Reached for unmatched keys and after a logged exception.
		base.OnKeyDown(e);
	}

	protected override void OnActivated()
	{
		Current = this;
		base.OnActivated();
		if (PendingLocation != null)
		{
			locationList.SelectedIndex = locationList.IndexOf(PendingLocation);
			if (locationList.SelectedEntry != null)
			{
				// A pending offset is used so the list scrolls to the entry's top on its next
				// layout.
				locationList.ScrollBar.PendingOffset = locationList.SelectedEntry.cell.Top;
			}
		}
		else
		{
			// With no pending location, the first entry is selected.
			locationList.SelectedIndex = 0;
		}
	}

	protected override void OnClosed()
	{
		if (Current == this)
		{
			Current = null;
		}
		base.OnClosed();
		// Clears the map pointer set by CenterOn and marks the map changed so the marker
		// disappears.
		AppState.MapEventRouter.Pointer.Set(Coordinate.Null, StringTable.Lookup(186284));
		AviationMap.Instance.SetMapChanged(StringTable.Lookup(186203));
	}

	void OnNewClicked(ControlBase sender, Point point)
	{
		Close();
		// The editor opens on the next tick, after this form has closed, at the map centre and in
		// the current group.
		Platform.Instance.ExecuteOnNextTick(() => { AppServices.AppSettings.ShowCustomLocationEditor(null, AviationMap.Instance.CenterLocation, null, CurrentGroup.Name, true); });
	}

	void OnEditClicked(ControlBase sender, Point point)
	{
		EditSelected();
	}

	void OnCloseClicked(ControlBase sender, Point point)
	{
		DialogResult = iDialogResult.Cancel;
		Close();
	}

	protected override void OnFormClosing()
	{
		// Remembered for the next instance's BuildControls.
		lastPosition = Location;
		base.OnFormClosing();
	}

	protected override bool OnFormShowing()
	{
		// Other location editors are closed first. A loading failure is logged and the form still
		// shows.
		FormBase.CloseForms(new FormBase[] { DataSession.ActiveEditor, LocationDialog.Instance, LocationEditor.ActiveEditor });
		try
		{
			AppState.MainForm.CenterChildForm(this);
			LoadLocations();
		}
		catch (Exception e)
		{
			Log.ErrorLimited(StringTable.Lookup(186299), new object[] { e });
		}
		// Ensures the group and custom locations are visible while editing; settings are saved
		// only when the flag actually changes.
		if (!CurrentGroup.IsVisible)
		{
			Controller.Instance.ShowGroup(CurrentGroup.Name);
		}
		if (!AppState.AppSettings.AreCustomLocationsShown)
		{
			AppState.AppSettings.AreCustomLocationsShown = true;
			AppState.AppSettings.Save();
		}
		return base.OnFormShowing();
	}

	private void LoadLocations()
	{
		locationList.ClearControls();
		// Sorting a copy leaves the group's own list order untouched.
		List<CustomLocation> locations = new List<CustomLocation>(CurrentGroup.Locations);
		locations.Sort();
		foreach (CustomLocation location in locations)
		{
			SelectableList<CustomLocation>.Entry2 entry = locationList.Add(location.GetDisplayText(), location);
			entry.style = new FieldStyle() { Brush = location.Color.Tint, Colors = location.Color.Highlight, Pen = location.Color.Outline };
			entry.cellIndex = entry.Height;
			entry.paintAction = PaintLocationIcon;
		}
		// An empty group gets one placeholder entry whose value is null.
		isEmpty = locations.Count == 0;
		if (isEmpty)
		{
			locationList.Add(StringTable.Lookup(186348), null);
		}
		locationList.LayoutItems();
		UpdateButtons();
	}

	void PaintLocationIcon(ControlBase control, Graphics graphics, Bitmap bitmap, Point offset)
	{
		Bitmap icon = (control.Tag as SelectableList<CustomLocation>.Entry2).Value.IconType.Icon.Bitmap.Bitmap;
		// Subtraction binds tighter than the shift, so this is (height - iconHeight) / 2: height
		// 40 and a 24 px icon give an 8 px inset from both left and top.
		int margin = control.Height - icon.Height >> 1;
		int x = control.Left + offset.X + margin;
		int y = control.Top + offset.Y + margin;
		graphics.DrawImage(icon, new Rectangle(x, y, icon.Width, icon.Height));
	}

	private void UpdateButtons()
	{
		bool hasSelection = SelectedLocation != null;
		// Re-renders only when a highlight actually changes.
		if (editButton.Highlighted != hasSelection || newButton.Highlighted != isEmpty)
		{
			editButton.Highlighted = hasSelection;
			newButton.Highlighted = isEmpty;
			ContentCanvas.RequestRender(StringTable.Lookup(186361));
		}
	}

	void OnSelectionChanged(SelectableList<CustomLocation> list)
	{
		// Any selection change, including arrow keys and the index set on activation, goes
		// straight to EditSelected.
		EditSelected();
	}

	void OnContentChanged(SelectableList<CustomLocation> list)
	{
		try
		{
			if (SelectedLocation != null && locationList.items.Count > 0)
			{
				// Restores the previously expanded entry to one line of plain text.
				if (lastExpandedIndex >= 0 && lastExpandedIndex < locationList.items.Count)
				{
					SelectableList<CustomLocation>.Entry2 previous = locationList.items[lastExpandedIndex];
					previous.Height = 0;
					previous.cell.Text = previous.Value.GetDisplayText();
					previous.cell.Height = locationList.ItemHeight;
					previous.cell.ResetTextLayout();
				}
				CustomLocation location = SelectedLocation;
				if (location != null)
				{
					CenterOn(location);
					lastExpandedIndex = locationList.SelectedIndex;
					// The separator and description are appended only when a description exists; a
					// null string concatenates as empty.
					string description = string.IsNullOrEmpty(location.Description) ? null : StringTable.Lookup(186320) + location.Description;
					string text = location.GetDisplayText() + description;
					locationList.SelectedEntry.Text = text;
					Size size = locationList.SelectedCell.Theme.MeasureWrapped(text, locationList.SelectedCell.Width);
					// Wrapped height plus 10, kept between one item height and 300: with
					// ItemHeight 40, 75 gives 85, 20 gives 40 and 400 gives 300.
					int height = MathUtil.Clamp(size.Height + 10, locationList.ItemHeight, 300);
					locationList.SelectedEntry.Height = height;
					locationList.PositionItems();
					// Pulls a pending scroll back so the top of the expanded entry stays visible.
					if (locationList.ScrollBar.PendingOffset > locationList.SelectedEntry.cell.Top)
					{
						locationList.ScrollBar.PendingOffset = locationList.SelectedEntry.cell.Top;
					}
					locationList.RequestRedraw(StringTable.Lookup(186324));
				}
			}
		}
		catch (Exception e)
		{
			Log.ErrorLimited(StringTable.Lookup(185893), new object[] { e });
		}
		// Runs even after a logged exception.
		UpdateButtons();
	}

	void ShowOptionsMenu(ControlBase sender, Point point)
	{
		if (isEmpty)
		{
			return;
		}
		menuPoint = point;
		PopupMenu menu = new PopupMenu(StringTable.Lookup(92911), Coordinate.Null, point, this);
		menu.AddItem(StringTable.Lookup(185958), null, ShowBatchSelection);
		menu.AddItem(StringTable.Lookup(185880) + CurrentGroup.DisplayModeDesc(), null, ShowDisplayModeMenu);
		// The move-to-group item appears only when another group exists.
		if (Controller.Instance.AllGroups.Count > 1)
		{
			menu.AddItem(StringTable.Lookup(185921), null, ShowGroupMenu);
		}
		menu.Show();
	}

	void ShowGroupMenu(Coordinate coordinate, Point point, object tag)
	{
		PopupMenu menu = new PopupMenu(StringTable.Lookup(185943), Coordinate.Null, point, this);
		foreach (Group group in Controller.Instance.AllGroups)
		{
			if (group != CurrentGroup)
			{
				// The item's tag is the group's Name rather than its display name; OnGroupChosen
				// passes that name on.
				menu.AddItem<string>(group.GetDisplayName(), null, group.Name, OnGroupChosen);
			}
		}
		if (menu.MenuItemsCount > 0)
		{
			menu.Show();
		}
	}

	void OnGroupChosen(Coordinate coordinate, Point point, string groupName)
	{
		PopupMenu.CloseActiveInstance();
		AppServices.AppSettings.ShowCustomLocationsDialog(null, null, groupName);
	}

	void ShowDisplayModeMenu(Coordinate coordinate, Point point, object tag)
	{
		PopupMenu menu = new PopupMenu(StringTable.Lookup(186028), Coordinate.Null, point, this);
		char mode = CurrentGroup.DisplayMode;
		// The radio mark shows which of the three mode characters the group uses now.
		menu.AddItem<char>(StringTable.Lookup(186010), menu.RadioImage(mode == 'B'), 'B', OnDisplayModeChosen);
		menu.AddItem<char>(StringTable.Lookup(185990), menu.RadioImage(mode == 'I'), 'I', OnDisplayModeChosen);
		menu.AddItem<char>(StringTable.Lookup(186000), menu.RadioImage(mode == 'T'), 'T', OnDisplayModeChosen);
		menu.Show();
	}

	void OnDisplayModeChosen(Coordinate coordinate, Point point, char mode)
	{
		// Labels are dirtied and the group saved only on a real change. The options menu reopens
		// either way at the saved point.
		if (CurrentGroup.DisplayMode != mode)
		{
			CurrentGroup.DisplayMode = mode;
			foreach (CustomLocation location in CurrentGroup.Locations)
			{
				location.IsRenderedLabelDirty = true;
			}
			CurrentGroup.Save();
			AviationMap.Instance.SetMapChanged(StringTable.Lookup(186086));
		}
		ShowOptionsMenu(optionsButton, menuPoint);
	}

	void ShowBatchSelection(Coordinate coordinate, Point point, object tag)
	{
		// names and checks run parallel to the list items and start from the previous selection.
		string[] names = new string[locationList.items.Count];
		bool[] checks = new bool[locationList.items.Count];
		int index = 0;
		foreach (SelectableList<CustomLocation>.Entry2 entry in locationList.items)
		{
			names[index] = entry.Text;
			if (selectedLocations.Contains(entry.Value))
			{
				checks[index] = true;
			}
			index++;
		}
		checkListForm = new FrmVisibilityOptions(this, StringTable.Lookup(186108), StringTable.Lookup(186071), true, names, checks, StringTable.Lookup(186076), OnSelectByIconClicked);
		checkListForm.ShowDialog();
		// After the modal dialog returns, selectedLocations is rebuilt by index from checks into
		// the list items.
		selectedLocations.Clear();
		for (int i = 0; i < checks.Length; i++)
		{
			if (checks[i])
			{
				selectedLocations.Add(locationList.items[i].Value);
			}
		}
		if (selectedLocations.Count > 0)
		{
			// The menu title shows the count of selected locations.
			PopupMenu menu = new PopupMenu(StringTable.Lookup(184616) + selectedLocations.Count + StringTable.Lookup(184639), Coordinate.Null, Platform.Instance.MousePosition, this);
			menu.AddItem(StringTable.Lookup(184587), null, ShowMoveMenu);
			menu.AddItem(StringTable.Lookup(184676), null, ShowIconMenu);
			menu.AddItem(StringTable.Lookup(184688), null, ShowColorMenu);
			menu.AddItem(StringTable.Lookup(184640), null, ShowSizeMenu);
			menu.AddItem<string>(StringTable.Lookup(184655), null, StringTable.Lookup(178875), OnDeleteChosen);
			menu.Show();
		}
	}

	void ApplyBatchAction()
	{
		// Every label is dirtied after its change so the map redraws it.
		foreach (CustomLocation location in selectedLocations)
		{
			pendingAction(location);
			location.IsRenderedLabelDirty = true;
		}
		// All groups are saved because moves and deletes can change groups other than
		// CurrentGroup.
		foreach (Group group in Controller.Instance.AllGroups)
		{
			group.Save();
		}
		// The selection is cleared before reloading so the list is rebuilt without a selected
		// entry.
		locationList.SelectedItem = null;
		LoadLocations();
		locationList.NeedsRedraw = true;
		locationList.RequestRedraw(StringTable.Lookup(184742));
	}

	void OnDeleteChosen(Coordinate coordinate, Point point, object tag)
	{
		// Set just before ShowModal to choose the highlighted button.
		iMessageBox.HighlightButtonIndex = 2;
		iDialogResult result = iMessageBox.ShowModal(null, StringTable.Lookup(184756) + selectedLocations.Count + StringTable.Lookup(184732), StringTable.Lookup(184809), iMessageBox.Buttons.YesNo, StringTable.Lookup(178875), StringTable.Lookup(184826));
		if (result == iDialogResult.Yes)
		{
			actionName = StringTable.Lookup(178875);
			actionDescription = StringTable.Lookup(178875);
			pendingAction = DeleteLocation;
			RunBatchAction(actionName, DeleteLocation);
		}
	}

	void DeleteLocation(CustomLocation location)
	{
		// Removes the location from its own group, which may differ from CurrentGroup.
		location.GetGroup().Locations.Remove(location);
	}

	void ShowColorMenu(Coordinate coordinate, Point point, object tag)
	{
		actionName = StringTable.Lookup(130508);
		pendingAction = ApplyColor;
		PopupMenu.CreateStringListSelectionMenu(this, StringTable.Lookup(184831), Settings.ColorSchemesByKey.Keys, "", Platform.Instance.MousePosition, OnValueChosen).Show();
	}

	void ApplyColor(CustomLocation location)
	{
		Settings.ColorScheme scheme;
		// An unknown key leaves the location unchanged; ApplyIcon and ApplySize behave the same
		// way.
		if (Settings.ColorSchemesByKey.TryGetValue(selectedValue, out scheme))
		{
			location.Color = scheme;
		}
	}

	void ShowIconMenu(Coordinate coordinate, Point point, object tag)
	{
		actionName = StringTable.Lookup(60998);
		pendingAction = ApplyIcon;
		PopupMenu.CreateStringListSelectionMenu(this, StringTable.Lookup(184787), LocationRecord.GetSortedNames(), "", Platform.Instance.MousePosition, OnValueChosen).Show();
	}

	void ApplyIcon(CustomLocation location)
	{
		LocationRecord record;
		if (LocationRecord.IconsByKey.TryGetValue(selectedValue, out record))
		{
			location.IconType = record;
		}
	}

	void ShowSizeMenu(Coordinate coordinate, Point point, object tag)
	{
		pendingAction = ApplySize;
		PopupMenu.CreateStringListSelectionMenu(this, StringTable.Lookup(184358), Settings.LayoutPresetsByKey.Keys, "", Platform.Instance.MousePosition, OnValueChosen).Show();
	}

	void ApplySize(CustomLocation location)
	{
		Settings.LayoutPreset preset;
		if (Settings.LayoutPresetsByKey.TryGetValue(selectedValue, out preset))
		{
			location.Size = preset;
		}
	}

	void ShowMoveMenu(Coordinate coordinate, Point point, object tag)
	{
		pendingAction = MoveToGroup;
		// Preselects the selected location's group, or the current group when nothing is selected.
		string currentName = SelectedLocation != null ? SelectedLocation.GetGroup().GetDisplayName() : CurrentGroup.GetDisplayName();
		PopupMenu menu = PopupMenu.CreateStringListSelectionMenu(this, StringTable.Lookup(184377), Controller.Instance.GetGroupDisplayNames(), currentName, Platform.Instance.MousePosition, OnValueChosen, true);
		// An extra, highlighted last item creates a new group as the move target.
		menu.AddItem(StringTable.Lookup(184333), null, OnAddGroupChosen);
		menu.HighlightLastItem();
		menu.Show();
	}

	void MoveToGroup(CustomLocation location)
	{
		// The menu shows display names, so the value is mapped back to a group name.
		string groupName = Group.GetNameFromDisplayName(selectedValue);
		location.SetGroup(groupName, false);
	}

	void OnAddGroupChosen(Coordinate coordinate, Point point, object tag)
	{
		// When a group is created, its display name is treated as the chosen value and the move
		// runs; a null result does nothing.
		Group group = MainMenuController.CustomLocations_AddGroup("");
		if (group != null)
		{
			OnValueChosen(coordinate, point, group.GetDisplayName());
		}
	}

	void OnValueChosen(Coordinate coordinate, Point point, string value)
	{
		selectedValue = value;
		// Builds the description from the action name and value, then runs the stored delegate.
		actionDescription = StringTable.Lookup(184417) + actionName + StringTable.Lookup(184425) + selectedValue + StringTable.Lookup(43839);
		RunBatchAction(actionName, pendingAction);
	}

	void OnSelectByIconClicked(ControlBase sender, Point point)
	{
		PopupMenu.CreateStringListSelectionMenu(this, StringTable.Lookup(184431), LocationRecord.GetSortedNames(), "", Platform.Instance.MousePosition, SelectByIcon).Show();
	}

	void SelectByIcon(Coordinate coordinate, Point point, string iconKey)
	{
		int index = 0;
		foreach (SelectableList<CustomLocation>.Entry2 entry in locationList.items)
		{
			// Ticks rows whose icon key matches without clearing existing ticks; indexes line up
			// because the checklist rows were built from the same list items.
			if (entry.Value.IconType.IconKey == iconKey)
			{
				checkListForm.ItemStates[index] = true;
				checkListForm.CheckRows[index].IsChecked = true;
			}
			index++;
		}
		checkListForm.ContentPanel.RequestRedraw(StringTable.Lookup(184392));
	}

	void RunBatchAction(string name, Action<CustomLocation> action)
	{
		// ApplyBatchAction reads pendingAction and selectedLocations from the fields.
		ApplyBatchAction();
	}

	void EditSelected()
	{
		try
		{
			// The location is read before Close. savedLocation is evaluated inside the lambda, on
			// the next tick.
			CustomLocation location = locationList.SelectedItem;
			Close();
			CenterOn(location);
			Platform.Instance.ExecuteOnNextTick(() => new LocationEditor(null, CurrentGroup, location) { savedLocation = SelectedLocation, hasPendingChanges = true }.Show());
		}
		catch (Exception e)
		{
			Log.ErrorLimited(StringTable.Lookup(184464), new object[] { e });
		}
	}

	void CenterOn(CustomLocation location)
	{
		AviationMap map = AviationMap.Instance;
		Coordinate target = location.Location;
		// Picks the centre of the screen area beside the form: in portrait it moves down by half
		// of (Height - 40), otherwise right by half the form width.
		Point center = new Point(Constants.Width / 2, Constants.Height / 2);
		if (Constants.IsPortraitMode)
		{
			center.Y += (Height - 40) / 2;
		}
		else
		{
			center.X += Width / 2;
		}
		Coordinate mapCenter = map.CenterLocation;
		map.GetUpdatedProjection(ref projection);
		Coordinate screenCoordinate = projection.ScreenXYToCoord(center.X, center.Y);
		// shift is the map centre minus the coordinate under that point, in base units. If the
		// centre latitude is 100 and the point's is 98, the shift is +2, so a target at 50 gives a
		// new centre of 52 and the target lands under the point.
		Coordinate shift = Coordinate.FromBaseUnits(mapCenter.Latitude.BaseUnits - screenCoordinate.Latitude.BaseUnits, mapCenter.Longitude.BaseUnits - screenCoordinate.Longitude.BaseUnits);
		Coordinate newCenter = target + shift;
		// Tracking is turned off so following the airplane does not move the map away from the new
		// centre.
		map.TrackingAirplane = false;
		map.CenterLocation = newCenter;
		AppState.MapEventRouter.Pointer.Set(location.Location, StringTable.Lookup(184519));
	}
}
