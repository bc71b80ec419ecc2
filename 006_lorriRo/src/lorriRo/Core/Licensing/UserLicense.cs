using System;
using System.Text;
using lorriRo.Utils;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Xml;
using System.IO;

namespace lorriRo.Core.Licensing
{
    public class UserLicense
    {
        public UserLicense()
        {
            // Strings start empty so that HasSerialNumber and IsSuperLicense can call string
            // members on a fresh object. XmlSerializer uses this constructor, so elements absent
            // from the file stay empty.
            UserName = "";
            FirstName = "";
            LastName = "";
            Address1 = "";
            Address2 = "";
            City = "";
            State = "";
            Zip = "";
            Phone = "";
            SerialNumber = "";
        }

        public string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("UserName:" + UserName);
            sb.AppendLine("FirstName:" + FirstName);
            sb.AppendLine("LastName:" + LastName);
            sb.AppendLine("Address1:" + Address1);
            sb.AppendLine("Address2:" + Address2);
            sb.AppendLine("City:" + City);
            sb.AppendLine("State:" + State);
            sb.AppendLine("Zip:" + Zip);
            sb.AppendLine("Phone:" + Phone);
            sb.AppendLine("Serial Number:" + SerialNumber);
            sb.AppendLine("VFR Exp Date:" + GetNullableDateString(VfrExpDate));
            sb.AppendLine("IFR Exp Date:" + GetNullableDateString(IfrExpDate));
            sb.AppendLine("Beta Exp Date:" + GetNullableDateString(BetaExpDate));
            sb.AppendLine("ErrorCode:" + ErrorCode);
            sb.AppendLine("ErrorDescription:" + ErrorDescription);

            return sb.ToString();
        }

        private string GetNullableDateString(DateTime? date)
        {
            // A null date prints "N/A". Non-null dates use the current culture's short date
            // format.
            if (date!=null)
                return ((DateTime)date).ToShortDateString();

            return "N/A";
        }

        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// if has good value, subscription includes VFR maps
        /// </summary>
        public DateTime? VfrExpDate { get; set; }

        /// <summary>
        /// if non-nulll value, subscription includes IFR maps
        /// </summary>
        public DateTime? IfrExpDate { get; set; }

        /// <summary>
        /// if non-null value, subscription includes access to beta builds
        /// </summary>
        public DateTime? BetaExpDate { get; set; }

        /// <summary>
        /// error code returned on non-valid license state
        /// </summary>
        public enum UserLicenseError
        {
            NoError = 0,
            OnlineAccountNotFound = 1,
            MultipleOnlineAccountsFound = 2,
            Other = 100,
            ExceptionThrown = 200
        }

        public UserLicenseError ErrorCode { get; set; }
        public string ErrorDescription { get; set; }

        //
        // date stuff
        //

        public DateTime? ServerDateUTC { get; set; }

        /// <summary>
        /// we create a license with an expire time 2 days before
        /// expiration date of the license, to give the device time to phone
        /// home.
        /// </summary>
        private DateTime _ExpireUTC
        {
            get
            {                
                // Expiry checks compare against server time when one was received, else the
                // device's UTC clock, minus two days. For example, with a ServerDateUTC of day 10
                // at 12:00, any expiry date at or after day 8 at 12:00 still counts as active.
                return (ServerDateUTC!=null ? (DateTime)ServerDateUTC : DateTime.UtcNow).AddDays(-2d);
            }
        }

        public bool IsSuperLicense
        {
            get
            {
                // Trim and ToUpper make the comparison ignore case and surrounding spaces. This
                // relies on SerialNumber being non-null.
                return SerialNumber.ToUpper().Trim()=="XXXX";
            }
        }

        public bool HasSerialNumber
        {
            // True for any non-empty string, including whitespace only.
            get { return (String.IsNullOrEmpty(SerialNumber) == false && SerialNumber.Length > 0); }
        }

        public bool HasFullSerialNumber
        {
            // Full and partial serials are split at 8 characters. The legacy reader builds its
            // serial from only four bytes.
            get { return (HasSerialNumber && SerialNumber.Length >= 8); }
        }

