/*
 * Sets up a map layer for navaids and holds the shared static state its drawing relies on. That
 * state includes navaid and fix icon bitmaps, the navaid sector tree read from a data file, fix
 * highlight and route lists, and label colors. Constructing a layer records it as the static
 * Instance, loads the sector tree on first construction and loads the icons once through
 * InitIcons. ShowFixes decides from the search flag, the app settings, the map mode and the zoom
 * level whether fixes are drawn.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;

namespace lorriRo
{
    public partial class NavDB
    {
        public partial class NavaidLayer : Map.VectorLayer, AviationMap.IClickableLayer
        {
            #region Static fields
            /// <summary>
            /// Indexed the same way as the names passed to CreateIconSet, so slot 0, built from an
            /// empty name, stays null.
            /// </summary>
            static AlphaBitmap[] LargeNavaidIcons;
            static AlphaBitmap[] SmallNavaidIcons;
            public static AlphaBitmap s_SmallFixIcon;
            static AlphaBitmap FixIcon;
            static NavaidLayer currentInstance;
            public static bool IsCurrentlySearchingForFixes;
            public static lorriRo.Data.SectorTree<NavaidStub> NavaidsData;
            public static FixInfo HighlightedFix;
            public static List<FixInfo.SearchResult> FixesInRoute;
            public static bool IsHighlightLineFromBottom;
            public static iColor s_TextColor;
            public static iColor s_TextColorOutline;
            #endregion
            #region Instance fields
            int LastRenderZoomLevel = -1;
            List<NavaidStub> NearbyNavaids = new List<NavaidStub>();
            List<System.Drawing.Rectangle> RenderedFixBounds = new List<System.Drawing.Rectangle>();
            int FixSearchZoomLevel = -1;
            public List<FixInfo.SearchResult> FixesFound = new List<FixInfo.SearchResult>();
            List<NavaidStub> MetaDataLock = new List<NavaidStub>();
            public AviationMap.VectorLayerType MapLayerType;
            GeoRectangle NavaidSearchArea;
            BitmapFont NavaidLabelFont;
            GeoRectangle FixSearchArea;
            Time NextFixSearchTime;
            #endregion
            #region Static methods
            /// <summary>
            /// Loads icons only while LargeNavaidIcons is still null, so later calls do nothing;
            /// all four icon sets are created together inside that single check.
            /// </summary>
            public static void InitIcons()
            {
                if (LargeNavaidIcons == null)
                {
                    LargeNavaidIcons = CreateIconSet(true, "", "Composite-w-DME", "NDB", "Radar", "VORor-TACAN");
                    SmallNavaidIcons = CreateIconSet(false, "", "Composite-w-DME", "NDB", "Radar", "VORor-TACAN");
                    FixIcon = new AlphaBitmap(s_DataDir + @"Images/Lorriro.banner2_blue.bmp", s_DataDir + @"Images/Lorriro.banner2.bmp");
                    s_SmallFixIcon = new AlphaBitmap(s_DataDir + @"Images/Lorriro.banner2.bmp", s_DataDir + @"Images/FixesNav20.bmp");
                }
            }
            #endregion
            #region Static properties
            /// <summary>
            /// Checks run in order: an active fix search forces true, then the setting can hide
            /// fixes, vector mode shows them, non-IFR mode hides them, and IFR mode shows them only
            /// below zoom 14, so zoom 13 shows fixes and zoom 14 hides them.
            /// </summary>
            public static bool ShowFixes
            {
                get
                {
                    if (IsCurrentlySearchingForFixes) return true;
                    if (!AppState.AppSettings.ShowFixesOnMap)
                        return false;
                    if (AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector) return true;
                    if (!AviationMap.Instance.IsIFRMode) return false;
                    return AviationMap.Instance.ZoomLevel < 14;
                }
            }
            #endregion
            #region Static fields

            public static bool AreFixesShown;

            static string s_DataDir;
            #endregion
            #region Constructor

            /// <summary>
            /// Each new layer replaces the static Instance. The navaid sector tree is static and is
            /// loaded from Navaids_6_5.dmap only while it is still null, so every later layer
            /// shares the same tree.
            /// </summary>
            public NavaidLayer(AviationMap.VectorLayerType layerType)
                : base(Map.VectorLayer.Type.Navaids)
            {
                MapLayerType = layerType;
                this.MeasureRenderTime = true;
                Instance = this;
                if (NavaidsData == null)
                {
                    string file = Constants.DataDir + "/Navaids_6_5.dmap";
                    NavaidsData = lorriRo.Data.SectorTree<NavaidStub>.CreateFromFile(StringTable.Lookup(1378), file, new NavaidSerializer(), false, null);
                }
                Enabled = true;

                InitIcons();
            }
            #endregion

            #region Static methods
            public static NavaidLayer Instance
            {
                get
                {
                    return currentInstance;
                }
                private set
                {
                    currentInstance = value;
                }
            }
            #endregion


            #region Private methods

            /// <summary>
            /// Builds one image and key bitmap pair per name, adding a -Small suffix for small
            /// icons; for example, NDB with large false gives NDB-Small.bmp and NDB-Small-Key.bmp
            /// under s_DataDir. An empty or null name leaves a null at its index, which keeps the
            /// array indexes aligned with the names.
            /// </summary>
            static AlphaBitmap[] CreateIconSet(bool large, params string[] names)
            {
                string suffix = large ? "" : "-Small";
                AlphaBitmap[] bitmaps = new AlphaBitmap[names.Length];
                for (int n = 0; n < names.Length; n++)
                {
                    string name = names[n];
                    if (string.IsNullOrEmpty(name)) continue;
                    bitmaps[n] = new AlphaBitmap(s_DataDir + name + suffix + ".bmp", s_DataDir + name + suffix + "-Key.bmp");
                }
                return bitmaps;
            }

            #endregion
        }
    }
}
