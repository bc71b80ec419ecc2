/*
 * Builds and runs a dialog that shows the current or pending data cycle, its records and its
 * registered device identifiers, with buttons to activate a code, remove devices, open the
 * aircraft menu and one more action. InitializeComponents lays everything out top to bottom in one
 * pass, carrying a running `top` coordinate and reusing one `label` variable whose last value
 * sizes the outlined box. Device removal goes from OnDevicesClicked, which builds a popup menu
 * from the cycle stored in the devices button's Tag, to OnDeviceSelected, which confirms, calls
 * the account API and closes the form. OnAfterLoad may schedule OfferUserFileRestore on the next
 * tick for a device with no local data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;

using lorriRo;
using Application = lorriRo.Application;
using lorriRo.Data;
using static lorriRo.Utilities;

/// <summary>
///   Dialog showing the state of the data subscription and the devices
///   registered to it
/// </summary>
internal class StatusForm:
  DialogBase
{
  // MARK: Members
  // -------------
  #region Members
  private static StatusForm current;
  /// <summary>
  /// Text colours shared by every instance: the default is null, warnings use the red pair, and
  /// selected package prices use the green pair.
  /// </summary>
  private static iColor defaultTextColor = null;
  private static iColor warningTextColor =
    new iColor(iColors.Red_Dark, iColors.Red_Pale);
  private static iColor selectedTextColor =
    new iColor(iColors.Green_Dim, iColors.Green_Dim);

  /// <summary>
  /// Pending cycle read at layout time; it takes precedence over the active subscription when
  /// choosing what to display.
  /// </summary>
  private DataCycle pendingCycle;
  private bool isInitialized;
  /// <summary>
  /// Read by UpdatePackageTotals, which returns a zero total while this is null.
  /// </summary>
  private PushButton totalButton;
  private List<ToggleImageButton> packageToggles =
    new List<ToggleImageButton>();
  #endregion

  // MARK: Properties
  // ----------------
  #region Properties
  public static StatusForm Current
  {
    get { return current; }
    private set { current = value; }
  }
  #endregion

  // MARK: Class Overrides
  // ---------------------
  #region Class Overrides
  protected StatusForm(IForm parent) : base(parent)
  {
  }

  /// <summary>
  /// Builds the whole layout in one top-down pass and registers this instance as Current before
  /// anything else runs.
  /// </summary>
  protected override void InitializeComponents()
  {
    Current = this;
    BeginLayout();

    bool compact;
    // Compact mode is forced below width 748, and otherwise depends on font rating. For example,
    // width 800 with rating 8 gives compact, while width 800 with rating 7 does not.
    if (Constants.Width < 748)
      compact = true;
    else if ((int)FontSizes.Rating >= 8)
      compact = Constants.Width < 900;
    else
      compact = false;

    int top = 2;
    int left = Constants.IsCompactLayout ? 5 : 10;

    // Fonts
    BitmapFont headerFont = FontScaling.Font14Bold;
    BitmapFont measureFont = FontScaling.ScaleFont(headerFont);
    BitmapFont smallFont = FontScaling.Font13Regular;
    FontScaling.ScaleFont(smallFont);
    BitmapFont textFont = FontScaling.Font14Bold;
    FontScaling.ScaleFont(textFont);

    LabelLayer label = null;
    // Row height scales with the base font scale; a scale of 1.5 gives 45.
    int rowHeight = (int)(30f * FontScaling.baseScale);

    // Content panel
    ContentPanel = new ContentPanel2(this, 0, top, Width + 42 - 3, Height - top);
    ContentPanel.BackgroundColor = ContentCanvas.BackColor;
    ContentPanel.DrawBorder = false;
    int panelWidth = ContentPanel.Width;
    FieldNotifier panel = ContentPanel;
    Container2 container = (Container2)panel;

    SubscriptionManager manager = SubscriptionManager.Instance;
    pendingCycle = manager.PendingSubscription;
    // A pending subscription wins over the active one; cycle stays null only when both are null.
    DataCycle cycle = pendingCycle ?? manager.Subscription;

    // Header
    bool canRegister = cycle != null && CanRegisterDevice(cycle, true);
    SessionRecord profile = manager.CurrentProfile;
    top = 5;
    label = container.AddControl<LabelLayer>(new LabelLayer(
      StringTable.Lookup(131448) + profile.DisplayName,
      new Rectangle(left, top, panelWidth - 2 * left, rowHeight + 5),
      5, textFont, null, null));
    // The header button is aligned to the profile label's height plus 4.
    AddHeaderButton(panel, iDialogResult.Cancel, label.Height + 4);
    top = label.Bottom + 5;
    // Compact layouts get a taller box (130 against 100), because their text wraps onto more
    // lines.
    int boxHeight = compact ? 130 : 100;

    // Subscription box
    OutlinedLayer box = container.AddControl<OutlinedLayer>(new OutlinedLayer(
      new Rectangle(left, top, panelWidth - 2 * left, boxHeight),
      ColorPalette.UiBrushes.InsetPanelBackground));
    box.OutlinePen = MapStyleCatalog.BlackPen2;
    top = 0;
    label = box.AddControl<LabelLayer>(new LabelLayer(
      StringTable.Lookup(131406),
      new Rectangle(0, top, box.InnerWidth, rowHeight + 5),
      left, headerFont,
      ThemeBrush.GetOrCreateFromIColor(iColors.UI.ButtonBackground),
      iColors.UI.ButtonText));
    label.BorderPen = MapStyleCatalog.BlackPen2;
    top = label.Bottom + 5;
    int textWidth = box.InnerWidth - left * 2;

    // Without a cycle only the warning label is added; the devices section is skipped, and the
    // buttons below read no cycle.
    if (cycle == null)
    {
      label = box.AddLabel(new LabelLayer(
        StringTable.Lookup(131491),
        new Rectangle(left, top, textWidth, rowHeight),
        0, textFont, null, warningTextColor));
    }
    else
    {
      // The same substring replacement is applied to the per-record expiry texts further down, so
      // status and record lines read alike.
      string expiry = cycle.PrimaryRecord.ExpiryText.Replace(
        StringTable.Lookup(131484), StringTable.Lookup(131557));
      string status = StringTable.Lookup(131562) + expiry;
      if (cycle.IsDraft)
        status = StringTable.Lookup(131582) + expiry;
      // A current primary record shows in the warning colour; any other record uses the default
      // colour.
      iColor statusColor =
        cycle.PrimaryRecord.IsCurrent ? warningTextColor : defaultTextColor;
      label = box.AddControl<LabelLayer>(new LabelLayer(
        status, new Rectangle(left, top, textWidth, rowHeight),
        0, textFont, null, statusColor));
      top = label.Bottom;

      if (!cycle.IsDraft)
      {
        top = label.Bottom;

        // Active records
        List<LabelLayer> recordLabels = new List<LabelLayer>();
        // One label per active record. Its width is the full text width in compact mode, or else
        // 55% of the box; its height comes from wrapping the text with the measuring font.
        foreach (DataSubscription record in cycle.GetActiveRecords())
        {
          int recordWidth = compact ? textWidth : (int)(box.InnerWidth * 0.55f);
          TimeSpan difference = record.ValidTo - cycle.EndDate;
          string text = StringTable.Lookup(131539) + record.DisplayName;
          Size textSize = measureFont.MeasureWrapped(text, recordWidth);
          label = box.AddControl<LabelLayer>(new LabelLayer(
            text, new Rectangle(left + 10, top, recordWidth, textSize.Height),
            5, smallFont, null, null));

          // An extra expiry label is added only when the record's end differs from the cycle's end
          // by at least 1.2 days in either direction. For example, ValidTo three days before
          // EndDate gives -3, so the label is added.
          if (Math.Abs(difference.TotalDays) >= 1.2)
          {
            text = StringTable.Lookup(44544) + GetExpiryText(record) +
              StringTable.Lookup(36853);
            text = text.Replace(
              StringTable.Lookup(131484), StringTable.Lookup(131557));
            // Compact mode puts the expiry text on its own line, indented 40. Otherwise it sits to
            // the right of the record label at the same top.
            if (compact)
            {
              top += (int)(label.Height * 1f);
              label = box.AddLabel(new LabelLayer(
                text,
                new Rectangle(left + 40, top - 2, textWidth - 40, label.Height),
                0, smallFont, null, warningTextColor));
            }
            else
            {
              label = box.AddLabel(new LabelLayer(
                text,
                new Rectangle(
                  label.Right + 5, top,
                  box.InnerWidth - label.Right - 10, label.Height),
                0, headerFont, null, warningTextColor));
            }
            recordLabels.Add(label);
          }
          top = label.Bottom + 2;
        }
        // Equalises the heights of the expiry labels only; the record labels keep their measured
        // heights.
        ControlBase.MatchHeights(recordLabels.ToArray());

        // Device registration state
        if (profile.IsPinned)
        {
          label = box.AddControl<LabelLayer>(new LabelLayer(
            StringTable.Lookup(131549),
            new Rectangle(
              left, top, textWidth, compact ? (int)(1.9 * rowHeight) : rowHeight),
            0, textFont, null, defaultTextColor));
          top = label.Bottom;
        }
        else if (!cycle.IsUsable && !cycle.PrimaryRecord.IsCurrent)
        {
          // Chosen only for an unusable cycle whose primary record is not current. The text
          // switches when the cycle is usable on multiple platforms, or when this device could
          // register and more than two identifiers exist.
          string hint = compact
            ? StringTable.Lookup(131140)
            : StringTable.Lookup(131131);
          if (
            cycle.IsPlatformUsable(Platform2.Multiplatform) ||
            (canRegister && cycle.Identifiers.Count > 2)
          )
          {
            hint = StringTable.Lookup(131216);
          }
          label = box.AddControl<LabelLayer>(new LabelLayer(
            hint,
            new Rectangle(
              left, top, textWidth, compact ? (int)(1.9 * rowHeight) : rowHeight),
            0, textFont, null, warningTextColor));
          top = label.Bottom;
        }

        // Free trial
        if (
          manager.IsFreeTrial &&
          manager.CurrentAccount.Location != null &&
          !manager.CurrentAccount.Location.PrimaryRecord.IsCurrent
        )
        {
          // Shown only during a free trial whose account location exists and whose location
          // primary record is not current.
          top += 3;
          label = box.AddControl<LabelLayer>(new LabelLayer(
            StringTable.Lookup(131275) +
              GetExpiryText(manager.CurrentAccount.Location.PrimaryRecord) +
              StringTable.Lookup(36853),
            new Rectangle(left, top, textWidth, rowHeight),
            0, headerFont, null, defaultTextColor));
          top = label.Bottom + 10;
        }
      }

      // Registered devices
      if (cycle.Identifiers.Count > 0 && !profile.IsPinned)
      {
        // The identifier list is skipped for pinned profiles and for empty identifier lists; it is
        // shown for draft cycles too.
        top += 10;
        label = box.AddControl<LabelLayer>(new LabelLayer(
          StringTable.Lookup(131873),
          new Rectangle(left, top, textWidth - 130, rowHeight),
          0, textFont, null, null));
        top = label.Bottom;
        foreach (string identifier in cycle.Identifiers)
        {
          // Marks the identifier equal to this device's loaded MAC address with an extra suffix.
          string suffix = identifier == DeviceProfile.LoadMacAddress()
            ? StringTable.Lookup(131893)
            : "";
          label = box.AddControl<LabelLayer>(new LabelLayer(
            DeviceProfile.FormatDisplayName(identifier) + suffix,
            new Rectangle(left + 15, top, textWidth - 15, rowHeight - 4),
            0, smallFont, null, defaultTextColor));
          top = label.Bottom;
        }
      }
    }

    // Whichever label was added last sets the box height: the label's bottom plus 10. Coordinates
    // are relative to the box, because those labels were added to it.
    top = label.Bottom + 5;
    box.Height = top + 5;
    top = box.Bottom + 15;

    // Link
    LabelLayer link = container.AddControl<LabelLayer>(new LabelLayer(
      StringTable.Lookup(131844),
      new Rectangle(left, top, panelWidth - 2 * left, 50),
      0, FontScaling.Font16BoldUnderline, null,
      iColors.UI.TextLink_Dark));
    link.IsActive = true;
    link.Clicked += new Action<ControlBase, Point>(OnLinkClicked);

    // Buttons
    int buttonCount = 2;
    // Activate and the final button are always present. Devices is added when the profile is not
    // pinned, and the aircraft button when signed in, so the count is 2 to 4.
    if (!profile.IsPinned)
      buttonCount++;
    if (AppCore.IsSignedIn())
      buttonCount++;

    top = box.Bottom + 10;
    // Splits the panel width evenly with 5-pixel gaps. For example, width 800 with 4 buttons gives
    // (800 - 25) / 4 = 193, a step of 198, and a newline separator because 193 is below 244.
    textWidth = (panelWidth - 5 * (buttonCount + 1)) / buttonCount;
    left = 5;
    int step = textWidth + 5;
    char separator = textWidth >= 244 ? ' ' : '\n';
    // Buttons start 10 below the box but move down to the form's bottom edge when there is room.
    int bottom = Height - PushButton.DefaultSize - 42;
    if (top < bottom)
      top = bottom;

    PushButton activateButton = container.AddControl<PushButton>(new PushButton(
      string.Concat(
        StringTable.Lookup(131940), separator.ToString(), StringTable.Lookup(131951)),
      left, top, textWidth));
    activateButton.Font = FontScaling.Font18Bold;
    activateButton.Height += 20;
    activateButton.Clicked += new Action<ControlBase, Point>(OnActivateClicked);
    left += step;
    // A draft cycle highlights the activate button.
    if (cycle != null && cycle.IsDraft)
      activateButton.Highlighted = true;

    PushButton devicesButton = null;
    if (!profile.IsPinned)
    {
      // The second text part differs when exactly one identifier is registered.
      string devicesText = cycle != null && cycle.Identifiers.Count == 1
        ? string.Concat(
            StringTable.Lookup(131956), separator.ToString(), StringTable.Lookup(131912))
        : string.Concat(
            StringTable.Lookup(131956), separator.ToString(), StringTable.Lookup(131967));
      devicesButton = container.AddControl<PushButton>(
        new PushButton(devicesText, left, top, textWidth));
      devicesButton.Font = FontScaling.Font18Bold;
      devicesButton.Height += 20;
      devicesButton.Clicked += new Action<ControlBase, Point>(OnDevicesClicked);
      // The Tag carries the cycle to OnDevicesClicked, which reads its identifiers.
      devicesButton.Tag = cycle;
      left += step;
      if (!SubscriptionManager.Instance.HasActiveProfile)
        devicesButton.Enabled = false;
    }

    PushButton aircraftButton = null;
    if (AppCore.IsSignedIn())
    {
      aircraftButton = container.AddControl<PushButton>(new PushButton(
        string.Concat(
          StringTable.Lookup(131924), separator.ToString(), StringTable.Lookup(131929)),
        left, top, textWidth,
        new Action<ControlBase, Point>(ShowAircraftMenu)));
      aircraftButton.Font = FontScaling.Font18Bold;
      aircraftButton.Height += 20;
      left += step;
    }

    currentItem = container.AddControl<PushButton>(new PushButton(
      StringTable.Lookup(59037), left, top, textWidth,
      new Action<ControlBase, Point>(OnItemClick)));
    currentItem.Font = FontScaling.Font18Bold;
    currentItem.Height += 20;
    // Gives the button row a common height after the 20-pixel increases.
    ControlBase.MatchHeights(
      new ControlBase[] { activateButton, devicesButton, aircraftButton, currentItem });
    Reset();

    FinishLayout();
    // The flag is set only after FinishLayout, and the package totals are computed last.
    isInitialized = true;
    UpdatePackageTotals();
  }

  protected override bool ValidateEntries()
  {
    return base.ValidateEntries();
  }

  protected override void OnAfterLoad()
  {
    base.OnAfterLoad();

    // The restore offer is considered only when no user file sync has been recorded, the bootup
    // counter is at most 12, and there is no aircraft ID, no local data and no custom location.
    if (AppState.DisplayState.LastUserFileSyncDateTicks != 0L)
      return;
    if (AppState.DisplayState.BootupCounter > 12)
      return;
    if (
      !string.IsNullOrEmpty(AircraftProfile.Current.AircraftID) ||
      AppCore.HasLocalData() ||
      CustomLocation.Controller.Instance.AllCount() != 0
    )
    {
      return;
    }

    ServiceResult result;
    AppCore.DeviceListRequest devices = AppCore.RequestDeviceList(out result);
    if (devices == null)
      return;
    // Deferred to the next tick so the prompt opens after loading has finished.
    if (devices.Devices.Count > 0)
      Platform.Instance.ExecuteOnNextTick(() => OfferUserFileRestore(devices));
  }

  protected override void ApplyState(NumericKeypad keypad)
  {
  }
  #endregion

  // MARK: Functions
  // ---------------
  #region Functions
  public static StatusForm CreateHiddenInstance()
  {
    // Returns a new, not yet shown form only when no instance exists or the current one is hidden;
    // otherwise it returns null. Current is set later, by InitializeComponents.
    if (Current == null || !Current.Visible)
      return new StatusForm(null);
    return null;
  }

  public static bool ValidateFlightPlan(IForm owner)
  {
    // Repeats until a code succeeds, the input is cancelled, or the user answers No on the failure
    // prompt.
    while (true)
    {
      bool cancelled;
      string code = ValidatedInputDialog.ShowInputDialogCore(
        owner, StringTable.Lookup(132064), StringTable.Lookup(132086), "",
        8, true, 14, InputMode.PhoneNumberMode, out cancelled);
      if (cancelled)
        return false;

      AccountApi.ApiResponse response = null;
      // Codes shorter than 5 characters are not submitted; the null response then leads to the
      // generic error text.
      if (code.Length >= 5)
        response = AccountApi.SubmitActivationCode(
          SubscriptionManager.Instance.CurrentProfile, code);

      if (response != null && response.Result == ServiceResult.Success)
      {
        string message;
        // Uses the message item from the parsed response if it exists, and otherwise a fixed
        // fallback text.
        if (!response.ParsedResponse.Items.TryGetValue(
          StringTable.Lookup(132093), out message))
        {
          message = StringTable.Lookup(132033);
        }
        iMessageBox.ShowModal(
          owner, StringTable.Lookup(132045) + message,
          StringTable.Lookup(131605), iMessageBox.Buttons.OK);
        // The login is revalidated before returning true, so callers see updated subscription
        // state.
        AccountApi.ValidateLogin(SubscriptionManager.Instance.CurrentProfile);
        return true;
      }

      string error = response != null
        ? response.ErrorMessage
        : StringTable.Lookup(131694);
      iMessageBox.HighlightButtonIndex = 2;
      if (iMessageBox.ShowModal(
        owner,
        StringTable.Lookup(131654) + error + StringTable.Lookup(131747),
        StringTable.Lookup(131835), iMessageBox.Buttons.YesNo,
        StringTable.Lookup(58094), StringTable.Lookup(56644)) == iDialogResult.No)
      {
        return false;
      }
    }
  }

  protected void ShowAircraftMenu(ControlBase sender, Point location)
  {
    PageEditor.ShowPopupMenu(this, location, true);
  }

  /// <summary>
  /// Returns false when this device is already listed, or when the cycle is usable or its primary
  /// record is current; otherwise the cycle's default permission decides. The optional profile
  /// switch runs before these checks, and they still read the same cycle object.
  /// </summary>
  private bool CanRegisterDevice(DataCycle cycle, bool switchIfUnusable)
  {
    if (cycle.Identifiers.Contains(DeviceProfile.LoadMacAddress()))
      return false;

    if (switchIfUnusable && !cycle.IsUsable && !cycle.PrimaryRecord.IsCurrent)
    {
      SubscriptionManager.Instance.SwitchProfile(
        null, SubscriptionManager.Instance.CurrentProfile);
    }

    if (cycle.IsUsable || cycle.PrimaryRecord.IsCurrent)
      return false;
    return cycle.IsDefaultAllowed;
  }

  private void OnLinkClicked(ControlBase sender, Point location)
  {
    Process.Start(StringTable.Lookup(132001));
  }

  private void OnActivateClicked(ControlBase sender, Point location)
  {
    // After a successful activation the dialog is replaced by a fresh instance, built by
    // CreateHiddenInstance.
    if (ValidateFlightPlan(this))
      SwitchTo(new Func<FormBase>(CreateHiddenInstance));
  }

  private void OnDevicesClicked(ControlBase sender, Point location)
  {
    // The first item is always this device, highlighted, followed by every other identifier in the
    // cycle; this device is skipped in the loop so it is not listed twice.
    Application.PopupMenu menu = new Application.PopupMenu(
      StringTable.Lookup(131794), Coordinate.Null,
      Platform.Instance.MousePosition, this);
    DataCycle cycle = sender.Tag as DataCycle;
    string thisDevice = DeviceProfile.LoadMacAddress();
    string itemText = DeviceProfile.FormatDisplayName(thisDevice).Replace(
      StringTable.Lookup(44544), StringTable.Lookup(166427)) +
      StringTable.Lookup(131893);
    menu.AddItem<string>(
      itemText, menu.ForwardImgPath, thisDevice,
      new Action<Coordinate, Point, string>(OnDeviceSelected));
    menu.HighlightLastItem();

    foreach (string identifier in cycle.Identifiers)
    {
      if (identifier == thisDevice)
        continue;

      itemText = DeviceProfile.FormatDisplayName(identifier).Replace(
        StringTable.Lookup(44544), StringTable.Lookup(166427));
      menu.AddItem<string>(
        itemText, menu.ForwardImgPath, identifier,
        new Action<Coordinate, Point, string>(OnDeviceSelected));
    }
    menu.Show();
  }

  private void OnDeviceSelected(Coordinate coordinate, Point location, string macAddress)
  {
    bool isThisDevice = macAddress == DeviceProfile.LoadMacAddress();
    string lowered = macAddress.ToLower();

    if (!isThisDevice)
    {
      // Another device can be removed only if its lowercased identifier starts with one of three
      // looked-up prefixes; otherwise a message is shown and nothing is removed.
      if (
        !lowered.StartsWith(StringTable.Lookup(134446)) &&
        !lowered.StartsWith(StringTable.Lookup(134449)) &&
        !lowered.StartsWith(StringTable.Lookup(134455))
      )
      {
        iMessageBox.ShowModal(
          null, StringTable.Lookup(134459),
          StringTable.Lookup(134563), iMessageBox.Buttons.OK);
        return;
      }
    }

    if (isThisDevice)
    {
      iDialogResult answer = iDialogResult.No;
      SubscriptionManager manager = SubscriptionManager.Instance;
      // No confirmation is asked while a subscription is active or not expired. Otherwise the
      // prompt mentions the location age rounded to whole days (2.6 becomes 3) when such a
      // location exists, or uses a generic text.
      if (manager.HasActiveSubscription || !manager.IsExpired)
      {
        answer = iDialogResult.Yes;
      }
      else if (
        manager.CurrentAccount.Location != null &&
        !manager.CurrentAccount.Location.PrimaryRecord.IsCurrent
      )
      {
        TimeSpan age = manager.CurrentAccount.Location.Age;
        int days = (int)Math.Round(age.TotalDays);
        answer = iMessageBox.ShowModal(
          null,
          string.Concat(StringTable.Lookup(134529), days, StringTable.Lookup(134599)),
          StringTable.Lookup(134321), iMessageBox.Buttons.YesNo,
          StringTable.Lookup(134280), StringTable.Lookup(56644));
      }
      else
      {
        answer = iMessageBox.ShowModal(
          null, StringTable.Lookup(134296),
          StringTable.Lookup(135136), iMessageBox.Buttons.YesNo,
          StringTable.Lookup(135160), StringTable.Lookup(56644));
      }

      if (answer == iDialogResult.No)
        return;
    }
    else if (iMessageBox.ShowModal(
      null,
      StringTable.Lookup(135119) + DeviceProfile.FormatDisplayName(macAddress) +
        StringTable.Lookup(3846),
      StringTable.Lookup(134782), iMessageBox.Buttons.YesNo,
      StringTable.Lookup(134751), StringTable.Lookup(56644)) != iDialogResult.Yes)
    {
      return;
    }

    DeviceProfile device = new DeviceProfile();
    device.MacAddress = macAddress;
    ServiceResult result = AccountApi.RemoveDeviceSubscription(
      SubscriptionManager.Instance.CurrentProfile, device);

    // Any failure stops removal of another device, with a message only for Rejected. For this
    // device, processing goes on after a failure.
    if (result != ServiceResult.Success && !isThisDevice)
    {
      if (result == ServiceResult.Rejected)
      {
        iMessageBox.ShowModal(
          null, StringTable.Lookup(134833),
          StringTable.Lookup(133462), iMessageBox.Buttons.OK);
      }
      return;
    }

    if (isThisDevice)
    {
      // After removing this device, the profile is refreshed, the profile name and account vendor
      // are blanked, the device is updated on the server and defaults are saved.
      SubscriptionManager.Instance.RefreshProfile();
      SubscriptionManager.Instance.CurrentProfile.Name = "";
      SubscriptionManager.Instance.CurrentAccount.Vendor = "";
      AccountApi.UpdateDevice(SubscriptionManager.Instance.CurrentAccount);
      SubscriptionManager.Instance.SaveDefault();
    }

    iMessageBox.ShowModal(
      null,
      DeviceProfile.FormatDisplayName(macAddress) + StringTable.Lookup(133553),
      StringTable.Lookup(133600), iMessageBox.Buttons.OK);
    Close();

    // Removing another device schedules a settings reload on the next tick, after this form has
    // closed.
    if (!isThisDevice)
    {
      Platform.Instance.ExecuteOnNextTick(
        StringTable.Lookup(133630),
        new Action(AppServices.AppSettings.Reload));
    }
  }

  private void OfferUserFileRestore(AppCore.DeviceListRequest devices)
  {
    if (!AppCore.IsSignedIn())
      return;

    bool hasThisDevice = false;
    string thisDevice = DeviceProfile.LoadMacAddress();
    // The loop does not break early; it only records whether this device appears in the list.
    foreach (AppCore.DeviceListRequest.Waypoint2 device in devices.Devices)
    {
      if (thisDevice == device.DeviceId)
        hasThisDevice = true;
    }

    if (hasThisDevice)
    {
      AppCore.UserManifestRequest manifest =
        AppCore.RequestUserManifest(AppCore.ServerPath.Main, thisDevice);
      if (manifest != null)
      {
        AppCore.UserManifestRequest.ManifestFile settingsFile =
          manifest.FindFile(StringTable.Lookup(97440));
        if (
          settingsFile != null &&
          Paths.FileExists(Application.Settings.FilePath)
        )
        {
          FileInfo info = new FileInfo(Application.Settings.FilePath);
          DateTime modified = info.LastWriteTime;
          // A local settings file whose write time matches the server copy to the tick means no
          // restore is needed for this device. If it was the only device, no prompt appears.
          if (modified.Ticks == settingsFile.Modified.Ticks)
          {
            hasThisDevice = false;
            if (devices.Devices.Count == 1)
              return;
          }
        }
      }
    }

    // A device that still needs a restore gets a prompt to open it directly. Otherwise the user is
    // offered the popup menu instead.
    if (hasThisDevice)
    {
      iMessageBox.HighlightButtonIndex = 2;
      if (iMessageBox.ShowModal(
        (IForm)this, StringTable.Lookup(133334),
        StringTable.Lookup(134055), iMessageBox.Buttons.YesNo,
        StringTable.Lookup(134023), StringTable.Lookup(95668)) != iDialogResult.Yes)
      {
        return;
      }
      PageEditor.Open(this, thisDevice);
      return;
    }

    iMessageBox.HighlightButtonIndex = 2;
    if (iMessageBox.ShowModal(
      (IForm)this, StringTable.Lookup(134038),
      StringTable.Lookup(133635), iMessageBox.Buttons.YesNo,
      StringTable.Lookup(133653), StringTable.Lookup(95668)) == iDialogResult.Yes)
    {
      PageEditor.ShowPopupMenu(this, Platform.Instance.MousePosition, false);
    }
  }

  /// <summary>
  /// Starts from the amount of the annual base package. Each toggle's Tag is a price label whose
  /// Tag is the package; the price is the amount plus 1, for example 4 becomes 5, and it is added
  /// to the total only for checked toggles.
  /// </summary>
  private VersionNumber UpdatePackageTotals()
  {
    if (totalButton == null)
      return VersionNumber.Zero;

    List<PackageEntry> packages =
      PackageEntry.CreateDefaults(DeviceProfile.DefaultSource);
    VersionNumber total =
      PackageEntry.FindMatch(Platform2.Base, CycleType.Annual, packages).Amount;

    foreach (ToggleImageButton toggle in packageToggles)
    {
      LabelLayer priceLabel = toggle.Tag as LabelLayer;
      PackageEntry package = priceLabel.Tag as PackageEntry;
      if (package == null)
        continue;

      VersionNumber price = VersionNumber.Of(package.Amount.Value + 1);
      if (toggle.IsChecked)
        total.Value += price.Value;
      priceLabel.Text = FormatPackagePrice(toggle.IsChecked, price);
      // Checked prices use the selected colour; unchecked ones use the warning colour.
      priceLabel.TextColor = toggle.IsChecked ? selectedTextColor : warningTextColor;
    }

    totalButton.Text = total.Text;
    return total;
  }

  private string FormatPackagePrice(bool selected, VersionNumber price)
  {
    if (selected)
      return StringTable.Lookup(133353) + price.Text + StringTable.Lookup(133365);
    return StringTable.Lookup(133313) + price.Text + StringTable.Lookup(133320);
  }

  private string GetExpiryText(DataSubscription record)
  {
    return record.ExpiryText;
  }
  #endregion
}
