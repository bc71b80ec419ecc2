/*
 * Builds a dialog that lists saved sketch files as rendered thumbnails and lets the user create,
 * open, rename, delete or touch them. Construction lays out the bottom buttons and a scrolling
 * content panel. GenerateButtonBar then rebuilds that panel from disk after every change: creation
 * tiles when not in NightMode, then ListSketches, which enumerates files newest first and adds a
 * thumbnail, name label and date label for each sketch. The NightMode flag switches clicks from
 * opening sketches to a delete corner, a rename label and a context menu. Renames and deletes keep
 * the static current-sketch name, saved settings, router history and the map layer's current
 * sketch in step with the file on disk. Thumbnails are drawn through one shared static preview map
 * and sketch layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo;
using lorriRo.Data;
using lorriRo.Sketching;
using static lorriRo.Utilities;

/// <summary>
/// The static fields hold state that outlives a single dialog: the sketch last opened and the
/// shared preview renderer.
/// </summary>
class SketchManagerForm : FormBase
{
    /// <summary>
    /// Set only by OpenSketchManager, which closes any form this still points to before replacing
    /// it.
    /// </summary>
    public static SketchManagerForm Instance;
    private static AlphaBitmap s_headerIcon;
    /// <summary>
    /// Name and mode of the sketch last opened through CloseAndOpenSketch; Rename updates the name
    /// only when the mode also matches, and Delete clears it.
    /// </summary>
    public static string CurrentSketchName;
    public static SketchMode CurrentSketchMode;
    private PushButton m_closeBtn;
    private PushButton m_toggleMode;
    /// <summary>
    /// When true, thumbnails get a red corner marker that deletes on click, name-label clicks
    /// rename, other thumbnail clicks open the context menu, and creation tiles are hidden.
    /// </summary>
    public bool NightMode;
    private static string s_iconFolder;
    /// <summary>
    /// Used for the row-wrap test in ListSketches and for the preview map size; the thumbnail
    /// layout itself uses the literal 120.
    /// </summary>
    private const int ThumbnailSize = 120;
    private static string[] s_templateNames;
    /// <summary>
    /// New and renamed names longer than this are cut to their first 24 characters rather than
    /// rejected.
    /// </summary>
    private const int MaxNameLength = 24;
    private static int s_previewSize;
    private static SketchLayer s_previewLayer;
    private static Map s_previewMap;
    /// <summary>
    /// Fixed scale that each preview render starts from before it is divided by the fit-to-bounds
    /// zoom.
    /// </summary>
    private const int PreviewScale = 4000000;


    #region Construction


    /// <summary>
    /// Resolves the icon folder, header icon and template names from the string table once per
    /// process.
    /// </summary>
    static SketchManagerForm()
    {
        CurrentSketchName = null;
        CurrentSketchMode = default(SketchMode);
        s_iconFolder = Constants.ImagesDir + StringTable.Lookup(229809);
        s_templateNames = new string[] { StringTable.Lookup(229792), StringTable.Lookup(229798), StringTable.Lookup(229804) };
        s_previewSize = ThumbnailSize;
        s_headerIcon = new AlphaBitmap(Constants.ImagesDir + StringTable.Lookup(229777));
        s_headerIcon.UsesNightModeBitmap = true;
    }


    /// <summary>
    /// Popups are dismissed first so none stays over the new dialog.
    /// </summary>
    public static void OpenSketchManager()
    {
        FormBase.DismissPopups();

        if (Instance != null)
            Instance.Close();

        Instance = new SketchManagerForm();
        Instance.Show();
    }


    /// <summary>
    /// ClearScaleLock runs in finally so the font scale lock is released even when building the
    /// controls throws.
    /// </summary>
    SketchManagerForm()
        : base(null, true)
    {
        try
        {
            InitializeControls();
        }
        finally
        {
            FontScaling.ClearScaleLock();
        }
    }


    protected void InitializeControls()
    {
        SketchModeManager msm = SketchModeManager.Instance;

        BeginLayout();

        this.TitleText = StringTable.Lookup(229858);

        int btnHeight = PushButton.DefaultSize;
        int xmargin = 3;

        // On screens shorter than 500 pixels the bottom buttons lose 8 pixels of height and the
        // margin drops from 3 to 2, leaving more room for the content panel.
        if (Constants.Height < 500)
        {
            btnHeight = btnHeight - 8;
            xmargin = 2;
        }

        // The panel fills the space between the title bar and the button row: with Height 600,
        // TitleHeight 40, button height 50 and margin 3 it starts at y 42 and is 600 - 40 - 1 - 6
        // - 50 = 503 high.
        this.ContentPanel = new ContentPanel2(this, 0, TitleHeight + 2, this.Width, this.Height - TitleHeight - 1 - 2 * xmargin - btnHeight);
        this.ContentPanel.InertiaEnabled = true;
        this.ContentPanel.BackgroundColor = iColors.Map.Land;

        // Control buttons at the bottom of the dialog.
        this.m_closeBtn = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(59037), new Rectangle(4, this.Height + 1 - xmargin - btnHeight, 120, btnHeight)));
        this.m_closeBtn.Click += this.EventHandler_Close_Click;
        this.m_closeBtn.Highlighted = true;

        // Placed 10 pixels right of the close button; every GenerateButtonBar call resets its
        // caption and highlight.
        this.m_toggleMode = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(229878), new Rectangle(this.m_closeBtn.BoundsRight + 10, this.Height + 1 - xmargin - btnHeight, 230, btnHeight)));
        this.m_toggleMode.Click += this.EventHandler_Mode_Click;

        PushButton addNewButton = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(229872), new Rectangle(this.Width - 105, this.Height + 1 - xmargin - btnHeight, 100, btnHeight)));
        addNewButton.Click += this.EventHandler_AddNewButton_Click;

        // GenerateButtonBar reads m_toggleMode and m_closeBtn, so it must run after both buttons
        // exist.
        GenerateButtonBar();

        base.EndLayout();
    }


    #endregion



    /// <summary>
    /// Only shows an informational message box; sketches are created through the tiles in the
    /// content panel.
    /// </summary>
    private void EventHandler_AddNewButton_Click(ControlBase ui, System.Drawing.Point sender)
    {
        iMessageBox.ShowModal(this,
            StringTable.Lookup(229830),
            StringTable.Lookup(230082),
            iMessageBox.Buttons.OK);
    }



    /// <summary>
    /// Flips the mode and rebuilds the panel, so the thumbnails redraw with or without the delete
    /// marker.
    /// </summary>
    private void EventHandler_Mode_Click(ControlBase ui, System.Drawing.Point sender)
    {
        this.NightMode = !this.NightMode;

        RefreshButtonBar();
    }



    private void EventHandler_Close_Click(ControlBase ui, System.Drawing.Point sender)
    {
        this.Close();
    }



    #region Button bar


    /// <summary>
    /// Rebuilds the whole content panel from scratch; renames, deletes, touches and mode switches
    /// all reach it through RefreshButtonBar rather than patching individual controls.
    /// </summary>
    private void GenerateButtonBar()
    {
        int yLayout = 0;
        int xLayout = 0;

        this.m_toggleMode.Highlighted = this.NightMode;
        this.m_toggleMode.Caption = (this.NightMode ? StringTable.Lookup(230107) : StringTable.Lookup(229878));
        this.TitleText = (this.NightMode ? StringTable.Lookup(232705) : StringTable.Lookup(232745));
        // Exactly one of the two bottom buttons is highlighted.
        this.m_closeBtn.Highlighted = !this.m_toggleMode.Highlighted;

        // Old thumbnails and labels are discarded before new ones are added, so repeated calls do
        // not stack controls.
        this.ContentPanel.ClearControls();

        yLayout = 5;

        if (!this.NightMode)
        {
            // Shortcuts to create new sketches.
            OutlinedLayer cluster = this.ContentPanel.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(5, yLayout, this.ContentPanel.Width - 10, 120), ColorPalette.GreenLightestPale));
            cluster.OutlinePen = MapStyleCatalog.BlackPen2;
            cluster.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(232730), new Rectangle(5, 5, 400, 40), 0, FontScaling.Font18Bold, null, (iColor)iColors.Black));

            // Tiles start 6 pixels in and 46 down, below the cluster's heading label, which is
            // placed at y 5 and is 40 high.
            xLayout = 6;
            yLayout = 46;

            AddTileButton(cluster, StringTable.Lookup(102705), StringTable.Lookup(232827), 140, ref yLayout, ref xLayout);
            AddTileButton(cluster, StringTable.Lookup(229792), StringTable.Lookup(232773), 140, ref yLayout, ref xLayout);
            AddTileButton(cluster, StringTable.Lookup(229804), StringTable.Lookup(232815), 140, ref yLayout, ref xLayout);
            // The last tile's position after any row wrap sets the cluster height.
            PushButton lastTile = AddTileButton(cluster, StringTable.Lookup(229798), StringTable.Lookup(229798), 140, ref yLayout, ref xLayout);

            // Example: in a 470-wide cluster, 140-wide tiles sit at x 6, 152 and 298. The fourth
            // would end at 584, past 466, so it wraps to x 6, y 117. The cluster becomes 117 + 65
            // + 6 = 188 high, and the list starts 10 pixels below it.
            cluster.Height = lastTile.BoundsBottom + 6;
            yLayout = cluster.BoundsBottom + 10;
        }

        // In NightMode the list starts at y 5, since no creation tiles are drawn.
        this.ListSketches(10, yLayout);
    }



    /// <summary>
    /// Places one 65-high tile at the current cursor and advances the cursor by reference; the icon
    /// name goes into UserData, which the pad handler later reads as the template name.
    /// </summary>
    private PushButton AddTileButton(OutlinedLayer cluster, string iconName, string labelText, int creationButtonWidth, ref int YCurrent, ref int XCurrent)
    {
        AlphaBitmap iconBitmap = new AlphaBitmap(s_iconFolder + iconName + StringTable.Lookup(45478),
            s_iconFolder + StringTable.Lookup(1402));
        int buttonHeight = 65;

        // Vertical offset that centres the icon in the button; a 45-high icon gives (65 - 45) / 2
        // = 10.
        int yBtnCenter = (buttonHeight - (iconBitmap != null ? iconBitmap.Height : buttonHeight)) / 2;

        PushButton addIconButton = cluster.AddControl<PushButton>(new PushButton(labelText, new Rectangle(XCurrent, YCurrent, creationButtonWidth, buttonHeight)));
        addIconButton.Image = iconBitmap;
        addIconButton.ImageOffset = new System.Drawing.Point(2, yBtnCenter);
        addIconButton.ShowText = true;
        addIconButton.TextIndent = 66;
        addIconButton.WordWrap = false;
        addIconButton.UserData = iconName;
        // Labels containing that table string get a small text size; all others use 3.0.
        addIconButton.TextSize = (labelText.Contains(StringTable.Lookup(35801)) ? 0.77f : 3.0f);


        // Only the tile whose icon name matches this entry creates a map sketch; every other tile
        // creates a pad from its template.
        if (iconName == StringTable.Lookup(102705))
        {
            addIconButton.Click += this.EventHandler_CreateNew_Map_Click;
        }
        else
        {
            addIconButton.Click += this.EventHandler_CreateNew_Pad_Click;
        }


        // The button is first placed at the cursor. If its right edge comes within 4 pixels of the
        // cluster's width, it moves to the start of a new row 6 pixels below its own bottom.
        if (addIconButton.BoundsRight >= cluster.BoundsWidth - 4)
        {
            XCurrent = 6;
            YCurrent = addIconButton.BoundsBottom + 6;
            addIconButton.BoundsTop = YCurrent;
            addIconButton.BoundsLeft = XCurrent;
        }

        // Advances past the button plus a 6-pixel gap, whether or not the row wrapped.
        XCurrent += addIconButton.BoundsWidth + 6;

        return addIconButton;
    }



    /// <summary>
    /// Lays sketches out left to right in 130-pixel columns and 180-pixel rows. Each cell has a
    /// 120-square thumbnail, the name label beneath it and a date label over the thumbnail's lower
    /// edge.
    /// </summary>
    private void ListSketches(int XCurrent, int YCurrent)
    {
        List<Sketch> list = new List<Sketch>();

        SketchMode[] sketchModes = new SketchMode[] { SketchMode.Map, SketchMode.SketchPad };

        this.EnumerateSketches(list, sketchModes);

        // The mode button stays enabled in NightMode so the user can always switch back, but it is
        // disabled outside NightMode while no sketches exist.
        this.m_toggleMode.Enabled = this.NightMode || list.Count > 0;

        foreach (Sketch i in list)
        {
            // As many items in a row as fit within the layout area width.
            if (XCurrent + ThumbnailSize >= this.ContentPanel.Width)
            {
                // Rows advance by 180: 120 for the thumbnail, a 2-pixel gap, 46 for the name label
                // and the remainder as spacing.
                XCurrent = 10; YCurrent += 180;
            }

            // The thumbnail paints itself through RenderThumbnail, which reads the sketch back out
            // of UserData.
            ShadedPaintLayer thumbnail = this.ContentPanel.AddControl<ShadedPaintLayer>(new ShadedPaintLayer(new Rectangle(XCurrent, YCurrent, 120, 120), null, new Action<ControlBase, Graphics, Bitmap, System.Drawing.Point>(RenderThumbnail)));
            thumbnail.IsActive = true;
            thumbnail.Click += HndlGrp_Click;
            thumbnail.RightClick += HndlGrp_RightClick;
            thumbnail.UserData = i;

            string name = i.Name;
            LabelLayer tLayer = this.ContentPanel.AddControl<LabelLayer>(new LabelLayer(name, new Rectangle(XCurrent, YCurrent + 120 + 2, 120, 46), 0, FontScaling.SmallLabelFont, null, null));
            // The label carries the same sketch so its click handlers can act on it.
            tLayer.UserData = i;
            tLayer.IsActive = true;
            tLayer.Click += HandlBt_Click;
            tLayer.WordWrap = true;
            tLayer.Ellipsis = false;
            tLayer.TextSize = 0.9f;

            // If reading the file time fails, the error is logged and only the date label is
            // skipped; the sketch still appears.
            try
            {
                FileInfo fi = new FileInfo(i.Filepath);
                DateTime lastmod = fi.LastWriteTime;

                DateTime now = Time.Now;

                string labelText;

                // Within the current year the label shows a month format plus the day; otherwise
                // it shows month, day and the year modulo 100, so only two digits of the year
                // appear.
                if (now.Year == lastmod.Year)
                {
                    labelText = StringTable.Lookup(44544) + lastmod.ToString(StringTable.Lookup(172291)) + StringTable.Lookup(47022)
                        + lastmod.Day.ToString(StringTable.Lookup(55957)) + StringTable.Lookup(36853);
                }
                else
                {
                    labelText = StringTable.Lookup(44544) + lastmod.Month.ToString(StringTable.Lookup(55957)) + StringTable.Lookup(61571)
                        + lastmod.Day.ToString(StringTable.Lookup(55957)) + StringTable.Lookup(61571)
                        + (lastmod.Year % 100).ToString(StringTable.Lookup(55957)) + StringTable.Lookup(36853);
                }

                ThemeBrush dateBrush = AppState.IsNightMode ? ColorPalette.Gray : ColorPalette.GrayLighter;
                LabelLayer dateLabel = this.ContentPanel.AddControl<LabelLayer>(new LabelLayer(labelText, new Rectangle(XCurrent, YCurrent + 120 - 25, 120, 24), 0, FontScaling.Font12Regular, dateBrush, null));
                dateLabel.WordWrap = true;
            }
            catch (Exception m)
            {
                Log.ErrorLimited(StringTable.Lookup(232785), i.Filepath, m);
            }

            // Map sketches get an extra large underlined caption over the thumbnail that sets them
            // apart from pad sketches.
            if (i.Mode == SketchMode.Map)
            {
                LabelLayer mapLabel = this.ContentPanel.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(232884), new Rectangle(XCurrent + 10, YCurrent + 25, 100, 70), 0, FontScaling.Font32Underline, null, (iColor)iColors.Gray_Dark));
                mapLabel.TextColor = (iColor)iColors.Black;
                mapLabel.WordWrap = true;
            }

            XCurrent += 120 + 10;
        }
    }



    // Handler for the Sketch group activation.
    private void HndlGrp_Click(ControlBase ui, System.Drawing.Point sender)
    {
        // The click point is compared against the control's bounds, so it is in the same
        // coordinates as BoundsTop and BoundsRight.
        Sketch sketch = ui.UserData as Sketch;

        // In NightMode, a click within 40 pixels of the top-right corner deletes; this area covers
        // the 24-pixel red marker drawn by RenderSketchPreview with some slack.
        if (this.NightMode && sender.Y < ui.BoundsTop + 40 && sender.X > ui.BoundsRight - 40)
        {
            Delete(Coordinate.Null, sender, sketch);
            return;
        }

        // Any other click in NightMode opens the context menu instead of the sketch.
        if (this.NightMode)
        {
            HandlBtRightClick(sketch);
            return;
        }

        EventHandler_SketchOpen_Click(sketch);
    }



    /// <summary>
    /// Right-click shows the context menu in either mode.
    /// </summary>
    private void HndlGrp_RightClick(ControlBase ui, Int32 component)
    {
        Sketch aSketch = ui.UserData as Sketch;

        HandlBtRightClick(aSketch);
    }



    /// <summary>
    /// Builds a popup at the mouse position with open, rename, delete and touch items, each bound
    /// to this sketch so the callbacks receive it as their third argument.
    /// </summary>
    private void HandlBtRightClick(Sketch sketch)
    {
        string name = sketch.Name;

        lorriRo.Application.PopupMenu popupMenu = new lorriRo.Application.PopupMenu(StringTable.Lookup(232895) + name, Coordinate.Null, Platform.Instance.MousePosition, this);
        popupMenu.AddItem<Sketch>(StringTable.Lookup(158932), null, sketch, OpenFromMenu);
        popupMenu.AddItem<Sketch>(StringTable.Lookup(232847), null, sketch, Rename);
        popupMenu.AddItem<Sketch>(StringTable.Lookup(178875), null, sketch, Delete);
        popupMenu.AddItem<Sketch>(StringTable.Lookup(232857), null, sketch, MarkTouched);

        popupMenu.Show();
    }


    /// <summary>
    /// Plain concatenation of folder, name and the mode's extension; no separator is inserted.
    /// </summary>
    private string GetPathForSketch(string name, SketchMode mode)
    {
        string extension = SketchLayer.GetSketchModeFileExtension(mode);

        return SketchModeManager.DataFolder + name + extension;
    }



    /// <summary>
    /// Opens the sketch under its own name and mode, which also closes this dialog.
    /// </summary>
    private void EventHandler_SketchOpen_Click(Sketch sketch)
    {
        CloseAndOpenSketch(sketch.Name, previewMode: false, sketchMode: sketch.Mode);
    }



    private void OpenFromMenu(Coordinate coordinate, System.Drawing.Point point, Sketch sketch)
    {
        EventHandler_SketchOpen_Click(sketch);
    }



    /// <summary>
    /// Renames the file on disk first, and updates in-memory references only if the move succeeds;
    /// an exception from the move or the updates shows a message with its text.
    /// </summary>
    private void Rename(Coordinate coordinate, System.Drawing.Point point, Sketch sketch)
    {
        string newName = AppServices.AppSettings.PromptForText(this, StringTable.Lookup(232933), StringTable.Lookup(1722), sketch.Name);
        // Truncation happens before the unchanged-name check, so a long name whose first 24
        // characters equal the current name is ignored.
        if (newName != null && newName.Length > MaxNameLength)
        {
            newName = newName.Substring(0, MaxNameLength);
        }
        if (string.IsNullOrEmpty(newName) || newName == sketch.Name)
        {
            return;
        }

        string newPath = GetPathForSketch(newName, sketch.Mode);
        try
        {
            File.Move(GetPathForSketch(sketch.Name, sketch.Mode), newPath);
            // The refresh reloads the list from disk, so it already sees the new file name.
            RefreshButtonBar();
            // The history entry is found with IndexOf on this sketch object and renamed in place.
            Int32 indexOfSketch = AppState.MapEventRouter.historyItems.IndexOf(sketch);

            if (indexOfSketch >= 0)
            {
                (AppState.MapEventRouter.historyItems[indexOfSketch] as Sketch).Name = newName;
                AppState.MapEventRouter.TrimHistory();
            }


            // The static current name changes only when both name and mode match, since a map
            // sketch and a pad sketch can share a name under different extensions.
            if (CurrentSketchName == sketch.Name)
            {
                if (sketch.Mode == CurrentSketchMode)
                {
                    CurrentSketchName = newName;
                }
            }

            // For map sketches the persisted map sketch name is also updated and saved, so the
            // settings point at the renamed file.
            if (sketch.Mode == SketchMode.Map)
            {
                if (AppState.AppSettings.MapSketchName == sketch.Name)
                {
                    AppState.AppSettings.MapSketchName = newName; AppState.AppSettings.Save();
                }
            }

            if (SketchLayer.MapLayer.CurrentSketch != null)
            {
                if (SketchLayer.MapLayer.CurrentSketch.Name == sketch.Name)
                {
                    SketchLayer.MapLayer.CurrentSketch.Name = newName;
                }
            }

            sketch.Name = newName;
        }

        catch (Exception ex)
        {
            iMessageBox.ShowModal(this, StringTable.Lookup(232947) + sketch.Name + StringTable.Lookup(232916) + newName + StringTable.Lookup(232925) + ex.Message, StringTable.Lookup(232489), iMessageBox.Buttons.OK);
        }
    }



    /// <summary>
    /// HighlightButtonIndex is set before the dialog is shown so that the dialog highlights that
    /// button; nothing changes unless the answer is Yes.
    /// </summary>
    private void Delete(Coordinate coordinate, System.Drawing.Point point, Sketch sketch)
    {
        string sketchName = sketch.Name;

        iMessageBox.HighlightButtonIndex = 2;

        if (iMessageBox.ShowModal(this, StringTable.Lookup(232448) + sketchName, StringTable.Lookup(232552), iMessageBox.Buttons.YesNo, StringTable.Lookup(178875), StringTable.Lookup(184826)) == iDialogResult.Yes)
        {
            // References are cleared before the file is deleted: the history entry, the static
            // current name and the map layer's current sketch.
            AppState.MapEventRouter.historyItems.Remove(sketch);
            AppState.MapEventRouter.TrimHistory();

            if (CurrentSketchName == sketchName)
            {
                CurrentSketchName = null;
            }


            if ((SketchLayer.MapLayer.CurrentSketch != null) && (SketchLayer.MapLayer.CurrentSketch.Name == sketch.Name))
            {
                SketchLayer.MapLayer.CurrentSketch = null;
            }

            // Deletes the file and rebuilds the list, so the sketch drops out of the grid once its
            // file is gone.
            Paths.TryDeleteFile(GetPathForSketch(sketchName, sketch.Mode));
            this.RefreshButtonBar();
        }
    }



    /// <summary>
    /// Sets the file's write time to now. Because EnumerateSketches sorts newest first, the sketch
    /// moves to the front of the grid after the refresh. A missing file is ignored.
    /// </summary>
    private void MarkTouched(Coordinate coordinate, System.Drawing.Point point, Sketch sketch)
    {
        FileInfo file = new FileInfo(GetPathForSketch(sketch.Name, sketch.Mode));

        if (file != null && file.Exists)
        {
            file.LastWriteTime = Time.Now;
            RefreshButtonBar();
        }
    }



    /// <summary>
    /// Rebuilds the controls, then invalidates the panel and requests a redraw so the new
    /// thumbnails paint.
    /// </summary>
    private void RefreshButtonBar()
    {
        GenerateButtonBar();

        this.ContentPanel.Invalidate();
        this.ContentPanel.RequestRedraw(StringTable.Lookup(232567));
    }


    #endregion



    #region Event of clicking into a sketch group


    /// <summary>
    /// In NightMode, clicking a name label renames the sketch. Otherwise the click is forwarded to
    /// the thumbnail handler with the label as the control, which works because the label carries
    /// the same sketch in UserData.
    /// </summary>
    private void HandlBt_Click(ControlBase ui, System.Drawing.Point sender)
    {
        if (this.NightMode)
        {
            Sketch sketch = ui.UserData as Sketch;

            Rename(Coordinate.Null, sender, sketch);
            return;
        }

        HndlGrp_Click(ui, sender);
    }

    #endregion



    #region Services


    /// <summary>
    /// Drops the last four characters of the file name, so the result is the bare name only when
    /// the extension, including its dot, is four characters long.
    /// </summary>
    private string GetSketchNameFromPath(string path)
    {
        string fileName = Paths.GetFileNameFromPath(path);

        return fileName.Remove(fileName.Length - 4, 4);
    }


    /// <summary>
    /// Collects the files for each requested mode from the data folder and sorts them all together
    /// by write time, newest first. Each file is then loaded through the layer chosen by its
    /// extension, and sketches that load as null are skipped.
    /// </summary>
    private void EnumerateSketches(List<Sketch> sketches, params SketchMode[] modes)
    {
        List<FileInfo> files = new List<FileInfo>();

        foreach (SketchMode mode in modes)
        {
            string extension = SketchLayer.GetSketchModeFileExtension(mode);

            // Ensure this directory exists.
            Paths.EnsureDirectoryExists(SketchModeManager.DataFolder);

            // The search pattern is a table string followed by the mode's extension.
            string[] paths = Directory.GetFiles(SketchModeManager.DataFolder, StringTable.Lookup(38036) + extension);

            for (Int32 i = 0; i < paths.Length; i++)
            {
                files.Add(new FileInfo(paths[i]));
            }
        }


        files.Sort(new Comparison<FileInfo>(this.CompareFileInfos));

        foreach (FileInfo fi in files)
        {
            // The mode is recovered from the extension, so a file is listed under whichever mode
            // its extension maps to.
            SketchLayer layer = SketchLayer.GetLayerForMode(SketchLayer.GetSketchModeFromFileExtension(fi.Extension));

            string sketchName = GetSketchNameFromPath(fi.FullName);

            Sketch sketch = layer.LoadSketch(sketchName, false);

            if (sketch != null)
            {
                sketches.Add(sketch);
            }
        }
    }


    /// <summary>
    /// The arguments are swapped relative to an ascending compare; equal times compare as 0, and
    /// List.Sort does not keep their order stable.
    /// </summary>
    private Int32 CompareFileInfos(FileInfo fi1, FileInfo fi2)
    {
        // Sort descending by write time.
        return fi2.LastWriteTime.CompareTo(fi1.LastWriteTime);
    }



    /// <summary>
    /// GetDefaultName returns a default name and whether to use it as is. The prompt appears only
    /// when it should not, and a cancelled or empty answer aborts.
    /// </summary>
    private void EventHandler_CreateNew_Map_Click(ControlBase ui, System.Drawing.Point sender)
    {
        string name;
        bool useDefault;

        string defaultName = SketchLayer.MapLayer.GetDefaultName(StringTable.Lookup(102705), out name, out useDefault);
        string newName = defaultName;

        if (!useDefault)
        {
            newName = AppServices.AppSettings.PromptForText(null, StringTable.Lookup(172321), StringTable.Lookup(172343), defaultName);
        }

        if (string.IsNullOrEmpty(newName))
        {
            return;
        }

        if (newName.Length > MaxNameLength)
        {
            newName = newName.Substring(0, MaxNameLength);
        }

        // No map file is written here; the name goes straight to sketch mode.
        CloseAndOpenSketch(newName, false, SketchMode.Map);
    }



    /// <summary>
    /// The template name comes from the tile's UserData, which AddTileButton set to its icon name.
    /// </summary>
    private void EventHandler_CreateNew_Pad_Click(ControlBase ui, System.Drawing.Point sender)
    {
        string templateName = ui.UserData as string;

        SketchLayer layer = SketchLayer.PadLayer;

        string localPath;
        bool useDefault;

        string defaultName = layer.GetDefaultName(templateName, out localPath, out useDefault);
        string newName = defaultName;

        if (!useDefault)
        {
            newName = AppServices.AppSettings.PromptForText(null, StringTable.Lookup(232521), StringTable.Lookup(172343), defaultName);
        }

        if (string.IsNullOrEmpty(newName))
        {
            return;
        }

        if (newName.Length > MaxNameLength)
        {
            newName = newName.Substring(0, MaxNameLength);
        }

        // The path is recomputed for the final name, replacing the one GetDefaultName returned for
        // the default name.
        localPath = layer.GetPathForName(newName);

        // A template file is written only when no file with this name exists, so choosing an
        // existing name opens that sketch unchanged.
        if (!Paths.FileExists(localPath))
        {
            CopySketchCommands(templateName, newName, localPath);
        }

        CloseAndOpenSketch(newName, true, SketchMode.SketchPad);
    }



    /// <summary>
    /// Builds a fresh pad sketch configured for this device, adds template commands for two of the
    /// template names and serializes it to the new path; any other template name gives a sketch
    /// with no template commands.
    /// </summary>
    private void CopySketchCommands(string templateSketchName,
                                    string newSketchName,
                                    string newSketchPath)
    {
        Sketch template = new Sketch(newSketchName, SketchMode.SketchPad);
        template.ConfigureForThisDevice();

        if (templateSketchName == StringTable.Lookup(229798))
        {
            System.Drawing.Size viewSize = SketchModeManager.ViewSize;
            // Image placement scales with the view height against a base of 930: a 465-high view
            // gives scale 0.5 and rows 90 apart, starting at y 20.
            float scale = viewSize.Height / 930f;
            int lineHeight = (int)Math.Round(180f * scale);

            AddTemplateImages(template, 20, scale, lineHeight, 20,
                              StringTable.Lookup(232543), StringTable.Lookup(46216), StringTable.Lookup(46306),
                              StringTable.Lookup(6031), StringTable.Lookup(232609));
        }
        else if (templateSketchName == StringTable.Lookup(229804))
        {
            Coordinate1 left = template.GeoArea.MinCoordinate.Longitude;
            Coordinate1 right = template.GeoArea.MaxCoordinate.Longitude;
            Coordinate1 bottom = template.GeoArea.MinCoordinate.Latitude;
            Coordinate1 top = template.GeoArea.MaxCoordinate.Latitude;

            // A grid of lines is laid over the sketch's geographic area at tenths of its width and
            // height. With a width of 1000 base units the spacing is 100, and vertical lines fall
            // from left + 100 to left + 900, nine in all.
            int spacing = (right.BaseUnits - left.BaseUnits) / 10;

            Coordinate1 lon = template.GeoArea.MinCoordinate.Longitude;
            Coordinate1 lonEnd = template.GeoArea.MaxCoordinate.Longitude;
            // Starting one step in keeps a line off the left edge; the strict loop comparison
            // keeps one off the right edge when the width divides evenly by ten.
            lon.BaseUnits += spacing;

            // All grid lines go into one cluster tied to the base map scale and the centre
            // coordinate.
            SketchCommandCluster cluster = new SketchCommandCluster(SketchModeManager.BaseMapScale, SketchModeManager.CenterCoord);

            while (lon.BaseUnits < lonEnd.BaseUnits)
            {
                SketchCommand_Lines lines = new SketchCommand_Lines();
                lines.PenWidth = 0;
                lines.PenColorIndex = 8;
                lines.AddPathPoint(new Coordinate(bottom, lon));
                lines.AddPathPoint(new Coordinate(top, lon));
                lines.OnCommandCompleted();
                cluster.Commands.Add(lines);

                lon.BaseUnits += spacing;
            }

            // The same stepping is repeated for the horizontal lines, using a tenth of the height.
            spacing = (top.BaseUnits - bottom.BaseUnits) / 10;

            Coordinate1 lat = template.GeoArea.MinCoordinate.Latitude;
            Coordinate1 latEnd = template.GeoArea.MaxCoordinate.Latitude;
            lat.BaseUnits += spacing;

            while (lat.BaseUnits < latEnd.BaseUnits)
            {
                SketchCommand_Lines lines = new SketchCommand_Lines();
                lines.PenWidth = 0;
                lines.PenColorIndex = 8;
                lines.AddPathPoint(new Coordinate(lat, left));
                lines.AddPathPoint(new Coordinate(lat, right));
                lines.OnCommandCompleted();
                cluster.Commands.Add(lines);

                lat.BaseUnits += spacing;
            }

            template.CommandClusters.Add(cluster);
        }

        // HasTemplate reflects whether any command cluster exists after the template commands were
        // added.
        template.HasTemplate = template.CommandClusters.Count > 0;
        template.Serialize(newSketchPath);
    }



    /// <summary>
    /// Stacks the images vertically at a fixed x, advancing y by lineHeight for each image.
    /// </summary>
    private void AddTemplateImages(Sketch sketch, int x, float scale, int lineHeight, int y, params string[] imageNames)
    {
        foreach (string imageName in imageNames)
        {
            AddTemplateImage(sketch, imageName, x, y, scale);
            y += lineHeight;
        }
    }


    private void AddTemplateImage(Sketch sketch, string imageName, int x, int y, float scale)
    {
        SketchCommand_Image command = new SketchCommand_Image(imageName, new System.Drawing.Point(x, y), scale);
        sketch.AddCommand(command);
    }



    /// <summary>
    /// For map sketches, the show-sketches setting and the sketch name are saved before the dialog
    /// closes. The static name and mode are set after Close, and then sketch mode starts.
    /// </summary>
    private void CloseAndOpenSketch(string sketchName, bool previewMode, SketchMode sketchMode)
    {
        if (sketchMode == SketchMode.Map)
        {
            AppState.AppSettings.ShowSketchesOnMap = true;
            AppState.AppSettings.MapSketchName = sketchName;
            AppState.AppSettings.Save();
        }

        Close();

        CurrentSketchName = sketchName;
        CurrentSketchMode = sketchMode;
        SketchModeManager.Instance.StartSketchMode(sketchMode, sketchName);
    }



    /// <summary>
    /// Lazily creates one 120-square preview map shared by all dialogs; RenderSketchPreview resets
    /// its centre and scale on every call, so the values set here are only the starting state.
    /// </summary>
    private static Map PreviewMap
    {
        get
        {
            if (s_previewMap == null)
            {
                s_previewMap = new Map(s_previewSize, s_previewSize, null, false);
                s_previewMap.MapInfo.CenterLocation = SketchModeManager.CenterCoord;
                s_previewMap.MapInfo.Scale = SketchModeManager.BaseMapScale;
                s_previewMap.Projection.PreCompute(17, SketchModeManager.CenterCoord, PreviewScale, Angle.Zero);
            }

            return s_previewMap;
        }
    }



    /// <summary>
    /// Renders each thumbnail twice: a first pass with icon rendering skipped and no drawing, then
    /// a second pass whose result is drawn. The second pass computes its bounds after the first
    /// render has run.
    /// </summary>
    private void RenderThumbnail(ControlBase ui, Graphics graphics, Bitmap bitmap, System.Drawing.Point location)
    {
        SketchLayer.SkipIconRender = true;
        RenderSketchPreview(ui, graphics, bitmap, location, false);
        SketchLayer.SkipIconRender = false;
        RenderSketchPreview(ui, graphics, bitmap, location, true);
    }



    private void RenderSketchPreview(ControlBase ui, Graphics graphics, Bitmap bitmap, System.Drawing.Point location, bool draw)
    {
        Sketch sketch = ui.UserData as Sketch;
        Map previewMap = PreviewMap;

        // Reset before every render because the fit-to-bounds step below moved the shared map's
        // centre and scale for the previous thumbnail.
        previewMap.MapInfo.CenterLocation = SketchModeManager.CenterCoord;
        previewMap.MapInfo.Scale = PreviewScale;
        previewMap.Projection.PreCompute(17, SketchModeManager.CenterCoord, PreviewScale, Angle.Zero);

        // The shared layer is created once, and its CurrentSketch is swapped for each thumbnail.
        if (s_previewLayer == null)
        {
            s_previewLayer = new SketchLayer(Map.VectorLayer.Type.SketchPad);
            s_previewLayer.IsIconRenderer = true;
        }

        s_previewLayer.Enabled = true;
        s_previewLayer.CurrentSketch = sketch;
        s_previewLayer.IsLineWidthDirty = true;

        GeoRectangle bounds;

        // Map sketches with clusters are framed on the area of their last group; pad sketches and
        // map sketches without clusters use their full bounds.
        if (sketch.CommandClusters.Count > 0 && sketch.Mode == SketchMode.Map)
        {
            bounds = sketch.FindLastGroupArea();
        }
        else
        {
            bounds = sketch.GetBounds();
        }

        MapProjection projection = previewMap.Projection;
        Coordinate center = previewMap.MapInfo.CenterLocation;
        int scale = previewMap.MapInfo.Scale;

        if (!bounds.IsNull)
        {
            // Inset by 2 pixels on each side, the usable view spans pixels 2 to 118 of the
            // 120-pixel preview.
            Coordinate topLeft = projection.ScreenXYToCoord(2, 2);
            Coordinate bottomRight = projection.ScreenXYToCoord(118, 118);

            Coordinate1 viewHeight = Coordinate1.FromBaseUnits(topLeft.Latitude.BaseUnits - bottomRight.Latitude.BaseUnits);
            Coordinate1 viewWidth = Coordinate1.FromBaseUnits(bottomRight.Longitude.BaseUnits - topLeft.Longitude.BaseUnits);

            float zoomY = (float)viewHeight.BaseUnits / (float)bounds.GetHeight().BaseUnits;
            float zoomX = (float)viewWidth.BaseUnits / (float)bounds.GetWidth().BaseUnits;

            // The smaller axis ratio is used so both dimensions fit, capped at 3 so that small
            // sketches are magnified at most threefold. If the bounds are a quarter of the view
            // height and half its width, zoom is min(4, 2) = 2, and the 4000000 scale becomes
            // 2000000.
            float zoom = zoomY < zoomX ? zoomY : zoomX;
            if (zoom > 3f)
            {
                zoom = 3f;
            }

            scale = (int)(scale / zoom);

            projection.PreCompute(17, center, scale, Angle.Zero);
            // After rescaling, the centre shifts by the difference between the bounds' top-left
            // corner (max latitude, min longitude) and the coordinate now at pixel (2, 2), so the
            // bounds start at the inset corner.
            topLeft = projection.ScreenXYToCoord(2, 2);

            Coordinate offset = new Coordinate(bounds.MaxCoordinate.Latitude, bounds.MinCoordinate.Longitude) - topLeft;
            center += offset;
            previewMap.MapInfo.CenterLocation = center;

            previewMap.Projection.PreCompute(17, center, scale, Angle.Zero);
        }

        Map.RenderRequest request = new Map.RenderRequest();
        request.Reason = StringTable.Lookup(232611);
        request.CenterOnGpsLocation = false;
        request.Orientation = Map.OrientationMode.NorthUp;
        request.ProjectionType = Map.ProjectionType.Mercator;
        request.QuickDrawMode = false;
        request.RasterLayer = null;
        request.AutoZoomToRectMarginFactor = 0.6;
        request.CenterLocation = center;
        request.Scale = scale;
        request.VectorLayers = new Map.VectorLayer[1];
        request.VectorLayers[0] = s_previewLayer;

        // Paper colour differs for map and pad sketches; the same colour is used for both palette
        // backgrounds.
        iColor paper = sketch.Mode == SketchMode.Map
            ? new iColor(Color.FromArgb(222, 212, 255), Color.FromArgb(10, 10, 50))
            : new iColor(Color.FromArgb(242, 239, 233), Color.FromArgb(10, 10, 10));
        request.Palette = new Map.Palette(paper, paper, iColors.Map.AirportText, iColors.Map.AirportTextOutline, (iColor)Color.White, (iColor)Color.DarkBlue);

        previewMap.ElevationsOverlayLayer.Visible = false;
        previewMap.TransOverlayLayer.Visible = false;

        // On the non-drawing pass, the sketch's last-group indices are cleared before rendering.
        if (!draw && sketch.LastGroupIndices != null)
        {
            sketch.LastGroupIndices.Clear();
        }

        Map.RenderResults results = previewMap.Render(request);

        // The non-drawing pass ends after rendering without touching the graphics.
        if (!draw)
        {
            return;
        }

        graphics.DrawImage(results.Image, location.X, location.Y);

        // The frame sits 2 pixels outside the 120-pixel image; its pen is dark red in NightMode,
        // otherwise blue for map sketches and gray for pad sketches.
        Rectangle frame = new Rectangle(location.X - 2, location.Y - 2, 124, 124);
        ThemedPen framePen = this.NightMode ? MapStyleCatalog.DarkRedPen2 : (sketch.Mode == SketchMode.Map ? MapStyleCatalog.BluePen2 : MapStyleCatalog.GrayPen1);
        graphics.DrawRectangle((Pen)framePen, frame);

        // A 24-pixel red box with a black cross sits 2 pixels inside the top-right corner, within
        // the 40-pixel area that HndlGrp_Click treats as a delete click.
        if (this.NightMode)
        {
            int markerSize = 24;
            int right = location.X + 120 - 2;
            int left = right - markerSize;
            int top = location.Y + 2;
            int bottom = top + markerSize;
            Rectangle marker = new Rectangle(left, top, markerSize, markerSize);

            graphics.FillRectangle((SolidBrush)ColorPalette.Red, marker);
            graphics.DrawRectangle((Pen)MapStyleCatalog.DarkGrayPen2, marker);

            int inset = 4;
            graphics.DrawLine((Pen)MapStyleCatalog.BlackPen2, left + inset, top + inset, right - inset, bottom - inset);
            graphics.DrawLine((Pen)MapStyleCatalog.BlackPen2, left + inset, bottom - inset, right - inset, top + inset);
        }
    }


    #endregion
}
