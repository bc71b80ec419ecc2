/*
 * Runs a full-screen search dialog. Typed text from the keypad is mirrored into the query field,
 * and RunSearch and ShowResults then list matches as ResultItem rows. Results come from a filtered
 * text search, an airway search, a chain of codes separated by spaces (multi-code mode), an
 * optional geohash phrase, or an address lookup sent over HTTP. Finish, OnFormClosing and
 * ZoomToResults hand the results back to the owner and fit the map to them. The static Current and
 * ResultItem.Selected hold state that row clicks use to reach back into the open form, and
 * searchHistory persists across forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using lorriRo;
using lorriRo.Application;
using lorriRo.Forms;
using static lorriRo.NavDB;
using static lorriRo.Utilities;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

internal class SearchForm : FormBase, IForm, ISearchHost
{
	/// <summary>
	/// Set by the constructor and cleared in ZoomToResults; ResultItem reaches the open form's
	/// results and query through it.
	/// </summary>
	static SearchForm current;
	Coordinate nearLocation, secondaryLocation;
	string initialText;
	/// <summary>
	/// showNearestOnClose makes both TryClose and a cancelled Finish show nearest results around
	/// nearLocation.
	/// </summary>
	bool searchAirways, showNearestOnClose, alternateMode;
	static iColor labelColor = iColors.UI.LabelText;
	static iColor invertedColor = new iColor(iColors.White, iColors.Black);
	static ThemedPen outlinePen = new ThemedPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));
	public bool showHints;
	TextField queryField;
	PushButton filterButton, clearButton, recentButton, findButton, cancelButton, selectButton;
	/// <summary>
	/// Indexed by the integer value of Find.ResultsType in BuildLayout and ApplyFilter, so each
	/// type used must fall within these seven entries.
	/// </summary>
	static string[] filterNames = { StringTable.Lookup(163459), StringTable.Lookup(163459), StringTable.Lookup(1378), StringTable.Lookup(163468), StringTable.Lookup(41397), StringTable.Lookup(163474), StringTable.Lookup(163482) };
	/// <summary>
	/// Shared by every SearchForm instance. AddToHistory keeps it most-recent-first and at most 12
	/// entries long.
	/// </summary>
	public static List<SearchRequest> searchHistory = new List<SearchRequest>();
	SearchRequest request;
	static iColor queryFieldColor = new iColor(iColors.Blue_Darker, iColors.Blue_Pale);
	public GeoSearchable.ResultsList results = new GeoSearchable.ResultsList();
	string pendingText;
	/// <summary>
	/// multiCodeMode changes only through UpdateMultiCodeMode, ApplyFilter and OnRecentSelected.
	/// airportInResults is recomputed on every ShowResults and feeds the find button highlight.
	/// </summary>
	bool multiCodeMode, airportInResults;
	/// <summary>
	/// The text of the last address lookup. UpdateButtons disables the find button while the query
	/// still equals it.
	/// </summary>
	string lastLookupText;
	public static SearchForm Current
	{
		get { return current; }
		private set { current = value; }
	}

	public static SearchForm Create(IForm owner, bool showNearestOnClose, bool alternateMode, string text, bool showHints, bool searchAirways, Coordinate nearLocation, Coordinate secondaryLocation)
	{
		return new SearchForm(owner, showNearestOnClose, alternateMode, text, showHints, searchAirways, nearLocation, secondaryLocation);
	}

	/// <summary>
	/// Registers itself as Current before building controls, then builds the whole layout, which
	/// also loads the initial text into the keypad.
	/// </summary>
	protected SearchForm(IForm owner, bool showNearestOnClose, bool alternateMode, string text, bool showHints, bool searchAirways, Coordinate nearLocation, Coordinate secondaryLocation) : base(owner, true)
	{
		Current = this;
		this.showNearestOnClose = showNearestOnClose;
		this.alternateMode = alternateMode;
		initialText = text ?? "";
		this.secondaryLocation = secondaryLocation;
		this.showHints = showHints;
		this.searchAirways = searchAirways;
		this.nearLocation = nearLocation;
		BuildLayout();
	}

	GeoSearchable.ResultsList ISearchHost.results { get { return results; } }

	SearchRequest ISearchHost.request { get { return Request; } }

	string ISearchHost.searchText { get { return QueryText; } }

	public SearchRequest Request
	{
		get { return request; }
		set { request = value; }
	}

	public string QueryText
	{
		// The keypad owns the authoritative text; queryField only mirrors it through
		// OnKeypadChanged.
		get { return Keypad.Text; }
		set { Keypad.Text = value; }
	}

	void BuildLayout()
	{
		// The keypad height equals the width of one key for a five-column keypad, and the result
		// panel is sized to end just above it.
		int keypadHeight = NumericKeypad.GetKeyWidth(5);
		ClearContent();
		// Compact portrait stacks narrow buttons. Compact landscape (sideBySide) puts the buttons
		// beside the query field, starting at y=3 instead of below it.
		bool compact = Constants.IsPortraitMode && Constants.IsCompactLayout;
		bool sideBySide = !Constants.IsPortraitMode && Constants.IsCompactLayout;
		// For example, on a 480-wide compact portrait screen, buttonWidth is 88 and buttonX is
		// 480-88-7 = 385, which becomes 387 after the compact adjustment below.
		int buttonWidth = compact ? 88 : 125;
		int buttonX = Constants.Width - buttonWidth - 7;
		int buttonHeight = PushButton.DefaultSize + (Constants.IsPortraitMode ? 19 : 2);
		int buttonStep = buttonHeight + 6;
		int top = 4;
		int left = 5;
		string suffix = compact ? "" : StringTable.Lookup(43433);
		BitmapFont font = FontScaling.Font16Bold;
		int fieldWidth = sideBySide ? buttonX - 7 - left : Constants.Width - left - 7;
		int panelWidth = sideBySide ? left + fieldWidth - 9 : Constants.Width - buttonWidth - 22;
		if (compact)
		{
			fieldWidth += 2;
			buttonX += 2;
			panelWidth += 4;
		}

		filterButton = AddControl(new PushButton(StringTable.Lookup(163259) + filterNames[(int)Find.Filter.ResultsType] + StringTable.Lookup(43839), new Rectangle(left, top, 165, PushButton.DefaultSize)));
		filterButton.Click += OnFilterClicked;
		// The query field takes whatever width is left after the filter button plus a 5 pixel gap.
		fieldWidth -= filterButton.Width + 5;
		queryField = AddControl(new TextField("", new Rectangle(filterButton.Right + 5, top, fieldWidth, PushButton.DefaultSize), 5, font));
		queryField.Text_Color = queryFieldColor;
		queryField.ShowBorder = false;
		queryField.Prompt = StringTable.Lookup(56644);
		((ControlBase)queryField).TextChanged += OnQueryChanged;
		left = 7;
		top = queryField.Bottom + 7;
		// The panel fills the height between the query field and the keypad, leaving an 8 pixel
		// margin.
		ContentPanel = new ContentPanel2(this, left, top, panelWidth, Constants.Height - top - keypadHeight - 8, true);
		AddHintLabels();
		// The outline is drawn slightly larger than the panel so the border sits around it rather
		// than over its content.
		AddControl(new OutlinedLayer(new Rectangle(left - 3, top - 2, ContentPanel.Width + 9 + 5, ContentPanel.Height + 4), null)).OutlinePen = MapStyleCatalog.BlackPen2;
		var r = new Rectangle(buttonX, 3, buttonWidth, buttonHeight);
		if (!sideBySide)
		{
			r.Y = queryField.Bottom + 6;
		}

		clearButton = AddControl(new PushButton(StringTable.Lookup(9195), r));
		clearButton.Click += OnClearClicked;
		r.Y += buttonStep;
		recentButton = AddControl(new PushButton(StringTable.Lookup(183001) + suffix, r));
		recentButton.Text_FontSize = 10.0f;
		recentButton.Click += OnRecentClicked;
		// There is nothing to recall yet, so the recent button starts disabled. Its state is set
		// only here when the form is built.
		if (searchHistory.Count == 0)
		{
			recentButton.Enabled = false;
		}

		r.Y += buttonStep;
		findButton = AddControl(new PushButton(StringTable.Lookup(7054) + suffix, r));
		findButton.Text_FontSize = 10.0f;
		findButton.Click += OnFindClicked;
		r.Y += buttonStep;
		cancelButton = AddControl(new PushButton(StringTable.Lookup(56644), r));
		cancelButton.Click += OnCancelClicked;
		cancelButton.Highlighted = true;
		r.Y += buttonStep;
		selectButton = AddControl(new PushButton(StringTable.Lookup(1722), r));
		// Select stays disabled until UpdateButtons sees a selected row or multi-entry results.
		selectButton.Enabled = false;
		selectButton.Click += OnSelectClicked;
		int keypadWidth = Width - 6;
		top = Height - keypadHeight - 2;
		// The keypad is created last because assigning QueryText below writes through Keypad, which
		// must already exist.
		Keypad = AddControl(NumericKeypad.CreateWithDefaultColors(new Rectangle(3, top, keypadWidth, 100), 5));
		Keypad.Changed += OnKeypadChanged;
		Keypad.CurrentEntry = queryField;
		Keypad.ItemSelected += OnKeypadItemSelected;
		QueryText = initialText;
		// Equalizes font sizes once all buttons exist, so the whole button column shares one size.
		ControlBase.EqualizeFontSizes(new ControlBase[] { clearButton, recentButton, filterButton, findButton, selectButton, cancelButton });
		base.FinishLayout();
	}

	/// <summary>
	/// Adds the default prompt label, plus a second red hint label only when showHints is set. It
	/// is also used by ShowResults when there is nothing to list.
	/// </summary>
	void AddHintLabels()
	{
		int width = ContentPanel.Width - 20;
		ContentPanel.AddControl(new LabelLayer(StringTable.Lookup(163204), new Rectangle(10, 5, width, 40), 0, FontScaling.Font13Regular, null, null));
		if (showHints)
		{
			ContentPanel.AddControl(new LabelLayer(StringTable.Lookup(163307), new Rectangle(10, 50, width, 40), 0, FontScaling.Font13Regular, null, (iColor)iColors.Red_Dark));
		}
	}

	public GeoSearchable.ResultsList Results
	{
		get { return results; }
	}

	/// <summary>
	/// Multi-code mode turns on only when hints are shown, the results are multi-entry, and the
	/// text has a space. The early return leaves the mode unchanged when hints are off.
	/// </summary>
	void UpdateMultiCodeMode(string text, bool multiEntry)
	{
		if (!showHints)
		{
			return;
		}

		var enabled = (multiEntry && text.Contains(' '));
		if (enabled == multiCodeMode)
		{
			return;
		}

		multiCodeMode = enabled;
	}

	void OnQueryChanged(ControlBase sender)
	{
		// With the cursor past the start, stale results are dropped. At position 0 they are kept,
		// so the multi-code path can reuse earlier entries.
		if (Keypad.CurrentEntry.CursorPosition > 0)
		{
			results.Clear();
		}

		RunSearch();
	}

	/// <summary>
	/// Rewrites the query when it starts with or contains certain table strings, then picks a
	/// search path. It fills results, prepends any decoded geohash phrase, and redraws through
	/// ShowResults.
	/// </summary>
	void RunSearch()
	{
		string replacement = null;
		// When the text starts with this string, only the first character is stripped. This
		// assumes the string is one character long.
		if (queryField.Text.StartsWith(StringTable.Lookup(47022)))
		{
			replacement = queryField.Text.Substring(1);
		}

		if (queryField.Text.Contains(StringTable.Lookup(61573)))
		{
			replacement = queryField.Text.Replace(StringTable.Lookup(61573), StringTable.Lookup(47022));
		}

		// After a rewrite, the new text is written to both the field and the keypad so they agree,
		// and no search runs on this call.
		if (replacement != null)
		{
			queryField.Text = replacement;
			Keypad.Text = replacement;
			return;
		}

		var text = queryField.Text;
		GeohashPhraseEncoder.GeohashPhraseInfo geohash = null;
		// Geohash decoding is tried only when the setting is on and the text has at least 3
		// characters. The trimmed text is decoded.
		if (AppState.AppSettings.GeoHashPhrasesOn && text.Length >= 3)
		{
			geohash = GeohashPhraseEncoder.Decode(text.Trim());
		}

		// A decoded geohash wins over multi-code parsing even when the text contains spaces.
		if (multiCodeMode && text.Contains(' ') && geohash == null)
		{
			var codes = text.Trim().Split(' ');
			// The last code is treated as still being typed. For example, "A B C" splits into 3
			// codes, so count is 2 and only the first two are resolved as complete.
			int count = codes.Length - 1;
			// If the last complete code is shorter than 4 characters and the last result has type
			// 6220, one fewer code counts as complete. For "AB CD EF", count drops from 2 to 1.
			if (count > 1 && codes[count - 1].Length < 4 && results.Count > 1 && results[results.Count - 1].ObjectType == StringTable.Lookup(6220))
			{
				count--;
			}

			// Trims results from the end until no more than count entries remain, so
			// FindObjectListByCode only has to resolve the codes after them.
			while (results.VirtualCount > count)
			{
				results.RemoveLast();
			}

			Find.FindObjectListByCode(text, count, results);
		}
		else
		{
			results.Clear();
			// A single character triggers the airway search only when airways are enabled. Two or
			// more characters run the general filtered search instead.
			if (searchAirways && queryField.Text.Length == 1)
			{
				Find.AirwaysByText(queryField.Text, nearLocation, secondaryLocation, results);
			}

			if (queryField.Text.Length >= 2)
			{
				Find.FilteredSearchByText(queryField.Text, searchAirways, nearLocation, secondaryLocation, results, true);
				// When hints are shown and the normal search finds nothing for text containing a
				// space, the text is retried as a code list starting from index 0.
				if (showHints && results.Count == 0 && text.Contains(' '))
				{
					Find.FindObjectListByCode(text, 0, results);
				}
			}
		}

		if (geohash != null)
		{
			results.Insert(0, geohash);
		}

		ShowResults(true);
	}

	/// <summary>
	/// Rebuilds every row from results. It picks one of four views: hint labels for short empty
	/// queries, a not-found label, multi-entry rows scrolled to the bottom, or filtered single-list
	/// rows.
	/// </summary>
	void ShowResults(bool refresh)
	{
		ResultItem.Selected = null;
		ContentPanel.ClearControls();
		int top = 0;
		int width = ContentPanel.Width - 1;
		// Narrow panels get taller rows. A width of 380 gives 60 pixel rows, and 450 gives 50.
		int rowHeight = width < 400 ? 60 : 50;
		int rowIndex = 0;
		int count = 0;
		airportInResults = false;
		if (queryField.Text.Length < 2 && results.Count <= 0)
		{
			AddHintLabels();
		}
		else if (results.Count == 0)
		{
			ContentPanel.AddControl(new LabelLayer(StringTable.Lookup(36769) + queryField.Text + StringTable.Lookup(163287), new Rectangle(10, 5, 350, 40), 0, FontScaling.Font12Bold, null, null));
		}
		else if (results.IsMultiEntry)
		{
			bool first = true;
			int extraHeight = 0;
			string header = Constants.Width < 520 ? StringTable.Lookup(162864) : StringTable.Lookup(162856);
			foreach (var entry in results.GetMultiEntryResults())
			{
				if (entry.ObjectType == StringTable.Lookup(34924))
				{
					airportInResults = true;
				}

				// Only rows after the first get the header prefix and 18 pixels of extra height.
				// The first row has no prefix and no extra height.
				var prefix = first ? "" : header;
				first = false;
				ContentPanel.AddControl(new ResultItem(rowIndex++, true, entry, prefix, extraHeight, count, new Rectangle(2, top, width, rowHeight)));
				extraHeight = 18;
				top += rowHeight;
				count++;
			}

			// Scrolls to the end now and again after 200 ms, so the newest entry stays in view
			// after the layout settles.
			ContentPanel.ViewportOffset = ContentPanel.ScrollBar.MaxScroll;
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), delegate { ContentPanel.ViewportOffset = ContentPanel.ScrollBar.MaxScroll; });
		}
		else
		{
			foreach (var entry in results)
			{
				// Single-list rows are added only when AirportDisplay.MatchesFilter accepts them.
				// count can therefore be lower than results.Count.
				if (AirportDisplay.MatchesFilter(entry))
				{
					ContentPanel.AddControl(new ResultItem(rowIndex++, false, entry, "", 0, count, new Rectangle(2, top, width, rowHeight)));
					top += rowHeight;
					count++;
				}
			}
		}

		// The first row is preselected only in a single list. Multi-entry results start with no
		// selection, so a click edits the query instead.
		if (count > 0 && !results.IsMultiEntry)
		{
			ResultItem.Selected = ContentPanel.Elements[0] as ResultItem;
		}
		else
		{
			ResultItem.Selected = null;
		}

		UpdateButtons();
		UpdateMultiCodeMode(QueryText, results.IsMultiEntry);
	}

	/// <summary>
	/// Sends the trimmed, escaped query as a blocking HTTP request with a 5 second timeout. It
	/// scans the response text for a quoted name and latitude/longitude values, then shows that
	/// location followed by objects within 25 NM of it. Any exception is logged with the query
	/// text.
	/// </summary>
	void LookupAddress()
	{
		try
		{
			// The find button is disabled while the request runs. UpdateButtons re-enables it once
			// the query text differs from lastLookupText.
			findButton.Enabled = false;
			lastLookupText = queryField.Text;
			string query = Uri.EscapeDataString(queryField.Text.TrimEnd());
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(new Uri(StringTable.Lookup(162868) + query + StringTable.Lookup(162907)));
			webRequest.Method = StringTable.Lookup(4114);
			webRequest.Timeout = 5000;
			webRequest.ContentType = StringTable.Lookup(4174);
			webRequest.ContentLength = 0L;
			var response = webRequest.GetResponse();
			var sr = new StreamReader(response.GetResponseStream());
			var responseFromServer = sr.ReadToEnd();
			sr.Close();
			response.Close();
			// If neither expected marker appears, the user is shown a message and nothing changes.
			if (!responseFromServer.Contains(StringTable.Lookup(88770)) && !responseFromServer.Contains(StringTable.Lookup(162996)))
			{
				iMessageBox.ShowModal(this, StringTable.Lookup(163619), StringTable.Lookup(163707), iMessageBox.Buttons.OK);
				return;
			}

			var marker = StringTable.Lookup(162945);
			var start = responseFromServer.IndexOf(marker);
			// A marker at index 0 is rejected just like one that is not found.
			if (start <= 0)
			{
				return;
			}

			start += marker.Length + 1;
			int openQuote = responseFromServer.IndexOf('"', start);
			// The closing quote is searched from two characters past the opening quote, so the
			// name is at least one character long.
			int closeQuote = responseFromServer.IndexOf('"', openQuote + 2);
			if (openQuote <= 0 || closeQuote <= 0)
			{
				return;
			}

			int len = closeQuote - openQuote - 1;
			string name = responseFromServer.Substring(openQuote + 1, len);
			int firstComma = name.IndexOf(',');
			// The name must contain at least two commas. With only one comma, or none, a message
			// is shown instead of a result.
			if (name.IndexOf(',', firstComma + 1) < 0)
			{
				iMessageBox.ShowModal(this, StringTable.Lookup(162965), StringTable.Lookup(163067), iMessageBox.Buttons.OK);
				return;
			}

			int position = responseFromServer.IndexOf(StringTable.Lookup(163028), closeQuote);
			if (position <= 0)
			{
				return;
			}

			// Both values are read in order after the position marker, and position advances past
			// the latitude key before the longitude is read.
			var lat = QueryVal(responseFromServer, StringTable.Lookup(21580), ref position);
			var lon = QueryVal(responseFromServer, StringTable.Lookup(163039), ref position);
			if (double.IsNaN(lat) || double.IsNaN(lon))
			{
				return;
			}

			var ep = Coordinate.FromDegrees(lat, lon);
			var db = new DistanceBearing(AppState.AircraftStatus.Location, ep);
			var addressResult = new LocationResult(name, ep, db);
			results.Clear();
			results.Add(addressResult);
			var distancePerPixel = AppState.Map.ApproxDistancePerPixelX(ep);
			var dist = Distance.FromNauticalMiles(25);
			// 25 NM is converted to a pixel radius at the current map scale, so ObjectsByLocation
			// gets its search radius in pixels.
			var pd = new PixelCount(dist.Feet / distancePerPixel.Feet);
			GeoSearchable.ResultsList list = Find.ObjectsByLocation(ep, pd, 20, true, false, true, false);
			results.AddRange(list);
			ShowResults(false);
		}
		catch (Exception e)
		{
			Log.Error(StringTable.Lookup(163671), lastLookupText, e);
		}
	}

	/// <summary>
	/// Finds key (the name wrapped in two table strings) strictly after position and fewer than 100
	/// characters beyond it. It then parses the text up to the next newline with invariant culture,
	/// after removing one table string. On success, position moves to the start of the value.
	/// </summary>
	double QueryVal(string text, string name, ref int position)
	{
		string key = StringTable.Lookup(53321) + name + StringTable.Lookup(163773);
		int index = text.IndexOf(key, position);
		if (index <= position || index >= position + 100)
		{
			return double.NaN;
		}

		index += key.Length;
		position = index;
		// If no newline follows, the length is negative and Substring throws. The exception ends
		// in LookupAddress's catch block.
		int length = text.IndexOf('\n', index) - index;
		return double.Parse(text.Substring(index, length).Replace(StringTable.Lookup(36466), ""), CultureInfo.InvariantCulture);
	}

	public void UpdateButtons()
	{
		// The select and cancel highlights, and the keypad's active key label, are swapped and
		// redrawn only when the state actually flips.
		bool enableSelect = results.IsMultiEntry || ResultItem.Selected != null;
		if (selectButton.Highlighted != enableSelect)
		{
			selectButton.Highlighted = enableSelect;
			selectButton.Enabled = enableSelect;
			cancelButton.Highlighted = !enableSelect;
			// The active key shows either the select or the cancel label. OnKeypadItemSelected
			// compares this label to decide whether the key cancels.
			Keypad.ActiveKey.Text = enableSelect ? StringTable.Lookup(1722) : StringTable.Lookup(56644);
			ContentCanvas.DrawItems(new ControlBase[] { selectButton, cancelButton, Keypad.ActiveKey });
		}

		// Below 4 characters the find button shows label 163721, which OnFindClicked treats as
		// close-with-Retry. From 4 characters on, it shows label 163714, which starts an address
		// lookup.
		if (queryField.Text.Length < 4)
		{
			findButton.Text = StringTable.Lookup(163721);
			findButton.Highlighted = false;
			return;
		}

		findButton.Text = StringTable.Lookup(163714);
		bool enableFind = queryField.Text != lastLookupText;
		findButton.Enabled = enableFind;
		// When the text matches the last lookup, lastLookupText is cleared, so the next
		// UpdateButtons call with the same text enables the button again.
		if (!enableFind)
		{
			lastLookupText = null;
		}

		// Highlighted only when enabled and either there are no results with at least 5
		// characters, the text contains a comma, or an airport row is listed.
		findButton.Highlighted = findButton.Enabled && ((results.Count == 0 && queryField.Text.Length >= 5) || queryField.Text.Contains(',') || airportInResults);
	}

	protected override void OnFormClosing()
	{
		base.OnFormClosing();
		// A request and history entry are recorded on OK, or whenever any text was typed, even on
		// cancel.
		if (DialogResult == iDialogResult.OK || queryField.Text.Length >= 1)
		{
			Request = CreateRequest();
			AddToHistory(Request);
			if (results.IsMultiEntry)
			{
				// Closing with multi-entry results resets the shared filter to all types.
				Find.Filter.ResultsType = Find.ResultsType.AllTypes;
			}
		}
	}

	protected override void ZoomToResults()
	{
		if (Current == this)
		{
			Current = null;
		}

		NavaidLayer.IsCurrentlySearchingForFixes = false;
		base.ZoomToResults();
		// Several results fit the map to the bounding box of their valid locations. Tracking is
		// turned off first so the view stays where it was fitted.
		if (results.Count > 1)
		{
			AviationMap.Instance.TrackingAirplane = false;
			List<Coordinate> points = new List<Coordinate>(results.Count);
			foreach (var entry in results)
			{
				if (entry.ObjectLocation.IsValid)
				{
					points.Add(entry.ObjectLocation);
				}
			}

			var bounds = GeoRectangle.FromPoints(points.ToArray());
			AviationMap.Instance.FitAreaToScreen(bounds, 2.5, true);
			return;
		}

		// Beyond the multi-result case, only a single geohash result zooms the map.
		if (!AppState.AppSettings.GeoHashPhrasesOn || results.Count != 1)
		{
			return;
		}

		var geohash = results[0] as GeohashPhraseEncoder.GeohashPhraseInfo;
		if (geohash == null)
		{
			return;
		}

		GeoRectangle area = new GeoRectangle(geohash.BottomLeft, geohash.TopRight);
		var latitudeSize = area.GetSize().Latitude;
		// Very small geohash cells widen to a 1 NM area and very large ones shrink to a 60 NM
		// area, both around the cell centre. Sizes in between keep the cell's own bounds.
		if (latitudeSize.BaseUnits < 32768)
		{
			area = new GeoRectangle(geohash.Center, Distance.FromNauticalMiles(1));
		}
		else if (latitudeSize.BaseUnits > 1966080)
		{
			area = new GeoRectangle(geohash.Center, Distance.FromNauticalMiles(60));
		}

		// An area reaching past the full bounding area is clipped to it. If the two do not
		// overlap, a 2 NM area around the aircraft is used instead.
		if (!GeoRectangle.FullBoundingArea.Contains(area))
		{
			if (!GeoRectangle.FindIntersection(GeoRectangle.FullBoundingArea, area, out area))
			{
				area = new GeoRectangle(AppState.AircraftStatus.Location, Distance.FromNauticalMiles(2));
			}
		}

		Platform.Instance.ExecuteOnNextTick(() => AviationMap.Instance.FitAreaToScreen(area, 20.0, true));
	}

	public SearchRequest CreateRequest()
	{
		return new SearchRequest { SearchText = Keypad.Text };
	}

	/// <summary>
	/// Adds entry at the front only if no existing entry has the same text, so repeats keep their
	/// old position. When the list grows past 12, the oldest (last) entry is dropped, keeping at
	/// most 12.
	/// </summary>
	void AddToHistory(SearchRequest entry)
	{
		int index = -1;
		for (var i = 0; i < searchHistory.Count; i++)
		{
			// Compares with the current QueryText, not entry.SearchText; both come from Keypad.Text
			// at close time.
			if (searchHistory[i].SearchText == QueryText)
			{
				index = i;
				break;
			}
		}

		if (index == -1)
		{
			searchHistory.Insert(0, entry);
		}

		if (searchHistory.Count > 12)
		{
			searchHistory.RemoveAt(searchHistory.Count - 1);
		}
	}

	void OnKeypadChanged()
	{
		// Mirrors keypad text into the query field, which is what makes typing trigger
		// OnQueryChanged.
		queryField.Text = Keypad.Text;
		ContentPanel.RequestRedraw(StringTable.Lookup(163728));
	}

	void OnFilterClicked(ControlBase sender, Point location)
	{
		AirportDisplay.ShowResultsMenu(this, location, searchAirways, OnFilterSelected, new[] { Find.ResultsType.AllAirports, Find.ResultsType.NavaidsVORs, Find.ResultsType.Intersections, Find.ResultsType.CustomWaypoints, Find.ResultsType.Airways, Find.ResultsType.AllTypes });
	}

	void OnFilterSelected(Coordinate location, Point point, Find.ResultsType type)
	{
		ApplyFilter(type);
	}

	/// <summary>
	/// Stores the type in the shared Find.Filter, relabels the filter button, and, for airports,
	/// first shows a blocking airport dialog. It then resets multi-code state and reruns the search
	/// from scratch.
	/// </summary>
	void ApplyFilter(Find.ResultsType type)
	{
		Find.Filter.ResultsType = type;
		filterButton.Text = StringTable.Lookup(163259) + filterNames[(int)type] + StringTable.Lookup(43839);
		if (type == Find.ResultsType.AllAirports)
		{
			var dialog = new AirportDisplay.AirportSearchDialog(Location);
			dialog.ShowDialog();
		}

		multiCodeMode = false;
		pendingText = null;
		results.Clear();
		RunSearch();
		ContentPanel.RequestRedraw(StringTable.Lookup(163737));
		ContentCanvas.RequestRender(StringTable.Lookup(163737));
	}

	void OnRecentClicked(ControlBase sender, Point location)
	{
		try
		{
			// Each history entry becomes a menu item wrapped in table string 53321 on both sides,
			// with the request itself as the item tag. Failures are logged at a limited rate.
			if (searchHistory.Count > 0)
			{
				PopupMenu menu = new PopupMenu(StringTable.Lookup(163820), Coordinate.Null, location, this);
				foreach (var sr in searchHistory)
				{
					menu.AddItem(StringTable.Lookup(53321) + sr.SearchText + StringTable.Lookup(53321), null, sr, OnRecentSelected);
				}

				menu.Show();
			}
		}
		catch (Exception e)
		{
			Log.ErrorLimited(StringTable.Lookup(163839), e);
		}
	}

	/// <summary>
	/// Loads a past query into the keypad after clearing results and multi-code state, then
	/// requests a redraw.
	/// </summary>
	void OnRecentSelected(Coordinate location, Point point, SearchRequest entry)
	{
		multiCodeMode = false;
		results.Clear();
		QueryText = entry.SearchText;
		queryField.Text = QueryText;
		ContentCanvas.RequestRender(StringTable.Lookup(163333));
		ContentPanel.RequestRedraw(StringTable.Lookup(163378));
	}

	void OnClearClicked(ControlBase sender, Point location)
	{
		Keypad.Text = "";
	}

	/// <summary>
	/// The button's current label decides the action: lookup text runs LookupAddress, and any other
	/// text closes the form with Retry.
	/// </summary>
	void OnFindClicked(ControlBase sender, Point location)
	{
		if (findButton.Text == StringTable.Lookup(163714))
		{
			LookupAddress();
			return;
		}

		this.DialogResult = iDialogResult.Retry;
		Close();
	}

	public override bool TryClose()
	{
		// Nearest results are shown only when the base class actually allows the close.
		if (base.TryClose())
		{
			if (showNearestOnClose)
			{
				Find.ShowNearestResults(nearLocation);
			}

			return true;
		}

		return false;
	}

	void OnCancelClicked(ControlBase sender, Point location)
	{
		Finish(true);
	}

	void OnSelectClicked(ControlBase sender, Point location)
	{
		Finish(false);
	}

	/// <summary>
	/// Before closing, certain exact query strings toggle GPS logging flags or the log tick
	/// interval. A query with a certain prefix switches the geohash phrase setting and saves it.
	/// The form then closes with OK and the chosen results, or with Cancel and empty results.
	/// </summary>
	void Finish(bool cancel)
	{
		if (queryField.Text == StringTable.Lookup(5864))
		{
			Time interval = Time.FromMilliseconds(200);
			Log.TickInterval = interval;
			AppState.MapEventRouter.MessageView.AddMessage(7.0, StringTable.Lookup(163356));
		}
		else if (queryField.Text == StringTable.Lookup(163440))
		{
			GPS.VerboseSpeedLogging = true;
			AppState.MapEventRouter.MessageView.AddMessage(7.0, StringTable.Lookup(163445));
		}
		else if (queryField.Text == StringTable.Lookup(163406))
		{
			GPS.VerbosePositionLogging = true;
			AppState.MapEventRouter.MessageView.AddMessage(7.0, StringTable.Lookup(163411));
		}
		else if (queryField.Text.StartsWith(StringTable.Lookup(163491)))
		{
			if (queryField.Text.EndsWith(StringTable.Lookup(165132)))
			{
				AppState.AppSettings.GeoHashPhrasesOn = true;
			}
			else if (queryField.Text.EndsWith(StringTable.Lookup(165136)))
			{
				AppState.AppSettings.GeoHashPhrasesOn = false;
			}

			AppState.AppSettings.Save();
			AppState.MapEventRouter.MessageView.AddMessage(5.0, StringTable.Lookup(163506) + AppState.AppSettings.GeoHashPhrasesOn.ToString());
		}

		// Finishing counts as OK only when not cancelled, the text is non-empty, and a row is
		// selected or the results are multi-entry.
		if (!cancel && queryField.Text.Length >= 1 && (ResultItem.Selected != null || results.IsMultiEntry))
		{
			if (results.IsMultiEntry)
			{
				// Multi-entry results are rebuilt from the current text, so the edited code chain
				// is resolved in full before it is returned.
				results.Clear();
				RunSearch();
			}

			if (ResultItem.Selected != null)
			{
				// A selected row narrows the returned results to that single target.
				results.Clear();
				results.Add(ResultItem.Selected.geoTarget);
			}

			this.DialogResult = iDialogResult.OK;
		}
		else
		{
			results.Clear();
			this.DialogResult = iDialogResult.Cancel;
			if (showNearestOnClose)
			{
				// The nearest view is shown on the next tick, after this form has finished
				// closing.
				Platform.Instance.ExecuteOnNextTick(ShowNearest);
			}
		}

		Close();
	}

	void OnKeypadItemSelected(NumericKeypad keypad)
	{
		// The active key's label (set by UpdateButtons) decides the action: the cancel label
		// cancels, and any other label selects.
		Finish(keypad.ActiveKey.Text == StringTable.Lookup(56644));
	}

	protected override void OnShown()
	{
		// Clears any previous Request and closes the route, plate and airspace-check forms before
		// the search form is refreshed.
		AppState.MainForm.CenterAndMaximizeChildForm(this);
		Request = null;
		FormBase.CloseForms(new FormBase[] { RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current });
		Refresh();
		base.OnShown();
	}

	protected override void OnSizeChanged(ControlBase sender, int width, int height)
	{
		base.OnSizeChanged(sender, width, height);
		if (Visible)
		{
			ContentCanvas.RequestRender(StringTable.Lookup(167459));
		}
	}

	void ShowNearest()
	{
		Find.ShowNearestResults(nearLocation);
	}

	/// <summary>
	/// A clickable result row. In a single list, the first click selects the row and a second click
	/// finishes the search. In multi-entry mode, a click on a row that is not selected writes that
	/// row's short name into the matching slot of the query.
	/// </summary>
	public class ResultItem : LabelLayer
	{
		/// <summary>
		/// Only one row is selected at a time across all ResultItems. The setter restores the old
		/// row's colours before painting the new one.
		/// </summary>
		static ResultItem selected;
		public bool isHighlighted;
		public GeoSearchable geoTarget;
		/// <summary>
		/// The index of this row's code within the space-separated query. OnClick uses it to
		/// replace that code.
		/// </summary>
		public int indexInQuery;
		public AlphaBitmap icon;
		public ThemeBrush rowBrush;
		static ThemeBrush evenRowBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.White, iColors.Gray_Dark));
		static ThemeBrush oddRowBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter2, iColors.Gray_Darker));
		static ThemeBrush highlightedEvenBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_VeryPale, iColors.Brown_Darker));
		static ThemeBrush highlightedOddBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_VeryPale_Dim, iColors.Brown_Darkest));
		static iColor textColor = new iColor(iColors.Black, iColors.Gray_Lighter);
		static iColor highlightedTextColor = new iColor(iColors.Blue_Darker, iColors.Blue_Lighter_Dim);
		public static ThemeBrush selectedBrush = ThemeBrush.GetOrCreateFromColor(iColors.Blue_Darker);
		public static iColor selectedColors = new iColor(iColors.White, iColors.Gray_Lighter);
		public static ThemeBrush defaultBrush = ColorPalette.GrayDark;
		public static iColor defaultColors = new iColor(iColors.White, iColors.Gray_Lighter2);
		public static ResultItem Selected
		{
			get { return selected; }
			set
			{
				if (selected == value)
				{
					return;
				}

				ResultItem previous = selected;
				if (previous != null)
				{
					previous.RestoreColors();
				}

				selected = value;
				if (selected != null)
				{
					selected.ApplySelectedColors();
				}
			}
		}

		public bool IsSelected
		{
			get { return Selected == this; }
		}

		/// <summary>
		/// The row's stripe follows the parity of rowIndex, so even and odd rows alternate.
		/// Multi-entry rows (highlighted) use a separate stripe pair and text colour.
		/// </summary>
		public ResultItem(int rowIndex, bool highlighted, GeoSearchable target, string prefix, int extraHeight, int queryIndex, Rectangle bounds) : base("", bounds, 50 + extraHeight)
		{
			isHighlighted = highlighted;
			geoTarget = target;
			indexInQuery = queryIndex;
			IsActive = true;
			BackgroundBrush = defaultBrush;
			BackgroundColor = (Color)defaultColors;
			if (isHighlighted)
			{
				rowBrush = (rowIndex % 2) == 0 ? highlightedEvenBrush : highlightedOddBrush;
			}
			else
			{
				rowBrush = (rowIndex % 2) == 0 ? evenRowBrush : oddRowBrush;
			}

			Background = rowBrush;
			Text_Color = (isHighlighted ? highlightedTextColor : textColor);
			string iconFile;
			if (target.ObjectType == StringTable.Lookup(6220))
			{
				iconFile = StringTable.Lookup(43437);
			}
			else if (target.ObjectType == StringTable.Lookup(6224))
			{
				iconFile = StringTable.Lookup(50245);
			}
			else if (target.ObjectType == StringTable.Lookup(34924))
			{
				// Type 34924 rows get no icon, and OnClick ignores them in multi-entry mode.
				iconFile = null;
			}
			else if (target.ObjectType == StringTable.Lookup(50816))
			{
				iconFile = StringTable.Lookup(54380);
			}
			else
			{
				iconFile = StringTable.Lookup(50291);
			}

			if (iconFile != null)
			{
				// The second bitmap path is formed from the first by swapping one table string for
				// another, and it is used in night mode.
				icon = new AlphaBitmap(Constants.ImagesDir + iconFile, Constants.ImagesDir + iconFile.Replace(StringTable.Lookup(45478), StringTable.Lookup(1402)));
				icon.UsesNightModeBitmap = true;
			}

			if (target.ObjectType == StringTable.Lookup(6220))
			{
				Text = prefix + StringTable.Lookup(36769) + target.ObjectCode + StringTable.Lookup(36771) + target.ObjectName + StringTable.Lookup(36245) + target.ObjectCityState + StringTable.Lookup(48355) + target.DistanceDirectionTo.Distance.ToStringNM() + StringTable.Lookup(36853);
			}
			else if (target.ObjectType == StringTable.Lookup(6224))
			{
				Text = prefix + target.ObjectName + StringTable.Lookup(163486) + target.DistanceDirectionTo.Distance.ToStringNM() + StringTable.Lookup(36853);
			}
			else if (target.ObjectType == StringTable.Lookup(34924))
			{
				Text = prefix + StringTable.Lookup(36769) + target.ObjectCode + StringTable.Lookup(163563);
			}
			else if (target.ObjectType == StringTable.Lookup(50816))
			{
				// A zero distance leaves the distance out of the label.
				if (target.DistanceDirectionTo.Distance.Feet > 0)
				{
					Text = prefix + target.ObjectName + StringTable.Lookup(48355) + target.ObjectType + StringTable.Lookup(163522) + target.DistanceDirectionTo.Distance.ToStringNM() + StringTable.Lookup(36853);
				}
				else
				{
					Text = prefix + target.ObjectName + StringTable.Lookup(48355) + target.ObjectType + StringTable.Lookup(36853);
				}
			}
			else
			{
				string name = target.ObjectType;
				// Types with this prefix, or equal to 6817, get the navaid frequency added. This
				// happens only when a navaid with that id is found, has a frequency, and lies
				// under 999999 squared units from the target.
				if (target.ObjectType.StartsWith(StringTable.Lookup(6749)) || target.ObjectType == StringTable.Lookup(6817))
				{
					NavaidInfo navaid = Find.NavaidById(target.ObjectShortName);
					if (navaid != null && !string.IsNullOrEmpty(navaid.Frequency))
					{
						if (Geo.FindDistance_SquaredUnits(target.ObjectLocation, navaid.Location) < 999999L)
						{
							name += StringTable.Lookup(163526) + navaid.Frequency;
						}
					}
				}

				// The code is shown separately only when it differs from the name, so the same
				// text is not printed twice.
				if (target.ObjectCode != target.ObjectName)
				{
					Text = prefix + StringTable.Lookup(36769) + target.ObjectCode + StringTable.Lookup(36771) + target.ObjectName + StringTable.Lookup(48355) + name + StringTable.Lookup(21140) + target.ObjectCityState + StringTable.Lookup(48355) + target.DistanceDirectionTo.Distance.ToStringNM() + StringTable.Lookup(36853);
				}
				else
				{
					Text = prefix + target.ObjectName + StringTable.Lookup(48355) + name + StringTable.Lookup(21140) + target.ObjectCityState + StringTable.Lookup(48355) + target.DistanceDirectionTo.Distance.ToStringNM() + StringTable.Lookup(36853);
				}
			}
		}

		protected override void DrawContent(Graphics graphics, Bitmap bitmap, int x, int y)
		{
			base.DrawContent(graphics, bitmap, x, y);
			if (icon != null)
			{
				// Centres the icon in any height above 50. For example, a 60 pixel row gives an
				// offset of 5, and the icon is drawn 3 pixels below the row's top.
				var offset = (Height - 50) >> 1;
				ImageUtility.DrawImage(icon, bitmap, graphics, new Rectangle(this.Left + x, this.Top + y + offset - 2, icon.Width, icon.Height));
			}
		}

		protected override void OnClick(int x, int y)
		{
			base.OnClick(x, y);
			// A second click on the selected row either clears the selection (multi-entry) or
			// finishes the search with this row as the result.
			if (IsSelected)
			{
				if (SearchForm.Current.results.IsMultiEntry)
				{
					Selected = null;
					return;
				}

				SearchForm.Current.Finish(false);
				return;
			}

			if (SearchForm.Current.results.IsMultiEntry == false)
			{
				Selected = this;
				return;
			}

			if (geoTarget.ObjectType == StringTable.Lookup(34924))
			{
				return;
			}

			// Splits the current query on spaces and swaps in this row's short name. It then
			// rebuilds the query with table string 47022 after every part, including the last.
			string[] parts = SearchForm.Current.QueryText.Split(' ');
			parts[indexInQuery] = geoTarget.ObjectShortName;
			string query = "";
			foreach (string part in parts)
			{
				query += part + StringTable.Lookup(47022);
			}

			SearchForm.Current.QueryText = query;
			SearchForm.Current.queryField.Text = SearchForm.Current.QueryText;
			SearchForm.Current.ContentCanvas.RequestRender(StringTable.Lookup(163533));
			SearchForm.Current.ContentPanel.RequestRedraw(StringTable.Lookup(163533));
		}

		protected override void OnMouseDown(int x, int y)
		{
			base.OnMouseDown(x, y);
		}

		protected override void ApplyOffset(int x, int y)
		{
			base.ApplyOffset(x, y);
		}

		void ApplySelectedColors()
		{
			Background = selectedBrush;
			Text_Color = selectedColors;
		}

		void RestoreColors()
		{
			Background = rowBrush;
			Text_Color = (isHighlighted ? highlightedTextColor : textColor);
		}
	}
}
