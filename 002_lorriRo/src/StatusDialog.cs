using System;
using System.Drawing;
using lorriRo;

/// <summary>
/// The diagnostics window behind the challenges of the About and ADS-B setup forms: one line
/// each for the program's version, the runtime, the screen, the folders and the memory in use,
/// read when the window is built, and a close button.
/// </summary>
internal class StatusDialog : FormBase
{
	public PushButton CloseButton;

	public StatusDialog(IForm owner)
		: base(owner)
	{
		BuildLayout();
	}

	void BuildLayout()
	{
		int width = Math.Min(Constants.Width > 0 ? Constants.Width : 480, 480);
		int height = Math.Min(Constants.Height > 0 ? Constants.Height : 480, 480);
		AddFormBase(0, 0, width, height, "Status", true);
		CenterForm();
		int top = TitleBar.Bottom + 5;
		int buttonTop = height - PushButton.DefaultSize - 8;
		ContentPanel = new ContentPanel2(this, 5, top, width - 10, buttonTop - top - 5);
		foreach (string line in StatusLines()) {
			ContentPanel.ShowMessage(line);
		}
		CloseButton = AddCmdButton(StringTable.Lookup(1722), 5, buttonTop, width - 10, null);
		CloseButton.Result = iDialogResult.OK;
		FinishLayout();
	}

	/// <summary>The lines shown, from the running program.</summary>
	public static string[] StatusLines()
	{
		return new string[] {
			"Version " + typeof(StatusDialog).Assembly.GetName().Version,
			"Runtime " + Environment.Version + ", " + Environment.OSVersion,
			"Screen " + Constants.Width + " x " + Constants.Height,
			"Program folder " + Constants.AppDir,
			"User folder " + Constants.UserDir,
			"Card " + Constants.SDCard,
			"Memory " + GC.GetTotalMemory(false) / 1024 + " KB, working set " + Environment.WorkingSet / 1024 + " KB",
			"Open windows " + OpenForms.Count,
		};
	}
}
