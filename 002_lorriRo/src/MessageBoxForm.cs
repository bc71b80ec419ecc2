/*
 * Builds and shows a message box with one or two buttons and returns the `iDialogResult` of the
 * button pressed. The static `Show*` entry points construct the form, call `LoadControls` to size
 * it to the message and create the buttons, then show it modally or modelessly. When
 * `AppState.IsBackgroundThread` is false, they re-run themselves through a main-thread dispatcher.
 * Two one-shot statics on `iMessageBox`, `NextLocation` and `HighlightButtonIndex`, are read and
 * reset while the controls load, so they affect only the next box built.
 */
using System;
using System.Drawing;

using lorriRo;
using static lorriRo.iColors;

internal class MessageBoxForm : FormBase
{
	/// <summary>
	/// The left button, carrying the cancel/no result; it stays null when only an OK button is
	/// shown.
	/// </summary>
	public PushButton PrimaryButton;
	/// <summary>
	/// The right button, carrying the OK/yes result; `LoadControls` always creates it, including
	/// for OK-only boxes.
	/// </summary>
	public PushButton SecondaryButton;

	#region - Statics -
	/// <summary>
	/// Displays the message box and returns the buton pressed.
	/// </summary>
	/// <param name="parent"></param>
	/// <param name="msg"></param>
	/// <param name="title"></param>
	/// <param name="buttons"></param>
	/// <returns></returns>
	public static iDialogResult Show (IForm parent, string msg, string title, iMessageBox.Buttons buttons)
	{
		return ShowAt (parent, msg, title, buttons, iMessageBox.Location.Center);
	}

	public static iDialogResult ShowAt (IForm parent, string msg, string title, iMessageBox.Buttons buttons, iMessageBox.Location loc)
	{
		// The constructor only stores values, so `LoadControls` must run before `ShowDlg` to give
		// the form its size and buttons.
		var dlg = new MessageBoxForm (parent, msg, title, buttons, loc);
		dlg.LoadControls();
		return ShowDlg (dlg);
	}

	/// <summary>
	/// Show a dialog with custom button texts and return the button pressed.
	/// Off the dialog thread the call is passed to the main thread.
	/// </summary>
	/// <param name="parent">owner.</param>
	/// <param name="msg"></param>
	/// <param name="title"></param>
	/// <param name="buttons">buttons to display.</param>
	/// <param name="loc">where to show the dialog on screen.</param>
	/// <param name="okText"></param>
	/// <param name="cancelText"></param>
	/// <returns>The button pressed.</returns>
	public static iDialogResult ShowDialogCore (IForm parent, string msg, string title, iMessageBox.Buttons buttons, iMessageBox.Location loc, string okText, string cancelText)
	{
		// When this flag is false, the call re-enters itself through `InvokeOnMainThread`. It
		// returns whatever that callback stored in `result`, which is still `None` if the callback
		// has not run by the time the invoke returns.
		if (!AppState.IsBackgroundThread) {
			var result = iDialogResult.None;
			AviationMap.Instance.InvokeOnMainThread (StringTable.Lookup (160370) + title, () => {
				result = ShowDialogCore (parent, msg, title, buttons, loc, okText, cancelText);
			});
			return result;
		}
		var dlg = new MessageBoxForm (parent, msg, title, buttons, loc);
		dlg.LoadControls ();
		// Custom texts replace the ones `LoadControls` chose: `okText` goes to the right button
		// and `cancelText` to the left one. `cancelText` is ignored when there is no left button,
		// as with OK-only boxes.
		dlg.AdjustButtonTextSize (dlg.SecondaryButton, okText);
		if (dlg.PrimaryButton != null) {
			dlg.AdjustButtonTextSize (dlg.PrimaryButton, cancelText);
		}
		// Widening a button for its text can break the centring done in `LoadControls`, so the
		// buttons are placed again here.
		dlg.LayoutButtons ();
		return ShowDlg (dlg);
	}

	/// <summary>
	/// Shows the dialog modally.
	/// </summary>
	/// <param name="dlg">The message box dialog to show.</param>
	/// <returns></returns>
	static iDialogResult ShowDlg (MessageBoxForm dlg)
	{
		dlg.EnableTransparency = true;
		return dlg.ShowDialog ();
	}

