/*
 * Keeps license files in two directories, the SD app directory and the device flash directory, in
 * two formats: a UserLicense file named f2 and an older 256-byte checksummed file named f1.
 * Creation writes the flash copy first and then copies it over the SD copy. Validation first syncs
 * the pair by copying whichever side exists to the other, then compares the two serials, where
 * "XXXX" on either side is accepted. The new format is used whenever either directory holds it;
 * otherwise the old-format methods decide.
 */
using System.IO;
using System;

namespace lorriRo.Core.Licensing
{
	public class LicenseManager
    {
        /// <summary>
        /// ErrorReading is returned only by the two old-format validators, which catch exceptions.
        /// </summary>
        public enum LicenseResult { Valid, Invalid, ErrorReading, NotCreated };
        /// <summary>
        /// f1 names the old checksummed file and f2 the UserLicense file, in each directory.
        /// </summary>
        public static string f1 = "help.exe";
        public static string f2 = "help2.exe";

        #region New ver of license file
        /// <summary>
        /// Writes the flash copy, overwrites the SD copy with it, then writes the old format using
        /// the last four characters. A serial shorter than four characters throws
        /// ArgumentOutOfRangeException at Substring, after the new files are already written.
        /// </summary>
        public static void CreateLicFiles(string sdAppDir, string deviceFlashDir, string serial)
        {
            string licSd = Path.Combine(sdAppDir, f2);
            string licFlash = Path.Combine(deviceFlashDir, f2);

            CreateLicFile(licFlash, serial);
            File.Copy(licFlash, licSd, true);

            // Write old version too
            CreateLicFilesOldVer(sdAppDir, deviceFlashDir, serial.Substring(serial.Length - 4));
        }

        public static void CreateLicFile(string filename, string serial)
        {
            var license = new UserLicense
            {
                SerialNumber = serial,
                FirstName = "UNREGISTERED"
            };

            license.Save(filename);
        }

        /// <summary>
        /// Any load failure yields a default UserLicense, so callers cannot tell a missing file
        /// from an unreadable one.
        /// </summary>
        public static UserLicense GetLicense(string path)
        {
            try
            {
                return UserLicense.Load(Path.Combine(path, f2));
            }
            catch
            {
                return new UserLicense();
            }
        }

        /// <summary>
        /// If the new file fails to load, falls back to the old-format file. That read throws when
        /// the old file is absent too, because ReadAllBytes opens the file with FileMode.Open.
        /// </summary>
        public static string GetDeviceSerialNumber(string path)
        {
            UserLicense license = null;
            try
            {
                license = UserLicense.Load(Path.Combine(path, f2));
            }
            catch
            { }

            if (license != null) return license.SerialNumber;
            return GetDeviceSerialNumberOldVer(path);
        }

         public static LicenseResult ValidateSD(string sdAppDir, string deviceFlashDir)
         {
             string licSd = Path.Combine(sdAppDir, f2);
             string licFlash = Path.Combine(deviceFlashDir, f2);

             if (File.Exists(licSd) || File.Exists(licFlash))
             {
                 // Sync copies the file to the missing side, so with at least one file present it
                 // returns true and both serials can be read.
                 if (SyncLicFiles(sdAppDir, deviceFlashDir))
                 {
                     string serialSd = GetDeviceSerialNumber(sdAppDir);
                     string serialDf = GetDeviceSerialNumber(deviceFlashDir);
          
                     // Example: SD "XXXX" with flash "5678" is Valid, while "1234" with "5678" is
                     // Invalid. Exceptions from copying or reading propagate here, unlike in the
                     // old-format path.
                     if (serialSd == serialDf ||
                             serialSd == "XXXX" ||
                             serialDf == "XXXX")
                     {
                         return LicenseResult.Valid;
                     }
                     return LicenseResult.Invalid;
                }
                return LicenseResult.NotCreated;

             }else return ValidateSDOldVer(sdAppDir, deviceFlashDir);
         }

