using System;
using System.Windows.Forms;
using lorriRo.Updating;

namespace lorriRo.Updating
{
    public class DummyParent : Form
    {
        public DummyParent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Run the actual update, and exit the program when done.  The client can be restarted in the foreground
        /// </summary>
        public void LaunchUpdateProcess()
        {
            try
            {
                var updater = new Updater();
                bool uselessVar;
                // The out value is not used.
                updater.PerformUpdate(out uselessVar);
            }
            catch (Exception e)
            {
                Log.Error("Exception occurred during update: Exception: \n",  e);
                MyMessageBox.ShowDialog(null, "Unable to process update. If the problem continues contact Skyline Avionics support." + Environment.NewLine +
                    "Error: " + e.Message, "Unable to process update", MyMessageBoxButtons.OK);
            }
        }

        private void DummyParent_Load(object sender, EventArgs e)
        {
            // The form exists only as something that sits behind the update messages. It closes as
            // soon as the update returns, whether or not it succeeded.
            LaunchUpdateProcess();
            // Only wanted the form to show up behind the Update message - close it now
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        // Required designer variable.
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // DummyParent
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(73, 17);
            this.Name = "DummyParent";
            this.Load += new System.EventHandler(this.DummyParent_Load);
            this.ResumeLayout(false);

        }
        #endregion

        
    }
}
