/*
 * Builds the route panel's flight-plan popup menus and handles what they select. Each menu item is
 * bound to a handler that takes a coordinate, a point and a tag. Most handlers change
 * AppState.ActiveFlightPlan or the static sharing state on FlightPlan, and several then call
 * RefreshAfterPlanChange. That method recomputes flight stats, lays out and redraws the panel, and
 * applies any pending scroll correction once. It also re-sends the plan while sharing is on. The
 * two map-mode handlers set navigationMode and then close the panel.
 */
using System;
using System.Drawing;
using lorriRo;
using AircraftProfile = lorriRo.Data.AircraftProfile;
using PopupMenu = lorriRo.Application.PopupMenu;

internal partial class RoutePanel : FormBase
{
    private void ShowFlightPlanMenu()
    {
        // The menu has no map coordinate and opens at lastPoint, the last stored touch position.
        PopupMenu menu = new PopupMenu(StringTable.Lookup(136032), Coordinate.Null, lastPoint, this);
        // Route actions need at least two waypoints and a positive total distance. For example,
        // two waypoints at the same spot measure 0 feet and add none of the three items.
        if (RouteWaypoints.Count > 1) {
            Distance distance = RouteWaypoints.TotalDistance;
            if (distance.Feet > 0) {
                menu.AddItem(StringTable.Lookup(136052), StringTable.Lookup(136002), new PopupMenu.MenuItemSelectedDelegate(ReverseRouteFromMenu));
                menu.AddItem(StringTable.Lookup(51142), StringTable.Lookup(51163), new PopupMenu.MenuItemSelectedDelegate(SetAirportMapModeAndClose));
                menu.AddItem(StringTable.Lookup(136020), StringTable.Lookup(136103), new PopupMenu.MenuItemSelectedDelegate(SwitchToAviationMapAndClose));
            }
        }
        // The label changes with the profile count, the same test SelectAircraftProfile uses to
        // pick between a selection menu and the profile form.
        string profileText = AircraftProfile.Profiles.Count > 1 ? StringTable.Lookup(136071) : StringTable.Lookup(136118);
        // The aircraft ID is wrapped between two lookup strings only when it is set, so an empty
        // ID adds nothing to the label.
        string aircraftText = !string.IsNullOrEmpty(AircraftProfile.Current.AircraftID) ? StringTable.Lookup(48355) + AircraftProfile.Current.AircraftID + StringTable.Lookup(36853) : "";
        menu.AddItem(profileText + aircraftText, StringTable.Lookup(43785), new PopupMenu.MenuItemSelectedDelegate(SelectAircraftProfile));
        // Exactly one sharing item is added, checked in this order: sharing now, a shared source
        // device, then rejections. Only the fallback pause-dialog item is left unhighlighted.
        if (FlightPlan.IsSharingToOtherDevicesNow) {
            menu.AddItem(StringTable.Lookup(136087), null, new PopupMenu.MenuItemSelectedDelegate(StopSharingNow));
            menu.HighlightLastItem();
        } else if (FlightPlan.SharedFlightPlanSourceDevice != null) {
            menu.AddItem(StringTable.Lookup(136186), null, new PopupMenu.MenuItemSelectedDelegate(ClearSharedSource));
            menu.HighlightLastItem();
        } else if (FlightPlan.SharedPlanRejectionList.Count > 0) {
            menu.AddItem(StringTable.Lookup(136155), null, new PopupMenu.MenuItemSelectedDelegate(ClearSharedRejections));
            menu.HighlightLastItem();
        } else {
            menu.AddItem(StringTable.Lookup(135738), null, new PopupMenu.MenuItemSelectedDelegate(ShowSharingPauseDialog));
        }
        // A single removal item is added however many direct-to insertions the route holds,
        // because the loop breaks at the first one.
        foreach (Waypoint waypoint in RouteWaypoints) {
            if (waypoint.IsDirectToInsertion) {
                menu.AddItem(StringTable.Lookup(135702), StringTable.Lookup(59037), new PopupMenu.MenuItemSelectedDelegate(ConfirmRemoveDirectTo));
                break;
            }
        }
        // A restore item appears only while restore data is stored on the plan.
        if (RouteWaypoints.Plan.RestorePlanData != null) {
            menu.AddItem(StringTable.Lookup(135795), StringTable.Lookup(48331), new PopupMenu.MenuItemSelectedDelegate(RestoreSavedPlan));
            menu.HighlightLastItem();
        }
        menu.Show();
    }

    private void StopSharingNow(Coordinate coordinate, Point point, object tag)
    {
        FlightPlan.IsSharingToOtherDevicesNow = false;
    }

