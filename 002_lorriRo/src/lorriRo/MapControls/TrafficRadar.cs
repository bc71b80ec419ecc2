/*
 * Draws a radar-style traffic display that places ADS-B targets around the aircraft's own
 * position, rotated so the current course points up, and manages when that display is shown.
 * Render runs at most every 300 ms: it pulls a fresh traffic snapshot through UpdateReports, drops
 * stale or distant targets, and repaints the background bitmap with target icons, altitude labels
 * and the range legend. The mode character ('A', 'M' or 'T') and range are kept in
 * Info.Configuration. SetMode, SetRange and SaveConfiguration write that string and
 * ParseConfiguration reads it back, while ReloadImages swaps the background image for the current
 * size. Visibility, the double-buffered report lists and the alert-panel memory are static, so
 * they are shared by whatever instance exists.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using lorriRo.Application;
using lorriRo.MapLayers;
using static lorriRo.Utilities;

namespace lorriRo.MapControls
{
	/// <summary>
	/// A single shared instance is reached through Instance, because the constructor is protected.
	/// The class works with TrafficAlertPanel.Instance and an optional TrafficStatusInstrument.
	/// </summary>
	public class TrafficRadar : InstrumentControl
	{
		#region Display

		/// <summary>
		/// Widths indexed by Info.Size (0 to 5). AdjustSize uses them to keep a right-docked radar
		/// aligned before the real bitmap width is known.
		/// </summary>
		public static readonly int[] ScreenSizes = { 120, 160, 240, 300, 360, 480 };
		public TrafficStatusInstrument StatusInstr;
		/// <summary>
		/// Set only when visibility actually changes. It is true when the radar was opened
		/// automatically, which lets UpdateVisibility hide it again once no traffic remains in
		/// range.
		/// </summary>
		public bool WasShownForTrafficAlert;
		/// <summary>
		/// Upper bound used when the range is written into the configuration string. SetRange
		/// itself does not cap the value.
		/// </summary>
		public const int MaxDisplayRangeNM = 20;
		/// <summary>
		/// Public static list that UpdateReports replaces by swapping with cachedTraffic every two
		/// seconds. Anyone holding the old reference sees a list that later gets cleared and
		/// refilled.
		/// </summary>
		public static List<TrafficReport> Reports = new List<TrafficReport> ();

		public bool IsAlwaysVisible { get; private set; }

		public bool IsManualToggleOnly { get; private set; }

		public bool IsTriggeredByTrafficAlerts { get; private set; }

		public bool IsVisibleNow
		{
			get { return isVisibleNow; }
		}

		/// <summary>
		/// When the instrument is first added, it is docked to the top-right corner and forced into
		/// mode 'T' at 3 NM. Passing force=true makes the images reload even if the type is
		/// unchanged.
		/// </summary>
		public override void OnAddingInConfig ()
		{
			Location = new Point (Constants.Width - Size.Width, 0);
			Info.X   = Location.X;
			Info.Y   = 0;
			SetMode (StringTable.Lookup (253864), 3, 'T', true);
			SaveConfiguration ();
		}

		/// <summary>
		/// When showing, the range is recomputed from the focused report and the alert panel is
		/// restored at the position it had when last hidden. When hiding, the panel state is
		/// remembered, the panel is closed, and the map's instrument refresh time is reset.
		/// </summary>
		public void SetVisibility (string reason, bool isVisible, TrafficReport focusedReport, bool isAutoShown)
		{
			Log.Info (StringTable.Lookup (253883), isVisibleNow, isVisible, reason, focusedReport);

			if (isVisibleNow != isVisible)
			{
				isVisibleNow            = isVisible;
				// Uses the non-short-circuit & operator, so this is true only for an automatic
				// show.
				WasShownForTrafficAlert = isAutoShown & isVisible;
			}

			if (isVisibleNow)
			{
				int range = rangeNM;
				// Auto-zoom applies only to automatic shows outside always-visible mode. The range
				// becomes the target distance rounded up, capped at 10 and never below the current
				// range. Example: 4.2 NM gives round(4.7)=5, so a radar set to 3 NM opens at 5. A
				// target at 14 NM gives 15, capped to 10.
				if (isAutoShown && !IsAlwaysVisible)
				{
					if (focusedReport == null)
					{
						// With no focused target, the most severe nearby report is used, as picked
						// by GetWorstReport.
						focusedReport = GetWorstReport ();
					}
					if (focusedReport != null)
					{
						range = (int) System.Math.Round (0.5 + focusedReport.Distance.InNauticalMiles);
						if (range > 10)
						{
							range = 10;
						}
					}
					if (range < rangeNM)
					{
						range = rangeNM;
					}
				}

				// SetMode writes the chosen range into rangeNM, so an auto-zoomed range remains
				// after the radar is hidden again.
				SetMode (reason, range, customType);

				if (alertPanelWasVisible)
				{
					TrafficAlertPanel.Create ();
					AlertPanel.Location = alertPanelLocation;
				}
				return;
			}

			// The panel's visibility and location are captured before CloseAlertPanel hides it, so
			// the next show can recreate the panel in the same place.
			alertPanelWasVisible = AlertPanel != null && AlertPanel.Visible;
			if (alertPanelWasVisible)
			{
				alertPanelLocation = AlertPanel.Location;
			}
			CloseAlertPanel ();
			// Setting this to Time.Zero makes the map refresh its instruments on the next pass
			// instead of waiting.
			AviationMap.Instance.instrumentsRefreshTime = Time.Zero;
		}

		public override bool CanChangeColor
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Rebuilds the alert panel, for example after a size change, but only if it is open and
		/// the user has not clicked it. A clicked panel is left alone.
		/// </summary>
		void RefreshAlertPanel ()
		{
			if (AlertPanel == null || AlertPanel.WasClicked)
			{
				return;
			}
			if (CloseAlertPanel ())
			{
				TrafficAlertPanel.Create ();
			}
		}

		/// <summary>
		/// Keeps the resized control on screen by shifting it left or up by the overflow. Example:
		/// X=400, width 240, screen width 600 gives overX=40, so X moves to 360. The new position
		/// is stored back into Info.
		/// </summary>
		public override void OnResizedInConfigMode ()
		{
			RefreshAlertPanel ();

			Point location = Location;
			int overX = location.X + Size.Width - Constants.Width;
			int overY = location.Y + Size.Height - Constants.Height;
			if (overX > 0)
			{
				location.X -= overX;
			}
			if (overY > 0)
			{
				location.Y -= overY;
			}

			Location = location;
			Info.X   = location.X;
			Info.Y   = location.Y;
		}

		public override void OnDeselectedInConfigMode ()
		{
			CloseAlertPanel ();
		}

		/// <summary>
		/// Returns true only if a visible panel was actually closed. Callers use this to toggle the
		/// panel: close it if open, otherwise create it.
		/// </summary>
		bool CloseAlertPanel ()
		{
			if (AlertPanel == null || !AlertPanel.Visible)
			{
				return false;
			}
			AlertPanel.Close ();
			return true;
		}

		public int DisplayRangeNM
		{
			get
			{
				return rangeNM;
			}
		}

		/// <summary>
		/// Minimum RangeAltitude a report needs to stay on the radar. Render compares the two as
		/// integers.
		/// </summary>
		public VisibilityRange AltitudeRange
		{
			get
			{
				return AppState.AppSettings.TrafficAlertClearanceRange;
			}
		}

		/// <summary>
		/// Gets the instance of the traffic radar.
		/// </summary>
		/// <value>The instance.</value>
		public static TrafficRadar Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new TrafficRadar();
				}
				return instance;
			}
		}

		public override int  MaxSize
		{
			get
			{
				return 5;
			}
		}

		protected TrafficRadar ()
		{
			_forcedRefreshMills      = 0;
			IsRenderedDirectToScreen = false;
		}

		/// <summary>
		/// Per-instrument-group ranges, three characters each. A null setting becomes an empty
		/// string, so the length check in ParseConfiguration falls back to the lookup default.
		/// </summary>
		static string StoredRanges
		{
			get
			{
				string ranges = AppState.AppSettings.TrafficRadarRanges;
				if (ranges == null)
				{
					ranges = "";
				}
				return ranges;
			}
		}

		/// <summary>
		/// The configuration format is a mode character followed by the range digits, optionally
		/// ended by ';'. Example: "T5;" gives type 'T' and range 5. Any parse failure falls back to
		/// mode 'A' at 3 NM. The SetMode call also rewrites Info.Configuration through
		/// SaveConfiguration.
		/// </summary>
		void ParseConfiguration ()
		{
			try
			{
				char   type;
				string rangeText;
				string configuration = Info.Configuration;

				if (configuration != null && configuration.Length >= 2)
				{
					type = configuration [0];
					int separator = configuration.IndexOf (';');
					// A ';' at index 1 (as in "T;") fails this test, so the whole tail ";" is
					// parsed. int.Parse then throws, and the catch block applies.
					if (separator > 1)
					{
						rangeText = configuration.Substring (1, separator - 1);
					}
					else
					{
						rangeText = configuration.Substring (1);
					}
				}
				else
				{
					// Without a usable configuration, three characters are taken at the active
					// group's offset. Example: group 2 reads characters 6 to 8. The mode is forced
					// to 'A'.
					int offset = AppState.StateStore.ActiveInstrumentGroup * 3;
					rangeText = StoredRanges.Length < offset + 3 ? StringTable.Lookup (102970) : StoredRanges.Substring (offset, 3);
					type      = 'A';
				}

				int range = int.Parse (rangeText);
				SetMode (StringTable.Lookup (253934), range, type);
			}
			catch (Exception ex)
			{
				Log.Error (StringTable.Lookup (253894), rangeNM, ex);
				SetMode (StringTable.Lookup (253503), 3, 'A');
			}
		}

		/// <summary>
		/// A range below 1, including zero or a negative value, becomes 3. The pixel scale is
		/// recomputed and the traffic-update and visibility timers are reset so the next Render
		/// takes a fresh snapshot.
		/// </summary>
		public void SetRange (string reason, int newRange)
		{
			if (newRange < 1)
			{
				newRange = 3;
			}

			bool rangeChanged = rangeNM != newRange;
			if (rangeChanged)
			{
				Log.Info (StringTable.Lookup (253466), rangeNM, newRange, reason);
			}
			rangeNM = newRange;

			// This is integer division before storing into a double. Example: width 240 at 3 NM
			// gives 240/6 = 40 px per NM, and width 160 at 20 NM gives 4. The diameter covers
			// twice the range.
			mPixelsPerNM          = Size.Width / (rangeNM * 2);
			visibilityCheckTime   = Time.Zero;
			nextTrafficUpdateTime = Time.Zero;
			SaveConfiguration ();

			if (rangeChanged)
			{
				// A persistent save is scheduled only when the range really changed. The
				// configuration string is rewritten on every call.
				ScheduleSave ();
			}
		}

		void SaveConfiguration ()
		{
			int range = MathUtil.Clamp (rangeNM, 1, MaxDisplayRangeNM);
			// Produces strings such as "A3" or "T10". The range is clamped to
			// 1..MaxDisplayRangeNM, so a range above 20 is saved as 20.
			Info.Configuration = string.Concat (customType.ToString (), range.ToString ());
		}

		void SetMode (string reason, int range, char type)
		{
			SetMode (reason, range, type, false);
		}

		/// <summary>
		/// The type is stored before SetRange so SaveConfiguration writes the new character. Type
		/// flags and images are refreshed only when the type changed or force is set.
		/// </summary>
		void SetMode (string reason, int range, char type, bool force)
		{
			bool typeChanged = customType != type;
			customType = type;
			SetRange (reason, range);

			if (force || typeChanged)
			{
				CheckTypeForCharting ();
				ReloadImages (reason);
			}

			if (typeChanged)
			{
				ScheduleSave ();
			}
		}

		/// <summary>
		/// Debounces saves. Only one delayed save is pending at a time, and any further calls
		/// before it runs are absorbed into it.
		/// </summary>
		static void ScheduleSave ()
		{
			if (saveScheduled)
			{
				return;
			}
			saveScheduled = true;
			Platform.Instance.ExecuteDelayedAction (Time.FromSeconds (2), new Action (SaveInstruments));
		}

		static void SaveInstruments ()
		{
			// The flag is cleared before saving, so a change made while the save runs schedules
			// another save.
			saveScheduled = false;
			AppState.InstrumentOptions.Save ();
		}

		/// <summary>
		/// Handles taps outside config mode. Coordinates are made local to the control. The
		/// top-left area toggles the alert panel, and the top-right area (where the alert badge is
		/// drawn) closes a radar that is not always visible. Any other tap selects the nearest
		/// target.
		/// </summary>
		public override void OnClick (string reason, MapControl mapControl, int x, int y)
		{
			if (AppState.IsInstrumentConfigMode)
			{
				return;
			}

			// Touch-area size is indexed by Info.Size, which ReloadImages keeps between 0 and 5.
			Point touchArea = touchAreaSizes [Info.Size];
			x -= Location.X;
			y -= Location.Y;

			bool fInTouch = (x <= touchArea.X && y <= touchArea.Y);
			bool fInClose = false;
			if (!(IsAlwaysVisible || fInTouch))
			{
				// The close area is checked only when the radar can be hidden and the tap is not
				// already in the top-left area, so the two areas never both match.
				fInClose = x >= Size.Width - touchArea.X && y <= touchArea.Y;
			}

			// The hit radius is 25 px for taps in the touch area on sizes 0 and 1, and 35 px
			// otherwise.
			int hitDelta = (fInTouch && Info.Size <= 1) ? 25 : 35;

			if (Constants.IsSmallScreen)
			{
				// This scales the radius by 1.25 with integer math: 25 becomes 31 and 35 becomes
				// 43.
				hitDelta = hitDelta * 5 >> 2;
			}

			var clickPoint = new Point (x, y);
			var reports    = new List<TrafficReport> (Reports.Count);

			// Targets within the hit radius are collected, nearest first, before deciding what the
			// tap does. The close action returns before the list is used.
			_SortClickedReports (clickPoint, reports, hitDelta);

			if (fInClose)
			{
				SetVisibility (StringTable.Lookup (253507), false, null, false);
				return;
			}

			if (fInTouch)
			{
				_toggleAlertPanel (Location, reports);
			}
			else
			{
				_drillDownClickedReport (reports);
			}
		}

		/// <summary>
		/// Uses each report's RadarPosition from the last Render, so hits match what was drawn.
		/// Each matching report gets its pixel distance stored for the sort.
		/// </summary>
		void _SortClickedReports (Point mouseLoc, List<TrafficReport> reportList, int hitDelta)
		{
			foreach (TrafficReport report in Reports)
			{
				int pxNext = (int) System.Math.Round (MathUtil.FindPointDistance (mouseLoc, report.RadarPosition));

				if (pxNext > hitDelta)
				{
					continue;
				}

				report.PixelsFromClickPoint = pxNext;
				_InsertSortedClickedReport (report, reportList);
			}
		}

		void _drillDownClickedReport (List<TrafficReport> reports)
		{
			_launchMenu_orClick (Coordinate.Null, Platform.Instance.MousePosition, reports);
		}

		/// <summary>
		/// The nearest hit target has its info shown and marks the status instrument for repaint. A
		/// tap on empty space clears the selection, and also clears the traffic focus when focus is
		/// on the selected report.
		/// </summary>
		void _launchMenu_orClick (Coordinate coord, Point point, List<TrafficReport> sortedReports)
		{
			if (sortedReports.Count > 0)
			{
				TrafficReport.ShowTrafficInfo (sortedReports [0]);
				if (StatusInstr != null)
				{
					StatusInstr.IsDirty = true;
				}
				return;
			}

			if (AppServices.AppSettings.TrafficFocusEnabled &&
				AirportMapLayer.ActiveInstance.Traffic == TrafficReport.LastSelectedReport)
			{
				AppServices.AppSettings.ClearTrafficFocus ();
			}
			TrafficReport.LastSelectedReport = null;
		}

		/// <summary>
		/// Insertion sort, ascending by PixelsFromClickPoint. Because of &lt;=, a report with the
		/// same distance as an existing one goes before it.
		/// </summary>
		static void _InsertSortedClickedReport (TrafficReport report, List<TrafficReport> sortedReports)
		{
			for (int index = 0; index < sortedReports.Count; index++)
			{
				if (report.PixelsFromClickPoint <= sortedReports [index].PixelsFromClickPoint)
				{
					sortedReports.Insert (index, report);
					return;
				}
			}

			sortedReports.Add (report);
		}

		TrafficAlertPanel AlertPanel
		{
			get
			{
				return TrafficAlertPanel.Instance;
			}
		}

		void _toggleAlertPanel (Point anchor, List<TrafficReport> sortedReports)
		{
			if (!CloseAlertPanel ())
			{
				TrafficAlertPanel.Create ();
			}
		}

		/// <summary>
		/// Remembers the X position of an always-visible radar only when its right edge is more
		/// than 5 px from the screen edge. Docked or hideable radars get no preferred X.
		/// </summary>
		public override void Reset ()
		{
			base.Reset ();
			if (IsAlwaysVisible && Info.X + ScreenSizes[Info.Size] < Constants.Width - 5)
			{
				preferredX = Info.X;
			}
			else
			{
				preferredX = null;
			}
		}

		/// <summary>
		/// A radar within 5 px of the right edge is kept right-docked. It is first aligned using
		/// the expected width from ScreenSizes, then again using the width of the loaded bitmap.
		/// For an always-visible radar, the control is moved back left to its preferred X if it
		/// ended up to the right of it.
		/// </summary>
		public void AdjustSize (int size)
		{
			Point location = Location;
			if (location.X + Size.Width >= Constants.Width - 5)
			{
				SetVariableWidth (ScreenSizes [size]);
			}

			SetSize (size);

			location = Location;
			if (location.X + Size.Width >= Constants.Width - 5)
			{
				SetVariableWidth (Size.Width);
			}

			if (IsAlwaysVisible && preferredX.HasValue)
			{
				location = Location;
				if (location.X > preferredX.Value)
				{
					Location = new Point (preferredX.Value, Location.Y);
					Info.X   = Location.X;
				}
			}
		}

		/// <summary>
		/// Right-aligns the control to the screen edge for the given width.
		/// </summary>
		private void SetVariableWidth (int width)
		{
			Info.X = Constants.Width - width;
			Location = new System.Drawing.Point(Info.X, Location.Y);
		}

		public void SetSize (int size)
		{
			Info.Size = size;
			ReloadImages("Traffic radar size changed.");
			IsDirty = true;
		}

		/// <summary>
		/// The mode flags are computed before ParseConfiguration and ReloadImages because both
		/// depend on IsAlwaysVisible. Mode 'T' with a range above 2 NM sets the traffic alert
		/// warning distance to 3 NM, and any other setup restores the default.
		/// </summary>
		public override void InitializeControl()
		{
			ShowOptions = ShowOptionsMenu;

			// Sizes above MaxSize would index past the six-entry size tables, so they are reset to
			// 0.
			if (Info.Size > MaxSize)
			{
				Info.Size = 0;
			}

			CheckTypeForCharting();
			ParseConfiguration();
			ReloadImages("Traffic radar size too large.");
			Clickable = true;

			if (IsTriggeredByTrafficAlerts && rangeNM > 2)
			{
				lorriRo.Alerting.TrafficAlert.WarningDistance = Distance.FromNauticalMiles(3);
			}
			else
			{
				lorriRo.Alerting.TrafficAlert.WarningDistance
						 = lorriRo.Alerting.TrafficAlert.DefaultWarningDistance;
			}
		}

		/// <summary>
		/// Sizes are limited to 0..3 when always visible and 2..5 otherwise. A size above the limit
		/// falls back to the minimum, not the maximum. Example: size 5 in mode 'A' becomes 0.
		/// </summary>
		void ReloadImages (string reason)
		{
			int minSize = IsAlwaysVisible ? 0 : 2;
			int maxSize = IsAlwaysVisible ? 3 : MaxSize;
			if (Info.Size < minSize)
			{
				Info.Size = minSize;
			}
			else if (Info.Size > maxSize)
			{
				Info.Size = minSize;
			}

			string imageName = StringTable.Lookup (253601) + Info.Size.ToString ();

			// The previous background and composed image are disposed in pairs before new ones are
			// loaded.
			if (bitmap != null)
			{
				bitmap.Dispose ();
				bitmap = null;
				_finalImage.Dispose ();
				_finalImage = null;
			}

			string path = Constants.ImagesDir + StringTable.Lookup (98958) + imageName + StringTable.Lookup (45478);
			bitmap      = new Bitmap (path);
			// The loaded bitmap stays as the clean background. _finalImage is the canvas that
			// Render repaints from it each frame.
			_finalImage = new AlphaBitmap (StringTable.Lookup (253619), bitmap.Width, bitmap.Height);

			using (Graphics g = Graphics.FromImage (_finalImage.Bitmap))
			{
				g.DrawImage (bitmap, 0, 0);
			}

			RemoveOverlays ();
			AddOverlay (StringTable.Lookup (253568) + Name, _finalImage, AlphaFactor, Location.X, Location.Y);
			// Size must come from the new bitmap before ParseConfiguration runs, because SetRange
			// derives pixels per NM from Size.Width. mCenter is then the radar origin used by
			// CalculateRangeBearingDistance.
			Size = bitmap.Size;
			ParseConfiguration ();
			mCenter = new Point (Size.Width / 2, Size.Height / 2);

			if (loadedSize != Info.Size)
			{
				loadedSize = Info.Size;
				RefreshAlertPanel ();
			}
		}

		private void CheckTypeForCharting ()
		{
			IsAlwaysVisible = customType == 'A';
			IsManualToggleOnly = customType == 'M';
			IsTriggeredByTrafficAlerts = customType == 'T';
		}

		/// <summary>
		/// Forces a visibility recheck and closes the alert panel if the radar is hidden. If no
		/// traffic status instrument exists, one is added centred on screen. Its size is 1 when the
		/// first instrument's size is nonzero, and its box is 80 or 120 px wide and 50 px high.
		/// Returns true only when an instrument was added.
		/// </summary>
		public override bool OnSetupComplete(List<InstrumentInfo> instrumentInfos)
		{
			visibilityChanged = true;
			if (!isVisibleNow)
			{
				CloseAlertPanel();
			}

			StatusInstr = AppState.FindInstrument(InstrumentType.TrafficStatus) as TrafficStatusInstrument;
			if (StatusInstr != null)
			{
				return false;
			}

			var size = (instrumentInfos[0].Size != 0) ? 1 : 0;
			var statusY = (Constants.Height - 50) >> 1;
			var statusX = (Constants.Width - ((size == 0) ? 80 : 120)) >> 1;
			instrumentInfos.Add(new InstrumentInfo(InstrumentType.TrafficStatus, statusX, statusY)
			{
				Size = size
			});
			return true;
		}

		public override bool IsDraggable
		{
			get
			{
				return !IsAlwaysVisible;
			}
		}

		public override bool IsDirty
		{
			get
			{
				return base.IsDirty;
			}
			set
			{
				base.IsDirty = value;
			}
		}

		/// <summary>
		/// Takes a snapshot at most every two seconds. The static lists are double-buffered: the
		/// idle list is refilled from the hardware traffic table and then swapped in as Reports.
		/// Returns true only on a swap. An exception is logged and reported as no update.
		/// </summary>
		bool UpdateReports()
		{
			try
			{
				if (Time.ApplicationTime <= nextTrafficUpdateTime)
				{
					return false;
				}

				nextTrafficUpdateTime = Time.ApplicationTime + Time.FromSeconds(2);

				cachedTraffic.Clear();
				cachedTraffic.AddRange(SystemInitializer.Instance.AdsbHardware.Traffic.Values);
				List<TrafficReport> swap = Reports;
				Reports = cachedTraffic;
				cachedTraffic = swap;
				return true;
			}
			catch (Exception ex)
			{
				Log.Warn("Reports.Count={0}", SystemInitializer.Instance.AdsbHardware.Traffic.Count, ex);
			}
			return false;
		}

		/// <summary>
		/// Throttled to one pass every 300 ms. Reports are pruned in place, iterating backward so
		/// RemoveAt does not skip entries. The bitmap is then repainted only while redrawFrames is
		/// positive. The method returns true even when it skips the repaint.
		/// </summary>
		public override bool Render()
		{
			if (Time.ApplicationTime < mLastUpdateTime)
			{
				return false;
			}

			mLastUpdateTime = Time.ApplicationTime + Time.FromMilliseconds(300);

			UpdateReports();

			if (Reports.Count > 0)
			{
				// Distances in feet are compared against the range multiplied by 6600. The
				// selection is dropped from view beyond the larger 7200-per-NM bound.
				int range = DisplayRangeNM * 6600;
				Time timeCutOff = Time.ApplicationTime - Time.FromSeconds(60);
				bool reportsInRange = false;
				int hideRange = rangeNM * 7200;

				for (int i = Reports.Count - 1; i >= 0; --i)
				{
					TrafficReport tr = Reports[i];

					// Remove stale, old and distant targets
					if (!tr.IsAltitudeOutOfRange)
					{
						// A report is kept when it was decoded within 60 s, is not flagged as a
						// ghost, is inside the display range and meets the altitude threshold.
						// Anything else, including reports with an out-of-range altitude, is
						// removed.
						if (tr.DecodedTime >= timeCutOff && tr.GhostDetectCounter <= 0 && tr.Distance.Feet < range &&
							(int)tr.RangeAltitude >= (int)AltitudeRange)
						{
							reportsInRange = true;
							if (tr == TrafficReport.LastSelectedReport && tr.Distance.Feet > hideRange)
							{
								TrafficReport.LastSelectedReport = null;
							}
							continue;
						}
					}
					Reports.RemoveAt(i);
					if (tr == TrafficReport.LastSelectedReport)
					{
						TrafficReport.LastSelectedReport = null;
					}
				}
				UpdateVisibility(reportsInRange);
			}

			bool changed = true;
			// Repaint is skipped only when the screen is empty, unchanged and outside config mode,
			// and the three-second forced redraw has not yet arrived. In that case a change is
			// detected only when config mode was just left.
			if (Reports.Count <= 0 && Reports.Count == cachedReportsCount &&
				cachedRangeNM == rangeNM && cachedMapModel == AppState.Map.MapModeType &&
				!AppState.IsInstrumentConfigMode && !(Time.ApplicationTime > nextRedrawTime))
			{
				changed = AppState.IsInstrumentConfigMode != cachedConfigMode;
			}

			if (changed)
			{
				// Each detected change triggers two consecutive repaints.
				redrawFrames = 2;
			}

			if (redrawFrames <= 0)
			{
				return true;
			}
			--redrawFrames;

			nextRedrawTime = Time.ApplicationTime + Time.FromMilliseconds(3000);
			cachedReportsCount = Reports.Count;
			cachedMapModel = AppState.Map.MapModeType;
			cachedRangeNM = rangeNM;
			cachedConfigMode = AppState.IsInstrumentConfigMode;

			if (Time.ApplicationTime > blinkTime)
			{
				blinkTime = Time.ApplicationTime + Time.FromMilliseconds(280);
				isFlashTextOn = !isFlashTextOn;
			}

			if (AppState.AppSettings.TrafficRelativeAltitudesShown && AppState.AircraftStatus.Altitude.IsValid)
			{
				focusAltitude = AppState.AircraftStatus.Altitude;
			}
			else
			{
				focusAltitude = Altitude.Null;
			}

			using (var g = Graphics.FromImage(_finalImage.Bitmap))
			{
				g.DrawImage(bitmap, 0, 0);

				Color labelColor = AppState.IsNightMode ? borderColor : textColor;

				BitmapFont labelFont = Info.Size <= 1 ?
					(FontScaling.isHighDensity ? FontScaling.Font12Regular : FontScaling.Font11Regular) : Info.Size >= 4 ?
					(FontScaling.isHighDensity ? FontScaling.Font16Regular : FontScaling.Font14Regular) :
					(FontScaling.isHighDensity ? FontScaling.Font14Regular : FontScaling.Font13Regular);
				int lineHeight = 12 + 3 * Info.Size;

				TrafficReport selectedTarget = TrafficReport.LastSelectedReport;
				if (selectedTarget == null)
				{
					// With nothing selected, the most severe target is drawn as the emphasised
					// one, but it is not made the selection.
					selectedTarget = GetWorstReport();
				}

				cachedSelectedSize = (selectedTarget == TrafficReport.LastSelectedReport) ? Info.Size : -1;
				// Unselected targets are drawn first and the selected target last, so it sits on
				// top of overlapping icons.
				for (int i = Reports.Count - 1; i >= 0; --i)
				{
					TrafficReport tr = Reports[i];
					if (tr != TrafficReport.LastSelectedReport)
					{
						if (tr == selectedTarget)
						{
							cachedSelectedSize = Info.Size;
						}
						RenderTargetOnMap(g, tr, labelColor, labelFont, lineHeight);
					}
				}
				if (TrafficReport.LastSelectedReport != null)
				{
					RenderTargetOnMap(g, TrafficReport.LastSelectedReport, labelColor, labelFont, lineHeight);
				}

				BitmapFont rangeFont = rangeFonts[Info.Size];
				BitmapFont unitsFont = unitsFonts[Info.Size];
				string distanceMiles = rangeNM.ToString();
				System.Drawing.Size rangeSize = rangeFont.MeasureWrapped(distanceMiles, 9999);
				System.Drawing.Size unitsSize = unitsFont.MeasureWrapped(StringTable.Lookup(10141), 9999);

				// The range number is drawn at the top-left with the units beside it, vertically
				// centred on the number, and a line underneath spanning both.
				BitmapFont.FontRenderer.DrawTextInRectangle(rangeNM.ToString(), rangeFont, _finalImage.Bitmap,
					iColors.BlueGreen_Lighter, new Rectangle(2, -1, 100, 30), 1f);
				BitmapFont.FontRenderer.DrawTextInRectangle(StringTable.Lookup(10141), unitsFont, _finalImage.Bitmap,
					iColors.BlueGreen_Lighter,
					new Rectangle(rangeSize.Width + 3, ((rangeSize.Height - unitsSize.Height) >> 1) + 2, 100, 30), 1f);

				int unitsY = rangeSize.Height - 2;
				g.DrawLine((Pen)rangeLinePen, 3, unitsY, rangeSize.Width + unitsSize.Width + 4, unitsY);

				// The red badge at the top-right is drawn only for radars that can be hidden. It
				// marks the close tap area checked in OnClick.
				if (!IsAlwaysVisible)
				{
					BitmapFont alertFont = alertFonts[Info.Size];
					System.Drawing.Size alertSize = alertFont.MeasureLine(StringTable.Lookup(36803));
					Color alertColor = iColors.Red_Dark;
					Rectangle textBound = new Rectangle(Size.Width - alertSize.Width - 11, 3, alertSize.Width + 3, alertSize.Height + 2);
					BitmapFont.FontRenderer.DrawTextInRectangle(StringTable.Lookup(36803), alertFont, _finalImage.Bitmap,
						alertColor, textBound, 1f);

					textBound.X -= 3;
					textBound.Width += 6;
					textBound.Y += 1;
					textBound.Height -= 3;
					g.DrawRectangle((Pen)MapStyleCatalog.DarkRedPen3, textBound);
				}

				AddSelectionRectangle(g);
			}
			return true;
		}

		/// <summary>
		/// Projects a coordinate to radar pixels. Distance is scaled by mPixelsPerNM, and the angle
		/// is the current course minus the bearing, so the display is course-up around mCenter.
		/// </summary>
		Point CalculateRangeBearingDistance (Coordinate reportedLocation)
		{
			Distance distance;
			Angle bearing;
			Utilities.Geo.FindDistanceCourse(AppState.StateStore.CurrentLocation, reportedLocation, out distance, out bearing);

			Angle angle = AppState.StateStore.CurrentCourse - bearing;
			double distInPixels = distance.InNauticalMiles * mPixelsPerNM;

			Point polarCoord;
			MathUtil.PointAtDistanceAndAngle(mCenter, distInPixels, angle.InRadians(), out polarCoord);
			return polarCoord;
		}

		/// <summary>
		/// Draws one target. It also stores the target's RadarPosition and pen, which OnClick uses
		/// for hit testing, so this must run before taps are resolved against new positions.
		/// </summary>
		bool RenderTargetOnMap
			(Graphics g, TrafficReport trafficReport, Color color, BitmapFont labelFont, int lineHeight)
		{
			Point centerPosition = CalculateRangeBearingDistance(trafficReport.ReportedLocation);

			// Knots divided by 60 gives nautical miles flown in one minute. Example: 120 kt draws
			// a trend line to a point 2 NM ahead along the heading.
			Distance bogiePosition = Distance.FromNauticalMiles((double)(trafficReport.HorizontalVelocityKnots * 0.016666668f));

			Coordinate coordinate = Utilities.Geo.FindCoordinateAtDistanceAndBearing(trafficReport.ReportedLocation, bogiePosition, trafficReport.Heading);
			Point point = CalculateRangeBearingDistance(coordinate);

			int iconSide = lineHeight;

			// Make focused traffic a bigger icon on the map
			bool fThis = (trafficReport == TrafficReport.LastSelectedReport);
			if (fThis)
			{
				// The selected target's icon is scaled by 11/8. Example: size 2 gives a line
				// height of 18, and 198>>3 = 24 px.
				iconSide = iconSide * 11 >> 3;
			}

			bool tracked = trafficReport.IsBeingTracked;
			if (tracked)
			{
				iconSide += 3;
			}

			// Get status of plot and pen representing it
			Pen colorPen;
			// Ground state takes priority over alert state when choosing the pen colour.
			if (trafficReport.IsOnGround)
			{
				colorPen = (Pen)groundedPen;
			}
			else if (trafficReport.AlertState == TrafficReport.AlertStateEnum.Danger)
			{
				colorPen = (Pen)dangerPen;
			}
			else if (trafficReport.AlertState == TrafficReport.AlertStateEnum.Near)
			{
				colorPen = (Pen)nearPen;
			}
			else
			{
				colorPen = (Pen)safePen;
			}

			bool isLarge = Info.Size >= 4;
			// Pens are shared objects, so their width is set on each call to match the current
			// size.
			colorPen.Width = isLarge ? 3 : 2;

			Point current = CalculateRangeBearingDistance(trafficReport.Location);
			trafficReport.RadarPosition = current;
			trafficReport.trafficPen = colorPen;
			Point center;
			// The heading is made relative to the current course so the arrow turns with the
			// course-up display. The out point anchors the altitude label.
			Point[] iconCoords = CalculateVectorPolygon(trafficReport.IsStationary, current, trafficReport.Heading - AppState.StateStore.CurrentCourse, iconSide, out center);

			ThemeBrush flashBrush = trafficReport.IsFlashOn ? trackedBrush : null;

			Altitude altitude = trafficReport.Altitude;
			// The altitude label and trend line are drawn only from size 1 up, for airborne
			// targets with a valid, non-negative altitude.
			if (Info.Size >= 1 && !trafficReport.IsOnGround && altitude.IsValid && altitude.Feet >= 0)
			{
				g.DrawLine((Pen)MapStyleCatalog.LightGrayPen1, centerPosition.X, centerPosition.Y, point.X, point.Y);

				string altStr = "";
				if (focusAltitude.IsValid)
				{
					// Relative altitude is shown in hundreds of feet, with 25 ft added before
					// rounding. Example: 5500 ft against 4500 ft gives 10.25, shown as "+10". A
					// target 1000 ft below gives -9.75, shown as "-10". Zero is shown as "+0".
					int relAlt = (int)System.Math.Round((25 + altitude.Feet - focusAltitude.Feet) * 0.01);
					altStr = string.Concat(((System.Math.Sign(relAlt) >= 0) ? "+" : ""), relAlt);
				}
				else
				{
					int feet = altitude.Feet;
					altStr = feet.ToString("N0") + "ft";
				}

				System.Drawing.Size textSize = labelFont.MeasureLine(altStr);
				VerticalSpeed verticalVelocity = trafficReport.VerticalVelocityFeetPerMinute;
				// A climb or descent arrow is drawn only at 150 fpm or more. It sits right of the
				// label and points up for a positive rate.
				if (verticalVelocity.IsValid && System.Math.Abs(verticalVelocity.FPM) >= 150)
				{
					bool up = verticalVelocity.FPM > 0;
					int dx = isLarge ? 5 : 3;
					int dy = isLarge ? 8 : 5;

					int sideX = center.X + 3 + dx + textSize.Width;
					int sideY = center.Y + (textSize.Height >> 1);

					int topY = up ? sideY - dy : sideY + dy;
					int bottomY = up ? sideY + dy : sideY - dy;

					var side = new Point(sideX - dx, sideY);
					var top = new Point(sideX, topY);
					var bottom = new Point(sideX + dx, sideY);
					g.DrawLine(colorPen, side.X, side.Y, top.X, top.Y);
					g.DrawLine(colorPen, bottom.X, bottom.Y, top.X, top.Y);
					g.DrawLine(colorPen, sideX, bottomY, top.X, top.Y + (up ? -2 : 2));
				}

				BitmapFont.FontRenderer.DrawText(altStr, labelFont, _finalImage.Bitmap, color, center.X + 1, center.Y + 1, 1f);
			}

			// Draw selection shape
			if (fThis)
			{
				g.FillPolygon((SolidBrush)ColorPalette.GrayLighter2, iconCoords);
			}
			else if (tracked && flashBrush != null)
			{
				g.FillPolygon((SolidBrush)flashBrush, iconCoords);
			}

			if (fThis)
			{
				g.DrawPolygon((Pen)MapStyleCatalog.BrightestGreenPen4, iconCoords);
			}

			g.DrawPolygon(colorPen, iconCoords);

			return true;
		}

		/// <summary>
		/// Applies a standard 2D rotation to each offset in place and then translates it by start.
		/// The caller's offsets are overwritten.
		/// </summary>
		void RotatePoints(Point start, Angle angle, Point[] points)
		{
			for (int i = 0; i < points.Length; ++i)
			{
				Point scratch = points [i];
				Point point = default(Point);
				point.X = start.X + (int) System.Math.Round(scratch.X * angle.CosOf() - scratch.Y * angle.SinOf());
				point.Y = start.Y + (int) System.Math.Round(angle.SinOf() * scratch.X + angle.CosOf() * scratch.Y);
				points [i] = point;
			}
		}

		/// <summary>
		/// Returns the shared four-point pointBuffer, so the result is only valid until the next
		/// call. Stationary targets get a diamond with a radius of 0.3 times the icon size. Moving
		/// targets get an arrow whose tip is at the position, rotated by heading. tail is the label
		/// anchor: right of the shape and 5 px below its top.
		/// </summary>
		Point[] CalculateVectorPolygon(bool isStationary, Point point, Angle heading, int iconSize, out Point tail)
		{
			if (isStationary)
			{
				pointBuffer[0] = new Point(point.X, point.Y + (int)(0.3f * iconSize));
				pointBuffer[1] = new Point(point.X + (int)(-0.3f * 	iconSize), point.Y);
				pointBuffer[2] = new Point(point.X, point.Y + (int)(-0.3f * iconSize));
				pointBuffer[3] = new Point(point.X + (int)(0.3f * iconSize), point.Y);
				tail 		   = new Point(pointBuffer[3].X, point.Y - 5 - (int)(0.3f * iconSize));

				return pointBuffer;
			}

			// arrow shape
			float halfWidth = (Info.Size == 0) ? 0.37f : 0.33f;
			pointBuffer[0] = new Point(0, 0);
			pointBuffer[1] = new Point((int)(-halfWidth * iconSize), (int)(1f * iconSize));
			pointBuffer[2] = new Point(0, (int)(0.85f * iconSize));
			pointBuffer[3] = new Point((int)(halfWidth * iconSize), (int)(1f * iconSize));

			RotatePoints(point, heading, pointBuffer);

			int maxX = int.MinValue;
			int minY = int.MaxValue;

			int i = 0;
			while (i < pointBuffer.Length)
			{
				Point p = pointBuffer[i];

				if (p.X > maxX)
				{
					maxX = p.X;
				}
				if (p.Y < minY)
				{
					minY = p.Y;
				}
				i = i + 1;
			}
			tail = new Point(maxX, minY + 5);
			return pointBuffer;
		}

		public override string LabelText
		{
			get
			{
				return "";
			}
		}

		public override string InstrumentName
		{
			get
			{
				return "Traffic";
			}
		}

		public override void GetInstrumentText(ref string text, ref string subText)
		{
		}

		/// <summary>
		/// Records whether any target is in range and schedules the next check 2.1 s ahead. The
		/// radar is hidden only when targets have just left range and the radar had been shown
		/// automatically.
		/// </summary>
		void UpdateVisibility(bool reportsInRange)
		{
			visibilityChanged = reportsInRange != lastReportsInRange;
			lastReportsInRange = reportsInRange;
			visibilityCheckTime = Time.ApplicationTime + Time.FromMilliseconds(2100);

			if (!reportsInRange && visibilityChanged && WasShownForTrafficAlert)
			{
				SetVisibility(StringTable.Lookup(253589), false, null, false);
			}
		}

		public override bool IsRelevant
		{
			get
			{
				if (!IsAlwaysVisible)
					return IsVisibleNow;
				return true;
			}
		}

		/// <summary>
		/// Recomputed at most every two seconds, otherwise the cached pick is returned. Unlike
		/// Render, it ignores display range and the altitude threshold. Among fresh, non-ghost
		/// reports it picks the highest severity, and within that severity the nearest.
		/// </summary>
		public TrafficReport GetWorstReport()
		{
			if (Time.ApplicationTime > nextWorstReportTime)
			{
				nextWorstReportTime = Time.ApplicationTime + Time.FromSeconds(2);

				UpdateReports();

				int lowestDistance = int.MaxValue;
				AlertSeverity highestSeverity = AlertSeverity.Ignore;
				Time timeCutOff = Time.ApplicationTime - Time.FromSeconds(60);
				TrafficReport worst = null;
				for (int i = Reports.Count - 1; i >= 0; --i)
				{
					TrafficReport t = Reports[i];

					// Filter out uninteresting reports
					if (!t.IsAltitudeOutOfRange)
					{
						// Picks the fresh, non-ghost target of highest severity, and the closest
						// one among targets of equal severity.
						if (t.DecodedTime >= timeCutOff && t.GhostDetectCounter <= 0)
						{
							// The comparison is strict, so for equal severity and equal distance
							// the first match found wins. Because of the backward loop, that is
							// the later list entry.
							if (t.AlertSeverity > highestSeverity ||
								(t.AlertSeverity == highestSeverity && t.Distance.Feet < lowestDistance))
							{
								lowestDistance = t.Distance.Feet;
								highestSeverity = t.AlertSeverity;
								worst = t;
							}
						}
					}
				}
				cachedWorst = worst;
				if (cachedWorst != null)
				{
					// The chosen target's alert status is refreshed, passing false.
					cachedWorst.UpdateAlertStatus(false);
				}
			}
			return cachedWorst;
		}

		public override void OnClickInConfig(Point mouseLoc)
		{
			_deleteToolClick(mouseLoc);
		}

		#endregion Display

		#region Config

		/// <summary>
		/// In config mode, the top-left touch area toggles the alert panel. A tap anywhere else
		/// opens the options menu.
		/// </summary>
		void _deleteToolClick(Point mouseLoc)
		{
			Point touchArea = touchAreaSizes[Info.Size];
			int x = mouseLoc.X - Location.X;
			int y = mouseLoc.Y - Location.Y;
			if (x <= touchArea.X && y <= touchArea.Y)
			{
				_toggleAlertPanel(Location, null);
				return;
			}
			ShowOptionsMenu(mouseLoc);
		}

		/// <summary>
		/// The three mode entries are radio items with the active one highlighted. A thresholds
		/// entry shows the current alert distance and altitude clearance label. Info and
		/// alert-panel entries follow.
		/// </summary>
		void ShowOptionsMenu(Point point)
		{
			var menu = new PopupMenu(StringTable.Lookup(253598), Coordinate.Null, point, null);
			_chngMode(menu, StringTable.Lookup(252207), 'T');
			_chngMode(menu, StringTable.Lookup(253689), 'M');
			_chngMode(menu, StringTable.Lookup(252169), 'A');

			menu.AddItem(StringTable.Lookup(252257), StringTable.Lookup(117257),
				new PopupMenu.MenuItemSelectedDelegate(ShowAlertPanel_Selected));

			string menuString = string.Concat(new object[] {
				StringTable.Lookup(44544),
				AppState.AppSettings.TrafficAlertDistanceNM,
				StringTable.Lookup(162173),
				TrafficReport.AltRangesDisplay[(int)AppState.AppSettings.TrafficAlertClearanceRange],
				StringTable.Lookup(36853) });
			menu.AddItem<bool>(StringTable.Lookup(253654) + menuString, StringTable.Lookup(117257), false,
				new Action<Coordinate, Point, bool>(MainMenuController.SettingsMenu_SelectTrafficThresholds));

			menu.AddItem(StringTable.Lookup(252184), StringTable.Lookup(63377),
				new PopupMenu.MenuItemSelectedDelegate(Tags_Selected));

			menu.Show();
		}

		/// <summary>
		/// Closes any open panel before creating one, so the panel is rebuilt rather than toggled.
		/// </summary>
		void ShowAlertPanel_Selected(Coordinate coordinate, Point clickPoint, object item)
		{
			CloseAlertPanel();
			TrafficAlertPanel.Create();
		}

		void Tags_Selected(Coordinate coordinate, Point clickPoint, object item)
		{
			_tagInfo();
		}

		void _tagInfo()
		{
			iMessageBox.ShowModal(null, StringTable.Lookup(252279),
						  StringTable.Lookup(252889), iMessageBox.Buttons.OK);
		}

		void _chngMode(PopupMenu menu, string choice, char buttonId)
		{
			bool isActiveMode = (buttonId == customType);
			menu.AddItem<char>(choice, menu.RadioImage(isActiveMode), buttonId,
				new Action<Coordinate, Point, char>(_updateType));
			if (isActiveMode)
			{
				menu.HighlightLastItem();
			}
		}

		/// <summary>
		/// Choosing the current mode does nothing. Each known mode asks for confirmation, and
		/// anything other than Yes cancels. On Yes the panel is closed and the mode is applied,
		/// keeping the current range.
		/// </summary>
		void _updateType(Coordinate coordinate, Point clickPoint, char newMode)
		{
			if (newMode == customType)
			{
				return;
			}

			iDialogResult result = iDialogResult.Yes;
			if (newMode == 'A')
			{
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, StringTable.Lookup(252473),
					StringTable.Lookup(247222), iMessageBox.Buttons.YesNo);
			}
			else if (newMode == 'T')
			{
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, StringTable.Lookup(247185),
					StringTable.Lookup(247029), iMessageBox.Buttons.YesNo);
			}
			else if (newMode == 'M')
			{
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, StringTable.Lookup(246999),
					StringTable.Lookup(247686), iMessageBox.Buttons.YesNo);
			}

			if (result != iDialogResult.Yes)
			{
				return;
			}
			CloseAlertPanel();
			SetMode(StringTable.Lookup(247781), rangeNM, newMode);
		}

		#endregion Config

		public enum IconSize : int
		{
			Small = 0,
			Medium = 1,
			Large = 2,
		}

		/// <summary>
		/// Static, so every instance of the radar shares the same visibility state.
		/// </summary>
		static bool isVisibleNow;
		static bool alertPanelWasVisible;
		static Point alertPanelLocation;
		static Time blinkTime = Time.Zero;
		static bool isFlashTextOn = false;
		/// <summary>
		/// The idle half of the double buffer that UpdateReports swaps with Reports.
		/// </summary>
		static List<TrafficReport> cachedTraffic = new List<TrafficReport> ();
		static TrafficRadar instance;
		static bool saveScheduled;
		/// <summary>
		/// Six entries, one per Info.Size from 0 to 5, like the three font tables below.
		/// </summary>
		static Point[] touchAreaSizes =
		{
			new Point(50, 40), new Point(55, 45), new Point(60, 45),
			new Point(65, 50), new Point(70, 50), new Point(75, 55)
		};
		static BitmapFont[] rangeFonts =
		{
			FontScaling.Font16Bold, FontScaling.Font16Bold, FontScaling.Font16Bold,
			FontScaling.Font18Bold, FontScaling.Font20Bold, FontScaling.Font22Bold
		};
		static BitmapFont[] unitsFonts =
		{
			FontScaling.Font11Bold, FontScaling.Font11Bold, FontScaling.Font11Bold,
			FontScaling.Font13Bold, FontScaling.Font14Bold, FontScaling.Font14Bold
		};
		static BitmapFont[] alertFonts =
		{
			FontScaling.Font13Bold, FontScaling.Font13Bold, FontScaling.Font14Bold,
			FontScaling.Font16Bold, FontScaling.Font16Bold, FontScaling.Font18Bold
		};
		/// <summary>
		/// Own altitude used for relative labels, or Altitude.Null when absolute altitudes are
		/// shown. Set on each repaint.
		/// </summary>
		static Altitude focusAltitude = Altitude.Null;
		static ThemedPen rangeLinePen = new ThemedPen((iColor)iColors.BlueGreen_Lighter, 1f);

		Bitmap bitmap;
		double mPixelsPerNM;
		Point mCenter;
		/// <summary>
		/// Left-most X an always-visible radar returns to after resizing. Null when not recorded.
		/// </summary>
		int? preferredX;
		Time nextTrafficUpdateTime;
		Time mLastUpdateTime;
		int cachedRangeNM;
		AviationMap.ModeType cachedMapModel;
		Time nextRedrawTime;
		bool cachedConfigMode;
		int cachedSelectedSize;
		bool lastReportsInRange;
		Time visibilityCheckTime;
		bool visibilityChanged;
		Time nextWorstReportTime;
		TrafficReport cachedWorst;

		int rangeNM = 3;
		char customType = 'A';
		ThemedPen dangerPen = new ThemedPen(new iColor(iColors.Red_Light, iColors.Red), 2.0f);
		ThemedPen nearPen = new ThemedPen(TrafficLayer.s_NearColor, 2.0F);
		ThemedPen safePen = new ThemedPen(TrafficLayer.s_SafeColor, 2.0F);
		ThemedPen groundedPen = new ThemedPen(TrafficLayer.s_GroundedColor, 2.0F);
		ThemeBrush trackedBrush = TrafficLayer.TrackedPalette.FlickerBrush;
		Color textColor = iColors.White;
		Color borderColor = iColors.Gray;
		/// <summary>
		/// Starts at -1 so the first image load always counts as a size change and refreshes the
		/// alert panel.
		/// </summary>
		int loadedSize = -1;
		/// <summary>
		/// Starts at -1 so the first Render never matches the cached count and does repaint.
		/// </summary>
		int cachedReportsCount = -1;
		/// <summary>
		/// Number of repaints still owed. Render sets it to 2 on any detected change and counts it
		/// down.
		/// </summary>
		int redrawFrames = 2;
		/// <summary>
		/// Scratch polygon reused by CalculateVectorPolygon to avoid allocating an array for every
		/// target.
		/// </summary>
		Point[] pointBuffer = new Point[4];
	}
}
