/*
 * Shows the list of location icon records and the editor window for a single record.
 * LocationDialog lists LocationRecord.AllIcons sorted by key, and its toolbar either opens a
 * DataSession (empty for Add, with the selected record for Edit) or, through the More button,
 * copies icon files into CustomLocation.FolderPath or deletes them from it. Import and reload both
 * change the static tables LocationRecord.IconFiles, IconsByKey and AllIcons, and when at least
 * one file was chosen they flag every marker label for re-render and rebuild the list. The two
 * windows close each other in OnFormLoad and record themselves in static slots (Instance,
 * ActiveEditor) when registered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using static lorriRo.Utilities;

namespace lorriRo.Data
{
	public partial class CustomLocation : IBinSerializable, IComparable<CustomLocation>
	{
		#region Location Dialog

		internal partial class LocationDialog : FormBase
		{
			/// <summary>
			/// Static, so it is shared by every dialog; OnBeforeShow stores the shown position here
			/// and BuildLayout passes it to AddFormBase as the window origin, before OnFormLoad
			/// centers the form.
			/// </summary>
			private static Point MenuOrigin = new Point();

			/// <summary>
			/// Seven-pixel themed orange pen used as the list's focus border.
			/// </summary>
			private static ThemedPen HighlightPen = new ThemedPen(new iColor(iColors.Orange, iColors.Orange_Dark), 7f);

			/// <summary>
			/// Lays out a 480-wide form with four toolbar buttons along the bottom and fills the
			/// area above them with the selectable list.
			/// </summary>
			private void BuildLayout()
			{
				int WindowX = MenuOrigin.X;
				int WindowY = MenuOrigin.Y;
				ExtraHeight += 10;
				AddFormBase(WindowX, WindowY, 480, 480, StringTable.Lookup(208670));
				// Top of the button row, one button height plus 6 pixels above the bottom edge;
				// the list stops 5 pixels above it.
				int FormHeight = (Height - (PushButton.DefaultSize + 6));
				int ListBottom = FormHeight - 5;

				int ButtonMargin = 7;
				int ButtonX = ButtonMargin - 1;
				// With a 7-pixel margin: (480 - 35) / 4 = 111 per button, and 480 - 35 - 444 = 1
				// pixel is left over, which goes to the More button so the row fills the width
				// exactly.
				int ButtonWidth = (480 - ButtonMargin * 5) / 4;
				int RemainingWidth = 480 - ButtonMargin * 5 - ButtonWidth * 4;

				AddButton = AddToolbarButton(StringTable.Lookup(50199), ButtonX, FormHeight, ButtonWidth, CloseAndOpenEditor);
				ButtonX = AddButton.Right + ButtonMargin;

				EditButton = AddToolbarButton(StringTable.Lookup(186222), ButtonX, FormHeight, ButtonWidth, OnEditClicked);
				EditButton.Highlighted = true;
				ButtonX = EditButton.Right + ButtonMargin;

				MoreButton = AddToolbarButton(StringTable.Lookup(208663), ButtonX, FormHeight, ButtonWidth + RemainingWidth, ShowContextMenu);
				ButtonX = MoreButton.Right + ButtonMargin;

				PushButton CancelButton = AddToolbarButton(StringTable.Lookup(59037), ButtonX, FormHeight, ButtonWidth, OnCancelClicked);
				CancelButton.Highlighted = true;

				ControlBase.AlignGroup(new ControlBase[]{AddButton, EditButton, MoreButton, CancelButton});

				// Fill in rest of window with list
				LocationList = new SelectableList<LocationRecord>(this, 5, TitleBar.HeaderHeight + 2, Width - 10, ListBottom - TitleBar.HeaderHeight - 2);
				LocationList.focusBorder = HighlightPen;
				// A content change only refreshes the button states, while a selection change
				// opens the editor for the selected record straight away.
				LocationList.ContentChanged += OnSelectionChanged;
				LocationList.SelectionChanged += OnListChanged;
				ContentPanel = LocationList;

				CompleteLayout();
			}

			protected override void RegisterInstance()
			{
				Instance = this;
				base.RegisterInstance();
			}

			protected override void UnregisterInstance()
			{
				// Clears the slot only when it still points at this dialog, so a newer dialog that
				// has already registered is not lost.
				if(Instance == this)
				{
					Instance = null;
				}

				base.UnregisterInstance();
			}

			private void CloseAndOpenEditor(ControlBase sender, Point mouse_point)
			{
				// The editor is created on the next tick, after this dialog has closed, because
				// the editor's load closes this dialog through Instance.
				Close();
				Platform.Instance.ExecuteOnNextTick(() => { new DataSession(null, null).Show(); });
			}

			private void OnEditClicked(ControlBase sender, Point mouse_point)
			{
				EditSelected();
			}

			private void OnCancelClicked(ControlBase sender, Point mouse_point)
			{
				DialogResult = iDialogResult.Cancel;
				Close();
			}

			/// <summary>
			/// Remembers where this dialog is shown so the next dialog built by BuildLayout starts
			/// at the same point.
			/// </summary>
			protected override bool OnBeforeShow()
			{
				MenuOrigin = Location;
				return base.OnBeforeShow();
			}

			protected override bool OnFormLoad()
			{
				// Closes the location editor windows and the custom locations form before filling
				// the list, so only this dialog is open.
				FormBase.CloseForms(new FormBase[]{DataSession.ActiveEditor, LocationEditor.ActiveEditor, CustomLocationsForm.Current});

				try
				{
					AppState.MainForm.CenterChildForm(this);

					RefreshLocationList();

					if(SelectedGroup != null)
					{
						// Reselects the remembered group and scrolls so that its cell's top is
						// visible; with no remembered group the first entry is selected.
						LocationList.SelectedIndex = LocationList.IndexOf(SelectedGroup);
						if(LocationList.SelectedEntry != null)
						{
							LocationList.ScrollBar.Value = LocationList.SelectedEntry.cell.Top;
						}
					}
					else
					{
						LocationList.SelectedIndex = 0;
					}
				}
				catch(Exception ex)
				{
					// Any failure while filling or selecting is logged, and the form still goes on
					// to load.
					Log.ErrorLimited(StringTable.Lookup(186299), ex);
				}

				return base.OnFormLoad();
			}

			/// <summary>
			/// Rebuilds the list from LocationRecord.AllIcons, ordered by IconKey using the default
			/// string sort, and looks each record up again through IconsByKey.
			/// </summary>
			private void RefreshLocationList()
			{
				SelectableList<LocationRecord> LocationList = this.LocationList;
				LocationList.ClearControls();
				List<string> SortedKeys = new List<string>(LocationRecord.AllIcons.Count);

				foreach(LocationRecord Record in LocationRecord.AllIcons)
				{
					SortedKeys.Add(Record.IconKey);
				}

				SortedKeys.Sort();

				// Add all items from the key/value pair to the list
				foreach(string IconKey in SortedKeys)
				{
					LocationRecord Record = LocationRecord.IconsByKey[IconKey];
					SelectableList<LocationRecord>.Entry2 item = LocationList.Add(Record.IconKey, Record);

					item.paintAction = DrawLocationItem;
					item.cellIndex = item.Height;
				}

				// When there are no records, a single placeholder entry with a null value is
				// added; it has no paint action, so DrawLocationItem never runs for it.
				IsListEmpty = LocationRecord.AllIcons.Count == 0;

				if(IsListEmpty == true)
				{
					LocationList.Add(StringTable.Lookup(186348), null);
				}

				LocationList.LayoutItems();

				UpdateButtonStates();
			}

			/// <summary>
			/// Paints the record's icon centred vertically in the row and indented from the left by
			/// the same amount; a 32-pixel row with a 24-pixel bitmap gives an offset of (32 - 24)
			/// &gt;&gt; 1 = 4.
			/// </summary>
			private void DrawLocationItem(ControlBase ctrl, Graphics gfx, Bitmap bitmap, Point location)
			{
				Bitmap SourceBitmap = (ctrl.Tag as SelectableList<LocationRecord>.Entry2).Value.Icon.Bitmap.Bitmap;
				int RenderOffset = (ctrl.Height - SourceBitmap.Height) >> 1;
				int RenderX = ctrl.Left + location.X + RenderOffset;
				int RenderY = ctrl.Top + location.Y + RenderOffset;

				gfx.DrawImage(SourceBitmap, new Rectangle(RenderX, RenderY, SourceBitmap.Width, SourceBitmap.Height));
			}

			private void UpdateButtonStates()
			{
				bool HasGroups = Groups != null;

				// Requests a render only when the shown state differs from the current one; Groups
				// being null disables Edit.
				bool NeedsUpdate = EditButton.Enabled != HasGroups || MoreButton.Enabled == IsListEmpty || AddButton.Highlighted != IsListEmpty;

				if(NeedsUpdate == true)
				{
					EditButton.Enabled = HasGroups;
					ContentCanvas.RequestRender(StringTable.Lookup(186361));
				}
			}

			private void OnListChanged(SelectableList<LocationRecord> sender)
			{
				EditSelected();
			}

			private void OnSelectionChanged(SelectableList<LocationRecord> sender)
			{
				UpdateButtonStates();
			}

			private void ShowContextMenu(ControlBase sender, Point mouse_location)
			{
				// With no imported files there is nothing to reload, so the import runs at once
				// without a menu.
				if(LocationRecord.HasFiles == false)
				{
					ImportFiles(Coordinate.Null, mouse_location, null);
					return;
				}

				Application.PopupMenu Menu = new Application.PopupMenu(StringTable.Lookup(208759), Coordinate.Null, mouse_location, this);
				Menu.AddItem(StringTable.Lookup(208715), null, ImportFiles);

				if(LocationRecord.HasFiles == true)
				{
					Menu.AddItem(StringTable.Lookup(208802), null, ReloadFromFolder);
				}

				Menu.Show();
			}

			/// <summary>
			/// Every marker's rendered label is flagged so that changed icon bitmaps show up the
			/// next time it is drawn.
			/// </summary>
			private void MarkLabelsDirty()
			{
				foreach(CustomLocation Marker in CustomLocation.Controller.Instance.All)
				{
					Marker.IsRenderedLabelDirty = true;
				}
			}

			/// <summary>
			/// Copies the chosen icon files from the import subfolder into
			/// CustomLocation.FolderPath, overwriting any file of the same name, and registers each
			/// one by its base file name.
			/// </summary>
			private void ImportFiles(Coordinate coordinate, Point mouse_location, object user_data)
			{
				try
				{
					string SearchPath = CustomLocation.ImportFolder + StringTable.Lookup(208827);
					string[] FileList = null;

					if(Directory.Exists(SearchPath))
					{
						FileList = Directory.GetFiles(SearchPath, StringTable.Lookup(98971));
					}

					if(FileList == null || FileList.Length == 0)
					{
						// Nothing to import: the user is told which folder was searched and
						// nothing is changed.
						iMessageBox.ShowModal(this, StringTable.Lookup(208770) + SearchPath + StringTable.Lookup(208424), StringTable.Lookup(208495), iMessageBox.Buttons.OK);
						return;
					}

					string[] FileNames = new string[FileList.Length];
					int NameIndex = 0;
					foreach(string File in FileList)
					{
						string Name = Paths.GetBaseFileNameFromPath(File);
						FileNames[NameIndex++] = Name;
					}

					// FrmVisibilityOptions marks the files the user picks in this array, and it is
					// read back after the modal dialog closes; unchecked files are left alone.
					bool[] IncludeInCacheList = new bool[FileList.Length];

					FrmVisibilityOptions window = new FrmVisibilityOptions(this, StringTable.Lookup(208454), StringTable.Lookup(208663), true, FileNames, IncludeInCacheList);
					window.ShowDialog();

					int IncludedCount = 0;
					for(int Index = 0; Index < IncludeInCacheList.Length; Index++)
					{
						if(IncludeInCacheList[Index] == true)
						{
							IncludedCount++;
							string ManifestName = FileNames[Index];
							string NewFilePath = CustomLocation.FolderPath + ManifestName + StringTable.Lookup(45478);
							System.IO.File.Copy(FileList[Index], NewFilePath, true);
							LocationRecord.IconEntry Info;

							// An icon already known by this name only gets its bitmap reloaded
							// from the copied file with alpha on; a new name gets an entry and, if
							// no record has that key, a new record in both IconsByKey and
							// AllIcons.
							if(LocationRecord.IconFiles.TryGetValue(ManifestName, out Info) == true)
							{
								Info.Bitmap = new AlphaBitmap(NewFilePath, false);
								Info.UseAlpha = true;
							}
							else
							{
								Info = new LocationRecord.IconEntry(ManifestName, NewFilePath, true);
								LocationRecord.IconFiles.Add(ManifestName, Info);

								LocationRecord Record;
								if(LocationRecord.IconsByKey.TryGetValue(ManifestName, out Record) == false)
								{
									Record = new LocationRecord(ManifestName, ManifestName);
									LocationRecord.IconsByKey.Add(ManifestName, Record);
									LocationRecord.AllIcons.Add(Record);
								}
								else if(Record.Icon.IconName == ManifestName)
								{
									Record.Icon = Info;
								}
							}
						}
					}

					// The icon file is saved even when no file was chosen; HasFiles, the label
					// flags and the list only change if at least one file was copied.
					LocationRecord.SaveIconFile();

					if(IncludedCount > 0)
					{
						LocationRecord.HasFiles = true;
						MarkLabelsDirty();
						RefreshLocationList();

						LocationList.IsDirty = true;
						LocationList.ShowMessage(StringTable.Lookup(208548));
					}
				}
				catch(Exception ex)
				{
					Log.Error(StringTable.Lookup(208563), ex);
				}
			}

			/// <summary>
			/// Deletes the chosen files from CustomLocation.FolderPath and rolls back what
			/// ImportFiles registered for them.
			/// </summary>
			private void ReloadFromFolder(Coordinate coordinate, Point mouse_location, object user_data)
			{
				try
				{
					string SearchPath = CustomLocation.FolderPath;
					string[] FileList = null;

					if(Directory.Exists(SearchPath))
					{
						FileList = Directory.GetFiles(SearchPath, StringTable.Lookup(98971));
					}

					if(FileList == null || FileList.Length == 0)
					{
						iMessageBox.ShowModal(null, StringTable.Lookup(208535) + SearchPath, StringTable.Lookup(208495), iMessageBox.Buttons.OK);
						Log.Error(StringTable.Lookup(208577), SearchPath);
						return;
					}

					string[] FileNames = new string[FileList.Length];
					int NameIndex = 0;
					foreach(string File in FileList)
					{
						string Name = Paths.GetBaseFileNameFromPath(File);
						FileNames[NameIndex++] = Name;
					}

					bool[] IncludeInCacheList = new bool[FileList.Length];

					FrmVisibilityOptions window = new FrmVisibilityOptions(this, StringTable.Lookup(207142), StringTable.Lookup(178875), true, FileNames, IncludeInCacheList);
					window.ShowDialog();

					List<LocationRecord> RemovedRecords = new List<LocationRecord>();
					string[] IconFilePaths = LocationRecord.GetIconFiles();
					List<string> IconFileNames = new List<string>(IconFilePaths.Length);

					foreach(string IconFile in IconFilePaths)
					{
						IconFileNames.Add(Paths.GetBaseFileNameFromPath(IconFile));
					}

					int DeletedCount = 0;

					for(int Index = 0; Index < IncludeInCacheList.Length; Index++)
					{
						if(IncludeInCacheList[Index] == true)
						{
							DeletedCount++;
							string ManifestName = FileNames[Index];
							Paths.TryDeleteFile(FileList[Index]);

							int IconIndex = IconFileNames.IndexOf(ManifestName);

							// If a file with the same base name exists in
							// LocationRecord.GetIconFiles, the entry falls back to that bitmap
							// without alpha instead of being dropped.
							if(IconIndex >= 0)
							{
								string FallbackPath = IconFilePaths[IconIndex];
								LocationRecord.IconEntry Info;

								if(LocationRecord.IconFiles.TryGetValue(ManifestName, out Info) == true)
								{
									Info.UseAlpha = false;
									Info.Bitmap = new AlphaBitmap(FallbackPath, false);
								}
							}
							else
							{
								// With no fallback, the entry and every record whose DisplayName
								// matches are removed, and markers using such a record switch to
								// LocationRecord.DefaultIcon so none keeps a removed icon.
								LocationRecord.IconFiles.Remove(ManifestName);

								foreach(LocationRecord Record in LocationRecord.AllIcons)
								{
									if(Record.DisplayName == ManifestName)
									{
										RemovedRecords.Add(Record);
									}
								}

								foreach(LocationRecord Record in RemovedRecords)
								{
									LocationRecord.AllIcons.Remove(Record);
									LocationRecord.IconsByKey.Remove(Record.IconKey);

									foreach(CustomLocation Marker in CustomLocation.Controller.Instance.All)
									{
										if(Marker.IconType == Record)
										{
											Marker.IconType = LocationRecord.DefaultIcon;
										}
									}
								}
							}
						}
					}

					// Saving, relabelling and refreshing happen only when the user chose at least
					// one file.
					if(DeletedCount > 0)
					{
						LocationRecord.SaveIconFile();
						MarkLabelsDirty();
						RefreshLocationList();

						LocationList.IsDirty = true;
						LocationList.ShowMessage(StringTable.Lookup(207108));
					}
				}
				catch(Exception ex)
				{
					Log.Error(StringTable.Lookup(207122), ex);
				}
			}

			private void EditSelected()
			{
				try
				{
					// The selection is read before Close, and the editor opens on the next tick; a
					// null selection, as from the placeholder entry, opens an empty editor for a
					// new location.
					LocationRecord Selected = LocationList.SelectedItem;
					Close();
					Platform.Instance.ExecuteOnNextTick(() => { new DataSession(null, Selected).Show(); });
				}
				catch(Exception ex)
				{
					Log.ErrorLimited(StringTable.Lookup(184464), ex);
				}
			}
		}

		#endregion

		#region Location Editing Window

		internal partial class DataSession : FormBase
		{
			/// <summary>
			/// Backing field for ActiveEditor; RegisterInstance sets it, so it holds the most
			/// recently registered editor.
			/// </summary>
			private static DataSession activeEditor;
			private TextField NameBox;
			private PushButton SaveButton;
			private PushButton CancelButton;
			private PushButton BrowseButton;
			private PushButton ClearButton;
			public LocationRecord EditedRecord;
			private string locationName;
			private LocationRecord.IconEntry originalImage;
			public bool IsNewLocation = true;

			public static DataSession ActiveEditor
			{
				get { return activeEditor; }
				private set { activeEditor = value; }
			}

			/// <summary>
			/// Closes an open list dialog and the current editor, then shows a new editor for the
			/// record as a modal dialog.
			/// </summary>
			public static void ShowEditorFor(LocationRecord record)
			{
				if(LocationDialog.Instance != null)
				{
					LocationDialog.Instance.Close();
				}

				if(ActiveEditor != null)
				{
					ActiveEditor.Close();
				}

				DataSession Editor = new DataSession(null, record);
				Editor.ShowDialog();
			}

			/// <summary>
			/// Without an owner the main form is used; a null record starts with an empty name and
			/// the default icon, whose entry is also kept as originalImage.
			/// </summary>
			public DataSession(IForm owner, LocationRecord record) : base(owner ?? AppState.MainForm)
			{
				EditedRecord = record;
				BuildControls();

				if(record != null)
				{
					LocationName = record.IconKey;
					originalImage = record.Icon;
					SaveButton.Caption = record.Icon.IconName;
				}
				else
				{
					LocationName = "";
					originalImage = LocationRecord.DefaultIcon.Icon;
					SaveButton.Caption = LocationRecord.DefaultIcon.Icon.IconName;
				}
			}

			protected override bool OnFormLoad()
			{
				FormBase.CloseForms(new FormBase[]{LocationDialog.Instance, LocationEditor.ActiveEditor, CustomLocationsForm.Current});

				if(LocationDialog.Instance != null)
				{
					LocationDialog.Instance.Close();
				}

				// A previous editor is closed, but not this one if it registered itself before
				// loading.
				if(ActiveEditor != null && ActiveEditor != this)
				{
					ActiveEditor.Close();
				}

				return base.OnFormLoad();
			}

			protected override void RegisterInstance()
			{
				ActiveEditor = this;
				base.RegisterInstance();
			}
		}

		#endregion
	}
}
