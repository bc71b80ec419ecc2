/*
 * Shows a modal disclaimer at startup, persists when it was confirmed, and closes the application
 * if it is declined. After an accepted startup it schedules an activation prompt that asks for an
 * email address, validates it, stores it on the current account and reports the device to the
 * account service. ContentPanel3 is a separate fixed-size window with a content panel and a
 * centered close button. Its helpers stack images and labels down that panel by advancing a
 * caller-held y offset passed by ref.
 */
using System;
using System.Drawing;

using lorriRo;

internal class LicenseDialog : FormBase
    {
        private PushButton acceptButton;
        private PushButton declineButton;
        private LabelLayer textLabel;
        private string disclaimerText;

        public static bool DisclaimerAccepted
        {
            get { return AppServices.DisclaimerAccepted; }
            set { AppServices.DisclaimerAccepted = value; }
        }

        /// <summary>
        /// When a is true the dialog is always shown, and acceptance just returns without touching
        /// the confirmation date, the boot counter or activation. Otherwise the dialog is shown
        /// only once more than 30 days have passed since the stored confirmation date.
        /// </summary>
        public static void ShowDisclaimer(bool a)
        {
            string t = ChartLibraryPage.ReadFirstLine(Constants.DataDir + StringTable.Lookup(88499));
            if (a)
            {
                if (new LicenseDialog(null, t).ShowDialog() != iDialogResult.OK)
                    DeclineDisclaimer();
                return;
            }
            // Example: confirmed on day 0, a launch on day 30 skips the dialog and a launch on day
            // 31 shows it. The MinValue written by DeclineDisclaimer makes this condition true on
            // the next start.
            if (Time.Now > AppState.DisplayState.DisclaimerConfirmationDate.AddDays(30))
            {
                DisclaimerAccepted = new LicenseDialog(null, t).ShowDialog() == iDialogResult.OK;
                if (!DisclaimerAccepted)
                {
                    DeclineDisclaimer();
                    return;
                }
                AppState.DisplayState.DisclaimerConfirmationDate = Time.Now;
            }
            else DisclaimerAccepted = true;
            // Reached only on the non-forced path after acceptance, so the counter and any new
            // confirmation date are saved together.
            AppState.DisplayState.BootupCounter++;
            AppState.DisplayState.Save();
            CheckActivation();
        }

        /// <summary>
        /// Resets the confirmation date so the next startup must ask again, and saves it before the
        /// application exits so the reset persists.
        /// </summary>
        private static void DeclineDisclaimer()
        {
            AppState.DisplayState.DisclaimerConfirmationDate = DateTime.MinValue;
            AppState.DisplayState.Save();
            Platform.Instance.ExitApplication(null, null);
        }

        /// <summary>
        /// Ticks the map event router, then waits 7 seconds before offering activation, and only if
        /// the account's wdk is still empty.
        /// </summary>
        private static void CheckActivation()
        {
            MapOverlayManager afbVar = AppState.MapEventRouter;
            afbVar.Tick();
            if (string.IsNullOrEmpty(SubscriptionManager.Instance.CurrentAccount.wdk))
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(7), new Action(PromptActivation));
        }

        private static void PromptActivation()
        {
            // While ModalForm is non-null the prompt is rescheduled every 2 seconds, so it never opens
            // on top of it; this repeats with no limit.
            if (FormBase.ModalForm != null)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), new Action(PromptActivation));
                return;
            }
            SubscriptionManager aauVar = SubscriptionManager.Instance;
            // Checked again because state can change during the delay. No prompt appears once wdk
            // is set or when there is no active subscription.
            if (!string.IsNullOrEmpty(aauVar.CurrentAccount.wdk) || !aauVar.HasActiveSubscription)
                return;
            // A profile value already present is copied into the account and saved without showing
            // the dialog.
            if (!string.IsNullOrEmpty(aauVar.CurrentProfile.aasc))
            {
                aauVar.CurrentAccount.wdk = aauVar.CurrentProfile.aasc;
                aauVar.SaveDefault();
                return;
            }
            string text;
            // Either a fixed message or one formatted with whole days, where the int cast
            // truncates. Example: 12.8 days gives 12.
            if (aauVar.Subscription.aaup)
                text = StringTable.Lookup(194106);
            else text = string.Format(StringTable.Lookup(194509), (int)aauVar.Subscription.aaut.TotalDays);
            string description = StringTable.Lookup(194144) + text + StringTable.Lookup(194174);
            ValidatedInputDialog udVar = new ValidatedInputDialog(null, InputMode.EmailMode, 100, true, StringTable.Lookup(194282), description, StringTable.Lookup(194300));
            udVar.LinkLabel.Click += OnLinkClick;
            udVar.InputText = aauVar.CurrentProfile.aasc;
            // ValidateAccount decides whether the entered text is accepted, and
            // IsProfileEmailMissing is supplied as the completion check.
            udVar.Validator = ValidateAccount;
            udVar.CompletionCheck = IsProfileEmailMissing;
            udVar.MinimumLength = 0;
            udVar.OkButton.Text = StringTable.Lookup(194254);
            udVar.CancelButton.Text = StringTable.Lookup(194261);
            udVar.ShowDialog();
        }

        /// <summary>
        /// Returns true while the current profile's aasc is null or empty.
        /// </summary>
        private static bool IsProfileEmailMissing()
        {
            return string.IsNullOrEmpty(SubscriptionManager.Instance.CurrentProfile.aasc);
        }

        private static void OnLinkClick(ControlBase kkVar, Point point)
        {
            NavaidPickerForm uoVar = NavaidPickerForm.Create();
            uoVar.ShowDialog();
        }

        /// <summary>
        /// Empty or malformed input shows a message and returns false, leaving the account
        /// unchanged. Valid input is stored in wdk and pendingProfileName and saved before the
        /// service call. A non-Accepted result from UpdateDevice only shows a message and still
        /// returns true, so the locally saved value stays.
        /// </summary>
        private static bool ValidateAccount(string o)
        {
            if (string.IsNullOrEmpty(o) || !AccountApi.IsValidEmail(o))
            {
                iMessageBox.ShowModal(AppServices.AppSettings.OpenDialog, StringTable.Lookup(192787), StringTable.Lookup(192926), iMessageBox.Buttons.OK);
                return false;
            }
            SubscriptionManager aauVar = SubscriptionManager.Instance;
            aauVar.CurrentAccount.wdk = o;
            SubscriptionManager.pendingProfileName = o;
            aauVar.SaveDefault();
            if (AccountApi.UpdateDevice(aauVar.CurrentAccount) != ServiceResult.Accepted)
                iMessageBox.ShowModal(AppServices.AppSettings.OpenDialog, StringTable.Lookup(194268), StringTable.Lookup(192770), iMessageBox.Buttons.OK);
            return true;
        }

        public LicenseDialog(IForm pForm, string text)
        {
            disclaimerText = text;
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            ClearContent();
            // Title height is 30 or 40 scaled by zoomScale. Example: zoomScale 1.5 in a
            // non-compact layout gives 60.
            int num = (int)Math.Round(FontScaling.zoomScale * (Constants.IsCompactLayout ? 30 : 40));
            BitmapFont hgaliik = Constants.IsCompactLayout ? FontScaling.Font16Bold : FontScaling.Font22Bold;
            LabelLayer title = AddControl<LabelLayer>(new LabelLayer(StringTable.Lookup(196221), new Rectangle(3, 3, Width - 6, num), 0, hgaliik, ColorPalette.White, (iColor)iColors.Red_Dark));
            title.Text_Antialiased = true;
            AddDragHandle(title);
            ContentCanvas.BorderPen = MapStyleCatalog.RedPen3;
            ContentCanvas.BackColor = (iColor)iColors.Gray_Dark;
            // The panel starts 2 px under the title and leaves room at the bottom for a button
            // height plus 40 px.
            ContentPanel = new ContentPanel2(this, 4, title.Bottom + 2, Width - 8, Height - title.Bottom - PushButton.DefaultSize - 40);
            string text = StringTable.Lookup(193012);
            BitmapFont textFont = Constants.IsCompactLayout ? FontScaling.Font14Regular : FontScaling.Font20Regular;
            // Wrap width for the disclaimer text leaves 57 px of the form width unused.
            int num2 = Width - 42 - 15;
            // Text is measured at the same 0.94 scale later assigned to Text_FontSize, so the label bounds
            // match the rendered size.
            Size size = FontScaling.ScaleFont(textFont).MeasureScaled(text, num2 + 2, 0.94f);
            textLabel = (LabelLayer)ContentPanel.AddControl(new LabelLayer(text, new Rectangle(5, 2, size.Width, size.Height + 5), 0, textFont, (ThemeBrush)null, (iColor)null));
            textLabel.Text_FontSize = 0.94f;
            textLabel.ifu = false;
            textLabel.ifx = 0;
            // The button row is placed from Constants.Height rather than from the form's own
            // height. Both buttons are then made 25 px taller.
            int num3 = Constants.Height - 30 - PushButton.DefaultSize;
            BitmapFont buttonFont = Constants.IsCompactLayout ? FontScaling.Font13Bold : FontScaling.Font20Bold;
            // Accept spans x 10 to Width-190, and decline spans Width-180 to Width-10, so the pair
            // leaves a 10 px margin on each side.
            acceptButton = AddButton(StringTable.Lookup(196174), 10, num3, Width - 200, OnAcceptClick);
            acceptButton.Height += 25;
            acceptButton.Theme = buttonFont;
            // The decline button sits 10 px right of the accept button's Right edge with a fixed
            // width of 170.
            declineButton = AddButton(StringTable.Lookup(185005), acceptButton.Right + 10, num3, 170, OnDeclineClick);
            declineButton.Theme = buttonFont;
            declineButton.Height += 25;
            FinishLayout();
        }

        private void OnAcceptClick(ControlBase kkVar, Point point)
        {
            DialogResult = iDialogResult.OK;
            Close();
        }

        private void OnDeclineClick(ControlBase kkVar, Point point)
        {
            DialogResult = iDialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Builds one message from five table strings. Any exception is logged through ErrorLimited
        /// instead of propagating to the caller.
        /// </summary>
        private void OnDetailsClick(ControlBase kkVar, Point point)
        {
            try
            {
                string text = StringTable.Lookup(196278);
                text += StringTable.Lookup(196339);
                text += StringTable.Lookup(194564);
                text += StringTable.Lookup(194925);
                text += StringTable.Lookup(195010);
                iMessageBox.ShowModal(this, text, StringTable.Lookup(195043), iMessageBox.Buttons.OK);
            }
            catch (Exception e)
            {
                Log.ErrorLimited(StringTable.Lookup(194739), e);
            }
        }
    }
