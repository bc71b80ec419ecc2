/*
 * Drives the popup menus for custom location groups. One menu lists every group with a visibility
 * check and a Delete button; group actions delete, rename, or move a group's locations into
 * another group. The handlers share static state. AutoDisplayMenuPoint holds where the group menu
 * was opened so it can be reopened after an action, and SourceGroupName carries the chosen source
 * group from HandleGroupAction to MoveLocationsToGroup. Changes go through Controller.Instance and
 * Group.Save, and Group.LastEditedGroupName picks which row is highlighted when the menu is
 * rebuilt. A nested adapter maps the map's throbbing opacity onto a 0 to 100 control.
 */
namespace lorriRo.Application;

using System;
using System.Drawing;
using Alerting;
using lorriRo.Data;
using static Data.CustomLocation;

//**********************************************************************************************
//////////////////////////////////////////////////////////////////////////////////////////////
//////////////////////////////////////////////////////////////////////////////////////////////
//**********************************************************************************************

public partial class MainMenuController
{
   //=============================================================================================
   //=============================================================================================
   //=============================================================================================
   static void HandleGroupAction(Coordinate l, Point p, Group group)
   {
      // SelectedAction is set elsewhere before this handler runs; any value not matched below is
      // only logged.
      switch(SelectedAction)
      {
         //------------------------------------------------------------------------------------------
         case iApp.DeleteCustomLocationGroupClick:

            // Chooses which button the following dialog highlights.
            iMessageBox.HighlightButtonIndex = 2;

            if (iMessageBox.ShowModal(null,
               iApp.DoYouWantToDeleteCustomLocationGroup+group.GetDisplayName()+CommonStrings.Question,
               iApp.DeleteCustomLocationsGroupHeader, iMessageBox.Buttons.YesNo,
               CommonStrings.YesCapital, CommonStrings.NoCapital) == iDialogResult.Yes)
            {
               // The group is removed only on Yes, but the actions menu is reopened either way.
               Controller.Instance.RemoveGroup(group.Name);
            }

            ShowGroupActionsMenu(AutoDisplayMenuPoint);
            break;

         //------------------------------------------------------------------------------------------
         case iApp.RenameCustomLocationGroupClick:

            // The default group and the example group are refused with a message and the menu is
            // not reopened; every other group gets the name prompt.
            if (group != Group.Default && group.Name != Group.ExampleGroupName)
            {
               string s = AppServices.AppSettings.PromptForText(null, iApp.EnterNewCustomLocationsGroupName,
                  iApp.RenameCustomLocationsGroupPrompt, group.Name);

               // Validity is checked before emptiness, so an empty string that passes IsValidName
               // leaves without a message and without reopening the menu.
               if (Group.IsValidName(s))
               {
                  if (!string.IsNullOrEmpty(s))
                  {
                     // A name already in use is rejected with a message, after which the actions
                     // menu is still reopened below.
                     if (!Controller.Instance.DoesGroupExist(s))
                     {
                        group.Name = s;

                        // Each location's GroupName is updated to the new name so the locations
                        // keep matching their renamed group.
                        foreach (CustomLocation cl in group.Locations)
                           cl.GroupName = s;

                        group.Save();
                        Group.LastEditedGroupName = group.Name;
                     }
                     else
                     {
                        iMessageBox.ShowModal(null, iApp.AlreadyHaveCustomLocationsGroup + s + P.Period, iApp.CreateGroupHeader, iMessageBox.Buttons.OK);
                     }
                  }
                  else
                     break;
               }
               else
               {
                  Group.ShowBadGroupNameWarning(s);
                  break;
               }
            }
            else
            {
               iMessageBox.ShowModal(null, iApp.CantDeleteDefaultGroup, iApp.MoveCustomLocationGroupHeader, iMessageBox.Buttons.OK);
               break;
            }

            // Reached only after a successful rename or the duplicate-name message; every other
            // path breaks out earlier.
            ShowGroupActionsMenu(AutoDisplayMenuPoint);
            break;

         //------------------------------------------------------------------------------------------
         case iApp.MoveCustomLocationGroupClick:

            // The target menu lists every group except the source, so a group cannot be moved into
            // itself.
            PopupMenu pm = new (iApp.MoveCustomLocationsToGroup, l, p);

            foreach (Group g in Controller.Instance.AllGroups)
            {
               if (g != group)
                  pm.AddItem(g.GetDisplayName(), null, g, MoveLocationsToGroup);
            }

            // Stored because the menu callback MoveLocationsToGroup receives only the target
            // group, not the source.
            SourceGroupName = group.Name;
            pm.Show();
            break;

         //------------------------------------------------------------------------------------------
         default:
            Log.Error(iApp.UnknownCustomLocations, SelectedAction);
            break;
      }
   }

