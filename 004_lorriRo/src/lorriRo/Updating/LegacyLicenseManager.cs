/*
 * Keeps a 256-byte license file, named by f, in an SD application folder and a device flash
 * folder, and checks that the four-character serials inside them agree. CreateLicFile hides the
 * serial's ASCII bytes at fixed positions among random bytes and stores a checksum of bytes 1 to
 * 200. ReadSdFile reverses this, returning an empty string when the checksum fails. ValidateSD
 * first lets SyncLicFiles copy a file found in only one folder to the other and then compares the
 * two; ValidateUpdateFile compares the SD file with each license*.lic file in a third folder.
 */
using System;
using System.Text;

namespace lorriRo.Updating
{
    public class LegacyLicenseManager
    {

        /// <summary>
        /// Valid when the serials agree or either is "XXXX", Invalid when they differ, ErrorReading
        /// when reading threw, NotCreated when neither folder has the file.
        /// </summary>
        public enum LicenseResult
        {
            Valid,
            Invalid,
            ErrorReading,
            NotCreated
        }

        /// <summary>
        /// Public and mutable, so reassigning it changes the file every method here looks for.
        /// </summary>
        public static string f = "help.exe";
        /// <summary>
        /// A missing file makes ReadAllBytes throw, and nothing here catches it; a bad checksum
        /// returns an empty string instead.
        /// </summary>
        public static string GetDeviceSerialNumber(string appDir)
        {
            string sdFileName = System.IO.Path.Combine(appDir, f);

            //Read the file
            return ReadSdFile(sdFileName);
        }

        /// <summary>
        /// Not read-only: SyncLicFiles may copy the license into either folder before anything is
        /// compared.
        /// </summary>
        public static LicenseResult ValidateSD(string sdAppDir, string deviceFlashDir)
        {
            LicenseResult returnobj = LicenseResult.ErrorReading;

            try
            {
                //Copy the lickeys if there is one one computer

                if (SyncLicFiles(sdAppDir, deviceFlashDir))
                {

                    string sdFileName = System.IO.Path.Combine(sdAppDir, f);
                    string deviceFileName = System.IO.Path.Combine(deviceFlashDir, f);
                    //we have a license file!
                    //compare to the sd file
                    string sdserial = ReadSdFile(sdFileName);
                    string deviceSerial = ReadSdFile(deviceFileName);

                    // "XXXX" on either side matches any serial.
                    if (sdserial == deviceSerial || sdserial == "XXXX" || deviceSerial == "XXXX")
                    {
                        returnobj = LicenseResult.Valid;
                    }
                    else
                    {
                        returnobj = LicenseResult.Invalid;
                    }

                }
                else
                {
                    //File was not created...
                    returnobj = LicenseResult.NotCreated;

                }

            }
            catch (Exception ex)
            {
                //Could not read
                returnobj = LicenseResult.ErrorReading;
            }

            return returnobj;

        }

        /// <summary>
        /// Checks the SD serial against every license*.lic file in updateLicDir, without copying
        /// anything. The first match returns Valid; otherwise the last file decides, so a read
        /// error on the last one gives ErrorReading even when earlier ones were Invalid.
        /// </summary>
        public static LicenseResult ValidateUpdateFile(string sdAppDir, string deviceFlashDir, string updateLicDir)
        {
            // An empty folder leaves this Invalid; the GetFiles call sits outside any try, so a
            // missing updateLicDir throws to the caller.
            LicenseResult returnobj = LicenseResult.Invalid;

  

                //Go through every lickey

                string[] licfiles = System.IO.Directory.GetFiles(updateLicDir, "license*.lic");

                foreach (string licfile in licfiles)
                {

                    try
                    {

                        string sdFileName = System.IO.Path.Combine(sdAppDir, f);
                        string deviceFileName = licfile;
                        //we have a license file!
                        //compare to the sd file
                        string sdserial = ReadSdFile(sdFileName);
                        string deviceSerial = ReadSdFile(deviceFileName);

                        if (sdserial == deviceSerial || sdserial == "XXXX" || deviceSerial == "XXXX")
                        {
                            returnobj = LicenseResult.Valid;
                            break;
                        }
                        else
                        {
                            returnobj = LicenseResult.Invalid;
                        }



                    }
                    catch (Exception ex)
                    {
                        //Could not read
                        returnobj = LicenseResult.ErrorReading;
                    }

                }



            return returnobj;

        }

