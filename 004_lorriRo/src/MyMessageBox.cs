/*
 * Enums naming popup placement and the button sets a message box offers.
 */
using System.Windows.Forms;
using lorriRo.GraphicsUtilities;

public enum PopupLocation { Center, Bottom }

public enum MyMessageBoxButtons { OK, OKCancel, YesNo }
