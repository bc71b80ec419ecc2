/*
 * Implements a dialog that creates a new custom map location or edits an existing one, with a live
 * preview on the map while it is open. The constructor builds the controls first and then fills
 * the working properties, either from the location being edited or from the group's defaults and
 * the last-used marker settings. Each property setter updates its backing field, the preview
 * object `editedLocation` and the matching control, and some also change the global active marker
 * settings. Change handlers call `NotifyChanged`, which marks the preview as edited and asks both
 * the canvas and the map to redraw. OK checks the input, copies the values onto `existingLocation`
 * (creating one if needed), saves the selected group and closes through `Finish`; Delete removes
 * the location from its original group and also closes through `Finish`.
 */
using System;
using System.Drawing;
using lorriRo;
using lorriRo.Application;
using lorriRo.Data;


	internal class LocationEditor : FormBase
	{
		#region Static members
		/// <summary>
		/// The editor that is currently open.
		/// </summary>
		private static LocationEditor activeEditor;
        /// <summary>
        /// The editor that is currently open.
        /// </summary>
        public static LocationEditor ActiveEditor
        {
            get { return activeEditor; }

            private set
            {
                activeEditor = value;
            }
        }

		/// <summary>
		/// Where the last editor was when it closed; `BuildLayout` places the next editor there, so
		/// the first one opens at the default point (0,0).
		/// </summary>
		private static Point		lastPosition;
		private static ThemeBrush	frameBrush;

		#endregion

		#region Form Controls

		private TextField			nameField;
		private TextField			groupField;
		private TextField			descriptionField;
		private PushButton			layoutButton;
		private PushButton			colorButton;
		private PushButton			iconButton;
		private LabelLayer			latitudeDecimalLabel;
		private LabelLayer			latitudeDmsLabel;
		private LabelLayer			longitudeDecimalLabel;
		private LabelLayer			longitudeDmsLabel;
		private PushButton			currentPositionButton;
		private PushButton			mapCenterButton;
		private PushButton			okButton;
		private PushButton			enterCoordinatesButton;
		private PushButton			cancelButton;
		private PushButton			deleteButton;

		#endregion

		#region Results

		/// <summary>
		/// The group the location belonged to when the dialog opened (or the group passed in for a
		/// new one); Delete removes the location from this group even if another group has been
		/// selected since.
		/// </summary>
		private CustomLocation.Group originalGroup;

		/// <summary>
		/// Preview object that the property setters write into while the dialog is open; OK copies
		/// the values onto `existingLocation`, not onto this object.
		/// </summary>
		private CustomLocation editedLocation = new CustomLocation();

		/// <summary>
		/// The location shown with the current settings of the dialog.
		/// </summary>
		public CustomLocation EditedLocation
		{
			get { return editedLocation; }
		}

		#region CustomInfo

		/// <summary>
		/// Backing fields for the public properties below; each setter also pushes its value into
		/// the controls and the preview.
		/// </summary>
		private Coordinate coordinate;
		private string locationName;
		private CustomLocation.Group selectedGroup;
		private string description;
		private CustomLocation.Settings.LayoutPreset layoutPreset;
		private CustomLocation.Settings.ColorScheme colorScheme;
		private CustomLocation.LocationRecord iconRecord;
		private Rectangle iconBounds;

		#endregion

		/// <summary>
		/// The location that is edited.
		/// <para>If this is null, a new location is created when the OK button is pressed.</para>
		/// </summary>
		public CustomLocation existingLocation;

		/// <summary>
		/// The location that was saved when the dialog was closed with the OK button.
		/// <para>If the dialog was canceled then this will be null.</para>
		/// </summary>
		public CustomLocation savedLocation;

		/// <summary>
		/// While false, each activation attaches `OnMapRendered` to the map's after-render event;
		/// choosing to manage icons sets it to false before closing.
		/// </summary>
		public bool hasPendingChanges;

		#endregion

		#region Constructors

		/// <summary>
		/// Setup the form for editing.
		/// </summary>
		public LocationEditor(IForm owner, CustomLocation.Group group, CustomLocation existingLocation)
			: base(owner)
		{
			if (owner == null)
				owner = AppState.MainForm;

			originalGroup = existingLocation == null ? group : existingLocation.GetGroup();
			this.existingLocation = existingLocation;
			// The controls must exist before the properties below are assigned, because every
			// setter writes into a control such as `nameField` or `layoutButton`.
			BuildLayout();

			// Replaces the preview object, so the values assigned below go into a fresh instance.
			editedLocation = new CustomLocation();

			if (existingLocation != null)
			{
				// Loading an existing location also assigns `Altitude`, `Style` and `Category`,
				// whose setters overwrite the global active layout, colors and default icon with
				// this location's values.
				Location = existingLocation.Location;
				Name = existingLocation.Name;
				Description = existingLocation.Description;
				Group = existingLocation.GetGroup();
				Altitude = existingLocation.Size;
				Style = existingLocation.Color;
				Category = existingLocation.IconType;
			}
			else
			{
				// The default name and the assigned Group both come from the group passed in.
				Name = group.GetDefaultLocationName();
				Location = AviationMap.Instance.ModifiedCenterLocation;
				Description = "";
				Group = group;

				// A new location starts from the last-used layout, colors and icon, which the
				// setters then write back unchanged.
				Altitude = CustomLocation.Settings.ActiveLayout;
				Style = CustomLocation.Settings.ActiveColors;
				Category = CustomLocation.LocationRecord.ActiveDefault;
			}
		}

		static LocationEditor()
		{
            // Built once for all editors and used to fill the framed position area in
            // `BuildLayout`.
            frameBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker3));
		}

		#endregion

		/// <summary>
		/// Sets the position from outside the dialog; the `Location` setter already calls
		/// `NotifyChanged`, so this call requests a second render with a different reason.
		/// </summary>
		public void ApplyCoordinate(Coordinate coordinate)
		{
			Location = coordinate;

			NotifyChanged(StringTable.Lookup(194763));
		}

		#region Setup methods

		/// <summary>
		/// Closes any other open editor before this one is shown.
		/// </summary>
		protected override bool CanClose()
		{
			// Other location editors and lists are closed before this dialog opens, and any other
			// open instance of this editor is closed too, so only one edits at a time.
			FormBase.CloseForms(new FormBase[] { CustomLocation.DataSession.ActiveEditor, CustomLocation.LocationDialog.Instance, CustomLocationsForm.Current });
            // The check skips this instance, so opening an editor never closes itself.
            if (ActiveEditor != null && ActiveEditor != this)
                ActiveEditor.Close();
			return base.CanClose();
		}

		protected override void OnOpened()
		{
            // Registers this instance so the next editor's `CanClose` can find and close it.
            ActiveEditor = this;
			base.OnOpened();
		}

		protected override void OnFormClosing()
		{
			AppServices.AppSettings.EndSession();
			ActiveEditor = null;
			base.OnFormClosing();
			// Read after the base closing logic has run, so the saved point is the form's final
			// position.
			lastPosition = base.Location;
		}

		protected override void OnActivated()
		{
			base.OnActivated();
			AviationMap.Instance.SetMapChanged(StringTable.Lookup(194777));
			
			// Attaches the handler again on each activation while the flag stays false;
			// `OnMapRendered` then shows the custom-locations dialog on the UI thread.
			if(!hasPendingChanges)
			AviationMap.Instance.OnMapRenderAfterNext += new Action(OnMapRendered);
		}

		private void BuildLayout()
		{
            // The form is 550 high, or 480 in the compact layout; the action buttons below are
            // pinned to this height.
            int height = Constants.IsCompactLayout ? 480 : 550;
            int left = lastPosition.X;
            int top = lastPosition.Y;
            AddFormBase(left, top, 480, height, existingLocation == null ? StringTable.Lookup(49212) : StringTable.Lookup(195376));

            // `x` and `y` act as a layout cursor: each section starts below the previous section's
            // bottom edge and moves right across its row.
            int margin = 5, x = margin, y = TitleBar.Bottom, rowHeight = PushButton.DefaultSize;
			int labelHeight = Constants.IsCompactLayout ? 16 : 20;

            BitmapFont labelFont = FontScaling.Font11Regular, descriptionFont = FontScaling.Font13Bold, valueFont = FontScaling.Font16Bold;

			{ // name
				LabelLayer label = this.AddControl(new LabelLayer(StringTable.Lookup(195348), new Rectangle(x, y, 200, labelHeight), 0, labelFont));

				y = label.Bottom + 1;
				nameField = this.AddControl(new TextField(StringTable.Lookup(167556), new Rectangle(x, y, 260, rowHeight), 5, valueFont));
				nameField.RequiresRedraw = true;
				nameField.Click += new Action<ControlBase, Point>(OnNameClicked);
				// The group field sits to the right of the name field on the same row, so the
				// cursor moves right and back up to the label row.
				x = nameField.Right + 10;
				y = label.Top;

				this.AddControl(new LabelLayer(StringTable.Lookup(195427), new Rectangle(x, y, 85, labelHeight), 0, labelFont));
				y = nameField.Top;
				groupField = this.AddControl(new TextField(StringTable.Lookup(195340), new Rectangle(x, y, 200, rowHeight), 5, valueFont));
				groupField.RequiresRedraw = true;
				groupField.Click += new Action<ControlBase, Point>(OnGroupButtonClicked);
			}

			{ // description
				y = groupField.Bottom + 2;
				x = margin;
				y = this.AddControl(new LabelLayer(StringTable.Lookup(195470), new Rectangle(x, y, 145, labelHeight), 0, labelFont)).Bottom + 1;
				// The description spans from the left margin to the right edge of the group field
				// and is two rows tall plus 10 pixels.
				descriptionField = this.AddControl(new TextField(StringTable.Lookup(195483), new Rectangle(x, y, groupField.Right - x, 2 * rowHeight + 10), 5, descriptionFont));
				descriptionField.RequiresRedraw = true;
				descriptionField.ifu = false;
				descriptionField.Click += new Action<ControlBase, Point>(OnDescriptionClicked);
			}

			{ // marker
				y = descriptionField.Bottom + 2;
				x = margin;
				LabelLayer label = this.AddControl(new LabelLayer(StringTable.Lookup(195457), new Rectangle(x, y, 145, labelHeight), 0, labelFont));
				layoutButton = this.AddControl(new PushButton(StringTable.Lookup(195463), new Rectangle(x, label.Bottom + 1, 105, rowHeight)));
				layoutButton.Click += new Action<ControlBase, Point>(OnLayoutButtonClicked);

				x = layoutButton.Right + 10;
				label = this.AddControl(new LabelLayer(StringTable.Lookup(195401), new Rectangle(x, y, 145, labelHeight), 0, labelFont));
				colorButton = this.AddControl(new PushButton(StringTable.Lookup(195408), new Rectangle(x, label.Bottom + 1, 145, rowHeight)));
				colorButton.Click += new Action<ControlBase, Point>(OnColorButtonClicked);

				// The icon picker is aligned under the group field and takes its width, so the
				// marker row matches the name row's columns.
				x = groupField.Left;
				label = this.AddControl(new LabelLayer(StringTable.Lookup(195416), new Rectangle(x, y, 145, labelHeight), 0, labelFont));
				iconButton = this.AddControl(new PushButton(StringTable.Lookup(195333), new Rectangle(x, label.Bottom + 1, groupField.Width, rowHeight)));
				// Reserves space for the icon drawn by `DrawIcon`; the `Category` setter
				// recalculates this padding from the real icon size.
				iconButton.TextPadding = PushButton.DefaultSize;
				iconButton.Text_Antialiased = false;
				iconButton.DrawImage = new Action<ControlBase, Graphics, Bitmap, Point>(DrawIcon);
				iconButton.Click += new Action<ControlBase, Point>(OnIconButtonClicked);
				ControlBase.EqualizeFontSizes(new ControlBase[] { layoutButton, colorButton, iconButton });
			}

			{ // position
				y = iconButton.Bottom + 16;
				x = margin;
				// The frame spans the form width minus a 5-pixel margin on each side; the labels
				// and buttons inside are offset 10 pixels from its corner.
				this.AddControl(new OutlinedLayer(new Rectangle(x, y, Width - 2 * x, 140), frameBrush)).OutlinePen = MapStyleCatalog.BlackPen2;
				x += 10;
				y += 10;
				rowHeight = 30;

				int valueWidth = 180;
				x = this.AddControl(new LabelLayer(StringTable.Lookup(195565), new Rectangle(x, y, 40, rowHeight), 0, labelFont)).Right + 5;
				// Each coordinate has two labels, decimal on the first row and
				// degrees-minutes-seconds on the row below.
				latitudeDecimalLabel = this.AddControl(new LabelLayer(StringTable.Lookup(195570), new Rectangle(x, y, valueWidth, rowHeight), 0, valueFont));
				latitudeDmsLabel = this.AddControl(new LabelLayer(StringTable.Lookup(195506), new Rectangle(x, y + rowHeight, valueWidth, rowHeight), 0, valueFont));
				x = latitudeDecimalLabel.Right + 10;
				x = this.AddControl(new LabelLayer(StringTable.Lookup(195516), new Rectangle(x, y, 40, rowHeight), 0, labelFont)).Right + 5;
				longitudeDecimalLabel = this.AddControl(new LabelLayer(StringTable.Lookup(195422), new Rectangle(x, y, valueWidth, rowHeight), 0, valueFont));
				longitudeDmsLabel = this.AddControl(new LabelLayer(StringTable.Lookup(195496), new Rectangle(x, y + rowHeight, valueWidth, rowHeight), 0, valueFont));
				y += 2 * rowHeight + 10;

				x = 10;
				int buttonWidth = 141, buttonStep = buttonWidth + 10;
				enterCoordinatesButton = AddButton(StringTable.Lookup(195434), x, y, buttonWidth, OnEnterCoordinatesClicked);
				x += buttonStep;
				// The current-position button is 15 pixels wider than the other two, so the cursor
				// advances an extra 15 before the map-center button.
				currentPositionButton = AddButton(StringTable.Lookup(195448), x, y, buttonWidth + 15, OnCurrentPositionClicked);
				x += buttonStep + 15;
				mapCenterButton = AddButton(StringTable.Lookup(195580), x, y, buttonWidth, OnMapCenterClicked);
				ControlBase.EqualizeFontSizes(new ControlBase[] { enterCoordinatesButton, currentPositionButton, mapCenterButton });
			}

			// Action buttons
			{
				y = height - 5 - PushButton.DefaultSize;
				bool editing = existingLocation != null;

				x = 10;
                // Buttons share the width with 10-pixel gaps and margins: with a 480-wide form,
                // three buttons (Delete, Cancel, OK) get (480-40)/3 = 146 each, and two get
                // (480-30)/2 = 225.
                int buttonWidth = editing ? (Width - 40) / 3 : (Width - 30) / 2;
				if (editing)
				{
					deleteButton = AddButton(StringTable.Lookup(178875), x, y, buttonWidth, OnDeleteClicked);
					x = deleteButton.Right + 10;
				}
				// Cancel has no click handler and ends the dialog only through its `Cancel`
				// result, leaving `savedLocation` unset.
				cancelButton = AddButton(StringTable.Lookup(56644), x, y, buttonWidth, null);
				cancelButton.Result = iDialogResult.Cancel;
				x = cancelButton.Right + 10;
				okButton = AddButton(StringTable.Lookup(164042), x, y, buttonWidth, OnOkClicked);
				okButton.Highlighted = true;
			}

			FinishLayout();
		}

		#endregion

		void OnLayoutButtonClicked(ControlBase sender,Point position)
		{
			// Lists every layout preset key with the current one selected; the chosen key is
			// looked up again in `OnLayoutSelected`.
			PopupMenu.CreateStringListSelectionMenu(this,StringTable.Lookup(195527),CustomLocation.Settings.LayoutPresetsByKey.Keys,layoutButton.Text,Platform.Instance.MousePosition,OnLayoutSelected).Show();
		}
		void OnLayoutSelected(Coordinate coordinate,Point position,string key)
		{
			// Through the `Altitude` setter this also becomes the global active layout.
			Altitude=CustomLocation.Settings.LayoutPresetsByKey[key];
			NotifyChanged(StringTable.Lookup(101444));
		}

		void OnColorButtonClicked(ControlBase sender,Point position)
		{
			PopupMenu.CreateStringListSelectionMenu(this,StringTable.Lookup(195548),CustomLocation.Settings.ColorSchemesByKey.Keys,colorButton.Text,Platform.Instance.MousePosition,OnColorSelected).Show();
		}
		void OnColorSelected(Coordinate coordinate,Point position,string key)
		{
			Style=CustomLocation.Settings.ColorSchemesByKey[key];
			NotifyChanged(StringTable.Lookup(195122));
		}

		/// <summary>
		/// Marks the preview as edited, then asks both the dialog canvas and the map to redraw,
		/// each with the same reason text.
		/// </summary>
		void NotifyChanged(string reason)
		{
			editedLocation.OnEdited();

			ContentCanvas.RequestRender(reason);

			AviationMap.Instance.SetMapChanged(reason);
		}

		void OnIconButtonClicked(ControlBase sender,Point position)
		{
			// Menu entries are the icon keys, so each entry's text can be looked up again below to
			// attach its bitmap.
			PopupMenu menu = PopupMenu.CreateStringListSelectionMenu(this,StringTable.Lookup(195135),CustomLocation.LocationRecord.IconsByKey.Keys,iconButton.Text,Platform.Instance.MousePosition,OnIconSelected);

			foreach(var entry in menu.menuView.Items)
			{
				CustomLocation.LocationRecord record = CustomLocation.LocationRecord.IconsByKey[entry.Text];

				entry.Image = record.Icon.Bitmap;
				entry.ShowImage = true;
			}

			// The management entry is added after the icon entries, so it is the last item and is
			// the one highlighted.
			menu.AddItem(StringTable.Lookup(195092), null, OnManageIconsSelected);
			menu.HighlightLastItem();
			menu.Show();
		}

		void OnManageIconsSelected(Coordinate coordinate,Point position,object item)
		{
			// Leaves the editor without saving: `savedLocation` stays unset, the form closes and
			// the location dialog opens in its place.
			hasPendingChanges=false;

			Close();

			CustomLocation.LocationDialog.ShowLocationDialog();
		}

		void OnIconSelected(Coordinate coordinate,Point position,string key)
		{
			// The `Category` setter also makes this icon the global default and moves the button
			// text to make room for it.
			Category=CustomLocation.LocationRecord.IconsByKey[key];
			NotifyChanged(StringTable.Lookup(195172));
		}

		#region Properties

		public Coordinate Location
		{
			get { return coordinate; }
			set 
			{
				// All four labels are refreshed from the new coordinate; latitude and longitude
				// share the same decimal and DMS formats.
				coordinate = value;
				editedLocation.Location = value;
				latitudeDecimalLabel.Text=coordinate.Latitude.Degrees.ToString(StringTable.Lookup(26648));
				latitudeDmsLabel.Text=coordinate.ToLatDmsString(StringTable.Lookup(55957));
				longitudeDecimalLabel.Text=coordinate.Longitude.Degrees.ToString(StringTable.Lookup(26648));
				longitudeDmsLabel.Text=coordinate.ToLonDmsString(StringTable.Lookup(55957));
				NotifyChanged(StringTable.Lookup(195184));
			}
		}

		public string Name
		{
			get { return locationName; }
			set 
			{
				locationName = value;
				editedLocation.Name = value;
				nameField.Text=locationName;
			}
		}

		public CustomLocation.Group Group
		{
			get { return selectedGroup; }
			set
			{
				// Skips the work when the same group is chosen again; the first assignment always
				// runs because the field starts null.
				if(selectedGroup==value)return;

				selectedGroup = value;
				groupField.Text=selectedGroup.Name;
				// The preview stores only the group's name, not the group object.
				editedLocation.GroupName=selectedGroup.Name;
			}
		}

		public string Description
		{
			get { return description; }
			set 
			{
				// Unlike the other setters, this one updates only the field and the text field.
				description = value; 
				descriptionField.Text=description; 
			}
		}

		public CustomLocation.Settings.LayoutPreset Altitude
		{
			get { return layoutPreset; }
			set
			{
				layoutPreset = value;
				editedLocation.Size = value;
				// Every change to the layout, including loading an existing location, also
				// replaces the global active layout used for the next new location.
				CustomLocation.Settings.ActiveLayout = value;
				layoutButton.Text = layoutPreset.Key;
			}
		}

		public CustomLocation.Settings.ColorScheme Style
		{
			get { return colorScheme; }
			set
			{
				CustomLocation.Settings.ActiveColors = value;
				colorScheme = value;
				editedLocation.Color = value;
				colorButton.Text = colorScheme.Key;
				colorButton.BackgroundGradient = colorScheme.Gradient;
				colorButton.Text_Color = colorScheme.Highlight;
			}
		}

		/// <summary>
		/// The custom location marker type to display this location with.
		/// </summary>
		public CustomLocation.LocationRecord Category
		{
			get { return iconRecord; }
			set
			{
				CustomLocation.LocationRecord.ActiveDefault = value;
				iconRecord = value;
				editedLocation.IconType = value;
				iconButton.Text = iconRecord.IconKey;
				AlphaBitmap icon=iconRecord.Icon.Bitmap;
				// Centers the icon vertically and uses the same gap on the left: e.g. a 40-pixel
				// button with a 24-pixel icon gives padding 8, an icon rectangle at (Left+8,
				// Top+8, 24, 24) and a text offset of 2*8+24 = 40.
				int padding=(iconButton.Height - icon.Height) / 2;
				iconBounds= new Rectangle(iconButton.Left+padding,iconButton.Top+padding,icon.Width,icon.Height);
				iconButton.TextPadding = 2*padding+icon.Width;
			}
		}

		#endregion

		void DrawIcon(ControlBase sender,Graphics graphics,Bitmap target,Point offset)
		{
			// `iconBounds` stays empty until `Category` has been set, so nothing is drawn before
			// then.
			if(iconBounds.Height!=0)graphics.DrawImage(iconRecord.Icon.Bitmap.Bitmap,iconBounds);
		}

		#region Position

		void OnEnterCoordinatesClicked(ControlBase sender,Point position)
		{
			try
			{
				Coordinate entered;
				// The prompt starts at the current position and the result is kept only when it is
				// valid; any exception is logged and leaves the position unchanged.
				if((entered=CoordinatePrompt.Ask(StringTable.Lookup(195136)+Name+StringTable.Lookup(195159),Location)).IsValid)Location=entered;
			}
			catch(Exception d){Log.ErrorLimited(StringTable.Lookup(195162),d);}
		}

		void OnCurrentPositionClicked(ControlBase sender,Point position)
		{
			try
			{
				// Uses the aircraft position when its latitude is non-zero, otherwise a valid GPS
				// fix; if neither applies the position stays as it is. An aircraft latitude of
				// exactly zero counts as no position.
				if(AppState.AircraftStatus.Location.Latitude.BaseUnits!=0)
				Location=AppState.AircraftStatus.Location;
				else if(AppState.Gps.Location.IsValid)
				Location=AppState.Gps.Location;
			}
			catch(Exception d) { Log.ErrorLimited(StringTable.Lookup(195212),d); }
		}

		void OnMapCenterClicked(ControlBase sender,Point position)
		{
			try
			{
				Location=AppState.Map.ModifiedCenterLocation;
			}
			catch(Exception d){Log.ErrorLimited(StringTable.Lookup(195269),d);}
		}

		void OnPickOnMapClicked(ControlBase sender,Point position)
		{
			// Clears any saved result, closes, and defers opening the custom-locations dialog to
			// the next tick.
			savedLocation = null;
			Close();
			Platform.Instance.ExecuteOnNextTick(()=>AppServices.AppSettings.ShowCustomLocationsDialog(AppState.MainForm,null,StringTable.Lookup(61993)));
		}

		#endregion

		#region Actions

		void OnDeleteClicked(ControlBase sender,Point position)
		{
			if (existingLocation==null) return;

			// Selects the dialog's third button by default before asking for confirmation.
			iMessageBox.HighlightButtonIndex=2;
			if(iMessageBox.ShowModal(this,StringTable.Lookup(189754)+existingLocation.Name + StringTable.Lookup(3846),StringTable.Lookup(189792),
				iMessageBox.Buttons.YesNo, StringTable.Lookup(164826), StringTable.Lookup(56644))==iDialogResult.Yes)
			{
				// Removes the location from the group it was opened with and saves that group
				// right away.
				originalGroup.Locations.Remove(existingLocation);
				originalGroup.Save();
				// With the reference cleared, `Finish` records a null `savedLocation` even though
				// the result is OK.
				existingLocation= null;
				Finish();
			}
		}

		#region OK

		/// <summary>
		/// Saves the edited location. A new location is added to the group when none was being edited.
		/// </summary>
		void OnOkClicked(ControlBase sender, Point position)
		{
			try
			{
				// An empty name or an invalid coordinate shows a message and keeps the dialog open
				// without changing anything.
				if (string.IsNullOrEmpty(Name))
				{
					iMessageBox.ShowModal(this, StringTable.Lookup(189931), StringTable.Lookup(189907), iMessageBox.Buttons.OK);
					return;
				}
				if (!Location.IsValid)
				{
					iMessageBox.ShowModal(this, StringTable.Lookup(189857), StringTable.Lookup(189848), iMessageBox.Buttons.OK);
					return;
				}
				bool isNew = existingLocation == null;
				// For a new location the object is created only after both checks pass.
				if(isNew)existingLocation = new CustomLocation();

				existingLocation.Name = Name;
				existingLocation.Description = Description;
				existingLocation.Location = Location;
				existingLocation.IconType = Category;
				existingLocation.Size = Altitude;
				existingLocation.Color = Style;

				try
				{
					// A new location joins the selected group; an existing one is moved only when
					// its stored group name differs from the selection.
					if (isNew)
					{
						existingLocation.GroupName = Group.Name;
						Group.Locations.Add(existingLocation);
					}
					else if (existingLocation.GroupName != Group.Name)
					// When the group that the custom location is in changes, remove it from the old group and add it to the new one.
					existingLocation.SetGroup(Group.Name, true);
				}
				catch (Exception d)
				{Log.Warn(StringTable.Lookup(189816), selectedGroup, d);}
				existingLocation.OnEdited();

				// Saves the selected group only; the old group is saved only if `SetGroup` does
				// so.
				Group.Save();
                CustomLocation.Group.LastEditedGroupName = Group.Name;
				// Stores the saved marker settings and group as the defaults for the next new
				// location.
				CustomLocation.Settings.ActiveColors = Style;
                CustomLocation.Settings.ActiveLayout = Altitude;
				CustomLocation.LocationRecord.ActiveDefault = Category;

				Finish();
			} catch (Exception d)
			{ Log.ErrorLimited(StringTable.Lookup(189473),d); }
		}

		private void Finish()
		{
			// Publishes the result for the caller, then flags the map as changed and closes with
			// an OK result.
			savedLocation = existingLocation;
			AppState.MapEventRouter.SetMapChanged();
            DialogResult = iDialogResult.OK;
			Close();
		}
		#endregion

		#region Change fields

		/// <summary>
		/// Name and description editing run on the next tick instead of inside the click handler.
		/// </summary>
		void OnNameClicked(ControlBase sender,Point position)
		{Platform.Instance.ExecuteOnNextTick(EditName);}

		void OnDescriptionClicked(ControlBase sender,Point position)
		{Platform.Instance.ExecuteOnNextTick(EditDescription);}

		void
		OnGroupSelected(
		Coordinate coordinate,Point position,string displayName
		)
		{
			// The menu shows display names, so the entry is turned back into a group name and the
			// group is created if it does not exist yet.
			string name = CustomLocation.Group.GetNameFromDisplayName(displayName);
			Group = CustomLocation.Controller.Instance.GetOrCreateGroup(name);

			NotifyChanged(StringTable.Lookup(189457));
		}
		#endregion


		#region Group
		void
		OnAddGroupSelected(
		Coordinate coordinate,Point position,object item
		)
		{
			// A null result means no group was added, and the selection stays as it was.
			var added = MainMenuController.CustomLocations_AddGroup("");
			if (added != null)OnGroupSelected(coordinate,position,added.Name);
		}

		void
		OnGroupButtonClicked(
		ControlBase sender,Point position
		)
		{
			// The menu lists every group's display name with the current group selected, followed
			// by the add and manage entries, with the last entry highlighted.
			PopupMenu menu= PopupMenu.CreateStringListSelectionMenu(this,StringTable.Lookup(189470),CustomLocation.Controller.Instance.GetGroupDisplayNames(),Group.GetDisplayName(),Platform.Instance.MousePosition,OnGroupSelected);
			menu.AddItem(StringTable.Lookup(184333),null,OnAddGroupSelected);
			menu.AddItem(StringTable.Lookup(189563),null,OnManageGroupsSelected);
			menu.HighlightLastItem();
			menu.Show();
		}

		void
		OnManageGroupsSelected(
		Coordinate coordinate,Point position,object item
		)
		{
			// Closes the group menu before opening the custom-locations dialog for the selected
			// group; this editor stays open.
			PopupMenu.CloseActiveInstance();
			AppServices.AppSettings.ShowCustomLocationsDialog(AppState.MainForm, null, Group.Name);
		}
		#endregion

		#endregion

		void OnMapRendered()
		{
			// Runs `ShowConflicts` on the UI thread, as the render callback may arrive elsewhere.
			AppServices.InvokeOnUiThread(StringTable.Lookup(194777),ShowConflicts);
		}

		void ShowConflicts()
		{
			// Opens the custom-locations dialog focused on the location being edited (null for a
			// new one) and the last edited group.
			AppServices.AppSettings.ShowCustomLocationsDialog(null, existingLocation, CustomLocation.Group.LastEditedGroupName);
		}

		void
		EditName()
		{
			try
			{
				// Show a text dialog for the name.
				string entered= ValidatedInputDialog.ShowInputDialogWithLimit(this,StringTable.Lookup(189521),null,Name,1,false,25);
				// A null or empty result leaves the name unchanged, so a location can never get an
				// empty name this way.
				if(string.IsNullOrEmpty(entered))return;
				Name=entered;
				NotifyChanged(StringTable.Lookup(189610));
			}
			catch(Exception d){ Log.ErrorLimited(StringTable.Lookup(3709),d); }
		}

		void
		EditDescription()
		{
			try
			{
				bool canceled;

				string entered= ValidatedInputDialog.ShowInputDialogCore(this,StringTable.Lookup(189622),null,Description,1,false,200,InputMode.NoneMode,out canceled);

				// Only an explicit cancel is ignored here, so unlike the name, an empty
				// description is accepted.
				if(canceled)return;

				Description= entered;

				NotifyChanged(StringTable.Lookup(189583));
			}
			catch(Exception d) { Log.ErrorLimited(StringTable.Lookup(189595),d); }
		}

		/// <summary>
		/// A view-mode setting stored as a byte, with values 0 to 4.
		/// </summary>
		public enum ViewMode : byte
		{
			Default = 0,
			Compact = 1,
			Expanded = 2,
			Minimal = 3,
			Full = 4,
		}
	}
