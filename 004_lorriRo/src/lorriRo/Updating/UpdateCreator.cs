/*
 * Builds an update zip together with its manifest in a fresh temporary folder. The constructor
 * opens the zip for update, AddFile is called for each file, and Complete is called once to write
 * manifest.xml, commit and close. Files are read only when the zip library pulls them through
 * FileDataSource.
 */
using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
namespace lorriRo.Updating
{
    public class UpdateCreator
    {

        public ZipFile ZipFile = null;

        public string TempDir = null;

        public delegate void AddingFileEventHandler(string filename);

        public event AddingFileEventHandler AddingFile = null;



        public string TargetFilename;

        public LegacyManifest Manifest = new LegacyManifest();
        /// <summary>
        /// Deletes rootFolder subfolders last written more than four hours ago, ignoring any that
        /// fail, then works in a new GUID-named subfolder so concurrent builds don't collide.
        /// </summary>
        public UpdateCreator(string rootFolder, string targetFilename)
        {

            this.TargetFilename = targetFilename;

            //Delete old folders
            if (!Directory.Exists(rootFolder))
            {
                Directory.CreateDirectory(rootFolder);
            }


            foreach (string folder in Directory.GetDirectories(rootFolder))
            {

                DirectoryInfo dirinfo = new DirectoryInfo(folder);
                if (DateTime.Now > dirinfo.LastWriteTime.AddHours(4))
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (Exception ex)
                    {
                    }


                }


            }


            this.TempDir = Path.Combine(rootFolder, System.Guid.NewGuid().ToString());

            //Create the temp dir
            Directory.CreateDirectory(this.TempDir);


            //Create the file
            this.ZipFile = ZipFile.Create(Path.Combine(this.TempDir, targetFilename));
            // Entries can only be added between BeginUpdate and the CommitUpdate in Complete.
            this.ZipFile.BeginUpdate();

        }




        /// <summary>
        /// Returns false and records nothing when the source file is missing; a null filename
        /// becomes "" through the concatenation. On success the manifest entry is added before the
        /// zip entry.
        /// </summary>
        public bool AddFile(string sourceDir, string filename, string targetDir)
        {

            //Determine if the file exists
            filename = filename + "";
            if (File.Exists(Path.Combine(sourceDir, filename)))
            {


                //Add the file to the manifest
                this.Manifest.Files.Add(new ManifestFile(filename, targetDir));

                //Compress the file and stick it in


                CompressionMethod compress = CompressionMethod.Deflated;

                // These extensions are stored uncompressed; the match is case-sensitive, so ".JPG"
                // is deflated.
                if (filename.EndsWith(".dat") || filename.EndsWith(".sdf") || filename.EndsWith(".jpg"))
                    compress = CompressionMethod.Stored;


                FileDataSource newSource = new FileDataSource(Path.Combine(sourceDir, filename));
                newSource.FileSourceAccessed += new FileDataSource.FileSourceAccessedEventHandler(FileSourceAccessed);
                this.ZipFile.Add(newSource, filename, compress);

                return true;

            }

            return false;
        }

        /// <summary>
        /// Passes FileDataSource accesses on to AddingFile subscribers, so AddingFile fires when
        /// data is read, not inside AddFile.
        /// </summary>
        private void FileSourceAccessed(string filename)
        {
            if (this.AddingFile != null)
            {
                AddingFile(filename);
            }
        }

        /// <summary>
        /// Counts manifest entries, so the same file added twice counts twice.
        /// </summary>
        public int FileCount
        {
            get
            {
                return Manifest.Files.Count;
            }
        }



        /// <summary>
        /// Returns the full path of the finished zip inside TempDir.
        /// </summary>
        public string Complete()
        {
            Manifest.Save(Path.Combine(TempDir, "manifest.xml"));
            ZipFile.Add(Path.Combine(TempDir, "manifest.xml"), "manifest.xml");
            ZipFile.CommitUpdate();
            ZipFile.Close();

            return Path.Combine(TempDir, TargetFilename);
        }

        public class FileDataSource : IStaticDataSource
        {

            public delegate void FileSourceAccessedEventHandler(string filename);

            public event FileSourceAccessedEventHandler FileSourceAccessed;

            private string _filename = null;

            public FileDataSource(string filename)
            {
                _filename = filename;
            }

            /// <summary>
            /// Retries opening every 500 ms for up to five seconds; a file locked for about 1.2 s
            /// opens on the fourth attempt, around 1.5 s in.
            /// </summary>
            public Stream GetSource()
            {
                if (FileSourceAccessed != null)
                {
                    FileSourceAccessed(_filename);

                }
                Stream returnobj = null; ;

                //Try for up to 5 seconds
                DateTime tryuntil = DateTime.Now.AddSeconds(5);

                do
                {
                    try
                    {
                        returnobj = new FileStream(_filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (Exception ex)
                    {
                        //Just try agian in a 500 ms
                        System.Threading.Thread.Sleep(500);
                        // After the deadline the last open error is rethrown to the zip library.
                        if (DateTime.Now > tryuntil)
                            throw;
                    }

                } while (returnobj == null & !(DateTime.Now > tryuntil));

                return returnobj;
            }


        }


    }
}
