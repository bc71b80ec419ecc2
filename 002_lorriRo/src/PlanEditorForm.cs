/*
 * Builds a sign-in style dialog that shows subscription status text, an account field configured
 * with EmailMode and a masked key field, then routes submission to one of several next forms.
 * InitializeComponents lays controls out top to bottom by advancing one running top coordinate.
 * The static PendingReset flag fixes its mode: the flag is copied into AllowOverwrite and then
 * cleared. RefreshState keeps the submit button's Enabled in step with AreRecordsEqual. Both the
 * keypad and the button funnel into SubmitCredentials, which validates, then switches forms or
 * calls TrySelectRecord, and finally syncs the account's Vendor with the entered text.
 */
using System;
using System.Drawing;
using lorriRo;

internal class PlanEditorForm : DialogBase
{
   /// <summary>
   /// Set by InitializeComponents to the most recently laid-out form; CreateIfNotVisible reads it
   /// so a second copy is not opened while one is visible.
   /// </summary>
   private static PlanEditorForm instance;
   private PushButton submitButton;
   /// <summary>
   /// Read and cleared by InitializeComponents, so a true value affects only the next form that
   /// lays itself out.
   /// </summary>
   public static bool PendingReset;

   public static PlanEditorForm Instance
   {
      get
      {
         return instance;
      }
      private set
      {
         instance = value;
      }
   }

   protected PlanEditorForm(IForm owner) : base(owner)
   {
   }

   /// <summary>
   /// Returns a new form when none is recorded or the recorded one is hidden, otherwise null, so
   /// callers must null-check the result.
   /// </summary>
   public static PlanEditorForm CreateIfNotVisible()
   {
      if (Instance == null || !Instance.Visible)
      {
         return new PlanEditorForm(null);
      }

      return null;
   }

