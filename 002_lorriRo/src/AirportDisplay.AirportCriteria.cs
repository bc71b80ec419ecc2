/*
 * Draws the airport overlay for the selected search result onto the map's image layers. It also
 * defines AirportCriteria, a compact per-airport summary built once from an airport header and
 * kept in a static cache keyed by airport code. Comm frequency strings are stored once in a shared
 * string table and referenced by index. Runway geometry is projected into label point pairs: the
 * first three runways go into fields on the struct, and any further ones go into a separate static
 * cache. RenderAirportLayer returns false on each early exit and otherwise returns the outcome of
 * the final draw.
 */
using lorriRo;
using lorriRo.Data;
using static lorriRo.FBO;
using lorriRo.MapLayers;
using static lorriRo.NavDB;
using static lorriRo.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;

internal partial class AirportDisplay : FormBase, IDisposable, IForm, IAirportView
{
	/// <summary>
	/// Route drawing is anchored on the form: its centre, or in landscape mode a point near the
	/// right edge level with the active marker. With no current airport it draws the selected
	/// result's location and returns true; otherwise it returns what DrawAirportRange reports.
	/// </summary>
	private bool RenderAirportLayer(ImageLayerManager layers)
	{
		if (AppServices.AppSettings.IsRunning)
		{
			return false;
		}

		if (Instance == null || Instance.SelectedResult == null || ContentPanel == null)
		{
			return false;
		}

		// While RedrawRenderCount is positive, drawing waits for zoom 1 and enough renders. Once both are met it
		// is reset to 0, so later render-count checks always pass.
		if (AppServices.AppSettings.RedrawRenderCount > 0)
		{
			if (layers.BaseImageZoom != 1d)
			{
				return false;
			}

			if (AviationMap.Instance.CurrentMap.RenderCount < AppServices.AppSettings.RedrawRenderCount)
			{
				return false;
			}

			AppServices.AppSettings.RedrawRenderCount = 0;
		}

		Coordinate searchCenter = Instance.SearchCenter;

		if (searchCenter.IsValid && AviationMap.Instance.CurrentMap.RenderCount >= AppServices.AppSettings.RedrawRenderCount)
		{
			RouteRenderer.Draw(layers, Instance.SearchCenter, 40, 10);
		}

		if (AirportMarker.ActiveMarker == null)
		{
			return false;
		}

		if (AviationMap.Instance.IsMouseDownOverRoute)
		{
			return false;
		}

		RouteRenderer.UseHighlight = AppState.Map.QuickDrawMode;

		// Halving by shift gives the form's centre in the parent's coordinates, used as the
		// default anchor.
		int halfWidth = Width >> 1;
		int halfHeight = Height >> 1;
		int x = Location.X + halfWidth;
		int y = Location.Y + halfHeight;

		if (Constants.IsLandscapeMode)
		{
			// Landscape anchors 10 pixels inside the right edge, on the marker's row less the
			// panel's scroll offset, clamped to 0..Height so it stays on the form.
			x = Right - 10;
			y = Location.Y + AirportMarker.ActiveMarker.CenterY - ContentPanel.ViewportOffset;
			y = MathUtil.Clamp(y, 0, Height);
		}

		WaypointList tempRoute = RouteLayer.TempRoute;

		// Only a route with at least two waypoints has its start moved to the current location, so
		// the temporary route begins where the user is now.
		if (tempRoute != null && tempRoute.Count > 1)
		{
			tempRoute[0].Location = AppState.StateStore.CurrentLocation;
		}

		RouteRenderer.Center = new Point(x, y);
		RouteRenderer.Margin = 0;

		if (CurrentAirport.IsNull)
		{
			if (AviationMap.Instance.CurrentMap.RenderCount >= AppServices.AppSettings.RedrawRenderCount)
			{
				RouteRenderer.Draw(layers, Instance.SelectedResult.ObjectLocation, 40, 7);
			}

			return true;
		}

		// headerInfo remembers the airport for which hasHeader was last worked out, so CanRefuel
		// runs only when the airport changes.
		if (CurrentAirport != headerInfo)
		{
			headerInfo = CurrentAirport;

			if (FuelPriceLayer.Instance != null && FuelPriceLayer.Instance.Enabled)
			{
				hasHeader = CanRefuel(AirportMarker.ActiveMarker.airportData, AircraftProfile.Current);
			}
			else
			{
				hasHeader = false;
			}
		}

		bool showFuelPrices = hasHeader && FuelPriceLayer.Instance.Enabled && FuelPriceLayer.ShowFuelPrices;
		return RouteRenderer.DrawAirportRange(layers, headerInfo, showFuelPrices);
	}