	/// <summary>
	/// Shows a dialog without waiting for it to close.
	/// </summary>
	/// <param name="parent"></param>
	/// <param name="msg"></param>
	/// <param name="title"></param>
	/// <param name="buttons"></param>
	/// <param name="loc"></param>
	/// <returns></returns>
	public static iDialogResult ShowModelessAt (IForm parent, string msg, string title, iMessageBox.Buttons buttons, iMessageBox.Location loc)
	{
		if (AppState.IsBackgroundThread) {
			var dlg = new MessageBoxForm (parent, msg, title, buttons, loc);
			dlg.LoadControls ();
			dlg.Show ();
		} else {
			// The queued call repeats this method with the same arguments, and the dialog is built
			// when that call runs; the caller gets `None` at once either way.
			AppState.Map.ExecuteOnMainThread (() => {
				ShowModelessAt (parent, msg, title, buttons, loc);
			});
		}
		return iDialogResult.None;
	}

	/// <summary>
	/// Shows a message dialog without waiting for it to close.
	/// </summary>
	/// <param name="parent">owner.</param>
	/// <param name="msg"></param>
	/// <param name="title"></param>
	/// <param name="buttons">buttons to display.</param>
	public static void ShowModeless (IForm parent, string msg, string title, iMessageBox.Buttons buttons)
	{
		ShowModelessAt (parent, msg, title, buttons, iMessageBox.Location.Center);
	}
	#endregion

	#region - Properties -
	public string Title { get; private set; }

	public string Text { get; private set; }

	public iMessageBox.Buttons Buttons { get; private set; }

	public iMessageBox.Location Location { get; private set; }
	#endregion

	#region - Constructors -

	public MessageBoxForm (IForm parent, string msg, string title, iMessageBox.Buttons buttons, iMessageBox.Location loc)
		: base(parent)
	{
		this.Text = msg;
		this.Title = title;
		this.Buttons = buttons;
		Location = loc;
	}
	#endregion

	#region - Overrides -
	protected override bool CanClose ()
	{
		// Lets a close request arrive before the controls exist, so the button access below has a
		// non-null `SecondaryButton`.
		if (ContentPanel == null) {
			LoadControls ();
		}
		if (PrimaryButton == null) {
			SecondaryButton.Highlighted = true;
		}
		return base.CanClose ();
	}

	protected override void KeepDialogOnTop ()
	{
		base.KeepDialogOnTop ();
		// Keeps a visible alert window above this dialog as well.
		if (AlertForm.Instance != null && AlertForm.Instance.Visible) {
			AlertForm.Instance.TopMost = true;
		}
	}
	#endregion

