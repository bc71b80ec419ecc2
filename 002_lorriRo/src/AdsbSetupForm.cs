/*
 * A setup window for the ADS-B receiver connection. It lists the attached serial-device
 * controllers and shows the selected one's status. A two-second timer keeps both current. A popup
 * menu chooses the Wi-Fi device brand; changing it saves the setting, releases the port and
 * reinitializes the controller. The same menu can toggle raw-data recording and replay recorded
 * logs. The static playback methods rely on ActiveInstance, which is set while the form is shown,
 * to find the current window.
 */
using System;
using System.Drawing;
using System.IO;

using lorriRo;
using lorriRo.Adsb;
using lorriRo.SerialDevices;
using lorriRo.Application;
using lorriRo.Core.IO;

internal class AdsbSetupForm : FormBase
{
   /// <summary>
   /// Backs ActiveInstance. OnShown sets it, and OnClosed clears it only if it still points at this
   /// form, so closing an older window leaves a newer one registered.
   /// </summary>
   private static AdsbSetupForm Instance;

   private SelectableList<ISerialDeviceController> WifiDevicesControl;
   private TextField StatusField;
   private PushButton AdvancedButton, CloseButton, WifiScanPortsButton;
   /// <summary>
   /// Counts taps in the status field's top-right corner within one 700 ms window;
   /// FirstAdvancedTapTime marks the start of that window.
   /// </summary>
   private int NumAdvancedTaps;
   private Time FirstAdvancedTapTime = Time.Zero;

   public static AdsbSetupForm ActiveInstance
   {
      get => Instance;
      private set => Instance = value;
   }

   public AdsbSetupForm(lorriRo.IForm owner)
   {  Owner = owner;
      InitializeComponent();
   }

   private void InitializeComponent()
   {  int colWidth = Constants.IsCompactLayout ? 480 : 500;
      InitializeWindow(0, 0, 460, colWidth, StringTable.Lookup(172854));
      BeginLayout();

      int left = 10;
      int top = TitleBar.TitleBarHeight + 5;
      int width = Width - 20;

      WifiDevicesControl = new SelectableList<ISerialDeviceController>(this, left, top, width, 84);
      WifiDevicesControl.ContentChanged += OnDevicesChanged;
      WifiDevicesControl.itemHeightOverride = 40;
      ContentPanel = WifiDevicesControl;
      Add(new OutlinedLayer(new Rectangle(left - 1, top - 1, width + 1, ContentPanel.Height + 1), null)).OutlinePen = MapStyleCatalog.BlackPen1;

      int statusHeight = FontScaling.isHighDensity && !Constants.IsCompactLayout ? 290 : 280;
      BitmapFont font = FontScaling.Font13Regular;
      top = WifiDevicesControl.Bottom + 3;
      StatusField = Add(new TextField(StringTable.Lookup(172808), new Rectangle(left, top, Width - 20, statusHeight), 5, font));
      StatusField.Editable = false;
      StatusField.RequiresRedraw = true;
      StatusField.Selectable = false;
      top = StatusField.Bottom + 8;

      AdvancedButton = AddButton(StringTable.Lookup(172829), left, top, 240, ShowAdvanced);
      CloseButton = AddButton(StringTable.Lookup(59037), AdvancedButton.Right + 20, top, 110, OnCloseClicked);
      // The GPS port chooser, under its own title.
      WifiScanPortsButton = AddButton(StringTable.Lookup(172674), left, AdvancedButton.Bottom + 8, 240, ShowGpsPorts);
      ControlBase.MatchSizes(new ControlBase[] { AdvancedButton, WifiScanPortsButton, CloseButton });

      StartTimer(true, 2000, OnTimerTick);
      base.EndLayout();
   }

   protected override void OnClosed()
   {
      if (ActiveInstance == this)
      {
         ActiveInstance = null;
      }
      base.OnClosed();
   }

   protected override void OnShown()
   {
      ActiveInstance = this;
      base.OnShown();
      RefreshDeviceList();
   }

   private void OnTimerTick(object sender, EventArgs e)
   {
      RefreshDeviceList();
      UpdateStatusText();
   }

