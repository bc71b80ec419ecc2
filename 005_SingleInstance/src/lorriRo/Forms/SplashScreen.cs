/*
 * A fixed-size splash form that shows a single 260 by 260 image and places itself at the center of
 * the area given by Constants.Width and Constants.Height.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace lorriRo.Forms
{
	public class SplashScreen : Form
	{
		private IContainer components;
		internal PictureBox PictureBox1;

		public SplashScreen()
		{
			InitializeComponent();

			//  Subtract the title bar height
			Height -= 23;
			// Centering uses the reduced Height, so the title-bar adjustment has to come first.
			Left = Constants.Width / 2 - Width / 2;
			Top = Constants.Height / 2 - Height / 2;
		}

		private void PictureBox1_Click(object sender, EventArgs e)
		{

		}

		[System.Diagnostics.DebuggerNonUserCode]
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(SplashScreen));
			PictureBox1 = new PictureBox();
			SuspendLayout();
			//
			// PictureBox1
			//
			PictureBox1.Image = (Image)resources.GetObject("PictureBox1.Image");
			PictureBox1.Location = new Point(0, 0);
			PictureBox1.Name = "PictureBox1";
			PictureBox1.Size = new Size(260, 260);
			PictureBox1.Click += new EventHandler(PictureBox1_Click);
			//
			// SplashScreen
			//
			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			ClientSize = new Size(260, 260);
			ControlBox = false;
			Controls.Add(PictureBox1);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SplashScreen";
			Text = "Splash";
			ResumeLayout(false);
		}
	}
}