	private void ResetRouteState()
	{
		// The search must run and finish before the panel is asked to redraw with the looked-up
		// text.
		RunSearch();
		FinishSearch();
		ContentPanel.RequestRedraw(StringTable.Lookup(159244));
	}

	private void ResetRouteStateOnce()
	{
		RunSearch();
		FinishSearch();
		ContentPanel.RequestRedraw(StringTable.Lookup(159244));
	}

	private void RaiseCompleted()
	{
		Completed(this, DialogResult);
	}

	public partial struct AirportCriteria
	{
		/// <summary>
		/// Keyed by airport code; GetOrCreate fills it and TrimCache empties it once it holds more
		/// than 400 entries.
		/// </summary>
		private static Dictionary<StaticString, AirportCriteria> airportCache = new Dictionary<StaticString, AirportCriteria>();

		/// <summary>
		/// Index 0 is always the empty string, so a comm index of 0 reads back as no frequency.
		/// </summary>
		private static List<string> stringTable = new List<string> { "" };

		/// <summary>
		/// Label pairs for runways beyond the third, keyed by airport code; only the first build
		/// for a code is stored.
		/// </summary>
		private static Dictionary<StaticString, LabelPair[,]> extraLabelCache = new Dictionary<StaticString, LabelPair[,]>();

		public StaticString Identifier;

		public StaticString Name;

		public lorriRo.Airport.OwnershipType Ownership;

		/// <summary>
		/// Elevation plus 10000 feet, so negative elevations fit in an unsigned value; -200 ft is
		/// stored as 9800.
		/// </summary>
		private ushort biasedElevation;

		private ushort patternAltitude;

		public bool HasRunwayGeometry;

		public LabelPair RunwayLabelA;

		public LabelPair RunwayLabelB;

		public LabelPair RunwayLabelC;

		public LabelPair RunwayLabelD;

		public LabelPair RunwayLabelE;

		public LabelPair RunwayLabelF;

		public uint RunwayBaseBearing;

		public uint RunwayReciprocalBearing;

		/// <summary>
		/// Holds the longest runway length in 50-foot units, capped at 255, despite the name.
		/// </summary>
		public byte AltitudeUnits;

		public Coordinate WeatherLocation;

		/// <summary>
		/// Bit field behind the boolean properties; bits 0 to 11 are used.
		/// </summary>
		private ushort flags;

		public lorriRo.Airport.Details.CommFreqType PrimaryCommType;

		public ushort PrimaryCommIndex;

		public lorriRo.Airport.Details.CommFreqType SecondaryCommType;

		public ushort SecondaryCommIndex;

		private const int ThresholdSlots = 3;

		/// <summary>
		/// Shared scratch grid that BuildRunwayLabels overwrites on every call; the constructor
		/// copies it into the RunwayLabel fields right away.
		/// </summary>
		private static LabelPair[,] runwayLabelGrid = new LabelPair[3, 2];

		private static List<PointPair> runwayPoints = new List<PointPair>(20);

		/// <summary>
		/// Lower bound for the divisor in BuildRunwayLabels, which keeps the label scale ratio from
		/// growing when the projected extent is small.
		/// </summary>
		private static int minimumScale = 2048;

		public static void TrimCache()
		{
			// Re-adding the empty string after clearing keeps index 0 meaning no frequency.
			if (airportCache.Count > 400)
			{
				airportCache.Clear();
				stringTable.Clear();
				stringTable.Add("");
			}
		}

		/// <summary>
		/// Leaves criteria unchanged if the header is invalid or criteria already holds an
		/// identifier. Otherwise it reuses a cached summary for the code or builds one and caches
		/// it.
		/// </summary>
		public static void GetOrCreate(ref lorriRo.Airport.Header header, ref AirportCriteria criteria)
		{
			if (!header.IsValid)
			{
				return;
			}

			if (!criteria.Identifier.IsNull)
			{
				return;
			}

			if (!airportCache.TryGetValue(header.AirportCode, out criteria))
			{
				criteria = new AirportCriteria(ref header);
				airportCache.Add(header.AirportCode, criteria);
			}
		}

		public bool HasIdentifier
		{
			get { return Identifier.IsValid; }
		}

		public bool IsEmpty
		{
			get { return Identifier.IsNull; }
		}