   protected override void InitializeComponents()
   {
      Instance = this;
      ClearContent();
      Title = StringTable.Lookup(155320);
      // Compact when the screen is at most 600 tall, or narrower than 550 while under 740 tall;
      // e.g. 500x700 is compact and 500x800 is not. Compact drops the 5-pixel spacing and merges
      // the status text into one label.
      bool compact = Constants.Height <= 600 || Constants.Width < 550 && Constants.Height < 740;
      int spacing = compact ? 0 : 5;
      // Copy then clear, so the overwrite mode is used for this layout only.
      AllowOverwrite = PendingReset;
      PendingReset = false;
      int top = TitleBar.Bottom + spacing;
      int left = 10;
      BitmapFont textFont = Constants.IsCompactLayout ? FontScaling.Font13Regular : FontScaling.Font14Regular;
      BitmapFont scaledFont = FontScaling.ScaleFont(textFont);
      BitmapFont headerFont = FontScaling.Font13Bold;
      FontScaling.ScaleFont(headerFont);
      string message = "";
      SubscriptionManager manager = SubscriptionManager.Instance;
      int messageHeight;

      // Status text is built only in normal mode; in overwrite mode the label holds just the
      // account-state sentence added below.
      if (!AllowOverwrite)
      {
         if (manager.Subscription == null)
         {
            message = StringTable.Lookup(155270);
         }
         else if (manager.IsFreeTrial)
         {
            message = StringTable.Lookup(155377) + (manager.HasActiveSubscription ? StringTable.Lookup(155388) : StringTable.Lookup(155383)) + StringTable.Lookup(155330);
         }
         else
         {
            TimeSpan remainingTime = manager.SubscriptionRemaining;
            // Whole hours, truncated; under 72 hours the count is shown in hours, otherwise in
            // whole days, e.g. 71 h stays 71 while 100 h becomes 4.
            long hours = (int)remainingTime.TotalHours;
            long days = hours / 24L;
            string remaining = hours < 72L ? hours.ToString() + StringTable.Lookup(155357) : days.ToString() + StringTable.Lookup(62246);
            message = StringTable.Lookup(155377) + (manager.HasActiveSubscription ? StringTable.Lookup(155388) : StringTable.Lookup(155383)) + StringTable.Lookup(153892) + remaining + StringTable.Lookup(153911);
         }

         // Non-compact gives the status its own label and empties the message so the next label
         // holds only the account-state text; compact appends a separator so both parts share one
         // label.
         if (!compact)
         {
            messageHeight = scaledFont.MeasureWrapped(message, Width - 20).Height;
            top = this.AddControl<LabelLayer>(new LabelLayer(message, new Rectangle(left, top, Width - 20, messageHeight), 0, textFont, null, null)).Bottom + 5 + spacing;
            message = "";
         }
         else
         {
            message += StringTable.Lookup(61573);
         }
      }

      // Exactly one account-state sentence is appended, checking a placeholder profile first, then
      // overwrite mode.
      if (manager.CurrentProfile.IsPlaceholder)
      {
         message += StringTable.Lookup(153877);
      }
      else if (AllowOverwrite)
      {
         message += StringTable.Lookup(153993);
      }
      else
      {
         message += StringTable.Lookup(154071);
      }

      // Compact measures with the unscaled font, otherwise with the scaled one, while the label
      // itself is always created with textFont.
      if (compact)
      {
         messageHeight = textFont.MeasureWrapped(message, Width - 20).Height;
      }
      else
      {
         messageHeight = scaledFont.MeasureWrapped(message, Width - 20).Height;
      }

      // On very short compact screens the label height is capped at 44 pixels, limiting how far it
      // pushes the fields down.
      if (compact && Constants.Height < 550)
      {
         messageHeight = MathUtil.Clamp(messageHeight, 0, 44);
      }

      top = this.AddControl<LabelLayer>(new LabelLayer(message, new Rectangle(left, top, Width - 20, messageHeight), 0, textFont, null, null)).Bottom + 5 + spacing;

      int labelHeight = FontScaling.isHighDensity ? 36 : 30;
      int fieldHeight = FontScaling.isHighDensity ? 55 : 45;
      if (Constants.IsCompactLayout)
      {
         labelHeight = FontScaling.isHighDensity && !compact ? 30 : 22;
         fieldHeight = FontScaling.isHighDensity ? 42 : 36;
      }

      int emailWidth = 385 + Constants.ExtraWidth;
      int passwordWidth = 160;
      int buttonWidth = 160;
      // Narrow screens use a slimmer account field and move the submit button to its own
      // full-width row instead of beside the key field.
      bool narrow = Constants.Width < Constants.CompactDimensionThreshold;
      if (narrow)
      {
         emailWidth = 290 + Constants.ExtraWidth;
         passwordWidth = 160;
         buttonWidth = 225;
      }

      // Columns run account field, 10-pixel gap, key field, 10-pixel gap, submit button; on a wide
      // screen with ExtraWidth 0 the key column starts at 405 and the button at 575.
      int passwordLeft = left + emailWidth + 10;
      int buttonLeft = passwordLeft + passwordWidth + 10;

      this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(144889), new Rectangle(left, top, emailWidth, labelHeight), 5, headerFont, null, null));
      this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(144799), new Rectangle(passwordLeft, top, passwordWidth, labelHeight), 5, headerFont, null, null));
      top += labelHeight;

      CurrentRecord = this.AddControl<TextField>(new TextField(manager.ProfileLabel, new Rectangle(left, top, emailWidth, fieldHeight), 5, textFont, null, null));
      CurrentRecord.RequiresRedraw = true;
      CurrentRecord.MaxLength = 100;
      CurrentRecord.Prompt = StringTable.Lookup(16837);
      CurrentRecord.Decoration = InputMode.EmailMode;
      // In overwrite mode the account field is disabled.
      CurrentRecord.Enabled = !AllowOverwrite;
      // An existing account's Vendor replaces ProfileLabel as the starting text.
      if (SubscriptionManager.Instance != null && SubscriptionManager.Instance.CurrentAccount != null)
      {
         CurrentRecord.Text = SubscriptionManager.Instance.CurrentAccount.Vendor;
      }

      // A placeholder profile starts with an empty key field; otherwise the stored key is decoded
      // into it.
      string password = manager.CurrentProfile.IsPlaceholder ? "" : SessionRecord.Decode(manager.CurrentProfile.Key);
      CompareRecord = this.AddControl<TextField>(new TextField(password, new Rectangle(passwordLeft, top, passwordWidth, fieldHeight), 5, textFont, null, null));
      CompareRecord.RequiresRedraw = true;
      CompareRecord.IsMasked = true;
      CompareRecord.MaxLength = 20;
      CompareRecord.Prompt = StringTable.Lookup(16837);
      CompareRecord.Decoration = InputMode.NormalMode;

      int buttonHeight = PushButton.DefaultSize + 5;
      if (FontScaling.isHighDensity && !compact)
      {
         buttonHeight += 10;
      }

      if (narrow)
      {
         // Skips one label height below the key field, leaving room for the link row placed at
         // CurrentRecord.Bottom + 5.
         top = CompareRecord.Bottom + 20 + labelHeight;
         submitButton = AddButton(StringTable.Lookup(16837), left, top, Width - 2 * left, new Action<ControlBase, Point>(OnSubmitClick));
         submitButton.Height = buttonHeight;
      }
      else
      {
         submitButton = AddButton(StringTable.Lookup(16837), buttonLeft, top, buttonWidth, new Action<ControlBase, Point>(OnSubmitClick));
         submitButton.Height = fieldHeight;
      }

      submitButton.Highlighted = true;

      // The two links line up under the account and key columns.
      top = CurrentRecord.Bottom + 5;
      LabelLayer createLink = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(153723), new Rectangle(left, top, passwordWidth - 10, labelHeight + spacing), 5, FontScaling.Font16Underline, null, iColors.UI.TextLink));
      createLink.IsHighlighted = true;
      createLink.ifu = false;
      createLink.Click += new Action<ControlBase, Point>(OnItemDoubleClick);
      LabelLayer resetLink = this.AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(153674), new Rectangle(passwordLeft, top, passwordWidth, labelHeight + spacing), 5, FontScaling.Font16Underline, null, iColors.UI.TextLink));
      resetLink.IsHighlighted = true;
      resetLink.ifu = false;
      resetLink.Click += new Action<ControlBase, Point>(OnResetPasswordClick);

      // Focus starts on the key field when the account entry already passes IsFirstRecordValid,
      // otherwise on the account field.
      TextField focusField = IsFirstRecordValid() ? CompareRecord : CurrentRecord;
      SetKeypadEntry(focusField);

      // The bottom button sits buttonHeight + 5 + spacing above ScreenInfo.Top.
      top = ScreenInfo.Top - buttonHeight - 5 - spacing;
      // In overwrite mode the cancel button takes the submit button's column and width; otherwise
      // it fills the third of three equal slots with 20-pixel gaps, e.g. Width 480 gives 140-wide
      // slots and a left edge of 330.
      if (AllowOverwrite)
      {
         currentItem = AddButton(StringTable.Lookup(56644), submitButton.Left, top, submitButton.Width, new Action<ControlBase, Point>(OnItemClick));
         currentItem.Height = buttonHeight;
      }
      else
      {
         int cancelWidth = (Width - 60) / 3;
         currentItem = AddButton(StringTable.Lookup(56644), left + 2 * (cancelWidth + 20), top, cancelWidth, new Action<ControlBase, Point>(OnItemClick));
         currentItem.Height = buttonHeight;
      }

      CurrentRecord.NextField = CompareRecord;
      // Normal mode calls Reset; overwrite mode only clears the key field.
      if (!AllowOverwrite)
      {
         Reset();
      }
      else
      {
         CompareRecord.Text = "";
      }

      // The starting state must match AreRecordsEqual so RefreshState reacts only to later
      // changes.
      submitButton.Enabled = AreRecordsEqual();
      FinishLayout();
   }

   protected override void OnAfterLoad()
   {
      base.OnAfterLoad();
   }

   /// <summary>
   /// In overwrite mode, confirming goes to StatusForm instead of the base handling.
   /// </summary>
   protected override void ConfirmSelection()
   {
      if (AllowOverwrite)
      {
         SwitchTo(new Func<FormBase>(StatusForm.CreateHiddenInstance));
         return;
      }

      base.ConfirmSelection();
   }

   /// <summary>
   /// Validates the entered account, asks AccountApi whether it exists, asks the user to confirm,
   /// then requests the reset and reports the outcome. A CommunicationsFailed check returns with no
   /// message from this method.
   /// </summary>
   private void OnResetPasswordClick(ControlBase control, Point clickPoint)
   {
      string email = CurrentRecord.Text;
      if (!IsFirstRecordValid())
      {
         iMessageBox.ShowModal(null, StringTable.Lookup(153690) + email + StringTable.Lookup(153794), StringTable.Lookup(154401), iMessageBox.Buttons.OK);
         return;
      }

      ServiceResult result = AccountApi.CheckUserExists(email);
      if (result == ServiceResult.CommunicationsFailed)
      {
         return;
      }

      if (result == ServiceResult.Rejected)
      {
         iMessageBox.ShowModal(null, StringTable.Lookup(154423) + email + StringTable.Lookup(154379), StringTable.Lookup(154606), iMessageBox.Buttons.OK);
         return;
      }

      if (iMessageBox.ShowModal(null, StringTable.Lookup(154565) + email + StringTable.Lookup(154157), StringTable.Lookup(154131), iMessageBox.Buttons.YesNo, StringTable.Lookup(154211), StringTable.Lookup(56644)) == iDialogResult.Yes)
      {
         if (AccountApi.RequestPasswordReset(email) == ServiceResult.Accepted)
         {
            iMessageBox.ShowModal(null, StringTable.Lookup(154355) + email + StringTable.Lookup(154322), StringTable.Lookup(148768), iMessageBox.Buttons.OK);
         }
         else
         {
            iMessageBox.ShowModal(null, StringTable.Lookup(154176) + email + StringTable.Lookup(154204), StringTable.Lookup(154262), iMessageBox.Buttons.OK);
         }
      }
   }

   protected override void RefreshState()
   {
      base.RefreshState();
      // Only reacts when record equality differs from the button state, then posts the notification
      // on the next tick instead of during this refresh.
      if (AreRecordsEqual() != submitButton.Enabled)
      {
         submitButton.Enabled = AreRecordsEqual();
         Platform.Instance.ExecuteOnNextTick(new Action(NotifyStateChanged));
      }
   }

   protected override void OnSubmitRequested(NumericKeypad keypad)
   {
      SubmitCredentials();
   }

   private void OnSubmitClick(ControlBase control, Point clickPoint)
   {
      SubmitCredentials();
   }

   /// <summary>
   /// Shared by the keypad submit and the button click.
   /// </summary>
   private void SubmitCredentials()
   {
      // Text ending in SessionRecord.SuffixMarker clears the field and closes the form before any
      // other check.
      if (CurrentRecord.Text.EndsWith(SessionRecord.SuffixMarker))
      {
         CurrentRecord.Text = "";
         Close();
         return;
      }

      // When the records do not match, the message names which field is at fault, chosen by
      // whether the account entry is valid.
      if (!AreRecordsEqual())
      {
         string field = IsFirstRecordValid() ? StringTable.Lookup(144426) : StringTable.Lookup(149323);
         iMessageBox.ShowModal(null, StringTable.Lookup(149330) + field + StringTable.Lookup(149416), StringTable.Lookup(149377) + field, iMessageBox.Buttons.OK);
         return;
      }

      // In overwrite mode the form moves on to RouteEditorForm only if TrySelectRecord succeeds,
      // and returns before the Vendor sync below.
      if (AllowOverwrite)
      {
         if (!TrySelectRecord(true))
         {
            return;
         }

         SwitchTo(new Func<FormBase>(RouteEditorForm.Create));
         return;
      }

      // In normal mode the Vendor sync below still runs after either branch, including after
      // switching to StatusForm.
      if (CanProceed())
      {
         SwitchTo(new Func<FormBase>(StatusForm.CreateHiddenInstance));
      }
      else
      {
         TrySelectRecord(true);
      }

      // A changed account text is written to the current account and sent through
      // AccountApi.UpdateDevice; unchanged text makes no call.
      if (SubscriptionManager.Instance.CurrentAccount != null && SubscriptionManager.Instance.CurrentAccount.Vendor != CurrentRecord.Text)
      {
         SubscriptionManager.Instance.CurrentAccount.Vendor = CurrentRecord.Text;
         AccountApi.UpdateDevice(SubscriptionManager.Instance.CurrentAccount);
      }
   }

   /// <summary>
   /// Runs one tick after RefreshState flips the button, asking the canvas to render.
   /// </summary>
   private void NotifyStateChanged()
   {
      ContentCanvas.RequestRender(StringTable.Lookup(149386));
   }
}
