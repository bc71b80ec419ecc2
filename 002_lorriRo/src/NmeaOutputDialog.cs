/*
 * Shows a dialog for choosing an NMEA output port speed, an output mode and, in custom mode, the
 * individual sentence types of a NmeaOutputPortSettings object. The constructor copies the stored
 * baud rate, mode and custom list into working fields. BuildLayout then builds two menu groups and
 * sixteen sentence toggles and selects options from those copies. Every selection change runs
 * UpdateSelection, which rewrites the working mode and baud rate and resyncs the toggles. Only OK
 * writes the working values back; Cancel closes without touching the settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using lorriRo;
using lorriRo.SerialDevices;

internal class NmeaOutputDialog : FormBase
{
	/// <summary>
	/// Edited in place, and only by OnOkClicked; UpdateSelection also reads its CustomSentenceTypes
	/// as the saved custom list.
	/// </summary>
	private readonly NmeaOutputPortSettings settings;

	/// <summary>
	/// Working rate set by UpdateSelection from the active port option; Off and the 4800 option
	/// both yield 4800.
	/// </summary>
	private int baudRate;

	/// <summary>
	/// Working mode; Off is reached through the port group's Off option, not through the mode
	/// group.
	/// </summary>
	private NmeaOutputMode mode;

	private List<NmeaSentenceType> customSentenceTypes;

	private MenuItem.MenuGroup portGroup;

	private MenuItem.MenuGroup modeGroup;

	private MenuItem offOption;

	private MenuItem baud4800Option;

	private MenuItem baud9600Option;

	private MenuItem baud19200Option;

	private MenuItem normalOption;

	private MenuItem extendedOption;

	private MenuItem customOption;

	private ToggleImageButton sentenceToggle1;

	private ToggleImageButton sentenceToggle2;

	private ToggleImageButton sentenceToggle3;

	private ToggleImageButton sentenceToggle4;

	private ToggleImageButton sentenceToggle5;

	private ToggleImageButton sentenceToggle6;

	private ToggleImageButton sentenceToggle7;

	private ToggleImageButton sentenceToggle8;

	private ToggleImageButton sentenceToggle9;

	private ToggleImageButton sentenceToggle10;

	private ToggleImageButton sentenceToggle11;

	private ToggleImageButton sentenceToggle12;

	private ToggleImageButton sentenceToggle13;

	private ToggleImageButton sentenceToggle14;

	private ToggleImageButton sentenceToggle15;

	private ToggleImageButton sentenceToggle16;

	public NmeaOutputDialog(IForm owner, NmeaOutputPortSettings settings) {
		// The settings argument is checked for null before any of its values are copied below.
		Utilities.CheckArgumentNotNull(StringTable.Lookup(160347), settings);
		this.settings = settings;
		this.baudRate = settings.BaudRate;
		this.mode = settings.Mode;
		this.customSentenceTypes = settings.CustomSentenceTypes;
		this.Owner = owner;
		AppState.MainForm.CenterChildForm(this);
		this.BuildLayout();
	}

	private void BuildLayout() {
		this.AddFormBase(0, 0, 480, 460, StringTable.Lookup(160424));
		this.ShowTitleBar();
		int left = 10;
		int x = left;
		int y = TitleBar.Bottom + 5;
		BitmapFont font = FontScaling.Font14Bold;
		// The label's Bottom becomes the top row of the port options, so the options sit directly
		// under it.
		LabelLayer label = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(163126), new Rectangle(x, y, 300, 35), 0, font, null, null));
		this.portGroup = MenuItem.CreateGroup(StringTable.Lookup(163080));
		this.portGroup.SelectionChanged += this.OnPortChanged;
		y = label.Bottom;
		x = left + 10;
		// Port options carry their rate in Tag (0 for Off), but selection is later read through
		// IsActive, not Tag.
		this.offOption = this.AddOption(this.portGroup, StringTable.Lookup(163137), 0, ref x, y);
		this.baud4800Option = this.AddOption(this.portGroup, StringTable.Lookup(160462), 4800, ref x, y);
		this.baud9600Option = this.AddOption(this.portGroup, StringTable.Lookup(160467), 9600, ref x, y);
		this.baud19200Option = this.AddOption(this.portGroup, StringTable.Lookup(163171), 19200, ref x, y);
		y += 50;
		y = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(160391), new Rectangle(left, y, 450, 35), 0, font, null, null)).Bottom;
		this.modeGroup = MenuItem.CreateGroup(StringTable.Lookup(160483));
		this.modeGroup.SelectionChanged += this.OnModeChanged;
		x = left + 10;
		this.normalOption = this.AddOption(this.modeGroup, StringTable.Lookup(160472), null, ref x, y);
		this.extendedOption = this.AddOption(this.modeGroup, StringTable.Lookup(163105), null, ref x, y);
		this.customOption = this.AddOption(this.modeGroup, StringTable.Lookup(41397), null, ref x, y);
		y += 50;
		int column = 0;
		// Sixteen toggles at four per row give four rows 40 px apart, starting 50 px below the
		// mode options.
		this.sentenceToggle1 = this.AddSentenceToggle(StringTable.Lookup(163153), ref column, ref y);
		this.sentenceToggle2 = this.AddSentenceToggle(StringTable.Lookup(163159), ref column, ref y);
		this.sentenceToggle3 = this.AddSentenceToggle(StringTable.Lookup(163189), ref column, ref y);
		this.sentenceToggle4 = this.AddSentenceToggle(StringTable.Lookup(163195), ref column, ref y);
		this.sentenceToggle5 = this.AddSentenceToggle(StringTable.Lookup(163141), ref column, ref y);
		this.sentenceToggle6 = this.AddSentenceToggle(StringTable.Lookup(163147), ref column, ref y);
		this.sentenceToggle7 = this.AddSentenceToggle(StringTable.Lookup(163114), ref column, ref y);
		this.sentenceToggle8 = this.AddSentenceToggle(StringTable.Lookup(163120), ref column, ref y);
		this.sentenceToggle9 = this.AddSentenceToggle(StringTable.Lookup(163177), ref column, ref y);
		this.sentenceToggle10 = this.AddSentenceToggle(StringTable.Lookup(163183), ref column, ref y);
		this.sentenceToggle11 = this.AddSentenceToggle(StringTable.Lookup(160450), ref column, ref y);
		this.sentenceToggle12 = this.AddSentenceToggle(StringTable.Lookup(160456), ref column, ref y);
		this.sentenceToggle13 = this.AddSentenceToggle(StringTable.Lookup(160502), ref column, ref y);
		this.sentenceToggle14 = this.AddSentenceToggle(StringTable.Lookup(160508), ref column, ref y);
		this.sentenceToggle15 = this.AddSentenceToggle(StringTable.Lookup(163095), ref column, ref y);
		this.sentenceToggle16 = this.AddSentenceToggle(StringTable.Lookup(163101), ref column, ref y);
		int buttonY = this.Height - 50;
		// With the 480 px form width, Cancel starts at x 220 and OK at 350, each 120 wide, ending
		// at 470.
		x = this.Width - 260;
		this.AddButton(StringTable.Lookup(56644), x, buttonY, 120, this.OnCancelClicked);
		x += 130;
		this.AddButton(StringTable.Lookup(88770), x, buttonY, 120, this.OnOkClicked);
		// Initial selection comes from the copied values; UpdateSelection then derives mode, rate
		// and toggle states from whatever is active.
		this.portGroup.SelectedItem = this.GetSelectedBaudOption();
		this.modeGroup.SelectedItem = this.GetSelectedModeOption();
		this.UpdateSelection();
		this.FinishLayout();
	}

	/// <summary>
	/// The column runs 0 to 3; a toggle in column 3 lands at x 355, after which the column wraps to
	/// 0 and the row moves down 40 px.
	/// </summary>
	private ToggleImageButton AddSentenceToggle(string text, ref int xStep, ref int yStep) {
		int x = 10 + xStep * 115;
		ToggleImageButton toggle = new ToggleImageButton(text, FontScaling.Font12Regular, new Rectangle(x, yStep, 115, 30), StringTable.Lookup(3404));
		this.AddControl<ToggleImageButton>(toggle);
		if (++xStep >= 4) {
			xStep = 0;
			yStep += 40;
		}
		return toggle;
	}

	/// <summary>
	/// Width is the measured text plus 42 for the option's marker, and the next option starts 20 px
	/// further on; text 50 px wide gives width 92 and advances xpos by 112.
	/// </summary>
	private MenuItem AddOption(MenuItem.MenuGroup group, string text, object value, ref int xpos, int ypos) {
		Size size = FontScaling.Font12Bold.MeasureLine(text);
		int width = 42 + size.Width;
		MenuItem p = new MenuItem(group, text, new Rectangle(xpos, ypos, width, 30), FontScaling.Font11Bold) {
			Tag = value
		};
		this.AddControl<MenuItem>(p);
		xpos += width + 20;
		return p;
	}

	private MenuItem GetSelectedBaudOption() {
		// Reads the stored mode rather than the working field; the two are equal while BuildLayout
		// runs because the constructor copied one into the other.
		NmeaOutputMode mode = this.settings.Mode;
		if (mode == NmeaOutputMode.Off)
		{
			return this.offOption;
		}
		int baud = this.baudRate;
		// Any rate other than 9600 or 19200 falls back to the 4800 option, so a stored 38400 would
		// show as 4800 and be saved as 4800 on OK.
		if (baud != 4800)
		{
			if (baud == 9600)
			{
				return this.baud9600Option;
			}
			if (baud == 19200)
			{
				return this.baud19200Option;
			}
			return this.baud4800Option;
		}
		else
		{
			return this.baud4800Option;
		}
	}

	private MenuItem GetSelectedModeOption() {
		switch (this.mode)
		{ 
			case NmeaOutputMode.Normal:
				return this.normalOption;
			case NmeaOutputMode.Extended:
				return this.extendedOption;
			// Custom and Off both select the custom option, so an Off port opens with the custom
			// list shown and editable.
			default:
				return this.customOption;
		}
	}

	private void OnCancelClicked(ControlBase sender, Point location) {
		this.DialogResult = iDialogResult.Cancel;
		this.Close();
	}

	private void OnOkClicked(ControlBase sender, Point location) {
		// The checked toggles become the stored custom list in every mode, so OK in Normal mode
		// saves the normal set as the custom list.
		this.customSentenceTypes = this.GetCheckedSentenceTypes();
		this.settings.CustomSentenceTypes = this.customSentenceTypes;
		NmeaOutputPortSettings nmeaOutputPortSettings = this.settings;
		int baudRate = this.baudRate;
		NmeaOutputMode mode = this.mode;
		nmeaOutputPortSettings.BaudRate = baudRate;
		nmeaOutputPortSettings.Mode = mode;
		this.DialogResult = iDialogResult.OK;
		this.Close();
	}

	private void OnModeChanged(MenuItem a) {
		this.UpdateSelection();
	}

	private void OnPortChanged(MenuItem a) {
		this.UpdateSelection();
	}

	/// <summary>
	/// Mode is resolved before baud so that an active Off option can override the mode. If no mode
	/// option is active, the mode and toggles stay unchanged.
	/// </summary>
	private void UpdateSelection() {
		if (this.customOption.IsActive)
		{
			this.mode = NmeaOutputMode.Custom;
			// Reloads the saved list, so toggle edits made in Custom are discarded when the user
			// switches to another mode and back before pressing OK.
			this.customSentenceTypes = this.settings.CustomSentenceTypes;
			this.UpdateSentenceToggles(this.customSentenceTypes, init: true);
		}
		else if (this.normalOption.IsActive)
		{
			this.mode = NmeaOutputMode.Normal;
			this.UpdateSentenceToggles(NmeaOutputController.NormalSentenceTypes, init: false);
		}
		else if (this.extendedOption.IsActive)
		{
			this.mode = NmeaOutputMode.Extended;
			this.UpdateSentenceToggles(NmeaOutputController.ExtendedSentenceTypes, init: false);
		}
		if (this.baud9600Option.IsActive)
		{
			this.baudRate = 9600;
		}
		else if (this.baud19200Option.IsActive)
		{
			this.baudRate = 19200;
		}
		else if (this.offOption.IsActive)
		{
			// Off still stores 4800, so a port later switched back on defaults to that rate.
			this.baudRate = 4800;
			this.mode = NmeaOutputMode.Off;
		}
		else
		{
			// Covers the 4800 option and the case where no port option is active.
			this.baudRate = 4800;
		}
	}

	private static NmeaSentenceType ToSentenceType(ToggleImageButton h)
	{
		// Throws if the toggle's Text does not match a NmeaSentenceType name.
		return (NmeaSentenceType)Enum.Parse(typeof(NmeaSentenceType), h.Text, ignoreCase: true);
	}

	/// <summary>
	/// Normal and Extended pass init false and custom passes true, and that value is written to
	/// each toggle's Enabled flag, so the flag differs between the fixed sets and the custom set.
	/// </summary>
	private void UpdateSentenceToggles(IEnumerable<NmeaSentenceType> types, bool init)
	{
		// Toggles whose Text is one of these two names are hidden instead of synced, and are never
		// passed to ToSentenceType here.
		List<string> list = new List<string>
		{
			"Nmea_TA",
			"Nmea_TX"
		};
		// Every ToggleImageButton on the canvas is visited, so any toggle added to ContentCanvas
		// joins this sync.
		foreach (ToggleImageButton item in ContentCanvas.Items.OfType<ToggleImageButton>())
		{
			if (!list.Contains(item.Text))
			{
				// Each toggle's Text must parse (case-insensitively) as a NmeaSentenceType name,
				// otherwise Enum.Parse throws.
				item.IsChecked = types.Contains(ToSentenceType(item));
				item.Enabled = init;
			}
			else
			{
				item.Visible = false;
			}
		}
	}

	/// <summary>
	/// Collects every checked toggle, in the order returned by Items. The result is always a new
	/// list, empty if nothing is checked.
	/// </summary>
	private List<NmeaSentenceType> GetCheckedSentenceTypes()
	{
		// Text is parsed for every checked toggle, hidden ones included, so each checked toggle's
		// Text must be a valid type name.
		return ContentCanvas.Items.OfType<ToggleImageButton>().Where((ToggleImageButton h) => h.IsChecked).Select(ToSentenceType)
			.ToList();
	}
}