   //=============================================================================================
   //=============================================================================================
   //=============================================================================================
   static void MoveLocationsToGroup(Coordinate l, Point p, Group newGroup)
   {
      // The source is looked up by the name stored when the move menu was built; if no group has
      // that name, the move is logged and abandoned.
      Group oldGroup = Controller.Instance.GetGroupByName(SourceGroupName);

      if (oldGroup == null)
      {
         Log.Error("Move Locations: old group {0} doesn't exist!", SourceGroupName);
         return;
      }

      iMessageBox.HighlightButtonIndex = 2;

      // Any answer other than Yes cancels before anything is changed.
      if (iMessageBox.ShowModal(null,
         iApp.DoYouWantToMoveAllLocationsOnGroup + SourceGroupName + iApp.ToGroup0 + newGroup.Name
            + CommonStrings.Question,
         iApp.MoveCustomLocationGroupHeader,
         iMessageBox.Buttons.YesNo, iApp.MoveCustomLocationGroupClick,
         iApp.NoAndRemove) != iDialogResult.Yes)
         return;

      // Each location is retagged with the target's name and appended to it. Then the source is
      // emptied and removed, and only the target is saved.
      foreach (CustomLocation cl in oldGroup.Locations)
      {
         cl.GroupName = newGroup.Name;
         newGroup.Locations.Add(cl);
      }

      oldGroup.Locations.Clear();
      Controller.Instance.RemoveGroup(oldGroup.Name);
      newGroup.Save();
      Group.LastEditedGroupName = newGroup.Name;

      ShowGroupActionsMenu(AutoDisplayMenuPoint);
   }

   static void OpenLinkAsync(Coordinate l, Point p, string g)
   {
      // Deferred to the next tick, so the dialog opens after the current menu callback has
      // returned.
      Platform.Instance.ExecuteOnNextTick(() => AppServices.AppSettings.ShowCustomLocationsDialog(AppState.MainForm, null, g));
   }

   //=============================================================================================
   //=============================================================================================
   //=============================================================================================
   public static void SetCustomLocationGroupVisibilities(Point clickPoint)
   {
      // Remembered so later handlers can reopen this menu at the same point.
      AutoDisplayMenuPoint = clickPoint;

      // With zero or one group there is nothing to choose between, so the editor opens directly.
      if (Controller.Instance.AllGroups.Count <= 1)
      {
         EditCustomLocations(clickPoint);
         return;
      }

      PopupMenu pm = new (iApp.ShowCustomLocationGroups,
         Coordinate.Null, clickPoint);

      foreach (Group g in Controller.Instance.AllGroups)
      {
         const int DELETE_BUTTON_WIDTH = 90;
         const int DELETE_BUTTON_HEIGHT = 10;

         // The label is the name followed by the location count in parentheses, and the check
         // image shows visibility. Selecting the row toggles visibility rather than opening the
         // group.
         pm.AddItem(g.Name + P.Sp0Paren + g.Locations.Count + P.ParenSp, pm.CheckImage(g.IsVisible), g, ToggleGroupVisibility);

         if (g.Name == Group.LastEditedGroupName)
            pm.HighlightLastItem();

         // Fixed width of 90, with height 10 less than the menu's row height so the button fits
         // inside the row.
         var deleteButton = new PushButton(CommonStrings.Delete,
            new Rectangle(0, 0, DELETE_BUTTON_WIDTH, pm.RowHeight - DELETE_BUTTON_HEIGHT));

         // The Tag carries the group to HandleGroupMenuSelected, which reads it back with an
         // as-cast.
         deleteButton.Clicked += HandleGroupMenuSelected;
         deleteButton.Tag = g;
         pm.AddControlToLastItem(deleteButton);
      }

      // The last row creates a new group instead of acting on an existing one.
      pm.AddItem(iApp.CreateCustomLocationGroup, null,
         EditCustomLocationsHandler);

      pm.Show();
   }

