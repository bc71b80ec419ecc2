/*
 * Creates, copies and compares license and serial files kept in two folders, a device folder and a
 * source folder. ProcessLicenseInput asks for a hex code, and ImportLicense writes a license file
 * and an encoded serial file into the source folder, then copies both into the destination folder.
 * CompareLicenseStates copies a license file that exists in only one folder into the other and
 * compares the serial numbers. When neither folder has a license file, it falls back to
 * ResolveLicenseConflict, which does the same with serial files. Serial files hold four ASCII
 * characters at fixed offsets in 256 random bytes, guarded by a checksum that GetMD5HexBySrc
 * verifies.
 */
using System;
using System.IO;
using System.Text;

using lorriRo;

/// <summary>
/// 刷写操作器
/// </summary>
internal class LicenseFiles
{
    /// <summary>
    /// 用户授权文件
    /// </summary>
    public static string LicenseFileName = "User.license";

    /// <summary>
    /// 序列号文件
    /// </summary>
    public static string SerialFileName = StringTable.Lookup(84196);

    /// <summary>
    /// 授权状态
    /// </summary>
    public enum LicenseState : int
    {
        /// <summary>
        /// The comparisons return Unchanged when the serials match or either one is twelve zeros,
        /// Updated when they differ, Failed when reading throws, and Present when no license or
        /// serial file is found.
        /// </summary>
        Unchanged = 0,
        Updated = 1,
        Failed = 2,
        Present = 3,
    }

    /// <summary>
    /// 将用户设定复制到当前设备中
    /// </summary>
    /// <param name="destFolder">当前设备文件夹</param>
    /// <param name="sourFolder">用户设定文件夹</param>
    /// <param name="hex">用户输入的Hex字符串</param>
    public static void ImportLicense(string destFolder, string sourFolder, string hex)
    {
        // Both paths use the same file name, so the license is built in the source folder and then
        // copied over the destination copy.
        string tSour = Path.Combine(sourFolder, LicenseFileName);
        string tDest = Path.Combine(destFolder, LicenseFileName);

        //生成用户授权文件
        CreateLicenseFile(tSour, hex);

        File.Copy(tSour, tDest, true);

        // Only the last four characters of hex go to the serial file; hex shorter than four
        // characters makes Substring throw.
        WriteSerialFile(destFolder, sourFolder, hex.Substring(hex.Length - 4));
    }

    /// <summary>
    /// 生成用户授权文件
    /// </summary>
    /// <param name="filePath">文件目标路径</param>
    /// <param name="hex">输入的编码</param>
    public static void CreateLicenseFile(string filePath, string hex)
    {
        UserLicense tLicense = new UserLicense();
        tLicense.FirstName = "::)";
        tLicense.SerialNumber = hex;
        // The whole hex string is stored as the serial number, while the serial file keeps only
        // its last four characters.
        LicenseFileManager.WriteLicenseFile(filePath, tLicense);
    }

    /// <summary>
    /// 生成授权文件
    /// </summary>
    public static void ProcessLicenseInput()
    {
        string tHex = "";

        //弹出输入框，请求用户输入Hex值
        tHex = AppServices.AppSettings.ShowInputDialog(null, StringTable.Lookup(257725), StringTable.Lookup(1722), tHex);

        // A cancelled or empty dialog returns before any file is touched.
        if (string.IsNullOrEmpty(tHex))
        {
            return;
        }

        // Upper-casing makes the stored serial, and its last four characters, the same however the
        // user typed the letters.
        tHex = tHex.ToUpper();

        // The license and serial files are generated in Constants.FlashDir and copied into
        // Constants.AppDir.
        ImportLicense(Constants.AppDir, Constants.FlashDir, tHex);
    }

    /// <summary>
    /// 载入授权文件
    /// </summary>
    /// <param name="srcFolder">用户设定文件夹</param>
    public static UserLicense LoadLicense(string srcFolder)
    {
        try
        {
            string tSour = Path.Combine(srcFolder, LicenseFileName);
            // A missing file, or any exception while reading, yields a new empty UserLicense
            // instead of null.
            if (File.Exists(tSour))
            {
                return LicenseFileManager.ReadLicenseFromPath(tSour);
            }
        }
        catch
        {
        }

        return new UserLicense();
    }

