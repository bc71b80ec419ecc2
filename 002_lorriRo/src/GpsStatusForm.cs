/*
 * Shows the GPS receiver's readings next to a sky plot of satellites in view, refreshed once a
 * second by a timer. BuildLayout creates every control in the constructor. The static Instance is
 * set only in OnShown and cleared on destroy, so GetInstance reuses a form only after it has been
 * shown. A background image is loaded once into backBuffer and cloned on each refresh. Satellite
 * dots are drawn on the clone, which then replaces and disposes the previously shown bitmap. The
 * buttons reset the receiver, disconnect it and exit the application, or close the form. The
 * toggle saves the ADS-B setting immediately.
 */
using System;
using System.Drawing;
using lorriRo;

partial class GpsStatusForm : FormBase
{
    static GpsStatusForm instance;
    protected ImageLayer2 satelliteView;
    protected lorriRo.ITimer refreshTimer;
    protected PushButton resetButton;
    protected PushButton disconnectButton;
    protected PushButton closeButton;
    protected TextField signalLabel;
    protected TextField altitudeLabel;
    protected TextField speedLabel;
    protected TextField headingLabel;
    protected TextField latitudeLabel;
    protected TextField longitudeLabel;
    protected TextField statusLabel;
    protected ToggleImageButton adsbToggle;
    /// <summary>
    /// The unmodified background image. Each refresh draws on a clone of it, so dots from earlier
    /// refreshes never accumulate.
    /// </summary>
    private Bitmap backBuffer;
    private lorriRo.Time buttonTimeout;
    /// <summary>
    /// Only used to cycle the dot animation in the status row while there is no fix.
    /// </summary>
    private int numStatusCounter;

    public static GpsStatusForm Instance
    {
        get
        {
            return instance;
        }
        private set
        {
            instance = value;
        }
    }

    /// <summary>
    /// Returns the registered form if there is one. Otherwise it returns a new, not yet registered
    /// form that the caller must show.
    /// </summary>
    public static GpsStatusForm GetInstance(lorriRo.IForm parent)
    {
        if (Instance != null)
        {
            return Instance;
        }
        else
        {
            return new GpsStatusForm(parent);
        }
    }

    protected GpsStatusForm() : this(null)
    {
    }

    protected GpsStatusForm(lorriRo.IForm parent)
    {
        BuildLayout();
    }

    protected override void DisposeManagedResources()
    {
        base.DisposeManagedResources();
        if (satelliteView != null)
        {
            if (satelliteView.ImageBitmap != null)
            {
                backBuffer.Dispose();
                satelliteView.ImageBitmap.Dispose();
                satelliteView.ImageBitmap = null;
            }
        }
    }

    protected override void ClearInstanceOnDestroy()
    {
        // Only clears the registration if it belongs to this form, so destroying any other
        // instance leaves the registered one in place.
        if (Instance == this)
        {
            Instance = null;
        }
        base.ClearInstanceOnDestroy();
    }

