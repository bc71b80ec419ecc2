/*
 * Configures and paints a clickable button control built on ControlBase. The constructors pass
 * padding, font, bounds, the shared background brush and the text colour to base.Initialize, and
 * they can attach a click handler. On each draw, DrawContent paints in layers: a fill chosen by
 * pressed and enabled state, an outer border, then an inset bevel or a focus rectangle, an
 * optional image, and text with an optional shadow. It then calls the base class. The static
 * constructor builds the brushes and pens once for every instance. Highlighted swaps colours in,
 * and back out, through two cached fields.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using lorriRo;


internal partial class PushButton : ControlBase {
	/// <summary>
	/// Height used by the x/y/width constructors; the static constructor resets it to 40 in compact
	/// layout, otherwise 50.
	/// </summary>
	public static int DefaultSize = 50;
	public iDialogResult Result;
	public Point? ImageOffset;
	private bool _hasImage;
	private AlphaBitmap _AlphaBitmap;
	private bool _highlighted;
	private iGradientColor _backgroundColorCached;
	private iColor _foregroundColorCached;
	public static ThemeBrush BackgroundBrush;
	public static ThemeBrush DisabledBrush;
	public static ThemeBrush DownBrush;
	public static ThemedPen FocusPen;
	public static ThemedPen RaisedBorder;
	public static ThemedPen SunkenBorder;
	public bool Flat;
	public bool UseOutline;
	/// <summary>
	/// A single four-point buffer that every button shares and that Border overwrites on each
	/// outline draw.
	/// </summary>
	private static Point[] _points;
	public bool ShowText = true;
	public bool UseGradient = true;
	public iGradientColor BackgroundGradient = iColors.UI.ButtonBackgroundGradient;
	public iGradientColor DisabledGradient = iColors.UI.ButtonDisabledGradient;
	public iGradientColor DownGradient = iColors.UI.ButtonDownGradient;
	public bool ShowBorder = true;
	/// <summary>
	/// The static constructor runs before any instance exists, so these initializers copy brushes
	/// and pens that are already set.
	/// </summary>
	public ThemeBrush PressedBrush = DownBrush;
	public ThemedPen OuterBorder = RaisedBorder;
	public ThemedPen InnerBorder = SunkenBorder;

	public override BitmapFont Theme
	{
		get { return theme; }
		set
		{
			// Assigning the same theme again skips rescaling the zoom font.
			if (theme == value)
			{
				return;
			}
			theme = value;
			ZoomFont = FontScaling.ScaleZoomFont(theme);
		}
	}

	#region Statics

	static PushButton()
	{
		BackgroundBrush = ThemeBrush.GetOrCreateFromIColor(iColors.UI.ButtonBackground);
		DisabledBrush = ThemeBrush.GetOrCreateFromIColor(iColors.UI.ButtonDisabledBackground);
		DownBrush = ThemeBrush.GetOrCreateFromIColor(iColors.UI.ButtonDownBackground);
		FocusPen = new ThemedPen(new iColor(iColors.Black), 4f);
		RaisedBorder = new ThemedPen(new iColor(iColors.Gray_Dark, iColors.Gray_Light));
		SunkenBorder = new ThemedPen(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
		_points = new Point[4];
		DefaultSize = (lorriRo.Constants.IsCompactLayout) ? 40 : 50;
	}

	public AlphaBitmap Image 
	{
		get { return _AlphaBitmap; }
		set
		{
			_AlphaBitmap = value;
			// A non-null image turns image drawing on and text off. Null turns the image off but
			// leaves ShowText false if an earlier image cleared it.
			if (_hasImage = value != null)
			{
				ShowText = false;
			}
		}
	}

	/// <summary>Whether Image is drawn (set by assigning Image).</summary>
	public bool ShowImage
	{
		get { return _hasImage; }
		set { _hasImage = value; }
	}
	#endregion

	public PushButton(string text, int x, int y, int width) : this(text, new Rectangle(x, y, width, DefaultSize), null)
	{
	}

	public PushButton(string text, int x, int y, int width, Action<ControlBase, Point> onClick) : this(text, new Rectangle(x, y, width, DefaultSize), onClick)
	{
	}

	public PushButton(string text, Rectangle bounds) : this(text, bounds, null)
	{
	}
	public PushButton(string text, Rectangle bounds, Action<ControlBase, Point> onClick)
	{
		TextPadding = 5;
		base.Initialize(text, FontScaling.PixelFontSet.BodyFont, bounds, BackgroundBrush, iColors.UI.ButtonText);
		DisabledBackground = DisabledBrush;
		Text_Antialiased = true;
		IsVisible = true;
		// Replaces the RaisedBorder default from the field initializer with a one-pixel black pen.
		OuterBorder = MapStyleCatalog.BlackPen1;
		if (onClick != null)
		{
			Click += onClick;
		}
	}

	public bool Highlighted
	{
		get { return _highlighted; }
		set
		{
			// This early return means the cache below is written only on a false-to-true change,
			// so a repeated set never overwrites the saved colours.
			if (_highlighted == value)
			{
				return;
			}
			// Saves the current gradient and text colour before overwriting them. Turning the
			// highlight off restores them, so any change to BackgroundGradient made while
			// highlighted is lost then.
			if (_highlighted = value)
			{
				_backgroundColorCached = BackgroundGradient;
				_foregroundColorCached = Text_Color;
				BackgroundGradient = iColors.UI.HighlightedButtonBackgroundGradient;
				Text_Color = iColors.UI.HighlightedButtonText;
				UseGradient = true;
			}
			else
			{
				BackgroundGradient = _backgroundColorCached;
				Text_Color = _foregroundColorCached;
			}
		}
	}

	protected override void OnSizeChanged(int x, int y)
	{
		base.OnSizeChanged(x, y);
	}

	private void Border(Graphics graphics, ThemedPen pen, Rectangle rectangle)
	{
		if (pen == null)
		{
			return;
		}
		// Outline mode draws an open polyline, top, right and bottom, starting one pixel left of
		// the left edge, and leaves the left side undrawn.
		if (!UseOutline)
		{
			graphics.DrawRectangle((Pen)pen, rectangle);
		}
		else
		{
			_points[0] = new Point(rectangle.Left - 1, rectangle.Top);
			_points[1] = new Point(rectangle.Right, rectangle.Top);
			_points[2] = new Point(rectangle.Right, rectangle.Bottom);
			_points[3] = new Point(rectangle.Left - 1, rectangle.Bottom);
			graphics.DrawLines((Pen)pen, _points);
		}
	}

	protected override void DrawContent(Graphics graphics, Bitmap background, int xOffset, int yOffset)
	{
		// Records the parent offset used for this draw.
		Offset = new Point(xOffset, yOffset);
		var drawX = Bounds.X + xOffset;
		var drawY = Bounds.Y + yOffset;
		var drawWidth = Bounds.Width;
		var drawHeight = Bounds.Height;
		Rectangle rect = new Rectangle(drawX, drawY, drawWidth, drawHeight);
		bool pressed = IsPressed && !SuppressPressed;
		// Pressed wins, then enabled picks Background. When disabled, DisabledBackground is used,
		// falling back to Background if it is null. A null result skips the fill but not the
		// borders.
		ThemeBrush brush = pressed ? PressedBrush :
		                   (IsEnabled ? Background : (DisabledBackground ?? Background));
		if (brush != null)
		{
			if (UseGradient)
			{
				var gradientColor = BackgroundGradient;
				// For the gradient, disabled is checked before pressed, so a disabled pressed
				// button shows DisabledGradient over PressedBrush's colour.
				if (!IsEnabled)
				{
					gradientColor = DisabledGradient;
				}
				else if (pressed)
				{
					gradientColor = DownGradient;
				}
				ImageUtility.GradientFill(background, rect, (iColor)brush.ActiveBrush.Color, 0f, gradientColor);
			}
			else
			{
				graphics.FillRectangle((SolidBrush)brush, rect);
			}
		}
		Border(graphics, OuterBorder, rect);
		if (ShowBorder)
		{
			// Example: outer rect (10,10,100,50) gives a bevel at (11,11,98,48). When pressed or
			// flat, the unshrunk rect gives a 4-pixel focus rectangle at (12,12,96,46).
			if (!pressed && !Flat)
			{
				++rect.X;
				++rect.Y;
				rect.Height -= 2;
				rect.Width -= 2;
				Border(graphics, IsEnabled ? OuterBorder : InnerBorder, rect);
			}
			else if (FocusPen != null)
			{
				var rectangle = rect;
				rectangle.Width -= 4;
				rectangle.Height -= 4;
				rectangle.X += 2;
				rectangle.Y += 2;
				Border(graphics, FocusPen, rectangle);
			}
		}
		if (_hasImage)
		{
			var left = rect.X;
			int offsetX;
			if (!ImageOffset.HasValue)
			{
				// Centring uses rect, which the bevel step may have shrunk by one pixel per side.
				// Example: an inner width of 98 with a 32-pixel image gives offset 33, at x 44.
				offsetX = (rect.Width - _AlphaBitmap.Width)/2;
			}
			else
			{
				// ImageOffset, when set, replaces centring on both axes and is measured from
				// rect's top-left corner.
				var point = ImageOffset.Value;
				offsetX = point.X;
			}
			var imageX = left + offsetX;
			var top = rect.Y;
			int offsetY;
			if (!ImageOffset.HasValue)
			{
				offsetY = (rect.Height - _AlphaBitmap.Height)/2;
			}
			else
			{
				var point = ImageOffset.Value;
				offsetY = point.Y;
			}
			var imageY = top + offsetY;
			var dest = new Rectangle(imageX, imageY, _AlphaBitmap.Width, _AlphaBitmap.Height);
			ImageUtility.DrawImage(_AlphaBitmap, background, graphics, dest);
		}
		if (ShowText && !string.IsNullOrEmpty(Text))
		{
			// A zero height means text bounds have not been laid out yet, so they are computed on
			// first draw.
			if (TextBounds.Height == 0)
			{
				RepositionText();
			}
			var textBounds = TextBounds;
			textBounds.X += xOffset;
			textBounds.Y += yOffset;
			if (Text_Shadow != null)
			{
				// Draws the shadow eight times around the text, at (-1,-1), (1,-1), (1,1), (-1,1),
				// (-2,0), (2,0), (0,-2) and (0,2). The steps return textBounds to the origin, so
				// the main text below is not shifted.
				if (Text_ShadowOffset)
				{
					--textBounds.X;
					--textBounds.Y;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.X += 2;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.Y += 2;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.X -= 2;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					++textBounds.X;
					--textBounds.Y;
					textBounds.X -= 2;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.X += 4;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.X -= 2;
					textBounds.Y -= 2;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.Y += 4;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.Y -= 2;
				}
				else
				{
					// Draws the shadow at (1,1) and (-1,-1), then returns to the origin.
					++textBounds.X;
					++textBounds.Y;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					textBounds.X -= 2;
					textBounds.Y -= 2;
					BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)Text_Shadow, textBounds, Text_Antialiased, Text_FontSize);
					++textBounds.X;
					++textBounds.Y;
				}
			}
			// Drawn last so it sits over every shadow copy; the colour follows the enabled state.
			BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, Text_Font, background, (Color)(IsEnabled ? Text_Color : Text_DisabledColor), textBounds, Text_Antialiased, Text_FontSize);
		}
		// The base drawing runs after the button's own layers, so it paints on top of them.
		base.DrawContent(graphics, background, xOffset, yOffset);
	}
}