    /// <summary>
    /// 获取授权文件中保存的序列号，没有授权文件时读取序列号文件
    /// </summary>
    /// <param name="dir"></param>
    /// <returns></returns>
    public static string GetSerialNumber(string dir)
    {
        UserLicense tLicense = null;
        try
        {
            // A read that throws leaves tLicense null, and the serial then comes from the serial
            // file in the same folder.
            tLicense = LicenseFileManager.ReadLicenseFromPath(Path.Combine(dir, LicenseFileName));
        }
        catch
        {
        }

        return tLicense == null ? ReadSerialFile(dir) : tLicense.SerialNumber;
    }

    /// <summary>
    /// 比对两个目录中授权文件的序列号
    /// </summary>
    /// <param name="flashDir"></param>
    /// <param name="sourDir"></param>
    /// <returns></returns>
    public static LicenseState CompareLicenseStates(string flashDir, string sourDir)
    {
        string tFlashFile = Path.Combine(flashDir, LicenseFileName);
        string tSourFile = Path.Combine(sourDir, LicenseFileName);

        // With no license file in either folder, the comparison moves to the serial files.
        if (!File.Exists(tFlashFile) && !File.Exists(tSourFile))
        {
            return ResolveLicenseConflict(flashDir, sourDir);
        }

        // At least one license file exists at this point, so SyncLicenseFiles copies it into the
        // folder that lacks one before the serial numbers are read.
        if (!SyncLicenseFiles(flashDir, sourDir))
        {
            return LicenseState.Present;
        }

        string tFlashHex = GetSerialNumber(flashDir);
        string tSourHex = GetSerialNumber(sourDir);

        // Example: serials 1234 and 1234 give Unchanged, and 1234 and 5678 give Updated; a serial
        // of twelve zeros on either side gives Unchanged whatever the other is.
        if (tFlashHex == tSourHex || tFlashHex == "000000000000" || tSourHex == "000000000000")
        {
            return LicenseState.Unchanged;
        }

        return LicenseState.Updated;
    }

    /// <summary>
    /// 从设备获取授权状态
    /// </summary>
    /// <param name="flashDir">烧录目录</param>
    /// <returns></returns>
    public static LicenseState GetLicenseState(string flashDir)
    {
        string tLicenseFile = Path.Combine(flashDir, LicenseFileName);
        string tSerialFile = Path.Combine(flashDir, SerialFileName);
        string tHex = null;

        //如果配置文件存在
        if (File.Exists(tLicenseFile))
        {
            tHex = GetSerialNumber(flashDir);
        }
        else if (File.Exists(tSerialFile))
        {
            //或序列号文件存在
            tHex = ReadSerialFile(flashDir);
        }

        // Present means neither file yielded a serial; a serial file that fails its checksum reads
        // as empty and so also gives Present.
        return string.IsNullOrEmpty(tHex) ? LicenseState.Present : LicenseState.Unchanged;
    }

