/*
 * Shows a form holding one MyCheckList control, set up in InitializeComponent and anchored on all
 * four sides so it grows with the window.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using lorriRo.Updater.Launcher.DialogForms;

namespace lorriRo.DialogForms
{
	/// <summary>
	/// Summary description for Test.
	/// </summary>
	public class Test : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Releases the designer container only on explicit disposal, since components may be null,
		/// then lets the base form finish.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.myCheckList1 = new lorriRo.Updater.Launcher.DialogForms.MyCheckList();
			this.SuspendLayout();
			// 
			// myCheckList1
			// 
			this.myCheckList1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.myCheckList1.BackColor = System.Drawing.Color.White;
			this.myCheckList1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.myCheckList1.ColPadding = 2;
			this.myCheckList1.DataLabel = "label1";
			this.myCheckList1.EnableClickSound = true;
			this.myCheckList1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
			this.myCheckList1.LabelBackground = System.Drawing.Color.FromArgb(((System.Byte)(227)), ((System.Byte)(198)), ((System.Byte)(142)));
			this.myCheckList1.LabelFont = new System.Drawing.Font("Microsoft Sans Serif", 12F);
			this.myCheckList1.LabelForeground = System.Drawing.Color.FromArgb(((System.Byte)(227)), ((System.Byte)(198)), ((System.Byte)(142)));
			this.myCheckList1.Location = new System.Drawing.Point(4, 4);
			this.myCheckList1.Meta1Label = "label2";
			this.myCheckList1.Meta1Start = 400;
			this.myCheckList1.Meta2Label = "label3";
			this.myCheckList1.Meta2Start = 600;
			this.myCheckList1.MetaFont = new System.Drawing.Font("Microsoft Sans Serif", 12F);
			this.myCheckList1.Name = "myCheckList1";
			this.myCheckList1.RowHeight = 30;
			this.myCheckList1.SelectedColor = System.Drawing.Color.Blue;
			this.myCheckList1.SelectedFontColor = System.Drawing.Color.White;
			this.myCheckList1.SignificantMove = 15;
			this.myCheckList1.Size = new System.Drawing.Size(768, 367);
			this.myCheckList1.TabIndex = 0;
			// 
			// Test
			// 
			this.ClientSize = new System.Drawing.Size(784, 442);
			this.Controls.Add(this.myCheckList1);
			this.Name = "Test";
			this.Text = "Test";
			this.Load += new System.EventHandler(this.Test_Load);
			this.ResumeLayout(false);
		}
		#endregion

		public Test()
		{
			// Creates myCheckList1 and wires Test_Load, so this must run before the form is shown.
			InitializeComponent();
		}

		private lorriRo.Updater.Launcher.DialogForms.MyCheckList myCheckList1;

		private void Test_Load(object sender, System.EventArgs e)
		{
		
		}
	}
}