        public bool HasPartialSerialNumber
        {
            get { return (HasSerialNumber && SerialNumber.Length < 8); }
        }

        public bool HasActiveLicense
        {
            get
            {
                // Only VFR and IFR dates grant an active license. BetaExpDate is ignored here, and
                // a null date never counts.
                return ((VfrExpDate != null && VfrExpDate >= _ExpireUTC) ||
                        (IfrExpDate != null && IfrExpDate >= _ExpireUTC));
            }
        }

        public bool HasActiveIfrLicense
        {
            get
            {
                return (IfrExpDate != null && IfrExpDate >= _ExpireUTC);
            }
        }

        public bool AllowBetaAccess
        {
            get
            {
                return (BetaExpDate != null && BetaExpDate >= _ExpireUTC);
            }
        }

        /// <summary>
        /// The latest expiration of any subscription
        /// </summary>
        public DateTime? ExpDate
        {
            get
            {
                DateTime? expDate = null;

                // When both dates are equal the VFR date is returned. The beta date is never
                // considered, and the result is null only when both are null.
                if (IfrExpDate != null && VfrExpDate != null)
                {
                    if (IfrExpDate > VfrExpDate)
                    {
                        expDate = IfrExpDate;
                    }
                    else
                    {
                        expDate = VfrExpDate;
                    }
                }
                else if (IfrExpDate != null)
                {
                    expDate = IfrExpDate;
                }
                else if (VfrExpDate != null)
                {
                    expDate = VfrExpDate;
                }

                return expDate;
            }
        }
        
        /// <summary>
        /// The user license file located on flash drive of device
        /// </summary>
        public static string DeviceLicense
        {
            // FlashDir is used as a direct prefix, with no separator added.
            get { return Constants.FlashDir + LicenseFilename; }
        }
        
        /// <summary>
        /// The user license file located on device SD card
        /// </summary>
        public static string SDLicense
        {
            // The SD copy lives in a "navi" subfolder of the SD card root.
            get { return Constants.SDCard + "navi\\" + LicenseFilename; }
        }

        private static byte[] s_bytes = new byte[] {104, 101, 108, 112, 50, 46, 101, 120, 101}; 
        /// <summary>
        /// Filename of the user license on the device
        /// </summary>
        public static string LicenseFilename
        {
            get { return PathUtility.GetStringFromAscii(s_bytes); }
        }

        /// <summary>
        /// Filename of the legacy user license on the device
        /// </summary>
        public static string LegacyFileName
        {
            get 
            {
                return PathUtility.GetStringFromAscii(s_bytes2); 
            }
        }

        private static byte[] s_bytes2 = new byte[] { 104, 101, 108, 112, 46, 101, 120, 101 }; 


        /// <summary>
        /// Gets the full path to the legacy license file stored to a device's built-in flash storage.
        /// </summary>
        public static string LegacyLicenseOnDevice
        {
            get { return Constants.FlashDir + LegacyFileName; }
        }

        /// <summary>
        /// Gets the full path to the legacy license file stored in a folder on a device's SD card.
        /// </summary>
        public static string LegacyLicenseOnSDCard
        {
            get { return Constants.SDCard + "navi\\" + LegacyFileName; }
        }

        /// <summary>
        /// Loads the current user license on the device
        /// </summary>
        /// <returns>UserLicense object that is loaded, or null if not exists or cannot load properly</returns>
        public static UserLicense LoadCurrentLicense()
        {
            // load license from file
            UserLicense license = null;
            // load from SD card
            if (UserLicense.Load(UserLicense.SDLicense, ref license) && license.HasSerialNumber)
            {
                return license;
            }

            // try reading the legacy license file format
            UserLicense newLicense;
            // If the SD license is missing, unreadable or has no serial, fall back to the legacy
            // file on the SD card. That read deletes the legacy file when it yields no valid
            // serial.
            if (UserLicense.ReadLegacyLicenseFile(out newLicense))
            {
                license = newLicense;
                return license;
            }

            // This can be a loaded license without a serial, not only null, when both the SD
            // license and the legacy fallback lack a serial.
            return license;
        }


