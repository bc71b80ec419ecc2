/*
 * Provides a dialog for viewing and changing three transceiver settings: transmitter enabled,
 * N-number and transponder code. Each button handler copies
 * SkyGuardTWXController.CurrentTransceiverState, changes one field on the copy, and passes it to
 * UpdateTransceiver. If that call returns false it shows an error box, and in every case it then
 * refreshes the labels. A two-second timer also refreshes the labels, but skips the refresh while
 * another form is modal. The labels are filled in only when the first attached ADS-B controller
 * reports the VisionPro transceiver brand.
 */
using System;
using System.Drawing;
using lorriRo;
using lorriRo.SerialDevices;

internal partial class AdsbTransponderForm : FormBase
{
    private PushButton pbIdent;
    private PushButton btNnumber;
    private PushButton btTransponderCode;
    private PushButton btClose;

    private TextField lblTransceiverCurrentSettings;
    private TextField lblNNumber;
    private TextField lblTransponderCode;
    /// <summary>
    /// Set while UpdateTransceiverSettingValues runs, so a call made during a refresh returns at
    /// once instead of nesting.
    /// </summary>
    private bool _isRefreshInProgress;

    public AdsbTransponderForm(IForm parent) : base(parent, true)
    {
        InitializeLayout();
    }



    protected void InitializeLayout()
    {
        AddFormBase(20, 20, 400, 460, StringTable.Lookup(170102));
        ShowTitleBar();

        // Rows stack downward from y. Each label takes 40 plus a 5 gap, and each button takes 70,
        // so a label at y puts its button at y+45 and the next label at y+115.
        var y = TitleBar.Bottom + 5;
        var x = 10;

        var lbh = 40;
        var pbw = 150;
        var pbh = 70;

        // The label width Width - 2 * x leaves a 10-pixel margin on each side.
        lblTransceiverCurrentSettings = this.AddControl<TextField>(new TextField(StringTable.Lookup(170072),
            new Rectangle(x, y, Width - 2 * x, lbh), 5, FontScaling.Font14Regular));
        y += lbh + 5;

        pbIdent = AddButton(StringTable.Lookup(170148), x, y, pbw,
            (e, p) =>
            {
                var state = SkyGuardTWXController.CurrentTransceiverState.Copy();
                // The new enabled flag depends only on whether the button's current label contains
                // that lookup text. This relies on the refresh having set the button text to match
                // the present state.
                state.TransmitterEnabled = pbIdent.Text.ToLower().Contains(StringTable.Lookup(170170)) ? true : false;
                if(!SkyGuardTWXController.UpdateTransceiver(state, false, 10, true))
                    iMessageBox.ShowModal(this, StringTable.Lookup(170174),
                StringTable.Lookup(43621), iMessageBox.Buttons.OK);
                UpdateTransceiverSettingValues();
            });

        y += pbh;

        lblNNumber = this.AddControl<TextField>(new TextField(StringTable.Lookup(170072),
            new Rectangle(x, y, Width - 2 * x, lbh), 5, FontScaling.Font14Regular));
        y += lbh + 5;

        btNnumber = AddButton(StringTable.Lookup(170065), x, y, pbw, (e, p) =>
        {
            string nnum = SkyGuardTWXController.CurrentTransceiverState.NNumber.Trim();
            nnum = ValidatedInputDialog.ShowInputDialogWithOptions(this,
                StringTable.Lookup(170214),
                null, nnum, 4, true);
            // A null or empty result, whether cancelled or blank, leaves the state untouched and
            // skips the refresh.
            if (string.IsNullOrEmpty(nnum))
                return;
            nnum = nnum.ToUpper();
            var state = SkyGuardTWXController.CurrentTransceiverState.Copy();
            state.NNumber = nnum;
            if (!SkyGuardTWXController.UpdateTransceiver(state, false, 10, true))
                iMessageBox.ShowModal(this, StringTable.Lookup(170174),
                    StringTable.Lookup(43621), iMessageBox.Buttons.OK);
            UpdateTransceiverSettingValues();

        });
        y += pbh;

        lblTransponderCode = this.AddControl<TextField>(new TextField(StringTable.Lookup(170072),
            new Rectangle(x, y, Width - 2 * x, lbh), 5, FontScaling.Font14Regular));
        y += lbh + 5;

        btTransponderCode = AddButton(StringTable.Lookup(170065), x, y, pbw, (e, p) =>
        {
            // Allows at most three attempts. After three rejected entries the loop ends with no
            // further message.
            for (int i = 0; i < 3; i++)
            {
                // The dialog is reseeded from the stored code, not from the rejected entry, on
                // every pass.
                string xpd = SkyGuardTWXController.CurrentTransceiverState.TransponderCode.Trim();
                xpd = ValidatedInputDialog.ShowInputDialogWithOptions(this,
                    StringTable.Lookup(170234),
                    null, xpd, 6, true);
                if (string.IsNullOrEmpty(xpd))
                    return;
                try
                {
                    // The result is discarded. The call serves only as a check: if the text does
                    // not parse as hex, the exception jumps to the catch and the state is never
                    // updated.
                    SkyGuardTWXController.GetBytesFromHexString(xpd);

                    var state = SkyGuardTWXController.CurrentTransceiverState.Copy();
                    state.TransponderCode = xpd;
                    if (!SkyGuardTWXController.UpdateTransceiver(state, false, 10, true))
                        iMessageBox.ShowModal(this, StringTable.Lookup(170174),
                            StringTable.Lookup(43621), iMessageBox.Buttons.OK);
                    UpdateTransceiverSettingValues();
                    // Ends the retries after the first entry that parses, whether or not
                    // UpdateTransceiver succeeded.
                    break;
                }
                catch
                {
                    iMessageBox.ShowModal(this, StringTable.Lookup(170206),
                        StringTable.Lookup(43621), iMessageBox.Buttons.OK);
                }
            }
        });
        y += pbh;

        btClose = AddButton(StringTable.Lookup(59037), x, y, Width - x * 2,
            (e, p) => Close());
        btClose.Highlighted = true;

        // Runs TransceiverButtonReleasedHandler every 2000 ms for as long as the form lives.
        MakeTimer(true, 2000, TransceiverButtonReleasedHandler);
        FinishLayout();
    }