        /// <summary>
        /// Returns false only when neither file exists. When just one exists it is copied to the
        /// other folder, where the target was just seen missing; when both exist nothing is copied.
        /// </summary>
        public static bool SyncLicFiles(string sdAppDir, string deviceFlashDir)
        {

            //If one exists, copy it to the other one

            string sdFileName = System.IO.Path.Combine(sdAppDir, f);
            string deviceFileName = System.IO.Path.Combine(deviceFlashDir, f);

            bool sdlicok = System.IO.File.Exists(sdFileName);
            bool deviceflashlicok = System.IO.File.Exists(deviceFileName);

            if (sdlicok & !deviceflashlicok)
            {
                //copy sd to flash
                System.IO.File.Copy(sdFileName, deviceFileName);
            }
            else if (deviceflashlicok & !sdlicok)
            {
                System.IO.File.Copy(deviceFileName, sdFileName);
            }
            else if (!sdlicok & !deviceflashlicok)
            {
                return false;
             
            }

            return true;

          
        }

        /// <summary>
        /// The flash copy is written first and then copied over any SD file, so both end up
        /// byte-identical.
        /// </summary>
        public static void CreateLicFiles(string sdAppDir, string deviceFlashDir, string serial)
        {

            string sdFileName = System.IO.Path.Combine(sdAppDir, f);
            string deviceFileName = System.IO.Path.Combine(deviceFlashDir, f);

            CreateLicFile(deviceFileName, serial);
            System.IO.File.Copy(deviceFileName, sdFileName, true);
        }

        /// <summary>
        /// serial needs at least four characters: only the first four are kept, and a shorter
        /// string throws IndexOutOfRangeException.
        /// </summary>
        public static void CreateLicFile(string filename, string serial)
        {
            byte[] data = new byte[256];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rnd = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rnd.GetBytes(data);
            }

            byte[] serialData = System.Text.ASCIIEncoding.ASCII.GetBytes(serial);

            data[42] = serialData[0];
            data[23] = serialData[1];
            data[122] = serialData[2];
            data[144] = serialData[3];

            // Byte 0 is left out of the sum. The largest possible sum is 200 × 255 = 51000, which
            // fits in two bytes, so on a little-endian machine positions 220 and 225 always
            // receive zero.
            int sum = 0;
            for (int i = 1; i <= 200; i++)
            {
                sum += data[i];
            }


            byte[] sumData = System.BitConverter.GetBytes(sum);




            data[210] = sumData[0];
            data[215] = sumData[1];
            data[220] = sumData[2];
            data[225] = sumData[3];

            using (System.IO.FileStream sw = System.IO.File.Create(filename))
            {
                sw.Write(data, 0, data.GetUpperBound(0) + 1);
            }


        }

        /// <summary>
        /// Loops because FileStream.Read may return fewer bytes than asked for; FileShare.Read lets
        /// other readers open the file meanwhile.
        /// </summary>
        public static byte[] ReadAllBytes(string path)
        {

            byte[] returnobj = null;

            using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {


                int pos = 0;
                int length = Convert.ToInt32(fs.Length);
                returnobj = new byte[length];


                while (length > 0)
                {
                    int read = fs.Read(returnobj, pos, length);
                    pos += read;
                    length -= read;
                };


            }


            return returnobj;
        }

        /// <summary>
        /// Recomputes the checksum over bytes 1 to 200 the same way CreateLicFile does and decodes
        /// the four serial bytes only when all four checksum positions match. A file of 220 bytes
        /// or fewer, or a mismatch, gives an empty string.
        /// </summary>
        private static string ReadSdFile(string filename)
        {
            //Read the file...
            byte[] data = ReadAllBytes(filename);

            if (data.GetUpperBound(0) >= (220))
            {
                int sum = 0;
                for (int i = 1; i <= 200; i++)
                {
                    sum += data[i];
                }


                byte[] sumData = System.BitConverter.GetBytes(sum);

                if (data[210] == sumData[0] && data[215] == sumData[1] && data[220] == sumData[2] && data[225] == sumData[3])
                {

                    string returnobj = "";
                    byte[] serialData = new byte[4 + 1];

                    serialData[0] = data[42];
                    serialData[1] = data[23];
                    serialData[2] = data[122];
                    serialData[3] = data[144];
                    returnobj += System.Text.ASCIIEncoding.ASCII.GetString(serialData, 0, 4);

                    return returnobj;
                }
            }

            return "";
        }
    }
}