    private void ClearSharedSource(Coordinate coordinate, Point point, object tag)
    {
        FlightPlan.SharedFlightPlanSourceDevice = null;
    }

    private void ClearSharedRejections(Coordinate coordinate, Point point, object tag)
    {
        FlightPlan.SharedPlanRejectionList.Clear();
    }

    private void RestoreSavedPlan(Coordinate coordinate, Point point, object tag)
    {
        RouteWaypoints.Plan.RestorePlan();
        RefreshAfterPlanChange(StringTable.Lookup(135753));
    }

    private void ConfirmRemoveDirectTo(Coordinate coordinate, Point point, object tag)
    {
        iDialogResult result = iMessageBox.ShowModal(this, StringTable.Lookup(135765), StringTable.Lookup(135908), iMessageBox.Buttons.YesNo);
        if (result == iDialogResult.Yes) {
            // The plan changes and the panel refreshes only after a Yes answer.
            RouteWaypoints.Plan.RemoveDirectToInsertions(0);
            RefreshAfterPlanChange(StringTable.Lookup(135874));
        }
    }

    private void ShowSharingPauseDialog(Coordinate coordinate, Point point, object tag)
    {
        SharingDialog dialog = new SharingDialog();
        try {
            // The pause flag stays set only while the modal dialog is open. The finally block
            // clears it even if the dialog throws.
            FlightPlan.IsAcceptingSharedPlansPaused = true;
            dialog.ShowDialog();
        } finally {
            FlightPlan.IsAcceptingSharedPlansPaused = false;
        }
    }

    private void ShowPlanContextMenu(ControlBase sender, Point point)
    {
        PopupMenu menu = new PopupMenu(StringTable.Lookup(135890), Coordinate.Null, point, this);
        // The menu is built before this check, but with an empty route it is never shown and the
        // picker opens directly with reload false.
        bool hasRoute = AppState.ActiveFlightPlan.Route.Count > 0;
        if (!hasRoute) {
            ShowOptionsDialog(Coordinate.Null, point, false);
            return;
        }
        menu.AddItem(StringTable.Lookup(138532), StringTable.Lookup(138550), new PopupMenu.MenuItemSelectedDelegate(SaveFlightPlan));
        menu.AddItem(StringTable.Lookup(138519), StringTable.Lookup(138550), new PopupMenu.MenuItemSelectedDelegate(SaveFlightPlanAs));
        // This item and the one below open the same picker and differ only in the bool passed as
        // reload, false here and true below.
        menu.AddItem<bool>(StringTable.Lookup(138501), menu.ForwardImgPath, false, new Action<Coordinate, Point, bool>(ShowOptionsDialog));
        if (AppState.ActiveFlightPlan.IsSavedToList) {
            menu.AddItem<bool>(StringTable.Lookup(138594), menu.ForwardImgPath, true, new Action<Coordinate, Point, bool>(ShowOptionsDialog));
            if (AppState.RecentPlans.Count > 0) {
                // Each recent name is used both as the label suffix and as the item's tag, which
                // LoadPlanByName reads back.
                foreach (string recentName in AppState.RecentPlans) {
                    menu.AddItem<string>(StringTable.Lookup(138614) + recentName, null, recentName, new Action<Coordinate, Point, string>(LoadPlanByName));
                    menu.HighlightLastItem();
                }
            }
            // This item has no tag, so LoadPlanByName falls back to the active plan's name.
            menu.AddItem(StringTable.Lookup(138561) + AppState.ActiveFlightPlan.Name, null, new PopupMenu.MenuItemSelectedDelegate(LoadPlanByName));
            menu.HighlightLastItem();
        }
        menu.Show();
    }

    private void FileFssFromMenu(ControlBase sender, Point point)
    {
        FileFssFlightPlan();
    }

    private void FileFssFlightPlan()
    {
        // A plan that fails the filing check shows a message and never reaches the editor.
        if (!AppState.ActiveFlightPlan.IsValidforFssFiling()) {
            iMessageBox.ShowModal(null, StringTable.Lookup(138570), StringTable.Lookup(138714), iMessageBox.Buttons.OK);
            return;
        }
        FlightPlan.FiledPlan filedPlan = FlightPlan.FiledPlan.GetOrCreate(AppState.ActiveFlightPlan);
        // The time sync is attempted before the editor opens. The active plan is saved after the
        // dialog closes, whatever the user did in it.
        Time.TrySynchOnlineUtcTime(2);
        PlanEditorPage page = new PlanEditorPage(this, filedPlan);
        page.ShowDialog();
        AppState.ActiveFlightPlan.SaveActive();
    }

