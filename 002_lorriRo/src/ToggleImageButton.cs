using System.Collections.Generic;
using System.Drawing;
using lorriRo;

/// <summary>
/// A button with an image beside its text, which flips between a checked and an unchecked state when clicked.
/// </summary>
/// <remarks>
/// The checked state shows <see cref="ImageSet2.Image"/>, the unchecked state shows <see cref="ImageSet2.HoverImage"/>.
/// While the control is not enabled, the night versions are used where they exist.
/// </remarks>
internal class ToggleImageButton : ControlBase
{
    /// <summary>The images of this button, shared by all buttons with the same image name.</summary>
    private ImageSet2 images;

    /// <summary>
    /// The pen used to draw the border while the button is not pressed. No border is drawn when this is null.
    /// </summary>
    public ThemedPen BorderPen;

    /// <summary>Whether this button is checked.</summary>
    private bool isChecked;

    /// <summary>The image for the current state.</summary>
    private AlphaBitmap currentImage;

    /// <summary>
    /// Initializes a new instance of the <see cref="ToggleImageButton"/> class, without a font or an image name.
    /// </summary>
    /// <param name="text">The caption.</param>
    /// <param name="bounds">The bounds, in pixels, of this control.</param>
    public ToggleImageButton(string text, Rectangle bounds)
        : this(text, null, bounds, "")
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ToggleImageButton"/> class, with masked images derived from the image name.
    /// </summary>
    /// <param name="text">The caption.</param>
    /// <param name="font">The font of the caption.</param>
    /// <param name="bounds">The bounds, in pixels, of this control.</param>
    /// <param name="imageName">The name the image files are derived from.</param>
    public ToggleImageButton(string text, BitmapFont font, Rectangle bounds, string imageName)
        : this(text, font, bounds,
            string.Concat(StringTable.Lookup(121846), imageName, StringTable.Lookup(121855)),
            string.Concat(StringTable.Lookup(121846), imageName, StringTable.Lookup(121800)),
            true)
    {
    }

    /// <summary>Whether the image is drawn.</summary>
    public bool showImage = true;

    /// <summary>Whether a border is drawn.</summary>
    public bool showBorder = true;

    /// <summary>The distance, in pixels, from the left edge to the image.</summary>
    public int imageIndent = 2;

    /// <summary>The distance, in pixels, between the image indent and the border.</summary>
    public int innerPadding = 4;

    /// <summary>The space, in pixels, between the image and the text.</summary>
    public int imageGap = 5;

    /// <summary>The space before the image (the image indent).</summary>
    public int outerPadding { get { return imageIndent; } set { imageIndent = value; } }

    /// <summary>The side of the drawn image; 0 draws it at its own size.</summary>
    public int iconSize;

    /// <summary>The caption's colour while the button is off; null keeps the normal colour.</summary>
    public iColor TurnedOffColor;

    /// <summary>
    /// Initializes a new instance of the <see cref="ToggleImageButton"/> class.
    /// </summary>
    /// <param name="text">The caption.</param>
    /// <param name="font">The font of the caption.</param>
    /// <param name="bounds">The bounds, in pixels, of this control.</param>
    /// <param name="imageName">The image shown while checked; also the key of the shared images.</param>
    /// <param name="hoverImageName">The image shown while unchecked.</param>
    /// <param name="useMask">Whether the images are loaded with a mask.</param>
    public ToggleImageButton(string text, BitmapFont font, Rectangle bounds, string imageName, string hoverImageName, bool useMask)
    {
        base.Register(text, font, bounds, null, null);
        CenterText = false;
        InvisibleControl = true;
        IsSelectable = true; // takes presses with no click handler: OnClick flips it
        // The cache is keyed only by the checked image name, so a later button with the same name
        // but a different hover name or mask setting reuses the first button's images.
        if (!imageCache.TryGetValue(imageName, out images))
        {
            // A new set marks all of its images as night-mode bitmaps, so every button sharing
            // this set sees that flag.
            images = new ImageSet2(imageName, hoverImageName, useMask);
            imageCache.Add(imageName, images);
        }
    }