	#region - Controls -
	void LoadControls ()
	{
		// Width is 550, or 620 at high density, or 470 in compact portrait. At 550, `innerWidth` =
		// 550 − 10 − 2 = 538 and `textWidth` = 538 − 42 − 10 = 486.
		var width = FontScaling.isHighDensity ? 620 : 550;
		if (Constants.IsCompactLayout && Constants.IsPortraitMode) {
			width = 470;
		}
		var margin = 5;
		var lineSpacing = 1.2f;
		var innerWidth = width - (2 * margin) - 2;
		var font = FontScaling.ScaleFont (FontScaling.Font14Regular);
		var textWidth = innerWidth - 42 - 10;
		var sizeMsg = font.MeasureScaled (Text, textWidth, lineSpacing);
		// Adds the height of one more measured line below the wrapped message as spare room.
		sizeMsg.Height += font.MeasureLine (StringTable.Lookup (36803)).Height;
		var height = sizeMsg.Height + 15;
		var maxHeight = FontScaling.isHighDensity ? 420 : 350;
		if (Constants.IsCompactLayout && Constants.IsLandscapeMode) {
			maxHeight = 340;
		}
		if (height > maxHeight) {
			height = maxHeight;
		}
		// If the whole form would be taller than the screen height, it is clamped to that height
		// and the message area loses the same excess.
		var formHeight = height + TitleBarHeight + 20 + PushButton.DefaultSize;
		var diff = formHeight - Constants.Height;
		if (diff > 0) {
			formHeight = Constants.Height;
			height -= diff;
		}
		if (string.IsNullOrEmpty (Title)) Title = StringTable.Lookup (160325);
		AddFormBase (0, 0, width, formHeight, Title, false);

		// A pending one-shot location overrides the one passed in and is then cleared, so it
		// applies to only one box.
		if (iMessageBox.NextLocation.HasValue) {
			Location = iMessageBox.NextLocation.Value;
			iMessageBox.NextLocation = null;
		}
		if (Location == iMessageBox.Location.Center) {
			CenterForm ();
		}

		var offsetX = margin;
		var buttonWidth = 180;
		var offsetY = TitleBar.HeaderHeight + 2;
		ContentPanel = new ContentPanel2 (this, offsetX - 1, offsetY, innerWidth, height);
		var msgField = ContentPanel.AddControl (new LabelLayer (Text, new Rectangle (5, 5, textWidth, sizeMsg.Height), 0, font, null, UI.MessageBoxText));
		msgField.LineSpacing = lineSpacing;
		msgField.TextScrollEnabled = false;
		msgField.BorderWidth = 0;
		msgField.TextWrapEnabled = true;
		msgField.ScrollOffset = 0;

		var cancelText = StringTable.Lookup (160333);
		var okText = StringTable.Lookup (88770);
		var cancelResult = iDialogResult.Cancel;
		var okResult = iDialogResult.OK;
		// Any value other than `OK` or `YesNo` keeps the OK/Cancel texts and results.
		if (Buttons == iMessageBox.Buttons.OK) {
			cancelText = null;
		} else {
			if (Buttons == iMessageBox.Buttons.YesNo) {
				cancelText = StringTable.Lookup (160340);
				cancelResult = iDialogResult.No;
				okText = StringTable.Lookup (160343);
				okResult = iDialogResult.Yes;
			}
		}

		offsetY = ContentPanel.Bottom + 7;
		if (cancelText == null) {
			buttonWidth = 200;
			// A single button is 200 wide and centred. For two 180-wide buttons with a 20 gap on a
			// 550-wide form, the left button starts at (550 − 360 − 20) / 2 = 85.
			offsetX = (Width - buttonWidth)/2;
			SecondaryButton = AddCmdButton(okText, offsetX, offsetY, buttonWidth, null);
		} else {
			offsetX = (Width - (buttonWidth * 2) - 20)/2;
			PrimaryButton = AddCmdButton(cancelText, offsetX, offsetY, buttonWidth, null);
			PrimaryButton.Result = cancelResult;
			offsetX = PrimaryButton.Right + 20;
			SecondaryButton = AddCmdButton(okText, offsetX, offsetY, buttonWidth, null);
		}
		SecondaryButton.Result = okResult;

		// The static index is read and then reset to 0. A value of 1 highlights the left button, 2
		// the right one, and any other value highlights nothing. A value of 1 also does nothing
		// when there is no left button.
		var highlightButtonIndex = iMessageBox.HighlightButtonIndex;
		iMessageBox.HighlightButtonIndex = 0;
		if (highlightButtonIndex > 0) {
			if (highlightButtonIndex == 1 && PrimaryButton != null) {
				PrimaryButton.Highlighted = true;
			} else if (highlightButtonIndex == 2) {
				if (SecondaryButton != null) {
					SecondaryButton.Highlighted = true;
				}
			}
		}
		Invalidate ();
	}

	/// <summary>
	/// 设置弹出窗口上按钮得相对位置
	/// </summary>
	void LayoutButtons ()
	{
		int x;
		// A left button with an empty text is treated like no left button, and the right button is
		// centred alone.
		if (PrimaryButton == null || string.IsNullOrEmpty (PrimaryButton.Text)) {
			x = (Width - SecondaryButton.Width)/2;
			SecondaryButton.X = x;
		} else {
			x = (Width - (PrimaryButton.Width + SecondaryButton.Width) - 20)/2;
			// Both widths shrink by 8% until the left margin is at least 10. For example, on a
			// 550-wide form with two 300-wide buttons, x = −35, then 276 + 276 gives −11, then 254
			// + 254 gives 11, and the loop stops.
			while (x < 10) {
				PrimaryButton.Width = (int)Math.Round ((double)(PrimaryButton.Width*0.92f));
				SecondaryButton.Width = (int)Math.Round ((double)(SecondaryButton.Width*0.92f));
				x = (Width - (PrimaryButton.Width + SecondaryButton.Width) - 20)/2;
			}
			PrimaryButton.X = x;
			x = PrimaryButton.Right + 20;
			SecondaryButton.X = x;
		}
	}

	/// <summary>
	/// Changes button width to match its text.
	/// </summary>
	/// <param name="button"></param>
	/// <param name="txt"></param>
	void AdjustButtonTextSize (PushButton button, string txt)
	{
		var size = button.Font.MeasureLine (txt);
		// Buttons only grow here, never shrink, to the text width plus 10 pixels.
		var minWidth = size.Width + 10;
		if (button.Width < minWidth) {
			button.Width = minWidth;
		}
		button.Text = txt;
	}
	#endregion
}
