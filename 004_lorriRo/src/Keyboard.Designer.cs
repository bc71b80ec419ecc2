using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.VisualBasic;
using System.Windows.Forms;
[global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
public partial class Keyboard : System.Windows.Forms.Form
{
	//Form overrides dispose to clean up the component list.
	[System.Diagnostics.DebuggerNonUserCode()]
	protected override void Dispose(bool disposing)
	{
		try
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
		}
		finally
		{
			base.Dispose(disposing);
		}
	}

	//Required by the Windows Form Designer
	private System.ComponentModel.IContainer components;

	//NOTE: The following procedure is required by the Windows Form Designer
	//It can be modified using the Windows Form Designer.
	//Do not modify it using the code editor.
	[System.Diagnostics.DebuggerStepThrough()]
	private void InitializeComponent()
	{
		this.pnlText = new System.Windows.Forms.Panel();
		this.Panel1 = new System.Windows.Forms.Panel();
		this.butClear = new System.Windows.Forms.Button();
		this.lblPrompt = new System.Windows.Forms.Label();
		this.Panel2 = new System.Windows.Forms.Panel();
		this.Label2 = new System.Windows.Forms.Label();
		this.butContinue = new System.Windows.Forms.Button();
		this.butClose = new System.Windows.Forms.Button();
		this.Keyboard_Control1 = new Keyboard_Control();
		this.Panel1.SuspendLayout();
		this.Panel2.SuspendLayout();
		this.SuspendLayout();
		//
		//pnlText
		//
		this.pnlText.BackColor = System.Drawing.Color.WhiteSmoke;
		this.pnlText.Location = new System.Drawing.Point(1, 1);
		this.pnlText.Name = "pnlText";
		this.pnlText.Size = new System.Drawing.Size(496, 32);
		this.pnlText.TabIndex = 0;
		//
		//Panel1
		//
		this.Panel1.Controls.Add(this.butClear);
		this.Panel1.Controls.Add(this.lblPrompt);
		this.Panel1.Controls.Add(this.Panel2);
		this.Panel1.Controls.Add(this.Label2);
		this.Panel1.Controls.Add(this.butContinue);
		this.Panel1.Controls.Add(this.butClose);
		this.Panel1.Controls.Add(this.Keyboard_Control1);
		this.Panel1.Location = new System.Drawing.Point(1, 1);
		this.Panel1.Name = "Panel1";
		this.Panel1.Size = new System.Drawing.Size(741, 467);
		this.Panel1.TabIndex = 0;
		//
		//butClear
		//
		this.butClear.Font = new System.Drawing.Font("Tahoma", 12, System.Drawing.FontStyle.Bold);
		this.butClear.Location = new System.Drawing.Point(609, 56);
		this.butClear.Name = "butClear";
		this.butClear.Size = new System.Drawing.Size(122, 33);
		this.butClear.TabIndex = 61;
		this.butClear.Text = "Clear";
		this.butClear.UseVisualStyleBackColor = false;
		//
		//lblPrompt
		//
		this.lblPrompt.Font = new System.Drawing.Font("Tahoma", 12, System.Drawing.FontStyle.Bold);
		this.lblPrompt.Location = new System.Drawing.Point(15, 12);
		this.lblPrompt.Name = "lblPrompt";
		this.lblPrompt.Size = new System.Drawing.Size(715, 41);
		this.lblPrompt.TabIndex = 62;
		this.lblPrompt.Text = "Label1";
		//
		//Panel2
		//
		this.Panel2.BackColor = System.Drawing.Color.Black;
		this.Panel2.Controls.Add(this.pnlText);
		this.Panel2.Location = new System.Drawing.Point(110, 56);
		this.Panel2.Name = "Panel2";
		this.Panel2.Size = new System.Drawing.Size(498, 34);
		this.Panel2.TabIndex = 63;
		//
		//Label2
		//
		this.Label2.Font = new System.Drawing.Font("Tahoma", 12);
		this.Label2.Location = new System.Drawing.Point(12, 66);
		this.Label2.Name = "Label2";
		this.Label2.Size = new System.Drawing.Size(92, 23);
		this.Label2.TabIndex = 64;
		this.Label2.Text = "Text:";
		//
		//butContinue
		//
		this.butContinue.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.butContinue.Font = new System.Drawing.Font("Tahoma", 12, System.Drawing.FontStyle.Bold);
		this.butContinue.Location = new System.Drawing.Point(431, 411);
		this.butContinue.Name = "butContinue";
		this.butContinue.Size = new System.Drawing.Size(147, 48);
		this.butContinue.TabIndex = 57;
		this.butContinue.Text = "Enter";
		this.butContinue.UseVisualStyleBackColor = false;
		//
		//butClose
		//
		this.butClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.butClose.Font = new System.Drawing.Font("Tahoma", 12, System.Drawing.FontStyle.Bold);
		this.butClose.Location = new System.Drawing.Point(584, 411);
		this.butClose.Name = "butClose";
		this.butClose.Size = new System.Drawing.Size(147, 48);
		this.butClose.TabIndex = 56;
		this.butClose.Text = "Cancel";
		this.butClose.UseVisualStyleBackColor = false;
		//
		//Keyboard_Control1
		//
		this.Keyboard_Control1.AllowDecimal = false;
		this.Keyboard_Control1.AllowNegative = false;
		this.Keyboard_Control1.BackColor = System.Drawing.Color.Gray;
		this.Keyboard_Control1.Location = new System.Drawing.Point(6, 96);
		this.Keyboard_Control1.MaxLength = int.MaxValue;
		this.Keyboard_Control1.Name = "Keyboard_Control1";
		this.Keyboard_Control1.NumbersOnly = false;
		this.Keyboard_Control1.Size = new System.Drawing.Size(724, 309);
		this.Keyboard_Control1.TabIndex = 53;
		this.Keyboard_Control1.TypedText = "";
		//
		//Keyboard
		//
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
		this.BackColor = System.Drawing.Color.Black;
		this.ClientSize = new System.Drawing.Size(743, 440);
		this.ControlBox = false;
		this.Controls.Add(this.Panel1);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.Name = "Keyboard";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.Panel1.ResumeLayout(false);
		this.Panel2.ResumeLayout(false);
		this.ResumeLayout(false);

	}

	internal System.Windows.Forms.Panel pnlText;
	internal System.Windows.Forms.Panel Panel1;
	internal Keyboard_Control Keyboard_Control1;
	internal System.Windows.Forms.Button butContinue;
	internal System.Windows.Forms.Button butClose;
	internal System.Windows.Forms.Label Label2;
	internal System.Windows.Forms.Panel Panel2;
	internal System.Windows.Forms.Label lblPrompt;
	internal System.Windows.Forms.Button butClear;
}
