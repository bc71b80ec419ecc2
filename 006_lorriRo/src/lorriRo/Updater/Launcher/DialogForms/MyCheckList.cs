/*
 * A user control that draws a scrollable list of checkable rows, each with a text column and two
 * meta columns, into an off-screen bitmap and copies it to the panel on paint. Rows are appended
 * with AddItem, which also sets the scroll bar range. On the panel, a press followed by enough
 * movement drags the view; a press and release without dragging toggles the row under the pointer,
 * plays an optional click sound and raises CheckChanged. The drawing buffer and column headers are
 * built lazily once the panel has a nonzero size, and rebuilt on resize. The scroll position lives
 * only in vScrollBar1.Value, which painting and hit-testing both subtract from row offsets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Core;

namespace lorriRo.Updater.Launcher.DialogForms
{
	/// <summary>
	/// Summary for MyCheckList.
	/// </summary>
	public class MyCheckList : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.IContainer components;
		public System.Windows.Forms.VScrollBar vScrollBar1;
		private MyPanel panel1;
		public event System.EventHandler CheckChanged;

		public int RowHeight { get; set; }
		public int ColPadding { get; set; }
		public int Meta1Start { get; set; }
		public int Meta2Start { get; set; }
		public int SignificantMove { get; set; }

		public System.Collections.Generic.List<MyListItem> Items = new System.Collections.Generic.List<MyListItem>();

		/// ---------------- data item selected color
		public Color SelectedColor { get; set; }
		public Color SelectedFontColor { get; set; }
		public bool EnableClickSound { get; set; }

		public Font MetaFont { get; set; }

		public Pen LinePen { get; set; }

		public string DataLabel { get { return lblName.Text; } set { lblName.Text = value; } }
		public string Meta1Label { get { return lblMeta1Name.Text; } set { lblMeta1Name.Text = value; } }
		public string Meta2Label { get { return lblMeta2Name.Text; } set { lblMeta2Name.Text = value; } }

		public Color LabelBackground { get; set; }
		public Color LabelForeground { get; set; }
		public Font LabelFont { get; set; }

		public MyCheckList()
		{
			RowHeight = 20;
			ColPadding = 2;
			Meta1Start = 400;
			Meta2Start = 600;
			SignificantMove = 15;
			SelectedColor = Color.Blue;
			SelectedFontColor = Color.White;
			EnableClickSound = true;
			// Copies whatever font the control has at construction; later changes to Font do not
			// update MetaFont.
			MetaFont = Font;
			LinePen = new Pen(Color.Black);
			// The click sound is optional: if click.wav is absent next to the running file, or any
			// step throws, clickSound stays null and clicks are silent.
			try
			{
				string runningFilename = Process.GetRunningFilename();
				string path = System.IO.Path.GetDirectoryName(runningFilename);
				string str = System.IO.Path.Combine(path, "click.wav");
				if (System.IO.File.Exists(str))
				{
					clickSound = new Sound(str, 100);
				}
			}
			catch
			{
			}

			// Runs after the defaults above; the label-backed properties such as DataLabel cannot
			// be used before this, because the labels do not exist yet.
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		bool _isMouseDownOverMainPanel;
		int _mouseMoveLastY;
		int _mouseDownY;
		Graphics _memGraphics;
		Bitmap _memImage;
		Brush _fontBrush;
		Brush _selectedFontBrush;
		Brush _selectedBrush;
		int _listHeight;
		MyListItem _selectedItem;
		PictureBox picUnchecked;
		PictureBox picChecked;
		bool _moving;
		int _fontHeight;
		int _metaFontHeight;
		Sound clickSound;
		Label lblMeta1Name;
		Label lblName;
		Label lblMeta2Name;

		private void InitializePropertiesIfNeeded()
		{
			if (!_initialized)
				InitializeProperties();
		}

		bool _initialized = false;
		private void InitializeProperties()
		{
			// A Bitmap cannot have zero width or height, so setup is skipped and _initialized
			// stays false until a later call finds the panel sized.
			if (panel1.Width > 0 && panel1.Height > 0)
			{
				if (_memGraphics != null)
				{
					_memGraphics.Dispose();
					_memImage.Dispose();
				}

				_memImage = new Bitmap(panel1.Width, panel1.Height);
				_memGraphics = Graphics.FromImage(_memImage);
				// These fixed heights are used only to centre text vertically. With RowHeight 20,
				// the offset is (int)(10 - 12.5) = -2, so text starts 2 pixels above the row top.
				_fontHeight = 25;
				_metaFontHeight = 25;

				_fontBrush = new SolidBrush(ForeColor);
				_selectedBrush = new SolidBrush(SelectedColor);
				_selectedFontBrush = new SolidBrush(SelectedFontColor);

				// Headers follow the column starts. With the defaults 400 and 600, they span
				// 0–400, 400–600 and 600 to the control's width.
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


		public void AddItem(string text, string meta1, string meta2, object data, bool value, bool required)
		{
			InitializePropertiesIfNeeded();
			Items.Add(new MyListItem(text, meta1, meta2, data, value, required));
			// Five items at 20 pixels give a Maximum of 100. Every add resets Value to 0,
			// scrolling back to the top.
			_listHeight = RowHeight * Items.Count;
			vScrollBar1.Maximum = _listHeight;
			vScrollBar1.Minimum = 0;
			vScrollBar1.LargeChange = panel1.Height;
			vScrollBar1.SmallChange = RowHeight;
			vScrollBar1.Value = 0;
		}

		private void Panel1_MouseDown ( object sender, System.Windows.Forms.MouseEventArgs e )
		{
			_isMouseDownOverMainPanel = true;
			_mouseMoveLastY = e.Y;
			_mouseDownY = e.Y;
			_moving = false;
		}

		private void Panel1_MouseUp ( object sender, System.Windows.Forms.MouseEventArgs e )
		{
			_isMouseDownOverMainPanel = false;
			// Row i spans i*RowHeight - Value up to RowHeight below that. With Value 30 and e.Y
			// 15, row 2 (10..30) is hit.
			if (!_moving)
			{
				int x = 0;
				foreach ( MyListItem item in Items )
				{
					int lineY = x - vScrollBar1.Value;
					if ( e.Y >= lineY && e.Y < lineY + RowHeight )
					{
						Panel1_ItemClicked ( sender, item );
						break;
					}

					x += RowHeight;
				}
			}

		}

		private void Panel1_ItemClicked ( object sender, MyListItem item )
		{
			_selectedItem = item;
			// Required rows can never be unchecked. CheckChanged is still raised, with null event
			// args, even when the value did not change.
			if ( item.Required )
				item.Value = true;
			else
				item.Value = !item.Value;

			if (clickSound != null && EnableClickSound)
			{
				clickSound.Play();
			}
			panel1.Invalidate ();
			if ( CheckChanged != null )
			{
				CheckChanged ( sender, null );
			}
		}

		private void Panel1_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (_isMouseDownOverMainPanel)
			{
				// Dragging starts once the pointer is SignificantMove pixels from the press point.
				// _moving then stays true until the next press, so the release will not toggle a
				// row.
				if (_moving || (Math.Abs(_mouseDownY - e.Y)) >= SignificantMove)
				{
					_moving = true;
					// Delta is the new negative scroll offset. With list 100, panel 60, Value 30
					// and a 10-pixel downward drag, delta is -20 and Value becomes 20. If the list
					// is shorter than the panel, the two clamps leave Value at 0.
					int delta = -vScrollBar1.Value + (e.Y - _mouseMoveLastY);
					_mouseMoveLastY = e.Y;
					if (delta < -(_listHeight - panel1.Height))
						delta = -(_listHeight - panel1.Height);
					if (delta > 0)
						delta = 0;
					vScrollBar1.Value = -delta;
					panel1.Invalidate();
				}
			}
		}

		private void panel1_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			int x = 0;
			Brush lineBrush;
			// Check images are drawn at x=1, and item text starts after the image width plus
			// ColPadding.
			int offsetX = picChecked.Image.Size.Width + ColPadding;
			int offsetImgY = (int)((RowHeight / 2.0) - (picChecked.Image.Size.Height / 2.0));
			int offsetImgFontY = (int)((RowHeight / 2.0) - (_fontHeight / 2.0));
			int offsetFontY = (int)((RowHeight / 2.0) - (_metaFontHeight / 2.0));

			InitializePropertiesIfNeeded();

			_memGraphics.Clear(this.BackColor);
			foreach (MyListItem item in Items)
			{
				lineBrush = _fontBrush;
				int lineY = x - vScrollBar1.Value;
				// Rows entirely outside the panel are not drawn, but x still advances so later
				// rows keep their positions.
				if ((lineY + RowHeight) > 0 && lineY < panel1.Height)
				{
					if ( item == _selectedItem )
					{
						_memGraphics.FillRectangle(_selectedBrush, 0, lineY, panel1.Width, RowHeight );
						lineBrush = _selectedFontBrush;
					}

					int lineImgY = lineY + offsetImgY;
					int offsetImgFontDrawY = lineY + offsetImgFontY;
					int offsetFontDrawY = lineY + offsetFontY;

					if (item.Value)
						_memGraphics.DrawImage(picChecked.Image, 1, lineImgY);
					else
						_memGraphics.DrawImage(picUnchecked.Image, 1, lineImgY);

					_memGraphics.DrawString(item.Text, Font, lineBrush, offsetX, offsetImgFontDrawY );
					_memGraphics.DrawString(item.Meta1, MetaFont, lineBrush, Meta1Start, offsetFontDrawY);
					_memGraphics.DrawString(item.Meta2, MetaFont, lineBrush, Meta2Start, offsetFontDrawY);
					
					// The separator is drawn along each row's bottom edge, across the full control
					// width.
					_memGraphics.DrawLine(LinePen, 0, lineY + RowHeight, Width, lineY + RowHeight);
				}		
				x += RowHeight;
			}

			// The frame is composed in _memImage first, so the panel receives it in a single draw.
			e.Graphics.DrawImage(_memImage, 0, 0);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MyCheckList));
			this.vScrollBar1 = new System.Windows.Forms.VScrollBar();
			this.lblMeta1Name = new Label();
			this.lblName = new Label();
			this.lblMeta2Name = new Label();
			this.panel1 = new MyPanel();
			this.picUnchecked = new System.Windows.Forms.PictureBox();
			this.picChecked = new System.Windows.Forms.PictureBox();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// vScrollBar1
			// 
			this.vScrollBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vScrollBar1.Location = new System.Drawing.Point(666, 23);
			this.vScrollBar1.Name = "vScrollBar1";
			this.vScrollBar1.Size = new System.Drawing.Size(31, 372);
			this.vScrollBar1.TabIndex = 0;
			this.vScrollBar1.ValueChanged += new System.EventHandler(this.vScrollBar1_ValueChanged);
			// 
			// lblMeta1Name
			// 
			this.lblMeta1Name.Location = new System.Drawing.Point(297, -1);
			this.lblMeta1Name.Name = "lblMeta1Name";
			this.lblMeta1Name.Size = new System.Drawing.Size(144, 24);
			this.lblMeta1Name.TabIndex = 3;
			this.lblMeta1Name.Text = "label2";
			// 
			// lblName
			// 
			this.lblName.Location = new System.Drawing.Point(17, -1);
			this.lblName.Name = "lblName";
			this.lblName.Size = new System.Drawing.Size(283, 24);
			this.lblName.TabIndex = 2;
			this.lblName.Text = "label1";
			// 
			// lblMeta2Name
			// 
			this.lblMeta2Name.Location = new System.Drawing.Point(438, -1);
			this.lblMeta2Name.Name = "lblMeta2Name";
			this.lblMeta2Name.Size = new System.Drawing.Size(139, 24);
			this.lblMeta2Name.TabIndex = 4;
			this.lblMeta2Name.Text = "label3";
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panel1.Controls.Add(this.picUnchecked);
			this.panel1.Controls.Add(this.picChecked);
			this.panel1.Location = new System.Drawing.Point(0, 23);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(666, 372);
			this.panel1.TabIndex = 0;
			this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
			this.panel1.MouseMove += new System.Windows.Forms.MouseEventHandler(Panel1_MouseMove);
			this.panel1.MouseDown += new System.Windows.Forms.MouseEventHandler(Panel1_MouseDown);
			this.panel1.MouseUp += new System.Windows.Forms.MouseEventHandler(Panel1_MouseUp);
			// 
			// picUnchecked
			// 
			this.picUnchecked.Image = ((System.Drawing.Image)(resources.GetObject("picUnchecked.Image")));
			this.picUnchecked.Location = new System.Drawing.Point(521, 337);
			this.picUnchecked.Name = "picUnchecked";
			this.picUnchecked.Size = new System.Drawing.Size(25, 24);
			this.picUnchecked.TabIndex = 0;
			this.picUnchecked.TabStop = false;
			this.picUnchecked.Visible = false;
			// 
			// picChecked
			// 
			this.picChecked.Image = ((System.Drawing.Image)(resources.GetObject("picChecked.Image")));
			this.picChecked.Location = new System.Drawing.Point(521, 307);
			this.picChecked.Name = "picChecked";
			this.picChecked.Size = new System.Drawing.Size(25, 24);
			this.picChecked.TabIndex = 1;
			this.picChecked.TabStop = false;
			this.picChecked.Visible = false;
			// 
			// MyCheckList
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Controls.Add(this.lblMeta2Name);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.lblMeta1Name);
			this.Controls.Add(this.vScrollBar1);
			this.Controls.Add(this.lblName);
			this.Name = "MyCheckList";
			this.Size = new System.Drawing.Size(695, 393);
			this.Resize += new System.EventHandler(MyCheckList_Resize);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private void vScrollBar1_ValueChanged(object sender, EventArgs e)
		{
			// Fires for scroll-bar drags as well as for the Value changes made in AddItem and
			// Panel1_MouseMove.
			panel1.Invalidate();
		}

		private void MyCheckList_Resize(object sender, EventArgs e)
		{
			// Calls InitializeProperties directly so the buffer and headers are recreated at the
			// new size even after the first setup.
			InitializeProperties();
		}

		public override void Refresh ()
		{
			// The panel that holds the rows is refreshed before the rest of the control.
			this.panel1.Refresh ();
			base.Refresh();
		}

	}
}
