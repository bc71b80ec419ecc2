/*
 * Runs the map's sketch mode as a single shared instance. Mode picks which sketch layer is active,
 * and per-mode pen width and pen mode slots are swapped whenever Mode changes. Map mouse events
 * are routed to the active layer, and a save of the current sketch is queued shortly after each
 * mouse up. Undo and redo move commands between the sketch and a local redo stack, while one
 * pending clear can be restored by the next undo, redo or clear. StartSketchMode must set Mode
 * before it uses ActiveLayer, and EndSketchMode saves before switching Mode to Off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using lorriRo.Forms;
using lorriRo.Sketching;

namespace lorriRo
{
  [SuppressMessage("ReSharper", "ClassWithVirtualMembersNeverInherited.Global")]
  public class SketchModeManager
  {
    #region Constant and Read-Only Fields

    /// <summary>
    /// The static constructor creates this folder before anything uses it.
    /// </summary>
    public static readonly string DataFolder = Constants.UserDir + "Sketches\\";
    public static string TemplatePath;

    public static readonly MapProjection BaseProjection;
    public static readonly Coordinate CenterCoord;
    public static readonly int BaseMapScale;
    public static readonly int ViewHeight;
    public static readonly Size ViewSize;

    /// <summary>
    /// Static field initializers run before the static constructor body, so this instance is built
    /// while the projection, center and view size below are still unset.
    /// </summary>
    public static readonly SketchModeManager Instance = new SketchModeManager();

    #endregion

    static SketchModeManager()
    {
      Utilities.Paths.EnsureDirectoryExists(DataFolder);

      CenterCoord = Coordinate.FromDegrees(40, -100);
      BaseProjection = new MapProjection.Mercator2();
      BaseMapScale = 500000;
      // The shared base projection is precomputed once, at the fixed center coordinate and base
      // scale, over the full screen size.
      BaseProjection.PreCompute(17, CenterCoord, Constants.Width, Constants.Height, 1000d, BaseMapScale, Angle.Zero);
      IgnoreNextMouseDown = false;
      ViewHeight = Constants.Height - 70;
      // ViewHeight and ViewSize come from the same reduced screen height. StartSketchMode fits a
      // sketch pad into ViewSize.
      ViewSize = new Size(Constants.Width, Constants.Height - 70);

      // Unlike the other static values, this path is not read-only and can be reassigned later.
      TemplatePath = Constants.ResourcesDir + "\\SketchPadTemplate.sketch";
    }

    public bool ShowSketchSelectionOnExit;

    public bool IsPanningOn;

    /// <summary>The color of the matching non-highlighter pen</summary>
    public byte PenColorIndex;

    /// <summary>The color of the matching highlighter pen</summary>
    public byte HighlighterColorIndex;

    /// <summary>
    /// This is reloaded from PenColorIndex or HighlighterColorIndex whenever the pen mode or sketch
    /// mode switches.
    /// </summary>
    public byte CurrentColorIndex;

    /// <summary>
    /// Within this class it is only ever reset to false, by a redo.
    /// </summary>
    public bool IsSketchNotEdited = false;

    /// <summary>
    /// The width, highlighter width and pen mode arrays are indexed by (int)sketchMode, so every
    /// SketchMode value must cast to 0 through 3. Slot 0 starts from a fixed width, and the other
    /// slots start from the layer's width table.
    /// </summary>
    private byte[] penWidths =
    {
      2,
      SketchLayer.PenWidths[0].Width,
      SketchLayer.PenWidths[0].Width,
      SketchLayer.PenWidths[0].Width
    };

    private byte[] highlighterWidths =
    {
      20,
      SketchLayer.HighlighterWidths[1].Width,
      SketchLayer.HighlighterWidths[1].Width,
      SketchLayer.HighlighterWidths[1].Width
    };

    private PenMode[] penModes =
    {
      PenMode.Pen,
      PenMode.Pen,
      PenMode.Pen,
      PenMode.Pen
    };

    /// <summary>
    /// Each of these reads or writes the slot for the current sketch mode, so changing Mode changes
    /// which stored value is in effect.
    /// </summary>
    public byte PenWidth { get => penWidths[(int)sketchMode]; set => penWidths[(int)sketchMode] = value; }
    public byte HighlighterWidth { get => highlighterWidths[(int)sketchMode]; set => highlighterWidths[(int)sketchMode] = value; }
    private PenMode ActivePenMode { get => penModes[(int)sketchMode]; set => penModes[(int)sketchMode] = value; }

    /// <summary>The current pen mode</summary>
    public PenMode PenMode
    {
      get => ActivePenMode;
      set
      {
        // Because of this early return, setting the same mode again does not reapply width, color
        // or opacity.
        if (ActivePenMode == value)
          return;

        ActivePenMode = value;
        switch (value)
        {
          case PenMode.Highlighter:
            CurrentWidth = HighlighterWidth;
            CurrentColorIndex = HighlighterColorIndex;
            // Highlighter strokes are drawn at roughly half of the full 255 opacity.
            CurrentOpacity = 128;
            break;

          // Every mode other than Highlighter, including Eraser, takes the pen's width, color and
          // full opacity.
          default:
            CurrentWidth = PenWidth;
            CurrentColorIndex = PenColorIndex;
            CurrentOpacity = 255;
            break;
        }
      }
    }
    #region Fields

    private SketchMode sketchMode;
    public SketchMode Mode
    {
      get => sketchMode;
      private set
      {
        if (sketchMode == value)
          return;

        sketchMode = value;
        // SketchPad and PlateDiagram get their own layers. Map, Off and any other value share
        // MapLayer.
        ActiveLayer =
          sketchMode == SketchMode.SketchPad
            ? SketchLayer.PadLayer
            : sketchMode == SketchMode.PlateDiagram
              ? SketchLayer.PlateLayer
              : SketchLayer.MapLayer;

        // sketchMode has already changed at this point, so PenMode reads the new mode's slot. A
        // highlighter slot keeps its current color and opacity and only reloads its width.
        if (PenMode == PenMode.Highlighter)
          CurrentWidth = HighlighterWidth;
        else
        {
          // If the slot held Eraser, this setter applies the pen values. If it already held Pen,
          // the setter returns early, which is why the next three lines apply the pen values
          // explicitly.
          PenMode = PenMode.Pen;
          CurrentWidth = PenWidth;
          CurrentColorIndex = PenColorIndex;
          CurrentOpacity = 255;
        }
      }
    }

    /// <summary>
    /// A value of -1 means no sketch pad zoom level is recorded. StartSketchMode resets it each
    /// time.
    /// </summary>
    private int sketchPadZoomLevel = -1;
    private int sketchPadScale;
    private int lastScale;
    private int lastZoomLevel;

    private static MapProjection sketchProjection;

    public AviationMap.ModeType MapModeBeforeSketchMode;

    /// <summary>
    /// Once any zoom has been recorded, a request below level 3 is replaced with the last accepted
    /// level and scale. In sketch pad mode, returning to the pad's own level snaps the scale back
    /// to its fitted value. For example, if the pad scale is 600000 at level 9, a request for level
    /// 9 at 580000 becomes 600000.
    /// </summary>
    public void OnZoomLevelChanging(ref int nextZoomLevel, ref int scale)
    {
      if (nextZoomLevel < 3 && lastScale != 0)
      {
        nextZoomLevel = lastZoomLevel;
        scale = lastScale;
        return;
      }

      if (Mode == SketchMode.SketchPad)
      {
        if (sketchPadZoomLevel > 0 && nextZoomLevel == sketchPadZoomLevel && scale != sketchPadScale)
          scale = sketchPadScale;
      }

      lastScale = scale;
      lastZoomLevel = nextZoomLevel;
    }

    public Airport.Header? PrevAirportZoom;

    public bool WasPlateFullScreen;

    #endregion

    #region Public Methods

    public void StartSketchMode(SketchMode mode, string sketchName)
    {
      // Open forms are closed first, and the map mode is recorded so EndSketchMode can tell
      // whether a non-georeferenced plate was showing.
      FormBase.CloseOpenForms();
      sketchPadZoomLevel = -1;
      MapModeBeforeSketchMode = AviationMap.Instance.MapModeType;

      // Mode must be set before ActiveLayer is read, because the setter picks the layer.
      Mode = mode;
      // The previous sketch is captured before the load so the Map branch can tell whether a
      // different sketch is being opened.
      var sketch = ActiveLayer.CurrentSketch;
      var sketchToLoad = ActiveLayer.LoadSketch(sketchName, true);

      // A map sketch is written back to its own file right after it loads.
      if (sketchToLoad != null && sketchToLoad.Mode == SketchMode.Map)
        sketchToLoad.Serialize(sketchToLoad.Filepath);

      PrevAirportZoom = null;
      WasPlateFullScreen = MapModeBeforeSketchMode == AviationMap.ModeType.NonGeorefPlates;
      if (mode == SketchMode.SketchPad)
      {
        PrevAirportZoom = AviationMap.Instance.ZoomedAirportInView;

        // The larger of the two size ratios is used so the whole sketch fits. For example, a
        // sketch created at 1200x800 on a 1000x730 view gives ratios 1.2 and about 1.096, so 1.2
        // is used and the new scale is 600000.
        var scaleX = (double)sketchToLoad.CreationScreenSize.Width / ViewSize.Width;
        var scaleY = (double)sketchToLoad.CreationScreenSize.Height / ViewSize.Height;
        var scale = scaleX > scaleY ? scaleX : scaleY;
        int newScale = (int)(BaseMapScale * scale);

        Charts.Controller.SetMapModeToChart(Charts.FileSet.GetSketch());
        AviationMap.Instance.CenterLocation = CenterCoord;
        AviationMap.Instance.TrackingAirplane = false;
        AviationMap.Instance.SetScale(newScale);
        // The zoom level and scale are recorded so OnZoomLevelChanging can snap back to this fit.
        sketchPadZoomLevel = AviationMap.Instance.ZoomLevel;
        sketchPadScale = newScale;
        RecenterSketch();
        // The sketch pad returns here, skipping the GeoArea update and the control rebuild below.
        return;
      }
      else if (mode == SketchMode.Map)
      {
        AviationMap.Instance.TrackingAirplane = false;

        // The map moves only when the loaded sketch has clusters and is not the one already open.
        if (sketchToLoad.CommandClusters.Count > 0 && (sketch == null || sketch.Name != sketchName))
        {
          // This takes the last cluster in the list and adopts its stored center and scale.
          var firstCluster = sketchToLoad.CommandClusters[sketchToLoad.CommandClusters.Count - 1];
          AviationMap.Instance.CenterLocation = firstCluster.CenterLocation;
          AviationMap.Instance.SetScale(firstCluster.MapScale);
        }
      }
      else
        return;

      // The sketch's area is taken from the map bounds after any recentering above.
      sketchToLoad.GeoArea = AviationMap.Instance.CurrentMap.MapInfo.GeoPoly.GeoMbr;

      AppState.MapEventRouter.BuildMapControls(null, false, "StartMapSketchMode");
      AviationMap.Instance.SetMapChanged("StartMapSketchMode");
    }

    /// <summary>
    /// Shifts the map center so the sketch area's top-left corner, at its maximum latitude and
    /// minimum longitude, lands at screen point (5, 5). The offset is the difference between that
    /// corner and the coordinate now shown at (5, 5).
    /// </summary>
    public void RecenterSketch()
    {
      GeoRectangle sketchArea = CurrentSketch.GeoArea;
      // The static cached projection is refreshed before it is used to convert screen points to
      // coordinates.
      AviationMap.Instance.GetUpdatedProjection(ref sketchProjection);
      Coordinate coord1 = sketchProjection.ScreenXYToCoord(5, 5);
      Coordinate offset = new Coordinate(sketchArea.MaxCoordinate.Latitude, sketchArea.MinCoordinate.Longitude) - coord1;
      Coordinate newCenter = AviationMap.Instance.CenterLocation + offset;
      AviationMap.Instance.SetCenterLocation(newCenter, false, "Sketch Save");
    }

    public void EndSketchMode()
    {
      // Any pending restore and redo history are dropped on exit, even when sketch mode is already off.
      clearCommand = null;
      clearedSketch = null;
      redoCommands.Clear();
      if (Mode == SketchMode.Off)
      {
        PrevAirportZoom = null;
        return;
      }

      // Saving and clearing lines must happen before Mode is set to Off, because that switches
      // ActiveLayer to MapLayer.
      SaveCurrentSketch();
      ActiveLayer.ClearCurrentLinesCommands();

      Mode = SketchMode.Off;

      // A sketch shown as the plate overlay's chart is removed.
      var sketchOverlay = Charts.Controller.PlateOverlay;
      if (sketchOverlay != null && sketchOverlay.CurrentChart != null && sketchOverlay.CurrentChart.ChartType == Charts.Type.Sketch)
        sketchOverlay.CurrentChart = null;

      // If a plate remains and sketch mode did not start from a full-screen non-georeferenced
      // plate, full screen is turned off.
      if (sketchOverlay != null && sketchOverlay.CurrentChart != null && !WasPlateFullScreen)
        Charts.FileSet.ShowInFullScreen = false;

      SketchLayer.PlateLayer.IsLineWidthDirty = true;

      if (PrevAirportZoom != null)
      {
        try
        {
          // The mode lock is held only while zooming back to the airport, and the finally block
          // releases it even if the zoom throws.
          AppState.IsModeLocked = true;
          AviationMap.Instance.ZoomToAirportView(PrevAirportZoom.Value);
        }
        finally
        {
          AppState.IsModeLocked = false;
        }
      }

      AppState.MapEventRouter.BuildMapControls(null, false, "ExitMapSketchMode");
      PrevAirportZoom = null;
    }

    public void SaveCurrentSketch()
    {
      // A layer with no save folder is never written to disk.
      if (string.IsNullOrEmpty(ActiveLayer.SaveFolder)) { return; }

      Utilities.Paths.EnsureDirectoryExists(ActiveLayer.SaveFolder);

      string path = ActiveLayer.GetSavePath(CurrentSketch.Name);

      try
      {
        // Only write to file if the sketch has changes since last save
        if (CurrentSketch.WasEdited)
          CurrentSketch.Serialize(path);
      }
      catch (Exception ex)
      {
        // Write failures are logged with the path and then swallowed, so callers carry on.
        Log.Error("Save sketch couldn't write to file.", new object[] { path, ex });
      }
    }
    #endregion

    #region Public Properties

    public Sketch CurrentSketch
    {
      get
      {
        // This returns null when no layer has been chosen yet.
        if (ActiveLayer == null)
          return null;

        return ActiveLayer.CurrentSketch;
      }
    }

    /// <summary>
    /// The layer currently used for drawing and exporting. This layer is used to handle
    /// mouse-down/up/move events, execute undo/redo commands and save drawings.
    /// </summary>
    public SketchLayer ActiveLayer { get; private set; }

    public string ActiveFileExtension { get => ActiveLayer.FileExtension; }
    #endregion

    /// <summary>
    /// The starting width matches the pen width in slot 0.
    /// </summary>
    public byte CurrentWidth = 2;
    public byte CurrentOpacity = 255;

    #region Erasing

    public bool IsErasing => PenMode == PenMode.Eraser;

    /// <summary>
    /// Only one clear is kept at a time. It can be restored only while the sketch it came from is
    /// still the current one.
    /// </summary>
    private SketchCommand_Clear clearCommand;
    private Sketch clearedSketch;

    public bool CanBeRestored => clearCommand != null && clearedSketch == CurrentSketch;
    /// <summary>
    /// Only clusters beyond the template's count can be cleared.
    /// </summary>
    public bool CanBeCleared => CurrentSketch.CommandClusters.Count > CurrentSketch.TemplateClusterCount;
    #endregion

    /// <summary>Cancels the <see cref="ActiveLayer">Active</see> layer's in progress command (if any).</summary>
    public static void CancelCurrentCommand()
    {
      // Does nothing before an instance or layer exists.
      if (Instance != null && Instance.ActiveLayer != null)
        Instance.ActiveLayer.CancelCurrentCommand();
    }

    private void MarkSketchEdited()
    {
      if (CurrentSketch != null)
        CurrentSketch.WasEdited = true;
    }

    #region Undo / Redo

    /// <summary>
    /// Not read or written anywhere in this class.
    /// </summary>
    public Time EarliestTimeToUndo;

    /// <summary>Information needed to undo or redo a .sketch command</summary>
    public class CommandWithContext
    {
      /// <summary>The undo/redo command</summary>
      public ISketchCommand Command;

      /// <summary>The map scale before executing the command</summary>
      public int MapScale;

      /// <summary>The map center location before executing the command</summary>
      public Coordinate CenterLocation;
    }

    /// <summary>Commands that can be redone</summary>
    private List<CommandWithContext> redoCommands = new List<CommandWithContext>();

    /// <summary>If true, can undo</summary>
    public bool CanUndo => CanBeCleared || CanBeRestored;

    /// <summary>
    /// Mouse ups before this time are reported as handled without reaching the layer, which covers
    /// the 120 ms after a map refresh.
    /// </summary>
    private Time ignoreMouseUpUntil;

    /// <summary>Performs the last command to undo</summary>
    public void UndoLastCommand()
    {
      // The sketch is marked edited even when there turns out to be nothing to undo.
      MarkSketchEdited();
      // A pending clear takes priority: the first undo after a clear restores the cleared clusters
      // instead.
      if (RestoreClearedSketch())
        return;

      var command = CurrentSketch.UndoLastCommand();
      if (command != null)
      {
        // Each undone command, with its saved scale and center, is pushed for redo.
        redoCommands.Add(command);

        // Move to the correct center location for this command
        AviationMap.Instance.SetCenterLocation(command.CenterLocation, true, "Sketch Undo");

        // Move to the correct map scale for this command
        AviationMap.Instance.SetScale(command.MapScale);

        RefreshMap("Sketch Undo");
      }
    }

    private void RefreshMap(string reason)
    {
      // For example, a refresh at 1000 ms makes the layer ignore mouse ups until 1120 ms.
      ignoreMouseUpUntil = Time.ApplicationTime + Time.FromMilliseconds(120);
      AviationMap.Instance.ImageManager.EarliestTimeToCombine = Time.ApplicationTime;
      AviationMap.ClearEarliestTimeForNextRender(reason);
      AviationMap.Instance.SetMapChanged(reason);
    }

    /// <summary>If true, can redo</summary>
    public bool CanRedo => redoCommands.Count > 0;

    /// <summary>Performs the lastmost redo'ed command</summary>
    public void RedoNextCommand()
    {
      MarkSketchEdited();
      if (RestoreClearedSketch())
        return;

      if (redoCommands.Count > 0)
      {
        // Redo takes commands from the end of the list, so the most recently undone command is
        // redone first.
        var commandWithContext = redoCommands[redoCommands.Count - 1];
        redoCommands.RemoveAt(redoCommands.Count - 1);

        // The command is added back with the scale and center it was recorded with.
        CurrentSketch.AddCommand(commandWithContext.MapScale, commandWithContext.CenterLocation, commandWithContext.Command);
        commandWithContext.Command.OnRedo();
        IsSketchNotEdited = false;

        // Move to the correct center location for this command
        AviationMap.Instance.SetCenterLocation(commandWithContext.CenterLocation, true, "Sketch Redo");
        // Move to the correct map scale for this command
        AviationMap.Instance.SetScale(commandWithContext.MapScale);

        RefreshMap("Sketch Redo");
      }
    }

    /// <summary>
    /// Returns true whenever a clear was pending, even if the sketch has since changed. In that
    /// case the clear is simply dropped without restoring anything.
    /// </summary>
    private bool RestoreClearedSketch()
    {
      var cleared = clearCommand;
      if (cleared == null)
        return false;

      if (clearedSketch == CurrentSketch)
      {
        // The cleared command list is put back in place of what the sketch now holds.
        CurrentSketch.CommandClusters.Clear();
        CurrentSketch.CommandClusters.AddRange(clearCommand.CommandsCleared);
        RefreshMap("");
      }
      clearCommand = null;

      return true;
    }
    #endregion

    public void ClearSketch()
    {
      MarkSketchEdited();
      // Calling this again while a clear is pending restores the sketch instead, so clear and
      // restore alternate.
      if (RestoreClearedSketch())
        return;

      if (CurrentSketch.CanBeCleared())
      {
        // The clear command is built from the sketch's clusters and template count before
        // OnCleared runs.
        clearCommand = new SketchCommand_Clear(CurrentSketch.CommandClusters, CurrentSketch.TemplateClusterCount);
        clearedSketch = CurrentSketch;

        CurrentSketch.OnCleared();
        ActiveLayer.ClearCurrentLinesCommands();

        RefreshMap("");
      }
    }

    public static bool IgnoreNextMouseDown;

    /// <summary>Handles map's OnMouseDown event.</summary>
    public bool HandleMouseDown(string reason, iMouseEventArgs e)
    {
      // A left click that arrives within 50 ms of the last mouse up is logged, and the flag is
      // passed on to the layer.
      long milliseconds = 0;
      bool mouseDown = false;
      if (e.IsLeftButton)
      {
        Time.UpdateApplicationTime();
        milliseconds = Time.ApplicationTime.Milliseconds - lastMouseUpTime.Milliseconds;
        if (milliseconds < 50)
        {
          mouseDown = true;
          Log.WarnLimited("", new object[] { milliseconds });
        }
      }

      // The flag lets exactly one press through as handled without reaching the layer, and
      // isMouseDown stays unset for it.
      if (IgnoreNextMouseDown)
      {
        IgnoreNextMouseDown = false;
        return true;
      }

      isMouseDown = true;

      return ActiveLayer.HandleMouseDown(this, reason, e, mouseDown);
    }

    /// <summary>Handles map's OnMouseUp event.</summary>
    public bool HandleMouseUp(string reason, iMouseEventArgs e)
    {
      isMouseDown = false;
      // Inside the ignore window, the layer is not called at all and true is returned.
      bool b = Time.ApplicationTime < ignoreMouseUpUntil || ActiveLayer.HandleMouseUp(this, reason, e);
      ignoreMouseUpUntil = Time.Zero;
      // Only one delayed save is queued at a time. It runs 200 ms after the mouse up.
      if (!isSavePending)
      {
        isSavePending = true;

        Action action = new Action(SaveAfterMouseUp);
        Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), action);
      }
      Time.UpdateApplicationTime();
      lastMouseUpTime = Time.ApplicationTime;

      return b;
    }

    private bool isMouseDown;

    private Time lastMouseUpTime;

    private bool isSavePending;

    private void SaveAfterMouseUp()
    {
      // If a new press has started, the save is skipped. The pending flag is still cleared, so the
      // next mouse up queues another save.
      if (!isMouseDown)
      {
        SaveCurrentSketch();
      }
      isSavePending = false;
    }

    /// <summary>Handles map's OnMouseMove event.</summary>
    public bool HandleMouseMove(iMouseEventArgs e)
    {
      // Moves that follow a right-button press are never passed to the layer.
      if (!AviationMap.Instance.IsLastMouseDownRight)
      {
        bool result = ActiveLayer.HandleMouseMove(this, e);
        if (result)
        {
          // A handled move starts new drawing, which drops the pending restore and the redo
          // history.
          clearCommand = null;
          redoCommands.Clear();
          return true;
        }
      }

      return false;
    }
  }
}