        /// <summary>
        /// Loads the current user license on the device, but doesnt try to validate it
        /// </summary>
        /// <returns>UserLicense object that is loaded, or null if not exists or cannot load properly</returns>
        public static UserLicense LoadUpdateLicense()
        {
            // load license from file
            UserLicense license = null;
            // Unlike LoadCurrentLicense, there is no serial check and no legacy fallback. Null
            // means only that the file is missing or could not be decrypted and deserialized.
            UserLicense.Load(UserLicense.SDLicense, ref license);
            return license;
        }

        public static bool Load(string filePath, ref UserLicense license)
        {
            // On any false return the ref argument is left untouched, so the caller's initial
            // value survives.
            if (false == File.Exists(filePath))
            {
                return false;
            }

            using (FileStream inStream = File.OpenRead(filePath))
            {
                // read data from file stream
                UserLicense result;
                if (Load(inStream, out result))
                {
                    license = result;
                    return true;
                }
            }

            return false;
        }

        public static bool Load(Stream encryptedFile, out UserLicense license)
        {
            license = null;

            try
            {
                // The whole decrypted stream is read into a string before deserializing.
                // Decryption, cast or XML failures are all caught below and reported as false.
                using (CryptoStream decryptStream = (CryptoStream)EncryptionUtility.GetDecryptor(null, encryptedFile))
                {
                    StreamReader reader = new StreamReader(decryptStream);
                    string xml = reader.ReadToEnd();
                    XmlSerializer serializer = new XmlSerializer(typeof(UserLicense));
                    license = (UserLicense)serializer.Deserialize(new StringReader(xml));
                }

                // A null result from Deserialize is also reported as false.
                if (null != license)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to deserialize license at file path '{0}'. It might be a legacy license format. Exception {1}", PathUtility.GetFileNameFromStream(encryptedFile), ex);
            }

            return false;
        }

        public static UserLicense Load(string filePath)
        {
            UserLicense license = null;
            Load(filePath, ref license);

            return license;
        }

        /// <summary>
        /// Saves the license to the SD card, falling back to the device's built-in flash storage,
        /// and then stores a copy on the built-in flash storage when it is available.
        /// </summary>
        /// <returns>True if license saved to at least one location and False otherwise.</returns>
        public bool SaveToSystem()
        {
            // Flash availability is checked once and used both for the fallback save and for the
            // copy below.
            bool flashIsAvail = Directory.Exists(Constants.FlashDir);

            string sdLicencePath = SDLicense;

            // The SD card is tried first. Flash is written directly only when the SD save fails.
            if (false == Save(sdLicencePath))
            {
                if (false == flashIsAvail || false == Save(UserLicense.DeviceLicense))
                {
                    Log.Error ("Failed to save license file obtained from server. Please try to update again, and use fallback zip update package obtained from website fallback update method or contact support if the issue persists, as it may prevent succesful updates.");
                    return false;
                }
            }

            // store a copy of new license onto the device's builtin flash storage. If this fails it
            // is not considered an error because the license was already saved.
            if (flashIsAvail)
            {
                try
                {
                    // The copy overwrites any existing flash license. A failure here is only
                    // logged, and the method still returns true.
                    File.Copy(sdLicencePath, UserLicense.DeviceLicense, true);
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to save a copy of new license to the device's built-in flash storage at path {0}, though was still able to save to SD Card at path {1}. Exception: {2}", sdLicencePath, UserLicense.DeviceLicense, ex);
                }
            }

            return true;
        }

        public bool Save(string filePath)
        {
            // A null or empty path is rejected before any file is created. Otherwise the missing
            // directory is created if possible.
            if (String.IsNullOrEmpty(filePath) || false == PathUtility.EnsureDirectoryExistsForFilePath(filePath))
            {
                Log.Warn("Failed to save license file to file path '{0}' because directory to save it to does not already exist and was not able to create it.", filePath);
                return false;
            }

            return Save(File.Create(filePath));
        }

