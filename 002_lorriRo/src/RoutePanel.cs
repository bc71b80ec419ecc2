/*
 * Shows a modal editor for the active flight plan: a header row with a name field, a
 * route-reversal icon button and a restore/clear button, then a scrolling waypoint panel, then a
 * row of action buttons. The constructor fixes layout flags and calls BuildControls, which places
 * each control from the edges of the ones placed before it. OnShown closes competing forms, makes
 * sure an active plan exists and publishes Instance. OnRefresh scrolls the panel to the current
 * target waypoint. OnSaving stores the scroll offset in a static field so the next instance can
 * restore it. The static fields are shared by every instance of the panel.
 */
using System;
using System.Linq;
using System.Drawing;
using lorriRo;
using static lorriRo.ArincDB;
using static lorriRo.NavDB;

using static lorriRo.Winds;
using lorriRo.Application;
using lorriRo.Data;

partial class RoutePanel : FormBase
{
	/// <summary>
	/// Last waypoint that SyncSelectedWaypoint scrolled to. GetCurrentTarget compares against it by
	/// reference so that an unchanged target is not scrolled to a second time.
	/// </summary>
	private static Waypoint				activeWaypoint;
	public static ControlBase			ActiveLabel;
	private static int					LabelSpacing;
	private static int					detailWidth;
	private static int					secondaryWidth;
	public static RoutePanel			Instance;
	public static iColor				PanelColor;
	public static ThemedPen				Background;
	public static iColor				HeaderColor;
	private FormResult					navigationMode;
	protected PushButton				OpenButton;
	protected PushButton				PrintButton;
	protected PushButton				FilingButton;
	protected PushButton				CloseButton;
	protected PushButton				MenuButton;
	protected PushButton				AlternatesButton;
	protected TextField					NameBox;
	protected OutlinedLayer				HeaderPanel;
	private bool						isDirty;
	private bool						isInitialized;
	/// <summary>
	/// Scroll offset captured in OnSaving. Because it is static it outlives the instance, and
	/// SyncSelectedWaypoint restores it when there is no new target.
	/// </summary>
	private static int					savedIndex;
	private bool						isCompactPortrait;
	private static AlphaBitmap			IconBitmap;
	/// <summary>
	/// AlternatePlans value captured just before recent plans are cleared. A later restore writes
	/// it back.
	/// </summary>
	private string						pendingAlternates;
	/// <summary>
	/// Click counter and the start time of its window, used together by TrackDoubleClick.
	/// </summary>
	private int							clickCount;
	private Time						lastClickTime;
	private OutlinedLayer				headerButton;
	private System.Drawing.Point		lastPoint;
	internal ChartImageFactory			planState;
	internal Waypoint					selectedWaypoint;
	private int							headerOffset;
	public static int					InstanceCount;
	private FlightPlan					flightPlan;
	private int							minimumWidth;
	private bool						isNarrow;
	private PushButton					routeButton;
	private PushButton					addButton;
	private static ThemeBrush			ButtonStyle;
	private static ThemeBrush			HoverStyle;
	private static ThemedPen			DefaultPen;
	private PushButton					CurrentLabel;
	private int							pendingOffset;
	private PushButton					pinnedButton;
	private PushButton					downButton;
	private static BitmapFont			TextFont;
	private static BitmapFont			SmallTextFont;
	private static bool					IsCompactLayout;
	private int							pendingWidth;
	private static ThemeBrush			FrameStyle;
	private static ThemeBrush			AccentStyle;

	protected RoutePanel(
			IForm						parentForm
		):
		base(
			parentForm,
			true
		)
	{
		// In compact portrait layout the content area is shortened by a fixed 95 px instead of by
		// one button row.
		isCompactPortrait = Constants.IsCompactLayout && Constants.IsPortraitMode;

		minimumWidth = 250;

		// Below 760 px the route text is hidden, and the detail and secondary widths both become
		// the full label width.
		isNarrow = Constants.Width < 760;

		BuildControls();
	}

	public FormResult ShowAndGetResult()
	{
		// Other forms are closed before the dialog blocks. The returned navigationMode is whatever
		// was set while it was open, and BuildControls resets it to the default.
		FormBase.CloseAllForms( true, new FormBase[ 0 ] );

		ShowDialog();

		return navigationMode;
	}