    private void EditRouteFromMenu(Coordinate coordinate, Point point, object tag)
    {
        SearchNearbyObjects();
    }

    private void OpenChartFromMenu(Coordinate coordinate, Point point, object tag)
    {
        SearchNearestObjects();
    }

    private void ResetChartView(Coordinate coordinate, Point point, object tag)
    {
        // Clears the remembered chart for each airport, marks plates dirty for the active plan,
        // and clears the chart overlay.
        lorriRo.Charts.Controller.LastChartViewedPerAirport.Clear();
        FlightPlan.SetPlatesDirty(StringTable.Lookup(138300), AppState.ActiveFlightPlan);
        lorriRo.Charts.Controller.PlateOverlay.ShowChart(null, false);
    }

    private void ClearPlanFromMenu(Coordinate coordinate, Point point, object tag)
    {
        ClearCurrentPlan();
    }

    private void ClearCurrentPlan()
    {
        // Errors are logged instead of rethrown, and the refresh is skipped if clearing throws.
        try {
            AppState.ActiveFlightPlan.ClearFlightPlan();
            RefreshAfterPlanChange(StringTable.Lookup(138248));
        } catch (Exception ex) {
            Log.ErrorLimited(StringTable.Lookup(138266), new object[] { ex });
        }
    }

    private void ReverseRouteFromMenu(Coordinate coordinate, Point point, object tag)
    {
        ReverseCurrentRoute();
    }

    private void ReverseCurrentRoute()
    {
        try {
            // If Reverse throws, neither the refresh nor the centering on takeoff runs.
            AppState.ActiveFlightPlan.Reverse();
            RefreshAfterPlanChange(StringTable.Lookup(138318));
            AppState.ActiveFlightPlan.CenterOnTakeoff();
        } catch (Exception ex) {
            Log.ErrorLimited(StringTable.Lookup(138401), new object[] { ex });
        }
    }

    private void SaveFlightPlanAs(Coordinate coordinate, Point point, object tag)
    {
        FlightPlan plan = AppState.ActiveFlightPlan;
        string name = AppServices.AppSettings.PromptForText(this, StringTable.Lookup(138379), StringTable.Lookup(164042), plan.Name);
        if (string.IsNullOrEmpty(name))
            return;
        // Confirmation is asked only when the name differs from the current one and another plan
        // already uses it. Answering No leaves the plan unchanged.
        if (name != plan.Name && FlightPlan.FindByName(name)) {
            iMessageBox.HighlightButtonIndex = 2;
            if (iMessageBox.ShowModal(null, StringTable.Lookup(138474) + name + StringTable.Lookup(139042), StringTable.Lookup(139116), iMessageBox.Buttons.YesNo, StringTable.Lookup(139084), StringTable.Lookup(56644)) == iDialogResult.No)
                return;
        }
        // The plan is marked as listed and renamed before SaveAs writes it under the new name.
        plan.IsSavedToList = true;
        plan.Name = name;
        plan.SaveAs(name);
        NameBox.Text = name;
        RefreshAfterPlanChange(StringTable.Lookup(139099));
    }

    private void SaveFlightPlan(Coordinate coordinate, Point point, object tag)
    {
        FlightPlan plan = AppState.ActiveFlightPlan;
        string name = AppServices.AppSettings.PromptForText(this, StringTable.Lookup(138379), StringTable.Lookup(164042), plan.Name);
        if (string.IsNullOrEmpty(name))
            return;
        // Saving an already-listed plan under its current name only calls Save, with no refresh
        // and no name-box update.
        if (plan.IsSavedToList && name == plan.Name) {
            plan.Save();
            return;
        }
        FlightPlanPicker.SavePlanAs(name, plan);
        // The name box shows plan.Name as it stands after SavePlanAs returns, not the raw text
        // that was entered.
        NameBox.Text = plan.Name;
        RefreshAfterPlanChange(StringTable.Lookup(139181));
    }

