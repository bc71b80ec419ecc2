/// <summary>
/// A container that its child controls notify: redraw requests and the press, release, drag and
/// click of a child at (x, y). ContentPanel2 and ItemCanvas implement it.
/// </summary>
internal interface FieldNotifier
{
	/// <summary>The given controls changed and need drawing again.</summary>
	void NotifyHosts(params ControlBase[] changed);

	/// <summary>The whole container needs drawing again.</summary>
	void RequestRedraw();

	/// <summary>A child was pressed.</summary>
	void OnKeyFocus(ControlBase control, int x, int y);

	/// <summary>A child was released.</summary>
	void OnKeyBlur(ControlBase control, int x, int y);

	/// <summary>A pressed child was dragged.</summary>
	void OnKeyDrag(ControlBase control, int x, int y);

	/// <summary>A child was clicked.</summary>
	void OnKeyUp(ControlBase control, int x, int y);

	bool IsDisposed { get; }

	bool Visible { get; }

	/// <summary>Whether the on-screen keypad is showing in this container.</summary>
	bool KeypadShown { get; set; }
}

internal static class FieldNotifierExtensions
{
	/// <summary>A child was chosen: the same as its click.</summary>
	public static void OnChildSelected(this FieldNotifier notifier, ControlBase control, int x, int y)
	{
		notifier.OnKeyUp(control, x, y);
	}
}
