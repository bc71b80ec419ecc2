/*
 * Handles user input on a map selection form: it saves and restores the chosen state and group
 * codes as one settings string, cycles a select-all/none/restore button, and turns states on or
 * off as the user clicks or drags over a colour-coded map bitmap. The mouse handlers share
 * previousState, currentState, dragStartPoint and isDragging. A press records the state under the
 * pointer and whether a drag will switch states off. A move fills in points between samples and
 * feeds each one to UpdateHover, which calls SelectAt only when the state under the pointer
 * changes. The button handlers cancel the session, write or delete the update marker file, or exit
 * the application.
 */
using lorriRo;
using lorriRo.Forms;
using static lorriRo.iMessageBox;
using lorriRo.Updating;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;

internal partial class ComponentCatalog : FormBase
{
	/// <summary>
	/// Rebuilds the selections from a "states:groups" string, where each side is a comma list of
	/// enum names. All state flags and group codes are cleared first, so a missing or malformed
	/// string leaves nothing selected. SaveSettings runs in every case.
	/// </summary>
	private void LoadDownloadSelections()
	{
		// The local refers to the same shared array, so clearing it through the local clears
		// ComponentTraversal.StateFlags.
		bool[] stateFlags = ComponentCatalog.ComponentTraversal.StateFlags;
		for (int i = 0; i < ComponentCatalog.ComponentTraversal.StateFlags.Length; i++)
		{
			stateFlags[i] = false;
		}
		ComponentCatalog.GroupCodes.Clear();
		// A string without ':' is ignored. With a colon, Split yields at least two parts, so
		// sections[1] below always exists.
		if (!string.IsNullOrEmpty(AppState.AppSettings.DownloadSelections) && AppState.AppSettings.DownloadSelections.IndexOf(':') >= 0)
		{
			try
			{
				string[] sections = AppState.AppSettings.DownloadSelections.Split(new char[]
				{
					':'
				});
				string[] codes = sections[0].Split(new char[]
				{
					','
				});
				if (!string.IsNullOrEmpty(sections[0]))
				{
					for (int i = 0; i < codes.Length; i++)
					{
						string code = codes[i];
						if (!string.IsNullOrEmpty(code))
						{
							try
							{
								// The parse is case-sensitive. A bad code throws, is logged, and
								// the loop moves on to the next code.
								StateCode stateCode = (StateCode)Enum.Parse(typeof(StateCode), code, false);
								// Once a route exists, the state is enabled through it. Before
								// that, the flag array is indexed directly by the code's integer
								// value.
								if (this.Route != null)
								{
									this.Route.SetStatesEnabled(true, new StateCode[]
									{
										stateCode
									});
								}
								else
								{
									ComponentCatalog.ComponentTraversal.StateFlags[(int)stateCode] = true;
								}
							}
							catch (Exception ex)
							{
								Log.Warn("{0} is not a valid state code: {1}", new object[]
								{
									code,
									ex.Message
								});
							}
						}
					}
				}
				if (!string.IsNullOrEmpty(sections[1]))
				{
					codes = sections[1].Split(new char[]
					{
						','
					});
					for (int i = 0; i < codes.Length; i++)
					{
						string code = codes[i];
						if (!string.IsNullOrEmpty(code))
						{
							try
							{
								GroupCode groupCode = (GroupCode)Enum.Parse(typeof(GroupCode), code, false);
								// AirportDiagram is never stored, and duplicate group codes are
								// dropped.
								if (groupCode != GroupCode.AirportDiagram && !ComponentCatalog.GroupCodes.Contains(groupCode))
								{
									ComponentCatalog.GroupCodes.Add(groupCode);
								}
							}
							catch (Exception codeError)
							{
								Log.Warn("{0} is not a valid group code: {1}", new object[]
								{
									code,
									codeError.Message
								});
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error parsing DownloadSelections: {0} - {1}", new object[]
				{
					AppState.AppSettings.DownloadSelections,
					ex
				});
			}
		}
		this.SaveSettings();
	}

	/// <summary>
	/// Writes the format that LoadDownloadSelections reads. For example, visible states A and B
	/// with group G give "A,B:G", and nothing selected gives ":". Without a route or state entries,
	/// nothing is written.
	/// </summary>
	private void SaveDownloadSelections()
	{
		if (this.Route == null || this.Route.StateEntries == null)
		{
			return;
		}
		try
		{
			StringBuilder stringBuilder = new StringBuilder(1000);
			bool first = true;
			using (List<StateMapEntry>.Enumerator enumerator = this.Route.StateEntries.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					StateMapEntry entry = enumerator.Current;
					if (entry.IsVisible)
					{
						if (first)
						{
							stringBuilder.Append(entry.State.ToString());
							first = false;
						}
						else
						{
							stringBuilder.Append("," + entry.State.ToString());
						}
					}
				}
			}
			stringBuilder.Append(":");
			first = true;
			using (List<GroupCode>.Enumerator enumerator2 = ComponentCatalog.GroupCodes.GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					GroupCode groupCode = enumerator2.Current;
					if (first)
					{
						stringBuilder.Append(groupCode.ToString());
						first = false;
					}
					else
					{
						stringBuilder.Append("," + groupCode.ToString());
					}
				}
			}
			string selections = stringBuilder.ToString();
			// The database is refreshed only when the string actually changed, but the settings
			// are saved on every call.
			if (AppState.AppSettings.DownloadSelections != selections)
			{
				AppState.AppSettings.DownloadSelections = selections;
				lorriRo.Winds.Database.Instance.ForceRefresh();
			}
			AppState.AppSettings.Save();
		}
		catch (Exception ex)
		{
			Log.Error("Error saving delivery selections: {0}", new object[]
			{
				ex
			});
		}
	}

	/// <summary>
	/// Cycles ALL → None → Restore → ALL. Each branch sets the button text for the step that comes
	/// next. Restore reloads the saved selections. The other two states force every entry's
	/// visibility to match selectAll.
	/// </summary>
	private void ApplyToggleState(ControlBase sender, Point location)
	{
		bool selectAll = false;
		if (this.toggleState == ToggleState.ALL)
		{
			this.aviationToggle.Text = "Select All";
			this.toggleState = ToggleState.None;
		}
		else if (this.toggleState == ToggleState.None)
		{
			this.aviationToggle.Text = StringTable.Lookup(173351);
			this.toggleState = ToggleState.Restore;
		}
		else
		{
			this.aviationToggle.Text = "Deselect All";
			this.toggleState = ToggleState.ALL;
			selectAll = true;
		}
		if (this.toggleState == ToggleState.Restore)
		{
			this.LoadDownloadSelections();
		}
		else
		{
			foreach (StateMapEntry entry in this.Route.StateEntries)
			{
				// Entries that already match the target are skipped, so only the changed states
				// are flagged and recoloured.
				if (entry.IsVisible == selectAll)
				{
					continue;
				}
				this.Route.ApplyStateFlags(selectAll, new StateCode[]
				{
					entry.State
				});
				this.ApplyStateColor(entry, selectAll, false);
			}
		}
		this.Reset();
	}

	private void OnDataUpdateClick(ControlBase sender, Point location)
	{
		this.ConfirmDatabaseUpdate();
	}

	/// <summary>
	/// If the database is installed but needs an update, a Yes answer only cancels the form and the
	/// session. Otherwise a Yes answer cancels the session, pauses 1.2 seconds, deletes the
	/// update-complete marker and exits the application.
	/// </summary>
	private void ConfirmDatabaseUpdate()
	{
		if (lorriRo.NavDB.IsDatabaseInstalled && AppState.MapEventRouter.IsUpdateRequired())
		{
			if (MessageBoxForm.Show(this, "Navaid/Airport Data is needed to run iDevExplorer.", "lorriRoData Needed", Buttons.YesNo) != iDialogResult.Yes)
			{
				return;
			}
			this.Result = iDialogResult.Cancel;
			this.Session.Context.RequestCancel();
			return;
		}
		if (MessageBoxForm.ShowDialogCore(this, "Installation of lorriRo Navaid/Airport Data package complete.", "lorriRoData Needed", Buttons.YesNo, iMessageBox.Location.Center, "Ok", "Install Data Now") != iDialogResult.Yes)
		{
			return;
		}
		this.Session.Context.RequestCancel();
		Thread.Sleep(1200);
		Utilities.DeleteFile(Constants.DataUpdateCompleteFile);
		Platform.Instance.ExitApplication(null, null);
	}

	private void OnCancelClick(ControlBase sender, Point location)
	{
		this.Result = iDialogResult.Cancel;
		if (this.Session.Context != null)
		{
			this.Session.Context.RequestCancel();
		}
		this.ApplyTerrainState(true);
	}

	/// <summary>
	/// The coordinates become relative to mainPanel after the base handler runs. GetStateAt then
	/// subtracts mapView's offset as well.
	/// </summary>
	protected override void OnMouseDown(ControlBase control, int x, int y)
	{
		base.OnMouseDown(control, x, y);
		x -= this.mainPanel.Left;
		y -= this.mainPanel.Top;
		if (control != this.mapView)
		{
			return;
		}
		this.previousState = this.GetStateAt(x, y);
		this.currentState = this.previousState;
		this.dragStartPoint = new Point(x, y);
		if (this.previousState == StateCode._None)
		{
			return;
		}
		// StateEntries is indexed by the state code's integer value. Pressing a visible state
		// starts a drag that switches states off, and pressing a hidden state starts one that
		// switches them on.
		StateMapEntry entry = this.Route.StateEntries[(int)this.previousState];
		this.isDragging = entry.IsVisible;
		this.SelectAt(x, y, !entry.IsVisible, true);
	}

	/// <summary>
	/// Only acts when the button is released over the state that was pressed. A drag that switches
	/// states off applies "off" there once more and refreshes.
	/// </summary>
	protected override void OnMouseUp(ControlBase control, int x, int y)
	{
		base.OnMouseUp(control, x, y);
		x -= this.mainPanel.Left;
		y -= this.mainPanel.Top;
		StateCode stateCode = this.GetStateAt(x, y);
		if (stateCode == StateCode._None)
		{
			return;
		}
		if (stateCode != this.previousState)
		{
			return;
		}
		if (this.isDragging)
		{
			this.SelectAt(x, y, false, true);
		}
	}

	/// <summary>
	/// Each move samples the map at least every 7 pixels between the last point and the new one, so
	/// a fast drag does not skip narrow regions. For example, a move from (0,0) to (20,3) gives
	/// steps = 1 + 20/7 = 3 and tests (6,1) and (13,2) before (20,3).
	/// </summary>
	protected override void OnMouseMove(ControlBase control, int x, int y)
	{
		base.OnMouseMove(control, x, y);
		x -= this.mainPanel.Left;
		y -= this.mainPanel.Top;
		if (control != this.mapView)
		{
			return;
		}
		int deltaX = x - this.dragStartPoint.X;
		int distanceX;
		if (deltaX < 0)
		{
			distanceX = -deltaX;
		}
		else
		{
			distanceX = deltaX;
		}
		int deltaY = y - this.dragStartPoint.Y;
		int distanceY;
		if (deltaY < 0)
		{
			distanceY = -deltaY;
		}
		else
		{
			distanceY = deltaY;
		}
		if (distanceX > 7 || distanceY > 7)
		{
			int distance;
			if (distanceX > distanceY)
			{
				distance = distanceX;
			}
			else
			{
				distance = distanceY;
			}
			int steps = 1 + distance / 7;
			float stepX = (float)deltaX / (float)steps;
			float stepY = (float)deltaY / (float)steps;
			for (int step = 1; step < steps; step++)
			{
				int stepPointX = this.dragStartPoint.X + (int)((float)step * stepX);
				int stepPointY = this.dragStartPoint.Y + (int)((float)step * stepY);
				this.UpdateHover(stepPointX, stepPointY);
			}
		}
		// The new point becomes the start of the next segment, and the display is redrawn once per
		// move instead of once per sampled point.
		this.dragStartPoint = new Point(x, y);
		this.UpdateHover(x, y);
		this.Reset();
	}

	/// <summary>
	/// Repeated points inside the same region do nothing, so a state is toggled only once each time
	/// the pointer enters it.
	/// </summary>
	private void UpdateHover(int x, int y)
	{
		StateCode stateCode = this.GetStateAt(x, y);
		if (stateCode == this.currentState)
		{
			return;
		}
		this.currentState = stateCode;
		this.SelectAt(x, y, !this.isDragging, false);
	}

	/// <summary>
	/// Several entries can share one map colour. Only the first is recoloured, but all of them are
	/// enabled or disabled. If first is still true after the loop, no entry was found.
	/// </summary>
	private void SelectAt(int x, int y, bool on, bool refresh)
	{
		bool first = true;
		using (IEnumerator<StateMapEntry> enumerator = this.GetEntriesAt(x, y).GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				StateMapEntry entry = enumerator.Current;
				if (first)
				{
					first = false;
					this.ApplyStateColor(entry, on, false);
				}
				Log.Info("Adding StateCode {0} at X = {1}, Y = {2}, On = {3}", new object[]
				{
					entry,
					x,
					y,
					on
				});
				this.Route.SetStatesEnabled(on, new StateCode[]
				{
					entry.State
				});
			}
		}
		if (first)
		{
			Log.Info("No StateCode found at X = {0}, Y = {1}, On = {2}", new object[]
			{
				x,
				y,
				on
			});
		}
		if (refresh)
		{
			this.Reset();
		}
	}

