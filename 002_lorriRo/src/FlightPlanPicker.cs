/*
 * Shows a modal list of saved flight plans, plus plan files found in folders on each drive, and
 * either loads the chosen plan as the active plan or, in save mode, records the chosen name among
 * the recent plans. The constructor builds the layout once, and the LoadPlanFiles override fills
 * the list. Each selection change raises ContentChanged, which refreshes the buttons and expands a
 * route summary, and SelectionChanged, which runs AcceptSelection. The static helpers
 * ConfirmSavePlan, SavePlanAs and PrepareFlightPlan work on the same AppState.ActiveFlightPlan
 * that the instance methods read and replace.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using lorriRo;

internal class FlightPlanPicker : FormBase
{
	private List<string> planNames;

	private SelectableList<string> planList;

	protected PushButton deleteButton;

	protected PushButton openButton;

	protected PushButton okButton;

	protected PushButton cancelButton;

	public bool IsSaveMode;

	/// <summary>
	/// Index of the entry currently expanded to show a route summary; -1 means no entry is
	/// expanded, so UpdateSelectionDetails has nothing to collapse.
	/// </summary>
	private int expandedIndex = -1;

	public static ThemedPen DefaultTheme = new ThemedPen(new lorriRo.iColor(lorriRo.iColors.Black, (Color)lorriRo.iColor.FromGreyscale(200)));

	/// <summary>
	/// Reused for every summary and cleared at the start of BuildPlanSummary.
	/// </summary>
	private StringBuilder summaryBuilder = new StringBuilder();

	public static lorriRo.iColor InvertedColor = new lorriRo.iColor(lorriRo.iColors.White, lorriRo.iColors.Black);

	/// <summary>
	/// Shared by all pickers, so it counts scans for the whole process; only the third scan is
	/// quiet (scans 1 and 2 log verbosely, scan 3 does not, and scan 4 onward log again).
	/// </summary>
	private static int scanCount;

	private bool quietScan;

	public string SelectedPlanName => planList.SelectedItem;

	public FlightPlanPicker(lorriRo.IForm owner, bool saveMode)
		: base(owner, true)
	{
		BuildLayout(saveMode);
	}

	protected void BuildLayout(bool saveMode)
	{
		IsSaveMode = saveMode;
		ClearContent();
		int margin = 10;
		int x = margin;
		int y = 10;
		int buttonWidth = 160;
		// On compact screens narrower than 700, buttons shrink from 160 to 108 so that all four
		// fit in one row.
		if (lorriRo.Constants.IsCompactLayout && lorriRo.Constants.Width < 700)
		{
			buttonWidth = 108;
		}
		// Always false at this point, so Delete, Open and OK start disabled until
		// UpdateSelectionDetails enables them.
		bool hasSelection = false;
		string title = (IsSaveMode ? StringTable.Lookup(160036) : StringTable.Lookup(161483));
		this.AddControl<LabelLayer>(new LabelLayer(title, new Rectangle(x, y - 3, Width - 2 * x, 30), 0, FontScaling.Font14Bold, null, null));
		// Reserves 112 px (compact landscape) or 140 px of form height for the title and the
		// button row.
		int listHeight = ((lorriRo.Constants.IsCompactLayout && lorriRo.Constants.IsLandscapeMode) ? (Height - 112) : (Height - 140));
		planList = new SelectableList<string>(this, 2, 42, Width - 4, listHeight);
		planList.ContentChanged += UpdateSelectionDetails;
		planList.SelectionChanged += OnSelectionChanged;
		ContentPanel = planList;
		y = ContentPanel.Bottom + 10;
		deleteButton = AddButton(StringTable.Lookup(178875), x, y, buttonWidth, OnDeleteClicked);
		deleteButton.Enabled = hasSelection;
		x = deleteButton.Right + margin;
		openButton = AddButton(StringTable.Lookup(160063), x, y, buttonWidth, OnSaveAsClicked);
		openButton.Enabled = hasSelection;
		// Right-aligns Cancel and OK; with defaults x = Width - 2*(10+160) = Width - 340, and OK
		// then ends at Width - 10.
		x = Width - 2 * (margin + buttonWidth);
		cancelButton = AddButton(StringTable.Lookup(56644), x, y, buttonWidth, OnCancelClicked);
		x += buttonWidth + margin;
		okButton = AddButton(StringTable.Lookup(160006), x, y, buttonWidth, OnOkClicked);
		okButton.Enabled = hasSelection;
		FinishLayout();
	}

	private void OnSelectionChanged(SelectableList<string> list)
	{
		AcceptSelection();
	}

	private void UpdateSelectionDetails(SelectableList<string> list)
	{
		try
		{
			bool hasSelection = SelectedPlanName != null;
			// OK needs only a selection, but Delete and Open need FindByName to report a saved
			// plan with that name.
			bool planExists = lorriRo.FlightPlan.FindByName(SelectedPlanName);
			deleteButton.Enabled = planExists;
			openButton.Enabled = planExists;
			okButton.Enabled = hasSelection;
			okButton.Highlighted = hasSelection;
			if (planList.items.Count > 0)
			{
				// Collapses the previously expanded entry back to its plain value and row height,
				// so that only one entry shows a summary at a time.
				if (expandedIndex >= 0)
				{
					SelectableList<string>.Entry2 entry = planList.items[expandedIndex];
					entry.Height = 0;
					entry.cell.Text = entry.Value;
					entry.cell.Height = planList.ItemHeight;
					entry.cell.ResetTextLayout();
				}
				lorriRo.FlightPlan flightPlan = LoadSelectedPlan();
				if (flightPlan != null)
				{
					flightPlan.ApplyDataString(false, false);
					planList.SelectedEntry.Height = planList.SelectedEntry.Height + 150;
					expandedIndex = planList.SelectedIndex;
					string text = BuildPlanSummary(flightPlan);
					planList.SelectedEntry.Text = text;
					// The final height is the summary wrapped to the cell width plus 10 px of
					// padding; PositionItems then moves the following entries down.
					Size size = planList.SelectedCell.Theme.MeasureWrapped(text, planList.SelectedCell.Width);
					planList.SelectedEntry.Height = size.Height + 10;
					planList.PositionItems();
					planList.RequestRedraw(StringTable.Lookup(186324));
				}
			}
			ContentCanvas.RequestRender(StringTable.Lookup(160011));
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(185893), new object[1] { ex });
		}
	}

	/// <summary>
	/// Joins the short names of the route's non-pseudo waypoints between a leading and a trailing
	/// string; isFirst keeps the separator off the first name. For a route A, pseudo, B the result
	/// is name, prefix, "A", separator, "B", suffix.
	/// </summary>
	private string BuildPlanSummary(lorriRo.FlightPlan plan)
	{
		bool isFirst = true;
		summaryBuilder.Length = 0;
		summaryBuilder.Append(plan.Name);
		summaryBuilder.Append(StringTable.Lookup(48355));
		foreach (lorriRo.Waypoint item in plan.Route)
		{
			if (!item.IsPseudoWaypoint)
			{
				if (!isFirst)
				{
					summaryBuilder.Append(StringTable.Lookup(15395));
				}
				else
				{
					isFirst = false;
				}
				summaryBuilder.Append(item.ObjectShortName);
			}
		}
		summaryBuilder.Append(StringTable.Lookup(36853));
		return summaryBuilder.ToString();
	}

	private lorriRo.FlightPlan LoadSelectedPlan()
	{
		return lorriRo.FlightPlan.LoadByName(SelectedPlanName, false);
	}

	private void OnSaveAsClicked(ControlBase sender, Point location)
	{
		// Refreshes and redraws the list only when ConfirmSavePlan reports that a save happened.
		if (!string.IsNullOrEmpty(SelectedPlanName) && FlightPlanPicker.ConfirmSavePlan(LoadSelectedPlan(), this))
		{
			Refresh();
			ContentPanel.RequestRedraw(StringTable.Lookup(160096));
		}
	}

	/// <summary>
	/// Prompts for a name prefilled with the plan's own name, where null or empty input cancels.
	/// The same name saves in place, and a new name goes through SavePlanAs, which may ask before
	/// overwriting. Returns false for a null plan, a cancel, a refusal, or any exception, which is
	/// logged.
	/// </summary>
	public static bool ConfirmSavePlan(lorriRo.FlightPlan plan, lorriRo.IForm owner)
	{
		try
		{
			if (plan != null)
			{
				string text = AppServices.AppSettings.PromptForText(owner, StringTable.Lookup(160115), StringTable.Lookup(160063), plan.Name);
				if (!string.IsNullOrEmpty(text))
				{
					plan.ApplyDataString(false, false);
					if (text == plan.Name)
					{
						plan.Save();
						return true;
					}
					else if (FlightPlanPicker.SavePlanAs(text, plan))
					{
						return true;
					}
				}
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(160084), new object[1] { ex });
		}
		return false;
	}

	public static bool SavePlanAs(string name, lorriRo.FlightPlan plan)
	{
		if (plan != null)
		{
			if (lorriRo.FlightPlan.FindByName(name))
			{
				lorriRo.iMessageBox.HighlightButtonIndex = 2;
				// Only an explicit No stops an overwrite of an existing plan; any other result
				// goes on to save.
				if (lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(138474) + name + StringTable.Lookup(139042), StringTable.Lookup(139116), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(139084), StringTable.Lookup(56644)) == lorriRo.iDialogResult.No)
				{
					return false;
				}
			}
			// The plan is marked as saved to the list before SaveAs writes it under the new name.
			plan.IsSavedToList = true;
			plan.SaveAs(name);
			return true;
		}
		return false;
	}

	private void OnDeleteClicked(ControlBase sender, Point location)
	{
		string text = SelectedPlanName;
		if (text == null)
		{
			// With no selection, nothing is deleted and the canvas is only re-rendered.
			ContentCanvas.RequestRender(StringTable.Lookup(160138));
			return;
		}
		try
		{
			if (lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(160234), StringTable.Lookup(160208), lorriRo.iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.Yes)
			{
				planNames.Remove(text);
				lorriRo.FlightPlan.DeletePlanByName(text);
				// If the active plan has the deleted name, it is flagged as no longer saved to the
				// list.
				if (AppState.ActiveFlightPlan.Name == text)
				{
					AppState.ActiveFlightPlan.IsSavedToList = false;
				}
				// The selection is cleared before Refresh so that nothing still refers to the
				// removed entry.
				planList.SelectedItem = null;
				Refresh();
				ContentPanel.RequestRedraw(StringTable.Lookup(160216));
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(185893), new object[1] { ex });
		}
	}

	private void OnCancelClicked(ControlBase sender, Point location)
	{
		DialogResult = lorriRo.iDialogResult.Cancel;
		// Clearing the selection makes SelectedPlanName return null to callers after a cancel.
		planList.SelectedItem = null;
		Close();
	}

	private void OnOkClicked(ControlBase sender, Point location)
	{
		AcceptSelection();
	}

	/// <summary>
	/// Builds a new FlightPlan from the source's name, data string and plates data, strips
	/// direct-to insertions, and makes it the active plan. A false userInitiated marks the load in
	/// AppState.IsPlanLoading. Returns false for a null source or on any exception, which is logged
	/// with the source.
	/// </summary>
	public static bool PrepareFlightPlan(lorriRo.FlightPlan source, bool userInitiated)
	{
		if (source == null)
		{
			return false;
		}
		try
		{
			source.ApplyDataString(false, false);
			lorriRo.FlightPlan flightPlan = new lorriRo.FlightPlan();
			flightPlan.ProcessInstructionString(source.Name, source.DataString, source.PlatesData, true, false);
			flightPlan.IsAlternate = source.IsAlternate;
			bool removedDirectTo = false;
			// Walking backwards keeps the indexes that are still to be visited valid after each
			// BaseRemoveAt.
			for (int index = flightPlan.Route.Count - 1; index >= 0; index--)
			{
				if (flightPlan.Route[index].IsDirectToInsertion)
				{
					removedDirectTo = true;
					flightPlan.Route.BaseRemoveAt(index);
				}
			}
			// Route data is recomputed only when at least one waypoint was removed.
			if (removedDirectTo)
			{
				flightPlan.Route.UpdateRouteData();
			}
			AppState.IsPlanLoading = !userInitiated;
			AppState.ActiveFlightPlan = flightPlan;
			AppState.ActiveFlightPlan.ApplyPlateSelections();
			return true;
		}
		catch (Exception ex)
		{
			lorriRo.Log.Error(StringTable.Lookup(159787), new object[2] { source, ex });
			return false;
		}
	}

	private void AcceptSelection()
	{
		lorriRo.FlightPlan flightPlan = LoadSelectedPlan();
		if (IsSaveMode)
		{
			// Save mode moves the selected name to the front of RecentPlans, first removing every
			// existing copy so the name appears once.
			for (int index = AppState.RecentPlans.Count - 1; index >= 0; index--)
			{
				if (AppState.RecentPlans[index] == SelectedPlanName)
				{
					AppState.RecentPlans.RemoveAt(index);
				}
			}
			// Choosing the active plan's name shows a message and keeps the form open.
			if (SelectedPlanName == AppState.ActiveFlightPlan.Name)
			{
				lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(159768), StringTable.Lookup(159920), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			AppState.RecentPlans.Insert(0, SelectedPlanName);
			AppState.DisplayState.Save();
			AppState.NotifyViewChanged();
			Close();
			return;
		}
		// In load mode, a failed PrepareFlightPlan leaves the form open with no dialog result set.
		if (!PrepareFlightPlan(flightPlan, true))
		{
			return;
		}
		try
		{
			// Centering errors are logged but do not stop the form from closing with OK.
			if (AppState.ActiveFlightPlan.Route.Count > 0)
			{
				AppState.Map.TrackingAirplane = false;
				AppState.ActiveFlightPlan.CenterOnTakeoff();
			}
		}
		catch (Exception ex)
		{
			lorriRo.Log.ErrorLimited(StringTable.Lookup(185893), new object[1] { ex });
		}
		DialogResult = lorriRo.iDialogResult.OK;
		Close();
		// The disclaimer is deferred to the next tick, so it appears after this form has closed.
		if (SelectedPlanName != null)
		{
			lorriRo.Platform.Instance.ExecuteOnNextTick(delegate
			{
				AppState.ActiveFlightPlan.ShowIFRDisclaimer(false);
			});
		}
	}

	/// <summary>
	/// Closes the route, plate and airspace forms, maximizes this form, resets the selection and
	/// reloads. If the reloaded list is empty, it schedules a message for the next tick and returns
	/// false with a Cancel result.
	/// </summary>
	protected override bool ValidateInitialState()
	{
		FormBase.CloseForms(new FormBase[3] { RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current });
		AppState.MainForm.CenterAndMaximizeChildForm(this);
		IsModal = true;
		AutoClose = false;
		planList.SelectedItem = null;
		okButton.Enabled = false;
		base.ValidateInitialState();
		Refresh();
		if (planList.items.Count == 0)
		{
			lorriRo.Platform.Instance.ExecuteOnNextTick(delegate
			{
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(160716), StringTable.Lookup(160284), lorriRo.iMessageBox.Buttons.OK);
			});
			DialogResult = lorriRo.iDialogResult.Cancel;
			return false;
		}
		ContentPanel.RequestRedraw(StringTable.Lookup(159898));
		return true;
	}

	protected override void ConfirmNonEmptyList()
	{
		base.ConfirmNonEmptyList();
		// After the base check, an empty list shows a message to the owner and sets Cancel.
		if (planList.items.Count == 0)
		{
			lorriRo.iMessageBox.ShowModal(Owner, StringTable.Lookup(159994), StringTable.Lookup(159962), lorriRo.iMessageBox.Buttons.OK);
			DialogResult = lorriRo.iDialogResult.Cancel;
		}
	}

	/// <summary>
	/// Rebuilds the list from scratch using files in FlightPlan.SaveFolder that match a pattern;
	/// each display text and value is the file name with a substring removed. Any error leaves the
	/// entries added so far, and external files are then appended by ScanExternalPlanFiles.
	/// </summary>
	protected override void LoadPlanFiles()
	{
		planList.ClearControls();
		try
		{
			string[] files = Directory.GetFiles(lorriRo.FlightPlan.SaveFolder, StringTable.Lookup(95514));
			// OnDeleteClicked removes entries from planNames, which is rebuilt here on every load.
			planNames = new List<string>(files.Length);
			for (int i = 0; i < files.Length; i++)
			{
				string text = lorriRo.Utilities.Paths.GetFileNameFromPath(files[i]).Replace(StringTable.Lookup(50133), "");
				planNames.Add(text);
			}
			foreach (string item in planNames)
			{
				planList.Add(item, item);
			}
		}
		catch (Exception)
		{
		}
		ScanExternalPlanFiles();
		base.LoadPlanFiles();
	}

	private void LogVerbose(string message)
	{
		if (!quietScan)
		{
			lorriRo.Log.Info(StringTable.Lookup(160553) + message);
		}
	}

	private void AddSearchFolder(string folder, List<string> folders)
	{
		// Duplicate folders, such as two drives mapping to the same path, are added only once.
		if (!folders.Contains(folder))
		{
			LogVerbose(StringTable.Lookup(160562) + folder);
			folders.Add(folder);
		}
	}

	/// <summary>
	/// Searches the folder given by MapOverlayManager.StatusText3, then a fixed subfolder on every
	/// drive. In each existing folder it adds files matching two patterns, showing the file name
	/// and keeping the full path as the value. The scan stops at the first folder that yields any
	/// files. Errors in one folder skip only that folder.
	/// </summary>
	private void ScanExternalPlanFiles()
	{
		scanCount++;
		quietScan = scanCount == 3;
		lorriRo.Log.Info(StringTable.Lookup(160572), scanCount, quietScan);
		try
		{
			List<string> list = new List<string>();
			AddSearchFolder(MapOverlayManager.StatusText3, list);
			DriveInfo[] drives = DriveInfo.GetDrives();
			for (int i = 0; i < drives.Length; i++)
			{
				DriveInfo drive = drives[i];
				AddSearchFolder(Path.Combine(drive.Name, StringTable.Lookup(160620)), list);
			}
			foreach (string item in list)
			{
				try
				{
					if (Directory.Exists(item))
					{
						List<string> planFiles = new List<string>();
						planFiles.AddRange(Directory.GetFiles(item, StringTable.Lookup(160580)));
						planFiles.AddRange(Directory.GetFiles(item, StringTable.Lookup(160586)));
						LogVerbose(StringTable.Lookup(160629) + item + StringTable.Lookup(36245) + planFiles.Count);
						foreach (string planFile in planFiles)
						{
							FileInfo fileInfo = new FileInfo(planFile);
							planList.Add(fileInfo.Name, planFile);
						}
						if (planFiles.Count > 0)
						{
							lorriRo.Log.Info(StringTable.Lookup(160592), planFiles.Count, item);
							return;
						}
						if (!quietScan)
						{
							// These extra files are only counted and logged for diagnosis and are
							// never added to the list.
							planFiles.AddRange(Directory.GetFiles(item));
							LogVerbose(StringTable.Lookup(160694) + planFiles.Count);
							if (planFiles.Count > 0)
							{
								LogVerbose(StringTable.Lookup(160737) + planFiles[0]);
							}
						}
					}
					else
					{
						LogVerbose(StringTable.Lookup(160761) + item);
					}
				}
				catch (Exception) { }
			}
		}
		catch (Exception) { }
	}
}