    /// <summary>
    /// 同步两个目录中的授权文件，只存在一份时复制到另一个目录
    /// </summary>
    /// <param name="dst"></param>
    /// <param name="src"></param>
    /// <returns></returns>
    public static bool SyncLicenseFiles(string dst, string src)
    {
        string tFileDst = Path.Combine(dst, LicenseFileName);
        string tFileSrc = Path.Combine(src, LicenseFileName);

        bool tDstExists = File.Exists(tFileDst);
        bool tSrcExists = File.Exists(tFileSrc);

        // File.Copy is called without overwrite, and the target was just found to be missing.
        if (tDstExists && !tSrcExists)
        {
            File.Copy(tFileDst, tFileSrc);
            return true;
        }

        if (tSrcExists && !tDstExists)
        {
            File.Copy(tFileSrc, tFileDst);
            return true;
        }

        // Returns false only when neither folder has a license file; when both have one, nothing
        // is copied and the result is true.
        if (!tDstExists && !tSrcExists)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// 读取目录中的序列号文件
    /// </summary>
    /// <param name="dir"></param>
    /// <returns></returns>
    public static string ReadSerialFile(string dir)
    {
        // Returns the four decoded characters, or an empty string when the file is missing, too
        // short or fails its checksum.
        return GetMD5HexBySrc(Path.Combine(dir, SerialFileName));
    }

    /// <summary>
    /// 比对两个目录中序列号文件的序列号
    /// </summary>
    /// <param name="flashDir">设备目录</param>
    /// <param name="sourDir">临时目录</param>
    /// <returns></returns>
    public static LicenseState ResolveLicenseConflict(string flashDir, string sourDir)
    {
        try
        {
            // False means neither folder has a serial file.
            if (!SyncSerialFiles(flashDir, sourDir))
            {
                return LicenseState.Present;
            }

            string tFlashHex = GetMD5HexBySrc(Path.Combine(flashDir, SerialFileName));
            string tSourHex = GetMD5HexBySrc(Path.Combine(sourDir, SerialFileName));

            if (tFlashHex == tSourHex || tFlashHex == "000000000000" || tSourHex == "000000000000")
            {
                return LicenseState.Unchanged;
            }

            return LicenseState.Updated;
        }
        catch (Exception)
        {
            // Any exception, such as a failed copy, maps to Failed.
            return LicenseState.Failed;
        }
    }

    /// <summary>
    /// 将目录中的序列号与查找到的文件逐个比对
    /// </summary>
    /// <param name="flashDir">设备目录</param>
    /// <param name="sourDir">临时目录</param>
    /// <param name="searchDir">查找目录</param>
    /// <returns></returns>
    public static LicenseState ScanLicenseFiles(string flashDir, string sourDir, string searchDir)
    {
        LicenseState tState = LicenseState.Updated;
        // Every file in searchDir matching the looked-up pattern is compared against the device
        // serial.
        string[] tFiles = Directory.GetFiles(searchDir, StringTable.Lookup(257755));

        // tState is overwritten on each pass, so the result reflects only the last file; with no
        // matching files it stays Updated.
        for (int i = 0; i < tFiles.Length; i++)
        {
            try
            {
                string tFlashHex = GetMD5HexBySrc(Path.Combine(flashDir, SerialFileName));
                string tFileHex = GetMD5HexBySrc(tFiles[i]);

                if (tFlashHex == tFileHex || tFlashHex == "000000000000" || tFileHex == "000000000000")
                {
                    tState = LicenseState.Unchanged;
                }
                else
                {
                    tState = LicenseState.Updated;
                }
            }
            catch (Exception)
            {
                tState = LicenseState.Failed;
            }
        }

        return tState;
    }

    /// <summary>
    /// 同步两个目录中的序列号文件，只存在一份时复制到另一个目录
    /// </summary>
    /// <param name="dst"></param>
    /// <param name="src"></param>
    /// <returns></returns>
    public static bool SyncSerialFiles(string dst, string src)
    {
        string tFileDst = Path.Combine(dst, SerialFileName);
        string tFileSrc = Path.Combine(src, SerialFileName);

        bool tDstExists = File.Exists(tFileDst);
        bool tSrcExists = File.Exists(tFileSrc);

        if (tDstExists && !tSrcExists)
        {
            File.Copy(tFileDst, tFileSrc);
            return true;
        }

        if (tSrcExists && !tDstExists)
        {
            File.Copy(tFileSrc, tFileDst);
            return true;
        }

        if (!tDstExists && !tSrcExists)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// 生成序列号文件并复制到目标目录
    /// </summary>
    /// <param name="destFolder">目标目录</param>
    /// <param name="sourFolder">生成目录</param>
    /// <param name="hex">序列号</param>
    public static void WriteSerialFile(string destFolder, string sourFolder, string hex)
    {
        string tDest = Path.Combine(destFolder, SerialFileName);
        string tSour = Path.Combine(sourFolder, SerialFileName);

        // The encoded file is created in sourFolder and then copied over any existing one in
        // destFolder.
        WriteEncodedSerial(tSour, hex);
        File.Copy(tSour, tDest, true);
    }

    /// <summary>
    /// 将序列号的后4位编码写入文件，并附加校验和
    /// </summary>
    public static void WriteEncodedSerial(string flashPath, string hex)
    {
        // Only the last four characters are encoded; hex needs at least four, since bytemsg[3] is
        // read below.
        if (hex.Length > 4)
        {
            hex = hex.Substring(hex.Length - 4);
        }

        byte[] pre = new byte[256];
        // The random filler makes each written file differ, even for the same serial.
        new Random().NextBytes(pre);

        byte[] bytemsg = Encoding.ASCII.GetBytes(hex);

        // The four characters sit at offsets 42, 23, 122 and 144, which GetMD5HexBySrc reads back
        // in the same order.
        pre[42] = bytemsg[0];
        pre[23] = bytemsg[1];
        pre[122] = bytemsg[2];
        pre[144] = bytemsg[3];

        var crc = 0;
        // The checksum sums bytes 1 to 200, so it covers the four character offsets and leaves out
        // byte 0 and the checksum slots at 210 to 225. The largest possible sum is 200 × 255 =
        // 51000, so the two highest-order checksum bytes are zero.
        for (var i = 1; i <= 200; i++)
        {
            crc += pre[i];
        }

        // Example: a sum of 30000 is 0x7530, which BitConverter gives as 0x30, 0x75, 0x00, 0x00 on
        // a little-endian machine.
        byte[] xx = BitConverter.GetBytes(crc);

        pre[210] = xx[0];
        pre[215] = xx[1];
        pre[220] = xx[2];
        pre[225] = xx[3];

        using (FileStream stream = File.Create(flashPath))
        {
            // GetUpperBound(0) + 1 is 256, so the whole array is written.
            stream.Write(pre, 0, pre.GetUpperBound(0) + 1);
        }
    }

    /// <summary>
    /// 读取文件内容，失败时返回空数组
    /// </summary>
    /// <param name="Path"></param>
    /// <returns></returns>
    public static byte[] ReadAllBytesOrEmpty(string Path)
    {
        byte[] Buffur = null;
        try
        {
            using (FileStream fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int iLen, iBytesRead = 0;

                // Convert.ToInt32 throws for files longer than int.MaxValue bytes, and the catch
                // turns that into an empty array.
                iLen = Convert.ToInt32(fs.Length);
                Buffur = new byte[iLen];

                // Read can return fewer bytes than asked for, so the loop advances the offset
                // until the whole length has been read.
                while (iLen > 0)
                {
                    int n = fs.Read(Buffur, iBytesRead, iLen);
                    iBytesRead += n;
                    iLen -= n;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("读取文件失败,错误原因：{0} ", ex);
            // Every failure, including a missing file, ends with an empty array rather than null.
            Buffur = new byte[0];
        }

        return Buffur;
    }

    /// <summary>
    /// 从序列号文件获取SN，校验失败时返回空字符串
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    private static string GetMD5HexBySrc(string filePath)
    {
        byte[] myData = ReadAllBytesOrEmpty(filePath);
        // GetUpperBound gives the last index, which is -1 for the empty array returned on a read
        // failure, so unreadable or short files return an empty string.
        int length = myData.GetUpperBound(0);

        if (length < 220)
        {
            return "";
        }

        //计算校验和
        int crc = 0;
        // The checksum is recomputed over bytes 1 to 200 exactly as WriteEncodedSerial built it,
        // then compared byte by byte with offsets 210, 215, 220 and 225.
        for (int i = 1; i <= 200; i++)
        {
            crc += myData[i];
        }

        byte[] xx = BitConverter.GetBytes(crc);

        if (myData[210] != xx[0] || myData[215] != xx[1] || myData[220] != xx[2] || myData[225] != xx[3])
        {
            return "";
        }

        //还原真实字符
        byte[] ReadByte = { myData[42], myData[23], myData[122], myData[144], 0 };

        //复制到字符串中
        string ReadStr = Encoding.ASCII.GetString(ReadByte, 0, 4);

        // GetString reads only the first four bytes, so the trailing zero in ReadByte is not part
        // of the result.
        return ReadStr;
    }
}
