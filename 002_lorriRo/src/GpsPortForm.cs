/*
 * A dialog that lists the machine's serial port names and lets the user choose which one the GPS
 * receiver uses. Init builds the port list, three grouped choice items, an optional NMEA button
 * and a Close button, then starts a two-second timer that re-reads the port names. Picking a list
 * entry runs UpdateSelection, which shows the choice items and activates the one describing that
 * port: the GPS's current port, a built-in port or any other. Picking a choice item other than the
 * current one moves the GPS to the selected port and saves it.
 */
using System;
using System.Drawing;
using System.Linq;
using lorriRo;
using lorriRo.SerialDevices;

internal class GpsPortForm : FormBase
{
    private SelectableList<string> funToggleList1;
    private PushButton btnClose;
    private ITimer refreshTimer;
    private MenuItem.MenuGroup portGroup;
    private MenuItem builtInPortItem;
    private MenuItem externalPortItem;
    private MenuItem currentPortItem;
    private string[] builtinPorts;
    private string currentPort;
    private bool updating;

    public GpsPortForm(IForm owner)
    {
        Owner = owner;
        Init();

    }
    private void Init()
    {
        const int leftSpace = 10;
        const int topSpace = 5;
        const int height = 478;
        AddFormBase(0, 0, 460, height, StringTable.Lookup(172674));
        AddTitleBarDragHandle();

        int x = leftSpace;
        int y = TitleBar.MainMenuHeight + topSpace;

        this.ControlCreate<LabelLayer>(new LabelLayer(StringTable.Lookup(172608), new Rectangle(x, y, 300, 30), 0, FontScaling.Font13Bold, null, null));
        y += 35;

        funToggleList1 = new SelectableList<string>(this, x, y, 140, 200);
        funToggleList1.ContentChanged += funToggleList1_funToggle;
        funToggleList1.itemHeightOverride = 40;
        // The list becomes the content panel, which UpdateSelection asks to redraw after changing
        // the choice items.
        ContentPanel = funToggleList1;

        portGroup = new MenuItem.MenuGroup(StringTable.Lookup(172725));
        portGroup.SelectionChanged += portGroup_SelectionChanged;

        // The choice items sit in a column 60 pixels right of the list, 50 pixels apart, and stay
        // hidden until a port is selected.
        x = funToggleList1.Right + 60;
        builtInPortItem = this.ControlCreate<MenuItem>(new MenuItem(portGroup, StringTable.Lookup(172628), new Rectangle(x, y, 260, 30)));
        builtInPortItem.Enable = false;
        builtInPortItem.Visible = false;

        y += 50;
        externalPortItem = this.ControlCreate<MenuItem>(new MenuItem(portGroup, StringTable.Lookup(172653), new Rectangle(x, y, 260, 30)));
        externalPortItem.Enable = false;
        externalPortItem.Visible = false;

        y += 50;
        currentPortItem = this.ControlCreate<MenuItem>(new MenuItem(portGroup, StringTable.Lookup(172713), new Rectangle(x, y, 260, 30)));
        currentPortItem.Enable = false;
        currentPortItem.Visible = false;

        x = leftSpace;
        y = funToggleList1.Bottom + 10;
        // This button appears only while NMEA output is disabled, and it pushes the Close button
        // down below itself.
        if (AppState.AppSettings.DisableNMEAOutput)
        {
            PushButton btnNmeaOutput = this.ControlCreate<PushButton>(new PushButton(StringTable.Lookup(172697), x, y, Width - 2 * x));
            btnNmeaOutput.MouseClick += btnNmeaOutput_MouseClick;
            y = btnNmeaOutput.Bottom + 10;
        }
        // If Width is the 460 given to AddFormBase, panelWidth is (460 - 30) / 2 = 215. The Close
        // button then starts at 460 - 215 - 10 = 235, leaving a 10-pixel right margin.
        int panelWidth = (Width - 30) / 2 ;
        btnClose = CreateButton(StringTable.Lookup(56644), Width - panelWidth - 10, y, panelWidth, BtnSave_mc);
        // Every 2000 ms the port names are read again, so adapters plugged in or removed while the
        // dialog is open show up in the list.
        StartTimer(true, 2000, refreshTimer_Tick);
        RefreshPorts();
        base.UpdateLayout();
        builtinPorts = UsbSerialPorts.GetBuiltinPorts().ToArray();
        currentPort = AppState.DisplayState.GpsPort;
    }

