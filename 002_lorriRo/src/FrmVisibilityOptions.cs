/*
 * Shows a dialog with a title, a panel holding one toggle row per entry in Items, and a row of
 * equal-width buttons below it. Every constructor chains to the full one, which stores its
 * arguments and calls BuildLayout to create the rows and buttons. Each row's change is passed to
 * ItemChanged with its index, label and new state. ItemStates is written only in SaveCheckStates,
 * and it must have at least as many entries as Items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal class FrmVisibilityOptions : FormBase
{
	public string Title;

	public string[] Items;

	public bool[] ItemStates;

	public List<ToggleImageButton> CheckRows;

	public bool IsEditable;

	public string ActionLabel;

	public Action<ControlBase, Point> OnAction;

	private readonly string closeLabel;

	protected PushButton ClearAllButton;

	protected PushButton CloseButton;

	protected PushButton ApplyButton;

	protected PushButton ToggleAllButton;

	protected PushButton OptionButton;

	public Action<int, string, bool> ItemChanged;

	public static ThemedPen BackgroundStyle = new ThemedPen(new lorriRo.iColor(lorriRo.iColors.Black, (Color)lorriRo.iColor.FromGreyscale(200)));

	public static lorriRo.iColor ContrastColor = new lorriRo.iColor(lorriRo.iColors.White, lorriRo.iColors.Black);

	public FrmVisibilityOptions(lorriRo.IForm form, string title, string[] options, bool[] initialValues)
		: this(form, title, null, false, options, initialValues)
	{
	}

	public FrmVisibilityOptions(lorriRo.IForm form, string title, string closeText, bool editable, string[] options, bool[] initialValues)
		: this(form, title, closeText, editable, options, initialValues, null, null)
	{
	}

	public FrmVisibilityOptions(lorriRo.IForm form, string title, string closeText, bool editable, string[] options, bool[] initialValues, string actionText, Action<ControlBase, Point> onAction)
		: base(form, true)
	{
		Title = title;
		// An empty or null closeText falls back to a string-table label.
		closeLabel = closeText;
		if (string.IsNullOrEmpty(closeLabel))
		{
			closeLabel = StringTable.Lookup(1722);
		}
		IsEditable = editable;
		OnAction = onAction;
		Items = options;
		ItemStates = initialValues;
		CheckRows = new List<ToggleImageButton>(Items.Length);
		ActionLabel = actionText;
		BuildLayout();
	}

	protected void BuildLayout()
	{
		ClearContent();
		// An action label adds a fifth button at the left of the row.
		int buttonCount = ActionLabel != null ? 5 : 4;
		int gap = 7;
		int x = gap;
		int y = 10;
		// With Width 500 and four buttons, this gives (500 - 5*7) / 4 = 116 pixels per button and
		// a step of 123.
		int buttonWidth = (Width - (buttonCount + 1) * gap) / buttonCount;
		int step = buttonWidth + gap;
		AddChild(new LabelLayer(Title, new Rectangle(x, y - 3, Width - 2 * x, 30), 0, FontScaling.LargeCoordinateFont, null, null));
		// The panel starts at 42 below the title and leaves room for the buttons, with less taken
		// off in compact landscape layout.
		int panelHeight = (lorriRo.Constants.IsCompactLayout && lorriRo.Constants.IsLandscapeMode) ? (Height - 112) : (Height - 140);
		ContentPanel = new ContentPanel2(this, 2, 42, Width - 4, panelHeight);
		int index = 0;
		int rowTop = 0;
		foreach (string text in Items)
		{
			ToggleImageButton item = ContentPanel.AddChild(new ToggleImageButton(text, new Rectangle(0, rowTop, ContentPanel.Width - 10, PushButton.DefaultSize)));
			CheckRows.Add(item);
			// Rows take their starting state from ItemStates by position, so a shorter ItemStates
			// array throws here.
			item.IsChecked = ItemStates[index++];
			// Rows are stacked downward with a 5 pixel gap between them.
			rowTop = item.BottomY + 5;
			item.StateChanged += OnItemStateChanged;
		}
		y = ContentPanel.Bottom + 10;
		if (ActionLabel != null)
		{
			OptionButton = CreateButton(ActionLabel, x, y, buttonWidth, OnAction);
			x += step;
		}
		// Editable dialogs get a check-all button in this slot; others get a button that restores
		// the saved states.
		if (IsEditable)
		{
			ToggleAllButton = CreateButton(StringTable.Lookup(173351), x, y, buttonWidth, SelectAll);
		}
		else
		{
			ToggleAllButton = CreateButton(StringTable.Lookup(173362), x, y, buttonWidth, ResetItems);
		}
		x += step;
		ClearAllButton = CreateButton(StringTable.Lookup(173369), x, y, buttonWidth, ClearAll);
		x += step;
		// The button stored as ApplyButton unchecks every row and then closes.
		ApplyButton = CreateButton(StringTable.Lookup(56644), x, y, buttonWidth, ClearAllAndClose);
		x += step;
		CloseButton = CreateButton(closeLabel, x, y, buttonWidth, CloseClicked);
		CloseButton.Highlighted = true;
		ControlBase.Group(new ControlBase[] { ToggleAllButton, ClearAllButton });
		FinishLayout();
	}

	private void OnItemStateChanged(ToggleImageButton row)
	{
		// Rows were added in Items order, so the position in CheckRows matches the index into
		// Items and ItemStates.
		int index = CheckRows.IndexOf(row);
		if (ItemChanged != null)
		{
			ItemChanged(index, row.Label, row.IsChecked);
		}
	}

	protected override void SaveCheckStates()
	{
		int index = 0;
		foreach (string option in Items)
		{
			ToggleImageButton row = CheckRows[index];
			ItemStates[index++] = row.IsChecked;
		}
		base.SaveCheckStates();
	}

	private void ResetItems(ControlBase button, Point point)
	{
		// Restores the states from the last SaveCheckStates, or from the initial values if no save
		// has run yet.
		for (int i = 0; i < CheckRows.Count; i++)
		{
			CheckRows[i].IsChecked = ItemStates[i];
		}
		ContentPanel.ShowMessage(StringTable.Lookup(173315));
	}

	private void ClearAll(ControlBase button, Point point)
	{
		foreach (ToggleImageButton item in CheckRows)
		{
			item.IsChecked = false;
		}
	}

	private void SelectAll(ControlBase button, Point point)
	{
		foreach (ToggleImageButton item in CheckRows)
		{
			item.IsChecked = true;
		}
	}

	private void ClearAllAndClose(ControlBase button, Point point)
	{
		foreach (ToggleImageButton item in CheckRows)
		{
			item.IsChecked = false;
		}
		Close();
	}

	private void CloseClicked(ControlBase button, Point point)
	{
		Close();
	}

	protected override bool CenterAndMaximize()
	{
		// Centering is done by the main form, and then the base step runs.
		lorriRo.IForm form = AppState.MainForm;
		form.CenterAndMaximizeChildForm(this);
		base.CenterAndMaximize();
		return true;
	}
}