        /// <summary>
        /// Checks only the SD directory, with no comparison against flash, and any non-empty serial
        /// counts as valid. An old file whose checksum fails reads as "", which gives NotCreated.
        /// </summary>
        public static LicenseResult ValidateSDStandAlone(string sdAppDir)
        {
            string licSd = Path.Combine(sdAppDir, f2);
            string licOld = Path.Combine(sdAppDir, f1);
            string serialSd = null;

            if (File.Exists(licSd))
            {
                serialSd = GetDeviceSerialNumber(sdAppDir);

            }else if (File.Exists(licOld))
            {
                serialSd = GetDeviceSerialNumberOldVer(sdAppDir);
            }

            if(!string.IsNullOrEmpty(serialSd))
                return LicenseResult.Valid;

            return LicenseResult.NotCreated;
        }

        /// <summary>
        /// File.Copy is called without overwrite, and only when one side is missing. When both
        /// files exist they are left alone even if they differ, and the serial comparison decides.
        /// </summary>
        public static bool SyncLicFiles(string sdAppDir, string deviceFlashDir)
        {
            string licSd = Path.Combine(sdAppDir, f2);
            string licFlash = Path.Combine(deviceFlashDir, f2);

            bool existsSD = File.Exists(licSd);
            bool existsFLASH = File.Exists(licFlash);

            if (existsSD && !existsFLASH)
                File.Copy(licSd, licFlash);
            else if (existsFLASH && !existsSD)
                File.Copy(licFlash, licSd);
            else if (!existsSD && !existsFLASH)
                return false;

            return true;
        }
        #endregion

        #region Old ver of licence file
        public static string GetDeviceSerialNumberOldVer(string appDir)
        {
            return ReadSdFileOldVer(Path.Combine(appDir, f1));
        }

        /// <summary>
        /// Any exception from copying or reading is reported as ErrorReading.
        /// </summary>
        public static LicenseResult ValidateSDOldVer(string sdAppDir, string deviceFlashDir)
        {
            try
            {
                if (SyncLicFilesOldVer(sdAppDir, deviceFlashDir))
                {
                    string serialSd = ReadSdFileOldVer(Path.Combine(sdAppDir, f1));
                    string serialDf = ReadSdFileOldVer(Path.Combine(deviceFlashDir, f1));

                    if (serialSd == serialDf ||
                        serialSd == "XXXX" ||
                        serialDf == "XXXX")
                    {
                        return LicenseResult.Valid;
                    }
                    return LicenseResult.Invalid;
                }
                return LicenseResult.NotCreated;
            }
            catch (Exception)
            {
                return LicenseResult.ErrorReading;
            }
        }