   internal override void OnMouseDown(lorriRo.Forms.iMouseEventArgs e)
   {  base.OnMouseDown(e);
      // Only taps on the status field count, and only where X is above 400 and Y is within 80
      // pixels of the field's top.
      if (ContentCanvas.activeItem != StatusField || e.X <= 400 || e.Y >= StatusField.Top + 80)
         return;

      NumAdvancedTaps++;
      if (NumAdvancedTaps <= 1)
      {
         FirstAdvancedTapTime = Time.ApplicationTime;
         return;
      }
      if (NumAdvancedTaps < 3)
         return;

      // The third tap opens the prompt only if it comes within 700 ms of the first. Otherwise it
      // becomes the new first tap and the count restarts at 1.
      if ((Time.ApplicationTime - FirstAdvancedTapTime).Milliseconds >= 700)
      {  FirstAdvancedTapTime = Time.ApplicationTime;
         NumAdvancedTaps = 1;
         return;
      }

      // Builds a three-digit challenge from three distinct digits between 2 and 8. For example,
      // random0=3, random1=5 and random2=7 give nums=753.
      Random rdm = new Random();
      int random0 = rdm.Next(2, 9);
      int random1 = rdm.Next(2, 9);
      while (random1 == random0)
         random1 = rdm.Next(2, 9);
      int random2 = rdm.Next(2, 9);
      while (random2 == random0 || random2 == random1)
         random2 = rdm.Next(2, 9);
      int nums = random2*100 + random1*10 + random0;

      // Each result digit is a pairwise or total digit sum mod 10. For 753: r1=(5+7)%10=2,
      // r2=(3+5)%10=8, r3=(3+7)%10=0 and rSum=15%10=5, so expected is 2805.
      int h = nums / 100 % 10;
      int t = nums / 10 % 10;
      int u = nums % 10;
      int r1 = (t+h)%10;
      int r2 = (u+t)%10;
      int r3 = (u+h)%10;
      int rSum = (u+t+h)%10;
      int expected = 1000*r1 + 100*r2 + 10*r3 + rSum;

      string answer = InputPromptDialog.ShowPromptDialogWithOptions(this, StringTable.Lookup(172916) + nums.ToString(), null, null, false, false, 1, 6);
      // The answer must equal expected formatted with the looked-up format string; any other
      // answer, or a cancelled prompt, leaves the form open.
      if (answer != expected.ToString(StringTable.Lookup(61654)))
         return;

      Close();
      {  var dialog = new StatusDialog(null);
         // Showing the status dialog is deferred to the next map tick so this form's Close
         // completes first.
         AppState.Map.ExecuteOnNextTick(() => dialog.Show());
      }
      NumAdvancedTaps = 0;
   }

   private void RefreshDeviceList()
   {
      var _serialDevices = SerialDeviceControllerMediator.Instance;
      if (_serialDevices != null)
      {
         // Adds any newly attached controller, matching existing entries by reference so a
         // controller is never listed twice.
         foreach (ISerialDeviceController controller in _serialDevices.AttachedControllers)
         {  bool found = false;
            foreach (var entry in WifiDevicesControl.items)
            {
               if (entry.Value == controller)
                  found = true;
            }
            if (!found)
               WifiDevicesControl.Add(controller.ToString(), controller);
         }

         // Pruning is skipped when the list holds exactly one entry whose text contains the
         // looked-up marker. Otherwise entries are removed back to front, so indexes stay valid,
         // when their value is null or no longer attached.
         if (WifiDevicesControl.items.Count != 1 || !WifiDevicesControl.items[0].Text.Contains(StringTable.Lookup(172867)))
         {
            for (int i = WifiDevicesControl.items.Count - 1; i >= 0; i--)
            {  var entry = WifiDevicesControl.items[i];
               if (entry.Value != null && _serialDevices.AttachedControllers.Contains(entry.Value))
                  continue;
               WifiDevicesControl.RemoveAt(i);
            }
         }
      }

      // An empty list gets a placeholder entry with a null value, named after the selected brand.
      // UpdateStatusText then shows the no-device text for it.
      if (WifiDevicesControl.items.Count == 0)
      {  string text = Settings.Wifi.GetBrandText(AppState.AppSettings.SelectedWifiDevice);
         WifiDevicesControl.Add(text + StringTable.Lookup(172883), null);
      }
      else
      {
         // Keeps one entry selected so UpdateStatusText has a controller to report on.
         if (WifiDevicesControl.SelectedIndex < 0)
            WifiDevicesControl.SelectedIndex = 0;
         WifiDevicesControl.RefreshItemStyles();
      }

      ContentPanel.RequestRedraw(StringTable.Lookup(118071));
      ContentCanvas.RequestRender(StringTable.Lookup(118071));
   }

