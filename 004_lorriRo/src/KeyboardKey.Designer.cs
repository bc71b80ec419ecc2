using System;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;

[Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
public class KeyboardKey : System.Windows.Forms.Control
{

    //Control overrides dispose to clean up the component list.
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
        this.SuspendLayout();
        // 
        // KeyboardKey
        // 
        this.Name = "KeyboardKey";
        this.Size = new System.Drawing.Size(34, 31);
        this.ResumeLayout(false);

    }

    public KeyboardKey()
    {
        this.MouseUp += new MouseEventHandler(KeyboardKey_MouseUp);
        this.MouseDown += new MouseEventHandler(KeyboardKey_MouseDown);
    }

    private bool _mouseisdown = false;


    public override string Text
    {
        get
        {
            return _text;
        }
        set
        {
            _text = value;
        }


    }
    private string _text = null;

    private string _value = null;

    public string Value
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
        }


    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawRectangle(Pens.Black, new Rectangle(0, 0, Width, Height));
        e.Graphics.DrawString(Text, Keyboard.Tahoma16Bold, Keyboard.BlackBrush, 2, 2);



    }


    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (_mouseisdown) {
            e.Graphics.FillRectangle(Keyboard.Highlight, new Rectangle(0, 0, Width, Height));
        } else {
            e.Graphics.FillRectangle(Keyboard.PanelBackground, new Rectangle(0, 0, Width, Height));

        }

    }


    private void KeyboardKey_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        try
        {
            _mouseisdown = true;
            this.Invalidate();
        }
        catch (Exception ex)
        {
        }
    }

    private void KeyboardKey_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        try
        {
            _mouseisdown = false;
            this.Invalidate();
        }
        catch (Exception ex)
        {
        }
    }
}
