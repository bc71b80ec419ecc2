using System;
using System.Windows.Forms;
using lorriRo.Updating;

namespace lorriRo.DialogForms
{
    public class BaseMainForm : Form
    {
        #region Public Properties

        /// <summary>
        /// If true, this form will be resizing and positioning on the PC,
        /// like the other non-dialog forms
        /// </summary>
        public bool AllowResizeAndPositionOnPC { get; set; }        

        #endregion
        #region Constructor

        public BaseMainForm()
        {
            InitializeComponent();
            SuspendLayout();
            
            // Set up the form as a non-dialog form without a title bar - this will be changed onLoad
            // if desired for PC
            ControlBox = false;
            // Replaces the designer's 284x262 client size, because this runs after
            // InitializeComponent; every main form starts at 800x480 with no border or title bar.
            FormBorderStyle = FormBorderStyle.None;
            Size = new System.Drawing.Size(800, 480);
            
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            // Layout is authored at 96 DPI and scaled to the screen's DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new System.Drawing.Font("Tahoma", 12F);

            ResumeLayout(); 
        }

        #endregion
        #region Overridden Events

        /// <summary>
        /// The title bar is added only for top-level forms on a PC. AllowResizeAndPositionOnPC must
        /// be set before the form is shown, because it is only read here.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Allow resizing if desired
            if (AllowResizeAndPositionOnPC && Constants.IsPC && Owner==null)
            {
                // Add a title bar w/ icon to a PC
                MaximizeBox = true;
                // This chained assignment sets both MinimizeBox and ControlBox to true.
                MinimizeBox = ControlBox = true;
                FormBorderStyle = FormBorderStyle.FixedSingle;
            }

            // Border changes are made before base.OnLoad so that Load handlers see the final
            // window style.
            base.OnLoad(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Component Designer generated code

        // Required designer variable.
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BaseMainForm));
            this.SuspendLayout();
            // 
            // BaseMainForm
            //             
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "BaseMainForm";
            this.Text = "BaseMainForm";
            this.ResumeLayout(false);
        }        
        #endregion

    }
}
