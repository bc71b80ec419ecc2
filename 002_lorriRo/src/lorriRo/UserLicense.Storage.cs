using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace lorriRo
{
    /// <summary>
    /// Reading and writing a licence file, in the updater's format (UserLicense of 006): the
    /// licence as XML, encrypted with CryptoHelper's key. Load gives null when the file is
    /// missing or cannot be read.
    /// </summary>
    public partial class UserLicense
    {
        public static UserLicense Load(string filePath)
        {
            if (!File.Exists(filePath))
                return null;
            try
            {
                using (FileStream input = File.OpenRead(filePath))
                using (var decrypt = CryptoHelper.CreateDecryptStream(null, input))
                using (var reader = new StreamReader(decrypt))
                {
                    string xml = reader.ReadToEnd();
                    return (UserLicense)new XmlSerializer(typeof(UserLicense)).Deserialize(new StringReader(xml));
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to read licence file '{0}': {1}", filePath, ex.Message);
                return null;
            }
        }

        public bool Save(string filePath)
        {
            try
            {
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                using (FileStream output = File.Create(filePath))
                using (var encrypt = CryptoHelper.CreateEncryptStream(null, output))
                using (var writer = new XmlTextWriter(encrypt, System.Text.Encoding.UTF8))
                {
                    new XmlSerializer(typeof(UserLicense)).Serialize(writer, this);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to save licence file '{0}': {1}", filePath, ex.Message);
                return false;
            }
        }
    }
}