    internal void RefreshAfterPlanChange(string reason)
    {
        AppState.FlightInfo.UpdateFlightPlanStats(true);
        UpdateLayout();
        ItemCanvas canvas = ContentCanvas;
        canvas.RequestRender(reason);
        // A non-null planState means a scroll correction is pending. The first NavaidItem on the
        // same route path is used; if a waypoint is selected, it must be that waypoint's item.
        if (planState != null) {
            foreach (ControlBase control in ContentPanel.Elements) {
                NavaidItem item = control as NavaidItem;
                if (item == null || !ReferenceEquals(item.RoutePath, planState.RoutePath))
                    continue;
                if (selectedWaypoint != null && !ReferenceEquals(selectedWaypoint, item.Waypoint))
                    continue;
                OffsetContext context = new OffsetContext();
                context.Owner = this;
                // The offset is the item's actual top minus its expected top, which is
                // planState.Top plus 30 plus 30 per index. For example, top 400, planState.Top 100
                // and index 5 give 400 - (100 + 30 + 150) = 120.
                context.Offset = item.Top - (planState.Top + 30 + 30 * item.Index);
                // The offset is applied on the next tick rather than now.
                Platform.Instance.ExecuteOnNextTick(new Action(context.Apply));
                break;
            }
            // Both fields are cleared even when no item matched, so a correction is attempted only
            // once.
            selectedWaypoint = null;
            planState = null;
        }
        // While sharing is on, every plan change is pushed to other devices.
        if (FlightPlan.IsSharingToOtherDevicesNow)
            lorriRo.Data.DataSharing.Instance.ShareFlightPlan(AppState.ActiveFlightPlan, false);
        ContentPanel.RequestRedraw(StringTable.Lookup(139197));
    }

    private void LoadPlanByName(Coordinate coordinate, Point point, object tag)
    {
        // Recent-plan items pass the plan name as the tag; without one the active plan is reloaded.
        string name = tag as string ?? AppState.ActiveFlightPlan.Name;
        // Loading fails when no plan is found or PrepareFlightPlan returns false. Both cases log
        // the name and the plan, then show a message.
        FlightPlan plan = FlightPlan.LoadByName(name, false);
        if (plan != null && FlightPlanPicker.PrepareFlightPlan(plan, true)) {
            RefreshAfterPlanChange(StringTable.Lookup(139146));
            return;
        }
        Log.Error(StringTable.Lookup(139165), new object[] { name, plan });
        iMessageBox.ShowModal(null, StringTable.Lookup(139205), StringTable.Lookup(138773), iMessageBox.Buttons.OK);
    }

    private void ShowOptionsDialog(Coordinate coordinate, Point point, bool reload)
    {
        try {
            // The picker opens modally with the reload flag, and the panel refreshes after it
            // closes.
            AppServices.AppSettings.CreateFlightPlanPicker(this, reload).ShowDialog();
            RefreshAfterPlanChange(StringTable.Lookup(138873));
        } catch (Exception ex) {
            Log.ErrorLimited(StringTable.Lookup(138826), new object[] { ex });
        }
    }

    private void SelectAircraftProfile(Coordinate coordinate, Point point, object tag)
    {
        // With several profiles, selection happens through a menu with ClearRoute as the callback,
        // and no refresh is done here. With one profile, the profile form is shown instead.
        if (AircraftProfile.Profiles.Count > 1) {
            AircraftProfile.UserSelectFromMenu(this, new Action(ClearRoute));
            return;
        }
        try {
            AircraftProfileForm form = new AircraftProfileForm(this);
            form.ShowDialog();
            RefreshAfterPlanChange(StringTable.Lookup(191656));
        } catch (Exception ex) {
            Log.ErrorLimited(StringTable.Lookup(138929), new object[] { ex });
        }
    }

    private void SwitchToAviationMapAndClose(Coordinate coordinate, Point point, object tag)
    {
        try {
            // Restores the last full aviation map mode, marks the map changed and runs the
            // router's locked execution, then sets navigationMode before closing.
            lorriRo.Application.MapModeController.SetToLastFullAviationMapMode();
            AppState.Map.SetMapChanged(StringTable.Lookup(138907));
            MapOverlayManager router = AppState.MapEventRouter;
            router.ExecuteLocked();
            navigationMode = FormResult.AviationMap;
            Close();
        } catch (Exception ex) {
            Log.ErrorLimited(StringTable.Lookup(138985), new object[] { ex });
        }
    }

    private void ActivateDefaultMapMode(ControlBase sender, Point point)
    {
        // Adapts the control-event signature by passing no coordinate and no tag.
        SetAirportMapModeAndClose(Coordinate.Null, point, null);
    }

    private void SetAirportMapModeAndClose(Coordinate coordinate, Point point, object tag)
    {
        try {
            // Unlike the aviation handler, this one leaves the map mode controller unchanged and
            // only marks the map changed before closing.
            AppState.Map.SetMapChanged(StringTable.Lookup(138968));
            AppState.MapEventRouter.ExecuteLocked();
            navigationMode = FormResult.AirportMap;
            Close();
        } catch (Exception ex) {
            Log.ErrorLimited(StringTable.Lookup(137507), new object[] { ex });
        }
    }
}