    /// <summary>
    /// The user-file folder this check stands for in the sync dialog (PageEditor).
    /// </summary>
    public lorriRo.AppCore.ServerPath SyncPath;

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="ToggleImageButton"/> is checked.
    /// </summary>
    public bool IsChecked
    {
        get { return isChecked; }
        set
        {
            // Setting the same value again does nothing and raises no event.
            if (isChecked == value) return;
            isChecked = value;
            if (StateChanged != null)
            {
                // The event handler runs inside the setter, so a handler that throws is logged and
                // the new state is kept.
                try
                {
                    StateChanged(this);
                }
                catch (System.Exception exception)
                {	// Cannot allow the throwing of exceptions in event, as thread would abort.
                    Log.Error(StringTable.Lookup(121811), new object[] { this, exception });
                }
            }
        }
    }

    /// <summary>
    /// Occurs after <see cref="IsChecked"/> has changed.
    /// </summary>
    public event System.Action<ToggleImageButton> StateChanged;

    /// <summary>Flips the checked state.</summary>
    protected override void OnClick(int x, int y)
    {
        // The state flips before the base click runs, so anything the base click triggers already
        // sees the new state.
        IsChecked = !IsChecked;
        base.OnClick(x, y);
    }

    /// <summary>
    /// The image is picked before the base initialization, because its width sets TextOffset and so
    /// where the text is placed.
    /// </summary>
    internal override void OnInitialize()
    {
        UpdateImage();
        base.OnInitialize();
    }

    /// <summary>
    /// Picks the image for the current state and moves the text to the right of it.
    /// </summary>
    private void UpdateImage()
    {
        // While disabled, the night image is used only when its file existed at load time;
        // otherwise the day image is shown.
        if (IsChecked)
        {
            currentImage = (Enabled || images.NightImage == null) ? images.Image : images.NightImage;
        }
        else
        {
            currentImage = (Enabled || images.NightHoverImage == null) ? images.HoverImage : images.NightHoverImage;
        }
        // The caption starts after the image plus the gap; for a 16 pixel wide image and the
        // default gap of 5, the offset is 21.
        TextOffset = currentImage.Width + imageGap;
    }

    /// <summary>
    /// Draws the image, the caption and the border.
    /// </summary>
    /// <param name="g">The graphics to draw this button in.</param>
    /// <param name="baseBitmap">The parent's image that the control is drawn in.</param>
    /// <param name="scrollX">The horizontal scroll offset.</param>
    /// <param name="scrollY">The vertical scroll offset.</param>
    protected override void OnPaint(Graphics g, Bitmap baseBitmap, int scrollX, int scrollY)
    {
        ZoomOffset = new Point(scrollX, scrollY);
        // The image is picked again on every paint, so changes to IsChecked or Enabled show up
        // without a separate refresh.
        UpdateImage();
        // The image is centred vertically; for a height of 24 and an image 16 high, the top is 4.
        int imageTop = (Height - currentImage.Height) / 2;
        bool pressed = IsDown && !SuppressPressedState;
        if (showImage)
        {
            // While pressed, the checked image is drawn whatever the state, so a click previews
            // the checked look. It is still sized to the current image.
            AlphaBitmap image = pressed ? images.Image : currentImage;
            if (image.Bitmap != null)
            {
                ImageUtility.DrawImage(image, baseBitmap, g, new Rectangle(Left + scrollX + imageIndent, Top + scrollY + imageTop, iconSize > 0 ? iconSize : currentImage.Width, iconSize > 0 ? iconSize : currentImage.Height));
            }
        }
        if (!string.IsNullOrEmpty(Text))
        {
            // A zero text height means the text area has not been laid out yet, so initialization
            // runs first.
            if (TextArea.Height == 0)
            {
                OnInitialize();
            }
            Rectangle textLocation = TextArea;
            textLocation.X += scrollX;
            textLocation.Y += scrollY;
            iColor textColor = Enabled ? ForeColor : DisabledForeColor;
            if (Enabled && !isChecked && TurnedOffColor != null)
            {
                textColor = TurnedOffColor;
            }
            BitmapFont.FontRenderer.DrawTextInRectangleFlagged(Text, TextFont, baseBitmap, (Color)textColor, textLocation, CenterText, FontScale);
        }
        // The border starts after the image indent plus the inner padding and stays one pixel
        // inside the top and bottom; with the defaults it starts 6 pixels in.
        Rectangle borderArea = new Rectangle(Left + scrollX + imageIndent + innerPadding, Top + scrollY + 1, Width - imageIndent - innerPadding - 2, Height - 2);
        // The pressed border is always drawn, even when BorderPen is null.
        if (pressed)
        {
            g.DrawRectangle((Pen)MapStyleCatalog.DarkRedPen2, borderArea);
        }
        else if (BorderPen != null)
        {
            g.DrawRectangle((Pen)BorderPen, borderArea);
        }
        base.OnPaint(g, baseBitmap, scrollX, scrollY);
    }

