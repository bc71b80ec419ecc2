/*
 * Shows the saved filed flight plans, one per file in the filed-plan directory, in a maximized
 * list with Delete, Open and Close buttons. BuildControls lays out the list and buttons and fills
 * the list through LoadPlans, which turns each file name into a label with GetDisplayName and
 * stores the full path as the item value. Selecting a row or pressing Open puts that path in
 * pendingFile and calls OpenPendingPlan, which loads the record, may offer to make it the active
 * plan, and shows it in a PlanEditorPage. OnOpen refuses to open and OnClosing sets Cancel when
 * the list is empty, and CurrentInstance points at the form only between OnOpen and OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal class FiledPlansForm : FormBase
{
  public static ThemedPen BackgroundBrushDefault = new ThemedPen(new iColor(iColors.Black, (Color) iColor.FromGreyscale(200)));
  public static iColor TextColor = new iColor(iColors.White, iColors.Black);
  /// <summary>
  /// Set in OnOpen and cleared in OnClosed, so it is non-null only while a form of this type is
  /// open.
  /// </summary>
  public static FiledPlansForm CurrentInstance;
  private SelectableList<string> planList;
  private List<string> planFiles = new List<string>();
  protected PushButton deleteButton;
  protected PushButton openButton;
  protected PushButton closeButton;
  /// <summary>
  /// Path waiting to be opened; set from the selection just before each OpenPendingPlan call and
  /// cleared after a delete so the removed file is never reopened.
  /// </summary>
  private string pendingFile;

  public FiledPlansForm(lorriRo.IForm parent)
    : base(parent, true)
  {
    this.BuildControls();
  }

  public string SelectedFile
  {
    get
    {
      // Items are added with the file path as their value, so this returns a full path, or null
      // when no row is selected.
      return this.planList.SelectedItem;
    }
  }

  protected void BuildControls()
  {
    this.BeginLayout();
    int gap = 10;
    int left = gap;
    int buttonWidth = 160;
    // Compact screens narrower than 700 get 120-wide buttons so that all three buttons still fit
    // on one row.
    if (Constants.IsCompactLayout && Constants.Width < 700)
      buttonWidth = 120;
    this.Title = StringTable.Lookup(236319);
    this.TitleBar.TitleFont = (Constants.IsCompactLayout ? FontScaling.Font16Bold : FontScaling.Font18Bold);
    int top = this.TitleBar.TitleHeight + 5;
    // The list gets the space between the title bar and one row of buttons, with 15 pixels left
    // for margins.
    int height = this.Height - top - 15 - PushButton.DefaultSize;
    this.planList = new SelectableList<string>((IForm) this, 2, top, this.Width - 4, height);
    this.planList.ContentChanged += new Action<SelectableList<string>>(this.OnContentChanged);
    this.planList.SelectionChanged += new Action<SelectableList<string>>(this.OnSelectionChanged);
    this.ContentPanel = this.planList;
    top = this.ContentPanel.Bottom + 10;
    this.deleteButton = this.AddButton(StringTable.Lookup(178875), left, top, buttonWidth, new Action<ControlBase, Point>(this.OnDeleteClicked));
    // Delete and Open start disabled; OnContentChanged enables them once a row is selected.
    this.deleteButton.Enabled = false;
    // Open and Close sit against the right edge, each buttonWidth wide with a gap after it; Delete stays
    // at the left.
    int x = this.Width - 2 * (gap + buttonWidth);
    this.openButton = this.AddButton(StringTable.Lookup(188504), x, top, buttonWidth, new Action<ControlBase, Point>(this.OnOpenClicked));
    this.openButton.Highlighted = true;
    this.openButton.Enabled = false;
    // Close starts one button and one gap to the right of Open; for example, Width 800 with
    // buttonWidth 160 gives Open at 460 and Close at 630, ending at 790 with a 10-pixel margin.
    int closeX = x + (buttonWidth + gap);
    this.closeButton = this.AddButton(StringTable.Lookup(59037), closeX, top, buttonWidth, new Action<ControlBase, Point>(this.OnCloseClicked));
    // The list is filled while layout is still open, before EndLayout.
    this.LoadPlans();
    this.EndLayout();
  }

  private void OnSelectionChanged(SelectableList<string> list)
  {
    // Picking a row opens the plan at once, the same way the Open button does.
    this.pendingFile = this.SelectedFile;
    this.OpenPendingPlan();
  }

  private void OnContentChanged(SelectableList<string> list)
  {
    try
    {
      bool hasSelection = this.SelectedFile != null;
      // Both buttons follow deleteButton's state, so they are switched and a render is requested
      // only when the selection state actually changes.
      if (hasSelection != this.deleteButton.Enabled)
      {
        this.deleteButton.Enabled = hasSelection;
        this.openButton.Enabled = hasSelection;
        this.ContentCanvas.RequestRender(StringTable.Lookup(160011));
      }
    }
    catch (Exception ex)
    {
      Log.ErrorLimited(StringTable.Lookup(237548), new object[1]{(object) ex});
    }
  }

  private void OnDeleteClicked(ControlBase btn, Point pt)
  {
    try
    {
      // The entry is read before confirmation only to show its text in the prompt; an exception
      // here or below is logged and not rethrown.
      SelectableList<string>.Entry2 entry = this.planList.items[this.planList.SelectedIndex];
      if (iMessageBox.ShowModal((IForm) this, StringTable.Lookup(236409) + entry.Text, StringTable.Lookup(236472), iMessageBox.Buttons.YesNo, StringTable.Lookup(236513), StringTable.Lookup(236527)) != iDialogResult.Yes)
        return;
      // The selection is checked again after the modal prompt, and the delete is skipped if it is
      // gone.
      if (this.SelectedFile == null)
        return;
      string selectedFile = this.SelectedFile;
      // The row is removed before the file is deleted; TryDeleteFile's result is not checked, so
      // the row disappears even if the file stays on disk.
      this.planFiles.Remove(selectedFile);
      this.planList.Remove(selectedFile);
      Utilities.Paths.TryDeleteFile(selectedFile);
      this.planList.SelectedItem = null;
      this.pendingFile = null;
      this.ContentPanel.ShowMessage(StringTable.Lookup(236539));
    }
    catch (Exception ex)
    {
      Log.ErrorLimited(StringTable.Lookup(237548), new object[1]{(object) ex});
    }
  }

  private void OnCloseClicked(ControlBase btn, Point pt)
  {
    // Close always reports OK and clears the selection, so SelectedFile is null afterwards.
    this.DialogResultValue = iDialogResult.OK;
    this.planList.SelectedItem = null;
    this.Close();
  }

  private void OnOpenClicked(ControlBase btn, Point pt)
  {
    this.pendingFile = this.SelectedFile;
    this.OpenPendingPlan();
  }

  private void OpenPendingPlan()
  {
    this.planList.lastSelectedItem = null;
    string path = this.pendingFile;
    if (path == null)
      return;
    // A record that cannot be loaded shows an error message and closes the form (else branch).
    FlightPlan.FiledPlan filedPlan = FlightPlan.FiledPlan.LoadRecord(path);
    if (filedPlan != null)
    {
      // Plans open read-only unless the user accepts activation below.
      filedPlan.IsEditable = false;
      bool isTooLateForAmends = filedPlan.IsTooLateForAmends;
      // Activation is offered only for an open plan that is still amendable and has route data.
      if (filedPlan.IsOpen && !isTooLateForAmends && filedPlan.FlightPlanDataString != null)
      {
        string prompt = StringTable.Lookup(236490);
        // VFR plans choose between two prompts depending on IsActive; all other plans use the
        // default prompt.
        if (filedPlan.IsVFR)
          prompt = filedPlan.IsActive ? StringTable.Lookup(236074) : StringTable.Lookup(236499);
        if (iMessageBox.ShowModal(null, StringTable.Lookup(236082) + prompt + StringTable.Lookup(236200), StringTable.Lookup(236227), iMessageBox.Buttons.YesNo) != iDialogResult.Yes)
          return;
        // Accepting makes the plan editable and active, rebuilds the app's active flight plan from
        // its name, data and plates, and saves settings.
        filedPlan.IsEditable = true;
        FlightPlan.FiledPlan.ActivePlan = filedPlan;
        AppState.ActiveFlightPlan = new FlightPlan(filedPlan.FlightPlanName, filedPlan.FlightPlanDataString, filedPlan.FlightPlanPlatesData);
        AppServices.AppSettings.Save();
      }
      new PlanEditorPage((IForm) this, filedPlan).ShowDialog();
      // After the modal editor returns, the list closes if this plan is now the active one,
      // whether it became active above or in the editor.
      if (filedPlan == FlightPlan.FiledPlan.ActivePlan)
        this.Close();
    }
    else
    {
      iMessageBox.ShowModal(null, StringTable.Lookup(230691), StringTable.Lookup(230722), iMessageBox.Buttons.OK);
      this.Close();
    }
  }

  protected override void OnClosed()
  {
    FiledPlansForm.CurrentInstance = null;
    base.OnClosed();
  }

  protected override bool OnOpen()
  {
    FiledPlansForm.CurrentInstance = this;
    // Route, plate and airspace-check forms are closed before this form takes the screen.
    FormBase.CloseForms(new FormBase[3]
    {
      RouteForm.Instance,
      PlateGroup.Current,
      AirspaceCheckForm.Current
    });
    AppState.MainForm.CenterAndMaximizeChildForm((IForm) this);
    this.IsMaximized = true;
    this.AllowResize = false;
    // Each open starts with no selection and Open disabled.
    this.planList.SelectedItem = null;
    this.openButton.Enabled = false;
    base.OnOpen();
    this.RefreshLayout();
    // With no plans, a message is queued for the next tick, the result is set to Cancel and false
    // is returned to the caller.
    if (this.planList.items.Count == 0)
    {
      lorriRo.Platform.Instance.ExecuteOnNextTick(() =>
      {
        iMessageBox.ShowModal(null, StringTable.Lookup(237283), StringTable.Lookup(235834), iMessageBox.Buttons.OK);
      });
      this.DialogResultValue = iDialogResult.Cancel;
      return false;
    }
    this.ContentPanel.ShowMessage(StringTable.Lookup(237174));
    return true;
  }

  protected override void OnClosing()
  {
    base.OnClosing();
    // Closing after the last plan has been deleted shows a notice over the owner and turns the
    // result into Cancel.
    if (this.planList.items.Count != 0)
      return;
    iMessageBox.ShowModal(this.Owner, StringTable.Lookup(237142), StringTable.Lookup(237202), iMessageBox.Buttons.OK);
    this.DialogResultValue = iDialogResult.Cancel;
  }

  private void LoadPlans()
  {
    string[] files;
    // The list is cleared first so reloading does not add rows twice.
    this.planList.ClearControls();
    try
    {
      // The directory is created if missing so that GetFiles has something to read.
      Utilities.Paths.EnsureDirectoryExists(FlightPlan.FiledPlan.BaseFilepath);
      files = System.IO.Directory.GetFiles(FlightPlan.FiledPlan.BaseFilepath);
      string activeFilename = null;
      FlightPlan.FiledPlan activePlan = FlightPlan.FiledPlan.ActivePlan;
      // The file of the currently open active plan is left out; any path containing its base file
      // name is skipped.
      if (activePlan != null && activePlan.IsOpen)
        activeFilename = activePlan.BaseFilename;
      // Walking backwards lists the files in the reverse of GetFiles' order.
      for (int index = files.Length - 1; index >= 0; --index)
      {
        string path = files[index];
        // GetDisplayName returns null for names it cannot parse, and that null is passed to Add as
        // is.
        if (activeFilename == null || !path.Contains(activeFilename))
        {
          string displayName = this.GetDisplayName(path);
          this.planList.Add(displayName, path);
        }
      }
    }
    catch
    {
    }
  }

  private string GetDisplayName(string path)
  {
    try
    {
      string fileNameFromPath = Utilities.Paths.GetFileNameFromPath(path);
      int spaceIndex = fileNameFromPath.IndexOf(' ');
      // Only names with a space at index 10 are parsed; the first 17 characters hold a timestamp
      // with fields at offsets 0 (4-digit year), 5, 8, 11 and 14. Any other name yields null.
      if (spaceIndex == 10)
      {
        string timestamp = fileNameFromPath.Substring(0, 17);
        int year = this.ParseInt(timestamp.Substring(0, 4));
        int mon = this.ParseInt(timestamp.Substring(5, 2));
        int day = this.ParseInt(timestamp.Substring(8, 2));
        int hour = this.ParseInt(timestamp.Substring(11, 2));
        int min = this.ParseInt(timestamp.Substring(14, 2));
        // Out-of-range parts, such as month 0 from unparsable text, make DateTime throw; the catch
        // below logs the error and null is returned.
        DateTime time = new DateTime(year, mon, day, hour, min, 0);
        // The route text starts at index 17, right past the timestamp, and runs to the
        // first '.', so dots inside the route would cut it short.
        string route = fileNameFromPath.Substring(17).Split('.')[0];
        int result = 0;
        // When the route holds this marker, the text after '_' is read as a count; if that count
        // does not parse, the error is logged and null is returned.
        if (route.Contains(StringTable.Lookup(54255)))
        {
          string[] strArray = route.Split('_');
          route = strArray[0];
          if (!Utilities.TryParse(strArray[1], ref result))
          {
            Log.Error(StringTable.Lookup(230744), (object) strArray[1], (object) route);
            return null;
          }
        }
        string displayName = FlightPlan.FiledPlan.GetDisplayTimeFormat(time) + StringTable.Lookup(36245) + route;
        // A suffix with the count is added only for counts above 1; 0 or 1 leaves the plain time
        // and route.
        if (result > 1)
          displayName = displayName + StringTable.Lookup(36769) + result + StringTable.Lookup(36248);
        return displayName;
      }
    }
    catch (Exception ex)
    {
      Log.Error(StringTable.Lookup(230799), (object) path, (object) ex);
    }
    return null;
  }

  private int ParseInt(string text)
  {
    // The success flag is ignored; result starts at 0, so a failed parse yields 0 unless TryParse
    // writes to it.
    int result = 0;
    Utilities.TryParse(text, ref result);
    return result;
  }
}
