using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace lorriRo.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("lorriRo.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
    }
}

namespace lorriRo.DialogForms
{
    public static class MyColors
    {
        public static Color FormBackground = SystemColors.Control;
        public static Color Button = SystemColors.Control;
        public static Color LabelBackground = Color.FromArgb(200, 210, 230);
    }
}

[Microsoft.VisualBasic.CompilerServices.DesignerGenerated]
public class Keyboard_Control : UserControl
{

    public delegate void TypedTextChangedEventHandler();

    public event TypedTextChangedEventHandler TypedTextChanged;

    private System.ComponentModel.IContainer components;
    internal System.Windows.Forms.Timer KeypressTimer;

    [System.Diagnostics.DebuggerNonUserCode]
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing && components != null)
                components.Dispose();
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        KeypressTimer = new System.Windows.Forms.Timer();
        SuspendLayout();
        KeypressTimer.Interval = 250;
        AutoScaleMode = AutoScaleMode.None;
        Name = "Keyboard_Control";
        Size = new Size(470, 202);
        ResumeLayout(false);
    }

    public Keyboard_Control()
    {
        _text = "";
        _maxLength = int.MaxValue;
        InitializeComponent();
        AddKeys();
        Resize += Keyboard_Control_Resize;
        KeypressTimer.Tick += KeypressTimer_Tick;
    }

    DateTime _mouseDownTime;
    KeyboardKey _activeButton;

    private string _text;
    public bool AllowDecimal
    {
        get
        {
            return _allowDecimal;
        }
        set
        {
            if (value != _allowDecimal)
            {
                _allowDecimal = value;
                AddKeys();
            }
        }
    }

    private bool _allowDecimal;
    public bool AllowNegative
    {
        get
        {
            return _allowPosNeg;
        }
        set
        {
            if (value != _allowPosNeg)
            {
                _allowPosNeg = value;
                AddKeys();
            }
        }
    }

    private bool _allowPosNeg;
    public int MaxLength
    {
        get
        {
            return _maxLength;
        }
        set
        {
            _maxLength = value;
        }
    }

    private int _maxLength;
    public string TypedText
    {
        get
        {
            return _text;
        }
        set
        {
            if (value != _text)
            {
                _text = value;
                if (TypedTextChanged != null)
                    TypedTextChanged();
            }
        }
    }

    private bool _numbersOnly;
    public bool NumbersOnly
    {
        get
        {
            return _numbersOnly;
        }
        set
        {
            _numbersOnly = value;
        }
    }

    private void AddKeys()
    {
        if (_numbersOnly)
            AddNumberKeys();
        else
            AddFullKeys();
    }

    private void AddNumberKeys()
    {
        // get rid of all old buttons
        for (int i = Controls.Count - 1; i >= 0; i--)
            Controls[i].Dispose();
        Controls.Clear();

        int xPos = 0;
        int yPos = 0;
        string letters = null;
        double totalWide = 3;
        double totalTall = 5;
        int keySize = Convert.ToInt32(Math.Floor((double)Math.Min((this.Width - 10) / totalWide, (this.Height - 10) / totalTall)));

        xPos = 5 + keySize;
        yPos = 5;
        letters = "b";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5;
        yPos += keySize;
        letters = "789";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5;
        yPos += keySize;
        letters = "456";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5;
        yPos += keySize;
        letters = "123";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5;
        yPos += keySize;
        letters = "0.+";

        CreateKeys(xPos, yPos, letters, keySize);

    }


    private void AddFullKeys()
    {
        // get rid of all old buttons
        for (int i = Controls.Count - 1; i >= 0; i--)
            Controls[i].Dispose();
        Controls.Clear();

        //    1234567890B
        //    QWERTYUIOP
        //    ASDFGHJKL
        //    ZXCVBNM
        //    SPC

        int xPos = 0;
        int yPos = 0;
        string letters = null;
        double totalWide = 12;
        double totalTall = 4.9d;
        int keySize = Convert.ToInt32(Math.Floor((double)Math.Min((this.Width - 10) / totalWide, (this.Height - 10) / totalTall)));

        xPos = 5;
        yPos = 5;
        letters = "1234567890b";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5 + Convert.ToInt32(0.47d * keySize);
        yPos += keySize;
        letters = "QWERTYUIOP";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5 + Convert.ToInt32(0.79d * keySize);
        yPos += keySize;
        letters = "ASDFGHJKL";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5 + Convert.ToInt32(1.42d * keySize);
        yPos += keySize;
        letters = "ZXCVBNM";

        CreateKeys(xPos, yPos, letters, keySize);


        xPos = 5 + Convert.ToInt32(1.96d * keySize);
        yPos += keySize;
        letters = " ";

        CreateKeys(xPos, yPos, letters, keySize);

    }

    public void CreateKeys(int x, int y, string chars, int keySize)
    {
        KeyboardKey previousKey = null;
        foreach (char letter in chars)
        {
            bool skipIt = false;
            if (letter == '+' && !_allowPosNeg)
                skipIt = true;

            if (letter == '.' && !_allowDecimal)
                skipIt = true;

            if (!skipIt)
            {
                KeyboardKey newKey = new KeyboardKey();

                Rectangle tempRect = default(Rectangle);
                if (previousKey != null)
                {
                    tempRect.X = previousKey.Right;
                }
                else
                {
                    tempRect.X = x;
                }

                tempRect.Y = y;
                if (letter == ' ')
                {
                    tempRect.Width = Convert.ToInt32(keySize * 5.12d);
                    tempRect.Height = Convert.ToInt32(keySize * 0.9d);
                    newKey.Text = "Space";
                    newKey.Value = " ";
                }
                else if (letter == 'b')
                {
                    tempRect.Width = Convert.ToInt32(keySize * 2d);
                    tempRect.Height = keySize;
                    newKey.Text = "Back";
                    newKey.Value = "back";
                }
                else if (letter == '+')
                {
                    tempRect.Width = keySize;
                    tempRect.Height = keySize;
                    newKey.Text = "+/-";
                    newKey.Value = "+";
                }
                else
                {
                    tempRect.Width = keySize;
                    tempRect.Height = keySize;
                    newKey.Text = letter.ToString();
                    newKey.Value = letter.ToString();
                }


                newKey.Bounds = tempRect;
                newKey.MouseDown += Button_MouseDown;
                newKey.MouseUp += Button_MouseUp;
                newKey.Parent = this;
                previousKey = newKey;
            }
        }
    }

    private void Button_MouseDown(object sender, EventArgs e)
    {
        if(sender is PictureBox)
        {
            PictureBox pb = (PictureBox)sender;
            Graphics graph = pb.CreateGraphics();
            graph.DrawRectangle(Keyboard.Black_Width2, 1, 1, pb.Width - 3, pb.Height - 3);
        }

        _activeButton = (KeyboardKey)sender;
        _mouseDownTime = lorriRo.Time.Now;
        ProcessButton();
        KeypressTimer.Enabled = true;
    }

    private void Button_MouseUp(object sender, EventArgs e)
    {
        if (sender is PictureBox)
        {
            PictureBox pb = (PictureBox)sender;
            pb.Invalidate();
        }

        _activeButton = null;
        KeypressTimer.Enabled = false;
    }

    private void ProcessButton()
    {
        string buttonValue = _activeButton.Value;
        if (buttonValue == "back")
        {
            if (TypedText.Length > 0)
                TypedText = TypedText.Substring(0, TypedText.Length - 1);
        }
        else if (buttonValue == "+")
        {
            if (TypedText.StartsWith("-"))
                TypedText = TypedText.Substring(1);
            else if (TypedText.Length < MaxLength)
                TypedText = "-" + TypedText;
            else
                Interaction.Beep();
        }
        else if (TypedText.Length < MaxLength)
        {
            TypedText = TypedText + buttonValue;
        }
        else
        {
            Interaction.Beep();
        }

    }

    private void KeypressTimer_Tick(object sender, EventArgs e)
    {
        try
        {
            if (lorriRo.Time.Now.AddMilliseconds(-500d) > _mouseDownTime)
            {
                if (lorriRo.Time.Now.AddMilliseconds(-1500d) > _mouseDownTime)
                    KeypressTimer.Interval = 100;
                else
                    KeypressTimer.Interval = 250;
                ProcessButton();
            }
        }
        catch (Exception ex)
        {
            lorriRo.Log.ErrorLimited("Keyboard_Control.KeypressTimer_Tick() - exception: {0}", ex);
        }
    }

    private void Keyboard_Control_Resize(object sender, EventArgs e)
    {
        try
        {
            AddKeys();
        }
        catch (Exception ex)
        {
            lorriRo.Log.ErrorLimited("Keyboard_Control.Keyboard_Control_Resize() - exception: {0}", ex);
        }
    }
}