	/// <summary>
	/// The map bitmap's pixel colour identifies the state. Points outside the bitmap return _None.
	/// </summary>
	private StateCode GetStateAt(int x, int y)
	{
		int mapX = x - this.mapView.Left;
		int mapY = y - this.mapView.Top;
		if (mapX < 0 || mapY < 0)
		{
			return StateCode._None;
		}
		if (mapX >= this.BaseBitmap.Width || mapY >= this.BaseBitmap.Height)
		{
			return StateCode._None;
		}
		Color pixel = this.BaseBitmap.GetPixel(mapX, mapY);
		return this.Route.GetStateForColor(pixel);
	}

	/// <summary>
	/// Uses the same bounds test as GetStateAt, but an out-of-range point is logged and yields an
	/// empty list, so SelectAt does nothing.
	/// </summary>
	private IEnumerable<StateMapEntry> GetEntriesAt(int x, int y)
	{
		int mapX = x - this.mapView.Left;
		int mapY = y - this.mapView.Top;
		if (mapX < 0 || mapY < 0 || mapX >= this.BaseBitmap.Width || mapY >= this.BaseBitmap.Height)
		{
			Log.WarnLimited("Coordinate outside of map: {0}, {1} vs {2}, {3}", new object[]
			{
				mapX,
				mapY,
				this.BaseBitmap.Width,
				this.BaseBitmap.Height
			});
			return new List<StateMapEntry>();
		}
		Color pixel = this.BaseBitmap.GetPixel(mapX, mapY);
		return this.Route.GetStatesWithColor(pixel);
	}

