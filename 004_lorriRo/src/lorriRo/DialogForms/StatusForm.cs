using System;
using System.Drawing;
using System.Windows.Forms;
using lorriRo.Updating;

namespace lorriRo.DialogForms
{
    /// <summary>
    /// The window the updater shows while it works: a status line, a progress bar and Cancel, and, when
    /// asked (GetSelectedMethod), the choice between an Internet update and an update package.
    /// The update runs on the UI thread, so each call here pumps the message queue to repaint and to
    /// take a Cancel click.
    /// </summary>
    public class StatusForm : Form
    {
        private Panel statusPanel;
        private Label lblStatus;
        private ProgressBar progressBar;
        private Button butCancel;
        private Panel methodPanel;
        private Label lblMethod;
        private Button butInternet;
        private Button butZip;

        private bool _cancelRequested;
        private bool _methodChosen;
        private UPDATE_METHOD _selectedMethod = UPDATE_METHOD.None;

        public StatusForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True once the user has pressed Cancel or closed the window.
        /// </summary>
        public bool CancelRequested
        {
            get
            {
                Application.DoEvents();
                return _cancelRequested;
            }
        }

        public void SetStatusText(string text)
        {
            lblStatus.Text = text;
            lblStatus.Refresh();
            Application.DoEvents();
        }

        public void SetPercentDone(int percent)
        {
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, percent));
            Application.DoEvents();
        }

        public void HideStatusPanel()
        {
            statusPanel.Visible = false;
            Application.DoEvents();
        }

        public void ShowStatusPanel()
        {
            statusPanel.Visible = true;
            Application.DoEvents();
        }

        /// <summary>
        /// Offers the update methods that are available (zip: an update package was found; internet: the
        /// device is online) and waits for the user's pick. Returns None when the user cancels.
        /// </summary>
        public UPDATE_METHOD GetSelectedMethod(bool zip, bool internet)
        {
            butZip.Visible = zip;
            butInternet.Visible = internet;
            _methodChosen = false;
            _selectedMethod = UPDATE_METHOD.None;
            methodPanel.Visible = true;
            methodPanel.BringToFront();

            while (!_methodChosen && !_cancelRequested && !IsDisposed)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }

            if (!IsDisposed)
                methodPanel.Visible = false;
            return _cancelRequested ? UPDATE_METHOD.None : _selectedMethod;
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            _cancelRequested = true;
            butCancel.Enabled = false;
            lblStatus.Text = "Cancelling...";
        }

        private void butInternet_Click(object sender, EventArgs e)
        {
            _selectedMethod = UPDATE_METHOD.Internet;
            _methodChosen = true;
        }

        private void butZip_Click(object sender, EventArgs e)
        {
            _selectedMethod = UPDATE_METHOD.Zip;
            _methodChosen = true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
                _cancelRequested = true;
            base.OnFormClosing(e);
        }

        private void InitializeComponent()
        {
            statusPanel = new Panel();
            lblStatus = new Label();
            progressBar = new ProgressBar();
            butCancel = new Button();
            methodPanel = new Panel();
            lblMethod = new Label();
            butInternet = new Button();
            butZip = new Button();
            SuspendLayout();

            lblStatus.Location = new Point(10, 10);
            lblStatus.Size = new Size(380, 40);
            lblStatus.Name = "lblStatus";
            statusPanel.Controls.Add(lblStatus);
            statusPanel.Location = new Point(0, 0);
            statusPanel.Size = new Size(400, 55);
            statusPanel.Name = "statusPanel";

            progressBar.Location = new Point(10, 60);
            progressBar.Size = new Size(380, 20);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Name = "progressBar";

            butCancel.Location = new Point(150, 90);
            butCancel.Size = new Size(100, 28);
            butCancel.Text = "Cancel";
            butCancel.Name = "butCancel";
            butCancel.Click += butCancel_Click;

            lblMethod.Location = new Point(10, 5);
            lblMethod.Size = new Size(380, 20);
            lblMethod.Text = "Select preferred update mode:";
            butInternet.Location = new Point(40, 28);
            butInternet.Size = new Size(150, 28);
            butInternet.Text = "Internet update";
            butInternet.Name = "butInternet";
            butInternet.Click += butInternet_Click;
            butZip.Location = new Point(210, 28);
            butZip.Size = new Size(150, 28);
            butZip.Text = "Update package";
            butZip.Name = "butZip";
            butZip.Click += butZip_Click;
            methodPanel.Controls.Add(lblMethod);
            methodPanel.Controls.Add(butInternet);
            methodPanel.Controls.Add(butZip);
            methodPanel.Location = new Point(0, 125);
            methodPanel.Size = new Size(400, 60);
            methodPanel.Visible = false;
            methodPanel.Name = "methodPanel";

            ClientSize = new Size(400, 190);
            Controls.Add(statusPanel);
            Controls.Add(progressBar);
            Controls.Add(butCancel);
            Controls.Add(methodPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            Name = "StatusForm";
            Text = "Update";
            ResumeLayout(false);
        }
    }
}
