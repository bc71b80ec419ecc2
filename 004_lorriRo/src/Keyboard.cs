/*
 * Modal on-screen text-entry dialog. GetInput builds the form with the owner constructor, which is
 * the one that attaches the event handlers, seeds the keyboard control's text and shows the form
 * modally. The keyboard control holds the text; every change to it invalidates pnlText, whose
 * Paint handler redraws that text. A single Graphics object for pnlText is created on the first
 * paint, reused afterwards and disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public partial class Keyboard : System.Windows.Forms.Form
{

    // Global variables:
    public static Font Tahoma16Bold = new Font("Tahoma", 16, FontStyle.Bold);
    public static SolidBrush BlackBrush = new SolidBrush(Color.Black);
    public static Pen Black_Width2 = new Pen(Color.Black, 2.0f);
    public static Font Tahoma14 = new Font("Tahoma", 14, FontStyle.Regular);
    public static System.Drawing.SolidBrush Highlight = new System.Drawing.SolidBrush(Color.FromArgb((int)Math.Round(Microsoft.VisualBasic.Conversion.Val("&hffDBDEE1"))));
    public static System.Drawing.SolidBrush PanelBackground = new System.Drawing.SolidBrush(Color.FromArgb((int)Math.Round(Microsoft.VisualBasic.Conversion.Val("&hffe3cea5"))));

    // Local variables:
    private Graphics _graphics;
    private SizeF charSize;

    public Keyboard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets the owner form and wires up the event handlers.
    /// </summary>
    /// <param name="owner"></param>
    public Keyboard(Form owner)
    {
        Closed += Keyboard_Closed;
        InitializeComponent();
        base.Owner = owner;
        pnlText.Paint += pnlText_Paint;
        Keyboard_Control1.TypedTextChanged += Keyboard_Control1_TypedTextChanged;
        butClose.Click += butClose_Click;
        Load += Keyboard_Load;
        butClear.Click += butClear_Click;
    }

    public static string GetInput(string promptText)
    {
        return GetInput(promptText, "");
    }

    public static string GetInput(string promptText, string defaultValue)
    {
        Keyboard dialog = new Keyboard(null);
        dialog.TypedText = defaultValue;
        dialog.lblPrompt.Text = promptText;
        // The Enter button carries DialogResult.OK, so only that button returns the typed text.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            return dialog.TypedText;
        }
        else
        {
            // Cancel returns an empty string, the same value as confirming an empty entry.
            return "";
        }
    }

    /// <summary>
    /// The form keeps no text of its own; reads and writes go straight to the keyboard control.
    /// </summary>
    public string TypedText
    {
        get { return Keyboard_Control1.TypedText; }
        set { Keyboard_Control1.TypedText = value; }
    }

    /// <summary>
    /// Paint event for the text panel, which displays the current text being entered.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void pnlText_Paint(object sender, PaintEventArgs e)
    {
        try
        {
            if (_graphics == null)
            {
                _graphics = pnlText.CreateGraphics();
                // Measures 50 characters at once and divides by 50 to get an average character
                // width; the height is used below to centre the text vertically.
                charSize = _graphics.MeasureString("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX", Tahoma14);
                charSize.Width = charSize.Width / 50.0f;
            }

            // Draw text box:
            int y = System.Convert.ToInt32((pnlText.Height - charSize.Height) / 2.0f);
            _graphics.Clear(pnlText.BackColor);
            // The trailing underscore acts as the cursor after the typed text.
            _graphics.DrawString(Keyboard_Control1.TypedText + "_", Tahoma14, BlackBrush, 3, y);
        }
        catch (Exception ex)
        {
            // The exception is logged, so a drawing failure does not leave the handler.
            lorriRo.Log.ErrorLimited("Keyboard.EventHandler() - exception: {0}", ex);
        }
    }

    /// <summary>
    /// Called when user has changed text using the keyboard control.  We simply want to
    /// repaint.
    /// </summary>
    private void Keyboard_Control1_TypedTextChanged()
    {
        pnlText.Invalidate();
    }

    private void butClose_Click(object sender, EventArgs e)
    {
        Close();
    }

    private void Keyboard_Closed(object sender, System.EventArgs e)
    {
        if (_graphics != null)
        {
            _graphics.Dispose();
            // Reset to null so a later paint would create a new Graphics rather than use the
            // disposed one.
            _graphics = null;
        }
    }

    private void Keyboard_Load(object sender, System.EventArgs e)
    {
        CenterToScreen();
        Height = 475;
    }

    private void butClear_Click(object sender, System.EventArgs e)
    {
        TypedText = "";
    }
}
