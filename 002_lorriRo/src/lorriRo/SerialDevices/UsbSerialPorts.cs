/*
 * Lists COM port names from the Windows registry entries under
 * HKLM\SYSTEM\CurrentControlSet\Enum\ACPI\PNP0501. Both lookups walk that key's subkeys and keep
 * those with both a Driver and a FriendlyName value. GetFtdiPorts filters by a Driver of FTDIBUS
 * and rereads the registry on each call. GetBuiltinPorts keeps COM names that also have a UsbFlags
 * value and caches the list for the life of the process. A missing key gives an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace lorriRo.SerialDevices
{
    public static class UsbSerialPorts
    {
        /// <summary>
        /// Returned directly to callers, so changes they make to the list alter the cache.
        /// </summary>
        static List<string> builtinPorts;
        public static string[] GetFtdiPorts()
        {
            return findUsbCommPorts(IsFTDIUsbCommPort);
        }
        public static List<string> GetBuiltinPorts()
        {
            if (builtinPorts == null)
            {
                // Assigned before the registry checks, so if either key is missing the empty list
                // is cached and later calls don't look again.
                builtinPorts = new List<string>();
                RegistryKey usb1Key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ACPI");
                if (usb1Key == null)
                {
                    return builtinPorts;
                }
                var subKey = usb1Key.OpenSubKey("PNP0501");
                if (subKey == null)
                {
                    return builtinPorts;
                }
                var x = subKey.GetSubKeyNames();
                string subsubkeyName;
                RegistryKey subsubkey;
                for (int i = 0; i < x.Length; i++)
                {
                    subsubkeyName = x[i];
                    subsubkey = subKey.OpenSubKey(subsubkeyName);
                    if (Utilities.Arrays.Contains(subsubkey.GetValueNames(), "FriendlyName")
                        && Utilities.Arrays.Contains(subsubkey.GetValueNames(), "Driver")
                            )
                    {
                        var name = subsubkey.GetValue("FriendlyName").ToString();
                        if (name.StartsWith("COM")
                          && Utilities.Arrays.Contains(subsubkey.GetValueNames(), "UsbFlags"))
                        {
                            // Replace strips every colon, e.g. "COM3:" becomes "COM3", unlike the
                            // trailing-only trim in findUsbCommPorts.
                            builtinPorts.Add(name.Replace(":", ""));
                        }

                    }
                }
            }
            return builtinPorts;
        }
        static bool IsFTDIUsbCommPort(string key)
        {
            // Exact match ignoring case: "ftdibus" passes and "FTDIBUS2" does not.
            if (key.Equals("FTDIBUS", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// mode decides, from the Driver value, whether a subkey's FriendlyName is kept.
        /// </summary>
        static string[] findUsbCommPorts(Func<string, bool> mode)
        {

            List<string> arr = new List<string>();

            // Open Reg. Base
            RegistryKey usb1Key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ACPI");
            if (usb1Key == null)
            {
                return arr.ToArray();
            }
            // base sub-keys
            var subKey = usb1Key.OpenSubKey("PNP0501");
            if (subKey == null)
            {
                return arr.ToArray();
            }


            String[] x;// names of res. sub-keys

            x = subKey.GetSubKeyNames();

            string subsubkeyName;
            RegistryKey subsubkey;

            for (int i = 0; i < x.Length; i++) // loop sub. sub-keys
            {
                subsubkeyName = x[i];
                subsubkey = subKey.OpenSubKey(subsubkeyName);

                if (Utilities.Arrays.Contains(subsubkey.GetValueNames(), "Driver")
                    && Utilities.Arrays.Contains(subsubkey.GetValueNames(), "FriendlyName"))
                {
                    var key = subsubkey.GetValue("Driver").ToString();
                    if (mode(key) == false)
                    {
                        continue;
                    }

                    var name = subsubkey.GetValue("FriendlyName").ToString();
                    // Only trailing colons are removed: "COM5::" becomes "COM5".
                    name = name.TrimEnd(':');
                    arr.Add(name);

                }
            }
            return arr.ToArray();
        }
    }
}
