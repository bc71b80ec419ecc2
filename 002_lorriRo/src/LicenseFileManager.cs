using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using lorriRo;
using static lorriRo.Utilities;

using Paths = lorriRo.Utilities.Paths;

/// <summary>
/// Handles loading and saving of the UserLicense on disk, and also reading of the serial number.
/// </summary>
/// <remarks>
/// <para>
/// The UserLicense is loaded from:
/// </para>
/// <list type="bullet">
/// <item><description><c><see cref="Constants.SDCard"/>\lorriRo21\help2.exe</c></description></item>
/// </list>
/// <para>
/// If that holds no serial number, the serial number is read from:
/// </para>
/// <list type="bullet">
/// <item><description><c><see cref="Constants.SDCard"/>\lorriRo21\help.exe</c></description></item>
/// </list>
/// <para>
/// And UserLicense will be saved to:
/// </para>
/// <list type="bullet">
/// <item><description><c><see cref="Constants.SDCard"/>\lorriRo21\help2.exe</c></description></item>
/// <item><description><c><see cref="Constants.FlashDir"/>\help2.exe</c></description></item>
/// </list>
/// </remarks>
class LicenseFileManager
{
    #region Constant file names

    private static readonly byte[] UserLicenseFilePath = new byte[] // "help2.exe"
    {
        0x68, 0x65, 0x6C, 0x70, 0x32, 0x2E, 0x65, 0x78, 0x65,
    };

    private static readonly byte[] SlipAppFilePath = new byte[] // "help.exe"
    {
        0x68, 0x65, 0x6C, 0x70, 0x2E, 0x65, 0x78, 0x65,
    };

    #endregion

    #region Constant runtime file names

    /// <summary>
    /// The file name of the UserLicense file.
    /// </summary>
    public static string Helper2FileName
    {
        get { return Paths.GetStringFromAscii(UserLicenseFilePath); }
    }

    /// <summary>
    /// The file name of the file that holds the serial number.
    /// </summary>
    public static string HelperFileName
    {
        get { return Paths.GetStringFromAscii(SlipAppFilePath); }
    }

    /// <summary>
    /// The path where the UserLicense is copied to, on this device.
    /// </summary>
    /// <remarks>
    /// Typically, this is <c><see cref="Constants.FlashDir"/>\help2.exe</c>.
    /// </remarks>
    public static string FlashHelper2Path
    {
        get { return Constants.FlashDir + Helper2FileName; }
    }

    /// <summary>
    /// The path where the UserLicense is saved to and loaded from, on the storage card.
    /// </summary>
    /// <remarks>
    /// Typically, this is <c><see cref="Constants.SDCard"/>\lorriRo21\help2.exe</c>.
    /// </remarks>
    public static string SdCardHelper2Path
    {
        // Both SD card paths share the lorriRo21 folder. FlashDir is joined without a separator,
        // so it must end with one.
        get { return Constants.SDCard + "\\lorriRo21\\" + Helper2FileName; }
    }

    /// <summary>
    /// The path of the serial number file, on this device.
    /// </summary>
    /// <remarks>
    /// Typically, this is <c><see cref="Constants.FlashDir"/>\help.exe</c>.
    /// </remarks>
    public static string FlashHelperPath
    {
        get { return Constants.FlashDir + HelperFileName; }
    }

    /// <summary>
    /// The path of the serial number file, on the storage card.
    /// </summary>
    /// <remarks>
    /// Typically, this is <c><see cref="Constants.SDCard"/>\lorriRo21\help.exe</c>.
    /// </remarks>
    public static string SdCardHelperPath
    {
        get { return Constants.SDCard + "\\lorriRo21\\" + HelperFileName; }
    }

    #endregion

    #region By attributes

