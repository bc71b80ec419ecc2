/*
 * Shows a dialog naming a device, with a remember toggle plus Cancel and OK buttons. The
 * constructor stores the device strings before building the layout, because the label text uses
 * the device name. OK sets FlightPlan.SharedFlightPlanSourceDevice from the toggle, while Cancel
 * leaves it alone.
 */
using System;
using System.Drawing;

using lorriRo;

internal class SharedDeviceDialog : FormBase
{
    private ToggleImageButton rememberToggle;
    /// <summary>
    /// Starts true, so the toggle is shown checked.
    /// </summary>
    private bool rememberChoice = true;

    private string deviceName;

    private string deviceInfo;

    private string deviceKey;

    public SharedDeviceDialog(string deviceName, string deviceInfo, string deviceKey)
    {
        this.deviceName = deviceName;
        this.deviceInfo = deviceInfo;
        this.deviceKey = deviceKey;
        // Must run after the fields are set, since the label reads deviceName.
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        this.AddFormBase(0, 0, 460, 325, StringTable.Lookup(136936));
        this.ShowTitleBar();

        int x = 10;
        int y = TitleBar.Bottom + 5;

        // The label is 120 high, and the next control starts 10 below the label's Bottom rather than
        // at a fixed offset.
        LabelLayer label = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(135459) + deviceName + StringTable.Lookup(43156), new Rectangle(x, y, Width - 20, 120), 0, FontScaling.Font16Regular, null, null));
        label.ifu = false;
        y = label.Bottom + 10;

        rememberToggle = this.AddControl<ToggleImageButton>(new ToggleImageButton(StringTable.Lookup(136956), new Rectangle(x, y, 400, 50)));
        rememberToggle.IsChecked = rememberChoice;

        y += 70;
        // The width minus 30 covers the 10 px side margins and the 10 px gap; with the 460 width
        // set above, (460 - 30) / 2 = 215 per button.
        int buttonWidth = (Width - 30) / 2;

        AddButton(StringTable.Lookup(136912), x, y, buttonWidth, new Action<ControlBase, Point>(OnCancelClicked));
        x += buttonWidth + 10;
        AddButton(StringTable.Lookup(136919), x, y, buttonWidth, new Action<ControlBase, Point>(OnOkClicked)).zwo = true;

        base.FinishLayout();
    }


    private void OnOkClicked(ControlBase sender, Point location)
    {
        this.rememberChoice = this.rememberToggle.IsChecked;
        // An unchecked toggle clears any stored device key to null instead of keeping the old one.
        FlightPlan.SharedFlightPlanSourceDevice = this.rememberChoice ? this.deviceKey : null;
        this.DialogResult = iDialogResult.OK;
        this.Close();
    }

    private void OnCancelClicked(ControlBase sender, Point location)
    {
        this.DialogResult = iDialogResult.Cancel;
        this.Close();
    }
}
