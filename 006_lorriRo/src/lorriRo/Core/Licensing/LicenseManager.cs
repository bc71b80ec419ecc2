/*
 * Creates and validates serial-number license files kept in pairs, one in an app directory on the
 * SD card and one in a device flash directory. Each pair exists in two formats: a saved
 * UserLicense named by f2, and a 256-byte random block named by f1 that stores four serial
 * characters guarded by a checksum. Validation first syncs a pair by copying whichever side is
 * present to the missing side, then compares the serials read from both. The f2 format is tried
 * first, and the f1 format is used only when no f2 file exists.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace lorriRo.Core.Licensing
{
    public class LicenseManager
    {
        /// <summary>
        /// File names of the two formats; every path in this class is one of these joined to a
        /// directory, so renaming either stops existing files from being found.
        /// </summary>
        public static String f1 = "help.exe";
        public static String f2 = "help2.exe";

        /// <summary>
        /// ErrorReading is returned only by the f1-format checks, when a sync or read throws.
        /// </summary>
        public enum LicenseResult
        {
            Valid,
            Invalid,
            ErrorReading,
            NotCreated,
        }

        /// <summary>
        /// Create license files for hardware device and SDCard with serial number
        /// </summary>
        /// <param name="sdAppDir"></param>
        /// <param name="deviceFlashDir"></param>
        /// <param name="serial"></param>
        public static void CreateLicFiles(String sdAppDir, String deviceFlashDir, String serial)
        {
            // serial must have at least four characters, since the f1-format step takes its last
            // four with Substring, which throws on shorter input.
            String sdAppFile = Path.Combine(sdAppDir, f2);
            String deviceFlashFile = Path.Combine(deviceFlashDir, f2);

            // Write the new format license files
            CreateLicFile(deviceFlashFile, serial);
            // The flash copy is written first and then copied over the SD copy with overwrite, so
            // both sides end up byte-identical.
            File.Copy(deviceFlashFile, sdAppFile, true);

            // Now write the old format files for backwards compatability
            // For the old files only the last four characters of the serial number are used
            CreateLicFilesOldVer(sdAppDir, deviceFlashDir, serial.Substring(serial.Length - 4));
        }

        public static void CreateLicFile(String filename, String serial)
        {
            UserLicense licence = new UserLicense();
            licence.SerialNumber = serial;
            // A new license carries only the serial and a fixed placeholder name; Save is given a
            // full file path, not a directory.
            licence.FirstName = "UNREGISTERED";
            licence.Save(filename);
        }

        public static UserLicense GetLicense(String path)
        {
            UserLicense ul;
            try
            {
                ul = UserLicense.Load(Path.Combine(path, f2));
            }
            catch
            {
                // Any exception from Load yields a fresh UserLicense, so callers receive no error
                // signal.
                ul = new UserLicense();
            }

            return ul;
        }

        public static String GetDeviceSerialNumber(String path)
        {
            UserLicense ul = null;
            try
            {
                ul = UserLicense.Load(Path.Combine(path, f2));
            }
            catch { }

            // ul stays null only when Load throws or returns null; the serial is then read from
            // the f1 file in the same directory.
            if (ul != null)
            {
                return ul.SerialNumber;
            }
            else
            {
                return GetDeviceSerialNumberOldVer(path);
            }

        }

        public static LicenseResult ValidateSD(String sdAppDir, String deviceFlashDir)
        {
            String sdAppFile = Path.Combine(sdAppDir, f2);
            String deviceFlashFile = Path.Combine(deviceFlashDir, f2);
            // Either f2 file being present is enough to use the new format; only when neither
            // exists does validation fall back to the f1 pair.
            if (File.Exists(sdAppFile) || File.Exists(deviceFlashFile))
            {
                // New format exists

                if (SyncLicFiles(sdAppDir, deviceFlashDir))
                {
                    String sdSerial = GetDeviceSerialNumber(sdAppDir);
                    String deviceSerial = GetDeviceSerialNumber(deviceFlashDir);
                    // Serials match by string equality; "XXXX" on either side passes whatever the
                    // other side holds.
                    if (sdSerial == deviceSerial || sdSerial == "XXXX" || deviceSerial == "XXXX")
                    {
                        return LicenseResult.Valid;
                    }
                    else
                    {
                        return LicenseResult.Invalid;
                    }

                }
                else
                {
                    return LicenseResult.NotCreated;
                }

            }
            else
            {
                return ValidateSDOldVer(sdAppDir, deviceFlashDir);
            }
        }

        /// <summary>
        /// Checks only the SD side: Valid whenever a non-empty serial is obtained, NotCreated
        /// otherwise, with no comparison against flash.
        /// </summary>
        public static LicenseResult ValidateSDStandAlone(String sdAppDir)
        {
            String sdAppFile = Path.Combine(sdAppDir, f2);
            String sdAppFileOld = Path.Combine(sdAppDir, f1);

            String sdSerial = null;
            if (File.Exists(sdAppFile))
            {
                sdSerial = GetDeviceSerialNumber(sdAppDir);
            }
            else if (File.Exists(sdAppFileOld))
            {
                sdSerial = GetDeviceSerialNumberOldVer(sdAppFileOld);
            }

            if (!String.IsNullOrEmpty(sdSerial))
            {
                return LicenseResult.Valid;
            }
            else
            {
                return LicenseResult.NotCreated;
            }

        }

        /// <summary>
        /// Copies the one present file to the side that lacks it, without overwrite; if both exist
        /// nothing is copied or compared and true is returned. Returns false only when neither
        /// exists. The &amp; operator evaluates both operands but gives the same result as
        /// &amp;&amp; here.
        /// </summary>
        public static bool SyncLicFiles(String sdAppDir, String deviceFlashDir)
        {
            String sdAppFile = Path.Combine(sdAppDir, f2);
            String deviceFlashFile = Path.Combine(deviceFlashDir, f2);
            Boolean sdAppExists = File.Exists(sdAppFile);
            Boolean deviceFlashExists = File.Exists(deviceFlashFile);
            if (sdAppExists & !deviceFlashExists)
            {
                File.Copy(sdAppFile, deviceFlashFile);
            }
            else if (deviceFlashExists & !sdAppExists)
            {
                File.Copy(deviceFlashFile, sdAppFile);
            }
            else if (!sdAppExists & !deviceFlashExists)
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Takes a directory and reads the f1 file inside it; returns an empty string for a short
        /// file or failed checksum, and lets read exceptions propagate.
        /// </summary>
        public static String GetDeviceSerialNumberOldVer(String appDir)
        {
            return ReadSdFileOldVer(Path.Combine(appDir, f1));
        }

        public static LicenseResult ValidateSDOldVer(String sdAppDir, String deviceFlashDir)
        {
            try
            {
                // Exceptions from the sync copy or from reading either file all become
                // ErrorReading.
                if (SyncLicFilesOldVer(sdAppDir, deviceFlashDir))
                {
                    String sdSerial = ReadSdFileOldVer(Path.Combine(sdAppDir, f1));
                    String deviceSerial = ReadSdFileOldVer(Path.Combine(deviceFlashDir, f1));
                    if (sdSerial == deviceSerial || sdSerial == "XXXX" || deviceSerial == "XXXX")
                    {
                        return LicenseResult.Valid;
                    }
                    else
                    {
                        return LicenseResult.Invalid;
                    }

                }
                else
                {
                    return LicenseResult.NotCreated;
                }

            }
            catch (Exception)
            {
                return LicenseResult.ErrorReading;
            }
        }

        /// <summary>
        /// Compares the SD f1 serial against each license*.lic file in updateLicDir. Each iteration
        /// overwrites result, so only the last file enumerated decides the outcome; with no
        /// matching files the result stays Invalid. Directory.GetFiles runs outside the try, so an
        /// error listing the directory reaches the caller.
        /// </summary>
        public static LicenseResult ValidateUpdateFileOldVer(String sdAppDir, String deviceFlashDir, String updateLicDir)
        {
            LicenseResult result = LicenseResult.Invalid;
            foreach (String licenseFilePath in Directory.GetFiles(updateLicDir, "license*.lic"))
            {
                try
                {
                    // The SD serial is re-read for every candidate file; a read error on either
                    // side marks that iteration ErrorReading.
                    String sdSerial = ReadSdFileOldVer(Path.Combine(sdAppDir, f1));
                    String deviceSerial = ReadSdFileOldVer(licenseFilePath);
                    if (sdSerial == deviceSerial || sdSerial == "XXXX" || deviceSerial == "XXXX")
                    {
                        result = LicenseResult.Valid;
                    }
                    else
                    {
                        result = LicenseResult.Invalid;
                    }

                }
                catch (Exception)
                {
                    result = LicenseResult.ErrorReading;
                }
            }

            return result;
        }

        /// <summary>
        /// Same pairing rule as SyncLicFiles, applied to the f1 names.
        /// </summary>
        public static bool SyncLicFilesOldVer(String sdAppDir, String deviceFlashDir)
        {
            String sdAppFile = Path.Combine(sdAppDir, f1);
            String deviceFlashFile = Path.Combine(deviceFlashDir, f1);
            Boolean sdAppExists = File.Exists(sdAppFile);
            Boolean deviceFlashExists = File.Exists(deviceFlashFile);
            if (sdAppExists & !deviceFlashExists)
            {
                File.Copy(sdAppFile, deviceFlashFile);
            }
            else if (deviceFlashExists & !sdAppExists)
            {
                File.Copy(deviceFlashFile, sdAppFile);
            }
            else if (!sdAppExists & !deviceFlashExists)
            {
                return false;
            }

            return true;

        }

        public static void CreateLicFilesOldVer(String sdAppDir, String deviceFlashDir, String serial)
        {
            String sdAppFile = Path.Combine(sdAppDir, f1);
            String deviceFlashFile = Path.Combine(deviceFlashDir, f1);

            // CreateLicFileOldVer cuts serial to its last four characters if it is longer.
            CreateLicFileOldVer(deviceFlashFile, serial);
            File.Copy(deviceFlashFile, sdAppFile, true);

        }

        /// <summary>
        /// Read the serial number from a license file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>A string that is either the decoded serial number or an empty string</returns>
        private static String ReadSdFileOldVer(String filename)
        {

            // Exceptions from opening or reading the file are not caught here.
            Byte[] MyArr = ReadAllBytes(filename);

            // Requires at least 226 bytes, since offset 225 holds the last checksum byte.
            if (MyArr.GetUpperBound(0) >= 225)
            {

                // Sum of bytes 1 to 200, excluding byte 0; the maximum is 200 × 255 = 51000, so
                // the int never overflows and its two high bytes are zero.
                int chksm = 0;
                for (int i = 1; i <= 200; i++)
                {
                    chksm += MyArr[i];
                };

                // BitConverter follows machine byte order: on little-endian hardware a sum of
                // 51000 (0xC738) gives a = {0x38, 0xC7, 0, 0}, compared with offsets 210, 215, 220
                // and 225.
                Byte[] a = BitConverter.GetBytes(chksm);
                if (MyArr[210] == a[0] & MyArr[215] == a[1] & MyArr[220] == a[2] & MyArr[225] == a[3])
                {
                    String data = "";

                    Byte[] b = new Byte[5];

                    // The four serial characters sit at offsets 42, 23, 122 and 144, all inside
                    // the summed range, so changing any of them changes the checksum.
                    b[0] = MyArr[42];
                    b[1] = MyArr[23];
                    b[2] = MyArr[122];
                    b[3] = MyArr[144];

                    // Only the first four of the five bytes are decoded; the fifth stays zero.
                    data = data + Encoding.ASCII.GetString(b, 0, 4);                   

                    return data;
                }


            }

            return "";

        }

        /// <summary>
        /// Create a license file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="serial"></param>
        public static void CreateLicFileOldVer(String filename, String serial)
        {
            // Only the last four characters are stored; a serial shorter than four characters
            // makes the str indexing below throw.
            if (serial.Length > 4)
            {
                serial = serial.Substring(serial.Length - 4);
            }

            Byte[] MyArr = new Byte[256];
            Random RndNbr = new Random();
            // Every byte starts random, so two files for the same serial differ apart from the
            // serial and checksum bytes.
            RndNbr.NextBytes(MyArr);

            // ASCII encoding turns any non-ASCII character into '?', so such a serial reads back
            // differently.
            Byte[] str = Encoding.ASCII.GetBytes(serial);

            MyArr[42] = str[0];
            MyArr[23] = str[1];
            MyArr[122] = str[2];
            MyArr[144] = str[3];

            // The checksum is computed after the serial bytes are placed, matching what
            // ReadSdFileOldVer recomputes from the same range.
            int chksm = 0;
            for (int i = 1; i <= 200; i++)
            {
                chksm += MyArr[i];
            }

            Byte[] a = BitConverter.GetBytes(chksm);
            MyArr[210] = a[0];
            MyArr[215] = a[1];
            MyArr[220] = a[2];
            MyArr[225] = a[3];

            // File.Create truncates an existing file; all 256 bytes are then written.
            using (FileStream Fl = File.Create(filename))
            {
                Fl.Write(MyArr, 0, MyArr.GetUpperBound(0) + 1);
            }

        }

        public static Byte[] ReadAllBytes(String path)
        {
            Byte[] buf = null;
            using (FileStream Fl = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int pos = 0;
                // Convert.ToInt32 throws for files larger than int.MaxValue bytes.
                int length = Convert.ToInt32(Fl.Length);
                buf = new byte[length];
                // Read may return fewer bytes than requested, so the loop advances pos and shrinks
                // length until the whole file is in buf.
                while (length > 0)
                {
                    int n = Fl.Read(buf, pos, length);
                    pos += n;
                    length -= n;
                }
            }

            return buf;
        }

    }
}
