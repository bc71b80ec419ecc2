using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;

[Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
public class MyMessageBox : System.Windows.Forms.Form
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
    internal System.Windows.Forms.Label Label1;
    internal System.Windows.Forms.Button2 Button2;
    internal System.Windows.Forms.Button2 Button1;
    internal System.Windows.Forms.Panel Panel1;

    public PopupLocation PreferredLocation;

    //NOTE: The following procedure is required by the Windows Form Designer
    //It can be modified using the Windows Form Designer.  
    //Do not modify it using the code editor.
    [System.Diagnostics.DebuggerStepThrough()]
    private void InitializeComponent()
    {
        this.Label1 = new System.Windows.Forms.Label();
        this.Button2 = new Button2();
        this.Button1 = new Button2();
        this.Panel1 = new System.Windows.Forms.Panel();
        this.Panel1.SuspendLayout();
        this.SuspendLayout();
        // 
        // Label1
        // 
        this.Label1.BackColor = System.Drawing.SystemColors.Control;
        this.Label1.Font = new System.Drawing.Font("Tahoma", 12f, System.Drawing.FontStyle.Bold);
        this.Label1.Location = new System.Drawing.Point(1, 1);
        this.Label1.Name = "Label1";
        this.Label1.Size = new System.Drawing.Size(732, 362);
        this.Label1.TabIndex = 0;
        this.Label1.Text = "Label1";
        // 
        // Button2
        // 
        this.Button2.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
        this.Button2.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.Button2.Font = new System.Drawing.Font("Tahoma", 12f, System.Drawing.FontStyle.Bold);
        this.Button2.Location = new System.Drawing.Point(381, 382);
        this.Button2.Name = "Button2";
        this.Button2.Size = new System.Drawing.Size(112, 38);
        this.Button2.TabIndex = 5;
        this.Button2.Text = "Ok";
        this.Button2.UseVisualStyleBackColor = true;
        // 
        // Button1
        // 
        this.Button1.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
        this.Button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.Button1.Font = new System.Drawing.Font("Tahoma", 12f, System.Drawing.FontStyle.Bold);
        this.Button1.Location = new System.Drawing.Point(263, 382);
        this.Button1.Name = "Button1";
        this.Button1.Size = new System.Drawing.Size(112, 38);
        this.Button1.TabIndex = 4;
        this.Button1.Text = "Cancel";
        this.Button1.UseVisualStyleBackColor = true;
        // 
        // Panel1
        // 
        this.Panel1.AutoScroll = true;
        this.Panel1.BackColor = System.Drawing.Color.Black;
        this.Panel1.Controls.Add(this.Label1);
        this.Panel1.Location = new System.Drawing.Point(12, 12);
        this.Panel1.Name = "Panel1";
        this.Panel1.Size = new System.Drawing.Size(734, 364);
        this.Panel1.TabIndex = 0;
        // 
        // MyMessageBox
        // 
        this.AutoScaleMode = AutoScaleMode.Inherit;
        this.ClientSize = new System.Drawing.Size(754, 428);
        this.ControlBox = false;
        this.Controls.Add(this.Panel1);
        this.Controls.Add(this.Button2);
        this.Controls.Add(this.Button1);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.Name = "MyMessageBox";
        this.Text = "MyMessageBox";
        this.Panel1.ResumeLayout(false);
        this.ResumeLayout(false);

    }

    public static DialogResult ShowDialog(Form parentForm, string text, string caption, MyMessageBoxButtons buttons)
    {

        return ShowDialog(parentForm, text, caption, buttons, PopupLocation.Center);
    }

    public static DialogResult ShowDialog(Form owner, string text, string caption, MyMessageBoxButtons buttons, PopupLocation preferredLocation)
    {
        return ShowDialog(owner, text, caption, buttons, preferredLocation, "", "");


    }

    public static DialogResult ShowDialog(Form owner, string text, string caption, MyMessageBoxButtons buttons, PopupLocation preferredLocation, string button1Text, string button2Text)
    {

        MyMessageBox msgBox = CreateForm(owner, text, caption, buttons, preferredLocation);

        if (!string.IsNullOrEmpty(button1Text))
        {
            msgBox.Button1.Text = button1Text;
        }

        if (!string.IsNullOrEmpty(button2Text))
        {
            msgBox.Button2.Text = button2Text;
        }

        return msgBox.ShowDialog();

    }
    public MyMessageBox()
    {

        this.InitializeComponent();
        this.Button2.Click += new EventHandler(Button2_Click);
        this.Button1.Click += new EventHandler(Button1_Click);
    }
    private static MyMessageBox CreateForm(Form owner, string text, string caption, MyMessageBoxButtons buttons, PopupLocation preferredLocation)
    {


        MyMessageBox newform = new MyMessageBox();

        if (owner != null)
        {
            newform.Owner = owner;
        }

        newform.TopMost = true;
        newform.PreferredLocation = preferredLocation;
        newform.Text = caption;
        newform.SetText(text);


        if (buttons == MyMessageBoxButtons.OK)
        {
            newform.Button1.Text = "OK";
            newform.Button1.Left = Convert.ToInt32((newform.Width / 2) - (newform.Button1.Width / 2));
            newform.Button1.DialogResult = DialogResult.OK;
            newform.Button2.Visible = false;
        }
        else if (buttons == MyMessageBoxButtons.YesNo)
        {
            newform.Button1.Text = "Yes";
            newform.Button2.Text = "No";
            newform.Button1.DialogResult = DialogResult.Yes;
            newform.Button2.DialogResult = DialogResult.No;
        }
        else if (buttons == MyMessageBoxButtons.OKCancel)
        {
            newform.Button1.Text = "OK";
            newform.Button2.Text = "Cancel";
            newform.Button1.DialogResult = DialogResult.OK;
            newform.Button2.DialogResult = DialogResult.Cancel;
        }



        return newform;
    }
    public static Size MeasureString(int width, Font font, Graphics g, string text)
    {

        Rectangle rect = new Rectangle(0, 0, width, 999999);

        return MeasureString(rect, font, g, text);


    }
    public static Size MeasureString(Rectangle clientRectangle, Font font, Graphics g, string text)
    {

        SizeF sizef = g.MeasureString(text, font, clientRectangle.Width);
        return sizef.ToSize();


    }
    private void SetText(string text)
    {

        this.Font = Label1.Font;
        Graphics g = CreateGraphics();

        //Get the current size
        Size lSize = Label1.Size;
        Size PanelSize = Panel1.Size;
        Size size = this.Size;


        Size newsize = MeasureString(Label1.ClientRectangle, Label1.Font, g, text);

        //pad the size
        newsize.Width += 10;
        newsize.Height += 10;

        bool scroll = newsize.Height > lSize.Height;

        //Resize the box if needed
        Label1.Width = Math.Min(lSize.Width, newsize.Width);


        Label1.Height = newsize.Height;
        Panel1.Height = Math.Min(Panel1.Height, Label1.Height + 2);

        if (scroll)
        {
            Panel1.Width = Label1.Width + 21;
        }
        else
        {
            Panel1.Width = Label1.Width + 2;
        }

        //Resize the form
        this.Height += Panel1.Height - PanelSize.Height;
        this.Width += Panel1.Width - PanelSize.Width;

        

        this.Left = Screen.PrimaryScreen.Bounds.Width / 2 - this.Width / 2;

        if (PreferredLocation == PopupLocation.Center)
        {
            this.Top = Screen.PrimaryScreen.Bounds.Height / 2 - this.Height / 2;
        }
        else if (PreferredLocation == PopupLocation.Bottom)
        {
            this.Top = 480 - this.Height - 10;
        }

       


        Label1.Text = text;


    }


    private void Button2_Click(object sender, System.EventArgs e)
    {
        this.Close();
    }

    private void Button1_Click(object sender, System.EventArgs e)
    {
        this.Close();
    }
}
