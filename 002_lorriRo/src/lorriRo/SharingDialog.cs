/*
 * Shows a dialog that asks whether to share the active flight plan with other devices. The
 * toggle's last choice is kept in a static field, so each new dialog opens with it. Only the share
 * button sends the plan.
 */
using System;
using System.Drawing;
using System.Linq;

namespace lorriRo
{
  internal class SharingDialog : FormBase
  {
    /// <summary>
    /// Static, so the choice lasts across dialog instances for the life of the process; it starts
    /// as true.
    /// </summary>
    private static bool shareToOtherDevices = true;
    private ToggleImageButton shareToggle;
    public SharingDialog()
    {
      BuildLayout();
    }
    private void BuildLayout()
    {
      this.AddFormBase(0, 0, 460, 265, StringTable.Lookup(132698));
      this.ShowTitleBar();
      var left = 10;
      var top = this.TitleBar.Bottom + 5;
      var label = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(132736), new Rectangle(left, top, base.Width - 20, 60), 0, FontScaling.Font16Regular, null, null));
      label.ifu = false;
      top = label.Bottom + 10;
      this.shareToggle = this.AddControl<ToggleImageButton>(new ToggleImageButton(StringTable.Lookup(132781), new Rectangle(left, top, 400, 50)));
      this.shareToggle.IsChecked = SharingDialog.shareToOtherDevices;
      top += 70;
      // The two buttons split the width after 10-pixel margins and a 10-pixel gap. With a form
      // width of 460, each button is 215 wide.
      var width = (base.Width - 30) / 2;
      this.AddButton(StringTable.Lookup(56644), left, top, width, new System.Action<ControlBase, Point>(this.OnCancelClicked));
      left = left + (width + 10);
      this.AddButton(StringTable.Lookup(132805), left, top, width, new System.Action<ControlBase, Point>(this.OnShareClicked)).zwo = true;
      base.FinishLayout();
    }
    private void OnShareClicked(ControlBase sender, Point point)
    {
      this.DialogResult = lorriRo.iDialogResult.OK;
      // The toggle state is saved for the next dialog and published to FlightPlan before the share
      // starts.
      SharingDialog.shareToOtherDevices = this.shareToggle.IsChecked;
      lorriRo.FlightPlan.IsSharingToOtherDevicesNow = this.shareToggle.IsChecked;
      lorriRo.Data.DataSharing.Instance.ShareFlightPlan(AppState.ActiveFlightPlan, true);
      this.Close();
    }
    private void OnCancelClicked(ControlBase sender, Point point)
    {
      this.DialogResult = lorriRo.iDialogResult.Cancel;
      // Cancelling clears the sharing flag but leaves the remembered toggle choice unchanged.
      lorriRo.FlightPlan.IsSharingToOtherDevicesNow = false;
      this.Close();
    }
  }
}
