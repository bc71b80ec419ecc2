/*
 * Collects a name from one text field, stores it on the current profile and on the account's
 * Vendor, saves, registers the device, confirms and closes. InitializeComponents builds a message,
 * a header, the field, two buttons and a checked toggle. RefreshControls keeps the submit button's
 * Enabled tracking IsFirstRecordValid, and both the keypad and the button call ApplyPlanName.
 */
using System;
using System.Drawing;
using lorriRo;

internal class PlanNameDialog : DialogBase
{
   private static PlanNameDialog currentDialog;
   private PushButton submitButton;
   private ToggleImageButton optionToggle;

   public static PlanNameDialog CurrentDialog
   {
      get
      {
         return currentDialog;
      }
      private set
      {
         currentDialog = value;
      }
   }

   /// <summary>
   /// Builds a fresh dialog on every call and shows it with ShowDialog, without checking
   /// CurrentDialog.
   /// </summary>
   public static void Display()
   {
      PlanNameDialog dialog = new PlanNameDialog(null);
      dialog.ShowDialog();
   }

   protected PlanNameDialog(IForm owner) : base(owner)
   {
   }

   protected override void InitializeComponents()
   {
      CurrentDialog = this;
      ClearContent();
      SubscriptionManager manager = SubscriptionManager.Instance;
      Title = StringTable.Lookup(149475);
      ShowTitleBar(false);
      int top = TitleBar.Bottom + 5;
      int left = 10;
      BitmapFont textFont = FontScaling.Font14Regular;
      BitmapFont headerFont = FontScaling.Font14Bold;
      int rowHeight = FontScaling.isHighDensity ? 60 : 50;
      int margin = 10;
      int width = Width - 2 * margin;
      string message = StringTable.Lookup(149441);
      Size messageSize = FontScaling.ScaleFont(textFont).MeasureWrapped(message, width - 20);
      // The label gets the measured height plus 10 pixels, and the next row starts 15 below it.
      top = this.AddControl<LabelLayer>(new LabelLayer(message, new Rectangle(left, top, width, messageSize.Height + 10), 0, textFont, null, null)).Bottom + 15;
      this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(144851), new Rectangle(left, top, width, rowHeight), 0, headerFont, null, null)).zxc = true;
      top += rowHeight;

      CurrentRecord = this.AddControl<TextField>(new TextField(manager.ProfileLabel, new Rectangle(left, top, width, rowHeight), 5, textFont, null, null));
      CurrentRecord.RequiresRedraw = true;
      CurrentRecord.MaxLength = 100;
      CurrentRecord.Prompt = StringTable.Lookup(149500);
      CurrentRecord.Decoration = InputMode.EmailMode;
      // An existing account's Vendor replaces ProfileLabel as the starting text.
      if (SubscriptionManager.Instance != null && SubscriptionManager.Instance.CurrentAccount != null)
      {
         CurrentRecord.Text = SubscriptionManager.Instance.CurrentAccount.Vendor;
      }

      top = CurrentRecord.Bottom + 12;
      int buttonHeight = PushButton.DefaultSize + 10;
      // Two buttons share one row, each (Width - 30) / 2 wide with a 10-pixel gap; e.g. Width 400
      // gives 185 each, with the second button starting at 205.
      int buttonWidth = (Width - 30) / 2;
      submitButton = AddButton(StringTable.Lookup(149070), left, top, buttonWidth, new Action<ControlBase, Point>(OnSubmitClick));
      submitButton.Height = buttonHeight;
      // The starting state uses length over 3; RefreshControls switches to IsFirstRecordValid on
      // its next run.
      submitButton.Enabled = CurrentRecord.Text.Length > 3;
      submitButton.Highlighted = true;

      PushButton otherButton = AddButton(StringTable.Lookup(144435), left + (buttonWidth + 10), top, buttonWidth, new Action<ControlBase, Point>(OnItemDoubleClick));
      otherButton.Height = buttonHeight;
      top = otherButton.Bottom + 25;

      optionToggle = this.AddControl<ToggleImageButton>(new ToggleImageButton(StringTable.Lookup(149097), new Rectangle(left, top, width, 50)));
      optionToggle.IsChecked = true;
      SetKeypadEntry(CurrentRecord);
      FinishLayout();
   }

   protected override void RefreshControls()
   {
      base.RefreshControls();
      bool valid = IsFirstRecordValid();
      if (submitButton.Enabled != valid)
      {
         submitButton.Enabled = valid;
         // Render notification is posted for the next tick instead of during this refresh.
         Platform.Instance.ExecuteOnNextTick(new Action(NotifyStateChanged));
      }
   }

   protected override void OnSubmitNameRequested(NumericKeypad keypad)
   {
      ApplyPlanName();
   }

   private void OnSubmitClick(ControlBase control, Point clickPoint)
   {
      ApplyPlanName();
   }

   /// <summary>
   /// Does nothing unless the entry passes IsFirstRecordValid. Otherwise it writes the profile Name
   /// and, when an account exists, its Vendor, then saves with SaveDefault before registering the
   /// device, so the saved state already holds the new name.
   /// </summary>
   protected void ApplyPlanName()
   {
      if (!IsFirstRecordValid())
      {
         return;
      }

      SubscriptionManager.Instance.CurrentProfile.Name = CurrentRecord.Text;
      if (SubscriptionManager.Instance.CurrentAccount != null)
      {
         SubscriptionManager.Instance.CurrentAccount.Vendor = CurrentRecord.Text;
      }
      SubscriptionManager.Instance.SaveDefault();
      DeviceProfile profile;
      AccountApi.RegisterDevice(out profile);
      iMessageBox.ShowModal(this, StringTable.Lookup(149085), StringTable.Lookup(149176), iMessageBox.Buttons.OK);
      Close();
   }

   private void NotifyStateChanged()
   {
      ContentCanvas.RequestRender(StringTable.Lookup(147149));
   }
}
