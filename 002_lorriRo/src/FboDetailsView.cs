/*
 * Builds a details window for one FBO record at an airport: labelled info rows, a star rating, the
 * reported fuel prices, a two-column grid of service icons, the database age and an OK button. All
 * layout happens in the constructor's call to BuildLayout. A running y offset is passed by ref
 * through AddLine, AddFuelPrice and AddCheckRow, and each helper records its label in m_TextBlocks
 * so a group can be width-matched and then cleared. The static Current points at this view while
 * it is entered, and leaving the view applies a pending airport display view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal class FboDetailsView : FormBase, IDisposable, lorriRo.IForm, lorriRo.Forms.IVerticalProfileView
{
	/// <summary>
	/// Set in OnEnter and reset to null in Dispose, but only while it still refers to the instance
	/// being disposed.
	/// </summary>
	public static FboDetailsView Current { get; private set; }
	private lorriRo.FBO.Info m_FboInfo;

	private lorriRo.Airport.Header m_AirportHeader;
	
	public static AlphaBitmap YesIcon;
	public static AlphaBitmap NoIcon;
	
	/// <summary>
	/// Holds the labels added since the last MatchWidths call, so the info rows and the service
	/// grid each align on their own width.
	/// </summary>
	private List<ControlBase> m_TextBlocks = new List<ControlBase>();
	
	/// <summary>
	/// Computed as 26 times FontScaling.baseScale and rounded; a scale of 1.5 gives 39.
	/// </summary>
	private int m_RowHeight;

	private static BitmapFont m_FontStandard;
	private static BitmapFont m_FontHeader;
	
	private int m_VerticalSpacing = 3;

	private static ThemeBrush m_ColorGrayDark;
	public FboDetailsView(IForm a,lorriRo.FBO.Info b,lorriRo.Airport.Header c) : base(a,false) { 
		m_FboInfo = b;
		m_AirportHeader = c;
		BuildLayout();
	}
	private void BuildLayout()
	{
		int height, padX, panelHeight;
		Rectangle r;
		BeginLayout();
		string title = "" + m_FboInfo.FBOCompanyName + " (" + m_FboInfo.AirportID + ")";
		this.Text = title;
		// Done before height is taken from TitleBar.Bottom, so the content panel starts below the
		// taller bar, 30 pixels higher in total.
		TitleBar.Height += 15;
		TitleBar.Height += 15;
		m_RowHeight = (int)Math.Round(26f * FontScaling.baseScale);
		padX = 2;
		height = TitleBar.Bottom + 2;
		// The panel stops 20 pixels plus one button height above the form's bottom, which leaves
		// the row where the OK button is placed.
		panelHeight = Height - height - 20 - PushButton.DefaultSize;
		ContentPanel = new ContentPanel2(this, padX, height, Width - 2 * padX, panelHeight);
		if (AppState.IsNightMode)
		{
			ContentPanel.BackgroundColor = (lorriRo.iColor)lorriRo.iColors.Gray_Darker2;
		}
		height = 2;
		
		AddLine("FBO Manager", this.m_FboInfo.FBOManager, ref height);
		// The extra 10 makes this row taller than the others; its empty value field only serves as
		// a frame, and the phone button is drawn over it, inset 5 pixels on each side and 3 pixels
		// top and bottom.
		TextField phoneLine = AddLine("Phone Number", "", ref height, 10);
		Point location = phoneLine.Location;
		r = new Rectangle(location.X, location.Y, phoneLine.Width, phoneLine.Height);
		r.X += 5;
		r.Y += 3;
		r.Height -= 6;
		r.Width -= 10;
		PushButton phoneButton = ContentPanel.Add(new PushButton("+1 " + this.m_FboInfo.FBOPhoneNumber, r));
		phoneButton.Clicked += OnPhoneButtonClicked;
		phoneButton.OwnerForm = this;
		phoneButton.Highlighted = true;
		if (!string.IsNullOrEmpty(this.m_FboInfo.Unicom))
		{
			AddLine("VHF Unicom", this.m_FboInfo.Unicom, ref height);
		}
		if (!string.IsNullOrEmpty(this.m_FboInfo.Arinc))
		{
			AddLine("ARINC", this.m_FboInfo.Arinc, ref height);
		}
		
		// When a rating exists the text stays empty because stars are drawn over the field;
		// otherwise a looked-up string is shown.
		string rating = this.m_FboInfo.FBORating50 > 0 ? "" : StringTable.Lookup(235856);
		TextField txtRating = AddLine("Rating", rating, ref height);
		if (this.m_FboInfo.FBORating50 > 0)
		{
			// Star icons are loaded on first use and reused after that.
			if (FBO.StarIconFilled == null)
			{
				FBO.LoadIcons();
			}
			var imWid = FBO.StarIconFilled.Width;
			var imHt = FBO.StarIconFilled.Height;
			var ratingY = txtRating.Y + (txtRating.Height - imHt)/2;
			var padr = txtRating.X + 7;
			int rrc = this.m_FboInfo.Rating10;
			// Five stars are tested at thresholds 1, 3, 5, 7 and 9 against Rating10: an equal
			// value gives a half star, a lower value a blank star, and anything else a filled
			// star. With Rating10 = 7 the result is filled, filled, filled, half, blank.
			for (int i=1;i<=9;i+=2)
			{
				var pic = new ImageLayer2(new Rectangle(padr,ratingY,imWid,imHt), null);
				pic.AlphaImage = FBO.StarIconFilled;
				if (i == rrc) {
					pic.AlphaImage = FBO.StarIconHalf;
				} else if (rrc < i) {
					pic.AlphaImage = FBO.StarIconBlank;
				}
				ContentPanel.Add(pic);
				
				padr += FBO.StarIconFilled.Width + 1;
			}
		}
		lorriRo.FBO.FuelPrice fp = this.m_FboInfo.Prices;
		// AddFuelPrice drops zero prices, so only the grades that have a price get a row.
		AddFuelPrice(StringTable.Lookup(235994), fp.Self100LL, ref height);
		AddFuelPrice(StringTable.Lookup(236021), fp.Full100LL, ref height);
		AddFuelPrice(StringTable.Lookup(235910), fp.SelfJETA, ref height);
		AddFuelPrice(StringTable.Lookup(235558), fp.FullJETA, ref height);
		AddFuelPrice(StringTable.Lookup(235952), fp.SelfJETAPRIST, ref height);
		AddFuelPrice(StringTable.Lookup(235981), fp.FullJETAPRIST, ref height);
		AddFuelPrice(StringTable.Lookup(235941), fp.Self8087, ref height);
		AddFuelPrice(StringTable.Lookup(235934), fp.Full8087, ref height);
		AddFuelPrice(StringTable.Lookup(235969), fp.SelfMOGAS, ref height);
		AddFuelPrice(StringTable.Lookup(236009), fp.FullMOGAS, ref height);
		string updated = fp.LastReportDate.ToString("d MMM yyyy h:mmtt") + " (" + fp.DaysOld + StringTable.Lookup(235866);
		AddLine(StringTable.Lookup(235921), updated, ref height);
		LabelLayer servicesHeader = ContentPanel.Add(new LabelLayer(StringTable.Lookup(235965), new Rectangle(5, height, 200, m_RowHeight), 0, m_FontStandard, null, null));
		m_TextBlocks.Add(servicesHeader);
		height += m_RowHeight + m_VerticalSpacing;
		// Aligns the info-row labels with the services header before the list is reused for the
		// grid.
		ControlBase.MatchWidths(m_TextBlocks.ToArray());
		m_TextBlocks.Clear();
		
		// Both icons are created together, so checking YesIcon alone is enough to know NoIcon is
		// loaded too.
		if (FboDetailsView.YesIcon == null)
		{
			string path = lorriRo.Constants.ImagesDir + "FBO/";
			FboDetailsView.YesIcon = new AlphaBitmap(path+"iconCheckMark.png",path+"iconCheckMark@2x.png");
			FboDetailsView.NoIcon = new AlphaBitmap(path+"iconNotAvailable.png",path+"iconNotAvailable@2x.png");
		}
		// The outline is sized for eight icon rows plus spacing and 10 pixels, which fits the left
		// column's eight rows; the right column has seven.
		OutlinedLayer pn = ContentPanel.Add(new OutlinedLayer(new Rectangle(10,height,ContentPanel.Width-15,10 + ((FboDetailsView.YesIcon.Height + this.m_VerticalSpacing)*8)), null));
		pn.OutlinePen = AppState.IsNightMode ? MapStyleCatalog.LighterGrayPen2 : MapStyleCatalog.BlackPen2;
		height += this.m_VerticalSpacing;
	
		int colWid = 145;
		padX = 15;
		// Saves the grid's top so the second column restarts at the same y.
		int yc = height;
		AddCheckRow("Catering",this.m_FboInfo.Catering,padX,colWid,ref height);
		AddCheckRow("Weather Brief",this.m_FboInfo.Weather,padX,colWid,ref height);
		AddCheckRow("Public Phone",this.m_FboInfo.PublicPhone,padX,colWid,ref height);
		AddCheckRow("Internet",this.m_FboInfo.InternetAccess,padX,colWid,ref height);
		AddCheckRow("Broadband",this.m_FboInfo.Broadband,padX,colWid,ref height);
		AddCheckRow("Hangar Space",this.m_FboInfo.Hangars,padX,colWid,ref height);
		AddCheckRow("Tie Down",this.m_FboInfo.Tiedown,padX,colWid,ref height);
		var ptValue = AddCheckRow("Passenger Terminal",this.m_FboInfo.PassengerTerminal,padX,colWid,ref height);
		// The right column starts 15 pixels past the last left label's right edge, with that sum
		// added to the existing 15.
		padX += ptValue.Right + 15;
		height = yc;
		AddCheckRow("Ramp Parking",this.m_FboInfo.Parking,padX,colWid,ref height);
		AddCheckRow("Pilot Lounge",this.m_FboInfo.PilotLounge,padX,colWid,ref height);
		AddCheckRow("Restrooms",this.m_FboInfo.Restrooms,padX,colWid,ref height);
		AddCheckRow("Courtesy Car",this.m_FboInfo.CourtesyCar,padX,colWid,ref height);
		AddCheckRow("Repair Shop",this.m_FboInfo.Repairs,padX,colWid,ref height);
		AddCheckRow("Rental Car",this.m_FboInfo.RentalCars,padX,colWid,ref height);
		AddCheckRow("Crew Car",this.m_FboInfo.CrewCars,padX,colWid,ref height);
		
		ControlBase.MatchWidths(m_TextBlocks.ToArray());
		m_TextBlocks.Clear();
		// Layout continues below the outline, whatever y either column ended at.
		height = pn.Bottom + 5;
		LabelLayer rd = ContentPanel.Add(new LabelLayer("Full View Details", new Rectangle(10,height,this.ContentPanel.Width-20,25), 0, FontScaling.Font10Italic, null, lorriRo.iColors.UI.TextLink));
		
		rd.Selectable = true;
		height = rd.Bottom + 2;
		if (FBO.DatabaseTimeStampUtc.HasValue)
		{
			// Ages under 60 minutes are shown in minutes, under 48 hours in hours, and otherwise
			// in days. For example, 3000 minutes gives 50 hours, which rounds to 2 days.
			var ageMinutes = (int)Math.Round(FBO.DatabaseAge.TotalMinutes);
			var ageText = ageMinutes + " mins ago";
			if (ageMinutes >= 60) 
			{
				var tsHrs = (int)Math.Round(ageMinutes/60f);

				if (tsHrs < 48) 
				{
					ageText = tsHrs + " hours ago";
				}else{
					ageText = (int)Math.Round(tsHrs/24f) + " days ago";
				}
			}
			var updatedLabel = this.ContentPanel.Add(new LabelLayer("Database updated " + FBO.DatabaseTimeStampUtc.Value.ToString("d MMM yyyy h:mmtt") + " (" + ageText + ")", new Rectangle(10,height,this.ContentPanel.Width-20,23), 0, FontScaling.Font10Italic, null, lorriRo.iColors.UI.TextLink));
			updatedLabel.Selectable = true;
		}
		int right = Width-20;
		// Places the buttons 10 pixels below the content panel, in the space kept free when the
		// panel height was set.
		height = ContentPanel.Bottom + 10;

		padX = 10;
		var act = AddButton("OK", padX, height, right, OnOkClicked);
		act.Highlighted = true;
		EndLayout();
	}

	/// <summary>
	/// Draws an availability icon at padX, then the item label 5 pixels to its right, both one icon
	/// tall. It returns the label so the caller can place the next column from its right edge.
	/// </summary>
	private LabelLayer AddCheckRow(string item,bool available,int padX,int labelWidth,ref int y)
	{
		LabelLayer tl = null;
		ContentPanel.Add(new ImageLayer2(new Rectangle(padX,y,YesIcon.Width,YesIcon.Height), null)).AlphaImage = available ? YesIcon : NoIcon;
		var tlww = ContentPanel.Add(new LabelLayer(item, new Rectangle(padX+YesIcon.Width+5,y,labelWidth,YesIcon.Height), 0, m_FontStandard, null, null));
		tl = tlww;
		m_TextBlocks.Add(tl);
		y += YesIcon.Height + this.m_VerticalSpacing;
		return tl;
	}
	/// <summary>Shows the number to call over the form the phone button belongs to.</summary>
	private static void OnPhoneButtonClicked(ControlBase control, Point point)
	{
		// If the control is not a PushButton, owner stays null and the message box caption is
		// empty. The message is the button text, including the "+1" prefix.
		PushButton button = control as PushButton;
		FormBase owner = button != null ? button.OwnerForm : null;
		iMessageBox.ShowModal(owner, control.Text, owner != null ? owner.Text : "", iMessageBox.Buttons.OK);
	}

	private void AddFuelPrice(string item,ushort fp,ref int y)
	{
		// A zero price means none was reported, so no row is added and y is left unchanged.
		if (fp == 0) return;
		AddLine(item,StringTable.Lookup(99791) + lorriRo.FBO.FuelPrice.FormatPrice(fp),ref y);
	}
	private TextField AddYesNo(string title,bool yes,ref int y)
	{
		return AddLine(title,yes?"YES":"NO",ref y);
	}
	private void OnOkClicked(ControlBase sender,Point location)
	{
		Close();
	}
	private TextField AddLine(string item,string value,ref int y)
	{
		return AddLine(item,value,ref y,0);
	}
	/// <summary>
	/// The label sits at x 5 and is 140 pixels wide (170 on high-density screens), minus 10 unless
	/// the layout is compact. The value field fills the rest, up to 5 pixels from the panel edge. A
	/// 400-wide panel that is neither high density nor compact gets a 130-wide label and a value
	/// field at x 140 that is 255 wide. Row height is m_RowHeight plus line2Offset.
	/// </summary>
	private TextField AddLine(string item,string value,ref int y,int line2Offset)
	{
		var right = 5;
		int item1X = right;
		int panelWidth = ContentPanel.Width;
		var item2Shrink = lorriRo.Constants.IsCompactLayout ? 0 : 10;
		int item1Wide = m_RowHeight + line2Offset;
		int item1Width = (FontScaling.isHighDensity ? 170 : 140) - item2Shrink;
		int item2X = item1X + item1Width + right;
		int item2Width = panelWidth - item2X - right;
	
		var curItem = ContentPanel.Add(new LabelLayer(item, new Rectangle(item1X,y,item1Width,item1Wide), 0, m_FontStandard, null, null));
		
		var valueField = ContentPanel.Add(new TextField(value, new Rectangle(item2X,y,item2Width,item1Wide), 3, m_FontHeader));
		valueField.HighlightTextBrush = ColorPalette.White;
		valueField.TextBrush = ColorPalette.White;
		valueField.AutoShrinkText = false;
		valueField.RequiresRedraw = false;
		
		// In night mode the white text set above is replaced by dark gray on a light gray
		// background.
		bool lightTheme = !AppState.IsNightMode;
		if (!lightTheme) {
			valueField.BackgroundColor = (lorriRo.iColor)lorriRo.iColors.Gray_Light;
			valueField.TextBrush = m_ColorGrayDark;
		}
		valueField.NormalPen = lightTheme ? MapStyleCatalog.BlackPen1 : MapStyleCatalog.LighterGrayPen;
		valueField.ShowBorder = true;
		m_TextBlocks.Add(curItem);
		y += item1Wide + this.m_VerticalSpacing;
	
		return valueField;
	}
	protected override void OnEnter()
	{
		// Current is set before the base handler runs.
		Current = this;
		base.OnEnter();
	}
	protected override void OnExit()
	{
		base.OnExit();
		// Runs after the base exit handling has finished.
		AirportDisplay.ApplyPendingView();
	}
	protected override void Dispose(bool disposing)
	{
		// Leaves Current alone if a different instance has since become current.
		if (Current == this)
		{
			FboDetailsView.Current = null;
	    }
		base.Dispose(disposing);
	}
	/// <summary>
	/// Fonts and the dark gray brush are set once for every instance, before any layout code reads
	/// them.
	/// </summary>
	static FboDetailsView() {
		m_FontStandard = FontScaling.Font14Regular;
		m_FontHeader = FontScaling.Font14Bold;
		m_ColorGrayDark = ThemeBrush.GetOrCreateFromColor(lorriRo.iColors.Gray_Darker2);
	}
}
