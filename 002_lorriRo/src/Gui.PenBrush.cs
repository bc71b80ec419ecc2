/*
 * Holds a day pen and a night pen made from one lorriRo.iColor, and returns whichever matches
 * AppState.IsNightMode when asked, through CurrentPen, CurrentColor or implicit conversion to Pen.
 * Width is kept the same on both pens.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;


internal class ThemedPen
{
    public float Width
    {
        get { return penWidth; }
        // With a single-shade color both fields hold one Pen, so the width is simply set twice.
        set
        {
            this.penWidth = value;
            this.DayPen.Width = value;
            this.NightPen.Width = value; 
        }
    }

    private float penWidth;

    public readonly Pen DayPen;
    /// <summary>
    /// Night pen. Same instance as <see cref="DayPen"/> when the color has only one shade.
    /// </summary>
    public readonly Pen NightPen;

    public DashStyle DashStyle;

    public Color CurrentColor
    {
        get
        {
            if (!AppState.IsNightMode)
                return DayPen.Color;
            else
                return NightPen.Color;
        }
    }

    /// <summary>
    /// The mode is read on each access, so a Pen kept from here won't follow a later mode switch.
    /// </summary>
    public Pen CurrentPen
    {
        get
        {
            if (!AppState.IsNightMode)
                return this.DayPen;
            else
                return this.NightPen;
        }
    }


    public ThemedPen(lorriRo.iColor color) : this(color, 1)
    {
    }

    public ThemedPen(lorriRo.iColor color, float lineWidth)
    {
        this.penWidth = lineWidth;

        this.DayPen = new Pen(color.DayColor, lineWidth);

        if (!color.HasOnlyOneColor)
            this.NightPen = new Pen(color.NightColor, lineWidth);
        else
            this.NightPen = this.DayPen;
    }


    public override string ToString()
    {
        // Shared instances mark a single-shade pen, which prints one color, e.g. {1:Color [Red]}.
        if (object.ReferenceEquals(this.DayPen, this.NightPen))
            return string.Concat(new object[] { "{", this.Width, ":", this.DayPen.Color, "}" });
        else
            return string.Concat(new object[] { "{", this.Width, ":", this.DayPen.Color, "/", this.NightPen.Color, "}" });
    }


    public ThemedPen Clone()
    {
        // New Pen objects are built, so changing the clone's Width leaves this instance's pens
        // untouched.
        return new ThemedPen(new lorriRo.iColor(this.DayPen.Color, this.NightPen.Color), this.Width);
    }


    /// <summary>
    /// Makes the same choice as CurrentPen, so a ThemedPen can be passed straight to Pen
    /// parameters.
    /// </summary>
    public static implicit operator Pen(ThemedPen p)
    {
        if (!AppState.IsNightMode)
            return p.DayPen;
        else
            return p.NightPen;
    }
}
