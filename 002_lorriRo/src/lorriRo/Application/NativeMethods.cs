using System;

namespace lorriRo.Application
{
	/// <summary>
	/// Members after Open take consecutive values, from Shared 1 to WPA2PSK 7, and Unknown is -1.
	/// Inserting a member shifts every later number.
	/// </summary>
	public enum AuthenticationMode : int
	{
		Open = 0,	// The authentication mode is open.
		Shared, //The authentication mode is shared.
		AutoSwitch //Switches between open and shared authentication modes.
		,
		WPA //WiFi Protected Access authentication mode.
		,
		WPAPSK, //WPA pre-shared key.
		WPAAdHoc, //WPA ad hoc authentication mode.
		WPA2 //WiFi Protected Access 2 authentication mode.
		,
		WPA2PSK, //WPA2 pre-shared key.
		Unknown = -1 //The authentication mode is unknown.
	}

	public enum InfrastructureMode : int
	{
		AdHoc = 0, //AdHoc Connection
		Infrastructure, //Infrastructure Connection.
		AutoUnknown //Automatic or Unknown Connection Type.
	}

	/// <summary>
	/// WEPDisabled is 1 through AESKeyAbsent 7, and Unknown is -1. Reordering changes the numbers.
	/// </summary>
	public enum WEPStatus : int
	{
		WEPEnabled = 0, //Wired Equivalent Privacy is enabled. WEP keys are indexed from 0 to 3. The key is assigned on a per user level and the client returns WEPEnabled when associated with a wireless network.
		WEPDisabled, //WEP is disabled. The key is not present.
		WEPKeyAbsent, //WEP is supported and the key is not present. For this value, set the Reserved pavProcessorSpecific ActiveConfig with the processor-specific structure of type AdapterKeyProcessorSpecific. The key at the index in this structure is used for both encryption and decryption.
		WEPNotSupported, //WEP is not supported by the device.
		TKIPEnabled, //Temporal Key Integrity Protocol (TKIP) is enabled.
		TKIPKeyAbsent, //TKIP is supported and the key is not present.
		AESEnabled, //Advanced Encryption Standard (AES) encryption and decryption is enabled.
		AESKeyAbsent, //AES is supported and the key is not present.
		Unknown = -1
	}
}
