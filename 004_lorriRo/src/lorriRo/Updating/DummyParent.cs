/*
 * Runs a client update inside a small Windows Forms window. When the form loads, its Load handler
 * starts the updater. If the update needs a restart on a PC and the SD card path is on a removable
 * drive, the user is offered an eject of that card. Any exception along that path is logged and
 * shown to the user, and the form then closes itself.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using PathUtility = lorriRo.Utils.PathUtility;
using USBEject = lorriRo.Utils.USBEject;

namespace lorriRo.Updating
{
    public class DummyParent : Form
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            // Nothing in this class assigns components, so this null check is what keeps disposing
            // from throwing.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(73, 17);
            Name = "DummyParent";
            Load += DummyParent_Load;
            ResumeLayout(false);
        }

        public DummyParent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Launch update process for the client
        /// </summary>
        public void LaunchUpdateProcess()
        {
            try
            {
                Updater updater = new Updater();
                bool restartRequired;
                
                // PerformUpdate sets restartRequired, and the eject offer below runs only when it
                // is true.
                updater.PerformUpdate(out restartRequired);

                // All three conditions must hold: running on a PC, a restart required, and the SD
                // card path on a removable drive. Otherwise the method ends without any prompt.
                if (global::Constants.IsPC && restartRequired && PathUtility.IsPathOnRemovableDrive(global::Constants.SDCard))
                {
                    if (MyMessageBox.ShowDialog(null, "Would you like to eject your SD card now?", "Eject?", MyMessageBoxButtons.YesNo) ==
                        DialogResult.Yes)
                    {
                        // The "safely remove" notice below is shown only after this eject call
                        // returns without throwing.
                        USBEject.EjectDriveIfNeeded(global::Constants.SDCard);
                        MyMessageBox.ShowDialog(null, "You may now safely remove your SD card.", "Safely remove hardware",
                                        MyMessageBoxButtons.OK);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception occurred during update: Exception: \n", ex);
                MyMessageBox.ShowDialog(null, "Unable to process update. If the problem continues contact Contoso support." + Environment.NewLine + "Error: " + ex.Message,
                                        "Unable to process update", MyMessageBoxButtons.OK);
            }
        }

        private void DummyParent_Load(object sender, EventArgs e)
        {
            LaunchUpdateProcess();
            // LaunchUpdateProcess catches every exception, so the form always closes from its own
            // Load handler once the update ends or fails.
            // (Posted, so the close comes once Load has returned: Mono disposes a form closed inside
            // Load before Application.Run shows it, which throws.)
            BeginInvoke(new MethodInvoker(Close));
        }
    }
}
