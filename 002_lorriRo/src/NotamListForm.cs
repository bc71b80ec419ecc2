/*
 * Lists the NOTAMs for one airport as stacked, bordered, read-only text labels in a content panel,
 * with a single Close button. The constructor stores the title, NOTAM list and airport, then
 * builds the title and one label per NOTAM through AddNotamLabel, which places each label at a
 * running y offset. ActiveInstance is set in OnOpen and cleared in Dispose only if it still refers
 * to this form, and closing applies the airport display's pending view. The fonts and dark brush
 * are shared statics set once by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal class NotamListForm : FormBase, IDisposable, lorriRo.IForm, lorriRo.Forms.IVerticalProfileView
{
  private List<ControlBase> controls = new List<ControlBase>();
  private int rowHeight;
  public string headerTitle;
  public List<lorriRo.Adsb.NOTAM.REF> notams;
  private static NotamListForm activeInstance;
  private lorriRo.Airport.Header airport;
  public static AlphaBitmap AlphaIconNormal;
  public static AlphaBitmap AlphaIconHighlight;
  private int spacing = 3;
  private static BitmapFont regularFont;
  private static BitmapFont boldFont;
  private static ThemeBrush darkerGrayBrush;

  public static NotamListForm ActiveInstance
  {
    get
    {
      return NotamListForm.activeInstance;
    }
    private set
    {
      NotamListForm.activeInstance = value;
    }
  }

  public NotamListForm(lorriRo.IForm parent, string title, List<lorriRo.Adsb.NOTAM.REF> collection, lorriRo.Airport.Header apt)
    : base(parent, false)
  {
    this.headerTitle = title;
    this.notams = collection;
    this.airport = apt;
    this.BuildControls();
  }

  private void BuildControls()
  {
    this.BeginLayout();
    // Compact portrait layouts leave city and state out of the title; both forms start with the
    // NOTAM count, the header title, the airport code and the airport name.
    if (Constants.IsCompactLayout && Constants.IsPortraitMode)
      this.Title = string.Concat(new object[8]{(object) this.notams.Count, (object) StringTable.Lookup(47022), (object) this.headerTitle, (object) StringTable.Lookup(46917), (object) (string) this.airport.AirportCode, (object) StringTable.Lookup(48355), (object) (string) this.airport.AirportName, (object) StringTable.Lookup(36853)});
    else
      this.Title = string.Concat(new object[12]{(object) this.notams.Count, (object) StringTable.Lookup(47022), (object) this.headerTitle, (object) StringTable.Lookup(46917), (object) (string) this.airport.AirportCode, (object) StringTable.Lookup(48355), (object) (string) this.airport.AirportName, (object) StringTable.Lookup(36245), (object) this.airport.City, (object) StringTable.Lookup(36245), (object) this.airport.State, (object) StringTable.Lookup(36853)});
    // Two increments grow the title bar by 30 pixels in total.
    this.TitleBar.Height += 15;
    this.TitleBar.Height += 15;
    // Base row height of 26 scaled and rounded; a baseScale of 1.5 gives 39.
    this.rowHeight = (int) System.Math.Round((double) (26f * FontScaling.baseScale));
    int panelX = 2;
    int panelY = this.TitleBar.TitleHeight + 2;
    // The panel fills the space between the title bar and the Close button, with 20 pixels left
    // for margins.
    int panelHeight = this.Height - panelY - 20 - PushButton.DefaultSize;
    this.ContentPanel = new ContentPanel2((IForm) this, panelX, panelY, this.Width - 2 * panelX, panelHeight);
    int index = 0;
    int labelY = 0;
    foreach (lorriRo.Adsb.NOTAM.REF @ref in this.notams)
    {
      ++index;
      // Labels are numbered from 1, and each shows its number, the date range, a line break and
      // the NOTAM display text.
      this.AddNotamLabel(StringTable.Lookup(36769) + index + StringTable.Lookup(36771) + @ref.Notam.DateRange(false) + Environment.NewLine + @ref.Notam.Text.GetDisplayText(this.airport, @ref.Notam.IndexOfDateStamp), ref labelY);
    }
    if (AppState.IsNightMode)
      this.ContentPanel.BackgroundColor = (iColor) iColors.Gray_Darker2;
    // The Close button spans the form width minus 10 pixels on each side.
    int buttonWidth = this.Width - 20;
    int buttonY = this.ContentPanel.Bottom + 10;
    int buttonX = 10;
    this.AddButton(StringTable.Lookup(183721), buttonX, buttonY, buttonWidth, new Action<ControlBase, Point>(this.OnCloseClicked)).Highlighted = true;
    this.EndLayout();
  }

  private void OnCloseClicked(ControlBase btn, Point pt)
  {
    this.Close();
  }

  private TextField AddNotamLabel(string text, ref int y)
  {
    int x = 5;
    int labelWidth = this.ContentPanel.Width - 2 * x;
    BitmapFont font = NotamListForm.boldFont;
    // Text is wrapped 10 pixels narrower than the label and 5 pixels are added to its height; a
    // 400-wide panel gives a 390-wide label wrapped at 380, and a measured height of 60 gives a
    // 65-high label and moves y down by 68.
    Size size = font.MeasureWrapped(text, labelWidth - 10);
    int height = size.Height + 5;
    // Labels are stacked from top to bottom; y is the running y position, advanced by each
    // label's height plus spacing.
    TextField label = this.ContentPanel.AddControl<TextField>(new TextField(text, new Rectangle(x, y, labelWidth, height), 3, font));
    label.BackgroundBrush = ColorPalette.White;
    label.FillBrush = ColorPalette.White;
    // Labels are disabled so they only display text and do not respond to input.
    label.Enabled = false;
    label.RequiresRedraw = false;
    // Night mode replaces the white fill and the default text color with gray.
    if (AppState.IsNightMode)
    {
      label.ForeColor = (iColor) iColors.Gray_Light;
      label.FillBrush = NotamListForm.darkerGrayBrush;
    }
    label.NormalPen = !AppState.IsNightMode ? MapStyleCatalog.BlackPen1 : MapStyleCatalog.LighterGrayPen;
    label.ShowBorder = true;
    y += height + this.spacing;
    return label;
  }

  protected override bool OnOpen()
  {
    NotamListForm.ActiveInstance = this;
    return base.OnOpen();
  }

  protected override void OnClosed()
  {
    base.OnClosed();
    // Base closing runs first, then any view that AirportDisplay held back is applied.
    AirportDisplay.ApplyPendingView();
  }

  protected override void Dispose(bool disposing)
  {
    // The shared reference is cleared only if it still points at this form, so a newer instance
    // keeps its reference.
    if (NotamListForm.ActiveInstance == this)
      NotamListForm.ActiveInstance = null;
    base.Dispose(disposing);
  }

  static NotamListForm()
  {
    // The fonts and brush are read once, when the class is first used, and shared by every
    // instance.
    NotamListForm.regularFont = FontScaling.Font14Regular;
    NotamListForm.boldFont = FontScaling.Font14Bold;
    NotamListForm.darkerGrayBrush = ThemeBrush.GetOrCreateFromColor(iColors.Gray_Darker2);
  }
}
