using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace lorriRo.DialogForms
{
    /// <summary>
    /// Free space on the SD card, and the dialog shown when it runs short during an update: the user may
    /// delete chart files to make room (their names are kept in FilesDeletedCauseShortOnSpace so the
    /// download skips them), go on, or stop the update.
    /// </summary>
    public class FreeSpace : Form
    {
        private static FreeSpace _instance;
        private static readonly List<string> _filesDeleted = new List<string>();

        public static FreeSpace Instance
        {
            get
            {
                if (_instance == null || _instance.IsDisposed)
                    _instance = new FreeSpace();
                return _instance;
            }
        }

        /// <summary>
        /// Lower-case names of the files the user deleted from this dialog.
        /// </summary>
        public static ICollection<string> FilesDeletedCauseShortOnSpace
        {
            get { return _filesDeleted; }
        }

        public long SpaceAvailable { get; private set; }
        public long DriveSize { get; private set; }

        private string _drivePath;
        private Label lblSpace;
        private CheckedListBox lstFiles;
        private Button butDelete;
        private Button butContinue;
        private Button butCancel;

        private FreeSpace()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the free and total bytes of the drive that holds path.
        /// </summary>
        public void UpdateDiskFreeSpace(string path)
        {
            _drivePath = path;
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            SpaceAvailable = drive.AvailableFreeSpace;
            DriveSize = drive.TotalSize;
        }

        /// <summary>
        /// Shows the dialog; true to go on with the update, false to stop it.
        /// </summary>
        public static bool ShowForm()
        {
            FreeSpace form = Instance;
            form.FillFileList();
            return form.ShowDialog() == DialogResult.OK;
        }

        private void FillFileList()
        {
            lblSpace.Text = string.Format("The SD card is nearly full: {0:#0.0} MB free of {1:#0.0} MB. Delete chart files to make room, or stop the update.",
                SpaceAvailable / 1048576.0, DriveSize / 1048576.0);
            lstFiles.Items.Clear();
            var files = new List<FileInfo>();
            foreach (string group in UpdaterConstants.FilenameBasedGroups)
            {
                string dir = Path.Combine(global::Constants.SDCard, group);
                if (Directory.Exists(dir))
                    files.AddRange(new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories));
            }
            foreach (FileInfo fi in files.OrderByDescending(f => f.Length))
                lstFiles.Items.Add(new FileItem(fi));
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            foreach (FileItem item in lstFiles.CheckedItems.Cast<FileItem>().ToList())
            {
                try
                {
                    item.File.Delete();
                    _filesDeleted.Add(item.File.Name.ToLower());
                    lstFiles.Items.Remove(item);
                }
                catch (Exception ex)
                {
                    Log.Warn("Unable to delete {0}: {1}", item.File.FullName, ex.Message);
                }
            }
            UpdateDiskFreeSpace(_drivePath);
            lblSpace.Text = string.Format("{0:#0.0} MB free of {1:#0.0} MB.", SpaceAvailable / 1048576.0, DriveSize / 1048576.0);
        }

        private class FileItem
        {
            public readonly FileInfo File;
            public FileItem(FileInfo file) { File = file; }
            public override string ToString()
            {
                return File.Directory.Name + "\\" + File.Name + "  (" + (File.Length / 1048576.0).ToString("#0.0") + " MB)";
            }
        }

        private void InitializeComponent()
        {
            lblSpace = new Label();
            lstFiles = new CheckedListBox();
            butDelete = new Button();
            butContinue = new Button();
            butCancel = new Button();
            SuspendLayout();

            lblSpace.Location = new Point(10, 10);
            lblSpace.Size = new Size(460, 40);
            lstFiles.Location = new Point(10, 55);
            lstFiles.Size = new Size(460, 200);
            lstFiles.CheckOnClick = true;
            butDelete.Location = new Point(10, 265);
            butDelete.Size = new Size(140, 28);
            butDelete.Text = "Delete selected";
            butDelete.Click += butDelete_Click;
            butContinue.Location = new Point(170, 265);
            butContinue.Size = new Size(140, 28);
            butContinue.Text = "Continue";
            butContinue.DialogResult = DialogResult.OK;
            butCancel.Location = new Point(330, 265);
            butCancel.Size = new Size(140, 28);
            butCancel.Text = "Stop update";
            butCancel.DialogResult = DialogResult.Cancel;

            ClientSize = new Size(480, 305);
            Controls.Add(lblSpace);
            Controls.Add(lstFiles);
            Controls.Add(butDelete);
            Controls.Add(butContinue);
            Controls.Add(butCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Name = "FreeSpace";
            Text = "Low free space";
            ResumeLayout(false);
        }
    }
}