    private void TransceiverButtonReleasedHandler(object sender, EventArgs e)
    {
        // Skips the tick while any other form is modal, such as an input dialog or a message box.
        // This keeps a refresh from stacking a second message box on top.
        if (FormBase.ModalForm != null && FormBase.ModalForm != this)
            return;

        UpdateTransceiverSettingValues();
        ContentCanvas.RequestRender(StringTable.Lookup(170157));
    }

    /// <summary>
    /// Find the first ADSB ISerialDeviceController and return it
    /// </summary>
    private static AdsbController FindAdsbController()
    {
        var mediator = SerialDeviceControllerMediator.Instance;
        AdsbController ctl = null;
        // Takes the first match in AttachedControllers order and returns null if none is attached.
        foreach (var controller in mediator.AttachedControllers)
        {
            if (controller is AdsbController)
            {
                ctl = (AdsbController) controller;
                break;
            }

        }

        return ctl;
    }

    /// <summary>
    /// Update display from the current transceiver state
    /// </summary>
    private void UpdateTransceiverSettingValues()
    {
        // The flag is cleared in finally, so even the early return after the message box re-arms
        // the next refresh.
        if (_isRefreshInProgress)
            return;
        
        _isRefreshInProgress = true;
        try
        {
            var adsbTransceiver = FindAdsbController();
            bool isVisionPro = false;
            if (adsbTransceiver != null)
            {
                if (adsbTransceiver._adsbDevice != null &&
                    adsbTransceiver._adsbDevice.ConnectedAdsbType ==
                    lorriRo.Application.Settings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver)
                {
                    isVisionPro = true;
                }
            }

            // When the device is not the VisionPro, the labels and button text keep their old
            // values and only the message box is shown.
            if (isVisionPro)
            {
                if (SkyGuardTWXController.CurrentTransceiverState.TransmitterEnabled)
                {
                    lblTransceiverCurrentSettings.Text = StringTable.Lookup(170875);
                    pbIdent.Text = StringTable.Lookup(170829);
                }
                else
                {
                    lblTransceiverCurrentSettings.Text = StringTable.Lookup(170838);
                    pbIdent.Text = StringTable.Lookup(170921);
                }
            }
            else
            {
                iMessageBox.ShowModal(this, StringTable.Lookup(170900),
                    StringTable.Lookup(43621), iMessageBox.Buttons.OK);
                return;
            }

            lblNNumber.Text = StringTable.Lookup(170929) + SkyGuardTWXController.CurrentTransceiverState.NNumber;
            lblTransponderCode.Text = StringTable.Lookup(170940) + SkyGuardTWXController.CurrentTransceiverState.TransponderCode;
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(171001), ex);
        }
        finally
        {
            _isRefreshInProgress = false;
        }

    }

    protected override void OnFormShown()
    {
        // Fills the labels before the base handling and the render request run, so the first frame
        // shows current values.
        UpdateTransceiverSettingValues();
        base.OnFormShown();
        ContentCanvas.RequestRender(StringTable.Lookup(170543));
    }

    protected override bool CanClose()
    {
        // The base result is ignored. The form always opens.
        base.CanClose();
        // Closing is always allowed, whatever the base check returned.
        return true;
    }

    protected override void OnFormClosing()
    {
        base.OnFormClosing();
    }

    protected override void ApplyLayout()
    {
        base.ApplyLayout();
    }
}
