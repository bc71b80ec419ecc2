/*
 * Modal dialog that asks for a serial number and accepts it only when it matches one of three
 * fixed patterns and ends with the serial passed in. GetFullSerialNumber builds the form, shows it
 * and reads back SerialNumber, which butSave_Click sets only after both checks pass.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace lorriRo.DialogForms
{
    public class GetSerialWindows : Form
    {
        /// <summary>
        /// Stays empty unless the OK path succeeds, so after Cancel the static helper returns an
        /// empty string.
        /// </summary>
        public string SerialNumber = "";
        /// <summary>
        /// Suffix that the entered serial must end with; it is set once by the constructor.
        /// </summary>
        private string _originalSerial = "";
        private System.ComponentModel.IContainer components;

        private Button2 butSave;
        private Button2 butCancel;
        private Label label1;
        private Label label2;
        private TextBox textBox1;
        private Label label3;

        /// <summary>
        /// Show the serial number dialog, return user entered serial number
        /// </summary>
        /// <param name="originalSerial"></param>
        /// <returns></returns>
        public static string GetFullSerialNumber(string originalSerial)
        {
            GetSerialWindows gsw = new GetSerialWindows(originalSerial);
            // ShowDialog blocks until the form closes, so SerialNumber is read only after a valid
            // OK or a cancel.
            gsw.ShowDialog();


            return gsw.SerialNumber;
        }

        #region Constructor
        /// <summary>
        /// Ask for the GPS serial number, test for validity
        /// </summary>
        /// <param name="originalSerial">The expected end of the serial number</param>
        public GetSerialWindows(string originalSerial)
        {
            _originalSerial = originalSerial;
            InitializeComponent();
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Test to see if the entry looks like a valid serial number
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public bool TestSerial(string serial)
        {
            // There are three anchored alternatives. The first is MB, a digit, one of 1-9 or A-C,
            // 0, one of 0-6, then two digits (8 characters). The second is FL, two digits, then
            // the same tail (9 characters). The third is the literal FL12020 followed by 0-6 and
            // two digits (10 characters). Only uppercase letters match.
            Regex r = new Regex(@"(^MB\d[1-9A-C]0[0-6]\d\d$)|(^FL\d\d[1-9A-C]0[0-6]\d\d$)|(^FL12020[0-6]\d\d$)");
            if (r.IsMatch(serial))
                 return true;
           

            return false;
        }

        #endregion
        #region Form Events

        private void butSave_Click(object sender, EventArgs e)
        {
            // Uppercasing lets lowercase input pass both the regex and the suffix test.
            string enteredSerial = this.textBox1.Text.ToUpper();
            // Check for valid
            if (!TestSerial(enteredSerial))
            {
                MyMessageBox.ShowDialog(this, "This serial number does not appear to be valid.  It is 8 to 10 digits, and starts with two letters such as 'MB' or 'FL'.  Please try again, or contact Skyline Avionics support for assistance.", "Invalid Serial Number", MyMessageBoxButtons.OK);
                this.textBox1.Focus();
                return;
            }

            // Should end with the digits on the back of their GPS
            if (!enteredSerial.EndsWith(this._originalSerial))
            {
                // This check runs only after the pattern check, so an entry must satisfy both. It
                // compares against the uppercased entry.
                MyMessageBox.ShowDialog(this, "Your serial number should end with \"" + _originalSerial + "\".  Please try again, or contact Skyline Avionics support for assistance", "Invalid Serial Number", MyMessageBoxButtons.OK);
                this.textBox1.Focus();
                return;
            }


            // OK
            this.SerialNumber = enteredSerial;
            // Setting DialogResult on a modal form ends ShowDialog with OK.
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            // The button's DialogResult of Cancel, set in InitializeComponent, closes the modal
            // form; this handler only clears any earlier value.
            this.SerialNumber = "";
        }
        #endregion
        #region Windows Designer generated code
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GetSerialWindows));
            this.butSave = new System.Windows.Forms.Button2();
            this.butCancel = new System.Windows.Forms.Button2();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // butSave
            // 
            this.butSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.butSave.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.butSave.Location = new System.Drawing.Point(162, 106);
            this.butSave.Name = "butSave";
            this.butSave.Size = new System.Drawing.Size(130, 46);
            this.butSave.TabIndex = 1;
            this.butSave.Text = "OK";
            this.butSave.UseVisualStyleBackColor = true;
            this.butSave.Click += new System.EventHandler(this.butSave_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.butCancel.Location = new System.Drawing.Point(298, 106);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(130, 46);
            this.butCancel.TabIndex = 2;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(this.butCancel_Click);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label1.Location = new System.Drawing.Point(11, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(430, 65);
            this.label1.TabIndex = 13;
            this.label1.Text = "Please enter the serial number of the lorriRo GPS you are updating.  This will only " +
                "need to be done once.  ";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.label2.Location = new System.Drawing.Point(11, 185);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(410, 119);
            this.label2.TabIndex = 14;
            this.label2.Text = resources.GetString("label2.Text");
            // 
            // textBox1
            // 
            this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.textBox1.Location = new System.Drawing.Point(152, 63);
            this.textBox1.MaxLength = 11;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(186, 26);
            this.textBox1.TabIndex = 0;
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label3.Location = new System.Drawing.Point(9, 66);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(174, 26);
            this.label3.TabIndex = 16;
            this.label3.Text = "Serial Number:";
            // 
            // GetSerialWindows
            // 
            this.ClientSize = new System.Drawing.Size(436, 304);
            this.ControlBox = false;
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.butSave);
            this.Controls.Add(this.butCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetSerialWindows";
            this.Text = "Serial Number Required";
            this.ResumeLayout(false);

        }
        #endregion


    }
}
