/*
 * Builds and runs the airport search window. BuildLayout places the header filter controls, a
 * scrolling result panel and a column of action buttons. RunSearch refreshes the cached result set
 * when the search scope flags change, then fills the panel with markers that pass MatchesFilter
 * and are visible, up to maxResultCount, and adds a button that appends more. The button handlers
 * set DialogResult, clear the active marker and close. CanClose and OnClosed change shared map,
 * filter and settings state around the window's lifetime, and delayed platform actions defer
 * refreshes, panel display and the final render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal partial class AirportDisplay : FormBase, System.IDisposable, lorriRo.IForm, IAirportView
{
private void BuildLayout()
{
const int headerHeight = 58;

// Non-compact layouts get 5 rows; compact layouts get 4 when the height is over 700, else 3.
int rows;

if (!lorriRo.Constants.IsCompactLayout)
{
rows = 5;
}
else if (lorriRo.Constants.Height > 700)
{
rows = 4;
}
else
{
rows = 3;
}

formWidth = 480;

// Smaller layouts get the larger margin: 3 rows gives 3 * MarkerSize + 58 + 40, while 5 rows gives
// 5 * MarkerSize + 58 + 20.
formHeight = rows * AirportMarker.MarkerSize + headerHeight + (rows < 4 ? 40 : 20);

AddFormBase(0, 0, formWidth, formHeight, null);

int buttonWidth = 76;

int buttonHeight = rows < 4 ? 60 : 70;

int spacing = 5, left = 5, top = 4;

BitmapLayer filterMenu = AddControl<BitmapLayer>(new BitmapLayer(StringTable.Lookup(158910), StringTable.Lookup(158853) + regionName, left, top));

filterMenu.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnFilterMenuClick);

filterMenu.IsToggled = true;

// Each header control starts 4 px right of the previous one, so creation order sets the
// left-to-right layout.
left = filterMenu.Right + 4;

// The label takes the width left after the filter menu and the button column (buttonWidth plus 9
// px), and its text is indexed by the results type cast to byte.
resultsList = AddControl<TextField>(new TextField(resultTypeLabels[(byte)lorriRo.NavDB.Find.Filter.ResultsType], new Rectangle(left, top, Width - left - buttonWidth - 9, headerHeight - 1), 2, FontScaling.Font16Bold));

resultsList.RequiresRedraw = true;

resultsList.IsLocked = true;

// Clicking the label opens the same menu as the first header control.
resultsList.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnFilterMenuClick);

left = resultsList.Right + 4;

filterField = AddControl<BitmapLayer>(new BitmapLayer(StringTable.Lookup(158867), StringTable.Lookup(158877) + regionName, left, top));

filterField.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnResultsTypeSelected);

filterField.IsToggled = true;

top = resultsList.Bottom + 4;

// The panel leaves room for the button column, and the outline added next is drawn 1 px outside
// the panel on every side.
int panelWidth = Width - buttonWidth - 14;

ContentPanel = new ContentPanel2(this, 3, top, panelWidth, Height - top - 4, true);

ContentPanel.IsScrollBarVisible = false;

AddControl<OutlinedLayer>(new OutlinedLayer(new Rectangle(1, top - 1, panelWidth + 2, ContentPanel.Height + 2), null)).OutlinePen = MapStyleCatalog.BlackPen2;

float textScale = 0.93f;

// The first button sits at the bottom right, and each later one moves bounds up by its height plus
// spacing, so buttons stack upward in creation order.
Rectangle bounds = new Rectangle(Width - buttonWidth - 5, Height - buttonHeight - spacing, buttonWidth, buttonHeight);

footerPanel = AddControl<PushButton>(new PushButton(StringTable.Lookup(1722), bounds));

footerPanel.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnScaleRestore);

footerPanel.Highlighted = true;

bounds.Y -= bounds.Height + spacing;

bottomPanel = AddControl<PushButton>(new PushButton(StringTable.Lookup(158954), bounds));

bottomPanel.TextScale = textScale;

bottomPanel.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnFlightPlanSelected);

bounds.Y -= bounds.Height + spacing;

middlePanel = AddControl<PushButton>(new PushButton(StringTable.Lookup(158965), bounds));

middlePanel.TextScale = textScale;

middlePanel.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnShowFlightPlanOptions);

bounds.Y -= bounds.Height + spacing;

gotoButton = AddControl<PushButton>(new PushButton(StringTable.Lookup(158898), bounds));

gotoButton.TextScale = textScale;

gotoButton.Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnRetryClicked);
}

private void OnRetryClicked(ControlBase sender, System.Drawing.Point location)
{
DialogResult = lorriRo.iDialogResult.Retry;

AirportMarker.ActiveMarker = null;

Close();
}

private void OnScaleRestore(ControlBase sender, System.Drawing.Point location)
{
DialogResult = lorriRo.iDialogResult.Cancel;

AirportMarker.ActiveMarker = null;

Close();

// isWindowOpen stays true for 200 ms after closing, so a show within that time skips
// ResetRouteState in OnShown.
lorriRo.Platform.Instance.ExecuteDelayedAction(
lorriRo.Time.FromMilliseconds(200),
new System.Action(() => isWindowOpen = false));

// pendingScale is captured in CanClose only while the map tracks the airplane, so restoring it
// also turns tracking back on.
if (pendingScale.HasValue)
{
lorriRo.AviationMap.Instance.SetScale(pendingScale.Value);

lorriRo.AviationMap.Instance.TrackingAirplane = true;
}
}

private void ScheduleRefresh()
{
// ResetAndSearch scrolls the panel back to the top before searching, so the new list is shown from
// its first marker.
lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMilliseconds(120), new System.Action(ResetAndSearch));
}

private void ResetAndSearch()
{
ContentPanel.ViewportOffset = 0;
RunSearch();
}

private void OnFlightPlanSelected(ControlBase sender, System.Drawing.Point location)
{
DialogResult = lorriRo.iDialogResult.Cancel;

var searchable = SelectedResult;

// The result is captured in a local first, so the panel shown 120 ms later, after Close, still has
// its target.
if (searchable != null)
{
lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromMilliseconds(120), new System.Action(() => AirportMapLayer.ShowPanel(searchable.ObjectLocation, searchable, false, true)));
}

AirportMarker.ActiveMarker = null;

Close();
}

private void OnShowFlightPlanOptions(ControlBase sender, System.Drawing.Point location)
{
var selected = SelectedResult;

if (selected != null)
{
lorriRo.FlightPlan.ShowFlightPlanningOptions(location, selected, false, selected.ObjectLocation, CurrentAirport, null, false, false);
}
}

private void OnConfirm()
{
// Without a selection nothing happens, so OK is returned only with a result.
if (SelectedResult == null)
{
return;
}

DialogResult = lorriRo.iDialogResult.OK;

Close();
}

protected override void OnShown()
{
base.OnShown();

// Fix-search mode is on only for the Intersections results type, and OnClosed turns it off again.
lorriRo.NavDB.NavaidLayer.IsCurrentlySearchingForFixes = lorriRo.NavDB.Find.Filter.ResultsType == lorriRo.NavDB.Find.ResultsType.Intersections;

if (!isWindowOpen)
{
isWindowOpen = true;

lorriRo.Platform.Instance.ExecuteOnNextTick(new System.Action(ResetRouteState));
}

lorriRo.MapControls.InstrumentControl.HideAllInstruments = true;

AppState.MapEventRouter.Refresh();

foreach (var control in lorriRo.AviationMap.Instance.MapControls)
{
if (control is lorriRo.MapControls.InstrumentControl)
{
control.Visible = false;
}
}

if (isWindowOpen)
{
lorriRo.Platform.Instance.ExecuteOnNextTick(new System.Action(ResetRouteStateOnce));
}
}

protected override bool CanClose()
{
cacheEnabled = false;

// When none of the four airport filters is set, the results type falls back to AllAirports.
if (!lorriRo.NavDB.Find.Filter.FilterAirportsByRunwayLengthType &&
!lorriRo.NavDB.Find.Filter.FilterAirportsByFuel &&
!lorriRo.NavDB.Find.Filter.FilterAirportsByHasPlates &&
!lorriRo.NavDB.Find.Filter.FilterAirportsByLightedRunway)
{
lorriRo.NavDB.Find.Filter.ResultsType = lorriRo.NavDB.Find.ResultsType.AllAirports;
}

if (lorriRo.AviationMap.Instance.TrackingAirplane)
{
pendingScale = lorriRo.AviationMap.Instance.Scale;
}

lorriRo.Log.Info(StringTable.Lookup(158940));

// Only one window is kept as Instance: another visible one is closed before this one replaces it.
if (Instance != null && Instance != this && Instance.Visible)
{
Instance.Close();
}

Instance = this;

AppServices.AppSettings.Save();

AppState.MainForm.CenterAndMaximizeChildForm(this);

IsModal = true;

IsMovable = false;

AirportMarker.ActiveMarker = null;

base.CanClose();

FormBase.CloseForms(new FormBase[] { RouteForm.Instance, PlateGroup.Current, AirspaceCheckForm.Current });

// The result of base.CanClose is not used, and this method returns true on every path.
return true;
}

protected override void OnClosing()
{
lorriRo.NavDB.NavaidLayer.HighlightedFix = null;

AppServices.AppSettings.ActivePanel = 0;

base.OnClosing();
}

protected override void OnClosed()
{
// Instance is cleared only if it still points here, since CanClose may already have replaced it
// with another window.
if (Instance == this)
{
Instance = null;
}

AppServices.AppSettings.ActivePanel = 0;

AppState.MapEventRouter.Pointer.Set(lorriRo.Coordinate.Null, StringTable.Lookup(159547));

base.OnClosed();

AirportCriteria.TrimCache();

lorriRo.MapLayers.RouteLayer.TempRoute = null;

lorriRo.MapControls.InstrumentControl.HideAllInstruments = false;

// With metarStubs null, the next UpdateSearchLocation fetches METARs again even for an unchanged
// location.
metarStubs = null;

metarCache.Clear();

if (Completed != null)
{
lorriRo.Platform.Instance.ExecuteOnNextTick(new System.Action(RaiseCompleted));
}

lorriRo.NavDB.NavaidLayer.IsCurrentlySearchingForFixes = false;

AppState.MapEventRouter.Refresh();

lorriRo.AviationMap.Instance.SetMapChanged(StringTable.Lookup(159497));
}

protected override void OnMouseWheel(ControlBase control, int x, int y)
{
ContentPanel.StopScrolling();
base.OnMouseWheel(control, x, y);
}

private void UpdateSearchLocation()
{
var searchCenter = SearchCenter;

lorriRo.Coordinate location;

// An invalid search center falls back to the current location.
if (searchCenter.IsValid)
{
location = SearchCenter;
}
else
{
location = AppState.StateStore.CurrentLocation;
}

SearchResults = lorriRo.NavDB.Find.FilteredSearchByLocation(location);

nextPositionCheck =
lorriRo.Time.ApplicationTime +
lorriRo.Time.FromSeconds(15);

lastPosition = AppState.StateStore.CurrentLocation;

// SearchResults is refreshed above in every case, but the METAR fetch is skipped when the location
// is unchanged and stubs exist.
if (lastSearchCoordinate == location && metarStubs != null)
{
return;
}

lastSearchCoordinate = location;

var startTime = Environment.TickCount;

// METAR stubs within 70 NM of the search location are loaded, and metarCache is cleared along with
// them.
metarStubs = new List<lorriRo.Weather.Metar.Stub>(AppState.WeatherController.MetarsGeoSearch(location, lorriRo.Distance.FromNauticalMiles(70)));

metarCache.Clear();

var elapsed = Environment.TickCount - startTime;

lorriRo.Log.Info(StringTable.Lookup(159585), elapsed, metarStubs.Count);
}

// goes through all the lists and creates and positions the
// controls.
private void RunSearch()
{
#region Record the start time of the function.

var startTime = Environment.TickCount;

#endregion

int searchTime = 0;

int count = 0;

try
{
BeginUpdate();

resultsList.Text = resultTypeLabels[(byte)lorriRo.NavDB.Find.Filter.ResultsType];

#region Search for airports and cache the results

var scopeFlags = lorriRo.NavDB.Find.Filter.SearchScopeFlags();

// The location search runs again only when the scope flags change or no results exist yet;
// otherwise the cached results are filtered again.
if (scopeFlags != lastScopeFlags || SearchResults == null)
{
lastScopeFlags = scopeFlags;

UpdateSearchLocation();

// searchTime stays 0 when the cached results are used, so the log splits search time from
// panel-building time.
searchTime = Environment.TickCount - startTime;
}

#endregion

ContentPanel.ClearControls();

AirportMarker marker = null;

AirportMarker firstMarker = null;

// Results types 0 and 1 show 20 results; all others show 40.
maxResultCount = (byte)lorriRo.NavDB.Find.Filter.ResultsType <= 1 ? 20 : 40;

var reachedMax = false;

markers.Clear();

foreach (var result in SearchResults)
{
if (!MatchesFilter(result))
{
continue;
}

// The limit is checked before a marker is created, so reachedMax is set only when one more match
// follows a full page; exactly 20 matches with a limit of 20 leaves it false.
if (count >= maxResultCount)
{
reachedMax = true;

break;
}

marker = AirportMarker.Create(result, count);

// Invisible markers are skipped before count grows, so they neither use a slot nor leave a gap.
if (!marker.IsVisible)
{
continue;
}

marker.Host = this;

// Markers stack with a 2 px gap: with a height of 50, the third marker (count 2) gets top 2 + 2 *
// 52 = 106.
marker.Top = 2 + count * (marker.Height + 2);

marker.RefreshWeather();

count++;

ContentPanel.Add(marker);

markers.Add(marker);

if (firstMarker == null)
{
firstMarker = marker;
}
}

#region Create "Reached max results"

if (reachedMax)
{
// marker is the last one created before the break, and the button is placed 5 px below the last
// full slot.
var top = 7 + maxResultCount * (marker.Height + 2);

clearButton = new PushButton(
StringTable.Lookup(159577),
new Rectangle(10, top, ContentPanel.Width - 20, PushButton.DefaultSize + 20));

clearButton.Clicked += new System.Action<ControlBase, System.Drawing.Point>(ShowMoreResults);

ContentPanel.Add(clearButton);
}

#endregion

#region Set the default selected element

if (firstMarker != null)
{
if (!IsOnScreen(firstMarker.Target.ObjectLocation))
{
isClosing = true;
}

firstMarker.IsActive = true;
}
else
{
isClosing = true;

#region Display a message if no fixes were found.

var noResultsLabel =
new LabelLayer(
StringTable.Lookup(159662),
new Rectangle(
20, 30, ContentPanel.Width - 9 - 40, 40),
0,
FontScaling.Font13Regular,
null,
null);

AirportMarker.ActiveMarker = null;

noResultsLabel.Centered = true;

ContentPanel.Add(noResultsLabel);

#endregion
}

#endregion
}

finally
{
// The timing log and EndUpdate run even if building the list throws.
var totalTime = Environment.TickCount - startTime;

#region log how long search took

lorriRo.Log.Info(
StringTable.Lookup(159617),
searchTime,
totalTime - searchTime,
count);

#endregion

EndUpdate();
}

AppState.Map.SetMapChanged(StringTable.Lookup(167496));

// If the deadline has passed, the search finishes at once; otherwise it finishes after the
// remaining time, for example a deadline at 5000 ms and a current time of 4880 ms gives a delay of
// 120.
if (lorriRo.Time.ApplicationTime > searchDeadline)
{
FinishSearch();

return;
}

var delay = (int)(searchDeadline.Milliseconds - lorriRo.Time.ApplicationTime.Milliseconds);

lorriRo.Platform.Instance.ExecuteDelayedAction(
lorriRo.Time.FromMilliseconds(delay),
new System.Action(FinishSearch));
}

private void ShowMoreResults(ControlBase sender, System.Drawing.Point location)
{
ContentPanel.Controls.Remove(clearButton);

int skipped = 0;

// Numbering continues after the first page, so new markers are placed directly below the existing
// ones.
int index = maxResultCount;

foreach (var result in SearchResults)
{
if (!MatchesFilter(result))
{
continue;
}

var marker = AirportMarker.Create(result, index);

if (!marker.IsVisible)
{
continue;
}

// Only results that pass the filter and are visible are counted, as on the first pass, so the
// maxResultCount results the first page shows are skipped and none of them is added again.
skipped++;

if (skipped <= maxResultCount)
{
continue;
}

marker.Host = this;

marker.Top = 2 + index * (marker.Height + 2);

marker.RefreshWeather();

index++;

ContentPanel.Add(marker);

// Appending stops once 60 rows are in the panel.
if (index >= 60)
{
return;
}
}
}

private void FinishSearch()
{
// With the deadline reset to zero, later RunSearch calls finish immediately instead of scheduling
// a delay.
searchDeadline = lorriRo.Time.Zero;

ContentPanel.Invalidate();

ContentCanvas.RequestRender(StringTable.Lookup(159680));
}
}