    protected void BuildLayout()
    {
        int xPosition = 0;
        int yPosition = 0;
        Size size = new Size(480, 440);

        // 
        // GpsStatusForm
        // 
        InitializeForm(0, 10, size.Width, size.Height, StringTable.Lookup(155706));

        // 
        // satelliteView
        // 
        xPosition = 10;
        yPosition = TitleBar.Bottom + 10;
        satelliteView = AddControl(new ImageLayer2(new Rectangle(xPosition, yPosition, 210, 225), ColorPalette.White));
        backBuffer = lorriRo.Bitmaps.LoadFromFile(lorriRo.Constants.ImagesDir + StringTable.Lookup(155655));
        satelliteView.ImageBitmap = (Bitmap)backBuffer.Clone();
        xPosition = satelliteView.Right;

        // 
        // readouts
        // 
        signalLabel = AddInfoRow(StringTable.Lookup(155739), xPosition, ref yPosition);
        headingLabel = AddInfoRow(StringTable.Lookup(155812), xPosition, ref yPosition);
        speedLabel = AddInfoRow(StringTable.Lookup(155796), xPosition, ref yPosition);
        altitudeLabel = AddInfoRow(StringTable.Lookup(155874), xPosition, ref yPosition);
        latitudeLabel = AddInfoRow(StringTable.Lookup(155718), xPosition, ref yPosition);
        longitudeLabel = AddInfoRow(StringTable.Lookup(155728), xPosition, ref yPosition);
        statusLabel = AddInfoRow(StringTable.Lookup(155771), xPosition, ref yPosition);
        // Seven info rows of 35 pixels each have been stacked by this point. The next control
        // starts 5 pixels below the last one.
        yPosition = statusLabel.Bottom + 5;

        // 
        // adsbToggle
        // 
        xPosition = 5;
        adsbToggle = AddControl(new ToggleImageButton(StringTable.Lookup(155826), new Rectangle(xPosition, yPosition, 400, 35)));
        // The initial value is set before the handler is attached, so this assignment cannot reach
        // adsbToggle_StateChanged or trigger a save.
        adsbToggle.IsChecked = AppState.AppSettings.UseADSBGpsIfAvailable;
        adsbToggle.StateChanged += new Action<ToggleImageButton>(adsbToggle_StateChanged);
        yPosition = adsbToggle.Bottom + 15;

        // 
        // resetButton
        // 
        xPosition = 10;
        resetButton = this.addButton(StringTable.Lookup(155745), xPosition, yPosition, 132, new Action<ControlBase, Point>(resetButton_Click));
        xPosition = resetButton.Right + 10;

        // 
        // disconnectButton
        // 
        disconnectButton = this.addButton(StringTable.Lookup(155755), xPosition, yPosition, 172, new Action<ControlBase, Point>(disconnectButton_Click));
        xPosition = disconnectButton.Right + 10;

        // 
        // closeButton
        // 
        closeButton = this.addButton(StringTable.Lookup(59037), xPosition, yPosition, 132, new Action<ControlBase, Point>(closeButton_Click));

        // 
        // refreshTimer
        // 
        refreshTimer = CreateTimer(true, 1000, new EventHandler(refreshTimer_Tick));

        CompleteLayout();
    }

    private TextField AddInfoRow(string caption, int x, ref int y)
    {
        int height = 30;
        BitmapFont font = FontScaling.Font11Regular;
        // The large wrap width lets the caption be measured as a single line, plus 10 pixels of
        // padding.
        int captionWidth = 10 + font.MeasureWrapped(caption, 99999).Width;
        int valueX = 116;
        // Right-aligns the caption so it always ends at x + 116. For example, a caption measuring
        // 60 pixels gets a width of 70 and an offset of 46, spanning x + 46 to x + 116. The value
        // field starts 4 pixels further left, at x + 112.
        int captionOffset = valueX - captionWidth;

        LabelLayer label = new LabelLayer(caption, new Rectangle(x + captionOffset, y, captionWidth, height), 0, font, null, null);
        AddControl(label);

        TextField field = new TextField("", new Rectangle(x + valueX - 4, y, 134, height), 0, font);
        AddControl(field);

        y = y + (height + 5);
        return field;
    }

    protected override void OnShown()
    {
        // The form registers itself here, when shown, rather than in the constructor.
        Instance = this;
        AppState.MainForm.CenterChildForm(this);
        // Fills in the readings right away instead of waiting up to a second for the first timer
        // tick.
        UpdateStatus();
        base.OnShown();
    }