	/// <summary>
	/// When no database is installed and the button reads "Ok", a Yes answer deletes the marker and
	/// exits. In every other case the form is closed with the tables reset, and the complete marker
	/// is written only when a database exists.
	/// </summary>
	private void OnInstallClick(ControlBase sender, Point location)
	{
		if (!lorriRo.NavDB.IsDatabaseInstalled && sender.Text == "Ok")
		{
			if (MessageBoxForm.ShowDialogCore(this, "Database not installed.", "Download Tool Required", Buttons.YesNo, iMessageBox.Location.Center, "Ok", "Later") != iDialogResult.Yes)
			{
				return;
			}
			this.Result = iDialogResult.Cancel;
			Utilities.DeleteFile(Constants.DataUpdateCompleteFile);
			Platform.Instance.ExitApplication(null, null);
			return;
		}
		if (lorriRo.NavDB.IsDatabaseInstalled)
		{
			DataUpdateManager.WriteCompleteMarker();
		}
		StateMembershipMap.ResetTables();
		this.Result = iDialogResult.Cancel;
		if (!this.InfoHeader.Highlighted)
		{
			this.MarkDataUpdated();
		}
		this.ApplyTerrainState(true);
	}

	/// <summary>
	/// Compact layouts open a separate dialog. Other layouts show or hide the map in place and
	/// request a redraw.
	/// </summary>
	private void OnSettingsClick(ControlBase sender, Point location)
	{
		if (Constants.IsCompactLayout)
		{
			new ComponentCatalog.ContentHost(this).ShowDialog();
			return;
		}
		this.ToggleMapVisibility();
		ContentCanvas.RequestRender("IDX Selections Tool");
	}

	/// <summary>
	/// The map panel and the confirm button always change visibility together. The cancel button
	/// shows "-" while the map is shown and "+" while it is hidden.
	/// </summary>
	private void ToggleMapVisibility()
	{
		this.mainPanel.Visible = !this.mainPanel.Visible;
		this.confirmButton.Visible = !this.confirmButton.Visible;
		this.cancelButton.Text = (this.mainPanel.Visible ? "-" : "+");
	}
}