        public bool Save(Stream output)
        {
            try
            {
                // Disposing the writer and then the crypto stream flushes the final encrypted
                // block. True is returned only after both disposals succeed.
                using (CryptoStream encryptStream = (CryptoStream)EncryptionUtility.GetEncryptor(null, output))
                {
                    using (XmlTextWriter fw = new XmlTextWriter(encryptStream, System.Text.Encoding.UTF8))
                    {
                        UserLicense.GetSerializer().Serialize(fw, this);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only a FileStream exposes a path to log. Any other stream is logged as
                // "(stream)".
                string outputStr = (output is FileStream == true) ? ((FileStream)output).Name : "(stream)";
                Log.Warn("Failed to save a license to path '{0}' due to exception {1}", outputStr, ex);
                return false;
            }
        }

        public static XmlSerializer GetSerializer()
        {
            // A new serializer is built on every call.
            return new System.Xml.Serialization.XmlSerializer(typeof(UserLicense));
        }


        public static bool ReadLegacyLicenseFile(out UserLicense license)
        {
            // The out value is never null, even when false is returned. Only SerialNumber is
            // filled in.
            license = new UserLicense();

            // read serial number from encrypted "help.exe"
            license.SerialNumber = UserLicense.ReadLegacyLicenseFile(UserLicense.LegacyLicenseOnSDCard, true);

            if (license.HasSerialNumber)
            {
                return true;
            }

            return false;
        }

        // Reads the serial number from the old license file format. Valid license if CheckSum ok at position 210, 215, 220, 225.
        // If no valid serial number is found and deleteFile is set, the file is deleted.
        public static string ReadLegacyLicenseFile(string filePath, bool deleteFile)
        {
            // A missing file returns an empty serial without attempting deletion.
            if (false == File.Exists(filePath))
            {
                return String.Empty;
            }

            byte[] licBytes;
            try
            {
                using (FileStream fileStream = File.OpenRead(filePath))
                {
                    //Read old license file into byte 
                    int offset = 0;
                    // Convert.ToInt32 throws for files over int.MaxValue bytes. The catch below
                    // turns that into an empty serial.
                    int size = Convert.ToInt32(fileStream.Length);
                    licBytes = new byte[size];
                    while (size > 0)
                    {
                        // Read may return fewer bytes than requested, so keep reading until the
                        // whole length has been filled.
                        int read = fileStream.Read(licBytes, offset, size);
                        offset += read;
                        size -= read;
                    }
                }

                //Check if the license file is a valid size, which is > 220
                if (licBytes.GetUpperBound(0) >= 220)
                {
                    //Get the checksum and compare it to the license file. If a match, then read in a serial number
                    UInt32 checkSum = 0;
                    // The checksum is an unsigned sum of bytes 1 through 200, skipping byte 0. Its
                    // maximum is 200 * 255 = 51000, so it never wraps. On a little-endian platform
                    // cs[2] and cs[3] are always 0. For example, a sum of 51000 (0xC738) gives cs
                    // = 38 C7 00 00.
                    for (int i = 1; i <= 200; i++)
                    {
                        checkSum += licBytes[i];
                    }

                    byte[] cs = BitConverter.GetBytes(checkSum);
                    // Each checksum byte is matched against a fixed, non-adjacent position in the
                    // file, lowest byte first.
                    if (licBytes[210] == cs[0] && licBytes[215] == cs[1] && licBytes[220] == cs[2] && licBytes[225] == cs[3])
                    {
                        // read out the serial number bytes
                        String serialNumber = String.Empty;

                        // The serial is assembled from four scattered bytes in exactly this order
                        // (42, 23, 122, 144). Reordering them changes the serial.
                        byte[] numBytes = new byte[] { licBytes[42], licBytes[23], licBytes[122], licBytes[144] };

                        serialNumber += PathUtility.GetStringFromAscii(numBytes);

                        return serialNumber;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to read serial number from legacy license file '{0}' due to exception: {1}.", filePath, ex);
            }

            // Any path that did not return a serial reaches this point: a short file, a checksum
            // mismatch or an exception. A missing file returns earlier and is never deleted.
            if (deleteFile)
            {
                PathUtility.TryDeleteFile (filePath);
            }

            return String.Empty;
        }
    }
}
