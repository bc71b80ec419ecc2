/*
 * Reads and writes with XmlSerializer an update manifest that lists each packaged file and its
 * target directory. After Load, FilesIndex offers lookup by file name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using System.IO;

namespace lorriRo.Updating
{
    [XmlRoot("Manifest")]
    public class LegacyManifest
    {

        /// <summary>
        /// Not serialized, and null on any instance not produced by Load.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string,ManifestFile> FilesIndex;


        public static LegacyManifest Load(string filename)
        {


            XmlSerializer xmls = new XmlSerializer(typeof(LegacyManifest));
            FileStream reader = new FileStream(filename, FileMode.Open);

            LegacyManifest mymanifest = (LegacyManifest)xmls.Deserialize(reader);

            reader.Close();

            mymanifest.FilesIndex = new Dictionary<string, ManifestFile>();

            // The first entry wins when a Filename repeats; later duplicates stay in Files but not
            // in the index.
            foreach (ManifestFile file in mymanifest.Files)
            {
                if (!mymanifest.FilesIndex.ContainsKey(file.Filename))
                {
                    mymanifest.FilesIndex.Add(file.Filename, file);
                }
            }



            return mymanifest;
        }

        public void Save(string filename)
        {
            //Write the manifest 
            XmlSerializer xmls = new XmlSerializer(typeof(LegacyManifest)); 
            FileStream writer = new FileStream(filename, FileMode.Create);

            xmls.Serialize(writer, this);
            writer.Close();


        }



        public List<ManifestFile> Files = new List<ManifestFile>();
    }


    public class ManifestFile
    {


        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild entries.
        /// </summary>
        public ManifestFile()
        {

        }
        public ManifestFile(string filename, string targetdir)
        {
            this.Filename = filename;
            this.TargetDir = targetdir;


        }

        public string Filename;
        public string TargetDir;

    }
}
