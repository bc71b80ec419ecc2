/*
 * Renders a sketch's drawing commands into the map's locked bitmaps, and turns left-button mouse
 * input into line strokes or erase commands. Render decides from the mode and settings whether
 * this layer draws at all. It loads the map sketch or the sketch for the active plate, then calls
 * Draw_FastMap, which gathers the non-erased commands into _Targets and paints them in ordered
 * passes. During a stroke, mouse down starts a lines command and each move appends points,
 * repainting the merged image at most every 70 ms. Mouse up completes or cancels the stroke. Pen
 * mode, colour tables, widths and the static _Mask pixel buffer are shared state, and Draw_FastMap
 * sets or clears them before any command renders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using static lorriRo.Charts;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.Platforms;
using Exception = System.Exception;
using static lorriRo.NavDB;

namespace lorriRo.Sketching
{
    public partial class SketchLayer : Map.VectorLayer, IHasOpacity
    {
        /// <summary>
        /// One shared layer per role. GetLayerForMode returns three of them; IconsLayer is not
        /// among them.
        /// </summary>
        public static SketchLayer MapLayer;
        public static SketchLayer PlateLayer;
        public static SketchLayer PadLayer;
        public static SketchLayer IconsLayer;

        /// <summary>
        /// Maps a sketch mode to its shared layer. Any mode not listed falls back to MapLayer,
        /// which stays null until it is assigned.
        /// </summary>
        public static SketchLayer GetLayerForMode(SketchMode mode)
        {
            switch (mode)
            {
                case SketchMode.Map:
                    return MapLayer;
                case SketchMode.SketchPad:
                    return PadLayer;
                case SketchMode.PlateDiagram:
                    return PlateLayer;
                default:
                    return MapLayer;
            }
        }

        /// <summary>
        /// Row of _PenColors and _HighlighterColors in use (0, 1 or 2). GetActiveImage sets it at
        /// the start of every Draw_FastMap.
        /// </summary>
        public int PenModeIndex;

        public readonly string FileExtension;
        public readonly bool IsSketchPad;
        public bool IsIconRenderer;

        public readonly SketchMode Mode;
        public readonly string SaveFolder;
        public bool IsLineWidthDirty;

        public AviationMap AvMap => AviationMap.Instance;

        #region Sketch Files
        public static string GetSketchModeFileExtension(SketchMode mode)
        {
            switch (mode)
            {
                case SketchMode.Map:
                    return ".isketch";
                case SketchMode.PlateDiagram:
                    return ".iplatesketch";
                default:
                    return ".isketchpad";
            }
        }

        /// <summary>
        /// The inverse of GetSketchModeFileExtension. The match is case-sensitive, and an unknown
        /// or null extension gives SketchPad.
        /// </summary>
        public static SketchMode GetSketchModeFromFileExtension(string fileExt)
        {
            switch (fileExt)
            {
                case ".isketch":
                    return SketchMode.Map;
                case ".iplatesketch":
                    return SketchMode.PlateDiagram;
                case ".isketchpad":
                    return SketchMode.SketchPad;
                default:
                    return SketchMode.SketchPad;
            }
        }

        /// <summary>
        /// The plate whose sketch was last loaded. Render compares it with the active chart to
        /// detect a change, and clears it on non-plate layers.
        /// </summary>
        private Charts.FileSet _LastPlate;
        private Sketch _Sketch;
        /// <summary>
        /// Earliest time the off-screen recenter check may run again. This limits the check to once
        /// per 2 seconds.
        /// </summary>
        private Time _theTime;

        private ThemeBrush _FillBrush;
        private ThemedPen _BorderPen;
        /// <summary>
        /// Scale used by the last Draw_FastMap. RenderCurrentLinesCommands reuses it to size widths
        /// between full renders.
        /// </summary>
        private int _LastScale;
        /// <summary>
        /// Rebuilt on each Draw_FastMap from the clusters chosen for drawing.
        /// </summary>
        private List<ISketchCommand> _Targets = new List<ISketchCommand>();

        /// <summary>
        /// Reads the sketch from SaveFolder. If Deserialize returns null, a new empty sketch with
        /// the same name and mode is made, so the result is never null. It is installed as current,
        /// and widths are marked dirty, only when setAsCurrent is true.
        /// </summary>
        public Sketch LoadSketch(string sketchName, bool setAsCurrent)
        {
            var sketch = Sketch.Deserialize(GetSavePath(sketchName), sketchName, Mode, this);
            if (sketch == null)
            {
                sketch = new Sketch(sketchName, Mode);
            }
            if (setAsCurrent)
            {
                CurrentSketch = sketch;

                IsLineWidthDirty = true;
            }
            return sketch;
        }

        public Sketch CurrentSketch
        {
            get => _Sketch;
            // Widths are marked dirty only when a different object is assigned. Reassigning the
            // same sketch changes nothing.
            set
            {
                if (!ReferenceEquals(_Sketch, value))
                {
                    _Sketch = value;

                    IsLineWidthDirty = true;
                }
            }
        }

        /// <summary>
        /// Static, so setting it stops icon rendering on every layer at once.
        /// </summary>
        public static bool SkipIconRender;
        private static iColor _IconColor;
        private static iColor _IconOutline;

        /// <summary>
        /// Draws only the clusters listed in LastGroupIndices at a fixed scale of 2000000, and
        /// ignores all mode and visibility checks. CurrentSketch must be set before this runs.
        /// </summary>
        private void Render_IconOnly(Map map)
        {

            if (SkipIconRender)
            {
                return;
            }

            if (CurrentSketch.CommandClusters.Count == 0)
            {
                return;
            }

            Draw_FastMap(map, 2000000, CurrentSketch.LastGroupIndices);
        }

        public override void Render(Map map)
        {
            if (IsIconRenderer)
            {
                Render_IconOnly(map);

                return;
            }

            var isSketchMode = AviationMap.Instance.IsSketchMode;

            // The sketch pad draws only while sketch mode is on with the pad selected.
            if (IsSketchPad)
            {
                if (!isSketchMode || SketchModeManager.Instance.Mode != SketchMode.SketchPad)
                {
                    return;
                }
            }
            else if (isSketchMode)
            {
                // Other layers in sketch mode draw only when their mode is the active one. Outside
                // sketch mode they depend on the ShowSketchesOnMap setting.
                if (SketchModeManager.Instance.Mode != Mode)
                {
                    return;
                }
            }
            else if (!AppContext.AppSettings.ShowSketchesOnMap)
            {
                return;
            }

            // Non-plate layers forget the last plate, so a later plate check always reloads.
            var isPlate = LayerType == Map.VectorLayer.Type.SketchPlate;
            if (!isPlate)
            {
                _LastPlate = null;
            }

            // A pad sketch shown outside sketch mode is checked at most every 2 seconds. A null
            // bounds box skips the intersection test.
            if (!isSketchMode && Mode == SketchMode.SketchPad)
            {
                if (Time.ApplicationTime > _theTime)
                {
                    _theTime = Time.ApplicationTime + Time.FromSeconds(2);

                    if (CurrentSketch != null)
                    {
                        var box = CurrentSketch.GetBounds();

                        if (!box.IsNull)
                        {
                            if (!map.MapInfo.ExtendedGeoMbr.Intersects(box))
                            {
                                // Recenter this sketch when it lies outside the map extent
                                SketchModeManager.Instance.RecenterSketch();
                            }
                        }
                    }
                }
            }

            // The map layer loads the sketch named in the settings on its first render. It draws
            // without any chart checks.
            if (Mode == SketchMode.Map)
            {
                if (CurrentSketch == null)
                {
                    LoadSketch(AppContext.AppSettings.MapSketchName, true);
                }

                Draw_FastMap(map, AviationMap.Instance.Scale, null);

                return;
            }

            var actLayer = Charts.Controller.ActiveLayer;

            // Other layers need an active chart layer that is showing. The exception is the pad,
            // which draws even when that layer is hidden.
            if (actLayer == null || (!actLayer.IsShowing && SketchModeManager.Instance.Mode != SketchMode.SketchPad))
            {
                return;
            }

            // When the active chart changes, the plate layer loads the sketch named "AirportCode
            // #NiceName" for the new plate, creating it empty if no file exists.
            if (isPlate && _LastPlate != actLayer.CurrentChart)
            {
                _LastPlate = actLayer.CurrentChart;

                string name = GetNameForPlateDiagram(_LastPlate);
                LoadSketch(name, true);
            }

            // GeoArea follows the chart's last rendered area, and Draw_FastMap fills and outlines
            // that area on non-pad layers.
            if (actLayer.LastChart.LastRenderedGeoArea.HasValue)
            {
                CurrentSketch.GeoArea = actLayer.LastChart.LastRenderedGeoArea.Value;
            }

            Draw_FastMap(map, AviationMap.Instance.Scale, null);
        }

        /// <summary>
        /// Paints the sketch in passes: highlighters, outlines, then normal strokes into the base
        /// image, and again into the overlay. Graphics-based commands come after unlocking. A null
        /// groupsToDraw means all clusters are drawn.
        /// </summary>
        private void Draw_FastMap(Map map, int scale, List<int> groupsToDraw)
        {
            _LastScale = scale;
            _FindLineWidths(scale);

            // Also sets PenModeIndex and the static line flags that every later pass reads.
            var image = GetActiveImage(map);
            var overlayImage = map.transOverlayBitmap.Bitmap;

            // Non-pad sketches get their GeoArea filled and bordered on the base image, using the
            // projected corner points. This happens even when there are no commands.
            if (!IsSketchPad)
            {
                var proj = map.Projection;

                GeoRectangle rect = CurrentSketch.GeoArea;

                int left, top, right, bottom;

                proj.CoordToScreenXY(rect.TopLeftPoint, out left, out top);
                proj.CoordToScreenXY(rect.BottomRightPoint, out right, out bottom);

                var fillRect = new Rectangle(left, top, right - left, bottom - top);

                map.ImageManager.BaseImageG.FillRectangle((SolidBrush)_FillBrush, fillRect);

                map.ImageManager.BaseImageG.DrawRectangle((Pen)_BorderPen, fillRect);
            }

            if (CurrentSketch == null || CurrentSketch.CommandClusters.Count < 1)
            {
                return;
            }

            // Both bitmaps stay locked for every pixel pass. The finally block unlocks them even
            // if a command throws.
            BitmapData realData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
            BitmapData overlayData = overlayImage.LockBits(new Rectangle(0, 0, overlayImage.Width, overlayImage.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
            try
            {
                // _Mask is zeroed before any command renders into it in this call.
                ClearPixelBuffer();

                _Targets.Clear();

                // i counts every cluster, including skipped ones, so it matches the indices in
                // groupsToDraw. For example, {0, 2} draws the first and third clusters only.
                int i = -1;
                bool IsOnlySomeGroups = groupsToDraw != null;

                foreach (SketchCommandCluster cluster in CurrentSketch.CommandClusters)
                {
                    i++;

                    if (IsOnlySomeGroups && !groupsToDraw.Contains(i))
                    {
                        continue;
                    }

                    // A cluster flagged SimplifyToBounds that has bounds is replaced by one
                    // rectangle command. Without bounds, its commands are added one by one.
                    if (cluster.SimplifyToBounds)
                    {
                        if (cluster.Bounds.HasValue)
                        {
                            _Targets.Add(new SketchCommand_Rectangle(cluster.Bounds.Value, 0));
                            continue;
                        }
                    }

                    foreach (ISketchCommand cmd in cluster.Commands)
                    {
                        if (!cmd.IsErased)
                        {
                            _Targets.Add(cmd);
                        }
                    }
                }

                // Highlighters are drawn first, so pen strokes drawn later land on top. This pass
                // and the outline pass are skipped while the map is panning.
                if (!map.isPanningMap)
                {
                    foreach (var cmd in _Targets)
                    {
                        if (cmd.IsHighlighter)
                        {
                            cmd.Render(this, map, realData, _Mask);
                        }
                    }
                }

                // Outline pass: with IsOutlineMode set, the same pixel commands render once before
                // the normal pass. Icon renderers skip it.
                if (!IsIconRenderer)
                {
                    if (!map.isPanningMap)
                    {
                        SketchCommand_Lines.IsOutlineMode = true;

                        foreach (var cmd in _Targets)
                        {
                            if (!cmd.IsHighlighter && !cmd.UsesGraphics)
                            {
                                cmd.Render(this, map, realData, _Mask);
                            }
                        }
                    }
                }

                // The flag is static and shared, so it is reset here even when the outline pass
                // did not run.
                SketchCommand_Lines.IsOutlineMode = false;

                foreach (var cmd in _Targets)
                {
                    if (!cmd.IsHighlighter && !cmd.UsesGraphics)
                    {
                        cmd.Render(this, map, realData, _Mask);
                    }
                }

                // The same commands are drawn a second time, into the transparent overlay bitmap.
                foreach (var cmd in _Targets)
                {
                    if (!cmd.IsHighlighter && !cmd.UsesGraphics)
                    {
                        cmd.Render(this, map, overlayData, _Mask);
                    }
                }
            }
            finally
            {
                if (realData != null)
                {
                    image.UnlockBits(realData);
                }
                if (overlayData != null)
                {
                    overlayImage.UnlockBits(overlayData);
                }
            }

            // Commands that draw through Graphics run only after both bitmaps have been unlocked.
            foreach (var cmd in _Targets)
            {
                if (cmd.UsesGraphics)
                {
                    cmd.Render(this, map, realData, _Mask);
                }
            }

            // Queues the stroke bookkeeping on the map's deferred draw step.
            map.DeferredDrawAction += _DeferFinishedStrokes;
        }

        /// <summary>
        /// Moves finished non-highlighter strokes from _Renders into _Deferred, replacing what
        /// _Deferred held. It leaves only the stroke in progress in _Renders and clears the mask.
        /// RenderCurrentLinesCommands later repaints _Deferred before the live strokes.
        /// </summary>
        void _DeferFinishedStrokes()
        {
            _Deferred.Clear();

            foreach (var item in _Renders)
            {
                if (!item.IsHighlighter)
                {
                    _Deferred.Add(item);
                }
            }

            _Renders.Clear();

            if (CurrentLinesCommand != null)
            {
                _Renders.Add(CurrentLinesCommand);
            }

            ClearPixelBuffer();
        }

        /// <summary>
        /// Chooses the pen mode from night mode, the map type, and whether a georeferenced plate
        /// shows over more than half the screen. Returns the base image in every case.
        /// </summary>
        private Bitmap GetActiveImage(Map map)
        {
            var lay = Charts.GeorefPlateLayer.ActiveLayer;

            // A plate covering more than half the screen decides the darkness: it is dark when its
            // colours are inverted.
            var isCovering = lay != null && lay.IsShowing && lay.ScreenCoverageRatio > 0.5f;

            var isDark = isCovering && lay.AreColorsInverted;

            // The mask path is used in night mode, or when image layers render while no plate
            // covers the screen.
            var useMask = AppContext.IsNightMode || (lorriRo.MapLayers.ImageLayer.IsInstanceRendering && !isCovering);

            if (AppContext.IsNightMode && AvMap.MapModeType == AviationMap.ModeType.Vector)
            {
                if (!isCovering)
                {
                    isDark = true;
                }
            }

            // The pad ignores plates and is dark exactly in night mode.
            if (IsSketchPad)
            {
                isDark = AppContext.IsNightMode;
            }

            // Example: night mode in vector mode with no covering plate gives useMask and isDark,
            // so mode 2 with threshold 4. A light daytime map without the mask gives mode 0 with
            // threshold 252.
            if (useMask)
            {
                if (isDark)
                {
                    PenModeIndex = 2;
                    SketchCommand_Lines.IsDarkMode = true;
                    SketchCommand_Lines.HighlightThreshold = 4;
                }
                else
                {
                    PenModeIndex = 1;
                    SketchCommand_Lines.IsDarkMode = false;
                    SketchCommand_Lines.HighlightThreshold = 126;
                }
            }
            else if (isDark)
            {
                PenModeIndex = 1;
                SketchCommand_Lines.IsDarkMode = true;
                SketchCommand_Lines.HighlightThreshold = 4;
            }
            else
            {
                PenModeIndex = 0;
                SketchCommand_Lines.IsDarkMode = false;
                SketchCommand_Lines.HighlightThreshold = 252;
            }

            return map.ImageManager.BaseImage;
        }

        /// <summary>
        /// Builds the path under the manager's data folder, whereas GetSavePath uses this layer's
        /// SaveFolder.
        /// </summary>
        public string GetPathForName(string name)
        {
            return SketchModeManager.DataFolder + name + FileExtension;
        }

        #region  Default Href

        /// <summary>
        /// Returns the prefix itself when no file exists for it. It then sets isFirst when the
        /// folder holds no file with this extension. Otherwise it returns "prefix #N". For example,
        /// files "Trip #2" and "Trip #7" give "Trip #8", while only "Trip" existing gives "Trip
        /// #2".
        /// </summary>
        public string GetDefaultName(string prefix, out string defaultPath, out bool isFirst)
        {
            int nextNumber = 2;
            string defaultName;
            isFirst = false;

            defaultName = prefix;
            defaultPath = GetPathForName(defaultName);
            if (!Utilities.Paths.FileExists(defaultPath))
            {
                try
                {
                    string[] files = System.IO.Directory.GetFiles(SketchModeManager.DataFolder, "*" + FileExtension);
                    // If the folder cannot be read, isFirst stays false and the error is logged.
                    isFirst = files == null || files.Length == 0;
                }
                catch (Exception exception)
                {
                    Log.Error("EnrouteFileHelper.EnsureUniqueName() - Exception getting unique name using prefix {0}", prefix, exception);
                }
                return defaultName;
            }

            try
            {
                // Only names of the form "prefix #...extension" are listed.
                string[] files = System.IO.Directory.GetFiles(SketchModeManager.DataFolder, prefix + " #*" + FileExtension);

                for (int i = 0; i < files.Length; i++)
                {
                    string fileNameFromPath = Utilities.Paths.GetFileNameFromPath(files[i]);
                    // The number is taken from between the last '#' and the last '.' in the file
                    // name. Only text made of digits alone counts, and the result is one more than
                    // the largest number found.
                    int startIndex = fileNameFromPath.LastIndexOf('#');
                    int len = fileNameFromPath.LastIndexOf('.') - startIndex - 1;
                    string text = fileNameFromPath.Substring(startIndex + 1, len);

                    // The text must be all digits. The parse result is still checked before use.
                    bool isNumber = true;
                    int digitsAsInt = -1;
                    for (int k = 0; k < text.Length; k++)
                    {
                        if (!char.IsDigit(text[k]))
                        {
                            isNumber = false;
                        }
                    }
                    // Numbers below 2 never lower nextNumber, so the smallest suffix returned is
                    // 2.
                    if (isNumber && Utilities.TryParse(text, ref digitsAsInt) && digitsAsInt >= nextNumber)
                    {
                        nextNumber = digitsAsInt + 1;
                    }
                }

                defaultName = prefix + " #" + nextNumber;
                defaultPath = GetPathForName(defaultName);
            }
            catch (Exception exception2)
            {
                Log.ErrorLimited("EnrouteFileHelper.EnsureUniqueName() - Exception getting unique name using prefix {0}", prefix, exception2);
            }
            return defaultName;
        }
        #endregion Href

        public static string GetNameForPlateDiagram(Charts.FileSet plate)
        {
            return plate.AirportCode + " #" + plate.NiceName;
        }

        #endregion

        #region Render Attributes

        /// <summary>
        /// A named width value. Being a byte, it stays within 0-255.
        /// </summary>
        public class WidthEntry
        {
            public string Name;
            public byte Width;

            public WidthEntry(string name, byte width)
            {
                Name = name;
                Width = width;
            }
        }

        /// <summary>
        /// Pairs a display name with the 565 colour that commands draw with, plus a System.Drawing
        /// inverse colour.
        /// </summary>
        public class ColorEntry
        {
            public string Name;
            public ImageUtility.Color565 Color;
            public System.Drawing.Color InverseColor;

            public ColorEntry(string name, ImageUtility.Color565 color)
            {
                Name = name;
                Color = color;

                // Each 565 channel is inverted against its maximum (31 for red and blue, 63 for
                // green) and shifted up to 8 bits. For example, R=0 gives 248 and R=31 gives 0.
                int r = (31 - color.R) << 3;
                int g = (63 - color.G) << 2;
                int b = (31 - color.B) << 3;

                InverseColor = System.Drawing.Color.FromArgb(r, g, b);
                InverseColor = System.Drawing.Color.Black;
            }

            public ColorEntry(string name, ImageUtility.Color565 color, System.Drawing.Color invColor)
            {
                Name = name;
                Color = color;
                InverseColor = invColor;
            }
        }

        #region Attributes

        public static WidthEntry[] PenWidths;
        public static WidthEntry[] HighlighterWidths;
        /// <summary>
        /// Each table has three rows, indexed by PenModeIndex, with the same colour order in every
        /// row.
        /// </summary>
        private static ColorEntry[][] _PenColors;
        private static ColorEntry[][] _HighlighterColors;

        static SketchLayer()
        {
            _IconColor = new iColor(iColors.White, iColors.Black);
            _IconOutline = new iColor(iColors.Black, iColors.Gray_Light);

            _PenColors = new ColorEntry[3][];
            _HighlighterColors = new ColorEntry[3][];

            // Compact layouts get thinner pens and highlighters.
            if (!Constants.IsCompactLayout)
            {
                PenWidths = new[] { new WidthEntry("Narrow", 2), new WidthEntry("Medium", 4), new WidthEntry("Wide", 7) };
                HighlighterWidths = new[] { new WidthEntry("Narrow", 20), new WidthEntry("Medium", 36), new WidthEntry("Wide", 60) };
            }
            else
            {
                PenWidths = new[] { new WidthEntry("Narrow", 2), new WidthEntry("Medium", 3), new WidthEntry("Wide", 5) };
                HighlighterWidths = new[] { new WidthEntry("Narrow", 14), new WidthEntry("Medium", 25), new WidthEntry("Wide", 40) };
            }


            _PenColors[0] = new ColorEntry[] {
                new ColorEntry("Red", ImageUtility.Color565.RedLight),
                new ColorEntry("Blue", ImageUtility.Color565.BlueLight),
                new ColorEntry("Yellow", ImageUtility.Color565.Yellow),
                new ColorEntry("Green", ImageUtility.Color565.GreenBrighter2),
                new ColorEntry("Purple", ImageUtility.Color565.PurpleLight),
                new ColorEntry("Teal", ImageUtility.Color565.TealLight),
                new ColorEntry("Black", ImageUtility.Color565.Black),
                new ColorEntry("White", ImageUtility.Color565.White),
                new ColorEntry("Gray", ImageUtility.Color565.Gray)
            };

            // Row 1 halves each channel of row 0 using cutoff 1. Row 2 uses the same array object
            // as row 1.
            _PenColors[1] = _MakeGrayscale(_PenColors[0], 1);


            _PenColors[2] = _PenColors[1];

            _HighlighterColors[0] = new[]
            {
                new ColorEntry("Yellow", ImageUtility.Color565.Yellow),
                new ColorEntry("Pink", ImageUtility.Color565.MagentaLighter),
                new ColorEntry("Green", ImageUtility.Color565.GreenLighter2),
            };

            _HighlighterColors[1] = _MakeGrayscale(_HighlighterColors[0], 1);

            _HighlighterColors[2] = _HighlighterColors[1];

            // The loop runs to 3 because exactly three highlighter colours are defined.
            for (int j = 0; j < 3; ++j)
            {
                _HighlighterColors[2][j].InverseColor = Color.White;
            }
        }

        /// <summary>
        /// Converts each entry in turn, keeping order and length so that indices match across the
        /// rows.
        /// </summary>
        private static ColorEntry[] _MakeGrayscale(ColorEntry[] colors, int cutoff)
        {
            ColorEntry[] grayscale = new ColorEntry[colors.Length];
            for (int k = 0; k < grayscale.Length; ++k)
            {
                grayscale[k] = _MakeGrayscale(colors[k], cutoff);
            }
            return grayscale;
        }

        /// <summary>
        /// Right-shifts each 565 channel by cutoff. With cutoff 1, R=31, G=63, B=31 becomes 15, 31,
        /// 15. The new entry gets its inverse colour from the two-argument constructor.
        /// </summary>
        private static ColorEntry _MakeGrayscale(ColorEntry input, int cutoff)
        {
            ImageUtility.Color565 c = input.Color;
            int r = (c.R) >> cutoff, g = (c.G) >> cutoff, b = (c.B) >> cutoff;
            ImageUtility.Color565 l = ImageUtility.Color565.FromRGB565Values(r, g, b);
            return new ColorEntry(input.Name, l);
        }

        /// <summary>
        /// Both properties follow PenModeIndex, so they can change after every Draw_FastMap.
        /// </summary>
        public ColorEntry[] PenColors => _PenColors[PenModeIndex];

        public ColorEntry[] HighlighterColors => _HighlighterColors[PenModeIndex];

        #endregion

        #endregion

        #region Load Bitmaps

        private static int _BitmapPeriod;
        private static uint[] _Mask;
        private static uint[] _ZeroBlock;
        private static int _BlockCount;

        /// <summary>
        /// Sizes the mask at one bit per screen pixel, rounded up to whole uints and then to a
        /// multiple of 1024. For example, 800x480 is 384000 pixels, which gives 12000 uints,
        /// rounded up to 12288, which is 12 blocks.
        /// </summary>
        private void _AllocateMasks()
        {
            _BitmapPeriod = (Constants.Height * Constants.Width + 31) / 32;
            _BitmapPeriod = (_BitmapPeriod + 1024 - 1) / 1024 * 1024;

            _Mask = new uint[_BitmapPeriod];

            _BlockCount = _BitmapPeriod / 1024;

            _ZeroBlock = new uint[1024];
        }

        /// <summary>
        /// Zeroes _Mask one 1024-uint block at a time by copying from _ZeroBlock, allocating on
        /// first use. The buffer is static, so all layers share it, and its size is fixed by
        /// Constants at that first allocation.
        /// </summary>
        internal void ClearPixelBuffer()
        {
            if (_Mask == null)
            {
                _AllocateMasks();
            }

            int offset = 0;

            for (int j = 0; j < _BlockCount; ++j)
            {
                Array.Copy(_ZeroBlock, 0, _Mask, offset, 1024);
                offset += 1024;
            }
        }

        private const int ULONG_PER_PACK = 1024;

        #endregion
        #region Editing

        #region Sketch Management

        public string GetSavePath(string name)
        {
            return SaveFolder + name + FileExtension;
        }

        #endregion

        #region Line Drawing

        #region Input
        /// <summary>
        /// CurrentLinesCommand is the stroke in progress. PrevLinesCommand is the last stroke to
        /// end, and a press with isSkip resumes it.
        /// </summary>
        public SketchCommand_Lines CurrentLinesCommand;
        public SketchCommand_Lines PrevLinesCommand;

        /// <summary>
        /// Static thread priority saved before the first raise. The value 0 is treated as not yet
        /// saved.
        /// </summary>
        private static System.Threading.ThreadPriority prio;

        private SketchCommand_Erase _ErasingCommand;
        private bool _IsErasing;
        private Time _RenderTimer;
        /// <summary>
        /// _Renders holds strokes painted live. _Deferred holds finished strokes that are repainted
        /// before them.
        /// </summary>
        private List<SketchCommand_Lines> _Renders = new List<SketchCommand_Lines>();
        private List<SketchCommand_Lines> _Deferred = new List<SketchCommand_Lines>();

        /// <summary>
        /// Other buttons only clear the earliest-render delay. The left button raises this thread
        /// to Highest priority until mouse up, converts the point with the mouse-down projection,
        /// and then either resumes the previous stroke or starts a new stroke or erase.
        /// </summary>
        public bool HandleMouseDown(SketchModeManager smm, string reason, lorriRo.Forms.iMouseEventArgs e, bool isSkip)
        {
            if (!e.IsLeftButton)
            {
                AviationMap.ClearEarliestTimeForNextRender("Sketch Down 1");
                return true;
            }
            if (prio == 0)
            {
                prio = System.Threading.Thread.CurrentThread.Priority;
            }
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;

            Coordinate tc = AvMap.MouseDownProjection.ScreenXYToCoord(e.X, e.Y);

            if (isSkip)
            {
                CurrentLinesCommand = PrevLinesCommand;

                if (CurrentLinesCommand != null)
                {
                    _MoveMouse(smm, tc);
                }
            }
            else
            {
                _BegMouse(smm, tc);

                // When an erase begins, the stroke nearest the press point is erased at once.
                if (_ErasingCommand != null)
                {
                    _InitErase(tc);
                }
            }

            return true;
        }

        /// <summary>
        /// Picks erase or draw from the manager. Either way the new command is added to the sketch
        /// immediately, so a cancelled stroke has to be removed again.
        /// </summary>
        private void _BegMouse(SketchModeManager smm, Coordinate coord)
        {
            _IsErasing = smm.IsErasing;

            if (_IsErasing)
            {
                CurrentLinesCommand = null;

                _ErasingCommand = new SketchCommand_Erase();
                smm.CurrentSketch.AddCommand(_ErasingCommand);
            }
            else
            {
                _ErasingCommand = null;

                CurrentLinesCommand = new SketchCommand_Lines();
                CurrentLinesCommand.AddPathPoint(coord);
                smm.CurrentSketch.AddCommand(CurrentLinesCommand);
                // Only drawn strokes enter _Renders, because erase commands paint nothing live.
                _Renders.Add(CurrentLinesCommand);
            }

            IsLineWidthDirty = true;
        }

        private void _UsedSketch(SketchModeManager smm)
        {
            if (smm.CurrentSketch != null)
            {
                smm.CurrentSketch.WasEdited = true;
            }
        }

        /// <summary>
        /// Returns false when no stroke was active. If an erase was under way, it is kept only when
        /// it hit at least one stroke, and is otherwise removed from the sketch.
        /// </summary>
        public bool HandleMouseUp(SketchModeManager smm, string reason, lorriRo.Forms.iMouseEventArgs e)
        {
            if (!e.IsLeftButton)
                return true;

            if (prio != 0)
            {
                System.Threading.Thread.CurrentThread.Priority = prio;
            }

            if (CurrentLinesCommand == null)
            {
                if (_ErasingCommand != null)
                {
                    if (_ErasingCommand.ErasedCommands.Count >= 1)
                    {
                        _UsedSketch(smm);
                    }
                    else
                    {
                        smm.CurrentSketch.RemoveCommand(_ErasingCommand);
                    }

                    _ErasingCommand = null;
                    AvMap.AllowFastRenderInSketchMode();
                }

                return false;
            }

            // Pushes image combining and the next map render 700 ms past the end of the stroke.
            AvMap.ImageManager.EarliestTimeToCombine = Time.ApplicationTime + Time.FromMilliseconds(700);

            AviationMap.SetEarliestTimeForNextRender("Sketch Up 1", 700);

            Coordinate c = AvMap.MouseDownProjection.ScreenXYToCoord(e.X, e.Y);
            _MoveMouse(smm, c);

            // A stroke is kept only when it has a point, the gesture was not multi-touch, and the
            // last press was not a right press. Otherwise it is removed from the sketch and from
            // _Renders.
            if (CurrentLinesCommand.PathCount >= 1 && !AvMap.IsMultiTouch && !AvMap.IsLastMouseDownRight)
            {
                _UsedSketch(smm);

                CurrentLinesCommand.OnCommandCompleted();

                // The first kept edit clears IsSketchNotEdited and refreshes the map once.
                if (SketchModeManager.Instance.IsSketchNotEdited)
                {
                    SketchModeManager.Instance.IsSketchNotEdited = false;
                    AppContext.MapEventRouter.Refresh();
                }
            }
            else
            {
                CancelCurrentCommand();
            }

            // After a cancel this is null, so a later press with isSkip has nothing to resume.
            PrevLinesCommand = CurrentLinesCommand;

            CurrentLinesCommand = null;

            // 70 ms later, if no new press has begun, the strokes are repainted and the map is
            // refreshed.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), () =>
            {
                if (!AviationMap.Instance.IsMouseDown)
                {
                    RenderCurrentLinesCommands();

                    AppContext.MapEventRouter.Refresh();
                }
            });

            return true;
        }

        /// <summary>
        /// Undoes the add done by _BegMouse. It does nothing when no stroke is in progress.
        /// </summary>
        public void CancelCurrentCommand()
        {
            if (CurrentLinesCommand != null)
            {
                CurrentSketch.RemoveCommand(CurrentLinesCommand);

                _Renders.Remove(CurrentLinesCommand);

                CurrentLinesCommand = null;
            }
        }

        /// <summary>
        /// Marks the nearest non-erased stroke within reach as erased and records it on the erase
        /// command. Nothing happens when no stroke is close enough. _ErasingCommand must be set.
        /// </summary>
        private void _InitErase(Coordinate tc)
        {
            SketchCommand_Lines toDelete = _FindLines(tc);
            if (toDelete != null)
            {
                toDelete.IsErased = true;

                _ErasingCommand.AddEraseCommand(toDelete);
            }
        }

        /// <summary>
        /// Drag while erasing erases under each move and flags the map as changed. Drag while
        /// drawing extends the stroke. Always returns true.
        /// </summary>
        public bool HandleMouseMove(SketchModeManager smm, lorriRo.Forms.iMouseEventArgs e)
        {
            Coordinate e2 = AvMap.MouseDownProjection.ScreenXYToCoord(e.X, e.Y);

            if (_ErasingCommand != null)
            {
                _InitErase(e2);
                AviationMap.Instance.SetMapChanged("Sketch Move 1");
            }
            else if (CurrentLinesCommand != null)
            {
                _MoveMouse(smm, e2);
            }

            return true;
        }

        private void _MoveMouse(SketchModeManager smm, Coordinate co)
        {
            byte pathCount = CurrentLinesCommand.PathCount;
            // Widths are recomputed only while the stroke has fewer than two points.
            if (pathCount < 2)
            {
                this._FindLineWidths(AviationMap.Instance.Scale);
            }

            // When AddPathPoint returns false the stroke is full. It is then closed and a new
            // stroke is started at its final point, so the line continues with no gap, and the
            // current point is added to the new stroke.
            if (!CurrentLinesCommand.AddPathPoint(co))
            {
                CurrentLinesCommand.OnCommandCompleted();

                Coordinate c = CurrentLinesCommand.FinalPathPoint();

                _BegMouse(smm, c);

                CurrentLinesCommand.AddPathPoint(co);
            }

            // The live repaint runs at most once per 70 ms. The clock is refreshed after drawing,
            // so the time spent drawing counts toward that gap.
            if (Time.ApplicationTime > _RenderTimer)
            {
                RenderCurrentLinesCommands();

                Time.UpdateApplicationTime();

                _RenderTimer = Time.ApplicationTime + Time.FromMilliseconds(70);
            }
        }

        /// <summary>
        /// Drops every live and deferred stroke and zeroes the mask, leaving the sketch's commands
        /// untouched.
        /// </summary>
        public void ClearCurrentLinesCommands()
        {
            ClearPixelBuffer();

            _Renders.Clear();

            _Deferred.Clear();
        }

        /// <summary>
        /// Paints strokes straight into the merged image without a full map render: deferred
        /// strokes first, then live ones. It locks the whole Constants-sized area and unlocks it in
        /// finally.
        /// </summary>
        public void RenderCurrentLinesCommands()
        {
            var m = AvMap.ImageManager.MergedImage;
            BitmapData realData = m.LockBits(new System.Drawing.Rectangle(0, 0, Constants.Width, Constants.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
            try
            {
                AvMap.ImageManager.EarliestTimeToCombine = Time.ApplicationTime + Time.FromMilliseconds(700);

                AviationMap.SetEarliestTimeForNextRender("Sketch Move 1", 700);

                _FindLineWidths(_LastScale);

                foreach (var cmd in _Deferred)
                {
                    if (!cmd.IsErased)
                    {
                        cmd.Render(this, AvMap.CurrentMap, realData, _Mask);
                    }
                }

                foreach (SketchCommand_Lines cmd in _Renders)
                {
                    // The stroke still being drawn is skipped until it has two points. Every other
                    // stroke in _Renders is drawn.
                    if (cmd != CurrentLinesCommand || (cmd.PathCount > 1))
                    {
                        cmd.Render(this, AvMap.CurrentMap, realData, _Mask);
                    }
                }
            }
            finally
            {
                if (realData != null)
                {
                    m.UnlockBits(realData);
                }
            }

            AvMap.Presentation.RefreshPresentation("MouseMoved");
        }

        /// <summary>
        /// Sets a reach from the map distance per pixel at the point. It halves the radius while it
        /// is above 32, adding 2 to scaleShift each time, because halving a distance quarters its
        /// square. Example: radius 100 becomes 50 and then 25, with scaleShift 4 and a squared
        /// limit of 625.
        /// </summary>
        private SketchCommand_Lines _FindLines(Coordinate tc)
        {
            SketchCommand_Lines toReturn = null;

            var distancePerPixel = AvMap.ApproxDistancePerPixelX(tc);

            int ptSize = (int)(distancePerPixel.Feet * 5.392919218525256);

            int searchRadius = PixelCount.Near.Value * ptSize;

            int scaleShift = 0;

            while (searchRadius > 32)
            {
                searchRadius >>= 1;
                scaleShift += 2;
            }

            int worstDistance = searchRadius * searchRadius;

            // Clusters below TemplateClusterCount are never searched, so their strokes cannot be
            // erased.
            int firstCluster = CurrentSketch.TemplateClusterCount;

            int clusterCount = CurrentSketch.CommandClusters.Count;

            for (int i = firstCluster; i < clusterCount; ++i)
            {
                foreach (ISketchCommand cmd in CurrentSketch.CommandClusters[i].Commands)
                {
                    var linesCommand = cmd as SketchCommand_Lines;
                    if (linesCommand != null)
                    {
                        if (!linesCommand.IsErased)
                        {
                            var actualDistance = linesCommand.FindDistanceBaseUnitsSquared(tc, scaleShift, ptSize);

                            // The comparison is strict, so when distances tie the earlier stroke
                            // wins.
                            if (actualDistance < worstDistance)
                            {
                                worstDistance = actualDistance;
                                toReturn = linesCommand;
                            }
                        }
                    }
                }
            }

            return toReturn;
        }

        #endregion

        #endregion

        #region IHasOpacity

        /// <summary>
        /// Sketch layers offer no opacity control: inactive, a zero range, no inversion, and
        /// setters that do nothing.
        /// </summary>
        bool IHasOpacity.CanInvertColors => false;

        bool IHasOpacity.IsActive => false;

        int IHasOpacity.MaxOpacity => 0;

        int IHasOpacity.MinOpacity => 0;

        int IHasOpacity.Opacity => 0;

        bool IHasOpacity.AreColorsInverted => false;

        string IHasOpacity.GetCaption()
        {
            return null;
        }
        void IHasOpacity.InvertColors()
        {
        }

        void IHasOpacity.OnOpacityFormClosed()
        {
        }

        void IHasOpacity.SetOpacity(int opacity)
        {
        }

        #endregion

        #endregion
    }
}