    void btnNmeaOutput_MouseClick(ControlBase c, Point p)
    {
        // Only OK re-enables NMEA output. The setting is saved before the restart so the new
        // process starts with it.
        if (iMessageBox.ShowModal(null, StringTable.Lookup(172780), StringTable.Lookup(175371), iMessageBox.Buttons.OKCancel) == iDialogResult.OK)
        {
            AppState.AppSettings.DisableNMEAOutput = false;
            AppState.AppSettings.Save();
            Platform.Instance.RestartApplication();
        }
    }
    
    void funToggleList1_funToggle(SelectableList<string> list)
    {
        UpdateSelection();
    }

    /// <summary>
    /// A picked port that isn't the GPS's becomes its port: the GPS reconnects on it and the port
    /// is kept for the next start (as NmeaReceiver moves the GPS to a better receiver).
    /// </summary>
    void portGroup_SelectionChanged(MenuItem item)
    {
        string selected = funToggleList1.SelectedItem;
        // Nothing happens without a selected list entry, and picking the current-port item never
        // reconnects anything.
        if (item == null || item == currentPortItem || string.IsNullOrEmpty(selected))
            return;
        AppState.Gps.Disconnect();
        AppState.Gps.PortName = selected;
        AppState.Gps.Connect();
        AppState.DisplayState.GpsPort = selected;
        AppState.DisplayState.Save();
        // Marks the newly saved port as current, matching what UpdateSelection would now show for
        // it.
        currentPortItem.ActivateInGroup();
    }

    private void RefreshPorts()
    {
        try
        {
            string[] ports = SmartSerialPort.GetAllPortNames();
            // The list is rebuilt only when the number of ports changes. A change that keeps the
            // count, such as one port swapped for another, leaves the list as it is.
            if (ports.Length != funToggleList1.items.Count)
            {
                funToggleList1.items.Clear();
                foreach (string port in ports)
                {
                    var entry = new SelectableList<string>.Entry2() { Text = port, Value = port };
                    funToggleList1.items.Add(entry);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure while reading port names is logged and the previous list is kept.
            Log.Error(StringTable.Lookup(175468), ex);
        }
    }

    private void UpdateSelection()
    {
        string selected = funToggleList1.SelectedItem;
        updating = true;
        if (string.IsNullOrEmpty(selected))
        {
            currentPortItem.Visible = false;
            builtInPortItem.Visible = false;
            externalPortItem.Visible = false;
        }
        else
        {
            currentPortItem.Visible = true;
            builtInPortItem.Visible = true;
            externalPortItem.Visible = true;
            // The saved GPS port is checked first. A built-in port that is also the current one
            // therefore shows as current, not as built-in.
            if (AppState.DisplayState.GpsPort == selected)
            {
                currentPortItem.ActivateInGroup();
            }
            else if (UsbSerialPorts.GetBuiltinPorts().Contains(selected))
            {
                builtInPortItem.ActivateInGroup();
            }
            else
            {
                externalPortItem.ActivateInGroup();
            }
        }
        updating = false;
        // Asks for a render and a redraw so the changed visibility and activation appear on
        // screen.
        ContentCanvas.RequestRender(StringTable.Lookup(175522));
        ContentPanel.RequestRedraw(StringTable.Lookup(175522));
    }

    private void refreshTimer_Tick(object sender, EventArgs e)
    {
        RefreshPorts();
    }

    private void BtnSave_mc(ControlBase arg1, Point arg2)
    {
        this.Close();
    }

    private void btnSave_mc(ControlBase arg1, Point arg2)
    {
        iDialogResult result = iMessageBox.ShowModal(this, StringTable.Lookup(175546), StringTable.Lookup(175582), iMessageBox.Buttons.YesNo);
        if (result == iDialogResult.Yes)
        {
            AppState.AppSettings.Save();
            this.Close();
        }
    }
}
