/*
 * An owner-drawn, scrollable check list. Each entry in Items is painted as one row holding a
 * checked or unchecked image, its text and two meta columns. panel1_Paint draws the visible rows
 * into an off-screen bitmap and then copies it onto the panel. A mouse down and up with no
 * significant drag toggles the row under the pointer, plays an optional click sound and raises
 * CheckChanged. A vertical drag scrolls instead, by moving vScrollBar1.Value. Drawing needs
 * InitializeProperties to have run while the panel has a non-zero size; AddItem, Paint and Resize
 * all call it.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Core;
using lorriRo.GraphicsUtilities;

#endregion

namespace lorriRo.Updater.Launcher.DialogForms
{
    public class MyCheckList : UserControl
    {
        /// <summary>
        /// Rows are drawn and hit-tested in list order, so row i sits at y = i * RowHeight before
        /// scrolling; only AddItem updates the scroll range.
        /// </summary>
        public List<MyListItem> Items = new List<MyListItem>();
        private IContainer components;
        private MyPanel panel1;
        private PictureBox picUnchecked;
        private PictureBox picChecked;
        public VScrollBar vScrollBar1;

        private Label lblMeta1Name;
        private Label lblName;
        private Label lblMeta2Name;

        public MyCheckList()
        {
            // RowHeight, Meta1Start, Meta2Start and SignificantMove are all pixel values.
            RowHeight = 20;
            ColPadding = 2;
            Meta1Start = 400;
            Meta2Start = 600;
            SignificantMove = 15;
            SelectedColor = Color.Blue;
            SelectedFontColor = Color.White;
            EnableClickSound = true;
            // Takes the control's font as it is at construction; later changes to Font do not
            // reach MetaFont.
            MetaFont = Font;
            LinePen = new Pen(Color.Black);

            // Looks for click.wav beside the running executable; any failure is swallowed and
            // leaves clickSound null, which turns the click sound off.
            try
            {
                var exePathOnly = System.IO.Path.GetDirectoryName(global::Process.GetRunningFilename());
                var clickSoundFile = System.IO.Path.Combine(exePathOnly, "click.wav");
                if (System.IO.File.Exists(clickSoundFile))
                {
                    clickSound = new Sound(clickSoundFile, 100);
                }
            }
            catch
            {
            }
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(MyCheckList));
            vScrollBar1 = new System.Windows.Forms.VScrollBar();
            lblMeta1Name = new System.Windows.Forms.Label();
            lblName = new System.Windows.Forms.Label();
            lblMeta2Name = new System.Windows.Forms.Label();
            panel1 = new MyPanel();
            picUnchecked = new System.Windows.Forms.PictureBox();
            picChecked = new System.Windows.Forms.PictureBox();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // vScrollBar1
            // 
            vScrollBar1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                                                  | AnchorStyles.Right)));
            vScrollBar1.Location = new System.Drawing.Point(666, 23);
            vScrollBar1.Name = "vScrollBar1";
            vScrollBar1.Size = new System.Drawing.Size(31, 372);
            vScrollBar1.TabIndex = 0;
            vScrollBar1.ValueChanged += new System.EventHandler(vScrollBar1_ValueChanged);
            // 
            // lblMeta1Name
            // 
            lblMeta1Name.Location = new System.Drawing.Point(297, -1);
            lblMeta1Name.Name = "lblMeta1Name";
            lblMeta1Name.Size = new System.Drawing.Size(144, 24);
            lblMeta1Name.TabIndex = 3;
            lblMeta1Name.Text = "label2";
            // 
            // lblName
            // 
            lblName.Location = new System.Drawing.Point(17, -1);
            lblName.Name = "lblName";
            lblName.Size = new System.Drawing.Size(283, 24);
            lblName.TabIndex = 2;
            lblName.Text = "label1";
            // 
            // lblMeta2Name
            // 
            lblMeta2Name.Location = new System.Drawing.Point(438, -1);
            lblMeta2Name.Name = "lblMeta2Name";
            lblMeta2Name.Size = new System.Drawing.Size(139, 24);
            lblMeta2Name.TabIndex = 4;
            lblMeta2Name.Text = "label3";
            // 
            // panel1
            // 
            panel1.Anchor = ((AnchorStyles)(((((AnchorStyles.Top | AnchorStyles.Bottom)
                                               | AnchorStyles.Left)
                                              | AnchorStyles.Right))));
            panel1.Controls.Add(picUnchecked);
            panel1.Controls.Add(picChecked);
            panel1.Location = new System.Drawing.Point(0, 23);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(666, 372);
            panel1.TabIndex = 0;
            panel1.Paint += new System.Windows.Forms.PaintEventHandler(panel1_Paint);
            panel1.MouseMove += new MouseEventHandler(Panel1_MouseMove);
            panel1.MouseDown += new MouseEventHandler(Panel1_MouseDown);
            panel1.MouseUp += new MouseEventHandler(Panel1_MouseUp);
            // 
            // picUnchecked
            // 
            picUnchecked.Image = ((System.Drawing.Image)(resources.GetObject("picUnchecked.Image")));
            picUnchecked.Location = new System.Drawing.Point(521, 337);
            picUnchecked.Name = "picUnchecked";
            picUnchecked.Size = new System.Drawing.Size(25, 24);
            picUnchecked.TabIndex = 0;
            picUnchecked.TabStop = false;
            picUnchecked.Visible = false;
            // 
            // picChecked
            // 
            picChecked.Image = ((System.Drawing.Image)(resources.GetObject("picChecked.Image")));
            picChecked.Location = new System.Drawing.Point(521, 307);
            picChecked.Name = "picChecked";
            picChecked.Size = new System.Drawing.Size(25, 24);
            picChecked.TabIndex = 1;
            picChecked.TabStop = false;
            picChecked.Visible = false;
            // 
            // MyCheckList
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            Controls.Add(lblMeta2Name);
            Controls.Add(panel1);
            Controls.Add(lblMeta1Name);
            Controls.Add(vScrollBar1);
            Controls.Add(lblName);
            Name = "MyCheckList";
            Size = new System.Drawing.Size(695, 393);
            Resize += new System.EventHandler(MyCheckList_Resize);
            panel1.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Event to indicate that one item's check value has been changed.
        /// </summary>
        public event EventHandler CheckChanged;

        #region properties

        public int RowHeight { get; set; }

        public int ColPadding { get; set; }

        public int Meta1Start { get; set; }

        public int Meta2Start { get; set; }

        /// <summary>
        /// Number of pixels the pointer must move vertically while pressed before the gesture
        /// counts as a scroll drag rather than a click.
        /// </summary>
        public int SignificantMove { get; set; }

        public Color SelectedColor { get; set; }

        public Color SelectedFontColor { get; set; }

        /// <summary>
        /// Gets or sets a bool value indicating if the click sound should be played when one of the item's checkbox is clicked.
        /// </summary>
        public bool EnableClickSound { get; set; }

        public Font MetaFont { get; set; }

        public Pen LinePen { get; set; }

        public string DataLabel
        {
            get { return lblName.Text; }
            set { lblName.Text = value; }
        }

        public string Meta1Label
        {
            get { return lblMeta1Name.Text; }
            set { lblMeta1Name.Text = value; }
        }

        public string Meta2Label
        {
            get { return lblMeta2Name.Text; }
            set { lblMeta2Name.Text = value; }
        }

        /// <summary>
        /// The label colours and font reach the headers only when InitializeProperties runs, so
        /// later changes show after the next resize.
        /// </summary>
        public Color LabelBackground { get; set; }

        public Color LabelForeground { get; set; }

        public Font LabelFont { get; set; }

        #endregion

        /// <summary>
        /// Add an item to this list. Meta1 and Meta2 can be any String you like.
        /// </summary>
        public void AddItem(string text, string meta1, string meta2, object data, bool value, bool required)
        {
            // Ensures the off-screen buffer and font measurements exist before the first item is
            // shown.
            InitializePropertiesIfNeeded();

            Items.Add(new MyListItem(text, meta1, meta2, data, value, required));
            // For example, 5 items at RowHeight 20 give a list height of 100. With LargeChange set
            // to the panel height, the scrollbar's highest reachable value is Maximum -
            // LargeChange + 1. Every add also scrolls back to the top.
            _listHeight = RowHeight*Items.Count;
            vScrollBar1.Maximum = _listHeight;
            vScrollBar1.Minimum = 0;
            vScrollBar1.LargeChange = panel1.Height;
            vScrollBar1.SmallChange = RowHeight;
            vScrollBar1.Value = 0;
        }

        private void Panel1_MouseDown(object sender, MouseEventArgs e)
        {
            _isMouseDownOverMainPanel = true;
            _mouseMoveLastY = e.Y;
            _mouseDownY = e.Y;
            // Resets the drag state so MouseUp can tell a click from a scroll.
            _moving = false;
        }

        //mouse up on main panel
        private void Panel1_MouseUp(object sender, MouseEventArgs e)
        {
            _isMouseDownOverMainPanel = false;
            // Hit test: with RowHeight 20 and a scroll value of 30, a release at Y=15 misses row 0
            // (-30..-10) and row 1 (-10..10), then matches row 2 (10..30).
            if (!_moving)
            {
                //mouse was down and up but no move; that's user selecting an item
                //(find out which one)
                var y = 0;
                foreach (var item in Items)
                {
                    var itemScreenY = y - vScrollBar1.Value;
                    if (e.Y >= itemScreenY && e.Y < itemScreenY + RowHeight)
                    {
                        //user selected this range, so this is the item
                        Panel1_ItemClicked(sender, item);
                        break;
                    }
                    y += RowHeight;
                }
            }
        }

        //users clicks on a row
        private void Panel1_ItemClicked(object sender, MyListItem item)
        {
            // Selection follows every click. A required item is forced to true, so clicking it can
            // never uncheck it.
            _selectedItem = item;
            if (item.Required)
            {
                item.Value = true;
            }
            else
            {
                item.Value = (!item.Value);
            }
            
            if (clickSound != null && EnableClickSound)
            {
                clickSound.Play();
            }

            panel1.Invalidate();

            if (CheckChanged != null)
            {
                // Raised with panel1 as the sender and null event args, after the value has
                // changed.
                CheckChanged(sender, null);
            }
        }

        private void Panel1_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isMouseDownOverMainPanel)
            {
                // Once the threshold is crossed, _moving stays true until the next mouse down, so
                // small moves keep scrolling. For example, a scroll value of 40 and a downward
                // drag of 10 give an offset of -30, which sets the value to 30.
                if (_moving || Math.Abs(_mouseDownY - e.Y) >= SignificantMove)
                {
                    _moving = true;
                    var offset = -vScrollBar1.Value + (e.Y - _mouseMoveLastY);
                    _mouseMoveLastY = e.Y;
                    //min
                    if (offset < -(_listHeight - panel1.Height))
                    {
                        // Clamped first to the lowest offset, then to 0. A list shorter than the
                        // panel (100 versus 372) first yields +272, which the max clamp brings
                        // back to 0.
                        offset = -(_listHeight - panel1.Height);
                    }
                    //max
                    if (offset > 0)
                    {
                        offset = 0;
                    }
                    vScrollBar1.Value = -offset;
                    panel1.Invalidate();
                }
            }
        }

        // Fields
        private bool _isMouseDownOverMainPanel;
        /// <summary>
        /// The previous pointer Y; each move scrolls by the change since the last move, not since
        /// the mouse down.
        /// </summary>
        private int _mouseMoveLastY;
        private int _mouseDownY;
        /// <summary>
        /// Off-screen buffer the size of panel1, rebuilt by InitializeProperties.
        /// </summary>
        private Graphics _memGraphics;
        private Bitmap _memImage;
        private Brush _fontBrush;
        private Brush _selectedFontBrush;
        private Brush _selectedBrush;
        private int _listHeight;
        private MyListItem _selectedItem;
        private bool _moving;
        private int _fontHeight;
        private int _metaFontHeight;
        private Sound clickSound;
        private bool _initialized;

        private void InitializePropertiesIfNeeded()
        {
            if (!_initialized)
            {
                InitializeProperties();
            }
        }

        private void InitializeProperties()
        {
            // With a zero-sized panel nothing happens and _initialized stays false, so the next
            // call tries again.
            if (panel1.Width > 0 && panel1.Height > 0)
            {
                // Disposes the previous buffer before a new one is created at the current panel
                // size.
                if (_memGraphics != null)
                {
                    _memGraphics.Dispose();
                    _memImage.Dispose();
                }
                _memImage = new Bitmap(panel1.Width, panel1.Height);
                _memGraphics = Graphics.FromImage(_memImage);
                // Row text height is measured from "X" and used to centre text vertically in each
                // row.
                _fontHeight = Utils.MeasureString(999, Font, _memGraphics, "X").Height;
                _metaFontHeight = Utils.MeasureString(999, MetaFont, _memGraphics, "X").Height;
                _fontBrush = new SolidBrush(ForeColor);
                _selectedBrush = new SolidBrush(SelectedColor);
                _selectedFontBrush = new SolidBrush(SelectedFontColor);

                // Aligns the header labels with the drawn columns. With the defaults 400/600 and a
                // width of 695, the widths are 400, 200 and 95.
                lblName.Left = 0;
                lblName.Width = Meta1Start;

                lblMeta1Name.Left = lblName.Right;
                lblMeta1Name.Width = Meta2Start - Meta1Start;

                lblMeta2Name.Left = Meta2Start;
                lblMeta2Name.Width = Width - Meta2Start;

                lblName.BackColor = LabelBackground;
                lblName.ForeColor = LabelForeground;
                lblName.Font = LabelFont;

                lblMeta1Name.BackColor = LabelBackground;
                lblMeta1Name.ForeColor = LabelForeground;
                lblMeta1Name.Font = LabelFont;

                lblMeta2Name.BackColor = LabelBackground;
                lblMeta2Name.ForeColor = LabelForeground;
                lblMeta2Name.Font = LabelFont;

                _initialized = true;
            }
        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {
            var y = 0;
            var width = picChecked.Image.Size.Width + ColPadding;
            // Centres the image in the row: with RowHeight 20, an image 16 high is drawn 2 pixels
            // below the row top.
            var imageY = (int)(RowHeight/2.0 - ((double)picChecked.Image.Size.Height/2));
            var textY = (int)(RowHeight/2.0 - ((double)_fontHeight/2));
            var metaTextY = (int)(RowHeight/2.0 - ((double)_metaFontHeight/2));
            // Runs after the offsets above, which need only the image and the stored font heights,
            // and before the buffer is used.
            InitializePropertiesIfNeeded();
            _memGraphics.Clear(BackColor);
            foreach (var item in Items)
            {
                var brush = _fontBrush;
                var offY = y - vScrollBar1.Value;
                // Skips rows lying entirely above or below the visible panel area.
                if (offY + RowHeight > 0 && offY < panel1.Height)
                {
                    if (item == _selectedItem)
                    {
                        // The selected row gets a full-width highlight, and its text uses the
                        // selected font colour.
                        _memGraphics.FillRectangle(_selectedBrush, 0, offY, panel1.Width, RowHeight);
                        brush = _selectedFontBrush;
                    }

                    var relImageY = offY + imageY;
                    var relTextY = offY + textY;
                    var relMetaY = offY + metaTextY;
                    if (item.Value)
                    {
                        _memGraphics.DrawImage(picChecked.Image, 1, relImageY);
                    }
                    else
                    {
                        _memGraphics.DrawImage(picUnchecked.Image, 1, relImageY);
                    }

                    // The text starts just right of the checkbox image, at its width plus
                    // ColPadding.
                    _memGraphics.DrawString(item.Text, Font, brush, width, relTextY);
                    _memGraphics.DrawString(item.Meta1, MetaFont, brush, Meta1Start, relMetaY);
                    _memGraphics.DrawString(item.Meta2, MetaFont, brush, Meta2Start, relMetaY);
                    _memGraphics.DrawLine(LinePen, 0, offY + RowHeight, Width, offY + RowHeight);
                }
                y += RowHeight;
            }
            // The finished frame is copied to the panel in a single DrawImage call.
            e.Graphics.DrawImage(_memImage, 0, 0);
        }

        private void vScrollBar1_ValueChanged(object sender, EventArgs e)
        {
            // Any change in scroll value, from the scrollbar or a drag, repaints the rows.
            panel1.Invalidate();
        }

        private void MyCheckList_Resize(object sender, EventArgs e)
        {
            // Calls InitializeProperties directly, so every resize rebuilds the buffer, brushes
            // and header layout.
            InitializeProperties();
        }

        public override void Refresh()
        {
            // Also refreshes the inner panel, since the rows are painted there rather than on the
            // control itself.
            panel1.Refresh();
            base.Refresh();
        }
    }
}
