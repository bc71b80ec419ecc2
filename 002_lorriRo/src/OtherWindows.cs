/*
 * Defines two modal pickers built on FormBase, each wrapping a SelectableList as its content
 * panel. The flight-log dialog scans the log folder, builds readable labels with file sizes, and
 * loads the chosen track into the map's saved flight history, starting playback when the GPS is in
 * demo mode. The instrument dialog lists instruments that are not yet shown, then the ones already
 * shown, and closes with OK so the caller can read SelectedInstrument. In both, the list is filled
 * in the accepting step, and an empty list shows a message and cancels. Choosing a row in either
 * list takes the same path as the action button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using lorriRo;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.Application;
using lorriRo.Adsb;
using static lorriRo.NavDB;
using static lorriRo.GPS;
using static lorriRo.Weather;

class FlightLogDialog : FormBase
{
	/// <summary>
	/// Pairs a log file path with its display label; ToString returns the label.
	/// </summary>
	public class LogEntry
	{
		public object FilePath;
		public string Label;
		public override string ToString() { return this.Label; }
		public LogEntry(object tracklog, string name)
		{
			this.FilePath = tracklog;
			this.Label = name;
		}
	}

	SelectableList<LogEntry> flp_listbox;
	PushButton flp_play_button;
	string flp_autoplay_file_name;
	/// <summary>
	/// Set by flp_FillList when a listed path equals the autoplay name, so OnAccepting can
	/// preselect that row.
	/// </summary>
	LogEntry flp_autoplay_file;

	public LogEntry SelectedEntry { get { return this.flp_listbox.SelectedItem; } }

	#region Constructor

	public FlightLogDialog(IForm owner, string autoplay_file_name)
		: base(owner)
	{
		this.flp_autoplay_file_name = autoplay_file_name;
		this.flp_LayoutFormControls();
	}

	#endregion Constructor

	void flp_LayoutFormControls()
	{
		this.BeginLayout();
		this.Title = StringTable.Lookup(158110);
		int y = TitleBar.InstrumentTapeHeight + 7;
		int margin = Constants.IsCompactLayout ? 5 : 10;
		int width = this.Width - 2 * margin;

		#region Files listbox

		// The list stops 63 pixels above the bottom so the button row fits beneath it.
		this.flp_listbox = new SelectableList<LogEntry>(this, margin, y, width, this.Height - y - 63);
		this.flp_listbox.ContentChanged += (lb) =>
		{
			this.flp_EnableDisableButtons();
		};
		// Choosing a row plays it at once, so a selection both loads the track and closes the
		// dialog.
		this.flp_listbox.SelectionChanged += (lb) =>
		{
			this.flp_play_button_Clicked(null, Point.Empty);
		};
		this.ContentPanel = this.flp_listbox;

		// Widens the frame by one pixel on each side so the outline is drawn around the list
		// rather than over it.
		Rectangle frame = this.flp_listbox.Bounds;
		frame.X--;
		frame.Y--;
		frame.Width = width + 2;
		frame.Height += 2;
		this.AddControl(new OutlinedLayer(frame, null)).OutlinePen = MapStyleCatalog.BlackPen1;

		#endregion Files listbox

		y = this.ContentPanel.Bottom + 7;
		int btn_width = 90, gap = 10;

		#region Close button

		// Play is placed one gap to the left of Close, so both buttons sit right-aligned with the
		// margin.
		PushButton close_button = this.AddButton("Close", this.Width - margin - btn_width, y, btn_width, this.flp_close_button_Clicked);

		#endregion Close button

		#region Play button

		this.flp_play_button = this.AddButton(
			Lang.GetString("Play"),
			close_button.Left - gap - btn_width,
			y,
			btn_width,
			this.flp_play_button_Clicked);

		#endregion Play button

		ControlBase.LinkControls(new ControlBase[] { close_button, this.flp_play_button });
		this.CompleteLayout();
	}

	protected override void OnClosed()
	{
		base.OnClosed();
		// Closing the dialog also stops any active ADS-B recording and clears the shared recorder
		// reference, so a later close does nothing.
		if (AdsbDevice.Recorder != null)
		{
			AdsbDevice.Recorder.Close();
			AdsbDevice.Recorder = null;
			AppState.MapEventRouter.MessageView.AddMessage(10d, StringTable.Lookup(158205));
		}
	}

	protected override bool OnAccepting()
	{
		try
		{
			AppState.MainForm.CenterChildForm(this);

			// The list is rebuilt on every accept, so files written since the last opening appear.
			this.flp_FillList();
			if (this.flp_listbox.items.Count == 0)
			{
				iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(162702),
					StringTable.Lookup(162810), iMessageBox.Buttons.OK);
				this.DialogResult = iDialogResult.Cancel;
				// Returning false after setting Cancel keeps the dialog from opening on an empty
				// list.
				return false;
			}
			if (this.flp_autoplay_file != null)
			{
				// Items are laid out before the autoplay entry is selected.
				this.flp_listbox.LayoutItems();
				this.flp_listbox.SelectedItem = this.flp_autoplay_file;
			}
		}
		catch (Exception ex)
		{
			// An exception here is only logged, and the base accept step still runs.
			Log.ErrorLimited(StringTable.Lookup(158167), ex);
		}
		return base.OnAccepting();
	}

	void flp_FillList()
	{
		this.flp_listbox.ClearControls();
		if (Directory.Exists(Log.LogFolderPath))
		{
			List<string> flt_files = new List<string>(Directory.GetFiles(Log.LogFolderPath, "*_" + Strings.EXT_FULL_FLP));
			string tmp_logfilepath = Log.LogFolderPath + Strings.LOGFILE_CURRENT;
			// Each Insert(0, …) pushes earlier entries back, so the last log ends up ahead of the
			// current log, and the landing files end up ahead of both in reverse of the order
			// GetFiles returned them.
			if (File.Exists(tmp_logfilepath)) flt_files.Insert(0, tmp_logfilepath);
			tmp_logfilepath = Log.LogFolderPath + Strings.LOGFILE_LAST;
			if (File.Exists(tmp_logfilepath)) flt_files.Insert(0, tmp_logfilepath);
			List<string> ldgd_files = new List<string>(Directory.GetFiles(Log.LogFolderPath, "*_" + Strings.EXT_FULL_LDGD));
			foreach (string ldgd in ldgd_files)
				flt_files.Insert(0, ldgd);
			// Counts down from Count - 1, so every entry is shown;
			// walking backwards shows the files in reverse of the order they were collected in.
			for (int i = flt_files.Count - 1; i >= 0; i--)
			{
				#region Make list of flight files

				string current_file = flt_files[i]; bool is_current = current_file == this.flp_autoplay_file_name;
				// The file that Log is writing right now is left out of the list.
				if (current_file == Log.FilePath) continue;
				try
				{
					int pos = current_file.IndexOf(Strings._b);
					// The label is the path text from five characters past the marker; the size
					// suffix is appended below.
					string nice_text = current_file.Substring(pos + 5);
					FileInfo finfo = new FileInfo(current_file);
					string file_suffix = "";
					LogEntry list_info;
					if (finfo.Length > 0)
					{
						// Sizes under 1024 show in bytes, under 100 KB in whole KB, and under 3 MB
						// in tenths of a MB. For example, 2,621,440 bytes × 10 = 26,214,400,
						// shifted right 20 gives 25, and × 0.1 gives 2.5 MB.
						if (finfo.Length < 1024L)
							file_suffix = "(" + finfo.Length + " bytes)";
						else if (finfo.Length < 102400L)
							file_suffix = "(" + (int)(finfo.Length >> 10) + " KB)";
						else if (finfo.Length < 3145728L)
							file_suffix = "(" + ((decimal)((int)(finfo.Length * 10L >> 20) * 0.1d)).ToString(StringTable.Lookup(107530)) + " MB)";
						else
						{
							int mb = (int)(finfo.Length >> 20);
							// A floor of 3 MB here keeps this branch at or above the tenths range
							// that ends just below it.
							if (mb < 3) mb = 3;
							file_suffix = "(" + mb + " MB)";
						}
					}
					try
					{
						// A 27-character label is read as a timestamp: year at 4–7, then month,
						// day, hour, minute and second as two-digit fields at 9, 12, 15, 18 and
						// 21.
						if (nice_text.Length == 27)
						{
							DateTime date = new DateTime(Int32.Parse(nice_text.Substring(4, 4)),
							Int32.Parse(nice_text.Substring(9, 2)), Int32.Parse(nice_text.Substring(12, 2)),
							Int32.Parse(nice_text.Substring(15, 2)), Int32.Parse(nice_text.Substring(18, 2)),
							Int32.Parse(nice_text.Substring(21, 2)));
							nice_text = date.ToString(Lang.DateFormat, AppState.DateFormat)
								+ Strings._SP_IN_SP + date.ToShortTimeString() + file_suffix;
						}
						else
						{
							if (nice_text.EndsWith(Strings.IGC_EXT))
								nice_text = nice_text.Replace(Strings.IGC_EXT, String.Empty) + file_suffix;
							else
								nice_text = nice_text + file_suffix;
						}
					}
					catch { }
					list_info = new LogEntry(current_file, nice_text);
					if (is_current)
					{
						this.flp_autoplay_file = list_info;
					}
					this.flp_listbox.Add(nice_text, list_info);
				}
				catch (Exception ex)
				{
					// A file that cannot be listed is logged and skipped, and the rest of the loop
					// continues.
					Log.Exceptions.Log(Lang.GetString("cantShowFlightFile"), ex);
				}

				#endregion Make list of flight files
			}
		}
		this.flp_EnableDisableButtons();
	}

	void flp_EnableDisableButtons()
	{
		bool has_track = this.SelectedEntry != null;
		// The button state and a render request change only when the selection state differs,
		// which avoids repeated redraws.
		if (has_track != this.flp_play_button.Enabled)
		{
			this.flp_play_button.Enabled = has_track;
			ContentCanvas.RequestRender(StringTable.Lookup(186361));
		}
	}

	void flp_close_button_Clicked(ControlBase close_btn, Point loc)
	{
		this.DialogResult = iDialogResult.Cancel;
		this.Close();
	}

	void flp_play_button_Clicked(ControlBase play_btn, Point loc)
	{
		String track_file = "";
		try
		{
			Track track = new Track();
			// FilePath holds an object, so ToString turns it back into the path passed to
			// LoadFlightLog.
			track_file = this.flp_listbox.SelectedItem.FilePath.ToString();
			List<TrackPoint> list = track.LoadFlightLog(track_file);

			AppState.Map.SetSavedFlightHistory(list);
			// Turns on historic trails so the loaded track is shown on the map.
			AppState.AppSettings.ShowHistoricFlightTrails = true;
			if (AppState.Gps.InDemoMode)
				AppState.Gps.Playback.Start(list);
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(Lang.GetString("cantReadTrailFile"), track_file, ex);
		}
		finally
		{
			// The dialog closes with OK whether the load worked or failed, and failures are only
			// logged.
			this.DialogResult = iDialogResult.OK;
			this.Close();
		}
	}
}

class InstrumentPickerDialog : FormBase
{
	SelectableList<InstrumentInfo> isw_listbox;
	public PushButton instrumentButton;

	public InstrumentInfo SelectedInstrument { get { return this.isw_listbox.SelectedItem; } }

	#region Constructor

	public InstrumentPickerDialog(IForm owner)
	{
		this.isw_LayoutFormControls();
		// Owner is assigned after the layout is complete; this constructor does not pass owner to
		// the base.
		this.Owner = owner;
	}

	#endregion Constructor

	void isw_LayoutFormControls()
	{
		// In compact layout the width is 470 and the height is the screen height less 20;
		// otherwise the dialog is 600 by 600.
		Size sz = Constants.IsCompactLayout ? new Size(470, Constants.Height - 20) : new Size(600, 600);
		this.SetFrame(0, 0, sz.Width, sz.Height, StringTable.Lookup(157781));

		#region Instruments listbox

		// The list height leaves room for one button row plus 20 pixels under the title bar.
		this.isw_listbox = new SelectableList<InstrumentInfo>(this, 4, TitleBar.InstrumentTapeHeight + 2, this.Width - 8, sz.Height - TitleBar.InstrumentTapeHeight - PushButton.DefaultSize - 20);
		this.isw_listbox.ContentChanged += (lb) =>
		{
			this.isw_EnableDisableButtons();
		};
		this.isw_listbox.SelectionChanged += (lb) =>
		{
			this.isw_ActionButtonClicked(null, Point.Empty);
		};
		this.ContentPanel = this.isw_listbox;

		#endregion Instruments listbox

		int btn_y = this.ContentPanel.Bottom + 7;
		// Two 150-wide buttons with a 10-pixel gap between them begin 320 from the right edge, so
		// the last one ends 10 pixels from it.
		int btn_x = this.Width - 320;

		#region Toggle instrument button

		this.instrumentButton = this.AddButton(
			Lang.GetString("AddInstrument"),
			btn_x,
			btn_y,
			150,
			this.isw_ActionButtonClicked);
		this.instrumentButton.Enabled = false;

		#endregion Toggle instrument button

		#region Close button

		this.AddButton("Close", btn_x + 160, btn_y, 150, this.isw_close_button_Clicked);

		#endregion Close button

		this.CompleteLayout();
	}

	void isw_ActionButtonClicked(ControlBase a, Point p)
	{
		this.isw_Close();
	}

	void isw_close_button_Clicked(ControlBase c, Point p)
	{
		this.DialogResult = iDialogResult.Cancel;
		this.Close();
	}

	protected override void OnShown()
	{
		base.OnShown();
		// The tip is shown on the next tick rather than inside OnShown.
		lorriRo.Platform.Instance.ExecuteOnNextTick(new Action(isw_show_tool_tip_once));
	}

	protected override bool OnAcceptingSelection()
	{
		try
		{
			AppState.MainForm.CenterChildForm(this);

			this.isw_listbox.ClearControls();

			#region Get displayable instruments

			List<InstrumentType> selected_types = new List<InstrumentType>(new InstrumentType[]{
				InstrumentType.Altimeter,
				InstrumentType.Speedometer,
				InstrumentType.TurnRateIndicator,
				InstrumentType.VerticalSpeedometer,
			});
			// This only sets the initial list capacity.
			List<InstrumentInfo> instruments_displayed = new List<InstrumentInfo>(InstrumentInfo.AllInstruments.Count - AppState.Instruments.Count);
			foreach (InstrumentInfo instr in InstrumentInfo.AllInstruments)
			{
				if (instr.Type == InstrumentType.CDI) continue;
				if (instr.Type == InstrumentType.BatteryLevel && !Constants.HasBattery) continue;
				// The course tape is left out in instruments-panel mode, and the 3D view is left
				// out whenever the map is in instrument-panel mode.
				if (instr.Type == InstrumentType.CourseTape && AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel) continue;
				if (instr.Type == InstrumentType.View3D && AviationMap.Instance.IsInstrumentPanelMode) continue;

				bool found = false;
				foreach (InstrumentControl ic in AppState.Instruments)
				{
					if (ic.Info.Type == instr.Type)
					{
						found = true;
						break;
					}
				}
				// Outside instrument-panel mode the four basic flight instruments are never
				// offered. Instruments already in AppState.Instruments go to a separate list
				// instead of the selectable rows.
				if (AviationMap.Instance.IsInstrumentPanelMode || !selected_types.Contains(instr.Type))
				{
					if (!found)
						this.isw_listbox.Add(instr.NiceName, instr);
					else
						instruments_displayed.Add(instr);
				}
			}

			#endregion Get displayable instruments

			#region Display list of displayed instruments

			if (instruments_displayed.Count > 0)
			{
				// The header row carries a null item, so selecting it leaves SelectedInstrument
				// null.
				this.isw_listbox.AddItem(Lang.GetString("currentlyDisplayedInstruments"), null,
					new FieldStyle { Colors = (iColor)iColors.Red_Darkest, Brush = ColorPalette.Gray });
				FieldStyle state = new FieldStyle { Colors = new iColor(iColors.Gray_Dark, iColors.Gray_Dark) };
				foreach (InstrumentInfo info in instruments_displayed)
				{
					this.isw_listbox.AddItem("(" + info.NiceName + ")", info, state);
				}
			}

			#endregion Display list of displayed instruments

			// This count covers both sections, so the message appears only when nothing at all was
			// added.
			if (this.isw_listbox.items.Count == 0)
			{
				iMessageBox.ShowModal(AppState.MainForm, Lang.GetString("allInstrumentsAlreadyDisplayed"),
					Lang.GetString("instrumentsInfo"), iMessageBox.Buttons.OK);
				this.DialogResult = iDialogResult.Cancel;
				return false;
			}
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(Lang.GetString("cannotRemoveInstrument"), ex);
		}
		return base.OnAcceptingSelection();
	}

	void isw_EnableDisableButtons()
	{
		try
		{
			bool has_instrument = this.SelectedInstrument != null;
			if (has_instrument != this.instrumentButton.Enabled)
			{
				this.instrumentButton.Enabled = has_instrument;
				// Highlighted is set to true on every state change, including when the button
				// becomes disabled.
				this.instrumentButton.Highlighted = true;
				ContentCanvas.RequestRender(StringTable.Lookup(157904));
			}
		}
		catch (Exception ex)
		{
			Log.ErrorLimited(Lang.GetString("cannotRemoveInstrument"), ex);
		}
	}

	void isw_show_tool_tip_once()
	{
		this.ContentPanel.ShowMessage(StringTable.Lookup(168217));
	}

	/// <summary>
	/// OK signals the caller to act on SelectedInstrument after the dialog closes.
	/// </summary>
	void isw_Close()
	{
		this.DialogResult = iDialogResult.OK;
		this.Close();
	}
}