		public Altitude Elevation
		{
			get { return Altitude.FromFeet(biasedElevation - 10000); }
		}

		public Altitude PatternAltitude
		{
			get { return Altitude.FromFeet(patternAltitude); }
		}

		public bool HasHighApproach
		{
			// True when the longest runway is at least 8070 ft, since the constructor clamps 8050
			// to 8069 ft down to 160.
			get { return AltitudeUnits > 160; }
		}

		public int ApproachAltitude
		{
			// Approximates the longest runway length rounded down to 50 ft, e.g. 5234 ft gives 104
			// units and 5200.
			get { return AltitudeUnits*50; }
		}

		public bool IsPublic
		{
			get { return GetFlag(0); }
			set { SetFlag(0, value); }
		}

		public bool HasATC
		{
			get { return GetFlag(1); }
			set { SetFlag(1, value); }
		}

		public bool HasRotatingBeacon
		{
			get { return GetFlag(2); }
			set { SetFlag(2, value); }
		}

		public bool IsMilitary
		{
			get { return GetFlag(3); }
			set { SetFlag(3, value); }
		}

		public bool IsLighted
		{
			get { return GetFlag(4); }
			set { SetFlag(4, value); }
		}

		public bool HasApproachPlates
		{
			get { return GetFlag(5); }
			set { SetFlag(5, value); }
		}

		public bool HasHardSurface
		{
			get { return GetFlag(6); }
			set { SetFlag(6, value); }
		}

		public bool HasFuelAvailable
		{
			get { return GetFlag(7); }
			set { SetFlag(7, value); }
		}

		public bool HasLandingFee
		{
			get { return GetFlag(8); }
			set { SetFlag(8, value); }
		}

		public bool HasServices
		{
			get { return GetFlag(9); }
			set { SetFlag(9, value); }
		}

		public bool HasAvionics
		{
			get { return GetFlag(10); }
			set { SetFlag(10, value); }
		}

		public bool HasCustoms
		{
			get { return GetFlag(11); }
			set { SetFlag(11, value); }
		}

		private bool GetFlag(int bit)
		{
			int bitValue = (1 << bit);
			return (flags & bitValue) != 0;
		}

		private void SetFlag(int bit, bool flag)
		{
			int bitValue = (1 << bit);

			if (flag)
			{
				flags = (ushort)(flags | bitValue);
			}
			else if ((flags & bitValue) != 0)
			{
				// Subtracting is used only when the bit is set, so clearing an already clear bit
				// leaves the other bits untouched.
				flags = (ushort)(flags - bitValue);
			}
		}

		public string PrimaryCommFrequency
		{
			get { return stringTable[PrimaryCommIndex]; }
		}

		public string SecondaryCommFrequency
		{
			get { return stringTable[SecondaryCommIndex]; }
		}

		/// <summary>
		/// Every field is assigned before ApplyDetails runs, because a struct constructor may not
		/// call instance methods until all fields are definitely assigned.
		/// </summary>
		private AirportCriteria(ref lorriRo.Airport.Header header)
		{
			Identifier = header.AirportCode;
			Name = header.AirportName;
			lorriRo.Airport.Details details = header.MoreInfo;
			// header is passed by ref, so the caller's header loses its details object after this.
			header.MoreInfo = null;
			flags = 0;
			Ownership = details.Ownership;
			AltitudeUnits = 50;
			biasedElevation = (ushort)(details.Elevation + 10000);

			// A pattern altitude that is not positive falls back to field elevation plus 1000 ft,
			// e.g. 500 ft gives 1500 ft.
			if (details.PatternAltitude > 0)
			{
				patternAltitude = (ushort)details.PatternAltitude;
			}
			else
			{
				patternAltitude = (ushort)(details.Elevation + 1000);
			}

			// Runways are completed before BuildRunwayLabels reads their ends and lengths.
			details.CompleteRunwaysIfNecessary(true);

			int longestRunway;
			LabelPair[,] extraLabels;
			LabelPair[,] labels = BuildRunwayLabels(header, details.Runways, out longestRunway, out extraLabels, out RunwayBaseBearing, out RunwayReciprocalBearing);
			RunwayLabelA = labels[0, 0];
			RunwayLabelB = labels[0, 1];
			RunwayLabelC = labels[1, 0];
			RunwayLabelD = labels[1, 1];
			RunwayLabelE = labels[2, 0];
			RunwayLabelF = labels[2, 1];

			// Length 8060 ft gives 161 units but is forced to 160; 8070 ft gives 161; 14000 ft
			// gives 280, capped to 255.
			int runwayUnits = longestRunway / 50;

			if (runwayUnits > 160)
			{
				if (longestRunway < 8070)
				{
					runwayUnits = 160;
				}
				else if (runwayUnits > 255)
				{
					runwayUnits = 255;
				}
			}

			AltitudeUnits = (byte)runwayUnits;
			// extraLabels is non-null only when there are more than three runways.
			HasRunwayGeometry = (extraLabels != null);

			if (HasRunwayGeometry && !extraLabelCache.ContainsKey(header.AirportCode))
			{
				extraLabelCache.Add(header.AirportCode, extraLabels);
			}

			PrimaryCommType = lorriRo.Airport.Details.CommFreqType._None;
			PrimaryCommIndex = 0;
			SecondaryCommType = lorriRo.Airport.Details.CommFreqType._None;
			SecondaryCommIndex = 0;
			WeatherLocation = details.ClosestWeatherLocation;
			ApplyDetails(header, details);
		}