    /// <summary>
    /// Gets the expiration date calculation, which is the later of <paramref name="userLicense"/>.<see cref="UserLicense.ServerDateUTC"/>
    /// and the current time, minus 2 Days.
    /// </summary>
    /// <param name="userLicense">Specifies the source value.</param>
    /// <returns>Returns the calculated calculation date, for the specified <paramref name="userLicense"/>.</returns>
    private static DateTime GetLicenseCalcDate(UserLicense userLicense)
    {
        DateTime date;
        DateTime? serverDate = userLicense.ServerDateUTC;

        // Use the server date when it lies ahead of the local clock
        if (serverDate != null && serverDate.Value > Time.UtcNow)
            date = serverDate.Value;
        else
            date = Time.UtcNow;

        // The result lies two days before the later of the server date and the local clock. An
        // expiry date up to two days in the past therefore still counts as valid. A local clock
        // behind the last known server date cannot move this point back.
        return date.AddDays(-2);
    }

    /// <summary>
    /// Determines if the serial number of the specified <paramref name="userLicense"/> 
    /// equals <c>"BUILD"</c>.
    /// </summary>
    /// <param name="userLicense">Specifies the source value.</param>
    /// <returns>If the license is a build license.</returns>
    public static bool IsSerialMatched(UserLicense userLicense)
    {
        // Throws when SerialNumber is null, so check IsSerialPresent first. Case and surrounding
        // whitespace are ignored, so " build " matches.
        return userLicense.SerialNumber.ToUpper().Trim() == "BUILD";
    }

    /// <summary>
    /// Determines if the serial number of the specified <paramref name="userLicense"/> 
    /// is not null and exists.
    /// </summary>
    /// <param name="userLicense">Specifies the source value.</param>
    /// <returns>If the license has a serial number defined.</returns>
    public static bool IsSerialPresent(UserLicense userLicense)
    {
        // A serial number of only whitespace counts as present.
        return string.IsNullOrEmpty(userLicense.SerialNumber) == false && userLicense.SerialNumber.Length > 0;
    }

    /// <summary>
    /// Determines if the serial number of the specified <paramref name="userLicense"/> 
    /// satisfies <see cref="IsSerialPresent"/> and is greater than or equal to <c>8</c> digits.
    /// </summary>
    /// <param name="userLicense">Specifies the source value.</param>
    /// <returns>If the license has a serial number defined and is 8 digits or more.</returns>
    public static bool HasValidSerialLength(UserLicense userLicense)
    {
        // For a present serial number exactly one of this and IsSerialTooShort is true; both are
        // false when none is present.
        return IsSerialPresent(userLicense) && userLicense.SerialNumber.Length >= 8;
    }

    /// <summary>
    /// Determines if the serial number of the specified <paramref name="userLicense"/> 
    /// satisfies <see cref="IsSerialPresent"/> and is less than <c>8</c> digits.
    /// </summary>
    /// <param name="userLicense">Specifies the source value.</param>
    /// <returns>If the license has a serial number defined and is less than 8 digits.</returns>
    public static bool IsSerialTooShort(UserLicense userLicense)
    {
        return IsSerialPresent(userLicense) && userLicense.SerialNumber.Length < 8;
    }

    /// <summary>
    /// Checks if <see cref="UserLicense.VfrExpDate"/> of the specified <paramref name="userLicense"/>,
    /// or else its <see cref="UserLicense.IfrExpDate"/>, is not before <see cref="GetLicenseCalcDate(UserLicense)"/>.
    /// </summary>
    public static bool IsVfrLicenseValid(UserLicense userLicense)
    {
        // A valid IFR expiry also makes VFR valid, even when VfrExpDate is set but past.
        if (userLicense.VfrExpDate != null &&
            userLicense.VfrExpDate.Value >= GetLicenseCalcDate(userLicense))
            return true;
        if (userLicense.IfrExpDate != null &&
            userLicense.IfrExpDate.Value >= GetLicenseCalcDate(userLicense))
            return true;

        return false;
    }

