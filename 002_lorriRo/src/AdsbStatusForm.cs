/*
 * Shows a status window for the ADS-B receiver link: a device line, a connection line, and seven
 * rows that each pair a colored indicator image with a counter label. The constructor lays out the
 * controls and starts a 250 ms timer. On each tick the form reads the shared AdsbDevice.Stats and
 * AdsbController.Instance state, rewrites the label texts, and gives each row a green image, a red
 * image, one of three yellow frames, or no image. Changes set _needsRedraw, and at most one render
 * request is made per tick. A popup menu lets the user pick a receiver brand, restart the link,
 * open settings or toggle raw logging, and a brand change saves the setting and reinitializes the
 * controller.
 */
using System;
using System.IO;
using System.Drawing;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.SerialDevices;

internal class AdsbStatusForm : FormBase
{
    #region Static Fields

    protected static lorriRo.UIStyle HeaderStyle = new lorriRo.UIStyle(FontScaling.Font16Bold, iColors.UI.InfoForms.HeaderText, ThemeBrush.GetOrCreateFromIColor(iColors.UI.InfoForms.HeaderBackground));
    protected static lorriRo.UIStyle ValueStyle = new lorriRo.UIStyle(FontScaling.Font16Bold, iColors.UI.InfoForms.DataText, ThemeBrush.GetOrCreateFromIColor(iColors.UI.InfoForms.DataBackground));
    protected static lorriRo.UIStyle LabelStyle = new lorriRo.UIStyle(FontScaling.Font13Regular, iColors.UI.InfoForms.LabelText, ThemeBrush.GetOrCreateFromIColor(iColors.UI.InfoForms.LabelBackground));
    protected static lorriRo.UIStyle DetailStyle = new lorriRo.UIStyle(FontScaling.Font14Bold, iColors.UI.InfoForms.DataText, ThemeBrush.GetOrCreateFromIColor(iColors.UI.InfoForms.DataBackground));

    /// <summary>
    /// Shared by every instance and loaded by the first constructor that runs; a null value here is
    /// also what marks the set as not yet loaded.
    /// </summary>
    static private Bitmap greenBitmap;

    static private Bitmap redBitmap;

    /// <summary>
    /// Three warning frames; SetIndicator picks one by the current second, so a yellow row cycles
    /// through them once every three seconds.
    /// </summary>
    static private Bitmap[] yellowBitmaps;
    #endregion

    /// <summary>
    /// Set in OnEnter and cleared in OnExit only while it still points at this form.
    /// </summary>
    public static AdsbStatusForm Current { get; private set; }

    /// <summary>
    /// Container for all rows; each row is placed with a Y offset that starts at 0 inside it.
    /// </summary>
    private OutlinedLayer _grid;

    private LabelLayer _adsbTextDevice;
    private LabelLayer _adsbTextConnection;
    private LabelLayer _adsbTextTowerCount;
    private ImageLayer2 _indicatorADSB;
    private ImageLayer2 _indicatorOwnship;
    private ImageLayer2 _indicatorTowers;
    private ImageLayer2 _indicatorTraffic;
    private ImageLayer2 _indicatorWeather;
    private ImageLayer2 _indicatorPackets;
    private ImageLayer2 _indicatorMessages;
    private LabelLayer _adsbTextHeartbeats;
    private LabelLayer _adsbTextOwnshipCount;
    private LabelLayer _adsbTextMessages;
    private LabelLayer _adsbTextPackets;
    private LabelLayer _adsbTextTrafficCount;
    private LabelLayer _adsbTextWeatherCount;