		private void ApplyDetails(lorriRo.Airport.Header header, lorriRo.Airport.Details moreInfo)
		{
			IsPublic = moreInfo.IsPublic;
			// Only a definite Yes sets these flags; unknown counts as false.
			HasATC = (moreInfo.HasATC == Bool3.Yes);
			HasRotatingBeacon = (moreInfo.HasRotatingBeacon == Bool3.Yes);
			IsLighted = header.IsLighted;
			HasApproachPlates = moreInfo.HasApproachPlates;
			HasHardSurface = header.HasHardSurface;
			SetFuelFlags(moreInfo);
			ApplyRunwaySurfaces(moreInfo);

			int frequencyIndex = 0;

			// Only the first two frequencies are kept: the first becomes primary, and the loop
			// breaks after the second becomes secondary.
			foreach (lorriRo.Airport.Details.CommFrequency current in moreInfo.GetCommFrequencies())
			{
				if (frequencyIndex == 0)
				{
					PrimaryCommType = current.Type;
					PrimaryCommIndex = GetFrequencyIndex(current.Frequency);
				}
				else if (frequencyIndex == 1)
				{
					SecondaryCommType = current.Type;
					SecondaryCommIndex = GetFrequencyIndex(current.Frequency);
					break;
				}

				frequencyIndex++;
			}
		}

		/// <summary>
		/// Searches the shared table from the end and returns an existing index for the same
		/// trimmed text; otherwise it appends the text and returns its new index.
		/// </summary>
		private ushort GetFrequencyIndex(string forType)
		{
			string text = TrimFrequencyName(forType);
			for (int i = stringTable.Count - 1; i >= 0; i--)
			{
				bool matches = text == stringTable[i];

				if (!matches)
				{
					continue;
				}

				return (ushort)i;
			}

			ushort result = (ushort)stringTable.Count;
			stringTable.Add(text);
			return result;
		}

		/// <summary>
		/// Cuts at the first comma (or the looked-up separator), then at an earlier '(' or space
		/// past position 2, and caps long strings at 10 characters. For example, "123.45 (ATIS), x"
		/// cuts at the comma (13), then at '(' (7), then at the space (6), giving "123.45".
		/// </summary>
		private string TrimFrequencyName(string freq)
		{
			int cut = freq.IndexOf(',');

			if (cut < 0)
			{
				cut = freq.IndexOf(StringTable.Lookup(159339));
			}

			int parenIndex = freq.IndexOf('(');

			// A cut of -1 (no separator) is never moved by '(' or a space, so the string is only
			// shortened by the 10-character cap.
			if (parenIndex < cut && parenIndex > 2)
			{
				cut = parenIndex;
			}

			int spaceIndex = freq.IndexOf(' ');

			if (spaceIndex < cut && spaceIndex > 2)
			{
				cut = spaceIndex;
			}

			if (freq.Length > 10 && (cut > 10 || cut <= 2))
			{
				cut = 10;
			}

			if (cut > 2)
			{
				return freq.Substring(0, cut);
			}

			return freq;
		}

		public IEnumerable<LabelPair> EnumerateLabels()
		{
			return new LabelEnumerator(-2) { Criteria = this };
		}

		public IEnumerable<LabelPair> EnumerateRunwayLabels()
		{
			return new RunwayLabelEnumerator(-2) { Criteria = this };
		}