    /// <summary>
    /// Checks if <see cref="UserLicense.IfrExpDate"/> of the specified <paramref name="userLicense"/>
    /// is not before <see cref="GetLicenseCalcDate(UserLicense)"/>.
    /// </summary>
    public static bool IsIfrLicenseValid(UserLicense userLicense)
    {
        if (userLicense.IfrExpDate != null &&
            userLicense.IfrExpDate.Value >= GetLicenseCalcDate(userLicense))
            return true;

        return false;
    }

    /// <summary>
    /// Checks if <see cref="UserLicense.BetaExpDate"/> of the specified <paramref name="userLicense"/>
    /// is not before <see cref="GetLicenseCalcDate(UserLicense)"/>.
    /// </summary>
    public static bool IsBetaLicenseValid(UserLicense userLicense)
    {
        if (userLicense.BetaExpDate != null &&
            userLicense.BetaExpDate.Value >= GetLicenseCalcDate(userLicense))
            return true;

        return false;
    }

    /// <summary>
    /// Returns the latest license expiration time of: <see cref="UserLicense.IfrExpDate"/>
    /// and <see cref="UserLicense.VfrExpDate"/>.
    /// </summary>
    /// <param name="userLicense">Specifies the source value.</param>
    /// <returns>
    /// Returns the later of both expiration dates, or null if neither is set.
    /// </returns>
    public static DateTime? GetEarliestExpiryDate(UserLicense userLicense)
    {
        if (userLicense.IfrExpDate.HasValue == false && userLicense.VfrExpDate.HasValue == false)
            return null;

        if (userLicense.IfrExpDate.HasValue == false && userLicense.VfrExpDate.HasValue == true)
            return new DateTime?(userLicense.VfrExpDate.Value);

        if (userLicense.VfrExpDate.HasValue == false && userLicense.IfrExpDate.HasValue == true)
            return new DateTime?(userLicense.IfrExpDate.Value);

        // The three checks above cover every case with a missing value, so both values exist here.
        // On equal dates IfrExpDate is returned.
        if (userLicense.VfrExpDate.Value > userLicense.IfrExpDate.Value)
            return new DateTime?(userLicense.VfrExpDate.Value);

        return new DateTime?(userLicense.IfrExpDate.Value);
    }
    #endregion

    #region Loading & Saving Licenses

    /// <summary>
    /// Steps through the loading loop of loading a <see cref="UserLicense"/> from:
    /// </summary>
    /// <remarks>
    /// <list type="number">
    /// <item><description><see cref="SdCardHelper2Path"/></description></item>
    /// <item><description>The serial number file (<see cref="TryLoadSerialNumber"/>)</description></item>
    /// <item><description>null</description></item>
    /// </list>
    /// </remarks>
    public static UserLicense LoadLicense()
    {
        UserLicense license = null as UserLicense;

        // A license file without a serial number is not returned directly; the serial number file
        // is tried instead.
        if (TryReadLicenseFile(SdCardHelper2Path, ref license))
        {
            if (IsSerialPresent(license))
                return license;
        }

        UserLicense ram;
        // On success the result carries only the serial number. No other field of a license read
        // from the file is carried over. This call may delete the serial number file.
        if (TryLoadSerialNumber(out ram))
        {
            license = ram;
        }
        else
        {
            // The file license without a serial number, or null when no file could be read.
            return license;
        }

        return license;
    }

    /// <summary>
    /// Steps through the loading loop of loading a <see cref="UserLicense"/> from:
    /// </summary>
    /// <remarks>
    /// <list type="number">
    /// <item><description><see cref="SdCardHelper2Path"/></description></item>
    /// <item><description>null</description></item>
    /// </list>
    /// </remarks>
    public static UserLicense LoadSdCardLicense()
    {
        UserLicense license = null as UserLicense;
        // The return value is not needed: license stays null when the file is missing or
        // unreadable.
        TryReadLicenseFile(SdCardHelper2Path, ref license);
        return license;
    }