	public static RoutePanel Create(
			IForm				parentForm
		)
	{
		return
			new RoutePanel(
				parentForm
			);
	}

	public WaypointList RouteWaypoints
	{
		get
		{
			return AppState.ActiveFlightPlan.Route;
		}
	}

	protected RoutePanel():
		this(
			( IForm ) null
		)
	{
	}

	#region Constructor Methods

	protected void BuildControls()
	{
		// Reset because the field is static: a label left over from an earlier instance would
		// otherwise feed GetCurrentTarget.
		ActiveLabel = null;

		// Loaded once and shared by all instances. Its size also sets the height of the header
		// row.
		if ( IconBitmap == null )
		{
			IconBitmap =
					new AlphaBitmap(
						Constants.ImagesDir + StringTable.Lookup( 135525 ),
						Constants.ImagesDir + StringTable.Lookup( 135494 )
					);
		}

		ClearContent();

		int		iLeft = 5;
		int		iWidth = Constants.Width - 2 * iLeft;
		int		iTop = 10;
		int		iHeight;
		int		iPlanSelectorLeft;

		var	kometName = 
			AddControl<LabelLayer>(
				new LabelLayer(
					StringTable.Lookup( 135596 ),
					new Rectangle(
						iLeft - 2, iTop - 8, 55, IconBitmap.Height
					),
					0, FontScaling.Font13Bold,
					null, null
				)
			);

		kometName.AutoSize = true;

		// The name field starts right after the auto-sized title text.
		iPlanSelectorLeft = iLeft + kometName.TextWidth;

		bool	bLandscapePlanSelector = 
			Constants.IsLandscapeMode || ! Constants.IsCompactLayout;

		// Reserves room to the right for the two header buttons and their gaps. Example: Width
		// 800, selector left 60, landscape gives 800 - 60 - 181 = 559 px.
		int		iSelectorWidth =
			Width - iPlanSelectorLeft
				- ( bLandscapePlanSelector
						? 181
						: 146 );

		BitmapFont	mgfPlanSelectorFont = FontScaling.Font14Regular;

		NameBox =
			AddControl<TextField>(
				new TextField(
					StringTable.Lookup( 135602 ),
					new Rectangle(
						iPlanSelectorLeft, iTop - 8, iSelectorWidth,
						IconBitmap.Height
					),
					5, mgfPlanSelectorFont
				)
			);

		NameBox.RequiresRedraw = true;

		NameBox.Clicked +=
			new System.Action<ControlBase, System.Drawing.Point>(
				ShowNameMenu
			);

		int		iNewPlanIconAdditionalWidth =
			bLandscapePlanSelector ? 20 : 0;

		MenuButton =
			AddControl<PushButton>(
				new PushButton(
					StringTable.Lookup( 135612 ),
					new Rectangle(
						NameBox.Right + 4, iTop - 8,
						IconBitmap.Width + 15 + iNewPlanIconAdditionalWidth, IconBitmap.Height
					)
				)
			);

		MenuButton.Image = IconBitmap;

		MenuButton.Clicked +=
			new System.Action<ControlBase, System.Drawing.Point>(
				HandleMenuClick
			);

		// The same variable is reused: 20 px of extra width for the menu button, 15 px for the
		// alternates button.
		iNewPlanIconAdditionalWidth = bLandscapePlanSelector ? 15 : 0;

		AlternatesButton =
			AddControl<PushButton>(
				new PushButton(
					StringTable.Lookup( 9195 ),
					new Rectangle(
						MenuButton.Right + 4, iTop - 8,
						71 + iNewPlanIconAdditionalWidth, IconBitmap.Height
					)
				)
			);

		AlternatesButton.TextScale = 2.0f;

		AlternatesButton.Clicked +=
			new System.Action<ControlBase, System.Drawing.Point>(
				SaveAlternates
			);

		// Called only after both header buttons exist, because it sets their text and enabled
		// state.
		UpdatePlanInfo();

		iTop = NameBox.Bottom + 6;

		// Example: Height 600, iTop 40, compact portrait gives 600 - 40 - 5 - 95 = 460 px for the
		// content panel.
		iHeight =
			Height - iTop - 5
				- ( isCompactPortrait
					? 95
					: PushButton.DefaultSize + 10 );

		bool	bShowRouteText = ! isNarrow;

		ContentPanel =
			new ContentPanel2(
				this,
				iLeft, iTop,
				iWidth, iHeight,
				bShowRouteText
			);

		LabelSpacing = iWidth - ContentPanel.ScrollbarWidth;

		if ( isNarrow )
		{
			detailWidth = iWidth - ContentPanel.ScrollbarWidth;
			secondaryWidth = detailWidth;
		}
		else
		{
			detailWidth = 380;
			secondaryWidth = iWidth - ContentPanel.ScrollbarWidth - detailWidth;
		}

		ContentPanel.ElementClicked +=
			new System.Action<ControlBase, int, int>(
				TrackDoubleClick
			);

		// A frame 3 px left of and 2 px above the content panel, wide enough to include the
		// scrollbar.
		AddControl<OutlinedLayer>(
			new OutlinedLayer(
				new Rectangle(
					iLeft - 3, iTop - 2, ContentPanel.Width + ContentPanel.ScrollbarWidth + 5, ContentPanel.Height + 4
				),
				null
			)
		).OutlinePen = MapStyleCatalog.BlackPen2;

		// Passed by ref so that each CreateButton call takes the next position. The position
		// therefore follows call order.
		int		iRightZStack = 0;

		OpenButton =
			CreateButton(
				StringTable.Lookup( 135556 ),
				new System.Action<ControlBase, System.Drawing.Point>(
					HandleLoadClick
				),
				ref iRightZStack
			);

		// Whether filing is supported also decides whether CreateButton uses 4 or 3 columns.
		if ( lorriRo.FlightPlan.IsOnlineFilingSupported )
		{
			FilingButton =
				CreateButton(
					StringTable.Lookup( 135569 ),
					new System.Action<ControlBase, System.Drawing.Point>(
						FileFssFromMenu
					),
					ref iRightZStack
				);
		}

		PrintButton =
			CreateButton(
				StringTable.Lookup( 135583 ),
				new System.Action<ControlBase, System.Drawing.Point>(
					ShowPlanContextMenu
				),
				ref iRightZStack
			);

		CloseButton =
			CreateButton(
				StringTable.Lookup( 59037 ),
				new System.Action<ControlBase, System.Drawing.Point>(
					HandleCloseClick
				),
				ref iRightZStack
			);

		CloseButton.Highlighted = true;

		ControlBase.AlignButtons( new ControlBase[] { OpenButton, PrintButton, FilingButton, CloseButton } );

		navigationMode = default( FormResult );

		CompleteLayout();
	}