   //=============================================================================================
   //=============================================================================================
   //=============================================================================================
   static void HandleGroupMenuSelected(ControlBase b, Point p)
   {
      // The menu is closed first, so the dialogs below are not opened over it.
      PopupMenu.CloseActiveInstance();
      var group = b.Tag as Group;

      if (group == null)
         return;

      // Only an empty, non-default group gets the delete prompt. Groups with locations, the
      // default group, and a No answer all fall through to the locations dialog for that group.
      if (group.Locations.Count == 0 && group != Group.Default)
      {
         iMessageBox.HighlightButtonIndex = 2;

         switch (iMessageBox.ShowModal(null, CommonStrings.DoYouWantToDeleteCustomLocationsGroup + group.Name + CommonStrings.AndItsNLocations, 
                   iApp.DeleteLocationGroupCaption, iMessageBox.Buttons.YesNo,
                   CommonStrings.YesCapital, CommonStrings.NoCapital))
         {
            case iDialogResult.Yes:
               Controller.Instance.RemoveGroup(group.Name);
               return;

            default:
               break;
         }
      }

      AppServices.AppSettings.ShowCustomLocationsDialog(AppState.MainForm, null, group.Name);
   }

   //=============================================================================================
   //=============================================================================================
   //=============================================================================================
   static void ToggleGroupVisibility(Coordinate l, Point p, Group group)
   {
      // Hiding a group records it as last edited, so its row is highlighted when the menu is
      // rebuilt; showing a group does not.
      if (group.IsVisible)
      {
         Group.LastEditedGroupName = group.Name;
         Controller.Instance.HideGroup(group.Name);
      }
      else
         Controller.Instance.ShowGroup(group.Name);

      // Rebuilds the menu at the remembered point so the check marks reflect the new state.
      SetCustomLocationGroupVisibilities(AutoDisplayMenuPoint);
   }

   //=============================================================================================
   //=============================================================================================
   //=============================================================================================
   internal class MousePositionProvider
   {
      /// <summary>
      /// Read from the platform on every access; the value is not cached.
      /// </summary>
      public static Point CurrentMousePosition => Platform.Instance.MousePosition;
   }

   //=============================================================================================
   //=============================================================================================
   //=============================================================================================
   struct BaselineOption
   {
      /// <summary>
      /// Pairs a baseline mode with whether that option is enabled.
      /// </summary>
      public BaselineMode Mode;
      public bool Enabled;

      public BaselineOption(BaselineMode modeLevel, bool enabled)
      {
         Mode = modeLevel; Enabled = enabled;
      }
   }

   //===========================================================================================

   class MapOpacityControl : IHasOpacity
   {
      /// <summary>
      /// Maps the 0 to 256 scale onto this control at half strength: 256 gives 50 and 128 gives 25.
      /// SetOpacity uses the inverse scale, so values round-trip: 40 is stored as 204, which reads
      /// back as 39.84 and rounds to 40.
      /// </summary>
      public static int ComputeThrobbingOpacity()
      {
         return (int)Math.Round(AppState.Map.CurrentMap.ThrobbingOpacity256*50/256.0);
      }

      public bool CanInvertColors => false;
      public bool AreColorsInverted => false;
      public void InvertColors() { }
      /// <summary>
      /// On close the current value is clamped to 30 through 80 and reapplied, so 10 becomes 30 and
      /// 95 becomes 80.
      /// </summary>
      public void OnOpacityFormClosed()  { SetOpacity(MathUtil.Clamp(Opacity, 30, 80)); }

      public bool IsActive => true;
      public int Opacity => ComputeThrobbingOpacity();

      public string GetCaption() => iApp.MapThrobOpacity;

      public int MinOpacity => 0;
      public int MaxOpacity => 100;

      //=======================================================================================
      // Opacity should be between 0 and 100.
      //=======================================================================================
      public void SetOpacity(int opacity)
      {
         // A control value of 50 gives op 1.0, which stores 256; a value of 100 gives 2.0, which
         // stores 512.
         float op = opacity * 0.02f;
         // Only the first throbbing factor is used, taken from the night table when night mode is
         // on.
         int alertFactorThrobbing = AppState.IsNightMode ? AppState.Map.CurrentMap.ThrobbingFactorsNight[0] : AppState.Map.CurrentMap.ThrobbingFactors[0];

         AppState.Map.CurrentMap.ThrobbingOpacity256 = (int)(op*256.0f);
         // The overlay alpha scales that factor by op. For example, opacity 25 gives op 0.5, and
         // with a factor of 200 the alpha is 100.
         AppState.Map.CurrentMap.ElevationsOverlayLayer.AlphaFactor = (int)Math.Round(op*alertFactorThrobbing);

         // Marks the map as changed so the new opacity takes effect.
         AppState.Map.SetMapChanged(StringTable.Lookup(42650));
      }
   }
}
