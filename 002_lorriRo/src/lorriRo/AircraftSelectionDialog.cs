/*
 * Shows a modal list of aircraft types as clickable tiles and returns the user's choice through
 * DialogResult and SelectedAircraft. BuildLayout places the column headers, the content panel and
 * the Retry, Cancel and OK buttons. It also stores the column geometry in static fields that the
 * tiles read when they are built. InitializeForm clears any earlier selection, disables OK, closes
 * several other forms and calls PopulateList, which moves the current profile's aircraft to the
 * top and adds one tile per entry. The choice is held in the static AircraftTypeTile.Selected
 * rather than in the dialog, so Retry and Cancel clear it before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using lorriRo.Data;
using static lorriRo.FlightPlan.AircraftType;

namespace lorriRo
{
	internal partial class AircraftSelectionDialog : FormBase
	{
		public static iColor ButtonColors;

		public static AircraftSelectionDialog Create(IForm owner)
		{
			return new AircraftSelectionDialog(owner);
		}

		protected PushButton RetryButton;

		protected PushButton CancelButton;

		protected PushButton OkButton;

		protected static int DetailWidth;

		protected static int DetailLeft;

		/// <summary>
		/// Must be assigned through AircraftTypes before the form initializes, because PopulateList
		/// enumerates this list and reorders it in place.
		/// </summary>
		private List<Info> aircraftTypes;

		protected AircraftSelectionDialog(IForm owner) : base(owner, true)
		{
			BuildLayout();
		}

		static AircraftSelectionDialog()
		{
			ButtonColors = new iColor(iColors.Black, iColors.Gray_Light);

		}

		protected void BuildLayout()
		{
			System.Drawing.Rectangle rectangle;

			this.ClearContent();

			DetailLeft = 120;

			int left = 10;

			// When the screen has extra width and the layout is not compact, the left edge moves
			// right by half the extra width.
			if (Constants.ExtraWidth > 0)
			{
				if (!Constants.IsCompactLayout)
				{
					left += Constants.ExtraWidth / 2;
				}
			}

			// Base button width: Retry widens it by 20, and Cancel and OK then narrow it by 30, so
			// a base of 220 gives 240 for Retry and 210 for the other two.
			int width = Constants.IsCompactLayout ? 0x92 : 0xdc;

			rectangle = new Rectangle(left, 10, width, PushButton.DefaultSize);

			BitmapFont arialNarrowBold = FontScaling.Font13Bold;

			rectangle.Y -= 3;

			LabelLayer codeHeader = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(35568), new Rectangle(left, rectangle.Y, DetailLeft - left - 5, 25), 0, arialNarrowBold, null, ButtonColors));

			rectangle.Y += 28;

			int contentWidth = Constants.Width - 2 * rectangle.X;

			int height = Height - (Constants.IsCompactLayout ? 0x68 : 0x7c);

			ContentPanel = new ContentPanel2(this, rectangle.X, rectangle.Y, contentWidth, height);

			// DetailWidth and DetailLeft are static and read by every tile constructor, so they
			// must be set here before PopulateList creates any tiles.
			DetailWidth = ContentPanel.Width - DetailLeft - 7;

			LabelLayer descriptionHeader = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(167475), new Rectangle(left + DetailLeft, rectangle.Y - 28, DetailWidth, 25), 0, arialNarrowBold, null, ButtonColors));

			ControlBase.EqualizeFontSizes(new ControlBase[]
			{
				codeHeader,
				descriptionHeader
			});

			this.AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(rectangle.X - 1, rectangle.Y - 2, ContentPanel.Width + 42 - 1, ContentPanel.Height + 4), null)).OutlinePen = MapStyleCatalog.BlackPen1;

			// The button row starts 10 pixels below the bottom of the content panel.
			rectangle.Y += ContentPanel.Height + 10;

			rectangle.Width += 20;

			RetryButton = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(167432), rectangle));

			RetryButton.Click += new Action<ControlBase, Point>(this.OnRetryClicked);

			rectangle.X += rectangle.Width + 10;

			rectangle.Width -= 30;

			CancelButton = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(56644), rectangle));

			CancelButton.Click += new Action<ControlBase, Point>(this.OnCancelClicked);

			rectangle.X += rectangle.Width + 10;

			OkButton = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(167446), rectangle));

			OkButton.Highlighted = true;

			OkButton.Click += new Action<ControlBase, Point>(this.OnOkClicked);

			rectangle.X += rectangle.Width + 10;

			ControlBase.EqualizeFontSizes(new ControlBase[]
			{
				RetryButton,
				CancelButton,
				OkButton
			});

			this.FinishLayout();
		}

		private void OnRetryClicked(ControlBase sender, Point location)
		{
			this.DialogResult = iDialogResult.Retry;

			// The selection is held statically by the tile class, so it is cleared here to keep it
			// from carrying over into the next time the dialog opens.
			AircraftTypeTile.Selected = null;

			this.Close();
		}

		private void OnCancelClicked(ControlBase sender, Point location)
		{
			this.DialogResult = iDialogResult.Cancel;

			AircraftTypeTile.Selected = null;

			this.Close();
		}

		private void OnOkClicked(ControlBase sender, Point location)
		{
			this.Confirm();
		}

		/// <summary>
		/// Does nothing while no tile is selected, so the dialog stays open; otherwise it closes
		/// with OK and the caller reads SelectedAircraft.
		/// </summary>
		private void Confirm()
		{
			Info selectedAircraft = this.SelectedAircraft;

			if (selectedAircraft == null)
			{
				return;
			}

			this.DialogResult = iDialogResult.OK;

			this.Close();
		}

		protected override bool InitializeForm()
		{
			AppState.MainForm.CenterAndMaximizeChildForm(this);

			this.IsModal = true;

			this.AutoClose = false;

			// Starts with no selection and OK disabled; OK is enabled only when OnChildSelected
			// sees a tile chosen.
			AircraftTypeTile.Selected = null;

			this.OkButton.Enabled = false;

			base.InitializeForm();

			FormBase[] array = new FormBase[]
			{
				RouteForm.Instance,
				PlateGroup.Current,
				AirspaceCheckForm.Current
			};

			FormBase.CloseForms(array);

			this.PopulateList();

			this.ContentPanel.RequestRedraw(StringTable.Lookup(167453));

			return true;
		}

		protected override void OnBeforeRefresh(ControlBase control, int x, int y)
		{
			this.ContentPanel.MarkIdleIfStopped();

			base.OnBeforeRefresh(control, x, y);
		}

		protected override void OnChildSelected(ControlBase control, int x, int y)
		{
			base.OnChildSelected(control, x, y);

			AircraftTypeTile tile = control as AircraftTypeTile;

			if (tile != null)
			{
				// The tile calls this before marking itself selected, so a match here means the
				// already-selected tile was tapped a second time, which confirms the dialog; a
				// first tap only enables OK.
				if (tile == AircraftTypeTile.Selected)
				{
					this.Confirm();
				}
				else
				{
					this.OkButton.Enabled = true;

					ContentCanvas.RequestRender(StringTable.Lookup(167459));
				}
			}
		}

		private void PopulateList()
		{
			try
			{
				this.BeginUpdate();

				this.ContentPanel.ClearControls();

				int rowIndex = 0;

				int top = 2;

				AircraftTypeTile tile = null;

				Info aircraftDescription = lorriRo.Data.AircraftProfile.Current.AircraftDescription;

				Info info = null;

				// Only the first entry equal to the current profile's description is found and
				// moved to the front; if none matches, the order stays unchanged.
				foreach (Info current in this.AircraftTypes)
				{
					if (current.IsEqualTo(aircraftDescription))
					{
						info = current;

						break;
					}
				}

				if (info != null)
				{
					this.AircraftTypes.Remove(info);

					this.AircraftTypes.Insert(0, info);
				}

				foreach (Info aircraftType in this.AircraftTypes)
				{
					tile = AircraftTypeTile.Create(aircraftType, rowIndex);

					tile.Parent = this;

					tile.Top = top;

					// Marking the matching tile selected also sets the shared
					// AircraftTypeTile.Selected, so the current aircraft starts out as the
					// selection.
					if (aircraftType.IsEqualTo(aircraftDescription))
					{
						tile.IsSelected = true;
					}

					rowIndex++;

					// Tiles stack downward from 2, and each one starts where the previous tile
					// ends.
					top += tile.Height;

					this.ContentPanel.AddControl(tile);
				}
			}
			finally
			{
				// EndUpdate runs even if building a tile throws, so updating is never left
				// suspended.
				this.EndUpdate();
			}

			AppState.Map.SetMapChanged(StringTable.Lookup(167496));

			this.ContentPanel.Invalidate();
		}

		public List<Info> AircraftTypes
		{
			get
			{
				return this.aircraftTypes;
			}
			set
			{
				this.aircraftTypes = value;
			}
		}

		public Info SelectedAircraft
		{
			get
			{
				// Null when no tile is selected, which Confirm treats as nothing to confirm.
				AircraftTypeTile selected = AircraftTypeTile.Selected;

				if (selected != null)
				{
					return selected.Aircraft;
				}

				return null;
			}
		}
	}
}
