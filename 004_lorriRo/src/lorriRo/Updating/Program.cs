using System.Windows.Forms;

namespace lorriRo.Updating
{
    /// <summary>
    /// The main program class.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        public static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // The form is started minimised so the app runs without showing a window. Closing the
            // form ends the message loop.
            var p = new DummyParent();
            p.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            System.Windows.Forms.Application.Run(p);
        }
    }
}
