using System;
using System.Drawing;
using System.Windows.Forms;

namespace SingleInstance
{
    /// <summary>
    /// The picker shown when more than one navigation app is installed: one button per app added
    /// with AddOption. SelectedEXE is the path of the picked app, or null when the form is closed
    /// without a choice.
    /// </summary>
    public class SelectApp : Form
    {
        private const int ButtonWidth = 360;
        private const int ButtonHeight = 60;
        private const int Spacing = 12;

        public string SelectedEXE = null;

        public SelectApp()
        {
            Text = "Select Application";
            Font = new Font("Tahoma", 12f, FontStyle.Bold);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ClientSize = new Size(ButtonWidth + 2 * Spacing, Spacing);
        }

        public void AddOption(string exePath, string label)
        {
            Button button = new Button();
            button.Text = label;
            button.Tag = exePath;
            button.Size = new Size(ButtonWidth, ButtonHeight);
            button.Location = new Point(Spacing, ClientSize.Height);
            button.Click += new EventHandler(Option_Click);
            Controls.Add(button);

            // Each option goes below the last; the form grows and stays centred on the screen.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + ButtonHeight + Spacing);
            Left = Constants.Width / 2 - Width / 2;
            Top = Constants.Height / 2 - Height / 2;
        }

        private void Option_Click(object sender, EventArgs e)
        {
            SelectedEXE = (string)((Button)sender).Tag;
            DialogResult = DialogResult.OK;
        }
    }
}
