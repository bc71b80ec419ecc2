/*
 * Builds one fixed-layout row for a route waypoint and wires its clicks. The static factory calls
 * the protected constructor, which sizes the row, adds the optional procedure label, the name
 * label, an optional fuel label, a leading image and a trailing button, then formats the name text
 * and styles the row when its waypoint is the in-flight target. The images are loaded once into
 * static fields shared by every row, and the theme properties are re-read from the night-mode flag
 * each time. Clicks on the image, or near the name's left edge, raise Activated with the waypoint;
 * other label clicks close the panel and open the airport or move the map.
 */
using lorriRo;
using System;
using System.Linq;
using System.Drawing;

    partial class RoutePanel
    {
        public partial class LayoutMetrics : ControlBase
        {
            protected PushButton plateButton;
            protected ImageLayer2 imageItem;
            protected LabelLayer procedureLabel, nameLabel, fuelLabel;
            public static ThemeBrush BackgroundBrush
            {
                // Brush and colors depend on AppState.IsNightMode each time they are read, so
                // rows built at different moments can differ.
                get { return (AppState.IsNightMode ? ThemeBrush.GetOrCreateFromColor(Color.FromArgb(20, 70, 20)) : ThemeBrush.GetOrCreateFromColor(Color.FromArgb(220, 255, 200))); }
            }
            /// <summary>
            /// FrameBrush and FramePen supply the fill strip and outline that the constructor adds
            /// only to the active row.
            /// </summary>
            public static ThemeBrush FrameBrush
            {
                get { return (AppState.IsNightMode ? ColorPalette.Purple : ColorPalette.Magenta); }
            }
            public static ThemedPen FramePen
            {
                get { return (AppState.IsNightMode ? MapStyleCatalog.PurplePen3 : MapStyleCatalog.MagentaPen3); }
            }
            public static iColor TextHighlight
            {
                get { return (AppState.IsNightMode ? iColors.Red_Paler : iColors.Red_Darker); }
            }
            private Waypoint currentWaypoint;
            /// <summary>
            /// Only entry point for outside code, since the constructor is protected; minHeight can
            /// raise the row's height but never lower it.
            /// </summary>
            public static LayoutMetrics Create(Waypoint waypoint, FieldNotifier notifier, int minHeight)
            {
                return new LayoutMetrics(waypoint, notifier, minHeight);
            }
            public event TagChangedHandler Activated
            {
                add { activatedHandlers += value; }
                remove { activatedHandlers -= value; }
            }
            /// <summary>
            /// Backing delegate for Activated, kept private so that OnActivated is where
            /// subscribers are invoked.
            /// </summary>
            private TagChangedHandler activatedHandlers;
            /// <summary>
            /// The row itself always reports not selectable and ignores assignments; only the image
            /// item is made selectable.
            /// </summary>
            public override bool IsSelectable
            {
                get { return false; }
                set { }
            }
            private static iColor highlightColor;
            private static ThemeBrush selectedBrush;
            private static AlphaBitmap closeIcon;
            private static Bitmap normalImage, highlightImage;
            public static int BorderWidth;
            private static BitmapFont normalStyle;
            private static BitmapFont hoverStyle;
            private static BitmapFont detailFont;
            /// <summary>
            /// Base row height; the constructor adds 20 for take-off rows and then enforces
            /// minHeight, so 56 becomes 76, or 90 if minHeight is 90.
            /// </summary>
            public static int GetRowHeight()
            {
                return (56);
            }
            /// <summary>
            /// The null check on normalImage makes the load happen once for all rows, because both
            /// bitmaps live in static fields.
            /// </summary>
            private void LoadImages()
            {
                if (normalImage == null)
                {
                    normalImage = Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(133014));
                    highlightImage = Bitmaps.LoadFromFile(Constants.ImagesDir + StringTable.Lookup(133089));
                }
            }
            public override int Height
            {
                get { return base.Height; }

                set
                {
                    // Relayout only on a real change, so setting the same height again does no
                    // work.
                    if (Height != value)
                    {
                        base.Height = value;
                        LayoutChildren();
                    }
                }
            }

            /// <summary>
            /// Each group goes to ArrangeControls separately with the current Height, image first,
            /// then the labels, then the button; fuelLabel and procedureLabel may be null here.
            /// </summary>
            private void LayoutChildren()
            {
                ArrangeControls(Height, new ControlBase[] { imageItem });
                ArrangeControls(Height, new ControlBase[] { procedureLabel, nameLabel, fuelLabel });
                ArrangeControls(Height, new ControlBase[] { plateButton });
            }
            private ImageLayer2 BuildImageItem(int top)
            {
                // Night mode shows the highlight bitmap, but the constructor places text after
                // normalImage.Width in either mode.
                var img = (AppState.IsNightMode ? highlightImage : normalImage);
                int left = 2;
                var rect = new Rectangle(left, top, img.Width, img.Height);
                imageItem = AddChild<ImageLayer2>(new ImageLayer2(rect, null));
                imageItem.Click += OnActivated;
                imageItem.ImageBitmap = img;
                imageItem.IsSelectable = true;
                return (imageItem);
            }
            public override string ToString()
            {
                return StringTable.Lookup(133106) + currentWaypoint + StringTable.Lookup(36245) + Bounds + StringTable.Lookup(36248);
            }
            /// <summary>
            /// Order matters: images must be loaded before normalImage.Width is read, and
            /// Initialize must run before Width is used for label widths and button placement.
            /// </summary>
            protected LayoutMetrics(Waypoint waypoint, FieldNotifier notifier, int minHeight)
            {
                this.currentWaypoint = waypoint;
                Notifier = notifier;

                LoadImages();

                string procedureText = null;
                // A procedure line appears only when the waypoint has both a previous waypoint and
                // a procedure owner, so the first waypoint of a route never gets one.
                if (currentWaypoint.PreviousWaypoint != null && currentWaypoint.ProcedureOwner != null)
                {
                    procedureText = currentWaypoint.ProcedureOwner.Airport.ObjectCode + StringTable.Lookup(44962) + currentWaypoint.ProcedureOwner.PlateType;
                }
                var left = 3 + normalImage.Width;
                var isTakeOff = currentWaypoint.PreviousWaypoint != null && currentWaypoint.IsTakeOffLocation;
                var height = GetRowHeight();
                if (isTakeOff)
                    height += 20;
                if (height < minHeight)
                    height = minHeight;
                Initialize(null, null, new Rectangle(1, 1, RoutePanel.detailWidth, height), null, null);
                var top = 4;
                int width = Width - 57;
                // With a procedure line the name label starts at that label's bottom; otherwise it
                // sits at top 4.
                if (procedureText != null)
                {
                    procedureLabel = AddLabel(new LabelLayer(procedureText, new Rectangle(left, top, width, 25), 0, detailFont, null, ForeColor));
                    top = procedureLabel.Bottom;
                }
                nameLabel = AddLabel(new LabelLayer(StringTable.Lookup(132134), new Rectangle(left, top, width, 46), 0, hoverStyle, null, ForeColor));
                // The fuel label goes 40 pixels below the name label's top, regardless of the name
                // label's 46-pixel box.
                top += 40;
                if (isTakeOff)
                {
                    // Take-off rows get a clickable line whose text depends on whether the
                    // waypoint is a fuel stop.
                    var r = (currentWaypoint.IsFuelStop ? StringTable.Lookup(133059) : StringTable.Lookup(133113));
                    fuelLabel = AddLabel(new LabelLayer(r, new Rectangle(left, top, 314, 23), 0, detailFont, null, highlightColor));
                    fuelLabel.IsHighlighted = true;
                    fuelLabel.Click += OnLinkClick;
                }
                BuildImageItem(8);

                plateButton = AddButton(new PushButton(StringTable.Lookup(132238), new Rectangle(Width - closeIcon.Width - 9, nameLabel.Top, closeIcon.Width + 4, closeIcon.Height + 4), null));
                plateButton.Image = closeIcon;
                plateButton.Click += CheckAndInsertWaypoint;
                var text = currentWaypoint.DisplayName;
                // Truncation estimates characters from label width: a 230-pixel label at 11.5
                // pixels per character allows 20, so a longer name keeps 18 characters plus the
                // suffix.
                var maxChars = (int)Math.Round(nameLabel.Width / (FontScaling.isHighDensity ? 13f : 11.5f));
                if (text.Length > maxChars)
                    text = text.Substring(0, maxChars - 2) + StringTable.Lookup(43433);
                if (currentWaypoint.Type == Waypoint.WaypointType.Navaid)
                {
                    var navaid = NavDB.Find.NavaidById(currentWaypoint.ObjectShortName);
                    // The frequency is appended only if a navaid with that id is found, has a
                    // frequency, and lies within the squared-distance limit of the waypoint.
                    if (navaid != null && !string.IsNullOrEmpty(navaid.Frequency) && Utilities.Geo.FindDistance_SquaredUnits(currentWaypoint.Location, navaid.Location) < 999999L)
                    {
                        text = text + StringTable.Lookup(132241) + navaid.Frequency + StringTable.Lookup(36853);
                    }
                }
                // Active means this waypoint is the flight plan's current target while the flight
                // phase is in flight.
                var isActive = plateButton != null && currentWaypoint == AppState.ActiveFlightPlan.CurrentTargetWaypoint && FlightPhaseManager.Instance.IsInFlight;
                if (isActive)
                {
                    text = StringTable.Lookup(38036) + text + StringTable.Lookup(38036);
                    plateButton.Highlighted = true;
                    // Two layers mark the active row: a 4-pixel strip filled with FrameBrush just
                    // right of BorderWidth, and an outline drawn with FramePen.
                    AddChild<OutlinedLayer>(new OutlinedLayer(new Rectangle(BorderWidth + 1, 1, 4, Height - 2), FrameBrush));
                    var frame = AddChild<OutlinedLayer>(new OutlinedLayer(new Rectangle(BorderWidth + 2, 2, Width - 5 - BorderWidth, Height - 5), null));
                    frame.OutlinePen = FramePen;
                    // This assignment replaces the bounds given at construction, making the
                    // outline Width-3-BorderWidth wide and Height-3 tall.
                    frame.Bounds = new Rectangle(BorderWidth + 1, 1, Width - 3 - BorderWidth, Height - 3);
                }
                // The fly-over prefix is added after the active markers, so it sits outside them.
                if (currentWaypoint.IsFlyOverPoint)
                    text = StringTable.Lookup(7306) + text;
                nameLabel.Text = text;
                nameLabel.Notifier = Notifier;
                nameLabel.Font = normalStyle;
                nameLabel.ForeColor = iColors.UI.TextLink;
                nameLabel.IsHighlighted = true;
                if (procedureLabel != null)
                {
                    procedureLabel.IsHighlighted = true;
                    procedureLabel.Click += OnLinkClick;
                }
                nameLabel.Click += OnLinkClick;
                // When no target waypoint is set, flight info is refreshed before the row
                // finishes.
                if (AppState.ActiveFlightPlan.CurrentTargetWaypoint == null)
                    AppState.FlightInfo.EnsureUpdated();
                if (plateButton != null)
                    plateButton.Tag = currentWaypoint;
                if (isActive)
                {
                    // Only the first active row built claims the shared slot; later ones leave it
                    // unchanged.
                    if (RoutePanel.ActiveLabel == null)
                        RoutePanel.ActiveLabel = this;
                    nameLabel.ForeColor = TextHighlight;
                    Background = BackgroundBrush;
                }
                else if (currentWaypoint.ProcedureOwner != null)
                {
                    Background = ColorPalette.GrayLighter2;
                }
                LayoutChildren();
            }
            /// <summary>
            /// Exceptions from subscribers are logged through the rate-limited error log and not
            /// passed back to the click dispatch.
            /// </summary>
            private void OnActivated(ControlBase sender, Point location)
            {
                try
                {
                    if (activatedHandlers != null) activatedHandlers(currentWaypoint);
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited(StringTable.Lookup(133071), ex);
                }
            }
            private void OnLinkClick(ControlBase sender, Point location)
            {
                // A click in the first 24 pixels of the name label counts as a click on the image
                // and raises Activated.
                if (sender == nameLabel && location.X < nameLabel.Left + 24)
                {
                    OnActivated(imageItem, location);
                    return;
                }
                if (currentWaypoint.HasAssociatedAirport)
                {
                    var context = new MarkerContext();
                    context.Owner = this;
                    context.Header = NavDB.Find.AirportByCode(currentWaypoint.ObjectCode);
                    // An invalid airport lookup stops here, so the panel stays open.
                    if (!context.Header.IsValid) return;
                    if (RoutePanel.Instance != null) RoutePanel.Instance.Close();
                    // Forward is deferred to the next tick, so it runs after the close above.
                    Platform.Instance.ExecuteOnNextTick(context.Forward);
                    return;
                }
                if (RoutePanel.Instance != null) RoutePanel.Instance.Close();
                // Without an associated airport, the panel closes and the map is cropped to show
                // the aircraft and this waypoint.
                AviationMap.Instance.CropScreenToOwnshipAndPoint(currentWaypoint.Location, true, currentWaypoint);
            }
            /// <summary>
            /// Closes the panel, if one exists, before opening the airport through the settings.
            /// </summary>
            private void ShowAirportHeader(Airport.Header header)
            {
                var panel = RoutePanel.Instance;
                if (panel != null) RoutePanel.Instance.Close();
                AppServices.AppSettings.OpenAirport(header, true);
            }
        }
    }
