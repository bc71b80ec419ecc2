using System;
using System.Drawing;
using lorriRo;

/// <summary>
/// More of FormBase: the frame, flags and hooks of the form that single screens use.
/// </summary>
internal partial class FormBase
{
	// ------------------------------------------------------------
	// Frame

	/// <summary>Gives the form a new height and title, keeping its place and width.</summary>
	public void SetHeightAndTitle(int height, string title)
	{
		Height = height;
		TitleText = title;
	}

	/// <summary>Whether the user may drag the form by its title bar or other drag handles.</summary>
	public bool IsMovable = true;

	/// <summary>Shows the title bar; movable tells whether the form can be dragged by it.</summary>
	public void ShowTitleBar(bool movable)
	{
		IsMovable = movable;
		ShowTitleBar();
	}

	/// <summary>Lets the user drag the form by its title bar.</summary>
	public void AddTitleBarDragHandle() { AddDragHandle(TitleBar); }

	/// <summary>Shows or hides the close button of the title bar.</summary>
	public void ShowCloseButton(bool show) { ShowsCloseButton = show; }

	/// <summary>The keypad's done key: runs the form's submit hooks.</summary>

	/// <summary>Shows Title in the title bar.</summary>
	public void UpdateTitle() { TitleBar.Text = Title; }

	/// <summary>Adds the layer drawn behind the form's other controls; call it first.</summary>
	public void SetBackground(ControlBase background) { AddControl(background); }

	/// <summary>Adds the given controls to the form.</summary>
	public void AddLayers(params ControlBase[] controls)
	{
		foreach (ControlBase c in controls) {
			AddControl(c);
		}
	}

	/// <summary>The form covers the whole screen.</summary>
	public bool FillsScreen;

	/// <summary>The form's place in the stacking order of the map's panels.</summary>
	public int ZOrder;

	/// <summary>The background of the form's window.</summary>
	public Color WindowBackColor;

	// ------------------------------------------------------------
	// State

	/// <summary>Whether the form closes by itself; the dialogs turn it off.</summary>
	public bool AutoClose;

	/// <summary>Whether the form has been shown and is not closed.</summary>
	public bool IsReady { get { return shownOnce && !IsClosed; } }

	/// <summary>The form's own drawing is suspended.</summary>
	public bool DrawingSuspended;

	/// <summary>A drawing was asked for while it was suspended.</summary>
	public bool RedrawPending;

	/// <summary>The modal dialog now showing.</summary>
	public static IForm OpenPopup { get { return ModalForm; } }

	/// <summary>Closes the map's popup windows.</summary>
	public static void DismissPopups() { AppServices.AppSettings.ClosePopups(); }

	// ------------------------------------------------------------
	// Hooks the screens override; FormBase.cs calls them in the form's life.

	protected virtual bool OnStarting() { return true; }
	protected virtual void CreateControls() { }
	protected virtual bool InitializeForm() { return true; }
	protected virtual void RestoreLocation() { }
	protected virtual void CaptureOpacity() { }
	protected virtual bool ShowCurrentPanel() { return true; }
	protected virtual void Activate() { }
	protected virtual void ZoomToResults() { }
	protected virtual void OnActivate() { }
	protected virtual void OnSaving() { }
	protected virtual void OnClosedCore() { }
	protected virtual void OnSizeChanged(ControlBase control, int width, int height) { }
	protected virtual void OnPress(ControlBase control, Point location) { }
	protected virtual void OnBeforeRefresh(ControlBase control, int x, int y) { }
	protected virtual void OnChildSelected(ControlBase control, int x, int y) { }

	/// <summary>Whether the form's fields are typed on the on-screen keypad.</summary>
	public bool UsesOnScreenKeyboard;

	/// <summary>The help page that belongs to this form.</summary>
	public string HelpPath;

	/// <summary>Whether the form covers its owner, and whether the user may resize it.</summary>
	public bool IsMaximized;
	public bool AllowResize = true;

	/// <summary>Repaints the form's content panel in full in the current day or night palette.</summary>
	protected void ApplyTheme()
	{
		if (ContentPanel != null) {
			ContentPanel.PanelColor = ContentPanel.PanelColor;
			ContentPanel.NeedsRedraw = true;
		}
	}

	/// <summary>
	/// Puts a square button of the given side at the top right of the container; pressing it
	/// closes the form with the given result.
	/// </summary>
	protected PushButton AddHeaderButton(FieldNotifier panel, iDialogResult result, int size)
	{
		ContentPanel2 contentPanel = panel as ContentPanel2;
		int width = contentPanel != null ? contentPanel.Width : Width;
		PushButton button = new PushButton("X", new Rectangle(width - size - 2, 2, size, size));
		button.Result = result;
		button.Click += (control, point) => {
			DialogResult = result;
			Close();
		};
		Container2 container = panel as Container2;
		return container != null ? container.AddControl(button) : AddControl(button);
	}
}