        public static LicenseResult ValidateUpdateFileOldVer(string sdAppDir, string deviceFlashDir, string updateLicDir)
        {
            // Stays Invalid when the directory holds no license*.lic files.
            LicenseResult result = LicenseResult.Invalid;
            // get the files
            DirectoryInfo di = new DirectoryInfo(updateLicDir);
            // The directory listing is outside the try block, so a missing directory throws to the
            // caller.
            var files = di.GetFiles("license*.lic", SearchOption.TopDirectoryOnly);
            // result is overwritten on every pass, so only the last file enumerated decides the
            // outcome.
            foreach (FileInfo fi in files)
            {
                try
                {
                    string serialSd = ReadSdFileOldVer(Path.Combine(sdAppDir, f1));
                    string serialSu = ReadSdFileOldVer(fi.FullName);

                    if (serialSd == serialSu || serialSd == "XXXX" || serialSu == "XXXX")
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

        public static bool SyncLicFilesOldVer(string sdAppDir, string deviceFlashDir)
        {
            string licSd = Path.Combine(sdAppDir, f1);
            string licFlash = Path.Combine(deviceFlashDir, f1);

            bool existsSD = File.Exists(licSd);
            bool existsFLASH = File.Exists(licFlash);

            if (existsSD && !existsFLASH)
                File.Copy(licSd, licFlash);
            else if (existsFLASH && !existsSD)
                File.Copy(licFlash, licSd);
            else if (!existsSD && !existsFLASH)
                return false;

            return true;
        }

        public static void CreateLicFilesOldVer(string sdAppDir, string deviceFlashDir, string serial)
        {
            string licSd = Path.Combine(sdAppDir, f1);
            string licFlash = Path.Combine(deviceFlashDir, f1);

            CreateLicFileOldVer(licFlash, serial);
            File.Copy(licFlash, licSd, true);
        }

        /// <summary>
        /// Fills 256 random bytes, puts the four serial characters at fixed offsets, then stores a
        /// checksum of bytes 1 to 200 across offsets 210, 215, 220 and 225.
        /// </summary>
        public static void CreateLicFileOldVer(string filename, string serial)
        {
            // Longer serials keep only their last four characters. Shorter ones throw
            // IndexOutOfRangeException when the serial bytes are placed.
            if (serial.Length > 4)
                serial = serial.Substring(serial.Length-4);
            // build a license file

            byte[] fileBytes = new byte[256];
            Random rand = new Random();
            rand.NextBytes(fileBytes);

            byte[] serBytes = System.Text.Encoding.ASCII.GetBytes(serial);

            fileBytes[42] = serBytes[0];
            fileBytes[23] = serBytes[1];
            fileBytes[122] = serBytes[2];
            fileBytes[144] = serBytes[3];

            // calc hash
            int sum = 0;
            // Byte 0 is excluded, and the range covers all four serial offsets, so the checksum
            // reflects the serial. The largest possible sum is 200 × 255 = 51000, which fits in
            // two bytes, so hash[2] and hash[3] are always zero.
            for (int i = 1; i <= 200; i++)
                sum += fileBytes[i];

            // BitConverter uses the machine's byte order; ReadSdFileOldVer makes the same call, so
            // the writer and reader agree on one platform.
            byte[] hash = BitConverter.GetBytes(sum);

            fileBytes[210] = hash[0];
            fileBytes[215] = hash[1];
            fileBytes[220] = hash[2];
            fileBytes[225] = hash[3];

            using (FileStream fs = File.Create(filename))
            {
                // File.Create replaces any existing file, and all 256 bytes are written.
                fs.Write(fileBytes, 0, (fileBytes.GetUpperBound(0) + 1));
            }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. Files longer than int.MaxValue
        /// bytes make Convert.ToInt32 throw OverflowException.
        /// </summary>
        public static byte[] ReadAllBytes(string path)
        {
            byte[] results = null;

            using (FileStream fstream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int offset = 0;

                int length = Convert.ToInt32(fstream.Length);
                results = new byte[length];

                while (length > 0)
                {
                    int readCount = fstream.Read(results, offset, length);
                    offset += readCount;
                    length -= readCount;
                }
               
            }

            return results;
        }

        /// <summary>
        /// Returns the four serial characters only when the stored checksum matches. A short file
        /// or a mismatch gives "", and a missing file throws.
        /// </summary>
        static string ReadSdFileOldVer(string filename)
        {
            byte[] fileBytes = ReadAllBytes(filename);
            // An upper bound of at least 220 means the file holds at least 221 bytes.
            if ((fileBytes.GetUpperBound(0) >= 220))
            {
                int sum = 0;
               
                // Recomputes the same sum over bytes 1 to 200 that CreateLicFileOldVer stored.
                for (int i = 1; i <= 200; i++)
                    sum += fileBytes[i];

                
                byte[] givenHash = BitConverter.GetBytes(sum);
                if ((fileBytes[210] == givenHash[0]) && (fileBytes[215] == givenHash[1]) &&
                    (fileBytes[220] == givenHash[2]) && (fileBytes[225] == givenHash[3]))
                {
                    string ser = "";

                    // Only the first four bytes are decoded. Example: writing serial "1234" puts
                    // '1', '2', '3' and '4' at offsets 42, 23, 122 and 144, and reading them back
                    // gives "1234".
                    byte[] data = new byte[5];
                    data[0] = fileBytes[42];
                    data[1] = fileBytes[23];
                    data[2] = fileBytes[122];
                    data[3] = fileBytes[144];

                    ser += System.Text.Encoding.ASCII.GetString(data, 0, 4);

                   return ser;
                }
            }

            return "";
        }
        #endregion
    }
}
