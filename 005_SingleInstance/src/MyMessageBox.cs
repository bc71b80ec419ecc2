using System.Windows.Forms;

/// <summary>
/// CF MessageBox shim.
/// </summary>
public enum MyMessageBoxButtons { OK=0, OKCancel, YesNo };
/// <summary>
/// Where a popup is placed on screen.
/// </summary>
public enum PopupLocation { Center, Bottom };