    /// <summary>
    /// Loads the UserLicense from the specified path 
    /// if <paramref name="filePath"/> exists.
    /// The serial number of the result may be null.
    /// </summary>
    public static bool TryReadLicenseFile(string filePath, ref UserLicense userLicense)
    {
        // On a missing file or a failed load, userLicense keeps the value the caller passed in.
        // Exceptions from opening the file are not caught here.
        if (File.Exists(filePath) == false)
            return false;

        using (var fileStream = File.OpenRead(filePath))
        {
            UserLicense ul;
            if (TryDeserializeLicense(fileStream, out ul))
            {
                userLicense = ul;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Decrypts and Deserializes the specified <paramref name="stream"/> to a <see cref="UserLicense"/>.
    /// </summary>
    /// <param name="stream">The encrypted source stream.</param>
    /// <param name="userLicense">Receives the loaded license.</param>
    /// <returns>If a license was loaded.</returns>
    public static bool TryDeserializeLicense(Stream stream, out UserLicense userLicense)
    {
        userLicense = null;
        try
        {
            using (var cs = CryptoHelper.CreateDecryptStream(null, stream))
            {
                // The whole decrypted text is read before deserializing.
                var sr = new StreamReader(cs).ReadToEnd();

                var x = new XmlSerializer(typeof(UserLicense));
                userLicense = (UserLicense)x.Deserialize(new StringReader(sr));
                // Deserialize returning null is reported as a failure.
                if (userLicense != null)
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Any decryption or XML error is logged and reported as false; userLicense may then be
            // null.
            Log.Warn("User License {0} Failed to load {1}", Paths.GetFileNameFromStream(stream), ex);
        }
        return false;
    }

    public static UserLicense ReadLicenseFromPath(string filePath)
    {
        UserLicense userLicense = null;
        TryReadLicenseFile(filePath, ref userLicense);
        return userLicense;
    }

    /// <summary>
    /// Saves the UserLicense to <see cref="SdCardHelper2Path"/> and copies it to <see cref="FlashHelper2Path"/>.
    /// </summary>
    public static bool SaveLicenseToDevice(UserLicense userLicense)
    {
        var flashExists = Directory.Exists(Constants.FlashDir);

        var ramPath = SdCardHelper2Path;
        var directory = FlashHelper2Path;
        var sdInstalled = WriteLicenseFile(ramPath, userLicense);
        // The flash file is written directly only when the SD card write failed; otherwise the
        // copy below fills it.
        var installed = sdInstalled || (flashExists && WriteLicenseFile(directory, userLicense));

        if (installed == false)
        {
            Log.Error("Failed to correctly save UserLicense during Root Install");
            return false;
        }

        // Without a flash directory, the SD card write alone is success.
        if (flashExists == false)
            return true;

        try
        {
            System.IO.File.Copy(ramPath, directory, true);
        }
        catch (Exception ex)
        {
            // A failed copy is only logged; the save still reports success.
            Log.Warn("Failed to copy ULF from [{0}] to [{1}]: {2}", ramPath, directory, ex);
        }

        return true;
    }

    public static bool WriteLicenseFile(string filePath, UserLicense userLicense)
    {
        if (string.IsNullOrEmpty(filePath) == false && Paths.EnsureDirectoryExistsForFilePath(filePath) == true)
        {
            // File.Create truncates an existing file, so a failure during serialization can leave
            // it empty or partly written.
            return SerializeLicense(File.Create(filePath), userLicense);
        }
        // Also reached for a null or empty path.
        Log.Warn("Failed to ensure directory exists for UserLicense file: {0}", filePath);
        return false;
    }

    public static bool SerializeLicense(Stream stream, UserLicense userLicense)
    {
        try
        {
            using (var cs = CryptoHelper.CreateEncryptStream(null, stream))
            {
                // The writer is disposed before the encrypt stream, so its buffered output reaches
                // that stream before it is finished.
                using (var xw = new XmlTextWriter(cs, Encoding.UTF8))
                {
                    CreateLicenseSerializer().Serialize(xw, userLicense);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Only a FileStream exposes a name for the log.
            string path = (stream is FileStream) ? ((FileStream)stream).Name : "<NONE>";
            Log.Warn("User License {0} Failed to save {1}", path, ex);
            return false;
        }
    }

    public static XmlSerializer CreateLicenseSerializer()
    {
        return new XmlSerializer(typeof(UserLicense));
    }

    #endregion

    #region Serial Number Handling

    /// <summary>
    /// Loads the serial number from <see cref="SdCardHelperPath"/>. 
    /// </summary>
    /// <param name="userLicense">Receives the serial number out; if successful.</param>
    /// <returns><c>True</c> if success (SN exists), false otherwise.</returns>
    public static bool TryLoadSerialNumber(out UserLicense userLicense)
    {
        // A new license is always returned, even on failure; its SerialNumber is then empty.
        userLicense = new UserLicense();

        userLicense.SerialNumber = ExtractSerialFromFile(SdCardHelperPath, true);
        if (LicenseFileManager.IsSerialPresent(userLicense))
            return true;

        return false;
    }

    /// <summary>
    /// Retrieves the serial number from the specified file. See <see cref="SdCardHelperPath"/>.
    /// </summary>
    /// <param name="deleteOnFailure">
    /// Specifies if the file is deleted when no serial number could be read from it.
    /// </param>
    /// <remarks>
    /// The bytes 1 to 200 of the file are summed up; the bytes at 210, 215, 220 and 225 must
    /// equal the bytes of that sum, and the serial number is made of the bytes at 42, 23, 122 and 144.
    /// </remarks>
    public static string ExtractSerialFromFile(string filePath, bool deleteOnFailure)
    {
        if (File.Exists(filePath) == false)
            return String.Empty;

        try
        {
            using (var stream = File.OpenRead(filePath))
            {
                // Convert.ToInt32 throws OverflowException for files over 2 GB; that lands in the
                // catch below, so such a file counts as a failure and may be deleted.
                var buffer = new byte[Convert.ToInt32(stream.Length)];

                int toRead = buffer.Length;

                int readSoFar = 0;
                // Stream.Read may return fewer bytes than asked, so reading repeats until the
                // whole buffer is filled.
                do
                {
                    int nowRead = stream.Read(buffer, readSoFar, toRead);
                    readSoFar += nowRead;
                    toRead -= nowRead;
                } while (toRead > 0);

                if (buffer.GetUpperBound(0) >= 220)
                {
                    int i = 0;
                    // Byte 0 is left out of the sum. The largest sum is 200 * 255 = 51000
                    // (0xC738), so it always fits in an int and its two highest bytes are always
                    // zero.
                    for (int n = 1; n <= 200; n++)
                    {
                        i += buffer[n];
                    }
                    
                    // BitConverter uses the machine byte order; on a little-endian device ba[0] is
                    // the lowest byte of the sum.
                    byte[] ba = BitConverter.GetBytes(i);
                    if (buffer[210] == ba[0] &&
                        buffer[215] == ba[1] &&
                        buffer[220] == ba[2] &&
                        buffer[225] == ba[3])
                    {
                        // The serial number is taken from these four positions in this order, not
                        // in file order.
                        return String.Empty + Paths.GetStringFromAscii(new byte[]
                        {
                            buffer[42],
                            buffer[23],
                            buffer[122],
                            buffer[144],
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Failed to load SN from file: {0} : {1}", filePath, ex);
        }

        // Reached when the checksum does not match, the file is too short, or reading threw. A
        // missing file returns earlier and is never deleted.
        if (deleteOnFailure)
            Paths.TryDeleteFile(filePath);

        return String.Empty;
    }

    #endregion
}
