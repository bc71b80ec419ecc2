/*
 * Runs an on-screen editor for the instrument layout shown over the map. Opening it turns on
 * config mode, freezes the map and subscribes to the map's shared mouse events, so that pressing,
 * dragging and releasing instruments edits the active group's InstrumentInfos list. Closing it
 * undoes all three. The form edits the shared settings object in AppState, and the buttons act on
 * it: resize, recolor, remove and add edit the selected instrument. Save writes the settings or
 * saves them as a new group, and Revert reloads them from storage. The single open editor is
 * published through Active so that group-change notifications can refresh it.
 */
using lorriRo;
using lorriRo.MapControls;
using System;
using System.Collections.Generic;
using System.Drawing;

internal class InstrumentEditorForm : FormBase
{
	/// <summary>
	/// The open editor, or null. It is set when showing begins and cleared on close only if it
	/// still points to this form.
	/// </summary>
	private static InstrumentEditorForm active;

	/// <summary>
	/// One-shot callback. ResetAndNotify clears it before scheduling it, so each assignment runs at
	/// most once.
	/// </summary>
	public static Action ResetRequested;

	private PushButton sizeButton;

	private PushButton colorButton;

	private PushButton optionsButton;

	private PushButton removeButton;

	private PushButton helpButton;

	/// <summary>
	/// Instrument type to add once the form has appeared. Null means nothing is added.
	/// </summary>
	private InstrumentType? initialInstrument;

	/// <summary>
	/// Control position minus mouse position, taken at mouse-down. Adding it to later mouse
	/// positions keeps the grab point under the cursor.
	/// </summary>
	private Point dragOffset;

	private bool isDragging;

	private bool hasBeenShown;

	public static InstrumentEditorForm Active
	{
		get
		{
			return InstrumentEditorForm.active;
		}
		private set
		{
			InstrumentEditorForm.active = value;
		}
	}

	/// <summary>
	/// The static constructor runs once per type, so the handler is subscribed once no matter how
	/// many editors are created.
	/// </summary>
	static InstrumentEditorForm()
	{
		MapOverlayManager.InstrumentGroupChanged += new Action<int>(InstrumentEditorForm.OnInstrumentGroupChanged);
	}

	/// <summary>
	/// Refreshes only an editor that is open and visible. Group changes that arrive while no editor
	/// is shown are ignored.
	/// </summary>
	private static void OnInstrumentGroupChanged(int groupIndex)
	{
		if (Active != null && Active.Visible)
			Active.RefreshState();
	}

	public InstrumentEditorForm(InstrumentType? instrumentType) : base(AppState.MainForm, false)
	{
		this.initialInstrument = instrumentType;
		this.BuildLayout();
	}

