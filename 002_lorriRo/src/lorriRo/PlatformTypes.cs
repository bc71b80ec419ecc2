using System;

namespace lorriRo
{
	/// <summary>
	/// A platform timer (Platform.CreateMasterTimer / the WinTimer classes of the platforms):
	/// raises Tick every Interval milliseconds while Enabled.
	/// </summary>
	public interface ITimer : IDisposable
	{
		bool Enabled { get; set; }
		int Interval { get; set; }
		event EventHandler Tick;
	}

	/// <summary>
	/// Screen orientation as the display driver reports it (Platform.DisplayOrientation casts the
	/// DEVMODE orientation value: 0 normal, 1 turned 90 degrees, 2 turned 180, 4 turned 270);
	/// AutoDetect is the setting that follows the device.
	/// </summary>
	public enum DisplayOrientationMode
	{
		Landscape = 0,
		Portrait = 1,
		HorizontalForm = 2,
		VerticalForm = 4,
		AutoDetect = 8
	}

	/// <summary>
	/// Data subscription platform: the base VFR package, the IFR add-on, or the package that
	/// covers several devices.
	/// </summary>
	public enum Platform2
	{
		Base,
		IFR,
		Multiplatform
	}

	/// <summary>
	/// Win32 virtual-key codes for Platform.SendKeys.Send (keybd_event takes them as a byte).
	/// </summary>
	public enum iKeys : byte
	{
		None = 0,
		Back = 0x08,
		Tab = 0x09,
		Return = 0x0D,
		Shift = 0x10,
		Control = 0x11,
		Menu = 0x12,
		Escape = 0x1B,
		Space = 0x20,
		PageUp = 0x21,
		PageDown = 0x22,
		End = 0x23,
		Home = 0x24,
		Left = 0x25,
		Up = 0x26,
		Right = 0x27,
		Down = 0x28,
		Delete = 0x2E,
		LWin = 0x5B,
		Apps = 0x5D,
		F1 = 0x70,
		F2 = 0x71,
		F3 = 0x72,
		F4 = 0x73,
		F5 = 0x74,
		F6 = 0x75,
		F7 = 0x76,
		F8 = 0x77,
		F9 = 0x78,
		F10 = 0x79,
		F11 = 0x7A,
		F12 = 0x7B,
		App6 = 0xC6,
		NoName = 0xFC
	}
}