	private void UpdatePlanInfo()
	{
		FlightPlan	fpPlan = AppState.ActiveFlightPlan;

		// Restore data switches the button into restore mode. Otherwise it acts as a clear button,
		// enabled only when the route is non-empty.
		bool	bHasRestoreData = fpPlan != null && fpPlan.RestorePlanData != null;

		AlternatesButton.Text =
			bHasRestoreData
				? StringTable.Lookup( 135659 )
				: StringTable.Lookup( 9195 );
		AlternatesButton.Highlighted = bHasRestoreData;
		AlternatesButton.Enabled = bHasRestoreData || ( fpPlan != null && fpPlan.Route.Count > 0 );

		// Reversing needs at least two route points.
		MenuButton.Enabled = fpPlan != null && fpPlan.Route.Count > 1;
	}

	private PushButton CreateButton(
			string			strText,
			System.Action<ControlBase, System.Drawing.Point>
							onClickDelegate,
			ref int			iButtonCount
		)
	{
		int		iButtonWidth = 0, iButtonLeft = 0, iButtonTop = 0;

		int		iObscuredBoxHeight = PushButton.DefaultSize;
		int		iButtonRowHeight = 5 + iObscuredBoxHeight;

		// Turns the counter into this button's 1-based index.
		iButtonCount++;

		if ( Constants.IsCompactLayout )
		{
			if ( Constants.IsPortraitMode )
			{
				if ( lorriRo.FlightPlan.IsOnlineFilingSupported )
				{
					// Two rows: first two buttons on the left, the rest on the right
					iButtonWidth = ( Width - 40 ) / 2;
					// Indexes 1 and 2 go in the left column, 3 and 4 in the right. Odd indexes sit
					// in the first row, even ones in the second. Example: Width 480 gives width
					// 220, and button 3 has left 250 and sits in the top row.
					iButtonLeft =
						iButtonCount < 3
							? 10
							: iButtonWidth + 30;
					iButtonTop =
						ContentPanel.Bottom + 10
							+ ( iButtonCount % 2 == 1
									? 0
									: iButtonRowHeight );

					return AddButton( strText, iButtonLeft, iButtonTop, iButtonWidth, onClickDelegate );
				}
			}
		}

		int		iColumnCount =
			lorriRo.FlightPlan.IsOnlineFilingSupported ? 4 : 3;

		// Example: Width 800 with four columns gives (800 - 50) / 4 = 187 px, so button 3 has left
		// 10 + 197 * 2 = 404.
		iButtonWidth = ( Width - 50 ) / iColumnCount;
		iButtonLeft = 10 + ( 10 + iButtonWidth ) * ( iButtonCount - 1 );
		iButtonTop = ContentPanel.Bottom + 10;

		return
			AddButton( strText, iButtonLeft, iButtonTop, iButtonWidth, onClickDelegate );
	}