    /// <summary>
    /// Starts true so that the first tick renders; SetIndicator and ConnectionStatistics set it,
    /// and DrawConnectivity clears it after requesting a render.
    /// </summary>
    private bool _needsRedraw = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="AdsbStatusForm"/> class.
    /// </summary>
    /// <param name="Owner">The owner.</param>
    public AdsbStatusForm(lorriRo.IForm Owner)
    {
        this.Owner = Owner;
        LayoutControls();

        // Bitmaps load once per process, and later instances reuse the same objects, which lets
        // SetIndicator compare images by reference.
        if (greenBitmap == null)
        {
            greenBitmap = AdsbBackgroundBitmap(StringTable.Lookup(171956));
            redBitmap = AdsbBackgroundBitmap(StringTable.Lookup(171965));
            yellowBitmaps = new Bitmap[3];
            yellowBitmaps[0] = AdsbBackgroundBitmap(StringTable.Lookup(171910));
            yellowBitmaps[1] = AdsbBackgroundBitmap(StringTable.Lookup(171920));
            yellowBitmaps[2] = AdsbBackgroundBitmap(StringTable.Lookup(171930));
        }
    }

    /// <summary>
    /// Builds the path by joining Constants.ImagesDir and the file name directly. A null load
    /// becomes an exception, so both a null result and a thrown error reach the same catch block.
    /// </summary>
    private static Bitmap AdsbBackgroundBitmap(string arrowFileName)
    {
        string filepath = Constants.ImagesDir + arrowFileName;
        try
        {
            Bitmap bitmap = Bitmaps.LoadFromFile(filepath);
            // LoadFromFile answers a missing or unreadable file with null: that is the failure handled below.
            if (bitmap == null)
                throw new FileNotFoundException(filepath);
            return bitmap;
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(172004), arrowFileName, filepath, ex);
            // Instead of passing the error on, logs it and returns a 42 by 42 bitmap from
            // Bitmaps.Create, so the constructor still fills every slot.
            return Bitmaps.Create(arrowFileName, 42, 42);
        }
    }

    private void LayoutControls()
    {
        // Set the form size based on screen size
        int iWidth = 460;
        // Only the height depends on the compact layout flag: 480 when it is set, 500 otherwise.
        int iHeight = Constants.IsCompactLayout ? 480 : 500;

        AddFormBase(0, 0, iWidth, iHeight, StringTable.Lookup(171558));
        CreateHeader();

        int iDataWidth;
        // With the 460 width this gives 440, and the grid below starts at x 9 and is 441 wide.
        iDataWidth = Width - 20;

        // The grid height subtracts the title bar, one button height and 15 pixels, which leaves
        // the bottom strip free for the buttons placed at Height - PushButton.DefaultSize - 10.
        _grid = Add(new OutlinedLayer(new Rectangle(9, TitleBar.Bottom + 4, iDataWidth + 1, Height - TitleBar.Height - PushButton.DefaultSize - 15), null));
        _grid.OutlinePen = MapStyleCatalog.BlackPen1;
        _grid.OutlinePen = null;

        // Left button, 160 wide, opens the action menu; the right one, 120 wide at Width - 130,
        // closes the form.
        AddButton(StringTable.Lookup(50317), 10, Height - PushButton.DefaultSize - 10, 160, HandleClicked);
        AddButton(StringTable.Lookup(59037), Width - 130, Height - PushButton.DefaultSize - 10, 120, CloseClicked);

        // In the first two rows the caption takes 110 pixels and the value starts at 115; in the
        // indicator rows the image takes the first 45 pixels and the label fills the rest, less 5.
        int col1Width = 110;

        int rInterline = 35;
        int labelLeft = 45;
        int labelWidth = _grid.Width - labelLeft - 5;

        int YPosition = 0;

        _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171584),
            new Rectangle(0, YPosition, col1Width, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );

        // Empty until the first timer tick fills it with the selected brand text.
        _adsbTextDevice = new LabelLayer
        (
            "",
            new Rectangle(col1Width + 5, YPosition, _grid.Width - col1Width - 10, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Bold,
            null,
            null
        );
        _grid.AddLabel(_adsbTextDevice);
        YPosition += rInterline;

        _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171618),
            new Rectangle(0, YPosition, col1Width, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );

        _adsbTextConnection = new LabelLayer
        (
            "",
            new Rectangle(col1Width + 5, YPosition, _grid.Width - col1Width - 10, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Bold,
            null,
            null
        );
        _grid.Add(_adsbTextConnection);
        YPosition += rInterline;

        // Integer division gives a 17 pixel gap that separates the two text rows from the
        // indicator rows.
        YPosition += rInterline / 2;
        // The looked-up text is only the starting caption; ConnectionStatistics replaces it on
        // every tick.
        _adsbTextHeartbeats = _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(33136),
            new Rectangle(labelLeft, YPosition, labelWidth, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );
        // Created with no image, so the slot stays blank until SetIndicator assigns one.
        _indicatorADSB = new ImageLayer2(new Rectangle(0, YPosition, 45, rInterline), null);
        _grid.Add(_indicatorADSB);
        YPosition += rInterline;

        _adsbTextOwnshipCount = _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171594),
            new Rectangle(labelLeft, YPosition, labelWidth, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );
        _indicatorOwnship = new ImageLayer2(new Rectangle(0, YPosition, 45, rInterline), null);
        _grid.Add(_indicatorOwnship);
        YPosition += rInterline;

        _adsbTextTowerCount = _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171538),
            new Rectangle(labelLeft, YPosition, labelWidth, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );
        _indicatorTowers = new ImageLayer2(new Rectangle(0, YPosition, 45, rInterline), null);
        _grid.Add(_indicatorTowers);
        YPosition += rInterline;

        _adsbTextTrafficCount = _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171522),
            new Rectangle(labelLeft, YPosition, labelWidth, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );
        _indicatorTraffic = new ImageLayer2(new Rectangle(0, YPosition, 45, rInterline), null);
        _grid.Add(_indicatorTraffic);
        YPosition += rInterline;

        _adsbTextWeatherCount = _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171626),
            new Rectangle(labelLeft, YPosition, labelWidth, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );
        _indicatorWeather = new ImageLayer2(new Rectangle(0, YPosition, 45, rInterline), null);
        _grid.Add(_indicatorWeather);
        YPosition += rInterline;

        _adsbTextPackets = _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171570),
            new Rectangle(labelLeft, YPosition, labelWidth, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );
        _indicatorPackets = new ImageLayer2(new Rectangle(0, YPosition, 45, rInterline), null);
        _grid.Add(_indicatorPackets);
        YPosition += rInterline;

        _adsbTextMessages = _grid.AddLabel(new LabelLayer
        (
            StringTable.Lookup(171606),
            new Rectangle(labelLeft, YPosition, labelWidth, rInterline),
            ObjectAlignment.Left,
            FontScaling.Font14Regular,
            null,
            null)
        );
        // The last row needs no Y step after it: rows sit at 0, 35, then 87, 122, 157, 192, 227,
        // 262 and 297, ending at 332.
        _indicatorMessages = new ImageLayer2(new Rectangle(0, YPosition, 45, rInterline), null);
        _grid.Add(_indicatorMessages);

        // The layout is finished and UpdateLayout runs only after the timer that drives every
        // refresh has been created.
        MakeTimer(true, 250, OnTimerTick);
        UpdateLayout();
    }

    /// <summary>
    /// Called when the object is removed from the form
    /// </summary>
    protected override void OnExit()
    {
        // The check keeps an older form that closes late from clearing a newer form that has since
        // become Current.
        if (Current == this)
        {
            Current = null;
        }

        base.OnExit();
    }

    /// <summary>
    /// Called when the object is added to the form
    /// </summary>
    protected override void OnEnter()
    {
        Current = this;

        base.OnEnter();
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        // Each tick runs the whole refresh; no data arrives through the event itself.
        DrawConnectivity();
    }

    private void DrawConnectivity()
    {
        // The device line shows the brand chosen in settings, not the type reported by the
        // connected device.
        SetIndicator(null, _adsbTextDevice, StatusLevel.None, Wifi.GetBrandText(AppState.AppSettings.SelectedWifiDevice));

        // Labels are rewritten before the indicators are set, and both happen before the redraw
        // check below.
        ConnectionStatistics();

        // Computed once and passed as the base for ownship, towers, traffic and weather, so those
        // rows go blank while the heartbeat status is not OK and they have no data yet. Packets
        // and messages instead depend on the controller's connection state.
        StatusLevel adsbStatus = GetAdsbStatus();
        SetIndicator(_indicatorADSB, null, adsbStatus, "");
        SetIndicator(_indicatorOwnship, null, GetOwnshipStatus(adsbStatus), "");
        SetIndicator(_indicatorTowers, null, GetTowerStatus(adsbStatus), "");
        SetIndicator(_indicatorTraffic, null, GetTrafficStatus(adsbStatus), "");
        // The weather indicator depends only on NOTAMCount, while the weather label sums several
        // counters.
        SetIndicator(_indicatorWeather, null, GetNotamStatus(adsbStatus), "");
        SetIndicator(_indicatorPackets, null, GetPacketStatus(), "");
        SetIndicator(_indicatorMessages, null, GetMessageStatus(), "");

        // However many rows changed, this makes one render request per tick.
        if (_needsRedraw)
        {
            ContentCanvas.RequestRender(StringTable.Lookup(118071));
            _needsRedraw = false;
        }
    }

    private StatusLevel GetMessageStatus()
    {
        // A disconnected controller blanks the row whatever the counters still hold.
        if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
        {
            return StatusLevel.None;
        }

        // From 100 messages on, the exception ratio decides the color: 200 messages with 5
        // exceptions gives 0.025 and red, while 4 exceptions gives 0.02 and green, because the
        // test is strictly greater.
        if (AdsbDevice.Stats.MessagesReceived >= 100)
        {
            double exceptionRate = AdsbDevice.Stats.ExceptionCount > 0
                ? (double)AdsbDevice.Stats.ExceptionCount / (double)AdsbDevice.Stats.MessagesReceived
                : 0d;
            if (exceptionRate > 0.02)
            {
                return StatusLevel.Difficulty;
            }
            return StatusLevel.OK;
        }

        // Below 100 messages there are too few for a ratio: up to 2 exceptions shows yellow, and
        // more shows red.
        if (AdsbDevice.Stats.ExceptionCount <= 2)
        {
            return StatusLevel.Warning;
        }
        return StatusLevel.Difficulty;
    }

    private StatusLevel GetPacketStatus()
    {
        if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
        {
            return StatusLevel.None;
        }

        // Both good and bad CRC counts add up to the packet total.
        int packetCount = AdsbDevice.Stats.BadCRC + AdsbDevice.Stats.GoodCRC;
        double badRate;
        // The guard avoids dividing by zero before any packet arrives.
        if (packetCount > 0)
        {
            badRate = (double)AdsbDevice.Stats.BadCRC / packetCount;
        }
        else
        {
            badRate = 0d;
        }

        // Under 40 packets the row stays yellow even if the bad rate is high; from 40 on, 100
        // packets with 6 bad gives 0.06 and red, while 5 bad gives exactly 0.05 and green.
        if (packetCount < 40)
        {
            return StatusLevel.Warning;
        }
        if (badRate > 0.05)
        {
            return StatusLevel.Difficulty;
        }
        return StatusLevel.OK;
    }

    private StatusLevel GetNotamStatus(StatusLevel baseStatus)
    {
        // Any NOTAM received turns the row green even when the base status is no longer OK.
        if (AdsbDevice.Stats.NOTAMCount > 0)
        {
            return StatusLevel.OK;
        }
        // With no data and a base status that is not OK the row is blank; only a healthy base with
        // no data yet shows yellow.
        if (baseStatus != StatusLevel.OK)
        {
            return StatusLevel.None;
        }
        return StatusLevel.Warning;
    }

    private StatusLevel GetTrafficStatus(StatusLevel baseStatus)
    {
        // Traffic follows the same three steps as the NOTAM row, using the traffic update counter.
        if (AdsbDevice.Stats._trafficUpdates > 0)
        {
            return StatusLevel.OK;
        }
        if (baseStatus != StatusLevel.OK)
        {
            return StatusLevel.None;
        }
        return StatusLevel.Warning;
    }

    private StatusLevel GetTowerStatus(StatusLevel baseStatus)
    {
        // The tower count is read from AdsbDevice directly, not from Stats.
        if (AdsbDevice.TowerCount > 0)
        {
            return StatusLevel.OK;
        }
        if (baseStatus != StatusLevel.OK)
        {
            return StatusLevel.None;
        }
        return StatusLevel.Warning;
    }

    private StatusLevel GetOwnshipStatus(StatusLevel baseStatus)
    {
        // Needs both at least one ownship update and a valid location in the current report;
        // updates without a valid position fall through.
        if (AdsbDevice.Stats._ownshipUpdates > 0 && OwnshipReport.Current.Location.IsValid)
        {
            return StatusLevel.OK;
        }
        if (baseStatus != StatusLevel.OK)
        {
            return StatusLevel.None;
        }
        // With the base OK but no usable ownship, the row is yellow for the first 300 seconds
        // after the stats reset and red after that.
        if (ConnectionDurationInSeconds < 300)
        {
            return StatusLevel.Warning;
        }
        return StatusLevel.Difficulty;
    }

    private double ConnectionDurationInSeconds
    {
        // Measured from the last statistics reset, using local DateTime.Now, so a reset of the
        // stats starts the count again.
        get { return (DateTime.Now - AdsbDevice.Stats.LastReset).TotalSeconds; }
    }

    private StatusLevel GetAdsbStatus()
    {
        // Heartbeats are checked first, so any heartbeat gives green even if the brand setting is
        // None or the controller reports no connection.
        if (AdsbDevice.Stats.HeartbeatCount > 0)
        {
            return StatusLevel.OK;
        }
        if (AppState.AppSettings.SelectedWifiDevice == Wifi.Brand.None)
        {
            return StatusLevel.None;
        }
        if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
        {
            return StatusLevel.Warning;
        }
        // Connected but silent: yellow for the first 10 seconds after the stats reset, then red.
        if (ConnectionDurationInSeconds < 10.0)
        {
            return StatusLevel.Warning;
        }
        return StatusLevel.Difficulty;
    }

    private void ConnectionStatistics()
    {
        string connectionText;
        // When disconnected, the text only depends on whether a brand is selected at all.
        if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
        {
            if (AppState.AppSettings.SelectedWifiDevice == Wifi.Brand.None)
            {
                connectionText = StringTable.Lookup(171680);
            }
            else
            {
                connectionText = StringTable.Lookup(171694);
            }
        }
        else
        {
            // A connected link shows the type the device reports, which can differ from the brand
            // chosen in settings.
            connectionText = StringTable.Lookup(171649) + Wifi.GetBrandText(AdsbController.Instance._adsbDevice.ConnectedAdsbType);
            // A UDP port adds its port number. A serial port adds its baud rate, but only when it
            // is not a Bluetooth port, so a port that is both gets no suffix. Any other port adds
            // nothing.
            if (AdsbController.Instance._adsbDevice.SerialPort is UDPSerialPort)
            {
                UDPSerialPort udpSerialPort = (UDPSerialPort)AdsbController.Instance._adsbDevice.SerialPort;
                connectionText += StringTable.Lookup(171663) + udpSerialPort.PortNumber.ToString() + StringTable.Lookup(36853);
            }
            else if (!(AdsbController.Instance._adsbDevice.SerialPort is ISmartSerialPortBlueTooth)
                && AdsbController.Instance._adsbDevice.SerialPort is SmartSerialPort)
            {
                SmartSerialPort smartSerialPort = (SmartSerialPort)AdsbController.Instance._adsbDevice.SerialPort;
                connectionText += StringTable.Lookup(171669) + smartSerialPort.BaudRate.ToString() + StringTable.Lookup(36853);
            }
        }
        // Passing the text through SetIndicator means the label is only written when the text
        // differs.
        SetIndicator(null, _adsbTextConnection, StatusLevel.None, connectionText);

        // Counter labels are assigned directly every tick, without the compare that SetIndicator
        // does.
        _adsbTextTowerCount.Text = StringTable.Lookup(170243) + AdsbDevice.TowerCount + StringTable.Lookup(36853);

        AdsbDevice.ADSBStats stats = AdsbDevice.Stats;
        _adsbTextHeartbeats.Text = StringTable.Lookup(171716) + stats.HeartbeatCount + StringTable.Lookup(36248);
        _adsbTextOwnshipCount.Text = StringTable.Lookup(171678) + stats._ownshipUpdates + StringTable.Lookup(36248);
        _adsbTextMessages.Text = StringTable.Lookup(171729) + stats.CurrentBps + StringTable.Lookup(171741) + stats.MessagesReceived + StringTable.Lookup(36248);
        _adsbTextPackets.Text = StringTable.Lookup(170289) + (stats.BadCRC + stats.GoodCRC) + StringTable.Lookup(36248);
        _adsbTextTrafficCount.Text = StringTable.Lookup(170269) + stats._trafficUpdates + StringTable.Lookup(36248);

        // Total of the weather-related counters, shown only as text in the weather row.
        int weatherDecodeCount = stats.PirepUpdates + stats.TfrUpdates + stats.NOTAMCount + stats.MetarUpdates + stats.MetarUpdates + stats.TafUpdates + stats.WindUpdates + stats._nexradMsgCount;
        _adsbTextWeatherCount.Text = StringTable.Lookup(171756) + weatherDecodeCount + StringTable.Lookup(36248);

        // Set without condition, so every tick that gets here makes DrawConnectivity request a
        // render.
        _needsRedraw = true;
    }

    private void SetIndicator(ImageLayer2 target, LabelLayer statusLabel, StatusLevel status, string newtext)
    {
        // A null target skips the image and a null label skips the text, so one call can update
        // either one or both.
        if (target != null)
        {
            if (status == StatusLevel.OK)
            {
                // Each branch compares by reference and assigns only on change, so the redraw flag
                // stays false when nothing changed.
                if (target.ImageBitmap != greenBitmap)
                {
                    target.ImageBitmap = greenBitmap;
                    _needsRedraw = true;
                }
            }
            else if (status == StatusLevel.Difficulty)
            {
                if (target.ImageBitmap != redBitmap)
                {
                    target.ImageBitmap = redBitmap;
                    _needsRedraw = true;
                }
            }
            else if (status == StatusLevel.Warning)
            {
                // The frame index follows the clock second modulo 3: second 7 gives frame 1 and
                // second 8 gives frame 2. This changes the image, and so asks for a redraw, about
                // once a second.
                int frame = Time.Now.Second % 3;
                if (target.ImageBitmap != yellowBitmaps[frame])
                {
                    target.ImageBitmap = yellowBitmaps[frame];
                    _needsRedraw = true;
                }
            }
            else if (status == StatusLevel.None)
            {
                // A None status removes the image rather than showing a color.
                if (target.ImageBitmap != null)
                {
                    target.ImageBitmap = null;
                    _needsRedraw = true;
                }
            }
        }

        if (statusLabel != null && statusLabel.Text != newtext)
        {
            statusLabel.Text = newtext;
            _needsRedraw = true;
        }
    }

    private void HandleClicked(ControlBase sender, Point point)
    {
        // The menu opens at the current mouse position, with this form as its owner.
        PopupMenu pm = new PopupMenu(StringTable.Lookup(170351), Coordinate.Null, Platform.Instance.MousePosition, this);
        pm.AddItem(StringTable.Lookup(170311), StringTable.Lookup(170334), new PopupMenu.MenuItemSelectedDelegate(SelectDeviceClicked));
        pm.AddItem(StringTable.Lookup(170429), StringTable.Lookup(170383), new PopupMenu.MenuItemSelectedDelegate(RestartClicked));

        // During playback the logging item is left out; the settings item is always added.
        bool isPlayback = AdsbDevice.Playback != null;
        pm.AddItem(StringTable.Lookup(170407), null, new PopupMenu.MenuItemSelectedDelegate(SettingsClicked));
        if (!isPlayback)
        {
            // The check image shows the current logging state, and choosing the item flips it.
            pm.AddItem(StringTable.Lookup(170398), pm.CheckImage(AdsbDevice.IsRawDataLoggingEnabled), new PopupMenu.MenuItemSelectedDelegate(ToggleLoggingClicked));
        }
        pm.Show();
    }

    private void SettingsClicked(Coordinate point, System.Drawing.Point ev, object data)
    {
        // This form closes before the settings form opens on the main form.
        Close();
        AppServices.AppSettings.ShowAdsbSettingsForm(AppState.MainForm);
    }

    private void SelectDeviceClicked(Coordinate point, System.Drawing.Point ev, object data)
    {
        PopupMenu pm = new PopupMenu(StringTable.Lookup(170351), Coordinate.Null, Platform.Instance.MousePosition, this);

        // None and AutoDetect get their captions from the string table, while each other brand
        // uses its own brand text through AddButtons. The items appear in the order of these
        // calls.
        AdjustBrands(pm, Wifi.Brand.None, StringTable.Lookup(170444));
        AdjustBrands(pm, Wifi.Brand.AutoDetect, StringTable.Lookup(170482));
        AddButtons(pm, Wifi.Brand.Stratux);
        AddButtons(pm, Wifi.Brand.Clarity);
        AddButtons(pm, Wifi.Brand.Dual_XGPS);
        AddButtons(pm, Wifi.Brand.FreeFlight);
        AddButtons(pm, Wifi.Brand.Stratus_IIs);
        AddButtons(pm, Wifi.Brand.iLevil);
        AddButtons(pm, Wifi.Brand.NavWorx);
        AddButtons(pm, Wifi.Brand.BlueTooth);
        AddButtons(pm, Wifi.Brand.SkyRadar);
        AddButtons(pm, Wifi.Brand.Stratus_Beta);
        AddButtons(pm, Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver);
        AddButtons(pm, Wifi.Brand.SkyGuardTWX_Receiver);
        AddButtons(pm, Wifi.Brand.LynxL3);
        AddButtons(pm, Wifi.Brand.Dynon_SkyView);
        AddButtons(pm, Wifi.Brand.StratusIII);
        pm.Show();
    }

    private void RestartClicked(Coordinate coord, System.Drawing.Point ePoint, object data)
    {
        // Restarts through the device object the controller holds, passing a reason string.
        AdsbController.Instance._adsbDevice.RestartConnection(StringTable.Lookup(170461));
    }

    private void CloseClicked(ControlBase sender, Point point)
    {
        Close();
    }

    private void ToggleLoggingClicked(Coordinate coord, System.Drawing.Point ePoint, object data)
    {
        // Flips the current raw logging state by passing its negation.
        AdsbDevice.ToggleAdsbLogging(!AdsbDevice.IsRawDataLoggingEnabled);
    }

    private void AddButtons(PopupMenu pm, Wifi.Brand newBrand)
    {
        string itemName = Wifi.GetBrandText(newBrand);
        AdjustBrands(pm, newBrand, itemName);
    }

    private void AdjustBrands(PopupMenu pm, Wifi.Brand value, string itemName)
    {
        // The radio image marks the item whose brand equals the brand saved in settings, so only
        // that item shows as selected.
        string caption = MainMenuController.RadioImage(AppState.AppSettings.SelectedWifiDevice == value);
        // The brand is attached as the item's data and passed to OnBrandSelected when the item is
        // chosen.
        pm.AddItem(itemName, caption, value, new Action<Coordinate, Point, Wifi.Brand>(OnBrandSelected));
    }

    private void OnBrandSelected(Coordinate coord, Point point, Wifi.Brand value)
    {
        SelectBrand(value, this);
    }

    private static void SelectBrand(Wifi.Brand value, AdsbStatusForm component)
    {
        // Choosing the brand already selected does nothing, so the port is not reset for it.
        if (value != AppState.AppSettings.SelectedWifiDevice)
        {
            Log.Info(StringTable.Lookup(170029), AppState.AppSettings.SelectedWifiDevice, value);
            // The new brand is stored and saved first; then the port is released and the
            // controller reinitialized through the mediator, in that order.
            AppState.AppSettings.SelectedWifiDevice = value;
            AppState.AppSettings.Save();
            AdsbController.Instance.ReleasePort(StringTable.Lookup(170085), null);
            SerialDeviceControllerMediator.Instance.ReinitializeController(AdsbController.Instance);
        }
    }
}