		/// <summary>
		/// Projects each runway's two ends relative to the airport location and turns them into
		/// left and right label point pairs scaled by the overall extent. It also returns the
		/// longest length and the two bearing values of that runway.
		/// </summary>
		private static LabelPair[,] BuildRunwayLabels(lorriRo.Airport.Header header, List<AirportRunway> runways, out int len, out LabelPair[,] extra, out uint baseBearing, out uint reciprocalBearing)
		{
			runwayPoints.Clear();
			int scale = 0;
			len = 0;
			AirportRunway longestRunway = null;
			baseBearing = 0u;
			reciprocalBearing = 0u;
			int extraCount = runways.Count - 3;

			if (extraCount > 0)
			{
				extra = new LabelPair[extraCount, 2];
			}
			else
			{
				extra = null;
			}

			foreach (AirportRunway current in runways)
			{
				// The strict comparison keeps the first runway when lengths tie.
				if (current.Length.Feet > len)
				{
					len = current.Length.Feet;
					longestRunway = current;
				}

				Coordinate baseOffset;
				Coordinate reciprocalOffset;

				// Surveyed end locations are used when the base end has one; otherwise each end is
				// placed at the runway length along its true bearing from the airport location.
				if (current.BaseEnd.Location.IsValid)
				{
					baseOffset = current.BaseEnd.Location - header.Location;
					reciprocalOffset = current.ReciprocalEnd.Location - header.Location;
				}
				else
				{
					baseOffset = Geo.FindCoordinateAtDistanceAndBearing(header.Location, current.Length, current.BaseDirection.TrueAngle) - header.Location;
					reciprocalOffset = Geo.FindCoordinateAtDistanceAndBearing(header.Location, current.Length, current.ReciprocalDirection.TrueAngle) - header.Location;
				}

				Coordinate location = header.Location;
				// Scaling longitude offsets by cos(latitude) makes east-west distances comparable
				// to north-south ones.
				double cosLatitude = location.Latitude.CosOf();
				baseOffset.Longitude.BaseUnits = (int)(cosLatitude * baseOffset.Longitude.BaseUnits);
				reciprocalOffset.Longitude.BaseUnits = (int)(cosLatitude * reciprocalOffset.Longitude.BaseUnits);
				Point basePoint = ProjectCoordinate(baseOffset, ref scale);
				Point reciprocalPoint = ProjectCoordinate(reciprocalOffset, ref scale);
				runwayPoints.Add(new PointPair(basePoint, reciprocalPoint));
			}

			if (longestRunway != null)
			{
				baseBearing = ParseRunwayHeading(longestRunway.BaseDirection.ID);
				reciprocalBearing = ParseRunwayHeading(longestRunway.ReciprocalDirection.ID);
			}

			double size = (len > 8069) ? 23.0 : 15.0;
			// With a scale of 0 the divisor becomes 2048, so the ratio is 15/2048 or 23/2048
			// depending on runway length.
			double divisor = Math.Sqrt((double)scale);

			if (divisor < minimumScale)
			{
				divisor = minimumScale;
			}

			double ratio = size / divisor;
			// At least three rows are always written, so unused grid rows get default pairs
			// instead of values left over from an earlier airport.
			int count = Math.Max(runwayPoints.Count, 3);

			for (int i = 0; i < count; i++)
			{
				LabelPair left;
				LabelPair right;

				if (i >= runwayPoints.Count)
				{
					left = default(LabelPair);
					right = default(LabelPair);
				}
				else
				{
					PointPair pair = runwayPoints[i];
					Point startLeft;
					Point startRight;
					Point endLeft;
					Point endRight;
					ComputeRunwayEnds(pair.Start.X, pair.Start.Y, ratio, out startLeft, out startRight);
					ComputeRunwayEnds(pair.End.X, pair.End.Y, ratio, out endLeft, out endRight);
					left = new LabelPair(startLeft, endLeft);
					right = new LabelPair(startRight, endRight);
				}

				if (i < 3)
				{
					runwayLabelGrid[i, 0] = left;
					runwayLabelGrid[i, 1] = right;
				}
				else
				{
					int index = i - 3;
					extra[index, 0] = left;
					extra[index, 1] = right;
				}
			}

			return runwayLabelGrid;
		}

		private static uint ParseRunwayHeading(string runwayCode)
		{
			// Keeps the first two characters, so "09L" becomes "09".
			if (runwayCode != null && runwayCode.Length > 2)
			{
				runwayCode = runwayCode.Substring(0, 2);
			}

			return StaticString.ConvertString4ToUint32(runwayCode);
		}
	}
}