	#endregion // Constructor Methods

	#region Render Methods
	
	protected override void OnShown()
	{
		FormBase.CloseForms(
			new FormBase[] { RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current, WindsForm.Current }
		);

		if ( lorriRo.Winds.Database.IsReadyForUse )
		{
			lorriRo.Winds.Database		wdDatabase;
			bool					bIncrement;

			wdDatabase = lorriRo.Winds.Database.Instance;
			bIncrement = false;

			// Resets the winds lookup offset to its default, passing false as the increment flag.
			wdDatabase.SetQueryMinutesAheadToDefault ( bIncrement );
		}

		AppServices.AppSettings.Save();
		AppServices.AppSettings.Refresh();
		AppState.MainForm.CenterAndMaximizeChildForm( this );

		// A new plan starts with an empty route. The departure guess uses GPS speed and current
		// location, and it is appended only when it is an airport landing point.
		if ( AppState.ActiveFlightPlan == null )
		{
			Waypoint	wptDeparture;

			AppState.ActiveFlightPlan = new FlightPlan();

			wptDeparture = 
				FlightPlan.GuessDeparturePoint ( RouteWaypoints, AppState.Gps.Speed, AppState.StateStore.CurrentLocation );

			if ( wptDeparture.IsAirportLanding )
			{
				AppState.ActiveFlightPlan.AppendRoutePoint ( wptDeparture, true );
			}

			// The plan changed, so the header buttons' enabled state and text must follow it.
			UpdatePlanInfo();
		}

		RouteWaypoints.UpdateRouteData();

		isDirty = true;
		isInitialized = false;
		Instance = this;
		ContentPanel.PanelColor = HeaderColor;
		// Layout and the scroll origin are rebuilt on every show.
		ContentCanvas.ArmClickWindow();
		UpdateLayout();

		base.OnShown();
	}

	protected override void OnRefresh()
	{
		base.OnRefresh();

		// Runs after the base refresh so that label positions are current.
		SyncSelectedWaypoint();
	}

	private void SyncSelectedWaypoint()
	{
		Waypoint	kwptFocusedWaypoint = GetCurrentTarget();

		if ( kwptFocusedWaypoint == null )
		{
			// No new target: restore the offset saved when the form last closed.
			ContentPanel.ViewportOffset = savedIndex;
			return;
		}

		ILoadedRoutePath	kspO = kwptFocusedWaypoint.PathOwner;
		// The target is the first waypoint of a loaded path, since its predecessor belongs to a
		// different owner. If that path is collapsed it is expanded and laid out again, and the
		// sync is retried on the next tick once labels have positions. activeWaypoint is still
		// unset at that point, so the retry finds the same target.
		if ( kspO != null && kwptFocusedWaypoint.PreviousRealWaypoint.PathOwner != kspO )
		{
			if ( AppState.ActiveFlightPlan.ExpandedPath != kspO )
			{
				AppState.ActiveFlightPlan.ExpandedPath = kspO;
				UpdateLayout();
				ContentPanel.RequestRedraw( StringTable.Lookup( 135423 ) );
				lorriRo.Platform.Instance.ExecuteOnNextTick ( new System.Action( SyncSelectedWaypoint ) );
				return;
			}
		}

		activeWaypoint = kwptFocusedWaypoint;

		Point	pLabelLocation = ActiveLabel.Location;
		int		iVisiblePositionY = pLabelLocation.Y;

		// Clamped so the offset stays within the scrollbar range. Example: label Y 900 with
		// Maximum 700 scrolls to 700.
		if ( iVisiblePositionY > ContentPanel.ScrollBar.Maximum )
		{
			iVisiblePositionY = ContentPanel.ScrollBar.Maximum;
		}

		ContentPanel.ViewportOffset = iVisiblePositionY;
	}