    /// <summary>The images already loaded, by image name.</summary>
    private static Dictionary<string, ImageSet2> imageCache = new Dictionary<string, ImageSet2>();

    /// <summary>
    /// The day and night images of a <see cref="ToggleImageButton"/>.
    /// </summary>
    private class ImageSet2
    {
        /// <summary>The image shown while checked.</summary>
        public AlphaBitmap Image;

        /// <summary>The image shown while unchecked.</summary>
        public AlphaBitmap HoverImage;

        /// <summary>The night version of <see cref="Image"/>, if the file exists.</summary>
        public AlphaBitmap NightImage;

        /// <summary>The night version of <see cref="HoverImage"/>, if the file exists.</summary>
        public AlphaBitmap NightHoverImage;

        /// <summary>
        /// Loads the images from the images directory.
        /// </summary>
        /// <param name="imageName">The name of the image shown while checked.</param>
        /// <param name="hoverImageName">The name of the image shown while unchecked.</param>
        /// <param name="useMask">Whether the images are loaded with a mask.</param>
        public ImageSet2(string imageName, string hoverImageName, bool useMask)
        {
            // Both night paths are checked before anything loads, so a missing night file only
            // leaves that night image null.
            string nightPath = Constants.ImagesDir + imageName + StringTable.Lookup(121358);
            bool hasNightImage = lorriRo.Utilities.Paths.FileExists(nightPath);
            string nightHoverPath = Constants.ImagesDir + hoverImageName + StringTable.Lookup(121358);
            bool hasNightHoverImage = lorriRo.Utilities.Paths.FileExists(nightHoverPath);
            if (useMask)
            {
                Image = AlphaBitmap.CreateWithMask(Constants.ImagesDir + imageName + StringTable.Lookup(45478));
                HoverImage = AlphaBitmap.CreateWithMask(Constants.ImagesDir + hoverImageName + StringTable.Lookup(45478));
                if (hasNightImage)
                {
                    // With a mask, each night image is loaded together with the day image's mask
                    // file.
                    NightImage = new AlphaBitmap(nightPath, Constants.ImagesDir + imageName + StringTable.Lookup(1402));
                }
                if (hasNightHoverImage)
                {
                    NightHoverImage = new AlphaBitmap(nightHoverPath, Constants.ImagesDir + hoverImageName + StringTable.Lookup(1402));
                }
            }
            else
            {
                Image = new AlphaBitmap(Constants.ImagesDir + imageName + StringTable.Lookup(45478));
                HoverImage = new AlphaBitmap(Constants.ImagesDir + hoverImageName + StringTable.Lookup(45478));
                if (hasNightImage)
                {
                    NightImage = new AlphaBitmap(nightPath);
                }
                if (hasNightHoverImage)
                {
                    NightHoverImage = new AlphaBitmap(nightHoverPath);
                }
            }
            // A missing day image is only logged here; the set is still cached and used as it is.
            if (Image == null || HoverImage == null)
            {
                Log.Warn(StringTable.Lookup(121372), new object[] { imageName, hoverImageName, Image, HoverImage });
            }
            EnableNightMode(Image, HoverImage, NightImage, NightHoverImage);
        }

        /// <summary>
        /// Marks every given image that exists as using a night mode bitmap.
        /// </summary>
        private void EnableNightMode(params AlphaBitmap[] bitmaps)
        {
            for (int i = 0; i < bitmaps.Length; i++)
            {
                AlphaBitmap bitmap = bitmaps[i];
                if (bitmap != null)
                {
                    bitmap.UsesNightModeBitmap = true;
                }
            }
        }
    }
}