/// <summary>
/// A form that lays out content top to bottom. leftMargin, itemSpacing and textScale control where
/// and how big AddImage and AddLabel place items.
/// </summary>
internal class ContentPanel3 : FormBase
    {
        private string title;

        /// <summary>
        /// Called once in BuildLayout after ContentPanel exists. The y it returns, plus 15, is
        /// where the close button goes, so it can fill the panel through AddImage and AddLabel and
        /// return the final offset.
        /// </summary>
        private Func<ContentPanel3, int> topOffsetProvider;

        /// <summary>
        /// Scale passed to MeasureScaled in AddLabel when sizing label heights.
        /// </summary>
        public float textScale;

        /// <summary>
        /// X坐标
        /// </summary>
        public int leftMargin;

        /// <summary>
        /// Y轴边距
        /// </summary>
        public int itemSpacing;

        private void BuildLayout()
        {
            // The form is 470 wide only in compact portrait, otherwise 620. It is 460 high only in
            // compact landscape, otherwise 600.
            int width = (Constants.IsCompactLayout && Constants.IsPortraitMode) ? 470 : 620;
            int height = (Constants.IsCompactLayout && Constants.IsLandscapeMode) ? 460 : 600;
            int mar = 5;
            // Example: width 620 with mar 5 gives a panel width of 608.
            int panelWidth = width - 2 * mar - 2;
            FontScaling.ScaleFont(FontScaling.Font14Regular);
            FontScaling.ScaleFont(FontScaling.Font13Underline);
            // The panel fills the form height minus HeaderHeight and a 7 px margin.
            int panelHeight = height - HeaderHeight - 7;
            AddFormBase(0, 0, width, height, title, true);
            ShowTitleBar();
            int x = mar;
            int y = TitleBar.Bottom + 2;
            ContentPanel = new ContentPanel2(this, x - 1, y, panelWidth, panelHeight);
            y = topOffsetProvider(this);
            y += 15;
            int buttonWidth = 200;
            // Centers the close button. Example: panel width 608 gives x = (608-200)/2 = 204.
            x = (ContentPanel.Width - buttonWidth) / 2;
            PushButton item = ContentPanel.AddControl<PushButton>(new PushButton(StringTable.Lookup(59037), x, y, buttonWidth));
            item.Click += OnCloseClick;
            FinishLayout();
        }

        private void OnCloseClick(ControlBase kkVar, Point point)
        {
            Close();
        }
        /// <summary>
        /// marginTop is advanced by 5 before loading, so the caller's offset moves even when the
        /// image fails and null is returned.
        /// </summary>
        public ImageLayer2 AddImage(string picPath,ref int marginTop)
        {
            marginTop += 5;
            AlphaBitmap sysImg = new AlphaBitmap(picPath);
            if (sysImg == null || sysImg.Bitmap == null)
            {
                Log.Warn(StringTable.Lookup(194718), picPath);
                return null;
            }
            // The image is centered within the panel width minus leftMargin. Example: 608 wide,
            // margin 10 and a 200 px image give x 199.
            int num = (ContentPanel.Width - leftMargin - sysImg.Width) / 2 ;
            ImageLayer2 sysImgBox = new ImageLayer2(new Rectangle(num, marginTop, sysImg.Width, sysImg.Height), null);
            sysImgBox.AlphaImage = sysImg;
            ContentPanel.AddControl<ImageLayer2>(sysImgBox);
            // The next item starts itemSpacing plus 4 px below the image.
            marginTop = sysImgBox.Bottom + itemSpacing + 4;
            return sysImgBox;
        }
        /// <summary>
        /// The label is fixed at the panel width minus 10. Its height is measured by wrapping s at
        /// that width with textScale, and it is placed at leftMargin.
        /// </summary>
        public LabelLayer AddLabel(BitmapFont font, iColor color, ref int marginTop,string s)
        {
            int width = (ContentPanel.Width - 10);
            Size size = font.MeasureScaled(s,width, textScale);
            Rectangle bounds = new Rectangle(leftMargin,marginTop,width,size.Height);
            var helpText = new LabelLayer(s, bounds, 0, font, (ThemeBrush)null, color);
            ContentPanel.AddControl<LabelLayer>(helpText);
            // Advances the shared offset to just past the label plus itemSpacing, so successive
            // calls stack downward.
            marginTop = helpText.Bottom + itemSpacing;
            return helpText;
        }
    }