    /// <summary>
    /// Shows the receiver's latest readings and redraws the sky plot: the background image with
    /// one dot per satellite in view. Readings the receiver has not given are left blank.
    /// </summary>
    void UpdateStatus()
    {
        lorriRo.GPS gps = AppState.Gps;
        // With no receiver the labels keep their old text and the plot is not redrawn.
        if (gps == null)
        {
            return;
        }
        signalLabel.Text = gps.HorizontalAccuracy.HasValue ? DilutionRating(gps.HorizontalAccuracy.Value) : "";
        headingLabel.Text = gps.Course.HasValue ? Math.Round(gps.Course.Value.Degrees360D).ToString() : "";
        speedLabel.Text = gps.Speed.HasValue ? gps.Speed.Value.Knots.ToString() : "";
        altitudeLabel.Text = gps.Altitude.HasValue ? gps.Altitude.Value.DisplayString(0) : "";
        bool located = gps.HasFix && !gps.Location.IsNull;
        latitudeLabel.Text = located ? gps.Location.ToLatMinutesStringNoSpaces(3) : "";
        longitudeLabel.Text = located ? gps.Location.ToLonMinutesStringNoSpaces(3) : "";
        // Without a fix the status shows a growing row of dots, so the form visibly keeps polling.
        numStatusCounter++;
        // With the increment above, the counter cycles 1 to 3 dots: a count of 1 gives 2 dots, 2
        // gives 3, and 3 gives 1.
        statusLabel.Text = gps.HasFix ? gps.FixQuality.ToString() : new string('.', 1 + numStatusCounter % 3);

        if (satelliteView != null && backBuffer != null)
        {
            Bitmap plot = (Bitmap)backBuffer.Clone();
            using (Graphics g = Graphics.FromImage(plot))
            {
                // Iterates over a copy of the satellite values, so changes to gps.Satellites after
                // the copy is made do not affect the loop.
                foreach (lorriRo.GPS.Satellite sat in new System.Collections.Generic.List<lorriRo.GPS.Satellite>(gps.Satellites.Values))
                {
                    DrawSatellite(sat, g);
                }
            }
            Bitmap old = satelliteView.ImageBitmap;
            satelliteView.ImageBitmap = plot;
            // The previous bitmap is disposed only after the view holds the new one.
            if (old != null)
            {
                old.Dispose();
            }
        }
        Refresh();
    }

    void adsbToggle_StateChanged(ToggleImageButton sender)
    {
        AppState.AppSettings.UseADSBGpsIfAvailable = adsbToggle.IsChecked;
        AppState.AppSettings.Save();
    }

    private void refreshTimer_Tick(object sender, EventArgs e)
    {
        UpdateStatus();
    }

    void resetButton_Click(ControlBase sender, Point point)
    {
        // The press is two-stage. After a successful ResetReceiver the caption changes. When the
        // lower-cased caption contains the looked-up marker, the next press runs
        // FactoryResetReceiver instead, which restores the original caption on success.
        if (resetButton.Text.ToLower().Contains(StringTable.Lookup(155889)))
        {
            FactoryResetReceiver();
            return;
        }
        ResetReceiver();
    }

    void disconnectButton_Click(ControlBase sender, Point point)
    {
        // The receiver is disconnected and the form closed before the application exits, passing a
        // path built from AppDir.
        AppState.Gps.Disconnect();
        Close();
        string appName = StringTable.Lookup(155897);
        lorriRo.Platform.Instance.ExitApplication(lorriRo.Constants.AppDir + appName, "");
    }

    void closeButton_Click(ControlBase sender, Point point)
    {
        Close();
    }