	/// <summary>
	/// Places a compact 240x264 or full 408x322 window, centered horizontally above the bottom
	/// margin. Once the buttons exist, its height is shrunk to end 5 px below the last row. With
	/// the full layout, the two columns start at x 9 and 9+190+10=209. The bottom row uses 123 px
	/// buttons at x 9, 142 and 275.
	/// </summary>
	private void BuildLayout()
	{
		int height = Constants.IsCompactLayout ? 264 : 322;
		int width = Constants.IsCompactLayout ? 240 : 408;
		Size size = new Size(width, height);
		Size ownerSize = (base.Owner != null) ? base.Owner.Size : new Size(Constants.Width, Constants.Height);
		// Narrow screens (under 700 px wide) leave only 10 px below the window; wider ones leave
		// 72 px.
		int bottomMargin = (Constants.Width < 700) ? 10 : 72;
		Point location = new Point((ownerSize.Width - size.Width) / 2, ownerSize.Height - size.Height - bottomMargin);
		this.InitializeWindow(location.X, location.Y, size.Width, size.Height, StringTable.Lookup(175140), false);

		int left = 9;
		int buttonWidth = Constants.IsCompactLayout ? 106 : 190;
		int right = left + buttonWidth + 10;
		int top = this.HeaderLabel.Bottom + 5;
		int rowHeight = PushButton.DefaultSize + (Constants.IsCompactLayout ? 5 : 7);

		// The gray outlined band starts 5 px above the first row and spans exactly the three
		// two-column rows.
		this.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(1, top - 5, base.Width - 3, 5 + 3 * rowHeight), ColorPalette.Gray)).OutlinePen = ContentCanvas.BorderPen;
		this.optionsButton = this.AddButton(StringTable.Lookup(175108), left, top, buttonWidth, new Action<ControlBase, Point>(this.OnOptionsClick));
		this.AddButton(StringTable.Lookup(175209), right, top, buttonWidth, new Action<ControlBase, Point>(this.OnSettingsClick));
		top += rowHeight;
		this.sizeButton = this.AddButton(StringTable.Lookup(175172), left, top, buttonWidth, new Action<ControlBase, Point>(this.OnSizeClick));
		this.removeButton = this.AddButton(StringTable.Lookup(175127), right, top, buttonWidth, new Action<ControlBase, Point>(this.OnRemoveClick));
		top += rowHeight;
		this.colorButton = this.AddButton(StringTable.Lookup(175223), left, top, buttonWidth, new Action<ControlBase, Point>(this.OnColorClick));
		this.AddButton(StringTable.Lookup(175157), right, top, buttonWidth, new Action<ControlBase, Point>(this.OnAddClick));
		top += rowHeight;
		top += 5;

		buttonWidth = Constants.IsCompactLayout ? 67 : 123;
		this.helpButton = this.AddButton(StringTable.Lookup(175184), left, top, buttonWidth, new Action<ControlBase, Point>(this.OnHelpClick));
		PushButton saveButton = this.AddButton(StringTable.Lookup(164042), left + buttonWidth + 10, top, buttonWidth, new Action<ControlBase, Point>(this.OnSaveClick));
		saveButton.Highlighted = true;
		PushButton revertButton = this.AddButton(StringTable.Lookup(56644), left + 2 * (buttonWidth + 10), top, buttonWidth, new Action<ControlBase, Point>(this.OnRevertClick));
		ControlBase.LinkGroup(new ControlBase[]
		{
			this.helpButton,
			saveButton,
			revertButton
		});

		// The final top is measured from Constants.Height rather than from the owner's size used
		// above, so the two placements can differ when the owner's size differs from Constants.
		int windowHeight = revertButton.Bottom + 5;
		int windowTop = Constants.Height - windowHeight - bottomMargin;
		this.SetBounds(this.Left, windowTop, this.Width, windowHeight);
		this.CompleteLayout();
	}

	private lorriRo.MapControls.InstrumentControl SelectedControl
	{
		get
		{
		    return lorriRo.MapControls.InstrumentControl.SelectedInstrument;
		}
	}

	/// <summary>
	/// Every saved position is clamped inside the screen, minus a 12 px edge, before anything is
	/// drawn. The clamped layout is saved at once. The mouse handlers are attached outside the try
	/// block, so dragging still works if the refresh throws.
	/// </summary>
	protected override bool OnBeginShow()
	{
		AppServices.AppSettings.EnsureLoaded();
		Active = this;
		try
		{
			AppState.IsInstrumentConfigMode = true;
			AppState.Map.FreezeMap = true;
			List<lorriRo.MapControls.InstrumentInfo> instrumentInfos = InstrumentEditorForm.CurrentGroup.InstrumentInfos;
			int maxX = lorriRo.Constants.Width - 12;
			int maxY = lorriRo.Constants.Height - 12;
			foreach (lorriRo.MapControls.InstrumentInfo info in instrumentInfos)
			{
				info.X = lorriRo.MathUtil.Clamp(info.X, 0, maxX);
				info.Y = lorriRo.MathUtil.Clamp(info.Y, 0, maxY);
			}
			InstrumentEditorForm.Settings.Save();
			this.RefreshState();
			this.SelectControl(null);
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
		lorriRo.MapControl.AnyMouseDown += new Action<lorriRo.MapControl, Point>(this.OnAnyMouseDown);
		lorriRo.MapControl.AnyMouseUp += new Action<lorriRo.MapControl, Point>(this.OnAnyMouseUp);
		lorriRo.MapControl.AnyMouseMove += new Action<lorriRo.MapControl, Point>(this.OnAnyMouseMove);
		return base.OnBeginShow();
	}

	/// <summary>
	/// Runs on every deactivation. Scheduling the initial instrument on the next tick lets the form
	/// finish first, and a repeat run adds no duplicate because AddInstrument skips types already
	/// present.
	/// </summary>
	protected override void OnDeactivate()
	{
	    base.OnDeactivate();
		hasBeenShown = true;
		if (initialInstrument.HasValue)
			lorriRo.Platform.Instance.ExecuteOnNextTick(new System.Action(this.AddInitialInstrument));
		AppState.MapEventRouter.LoadInstrumentGroup(null, AppState.Map.IsInstrumentsMode, StringTable.Lookup(175238));
	}

	/// <summary>
	/// A control that is not an InstrumentControl leaves nothing selected, but it is still brought
	/// to front.
	/// </summary>
	private void SelectControl(lorriRo.MapControl control)
	{
		lorriRo.MapControls.InstrumentControl instrument = control as lorriRo.MapControls.InstrumentControl;
		lorriRo.MapControls.InstrumentControl.SelectedInstrument = instrument;
		if (control != null) control.BringToFront();
	}

	/// <summary>
	/// Resets an out-of-range active index to 0 before anything reads CurrentGroup, which indexes
	/// the group list directly. Reloading the group rebuilds the controls, so the selection is
	/// cleared first.
	/// </summary>
	private void RefreshState()
	{
	    if (InstrumentEditorForm.ActiveGroupIndex > InstrumentEditorForm.Settings.InstrumentGroups.Count - 1)
			AppState.StateStore.ActiveInstrumentGroup = 0;
		lorriRo.MapControls.InstrumentControl.SelectedInstrument = null;
		AppState.MapEventRouter.LoadInstrumentGroup(null, false, StringTable.Lookup(175328));
		this.UpdateButtons();
	}

	private static lorriRo.MapControls.InstrumentSettings Settings
	{
		get
		{
			return AppState.InstrumentOptions;
		}
		set
		{
			AppState.InstrumentOptions = value;
		}
	}

	/// <summary>
	/// Throws if the active index is outside the group list. RefreshState guards against this.
	/// </summary>
	public static lorriRo.MapControls.InstrumentGroup CurrentGroup
	{
		get
		{
			return InstrumentEditorForm.Settings.InstrumentGroups[InstrumentEditorForm.ActiveGroupIndex];
		}
	}

	private static int ActiveGroupIndex
	{
		get
		{
			return AppState.StateStore.ActiveInstrumentGroup;
		}
	}

	/// <summary>
	/// Looks up the built-in group with the current group's name. It returns null for groups the
	/// user created.
	/// </summary>
	private InstrumentGroup GetDefaultGroup()
	{
		return lorriRo.MapControls.InstrumentSettings.GetDefault().GetGroup(InstrumentEditorForm.CurrentGroup.Name);
	}

	/// <summary>
	/// Returns false when no built-in group has this name. Otherwise it returns the negation of
	/// IsEquivalentTo against that group. DeleteGroup branches on this result.
	/// </summary>
	internal bool IsUnchangedFromDefault()
	{
		InstrumentGroup instrumentGroup = this.GetDefaultGroup();
		if (null == instrumentGroup)
			return false;
		return !InstrumentEditorForm.CurrentGroup.IsEquivalentTo(instrumentGroup);
	}

	/// <summary>
	/// Enabling follows the selection: Remove needs any instrument, Color needs CanChangeColor, and
	/// Size needs a MaxSize above 0. Options is both enabled and highlighted only when the
	/// instrument provides a ShowOptions callback.
	/// </summary>
	private void UpdateButtons()
	{
		string name = InstrumentEditorForm.CurrentGroup.Name;
		this.HeaderLabel.Caption = StringTable.Lookup(175347) + name;
		bool hasSelection = lorriRo.MapControls.InstrumentControl.SelectedInstrument != null;
		this.removeButton.Enabled = hasSelection;
		this.colorButton.Enabled = (hasSelection && lorriRo.MapControls.InstrumentControl.SelectedInstrument.CanChangeColor);
		this.sizeButton.Enabled = (hasSelection && lorriRo.MapControls.InstrumentControl.SelectedInstrument.MaxSize > 0);
		bool hasOptions = this.SelectedControl != null && this.SelectedControl.ShowOptions != null;
		this.optionsButton.Enabled = hasOptions;
		this.optionsButton.Highlighted = hasOptions;
		ContentCanvas.RequestRender(StringTable.Lookup(175302));
	}

	public void OnAnyMouseDown(lorriRo.MapControl control, Point location)
	{
		try
		{
			// Mouse events arrive from every map control, so nothing happens unless config mode is
			// on.
			if (AppState.IsInstrumentConfigMode)
			{
				this.isDragging = true;
				this.SelectControl(control);
				control.BringToFront();
				if (this.SelectedControl != null)
				{
					List<lorriRo.MapControls.InstrumentInfo> instrumentInfos = InstrumentEditorForm.CurrentGroup.InstrumentInfos;
					// Removing and re-adding the info puts it last in the group's list, matching
					// the control just brought to front.
					instrumentInfos.Remove(this.SelectedControl.Info);
					instrumentInfos.Add(this.SelectedControl.Info);
					this.dragOffset = new Point(this.SelectedControl.Location.X - lorriRo.Platform.Instance.MousePosition.X, this.SelectedControl.Location.Y - lorriRo.Platform.Instance.MousePosition.Y);
				}
				this.UpdateButtons();
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.Exceptions.Log(StringTable.Lookup(175311), ex);
		}
	}

	public void OnAnyMouseMove(lorriRo.MapControl control, Point location)
	{
		try
		{
			// Snaps the new position. y is rounded to a multiple of 5 (123 → 24.6 → 25 → 125). x
			// is pulled to exact center when within 1 px of it, and otherwise rounded to a
			// multiple of 5. For example, on an 800 px screen a 100 px control at x 351 gives
			// offset 351+50-400=1, so x becomes 350.
			if (this.isDragging)
			{
				Point mousePosition = lorriRo.Platform.Instance.MousePosition;
				int x = mousePosition.X + this.dragOffset.X;
				mousePosition = lorriRo.Platform.Instance.MousePosition;
				int y = mousePosition.Y + this.dragOffset.Y;
				y = Convert.ToInt32(Math.Round((double)y * 0.2) * 5.0);
				int centerOffset = x + (control.Size.Width >> 1) - (Constants.Width >> 1);
				if (Math.Abs(centerOffset) <= 1)
				{
					x -= centerOffset;
				}
				else
				{
					x = Convert.ToInt32(Math.Round((double)x * 0.2) * 5.0);
				}
				// On the right half, the dragged control docks against a neighbor. If another
				// instrument's left edge is within 2 px of our right edge, and y lies inside that
				// instrument's vertical span, x is set so the two edges touch. The first match
				// wins.
				if (x > Constants.Width >> 1)
				{
					int right = x + control.Size.Width;
					foreach (lorriRo.MapControls.InstrumentControl current in AppState.Instruments)
					{
						if (current == control)
							continue;
						if (Math.Abs(current.Location.X - right) > 2)
							continue;
						if (y < current.Location.Y)
							continue;
						if (y >= current.Location.Y + current.Size.Height)
							continue;
						x = current.Location.X - control.Size.Width;
						break;
					}
				}
				this.MoveControl(control, x, y);
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.Exceptions.Log(StringTable.Lookup(175914), ex);
		}
	}

	/// <summary>
	/// Public moves go through the checks in SetControlLocation: nothing happens without a
	/// selection or when the position is unchanged.
	/// </summary>
	public void MoveControl(lorriRo.MapControl control, int x, int y)
	{
		this.SetControlLocation(control, x, y, false);
	}

	/// <summary>
	/// Acts on SelectedControl. After the position is clamped, the clamped value is copied into
	/// Info, so the saved coordinates match what is on screen. calledInternally skips the selection
	/// and unchanged-position checks, which lets a resize re-clamp in place.
	/// </summary>
	public void SetControlLocation(lorriRo.MapControl control, int x, int y, bool calledInternally)
	{
		if (!calledInternally)
		{
			if (this.SelectedControl == null)
				return;
			if (x == this.SelectedControl.Location.X && y == this.SelectedControl.Location.Y)
				return;
		}
		this.SelectedControl.Location = new Point(x, y);
		this.SelectedControl.ClampToValidPosition();
		this.SelectedControl.ClickInConfigExpiration = lorriRo.Time.Null;
		this.SelectedControl.Info.X = this.SelectedControl.Location.X;
		this.SelectedControl.Info.Y = this.SelectedControl.Location.Y;
		this.SelectedControl.OnMoved();
	}

	public void OnAnyMouseUp(lorriRo.MapControl control, Point location)
	{
		// Dragging stops before anything else, so a later failure cannot leave the drag running.
		this.isDragging = false;
		try
		{
			if (this.SelectedControl != null)
			{
				this.SelectedControl.Info.X = this.SelectedControl.Location.X;
				this.SelectedControl.Info.Y = this.SelectedControl.Location.Y;
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.Exceptions.Log(StringTable.Lookup(175877), ex);
		}
		AppState.Map.SetMapChanged(StringTable.Lookup(175902));
	}

	/// <summary>
	/// The suggested name ends in the group count minus 2; with 5 groups the suffix is 3. An empty
	/// or cancelled name, or a name already used, stops here.
	/// </summary>
	private void SaveAsNewGroup()
	{
		int i = InstrumentEditorForm.Settings.InstrumentGroups.Count - 2;
		string name = ValidatedInputDialog.ShowInputDialog(this, StringTable.Lookup(175990), StringTable.Lookup(164042), StringTable.Lookup(175965) + i.ToString(), 1);
		lorriRo.Log.Info(StringTable.Lookup(176037), new object[]
		{
			name,
			InstrumentEditorForm.Settings.InstrumentGroups.Count
		});
		if (string.IsNullOrEmpty(name))
			return;

		InstrumentGroup existingGroup = InstrumentEditorForm.Settings.GetGroup(name);
		if (existingGroup != null)
		{
			lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(176028) + existingGroup.Name + StringTable.Lookup(176109), StringTable.Lookup(176088), lorriRo.iMessageBox.Buttons.OK);
			return;
		}

		List<lorriRo.MapControls.InstrumentInfo> instrumentInfos = InstrumentEditorForm.CurrentGroup.InstrumentInfos;
		InstrumentGroup instrumentGroup = new InstrumentGroup();
		// The new group takes the current group's list object itself, not a copy.
		instrumentGroup.InstrumentInfos = instrumentInfos;
		instrumentGroup.Name = name;
		// Settings are reloaded from storage before the new group is added. Unsaved edits
		// therefore remain only in the list carried by the new group, which becomes the active
		// one.
		InstrumentEditorForm.Settings = lorriRo.MapControls.InstrumentSettings.Load();
		InstrumentEditorForm.Settings.InstrumentGroups.Add(instrumentGroup);
		AppState.StateStore.ActiveInstrumentGroup = InstrumentEditorForm.Settings.InstrumentGroups.Count - 1;
		InstrumentEditorForm.Settings.Save();
		this.RefreshState();
		lorriRo.Log.Info(StringTable.Lookup(175661), new object[]
		{
			name,
			InstrumentEditorForm.Settings.InstrumentGroups.Count
		});

		// Portrait mode swaps which of the two lookups comes first in the closing message.
		string first = Constants.IsPortraitMode ? StringTable.Lookup(175725) : StringTable.Lookup(175715);
		string second = Constants.IsPortraitMode ? StringTable.Lookup(175715) : StringTable.Lookup(175725);
		lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(175734) + first + StringTable.Lookup(175799) + second + StringTable.Lookup(175842) + second + StringTable.Lookup(175812), StringTable.Lookup(174388), lorriRo.iMessageBox.Buttons.OK);
		base.Close();
	}

	private void OnSettingsClick(ControlBase sender, Point location)
	{
		lorriRo.MapControls.InstrumentSettings.SettingsMenu_Instruments(lorriRo.Coordinate.Null, lorriRo.Platform.Instance.MousePosition, null, null);
	}

	private void OnOptionsClick(ControlBase sender, Point point)
	{
		// The Options button is enabled only when ShowOptions exists. The menu opens just below
		// the control's bottom edge.
		if (this.SelectedControl.ShowOptions != null)
		{
			Point location = this.SelectedControl.Location;
			location.Y += this.SelectedControl.Size.Height;
			this.SelectedControl.ShowOptions(location);
		}
	}

	/// <summary>
	/// Takes one of two paths. When IsUnchangedFromDefault is false, it confirms removing the group
	/// and then resets the active index to 0 and saves. Otherwise it offers to reset the group to
	/// its built-in layout. The message text depends on whether a built-in group of that name
	/// exists.
	/// </summary>
	public void DeleteGroup()
	{
		try
		{
			lorriRo.MapControls.InstrumentSettings instrumentSettings = InstrumentEditorForm.Settings;
			int index = InstrumentEditorForm.ActiveGroupIndex;
			InstrumentGroup instrumentGroup = instrumentSettings.InstrumentGroups[index];
			if (!this.IsUnchangedFromDefault())
			{
				string newLines = Environment.NewLine + Environment.NewLine;
				string message = StringTable.Lookup(174350) + InstrumentEditorForm.CurrentGroup.Name + StringTable.Lookup(3846) + newLines + StringTable.Lookup(174409);
				if (this.GetDefaultGroup() != null)
				{
					message = StringTable.Lookup(174482) + InstrumentEditorForm.CurrentGroup.Name + StringTable.Lookup(3846) + newLines + StringTable.Lookup(174546);
				}
				// The second button (No) is highlighted, so the default choice is to keep the
				// group.
				lorriRo.iMessageBox.HighlightButtonIndex = 1;
				if (lorriRo.iMessageBox.ShowModal(this, message, StringTable.Lookup(174189), lorriRo.iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.Yes)
				{
					instrumentSettings.InstrumentGroups.RemoveAt(index);
					AppState.StateStore.ActiveInstrumentGroup = 0;
					instrumentSettings.Save();
				}
			}
			else if (lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(174147) + instrumentGroup.Name + StringTable.Lookup(174173), StringTable.Lookup(174264), lorriRo.iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.Yes)
			{
				InstrumentGroup defaultGroup = lorriRo.MapControls.InstrumentSettings.GetDefault().GetGroup(instrumentGroup.Name);
				if (defaultGroup == null)
				{
					lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(174225) + instrumentGroup.Name + StringTable.Lookup(43156), StringTable.Lookup(174273), lorriRo.iMessageBox.Buttons.OK);
				}
				else
				{
					// Each built-in entry is cloned rather than shared, so later edits to this
					// group do not reach the default set's objects. The reset is not saved here.
					instrumentGroup.InstrumentInfos = new List<lorriRo.MapControls.InstrumentInfo>(defaultGroup.InstrumentInfos.Count);
					foreach (lorriRo.MapControls.InstrumentInfo current in defaultGroup.InstrumentInfos)
					{
						lorriRo.MapControls.InstrumentInfo instrumentInfo = current.Clone();
						instrumentGroup.InstrumentInfos.Add(instrumentInfo);
					}
				}
			}
			this.RefreshState();
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
		AppState.Map.SetMapChanged(StringTable.Lookup(174300));
	}

	private void OnSizeClick(ControlBase sender, Point location)
	{
		try
		{
			if (this.SelectedControl == null)
			{
				lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(174897), StringTable.Lookup(174916), lorriRo.iMessageBox.Buttons.OK);
			}
			else
			{
				// Size cycles from 0 up to MaxSize and then wraps back to 0. With MaxSize 2 it
				// goes 0→1→2→0. After the control is rebuilt at its new size, it is re-clamped at
				// its current spot.
				lorriRo.MapControls.InstrumentInfo info = this.SelectedControl.Info;
				info.Size = info.Size + 1;
				if (this.SelectedControl.Info.Size > this.SelectedControl.MaxSize)
				{
					this.SelectedControl.Info.Size = 0;
				}
				this.SelectedControl.InitializeControl();
				this.SetControlLocation(this.SelectedControl, this.SelectedControl.Location.X, this.SelectedControl.Location.Y, true);
				this.SelectedControl.IsDirty = true;
				this.SelectedControl.OnResizedInConfigMode();
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
		AppState.Map.SetMapChanged(StringTable.Lookup(174940));
	}

	private void OnColorClick(ControlBase sender, Point location)
	{
		try
		{
			if (this.SelectedControl == null)
			{
				lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(174897), StringTable.Lookup(174916), lorriRo.iMessageBox.Buttons.OK);
			}
			else
			{
				// Color cycles through values 0 to 4 and wraps, so 4 becomes 0.
				int color = Convert.ToInt32(this.SelectedControl.Info.Color) + 1;
				if (color > 4)
				{
					color = 0;
				}
				this.SelectedControl.Info.Color = (lorriRo.MapControls.InstrumentColor)color;
				this.SelectedControl.IsDirty = true;
				this.SelectedControl.InitializeControl();
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
	}

	private void OnRemoveClick(ControlBase sender, Point location)
	{
		try
		{
			if (this.SelectedControl == null)
			{
				lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(174897), StringTable.Lookup(174916), lorriRo.iMessageBox.Buttons.OK);
			}
			else
			{
				List<lorriRo.MapControls.InstrumentInfo> instrumentInfos = InstrumentEditorForm.CurrentGroup.InstrumentInfos;
				// Repeats until nothing matches, so every entry of the selected control's Owner
				// type is removed, duplicates included.
				while (this.RemoveLastOfType(this.SelectedControl.Owner.Info.Type, instrumentInfos))
				{
				}
				this.SelectControl(null);
				this.RefreshState();
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
		AppState.Map.SetMapChanged(StringTable.Lookup(175025));
	}

	/// <summary>
	/// Scans from the end and removes only the last match. It returns false once no entry of that
	/// type is left.
	/// </summary>
	private bool RemoveLastOfType(InstrumentType type, List<lorriRo.MapControls.InstrumentInfo> instruments)
	{
		for (int i = instruments.Count - 1; i >= 0; i--)
		{
			if (instruments[i].Type == type)
			{
				instruments.RemoveAt(i);
				return true;
			}
		}
		return false;
	}

	private void AddInstrumentAndUpdate(lorriRo.MapControls.InstrumentInfo info)
	{
		this.AddInstrument(info);
		this.UpdateButtons();
	}

	private void OnAddClick(ControlBase sender, Point location)
	{
		try
		{
			InstrumentPickerDialog picker = new InstrumentPickerDialog(this);
			if (picker.ShowDialog() == lorriRo.iDialogResult.OK)
			{
				this.AddInstrumentAndUpdate(picker.SelectedInstrument);
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
	}

	/// <summary>
	/// An instrument type already in the group is not added again; its control is just selected. A
	/// new one is added, and the refresh builds its control. That control is then centered
	/// horizontally and kept clear of this window vertically.
	/// </summary>
	private void AddInstrument(lorriRo.MapControls.InstrumentInfo info)
	{
		if (null == info)
			return;

		List<lorriRo.MapControls.InstrumentInfo> instrumentInfos = InstrumentEditorForm.CurrentGroup.InstrumentInfos;
		bool exists = false;
		foreach (lorriRo.MapControls.InstrumentInfo current in instrumentInfos)
		{
			if (current.Type == info.Type)
			{
				exists = true;
			}
		}
		if (!exists)
		{
			instrumentInfos.Add(info);
		}
		this.RefreshState();

		foreach (lorriRo.MapControls.InstrumentControl control in AppState.Instruments)
		{
			if (control.Info.Type != info.Type)
				continue;
			this.SelectControl(control);
			if (exists)
				break;

			int x = (Constants.Width - this.SelectedControl.Size.Width) / 2;
			int y = (Constants.Height - this.SelectedControl.Size.Height) / 2;
			Point windowLocation = this.Location;
			// With the window's top below y 80, the new control goes above it, at least 40 px
			// clear. For example, on a 600 px screen a 50 px tall control starts at y 275, and a
			// window top of 300 caps it at 260. Otherwise it goes below the window's bottom edge,
			// which is capped at 40 px above the screen bottom.
			if (windowLocation.Y > 80)
			{
				windowLocation = this.Location;
				int maxY = windowLocation.Y - 40;
				if (maxY < 0)
				{
					maxY = 0;
				}
				y = lorriRo.MathUtil.Clamp(y, 0, maxY);
			}
			else
			{
				Rectangle windowBounds = this.Bounds;
				int minY = windowBounds.Bottom;
				if (minY > Constants.Height - 40)
				{
					minY = Constants.Height - 40;
				}
				y = lorriRo.MathUtil.Clamp(y, minY, Constants.Height - this.SelectedControl.Size.Height);
			}
			this.MoveControl(control, x, y);
			control.OnAddingInConfig();
			break;
		}
		AppState.Map.SetMapChanged(StringTable.Lookup(174978));
	}

	private void OnHelpClick(ControlBase sender, Point location)
	{
		try
		{
			string text = StringTable.Lookup(174992);
			lorriRo.iMessageBox.ShowModal(null, text, StringTable.Lookup(185534), lorriRo.iMessageBox.Buttons.OK);
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
	}

	/// <summary>
	/// Answering Yes saves the settings as they are and closes. Any other answer goes to
	/// save-as-new. The map refresh is requested either way.
	/// </summary>
	private void OnSaveClick(ControlBase sender, Point location)
	{
		try
		{
			lorriRo.MapControls.InstrumentGroup instrumentGroup = InstrumentEditorForm.CurrentGroup;
			if (MessageBoxForm.ShowDialogCore(this, StringTable.Lookup(185572) + instrumentGroup.Name + StringTable.Lookup(185545), StringTable.Lookup(186149) + instrumentGroup.Name, lorriRo.iMessageBox.Buttons.YesNo, lorriRo.iMessageBox.Location.Center, StringTable.Lookup(186165), StringTable.Lookup(186114)) == lorriRo.iDialogResult.Yes)
			{
				lorriRo.MapControls.InstrumentSettings instrumentSettings = InstrumentEditorForm.Settings;
				instrumentSettings.Save();
				base.Close();
			}
			else
			{
				this.SaveAsNewGroup();
			}
			AppState.MapEventRouter.RequestRefresh();
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
	}

	private void OnRevertClick(ControlBase sender, Point location)
	{
		this.ReloadSettings();
	}

	/// <summary>
	/// Replaces the in-memory settings with the stored ones, which drops every unsaved edit, then
	/// redraws and closes.
	/// </summary>
	public void ReloadSettings()
	{
		try
		{
			InstrumentEditorForm.Settings = lorriRo.MapControls.InstrumentSettings.Load();
			AppState.MapEventRouter.LoadInstrumentGroup(null, false, StringTable.Lookup(186126));
			base.Close();
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
	}

	protected override void ResetAndNotify()
	{
	    base.ResetAndNotify();

		foreach (lorriRo.MapControls.InstrumentControl control in AppState.Instruments)
		{
			control.Reset();
		}
		if (null != InstrumentEditorForm.ResetRequested)
		{
			Action action = InstrumentEditorForm.ResetRequested;
			InstrumentEditorForm.ResetRequested = null;
			lorriRo.Platform.Instance.ExecuteOnNextTick(action);
		}
	}

	/// <summary>
	/// Undoes everything OnBeginShow set up. Because the handlers are removed with equal delegates,
	/// the form stops receiving map mouse events after closing.
	/// </summary>
	protected override void OnClosedCore()
	{
		base.OnClosedCore();
		try
		{
			lorriRo.MapControls.InstrumentControl.SelectedInstrument = null;
			lorriRo.MapControl.AnyMouseDown -= new Action<lorriRo.MapControl, Point>(this.OnAnyMouseDown);
			lorriRo.MapControl.AnyMouseUp -= new Action<lorriRo.MapControl, Point>(this.OnAnyMouseUp);
			lorriRo.MapControl.AnyMouseMove -= new Action<lorriRo.MapControl, Point>(this.OnAnyMouseMove);
			if (InstrumentEditorForm.Active == this)
			{
				InstrumentEditorForm.Active = null;
			}
			AppState.IsInstrumentConfigMode = false;
			AppState.Map.FreezeMap = false;
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(175189), new object[]
			{
				ex
			});
		}
	}

	/// <summary>
	/// The new entry starts at 0,0. AddInstrument then centers and places it.
	/// </summary>
	private void AddInitialInstrument()
	{
		this.AddInstrumentAndUpdate(new lorriRo.MapControls.InstrumentInfo(this.initialInstrument.Value, 0, 0));
	}
}
