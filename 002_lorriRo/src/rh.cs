using System;
using System.Drawing;
using lorriRo;

/// <summary>
/// Check-list dialog: a prompt, one check row per name in a scrolling panel, an optional extra
/// button and OK. Tapping a row flips its check; the caller's array of states (ItemStates) is
/// updated in place, so the caller reads the choice from it after ShowDialog.
/// </summary>
internal class rh : FormBase
{
	/// <summary>A row of the list: highlighted while checked.</summary>
	internal class CheckRow : PushButton
	{
		public CheckRow(string text, Rectangle bounds)
			: base(text, bounds)
		{
			Text_Antialiased = false;
		}

		/// <summary>Whether the row is checked.</summary>
		public bool zwp
		{
			get { return Highlighted; }
			set { Highlighted = value; }
		}
	}

	public readonly bool[] ItemStates;
	public readonly CheckRow[] CheckRows;
	public PushButton ExtraButton;
	public PushButton OkButton;

	public rh(IForm owner, string title, string text, bool showExtraButton, string[] names, bool[] checks,
		string extraButtonText, Action<ControlBase, Point> onExtraButton)
		: base(owner)
	{
		ItemStates = checks;
		CheckRows = new CheckRow[names.Length];
		int width = 460;
		int rowHeight = PushButton.DefaultSize;
		int height = Math.Min(Constants.Height > 0 ? Constants.Height : 480, 480);
		AddFormBase(0, 0, width, height, title, false);
		CenterForm();
		int top = LayoutMetrics.Bottom + 5;
		LabelLayer prompt = AddControl(new LabelLayer(text, new Rectangle(5, top, width - 10, 40), 5, FontScaling.Font14Regular, (ThemeBrush)null, iColors.UI.ButtonText));
		top = prompt.Bottom + 5;
		int buttonTop = height - rowHeight - 8;
		ContentPanel = new ContentPanel2(this, 5, top, width - 10, buttonTop - top - 5);
		for (int i = 0; i < names.Length; i++) {
			CheckRow row = new CheckRow(names[i], new Rectangle(2, 2 + i * (rowHeight + 2), width - 60, rowHeight));
			row.zwp = checks[i];
			int index = i;
			row.Click += (sender, point) => Toggle(index);
			CheckRows[i] = ContentPanel.AddControl(row);
		}
		int left = 5;
		int buttonWidth = (width - 30) / 2;
		if (showExtraButton && onExtraButton != null) {
			ExtraButton = AddButton(extraButtonText, left, buttonTop, buttonWidth, onExtraButton);
		}
		OkButton = AddCmdButton(StringTable.Lookup(1722), width - buttonWidth - 5, buttonTop, buttonWidth, null);
		OkButton.Result = iDialogResult.OK;
		OkButton.Highlighted = true;
		FinishLayout();
	}

	/// <summary>Flips the check of a row and its state in ItemStates.</summary>
	public void Toggle(int index)
	{
		ItemStates[index] = !ItemStates[index];
		CheckRows[index].zwp = ItemStates[index];
		ContentPanel.RequestRedraw("CheckToggled");
	}
}