	private Waypoint GetCurrentTarget()
	{
		ControlBase	kctControl = ActiveLabel;
		if ( kctControl == null )
		{
			return null;
		}

		Waypoint	kwptPlanWaypoint = RouteWaypoints.Plan.CurrentTargetWaypoint;
		// Returns null when the plan's target is the one already scrolled to, so the view is not
		// forced back.
		if ( ReferenceEquals( activeWaypoint, kwptPlanWaypoint ) )
		{
			return null;
		}

		return kwptPlanWaypoint;
	}

	#endregion // Render Methods

	#region Closing Methods

	protected override void OnSaving()
	{
		// Captured before base saving so the next instance can restore the scroll position.
		savedIndex = ContentPanel.ViewportOffset;

		// Default-landing flags are cleared on every route waypoint before the plan is saved.
		foreach ( Waypoint kwptWaypoint in AppState.ActiveFlightPlan.Route )
		{
			kwptWaypoint.WasLandingDefaulted = false;
		}

		base.OnSaving();

		AppState.Map.StartRendering( this, StringTable.Lookup( 135374 ) );
		lorriRo.Application.AutoTaxiController.NotifyFlightPlanFormClosed();
		AppState.ActiveFlightPlan.SaveActive();
	}

	private void HandleCloseClick( ControlBase kclSelector, System.Drawing.Point pt )
	{
		CloseForm( );
	}

	private void CloseForm()
	{
		// A failure while closing is logged rather than thrown back into the click handler.
		try
		{
			AppState.Map.SetMapChanged ( StringTable.Lookup( 135974 ) );
			AppState.MapEventRouter.Resume();
			Close();
		}
		catch ( System.Exception kex )
		{
			Log.ErrorLimited ( StringTable.Lookup( 135984 ), kex );
		}
	}

	#endregion // Closing Methods

	#region Private Event Handlers

	private void TrackDoubleClick( ControlBase kclSender, int x, int y )
	{
		// Only clicks on the header button count.
		if ( ! ReferenceEquals( kclSender, headerButton ) )
		{
			return;
		}

		// The first click starts the window. A later click arriving more than 1200 ms after that
		// start resets the count to 0. When the count reaches 5, the setting is toggled.
		clickCount++;

		if ( clickCount > 1 )
		{
			if ( ( Time.ApplicationTime - lastClickTime ).Milliseconds > 1200L )
			{
				clickCount = 0;
			}
		}
		else
		{
			lastClickTime = Time.ApplicationTime;
		}

		if ( clickCount >= 5 )
		{
			AppServices.AppSettings.ToggleSetting( StringTable.Lookup( 135400 ) );
		}
	}

	private void HandleLoadClick( ControlBase kclSelector, System.Drawing.Point pt )
	{
		// The click point is stored in lastPoint before the menu is shown.
		lastPoint = pt;
		ShowFlightPlanMenu( );
	}

	#endregion // Private Event Handlers

	#region Private Methods