    void ResetReceiver()
    {
        string message = StringTable.Lookup(155847);
        // Nothing happens unless the user answers Yes. A failure is reported with the exception
        // message, and the caption stays unchanged.
        if (lorriRo.iMessageBox.ShowModal(this, message, StringTable.Lookup(156568), lorriRo.iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.Yes)
        {
            try
            {
                AppState.Gps.Reset();
                lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(156643), StringTable.Lookup(156194), lorriRo.iMessageBox.Buttons.OK);
                resetButton.Text = StringTable.Lookup(156209);
            }
            catch (Exception e)
            {
                lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(156223) + e.Message, StringTable.Lookup(156194), lorriRo.iMessageBox.Buttons.OK);
            }
        }
    }

    void FactoryResetReceiver()
    {
        string message = StringTable.Lookup(156279);
        if (lorriRo.iMessageBox.ShowModal(this, message, StringTable.Lookup(156568), lorriRo.iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.Yes)
        {
            try
            {
                AppState.Gps.FactoryReset();
                lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(158989), StringTable.Lookup(156194), lorriRo.iMessageBox.Buttons.OK);
                resetButton.Text = StringTable.Lookup(155745);
            }
            catch (Exception e)
            {
                lorriRo.iMessageBox.ShowModal(this, StringTable.Lookup(156223) + e.Message, StringTable.Lookup(156194), lorriRo.iMessageBox.Buttons.OK);
            }
        }
    }

    void DrawSatellite(lorriRo.GPS.Satellite sat, Graphics g)
    {
        int azimuth = sat.Azimuth;
        int elevation = sat.Elevation;
        int snr = sat.SignalToNoiseRatio;
        // Converts degrees to radians. Subtracting 90 puts azimuth 0 at the top of the plot,
        // because screen y grows downward, and azimuth 90 on the right.
        float rad = (azimuth - 90) * 0.017453292f;

        int span = 200;
        float h = span * 0.5f;
        // The radius shrinks linearly with elevation: 0 degrees lands on the 100-pixel rim and 90
        // degrees at the center. For example, azimuth 90 at elevation 45 gives a radius of 50 and
        // a point at (150, 100) before the offsets below.
        h -= h * elevation / 90f;
        float x = Convert.ToSingle((span * 0.5) + (h * Math.Cos(rad)));
        float y = Convert.ToSingle((span * 0.5) + (h * Math.Sin(rad)));
        // The offsets center the 200-pixel plot in the view. The division is on ints, and for the
        // 210 by 225 view the extra shifts are 7 pixels in x and 23 in y.
        x += Convert.ToSingle((satelliteView.Width - 200) / 2) + 2f;
        y = y + (Convert.ToSingle((satelliteView.Height - 225) / 2) + 23f);

        // Maps SNR 0 to 50 onto 0 to 100, and the clamp caps stronger signals at 100.
        int colorVal = Convert.ToInt32(100f * (snr / 50f));
        colorVal = lorriRo.MathUtil.Clamp(colorVal, 0, 100);

        ThemeBrush b;
        {
            int darkLevel = Color.Black.R;
            int lightLevel = Color.LightGray.R;
            int cd = lightLevel - darkLevel;
            // Blends from black toward light gray (R 211), so stronger signals are drawn lighter.
            // For example, an SNR of 25 gives colorVal 50 and a gray of 105.
            int c = darkLevel + (cd * colorVal / 100);
            b = ThemeBrush.GetOrCreateFromColor(Color.FromArgb(c, c, c));
        }
        // An 8-pixel dot centered on the computed point, with the satellite's code drawn just
        // below and to the left of it.
        g.FillEllipse((SolidBrush)b, new Rectangle(Convert.ToInt32(x) - 4, Convert.ToInt32(y) - 4, 8, 8));

        g.DrawString(sat.PseudoRandomCode.ToString(), new Font(StringTable.Lookup(36192), 8f, FontStyle.Regular), (SolidBrush)b, x - 5f, y + 5f);
    }

    string DilutionRating(double dop)
    {
        // Each range's upper bound is inclusive, so a value of exactly 2.0 falls in the second
        // band.
        if (dop <= 1.0)
        {
            return StringTable.Lookup(159114);
        }
        if (dop <= 2.0)
        {
            return StringTable.Lookup(159119);
        }
        if ((dop > 2.0) & (dop <= 3.0))
        {
            return StringTable.Lookup(159125);
        }
        if ((dop > 3.0) & (dop <= 6.0))
        {
            return StringTable.Lookup(20285);
        }
        if ((dop > 6.0) & (dop <= 8.0))
        {
            return StringTable.Lookup(159135);
        }
        if ((dop > 8.0) & (dop <= 20.0))
        {
            return StringTable.Lookup(20280);
        }
        if (dop > 20.0)
        {
            return StringTable.Lookup(20226);
        }
        // Reached only when no comparison holds, as with NaN, leaving the signal row blank.
        return "";
    }
}
