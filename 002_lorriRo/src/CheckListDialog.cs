using System;
using System.Drawing;
using lorriRo;

/// <summary>
/// Check-list dialog: one check button per name in a scrolling panel, and OK. Tapping a row flips
/// its check; the caller's array of states (ItemStates) is updated in place and ItemChanged is
/// told (index, text, checked), so the caller can change other rows from it.
/// </summary>
internal class CheckListDialog : FormBase
{
	public readonly bool[] ItemStates;
	public readonly ToggleImageButton[] CheckRows;
	public PushButton OkButton;

	/// <summary>Called after a row's check changed: its index, its text and its new state.</summary>
	public Action<int, string, bool> ItemChanged;

	public CheckListDialog(IForm owner, string title, string[] names, bool[] checks)
		: base(owner)
	{
		ItemStates = checks;
		CheckRows = new ToggleImageButton[names.Length];
		int width = 460;
		int rowHeight = PushButton.DefaultSize;
		int height = Math.Min(Constants.Height > 0 ? Constants.Height : 480, 480);
		AddFormBase(0, 0, width, height, title, false);
		CenterForm();
		int top = LayoutMetrics.Bottom + 5;
		int buttonTop = height - rowHeight - 8;
		ContentPanel = new ContentPanel2(this, 5, top, width - 10, buttonTop - top - 5);
		for (int i = 0; i < names.Length; i++) {
			// The check image is the one the NMEA sentence choices use.
			ToggleImageButton row = new ToggleImageButton(names[i], FontScaling.Font14Regular, new Rectangle(2, 2 + i * (rowHeight + 2), width - 60, rowHeight), StringTable.Lookup(3404));
			row.IsChecked = checks[i];
			row.StateChanged += OnRowChanged;
			CheckRows[i] = ContentPanel.AddControl(row);
		}
		int buttonWidth = (width - 30) / 2;
		OkButton = AddCmdButton(StringTable.Lookup(1722), width - buttonWidth - 5, buttonTop, buttonWidth, null);
		OkButton.Result = iDialogResult.OK;
		OkButton.Highlighted = true;
		FinishLayout();
	}

	/// <summary>Keeps ItemStates in step with a row and tells ItemChanged.</summary>
	void OnRowChanged(ToggleImageButton row)
	{
		int index = Array.IndexOf(CheckRows, row);
		if (index < 0) {
			return;
		}
		ItemStates[index] = row.IsChecked;
		if (ItemChanged != null) {
			ItemChanged(index, row.Text, row.IsChecked);
		}
		ContentPanel.RequestRedraw("CheckChanged");
	}
}
