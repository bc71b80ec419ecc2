/*
 * Builds the popup menus for traffic alert thresholds, traffic map and radar altitude ranges,
 * collision and obstruction alerts, and obstruction filtering. Each selection handler writes to
 * AppState.AppSettings, saves it, and then reopens a parent menu. The shared static fields
 * dragStartPoint, onPointSelected, obstructionsMenuLocation and filterBackMethod remember where a
 * menu was opened and how to go back. A menu must set them before the handlers that read them run.
 * The clearance and altitude handlers together keep TrafficAlertClearanceRange at or above
 * TrafficMapAltitudeThreshold in the enum's underlying order.
 */
using System;
using System.Drawing;
using lorriRo.Alerting;
using lorriRo.Data;
using lorriRo.Adsb.Messages;
using lorriRo.MapControls;

namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        #region Event Handlers

        /// <summary>
        /// Stores the chosen distance threshold and persists it, then reopens the traffic alerts
        /// menu 100 pixels to the left, clamped at the screen's left edge. For example, a click at
        /// X=60 reopens at X=0.
        /// </summary>
        private static void ApplyTrafficMapDistanceRange(Coordinate clickCoord, Point clickpoint, VisibilityRange distanceRange)
        {
            AppState.AppSettings.TrafficMapDistanceThreshold = distanceRange;
            AppState.AppSettings.Save();
            clickpoint.X -= 100;
            if (clickpoint.X < 0)
            {
                clickpoint.X = 0;
            }
            SettingsMenu_TrafficAlerts(clickpoint);
        }

        /// <summary>
        /// Menu callback adapter. The args object is cast with "as", so anything other than an
        /// Action&lt;Point&gt; gives a null back method. The menu is always treated as the traffic
        /// map menu, not the radar menu.
        /// </summary>
        public static void SettingsMenu_SelectTrafficMapAltitudeRange(Coordinate clickCoord, Point clickpoint, Object args)
        {
            SettingsMenu_SelectTrafficMapAltitudeRange(clickpoint, args as Action<Point>, false);
        }

        /// <summary>
        /// Shows the altitude range choices for either the radar or the traffic map. The back
        /// method is stored in onPointSelected so that TrafficMapAltitudeRangeSelected can return
        /// to the same caller after a pick. The current value comes from the radar instance or from
        /// settings, depending on isForRadar.
        /// </summary>
        public static void SettingsMenu_SelectTrafficMapAltitudeRange(Point clickpoint, Action<Point> backMethod, bool isForRadar)
        {
            onPointSelected = backMethod;
            var selectedUserRange = isForRadar ? TrafficRadar.Instance.AltitudeRange : AppState.AppSettings.TrafficMapAltitudeThreshold;
            string[] displayText = TrafficReport.AltRangesDisplay;
            // The map path stores TrafficMapAltitudeThreshold, while the radar path goes through
            // ApplyClearanceAndAltitudeRange, which writes TrafficAlertClearanceRange.
            Action<Coordinate, Point, VisibilityRange> rangeCallback = TrafficMapAltitudeRangeSelected;
            if (isForRadar)
            {
                rangeCallback = ApplyAltitudeRange;
            }
            var menu = new PopupMenu((isForRadar ? StringTable.Lookup(223695) : StringTable.Lookup(169056)) + StringTable.Lookup(223701), Coordinate.Null, clickpoint, AppState.MainForm);
            // Items are listed from Unlimited down to Nearest, the reverse of the clearance menu's
            // order.
            AddVisibilityRangeItem(menu, VisibilityRange.Unlimited, selectedUserRange, displayText, rangeCallback, isForRadar);
            AddVisibilityRangeItem(menu, VisibilityRange.Far, selectedUserRange, displayText, rangeCallback, isForRadar);
            AddVisibilityRangeItem(menu, VisibilityRange.Moderate, selectedUserRange, displayText, rangeCallback, isForRadar);
            AddVisibilityRangeItem(menu, VisibilityRange.Near, selectedUserRange, displayText, rangeCallback, isForRadar);
            AddVisibilityRangeItem(menu, VisibilityRange.Nearest, selectedUserRange, displayText, rangeCallback, isForRadar);
            menu.Show(onPointSelected);
        }

        /// <summary>
        /// A radar pick is applied as the alert clearance range. This may also lower the map
        /// altitude threshold, and the menu is not reopened.
        /// </summary>
        private static void ApplyAltitudeRange(Coordinate clickCoord, Point clickpoint, VisibilityRange radarRange)
        {
            ApplyClearanceAndAltitudeRange(radarRange);
        }

        private static void TrafficMapAltitudeRangeSelected(Coordinate clickCoord, Point clickpoint, VisibilityRange mapRange)
        {
            // Raising the map threshold above the clearance range also raises the clearance range
            // to match, so clearance never falls below the map threshold.
            AppState.AppSettings.TrafficMapAltitudeThreshold = mapRange;
            if (mapRange > AppState.AppSettings.TrafficAlertClearanceRange)
            {
                AppState.AppSettings.TrafficAlertClearanceRange = mapRange;
            }
            AppState.AppSettings.Save();
            // Shifts the reopened menu 100 pixels left, clamped at 0, like the other return paths.
            clickpoint.X -= 100;
            if (clickpoint.X < 0)
            {
                clickpoint.X = 0;
            }
            // onPointSelected can be null when the menu was opened through the Object-args
            // overload with a non-delegate argument. In that case no menu is reopened.
            if (onPointSelected != null)
            {
                onPointSelected(clickpoint);
            }
            TrafficAlertPanel.TryRefresh();
        }

        /// <summary>
        /// These two adapters match the Action&lt;Point&gt; signature that PopupMenu.Show takes for
        /// its back action. Each one keeps the thresholds menu's allowBack flag fixed.
        /// </summary>
        private static void ReturnToTrafficThresholds(Point clickpoint)
        {
            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, clickpoint, false);
        }

        private static void ReturnToTrafficThresholdsWithBack(Point clickpoint)
        {
            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, clickpoint, true);
        }

        public static void SettingsMenu_SelectTrafficThresholds(Coordinate clickCoord, Point clickpoint, bool allowBack)
        {
            // Remembers where the thresholds menu was opened, so that submenus and the message box
            // reopen it at the same spot instead of at their own click point.
            dragStartPoint = clickpoint;
            PopupMenu menu = new PopupMenu(StringTable.Lookup(223281), Coordinate.Null, clickpoint, AppState.MainForm);
            Settings settings = AppState.AppSettings;
            // allowBack is passed as each item's argument, so the submenu handlers can reopen this
            // menu with the same back behaviour.
            menu.AddItem(StringTable.Lookup(223260) + settings.TrafficAlertDistanceNM + StringTable.Lookup(234204), null, allowBack, ShowTrafficAlertDistanceMenu);
            // The enum value is cast to an index into AltRangesDisplay, so every VisibilityRange
            // value must have a matching entry in that array.
            menu.AddItem(StringTable.Lookup(223242) + TrafficReport.AltRangesDisplay[(int)settings.TrafficAlertClearanceRange] + StringTable.Lookup(36853), null, allowBack, _SetTrafficClearanceThreshold);
            menu.AddItem(StringTable.Lookup(252184), StringTable.Lookup(63377), allowBack, ShowTrafficThresholdsMessage);
            // A back action to the traffic alerts menu is offered only when allowBack is true.
            if (allowBack)
            {
                menu.Show(SettingsMenu_TrafficAlerts);
            }
            else
            {
                menu.Show();
            }
        }

        private static void ShowTrafficThresholdsMessage(Coordinate clickCoord, Point clickpoint, bool allowBack)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(223339), StringTable.Lookup(300141), iMessageBox.Buttons.OK);
            // Reopens at dragStartPoint rather than at clickpoint, the point where the item inside
            // the menu was clicked.
            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, dragStartPoint, allowBack);
        }

        private static void ShowTrafficAlertDistanceMenu(Coordinate clickCoord, Point clickpoint, bool allowBack)
        {
            // Offers five fixed distances in nautical miles. If the stored distance is not one of
            // them, no radio item is marked.
            PopupMenu menu = new PopupMenu(StringTable.Lookup(300116), clickCoord, clickpoint, null);
            AddTrafficAlertDistanceItem(menu, 2);
            AddTrafficAlertDistanceItem(menu, 3);
            AddTrafficAlertDistanceItem(menu, 5);
            AddTrafficAlertDistanceItem(menu, 7);
            AddTrafficAlertDistanceItem(menu, 10);
            if (allowBack)
            {
                menu.Show(ReturnToTrafficThresholdsWithBack);
            }
            else
            {
                menu.Show(ReturnToTrafficThresholds);
            }
        }

        private static void AddTrafficAlertDistanceItem(PopupMenu menu, int distanceNM)
        {
            bool selected = distanceNM == AppState.AppSettings.TrafficAlertDistanceNM;
            menu.AddItem(distanceNM + StringTable.Lookup(103545), menu.RadioImage(selected), distanceNM, SetTrafficAlertDistance);
            // Highlighting the selected entry lets the current value stand out when the menu
            // opens.
            if (selected)
            {
                menu.HighlightLastItem();
            }
        }

        private static void SetTrafficAlertDistance(Coordinate clickCoord, Point clickpoint, int distanceNM)
        {
            AppState.AppSettings.TrafficAlertDistanceNM = distanceNM;
            AppState.AppSettings.Save();
            // allowBack is worked out again from instrument config mode here, because the menu's
            // own flag is not passed to this handler.
            bool allowBack = !AppState.IsInstrumentConfigMode;
            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, dragStartPoint, allowBack);
        }

        public static void _SetTrafficClearanceThreshold(Coordinate coord, Point mouseLoc, bool allowBack)
        {
            // Clearance ranges are listed from Nearest up to Unlimited.
            PopupMenu menu = new PopupMenu(StringTable.Lookup(300215), coord, mouseLoc, null);
            AddClearanceRangeItem(menu, VisibilityRange.Nearest);
            AddClearanceRangeItem(menu, VisibilityRange.Near);
            AddClearanceRangeItem(menu, VisibilityRange.Moderate);
            AddClearanceRangeItem(menu, VisibilityRange.Far);
            AddClearanceRangeItem(menu, VisibilityRange.Unlimited);
            if (allowBack)
            {
                menu.Show(ReturnToTrafficThresholdsWithBack);
            }
            else
            {
                menu.Show(ReturnToTrafficThresholds);
            }
        }

        private static void AddClearanceRangeItem(PopupMenu menu, VisibilityRange range)
        {
            // Exactly one item is marked when the stored range is one of the five listed values.
            bool selected = range == AppState.AppSettings.TrafficAlertClearanceRange;
            menu.AddItem(TrafficReport.AltRangesDisplay[(int)range], menu.RadioImage(selected), range, SelectClearanceRangeItem);
            if (selected)
            {
                menu.HighlightLastItem();
            }
        }

        private static void SelectClearanceRangeItem(Coordinate clickCoord, Point clickpoint, VisibilityRange range)
        {
            // If the panel refresh succeeds, the panel shows the new value and the thresholds menu
            // is not reopened. Otherwise the menu is reopened at dragStartPoint.
            ApplyClearanceAndAltitudeRange(range);
            if (TrafficAlertPanel.TryRefresh())
            {
                return;
            }
            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, dragStartPoint, !AppState.IsInstrumentConfigMode);
        }

        private static void ApplyClearanceAndAltitudeRange(VisibilityRange range)
        {
            AppState.AppSettings.TrafficAlertClearanceRange = range;
            // Lowering the clearance range below the map altitude threshold also lowers that
            // threshold. This mirrors TrafficMapAltitudeRangeSelected and keeps clearance at or
            // above the map threshold.
            if (range < AppState.AppSettings.TrafficMapAltitudeThreshold)
            {
                AppState.AppSettings.TrafficMapAltitudeThreshold = range;
            }
            AppState.AppSettings.Save();
            TrafficAlertPanel.TryRefresh();
        }

        private static void SetAlertBaseline(Coordinate clickCoord, Point clickpoint, BaselineOption option)
        {
            // The mode is saved first, then the alert store is reloaded for that baseline and the
            // resulting alerts are applied and published. The menu reopens only when the option is
            // enabled.
            AppState.AppSettings.TrafficAlertBaseline = option.Mode;
            AppState.AppSettings.Save();
            AlertSettingsStore.LoadBaseline(option.Mode);
            AppState.AppSettings.SetAlerts(AppState.AppSettings.Alerts);
            Alert.UpdateAlertStore();
            if (option.Enabled)
            {
                // Same 100-pixel left shift, clamped at 0, used when returning to the traffic
                // alerts menu.
                clickpoint.X -= 100;
                if (clickpoint.X < 0)
                {
                    clickpoint.X = 0;
                }
                SettingsMenu_TrafficAlerts(clickpoint);
            }
        }

        private static void ReturnToCollisionAlerts(Coordinate clickCoord, Point clickpoint, Object args)
        {
            SettingsMenu_CollisionAlerts(clickpoint);
        }

        public static void SettingsMenu_CollisionAlerts(Point clickpoint)
        {
            SettingsMenu_CollisionAlerts(clickpoint, ShowAlertsMenu);
        }

        public static void SettingsMenu_CollisionAlerts(Point clickpoint, Action<Point> backMenuMethod)
        {
            // Stores the menu location so that the filter submenu can reopen this menu at the same
            // point.
            obstructionsMenuLocation = clickpoint;
            PopupMenu menu = new PopupMenu(StringTable.Lookup(300186), Coordinate.Null, clickpoint, AppState.MainForm);
            // Each toggle item carries the menu's click point as its argument, so its handler can
            // reopen the menu in the same place.
            menu.AddItem(StringTable.Lookup(300265), CheckImage(AppState.AppSettings.CollisionAlertPopupsEnabled), clickpoint, ToggleCollisionAlertPopups);
            // The popup items are highlighted when they are turned off, which draws attention to
            // disabled alerts.
            if (!AppState.AppSettings.CollisionAlertPopupsEnabled)
            {
                menu.HighlightLastItem();
            }
            menu.AddItem(StringTable.Lookup(300287), CheckImage(AppState.AppSettings.ObstructionAlertPopupsEnabled), clickpoint, ToggleObstructionAlertPopups);
            if (!AppState.AppSettings.ObstructionAlertPopupsEnabled)
            {
                menu.HighlightLastItem();
            }
            menu.AddItem(StringTable.Lookup(300249), StringTable.Lookup(173133), SettingsMenu_ElevationHighlights);
            menu.AddItem(StringTable.Lookup(300844), menu.ForwardImgPath, CollisionAlerts_SetAirportZoneMode);
            menu.AddItem(StringTable.Lookup(300816) + AppState.AppSettings.Alerts.Baseline.ToString() + StringTable.Lookup(36853), menu.ForwardImgPath, ShowBaselineMenu);
            menu.AddItem(StringTable.Lookup(300899), menu.CheckImage(AppState.AppSettings.EnlargedObstructionIcons), clickpoint, ToggleEnlargedObstructionIcons);
            // Passing this method as the back method makes the obstruction filter menu return to
            // the collision alerts menu.
            AddFilterObstructionsOption(menu, SettingsMenu_CollisionAlerts, obstructionsMenuLocation);
            menu.Show(backMenuMethod);
        }

        /// <summary>
        /// Besides adding the item, this records the back method and location in shared fields that
        /// ShowFilterObstructionsMenu and SetFilterObstructions read later. It must therefore run
        /// before either of them.
        /// </summary>
        public static void AddFilterObstructionsOption(PopupMenu menu, Action<Point> prevMenuMethod, Point prevMenuLoc)
        {
            String text = "";
            int filterAmount;
            obstructionsMenuLocation = prevMenuLoc;
            filterBackMethod = prevMenuMethod;
            filterAmount = AppState.AppSettings.FilterObstructions;
            // A value of 0 or below means filtering is off, and the label gets no suffix. A
            // positive value adds the height to the label and sets its check mark.
            if (filterAmount > 0)
            {
                text = StringTable.Lookup(48355) + filterAmount + StringTable.Lookup(300920);
            }
            menu.AddItem(StringTable.Lookup(300924) + text, menu.CheckImage(filterAmount > 0), ShowFilterObstructionsMenu);
        }

        private static void ShowFilterObstructionsMenu(Coordinate clickCoord, Point clickpoint, Object args)
        {
            PopupMenu menu = new PopupMenu(StringTable.Lookup(300966), Coordinate.Null, clickpoint, AppState.MainForm);
            bool noFilter = AppState.AppSettings.FilterObstructions <= 0;
            // The "no filter" entry stores 0. Any stored value of 0 or below counts as off.
            menu.AddItem(StringTable.Lookup(300880), menu.RadioImage(noFilter), 0, SetFilterObstructions);
            if (noFilter)
            {
                menu.HighlightLastItem();
            }
            // Fixed height choices. If the stored value is not 0 or one of these, no radio item is
            // marked.
            AddFilterObstructionsOptions(menu, new int[] { 50, 100, 200, 300, 400, 500 });
            menu.Show(filterBackMethod);
        }

        private static void AddFilterObstructionsOptions(PopupMenu menu, params int[] wallHeights)
        {
            foreach (int wallHeight in wallHeights)
            {
                bool selected = AppState.AppSettings.FilterObstructions == wallHeight;
                menu.AddItem(StringTable.Lookup(300934) + wallHeight + StringTable.Lookup(300945), menu.RadioImage(selected), wallHeight, SetFilterObstructions);
                if (selected)
                {
                    menu.HighlightLastItem();
                }
            }
        }

        static void SetFilterObstructions(Coordinate clickCoord, Point clickpoint, int wallHeight)
        {
            // The message appears only when filtering goes from off to on, not when one height is
            // changed to another or filtering is turned off.
            if (AppState.AppSettings.FilterObstructions <= 0 && wallHeight > 0)
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(300948), StringTable.Lookup(300798), iMessageBox.Buttons.OK);
            }
            AppState.AppSettings.FilterObstructions = wallHeight;
            AppState.AppSettings.Save();
            // Marking the obstruction layer's query as dirty makes it query again with the new
            // height. This is skipped when no layer instance exists.
            if (Obstruction.Layer.Instance != null)
            {
                Obstruction.Layer.Instance.IsQueryDirty = true;
            }

            if (EFIS.Instance.IsActive && EFIS.Instance.RebuildContent != null)
            {
                EFIS.Instance.RebuildContent();
            }
            // Returns through the back method and location stored by AddFilterObstructionsOption.
            filterBackMethod(obstructionsMenuLocation);
        }

        /// <summary>
        /// The item argument is the point where the collision menu was opened, and the menu is
        /// reopened there rather than at the item's click point.
        /// </summary>
        static void ToggleEnlargedObstructionIcons(Coordinate clickCoord, Point clickpoint, Point collisionMenuPoint)
        {
            AppState.AppSettings.EnlargedObstructionIcons = !AppState.AppSettings.EnlargedObstructionIcons;
            AppState.AppSettings.Save();
            SettingsMenu_CollisionAlerts(collisionMenuPoint);
        }

        private static void ShowBaselineMenu(Coordinate clickCoord, Point clickpoint, Object args)
        {
            // The current baseline is shown wrapped in asterisks; for example, with Moderate
            // selected, the labels read Relaxed, *Moderate* and Strict.
            Func<BaselineMode, string> textMethod = (BaselineMode mode)
                => (mode == AppState.AppSettings.Alerts.Baseline ? "*" + mode.ToString() + "*" : mode.ToString());
            // All three options are built as enabled, so a choice here always returns to a menu.
            bool enabled = true;
            PopupMenu baselineMenu = new PopupMenu(StringTable.Lookup(300186), Coordinate.Null, clickpoint, AppState.MainForm);
            baselineMenu.AddItem(StringTable.Lookup(299302), textMethod(BaselineMode.Relaxed), new BaselineOption(BaselineMode.Relaxed, enabled), ApplyCollisionBaseline);
            baselineMenu.AddItem(StringTable.Lookup(299324), textMethod(BaselineMode.Moderate), new BaselineOption(BaselineMode.Moderate, enabled), ApplyCollisionBaseline);
            baselineMenu.AddItem(StringTable.Lookup(299279), textMethod(BaselineMode.Strict), new BaselineOption(BaselineMode.Strict, enabled), ApplyCollisionBaseline);
            baselineMenu.Show(SettingsMenu_CollisionAlerts);
        }

        /// <summary>
        /// The clickpoint argument is ignored, and the airport zone menu opens at the stored
        /// airportZoneLocation.
        /// </summary>
        public static void SettingsMenu_SetAirportZoneMode(Point clickpoint)
        {
            CollisionAlerts_SetAirportZoneMode(Coordinate.Null, airportZoneLocation, null);
        }
        #endregion
    }
}
