/*
 * Builds a page that lists chart files grouped by category. init lays out a grid of category
 * buttons, and each button is tagged with a ChartGroup whose loader builds that category's
 * ChartEntry list the first time it is read. Selecting a button calls ReloadList, which fills the
 * content panel with one ChartEntryControl row per entry. The static ChartCatalogs helpers build
 * entries by setting a shared context and then adding charts or states, checking on disk whether
 * each main file exists and reading its effective date. Clicking an available chart's title offers
 * to delete its files, and a successful delete makes closing the page show a message and exit the
 * application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Updating;

internal class ChartLibraryPage : FormBase {
	/// <summary>
	/// Holds the most recently constructed page, or null after that page closes. ChartEntryControl
	/// reads it after a deletion to update the footer.
	/// </summary>
	private static ChartLibraryPage instance;
	private MenuItem.MenuGroup menuGroup;
	private ChartCategory category;
	/// <summary>
	/// Number of category buttons placed so far. In AddMenuItem, each multiple of the per-column
	/// count starts a new column.
	/// </summary>
	private int curItemCount;
	/// <summary>
	/// Largest button right edge plus 10 pixels seen so far. It becomes the x position of the next
	/// column.
	/// </summary>
	private int maxColumnRight;
	/// <summary>
	/// Lowest button bottom edge seen so far. The content panel starts 10 pixels below it.
	/// </summary>
	private int maxColumnBottom;
	/// <summary>
	/// Every category button added, kept so their widths can be matched once the grid is complete.
	/// </summary>
	private List<ControlBase> labels = new List<ControlBase>();

	public static ChartLibraryPage Current {
		get { return instance; }
		private set { instance = value; }
	}

	/// <summary>
	/// Registers itself as Current before building, so Current already points at this page while
	/// init runs.
	/// </summary>
	public ChartLibraryPage(IForm owner) : base(owner) {
		Current = this;
		init();
	}

	protected override void OnClosed() {
		ChartLibraryPage thisInstance = Current;
		// Clears the static reference only if it still points at this page, so a newer page that
		// replaced it stays reachable.
		if (this == thisInstance) {
			Current = null;
		}

		base.OnClosed();
		// RestartRequired is set by any successful delete. The message is queued for the next
		// tick, so it runs after OnClosed returns.
		if (ChartEntryControl.RestartRequired) {
			Platform.Instance.ExecuteOnNextTick(new Action(ShowRestartMessage));
		}
	}

	/// <summary>
	/// Shows a modal OK message and then asks the platform to exit the application. It is reached
	/// through OnClosed when RestartRequired is set.
	/// </summary>
	private static void ShowRestartMessage() {
		iMessageBox.ShowModal(null, StringTable.Lookup(179641), StringTable.Lookup(179668), iMessageBox.Buttons.OK);
		Platform.Instance.ExitApplication(null, null);
	}

	/// <summary>
	/// Builds the page from the constructor in this order: title, category button grid, a content
	/// panel sized to the space under the grid, then the first list. The panel must exist before
	/// ReloadList, because ReloadList writes into it.
	/// </summary>
	private void init() {
		int btnX, btnY, unitLblWidth, unitLblHeight;
		ClearContent();
		Title = StringTable.Lookup(179214);
		UpdateTitle();

		// Buttons start 10 pixels from the left and 10 pixels below the title bar. AddMenuItem
		// advances these positions through its ref parameters.
		btnX = 10;
		btnY = TitleBar.HeaderBottom + 10;

		this.menuGroup = new MenuItem.MenuGroup(StringTable.Lookup(179306));
		menuGroup.SelectionChanged += new Action<MenuItem>(OnCategoryChanged);

		// Each call places one button and moves btnX/btnY on. Airport diagrams and airport images
		// share the AirportImages category value, and low and high enroute share Enroute, but each
		// button has its own loader.
		this.AddMenuItem(StringTable.Lookup(179252), ChartCategory.Sectional, ChartCatalogs.LoadSectionals, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(179263), ChartCategory.SectionalSecondary, ChartCatalogs.LoadSectionalInsets, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(82880), ChartCategory.Tac, ChartCatalogs.LoadTac, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(82884), ChartCategory.Wac, ChartCatalogs.LoadWac, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(179242), ChartCategory.DataFiles, ChartCatalogs.LoadDataFiles, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(44814), ChartCategory.AirportImages, ChartCatalogs.LoadAirportDiagrams, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(179296), ChartCategory.AirportImages, ChartCatalogs.LoadAirportImages, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(54935), ChartCategory.Plates, ChartCatalogs.LoadPlates, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(82903), ChartCategory.Enroute, ChartCatalogs.LoadLowEnroute, ref btnX, ref btnY);
		this.AddMenuItem(StringTable.Lookup(82467), ChartCategory.Enroute, ChartCatalogs.LoadHighEnroute, ref btnX, ref btnY);

		// Applied once every button exists, so the whole set is passed together.
		ControlBase.MatchWidths(this.labels.ToArray());
		// The panel fills the area under the lowest button: a 10-pixel gap, 2-pixel side margins,
		// and 5 pixels left at the bottom. For example, a Width of 800 gives a panel 796 wide.
		btnY = this.maxColumnBottom + 10;
		btnX = 2;
		unitLblWidth = Width - 2 * btnX;
		unitLblHeight = Height - 5 - btnY;
		ContentCanvas.ArmClickWindow();

		ContentPanel = new ContentPanel2(this, btnX, btnY, unitLblWidth, unitLblHeight);
		// Fills the panel for the button that AddMenuItem activated first.
		this.ReloadList();
		base.FinishLayout();
	}

	/// <summary>
	/// Places one category button in a column-major grid. Buttons stack down a column with a 5 or
	/// 10 pixel gap; after every columns-th button, btnY returns to the column top and btnX jumps
	/// to the widest right edge so far. With columns 4, height 40 and gap 5, buttons sit at y0,
	/// y0+45, y0+90 and y0+135; after the fourth, btnY becomes y0+135 - 3*45 = y0.
	/// </summary>
	private MenuItem AddMenuItem(string txt, ChartCategory forlist, Func<List<ChartEntry>> loader, ref int btnX, ref int btnY) {
		// Five buttons per column in compact portrait layout, otherwise four. With five, the
		// padding added to the text width drops from 100 to 80.
		int columns = Constants.IsCompactLayout && Constants.IsPortraitMode ? 5 : 4;
		Size wordSize = FontScaling.Font13Bold.MeasureLine(txt);
		int height = Constants.IsCompactLayout ? 30 : 40;
		int padding = columns == 4 ? 100 : 80;
		Rectangle rect = new Rectangle(btnX, btnY, wordSize.Width + padding, height);
		MenuItem btn = this.AddControl(new MenuItem(this.menuGroup, txt, rect));
		this.maxColumnBottom = Math.Max(this.maxColumnBottom, btn.Bottom);
		this.labels.Add(btn);
		int right = btn.Right + 10;
		if (right > this.maxColumnRight) {
			this.maxColumnRight = right;
		}

		// The first button added becomes the group's active one, so the page opens with a category
		// selected.
		if (this.menuGroup.Items.Count == 1) {
			btn.ActivateInGroup();
		}
		// Each button gets its own ChartGroup, so a category's list is built on first selection
		// and then reused.
		btn.Tag = new ChartGroup(forlist, loader);
		this.curItemCount++;
		int spacing = FontScaling.isHighDensity ? 10 : 5;
		if (this.curItemCount % columns != 0) {
			btnY = btn.Bottom + spacing;
		} else {
			btnY = btn.Top - (columns - 1) * (spacing + btn.Height);
			btnX = this.maxColumnRight;
		}
		return btn;
	}

	private void OnCategoryChanged(MenuItem item) {
		this.ReloadList();
	}

	/// <summary>
	/// Rebuilds the panel from the selected button's ChartGroup. Reading Entries runs the loader on
	/// first access. Returns early when nothing is selected, or when the group's category equals
	/// the category field.
	/// </summary>
	private void ReloadList() {
		MenuItem selected = this.menuGroup.SelectedItem;
		if (selected == null)
			return;

		// AddMenuItem sets every button's Tag to a ChartGroup, so this cast matches for items in
		// this menu group.
		ChartGroup group = selected.Tag as ChartGroup;
		if (group.Category == this.category)
			return;

		this.LoadCategoryList(group.Entries);
		ContentPanel.SetFooter(StringTable.Lookup(179316));
	}

	/// <summary>
	/// Stacks one row control per entry, starting at y = 0 and adding each row's height to y, then
	/// scrolls the panel back to the top. An empty list leaves the panel empty.
	/// </summary>
	private void LoadCategoryList(List<ChartEntry> entries) {
		ContentPanel.ClearControls();
		int x = 5;
		int y = 0;
		foreach (ChartEntry entry in entries) {
			ChartEntryControl control = new ChartEntryControl(entry, x, y);
			ContentPanel.AddControl(control);
			y += control.Height;
		}
		ContentPanel.ViewportOffset = 0;
	}

	/// <summary>
	/// Returns the first line that has non-whitespace content, returned untrimmed. A missing path
	/// gives a fixed missing-file text, and any exception gives a fixed error text. If the file has
	/// only blank lines, ReadLine returns null at the end, Trim throws, and the catch supplies the
	/// error text.
	/// </summary>
	public static string ReadFirstLine(string path) {
		string line;
		try {
			if (!File.Exists(path)) {
				line = StringTable.Lookup(179265);
			} else {
				using (StreamReader reader = File.OpenText(path)) {
					do {
						line = reader.ReadLine();
					} while (string.IsNullOrEmpty(line.Trim()));
				}
			}
		} catch (Exception) {
			line = StringTable.Lookup(111965);
		}
		return line;
	}

	/// <summary>
	/// One chart row. Directory plus FileNamePrefix locates the entry's main file for the existence
	/// check, and also its files for sizing and deletion.
	/// </summary>
	public class ChartEntry {
		public string Title;
		public string Subtitle;
		public string Directory;
		private string fileNamePrefix;
		public bool IsAvailable;
		public bool IsPending;
		public string StatusText;
		public bool IsLocked;
		public string SizeText;
		/// <summary>
		/// MinValue means no date was read. ChartEntryControl then falls back to the status text or
		/// the availability text.
		/// </summary>
		public DateTime EffectiveDate = DateTime.MinValue;

		public string FileNamePrefix {
			get { return fileNamePrefix; }
			set { fileNamePrefix = value; }
		}

		/// <summary>
		/// Yields files in Directory matching FileNamePrefix followed by a fixed pattern, used as a
		/// Directory.GetFiles search pattern. Because this is an iterator, GetFiles runs, and can
		/// throw, only when enumeration starts.
		/// </summary>
		public IEnumerable<string> EnumerateFiles() {
			string[] files = System.IO.Directory.GetFiles(Directory, FileNamePrefix + StringTable.Lookup(38038));
			if (files == null)
				yield break;

			foreach (string file in files) {
				yield return file;
			}
		}
	}

	/// <summary>
	/// Pairs a category with a loader and caches the loader's list.
	/// </summary>
	public class ChartGroup {
		public ChartCategory Category;
		private List<ChartEntry> entries;
		private Func<List<ChartEntry>> loader;

		public List<ChartEntry> Entries {
			get {
				// The loader runs on the first read. A null result is not cached, so the loader
				// would run again on the next read.
				if (entries == null) {
					entries = loader();
				}
				return entries;
			}
		}

		public ChartGroup(ChartCategory category, Func<List<ChartEntry>> loader) {
			Category = category;
			this.loader = loader;
		}
	}

	/// <summary>
	/// Builds the entry list for each category. The static fields form a shared context: SetContext
	/// writes it, and CreateEntry, AddChart and AddState read it. SetContext must come before any
	/// add in a loader, and loaders running interleaved would overwrite each other's context.
	/// </summary>
	private static class ChartCatalogs {
		private static List<ChartEntry> currentList;
		private static string titlePrefix;
		private static string fileNamePrefix;
		private static string directory;
		private static string subtitle;

		/// <summary>
		/// An empty title prefix makes each title the chart name itself. A fixed file-name prefix
		/// goes ahead of each name.
		/// </summary>
		public static List<ChartEntry> LoadSectionals() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, "", StringTable.Lookup(180219), Constants.SectionalsDir);
			AddCharts(StringTable.Lookup(179279), StringTable.Lookup(179291), StringTable.Lookup(179363), StringTable.Lookup(179372),
				StringTable.Lookup(179384), StringTable.Lookup(179330), StringTable.Lookup(179339), StringTable.Lookup(179347),
				StringTable.Lookup(179358), StringTable.Lookup(179438), StringTable.Lookup(179445), StringTable.Lookup(179453),
				StringTable.Lookup(179397), StringTable.Lookup(179409), StringTable.Lookup(179419), StringTable.Lookup(180003),
				StringTable.Lookup(180011), StringTable.Lookup(180024), StringTable.Lookup(179972), StringTable.Lookup(179986),
				StringTable.Lookup(179997), StringTable.Lookup(180071), StringTable.Lookup(180083), StringTable.Lookup(180091),
				StringTable.Lookup(180033), StringTable.Lookup(180042), StringTable.Lookup(180054), StringTable.Lookup(180063),
				StringTable.Lookup(180133), StringTable.Lookup(180141), StringTable.Lookup(180156), StringTable.Lookup(180104),
				StringTable.Lookup(180118), StringTable.Lookup(180126), StringTable.Lookup(180199), StringTable.Lookup(83375),
				StringTable.Lookup(180211));
			return list;
		}

		public static List<ChartEntry> LoadSectionalInsets() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, "", StringTable.Lookup(179841), Constants.SectionalsDir);
			AddCharts(StringTable.Lookup(180160), StringTable.Lookup(180170), StringTable.Lookup(180177), StringTable.Lookup(180191),
				StringTable.Lookup(179752), StringTable.Lookup(179759), StringTable.Lookup(179772), StringTable.Lookup(179718),
				StringTable.Lookup(179735), StringTable.Lookup(179742), StringTable.Lookup(179816), StringTable.Lookup(179823),
				StringTable.Lookup(179831), StringTable.Lookup(179836), StringTable.Lookup(179785), StringTable.Lookup(179792),
				StringTable.Lookup(179875), StringTable.Lookup(179894));
			return list;
		}

		/// <summary>
		/// Returns an empty list when the plates directory is missing. Otherwise adds every state
		/// code except HI, with an empty file prefix so each file name is the state code.
		/// </summary>
		public static List<ChartEntry> LoadPlates() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, "", "", Constants.PlatesDir);
			if (!Directory.Exists(Constants.PlatesDir))
				return list;

			foreach (StateCode state in StateNames.AllStateCodes) {
				if (state != StateCode.HI) {
					AddState(state);
				}
			}
			return list;
		}

		/// <summary>
		/// Skips AK, PR, VI and HI. Every other entry is marked pending, so its row shows the
		/// pending text plus its date instead of expiry text.
		/// </summary>
		public static List<ChartEntry> LoadAirportImages() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, "", StringTable.Lookup(82437), Constants.AptImagesDir);
			foreach (StateCode state in StateNames.AllStateCodes) {
				if (state == StateCode.AK || state == StateCode.PR || state == StateCode.VI || state == StateCode.HI)
					continue;

				ChartEntry entry = AddState(state);
				if (entry != null) {
					entry.IsPending = true;
				}
			}
			return list;
		}

		public static List<ChartEntry> LoadAirportDiagrams() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, "", StringTable.Lookup(43891), Constants.AptDiagramsDir);
			foreach (StateCode state in StateNames.AllStateCodes) {
				AddState(state);
			}
			return list;
		}

		/// <summary>
		/// Three SetContext calls append three groups to one list. Each group has its own title and
		/// file prefix, all share the directory, and entry order follows the call order.
		/// </summary>
		public static List<ChartEntry> LoadLowEnroute() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, StringTable.Lookup(84598), StringTable.Lookup(178606), Constants.LowEnrouteDir);
			AddCharts(StringTable.Lookup(100249), StringTable.Lookup(100252), StringTable.Lookup(179915), StringTable.Lookup(179919),
				StringTable.Lookup(100322), StringTable.Lookup(100325), StringTable.Lookup(179923), StringTable.Lookup(179927),
				StringTable.Lookup(85872), StringTable.Lookup(85836), StringTable.Lookup(85885), StringTable.Lookup(102972),
				StringTable.Lookup(85869), StringTable.Lookup(85842), StringTable.Lookup(179931), StringTable.Lookup(179934),
				StringTable.Lookup(178465), StringTable.Lookup(178468), StringTable.Lookup(178471), StringTable.Lookup(178474),
				StringTable.Lookup(178477), StringTable.Lookup(102975), StringTable.Lookup(178480), StringTable.Lookup(178483),
				StringTable.Lookup(178486), StringTable.Lookup(178489), StringTable.Lookup(178492), StringTable.Lookup(178495),
				StringTable.Lookup(178434), StringTable.Lookup(178437), StringTable.Lookup(178440), StringTable.Lookup(178443),
				StringTable.Lookup(178446), StringTable.Lookup(178449), StringTable.Lookup(178452), StringTable.Lookup(178455),
				StringTable.Lookup(178458), StringTable.Lookup(178529));
			SetContext(list, StringTable.Lookup(84590), StringTable.Lookup(179904), Constants.LowEnrouteDir);
			AddCharts(StringTable.Lookup(178556), StringTable.Lookup(178502), StringTable.Lookup(178510), StringTable.Lookup(178518),
				StringTable.Lookup(178592), StringTable.Lookup(178599), StringTable.Lookup(85544), StringTable.Lookup(85548),
				StringTable.Lookup(85552), StringTable.Lookup(85556), StringTable.Lookup(85560), StringTable.Lookup(85564),
				StringTable.Lookup(85504), StringTable.Lookup(85508), StringTable.Lookup(85512), StringTable.Lookup(85516));
			SetContext(list, StringTable.Lookup(178536), StringTable.Lookup(178543), Constants.LowEnrouteDir);
			AddCharts(StringTable.Lookup(179848), StringTable.Lookup(179852), StringTable.Lookup(179856), StringTable.Lookup(179860),
				StringTable.Lookup(179864), StringTable.Lookup(179868), StringTable.Lookup(179936), StringTable.Lookup(179940),
				StringTable.Lookup(179944), StringTable.Lookup(179948), StringTable.Lookup(179952), StringTable.Lookup(179956),
				StringTable.Lookup(179960), StringTable.Lookup(179964));
			return list;
		}

		public static List<ChartEntry> LoadHighEnroute() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, StringTable.Lookup(178589), StringTable.Lookup(178659), Constants.HighEnrouteDir);
			AddCharts(StringTable.Lookup(100249), StringTable.Lookup(100252), StringTable.Lookup(100255), StringTable.Lookup(100322),
				StringTable.Lookup(100325), StringTable.Lookup(85839), StringTable.Lookup(85872), StringTable.Lookup(85836),
				StringTable.Lookup(85885), StringTable.Lookup(102972), StringTable.Lookup(85869), StringTable.Lookup(85842));
			SetContext(list, StringTable.Lookup(178569), StringTable.Lookup(178577), Constants.HighEnrouteDir);
			AddCharts(StringTable.Lookup(178669), StringTable.Lookup(178676), StringTable.Lookup(85771), StringTable.Lookup(85775),
				StringTable.Lookup(85779), StringTable.Lookup(85783), StringTable.Lookup(85787));
			// The last group holds a single chart, added directly through AddChart.
			SetContext(list, StringTable.Lookup(178536), StringTable.Lookup(178619), Constants.HighEnrouteDir);
			AddChart(StringTable.Lookup(178615));
			return list;
		}

		public static List<ChartEntry> LoadTac() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, "", StringTable.Lookup(178683), Constants.TacDir);
			AddCharts(StringTable.Lookup(180160), StringTable.Lookup(179291), StringTable.Lookup(178624), StringTable.Lookup(178645),
				StringTable.Lookup(179384), StringTable.Lookup(179339), StringTable.Lookup(179347), StringTable.Lookup(178652),
				StringTable.Lookup(178214), StringTable.Lookup(179358), StringTable.Lookup(179438), StringTable.Lookup(179445),
				StringTable.Lookup(179772), StringTable.Lookup(178231), StringTable.Lookup(180003), StringTable.Lookup(180024),
				StringTable.Lookup(179997), StringTable.Lookup(180071), StringTable.Lookup(180083), StringTable.Lookup(180091),
				StringTable.Lookup(178180), StringTable.Lookup(180042), StringTable.Lookup(180054), StringTable.Lookup(178200),
				StringTable.Lookup(178272), StringTable.Lookup(180133), StringTable.Lookup(178285), StringTable.Lookup(178296),
				StringTable.Lookup(180141), StringTable.Lookup(178244), StringTable.Lookup(180104), StringTable.Lookup(180118),
				StringTable.Lookup(180126), StringTable.Lookup(178254), StringTable.Lookup(178260));
			return list;
		}

		public static List<ChartEntry> LoadWac() {
			List<ChartEntry> list = new List<ChartEntry>();
			SetContext(list, "", StringTable.Lookup(178983), Constants.WacDir);
			AddCharts(StringTable.Lookup(178341), StringTable.Lookup(178346), StringTable.Lookup(178351), StringTable.Lookup(178357),
				StringTable.Lookup(178363), StringTable.Lookup(178305), StringTable.Lookup(178311), StringTable.Lookup(178317),
				StringTable.Lookup(178323), StringTable.Lookup(178329), StringTable.Lookup(178335), StringTable.Lookup(178405),
				StringTable.Lookup(178411), StringTable.Lookup(178417), StringTable.Lookup(178423), StringTable.Lookup(178429),
				StringTable.Lookup(178371), StringTable.Lookup(178377), StringTable.Lookup(178383), StringTable.Lookup(178389),
				StringTable.Lookup(178395), StringTable.Lookup(178977));
			return list;
		}

		/// <summary>
		/// Builds two fixed entries directly from the first line of two data files, without the
		/// shared context, and resets currentList. The entries are unlocked, and with no
		/// EffectiveDate set, their StatusText becomes the row's detail text.
		/// </summary>
		public static List<ChartEntry> LoadDataFiles() {
			currentList = null;
			List<ChartEntry> list = new List<ChartEntry>();
			ChartEntry entry = new ChartEntry();
			entry.Title = StringTable.Lookup(82830);
			entry.StatusText = ChartLibraryPage.ReadFirstLine(Path.Combine(Constants.DataDir, StringTable.Lookup(81934)));
			entry.IsLocked = false;
			entry.IsAvailable = !string.IsNullOrEmpty(entry.StatusText);
			list.Add(entry);
			entry = new ChartEntry();
			entry.Title = StringTable.Lookup(82913);
			entry.StatusText = ChartLibraryPage.ReadFirstLine(Path.Combine(Constants.StaticDataDir, StringTable.Lookup(81950)));
			entry.IsLocked = false;
			entry.IsAvailable = !string.IsNullOrEmpty(entry.StatusText);
			list.Add(entry);
			return list;
		}

		/// <summary>
		/// Sets the context that CreateEntry reads. The subtitle is derived from the directory.
		/// </summary>
		private static void SetContext(List<ChartEntry> list, string title, string filePrefix, string dir) {
			currentList = list;
			titlePrefix = title;
			fileNamePrefix = filePrefix;
			directory = dir;
			subtitle = SubtitleFor(dir);
		}

		/// <summary>
		/// Compares by string equality against the known directory constants. Any other directory,
		/// including the data directories, gives an empty subtitle.
		/// </summary>
		private static string SubtitleFor(string dir) {
			if (dir == Constants.SectionalsDir)
				return StringTable.Lookup(82934);
			if (dir == Constants.TacDir)
				return StringTable.Lookup(178988);
			if (dir == Constants.WacDir)
				return StringTable.Lookup(178944);
			if (dir == Constants.LowEnrouteDir)
				return StringTable.Lookup(178968);
			if (dir == Constants.HighEnrouteDir)
				return StringTable.Lookup(179050);
			if (dir == Constants.PlatesDir)
				return StringTable.Lookup(179069);
			if (dir == Constants.AptDiagramsDir)
				return StringTable.Lookup(44622);
			if (dir == Constants.AptImagesDir)
				return StringTable.Lookup(179025);
			return "";
		}

		private static void AddCharts(params string[] names) {
			foreach (string name in names) {
				AddChart(name);
			}
		}

		/// <summary>
		/// New entries start locked. The title is the context title prefix plus title, and the file
		/// prefix is the context prefix plus fileName.
		/// </summary>
		private static ChartEntry CreateEntry(string title, string fileName) {
			return new ChartEntry {
				Title = titlePrefix + title,
				IsLocked = true,
				Subtitle = subtitle,
				Directory = directory,
				FileNamePrefix = fileNamePrefix + fileName
			};
		}

		/// <summary>
		/// Uses the name as both title and file name. The main file path is a plain concatenation
		/// of directory, prefix and a fixed suffix, with no separator inserted. If that file
		/// exists, the entry is available and dated from its version string; if not, the entry is
		/// still added, unavailable and with EffectiveDate at MinValue.
		/// </summary>
		private static void AddChart(string name) {
			ChartEntry entry = CreateEntry(name, name);
			string path = entry.Directory + entry.FileNamePrefix + StringTable.Lookup(88184);
			if (File.Exists(path)) {
				entry.IsAvailable = true;
				string version = ComponentFile.GetGtjVersion(path);
				entry.EffectiveDate = ParseVersionDate(version);
			}
			currentList.Add(entry);
		}

		/// <summary>
		/// A state code of zero returns null without adding anything, which is why
		/// LoadAirportImages checks for null. The title comes from StateNames2 indexed by the
		/// numeric code, and the file name is the code's enum name.
		/// </summary>
		private static ChartEntry AddState(StateCode state) {
			if (state == 0)
				return null;

			ChartEntry entry = CreateEntry(StateNames.StateNames2[(int)state], state.ToString());
			string path = entry.Directory + entry.FileNamePrefix + StringTable.Lookup(56333);
			if (File.Exists(path)) {
				entry.IsAvailable = true;
				entry.EffectiveDate = ReadCycleDate(path);
			}
			currentList.Add(entry);
			return entry;
		}

		/// <summary>
		/// If the marker text is absent or at position 0, the whole version string goes to
		/// Utilities.ParseDate. Otherwise the text from four characters past the marker's start is
		/// split on '-' and read as month, day, year. Any part count other than three returns the
		/// current UTC time. A non-numeric part makes int.Parse throw, and the exception leaves
		/// this method.
		/// </summary>
		private static DateTime ParseVersionDate(string version) {
			DateTime date = Time.UtcNow;
			int index = version.IndexOf(StringTable.Lookup(82711));
			if (index <= 0) {
				return Utilities.ParseDate(version);
			}

			version = version.Substring(index + 4);
			string[] parts = version.Split(new char[] { '-' });
			if (parts.Length != 3)
				return date;

			int month = int.Parse(parts[0]);
			int day = int.Parse(parts[1]);
			int year = int.Parse(parts[2]);
			return new DateTime(year, month, day);
		}

		/// <summary>
		/// Handles two formats. If the text starts with a fixed marker, everything from index 5 to
		/// the end is parsed and 365 days are added; with 20 characters of text, that is characters
		/// 5 to 19 (length 15). Otherwise a second marker is looked for in the lower-cased text,
		/// and the date is taken from four characters past it up to the next end marker, with no
		/// offset. If either marker is missing, the result is MinValue.
		/// </summary>
		private static DateTime ReadCycleDate(string path) {
			string text = Utilities.ReadTextFile(path);
			int start = 5;
			int length = text.Length - start;
			TimeSpan offset = TimeSpan.FromDays(365d);
			if (!text.StartsWith(StringTable.Lookup(179104))) {
				int index = text.ToLower().IndexOf(StringTable.Lookup(56338));
				if (index < 0)
					return DateTime.MinValue;

				start = index + 4;
				int end = text.IndexOf(StringTable.Lookup(46321), start);
				if (end < 0)
					return DateTime.MinValue;

				length = end - start;
				offset = TimeSpan.Zero;
			}
			return Utilities.ParseDate(text.Substring(start, length)) + offset;
		}
	}

	/// <summary>
	/// One 650-pixel-wide row, with the title on the left and a detail text on the right whose
	/// content and color depend on the entry.
	/// </summary>
	private class ChartEntryControl : ControlBase {
		private static iColor defaultColor = new iColor(iColors.Black, iColors.Gray_Lighter);
		/// <summary>
		/// Static, so it outlives both the row and the page. It is set by deletes and read in
		/// OnClosed.
		/// </summary>
		public static bool RestartRequired = false;

		public ChartEntry Entry;
		public LabelLayer titleLabel;
		public LabelLayer detailLabel;

		public ChartEntryControl(ChartEntry entry, int x, int y) {
			Entry = entry;
			// Screens narrower than 740 pixels get 165/250-pixel columns instead of 280/390. The
			// detail column starts 10 pixels after the title column.
			bool narrow = Constants.Width < 740;
			int height = FontScaling.isHighDensity ? 50 : 35;
			int titleWidth = narrow ? 165 : 280;
			int titleX = 0;
			int detailX = titleX + titleWidth + 10;
			int detailWidth = narrow ? 250 : 390;
			Bounds = new Rectangle(x, y, 650, height);
			Font = FontScaling.PixelFontSet.HeadingFont;
			Background = null;
			ForeColor = ControlBase.DefaultForeColor;
			ControlBase.LastCreated = this;

			string detail = "";
			iColor color = defaultColor;
			// Detail text is chosen in priority order. Pending entries show the pending text with
			// the date. Dated entries show the date plus expiry text, in red once expired. Next
			// comes any status text. Otherwise the row shows purple available or unavailable text.
			if (entry.IsPending) {
				detail = StringTable.Lookup(179110) + entry.EffectiveDate.ToString(StringTable.Lookup(45132), AppState.DateFormat);
			} else if (entry.EffectiveDate > DateTime.MinValue) {
				bool expired;
				string remaining = GetExpiryText(entry, out expired);
				if (expired) {
					color = iColors.Red;
				}
				detail = entry.EffectiveDate.ToString(StringTable.Lookup(45132), AppState.DateFormat) + remaining;
			} else if (!string.IsNullOrEmpty(entry.StatusText)) {
				detail = entry.StatusText;
			} else {
				color = iColors.Purple;
				detail = entry.IsAvailable ? StringTable.Lookup(179132) : StringTable.Lookup(179116);
			}

			BitmapFont font = FontScaling.Font14Regular;
			BitmapFont linkFont = FontScaling.Font14Underline;
			titleLabel = AddChild(new LabelLayer(entry.Title, new Rectangle(titleX, 0, titleWidth, height), 0, font, null, null));
			titleLabel.TextScale = 0.96f;
			// Only available, locked entries get a clickable, link-styled title. Data-file entries
			// are unlocked and charts with a missing main file are unavailable, so neither can
			// open the delete menu.
			if (Entry.IsAvailable && Entry.IsLocked) {
				titleLabel.Font = linkFont;
				titleLabel.IsHighlighted = true;
				titleLabel.ForeColor = iColors.UI.TextLink;
				titleLabel.IsActive = true;
				titleLabel.Clicked += new Action<ControlBase, Point>(OnTitleClicked);
			}
			detailLabel = AddChild(new LabelLayer(detail, new Rectangle(detailX, 0, detailWidth, height), 0, font, null, color));
		}

		/// <summary>
		/// On the first click, computes and caches the total size of the entry's files. Then shows
		/// a popup with one delete item bound to OnDeleteSelected. If sizing throws, the error is
		/// logged and SizeText stays null, so the next click tries again.
		/// </summary>
		private void OnTitleClicked(ControlBase sender, Point location) {
			if (Entry.SizeText == null) {
				try {
					long totalBytes = 0L;
					foreach (string file in Entry.EnumerateFiles()) {
						totalBytes += new FileInfo(file).Length;
					}

					// Shifting right by 10 divides by 1024 to get kilobytes. Above 10000 KB the
					// size is shown in units of 1000 KB. For example, 25,600,000 bytes is 25000
					// KB, shown as 25 with the larger unit text.
					int kiloBytes = (int)(totalBytes >> 10);
					if (kiloBytes > 10000) {
						int megaBytes = kiloBytes / 1000;
						Entry.SizeText = megaBytes.ToString() + StringTable.Lookup(179099);
					} else {
						Entry.SizeText = kiloBytes.ToString() + StringTable.Lookup(32545);
					}
				} catch (Exception ex) {
					Log.Error(StringTable.Lookup(179103), Entry.FileNamePrefix, ex);
				}
			}

			PopupMenu menu = new PopupMenu(StringTable.Lookup(50317), Coordinate.Null, Platform.Instance.MousePosition, null);
			menu.AddItem(StringTable.Lookup(94607) + Entry.Title + StringTable.Lookup(48355) + Entry.SizeText + StringTable.Lookup(36853),
				Constants.ImagesDir + StringTable.Lookup(179138), Entry, new Action<Coordinate, Point, ChartEntry>(OnDeleteSelected));
			menu.Show();
		}

		/// <summary>
		/// Counts the chart as current through the whole day after EffectiveDate: remaining is
		/// EffectiveDate plus one day, minus the current UTC time. A negative value means expired,
		/// shown as whole days ago. Otherwise the truncated day count picks the text: 1 gives a
		/// fixed text, more than 1 gives a day count, and 0 gives hours. For example, 2.7 days
		/// shows 2 days, 1.5 shows the fixed text, and 0.5 shows 12 hours.
		/// </summary>
		private string GetExpiryText(ChartEntry entry, out bool expired) {
			TimeSpan remaining = entry.EffectiveDate.AddDays(1d) - Time.UtcNow;
			if (remaining.TotalHours < 0d) {
				expired = true;
				int daysAgo = (int)(-remaining.TotalDays);
				return StringTable.Lookup(48355) + daysAgo.ToString() + StringTable.Lookup(178741);
			}

			expired = false;
			if ((int)remaining.TotalDays == 1)
				return StringTable.Lookup(179150);

			if (remaining.TotalDays > 1d) {
				int days = (int)remaining.TotalDays;
				return StringTable.Lookup(48355) + days.ToString() + StringTable.Lookup(179164);
			}

			int hours = (int)remaining.TotalHours;
			return StringTable.Lookup(48355) + hours.ToString() + StringTable.Lookup(178728);
		}

		/// <summary>
		/// Asks for a Yes/No confirmation, then deletes each matching file after disabling any
		/// FileResource found for it. The first exception shows an error naming the file and stops
		/// the loop.
		/// </summary>
		private void OnDeleteSelected(Coordinate coordinate, Point location, ChartEntry entry) {
			string message = StringTable.Lookup(178692) + entry.Title + StringTable.Lookup(178812) + entry.Subtitle
				+ StringTable.Lookup(178759) + entry.EffectiveDate.ToString(StringTable.Lookup(45132), AppState.DateFormat)
				+ StringTable.Lookup(178777) + entry.SizeText;
			iDialogResult result = iMessageBox.ShowModal(null, message, StringTable.Lookup(178860), iMessageBox.Buttons.YesNo,
				StringTable.Lookup(178875), StringTable.Lookup(56644));
			if (result != iDialogResult.Yes)
				return;

			foreach (string file in entry.EnumerateFiles()) {
				try {
					FileResource resource = FileResource.GetFileResource(file);
					if (resource != null) {
						resource.DisableUsage();
					}
					Utilities.Paths.TryDeleteFile(file, true, true);
					// Set after each delete call that does not throw, so one success is enough to
					// trigger the message and exit on close.
					RestartRequired = true;
				} catch (Exception) {
					iMessageBox.ShowModal(null, StringTable.Lookup(178818) + file + StringTable.Lookup(178842), StringTable.Lookup(178885), iMessageBox.Buttons.OK);
					break;
				}
			}

			// Restyles the row as plain, unavailable text after the loop, whether or not a file
			// failed, matching the constructor's unavailable styling.
			titleLabel.Font = FontScaling.Font14Regular;
			titleLabel.IsHighlighted = false;
			titleLabel.ForeColor = iColors.Black;
			titleLabel.IsActive = false;
			detailLabel.Text = StringTable.Lookup(179116);
			detailLabel.ForeColor = iColors.Purple;
			// The page may already be closed, in which case only the row is updated.
			if (ChartLibraryPage.Current == null)
				return;

			ChartLibraryPage.Current.ContentPanel.FooterVisible = true;
			ChartLibraryPage.Current.ContentPanel.SetFooter(StringTable.Lookup(178907));
			ChartLibraryPage.Current.Refresh();
		}
	}

	/// <summary>
	/// Category values stored in ChartGroup and compared in ReloadList. None is zero.
	/// </summary>
	public enum ChartCategory : int {
		None = 0,
		Sectional = 1,
		SectionalSecondary = 2,
		Plates = 3,
		AirportImages = 4,
		Enroute = 5,
		Tac = 6,
		Wac = 7,
		DataFiles = 8,
	}
}