   private void UpdateStatusText()
   {
      ISerialDeviceController selected = WifiDevicesControl.SelectedItem;
      if (selected == null)
      {
         StatusField.Text = StringTable.Lookup(172964);
         return;
      }
      StatusField.Text = selected.GetStatusText();
   }

   /// <summary>
   /// Fires when the list's content or selection changes, so the status follows the selected entry
   /// at once rather than on the next tick.
   /// </summary>
   private void OnDevicesChanged(SelectableList<ISerialDeviceController> e)
   {
      UpdateStatusText();
      ContentCanvas.RequestRender(StringTable.Lookup(172935));
   }

   private void OnCloseClicked(ControlBase sender, Point p)
   {
      Close();
   }

   private void ShowGpsPorts(ControlBase sender, Point p)
   {  GpsPortForm form = new GpsPortForm(AppState.MainForm);
      form.ShowDialog();
      form.Dispose();
   }

   private void ShowAdvanced(ControlBase sender, Point p)
   {  PopupMenu popup = new PopupMenu(StringTable.Lookup(170351), Coordinate.Null, lorriRo.Platform.Instance.MousePosition, this);
      // One radio item per supported brand; AddDevicesMenuItemTo checks the one currently saved in
      // settings.
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.None);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.AutoDetect);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.Stratux);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.Clarity);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.Dual_XGPS);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.FreeFlight);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.Levil_AHRS);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.iLevil);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.NavWorx);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.Stratus);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.SkyRadar);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.Stratus_Beta);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.SkyGuardTXP_VisionPro_ADSB_Exchange);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.LynxL3);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.Dynon_SkyView);
      AddDevicesMenuItemTo(popup, Settings.Wifi.Brand.StratusIII);

      bool isPlaying = AdsbDevice.Playback != null;
      // The playback item appears only when log files exist, and its label depends on whether
      // playback is running. The recording toggle is hidden during playback.
      if (AdsbStreamRecorder.DoLogFilesExist())
      {
         popup.AddItem((isPlaying ? StringTable.Lookup(3120) : StringTable.Lookup(381)) + StringTable.Lookup(172950), null,
                       new PopupMenu.MenuItemSelectedDelegate(ShowPlaybackMenu));
         popup.HighlightLastItem();
      }
      if (!isPlaying)
      {
         popup.AddItem(StringTable.Lookup(170398), popup.CheckImage(AdsbDevice.IsRawDataLoggingEnabled),
                       new PopupMenu.MenuItemSelectedDelegate(ToggleRecording));
      }

      popup.Show();
   }

   private void ShowPlaybackMenu(Coordinate c, Point p, object o)
   {
      // While playback runs, this item stops and clears it instead of opening the file list.
      if (AdsbDevice.Playback != null)
      {  AdsbDevice.Playback.Stop(StringTable.Lookup(173029));
         AdsbDevice.Playback = null;
         AppState.MapEventRouter.MessageView.AddMessage(10d, StringTable.Lookup(173041));
         return;
      }

      PopupMenu popup = new PopupMenu(StringTable.Lookup(173005), Coordinate.Null, p, this);
      foreach (string file in AdsbStreamRecorder.GetLogFiles())
      {
         string fn = lorriRo.Utilities.Paths.GetFileNameFromPath(file);
         FileInfo info = new FileInfo(file);
         // Each label is the file name with the looked-up suffix stripped, plus its size in KiB;
         // info.Length >> 10 turns 5000 bytes into 4.
         string description = string.Concat(new object[] { fn.Replace(StringTable.Lookup(29479), ""), StringTable.Lookup(166427), info.Length >> 10, StringTable.Lookup(172585) });
         popup.AddItem<string>(description, null, file, SelectPlaybackLog);
      }
      popup.Show();
   }

   private static void SelectPlaybackLog(Coordinate c, Point p, string playbackFilePath)
   {
      // The speed falls back to 1 when the entered text does not parse.
      string text = AppServices.AppSettings.PromptForText(ActiveInstance, StringTable.Lookup(172590), StringTable.Lookup(1722), StringTable.Lookup(120881));
      double speed = 1d;
      lorriRo.Utilities.TryParse(text, 2, ref speed);

      ISmartSerialPort connectedPort = AdsbController.Instance.UDPSerialPort;
      // When no UDP port is bound yet, the selected brand is bound first and the playback is
      // flagged as auto-started.
      if (connectedPort == null)
      {
         AdsbDevice.IsPlaybackAutoStarted = true;
         AdsbController.Instance.BindToDevice(AppState.AppSettings.SelectedWifiDevice);
      }

      StartPlayback(ActiveInstance, speed, int.MaxValue, playbackFilePath);
   }

   public static void SetPlaybackFile(string playbackFileName)
   {
      // A null name leaves the current playback path unchanged.
      if (playbackFileName != null)
         AdsbStreamPlayback.FilePath = Log.LogFolderPath + StringTable.Lookup(54255) + playbackFileName + StringTable.Lookup(172547);
   }

   public static void StartPlayback(AdsbSetupForm self, double speed, int stopAt, string playbackFilePath)
   {
      // Raw logging is switched off before playback starts.
      if (AdsbDevice.IsRawDataLoggingEnabled)
         AdsbDevice.ToggleAdsbLogging(false);

      if (playbackFilePath != null)
      {
         AdsbStreamPlayback.FilePath = playbackFilePath;
      }

      AdsbDevice.Playback = new AdsbStreamPlayback();
      AdsbDevice.Playback.Start((float) speed, stopAt);

      Settings.Wifi.Brand newBrand = AdsbDevice.Playback.WifiDevice;
      // A Dual_XGPS recording is replayed under the SkyRadar brand.
      if (newBrand == Settings.Wifi.Brand.Dual_XGPS)
      {
         newBrand = Settings.Wifi.Brand.SkyRadar;
      }
      ChangeDevice(newBrand, self);
      // Switching to the recorded brand released the port: the recorded brand is bound at once, as
      // SelectPlaybackLog binds the selected one, rather than waiting for a device to answer.
      if (AdsbController.Instance.UDPSerialPort == null)
         AdsbController.Instance.BindToDevice(AppState.AppSettings.SelectedWifiDevice);
      RebindToStreamPlayback();
   }

   /// <summary>
   /// Retries every 200 ms until a UDP port is bound, then hands that port to the mediator and
   /// posts a message. There is no retry limit.
   /// </summary>
   private static void RebindToStreamPlayback()
   {
      ISmartSerialPort connectedPort = AdsbController.Instance.UDPSerialPort;
      if (connectedPort == null)
      {
         lorriRo.Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), RebindToStreamPlayback);
         return;
      }

      SerialDeviceControllerMediator.Instance.OnPortHandled(AdsbController.Instance.UDPSerialPort, AdsbController.Instance);
      AppState.MapEventRouter.MessageView.AddMessage(10d, StringTable.Lookup(172560));
   }

   private void ToggleRecording(Coordinate c, Point p, object o)
   {
      AdsbDevice.ToggleAdsbLogging(!AdsbDevice.IsRawDataLoggingEnabled);
   }

   private void AddDevicesMenuItemTo(PopupMenu popup, Settings.Wifi.Brand brand)
   {
      string text = MainMenuController.RadioImage(AppState.AppSettings.SelectedWifiDevice == brand);
      string brandText = Settings.Wifi.GetBrandText(brand);
      popup.AddItem<Settings.Wifi.Brand>(brandText, text, brand, OnDeviceSelected);
   }

   private void OnDeviceSelected(Coordinate c, Point p, Settings.Wifi.Brand brand)
   {
      ChangeDevice(brand, this);
   }

   /// <summary>
   /// Does nothing when the brand is unchanged. Otherwise it saves the new brand, releases the port
   /// and reinitializes the controller. A non-null self has its list cleared and rebuilt; the
   /// static playback path can pass null.
   /// </summary>
   private static void ChangeDevice(Settings.Wifi.Brand newDevice, AdsbSetupForm self)
   {
      Settings.Wifi.Brand oldDevice = AppState.AppSettings.SelectedWifiDevice;
      if (newDevice == oldDevice)
      {
         return;
      }
      Log.Info(StringTable.Lookup(170029), AppState.AppSettings.SelectedWifiDevice, newDevice);
      AppState.AppSettings.SelectedWifiDevice = newDevice;
      AppState.AppSettings.Save();
      AdsbController.Instance.ReleasePort(StringTable.Lookup(170085), null);
      SerialDeviceControllerMediator.Instance.ReinitializeController(AdsbController.Instance);
      if (self != null)
      {
         self.WifiDevicesControl.SelectedItem = null;
         self.WifiDevicesControl.ClearControls();
         self.RefreshDeviceList();
      }
   }
}