	private void ShowNameMenu( ControlBase kclSender, System.Drawing.Point pt )
	{
		string		sFlightPlanName = FlightPlan.AutoName ( AppState.ActiveFlightPlan );
		string		sTempFlightPlanName = sFlightPlanName;
		// Names of 25 or more characters are cut to 22 and given a suffix. Example: a 30-character
		// name keeps its first 22 characters.
		if ( sTempFlightPlanName.Length >= 25 )
		{
			sTempFlightPlanName = sTempFlightPlanName.Substring ( 0, 22 ) + StringTable.Lookup( 43433 );
		}

		PopupMenu	mnuDialogMenu = new PopupMenu(
				StringTable.Lookup( 135667 ),
				lorriRo.Coordinate.Null,
				pt,
				this
			);

		// The shortened auto-name is offered only when it differs from the current name.
		if ( sTempFlightPlanName != AppState.ActiveFlightPlan.Name )
		{
			mnuDialogMenu.AddItem ( StringTable.Lookup( 135624 ) + sTempFlightPlanName + StringTable.Lookup( 43839 ), null, new PopupMenu.MenuItemSelectedDelegate( ClearPlanName ) );
		}
		mnuDialogMenu.AddItem ( StringTable.Lookup( 135638 ), null, new PopupMenu.MenuItemSelectedDelegate( HandleNameMenuAction ) );

		mnuDialogMenu.Show();
	}

	private void HandleNameMenuAction( Coordinate coordZero, System.Drawing.Point pt, object obj )
	{
		FlightPlan	fpPlan = AppState.ActiveFlightPlan;

		// If confirmation is declined, the name field and view stay unchanged.
		if ( ! FlightPlanPicker.ConfirmSavePlan( fpPlan, this ) )
		{
			return;
		}

		NameBox.Text = fpPlan.Name;
		RefreshAfterPlanChange( StringTable.Lookup( 135212 ) );
		ContentCanvas.RequestRender( StringTable.Lookup( 135170 ) );
	}

	private void ClearPlanName( Coordinate coordZero, System.Drawing.Point pt, object obj )
	{
		AppState.ActiveFlightPlan.Name = "";
		NameBox.Text = AppState.ActiveFlightPlan.Name;
		ContentCanvas.RequestRender( StringTable.Lookup( 135170 ) );
	}

	private void HandleMenuClick( ControlBase kclSender, System.Drawing.Point pt )
	{
		ReverseCurrentRoute( );
	}

	private void SaveAlternates( ControlBase kclSelector, System.Drawing.Point pt )
	{
		// Restore data decides the mode. Restore mode puts back the earlier plan, and clear mode
		// may also clear the recent plans.
		string		strName = AppState.ActiveFlightPlan.RestorePlanData;
		if ( strName != null )
		{
			lorriRo.FlightPlan	fpPlan = AppState.ActiveFlightPlan;
			fpPlan.RestorePlan();

			// Writes back the alternates captured when recent plans were cleared, then consumes
			// them so they are written back once at most.
			if ( ! string.IsNullOrEmpty( pendingAlternates ) )
			{
				AppState.DisplayState.AlternatePlans = pendingAlternates;
				AppState.DisplayState.Save();

				pendingAlternates = null;
			}

			RefreshAfterPlanChange( StringTable.Lookup( 135182 ) );
			return;
		}

		if ( AppState.RecentPlans.Count > 0 )
		{
			// The prompt text is singular or plural depending on the recent-plan count.
			string	strPlans = ( AppState.RecentPlans.Count > 1 ? StringTable.Lookup( 135264 ) : StringTable.Lookup( 135195 ) );

			lorriRo.iMessageBox.HighlightButtonIndex = 2;

			if ( lorriRo.iMessageBox.ShowModal( this, StringTable.Lookup( 135270 ) + strPlans + StringTable.Lookup( 55701 ), StringTable.Lookup( 135257 ), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup( 135356 ), StringTable.Lookup( 135318 ) ) == iDialogResult.Yes )
			{
				// The alternates are captured before clearing so that a later restore can bring
				// them back.
				pendingAlternates = AppState.DisplayState.AlternatePlans;
				AppState.RecentPlans.Clear();
				AppState.DisplayState.Save();
				AppState.NotifyViewChanged();
				FlightPlan.Cache.Clear();
			}
			else
			{
				// Discarded so that a later restore cannot write a stale value.
				pendingAlternates = null;
			}
		}
		else
		{
			pendingAlternates = null;
		}

		// Reached on every clear-mode path, whatever the answer to the prompt.
		ClearCurrentPlan( );
	}

	#endregion // Private Methods
}
