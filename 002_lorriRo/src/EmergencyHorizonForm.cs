/*
 * Shows a 276x275 bitmap in an image layer inside a window docked near the right screen edge and
 * centred vertically, with one button under it that toggles the GyroController mute flag. Before
 * each render, the layer is pointed at FinalImage and the button caption is synced with the flag.
 * Muting also stops any active bank angle alert. InvalidatePicture only asks the content canvas to
 * redraw.
 */
using lorriRo;
using lorriRo.SerialDevices;
using System.Drawing;
using System;

internal class EmergencyHorizonForm : FormBase, System.IDisposable, IForm, lorriRo.Forms.IEmergencyArtificialHorizonForm
{
    protected ImageLayer2 layer;
    protected PushButton label;
    Bitmap finalImage;

    public Bitmap FinalImage
    {
        get { return finalImage; }
        private set { finalImage = value; }
    }

    public EmergencyHorizonForm()
    {
        int StatusBarWidth = 281;
        int viewPanelHeight, viewPanelTop;

        viewPanelHeight = 325 + HeaderHeight;
        // Integer division centres the panel, for example (768 - 345) / 2 = 211 when the screen
        // height is 768 and the panel height is 345.
        viewPanelTop = (Constants.Height - viewPanelHeight) / 2;

        // Places the window 281 + 5 pixels in from the right edge of the screen.
        InitializeWindow(Constants.Width - StatusBarWidth - 5, viewPanelTop, 282, viewPanelHeight, "VirtualLCD", false);

        layer = AddControl(new ImageLayer2(new Rectangle(2, TitleBar.ToolbarHeight, 276, 275), null));
        layer.Caption = StringTable.Lookup(179528);
        layer.BorderPen = MapStyleCatalog.GrayPen1;

        label = AddButton("MUTE", 1, layer.Bottom + 1, Width - 3, OnBrightnessButtonClicked);

        ContentCanvas.BorderPen = MapStyleCatalog.GrayPen1;

        // The backing field starts out null, so a new bitmap sized to match the layer rectangle is
        // always created here.
        if ((FinalImage == null)) FinalImage = new Bitmap(276, 275, lorriRo.Bitmaps.PixelFormat);

        RequestRender();
    }

    protected override bool OnPreRender()
    {
        // Reassigned on every render so the layer picks up whatever FinalImage holds, and takes
        // its size from that bitmap.
        layer.ImageBitmap = FinalImage;
        layer.Height = FinalImage.Height;
        layer.ImageWidth = FinalImage.Width;
        RefreshBrightnessButtonText();
        
        return base.OnPreRender();
    }

    void OnBrightnessButtonClicked(ControlBase widget, Point point)
    {
        GyroController.Instance.IsMuted = !GyroController.Instance.IsMuted;
        RefreshBrightnessButtonText();
    }

    void RefreshBrightnessButtonText()
    {
        if (GyroController.Instance.IsMuted)
        {
            // Muting silences an alert that is already sounding, not only future ones.
            if (GyroController.Instance.BankAngleAlert != null)  GyroController.Instance.BankAngleAlert.Stop();
            label.Text = "UNMUTE";
        }
        else
            label.Text = "MUTE";
    }

    public void InvalidatePicture()
    {
        ContentCanvas.RequestRender("Panel.Invalidate");
    }
}
