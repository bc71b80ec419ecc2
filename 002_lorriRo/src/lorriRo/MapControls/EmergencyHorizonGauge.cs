/*
 * Shows the artificial horizon in a separate top-most window owned by the main form, as a lazily
 * created singleton. Making it visible creates that window, and hiding it closes and disposes the
 * window; both steps run on the main form's thread. Each frame, OnBeforeRender clears the window's
 * image to black, locks its pixels and exposes them through ScreenPixels, so the inherited horizon
 * drawing lands in the window. OnRender then asks the window to repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using lorriRo.Data;
using lorriRo.SerialDevices;

namespace lorriRo.MapControls
{
    public class EmergencyHorizonGauge : HorizonInstrument
    {
        /// <summary>
        /// Created on first use of Instance; IsInstanceVisible reads it without creating it.
        /// </summary>
        private static EmergencyHorizonGauge s_Instance;

        public static bool IsInstanceVisible
        {
            get
            {
                if (s_Instance != null)
                {
                    return s_Instance.Visible;
                }
                return false;
            }
        }

        public static EmergencyHorizonGauge Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new EmergencyHorizonGauge();
                    // Size 2 is set before InitializeControl so the base picks the unsuffixed back
                    // image and the matching layout.
                    s_Instance.Info = new InstrumentInfo(InstrumentType.ArtificialHorizon, 0, 0);
                    s_Instance.Info.Size = 2;
                    s_Instance.InitializeControl();
                }
                return s_Instance;
            }
        }

        private lorriRo.Forms.IEmergencyArtificialHorizonForm m_Form;
        protected override BitmapData ScreenPixels { get { return m_FormPixels; } }
        private BitmapData m_FormPixels;

        private EmergencyHorizonGauge()
        {
            // Sets the base flag directly, bypassing this class's setter and its window handling.
            base.Visible = false;
        }

        public override bool Visible
        {
            // Reports true only while a window exists, even if the flag itself was set.
            get { return (base.Visible && m_Form != null); }
            set
            {
                base.Visible = value;
                if (value)
                {
                    if (m_Form == null)
                    {
                        CreateForm();
                    }
                }
                else
                {
                    if (m_Form != null)
                    {
                        CloseForm();
                    }
                }
            }
        }
        void CreateForm()
        {
            Log.Info("Creating artificial horizon window from thread {0}", m_Form);
            // When called off the UI thread, it re-runs itself on the main form's thread and
            // returns, so the window is always created there.
            if (AppContext.MainForm.InvokeRequired)
            {
                AppContext.MainForm.Invoke("CreateForm", (Action)CreateForm);
                return;
            }
            if (m_Form == null)
            {
                m_Form = Globals.AppSettings.CreateArtificialHorizonForm();
                IForm Form = (IForm)m_Form;
                Form.Owner = AppContext.MainForm;
                Form.TopMost = true;
                Form.Show();
            }
        }
        void CloseForm()
        {
            if (AppContext.MainForm.InvokeRequired)
            {
                AppContext.MainForm.Invoke("CloseForm", (Action)CloseForm);
                return;
            }
            // The field is cleared before closing, so render code that copies m_Form sees null
            // rather than a closing window.
            lorriRo.Forms.IEmergencyArtificialHorizonForm Form = m_Form;
            m_Form = null;
            if (Form != null)
            {
                Form.Close();
                Form.Dispose();
            }
        }

        protected override void OnBeforeRender()
        {
            // A local copy keeps the null check and the later use on the same object if CloseForm
            // runs meanwhile.
            lorriRo.Forms.IEmergencyArtificialHorizonForm F = m_Form;
            Bitmap Bmp = F != null ? F.FinalImage : null;
            if (Bmp == null)
            {
                return;
            }
            try
            {
                using (Graphics Grap = Graphics.FromImage(Bmp))
                {
                    if (Grap == null)
                        Log.ErrorLimited("Cannot obtain graphics interface for emergency horizon image {0}", Bmp); 
                    else
                        Grap.Clear(iColors.Black);
                }
                // Locking exposes the window bitmap as ScreenPixels for the base drawing; the
                // finally block unlocks it.
                m_FormPixels = Bmp.LockBits(new Rectangle(0, 0, Bmp.Width, Bmp.Height), ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
                base.OnBeforeRender();
            }
            catch (Exception E)
            {
                Log.ErrorLimited("Exception dealing with emergency image: {0}", E);
            }
            finally
            {
                if (Bmp != null)
                {
                    if (m_FormPixels != null)
                        Bmp.UnlockBits(m_FormPixels);
                }
            }
        }

        protected override void OnRender()
        {
            base.OnRender();
            if (m_Form != null)
            {
                // Asks the window to repaint with the freshly drawn image.
                m_Form.InvalidatePicture();
                return;
            }
            Log.WarnLimited("Null emergency horizon form field in instrument render");
        }
    }
}
