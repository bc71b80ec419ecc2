/*
 * Shows an update message in a dialog with one or two buttons. The constructor stores its
 * arguments and then calls Init, which sizes the dialog from the layout flags, measures the
 * message, places a word-wrapped label and adds buttons under the content panel. When IsRequired
 * is set, a close button sits left of the accept button, and accepting saves AcceptedVersion into
 * the display state.
 */
using System.Drawing;
using lorriRo;
using lorriRo.Forms;
using lorriRo.Data;

class UpdateNoticeForm : FormBase
{
	public bool IsRequired;
	public string AcceptedVersion;
	public string MessageText;
	public PushButton CloseButton;
	public PushButton AcceptButton;

    public UpdateNoticeForm(bool isRequired, string acceptedVersion, string messageText)
        : base(null)
    {
		IsRequired = isRequired;

		AcceptedVersion = acceptedVersion;
		MessageText = messageText;

        Init();
    }

    void Init()
    {
        var vWidth = 620;

        if (Constants.IsPortraitMode && Constants.IsCompactLayout)
            vWidth = 470;

		var dialogWidth = vWidth;

        // Height is 460 only when both compact layout and landscape mode are on; otherwise it is
        // 600.
        var dialogHeight = !Constants.IsCompactLayout || !Constants.IsLandscapeMode ? 600 : 460;

        var Padding = 5;
        var FontSize = 1.2F;
        var LabelContentWidth = dialogWidth - 2 * Padding - 2;
        var fDialog = FontScaling.ScaleFont(FontScaling.Font14Regular);
        // With a 620 width, the label area is 620-10-2=608 and the text width is 608-52=556.
        var textWidth = LabelContentWidth - 42 - 10;
        var contentHeight = dialogHeight - TitleBarHeight - 20 - PushButton.DefaultSize;

        AddFormBase(0, 0, dialogWidth, dialogHeight, StringTable.Lookup(229643), false);

        ClearContent();

        var Left = Padding;
        var buttonWidth = 180;
        var contentTop = TitleBar.HeaderHeight + 2;

        var textSize = fDialog.MeasureScaled(MessageText, textWidth, FontSize);
        // Adds one line's height of another looked-up string to the wrapped text height.
        textSize.Height += fDialog.MeasureLine(StringTable.Lookup(36803)).Height;

        ContentPanel = new ContentPanel2(this, Left - 1, contentTop, LabelContentWidth, contentHeight);

        var labelIndex = ContentPanel.AddControl(new LabelLayer(MessageText, new Rectangle(5, 5, textWidth, textSize.Height), 0, fDialog, null, iColors.UI.MessageBoxText));
        labelIndex.FontScale = FontSize;
        labelIndex.Shadow = false;
        labelIndex.ShadowOffset = 0;
        labelIndex.WordWrap = true;
        labelIndex.Margin = 0;

        var buttonTop = ContentPanel.Bottom + 7;
        int buttonLeft;

		if (IsRequired)
		{
			// Centres two buttons with a 20 gap; a width of 620 gives (620-360-20)/2=120.
			buttonLeft = (Width - 2 * buttonWidth - 20) / 2;

			CloseButton = AddCmdButton(StringTable.Lookup(229735), buttonLeft, buttonTop, buttonWidth, null);
			CloseButton.OnTap += (b, p) => Close();

			buttonLeft = CloseButton.Right + 20;
		}
		else
			buttonLeft = (Width - buttonWidth) / 2;

		AcceptButton = AddCmdButton(StringTable.Lookup(88770), buttonLeft, buttonTop, buttonWidth, null);
		AcceptButton.OnTap += (b, p) =>
		{
			if (IsRequired)
			{
				// The accepted version is stored and saved only when IsRequired is set.
				AppState.DisplayState.LastAcceptedSoftwareVersion = AcceptedVersion;
				AppState.DisplayState.Save();
			}

			Close();
		};

        CenterForm();
    }

	protected override void OnLoad()
	{
		base.OnLoad();

		// A visible alert form is kept top-most when this dialog loads.
		if (AlertForm.Instance != null && AlertForm.Instance.Visible)
			AlertForm.Instance.TopMost = true;
	}
}
