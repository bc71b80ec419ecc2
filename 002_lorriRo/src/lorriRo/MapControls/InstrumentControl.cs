/*
 * Base class for the small on-map instrument tiles. Each tile shows a label, a large value and an
 * optional sub-value, and Render draws them over a cached background bitmap into a shared overlay
 * layer. CreateByType builds at most one control per InstrumentType and caches it.
 * InitializeControl must run before Render, because it creates the static background caches and
 * sets Size and _finalImage. The Visible getter folds relevance, the global hide flag and config
 * mode into myVisible. In config mode a static selected instrument is tracked, and mouse handlers
 * drag draggable tiles on a 10-pixel grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using static lorriRo.NavDB;
using static lorriRo.NavDB.NavaidLayer;
using lorriRo.Vision3D;

namespace lorriRo.MapControls
{
	using System.Linq;

	/// <summary>
	/// Subclasses supply the label and value text through LabelText and GetInstrumentText. This
	/// class handles layout, colours, selection and dragging.
	/// </summary>
	public abstract class InstrumentControl : MapControl
	{
		/// <summary>
		/// Global switch read by the Visible getter. While true, a tile shows only in config mode,
		/// and only if IsVisibleInConfigMode allows it.
		/// </summary>
		public static bool HideAllInstruments = false;
		protected AlphaBitmap _finalImage;
		/// <summary>
		/// Press point plus the control's Location at press time. OnMouseMove subtracts it from
		/// incoming coordinates to get the drag delta.
		/// </summary>
		private Point mouseLocationWhenClicked;

		public InstrumentInfo Info;
		private bool _isShowing;
		/// <summary>
		/// Re-entrancy guard: ApplyVisibility may read Visible again, and that nested read must not
		/// reapply visibility.
		/// </summary>
		private bool myUpdatingVisibilityNow = false;
		/// <summary>
		/// Last visibility passed to ApplyVisibility. It changes only when the Visible getter runs,
		/// so IsActive can lag until Visible is read.
		/// </summary>
		private bool myVisible;
		/// <summary>
		/// Background caches keyed by colour, one for each Info.Size. They stay null until the
		/// first InitializeControl, so CreateBackgroundBitmap must not run before that.
		/// </summary>
		private static Dictionary<InstrumentColor,AlphaBitmap> s_Backgrounds = null;

		private static Dictionary<InstrumentColor,AlphaBitmap> s_BackgroundHides = null;
		/// <summary>
		/// Both arrays are indexed by (int)Info.Color and have six entries, so colour values must
		/// fall in 0..5.
		/// </summary>
		private static iColor[] s_BgColorOptions;
		private static iColor[] s_BgOutlineColorOptions;
		private static InstrumentControl s_SelectedInstrument;
		private Point myOriginalLocation;
		private bool myMoveOccurred;
		/// <summary>
		/// Until this time, about 300 ms after a press, a larger move is needed to start a drag, so
		/// small jitter during a click does not move the tile.
		/// </summary>
		private Time myMoveExpiration;
		protected AlphaBitmap _backgroundImage;
		/// <summary>
		/// Set once text drawing throws. From then on Render draws only the background for this
		/// instance.
		/// </summary>
		private bool myPreventFurtherDrawing;

		public abstract string LabelText { get; }
		public abstract string InstrumentName { get; }
		public abstract void GetInstrumentText(ref string text, ref string subText);

		public abstract bool IsRelevant { get; }

		public virtual int MaxSize { get { return 1; } }

		public virtual bool IsVisibleInConfigMode { get { return true; } }
		public virtual InstrumentControl Owner { get { return this; } }

		public bool IsShowing
		{
			get { return _isShowing; }
			protected set { _isShowing = value; }
		}

		public virtual void OnInstrumentAdded()
		{
			IsShowing = true;
		}

		public virtual void OnInstrumentRemoved()
		{
			IsShowing = false;
		}

		public virtual bool IsActive { get { return myVisible; } }

		public override bool Visible
		{
			get
			{
				// Normal visibility needs the base flag, relevance and no global hide. Config mode
				// can show the tile regardless of those.
				bool show_normal = base.Visible && IsRelevant && !HideAllInstruments;

				bool new_visible = show_normal || (AppState.IsInstrumentConfigMode && IsVisibleInConfigMode);

				// A nested read while ApplyVisibility runs returns the computed value without side
				// effects.
				if (myUpdatingVisibilityNow)
					return new_visible;

				try
				{
					myUpdatingVisibilityNow = true;
					if (new_visible != myVisible)
					{
						myVisible = new_visible;
						ApplyVisibility();
					}
				}
				finally
				{
					myUpdatingVisibilityNow = false;
				}
				return new_visible;
			}
			set { base.Visible = value; }
		}

		public virtual bool IsDraggable { get { return false; } }

		/// <summary>
		/// Text colours per InstrumentColor: the first and last options use the light pair and the
		/// middle four use black. All outlines use the same grey pair.
		/// </summary>
		static InstrumentControl()
		{
			HideAllInstruments = false;

			var lt = new iColor(iColors.White, iColors.Gray_MedLight);
			var dark = (iColor)iColors.Black;
			var gg = new iColor(iColors.Gray_Lighter3, iColors.Gray);

			var c = new[] { lt, dark, dark, dark, dark, lt };
			s_BgColorOptions = c;
			var d = new[] { gg, gg, gg, gg, gg, gg };
			s_BgOutlineColorOptions = d;
		}

		public static InstrumentControl SelectedInstrument
		{
			get { return s_SelectedInstrument; }
			set
			{
				// Assigning the current selection again does nothing, so InitializeControl is not
				// rerun needlessly.
				if (s_SelectedInstrument == value)
					return;

				if (s_SelectedInstrument != null)
				{
					// The old selection is marked dirty so its next Render redraws the tile
					// without the selection rectangle.
					s_SelectedInstrument.IsDirty = true;
					s_SelectedInstrument.OnDeselectedInConfigMode();
				}

				Log.Info("SelectedInstrument old={0}, new={1}", s_SelectedInstrument, value);

				s_SelectedInstrument = value;
				if (s_SelectedInstrument != null)
				{
					// The newly selected tile is reinitialised, which reloads its background and
					// overlay for its current Info.Size and Info.Color.
					s_SelectedInstrument.InitializeControl();
					s_SelectedInstrument.IsDirty = true;
				}

			}
		}

		public bool IsSelected
		{
			get { return s_SelectedInstrument == this; }
		}

		public override void OnMouseDown(MapControl mapControl, int x, int y)
		{
			// Captured before base.OnMouseDown, which may change the selection.
			var bWasAlreadySelected = IsSelected;
			myOriginalLocation = Location;
			mouseLocationWhenClicked = new Point(x + (Location.X), y + (Location.Y));
			myMoveOccurred = false;
			// Starts the 300 ms window in which OnMouseMove demands the larger drag threshold.
			myMoveExpiration = Time.ApplicationTime + Time.FromMilliseconds(300);
			base.OnMouseDown(mapControl, x, y);

			// ClickInConfigExpiration is cleared only when pressing a tile that was not already
			// selected.
			if (!bWasAlreadySelected)
				ClickInConfigExpiration = Time.Null;
		}

		public override void OnMouseMove(MapControl mapControl, int x, int y)
		{
			int changeY;
			bool dragMove;

			base.OnMouseMove(mapControl, x, y);

			if (!IsDraggable)
				return;

			var changeX = x - mouseLocationWhenClicked.X;
			changeY = y - mouseLocationWhenClicked.Y;
			dragMove = myMoveOccurred;

			if (!myMoveOccurred)
			{
				// Drag threshold: 30 pixels in compact layout, otherwise 40, within 300 ms of the
				// press, then 5. For example, a 12-pixel move starts a drag only after the window
				// expires.
				var MinMove = Constants.IsCompactLayout ? 30 : 40;
				if (Time.ApplicationTime >= myMoveExpiration)
					MinMove = 5;

				if (Math.Abs(changeX) >= MinMove || Math.Abs(changeY) >= MinMove)
				{
					dragMove = true;
					myMoveOccurred = true;
				}
			}

			if (!dragMove)
				return;

			// Example: original (123, 47) moved by (+18, -9) gives (141, 38), which snaps to (140,
			// 30). The clamp then keeps the whole tile on screen.
			var location = myOriginalLocation;
			location.Y += changeY;
			location.X += changeX;
			location.Y = (10 * (location.Y / 10));
			location.X = (10 * (location.X / 10));

			location.X = MathUtil.Clamp(location.X, 0, Constants.Width - Size.Width);
			location.Y = MathUtil.Clamp(location.Y, 0, Constants.Height - Size.Height);
			
			// If snapping leaves the tile in place, nothing is marked dirty and the next click is
			// not disqualified.
			if (location == Location)
				return;

			// Marks the next click as disqualified once the tile has actually moved.
			IsNextClickDisqualified = true;
			Location = location;
			IsDirty = true;
		}

		/// <summary>
		/// Returns the cached control for the type, or creates one on first use. A null result is
		/// cached too, so a type refused once keeps returning null. If _CreateByType throws,
		/// nothing is cached.
		/// </summary>
		public static InstrumentControl CreateByType(InstrumentType infoType)
		{
			InstrumentControl s_Instance;

			if (!s_Instances.TryGetValue(infoType, out s_Instance))
			{
				// create and add to the list
				s_Instance = _CreateByType(infoType);
				s_Instances.Add(infoType, s_Instance);
			}
			return s_Instance;
		}
		
		/// <summary>
		/// Type-to-control cache filled only by CreateByType.
		/// </summary>
		private static readonly Dictionary<InstrumentType,InstrumentControl> s_Instances = new Dictionary<InstrumentType,InstrumentControl>();

		public static InstrumentControl _CreateByType(InstrumentType type)
		{
			bool is3dEnabled = EFIS.Instance.IsEnabled;
			// Relies on enum ordering: every type numerically between AltitudeTape and View3D is
			// refused while EFIS is disabled.
			if (!is3dEnabled && type >= InstrumentType.AltitudeTape && type <= InstrumentType.View3D)
			{
				Log.Error(@"UPDATE CreateByType, not showing type {0}", type);
				return null;
			}

			switch(type)
			{
				case InstrumentType.Altitude:
					return new AltitudeInstrument();

				case InstrumentType.AltitudeAGL:
					return new AltitudeAGLInstrument();

				case InstrumentType.FlightTime:
					return new FlightTimeInstrument();

				case InstrumentType.Course:
					return new CourseInstrument();

				case InstrumentType.Speed:
					return new SpeedInstrument();

				case InstrumentType.FixQuality:
					return new FixQualityInstrument();

				case InstrumentType.Bearing:
					return new BearingInstrument();

				case InstrumentType.BearingFinal:
					return new BearingFinalInstrument();

				case InstrumentType.Turn:
					return new TurnInstrument();

				case InstrumentType.TurnTimer:
					return new TurnTimerInstrument();

				case InstrumentType.XTE:
					return new XTE_Instrument();

				case InstrumentType.VMG:
					return new VMG_Instrument();

				case InstrumentType.CourseTape:
					return new CourseTapeControl();

				case InstrumentType.ETAFinal:
					return new ETAFinalInstrument();

				case InstrumentType.ETAWaypoint:
					return new ETAWaypointInstrument();

				case InstrumentType.ETEFinal:
					return new ETEFinalInstrument();

				case InstrumentType.ETEWaypoint:
					return new ETEWaypointInstrument();

				case InstrumentType.Waypoint:
					return new WaypointNameInstrument();

				case InstrumentType.Final:
					return new FinalNameInstrument();

				case InstrumentType.DistFinal:
					return new DistFinalInstrument();

				case InstrumentType.DistWaypoint:
					return new DistWaypointInstrument();

				case InstrumentType.Time:
					return new TimeInstrument();

				case InstrumentType.VerticalSpeedToTarget:
					return new VerticalSpeedToTargetInstrument();

				case InstrumentType.VerticalSpeed:
					return new VerticalSpeedInstrument();

				case InstrumentType.VerticalProfile:
					return new VerticalProfileControl();

				// Gauge types return a shared static Instance rather than a new object. CDI and
				// HSI both map to HSI_Gauge.Instance, so their cache entries hold the same
				// control.
				case InstrumentType.Speedometer:
					return GroundSpeedInstrument.Instance;

				case InstrumentType.Altimeter:
					return AltimeterGauge.Instance;

				case InstrumentType.TurnRateIndicator:
					return TurnIndicatorGauge.Instance;

				case InstrumentType.VerticalSpeedometer:
					return VerticalSpeedGauge.Instance;

				case InstrumentType.CDI:
					return HSI_Gauge.Instance;

				case InstrumentType.HSI:
					return HSI_Gauge.Instance;

				case InstrumentType.ArtificialHorizon:
					return HorizonInstrument.Instance;

				case InstrumentType.AdsbStatus:
					return new AdsbStatusInstrument();

				case InstrumentType.TrafficInstrument:
					return TrafficRadar.Instance;

				case InstrumentType.TrafficStatus:
					return new TrafficStatusInstrument();

				case InstrumentType.AltSetting:
					return new AltSettingInstrument();

				case InstrumentType.PressureAlt:
					return new PressureAltitudeInstrument();

				case InstrumentType.TargetAltitude:
					return new TargetAltitudeInstrument();

				case InstrumentType.CurrentLocation:
					return new CurrentLocationInstrument();

				// Each timer type gets its own TimerInstrument, constructed with the type it
				// serves.
				case InstrumentType.Timer1:
					return new CountdownTimer.TimerInstrument(InstrumentType.Timer1);

				case InstrumentType.Timer2:
					return new CountdownTimer.TimerInstrument(InstrumentType.Timer2);

				case InstrumentType.Timer3:
					return new CountdownTimer.TimerInstrument(InstrumentType.Timer3);

				case InstrumentType.Timer4:
					return new CountdownTimer.TimerInstrument(InstrumentType.Timer4);

				case InstrumentType.Timer5:
					return new CountdownTimer.TimerInstrument(InstrumentType.Timer5);

				case InstrumentType.BatteryLevel:
					return new BatteryLevel();

				case InstrumentType.GrndSpdTape:
					return new GroundSpeedTape();

				case InstrumentType.AltitudeTape:
					return new AltitudeTape();

				case InstrumentType.VertSpdTape:
					return new VerticalSpeedTape();

				case InstrumentType.AngleOfAttack:
					return new AngleOfAttackGauge();

				case InstrumentType.AirTemp:
					return new AirTemp();

				case InstrumentType.View3D:
					return Create3dInstrument(InstrumentType.View3D);

				case InstrumentType.EfisToggle:
					return Create3dInstrument(InstrumentType.EfisToggle);

				// Any type without a case, including unrecognised numeric values, throws instead
				// of returning null.
				default:
					throw new Exception("Unrecognized instrument type: "+type);
			}
		}

		/// <summary>
		/// Returns null unless EFIS is enabled and elevation data exists. The caller caches that
		/// null under the type.
		/// </summary>
		private static InstrumentControl Create3dInstrument( InstrumentType type )
		{
			bool is3dEnabled = EFIS.Instance.IsEnabled;
			if (!is3dEnabled || !Constants.DoesElevationsDataExist)
				return null;

			if (type == InstrumentType.View3D)
				return new View3DPanel();
			else if( type == InstrumentType.EfisToggle )
				return new EfisToggle();
			else
				throw new Exception("Unrecognized instrument type: " + type);
		}

		public virtual void OnMoved()
		{
		}

		/// <summary>
		/// Keeps a tile inside the screen while leaving reserved margins. Unless instrument panel
		/// mode is on, short tiles (under 100 px) that reach into the bottom 228 pixels (3 × 76)
		/// are kept 80 pixels from both sides. A tile spanning x &lt; 299 or reaching past Width −
		/// 299 also keeps the bottom 77 pixels free.
		/// </summary>
		public override void ClampToValidPosition()
		{
			var loc = Location;
			var x = loc.X;
			var y = loc.Y;

			var reserve = 76;
			var offset = 80;
			var minX = 0;
			var offRight = 0;
			var bottomReserve = reserve + 1;
			var leftLimit = 4 * reserve - 5;
			var rightLimit = Constants.Width - leftLimit;
			var reserveRows = 0;

			// in the instrument panel mode we don't need a margin at the bottom
			if (!AppState.Map.IsInstrumentPanelMode)
				reserveRows = 3;

			var maxBottom = Constants.Height - reserve * reserveRows;
			var maxBottom2 = Constants.Height - (AppState.Map.IsInstrumentPanelMode ? 0 : reserve * 3);

			var bottom = y + Size.Height;
			var right = x + Size.Width;
			if (Size.Height < 100)
			{
				if (bottom > maxBottom)
					offRight = offset;

				if (bottom > maxBottom2)
					minX = offset;
			}

			// Tiles lying fully within [299, Width − 299] horizontally need no bottom reserve and
			// may reach the bottom edge.
			if (x >= leftLimit && right <= rightLimit)
				bottomReserve = 0;

			var xMax = Constants.Width - Size.Width - offRight;
			var yMax = Constants.Height - Size.Height - bottomReserve;

			// The course tape may hang half its width off either side and needs no bottom reserve.
			if (this is CourseTapeControl)
			{
				minX = -(Size.Width / 2);
				xMax = Constants.Width - (Size.Width / 2);
				yMax = Constants.Height - Size.Height;
			}
			MathUtil.Clamp(ref x, minX, xMax);
			MathUtil.Clamp(ref y, 0, yMax);

			// clamping can change our location, so apply it only when it differs
			if (x != Location.X || y != Location.Y)
				Location = new Point(x, y);
		}

		#region Text utilities
		/// <summary>
		/// Converts knots for the configured distance unit and rounds to whole numbers with N0.
		/// Example: 100 kt gives "115" mph, "185" kph, or "100" kt. A null speed gives "---" with
		/// an empty unit.
		/// </summary>
		public void GetSpeedText(Speed? speed, ref string text, ref string type)
		{

			if (speed.HasValue)
			{
				if (AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
				{
					var mph = speed.Value.Knots * 1.15077945;
					text = mph.ToString(@"N0");
					type = "mph";
				}
				else if (AppState.AppSettings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers)
				{
					var kmh = speed.Value.Knots * 1.852;
					text = kmh.ToString(@"N0");
					type = "kph";
				}
				else
				{
					text = speed.Value.Knots.ToString(@"N0");
					type = "kt";
				}

			}
			else
			{
				text = @"---";
				type = "";
			}
		}
		#endregion

		#region Rendering and Images  /////////////////////////////////

		/// <summary>
		/// Loads a background per colour and per hide flag at most once, then reuses it for every
		/// instance. In compact layout the hidden variant's file name gets a "_2" suffix.
		/// </summary>
		private static AlphaBitmap CreateBackgroundBitmap(InstrumentColor c, bool hideBackground)
		{ 
			AlphaBitmap r;
			var lookup = hideBackground ? s_BackgroundHides : s_Backgrounds;

			if (!lookup.TryGetValue(c, out r))
			{
				var hideFile = "";
				if (hideBackground && Constants.IsCompactLayout)
					hideFile = "_2";

				var file = "Instrument_Back_" + (hideBackground ? StringTable.Lookup(240463) : "") + StringTable.Lookup(54255) + c + hideFile + ".png";
				r = new AlphaBitmap(file, Bitmaps.LoadFromFile(Constants.ImagesDir + file));
				r.UsesNightModeBitmap = true;

				lookup.Add(c, r);
			}
			return r;
		}
		/// <summary>
		/// Font for the centred label at the top of the tile.
		/// </summary>
		private BitmapFont fontInstrumentName = FontScaling.Font9Bold;

		/// <summary>
		/// Key for the font-fitting cache: the Info.Size and text length the current larger fonts
		/// were fitted for.
		/// </summary>
		private int lastTextLargerFontLength = -1;
		private int lastTextLargerFontSize = -1;
		#endregion

		public virtual void OnDeselectedInConfigMode()
		{
		}

		public virtual void OnResizedInConfigMode()
		{
		}

		public virtual void OnAddingInConfig()
		{
		}

		public Action<Point> ShowOptions { get; protected set; }

		public virtual bool CanChangeColor { get { return true; } }
		public override void OnClickInConfig(Point mouseLoc)
		{
			if (ShowOptions != null)
				ShowOptions(mouseLoc);
		}

		public virtual void Reset()
		{
			// Nothing for base
		}

		/// <summary>
		/// Sets up the background, Size and overlay for the current Info. Order matters: Size must
		/// come from the background before CreateOverlay, which sizes a new overlay bitmap from it.
		/// </summary>
		public override void InitializeControl()
		{
			if (s_Backgrounds == null)
			{
				s_Backgrounds = new Dictionary<InstrumentColor,AlphaBitmap>();
				s_BackgroundHides = new Dictionary<InstrumentColor,AlphaBitmap>();
			}

			// Only sizes 0 and 1 are supported; any larger value falls back to 0.
			if (Info.Size > 1)
				Info.Size = 0;

			_backgroundImage = CreateBackgroundBitmap(Info.Color, Info.Size > 0);
			Size = _backgroundImage.Bitmap.Size;

			var overlay = CreateOverlay();
			// _finalImage is the overlay's bitmap, so Render draws straight into the layer the map
			// shows.
			if (_finalImage != overlay.AlphaBitmap)
				_finalImage = overlay.AlphaBitmap;

			// Any previously attached overlay is removed before the current one is attached and
			// shown.
			RemoveOverlays();
			AddOverlay(overlay);
			ShowOverlays();
			// ForcedRefreshMills is set to 5000.
			ForcedRefreshMills = 5000;

			Clickable = true;
		}

		public virtual bool OnSetupComplete(List<InstrumentInfo> instrumentInfos)
		{
			return false;
		}

		/// <summary>
		/// Looks up the overlay by Name in the dictionary for the current size, creating it on
		/// first use. Because each size has its own dictionary, the bitmap size matches the
		/// background that was current when that size's overlay was first created.
		/// </summary>
		private ImageLayerManager.ImageLayer CreateOverlay()
		{
			ImageLayerManager.ImageLayer layer;
			var container = Info.Size == 0 ? _instrumentOverlaysSingle : _instrumentOverlays;

			if (!container.TryGetValue(Name, out layer))
			{
				layer = Container.ImageManager.CreateOverlay("iInstrument."+Name, 
					new AlphaBitmap("iInstrument"+Info.Type, Bitmaps.Create(Name, Size.Width, Size.Height, Bitmaps.PixelFormat)), 
					AlphaFactor, Location.X, Location.Y);
				container.Add(Name, layer);
			}
			return layer;
		}

		private static readonly Dictionary<string, ImageLayerManager.ImageLayer> _instrumentOverlaysSingle
			= new Dictionary<string, ImageLayerManager.ImageLayer>();

		private static readonly Dictionary<string, ImageLayerManager.ImageLayer> _instrumentOverlays 
			= new Dictionary<string, ImageLayerManager.ImageLayer>();

		private string lastTextRendered;
		private string lastSubTextRendered;
		private int lastRenderedSize;
		private Point lastTextLocation;
		private Point lastValueLocation;
		private BitmapFont myLargerFont = null;
		private BitmapFont myLargerFont2 = null;

		/// <summary>
		/// Reading Visible here can update myVisible and call ApplyVisibility as a side effect.
		/// </summary>
		public override string ToString()
		{
			return (Visible ? "" : "InstrumentHidden ") + Name + " " + lastTextRendered + " Loc=" + Location + " Size=" + Size + StringTable.Lookup(36248);
		}

		/// <summary>
		/// Fetches the text and marks the tile dirty when the text, sub-text or size changed, or
		/// when a full render is forced. Layout is recomputed only after such a change. Returns
		/// true only if the tile was redrawn; the selection rectangle is added on every call.
		/// </summary>
		public override bool Render()
		{
			var rendered = false;

			var text = "";
			var subtext = "";

			bool textChanged;
			// Runs exactly once; the break leaves straight after the dirty check.
			do
			{
				GetInstrumentText(ref text, ref subtext);
				textChanged = text != lastTextRendered || subtext != lastSubTextRendered || lastRenderedSize != Info.Size;
				if (_forceFullRender)
					textChanged = true;

				IsDirty |= textChanged;

				break;
			} while (false);

			using (var g = Graphics.FromImage(_finalImage.Bitmap))
			{
				if (IsDirty)
				{
					if (textChanged)
					{
						lastTextRendered = text;
						lastSubTextRendered = subtext;
						lastRenderedSize = Info.Size;

						do
						{
							// Space for the value: bitmap width plus 4, and bitmap height minus
							// the 14-pixel label band plus 4.
							var fullWidth = _finalImage.Bitmap.Width + 4;
							var halfHeight = _finalImage.Bitmap.Height - 14 + 4;

							var smallTextLeftPixel = -2;

							float largerTextSize;
							float smallTextSize;

							// Size 0 uses 16/9 pt fonts. Size 1 uses 28/14 pt, gains 4 pixels of
							// height and raises the value by 5 pixels.
							if (Info.Size == 0)
							{
								largerTextSize = 16.0f;
								smallTextSize = 9.0f;
							}
							else
							{
								largerTextSize = 28.0f;
								smallTextSize = 14.0f;

								halfHeight += 4;
								smallTextLeftPixel = -5;
							}

							var overflow = false;
							Size textSize;
							Size textSize2 = new Size();
							Size valueSize = new Size();
							var padBetween = 3;
							BitmapFont smallerSize = null;
							BitmapFont largerSize = null;
							var replaced = false;

							// An empty value is measured as "WWWWW" so the layout reserves room
							// for a typical value.
							var textToMeasure = text.Length == 0 ? "WWWWW" : text;
							// Fonts are refitted only when the size or text length changes. A new
							// value of the same length reuses the fitted fonts and is only
							// remeasured.
							if (Info.Size != lastTextLargerFontSize || text.Length != lastTextLargerFontLength)
							{
								do
								{
									// A font is loaded only when the required size differs from
									// the cached one.
									if (myLargerFont == null || myLargerFont.Size != largerTextSize)
									{
										myLargerFont = BitmapFont.FontCache.Load("Arial", largerTextSize, FontStyle.Regular);
										myLargerFont2 = BitmapFont.FontCache.Load("Arial", smallTextSize, FontStyle.Regular);

										if (myLargerFont2 == null)
											myLargerFont2 = smallerSize;

										if (myLargerFont == null)
										{
											replaced = true;
											myLargerFont = largerSize;
										}
									}

									// Measured with the same 0.87 scale used when drawing the
									// value.
									valueSize = myLargerFont.MeasureScaled(textToMeasure, 9999, 0.87f);
									textSize2 = myLargerFont2.MeasureLine(subtext);
									textSize = new Size(padBetween + valueSize.Width + textSize2.Width, valueSize.Height);

									overflow = false;

									// If value plus sub-text overflow the space, both font sizes
									// shrink by 10% and are remeasured. Example: 16 → 14.4 → 12.96
									// pt until it fits, the size drops to 8 or below, or a load
									// fails. Setting overflow to true ends the loop.
									if (!replaced && largerTextSize > 8)
									{
										if (textSize.Width > fullWidth || textSize.Height > halfHeight)
										{
											smallerSize = myLargerFont2;
											largerSize = myLargerFont;
											largerTextSize = Convert.ToSingle(largerTextSize * 0.9);
											smallTextSize = Convert.ToSingle(smallTextSize * 0.9);
											continue;
										}
									}

									overflow = true;
								} while (!overflow);

								// cache it so we don't remeasure every time
								lastTextLargerFontLength = text.Length;
								lastTextLargerFontSize = Info.Size;
							}
							else
							{
								valueSize = myLargerFont.MeasureScaled(textToMeasure, 9999, 0.87f);
								textSize2 = myLargerFont2.MeasureLine(subtext);
								textSize = new Size(padBetween + valueSize.Width + textSize2.Width, valueSize.Height);
							}

							// Example: fullWidth 104 with text width 60 gives value X = -3 + 22 =
							// 19. The sub-text starts 1 pixel after the value, and both are
							// centred vertically below the 14-pixel label band.
							lastValueLocation.X = -3 + Math.Max(0, (fullWidth - textSize.Width) / 2);
							lastTextLocation.X = lastValueLocation.X + valueSize.Width + 1;
							lastValueLocation.Y = smallTextLeftPixel + Math.Max(14, 14 + (halfHeight - textSize.Height) / 2);
							lastTextLocation.Y = Math.Max(14, 14 + (halfHeight - textSize2.Height) / 2);

						} while (false);
					}

					// Both colours come from the static tables by colour index; flicker may
					// override the text colour and add an outline.
					var color = s_BgColorOptions[(int) Info.Color];
					var outline = s_BgOutlineColorOptions[(int) Info.Color];
					iColor flickerColor = null;

					_GetFlickerColors(ref color, ref flickerColor);

					// Drawing is serialised on the shared rendering lock.
					lock (Constants.GraphicsRenderingLock)
					{
						// Drawing the background first erases the previous text, so no separate
						// clear is needed.
						g.DrawImage(_backgroundImage.Bitmap, 0, 0);
						if (!myPreventFurtherDrawing)
						{
							try
							{
								var instrumentName = LabelText;
								var instrumentNameSize = fontInstrumentName.MeasureLine(instrumentName);
								// Centres the label horizontally at the top edge.
								var xOfInstrumentName = (_finalImage.Width - instrumentNameSize.Width) / 2;
								var bounds = new Rectangle(xOfInstrumentName, 0, instrumentNameSize.Width, instrumentNameSize.Height);

								BitmapFont.FontRenderer.DrawTextInRectangle(instrumentName, fontInstrumentName, _finalImage.Bitmap, (Color) outline, bounds, 1f);

								// The outlined flicker style is used only for size 1; size 0 just
								// changes the text colour.
								if (flickerColor != null && Info.Size > 0)
									BitmapFont.FontRenderer.DrawWithOutline(text, myLargerFont, _finalImage.Bitmap, (Color) color, (Color) flickerColor, lastValueLocation.X, lastValueLocation.Y, 1, 0.87f);
								else
									BitmapFont.FontRenderer.DrawText(text, myLargerFont, _finalImage.Bitmap, (Color) color, lastValueLocation.X, lastValueLocation.Y, 0.87f);

								if (!String.IsNullOrEmpty(subtext))
									BitmapFont.FontRenderer.DrawText(subtext, myLargerFont2, _finalImage.Bitmap, (Color) color, lastTextLocation.X, lastTextLocation.Y, 1f);
							}
							catch (Exception)
							{
								myPreventFurtherDrawing = true;
								Log.ErrorLimited(@"Render() disabled for {0}", InstrumentName);
							}
						}
					}

					rendered = true;
					IsDirty = false;
				}
				// The rectangle is drawn over the current image even when nothing was redrawn.
				AddSelectionRectangle(g);
			}

			return rendered;
		}

		/// <summary>
		/// While flickering, this marks the tile dirty on every call so Render keeps redrawing. In
		/// the on-phase, dark text (green below 32, such as black) becomes dark orange with a black
		/// outline, and other text becomes light orange with a grey outline. In the off-phase both
		/// references stay unchanged.
		/// </summary>
		protected void _GetFlickerColors(ref iColor textColor, ref iColor textOutlineColor)
		{
			var haveFlickerToRender = _IsFlickering();
			if (!haveFlickerToRender)
				return;

			IsDirty = true;
			if (MapControl.s_IsFlickerOn)
			{
				if (textColor.CurrentColor.G < 32)
				{
					textColor = (iColor)iColors.Orange_Dark;
					textOutlineColor = (iColor)iColors.Black;
				}
				else
				{
					textColor = (iColor)iColors.Orange_Light;
					textOutlineColor = (iColor)iColors.Gray_Lighter3;
				}
			}
		}

		/// <summary>
		/// Draws a 3-pixel red frame inset by 1 pixel, only for the selected instrument.
		/// </summary>
		public void AddSelectionRectangle(Graphics g)
		{
			if (IsSelected)
				g.DrawRectangle((Pen) MapStyleCatalog.RedPen3, 1, 1, Size.Width - 3, Size.Height - 3);
		}
	}
}
