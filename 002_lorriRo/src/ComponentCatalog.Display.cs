/*
 * Builds the download screen for a map catalog of 55 state entries, running on the form's partial
 * class. It sums selected, removable and pending byte totals, sizes four side-by-side bars and
 * their labels, and writes a completion marker when nothing is left to fetch. It tints each
 * visible state on the map bitmap by blending overlay pixels with a per-state color. Tinted colors
 * are cached per state, so repeated calls are cheap. GPS, corrupted-file cleanup and manifest
 * reload paths all end by rebuilding the route or calling Reset, which redraws through
 * RefreshDisplay.
 */
using System;
using System.Collections.Generic;
using lorriRo;
using lorriRo.Data;
using lorriRo.Updating;
using static lorriRo.Utilities;
using System.Drawing;
using System.Drawing.Imaging;

internal partial class ComponentCatalog : FormBase
{
    /// <summary>
    /// Recomputes every size total, repaints visible states, lays out the bars and updates the
    /// labels and buttons, in that order, since later steps read totals set by earlier ones.
    /// </summary>
    private void RefreshDisplay()
    {
        int count = 0;
        // The totals are zeroed before being passed by ref, so values from a previous refresh
        // never carry over.
        SelectedBytes = 0L;
        RemovableBytes = 0L;
        BytesToDownload = 0L;
        // BeginUpdate and EndUpdate bracket the size computation; the finally block guarantees EndUpdate runs even if
        // UpdateStateMaps or ComputeDownloadSizes throws.
        BeginUpdate();
        try
        {
            Route.UpdateStateMaps();
            Route.ComputeDownloadSizes(ref count, ref BytesToDownload, ref SelectedBytes, ref RemovableBytes);
            if (BytesToDownload == 0L)
            {
                DataUpdateManager.WriteCompleteMarker();
            }
        }
        finally
        {
            EndUpdate();
        }
        // Indices 0 to 54 cover every entry in Route.StateEntries that this code touches; only
        // visible entries get their state color.
        for (int i = 0; i <= 54; i++)
        {
            StateMapEntry entry = Route.StateEntries[i];
            if (entry.IsVisible)
            {
                ApplyStateColor(entry, true, false);
            }
        }
        // Free space is what would remain after the pending download, so it goes negative when the
        // download does not fit.
        FreeBytes = ComputeAvailableSpace() - BytesToDownload;
        long readSize = SelectedBytes >> 10;
        // Shift binds looser than subtraction, so this is (SelectedBytes - BytesToDownload) >> 10, e.g. (5
        // MiB - 1 MiB) >> 10 = 4096.
        long pendingSize = SelectedBytes - BytesToDownload >> 10;
        long downloadedSize = RemovableBytes >> 10;
        long freeSize = FreeBytes >> 10;
        long startSize = BytesToDownload >> 10;
        // The overlay shows only when nothing is pending from the selection and nothing is
        // removable.
        bool visible = pendingSize + downloadedSize <= 0;
        Overlay.Visible = visible;
        // totalSize is the divisor for every bar width; when read, downloaded and free all round
        // to zero KiB it is set to one so the division stays defined.
        long totalSize = readSize + downloadedSize + freeSize;
        if (totalSize == 0L)
        {
            totalSize = 1L;
        }
        int barWidth = mapView.Width - 20;
        // The compact portrait layout reserves another 150 pixels beside the bars.
        if (Constants.IsCompactLayout && Constants.IsPortraitMode)
        {
            barWidth -= 150;
        }
        // Each width is the bar's share of totalSize, computed in long before the int cast so
        // barWidth times a large KiB count cannot overflow int.
        int firstWidth = (int)(barWidth * pendingSize / totalSize);
        int secondWidth = (int)(barWidth * startSize / totalSize);
        int thirdWidth = (int)(barWidth * downloadedSize / totalSize);
        int fourthWidth = (int)(barWidth * freeSize / totalSize);
        // Rounding can make the first three bars fill or pass barWidth, e.g. widths 200, 80 and 50
        // on 300: the free bar is dropped and the third shrinks to 300 - 280 = 20; if the first
        // two already exceed it, the third is zeroed and the second is clipped.
        if (firstWidth + secondWidth + thirdWidth >= barWidth)
        {
            fourthWidth = 0;
            if (firstWidth + secondWidth < barWidth)
            {
                thirdWidth = barWidth - (firstWidth + secondWidth);
            }
            else
            {
                thirdWidth = 0;
                secondWidth = barWidth - firstWidth;
            }
        }
        // freeSize can be negative, so a negative fourth width is clamped to zero here.
        if (fourthWidth <= 0)
        {
            fourthWidth = 0;
        }
        // Bars are chained left to right, each Left taken from the previous bar's Left plus Width,
        // so the widths must be set in this order.
        NearBar.Width = firstWidth;
        NearBar.CaptionText = StringTable.Lookup(47022);
        MidBar.Left = NearBar.Left + NearBar.Width;
        MidBar.Width = secondWidth;
        MidBar.CaptionText = StringTable.Lookup(47022);
        old.Left = MidBar.Left + MidBar.Width;
        old.Width = thirdWidth;
        old.CaptionText = StringTable.Lookup(47022);
        TotalBar.Left = old.Left + old.Width;
        TotalBar.Width = fourthWidth;
        TotalBar.CaptionText = StringTable.Lookup(47022);
        string startText = FormatSize(startSize);
        CaptionLabel.Text = StringTable.Lookup(181034) + startText;
        // When nothing remains to download and the first button still shows the matching caption,
        // its text is swapped and the completion marker is written.
        if (startSize == 0L && FirstButton.Text.Contains(StringTable.Lookup(180996)))
        {
            FirstButton.Text = StringTable.Lookup(56644);
            DataUpdateManager.WriteCompleteMarker();
        }
        NearLabel.Text = StringTable.Lookup(44544) + FormatSize(readSize) + StringTable.Lookup(36853);
        MidLabel.Text = StringTable.Lookup(44544) + FormatSize(downloadedSize) + StringTable.Lookup(36853);
        FarLabel.Text = StringTable.Lookup(44544) + FormatSize(freeSize) + StringTable.Lookup(36853);
        // A zero or negative free size, meaning the download does not fit, gets an emphasised
        // style; otherwise the label copies NearLabel's style and clears the background and
        // border.
        if (freeSize <= 0)
        {
            FarLabel.Text_Color = (iColor)iColors.Red_Dark;
            FarLabel.Theme = FontScaling.Font16Bold;
            FarLabel.Background = ColorPalette.YellowPale;
            FarLabel.BorderPen = MapStyleCatalog.BlackPen1;
        }
        else
        {
            FarLabel.Text_Color = NearLabel.Text_Color;
            FarLabel.Theme = NearLabel.Theme;
            FarLabel.Background = null;
            FarLabel.BorderPen = null;
        }
        Route.GetOverallState();
        // InfoHeader is enabled before RefreshButtonStates runs, then recomputed from startSize
        // and FirstButton.Enabled once the buttons are settled.
        InfoHeader.Enabled = true;
        RefreshButtonStates();
        InfoHeader.Text = StringTable.Lookup(181001) + startText + StringTable.Lookup(36853);
        InfoHeader.Enabled = startSize > 0 || !FirstButton.Enabled;
        FirstButton.Highlighted = !InfoHeader.Enabled;
        // IsPending makes the hint check one-shot: it is cleared first, and the message appears
        // only if the router still flags the hint as due and the header ended up disabled.
        if (IsPending)
        {
            IsPending = false;
            if (AppState.MapEventRouter.IsCatalogHintDue && !InfoHeader.Enabled)
            {
                AppState.MapEventRouter.IsCatalogHintDue = false;
                MarkDataUpdated();
                lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(181018), StringTable.Lookup(181172), lorriRo.iMessageBox.Buttons.OK);
            }
        }
    }
    /// <summary>
    /// Input is a KiB count from RefreshDisplay; a negative value gets a prefix string and is then
    /// formatted by its magnitude.
    /// </summary>
    private string FormatSize(long size)
    {
        string text = "";
        if (size < 0)
        {
            text = StringTable.Lookup(46263);
            size = Math.Abs(size);
        }
        if (size < 1000)
        {
            return text + size + StringTable.Lookup(32545);
        }
        // Below 20480 the value is divided by 1024 with one decimal, e.g. 5000 gives 4.8828
        // rounded to 4.9.
        if (size < 20480)
        {
            double rounded = Math.Round((double)size * 0.0009765625, 1);
            return text + rounded + StringTable.Lookup(179099);
        }
        // Up to 1024000 the value is shifted down by 10 bits, dropping the fraction.
        if (size < 1024000)
        {
            long kilobytes = size >> 10;
            return text + kilobytes + StringTable.Lookup(179099);
        }
        // Below 20971520 the value is divided by 1048576 with one decimal, e.g. 1500000 gives 1.4;
        // above that it is shifted down by 20 bits, e.g. 30000000 gives 28.
        if (size < 20971520)
        {
            double rounded = Math.Round((double)size * 9.5367431640625E-07, 1);
            return text + rounded + StringTable.Lookup(181526);
        }
        long megabytes = size >> 20;
        return text + megabytes + StringTable.Lookup(181127);
    }
    /// <summary>
    /// Picks the color for the entry's DataState from StateColors, or DefaultColor when tint is
    /// false; a null entry is ignored.
    /// </summary>
    private void ApplyStateColor(StateMapEntry entry, bool tint, bool refresh)
    {
        if (entry == null)
        {
            return;
        }
        Color color = tint ? StateColors[(int)entry.DataState] : DefaultColor;
        ApplyTint(entry, color, tint, refresh);
    }
    /// <summary>
    /// Repaints only the pixels of this state and skips all work when the cached color for
    /// entry.State already matches.
    /// </summary>
    private unsafe void ApplyTint(StateMapEntry entry, Color color, bool tint, bool refresh)
    {
        Color current = StateColorCache[(int)entry.State];
        if (color != current)
        {

            // Moving from one tint straight to another first restores the overlay pixels through a
            // non-tinting call, so the new tint blends with the overlay and not with the old tint.
            if (current != DefaultColor && color != DefaultColor)
            {
                ApplyTint(entry, DefaultColor, false, false);
            }
            // The cache is updated before painting, so a pixel loop that fails and is logged still
            // leaves the new color recorded.
            StateColorCache[(int)entry.State] = color;
            BitmapData baseData = null;
            BitmapData overlayData = null;
            BitmapData targetData = null;
            try
            {
                Rectangle lockRect = new Rectangle(0, 0, OverlayBitmap.Width, OverlayBitmap.Height);
                int colorArgb = color.ToArgb();
                int fillArgb = entry.Fill.ToArgb();
                Rectangle bounds = entry.Bounds;
                // All three bitmaps are locked over the same full rectangle, so a single index
                // addresses the same pixel in each.
                baseData = this.BaseBitmap.LockBits(lockRect, ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                overlayData = this.OverlayBitmap.LockBits(lockRect, ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                targetData = this.mapView.ImageBitmap.LockBits(lockRect, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                IntPtr baseScan = baseData.Scan0;
                int* basePixels = (int*)baseScan.ToPointer();
                IntPtr overlayScan = overlayData.Scan0;
                int* overlayPixels = (int*)overlayScan.ToPointer();
                IntPtr targetScan = targetData.Scan0;
                int* targetPixels = (int*)targetScan.ToPointer();
                Color gray = Color.FromArgb(188, 188, 188);
                int x;
                for (x = bounds.Left; x <= bounds.Right; x++)
                {
                    for (int y = bounds.Top; y <= bounds.Bottom; y++)
                    {
                        // A pixel belongs to the state only where the base bitmap has exactly the
                        // entry's Fill color; other pixels inside the bounds are left alone.
                        int index = x + y * OverlayBitmap.Width;
                        if (basePixels[index] != fillArgb)
                        {
                            continue;
                        }
                        int pixel = overlayPixels[index];
                        Color pixelColor = Color.FromArgb(pixel);
                        // Untinting copies the overlay pixel back unchanged, which undoes any
                        // earlier tint.
                        if (!tint)
                        {
                            targetPixels[index] = pixel;
                            continue;
                        }
                        // Overlay pixels of the neutral gray are kept as they are during tinting.
                        if (pixelColor != gray)
                        {
                            int brightness = pixelColor.R + pixelColor.G + pixelColor.B;
                            // Dark pixels are scaled to two thirds and ignore the tint, e.g.
                            // (100,100,100), summing to 300, becomes (66,66,66).
                            if (brightness < 350)
                            {
                                int red = 100 * pixelColor.R / 150;
                                int green = 100 * pixelColor.G / 150;
                                int blue = 100 * pixelColor.B / 150;
                                Color darkColor = Color.FromArgb(red, green, blue);
                                targetPixels[index] = darkColor.ToArgb();
                            }
                            else if (brightness < 600)
                            {
                                // Mid-bright pixels average each channel with the tint, since (2p
                                // + 2c) >> 2 equals (p + c) / 2, then scale by 100/120; e.g. 180
                                // with tint 212 gives 196, then 163.
                                int red = 100 * (2 * pixelColor.R + 2 * color.R >> 2) / 120;
                                int green = 100 * (2 * pixelColor.G + 2 * color.G >> 2) / 120;
                                int blue = 100 * (2 * pixelColor.B + 2 * color.B >> 2) / 120;
                                Color mixedColor = Color.FromArgb(red, green, blue);
                                targetPixels[index] = mixedColor.ToArgb();
                            }
                            else
                            {
                                // Bright pixels, summing to 600 or more, take the tint color
                                // outright.
                                targetPixels[index] = colorArgb;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                lorriRo.Log.Error(StringTable.Lookup(181130), entry, OverlayBitmap, exception);
            }
            finally
            {
                // Each bitmap is unlocked only if its lock succeeded, so a failure partway through
                // the locks still releases the ones taken.
                if (baseData != null)
                {
                    this.BaseBitmap.UnlockBits(baseData);
                }
                if (overlayData != null)
                {
                    this.OverlayBitmap.UnlockBits(overlayData);
                }
                if (targetData != null)
                {
                    mapView.ImageBitmap.UnlockBits(targetData);
                }
            }
            if (refresh)
            {
                Reset();
            }
        }
    }
    /// <summary>
    /// Recomputes the display, then asks the canvas to render again so the repainted bitmap is
    /// shown.
    /// </summary>
    public void Reset()
    {
        RefreshDisplay();
        ContentCanvas.RequestRender(StringTable.Lookup(181238));
    }
    /// <summary>
    /// Runs only after a GPS update has arrived and only while no state is visible; it then enables
    /// the state containing the current location.
    /// </summary>
    public void CheckGpsFix()
    {
        if (lorriRo.GPS.Instance != null && lorriRo.GPS.Instance.HasReceivedGpsUpdate)
        {
            ComponentTraversal route = Route;
            if (route != null)
            {
                for (int i = 0; i <= 54; i++)
                {
                    if (Route.StateEntries[i].IsVisible)
                    {
                        return;
                    }
                }
                lorriRo.Coordinate currentLocation = lorriRo.GPS.CurrentLocation;
                if (currentLocation.IsValid)
                {
                    // Each entry is checked against the location, and any entry that is visible
                    // afterwards is repainted without a refresh.
                    for (int i = 0; i <= 54; i++)
                    {
                        StateMapEntry entry = Route.StateEntries[i];
                        if (entry.ContainsCoordinate(currentLocation))
                        {
                            Route.SetStatesEnabled(true, new StateCode[] { entry.State });
                        }
                        if (entry.IsVisible)
                        {
                            ApplyStateColor(entry, true, false);
                        }
                    }
                }
                // Selections are saved and the display reset even when the location is invalid, so
                // that path still reaches a full redraw.
                SaveDownloadSelections();
                Reset();
            }
        }
    }
    /// <summary>
    /// StateColors and StateBrushes are indexed by DataState and share the same order, so index 0
    /// is the OK color and brush; any new state value needs an entry in both arrays.
    /// </summary>
    static ComponentCatalog()
    {
        GroupCodes = new List<GroupCode>();
        IsFirstRun = false;
        IsCompactMode = false;
        DefaultSymbol = MapStyleCatalog.BlackPen1;
        DefaultColor = lorriRo.iColors.White;
        WarningColor = Color.FromArgb(252, 128, 128);
        CautionColor = Color.FromArgb(252, 128, 128);
        OkColor = Color.FromArgb(42, 212, 42);
        StateColors = new Color[] { OkColor, CautionColor, WarningColor };
        AlertBrush = ThemeBrush.GetOrCreateFromColor(Color.FromArgb(252, 128, 128));
        CautionBrush = ThemeBrush.GetOrCreateFromColor(Color.FromArgb(252, 128, 128));
        OkBrush = ThemeBrush.GetOrCreateFromColor(Color.FromArgb(42, 212, 42));
        StateBrushes = new ThemeBrush[] { OkBrush, CautionBrush, AlertBrush };
        DefaultBrush = ThemeBrush.GetOrCreateFromColor(Color.FromArgb(188, 188, 188));
    }
    /// <summary>
    /// Delays the next update by 45 seconds of application time, then deletes the recorded
    /// corrupted files.
    /// </summary>
    private void CleanCorruptedFiles()
    {
        LastUpdate = Time.ApplicationTime + Time.FromSeconds(45L);
        int count = FileResource.OtherCorruptedDataFiles.Count;
        int start = 0;
        if (count > start)
        {
            try
            {
                // The list is copied and cleared before deletion, so the loop walks a snapshot;
                // files already gone are only logged.
                string[] files = FileResource.OtherCorruptedDataFiles.ToArray();
                FileResource.OtherCorruptedDataFiles.Clear();
                for (int j = 0; j < files.Length; j++)
                {
                    string text = files[j];
                    if (Paths.FileExists(text))
                    {
                        Log.Warn(StringTable.Lookup(181246), text);
                        Paths.TryDeleteFile(text);
                    }
                    else
                    {
                        Log.Warn(StringTable.Lookup(181211), text);
                    }
                }
            }
            catch (Exception arg)
            {
                // A failure is logged rather than thrown, so the manifest refresh below still
                // runs.
                Log.Error(StringTable.Lookup(180793), arg);
            }
        }
        Session.Context.RefreshManifest();
        // The route is rebuilt only when a manifest exists; otherwise the previous Route stays in
        // place.
        if (Session.CurrentManifest != null)
        {
            StateMembershipMap.AssignStateAssociations(Session.CurrentManifest);
            Route = new ComponentTraversal(Session.CurrentManifest);
        }
        // Applying the selected groups is deferred to the next tick rather than run inline.
        Platform.Instance.ExecuteOnNextTick(new Action(ApplySelectedGroups));
    }

    internal partial class ChartPanel : OutlinedLayer
    {
        public static Color HighlightColor;

        private FieldNotifier Options;
        private const int ItemLimit = 7;
        private OutlinedLayer ParentControl;
        private MenuItem.MenuGroup Formatter;
        private TextField Layout;
        private PushButton Header;
        private List<ToggleImageButton> Items;
        private ThemeBrush BackgroundBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Dark));

        /// <summary>
        /// A non-null content panel selects the main layout and a null one selects the alternate
        /// layout. Items only gathers the buttons for font equalization and is released afterwards.
        /// </summary>
        public ChartPanel(Rectangle bounds, ThemeBrush brush, ContentPanel2 content)
            : base(bounds, brush)
        {
            this.Options = content;
            this.Items = new List<ToggleImageButton>(10);
            if (this.Options != null)
            {
                this.BuildLayout();
            }
            else
            {
                this.BuildAlternateLayout();
            }
            ControlBase.EqualizeFontSizes(this.Items.ToArray());
            this.Items = null;
        }
    }
}
